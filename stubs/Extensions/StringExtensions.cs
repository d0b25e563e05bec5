// Stand-in for the maker's GALMEZA.Extensions library (not available): typed parsing of strings.
using System.Globalization;

namespace GALMEZA.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// Parses the text as T (a number, bool, or an enum by name or numeric value); throws when it can't.
        /// </summary>
        public static T Parse<T>(this string value)
        {
            if (!value.TryParse<T>(out var result))
                throw new FormatException($"'{value}' is not a valid {typeof(T).Name}.");
            return result;
        }

        public static bool TryParse<T>(this string value, out T result)
        {
            result = default;
            if (value == null)
                return false;
            var text = value.Trim();
            var type = typeof(T);
            try
            {
                if (type.IsEnum)
                {
                    if (!Enum.TryParse(type, text, true, out var parsed) || !Enum.IsDefined(type, parsed))
                        return false;
                    result = (T)parsed;
                    return true;
                }
                if (type == typeof(bool))
                {
                    if (bool.TryParse(text, out var b)) { result = (T)(object)b; return true; }
                    if (!long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)) return false;
                    result = (T)(object)(n != 0);
                    return true;
                }
                result = (T)Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception e) when (e is FormatException or OverflowException or InvalidCastException)
            {
                return false;
            }
        }
    }
}
