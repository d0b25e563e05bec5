/*
 * Tests the AurigaRev3 EEPROM programmer and the DarkWizard Ethernet bridge against simulated HID
 * firmware that keeps state between commands. ProgrammerFirmware remembers the file name sent with
 * 0x01 and compares it on 0x02, and keeps whatever configuration 0x0B writes for 0x0A to return.
 * BridgeFirmware stores the network config and holds a sent frame, reversed, until answerMs have
 * passed. Set assigns a captured variable and returns a reply, so one switch arm can do both. The
 * tests check wire bytes, decoded results and how errors come back.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using GALMEZA.Hardware.Devices;
using GALMEZA.Hardware.Models;
using Xunit;

namespace GALMEZA.Hardware.Tests;

[Collection("Hid")]
public class HidAurigaTests
{
    /// <summary>EEPROM programmer firmware: remembers the programmed file and its configuration.</summary>
    private static Func<byte[], byte[]> ProgrammerFirmware()
    {
        string programmed = null;
        // Returned as is by 0x0A; the test asserts which UsbBoardEepromConfig this table decodes
        // to.
        byte[] config = { 0x0A, 0x00, 0x10, 0x00, 0x08, 0x00, 0x20, 0x00, 0x00, 0x00 };
        return p =>
        {
            switch (p[0])
            {
                case 0x00: programmed = null; return new byte[6];
                // p[1] is the length of the file name, which starts at p[2].
                case 0x01: programmed = Encoding.ASCII.GetString(p, 2, p[1]); return new byte[] { 0x01, 0, 0, 0, 0, 0 };
                case 0x02:
                    return Encoding.ASCII.GetString(p, 2, p[1]) == programmed
                        ? new byte[] { 0x02, 0, 0, 0, 0, 0 }
                        : new byte[] { 0x7F, 0x03, 0x01, 0x23, 0x55, 0xAA };
                case 0x04: return Encoding.ASCII.GetBytes("AURIGA r3");
                case 0x0A: return config;
                // The whole written payload is stored with its first byte set to 0x0A, so
                // ReadConfig sees its own echo and returns what was written.
                case 0x0B: config = p.ToArray(); config[0] = 0x0A; break;
                // Reset still completes below, so it does not depend on getting an answer.
                case 0x06: return null; // resets without answering
            }
            return new byte[] { p[0] };
        };
    }

    [Fact]
    public void ProgramsVerifiesConfiguresAndSwitchesRelays()
    {
        using var board = new HidBoard(84, "hid-4-auriga", 1, ProgrammerFirmware());
        var auriga = new AurigaRev3();
        auriga.Connect(1);

        Assert.Equal("AURIGA r3", auriga.ReadInfo());
        Assert.Equal(EepromProgrammerError.None, auriga.EraseTarget().Err);
        Assert.Equal(EepromProgrammerError.None, auriga.ProgramTarget("fw.hex").Err);
        Assert.Equal(EepromProgrammerError.None, auriga.VerifyTarget("fw.hex").Err);
        var bad = auriga.VerifyTarget("old.hex");
        // The Verification result takes its address, expected value and read value from the 0x7F
        // reply.
        Assert.Equal((EepromProgrammerError.Verification, 0x0123, (byte)0x55, (byte)0xAA), (bad.Err, bad.Address, bad.Expected, bad.Read));
        Assert.StartsWith("Verification failed at address: 0x0123", bad.Msg);

        Assert.Equal(new UsbBoardEepromConfig(EepromCommType.Spi, 4096, 8, 32, false, EepromAccessType.Byte, EepromEndianness.Little), auriga.ReadConfig());
        var config = new UsbBoardEepromConfig(EepromCommType.Microwire, 256, 16, 16, true, EepromAccessType.Word, EepromEndianness.Big);
        auriga.WriteConfig(config);
        Assert.Equal(config, auriga.ReadConfig());

        auriga.SetRelayLatch(0x0203);
        // 0x0203 is sent high byte first.
        Assert.Equal(new byte[] { 0x0C, 0x02, 0x03 }, board.Last);
        auriga.SetRelayBit(4, true);
        // Bit index 4 is sent, then true as 0x01.
        Assert.Equal(new byte[] { 0x0D, 0x04, 0x01 }, board.Last);
        auriga.EnterDFU();
        Assert.Equal(new byte[] { 0x07 }, board.Last);
        auriga.Reset();
        Assert.Equal(new byte[] { 0x06 }, board.Last);
    }

    [Fact]
    public void ReportsParserErrorsAndRefusesRelayIndexOutOfRange()
    {
        // Every command gets 0x7F with 0x01, 0x06; the asserts below show it reported as Parser
        // with "Checksum mismatch".
        using var board = new HidBoard(84, "hid-4-auriga-bad", 2, p => new byte[] { 0x7F, 0x01, 0x06, 0, 0, 0 });
        var auriga = new AurigaRev3();
        auriga.Connect(2);

        var result = auriga.ProgramTarget("broken.hex");
        Assert.Equal(EepromProgrammerError.Parser, result.Err);
        Assert.Equal("Parser error: Checksum mismatch", result.Msg);
        // Index 10 is past the relay bits.
        Assert.Throws<ArgumentOutOfRangeException>(() => auriga.SetRelayBit(10, true));
    }
}

[Collection("Hid")]
public class HidDarkWizardTests
{
    /// <summary>
    /// The same MAC is used in the firmware's ARP reply and in the expected PhysicalAddress.
    /// </summary>
    private static readonly byte[] Mac = { 0x02, 0, 0, 0, 0, 0x01 };

    /// <summary>Ethernet bridge firmware: keeps the network config and answers a sent frame reversed, answerMs after it.</summary>
    private static Func<byte[], byte[]> BridgeFirmware(byte linkUp = 1, byte pingError = 0, int answerMs = 0)
    {
        // 0x04 replaces net with its whole payload and 0x05 reads it back rearranged, so that
        // payload must be at least 25 bytes long.
        byte[] net = new byte[25];
        byte[] payload = Array.Empty<byte>();
        // Holds the tick count after which the frame is ready; both 0x09 and 0x0D compare against
        // it.
        long answered = 0;
        return p => p[0] switch
        {
            0x03 => new byte[] { 2, 5, (byte)'D', (byte)'W' },
            0x04 => Set(ref net, p, new byte[] { 0x04, 100 }),
            0x05 => new byte[] { 0x05, net[1], 0, net[23], net[24] }.Concat(net[3..23]).ToArray(),
            0x02 => Set(ref answered, Environment.TickCount64 + answerMs, Set(ref payload, p[3..(3 + p[2])].Reverse().ToArray(), new byte[] { 0x02 })),
            0x09 => new byte[] { 0x09, (byte)(Environment.TickCount64 >= answered ? 1 : 0) },
            0x0A => new byte[] { 0x0A, 1, linkUp, (byte)(linkUp == 1 ? 0 : 0x40), 0, 0 },
            0x0D => Environment.TickCount64 < answered ? new byte[] { 0 } : new byte[] { (byte)payload.Length }.Concat(payload).ToArray(),
            0x06 => new byte[] { 0x06, 0, pingError },
            0x0B => new byte[] { 0x0B, 0, 0 }.Concat(Mac).Concat(Mac).Concat(p[2..6].Reverse()).ToArray(),
            _ => new byte[] { p[0] },
        };
    }

    /// <summary>
    /// The ref parameter lets a lambda switch arm assign a captured local and still return a reply.
    /// </summary>
    private static byte[] Set<T>(ref T field, T value, byte[] reply)
    {
        field = value;
        return reply;
    }

    [Fact]
    public void ConfiguresBridgesFramesAndResolves()
    {
        using var board = new HidBoard(67, "hid-5-dw", 1, BridgeFirmware(answerMs: 300));
        var dw = new DarkWizard();
        dw.Connect(1);

        Assert.Equal("v2.5 DW", dw.ReadVersion());
        Assert.True(dw.SetServerConfiguration(new DW_ServerConfig(45320, NET_INTERFACE.Ethernet_0, true, false, IPAddress.Loopback, 2000)));
        // Port 45320 = 0xB108 goes out as 0xB1, 0x08, and 2000 = 0x07D0 as 0x07, 0xD0.
        Assert.Equal(new byte[] { 0x01, 0, 127, 0, 0, 1, 0xB1, 0x08, 1, 0, 0, 0, 0x07, 0xD0 }, board.Last);

        var mask = IPAddress.Parse("255.0.0.0");
        var config = new DW_NetworkConfig(IPAddress.Loopback, mask, IPAddress.Loopback, IPAddress.Loopback, IPAddress.Loopback, CONFIG_FLAGS.IS_VLAN, 12);
        Assert.True(dw.SetNetworkConfiguration(config, NET_INTERFACE.VLAN));
        var read = Assert.Single(dw.GetNetworkConfiguration(1));
        Assert.Equal((CONFIG_FLAGS.IS_VLAN, 12u, IPAddress.Loopback, mask), (read.Flags, read.VLANtag, read.IP, read.Mask));

        // With answerMs 300, the reply is only ready after a wait, which fits inside the 1000 ms
        // timeout.
        var reply = dw.SendReceiveOverEth(new DW_ServerFrame(new byte[] { 1, 2, 3 }, new byte[3], true), 1000);
        Assert.Equal(new byte[] { 3, 2, 1 }, reply.RxData);
        // After the exchange the last payload sent is 0x0C.
        Assert.Equal(0x0C, board.Last[0]);

        Assert.True(dw.Ping(NET_INTERFACE.Ethernet_0, IPAddress.Loopback));
        Assert.Equal(new byte[] { 0x06, 0, 127, 0, 0, 1 }, board.Last);
        var arp = dw.ARPresolve(NET_INTERFACE.Ethernet_0, new DW_ARPContext(IPAddress.Loopback, IPAddress.Loopback, CONFIG_ARP_FLAGS.Default, new PhysicalAddress(Mac)));
        Assert.Equal((new PhysicalAddress(Mac), IPAddress.Loopback, IPAddress.Loopback), (arp.MAC, arp.TPA, arp.IP));

        dw.NetworkReset();
        Assert.Equal(new byte[] { 0x0E }, board.Last);
        dw.Disconnect();
        Assert.Equal(new byte[] { 0x07 }, board.Last);
    }

    [Fact]
    public void ReportsLinkDownAndStackErrors()
    {
        using var board = new HidBoard(67, "hid-5-dw-bad", 2, BridgeFirmware(linkUp: 0, pingError: 1));
        var dw = new DarkWizard();
        dw.Connect(2);

        // With the link down, the send is refused before any 0x0D read.
        var ex = Assert.Throws<Exception>(() => dw.SendReceiveOverEth(new DW_ServerFrame(new byte[] { 1 }, new byte[1], true), 100));
        Assert.Contains("link is down", ex.Message);
        Assert.DoesNotContain((byte)0x0D, board.Commands);
        Assert.Equal(0x0C, board.Last[0]);
        // pingError 1 comes back as a message naming ERROR_FAILURE.
        Assert.Contains("ERROR_FAILURE", Assert.Throws<InvalidOperationException>(() => dw.Ping(NET_INTERFACE.Ethernet_0, IPAddress.Loopback)).Message);
    }
}
