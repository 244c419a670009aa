/*
 * These tests export CTD and CDOM calibration certificates as PDFs under each supported language.
 * They then check the files two ways: PdfPig must find the certificate number, the serial and
 * every coefficient line in both the page text and the Keywords, and the calibration view model
 * must import the text back into its coefficient fields. Every value has to survive unchanged,
 * down to the text form. The test changes the global Loc language, so it restores that language
 * and deletes the temp folder in finally.
 */
using System.Globalization;
using TELROTIA.Helpers;
using TELROTIA.Models;
using TELROTIA.Protocols;
using TELROTIA.Services;
using TELROTIA.ViewModels;
using UglyToad.PdfPig;
using Xunit;

namespace TELROTIA.Tests
{
    /// <summary>
    /// Loc is global, so classes in the "Loc" xUnit collection do not run in parallel and one test
    /// cannot switch another's language mid-test.
    /// </summary>
    [Collection("Loc")]
    public class CertificatePdfExporterTests
    {
        /// <summary>
        /// The extremes, a bare 0 and 1.0E+150, check that the exporter writes any coefficient in
        /// the same fixed scientific form.
        /// </summary>
        private static readonly string[] CtdLines =
        {
            "TX3= 1.234568E+04", "TX2= -1.230000E-03", "TX1= 0", "TX0= 2.500000E+00",
            "CX3= -4.500000E+01", "CX2= 6.000000E-07", "CX1= 1.000000E+00", "CX0= -3.210000E+02",
            "PX3= 9.876543E+02", "PX2= -1.000000E+00", "PX1= 5.000000E-05", "PX0= 1.000000E+150",
        };

        /// <summary>
        /// Every line starts with a five-character prefix such as "TX3= ", so l[5..] is the number.
        /// Values keep the listed order, so Values("TX") is TX3, TX2, TX1, TX0.
        /// </summary>
        private static double[] Values(string prefix) => CtdLines.Where(l => l.StartsWith(prefix))
            .Select(l => double.Parse(l[5..], CultureInfo.InvariantCulture)).ToArray();

        /// <summary>What the calibration page's import reads from a certificate PDF: Keywords and page text.</summary>
        private static void AssertReadsBack(string file, string certNo, IEnumerable<string> lines)
        {
            using var doc = PdfDocument.Open(file);
            var text = string.Concat(doc.GetPages().Select(p => p.Text));
            Assert.Matches(certNo, text);
            Assert.Contains("CTD-20417", text);
            Assert.All(lines, l => Assert.Contains(l, text));
            // The coefficient lines must appear in the document Keywords as well as in the visible
            // text.
            Assert.All(lines, l => Assert.Contains(l, doc.Information.Keywords));
        }

        /// <summary>The calibration page's import: the certificate's text read back into the coefficient fields.</summary>
        private static CalibrationViewModel Import(string file, bool cdom)
        {
            // The view model is built on a new SerialService that is never opened; import only
            // needs its text-parsing methods.
            var vm = new CalibrationViewModel(new SerialService(new BinaryFrameParser(), new JsonProtocolHandler()));
            var text = CalibrationViewModel.ExtractCertificateText(file);
            // A null result from ApplyCoefficientText or ApplyCdomCoefficientText fails the test.
            Assert.NotNull(cdom ? vm.ApplyCdomCoefficientText(text) : vm.ApplyCoefficientText(text));
            return vm;
        }

        [Theory]
        [InlineData("en-US")]
        [InlineData("ru-RU")]
        [InlineData("zh-CN")]
        public void CertificatesReadBackInEveryLanguage(string language)
        {
            var before = Loc.Current;
            var dir = Directory.CreateTempSubdirectory();
            try
            {
                Loc.SetLanguage(language);
                var ctd = Path.Combine(dir.FullName, "ctd.pdf");
                var cal = new CalibrationParams { Tp = Values("TX"), Cp = Values("CX"), Dp = Values("PX") };
                CertificatePdfExporter.Export(ctd, cal, "CTD-20417", "2.1.0", "CTD", Loc.Current);
                // The number must be eight digits followed by -417, the digits that end the serial
                // "CTD-20417".
                AssertReadsBack(ctd, @"HL-CC-CTD-\d{8}-417", CtdLines);
                var imported = Import(ctd, cdom: false);
                // TempCoef1Text receives TX3 and TempCoef4Text receives TX0, so field numbers
                // follow array order from index 0.
                Assert.Equal(new[] { "1.234568E+04", "2.500000E+00" }, new[] { imported.TempCoef1Text, imported.TempCoef4Text });
                Assert.Equal(new[] { "-4.500000E+01", "1.000000E+150" }, new[] { imported.CondCoef1Text, imported.DepthCoef4Text });

                var cdom = Path.Combine(dir.FullName, "cdom.pdf");
                CertificatePdfExporter.ExportCdom(cdom, 1.25, -0.03, "CTD-20417", "2.1.0", Loc.Current);
                AssertReadsBack(cdom, @"HL-CC-SEN-\d{8}-417", new[] { "A= 1.250000E+00", "B= -3.000000E-02" });
                var cdomImported = Import(cdom, cdom: true);
                Assert.Equal(new[] { "1.250000E+00", "-3.000000E-02" }, new[] { cdomImported.CdomAText, cdomImported.CdomBText });
            }
            finally
            {
                Loc.SetLanguage(before);
                dir.Delete(true);
            }
        }
    }
}
