using Serilog;

namespace GALMEZA.Hardware.Models {
  /// <summary>
  /// Static class containing methods concerning message assembly for GALMEZA MCUs.
  /// </summary>
  public static class GALMEZAMessageAssembler {
    /// <summary>
    /// Hex value of STX (Start of TX)
    /// </summary>
    public const byte MessageStart = 0x02;
    /// <summary>
    /// Hex value of ETX (End of TX)
    /// </summary>
    public const byte MessageEnd = 0x03;
    /// <summary>
    /// STX, length byte, and one header byte before the payload. Disassembly reads data from offset
    /// 3.
    /// </summary>
    public const int ControlBytesCount = 3;

    /// <summary>
    /// Assembles a single byte into an GALMEZA MCU's valid protocol frame.
    /// </summary>
    /// <param name="payload">1-byte payload.</param>
    /// <param name="destination">Span destination where assembled message will be.</param>
    /// <param name="addEtxChk">Boolean indicating if ETX and Checksum should be added to frame.</param>
    /// <returns>Count of bytes assembled into destination Span.</returns>
    public static int AssembleMessage(byte payload, Span<byte> destination, bool addEtxChk = false) {
      // Calculate total message length: STX (1 byte) + COMM_LEN (2 bytes) + payload (1 byte) + ETX (1 byte) + CHKSUM (1 byte)
      const int dataLength = 1;
      // Evaluates to 6, with ETX at 4 and the checksum at 5. The guard therefore requires room for
      // ETX and checksum even when addEtxChk is false.
      const int totalLength = 3 + dataLength + 2; // STX + COMM_LEN + payload + ETX + CHKSUM
      
      if (destination.Length < totalLength)
        throw new ArgumentException("Destination buffer too small.", nameof(destination));

      int index = 0;
      destination[index++] = MessageStart;
      destination[index++] = (byte)dataLength;
      // The payload goes at index 2, then index skips one more byte. Destination[3] stays
      // unwritten, matching the 3-byte header used by disassembly.
      destination[index++] = payload;
      index += dataLength;

      if (addEtxChk) {
        destination[index++] = MessageEnd;
        // Calculate checksum over STX + COMM_LEN + payload
        byte checksum = CalculateChecksum(destination[0..(dataLength + 2)]);
        destination[index++] = checksum;
      }

      return index;
    }
    public static int AssembleMessage(ReadOnlySpan<byte> payload, int txLen, Span<byte> destination, bool addEtxChk = false) {
      if (payload.IsEmpty) {
        throw new ArgumentException("Payload cannot be empty.", nameof(payload));
      }
      // txLen of -1 means use the whole payload. Otherwise the length byte carries txLen,
      // truncated to a byte when it exceeds 255.
      int dataLen = txLen == -1 ? payload.Length : txLen;

      int totalLength = 3 + dataLen + 1; // 3 control bytes (STX + COMM_LEN) + payload + 1 checksum
      if (destination.Length < totalLength) {
        throw new ArgumentException("Destination buffer too small.", nameof(destination));
      }

      int index = 0;
      destination[index++] = MessageStart;
      destination[index++] = (byte)dataLen;
      try {
        // The first dataLen payload bytes land at index 2, while the reader expects data at 3. A
        // failed copy is logged and thrown again, so no partly filled frame is returned.
        payload[..dataLen].CopyTo(destination[index..]);
      }
      catch (Exception ex) {
        Log.Error(ex, "something broke");
        throw;
      }
      index += dataLen;
      if (addEtxChk) {
        destination[index++] = MessageEnd;
        // Calculate checksum over STX + COMM_LEN + payload (2 + dataLen bytes)
        byte checksum = CalculateChecksum(destination[0..(dataLen + 2)]);
        destination[index++] = checksum;
      }
      return index;
    }
    /// <summary>
    /// Two's-complement checksum, so adding it to the covered bytes gives 0 mod 256. For the bytes
    /// 02 01 05, the sum is 0x08 and the checksum is 0xF8.
    /// </summary>
    private static byte CalculateChecksum(ReadOnlySpan<byte> data) {
      byte sum = 0x00;

      foreach (var b in data) {
        sum = (byte)(sum + b);
      }

      return (byte)(~sum + 1);
    }
    /// <summary>
    /// Returns a view into rx, not a copy. A zero length byte returns an empty span.
    /// </summary>
    public static Span<byte> DisassembleMessage(Span<byte> rx) {
      if (rx.Length < ControlBytesCount) {
        throw new InvalidOperationException("RX message too small.");
      }
      if (rx[0] != MessageStart) {
        Log.Error("Invalid STX sequence: {RX}", Convert.ToHexString(rx[0..ControlBytesCount]));
        throw new InvalidOperationException($"Invalid STX byte: {rx[0]}");
      }
      int datalen = rx[1];
      if (datalen == 0) { return default; }
      // Needs 3 header bytes plus datalen. Trailing ETX and checksum are neither required nor
      // checked.
      if (rx.Length < ControlBytesCount + datalen) {
        throw new InvalidOperationException("RX message truncated.");
      }
      return rx.Slice(ControlBytesCount, datalen);
    }
    
    /// <summary>
    /// Disassembles a received GALMEZA MCU avalid protocol frame into its DATA portion.
    /// </summary>
    /// <param name="rx">A span containing a valid GALMEZA MCU protocol frame.</param>
    /// <param name="payload">Span that will be populated with DATA portion of frame.</param>
    /// <returns>Count of bytes in payload.</returns>
    public static int DisassembleMessage(ReadOnlySpan<byte> rx, Span<byte> payload) {
      if (rx.Length < ControlBytesCount) {
        throw new InvalidOperationException("RX message too small.");
      }

      if (rx[0] != MessageStart) {
        Log.Error("Invalid STX sequence: {RX}", Convert.ToHexString(rx[0..ControlBytesCount]));
        throw new InvalidOperationException($"Invalid STX byte: {rx[0]}");
      }

      int dataLen = rx[1];
      if (dataLen == 0) { return 0; }

      // Needs 3 header bytes plus dataLen in rx, and dataLen bytes of room in payload.
      if (rx.Length < ControlBytesCount + dataLen) {
        throw new InvalidOperationException("RX message truncated.");
      }
      if (payload.Length < dataLen) {
        throw new ArgumentException("Payload buffer too small.", nameof(payload));
      }

      rx.Slice(ControlBytesCount, dataLen).CopyTo(payload);
      return dataLen;
    }
  }
}
