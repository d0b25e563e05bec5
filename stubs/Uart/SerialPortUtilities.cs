// Stand-in for the maker's GALMEZA.Utilities.Uart (not available): finds serial ports by USB vendor and
// product ID. On Linux it reads sysfs (/sys/class/tty/*/device, up to the USB device's idVendor and
// idProduct); where there is none, the lists are empty.
namespace GALMEZA.Utilities.Uart
{
    public class SerialPortDescription
    {
        public string PortName { get; set; }
        public uint VendorId { get; set; }
        public uint ProductId { get; set; }
    }

    public static class SerialPortUtilities
    {
        private const string TtyClassPath = "/sys/class/tty";

        /// <summary>
        /// The serial ports whose USB device has the given vendor and product ID.
        /// </summary>
        public static List<SerialPortDescription> GetComPortsByVIDAndPID(uint vendorId, uint productId)
        {
            var ports = new List<SerialPortDescription>();
            if (!Directory.Exists(TtyClassPath))
                return ports;
            foreach (var tty in Directory.GetDirectories(TtyClassPath))
            {
                var device = Path.Combine(tty, "device");
                if (!Directory.Exists(device))
                    continue;
                // Walk up from the tty's device to the USB device that holds the IDs.
                for (var dir = new DirectoryInfo(device).ResolveLinkTarget(true)?.FullName ?? device;
                     dir != null && dir.StartsWith("/sys/devices"); dir = Path.GetDirectoryName(dir))
                {
                    var vidFile = Path.Combine(dir, "idVendor");
                    var pidFile = Path.Combine(dir, "idProduct");
                    if (!File.Exists(vidFile) || !File.Exists(pidFile))
                        continue;
                    var vid = Convert.ToUInt32(File.ReadAllText(vidFile).Trim(), 16);
                    var pid = Convert.ToUInt32(File.ReadAllText(pidFile).Trim(), 16);
                    if (vid == vendorId && pid == productId)
                        ports.Add(new SerialPortDescription
                        {
                            PortName = "/dev/" + Path.GetFileName(tty), VendorId = vid, ProductId = pid
                        });
                    break;
                }
            }
            return ports;
        }

        /// <summary>
        /// The first such port's name; empty when there is none.
        /// </summary>
        public static string GetFirstPortWithVIDAndPID(int vendorId, int productId)
        {
            return GetComPortsByVIDAndPID((uint)vendorId, (uint)productId).FirstOrDefault()?.PortName ?? string.Empty;
        }
    }
}
