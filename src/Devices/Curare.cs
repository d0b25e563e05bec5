using System.Runtime.Versioning;
using System.Text;
using GALMEZA.CommonModels;
using GALMEZA.Hardware.Devices.Enums;

namespace GALMEZA.Hardware.Devices
{
  /// <summary>
  /// Represents a Curare USB device for digital I/O and pulse generation.
  /// </summary>
  /// <remarks>
  /// The Curare is a specialized HID device designed for digital output control and pulse generation.
  /// It provides custom commands for pin control, pulse generation, and board identification.
  /// Extends UsbDeviceBase to inherit USB HID communication capabilities.
  /// </remarks>
  [SupportedOSPlatform("windows")]
  public class Curare : UsbDeviceBase
  {
    #region private constants
    /// <summary>
    /// This is the lower bound in milliseconds for OutputPinToggleOnce periods.
    /// </summary>
    private const int ToggleMinimumPeriod = 200;
    #endregion

    #region private methods

    /// <summary>
    /// Initializes a new instance of the Curare class with an existing HID device.
    /// </summary>
    /// <param name="hidDevice">The underlying HID device.</param>
    /// <remarks>
    /// Internal constructor used when creating Curare instances from enumeration.
    /// Sets the ProductId to 0xAC and BoardType to Curare.
    /// Curare devices are digital I/O boards capable of controlling up to 8 digital outputs.
    /// </remarks>
    internal Curare(Comm.Usb.Hid.HidDevice hidDevice)
      : base(hidDevice)
    {
      ProductId = 0xAC;
      BoardType = Hardware.Enums.UsbBoardType.Curare;
    }
    #endregion

    #region public properties
    /// <summary>
    /// Gets the type of hardware device.
    /// </summary>
    public override HardwareDeviceType DeviceType => HardwareDeviceType.UsbBoard;

    /// <summary>
    /// Initializes a new instance of the Curare class.
    /// </summary>
    public Curare()
    {
      ProductId = 0xAC;
      BoardType = Hardware.Enums.UsbBoardType.Curare;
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
    /// Enumerates all connected Curare devices.
    /// </summary>
    /// <returns>An enumerable collection of Curare instances for each connected device.</returns>
    /// <remarks>
    /// Searches for HID devices with the board VendorId and ProductId 0xAC.
    /// Returns empty collection if no devices are found.
    /// </remarks>
    public static IEnumerable<Curare> Enumerate()
      => Comm.Usb.Hid.HidDevices.Enumerate(UsbDeviceBase.VendorId, 0xAC).Select(x => new Curare(x));
    #endregion

    #region Curare Custom-Commands
    /// <summary>
    /// Sets the state of a specific output pin on the Curare device.
    /// </summary>
    /// <param name="index">The pin index (0-7) of the output to control.</param>
    /// <param name="state">The state to set: true for ON (logic high), false for OFF (logic low).</param>
    /// <exception cref="InvalidOperationException">Thrown when the command fails to send or receive a valid response.</exception>
    public void OutputPinSet(int index, bool state)
    {
      // Curare: CMD_OUTPUT_PIN_SET = 0x01 / 0x21 => Set a single Output Pin
      // Example: to turn ON the third relay: (Idx2, 1)
      var request = new byte[64];

      // index2 counts the bytes written and is then passed as the send length, giving 3 bytes:
      // command, pin, state.
      var index2 = 0;
      request[index2++] = (byte)CurareCmd.OutputPinSet;
      // The pin index here is 0-based, so 2 selects the third output, unlike OutputPinToggleOnce,
      // which takes 1-based pins. The cast keeps only the low 8 bits.
      request[index2++] = (byte)(index);
      request[index2++] = (byte)(state ? 1 : 0);

      var rc = SendReceive(request, index2, out var response);
      // A zero return code is turned into an exception. Byte 0 of the reply must echo the command.
      if (rc == 0) throw new InvalidOperationException($"Error ocurred writing to the Curare with address {Address:X4}");

      ValidateCommandResponse(response[0], CurareCmd.OutputPinSet);
    }

    /// <summary>
    /// Sets the state of all 8 output pins simultaneously using a bit mask.
    /// </summary>
    /// <param name="port">A byte value where each bit represents an output pin state (bit 0 = pin 0, bit 7 = pin 7).</param>
    /// <exception cref="InvalidOperationException">Thrown when the command fails to send or receive a valid response.</exception>
    public void OutputPortSet(int port)
    {
      // Curare: CMD_OUTPUT_PORT_SET = 0x02 / 0x22 => Set all Output Pins
      var request = new byte[64];

      var idx2 = 0;
      request[idx2++] = (byte)CurareCmd.OutputPortSet;
      // Only the low 8 bits of port are sent, so 0x105 becomes 0x05. Bit n drives pin n, so 0x05
      // switches on pins 0 and 2 and switches off the rest.
      request[idx2++] = (byte)port;

      var rc = SendReceive(request, idx2, out var response);
      if (rc == 0) throw new InvalidOperationException($"Error ocurred writing to the Curare with address {Address:X4}");

      ValidateCommandResponse(response[0], CurareCmd.OutputPortSet);
    }

    /// <summary>
    /// Reads the current state of all 8 output pins.
    /// </summary>
    /// <returns>A byte value where each bit represents the state of an output pin (bit 0 = pin 0, bit 7 = pin 7).</returns>
    /// <exception cref="InvalidOperationException">Thrown when the command fails, response is incomplete, or the response is invalid.</exception>
    public int OutputPortGet()
    {
      // Curare: CMD_OUTPUT_PORT_GET = 0x03 => Get all Output Pins
      var request = new byte[64];

      var index2 = 0;
      request[index2++] = (byte)CurareCmd.OutputPortGet;

      var sent = SendReceive(request, index2, out var response);
      if (sent == 0)
        throw new InvalidOperationException($"Error ocurred writing to the Curare with address {Address:X4}");

      // At least 2 bytes are needed because byte 1 carries the port bits.
      if (response is null || response.Length < 2)
        throw new InvalidOperationException($"Response from Curare @ address {Address:X4} is null or incomplete.");

      ValidateCommandResponse(response[0], CurareCmd.OutputPortGet);

      // Byte 0 is the echoed command. Byte 1 holds the output bits in the same layout
      // OutputPortSet writes.
      return response[0x01];
    }

    /// <summary>
    /// Reads the board address from the Curare device.
    /// </summary>
    /// <returns>The board address (0-15).</returns>
    /// <exception cref="InvalidOperationException">Thrown when the command fails to respond or the response is invalid.</exception>
    /// <remarks>
    /// Sends command 0x08 (ReadBoardAddress). The address is used for multi-device communication.
    /// </remarks>
    public int ReadAddress()
    {
      // Curare: CMD_GET_ADDRESS = 0x08 / 0x28 ==> Address is in Response (idx1)
      const byte cmd = (byte)CurareCmd.GetAddress;

      var request = new byte[64];
      var idx1 = 0;
      request[idx1++] = cmd;
      // The length is 1, which matches idx1 after the increment, so only the command byte is part
      // of the request.
      var sent = SendReceive(request, 1, out var response);
      if (sent == 0) throw new InvalidOperationException($"Error ocurred writing to the Curare with address {Address:X4}");
      if (response is null || response.Length < 2) throw new InvalidOperationException($"Response from Curare @ address {Address:X4} is null or incomplete.");
      ValidateCommandResponse(response[0], CurareCmd.GetAddress);
      return response[1];
    }

    /// <summary>
    /// Reads detailed information from the Curare device.
    /// </summary>
    /// <returns>A multi-line string containing address, board type, family type, capabilities, and version information.</returns>
    /// <remarks>
    /// Sends command 0x09 (ReadInfo) and parses the response.
    /// Returns a formatted string with labeled fields in hexadecimal format.
    /// </remarks>
    /// <exception cref="InvalidOperationException">Thrown when the command fails to send or receive a valid response.</exception>
    public string? ReadInfo()
    {
      // Curare: CMD_GET_INFO = 0x09
      const byte cmd = (byte)CurareCmd.GetInfo;

      var request = new byte[64];
      request[0] = cmd;

      var sent = SendReceive(request, 1, out var response);
      if (sent == 0)
        throw new InvalidOperationException($"Error ocurred writing to the Curare with address {Address:X4}");

      // At least 9 bytes are required because bytes 1 through 8 are read below.
      if (response is null || response.Length < 9)
        throw new InvalidOperationException($"Response from Curare @ address {Address:X4} is null or incomplete.");

      ValidateCommandResponse(response[0], CurareCmd.GetInfo);

      // Parse response
      var sb = new StringBuilder();
      sb.AppendLine($"Address: {response[1]:X2}");
      sb.AppendLine($"Board type: {response[2]:X2}");
      sb.AppendLine($"Family type: {response[3]:X2}");
      // Capabilities spans two bytes, high byte first. For example, 0x00 and 0x0F print as "000F".
      sb.AppendLine($"Capabilities: {response[4]:X2}{response[5]:X2}");
      sb.AppendLine($"CAN ver: {response[6]:X2}");
      sb.AppendLine($"HW ver: {response[7]:X2}");
      sb.AppendLine($"FW ver: {response[8]:X2}");
      return sb.ToString();
    }

    /// <summary>
    /// Generates a single pulse on the specified output pin with a configurable period.
    /// </summary>
    /// <param name="period">The pulse period in milliseconds (minimum 200 ms, maximum 65535 ms).</param>
    /// <param name="pin">The output pin index (1-8, converted to 0-7 internally).</param>
    /// <param name="state">The output state to apply during the pulse.</param>
    /// <remarks>
    /// Sends command 0x0A (OutputPinToggleOnce). The period must be at least 200 ms.
    /// Pin values are converted to 0-based indexing internally (1-8 becomes 0-7).
    /// </remarks>
    public void OutputPinToggleOnce(int period, int pin, bool state)
    {
      // Errors in this method are only written to the console, and the method returns without
      // throwing, so callers cannot detect a rejected or failed pulse.
      if ((pin >= 1) && (pin <= 8) && (period <= 65535))
      {
        // Periods below ToggleMinimumPeriod return before anything is sent.
        if (period < ToggleMinimumPeriod)
        {
          Console.WriteLine("Error. Periodo deseado muy pequeño (< 100 mS).");
          return;
        }

        // The period goes out big-endian. For example, 1000 ms = 0x03E8 becomes bytes 0x03, 0xE8.
        // The 1-based pin is shifted to 0-based, so pin 3 is sent as 2. Convert.ToByte turns the
        // state into 1 or 0.
        var dataToSend = new Byte[] { (byte)CurareCmd.OutputPinToggleOnce, Convert.ToByte((period & 0xFF00) >> 8), Convert.ToByte((period & 0xFF)), Convert.ToByte((pin - 1)), Convert.ToByte(state) };

        SendReceive(dataToSend, dataToSend.Length, out var response);

        // A successful pulse is expected to produce an empty reply, so any returned bytes are
        // treated as a communication error.
        if (response.Length != 0)
        {
          Console.WriteLine("Ha ocurrido un error de comunicación.");
          return;
        }
      }
      else
      {
        Console.WriteLine("Error. Entrada Incorrecta.");
        return;
      }
    }
    #endregion

    #region protected methods

    /// <summary>
    /// Performs cleanup operations when the device is closed (deinitialization).
    /// </summary>
    /// <remarks>
    /// Sets all 8 output pins to 0 (OFF) to ensure safe shutdown state.
    /// Called automatically when the device is closed.
    /// </remarks>
    protected override void Shutdown()
    {
      // Writing 0 to the whole port switches all eight outputs off in one command. This goes
      // through OutputPortSet, so a failed write throws out of Shutdown.
      OutputPortSet(0);
    }
    #endregion
  }
}
