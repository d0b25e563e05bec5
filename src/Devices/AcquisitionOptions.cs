/*
 * Holds the settings for one acquisition: whether to wait for a pulse and on which input pin, a
 * settling time in milliseconds, a BaseTime, a reading count and a period range. One constructor
 * takes every value and the other supplies fixed defaults.
 */
using static GALMEZA.Hardware.Devices.Alcotan;

namespace GALMEZA.Hardware.Devices
{
    public class AcquisitionOptions
    {
        public bool WaitPulse { get; set; }
        public byte CheckPulseInPin { get; set; }
        public double SettlingTimeMs { get; set; }
        public BaseTime BaseTime { get; set; }
        public int Readings { get; set; }
        public double PeriodMax { get; set; }
        public double PeriodMin { get; set; }
        public AcquisitionOptions(bool waitPulse, byte checkPulseInPin, double settlingTimeMs, BaseTime baseTime, int readings, double periodMax, double periodMin)
        {
            WaitPulse = waitPulse;
            CheckPulseInPin = checkPulseInPin;
            SettlingTimeMs = settlingTimeMs;
            BaseTime = baseTime;
            Readings = readings;
            PeriodMax = periodMax;
            PeriodMin = periodMin;
        }

        /// <summary>
        /// The defaults ask for a single reading and set both period limits to 0.0.
        /// </summary>
        public AcquisitionOptions()
        {
            WaitPulse = false;
            CheckPulseInPin = 0;
            SettlingTimeMs = 1.0;
            BaseTime = BaseTime.bt375KHz;
            Readings = 1;
            PeriodMax = 0.0;
            PeriodMin = 0.0;
        }
    }
}
