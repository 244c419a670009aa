/*
 * Shared helpers for hand-written .xlsx XML: namespace URIs, column letters, XML escaping, and
 * Excel and .NET format strings.
 */
using System;
using System.IO.Compression;

namespace TELROTIA.Services
{
    /// <summary>
    /// .xlsx 公用工具：手拼 OOXML（无第三方库依赖）。
    /// </summary>
    internal static class XlsxUtil
    {
        internal const string MainNs = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        internal const string RelNs = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

        /// <summary>0->A, 25->Z, 26->AA</summary>
        internal static string ColName(int index)
        {
            string s = string.Empty;
            // Shifted to 1-based so each pass takes a bijective base-26 digit: 27 becomes 28,
            // giving B, then A, read "AB".
            index++;
            while (index > 0)
            {
                int mod = (index - 1) % 26;
                s = (char)('A' + mod) + s;
                index = (index - 1) / 26;
            }
            return s;
        }

        /// <summary>
        /// &amp; is replaced first so later entities' ampersands are not escaped twice.
        /// </summary>
        internal static string EscapeXml(string s)
            => s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;");

        /// <summary>Excel 单元格时间格式（含毫秒）</summary>
        internal static string TimeFormat => "yyyy/mm/dd hh:mm:ss.000";

        /// <summary>Excel 单元格数值格式（四位小数）</summary>
        internal static string NumberFormat => "0.0000";

        /// <summary>
        /// .NET text format for the same timestamp; MM, HH and fff replace Excel's codes.
        /// </summary>
        internal static string TimeTextFormat => "yyyy/MM/dd HH:mm:ss.fff";
    }
}
