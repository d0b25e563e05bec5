using System.Text;
using GALMEZA.Comm.IP5;
using GALMEZA.Comm.IP5.Models;
using GALMEZA.Models.Devices.Sparrowhawk;

namespace GALMEZA.Hardware.Devices;

public class SparrowHawk : AquariusBoard
{
  /// <summary>
  /// A spin flag: 1 while an exchange is in progress and 0 when free. Only Interlocked calls touch
  /// it.
  /// </summary>
  private volatile int usingResource;

  public enum SPARROWHAWK_CMD : byte
  {
    COMMAND_SENDER = 0x80,
    COMMAND_REFERENCE = 0x81,
    COMMAND_ALL_OFF = 0x82,
    COMMAND_FW_INFO = 0x84
  }

  /// <summary>
  /// Internal so that only this assembly creates boards. The address starts at 0x10 with four
  /// retries and a 1-second acknowledge timeout.
  /// </summary>
  internal SparrowHawk()
  {
    BaseAddress = AquariusAddresses.SparrowhawkAddress;
    _address = AquariusAddresses.SparrowhawkAddress;
    ACKTimeout = 1000;
    MaxRetries = 4;
    RetransmitBoardMssg = false;
  }

  protected override int SendReceive(byte[] txMssg, int txCount, out byte[] rxMssg, int timeout = 300)
  {
    var options = new GALMEZAPortOptions()
    {
      ACKTimeout = ACKTimeout,
      MaxRetries = MaxRetries,
      WaitAnswer = true,
      UseAddress = true,
      Address = Address,
      RetransmitBoardMssg = RetransmitBoardMssg,
      UseStatusByte = true,

      Timeout = timeout,
    };
    return SendReceive(txMssg, txCount, out rxMssg, options);
  }

  protected override int SendReceive(byte[] txMssg, int txCount, out byte[] rxMssg, GALMEZAPortOptions options)
  {
    if (galmeZaPort == null)
    {
      throw new InvalidOperationException("galmeZa port not initialized.");
    }

    rxMssg = Array.Empty<byte>();

    // Busy-waits until this caller sets the flag from 0 to 1, so only one exchange uses the port
    // at a time.
    while (Interlocked.CompareExchange(ref usingResource, 1, 0) == 1)
    {
    }

    try
    {
      return galmeZaPort.SendReceive(ref txMssg, txCount, ref rxMssg, options, default);
    }
    finally
    {
      // Released in finally so a failed exchange cannot leave the port locked.
      Interlocked.Exchange(ref usingResource, 0);
    }
  }

  /// <summary>
  /// Retrieve version text from the firmware.
  /// </summary>
  /// <exception cref="InvalidOperationException"></exception>
  public string ReadVersion()
  {
    // The first byte counts the bytes that follow in the command, here one.
    var txMssg = new byte[] { 0xF1, (byte)SPARROWHAWK_CMD.COMMAND_FW_INFO };

    try
    {
      var totalBytes = SendReceive(txMssg, 2, out var rxMssg);

      if (rxMssg == null)
      {
        throw new InvalidOperationException("Could not receive data.");
      }

      if (totalBytes == 0)
      {
        throw new InvalidOperationException("Data is empty.");
      }

      // Skips the first reply byte and decodes the rest as UTF-8 text.
      var retVal = Encoding.UTF8.GetString(rxMssg, 1, totalBytes - 1);

      if (string.IsNullOrEmpty(retVal))
      {
        throw new InvalidOperationException("Could not parse received data to string.");
      }

      return retVal;
    }
    catch (Exception e)
    {
      // Every failure, including the checks above, is rewrapped with the method name in the
      // message.
      throw new Exception("[ReadVersion] ex: " + e.Message, e);
    }
  }

  /// <summary>
  /// Set the state of a LED on the board.
  /// </summary>
  /// <param name="index">Index of the LED [0, 31].</param>
  /// <param name="state">State of LED: true = turn on, false = turn off.</param>
  /// <param name="exclusive">Exclusive mode: true = other LEDs will be turned off, false = other LEDs remain unchanged.</param>
  public void SetSenderState(int index, bool state, bool exclusive)
  {
    SetSenderState(index, state, exclusive, 0);
  }

  /// <summary>
  /// Set the state of a LED on the board.
  /// </summary>
  /// <param name="index">Index of the LED [0, 31].</param>
  /// <param name="state">State of LED: true = turn on, false = turn off.</param>
  /// <param name="exclusive">Exclusive mode: true = other LEDs will be turned off, false = other LEDs remain unchanged.</param>
  /// <param name="address">Address of the board.</param>
  public void SetSenderState(int index, bool state, bool exclusive, int address)
  {
    // Mode 1 turns the other senders off and mode 2 leaves them as they are.
    byte mode = exclusive ? (byte)1 : (byte)2;
    byte on_off = (byte)(state ? 1 : 0);

    if (index < 0 || index > 31)
    {
      throw new ArgumentOutOfRangeException(nameof(index), index, "Index must be in the range of [0, 31].");
    }

    var txMssg = new byte[]
    {
      0xF4,
      (byte)SPARROWHAWK_CMD.COMMAND_SENDER,
      (byte)index,
      on_off,
      mode
    };

    // The board address is swapped only for this one command and is always restored, even if
    // sending throws.
    Monitor.Enter(addressLock);
    var currentAddress = Address;
    try
    {
      Address = address;
      SendReceive(txMssg, 5, out _);
    }
    catch (Exception e)
    {
      throw new Exception("[SetSender] ex: " + e.Message, e);
    }
    finally
    {
      Address = currentAddress;
      Monitor.Exit(addressLock);
    }
  }

  /// <summary>
  /// Set the reference to the reference selected.
  /// </summary>
  /// <param name="reference">Enumeration with the available references.</param>
  /// <param name="channel">If the selected reference needs a calibration channel, then pass the channel enumeration. If the reference doesn't need a channel for calibration, this enumeration is ignored.</param>
  public void SetReference(REFERENCE reference, CHANNELS channel)
  {
    var txMssg = new byte[]
    {
      0xF3,
      (byte)SPARROWHAWK_CMD.COMMAND_REFERENCE,
      (byte)reference,
      (byte)channel
    };

    try
    {
      SendReceive(txMssg, 4, out _);
    }
    catch (Exception e)
    {
      throw new Exception("[SetReference] ex: " + e.Message, e);
    }
  }

  /// <summary>
  /// Turn off all senders on the board.
  /// </summary>
  public void SetAllOff()
  {
    var txMssg = new byte[]
    {
      0xF1,
      (byte)SPARROWHAWK_CMD.COMMAND_ALL_OFF,
    };

    try
    {
      SendReceive(txMssg, 2, out _);
    }
    catch (Exception e)
    {
      throw new Exception("[SetAllOff] ex: " + e.Message, e);
    }
  }
}
