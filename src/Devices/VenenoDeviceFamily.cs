/*
 * Lists four named device families plus Other, numbered 0 to 4.
 */
namespace GALMEZA.Hardware.Devices
{
    public enum VenenoDeviceFamily
    {
        Ampi = 0,
        Uirary = 1,
        Curare = 2,
        Prometheus = 3,
        Other = 4
    }
}
