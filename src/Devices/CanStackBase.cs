/*
 * Provides the CAN operations of the ICanStack interface to Aquarius boards. Every method follows
 * one pattern: a CanStackFactory Tx method builds the request buffer and its length, the board's
 * SendReceive sends it and waits for the reply, and the reply is either ignored, checked a byte at
 * a time, or handed to CanStackFactory.GetCanStackFrame. The class keeps no state of its own, so
 * locking and addressing are left to the SendReceive in use. Any failure is rethrown as an
 * Exception with a context message, and the original exception is kept as the inner exception.
 */
using System;
using GALMEZA.Comm.IP5;
using GALMEZA.Comm.IP5.Models;
using GALMEZA.Hardware.Helpers;
using GALMEZA.Hardware.Interfaces;
using GALMEZA.Hardware.Protocols;
using Serilog;

namespace GALMEZA.Hardware.Devices;

/// <summary>
/// Abstract, so a concrete board class must derive from it, and it inherits all of these operations
/// along with the SendReceive behaviour of its AquariusBoard lineage.
/// </summary>
public abstract class CanStackBase : AquariusBoard, ICanStack
{
    #region Constructors

    /// <summary>
    /// Adds no setup beyond the base constructor, so address, retries and timeouts come from the
    /// base or derived classes.
    /// </summary>
    protected CanStackBase() : base() { } // CanStackBase

    #endregion

    #region ICanStack Methods

    /// <summary>
    /// Deletes all slots.
    /// </summary>
    public void CANDeleteAllSlots()
    {
        try
        {
            (byte[] txBuffer, int txCount) = CanStackFactory.TxCANDeleteAllSlots();
            // The reply is discarded, so this method succeeds whenever SendReceive returns without
            // throwing, whatever the board answered.
            SendReceive(txBuffer, txCount, out _, 300);
        }
        catch (Exception ex)
        {
            throw new Exception("Error deleting all CAN slots. " + ex.Message, ex);
        }
    } // CANDeleteAllSlots

    /// <summary>
    /// Deletes single slot.
    /// </summary>
    public bool CANDeleteSlot(byte canChannel, int slot)
    {
        try
        {
            (byte[] txBuffer, int txCount) = CanStackFactory.TxCANDeleteSlot(canChannel, slot);
            var counter = SendReceive(txBuffer, txCount, out var rxData, 300);
            // At least three bytes are needed before index 2 can be read. Any nonzero value there
            // counts as success, so a reply of three bytes ending in 1 gives true, while a
            // two-byte reply gives false without throwing.
            if (counter >= 3)
            {
                return (rxData[2] > 0);
            }
            return false;
        }
        catch (Exception ex)
        {
            throw new Exception($"Error deleting CAN slot {slot}. {ex.Message}", ex);
        }
    } // CANDeleteSlot

    /// <summary> 
    /// Configure CAN channel with the specified timeout, CAN baudrate, CAN ID AND flow control. 
    /// </summary> 
    public void ConfigureCAN(int canChannel, CanStackConfig config)
    {
        try
        {
            (byte[] txBuffer, int txCount) = CanStackFactory.TxConfigureCAN(canChannel, config);
            // The wait is the CAN timeout being configured plus 50 ms, so a Timeout of 1000 gives
            // 1050 ms.
            _ = SendReceive(txBuffer, txCount, out _, config.Timeout + 50);
        }
        catch (Exception ex)
        {
            throw new Exception("Error configuring CAN. " + ex.Message, ex);
        }
    } // ConfigureCAN

    public void CreateLockMessage(byte canChannel, CanFrame outFrame, CanFrame inFrame, int mask)
    {
        try
        {
            (byte[] txBuffer, int txCount) = CanStackFactory.TxCreateLockMessage(canChannel, outFrame, inFrame, mask);
            // The wait follows the outgoing frame's own Timeout plus 100 ms, so outFrame must not
            // be null.
            SendReceive(txBuffer, txCount, out _, outFrame.Timeout + 100);
        }
        catch (Exception ex)
        {
            throw new Exception("Error creating lock CAN message. " + ex.Message, ex);
        }
    } // CreateLockMessage

    public void FlagDiagnosticID(int canChannel, int txId)
    {
        try
        {
            (byte[] txBuffer, int txCount) = CanStackFactory.TxFlagDiagnosticID(canChannel, txId);
            SendReceive(txBuffer, txCount, out _, 200);
        }
        catch (Exception ex)
        {
            throw new Exception("Error creating lock CAN message. " + ex.Message, ex);
        }
    } // FlagDiagnosticID

    public SlotStatus GetSlotStatus(int canChannel, int slot)
    {
        try
        {
            (byte[] txBuffer, int txCount) = CanStackFactory.TxGetSlotStatus(canChannel, slot);

            // Index 3 is read below, so four bytes are required. A shorter reply is treated as
            // Invalid rather than raising an error.
            var counter = SendReceive(txBuffer, txCount, out var rxData, 300);

            /* rxData[2] -> Status is active and contains valid data. */
            /* rxData[3] -> Status is empty and contains invalid data. */
            if (counter >= 4)
            {
                // A zero at index 2 means Invalid, whatever index 3 holds.
                if (rxData[2] == 0) return SlotStatus.Invalid;

                // Only the value 1 at index 3 means Valid. Any other value means Empty, so [_, _,
                // 1, 1] gives Valid and [_, _, 1, 0] gives Empty.
                return (rxData[3] == 1) ? SlotStatus.Valid : SlotStatus.Empty;
            }
            return SlotStatus.Invalid;
        }
        catch (Exception ex)
        {
            throw new Exception("Error creating lock CAN message. " + ex.Message, ex);
        }
    } // GetSlotStatus

    public CanStackFrame ReadSlot(int canChannel, int slot, int canStackVersion)
    {
        try
        {
            (byte[] txBuffer, int txCount) = CanStackFactory.TxReadSlot(canChannel, slot);
            var rxCount = SendReceive(txBuffer, txCount, out var rxData, 300);
            // The reply and its byte count are not checked here. GetCanStackFrame parses them
            // using the caller's stack version.
            return CanStackFactory.GetCanStackFrame(rxData, rxCount, canStackVersion);
        }
        catch (Exception ex)
        {
            throw new Exception("Error creating lock CAN message. " + ex.Message, ex);
        }
    } // ReadSlot

    public CanStackFrame ReceiveCANFrame(int canChannel, DataFilter myFilter, int timeout, int canStackVersion)
    {
        try
        {
            (byte[] txBuffer, int txCount) = CanStackFactory.TxReceiveCANFrame(canChannel, myFilter, timeout);
            // The same timeout is sent to the board and used for the local wait, which adds 100 ms
            // so the board's own wait can end first.
            var rxCount = SendReceive(txBuffer, txCount, out var rxData, timeout + 100);
            return CanStackFactory.GetCanStackFrame(rxData, rxCount, canStackVersion);
        }
        catch (Exception ex)
        {
            throw new Exception("Error in Receive CAN Frame. " + ex.Message, ex);
        }
    } // ReceiveCANFrame

    public bool ReceiveCANFrameAsync(int canChannel, int slot, int timeout, DataFilter myFilter)
    {
        try
        {
            (byte[] txBuffer, int txCount) = CanStackFactory.TxReceiveCANFrameAsync(canChannel, slot, timeout, myFilter);
            var rxCount = SendReceive(txBuffer, txCount, out var rxData, timeout + 100);
            // A reply shorter than two bytes gives false instead of an index error.
            if (rxCount < 2)
                return false;

            // Only the value 11 in the second byte counts as acceptance. Every other value returns
            // false.
            if (rxData[1] != 11)
                return false;

            return true;
        }
        catch (Exception ex)
        {
            throw new Exception("Error in Receive CAN Frame. " + ex.Message, ex);
        }
    } // ReceiveCANFrameAsync

    public void SendCANFrame(int canChannel, CanFrame outFrame)
    {
        try
        {
            (byte[] txBuffer, int txCount) = CanStackFactory.TxSendCANFrame(canChannel, outFrame);
            // The reply is ignored, and the wait is the frame's Timeout plus 50 ms.
            _ = SendReceive(txBuffer, txCount, out _, outFrame.Timeout + 50);
        }
        catch (Exception ex)
        {
            throw new Exception("Error in Send CAN Frame. " + ex.Message, ex);
        }
    } // SendCANFrame

    /// <summary>
    /// Uses Blackhawk's internal periodic message generators to send periodic messages.
    /// </summary>
    public void SendPeriodicCANFrame(int canChannel, CanFrame outFrame)
    {
        try
        {
            (byte[] txBuffer, int txCount) = CanStackFactory.TxSendPeriodicCANFrame(canChannel, outFrame);
            // Same send-and-ignore pattern as SendCANFrame, with the same 50 ms margin.
            _ = SendReceive(txBuffer, txCount, out _, outFrame.Timeout + 50);
        }
        catch (Exception ex)
        {
            throw new Exception("Error in Send Periodic CAN Frame. " + ex.Message, ex);
        }
    } // SendPeriodicCANFrame

    /// <summary>
    /// Uses Blackhawk's internal periodic message generators to send periodic messages.
    /// </summary>
    public void SendPeriodicCounter(int canChannel, CanFrame outFrame, int min, int max, int pos, int inc)
    {
        try
        {
            (byte[] txBuffer, int txCount) = CanStackFactory.TxSendPeriodicCounter(canChannel, outFrame, min, max, pos, inc);
            // min, max, pos and inc go only to the factory encoding. None of them is checked here.
            _ = SendReceive(txBuffer, txCount, out _, outFrame.Timeout + 50);
        }
        catch (Exception ex)
        {
            throw new Exception("Error in Send Periodic Counter CAN Frame. " + ex.Message, ex);
        }
    } // SendPeriodicCounter

    public CanStackFrame SendReceiveCANFrame(int canChannel, CanFrame outFrame, DataFilter myFilter, int canStackVersion)
    {
        try
        {
            (byte[] txBuffer, int txCount) = CanStackFactory.TxSendReceiveCANFrame(canChannel, outFrame, myFilter);
            var rxCount = SendReceive(txBuffer, txCount, out var rxData, outFrame.Timeout + 100);
            return CanStackFactory.GetCanStackFrame(rxData, rxCount, canStackVersion);
        }
        catch (Exception ex)
        {
            throw new Exception($"Error in Send Receive CAN Frame. {ex.Message}", ex);
        }
    } // SendReceiveCANFrame

    public CanStackFrame SendReceiveCANMultiframe(byte canChannel, CanStackFrame outFrames, DataFilter myFilter, int canStackVersion, int? separationTime = null)
    {
        try
        {
            (byte[] txBuffer, int txCount) = CanStackFactory.TxSendReceiveCANMultiframe(canChannel, outFrames, myFilter);

            // The frames after the first are each delayed by the separation time. For example, 4
            // frames at 20 ms give 3 × 20 = 60 ms, while a null separation time or a single frame
            // gives 0.
            var delay = separationTime == null ? 0 : (outFrames.NumFrames - 1) * separationTime.Value;
            if (delay > 0)
                Log.Debug("[CanStack.SendReceiveCANMultiframe] Expecting Tx delay of {Time} ms.", delay);

            // The wait is the first frame's Timeout plus the transmit delay plus 150 ms, so 500 +
            // 60 + 150 = 710 ms. Frames[0] must exist.
            var rxCount = SendReceive(txBuffer, txCount, out var rxData, outFrames.Frames[0].Timeout + delay + 150);
            return CanStackFactory.GetCanStackFrame(rxData, rxCount, canStackVersion);
        }
        catch (Exception ex)
        {
            throw new Exception("Error in Send Receive CAN MultiFrame. " + ex.Message, ex);
        }
    } // SendReceiveCANMultiframe

    /// <summary>
    /// Makes use of Blackhawk's Multiframe engine to Tx and Rx CAN Frames.
    /// </summary>
    public CanStackFrame SendReceiveCANMultiframePayload(byte canChannel, CanOperationProperties options, byte[] payload, DataFilter myFilter, int canStackVersion)
    {
        try
        {
            Log.Debug("NOTE: This MF function does not consider TX delay due to separation time.");
            (byte[] txBuffer, int txCount) = CanStackFactory.TxSendReceiveCANMultiframePayload(canChannel, options, payload, myFilter);
            // No separation delay is added here, only options.Timeout plus 150 ms, so a long
            // payload sent with a large separation time gets no extra wait.
            var rxCount = SendReceive(txBuffer, txCount, out var rxData, options.Timeout + 150);
            return CanStackFactory.GetCanStackFrame(rxData, rxCount, canStackVersion);
        }
        catch (Exception ex)
        {
            throw new Exception("Error in Send Receive CAN MultiFrame Payload. " + ex.Message, ex);
        }
    } // SendReceiveCANMultiframePayload

    /// <summary>
    /// This method is used for testing purposes. 
    /// </summary>
    public void SetTestMode(byte canChannel, int mssgNum, CanFrame[] outFrames)
    {
        try
        {
            (byte[] txBuffer, int txCount) = CanStackFactory.TxSetTestMode(canChannel, mssgNum, outFrames);
            // The caller's frames and message number are passed through unchanged. Only a
            // transport failure is reported.
            _ = SendReceive(txBuffer, txCount, out _, 300);
        }
        catch (Exception ex)
        {
            throw new Exception("Error in Set Test Mode. " + ex.Message, ex);
        }
    } // SetTestMode

    public void SlotWriteMemory(byte canChannel, CanFrame outFrame)
    {
        try
        {
            (byte[] txBuffer, int txCount) = CanStackFactory.TxSlotWriteMemory(canChannel, outFrame);
            _ = SendReceive(txBuffer, txCount, out _, 300);
        }
        catch (Exception ex)
        {
            throw new Exception("Error in Slot Write Memory. " + ex.Message, ex);
        }
    } // SlotWriteMemory

    public bool StopTestMode(byte canChannel)
    {
        try
        {
            (byte[] txBuffer, int txCount) = CanStackFactory.TxStopTestMode(canChannel);
            // Exactly three bytes are required here, unlike the three-or-more check in
            // CANDeleteSlot. A longer reply therefore returns false even when its index 2 is
            // nonzero.
            if (SendReceive(txBuffer, txCount, out var rxData, 300) == 3)
                return rxData[2] > 0;
            return false;
        }
        catch (Exception ex)
        {
            throw new Exception("Error in Stop Test Mode. " + ex.Message, ex);
        }
    } // StopTestMode

    /// <summary>
    /// This method can solve a particular case where Code Flash server has hardcoded the DLC of
    /// CAN Multiframe.
    /// </summary>
    public virtual void SetCANMultiframeCustomDLC(byte canChannel, int newDLC)
    {
        try
        {
            (byte[] txBuffer, int txCount) = CanStackFactory.TxSetCANMultiframeCustomDLC(canChannel, newDLC);
            // The new DLC is only encoded by the factory. No range check is made before sending.
            _ = SendReceive(txBuffer, txCount, out _, 300);
        }
        catch (Exception ex)
        {
            throw new Exception("Error in Set CAN Multiframe Custom DLC. " + ex.Message, ex);
        }
    } // SetCANMultiframeCustomDLC

    #endregion
} // CanStackBase
