// Stand-in for QuestPDF (not served here): the layout elements that PdfCertificadoService builds
// (column, row, table, text, image, and the height, padding, border and centring around them).
using PdfSharp.Drawing;

namespace QuestPDF.Fluent;

/// <summary>A piece of content that a page break may fall before; Header is drawn again above it on a new page.</summary>
internal sealed record Slice(float Height, Action<float, float> Draw, Slice? Header = null);

public abstract class Element
{
    /// <summary>Height needed at width w.</summary>
    internal virtual float Measure(Ctx c, float w) => Slices(c, w).Sum(s => s.Height);

    /// <summary>Width taken when not stretched, which AlignCenter centres.</summary>
    internal virtual float NaturalWidth(Ctx c, float w, float h) => w;

    internal virtual void Draw(Ctx c, float x, float y, float w, float h)
    {
        foreach (var s in Slices(c, w))
        {
            s.Draw(x, y);
            y += s.Height;
        }
    }

    /// <summary>One slice, unless the element can be split across pages.</summary>
    internal virtual IEnumerable<Slice> Slices(Ctx c, float w)
    {
        var h = Measure(c, w);
        yield return new Slice(h, (x, y) => Draw(c, x, y, w, h));
    }
}

/// <summary>A slot that takes one element; each call fills it and returns where the next one goes.</summary>
public sealed class Container : Element
{
    private Element? _child;

    private T Set<T>(T e) where T : Element
    {
        _child = e;
        return e;
    }

    private Container Wrap(Box box) => Set(box).Inner;

    /// <summary>Fixes the height in points; alone it is a blank spacer.</summary>
    public Container Height(float h) => Wrap(new Box { FixedHeight = h });
    public Container Padding(float p) => Wrap(new Box { Left = p, Top = p, Right = p, Bottom = p });
    public Container PaddingTop(float p) => Wrap(new Box { Top = p });
    public Container Border(float t) => Wrap(new Box { Border = t });
    public Container BorderTop(float t) => Wrap(new Box { BorderTop = t });
    public Container AlignCenter() => Wrap(new Box { Center = true });
    public ImageDescriptor Image(string path) => Set(new ImageDescriptor(path));
    public TextSpanDescriptor Text(string text) => Set(new TextSpanDescriptor(text));
    public void Column(Action<ColumnDescriptor> handler) => handler(Set(new ColumnDescriptor()));
    public void Row(Action<RowDescriptor> handler) => handler(Set(new RowDescriptor()));
    public void Table(Action<TableDescriptor> handler) => handler(Set(new TableDescriptor()));

    internal override float Measure(Ctx c, float w) => _child?.Measure(c, w) ?? 0;
    internal override float NaturalWidth(Ctx c, float w, float h) => _child?.NaturalWidth(c, w, h) ?? 0;
    internal override void Draw(Ctx c, float x, float y, float w, float h) => _child?.Draw(c, x, y, w, h);
    internal override IEnumerable<Slice> Slices(Ctx c, float w) => _child?.Slices(c, w) ?? [];
}

/// <summary>Fixed height, padding, border lines or centring around one inner container.</summary>
internal sealed class Box : Element
{
    public Container Inner { get; } = new();
    public float? FixedHeight { get; init; }
    public float Left { get; init; }
    public float Top { get; init; }
    public float Right { get; init; }
    public float Bottom { get; init; }
    public float Border { get; init; }
    public float BorderTop { get; init; }
    public bool Center { get; init; }

    internal override float Measure(Ctx c, float w) =>
        FixedHeight ?? Inner.Measure(c, w - Left - Right) + Top + Bottom;

    internal override float NaturalWidth(Ctx c, float w, float h) =>
        Center ? w : Inner.NaturalWidth(c, w - Left - Right, h - Top - Bottom) + Left + Right;

    internal override void Draw(Ctx c, float x, float y, float w, float h)
    {
        if (Border > 0) c.G.DrawRectangle(new XPen(XColors.Black, Border), x, y, w, h);
        if (BorderTop > 0) c.G.DrawLine(new XPen(XColors.Black, BorderTop), x, y, x + w, y);
        float ix = x + Left, iw = w - Left - Right, ih = h - Top - Bottom;
        if (Center)
        {
            var nw = Math.Min(iw, Inner.NaturalWidth(c, iw, ih));
            ix += (iw - nw) / 2;
            iw = nw;
        }
        Inner.Draw(c, ix, y + Top, iw, ih);
    }
}

/// <summary>Items stacked top to bottom; a page break may fall between them or inside them.</summary>
public sealed class ColumnDescriptor : Element
{
    private readonly List<Container> _items = [];

    public Container Item()
    {
        var item = new Container();
        _items.Add(item);
        return item;
    }

    internal override IEnumerable<Slice> Slices(Ctx c, float w) => _items.SelectMany(i => i.Slices(c, w));
}

/// <summary>Items side by side: constant ones take their width, relative ones share the rest equally.</summary>
public sealed class RowDescriptor : Element
{
    private readonly List<(float? Width, Container Item)> _items = [];

    private Container Add(float? width)
    {
        var item = new Container();
        _items.Add((width, item));
        return item;
    }

    public Container ConstantItem(float width) => Add(width);
    public Container RelativeItem() => Add(null);

    private float[] Widths(float w)
    {
        var relative = _items.Count(i => i.Width is null);
        var share = relative == 0 ? 0 : (w - _items.Sum(i => i.Width ?? 0)) / relative;
        return _items.Select(i => i.Width ?? share).ToArray();
    }

    internal override float Measure(Ctx c, float w) =>
        _items.Zip(Widths(w), (i, iw) => i.Item.Measure(c, iw)).DefaultIfEmpty(0).Max();

    internal override void Draw(Ctx c, float x, float y, float w, float h)
    {
        foreach (var (item, iw) in _items.Zip(Widths(w), (i, iw) => (i.Item, iw)))
        {
            item.Draw(c, x, y, iw, h);
            x += iw;
        }
    }
}

public sealed class TableColumnsDefinitionDescriptor
{
    internal List<float> Weights { get; } = [];

    public void RelativeColumn(float weight) => Weights.Add(weight);
}

public sealed class TableCellDescriptor
{
    internal List<Container> Cells { get; } = [];

    public Container Cell()
    {
        var cell = new Container();
        Cells.Add(cell);
        return cell;
    }
}

/// <summary>
/// Cells fill the columns left to right, row by row, and a row is as tall as its tallest cell.
/// The header row is drawn again at the top of each page that the table continues on.
/// </summary>
public sealed class TableDescriptor : Element
{
    private readonly TableColumnsDefinitionDescriptor _columns = new();
    private readonly TableCellDescriptor _header = new();
    private readonly TableCellDescriptor _body = new();

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(_columns);
    public void Header(Action<TableCellDescriptor> handler) => handler(_header);
    public Container Cell() => _body.Cell();

    private Slice RowSlice(Ctx c, Container[] cells, float[] widths)
    {
        var h = cells.Select((cell, i) => cell.Measure(c, widths[i])).Max();
        return new Slice(h, (x, y) =>
        {
            for (var i = 0; i < cells.Length; i++)
            {
                cells[i].Draw(c, x, y, widths[i], h);
                x += widths[i];
            }
        });
    }

    internal override IEnumerable<Slice> Slices(Ctx c, float w)
    {
        var total = _columns.Weights.Sum();
        var widths = _columns.Weights.Select(x => w * x / total).ToArray();
        var header = _header.Cells.Count == 0 ? null
            : _header.Cells.Chunk(widths.Length).Select(r => RowSlice(c, r, widths)).Aggregate(Stack);
        var rows = _body.Cells.Chunk(widths.Length).Select(r => RowSlice(c, r, widths) with { Header = header }).ToList();
        if (header is null) return rows;
        // The header stays on the page of the first row.
        if (rows.Count == 0) return [header];
        rows[0] = Stack(header, rows[0]);
        return rows;
    }

    private static Slice Stack(Slice a, Slice b) => new(a.Height + b.Height, (x, y) =>
    {
        a.Draw(x, y);
        b.Draw(x, y + a.Height);
    });
}

/// <summary>Wraps at the available width; each line is a slice, so a page break may fall between lines.</summary>
public sealed class TextSpanDescriptor(string text) : Element
{
    private float? _size;
    private float? _lineHeight;
    private bool _bold, _italic, _justify;

    public TextSpanDescriptor Bold() { _bold = true; return this; }
    public TextSpanDescriptor Italic() { _italic = true; return this; }
    public TextSpanDescriptor FontSize(float size) { _size = size; return this; }
    /// <summary>Line spacing as a multiple of the font size.</summary>
    public TextSpanDescriptor LineHeight(float factor) { _lineHeight = factor; return this; }
    /// <summary>Spreads every line of a paragraph but its last to the full width.</summary>
    public TextSpanDescriptor Justify() { _justify = true; return this; }

    private XFont Font(Ctx c) => c.Font(_size ?? c.Style.Size, _bold, _italic);

    private static float Width(Ctx c, XFont f, string s) => (float)c.G.MeasureString(s, f).Width;

    /// <summary>The words of each line, and whether it ends its paragraph.</summary>
    private List<(string[] Words, bool Last)> Lines(Ctx c, XFont f, float w)
    {
        var lines = new List<(string[], bool)>();
        foreach (var paragraph in text.Replace("\r\n", "\n").Split('\n'))
        {
            var line = new List<string>();
            foreach (var word in paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                line.Add(word);
                if (line.Count > 1 && Width(c, f, string.Join(' ', line)) > w)
                {
                    line.RemoveAt(line.Count - 1);
                    lines.Add((line.ToArray(), false));
                    line = [word];
                }
            }
            lines.Add((line.ToArray(), true));
        }
        return lines;
    }

    internal override float NaturalWidth(Ctx c, float w, float h)
    {
        var f = Font(c);
        return Lines(c, f, w).Select(l => Width(c, f, string.Join(' ', l.Words))).DefaultIfEmpty(0).Max();
    }

    internal override IEnumerable<Slice> Slices(Ctx c, float w)
    {
        var f = Font(c);
        var fontHeight = (float)f.GetHeight();
        var lineHeight = _lineHeight is { } k ? k * (float)f.Size : fontHeight;
        return Lines(c, f, w).Select(l => new Slice(lineHeight, (x, y) =>
        {
            var top = y + (lineHeight - fontHeight) / 2;
            if (!_justify || l.Last || l.Words.Length < 2)
            {
                c.G.DrawString(string.Join(' ', l.Words), f, XBrushes.Black, x, top, XStringFormats.TopLeft);
                return;
            }
            var gap = (w - l.Words.Sum(word => Width(c, f, word))) / (l.Words.Length - 1);
            foreach (var word in l.Words)
            {
                c.G.DrawString(word, f, XBrushes.Black, x, top, XStringFormats.TopLeft);
                x += Width(c, f, word) + gap;
            }
        }));
    }
}

/// <summary>A JPEG or PNG file, scaled to fit its box with its proportions kept.</summary>
public sealed class ImageDescriptor(string path) : Element
{
    private XImage? _image;
    private XImage Image => _image ??= XImage.FromFile(path);

    /// <summary>Fitting the box is the only mode of this stand-in.</summary>
    public ImageDescriptor FitArea() => this;

    internal override float Measure(Ctx c, float w) => w * (float)(Image.PointHeight / Image.PointWidth);

    internal override float NaturalWidth(Ctx c, float w, float h) =>
        Math.Min(w, h * (float)(Image.PointWidth / Image.PointHeight));

    internal override void Draw(Ctx c, float x, float y, float w, float h)
    {
        var scale = Math.Min(w / Image.PointWidth, h / Image.PointHeight);
        c.G.DrawImage(Image, x, y, Image.PointWidth * scale, Image.PointHeight * scale);
    }
}
