// Stand-in for QuestPDF.Infrastructure: the types CertificatePdfExporter names.
namespace QuestPDF.Infrastructure;

/// <summary>The licence kinds a program may declare.</summary>
public enum LicenseType
{
    /// <summary>The professional licence.</summary>
    Professional
}

/// <summary>Length units.</summary>
public enum Unit
{
    /// <summary>Centimetres (72 / 2.54 points each).</summary>
    Centimetre
}

/// <summary>A slot of the document that takes one element; the calls on it are in QuestPDF.Fluent.</summary>
public interface IContainer
{
}

/// <summary>The document information written into the PDF.</summary>
public sealed class DocumentMetadata
{
    /// <summary>The document title.</summary>
    public string? Title { get; set; }

    /// <summary>The author.</summary>
    public string? Author { get; set; }

    /// <summary>The subject.</summary>
    public string? Subject { get; set; }

    /// <summary>The keywords.</summary>
    public string? Keywords { get; set; }
}

/// <summary>A text style; unset parts are taken from the page's default style.</summary>
public sealed record TextStyle
{
    internal static readonly TextStyle Default = new();

    internal string[]? Families { get; init; }
    internal float? Size { get; init; }
    internal string? Color { get; init; }
    internal float? Height { get; init; }
    internal bool? IsBold { get; init; }

    /// <summary>The font families to try, in order.</summary>
    public TextStyle FontFamily(params string[] families) => this with { Families = families };

    /// <summary>The font size in points.</summary>
    public TextStyle FontSize(float size) => this with { Size = size };

    /// <summary>The text colour, "#RRGGBB".</summary>
    public TextStyle FontColor(string color) => this with { Color = color };

    /// <summary>The line height as a multiple of the font size.</summary>
    public TextStyle LineHeight(float factor) => this with { Height = factor };
}
