/*
 * Tests the Helios LIN adapter and the E2UL fixture against simulated HID firmware. LinFirmware
 * answers a single diagnostic request directly and handles longer ones through a chunked path. In
 * that path, 0xAC sizes a buffer, 0xAD writes chunks into it, 0xAE reports sizes per channel, and
 * 0xAA reads the data back. The Helios tests check the wire bytes for configuration, power and
 * measurement, the decoded replies, and how failures are refused. The E2UL tests check the LED
 * commands, the version text and reconnection after an unplug.
 */
using System.Text;
using GALMEZA.Hardware.Devices;
using GALMEZA.Hardware.Enums;
using GALMEZA.Hardware.Protocols;
using Xunit;

namespace GALMEZA.Hardware.Tests;

[Collection("Hid")]
public class HidHeliosTests
{
    /// <summary>
    /// LIN adapter firmware: a diagnostic request is answered with RSID = SID + 0x40 on its channel;
    /// a queued (chunked) request is answered with its own payload, fetched back through 0xAA reads.
    /// </summary>
    private static Func<byte[], byte[]> LinFirmware(byte headerStatus = 0, byte echoOffset = 0)
    {
        // queued and written persist across calls to one firmware instance and hold the chunked
        // request from 0xAC until 0xAA reads it.
        byte[] queued = Array.Empty<byte>();
        int written = 0;
        return p =>
        {
            switch (p[0])
            {
                case 0xA1: return new byte[] { 0xA1, 30, 31, 25, 0x00, 0x00, 0x04, 0xD2 };
                // The reply echoes the channel p[2] and returns SID + 0x40 with data 0xF1, 0x90,
                // so SID 0x22 comes back as 0x62.
                case 0xA2: return new byte[] { 0xA2, 0, p[2], 0x06, (byte)(p[3] + 0x40), 2, 0xF1, 0x90 };
                case 0xA7: return new byte[] { 0xA7, 5 }.Concat(Encoding.ASCII.GetBytes("H1.02")).ToArray();
                case 0xA8:
                    var answer = new List<byte> { 0xA8, 0xFF };
                    // There is one record for each of four channels. The requested channel gets a
                    // record that starts with status 0; the others get a five-byte record starting
                    // with 1, which the test sees as TIMEOUT_RX.
                    for (int ch = 0; ch < 4; ch++)
                        answer.AddRange(ch == p[1] ? new byte[] { 0, p[2], 0x06, (byte)(p[3] + 0x40), 2, 0xF1, 0x90 } : new byte[] { 1, 0, 0, 0, 0 });
                    return answer.ToArray();
                // The buffer size comes from p[5], p[6] high byte first, so 130 arrives as 0x00,
                // 0x82.
                case 0xAC: queued = new byte[(p[5] << 8) | p[6]]; written = 0; return new byte[] { 0xAC, headerStatus };
                case 0xAD:
                    int size = (p[4] << 8) | p[5];
                    // Each chunk carries its offset in p[2], p[3] and its length in p[4], p[5],
                    // and its data starts at p[6].
                    Array.Copy(p, 6, queued, (p[2] << 8) | p[3], size);
                    written += size;
                    // The status is 3 until the buffer is full and 0 once the last chunk lands.
                    return new byte[] { 0xAD, (byte)(written == queued.Length ? 0 : 3) };
                case 0xAE:
                    var sizes = new byte[4];
                    // Only the low byte of the length is reported, and 130 still fits in it.
                    sizes[p[1]] = (byte)queued.Length;
                    return new byte[] { 0xAE, 0xF0 }.Concat(sizes).ToArray();
                // A fixed five-byte prefix is followed by p[3] bytes of the queue taken from
                // offset p[2], which lets the host read it back in pieces.
                case 0xAA: return new byte[] { 0xAA, 0, 0x10, 0x10, 0x6E }.Concat(queued.Skip(p[2]).Take(p[3])).ToArray();
            }
            return new byte[] { (byte)(p[0] + echoOffset) };
        };
    }

    [Fact]
    public void ConfiguresPowersMeasuresAndTalksLin()
    {
        using var board = new HidBoard(0x46, "hid-6-helios", 3, LinFirmware());
        var helios = new Helios();
        var removed = new List<UsbBoardType>();
        helios.Removed += (a, t) => removed.Add(t);
        helios.Connect(3);

        helios.ConfigureLIN(new LINConfiguration { ChannelMask = 0x03, Baudrate = 19200 });
        // The channel mask 0x03 comes first, then 19200 = 0x4B00 as 0x4B, 0x00.
        Assert.Equal(new byte[] { 0xAF, 0x03, 0x4B, 0x00, 0x01 }, board.Last);
        helios.SetVBATT(true);
        Assert.Equal(new byte[] { 0xA0, 0x01 }, board.Last);
        // The 0xA1 reply ends with 0x04, 0xD2, which is 1234, and GetCurrent returns it as 1.234.
        Assert.Equal(1.234, helios.GetCurrent());
        Assert.Equal("H1.02", helios.GetFirmwareInfo());

        // NAD 0x10 is echoed back, and SID 0x22 is answered with 0x62.
        var single = helios.LINService(0, new LIN_PDU(0x10) { SID = 0x22, Size = 2, Data = new byte[] { 0xF1, 0x90 } });
        Assert.Equal((LIN_PDU.ERROR.NONE, (byte)0x10, (byte)0x62), (single.Error, single.NAD, single.RSID));
        Assert.Equal(new byte[] { 0xF1, 0x90 }, single.Data);

        var shortAnswer = helios.SendReceiveLIN(2, new LIN_PDU(0x10) { SID = 0x22, Size = 2, Data = new byte[] { 0xF1, 0x90 } }, 100);
        // DID 0xF190 is the first two reply data bytes joined high byte first. Channel 0 has no
        // reply in the 0xA8 answer and reports TIMEOUT_RX.
        Assert.Equal((LIN_PDU.ERROR.NONE, (ushort)0xF190, (byte)0x62), (shortAnswer[2].Error, shortAnswer[2].DID, shortAnswer[2].RSID));
        Assert.Equal(LIN_PDU.ERROR.TIMEOUT_RX, shortAnswer[0].Error);

        var data = Enumerable.Range(0, 130).Select(i => (byte)i).ToArray();
        var longAnswer = helios.SendReceiveLIN(1, new LIN_PDU(0x10) { SID = 0x2E, Size = 130, Data = data }, 100);
        // The 130 bytes travel as one header, three 0xAD chunks, one 0xAE, then three 0xAA reads.
        Assert.Equal(new byte[] { 0xAC, 0xAD, 0xAD, 0xAD, 0xAE, 0xAA, 0xAA, 0xAA }, board.Commands.Skip(board.Commands.Count - 8));
        Assert.Equal(data, longAnswer[1].Data);
        Assert.Equal(((byte)0x6E, (ushort)0x0001), (longAnswer[1].RSID, longAnswer[1].DID));
        Assert.Empty(longAnswer[0].Data);
        // A second size, 57, goes through the same chunked path and comes back whole.
        var midAnswer = helios.SendReceiveLIN(1, new LIN_PDU(0x10) { SID = 0x2E, Size = 57, Data = data[..57] }, 100);
        Assert.Equal(data[..57], midAnswer[1].Data);

        helios.Disconnect();
        Assert.Equal(new byte[] { 0xA0, 0x00 }, board.Last);
        Assert.Equal(UsbBoardType.Helios, Assert.Single(removed));
    }

    [Fact]
    public void RefusesRejectedHeaderWrongEchoAndBadChannel()
    {
        // headerStatus 2 rejects every 0xAC header, and echoOffset 1 breaks every plain echo.
        using var board = new HidBoard(0x46, "hid-6-helios-bad", 4, LinFirmware(headerStatus: 2, echoOffset: 1));
        var helios = new Helios();
        helios.Connect(4);

        var big = new LIN_PDU(0x10) { SID = 0x2E, Size = 100, Data = new byte[100] };
        // The rejected header stops the send before any chunk, which is why 0xAD never appears.
        Assert.Contains("Payload size is greater", Assert.Throws<Exception>(() => helios.SendReceiveLIN(0, big)).Message);
        Assert.DoesNotContain((byte)0xAD, board.Commands);
        Assert.Contains("Echo failed", Assert.Throws<Exception>(() => helios.LINConfigureTimeout(100)).Message);
        // Channel 4 is past the four channels.
        Assert.Throws<Exception>(() => helios.LINService(4, new LIN_PDU()));
        // The last payload is still the 0xAB from LINConfigureTimeout, so the call with the bad
        // channel sent nothing.
        Assert.Equal(0xAB, board.Last[0]);
    }
}

[Collection("Hid")]
public class HidE2ULTests
{
    /// <summary>
    /// 0x03 answers with version bytes 1, 4 and the text ABC, which ReadVersion formats as "v1.4
    /// ABC.".
    /// </summary>
    private static Func<byte[], byte[]> FixtureFirmware(byte echoOffset = 0) => p => p[0] switch
    {
        0x03 => new byte[] { 0x03, 1, 4, (byte)'A', (byte)'B', (byte)'C' },
        _ => new byte[] { (byte)(p[0] + echoOffset) },
    };

    [Fact]
    public void SwitchesLedsReadsVersionAndPassesOnInsertAndRemove()
    {
        // The address is 0 because the E2UL is connected by the pid passed to Connect below.
        var board = new HidBoard(0x42, "hid-7-e2ul", 0, FixtureFirmware());
        var fixture = new E2ULFixture();
        var events = new List<string>();
        fixture.Inserted += pid => events.Add($"in {pid:X2}");
        fixture.Removed += pid => events.Add($"out {pid:X2}");
        fixture.Connect(0x42);

        Assert.True(fixture.LEDsOn());
        Assert.Equal(new byte[] { 0x01 }, board.Last);
        Assert.True(fixture.LEDsOff());
        Assert.Equal(new byte[] { 0x02 }, board.Last);
        Assert.True(fixture.SetLEDsPattern(2));
        Assert.Equal(new byte[] { 0x04, 0x02 }, board.Last);
        Assert.Equal("v1.4 ABC.", fixture.ReadVersion());

        board.Dispose();
        Assert.False(fixture.IsConnected);
        board = new HidBoard(0x42, "hid-7-e2ul", 0, FixtureFirmware());
        Assert.True(fixture.IsConnected);
        fixture.Disconnect();
        board.Dispose();
        // Events carry the pid, printed here as two hex digits.
        Assert.Equal(new[] { "out 42", "in 42", "out 42" }, events);
    }

    [Fact]
    public void RefusesWrongEchoBadPatternAndAbsentFixture()
    {
        using var board = new HidBoard(0x4E, "hid-7-e2ul-bad", 0, FixtureFirmware(echoOffset: 1));
        var fixture = new E2ULFixture();
        // No board has pid 0x4F, so Connect throws.
        Assert.Throws<InvalidOperationException>(() => fixture.Connect(0x4F));
        fixture.Connect(0x4E);

        // An echo of 0x02 for 0x01 is reported as "different than expected".
        Assert.Contains("different than expected", Assert.Throws<InvalidOperationException>(() => fixture.LEDsOn()).Message);
        // Pattern 3 is refused, while 2 was accepted in the other test.
        Assert.Throws<ArgumentOutOfRangeException>(() => fixture.SetLEDsPattern(3));
        board.Dispose();
        Assert.Contains("not connected", Assert.Throws<InvalidOperationException>(() => fixture.LEDsOff()).Message);

        // A Connect while it is away lets go of the old device: the board plugged back waits for the next Connect.
        Assert.Throws<InvalidOperationException>(() => fixture.Connect(0x4E));
        using var back = new HidBoard(0x4E, "hid-7-e2ul-bad", 0, FixtureFirmware());
        Assert.False(fixture.IsConnected);
        fixture.Connect(0x4E);
        Assert.True(fixture.LEDsOn());
    }
}
