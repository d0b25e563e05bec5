namespace GALMEZA.Hardware.Devices;

/// <summary>
/// Display rotation / mirror options exposed to host applications.
/// </summary>
public enum RigelGpuRotation
{
    DefaultLandscape = 0,
    InvertedLandscape = 1,
    Portrait = 2,
    InvertedPortrait = 3,
    /// <summary>
    /// Mirrored values repeat the first four in order, offset by four.
    /// </summary>
    LandscapeMirrored = 4,
    LandscapeMirroredInverted = 5,
    PortraitMirrored = 6,
    PortraitMirroredInverted = 7
}
