/*
 * Relays device events: the Server base calls Process with each received payload, Process hands it
 * to LeviathanHWEvent subscribers and returns a fixed four-byte reply, and Start runs
 * StartListening on its own thread so the caller is not blocked.
 */
using GALMEZA.Comm.Net.Sockets;
using Serilog;
using System.Runtime.Versioning;
using System.Threading;

namespace GALMEZA.Hardware.Devices;

/// <summary>
/// Windows Leviathan Server to obtain events from the Device.
/// </summary>
public class LeviathanServer : Server
{
    private Thread ServerTasksThread;

    public delegate void _levHWEvent(byte[] data);

    /// <summary>
    /// Event raised when a Leviathan event is raised from the Device.
    /// </summary>
    public event _levHWEvent LeviathanHWEvent;


    public LeviathanServer(int port, bool enableRAW) : base(port, enableRAW, false) { }

    public LeviathanServer() { }

    public void SetServerProperties(int port, bool enableRAW) => base.SetServerProperties(port, enableRAW, false);

    public override byte[] Process(byte[] data)
    {
        byte[] sendData = new byte[4];

        // Handlers run synchronously before the reply is built, so slow handlers delay the reply.
        // With no subscribers, the call is skipped.
        LeviathanHWEvent?.Invoke(data);

        sendData[0] = (byte)'P';
        sendData[1] = (byte)'C';
        sendData[2] = (byte)'O';
        sendData[3] = (byte)'K';

        return sendData;
    }

    public void Start()
    {
        // Each call creates a new thread and overwrites the previous reference.
        ServerTasksThread = new Thread(ServerTasks);
        ServerTasksThread.Start();
    }

    public void Stop()
    {
        StopListening();
        CloseNode(false);
    }

    private void ServerTasks()
    {
        StartListening();
    }
}
