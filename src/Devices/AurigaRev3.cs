/*
 * Drives a USB HID programmer board by building 64-byte command frames whose first byte selects
 * the operation, sending them with the base class's Send or SendReceive and decoding the reply
 * bytes. Erase, program and verify share GetErrorFromData to turn a reply into an EepromResult.
 * Configuration reads and writes use the same ten-byte field layout in both directions, and relay
 * control sends either a 16-bit latch or a single indexed bit. Multi-byte numbers travel
 * big-endian, high byte first. Both constructors call InitData so the base class always gets the
 * same product id and board type.
 */
using System;
using System.Runtime.Versioning;
using System.Text;
using GALMEZA.CommonModels;
using GALMEZA.Comm.Usb.Hid;
using GALMEZA.Hardware.Enums;
using GALMEZA.Hardware.Models;

namespace GALMEZA.Hardware.Devices
{
	[SupportedOSPlatform("windows")]
	public class AurigaRev3 : UsbDeviceBase
	{
		public AurigaRev3() { InitData(); }
         
		internal AurigaRev3(HidDevice hidDevice) : base(hidDevice) { InitData(); }

		// all public functions are blocking. Max time about 10s

		public string ReadInfo()
		{
			byte[] txData = new byte[64];
			txData[0] = 0x04;
			// Only the command byte is sent, and the whole reply buffer is then decoded with the
			// system default encoding, without any trimming.
			SendReceive(txData, 1, out byte[] rxData, 500);

			return Encoding.Default.GetString(rxData);
		}

		public EepromResult EraseTarget(int timeout = 10000)
		{
			byte[] txData = new byte[64];
			txData[0] = 0x00;
			SendReceive(txData, 1, out byte[] data, timeout);

			return GetErrorFromData(data);
		}

		public EepromResult ProgramTarget(string filename, int timeout = 10000)
		{
			byte[] txData = new byte[64];
			byte[] filenameBytes = Encoding.Default.GetBytes(filename);

			txData[0] = 0x01;
			// The frame is the command byte, a length byte, then the filename bytes from index 2,
			// so at most 62 bytes fit. A longer name makes Array.Copy throw before anything is
			// sent.
			txData[1] = (byte)filenameBytes.Length;
			Array.Copy(filenameBytes, 0, txData, 2, filenameBytes.Length);

			SendReceive(txData, 2 + filenameBytes.Length, out byte[] data, timeout);

			return GetErrorFromData(data);
		}

		public EepromResult VerifyTarget(string filename, int timeout = 1000)
		{
			byte[] txData = new byte[64];
			byte[] filenameBytes = Encoding.Default.GetBytes(filename);

			// Same frame layout as ProgramTarget but with command 0x02, and its default timeout is
			// 1 s rather than 10 s.
			txData[0] = 0x02;
			txData[1] = (byte)filenameBytes.Length;
			Array.Copy(filenameBytes, 0, txData, 2, filenameBytes.Length);

			SendReceive(txData, 2 + filenameBytes.Length, out byte[] data, timeout);

			return GetErrorFromData(data);
		}

		public UsbBoardEepromConfig ReadConfig()
		{
			byte[] txData = new byte[64];
			txData[0] = 0x0A;
			SendReceive(txData, 1, out byte[] rxData, 8000);

			// The reply layout mirrors WriteConfig: byte 1 is the comm type, bytes 2-3 the memory
			// size (0x01,0x00 gives 256), byte 4 bit access, bytes 5-6 the page size, byte 7 the
			// word-address flag, and bytes 8-9 the access type and endianness.
			int memSize = (rxData[2] << 8) | rxData[3];
			int pageSize = (rxData[5] << 8) | rxData[6];

			bool useWordAddress = rxData[7] == 1;

			return new UsbBoardEepromConfig((EepromCommType)rxData[1], memSize, rxData[4], pageSize,
													useWordAddress, (EepromAccessType)rxData[8],
													(EepromEndianness)rxData[9]);
		}

		public void EnterDFU()
		{
			var txData = new byte[64];
			txData[0] = 0x07;
			SendReceive(txData, 1, out byte[] rxData, 3000);
		}

		public void Reset()
		{
			var txData = new byte[64];
			txData[0] = 0x06;
			// This uses Send instead of SendReceive, so no reply is awaited.
			Send(txData, 1, 3000);
		}

		public void SetRelayLatch(int latch)
		{
			byte[] txData = new byte[64];
			txData[0] = 0x0C;
			// The latch goes out high byte then low, so only its lower 16 bits reach the board.
			// CloseAllRelays passes 0xffff and OpenAllRelays passes 0x0000.
			txData[1] = (byte)(latch >> 8);
			txData[2] = (byte)latch;
			SendReceive(txData, 3, out byte[] rx, 1000);
		}

		public void SetRelayBit(int idx, bool state)
		{
			// Only indices 0 to 9 are accepted, and the state is sent as 1 or 0.
			if (idx < 0 || idx > 9) { throw new ArgumentOutOfRangeException(nameof(idx), idx, "Index must be in the range [0, 9]."); }

			byte[] txData = new byte[64];
			txData[0] = 0x0D;
			txData[1] = (byte)idx;
			txData[2] = (byte)(state ? 1 : 0);
			SendReceive(txData, 3, out byte[] rx, 1000);
		}

		public void CloseAllRelays() { SetRelayLatch(0xffff); }

		public void OpenAllRelays() { SetRelayLatch(0x0000); }

		public void WriteConfig(UsbBoardEepromConfig config)
		{
			byte[] txData = new byte[64];
			txData[0] = 0x0B;
			txData[1] = (byte)config.EepromCommType;
			// MemSize and PageSize are cut to 16 bits and sent big-endian, which matches how
			// ReadConfig rebuilds them.
			txData[2] = (byte)(config.MemSize >> 8);
			txData[3] = (byte)config.MemSize;
			txData[4] = config.BitAccess;
			txData[5] = (byte)(config.PageSize >> 8);
			txData[6] = (byte)config.PageSize;
			txData[7] = config.UseWordAddress ? (byte)0x01 : (byte)0x00;
			txData[8] = (byte)config.EepromAccessType;
			txData[9] = (byte)config.EepromEndianness;

			SendReceive(txData, 10, out byte[] rx, 8000);
		}

		
		// -=-=-=-=-=-=-=-=-=-=-=-=-

		private static EepromResult GetErrorFromData(byte[] response)
		{
			StringBuilder errStr = new StringBuilder();
			// Fields are parsed from fixed offsets whatever the status byte says: byte 1 is the
			// error code, bytes 2-3 the address (0x12,0x34 gives 0x1234), and bytes 4 and 5 the
			// expected and actual values.
			var progErr = (EepromProgrammerError)response[1];
			int addr = (response[2] << 8) | response[3];
			byte exp = response[4]; byte act = response[5];

			// Message text is built only when the first byte is 0x7F. Otherwise the result still
			// carries the parsed fields, but with an empty message.
			if (response[0] == 0x7F)
			{
				switch (progErr)
				{
					case EepromProgrammerError.Parser:
						errStr.Append("Parser error: ");
						// For parser errors the sub-code is read from the address high byte,
						// response[2].
						switch (response[2])
						{
							case 0x00: break;
							case 0x01: errStr.Append("Status Done"); break;
							case 0x02: errStr.Append("Null File"); break;
							case 0x03: errStr.Append("EOF Reached"); break;
							case 0x04: errStr.Append("Not Supported"); break;
							case 0x05: errStr.Append("Header not Found"); break;
							case 0x06: errStr.Append("Checksum mismatch"); break;
							case 0x07: errStr.Append("Buffer Length"); break;
							default: errStr.Append("unknown"); break;
						}

						break;

					case EepromProgrammerError.Fileio:
						errStr.Append("FileIO error"); break;

					case EepromProgrammerError.Verification:
						// X4 pads each byte to four hex digits, so 0xAB prints as 00AB.
						errStr.Append($"Verification failed at address: 0x{addr:X4}, read: 0x{act:X4} exp: {exp:X4}");
						break;

					case EepromProgrammerError.Timeout:
						errStr.Append("Target timed out"); break;

					case EepromProgrammerError.TargetIsBusy:
						errStr.Append("Target is busy"); break;

					case EepromProgrammerError.SDcard:
						errStr.Append("SD Card read error"); break;

					case EepromProgrammerError.WriteProtected:
						errStr.Append("Target is write protected"); break;

					case EepromProgrammerError.BufferLengthExceeded:
						errStr.Append("Buffer length exceeded"); break;

					default: errStr.Append($"Unknown error: {progErr}"); break;
				}
			}

			return new EepromResult(progErr, addr, exp, act, errStr.ToString());
		}

		private void InitData()
		{
			ProductId = 84;
			BoardType = UsbBoardType.AurigaRev3;
		}

		public override HardwareDeviceType DeviceType => HardwareDeviceType.UsbDevice_AURIGA;

		protected override void Shutdown()
		{
		}
	}
}
