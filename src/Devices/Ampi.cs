using System.Runtime.Versioning;
using System.Text;
using GALMEZA.CommonModels;

namespace GALMEZA.Hardware.Devices
{

/// <summary>
/// Represents an Ampi USB device for analog input reading.
/// </summary>
/// <remarks>
/// The Ampi is a specialized HID device designed for reading analog input signals.
/// It provides custom commands for input reading, board identification, and address querying.
/// Extends UsbDeviceBase to inherit USB HID communication capabilities.
/// </remarks>
[SupportedOSPlatform("windows")]
public class Ampi : UsbDeviceBase
{
    #region private methods

    /// <summary>
    /// Initializes a new instance of the Ampi class with an existing HID device.
    /// </summary>
    /// <param name="hidDevice">The underlying HID device.</param>
    /// <remarks>
    /// Internal constructor used when creating Ampi instances from enumeration.
    /// Sets the ProductId to 0xAA and BoardType to Ampi.
    /// </remarks>
    internal Ampi(Comm.Usb.Hid.HidDevice hidDevice)
      : base(hidDevice)
    {
      ProductId = 0xAA;
      BoardType = Hardware.Enums.UsbBoardType.Ampi;
    }
    #endregion

    #region public properties
    /// <summary>
    /// Gets the type of hardware device.
    /// </summary>
    public override HardwareDeviceType DeviceType => HardwareDeviceType.UsbBoard;

    /// <summary>
    /// Initializes a new instance of the Ampi class.
    /// </summary>
    public Ampi()
    {
      ProductId = 0xAA;
      BoardType = Hardware.Enums.UsbBoardType.Ampi;
    }

    /// <summary>
    /// Gets the device path of the associated HID device.
    /// </summary>
    /// <value>The device path string, or null if HID device is not available.</value>
    /// <remarks>
    /// The device path is a Windows-specific identifier that uniquely identifies
    /// the USB device in the system.
    /// </remarks>
    public string? DevicePath => hidDev?.DevicePath;
    #endregion

    #region public methods

    /// <summary>
    /// Enumerates all connected Ampi devices.
    /// </summary>
    /// <returns>An enumerable collection of Ampi instances for each connected device.</returns>
    /// <remarks>
    /// Searches for HID devices with the board VendorId and ProductId 0xAA.
    /// Returns empty collection if no devices are found.
    /// </remarks>
    public static IEnumerable<Ampi> Enumerate()
      => Comm.Usb.Hid.HidDevices.Enumerate(UsbDeviceBase.VendorId, 0xAA).Select(x => new Ampi(x));
    #endregion

    #region Ampi Custom-Commands
    /// <summary>
    /// Sends a reset command to the Ampi device.
    /// </summary>
    public void ResetModule()
    {
      // Command byte 0 requests the reset. The return code and response are never inspected, so
      // this method reports no failure.
      var dataToSend = new Byte[1];
      SendReceive(dataToSend, 1, out var response);
    }

    /// <summary>
    /// Reads the board address from the Ampi device.
    /// </summary>
    /// <returns>The board address (0-15), or -1 if the command fails or response is invalid.</returns>
    /// <remarks>
    /// Sends command 0x08 (ReadBoardAddress). The address is used for multi-device communication.
    /// </remarks>
    public int ReadAddress()
    {
      const byte cmd = (byte)Devices.Enums.AmpiCmd.GetAddress;
      var dataToSend = new Byte[] { cmd };

      var rc = SendReceive(dataToSend, 1, out var response);

      // A zero return code means the transfer failed. Byte 1 carries the address. This method
      // returns -1 rather than throwing, unlike ReadInfo.
      if ((rc != 0) && (response.Length >= 2))
      {
        return response[1];
      }
      else
      {
        return -1;
      }
    }

    /// <summary>
    /// Reads detailed information from the Ampi device.
    /// </summary>
    /// <returns>A multi-line string containing address, board type, family type, capabilities, and version information.</returns>
    /// <remarks>
    /// Sends command 0x09 (ReadInfo) and parses the response.
    /// Returns a formatted string with labeled fields in hexadecimal format.
    /// </remarks>
    /// <exception cref="InvalidOperationException">Thrown when the command fails to send or receive a valid response.</exception>
    public string? ReadInfo()
    {
      // Ampi: CMD_GET_INFO = 0x09 / 0x09 
      const byte cmd = (byte)Devices.Enums.AmpiCmd.GetInfo;

      // The buffer is 64 bytes, but the length passed is 1, so only the command byte is part of
      // the request.
      var request = new byte[64];
      request[0] = cmd;

      var sent = SendReceive(request, 1, out var response);
      if (sent == 0)
        throw new InvalidOperationException($"Error ocurred writing to the Ampi with address {Address:X4}");

      // At least 9 bytes are required because bytes 1 through 8 are read below.
      if (response is null || response.Length < 9)
        throw new InvalidOperationException($"Response from Ampi @ address {Address:X4} is null or incomplete.");

      // Byte 0 must echo the GetInfo command before any field is trusted.
      ValidateCommandResponse(response[0], Devices.Enums.AmpiCmd.GetInfo);

      // Parse response
      var sb = new StringBuilder();
      sb.AppendLine($"Address: {response[1]:X2}");
      sb.AppendLine($"Board type: {response[2]:X2}");
      sb.AppendLine($"Family type: {response[3]:X2}");
      // Capabilities spans two bytes, high byte first. For example, 0x01 and 0x2C print as "012C".
      sb.AppendLine($"Capabilities: {response[4]:X2}{response[5]:X2}");
      sb.AppendLine($"CAN ver: {response[6]:X2}");
      sb.AppendLine($"HW ver: {response[7]:X2}");
      sb.AppendLine($"FW ver: {response[8]:X2}");
      return sb.ToString();
    }

    /// <summary>
    /// Reads analog input values from the Ampi device.
    /// </summary>
    /// <returns>The 12-bit input value (0-4095), or -1 if the read fails.</returns>
    /// <remarks>
    /// Sends command 0x01 (ReadInputs) and parses a 12-bit value from the response.
    /// The value is built from bytes 0-1 as (response[0] &lt;&lt; 8) | response[1]; values above 0xFFF yield -1.
    /// </remarks>
    public int ReadInputs()
    {
      try
      {
        const byte cmd = (byte)Devices.Enums.AmpiCmd.ReadInputs;
        var dataToSend = new Byte[] { cmd };

        var sent = SendReceive(dataToSend, 1, out var response);

        if (sent != 0 && response.Length >= 2)
        {
          // The two bytes form a big-endian value starting at byte 0. For example, 0x0A and 0xBC
          // give 0x0ABC = 2748. A result of 0x1000 (4096) or higher returns -1.
          var val = (UInt16)((response[0] << 8) | response[1]);
          if (val <= 0xFFF) return val; // Values are 12 bits
        }

        return -1;
      }
      catch (Exception ex)
      {
        // Transfer exceptions are logged and mapped to -1, so callers see the same result as for
        // an out-of-range reading.
        Console.WriteLine("Ampi ReadInputs: " + ex.Message);
        return -1;
      }
    }
    #endregion

    #region protected methods

    /// <summary>
    /// Performs cleanup operations when the device is closed.
    /// </summary>
    protected override void Shutdown() { }
    #endregion
  }
}
