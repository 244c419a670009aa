// Stand-in for QuestPDF.Helpers: the page size CertificatePdfExporter uses.
namespace QuestPDF.Helpers;

/// <summary>A page size in points.</summary>
public sealed class PageSize
{
    internal PageSize(double width, double height) { Width = width; Height = height; }

    internal double Width { get; }
    internal double Height { get; }
}

/// <summary>Standard page sizes.</summary>
public static class PageSizes
{
    /// <summary>ISO A4, 210 × 297 mm.</summary>
    public static PageSize A4 { get; } = new(210 * 72 / 25.4, 297 * 72 / 25.4);
}
