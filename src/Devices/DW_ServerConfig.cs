/*
 * Settings for CMD_SET_SERVER_CONFIG. SetServerConfiguration sends NET_ID as one byte, then the IP
 * bytes, Port high byte first, UseTCP and KeepAlive as one byte each, and Timeout as four bytes
 * high first.
 */
using System.Net;

namespace GALMEZA.Hardware.Devices;

/// <summary>
/// DarkWizard Server Configuration. Used to send command: <see cref="DW.CMD_SET_SERVER_CONFIG"/>
/// </summary>
public class DW_ServerConfig
{
    public DW_ServerConfig()
    {
        Port = 45320;
        NET_ID = NET_INTERFACE.Ethernet_0;
        UseTCP = false;
        KeepAlive = false;
        IP = new IPAddress(0);
        Timeout = 2000;
    }

    public DW_ServerConfig(ushort port, NET_INTERFACE netID, bool useTCP, bool keepAlive,
        IPAddress ip, uint timeout)
    {
        Port = port;
        NET_ID = netID;
        UseTCP = useTCP;
        KeepAlive = keepAlive;
        IP = ip;
        Timeout = timeout;
    }

    public ushort Port;
    public NET_INTERFACE NET_ID;
    public bool UseTCP;
    public bool KeepAlive;
    /// <summary>
    /// The default 2000 goes out as 00 00 07 D0.
    /// </summary>
    public uint Timeout;
    public IPAddress IP;
}
