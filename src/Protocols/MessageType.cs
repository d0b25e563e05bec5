namespace GALMEZA.Hardware.Protocols
{
    /// <summary>
    /// Represents a memory stack protocol container exchange type.
    /// </summary>
    public enum MessageType
    {
        /// <summary>
        /// The numeric value tells the device what kind of container is being exchanged, so it must
        /// match the firmware.
        /// </summary>
        CanFrame = 0,
        CanStackFrames = 1,
        LinFrame = 2,
        CanFDFrame = 3,
    }
}
