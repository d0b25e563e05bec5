/*
 * Presents a UART port as an IDevice, where Connect opens the port only while it is closed and
 * Kill closes it only while it is open, so repeated calls do nothing.
 */
using System.Collections.Generic;
using GALMEZA.Comm.Interfaces;
using GALMEZA.Comm.Uart;
using GALMEZA.CommonModels;
using GALMEZA.Hardware.Interfaces;

namespace GALMEZA.Hardware.Devices;
public class GenericUartDevice : Uart, IDevice
{
    /// <summary>
    /// No separate flag is kept, so this also follows opens and closes made through the Uart
    /// members directly.
    /// </summary>
    public bool IsConnected => IsOpen;

    public bool IsEnabled { get; set; }

    public string? Name { get; set; }

    public uint NumDevices { get; set; }

    public int Address { get; set; }

    public IReadOnlyList<int>? NestIndexes { get; set; }

    public HardwareDeviceType DeviceType => HardwareDeviceType.GenericUartDevice;

    public void Connect()
    {
        if (IsConnected)
        {
            return;
        }
        
        Open(false);
    }

    public void Kill()
    {
        if (!IsOpen)
        {
            return;
        }
        
        Close();
    }
}
