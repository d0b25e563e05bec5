// Stand-in for the maker's GALMEZA.Comm.IP5.Models.SerialPortProperties (not available): the extra
// serial settings a Uart is built with.
using System.IO.Ports;

namespace GALMEZA.Comm.IP5.Models
{
    public class SerialPortProperties
    {
        public int DataBits { get; set; } = 8;
        public Parity Parity { get; set; } = Parity.None;
        public StopBits StopBits { get; set; } = StopBits.One;
        public Handshake Handshake { get; set; } = Handshake.None;
    }
}
