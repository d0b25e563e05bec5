/*
 * Drives a networked device over a socket client. Each public command builds a byte frame with its
 * command byte first and passes it to SendReceive. SendReceive wraps the frame with the message
 * assembler, exchanges it under a lock with retries, and unwraps the reply. Most commands then
 * check the reply's first byte for failure. Socket events set IsConnected, which gates every
 * exchange. Each connect starts a background thread that sends an echo about every two seconds; a
 * disconnect event or Disconnect sets a flag that ends that loop.
 */
using System.Text;
using GALMEZA.Comm.Net.Enums;
using GALMEZA.Comm.Net.Sockets;
using GALMEZA.CommonModels;
using GALMEZA.Hardware.Models;
using Serilog;

namespace GALMEZA.Hardware.Devices;

public partial class RigelController : Device
{
  private const int RESPONSE_SUCCESS = 0x64;
  private const int RESPONSE_FAIL = 0x7f;
  /// <summary>
  /// SendReceiveUds compares reply byte 14 against this value to detect a rejected request.
  /// </summary>
  private const int SID_FAIL = 0x7f;
  private const int TX_FAIL = 0x00;
  private const int RX_FAIL = 0x01;
  /// <summary>
  /// Held for a whole SendReceive, so the keep-alive echo and caller commands never interleave
  /// frames on the socket.
  /// </summary>
  private readonly Lock _lock = new();
  private readonly Client skt;
  private readonly string ip;
  private readonly int port;
  /// <summary>
  /// Set on disconnect and cleared on connect; the keep-alive loop checks it before each round.
  /// </summary>
  private bool backgroundTaskTerminated;
  private Thread? keepAliveThread;
  private SemaphoreSlim? connectionSem;
  /// <summary>
  /// Maps the status byte of a failure reply to a name for exception messages; see EspErrToString.
  /// </summary>
  private readonly Dictionary<int, string> esp_err;

  /// <summary>
  ///   The device type of this device.
  /// </summary>
  public override HardwareDeviceType DeviceType => HardwareDeviceType.Rigel;

  public RigelController(string deviceIp, int devicePort = 9865)
  {
    ip = deviceIp;
    port = devicePort;

    skt = new Client(ip, port);
    // Socket events drive IsConnected and the keep-alive thread, so they are hooked here, before
    // any Connect call can raise them.
    skt.OnSocketConnect += OnSocketConnect;
    skt.OnSocketDisconnect += OnSocketDisconnect;

    backgroundTaskTerminated = false;

    esp_err = new Dictionary<int, string>
    {
      { -1, "FAIL" },
      { 0, "OK" },
      { 0x1, "NO_MEM" },
      { 0x2, "INVALID_ARG" },
      { 0x3, "INVALID_STATE" },
      { 0x4, "INVALID_SIZE" },
      { 0x5, "NOT_FOUND" },
      { 0x6, "NOT_SUPPORTED" },
      { 0x7, "TIMEOUT" },
      { 0x8, "INVALID_RESPONSE" },
      { 0x9, "INVALID_CRC" },
      { 0xA, "INVALID_VERSION" },
      { 0xB, "INVALID_MAC" },
      { 0xC, "NOT_FINISHED" },
      { 0xD, "NOT_ALLOWED" },
    };
  }

  private void OnSocketDisconnect(string? ip, int port)
  {
    Log.Verbose("disconnected from Rigel device @ {Ip}:{Port}", ip, port);
    IsConnected = false;
    // Ends the keep-alive loop at its next check; a thread that is asleep finishes its current
    // two-second pause first.
    backgroundTaskTerminated = true;
  }

  private void OnSocketConnect(string? ip, int port)
  {
    Log.Verbose("connected to Rigel device @ {Ip}:{Port}", ip, port);
    IsConnected = true;
    backgroundTaskTerminated = false;
    // A fresh semaphore and thread are made on every connect. A previous thread still sleeping
    // leaves its loop at its next check, as it is no longer keepAliveThread.
    connectionSem = new SemaphoreSlim(0, 1);
    keepAliveThread = new Thread(KeepAliveTasks)
    {
      IsBackground = true
    };
    keepAliveThread.Start();
  }

  /// <summary>
  /// Codes not in the table keep their value in hex, e.g. 0x20 gives "UNKNOWN(0x20)".
  /// </summary>
  private string EspErrToString(int err)
  {
    if (!esp_err.TryGetValue(err, out string? value))
      return $"UNKNOWN(0x{err:X})";

    return value ?? "";
  }

  /// <summary>
  /// Only a first byte equal to RESPONSE_FAIL counts as failure, and byte 1 is then the status,
  /// e.g. 7F 07 throws "TIMEOUT (7)". An empty span throws; any other first byte passes.
  /// </summary>
  private void CheckGenericResponse(ReadOnlySpan<byte> rx)
  {
    if (rx.Length == 0)
      throw new InvalidOperationException("Received empty response");

    if (rx[0] == RESPONSE_FAIL)
    {
      int status = rx[1];
      throw new InvalidOperationException($"{EspErrToString(status)} ({status})");
    }
  }

  private void KeepAliveTasks(object? obj)
  {
    // Runs until a disconnect, or until a newer connect replaces keepAliveThread with another
    // thread.
    while (!backgroundTaskTerminated && keepAliveThread == Thread.CurrentThread)
    {
      if (!IsConnected)
        connectionSem!.Wait();

      // Failures are logged rather than thrown, so one lost echo does not end the loop.
      try
      {
        SendEcho("EELoy");
      }
      catch (Exception ex)
      {
        Log.Error(ex, "Unable to keep alive to Rigel device");
      }

      Thread.Sleep(2000);
    }
  }

  public void Connect(bool blocking = false, int connectionTimeout = -1)
  {
    // Returns without touching the socket when already connected; a successful connect raises
    // OnSocketConnect, which starts the keep-alive thread.
    if (IsConnected)
      return;

    skt.Connect(blocking, connectionTimeout);
  }

  public void Disconnect()
  {
    try
    {
      IsConnected = false;
      backgroundTaskTerminated = true;
    }

    catch (Exception ex)
    {
      Log.Error(ex, "Unable to disconnect from Rigel device");
    }
    finally
    {
      skt?.Disconnect();
      Log.Debug("Rigel client socket has been closed");
    }
  }

  private void SendEcho(string value)
  {
    // Returns quietly while disconnected, so the keep-alive thread does not hit SendReceive's
    // not-connected exception.
    if (!IsConnected)
      return;

    Encoding encoding = Encoding.ASCII;
    // One command byte plus the ASCII text; for "EELoy" that is 6 bytes, so both buffers fit on
    // the stack below 128.
    int length = value.Length + 1;
    Span<byte> tx = length < 128 ? stackalloc byte[length] : new byte[length];
    Span<byte> rx = length < 128 ? stackalloc byte[length] : new byte[length];
    tx[0] = (byte)RigelCommands.Echo;
    encoding.GetBytes(value.AsSpan(), tx[1..]);
    SendReceive(tx, rx, 1000, 3);
    // The unwrapped reply must hold the echoed text from its first byte, without the command byte.
    if (!tx[1..].SequenceEqual(rx[..value.Length]))
      throw new InvalidOperationException("Echo received is not the same as transmitted");
  }

  public void SendTestModeRequest(ReadOnlySpan<byte> payload1, int tx1Len, ReadOnlySpan<byte> payload2, int tx2Len,
    ReadOnlySpan<byte> expectedRx, int rxLen, byte rxResponseIndex = 5)
  {
    // Layout: command byte, three lengths, the response index, then payload1, payload2 and
    // expectedRx. With lengths 3, 2 and 4 the frame is 14 bytes, payload2 starts at 8 and
    // expectedRx at 10. Each length is sent as a single byte.
    var payloadLength = 1 + 4 + tx1Len + tx2Len + rxLen;
    Span<byte> tx = stackalloc byte[payloadLength];
    Span<byte> rx = stackalloc byte[payloadLength];
    tx[0] = (byte)RigelCommands.SendTestModeRequest;
    tx[1] = (byte)tx1Len;
    tx[2] = (byte)tx2Len;
    tx[3] = (byte)rxLen;
    tx[4] = rxResponseIndex;
    payload1.CopyTo(tx[5..]);
    payload2.CopyTo(tx[(5 + tx1Len)..]);
    expectedRx.CopyTo(tx[(5 + tx1Len + tx2Len)..]);
    SendReceive(tx, rx, 1000, 3);
    CheckGenericResponse(rx);
  }

  public void SendPeriodicUds(ReadOnlySpan<byte> data, int id, byte targetAddress, byte serviceIdentifier,
    int period = 2000, int timeout = 500)
  {
    Span<byte> payload = stackalloc byte[7 + 2 + data.Length];
    Span<byte> response = stackalloc byte[256];
    payload[0] = (byte)RigelCommands.SendPeriodicUds;
    payload[1] = 1;
    // Id and period go big-endian in two bytes each, e.g. id 0x7E0 gives 07 E0 and period 2000
    // gives 07 D0.
    payload[2] = (byte)(id >> 8 & byte.MaxValue);
    payload[3] = (byte)(id & byte.MaxValue);
    payload[4] = targetAddress;
    payload[5] = serviceIdentifier;
    payload[6] = (byte)data.Length;
    payload[7] = (byte)(period >> 8 & byte.MaxValue);
    payload[8] = (byte)(period & byte.MaxValue);
    data.CopyTo(payload[9..]);
    SendReceive(payload, response, 1000, 3);
    CheckGenericResponse(response);
  }

  public void StopPeriodicUds()
  {
    byte func = (byte)RigelCommands.StopPeriodicUds;
    Span<byte> response = stackalloc byte[64];
    SendReceive(func, response);
    CheckGenericResponse(response);
  }

  public void SetDefaults()
  {
    byte func = (byte)RigelCommands.SetDefaults;
    Span<byte> response = stackalloc byte[64];
    SendReceive(func, response);
    CheckGenericResponse(response);
  }

  public void SendUds(ReadOnlySpan<byte> data, int id, byte targetAddress, byte serviceIdentifier, int offset = 0x08)
  {
    // Byte 1 holds data.Length+5 and byte 8 holds data.Length+1, which counts the service
    // identifier plus the data. With 2 data bytes the frame is 12 bytes, byte 1 is 7 and byte 8 is
    // 3.
    var frameSize = 10 + data.Length;
    var length = data.Length + 1;
    Span<byte> payload = stackalloc byte[frameSize];
    Span<byte> response = stackalloc byte[16];
    payload[0] = (byte)RigelCommands.SendUds;
    payload[1] = (byte)(data.Length + 5);
    payload[2] = (byte)offset;
    payload[3] = 0x00;
    payload[4] = 0x00;
    payload[5] = (byte)((id >> 8) & 0xFF);
    payload[6] = (byte)(id & 0xff);
    payload[7] = targetAddress;
    payload[8] = (byte)length;
    payload[9] = serviceIdentifier;
    data.CopyTo(payload[10..]);
    SendReceive(payload, response, 1000, 3);
    CheckGenericResponse(response);
  }

  public byte[] SendReceiveUds(ReadOnlySpan<byte> data, int id, byte targetAddress, byte serviceIdentifier,
    UdsSendReceiveOptions options, bool logSPIData)
  {
    // Same tail as SendUds, shifted by five more header bytes for the timeout, the two check
    // flags, the expected SID and the tester id, with multi-byte values big-endian.
    var frameSize = 15 + data.Length;
    var length = data.Length + 1;
    Span<byte> payload = stackalloc byte[frameSize];
    Span<byte> response = stackalloc byte[256];
    payload[0] = (byte)RigelCommands.SendReceiveUds;
    payload[1] = (byte)(data.Length + 5);
    payload[2] = (byte)options.Offset;
    payload[3] = (byte)((options.Timeout >> 8) & 0xFF);
    payload[4] = (byte)(options.Timeout & 0xff);
    payload[5] = (byte)(options.CheckSid ? 0x01 : 0x00);
    payload[6] = (byte)(options.CheckTesterId ? 0x01 : 0x00);
    payload[7] = options.Sid;
    payload[8] = (byte)((options.TesterId >> 8) & 0xFF);
    payload[9] = (byte)(options.TesterId & 0xff);
    payload[10] = (byte)((id >> 8) & 0xFF);
    payload[11] = (byte)(id & 0xff);
    payload[12] = targetAddress;
    payload[13] = (byte)length;
    payload[14] = serviceIdentifier;
    data.CopyTo(payload[15..]);
    SendReceive(payload, response, 1000, 3);
    CheckGenericResponse(response);
    // Byte 1 is a size that counts bytes 0 and 1 as well, so the data is bytes 2 to size-1; size 6
    // returns 4 bytes.
    byte size = response[1];
    // A byte 14 equal to SID_FAIL means the request was rejected; bytes 10 to 16 go into the
    // message.
    if (response[14] == SID_FAIL)
    {
      byte req1 = response[10];
      byte req2 = response[11];
      byte req3 = response[12];
      byte req4 = response[13];
      byte resp1 = response[14];
      byte resp2 = response[15];
      byte resp3 = response[16];
      throw new InvalidOperationException(
        $"The request was rejected: {req1:x2} {req2:x2} {req3:x2} {req4:x2} {resp1:x2} {resp2:x2} {resp3:x2}");
    }
    if (logSPIData) 
      Log.Verbose("SPI RX data[{Count}]: {Data}", size, Convert.ToHexString(response.Slice(2, size - 2)));

    return response.Slice(2, size - 2).ToArray();
  }

  public void SpiReset()
  {
    byte func = (byte)RigelCommands.SpiReset;
    Span<byte> response = stackalloc byte[64];
    SendReceive(func, response);
    CheckGenericResponse(response);
  }

  public string GetVersion()
  {
    byte func = (byte)RigelCommands.GetVersion;
    Span<byte> response = stackalloc byte[128];

    // Zero unwrapped bytes count as failure; otherwise the first three bytes are joined with dots,
    // e.g. 1, 4, 2 gives "1.4.2".
    if (SendReceive(func, response) == 0)
      throw new InvalidOperationException("Unable to get Rigel version");

    return $"{response[0]}.{response[1]}.{response[2]}";
  }

  public void MetReset()
  {
    byte func = (byte)RigelCommands.MetReset;
    Span<byte> response = stackalloc byte[64];
    SendReceive(func, response);
    CheckGenericResponse(response);
  }

  public void MetGetData(Span<byte> rxData)
  {
    byte func = (byte)RigelCommands.MetGetData;
    Span<byte> response = stackalloc byte[256];
    SendReceive(func, response);
    CheckGenericResponse(response);
    // The whole 256-byte reply is copied, so rxData must be at least 256 bytes long or CopyTo
    // throws.
    response.CopyTo(rxData);
  }

  public void SetWakeupState(bool state)
  {
    // Only two of the eight bytes are set; the rest are sent as zeros.
    Span<byte> tx = stackalloc byte[8];
    Span<byte> rx = stackalloc byte[8];
    tx[0] = (byte)RigelCommands.SetWakeupState;
    tx[1] = state ? (byte)1 : (byte)0;
    SendReceive(tx, rx, 1000, 3);
    CheckGenericResponse(rx);
  }

  public static double NormalizeAngle(double angle)
  {
    // C# % keeps the sign of the dividend, so -90 % 360 is -90 and the correction gives 270; 450
    // gives 90.
    var value = angle % 360;

    if (value < 0)
      value += 360;

    return value;
  }

  public void GpuShowBitmap(string filename, double rotation = 0, int address = 0, string mountPoint = "/sdcard")
  {
    // Frame: command, path length, big-endian address and angle, then the ASCII path and a zero
    // terminator; the buffer has room to spare.
    Span<byte> payload = stackalloc byte[18 + mountPoint.Length + filename.Length + 1];
    Span<byte> response = stackalloc byte[64];
    string imagePath = mountPoint + "/" + filename;
    // A full turn maps to 0x10000: rotation -90 normalizes to 270 and becomes 49152 (0xC000).
    var angleInt = (int)(NormalizeAngle(rotation) / 360 * 0x10000);
    payload[0] = (byte)RigelCommands.GpuShowBitmap;
    payload[1] = (byte)imagePath.Length;
    payload[2] = (byte)((address >> 0x18) & 0xFF);
    payload[3] = (byte)((address >> 0x10) & 0xFF);
    payload[4] = (byte)((address >> 0x08) & 0xFF);
    payload[5] = (byte)((address >> 0x00) & 0xFF);
    payload[6] = (byte)((angleInt >> 0x18) & 0xFF);
    payload[7] = (byte)((angleInt >> 0x10) & 0xFF);
    payload[8] = (byte)((angleInt >> 0x08) & 0xFF);
    payload[9] = (byte)((angleInt >> 0x00) & 0xFF);
    var length = Encoding.ASCII.GetBytes(imagePath.AsSpan(), payload[10..]);
    payload[10 + length] = 0;
    // Uses a five-second timeout where the other commands use one second.
    SendReceive(payload, response, 5000, 3);
    CheckGenericResponse(response);
  }

  /// <summary>
  /// Each attempt sends the frame and waits up to the timeout, with 0 raised to 1. An
  /// InvalidOperationException is logged and ends the loop; any other exception is logged and the
  /// next attempt is made. If no attempt succeeds, 0 is returned, so an empty span is unwrapped.
  /// </summary>
  private int RetriedSendReceive(int retries, Span<byte> txFrame, int txCount, Span<byte> rx, int timeout = 1000)
  {
    var rxCount = 0;
    if (timeout == 0)
      timeout = 1;
    
    while (retries-- > 0)
    {
      try
      {
        rxCount = skt.SendReceiveSpanMessage(txFrame, txCount, 0, rx, 0, timeout);
      }
      catch (InvalidOperationException ex)
      {
        Log.Error(ex, "socket error");
      }
      catch (Exception exception)
      {
        Log.Error(exception, "send receive failed");
        continue;
      }

      break;
    }

    return rxCount;
  }

  private int SendReceive(byte tx, Span<byte> payload, int timeout = 1000, int retries = 3)
  {
    if (!IsConnected)
      throw new InvalidOperationException("Rigel is not connected");

    // The lock covers assembling, all retries and unwrapping, so concurrent callers wait for the
    // whole exchange.
    using var locked = _lock.EnterScope();
    // A lone command byte fits the 8-byte frame buffer; replies are read into 256 bytes before
    // they are unwrapped into payload.
    Span<byte> outMessage = stackalloc byte[8];
    Span<byte> inMessage = stackalloc byte[256];
    var frameSize = GALMEZAMessageAssembler.AssembleMessage(tx, outMessage);
    var rxCount = RetriedSendReceive(retries, outMessage, frameSize, inMessage, timeout);

    // Returns the count the assembler reports for payload; only GetVersion uses it.
    return GALMEZAMessageAssembler.DisassembleMessage(inMessage[..rxCount], payload);
  }

  private int SendReceive(Span<byte> tx, Span<byte> payload, int timeout = 1000, int retries = 3)
  {
    if (!IsConnected)
      throw new InvalidOperationException("Rigel is not connected");

    using var locked = _lock.EnterScope();
    // The wrapped frame gets four bytes more than tx.
    Span<byte> outMessage = stackalloc byte[tx.Length + 4];
    Span<byte> inMessage = stackalloc byte[256];
    var frameSize = GALMEZAMessageAssembler.AssembleMessage(tx, -1, outMessage);
    var rxCount = RetriedSendReceive(retries, outMessage, frameSize, inMessage, timeout);

    return GALMEZAMessageAssembler.DisassembleMessage(inMessage[..rxCount], payload);
  }
}
