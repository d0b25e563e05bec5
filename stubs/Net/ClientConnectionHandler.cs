// Stand-in for the maker's GALMEZA.Comm.Net (not available): the delegates of the socket Client's
// connect and disconnect events.
namespace GALMEZA.Comm.Net
{
    public static class ClientConnectionHandler
    {
        public delegate void ClientConnected(string ip, int port);

        public delegate void ClientDisconnected(string ip, int port);
    }
}
