/*
 * Drives Blackhawk through Aquarius on a CanBoard player: CAN configuration, a raw MID exchange,
 * Scarab relay and home outputs, a flipback scan and the default command. Requests whose first
 * byte is 1 are MID exchanges, and the player picks their reply from the requested CAN ID. All
 * other requests are acknowledged with their first byte. board.Skip passes over the request sent
 * by the call that fails.
 */
using GALMEZA.Hardware.Devices;
using GALMEZA.Hardware.Protocols;
using Xunit;

namespace GALMEZA.Hardware.Tests;

/// <summary>
/// Blackhawk and its Scarab units through Aquarius, the test playing the board on a pty pair.
/// </summary>
public class CanBlackhawkTests
{
    /// <summary>Reply after the address: echo, frame count, then ID, DLC and 8 data bytes a frame.</summary>
    static byte[] MidReply(params (int Id, byte[] Data)[] frames)
    {
        var r = new List<byte> { 1, (byte)frames.Length };
        foreach (var (id, data) in frames)
            r.AddRange([(byte)(id >> 24), (byte)(id >> 16), (byte)(id >> 8), (byte)id, (byte)data.Length, .. data, .. new byte[8 - data.Length]]);
        return r.ToArray();
    }

    /// <summary>
    /// Example: MidRequest(100, 0x7E0) is 1, 0, 100, 0, 0, 7, 0xE0 followed by eight zeros, so the
    /// timeout is big-endian 16-bit and the ID big-endian 32-bit.
    /// </summary>
    static byte[] MidRequest(int timeout, int id) =>
        [1, (byte)(timeout >> 8), (byte)timeout, (byte)(id >> 24), (byte)(id >> 16), (byte)(id >> 8), (byte)id, 0, 0, 0, 0, 0, 0, 0, 0];

    [Fact]
    public void CanBlackhawk_ConfiguresCanAndDrivesScarabs()
    {
        // req[5] and req[6] are the two low bytes of the requested ID, so 0x1F0F3301 picks the
        // relay reply and 0x1F0F3100 the home reply.
        using var board = new CanBoard(req => req[0] != 1 ? [req[0]] : req[6] switch
        {
            0x01 => MidReply((0x1F003301, [1]), (0x1F013301, [1])),                             // relay on
            0x00 when req[5] == 0x31 => MidReply((0x1F003100, [0])),                         // motor home
            0x00 => MidReply((0x1F003200, [0xEE]), (0x1F013200, [0xFF]), (0x1F023200, [10, 20]), (0x1F033200, [40, 41])),
            _ => MidReply((0x7E8, [0x62, 0xF1, 0x90])),
        });
        var aquarius = board.Aquarius(1);
        var blackhawk = aquarius.Blackhawk;

        blackhawk.ConfigureCAN(CanHarrierTests.Config);
        board.Expect(0xE0, 0, 0, 3, 0, 1, 0, 0x03, 0xE8, 0, 0, 7, 0xE0, 0, 0, 10);

        var rx = blackhawk.SendReceiveMID(new CanFrame { ID = 0x7E0, Timeout = 100 });
        board.Expect(0xE0, MidRequest(100, 0x7E0));
        Assert.Equal(0x7E8, rx.Frames[0].ID);
        Assert.Equal(new byte[] { 0x62, 0xF1, 0x90, 0, 0, 0, 0, 0 }, rx.Frames[0].Data);

        // The relay output becomes MID ID 0x1F0F3301 with timeout 500. The reply carries units 0
        // and 1 only, and against it output 2 passes while output 3 throws.
        aquarius.SetOutput(2, true, Aquarius.OutputType.ScarabRelayFlipback, false, 0);
        board.Expect(0xE0, MidRequest(500, 0x1F0F3301));
        Assert.Throws<InvalidOperationException>(() => aquarius.SetOutput(3, true, Aquarius.OutputType.ScarabRelayFlipback, false, 0));
        board.Skip(1);
        aquarius.SetOutput(1, false, Aquarius.OutputType.ScarabHomeFlipback, false, 0);
        board.Expect(0xE0, MidRequest(5000, 0x1F0F3100));

        // Flipback uses 0x1F0F3200 with 2500. Each unit address comes from the second ID byte (0
        // to 3). First data bytes 0xEE, 0xFF, 10 and 40 give the four errors in order.
        var flips = blackhawk.ScarabFlipback(4);
        board.Expect(0xE0, MidRequest(2500, 0x1F0F3200));
        Assert.Equal(new[] { ScarabError.ProtectionActivated, ScarabError.CannotPerformFlipback, ScarabError.StepsOutOfRange, ScarabError.None },
            flips.Select(f => f.Error));
        Assert.Equal(new[] { 0, 1, 2, 3 }, flips.Select(f => f.Address));
        Assert.Equal(41, flips[3].Payload[1]);

        // SetDefault goes to 0xE1 as the single byte 4, while blackhawk.Address stays 0xE0.
        aquarius.SetDefault(Aquarius.AquariusBoards.Blackhawk, 0);
        board.Expect(0xE1, 4);
        Assert.Equal(0xE0, blackhawk.Address);
    }
}
