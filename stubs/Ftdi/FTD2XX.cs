// Stand-in for the maker's GALMEZA.Comm.Usb.FTDI.FTD2XX library (not available): the FTDI D2XX wrapper
// and the plug watcher. These machines have no USB devices, so the devices are a static list of
// simulated ones that a test attaches (FT_Wrapper.AttachSimulatedDevice); each answers what is
// written to it with its reply function. Enumeration, open, close, reads and the plug events work on
// that list.
namespace GALMEZA.Comm.Usb.FTDI.FTD2XX
{
    [Flags]
    public enum FT_PurgeBufferFlags
    {
        FT_PURGE_RX = 1,
        FT_PURGE_TX = 2
    }

    /// <summary>
    /// What enumeration reports of one device. Bit 0 of Flags marks a device that is already open.
    /// </summary>
    public class FT_DeviceInfo
    {
        public uint Flags { get; set; }
        public string SerialNumber { get; set; }
    }

    public static class FT_Wrapper
    {
        private sealed class SimulatedDevice
        {
            public string SerialNumber;
            public Func<byte[], byte[]> Reply;
            public readonly List<byte> Rx = new();
            public bool IsOpen;
            public int ReadTimeout = 500;
        }

        private sealed class Attachment(SimulatedDevice device) : IDisposable
        {
            public void Dispose() => Remove(device);
        }

        private static readonly object Sync = new();
        private static readonly List<SimulatedDevice> Devices = new();
        private static readonly Dictionary<nint, SimulatedDevice> Handles = new();
        private static long _nextHandle;

        /// <summary>
        /// Raised when a device is attached (true) or removed (false), with its serial number.
        /// </summary>
        internal static event Action<string, bool> DeviceChanged;

        /// <summary>
        /// Attaches a simulated device: every write is passed to reply and the bytes it returns
        /// (null for none) become readable. Disposing the result removes the device again.
        /// </summary>
        public static IDisposable AttachSimulatedDevice(string serialNumber, Func<byte[], byte[]> reply)
        {
            var device = new SimulatedDevice { SerialNumber = serialNumber, Reply = reply };
            lock (Sync)
                Devices.Add(device);
            DeviceChanged?.Invoke(serialNumber, true);
            return new Attachment(device);
        }

        /// <summary>
        /// Added for tests: bytes that a simulated device sends after its reply, as the rest of a
        /// reply that is still arriving.
        /// </summary>
        public static void Arrive(string serialNumber, byte[] data)
        {
            lock (Sync)
            {
                Devices.Find(d => d.SerialNumber == serialNumber)?.Rx.AddRange(data);
                Monitor.PulseAll(Sync);
            }
        }

        private static void Remove(SimulatedDevice device)
        {
            lock (Sync)
            {
                if (!Devices.Remove(device))
                    return;
                device.IsOpen = false;
                Monitor.PulseAll(Sync);
            }
            DeviceChanged?.Invoke(device.SerialNumber, false);
        }

        public static uint GetDeviceCount()
        {
            lock (Sync)
                return (uint)Devices.Count;
        }

        public static FT_DeviceInfo GetDeviceInfoDetails(uint index)
        {
            lock (Sync)
            {
                if (index >= Devices.Count)
                    throw new InvalidOperationException($"No FTDI device at index {index}.");
                var device = Devices[(int)index];
                return new FT_DeviceInfo { SerialNumber = device.SerialNumber, Flags = device.IsOpen ? 1u : 0u };
            }
        }

        public static nint OpenDeviceIndex(uint index)
        {
            lock (Sync)
            {
                if (index >= Devices.Count)
                    throw new InvalidOperationException($"No FTDI device at index {index}.");
                return Open(Devices[(int)index]);
            }
        }

        public static nint OpenDevice(string serialNumber)
        {
            lock (Sync)
            {
                var device = Devices.Find(d => d.SerialNumber == serialNumber)
                    ?? throw new InvalidOperationException($"No FTDI device with serial number '{serialNumber}'.");
                return Open(device);
            }
        }

        private static nint Open(SimulatedDevice device)
        {
            if (device.IsOpen)
                throw new InvalidOperationException($"FTDI device '{device.SerialNumber}' is already open.");
            device.IsOpen = true;
            var handle = (nint)Interlocked.Increment(ref _nextHandle);
            Handles[handle] = device;
            return handle;
        }

        /// <summary>
        /// Closes the handle; a handle whose device is gone or that is already closed is ignored.
        /// </summary>
        public static void CloseDevice(nint handle)
        {
            lock (Sync)
            {
                if (Handles.Remove(handle, out var device))
                    device.IsOpen = false;
            }
        }

        private static SimulatedDevice Get(nint handle)
        {
            if (!Handles.TryGetValue(handle, out var device) || !Devices.Contains(device))
                throw new InvalidOperationException("FTDI device is not open.");
            return device;
        }

        public static void FlushBuffers(nint handle, FT_PurgeBufferFlags flags)
        {
            lock (Sync)
            {
                var device = Get(handle);
                if (flags.HasFlag(FT_PurgeBufferFlags.FT_PURGE_RX))
                    device.Rx.Clear();
            }
        }

        public static void SetTimeouts(nint handle, int readTimeout, int writeTimeout)
        {
            lock (Sync)
                Get(handle).ReadTimeout = readTimeout;
        }

        public static void Write(nint handle, byte[] data)
        {
            Func<byte[], byte[]> reply;
            lock (Sync)
                reply = Get(handle).Reply;

            var answer = reply(data);

            lock (Sync)
            {
                var device = Get(handle);
                if (answer != null)
                    device.Rx.AddRange(answer);
                Monitor.PulseAll(Sync);
            }
        }

        /// <summary>
        /// Reads up to count bytes: what has arrived when count is reached or the read timeout runs
        /// out, short or empty.
        /// </summary>
        public static byte[] Read(nint handle, uint count)
        {
            lock (Sync)
            {
                if (!Handles.TryGetValue(handle, out var device))
                    return [];
                var deadline = Environment.TickCount64 + device.ReadTimeout;
                while (device.Rx.Count < count && Devices.Contains(device))
                {
                    var left = deadline - Environment.TickCount64;
                    if (left <= 0)
                        break;
                    Monitor.Wait(Sync, (int)left);
                }
                var n = (int)Math.Min(count, (uint)device.Rx.Count);
                var data = device.Rx.GetRange(0, n).ToArray();
                device.Rx.RemoveRange(0, n);
                return data;
            }
        }

        public static uint QueueBufferCount(nint handle)
        {
            lock (Sync)
                return (uint)Get(handle).Rx.Count;
        }
    }

    /// <summary>
    /// Watches FTDI plug events. Between Start and Stop it reports the device with the given serial
    /// number, or every FTDI device while the serial number is empty. Events come on a worker thread.
    /// </summary>
    public class FTDIDeviceNotification
    {
        private const string Vid = "0403";
        private const string Pid = "6001";

        private readonly object _sync = new();
        private string _serialNumber = string.Empty;
        private bool _started;

        public event Action<string, string> OnInserted;
        public event Action<string, string> OnRemoved;

        public FTDIDeviceNotification()
        {
            FT_Wrapper.DeviceChanged += DeviceChanged;
        }

        public void Start(string serialNumber)
        {
            lock (_sync)
                (_serialNumber, _started) = (serialNumber ?? string.Empty, true);
        }

        public void Stop()
        {
            lock (_sync)
                _started = false;
        }

        public void UpdateSerialNumber(string serialNumber)
        {
            lock (_sync)
                _serialNumber = serialNumber ?? string.Empty;
        }

        private void DeviceChanged(string serialNumber, bool inserted)
        {
            lock (_sync)
            {
                if (!_started || (_serialNumber.Length != 0 && _serialNumber != serialNumber))
                    return;
            }
            var handler = inserted ? OnInserted : OnRemoved;
            if (handler != null)
                Task.Run(() => handler(Vid, Pid));
        }
    }
}
