/*
 * ARPresolve fills this from the device reply: Error from bytes 1 and 2, high byte first; MAC and
 * THA from the next six bytes each; TPA from four bytes in reverse order; and IP from the
 * requested address.
 */
using System.Net;
using System.Net.NetworkInformation;

namespace GALMEZA.Hardware.Devices;

/// <summary>
/// DarkWizard ARP Result.
/// </summary>
public class DW_ARPresult
{
    public DW_ARPresult()
    {
        THA = new PhysicalAddress(new byte[6]);
        TPA = new IPAddress(0);
        MAC = new PhysicalAddress(new byte[6]);
        IP = new IPAddress(0);
        Error = STACK_ERROR.ERROR_NONE;
    }

    public DW_ARPresult(PhysicalAddress THA, IPAddress TPA, PhysicalAddress MAC, IPAddress ip)
    {
        this.THA = THA;
        this.TPA = TPA;
        this.MAC = MAC;
        IP = ip;
        Error = STACK_ERROR.ERROR_NONE;
    }

    public PhysicalAddress THA;
    public IPAddress TPA;

    public PhysicalAddress MAC;
    public IPAddress IP;

    /// <summary>
    /// ARPresolve throws on any other value, so any result it returns carries ERROR_NONE.
    /// </summary>
    public STACK_ERROR Error;
}
