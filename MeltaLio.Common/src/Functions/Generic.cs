using System;
using System.Globalization;

namespace MeltaLio.Common.Functions
{
    /// <summary>
    /// Lenient parsing of setting values: an empty or malformed value gives 0 or false.
    /// </summary>
    public static class Generic
    {
        public static int ToInt32(string value)
        {
            int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int result);
            return result;
        }

        public static long ToInt64(string value)
        {
            long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long result);
            return result;
        }

        public static double ToDouble(string value)
        {
            double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double result);
            return result;
        }

        /// <summary>
        /// "true"/"false" in any case, or a number where non-zero is true.
        /// </summary>
        public static bool ToBool(string value)
        {
            if (bool.TryParse(value, out bool result))
                return result;
            return ToInt64(value) != 0;
        }

        /// <summary>
        /// Cuts a string to at most max characters.
        /// </summary>
        public static string Trunc(this string value, int max)
        {
            return value == null || value.Length <= max ? value : value.Substring(0, max);
        }
    }
}
