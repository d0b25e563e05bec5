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

    [Fact]
    public void SetDefaultResetsEachFlaggedBoardAtTheAddress()
    {
        // The Sparrowhawk refuses (NACK) every try; the boards after it are still reset.
        using var bus = new AquariusBus(r => new byte[] { r[0], (byte)(r[0] == 0x12 ? 0xC6 : 0x02) });
        var aquarius = bus.Aquarius;
        var boards = Aquarius.AquariusBoards.Falcon | Aquarius.AquariusBoards.Sparrowhawk | Aquarius.AquariusBoards.Owl
            | Aquarius.AquariusBoards.GrayOwl | Aquarius.AquariusBoards.SnowOwl | Aquarius.AquariusBoards.Cernicalo
            | Aquarius.AquariusBoards.Gavilan | Aquarius.AquariusBoards.Alcotan | Aquarius.AquariusBoards.Milvus;

        aquarius.SetDefault(boards, 2);

        Assert.Equal(new[]
        {
            "32F190",
            "12F182", "12F182", "12F182", "12F182",
            "B281", "B281",
            "D20130303030",
            "4233", "2212", "F2AE",
        }, bus.Requests);
        Assert.Equal(0x30, aquarius.Falcon.Address);
        Assert.Equal(0x10, aquarius.SparrowHawk.Address);
        Assert.Equal(0xD0, aquarius.SnowOwl.Address);
        Assert.Equal(0x20, aquarius.Gavilan.Address);

        // A reset at one address while the same board is driven at its own.
        bus.AssertTogether(aquarius.Falcon, () => aquarius.SetDefault(Aquarius.AquariusBoards.Falcon, 2), "32F190", aquarius.Falcon.SetAllOff, "30F190");
    }

    [Fact]
    public void SetOutputGoesToTheBoardOfItsType()
    {
        using var bus = new AquariusBus(AquariusBus.Ack);
        var aquarius = bus.Aquarius;

        aquarius.SetOutput(new AquariusOutputProperties { Index = 5, State = true, OutputType = Aquarius.OutputType.FalconSink, IsExclusive = true, Address = 1 });
        aquarius.SetOutput(2, false, Aquarius.OutputType.FalconSource, false, 0);
        aquarius.SetOutput(12, true, Aquarius.OutputType.FalconRelay, false, 3);
        aquarius.SetOutput(31, true, Aquarius.OutputType.SparrowhawkSender, true, 4);
        aquarius.SetOutput(8, true, Aquarius.OutputType.CernicaloFET, false, 5);
        aquarius.SetOutput(6, true, Aquarius.OutputType.AlcotanRelay, false, 6);
        aquarius.SetOutput(33, true, Aquarius.OutputType.GavilanRelay, false, 7);
        aquarius.SetOutput(31, true, Aquarius.OutputType.GrayOwlRelay, false, 8);

        Assert.Equal(new[]
        {
            "31F481050101", "30F482020002", "33F4800C0102", "14F4801F0101",
            "45323831", "F6AF3631", "27115101", "B882313F3130",
        }, bus.Requests);
        Assert.Throws<NotImplementedException>(() => aquarius.SetOutput(0, true, Aquarius.OutputType.ScarabFlipback, false, 0));
    }
}
