namespace GALMEZA.Hardware.Protocols {
  /// <summary>
  /// Object representing a single CAN frame.
  /// </summary>
  public class CanFrame {

    /* CAN ID of frame. */
    public int ID { get; set; }

    /* CAN frame DLC. */
    public int DLC { get; set; }

    /// <summary>
    /// Custom DLC defined by the user or property evaluator. This is only applicable to the 
    /// first frame sent over CAN, if the DLC auto-calculation type is chosen.
    /// </summary>
    public int CustomDLC { get; set; }

    /// <summary>
    /// Boolean indicating if frame will be sent periodically over CAN.
    /// </summary>
    public bool IsPeriodic { get; set; }

    /// <summary>
    /// If periodic, indicates the layer (slot) of periodic frame.
    /// </summary>
    public byte Slot { get; set; }

    /// <summary>
    /// If periodic, indicates the repetition period of frame.
    /// </summary>
    public int Period { get; set; }

    /// <summary>
    /// Amount of time to wait for RTR or response from ECU.
    /// </summary>
    public int Timeout { get; set; }
    /// <summary>
    /// Fixed 8-byte buffer matching a classic CAN payload. The object initializer allocates it even
    /// for the parameterless constructor, so it is never null unless replaced.
    /// </summary>
    public byte[] Data = new byte[8];
    public CanFrame(int id, int dlc, int customDLC, bool isPeriodic, byte slot, int period, int timeout, byte[] data) {
      this.ID = id;
      this.DLC = dlc;
      this.CustomDLC = customDLC;
      this.IsPeriodic = isPeriodic;
      this.Slot = slot;
      this.Period = period;
      this.Timeout = timeout;
      // Input longer than 8 bytes is silently truncated. Shorter input leaves the remaining bytes
      // zero, so an empty array yields eight zero bytes.
      var datLen = data.Length > 8 ? 8 : data.Length;
      Array.Copy(data, 0, Data, 0, datLen);
    }

    /// <summary>
    /// Leaves every property at its default (zero or false) with an 8-byte zeroed Data.
    /// CreateFrames relies on this to build placeholder frames.
    /// </summary>
    public CanFrame() { }
  }
}
