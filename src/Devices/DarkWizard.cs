using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using System.Text;
using GALMEZA.CommonModels;
using GALMEZA.Comm.Usb.Hid;
using GALMEZA.Hardware.Enums;

namespace GALMEZA.Hardware.Devices;

/// <summary>
/// HID wrapper for the network test adapter; every command is a request frame whose first byte is
/// the command code, and most replies echo that code in their first byte.
/// </summary>
[SupportedOSPlatform("windows")]
public class DarkWizard : UsbDeviceBase
{
    #region Construction
    internal DarkWizard(HidDevice hidDevice) : base(hidDevice)
    {
        ProductId = 67;
        BoardType = UsbBoardType.DarkWizard;
    }

    public DarkWizard()
    {
        ProductId = 67;
        BoardType = UsbBoardType.DarkWizard;
    }
    #endregion

    #region Public Properties
    /// <summary>
    /// Full Device Path from Enumeration
    /// </summary>
    public string DevicePath => hidDev?.DevicePath;

    public override HardwareDeviceType DeviceType => HardwareDeviceType.DarkWizard;
    #endregion

    #region Factories
    public static IEnumerable<DarkWizard> Enumerate()
    {
        // Each enumerated HID handle is wrapped in its own instance; nothing is opened here, and
        // the sequence is lazy, so enumeration runs again on each pass.
        return HidDevices.Enumerate(VendorId, 67).Select(x => new DarkWizard(x));
    }

    #endregion

    #region Functions
    /// <summary>
    /// CMD_GET_INFO. Gets DarkWizard version number
    /// </summary>
    /// <returns> Version as string.</returns>
    public string ReadVersion()
    {
        var versionString = string.Empty;
        var data = new byte[8];
        var dataLength = 0;
        data[dataLength++] = DW.CMD_GET_INFO;

        // A zero count from SendReceive is treated as a transport failure and thrown, so an empty
        // string is returned only when the reply has two bytes or fewer.
        if (SendReceive(data, dataLength, out var rcvData, 500) == 0)
            throw new InvalidOperationException("No bytes read from DW.");

        // message should follow version code
        // 1st: DW software version
        // 2nd: Stack APP version
        // 3rd > : Message if any
        if (rcvData.Length > 2)
        {
            // The first two reply bytes are the adapter and stack versions, e.g. bytes 2 and 5
            // give "v2.5 " before any trailing ASCII message.
            versionString = $"v{rcvData[0]}.{rcvData[1]} ";
            versionString += Encoding.ASCII.GetString(rcvData, 2, rcvData.Length - 2);
        }

        return versionString;
    }

    /// <summary>
    /// Set DarkWizard to server mode.
    /// </summary>
    /// <param name="serverConfig"> Server configuration to be set</param>
    /// <param name="timeout"> Timeout in ms to await answer</param>
    /// <returns> True if set success, false if not. </returns>
    /// <exception cref="InvalidOperationException"></exception>
    public bool SetServerConfiguration(DW_ServerConfig serverConfig, int timeout = 500)
    {
        var data = new byte[64];
        var dataLength = 0;

        data[dataLength++] = DW.CMD_SET_SERVER_CONFIG;
        data[dataLength++] = (byte)serverConfig.NET_ID;

        // An IPv4 address yields 4 bytes, so the frame is code, net id, 4 address bytes, 2 port
        // bytes, 2 flag bytes and 4 timeout bytes: 14 bytes.
        var ipBytes = serverConfig.IP.GetAddressBytes();
        Array.ConstrainedCopy(ipBytes, 0, data, dataLength, ipBytes.Length);
        dataLength += ipBytes.Length;

        // Port goes big-endian, high byte first; 45320 is sent as 0xB1, 0x08.
        data[dataLength++] = (byte)(serverConfig.Port >> 8);
        data[dataLength++] = (byte)serverConfig.Port;

        data[dataLength++] = Convert.ToByte(serverConfig.UseTCP);
        data[dataLength++] = Convert.ToByte(serverConfig.KeepAlive);

        // Timeout goes big-endian over four bytes; 2000 is sent as 00 00 07 D0.
        data[dataLength++] = (byte)(serverConfig.Timeout >> 24);
        data[dataLength++] = (byte)(serverConfig.Timeout >> 16);
        data[dataLength++] = (byte)(serverConfig.Timeout >> 8);
        data[dataLength++] = (byte)serverConfig.Timeout;

        if (SendReceive(data, dataLength, out var rcvData, timeout) == 0)
            throw new InvalidOperationException("No bytes read from DW.");

        if (rcvData is { Length: > 0 })
        {
            // Only the echoed command code is checked; any further reply bytes are ignored.
            if (rcvData[0] != data[0])
                throw new InvalidOperationException($"CMD {nameof(DW.CMD_SET_SERVER_CONFIG)} echo failed. " +
                                                    $"rcvd: 0x{rcvData[0]:X2} exp: 0x{data[0]:X2}");
            return true;
        }

        return false;
    }

    /// <summary>
    /// Sets stack network configuration
    /// </summary>
    /// <param name="netConfig"> Network config to be set, includes IP, mask, gateway, etc</param>
    /// <param name="netIdx"> Network interface index</param>
    /// <param name="timeout"> Timeout in ms to await DW response</param>
    /// <returns> True if set succeed, false if not</returns>
    /// <exception cref="InvalidOperationException"></exception>
    public bool SetNetworkConfiguration(DW_NetworkConfig netConfig, NET_INTERFACE netIdx,
        int timeout = 1000)
    {
        var data = new byte[64];
        var dataLength = 0;
        // Five IPv4 addresses at 4 bytes each plus three header bytes and two VLAN bytes make a
        // 25-byte frame, well inside the 64-byte buffer.
        var ipBytes = netConfig.IP.GetAddressBytes();
        var maskBytes = netConfig.Mask.GetAddressBytes();
        var gateBytes = netConfig.Gateway.GetAddressBytes();
        var dns1Bytes = netConfig.DNS1.GetAddressBytes();
        var dns2Bytes = netConfig.DNS2.GetAddressBytes();

        data[dataLength++] = DW.CMD_SET_NET_CONFIG;
        data[dataLength++] = (byte)netConfig.Flags;
        data[dataLength++] = (byte)netIdx;

        Array.ConstrainedCopy(ipBytes, 0, data, dataLength, ipBytes.Length);
        dataLength += ipBytes.Length;
        Array.ConstrainedCopy(maskBytes, 0, data, dataLength, maskBytes.Length);
        dataLength += maskBytes.Length;
        Array.ConstrainedCopy(gateBytes, 0, data, dataLength, gateBytes.Length);
        dataLength += gateBytes.Length;
        Array.ConstrainedCopy(dns1Bytes, 0, data, dataLength, dns1Bytes.Length);
        dataLength += dns1Bytes.Length;
        Array.ConstrainedCopy(dns2Bytes, 0, data, dataLength, dns2Bytes.Length);
        dataLength += dns2Bytes.Length;
        // Only the low 16 bits of VLANtag are sent, high byte first; higher bits are dropped.
        data[dataLength++] = (byte)(netConfig.VLANtag >> 8);
        data[dataLength++] = (byte)(netConfig.VLANtag);

        if (SendReceive(data, dataLength, out var rcvData, timeout) == 0)
            throw new InvalidOperationException("SetNetworkConfiguration write/read error.");

        if (rcvData is { Length: > 0 })
        {
            if (rcvData[0] != data[0])
                throw new InvalidOperationException($"CMD {nameof(DW.CMD_SET_NET_CONFIG)} echo failed. " +
                                                    $"rcvd: 0x{rcvData[0]:X2} exp: 0x{data[0]:X2}");

            // The second reply byte is a status where 100 means accepted; any other value is
            // printed and reported as false.
            if (rcvData[1] == 100) return true;

            Console.WriteLine($"Error set net config, rcvd: 0x{rcvData[1]:X2}");
        }

        return false;
    }

    /// <summary>
    /// Gets stack network configuration
    /// </summary>
    /// <param name="netCount"> Number of supported network interfaces</param>
    /// <param name="timeout"></param>
    /// <returns> List of network configurations.</returns>
    public List<DW_NetworkConfig> GetNetworkConfiguration(int netCount, int timeout = 1000)
    {
        var netCfgList = new List<DW_NetworkConfig>();
        // The list is filled with defaults first so each entry can be updated by index while
        // parsing.
        for (var i = 0; i < netCount; i++) netCfgList.Add(new DW_NetworkConfig());

        var data = new byte[64];
        var dataLength = 0;

        data[dataLength++] = DW.CMD_GET_NET_CONFIG;

        if (SendReceive(data, dataLength, out var rcvData, timeout) == 0)
            throw new InvalidOperationException("GetNetworkConfiguration write/read error.");

        if (rcvData is { Length: > 0 })
        {
            if (rcvData[0] != data[0])
                throw new InvalidOperationException($"CMD {nameof(DW.CMD_GET_NET_CONFIG)} echo failed. " +
                                                    $"rcvd: 0x{rcvData[0]:X2} exp: 0x{data[0]:X2}");

            // Each interface takes 24 reply bytes after the echo: two flag bytes, two VLAN bytes,
            // then IP, mask, gateway, DNS1 and DNS2 at 4 bytes each.
            var rcvDataIdx = 1;

            for (dataLength = 0; dataLength < netCount; dataLength++)
            {
                // Both flag bytes are OR-ed into one value, so the set of flags is kept but not
                // which byte a flag came from.
                netCfgList[dataLength].Flags = (CONFIG_FLAGS)rcvData[rcvDataIdx++];

                netCfgList[dataLength].Flags |= (CONFIG_FLAGS)rcvData[rcvDataIdx++];

                // The received VLAN tag is big-endian, the same order used when sending it.
                netCfgList[dataLength].VLANtag = (uint)rcvData[rcvDataIdx++] << 8;
                netCfgList[dataLength].VLANtag |= rcvData[rcvDataIdx++];

                // One 4-byte buffer is reused for every address; IPAddress is built from it before
                // the next copy overwrites it.
                var ipBytes = new byte[4];
                Array.ConstrainedCopy(rcvData, rcvDataIdx, ipBytes, 0, ipBytes.Length);
                rcvDataIdx += ipBytes.Length;
                netCfgList[dataLength].IP = new IPAddress(ipBytes);

                Array.ConstrainedCopy(rcvData, rcvDataIdx, ipBytes, 0, ipBytes.Length);
                rcvDataIdx += ipBytes.Length;
                netCfgList[dataLength].Mask = new IPAddress(ipBytes);

                Array.ConstrainedCopy(rcvData, rcvDataIdx, ipBytes, 0, ipBytes.Length);
                rcvDataIdx += ipBytes.Length;
                netCfgList[dataLength].Gateway = new IPAddress(ipBytes);

                Array.ConstrainedCopy(rcvData, rcvDataIdx, ipBytes, 0, ipBytes.Length);
                rcvDataIdx += ipBytes.Length;
                netCfgList[dataLength].DNS1 = new IPAddress(ipBytes);

                Array.ConstrainedCopy(rcvData, rcvDataIdx, ipBytes, 0, ipBytes.Length);
                rcvDataIdx += ipBytes.Length;
                netCfgList[dataLength].DNS2 = new IPAddress(ipBytes);
            }

            return netCfgList;
        }
        else
            return null;
    }

    /// <summary>
    /// Send and receive. Data will be sent and a response will be received.
    /// </summary>
    /// <param name="outFrame"> data to be sent</param>
    /// <param name="timeout">
    /// Timeout given in ms. This is the maximum time allowed
    /// to complete the send and receive operation.
    /// </param>
    /// <returns>
    /// Response received through Ethernet.
    /// </returns>
    public DW_ServerFrame SendReceiveOverEth(DW_ServerFrame outFrame, int timeout)
    {
        var result = new DW_ServerFrame();

        var data = new byte[64];
        var dataLength = 0;

        data[dataLength++] = DW.CMD_SEND_RECEIVE;
        // The second byte is the expected reply length, taken from the size of RxData, and the
        // third is the payload length; both are cut to a byte, so lengths above 255 wrap.
        data[dataLength++] = (byte)outFrame.RxData.Length;
        data[dataLength++] = (byte)outFrame.TxData.Length;

        // The payload follows the three header bytes, so a TxData longer than 61 bytes does not
        // fit the 64-byte frame.
        Array.ConstrainedCopy(outFrame.TxData, 0, data, dataLength, outFrame.TxData.Length);
        dataLength += outFrame.TxData.Length;

        try
        {
            if (SendReceive(data, dataLength, out var rcvData, timeout) == 0)
                throw new InvalidOperationException("DW SendReceiveOverEth write/read operation failed.");
            if (rcvData.Length > 0)
            {
                if (rcvData[0] != data[0])
                    throw new InvalidOperationException("DW command was not accepted.");

                // Wait/Check answer form the tcp server
                var deadline = Environment.TickCount64 + timeout;
                // Polls operation status 5 ms apart until it finishes or the timeout runs out, then
                // reads board status whether or not the operation finished.
                while (!OperationFinished(timeout) && Environment.TickCount64 < deadline)
                    Thread.Sleep(5);

                // The board status read also decides the outcome when polling ran out; the payload
                // is fetched only when both error fields report no error.
                var boardStatus = GetBoardStatus(500);

                if (boardStatus.DW_Error == STATUS_ERROR.NONE &&
                    boardStatus.DW_StackError == STACK_ERROR.ERROR_NONE)
                {
                    result.RxData = GetServerPayload(5000);
                    return result;
                }

                // A down link is reported before the stack error so the more basic cause is shown
                // first.
                if (!boardStatus.LinkIsUp)
                    throw new InvalidOperationException("Invalid operation, link is down.");

                throw new InvalidOperationException("Stack error: " +
                                                    Enum.Format(typeof(STACK_ERROR), boardStatus.DW_StackError,
                                                        "G") + ".");
            }
        }
        catch (Exception ex)
        {
            // Every failure, including the ones thrown above, is wrapped once more with a prefix,
            // so callers receive a plain Exception.
            throw new Exception("SR OverEth ex: " + ex.Message, ex);
        }
        finally
        {
            // Clean Rx, Clean Tx and Close connection
            CleanBuffer();
        }

        return null;
    }

    /// <summary>
    /// Checks if DarkWizard has finished its operation over Ethernet server
    /// </summary>
    /// <param name="timeout">
    /// Timeout given in ms. This is the maximum time allowed
    /// to send command and wait for a response.
    /// </param>
    /// <returns>
    /// True if DarkWizard has finished its current operation.
    /// False if DarkWizard is still operating.
    /// </returns>
    private bool OperationFinished(int timeout)
    {
        var data = new byte[8];
        var dataLength = 0;
        data[dataLength++] = DW.CMD_GET_OPERATION_STATUS;

        try
        {
            if (SendReceive(data, dataLength, out var rcvData, timeout) == 0)
                throw new InvalidOperationException("DW OperationFinished write/read operation failed.");
            if (rcvData is { Length: > 0 })
            {
                if (rcvData[0] != data[0])
                    throw new InvalidOperationException($"CMD {nameof(DW.CMD_GET_OPERATION_STATUS)} echo failed. " +
                                                        $"rcvd: 0x{rcvData[0]:X2} exp: 0x{data[0]:X2}");
                // The second reply byte is non-zero when the current operation is finished.
                return Convert.ToBoolean(rcvData[1]);
            }
        }
        catch (Exception ex)
        {
            throw new Exception("OperationFinished ex: " + ex.Message, ex);
        }

        return false;
    }

    /// <summary>
    /// Read stack board status
    /// </summary>
    /// <param name="timeout">
    /// Timeout given in ms. This is the maximum time allowed
    /// to complete the send and receive operation.
    /// </param>
    /// <returns>
    /// Board status, or null if the response is too short.
    /// </returns>
    public DW_Status GetBoardStatus(int timeout = 500)
    {
        var result = new DW_Status();
        var data = new byte[8];
        var dataLength = 0;
        data[dataLength++] = DW.CMD_GET_BOARD_STATUS;

        if (SendReceive(data, dataLength, out var rcvData, timeout) == 0)
            throw new InvalidOperationException("DW GetBoardStatus write/read operation failed.");

        // At least six bytes are needed: echo, progress, link, error and a two-byte stack error.
        if (rcvData is { Length: >= 6 })
        {
            if (rcvData[0] != data[0])
                throw new InvalidOperationException($"CMD {nameof(DW.CMD_GET_BOARD_STATUS)} echo failed. " +
                                                    $"rcvd: 0x{rcvData[0]:X2} exp: 0x{data[0]:X2}");

            // The adapter reports one for done, so the flag is inverted to give InProgress.
            result.InProgress = !Convert.ToBoolean(rcvData[1]);
            result.LinkIsUp = Convert.ToBoolean(rcvData[2]);
            result.DW_Error = (STATUS_ERROR)rcvData[3];
            // The stack error comes big-endian over reply bytes 4 and 5.
            result.DW_StackError = (STACK_ERROR)((rcvData[4] << 8) | rcvData[5]);
            return result;
        }

        return null;
    }

    /// <summary>
    /// Gets the console application payload over ethernet. (If existent)
    /// </summary>
    /// <param name="timeout">
    /// Timeout given in ms. This is the maximum time allowed
    /// to send command and wait for a response.
    /// </param>
    /// <returns>
    /// The payload bytes sent by the DW server.
    /// </returns>
    private byte[] GetServerPayload(int timeout = 5000)
    {
        var data = new byte[8];
        var rxData = new byte[64];
        var dataLength = 0;
        data[dataLength++] = DW.CMD_GET_SERVER_PAYLOAD;

        if (SendReceive(data, dataLength, out var rcvData, timeout) == 0)
            throw new InvalidOperationException("DW GetDWPayload write/read operation failed.");

        if (rcvData is { Length: > 0 })
        {
            // The first reply byte gives the payload length and the payload follows it; the
            // 64-byte buffer is then trimmed to that length.
            var rxTotal = rcvData[0];
            Array.ConstrainedCopy(rcvData, 1, rxData, 0, rxTotal);

            Array.Resize(ref rxData, rxTotal);
            return rxData;
        }

        return null;
    }

    /// <summary>
    /// Clean DW Rx and Tx Buffer.
    /// </summary>
    private void CleanBuffer()
    {
        var data = new byte[8];
        var dataLength = 0;

        data[dataLength++] = DW.CMD_CONN_CLEAN;

        try
        {
            if (SendReceive(data, dataLength, out var rcvData, 1000) == 0)
                throw new InvalidOperationException("Write/read operation failed.");

            // An empty reply is accepted without checking the echo.
            if (rcvData is null or { Length: 0 }) return;

            if (rcvData[0] != data[0])
                throw new InvalidOperationException($"CMD {nameof(DW.CMD_CONN_CLEAN)} echo failed. " +
                                                    $"rcvd: 0x{rcvData[0]:X2} exp: 0x{data[0]:X2}");
        }
        catch (Exception ex)
        {
            throw new Exception("Clean Buffer ex: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Resets the stack for network operation.
    /// Makes it restart other services like DHCP.
    /// </summary>
    /// <param name="timeout">
    /// Timeout given in ms. This is the maximum time allowed
    /// to send command and wait for a response.
    /// </param>
    public void NetworkReset(int timeout = 500)
    {
        var data = new byte[8];
        var dataLength = 0;
        data[dataLength++] = DW.CMD_NET_RESET;

        if (SendReceive(data, dataLength, out var rcvData, timeout) == 0)
            throw new InvalidOperationException("DW NetworkReset write/read operation failed.");

        if (rcvData is null or { Length: 0 }) return;

        if (rcvData[0] != data[0])
            throw new InvalidOperationException($"CMD {nameof(DW.CMD_NET_RESET)} echo failed. " +
                                                $"rcvd: 0x{rcvData[0]:X2} exp: 0x{data[0]:X2}");
    }

    /// <summary>
    /// Ping an IP through network interface.
    /// </summary>
    /// <param name="netIdx">Network interface index.</param>
    /// <param name="ip">IP address to be pinged.</param>
    /// <param name="timeout">
    /// Timeout given in ms. This is the maximum time allowed
    /// to send command and wait for a response.
    /// </param>
    public bool Ping(NET_INTERFACE netIdx, IPAddress ip, int timeout = 500)
    {
        var data = new byte[16];
        var dataLength = 0;

        var ipAddressBytes = ip.GetAddressBytes();
        data[dataLength++] = DW.CMD_PING;

        data[dataLength++] = (byte)netIdx;
        Array.ConstrainedCopy(ipAddressBytes, 0, data, dataLength, ipAddressBytes.Length);

        // The frame length is the two header bytes plus the address bytes; dataLength itself never
        // counts the address.
        if (SendReceive(data, dataLength + ipAddressBytes.Length, out var rcvData, timeout) == 0)
            throw new InvalidOperationException("DW Ping write/read operation failed.");

        if (rcvData is { Length: > 0 } && rcvData[0] != data[0])
            throw new InvalidOperationException($"CMD {nameof(DW.CMD_PING)} echo failed. " +
                                                $"rcvd: 0x{rcvData[0]:X2} exp: 0x{data[0]:X2}");

        // The stack result is big-endian in reply bytes 1 and 2, and any value other than no error
        // is thrown rather than returned as false.
        var result = (STACK_ERROR)((rcvData[1] << 8) | rcvData[2]);

        if (result == STACK_ERROR.ERROR_NONE) return true;

        throw new InvalidOperationException("Ping DW stack error: " +
                                            Enum.Format(typeof(STACK_ERROR), result, "G"));
    }

    /// <summary>
    /// Resolve ARP with DarkWizard.
    /// </summary>
    /// <param name="netIdx">Network interface index.</param>
    /// <param name="context">Context of ARP operation</param>
    /// <param name="timeout">
    /// Timeout given in ms. This is the maximum time allowed
    /// to send command and wait for a response.
    /// </param>
    /// <returns>
    /// <see cref="DW_ARPresult"/>
    /// </returns>
    public DW_ARPresult ARPresolve(NET_INTERFACE netIdx, DW_ARPContext context, int timeout = 1000)
    {
        var result = new DW_ARPresult();

        var data = new byte[64];
        var dataLength = 0;
        var sourceIP = context.SourceIP.GetAddressBytes();
        var sourceMAC = context.SourceMAC.GetAddressBytes();
        var destIP = context.DestIP.GetAddressBytes();

        // Frame order is code, interface, destination IP, ARP flags, source IP, source MAC: 17
        // bytes for IPv4.
        data[dataLength++] = DW.CMD_ARP_RESOLVE;
        data[dataLength++] = (byte)netIdx;
        Array.ConstrainedCopy(destIP, 0, data, dataLength, destIP.Length);
        dataLength += destIP.Length;
        data[dataLength++] = (byte)context.Config;
        Array.ConstrainedCopy(sourceIP, 0, data, dataLength, sourceIP.Length);
        dataLength += sourceIP.Length;
        Array.ConstrainedCopy(sourceMAC, 0, data, dataLength, sourceMAC.Length);
        dataLength += sourceMAC.Length;

        if (SendReceive(data, dataLength, out var rcvData, timeout) == 0)
            throw new InvalidOperationException("DW ARPresolve write/read operation failed.");

        if (rcvData[0] != data[0])
            throw new InvalidOperationException($"CMD {nameof(DW.CMD_ARP_RESOLVE)} echo failed. " +
                                                $"rcvd: 0x{rcvData[0]:X2} exp: 0x{data[0]:X2}");

        result.Error = (STACK_ERROR)((rcvData[1] << 8) | rcvData[2]);

        if (result.Error != STACK_ERROR.ERROR_NONE)
            throw new InvalidOperationException("Stack error: " +
                                                Enum.Format(typeof(STACK_ERROR), result.Error, "G") +
                                                ". (decimal notation)");

        // The reply carries MAC at bytes 3 to 8, THA at 9 to 14 and TPA at 15 to 18; the IP is the
        // one resolved.
        result.IP = context.DestIP;
        var idx = 3;
        var macBytes = new byte[6];
        Array.ConstrainedCopy(rcvData, idx, macBytes, 0, 6);
        result.MAC = new PhysicalAddress(macBytes);

        idx += 6;
        var tha = new byte[6];
        Array.ConstrainedCopy(rcvData, idx, tha, 0, 6);
        result.THA = new PhysicalAddress(tha);

        idx += 6;
        var tpaBytes = new byte[4];
        Array.ConstrainedCopy(rcvData, idx, tpaBytes, 0, 4);
        // TPA arrives in the opposite byte order to the other addresses, so it is reversed before
        // building the IPAddress.
        tpaBytes = tpaBytes.Reverse().ToArray(); // fix endianness
        result.TPA = new IPAddress(tpaBytes);
        return result;
    }

    /// <summary>
    /// Disconnects current TCP connection and finishes
    /// current task.
    /// </summary>
    public void DisconnectEth()
    {
        var data = new byte[8];
        var dataLength = 0;

        data[dataLength++] = DW.CMD_DISCONNECT;

        // The reply content is ignored; only a zero byte count counts as failure.
        if (SendReceive(data, dataLength, out _, 500) == 0)
            throw new InvalidOperationException("DW Disconnect write/read operation failed.");
    }

    /// <summary>
    /// Read DW NET_ID in normal mode.
    /// </summary>
    /// <returns> NET_ID</returns>
    public int ReadAddress()
    {
        var data = new byte[4];
        var dataLength = 0;
        data[dataLength++] = DW.CMD_READ_ADDRS;

        if (SendReceive(data, dataLength, out var rcvData, 500) == 0)
            throw new InvalidOperationException("DW ReadAddress write/read operation failed.");

        if (rcvData is { Length: > 0 })
        {
            if (rcvData[0] != data[0])
                throw new InvalidOperationException($"CMD {nameof(DW.CMD_READ_ADDRS)} echo failed. " +
                                                    $"rcvd: 0x{rcvData[0]:X2} exp: 0x{data[0]:X2}");
            // The NET_ID is the second reply byte, so it is always between 0 and 255; -1 is
            // returned only on an empty reply.
            return rcvData[1];
        }

        return -1;
    }

    /// <summary>
    /// Errors are logged rather than rethrown so shutdown continues when the adapter does not
    /// answer the disconnect.
    /// </summary>
    protected override void Shutdown()
    {
        try
        {
            DisconnectEth();
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "DW Dispose ex: {Message}", ex?.Message);
        }
    }
    #endregion
}
