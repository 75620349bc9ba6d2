// Stands in for iText 7's kernel (iText.Kernel.*, not served here): colours, page sizes, fonts,
// the PDF document, its pages and the page canvas. The document hands its work on to PDFsharp and
// writes a real PDF when it is closed.
using PdfSharp.Drawing;
using SharpDocument = PdfSharp.Pdf.PdfDocument;

namespace iText.Kernel.Colors
{
    public class Color
    {
        protected Color(int red, int green, int blue)
        {
            Red = red;
            Green = green;
            Blue = blue;
        }

        internal int Red { get; }
        internal int Green { get; }
        internal int Blue { get; }

        internal XColor ToXColor() => XColor.FromArgb(Red, Green, Blue);
    }

    public class DeviceRgb : Color
    {
        public DeviceRgb(int r, int g, int b)
            : base(Math.Clamp(r, 0, 255), Math.Clamp(g, 0, 255), Math.Clamp(b, 0, 255))
        {
        }
    }

    public static class ColorConstants
    {
        public static readonly Color BLACK = new DeviceRgb(0, 0, 0);
        public static readonly Color WHITE = new DeviceRgb(255, 255, 255);
    }
}

namespace iText.Kernel.Geom
{
    /// <summary>A rectangle in PDF user space: x and y are its lower-left corner, in points.</summary>
    public class Rectangle
    {
        public Rectangle(float x, float y, float width, float height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        internal float X { get; }
        internal float Y { get; }
        internal float Width { get; }
        internal float Height { get; }

        public float GetWidth() => Width;
        public float GetHeight() => Height;
    }

    public class PageSize : Rectangle
    {
        public static readonly PageSize A4 = new(595, 842);

        public PageSize(float width, float height)
            : base(0, 0, width, height)
        {
        }

        /// <summary>The same size turned a quarter: A4.Rotate() is A4 landscape.</summary>
        public PageSize Rotate() => new(Height, Width);
    }
}

namespace iText.Kernel.Font
{
    /// <summary>A font by family and weight; PDFsharp draws it from the face the resolver finds.</summary>
    public class PdfFont
    {
        internal PdfFont(string familyName, bool isBold)
        {
            FamilyName = familyName;
            IsBold = isBold;
        }

        internal string FamilyName { get; }
        internal bool IsBold { get; }

        internal XFont ToXFont(float size) =>
            new(FamilyName, size, IsBold ? XFontStyleEx.Bold : XFontStyleEx.Regular);
    }

    public static class PdfFontFactory
    {
        /// <summary>
        /// "Helvetica" and "Helvetica-Bold" (the standard font names) give the regular and bold sans
        /// face; another name is taken as a family name, with "-Bold" asking for bold.
        /// </summary>
        public static PdfFont CreateFont(string fontProgram)
        {
            iText.IO.Font.StandardFontResolver.EnsureInstalled();
            var isBold = fontProgram.EndsWith("-Bold", StringComparison.OrdinalIgnoreCase);
            var family = isBold ? fontProgram[..^"-Bold".Length] : fontProgram;
            return new PdfFont(family, isBold);
        }
    }
}

namespace iText.Kernel.Pdf.Xobject
{
    /// <summary>A page of another PDF, kept as a form that a canvas can draw scaled.</summary>
    public class PdfFormXObject
    {
        internal PdfFormXObject(XPdfForm form, int pageNumber)
        {
            Form = form;
            PageNumber = pageNumber;
        }

        internal XPdfForm Form { get; }
        internal int PageNumber { get; }
    }
}

namespace iText.Kernel.Pdf
{
    using iText.Kernel.Geom;
    using iText.Kernel.Pdf.Xobject;

    /// <summary>Where a new PDF is written: the stream is flushed and closed when the writer is.</summary>
    public class PdfWriter : IDisposable
    {
        public PdfWriter(Stream stream) => Stream = stream;

        internal Stream Stream { get; }

        public void Dispose() => Stream.Dispose();
    }

    /// <summary>An existing PDF file to read pages from.</summary>
    public class PdfReader : IDisposable
    {
        public PdfReader(string filename) => FileName = filename;

        internal string FileName { get; }

        public void Dispose()
        {
        }
    }

    public class PdfPage
    {
        private readonly PdfSharp.Pdf.PdfPage? page;
        private readonly XPdfForm? sourceForm;
        private XGraphics? graphics;

        internal PdfPage(PdfSharp.Pdf.PdfPage page, PageSize size)
        {
            this.page = page;
            Size = size;
        }

        internal PdfPage(XPdfForm sourceForm, int pageNumber)
        {
            this.sourceForm = sourceForm;
            PageNumber = pageNumber;
            Size = PageSize.A4;
        }

        internal PageSize Size { get; }
        internal int PageNumber { get; }

        /// <summary>One drawing surface per page, kept open until the document closes.</summary>
        internal XGraphics Graphics => graphics ??= XGraphics.FromPdfPage(
            page ?? throw new InvalidOperationException("A page read from another PDF cannot be drawn on."));

        internal void CloseGraphics()
        {
            graphics?.Dispose();
            graphics = null;
        }

        /// <summary>Keeps this page of a read PDF as a form to draw into another document.</summary>
        public PdfFormXObject CopyAsFormXObject(PdfDocument toDocument) =>
            new(sourceForm ?? throw new InvalidOperationException("Only a page read from a PDF can be copied."), PageNumber);
    }

    public class PdfDocument : IDisposable
    {
        private readonly PdfWriter? writer;
        private readonly SharpDocument? document;
        private readonly XPdfForm? source;
        private readonly List<PdfPage> pages = [];
        private bool closed;

        public PdfDocument(PdfWriter writer)
        {
            this.writer = writer;
            document = new SharpDocument();
        }

        public PdfDocument(PdfReader reader)
        {
            source = XPdfForm.FromFile(reader.FileName);
        }

        public PdfPage AddNewPage(PageSize pageSize)
        {
            var target = document ?? throw new InvalidOperationException("A PDF opened for reading takes no new pages.");
            var sharpPage = target.AddPage();
            sharpPage.Width = XUnit.FromPoint(pageSize.GetWidth());
            sharpPage.Height = XUnit.FromPoint(pageSize.GetHeight());
            var page = new PdfPage(sharpPage, pageSize);
            pages.Add(page);
            return page;
        }

        public int GetNumberOfPages() => source?.PageCount ?? pages.Count;

        /// <summary>The page at a one-based number, as iText counts them.</summary>
        public PdfPage GetPage(int pageNum)
        {
            if (source is not null)
            {
                if (pageNum < 1 || pageNum > source.PageCount)
                    throw new ArgumentOutOfRangeException(nameof(pageNum));
                return new PdfPage(source, pageNum);
            }

            return pages[pageNum - 1];
        }

        /// <summary>Writes the PDF to the writer's stream (a written document), then closes it.</summary>
        public void Close()
        {
            if (closed)
                return;
            closed = true;

            if (document is not null && writer is not null)
            {
                foreach (var page in pages)
                    page.CloseGraphics();
                // A PDF needs one page at least; an export that drew nothing still gives a blank one.
                if (document.PageCount == 0)
                    document.AddPage();
                document.Save(writer.Stream, false);
                writer.Stream.Flush();
                writer.Dispose();
            }

            source?.Dispose();
        }

        public void Dispose() => Close();
    }
}

namespace iText.Kernel.Pdf.Canvas
{
    using iText.IO.Image;
    using iText.Kernel.Colors;
    using iText.Kernel.Geom;
    using iText.Kernel.Pdf.Xobject;

    /// <summary>Draws on a page in PDF user space (origin at the lower-left corner).</summary>
    public class PdfCanvas
    {
        private readonly XGraphics graphics;
        private readonly float pageHeight;
        private readonly Stack<(XGraphicsState State, XColor Fill)> states = new();
        private readonly List<XRect> path = [];
        private XColor fillColor = XColors.Black;

        public PdfCanvas(PdfPage page)
        {
            graphics = page.Graphics;
            pageHeight = page.Size.GetHeight();
        }

        public PdfCanvas SaveState()
        {
            states.Push((graphics.Save(), fillColor));
            return this;
        }

        public PdfCanvas RestoreState()
        {
            var (state, fill) = states.Pop();
            graphics.Restore(state);
            fillColor = fill;
            return this;
        }

        public PdfCanvas SetFillColor(Color color)
        {
            fillColor = color.ToXColor();
            return this;
        }

        public PdfCanvas Rectangle(double x, double y, double width, double height)
        {
            path.Add(ToPageRect(x, y, width, height));
            return this;
        }

        public PdfCanvas Fill()
        {
            var brush = new XSolidBrush(fillColor);
            foreach (var rect in path)
                graphics.DrawRectangle(brush, rect);
            path.Clear();
            return this;
        }

        /// <summary>Draws the form scaled to fill the rectangle.</summary>
        public PdfCanvas AddXObjectFittedIntoRectangle(PdfFormXObject xObject, Rectangle rect)
        {
            xObject.Form.PageNumber = xObject.PageNumber;
            graphics.DrawImage(xObject.Form, ToPageRect(rect.X, rect.Y, rect.Width, rect.Height));
            return this;
        }

        /// <summary>Draws the image scaled to fill the rectangle.</summary>
        public PdfCanvas AddImageFittedIntoRectangle(ImageData image, Rectangle rect, bool asInline)
        {
            using var xImage = image.CreateXImage();
            graphics.DrawImage(xImage, ToPageRect(rect.X, rect.Y, rect.Width, rect.Height));
            return this;
        }

        // PDFsharp measures from the top edge, so the rectangle's top is page height less (y + height).
        private XRect ToPageRect(double x, double y, double width, double height) =>
            new(x, pageHeight - (y + height), width, height);
    }
}
