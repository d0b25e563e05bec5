// Stand-in for the maker's GALMEZA.Comm.Usb.Hid library (not available; these machines have no USB
// devices): a static list of simulated boards that a test adds with HidDevices.Attach. Enumeration,
// open, close, the board address and the insert/remove events work on that list.
// Framing: FormatTransmitMessage makes [0x00, payload length, payload...]; the board is handed the
// payload and its reply comes back as the report [report id, reply length, reply...], which
// FormatReceivedMessage cuts down to the reply bytes.
using System.Collections.Concurrent;

namespace GALMEZA.Comm.Usb.Hid
{
    public static class HidDevices
    {
        internal sealed record Board(int VendorId, int ProductId, string Path, Func<byte[], byte[]> Reply);

        private static readonly object Sync = new();
        private static readonly List<Board> Boards = new();
        private static readonly List<HidDevice> Monitors = new();

        /// <summary>
        /// Added for tests: plugs in a simulated board that answers each payload written to it with
        /// reply(payload) (null: no answer). Disposing the result unplugs it.
        /// </summary>
        public static IDisposable Attach(int vendorId, int productId, string path, Func<byte[], byte[]> reply)
        {
            var board = new Board(vendorId, productId, path, reply);
            lock (Sync) Boards.Add(board);
            Notify(path, inserted: true);
            return new Unplug(board);
        }

        public static IEnumerable<HidDevice> Enumerate(int vendorID, int productId)
        {
            lock (Sync)
                return Boards.Where(b => b.VendorId == vendorID && b.ProductId == productId)
                             .Select(b => new HidDevice(b.Path)).ToList();
        }

        internal static Board Find(string path)
        {
            lock (Sync) return Boards.FirstOrDefault(b => b.Path == path);
        }

        internal static void Watch(HidDevice device, bool on)
        {
            lock (Sync)
            {
                Monitors.Remove(device);
                if (on)
                    Monitors.Add(device);
            }
        }

        private static void Notify(string path, bool inserted)
        {
            List<HidDevice> targets;
            lock (Sync) targets = Monitors.Where(d => d.DevicePath == path).ToList();
            foreach (var d in targets)
                d.RaiseEvent(inserted);
        }

        private sealed class Unplug(Board board) : IDisposable
        {
            public void Dispose()
            {
                bool removed;
                lock (Sync) removed = Boards.Remove(board);
                if (removed)
                    Notify(board.Path, inserted: false);
            }
        }
    }

    public class HidReport
    {
        public byte ReportId { get; set; }
        public byte[] Data { get; set; }
    }

    public class HidDevice : IDisposable
    {
        private BlockingCollection<byte[]> input = new();
        private bool monitor;

        internal HidDevice(string path)
        {
            DevicePath = path;
        }

        public event Action Inserted;
        public event Action Removed;

        public string DevicePath { get; }
        public byte ReportId { get; set; }
        public bool IsOpen { get; private set; }
        public bool IsConnected => HidDevices.Find(DevicePath) != null;

        public bool MonitorDeviceEvents
        {
            get => monitor;
            set
            {
                monitor = value;
                HidDevices.Watch(this, value);
            }
        }

        internal void RaiseEvent(bool inserted)
        {
            if (inserted) Inserted?.Invoke();
            else Removed?.Invoke();
        }

        public void OpenDevice()
        {
            if (input.IsAddingCompleted)
                input = new BlockingCollection<byte[]>();
            IsOpen = IsConnected;
        }

        /// <summary>Hands the payload to the board and queues its answer, if any.</summary>
        private bool Write(byte[] payload)
        {
            var board = HidDevices.Find(DevicePath);
            if (board == null)
                return false;
            var reply = board.Reply(payload);
            if (reply != null && !input.IsAddingCompleted)
                input.Add(reply);
            return true;
        }

        /// <summary>Boards answer command 0x08 with [0x08, address]; -1 when none answers.</summary>
        public int GetDeviceAddress()
        {
            if (!Write(new byte[] { 0x08 }) || !input.TryTake(out var reply, 500) || reply.Length < 2)
                return -1;
            return reply[1];
        }

        public HidReport CreateReport() => new HidReport { ReportId = ReportId, Data = new byte[64] };

        public bool WriteReport(HidReport report) => IsOpen && Write(report.Data);

        public void WriteReport(HidReport report, Action<bool> callback) => callback?.Invoke(WriteReport(report));

        public void ReadReport(Action<HidReport> callback)
        {
            var queue = input;
            Task.Run(() =>
            {
                if (queue.TryTake(out var data, Timeout.Infinite))
                    callback(new HidReport { ReportId = ReportId, Data = data });
            });
        }

        public static void FormatTransmitMessage(ref byte[] data, ref int count)
        {
            var framed = new byte[count + 2];
            framed[1] = (byte)count;
            Array.Copy(data, 0, framed, 2, count);
            data = framed;
            count += 2;
        }

        public static void FormatReceivedMessage(ref byte[] data, ref int count)
        {
            count = data[1];
            data = data[2..(2 + count)];
        }

        /// <summary>Writes a formatted message and reads the board's report within timeoutMs.</summary>
        public bool SendReceive(byte[] tx, int n, ref byte[] rx, int timeoutMs)
        {
            if (!IsOpen || !Write(tx[2..(2 + tx[1])]) || !input.TryTake(out var reply, timeoutMs))
                return false;
            rx = new byte[reply.Length + 2];
            rx[0] = ReportId;
            rx[1] = (byte)reply.Length;
            reply.CopyTo(rx, 2);
            return true;
        }

        /// <summary>Writes a formatted message; no answer is read.</summary>
        public void Send(byte[] tx, int n, int timeoutMs)
        {
            if (IsOpen)
                Write(tx[2..(2 + tx[1])]);
        }

        public void Dispose()
        {
            MonitorDeviceEvents = false;
            IsOpen = false;
            input.CompleteAdding();
        }
    }
}
