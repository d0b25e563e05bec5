using System;
using System.Text;
using System.Threading;
using GALMEZA.Comm.IP5;
using GALMEZA.Comm.IP5.Models;
using static GALMEZA.Utilities.Utilities.Conversions.NumbersFormat;
using static GALMEZA.Utilities.Utilities.Byte.ByteUtilities;

namespace GALMEZA.Hardware.Devices
{
    /// <summary>
    ///     Falcon class for accessing a FalconV3 board through an galmeZa port object.
    /// </summary>
    public class Falcon : AquariusBoard
    {
        /// <summary>
        ///     Represents the Falcon FW commands.
        /// </summary>
        public enum FalconCmd : byte
        {
            SET_RLY = 0x80,
            SET_SINK_OUT = 0x81,
            SET_SOURCE_OUT = 0x82,
            FW_INFO = 0x84,
            GET_INPUT_PORT = 0x85,
            GET_INPUT = 0x86,
            ALL_RLY_OFF = 0x87,
            ALL_SINK_OFF = 0x88,
            ALL_SOURCE_OFF = 0x89,
            ALL_OFF = 0x90,
            CREATE_TOGGLER = 0x91,
            DESTROY_TOGGLER = 0x92
        }

        /// <summary>
        /// Prevents reusing resource.
        /// </summary>
        private volatile int usingResource;

        /// <summary>
        ///     Creates a Falcon board with its default settings.
        /// </summary>
        internal Falcon()
        {
            // Kept as the default target. The overloads without an address send to address 0
            // instead.
            BaseAddress = AquariusAddresses.FalconAddress; // 7 bit with 8th bit always on (1)
            _address = BaseAddress;
            ACKTimeout = 1000;
            MaxRetries = 4;
            RetransmitBoardMssg = true;
        }

        /// <summary>
        ///     SendReceive dedicated for Falcon communications.
        /// </summary>
        /// <param name="txMssg">Data to be transmitted.</param>
        /// <param name="txCount">Number of bytes to send.</param>
        /// <param name="rxMssg">Received data.</param>
        /// <param name="timeout">Timeout to wait for RX message in ms.</param>
        /// <returns></returns>
        protected override int SendReceive(byte[] txMssg, int txCount, out byte[]? rxMssg, int timeout = 300)
        {
            // Falcons are addressed - default address 48 (0x30) or BaseAddress.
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

            // The options are rebuilt on every call from the current Address, so a temporary
            // Address swap by a caller takes effect here.
            return SendReceive(txMssg, txCount, out rxMssg, options);
        }

        /// <summary>
        ///     SendReceive dedicated for Falcon communications.
        /// </summary>
        /// <param name="txMssg">Data to be transmitted.</param>
        /// <param name="txCount">Number of bytes to send.</param>
        /// <param name="rxMssg">Received data.</param>
        /// <param name="options">Port options for the transfer.</param>
        /// <returns></returns>
        protected override int SendReceive(byte[] txMssg, int txCount, out byte[]? rxMssg, GALMEZAPortOptions options)
        {
            // Check port object.
            if (galmeZaPort == null)
            {
                throw new InvalidOperationException("galmeZa port not initialized.");
            }

            // A busy spin with no sleep. The flag belongs to this instance, so it orders calls on
            // this object only.
            while (Interlocked.CompareExchange(ref usingResource, 1, 0) == 1)
            {
            }

            try
            {
                return galmeZaPort.SendReceive(ref txMssg, txCount, out rxMssg, options: options);
            }
            finally
            {
                // Released in finally so that a failed exchange does not leave the flag set and
                // block every later call.
                Interlocked.Exchange(ref usingResource, 0);
            }
        }

        /// <summary>
        ///     Reads the firmware version.
        /// </summary>
        /// <returns>Firmware version.</returns>
        public string ReadVersion()
        {
            // Command
            byte[] txData = { 0xF1, (byte)FalconCmd.FW_INFO };
            // In every Falcon frame here the first byte's low nibble equals the number of bytes
            // after it; for example, 0xF1 is followed by one command byte.
            try
            {
                // Send & receive
                var rxCount = SendReceive(txData, 2, out var rxData);

                // Check RX data
                if (rxData == null)
                {
                    throw new InvalidOperationException("Could not receive data.");
                }

                // Check rx count
                if (rxCount == 0)
                {
                    throw new InvalidOperationException("Data is empty.");
                }

                // Parse string to received version.
                var rxString = Encoding.UTF8.GetString(rxData, 1, rxCount - 1);
                // Reply byte 0 is skipped. A one-byte reply decodes to an empty string and throws.
                if (string.IsNullOrEmpty(rxString))
                {
                    throw new InvalidOperationException("Could not parse received data to string.");
                }

                // Return received data.
                return rxString;
            }
            catch (Exception exc)
            {
                // Also wraps this method's own errors, so a short reply reads "[ReadVersion] ex:
                // Data is empty.".
                throw new InvalidOperationException("[ReadVersion] ex: " + exc.Message, exc);
            }
        }

        /// <summary>
        ///     Sets a single relay state to open or closed.
        /// </summary>
        /// <param name="index">Index of the relay to operate.</param>
        /// <param name="state">Relay state.</param>
        /// <param name="exclusive">Inform that this is an exclusive opertion in the specified switch.</param>
        public void SetRelayState(int index, bool state, bool exclusive)
        {
            // Sends to address 0, not to Address or BaseAddress.
            SetRelayState(index, state, exclusive, 0);
        }

        /// <summary>
        ///     Sets a single relay state to open or closed.
        /// </summary>
        /// <param name="index">Index of the relay to operate.</param>
        /// <param name="state">Relay state.</param>
        /// <param name="exclusive">Inform that this is an exclusive opertion in the specified switch.</param>
        public void SetRelayState(int index, bool state, bool exclusive, int address)
        {
            // exclusive flag points out if other relays are affected.
            var op = exclusive ? (byte)0x01 : (byte)0x02;
            // state 01 is ON, 00 is OFF.
            var st = (byte)(state ? 0x01 : 0x00);
            // command
            if (index is < 0 or > 12)
            {
                throw new ArgumentOutOfRangeException(nameof(index), index, "Index must be between 0 and 12.");
            }

            // The frame holds the relay index, state 1 or 0, and mode 1 for exclusive or 2
            // otherwise.
            byte[] txData = { 0xF4, (byte)FalconCmd.SET_RLY, (byte)index, st, op };
            // Address is swapped only for this exchange and restored in finally, even when the
            // send fails.
            Monitor.Enter(addressLock);
            var origAddress = Address;
            try
            {
                // Set unique address.
                Address = address;
                // Send & receive
                SendReceive(txData, 5, out _);
            }
            catch (Exception exc)
            {
                // The index check comes before the try block, so ArgumentOutOfRangeException
                // reaches the caller unwrapped.
                throw new InvalidOperationException("[SetRelayState] ex: " + exc.Message, exc);
            }
            finally
            {
                // Restore base address.
                Address = origAddress;
                Monitor.Exit(addressLock);
            }
        }

        /// <summary>
        ///     Sets a single SINK output state.
        /// </summary>
        /// <param name="index">Index of the relay to operate.</param>
        /// <param name="state">Relay state.</param>
        /// <param name="exclusive">Inform that this is an exclusive opertion in the specified switch.</param>
        public void SetSinkOutput(int index, bool state, bool exclusive)
        {
            // Sends to address 0.
            SetSinkOutput(index, state, exclusive, 0);
        }

        /// <summary>
        ///     Sets a single SINK output state.
        /// </summary>
        /// <param name="index">Index of the relay to operate.</param>
        /// <param name="state">Relay state.</param>
        /// <param name="exclusive">Inform that this is an exclusive opertion in the specified switch.</param>
        public void SetSinkOutput(int index, bool state, bool exclusive, int address)
        {
            // exclusive flag points out if other relays are affected.
            var op = exclusive ? (byte)0x01 : (byte)0x02;
            // state 01 is ON, 00 is OFF.
            var st = (byte)(state ? 0x01 : 0x00);
            // command
            if (index is < 0 or > 31)
            {
                // Sink outputs are 0 to 31. The frame layout matches SetRelayState.
                throw new ArgumentOutOfRangeException(nameof(index), index, "Index must be between 0 and 31.");
            }

            byte[] txData = { 0xF4, (byte)FalconCmd.SET_SINK_OUT, (byte)index, st, op };
            Monitor.Enter(addressLock);
            var origAddress = Address;
            try
            {
                // Set unique address.
                Address = address;
                // Send & receive
                SendReceive(txData, 5, out _);
            }
            catch (Exception exc)
            {
                throw new InvalidOperationException("[SetSinkOutput] ex: " + exc.Message, exc);
            }
            finally
            {
                // Restore base address.
                Address = origAddress;
                Monitor.Exit(addressLock);
            }
        }

        /// <summary>
        ///     Sets a single SOURCE output state.
        /// </summary>
        /// <param name="index">Index of the relay to operate.</param>
        /// <param name="state">Relay state.</param>
        /// <param name="exclusive">Inform that this is an exclusive opertion in the specified switch.</param>
        public void SetSourceOutput(int index, bool state, bool exclusive)
        {
            // Sends to address 0.
            SetSourceOutput(index, state, exclusive, 0);
        }

        /// <summary>
        ///     Sets a single SOURCE output state.
        /// </summary>
        /// <param name="index">Index of the relay to operate.</param>
        /// <param name="state">Relay state.</param>
        /// <param name="exclusive">Inform that this is an exclusive opertion in the specified switch.</param>
        public void SetSourceOutput(int index, bool state, bool exclusive, int address)
        {
            // exclusive flag points out if other relays are affected.
            var op = exclusive ? (byte)0x01 : (byte)0x02;
            // state 01 is ON, 00 is OFF.
            var st = (byte)(state ? 0x01 : 0x00);
            // command
            if (index is < 0 or > 7)
            {
                // Source outputs are 0 to 7.
                throw new ArgumentOutOfRangeException(nameof(index), index, "Index must be between 0 and 7.");
            }

            byte[] txData = { 0xF4, (byte)FalconCmd.SET_SOURCE_OUT, (byte)index, st, op };
            Monitor.Enter(addressLock);
            var origAddress = Address;
            try
            {
                // Set unique address.
                Address = address;
                // Send & receive
                SendReceive(txData, 5, out _);
            }
            catch (Exception exc)
            {
                throw new InvalidOperationException("[SetSourceOutput] ex: " + exc.Message, exc);
            }
            finally
            {
                // Restore base address.
                Address = origAddress;
                Monitor.Exit(addressLock);
            }
        }

        /// <summary>
        ///     Opens all the relays.
        /// </summary>
        public void OpenAllRelays()
        {
            // Command
            byte[] txData = { 0xF1, (byte)FalconCmd.ALL_RLY_OFF };
            // One frame for every relay, unlike SetAllRelaysOff, which sends thirteen.
            try
            {
                // Send & receive
                SendReceive(txData, 2, out _);
            }
            catch (Exception exc)
            {
                throw new InvalidOperationException("[SetAllRelaysOff] ex: " + exc.Message, exc);
            }
        }

        /// <summary>
        ///     Turn all SINK to OFF.
        /// </summary>
        public void SetAllSinkOutOff()
        {
            // Command
            byte[] txData = { 0xF1, (byte)FalconCmd.ALL_SINK_OFF };
            try
            {
                // Send & receive
                SendReceive(txData, 2, out _);
            }
            catch (Exception exc)
            {
                throw new InvalidOperationException("[SetAllSinkOutOff] ex: " + exc.Message, exc);
            }
        }

        /// <summary>
        ///     Turn all SOURCE to OFF.
        /// </summary>
        public void SetAllSourceOutOff()
        {
            // Command
            byte[] txData = { 0xF1, (byte)FalconCmd.ALL_SOURCE_OFF };
            try
            {
                // Send & receive
                SendReceive(txData, 2, out _);
            }
            catch (Exception exc)
            {
                throw new InvalidOperationException("[SetAllSourceOutOff] ex: " + exc.Message, exc);
            }
        }

        /// <summary>
        ///     Sets a all the relays states to open. This function yields mutiple
        ///     messages for each relay.
        /// </summary>
        public void SetAllRelaysOff()
        {
            try
            {
                // Relays 0 to 12 inclusive each get a frame at address 0. The first failure stops
                // the loop, and its message is wrapped twice.
                for (var i = 0; i <= 12; i++)
                {
                    SetRelayState(i, state: false, exclusive: false);
                }
            }
            catch (Exception exc)
            {
                throw new InvalidOperationException("[SetAllRelaysOff] ex: " + exc.Message, exc);
            }
        }

        /// <summary>
        ///     Turn all outputs off.
        /// </summary>
        public void SetAllOff()
        {
            // One frame switches off every output type.
            byte[] txData = { 0xF1, (byte)FalconCmd.ALL_OFF };
            try
            {
                // Send & receive
                SendReceive(txData, 2, out _);
            }
            catch (Exception exc)
            {
                throw new InvalidOperationException("[SetAllOff] ex: " + exc.Message, exc);
            }
        }

        /// <summary>
        ///     Gets the state of a specific input.
        /// </summary>
        /// <param name="index">Input to read.</param>
        /// <returns>True if the input is High, false if it's low.</returns>
        public bool GetInputState(int index)
        {
            // Check index boudaries.
            if (index is < 0 or > 7)
            {
                throw new ArgumentOutOfRangeException(nameof(index), index, "Index must be between 0 and 7.");
            }

            // Command
            byte[] txData = { 0xF2, (byte)FalconCmd.GET_INPUT, (byte)index };
            try
            {
                // Send & receive
                var rxCount = SendReceive(txData, 3, out var rxData);
                // Check RX data
                if (rxData == null)
                {
                    throw new InvalidOperationException("Could not receive data.");
                }

                // The reply must be exactly three bytes: byte 1 echoes the command and byte 2
                // holds the value.
                if (rxCount != 3)
                {
                    throw new InvalidOperationException("GetInputState incorrect payload size.");
                }

                if (rxData[1] != (byte)FalconCmd.GET_INPUT)
                {
                    throw new InvalidOperationException("Incorrect message received.");
                }

                // Any nonzero value counts as high.
                return rxData[2] != 0;
            }
            catch (Exception exc)
            {
                throw new InvalidOperationException("[GetInputState] ex: " + exc.Message, exc);
            }
        }

        /// <summary>
        ///     Gets all input statuses.
        /// </summary>
        /// <returns>Bit mask byte with input statuses. 1 is HIGH and 0 is LOW.</returns>
        public byte GetInputPort()
        {
            // Command
            byte[] txData = { 0xF1, (byte)FalconCmd.GET_INPUT_PORT };
            try
            {
                // Send & receive
                var rxCount = SendReceive(txData, 2, out var rxData);
                // Check RX data
                if (rxData == null)
                {
                    throw new InvalidOperationException("Could not receive data.");
                }

                // Same three-byte reply rule. Byte 2 is the mask of the eight inputs.
                if (rxCount != 3)
                {
                    throw new InvalidOperationException("GetInputPort incorrect payload size.");
                }

                if (rxData[1] != (byte)FalconCmd.GET_INPUT_PORT)
                {
                    throw new InvalidOperationException("Incorrect message recieved.");
                }

                // Return received data.
                return rxData[2];
            }
            catch (Exception exc)
            {
                throw new InvalidOperationException("[GetInputPort] ex: " + exc.Message, exc);
            }
        }

        /// <summary>
        ///     Creates an output toggler.
        /// </summary>
        /// <param name="slot">Slot to be used.</param>
        /// <param name="period">Toggle period.</param>
        /// <param name="index">Output to toggle.</param>
        /// <param name="ioType">IO type of the index to toggle.</param>
        public void CreateOutputToggler(int slot, int period, int index, CommonModels.Enums.IOType ioType)
        {
            // Validation runs inside the try block, so invalid arguments reach the caller as
            // InvalidOperationException.
            try
            {
                // Check slot boundaries
                if (slot is < 0 or > 52)
                {
                    throw new ArgumentOutOfRangeException(nameof(slot), "Slot must be between 0-52");
                }

                // Check index boudaries.
                switch (ioType)
                {
                    // Only relay, sink and source pass. Any other type throws before the byte
                    // mapping.
                    case CommonModels.Enums.IOType.Relay:
                        break;
                    case CommonModels.Enums.IOType.Sink:
                        break;
                    case CommonModels.Enums.IOType.Source:
                        break;
                    default:
                        throw new ArgumentException($"IO Type {ioType} not available for output toggler", nameof(ioType));
                }

                // 0 for Source.
                // 1 for Sink.
                // 2 for Relay.
                var ioTypeByte = ioType switch
                {
                    CommonModels.Enums.IOType.Relay => (byte)0x02,
                    CommonModels.Enums.IOType.Sink => (byte)0x01,
                    CommonModels.Enums.IOType.Source => (byte)0x00,
                    _ => throw new ArgumentOutOfRangeException(nameof(ioType), ioType, null)
                };
                // Check index
                if (ioType == CommonModels.Enums.IOType.Source)
                {
                    // These ranges match SetSourceOutput, SetSinkOutput and SetRelayState.
                    if (index is < 0 or > 7)
                        throw new ArgumentOutOfRangeException(nameof(index), index,
                            "Index must be between 0 and 7 for Source Type.");
                }

                if (ioType == CommonModels.Enums.IOType.Sink)
                {
                    if (index is < 0 or > 31)
                        throw new ArgumentOutOfRangeException(nameof(index), index,
                            "Index must be between 0 and 31 for Sink Type.");
                }

                if (ioType == CommonModels.Enums.IOType.Relay)
                {
                    if (index is < 0 or > 12)
                        throw new ArgumentOutOfRangeException(nameof(index), index,
                            "Index must be between 0 and 12 for Relay Type.");
                }

                // Command
                byte[] txData = new byte[16];
                byte txSize = 0;
                // 12 bytes in all: header 0xFB, command, slot, type, then index and period as four
                // bytes each, most significant first. For example, period 1000 goes out as 00 00
                // 03 E8.
                txData[txSize++] = 0xFB;
                txData[txSize++] = (byte)FalconCmd.CREATE_TOGGLER;
                txData[txSize++] = (byte)slot;
                txData[txSize++] = ioTypeByte;
                // The index is sent as 32 bits even though it never exceeds 31.
                txData[txSize++] = (byte)((index >> 24) & 0xFF);
                txData[txSize++] = (byte)((index >> 16) & 0xFF);
                txData[txSize++] = (byte)((index >> 8) & 0xFF);
                txData[txSize++] = (byte)((index >> 0) & 0xFF);
                txData[txSize++] = (byte)((period >> 24) & 0xFF);
                txData[txSize++] = (byte)((period >> 16) & 0xFF);
                txData[txSize++] = (byte)((period >> 8) & 0xFF);
                txData[txSize++] = (byte)((period >> 0) & 0xFF);

                SendReceive(txData, txSize, out var rxData);

                // Check RX data
                if (rxData == null)
                {
                    throw new InvalidOperationException("Could not receive data.");
                }

                // Byte 1 of the reply must echo CREATE_TOGGLER.
                if (rxData[1] != (byte)FalconCmd.CREATE_TOGGLER)
                {
                    throw new InvalidOperationException("Incorrect message recieved.");
                }
            }
            catch (Exception exc)
            {
                throw new InvalidOperationException("[CreateOutputToggler] ex: " + exc.Message);
            }
        }

        /// <summary>
        ///     Destroy an output toggler.
        /// </summary>
        /// <param name="slot">Slot index.</param>
        public void DestroyOutputToggler(int slot)
        {
            // Same slot range and wrapping rules as CreateOutputToggler. The frame is 0xF2,
            // command, slot.
            try
            {
                // Check slot boundaries
                if (slot is < 0 or > 52)
                {
                    throw new ArgumentOutOfRangeException(nameof(slot), "Slot must be between 0-52");
                }

                // Command
                byte[] txData = new byte[8];
                byte txSize = 0;
                txData[txSize++] = 0xF2;
                txData[txSize++] = (byte)FalconCmd.DESTROY_TOGGLER;
                txData[txSize++] = (byte)slot;

                SendReceive(txData, txSize, out var rxData);

                // Check RX data
                if (rxData == null)
                {
                    throw new InvalidOperationException("Could not receive data.");
                }

                if (rxData[1] != (byte)FalconCmd.DESTROY_TOGGLER)
                {
                    throw new InvalidOperationException("Incorrect message recieved.");
                }
            }
            catch (Exception exc)
            {
                throw new InvalidOperationException("[DestroyOutputToggler] ex: " + exc.Message);
            }
        }
    }
}
