/*
 * Runs Jupiter against an EthernetControllerPeer to check controller RAM access and event
 * dispatch. Each driver call leaves one packet, which the peer hands back through Next. The Answer
 * delegate is set after connecting and picks the reply by command byte. Events pushed with
 * SendEvent reach the matching handler, and SendEvent returns what the driver answered.
 */
using GALMEZA.CommonModels;
using GALMEZA.CommonModels.Enums;
using GALMEZA.Hardware.Models;
using Xunit;

namespace GALMEZA.Hardware.Tests;

/// <summary>What Jupiter and VenenoPro share: controller RAM and the events the controller sends.</summary>
public class EthernetControllerTests
{
    [Fact]
    public void ReadsWritesAndClearsControllerRam()
    {
        using var peer = new EthernetControllerPeer();
        var jupiter = EthernetJupiterTests.Connected(peer);
        peer.Answer = p => p[0] switch
        {
            0x40 => [0x01, 0x00, 0x00, 0x80],
            0x42 => [1, 0, 0, 0, 2, 0, 0, 0, 0xFF, 0xFF, 0xFF, 0xFF],
            _ => [1],
        };

        // Words are little-endian: the reply 01 00 00 80 reads as 0x80000001.
        Assert.Equal(0x80000001u, jupiter.ReadMemory(7));
        Assert.Equal(new byte[] { 0x40, 7 }, peer.Next());
        Assert.Equal(new uint[] { 1, 2, 0xFFFFFFFF }, jupiter.ReadMemory(4, 3));
        Assert.Equal(new byte[] { 0x42, 4, 3 }, peer.Next());
        // A write sends the address, then each word low byte first; the block form adds a word
        // count before the words.
        jupiter.WriteMemory(9, 0x11223344u);
        Assert.Equal(new byte[] { 0x41, 9, 0x44, 0x33, 0x22, 0x11 }, peer.Next());
        jupiter.WriteMemory(10, new uint[] { 0x0102, 0xA0B0C0D0 });
        Assert.Equal(new byte[] { 0x43, 10, 2, 0x02, 0x01, 0, 0, 0xD0, 0xC0, 0xB0, 0xA0 }, peer.Next());
        jupiter.MemoryClear();
        Assert.Equal(new byte[] { 0x44 }, peer.Next());

        // Fewer words than asked, and a range past the end of memory, are refused.
        Assert.ThrowsAny<Exception>(() => jupiter.ReadMemory(0, 4));
        peer.Next();
        // 250 + 10 and 255 + 2 both run past address 255, so both are refused.
        Assert.ThrowsAny<Exception>(() => jupiter.ReadMemory(250, 10));
        Assert.Throws<ArgumentException>(() => jupiter.WriteMemory(255, new uint[] { 1, 2 }));

        jupiter.Disconnect();
    }

    [Fact]
    public void ControllerEventsReachTheirHandlersAndAreAnswered()
    {
        using var peer = new EthernetControllerPeer();
        var jupiter = EthernetJupiterTests.Connected(peer);
        byte[] input = null, signal = null, notification = null, error = null;
        jupiter.OnInputChangeEv += d => input = d;
        jupiter.OnSmSignalEv += d => signal = d;
        jupiter.OnNotificationEv += d => notification = d;
        jupiter.OnErrorEv += d => error = d;

        // Input events are switched on by 0x11 with 1 and off by 0x11 with 0.
        jupiter.SetInputEvents(true);
        Assert.Equal(new byte[] { 0x11, 1 }, peer.Next());

        byte[] change = [4, 0, 0x10, 1, (byte)IODeviceType.DigitalInputDevice];
        // In these events the first byte selects the handler: 4 input change, 0 signal, 1
        // notification, 3 error. Input changes are answered "ABCD", signals "PCOK", and the rest
        // with four zero bytes.
        Assert.Equal("ABCD"u8.ToArray(), peer.SendEvent(change));
        Assert.Equal(change, input);
        // The delivered packet keeps its kind byte, so DeviceValidation reads it as it would for a
        // Veneno_Eth.
        Assert.True(DeviceValidation.TryGetInputEventDeviceType(HardwareDeviceType.GALMEZA_Veneno_Eth, input, out var kind));
        Assert.Equal(IODeviceType.DigitalInputDevice, kind);

        Assert.Equal("PCOK"u8.ToArray(), peer.SendEvent(0, 0, 0, 0, 0x32, 0));
        Assert.Equal(new byte[] { 0, 0, 0, 0, 0x32, 0 }, signal);
        Assert.Equal(new byte[4], peer.SendEvent(1, 9));
        Assert.Equal(new byte[] { 1, 9 }, notification);
        Assert.Equal(new byte[4], peer.SendEvent(3, 7));
        Assert.Equal(new byte[] { 3, 7 }, error);
        Assert.Equal(new byte[4], peer.SendEvent(2, 5));   // an alarm raises nothing

        jupiter.SetInputEvents(false);
        Assert.Equal(new byte[] { 0x11, 0 }, peer.Next());
        jupiter.Disconnect();
    }
}
