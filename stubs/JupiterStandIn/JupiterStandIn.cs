// Stand-in for a Jupiter controller (no hardware here), for the README example: listens for UDP on
// 127.0.0.1, takes the PC's frames (02 LEN payload 03 CHK) and answers 02 LEN cmd data. It keeps its
// output ports, answers the handshake, keep-alive, lighting, digital IO and closing commands with
// status 01, and anything else with 00. Inputs read as set in Inputs (all 0 at start).
using System.Net;
using System.Net.Sockets;

namespace GALMEZA.StandIns
{
    public sealed class JupiterStandIn : IDisposable
    {
        private readonly Socket _udp = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

        public byte[] Outputs { get; } = new byte[256];
        public ushort[] Inputs { get; } = new ushort[256];

        public JupiterStandIn(int port)
        {
            _udp.Bind(new IPEndPoint(IPAddress.Loopback, port));
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            var buffer = new byte[512];
            try
            {
                while (true)
                {
                    EndPoint pc = new IPEndPoint(IPAddress.Any, 0);
                    var n = _udp.ReceiveFrom(buffer, ref pc);
                    if (n < 4 || buffer[0] != 0x02 || n < buffer[1] + 4) continue;
                    var p = buffer[2..(2 + buffer[1])];
                    var data = Answer(p);
                    _udp.SendTo([0x02, (byte)data.Length, p[0], .. data], pc);
                }
            }
            catch (ObjectDisposedException) { }
            catch (SocketException) { }
        }

        private byte[] Answer(byte[] p)
        {
            lock (Outputs)
            {
                // IO frames: command, device type, address, then index or value.
                switch (p[0])
                {
                    case 0x20: Outputs[p[2]] = p[3]; return [1];
                    case 0x21: return [1, Outputs[p[2]]];
                    case 0x22:
                        Outputs[p[2]] = (byte)(p[4] != 0 ? Outputs[p[2]] | 1 << p[3] : Outputs[p[2]] & ~(1 << p[3]));
                        return [1];
                    case 0x23: return [1, (byte)((Outputs[p[2]] >> p[3]) & 1)];
                    case 0x24: Outputs[p[2]] ^= (byte)(1 << p[3]); return [1];
                    case 0x10: return [1, (byte)(Inputs[p[2]] >> 8), (byte)Inputs[p[2]]];
                    case 0x12: return [1, (byte)((Inputs[p[2]] >> p[3]) & 1)];
                    case 0xFA: return [.. p[1..], 1];   // keep-alive: the text back and a status byte
                    case 0xFB: case 0xFC: case 0xF0:     // handshake, stop, shutdown
                    case 0x80: case 0x81: case 0x82: case 0x83: case 0x84:   // lighting layers, gamma
                        return [1];
                    default: return [0];
                }
            }
        }

        public void Dispose() => _udp.Dispose();
    }
}
