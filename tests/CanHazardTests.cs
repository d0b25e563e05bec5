/*
 * Runs the Hazard board over two transports, sending the same CAN send-receive request through
 * each. The serial line is a pty pair played by CanBoard, and the TCP socket is a loopback
 * connection played by a thread. Both must produce the same request bytes and parse the same 0x7E8
 * reply. On serial the request reaches the board at 0xE0, while on TCP it arrives without that
 * byte and the reply still starts with 0xE0.
 */
using System.Net;
using System.Net.Sockets;
using GALMEZA.Comm.Net.Enums;
using GALMEZA.Hardware.Protocols;
using Xunit;
using HazardBoard = GALMEZA.Hardware.Devices.Hazard.Hazard;

namespace GALMEZA.Hardware.Tests;

/// <summary>
/// Hazard on its own serial line (pty pair) or socket (loopback TCP), the test playing the board.
/// </summary>
public class CanHazardTests
{
    static readonly CanFrame Request = new(0x7E0, 2, 0, false, 0, 0, 200, [0x3E, 0x00]);
    /// <summary>
    /// The request bytes are channel 0, the filter bytes, ID 0x7E0, DLC 2, the two data bytes and
    /// 200 as a 32-bit timeout.
    /// </summary>
    static readonly byte[] RequestBytes = [5, 0, .. CanHarrierTests.FilterBytes, 0, 0, 7, 0xE0, 2, 0x3E, 0, 0, 0, 0, 200];

    [Fact]
    public void CanHazard_SerialConnectsAndRunsCan()
    {
        using var board = new CanBoard(req => req[0] switch { 5 => CanHarrierTests.CanReply(5, 1, 0x7E8, 2, [0x7E, 0]), 0xFF => [1], _ => [req[0]] });
        var hazard = new HazardBoard();
        hazard.InitializePort(board.Pty.DevicePath, 115200);
        // IsConnected reads false until Connect. The 0xFF request is expected only after the CAN
        // requests, at the later IsConnected.
        Assert.False(hazard.IsConnected);
        hazard.Connect(false);

        hazard.ConfigureCAN(0, CanHarrierTests.Config);
        board.Expect(0xE0, 0, 0, 3, 0, 1, 0, 0x03, 0xE8, 0, 0, 7, 0xE0, 0, 0, 10);
        var rx = hazard.SendReceiveCANFrame(0, Request, CanHarrierTests.Filter, 1);
        board.Expect(0xE0, RequestBytes);
        Assert.Equal(0x7E8, rx.Frames[0].ID);
        Assert.Equal(0x7E, rx.Frames[0].Data[0]);
        Assert.True(hazard.IsConnected);
        board.Expect(0xE0, 0xFF);
    }

    [Fact]
    public void CanHazard_IpConnectsAndRunsCan()
    {
        // Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var hazard = new HazardBoard();
            hazard.InitializePort("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, NetProtocols.TCP);
            Assert.False(hazard.IsConnected);
            hazard.Connect(true);
            Assert.True(hazard.IsConnected);

            using var device = listener.AcceptTcpClient();
            var stream = device.GetStream();
            var seen = Array.Empty<byte>();
            // The player reads the request with one Read of up to 256 bytes and answers with 0xE0
            // followed by the reply. Join makes seen final before it is compared.
            var player = new Thread(() =>
            {
                var buffer = new byte[256];
                var n = stream.Read(buffer);
                seen = buffer[..n];
                stream.Write([0xE0, .. CanHarrierTests.CanReply(5, 1, 0x7E8, 2, [0x7E, 0])]);
            });
            player.Start();
            var rx = hazard.SendReceiveCANFrame(0, Request, CanHarrierTests.Filter, 1);
            player.Join();
            Assert.Equal(RequestBytes, seen);
            Assert.Equal(0x7E8, rx.Frames[0].ID);
            Assert.Equal(0x7E, rx.Frames[0].Data[0]);
        }
        finally
        {
            listener.Stop();
        }
    }
}
