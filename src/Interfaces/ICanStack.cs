namespace GALMEZA.Hardware.Interfaces
{
    /// <summary>
    /// Interface for the Can Stack.
    /// </summary>
    public interface ICanStack
    {
        /// <summary>
        /// Removes all slots blocked previously due to the CAN ACK process.
        /// </summary>
        void CANDeleteAllSlots();

        /// <summary>
        /// Deletes a CAN stack slot.
        /// </summary>
        bool CANDeleteSlot(byte canChannel, int slot);

        /// <summary>
        /// Configures the CAN interface.
        /// </summary>
        void ConfigureCAN(int canChannel, Protocols.CanStackConfig config);

        /// <summary>
        /// Does a locked CAN datagram transaction.
        /// </summary>
        void CreateLockMessage(byte canChannel, Protocols.CanFrame outFrame, Protocols.CanFrame inFrame, int mask);

        /// <summary>
        /// Enables the filter to be applied against a diagnostic ID.
        /// </summary>
        void FlagDiagnosticID(int canChannel, int txId);

        /// <summary>
        /// Gets the current Slot frame status.
        /// </summary>
        Protocols.SlotStatus GetSlotStatus(int canChannel, int slot);

        /// <summary>
        /// Reads the can slot, returns the data as string without mask.
        /// </summary>
        Protocols.CanStackFrame ReadSlot(int canChannel, int slot, int canStackVersion);

        /// <summary>
        /// Receives the CAN frame from the slot 0, using the filter.
        /// </summary>
        Protocols.CanStackFrame ReceiveCANFrame(int canChannel, Protocols.DataFilter myFilter, int timeout, int canStackVersion);

        /// <summary>
        /// Receives the CAN frame from the slot defined.
        /// </summary>
        bool ReceiveCANFrameAsync(int canChannel, int slot, int timeout, Protocols.DataFilter myFilter);

        /// <summary>
        /// Sends the CAN frame, in datagram mode.
        /// </summary>
        void SendCANFrame(int canChannel, Protocols.CanFrame outFrame);

        /// <summary>
        /// Sends a periodic CAN frame.
        /// </summary>
        void SendPeriodicCANFrame(int canChannel, Protocols.CanFrame outFrame);
        /// <summary>
        /// Sends a periodic counter CAN frame, with the same parameters as Labwindows.
        /// </summary>
        void SendPeriodicCounter(int canChannel, Protocols.CanFrame outFrame, int min, int max, int pos, int inc);

        /// <summary>
        /// Sends, in datagram mode, the CAN frame contents, and reads back the response.
        /// </summary>
        Protocols.CanStackFrame SendReceiveCANFrame(int canChannel, Protocols.CanFrame outFrame, Protocols.DataFilter myFilter, int canStackVersion);

        /// <summary>
        /// Sends, in datagram mode, a list of CAN stack frames, and reads back the first response.
        /// </summary>
        Protocols.CanStackFrame SendReceiveCANMultiframe(byte canChannel, Protocols.CanStackFrame outFrames, Protocols.DataFilter myFilter, int canStackVersion, int? separationTime = null);

        /// <summary>
        /// Sends, in datagram mode, a list of CAN stack frames, applying the stack frame rules parameters.
        /// </summary>
        Protocols.CanStackFrame SendReceiveCANMultiframePayload(byte canChannel, Protocols.CanOperationProperties options, byte[] payload, Protocols.DataFilter myFilter, int canStackVersion);

        /// <summary>
        /// Sets the DLC to be appended in the masked frame, useful for TP Multiframes.
        /// </summary>
        void SetCANMultiframeCustomDLC(byte canChannel, int newDLC);

        /// <summary>
        /// Sets the CAN Stack in test mode with the contents.
        /// </summary>
        void SetTestMode(byte canChannel, int mssgNum, Protocols.CanFrame[] outFrames);

        /// <summary>
        /// Writes the CAN message in the stack slot.
        /// </summary>
        void SlotWriteMemory(byte canChannel, Protocols.CanFrame outFrame);

        /// <summary>
        /// Finish the CAN Strack test mode.
        /// </summary>
        bool StopTestMode(byte canChannel);
    }
}
