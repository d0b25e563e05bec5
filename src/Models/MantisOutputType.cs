namespace GALMEZA.Hardware.Models
{
    /// <summary>
    /// Describes the available ports on the Gecko Android Interface. 
    /// This interface communicates through travellers for VOIP control.
    /// </summary>
    public enum MantisOutputType
    {
        /// <summary>
        /// The values are the port numbers on the interface.
        /// </summary>
        WriteProtect = 0,
        Reset = 1,
        Spare = 2
    }
}
