// Stand-in for QuestPDF's layout: a plain flow layout written with PdfPig's document builder. Items of
// a column flow down the page and go on to a new page when full; rows, tables and decorated containers
// stay on one page. A character no chosen font can write is replaced ('?', or a space for a space).
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts;
using UglyToad.PdfPig.Fonts.Encodings;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Fonts.TrueType;
using UglyToad.PdfPig.Fonts.TrueType.Parser;
using UglyToad.PdfPig.Writer;
using AddedFont = UglyToad.PdfPig.Writer.PdfDocumentBuilder.AddedFont;

namespace QuestPDF.Drawing;

/// <summary>A laid-out piece of the document.</summary>
internal abstract class Element
{
    /// <summary>The height it takes at the given width.</summary>
    public abstract double Height(Renderer r, double width);

    /// <summary>The width it needs when placed at its own width (at most width).</summary>
    public virtual double NaturalWidth(Renderer r, double width) => width;

    /// <summary>
    /// Draws it with its top at y in a box of width × height and returns the y below it. With flow set
    /// it may go on to new pages, and the y returned is on the last of them.
    /// </summary>
    public abstract double Draw(Renderer r, double x, double y, double width, double height, bool flow);
}

/// <summary>A slot holding one element, with the decoration set by the call that made it.</summary>
internal sealed class Container : Element, IContainer
{
    public Element? Child;
    public double PadLeft, PadTop, PadRight, PadBottom, BorderLeft, BorderTop, BorderRight, BorderBottom;
    public double? Align, FixedWidth;
    public string? Background;
    public string BorderColor = "#000000";

    public static double Points(float value, Unit unit) => value * 72 / 2.54; // Centimetre is the only unit

    private double ChildWidth(Renderer r, double width)
    {
        var inner = (FixedWidth is { } fixedWidth ? Math.Min(fixedWidth, width) : width) - PadLeft - PadRight;
        return Align != null && Child != null ? Child.NaturalWidth(r, inner) : inner;
    }

    public override double Height(Renderer r, double width) =>
        PadTop + PadBottom + (Child?.Height(r, ChildWidth(r, width)) ?? 0);

    public override double NaturalWidth(Renderer r, double width) =>
        FixedWidth ?? PadLeft + PadRight + (Child?.NaturalWidth(r, width - PadLeft - PadRight) ?? 0);

    public override double Draw(Renderer r, double x, double y, double width, double height, bool flow)
    {
        var decorated = Background != null || BorderLeft + BorderTop + BorderRight + BorderBottom > 0;
        if (Background != null) r.Rectangle(Background, x, y - height, width, height);
        if (BorderTop > 0) r.Line(BorderColor, BorderTop, x, y, x + width, y);
        if (BorderBottom > 0) r.Line(BorderColor, BorderBottom, x, y - height, x + width, y - height);
        if (BorderLeft > 0) r.Line(BorderColor, BorderLeft, x, y, x, y - height);
        if (BorderRight > 0) r.Line(BorderColor, BorderRight, x + width, y, x + width, y - height);
        if (Child == null) return y - height;
        var childWidth = ChildWidth(r, width);
        var childX = x + PadLeft + (Align ?? 0) * (width - PadLeft - PadRight - childWidth);
        return Child.Draw(r, childX, y - PadTop, childWidth, height - PadTop - PadBottom, flow && !decorated) - PadBottom;
    }
}

/// <summary>Items top to bottom; in the page flow an item that does not fit goes on to a new page.</summary>
internal sealed class ColumnElement : Element
{
    public readonly List<Container> Items = new();

    public Container Add()
    {
        var item = new Container();
        Items.Add(item);
        return item;
    }

    public override double Height(Renderer r, double width) => Items.Sum(i => i.Height(r, width));

    public override double Draw(Renderer r, double x, double y, double width, double height, bool flow)
    {
        var top = y;
        foreach (var item in Items)
        {
            var itemHeight = item.Height(r, width);
            if (flow && y - itemHeight < r.Bottom && y < r.Top) y = r.NewPage();
            y = item.Draw(r, x, y, width, itemHeight, flow && y - itemHeight < r.Bottom);
        }
        return flow ? y : top - height;
    }
}

/// <summary>Items side by side: auto items at their own width, relative ones sharing the rest.</summary>
internal sealed class RowElement : Element
{
    public readonly List<(Container Item, bool Auto, float Weight)> Items = new();

    public Container Add(bool auto, float weight)
    {
        var item = new Container();
        Items.Add((item, auto, weight));
        return item;
    }

    private double[] Widths(Renderer r, double width)
    {
        var autos = Items.Sum(i => i.Auto ? i.Item.NaturalWidth(r, width) : 0);
        var weights = Items.Sum(i => i.Weight);
        return Items.Select(i => i.Auto ? i.Item.NaturalWidth(r, width) : Math.Max(0, width - autos) * i.Weight / weights).ToArray();
    }

    public override double Height(Renderer r, double width)
    {
        var widths = Widths(r, width);
        return Items.Select((i, n) => i.Item.Height(r, widths[n])).DefaultIfEmpty(0).Max();
    }

    public override double Draw(Renderer r, double x, double y, double width, double height, bool flow)
    {
        var widths = Widths(r, width);
        for (int n = 0; n < Items.Count; n++)
        {
            Items[n].Item.Draw(r, x, y, widths[n], height, false);
            x += widths[n];
        }
        return y - height;
    }
}

/// <summary>Spans of text, wrapped at spaces (or anywhere in a word too long for the line).</summary>
internal sealed class TextElement : Element
{
    private readonly List<TextSpanDescriptor> _spans = new();

    public TextSpanDescriptor Add(Func<Renderer, string> content)
    {
        var span = new TextSpanDescriptor(content);
        _spans.Add(span);
        return span;
    }

    private List<List<Glyph>> Lines(Renderer r, double width)
    {
        var lines = new List<List<Glyph>>();
        var line = new List<Glyph>();
        var lastSpace = -1;
        foreach (var span in _spans)
        {
            var style = span.Style;
            var page = r.DefaultStyle;
            var families = style.Families ?? page.Families ?? Array.Empty<string>();
            var bold = style.IsBold ?? page.IsBold ?? false;
            var size = style.Size ?? page.Size ?? 12;
            var color = style.Color ?? page.Color ?? "#000000";
            var lineHeight = size * (style.Height ?? page.Height ?? 1);
            foreach (var c in span.Content(r))
            {
                var (font, written, advance) = r.Glyph(families, bold, c);
                var glyph = new Glyph(font, written, advance * size, size, color, lineHeight);
                if (line.Count > 0 && c != ' ' && line.Sum(g => g.Width) + glyph.Width > width)
                {
                    var cut = lastSpace >= 0 ? lastSpace + 1 : line.Count;
                    lines.Add(line.GetRange(0, cut));
                    line.RemoveRange(0, cut);
                    lastSpace = -1;
                }
                line.Add(glyph);
                if (c == ' ') lastSpace = line.Count - 1;
            }
        }
        if (line.Count > 0) lines.Add(line);
        return lines;
    }

    public override double Height(Renderer r, double width) => Lines(r, width).Sum(l => l.Max(g => g.LineHeight));

    public override double NaturalWidth(Renderer r, double width) =>
        Lines(r, width).Select(l => l.Sum(g => g.Width)).DefaultIfEmpty(0).Max();

    public override double Draw(Renderer r, double x, double y, double width, double height, bool flow)
    {
        var top = y;
        foreach (var line in Lines(r, width))
        {
            var lineHeight = line.Max(g => g.LineHeight);
            if (flow && y - lineHeight < r.Bottom && y < r.Top) y = r.NewPage();
            var size = line.Max(g => g.Size);
            var baseline = y - (lineHeight - size) / 2 - size * 0.8;
            var left = x;
            // Glyphs of one font, size and colour are written together, so the page text keeps them in one piece.
            for (int start = 0, end; start < line.Count; start = end)
            {
                var first = line[start];
                for (end = start; end < line.Count && line[end].Font == first.Font
                     && line[end].Size == first.Size && line[end].Color == first.Color; end++) { }
                var run = line.GetRange(start, end - start);
                r.Text(first.Color, new string(run.Select(g => g.Char).ToArray()), first.Size, left, baseline, first.Font);
                left += run.Sum(g => g.Width);
            }
            y -= lineHeight;
        }
        return flow ? y : top - height;
    }

    private readonly record struct Glyph(AddedFont Font, char Char, double Width, double Size, string Color, double LineHeight);
}

/// <summary>A PNG or JPEG image as wide as its slot, its height kept in proportion.</summary>
internal sealed class ImageElement : Element
{
    private readonly byte[] _data;
    private readonly int _width, _height;

    public ImageElement(byte[] data)
    {
        _data = data;
        (_width, _height) = PixelSize();
    }

    private bool IsPng => _data.Length > 24 && _data[0] == 0x89 && _data[1] == (byte)'P';

    /// <summary>From the PNG header, or from the JPEG start-of-frame segment; (0, 0) when neither is found.</summary>
    private (int Width, int Height) PixelSize()
    {
        var b = _data;
        if (IsPng) return (b[16] << 24 | b[17] << 16 | b[18] << 8 | b[19], b[20] << 24 | b[21] << 16 | b[22] << 8 | b[23]);
        for (int i = 2; i + 8 < b.Length && b[i] == 0xFF; i += 2 + (b[i + 2] << 8 | b[i + 3]))
        {
            if (b[i + 1] is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
                return (b[i + 7] << 8 | b[i + 8], b[i + 5] << 8 | b[i + 6]);
        }
        return (0, 0);
    }

    public override double Height(Renderer r, double width) => _width > 0 ? width * _height / _width : 0;

    public override double Draw(Renderer r, double x, double y, double width, double height, bool flow)
    {
        var imageHeight = Height(r, width);
        if (imageHeight > 0) r.Image(_data, IsPng, new PdfRectangle(x, y - imageHeight, x + width, y));
        return y - height;
    }
}

/// <summary>A horizontal line across its slot.</summary>
internal sealed class LineElement : Element
{
    private readonly double _thickness;
    public string Color = "#000000";

    public LineElement(double thickness) { _thickness = thickness; }

    public override double Height(Renderer r, double width) => _thickness;

    public override double Draw(Renderer r, double x, double y, double width, double height, bool flow)
    {
        r.Line(Color, _thickness, x, y - _thickness / 2, x + width, y - _thickness / 2);
        return y - height;
    }
}

/// <summary>Lays a document out on pages and writes them with PdfPig's document builder.</summary>
internal sealed class Renderer
{
    private readonly PdfDocumentBuilder _builder = new();
    private readonly List<(PdfPageBuilder Page, PageDescriptor Section)> _pages = new();
    private readonly AddedFont _regular, _bold;
    private readonly List<(AddedFont Font, string Family, bool Bold)> _registered = new();
    private readonly Dictionary<(AddedFont, char), double?> _advances = new();
    private PdfPageBuilder _page = null!;
    private PageDescriptor _section = null!;

    public Renderer()
    {
        _regular = _builder.AddStandard14Font(Standard14Font.Helvetica);
        _bold = _builder.AddStandard14Font(Standard14Font.HelveticaBold);
        lock (FontManager.Fonts)
        {
            foreach (var font in FontManager.Fonts.Where(f => _builder.CanUseTrueTypeFont(f, out _)))
            {
                var names = TrueTypeFontParser.Parse(new TrueTypeDataBytes(font)).TableRegister.NameTable;
                _registered.Add((_builder.AddTrueTypeFont(font), names?.FontFamilyName ?? "",
                    names?.FontSubFamilyName?.Contains("Bold") == true));
            }
        }
    }

    public int PageNumber { get; private set; }
    public int TotalPages { get; private set; }
    public double Top { get; private set; }
    public double Bottom { get; private set; }
    public TextStyle DefaultStyle => _section.Style;

    public byte[] Render(Document document)
    {
        foreach (var section in document.Pages)
        {
            _section = section;
            var top = NewPage();
            section.ContentSlot.Draw(this, section.Left, top, section.Width, section.ContentSlot.Height(this, section.Width), true);
        }
        TotalPages = _pages.Count;
        // The footers go on last, when the number of pages is known.
        for (int n = 0; n < _pages.Count; n++)
        {
            (_page, _section) = _pages[n];
            PageNumber = n + 1;
            var height = _section.FooterSlot.Height(this, _section.Width);
            _section.FooterSlot.Draw(this, _section.Left, _section.Bottom + height, _section.Width, height, false);
        }
        var metadata = document.Metadata;
        _builder.DocumentInformation.Title = metadata.Title;
        _builder.DocumentInformation.Author = metadata.Author;
        _builder.DocumentInformation.Subject = metadata.Subject;
        _builder.DocumentInformation.Keywords = metadata.Keywords;
        return _builder.Build();
    }

    /// <summary>Starts a page of the current section with its header drawn; returns the top of its content area.</summary>
    public double NewPage()
    {
        var s = _section;
        _page = _builder.AddPage(s.PageSize.Width, s.PageSize.Height);
        _pages.Add((_page, s));
        PageNumber = _pages.Count;
        var headerHeight = s.HeaderSlot.Height(this, s.Width);
        s.HeaderSlot.Draw(this, s.Left, s.PageSize.Height - s.Top, s.Width, headerHeight, false);
        Top = s.PageSize.Height - s.Top - headerHeight;
        Bottom = s.Bottom + s.FooterSlot.Height(this, s.Width);
        return Top;
    }

    /// <summary>
    /// The font for c: the registered fonts of the families in order (the bold or regular face first),
    /// then Helvetica. When none can write c, Helvetica writes a space for a space and '?' for anything
    /// else. The advance is per point of size.
    /// </summary>
    public (AddedFont Font, char Char, double Advance) Glyph(string[] families, bool bold, char c)
    {
        var fonts = families
            .SelectMany(family => _registered.Where(f => string.Equals(f.Family, family, StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => f.Bold != bold).Select(f => f.Font))
            .Append(bold ? _bold : _regular);
        foreach (var font in fonts)
        {
            if (Advance(font, c) is { } advance) return (font, c, advance);
        }
        var fallback = bold ? _bold : _regular;
        var replacement = char.IsWhiteSpace(c) ? ' ' : '?';
        return (fallback, replacement, Advance(fallback, replacement)!.Value);
    }

    private double? Advance(AddedFont font, char c)
    {
        if (!_advances.TryGetValue((font, c), out var advance))
        {
            // PdfPig declares StandardEncoding for Helvetica but writes other characters under codes that
            // read back as other glyphs: those count as missing from the font.
            var standard = font == _regular || font == _bold;
            if (!standard || StandardEncoding.Instance.ContainsName(GlyphList.AdobeGlyphList.UnicodeCodePointToName(c)))
            {
                try { advance = _page.MeasureText(c.ToString(), 1, new PdfPoint(0, 0), font)[^1].EndBaseLine.X; }
                catch (InvalidOperationException) { } // PdfPig: "The font does not contain a character"
            }
            _advances[(font, c)] = advance;
        }
        return advance;
    }

    public void Text(string color, string text, double size, double x, double baseline, AddedFont font)
    {
        _page.SetTextAndFillColor(R(color), G(color), B(color));
        _page.AddText(text, size, new PdfPoint(x, baseline), font);
    }

    public void Rectangle(string color, double x, double y, double width, double height)
    {
        _page.SetStrokeColor(R(color), G(color), B(color));
        _page.SetTextAndFillColor(R(color), G(color), B(color));
        _page.DrawRectangle(new PdfPoint(x, y), width, height, 0.1, true);
    }

    public void Line(string color, double thickness, double x1, double y1, double x2, double y2)
    {
        _page.SetStrokeColor(R(color), G(color), B(color));
        _page.DrawLine(new PdfPoint(x1, y1), new PdfPoint(x2, y2), thickness);
    }

    public void Image(byte[] data, bool png, PdfRectangle area)
    {
        if (png) _page.AddPng(data, area);
        else _page.AddJpeg(data, area);
    }

    private static byte R(string color) => Convert.ToByte(color.Substring(1, 2), 16);
    private static byte G(string color) => Convert.ToByte(color.Substring(3, 2), 16);
    private static byte B(string color) => Convert.ToByte(color.Substring(5, 2), 16);
}
