/*
 * Formats named extra sensor values for display. A case-insensitive lookup supplies units, and
 * CDOM is the only name with one. The CDOMAD and CDOM_AD names print as whole numbers and the rest
 * with four decimals, always in invariant culture.
 */
using System.Globalization;

namespace TELROTIA.Models
{
    public static class ExtraSensorUnits
    {
        public const string PhAdcName = "PHU";
        public const string CdomAdName = "CDOMAD";

        private static readonly (string Name, string Unit)[] Map =
        {
            ("CDOM", "ug/L"),
        };

        public static string GetUnit(string name)
        {
            foreach (var (n, u) in Map)
            {
                if (string.Equals(n, name, System.StringComparison.OrdinalIgnoreCase))
                    return u;
            }
            return string.Empty;
        }

        public static bool IsIntegerValue(string name)
        {
            return string.Equals(name, CdomAdName, System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "CDOM_AD", System.StringComparison.OrdinalIgnoreCase);
        }

        public static string FormatValue(string name, double value)
        {
            return IsIntegerValue(name)
                ? value.ToString("F0", CultureInfo.InvariantCulture)
                : value.ToString("F4", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns -1 for the whole-number names, matching FormatValue's choice of F0 over F4.
        /// </summary>
        public static int Decimals(string name) => IsIntegerValue(name) ? -1 : 4;

        public static string DisplayName(string name)
        {
            var unit = GetUnit(name);
            // For example, CDOM becomes CDOM(ug/L), while a name without a unit comes back
            // unchanged.
            return string.IsNullOrEmpty(unit) ? name : $"{name}({unit})";
        }
    }
}
