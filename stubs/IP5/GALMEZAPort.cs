// Stand-in for the maker's GALMEZA.Comm.IP5 library (not available): the IP5 serial bus port that
// Aquarius shares with its boards. It hands on to System.IO.Ports.SerialPort.
//
// IP5 frame, as this stand-in speaks it (both directions):
//
//     STX 0x02 | LEN high | LEN low | CONTENT (LEN bytes) | CHK
//
//   CHK is the low byte of the sum of the CONTENT bytes.
//   Request CONTENT: [address (only when UseAddress), tx[0] .. tx[n-1]].
//   Reply CONTENT:   what the board sends, handed to the caller as it is (rx = CONTENT, the return
//                    value is LEN). Boards on this bus begin it with their address and a status or
//                    command-echo byte: [address, status or echo, data...].
//
// The board answers every request with one reply frame, within ACKTimeout ms (plus Timeout ms when
// WaitAnswer, the time the board may take for its work), plus LinkLatencyMs for the PC's serial
// stack (a pty or USB adapter takes milliseconds where the bus takes microseconds, and the probe's
// 5 ms would otherwise never be met; a reply that comes after the wait would be read as the answer
// to the next request). No whole frame in time, a wrong CHK, or
// (when UseStatusByte) a status byte CONTENT[1] equal to NACK 0xC6: the request is sent again, up to
// MaxRetries tries in all, and then SendReceive throws (TimeoutException for silence,
// InvalidOperationException for a refusal). RetransmitBoardMssg is carried and not used here.
using System.Diagnostics;
using System.IO.Ports;
using GALMEZA.Comm.IP5.Models;

namespace GALMEZA.Comm.IP5
{
    public class GALMEZAPort
    {
        public const byte STX = 0x02;
        public const byte NACK = 0xC6;
        public const int LinkLatencyMs = 500;

        private readonly object _sync = new object();
        private SerialPort _port;

        public bool IsPortOpen => _port != null && _port.IsOpen;

        public GALMEZAPort()
        {
        }

        /// <summary>
        /// Opens the serial port (8N1); a port that cannot be opened leaves IsPortOpen false.
        /// </summary>
        public void InitializePort(string port, int baud)
        {
            lock (_sync)
            {
                CloseSerial();
                try
                {
                    _port = new SerialPort(port, baud);
                    _port.Open();
                }
                catch (Exception)
                {
                    CloseSerial();
                }
            }
        }

        public void ClosePort()
        {
            lock (_sync)
            {
                CloseSerial();
            }
        }

        private void CloseSerial()
        {
            try { _port?.Close(); } catch (Exception) { }
            _port = null;
        }

        /// <summary>
        /// Sends tx[0..txCount) and returns the count of the reply, which is allocated into rx.
        /// </summary>
        public int SendReceive(ref byte[] txMssg, int txCount, out byte[] rxMssg, GALMEZAPortOptions options)
        {
            rxMssg = null;
            return SendReceive(ref txMssg, txCount, ref rxMssg, options);
        }

        /// <summary>
        /// As the out form; a reply longer than maxRx (when maxRx is above 0) is refused.
        /// </summary>
        public int SendReceive(ref byte[] txMssg, int txCount, ref byte[] rxMssg, GALMEZAPortOptions options, int maxRx = 0)
        {
            if (options == null)
            {
                throw new ArgumentNullException(nameof(options));
            }

            lock (_sync)
            {
                if (!IsPortOpen)
                {
                    throw new InvalidOperationException("IP5 port is not open.");
                }

                var frame = BuildFrame(txMssg, txCount, options);
                var tries = Math.Max(1, options.MaxRetries);
                var refused = false;
                for (var attempt = 0; attempt < tries; attempt++)
                {
                    _port.DiscardInBuffer();
                    _port.Write(frame, 0, frame.Length);

                    var wait = options.ACKTimeout + (options.WaitAnswer ? options.Timeout : 0) + LinkLatencyMs;
                    var content = ReadFrame(Stopwatch.StartNew(), wait);
                    if (content == null)
                    {
                        refused = false;
                        continue;
                    }

                    if ((options.UseStatusByte && content.Length > 1 && content[1] == NACK) ||
                        (maxRx > 0 && content.Length > maxRx))
                    {
                        refused = true;
                        continue;
                    }

                    rxMssg = content;
                    return content.Length;
                }

                if (refused)
                {
                    throw new InvalidOperationException($"IP5 board 0x{options.Address:X2} refused the message after {tries} tries.");
                }
                throw new TimeoutException($"IP5 board 0x{options.Address:X2} did not answer after {tries} tries.");
            }
        }

        private static byte[] BuildFrame(byte[] tx, int txCount, GALMEZAPortOptions options)
        {
            var content = new List<byte>(txCount + 1);
            if (options.UseAddress)
            {
                content.Add((byte)options.Address);
            }
            content.AddRange(tx.Take(txCount));

            var frame = new List<byte> { STX, (byte)(content.Count >> 8), (byte)content.Count };
            frame.AddRange(content);
            frame.Add(Checksum(content, content.Count));
            return frame.ToArray();
        }

        public static byte Checksum(IEnumerable<byte> content, int count)
        {
            var sum = 0;
            foreach (var b in content.Take(count))
            {
                sum += b;
            }
            return (byte)sum;
        }

        /// <summary>
        /// Reads one reply frame; null when none arrives whole before the deadline or its CHK is wrong.
        /// Bytes before STX are skipped.
        /// </summary>
        private byte[] ReadFrame(Stopwatch clock, int waitMs)
        {
            var one = new byte[1];
            do
            {
                if (!ReadExactly(one, 0, 1, clock, waitMs))
                {
                    return null;
                }
            } while (one[0] != STX);

            var length = new byte[2];
            if (!ReadExactly(length, 0, 2, clock, waitMs))
            {
                return null;
            }

            var content = new byte[(length[0] << 8) | length[1]];
            if (!ReadExactly(content, 0, content.Length, clock, waitMs) || !ReadExactly(one, 0, 1, clock, waitMs))
            {
                return null;
            }

            return Checksum(content, content.Length) == one[0] ? content : null;
        }

        private bool ReadExactly(byte[] buffer, int offset, int count, Stopwatch clock, int waitMs)
        {
            while (count > 0)
            {
                var left = waitMs - (int)clock.ElapsedMilliseconds;
                if (left <= 0)
                {
                    return false;
                }
                _port.ReadTimeout = left;
                try
                {
                    var got = _port.Read(buffer, offset, count);
                    offset += got;
                    count -= got;
                }
                catch (TimeoutException)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
