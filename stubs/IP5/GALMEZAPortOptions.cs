// Stand-in for the maker's GALMEZA.Comm.IP5 library (not available): the per-message options of
// GALMEZAPort.SendReceive (see GALMEZAPort.cs for how each one acts on the IP5 frame).
namespace GALMEZA.Comm.IP5.Models
{
    public class GALMEZAPortOptions
    {
        /// <summary>Milliseconds the board has to answer a request.</summary>
        public int ACKTimeout { get; set; }

        /// <summary>Tries in all before SendReceive throws.</summary>
        public int MaxRetries { get; set; }

        /// <summary>Bus address, sent as the first content byte when UseAddress.</summary>
        public int Address { get; set; }

        /// <summary>Milliseconds added to ACKTimeout when WaitAnswer.</summary>
        public int Timeout { get; set; }

        public bool WaitAnswer { get; set; }
        public bool UseAddress { get; set; }
        public bool RetransmitBoardMssg { get; set; }

        /// <summary>The reply's byte 1 is a status byte; NACK there makes the request go again.</summary>
        public bool UseStatusByte { get; set; }
    }
}
