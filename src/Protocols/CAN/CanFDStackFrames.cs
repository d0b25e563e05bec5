/*
 * Collects CAN FD frames in a list whose size FrameCount reports.
 */
namespace GALMEZA.Hardware.Protocols.CAN {
  public class CanFDStackFrames {
    private const int MAX_BYTES_PER_FD_FRAME = 64;
    public int FrameCount { get { return FDFrames.Count; } }
    public int DLC { get; set; }
    public List<CanFrame> FDFrames { get; set; }

    public CanFDStackFrames() {
      FDFrames = new List<CanFrame>();
    }
    public void AddFrame(CanFrame frame, bool paddingBytes) {
      // Padding swaps Data for a zeroed 64-byte array that holds the original bytes, so data
      // longer than 64 bytes makes Array.Copy throw.
      if (paddingBytes) {
        byte[] newData = new byte[MAX_BYTES_PER_FD_FRAME];
        Array.Copy(frame.Data, 0, newData, 0, frame.Data.Length);
        frame.Data = newData;
      }
      FDFrames.Add(frame);
    }
  }
}
