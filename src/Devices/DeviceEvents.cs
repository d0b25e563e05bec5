using System;
using GALMEZA.Hardware.Interfaces;

namespace GALMEZA.Hardware.Devices;

/// <summary>
///     Device Opened EventArgs.
/// </summary>
public class DeviceOpenedEventArgs : EventArgs
{
    /// <summary>
    ///     Initialization of DeviceOpenedEventArgs.
    /// </summary>
    public DeviceOpenedEventArgs(IDevice device)
    {
        Device = device;
    }

    /// <summary>
    ///     Device namespace Device argument.
    /// </summary>
    public IDevice Device;
}

/// <summary>
///     Device Event Arguments.
/// </summary>
public class DeviceConnectionEventArgs : EventArgs
{
    /// <summary>
    ///     Address for the ports.
    ///     RS485 & USB Ports.
    /// </summary>
    public int Address { get; }

    /// <summary>
    ///     Object for adding custom context to events.
    /// </summary>
    public object Context { get; }

    /// <summary>
    ///     TCP Ip.
    /// </summary>
    public string Ip { get; }

    /// <summary>
    ///     TCP Port.
    /// </summary>
    public int Port { get; }

    /// <summary>
    ///     Initialization of DeviceConnectionEventArgs.
    /// </summary>
    /// <param name="address">Configured port address.</param>
    public DeviceConnectionEventArgs(int address, object context = null)
    {
        // With this constructor Ip stays null and Port stays 0.
        Address = address;
        Context = context;
    }

    /// <summary>
    ///     Initialization of DeviceConnectionEventArgs.
    /// </summary>
    public DeviceConnectionEventArgs(string ip, int port, object context = null) : this(0)
    {
        // The chained constructor leaves Address at 0 and sets Context to null; Context is then
        // set here.
        Ip = ip;
        Port = port;
        Context = context;
    }
}

/// <summary>
///     Device Error Event Arguments.
/// </summary>
public class DeviceErrorEventArgs : EventArgs
{
    /// <summary>
    ///     Device error message.
    /// </summary>
    public string Message { get; }

    /// <summary>
    ///     Device error instance.
    /// </summary>
    public Exception Error { get; }

    /// <summary>
    ///     Object for adding custom context to events.
    /// </summary>
    public object Context { get; }

    /// <summary>
    ///     Initialization of DeviceErrorEventArgs.
    /// </summary>
    public DeviceErrorEventArgs(string message, Exception error, object context = null)
    {
        // Context may be null when the caller gives none.
        Message = message;
        Error = error;
        Context = context;
    }
}
