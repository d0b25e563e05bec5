using GALMEZA.Hardware.Devices;
using Xunit;

namespace GALMEZA.Hardware.Tests;

public class AquariusBusTests
{
    [Fact]
    public void OpensFindsAndClosesBoards()
    {
        // A Falcon at 0x33 and an Owl at 0xB5 answer the presence probe 0xFF; every other address
        // refuses it (NACK), which the probe reads as absent.
        using var bus = new AquariusBus(r => new byte[] { r[0], (byte)(r[0] is 0x33 or 0xB5 ? 0x01 : 0xC6) });
        var aquarius = bus.Aquarius;
        Assert.True(aquarius.IsConnected);

        Assert.True(aquarius.SearchAnyBoard(15));
        Assert.Equal(2, aquarius.GetBoardsCount());
        Assert.True(aquarius.Falcon.IsBoardConnected(3));
        Assert.False(aquarius.Falcon.IsBoardConnected(4));
        Assert.False(aquarius.SearchAnyBoard(3));

        // The probes leave each board on its own address.
        Assert.Equal(0x30, aquarius.Falcon.Address);
        Assert.Equal(0xB0, aquarius.Owl.Address);

        aquarius.ClosePort();
        Assert.False(aquarius.IsPortOpen);

        // The first constructor opens the port at once and puts "COM" before a name that lacks
        // it, so a link named COM<id> in the working folder opens from "<id>".
        var id = "aq" + Guid.NewGuid().ToString("N");
        File.CreateSymbolicLink("COM" + id, bus.Pty.DevicePath);
        try
        {
            var first = new Aquarius(id, 115200);
            Assert.Equal("COM" + id, first.COMport);
            Assert.True(first.IsPortOpen);
            Assert.True(first.Owl.IsBoardConnected(5));
            first.ClosePort();
            first.Connect();
            Assert.True(first.IsConnected);
            first.ClosePort();
        }
        finally
        {
            File.Delete("COM" + id);
        }

        // A port that does not open leaves the Aquarius unconnected.
        var missing = new Aquarius(2);
        missing.SetPortProperties(Path.Combine(Path.GetTempPath(), "COM" + id), 115200);
        missing.Connect();
        Assert.False(missing.IsConnected);
    }
}
