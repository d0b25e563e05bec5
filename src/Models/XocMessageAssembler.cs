/*
 * Wraps an outgoing payload in a frame and pulls the data out of a received frame. AssembleMessage
 * writes STX, a zero byte, a two-byte big-endian length, the payload, ETX and 0xFF.
 * DisassembleMessage checks STX, the length and ETX, then returns the bytes from index 5. Both
 * methods set their ref count to the length of the array they return.
 */
namespace GALMEZA.Hardware.Models
{
    using System;
    using System.Collections.Generic;

    public static class XocMessageAssembler
    {
        public const byte MessageStart = 0x02;
        public const byte MessageEnd = 0x03;
        public const int ControlBytesCount = 7;

        /// <summary>
        /// Only the first txCount bytes of txMssg are framed, and a count of zero or less throws.
        /// </summary>
        public static byte[] AssembleMessage(byte[] txMssg, ref int txCount)
        {
            if (txMssg == null)
            {
                throw new ArgumentNullException(nameof(txMssg));
            }

            if (txCount <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(txCount), txCount, "Tx size must be greater than zero.");
            }

            if (txCount > txMssg.Length)
            {
                throw new ArgumentOutOfRangeException($"Tx Count is greater than actual payload size. {txCount} > {txMssg.Length}");
            }

            List<byte> newMssg = new List<byte>();
            // The length field is one less than the payload count, so 3 payload bytes give 0x00
            // 0x02.
            int lengthField = txCount - 1;
            newMssg.Add(MessageStart);
            newMssg.Add(0x00);
            newMssg.Add((byte)((lengthField >> 8) & 0xFF)); // High Byte
            newMssg.Add((byte)(lengthField & 0xFF)); // Low Byte
            if (txMssg != null)
            {
                for (int i = 0; i < txCount; i++)
                {
                    newMssg.Add(txMssg[i]);
                }
            }

            newMssg.Add(MessageEnd);
            newMssg.Add(0xFF);
            // The frame is always six bytes longer than the payload, so a txCount of 3 returns a
            // 9-byte frame and sets txCount to 9.
            txCount = newMssg.Count;
            return newMssg.ToArray();
        }

        public static byte[] DisassembleMessage(byte[] rxMssg, ref int rxCount)
        {
            if (rxMssg == null)
            {
                throw new ArgumentNullException(nameof(rxMssg));
            }

            if (rxCount <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(rxCount), rxCount, "Rx size must be greater than zero.");
            }

            if (rxCount > rxMssg.Length)
            {
                throw new ArgumentException("Xoc RX count is greater than actual payload size.");
            }

            if (rxCount < ControlBytesCount)
            {
                throw new ArgumentException("Xoc RX count is less than ControlBytesCount, cannot procede to retrieve data.");
            }

            if (rxMssg[0] != MessageStart)
            {
                throw new ArgumentException($"Xoc first byte received is not a STX byte. {rxMssg[0]}");
            }

            // Byte 1 is not checked, and bytes 2 and 3 form the length with the high byte first.
            int retrieveLength = (rxMssg[2] << 8) | rxMssg[3];

            // A frame built from 3 payload bytes has length 2, and 2 + 7 = 9 fits a 9-byte
            // rxCount. The 2 bytes copied from index 5 are the payload's last two, because index 4
            // holds its first.
            if ((retrieveLength + ControlBytesCount) > rxCount)
            {
                throw new ArgumentException($"Bytes to retrieve from Xoc are less than actual payload size. {(retrieveLength + ControlBytesCount)} > {rxCount}");
            }

            byte[] newMssg = new byte[retrieveLength];

            // index 5 is the start of actual communication data
            Array.Copy(rxMssg, 5, newMssg, 0, retrieveLength);

            if (rxMssg[rxCount - 2] != MessageEnd)
            {
                throw new ArgumentException($"Byte before last byte received from Xoc is not an ETX byte. {rxMssg[rxCount - 2]}");
            }

            rxCount = retrieveLength;
            return newMssg;
        }
    }
}
