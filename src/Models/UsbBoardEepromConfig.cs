namespace GALMEZA.Hardware.Models {
  /// <summary>
  /// Conatiner with multiple properties regarding communication with eeprom from a custom USB board.
  /// </summary>
  /// <param name="eepromCommType">Denotes Eeprom type of communication.</param>
  /// <param name="memSize">Denotes Eeprom Memory size.</param>
  /// <param name="bitAccess">Denotes how many bits can't be accessed at the same time.</param>
  /// <param name="pageSize">Denotes how many pages can be access at the same time from the board.</param>
  /// <param name="useWordAddress">Denotes if we use two bytes to mark addresses.</param>
  /// <param name="eepromAccessType">Denotes if we use random access or sequential access.</param>
  public struct UsbBoardEepromConfig(EepromCommType eepromCommType, int memSize, byte bitAccess, int pageSize, bool useWordAddress, EepromAccessType eepromAccessType, EepromEndianness eepromEndianness) {
    /// <include file="./docs.xml" path="doc/members[@name='class']/EepromCommType/*"/>
    public EepromCommType EepromCommType { get; } = eepromCommType;

    /// <include file="./docs.xml" path="doc/members[@name='class']/MemSize/*"/>
    public int MemSize { get; } = memSize;

    /// <include file="./docs.xml" path="doc/members[@name='class']/BitAccess/*"/>
    public byte BitAccess { get; } = bitAccess;

    /// <include file="./docs.xml" path="doc/members[@name='class']/PageSize/*"/>
    public int PageSize { get; } = pageSize;

    /// <include file="./docs.xml" path="doc/members[@name='class']/UseWordAddress/*"/>
    public bool UseWordAddress { get; } = useWordAddress;

    /// <include file="./docs.xml" path="doc/members[@name='class']/EepromAccessType/*"/>
    public EepromAccessType EepromAccessType { get; } = eepromAccessType;

    /// <include file="./docs.xml" path="doc/members[@name='class']/EepromEndianness/*"/>
    public EepromEndianness EepromEndianness { get; } = eepromEndianness;
  }
}
