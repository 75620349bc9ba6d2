// Stands in for iText 7's IO part (iText.IO.*, not served here): the standard font names, the
// faces that stand for them, and image data.
using PdfSharp.Drawing;
using PdfSharp.Fonts;

namespace iText.IO.Font.Constants
{
    public static class StandardFonts
    {
        public const string HELVETICA = "Helvetica";
        public const string HELVETICA_BOLD = "Helvetica-Bold";
    }
}

namespace iText.IO.Font
{
    /// <summary>
    /// Gives PDFsharp a sans face for every family the exports name (they name only Helvetica):
    /// Arial from the Windows font folder, else Liberation Sans or DejaVu Sans on Linux.
    /// </summary>
    public sealed class StandardFontResolver : IFontResolver
    {
        private static readonly object Gate = new();

        private static readonly string[] RegularFiles =
        [
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "arial.ttf"),
            "/usr/share/fonts/truetype/liberation/LiberationSans-Regular.ttf",
            "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf",
        ];

        private static readonly string[] BoldFiles =
        [
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "arialbd.ttf"),
            "/usr/share/fonts/truetype/liberation/LiberationSans-Bold.ttf",
            "/usr/share/fonts/truetype/dejavu/DejaVuSans-Bold.ttf",
        ];

        internal static void EnsureInstalled()
        {
            lock (Gate)
            {
                GlobalFontSettings.FontResolver ??= new StandardFontResolver();
            }
        }

        public FontResolverInfo? ResolveTypeface(string familyName, bool isBold, bool isItalic) =>
            new(isBold ? "sans-bold" : "sans-regular");

        public byte[]? GetFont(string faceName)
        {
            var candidates = faceName == "sans-bold" ? BoldFiles : RegularFiles;
            var file = candidates.FirstOrDefault(File.Exists)
                ?? throw new FileNotFoundException("No sans font file was found for the PDF export.");
            return File.ReadAllBytes(file);
        }
    }
}

namespace iText.IO.Image
{
    /// <summary>The bytes of a PNG, JPEG, BMP or GIF image.</summary>
    public class ImageData
    {
        internal ImageData(byte[] bytes) => Bytes = bytes;

        internal byte[] Bytes { get; }

        internal XImage CreateXImage() => XImage.FromStream(new MemoryStream(Bytes, writable: false));
    }

    public static class ImageDataFactory
    {
        public static ImageData Create(byte[] bytes) => new(bytes);

        public static ImageData Create(string filename) => new(File.ReadAllBytes(filename));
    }
}
