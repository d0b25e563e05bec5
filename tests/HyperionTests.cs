/*
 * Runs the Hyperion driver and HyperionConfigurator against HyperionHead, a fake head registered
 * with FT_Wrapper under a fresh serial, whose Reply handler keeps a 4 KB memory and records every
 * command. Tests see the head's state only through that memory: configuration bytes sit near the
 * top (0xFD8 to 0xFDE), and column enable masks are 32-bit words counting down from 0xFD4. Nack
 * and Silent change the answer per command byte, and Late splits a sensor frame in time, to drive
 * the driver's error and waiting paths.
 */
using GALMEZA.Comm.Usb.FTDI.FTD2XX;
using GALMEZA.Hardware.Devices;
using Xunit;

namespace GALMEZA.Hardware.Tests;

/// <summary>
/// Plays a Hyperion sensor head's firmware on the FTDI stand-in: a 4 KB memory (0x25 write,
/// 0x26 read), stored copy (0x22 save, 0x28 load), address (0x10), column/colour enable
/// (0x37/0x35) and a sensor frame (0x39). Commands in Nack get 0xC6, those in Silent no answer.
/// </summary>
internal sealed class HyperionHead : IDisposable
{
    /// <summary>
    /// Ten hex digits of a new GUID give each head its own serial, so heads of one test, or left
    /// over from another, are not mistaken for each other when the driver picks a device by serial.
    /// </summary>
    public readonly string Serial = "HYP" + Guid.NewGuid().ToString("N")[..10];
    public readonly byte[] Memory = new byte[0x1000];
    public byte[] Stored = new byte[0x1000];
    public readonly List<byte[]> Received = new();
    /// <summary>
    /// Reply checks Nack before Silent, so a command byte in both sets is answered 0xC6.
    /// </summary>
    public readonly HashSet<byte> Nack = new(), Silent = new();
    /// <summary>
    /// Each tuple becomes eight bytes of the 0x39 reply, in the order R, B, I, G, each value low
    /// byte first.
    /// </summary>
    public List<(int R, int B, int I, int G)> Readings = new();
    /// <summary>
    /// Answered to 0x10 as 0xA0 | Address, so only values 0 to 15 leave the high nibble at 0xA;
    /// address 5 gives 0xA5.
    /// </summary>
    public int Address;
    /// <summary>The last Late bytes of a sensor frame arrive 100 ms after the rest.</summary>
    public int Late;
    private IDisposable _attachment;

    public HyperionHead(int address)
    {
        Address = address;
        Plug();
    }

    public void Plug() => _attachment = FT_Wrapper.AttachSimulatedDevice(Serial, Reply);
    public void Unplug() => _attachment.Dispose();
    public void Dispose() => Unplug();

    private byte[] Reply(byte[] cmd)
    {
        lock (Received)
            Received.Add(cmd);
        if (Nack.Contains(cmd[0]))
            return [0xC6];
        if (Silent.Contains(cmd[0]))
            return null;

        // Commands of five bytes or more carry a big-endian offset and length after the command
        // byte; shorter ones use 0 for both. [0x26, 0x0F, 0xDA, 0x00, 0x04] reads four bytes at
        // 0xFDA.
        var at = cmd.Length >= 5 ? cmd[1] << 8 | cmd[2] : 0;
        var len = cmd.Length >= 5 ? cmd[3] << 8 | cmd[4] : 0;
        switch (cmd[0])
        {
            case 0x10: return [0x38, (byte)(0xA0 | Address)];
            case 0x25: Array.Copy(cmd, 5, Memory, at, len); return [0x38];
            case 0x26: return [0x38, .. Memory.AsSpan(at, len)];
            case 0x22: Stored = (byte[])Memory.Clone(); return [0x38];
            case 0x28: Stored.CopyTo(Memory, 0); return [0x38];
            case 0x35: case 0x37: return [0x38];
            case 0x39:
                var data = Readings.SelectMany(v => new[] { v.R, v.B, v.I, v.G })
                    .SelectMany(x => new[] { (byte)x, (byte)(x >> 8) }).ToArray();
                // Header 02 38, then the data length high byte first; two readings give 16 data
                // bytes and a 20-byte frame.
                byte[] frame = [0x02, 0x38, (byte)(data.Length >> 8), (byte)data.Length, .. data];
                // With Late set, only frame[..^Late] is returned now and the tail is pushed
                // through FT_Wrapper.Arrive after 100 ms; with Late 0, ^0 is the end, so the whole
                // frame is returned.
                if (Late > 0)
                    Task.Delay(100).ContinueWith(_ => FT_Wrapper.Arrive(Serial, frame[^Late..]));
                return frame[..^Late];
            default: return [0xC6];
        }
    }

    /// <summary>
    /// Matches a whole command, so Got(0x39) finds only a bare 0x39 and Got(0x37, 4) only [0x37,
    /// 4].
    /// </summary>
    public bool Got(params byte[] cmd)
    {
        lock (Received)
            return Received.Any(c => c.SequenceEqual(cmd));
    }

    /// <summary>
    /// Column masks lie 4 bytes apart counting down: column 0 at 0xFD4, column 1 at 0xFD0, column 5
    /// at 0xFC0, in BitConverter's machine byte order.
    /// </summary>
    public uint Mask(int column) => BitConverter.ToUInt32(Memory, 0xFD4 - 4 * column);

    public void SetMask(int column, uint mask) => BitConverter.TryWriteBytes(Memory.AsSpan(0xFD4 - 4 * column), mask);
}

/// <summary>
/// Both Hyperion test classes share this collection, so xUnit runs them one after another, and
/// heads attached through the static FT_Wrapper in one test never sit on the device list of
/// another.
/// </summary>
[CollectionDefinition("Hyperion")]
public class HyperionCollection { }

[Collection("Hyperion")]
public class HyperionTests
{
    [Fact]
    public void ConnectsByAddressPastOtherHeadsAndReadsSensors()
    {
        // Another FTDI adapter on the station, first on the list, never answers.
        using var adapter = FT_Wrapper.AttachSimulatedDevice("FTDI-OTHER", _ => null);
        using var other = new HyperionHead(3);
        using var head = new HyperionHead(5);
        head.Readings = [(0x1234, 0x0056, 0x0789, 0xABCD), (1, 2, 3, 4)];
        var hyperion = new Hyperion();

        hyperion.Connect(5);
        try
        {
            Assert.True(hyperion.IsConnected);
            Assert.Equal(head.Serial, hyperion.SerialNumber);
            Assert.Equal(5, hyperion.Address);
            Assert.Equal(0u, FT_Wrapper.GetDeviceInfoDetails(0).Flags);

            var values = hyperion.ReadSensors();

            Assert.Equal(2, values.Count);
            Assert.Equal((0x1234, 0x0056, 0x0789, 0xABCD, 0), (values[0].Red, values[0].Blue, values[0].Intensity, values[0].Green, values[0].Index));
            Assert.Equal((1, 2, 3, 4, 1), (values[1].Red, values[1].Blue, values[1].Intensity, values[1].Green, values[1].Index));
            Assert.False(other.Got(0x39));

            // The reply is still arriving when its first byte is seen.
            head.Late = 18;
            // Late 18 of the 20 frame bytes holds back everything after 02 38, the length
            // included, so ReadSensors has to wait for the rest instead of parsing what came
            // first.
            Assert.Equal(values.Select(v => v.Green), hyperion.ReadSensors().Select(v => v.Green));
        }
        finally
        {
            hyperion.Disconnect();
        }
        Assert.False(hyperion.IsConnected);

        // Both heads are free again: the other one is reached by its serial number.
        var second = new Hyperion();
        // The address 3 comes from the head's 0x10 answer, which a connect by serial still needs,
        // as the silent-0x10 case further down shows.
        second.Connect(other.Serial);
        Assert.Equal(3, second.Address);
        second.Disconnect();
    }

    [Fact]
    public void SetsUpConfigurationInHeadMemoryAndStoresIt()
    {
        using var head = new HyperionHead(2);
        var hyperion = new Hyperion();
        hyperion.Connect(head.Serial);
        try
        {
            // 0xFDE holds Scale and DoubleEdge together: Scale 2 alone is 0x02, and DoubleEdge
            // adds 0x04, giving 0x06.
            hyperion.DoubleEdge = true;
            hyperion.Scale = 2;
            Assert.Equal(0x06, head.Memory[0xFDE]);
            hyperion.DoubleEdge = false;
            Assert.Equal(0x02, head.Memory[0xFDE]);
            Assert.Equal(2, hyperion.Scale);
            Assert.False(hyperion.DoubleEdge);

            // 0.0125 is stored as 12500 (0x30D4), four bytes low first at 0xFDA to 0xFDD.
            hyperion.Exposure = 0.0125;
            Assert.Equal(new byte[] { 0xD4, 0x30, 0x00, 0x00 }, head.Memory[0xFDA..0xFDE]);
            Assert.Equal(0.0125, hyperion.Exposure);

            hyperion.FirstColumn = 2;
            hyperion.LastColumn = 5;
            // Setting Offset moves the column window as a whole: FirstColumn 2 and LastColumn 5
            // become 10 and 13, keeping the span of 3, and Offset reads back as FirstColumn.
            hyperion.Offset = 10;
            Assert.Equal((10u, 13u, 10u), (hyperion.FirstColumn, hyperion.LastColumn, hyperion.Offset));

            hyperion.LastColumn = 1;
            hyperion.SetRowEnable(0, 0b101);
            hyperion.SetRowEnable(1, 0x80000003);
            Assert.Equal((0b101u, 0x80000003u), (head.Mask(0), head.Mask(1)));
            Assert.Equal(0x80000003u, hyperion.GetRowEnable(1));
            // ActiveSensors counts the set bits of masks 0 to LastColumn: 2 in 0b101 plus 3 in
            // 0x80000003 gives 5, and with LastColumn 0 below it drops to 2.
            Assert.Equal(5u, hyperion.ActiveSensors);

            hyperion.SaveConfiguration();
            Assert.Equal(head.Memory, head.Stored);
            hyperion.LastColumn = 0;
            Assert.Equal(2u, hyperion.ActiveSensors);
            hyperion.LoadConfiguration();
            Assert.Equal(1u, hyperion.LastColumn);

            hyperion.EnableColumn(4);
            hyperion.EnableColor(2);
            Assert.True(head.Got(0x37, 4));
            Assert.True(head.Got(0x35, 2));
        }
        finally
        {
            hyperion.Disconnect();
        }
    }

    [Fact]
    public void WritesAndReadsCalibrationsOfActiveSensors()
    {
        using var head = new HyperionHead(1);
        head.SetMask(0, 0b11);
        var hyperion = new Hyperion();
        hyperion.Connect(1);
        try
        {
            var calibrations = new List<ChromaValues>
            {
                new(red: 0x0102, green: 0x0708, blue: 0x0304, intensity: 0x0506) { Index = 0 },
                new(red: 10, green: 40, blue: 20, intensity: 30) { Index = 1 },
            };

            hyperion.WriteCalibrations(calibrations);

            // Each calibration takes 8 bytes at 8 × Index, in the order red, blue, intensity,
            // green, each low byte first: 0x0102 becomes 02 01.
            Assert.Equal(new byte[] { 2, 1, 4, 3, 6, 5, 8, 7, 10, 0, 20, 0, 30, 0, 40, 0 }, head.Memory[..16]);
            var read = hyperion.ReadCalibrations();
            Assert.Equal(2, read.Count);
            Assert.Equal((0x0102, 0x0304, 0x0506, 0x0708, 0), (read[0].Red, read[0].Blue, read[0].Intensity, read[0].Green, read[0].Index));
            Assert.Equal((10, 20, 30, 40, 1), (read[1].Red, read[1].Blue, read[1].Intensity, read[1].Green, read[1].Index));

            // A list that does not match the active sensors, or repeats an index, writes nothing.
            Array.Clear(head.Memory, 0, 16);
            // Column 0's mask 0b11 makes two active sensors, so one entry is refused, and so are
            // two entries that share Index 0.
            Assert.Throws<InvalidOperationException>(() => hyperion.WriteCalibrations(calibrations[..1]));
            calibrations[1].Index = 0;
            Assert.Throws<InvalidOperationException>(() => hyperion.WriteCalibrations(calibrations));
            Assert.All(head.Memory[..16], b => Assert.Equal(0, b));
        }
        finally
        {
            hyperion.Disconnect();
        }
    }

    [Fact]
    public async Task RaisesRemovedAndInsertedWhenHeadIsUnpluggedAndPluggedBack()
    {
        using var head = new HyperionHead(6);
        var hyperion = new Hyperion();
        var removed = new TaskCompletionSource<(string, int)>();
        var inserted = new TaskCompletionSource<(string, int)>();
        hyperion.OnRemoved += (sn, address) => removed.TrySetResult((sn, address));
        hyperion.OnInserted += (sn, address) => inserted.TrySetResult((sn, address));
        hyperion.Connect(6);
        try
        {
            head.Unplug();
            Assert.Equal((head.Serial, 6), await removed.Task.WaitAsync(TimeSpan.FromSeconds(2)));
            Assert.False(hyperion.IsConnected);

            head.Plug();
            // Reinsertion is only reported: OnInserted fires, but the driver stays unconnected.
            Assert.Equal((head.Serial, 6), await inserted.Task.WaitAsync(TimeSpan.FromSeconds(4)));
            Assert.False(hyperion.IsConnected);
        }
        finally
        {
            hyperion.Disconnect();
        }
    }

    [Fact]
    public void RefusesMissingHeadsNackSilenceAndBadOffset()
    {
        using var head = new HyperionHead(4);
        var hyperion = new Hyperion();

        Assert.Throws<InvalidOperationException>(() => hyperion.Connect(9));
        Assert.False(hyperion.IsConnected);
        Assert.ThrowsAny<Exception>(() => hyperion.ReadSensors());

        // A head that does not tell its address is left free for the next try.
        head.Silent.Add(0x10);
        // With 0x10 unanswered, the connect by serial fails; the Connect(4) that follows shows the
        // head was released.
        Assert.Throws<InvalidOperationException>(() => hyperion.Connect(head.Serial));
        head.Silent.Clear();
        hyperion.Connect(4);
        try
        {
            head.Nack.Add(0x39);
            var nack = Assert.ThrowsAny<Exception>(() => hyperion.ReadSensors());
            Assert.Contains("NACK", nack.Message);

            head.Silent.Add(0x26);
            // A memory read (0x26) that gets no answer surfaces as the "No bytes read" error when
            // Exposure is read.
            var silent = Assert.ThrowsAny<Exception>(() => hyperion.Exposure);
            Assert.Contains("No bytes read", silent.Message);

            head.Silent.Clear();
            hyperion.FirstColumn = 1;
            Assert.ThrowsAny<Exception>(() => hyperion.Offset = 193);
            Assert.Equal(1u, hyperion.FirstColumn);
        }
        finally
        {
            hyperion.Disconnect();
        }
    }
}

[Collection("Hyperion")]
public class HyperionConfiguratorTests
{
    [Fact]
    public void EditsTheSensorMatrixAndWritesItToTheHead()
    {
        using var head = new HyperionHead(7);
        // LastColumn 1 gives two columns, and the masks span three rows.
        head.Memory[0xFD9] = 1;
        head.SetMask(0, 0b101);
        head.SetMask(1, 0b011);
        var hyperion = new Hyperion();
        hyperion.Connect(7);
        try
        {
            var configurator = new HyperionConfigurator(hyperion);
            Assert.Equal(new System.Drawing.Size(2, 3), configurator.GetMatrixSize());
            // The linear array lists column 0's bits 0 to 2, then column 1's: 0b101 gives true,
            // false, true, and 0b011 gives true, true, false.
            Assert.Equal([true, false, true, true, true, false], configurator.GetLinearSensorArray());

            configurator.AddColumn();
            configurator.AddRow();
            configurator.SetCellState(0, 2, false);
            configurator.RemoveRow();
            configurator.RemoveColumn();
            // The row added and removed leaves no trace, and the column re-added after
            // RemoveColumn comes back all on, which is why the third mask is 0b111.
            configurator.AddColumn();
            Assert.True(configurator.MatrixHasChanges());
            configurator.SaveMatrixConfiguration();

            Assert.False(configurator.MatrixHasChanges());
            // Saving writes the new LastColumn 2 and all three masks; ActiveSensors is 2 + 2 + 3 =
            // 7.
            Assert.Equal(2, head.Memory[0xFD9]);
            Assert.Equal((0b101u, 0b011u, 0b111u), (head.Mask(0), head.Mask(1), head.Mask(2)));
            Assert.Equal(7u, configurator.ActiveSensors);

            head.SetMask(5, 1);
            // RestoreDefaults gives a 3 × 3 matrix: columns 0 to 2 (0xFD8 and 0xFD9 hold 0 and 2),
            // each mask 0b111, and the stray mask at column 5 cleared, making 9 sensors.
            Assert.Equal(new System.Drawing.Size(3, 3), configurator.RestoreDefaults());
            Assert.Equal((0, 2), (head.Memory[0xFD8], head.Memory[0xFD9]));
            Assert.Equal((7u, 7u, 7u, 0u), (head.Mask(0), head.Mask(1), head.Mask(2), head.Mask(5)));
            Assert.Equal(9u, configurator.ActiveSensors);

            configurator.SetColumns(1);
            Assert.Throws<InvalidOperationException>(() => configurator.RemoveColumn());
        }
        finally
        {
            hyperion.Disconnect();
        }
    }
}
