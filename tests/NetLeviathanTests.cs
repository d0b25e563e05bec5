/*
 * Tests LeviathanController against a NetTcpDevice on loopback that answers each request through a
 * given function and queues what it receives. Requests are framed 02 LEN cmd payload 03 CHK, with
 * LEN counting command and payload; the hub's replies are 02 LEN cmd data, with LEN counting data
 * only. The controller also listens on the PC port, where the tests play the hub's event client
 * and expect PCOK back.
 */
using System.Net.Sockets;
using GALMEZA.Hardware.Devices;
using Xunit;

namespace GALMEZA.Hardware.Tests;

public class NetLeviathanTests
{
    private const string Loopback = "127.0.0.1";

    /// <summary>The hub's reply: STX, length, the command echoed, data.</summary>
    private static byte[] Reply(byte cmd, params byte[] data) => [0x02, (byte)data.Length, cmd, .. data];

    /// <summary>A hub answering each command with <paramref name="data"/>'s entry (none by default).</summary>
    private static NetTcpDevice Hub(Dictionary<LeviathanCMD, byte[]> data = null) =>
        new(req => Reply(req[2], data != null && data.TryGetValue((LeviathanCMD)req[2], out var d) ? d : []));

    /// <summary>
    /// Connect sends SET_CLIENT_PARAMETERS first; taking it off the hub's queue here lets each
    /// test's Next find its own request.
    /// </summary>
    private static LeviathanController Connected(NetTcpDevice hub, int pcPort)
    {
        var lev = new LeviathanController(Loopback, Loopback, hub.Port, pcPort);
        lev.Connect(true);
        Assert.True(lev.IsConnected);
        hub.Next(2, (byte)LeviathanCMD.SET_CLIENT_PARAMETERS);
        return lev;
    }

    /// <summary>The request's command payload (after STX, length and command).</summary>
    private static byte[] Payload(byte[] req) => req[3..(2 + req[1])];

    [Fact]
    public void ConnectSendsPcAddressAndDisconnectStopsClient()
    {
        using var hub = Hub();
        var pcPort = NetTcpDevice.FreePort();
        var lev = new LeviathanController(Loopback, Loopback, hub.Port, pcPort);
        string connectedIp = null;
        lev.OnLeviathanConnected += (ip, port) => connectedIp = ip;

        lev.Connect(true);

        Assert.True(lev.IsConnected);
        Assert.Equal(Loopback, connectedIp);
        var fb = hub.Next(2, 0xFB);
        // The FB payload is the PC's IPv4 address, then its port high byte first; LEN 33 puts the
        // 03 end byte at index 2 + 33 = 35.
        Assert.Equal([0x02, 33, 0xFB, 127, 0, 0, 1, (byte)(pcPort >> 8), (byte)pcPort], fb[..9]);
        Assert.Equal(0x03, fb[35]);

        lev.Disconnect();

        hub.Next(2, 0xFC);
        Assert.False(lev.IsConnected);
    }

    [Fact]
    public void HubRefusingClientParametersLeavesItUnconnected()
    {
        // The hub answers FB with another command each time: all ten tries fail.
        using var hub = new NetTcpDevice(req => Reply(0x00));
        var lev = new LeviathanController(Loopback, Loopback, hub.Port, NetTcpDevice.FreePort());
        var raised = false;
        lev.OnLeviathanConnected += (_, _) => raised = true;

        lev.Connect(true);

        Assert.False(lev.IsConnected);
        Assert.False(raised);
        // Counted in frames of 02 LEN payload 03 CHK: requests read together still count apart.
        var fb = hub.Requests.Where(r => r[2] == 0xFB).ToList();
        // Each FB frame is LEN + 4 bytes, adding STX, LEN, 03 and CHK, so the byte total equals
        // exactly ten frames.
        Assert.Equal(10 * (fb[0][1] + 4), fb.Sum(r => r.Length));
        Assert.Throws<InvalidOperationException>(() => lev.GetTemperature());
        lev.Disconnect();
        // A connect that never succeeded sends no FC on Disconnect.
        Assert.DoesNotContain(hub.Requests, r => r[2] == 0xFC);
    }

    [Fact]
    public void ConnectAgainAfterTheHubRefusedConnectsAndDisconnectFreesThePcPort()
    {
        var refuse = true;
        using var hub = new NetTcpDevice(req => Reply(refuse ? (byte)0x00 : req[2]));
        var pcPort = NetTcpDevice.FreePort();
        var lev = new LeviathanController(Loopback, Loopback, hub.Port, pcPort);
        lev.Connect(true);
        Assert.False(lev.IsConnected);

        refuse = false;
        // Drains the refused tries so that Next below finds the FB of the second Connect.
        while (hub.Requests.TryTake(out _)) { }
        lev.Connect(true);
        Assert.True(lev.IsConnected);
        hub.Next(2, 0xFB);

        lev.Disconnect();
        // Nothing is left listening on the PC port.
        var probe = new TcpListener(System.Net.IPAddress.Any, pcPort);
        // Start throws if the port is still bound, so getting through Start and Stop shows
        // Disconnect closed the PC server.
        probe.Start();
        probe.Stop();
    }

    [Fact]
    public void ReadsMeasurementsAndWritesSettings()
    {
        using var hub = Hub(new()
        {
            [LeviathanCMD.GET_ALL_MEASUREMENT] = [0x01, 0x2C, 0x08, 0xFC, 0x01, 0xF4, 0x00, 0xFA, 0x0B, 0xB8],
            [LeviathanCMD.GET_ALL_CURRENT] = [0x00, 0xFA],
            [LeviathanCMD.GET_ALL_POWER] = [0x0B, 0xB8],
            [LeviathanCMD.GET_LINE_VOLTAGE] = [0x08, 0xFC],
            [LeviathanCMD.GET_FREQUENCY] = [0x13, 0x88],
            [LeviathanCMD.GET_OUTLET_CURRENT] = [0x04, 0xD2],
            [LeviathanCMD.GET_VERSION] = "12-build00000042"u8.ToArray(),
            [LeviathanCMD.GET_START_BUTTON] = [1],
            [LeviathanCMD.GET_STOP_BUTTON] = [0],
            [LeviathanCMD.GET_OUTLET_STATE] = [3, 1],
            [LeviathanCMD.GET_OUTLET_CURRENT_LIMIT] = [0x05, 0xDC, 0x07, 0xD0],
            [LeviathanCMD.GET_DATE_TIME] = [24, 5, 3, 5, 9, 7, 2],
            [LeviathanCMD.GET_TEMPERATURE] = [0x0A, 0x28],
        });
        var lev = Connected(hub, NetTcpDevice.FreePort());

        Assert.Equal(new Models.Power.PowerInfo(3.0, 230.0, 50.0, 2.5, 30.0), lev.GetAllInfo());
        // Two-byte values are big-endian and scaled per reading: current 0x00FA = 250 gives 2.5,
        // power 0x0BB8 = 3000 gives 300.0, voltage 0x08FC = 2300 gives 230.0, frequency 0x1388 =
        // 5000 gives 50.0, and outlet current 0x04D2 = 1234 gives 1.234.
        Assert.Equal(2.5, lev.GetAllCurrent());
        Assert.Equal(300.0, lev.GetAllPower());
        Assert.Equal(230.0, lev.GetLineVoltage());
        Assert.Equal(50.0, lev.GetFrequency());
        Assert.Equal(1.234, lev.GetOutletCurrent(3));
        Assert.Equal([3], Payload(hub.Next(2, (byte)LeviathanCMD.GET_OUTLET_CURRENT)));
        // The version's first two characters, "12", become "v1.2"; the rest is kept.
        Assert.Equal("v1.2-build00000042", lev.GetDevInfo());
        Assert.True(lev.GetStartButtonState());
        Assert.False(lev.GetStop());
        Assert.True(lev.GetOutletState(3));
        // Both limits are divided by 1000: 0x05DC = 1500 gives 1.5, and 0x07D0 = 2000 gives 2.0.
        Assert.Equal([1.5, 2.0], lev.GetOutletCurrentLimit(3));
        Assert.Equal("3/5/24 9:7:2", lev.GetDateTime().GetDateTime());
        // 0x0A28 = 2600 gives 26.0.
        Assert.Equal(26.0, lev.GetTemperature());

        lev.SetOutletState(2, true);
        Assert.Equal([2, 1], Payload(hub.Next(2, (byte)LeviathanCMD.SET_OUTLET_STATE)));
        // Limits go out as given, big-endian, after the outlet number.
        lev.SetOutletCurrentLimit(1, 1500, 2000);
        Assert.Equal([1, 0x05, 0xDC, 0x07, 0xD0], Payload(hub.Next(2, (byte)LeviathanCMD.SET_OUTLET_CURRENT_LIMIT)));
        lev.SetOffset(true);
        Assert.Equal([1], Payload(hub.Next(2, (byte)LeviathanCMD.SET_OFFSET)));
        lev.SetDateTime(new LeviathanDateTime(24, 5, 3, 5, 9, 7, 2));
        var date = hub.Next(2, (byte)LeviathanCMD.SET_DATE_TIME);
        Assert.Equal([24, 5, 3, 5, 9, 7, 2], Payload(date));
        Assert.Equal(0, (byte)(date[..^2].Sum(b => b) + date[^1]));   // the checksum covers STX, LEN and payload
        lev.EnableEvents();
        hub.Next(2, (byte)LeviathanCMD.ENABLE_EVENTS);
        lev.DisableEvents();
        hub.Next(2, (byte)LeviathanCMD.DISABLE_EVENTS);
        lev.ResetDevice();
        hub.Next(2, (byte)LeviathanCMD.RESET_DEVICE);
        lev.Disconnect();
    }

    [Fact]
    public void RepeatsRequestOnFeAndRefusesWrongEcho()
    {
        var asked = 0;
        using var hub = new NetTcpDevice(req => req[2] switch
        {
            (byte)LeviathanCMD.GET_TEMPERATURE => ++asked == 1 ? Reply(0xFE) : Reply(req[2], 0x0A, 0x28),
            (byte)LeviathanCMD.GET_FREQUENCY => Reply((byte)LeviathanCMD.GET_LINE_VOLTAGE, 0x13, 0x88),
            _ => Reply(req[2]),
        });
        var lev = Connected(hub, NetTcpDevice.FreePort());

        // The first answer is FE, so the controller asks again and uses the second answer.
        Assert.Equal(26.0, lev.GetTemperature());
        Assert.Equal(2, asked);
        // A reply echoing another command (GET_LINE_VOLTAGE) is refused with an exception instead
        // of being read as the frequency.
        Assert.Throws<Exception>(() => lev.GetFrequency());
        lev.Disconnect();
    }

    [Fact]
    public void HubEventsReachTheControllerAndGetPcok()
    {
        using var hub = Hub();
        var pcPort = NetTcpDevice.FreePort();
        var lev = Connected(hub, pcPort);
        var events = new List<(LeviathanEvent, byte)>();
        var stops = 0;
        lev.EventLeviathanNotification += (ev, data) => { lock (events) events.Add((ev, data)); };
        lev.EmergencyStopPressed += () => Interlocked.Increment(ref stops);

        // An event message is 02 LEN event data; event 0x03 with data 0 raises both
        // EmergencyStopPressed and the notification.
        Assert.Equal("PCOK", SendEvent(pcPort, [0x02, 0x02, 0x03, 0x00]));
        Assert.Equal(1, stops);

        // Only a stop with data 0 is an emergency; unknown events and short messages are dropped.
        Assert.Equal("PCOK", SendEvent(pcPort, [0x02, 0x02, 0x03, 0x01]));
        Assert.Equal("PCOK", SendEvent(pcPort, [0x02, 0x02, 0x01, 0x04]));
        Assert.Equal("PCOK", SendEvent(pcPort, [0x02, 0x02, 0x09, 0x00]));
        Assert.Equal("PCOK", SendEvent(pcPort, [0x02, 0x02, 0x03]));

        Assert.Equal(1, stops);
        // Event 0x09 and the three-byte message are answered PCOK but raise nothing.
        Assert.Equal([(LeviathanEvent.EventStopInput, (byte)0), (LeviathanEvent.EventStopInput, (byte)1), (LeviathanEvent.EventOvercurrent, (byte)4)], events);
        lev.Disconnect();
    }

    /// <summary>Plays the hub's event client: one message to the PC's server, its reply back.</summary>
    private static string SendEvent(int pcPort, byte[] message)
    {
        // A new connection for each message; the 2 s read timeout makes a missing reply fail the
        // test instead of hanging, and one read of up to 16 bytes is taken as the whole reply.
        using var client = new TcpClient(Loopback, pcPort);
        var stream = client.GetStream();
        stream.ReadTimeout = 2000;
        stream.Write(message);
        var buf = new byte[16];
        var n = stream.Read(buf);
        return System.Text.Encoding.ASCII.GetString(buf, 0, n);
    }
}
