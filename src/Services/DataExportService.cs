using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using TELROTIA.Models;

namespace TELROTIA.Services
{
    /// <summary>
    /// Writes data records as CSV, Excel, TXT, MATLAB and ODV files, and datasets as JSON. The
    /// columns are Index, Time, the six channels, then one per extra sensor (in order of first
    /// appearance); CSV and Excel files load back as datasets through their "Index," header.
    /// </summary>
    public class DataExportService : IDataExportService
    {
        private static readonly (string Header, Func<DataRecord, double> Value)[] Channels =
        {
            ("Conductivity(mS/cm)", r => r.Conductivity),
            ("Temperature(°C)", r => r.Temperature),
            ("Pressure(dbar)", r => r.Pressure),
            ("Salinity(PSU)", r => r.Salinity),
            ("Sound Velocity(m/s)", r => r.SoundVelocity),
            ("Density(kg/m3)", r => r.Density),
        };

        /// <summary>Comma-separated, UTF-8 with a byte order mark.</summary>
        public bool ExportToCsv(List<DataRecord> records, string filePath, bool includeHeader)
            => WriteDelimited(records, filePath, includeHeader, ",");

        /// <summary>Tab-separated, UTF-8 with a byte order mark.</summary>
        public bool ExportToTxt(List<DataRecord> records, string filePath, bool includeHeader)
            => WriteDelimited(records, filePath, includeHeader, "\t");

        /// <summary>An .xlsx with the CSV's columns: time cells as dates, channels with 4 decimals.</summary>
        public bool ExportToExcel(List<DataRecord> records, string filePath)
            => Written(() =>
            {
                var extras = ExtraNames(records);
                var styles = new List<int> { -1, -1 };
                styles.AddRange(Channels.Select(_ => 4));
                styles.AddRange(extras.Select(ExtraSensorUnits.Decimals));
                using var writer = new XlsxStreamWriter();
                writer.Start(filePath, Headers(extras), "CTD Data", null, 1);
                foreach (var r in records)
                    writer.WriteRow(Cells(r, extras), 1, styles);
            });

        /// <summary>
        /// A MATLAB Level 5 MAT-file holding one 1x1 struct named varName: one Nx1 double field per
        /// column (Index, Time as MATLAB datenum, the channels and extra sensors, a missing value as
        /// NaN), each field named after its column without the unit.
        /// </summary>
        public bool ExportToMat(List<DataRecord> records, string filePath, string varName)
            => Written(() =>
            {
                var extras = ExtraNames(records);
                var fields = new List<(string Name, IEnumerable<double> Values)>
                {
                    ("Index", records.Select(r => (double)r.SampleIndex)),
                    // datenum counts days from year 0; 0001-01-01 is day 367.
                    ("Time", records.Select(r => r.Timestamp.Ticks / (double)TimeSpan.TicksPerDay + 367)),
                };
                fields.AddRange(Channels.Select(c => (FieldName(c.Header), records.Select(c.Value))));
                fields.AddRange(extras.Select(e => (FieldName(e),
                    records.Select(r => r.ExtraSensors.TryGetValue(e, out var v) ? v : double.NaN))));

                const int NameLength = 32;
                var names = new byte[fields.Count * NameLength];
                var parts = new List<byte[]> { new byte[] { 5, 0, 4, 0, NameLength, 0, 0, 0 } };
                for (int i = 0; i < fields.Count; i++)
                    Encoding.ASCII.GetBytes(fields[i].Name).CopyTo(names, i * NameLength);
                parts.Add(MatElement(1, names));
                foreach (var (_, values) in fields)
                {
                    var doubles = new byte[records.Count * 8];
                    int at = 0;
                    foreach (var v in values)
                    {
                        BinaryPrimitives.WriteDoubleLittleEndian(doubles.AsSpan(at), v);
                        at += 8;
                    }
                    parts.Add(MatMatrix(6, records.Count, 1, string.Empty, MatElement(9, doubles)));
                }

                using var file = File.Create(filePath);
                var header = $"MATLAB 5.0 MAT-file, Platform: TELROTIA, Created on: {DateTime.Now.ToString("ddd MMM dd HH:mm:ss yyyy", CultureInfo.InvariantCulture)}";
                file.Write(Encoding.ASCII.GetBytes(header.PadRight(116)));
                // Subsystem data offset (none), version 0x0100, then "IM": little-endian.
                file.Write(new byte[] { 0, 0, 0, 0, 0, 0, 0, 0, 0, 1, (byte)'I', (byte)'M' });
                file.Write(MatMatrix(2, 1, 1, varName, parts.ToArray()));
            });

        /// <summary>
        /// An Ocean Data View generic spreadsheet: "//" comment lines, then tab-separated columns:
        /// the meta columns (label as the cruise, station 1, type C, the first record's time, no
        /// position so 0/0) and the data columns with their units in brackets, the sample time first.
        /// </summary>
        public bool ExportToOdv(List<DataRecord> records, string filePath, string label)
            => Written(() =>
            {
                var extras = ExtraNames(records);
                const string IsoTime = "yyyy-MM-ddTHH:mm:ss.fff";
                string stationTime = records.Count > 0 ? records[0].Timestamp.ToString(IsoTime, CultureInfo.InvariantCulture) : string.Empty;
                var lines = new List<string>
                {
                    "//<Creator>TELROTIA</Creator>",
                    $"//<CreateTime>{DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)}</CreateTime>",
                    "//<Encoding>UTF-8</Encoding>",
                    "//<DataField>Ocean</DataField>",
                    "//<DataType>Profiles</DataType>",
                    string.Join("\t", new[] { "Cruise", "Station", "Type", "yyyy-mm-ddThh:mm:ss.sss", "Longitude [degrees_east]",
                        "Latitude [degrees_north]", "time_ISO8601 [yyyy-mm-ddThh:mm:ss.sss]" }
                        .Concat(Headers(extras).Skip(2).Select(h => h.Replace("(", " [").Replace(")", "]"))))
                };
                foreach (var r in records)
                    lines.Add(string.Join("\t", new[] { label, "1", "C", stationTime, "0", "0",
                        r.Timestamp.ToString(IsoTime, CultureInfo.InvariantCulture) }.Concat(Cells(r, extras).Skip(2))));
                File.WriteAllLines(filePath, lines, new UTF8Encoding(false));
            });

        /// <summary>The dataset as indented JSON, as the dataset loader reads it back.</summary>
        public bool SaveDataset(DatasetFile dataset, string filePath)
            => Written(() => File.WriteAllText(filePath, JsonConvert.SerializeObject(dataset, Formatting.Indented)));

        /// <summary>Runs write; false when it throws.</summary>
        private static bool Written(Action write)
        {
            try
            {
                write();
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static bool WriteDelimited(List<DataRecord> records, string filePath, bool includeHeader, string separator)
            => Written(() =>
            {
                var extras = ExtraNames(records);
                using var writer = new StreamWriter(filePath, false, new UTF8Encoding(true)) { NewLine = "\r\n" };
                if (includeHeader)
                    writer.WriteLine(string.Join(separator, Headers(extras)));
                foreach (var r in records)
                    writer.WriteLine(string.Join(separator, Cells(r, extras)));
            });

        private static List<string> ExtraNames(List<DataRecord> records)
            => records.SelectMany(r => r.ExtraSensors.Keys).Distinct().ToList();

        private static List<string> Headers(List<string> extras)
        {
            var headers = new List<string> { "Index", "Time" };
            headers.AddRange(Channels.Select(c => c.Header));
            headers.AddRange(extras.Select(ExtraSensorUnits.DisplayName));
            return headers;
        }

        /// <summary>Invariant text: channels with 4 decimals, a missing extra sensor empty.</summary>
        private static List<string> Cells(DataRecord r, List<string> extras)
        {
            var cells = new List<string>
            {
                r.SampleIndex.ToString(CultureInfo.InvariantCulture),
                r.Timestamp.ToString(XlsxUtil.TimeTextFormat, CultureInfo.InvariantCulture)
            };
            cells.AddRange(Channels.Select(c => c.Value(r).ToString("F4", CultureInfo.InvariantCulture)));
            cells.AddRange(extras.Select(e => r.ExtraSensors.TryGetValue(e, out var v) ? ExtraSensorUnits.FormatValue(e, v) : string.Empty));
            return cells;
        }

        /// <summary>A MATLAB field name from a column name: unit dropped, letters, digits and "_" kept.</summary>
        private static string FieldName(string column)
        {
            int paren = column.IndexOf('(');
            var name = new string((paren > 0 ? column[..paren] : column)
                .Where(ch => ch < 128 && (char.IsLetterOrDigit(ch) || ch == '_')).ToArray());
            if (name.Length == 0 || !char.IsLetter(name[0])) name = "x" + name;
            return name.Length > 31 ? name[..31] : name;
        }

        /// <summary>A MAT-file data element: type and byte count, the data, zero padding to 8 bytes.</summary>
        private static byte[] MatElement(int type, byte[] data)
        {
            var element = new byte[8 + (data.Length + 7) / 8 * 8];
            BinaryPrimitives.WriteInt32LittleEndian(element, type);
            BinaryPrimitives.WriteInt32LittleEndian(element.AsSpan(4), data.Length);
            data.CopyTo(element, 8);
            return element;
        }

        /// <summary>A miMATRIX element: array flags (class), dimensions, name, then the given parts.</summary>
        private static byte[] MatMatrix(byte mxClass, int rows, int cols, string name, params byte[][] parts)
        {
            var body = new List<byte>();
            body.AddRange(MatElement(6, new byte[] { mxClass, 0, 0, 0, 0, 0, 0, 0 }));
            var dims = new byte[8];
            BinaryPrimitives.WriteInt32LittleEndian(dims, rows);
            BinaryPrimitives.WriteInt32LittleEndian(dims.AsSpan(4), cols);
            body.AddRange(MatElement(5, dims));
            body.AddRange(MatElement(1, Encoding.ASCII.GetBytes(name)));
            foreach (var part in parts)
                body.AddRange(part);
            return MatElement(14, body.ToArray());
        }
    }
}
