/*
 * Runs the nest state machines against an Ethernet controller peer on loopback. It checks the
 * six-byte signal frames they send and the events raised for signals the peer pushes back. Signal
 * builds the expected frame with the 16-bit code big-endian in bytes 3 and 4 and the nest in byte
 * 5. Outgoing frames are read in order with peer.Next, and SendEvent pushes an incoming signal and
 * returns the machine's reply. The second test edits a copy of signals.xml, so the shipped file
 * stays unchanged.
 */
using GALMEZA.Hardware.Interfaces;
using GALMEZA.Hardware.StateMachine;
using Xunit;

namespace GALMEZA.Hardware.Tests;

/// <summary>
/// The nest state machines over a Jupiter played on loopback. One class, so the tests that load the
/// process-wide signal file run one after the other.
/// </summary>
public class StateMachineTests
{
    private static byte[] Signal(int code, byte nest) => [5, 0, 0, (byte)(code >> 8), (byte)code, nest];

    [Fact]
    public void ParallelNestsSendSignalsAndRaiseEventsPerNest()
    {
        using var peer = new EthernetControllerPeer();
        var jupiter = EthernetJupiterTests.Connected(peer);
        // Building the parallel machine over two nests already sends the single-byte frame 3, the
        // same frame Initialize sends for a single-nest machine.
        var sm = new ParallelNestStateMachine(jupiter, true, "US", 2);
        Assert.Equal(new byte[] { 3 }, peer.Next());
        var seen = new List<string>();
        sm.EventStartTest += (s, nest) => seen.Add($"start {nest}");
        sm.ParallelNestStartTestEvent += nest => seen.Add($"parallel start {nest}");
        sm.EventReadBarcode += (s, nest) => seen.Add($"barcode {nest}");
        sm.EventUnitInserted += (s, nest) => seen.Add($"inserted {nest}");
        sm.EventUnitRemoved += (s, nest) => seen.Add($"removed {nest}");
        sm.EventUnknownSignal += (s, nest, signal) => seen.Add($"unknown {nest} {signal:X}");
        ((IStateMachine)sm).EventCustomSignal += (s, nest, signal) => seen.Add($"custom {nest} {signal:X}");

        Assert.True(sm.Ready());
        Assert.Equal(Signal(0x64, 0), peer.Next());
        sm.SendAbort();
        Assert.Equal(Signal(0x3E, 0), peer.Next());
        // A finished test sends 0xF0 and then a result code: 0x3A for pass here, and 0x3B for fail
        // in the single-nest test.
        sm.TestFinishedInNest(true, 1);
        Assert.Equal(Signal(0xF0, 1), peer.Next());
        Assert.Equal(Signal(0x3A, 1), peer.Next());
        sm.SendSignalToNest(SMBaseSignals.Continue, 1);
        Assert.Equal(Signal(0x37, 1), peer.Next());
        Assert.True(sm.SendCustomSignal(0x1234, 1));
        Assert.Equal(Signal(0x1234, 1), peer.Next());
        sm.MemoryClear();
        Assert.Equal(new byte[] { 0x44 }, peer.Next());

        // StartTest on nest 1 raises the parallel-nest event before the general one, and the peer
        // gets PCOK back.
        Assert.Equal("PCOK"u8.ToArray(), peer.SendEvent(0, 0, 0, 0x00, 0x32, 1));
        peer.SendEvent(0, 0, 0, 0x00, 0x35, 0);
        peer.SendEvent(0, 0, 0, 0x00, 0x11, 1);
        peer.SendEvent(0, 0, 0, 0x00, 0x1B, 1);
        peer.SendEvent(0, 0, 0, 0x77, 0x77, 1);
        Assert.Equal(new[] { "parallel start 1", "start 1", "barcode 0", "inserted 1", "removed 1", "unknown 1 7777" }, seen);
        // NestStatus keeps the latest signal name per nest, so nest 0 still shows its barcode read
        // after nest 1 moves on.
        Assert.Equal("UnitRemovedN1", sm.NestStatus[1]);
        Assert.Equal("BarcodeRead", sm.NestStatus[0]);
        // A listed signal with no per-nest event reaches IStateMachine's custom signal event.
        peer.SendEvent(0, 0, 0, 0x00, 0x37, 1);
        Assert.Equal("custom 1 37", seen[^1]);

        // The controller turns a signal down.
        peer.Answer = _ => [0];
        Assert.False(sm.Ready());
        jupiter.Disconnect();
    }

    [Fact]
    public void SingleNestMachineRaisesItsEventsAndSignalsCanBeAddedAndRemoved()
    {
        using var peer = new EthernetControllerPeer();
        var jupiter = EthernetJupiterTests.Connected(peer);
        IStateMachine sm = new StateMachineBase(jupiter, false, "MX");
        var seen = new List<string>();
        sm.EventStartTest += (s, nest) => seen.Add($"start {nest}");
        sm.EventCleanup += s => seen.Add("cleanup");
        sm.EventUnitInserted += (s, nest) => seen.Add($"inserted {nest}");
        sm.EventCustomSignal += (s, nest, signal) => seen.Add($"custom {signal:X}");
        sm.EventUnknownSignal += (s, nest, signal) => seen.Add($"unknown {signal:X}");
        Assert.Same(jupiter, sm.Device);
        Assert.Equal("StartTest", sm.SignalDictionary[0x32].Value);

        Assert.True(sm.Initialize());
        Assert.Equal(new byte[] { 3 }, peer.Next());
        Assert.True(sm.Disable());
        Assert.Equal(Signal(0x50, 0), peer.Next());
        sm.TestFinished(false);
        Assert.Equal(Signal(0xF0, 0), peer.Next());
        Assert.Equal(Signal(0x3B, 0), peer.Next());

        var file = Path.Combine(Path.GetTempPath(), $"signals-{Guid.NewGuid():N}.xml");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "signals.xml"), file);
        try
        {
            SMhelper.GetSignals(file);
            // The new key is written to the loaded file in hex without a prefix. The code is then
            // handled as a listed signal with no event of its own, so it reaches the custom signal
            // event.
            SMhelper.AddSignal(0x0777, "Custom");
            Assert.Contains("key=\"777\" value=\"Custom\"", File.ReadAllText(file));

            peer.SendEvent(0, 0, 0, 0x00, 0x32, 0);
            peer.SendEvent(0, 0, 0, 0x00, 0x34, 0);
            peer.SendEvent(0, 0, 0, 0x00, 0x3C, 0);
            peer.SendEvent(0, 0, 0, 0x07, 0x77, 0);
            SMhelper.RemoveSignal(0x0777);
            // Once removed, the same code falls through to the unknown signal event, and its entry
            // leaves the file.
            peer.SendEvent(0, 0, 0, 0x07, 0x77, 0);
            Assert.Equal(new[] { "start 0", "cleanup", "inserted 0", "custom 777", "unknown 777" }, seen);
            Assert.DoesNotContain("Custom", File.ReadAllText(file));
        }
        finally
        {
            // This runs even when an assertion fails, so the temporary copy is removed and the
            // connection is closed.
            File.Delete(file);
            jupiter.Disconnect();
        }
    }
}
