// Stand-in for the maker's GALMEZA.Comm.IP5 library (not available): the payload helpers that the
// boards apply around GALMEZAPort.SendReceive.
//
// "IP5 form" of a binary payload (FixGALMEZAFormatForTX / ForRX): every byte is sent as two ASCII
// nibbles, 0x30 | high nibble then 0x30 | low nibble, the way Gavilan builds its data by hand.
// A request keeps its command byte (tx[0]) as it is; a reply keeps its [address, status or echo]
// (rx[0], rx[1]) as they are. Example: request [0x05, 0xA7] goes as [0x05, 0x3A, 0x37].
//
// Add30sToPayload / Remove30sFromPayload work one byte each: a nibble value 0..15 becomes the ASCII
// nibble 0x30..0x3F and back (0x30 | value, value & 0x0F), from the index given on.
namespace GALMEZA.Comm.IP5
{
    public static class MessageAssembler
    {
        public static void FixGALMEZAFormatForTX(ref byte[] txMssg, ref int txCount, int maxCount = int.MaxValue)
        {
            Expand(ref txMssg, ref txCount, 1, maxCount);
        }

        public static void FixGALMEZAFormatForRX(ref byte[] rxMssg, ref int rxCount, int maxCount = int.MaxValue)
        {
            Join(ref rxMssg, ref rxCount, 2, maxCount);
        }

        public static void Add30sToPayload(ref byte[] mssg, ref int count, int start)
        {
            for (var i = start; i < count; i++)
            {
                mssg[i] = (byte)(0x30 | mssg[i]);
            }
        }

        public static void Remove30sFromPayload(ref byte[] mssg, ref int count, int start)
        {
            for (var i = start; i < count; i++)
            {
                mssg[i] = (byte)(mssg[i] & 0x0F);
            }
        }

        /// <summary>ASCII nibble (0x30..0x3F) of bits 0-3.</summary>
        public static byte LowNibble(int value)
        {
            return (byte)(0x30 | (value & 0x0F));
        }

        /// <summary>ASCII nibble (0x30..0x3F) of bits 4-7.</summary>
        public static byte HighNibble(int value)
        {
            return (byte)(0x30 | ((value >> 4) & 0x0F));
        }

        /// <summary>Joins eight nibbles (ASCII or not), most significant first.</summary>
        public static uint MakeUint(byte n7, byte n6, byte n5, byte n4, byte n3, byte n2, byte n1, byte n0)
        {
            uint value = 0;
            foreach (var n in new[] { n7, n6, n5, n4, n3, n2, n1, n0 })
            {
                value = (value << 4) | (uint)(n & 0x0F);
            }
            return value;
        }

        private static void Expand(ref byte[] mssg, ref int count, int keep, int maxCount)
        {
            if (count <= keep)
            {
                return;
            }
            var newCount = keep + 2 * (count - keep);
            if (newCount > maxCount)
            {
                throw new ArgumentOutOfRangeException(nameof(count), newCount, "IP5 message too long.");
            }
            var result = new byte[newCount];
            Array.Copy(mssg, result, keep);
            for (var i = keep; i < count; i++)
            {
                result[keep + 2 * (i - keep)] = HighNibble(mssg[i]);
                result[keep + 2 * (i - keep) + 1] = LowNibble(mssg[i]);
            }
            mssg = result;
            count = newCount;
        }

        private static void Join(ref byte[] mssg, ref int count, int keep, int maxCount)
        {
            if (count > maxCount)
            {
                throw new ArgumentOutOfRangeException(nameof(count), count, "IP5 message too long.");
            }
            if (count <= keep)
            {
                return;
            }
            var newCount = keep + (count - keep) / 2;
            var result = new byte[newCount];
            Array.Copy(mssg, result, keep);
            for (var i = keep; i < newCount; i++)
            {
                var at = keep + 2 * (i - keep);
                result[i] = (byte)(((mssg[at] & 0x0F) << 4) | (mssg[at + 1] & 0x0F));
            }
            mssg = result;
            count = newCount;
        }
    }
}
