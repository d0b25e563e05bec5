// Stand-in for the maker's GALMEZA.CommonModels library (not available): the hardware family enum,
// with only the members that the library names.
namespace GALMEZA.CommonModels
{
    public enum HardwareDeviceType
    {
        Aquarius,
        Cyletec,
        Hazard,
        Usb,
        UsbBoard,
        UsbModule,
        UsbDevice_AURIGA,
        DarkWizard,
        ESOP_FIXTURE,
        GALMEZA_LagartoBoard,
        GALMEZA_LagartoModbus,
        GALMEZA_Veneno_Eth,
        PATLITE_TURRET,
        GenericUartDevice,
        Scanner,
        Spectrum,
        VISION_LAMP_CONTROLLER,
        HYPERION,
        Jupiter,
        Veneno32Pro,
        LeviathanUSBHub,
        Rigel,
        RIGEL
    }
}
