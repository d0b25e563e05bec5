/*
 * Holds one Scarab flipback result per response frame: the node address, the frame's payload bytes
 * and the error found.
 */
using System.Collections.Generic;

namespace GALMEZA.Hardware.Devices;

public class FlipbackData
{
    public int Address { get; set; }
    public List<byte> Payload { get; set; }
    public ScarabError Error { get; set; }

    public FlipbackData()
    {
        Address = 0;
        Payload = [];
        Error = ScarabError.None;
    } // FlipbackData
} // FlipbackData
