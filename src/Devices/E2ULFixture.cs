using System;
using System.Linq;
using System.Runtime.Versioning;
using System.Text;
using GALMEZA.Comm.Usb.Hid;

namespace GALMEZA.Hardware.Devices
{
    /// <summary>
    ///     Class that represents a Esop Light Fixture.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class E2ULFixture : Device
    {
        /// <summary>
        ///     Fixture Vendor Id.
        /// </summary>
        private const int VendorId = 0x04D8;
        /// <summary>
        ///     FixtureReport Id.
        /// </summary>
        private const int ReportId = 0xFF;
        /// <summary>
        ///     Product Id.
        /// </summary>
        public int ProductId { get; private set; }

        /// <summary>
        ///     Indicates that the fixture is disposed.
        /// </summary>
        private bool Disposed;
        /// <summary>
        ///     Global lock objet.
        /// </summary>
        private static readonly object _globalLock = new();

        /// <summary>
        /// Stays null until Connect finds a matching device. SendReceive checks it before any
        /// exchange.
        /// </summary>
        private HidDevice? HidDev { get; set; }

        /// <summary>
        ///     Device type.
        /// </summary>
        public override CommonModels.HardwareDeviceType DeviceType => CommonModels.HardwareDeviceType.ESOP_FIXTURE;

        /// <summary>
        ///     Default Constructor of the E2ULFixture.
        /// </summary>
        public E2ULFixture()
        {
            IsConnected = false;
        }

        /// <summary>
        ///     Opens the first enumerated Esop Fixture.
        /// </summary>
        public void Connect(int pid)
        {
            // An already connected fixture returns without enumerating, so a different pid is
            // ignored until the fixture is disconnected or removed.
            if (IsConnected)
            {
                return;
            }

            // The device of an earlier Connect is no longer watched.
            if (HidDev != null)
            {
                HidDev.Inserted -= DeviceInserted;
                HidDev.Removed -= DeviceRemoved;
                HidDev.Dispose();
            }

            // Get PID.
            HidDev = HidDevices.Enumerate(vendorID: VendorId, pid)
                .FirstOrDefault();
            // Only the first device with this vendor and product id is used. With none present
            // this throws and IsConnected keeps its previous value.
            if (HidDev == null)
            {
                throw new InvalidOperationException($"Device vid: 0x{VendorId:X4}, pid: 0x{pid:X4} is not present.");
            }

            // Save connected device info
            ProductId = pid;
            // The report id is set before the device is opened, so every report sent later carries
            // it.
            HidDev.ReportId = ReportId;

            // Link events
            HidDev.Inserted += DeviceInserted;
            HidDev.Removed += DeviceRemoved;

            // Open device
            if (!HidDev.IsOpen)
            {
                HidDev.OpenDevice();
            }

            // Taken from the HID device after opening, not assumed true, so a failed open leaves
            // the fixture reported as disconnected.
            IsConnected = HidDev.IsConnected;

            // Enabled after opening so that later plug and unplug events update IsConnected
            // through DeviceInserted and DeviceRemoved.
            HidDev.MonitorDeviceEvents = true;

            // Cleared so that Disconnect takes effect again after a reconnect.
            Disposed = false;
        }

        /// <summary>
        ///     Sends and Receives data from the fixture.
        /// </summary>
        /// <param name="writeData">Transmitt buffer</param>
        /// <param name="txCount">Number of bytes to send</param>
        /// <param name="readData">Received data</param>
        /// <param name="timeout">RX message timeout</param>
        /// <returns></returns>
        private int SendReceive(byte[] writeData, int txCount, out byte[] readData, int timeout = 500)
        {
            // Check the HID device is initialized.
            if (HidDev == null)
            {
                throw new InvalidOperationException($"E2UL Fixture HID is not initialized.");
            }

            // Check the HID device is connected.
            if (!IsConnected)
            {
                throw new InvalidOperationException($"E2UL Fixture with PID 0x{ProductId:X4} is not connected.");
            }

            // The lock is static, so every fixture instance in the process shares one exchange at
            // a time.
            lock (_globalLock)
            {
                // The array is passed by ref below, so it needs a value first. After formatting,
                // byte 1 is overwritten with the formatted count minus two; for example, 5
                // formatted bytes store 3.
                readData = new byte[1];

                // Format transmit message
                HidDevice.FormatTransmitMessage(ref writeData, ref txCount);

                // Update the payload size
                writeData[0x1] = (byte)(txCount - 2);

                // Send message via HID
                bool ok = HidDev.SendReceive(writeData, txCount, ref readData, timeout);
                if (!ok)
                {
                    throw new InvalidOperationException("Could not write data to the HID end point.");
                }

                // Format received message
                int rxCount = readData.Length;
                // Starts from the full buffer length. The formatter may shorten it, so callers
                // must read only the returned count, not readData.Length.
                HidDevice.FormatReceivedMessage(ref readData, ref rxCount);

                return rxCount;
            }
        }

        /// <summary>
        ///     Attempts to format the received command into an E2ULFixtureCmds
        /// </summary>
        /// <param name="command">Command to be formatted.</param>
        /// <returns>Formatted command.</returns>
        private static string FormatCommand(byte command)
        {
            // The "G" format gives the member name, or the plain number when no member matches, so
            // an unknown echo still appears in the error text.
            return Enum.Format(typeof(E2ULFixtureCmds), (E2ULFixtureCmds)command, "G");
        }

        /// <summary>
        ///     Verifies the received command and compares it to the expected command.
        /// </summary>
        /// <param name="received">Received command from the fixture.</param>
        /// <param name="expected">Expected command.</param>
        /// <exception cref="InvalidOperationException">Thrown when the received command doesn't match the expected.</exception>
        private static void ValidateEchoCommand(byte received, E2ULFixtureCmds expected)
        {
            // Byte 0 of every reply must echo the command sent. A mismatch throws instead of
            // returning a failure value.
            if (received != (byte)expected)
            {
                throw new InvalidOperationException(
                    $"Command received '{FormatCommand(received)}' is different than expected '{expected}'");
            }
        }

        /// <summary>
        ///     Reads the Esop Fixture firmware version string.
        /// </summary>
        /// <returns></returns>
        public string ReadVersion()
        {
            // Prepare transmit buffer.
            byte[] txBuff = new byte[8];
            txBuff[0] = (byte)E2ULFixtureCmds.FirmwareInfo;
            const int txCount = 1;

            // Receive buffer.
            byte[]? rxBuff;

            // Send and receive.
            int rxCount = SendReceive(txBuff, txCount, out rxBuff);
            // An empty reply returns a text message rather than throwing. Callers get a string in
            // both cases.
            if (rxCount > 0 && rxBuff != null)
            {
                int ctr = 0;

                // Verify echo command.
                ValidateEchoCommand(rxBuff[ctr++], E2ULFixtureCmds.FirmwareInfo);
                // The reply layout is echo, major, minor, then the text bytes.
                byte vMajor = rxBuff[ctr++];
                byte vMinor = rxBuff[ctr++];
                // Sized to rxCount but only rxCount - 3 bytes are copied. The zero tail is removed
                // by the Replace below; for example, rxCount 10 gives 7 text bytes and 3 zeros.
                byte[] rxVersion = new byte[rxCount];
                Array.Copy(rxBuff, ctr, rxVersion, 0, rxCount - ctr);
                string strFirm = Encoding.UTF8.GetString(rxVersion).Replace("\0", "");
                // For example, major 1, minor 4 and text "ABC" give "v1.4 ABC.".
                return $"v{vMajor}.{vMinor} {strFirm}.";
            }
            else
            {
                return "Could not retrieve Firmware Version.";
            }
        }

        /// <summary>
        ///     Sets LED state
        /// </summary>
        /// <param name="state"></param>
        /// <returns></returns>
        private bool SetLedsState(bool state)
        {
            // The same command byte is later expected back as the echo.
            var expectedCommand = state ? E2ULFixtureCmds.LedsOn : E2ULFixtureCmds.LedsOff;
            // Prepare transmit buffer.
            byte[] txBuff = new byte[8];
            txBuff[0] = (byte)expectedCommand;
            const int txCount = 1;
            // Receive buffer.
            byte[]? rxBuff;
            // Send and receive.
            int rxCount = SendReceive(txBuff, txCount, out rxBuff);
            // Returns false only when nothing was received. A wrong echo throws.
            if (rxCount > 0 && rxBuff != null)
            {
                // Verify echo command.
                ValidateEchoCommand(rxBuff[0], expectedCommand);
                return true;
            }
            return false;
        }

        /// <summary>
        ///     Turns LEDs on.
        /// </summary>
        /// <returns></returns>
        public bool LEDsOn()
        {
            return SetLedsState(state: true);
        }

        /// <summary>
        ///     Turns LEDs off.
        /// </summary>
        /// <returns></returns>
        public bool LEDsOff()
        {
            return SetLedsState(state: false);
        }

        /// <summary>
        ///     Sets the LEDs pattern.
        /// </summary>
        /// <param name="index">LED Pattern to set.</param>
        /// <returns></returns>
        /// <exception cref="ArgumentOutOfRangeException"></exception>
        public bool SetLEDsPattern(uint index)
        {
            // Accepts only 0, 1 or 2. The parameter is unsigned, so there is no lower check.
            if (index > 2)
            {
                throw new ArgumentOutOfRangeException(nameof(index), index, "Index cannot be greater than 2.");
            }
            // Prepare transmit buffer.
            byte[] txBuff = new byte[8];
            txBuff[0] = (byte)E2ULFixtureCmds.SetLedPattern;
            txBuff[1] = (byte)index;
            const int txCount = 2;
            // Receive buffer.
            byte[]? rxBuff;
            // Send and receive.
            SendReceive(txBuff, txCount, out rxBuff);
            // Returns true whenever SendReceive does not throw. The reply content is not
            // inspected.
            return true;
        }

        /// <summary>
        ///     Inserted event.
        /// </summary>
        /// <param name="pid">Product id.</param>
        public delegate void InsertedEventHandler(int pid);
        /// <summary>
        ///     Inserted event.
        /// </summary>
        public event InsertedEventHandler? Inserted;

        /// <summary>
        ///     Removed event.
        /// </summary>
        /// <param name="pid">Product id.</param>
        public delegate void RemovedEventHandler(int pid);
        /// <summary>
        ///     Removed event.
        /// </summary>
        public event RemovedEventHandler? Removed;

        /// <summary>
        ///     Device inserted event.
        /// </summary>
        private void DeviceInserted()
        {
            // Inserted is raised before IsConnected becomes true, so handlers still see the old
            // state.
            Inserted?.Invoke(ProductId);
            IsConnected = true;
        }

        /// <summary>
        ///     Device removed event.
        /// </summary>
        private void DeviceRemoved()
        {
            // Removed is raised before IsConnected is cleared.
            Removed?.Invoke(ProductId);
            IsConnected = false;
        }

        /// <summary>
        ///     Closes the fixture.
        /// </summary>
        public void Disconnect()
        {
            // Repeated calls do nothing until Connect clears the flag.
            if (Disposed)
            {
                return;
            }

            HidDev?.Dispose();
            // Raises Removed with ProductId even when the device was not unplugged, and marks the
            // fixture disconnected.
            DeviceRemoved();
            Disposed = true;
        }
    }
}
