using GALMEZA.Comm.IP5;
using GALMEZA.Comm.IP5.Models;
using System;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace GALMEZA.Hardware.Devices;

public class SnowOwl : AquariusBoard
{
    /// <summary>
    /// Spin-lock flag: 1 while a transfer is in progress.
    /// </summary>
    private volatile int usingResource = 0;

    public enum SNOW_OWL_CMD : byte
    {
        CMD_SET_RELAY = 0x00,
        CMD_SET_RELAY_LATCH = 0x01,
        CMD_READ_INPUTS = 0x02,
        CMD_READ_VERSION = 0x03,
    }

    /// <summary>
    /// A valid inputs reply is exactly 4 bytes, and bytes 2 and 3 hold the port value.
    /// </summary>
    private const int ExpectedReadInputsBytesCount = 4;

    /// <summary>
    /// Initializes a new instance of <see cref="SnowOwl"/> class.
    /// </summary>
    internal SnowOwl()
    {
        // Set object properties
        BaseAddress = AquariusAddresses.SnowOwlAddress;

        // Config
        _address = AquariusAddresses.SnowOwlAddress;
        ACKTimeout = 1000;
        MaxRetries = 4;
        RetransmitBoardMssg = false;
    }

    /// <summary>
    /// Sends messages and receives the answer using ACK based communication.
    /// </summary>
    /// <param name="txMssg">Message to send.</param>
    /// <param name="txCount">Number of bytes to send.</param>
    /// <param name="rxMssg">The received data.</param>
    /// <param name="timeout">The reception timeout in ms.</param>
    /// <returns>The number of bytes received.</returns>
    protected override int SendReceive(byte[] txMssg, int txCount, out byte[] rxMssg, int timeout = 300)
    {
        GALMEZAPortOptions options = new()
        {
            ACKTimeout = ACKTimeout,
            MaxRetries = MaxRetries,
            WaitAnswer = true,
            UseAddress = true,
            Address = Address,
            RetransmitBoardMssg = RetransmitBoardMssg,
            UseStatusByte = true,
            Timeout = timeout
        };

        return SendReceive(txMssg, txCount, out rxMssg, options);
    }

    /// <summary>
    /// Sends messages and receives the answer using ACK based communication.
    /// </summary>
    /// <param name="txMssg">Message to send.</param>
    /// <param name="txCount">Number of bytes to send.</param>
    /// <param name="rxMssg">The received data.</param>
    /// <param name="options">The port options.</param>
    /// <returns>The number of bytes received.</returns>
    protected override int SendReceive(byte[] txMssg, int txCount, out byte[] rxMssg, GALMEZAPortOptions options)
    {
        // Validation
        if (galmeZaPort is null)
            throw new InvalidOperationException("galmeZa port not initialized.");

        if (txMssg is null)
        {
            rxMssg = [];
            return 0;
        }

        // Reentrancy lock
        while (Interlocked.CompareExchange(ref usingResource, 1, 0) == 1) ;

        try
        {
            // The message is formatted before sending and the reply is unformatted after, so
            // callers see the reply as returned by FixGALMEZAFormatForRX.
            MessageAssembler.FixGALMEZAFormatForTX(ref txMssg, ref txCount);
            var rxCount = galmeZaPort.SendReceive(ref txMssg, txCount, out rxMssg, options);
            MessageAssembler.FixGALMEZAFormatForRX(ref rxMssg, ref rxCount);
            return rxCount;
        }
        finally
        {
            Interlocked.Exchange(ref usingResource, 0);
        }
    }

    /// <summary>
    /// Closes all the relays.
    /// </summary>
    /// <exception cref="Exception"></exception>
    public void CloseAllRelays()
    {
        // requisition
        byte[] txMssg = new byte[8];
        txMssg[0] = (byte)SNOW_OWL_CMD.CMD_SET_RELAY_LATCH;
        // Both mask bytes are all ones for close all. OpenAllRelays sends zeros instead.
        txMssg[1] = 0xFF;
        txMssg[2] = 0xFF;


        try
        {
            SendReceive(txMssg, 3, out _, 300);
        }
        catch (Exception ex)
        {
            throw new Exception($"[CloseAllRelays] ex: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Opens all the relays.
    /// </summary>
    /// <exception cref="Exception"></exception>
    public void OpenAllRelays()
    {
        // requisition
        byte[] txMssg = new byte[8];
        txMssg[0] = (byte)SNOW_OWL_CMD.CMD_SET_RELAY_LATCH;
        txMssg[1] = 0x00;
        txMssg[2] = 0x00;

        try
        {
            SendReceive(txMssg, 3, out _, 300);
        }
        catch (Exception ex)
        {
            throw new Exception($"[OpenAllRelays] ex: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Sets a relay.
    /// </summary>
    /// <param name="index">The relay index, can be [0, 15].</param>
    /// <param name="state">The state to set, true is close.</param>
    /// <exception cref="Exception"></exception>
    public void SetRelay(int index, bool state)
    {
        // requisition
        byte[] txMssg = new byte[8];
        txMssg[0] = (byte)SNOW_OWL_CMD.CMD_SET_RELAY;
        // The index is not range-checked. It is truncated to a byte as is.
        txMssg[1] = (byte)index;
        txMssg[2] = (byte)(state ? 1 : 0);

        try
        {
            SendReceive(txMssg, 3, out _, 300);
        }
        catch (Exception ex)
        {
            throw new Exception($"[SetRelay] ex: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Reads the input ports.
    /// </summary>
    /// <returns>The input ports value (16 bits read, 32 bit int).</returns>
    /// <exception cref="Exception"></exception>
    public int ReadInputsPort()
    {
        byte[] txMssg = new byte[8];
        txMssg[0] = (byte)SNOW_OWL_CMD.CMD_READ_INPUTS;

        try
        {
            // Three bytes are sent. The two after the command are left at zero.
            var rxCount = SendReceive(txMssg, 3, out var rxMssg, 300);
            if (rxCount != ExpectedReadInputsBytesCount)
                throw new InvalidOperationException($"More or less bytes read than expected. Expected: {ExpectedReadInputsBytesCount}. Actual: {rxCount}.");

            // The reply is big-endian. For example, 0x01, 0x80 gives 0x0180 = 384, meaning inputs
            // 7 and 8 are set.
            return (rxMssg[2] << 8) | rxMssg[3];
        }
        catch (Exception ex)
        {
            throw new Exception($"[ReadInputsPort] ex: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Reads a single input by the index.
    /// </summary>
    /// <param name="index">The input index, can be [0,15].</param>
    /// <returns>The input value.</returns>
    /// <exception cref="InvalidOperationException"></exception>
    public bool ReadInput(int index)
    {
        // Validation
        if ((index < 0) || (index > 15))
            throw new ArgumentOutOfRangeException($"Index to read is out of range. Index: {index}, min: 0, max: 15.");

        // Read the port, and check the given input
        return (ReadInputsPort() & (1 << index)) > 0;
    }

    /// <summary>
    /// Reads the Snow Owl version.
    /// </summary>
    /// <returns>The FW version as a string.</returns>
    public string ReadVersion()
    {
        byte[] txMssg = new byte[8];
        txMssg[0] = (byte)SNOW_OWL_CMD.CMD_READ_VERSION;

        try
        {
            var rxCount = SendReceive(txMssg, 1, out var rxMssg, 300);
            if(rxCount == 0)
                throw new InvalidOperationException("Data is empty.");

            // Skips 4 leading and 4 trailing bytes. A reply shorter than 8 bytes gives a negative
            // length, which throws and is rewrapped below.
            var str = Encoding.ASCII.GetString(rxMssg, 4, rxCount-8);
            if (string.IsNullOrEmpty(str))
                throw new InvalidOperationException("Could not parse received data to string.");

            return str;
        }
        catch (Exception ex)
        {
            throw new Exception($"[ReadVersion] ex: {ex.Message}", ex);
        }
    }
}
