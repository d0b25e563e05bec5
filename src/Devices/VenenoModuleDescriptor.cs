/*
 * Holds one Veneno module's family, type, capability, version strings and address. New instances
 * start as family Veneno, type Other, versions "0.0" and address -1.
 */
using GALMEZA.CommonModels.Enums;

namespace GALMEZA.Hardware.Devices
{
    public class VenenoModuleDescriptor
    {
        public IODeviceType DevFamily { get; set; }
        public VenenoDeviceType DevType { get; set; }
        public int DevCpbl { get; set; }
        public string DevHWVer { get; set; }
        public string DevFWVer { get; set; }
        public string DevCANVer { get; set; }
        public int DevAddress { get; set; }

        public VenenoModuleDescriptor()
        {
            DevFamily = IODeviceType.Veneno;
            DevType = VenenoDeviceType.Other;
            DevCpbl = 0;
            DevHWVer = "0.0";
            DevFWVer = "0.0";
            DevCANVer = "0.0";
            DevAddress = -1;
        }
    }
}
