using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace GALMEZA.Hardware.Tests;

/// <summary>
/// Plays a Jupiter / VenenoPro controller on 127.0.0.1: takes the PC's UDP frames
/// (02 LEN payload 03 CHK), keeps each payload, and answers 02 LEN cmd data with what Answer gives
/// (null: no answer). By default FA echoes its text plus a status byte and everything else gets 01.
/// Events go to the PC's server over TCP, as the controller sends them by itself.
/// </summary>
internal sealed class EthernetControllerPeer : IDisposable
{
    private readonly Socket _udp = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
    private readonly BlockingCollection<byte[]> _payloads = new();
    private Socket _events;

    public Func<byte[], byte[]> Answer { get; set; } = _ => new byte[] { 1 };
    public int Port { get; }
    public int PcPort { get; } = FreePort();
    public ConcurrentQueue<byte[]> Payloads { get; } = new();

    public EthernetControllerPeer()
    {
        _udp.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        Port = ((IPEndPoint)_udp.LocalEndPoint).Port;
        new Thread(Serve) { IsBackground = true }.Start();
    }

    private static int FreePort()
    {
        using var probe = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        probe.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)probe.LocalEndPoint).Port;
    }

    private void Serve()
    {
        var buffer = new byte[2048];
        try
        {
            while (true)
            {
                EndPoint pc = new IPEndPoint(IPAddress.Any, 0);
                var n = _udp.ReceiveFrom(buffer, ref pc);
                var payload = buffer[2..(2 + buffer[1])];
                Payloads.Enqueue(payload);
                _payloads.Add(payload);
                var data = payload[0] == 0xFA ? [.. payload[1..], 1] : Answer(payload);
                if (data == null) continue;
                _udp.SendTo([0x02, (byte)data.Length, payload[0], .. data], pc);
            }
        }
        catch (Exception) { }
    }

    /// <summary>Next payload the PC sent whose command is not the keep-alive FA.</summary>
    public byte[] Next(int timeoutMs = 2000)
    {
        while (_payloads.TryTake(out var p, timeoutMs))
            if (p[0] != 0xFA) return p;
        throw new TimeoutException("The PC sent nothing.");
    }

    /// <summary>Sends one event to the PC's server and returns its reply.</summary>
    public byte[] SendEvent(params byte[] data)
    {
        if (_events == null)
        {
            _events = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) { ReceiveTimeout = 2000 };
            _events.Connect(IPAddress.Loopback, PcPort);
        }
        _events.Send(data);
        var reply = new byte[64];
        return reply[.._events.Receive(reply)];
    }

    public void Dispose()
    {
        _events?.Dispose();
        _udp.Dispose();
    }
}
