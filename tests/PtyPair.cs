using System.Diagnostics;
using System.IO.Ports;

namespace GALMEZA.Hardware.Tests;

/// <summary>
/// A linked pair of pseudo-terminals made by socat: the driver opens <see cref="DevicePath"/>,
/// the test plays the device on <see cref="Board"/>.
/// </summary>
public sealed class PtyPair : IDisposable
{
    private readonly Process _socat;
    private readonly string _dir;

    public string DevicePath { get; }
    public SerialPort Board { get; }

    public PtyPair(string deviceLinkName = "dev")
    {
        _dir = Directory.CreateTempSubdirectory("pty").FullName;
        DevicePath = Path.Combine(_dir, deviceLinkName);
        var boardPath = Path.Combine(_dir, "board");
        _socat = Process.Start(new ProcessStartInfo("socat",
            $"pty,raw,echo=0,link={DevicePath} pty,raw,echo=0,link={boardPath}")
        { RedirectStandardError = true, UseShellExecute = false })!;
        for (var i = 0; i < 100 && !(File.Exists(DevicePath) && File.Exists(boardPath)); i++)
            Thread.Sleep(20);
        Board = new SerialPort(boardPath, 115200) { ReadTimeout = 2000, WriteTimeout = 2000 };
        Board.Open();
    }

    /// <summary>
    /// Reads exactly <paramref name="count"/> bytes that the driver wrote.
    /// </summary>
    public byte[] Read(int count)
    {
        var buffer = new byte[count];
        var got = 0;
        while (got < count)
            got += Board.Read(buffer, got, count - got);
        return buffer;
    }

    public void Write(params byte[] data) => Board.Write(data, 0, data.Length);

    /// <summary>
    /// Answers every request on a background thread until disposed: <paramref name="serve"/> reads
    /// one request from the port and writes its reply.
    /// </summary>
    public void Serve(Action<PtyPair> serve)
    {
        new Thread(() =>
        {
            try { while (Board.IsOpen) serve(this); }
            catch (Exception) { }
        }) { IsBackground = true }.Start();
    }

    public void Dispose()
    {
        try { Board.Close(); } catch (Exception) { }
        try { _socat.Kill(); _socat.WaitForExit(2000); } catch (Exception) { }
        try { Directory.Delete(_dir, true); } catch (Exception) { }
    }
}
