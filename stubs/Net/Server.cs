// Stand-in for the maker's GALMEZA.Comm.Net.Sockets.Server (not available): a listener handing on to
// System.Net.Sockets. Every message that arrives (one TCP read, or one UDP datagram) goes to Process,
// and what Process returns is sent back to the sender. Messages are passed raw, the only mode the
// callers ask for (enableRAW).
using System.Net;
using System.Net.Sockets;

namespace GALMEZA.Comm.Net.Sockets
{
    public class Server
    {
        private readonly object _nodeLock = new();
        private readonly List<Socket> _connections = new();
        private Socket _listener;

        public int Port { get; private set; }
        public bool EnableRAW { get; private set; }
        public bool UseUdp { get; private set; }
        public bool Listening { get; private set; }

        public Server() { }

        /// <param name="port">Local port, on every interface.</param>
        /// <param name="enableRAW">Messages and replies are the bytes as they are.</param>
        /// <param name="useUdp">Listen for UDP datagrams instead of TCP connections.</param>
        public Server(int port, bool enableRAW, bool useUdp) => SetServerProperties(port, enableRAW, useUdp);

        public void SetServerProperties(int port, bool enableRAW, bool useUdp)
        {
            Port = port;
            EnableRAW = enableRAW;
            UseUdp = useUdp;
        }

        /// <summary>
        /// Called for each message; the result is sent back (nothing when null or empty).
        /// </summary>
        public virtual byte[] Process(byte[] data) => null;

        /// <summary>
        /// Binds the port and serves until StopListening; blocks the calling thread. Listening is true
        /// while it serves. A port that cannot be bound leaves Listening false and returns; a server
        /// already listening is not started twice.
        /// </summary>
        public void StartListening()
        {
            if (Listening) return;

            var listener = UseUdp
                ? new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)
                : new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                listener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                listener.Bind(new IPEndPoint(IPAddress.Any, Port));
                if (!UseUdp) listener.Listen(16);
            }
            catch (SocketException)
            {
                listener.Dispose();
                return;
            }

            lock (_nodeLock)
            {
                _listener = listener;
                Listening = true;
            }

            try
            {
                if (UseUdp)
                    ServeDatagrams(listener);
                else
                    while (Listening)
                    {
                        var connection = listener.Accept();
                        lock (_nodeLock) _connections.Add(connection);
                        new Thread(() => ServeConnection(connection)) { IsBackground = true }.Start();
                    }
            }
            catch (Exception)
            {
                // The listener was closed by StopListening.
            }
            finally
            {
                Listening = false;
            }
        }

        private void ServeDatagrams(Socket listener)
        {
            var buffer = new byte[65536];
            while (Listening)
            {
                EndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                var n = listener.ReceiveFrom(buffer, ref sender);
                byte[] reply;
                try
                {
                    reply = Process(buffer[..n]);
                }
                catch (Exception)
                {
                    continue;
                }
                if (reply is { Length: > 0 }) listener.SendTo(reply, sender);
            }
        }

        private void ServeConnection(Socket connection)
        {
            var buffer = new byte[65536];
            try
            {
                while (true)
                {
                    var n = connection.Receive(buffer);
                    if (n == 0) break;
                    var reply = Process(buffer[..n]);
                    if (reply is { Length: > 0 }) connection.Send(reply);
                }
            }
            catch (Exception)
            {
                // The peer dropped, the node was closed, or Process failed on the message: the
                // connection ends.
            }
            finally
            {
                lock (_nodeLock) _connections.Remove(connection);
                connection.Dispose();
            }
        }

        /// <summary>
        /// Stops accepting; connections already open stay until CloseNode.
        /// </summary>
        public void StopListening()
        {
            Socket listener;
            lock (_nodeLock)
            {
                listener = _listener;
                _listener = null;
                Listening = false;
            }
            listener?.Dispose();
        }

        /// <summary>
        /// Closes every open connection; graceful shuts each one down first.
        /// </summary>
        public void CloseNode(bool graceful)
        {
            Socket[] connections;
            lock (_nodeLock) connections = _connections.ToArray();
            foreach (var connection in connections)
            {
                try
                {
                    if (graceful) connection.Shutdown(SocketShutdown.Both);
                }
                catch (SocketException) { }
                connection.Dispose();
            }
        }
    }
}
