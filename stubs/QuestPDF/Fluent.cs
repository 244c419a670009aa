// Stand-in for QuestPDF.Fluent: the document, page and element calls CertificatePdfExporter makes.
// The elements are kept as a tree and written with PdfPig when the PDF is generated.
using QuestPDF.Drawing;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

/// <summary>A document of page sections, written to PDF by <see cref="GeneratePdf"/>.</summary>
public sealed class Document
{
    internal readonly List<PageDescriptor> Pages = new();
    internal DocumentMetadata Metadata = new();

    private Document() { }

    /// <summary>Creates a document; the handler adds its page sections.</summary>
    public static Document Create(Action<DocumentDescriptor> handler)
    {
        var document = new Document();
        handler(new DocumentDescriptor(document));
        return document;
    }

    /// <summary>Sets the document information written into the PDF.</summary>
    public Document WithMetadata(DocumentMetadata metadata)
    {
        Metadata = metadata;
        return this;
    }

    /// <summary>Lays the document out on pages and writes the PDF to path.</summary>
    public void GeneratePdf(string path) => File.WriteAllBytes(path, new Renderer().Render(this));
}

/// <summary>Adds page sections to a document.</summary>
public sealed class DocumentDescriptor
{
    private readonly Document _document;

    internal DocumentDescriptor(Document document) { _document = document; }

    /// <summary>Adds a page section: as many pages as its content needs.</summary>
    public void Page(Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        handler(page);
        _document.Pages.Add(page);
    }
}

/// <summary>A page section: size, margins, default text style, header, content and footer.</summary>
public sealed class PageDescriptor
{
    internal PageSize PageSize = PageSizes.A4;
    internal double Left, Right, Top, Bottom;
    internal TextStyle Style = TextStyle.Default;
    internal readonly Container HeaderSlot = new(), ContentSlot = new(), FooterSlot = new();

    internal double Width => PageSize.Width - Left - Right;

    /// <summary>Sets the page size.</summary>
    public void Size(PageSize size) => PageSize = size;

    /// <summary>Sets the left and right margins.</summary>
    public void MarginHorizontal(float value, Unit unit) => Left = Right = Container.Points(value, unit);

    /// <summary>Sets the top margin.</summary>
    public void MarginTop(float value, Unit unit) => Top = Container.Points(value, unit);

    /// <summary>Sets the bottom margin.</summary>
    public void MarginBottom(float value, Unit unit) => Bottom = Container.Points(value, unit);

    /// <summary>Sets the text style every text of the section starts from.</summary>
    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Style = handler(TextStyle.Default);

    /// <summary>The slot drawn at the top of every page.</summary>
    public IContainer Header() => HeaderSlot;

    /// <summary>The slot that flows over the pages.</summary>
    public IContainer Content() => ContentSlot;

    /// <summary>The slot drawn at the bottom of every page.</summary>
    public IContainer Footer() => FooterSlot;
}

/// <summary>Items stacked top to bottom.</summary>
public sealed class ColumnDescriptor
{
    internal readonly ColumnElement Column = new();

    /// <summary>Adds an item below the previous ones.</summary>
    public IContainer Item() => Column.Add();
}

/// <summary>Items side by side.</summary>
public sealed class RowDescriptor
{
    internal readonly RowElement Row = new();

    /// <summary>Adds an item that shares the width left by the auto items.</summary>
    public IContainer RelativeItem() => Row.Add(false, 1);

    /// <summary>Adds an item as wide as its content.</summary>
    public IContainer AutoItem() => Row.Add(true, 0);
}

/// <summary>A table: cells fill the columns row by row.</summary>
public sealed class TableDescriptor
{
    internal readonly ColumnElement Rows = new();
    private readonly List<float> _columns = new();
    private RowElement? _row;

    /// <summary>Defines the columns.</summary>
    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) =>
        handler(new TableColumnsDefinitionDescriptor(_columns));

    /// <summary>Adds the next cell, starting a new row when the current one is full.</summary>
    public IContainer Cell()
    {
        if (_row == null || _row.Items.Count == _columns.Count)
            Rows.Add().Child = _row = new RowElement();
        return _row.Add(false, _columns[_row.Items.Count]);
    }
}

/// <summary>Defines the columns of a table.</summary>
public sealed class TableColumnsDefinitionDescriptor
{
    private readonly List<float> _columns;

    internal TableColumnsDefinitionDescriptor(List<float> columns) { _columns = columns; }

    /// <summary>Adds a column whose width is its share of the table's width.</summary>
    public void RelativeColumn(float size = 1) => _columns.Add(size);
}

/// <summary>A text made of spans.</summary>
public sealed class TextDescriptor
{
    internal readonly TextElement Text = new();

    /// <summary>Adds a span of text.</summary>
    public TextSpanDescriptor Span(string text) => Text.Add(_ => text);

    /// <summary>Adds the number of the page it is drawn on.</summary>
    public TextSpanDescriptor CurrentPageNumber() => Text.Add(r => r.PageNumber.ToString());

    /// <summary>Adds the number of pages of the document.</summary>
    public TextSpanDescriptor TotalPages() => Text.Add(r => r.TotalPages.ToString());
}

/// <summary>Styles one span of text.</summary>
public sealed class TextSpanDescriptor
{
    internal TextStyle Style = TextStyle.Default;
    internal readonly Func<Renderer, string> Content;

    internal TextSpanDescriptor(Func<Renderer, string> content) { Content = content; }

    /// <summary>The font families to try, in order.</summary>
    public TextSpanDescriptor FontFamily(params string[] families) => Set(Style.FontFamily(families));

    /// <summary>The font size in points.</summary>
    public TextSpanDescriptor FontSize(float size) => Set(Style.FontSize(size));

    /// <summary>The text colour, "#RRGGBB".</summary>
    public TextSpanDescriptor FontColor(string color) => Set(Style.FontColor(color));

    /// <summary>Bold weight.</summary>
    public TextSpanDescriptor Bold() => Set(Style with { IsBold = true });

    private TextSpanDescriptor Set(TextStyle style)
    {
        Style = style;
        return this;
    }
}

/// <summary>Styles a line.</summary>
public sealed class LineDescriptor
{
    private readonly LineElement _line;

    internal LineDescriptor(LineElement line) { _line = line; }

    /// <summary>The line colour, "#RRGGBB".</summary>
    public void LineColor(string color) => _line.Color = color;
}

/// <summary>The calls on a container: each decoration wraps what follows it, each content fills the slot.</summary>
public static class ContainerExtensions
{
    /// <summary>Lets handler fill this container.</summary>
    public static void Element(this IContainer container, Action<IContainer> handler) => handler(container);

    /// <summary>Fills the container with a column.</summary>
    public static void Column(this IContainer container, Action<ColumnDescriptor> handler)
    {
        var column = new ColumnDescriptor();
        handler(column);
        Fill(container, column.Column);
    }

    /// <summary>Fills the container with a row.</summary>
    public static void Row(this IContainer container, Action<RowDescriptor> handler)
    {
        var row = new RowDescriptor();
        handler(row);
        Fill(container, row.Row);
    }

    /// <summary>Fills the container with a table.</summary>
    public static void Table(this IContainer container, Action<TableDescriptor> handler)
    {
        var table = new TableDescriptor();
        handler(table);
        Fill(container, table.Rows);
    }

    /// <summary>Fills the container with one span of text.</summary>
    public static TextSpanDescriptor Text(this IContainer container, string text)
    {
        var element = new TextElement();
        Fill(container, element);
        return element.Add(_ => text);
    }

    /// <summary>Fills the container with a text of several spans.</summary>
    public static void Text(this IContainer container, Action<TextDescriptor> handler)
    {
        var text = new TextDescriptor();
        handler(text);
        Fill(container, text.Text);
    }

    /// <summary>Fills the container with a PNG or JPEG image, as wide as the container.</summary>
    public static void Image(this IContainer container, byte[] data) => Fill(container, new ImageElement(data));

    /// <summary>Fills the container with a horizontal line of the given thickness.</summary>
    public static LineDescriptor LineHorizontal(this IContainer container, float thickness)
    {
        var line = new LineElement(thickness);
        Fill(container, line);
        return new LineDescriptor(line);
    }

    /// <summary>Places the content at its own width on the left.</summary>
    public static IContainer AlignLeft(this IContainer container) => Wrap(container, c => c.Align = 0);

    /// <summary>Places the content at its own width in the middle.</summary>
    public static IContainer AlignCenter(this IContainer container) => Wrap(container, c => c.Align = 0.5);

    /// <summary>Gives the content a fixed width.</summary>
    public static IContainer Width(this IContainer container, float value, Unit unit) =>
        Wrap(container, c => c.FixedWidth = Container.Points(value, unit));

    /// <summary>Space on all sides.</summary>
    public static IContainer Padding(this IContainer container, float value) =>
        Wrap(container, c => c.PadLeft = c.PadTop = c.PadRight = c.PadBottom = value);

    /// <summary>Space above.</summary>
    public static IContainer PaddingTop(this IContainer container, float value) => Wrap(container, c => c.PadTop = value);

    /// <summary>Space below.</summary>
    public static IContainer PaddingBottom(this IContainer container, float value) => Wrap(container, c => c.PadBottom = value);

    /// <summary>Space above and below.</summary>
    public static IContainer PaddingVertical(this IContainer container, float value) =>
        Wrap(container, c => c.PadTop = c.PadBottom = value);

    /// <summary>Space left and right.</summary>
    public static IContainer PaddingHorizontal(this IContainer container, float value) =>
        Wrap(container, c => c.PadLeft = c.PadRight = value);

    /// <summary>Fills the area behind the content with a colour, "#RRGGBB".</summary>
    public static IContainer Background(this IContainer container, string color) => Wrap(container, c => c.Background = color);

    /// <summary>A border on all sides.</summary>
    public static IContainer Border(this IContainer container, float width) =>
        Wrap(container, c => c.BorderLeft = c.BorderTop = c.BorderRight = c.BorderBottom = width);

    /// <summary>A border along the top.</summary>
    public static IContainer BorderTop(this IContainer container, float width) => Wrap(container, c => c.BorderTop = width);

    /// <summary>A border along the bottom.</summary>
    public static IContainer BorderBottom(this IContainer container, float width) => Wrap(container, c => c.BorderBottom = width);

    /// <summary>A border along the right side.</summary>
    public static IContainer BorderRight(this IContainer container, float width) => Wrap(container, c => c.BorderRight = width);

    /// <summary>The colour of this container's borders, "#RRGGBB".</summary>
    public static IContainer BorderColor(this IContainer container, string color)
    {
        ((Container)container).BorderColor = color;
        return container;
    }

    private static IContainer Wrap(IContainer container, Action<Container> decorate)
    {
        var inner = new Container();
        decorate(inner);
        Fill(container, inner);
        return inner;
    }

    private static void Fill(IContainer container, Element element) => ((Container)container).Child = element;
}
