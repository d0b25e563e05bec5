using System;
using System.Threading;
using GALMEZA.Comm.Uart;

namespace GALMEZA.Hardware.Devices
{
    /// <summary>
    /// Drives the light tower over a UART at 115200 baud with a carriage return line ending. Every
    /// frame goes through SendPayload.
    /// </summary>
    public class EscorpionNaranja : Device
    {
        private readonly Uart _uart;

        public override CommonModels.HardwareDeviceType DeviceType =>
            CommonModels.HardwareDeviceType.PATLITE_TURRET;

        /// <summary>
        /// Creates no UART. The name records whether the tower is disabled or failed, and
        /// IsConnected stays false.
        /// </summary>
        public EscorpionNaranja(bool error, string errMsg)
        {
            if (error == false)
            {
                Name = "Escorpión Naranja disabled";
            }
            else
            {
                Name = "Escorpión Naranja error: " + errMsg;
            }

            IsConnected = false;
        }

        public EscorpionNaranja(string comm)
        {
            // Save the uart port object which is used for all communications.
            Name = "Escorpión Naranja";

            // Create uart object with configuration.
            _uart = new Uart(comm: comm, baudRate: 115200, newLine: "\r");
            IsConnected = false;
        }

        /// <summary>
        ///     Sets receive timeout.
        /// </summary>
        /// <param name="timeout">Receive timeout in ms.</param>
        public void SetRXTimeout(int timeout) =>
            _uart.ReadTimeout = timeout;

        /// <summary>
        ///     Opens the UART connection to the Turret.
        /// </summary>
        public void Connect()
        {
            // Verify the uart connection is closed.
            if (_uart.IsOpen)
            {
                // An already open port is closed first, so Connect always reopens it.
                _uart.Close();
            }

            // Open uart port.
            _uart.Open(false);
            // Set only after Open returns. An exception from Open leaves the flag unchanged.
            IsConnected = true;
        }

        /// <summary>
        ///     Closes the UART connection to the Turret.
        /// </summary>
        public void Disconnect()
        {
            // A closed port returns at once and IsConnected is left as it is.
            if (!_uart.IsOpen)
            {
                return;
            }

            _uart.Close();
            IsConnected = false;
        }

        /// <summary>
        ///     Sets turret colors.
        /// </summary>
        /// <param name="color">Colors to set.</param>
        public void CancelAllAndSetColor(TurretColor color, TurretMode mode, int timeout = 100)
        {
            // Sends two separate frames, each with its own retries. The cancel goes first so
            // earlier colors do not remain lit.
            CancelAll(timeout);
            SetColor(color, mode, timeout);
        }

        /// <summary>
        ///     Sets turret colors.
        /// </summary>
        /// <param name="color">Colors to set.</param>
        /// <param name="mode">Mode to set.</param>
        /// <param name="timeout">Read timeout.</param>
        public void SetColor(TurretColor color, TurretMode mode, int timeout = 100)
        {
            // The frame is '@', '?', '?', a state byte, then the initial and actual stage bytes,
            // closed by '!'.
            byte[] payload =
            [
                0x40, // @
                0x3F, // ?
                0x3F, // ?
                0x00, // Desired state
                0x30, // Initial stage of color
                0x30, // Actual stage of color
                0x21  // !
            ];

            // Build payload
            if (mode == TurretMode.On || mode == TurretMode.Flashing)
            {
                // Flashing also sends the On command. Flashing is expressed only through the stage
                // bytes below.
                payload[3] = (byte)PatliteCommand.On;
            }
            else
            {
                payload[3] = (byte)PatliteCommand.Off;
            }

            // Color
            if ((color & TurretColor.Red) == TurretColor.Red)
            {
                // Flashing ORs a bit into byte 4 and resets byte 5 to 0x30; steady clears byte 4
                // to 0x00 and ORs into byte 5. For example, red plus green steady gives byte 4 =
                // 0x00 and byte 5 = 0x35. Red plus green flashing gives byte 4 = 0x3A and byte 5 =
                // 0x30.
                if (mode == TurretMode.Flashing)
                {
                    payload[4] |= 0x2; // 1st LED bit on 2nd (initial) stage of color
                    payload[5] = (byte)PatliteCommand.CancelAll; // 1st LED bit OFF on 1st (actual) stage of color
                }
                else
                {
                    payload[4] = 0x00; // 1st LED bit OFF on 2nd (initial) stage of color
                    payload[5] |= 0x1; // 1st LED bit on 1st (actual) stage of color
                }
            }

            // Green uses 0x8 in byte 4 and 0x4 in byte 5, so the bit order does not follow the
            // order of these checks.
            if ((color & TurretColor.Green) == TurretColor.Green)
            {
                if (mode == TurretMode.Flashing)
                {
                    payload[4] |= 0x8; // 2nd LED bit on 2nd (initial) stage of color
                    payload[5] = (byte)PatliteCommand.CancelAll; // 2nd LED bit OFF on 1st (actual) stage of color
                }
                else
                {
                    payload[4] = 0x00; // 2nd LED bit OFF on 2nd (initial) stage of color
                    payload[5] |= 0x4; // 2nd LED bit on 1st (actual) stage of color
                }
            }

            // Yellow uses 0x4 in byte 4 and 0x2 in byte 5.
            if ((color & TurretColor.Yellow) == TurretColor.Yellow)
            {
                if (mode == TurretMode.Flashing)
                {
                    payload[4] |= 0x4; // 3rd LED bit on 2nd (initial) stage of color
                    payload[5] = (byte)PatliteCommand.CancelAll; // 3rd LED bit OFF on 1st (actual) stage of color
                }
                else
                {
                    payload[4] = 0x00; // 3rd LED bit OFF on 2nd (initial) stage of color
                    payload[5] |= 0x2; // 3rd LED bit on 1st (actual) stage of color
                }
            }

            // By default one reply byte is expected, with three attempts.
            SendPayload(payload: payload, timeout: timeout);
        }

        /// <summary>
        ///     Cancels all current LED colors.
        /// </summary>
        /// <param name="timeout">Poll timeout.</param>
        public void CancelAll(int timeout = 100)
        {
            byte[] payload =
            [
                0x40, // @
                0x3F, // ?
                0x3F, // ?
                0x30, // Desired state
                0x30, // Initial stage of color
                0x30, // Actual stage of color
                0x21  // !
            ];

            SendPayload(payload: payload, timeout: timeout);
        }

        /// <summary>
        ///     Sets the Turret RGB strip color.
        /// </summary>
        /// <param name="red">Red value.</param>
        /// <param name="grn">Green value.</param>
        /// <param name="blu">Blue value.</param>
        /// <param name="mode">Update mode.</param>
        public void SetRGBStrip(byte red, byte grn, byte blu, RGBColorMode mode)
        {
            // These six bytes have no '@' or '!' framing and are sent as they are. The call uses
            // SendPayload's default 250 ms timeout.
            const byte cmd1 = 0x02;
            const byte cmd2 = 0x02;

            byte[] payload =
            [
                cmd1, // 0x02 Set command
                cmd2, // 0x02 Set RGB command
                (byte)mode, // 1st parameter: mode
                red, grn, blu // Last 3 paramters are the color
            ];

            SendPayload(payload: payload);
        }

        /// <summary>
        ///     Sends a payload and read a response if a RX size is specified.
        /// </summary>
        /// <param name="payload">Payload to send.</param>
        /// <param name="timeout">Timeout waiting for response.</param>
        /// <param name="rxSize">Receive size.</param>
        /// <param name="rxRetries">Retries.</param>
        /// <returns>Response.</returns>
        /// <exception cref="InvalidOperationException"></exception>
        private byte[] SendPayload(byte[] payload, int timeout = 250, byte rxSize = 1, byte rxRetries = 3)
        {
            if (_uart == null)
            {
                throw new InvalidOperationException("null uart port");
            }

            if (_uart.IsOpen == false)
            {
                throw new InvalidOperationException("Comm port is not open");
            }

            // Counts the attempts left. Every exception uses one. With rxRetries 0 nothing is sent
            // and the method throws at once.
            byte errorCounter = rxRetries;
            byte[] rxData = new byte[rxSize];

            while (errorCounter > 0)
            {
                try
                {
                    // Set on every attempt, overriding any value given through SetRXTimeout.
                    _uart.ReadTimeout = timeout;
                    _uart.SendReceiveByteArray(dataToTransmit: payload, byteFormatTX: 0,
                        dataToReceive: ref rxData, byteFormatRX: 0, dataRXSizeToValidate: rxSize);
                }
                catch (Exception)
                {
                    errorCounter--;
                    continue;
                }

                break;
            }

            // Zero is reached only when every attempt failed, because a success breaks out with at
            // least one attempt left.
            if (errorCounter == 0)
            {
                throw new InvalidOperationException("EscorpionNaranja TimedOut");
            }

            return rxData;
        }

        /// <summary>
        /// These values are the ASCII characters '0', '1' and '2'.
        /// </summary>
        private enum PatliteCommand : byte
        {
            CancelAll = 0x30,
            On = 0x31,
            Off = 0x32
        }
    }
}
