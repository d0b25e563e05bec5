/*
 * Static checks that decide whether an IO device type and index are allowed for a given controller
 * type, and that read the IO device type out of an input event payload.
 */
using GALMEZA.CommonModels;
using GALMEZA.CommonModels.Enums;

namespace GALMEZA.Hardware.Models
{
    public static class DeviceValidation
    {
        public static bool IsValidIODevice(HardwareDeviceType deviceType, IODeviceType ioDeviceType, int deviceIndex, int deviceCount)
        {
            return IsValidIODeviceType(deviceType, ioDeviceType) && IsValidDeviceIndex(deviceIndex, deviceCount);
        }

        public static bool IsValidIODeviceType(HardwareDeviceType deviceType, IODeviceType ioDeviceType)
        {
            // LagartoBoard accepts analog input and output and digital input and output.
            // LagartoModbus replaces digital output with Modbus registers. Any other controller
            // type accepts none of them.
            return deviceType switch
            {
                HardwareDeviceType.GALMEZA_LagartoBoard => ioDeviceType is
                    IODeviceType.AnalogInputDevice or
                    IODeviceType.AnalogOutputDevice or
                    IODeviceType.DigitalInputDevice or
                    IODeviceType.DigitalOutputDevice,

                HardwareDeviceType.GALMEZA_LagartoModbus => ioDeviceType is
                    IODeviceType.AnalogInputDevice or
                    IODeviceType.AnalogOutputDevice or
                    IODeviceType.DigitalInputDevice or
                    IODeviceType.ModbusRegisterDevice,

                _ => false
            };
        }

        public static bool IsValidDeviceIndex(int deviceIndex, int deviceCount)
        {
            // The index is zero-based and must be below the count, so a count of 0 rejects every
            // index.
            return deviceIndex >= 0 && deviceIndex < deviceCount;
        }

        public static bool TryGetInputEventDeviceType(
            HardwareDeviceType controllerType,
            byte[] data,
            out IODeviceType? deviceType)
        {
            deviceType = null;

            // A payload shorter than 4 bytes fails for every controller type. The three types
            // listed below also need a fifth byte, at index 4, holding a defined IODeviceType
            // value.
            if (data == null || data.Length < 4)
                return false;

            switch (controllerType)
            {
                case HardwareDeviceType.GALMEZA_LagartoBoard:
                case HardwareDeviceType.GALMEZA_LagartoModbus:
                case HardwareDeviceType.GALMEZA_Veneno_Eth:
                    if (data.Length < 5)
                        return false;

                    IODeviceType parsed = (IODeviceType)data[4];
                    if (!Enum.IsDefined(parsed))
                        return false;

                    deviceType = parsed;
                    return true;

                default:
                    // Other controller types succeed with deviceType left null, so a caller can
                    // get true without a type.
                    return true;
            }
        }
    }
}
