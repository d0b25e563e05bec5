/*
 * Delegate shapes for raw message buffers and for connect or disconnect notices carrying address
 * and port.
 */
using System.Net.Sockets;

namespace GALMEZA.Hardware.Devices.XOC
{
    public delegate void OnXocEvent(byte[] data);
    public delegate void OnXocConnectedEvent(string ip, int port);
    public delegate void OnXocDisconnectedEvent(string ip, int port);
}
