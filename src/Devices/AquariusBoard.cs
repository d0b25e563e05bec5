/*
 * Base for boards addressed on a shared port: Address combines the fixed high bits of BaseAddress
 * with a 4-bit board number, and addressLock guards that value. Commands that target another board
 * take the lock, swap Address, do one exchange and restore it. IsBoardConnected uses the same swap
 * to send a one-byte probe with short timeouts. Subclasses supply both SendReceive overloads that
 * carry the traffic.
 */
using GALMEZA.Comm.IP5;
using GALMEZA.Comm.IP5.Models;
using GALMEZA.CommonModels;
using GALMEZA.Hardware.Interfaces;

namespace GALMEZA.Hardware.Devices;

public abstract class AquariusBoard : Device, IAquariusBoard
{
    internal GALMEZAPort galmeZaPort;

    protected int            _address;

    /// <summary>
    /// Held by a command that switches Address for one exchange, from the switch to the restore, so
    /// other threads neither read nor change Address meanwhile.
    /// </summary>
    internal readonly object addressLock = new object();
    public    int            ACKTimeout          { get; set; }
    public    int            MaxRetries          { get; set; }
    public    bool           RetransmitBoardMssg { get; set; }
    public override HardwareDeviceType DeviceType => HardwareDeviceType.Cyletec;

    protected int BaseAddress { get; init; }


    /// <summary>
    /// Probes only the board number in the low nibble of the current Address.
    /// </summary>
    public override bool IsConnected => IsBoardConnected((byte)(Address & 0x0F));

    public override int Address
    {
        get { lock (addressLock) return _address; }
        // Only the low 4 bits of value survive the cast and mask in SetAddress.
        set { lock (addressLock) SetAddress((byte)value); }
    }

    protected void SetAddress(byte address)
    {
        address   &= 0x0F;
        // If BaseAddress were 0x20, setting 0x13 keeps 0x03 and stores 0x23.
        _address  =  BaseAddress | address;
    }

    public virtual bool IsBoardConnected(byte address)
    {
        if (galmeZaPort == null)
        {
            throw new InvalidOperationException("galmeZa port not initialized.");
        }

        if (address > 0x0F)
        {
            throw new ArgumentOutOfRangeException(nameof(address), address, @"Address can't be greater than 0x0F.");
        }

        var txMssg = new byte[8];
        int txCount = 0;
        txMssg[txCount++] = 0xFF;

        // Address points at the probed board only for the probe and is restored below.
        Monitor.Enter(addressLock);
        // The Address getter and setter lock addressLock again; Monitor is re-entrant for the same
        // thread, so this does not deadlock.
        var prevAddress = Address;
        Address = address;
        int rxCount;
        byte[] rxMssg;

        try
        {
            // Address & 0xF0 yields the BaseAddress high nibble, which is combined with the probed
            // number.
            address = (byte) ((Address & 0xF0) | address); // Uses the same BaseAddress.
                
                
            // Using default options and a shorter Timeout:
            var options = new GALMEZAPortOptions
            {
                ACKTimeout = 5,
                MaxRetries = 1,
                WaitAnswer = false,
                UseAddress = true,
                Address = address,
                RetransmitBoardMssg = false,
                UseStatusByte = true,
                Timeout = 10
            };

            // Send/receives the message:
            rxCount = SendReceive(txMssg, txCount, out rxMssg, options);
        }
        catch (Exception)
        {
            // Any failure, timeouts included, counts as absent; finally still restores Address.
            return false;
        }
        finally
        {
            Address = prevAddress;
            Monitor.Exit(addressLock);
        }

        // Presence needs at least two bytes, with the second's low nibble equal to 1.
        if (rxCount > 1 && (rxMssg[1] & 0x0F) == 0x01)
        {
            // Board present!
            return true;
        }

        return false;
    }
    

    #region ICommPort methods

    protected abstract int SendReceive(byte[] txMssg, int txCount, out byte[] rxMssg, int timeout = 300);
    protected abstract int SendReceive(byte[] txMssg, int txCount, out byte[] rxMssg, GALMEZAPortOptions options);

    #endregion
}
