// Stand-in for QuestPDF (not served here): the settings, units, page sizes and text style that
// PdfCertificadoService names.
using QuestPDF.Infrastructure;

namespace QuestPDF
{
    public static class Settings
    {
        /// <summary>Accepted and kept; the stand-in prints the same whatever it holds.</summary>
        public static LicenseType License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType { Community }

    public enum Unit { Millimetre }

    /// <summary>Font family and size that a page gives to its texts.</summary>
    public sealed record TextStyle
    {
        internal float Size { get; init; } = 12;
        internal string Family { get; init; } = "Arial";

        public TextStyle FontSize(float size) => this with { Size = size };
        public TextStyle FontFamily(string family) => this with { Family = family };
    }
}

namespace QuestPDF.Helpers
{
    /// <summary>Page width and height in points.</summary>
    public sealed record PageSize(float Width, float Height);

    public static class PageSizes
    {
        /// <summary>8.5 × 11 in.</summary>
        public static PageSize Letter { get; } = new(612, 792);
    }
}
