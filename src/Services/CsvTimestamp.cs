using System;
using System.Globalization;

namespace TELROTIA.Services
{
    /// <summary>
    /// Timestamps in data files: "yyyy/MM/dd HH:mm:ss" with or without ".fff", also with "-" as the
    /// date separator and "T" between date and time. Invariant culture throughout.
    /// </summary>
    public static class CsvTimestamp
    {
        private static readonly string[] Formats =
        {
            "yyyy/MM/dd HH:mm:ss", "yyyy/MM/dd HH:mm:ss.fff", "yyyy/MM/ddTHH:mm:ss", "yyyy/MM/ddTHH:mm:ss.fff",
            "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm:ss.fff", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ss.fff",
        };

        /// <summary>
        /// Parses one of the accepted forms; plain numbers, header words and anything else give false.
        /// </summary>
        public static bool TryParse(string? text, out DateTime result)
            => DateTime.TryParseExact(text?.Trim(), Formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out result);

        /// <summary>The "yyyy/MM/dd HH:mm:ss" text of a timestamp (no milliseconds).</summary>
        public static string ToDisplayText(DateTime time)
            => time.ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
    }
}
