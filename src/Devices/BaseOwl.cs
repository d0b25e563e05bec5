using GALMEZA.Comm.IP5;
using GALMEZA.Comm.IP5.Models;
using System;
using System.IO.Ports;
using System.Threading;

namespace GALMEZA.Hardware.Devices;

/// <summary>
/// Common base for the relay boards: shared commands, default address, and a transfer path that
/// serializes callers.
/// </summary>
public abstract class BaseOwl : AquariusBoard
{
    private volatile int usingResource = 0;

    public enum COMM_BAUDRATE : byte
    {
        BAUD_9600 = 0x00,
        BAUD_19200 = 0x01,
        BAUD_115200 = 0x02
    }

    public enum OWL_CMD : byte
    {
        COMMAND_OPEN_ALL = 0x81,
        COMMAND_CLOSE_RLY = 0x82,
        COMMAND_CLOSE_ALL = 0x83,
        COMMAND_READ_VERSION = 0x86,
        COMMAND_CHANGE_BAUDRATE = 0x99
    }

    protected OwlType OwlType { get; init; }

    public BaseOwl()
    {
        // Default bus address. Derived classes may set it again.
        BaseAddress = AquariusAddresses.OwlAddress;

        // Config
        _address = AquariusAddresses.OwlAddress;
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

        // A null message returns 0 and an empty reply without touching the port or the lock.
        if (txMssg is null)
        {
            rxMssg = [];
            return 0;
        }

        // Reentrancy lock
        while (Interlocked.CompareExchange(ref usingResource, 1, 0) == 1) ;

        try
        {
            // check if already sent the GALMEZA header
            if (txMssg[0] != (byte)OWL_CMD.COMMAND_CHANGE_BAUDRATE)
            {
                // Messages whose first byte is 0x99 are sent as given. All others are reformatted
                // first, so SetBaudrate bypasses the formatter.
                MessageAssembler.FixGALMEZAFormatForTX(ref txMssg, ref txCount);
            }

            return galmeZaPort.SendReceive(ref txMssg, txCount, out rxMssg, options);
        }
        finally
        {
            Interlocked.Exchange(ref usingResource, 0);
        }
    }

    /// <summary>
    /// Sets the Owl COM baudrate.
    /// </summary>
    /// <param name="baudrate">The baudrate.</param>
    /// <exception cref="Exception"></exception>
    public void SetBaudrate(COMM_BAUDRATE baudrate)
    {
        // requisition
        byte[] txMssg = [(byte)OWL_CMD.COMMAND_CHANGE_BAUDRATE, (byte)(0xF0 | (byte)baudrate)];

        try
        {
            // The reply content is discarded. Only exceptions report a failure.
            SendReceive(txMssg, 2, out _, 300);
        }
        catch (Exception ex)
        {
            throw new Exception($"[SetBaudrate] ex: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Opens all the Owl relays.
    /// </summary>
    /// <exception cref="Exception"></exception>
    public void OpenAllRelays()
    {
        // requisition
        byte[] txMssg = new byte[8];
        // Only the first byte is sent, because txCount is 1.
        txMssg[0] = (byte)OWL_CMD.COMMAND_OPEN_ALL;

        try
        {
            SendReceive(txMssg, 1, out _, 300);
        }
        catch (Exception ex)
        {
            throw new Exception($"[OpenAllRelays] ex: {ex.Message}", ex);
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
        txMssg[0] = (byte)OWL_CMD.COMMAND_CLOSE_ALL;

        try
        {
            SendReceive(txMssg, 1, out _, 300);
        }
        catch (Exception ex)
        {
            throw new Exception($"[CloseAllRelays] ex: {ex.Message}", ex);
        }
    }
}
