/*
 * Drives the Jupiter controller over a loopback TCP link against EthernetControllerPeer, which
 * records every payload it receives and replies through its swappable Answer function. Each test
 * pins the exact bytes the controller sends: the handshake that starts with 0xFB, the gamma and
 * layer-clear setup that follows it, I/O and lighting commands, and FC, F0 on disconnect.
 * Connected is the shared setup: it consumes the handshake and the two setup payloads through
 * peer.Next, so later Next calls return only the test's own commands. Tests change Answer partway
 * through to make the peer refuse a command, send a malformed reply or stay silent.
 */
using GALMEZA.CommonModels.Enums;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using GALMEZA.Hardware.Devices.Jupiter;
using GALMEZA.Hardware.Models;
using Xunit;

namespace GALMEZA.Hardware.Tests;

public class EthernetJupiterTests
{
    /// <summary>
    /// Only the first handshake byte is checked here, because the rest carries the PC address and
    /// port, which ConnectKeepsAliveAndDisconnects checks in full.
    /// </summary>
    internal static JupiterController Connected(EthernetControllerPeer peer)
    {
        var jupiter = new JupiterController("127.0.0.1", "127.0.0.1", peer.Port, peer.PcPort);
        jupiter.Connect(true);
        Assert.True(jupiter.IsConnected);
        Assert.Equal(0xFB, peer.Next()[0]);
        Assert.Equal(new byte[] { 0x84, 0 }, peer.Next());   // gamma correction off
        Assert.Equal(new byte[] { 0x81 }, peer.Next());      // lighting layers cleared
        return jupiter;
    }

    [Fact]
    public void ConnectKeepsAliveAndDisconnects()
    {
        using var peer = new EthernetControllerPeer();
        var jupiter = new JupiterController("127.0.0.1", "127.0.0.1", peer.Port, peer.PcPort);
        string connected = null, disconnected = null;
        jupiter.OnV32Connected += (ip, port) => connected = $"{ip}:{port}";
        jupiter.OnV32Disconnected += (ip, port) => disconnected = $"{ip}:{port}";

        jupiter.Connect(true);

        Assert.True(jupiter.IsConnected);
        Assert.Equal($"127.0.0.1:{peer.Port}", connected);
        // The handshake is 0xFB, the four bytes of the PC's IPv4 address, then PcPort high byte
        // first; a port of 0x1234 would go out as 0x12, 0x34.
        Assert.Equal(new byte[] { 0xFB, 127, 0, 0, 1, (byte)(peer.PcPort >> 8), (byte)peer.PcPort }, peer.Payloads.First());
        // No call in the test sends 0xFA directly, so the test waits up to 3000 ms for it to
        // arrive before asserting its contents.
        SpinWait.SpinUntil(() => peer.Payloads.Any(p => p[0] == 0xFA), 3000);
        Assert.Contains(peer.Payloads, p => p.SequenceEqual(new byte[] { 0xFA, (byte)'a' }));

        // The board refuses to clear its layers: the link is still closed (FC, F0).
        peer.Answer = p => p[0] == 0x81 ? [0] : [1];
        jupiter.Disconnect();

        Assert.False(jupiter.IsConnected);
        Assert.Equal($"127.0.0.1:{peer.Port}", disconnected);
        // Keep-alive payloads are filtered out because how many arrive depends on timing. The
        // first 0x81 is the clear sent on connect and the second is the one Disconnect sends,
        // which the peer refuses; FC and F0 follow anyway.
        var sent = peer.Payloads.Where(p => p[0] != 0xFA).Select(p => p[0]).ToArray();
        Assert.Equal(new byte[] { 0xFB, 0x84, 0x81, 0x81, 0xFC, 0xF0 }, sent);
    }

    [Fact]
    public void ControllerThatRefusesTheHandshakeLeavesItUnconnected()
    {
        // Nothing listens on the controller's port, so the handshake is refused at once.
        var peer = new EthernetControllerPeer();
        // Disposing the peer at once frees its listening port, while its port numbers stay
        // readable for the constructor.
        peer.Dispose();
        var jupiter = new JupiterController("127.0.0.1", "127.0.0.1", peer.Port, peer.PcPort);
        var raised = false;
        jupiter.OnV32Connected += (_, _) => raised = true;

        jupiter.Connect(true);

        Assert.False(jupiter.IsConnected);
        Assert.False(raised);
        // A command on the unconnected controller surfaces as JupiterCommandException.
        Assert.Throws<JupiterCommandException>(() => jupiter.GetInputPort(IODeviceType.DigitalInputDevice, 0));
        // Disconnect on a controller that never connected must still return without throwing.
        jupiter.Disconnect();
    }

    [Fact]
    public void ConnectAgainAfterAnUnansweredHandshakeConnectsAndDisconnectFreesThePcPort()
    {
        // A null answer leaves the handshake unanswered, so the first Connect gives up and
        // IsConnected stays false.
        using var peer = new EthernetControllerPeer { Answer = _ => null };
        var jupiter = new JupiterController("127.0.0.1", "127.0.0.1", peer.Port, peer.PcPort);
        jupiter.Connect(true);
        Assert.False(jupiter.IsConnected);

        peer.Answer = _ => [1];
        // Clearing the record makes First() below the handshake of the second attempt rather than
        // of the first.
        peer.Payloads.Clear();
        jupiter.Connect(true);
        Assert.True(jupiter.IsConnected);
        Assert.Equal(0xFB, peer.Payloads.First()[0]);

        jupiter.Disconnect();
        // Nothing is left listening on the PC port.
        var probe = new TcpListener(IPAddress.Any, peer.PcPort);
        probe.Start();
        probe.Stop();
    }

    [Fact]
    public void DigitalIOCarriesTheDeviceTypeByte()
    {
        using var peer = new EthernetControllerPeer();
        var jupiter = Connected(peer);
        const IODeviceType dout = IODeviceType.DigitalOutputDevice, din = IODeviceType.DigitalInputDevice;
        // Every reply starts with a status byte, where 1 means success, followed by any data the
        // command reads back; 0x10 is given two data bytes for a 16-bit input port.
        peer.Answer = p => p[0] switch
        {
            0x21 => [1, 0x5A],
            0x10 => [1, 0x02, 0x10],
            0x12 or 0x23 => [1, 1],
            _ => [1],
        };

        jupiter.SetOutputPort(2, dout, 0x5A);
        // Jupiter I/O payloads are the command, a device-type byte, the port, then the data: the
        // type byte is 3 for DigitalOutputDevice here and 2 for DigitalInputDevice below.
        Assert.Equal(new byte[] { 0x20, 3, 2, 0x5A }, peer.Next());
        Assert.Equal(0x5A, jupiter.GetOutputPort(dout, 2));
        Assert.Equal(new byte[] { 0x21, 3, 2 }, peer.Next());
        jupiter.SetOutputBit(2, dout, 6, true);
        Assert.Equal(new byte[] { 0x22, 3, 2, 6, 1 }, peer.Next());
        Assert.True(jupiter.GetOutputBit(2, dout, 6));
        Assert.Equal(new byte[] { 0x23, 3, 2, 6 }, peer.Next());
        jupiter.SetOutputToggle(2, dout, 6);
        Assert.Equal(new byte[] { 0x24, 3, 2, 6 }, peer.Next());
        // The two data bytes 0x02, 0x10 are joined high byte first into 0x0210.
        Assert.Equal(0x0210, jupiter.GetInputPort(din, 1));
        Assert.Equal(new byte[] { 0x10, 2, 1 }, peer.Next());
        Assert.True(jupiter.GetInputBit(1, din, 4));
        Assert.Equal(new byte[] { 0x12, 2, 1, 4 }, peer.Next());

        // A failure status and a reply of the wrong length are refused.
        peer.Answer = p => p[0] == 0x20 ? [0] : [1];
        Assert.Throws<JupiterCommandException>(() => jupiter.SetOutputPort(2, dout, 1));
        Assert.Throws<JupiterCommandException>(() => jupiter.GetInputPort(din, 1));

        jupiter.Disconnect();
    }

    /// <summary>Two nest regions, an idle preset (static blue) and a default one (breathing red).</summary>
    internal static ChromaConfigDescriptor TwoNests() => new(
        [new ChromaRegion(0, 9), new ChromaRegion(10, 19)],
        [new ChromaPresetDescriptor(ChromaPresetType.Idle, Color.FromArgb(0, 0, 255), ChromaFXType.Static),
         new ChromaPresetDescriptor(ChromaPresetType.Default, Color.FromArgb(255, 0, 0), ChromaFXType.Breathe)]);

    [Fact]
    public void LightingLayersAndPresetsFollowTheConnection()
    {
        using var peer = new EthernetControllerPeer();
        var jupiter = new JupiterController("127.0.0.1", "127.0.0.1", peer.Port, peer.PcPort);
        jupiter.SetChromaConfig(TwoNests());
        jupiter.SetGammaCorrectionConfig(true);
        peer.Answer = p => p[0] == 0x81 ? [0] : [1];   // a refused clear on connect is only logged

        jupiter.Connect(true);
        Assert.True(jupiter.IsConnected);
        Assert.Equal(0xFB, peer.Next()[0]);
        // SetGammaCorrectionConfig(true) before Connect turns the setup byte from 0 to 1.
        Assert.Equal(new byte[] { 0x84, 1 }, peer.Next());
        Assert.Equal(new byte[] { 0x81 }, peer.Next());
        // With a chroma config, the idle preset follows the clear, one payload per region. Each
        // payload is 0x82, two bytes that differ between the presets, the start and end as 16-bit
        // values, then R, G, B of the static blue.
        Assert.Equal(new byte[] { 0x82, 0, 0, 0, 0, 9, 0, 0, 255 }, peer.Next());
        Assert.Equal(new byte[] { 0x82, 0, 0, 10, 0, 19, 0, 0, 255 }, peer.Next());
        peer.Answer = _ => [1];

        jupiter.CreateLightingLayer(ChromaFXType.Wave, 0, 300, Color.FromArgb(1, 2, 3), 1);
        // The layer index passed last comes right after 0x83, followed by a byte for the effect.
        // Next come start 0 as 0x00, 0x00, then 300 = 0x012C as 0x01, 0x2C, and finally R, G, B as
        // 1, 2, 3.
        Assert.Equal(new byte[] { 0x83, 1, 4, 0, 0, 1, 0x2C, 1, 2, 3 }, peer.Next());
        jupiter.DeleteLightingLayer(2);
        Assert.Equal(new byte[] { 0x80, 2 }, peer.Next());
        // ApplyLightingPreset(Idle, 1, true) sends the clear first and then rewrites only the
        // second region, 10–19.
        jupiter.ApplyLightingPreset(ChromaPresetType.Idle, 1, true);
        Assert.Equal(new byte[] { 0x81 }, peer.Next());
        Assert.Equal(new byte[] { 0x82, 0, 0, 10, 0, 19, 0, 0, 255 }, peer.Next());
        jupiter.SetGammaCorrectionState(false);
        Assert.Equal(new byte[] { 0x84, 0 }, peer.Next());
        // Index 2 is past the two configured regions, so the call throws; the next payload checked
        // is the clear from Disconnect, which shows nothing was sent in between.
        Assert.Throws<InvalidOperationException>(() => jupiter.ApplyLightingPreset(ChromaPresetType.Idle, 2, false));

        jupiter.Disconnect();
        // On disconnect the layers are cleared and the default preset, breathing red, is written
        // to both regions before FC and F0 close the link.
        Assert.Equal(new byte[] { 0x81 }, peer.Next());
        Assert.Equal(new byte[] { 0x82, 3, 0, 0, 0, 9, 255, 0, 0 }, peer.Next());
        Assert.Equal(new byte[] { 0x82, 3, 0, 10, 0, 19, 255, 0, 0 }, peer.Next());
        Assert.Equal(new byte[] { 0xFC }, peer.Next());
        Assert.Equal(new byte[] { 0xF0 }, peer.Next());
    }
}
