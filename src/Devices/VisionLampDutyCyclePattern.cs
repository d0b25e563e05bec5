using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;

namespace GALMEZA.Hardware.Devices
{
    /// <summary>
    /// Represents 8 duty-cycle values for the vision lamp.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class VisionLampDutyCyclePattern : ScalableVisionLampPatternBase
    {
        /// <summary>
        /// Taken from the controller so pattern values and single duty-cycle values share the
        /// 0..255 limits.
        /// </summary>
        protected override int MinValue => VisionLampController.MinDutyCycleValue;
        protected override int MaxValue => VisionLampController.MaxDutyCycleValue;

        public VisionLampDutyCyclePattern(ICollection<int> collection, bool arePercentageValues = false)
            : base(collection, arePercentageValues) { }

        /// <summary>
        /// Generates the pattern based on the vision lamp response string
        /// </summary>
        public VisionLampDutyCyclePattern(string response, bool arePercentageValues = false)
            : base(response, arePercentageValues) { }

        /// <summary>
        /// Generates a pattern of 8 0 duty-cycle values
        /// </summary>
        public static VisionLampDutyCyclePattern GenerateEmptyPattern()
        {
            // Eight zeros, one per channel, so the base count check passes. ToString gives "0 0 0
            // 0 0 0 0 0".
            return new VisionLampDutyCyclePattern(Enumerable.Repeat(0, VisionLampController.NumberOfChannels).ToList());
        }
    }
}
