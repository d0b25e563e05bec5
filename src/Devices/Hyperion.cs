using GALMEZA.CommonModels;
using GALMEZA.Comm.Usb.FTDI.FTD2XX;
using GALMEZA.CommonModels.Interfaces;
using GALMEZA.Hardware.Models;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using GALMEZA.Utilities;
using System.Diagnostics;
using Serilog;
using GALMEZA.CommonModels.Tools.Entities;
using GALMEZA.Hardware.Interfaces;
using System.Diagnostics.CodeAnalysis;
using System.Data;

namespace GALMEZA.Hardware.Devices;

/// <summary>
/// Chroma sensor device controller.
/// </summary>
[SupportedOSPlatform("Windows")]
public class Hyperion : Device, IChromaSense
{
	// Lock object for thread synchronization.
	private readonly object _lock = new();
	/// <summary>
	/// Watches plug and unplug events. It is started with the serial number of the unit that gets
	/// connected, and it is cleared again on removal.
	/// </summary>
	private readonly FTDIDeviceNotification _deviceNotification;

	public event DeviceStateChangedEvent? OnInserted;
	public event DeviceStateChangedEvent? OnRemoved;

	/// <summary>
	/// Gets the handle to the device.
	/// </summary>
	private nint Handle { get; set; }

	public string SerialNumber { get; set; }
	public int SensorCount { get; set; }
	public int NumberOfPatterns { get; set; }

	/// <summary>
	/// Gets or sets the scaling.
	/// </summary>
	public int Scale
	{
		// Every get or set of these properties does a round trip to the device. None of them cache
		// a value, so each one needs an open connection.
		get => GetScale();
		set => SetScale(value);
	}

	/// <summary>
	/// Gets or sets the double edge.
	/// </summary>
	public bool DoubleEdge
	{
		get => GetDoubleEdge();
		set => SetDoubleEdge(value);
	}

	/// <summary>
	/// Gets or sets the exposure.
	/// </summary>
	public double Exposure
	{
		get => GetExposure();
		set => SetExposure(value);
	}

	/// <summary>
	/// Gets or sets the first column.
	/// </summary>
	public uint FirstColumn
	{
		get => GetFirstColumn();
		set => SetFirstColumn(value);
	}

	/// <summary>
	/// Gets or sets the last column.
	/// </summary>
	public uint LastColumn
	{
		get => GetLastColumn();
		set => SetLastColumn(value);
	}

	/// <summary>
	/// Gets or sets the offset.
	/// </summary>
	public uint Offset
	{
		get => GetOffset();
		set => SetOffset(value);
	}

	/// <summary>
	/// Gets or sets the connection mode.
	/// </summary>
	public ConnectionMode ConnectionMode { get; set; }

	/// <summary>
	/// Recomputed on every access. It takes one read of LastColumn plus one row-enable read per
	/// column.
	/// </summary>
	public uint ActiveSensors => GetActiveSensors();

	public override HardwareDeviceType DeviceType => HardwareDeviceType.HYPERION;

	/// <summary>
	/// Initializes a new instance of the <see cref="Hyperion"/> class.
	/// </summary>
	public Hyperion()
	{
		Handle                    = nint.Zero;
		IsConnected               = false;
		SerialNumber              = "n/a";
		Name                      = "Hyperion";
		Address                   = -1;
		SensorCount               = 0;
		NumberOfPatterns          = 0;
		this.ConnectionMode       = ConnectionMode.ByAddress;
		// Subscribed for the object's lifetime, so insert and remove callbacks can arrive before
		// Connect is ever called.
		this._deviceNotification  = new FTDIDeviceNotification();
		_deviceNotification.OnInserted += DeviceInserted;
		_deviceNotification.OnRemoved += DeviceRemoved;
	}

	/// <summary>
	/// Bit 0 of the FTDI flags marks a device that is already opened, possibly by another process.
	/// Opening it again here would fail.
	/// </summary>
	private static bool IsHandleOpen(uint flags) => (flags & 1) == 1;

	private static bool IsDevicePresent(int address)
	{
		// Get quantity of FTDI devices
		var devCount = FT_Wrapper.GetDeviceCount();

		// Iterate FTDI devices.
		for (uint index = 0; index < devCount; index++)
		{
			// Get device information
			var info = FT_Wrapper.GetDeviceInfoDetails(index);
			// Strips control characters from the reported serial number so that logs and
			// comparisons use only printable text.
			var sn   = Regex.Replace(info.SerialNumber, @"\p{C}+", string.Empty);

			// Variable used to hold the handle to be open.
			nint handle = nint.Zero;

			try
			{
				// Check if handle is open and skip
				if (IsHandleOpen(info.Flags))
				{
					Log.Debug("[1]Device FTDI with SN '{SN}' already open", sn);
					continue;
				}

				// Open the device
				Log.Debug("Opening device with SN '{SN}' and searching for address '{Addr}'", sn, address);
				// This handle is only for probing. The finally block closes it on every path,
				// including a match, so the device stays free for Connect.
				handle = FT_Wrapper.OpenDeviceIndex(index);

				// Try to read the address from the device
				var i2cAddress = ReadAddressEx(handle, 3);

				// Validate if the address. If is the requested, return.
				if (i2cAddress == address)
				{
					Log.Debug("Device with SN '{SN}' and address '{Address}' was found", sn, address);
					return true;
				}
			}
			catch (Exception ex)
			{
				Log.Debug(ex, "ThreadID[{Id}] Could not read address", Environment.CurrentManagedThreadId);
			}
			finally
			{
				// Make sure the handle gets closed, anyway
				if (handle != nint.Zero) // Close what was not connected.
					FT_Wrapper.CloseDevice(handle);
			}
		}

		return false;
	}

	private void DeviceInserted(string vid, string pid)
	{
		// Ignore if already connected
		if (IsConnected)
		{
			Log.Debug("Hyperion is already connected @ address '{Addr}' with SN '{Sn}'", this.Address, this.SerialNumber);
			return;
		}

		// Wait a little until enumeration is finished
		Thread.Sleep(1000);

		// Let's see if we have the device we are looking for.
		var present = IsDevicePresent(Address);
		// This is only a presence check. IsConnected and Handle are left unchanged, and the
		// listener is expected to call Connect.
		Log.Debug("Hyperion Inserted. Address: {Addr}, device present? {Flag}", this.Address, present);

		// If device is not present, don't bother with an event notification
		if (!present)
			return;

		// Fire event.
		OnInserted?.Invoke(SerialNumber, Address);
	}

	private void DeviceRemoved(string vid, string pid)
	{
		// Ignore if already disconnected.
		if(!IsConnected)
			return;

		Log.Debug("Hyperion disconnected @ address '{Addr}' with SN '{Sn}'", this.Address, this.SerialNumber);

		// Not necessary to close the device. It's gone already.
		this._deviceNotification.UpdateSerialNumber(string.Empty);
		// Marked disconnected before the handle is closed, so SendReceive and Send reject new
		// calls straight away.
		IsConnected = false;

		// The handle is closed after any transfer in flight and cleared, so it is not closed again.
		lock (_lock)
		{
			if (Handle != nint.Zero)
				FT_Wrapper.CloseDevice(Handle);
			Handle = nint.Zero;
		}

		// Fire event.
		OnRemoved?.Invoke(SerialNumber, Address);
	}

	private static string FormatRxStatus(byte command)
	{
		// Formats the status byte by its RxStatus name. A byte with no matching name is printed as
		// its number.
		return Enum.Format(typeof(RxStatus), (RxStatus)command, "G");
	}

	private nint SearchForDeviceByAddress(int address)
	{
		var devCount = FT_Wrapper.GetDeviceCount();
		Log.Debug("Devices with FTDI found: {Count}.", devCount);

		// Iterate FTDI devices.
		for (uint index = 0; index < devCount; index++)
		{
			// Get device information
			var info = FT_Wrapper.GetDeviceInfoDetails(index);
			var sn   = Regex.Replace(info.SerialNumber, @"\p{C}+", string.Empty);

			// Check if handle is already open
			if ((info.Flags & 1) == 1)
			{
				Log.Debug("Device FTDI with SN '{SN}' already open.", sn);
				continue;
			}

			// Open the device.
			Log.Debug("Opening device with SN '{SN}'", sn);
			// The handle returned on a match is owned by the caller and stored in Handle. Every
			// handle that does not match, or whose address can't be read, is closed before the
			// next index is tried.
			nint handle = nint.Zero;
			int i2CAddress;
			try
			{
				handle = FT_Wrapper.OpenDeviceIndex(index);

				// Try to read the address from the device.
				i2CAddress = ReadAddressEx(handle);
			}
			catch (Exception ex)
			{
				Log.Debug(ex, "Could not read the address of device with SN '{SN}'", sn);
				if (handle != nint.Zero)
					FT_Wrapper.CloseDevice(handle);
				continue;
			}

			// Validate if address is correct. If so, return.
			if (i2CAddress == address)
			{
				Log.Debug("Device with SN '{SN}' and address '{Address}' was found", sn, address);
				Address      = address;
				IsConnected  = true;
				SerialNumber = sn;

				// Watcher for plug and unplug events.
				_deviceNotification.Start(sn);

				return handle;
			}

			// Address does not match. Close it and try next one.
			Log.Debug("Closing device with SN '{SN}'", sn);
			FT_Wrapper.CloseDevice(handle);
		}

		Log.Error("FTDI Device with address {Address} not present.", address.ToString("X2"));
		// Reached only when no free device reports the address. Devices that were already open are
		// never probed.
		throw new InvalidOperationException($"FTDI Device with address {address:X2} not present.");
	}

	/// <summary>
	/// Connects to the hyperion.
	/// </summary>
	/// <param name="address"></param>
	/// <exception cref="InvalidOperationException"></exception>
	public void Connect(int address)
	{
		// If already connected do nothing.
		if (IsConnected)
			return;

		try
		{
			// Establish connection.
			lock (_lock)
			{
				// Connection state is set inside SearchForDeviceByAddress, so holding the lock
				// here covers the whole search.
				Handle = SearchForDeviceByAddress(address);
				ConnectionMode = ConnectionMode.ByAddress;
			}
		}
		catch (Exception ex)
		{

			throw new InvalidOperationException($"Could not connect to Hyperion with address {address:X2}. {ex.Message}", ex);
		}
	}

	/// <summary>
	/// Connects to the hyperion.
	/// </summary>
	/// <param name="serialNumber"></param>
	/// <exception cref="InvalidOperationException"></exception>
	public void Connect(string serialNumber)
	{
		// If already connected do nothing.
		if (IsConnected)
			return;

		try
		{
			// Establish connection.
			lock (_lock)
			{
				Handle = FT_Wrapper.OpenDevice(serialNumber);
				// The address comes from the device itself, so Address is valid even when
				// connecting by serial number. A device that does not answer is closed again.
				try
				{
					Address = ReadAddressEx(Handle);
				}
				catch
				{
					FT_Wrapper.CloseDevice(Handle);
					Handle = nint.Zero;
					throw;
				}
				IsConnected = true;
				SerialNumber = serialNumber;
				ConnectionMode = ConnectionMode.BySerialNumber;

				// Watcher for plug and unplug events.
				_deviceNotification.Start(serialNumber);
			}
		}
		catch (Exception ex)
		{

			throw new InvalidOperationException($"Could not connect to Hyperion with SN {serialNumber}. {ex.Message}", ex);
		}
	}

	/// <summary>
	/// Disconnects the hyperion.
	/// </summary>
	public void Disconnect()
	{
		// Close connection.
		if (Handle != nint.Zero)
			FT_Wrapper.CloseDevice(Handle);
		Handle = nint.Zero;

		// Stop watcher
		_deviceNotification.Stop();

		// Update status.
		IsConnected = false;
	}

	/// <summary>
	/// Reads the bytes from the input buffer.
	/// </summary>
	private byte[] SendReceive(List<byte> payload, uint bytesToRead = 64, int timeout = 500)
	{
		// Validate port status.
		if (Handle == nint.Zero || !IsConnected)
			throw new InvalidOperationException($"Hyperion at address '{Address:X2}' with SN {SerialNumber} is not connected.");
		
		// Takes a lock.
		lock (_lock)
		{
			// Clear both RX and TX buffer.
			FT_Wrapper.FlushBuffers(Handle, FT_PurgeBufferFlags.FT_PURGE_RX | FT_PurgeBufferFlags.FT_PURGE_TX);

			// Set timeout for read and write.
			FT_Wrapper.SetTimeouts(Handle, timeout, timeout);

			// Write the buffer to the port.
			FT_Wrapper.Write(Handle, payload.ToArray());
		
			// Get the response from the device.
			var response = FT_Wrapper.Read(Handle, bytesToRead);

			// Validate if it is correct.
			if(response.Length == 0)
				throw new InvalidOperationException($"No bytes read from Hyperion @ address {Address:X2}");
		
			// The first byte of every reply is a status byte. Payload data starts at index 1.
			ValidateResponse(response[0], RxStatus.OK);
			return response;
		}
	}

	/// <summary>
	/// Sends a payload and wait for the ACK if requested.
	/// </summary>
	/// <param name="payload"></param>
	/// <param name="waitForAck"></param>
	/// <exception cref="InvalidOperationException"></exception>
	private void Send(List<byte> payload, bool waitForAck = false)
	{
		// Validate port status.
		if (Handle == nint.Zero || !IsConnected)
			throw new InvalidOperationException($"Hyperion at address '{Address:X2}' with SN {SerialNumber} is not connected.");
		
		// Takes a lock.
		lock (_lock)
		{
			// Clear both RX and TX buffer.
			FT_Wrapper.FlushBuffers(Handle, FT_PurgeBufferFlags.FT_PURGE_RX | FT_PurgeBufferFlags.FT_PURGE_TX);
		
			// Write the buffer to the port.
			FT_Wrapper.Write(Handle, payload.ToArray());

			// With an ACK the device sends only one status byte. Any data that follows is read
			// separately through Receive.
			if (waitForAck)
			{
				// Get the response from the device.
				var response = FT_Wrapper.Read(Handle, 1);

				// Validate if it is correct.
				if(response.Length == 0)
					throw new InvalidOperationException($"No bytes read from Hyperion @ address {Address:X2} with SN {SerialNumber}.");

				ValidateResponse(response[0], RxStatus.ACK);
			}
		}
	}

	private List<byte> ReceiveBuffer(uint bytesToRead, int timeout = 500)
	{
		// Takes a lock.
		lock (_lock)
		{
			// Set timeout for read and write.
			FT_Wrapper.SetTimeouts(Handle, timeout, timeout);
			// There is no flush here, unlike SendReceive and Send. This read must collect bytes
			// already queued after a Send, and flushing would discard them.
			var response = FT_Wrapper.Read(Handle, bytesToRead);

			if (response.Length == 0)
				throw new InvalidOperationException($"No bytes read from Hyperion @ address {Address:X2} with SN {SerialNumber}.");

			ValidateResponse(response[0], RxStatus.OK);
			return response.ToList();
		}
	}

	private List<byte> Receive(uint bytesToRead, int timeout)
	{
		return ReceiveBuffer(bytesToRead, timeout);
	}


	/// <summary>
	/// Validates the response from the device.
	/// </summary>
	/// <param name="response"></param>
	/// <param name="expected"></param>
	/// <exception cref="InvalidOperationException"></exception>
	private static void ValidateResponse(byte response, RxStatus expected)
	{
		if (response != (byte)expected)
			throw new InvalidOperationException($"Invalid response. Exp: {expected}, rcvd: {FormatRxStatus(response)}");
	}

	/// <summary>
	/// Reads the address to which the device is attached.
	/// </summary>
	/// <returns></returns>
	/// <exception cref="InvalidOperationException"></exception>
	internal static int ReadAddressEx(nint pHandle, int retries = 1)
	{
		// Works on a raw handle, so it can probe devices before Handle is assigned.
		if (pHandle == nint.Zero)
			throw new ArgumentException("Handle is null at Hyperion Device.");

		// Set timeout.
		FT_Wrapper.SetTimeouts(pHandle, 500, 500);

		// Write the command state from the buffer to the device.
		FT_Wrapper.Write(pHandle, [0x10]);

		byte[] response;

		// The address command is written once. Retries only read again, they do not resend. With
		// retries = 3 there are up to 4 reads, 50 ms apart.
		while (true)
		{
			try
			{
				// Get the response from the device.
				response = FT_Wrapper.Read(pHandle, 2);

				// Validate if it is correct.
				ValidateResponse(response[0], RxStatus.OK);

				// Done, exit loop.
				break;
			}
			catch (Exception ex)
			{
				// Validate if threshold of retries has been reached. If so, throws exception.
				// Otherwise, delay and retry.
				if (retries-- <= 0)
					throw;

				Log.Error("Could not read from FTDI device, retries left: {Ret}. Err mssg: {Msg}", retries, ex.Message);
				Thread.Sleep(50);
			}
		}
		// Only the low 4 bits carry the address, giving the range 0 to 15.
		return (byte)(response[1] & 0xF);
	}
	
	/// <summary>
	/// Reads the address of the device.
	/// </summary>
	public int ReadAddress()
	{
		var payload = new List<byte> { 0x10 };
		var response = SendReceive(payload);
		return (byte)(response[1] & 0xF);
	}


	/// <summary>
	/// Saves the configuration to the hyperion device.
	/// </summary>
	public void SaveConfiguration()
	{
		var payload = new List<byte>() { 0x22 };
		SendReceive(payload);
	}

	/// <summary>
	/// Loads the configuration from the hyperion device.
	/// </summary>
	public void LoadConfiguration()
	{
		var payload = new List<byte>() { 0x28 };
		SendReceive(payload);
	}
	
	/// <summary>
	/// Enables the specified column.
	/// </summary>
	public void EnableColumn(byte column)
	{
		List<byte> payload = [0x37, column];
		SendReceive(payload);
	}

	/// <summary>
	/// Enables the specified color.
	/// </summary>
	public void EnableColor(byte color)
	{
		List<byte> payload = [0x35, color];
		SendReceive(payload);
	}

	/// <summary>
	/// Writes a value to a specified memory address. The value can have any bytes length.
	/// </summary>
	private void WriteMemory(uint memoryAddress, params byte[] values)
	{
		// Frame layout: command, address high byte, address low byte, length high byte, length low
		// byte, then the data. Example: address 0xFDE with 2 values gives 25 0F DE 00 02 v0 v1.
		// Only the low 16 bits of the address and of the length are sent.
		var payload = new List<byte>()
		{
			0x25, // Memory write command
			(byte)((memoryAddress & 0xFF00) >> 8),
			(byte)(memoryAddress & 0xFF),
		};

		var lengthHigh = (byte)((values.Length & 0xFF00) >> 8);
		var lengthLow  = (byte)(values.Length & 0xFF);

		payload.Add(lengthHigh);
		payload.Add(lengthLow);

		foreach (byte value in values)
			payload.Add(value);

		// A write reply is only the status byte.
		SendReceive(payload, 1);
	}

	private byte[] ReadMemory(uint memoryAddress, int bytesToRead)
	{
		var payload = new List<byte>()
		{
			0x26, // Memory read command
			(byte)((memoryAddress & 0xFF00) >> 8),
			(byte)(memoryAddress & 0xFF),
		};
		 
		var lengthHigh = (byte)((bytesToRead & 0xFF00) >> 8);
		var lengthLow  = (byte)(bytesToRead & 0xFF);

		payload.Add(lengthHigh);
		payload.Add(lengthLow);

		// The reply is one status byte followed by the requested bytes, hence the +1.
		return SendReceive(payload, (uint)bytesToRead + 1);
	}

	/// <summary>
	/// Sets the scale.
	/// </summary>
	private void SetScale(int scale)
	{
		// Just in case. Handles try to change Scale in double edge configuration.
		var doubleEdge = GetDoubleEdge();
		
		// Register 0xFDE holds the scale in bits 0 to 1 and double edge in bit 2. The current
		// double-edge state is read first so that writing the scale keeps it. Example: scale 2
		// with double edge on gives 0x06.
		var data = (byte)((scale & 0x3) + (doubleEdge ? 0x4 : 0));
		WriteMemory(0xFDE, data, 0);
	}

	/// <summary>
	/// Gets the scale.
	/// </summary>
	/// <exception cref="InvalidOperationException"></exception>
	private int GetScale()
	{
		var response = ReadMemory(0xFDE, 2);

		if (response.Length != 0)
			return response[1] & 0x3;

		throw new InvalidOperationException("Could not get scale.");
	}

	/// <summary>
	/// Sets the state of the double edge.
	/// </summary>
	private void SetDoubleEdge(bool state)
	{
		var scale = GetScale();
		// This is the same read-modify-write as SetScale, but it keeps the scale bits and changes
		// bit 2.
		var data = (byte)((state ? 0x4 : 0) + (scale & 0x3));
		WriteMemory(0xFDE, data, 0);
	}

	/// <summary>
	/// Gets the state of the double edge.
	/// </summary>
	/// <exception cref="InvalidOperationException"></exception>
	private bool GetDoubleEdge()
	{
		var response = ReadMemory(0xFDE, 2);
		
		if (response.Length != 0)
			return (response[1] & 0x4) == 0x4;

		throw new InvalidOperationException("Could not get double edge.");
	}

	/// <summary>
	/// Sets the exposure.
	/// </summary>
	private void SetExposure(double value)
	{
		// Converts seconds to whole microseconds, rounded, and stores them little-endian. Example:
		// 0.0125 s gives 12500, which is written as D4 30 00 00.
		var uintValue = (uint)(value * 1e6 + 0.5);
		var data      = (byte)(uintValue & 0xFF);
		var data1     = (byte)((uintValue & 0xFF00) >> 8);
		var data2     = (byte)((uintValue & 0xFF0000) >> 16);
		var data3     = (byte)((uintValue & 0xFF000000) >> 24);

		try
		{
			WriteMemory(0xFDA, data, data1, data2, data3);
		}
		catch (Exception ex)
		{
			throw new("Set exposure error. " + ex.Message, ex);
		}
	}

	/// <summary>
	/// Gets the exposure.
	/// </summary>
	/// <exception cref="InvalidOperationException"></exception>
	private double GetExposure()
	{
		try
		{
			var response = ReadMemory(0xFDA, 4);
			if (response.Length >= 5)
				return Math.Round((response[1] + (response[2] * 256) + response[3] * 65536 + response[4] * 16777216) / 1e6, 6);

			throw new InvalidOperationException("Response is not long enough to retrieve data.");
		}
		catch (Exception ex)
		{
			throw new("Get exposure error. " + ex.Message, ex);
		}
	}

	/// <summary>
	/// Sets the first column.
	/// </summary>
	private void SetFirstColumn(uint value)
	{
		try
		{
			// Only the low byte of value is stored, so values above 255 wrap.
			WriteMemory(0xFD8, (byte)value);
		}
		catch (Exception ex)
		{
			throw new("Set first column error. " + ex.Message, ex);
		}
	}

	/// <summary>
	/// Gets the first column.
	/// </summary>
	/// <exception cref="InvalidOperationException"></exception>
	private uint GetFirstColumn()
	{
		try
		{
			var response = ReadMemory(0xFD8, 1);
			if (response.Length != 0)
				return response[1];

			throw new InvalidOperationException("Response is not long enough to retrieve data.");
		}
		catch (Exception ex)
		{
			throw new("Get first column error. " + ex.Message, ex);
		}
	}

	/// <summary>
	/// Sets the last column.
	/// </summary>
	private void SetLastColumn(uint value)
	{
		try
		{
			WriteMemory(0xFD9, (byte)value);
		}
		catch (Exception ex)
		{
			throw new("Set last column error. " + ex.Message, ex);
		}
	}

	/// <summary>
	/// Gets the last column.
	/// </summary>
	/// <exception cref="InvalidOperationException"></exception>
	private uint GetLastColumn()
	{
		try
		{
			var response = ReadMemory(0xFD9, 1);
			if (response.Length != 0)
				return response[1];

			throw new InvalidOperationException("Response is not long enough to retrieve data.");
		}
		catch (Exception ex)
		{
			throw new("Get last column error. " + ex.Message, ex);
		}
	}

	/// <summary>
	/// Sets the offset.
	/// </summary>
	/// <exception cref="InvalidOperationException"></exception>
	private void SetOffset(uint offset)
	{
		try
		{
			// Values above 192 are rejected before anything is written to the device.
			if (offset > 192)
				throw new ArgumentOutOfRangeException(nameof(offset), offset, "Offset value must be between 0 and 192.");

			var first   = FirstColumn;
			var last    = LastColumn;
			FirstColumn = offset;
			// Keeps the width of the column range. Example: first = 2, last = 5, offset = 10 gives
			// first = 10 and last = 13.
			LastColumn  = offset + last - first;
		}
		catch (Exception ex)
		{
			throw new($"Could not set offset to Hyperion @ address {Address:X2}. {ex.Message}", ex);
		}
	}

	/// <summary>
	/// Gets the offset.
	/// </summary>
	/// <exception cref="InvalidOperationException"></exception>
	private uint GetOffset()
	{
		try
		{
			return FirstColumn;
		}
		catch (Exception ex)
		{
			throw new($"Could not get offset from Hyperion @ address {Address:X2}. {ex.Message}", ex);
		}
	}

	public void SetRowEnable(uint column, uint value)
	{
		// Each column has a 4-byte word, stepping down from 0xFD4. Column 0 is at 0xFD4 and column
		// 1 at 0xFD0.
		var address   = 0xFD6 - (column * 4) - 2;
		var data      = (byte)(value & 0xFF);
		var data1     = (byte)((value & 0xFF00) >> 8);
		var data2     = (byte)((value & 0xFF0000) >> 16);
		var data3     = (byte)((value & 0xFF000000) >> 24);

		try
		{
			WriteMemory(address, data, data1, data2, data3);
		}
		catch (Exception ex)
		{
			throw new("Set row enable error. " + ex.Message, ex);
		}
	}

	public uint GetRowEnable(uint column)
	{
		var address = 0xFD6 - (column * 4) - 2;

		try
		{
			var response = ReadMemory(address, 4);
			
			if (response.Length >= 5)
				return (response[1] + (response[2] * 256u) + (response[3] * 65536u) + (response[4] * 16777216u));

			throw new InvalidOperationException("Response is not long enough to retrieve data.");
		}
		catch (Exception ex)
		{
			throw new("Get row enable error. " + ex.Message, ex);
		}
	}

	/// <summary>
	/// Writes the calibration.
	/// </summary>
	/// <param name="sensorIdx"></param>
	/// <param name="calibration"></param>
	/// <exception cref="InvalidOperationException"></exception>
	public void WriteCalibration(uint sensorIdx, ChromaValues calibration)
	{
		if (calibration == null)
			throw new InvalidOperationException("Hyperion calibration is null.");

		// Each sensor has 8 bytes starting at index × 8. Sensor 3 starts at 24. The values are
		// stored as red, blue, intensity, green, each as 16-bit little-endian, so any bits above
		// 16 are dropped.
		var address = sensorIdx * 8;
		var payload = new List<byte>()
		{
			(byte)calibration.Red,
			(byte)((calibration.Red & 0xFF00) >> 8),

			(byte)calibration.Blue,
			(byte)((calibration.Blue & 0xFF00) >> 8),

			(byte)calibration.Intensity,
			(byte)((calibration.Intensity & 0xFF00) >> 8),

			(byte)calibration.Green,
			(byte)((calibration.Green & 0xFF00) >> 8),
		};

		try
		{
			WriteMemory(address, payload.ToArray());
		}
		catch (Exception ex)
		{
			throw new("Write calibration error. " + ex.Message, ex);
		}
	}

	/// <summary>
	/// Writes the calibrations to a Hyperion.
	/// </summary>
	/// <param name="calibrations">List containing all calibrations.</param>
	/// <exception cref="InvalidOperationException"></exception>
	public void WriteCalibrations(List<ChromaValues> calibrations)
	{
		var activeSensors = GetActiveSensors();
		// The number of calibrations must equal the count of enabled row bits. Checking first
		// means nothing is written if the counts differ.
		if(activeSensors != calibrations.Count)
			throw new InvalidOperationException("Calibrations to write does not match the active sensors in Hyperion");

		// Distinct indexes must also equal the count, so a repeated Index rejects the whole list
		// before any write.
		if (calibrations.Select(x => x.Index).ToHashSet().Count != activeSensors)
			throw new InvalidOperationException("Calibrations to write has a duplicate index value.");

		foreach (var cal in calibrations)
			WriteCalibration((uint)cal.Index, cal);
	}

	/// <summary>
	/// Reads the calibration.
	/// </summary>
	/// <param name="sensorIdx"></param>
	/// <returns></returns>
	/// <exception cref="InvalidOperationException"></exception>
	public ChromaValues ReadCalibration(uint sensorIdx)
	{
		var value   = new ChromaValues();
		var address = sensorIdx * 8;

		try
		{
			var response = ReadMemory(address, 8);
			
			if (response.Length >= 9)
			{
				value.Red    = response[1] + response[2] * 256;
				value.Blue   = response[3] + response[4] * 256;
				value.Intensity = response[5] + response[6] * 256;
				value.Green = response[7] + response[8] * 256;
				value.Index = (int)sensorIdx;
				return value;
			}
			
			throw new InvalidOperationException("Response is not long enough to retrieve data.");
		}
		catch (Exception ex)
		{
			throw new("Read calibration error. " + ex.Message, ex);
		}
	}

	/// <summary>
	/// Reads the calibrations of all active sensors.
	/// </summary>
	/// <returns></returns>
	public List<ChromaValues> ReadCalibrations()
	{
		var activeSensors = GetActiveSensors();
		var list          = new List<ChromaValues>();

		// Reads indexes 0 to active−1 in order, which is the order WriteCalibrations expects.
		for (uint i = 0; i < activeSensors; i++)
		{
			list.Add(ReadCalibration(i));
		}

		return list;
	}
	
	/// <summary>
	/// Gets the sensors.
	/// </summary>
	/// <returns></returns>
	public List<ChromaValues> ReadSensors()
	{
		var command = new List<byte> { 0x39 };
		var sw = Stopwatch.StartNew();

		try
		{
			// Send command
			Send(command, true);

			// Wait at least one byte is read from the device.
			uint bytesToRead;
			// Polls the input queue every 50 ms and gives up after 10 s in total, measured from
			// before the command was sent.
			while (true)
			{
				bytesToRead = FT_Wrapper.QueueBufferCount(Handle);
				
				// No data. Yield process a little and try with next cycle.
				if(bytesToRead != 0)
					break;

				// Check for timeout
				if (sw.Elapsed.TotalMilliseconds > 10000)
					throw new TimeoutException("No RX byte read in the given time at input buffer.");

				// Delay a little.
				Thread.Sleep(50);
			}

			// Read the stream, at least its header.
			var response = Receive(Math.Max(bytesToRead, 3u), 2000);

			// Check if response length if at least as big as header
			if (response.Count < 3)
				throw new InvalidOperationException($"Header response length is different than expected. rcvd: {response.Count}, exp: {3}");

			// Calculate amount of bytes to read.
			var length = response[1] * 256u + response[2];

			// The reply may still be arriving when its first bytes are seen; the rest is read after them.
			if (response.Count < 3 + length)
				lock (_lock)
					response.AddRange(FT_Wrapper.Read(Handle, 3 + length - (uint)response.Count));

			// Copy bytes to new array
			var buffer = new byte[length];
			Array.Copy(response.ToArray(), 3, buffer, 0, length);

			var list = new List<ChromaValues>();

			// Create a chroma sensor for each read measurements.
			int count = 0;
			// Each record is 8 bytes. A trailing partial record is ignored, and Index is the
			// position in the reply.
			for (int i = 0; i + 7 < buffer.Length; i += 8)
			{
				var value = new ChromaValues
				{
					Red = buffer[i] + buffer[i + 1] * 256,
					Blue = buffer[i + 2] + buffer[i + 3] * 256,
					Intensity = buffer[i + 4] + buffer[i + 5] * 256,
					Green = buffer[i + 6] + buffer[i + 7] * 256,
					Index = count
				};

				list.Add(value);
				count++;
			}

			return list;
		}
		catch (Exception ex)
		{
			throw new Exception("Read sensors error: " + ex.Message, ex);
		}
		finally
		{
			sw.Stop();
		}
	}

	/// <summary>
	/// Gets the number of active sensors.
	/// </summary>
	private uint GetActiveSensors()
	{
		uint count = 0;
		// Columns 0 to LastColumn are counted, inclusive.
		uint columnCount = LastColumn + 1;

		for (uint i = 0; i < columnCount; i++)
		{
			uint value = GetRowEnable(i);

			for (int j = 0; j < 32; j++)
			{
				// Stops once no higher bits remain set, so only set bits are counted.
				if (value >> j == 0)
					break;

				if ((value >> j & 1) == 1)
					count++;
			}
		}

		return count;
	}
}
