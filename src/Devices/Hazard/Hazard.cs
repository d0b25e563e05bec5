/*
 * Drives a Hazard board over either a serial port (GALMEZAPort) or a socket Client, depending on
 * which InitializePort overload ran last. The caller initializes a transport and then calls
 * Connect. The two SendReceive overrides are the transport hooks, and each one dispatches on
 * _protocol. Serial exchanges are serialized by a spin lock on usingResource, and each frame is
 * reformatted by MessageAssembler before sending and after receiving. For IP, the connection state
 * comes from the client and its connect and disconnect events; for serial, it comes from the base
 * class.
 */
#region

using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using GALMEZA.CommonModels;
using GALMEZA.Comm.IP5;
using GALMEZA.Comm.IP5.Models;
using GALMEZA.Comm.Net.Enums;
using GALMEZA.Comm.Net.Sockets;
using Serilog;

#endregion

namespace GALMEZA.Hardware.Devices.Hazard;

public class Hazard : CanStackBase
{
    public enum HazardCmd : byte
    {
        CMD_SET_RELAY = 0x40,
        CMD_SET_DEFAULT = 0x41,
        CMD_READ_INPUTS = 0x42,
        CMD_LIN_CONFIGURE = 0x50,
        CMD_LIN_RESP_SLAVE = 0x51
    }

    private enum TransportProtocol
    {
        Ethernet,
        RS232
    }

    /// <summary>
    /// Defaults to Ethernet, the enum's zero value, until an InitializePort overload runs. Before
    /// that, IsConnected reads the null _client and returns false.
    /// </summary>
    private TransportProtocol _protocol;
    private Client _client;
    private string _com;
    private int _baudrate;
    /// <summary>
    /// The value is 0 when the serial port is free and 1 while an exchange holds it. It is an int
    /// so that Interlocked can swap it.
    /// </summary>
    private volatile int usingResource;

    public override HardwareDeviceType DeviceType => HardwareDeviceType.Hazard;

    /// <summary>
    /// The IP path follows the socket client; the serial path probes the board.
    /// </summary>
    public override bool IsConnected => _protocol == TransportProtocol.Ethernet ? _client is { IsConnected: true } : base.IsConnected;

    /// <summary>
    /// HazardAddress is 0xE0, the same value as Blackhawk and both Harrier SE addresses. The serial
    /// InitializePort replaces this timeout and retry count with its own defaults of 30 and 3, even
    /// when the caller omits them.
    /// </summary>
    public Hazard()
    {
        BaseAddress = AquariusAddresses.HazardAddress;
        _address = BaseAddress;
        ACKTimeout = 1000;
        MaxRetries = 4;
        RetransmitBoardMssg = true;
    }

    /// <summary>
    /// Creates the port object only if none exists yet. Opening the port is left to Connect.
    /// </summary>
    public void InitializePort(string com, int baudrate, 
        int ackTimeout = 30, int maxRetries = 3, bool retransmitMssg = true)
    {
        galmeZaPort ??= new GALMEZAPort();
        _com = com;
        _baudrate = baudrate;
        ACKTimeout = ackTimeout;
        MaxRetries = maxRetries;
        RetransmitBoardMssg = retransmitMssg;
        _protocol = TransportProtocol.RS232;
    }

    public void InitializePort(string ip, int port, NetProtocols protocols)
    {
        // Handlers are attached only when the client is first created, so calling this again does
        // not subscribe twice.
        if (_client == null)
        {
            _client = new Client();
            _client.OnSocketConnect += OnClientConnected;
            _client.OnSocketDisconnect += OnClientDisconnected;
        }
        // IsConnected still reads the previous transport here, because _protocol is switched only
        // afterwards. New ip and port values are skipped while connected.
        if (!IsConnected)
        {
            _client.SetClientProperties(ip, port, protocols);
        }
        _protocol = TransportProtocol.Ethernet;
    }

    private void OnClientConnected(string ip, int port) => IsConnected = true;

    private void OnClientDisconnected(string ip, int port) => IsConnected = false;

    public void Connect(bool blockingConnect)
    {
        if (IsConnected)
            return;
        
        // Any protocol value other than Ethernet opens the serial port.
        switch (_protocol)
        {
            case TransportProtocol.Ethernet:
                _client?.Connect(blockingConnect);
                break;
            case TransportProtocol.RS232:
            default:
                galmeZaPort?.InitializePort(_com, _baudrate);
                break;
        }
    }

    private int SendReceiveRS232(byte[] txMssg, int txCount, out byte[] rxMssg, int timeout = 500)
    {
        // The options are built from the current property values, so changes to Address or
        // ACKTimeout apply from the next exchange onward.
        var options = new GALMEZAPortOptions
        {
            ACKTimeout = ACKTimeout,
            MaxRetries = MaxRetries,
            WaitAnswer = true,
            UseAddress = true,
            Address = Address,
            RetransmitBoardMssg = RetransmitBoardMssg,
            UseStatusByte = true,
            Timeout = timeout
        };
        
        return SendReceiveRS232(txMssg, txCount, out rxMssg, options);
    }

    [SuppressMessage("ReSharper", "LocalVariableHidesMember")]
    private int SendReceiveRS232(byte[] txMssg, int txCount, out byte[] rxMssg, GALMEZAPortOptions options)
    {
        if (galmeZaPort == null)
        {
            throw new InvalidOperationException("GALMEZA Port has not been initialized.");
        }
        
        if (!galmeZaPort.IsPortOpen)
        {
            throw new InvalidOperationException("GALMEZA Port is not open.");
        }

        // Busy-waits until it swaps usingResource from 0 to 1, so only one caller drives the port
        // at a time. The finally block releases the lock even when the send throws.
        while (Interlocked.CompareExchange(ref usingResource, 1, 0) == 1) { }
        try
        {
            rxMssg = null;
            // Both calls work by ref, so the buffers and counts sent and returned can differ from
            // the caller's originals.
            MessageAssembler.FixGALMEZAFormatForTX(ref txMssg, ref txCount);
            var rxCount = galmeZaPort.SendReceive(ref txMssg, txCount, ref rxMssg, options);
            MessageAssembler.FixGALMEZAFormatForRX(ref rxMssg, ref rxCount);
            
            return rxCount;
        }
        finally
        {
            Interlocked.Exchange(ref usingResource, 0);
        }
    }

    private int SendReceiveEthernet(byte[] txMssg, int count, out byte[] rxMssg, int timeout = 500)
    {
        if (_client == null)
        {
            throw new InvalidOperationException("Client has not been initialized.");
        }
        if (!_client.IsConnected)
        {
            throw new InvalidOperationException("Client is not connected.");
        }
        
        // The received length comes from the client's out value, not from the array's length.
        rxMssg = _client.SendByteArrayMessage(txMssg, count, out var rxCount, timeout);
        
        return rxCount;
    }

    protected override int SendReceive(byte[] txMssg, int count, out byte[] rxMssg, int timeout = 500)
    {
        switch (_protocol)
        {
            case TransportProtocol.Ethernet:
                return SendReceiveEthernet(txMssg, count, out rxMssg, timeout);
            case TransportProtocol.RS232:
                return SendReceiveRS232(txMssg, count, out rxMssg, timeout);
            default:
                throw new NotImplementedException($"Protocol {_protocol} is not implemented.");
        }
    }
    
    /// <summary>
    /// Routes as the timeout overload; the serial path uses the given options (the presence probe's).
    /// </summary>
    protected override int SendReceive(byte[] txMssg, int count, out byte[] rxMssg, GALMEZAPortOptions options)
    {
        switch (_protocol)
        {
            case TransportProtocol.Ethernet:
                // Only the timeout is taken from the options on this path; the rest are
                // serial-only.
                return SendReceiveEthernet(txMssg, count, out rxMssg, options.Timeout);
            case TransportProtocol.RS232:
                return SendReceiveRS232(txMssg, count, out rxMssg, options);
            default:
                throw new NotImplementedException($"Protocol {_protocol} is not implemented.");
        }
    }
}
