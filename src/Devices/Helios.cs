/*
 * Drives a USB HID board that switches a supply output (SET_VBATT), reads a current value and
 * exchanges LIN diagnostic requests on four channels. Every command is one 64-byte report whose
 * first byte is a CMD code, and each method checks that the device echoed that code in reply byte
 * 0 before parsing the rest. LIN requests go through SendReceiveLIN, which picks a single-report
 * path or a header, chunk and queue-send sequence by payload size. Replies arrive either inline
 * for all four channels or as four sizes followed by per-channel chunk reads. Most methods rethrow
 * any failure as an Exception whose message starts with the method name in brackets, keeping the
 * original as inner exception.
 */
using GALMEZA.Hardware.Protocols;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace GALMEZA.Hardware.Devices
{
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public class Helios : UsbDeviceBase
	{
		/// <summary>
		/// Command codes sent as byte 0 of each report; the device echoes the same code in byte 0
		/// of its reply.
		/// </summary>
		public enum CMD : int
		{
			// MCU Control (0XA..)
			SET_VBATT = 0xA0,
			READ_CURRENT = 0xA1,
			LIN_SERVICE = 0xA2,
			TXFER_SERVICE_STATUS = 0xA3,
			TXFER_GET_HEADER = 0xA4,
			TXFER_GET_CHUNK = 0xA5,
			TXFER_REINIT = 0xA6,
			FW_INFO = 0xA7,
			LIN_SERVICE_SPECIAL = 0xA8,
			TXFER_ACK = 0xA9,
			LIN_SERVICE_SP_GET_CHUNK = 0xAA,
			LIN_CONFIG_TIMEOUT = 0xAB,
			CMD_LIN_SERVICE_SET_HEADER = 0xAC,
			CMD_LIN_SERVICE_WRITE_CHUNK = 0xAD,
			CMD_LIN_SERVICE_QUEUE_SEND = 0xAE,
			CMD_LIN_CONFIGURE = 0xAF,

			CMD_LIN_SEND_NCOMM_FRAME = 0xB0,

			SYSTEM_RESET = 0xF0,
			BOOTLOAD = 0xF1,
		}

		/// <summary>
		/// Status codes of the file transfer service; GetTransferStatus returns this type.
		/// </summary>
		public enum FILE_HANDLER_STATUS : int
		{
			IDLE = 0x00,
			HEADER_RDY = 0x01,
			CHUNK_RDY = 0x02,
			DONE = 0x03,
			GET_CRC = 0x04,
		}


		/// <summary>
		/// Sets the identity fields for this board type and starts in the disconnected state.
		/// </summary>
		public Helios() : base()
		{
			Name = "Nexora Helios";
			IsConnected = false;
			ProductId = 0x0046;
			BoardType = Hardware.Enums.UsbBoardType.Helios;
		}

		/// <summary>
		/// Enum.Format with "G" gives the member name for a defined code and the decimal number
		/// otherwise, e.g. 0xA7 gives "FW_INFO" but an undefined 0x10 gives "16".
		/// </summary>
		private static String FormatCommand(byte command)
		{
			return Enum.Format(typeof(CMD), (CMD)command, "G");
		}

		/// <summary>
		/// Sends the channel mask, baud rate and checksum mode in a 5-byte report and waits for the
		/// echo.
		/// </summary>
		public void ConfigureLIN(LINConfiguration config, int timeout = 250)
		{
			if (config == null)
			{
				throw new NullReferenceException(nameof(config));
			}

			Byte[] writeBuffer = new byte[64];
			byte j = 0;
			writeBuffer[j++] = (byte)CMD.CMD_LIN_CONFIGURE;
			writeBuffer[j++] = config.ChannelMask;
			// Baud rate goes high byte first, e.g. 19200 (0x4B00) is sent as 0x4B then 0x00.
			writeBuffer[j++] = (byte)(config.Baudrate >> 8);
			writeBuffer[j++] = (byte)(config.Baudrate);
			writeBuffer[j++] = (byte)(config.UseEnhancedChecksum ? 1 : 0);


			try
			{
				// The host waits 120% of the device timeout so the device can time out and answer
				// first, e.g. 250 gives 300.
				int read = SendReceive(writeBuffer, j, out byte[] reply, ((timeout * 120) / 100));  //120% margin.

				// A zero return from SendReceive is treated as a failed transfer; a negative read
				// or null reply skips the echo check and returns without error.
				if (read == 0)
				{
					throw new InvalidOperationException("Could not write/read to the HID endpoint.");
				}
				else if (read > 0 && reply != null)
				{
					j = 0;
					if (reply[j++] != (byte)CMD.CMD_LIN_CONFIGURE)
					{
						throw new InvalidOperationException($"Echo failed. exp: {FormatCommand((byte)CMD.CMD_LIN_CONFIGURE)}, rcvd: {FormatCommand(reply[0])}.");
					}
				}
			}
			catch (Exception e)
			{
				// Every failure, including the echo mismatch above, is rewrapped with the method
				// tag so callers see where it happened.
				throw new Exception($"[ConfigureLIN] ex: {e.Message}", e);
			}
		}

		/// <summary>
		/// The state is sent as one byte, 1 for on and 0 for off.
		/// </summary>
		public void SetVBATT(bool state)
		{
			Byte[] writeBuffer = new byte[64];
			int j = 0;
			writeBuffer[j++] = (byte)CMD.SET_VBATT;
			writeBuffer[j++] = (byte)(state ? 1 : 0);

			try
			{
				int read = SendReceive(writeBuffer, j, out byte[] reply, 500);

				if (read == 0)
				{
					throw new InvalidOperationException("Could not write/read to the HID endpoint.");
				}
				else if (read > 0 && reply != null)
				{
					if (reply[0] != (byte)CMD.SET_VBATT)
					{
						throw new InvalidOperationException($"Echo failed. exp: {FormatCommand((byte)CMD.SET_VBATT)}, rcvd: {FormatCommand(reply[0])}.");
					}
				}
			}
			catch (Exception e)
			{
				throw new Exception($"[SetVBATT] ex: {e.Message}", e);
			}
		}

		/// <summary>
		/// Divides the raw device value by 1000, e.g. a raw 1234 returns 1.234.
		/// </summary>
		public double GetCurrent()
		{
			return ReadCurrent() / 1000.0;
		}

		/// <summary>
		/// Returns the raw integer reading with no scaling.
		/// </summary>
		public int GetCurrentScaled()
		{
			return ReadCurrent();
		}

		/// <summary>
		/// Both public current getters funnel through here, so a failure surfaces as an
		/// "[ReadCurrent]" exception.
		/// </summary>
		private int ReadCurrent()
		{
			Byte[] writeBuffer = new byte[64];
			int j = 0;
			writeBuffer[j++] = (byte)CMD.READ_CURRENT;

			try
			{
				int read = SendReceive(writeBuffer, j, out byte[] reply, 500);

				if (read == 0)
				{
					throw new InvalidOperationException("Could not write/read to the HID endpoint.");
				}
				else if (read >= 8 && reply != null)
				{
					if (reply[0] != (byte)CMD.READ_CURRENT)
					{
						throw new InvalidOperationException($"Echo failed. exp: {FormatCommand((byte)CMD.READ_CURRENT)}, rcvd: {FormatCommand(reply[0])}.");
					}
					// Reply layout after the echo is three single bytes, then the current as a
					// 32-bit big-endian value in bytes 4 to 7, which is why at least 8 bytes must
					// be read.
					j = 1;
					long mcuTemperaure2 = reply[j++];
					long mcuTemperaure1 = reply[j++];
					long boardTemperature = reply[j++];
					// E.g. bytes 0x00 0x00 0x04 0xD2 assemble to 1234.
					long current = (long)reply[j++] << 24;
					current |= (long)reply[j++] << 16;
					current |= (long)reply[j++] << 8;
					current |= (long)reply[j++] << 0;
					return (int)current;
				}
				else
				{
					// A reply shorter than 8 bytes, a negative read or a null reply all end here.
					throw new InvalidOperationException("Bytes read are less than expected.");
				}
			}
			catch (Exception e)
			{
				throw new Exception($"[ReadCurrent] ex: {e.Message}", e);
			}
		}

		/// <summary>
		/// Sends one LIN request on a single channel and parses a single response PDU.
		/// </summary>
		public LIN_PDU LINService(byte channel, LIN_PDU pduIn)
		{
			if (pduIn == null)
			{
				throw new ArgumentNullException(nameof(pduIn));
			}

			// Returned as-is when the read is negative or the reply is null, so the caller gets an
			// unfilled PDU.
			LIN_PDU pOut = new(-1);
			byte[] writeBuffer = new byte[64];
			int j = 0;
			try
			{
				// The check sits inside the try, so the range error is rewrapped with the
				// "[LINService]" tag.
				if (channel >= 4)
				{
					throw new ArgumentOutOfRangeException(nameof(channel), channel, "Channel must be in range from 0-3.");
				}
				// Request header is six bytes (command, channel, NAD, SID, spacing time, size
				// byte) followed by the payload.
				writeBuffer[j++] = (byte)CMD.LIN_SERVICE;
				writeBuffer[j++] = channel;
				writeBuffer[j++] = pduIn.NAD;
				writeBuffer[j++] = pduIn.SID;
				writeBuffer[j++] = pduIn.SpacingTime;
				writeBuffer[j++] = (byte)pduIn.Size;
				if (pduIn.Size > 4095)
				{
					throw new ArgumentException($"LIN Transport Layer supports up to 4095 bytes. Size: {pduIn.Size}", nameof(pduIn.Size));
				}
				Array.Copy(pduIn.Data, 0, writeBuffer, j, pduIn.Size);
				j += pduIn.Size;

				int read = SendReceive(writeBuffer, j, out byte[] reply, 500);

				if (read == 0)
				{
					throw new InvalidOperationException("Could not write/read to the HID endpoint.");

				}
				else if (read > 0 && reply != null)
				{
					j = 0;
					if (reply[j++] != (byte)CMD.LIN_SERVICE)
					{
						throw new InvalidOperationException($"Echo failed. exp: {FormatCommand((byte)CMD.LIN_SERVICE)}, rcvd: {FormatCommand(reply[0])}.");
					}
					else
					{
						// Response after the echo is error, NAD, PCI, RSID and a size byte, then
						// that many data bytes.
						pOut.Error = (LIN_PDU.ERROR)reply[j++];
						pOut.NAD = reply[j++];
						pOut.PCI = reply[j++];
						pOut.RSID = reply[j++];
						pOut.Size = reply[j++];
						pOut.Data = new byte[pOut.Size];
						Array.Copy(reply, j, pOut.Data, 0, pOut.Size);
					}
				}
			}
			catch (Exception e)
			{
				throw new Exception($"[LINService] ex: {e.Message}", e);
			}
			return pOut;
		}

		/// <summary>
		/// Sends BOOTLOAD without checking the reply, then resets the board and optionally
		/// disconnects.
		/// </summary>
		public void EnterBootloader(bool disconnect = true)
		{
			byte[] writeBuffer = new byte[64];
			writeBuffer[0] = (byte)CMD.BOOTLOAD;

			try
			{
				SendReceive(writeBuffer, 1, out byte[]? _, 500);

				// Reset swallows its own exceptions, so the expected failure of a resetting device
				// does not abort the disconnect.
				Reset();

				if (disconnect)
				{
					Disconnect();
				}
			}
			catch (Exception e)
			{
				throw new Exception($"[EnterBootloader] ex: {e.Message}", e);
			}
		}

		/// <summary>
		/// Sends the status query and verifies the echo; a zero-byte read throws.
		/// </summary>
		public FILE_HANDLER_STATUS GetTransferStatus()
		{
			FILE_HANDLER_STATUS ret = FILE_HANDLER_STATUS.IDLE;

			byte[] writeBuffer = new byte[64];
			byte j = 0;
			writeBuffer[j++] = (byte)CMD.TXFER_SERVICE_STATUS;

			try
			{
				int read = SendReceive(writeBuffer, j, out byte[]? reply, 500);

				if (read == 0)
				{
					throw new InvalidOperationException("Could not write/read to the HID endpoint.");

				}
				else if (read > 0 && reply != null)
				{
					j = 0;
					if (reply[j++] != (byte)CMD.TXFER_SERVICE_STATUS)
					{
						throw new InvalidOperationException($"Echo failed. exp: {FormatCommand((byte)CMD.TXFER_SERVICE_STATUS)}, rcvd: {FormatCommand(reply[0])}.");
					}
					ret = FILE_HANDLER_STATUS.IDLE;
				}

			}
			catch (Exception e)
			{
				throw new Exception($"[GetTransferStatus] ex: {e.Message}", e);
			}

			return ret;
		}

		/// <summary>
		/// Sends the header request and verifies the echo; nothing from the reply is returned.
		/// </summary>
		public void FileTransferGetHeader()
		{
			byte[] writeBuffer = new byte[64];
			byte j = 0;
			writeBuffer[j++] = (byte)CMD.TXFER_GET_HEADER;

			try
			{
				int read = SendReceive(writeBuffer, j, out byte[]? reply, 500);

				if (read == 0)
				{
					throw new InvalidOperationException("Could not write/read to the HID endpoint.");

				}
				else if (read > 0 && reply != null)
				{
					j = 0;
					if (reply[j++] != (byte)CMD.TXFER_GET_HEADER)
					{
						throw new InvalidOperationException($"Echo failed. exp: {FormatCommand((byte)CMD.TXFER_GET_HEADER)}, rcvd: {FormatCommand(reply[0])}.");
					}
				}
			}
			catch (Exception e)
			{
				throw new Exception($"[FileTransferGetHeader] ex: {e.Message}", e);
			}
		}

		/// <summary>
		/// Returns the firmware info text the device sends as a length byte followed by that many
		/// ASCII bytes.
		/// </summary>
		public string GetFirmwareInfo()
		{
			Byte[] writeBuffer = new byte[64];
			byte j = 0;
			writeBuffer[j++] = (byte)CMD.FW_INFO;
			try
			{
				int read = SendReceive(writeBuffer, j, out byte[] reply, 500);

				if (read == 0)
				{
					throw new InvalidOperationException("Could not write/read to the HID endpoint.");
				}
				else if (read > 0 && reply != null)
				{
					j = 0;
					if (reply[j++] != (byte)CMD.FW_INFO)
					{
						throw new InvalidOperationException($"Echo failed. exp: {FormatCommand((byte)CMD.FW_INFO)}, rcvd: {FormatCommand(reply[0])}.");
					}
					// The length byte sits right after the echo, e.g. a reply of FW_INFO, 3, 'a',
					// 'b', 'c' yields "abc".
					int length = reply[j++];
					Byte[] infoBytes = new byte[length];
					Array.Copy(reply, j, infoBytes, 0, length);
					return Encoding.ASCII.GetString(infoBytes);
				}
			}
			catch (Exception e)
			{
				throw new Exception($"[GetFirmwareInfo] ex: {e.Message}", e);
			}
			// Reached only when the read was negative or the reply was null.
			return "No FW info available.";
		}

		/// <summary>
		/// LIN Send Receive function, used as the main interface to send and retrieve data from different LIN PDUs
		/// </summary>
		public List<LIN_PDU> SendReceiveLIN(byte channel, LIN_PDU pdu, int timeout = 500)
		{
			List<LIN_PDU> responses = new List<LIN_PDU>();
			// Payloads over 54 bytes take the chunked path (header, chunks of at most 54 bytes,
			// then queue send); smaller ones fit in one 64-byte report after the special service
			// command's 10-byte header. A null pdu throws here before LINServiceSpecial's own null
			// check can run.
			if (pdu.Size > 54)
			{
				// The three steps must run in this order on the same channel: the header announces
				// the total size, the chunks fill the device buffer, and queue send starts the
				// exchange and returns the responses.
				LINServiceSetHeader(channel, pdu);
				LINServiceWriteChunks(channel, pdu);
				try
				{
					responses = LINServiceQueueSend(channel, timeout);
				}
				catch
				{
					throw;
				}
			}
			else
			{
				responses = LINServiceSpecial(channel, pdu, timeout);
			}
			return responses;
		}

		/// <summary>
		/// Sends one LIN frame with a frame ID and data on the given channel and returns one error
		/// code per channel.
		/// </summary>
		public List<HeliosLinChannelError> SendNormalCommunicationFrame(HeliosLinChannel channel, byte frameID, byte[] data, int timeout = 500)
		{
			Byte[] writeBuffer = new byte[64];
			int j = 0;
			writeBuffer[j++] = (byte)CMD.CMD_LIN_SEND_NCOMM_FRAME;
			writeBuffer[j++] = (byte)channel;
			writeBuffer[j++] = frameID;
			// Header is four bytes, so up to 60 data bytes fit in the report.
			writeBuffer[j++] = (byte)data.Length;
			Array.Copy(data, 0, writeBuffer, j, data.Length);
			j += data.Length;

			// No try block here, so failures propagate without a method tag.
			int read = SendReceive(writeBuffer, j, out byte[] reply, ((timeout * 120) / 100));  //120% margin.

			if (read == 0)
			{
				throw new InvalidOperationException("Could not write/read to the HID endpoint.");
			}

			// Stays empty when the read was negative or the reply was null.
			List<HeliosLinChannelError> errors = new();
			if (read > 0 && reply != null)
			{
				if (reply[0] != (byte)CMD.CMD_LIN_SEND_NCOMM_FRAME)
				{
					throw new InvalidOperationException($"Echo failed. exp: {FormatCommand((byte)CMD.CMD_LIN_SEND_NCOMM_FRAME)}, rcvd: {FormatCommand(reply[0])}.");
				}
				//It will return a 4 bytes arrays, one per LIN channel.
				//So even if only 1 channel was configured.
				for (int i = 0; i < 4; i++)
				{ 
					errors.Add((HeliosLinChannelError)reply[1 + i]);
				}
			}
			return errors;
		}

		/// <summary>
		/// Sends a request with its payload and device-side timeout in one report and parses the
		/// multi-channel response.
		/// </summary>
		private List<LIN_PDU> LINServiceSpecial(byte channel, LIN_PDU pdu, int timeout)
		{
			if (pdu == null)
			{
				throw new ArgumentNullException(nameof(pdu));
			}
			Byte[] writeBuffer = new byte[64];
			int j = 0;
			writeBuffer[j++] = (byte)CMD.LIN_SERVICE_SPECIAL;
			writeBuffer[j++] = channel;
			writeBuffer[j++] = pdu.NAD;
			writeBuffer[j++] = pdu.SID;
			writeBuffer[j++] = pdu.SpacingTime;
			// Single size byte; callers reach here only with sizes up to 54 from SendReceiveLIN,
			// or 5 from SetLedState.
			writeBuffer[j++] = (byte)pdu.Size;
			// Device timeout goes as a 32-bit big-endian value, e.g. 500 (0x1F4) is sent as 0x00
			// 0x00 0x01 0xF4.
			writeBuffer[j++] = (byte)(timeout >> 24);
			writeBuffer[j++] = (byte)(timeout >> 16);
			writeBuffer[j++] = (byte)(timeout >> 8);
			writeBuffer[j++] = (byte)(timeout);
			try
			{
				if (pdu.Size > 4095)
				{
					throw new ArgumentException($"LIN Transport Layer supports up to 4095 bytes. Size: {pdu.Size}", nameof(pdu.Size));
				}
				Array.Copy(pdu.Data, 0, writeBuffer, j, pdu.Size);
				j += pdu.Size;
				int read = SendReceive(writeBuffer, j, out byte[] reply, ((timeout * 120) / 100));  //120% margin.

				if (read == 0)
				{
					throw new InvalidOperationException("Could not write/read to the HID endpoint.");
				}
				else if (read > 0 && reply != null)
				{
					j = 0;
					if (reply[j++] != (byte)CMD.LIN_SERVICE_SPECIAL)
					{
						throw new InvalidOperationException($"Echo failed. exp: {FormatCommand((byte)CMD.LIN_SERVICE_SPECIAL)}, rcvd: {FormatCommand(reply[0])}.");
					}
					// Byte 1 selects the reply format: 0xF0 means only sizes follow and data must
					// be pulled in chunks, 0xFF means all four channels' data is inline.
					byte messageType = reply[j++];
					if (messageType == 0xF0)
					{
						// Chunk reads happen inside this try, so their failures carry both the
						// "[LINdataGetChunk]" and "[LINServiceSpecial]" tags.
						return CopyMultipleLINdata(reply, j);
					}
					else if (messageType == 0xFF)
					{
						return CopySingleLINdata(reply, j);
					}
					else
					{
						throw new InvalidOperationException("Not a valid message type response.");
					}
				}
				// Reached when the read was negative or the reply was null.
				throw new InvalidOperationException("No bytes read.");
			}
			catch (Exception e)
			{
				throw new Exception($"[LINServiceSpecial] {e.Message}", e);
			}
		}

		/// <summary>
		/// Parses four consecutive channel records, each being error, NAD, PCI, RSID, a size byte
		/// and that many data bytes, advancing the offset past each record's data.
		/// </summary>
		private static List<LIN_PDU> CopySingleLINdata(byte[] buffer, int offset)
		{
			List<LIN_PDU> ret = new() { new(-1), new(-1), new(-1), new(-1) };
			for (int i = 0; i < 4; i++)
			{
				ret[i].Error = (LIN_PDU.ERROR)buffer[offset++];
				ret[i].NAD = buffer[offset++];
				ret[i].PCI = buffer[offset++];
				ret[i].RSID = buffer[offset++];
				ret[i].Size = buffer[offset++];
				ret[i].Data = new byte[ret[i].Size];
				Array.Copy(buffer, offset, ret[i].Data, 0, ret[i].Size);
				offset += ret[i].Size;
				// DID is the first two data bytes big-endian, e.g. 0x12 0x34 gives 0x1234; shorter
				// payloads get 0.
				if (ret[i].Size >= 2)
				{
					ret[i].DID = (ushort)((ret[i].Data[0] << 8) | (ret[i].Data[1]));
				}
				else
				{
					ret[i].DID = 0;
				}
			}
			return ret;
		}

		/// <summary>
		/// Reads four channel sizes from the reply, then fetches each channel's data from the
		/// device with separate chunk requests.
		/// </summary>
		private List<LIN_PDU> CopyMultipleLINdata(byte[] buffer, int offset)
		{
			List<LIN_PDU> ret = new() { new(-1), new(-1), new(-1), new(-1) };
			int numChannel = 4;
			for (int i = 0; i < numChannel; i++)
			{
				// All four size bytes come first, before any data, so sizes are read in one pass.
				ret[i].Size = buffer[offset++];
			}
			for (int i = 0; i < numChannel; i++)
			{
				ret[i].Data = new byte[ret[i].Size];
			}

			// Channels are fetched one after another; each chunk request is a separate round trip.
			for (int i = 0; i < numChannel; i++)
			{
				int remainingLen = ret[i].Size;
				int index = 0;
				LIN_PDU readRet = new(-1);
				while (remainingLen > 0)
				{
					// Chunks are at most 54 bytes, e.g. a size of 120 is fetched as 54 at index 0,
					// 54 at index 54 and 12 at index 108.
					int sizeToRead = remainingLen > 54 ? 54 : remainingLen;
					readRet = LINdataGetChunk(i, index, sizeToRead);
					Array.Copy(readRet.Data, 0, ret[i].Data, index, sizeToRead);
					remainingLen -= sizeToRead;
					index += sizeToRead;
				}
				// Header fields come from the last chunk read; a channel with size 0 fetches
				// nothing and keeps the defaults of a new LIN_PDU(-1).
				ret[i].Error = readRet.Error;
				ret[i].NAD = readRet.NAD;
				ret[i].PCI = readRet.PCI;
				ret[i].RSID = readRet.RSID;

				//if LIN payload does not exist make it NULL data
				if (ret[i].Size >= 2)
				{
					ret[i].DID = (ushort)((ret[i].Data[0] << 8) | (ret[i].Data[1]));
				}
				else
				{
					ret[i].DID = 0;
				}
			}
			return ret;
		}

		/// <summary>
		/// Requests one piece of a channel's buffered response, given channel, start index and
		/// length as single bytes.
		/// </summary>
		private LIN_PDU LINdataGetChunk(int channel, int index, int size)
		{
			LIN_PDU ret = new(-1);
			Byte[] writeBuffer = new byte[64];
			int j = 0;
			writeBuffer[j++] = (byte)CMD.LIN_SERVICE_SP_GET_CHUNK;
			writeBuffer[j++] = (byte)channel;
			writeBuffer[j++] = (byte)index;
			writeBuffer[j++] = (byte)size;
			try
			{
				int read = SendReceive(writeBuffer, j, out byte[] reply, 500);

				if (read == 0)
				{
					throw new InvalidOperationException("Could not write/read to the HID endpoint.");
				}
				else if (read > 5 && reply != null)
				{
					// Reply is echo, error, NAD, PCI and RSID, then size data bytes; more than 5
					// bytes must be read to proceed.
					j = 0;
					if (reply[j++] != (byte)CMD.LIN_SERVICE_SP_GET_CHUNK)
					{
						throw new InvalidOperationException($"Echo failed. exp: {FormatCommand((byte)CMD.LIN_SERVICE_SP_GET_CHUNK)}, rcvd: {FormatCommand(reply[0])}.");
					}
					else
					{
						ret.Error = (LIN_PDU.ERROR)reply[j++];
						ret.NAD = reply[j++];
						ret.PCI = reply[j++];
						ret.RSID = reply[j++];
						ret.Data = new byte[size];
						Array.Copy(reply, j, ret.Data, 0, size);
						return ret;
					}
				}
				throw new InvalidOperationException("Could not retrieve LIN PDU.");
			}
			catch (Exception e)
			{
				throw new Exception($"[LINdataGetChunk] {e.Message}", e);
			}
		}

		/// <summary>
		/// Announces a large payload to the device before its chunks are written.
		/// </summary>
		private void LINServiceSetHeader(int channel, LIN_PDU pdu)
		{
			Byte[] writeBuffer = new byte[64];
			int j = 0;
			writeBuffer[j++] = (byte)CMD.CMD_LIN_SERVICE_SET_HEADER;
			writeBuffer[j++] = (byte)channel;
			writeBuffer[j++] = pdu.NAD;
			writeBuffer[j++] = pdu.SID;
			writeBuffer[j++] = pdu.SpacingTime;
			// Total size goes as two bytes big-endian, e.g. 120 is sent as 0x00 0x78.
			writeBuffer[j++] = (byte)(pdu.Size >> 8);
			writeBuffer[j++] = (byte)(pdu.Size);
			// Last header byte is the wake-up request flag, 1 or 0.
			writeBuffer[j++] = (byte)(pdu.WakeupRequest ? 1 : 0);
			try
			{
				int read = SendReceive(writeBuffer, j, out byte[] reply, 500);

				if (read == 0)
				{
					throw new InvalidOperationException("Could not write/read to the HID endpoint.");
				}
				else if (read > 0 && reply != null)
				{
					j = 0;
					if (reply[j++] != (byte)CMD.CMD_LIN_SERVICE_SET_HEADER)
					{
						throw new InvalidOperationException($"Echo failed. exp: {FormatCommand((byte)CMD.CMD_LIN_SERVICE_SET_HEADER)}, rcvd: {FormatCommand(reply[0])}.");
					}
					else
						switch (reply[j++])
						{
						case 0: //TXFER_STATUS_SUCCESS
							break;
						case 1: //TXFER_STATUS_CHANNEL_ERROR
							throw new InvalidOperationException("Channel index is out of bounds");
						case 2: //TXFER_STATUS_VALUE_ERROR
							throw new InvalidOperationException("Payload size is greater than LIN buffer size.");
						default:
							throw new InvalidOperationException("Unhandled error.");
						}
				}
			}
			catch (Exception e)
			{
				throw new Exception($"[LINServiceSetHeader] {e.Message}", e);
			}
		}

		/// <summary>
		/// Writes the payload in pieces of at most 54 bytes, each a 6-byte header plus data, so a
		/// report never exceeds 60 bytes.
		/// </summary>
		private void LINServiceWriteChunks(int channel, LIN_PDU pdu)
		{
			Byte[] writeBuffer = new byte[64];
			int full = pdu.Size;
			int size;
			int index = 0;
			while (full > 0)
			{
				// E.g. a 120-byte payload is written as 54, 54 and 12 bytes.
				size = full > 54 ? 54 : full; //Limit the buffer size.
				// The buffer is reused across iterations; only the first 6 + size bytes are sent,
				// so leftover bytes from an earlier chunk are not transmitted.
				writeBuffer[0] = (byte)CMD.CMD_LIN_SERVICE_WRITE_CHUNK;
				writeBuffer[1] = (byte)channel;
				// Start index and chunk length each go as 16-bit big-endian values.
				writeBuffer[2] = (byte)(index >> 8);
				writeBuffer[3] = (byte)(index);
				writeBuffer[4] = (byte)(size >> 8);
				writeBuffer[5] = (byte)(size);
				Array.Copy(pdu.Data, index, writeBuffer, 6, size);
				// Counters advance before the send, so index already points past this chunk if the
				// write throws.
				full -= size;
				index += size;

				try
				{
					// Each chunk waits for its own reply; any status other than 0x00 or 0x03
					// throws and stops the remaining chunks.
					int read = SendReceive(writeBuffer, 6 + size, out byte[] reply, 500);

					if (read == 0)
					{
						throw new InvalidOperationException("Could not write/read to the HID endpoint.");
					}
					else if (read > 0 && reply != null)
					{
						byte i = 0;
						if (reply[i++] != (byte)CMD.CMD_LIN_SERVICE_WRITE_CHUNK)
						{
							throw new InvalidOperationException($"Echo failed. exp: {FormatCommand((byte)CMD.CMD_LIN_SERVICE_WRITE_CHUNK)}, rcvd: {FormatCommand(reply[0])}.");
						}
						else switch (reply[i++])
						{
						case 0x00: //pop(DONE)
							Console.WriteLine("Finished.");
							break;
						case 0x01: //LIN_FUNCTION_ERROR_CHANNEL_INDEX_OUT_OF_BOUNDS:  Channel index is out of bounds
							throw new InvalidOperationException("Channel index is out of bounds");
						case 0x02: //LIN_FUNCTION_ERROR_START_INDEX_AND_SIZE_OUT_OF_BOUNDS: This is beyond the total size of the payload.
							throw new InvalidOperationException("Payload index and size out of bounds.");
						case 0x03: //LIN_FUNCTION_ERROR_UNEXPECTED_IN_PROGRESS: pop(IN_PROGRESS)
							Console.WriteLine("In progress...");
							break;
						default:
							throw new InvalidOperationException("Unhandled error.");
						}
					}
				}
				catch (Exception ex)
				{
					throw new Exception($"[LINServiceWriteChunks] ex: {ex.Message}", ex);
				}
			}
		}

		/// <summary>
		/// Starts the exchange for the buffered payload and returns the responses in the same two
		/// formats as LINServiceSpecial.
		/// </summary>
		private List<LIN_PDU> LINServiceQueueSend(int channel, int timeout)
		{
			Byte[] writeBuffer = new byte[64];
			int j = 0;
			writeBuffer[j++] = (byte)CMD.CMD_LIN_SERVICE_QUEUE_SEND;
			writeBuffer[j++] = (byte)channel;
			// Device timeout as a 32-bit big-endian value, with the host waiting 120% of it.
			writeBuffer[j++] = (byte)(timeout >> 24);
			writeBuffer[j++] = (byte)(timeout >> 16);
			writeBuffer[j++] = (byte)(timeout >> 8);
			writeBuffer[j++] = (byte)(timeout);
			try
			{
				int read = SendReceive(writeBuffer, j, out byte[] reply, ((timeout * 120) / 100));  //120% margin.

				if (read == 0)
				{
					throw new InvalidOperationException("Could not write/read to the HID endpoint.");
				}
				else if (read > 0 && reply != null)
				{
					j = 0;
					if (reply[j++] != (byte)CMD.CMD_LIN_SERVICE_QUEUE_SEND)
					{
						throw new InvalidOperationException($"Echo failed. exp: {FormatCommand((byte)CMD.CMD_LIN_SERVICE_QUEUE_SEND)}, rcvd: {FormatCommand(reply[0])}.");
					}
					else
					{
						// 0xF0 means per-channel sizes with data fetched by chunk requests, 0xFF
						// means four inline records.
						byte rspType = reply[j++];
						if (rspType == 0xF0)
						{
							return CopyMultipleLINdata(reply, j);
						}
						else if (rspType == 0xFF)
						{
							return CopySingleLINdata(reply, j);
						}
						else
						{
							throw new InvalidOperationException("Not a valid message type response.");
						}
					}
				}
				throw new InvalidOperationException("No bytes read.");
			}
			catch (Exception e)
			{
				throw new Exception($"[LINServiceQueueSend] ex: {e.Message}", e);
			}
		}


		/// <summary>
		/// Sends a 32-bit big-endian timeout value to the device and checks the echo.
		/// </summary>
		public void LINConfigureTimeout(int timeout)
		{
			try
			{
				byte[] writeBuffer = new byte[64];
				int j = 0;
				writeBuffer[j++] = (byte)CMD.LIN_CONFIG_TIMEOUT;
				writeBuffer[j++] = (byte)(timeout >> 24);
				writeBuffer[j++] = (byte)(timeout >> 16);
				writeBuffer[j++] = (byte)(timeout >> 8);
				writeBuffer[j++] = (byte)(timeout);
				// Unlike the other commands, any non-positive read counts as a failure here.
				if (SendReceive(writeBuffer, j, out byte[] reply, 500) <= 0)
				{
					throw new InvalidOperationException("Could not write/read to the HID endpoint.");
				}
				else if (reply[0] != (byte)CMD.LIN_CONFIG_TIMEOUT)
				{
					throw new InvalidOperationException($"Echo failed. exp: {FormatCommand((byte)CMD.LIN_CONFIG_TIMEOUT)}, rcvd: {FormatCommand(reply[0])}.");
				}
			}
			catch (Exception e)
			{
				throw new Exception($"[LINConfigureTimeout] ex: {e.Message}", e);
			}
		}

		/// <summary>
		/// Sends SYSTEM_RESET without checking the reply and rethrows any failure with a tag.
		/// </summary>
		public void SystemReset()
		{
			try
			{
				byte[] writeBuffer = new byte[64];
				int j = 0;
				writeBuffer[j++] = (byte)CMD.SYSTEM_RESET;
				SendReceive(writeBuffer, j, out byte[]? _, 500);
			}
			catch (Exception e)
			{
				throw new Exception($"[SystemReset] ex: {e.Message}", e);
			}
		}

		/// <summary>
		/// Sends the same reset command as SystemReset but ignores every exception.
		/// </summary>
		public void Reset()
		{
			try
			{
				byte[] writeBuffer = new byte[64];
				int j = 0;
				writeBuffer[j++] = (byte)CMD.SYSTEM_RESET;
				SendReceive(writeBuffer, j, out byte[]? _, 500);
			}
			catch (Exception)
			{
				//the system will have been reset prior to return of this call. expect an error.
			}
		}

		/// <summary>
		/// Builds a 5-byte request carrying the I/O mask and the CE mask (default 0xFF) and sends
		/// it through the single-report path with a 500 ms device timeout.
		/// </summary>
		public void SetLedState(byte channel, byte nad, byte IOMask, byte CEMask = 0xFF)
		{
			LIN_PDU ledInfo = new LIN_PDU(-1)
			{
				NAD = nad,
				SID = 0x2F,
				Size = 5,
				SpacingTime = 0,
			};

			ledInfo.Data = new byte[ledInfo.Size];

			ledInfo.Data[0] = 0x02;
			ledInfo.Data[1] = 0x00;
			ledInfo.Data[2] = 0x03;
			ledInfo.Data[3] = IOMask;
			ledInfo.Data[4] = CEMask;

			// The responses are discarded; failures still throw with the "[LINServiceSpecial]"
			// tag.
			LINServiceSpecial(channel, ledInfo, 500);
		}

        /// <summary>
        /// Turns the supply output off when the device shuts down, logging errors instead of
        /// throwing so shutdown can complete.
        /// </summary>
        protected override void Shutdown()
		{
			try
			{
				SetVBATT(false);
			}
			catch (Exception e)
			{
				Log.Error(e, "Helios Dispose ex: {Message}", e.Message);
			}
		}
	}
}
