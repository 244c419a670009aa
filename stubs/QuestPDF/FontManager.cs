// Stand-in for QuestPDF's font registry: the registered font files are offered to PdfPig when a PDF is written.
namespace QuestPDF.Drawing;

/// <summary>Fonts registered by the program.</summary>
public static class FontManager
{
    internal static readonly List<byte[]> Fonts = new();

    /// <summary>Registers a font file; a TrueType font PdfPig can embed is used for the texts of its family.</summary>
    public static void RegisterFontFromStream(Stream stream)
    {
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        lock (Fonts) Fonts.Add(copy.ToArray());
    }
}
