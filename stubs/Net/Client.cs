// Stand-in for the maker's GALMEZA.Comm.Net.Sockets.Client (not available): a request/reply socket
// client handing on to System.Net.Sockets, TCP or UDP as NetProtocols says.
// Each exchange sends one message and returns the first message (TCP read or UDP datagram) that
// comes back, raw. Anything still queued from an earlier, timed-out exchange is discarded first.
using System.Net;
using System.Net.Sockets;
using GALMEZA.Comm.Net;
using GALMEZA.Comm.Net.Enums;

namespace GALMEZA.Comm.Net.Sockets
{
    public class Client
    {
        private const int BufferSize = 65536;
        private readonly object _sendLock = new();
        private Socket _socket;

        public event ClientConnectionHandler.ClientConnected OnSocketConnect;
        public event ClientConnectionHandler.ClientDisconnected OnSocketDisconnect;

        public string IP { get; private set; }
        public int Port { get; private set; }
        public NetProtocols Protocol { get; private set; }
        public bool IsConnected { get; private set; }

        public Client() : this(null, 0, NetProtocols.TCP) { }

        public Client(string ip, int port) : this(ip, port, NetProtocols.TCP) { }

        public Client(string ip, int port, NetProtocols protocol) => SetClientProperties(ip, port, protocol);

        public void SetClientProperties(string ip, int port, NetProtocols protocol)
        {
            IP = ip;
            Port = port;
            Protocol = protocol;
        }

        /// <summary>
        /// Opens the socket (for UDP this only fixes the remote end) and raises OnSocketConnect once it
        /// can send; a socket already open raises it again, so the owner's handshake runs again.
        /// Blocking: the handlers have run when this returns, and a failure throws.
        /// Otherwise it runs in the background and a failure leaves the client unconnected.
        /// A negative connectionTimeout waits as long as the system does.
        /// </summary>
        public void Connect(bool blocking = false, int connectionTimeout = -1)
        {
            if (blocking)
            {
                Open(connectionTimeout);
                return;
            }

            Task.Run(() =>
            {
                try
                {
                    Open(connectionTimeout);
                }
                catch (Exception)
                {
                    // Non-blocking connect: a failure is seen as IsConnected staying false.
                }
            });
        }

        private void Open(int connectionTimeout)
        {
            if (IsConnected)
            {
                OnSocketConnect?.Invoke(IP, Port);
                return;
            }

            var udp = Protocol == NetProtocols.NP_UDP;
            var socket = udp
                ? new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)
                : new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            var endPoint = new IPEndPoint(IPAddress.Parse(IP), Port);
            try
            {
                if (udp || connectionTimeout < 0)
                {
                    socket.Connect(endPoint);
                }
                else
                {
                    using var cts = new CancellationTokenSource(connectionTimeout);
                    socket.ConnectAsync(endPoint, cts.Token).AsTask().GetAwaiter().GetResult();
                }
            }
            catch (OperationCanceledException)
            {
                socket.Dispose();
                throw new TimeoutException($"Connection to {IP}:{Port} timed out.");
            }
            catch
            {
                socket.Dispose();
                throw;
            }

            lock (_sendLock)
            {
                _socket = socket;
                IsConnected = true;
            }

            OnSocketConnect?.Invoke(IP, Port);
        }

        /// <summary>
        /// Closes the socket and raises OnSocketDisconnect if it was connected.
        /// </summary>
        public void Disconnect()
        {
            Socket socket;
            lock (_sendLock)
            {
                socket = _socket;
                _socket = null;
                if (!IsConnected) return;
                IsConnected = false;
            }

            socket?.Dispose();
            OnSocketDisconnect?.Invoke(IP, Port);
        }

        /// <summary>
        /// Sends tx[0..count) and returns the reply; rxCount is its length.
        /// Throws InvalidOperationException when not connected and TimeoutException when no reply
        /// comes within timeoutMs (negative waits for ever). A TCP peer that closes is a drop:
        /// the client disconnects and throws.
        /// </summary>
        public byte[] SendByteArrayMessage(byte[] tx, int count, out int rxCount, int timeoutMs)
        {
            var rx = new byte[BufferSize];
            rxCount = Exchange(tx.AsSpan(0, count), rx, timeoutMs);
            Array.Resize(ref rx, rxCount);
            return rx;
        }

        /// <summary>
        /// Sends the whole of tx and returns the reply; size is set to its length.
        /// </summary>
        public byte[] SendByteArrayMessage(byte[] tx, ref int size, int timeoutMs)
        {
            var rx = SendByteArrayMessage(tx, tx.Length, out var rxCount, timeoutMs);
            size = rxCount;
            return rx;
        }

        /// <summary>
        /// Sends tx[txOffset..txOffset+txCount) and writes the reply into rx from rxOffset;
        /// returns the reply's length (a longer reply is cut to the room in rx).
        /// </summary>
        public int SendReceiveSpanMessage(ReadOnlySpan<byte> tx, int txCount, int txOffset, Span<byte> rx, int rxOffset, int timeoutMs)
        {
            return Exchange(tx.Slice(txOffset, txCount), rx[rxOffset..], timeoutMs);
        }

        private int Exchange(ReadOnlySpan<byte> tx, Span<byte> rx, int timeoutMs)
        {
            var dropped = false;
            try
            {
                lock (_sendLock)
                {
                    if (!IsConnected || _socket == null)
                        throw new InvalidOperationException($"Client {IP}:{Port} is not connected.");

                    var scratch = new byte[BufferSize];
                    while (_socket.Available > 0)
                        _socket.Receive(scratch);

                    _socket.Send(tx);

                    var waitMicroseconds = timeoutMs < 0 ? -1 : (int)Math.Min(timeoutMs * 1000L, int.MaxValue);
                    if (!_socket.Poll(waitMicroseconds, SelectMode.SelectRead))
                        throw new TimeoutException($"No reply from {IP}:{Port} within {timeoutMs} ms.");

                    int n;
                    if (rx.Length >= BufferSize || Protocol != NetProtocols.NP_UDP)
                    {
                        n = _socket.Receive(rx);
                    }
                    else
                    {
                        // A datagram longer than rx would be lost, so it is read whole and cut.
                        n = _socket.Receive(scratch);
                        n = Math.Min(n, rx.Length);
                        scratch.AsSpan(0, n).CopyTo(rx);
                    }

                    if (n == 0 && Protocol != NetProtocols.NP_UDP)
                    {
                        dropped = true;
                        throw new InvalidOperationException($"Connection to {IP}:{Port} was closed by the peer.");
                    }

                    return n;
                }
            }
            catch (SocketException ex) when (Protocol != NetProtocols.NP_UDP && ex.SocketErrorCode is SocketError.ConnectionReset or SocketError.ConnectionAborted or SocketError.Shutdown)
            {
                dropped = true;
                throw;
            }
            finally
            {
                if (dropped) Disconnect();
            }
        }
    }
}
