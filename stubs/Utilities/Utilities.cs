// Stand-in for the maker's GALMEZA.Utilities library (not available): the helpers the library calls.
using System.Drawing;
using System.Globalization;
using System.Net.Sockets;

namespace GALMEZA.Utilities
{
    public static class StringUtilities
    {
        /// <summary>
        /// Turns hex text ("1A2B", "1A 2B", "0x1A2B") into bytes in the order written, or reversed.
        /// </summary>
        public static byte[] HexStringToByteArray(string hex, bool reverse)
        {
            var text = hex.Replace(" ", "").Replace("-", "");
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                text = text[2..];
            if (text.Length % 2 != 0)
                text = "0" + text;
            var bytes = Convert.FromHexString(text);
            if (reverse)
                Array.Reverse(bytes);
            return bytes;
        }
    }

    public static class EnumUtilities
    {
        /// <summary>
        /// Reads a wire byte as a member of T.
        /// </summary>
        public static T ParseEnum<T>(byte value) where T : struct, Enum
        {
            return (T)Enum.ToObject(typeof(T), value);
        }
    }

    public static class ColorUtilities
    {
        /// <summary>
        /// Parses "#AARRGGBB" or "#RRGGBB" (the '#' optional); empty text is Color.Empty.
        /// </summary>
        public static Color StringToColor(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return Color.Empty;
            var hex = text.Trim().TrimStart('#');
            var value = uint.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            if (hex.Length <= 6)
                value |= 0xFF000000;
            return Color.FromArgb(unchecked((int)value));
        }

        /// <summary>
        /// Writes the colour as hex, with alpha first when asked and a leading '#' when asked;
        /// Color.Empty gives empty text.
        /// </summary>
        public static string ColorToString(Color color, bool includeAlpha, bool withHash)
        {
            if (color.IsEmpty)
                return string.Empty;
            var hex = includeAlpha
                ? $"{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}"
                : $"{color.R:X2}{color.G:X2}{color.B:X2}";
            return withHash ? "#" + hex : hex;
        }
    }

    public static class NetworkUtilities
    {
        /// <summary>
        /// The first IPv4 address of this machine, loopback when it has no other.
        /// </summary>
        public static string GetLocalIPAddress()
        {
            var address = System.Net.Dns.GetHostAddresses(System.Net.Dns.GetHostName())
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            return (address ?? System.Net.IPAddress.Loopback).ToString();
        }
    }
}

namespace GALMEZA.Utilities.Utilities.Byte
{
    public static class ByteUtilities
    {
        /// <summary>
        /// Splits a byte into its low and high nibbles.
        /// </summary>
        public static void SeparateByte(byte value, ref byte low, ref byte high)
        {
            low = (byte)(value & 0x0F);
            high = (byte)(value >> 4);
        }
    }
}
