/*
 * Color set for ChromaSense; unlike the Devices-namespace ChromaColor, it adds Gray and
 * NotDefined.
 */
namespace GALMEZA.Hardware.Devices.ChromaSense;

public enum ChromaColor
{
    Red,
    Green,
    Blue,
    Amber,
    White,
    Gray,
    Off,
    NotDefined
}
