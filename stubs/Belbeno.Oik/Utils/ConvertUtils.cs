// Stand-in for Belbeno.Oik.Utils.ConvertUtils of the Belbeno.Oik SDK: invariant text parsing with defaults.
using System;
using System.Globalization;

namespace Belbeno.Oik.Utils
{
    public static class ConvertUtils
    {
        public static int ParseInt(this string s, int defaultValue = 0)
        {
            return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : defaultValue;
        }

        public static int Parse(this string s, int defaultValue)
        {
            return ParseInt(s, defaultValue);
        }

        public static long ParseLong(string s, long defaultValue)
        {
            return long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : defaultValue;
        }

        /// <summary>Guid.Empty for null or invalid text.</summary>
        public static Guid ParseGuid(string s)
        {
            return Guid.TryParse(s, out var value) ? value : Guid.Empty;
        }

        /// <summary>Reads round-trip ("o") text; null for null or invalid text.</summary>
        public static DateTime? ParseDateTime(string s)
        {
            return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var value) ? value : (DateTime?)null;
        }
    }
}
