/*
 * SendReceiveOverEth sends TxData and RxData's length, each length cast to one byte, and returns
 * the reply in a new frame.
 */
namespace GALMEZA.Hardware.Devices;

/// <summary>DarkWizard Frame to Send.</summary>
public class DW_ServerFrame
{
    public DW_ServerFrame()
    {
        TxData = new byte[64];
        RxData = new byte[64];
        WaitResponse = false;
    }

    public DW_ServerFrame(byte[] txData, byte[] rxData, bool waitResponse)
    {
        TxData = txData;
        RxData = rxData;
        WaitResponse = waitResponse;
    }

    /// <summary>
    /// At most 61 bytes fit after the three header bytes of the 64-byte request.
    /// </summary>
    public byte[] TxData;
    public byte[] RxData;
    public bool WaitResponse;
}
