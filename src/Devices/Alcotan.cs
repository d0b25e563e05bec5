using GALMEZA.Comm.IP5;
using GALMEZA.Comm.IP5.Models;
using GALMEZA.Comm.Uart;

namespace GALMEZA.Hardware.Devices;

/// <summary>
/// Driver for the board at base address 0xF0. The low nibble of the address selects one board, so
/// up to 16 share the link.
/// </summary>
public class Alcotan : AquariusBoard
{
    public enum AlcotanCmd
    {
        // Commands to load/run RAM program:
        ShutDown     = 0x15,
        /// <summary>
        /// Command codes are single bytes sent as the first byte of every Tx message.
        /// </summary>
        RamData      = 0x16,
        RunRamProg   = 0x17,
        ClearRamProg = 0x18,

        // Commands to load/run Flash program:
        EraseAllFlash = 0x19,
        ProgramFlash  = 0x1A,
        RunFlashProg  = 0x1B,

        // Unique messages allowed during ROM program execution:
        SetBaudrate = 0x1C,
        StartUp     = 0x1D,

        // Commands for Drivers:
        AllDriversOff   = 0x50,
        DriversConfig   = 0x51,
        ReadDriversConfig = 0x52,
        DefineGroup       = 0x53,
        ReadGroup         = 0x54,
        EraseAllGroups    = 0x55,
        ChangeOutput      = 0x56,
        CheckOutput       = 0x57,
        ConfigDmmOutNum   = 0x58,
        ReadDmmOutNum     = 0x59,
        ControlDmmOut     = 0x5A,
        ReadCapture       = 0x5B,

        // -- Pulses Measure Commands ------
        LpmSignalReady     = 0x86,  //Get the low power signal out
        ReadCapture_0      = 0x87,
        ReadCapture_1      = 0x88,
        ActiveAdcPulse     = 0x9F,
        ReadyCapturePulses = 0xC0,
        ReadPulses         = 0xC1,
        // --------------------------------

        // --- Relay ----
        SetRelaysOff = 0xAE,
        SetRelay     = 0xAF,
        // --------------
    }

    /// <summary>
    /// The value is sent as one nibble in StartAcquisition and read back as text in
    /// StopAcquisition, so the numbers must stay 0 to 3.
    /// </summary>
    public enum BaseTime : int
    {
        bt375KHz = 0,
        bt1_5MHz = 1,
        bt6MHz   = 2,
        bt24MHz  = 3
    }

    /// <summary>
    /// 0 means free and 1 means a SendReceive call holds the port. It is only changed through
    /// Interlocked calls.
    /// </summary>
    private volatile int usingResource;

    internal Alcotan()
    {
        BaseAddress = AquariusAddresses.AlcotanAddress;
        _address = AquariusAddresses.AlcotanAddress;

        ACKTimeout = 1000; //ms
        MaxRetries = 4;
        RetransmitBoardMssg = false;
    }
      

    #region ICommPort methods

    /// <summary>
    /// Same as SendReceive but with WaitAnswer false. It is used where the board answers later or
    /// not at all.
    /// </summary>
    protected int SendReceiveNoResponse(byte[] txMssg, int txCount, out byte[] rxMssg, int timeout = 300)
    {
        var options = new GALMEZAPortOptions
        {
            ACKTimeout = ACKTimeout,
            MaxRetries = MaxRetries,
            WaitAnswer = false,
            UseAddress = true,
            Address = Address,
            RetransmitBoardMssg = RetransmitBoardMssg,
            UseStatusByte = true, // Alcotan always return the status byte
            Timeout = timeout
        };

        return SendReceive(txMssg, txCount, out rxMssg, options);
    }

    /// <summary>
    /// The per-call timeout defaults to 300 ms. ACK timeout and retries come from the board
    /// settings.
    /// </summary>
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
            UseStatusByte = true, // Alcotan always return the status byte
            Timeout = timeout
        };

        return SendReceive(txMssg, txCount, out rxMssg, options);
    }

    /// <summary>
    /// Every message goes through here. The spin lock keeps two threads from mixing their frames on
    /// the one port.
    /// </summary>
    protected override int SendReceive(byte[] txMssg, int txCount, out byte[] rxMssg, GALMEZAPortOptions options)
    {
        if (galmeZaPort == null)
        {
            throw new InvalidOperationException("galmeZa port not initialized.");
        }

        // Makes sure only one thread at a time tries to use this function:
        while (Interlocked.CompareExchange(ref usingResource, 1, 0) == 1) { }
        // The lock is released in finally, so an exception from the port cannot leave other
        // callers spinning forever.
        try // Needed to GUARANTEE that the resource will be released.
        {
            // Board version 2.0 or greater: Always add a "SAK" at the beginning of the Tx message.
            MessageAssembler.Add30sToPayload(ref txMssg, ref txCount, 1);

            // txMssg is passed by ref after the SAK byte is added, so txCount must describe the
            // grown buffer.
            int rxCount = galmeZaPort.SendReceive(ref txMssg, txCount, out rxMssg, options);

            // Board version 2.0 or greater: Always remove the "SAK" at the beginning of the Rx message.
            if (rxCount > 0)
            {
                // The SAK is removed only when bytes came back. An empty reply is returned as is
                // with a count of 0.
                MessageAssembler.Remove30sFromPayload(ref rxMssg, ref rxCount, 0);
            }

            return rxCount;
        }
        finally // This is placed inside a finally block so it won't fail on exceptions.
        {
            Interlocked.Exchange(ref usingResource, 0); // Releases the resource.
        }
    }

    #endregion

    #region Relays

    public void SetRelay(int index, bool state)
    {
        SetRelay(index, state, 0);
    }

    public void SetRelay(int index, bool state, int address)
    {
        //Set the relay, where relayID is defined by the drawing: -----
        //
        //                            219                 [Voltage]
        //                              |
        //                              | 
        //                              | 
        //                              | 
        //                              | 
        //                              | 
        //             179 (S.L.B.)     | 203 (F.S.B.)
        //                   o---------------------------+-----o Wire Out
        //                              |                | 
        //                              |              1 ohm
        //                              |                |
        //                            Relay 1          GND 
        //                              |   
        //                              |                     NOTE: You need to get a 204 relay
        //           205 (F.L.B.)       | 204                 if instead, you want 1k Ohm.
        //         GND o---------------+----o Relay 3
        //                              |
        //                              |
        //                            Relay 2
        //                              |
        //                              |
        //         220 (dif.) or        | 222 (F.F.B.)
        // Voltage o--------------------+-------o Wire Out
        //                221 (dif.)
        //
        // The Relay numbers (relayIDs) need to receive a value from 0 to 6.
        // If you use a 1k Ohm Relay, you can't use Relay 2 and Relay 3.
        //
        //---------------------------------------------------------------

        byte relayState = (byte)(state ? 1 : 0);

        // Seven relay IDs exist, 0 to 6. The check runs before Address changes, so a bad index
        // never touches the address.
        if (index < 0 || index > 6)
        {
            throw new ArgumentOutOfRangeException(nameof(index), index, @"Index must be in the range of [0, 6].");
        }

        var txMssg = new byte[]
        {
            (byte)AlcotanCmd.SetRelay,
            (byte)index,
            relayState
        };

        // Address is shared state. It is switched for this one call and restored in finally, even
        // when the send throws.
        Monitor.Enter(addressLock);
        int bkpAddress = Address;
        try
        {
            Address = address;

            // Send/receives the message:
            SendReceive(txMssg, 3, out _);
        }
        catch (Exception ex)
        {
            throw new Exception("[SetRelay] ex: " + ex.Message, ex);
        }
        finally
        {
            Address = bkpAddress;
            Monitor.Exit(addressLock);
        }
    }

    public void SetRelaysOff(int address = 0)
    {
        //Turn off all relays (used also for return to default setup)

        var txMssg = new byte[]
        {
            (byte)AlcotanCmd.SetRelaysOff
        };

        Monitor.Enter(addressLock);
        int bkpAddress = Address;

        try
        {
            Address = address;

            // Send/receives the message:
            SendReceive(txMssg, 1, out _);
        }
        catch (Exception ex)
        {
            throw new Exception("[SetRelaysOff] ex: " + ex.Message, ex);
        }
        finally
        {
            Address = bkpAddress;
            Monitor.Exit(addressLock);
        }
    }

    #endregion

    #region // Pulses Methods

    /// <summary>
    /// Arms the capture without waiting for a reply. Pair it later with ReadCapturePulses after the
    /// trigger pulse.
    /// </summary>
    public void ReadyCapturePulses(int address = 0)
    {
        //Prepare the Pulses Capture:

        var txMssg = new byte[]
        {
            (byte)AlcotanCmd.ReadyCapturePulses
        };

        Monitor.Enter(addressLock);
        int bkpAddress = Address;
        try
        {
            Address = address;

            // Send/receives the message:
            SendReceiveNoResponse(txMssg, 1, out _);

            // NOTE!!!
            // Since we intend to Capture Pulses Asynchronously, we send the ReadyCapturePulses
            // and expect no response.
            // We also do not use ReadPulses with this function,
            // because this would require a long TimeOut and hung things up.
        }
        catch (Exception ex)
        {
            throw new Exception("[ReadyCapturePulses] ex: " + ex.Message, ex);
        }
        finally
        {
            Address = bkpAddress;
            Monitor.Exit(addressLock);
        }
    }

    /// <summary>
    /// Reads the two counts armed by ReadyCapturePulses.
    /// </summary>
    public AlcotanPulseCaptureResult ReadCapturePulses(int address = 0)
    {       
        //After ReadyCapturePulses (and a Trigger Pulse),
        //returns 2  32-bit values, for positive and for negative transitions.

        var txMssg = new byte[]
        {
            (byte)AlcotanCmd.ReadPulses
        };

        Monitor.Enter(addressLock);
        int bkpAddress = Address;
        try
        {
            Address = address;

            // Send/receives the message:
            int rxCount = SendReceive(txMssg, 1, out var rxMssg);

            // The check only covers an empty reply. The decode below reads bytes 0 to 8, so a
            // reply shorter than 9 bytes throws IndexOutOfRange, and that is wrapped below.
            if (rxCount < 1)
            {
                throw new InvalidOperationException("Response is not in correct format or response is invalid.");
            }

            // Each byte carries one hex nibble in its low 4 bits. Bytes 0x31,0x32,0x33,0x34 give
            // 0x1234 = 4660. Byte 4 is skipped as a separator.
            int valuePos = ((rxMssg[0] & 0x0F) << 12) | ((rxMssg[1] & 0x0F)<< 8) |
                          ((rxMssg[2] & 0x0F) << 4) | (rxMssg[3] & 0x0F);
        
            int valueNeg = ((rxMssg[5] & 0x0F) << 12) | ((rxMssg[6] & 0x0F)<< 8) |
                          ((rxMssg[7] & 0x0F) << 4) | (rxMssg[8] & 0x0F);

            // The record takes the negative count first, so the argument order differs from the
            // decode order.
            return new AlcotanPulseCaptureResult(valueNeg, valuePos);
        }
        catch (Exception ex)
        {
            throw new Exception("[ReadyCapturePulses] ex: " + ex.Message, ex);
        }
        finally
        {
            Address = bkpAddress;
            Monitor.Exit(addressLock);
        }
    }

    #endregion // Pulses Methods

    #region Asynchronous Frequency Acquisition

    /// <summary>
    /// Converts the times in ms into board tick counts and sends them as nibble strings.
    /// </summary>
    public void StartAcquisition(AcquisitionOptions acqOptions)
    {
        if (acqOptions == null)
        {
            throw new ArgumentNullException(nameof(acqOptions));
        }

        //Asynchronous Frequency Acquisition
        double baseTime = GetCountTime(acqOptions.BaseTime);

        // Convert Thresholds to Count Values:
        uint   settlingTimeCount = (uint)(acqOptions.SettlingTimeMs / 1000.0 / baseTime);
        // Example: PeriodMax 10 ms at bt375KHz gives 0.01 / 2.6667e-6 = 3750 ticks.
        uint   maximumPeriodCount = (uint)(acqOptions.PeriodMax / 1000.0 / baseTime);
        uint   minimumPeriodCount = (uint)(acqOptions.PeriodMin / 1000.0 / baseTime);

        // A settling count of 0 is raised to 1. Period counts of 0 are sent unchanged.
        if (settlingTimeCount == 0)
        {
            settlingTimeCount = 1; // At least 1.
        }
            
        int txCount = 0;
        // 30 bytes hold the 24 written here plus the SAK added later.
        byte[] txMssg = new byte[30];
        txMssg[txCount++] = (byte)AlcotanCmd.LpmSignalReady;
        txMssg[txCount++] = acqOptions.WaitPulse ? (byte)0x01 : (byte)0x00;
        txMssg[txCount++] = (byte)(acqOptions.CheckPulseInPin & 0x0F);
        // Each count is sent as six nibbles, 24 bits, most significant first. Higher bits are
        // dropped, so counts above 0xFFFFFF wrap.
        txMssg[txCount++] = (byte)((settlingTimeCount & 0x0F00000) >> 20);
        txMssg[txCount++] = (byte)((settlingTimeCount & 0x00F0000) >> 16);
        txMssg[txCount++] = (byte)((settlingTimeCount & 0x000F000) >> 12);
        txMssg[txCount++] = (byte)((settlingTimeCount & 0x0000F00) >> 8);
        txMssg[txCount++] = (byte)((settlingTimeCount & 0x00000F0) >> 4);
        txMssg[txCount++] = (byte)(settlingTimeCount & 0x000000F);
        txMssg[txCount++] = (byte)((maximumPeriodCount & 0x0F00000) >> 20);
        txMssg[txCount++] = (byte)((maximumPeriodCount & 0x00F0000) >> 16);
        txMssg[txCount++] = (byte)((maximumPeriodCount & 0x000F000) >> 12);
        txMssg[txCount++] = (byte)((maximumPeriodCount & 0x0000F00) >> 8);
        txMssg[txCount++] = (byte)((maximumPeriodCount & 0x00000F0) >> 4);
        txMssg[txCount++] = (byte)(maximumPeriodCount & 0x000000F);
        txMssg[txCount++] = (byte)((minimumPeriodCount & 0x0F00000) >> 20);
        txMssg[txCount++] = (byte)((minimumPeriodCount & 0x00F0000) >> 16);
        txMssg[txCount++] = (byte)((minimumPeriodCount & 0x000F000) >> 12);
        txMssg[txCount++] = (byte)((minimumPeriodCount & 0x0000F00) >> 8);
        txMssg[txCount++] = (byte)((minimumPeriodCount & 0x00000F0) >> 4);
        txMssg[txCount++] = (byte)(minimumPeriodCount & 0x000000F);

        // Converting to ascii...
        txMssg[txCount++] = MessageAssembler.LowNibble((byte)acqOptions.BaseTime);
        // Readings goes out as two nibbles, high first.
        txMssg[txCount++] = MessageAssembler.HighNibble(acqOptions.Readings);
        txMssg[txCount++] = MessageAssembler.LowNibble(acqOptions.Readings);

        try
        {
            // Send/receives the message:
            SendReceive(txMssg, txCount, out _);
        }
        catch (Exception ex)
        {
            throw new Exception("[StartAcquisition] ex: " + ex.Message, ex);
        }
    }

    // After StartAcquisition()
    public AcquisitionResults StopAcquisition(int channel)
    {
        // Any channel other than 0 reads capture 1.
        AlcotanCmd txCmd = (channel == 0) ? AlcotanCmd.ReadCapture_0 : AlcotanCmd.ReadCapture_1;

        var txMssg = new byte[] { (byte)txCmd};

        AcquisitionResults results = new AcquisitionResults();

        try
        {
            // Send/receives the message:
            int rxCount = SendReceive(txMssg, 1, out var rxMssg);

            if (rxCount < 1)
            {
                throw new InvalidOperationException("Response for StopAcquisition is not in correct format or response is invalid.");
            }

            // A first byte of 0x01 means a valid period was measured. Other values mean no edges,
            // which leaves only the duty level.
            if (rxMssg[0] == 0x01)
            {
                int cMsg = 1;

                // First is the High Time:
                uint highTimeNibbles =
                    MessageAssembler.MakeUint(0x00, 0x00, 0x00, rxMssg[cMsg++], rxMssg[cMsg++], rxMssg[cMsg++], rxMssg[cMsg++], rxMssg[cMsg++]);

                // And then the Low Time:
                uint lowTimeNibbles =
                    MessageAssembler.MakeUint(0x00, 0x00, 0x00, rxMssg[cMsg++], rxMssg[cMsg++], rxMssg[cMsg++], rxMssg[cMsg++], rxMssg[cMsg++]);

                // By default, Baudrate = 9600, if valid message, there will be always more than 12 bytes: 
                double baseTime = rxCount > 11
                    ? GetCountTime((BaseTime)Enum.Parse(typeof(BaseTime), rxMssg[cMsg++].ToString()))
                    : GetCountTime(BaseTime.bt375KHz);

                results.HighTime = highTimeNibbles * baseTime;
                results.LowTime = lowTimeNibbles * baseTime;

                // Calculates Frequency based on measured HighTime and Low Time:
                // Calculate DutyCycle as well.
                if ((results.HighTime + results.LowTime) != 0)
                {
                    // Example: high 0.5 ms and low 0.5 ms give 1 / 0.001 = 1000 Hz.
                    results.Frequency = 1 / (results.HighTime + results.LowTime);

                    // The duty is four nibbles giving hundredths of a percent, so 5000 becomes
                    // 50.00 %. These bytes are not masked with 0x0F, unlike the pulse decode.
                    int counter = (rxMssg[cMsg++] << 12) | (rxMssg[cMsg++] << 8) |
                                  (rxMssg[cMsg++] << 4) | (rxMssg[cMsg++]);

                    results.DutyCycle = counter / 100.0;
                }
                else
                {
                    // -1 marks a valid reply whose two times were both zero.
                    results.Frequency = -1.0;
                    results.DutyCycle = -1.0;
                }
            }
            else if (rxCount > 4)
            {
                // With no edges the line is stuck. A count of at least 9999 (99.99 %) is taken as
                // always high, anything less as always low.
                if (((rxMssg[1] << 12) | (rxMssg[2] << 8) | (rxMssg[3] << 4) | (rxMssg[4])) >= 9999)
                {
                    results.DutyCycle = 100.0;
                }
                else
                {
                    results.DutyCycle = 0.0;
                }

                results.Frequency = 0;
            }

            return results;
        }
        catch (Exception ex)
        {
            throw new Exception("[StopAcquisition] ex: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Returns seconds per tick, which is 1 / clock. 375 kHz gives 2.667 µs and 24 MHz gives 41.67
    /// ns. Unknown values fall back to 375 kHz.
    /// </summary>
    private static double GetCountTime(BaseTime baseTime)
    {
        double baseTimev;

        switch (baseTime)
        {
            default:                baseTimev  = 2.666666666666667e-06;  break;
            case BaseTime.bt1_5MHz: baseTimev  = 6.666666666666667e-07;  break;
            case BaseTime.bt6MHz:   baseTimev  = 1.6666666666666668e-07; break;
            case BaseTime.bt24MHz:  baseTimev  = 4.166666666666667e-08;  break;
        }

        return baseTimev;
    }

    #endregion // Frequency Methods
}
