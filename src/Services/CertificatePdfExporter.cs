/*
 * Builds single-document PDF calibration certificates with QuestPDF, either a CTD certificate with
 * three cubic coefficient sets or a CDOM certificate with a linear A/B pair. Both public entry
 * points run the same sequence: one-time font and logo loading, choosing localized strings through
 * CertText, deriving a certificate number from the current local time and device ID, then
 * composing header, content and footer and writing the file. The two exports share page setup,
 * header, title block, info row, signature and footer, and differ only in the coefficient block
 * and the metadata keywords. The static logo bytes are shared state that the header reads, so
 * EnsureInitialized must run before any page is composed.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using TELROTIA.Models;
using QuestPDF.Drawing;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace TELROTIA.Services;

/// <summary>CTD calibration certificate PDF (up to three languages).</summary>
public static class CertificatePdfExporter
{
    private const string PrimaryBlue = "#176FC1";
    private const string LightBlue = "#E7F7FE";
    private const string LighterBlue = "#F4FBFF";
    private const string BorderBlue = "#BFE6FA";
    private const string NeutralGray = "#5B6B75";
    private const string FooterGray = "#878B90";
    private const string TextBlack = "#000000";

    /// <summary>
    /// Set once by EnsureInitialized and never reset, so fonts and the logo are loaded only on the
    /// first export or logo request in the process.
    /// </summary>
    private static bool _initialized;
    /// <summary>
    /// Null when no embedded resource name ends in logo.jpeg or reading it failed; the header then
    /// leaves the logo slot empty.
    /// </summary>
    private static byte[]? _logoBytes;

    /// <summary>
    /// Loads fonts and the logo on first use. The flag is raised before any loading, so a missing
    /// font file or resource is not retried on later calls; every loader swallows its own errors.
    /// </summary>
    private static void EnsureInitialized()
    {
        if (_initialized) return;
        _initialized = true;

        QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Professional;

        // These Windows system font paths are simply skipped when absent, for example on another
        // OS; text then relies on the remaining family in CertText.FontFamilies.
        TryRegisterFont(@"C:\Windows\Fonts\msyh.ttc");
        TryRegisterFont(@"C:\Windows\Fonts\msyhbd.ttc");
        TryRegisterEmbeddedFont("SourceSans3-Regular.ttf");
        TryRegisterEmbeddedFont("SourceSans3-Semibold.ttf");
        TryRegisterEmbeddedFont("SourceSans3-Bold.ttf");

        _logoBytes = LoadEmbedded("logo.jpeg");
    }

    /// <summary>
    /// Triggers initialization first, so callers outside this class get the embedded logo even when
    /// no certificate has been exported yet.
    /// </summary>
    internal static byte[]? GetLogoBytes()
    {
        EnsureInitialized();
        return _logoBytes;
    }

    /// <summary>
    /// Returns false for a missing file or any exception during registration; callers ignore the
    /// result, so a failed font only narrows the fallback list.
    /// </summary>
    private static bool TryRegisterFont(string path)
    {
        try
        {
            if (!File.Exists(path)) return false;
            using var stream = File.OpenRead(path);
            FontManager.RegisterFontFromStream(stream);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Registration errors are swallowed, and a resource that cannot be found returns early, so an
    /// absent embedded font is silently skipped.
    /// </summary>
    private static void TryRegisterEmbeddedFont(string fileSuffix)
    {
        var data = LoadEmbedded(fileSuffix);
        if (data == null) return;
        try
        {
            using var ms = new MemoryStream(data);
            FontManager.RegisterFontFromStream(ms);
        }
        catch { }
    }

    /// <summary>
    /// Finds the first manifest resource whose name ends with the given suffix, ignoring case,
    /// because embedded names carry a namespace and folder prefix. Returns null when nothing
    /// matches, the stream is unavailable, or reading throws.
    /// </summary>
    private static byte[]? LoadEmbedded(string fileNameSuffix)
    {
        try
        {
            var asm = Assembly.GetExecutingAssembly();
            string? resourceName = null;
            foreach (var name in asm.GetManifestResourceNames())
            {
                if (name.EndsWith(fileNameSuffix, StringComparison.OrdinalIgnoreCase))
                {
                    resourceName = name; break;
                }
            }
            if (resourceName == null) return null;
            using var stream = asm.GetManifestResourceStream(resourceName);
            if (stream == null) return null;
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            return ms.ToArray();
        }
        catch { return null; }
    }

    /// <summary>
    /// Writes the CTD certificate to path, overwriting through QuestPDF's GeneratePdf. cal.Tp,
    /// cal.Cp and cal.Dp must each hold at least four values, highest power first, or indexing
    /// throws while composing or building keywords.
    /// </summary>
    public static void Export(string path, CalibrationParams cal,
        string deviceId, string firmwareVersion, string deviceType, string language)
    {
        EnsureInitialized();
        var t = new CertText(language);
        // One local timestamp feeds both the printed date and the certificate number, so their day
        // always matches.
        var now = DateTime.Now;
        var date = now.ToString("yyyy-MM-dd");
        var certNo = BuildCertNo("CTD", now, deviceId);
        var document = Document.Create(doc =>
        {
            doc.Page(page =>
            {
                ComposePage(page, t);
                page.Header().Element(ComposeHeader);
                page.Content().Element(c =>
                    ComposeContent(c, t, cal, certNo, deviceId, firmwareVersion, deviceType, date));
                page.Footer().Element(c => ComposeFooter(c, t, certNo));
            });
        });
        // Metadata keywords repeat all twelve formatted coefficients, so the values can be read
        // from the PDF properties as well as the page.
        document
            .WithMetadata(new DocumentMetadata
            {
                Title = t.Title,
                Author = "Harborline Instruments Inc.",
                Subject = t.Title,
                Keywords = BuildKeywords(cal)
            })
            .GeneratePdf(path);
    }

    /// <summary>Export CDOM calibration coefficients A, B.</summary>
    public static void ExportCdom(string path, double a, double b,
        string deviceId, string firmwareVersion, string language)
    {
        EnsureInitialized();
        var t = new CertText(language);
        var now = DateTime.Now;
        var date = now.ToString("yyyy-MM-dd");
        var certNo = BuildCertNo("SEN", now, deviceId);
        var document = Document.Create(doc =>
        {
            doc.Page(page =>
            {
                ComposePage(page, t);
                page.Header().Element(ComposeHeader);
                page.Content().Element(c =>
                    ComposeCdomContent(c, t, a, b, certNo, deviceId, firmwareVersion, t.CdomDeviceType, date));
                page.Footer().Element(c => ComposeFooter(c, t, certNo));
            });
        });
        document
            .WithMetadata(new DocumentMetadata
            {
                Title = t.CdomTitle,
                Author = "Harborline Instruments Inc.",
                Subject = t.CdomTitle,
                Keywords = $"A= {FormatCoefficient(a)}  B= {FormatCoefficient(b)}"
            })
            .GeneratePdf(path);
    }

    /// <summary>
    /// A4 page with fixed margins; the default text style set here is inherited by every Text call
    /// that does not set its own font, size or color.
    /// </summary>
    private static void ComposePage(PageDescriptor page, CertText t)
    {
        page.Size(PageSizes.A4);
        page.MarginHorizontal(1.9f, Unit.Centimetre);
        page.MarginTop(1f, Unit.Centimetre);
        page.MarginBottom(0.8f, Unit.Centimetre);
        page.DefaultTextStyle(x => x
            .FontFamily(t.FontFamilies)
            .FontSize(t.BodySize)
            .FontColor(TextBlack)
            .LineHeight(1.35f));
    }

    /// <summary>
    /// Reads _logoBytes directly, relying on the export methods having called EnsureInitialized.
    /// Without a logo only the thin rule under the header is drawn.
    /// </summary>
    private static void ComposeHeader(IContainer container)
    {
        container.Column(col =>
        {
            col.Item().Element(c =>
            {
                if (_logoBytes != null)
                    c.AlignLeft().Width(2.255f, Unit.Centimetre).Image(_logoBytes);
            });
            col.Item().PaddingTop(2).LineHorizontal(0.5f).LineColor(TextBlack);
        });
    }

    /// <summary>
    /// Stacks title, info row, the temperature, conductivity and pressure blocks in that order,
    /// then the signature. The vertical paddings only set spacing.
    /// </summary>
    private static void ComposeContent(IContainer container, CertText t, CalibrationParams cal,
        string certNo, string deviceId, string firmwareVersion, string deviceType, string date)
    {
        container.PaddingTop(13).PaddingBottom(6).Column(col =>
        {
            col.Item().Element(c => ComposeTitleBlock(c, t, t.Title, t.TitleEn, certNo));
            col.Item().PaddingTop(10).Element(c => ComposeInfoRow(c, t, deviceId, firmwareVersion, deviceType, date));
            col.Item().PaddingTop(12).Element(c => ComposeCoefficientBlock(c, t,
                t.TempName, t.TempNameEn, "TX", t.TempLhs, cal.Tp));
            col.Item().PaddingTop(8).Element(c => ComposeCoefficientBlock(c, t,
                t.CondName, t.CondNameEn, "CX", t.CondLhs, cal.Cp));
            col.Item().PaddingTop(8).Element(c => ComposeCoefficientBlock(c, t,
                t.PresName, t.PresNameEn, "PX", t.PresLhs, cal.Dp));
            col.Item().PaddingTop(18).Element(c => ComposeSignature(c, t));
        });
    }

    private static void ComposeCdomContent(IContainer container, CertText t,
        double a, double b, string certNo, string deviceId, string firmwareVersion,
        string deviceType, string date)
    {
        container.PaddingTop(13).PaddingBottom(6).Column(col =>
        {
            col.Item().Element(c => ComposeTitleBlock(c, t, t.CdomTitle, t.CdomTitleEn, certNo));
            col.Item().PaddingTop(10).Element(c => ComposeInfoRow(c, t, deviceId, firmwareVersion, deviceType, date));
            col.Item().PaddingTop(14).Element(c => ComposeCdomCoefficientBlock(c, t, a, b));
            col.Item().PaddingTop(18).Element(c => ComposeSignature(c, t));
        });
    }

    /// <summary>
    /// Main title in the chosen language, then a small secondary line from CertText, then the
    /// certificate number joined by a language-specific separator.
    /// </summary>
    private static void ComposeTitleBlock(IContainer container, CertText t,
        string title, string titleEn, string certNo)
    {
        container.Column(col =>
        {
            col.Item().AlignCenter().Text(title).FontFamily(t.FontFamilies).FontSize(t.TitleSize).Bold().FontColor(TextBlack);
            col.Item().AlignCenter().PaddingTop(3).Text(titleEn).FontSize(9).FontColor(NeutralGray);
            col.Item().AlignCenter().PaddingTop(3).Text(t.CertNoLabel + t.LabelSep + certNo).FontSize(8.5f).FontColor(NeutralGray);
        });
    }

    /// <summary>
    /// Four equal columns in one table row; labels and values are paired by position, so the two
    /// arrays must stay in the same order.
    /// </summary>
    private static void ComposeInfoRow(IContainer container, CertText t,
        string deviceId, string firmwareVersion, string deviceType, string date)
    {
        string[] labels = { t.DeviceId, t.FirmwareVersion, t.DeviceType, t.CalibrationDate };
        string[] values = { deviceId, firmwareVersion, deviceType, date };

        container.Table(table =>
        {
            table.ColumnsDefinition(d =>
            {
                for (int i = 0; i < 4; i++) d.RelativeColumn(1);
            });
            for (int i = 0; i < 4; i++)
            {
                // Copied so each cell lambda keeps its own index, because a C# for-loop variable
                // is one variable shared by all iterations.
                int idx = i;
                table.Cell()
                    .Background(LighterBlue)
                    .Border(0.5f)
                    .BorderColor(BorderBlue)
                    .PaddingVertical(5)
                    .PaddingHorizontal(7)
                    .Column(c =>
                    {
                        c.Item().Text(labels[idx]).FontSize(8.5f).FontColor(NeutralGray);
                        c.Item().PaddingTop(2).Text(values[idx]).FontSize(t.BodySize).FontColor(TextBlack);
                    });
            }
        });
    }

    /// <summary>
    /// Draws one cubic coefficient block: a blue title bar, the formula line, and a two-by-two
    /// grid. values[0] is printed as prefix3, so with prefix TX the grid reads TX3, TX2 in the
    /// first row and TX1, TX0 in the second.
    /// </summary>
    private static void ComposeCoefficientBlock(IContainer container, CertText t,
        string name, string nameEn, string prefix, string lhs, double[] values)
    {
        container
            .Border(0.75f)
            .BorderColor(BorderBlue)
            .Column(block =>
            {
                block.Item()
                    .Background(PrimaryBlue)
                    .PaddingVertical(4)
                    .PaddingHorizontal(10)
                    .Row(r =>
                    {
                        r.RelativeItem().Text(name).FontFamily(t.FontFamilies)
                            .FontSize(t.BlockTitleSize).Bold().FontColor("#FFFFFF");
                        r.AutoItem().Text(nameEn).FontSize(8.5f).FontColor(LightBlue);
                    });

                block.Item().Padding(6).Column(body =>
                {
                    body.Item().Text(x =>
                    {
                        x.Span(t.Formula + "  ").FontSize(9).FontColor(NeutralGray);
                        x.Span($"{lhs} = {prefix}3·x³ + {prefix}2·x² + {prefix}1·x + {prefix}0")
                            .FontFamily(t.FontFamilies).FontSize(t.BodySize).Bold().FontColor(PrimaryBlue);
                    });
                    body.Item().PaddingTop(5).Border(0.5f).BorderColor(BorderBlue).Table(grid =>
                    {
                        grid.ColumnsDefinition(d =>
                        {
                            d.RelativeColumn();
                            d.RelativeColumn();
                        });
                        for (int i = 0; i < 4; i++)
                        {
                            // Cells fill row by row: i = 0 and 1 get a bottom border, i = 0 and 2
                            // a right border, giving only the inner grid lines since the outer
                            // frame comes from the surrounding Border.
                            IContainer cell = grid.Cell();
                            if (i < 2)
                                cell = cell.BorderBottom(0.5f).BorderColor(BorderBlue);
                            if (i % 2 == 0)
                                cell = cell.BorderRight(0.5f).BorderColor(BorderBlue);
                            cell
                                .Background(LighterBlue)
                                .PaddingVertical(3)
                                .PaddingHorizontal(8)
                                .Text($"{prefix}{3 - i}= {FormatCoefficient(values[i])}")
                                .FontFamily(t.FontFamilies)
                                .FontSize(t.BodySize).Bold().FontColor(PrimaryBlue);
                        }
                    });
                });
            });
    }

    /// <summary>
    /// Linear counterpart of ComposeCoefficientBlock: formula Y = A + B·N, a localized explanation
    /// of Y and N, and A and B stacked as two rows with a line between them.
    /// </summary>
    private static void ComposeCdomCoefficientBlock(IContainer container, CertText t, double a, double b)
    {
        container
            .Border(0.75f)
            .BorderColor(BorderBlue)
            .Column(block =>
            {
                block.Item()
                    .Background(PrimaryBlue)
                    .PaddingVertical(4)
                    .PaddingHorizontal(10)
                    .Row(r =>
                    {
                        r.RelativeItem().Text(t.CdomName).FontFamily(t.FontFamilies)
                            .FontSize(t.BlockTitleSize).Bold().FontColor("#FFFFFF");
                        r.AutoItem().Text(t.CdomNameEn).FontSize(8.5f).FontColor(LightBlue);
                    });

                block.Item().Padding(6).Column(body =>
                {
                    body.Item().Text(x =>
                    {
                        x.Span(t.Formula + "  ").FontSize(9).FontColor(NeutralGray);
                        x.Span("Y = A + B·N")
                            .FontFamily(t.FontFamilies).FontSize(t.BodySize).Bold().FontColor(PrimaryBlue);
                    });
                    body.Item().PaddingTop(2).Text(t.CdomFormulaDesc)
                        .FontSize(8.5f).FontColor(NeutralGray);
                    body.Item().PaddingTop(5).Border(0.5f).BorderColor(BorderBlue).Column(coefs =>
                    {
                        coefs.Item()
                            .BorderBottom(0.5f).BorderColor(BorderBlue)
                            .Background(LighterBlue)
                            .PaddingVertical(3)
                            .PaddingHorizontal(8)
                            .Text("A= " + FormatCoefficient(a))
                            .FontFamily(t.FontFamilies)
                            .FontSize(t.BodySize).Bold().FontColor(PrimaryBlue);
                        coefs.Item()
                            .Background(LighterBlue)
                            .PaddingVertical(3)
                            .PaddingHorizontal(8)
                            .Text("B= " + FormatCoefficient(b))
                            .FontFamily(t.FontFamilies)
                            .FontSize(t.BodySize).Bold().FontColor(PrimaryBlue);
                    });
                });
            });
    }

    /// <summary>
    /// Issuer label plus organisation name, an empty signature line for the signer, and a centered
    /// note about the seal.
    /// </summary>
    private static void ComposeSignature(IContainer container, CertText t)
    {
        container.Column(col =>
        {
            col.Item().Text(x =>
            {
                x.Span(t.IssuedBy).FontSize(t.BodySize).FontColor(TextBlack);
                // The prefix is a full-width space, which keeps the gap consistent with the
                // Chinese label punctuation.
                x.Span("　" + t.IssuedByOrg).FontSize(t.BodySize);
            });
            col.Item().PaddingTop(12).Text(t.Signer + " ____________________").FontSize(t.BodySize);
            col.Item().PaddingTop(10).AlignCenter()
                .Text(t.SealNote).FontSize(8.5f).FontColor(NeutralGray);
        });
    }

    /// <summary>
    /// Contact line under a rule, then a page counter assembled from localized pieces around
    /// QuestPDF's current page and total pages placeholders, which are filled in at layout time,
    /// then the document number in small gray type.
    /// </summary>
    private static void ComposeFooter(IContainer container, CertText t, string certNo)
    {
        container.Column(col =>
        {
            col.Item().BorderTop(0.75f).BorderColor(TextBlack).PaddingTop(4).AlignCenter()
                .Text(t.FooterContact).FontSize(t.FooterSize).FontColor(NeutralGray);
            col.Item().PaddingTop(2).AlignCenter().Text(x =>
            {
                x.Span(t.PagePrefix + " ").FontSize(10).FontColor(NeutralGray);
                x.CurrentPageNumber().FontSize(10).FontColor(NeutralGray);
                x.Span(" " + t.PageMiddle + " ").FontSize(10).FontColor(NeutralGray);
                x.TotalPages().FontSize(10).FontColor(NeutralGray);
                x.Span(" " + t.PageSuffix).FontSize(10).FontColor(NeutralGray);
            });
            col.Item().PaddingTop(2).AlignCenter().Text(t.DocNoLabel + " " + certNo)
                .FontSize(6).FontColor(FooterGray);
        });
    }

    /// <summary>
    /// The serial is the last three digits found anywhere in deviceId, left-padded to three, or 001
    /// when there are none. Examples: CTD-2024-0157 gives digits 20240157 and serial 157; A12 gives
    /// 012; null gives 001. The result has the form HL-CC-CTD-yyyyMMdd-157.
    /// </summary>
    private static string BuildCertNo(string category, DateTime date, string deviceId)
    {
        var digits = new string((deviceId ?? string.Empty).Where(char.IsDigit).ToArray());
        var serial = digits.Length >= 3 ? digits[^3..] : digits.Length > 0 ? digits.PadLeft(3, '0') : "001";
        return $"HL-CC-{category}-{date:yyyyMMdd}-{serial}";
    }

    /// <summary>
    /// Joins TX, CX and PX groups of four entries each; every entry ends in two spaces, and TrimEnd
    /// drops the final pair.
    /// </summary>
    private static string BuildKeywords(CalibrationParams cal)
    {
        var sb = new StringBuilder();
        AppendGroupKeywords(sb, "TX", cal.Tp);
        AppendGroupKeywords(sb, "CX", cal.Cp);
        AppendGroupKeywords(sb, "PX", cal.Dp);
        return sb.ToString().TrimEnd();
    }

    private static void AppendGroupKeywords(StringBuilder sb, string prefix, double[] values)
    {
        // Index i maps to power 3 - i, matching the order used in ComposeCoefficientBlock.
        for (int i = 0; i < 4; i++)
            sb.Append(prefix).Append(3 - i).Append("= ").Append(FormatCoefficient(values[i])).Append("  ");
    }

    /// <summary>
    /// Formats in invariant scientific notation with six decimals and a two-digit minimum exponent.
    /// Zero, including negative zero, prints as 0.
    /// </summary>
    private static string FormatCoefficient(double v)
    {
        if (v == 0) return "0";
        // E6 yields a three-digit exponent, for example 1234.5678 becomes 1.234568E+003 and
        // -0.000012345 becomes -1.234500E-005.
        string raw = v.ToString("E6", CultureInfo.InvariantCulture);
        int eIndex = raw.IndexOf('E');
        // NaN and infinities format without an uppercase E and are returned as they are.
        if (eIndex < 0) return raw;
        string mantissa = raw[..eIndex];
        string expPart = raw[(eIndex + 1)..];
        char sign = expPart[0];
        // Leading zeros are stripped and the exponent is padded back to two digits: 003 becomes
        // 03, 000 becomes 00, and 123 stays 123.
        string digits = expPart[1..].TrimStart('0');
        if (digits.Length == 0) digits = "0";
        if (digits.Length == 1) digits = "0" + digits;
        return $"{mantissa}E{sign}{digits}";
    }

    /// <summary>
    /// Localized strings and sizes chosen by exact language code; only en-US and ru-RU are
    /// recognised, and every other code, including null, falls back to Chinese.
    /// </summary>
    private sealed class CertText
    {
        public readonly string Lang;

        public CertText(string language) { Lang = language ?? "zh-CN"; }

        private bool En => Lang == "en-US";
        private bool Ru => Lang == "ru-RU";
        private bool Zh => !En && !Ru;

        /// <summary>
        /// Fonts are listed in order of preference: the first for the main script of the language,
        /// the second for glyphs the first lacks.
        /// </summary>
        public string[] FontFamilies => Zh
            ? new[] { "Microsoft YaHei", "Source Sans 3" }
            : new[] { "Source Sans 3", "Microsoft YaHei" };

        /// <summary>
        /// Chinese uses slightly smaller body, title and block sizes but a larger footer size than
        /// the other two languages.
        /// </summary>
        public float BodySize => Zh ? 10.5f : 11f;
        public float TitleSize => Zh ? 18f : 20f;
        public float BlockTitleSize => Zh ? 11f : 13f;
        public float FooterSize => Zh ? 10f : 9.5f;

        public string Title => En ? "CALIBRATION CERTIFICATE"
            : Ru ? "СЕРТИФИКАТ КАЛИБРОВКИ" : "校准证书";

        /// <summary>
        /// For Chinese this line shows the English title under the Chinese one; for English and
        /// Russian it shows the organisation name instead.
        /// </summary>
        public string TitleEn => Zh ? "CALIBRATION CERTIFICATE" : "Harborline Instruments Inc.";

        public string CertNoLabel => En ? "Certificate No."
            : Ru ? "Номер сертификата" : "证书编号";

        public string LabelSep => Zh ? "：" : ": ";

        public string DocNoLabel => En ? "Document No."
            : Ru ? "Номер документа" : "资料编号";

        public string DeviceId => En ? "Device ID"
            : Ru ? "Серийный номер" : "设备编号";

        public string FirmwareVersion => En ? "Firmware Version"
            : Ru ? "Версия прошивки" : "固件版本";

        public string DeviceType => En ? "Device Type"
            : Ru ? "Тип прибора" : "设备类型";

        public string CalibrationDate => En ? "Calibration Date"
            : Ru ? "Дата калибровки" : "校准日期";

        public string TempName => En ? "Temperature Coefficients"
            : Ru ? "Коэффициенты температуры" : "温度校准系数";
        /// <summary>
        /// These English block subtitles are the same in every language and sit beside the
        /// localized block name in the title bar.
        /// </summary>
        public string TempNameEn => "TEMPERATURE";

        public string CondName => En ? "Conductivity Coefficients"
            : Ru ? "Коэффициенты электропроводности" : "电导率校准系数";
        public string CondNameEn => "CONDUCTIVITY";

        public string PresName => En ? "Pressure Coefficients"
            : Ru ? "Коэффициенты давления" : "压力校准系数";
        public string PresNameEn => "PRESSURE";

        public string CdomTitle => En ? "CDOM CALIBRATION CERTIFICATE"
            : Ru ? "СЕРТИФИКАТ КАЛИБРОВКИ CDOM" : "CDOM 校准证书";

        /// <summary>
        /// Same pattern as TitleEn, applied to the CDOM title.
        /// </summary>
        public string CdomTitleEn => Zh ? "CDOM CALIBRATION CERTIFICATE" : "Harborline Instruments Inc.";

        public string CdomName => En ? "CDOM Coefficients"
            : Ru ? "Коэффициенты CDOM" : "CDOM 校准系数";
        public string CdomNameEn => "CDOM";

        /// <summary>
        /// Used by ExportCdom as the device type value in the info row, so the CDOM certificate
        /// never shows a caller-supplied type.
        /// </summary>
        public string CdomDeviceType => En ? "CTD Probe"
            : Ru ? "CTD-зонд" : "多参数水质仪";

        public string CdomFormulaDesc => En ? "Y: corrected measurement; N: instrument signal value"
            : Ru ? "Y — скорректированное значение измеряемой величины; N — сигнал прибора"
            : "Y 为修正后仪器测量值；N 为仪器信号值";

        public string TempLhs => En ? "Temperature"
            : Ru ? "Температура" : "温度";

        public string CondLhs => En ? "Conductivity"
            : Ru ? "Электропроводность" : "电导率";

        public string PresLhs => En ? "Pressure"
            : Ru ? "Давление" : "压力";

        public string Formula => En ? "Formula:"
            : Ru ? "Формула:" : "公式：";

        public string IssuedBy => En ? "Issued by:"
            : Ru ? "Калибровочная лаборатория:" : "校准单位：";

        /// <summary>
        /// The organisation name is localized only for Chinese; English and Russian share one form.
        /// </summary>
        public string IssuedByOrg => Zh ? "海线仪器公司" : "Harborline Instruments Inc.";

        public string Signer => En ? "Calibrated by:"
            : Ru ? "Калибровщик:" : "校准人员：";

        public string SealNote => En
            ? "This certificate is invalid without the calibration seal."
            : Ru ? "Сертификат недействителен без печати калибровочной лаборатории."
            : "本证书未加盖校准专用章无效。";

        /// <summary>
        /// Two fixed contact lines, one for Chinese and one shared by English and Russian.
        /// </summary>
        public string FooterContact => Zh
            ? "海线仪器公司 电话: 000-00000000 网址: www.harborline.example 电邮: info@harborline.example"
            : "Harborline Instruments Inc.  +00 000 00000000  www.harborline.example  info@harborline.example";

        /// <summary>
        /// Combined by ComposeFooter as prefix, page, middle, total, suffix; only Chinese needs a
        /// suffix, so the other languages end with an empty piece.
        /// </summary>
        public string PagePrefix => En ? "Page" : Ru ? "Стр." : "第";
        public string PageMiddle => En ? "of" : Ru ? "из" : "页 共";
        public string PageSuffix => Zh ? "页" : "";
    }
}
