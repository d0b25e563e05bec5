/*
 * Runs the same loopback peer against the Veneno Pro controller to show where its bytes differ
 * from Jupiter's: its I/O payloads carry no device-type byte, and bit indices past 7 are refused.
 * Connected consumes the handshake and the two setup payloads, so Next afterwards returns only the
 * test's commands. The second test checks that the idle presets still follow a refused clear on
 * connect, and that a refused clear on disconnect still ends with FC, F0.
 */
using GALMEZA.Hardware.Devices.VenenoPro;
using GALMEZA.Hardware.Models;
using Xunit;

namespace GALMEZA.Hardware.Tests;

public class EthernetVenenoProTests
{
    private static VenenoProController Connected(EthernetControllerPeer peer)
    {
        var veneno = new VenenoProController("127.0.0.1", "127.0.0.1", peer.Port, peer.PcPort);
        veneno.Connect(true);
        Assert.True(veneno.IsConnected);
        Assert.Equal(0xFB, peer.Next()[0]);
        Assert.Equal(new byte[] { 0x84, 0 }, peer.Next());
        Assert.Equal(new byte[] { 0x81 }, peer.Next());
        return veneno;
    }

    [Fact]
    public void DigitalIOHasNoTypeByte()
    {
        using var peer = new EthernetControllerPeer();
        var veneno = Connected(peer);
        peer.Answer = p => p[0] switch
        {
            0x21 => [1, 0xA5],
            0x10 => [1, 0x0F],
            0x12 or 0x23 => [1, 1],
            _ => [1],
        };

        veneno.SetOutputPort(1, 0xA5);
        // Without a type byte the layout is the command, the port, then the data: 0x20, 1, 0xA5.
        Assert.Equal(new byte[] { 0x20, 1, 0xA5 }, peer.Next());
        Assert.Equal(0xA5, veneno.GetOutputPort(1));
        Assert.Equal(new byte[] { 0x21, 1 }, peer.Next());
        veneno.SetOutputBit(1, 7, false);
        Assert.Equal(new byte[] { 0x22, 1, 7, 0 }, peer.Next());
        // GetOutputBit returns the reply's data byte, 1, not the false just written, because the
        // peer keeps no state.
        Assert.True(veneno.GetOutputBit(1, 7));
        Assert.Equal(new byte[] { 0x23, 1, 7 }, peer.Next());
        veneno.SetOutputToggle(1, 3);
        Assert.Equal(new byte[] { 0x24, 1, 3 }, peer.Next());
        Assert.Equal(0x0F, veneno.GetInputPort(0));
        Assert.Equal(new byte[] { 0x10, 0 }, peer.Next());
        Assert.True(veneno.GetInputBit(0, 2));
        Assert.Equal(new byte[] { 0x12, 0, 2 }, peer.Next());

        // Bit 8 is past an 8-bit port, so ArgumentOutOfRangeException is thrown.
        Assert.Throws<ArgumentOutOfRangeException>(() => veneno.SetOutputBit(1, 8, true));
        // Three bytes is one more than a status-plus-value reply to 0x21, so GetOutputPort throws
        // VenenoCommandException.
        peer.Answer = _ => [1, 0, 0];
        Assert.Throws<VenenoCommandException>(() => veneno.GetOutputPort(1));

        veneno.Disconnect();
    }

    [Fact]
    public void IdlePresetOnConnectAndAFailedClearStillClosesTheLink()
    {
        using var peer = new EthernetControllerPeer();
        var veneno = new VenenoProController("127.0.0.1", "127.0.0.1", peer.Port, peer.PcPort);
        veneno.SetChromaConfig(EthernetJupiterTests.TwoNests());
        // The board refuses to clear its layers: the idle presets still follow, and the link is
        // still closed (FC, F0).
        peer.Answer = p => p[0] == 0x81 ? [0] : [1];

        veneno.Connect(true);
        Assert.True(veneno.IsConnected);
        Assert.Equal(0xFB, peer.Next()[0]);
        Assert.Equal(new byte[] { 0x84, 0 }, peer.Next());
        Assert.Equal(new byte[] { 0x81 }, peer.Next());
        Assert.Equal(new byte[] { 0x82, 0, 0, 0, 0, 9, 0, 0, 255 }, peer.Next());
        Assert.Equal(new byte[] { 0x82, 0, 0, 10, 0, 19, 0, 0, 255 }, peer.Next());
        veneno.CreateLightingLayer(ChromaFXType.Fire, 5, 6, System.Drawing.Color.White, 0);
        // Fire gives effect byte 15 after layer 0. The values 5 and 6 go out as 16-bit pairs high
        // byte first, and white as 255, 255, 255.
        Assert.Equal(new byte[] { 0x83, 0, 15, 0, 5, 0, 6, 255, 255, 255 }, peer.Next());

        veneno.Disconnect();
        // Although the config has a default preset, no 0x82 follows the clear on disconnect here,
        // unlike in the Jupiter test.
        Assert.Equal(new byte[] { 0x81 }, peer.Next());
        Assert.Equal(new byte[] { 0xFC }, peer.Next());
        Assert.Equal(new byte[] { 0xF0 }, peer.Next());
        Assert.False(veneno.IsConnected);
    }
}
