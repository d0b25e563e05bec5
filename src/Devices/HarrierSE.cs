/*
 * Builds single-command frames for a HarrierSE board (relay, defaults, input read, LIN setup and
 * slave response, PWM frequency, duty cycle and off) and exchanges them over a shared GALMEZAPort.
 * Each command method writes the command code and then its big-endian parameters into a small byte
 * array. It then calls the timeout overload of SendReceive, which copies ACKTimeout, MaxRetries,
 * Address and RetransmitBoardMssg into port options and hands off to the options overload. That
 * overload spins on usingResource so only one exchange runs at a time, adapts the frame to the
 * port format and back, and returns the reply byte count. Methods that target another board swap
 * Address under addressLock and restore it afterwards.
 */
using GALMEZA.Comm.IP5;
using GALMEZA.Comm.IP5.Models;
using GALMEZA.Driver.Interface;
using GALMEZA.Hardware.Interfaces;

namespace GALMEZA.Hardware.Devices
{
    public class HarrierSE : CanStackBase, IHarrierSE
    {
        /// <summary>
        /// 0 while no exchange is running and 1 while one is; Interlocked flips it in SendReceive,
        /// and volatile makes the spinning loop reread it.
        /// </summary>
        private volatile int usingResource;
        /// <summary>
        /// Starts at the fixed HarrierSE address and sets the retry policy that every send copies
        /// into its port options: 1000 ms acknowledge timeout, 4 retries, retransmission on.
        /// </summary>
        internal HarrierSE()
        {
            BaseAddress = AquariusAddresses.HarrierSEAddress;
            _address = AquariusAddresses.HarrierSEAddress;
            ACKTimeout = 1000;
            MaxRetries = 4;
            RetransmitBoardMssg = true;
        }
        public void SetGALMEZAPort(GALMEZAPort galmezaPort)
        {
            // Every later exchange uses this port; calling it again switches later commands to the
            // new port.
            galmeZaPort = galmezaPort;
        }
        /// <summary>
        /// Options are rebuilt on each call, so the frame goes to whatever Address holds at that
        /// moment, including one swapped in under addressLock; the default reply timeout is 500 ms.
        /// </summary>
        protected override int SendReceive(byte[] txMssg, int txCount, out byte[] rxMssg, int timeout = 500)
        {
            GALMEZAPortOptions options = new GALMEZAPortOptions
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
            // SetGALMEZAPort must be called before any command; without it every command fails here.
            if (galmeZaPort == null)
            {
                throw new InvalidOperationException("galmeZa port not initialized.");
            }
            // CompareExchange sets usingResource to 1 only if it was 0, so a second caller keeps
            // looping until the first caller's finally resets it.
            while (Interlocked.CompareExchange(ref usingResource, 1, 0) == 1) { }
            try
            {
                // The frame and count are passed by ref so the assembler can adjust both before
                // sending; the reply is adapted the same way, and its adjusted count is what
                // callers get.
                MessageAssembler.FixGALMEZAFormatForTX(ref txMssg, ref txCount);
                rxMssg = Array.Empty<byte>();
                int rxCount = galmeZaPort.SendReceive(ref txMssg, txCount, ref rxMssg, options);
                MessageAssembler.FixGALMEZAFormatForRX(ref rxMssg, ref rxCount);
                return rxCount;
            }
            finally
            {
                // Reset in finally so an exception from the port or the assembler does not leave
                // later callers spinning forever.
                Interlocked.Exchange(ref usingResource, 0);
            }
        }

        /// <summary>
        /// The code is the first byte of each request frame, and ReadInputPort and the PWM commands
        /// expect it echoed at reply index 1.
        /// </summary>
        public enum HarrierSECommands : byte
        {
            SetRelay = 0x40,
            SetDefault = 0x41,
            ReadInputs = 0x42,
            LinConfigure = 0x50,
            LinResponseSlave = 0x51,
            PwmSetFrequency = 0x60,
            PwmSetDutyCycle = 0x61,
            PwmOff = 0x62,
        }

        public void SetDefaults()
        {
            byte[] tx = new byte[8];
            byte txCount = 0;
            try
            {
                // The frame is only the command byte (txCount 1); the reply content is ignored and
                // only an exception from the exchange signals failure.
                tx[txCount++] = (byte)HarrierSECommands.SetDefault;
                byte[] rx;
                SendReceive(tx, txCount, out rx);
                return;
            }
            catch (Exception ex)
            {
                // The original exception is kept as InnerException and its message is prefixed
                // with a method tag, the pattern the other command methods also use.
                throw new Exception($"[SetDefault] ex: " + ex.Message, ex);
            }
        }
        /// <summary>
        /// This overload always targets address 0.
        /// </summary>
        public void SetRelay(byte index, bool state) => SetRelay(index, state, 0);

        public void SetRelay(int index, bool state, int address)
        {
            // addressLock serialises the temporary Address swap so two callers aimed at different
            // boards cannot send with each other's address.
            Monitor.Enter(addressLock);
            var curAddress = Address;
            try
            {
                byte[] tx = new byte[16];
                int txCount = 0;
                tx[txCount++] = (byte)HarrierSECommands.SetRelay;
                // Frame layout is command, relay index truncated to one byte, then 1 for on or 0
                // for off.
                tx[txCount++] = (byte)index;
                tx[txCount++] = state ? (byte)1 : (byte)0;
                Address = address;
                byte[] rx;
                SendReceive(tx, txCount, out rx);
                return;
            }
            catch (Exception ex)
            {
                throw new Exception($"[SetRelay] ex: " + ex.Message, ex);
            }
            finally
            {
                // Restored even on failure, so later commands go back to the previous address.
                Address = curAddress;
                Monitor.Exit(addressLock);
            }
        }

        // LIN configured as Serial Limited for single wire communication between master and slaves.
        public void ConfigureLIN(int baudrate)
        {
            try
            {
                byte[] tx = new byte[32];
                int txCount = 0;
                tx[txCount++] = (byte)HarrierSECommands.LinConfigure;
                // The baud rate goes out as four big-endian bytes; e.g. 19200 = 0x00004B00 gives
                // 00 00 4B 00.
                tx[txCount++] = (byte)(baudrate >> 24);
                tx[txCount++] = (byte)(baudrate >> 16);
                tx[txCount++] = (byte)(baudrate >> 8);
                tx[txCount++] = (byte)(baudrate);
                byte[] rx;
                SendReceive(tx, txCount, out rx);
                return;
            }
            catch (Exception ex)
            {
                throw new Exception($"[ConfigureLIN] ex: " + ex.Message, ex);
            }
        }

        public void LINResponseSlave(byte id, byte[] response, int responseLength)
        {
            try
            {
                byte[] tx = new byte[64];
                int txCount = 0;
                tx[txCount++] = (byte)HarrierSECommands.LinResponseSlave;
                tx[txCount++] = id;
                // The length byte carries responseLength as given, but only min(responseLength,
                // response.Length) bytes are copied; e.g. length 8 with a 5-byte array sends
                // length 8 and 5 data bytes, an 8-byte frame.
                tx[txCount++] = (byte)responseLength;
                int copyCount = responseLength > response.Length ? response.Length : responseLength;
                // The 64-byte buffer leaves 61 bytes after the three header bytes; a longer copy
                // makes Array.Copy throw, which reaches the caller wrapped.
                Array.Copy(response, 0, tx, txCount, copyCount);
                byte[] rx;
                SendReceive(tx, txCount + copyCount, out rx);
                return;
            }
            catch (Exception ex)
            {
                throw new Exception($"[LINResponseSlave] ex: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Read input ports
        /// </summary>
        /// <returns>Bit flags. LSB is index 0, and so on.</returns>
        /// <exception cref="Exception"></exception>
        public byte ReadInputPort()
        {
            try
            {
                byte[] tx = new byte[8];
                byte txCount = 0;
                tx[txCount++] = (byte)HarrierSECommands.ReadInputs;
                byte[] rx;
                var rxCount = SendReceive(tx, txCount, out rx);
                // A valid reply has at least 3 bytes: index 1 must echo ReadInputs and index 2
                // holds the input bits.
                if (rxCount >= 3)
                {
                    if (rx[1] != (byte)HarrierSECommands.ReadInputs)
                    {
                        throw new InvalidOperationException($"Command echo failed.");
                    }
                    return rx[2];
                }
                throw new InvalidOperationException("No data received.");
            }
            catch (Exception ex)
            {
                throw new Exception($"[ReadInputsPort HSE] ex: " + ex.Message, ex);
            }
        }

        public bool ReadInput(int index)
        {
            try
            {
                var port = ReadInputPort();
                // Tests one bit of the port byte; e.g. port 0x05 and index 2 give 0x05 & 0x04 = 4,
                // so true.
                return (port & (1 << index)) > 0;
            }
            catch (Exception ex)
            {
                throw new Exception($"[ReadInput HSE] ex: " + ex.Message, ex);
            }
        }

        public void SetPWMDutyCycle(int channel, int dutyCycle)
        {
            try
            {
                // The range check sits inside the try, so the ArgumentOutOfRangeException reaches
                // callers as the inner exception of the wrapper.
                if (dutyCycle > 100 || dutyCycle < 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(dutyCycle), dutyCycle, "Duty cycle must be between 0% and 100%.");
                }
                byte[] tx = new byte[16];
                int txCount = 0;
                tx[txCount++] = (byte)HarrierSECommands.PwmSetDutyCycle;
                tx[txCount++] = (byte)channel;
                // The duty cycle goes out as two big-endian bytes; e.g. 75 gives 00 4B.
                tx[txCount++] = (byte)(dutyCycle >> 8);
                tx[txCount++] = (byte)dutyCycle;
                byte[] rx;
                var rxCount = SendReceive(tx, txCount, out rx);
                // An empty reply is accepted; otherwise index 1 must echo the command, and a
                // mismatch puts the echoed code's name in the message.
                if (rxCount > 0 && rx[1] != (byte)HarrierSECommands.PwmSetDutyCycle)
                {
                    throw new InvalidOperationException($"Cmd echo failed: {Enum.Format(typeof(HarrierSECommands), (HarrierSECommands)rx[1], "G")}.");
                }
                return;
            }
            catch (Exception ex)
            {
                throw new Exception($"[SetPWMDutyCycle] ex: " + ex.Message + ".", ex);
            }
        }

        public void SetPWMFrequency(int frequency)
        {
            try
            {
                if (frequency > 65535 || frequency < 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(frequency), frequency, "Frequency must be between 0Hz and 65,535Hz.");
                }
                byte[] tx = new byte[16];
                int txCount = 0;
                tx[txCount++] = (byte)HarrierSECommands.PwmSetFrequency;
                // Two big-endian bytes, hence the 65535 limit; e.g. 1000 Hz = 0x03E8 gives 03 E8.
                tx[txCount++] = (byte)(frequency >> 8);
                tx[txCount++] = (byte)frequency;
                byte[] rx;
                var rxCount = SendReceive(tx, txCount, out rx);
                if (rxCount > 0 && rx[1] != (byte)HarrierSECommands.PwmSetFrequency)
                {
                    throw new InvalidOperationException($"Cmd echo failed: {Enum.Format(typeof(HarrierSECommands), (HarrierSECommands)rx[1], "G")}.");
                }
                return;
            }
            catch (Exception ex)
            {
                throw new Exception($"[SetPWMFrequency] ex: " + ex.Message + ".", ex);
            }
        }

        public void SetPWMOff(int channel)
        {
            byte[] tx = new byte[8];
            int txCount = 0;
            // The frame is built before the try, so only failures of the exchange itself get
            // wrapped.
            tx[txCount++] = (byte)HarrierSECommands.PwmOff;
            try
            {

                byte[] rx;
                var rxCount = SendReceive(tx, txCount, out rx);
                if (rxCount > 0 && rx[1] != (byte)HarrierSECommands.PwmOff)
                {
                    throw new InvalidOperationException($"Cmd echo failed: {Enum.Format(typeof(HarrierSECommands), (HarrierSECommands)rx[1], "G")}.");
                }
                return;
            }
            catch (Exception ex)
            {
                throw new Exception($"[SetPWMOff] ex: " + ex.Message + ".", ex);
            }
        }

        /// <summary>
        /// This overload targets address 0.
        /// </summary>
        public void SetBSP(int index, bool state) => SetBSP(index, state, 0);
        public void SetBSP(int index, bool state, int address)
        {
            Monitor.Enter(addressLock);
            var curAddress = Address;
            try
            {
                Address = address;
                // Only index 0 with state false does anything. It calls SetPWMOff(0), which goes
                // to the swapped-in address while the lock is still held; every other combination
                // throws NotImplementedException, wrapped like other failures.
                if (index == 0)
                {
                    if (state)
                    {
                        throw new NotImplementedException("Use SetPWM instead.");
                    }
                    else
                    {
                        SetPWMOff(0);
                    }
                }
                else
                {
                    throw new NotImplementedException();
                }
                return;
            }
            catch (Exception ex)
            {
                throw new Exception($"[SetBSP] ex: " + ex.Message + ".", ex);
            }
            finally
            {
                Address = curAddress;
                Monitor.Exit(addressLock);
            }
        }

        public void SendCANFDFrame(int canChannel, Hardware.Protocols.CanFrame outFrame)
        {
            throw new NotImplementedException("Send CAN FD is not implemented in HarrierSE");
        }

        public void SendPeriodicCANFDFrame(int canChannel, Hardware.Protocols.CanFrame outFrame)
        {
            throw new NotImplementedException("Send Periodic CAN FD is not implemented in HarrierSE");
        }
    }
}
