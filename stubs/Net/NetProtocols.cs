// Stand-in for the maker's GALMEZA.Comm.Net.Enums (not available): the transport a socket Client uses.
namespace GALMEZA.Comm.Net.Enums
{
    public enum NetProtocols
    {
        TCP,
        tcp_ip,
        NP_UDP,
    }
}
