/*
 * Holds one set of diagnostic readings: three temperatures, several voltages, two currents and two
 * byte-sized power flags. It has no logic, so callers set and read the properties directly.
 */
namespace GALMEZA.Hardware.Models
{

    public class XocDiagnostics
    {
        public double Temp0 { get; set; }
        public double Temp1 { get; set; }
        public double Temp2 { get; set; }

        public double Voltage24VL { get; set; }
        public double Voltage5VL { get; set; }
        public double Voltage3V3L { get; set; }
        public double VBAT { get; set; }
        public double Voltage24VF { get; set; }
        public double Voltage5VF { get; set; }

        public double Current24VL { get; set; }
        public double Current24VF { get; set; }

        public byte PowerGoodL { get; set; }
        public byte PowerGoodF { get; set; }
    }
}
