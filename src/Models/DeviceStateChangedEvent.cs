using System;

namespace GALMEZA.Hardware.Models
{
    /// <summary>
    /// Delegate method to call when the device is inserted.
    /// </summary>
    public delegate void DeviceStateChangedEvent(string serialNumber, int address);

}
