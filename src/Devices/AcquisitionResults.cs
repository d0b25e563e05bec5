/*
 * Holds the timing results of an acquisition and formats them as one line of text.
 */
using System;

namespace GALMEZA.Hardware.Devices
{
    public class AcquisitionResults
    {
        public double HighTime { get; set; }
        public double LowTime { get; set; }
        public double Frequency { get; set; }
        public double DutyCycle { get; set; }

        public AcquisitionResults()
        {
            // All four values start at -1.0, and ToString prints -1 for any that are never
            // assigned.
            HighTime = -1.0;
            LowTime = -1.0;
            Frequency = -1.0;
            DutyCycle = -1.0;
        }

        public override string ToString()
        {
            // Times are rounded to 5 decimals and frequency to 2, while the duty cycle is printed
            // unrounded.
            return $"High Time: {Math.Round(HighTime, 5)}s, Low Time: {Math.Round(LowTime, 5)}s, Freq: {Math.Round(Frequency, 2)}Hz, DC: {DutyCycle}%";
        }
    }
}
