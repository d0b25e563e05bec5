/*
 * Abstract base for hardware devices, exposing a name, address, device count, nest indexes and two
 * observable flags. The IsConnected and IsEnabled setters raise PropertyChanged only when the
 * stored value changes, so assigning the same value twice notifies listeners once. Subclasses must
 * supply DeviceType and may override the virtual members.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using GALMEZA.CommonModels;
using GALMEZA.Hardware.Interfaces;

namespace GALMEZA.Hardware.Devices;

public abstract class Device : IDevice, INotifyPropertyChanged
{
    private bool _isConnected;
    private bool _isEnabled;

    public           IReadOnlyList<int>    NestIndexes { get; set; }
    public abstract  HardwareDeviceType    DeviceType  { get; }
    public string Name { get; set; }
    public virtual bool IsConnected 
    {
        get { return _isConnected; }
        set 
        { 
            if (value != _isConnected)
            {
                _isConnected = value;
                NotifyPropertyChanged();
            }
        }
    }
    

    public event PropertyChangedEventHandler PropertyChanged;
    public virtual uint NumDevices { get; set; }
    public virtual int Address { get; set; }

    /// <summary>
    /// CallerMemberName fills propertyName with the calling property's name, so the setters pass no
    /// argument. The null-conditional call skips raising the event when no handler is attached.
    /// </summary>
    protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    
    public virtual bool IsEnabled 
    {
        get { return _isEnabled; }
        set 
        {
            if (value != _isEnabled)
            {
                _isEnabled = value;
                NotifyPropertyChanged();
            }
        }
    }
}
