/*
 * Checks the shared lighting logic through RecordingLamp, a device whose only available addresses
 * are 1 and 2 and which logs each pattern it is handed. It then checks the duty-cycle and LED-mode
 * pattern parsers, and finally the checks VisionLampController makes without a connection.
 * ApplyPatternSet sends each pattern to the addressed or the address-less setter and skips
 * unavailable addresses. It reports whether none was skipped and lists those it applied.
 */
using GALMEZA.CommonModels.Interfaces;
using GALMEZA.Hardware.Devices;
using Xunit;

namespace GALMEZA.Hardware.Tests.Serial;

public class VisionLampTests
{
    /// <summary>
    /// A null Address means the pattern targets no particular address.
    /// </summary>
    private sealed record LampPattern(int? Address, string Pattern) : IVisionLightingPattern;

    /// <summary>
    /// A lighting device with addresses 1 and 2 that records what ApplyPatternSet hands it.
    /// </summary>
    private sealed class RecordingLamp : LightingDeviceBase
    {
        public readonly List<string> Sent = [];
        public override CommonModels.HardwareDeviceType DeviceType => CommonModels.HardwareDeviceType.VISION_LAMP_CONTROLLER;
        public override int LightingChannelsCount => 8;
        public override string Conn => "test";
        public override void Connect() { }
        public override void Kill() { }
        public override void SetOffState() { }
        public override string GenerateEmptyPatternString(int? address) => "";
        public override IEnumerable<int> GetAvailableAddresses() => [1, 2];
        public override bool IsAvailableAddress(int address) => GetAvailableAddresses().Contains(address);
        /// <summary>
        /// The percentage flag is logged so the test can see it is passed through unchanged.
        /// </summary>
        protected override void SetNoAddressPattern(string pattern, bool pct) => Sent.Add($"all:{pattern}:{pct}");
        protected override void SetAddressedPattern(int address, string pattern, bool pct) => Sent.Add($"{address}:{pattern}:{pct}");
        protected override string ParsePatternString(IVisionLightingPattern p) => p.Pattern;
    }

    [Fact]
    public void AppliesPatternSetsAndSkipsUnavailableAddresses()
    {
        var lamp = new RecordingLamp();
        LampPattern[] set = [new(2, "a"), new(7, "b"), new(null, "c"), new(1, "d")];
        // Address 7 is skipped, so the result is false while the other three go out in their
        // original order, the null one through the address-less setter.
        Assert.False(lamp.ApplyPatternSet(set, true, out var applied));
        Assert.Equal([set[0], set[2], set[3]], applied);
        Assert.Equal(["2:a:True", "all:c:True", "1:d:True"], lamp.Sent);

        Assert.True(lamp.ApplyPatternSet([new LampPattern(null, "e"), new LampPattern(1, "f")], false, out applied));
        Assert.Equal(2, applied.Count());
    }

    [Fact]
    public void ParsesClampsAndScalesPatterns()
    {
        // Percentages are clamped to 0..100 and scaled to 0..255: 40 gives 40*255/100 = 102, 120
        // clamps to 255, and -5 clamps to 0.
        var percent = new VisionLampDutyCyclePattern("0 100 40 120 -5 20 60 80", arePercentageValues: true);
        Assert.Equal("0 255 102 255 0 51 153 204", percent.ToString());
        // Raw values are clamped to 0..255, so 300 becomes 255 and -1 becomes 0.
        var raw = new VisionLampDutyCyclePattern([300, -1, 5, 0, 0, 0, 0, 255]);
        Assert.Equal([255, 0, 5, 0, 0, 0, 0, 255], raw);
        // Exactly eight whole numbers are required. Too few, or a non-number, fails when parsing
        // the string, while a short array gives ArgumentException.
        Assert.Throws<InvalidOperationException>(() => new VisionLampDutyCyclePattern("1 2 3"));
        Assert.Throws<InvalidOperationException>(() => new VisionLampDutyCyclePattern("1 2 3 4 5 6 7 x"));
        Assert.Throws<ArgumentException>(() => new VisionLampDutyCyclePattern([1, 2]));

        // Modes may be numbers or names, with Pwm as 2, On as 1 and Off as 0, and trailing
        // whitespace is ignored. 9 is outside the enum in both forms.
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
        // The pseudo-terminal path is not among the ports the controller accepts, so Connect
        // throws before writing anything.
        var lamp = new VisionLampController(pair.DevicePath);
        Assert.Contains("does not exist", Assert.Throws<InvalidOperationException>(lamp.Connect).Message);
        Assert.False(lamp.IsConnected);
        Assert.Equal(0, pair.Board.BytesToRead);

        // Values are checked before the connection; an empty pattern set needs no device.
        Assert.Throws<ArgumentOutOfRangeException>(() => lamp.SetGlobalDutyCycle(256));
        // The first argument 128 is past the 0..127 address range.
        Assert.Throws<ArgumentOutOfRangeException>(() => lamp.SetDriverDutyCycle(128, 0));
        Assert.Throws<InvalidOperationException>(() => lamp.SetGlobalDutyCycle(255));
        Assert.True(lamp.ApplyPatternSet([], false, out var applied));
        Assert.Empty(applied);
        // An address outside 0..127 is not available: skipped, not thrown.
        Assert.False(lamp.ApplyPatternSet([new LampPattern(200, "1 2 3 4 5 6 7 8")], false, out applied));
        Assert.Empty(applied);
        Assert.Throws<InvalidOperationException>(() =>
            lamp.ApplyPatternSet([new LampPattern(null, "1 2 3 4 5 6 7 8")], false, out _));
    }
}
