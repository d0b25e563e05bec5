/*
 * Drives a SpectrumController against a pseudo-terminal pair whose board end plays the LED strip,
 * and checks the exact text commands each call puts on the wire. Serve runs the strip side: it
 * records every carriage-return-terminated command and then answers it, and Take drains whatever
 * has been recorded so far. Each command is recorded before its reply is written, so a controller
 * call that has returned has already been captured, and Take can run right after a batch of calls.
 * The second test maps error replies to exceptions and covers a controller that finds no port.
 */
using System.Collections.Concurrent;
using System.Drawing;
using GALMEZA.Hardware.Devices;
using GALMEZA.Hardware.Models;
using Xunit;

namespace GALMEZA.Hardware.Tests.Serial;

public class SpectrumTests
{
    /// <summary>
    /// Two regions, 0..9 and 20..29. The first test shows that Idle becomes one green breathe layer
    /// per region on connect, and Default becomes a red static layer spanning 0..29 on kill.
    /// </summary>
    private static ChromaConfigDescriptor Config() => new(
        [new ChromaRegion(0, 9), new ChromaRegion(20, 29)],
        [
            new ChromaPresetDescriptor(ChromaPresetType.Default, Color.FromArgb(255, 255, 0, 0), ChromaFXType.Static),
            new ChromaPresetDescriptor(ChromaPresetType.Idle, Color.FromArgb(255, 0, 255, 0), ChromaFXType.Breathe),
            new ChromaPresetDescriptor(ChromaPresetType.TestPassed, Color.FromArgb(255, 0, 0, 255), ChromaFXType.Wave)
        ]);

    /// <summary>
    /// Plays the strip: records each command and answers with the replies the test gives for it
    /// ("OK" by default).
    /// </summary>
    private static BlockingCollection<string> Serve(PtyPair pair, Func<string, string[]> reply = null)
    {
        var commands = new BlockingCollection<string>();
        pair.Serve(p =>
        {
            // The terminator is consumed here, so recorded commands lack the trailing "\r" that
            // LastSentMsg keeps.
            var command = p.Board.ReadTo("\r");
            commands.Add(command);
            foreach (var line in reply?.Invoke(command) ?? ["OK"])
                p.Board.Write(line + "\r\n");
        });
        return commands;
    }

    /// <summary>
    /// Count is read first, so this takes only commands already recorded and never blocks waiting
    /// for later ones.
    /// </summary>
    private static string[] Take(BlockingCollection<string> commands) =>
        Enumerable.Range(0, commands.Count).Select(_ => commands.Take()).ToArray();

    [Fact]
    public void ConnectsAppliesPresetsSendsLayerCommandsAndKills()
    {
        using var pair = new PtyPair();
        var commands = Serve(pair);
        var spectrum = new SpectrumController(pair.DevicePath, 115200, Config());

        spectrum.Connect();
        Assert.True(spectrum.IsConnected);
        Assert.Equal(["?", "lGammaCorrection 0", "lClear", "lCreate 3 0 9 0 255 0", "lCreate 3 20 29 0 255 0"],
            Take(commands));

        // The true flag sends lClear first, and index 1 selects region 20..29 with Wave as FX 4 in
        // blue. Explicit bounds 12..14 with false send no clear. On all regions the layer spans
        // the first region's start to the last region's end, 0..29.
        spectrum.ApplyPreset(ChromaPresetType.TestPassed, 1, true);
        spectrum.ApplyPreset(ChromaPresetType.Idle, 12, 14, false);
        spectrum.ApplyPresetOnAllRegions(ChromaPresetType.TestPassed);
        Assert.Equal(["lClear", "lCreateIdx 1 4 20 29 0 0 255", "lCreate 3 12 14 0 255 0", "lClear", "lCreate 4 0 29 0 0 255"],
            Take(commands));

        spectrum.CreateLayer(ChromaFXType.Fire, 1, 2, 7, 8, 9);
        spectrum.CreateLayer(ChromaFXType.Sparkle, 3, 4, Color.White, 2);
        spectrum.CreateEmptyLayer();
        spectrum.DeleteLayer(2);
        spectrum.SetLayerFX(1, ChromaFXType.Rainbow);
        spectrum.SetLayerColor(1, Color.Blue, true);
        spectrum.SetLayerPeriod(1, 500);
        spectrum.AddLayerRegion(1, 3, 4);
        spectrum.RemoveAllLayerRegions(1);
        spectrum.EnableLayer(1);
        spectrum.DisableLayer(1);
        Assert.Equal(["lCreate 15 1 2 7 8 9", "lCreateIdx 2 2 3 4 255 255 255", "lCreateEmpty", "lDelete 2",
            "lSetFX 1 16", "lSetColor 1 0 0 255 1", "lPeriod 1 500", "lColRange 1 3 4", "lColClear 1",
            "lEnable 1", "lDisable 1"], Take(commands));

        spectrum.Kill();
        Assert.False(spectrum.IsConnected);
        Assert.Equal(["lClear", "lCreate 0 0 29 255 0 0"], Take(commands));
    }

    [Fact]
    public void MapsErrorRepliesToExceptionsWhenAskedToThrow()
    {
        using var pair = new PtyPair();
        // "lDelete" is echoed behind a prompt before its ERR; "lEnable" gets an unknown reply.
        Serve(pair, command => command switch
        {
            "lDelete 9" => [">lDelete 9", "ERR"],
            "lEnable 1" => ["BUSY"],
            _ => ["OK"]
        });
        var spectrum = new SpectrumController(pair.DevicePath, 115200, Config());
        // Skipping the idle preset means only the startup commands go out.
        spectrum.Connect(setIdlePreset: false);

        // Connect leaves errors logged only.
        spectrum.DeleteLayer(9);
        Assert.Equal("lDelete 9\r", spectrum.LastSentMsg);

        spectrum.ThrowExOnError = true;
        // The echoed ">lDelete 9" prompt line is passed over, so the exception carries the ERR
        // reply and the exact payload with its carriage return.
        var error = Assert.Throws<SpectrumOperationException>(() => spectrum.DeleteLayer(9));
        Assert.Equal("ERR", error.Response);
        Assert.Equal("lDelete 9\r", error.Payload);
        Assert.Contains("BUSY", Assert.Throws<InvalidOperationException>(() => spectrum.EnableLayer(1)).Message);
        // Region index 2 is past the two configured regions.
        Assert.Throws<InvalidOperationException>(() => spectrum.ApplyPreset(ChromaPresetType.Idle, 2, false));
        spectrum.Kill(false);

        // No strip found by its USB IDs: Connect goes on with the port closed and sends nothing.
        var auto = new SpectrumController();
        auto.SetAutoPortProperties(115200);
        auto.Connect();
        Assert.False(auto.IsConnected);
        Assert.Equal(string.Empty, auto.ComPort);
        auto.DeleteAllLayers();
        Assert.Null(auto.LastSentMsg);
    }
}
