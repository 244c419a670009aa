using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace TELROTIA.Services
{
    /// <summary>
    /// Writes a one-sheet .xlsx row by row (hand-built OOXML, no third-party library). The rows go
    /// straight into the sheet's zip entry; the workbook is complete once the writer is disposed.
    /// </summary>
    public sealed class XlsxStreamWriter : IDisposable
    {
        private const int DateStyle = 1;
        private FileStream? _file;
        private ZipArchive? _zip;
        private StreamWriter? _sheet;
        private int _rowNumber;
        private string _dateNumFmt = XlsxUtil.TimeFormat;
        // Cell style (xf) index 0 is general and 1 the date format; each decimals count used gets
        // the next index, in order of first use.
        private readonly List<int> _decimalStyles = new();

        /// <summary>
        /// Creates the file and writes the header row. dateNumFmt is the Excel format of the time
        /// cells (null means XlsxUtil.TimeFormat); timeColumnIndex widens that column to fit it.
        /// </summary>
        public void Start(string path, IList<string> headers, string sheetName, string? dateNumFmt, int timeColumnIndex)
        {
            _dateNumFmt = dateNumFmt ?? XlsxUtil.TimeFormat;
            _file = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
            _zip = new ZipArchive(_file, ZipArchiveMode.Create);
            WriteEntry("[Content_Types].xml",
                "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
                "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>" +
                "<Default Extension=\"xml\" ContentType=\"application/xml\"/>" +
                "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>" +
                "<Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>" +
                "<Override PartName=\"/xl/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml\"/>" +
                "</Types>");
            WriteEntry("_rels/.rels",
                "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
                "<Relationship Id=\"rId1\" Type=\"" + XlsxUtil.RelNs + "/officeDocument\" Target=\"xl/workbook.xml\"/>" +
                "</Relationships>");
            WriteEntry("xl/workbook.xml",
                $"<workbook xmlns=\"{XlsxUtil.MainNs}\" xmlns:r=\"{XlsxUtil.RelNs}\"><sheets>" +
                $"<sheet name=\"{XlsxUtil.EscapeXml(sheetName)}\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
            WriteEntry("xl/_rels/workbook.xml.rels",
                "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
                "<Relationship Id=\"rId1\" Type=\"" + XlsxUtil.RelNs + "/worksheet\" Target=\"worksheets/sheet1.xml\"/>" +
                "<Relationship Id=\"rId2\" Type=\"" + XlsxUtil.RelNs + "/styles\" Target=\"styles.xml\"/>" +
                "</Relationships>");

            _sheet = new StreamWriter(_zip.CreateEntry("xl/worksheets/sheet1.xml").Open(), new UTF8Encoding(false));
            _sheet.Write($"<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><worksheet xmlns=\"{XlsxUtil.MainNs}\"><cols>");
            for (int i = 0; i < headers.Count; i++)
            {
                int width = i == timeColumnIndex ? 24 : Math.Max(12, headers[i].Length + 2);
                _sheet.Write($"<col min=\"{i + 1}\" max=\"{i + 1}\" width=\"{width}\" customWidth=\"1\"/>");
            }
            _sheet.Write("</cols><sheetData>");
            var general = new int[headers.Count];
            Array.Fill(general, -1);
            WriteRow(headers, -1, general);
        }

        /// <summary>
        /// Appends a row. The cell at timeColumnIndex, if it is a timestamp, becomes a date serial in
        /// the date format. Style -1 is general (numbers as numbers, text as text); n is a number
        /// shown with n decimals. Empty cells are left out.
        /// </summary>
        public void WriteRow(IList<string> cells, int timeColumnIndex, IList<int> styles)
        {
            if (_sheet == null) throw new InvalidOperationException("Start was not called.");
            _rowNumber++;
            var sb = new StringBuilder($"<row r=\"{_rowNumber}\">");
            for (int i = 0; i < cells.Count; i++)
            {
                var text = cells[i] ?? string.Empty;
                if (text.Length == 0) continue;
                string r = XlsxUtil.ColName(i) + _rowNumber;
                int decimals = i < styles.Count ? styles[i] : -1;
                if (i == timeColumnIndex && CsvTimestamp.TryParse(text, out var time))
                    sb.Append($"<c r=\"{r}\" s=\"{DateStyle}\"><v>{time.ToOADate().ToString(CultureInfo.InvariantCulture)}</v></c>");
                else if (TryNumber(text, out var value))
                    sb.Append($"<c r=\"{r}\"{(decimals >= 0 ? $" s=\"{DecimalStyle(decimals)}\"" : "")}><v>{value.ToString(CultureInfo.InvariantCulture)}</v></c>");
                else
                    sb.Append($"<c r=\"{r}\" t=\"inlineStr\"><is><t>{XlsxUtil.EscapeXml(text)}</t></is></c>");
            }
            sb.Append("</row>");
            _sheet.Write(sb.ToString());
        }

        /// <summary>Pushes the rows written so far to the file.</summary>
        public void Flush() => _sheet?.Flush();

        /// <summary>Ends the sheet, writes the styles and closes the file.</summary>
        public void Dispose()
        {
            if (_zip == null) return;
            try
            {
                if (_sheet != null)
                {
                    _sheet.Write("</sheetData></worksheet>");
                    _sheet.Dispose();
                    _sheet = null;
                }
                WriteEntry("xl/styles.xml", StylesXml());
            }
            finally
            {
                _zip.Dispose();
                _zip = null;
                _file?.Dispose();
                _file = null;
            }
        }

        /// <summary>Invariant numbers first; text in the current culture's form ("12,5") also counts.</summary>
        private static bool TryNumber(string text, out double value)
            => (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                || double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value))
               && double.IsFinite(value);

        private int DecimalStyle(int decimals)
        {
            int k = _decimalStyles.IndexOf(decimals);
            if (k < 0)
            {
                _decimalStyles.Add(decimals);
                k = _decimalStyles.Count - 1;
            }
            return DateStyle + 1 + k;
        }

        private string StylesXml()
        {
            var numFmts = new StringBuilder($"<numFmt numFmtId=\"164\" formatCode=\"{XlsxUtil.EscapeXml(_dateNumFmt)}\"/>");
            var xfs = new StringBuilder("<xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\"/>" +
                                        "<xf numFmtId=\"164\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyNumberFormat=\"1\"/>");
            for (int k = 0; k < _decimalStyles.Count; k++)
            {
                int n = _decimalStyles[k];
                numFmts.Append($"<numFmt numFmtId=\"{165 + k}\" formatCode=\"{(n == 0 ? "0" : "0." + new string('0', n))}\"/>");
                xfs.Append($"<xf numFmtId=\"{165 + k}\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyNumberFormat=\"1\"/>");
            }
            return $"<styleSheet xmlns=\"{XlsxUtil.MainNs}\">" +
                   $"<numFmts count=\"{_decimalStyles.Count + 1}\">{numFmts}</numFmts>" +
                   "<fonts count=\"1\"><font><sz val=\"11\"/><name val=\"Calibri\"/></font></fonts>" +
                   "<fills count=\"2\"><fill><patternFill patternType=\"none\"/></fill><fill><patternFill patternType=\"gray125\"/></fill></fills>" +
                   "<borders count=\"1\"><border><left/><right/><top/><bottom/><diagonal/></border></borders>" +
                   "<cellStyleXfs count=\"1\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\"/></cellStyleXfs>" +
                   $"<cellXfs count=\"{_decimalStyles.Count + 2}\">{xfs}</cellXfs>" +
                   "<cellStyles count=\"1\"><cellStyle name=\"Normal\" xfId=\"0\" builtinId=\"0\"/></cellStyles>" +
                   "</styleSheet>";
        }

        private void WriteEntry(string name, string xml)
        {
            using var w = new StreamWriter(_zip!.CreateEntry(name).Open(), new UTF8Encoding(false));
            w.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>");
            w.Write(xml);
        }
    }
}
