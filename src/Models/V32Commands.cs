using System;

namespace GALMEZA.Hardware.Models
{
    /// <summary>
    /// Represents the available commands in the GALMEZA V32 protocol in order of their official code (1 = GetDeviceCount)
    /// </summary>
    public enum V32Commands
    {
        //Original V32 COMMANDS
        //Device Info Commands Starting at 00x1            
        GetDeviceCount = 0x01,
        /// <summary>
        /// Each value is the protocol opcode on the wire. Renumbering any of them breaks
        /// communication with the firmware.
        /// </summary>
        GetModuleInfo = 0x02,

        //State Machine Commands Starting at 0x03            
        SMstart = 0x03,
        SMsignalGet = 0x04,
        SMsignalSet = 0x05,
        /// <summary>
        /// GetTxferStatus sits at 0x0F, outside the 0x03 to 0x05 state-machine run, but it is still
        /// listed in that group.
        /// </summary>
        GetTxferStatus = 0x0F,

        //Digital IO Control Commands Starting at 0x10            
        GetInputPort = 0x10,
        SetInputEvent = 0x11,
        GetInputBit = 0x12,
        /// <summary>
        /// Output commands start at 0x20, while input commands stay at 0x10 to 0x12.
        /// </summary>
        SetOutputPort = 0x20,
        GetOutputPort = 0x21,
        SetOutputBit = 0x22,
        GetOutputBit = 0x23,
        ToggleOutput = 0x24,
        SetAurigaPort = 0x2F,
        /// <summary>
        /// SetRgbModule uses 0x30 even though it is listed under digital IO.
        /// </summary>
        SetRgbModule = 0x30,

        //RAM Memory Control Commands (commands starting at 0x40)            
        RamMemoryReadByte = 0x40,
        RamMemoryWriteByte = 0x41,
        RamMemoryReadArray = 0x42,
        RamMemoryWriteArray = 0x43,
        RamMemoryClear = 0x44,

        //WIP (commands starting at 0x70)
        ScorpionGreenSetRelay = 0x72,

        //Lighting Configuration (commands starting at 0x80)            
        DeleteLightingLayerIndexed = 0x80,
        DeleteAllLightingLayers = 0x81,
        CreateLightingLayer = 0x82,
        CreateLightingLayerIndexed = 0x83,
        SetGammaCorrection = 0x84,

        //Management Commands starting at 0xF0            
        Shutdown = 0xF0,
        InvokeBootloader = 0xF9,
        Echo = 0xFA,
        ClientSetParameter = 0xFB,
        ClientStop = 0xFC
    }
}
