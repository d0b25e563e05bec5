/*
 * Checks DeviceValidation's static rules: which IO device kinds each controller accepts, device
 * index bounds, and how an input event's device kind is read from its packet.
 */
using GALMEZA.CommonModels;
using GALMEZA.CommonModels.Enums;
using GALMEZA.Hardware.Models;
using Xunit;

namespace GALMEZA.Hardware.Tests;

public class DeviceValidationTests
{
    [Fact]
    public void ValidatesIODeviceKindsPerController()
    {
        Assert.True(DeviceValidation.IsValidIODevice(HardwareDeviceType.GALMEZA_LagartoBoard, IODeviceType.DigitalOutputDevice, 3, 4));
        // Index 4 with count 4 is refused, so an index must be below the count; -1 is refused as
        // well.
        Assert.False(DeviceValidation.IsValidIODevice(HardwareDeviceType.GALMEZA_LagartoBoard, IODeviceType.DigitalOutputDevice, 4, 4));
        // LagartoBoard refuses Modbus registers, and LagartoModbus takes them but refuses digital
        // outputs.
        Assert.False(DeviceValidation.IsValidIODeviceType(HardwareDeviceType.GALMEZA_LagartoBoard, IODeviceType.ModbusRegisterDevice));
        Assert.True(DeviceValidation.IsValidIODeviceType(HardwareDeviceType.GALMEZA_LagartoModbus, IODeviceType.ModbusRegisterDevice));
        Assert.False(DeviceValidation.IsValidIODeviceType(HardwareDeviceType.GALMEZA_LagartoModbus, IODeviceType.DigitalOutputDevice));
        Assert.False(DeviceValidation.IsValidIODeviceType(HardwareDeviceType.Jupiter, IODeviceType.DigitalInputDevice));
        Assert.False(DeviceValidation.IsValidDeviceIndex(-1, 4));
    }

    [Fact]
    public void ReadsInputEventKindFromByteFour()
    {
        // On a Veneno_Eth packet the kind is the fifth byte, index 4.
        var packet = new byte[] { 0x02, 0x05, 0x10, 0x01, (byte)IODeviceType.DigitalInputDevice };
        Assert.True(DeviceValidation.TryGetInputEventDeviceType(HardwareDeviceType.GALMEZA_Veneno_Eth, packet, out var kind));
        Assert.Equal(IODeviceType.DigitalInputDevice, kind);

        // Controllers without the kind byte accept the packet and give no kind.
        Assert.True(DeviceValidation.TryGetInputEventDeviceType(HardwareDeviceType.Jupiter, packet[..4], out kind));
        Assert.Null(kind);
    }

    [Fact]
    public void RefusesShortPacketsAndUnknownKinds()
    {
        // Jupiter needs at least four bytes and LagartoBoard five. 0xEE is no defined kind, so the
        // call fails and leaves kind null.
        Assert.False(DeviceValidation.TryGetInputEventDeviceType(HardwareDeviceType.Jupiter, new byte[3], out _));
        Assert.False(DeviceValidation.TryGetInputEventDeviceType(HardwareDeviceType.GALMEZA_LagartoBoard, new byte[4], out _));
        Assert.False(DeviceValidation.TryGetInputEventDeviceType(HardwareDeviceType.GALMEZA_LagartoBoard, new byte[] { 0, 0, 0, 0, 0xEE }, out var kind));
        Assert.Null(kind);
    }
}
