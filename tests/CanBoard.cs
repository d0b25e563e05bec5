using System.Collections.Concurrent;
using GALMEZA.Hardware.Devices;
using Xunit;

namespace GALMEZA.Hardware.Tests;

/// <summary>
/// Plays the boards behind an Aquarius (or a Hazard) on a pty pair, speaking the IP5 stand-in's
/// frame from the board's side. Every request is recorded as (address, payload); the reply data
/// (what follows the address) comes from <c>answer</c>. The presence probe (0xFF) is answered only
/// at <c>presentAt</c>.
/// </summary>
internal sealed class CanBoard : IDisposable
{
    private readonly BlockingCollection<(int Address, byte[] Data)> _requests = new();
    private readonly Func<byte[], byte[]> _answer;
    private readonly int _presentAt;

    public PtyPair Pty { get; } = new();

    public CanBoard(Func<byte[], byte[]> answer, int presentAt = 0xE0)
    {
        _answer = answer;
        _presentAt = presentAt;
        Pty.Serve(ServeOne);
    }

    public Aquarius Aquarius(int harrierVersion)
    {
        var aquarius = new Aquarius(harrierVersion);
        aquarius.SetPortProperties(Pty.DevicePath, 115200);
        aquarius.Connect();
        Assert.True(aquarius.IsPortOpen);
        return aquarius;
    }

    public void Expect(int address, params byte[] data)
    {
        Assert.True(_requests.TryTake(out var request, 2000), "no request reached the board");
        Assert.Equal(address, request.Address);
        Assert.Equal(data, request.Data);
    }

    public void Skip(int count)
    {
        for (var i = 0; i < count; i++)
            Assert.True(_requests.TryTake(out _, 2000), "no request reached the board");
    }

    /// <summary>
    /// Runs each call 20 times, the two on two threads at once, and checks that every request of
    /// each reached its own (address, command).
    /// </summary>
    public void AssertTogether(Action first, (int, byte) firstRequest, Action second, (int, byte) secondRequest)
    {
        AquariusBus.RunTogether(first, second);
        var seen = new List<(int, byte)>();
        while (_requests.TryTake(out var request)) seen.Add((request.Address, request.Data[0]));
        Assert.Equal(20, seen.Count(r => r == firstRequest));
        Assert.Equal(20, seen.Count(r => r == secondRequest));
    }

    private void ServeOne(PtyPair pty)
    {
        while (pty.Read(1)[0] != 0x02) { }
        var length = pty.Read(2);
        var content = pty.Read((length[0] << 8) | length[1]);
        pty.Read(1);
        // Request CONTENT: [address, command, data bytes as two ASCII nibbles each].
        var request = new byte[1 + (content.Length - 2) / 2];
        request[0] = content[1];
        for (var i = 1; i < request.Length; i++)
            request[i] = (byte)(((content[2 * i] & 0x0F) << 4) | (content[2 * i + 1] & 0x0F));
        _requests.Add((content[0], request));

        // A probe at another address is refused (NACK), which reads as absent at once.
        var reply = request[0] == 0xFF && content[0] != _presentAt ? [0xC6] : _answer(request);
        var replyContent = new List<byte> { content[0], reply[0] };
        foreach (var b in reply[1..])
            replyContent.AddRange([(byte)(0x30 | (b >> 4)), (byte)(0x30 | (b & 0x0F))]);
        pty.Write(AquariusBus.Frame(replyContent.ToArray()));
    }

    public void Dispose() => Pty.Dispose();
}
