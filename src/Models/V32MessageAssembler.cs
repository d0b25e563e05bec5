namespace GALMEZA.Hardware.Models
{
  /// <summary>
  /// Static class containing methods concerning message assembly for GALMEZA TechV32 dongle (PC2 v32).
  /// </summary>
  public static class V32MessageAssembler
  {
    /// <summary>
    /// Hex value of STX (Start TX)
    /// </summary>
    public const byte MessageStart = 0x02;

    /// <summary>
    /// Hex value of ETX (End of TX)
    /// </summary>
    public const byte MessageEnd = 0x03;

    /// <summary>
    /// STX, length, and one more header byte. Data starts at offset 3 when disassembling.
    /// </summary>
    public const int ControlBytesCount = 3;

    /// <summary>
    /// Takes in a payload and embeds it with control bytes and checksum if applicable.
    /// </summary>
    /// <param name="txMssg">Payload data.</param>
    /// <returns>Message array with appended control bytes and checksum.</returns>
    /// <exception cref="ArgumentNullException"></exception>
    public static byte[] AssembleMessage(byte[] txMssg, ref int txCount)
    {
      if (txMssg == null) {
        throw new ArgumentNullException(nameof(txMssg));
      }
      if (txCount <= 0) {
        throw new ArgumentOutOfRangeException(nameof(txCount), txCount, "Tx size must be greater than zero.");
      }
      if (txCount > txMssg.Length) {
        throw new ArgumentException($"Tx Count is greater than actual payload size. {txCount} > {txMssg.Length}");
      }

      var txFrame = new List<byte>();
      int len = txCount;

      txFrame.Add(MessageStart);
      // The length byte wraps for txCount over 255.
      txFrame.Add((byte)len);

      if (txMssg != null)
      {
        // Payload follows directly at index 2, two bytes after the start.
        for (int i = 0; i < txCount; i++)
        {
          txFrame.Add(txMssg[i]);
        }
      }

      txFrame.Add(MessageEnd);

      // The checksum covers STX, the length byte and the payload (len + 2 bytes), not ETX.
      byte checksum = CalculateChecksum(txFrame, len + 2);
      txFrame.Add(checksum);

      // txCount is rewritten to the full frame size: payload + 4.
      txCount = txFrame.Count;

      return txFrame.ToArray();
    }

    /// <summary>
    /// Calculates a one-byte checksum over the first <paramref name="len"/> bytes
    /// of the given <paramref name="payload"/> list.
    /// </summary>
    /// <param name="payload">
    /// The list of bytes for which to compute the checksum.
    /// Only bytes 0 through <paramref name="len"/>–1 are included.
    /// </param>
    /// <param name="len">
    /// The number of bytes, starting from the beginning of <paramref name="payload"/>,
    /// to include in the checksum calculation.
    /// </param>
    /// <returns>
    /// A <see cref="byte"/> representing the computed checksum.
    /// </returns>
    /// <exception cref="ArgumentException">
    /// Thrown when <paramref name="payload"/> is empty or when
    /// <paramref name="len"/> exceeds the count of <paramref name="payload"/>.
    /// </exception>
    private static byte CalculateChecksum(List<byte> payload, int len)
    {
      if (payload == null) {
        throw new ArgumentNullException(nameof(payload));
      }
      if (payload.Count <= 0) {
        throw new ArgumentException("Payload is empty.", nameof(payload));
      }
      if (len > payload.Count) {
        throw new ArgumentException($"Length given is greater than actual payload size. {len} > {payload.Count}");
      }
      byte sum = 0x00;
      for (int i = 0; i < len; i++)
      {
        sum += payload[i];
      }
      sum = (byte)(~sum + 1);
      return sum;
    }

    /// <summary>
    /// Disassembles a received message array. This method assumes this message response has not settngs (doesn't have a trailing ETX or checksum).
    /// </summary>
    /// <param name="rxMssg">The byte array containing received data from V32 Tech Dongle.</param>
    /// <returns>Byte array containing data portion of received message.</returns>
    /// <exception cref="Exception"></exception>
    public static byte[] DisassembleMessage(byte[] rxMssg, ref int rxCount)
    {
      // A negative rxCount passes this check, but the later checks still apply.
      if (rxMssg == null || rxCount == 0) {
        throw new Exception("V32 response is empty.");
      }
      if (rxCount > rxMssg.Length) {
        throw new Exception("V32 RX count is greater than actual payload size.");
      }
      if (rxCount < ControlBytesCount) {
        throw new Exception("V32 RX count is less than ControlBytesCount, cannot procede to retrieve data.");
      }

      if (rxMssg[0] != MessageStart)
      {
        throw new Exception($"V32 first byte received is not a STX byte. {rxMssg[0]}");
      }
      // The length byte is not checked against rxCount or the array size. Array.Copy throws when
      // fewer than 3+len bytes exist.
      int len = rxMssg[1];
      if (len == 0)
      {
        rxCount = 0;
        return Array.Empty<byte>();
      }

      byte[] payloadData = new byte[len];
      Array.Copy(rxMssg, ControlBytesCount, payloadData, 0, len);
      rxCount = len;

      return payloadData;
    }
  }
}
