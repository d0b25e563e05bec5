using System.Runtime.Versioning;

namespace GALMEZA.Hardware.Devices;


/// <summary>
/// Defines the base type for scalable vision lamp pattern instances.
/// Classes derived from <see cref="ScalableVisionLampPatternBase"/> define types 
/// representing the actively modifiable, non-disabled lamp patterns, whose values 
/// are represented by integer numbers. Their value need to be bounded by the specific
/// known bounds. Therefore, the class defines <see cref="MinValue"/> and 
/// <see cref="MaxValue"/> properties as pattern property constraints. The class 
/// derived from this class that defines concrete vision lamp pattern, should provide 
/// implementation of the bounds in its implementation of the properties above.
/// In addition, the derived classes have option to input the pattern values either as 
/// an ordered collection or string representation of comma-separated list of 
/// integer values. Optionally, the values can be provided as a percentage, where the 
/// value '0' represents the lowest/dimmest light level and the value '100' represents 
/// the highest/brightest possible light level. The derived class is obliged to 
/// implement aforementioned double constructor logic, which takes into account whether 
/// the provided pattern values are provided in percentage format and perform a 
/// conversion of such values to the inner integer-based range, if needed.
/// </summary>
[SupportedOSPlatform("windows")]
public abstract class ScalableVisionLampPatternBase : VisionLampPatternBase<int>
{

    /// <summary>
    /// Lower bound of the device range; raw values below it are clamped up to it.
    /// </summary>
    protected abstract int MinValue { get; }


    /// <summary>
    /// Upper bound of the device range; percentage 100 maps onto this value.
    /// </summary>
    protected abstract int MaxValue { get; }


    protected ScalableVisionLampPatternBase(string response, bool arePercentageValues) : base(response)
    {
        ValidateInputRangeAndRescaleIfNeeded(arePercentageValues);
    }

    protected ScalableVisionLampPatternBase(ICollection<int> collection, bool arePercentageValues)
        : base(collection)
    {
        ValidateInputRangeAndRescaleIfNeeded(arePercentageValues);
    }


    /// <summary>
    /// Runs from both constructors after the base type has filled Collection, replacing it with the
    /// clamped and, for percentages, rescaled values.
    /// </summary>
    private void ValidateInputRangeAndRescaleIfNeeded(bool arePercentageValues)
    {
        var minValue = arePercentageValues ? 0 : MinValue;
        var maxValue = arePercentageValues ? 100 : MaxValue;
        // Clamping happens before any rescaling, so percentage input is bounded to 0..100 first;
        // raw input is bounded to MinValue..MaxValue and never rescaled.
        Collection = GetClampedCollection(collection: Collection, minValue, maxValue);

        if (arePercentageValues)
        {
            Collection = GetRescaledCollection(collection: Collection);
        }
    }


    private IReadOnlyList<int> GetRescaledCollection(IReadOnlyList<int> collection)
    {
        return collection.Select(ScaleToNonPercentageFormat).ToList();
    }


    /// <summary>
    /// Rescales a clamped percentage onto the device range using only MaxValue, so 50 with MaxValue
    /// 1000 gives 500; the result is clamped again because MinValue may be above zero.
    /// </summary>
    protected virtual int ScaleToNonPercentageFormat(int percentageValue)
    {
        // should be easily overriden for monochrome pattern types
        return (int)Math.Clamp(
            value: Math.Round((percentageValue / 100.0) * MaxValue),
            min: MinValue,
            max: MaxValue);
    }


    /// <summary>
    /// Returns a new list in input order, clamping each value into minValue..maxValue inclusive;
    /// empty input gives an empty list.
    /// </summary>
    protected static IReadOnlyList<int> GetClampedCollection(IEnumerable<int> collection, int minValue,
        int maxValue)
    {
        return collection.Select(v => Math.Clamp(value: v, minValue, maxValue)).ToList();
    }
}
