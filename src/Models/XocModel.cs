/*
 * Enumerations shared by the hardware code: result codes for chroma layers and flash access, flash
 * status, analog power channels, output logic operations, output driver kinds, and the numeric
 * command codes.
 */
using GALMEZA.CommonModels;
using GALMEZA.Utilities.VersionFactory;
using GALMEZA.Hardware.Devices.XOC;


namespace GALMEZA.Hardware.Models
{
    public enum XocChromaCode
    {
        OK = 0,
        /// <summary>
        /// Members after OK number on from 0, so LayerNotCreated is 1 and LayerNotFound is 2.
        /// </summary>
        LayerNotCreated,
        LayerNotFound
    };

    public enum XocFlashCode
    {
        OK = 0,
        InvalidLength,
        InvalidOperation
    }

    public enum XocFlashStatus
    {
        Initializing = 0,
        Ready,
        Error,
        Unknown
    };

    public enum XocAdcPowerChannel
    {
        /// <summary>
        /// The L_ group holds five channels (0 to 4) and the F_ group three (5 to 7). Each group
        /// ends with a current reading.
        /// </summary>
        L_24V = 0,
        L_5V,
        L_3_3V,
        L_VBAT,
        L_Current,
        F_24V,
        F_5V,
        F_Current,

        /// <summary>
        /// PowerChCount is not a channel. It equals the number of channels before it, 8, so it can
        /// size per-channel arrays.
        /// </summary>
        PowerChCount
    };

    public enum XocLogicalOperation
    {
        And = 0,
        Or,
        Xor,
        Nand,
        Nor,
        Xnor,
        /// <summary>
        /// Not is the only single-operand operation here. The others combine two inputs.
        /// </summary>
        Not
    };

    public enum XocOutputType
    {
        Source = 0,
        Sink,
        Relay
    };

    /// <summary>
    /// The high nibble groups commands: 0x0 SM signals, 0x1 inputs, 0x2 outputs, 0x4 RAM, 0x5 TCP,
    /// diagnostics, ADC offsets and clock, 0x6 chroma layers, and 0x7 flash. Codes 0x00 to 0x02 and
    /// the 0x3 range are unassigned.
    /// </summary>
    public enum XocCommand
    {
        SMstart = 0x03,
        SMsignalGet = 0x04,
        SMsignalSet = 0x5,

        GetInputPort = 0x10,
        SetInputEvent = 0x11,
        GetInputBit = 0x12,

        SetOutputPort = 0x20,
        GetOutputPort = 0x21,
        SetOutputBit = 0x22,
        GetOutputBit = 0x23,
        ToggleOutput = 0x24,
        SetOutputLogicalOp = 0x25,

        RamMemoryReadByte = 0x40,
        RamMemoryWriteByte = 0x41,
        RamMemoryReadArray = 0x42,
        RamMemoryWriteArray = 0x43,
        RamMemoryClear = 0x44,

        TcpServerStart = 0x50,
        TcpServerStop = 0x51,
        TcpClientStop = 0x52,

        GetDiagnostics = 0x53,

        GetAdcOffsets = 0x54,
        GetAdcOffset = 0x55,
        SetAdcOffsets = 0x56,
        SetAdcOffset = 0x57,
        CleanAdcOffsets = 0x58,

        GetDateTime = 0x59,
        SetDateTime = 0x5a,


        CreateChromaLayer = 0x60,
        DeleteChromaLayer = 0x61,
        DeleteAllChromaLayers = 0x62,
        SetChromaLayerFx = 0x63,
        SetChromaLayerColor = 0x64,
        SetChromaLayerPeriod = 0x65,
        AddChromaLayerRegion = 0x66,
        ClearChromaLayerRegions = 0x67,
        EnableChromaLayer = 0x68,
        DisableChromaLayer = 0x69,

        GetChromaLayerInfo = 0x6a,
        GetChromaLayersCount = 0x6b,

        ReadFlashMemory = 0x70,
        WriteFlashMemory = 0x71,
        ClearFlashMemory = 0x72,
        GetFlashMemoryStatus = 0x73,
    }
}
