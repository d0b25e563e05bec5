/*
 * Holds one interface's settings. SetNetworkConfiguration sends Flags as one byte, then IP, Mask,
 * Gateway, DNS1 and DNS2, then VLANtag. GetNetworkConfiguration ORs two flag bytes, then reads
 * VLANtag and five IPv4 addresses.
 */
using System.Net;

namespace GALMEZA.Hardware.Devices;

/// <summary>
/// DarkWizard Network configuration.
/// </summary>
public class DW_NetworkConfig
{
    public DW_NetworkConfig()
    {
        Flags = CONFIG_FLAGS.NONE;
        VLANtag = 0;
        IP = new IPAddress(0);
        Mask = new IPAddress(0);
        Gateway = new IPAddress(0);
        DNS1 = new IPAddress(0);
        DNS2 = new IPAddress(0);
    }

    public DW_NetworkConfig(IPAddress ipAddress, IPAddress mask, IPAddress gateway,
        IPAddress dns1, IPAddress dns2, CONFIG_FLAGS flags, uint vlanTag)
    {
        Flags = flags;
        VLANtag = vlanTag;

        IP = ipAddress;
        Mask = mask;
        Gateway = gateway;

        DNS1 = dns1;
        DNS2 = dns2;
    }

    public CONFIG_FLAGS Flags;
    /// <summary>
    /// Only the low 16 bits go out, high byte first: 0x12345 is sent as 0x23, 0x45.
    /// </summary>
    public uint VLANtag;

    public IPAddress IP;
    public IPAddress Mask;
    public IPAddress Gateway;

    public IPAddress DNS1;
    public IPAddress DNS2;
}
