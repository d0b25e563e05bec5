using System;
using System.Runtime.Versioning;

using GALMEZA.CommonModels;
using GALMEZA.Comm.Usb.Hid;
using GALMEZA.Hardware.Enums;
using GALMEZA.Utilities;

using Serilog;

namespace GALMEZA.Hardware.Devices
{
    /// <summary>the interface to all usb devices</summary>
    [SupportedOSPlatform("Windows")]
    public abstract class UsbDeviceBase : Device
    {
        #region Protected member

        /// <summary>for syncronization purpose</summary>
        protected static readonly object _globalLock = new object();

        /// <summary>our UsbDevice</summary>
        protected HidDevice hidDev;

        /// <summary>disposed</summary>
        protected bool Disposed;

        #endregion

        #region Constants
        /// <summary>GALMEZA Controllers VendorId</summary>
        protected const int VendorId = 0x04D8;

        /// <summary>the hid usage page</summary>
        protected const int UsagePage = 0xFF00;

        /// <summary>the hid usage</summary>
        protected const int Usage = 0x01;

        /// <summary>the hid report id</summary>
        protected const int ReportId = 0xFF;

        #endregion

        /// <summary>the product id of this board type</summary>
        protected int ProductId { get; set; }

        #region Public members

        /// <summary>the board type</summary>
        public UsbBoardType BoardType { get; protected set; }

        /// <inheritdoc/>
        public override HardwareDeviceType DeviceType => HardwareDeviceType.Usb;
        #endregion

        #region Events

        /// <summary>data received callback type</summary>
        /// <param name="data">the data</param>
        /// <param name="address">the address</param>
        /// <param name="boardType">the board type</param>
        public delegate void DataReceivedEventHandler(byte[] data, int address, UsbBoardType boardType);
        /// <summary>data received event</summary>
        public event DataReceivedEventHandler DataReceived;

        /// <summary>data written callback type</summary>
        /// <param name="success">whether the write succeeded</param>
        /// <param name="address">the address</param>
        /// <param name="boardType">the board type</param>
        public delegate void DataWrittenEventHandler(bool success, int address, UsbBoardType boardType);
        /// <summary>data written event</summary>
        public event DataWrittenEventHandler DataWritten;

        /// <summary>card inserted callback type</summary>
        /// <param name="address">the card address</param>
        public delegate void InsertedEventHandler(int address, UsbBoardType boardType);
        /// <summary>card inserted event</summary>
        public event InsertedEventHandler Inserted;

        /// <summary>card removed callback type</summary>
        /// <param name="address">the address</param>
        public delegate void RemovedEventHandler(int address, UsbBoardType boardType);
        /// <summary>card removed event</summary>
        public event RemovedEventHandler Removed;
        #endregion

        /// <summary>add the device events of the usb device</summary>
        /// <param name="hidDevice">a valid hid device</param>
        internal UsbDeviceBase(HidDevice hidDevice)
        {
            // The HID constructor opens the device but leaves IsConnected false until Connect or
            // an insert event.
            this.IsConnected = false;

            // remember hid device
            hidDev = hidDevice;

            // now register event handlers
            hidDev.Inserted += DeviceInserted;
            hidDev.Removed += DeviceRemoved;

            // now open device
            if (!hidDev.IsOpen)
            {
                hidDev.OpenDevice();
            }

            // now activate monitoring of device notifications
            hidDev.MonitorDeviceEvents = true;
        }
        /// <summary>add the device events of the usb device</summary>
        protected UsbDeviceBase()
        {
            IsConnected = false;
        }

        #region Public
        /// <summary>open the device</summary>
        public void Connect()
        {
            Connect(this.Address);
        }

        /// <summary>open the device</summary>
        /// <param name="address">the address of the card</param>
        public void Connect(int address)
        {
            // already connected
            if (IsConnected)
                return;

            // enumerate over our devices and try to find device
            var hidDevs = HidDevices.Enumerate(VendorId, ProductId);
            int dev_addr = -1;

            // try to find the device with the vid and pid and the desired address
            foreach (var candidate in hidDevs)
            {
                // get device address
                dev_addr = candidate.GetDeviceAddress();

                // The first device with a matching address wins, and duplicates are ignored.
                if (dev_addr == address)
                {
                    // the device it replaces is no longer watched
                    if (hidDev != null)
                    {
                        hidDev.Inserted -= DeviceInserted;
                        hidDev.Removed -= DeviceRemoved;
                        hidDev.Dispose();
                    }
                    hidDev = candidate;
                    hidDev.ReportId = ReportId;
                    Address = address;
                    break;
                }
			}

			// make sure we found a device
			if (hidDev == null || dev_addr != address)
            {
                throw new InvalidOperationException($"Device vid: 0x{VendorId:X4}, pid: 0x{ProductId:X4}, with address: 0x{address:X2} is not present.");
            }

            // now register event handlers
            hidDev.Inserted += DeviceInserted;
            hidDev.Removed += DeviceRemoved;

            // now open device
            if (!hidDev.IsOpen)
            {
                hidDev.OpenDevice();
            }

            // get connected state
            IsConnected = hidDev.IsConnected;

            // now activate monitoring of device notifications
            hidDev.MonitorDeviceEvents = true;

            // This lets Disconnect run again after a reconnect.
            Disposed = false;
        }

        /// <summary>perform OutputReport command by calling callback</summary>
        /// <param name="data">the data</param>
        public void WriteCB(byte[] data)
        {
            // multithread protection
            lock (_globalLock)
            {
                // now write the report
                HidReport report = hidDev.CreateReport();
                // The report id is set on every report, not only on the device, so each write
                // carries 0xFF.
                report.ReportId = (byte)ReportId;
                report.Data = data;
                hidDev.WriteReport(report, WriteCallback);
            }
        }

        /// <summary>call the data written event</summary>
        private void WriteCallback(bool success)
        {
            DataWritten?.Invoke(success, this.Address, BoardType);
        }

        /// <summary>perform input report using callback</summary>
        protected void ReadCB()
        {
            hidDev.ReadReport(ReadCallback);
        }

        /// <summary>call the input data received event</summary>
        /// <param name="report">HID input report</param>
        protected void ReadCallback(HidReport report)
        {
            DataReceived?.Invoke(report.Data, Address, BoardType);
        }

        /// <summary>perform OutputReport with InputReport command by calling callbacks</summary>
        /// <param name="data">the data</param>
        protected void SendReceiveCB(byte[] data)
        {
            // no device
            if (hidDev == null)
                return;

            // multithread protection
            lock (_globalLock)
            {
                // first write the report
                var writeReport = hidDev.CreateReport();
                writeReport.ReportId = (byte)ReportId;
                writeReport.Data = data;

                // now send report
                if (hidDev.WriteReport(writeReport))
                {
                    // now read report (response)
                    ReadCB();
                }
            }
        }

        /// <summary>perform OutputReport with InputReport command</summary>
        /// <param name="writeData">the data output</param>
        /// <param name="txCount">number of data bytes to send</param>
        /// <param name="readData">the data input</param>
        /// <param name="timeout">the timeout</param>
        /// <returns>number of rx bytes</returns>
        protected virtual int SendReceive(byte[] writeData, int txCount, out byte[] readData, int timeout = 500)
        {
            if (hidDev == null)
            {
                throw new InvalidOperationException($"HID Device with PID:{ProductId:X4} is not initialized.");
            }
            if (!this.IsConnected)
            {
                throw new InvalidOperationException($"HID Device with PID:{ProductId:X4} at address 0x{this.Address:X4} is not connected.");
            }

            // multithread protection
            lock (_globalLock)
            {
                // This is replaced by hidDev.SendReceive. The one-byte array only satisfies the
                // ref parameter.
                readData = new byte[1];

                // format data
                HidDevice.FormatTransmitMessage(ref writeData, ref txCount);

                // try to send
                if (!hidDev.SendReceive(writeData, txCount, ref readData, timeout))
                {
                    throw new InvalidOperationException($"HID Device with PID:{ProductId:X4} at address 0x{this.Address:X4} has problems sending or receiveing back data.");
                }

                // the received data byte count
                int rxCount = readData.Length;

                // format incoming data
                HidDevice.FormatReceivedMessage(ref readData, ref rxCount);

                // return bytecount
                return rxCount;
            }
        }

        /// <summary>
		/// Performs OutputReport with no InputReport command by calling callbacks.
		/// </summary>
        /// <param name="writeData">The data to write.</param>
        /// <param name="txCount">The tx bytes number.</param>
        /// <param name="timeout">The timeout.</param>
        protected virtual void Send(byte[] writeData, int txCount, int timeout = 500)
        {
            if (hidDev == null)
            {
                throw new InvalidOperationException($"HID Device with PID:{ProductId:X4} is not initialized.");
            }
            if (!this.IsConnected)
            {
                throw new InvalidOperationException($"HID Device with PID:{ProductId:X4} at address 0x{this.Address:X4} is not connected.");
            }

            // multithread protection
            lock (_globalLock)
            {
                // format data
                HidDevice.FormatTransmitMessage(ref writeData, ref txCount);

                // try to send
                hidDev.Send(writeData, txCount, timeout);
            }
        }

        /// <summary>on device removal</summary>
        private void DeviceRemoved()
        {
            // call removed
            Removed?.Invoke(Address, BoardType);

            // indicate not present
            IsConnected = false;
        }

        /// <summary>on device insertion</summary>
        private void DeviceInserted()
        {
            // call inserted
            Inserted?.Invoke(Address, BoardType);

            // indicate present
            IsConnected = true;
        }

        /// <summary>close the device</summary>
        public virtual void Disconnect()
        {
            // already closed
            if (this.Disposed)
                return;

            try
            {
                // dispose underlying device
                if (hidDev != null && hidDev.IsConnected)
                {
                    // Shutdown runs only while the device is still attached, before it is disposed;
                    // the device is disposed even when Shutdown throws.
                    Shutdown();
                }
            }
            finally
            {
                // dispose device
                hidDev?.Dispose();
                // Removed fires even when no device was ever connected, reporting the current Address.
                hidDev = null;

                // fire removed
                DeviceRemoved();

                // now we are disposed
                Disposed = true;
            }
        }

        #endregion

        #region Virtual Overrides
        /// <summary>shut down procedure</summary>
        protected abstract void Shutdown();
        #endregion

        #region Utilities
        /// <summary>
        /// Checks if a response byte is the same as an expected response.
        /// </summary>
        /// <param name="response">The response byte.</param>
        /// <param name="expected">The expected value.</param>
        /// <exception cref="InvalidOperationException"></exception>
        protected static void ValidateCommandResponse<T>(byte response, T expected) where T : struct, Enum
        {
            // Both sides go through the enum type. For example, an echo byte of 0x05 must parse to
            // the same member as expected.
            if (EnumUtilities.ParseEnum<T>(response).CompareTo(expected) != 0)
                throw new InvalidOperationException($"Echo failed. exp: {expected}, rcvd: {EnumUtilities.ParseEnum<T>(response)}.");
        }

        #endregion
    }
}
