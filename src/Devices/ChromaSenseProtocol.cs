using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GALMEZA.Hardware.Devices;

public class LedsConfig
{
    #region Properties

    [JsonPropertyName("NumLeds")]
    public int NumLeds { get; set; } // Family dependant: <1, 3, 8>

    [JsonPropertyName("NumPatterns")]
    public int NumPatterns { get; set; } // Family dependant: <1 ... 6)

    /// <summary>
    /// Several JSON names contain spaces, so renaming these attributes breaks existing config
    /// files.
    /// </summary>
    [JsonPropertyName("Off boundary")]
    public int OffBoundary { get; set; } // Minimum intensity value for Led to consider as ON

    [JsonPropertyName("White boundary")]
    public double WhiteBoundary { get; set; } // Fraction of Hue radius: [0 ... 0.5) 

    [JsonPropertyName("Intensity boundary")]
    public double IntensityBoundary { get; set; } // Intensity:  [0 ... 1)

    [JsonPropertyName("Low Intensity boundary")]
    public double LowIntensityBoundary { get; set; } // It should be the lowest limit for a LED to be "Low Intensity" 

    [JsonPropertyName("High Intensity boundary")]
    public double HighIntensityBoundary { get; set; } // It should be the lowest limit for a LED to be "High Intensity" 

    #endregion
} // LedsConfig

public class UserColor
{
    #region Properties

    /// <summary>
    /// The JSON key "HiLimit" differs from the property name.
    /// </summary>
    [JsonPropertyName("HiLimit")]
    public double HighLimit { get; set; }

    [JsonPropertyName("LowLimit")]
    public double LowLimit { get; set; }

    [JsonPropertyName("Name")]
    public string Name { get; set; } = null!;

    #endregion
} // UserColor

/// <summary>
/// Class to handle ChromaSense configuration.
/// </summary>
public class ChromaSenseJsonConfig
{
    #region Properties

    [JsonPropertyName("LEDS_CONFIG")]
    public LedsConfig LedsConfig { get; set; } = null!;

    [JsonPropertyName("UserColors")]
    public List<UserColor> UserColors { get; set; } = null!;

    #endregion
} // ChromaSenseJsonConfig

public class ChromaValues
{
    #region Properties

    public int Red { get; set; }
    public int Green { get; set; }
    public int Blue { get; set; }
    public int Intensity { get; set; }
    public string LedName { get; set; }

    public int Index { get; set; }

    #endregion

    #region Constructors

    /// <summary>
    /// Index -1 and "No name" mark a reading not yet assigned to an LED.
    /// </summary>
    public ChromaValues() => (Index, LedName) = (-1, "No name");

    public ChromaValues(int red, int green, int blue, int intensity) =>
        (Red, Green, Blue, Intensity, Index, LedName) =
        (red, green, blue, intensity, -1, "No name");

    #endregion
} // ChromaValues

public class ChromaPatterns
{
    #region Properties

    /// <summary>
    /// The outer list holds patterns and each inner list holds the per-LED values for one pattern.
    /// </summary>
    public List<List<ChromaValues>> Patterns { get; set; }

    #endregion

    #region Constructors

    public ChromaPatterns() => Patterns = [];

    #endregion
} // ChromaPatterns

public class ChromaReadings
{
    public List<List<ChromaValues>> Readings { get; set; }

    public ChromaReadings() => Readings = [];
} // ChromaReadings

/// <summary>
/// 360 Hue color wheel
/// </summary>
/// <param name="Hue">value between 0 and 360</param>
/// <param name="Saturation">value between 0 and 1</param>
/// <param name="Luminance">value between 0 and 1</param>
public class HSL
{
    #region Properties

    public double Hue { get; set; }
    public double Saturation { get; set; }
    public double Luminance { get; set; }

    #endregion

    #region Constructors

    public HSL() => (Hue, Saturation, Luminance) = (0, 0, 0);

    #endregion

    #region Conversion

    // Degs - Radians

    public static double HueToRadians(double hue) => hue / 180.0 * Math.PI;
    /// <summary>
    /// This is the inverse of HueToRadians. For example, π gives 180.
    /// </summary>
    public static double HueToDegrees(double hue) => hue * 180.0 / Math.PI;

    #endregion
} // HSL

public class HueLimit
{
    #region Properties

    public double HighLimit { get; set; }
    public double LowLimit { get; set; }
    public string ColorName { get; set; }

    #endregion

    #region Constructors

    public HueLimit() { }

    public HueLimit(double highLimit, double lowLimit, string colorName) =>
        (HighLimit, LowLimit, ColorName) = (highLimit, lowLimit, colorName);

    #endregion
} // HueLimit
