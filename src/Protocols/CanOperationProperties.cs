namespace GALMEZA.Hardware.Protocols {
  /// <summary>
  /// Class that encapsulates the properties of an instance of CAN BUS operation (e.g. Read DID/SA, Data Dump, etc.)
  /// </summary>
  public class CanOperationProperties {
    /// <summary>
    /// Timeout in milliseconds to wait for RTR or answer frame over CAN bus.
    /// </summary>
    public int Timeout { get; set; }
    /// <summary>
    /// CAN ID of CAN operation (e.g. 0x7DF)
    /// </summary>
    public int ID { get; set; }
    /// <summary>
    /// CAN protocol DLC (e.g. 8)
    /// </summary>
    public int DLC { get; set; }

    /// <summary>
    /// Defaults are a 1000 ms timeout, a 29-bit style ID 0x14DAF160, and DLC 0. Callers are
    /// expected to overwrite DLC.
    /// </summary>
    public CanOperationProperties() {
      this.Timeout = 1000;
      this.ID = 0x14DAF160;
      this.DLC = 0x00;
    }
  }
}
