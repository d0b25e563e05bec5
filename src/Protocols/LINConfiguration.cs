namespace GALMEZA.Hardware.Protocols {
  /// <summary>
  /// Configuration object of LIN BUS device.
  /// </summary>
  public class LINConfiguration {
    /// <summary>
    /// Channel mask enabled for this configuration. E.g. 0x01 or 0b00000001 for Channel 0 being ON and the rest off.
    /// </summary>
    public byte ChannelMask { get; set; }
    /// <summary>
    /// Baudrate of the configuration. e.g. 19200.
    /// </summary>
    public int Baudrate { get; set; }
    /// <summary>
    /// Boolean indicating usage of enhanced checksum.
    /// </summary>
    public bool UseEnhancedChecksum { get; set; }

    /// <summary>
    /// Defaults are all channels off (mask 0), 19200 baud, and enhanced checksum.
    /// </summary>
    public LINConfiguration() {
      ChannelMask = 0;
      Baudrate = 19200;
      UseEnhancedChecksum = true;
    }
  }
}
