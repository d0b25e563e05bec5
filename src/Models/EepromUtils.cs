/*
 * Enums for EEPROM work: byte or word access width, SPI or Microwire bus, byte order, and
 * programmer error codes.
 */
using System;

namespace GALMEZA.Hardware.Models
{
    public enum EepromAccessType
    {
        Byte = 0,
        Word = 1
    }
    public enum EepromCommType
    {
        /// <summary>
        /// For SPI EEPROMs
        /// </summary>
        Spi,
        /// <summary>
        /// For microwire EEPROMs
        /// </summary>
        Microwire
    }
    public enum EepromEndianness
    {
        Little,
        Big
    }
    /// <summary>
    /// None is 0, so a zero code means no error; the other codes run from 1 to 8.
    /// </summary>
    public enum EepromProgrammerError
    {
        None = 0,
        Parser = 1,
        Fileio = 2,
        Verification = 3,
        Timeout = 4,
        TargetIsBusy = 5,
        SDcard = 6,
        WriteProtected = 7,
        BufferLengthExceeded = 8
    }
}
