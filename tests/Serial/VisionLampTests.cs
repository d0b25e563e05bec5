using GALMEZA.CommonModels.Interfaces;
using GALMEZA.Hardware.Devices;
using Xunit;

namespace GALMEZA.Hardware.Tests.Serial;

public class VisionLampTests
{
    private sealed record LampPattern(int? Address, string Pattern) : IVisionLightingPattern;

    [Fact]
    public void ParsesClampsAndScalesPatterns()
    {
        var percent = new VisionLampDutyCyclePattern("0 100 40 120 -5 20 60 80", arePercentageValues: true);
        Assert.Equal("0 255 102 255 0 51 153 204", percent.ToString());
        var raw = new VisionLampDutyCyclePattern([300, -1, 5, 0, 0, 0, 0, 255]);
        Assert.Equal([255, 0, 5, 0, 0, 0, 0, 255], raw);
        Assert.Throws<InvalidOperationException>(() => new VisionLampDutyCyclePattern("1 2 3"));
        Assert.Throws<InvalidOperationException>(() => new VisionLampDutyCyclePattern("1 2 3 4 5 6 7 x"));
        Assert.Throws<ArgumentException>(() => new VisionLampDutyCyclePattern([1, 2]));

        var modes = new VisionLampLedModePattern("0 1 2 3 Pwm On Off 2\r\n");
        Assert.Equal("0 1 2 3 2 1 0 2", modes.ToString());
        Assert.Throws<InvalidOperationException>(() => new VisionLampLedModePattern("0 1 2 9 0 0 0 0"));
        Assert.Throws<ArgumentException>(() => new VisionLampLedModePattern(
            [VisionLampLedMode.On, VisionLampLedMode.On, VisionLampLedMode.On, VisionLampLedMode.On,
             VisionLampLedMode.On, VisionLampLedMode.On, VisionLampLedMode.On, (VisionLampLedMode)9]));

        Assert.Equal("0 0 0 0 0 0 0 0", new VisionLampController().GenerateEmptyPatternString(5));
    }

    [Fact]
    public void RefusesAnUnlistedPortAndCommandsWithoutAConnection()
    {
        using var pair = new PtyPair();
        var lamp = new VisionLampController(pair.DevicePath);
        Assert.Contains("does not exist", Assert.Throws<InvalidOperationException>(lamp.Connect).Message);
        Assert.False(lamp.IsConnected);
        Assert.Equal(0, pair.Board.BytesToRead);

        // Values are checked before the connection; an empty pattern set needs no device.
        Assert.Throws<ArgumentOutOfRangeException>(() => lamp.SetGlobalDutyCycle(256));
        Assert.Throws<ArgumentOutOfRangeException>(() => lamp.SetDriverDutyCycle(128, 0));
        Assert.Throws<InvalidOperationException>(() => lamp.SetGlobalDutyCycle(255));
        Assert.True(lamp.ApplyPatternSet([], false, out var applied));
        Assert.Empty(applied);
        Assert.Throws<InvalidOperationException>(() =>
            lamp.ApplyPatternSet([new LampPattern(null, "1 2 3 4 5 6 7 8")], false, out _));
    }
}
