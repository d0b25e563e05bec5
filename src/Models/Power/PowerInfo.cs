namespace GALMEZA.Hardware.Models.Power;

/// <summary>
/// One reading of the Leviathan measurement block, as returned by <c>LeviathanController.GetAllInfo</c>.
/// </summary>
public record PowerInfo(double ActiveTime, double LineVoltage, double Frequency, double Current, double Power);
