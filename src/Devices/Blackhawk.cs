using System;
using System.Collections.Generic;
using System.Threading;
using GALMEZA.Comm.IP5;
using GALMEZA.Comm.IP5.Models;
using GALMEZA.Hardware.Protocols;

namespace GALMEZA.Hardware.Devices;

/*
 * Keywords:
 * 1.- BLACKHAWK: Board Wago 750-881
 * 2.- AQUARIUS: Test Access Board
 * 3.- CERNICALO: interface board, placed between Blackhawk & Aquarius (to avoid conflicts)
 */
public class Blackhawk : AquariusBoard
{
    #region Constants

    private const int SCARAB_RLY_ON_ID = 0x1F0F3301;
    private const int SCARAB_RLY_OFF_ID = 0x1F0F3300;
    private const int SCARAB_MTR_HOME_ID = 0x1F0F3100;
    private const int SCARAB_FLIPBACK_ID = 0x1F0F3200;

    #endregion

    #region Enums

    /// <summary>
    /// Blackhawk protocol command codes.
    /// </summary>
    public enum BLACKHAWK_CMD : byte
    {
        CMD_CAN_CONFIGURE = 0,
        CMD_CAN_MID_SEND = 1,
        CMD_CAN_GET_INFO = 2,
        CMD_CAN_GET_ADDR = 3, // (byte num_devs, (short addrs)*num_devs) Returns the active addresses on the CAN bus
        CMD_SET_DEFAULT = 4
    } // BLACKHAWK_CMD

    public enum ScarabRelayState
    {
        Off,
        On
    }

    #endregion

    #region Fields

    private volatile int usingResource;

    #endregion

    #region Constructors

    internal Blackhawk()
    {
        // Both the base and the current address start at 0xE0. Aquarius.SetDefault changes
        // Address temporarily and then restores it.
        BaseAddress = AquariusAddresses.BlackhawkAddress;
        _address = AquariusAddresses.BlackhawkAddress;

        ACKTimeout = 1000;
        MaxRetries = 4;
        // Blackhawk retransmits board messages, while Cernicalo sets this to false.
        RetransmitBoardMssg = true;
    } // Blackhawk

    #endregion

    #region Override Methods

    protected override int SendReceive(byte[] txMssg, int txCount, out byte[] rxMssg, int timeout = 500)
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
            /*
                * IMPORTANT!!! 
                * To use Max sizes on CAN Frame packets (255 bytes payload). 
                * Message sent and received from GALMEZA Board must be changed!!
                */
            MessageAssembler.FixGALMEZAFormatForTX(ref txMssg, ref txCount);

            // Send msg from PC to chip.
            rxMssg = null;
            // The return value is the received byte count. It is passed back to the caller only
            // after the RX fix-up, which may change it.
            var rxCount = galmeZaPort.SendReceive(ref txMssg, txCount, ref rxMssg, options);

            MessageAssembler.FixGALMEZAFormatForRX(ref rxMssg, ref rxCount);

            return rxCount;
        }
        finally
        {
            // Released in finally so that a throw from the port or the assembler never leaves the
            // flag set. A flag left set would make every later call spin forever.
            Interlocked.Exchange(ref usingResource, 0);
        }
    } // SendReceive

    #endregion

    #region Blackhawk Methods

    public void SetDefault()
    {
        var dataTx = new byte[0x08];
        byte txCount = 0;
        try
        {
            // The frame length is 1, so the rest of the 8-byte buffer is never sent.
            dataTx[txCount++] = (byte)BLACKHAWK_CMD.CMD_SET_DEFAULT;

            // Send msg from PC to chip.
            SendReceive(dataTx, txCount, out _, 500);
        }
        catch (Exception ex)
        {
            // The original exception is kept as InnerException. The message is prefixed with the
            // method name.
            throw new Exception("[SetDefault] ex: " + ex.Message, ex);
        }
    } // SetDefault

    #region CAN Utilities Methods

    public void ConfigureCAN(CanStackConfig config)
    {
        // This is far larger than needed. Only the first 17 bytes, from the command through the
        // separation time, are sent, because the length passed is txCount.
        var dataTx = new byte[0xFF];
        byte txCount = 0;
        try
        {
            // Command
            dataTx[txCount++] = (byte)BLACKHAWK_CMD.CMD_CAN_CONFIGURE;

            // Channel
            dataTx[txCount++] = 0;

            // Baudrate
            dataTx[txCount++] = (byte)config.Baudrate;

            // RTR config
            dataTx[txCount++] = (byte)(config.UseRTR ? 1 : 0);

            // Flow control
            dataTx[txCount++] = (byte)(config.UseFlowControl ? 1 : 0);

            // WaitForFCTimeout
            dataTx[txCount++] = (byte)(config.WaitTimeoutFinish ? 1 : 0);

            // Timeout, byte order: most significant byte first (big endian). 
            dataTx[txCount++] = (byte)(config.Timeout >> 8);
            // Only the low 16 bits of Timeout are sent. For example, 1000 is sent as 0x03 0xE8,
            // and anything above 65535 wraps.
            dataTx[txCount++] = (byte)config.Timeout;

            // ID, byte order: most significant byte first (big endian).
            dataTx[txCount++] = (byte)(config.ID >> 24);
            dataTx[txCount++] = (byte)(config.ID >> 16);
            dataTx[txCount++] = (byte)(config.ID >> 8);
            dataTx[txCount++] = (byte)config.ID;

            // Delay ACK after FC 
            dataTx[txCount++] = (byte)(config.DelayACK_FC ? 1 : 0);

            // Legacy MF RX
            dataTx[txCount++] = (byte)(config.LegacyMFRX ? 1 : 0);

            // Separation Time
            dataTx[txCount++] = config.SeparationTime;

            // Send msg from PC to chip.
            SendReceive(dataTx, txCount, out _, config.Timeout + 50);
        }
        catch (Exception ex)
        {
            throw new Exception("[ConfigureCAN] ex: " + ex.Message, ex);
        }
    } // ConfigureCAN

    public CanStackFrame SendReceiveMID(CanFrame outFrame)
    {
        // Define and init local variables
        var result = new CanStackFrame();
        // The frame is built from a command byte, 2 timeout bytes and 4 ID bytes, which is 7
        // bytes. 8 + DLC further bytes are also counted into the length, and those are left as
        // zeros in the buffer.
        var dataTx = new byte[64];
        var byte_counter = 0;

        // Check NULL arguments
        if (outFrame == null)
            throw new ArgumentNullException(nameof(outFrame));

        // Check Max timeout value allowed by Blackhawk.
        if (outFrame.Timeout >= 12000)
            outFrame.Timeout = 12000;

        // Timeouts of 12000 ms or more are capped to 12000 before they are encoded. The caller's
        // CanFrame is modified in place.
        try
        {
            // Start building the message frame
            dataTx[byte_counter++] = (byte)BLACKHAWK_CMD.CMD_CAN_MID_SEND;

            // Timeout, byte order: most significant byte first (big endian). 
            dataTx[byte_counter++] = (byte)(outFrame.Timeout >> 8);
            dataTx[byte_counter++] = (byte)outFrame.Timeout;

            // ID, byte order: most significant byte first (big endian).
            dataTx[byte_counter++] = (byte)(outFrame.ID >> 24);
            dataTx[byte_counter++] = (byte)(outFrame.ID >> 16);
            dataTx[byte_counter++] = (byte)(outFrame.ID >> 8);
            dataTx[byte_counter++] = (byte)(outFrame.ID);

            // A reply shorter than 3 bytes has no frame count. In that case an empty CanStackFrame
            // with no frames is returned.
            if (SendReceive(dataTx, byte_counter + 8 + outFrame.DLC, out var rxData, outFrame.Timeout + 100) < 3)
                return result;

            // Start parsing received message
            byte_counter = 2; // Skips Address and Status Byte
            // Reply layout: [0] address, [1] status, [2] frame count, then for each frame 4 ID
            // bytes (big endian), 1 DLC byte and 8 data bytes. Each frame is therefore a fixed
            // 13-byte record.
            if (rxData[2] > 0)
            {
                // There is valid data
                result.NumFrames = rxData[byte_counter++];
                result.CreateFrames();
                for (var i = 0; i < result.NumFrames; i++)
                {
                    // The ID is rebuilt most significant byte first. For example, 1F 0F 33 01
                    // gives 0x1F0F3301.
                    result.Frames[i].ID = rxData[byte_counter++] << 24;
                    result.Frames[i].ID |= rxData[byte_counter++] << 16;
                    result.Frames[i].ID |= rxData[byte_counter++] << 8;
                    result.Frames[i].ID |= rxData[byte_counter++];

                    result.Frames[i].DLC = rxData[byte_counter++];

                    // Copies can frame payload to CanStackFrame
                    if (result.Frames[i].DLC > 0 && result.Frames[i].DLC <= result.Frames[i].Data.Length)
                        Array.Copy(rxData, byte_counter, result.Frames[i].Data, 0, result.Frames[i].DLC);

                    // The cursor always advances a full 8 data bytes, whatever the DLC, because
                    // every record is fixed size.
                    byte_counter += 8;
                }
            }

            return result;
        }
        catch (Exception ex)
        {
            // The wrapper text names SendReceiveCANFrame, not SendReceiveMID.
            throw new Exception("[SendReceiveCANFrame] ex: " + ex.Message, ex);
        }
    } // SendReceiveMID

    /// <summary>
    /// Set scarab relay ON/OFF
    /// response frames expected = 2
    /// </summary>
    public void ScarabSetRelay(int scarabCount, ScarabRelayState state, int timeout = 500) => ScarabSend(scarabCount, state == ScarabRelayState.On ? SCARAB_RLY_ON_ID : SCARAB_RLY_OFF_ID, timeout);

    /// <summary>
    /// Move Scarab motor until home switch is hit.
    /// response frames expected = 1
    /// </summary>
    public void ScarabMotorHome(int scarabCount, int timeout = 5000) => ScarabSend(scarabCount, SCARAB_MTR_HOME_ID, timeout);

    /// <summary>
    /// Performs Scarab Flip back
    /// response frames expected = 1
    /// </summary>
    public List<FlipbackData> ScarabFlipback(int scarabCount, int timeout = 2500)
    {
        // scarabCount is the minimum number of replies required. Each reply frame becomes one
        // FlipbackData, in the order received.
        var response = ScarabSendReceive(scarabCount, SCARAB_FLIPBACK_ID, timeout);
        var data = new List<FlipbackData>();
        for (int i = 0; i < response.NumFrames; i++)
        {
            var error = ScarabError.None;

            switch (response.Frames[i].Data[0])
            {
                case 0xEE:
                    error = ScarabError.ProtectionActivated;
                    break;

                case 0xFF:
                    // Bits 16 to 23 of the reply ID carry the responding unit's address, the same
                    // field that is stored below in Address.
                    int id = (response.Frames[i].ID) & 0x00FF0000;
                    // A 0xFF reply counts as CannotPerformFlipback only for addresses 0 and 1. For
                    // any other address, 0xFF is left as ScarabError.None.
                    if (id is 0x00 or 0x00010000)
                        error = ScarabError.CannotPerformFlipback;

                    break;

                default:
                    int steps1 = response.Frames[i].Data[0];
                    int steps2 = response.Frames[i].Data[1];
                    // This is the absolute difference of the two step counts.
                    int diff = steps1 > steps2 ? steps1 - steps2 : steps2 - steps1;

                    // Out of range
                    if (steps1 >= 255 || steps2 >= 255 || (diff > 1 && diff < 23))
                        error = ScarabError.StepsOutOfRange;

                    break;
            }

            data.Add(new FlipbackData
            {
                Address = (response.Frames[i].ID & 0x00FF0000) >> 16,
                Payload = new List<byte>(response.Frames[i].Data),
                Error = error
            });
        }
        return data;
    }

    /// <summary>
    /// expected is the minimum number of reply frames. More frames are accepted, and fewer throw.
    /// </summary>
    private void ScarabSend(int expected, int id, int timeout)
    {
        // DLC 0 makes this a request with no payload. The command is carried entirely by the CAN
        // ID.
        var response = SendReceiveMID(new CanFrame
        {
            Timeout = timeout,
            ID = id,
            DLC = 0
        });

        if (response.NumFrames < expected)
            throw new InvalidOperationException($"Expected {expected} response frames. Read {response.NumFrames}");
    }

    private CanStackFrame ScarabSendReceive(int expected, int id, int timeout)
    {
        var response = SendReceiveMID(new CanFrame
        {
            Timeout = timeout,
            ID = id,
            DLC = 0
        });

        if (response.NumFrames < expected)
            throw new InvalidOperationException($"Expected {expected} response frames. Read {response.NumFrames}");

        return response;
    }

    #endregion

    #endregion
} // Blackhawk
