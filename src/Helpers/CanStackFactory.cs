/*
 * Builds the command bytes sent to a CAN device, and parses one received message into a
 * CanStackFrame. Each Tx method fills a new buffer and returns it with the number of bytes
 * written, and that count is often smaller than the buffer, so a sender must use only the first
 * Item2 bytes. The first byte is always a CanCommands code. In all but TxCANDeleteAllSlots the
 * channel comes next, except in TxCreateLockMessage, where the slot comes first. Multi-byte values
 * are written most significant byte first, and a byte cast keeps only the low bits. The methods
 * share no state, so they can be called in any order.
 */
using System;
using GALMEZA.Hardware.Protocols;

namespace GALMEZA.Hardware.Helpers
{
	public static class CanStackFactory
	{
		/// <summary>
		/// Builds a 15-byte configure command. Baudrate goes in one byte and Timeout in two, so
		/// only their low 8 and 16 bits are sent. ID takes four bytes, so 0x12345678 becomes 12 34
		/// 56 78.
		/// </summary>
		public static Tuple<byte[], int> TxConfigureCAN(int canChannel, CanStackConfig config)
		{
			if (config == null)
			{
				throw new ArgumentNullException(nameof(config));
			}
			byte[] data = new byte[255];
			int len = 0;
			data[len++] = (byte)CanCommands.CMD_CAN_CONFIGURE;
			data[len++] = (byte)canChannel;
			data[len++] = (byte)config.Baudrate;
			data[len++] = (byte)(config.UseRTR ? 1 : 0);
			data[len++] = (byte)(config.UseFlowControl ? 1 : 0);
			data[len++] = (byte)(config.WaitTimeoutFinish ? 1 : 0);
			data[len++] = (byte)(config.Timeout >> 8);
			data[len++] = (byte)config.Timeout;
			data[len++] = (byte)(config.ID >> 24);
			data[len++] = (byte)(config.ID >> 16);
			data[len++] = (byte)(config.ID >> 8);
			data[len++] = (byte)config.ID;
			data[len++] = (byte)(config.DelayACK_FC ? 1 : 0);
			data[len++] = (byte)(config.LegacyMFRX ? 1 : 0);
			data[len++] = config.SeparationTime;
			return new Tuple<byte[], int>(data, len);
		}

		/// <summary>
		/// The layout is command, channel, four ID bytes, one DLC byte and then DLC bytes of Data,
		/// so DLC 8 gives a 15-byte result. DLC is both the length byte and the copy count.
		/// Array.Copy throws ArgumentException if Data holds fewer than DLC bytes, or if DLC is
		/// more than the 248 bytes left in the buffer.
		/// </summary>
		public static Tuple<byte[], int> TxSendCANFrame(int canChannel, CanFrame outFrame)
		{
			if (outFrame == null)
			{
				throw new ArgumentNullException(nameof(outFrame));
			}
			byte[] data = new byte[255];
			int len = 0;
			data[len++] = (byte)CanCommands.CMD_CAN_SEND_FRAME;
			data[len++] = (byte)canChannel;
			data[len++] = (byte)(outFrame.ID >> 24);
			data[len++] = (byte)(outFrame.ID >> 16);
			data[len++] = (byte)(outFrame.ID >> 8);
			data[len++] = (byte)outFrame.ID;
			data[len++] = (byte)outFrame.DLC;
			Array.Copy(outFrame.Data, 0, data, len, outFrame.DLC);
			return new Tuple<byte[], int>(data, len + outFrame.DLC);
		}

		/// <summary>
		/// This is the TxSendCANFrame layout with the slot and a two-byte period placed after the
		/// channel, giving a 10-byte header. A Period above 65535 loses its upper bits: 70000 is
		/// sent as 0x11 0x70.
		/// </summary>
		public static Tuple<byte[], int> TxSendPeriodicCANFrame(int canChannel, CanFrame outFrame)
		{
			if (outFrame == null)
			{
				throw new ArgumentNullException(nameof(outFrame));
			}
			byte[] data = new byte[255];
			int len = 0;
			data[len++] = (byte)CanCommands.CMD_CAN_SEND_PERIODIC_FRAME;
			data[len++] = (byte)canChannel;
			data[len++] = outFrame.Slot;
			data[len++] = (byte)(outFrame.Period >> 8);
			data[len++] = (byte)outFrame.Period;
			data[len++] = (byte)(outFrame.ID >> 24);
			data[len++] = (byte)(outFrame.ID >> 16);
			data[len++] = (byte)(outFrame.ID >> 8);
			data[len++] = (byte)outFrame.ID;
			data[len++] = (byte)outFrame.DLC;
			Array.Copy(outFrame.Data, 0, data, len, outFrame.DLC);
			return new Tuple<byte[], int>(data, len + outFrame.DLC);
		}

		/// <summary>
		/// Four one-byte counter values (min, max, pos, inc) sit between the period and the ID,
		/// giving a 14-byte header. The buffer is only 64 bytes, so DLC can be at most 50 here.
		/// </summary>
		public static Tuple<byte[], int> TxSendPeriodicCounter(int canChannel, CanFrame outFrame, int min, int max, int pos, int inc)
		{
			if (outFrame == null)
			{
				throw new ArgumentNullException(nameof(outFrame));
			}
			byte[] data = new byte[64];
			int len = 0;
			data[len++] = (byte)CanCommands.CMD_CAN_SEND_PERIODIC_CNTER;
			data[len++] = (byte)canChannel;
			data[len++] = outFrame.Slot;
			data[len++] = (byte)(outFrame.Period >> 8);
			data[len++] = (byte)outFrame.Period;
			data[len++] = (byte)min;
			data[len++] = (byte)max;
			data[len++] = (byte)pos;
			data[len++] = (byte)inc;
			data[len++] = (byte)(outFrame.ID >> 24);
			data[len++] = (byte)(outFrame.ID >> 16);
			data[len++] = (byte)(outFrame.ID >> 8);
			data[len++] = (byte)outFrame.ID;
			data[len++] = (byte)outFrame.DLC;
			Array.Copy(outFrame.Data, 0, data, len, outFrame.DLC);
			return new Tuple<byte[], int>(data, len + outFrame.DLC);
		}

		/// <summary>
		/// Six bytes: the command, the channel and the four-byte ID.
		/// </summary>
		public static Tuple<byte[], int> TxFlagDiagnosticID(int canChannel, int txId)
		{
			byte[] data = new byte[32];
			int len = 0;
			data[len++] = (byte)CanCommands.CMD_CAN_ADD_DIAGNOSTIC_IDS;
			data[len++] = (byte)canChannel;
			data[len++] = (byte)(txId >> 24);
			data[len++] = (byte)(txId >> 16);
			data[len++] = (byte)(txId >> 8);
			data[len++] = (byte)txId;
			return new Tuple<byte[], int>(data, len);
		}

		/// <summary>
		/// This filter prefix is shared by the receive commands: a mask byte, Retick as 0 or 1,
		/// then exactly eight Pattern bytes. Pattern must hold at least eight bytes or Array.Copy
		/// throws. The four-byte timeout follows, for 16 bytes in all.
		/// </summary>
		public static Tuple<byte[], int> TxReceiveCANFrame(int canChannel, DataFilter myFilter, int timeout)
		{
			if (myFilter == null)
			{
				throw new ArgumentNullException(nameof(myFilter));
			}
			byte[] data = new byte[255];
			int len = 0;
			data[len++] = (byte)CanCommands.CMD_CAN_RECEIVE_FRAME;
			data[len++] = (byte)canChannel;
			data[len++] = myFilter.Mask;
			data[len++] = (byte)(myFilter.Retick ? 1 : 0);
			Array.Copy(myFilter.Pattern, 0, data, len, 8);
			len += 8;
			data[len++] = (byte)(timeout >> 24);
			data[len++] = (byte)(timeout >> 16);
			data[len++] = (byte)(timeout >> 8);
			data[len++] = (byte)timeout;
			return new Tuple<byte[], int>(data, len);
		}

		/// <summary>
		/// The slot goes after the channel, and the filter's own ID is appended after the timeout,
		/// for 21 bytes in all.
		/// </summary>
		public static Tuple<byte[], int> TxReceiveCANFrameAsync(int canChannel, int slot, int timeout, DataFilter myFilter)
		{
			if (myFilter == null)
			{
				throw new ArgumentNullException(nameof(myFilter));
			}
			byte[] data = new byte[255];
			int len = 0;
			data[len++] = (byte)CanCommands.CMD_CAN_RECEIVE_ASYNC;
			data[len++] = (byte)canChannel;
			data[len++] = (byte)slot;
			data[len++] = myFilter.Mask;
			data[len++] = (byte)(myFilter.Retick ? 1 : 0);
			Array.Copy(myFilter.Pattern, 0, data, len, 8);
			len += 8;
			data[len++] = (byte)(timeout >> 24);
			data[len++] = (byte)(timeout >> 16);
			data[len++] = (byte)(timeout >> 8);
			data[len++] = (byte)timeout;
			data[len++] = (byte)(myFilter.ID >> 24);
			data[len++] = (byte)(myFilter.ID >> 16);
			data[len++] = (byte)(myFilter.ID >> 8);
			data[len++] = (byte)myFilter.ID;
			return new Tuple<byte[], int>(data, len);
		}

		/// <summary>
		/// Three bytes: the command, the channel and the slot. TxCANDeleteSlot and TxGetSlotStatus
		/// use the same shape with their own command codes.
		/// </summary>
		public static Tuple<byte[], int> TxReadSlot(int canChannel, int slot)
		{
			byte[] data = new byte[255];
			int len = 0;
			data[len++] = (byte)CanCommands.CMD_CAN_READ_ASYNC_SLOT;
			data[len++] = (byte)canChannel;
			data[len++] = (byte)slot;
			return new Tuple<byte[], int>(data, len);
		}

		/// <summary>
		/// The 12-byte filter prefix comes first, then the frame's ID, DLC and data, and the
		/// frame's own four-byte Timeout last. With DLC 8 the result is 12 + 5 + 8 + 4 = 29 bytes.
		/// </summary>
		public static Tuple<byte[], int> TxSendReceiveCANFrame(int canChannel, CanFrame outFrame, DataFilter myFilter)
		{
			if (outFrame == null)
			{
				throw new ArgumentNullException(nameof(outFrame));
			}
			if (myFilter == null)
			{
				throw new ArgumentNullException(nameof(myFilter));
			}
			byte[] data = new byte[255];
			int len = 0;
			data[len++] = (byte)CanCommands.CMD_CAN_SEND_RECEIVE;
			data[len++] = (byte)canChannel;
			data[len++] = myFilter.Mask;
			data[len++] = (byte)(myFilter.Retick ? 1 : 0);
			Array.Copy(myFilter.Pattern, 0, data, len, 8);
			len += 8;
			data[len++] = (byte)(outFrame.ID >> 24);
			data[len++] = (byte)(outFrame.ID >> 16);
			data[len++] = (byte)(outFrame.ID >> 8);
			data[len++] = (byte)outFrame.ID;
			data[len++] = (byte)outFrame.DLC;
			Array.Copy(outFrame.Data, 0, data, len, outFrame.DLC);
			// len must move past the copied data here, because the Timeout bytes are written after
			// it.
			len += outFrame.DLC;
			data[len++] = (byte)(outFrame.Timeout >> 24);
			data[len++] = (byte)(outFrame.Timeout >> 16);
			data[len++] = (byte)(outFrame.Timeout >> 8);
			data[len++] = (byte)outFrame.Timeout;
			return new Tuple<byte[], int>(data, len);
		}

		/// <summary>
		/// The 22-byte header is the filter prefix followed by the Timeout, ID and a two-byte DLC,
		/// all taken from the first frame only. Frames must hold at least NumFrames entries, each
		/// with eight or more data bytes. With 3 frames the result is 22 + 6 + 7 + 7 = 42 bytes,
		/// and the 4096-byte buffer fits up to 582 frames.
		/// </summary>
		public static Tuple<byte[], int> TxSendReceiveCANMultiframe(byte canChannel, CanStackFrame outFrames, DataFilter myFilter)
		{
			if (outFrames == null)
			{
				throw new ArgumentNullException(nameof(outFrames));
			}
			if (myFilter == null)
			{
				throw new ArgumentNullException(nameof(myFilter));
			}
			byte[] data = new byte[4096];
			int len = 0;
			data[len++] = (byte)CanCommands.CMD_CAN_SEND_RECEIVE_MF;
			data[len++] = canChannel;
			data[len++] = myFilter.Mask;
			data[len++] = (byte)(myFilter.Retick ? 1 : 0);
			Array.Copy(myFilter.Pattern, 0, data, len, 8);
			len += 8;
			CanFrame first = outFrames.Frames[0];
			data[len++] = (byte)(first.Timeout >> 24);
			data[len++] = (byte)(first.Timeout >> 16);
			data[len++] = (byte)(first.Timeout >> 8);
			data[len++] = (byte)first.Timeout;
			data[len++] = (byte)(first.ID >> 24);
			data[len++] = (byte)(first.ID >> 16);
			data[len++] = (byte)(first.ID >> 8);
			data[len++] = (byte)first.ID;
			// The DLC is sent in two bytes, high byte first, so lengths above 255 fit.
			data[len++] = (byte)(first.DLC >> 8);
			data[len++] = (byte)first.DLC;

			for (int i = 0; i < outFrames.NumFrames; i++)
			{
				if (i == 0)
				{
					//Payload data of first frame contains a header of size 2
					Array.Copy(outFrames.Frames[i].Data, 2, data, len, 6);
					len += 6;
				}
				else
				{
					// Each later frame drops its first data byte and adds the remaining seven.
					Array.Copy(outFrames.Frames[i].Data, 1, data, len, 7);
					len += 7;
				}
			}
			return new Tuple<byte[], int>(data, len);
		}

		/// <summary>
		/// As TxSendReceiveCANMultiframe, with the header taken from <paramref name="options"/> and
		/// the whole payload (its length as the two-byte DLC) in place of the frames' data.
		/// </summary>
		public static Tuple<byte[], int> TxSendReceiveCANMultiframePayload(byte canChannel, CanOperationProperties options, byte[] payload, DataFilter myFilter)
		{
			if (options == null)
			{
				throw new ArgumentNullException(nameof(options));
			}
			if (payload == null)
			{
				throw new ArgumentNullException(nameof(payload));
			}
			if (myFilter == null)
			{
				throw new ArgumentNullException(nameof(myFilter));
			}
			// The buffer is sized to the 22-byte header plus the payload, so the returned count
			// always equals the buffer length. A payload longer than 65535 bytes is still copied
			// whole, but its length bytes keep only the low 16 bits.
			byte[] data = new byte[22 + payload.Length];
			int len = 0;
			data[len++] = (byte)CanCommands.CMD_CAN_SEND_RECEIVE_MF;
			data[len++] = canChannel;
			data[len++] = myFilter.Mask;
			data[len++] = (byte)(myFilter.Retick ? 1 : 0);
			Array.Copy(myFilter.Pattern, 0, data, len, 8);
			len += 8;
			data[len++] = (byte)(options.Timeout >> 24);
			data[len++] = (byte)(options.Timeout >> 16);
			data[len++] = (byte)(options.Timeout >> 8);
			data[len++] = (byte)options.Timeout;
			data[len++] = (byte)(options.ID >> 24);
			data[len++] = (byte)(options.ID >> 16);
			data[len++] = (byte)(options.ID >> 8);
			data[len++] = (byte)options.ID;
			data[len++] = (byte)(payload.Length >> 8);
			data[len++] = (byte)payload.Length;
			Array.Copy(payload, 0, data, len, payload.Length);
			len += payload.Length;
			return new Tuple<byte[], int>(data, len);
		}

		/// <summary>
		/// Same byte layout as TxSendCANFrame, with only the command code different.
		/// </summary>
		public static Tuple<byte[], int> TxSendCANFDFrame(int canChannel, CanFrame outFrame)
		{
			if (outFrame == null)
			{
				throw new ArgumentNullException(nameof(outFrame));
			}
			byte[] data = new byte[255];
			int len = 0;
			data[len++] = (byte)CanCommands.CMD_CAN_SEND_CAN_FD;
			data[len++] = (byte)canChannel;
			data[len++] = (byte)(outFrame.ID >> 24);
			data[len++] = (byte)(outFrame.ID >> 16);
			data[len++] = (byte)(outFrame.ID >> 8);
			data[len++] = (byte)outFrame.ID;
			data[len++] = (byte)outFrame.DLC;
			Array.Copy(outFrame.Data, 0, data, len, outFrame.DLC);
			return new Tuple<byte[], int>(data, len + outFrame.DLC);
		}

		/// <summary>
		/// Same byte layout as TxSendPeriodicCANFrame, under the CAN FD command code.
		/// </summary>
		public static Tuple<byte[], int> TxSendPeriodicCANFDFrame(int canChannel, CanFrame outFrame)
		{
			if (outFrame == null)
			{
				throw new ArgumentNullException(nameof(outFrame));
			}
			byte[] data = new byte[255];
			int len = 0;
			data[len++] = (byte)CanCommands.CMD_CAN_SEND_PERIODIC_CAN_FD;
			data[len++] = (byte)canChannel;
			data[len++] = outFrame.Slot;
			data[len++] = (byte)(outFrame.Period >> 8);
			data[len++] = (byte)outFrame.Period;
			data[len++] = (byte)(outFrame.ID >> 24);
			data[len++] = (byte)(outFrame.ID >> 16);
			data[len++] = (byte)(outFrame.ID >> 8);
			data[len++] = (byte)outFrame.ID;
			data[len++] = (byte)outFrame.DLC;
			Array.Copy(outFrame.Data, 0, data, len, outFrame.DLC);
			return new Tuple<byte[], int>(data, len + outFrame.DLC);
		}

		/// <summary>
		/// Four bytes, with the new DLC split high byte first: 300 becomes 0x01 0x2C.
		/// </summary>
		public static Tuple<byte[], int> TxSetCANMultiframeCustomDLC(byte canChannel, int newDLC)
		{
			byte[] data = new byte[32];
			int len = 0;
			data[len++] = (byte)CanCommands.CMD_CAN_SET_CUSTOM_DLC;
			data[len++] = canChannel;
			data[len++] = (byte)(newDLC >> 8);
			data[len++] = (byte)newDLC;
			return new Tuple<byte[], int>(data, len);
		}

		public static Tuple<byte[], int> TxCANDeleteSlot(byte canChannel, int slot)
		{
			byte[] data = new byte[16];
			int len = 0;
			data[len++] = (byte)CanCommands.CMD_CAN_DELETE_SLOT;
			data[len++] = canChannel;
			data[len++] = (byte)slot;
			return new Tuple<byte[], int>(data, len);
		}

		/// <summary>
		/// The only command without a channel byte, so the count returned is 1.
		/// </summary>
		public static Tuple<byte[], int> TxCANDeleteAllSlots()
		{
			byte[] data = new byte[8];
			int len = 0;
			data[len++] = (byte)CanCommands.CMD_CAN_DELETE_ALL_SLOTS;
			return new Tuple<byte[], int>(data, len);
		}

		public static Tuple<byte[], int> TxGetSlotStatus(int canChannel, int slot)
		{
			byte[] data = new byte[16];
			int len = 0;
			data[len++] = (byte)CanCommands.CMD_CAN_SLOT_STATUS;
			data[len++] = (byte)canChannel;
			data[len++] = (byte)slot;
			return new Tuple<byte[], int>(data, len);
		}

		/// <summary>
		/// Here the slot is the second byte and the channel the third. After the outgoing frame's
		/// period, ID, DLC and data come the incoming frame's ID, DLC and data, then one mask byte.
		/// Both frames' Data must hold at least their DLC bytes.
		/// </summary>
		public static Tuple<byte[], int> TxCreateLockMessage(byte canChannel, CanFrame outFrame, CanFrame inFrame, int mask)
		{
			if (outFrame == null)
			{
				throw new ArgumentNullException(nameof(outFrame));
			}
			if (inFrame == null)
			{
				throw new ArgumentNullException(nameof(inFrame));
			}
			byte[] data = new byte[255];
			int len = 0;
			data[len++] = (byte)CanCommands.CMD_CAN_LOCK_MESSAGE;
			data[len++] = outFrame.Slot;
			data[len++] = canChannel;
			data[len++] = (byte)(outFrame.Period >> 8);
			data[len++] = (byte)outFrame.Period;
			data[len++] = (byte)(outFrame.ID >> 24);
			data[len++] = (byte)(outFrame.ID >> 16);
			data[len++] = (byte)(outFrame.ID >> 8);
			data[len++] = (byte)outFrame.ID;
			data[len++] = (byte)outFrame.DLC;
			Array.Copy(outFrame.Data, 0, data, len, outFrame.DLC);
			len += outFrame.DLC;
			data[len++] = (byte)(inFrame.ID >> 24);
			data[len++] = (byte)(inFrame.ID >> 16);
			data[len++] = (byte)(inFrame.ID >> 8);
			data[len++] = (byte)inFrame.ID;
			data[len++] = (byte)inFrame.DLC;
			Array.Copy(inFrame.Data, 0, data, len, inFrame.DLC);
			len += inFrame.DLC;
			data[len++] = (byte)mask;
			return new Tuple<byte[], int>(data, len);
		}

		/// <summary>
		/// With an 8-byte header (command, channel, slot, ID, DLC) and a 127-byte buffer, DLC can
		/// be at most 119.
		/// </summary>
		public static Tuple<byte[], int> TxSlotWriteMemory(byte canChannel, CanFrame outFrame)
		{
			if (outFrame == null)
			{
				throw new ArgumentNullException(nameof(outFrame));
			}
			byte[] data = new byte[127];
			int len = 0;
			data[len++] = (byte)CanCommands.CMD_CAN_WRITE_MEMORY;
			data[len++] = canChannel;
			data[len++] = outFrame.Slot;
			data[len++] = (byte)(outFrame.ID >> 24);
			data[len++] = (byte)(outFrame.ID >> 16);
			data[len++] = (byte)(outFrame.ID >> 8);
			data[len++] = (byte)outFrame.ID;
			data[len++] = (byte)outFrame.DLC;
			Array.Copy(outFrame.Data, 0, data, len, outFrame.DLC);
			return new Tuple<byte[], int>(data, len + outFrame.DLC);
		}

		/// <summary>
		/// Exactly four frames are required. Only the first frame's Period is sent, followed by the
		/// message count and then each frame's ID, DLC and data in turn. Four frames with DLC 8
		/// give 5 + 4 × 13 = 57 bytes.
		/// </summary>
		public static Tuple<byte[], int> TxSetTestMode(byte canChannel, int mssgNum, CanFrame[] outFrames)
		{
			if (outFrames == null)
			{
				throw new ArgumentNullException(nameof(outFrames));
			}
			if (outFrames.Length != 4)
			{
				throw new ArgumentOutOfRangeException("Length", outFrames.Length, "Can Frames Count is different than 4.");
			}
			byte[] data = new byte[4096];
			int len = 0;
			data[len++] = (byte)CanCommands.CMD_CAN_SET_TESTMODE;
			data[len++] = canChannel;
			data[len++] = (byte)(outFrames[0].Period >> 8);
			data[len++] = (byte)outFrames[0].Period;
			data[len++] = (byte)mssgNum;
			for (int i = 0; i < 4; i++)
			{
				data[len++] = (byte)(outFrames[i].ID >> 24);
				data[len++] = (byte)(outFrames[i].ID >> 16);
				data[len++] = (byte)(outFrames[i].ID >> 8);
				data[len++] = (byte)outFrames[i].ID;
				data[len++] = (byte)outFrames[i].DLC;
				Array.Copy(outFrames[i].Data, 0, data, len, outFrames[i].DLC);
				len += outFrames[i].DLC;
			}
			return new Tuple<byte[], int>(data, len);
		}

		public static Tuple<byte[], int> TxStopTestMode(byte canChannel)
		{
			byte[] data = new byte[16];
			int len = 0;
			data[len++] = (byte)CanCommands.CMD_CAN_STOP_TESTMODE;
			data[len++] = canChannel;
			return new Tuple<byte[], int>(data, len);
		}

		/// <summary>
		/// Parses a received message into a CanStackFrame. If fewer than 3 bytes are counted, the
		/// frame count is zero, or the bytes are too few for that count, it returns the unfilled
		/// result created at the start. Only the first frame gets an ID and a DLC, but every frame
		/// gets eight data bytes.
		/// </summary>
		public static CanStackFrame GetCanStackFrame(byte[] rxMssg, int rxCount, int canStackVersion)
		{
			CanStackFrame result = new CanStackFrame();
			if (rxCount < 3)
			{
				return result;
			}
			// rxCount may claim more bytes than the array holds, so the checks below use the
			// smaller of the two.
			int available = Math.Min(rxCount, rxMssg.Length);
			int numFrames = rxMssg[2];
			int frameStart = 3;
			// From version 2 on, the frame count takes two bytes with byte 3 as the high byte, so
			// bytes 05 01 give 261. Frame data then starts at byte 4 instead of byte 3.
			if (canStackVersion >= 2)
			{
				if (available < 4)
				{
					return result;
				}
				numFrames |= rxMssg[3] << 8;
				frameStart = 4;
			}
			if (numFrames == 0)
			{
				return result;
			}
			// Needs 5 bytes for the ID and DLC plus 8 per frame: a version 1 message with 2 frames
			// needs at least 3 + 5 + 16 = 24 bytes.
			if (frameStart + 5 + numFrames * 8 > available)
			{
				return result;
			}
			// NumFrames is set before CreateFrames is called, and both happen before Frames is
			// indexed.
			result.NumFrames = numFrames;
			result.CreateFrames();
			// The ID is read back most significant byte first, the same order the Tx methods use
			// to write it.
			result.Frames[0].ID = rxMssg[frameStart++] << 24;
			result.Frames[0].ID |= rxMssg[frameStart++] << 16;
			result.Frames[0].ID |= rxMssg[frameStart++] << 8;
			result.Frames[0].ID |= rxMssg[frameStart++];
			result.Frames[0].DLC = rxMssg[frameStart++];

			for (int i = 0; i < result.NumFrames; i++)
			{
				Array.Copy(rxMssg, frameStart, result.Frames[i].Data, 0, 8);
				frameStart += 8;
			}
			return result;
		}
		public static CanStackFrame GetCanFDStackFrame(byte[] rxMssg, int rxCount)
		{
			throw new NotImplementedException("Send Receive CAN FD not implemented!");
		}
	}
}
