namespace GALMEZA.Hardware.Interfaces
{
    using GALMEZA.CommonModels;

    /// <summary>
    /// Common contract for hardware devices on the bus.
    /// </summary>
    public interface IDevice
    {
        /// <summary>
        /// Connection status of the device
        /// </summary>
        bool IsConnected { get; }
        /// <summary>
        /// name is the value the software use to look for the device
        /// </summary>
        string Name { get; set; }
        /// <summary>
        /// number of devices of the same class loaded on the software
        /// </summary>
        uint NumDevices { get; set; }
        /// <summary>
        /// address on the bus
        /// </summary>
        int Address { get; set; }
        /// <summary>
        /// device type, v32, v42, HID, Arduino, etc
        /// </summary>
        HardwareDeviceType DeviceType { get; }
    }
}
