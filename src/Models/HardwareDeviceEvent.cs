namespace GALMEZA.Hardware.Models
{
    /// <summary>
    /// Defines the general delegate method that will be triggered by the <see cref="HardwareDevice"/>
    /// </summary>
    public delegate void HardwareDeviceEvent(byte[]data);
}
