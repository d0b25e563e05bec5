namespace GALMEZA.Hardware.Protocols {
  /// <summary>
  /// Object containing all the frames to create a message for STACK processing.
  /// </summary>
  public class CanStackFrame {

    /// <summary>
    /// Constant variable indicating up to how many CAN frames we will hold in memory.
    /// </summary>
    public const int CAN_FRAMES_MAX = 256;

    /// <summary>
    /// Numbers of frames calculated from DLC.
    /// </summary>
    public int NumFrames { get; set; }

    /// <summary>
    /// Container for larger-than-7-byte-of-data payload several CAN frames.
    /// </summary>
    public List<CanFrame> Frames { get; set; }

    public CanStackFrame() {
      Frames = new List<CanFrame>();
      NumFrames = 0;
    }
    /// <summary>
    /// Delete existing frames. Populate the collection with a number of frames according to NumFrames.
    /// </summary>
    public void CreateFrames() {
      Frames.Clear();
      for (int i = 0; i < NumFrames; i++) {
        Frames.Add(new CanFrame());
      }
    }
    /// <summary>
    /// Reads a 12-bit length from the low nibble of byte 0 plus byte 1. For example 0x01,0x14 gives
    /// length 276. The raw array is split over the frames: the first takes bytes 0-7 (the length
    /// and six data bytes), each later one seven bytes from its index 1.
    /// </summary>
    public static CanStackFrame CreateCanStackFrames(byte[] data, 
      int id, int timeout, int canVersion) {
      var stackFrames = new CanStackFrame();
      // Need at least two bytes to read the length. A one-byte or empty array throws, and a null
      // array throws NullReferenceException.
      if (data.Length < 2) {
        throw new InvalidOperationException("CAN data payload is less than two bytes."); ;
      }
      var length = ((data[0] & 0x0F) << 8) + data[1];
      bool singleFrame = false;
      int numFrames = 1;
      if (length <= 7) {
        singleFrame = true;
      }
      int remainder = 0;
      if (!singleFrame) {
        //calculate numFrames only for MF communication.
        remainder = (length + 2 - 8) % 7;
        int remainderDivisible = remainder > 0 ? 1 : 0;
        numFrames = 1 + remainderDivisible + ((length + 2 - 8) / 7);
      }
      stackFrames.NumFrames = numFrames;
      stackFrames.CreateFrames();
      //calculate custom DLC, based on how many free/unused bytes we have in the last CF (Spec 3.2).
      int customDLC = 0;
      // customDLC counts the unused bytes in the last consecutive frame. For length 21: remainder
      // 1, so customDLC 6. It stays 0 for single frames or exact multiples.
      if (7 - remainder != 7 && !singleFrame) {
        customDLC = 7 - remainder;
      }
      // CustomDLC stores the raw payload length. The padding is added to DLC only when canVersion
      // is below 2.
      stackFrames.Frames[0].CustomDLC = length;
      stackFrames.Frames[0].DLC = length + (canVersion < 2 ? customDLC : 0);
      Helpers.MsgUtils.FillData(stackFrames, data, 0, data.Length);
      stackFrames.Frames[0].ID = id;
      stackFrames.Frames[0].Timeout = timeout;
      return stackFrames;
    }
  }
}
