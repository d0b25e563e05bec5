/*
 * Exercises serial devices over a pseudo-terminal pair: GenericUartDevice for raw byte and line
 * exchanges and for repeated connect and kill cycles, and Scanner for each constructor overload,
 * its line reading and its timeouts.
 */
using System.IO.Ports;
using GALMEZA.Comm.IP5.Models;
using GALMEZA.Hardware.Devices;
using Xunit;

namespace GALMEZA.Hardware.Tests.Serial;

public class UartDeviceTests
{
    [Fact]
    public async Task GenericDeviceConnectsExchangesAndIsKilled()
    {
        using var pair = new PtyPair();
        var device = new GenericUartDevice { COMPort = pair.DevicePath };
        Assert.False(device.IsConnected);
        device.Connect();
        // A second Connect on an open device is accepted and leaves it connected.
        device.Connect();
        Assert.True(device.IsConnected);

        // The exchange blocks until three bytes arrive, so it runs on another task while the board
        // end reads the request and answers. rx starts empty and comes back holding the three
        // reply bytes.
        var task = Task.Run(() =>
        {
            var rx = new byte[0];
            device.SendReceiveByteArray(new byte[] { 0xA5, 0x01 }, 0, ref rx, 0, 3);
            return rx;
        });
        Assert.Equal([0xA5, 0x01], pair.Read(2));
        pair.Write(0x10, 0x20, 0x30);
        Assert.Equal([0x10, 0x20, 0x30], await task);

        pair.Board.NewLine = "\n";
        // The reply is returned without its "\n" terminator.
        var line = Task.Run(() => device.SendReceiveStringSafe("PING\n"));
        Assert.Equal("PING", pair.Board.ReadLine());
        pair.Board.WriteLine("PONG");
        Assert.Equal("PONG", await line);

        device.Kill();
        // Kill can be repeated, and a killed device can be connected again.
        device.Kill();
        Assert.False(device.IsConnected);
        device.Connect();
        Assert.True(device.IsConnected);
        device.Kill();
    }

    [Fact]
    public void ScannerOpensThroughItsConstructorsAndReadsACode()
    {
        using var pair = new PtyPair();
        var scanner = new Scanner(pair.DevicePath, 9600, "\r\n");
        Assert.True(scanner.IsConnected);
        pair.Board.Write("4006381333931\r\n");
        Assert.Equal("4006381333931", scanner.ReadLine(true));

        // Nothing scanned: empty unless asked to throw.
        scanner.ReadTimeout = 50;
        // With a 50 ms timeout and nothing written, ReadLine(false) gives an empty string while
        // ReadLine(true) throws TimeoutException.
        Assert.Equal(string.Empty, scanner.ReadLine(false));
        Assert.Throws<TimeoutException>(() => scanner.ReadLine(true));
        scanner.Close();
        Assert.False(scanner.IsConnected);

        var withProperties = new Scanner(pair.DevicePath, 9600, "\r",
            new SerialPortProperties { Parity = Parity.Even, StopBits = StopBits.Two });
        Assert.True(withProperties.IsConnected);
        pair.Board.Write("A1\r");
        Assert.Equal("A1", withProperties.ReadLine(true));
        withProperties.Close();

        var withSettings = new Scanner(pair.DevicePath, 9600, "\n", 8, 100, 100, 4096);
        Assert.True(withSettings.IsConnected);
        withSettings.Close();

        // A missing port does not throw from the constructor; the scanner only reports that it is
        // not connected.
        Assert.False(new Scanner(Path.Combine(Path.GetTempPath(), "no-such-scanner"), 9600).IsConnected);
    }
}
