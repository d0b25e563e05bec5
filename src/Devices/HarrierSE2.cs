/*
 * Drives a HarrierSE2 board through the same interface as HarrierSE and adds address and firmware
 * queries, an echo test, a connection probe and CAN FD frames built by CanStackFactory. Each
 * command builds a frame whose first byte is a HarrierSE2Command code and calls the timeout
 * overload of SendReceive, mostly with 300 ms. That overload copies the retry settings and Address
 * into port options. The options overload serialises exchanges through usingResource and copies
 * the request into a MaxTxProtocolSize buffer so large CAN frames fit. It then adapts the frame to
 * and from the port format and checks that reply index 1 echoes the request's first byte. Callers
 * then require an exact reply length, 2 bytes for most commands.
 */
using GALMEZA.Comm.IP5;
using GALMEZA.Comm.IP5.Models;
using GALMEZA.Driver.Interface;
using GALMEZA.Hardware.Helpers;
using GALMEZA.Hardware.Interfaces;
using System.Text;

namespace GALMEZA.Hardware.Devices
{
    public class HarrierSE2 : CanStackBase, IHarrierSE
    {
        /// <summary>
        /// Codes without a value count up from the one before: SetDefaults 0x41, ReadInputPort
        /// 0x42, SetLINResponseAsSlave 0x51, PwmSetDutyCycle 0x61, PwmOff 0x62, IsConnected 0xFF.
        /// These match the HarrierSE codes for the commands both boards share.
        /// </summary>
        public enum HarrierSE2Command : byte
        {
            GetFwInfo = 0x03,
            GetAddress = 0x08,

            SetRelay = 0x40,
            SetDefaults,
            ReadInputPort,

            ConfigureLIN = 0x50,
            SetLINResponseAsSlave,

            PwmSetFrequency = 0x60,
            PwmSetDutyCycle,
            PwmOff,

            Echo = 0xFE,
            IsConnected,
        }

        /// <summary>
        /// Upper bound on the Echo payload length.
        /// </summary>
        public const int GeneralMaxIoSize = 5120;
        // Full CAN FD payload = 16 DLC x 16 msgs x 40 bytes (39 payload bytes + addr byte) = 10240
        // 1.25% margin to allow for greater tolerance in entries.
        // Note: maximum byte allocation (16*16*40 = 10240) does not translate into allowed payload, since the harrier address represents 1 byte of the GALMEZA message.
        public const int MaxRxProtocolSize = 10368;
        // This message should only be sent to CAN RX multiframe channel, to configure CAN RX protocol.
        // So, we pass this big chunk of data just to reuse the GALMEZAPort and get the bytes back.
        // The CAN stack interprets this input.
        public const int MaxTxProtocolSize = 10368;

        /// <summary>
        /// Same spin flag as in HarrierSE: 1 while an exchange holds the port, 0 otherwise.
        /// </summary>
        public volatile int usingResource;

        /// <summary>
        /// Retry settings differ from HarrierSE: 5 retries and no retransmission of board messages,
        /// both copied into the port options on every send.
        /// </summary>
        internal HarrierSE2()
        {
            _address = AquariusAddresses.HarrierSE2Address;
            BaseAddress = AquariusAddresses.HarrierSE2Address;
            ACKTimeout = 1000;
            MaxRetries = 5;
            RetransmitBoardMssg = false;
        }

        public void SetGALMEZAPort(GALMEZAPort galmezaPort)
        {
            galmeZaPort = galmezaPort;
        }

        public override bool IsBoardConnected(byte address)
        {
            HarrierSE2Command cmd = HarrierSE2Command.IsConnected;
            byte[] tx = new byte[8];
            byte txCount = 0;
            tx[txCount++] = (byte)cmd;

            byte[] rx;
            // The command goes to the probed address only for this probe; no answer, or a reply of
            // another length, reads as absent.
            Monitor.Enter(addressLock);
            var curAddress = Address;
            Address = address;
            try
            {
                // Port errors and echo mismatches throw inside SendReceive and land in the catch,
                // so they also read as absent; the probe waits 300 ms.
                if (SendReceive(tx, txCount, out rx, 300) != 2)
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                Address = curAddress;
                Monitor.Exit(addressLock);
            }
            return true;
        }

        public string GetFirmwareInfo()
        {
            HarrierSE2Command cmd = HarrierSE2Command.GetFwInfo;
            byte[] tx = new byte[8];
            byte txCount = 0;
            tx[txCount++] = (byte)cmd;

            byte[] rx;
            // The reply must be exactly 19 bytes. It holds the echo at index 1, major and minor at
            // 2 and 3, then 11 ASCII bytes at 4 to 14 and 4 at 15 to 18, since range ends are
            // exclusive.
            if (SendReceive(tx, txCount, out rx, 300) != 19)
            {
                throw new InvalidOperationException("Firmware info response is not valid");
            }

            int major = rx[2];
            var minor = rx[3];
            var date = System.Text.Encoding.ASCII.GetString(rx[4..15]);
            var author = System.Text.Encoding.ASCII.GetString(rx[15..19]);
            var str = new StringBuilder();
            // AppendLine ends every line with a newline, so the result is four lines with a
            // trailing newline.
            str.AppendLine("Fw Info: ");
            str.AppendLine($"Rev {major}.{minor}");
            str.AppendLine($"Date: {date}");
            str.AppendLine($"Producer: {author}");
            return str.ToString();
        }

        public int GetAddress()
        {
            HarrierSE2Command cmd = HarrierSE2Command.GetAddress;
            byte[] tx = new byte[8];
            byte txCount = 0;
            tx[txCount++] = (byte)cmd;

            byte[] rx;
            // The reply must be exactly 3 bytes, with the address at index 2.
            if (SendReceive(tx, txCount, out rx, 300) != 3)
            {
                throw new InvalidOperationException("Rx count is different than expected for address read.");
            }

            return rx[2];
        }

        public void SetPWMDutyCycle(int channel, int dutyCycle)
        {
            HarrierSE2Command cmd = HarrierSE2Command.PwmSetDutyCycle;
            if (dutyCycle > 100 || dutyCycle < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(dutyCycle), dutyCycle, "Duty cycle must be between 0% and 100%.");
            }
            if (channel > 2)   // For channels greater than 2, the Harrier SE 2C is required.
            {
                throw new InvalidOperationException($"Harrier SE 2 PWM channel '{channel}' is not valid.");
            }

            byte[] tx = new byte[16];
            int txCount = 0;
            tx[txCount++] = (byte)cmd;
            tx[txCount++] = (byte)channel;
            // Unlike HarrierSE, the duty cycle goes out as a single byte, which the 0 to 100 check
            // keeps in range.
            tx[txCount++] = (byte)dutyCycle;

            byte[] rx;
            if (SendReceive(tx, txCount, out rx, 300) != 2)
            {
                throw new InvalidOperationException("Rx count is different than expected for PWM duty cycle set");
            }
        }

        public void SetPWMFrequency(int frequency)
        {
            HarrierSE2Command cmd = HarrierSE2Command.PwmSetFrequency;
            if (frequency > 65535 || frequency < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(frequency), frequency, "Frequency must be between 1Hz and 65,535Hz.");
            }
            byte[] tx = new byte[16];
            int txCount = 0;
            tx[txCount++] = (byte)cmd;
            // Big-endian 16-bit frequency; e.g. 50000 = 0xC350 gives C3 50.
            tx[txCount++] = (byte)(frequency >> 8);
            tx[txCount++] = (byte)(frequency);

            byte[] rx;
            if (SendReceive(tx, txCount, out rx, 300) != 2)
            {
                throw new InvalidOperationException("Rx count is different than expected for PWM frequency set");
            }
        }

        public void SetPWMOff(int channel)
        {
            HarrierSE2Command cmd = HarrierSE2Command.PwmOff;
            byte[] tx = new byte[8];
            int txCount = 0;
            tx[txCount++] = (byte)cmd;
            // The channel is sent as one byte after the command.
            tx[txCount++] = (byte)channel;

            byte[] rx;
            if (SendReceive(tx, txCount, out rx, 300) != 2)
            {
                throw new InvalidOperationException("Rx count is different than expected for PWM off setting");
            }
        }

        /// <summary>
        /// The relay command goes to the given address for this one frame; Address is restored afterwards.
        /// </summary>
        public void SetRelay(int idx, bool state, int address)
        {
            HarrierSE2Command cmd = HarrierSE2Command.SetRelay;
            byte[] tx = new byte[8];
            int txCount = 0;
            tx[txCount++] = (byte)cmd;
            tx[txCount++] = (byte)idx;
            tx[txCount++] = state ? (byte)1 : (byte)0; ;

            byte[] rx;
            // The lock is taken only after the frame is built and is released together with the
            // address restore in finally.
            Monitor.Enter(addressLock);
            var curAddress = Address;
            Address = address;
            try
            {
                // Uses a 5000 ms timeout rather than the usual 300 ms; failures propagate
                // unwrapped.
                if (SendReceive(tx, txCount, out rx, 5000) != 2)
                {
                    throw new InvalidOperationException("Rx count is different than expected for relay state setting");
                }
            }
            finally
            {
                Address = curAddress;
                Monitor.Exit(addressLock);
            }
        }

        // LIN configured as Serial Limited for single wire communication between master and slaves.
        public void ConfigureLIN(int baudrate)
        {
            byte[] tx = new byte[32];
            int txCount = 0;
            tx[txCount++] = (byte)HarrierSE2Command.ConfigureLIN;
            // Four big-endian bytes as in HarrierSE; e.g. 9600 = 0x00002580 gives 00 00 25 80.
            tx[txCount++] = (byte)(baudrate >> 24);
            tx[txCount++] = (byte)(baudrate >> 16);
            tx[txCount++] = (byte)(baudrate >> 8);
            tx[txCount++] = (byte)(baudrate);
            byte[] rx;
            if(SendReceive(tx, txCount, out rx, 300) != 2)
            {
                throw new InvalidOperationException("Rx count is different than expected for LIN configuration command");
            }
        }

        public void LINResponseSlave(byte id, byte[] response, int responseLength)
        {
            byte[] tx = new byte[64];
            int txCount = 0;
            tx[txCount++] = (byte)HarrierSE2Command.SetLINResponseAsSlave;
            tx[txCount++] = id;
            tx[txCount++] = (byte)responseLength;
            // The length byte keeps responseLength while at most response.Length bytes are copied;
            // the count sent is 3 plus the copied bytes.
            int copyCount = responseLength > response.Length ? response.Length : responseLength;
            Array.Copy(response, 0, tx, txCount, copyCount);
            byte[] rx;
            if (SendReceive(tx, txCount + copyCount, out rx, 300) != 2)
            {
                throw new InvalidOperationException("Rx count is different than expected for LIN response slave command");
            }
        }

        /// <summary>
        /// Read input ports
        /// </summary>
        /// <returns>Bit flags. LSB is index 0, and so on.</returns>
        /// <exception cref="Exception"></exception>
        public byte ReadInputPort()
        {
            HarrierSE2Command cmd = HarrierSE2Command.ReadInputPort;
            byte[] tx = new byte[8];
            int txCount = 0;
            tx[txCount++] = (byte)cmd;

            byte[] rx;
            if (SendReceive(tx, txCount, out rx, 300) != 3) // 'ReadInputPort' is different than expected 3 bytes (echo command + 1 data input)
            {
                throw new InvalidOperationException("Rx count is different than expected for input port read");
            }
            return rx[2];
        }

        public bool ReadInput(int index)
        {
            var port = ReadInputPort();
            // Bit test on the port byte; e.g. port 0x0A and index 1 give 0x0A & 0x02 = 2, so true.
            return (port & (1 << index)) > 0;
        }

        public void SetDefaults()
        {
            HarrierSE2Command cmd = HarrierSE2Command.SetDefaults;
            byte[] tx = new byte[8];
            int txCount = 0;
            tx[txCount++] = (byte)cmd;

            byte[] rx;
            if (SendReceive(tx, txCount, out rx, 300) != 2)  // Rx count is different than expected (echo command + ack)
            {
                throw new InvalidOperationException("Rx count is different than expected for set defaults command");
            }
        }

        public void Echo(byte[] input)
        {
            // default for an array is null, so only a missing buffer is rejected; an empty array
            // goes out as a 1-byte frame and needs a 2-byte reply.
            if(input == default)
            {
                throw new InvalidOperationException("Echo buffer is empty.");
            }
            if(input.Length > GeneralMaxIoSize)
            {
                throw new InvalidOperationException("Buffer length cannot be greater than 4096");
            }
            HarrierSE2Command cmd = HarrierSE2Command.Echo;
            // The payload follows the command byte at offset 1, so txCount becomes 1 +
            // input.Length; the buffer keeps spare bytes beyond that.
            byte[] tx = new byte[8 + input.Length];
            int txCount = 0;
            tx[txCount++] = (byte)cmd;
            Array.Copy(input, 0, tx, 1, input.Length);
            txCount += input.Length;

            byte[] rx;
            // Subtracting the 2 header bytes leaves the echoed payload length; e.g. a 3-byte input
            // needs a 5-byte reply, which gives 3.
            var rxCount = SendReceive(tx, txCount, out rx, 300) - 2;
            if (input.Length != rxCount )
            {
                throw new InvalidOperationException($"Tx count is different than expected for echo command. Expected: {input.Length}, Actual: {rxCount}");
            }
            // The payload starts after the two header bytes and must match the input byte for
            // byte.
            var output = rx[2..(2 + input.Length)];
            if(!input.SequenceEqual(output))
            {
                throw new InvalidOperationException("Echo content does not match the input.");
            }
        }

        /// <summary>
        /// Options are rebuilt on each call, so the Address in effect at call time is the
        /// destination.
        /// </summary>
        protected override int SendReceive(byte[] txMssg, int txCount, out byte[] rxMssg, int timeout = 300)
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

        /// <summary>
        /// Lock-protected port write routine. Adapts the IP5 frame to M3 RX/TX format and vice-versa.
        /// </summary>
        /// <param name="tx"></param>
        /// <param name="txCount"></param>
        /// <param name="rx"></param>
        /// <returns></returns>
        /// <exception cref="InvalidOperationException"></exception>
        protected override int SendReceive(byte[] tx, int txCount, out byte[] rx, GALMEZAPortOptions options)
        {
            if (galmeZaPort == null)
            {
                throw new InvalidOperationException("galmeZa port not initialized");
            }

            // Spins until usingResource can go from 0 to 1, so exchanges run one at a time; the
            // finally block resets it even on error.
            while (Interlocked.CompareExchange(ref usingResource, 1, 0) == 1) { }

            try
            {
                var txCopy = new byte[MaxTxProtocolSize];   // This copy is required because the input 'tx' buffer is not large enough to hold the CAN FD frame. And this is just
                                                            //  the master side. The slave has a bigger buffer. Master side buffer is defined as 'MaxTxProtocolSize'.
                                                            // Note: bad implementation of the RS485 hamming encoding logic takes much longer than the undesirable byte copy.
                Array.Copy(tx, txCopy, tx.Length);
                MessageAssembler.FixGALMEZAFormatForTX(ref txCopy, ref txCount, MaxTxProtocolSize);
                rx = Array.Empty<byte>();
                var rxCount = galmeZaPort.SendReceive(ref txCopy, txCount, ref rx, options, MaxRxProtocolSize);
                // The reply is adapted back and then checked against the caller's own tx[0], not
                // the formatted copy, so the echo is compared with the command byte as written.
                MessageAssembler.FixGALMEZAFormatForRX(ref rx, ref rxCount, MaxRxProtocolSize);

                // check that rx[1] matches tx[0]
                ValidateCommandEcho(tx, rx, rxCount);
                return rxCount;
            }
            finally
            {
                Interlocked.Exchange(ref usingResource, 0);
            }
        }

        /// <summary>
        /// Runs on every exchange: fewer than 2 reply bytes, or an index 1 byte that differs from
        /// the request's first byte, throws with both command names in the message.
        /// </summary>
        private static void ValidateCommandEcho(byte[] tx, byte[] rx, int rxCount)
        {
            if(rxCount < 2)
            {
                throw new InvalidOperationException("Rx message cannot be lower that two.");
            }

            HarrierSE2Command txCmd = (HarrierSE2Command)tx[0];
            HarrierSE2Command rxCmd = (HarrierSE2Command)rx[1];
            if (rxCmd != txCmd)
            {
                throw new InvalidOperationException($"Cmd echo failed: {Enum.Format(typeof(HarrierSE2Command), rxCmd, "G")}. Expected: {Enum.Format(typeof(HarrierSE2Command), txCmd, "G")}");
            }
        }

        public void SendCANFDFrame(int canChannel, Hardware.Protocols.CanFrame outFrame)
        {
            try
            {
                // CanStackFactory returns the frame buffer and the count to send. The reply
                // timeout is the frame's Timeout plus 50 ms, e.g. 1000 becomes 1050, and the reply
                // is discarded after the echo check.
                var (commonBuffer, msgCount) = CanStackFactory.TxSendCANFDFrame(canChannel, outFrame);
                SendReceive(commonBuffer, msgCount, out var rx, outFrame.Timeout + 50);
            }
            catch (Exception ex)
            {
                throw new Exception($"Error in Send CAN FD Frame. " + ex.Message, ex);
            }
        }

        public void SendPeriodicCANFDFrame(int canChannel, Hardware.Protocols.CanFrame outFrame)
        {
            try
            {
                // Same flow as SendCANFDFrame, with the periodic frame builder.
                var (commonBuffer, msgCount) = CanStackFactory.TxSendPeriodicCANFDFrame(canChannel, outFrame);
                SendReceive(commonBuffer, msgCount, out var rx, outFrame.Timeout + 50);
            }
            catch (Exception ex)
            {
                throw new Exception($"Error in Send Periodic CAN FD Frame. " + ex.Message, ex);
            }
        }

        public void SetBSP(int index, bool state, int address)
        {
            throw new NotImplementedException("BSP is not implemented in HarrierSE2");
        }

        public override void SetCANMultiframeCustomDLC(byte canChannel, int newDLC)
        {
        }
    }
}
