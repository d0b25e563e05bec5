/*
 * Parameter holders for ARP work. ARPresolve packs a DW_ARPContext into the request after the
 * interface byte: DestIP, then Config as one byte, then SourceIP and SourceMAC. The parameterless
 * constructors fill every field with zeroed values, so none starts null.
 */
using System.Net;
using System.Net.NetworkInformation;

namespace GALMEZA.Hardware.Devices;

/// <summary>
/// DarkWizard ARP Configuration.
/// </summary>
public class DW_ARPConfig
{
    public DW_ARPConfig()
    {
        Probe = false;
        MACAddress = new PhysicalAddress(new byte[6]);
        DestIP = 0;
    }

    public DW_ARPConfig(PhysicalAddress macAddress, bool probe, uint destIP)
    {
        MACAddress = macAddress;
        Probe = probe;
        DestIP = destIP;
    }

    public bool Probe;
    public PhysicalAddress MACAddress;
    public uint DestIP;
}

/// <summary>
/// DarkWizard ARP Context.
/// </summary>
public class DW_ARPContext
{
    public DW_ARPContext()
    {
        DestIP = new IPAddress(0);
        SourceIP = new IPAddress(0);
        SourceMAC = new PhysicalAddress(new byte[6]);
        Config = CONFIG_ARP_FLAGS.Default;
    }

    /// <summary>
    /// Pass IPv4 addresses. ARPresolve copies however many address bytes there are, so a 16-byte
    /// address would shift every later field.
    /// </summary>
    public DW_ARPContext(IPAddress destIP, IPAddress sourceIP, CONFIG_ARP_FLAGS config, PhysicalAddress sourceMAC)
    {
        DestIP = destIP;
        SourceIP = sourceIP;
        SourceMAC = sourceMAC;
        Config = config;
    }

    public IPAddress DestIP;
    public IPAddress SourceIP;
    public CONFIG_ARP_FLAGS Config;
    public PhysicalAddress SourceMAC;
}
