using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace TELROTIA.Services
{
    /// <summary>
    /// Reads the cells of an .xlsx workbook's first sheet as text (hand-parsed OOXML, no
    /// third-party library).
    /// </summary>
    public static class XlsxReader
    {
        private static readonly XNamespace Main = XlsxUtil.MainNs;
        private static readonly XNamespace Rel = XlsxUtil.RelNs;

        /// <summary>
        /// One string array per sheet row, each cell at its column reference (gaps become "").
        /// Shared and inline strings are read as text, numbers in invariant form, and a number in a
        /// date format as "yyyy/MM/dd HH:mm:ss.fff".
        /// </summary>
        public static List<string[]> ReadFirstSheet(string path)
        {
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var zip = new ZipArchive(file, ZipArchiveMode.Read);

            var shared = new List<string>();
            var sst = Load(zip, "xl/sharedStrings.xml");
            if (sst != null)
                shared.AddRange(sst.Root!.Elements(Main + "si").Select(TextOf));

            var dateStyles = DateStyles(Load(zip, "xl/styles.xml"));

            var rows = new List<string[]>();
            var sheet = zip.GetEntry(FirstSheetPath(zip)) ?? throw new InvalidDataException("The workbook has no sheet.");
            using var reader = XmlReader.Create(sheet.Open());
            reader.MoveToContent();
            while (!reader.EOF)
            {
                if (reader.NodeType != XmlNodeType.Element || reader.LocalName != "row")
                {
                    reader.Read();
                    continue;
                }
                var row = (XElement)XNode.ReadFrom(reader);
                var cells = new List<string>();
                foreach (var c in row.Elements(Main + "c"))
                {
                    int col = ColumnIndex((string?)c.Attribute("r")) ?? cells.Count;
                    while (cells.Count <= col) cells.Add(string.Empty);
                    cells[col] = CellText(c, shared, dateStyles);
                }
                rows.Add(cells.ToArray());
            }
            return rows;
        }

        private static string CellText(XElement c, List<string> shared, HashSet<int> dateStyles)
        {
            var type = (string?)c.Attribute("t");
            if (type == "inlineStr")
                return c.Element(Main + "is") is { } inline ? TextOf(inline) : string.Empty;
            var v = (string?)c.Element(Main + "v") ?? string.Empty;
            if (type == "s")
                return int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) && i >= 0 && i < shared.Count ? shared[i] : string.Empty;
            if (type == null || type == "n")
            {
                int style = (int?)c.Attribute("s") ?? 0;
                if (dateStyles.Contains(style) && double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out double serial))
                    return DateTime.FromOADate(serial).ToString(XlsxUtil.TimeTextFormat, CultureInfo.InvariantCulture);
            }
            return v;
        }

        /// <summary>The text of a shared or inline string: its own t, or its rich-text runs joined.</summary>
        private static string TextOf(XElement si)
            => string.Concat(si.Descendants(Main + "t").Where(t => t.Parent?.Name != Main + "rPh").Select(t => t.Value));

        /// <summary>"BC12" -> 54 (0-based column); null when there is no reference.</summary>
        private static int? ColumnIndex(string? reference)
        {
            if (string.IsNullOrEmpty(reference)) return null;
            int col = 0;
            foreach (char ch in reference)
            {
                if (ch < 'A' || ch > 'Z') break;
                col = col * 26 + (ch - 'A' + 1);
            }
            return col - 1;
        }

        /// <summary>The cell style indexes whose number format shows a date or time.</summary>
        private static HashSet<int> DateStyles(XDocument? styles)
        {
            var result = new HashSet<int>();
            if (styles == null) return result;
            var custom = styles.Root!.Element(Main + "numFmts")?.Elements(Main + "numFmt")
                .ToDictionary(f => (int)f.Attribute("numFmtId")!, f => (string?)f.Attribute("formatCode") ?? string.Empty)
                ?? new Dictionary<int, string>();
            var xfs = styles.Root.Element(Main + "cellXfs")?.Elements(Main + "xf").ToList() ?? new List<XElement>();
            for (int i = 0; i < xfs.Count; i++)
            {
                int id = (int?)xfs[i].Attribute("numFmtId") ?? 0;
                bool isDate = custom.TryGetValue(id, out var code)
                    ? Regex.IsMatch(Regex.Replace(code, "\"[^\"]*\"|\\[[^\\]]*\\]|\\\\.", ""), "[ydhsYDHS]")
                    : id is >= 14 and <= 22 or >= 45 and <= 47;
                if (isDate) result.Add(i);
            }
            return result;
        }

        /// <summary>The zip path of the workbook's first sheet, through the workbook relationships.</summary>
        private static string FirstSheetPath(ZipArchive zip)
        {
            const string fallback = "xl/worksheets/sheet1.xml";
            var id = (string?)Load(zip, "xl/workbook.xml")?.Root?.Element(Main + "sheets")?.Element(Main + "sheet")?.Attribute(Rel + "id");
            var target = (string?)Load(zip, "xl/_rels/workbook.xml.rels")?.Root?.Elements()
                .FirstOrDefault(r => (string?)r.Attribute("Id") == id)?.Attribute("Target");
            if (id == null || target == null) return fallback;
            return target.StartsWith('/') ? target.TrimStart('/') : "xl/" + target;
        }

        private static XDocument? Load(ZipArchive zip, string name)
        {
            var entry = zip.GetEntry(name);
            if (entry == null) return null;
            using var s = entry.Open();
            return XDocument.Load(s);
        }
    }
}
