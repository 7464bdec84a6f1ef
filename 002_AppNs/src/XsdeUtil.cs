/*
 * Converts Modus voltage level names into whole volts using one case-insensitive regular
 * expression.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace AppNs
{
    public static class XsdeUtil
    {
        /// <summary>
        /// Matches a number with an optional comma or point decimal, optional spaces, an optional
        /// "к", then "В"; text after "В" is ignored, so "6 кВ шины" gives 6000 and "220В" gives
        /// 220.
        /// </summary>
        private static readonly Regex VoltageLevelNameRegex =
            new Regex(@"^\s*(\d+(?:[.,]\d+)?)\s*(к?)В", RegexOptions.IgnoreCase);

        /// <summary>
        /// Название уровня напряжения Модус в вольтах: "110кВ" даёт 110000, "0,4кВ" даёт 400;
        /// неразборчивое название даёт 0.
        /// </summary>
        public static int VoltageLevelNameToVolts(string voltageLevelName)
        {
            var match = VoltageLevelNameRegex.Match(voltageLevelName ?? string.Empty);
            if (!match.Success)
                return 0;

            // The comma becomes a point and is parsed with the invariant culture, so "0,4" reads
            // as 0.4 under any system locale.
            var value = double.Parse(match.Groups[1].Value.Replace(',', '.'), CultureInfo.InvariantCulture);
            if (match.Groups[2].Length > 0)
                value *= 1000;

            // Rounds to the nearest volt instead of truncating, so a product a hair below a whole
            // number still lands on that number.
            return (int)Math.Round(value);
        }
    }
}
