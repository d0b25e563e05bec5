/*
 * Drives a Rigel device over a TCP socket by building small command frames: a leading command
 * byte, then big-endian fields and payload. Each command goes through a shared send/receive path
 * that wraps the frame, exchanges it under a lock with a fixed number of tries, and unwraps the
 * reply into the caller's buffer. Most commands then check the reply's first byte for the failure
 * marker. The socket's connect and disconnect events keep IsConnected current. Each connect also
 * starts a background thread that echoes a fixed string to keep the link alive.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using Serilog;
using GALMEZA.Comm.Net.Sockets;
using GALMEZA.Comm.Net.Enums;
using GALMEZA.CommonModels;
using GALMEZA.Hardware.Models;
using System.Diagnostics.CodeAnalysis;
namespace GALMEZA.Hardware.Devices.Rigel {
    public partial class RigelController : Device {
        private const int RESPONSE_SUCCESS = 0x64;
        private const int RESPONSE_FAIL = 0x7F;
        private const int SID_FAIL = 0x7F;
        private const int TX_FAIL = 0;
        private const int RX_FAIL = 1;
        /// <summary>
        /// Created and subscribed in the constructor. All traffic goes through it, and its events
        /// drive IsConnected and the keep-alive thread.
        /// </summary>
        private readonly Client skt;
        private readonly string ip;
        private readonly int port;
        /// <summary>
        /// Serializes whole request/reply exchanges so that the keep-alive echo and caller commands
        /// never interleave frames on the socket.
        /// </summary>
        private readonly Lock _lock = new();
        /// <summary>
        /// Set by a disconnect or Disconnect() and cleared on each connect, so the keep-alive loop
        /// can stop.
        /// </summary>
        private bool backgroundTaskTerminated;
        private Thread keepAliveThread;
        private SemaphoreSlim connectionSem;
        public override HardwareDeviceType DeviceType => CommonModels.HardwareDeviceType.RIGEL;
        public RigelController(string deviceIp, int devicePort = 9865) {
            ip = deviceIp;
            port = devicePort;
            skt = new Client(ip, port, NetProtocols.TCP);
            skt.OnSocketConnect += OnSocketConnect;
            skt.OnSocketDisconnect += OnSocketDisconnect;
            backgroundTaskTerminated = false;
        }
        private void OnSocketDisconnect(string ip, int port) {
            Log.Verbose("disconnected from Rigel device @ {Ip}:{Port}", ip, port);
            IsConnected = false;
            backgroundTaskTerminated = true;
        }
        private void OnSocketConnect(string ip, int port) {
            Log.Verbose("connected to Rigel device @ {Ip}:{Port}", ip, port);
            IsConnected = true;
            // Each connect gets a fresh semaphore and thread. Replacing the keepAliveThread field
            // makes any older loop fail its identity check and exit, even though the terminate
            // flag was just cleared.
            backgroundTaskTerminated = false;
            connectionSem = new(0, 1);
            keepAliveThread = new Thread(KeepAliveTasks) {
                IsBackground = true
            };
            keepAliveThread.Start();
        }
        /// <summary>
        /// Throws on an empty reply. When the first byte is the failure marker, it throws with the
        /// device's error code taken from the second byte.
        /// </summary>
        private void CheckGenericResponse(ReadOnlySpan<byte> rx) {
            if (rx.Length == 0) {
                throw new InvalidOperationException("Received empty response");
            }

            if (rx[0] == RESPONSE_FAIL) {
                throw new InvalidOperationException($"rigel error: 0x{rx[1]:X2}");
            }
        }
        /// <summary>
        /// Echoes every 2.5 s until a disconnect sets the terminate flag or a reconnect starts a
        /// newer keep-alive thread. A failed echo is only logged, so one bad reply does not stop
        /// the loop.
        /// </summary>
        private void KeepAliveTasks(object obj) {
            while (!backgroundTaskTerminated && keepAliveThread == Thread.CurrentThread) {
                if (!IsConnected) {
                    connectionSem.Wait();
                }
                try {
                    SendEcho("EELoy");
                } catch (Exception ex) {
                    Log.Error(ex, "Unable to keep alive to Rigel device");
                }
                Thread.Sleep(2500);
            }
        }
        public void Connect(bool blocking = false, int connectionTimeout = -1) {
            // IsConnected is only set by the connect callback, and failures are logged rather than
            // thrown, so callers must check IsConnected afterwards.
            if (IsConnected) { return; }
            try {
                skt.Connect(blocking, connectionTimeout);
            } catch (Exception ex) {
                Log.Error(ex, "Unable to connect to Rigel device");
            }
        }
        public void Disconnect() {
            // The finally block still runs after the return, so the flag is set before the socket
            // is closed. The resulting disconnect event sets the flag again.
            try {
                backgroundTaskTerminated = true;
                return;
            } catch (Exception ex) {
                Log.Error(ex, "Unable to disconnect from Rigel device");
            } finally {
                skt?.Disconnect();
                Log.Debug("Rigle client socket has been closed");
            }

        }
        private void SendEcho(string value) {
            var enc = Encoding.ASCII;
            // One leading command byte plus the ASCII text: "EELoy" gives a 6-byte frame, 0xFA
            // followed by 5 characters.
            var len = value.Length + 1;
            // Frames under 128 bytes stay on the stack; longer ones fall back to heap arrays.
            Span<byte> tx = len < 128 ? stackalloc byte[len] : new byte[len];
            Span<byte> rx = len < 128 ? stackalloc byte[len] : new byte[len];
            tx[0] = 0xFA;
            enc.GetBytes(value.AsSpan(), tx[1..]);
            SendReceive(tx, rx, 1000);
            // The reply payload must start with the same characters that were sent after the
            // command byte.
            if (!tx[1..].SequenceEqual(rx[..value.Length])) {
                throw new InvalidOperationException("Echo received is not the same as transmitted");
            }

        }

        public void SendTestModeRequest(ReadOnlySpan<byte> payload1, int tx1Len, ReadOnlySpan<byte> payload2, int tx2Len, ReadOnlySpan<byte> expectedRx, int rxLen) {
            // Four header bytes, then the two payloads and the expected reply back to back. For
            // example, lengths 2, 3 and 1 give 10 bytes, with payload2 at index 6 and expectedRx
            // at index 9.
            int totalLen = 4 + tx1Len + tx2Len + rxLen;
            Span<byte> tx = stackalloc byte[totalLen];
            Span<byte> rx = stackalloc byte[totalLen];
            tx[0] = 0x11;
            tx[1] = (byte)tx1Len;
            tx[2] = (byte)tx2Len;
            tx[3] = (byte)rxLen;
            payload1.CopyTo(tx[4..]);
            payload2.CopyTo(tx[(4 + tx1Len)..]);
            expectedRx.CopyTo(tx[(4 + tx1Len + tx2Len)..]);
            SendReceive(tx, rx, 1000);
            CheckGenericResponse(rx);
        }

        /// <summary>
        /// Frame layout: 0x13, 0x01, id high and low bytes, target, SID, data length, period high
        /// and low bytes, then the data. A period of 2000 (0x07D0) is sent as 0x07, 0xD0.
        /// </summary>
        public void SendPeriodicUds(ReadOnlySpan<byte> data, int id, byte targetAddress, byte serviceIdentifier, int period = 2000, int timeout = 500) {
            Span<byte> tx = stackalloc byte[9 + data.Length];
            Span<byte> rx = stackalloc byte[256];
            tx[0] = 0x13;
            tx[1] = 0x01;
            tx[2] = (byte)(id >> 8);
            tx[3] = (byte)id;
            tx[4] = targetAddress;
            tx[5] = serviceIdentifier;
            tx[6] = (byte)data.Length;
            tx[7] = (byte)(period >> 8);
            tx[8] = (byte)period;
            data.CopyTo(tx[9..]);
            SendReceive(tx, rx, 1000);
            CheckGenericResponse(rx);
        }
        public void StopPeriodicUds() {
            byte tx = 0x15;
            Span<byte> rx = stackalloc byte[64];
            SendReceive(tx, rx, 1000);
            CheckGenericResponse(rx);
        }

        public byte[] SendReceiveUds(ReadOnlySpan<byte> data, int id, byte targetAddress, byte serviceIdentifier, int offset = 8, int timeout = 500) {
            var capacity = 10 + data.Length;
            var len = data.Length + 1;
            Span<byte> tx = stackalloc byte[capacity];
            Span<byte> rx = stackalloc byte[256];
            tx[0] = 0x12;
            // Counts the bytes from index 5 to the end: two id bytes, target, length byte, SID and
            // the data.
            tx[1] = (byte)(data.Length + 5);
            tx[2] = (byte)offset;
            tx[3] = (byte)(timeout >> 8);
            tx[4] = (byte)timeout;
            tx[5] = (byte)(id >> 8);
            tx[6] = (byte)id;
            tx[7] = targetAddress;
            // Counts the SID plus the data bytes.
            tx[8] = (byte)len;
            tx[9] = serviceIdentifier;
            data.CopyTo(tx[10..]);
            SendReceive(tx, rx, 1000);
            CheckGenericResponse(rx);
            var rxLen = rx[1];
            var sid = rx[14];
            // A positive UDS reply echoes the request SID with bit 0x40 set, so 0x22 expects 0x62.
            // 0x7F marks a negative reply that carries the rejected service and an NRC.
            var expectedRxSid = (byte)(serviceIdentifier | 0x40);
            if (sid == SID_FAIL) {
                var nrcService = rx[15];
                var nrcCode = rx[16];
                throw new InvalidOperationException($"HUD rejected the request, SID: {sid}, {nrcService}, NRC: {nrcCode}");
            }
            if (sid != expectedRxSid) {
                throw new InvalidOperationException($"SID failed: {sid} != {expectedRxSid}");
            }
            Log.Information("RX data[{Count}]: {Data}", rxLen, Convert.ToHexString(rx.Slice(2, rxLen - 2)));
            // Drops the first two reply bytes: with rx[1] = 20, this returns the 18 bytes
            // rx[2..20].
            return rx.Slice(2, rxLen - 2).ToArray();
        }

        public void SpiReset() {
            byte tx = 0x14;
            Span<byte> rx = stackalloc byte[64];
            SendReceive(tx, rx, 1000);
            CheckGenericResponse(rx);
        }
        public string GetVersion() {
            byte tx = 0xFB;
            Span<byte> rx = stackalloc byte[128];
            if (SendReceive(tx, rx, 1000) == 0) {
                throw new InvalidOperationException("Unable to get Rigel version");
            }
            // Formats the first three reply bytes as a dotted version; bytes 1, 4, 2 give "1.4.2".
            return $"{rx[0]}.{rx[1]}.{rx[2]}";
        }

        public void SetWakeupState(bool state) {
            Span<byte> tx = stackalloc byte[8];
            Span<byte> rx = stackalloc byte[8];
            tx[0] = 0x10;
            // Only the command and state bytes are set in the 8-byte frame.
            tx[1] = state ? (byte)1 : (byte)0;
            SendReceive(tx, rx, 1000);
            CheckGenericResponse(rx);
        }

        /// <summary>
        /// Each attempt uses a fixed 1000 ms socket timeout. A failed attempt is logged and
        /// retried; if every attempt throws, the count stays 0, and decoding no bytes then throws.
        /// </summary>
        private int RetriedSendReceive(int retries, Span<byte> txFrame, int txCount, Span<byte> rx) {
            var rxCount = 0;
            // The post-decrement makes retries = 3 give three attempts; zero or less gives none
            // and returns 0.
            while (retries-- > 0) {
                try {
                    rxCount = skt.SendReceiveSpanMessage(txFrame, txCount, 0, rx, 0, 1000);
                    // Stops at the first exchange that does not throw, whatever byte count it
                    // returned.
                    break;
                } catch (Exception ex) {
                    Log.Error(ex, "send receive failed");
                }
            }
            return rxCount;
        }
        private int SendReceive(byte tx, Span<byte> payload, int timeout = 1000, int retries = 3) {
            if (!IsConnected) {
                throw new InvalidOperationException("Rigel is not connected");
            }
            // The connection check above runs outside the lock, so a disconnect can still occur
            // before the exchange.
            lock (_lock) {
                Span<byte> txFrame = stackalloc byte[8];
                Span<byte> rx = stackalloc byte[256];
                var txCount = GALMEZAMessageAssembler.AssembleMessage(tx, txFrame);
                var rxCount = RetriedSendReceive(retries, txFrame, txCount, rx);
                // Only the bytes actually received are unwrapped. The payload length written into
                // the caller's buffer is returned, and callers use 0 to detect no answer.
                var len = GALMEZAMessageAssembler.DisassembleMessage(rx[..rxCount], payload);
                return len;
            }
        }
    }
}
