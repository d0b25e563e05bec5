using GALMEZA.CommonModels.Interfaces;
using Serilog;

namespace GALMEZA.Hardware.Devices;


/// <summary>
/// Defines the base type for vision lamp device instances (e.g. TDI ML65 31, AV1300, AV2100).
/// The class is designed to support pattern sending and lamp control options provided by 
/// the device. At the same time, pattern applications and lamp controls are defined generic
/// enough, so that derived class does _not_ need to worry about the pattern content, as the 
/// class will pass the necessary content to the specific implementation of the derived class
/// method, like <see cref="ParsePatternString(IVisionLightingPattern)"/> and others.
/// </summary>
public abstract class LightingDeviceBase
    : Device, IVisionLightingDevice
{
    public abstract int LightingChannelsCount { get; }


    public abstract string Conn { get; }


    public abstract void Connect();


    public abstract void Kill();


    /// <summary>
    /// Instructs the vision lighting device to switch to OFF state
    /// (meaning all the lighting channels are turned off by applying zero-valued
    /// pattern to them).
    /// </summary>
    public abstract void SetOffState();


    /// <summary>
    /// Builds the device command string for an empty pattern; a null address means the string is
    /// not tied to one address.
    /// </summary>
    public abstract string GenerateEmptyPatternString(int? address);


    /// <summary>
    /// The addresses this device accepts, which an unaddressed pattern is meant to reach.
    /// </summary>
    public abstract IEnumerable<int> GetAvailableAddresses();


    /// <summary>
    /// The check ApplyPatternSet uses to decide whether an addressed pattern is sent or skipped.
    /// </summary>
    public abstract bool IsAvailableAddress(int address);


    /// <summary>
    /// Sends the provided <see cref="IEnumerable{T}"/> of <see cref="IVisionLightingPattern"/>
    /// pattern instances to vision lamping device in synchronous fashion.
    /// </summary>
    /// <param name="patternSet">
    /// Defines the set of pattern instances to be sent to the lamp device.
    /// </param>
    /// <param name="arePercentageValues">
    /// Provides the information, whether <paramref name="patternSet"/> stores the pattern
    /// values as percentage values in range between 0 and 100, inclusively. This is 
    /// done for the sake of generalization, in case e.g. AV2300 device requests the 
    /// light intensity value in range between 0 and 1000, inclusively.
    /// </param>
    /// <param name="appliedPatternSet">
    /// Defines the collection of <see cref="IVisionLightingPattern"/> instances, that 
    /// have been <i>succesfully</i> parsed and applied to the vision lighting device.
    /// The instance follows the <paramref name="patternSet"/>, with the exception of
    /// the non-proccessed patterns, whose values would be out of range. All the patterns 
    /// that are valid for the device would be applied, however, meaning out-of-range
    /// patterns are skipped. The pattern is considered to be data-invalid, if it has 
    /// defined <see cref="IVisionLightingPattern.Address"/> property value, that 
    /// is not found as available address for the particular <see cref="LightingDeviceBase"/>.
    /// </param>
    /// <returns>
    /// <c>True</c> if and only if <b><i>all</i></b> the provided patterns were successfully 
    /// sent to the vision lighting device, and <paramref name="appliedPatternSet"/> has the same 
    /// elements as <paramref name="patternSet"/>. <c>False</c> otherwise.
    /// </returns>
    /// <exception cref="ArgumentNullException">
    /// Thrown when <paramref name="patternSet"/> is <c>null</c>.
    /// </exception>
    public bool ApplyPatternSet(
        IEnumerable<IVisionLightingPattern> patternSet, 
        bool arePercentageValues, 
        out IEnumerable<IVisionLightingPattern> appliedPatternSet)
    {
        // A null set throws here, before the out parameter is assigned.
        if (patternSet == null)
        {
            throw new ArgumentNullException(nameof(patternSet));
        }
        
        // The out parameter is assigned before any return so that every exit path leaves it set.
        appliedPatternSet = Enumerable.Empty<IVisionLightingPattern>();
        // An empty set counts as fully applied and returns true with an empty applied set, without
        // contacting the device.
        if (!patternSet.Any())
        {
            return true;    // already valid
        }
        var isEveryPatternAccepted = true;
        var validatedPatterns = new List<IVisionLightingPattern>();

        // Patterns are sent one at a time in enumeration order; a later duplicate address is sent
        // after the earlier one.
        foreach (var pattern in patternSet)
        {
            // The pattern string is produced before the address is checked, so ParsePatternString
            // also runs for patterns that are then skipped.
            var lampPatternString = ParsePatternString(pattern);
            // A pattern without an address goes to every available address and is always counted
            // as applied.
            if (pattern.Address == null)
            {
                // no address is specified - apply data to all available addresses
                SetNoAddressPattern(lampPatternString, arePercentageValues);
                validatedPatterns.Add(pattern);
            }
            else
            {
                // apply to specified address if it is valid
                var address = pattern.Address!.Value;
                // Unknown addresses are logged and skipped rather than thrown, so the remaining
                // patterns are still sent and the result turns false.
                if (!IsAvailableAddress(address))
                {
                    Log.Error(
                        "Pattern with address {Address} will be omitted. Address is not available for the device (Conn: {Connection}).",
                        address, Conn);
                    isEveryPatternAccepted = false;
                    continue;
                }

                // Only addresses that passed IsAvailableAddress reach SetAddressedPattern, which
                // relies on the caller for that check.
                SetAddressedPattern(address, lampPatternString, arePercentageValues);
                validatedPatterns.Add(pattern);
            }
        }

        // The applied set keeps the input order and leaves out only the patterns with unavailable
        // addresses.
        appliedPatternSet = validatedPatterns;
        // False when at least one addressed pattern was skipped; patterns without an address never
        // make this false.
        return isEveryPatternAccepted;
    }


    /// <summary>
    /// Sets the provided <paramref name="pattern"/> to all the available addresses on the lighting device.
    /// </summary>
    /// <param name="pattern">
    /// Defines the pattern, represented as <c>' '</c> - delimited values, where each number/percentage value represents
    /// pattern value for each of the supported channels for the specific vision lamping device sub-type.
    /// The values reflect the value for the same channel at different time, or the same channel of the lighting connected
    /// to different lighting address.
    /// </param>
    /// <param name="arePercentageValues">
    /// Provides the information, whether <paramref name="pattern"/> stores the pattern
    /// values as percentage values in range between 0 and 100, inclusively. This is
    /// done for the sake of generalization, in case e.g. AV2300 device requests the
    /// light intensity value in range between 0 and 1000, inclusively.
    /// </param>
    protected abstract void SetNoAddressPattern(string pattern, bool arePercentageValues);


    /// <summary>
    /// Sets the provided <paramref name="pattern"/> to the address defined by the <paramref name="address"/>.
    /// The caller of this method ensures, that the provided <paramref name="address"/> is valid and available.
    /// </summary>
    /// <param name="address">
    /// Defines the unique identifier of the addressed lighting device connected to the control hardware,
    /// that will be instructed to display the light pattern.
    /// </param>
    /// <param name="pattern">
    /// Defines the pattern to be displayed by the addressed lighting device.
    /// </param>
    /// <param name="arePercentageValues">
    /// Provides the information, whether <paramref name="pattern"/> stores the pattern
    /// values as percentage values in range between 0 and 100, inclusively. This is
    /// done for the sake of generalization, in case e.g. AV2300 device requests the
    /// light intensity value in range between 0 and 1000, inclusively.
    /// </param>
    protected abstract void SetAddressedPattern(int address, string pattern, bool arePercentageValues);


    /// <summary>
    /// Turns one pattern into the device string that the Set methods receive.
    /// </summary>
    protected abstract string ParsePatternString(IVisionLightingPattern patternSet);
}
