/*
 * Drives each Aquarius board driver against an AquariusBus that answers every request through the
 * delegate a test passes in and records the requests as uppercase hex strings. A test calls driver
 * methods, then compares bus.Requests with the exact frames expected, clearing the log between
 * groups so each group is checked on its own. The reply delegates read request bytes to pick an
 * answer, so one driver can be checked on both echo replies and board-specific data such as
 * version text or ASCII nibbles. AssertTogether runs two calls at once and checks the frame each
 * one produces.
 */
using System.Text;
using GALMEZA.CommonModels.Enums;
using GALMEZA.Hardware.Devices;
using GALMEZA.Models.Devices.Sparrowhawk;
using Xunit;

namespace GALMEZA.Hardware.Tests;

// Each test plays the boards on a pty pair; requests arrive as CONTENT [address, tx...] and the
// replies are [address, status or echo, data...] unless a board's own reply says otherwise.

public class AquariusFalconTests
{
    /// <summary>
    /// Plays a Falcon board with r[2] as the command byte. A version request (0x84) gets the
    /// address followed by the text "3.1" and no echo. 0x85 returns port value 0xA5. 0x86 reports
    /// input 5 as set and every other input as clear. Anything else is acknowledged with [address,
    /// command].
    /// </summary>
    private static byte[] Falcon(byte[] r) => r[2] switch
    {
        0x84 => new byte[] { r[0] }.Concat(Encoding.UTF8.GetBytes("3.1")).ToArray(),
        0x85 => new byte[] { r[0], 0x85, 0xA5 },
        0x86 => new byte[] { r[0], 0x86, (byte)(r[3] == 5 ? 1 : 0) },
        _ => new byte[] { r[0], r[2] },
    };

    [Fact]
    public void DrivesOutputsReadsInputsAndTogglers()
    {
        // Falcon requests start with the board address, then a byte whose low nibble counts the
        // bytes after it: "30F190" has one byte after F1, and "30FB…" has eleven.
        using var bus = new AquariusBus(Falcon);
        var falcon = bus.Aquarius.Falcon;

        // The two flags go out as 01/00 and 01/02: (3, true, true) gives "…030101" and (3, false,
        // false, 2) gives "…030002". The optional last argument is added to the address, so the
        // second frame goes to 0x30 + 2 = 0x32.
        falcon.SetRelayState(3, true, true);
        falcon.SetRelayState(3, false, false, 2);
        falcon.SetSinkOutput(31, true, false, 1);
        falcon.SetSourceOutput(7, true, true);
        falcon.OpenAllRelays();
        falcon.SetAllSinkOutOff();
        falcon.SetAllSourceOutOff();
        falcon.SetAllOff();
        Assert.Equal(new[] { "30F480030101", "32F480030002", "31F4811F0102", "30F482070101", "30F187", "30F188", "30F189", "30F190" }, bus.Requests);

        bus.ClearRequests();
        // SetAllRelaysOff sends one off request per relay, 0 to 12, rather than a single command.
        falcon.SetAllRelaysOff();
        Assert.Equal(Enumerable.Range(0, 13).Select(i => $"30F480{i:X2}0002"), bus.Requests);

        bus.ClearRequests();
        // GetInputState(5) sends "30F28605", and the player answers 1 only because r[3] is 5;
        // input 4 gets 0.
        Assert.True(falcon.GetInputState(5));
        Assert.False(falcon.GetInputState(4));
        Assert.Equal(0xA5, falcon.GetInputPort());
        // Toggler 52 on output 31 with 1000 encodes as 91, 0x34, one byte 01 for the sink type,
        // then 31 and 1000 each as four big-endian bytes (0000001F, 000003E8).
        falcon.CreateOutputToggler(52, 1000, 31, IOType.Sink);
        falcon.DestroyOutputToggler(52);
        Assert.Equal("3.1", falcon.ReadVersion());
        Assert.Equal(new[] { "30F28605", "30F28604", "30F185", "30FB9134010000001F000003E8", "30F29234", "30F184" }, bus.Requests);

        // Two callers at once: each frame goes to its own caller's address.
        bus.AssertTogether(falcon, () => falcon.SetRelayState(3, true, true, 2), "32F480030101", falcon.SetAllOff, "30F190");
    }

    [Fact]
    public void RefusesWrongRepliesSilenceAndOutOfRange()
    {
        // The reply is a captured local, so reassigning it below changes what the bus answers to
        // later calls.
        var reply = new byte[] { 0x30, 0x85, 0x01 };
        using var bus = new AquariusBus(r => reply);
        var falcon = bus.Aquarius.Falcon;

        // A wrong echo and a short reply.
        Assert.Contains("Incorrect message", Assert.Throws<InvalidOperationException>(() => falcon.GetInputState(0)).Message);
        // This reply carries the right echo but no data byte, so it fails the size check rather
        // than the echo check.
        reply = new byte[] { 0x30, 0x86 };
        Assert.Contains("payload size", Assert.Throws<InvalidOperationException>(() => falcon.GetInputState(0)).Message);

        // A board that does not answer: every try goes out, then the call fails.
        reply = null;
        bus.ClearRequests();
        // With ACKTimeout 1 and MaxRetries 2 the call sends exactly two identical frames, then
        // wraps the TimeoutException in an InvalidOperationException.
        falcon.ACKTimeout = 1;
        falcon.MaxRetries = 2;
        Assert.IsType<TimeoutException>(Assert.Throws<InvalidOperationException>(() => falcon.SetAllOff()).InnerException);
        Assert.Equal(new[] { "30F190", "30F190" }, bus.Requests);

        // Addresses and indexes out of range are refused before anything is sent.
        bus.ClearRequests();
        // Board address 0x10 and search index 16 are refused, and relay 13 is one past relay 12,
        // the last one driven above.
        Assert.Throws<ArgumentOutOfRangeException>(() => falcon.IsBoardConnected(0x10));
        Assert.Throws<ArgumentOutOfRangeException>(() => bus.Aquarius.SearchAnyBoard(16));
        Assert.Throws<ArgumentOutOfRangeException>(() => falcon.SetRelayState(13, true, false));
        Assert.Empty(bus.Requests);
    }
}

public class AquariusSparrowhawkTests
{
    [Fact]
    public void DrivesSendersReferenceAndVersion()
    {
        // Sparrowhawk answers a version request (0x84) with "S2" after the address; every other
        // request gets AquariusBus.Ack.
        using var bus = new AquariusBus(r => r[2] == 0x84 ? new byte[] { r[0], (byte)'S', (byte)'2' } : AquariusBus.Ack(r));
        var sparrowhawk = bus.Aquarius.SparrowHawk;

        // The first flag becomes 01 or 00 and the second 01 or 02: (0, true, false) gives
        // "…000102". The trailing 3 moves the next frame to 0x13.
        sparrowhawk.SetSenderState(0, true, false);
        sparrowhawk.SetSenderState(31, false, true, 3);
        sparrowhawk.SetAllOff();
        sparrowhawk.SetReference(REFERENCE.REFGND, CHANNELS.CHANNEL_B);
        Assert.Equal("S2", sparrowhawk.ReadVersion());

        Assert.Equal(new[] { "10F480000102", "13F4801F0001", "10F182", "10F3810301", "10F184" }, bus.Requests);

        bus.AssertTogether(sparrowhawk, () => sparrowhawk.SetSenderState(31, false, true, 3), "13F4801F0001", sparrowhawk.SetAllOff, "10F182");
    }
}

public class AquariusMilvusTests
{
    // Channel i reads 100 * i + 7; Milvus replies [count of bytes after, (high, low) per channel].
    private static byte[] Channels(int first, int count) =>
        new[] { (byte)(2 * count) }.Concat(Enumerable.Range(first, count)
            .SelectMany(i => new[] { (byte)((100 * i + 7) >> 8), (byte)(100 * i + 7) })).ToArray();

    [Fact]
    public void ReadsChannelsAndGivesVoltages()
    {
        // Milvus: 0x80 returns all 32 channels, 0x82 returns the group of eight chosen by the low
        // nibble of r[3], and any other request returns the single channel r[3].
        using var bus = new AquariusBus(r => r[2] switch
        {
            0x80 => Channels(0, 32),
            0x82 => Channels((r[3] & 0x0F) * 8, 8),
            _ => Channels(r[3], 1),
        });
        var milvus = bus.Aquarius.Milvus;

        milvus.ReadAllChannels();
        // Each voltage is raw * 2.048 / 4096 * 10; channel 1 reads 107, which gives 0.535.
        Assert.Equal(Enumerable.Range(0, 32).Select(i => (100 * i + 7) * 2.048 / 4096 * 10), milvus.GetVoltages());

        // Clearing ADCvalues shows that the group and channel reads below fill only their own
        // slots.
        Array.Clear(milvus.ADCvalues);
        // Group 2 is sent as 0xF2 and covers channels 16 to 23. Channel 15 therefore stays 0, and
        // channel 16 reads 1607.
        milvus.ReadADCgroup(2);
        milvus.ReadChannel(5);
        Assert.Equal(0, milvus.GetVoltage(15));
        Assert.Equal(1607 * 2.048 / 4096 * 10, milvus.GetVoltage(16));
        Assert.Equal(2307 * 2.048 / 4096 * 10, milvus.GetVoltage(23));
        // The second argument replaces the factor of 10 used when it is omitted: 507 * 2.048 /
        // 4096 * 5.
        Assert.Equal(507 * 2.048 / 4096 * 5, milvus.GetVoltage(5, 5));
        Assert.Equal(0, milvus.GetVoltage(6));
        Assert.Equal(new[] { "00F180", "00F282F2", "00F28105" }, bus.Requests);
    }

    [Fact]
    public void RefusesAReplyWhoseCountDoesNotMatch()
    {
        // The count byte says 3 but only two bytes follow, so the read throws a plain Exception.
        using var bus = new AquariusBus(r => new byte[] { 3, 0x01, 0x02 });
        Assert.Contains("not correct", Assert.Throws<Exception>(() => bus.Aquarius.Milvus.ReadChannel(1)).Message);
    }
}

public class AquariusOwlTests
{
    [Fact]
    public void DrivesOwlAndGrayOwlRelaysAndBaudRate()
    {
        // Owl and GrayOwl both acknowledge through AquariusBus.Ack and share address 0xB0.
        using var bus = new AquariusBus(AquariusBus.Ack);
        var owl = bus.Aquarius.Owl;
        var grayOwl = bus.Aquarius.GrayOwl;

        // Relay numbers go as ASCII nibble pairs (0x30 | nibble), so relay 31 = 0x1F becomes
        // "313F".
        owl.CloseRelay(31);
        owl.OpenAllRelays();
        owl.CloseAllRelays();
        owl.SetBaudrate(BaseOwl.COMM_BAUDRATE.BAUD_115200);
        // GrayOwl sends the relay and the state as nibble pairs, on as "3130" and off as "3030".
        // The 9 in SetRelay(4, false, 9) moves only that frame to 0xB9, and Address stays 0xB0.
        grayOwl.SetRelay(3, true);
        grayOwl.SetRelay(4, false, 9);
        grayOwl.CloseAllRelays();

        Assert.Equal(new[] { "B082313F", "B081", "B083", "B099F2", "B08230333130", "B98230343030", "B083" }, bus.Requests);
        Assert.Equal(0xB0, grayOwl.Address);
    }
}

public class AquariusSnowOwlTests
{
    // Data after [address, echo] travels as ASCII nibble pairs (MessageAssembler's IP5 form).
    private static byte[] Pairs(params byte[] data) => data.SelectMany(b => new[] { (byte)(0x30 | b >> 4), (byte)(0x30 | b & 0x0F) }).ToArray();

    [Fact]
    public void DrivesRelaysAndReadsInputsAndVersion()
    {
        // SnowOwl replies echo the first two request bytes, then add nibble-pair data. An input
        // port request (0x02) gets 0x01, 0x80. A version request (0x03) gets two zero bytes,
        // "S1.2" and four zero bytes.
        using var bus = new AquariusBus(r => new byte[] { r[0], r[1] }.Concat(r[1] switch
        {
            0x02 => Pairs(0x01, 0x80),
            0x03 => Pairs(new byte[] { 0, 0 }.Concat(Encoding.ASCII.GetBytes("S1.2")).Concat(new byte[4]).ToArray()),
            _ => Array.Empty<byte>(),
        }).ToArray());
        var snowOwl = bus.Aquarius.SnowOwl;

        snowOwl.SetRelay(7, true);
        snowOwl.CloseAllRelays();
        snowOwl.OpenAllRelays();
        // The port reads big-endian as 0x0180, so inputs 7 and 8 are set and input 6 is clear.
        Assert.Equal(0x0180, snowOwl.ReadInputsPort());
        Assert.True(snowOwl.ReadInput(7));
        Assert.True(snowOwl.ReadInput(8));
        Assert.False(snowOwl.ReadInput(6));
        // The zero bytes around the text do not appear in the version string.
        Assert.Equal("S1.2", snowOwl.ReadVersion());

        // Relay 7 on sends command 00 with 0x07 and 0x01 as nibbles. Close-all and open-all send
        // 0xFFFF and 0x0000 the same way.
        Assert.Equal("D00030373031", bus.Requests[0]);
        Assert.Equal("D0013F3F3F3F", bus.Requests[1]);
        Assert.Equal("D00130303030", bus.Requests[2]);
        Assert.Equal("D00230303030", bus.Requests[3]);
        Assert.Equal("D003", bus.Requests[^1]);
    }
}

public class AquariusCernicaloTests
{
    [Fact]
    public void SwitchesFets()
    {
        // FET numbers start at 1, so SetFET(0) is refused, while the others reach 0x40 plus the
        // optional offset.
        using var bus = new AquariusBus(AquariusBus.Ack);
        var cernicalo = bus.Aquarius.Cernicalo;

        cernicalo.SetFET(1, true);
        cernicalo.SetFET(8, false, 3);
        cernicalo.AllOutputsOn(2);
        cernicalo.AllOutputsOff();
        Assert.Throws<ArgumentOutOfRangeException>(() => cernicalo.SetFET(0, true));

        // FET number and state travel as ASCII digits after 0x32: FET 1 on is "3131" and FET 8 off
        // is "3830".
        Assert.Equal(new[] { "40323131", "43323830", "4234", "4033" }, bus.Requests);

        bus.AssertTogether(cernicalo, () => cernicalo.SetFET(8, false, 3), "43323830", () => cernicalo.AllOutputsOn(2), "4234");
    }
}

public class AquariusGavilanTests
{
    [Fact]
    public void DrivesRelaysRamProgramAndVersion()
    {
        // Gavilan answers a version request (0x8F) with four ASCII nibbles after the echo.
        using var bus = new AquariusBus(r => r[1] == 0x8F ? new byte[] { r[0], 0x8F, 0x30, 0x31, 0x32, 0x3A } : AquariusBus.Ack(r));
        var gavilan = bus.Aquarius.Gavilan;

        // Relay 10 goes as 0x3A (0x30 | 10), and the state as 01 or 00.
        gavilan.SetRelay(10, true);
        gavilan.SetRelay(0, false, 4);
        gavilan.OpenAllRelays();
        gavilan.Shutdown();
        // Address 0xF01A and data A7 05 go as the nibbles "3F30313A" and "3A373035".
        gavilan.ProgramRamData(0xF01A, new List<byte> { 0xA7, 0x05 });
        gavilan.RunRamData();
        gavilan.EraseRamData();
        // FirmwareVersion joins the address and echo in hex with the decoded nibbles 0, 1, 2, A.
        Assert.Equal("208F012A", gavilan.FirmwareVersion());
        // 0xEFFF is refused without a request reaching the bus; the accepted 0xF01A lies above it.
        Assert.Throws<ArgumentOutOfRangeException>(() => gavilan.ProgramRamData(0xEFFF, new List<byte>()));

        Assert.Equal(new[] { "20113A01", "24113000", "2012", "2015", "20163F30313A3A373035", "2017", "2018", "208F" }, bus.Requests);
    }
}

public class AquariusAlcotanTests
{
    // Alcotan replies in ASCII nibbles from its first byte on.
    private static byte[] Ascii(string hex) => hex.Select(c => (byte)(0x30 | Convert.ToByte(c.ToString(), 16))).ToArray();

    [Fact]
    public void DrivesRelaysCapturesPulsesAndAcquires()
    {
        // Alcotan uses r[1] as the command. Capture reads (0xC1) and both stop commands (0x87,
        // 0x88) get nibble strings, and everything else gets AquariusBus.Ack.
        using var bus = new AquariusBus(r => r[1] switch
        {
            0xC1 => Ascii("123405678"),
            0x87 => Ascii("1001770017721388"),
            0x88 => Ascii("0270F"),
            _ => AquariusBus.Ack(r),
        });
        var alcotan = bus.Aquarius.Alcotan;

        alcotan.SetRelay(6, true);
        alcotan.SetRelaysOff();
        alcotan.ReadyCapturePulses(1);
        // The first four nibbles give 0x1234 and the last four give 0x5678; the result takes them
        // in the other order.
        Assert.Equal(new AlcotanPulseCaptureResult(0x5678, 0x1234), alcotan.ReadCapturePulses(1));

        alcotan.StartAcquisition(new AcquisitionOptions(true, 3, 1.0001, Alcotan.BaseTime.bt6MHz, 0x2A, 10.0001, 0.5001));
        // StopAcquisition(0) sends 0x87, and StopAcquisition(1) sends 0x88.
        var results = alcotan.StopAcquisition(0);
        // High and low are each 0x177 = 375 counts of the 6 MHz base, 62.5 microseconds. The
        // period is therefore 125 microseconds, and the frequency 8000 Hz.
        Assert.Equal(0x177 / 6e6, results.HighTime, 12);
        Assert.Equal(0x177 / 6e6, results.LowTime, 12);
        Assert.Equal(8000, results.Frequency, 6);
        Assert.Equal(50.0, results.DutyCycle);

        // No edges: a duty count of 9999 or more reads as always high.
        results = alcotan.StopAcquisition(1);
        Assert.Equal(0, results.Frequency);
        Assert.Equal(100.0, results.DutyCycle);

        // The acquisition options go out as command 0x86 followed by a run of ASCII nibbles.
        Assert.Equal(new[]
        {
            "F0AF3631", "F0AE", "F1C0", "F1C1",
            "F086313330303137373030303E3A36303030303B3B3832323A", "F087", "F088",
        }, bus.Requests);

        // Offset 1 moves SetRelay to 0xF1, while the concurrent stop still goes to 0xF0.
        bus.AssertTogether(alcotan, () => alcotan.SetRelay(6, true, 1), "F1AF3631", () => alcotan.StopAcquisition(0), "F087");
    }
}
