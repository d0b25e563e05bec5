// Stand-in for the maker's GALMEZA.Comm.Uart library (not available): a text and byte transport over
// a serial port, handing on to System.IO.Ports.SerialPort. Text is written as given (callers add their
// own line ends); NewLine splits the replies. Failures are exceptions.
using System.IO.Ports;
using GALMEZA.Comm.IP5.Models;

namespace GALMEZA.Comm.Uart
{
    public class Uart
    {
        private const int DefaultTimeout = 1000;
        private const int DefaultRetries = 3;

        private readonly SerialPort _port;
        private readonly Lock _lock = new();

        /// <summary>
        /// A port that is not opened; set <see cref="COMPort"/> and call <see cref="Open"/>.
        /// </summary>
        public Uart()
        {
            _port = new SerialPort { ReadTimeout = DefaultTimeout, WriteTimeout = DefaultTimeout };
        }

        /// <summary>
        /// The constructors with a port try to open it; a port that fails to open (an empty name
        /// included) is left closed.
        /// </summary>
        public Uart(string comm, int baudRate) : this(comm, baudRate, null)
        {
        }

        public Uart(string comm, int baudRate, string newLine) : this(comm, baudRate, newLine, null)
        {
        }

        public Uart(string comm, int baudRate, string newLine, SerialPortProperties serialPortProperties)
        {
            _port = new SerialPort { BaudRate = baudRate, ReadTimeout = DefaultTimeout, WriteTimeout = DefaultTimeout };
            if (newLine != null)
                _port.NewLine = newLine;
            if (serialPortProperties != null)
            {
                _port.DataBits = serialPortProperties.DataBits;
                _port.Parity = serialPortProperties.Parity;
                _port.StopBits = serialPortProperties.StopBits;
                _port.Handshake = serialPortProperties.Handshake;
            }
            TryOpen(comm);
        }

        public Uart(string comm, int baudRate, string newLine, int dataBits, int writeTimeout, int readTimeout,
            int readBufferSize)
        {
            _port = new SerialPort
            {
                BaudRate = baudRate,
                NewLine = newLine,
                DataBits = dataBits,
                WriteTimeout = writeTimeout,
                ReadTimeout = readTimeout,
                ReadBufferSize = readBufferSize
            };
            TryOpen(comm);
        }

        public string COMPort
        {
            get => _port.PortName;
            set => _port.PortName = value;
        }

        public int ReadTimeout
        {
            get => _port.ReadTimeout;
            set => _port.ReadTimeout = value;
        }

        public int WriteTimeout
        {
            get => _port.WriteTimeout;
            set => _port.WriteTimeout = value;
        }

        public bool IsOpen => _port.IsOpen;

        /// <summary>
        /// Opens the port (again after <see cref="Close"/>); with <paramref name="flushBuffers"/> both
        /// buffers are emptied once it is open.
        /// </summary>
        public void Open(bool flushBuffers)
        {
            _port.Open();
            if (flushBuffers)
                FlushBuffers();
        }

        public void Close()
        {
            _port.Close();
        }

        public void FlushBuffers()
        {
            _port.DiscardInBuffer();
            _port.DiscardOutBuffer();
        }

        /// <summary>
        /// Writes the text as given; true once written.
        /// </summary>
        public bool SendStringSafe(string text)
        {
            lock (_lock)
            {
                _port.Write(text);
                return true;
            }
        }

        /// <summary>
        /// Writes the text and returns the next line; throws TimeoutException when none comes.
        /// </summary>
        public string SendReceiveStringSafe(string text)
        {
            lock (_lock)
            {
                _port.Write(text);
                return _port.ReadLine();
            }
        }

        /// <summary>
        /// Writes the text and reads a line, writing it again when no line comes within ReadTimeout,
        /// up to <paramref name="retries"/> tries; empty when nothing answers.
        /// </summary>
        public string SendReceiveRetried(string text, int retries = DefaultRetries)
        {
            lock (_lock)
            {
                for (var i = 0; i < retries; i++)
                {
                    _port.Write(text);
                    var reply = ReadLine(false);
                    if (!string.IsNullOrEmpty(reply))
                        return reply;
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Reads the next line; on timeout throws when <paramref name="throwOnTimeout"/>, else gives empty.
        /// </summary>
        public string ReadLine(bool throwOnTimeout)
        {
            try
            {
                return _port.ReadLine();
            }
            catch (TimeoutException) when (!throwOnTimeout)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Discards pending input, writes the bytes and reads the reply into <paramref name="dataToReceive"/>.
        /// Throws TimeoutException when fewer than <paramref name="dataRXSizeToValidate"/> bytes come within
        /// ReadTimeout, InvalidOperationException when more come. Format 0 (raw bytes) is the only one served.
        /// </summary>
        public void SendReceiveByteArray(byte[] dataToTransmit, int byteFormatTX, ref byte[] dataToReceive,
            int byteFormatRX, int dataRXSizeToValidate)
        {
            if (byteFormatTX != 0 || byteFormatRX != 0)
                throw new NotSupportedException("Only raw byte format (0) is served.");

            lock (_lock)
            {
                _port.DiscardInBuffer();
                _port.Write(dataToTransmit, 0, dataToTransmit.Length);
                var rx = new byte[dataRXSizeToValidate];
                var got = 0;
                while (got < rx.Length)
                    got += _port.Read(rx, got, rx.Length - got);
                if (_port.BytesToRead > 0)
                    throw new InvalidOperationException(
                        $"Expected {dataRXSizeToValidate} bytes, received {got + _port.BytesToRead}.");
                dataToReceive = rx;
            }
        }

        private void TryOpen(string comm)
        {
            try
            {
                _port.PortName = comm;
                _port.Open();
            }
            catch (Exception)
            {
                // Left closed (an empty or absent name too): callers test IsOpen.
            }
        }
    }
}
