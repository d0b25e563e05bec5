// Stand-in for the maker's GALMEZA.CommonModels.Enums (not available): I/O device kinds and output types.
namespace GALMEZA.CommonModels.Enums
{
    /// <summary>
    /// Kind of I/O device behind a controller; travels as one byte on the wire.
    /// </summary>
    public enum IODeviceType : byte
    {
        AnalogInputDevice = 0,
        AnalogOutputDevice = 1,
        DigitalInputDevice = 2,
        DigitalOutputDevice = 3,
        ModbusRegisterDevice = 4,
        Veneno = 5
    }

    public enum IOType
    {
        Binary,
        Relay,
        Sink,
        Source
    }
}
