using System;
using System.Threading;
using GALMEZA.Comm.IP5;
using GALMEZA.Comm.IP5.Models;

namespace GALMEZA.Hardware.Devices;

/*
 * IMPORTANT:
 * This boards replaces the PWM & ADC Boards
 * on Aquarius. Thus, it holds simple methods
 * that are called directly upon initialization.
 */
public class Cernicalo : AquariusBoard
{
    #region Enums

    public enum CernicaloCmd
    {
        ReadAdc = 0x21,
        SetFET = 0x32,
        AllFETOff = 0x33,
        AllFETOn = 0x34,
        ReadVersion = 0x8F,

        SetBaudrate = 0x1C
    } // CernicaloCmd

    #endregion

    #region Fields

    private volatile int usingResource;

    #endregion

    #region Constructors

    internal Cernicalo()
    {
        BaseAddress = AquariusAddresses.CernicaloAddress;
        _address = AquariusAddresses.CernicaloAddress;

        ACKTimeout = 1000;
        MaxRetries = 4;
        // Board messages are not retransmitted on this board, unlike on Blackhawk.
        RetransmitBoardMssg = false;
    } // Cernicalo

    #endregion

    #region Override Methods

    protected override int SendReceive(byte[] txMssg, int txCount, out byte[] rxMssg, int timeout = 300)
    {
        var options = new GALMEZAPortOptions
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
    } // SendReceive

    protected override int SendReceive(byte[] txMssg, int txCount, out byte[] rxMssg, GALMEZAPortOptions options)
    {
        if (galmeZaPort == null)
            throw new InvalidOperationException("galmeZa port not initialized.");

        while (Interlocked.CompareExchange(ref usingResource, 1, 0) == 1) ;
        try
        {
            // Send msg from PC to chip.
            rxMssg = null;
            // The raw byte count is returned with no GALMEZA format fix-up. Cernicalo frames use
            // the plain format.
            return galmeZaPort.SendReceive(ref txMssg, txCount, ref rxMssg, options);
        }
        finally
        {
            Interlocked.Exchange(ref usingResource, 0);
        }
    } // SendReceive

    #endregion

    #region Cernicalo Methods

    /// <summary>
    /// This method is used to read the current supplied by a vehicle thanks to a HALL sensor.
    /// </summary>
    /// <param name="index">Index of the HALL to read. Valid range: &lt;1,8&gt;</param>
    public static double ReadADC(int index)
    {
        // This accepts 0 to 8, even though the comment above gives 1 to 8. Any valid index still
        // throws NotImplementedException.
        if (index < 0 || index > 8)
            throw new ArgumentOutOfRangeException("index", index,
                "Index must be in the range (0,8).");

        throw new NotImplementedException("Read ADC not implemented, contact galmeZa Software Team for support.");
    } // ReadADC

    /// <summary>
    /// This method allows you to turn ON/OFF the FETS available on Cernicalo HW.
    /// </summary>  
    /// <param name="index">1 ... 8</param>
    /// <param name="state">true to turn ON</param>
    public void SetFET(int index, bool state) => SetFET(index, state, 0);
    /// <summary>
    /// This method allows you to turn ON/OFF the FETS available on Cernicalo HW.
    /// </summary>  
    /// <param name="index">1 ... 8</param>
    /// <param name="state">true to turn ON</param>
    /// <param name="address">it should always be 0</param>
    public void SetFET(int index, bool state, int address)
    {
        var _state = state ? (byte)0x1 : (byte)0x0;
        // The FET index must be 1 to 8. It is checked before anything is sent.
        if (index is < 1 or > 8)
            throw new ArgumentOutOfRangeException("index", index,
                $"Index is out of valid range. Given index: {index}, max: 8 min: 1.");

        // Temporary variables
        var txBuffer = new byte[] {
                (byte)CernicaloCmd.SetFET,// Fet command
                (byte) (index | 0x30),    // index of FET
                (byte) (_state | 0x30)    // State
            };

        /* This block is in case of having multiple Cernicalo boards. */
        Monitor.Enter(addressLock);
        int prevAddress = Address;
        try
        {
            // Address is switched only for this exchange and restored in finally, even if the
            // exchange fails. The default of 0 differs from the board's 0x40 base address.
            Address = address;
            SendReceive(txBuffer, 3, out _, 300);
            return;
        }
        catch (Exception ex)
        {
            // The cause is not kept as an inner exception here, only its message.
            throw new InvalidOperationException("[SetFET] ex: " + ex.Message);
        }
        finally
        {
            Address = prevAddress;
            Monitor.Exit(addressLock);
        }
    } // SetFET

    /// <summary>
    /// This method allows you to turn ON all outputs of the Cernicalo board.
    /// </summary>  
    public void AllOutputsOn(int address = 0)
    {
        var txBuffer = new byte[] { (byte)CernicaloCmd.AllFETOn };

        /* This block is in case of having multiple boards. */
        Monitor.Enter(addressLock);
        int prevAddress = Address;
        try
        {
            // This is the same temporary address switch as in SetFET. The previous Address is
            // always restored.
            Address = address;
            SendReceive(txBuffer, 1, out _, 300);
            return;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("[AllOutputsOn] ex: " + ex.Message);
        }
        finally
        {
            Address = prevAddress;
            Monitor.Exit(addressLock);
        }
    } // AllOutputsOn

    /// <summary>
    /// This method allows you to turn OFF all outputs of the Cernicalo board.
    /// </summary>  
    public void AllOutputsOff(int address = 0)
    {
        var txBuffer = new byte[] { (byte)CernicaloCmd.AllFETOff };

        /* This block is in case of having multiple boards. */
        Monitor.Enter(addressLock);
        int prevAddress = Address;
        try
        {
            // This is the same temporary address switch. The one-byte command takes no arguments.
            Address = address;
            SendReceive(txBuffer, 1, out _, 300);
            return;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("[AllOutputsOff] ex: " + ex.Message);
        }
        finally
        {
            Address = prevAddress;
            Monitor.Exit(addressLock);
        }
    } // AllOutputsOff

    #endregion
} // Cernicalo
