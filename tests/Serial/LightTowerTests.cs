using GALMEZA.Hardware.Devices;
using Xunit;

namespace GALMEZA.Hardware.Tests.Serial;

public class LightTowerTests
{
    /// <summary>
    /// Runs the call while the board reads one frame per size and answers each with one byte.
    /// </summary>
    private static byte[][] Frames(PtyPair pair, Action call, params int[] sizes)
    {
        var task = Task.Run(call);
        var frames = sizes.Select(size =>
        {
            var frame = pair.Read(size);
            pair.Write(0x06);
            return frame;
        }).ToArray();
        Assert.True(task.Wait(5000));
        return frames;
    }

    [Fact]
    public void SendsColorCancelAndStripFrames()
    {
        using var pair = new PtyPair();
        var tower = new EscorpionNaranja(pair.DevicePath);
        tower.Connect();
        Assert.True(tower.IsConnected);

        Assert.Equal([0x40, 0x3F, 0x3F, 0x31, 0x00, 0x35, 0x21],
            Frames(pair, () => tower.SetColor(TurretColor.Red | TurretColor.Green, TurretMode.On, timeout: 1000), 7)[0]);
        Assert.Equal([0x40, 0x3F, 0x3F, 0x31, 0x3A, 0x30, 0x21],
            Frames(pair, () => tower.SetColor(TurretColor.Red | TurretColor.Green, TurretMode.Flashing, timeout: 1000), 7)[0]);
        Assert.Equal([0x40, 0x3F, 0x3F, 0x31, 0x3E, 0x30, 0x21],
            Frames(pair, () => tower.SetColor(TurretColor.All, TurretMode.Flashing, timeout: 1000), 7)[0]);
        Assert.Equal([0x40, 0x3F, 0x3F, 0x30, 0x30, 0x30, 0x21],
            Frames(pair, () => tower.CancelAll(timeout: 1000), 7)[0]);

        var both = Frames(pair, () => tower.CancelAllAndSetColor(TurretColor.Yellow, TurretMode.Off, timeout: 1000), 7, 7);
        Assert.Equal([0x40, 0x3F, 0x3F, 0x30, 0x30, 0x30, 0x21], both[0]);
        Assert.Equal([0x40, 0x3F, 0x3F, 0x32, 0x00, 0x32, 0x21], both[1]);

        Assert.Equal([0x02, 0x02, (byte)RGBColorMode.FadeIn, 10, 20, 30],
            Frames(pair, () => tower.SetRGBStrip(10, 20, 30, RGBColorMode.FadeIn), 6)[0]);

        tower.Disconnect();
        Assert.False(tower.IsConnected);
    }

    [Fact]
    public async Task TriesThreeTimesThenTimesOutAndRefusesAClosedPort()
    {
        using var pair = new PtyPair();
        var tower = new EscorpionNaranja(pair.DevicePath);
        tower.Connect();

        // A silent board: three frames go out, then the call gives up.
        var error = Assert.Throws<InvalidOperationException>(() => tower.CancelAll(timeout: 50));
        Assert.Contains("TimedOut", error.Message);
        pair.Read(21);
        Thread.Sleep(100);
        Assert.Equal(0, pair.Board.BytesToRead);

        // A reply of two bytes is a wrong count and fails as well; the third try gets its one byte.
        var task = Task.Run(() => tower.CancelAll(timeout: 1000));
        pair.Read(7); pair.Write(0x06, 0x06);
        pair.Read(7); pair.Write(0x06, 0x06);
        pair.Read(7); pair.Write(0x06);
        await task.WaitAsync(TimeSpan.FromSeconds(3));

        tower.Disconnect();
        Assert.Contains("not open", Assert.Throws<InvalidOperationException>(() => tower.CancelAll()).Message);
    }
}
