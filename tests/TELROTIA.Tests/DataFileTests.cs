/*
 * These tests drive DataExportService through every output format using two records. The second
 * record has no CDOM value and leaves salinity, sound velocity and density at zero. The test reads
 * each file back: CSV and TXT as lines, xlsx through XlsxReader, the MAT file by walking its
 * bytes, ODV as tab-separated lines and the dataset through Json.NET. xUnit makes a new instance
 * per test, so each test writes into its own temp folder, which Dispose deletes. Further tests
 * check that exports into a missing folder return false and which timestamp texts CsvTimestamp
 * accepts.
 */
using System.Globalization;
using System.Text;
using Newtonsoft.Json;
using TELROTIA.Models;
using TELROTIA.Services;
using Xunit;

namespace TELROTIA.Tests
{
    public class DataFileTests : IDisposable
    {
        /// <summary>
        /// Nine columns, CDOM last. No depth column appears even though Records sets Depth.
        /// </summary>
        private const string Header = "Index,Time,Conductivity(mS/cm),Temperature(°C),Pressure(dbar),Salinity(PSU),Sound Velocity(m/s),Density(kg/m3),CDOM(ug/L)";
        /// <summary>
        /// Numbers have four decimals and the time has millisecond precision. The two Records
        /// entries must produce exactly this row and the row asserted below.
        /// </summary>
        private const string Row1 = "1,2024/05/06 07:08:09.123,42.1234,12.5000,10.2500,34.1000,1500.1200,1025.3300,1.5000";
        private readonly string _dir = Directory.CreateTempSubdirectory("telrotia-files").FullName;
        private readonly DataExportService _service = new();
        private static readonly DateTime T1 = new(2024, 5, 6, 7, 8, 9, 123);

        /// <summary>
        /// The second record leaves salinity, sound velocity and density at 0 and has no CDOM
        /// entry. Exports therefore print 0.0000 for the first three and an empty cell or NaN for
        /// CDOM.
        /// </summary>
        private static List<DataRecord> Records() => new()
        {
            new DataRecord { SampleIndex = 1, Timestamp = T1, Conductivity = 42.1234, Temperature = 12.5, Pressure = 10.25, Depth = 10.25,
                Salinity = 34.1, SoundVelocity = 1500.12, Density = 1025.33, ExtraSensors = { ["CDOM"] = 1.5 } },
            new DataRecord { SampleIndex = 2, Timestamp = T1.AddSeconds(1), Conductivity = 42, Temperature = 12, Pressure = 11 },
        };

        private string PathOf(string name) => Path.Combine(_dir, name);

        public void Dispose() => Directory.Delete(_dir, true);

        [Fact]
        public void CsvAndTxtCarryTheHeaderMappedColumns()
        {
            Assert.True(_service.ExportToCsv(Records(), PathOf("a.csv"), true));
            Assert.True(_service.ExportToTxt(Records(), PathOf("a.txt"), true));
            var csv = File.ReadAllLines(PathOf("a.csv"));
            // The second row ends with a comma: the missing CDOM value becomes an empty last cell,
            // not a zero.
            Assert.Equal(new[] { Header, Row1, "2,2024/05/06 07:08:10.123,42.0000,12.0000,11.0000,0.0000,0.0000,0.0000," }, csv);
            // TXT is the CSV with tabs instead of commas. Only the header and first row are
            // compared.
            Assert.Equal(new[] { Header, Row1 }.Select(l => l.Replace(',', '\t')), File.ReadAllLines(PathOf("a.txt")).Take(2));
        }

        [Fact]
        public void ExcelExportReadsBackAsTheCsvCells()
        {
            Assert.True(_service.ExportToExcel(Records(), PathOf("a.xlsx")));
            var rows = XlsxReader.ReadFirstSheet(PathOf("a.xlsx"));
            Assert.Equal(Header, string.Join(",", rows[0]));
            // Cells are compared as numbers where they parse, so 12.5000 in the CSV equals 12.5
            // read from the sheet.
            Assert.Equal(Row1.Split(',').Select(Value), rows[1].Select(Value));
            Assert.Equal(8, rows[2].Length);   // the missing extra sensor is left out
        }

        /// <summary>
        /// Invariant culture keeps '.' as the decimal point whatever the machine locale.
        /// </summary>
        private static object Value(string cell)
            => double.TryParse(cell, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : cell;

        [Fact]
        public void RecordingAndBackupWorkbooksReadBackWithTheirTimestamps()
        {
            using (var rec = new XlsxStreamWriter())
            {
                rec.Start(PathOf("rec.xlsx"), new List<string> { "Index", "Time", "Conductivity", "CDOM" }, "CTD Data", null, 1);
                rec.WriteRow(new List<string> { "1", "2024/05/06 07:08:09.123", "", "12.3456" }, 1, new List<int> { -1, -1, 4, -1 });
                // The row after Flush must still reach the file when the writer is disposed, so
                // flushing must not end the sheet.
                rec.Flush();
                rec.WriteRow(new List<string> { "2", "not a time", "1.5", "a&b" }, 1, new List<int> { -1, -1, 4, -1 });
            }
            // An empty string, text that is not a time and "a&b" (which has an XML special
            // character) must all read back unchanged.
            Assert.Equal(new[] { "1,2024/05/06 07:08:09.123,,12.3456", "2,not a time,1.5,a&b" },
                XlsxReader.ReadFirstSheet(PathOf("rec.xlsx")).Skip(1).Select(r => string.Join(",", r)));

            using (var backup = new XlsxStreamWriter())
            {
                backup.Start(PathOf("backup.xlsx"), new List<string> { "Time", "Error", "C(mS/cm)" }, "Backup", "yyyy/mm/dd hh:mm:ss", 0);
                backup.WriteRow(new List<string> { "2024/05/06 07:08:09", "0", "42.1" }, 0, new List<int> { -1, -1, 4 });
            }
            // The time was written without milliseconds and reads back with ".000". The backup
            // cell came back as a timestamp, not as its original text.
            Assert.Equal("2024/05/06 07:08:09.000,0,42.1", string.Join(",", XlsxReader.ReadFirstSheet(PathOf("backup.xlsx"))[1]));
        }

        [Fact]
        public void MatFileHoldsTheStructWithNamedColumns()
        {
            Assert.True(_service.ExportToMat(Records(), PathOf("a.mat"), "data"));
            var b = File.ReadAllBytes(PathOf("a.mat"));
            // A MAT-file opens with 116 bytes of descriptive text. Bytes 126–127 read "IM" when
            // the file is little-endian.
            Assert.StartsWith("MATLAB 5.0 MAT-file", Encoding.ASCII.GetString(b, 0, 116));
            Assert.Equal("IM", Encoding.ASCII.GetString(b, 126, 2));
            int I(int at) => BitConverter.ToInt32(b, at);
            int Pad(int n) => (n + 7) / 8 * 8;
            // The top element starts at byte 128 with type 14. Its array-flags data starts at 144,
            // and the class byte there is 2.
            Assert.Equal((14, 2), (I(128), b[144]));   // miMATRIX of class struct
            // After the flags (136–151) and dimensions (152–167), the name element's tag is at
            // 168. Its byte count is at 172 and its text at 176.
            int nameLength = I(172);
            Assert.Equal("data", Encoding.ASCII.GetString(b, 176, nameLength));
            // With the name "data" (4 bytes), p = 176 + 8 = 184, the compact field-name-length
            // element. Its value is at p+4 and the names tag at p+8.
            int p = 176 + Pad(nameLength);
            int fieldLength = I(p + 4);
            int namesBytes = I(p + 12);
            // Field names are fixed-width and zero-padded, so the name count is the names byte
            // count divided by the width.
            var names = Enumerable.Range(0, namesBytes / fieldLength)
                .Select(i => Encoding.ASCII.GetString(b, p + 16 + i * fieldLength, fieldLength).TrimEnd('\0')).ToList();
            p += 16 + Pad(namesBytes);
            var fields = new Dictionary<string, double[]>();
            foreach (var name in names)
            {
                // For each field: type 14 at p, class byte 6 at p+16, and the first dimension (2
                // records) at p+32. The 48 skipped bytes cover the tag, flags, dimensions and an
                // empty name.
                Assert.Equal((14, 6, 2), (I(p), (int)b[p + 16], I(p + 32)));   // Nx1 double
                p += 48;
                // The real-part element holds its byte count at p+4 and its doubles from p+8. Two
                // records give 16 bytes and two values.
                fields[name] = Enumerable.Range(0, I(p + 4) / 8).Select(i => BitConverter.ToDouble(b, p + 8 + i * 8)).ToArray();
                p += 8 + I(p + 4);
            }
            Assert.Equal(new[] { "Index", "Time", "Conductivity", "Temperature", "Pressure", "Salinity", "SoundVelocity", "Density", "CDOM" }, names);
            // datenum(2024,1,1) is 739252.
            Assert.Equal(739252 + (T1 - new DateTime(2024, 1, 1)).TotalDays, fields["Time"][0], 1e-9);
            Assert.Equal(new[] { 12.5, 12 }, fields["Temperature"]);
            // A record without CDOM is stored as NaN. The equality check passes because
            // NaN.Equals(NaN) is true.
            Assert.Equal(new[] { 1.5, double.NaN }, fields["CDOM"]);
        }

        [Fact]
        public void OdvFileHasTheCommentHeaderMetaAndDataColumns()
        {
            Assert.True(_service.ExportToOdv(Records(), PathOf("a.txt"), "CTD"));
            var lines = File.ReadAllLines(PathOf("a.txt"));
            // Five comment lines come first. lines[5] is the column header, lines[6] the first
            // record and lines[7] the second.
            Assert.All(lines.Take(5), l => Assert.StartsWith("//", l));
            Assert.Equal("Cruise\tStation\tType\tyyyy-mm-ddThh:mm:ss.sss\tLongitude [degrees_east]\tLatitude [degrees_north]\t" +
                         "time_ISO8601 [yyyy-mm-ddThh:mm:ss.sss]\tConductivity [mS/cm]\tTemperature [°C]\tPressure [dbar]\tSalinity [PSU]\t" +
                         "Sound Velocity [m/s]\tDensity [kg/m3]\tCDOM [ug/L]", lines[5]);
            // The second record repeats the first record's time in the yyyy-mm-dd column but
            // carries its own time in time_ISO8601. Position and station fields are fixed, and the
            // row ends in a tab for the missing CDOM.
            Assert.Equal("CTD\t1\tC\t2024-05-06T07:08:09.123\t0\t0\t2024-05-06T07:08:10.123\t42.0000\t12.0000\t11.0000\t0.0000\t0.0000\t0.0000\t", lines[7]);
        }

        [Fact]
        public void DatasetJsonDeserializesBack()
        {
            var dataset = new DatasetFile { InstrumentID = "CTD-7", RecordCount = 2, Records = Records() };
            Assert.True(_service.SaveDataset(dataset, PathOf("a.dataset")));
            var back = JsonConvert.DeserializeObject<DatasetFile>(File.ReadAllText(PathOf("a.dataset")))!;
            // The round trip must keep the exact timestamp, including milliseconds, and the
            // ExtraSensors dictionary.
            Assert.Equal(("CTD-7", 2, T1, 1.5), (back.InstrumentID, back.Records.Count, back.Records[0].Timestamp, back.Records[0].ExtraSensors["CDOM"]));
        }

        [Fact]
        public void ExportsToAMissingFolderReturnFalse()
        {
            var path = PathOf("missing/a");
            // Every export reports a missing folder by returning false, not by throwing.
            Assert.False(_service.ExportToCsv(Records(), path, true));
            Assert.False(_service.ExportToTxt(Records(), path, true));
            Assert.False(_service.ExportToExcel(Records(), path));
            Assert.False(_service.ExportToMat(Records(), path, "data"));
            Assert.False(_service.ExportToOdv(Records(), path, "CTD"));
            Assert.False(_service.SaveDataset(new DatasetFile(), path));
        }

        [Theory]
        [InlineData("2024/05/06 07:08:09", true)]
        [InlineData("2024/05/06 07:08:09.123", true)]
        [InlineData("2024-05-06 07:08:09", true)]
        [InlineData("2024-05-06T07:08:09.123", true)]
        [InlineData("12.5", false)]
        [InlineData("Time", false)]
        [InlineData("2024/13/06 07:08:09", false)]
        public void CsvTimestampAcceptsOnlyTheDataFileForms(string text, bool accepted)
        {
            // Slash and dash dates, with or without milliseconds or a T separator, are accepted; a
            // number, a header word and month 13 are not. Every accepted form displays in the
            // slash form, to the second.
            Assert.Equal(accepted, CsvTimestamp.TryParse(text, out var time));
            if (accepted)
                Assert.Equal("2024/05/06 07:08:09", CsvTimestamp.ToDisplayText(time));
        }
    }
}
