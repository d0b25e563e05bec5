/*
 * Lists the USB board kinds: Ampi is 0 and the rest count up to Mantis at 7.
 */
using GALMEZA.Hardware.Devices;

namespace GALMEZA.Hardware.Enums
{
    public enum UsbBoardType
    {
        Ampi = 0,
        Uirary, 
        Curare,
        DarkWizard,
        Helios,
        E2UL,
        AurigaRev3,
        Mantis
    }
}
