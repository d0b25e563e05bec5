using GALMEZA.Comm.IP5;
using GALMEZA.Comm.IP5.Models;
using System;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace GALMEZA.Hardware.Devices;

/// <summary>
/// Driver for the 32-channel analog board. Every transfer goes through the SendReceive overrides
/// below, which let only one caller on the port at a time.
/// </summary>
public class Milvus : AquariusBoard
{
    /// <summary>
    /// Spin-lock flag for SendReceive: 1 while a transfer is in progress, 0 when free.
    /// </summary>
    private volatile int usingResource = 0;

    public enum COMM_BAUDRATE : byte
    {
        BAUD_9600 = 0x00,
        BAUD_19200 = 0x01,
        BAUD_115200 = 0x02
    }

    public enum MILVUS_CMD : byte
    {
        COMMAND_READ_ALL = 0x80,
        COMMAND_READ_SINGLE = 0x81,
        COMMAND_READ_ADC_GROUP = 0x82,
        COMMAND_BAUDRATE = 0x83,
        COMMAND_FW_INFO = 0x84
    }

    /// <summary>
    /// Gets the ADC reading values.
    /// </summary>
    public int[] ADCvalues { get; private set; }

    /// <summary>
    /// Initializes a new instance of <see cref="Milvus"/> class.
    /// </summary>
    internal Milvus()
    {
        // Set object properties
        BaseAddress = AquariusAddresses.MilvusAddress;
        // Holds raw 12-bit readings. The voltage getters read only indices 0-31.
        ADCvalues = new int[64];

        // Config
        _address = AquariusAddresses.MilvusAddress;
        // All transfers share these settings: ACK wait in ms and retry count.
        ACKTimeout = 1000;
        MaxRetries = 4;
        RetransmitBoardMssg = false;
    }

    /// <summary>
    /// Returns the voltage value for the input <paramref name="index"/> given the <paramref name="multiplier"/> 
    /// for the corresponding voltage divider.
    /// </summary>
    /// <param name="index">The input channel index in the range 0-31.</param>
    /// <param name="multiplier">
    /// The multiplier for the corresponding voltage divider.
    /// For <see cref="GrayOwl"/> please use 10 (as standard spider voltage divider).
    /// For the TDS voltage divider, please use 5.
    /// </param>
    public double GetChannelVoltage(int index, double multiplier)
    {
        // In read mode, the ADC has 4096 levels for a (2.048 x 2) voltage = Vref
        return (ADCvalues[index] * 2.048 / 4096) * multiplier;
    }

    /// <summary>
    /// Saves the ADC readings in the <see cref="ADCvalues"/> array.
    /// </summary>
    /// <param name="data">The data received.</param>
    /// <param name="count">The number of bytes read.</param>
    /// <param name="index">The index to save the values to.</param>
    /// <exception cref="ArgumentNullException"></exception>
    /// <exception cref="ArgumentException"></exception>
    public void SaveADCvalues(byte[] data, int count, int index)
    {
        // Only a null reference is rejected here. An empty array fails on the next line with
        // IndexOutOfRangeException.
        _ = data ?? throw new ArgumentNullException(nameof(data));
        // The first byte must equal the number of bytes that follow it. A full read is 65 bytes
        // (first byte 64). A group of 8 channels is 17 bytes (first byte 16).
        if (data[0] != count - 1)
            throw new ArgumentException("Data received is not correct.");

        // Each channel takes two bytes, so count / 2 channels are stored. With count 65 that is 32
        // channels.
        for (int i = 0; i < (count / 2); i++)
        {
            // Builds a 12-bit value from the low nibble of the first byte and all of the second.
            // For example, 0x0A, 0x3C gives 0xA3C = 2620.
            ADCvalues[index + i] = (((data[2 * i + 1]) & 0x0F) << 8) + (data[2 * i + 2]);
        }
    }

    /// <summary>
    /// Sends messages and receives the answer using ACK based communication.
    /// </summary>
    /// <param name="txMssg">Message to send.</param>
    /// <param name="txCount">Number of bytes to send.</param>
    /// <param name="rxMssg">The received data.</param>
    /// <param name="timeout">The reception timeout in ms.</param>
    /// <returns>The number of bytes received.</returns>
    protected override int SendReceive(byte[] txMssg, int txCount, out byte[] rxMssg, int timeout = 350)
    {
        // Builds port options from the board settings, so these calls always use the current
        // Address.
        GALMEZAPortOptions options = new()
        {
            ACKTimeout = ACKTimeout,
            MaxRetries = MaxRetries,
            WaitAnswer = true,
            UseAddress = true,
            Address = Address,
            RetransmitBoardMssg = RetransmitBoardMssg,
            UseStatusByte = true,
            Timeout = timeout,
        };

        return SendReceive(txMssg, txCount, out rxMssg, options);
    }

    /// <summary>
    /// Sends messages and receives the answer using ACK based communication.
    /// </summary>
    /// <param name="txMssg">Message to send.</param>
    /// <param name="txCount">Number of bytes to send.</param>
    /// <param name="rxMssg">The received data.</param>
    /// <param name="options">The port options.</param>
    /// <returns>The number of bytes received.</returns>
    protected override int SendReceive(byte[] txMssg, int txCount, out byte[] rxMssg, GALMEZAPortOptions options)
    {
        // Validation
        if (galmeZaPort is null)
            throw new InvalidOperationException("galmeZa port not initialized.");

        // Reentrancy lock
        while (Interlocked.CompareExchange(ref usingResource, 1, 0) == 1) ;
#pragma warning disable IDE0059 // Unnecessary assignment of a value
        // The spin lock is held from here on. The finally block clears it even if the port throws.
        // Without that, every later call would spin forever.
        try
        {
            return galmeZaPort.SendReceive(ref txMssg, txCount, out rxMssg, options);
        }
        finally
        {
            Interlocked.Exchange(ref usingResource, 0);
        }
#pragma warning restore IDE0059 // Unnecessary assignment of a value
    }

    /// <summary>
    /// Reads the Milvus firmware version.
    /// </summary>
    /// <returns></returns>
    /// <exception cref="InvalidOperationException"></exception>
    public string ReadVersion()
    {
        byte[] txMssg = [0xF1, (byte)MILVUS_CMD.COMMAND_FW_INFO];

        try
        {
            // A 350 ms reply timeout, the default of this class's overload.
            var rxCount = SendReceive(txMssg, 2, out byte[] rxMssg, 350);
            if (rxMssg == null)
                throw new InvalidOperationException("Could not receive data.");

            // Validate received data
            if (rxCount == 0)
                throw new InvalidOperationException("Data is empty.");

            // Skips the first received byte and decodes the rest as UTF-8. If rxCount is 1 the
            // string is empty and rejected below.
            var str = Encoding.UTF8.GetString(rxMssg, 1, rxCount - 1);
            if (string.IsNullOrEmpty(str))
                throw new InvalidOperationException("Could not parse received data to string.");

            return str;
        }
        catch (Exception ex)
        {
            // Every failure, including the checks above, is rethrown as a plain Exception tagged
            // with the method name. The cause is kept as the inner exception.
            throw new Exception($"[ReadVersion] ex: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Reads all the 32 inputs.
    /// </summary>
    /// <exception cref="Exception"></exception>
    public void ReadAllChannels()
    {
        byte[] txMssg = [0xF1, (byte)MILVUS_CMD.COMMAND_READ_ALL];

        try
        {
            var rxCount = SendReceive(txMssg, 2, out byte[] rxMssg, 350);
            // A full read stores from channel 0. The length check in SaveADCvalues rejects any
            // reply whose first byte does not match.
            SaveADCvalues(rxMssg, rxCount, 0);
        }
        catch (Exception ex)
        {
            throw new Exception($"[ReadAllChannels] ex: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Reads a group of ADC inputs given the index.
    /// </summary>
    /// <param name="index">The index of the group, can be [0,3].</param>
    /// <exception cref="ArgumentOutOfRangeException"></exception>
    /// <exception cref="Exception"></exception>
    public void ReadADCgroup(int index)
    {
        // Validation
        if ((index < 0) || (index > 3))
            throw new ArgumentOutOfRangeException(nameof(index), index, "Index must be in the range [0,3].");

        // The group index goes in the low nibble and the high nibble is set. For example, index 2
        // is sent as 0xF2.
        byte[] txMssg = [0xF2, (byte)MILVUS_CMD.COMMAND_READ_ADC_GROUP, (byte)(index | 0xF0)];

        try
        {
            var rxCount = SendReceive(txMssg, 3, out byte[] rxMssg, 350);
            // Each group is 8 channels, so group 2 fills ADCvalues[16..23].
            SaveADCvalues(rxMssg, rxCount, index * 8);
        }
        catch (Exception ex)
        {
            throw new Exception($"[ReadADCGroup] ex: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Reads a single channel of the 32 available.
    /// </summary>
    /// <param name="index">The input index, can be [0, 31].</param>
    /// <exception cref="ArgumentOutOfRangeException"></exception>
    /// <exception cref="Exception"></exception>
    public void ReadChannel(int index)
    {
        // Validation
        if((index < 0) || (index > 31))
            throw new ArgumentOutOfRangeException(nameof(index), index, "Index must be in the valid channel range [0, 31].");

        byte[] txMssg = [0xF2, (byte)MILVUS_CMD.COMMAND_READ_SINGLE, (byte)(index)];

        try
        {
            var rxCount = SendReceive(txMssg, 3, out byte[] rxMssg, 350);
            // The reply is stored starting at the channel's own index.
            SaveADCvalues(rxMssg, rxCount, index);
        }
        catch (Exception ex)
        {
            throw new Exception($"[ReadChannel] ex: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Returns the voltage value for the input <paramref name="index"/>.
    /// </summary>
    /// <param name="index">The input channel index, can be [0,31].</param>
    /// <param name="multiplier">
    /// The voltage divider multiplier.
    /// Recommended: 10 for standard voltage divider.
    /// <br/>5 for TDS / 2x multiplexer.
    /// </param>
    /// <returns>The input voltage value, in Volt.</returns>
    /// <exception cref="ArgumentOutOfRangeException"></exception>
    public double GetVoltage(int index, double multiplier = 10)
    {
        // Validation
        if ((index < 0) || (index > 31))
            throw new ArgumentOutOfRangeException(nameof(index), index, "Index must be in the valid channel range [0, 31].");

        // Returns the last stored reading. Nothing is read from the board here.
        return GetChannelVoltage(index, multiplier);
    }

    /// <summary>
    /// Returns the voltage values for each of the 32 channels.
    /// </summary>
    /// <param name="multiplier">
    /// The voltage divider multiplier.
    /// Recommended: 10 for standard voltage divider.
    /// <br/>5 for TDS / 2x multiplexer.
    /// </param>
    /// <returns>The input voltage value, in Volt.</returns>
    public double[] GetVoltages(double multiplier = 10)
    {
        // The returned values come from the last reads. Nothing is sent on the bus.
        var val = new double[32];

        for (int i = 0; i < 32; i++)
        {
            val[i] = GetChannelVoltage(i, multiplier);
        }

        return val;
    }
}
