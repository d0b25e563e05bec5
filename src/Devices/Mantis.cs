/*
 * Drives a USB HID programmer and tester board that writes, verifies, erases and reads EEPROM
 * targets, and also sets relays and outputs and reads an input. Each command is sent as a fresh
 * buffer of Defs.OUT_BUFF_SIZE bytes, with the command code in byte 0 and its arguments after it.
 * A length tells the base class how many of those bytes matter. Replies are decoded by fixed byte
 * positions. ReadTarget first calls ReadConfig to learn the memory size and then reads in chunks.
 * The EEPROM commands turn their reply into an EepromResult through GetErrorFromData.
 */
namespace GALMEZA.Hardware.Devices;

using Models;
using Enums;
using System.Runtime.Versioning;
using Comm.Usb.Hid;

/// <summary>
/// Mantis is a device that acts as an EEPROM programmer and tester.
/// </summary>
[SupportedOSPlatform("Windows")]
public class Mantis : UsbDeviceBase
{
    /// <summary>
    /// Calls InitData to set the product id and board type that this class reports to the base
    /// class.
    /// </summary>
    public Mantis()
    {
        this.InitData();
    }

    /// <summary>
    /// Wraps an already opened HidDevice and then applies the same InitData settings as the public
    /// constructor.
    /// </summary>
    internal Mantis(HidDevice hidDevice) : base(hidDevice)
    {
        this.InitData();
    }

    /// <summary>
    /// Decodes the whole response array with Encoding.Default after a 500 ms timeout. The byte
    /// count returned by SendReceive is ignored, so the string includes byte 0.
    /// </summary>
    public string ReadInfo()
    {
        var data = new byte[Defs.OUT_BUFF_SIZE];
        data[0] = (byte)HostCommand.ReadInfo;
        this.SendReceive(data, 1, out var response, 500);
        return System.Text.Encoding.Default.GetString(response);
    }

    /// <summary>
    /// The bootloader flag must be set and acknowledged before the reset, because Reset only sends
    /// and does not wait for a reply.
    /// </summary>
    public void EnterDFU()
    {
        this.SetBootloaderFlag();
        this.Reset();
    }

    private void SetBootloaderFlag()
    {
        var data = new byte[Defs.OUT_BUFF_SIZE];
        data[0] = (byte)HostCommand.SetBootloaderFlag;
        this.SendReceive(data, 1, out _, Defs.EEPROM_CMD_TIMEOUT);
    }

    /// <summary>
    /// Uses Send rather than SendReceive, so no reply is read.
    /// </summary>
    public void Reset()
    {
        var data = new byte[Defs.OUT_BUFF_SIZE];
        data[0] = (byte)HostCommand.Reset;
        this.Send(data, 1, Defs.EEPROM_CMD_TIMEOUT);
    }

    public void ToggleSDLock()
    {
        var data = new byte[Defs.OUT_BUFF_SIZE];
        data[0] = (byte)HostCommand.ToggleSDLock;
        this.SendReceive(data, 1, out _, Defs.EEPROM_CMD_TIMEOUT);
    }

    #region EEPROM programming

    /// <summary>
    /// The reply is decoded into an EepromResult, so device-side failures come back as a result
    /// rather than an exception.
    /// </summary>
    public EepromResult EraseTarget(int timeout = Defs.ERR_TIMEOUT)
    {
        var data = new byte[Defs.OUT_BUFF_SIZE];
        data[0] = (byte)HostCommand.EraseTarget;
        this.SendReceive(data, 1, out var response, timeout);
        return GetErrorFromData(response);
    }

    /// <summary>
    /// Layout: byte 0 is the command, byte 1 is the encoded filename length, and the name starts at
    /// byte 2. For "a.bin", byte 1 is 5 and 7 bytes are sent. The encoded name must fit in
    /// OUT_BUFF_SIZE minus 2 bytes, or Array.Copy throws.
    /// </summary>
    public EepromResult ProgramTarget(string filename, int timeout = Defs.ERR_TIMEOUT)
    {
        var data = new byte[Defs.OUT_BUFF_SIZE];
        data[0] = (byte)HostCommand.ProgramTarget;
        // bytes 2 -> ... contain the filename
        data[1] = (byte) System.Text.Encoding.Default.GetByteCount(filename);
        var fnBytes = System.Text.Encoding.Default.GetBytes(filename);
        System.Array.Copy(fnBytes, 0, data, 2, fnBytes.Length);

        this.SendReceive(data, 2 + fnBytes.Length, out var response, timeout);
        return GetErrorFromData(response);
    }

    /// <summary>
    /// Uses the same filename layout as ProgramTarget, but its default timeout is 1000 ms instead
    /// of Defs.ERR_TIMEOUT.
    /// </summary>
    public EepromResult VerifyTarget(string filename, int timeout = 1000)
    {
        var data = new byte[Defs.OUT_BUFF_SIZE];
        data[0] = (byte)HostCommand.VerifyTarget;
        // bytes 2 -> ... contain the filename
        data[1] = (byte) System.Text.Encoding.Default.GetByteCount(filename);
        var fnBytes = System.Text.Encoding.Default.GetBytes(filename);
        System.Array.Copy(fnBytes, 0, data, 2, fnBytes.Length);

        this.SendReceive(data, 2 + fnBytes.Length, out var response, timeout);
        return GetErrorFromData(response);
    }

    public byte[] ReadTarget()
    {
        // user the config to determine how many bytes to read
        var config = this.ReadConfig();
        // memory is read in bursts of half the buffer size
        var reads = config.MemSize / (Defs.OUT_BUFF_SIZE / 2);
        var data = new List<byte[]>();

        var address = 0;
        for (var i = 0; i < reads; ++i)
        {
            var len = this.ReadTargetChunk(address, Defs.OUT_BUFF_SIZE / 2, out var chunk);
            data.Add(chunk);
            // Advances by the count actually returned, so a short reply moves the next address by
            // less than a half buffer.
            address += len;
        }

        // Joins the chunks in read order into one flat array.
        return data.SelectMany(d => d).ToArray();
    }

    /// <summary>
    /// Sends a 4-byte request and returns the payload length, which is the reply count minus the
    /// status byte 0.
    /// </summary>
    private int ReadTargetChunk(int address, int length, out byte[] data)
    {
        var outBuff = new byte[Defs.OUT_BUFF_SIZE];
        outBuff[0] = (byte)HostCommand.ReadTarget;
        // The address goes high byte first in bytes 1 and 2, so only 16 bits of it are sent. For
        // example, 0x0120 becomes 0x01 then 0x20.
        outBuff[1] = (byte)(address >> 8);
        outBuff[2] = (byte)(address & 0xFF);
        outBuff[3] = (byte)length;

        var readLength = this.SendReceive(outBuff, 4, out var response, Defs.ERR_TIMEOUT) - 1;

        data = new byte[readLength];
        // Skips response byte 0 and copies only the payload.
        System.Array.Copy(response, 1, data, 0, readLength);

        // return the length of bytes read
        return readLength;
    }

    #endregion

    public void SetRelaysState(bool state)
    {
        var data = new byte[Defs.OUT_BUFF_SIZE];
        data[0] = (byte)HostCommand.SetRelays;
        // 1 closes all relays and 0 opens them, as the two wrapper methods below use it.
        data[1] = (byte)(state ? 1 : 0);
        this.SendReceive(data, 2, out _, Defs.EEPROM_CMD_TIMEOUT);
    }

    public void CloseAllRelays()
    {
        this.SetRelaysState(true);
    }

    public void OpenAllRelays()
    {
        this.SetRelaysState(false);
    }

    /// <summary>
    /// Reply layout: byte 1 is the comm type, bytes 2 and 3 are the memory size high byte first,
    /// byte 4 is the bit access, bytes 5 and 6 are the page size, byte 7 is the word-address flag,
    /// and bytes 8 and 9 are the access type and endianness.
    /// </summary>
    public UsbBoardEepromConfig ReadConfig()
    {
        var data = new byte[Defs.OUT_BUFF_SIZE];
        data[0] = (byte)HostCommand.ReadConfig;

        this.SendReceive(data, 1, out var response, Defs.STD_TIMEOUT);
        // For example, bytes 0x01 and 0x00 give a memory size of 256.
        var memSize = (response[2] << 8) | response[3];
        var pageSize = (response[5] << 8) | response[6];

        return new UsbBoardEepromConfig(
            (EepromCommType) response[1],
            memSize,
            response[4],
            pageSize,
            response[7] == 1,
            (EepromAccessType) response[8],
            (EepromEndianness) response[9]
        );
    }

    /// <summary>
    /// Mirrors ReadConfig's byte layout, so a config that was read can be written back unchanged.
    /// MemSize and PageSize keep only their low 16 bits.
    /// </summary>
    public void WriteConfig(UsbBoardEepromConfig config)
    {
        var data = new byte[Defs.OUT_BUFF_SIZE];
        data[0] = (byte)HostCommand.WriteConfig;
        data[1] = (byte)config.EepromCommType;
        data[2] = (byte)(config.MemSize >> 8);
        data[3] = (byte)config.MemSize;
        data[4] = config.BitAccess;
        data[5] = (byte)(config.PageSize >> 8);
        data[6] = (byte)config.PageSize;
        data[7] = (byte)(config.UseWordAddress ? 1 : 0);
        data[8] = (byte) config.EepromAccessType;
        data[9] = (byte) config.EepromEndianness;
        this.SendReceive(data, 10, out _, Defs.STD_TIMEOUT);
    }

    public void SetOutputType(MantisOutputType type, bool state)
    {
        // Rejects values outside the enum before they are cast to a byte.
        if(!Enum.IsDefined(type))
            throw new InvalidOperationException($"Mantis output type {type} is not valid.");
        var data = new byte[Defs.OUT_BUFF_SIZE];
        data[0] = (byte)HostCommand.SetOutput;
        data[1] = (byte) type;
        data[2] = (byte)(state ? 1 : 0);
        this.SendReceive(data, 3, out _, Defs.EEPROM_CMD_TIMEOUT);
    }

    public bool ReadInput()
    {
        var data = new byte[Defs.OUT_BUFF_SIZE];
        data[0] = (byte)HostCommand.ReadInput;
        var response = this.SendReceive(data, 1, out var inputResp, Defs.EEPROM_CMD_TIMEOUT);
        // The reply must be exactly the status byte plus one state byte, or an exception is
        // thrown.
        if(response != 2)
            throw new InvalidOperationException($"Two bytes were expected in read input command.");

        // Any non-zero state byte reads as true.
        return inputResp[1] != 0;
    }

    protected override void Shutdown()
    {
    }

    private void InitData()
    {
        ProductId = 0x0054;
        BoardType = UsbBoardType.Mantis;
    }

    /// <summary>
    /// Reply layout: byte 0 is the status, where 0x7F marks an error. Byte 1 is the error code,
    /// bytes 2 and 3 are the address high byte first, byte 4 is the value read and byte 5 is the
    /// expected value. These fields are parsed whatever the status, but the description stays empty
    /// unless byte 0 is 0x7F.
    /// </summary>
    private static EepromResult GetErrorFromData(byte[] response)
    {
        var desc = new System.Text.StringBuilder();

        var err = (EepromProgrammerError)response[1];
        var address = (response[2] << 8) | response[3];
        var value = response[4];
        var expected = response[5];

        if (response[0] == 0x7F)
        {
            // append error src desc
            switch (err)
            {
                case EepromProgrammerError.Parser:
                    desc.Append("Parser error: ");
                    // The parser sub-code comes from byte 2, the same byte that holds the high
                    // half of the address.
                    switch (response[2])
                    {
                        case (int)BinFileParserErrors.None:
                            // shouldn't be returned by device
                            break;

                        case (int)BinFileParserErrors.StatusDone:
                            desc.Append("Status Done");
                            break;

                        case (int)BinFileParserErrors.NulFile:
                            desc.Append("Null File");
                            break;

                        case (int)BinFileParserErrors.EOFReached:
                            desc.Append("EOF Reached");
                            break;

                        case (int)BinFileParserErrors.NotSupported:
                            desc.Append("Not Supported");
                            break;

                        case (int)BinFileParserErrors.HeaderNotFound:
                            desc.Append("Header not Found");
                            break;

                        case (int)BinFileParserErrors.ChksumMismatch:
                            desc.Append("Checksum mismatch");
                            break;

                        case (int)BinFileParserErrors.NoMatchingToken:
                            desc.Append("Buffer Length");
                            break;

                        default:
                            desc.Append("unknown");
                            break;
                    }
                    break;

                case EepromProgrammerError.Fileio:
                    desc.Append("FileIO error");
                    break;

                case EepromProgrammerError.Verification:
                    // For example, bytes 0x01 and 0x20 with a read value of 0xAB and an expected
                    // value of 0xCD give "address: 0x0120, read: 0x00AB exp: 0x00CD". X4 pads each
                    // single byte to four digits.
                    desc.Append($"Verification failed at address: 0x{address:X4}, read: 0x{value:X4} exp: 0x{expected:X4}");
                    break;

                case EepromProgrammerError.Timeout:
                    desc.Append("Target timed out");
                    break;

                case EepromProgrammerError.TargetIsBusy:
                    desc.Append("Target is busy");
                    break;

                case EepromProgrammerError.SDcard:
                    desc.Append("SD Card read error");
                    break;

                case EepromProgrammerError.WriteProtected:
                    desc.Append("Target is write protected");
                    break;
                
                case EepromProgrammerError.BufferLengthExceeded:
                    desc.Append("Buffer length exceeded");
                    break;

                default:
                    // Formats the enum value, which appears as a number when the code is not a
                    // named member.
                    desc.Append($"Unknown error: {err}");
                    break;
            }
        }

        return new EepromResult(err, address, expected, value, desc.ToString());
    }
}
