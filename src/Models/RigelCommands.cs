/*
 * Gives each Rigel command a one-byte code, grouped by its high nibble. 0x1_ covers wakeup, test
 * mode, UDS and SPI reset. 0x2_ covers Met settings and the data read, 0x3_ covers GPU display,
 * and 0xF_ covers defaults, echo and version.
 */
namespace GALMEZA.Hardware.Models
{
    /// <summary>
    /// Represents the available commands for Rigel in the TestStand lightweight protocol handler.
    /// </summary>
    public enum RigelCommands
    {
        SetWakeupState = 0x10,
        SendTestModeRequest = 0x11,
        SendReceiveUds = 0x12,
        SendPeriodicUds = 0x13,
        SpiReset = 0x14,
        StopPeriodicUds = 0x15,
        SendUds = 0x16,
        MetReset = 0x20,
        MetSetReqPos = 0x21,
        MetSetReqId = 0x22,
        MetSetUpSw = 0x23,
        MetSetDnSw = 0x24,
        MetSetDimIllmn = 0x25,
        MetSetDimReq = 0x26,
        MetSetDimEffect = 0x27,
        MetSetDgViposPos = 0x28,
        MetSetDgViposReq = 0x29,
        MetSetDgViposInit = 0x2A,
        MetSetDgDimIllmn = 0x2B,
        MetSetDgDimReq = 0x2C,
        MetSetDgOdo = 0x2D,
        MetSetDgVehSpd = 0x2E,
        /// <summary>
        /// MetGetData, 0x2F, is the last code in the Met range and the only one named as a read.
        /// </summary>
        MetGetData = 0x2F,
        GpuShowBitmap = 0x30,
        GpuSetEnableVideo = 0x31,
        GpuSetVideo = 0x32,
        SetDefaults = 0xF0,
        Echo = 0xFA,
        GetVersion = 0xFB,
    }
}
