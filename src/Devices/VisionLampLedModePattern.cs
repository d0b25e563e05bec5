/*
 * Holds eight LED modes for the lamp. The base class enforces the count and parses a device reply
 * into the list; each constructor here then rejects any value that is not a defined
 * VisionLampLedMode, such as an unknown number from a reply. Each mode is rendered as its integer,
 * so ToString gives the numeric parameter list that the controller sends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;

namespace GALMEZA.Hardware.Devices
{
    /// <summary>
    /// Represents 8 led mode values for the vision lamp.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class VisionLampLedModePattern : VisionLampPatternBase<VisionLampLedMode>
    {
        public VisionLampLedModePattern(ICollection<VisionLampLedMode> collection)
            : base(collection)
        {
            ValidateElementsRange(Collection);
        }
        public VisionLampLedModePattern(string response)
            : base(response)
        {
            ValidateElementsRange(Collection);
        }

        protected override string ToParameterString(VisionLampLedMode value)
        {
            return ((int)value).ToString();
        }

        private static void ValidateElementsRange(IEnumerable<VisionLampLedMode> collection)
        {
            if (collection.Any(l => !Enum.IsDefined(l)))
            {
                throw new ArgumentException($"All led modes must be defined.", nameof(collection));
            }
        }
    }
}
