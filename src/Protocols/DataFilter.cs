/*
 * Holds a mask, an ID, a Retick flag and a fixed 8-byte pattern.
 */
namespace GALMEZA.Hardware.Protocols {
  public class DataFilter {
    public bool Retick { get; set; }
    public byte Mask { get; set; }
    public int ID { get; set; }

    public byte[] Pattern = new byte[8];

    public DataFilter(bool retick, byte mask, int id, byte[] pattern) {
      Retick = retick;
      Mask = mask;
      ID = id;
      // Only the first 8 pattern bytes are kept, and a shorter pattern leaves the remaining bytes
      // zero.
      var patLen = pattern.Length > 8 ? 8 : pattern.Length;
      Array.Copy(pattern, 0, Pattern, 0, patLen);
    }

    public DataFilter() { }
  }
}
