using GALMEZA.Hardware.Devices;
using Xunit;

namespace GALMEZA.Hardware.Tests;

/// <summary>
/// Plays the boards of an Aquarius bus on a pty pair, speaking the IP5 frame of
/// stubs/IP5/GALMEZAPort.cs: STX 0x02, LEN (two bytes, high first), CONTENT, CHK (low byte of the
/// CONTENT sum). The request CONTENT is [address, tx...].
/// </summary>
internal sealed class AquariusBus : IDisposable
{
    private readonly List<string> _requests = new();

    public PtyPair Pty { get; }
    public Aquarius Aquarius { get; }

    /// <summary>
    /// <paramref name="answer"/> gets each request's CONTENT and gives the reply CONTENT, or null
    /// to stay silent. The Aquarius is made with its second constructor and connected.
    /// </summary>
    public AquariusBus(Func<byte[], byte[]> answer, bool connect = true)
    {
        Pty = new PtyPair();
        Pty.Serve(p =>
        {
            byte[] request;
            try { request = ReadFrame(p); }
            catch (TimeoutException) { return; }
            lock (_requests) _requests.Add(Convert.ToHexString(request));
            var reply = answer(request);
            if (reply != null) p.Write(Frame(reply));
        });
        Aquarius = new Aquarius(1);
        Aquarius.SetPortProperties(Pty.DevicePath, 115200);
        if (connect) Aquarius.Connect();
    }

    /// <summary>Request CONTENTs so far, as hex, in order.</summary>
    public List<string> Requests { get { lock (_requests) return _requests.ToList(); } }

    public void ClearRequests() { lock (_requests) _requests.Clear(); }

    /// <summary>Reply [address, ACK 0x02] to any request.</summary>
    public static byte[] Ack(byte[] request) => new byte[] { request[0], 0x02 };

    /// <summary>
    /// Runs each call 20 times, the two on two threads at once, and checks that every request of
    /// each went out as given, to its own board, and that the board keeps its address.
    /// </summary>
    public void AssertTogether(AquariusBoard board, Action first, string firstRequest, Action second, string secondRequest)
    {
        var address = board.Address;
        ClearRequests();
        RunTogether(first, second);
        Assert.Equal(20, Requests.Count(r => r == firstRequest));
        Assert.Equal(20, Requests.Count(r => r == secondRequest));
        Assert.Equal(address, board.Address);
    }

    /// <summary>Runs each call 20 times, the two on two threads at once.</summary>
    public static void RunTogether(Action first, Action second)
    {
        var other = new Thread(() => { for (var i = 0; i < 20; i++) second(); });
        other.Start();
        for (var i = 0; i < 20; i++) first();
        other.Join();
    }

    public static byte[] Frame(byte[] content)
    {
        var sum = 0;
        foreach (var b in content) sum += b;
        return new byte[] { 0x02, (byte)(content.Length >> 8), (byte)content.Length }
            .Concat(content).Append((byte)sum).ToArray();
    }

    private static byte[] ReadFrame(PtyPair p)
    {
        while (p.Read(1)[0] != 0x02) { }
        var len = p.Read(2);
        var content = p.Read((len[0] << 8) | len[1]);
        p.Read(1);
        return content;
    }

    public void Dispose()
    {
        Aquarius.ClosePort();
        Pty.Dispose();
    }
}
