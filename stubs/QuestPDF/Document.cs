// Stand-in for QuestPDF (not served here): the document, its pages and the page breaks, written
// with PDFsharp.
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public sealed class Document
{
    private readonly List<PageDescriptor> _pages = [];

    public static Document Create(Action<Document> handler)
    {
        var document = new Document();
        handler(document);
        return document;
    }

    /// <summary>Each call starts a new page; content that does not fit goes on to more pages of the same kind.</summary>
    public void Page(Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        handler(page);
        _pages.Add(page);
    }

    public void GeneratePdf(string path)
    {
        GlobalFontSettings.FontResolver ??= new FontResolver();
        using var pdf = new PdfDocument();
        foreach (var page in _pages)
            page.Render(pdf);
        pdf.Save(path);
    }
}

public sealed class PageDescriptor
{
    private const float PointsPerMillimetre = 72 / 25.4f;
    private PageSize _size = PageSizes.Letter;
    private float _top, _bottom, _left, _right;
    private TextStyle _style = new();
    private readonly Container _content = new();

    public void Size(PageSize size) => _size = size;
    public void MarginTop(float value, Unit unit) => _top = value * PointsPerMillimetre;
    public void MarginBottom(float value, Unit unit) => _bottom = value * PointsPerMillimetre;
    public void MarginLeft(float value, Unit unit) => _left = value * PointsPerMillimetre;
    public void MarginRight(float value, Unit unit) => _right = value * PointsPerMillimetre;
    public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => _style = style(_style);

    /// <summary>The area inside the margins.</summary>
    public Container Content() => _content;

    internal void Render(PdfDocument pdf)
    {
        var ctx = new Ctx(_style, XGraphics.CreateMeasureContext(
            new XSize(_size.Width, _size.Height), XGraphicsUnit.Point, XPageDirection.Downwards));
        var slices = _content.Slices(ctx, _size.Width - _left - _right).ToList();
        var bottom = _size.Height - _bottom;
        var y = 0f;
        void NewPage()
        {
            ctx.G.Dispose();
            var p = pdf.AddPage();
            p.Width = XUnit.FromPoint(_size.Width);
            p.Height = XUnit.FromPoint(_size.Height);
            ctx.G = XGraphics.FromPdfPage(p);
            y = _top;
        }
        NewPage();
        foreach (var s in slices)
        {
            // A slice that does not fit moves to a new page, unless it already starts one.
            if (y + s.Height > bottom + 0.01f && y > _top)
            {
                NewPage();
                if (s.Header is { } header)
                {
                    header.Draw(_left, y);
                    y += header.Height;
                }
            }
            s.Draw(_left, y);
            y += s.Height;
        }
        ctx.G.Dispose();
    }
}

/// <summary>What layout and drawing share: the graphics in use, the page's text style and the fonts.</summary>
internal sealed class Ctx(TextStyle style, XGraphics g)
{
    private readonly Dictionary<(float, bool, bool), XFont> _fonts = [];
    public TextStyle Style { get; } = style;
    public XGraphics G { get; set; } = g;

    public XFont Font(float size, bool bold, bool italic)
    {
        if (!_fonts.TryGetValue((size, bold, italic), out var font))
            _fonts[(size, bold, italic)] = font = new XFont(Style.Family, size,
                (bold ? XFontStyleEx.Bold : 0) | (italic ? XFontStyleEx.Italic : 0),
                new XPdfFontOptions(PdfFontEncoding.Unicode));
        return font;
    }
}

/// <summary>
/// Takes a font file from the machine's font folders by family name. Where the family is not
/// there, DejaVu Sans or Liberation Sans prints instead.
/// </summary>
internal sealed class FontResolver : IFontResolver
{
    private static readonly Dictionary<string, string> Files = Scan();

    /// <summary>File name endings per style, for Windows (arialbd.ttf) and Linux (DejaVuSans-Bold.ttf) names.</summary>
    private static readonly string[][] Endings =
    [
        ["", "-regular", "regular"],
        ["bd", "-bold", "_bold", "bold"],
        ["i", "-italic", "-oblique", "_italic", "italic"],
        ["bi", "z", "-bolditalic", "-boldoblique", "_bold_italic", "bolditalic"]
    ];

    private static Dictionary<string, string> Scan()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string[] dirs = [Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "/usr/share/fonts",
            "/usr/local/share/fonts", Path.Combine(home, ".fonts"), Path.Combine(home, ".local/share/fonts")];
        var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var dir in dirs.Where(Directory.Exists))
            foreach (var f in Directory.EnumerateFiles(dir, "*.*", SearchOption.AllDirectories))
                if (f.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".otf", StringComparison.OrdinalIgnoreCase))
                    files.TryAdd(Key(Path.GetFileNameWithoutExtension(f)), f);
        return files;
    }

    private static string Key(string name) => name.Replace(" ", "").ToLowerInvariant();

    public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
    {
        foreach (var family in new[] { familyName, "DejaVu Sans", "Liberation Sans" }.Select(Key))
        {
            foreach (var end in Endings[(bold ? 1 : 0) + (italic ? 2 : 0)])
                if (Files.ContainsKey(family + end)) return new FontResolverInfo(family + end);
            // Only the regular face: PDFsharp makes bold and italic from it.
            foreach (var end in Endings[0])
                if (Files.ContainsKey(family + end)) return new FontResolverInfo(family + end, bold, italic);
        }
        return null;
    }

    public byte[]? GetFont(string faceName) => Files.TryGetValue(faceName, out var f) ? File.ReadAllBytes(f) : null;
}
