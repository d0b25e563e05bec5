/*
 * Tests the HID boards Ampi, Curare and Uirary against simulated devices plugged in through
 * HidDevices.Attach, and checks that DarkWizard enumerates. HidBoard attaches a device when it is
 * constructed and detaches it on Dispose, which is how the tests trigger insert and remove
 * notices. It answers the address query 0x08 itself, hands every other payload to the test's
 * firmware function, and records each payload it receives. The tests cover enumeration by product
 * id, connecting by address, reconnecting when a board comes back, and how replies are checked for
 * echo, length and range.
 */
using GALMEZA.Comm.Usb.Hid;
using GALMEZA.Hardware.Devices;
using GALMEZA.Hardware.Enums;
using Xunit;

namespace GALMEZA.Hardware.Tests;

/// <summary>
/// A simulated board (vendor 0x04D8) on the HID stand-in: it answers command 0x08 with its address,
/// hands every other payload to the test's firmware and keeps what it received.
/// </summary>
internal sealed class HidBoard : IDisposable
{
    /// <summary>
    /// The attached handler writes this list and Last and Commands read it, so every access goes
    /// through lock(received).
    /// </summary>
    private readonly List<byte[]> received = new();
    private readonly IDisposable plug;

    public HidBoard(int pid, string path, int address, Func<byte[], byte[]> firmware)
    {
        // Every board here uses vendor 0x04D8; pid decides which board class enumerates it.
        plug = HidDevices.Attach(0x04D8, pid, path, p =>
        {
            lock (received) received.Add(p);
            // The address reply 0x08, address is what lets Connect(address) pick this board among
            // several with the same pid.
            return p[0] == 0x08 ? new byte[] { 0x08, (byte)address } : firmware(p);
        });
    }

    /// <summary>
    /// Throws if nothing has been received yet, because received[^1] needs at least one entry.
    /// </summary>
    public byte[] Last { get { lock (received) return received[^1]; } }

    /// <summary>
    /// Returns a copy of the first bytes taken under the lock, so payloads that arrive later do not
    /// change a list a test is already holding.
    /// </summary>
    public List<byte> Commands { get { lock (received) return received.Select(p => p[0]).ToList(); } }

    public void Dispose() => plug.Dispose();
}

// All HID test classes share one collection: they run one at a time on the stand-in's board list.
[Collection("Hid")]
public class HidBoardTests
{
    [Fact]
    public void ConnectTakesTheBoardAtItsAddressAndPassesOnInsertAndRemove()
    {
        // Two Ampi boards (pid 0xAA) at addresses 3 and 5 make the address choice in Connect
        // observable.
        using var other = new HidBoard(0xAA, "hid-1-ampi-3", 3, p => new byte[] { 0x01, 0x00 });
        var board = new HidBoard(0xAA, "hid-1-ampi-5", 5, p => new byte[] { 0x0A, 0xBC });
        using var curare = new HidBoard(0xAC, "hid-1-curare", 1, p => p);
        using var uirary = new HidBoard(0xAB, "hid-1-uirary", 1, p => p);
        using var dw = new HidBoard(0x43, "hid-1-dw", 1, p => p);

        // Order() is applied because enumeration order is not fixed.
        Assert.Equal(new[] { "hid-1-ampi-3", "hid-1-ampi-5" }, Ampi.Enumerate().Select(a => a.DevicePath).Order());
        Assert.Equal("hid-1-curare", Assert.Single(Curare.Enumerate()).DevicePath);
        Assert.Equal("hid-1-uirary", Assert.Single(Uirary.Enumerate()).DevicePath);
        Assert.Equal("hid-1-dw", Assert.Single(DarkWizard.Enumerate()).DevicePath);

        // Setting Address = 5 before a parameterless Connect makes it take the board that answers
        // 5.
        var ampi = new Ampi { Address = 5 };
        var events = new List<string>();
        ampi.Inserted += (a, t) => events.Add($"in {a} {t}");
        ampi.Removed += (a, t) => events.Add($"out {a} {t}");
        ampi.Connect();
        Assert.True(ampi.IsConnected);
        Assert.Equal("hid-1-ampi-5", ampi.DevicePath);
        // The reply 0x0A, 0xBC reads as 0x0ABC = 0xABC, which fits in 12 bits.
        Assert.Equal(0xABC, ampi.ReadInputs());

        // Unplugging flips IsConnected and raises Removed; plugging in a board at the same path
        // reconnects without another Connect call and raises Inserted.
        board.Dispose();
        Assert.False(ampi.IsConnected);
        board = new HidBoard(0xAA, "hid-1-ampi-5", 5, p => new byte[] { 0x0A, 0xBC });
        Assert.True(ampi.IsConnected);
        ampi.Disconnect();
        Assert.False(ampi.IsConnected);
        // Disconnect raises Removed as well, which gives the third entry.
        Assert.Equal(new[] { "out 5 Ampi", "in 5 Ampi", "out 5 Ampi" }, events);
        board.Dispose();

        // Nothing answers at address 7: the board at address 3 is not taken.
        Assert.Throws<InvalidOperationException>(() => new Ampi().Connect(7));
    }

    [Fact]
    public void EveryConnectWatchesOnlyTheBoardItConnected()
    {
        // Not wrapped in using because the test unplugs and replugs the board by hand.
        var board = new HidBoard(0xAA, "hid-1-ampi-watch", 5, p => p);
        var events = new List<string>();
        var ampi = new Ampi();
        var listed = Assert.Single(Ampi.Enumerate());
        ampi.Inserted += (a, t) => events.Add($"ampi in {a}");
        ampi.Removed += (a, t) => events.Add($"ampi out {a}");
        listed.Inserted += (a, t) => events.Add($"listed in {a}");
        listed.Removed += (a, t) => events.Add($"listed out {a}");

        // A connect after a disconnect, and one on an enumerated board, each watch one device.
        ampi.Connect(5);
        ampi.Disconnect();
        ampi.Connect(5);
        listed.Connect(5);
        // Clearing drops the events raised by the connects, so only the unplug, the replug and the
        // final unplug are counted.
        events.Clear();

        board.Dispose();
        Assert.False(ampi.IsConnected);
        // After removal, commands throw with a message containing "not connected".
        Assert.Contains("not connected", Assert.Throws<InvalidOperationException>(() => ampi.ReadInfo()).Message);
        board = new HidBoard(0xAA, "hid-1-ampi-watch", 5, p => p);
        Assert.True(ampi.IsConnected && listed.IsConnected);
        board.Dispose();
        // Each object should get exactly one "in" and two "out" entries. A second watch left over
        // from the repeated Connect calls would add extra entries. Order() is used because the two
        // objects' events can interleave.
        Assert.Equal(new[] { "ampi in 5", "ampi out 5", "ampi out 5", "listed in 5", "listed out 5", "listed out 5" }, events.Order());
    }
}

[Collection("Hid")]
public class HidAmpiTests
{
    [Fact]
    public void ReadsInputsAddressAndInfoAndResets()
    {
        using var board = new HidBoard(0xAA, "hid-2-ampi", 2, p => p[0] switch
        {
            0x01 => new byte[] { 0x0A, 0xBC },
            0x09 => new byte[] { 0x09, 0x02, 0xAA, 0x01, 0x01, 0x2C, 0x03, 0x04, 0x05 },
            _ => new byte[] { p[0] },
        });
        var ampi = new Ampi();
        ampi.Connect(2);

        Assert.Equal(0xABC, ampi.ReadInputs());
        Assert.Equal(2, ampi.ReadAddress());
        // ReadInfo prints each byte after the 0x09 echo as two hex digits, and joins bytes 0x01,
        // 0x2C into Capabilities 012C.
        Assert.Equal("Address: 02\nBoard type: AA\nFamily type: 01\nCapabilities: 012C\nCAN ver: 03\nHW ver: 04\nFW ver: 05\n",
            ampi.ReadInfo().ReplaceLineEndings("\n"));
        ampi.ResetModule();
        // ResetModule sends the single byte 0x00.
        Assert.Equal(new byte[] { 0x00 }, board.Last);
    }

    [Fact]
    public void RefusesOutOfRangeShortWrongAndMissingReplies()
    {
        // The firmware returns whatever reply holds at the time, so reassigning it changes the
        // answers that follow.
        byte[] reply = { 0x10, 0x00 };
        using var board = new HidBoard(0xAA, "hid-2-ampi-bad", 4, p => reply);
        var ampi = new Ampi();
        ampi.Connect(4);

        // ReadInputs reports this failure as -1 rather than throwing.
        Assert.Equal(-1, ampi.ReadInputs()); // 0x1000 is past 12 bits
        reply = new byte[] { 0x09, 0x04 };
        // Two bytes are too short for the nine-byte info reply.
        Assert.Throws<InvalidOperationException>(() => ampi.ReadInfo());
        reply = new byte[] { 0x01, 0x04, 0, 0, 0, 0, 0, 0, 0 };
        // The reply has nine bytes but starts with 0x01 instead of 0x09, so the echo check fails.
        Assert.Contains("Echo failed", Assert.Throws<InvalidOperationException>(() => ampi.ReadInfo()).Message);
        reply = null;
        // A missing reply also makes ReadInputs return -1.
        Assert.Equal(-1, ampi.ReadInputs());
    }
}

[Collection("Hid")]
public class HidOutputBoardTests
{
    /// <summary>Curare/Uirary firmware: an 8-bit output port, info with capabilities 01 2C.</summary>
    private static Func<byte[], byte[]> OutputFirmware(byte echoOffset = 0)
    {
        // The port starts with all pins high, so the calls in the tests must clear bits to reach
        // the values asserted.
        byte port = 0xFF;
        return p =>
        {
            switch (p[0])
            {
                // 0x01 sets or clears pin p[1] depending on p[2], 0x02 writes the whole port, and
                // 0x03 reads it back.
                case 0x01: port = (byte)(p[2] == 1 ? port | (1 << p[1]) : port & ~(1 << p[1])); break;
                case 0x02: port = p[1]; break;
                case 0x03: return new byte[] { 0x03, port };
                case 0x09: return new byte[] { 0x09, 0x06, 0xAC, 0x01, 0x01, 0x2C, 0x03, 0x04, 0x05 };
                // 0x0A gets an empty reply.
                case 0x0A: return Array.Empty<byte>();
            }
            // A nonzero echoOffset shifts the echoed command byte, so every command without its
            // own case fails its echo check.
            return new byte[] { (byte)(p[0] + echoOffset) };
        };
    }

    [Fact]
    public void CurareDrivesItsOutputs()
    {
        using var board = new HidBoard(0xAC, "hid-3-curare", 6, OutputFirmware());
        var curare = new Curare();
        curare.Connect(6);

        // 0x105 does not fit in 8 bits, and the port ends up as 0x05. Pin 1 on gives 0x05 | 0x02 =
        // 0x07, and pin 0 off then gives 0x07 & ~0x01 = 0x06.
        curare.OutputPortSet(0x105);
        curare.OutputPinSet(1, true);
        curare.OutputPinSet(0, false);
        Assert.Equal(0x06, curare.OutputPortGet());
        curare.OutputPinToggleOnce(1000, 3, true);
        // The period 1000 goes out as 0x03, 0xE8 high byte first, pin 3 as 0x02, and true as 0x01.
        Assert.Equal(new byte[] { 0x0A, 0x03, 0xE8, 0x02, 0x01 }, board.Last);
        Assert.Equal(6, curare.ReadAddress());
        Assert.Contains("Capabilities: 012C", curare.ReadInfo());
        curare.Disconnect();
        // Disconnect leaves the output port at 0x00.
        Assert.Equal(new byte[] { 0x02, 0x00 }, board.Last);
    }

    [Fact]
    public void UiraryDrivesItsOutputs()
    {
        using var board = new HidBoard(0xAB, "hid-3-uirary", 6, OutputFirmware());
        var uirary = new Uirary();
        uirary.Connect(6);

        uirary.OutputPortSet(0x05);
        uirary.OutputPinSet(1, true);
        uirary.OutputPinSet(0, false);
        Assert.Equal(0x06, uirary.OutputPortGet());
        uirary.OutputPinToggleOnce(1000, 3, true);
        Assert.Equal(new byte[] { 0x0A, 0x03, 0xE8, 0x02, 0x01 }, board.Last);
        Assert.Equal(6, uirary.ReadAddress());
        Assert.Contains("Capabilities: 012C", uirary.ReadInfo());
        uirary.Disconnect();
        Assert.Equal(new byte[] { 0x02, 0x00 }, board.Last);
    }

    [Fact]
    public void WrongEchoThrowsAndShortTogglePeriodSendsNothing()
    {
        using var board = new HidBoard(0xAC, "hid-3-curare-bad", 9, OutputFirmware(echoOffset: 0x20));
        var curare = new Curare();
        curare.Connect(9);

        // With offset 0x20, the echo to 0x01 comes back as 0x21.
        Assert.Contains("Echo failed", Assert.Throws<InvalidOperationException>(() => curare.OutputPinSet(2, true)).Message);
        // With a 100 ms period nothing is sent: the last payload below is still the 0x01 for pin 2
        // on from the failed call above.
        curare.OutputPinToggleOnce(100, 3, true);
        Assert.Equal(new byte[] { 0x01, 0x02, 0x01 }, board.Last);
    }
}
