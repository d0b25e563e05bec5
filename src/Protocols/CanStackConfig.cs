/*
 * Plain settings container for a CAN stack: channel, address, ID, baud rate, timeout, separation
 * time and behaviour flags, with no logic of its own.
 */
namespace GALMEZA.Hardware.Protocols {
  public class CanStackConfig {
    public int Channel { get; set; }
    public int Address { get; set; }
    public int ID { get; set; }
    public int Baudrate { get; set; }
    public bool DelayACK_FC { get; set; }
    public bool UseRTR { get; set; }
    public bool UseFlowControl { get; set; }
    public bool WaitTimeoutFinish { get; set; }
    public bool LegacyMFRX { get; set; }
    public short Timeout { get; set; }
    public byte SeparationTime { get; set; }
    /// <summary>
    /// Sets every property except Channel and Address, which keep 0 until assigned separately.
    /// </summary>
    public CanStackConfig(int id, int baudrate, bool delayACK_FC,
        bool useRTR, bool useFlowControl,
        bool waitTimeoutFinish, bool legacyMFRX,
        short timeout, byte separationTime) {
      ID = id;
      Baudrate = baudrate;
      DelayACK_FC = delayACK_FC;
      UseRTR = useRTR;
      UseFlowControl = useFlowControl;
      WaitTimeoutFinish = waitTimeoutFinish;
      LegacyMFRX = legacyMFRX;
      Timeout = timeout;
      SeparationTime = separationTime;
    }

    /// <summary>
    /// All properties start at their type defaults here.
    /// </summary>
    public CanStackConfig() { }
  }
}
