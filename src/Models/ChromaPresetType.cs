namespace GALMEZA.Hardware.Models
{
    /// <summary>
    /// Definition of available presets to change the static lighting based on the station status.
    /// </summary>
    public enum ChromaPresetType
    {
        /// <summary>
        /// Station states, in order, that map to a static lighting preset.
        /// </summary>
        Default,
        Idle,
        Testing,
        TestPassed,
        TestFailed
    }
}
