/*
 * Exercises the Harrier SE driver for versions 1 and 2 against a CanBoard player that answers each
 * request by its command byte. The Blackhawk and Hazard tests reuse the Config, Filter,
 * FilterBytes and CanReply helpers defined here. Each test checks the exact bytes reaching 0xE0,
 * or the offset address for outputs. They also show where the versions differ: a 16-bit frame
 * count from version 2, CAN FD only on version 2, and channel bytes in PWM commands. Custom DLC
 * sends a request only on version 1.
 */
using GALMEZA.Hardware.Devices;
using GALMEZA.Hardware.Protocols;
using Xunit;

namespace GALMEZA.Hardware.Tests;

/// <summary>
/// Harrier SE (1 and 2) through Aquarius, the test playing the board on a pty pair.
/// </summary>
public class CanHarrierTests
{
    /// <summary>
    /// ConfigureCAN sends 0x7E0 as 0, 0, 7, 0xE0 and 1000 as 0x03, 0xE8; the 3 and the 10 go as
    /// single bytes.
    /// </summary>
    internal static CanStackConfig Config => new(0x7E0, 3, false, false, true, false, false, 1000, 10);
    internal static DataFilter Filter => new(true, 0xFF, 0x7E8, [0x62]);
    /// <summary>
    /// The filter's wire form is 0xFF, a data length of 1, then 0x62 padded to eight bytes; its ID
    /// 0x7E8 is not part of it.
    /// </summary>
    internal static readonly byte[] FilterBytes = [0xFF, 1, 0x62, 0, 0, 0, 0, 0, 0, 0];

    /// <summary>Reply data after the address: echo, frame count (16 bits from version 2), ID, DLC, 8 bytes a frame.</summary>
    internal static byte[] CanReply(byte cmd, int version, int id, int dlc, params byte[][] frames)
    {
        // From version 2 a zero follows the count, so the count reads low byte first.
        var r = new List<byte> { cmd, (byte)frames.Length };
        if (version >= 2) r.Add(0);
        r.AddRange([(byte)(id >> 24), (byte)(id >> 16), (byte)(id >> 8), (byte)id, (byte)dlc]);
        // One ID and DLC cover all frames, and each frame's data is padded with zeros to eight
        // bytes.
        foreach (var f in frames) r.AddRange(f.Concat(new byte[8 - f.Length]));
        return r.ToArray();
    }

    [Theory, InlineData(1), InlineData(2)]
    public void CanHarrier_ConfiguresChannelAndExchangesSingleFrames(int v)
    {
        // Commands 5 (send-receive) and 6 (receive) get one 0x7E8 frame with three data bytes;
        // everything else is acknowledged with its command byte.
        using var board = new CanBoard(req => req[0] is 5 or 6 ? CanReply(req[0], v, 0x7E8, 3, [0x62, 0xF1, 0x90]) : [req[0]]);
        var hse = board.Aquarius(v).HarrierSE;

        hse.ConfigureCAN(1, Config);
        board.Expect(0xE0, 0, 1, 3, 0, 1, 0, 0x03, 0xE8, 0, 0, 0x07, 0xE0, 0, 0, 10);
        var frame = new CanFrame(0x7E0, 3, 0, false, 0, 0, 200, [0x22, 0xF1, 0x90]);
        // SendCANFrame sends command 1, the channel, a four-byte big-endian ID, the DLC and only
        // the DLC data bytes.
        hse.SendCANFrame(1, frame);
        board.Expect(0xE0, 1, 1, 0, 0, 7, 0xE0, 3, 0x22, 0xF1, 0x90);

        // The frame's 200 goes after the data as a 32-bit big-endian timeout. The received data is
        // padded to eight bytes while the DLC stays 3.
        var rx = hse.SendReceiveCANFrame(1, frame, Filter, v);
        board.Expect(0xE0, [5, 1, .. FilterBytes, 0, 0, 7, 0xE0, 3, 0x22, 0xF1, 0x90, 0, 0, 0, 200]);
        Assert.Equal(0x7E8, rx.Frames[0].ID);
        Assert.Equal(3, rx.Frames[0].DLC);
        Assert.Equal(new byte[] { 0x62, 0xF1, 0x90, 0, 0, 0, 0, 0 }, rx.Frames[0].Data);

        rx = hse.ReceiveCANFrame(1, Filter, 100, v);
        board.Expect(0xE0, [6, 1, .. FilterBytes, 0, 0, 0, 100]);
        Assert.Equal(1, rx.NumFrames);
        Assert.Equal(0x7E8, rx.Frames[0].ID);
    }

    [Theory, InlineData(1), InlineData(2)]
    public void CanHarrier_PeriodicAndStoredFramesAndSlots(int v)
    {
        // Slot status replies are served one per request, in this order.
        var slotStatus = new Queue<byte[]>([[21, 1, 1], [21, 1, 0], [21, 0, 0]]);
        using var board = new CanBoard(req => req[0] switch
        {
            12 => CanReply(12, v, 0x321, 2, [0xAB, 0xCD]),
            21 => slotStatus.Dequeue(),
            9 => [9, 1],
            _ => [req[0]],
        });
        var hse = board.Aquarius(v).HarrierSE;
        var frame = new CanFrame(0x100, 2, 0, true, 3, 100, 50, [0xAA, 0xBB]);

        // Periodic send is command 2, the channel, slot 3, 100 as two bytes, then the ID, DLC and
        // data; the 50 is not sent.
        hse.SendPeriodicCANFrame(1, frame);
        board.Expect(0xE0, 2, 1, 3, 0, 100, 0, 0, 1, 0, 2, 0xAA, 0xBB);
        // The four counter arguments 0, 15, 1, 1 sit between the period and the ID.
        hse.SendPeriodicCounter(1, frame, 0, 15, 1, 1);
        board.Expect(0xE0, 28, 1, 3, 0, 100, 0, 15, 1, 1, 0, 0, 1, 0, 2, 0xAA, 0xBB);
        // SlotWriteMemory keeps the slot but drops the period.
        hse.SlotWriteMemory(1, frame);
        board.Expect(0xE0, 24, 1, 3, 0, 0, 1, 0, 2, 0xAA, 0xBB);
        // CreateLockMessage puts the slot (3) before the channel (1), then both frames, then 0x0F
        // last.
        hse.CreateLockMessage(1, frame, new CanFrame(0x200, 1, 0, false, 0, 0, 0, [0xCC]), 0x0F);
        board.Expect(0xE0, 23, 3, 1, 0, 100, 0, 0, 1, 0, 2, 0xAA, 0xBB, 0, 0, 2, 0, 1, 0xCC, 0x0F);

        // The filter's ID 0x7E8 goes after the 100 timeout rather than inside FilterBytes.
        Assert.True(hse.ReceiveCANFrameAsync(1, 4, 100, Filter));
        board.Expect(0xE0, [11, 1, 4, .. FilterBytes, 0, 0, 0, 100, 0, 0, 7, 0xE8]);
        var slot = hse.ReadSlot(1, 4, v);
        board.Expect(0xE0, 12, 1, 4);
        Assert.Equal(0x321, slot.Frames[0].ID);
        Assert.Equal(0xCD, slot.Frames[0].Data[1]);

        // [21,1,1], [21,1,0] and [21,0,0] read as Valid, Empty and Invalid. Skip passes over the
        // two later status requests.
        Assert.Equal(SlotStatus.Valid, hse.GetSlotStatus(1, 4));
        board.Expect(0xE0, 21, 1, 4);
        Assert.Equal(SlotStatus.Empty, hse.GetSlotStatus(1, 4));
        Assert.Equal(SlotStatus.Invalid, hse.GetSlotStatus(1, 4));
        board.Skip(2);

        // Delete returns true on the reply [9, 1]. Delete-all sends only command 10, with no
        // channel.
        Assert.True(hse.CANDeleteSlot(1, 4));
        board.Expect(0xE0, 9, 1, 4);
        hse.CANDeleteAllSlots();
        board.Expect(0xE0, 10);
    }

    [Theory, InlineData(1), InlineData(2)]
    public void CanHarrier_MultiframeRequestReachesTheBoardWhole(int v)
    {
        using var board = new CanBoard(req => req[0] switch
        {
            26 => CanReply(26, v, 0x7E8, 10, [0x10, 0x0A, 0x62, 0xF1, 0x90, 1, 2, 3], [0x21, 4, 5, 6, 7]),
            12 => [12, 0, 1, 0, 0, 7, 0xE8, 8, .. new byte[256 * 8]],
            _ => [req[0]],
        });
        var hse = board.Aquarius(v).HarrierSE;
        var payload = Enumerable.Range(1, 20).Select(i => (byte)i).ToArray();

        var request = CanStackFrame.CreateCanStackFrames([0x10, 20, .. payload], 0x7E0, 500, v);
        var rx = hse.SendReceiveCANMultiframe(1, request, Filter, v, 10);
        // The board receives the request whole, as a 16-bit length (0, 20) and the 20 payload
        // bytes, with 500 sent as 0x01F4.
        board.Expect(0xE0, [26, 1, .. FilterBytes, 0, 0, 1, 0xF4, 0, 0, 7, 0xE0, 0, 20, .. payload]);
        // Both reply frames share one header, so the first takes DLC 10, and the second frame's
        // fifth data byte is 7.
        Assert.Equal(2, rx.NumFrames);
        Assert.Equal(10, rx.Frames[0].DLC);
        Assert.Equal(7, rx.Frames[1].Data[4]);

        var options = new CanOperationProperties { Timeout = 300, ID = 0x7E0, DLC = 20 };
        // The payload form builds the same request from options, with 300 sent as 0x012C.
        rx = hse.SendReceiveCANMultiframePayload(1, options, payload, Filter, v);
        board.Expect(0xE0, [26, 1, .. FilterBytes, 0, 0, 1, 0x2C, 0, 0, 7, 0xE0, 0, 20, .. payload]);
        Assert.Equal(0x7E8, rx.Frames[0].ID);

        // From version 2 the frame count has 16 bits: 256 frames have a low byte of 0.
        if (v == 2)
        {
            // The reply [12, 0, 1, …] holds count bytes 0 and 1, read as 256 on version 2.
            Assert.Equal(256, hse.ReadSlot(1, 4, v).NumFrames);
            board.Expect(0xE0, 12, 1, 4);
        }

        // Harrier SE 2 keeps its DLC and sends nothing.
        hse.SetCANMultiframeCustomDLC(1, 0x123);
        hse.CANDeleteAllSlots();
        if (v == 1) board.Expect(0xE0, 20, 1, 1, 0x23);
        board.Expect(0xE0, 10);
    }

    [Theory, InlineData(1), InlineData(2)]
    public void CanHarrier_CanFdOnlyOnHarrierSE2(int v)
    {
        using var board = new CanBoard(req => [req[0]]);
        var hse = board.Aquarius(v).HarrierSE;
        byte[] data = [1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12];
        var frame = new CanFrame { ID = 0x123, DLC = 12, Slot = 2, Period = 100, Timeout = 50, Data = data };
        if (v == 1)
        {
            // Both CAN FD calls throw NotImplementedException on Harrier SE 1.
            Assert.Throws<NotImplementedException>(() => hse.SendCANFDFrame(1, frame));
            Assert.Throws<NotImplementedException>(() => hse.SendPeriodicCANFDFrame(1, frame));
            return;
        }
        // The FD frame carries 12 data bytes with DLC 12; the periodic form adds slot 2 and 100 as
        // two bytes.
        hse.SendCANFDFrame(1, frame);
        board.Expect(0xE0, [29, 1, 0, 0, 1, 0x23, 12, .. data]);
        hse.SendPeriodicCANFDFrame(1, frame);
        board.Expect(0xE0, [30, 1, 2, 0, 100, 0, 0, 1, 0x23, 12, .. data]);
    }

    [Theory, InlineData(1), InlineData(2)]
    public void CanHarrier_BoardIO(int v)
    {
        // 0x42 gives input port 5, 0x03 the firmware fields, 0x08 address 3, 0xFF a byte that
        // differs by version, and 0xFE echoes the request. presentAt makes 0xE3 the board that
        // counts as present.
        using var board = new CanBoard(req => req[0] switch
        {
            0x42 => [0x42, 0x05],
            0x03 => [3, 1, 2, .. "14 Dec 2026"u8, .. "GALZ"u8],
            0x08 => [8, 3],
            0xFF => [(byte)(v == 1 ? 0x01 : 0xFF)],
            0xFE => req,
            _ => [req[0]],
        }, presentAt: 0xE3);
        var aquarius = board.Aquarius(v);
        var hse = aquarius.HarrierSE;

        // Output offset 2 moves the relay command to 0xE2: 0x40, relay 3, state 1.
        aquarius.SetOutput(3, true, Aquarius.OutputType.HarrierRelay, false, 2);
        board.Expect(0xE2, 0x40, 3, 1);
        if (v == 1)
        {
            aquarius.SetOutput(0, false, Aquarius.OutputType.HarrierBsp, false, 2);
            board.Expect(0xE2, 0x62);
        }
        else
            Assert.Throws<NotImplementedException>(() => aquarius.SetOutput(0, false, Aquarius.OutputType.HarrierBsp, false, 2));

        // Port 5 has bits 0 and 2 set, so input 2 is on and input 1 off. Skip passes over the
        // three 0x42 requests.
        Assert.Equal(5, hse.ReadInputPort());
        Assert.True(hse.ReadInput(2));
        Assert.False(hse.ReadInput(1));
        board.Skip(3);

        // Two callers at once: the relay goes to its address, the read to the board's own.
        board.AssertTogether(() => hse.SetRelay(3, true, 2), (0xE2, 0x40), () => hse.ReadInputPort(), (0xE0, 0x42));
        Assert.Equal(0xE0, hse.Address);

        // 1000 goes as 0x03, 0xE8.
        hse.SetPWMFrequency(1000);
        board.Expect(0xE0, 0x60, 0x03, 0xE8);
        // Version 1 sends the duty as two bytes and PWM off without a channel; version 2 uses one
        // duty byte and names the channel.
        hse.SetPWMDutyCycle(1, 40);
        board.Expect(0xE0, v == 1 ? [0x61, 1, 0, 40] : [0x61, 1, 40]);
        hse.SetPWMOff(1);
        board.Expect(0xE0, v == 1 ? [0x62] : [0x62, 1]);

        // 19200 = 0x4B00, sent as four big-endian bytes.
        hse.ConfigureLIN(19200);
        board.Expect(0xE0, 0x50, 0, 0, 0x4B, 0);
        // Only the first three of the four data bytes go out, after the count 3.
        hse.LINResponseSlave(0x21, [1, 2, 3, 4], 3);
        board.Expect(0xE0, 0x51, 0x21, 3, 1, 2, 3);

        // Default goes to 0xE1 as 0x41, followed by one PWM-off request for each of channels 0 to
        // 2.
        aquarius.SetDefault(Aquarius.AquariusBoards.HarrierSE, 1);
        board.Expect(0xE1, 0x41);
        for (byte ch = 0; ch < 3; ch++)
            board.Expect(0xE1, v == 1 ? [0x62] : [0x62, ch]);

        if (v == 2)
        {
            // "Rev 1.2" comes from reply bytes 1 and 2. Skip passes over the firmware and address
            // requests before the echo is checked.
            var se2 = (HarrierSE2)hse;
            Assert.Contains("Rev 1.2", se2.GetFirmwareInfo());
            Assert.Equal(3, se2.GetAddress());
            se2.Echo([9, 8, 7]);
            board.Skip(2);
            board.Expect(0xE0, 0xFE, 9, 8, 7);
        }

        // Only 0xE3 answers, so one board is counted.
        Assert.True(hse.IsBoardConnected(3));
        Assert.False(hse.IsBoardConnected(4));
        Assert.Equal(1, aquarius.GetBoardsCount());
        Assert.Equal(0xE0, hse.Address);
    }

    [Theory, InlineData(1), InlineData(2)]
    public void CanHarrier_TestModeAndDiagnosticIds(int v)
    {
        using var board = new CanBoard(req => req[0] == 25 ? [25, 1] : [req[0]]);
        var aquarius = board.Aquarius(v);
        var hse = aquarius.HarrierSE;
        var frames = Enumerable.Range(1, 4).Select(i => new CanFrame(0x100 + i, 1, 0, true, 0, 20, 0, [(byte)i])).ToArray();

        // Test mode sends 22, channel 1, then 0, 20 and 2. Each frame follows with its four-byte
        // ID, DLC 1 and its data byte.
        hse.SetTestMode(1, 2, frames);
        board.Expect(0xE0, 22, 1, 0, 20, 2, 0, 0, 1, 1, 1, 1, 0, 0, 1, 2, 1, 2, 0, 0, 1, 3, 1, 3, 0, 0, 1, 4, 1, 4);
        Assert.True(hse.StopTestMode(1));
        board.Expect(0xE0, 25, 1);
        hse.FlagDiagnosticID(1, 0x7DF);
        board.Expect(0xE0, 27, 1, 0, 0, 7, 0xDF);

        // The file names channels and IDs as hex strings, and it is deleted even if Setup throws.
        var path = Path.Combine(Path.GetTempPath(), $"did{Guid.NewGuid():N}.json");
        File.WriteAllText(path, """{ "canChannels": [0, 1], "ids": ["0x7DF", "0x18DB33F1"] }""");
        try { HarrierSEDidFilter.Setup([aquarius], path); }
        finally { File.Delete(path); }
        // Setup sends one flag request per channel for each ID, with IDs in the outer loop.
        board.Expect(0xE0, 27, 0, 0, 0, 7, 0xDF);
        board.Expect(0xE0, 27, 1, 0, 0, 7, 0xDF);
        board.Expect(0xE0, 27, 0, 0x18, 0xDB, 0x33, 0xF1);
        board.Expect(0xE0, 27, 1, 0x18, 0xDB, 0x33, 0xF1);
    }

    [Fact]
    public void CanHarrier_RefusesWrongEchoAndShortReply()
    {
        using var board = new CanBoard(req => req[0] switch
        {
            0x08 => [8],                 // no address byte
            0x60 => [0x61],              // echo of another command
            0x42 => [0x42],              // no input byte
            _ => [req[0]],
        });
        // On version 2 these faults raise InvalidOperationException.
        var se2 = (HarrierSE2)board.Aquarius(2).HarrierSE;
        Assert.Contains("address read", Assert.Throws<InvalidOperationException>(() => se2.GetAddress()).Message);
        Assert.Contains("echo failed", Assert.Throws<InvalidOperationException>(() => se2.SetPWMFrequency(1000)).Message);

        using var board1 = new CanBoard(req => req[0] == 0x60 ? [0x61] : req[0] == 0x42 ? [0x42] : [req[0]]);
        var hse = board1.Aquarius(1).HarrierSE;
        // On version 1 the same faults raise a plain Exception, which Assert.Throws<Exception>
        // matches by exact type.
        Assert.Contains("echo failed", Assert.Throws<Exception>(() => hse.SetPWMFrequency(1000)).Message);
        Assert.Contains("No data", Assert.Throws<Exception>(() => hse.ReadInputPort()).Message);
    }
}
