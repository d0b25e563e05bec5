namespace GALMEZA.Hardware.Models {
  /// <summary>
  /// Struct containing data regarding a read or write eeprom operation.
  /// </summary>
  /// <param name="err">Indicates the EepromProgrammerError Type of error. <see cref="EepromProgrammerError"/></param>
  /// <param name="address">Indicates the address in eeprom where the error happened.</param>
  /// <param name="expected">Indicates what was the expected value from read template file.</param>
  /// <param name="read">Indicates what was read from device.</param>
  /// <param name="msg">User readable message indicating what went wrong.</param>
  public struct EepromResult(EepromProgrammerError err, int address, byte expected, byte read, string msg) {
    /// <summary>
    /// Shortcut for a result carrying only an error code, by default None. Address, Expected and
    /// Read are 0 and Msg is empty.
    /// </summary>
    public EepromResult(EepromProgrammerError err = EepromProgrammerError.None) : this(err, 0, 0, 0, "") { }
    /// <include file="./docs.xml" path="doc/members[@name='class']/Err/*"/>
    public EepromProgrammerError Err { get; } = err;

    /// <include file="./docs.xml" path="doc/members[@name='class']/Address/*"/>
    public int Address { get; } = address;

    /// <include file="./docs.xml" path="doc/members[@name='class']/Expected/*"/>
    public byte Expected { get; } = expected;

    /// <include file="./docs.xml" path="doc/members[@name='class']/Read/*"/>
    public byte Read { get; } = read;

    /// <include file="./docs.xml" path="doc/members[@name='class']/Msg/*"/>
    public string Msg { get; } = msg;
  }
}
