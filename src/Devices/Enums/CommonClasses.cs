namespace GALMEZA.Hardware.Devices.Enums;

/// <summary>
/// Must match order of array  "AmpiCommands" in AMPI.C
/// </summary>
public enum AmpiCmd
{
    Reset = 0x0000,
    ReadInputs,
    ReadInput,
    DisableReportIdle,
    EnableReportIdle,
    ReadReportIdleState,
    GetAddress = 8,
    GetInfo
}

/// <summary>
/// Must match order of array  "CurareCommands" in CURARE.C
/// </summary>
public enum CurareCmd
{
    Reset = 0x0000,
    OutputPinSet,
    OutputPortSet,
    OutputPortGet,
    /// <summary>
    /// Values 4 to 7 are unused here, and OutputPinToggleOnce becomes 10.
    /// </summary>
    GetAddress = 8,
    GetInfo,
    OutputPinToggleOnce
}

/// <summary>
/// Must match order of array  "UiraryCommands" in UIRARY.C
/// </summary>
public enum UiraryCmd
{
    Reset = 0x0000,
    OutputPinSet,
    OutputPortSet,
    OutputPortGet,
    OutputPinToggle,
    OutputPinUndoToggle,
    OutputPinIsInToggle,
    OutputPortIsInToggle,
    GetAddress = 8,
    GetInfo,
    OutputPinToggleOnce
}
