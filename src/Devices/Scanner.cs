/*
 * Reads from a serial port through the Uart base and exposes the device-interface properties on
 * top of it. Only the two icon path properties raise PropertyChanged, and only when the new value
 * differs from the old one. Each constructor passes its port settings straight to the matching
 * base constructor.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using GALMEZA.Comm.IP5.Models;
using GALMEZA.Comm.Uart;
using GALMEZA.CommonModels;
using GALMEZA.Hardware.Interfaces;

namespace GALMEZA.Hardware.Devices;

public class Scanner : Uart, IDevice
{
  private string _iconPathOn;
  private string _iconPathOff;
  public event PropertyChangedEventHandler? PropertyChanged;

  /// <summary>
  /// CallerMemberName fills in the calling property, so IconPathOn's setter raises the event with
  /// "IconPathOn".
  /// </summary>
  private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
  {
    this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
  }

  /// <summary>
  /// Mirrors the port's open state, so there is no separate connect step for this device.
  /// </summary>
  public bool IsConnected => IsOpen;

  public string? Name { get; set; }

  public bool IsEnabled { get; set; }

  public uint NumDevices { get; set; }

  public int Address { get; set; }

  public ScannerLocation ScannerLocation { get; set; }

  public int NestIndex { get; set; }

  public IReadOnlyList<int>? NestIndexes { get; set; }
  public HardwareDeviceType DeviceType => HardwareDeviceType.Scanner;

  public string? IconPathOn
  {
    get => _iconPathOn;
    set
    {
      // Strings compare by value, so setting the same text again raises no event.
      if (value != _iconPathOn)
      {
        _iconPathOn = value;
        NotifyPropertyChanged();
      }
    }
  }

  public string? IconPathOff
  {
    get => _iconPathOff;
    set
    {
      // A change to null also raises the event, because the old value differs.
      if (value != _iconPathOff)
      {
        _iconPathOff = value;
        NotifyPropertyChanged();
      }
    }
  }

  /// <summary>
  /// Calls the parameterless base constructor and sets no port name or baud rate.
  /// </summary>
  public Scanner()
  {
  }

  /// <summary>
  ///   Basic constructor
  /// </summary>
  /// <param name="COMname"></param>
  /// <param name="baudrate"></param>
  public Scanner(string COMname, int baudrate) : base(COMname, baudrate)
  {
  }

  /// <summary>
  ///   Constructor with GALMEZA Delimiter
  /// </summary>
  /// <param name="COMname"></param>
  /// <param name="baudrate"></param>
  /// <param name="delimiter"></param>
  public Scanner(string COMname, int baudrate, string delimiter) : base(COMname, baudrate, delimiter)
  {
  }

  /// <summary>
  /// Same as the delimiter constructor, plus a settings object that is handed to the base
  /// unchanged.
  /// </summary>
  public Scanner(string COMname, int baudrate, string delimiter, SerialPortProperties serialPortProperties) : base(
    COMname, baudrate, delimiter, serialPortProperties)
  {
  }

  /// <summary>
  ///   Basic constructor with more SerialPort settings
  /// </summary>
  /// <param name="COMname"></param>
  /// <param name="baudrate"></param>
  /// <param name="delimiter"></param>
  /// <param name="dataBits"></param>
  /// <param name="writeTimeout"></param>
  /// <param name="readTimeout"></param>
  /// <param name="readBufferSize"></param>
  public Scanner(string COMname, int baudrate, string delimiter, int dataBits, int writeTimeout, int readTimeout,
    int readBufferSize) : base(COMname, baudrate, delimiter, dataBits, writeTimeout, readTimeout, readBufferSize)
  {
  }
}
