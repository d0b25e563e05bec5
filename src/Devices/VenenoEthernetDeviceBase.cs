/*
 * Drives a Veneno 32 controller over the network in two directions. A UDP client sends framed
 * command payloads and waits for the replies. A VenenoServer listens on the PC port for messages
 * the controller pushes and re-raises them as this class's events. Connect opens the client and
 * starts the server; the client's connect callback then sends the PC address and port to the
 * controller, marks the device connected and starts a keep-alive echo thread. Every command goes
 * through SendReceive, which refuses to run while IsConnected is false and serializes traffic on
 * one lock.
 */
using GALMEZA.CommonModels.Enums;
using GALMEZA.CommonModels.Interfaces;
using GALMEZA.Hardware.Interfaces;
using GALMEZA.Hardware.Models;
using GALMEZA.Utilities;
using GALMEZA.Comm.Net.Sockets;
using Serilog;
using System.Runtime.Versioning;
using GALMEZA.Comm.Net.Enums;

namespace GALMEZA.Hardware.Devices;

public abstract class VenenoEthernetDeviceBase : Device, IStateMachineDevice
{
    public const uint SmRamDefaultValue = 0xFFFFFFFF;
    /// <summary>
    /// Static, so SendReceive calls from every device instance, not just this one, wait on the same
    /// lock and never interleave their request and reply.
    /// </summary>
    private static readonly object _lock = new();
    private readonly Client _sktClient;
    private readonly VenenoServer _server;
    /// <summary>
    /// Holds the current keep-alive thread. KeepAliveTasks compares itself against this field, so
    /// an older loop stops once a newer thread is assigned here.
    /// </summary>
    private Thread _keepAliveThread;

    public abstract string DeviceBaseName { get; }
    /// <summary>
    /// Maximum count of 32-bit values that one array read or write sends. Longer requests are cut
    /// down to this count.
    /// </summary>
    public abstract int MemoryArrayLength { get; }
    /// <summary>
    /// Count of 32-bit memory slots. Addresses are clamped to 0 through MemoryLength - 1, and an
    /// array transfer must end within it.
    /// </summary>
    public abstract int MemoryLength { get; }

    #region Events

    public delegate void _v32Connected(string ip, int port);

    public delegate void _v32Disconnected(string ip, int port);

    /// <summary>
    /// Raised from V32OnConnected only after the controller accepted the PC address, not as soon as
    /// the socket connects.
    /// </summary>
    public event _v32Connected OnV32Connected;
    public event _v32Disconnected OnV32Disconnected;

    public event HardwareDeviceEvent OnNotificationEv; // Some Notification from the system.
    public event HardwareDeviceEvent OnErrorEv; // Packet that describe different errors.
    public event HardwareDeviceEvent OnInputChangeEv; // Packet that describe input change
    public event HardwareDeviceEvent OnSmSignalEv;

    #endregion

    #region Constructors

    /// <param name="pcIP">Host IP. if null or empty it will use local ip </param>
    /// <param name="pcPort">Host port</param>
    /// <param name="v32IP">V32 IP.</param>
    /// <param name="v32Port">V32 Port.</param>
    [SupportedOSPlatform("windows")]
    public VenenoEthernetDeviceBase(string v32IP, string pcIP, int v32Port, int pcPort)
    {
        IP = v32IP;
        PC_IP = pcIP;
        Port = v32Port;
        PCPort = pcPort;
        // An empty host IP is replaced by the local address, because ClientSetParameters later
        // parses this value and sends it to the controller.
        if (string.IsNullOrEmpty(pcIP)) PC_IP = NetworkUtilities.GetLocalIPAddress();
        _sktClient = new Client(IP, Port, NetProtocols.NP_UDP);
        _server = new VenenoServer(PCPort, true);
        InitializeControllerProperties();
    }

    public VenenoEthernetDeviceBase()
    {
        _sktClient = new Client();
        _server = new VenenoServer();
        InitializeControllerProperties();
    }

    #endregion

    #region Constructor and Initializers

    /// <summary>
    /// Called by both constructors. It subscribes to the client's connect and disconnect callbacks
    /// and forwards each server message kind to the matching public event, passing the received
    /// bytes unchanged.
    /// </summary>
    private void InitializeControllerProperties()
    {
        Name = DeviceBaseName;
        NumDevices = 0;
        IsConnected = false;

        _sktClient.OnSocketConnect += V32OnConnected;
        _sktClient.OnSocketDisconnect += V32OnDisconnect;

        _server.EventV32StateMachine += V32EventSM;
        _server.EventV32Notification += V32EventNotification;
        _server.EventV32Error += V32EventError;
        _server.EventV32ICN += V32EventInputChange;
    }

    private void V32EventSM(byte[] data)
    {
        OnSmSignalEv?.Invoke(data);
    }

    private void V32EventNotification(byte[] data)
    {
        OnNotificationEv?.Invoke(data);
    }

    private void V32EventError(byte[] data)
    {
        OnErrorEv?.Invoke(data);
    }

    private void V32EventInputChange(byte[] data)
    {
        OnInputChangeEv?.Invoke(data);
    }

    #endregion

    #region Parameters and Properties

    public string IP { get; private set; }
    public string PC_IP { get; private set; }
    public int Port { get; private set; }
    public int PCPort { get; private set; }
    /// <summary>
    /// Set false on connect and true on disconnect. The keep-alive loop exits once it is true.
    /// </summary>
    public bool BackgroundTaskTerminated { get; set; }

    #region Set Parameters

    /// <summary>
    /// IP and Port are stored at once, but the socket is reconfigured only while not connected.
    /// During a connection the running socket keeps its old settings.
    /// </summary>
    public void SetClientProperties(string ip, int port)
    {
        IP = ip;
        Port = port;
        if (_sktClient == null) throw new InvalidOperationException("Initialize Veneno Controller before setting client properties.");
        if (!IsConnected) _sktClient.SetClientProperties(IP, Port, NetProtocols.NP_UDP);
    }

    /// <summary>
    /// Follows the same pattern as SetClientProperties: the properties change immediately, the
    /// server is reconfigured only while disconnected, and an empty IP falls back to the local
    /// address.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public void SetServerProperties(int pcPort, string pcIP = null)
    {
        PCPort = pcPort;
        PC_IP = pcIP;
        if (string.IsNullOrEmpty(pcIP)) PC_IP = NetworkUtilities.GetLocalIPAddress();
        if (_server == null) throw new InvalidOperationException("Initialize Veneno Controller before setting server properties.");
        if (!IsConnected) _server.SetServerProperties(PCPort, true);
    }

    /// <summary>
    /// Starts the listener on its own thread and polls Listening every 100 ms. After 40 tries
    /// (about 4 seconds) it logs and throws.
    /// </summary>
    private void StartServer()
    {
        _server.Start();
        var retries = 40;
        while (!_server.Listening)
        {
            if (retries <= 0)
            {
                Log.Error("Veneno 32 Server could not start @ {PC_IP}:{Port}.", PC_IP, Port);
                throw new InvalidOperationException($"Veneno 32 Server could not start @ {PC_IP}:{Port}.");
            }

            Thread.Sleep(100);
            retries--;
        }

        Log.Information("Veneno 32 Server connected.");
    }

    #endregion

    #endregion

    #region Base members

    #region Handle Connect and Disconnect

    /// <summary>
    /// Returns early when both directions are already up. Otherwise it connects the client, whose
    /// connect event runs V32OnConnected, and then starts the server; a server that fails to start
    /// throws from here.
    /// </summary>
    public virtual void Connect(bool blocking = false, int connectionTimeout = -1)
    {
        if (IsConnected && _server.Listening) return;

        _sktClient.Connect(blocking, connectionTimeout);

        StartServer();

        BackgroundTaskTerminated = false;
    }

    /// <summary>
    /// While still connected, sends the stop and shutdown commands. The finally block then always
    /// closes the socket and stops the server, even when those commands failed. Errors are logged,
    /// not rethrown.
    /// </summary>
    public virtual void Disconnect()
    {
        try
        {
            ClientStop();
            VenenoShutdown();
            BackgroundTaskTerminated = true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Cannot disconnect from v32");
        }
        finally
        {
            _sktClient?.Disconnect();
            Log.Debug("V32 client socket has been closed");
            _server?.Stop();
            Log.Debug("V32 server has been closed");
        }
    }

    protected virtual void V32OnConnected(string ip, int port)
    {
        Log.Information("Veneno 32 Client connected @ {Ip}:{Port}.", ip, port);

        // Threads
        BackgroundTaskTerminated = false;
        // Set true before the handshake because SendReceive throws while IsConnected is false. The
        // handshake result then overwrites it.
        IsConnected = true;

        // Server Check
        IsConnected = ClientSetParameters();
        
        // When the controller does not accept the PC address, the device stays disconnected, no
        // keep-alive thread starts and OnV32Connected is not raised.
        if (!IsConnected)
        {
            Log.Error("Veneno 32 Server NOT connected @ {PC_IP}:{Port}.", PC_IP, Port);
            return;
        }

        Name = DeviceBaseName;
        // Background thread, so it does not keep the process alive; it exits when
        // BackgroundTaskTerminated becomes true or a newer keep-alive thread replaces it.
        _keepAliveThread = new Thread(KeepAliveTasks)
        {
            IsBackground = true
        };
        _keepAliveThread.Start();
            
        OnV32Connected?.Invoke(ip,port);
    }

    /// <summary>
    /// Resets the connection state. This ends the keep-alive loop, and SendReceive refuses commands
    /// from then on.
    /// </summary>
    protected virtual void V32OnDisconnect(string ip, int port)
    {
        Log.Information("Veneno 32 Client has been disconnected from: {IP}:{Port}.", ip, port);
        Name = DeviceBaseName;
        NumDevices = 0;
        BackgroundTaskTerminated = true;
        IsConnected = false;

        OnV32Disconnected?.Invoke(ip, port);
    }

    /// <summary>
    /// While connected, sends a one-character echo every 2.5 s; while not connected, polls every 50
    /// ms. Echo failures are only logged, so the loop keeps running until it is terminated or
    /// replaced.
    /// </summary>
    private void KeepAliveTasks()
    {
        var mssg = "a";
        while (!BackgroundTaskTerminated && _keepAliveThread == Thread.CurrentThread)
        {
            if (!IsConnected)
            {
                Thread.Sleep(50);
                continue;
            }

            try
            {
                Echo(mssg);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[KeepAliveTasks] error {Message}", ex.Message);
            }
            Thread.Sleep(2500);
        }
    }

    /// <summary>
    /// Tells the controller where the PC server listens. The 7-byte payload is the command, 4 IP
    /// bytes, the port high byte and the port low byte; port 5000 (0x1388), for example, gives 0x13
    /// then 0x88. Any parse or send failure returns false instead of throwing.
    /// </summary>
    private bool ClientSetParameters()
    {
        var tx = new byte[32];
        var count = 0;

        var pcIp = PC_IP;
        try
        {
            var ipBytes = System.Net.IPAddress.Parse(pcIp).GetAddressBytes();

            // Payload type:
            tx[count++] = (byte)V32Commands.ClientSetParameter;
            Array.Copy(ipBytes, 0, tx, 1, 4);
            count += 4;
            tx[count++] = (byte) (PCPort >> 8);
            tx[count++] = (byte) PCPort;

            _ = SendReceive(tx, count, out _, 500);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "ClientSetParameters ex: {Message}", ex.Message);
            return false;
        }

        return true;
    }
        
    /// <summary>
    /// Does nothing when disconnected and only logs failures, so Disconnect can go on to close the
    /// sockets.
    /// </summary>
    public void ClientStop()
    {
        if (!IsConnected) return;
        try
        {
            var tx = new byte[8];
            var count = 0;
            tx[count++] = (byte)V32Commands.ClientStop;
            _ = SendReceive(tx, count, out _, 500);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "ClientStop() error: {Message}", ex.Message);
        }
    }

    /// <summary>
    /// Works like ClientStop but sends the shutdown command. Its log text treats a failure here as
    /// expected, because v32 closes the socket.
    /// </summary>
    private void VenenoShutdown()
    {
        if (!IsConnected) return;
        try
        {
            var tx = new byte[8];
            var count = 0;
            tx[count++] = (byte)V32Commands.Shutdown;
            _ = SendReceive(tx, count, out _, 500);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "VenenoShutdown() error: This is OK, v32 just closed the socket. ");
        }
    }

    /// <summary>
    /// Sends the echo code followed by the string's bytes in the system default encoding, and
    /// decodes the reply the same way. A mismatch throws, which KeepAliveTasks catches and logs.
    /// </summary>
    public void Echo(string echo)
    {
        var tx = new byte[echo.Length + 1];
        var count = 0;
        tx[count++] = (byte)V32Commands.Echo;
        var ascii = System.Text.Encoding.Default.GetBytes(echo);
        Array.Copy(ascii, 0, tx, count, ascii.Length);
        count += ascii.Length;

        var rxCount = SendReceive(tx, count, out var rxMssg, 500);
        Array.Resize(ref rxMssg, rxCount - 1); // Removing echo code
        var responseEcho = System.Text.Encoding.Default.GetString(rxMssg);

        // Verify data matches
        if (!string.Equals(echo, responseEcho)) 
            throw new InvalidOperationException("Echo received is not the same as transmitted");
    }

    #endregion

    #region State Machine Methods

    /// <summary>
    /// Sends the start command as a one-byte payload. Any failure is logged and rethrown, wrapped
    /// with the method tag.
    /// </summary>
    public void SMInitialize()
    {
        try
        {
            var tx = new byte[8];
            var count = 0;
            tx[count++] = (byte)V32Commands.SMstart;
            _ = SendReceive(tx, count, out _, 500);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[SMinitialize] ex: {Message}", ex.Message);
            throw new Exception("[SMinitialize] ex: " + ex.Message, ex);
        }
            
    }

    /// <summary>
    /// Sends the signal big-endian followed by the nest byte; 0x01020304 with nest 2, for example,
    /// goes out as 01 02 03 04 02 after the command. Returns true only when the first reply byte is
    /// 0x01. Failures, including a short reply, are retried 5 times (6 attempts) before being
    /// logged and thrown.
    /// </summary>
    public bool SMSignalSend(uint signal, byte nest = 0)
    {
        var reps = 5;
        while (true)
        {
            try
            {
                var tx = new byte[8];
                var count = 0;
                tx[count++] = (byte)V32Commands.SMsignalSet;
                tx[count++] = (byte)(signal >> 24);
                tx[count++] = (byte)(signal >> 16);
                tx[count++] = (byte)(signal >> 8);
                tx[count++] = (byte)(signal);
                tx[count++] = nest;
                var rxCount = SendReceive(tx, count, out var rxMssg, 500);
                if (rxCount < 1)
                    throw new InvalidOperationException("Rx count is less than expected size (1)");

                return rxMssg[0] == 0x01;
            }
            catch (Exception ex)
            {
                if (reps-- > 0) continue;
                Log.Error(ex, "[SMsignalSend] ex: {Message}", ex.Message);
                throw new InvalidOperationException("[SMsignalSend] ex: " + ex.Message, ex);
            }
        }
    }

    #endregion

    #region Memory Map Methods

    public const ushort VENENO_MAX_BYTEARRAY_SIZE = 16;
        
    public uint ReadMemory(int address) => MemoryReadByte(address);
    /// <summary>
    /// Clamps the address into range rather than rejecting it; with MemoryLength 64, for example,
    /// address 70 reads slot 63. The address goes out as one byte. The first four reply bytes are
    /// read little-endian, so 78 56 34 12 gives 0x12345678.
    /// </summary>
    public uint MemoryReadByte(int address)
    {
        try
        {
            if (address < 0) address = 0;
            if (address > MemoryLength - 1) address = MemoryLength - 1;

            var tx = new byte[8];
            var count = 0;
            tx[count++] = (byte)V32Commands.RamMemoryReadByte;
            tx[count++] = (byte) address;
            var rxCount = SendReceive(tx, count, out var rxMssg, 500);
            if (rxCount < 4)
                throw new InvalidOperationException("Response format is not correct.");
            var value = (uint) rxMssg[0] |
                        (uint) rxMssg[1] << 8 |
                        (uint) rxMssg[2] << 16 |
                        (uint) rxMssg[3] << 24;
            return value;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[MemoryReadByte] ex: {Message}", ex.Message);
            throw new Exception("[MemoryReadByte] ex: " + ex.Message, ex);
        }
    }

    public void WriteMemory(int address, uint value) => MemoryWriteByte(address, value);
    /// <summary>
    /// Clamps the address like MemoryReadByte, then sends the value little-endian after it;
    /// 0x12345678 goes out as 78 56 34 12.
    /// </summary>
    public void MemoryWriteByte(int address, uint value)
    {
        try
        {
            if (address < 0) address = 0;
            if (address > MemoryLength - 1) address = MemoryLength - 1;

            var tx = new byte[8];
            var count = 0;
            tx[count++] = (byte)V32Commands.RamMemoryWriteByte;
            tx[count++] = (byte) address;
            tx[count++] = (byte) value;
            tx[count++] = (byte) (value >> 8);
            tx[count++] = (byte) (value >> 16);
            tx[count++] = (byte) (value >> 24);
            _ = SendReceive(tx, count, out _, 500);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[MemoryWriteByte] ex: {Message}", ex.Message);
            throw new Exception("[MemoryWriteByte] ex: " + ex.Message, ex);
        }
    }
        
    public IEnumerable<uint> ReadMemory(int address, int length) => MemoryReadArrayByte(address, length);
    /// <summary>
    /// Clamps the address and cuts length to MemoryArrayLength. It then rejects a negative length
    /// or a range past the end; with MemoryLength 64, address 60 and length 10 throws. The reply
    /// must hold at least 4 bytes per value and a multiple of 4. Every 4-byte group becomes one
    /// little-endian value, so a longer reply returns more values than were requested.
    /// </summary>
    private uint[] MemoryReadArrayByte(int address, int length)
    {
        try
        {
            if (address < 0) address = 0;
            if (address > MemoryLength - 1) address = MemoryLength - 1;

            if (length > MemoryArrayLength)
                length = MemoryArrayLength;
            if (length < 0 || length + address > MemoryLength)
                throw new InvalidOperationException(
                    $"Unable to read {length} bytes from direction: {address}. Memory length: {MemoryLength}");

            var tx = new byte[8 + length * 4];
            var count = 0;
            tx[count++] = (byte)V32Commands.RamMemoryReadArray;
            tx[count++] = (byte) address; // address
            tx[count++] = (byte) length;
            var rxCount = SendReceive(tx, count, out var rxMssg, 500);

            if (rxCount < 4 * length)
                throw new InvalidOperationException($"Payload received '{rxCount}' is less than expected '{4*length}'.");
            if (rxCount % 4 != 0)
                throw new InvalidOperationException($"Payload received '{rxCount}' is not a multiple of 4, hence value cannot be read.");

            count = 0;
            var values = new List<uint>();
            for (var i = 0; i < rxCount/4; i++)
            {
                var value = 0u;
                value |= rxMssg[count++];
                value |= ((uint) rxMssg[count++] << 8);
                value |= ((uint) rxMssg[count++] << 16);
                value |= ((uint) rxMssg[count++] << 24);
                values.Add(value);
            }

            return values.ToArray();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[MemoryReadArrayByte] ex: {Message}", ex.Message);
            throw new Exception("[MemoryReadArrayByte] ex: " + ex.Message, ex);
        }
    }

    public void WriteMemory(int address, IEnumerable<uint> values) 
        => MemoryWriteArrayByte(address, values.ToArray());
    /// <summary>
    /// The argument checks run before the try, so they throw directly instead of being logged and
    /// wrapped. Values beyond MemoryArrayLength are dropped without error; the rest go out
    /// little-endian after the command, address and count bytes.
    /// </summary>
    private void MemoryWriteArrayByte(int address, uint[] values)
    {
        if (values is null) throw new ArgumentNullException(nameof(values));
        if (values.Length == 0) throw new ArgumentException("Data is empty.", nameof(values));
        
        if (address < 0) address = 0;
        if (address > MemoryLength - 1) address = MemoryLength - 1;
        var length = values.Length;

        if (length > MemoryArrayLength)
            length = MemoryArrayLength;
        if (length < 0 || length + address > MemoryLength)
            throw new ArgumentException(
                $"Unable to write {length} bytes from direction: {address}. Memory length: {MemoryLength}");
        
        try
        {
            var tx = new byte[8 + 4 * length];
            var count = 0;
            tx[count++] = (byte)V32Commands.RamMemoryWriteArray;
            tx[count++] = (byte) address; // address
            tx[count++] = (byte) length;
            for (var i = 0; i < length; i++)
            {
                tx[count++] = (byte) values[i];
                tx[count++] = (byte) (values[i] >> 8);
                tx[count++] = (byte) (values[i] >> 16);
                tx[count++] = (byte) (values[i] >> 24);
            }

            _ = SendReceive(tx, count, out _, 500);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[MemoryWriteArrayByte] ex: {Message}", ex.Message);
            throw new Exception("[MemoryWriteArrayByte] ex: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Sends the clear command as a one-byte payload. Failures are logged and rethrown, wrapped
    /// with the method tag.
    /// </summary>
    public void MemoryClear()
    {
        try
        {
            var tx = new byte[8];
            var count = 0;
            tx[count++] = (byte)V32Commands.RamMemoryClear;
            _ = SendReceive(tx, count, out _, 500);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[MemoryClear] ex: {Message}", ex.Message);
            throw new Exception("[MemoryClear] ex: " + ex.Message, ex);
        }
    }

    #endregion
        
    #region V32 Specific Methods

    /// <summary>
    /// Sends the bootloader command as a one-byte payload. Failures are logged and rethrown,
    /// wrapped.
    /// </summary>
    public void InvokeBootloader()
    {
        try
        {
            var tx = new byte[8];
            var count = 0;
            tx[count++] = (byte)V32Commands.InvokeBootloader;
            _ = SendReceive(tx, count, out _, 500);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[InvokeBootloader] ex: {Message}", ex.Message);
            throw new Exception("[InvokeBootloader] ex: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Sends the set-input-event command followed by 1 for enabled or 0 for disabled.
    /// </summary>
    public void SetInputEvents(bool enabled)
    {
        try
        {
            var tx = new byte[8];
            var count = 0;
            tx[count++] = (byte)V32Commands.SetInputEvent;
            tx[count++] = (byte) (enabled ? 1 : 0);
            _ = SendReceive(tx, count, out _, 500);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[SetInputEvents] ex: {Message}", ex.Message);
            throw new Exception("[SetInputEvents] ex: " + ex.Message, ex);
        }
    }
    #endregion

    #endregion

    #region Communication

    /// <summary>
    /// Frames the payload once with V32MessageAssembler, which may change txCount. Under the shared
    /// lock it then sends the frame and unframes the reply, retrying any failure 3 times (4
    /// attempts) before throwing. Returns the length of the unframed reply.
    /// </summary>
    protected int SendReceive(byte[] payload, int txCount, out byte[] rxMssg, int timeout = 500)
    {
        if (!IsConnected)
        {
            Log.Error("V32 is not connected");
            throw new InvalidOperationException("V32 is not connected.");
        }
        
        lock (_lock)
        {
            var retriesLeft = 3;
            var rxCount = 0;
            byte[] rx;

            var tx = V32MessageAssembler.AssembleMessage(payload, ref txCount);
            while (true)
            {
                try
                {
                    rx = _sktClient.SendByteArrayMessage(tx, txCount, out rxCount, timeout);
                    rxMssg = V32MessageAssembler.DisassembleMessage(rx, ref rxCount);
                    break;
                }
                catch (Exception ex)
                {
                    if (retriesLeft-- > 0) continue;
                    throw new Exception("Retries expired for v32: " + ex.Message, ex);
                }
            }
            
            return rxCount;
        }
    }
    #endregion
}
