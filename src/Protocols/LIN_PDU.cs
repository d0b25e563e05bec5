namespace GALMEZA.Hardware.Protocols {
  /// <summary>
  /// Object that encapsulates LIN protocol's most basic layer data container.
  /// </summary>
  public class LIN_PDU {
    /// <summary>
    /// LIN PDU Error Codes.
    /// </summary>
    public enum ERROR : int {
      /// <summary>
      /// Denotes no error.
      /// </summary>
      NONE,

      /// <summary>
      /// Denotes a receive error.
      /// </summary>
      TIMEOUT_RX,

      /// <summary>
      /// Denotes a transmission error.
      /// </summary>
      TIMEOUT_TX,

      /// <summary>
      /// Denotes null received.
      /// </summary>
      NULL
    }
    /// <summary>
    /// Node Access Denotes.
    /// </summary>
    public byte NAD { get; set; }

    /// <summary>
    /// Protocol Control Information byte.
    /// </summary>
    public byte PCI { get; set; }

    /// <summary>
    /// Service Identifier.
    /// </summary>
    public byte SID { get; set; }

    /// <summary>
    /// Response Service Identifier.
    /// </summary>
    public byte RSID { get; set; }

    /// <summary>
    /// For functional (0x7F) adressing, this indicates how long to wait before next request.
    /// </summary>
    public byte SpacingTime { get; set; }

    /// <summary>
    /// Designates whether a wakeup request (32 LEVEL0) was received.
    /// </summary>
    public bool WakeupRequest { get; set; }

    /// <summary>
    /// Data Identifier. Blank Byte, NULL.
    /// </summary>
    public ushort DID { get; set; }

    /// <summary>
    /// Amount of bytes in the Data array portion of the LIN PDU.
    /// </summary>
    public short Size { get; set; }

    /// <summary>
    /// Array of bytes containing a portion of the LIN PDU.
    /// </summary>
    public byte[] Data;

    /// <summary>
    /// Data link layer error.
    /// </summary>
    public ERROR Error;

    /// <summary>
    /// A negative nad, which is the default, selects 0x7F. Other values are cast to byte, so 256
    /// wraps to 0.
    /// </summary>
    public LIN_PDU(int nad = -1) {
      if (nad < 0) {
        NAD = 0x7F;
      }
      else {
        NAD = (byte)nad;
      }
      PCI = 0;
      SID = 0;
      DID = 0;
      RSID = 0;
      Size = 0;
      Error = ERROR.NONE;
      // SpacingTime is not reset here and stays 0. Data always starts as 8 bytes while Size starts
      // at 0.
      Data = new byte[8];
      WakeupRequest = false;
    }
  }
}
