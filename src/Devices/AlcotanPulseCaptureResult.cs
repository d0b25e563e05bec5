/*
 * Holds the negative- and positive-transition pulse counts read back from one capture.
 */
namespace GALMEZA.Hardware.Devices;

public record AlcotanPulseCaptureResult(int PulseCountChNeg, int PulseCountChPos);
