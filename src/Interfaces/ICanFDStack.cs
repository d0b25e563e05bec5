using GALMEZA.Hardware.Protocols;

namespace GALMEZA.Hardware.Interfaces;

/// <summary>
/// Define Hardware device with Single/Dual Can Stack capabilities.
/// Supports Classic Can and CAN FD.
/// </summary>
public interface ICanFDStack : ICanStack
{
    /// <summary>
    /// Takes the channel index and one frame to send once.
    /// </summary>
    void SendCANFDFrame(int canChannel, CanFrame outFrame);

    /// <summary>
    /// Sets the frame up to be sent repeatedly by the board.
    /// </summary>
    void SendPeriodicCANFDFrame(int canChannel, CanFrame outFrame);
}
