namespace GALMEZA.Hardware.Models
{
    /// <summary>
    /// Definition of the available animation types that can be mapped to the LED RGB.
    /// </summary>
    public enum ChromaFXType
    {
        /// <summary>
        /// Values start at 0 and count up to Xmas at 6. FadeIn is pinned to 8, so 7 is unused. Fire
        /// and Rainbow are pinned to 15 and 16. These numbers go to the device, so the explicit
        /// values must not move.
        /// </summary>
        Static,
        SpectrumCycle,
        Sparkle,
        Breathe,
        Wave,
        Organic,
        Xmas,
        FadeIn = 8,
        FadeOut,
        Matrix,
        Balls,
        Warning,
        Fire = 15,
        Rainbow = 16
    }

}
