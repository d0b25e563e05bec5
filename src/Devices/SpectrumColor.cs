/*
 * Holds one color as three byte channels, each zero by default.
 */
namespace GALMEZA.Hardware.Devices;

public class SpectrumColor(byte ired = 0, byte igrn = 0, byte iblu = 0)
{
  public byte Red { get; set; } = ired;
  public byte Grn { get; set; } = igrn;
  public byte Blu { get; set; } = iblu;
}
