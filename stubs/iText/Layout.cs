// Stands in for iText 7's layout (iText.Layout, iText.Layout.Element, not served here): a document
// that flows paragraphs, images and tables down its pages, breaking tables between rows and
// repeating their header rows, and draws them with PDFsharp.
using iText.IO.Image;
using iText.Kernel.Colors;
using iText.Kernel.Font;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Layout.Borders;
using iText.Layout.Properties;
using PdfSharp.Drawing;
using HorizontalAlignment = iText.Layout.Properties.HorizontalAlignment;
using TextAlignment = iText.Layout.Properties.TextAlignment;
using VerticalAlignment = iText.Layout.Properties.VerticalAlignment;

namespace iText.Layout
{
    using iText.Layout.Element;

    /// <summary>The text settings an element takes from its container unless it sets its own.</summary>
    internal readonly record struct TextStyle(PdfFont Font, float Size, Color Color, TextAlignment Alignment, float Leading)
    {
        public static TextStyle Default() =>
            new(PdfFontFactory.CreateFont("Helvetica"), 12f, ColorConstants.BLACK, TextAlignment.LEFT, 1.2f);

        public TextStyle Inherit(ElementPropertyContainer element) => new(
            element.Font ?? Font,
            element.FontSize ?? Size,
            element.FontColor ?? Color,
            element.TextAlign ?? Alignment,
            element.Leading ?? Leading);
    }

    /// <summary>Measures text and caches the PDFsharp fonts of one layout.</summary>
    internal sealed class LayoutContext
    {
        private readonly Dictionary<(PdfFont, float), XFont> fonts = [];
        private readonly XGraphics measure =
            XGraphics.CreateMeasureContext(new XSize(2000, 2000), XGraphicsUnit.Point, XPageDirection.Downwards);

        public XFont GetFont(TextStyle style)
        {
            if (!fonts.TryGetValue((style.Font, style.Size), out var font))
                fonts[(style.Font, style.Size)] = font = style.Font.ToXFont(style.Size);
            return font;
        }

        public double MeasureWidth(string text, XFont font) => text.Length == 0 ? 0 : measure.MeasureString(text, font).Width;
    }

    /// <summary>The properties every element, and the document, can carry.</summary>
    public abstract class ElementPropertyContainer
    {
        internal PdfFont? Font { get; set; }
        internal float? FontSize { get; set; }
        internal Color? FontColor { get; set; }
        internal TextAlignment? TextAlign { get; set; }
        internal float? Leading { get; set; }
        internal Color? Background { get; set; }
        internal float MarginTop { get; set; }
        internal float MarginRight { get; set; }
        internal float MarginBottom { get; set; }
        internal float MarginLeft { get; set; }
        internal float Padding { get; set; }
        internal Border? Border { get; set; }
        internal Border? BorderBottom { get; set; }
        internal float? Height { get; set; }
        internal float? MinHeight { get; set; }
        internal VerticalAlignment? VerticalAlign { get; set; }
        internal HorizontalAlignment? HorizontalAlign { get; set; }
        internal bool KeepTogether { get; set; }

        /// <summary>Height of the element's box (margins left out) at the given width.</summary>
        internal virtual float Measure(LayoutContext context, TextStyle style, float width) => 0;

        internal virtual void Draw(LayoutContext context, XGraphics graphics, TextStyle style, float x, float y, float width, float height)
        {
        }

        /// <summary>Applies the fixed and minimum heights to a measured content height.</summary>
        internal float ApplyHeights(float measured) =>
            Height ?? Math.Max(measured, MinHeight ?? 0);

        internal void DrawBackground(XGraphics graphics, float x, float y, float width, float height)
        {
            if (Background is not null)
                graphics.DrawRectangle(new XSolidBrush(Background.ToXColor()), x, y, width, height);
        }

        internal void DrawBorders(XGraphics graphics, float x, float y, float width, float height)
        {
            if (Border is { Width: > 0 } border)
                graphics.DrawRectangle(new XPen(border.Color.ToXColor(), border.Width), x, y, width, height);
            if (BorderBottom is { Width: > 0 } bottom)
                graphics.DrawLine(new XPen(bottom.Color.ToXColor(), bottom.Width), x, y + height, x + width, y + height);
        }
    }

    public abstract class ElementPropertyContainer<T> : ElementPropertyContainer
        where T : ElementPropertyContainer<T>
    {
        public T SetFont(PdfFont font) => Set(() => Font = font);
        public T SetFontSize(float fontSize) => Set(() => FontSize = fontSize);
        public T SetFontColor(Color? fontColor) => Set(() => FontColor = fontColor);
        public T SetTextAlignment(TextAlignment? alignment) => Set(() => TextAlign = alignment);
        public T SetMultipliedLeading(float leading) => Set(() => Leading = leading);
        public T SetBackgroundColor(Color? backgroundColor) => Set(() => Background = backgroundColor);
        public T SetMargin(float margin) => Set(() => MarginTop = MarginRight = MarginBottom = MarginLeft = margin);
        public T SetMarginTop(float value) => Set(() => MarginTop = value);
        public T SetMarginBottom(float value) => Set(() => MarginBottom = value);
        public T SetPadding(float padding) => Set(() => Padding = padding);
        public T SetBorder(Border? border) => Set(() => Border = border);
        public T SetBorderBottom(Border? border) => Set(() => BorderBottom = border);
        public T SetHeight(float height) => Set(() => Height = height);
        public T SetMinHeight(float minHeight) => Set(() => MinHeight = minHeight);
        public T SetVerticalAlignment(VerticalAlignment? alignment) => Set(() => VerticalAlign = alignment);
        public T SetHorizontalAlignment(HorizontalAlignment? alignment) => Set(() => HorizontalAlign = alignment);
        public T SetKeepTogether(bool keepTogether) => Set(() => KeepTogether = keepTogether);

        private T Set(Action apply)
        {
            apply();
            return (T)this;
        }
    }

    /// <summary>
    /// Lays elements out down the pages of a PDF document. Closing it (or disposing it) writes the
    /// PDF through the PdfDocument.
    /// </summary>
    public class Document : ElementPropertyContainer<Document>, IDisposable
    {
        private readonly PdfDocument pdfDocument;
        private readonly PageSize pageSize;
        private readonly LayoutContext context = new();
        private float topMargin = 36, rightMargin = 36, bottomMargin = 36, leftMargin = 36;
        private PdfPage? page;
        private float cursor;

        public Document(PdfDocument pdfDoc, PageSize pageSize)
        {
            pdfDocument = pdfDoc;
            this.pageSize = pageSize;
        }

        private float ContentWidth => pageSize.GetWidth() - leftMargin - rightMargin;
        private float ContentBottom => pageSize.GetHeight() - bottomMargin;
        private bool AtPageTop => cursor <= topMargin;

        public void SetMargins(float topMargin, float rightMargin, float bottomMargin, float leftMargin)
        {
            this.topMargin = topMargin;
            this.rightMargin = rightMargin;
            this.bottomMargin = bottomMargin;
            this.leftMargin = leftMargin;
        }

        public Document Add(IBlockElement element)
        {
            var block = (ElementPropertyContainer)element;
            var style = TextStyle.Default().Inherit(this).Inherit(block);
            var width = ContentWidth - block.MarginLeft - block.MarginRight;
            EnsurePage();
            cursor += block.MarginTop;

            if (block is Table table)
            {
                PlaceTable(table, style, width);
            }
            else
            {
                var height = block.Measure(context, style, width);
                if (cursor + height > ContentBottom && !AtPageTop)
                {
                    NewPage();
                    cursor += block.MarginTop;
                }

                block.Draw(context, page!.Graphics, style, leftMargin + block.MarginLeft, cursor, width, height);
                cursor += height;
            }

            cursor += block.MarginBottom;
            return this;
        }

        public Document Add(AreaBreak areaBreak)
        {
            EnsurePage();
            NewPage();
            return this;
        }

        public void Close() => pdfDocument.Close();

        public void Dispose() => Close();

        private void EnsurePage()
        {
            if (page is null)
                NewPage();
        }

        private void NewPage()
        {
            page = pdfDocument.AddNewPage(pageSize);
            cursor = topMargin;
        }

        /// <summary>
        /// Draws a table row by row; a row that does not fit goes to the next page, which starts
        /// with the header rows again.
        /// </summary>
        private void PlaceTable(Table table, TextStyle style, float width)
        {
            var columnWidths = table.GetColumnWidths(width);
            var (headerRows, bodyRows) = table.BuildRows();
            var headerHeights = headerRows.Select(row => table.MeasureRow(context, style, row, columnWidths)).ToList();
            var bodyHeights = bodyRows.Select(row => table.MeasureRow(context, style, row, columnWidths)).ToList();
            var headerHeight = headerHeights.Sum();
            var totalHeight = headerHeight + bodyHeights.Sum();
            var firstBlockHeight = headerHeight + (bodyHeights.Count > 0 ? bodyHeights[0] : 0);
            var pageContentHeight = ContentBottom - topMargin;

            var needsNewPage = table.KeepTogether && totalHeight <= pageContentHeight
                ? cursor + totalHeight > ContentBottom
                : cursor + firstBlockHeight > ContentBottom;
            if (needsNewPage && !AtPageTop)
                NewPage();

            var x = leftMargin + table.MarginLeft;
            DrawRows(table, style, headerRows, headerHeights, columnWidths, x);
            for (var index = 0; index < bodyRows.Count; index++)
            {
                // A row is never split. A row taller than the page room is drawn whole once the
                // page holds nothing but header rows, and it runs past the bottom margin. iText
                // would instead carry the rest of the cell content over to the next page.
                if (cursor + bodyHeights[index] > ContentBottom && cursor > topMargin + headerHeight)
                {
                    NewPage();
                    DrawRows(table, style, headerRows, headerHeights, columnWidths, x);
                }

                table.DrawRow(context, page!.Graphics, style, bodyRows[index], columnWidths, x, cursor, bodyHeights[index]);
                cursor += bodyHeights[index];
            }
        }

        private void DrawRows(Table table, TextStyle style, List<List<Cell>> rows, List<float> heights, float[] columnWidths, float x)
        {
            for (var index = 0; index < rows.Count; index++)
            {
                table.DrawRow(context, page!.Graphics, style, rows[index], columnWidths, x, cursor, heights[index]);
                cursor += heights[index];
            }
        }
    }
}

namespace iText.Layout.Element
{
    /// <summary>An element that a document or a cell takes.</summary>
    public interface IBlockElement
    {
    }

    public class AreaBreak
    {
        /// <summary>
        /// The break type is ignored. Document.Add always starts a new page, as iText does for
        /// NEXT_PAGE, even where iText's LAST_PAGE or NEXT_AREA would act differently.
        /// </summary>
        public AreaBreak(AreaBreakType areaBreakType)
        {
        }
    }

    /// <summary>Text that wraps at word boundaries and at "\n".</summary>
    public class Paragraph : ElementPropertyContainer<Paragraph>, IBlockElement
    {
        private readonly System.Text.StringBuilder text = new();

        public Paragraph()
        {
        }

        public Paragraph(string text) => this.text.Append(text);

        public Paragraph Add(string text)
        {
            this.text.Append(text);
            return this;
        }

        internal override float Measure(LayoutContext context, TextStyle style, float width)
        {
            var lines = WrapLines(context, style, width - 2 * Padding);
            return ApplyHeights(2 * Padding + lines.Count * style.Size * style.Leading);
        }

        internal override void Draw(LayoutContext context, XGraphics graphics, TextStyle style, float x, float y, float width, float height)
        {
            DrawBackground(graphics, x, y, width, height);
            var font = context.GetFont(style);
            var brush = new XSolidBrush(style.Color.ToXColor());
            var innerWidth = width - 2 * Padding;
            var lineHeight = style.Size * style.Leading;
            var lineTop = y + Padding;
            foreach (var line in WrapLines(context, style, innerWidth))
            {
                var lineWidth = (float)context.MeasureWidth(line, font);
                var offset = style.Alignment switch
                {
                    TextAlignment.CENTER => (innerWidth - lineWidth) / 2,
                    TextAlignment.RIGHT => innerWidth - lineWidth,
                    _ => 0f,
                };
                graphics.DrawString(line, font, brush, new XPoint(x + Padding + offset, lineTop + (lineHeight - style.Size) / 2),
                    XStringFormats.TopLeft);
                lineTop += lineHeight;
            }

            DrawBorders(graphics, x, y, width, height);
        }

        private List<string> WrapLines(LayoutContext context, TextStyle style, float width)
        {
            var lines = new List<string>();
            if (text.Length == 0)
                return lines;

            var font = context.GetFont(style);
            foreach (var segment in text.ToString().Split('\n'))
            {
                var line = string.Empty;
                foreach (var word in segment.Split(' '))
                {
                    var candidate = line.Length == 0 ? word : line + " " + word;
                    if (line.Length > 0 && context.MeasureWidth(candidate, font) > width)
                    {
                        lines.Add(line);
                        candidate = word;
                    }

                    // A word wider than the line is cut where it reaches the edge.
                    while (candidate.Length > 1 && context.MeasureWidth(candidate, font) > width)
                    {
                        var fit = candidate.Length - 1;
                        while (fit > 1 && context.MeasureWidth(candidate[..fit], font) > width)
                            fit--;
                        lines.Add(candidate[..fit]);
                        candidate = candidate[fit..];
                    }

                    line = candidate;
                }

                lines.Add(line);
            }

            return lines;
        }
    }

    /// <summary>A picture, at one point per pixel unless scaled; never wider than its room.</summary>
    public class Image : ElementPropertyContainer<Image>, IBlockElement
    {
        private readonly ImageData data;
        private readonly float naturalWidth;
        private readonly float naturalHeight;
        private float scale = 1f;

        public Image(ImageData img)
        {
            data = img;
            using var image = img.CreateXImage();
            naturalWidth = image.PixelWidth;
            naturalHeight = image.PixelHeight;
        }

        /// <summary>Scales the image, keeping its proportions, to fit inside the box.</summary>
        public Image ScaleToFit(float fitWidth, float fitHeight)
        {
            scale = Math.Min(fitWidth / naturalWidth, fitHeight / naturalHeight);
            return this;
        }

        private (float Width, float Height) SizeWithin(float width)
        {
            var w = naturalWidth * scale;
            var h = naturalHeight * scale;
            return w > width ? (width, h * width / w) : (w, h);
        }

        internal override float Measure(LayoutContext context, TextStyle style, float width) => SizeWithin(width).Height;

        internal override void Draw(LayoutContext context, XGraphics graphics, TextStyle style, float x, float y, float width, float height)
        {
            var (w, h) = SizeWithin(width);
            var offset = HorizontalAlign switch
            {
                HorizontalAlignment.CENTER => (width - w) / 2,
                HorizontalAlignment.RIGHT => width - w,
                _ => 0f,
            };
            using var image = data.CreateXImage();
            graphics.DrawImage(image, x + offset, y, w, h);
        }
    }

    /// <summary>A table cell: 2 points of padding and a thin black border unless set otherwise.</summary>
    public class Cell : ElementPropertyContainer<Cell>
    {
        private readonly List<ElementPropertyContainer> children = [];

        public Cell()
            : this(1, 1)
        {
        }

        /// <summary>
        /// Rowspan is ignored, so every cell takes exactly one row. In iText a rowspan above one
        /// makes the cell cover that many rows.
        /// </summary>
        public Cell(int rowspan, int colspan)
        {
            Colspan = Math.Max(1, colspan);
            Padding = 2;
            Border = new SolidBorder(ColorConstants.BLACK, 0.5f);
        }

        internal int Colspan { get; }

        public Cell Add(IBlockElement element)
        {
            children.Add((ElementPropertyContainer)element);
            return this;
        }

        internal override float Measure(LayoutContext context, TextStyle style, float width) =>
            ApplyHeights(2 * Padding + MeasureContent(context, style, width - 2 * Padding));

        internal override void Draw(LayoutContext context, XGraphics graphics, TextStyle style, float x, float y, float width, float height)
        {
            DrawBackground(graphics, x, y, width, height);
            var innerWidth = width - 2 * Padding;
            var contentHeight = MeasureContent(context, style, innerWidth);
            var top = VerticalAlign switch
            {
                VerticalAlignment.MIDDLE => y + (height - contentHeight) / 2,
                VerticalAlignment.BOTTOM => y + height - Padding - contentHeight,
                _ => y + Padding,
            };

            foreach (var child in children)
            {
                var childStyle = style.Inherit(child);
                var childWidth = innerWidth - child.MarginLeft - child.MarginRight;
                top += child.MarginTop;
                var childHeight = child.Measure(context, childStyle, childWidth);
                child.Draw(context, graphics, childStyle, x + Padding + child.MarginLeft, top, childWidth, childHeight);
                top += childHeight + child.MarginBottom;
            }

            DrawBorders(graphics, x, y, width, height);
        }

        private float MeasureContent(LayoutContext context, TextStyle style, float width) =>
            children.Sum(child => child.MarginTop + child.MarginBottom
                + child.Measure(context, style.Inherit(child), width - child.MarginLeft - child.MarginRight));
    }

    /// <summary>
    /// Columns share the available width in proportion to the given widths. Cells fill the rows
    /// left to right; header cells make the rows repeated at the top of each page.
    /// </summary>
    public class Table : ElementPropertyContainer<Table>, IBlockElement
    {
        private readonly float[] weights;
        private readonly List<Cell> headerCells = [];
        private readonly List<Cell> bodyCells = [];

        /// <summary>
        /// The widths act only as proportions. GetColumnWidths stretches them to fill the whole
        /// width, so widths of 100 and 300 on a 535-point page give 133.75 and 401.25 points. iText
        /// would take point widths as they stand.
        /// </summary>
        public Table(float[] pointColumnWidths) => weights = pointColumnWidths;

        public Table(UnitValue[] columnWidths) => weights = columnWidths.Select(width => width.Value).ToArray();

        /// <summary>
        /// This does nothing, because columns here always fill the available width. In iText this
        /// call is what makes the table take the full width.
        /// </summary>
        public Table UseAllAvailableWidth() => this;

        /// <summary>
        /// This does nothing. Column widths here always come from the given proportions and never
        /// from the cell content, whatever layout is chosen.
        /// </summary>
        public Table SetFixedLayout() => this;

        public Table AddHeaderCell(Cell headerCell)
        {
            headerCells.Add(headerCell);
            return this;
        }

        public Table AddCell(Cell cell)
        {
            bodyCells.Add(cell);
            return this;
        }

        internal float[] GetColumnWidths(float width)
        {
            var sum = weights.Sum();
            return weights.Select(weight => sum > 0 ? width * weight / sum : width / weights.Length).ToArray();
        }

        internal (List<List<Cell>> Header, List<List<Cell>> Body) BuildRows() => (ToRows(headerCells), ToRows(bodyCells));

        internal float MeasureRow(LayoutContext context, TextStyle style, List<Cell> row, float[] columnWidths)
        {
            var height = 0f;
            var column = 0;
            foreach (var cell in row)
            {
                var width = SpanWidth(columnWidths, column, cell.Colspan);
                height = Math.Max(height, cell.Measure(context, style.Inherit(cell), width));
                column += cell.Colspan;
            }

            return height;
        }

        internal void DrawRow(LayoutContext context, XGraphics graphics, TextStyle style, List<Cell> row, float[] columnWidths,
            float x, float y, float height)
        {
            var column = 0;
            foreach (var cell in row)
            {
                var width = SpanWidth(columnWidths, column, cell.Colspan);
                cell.Draw(context, graphics, style.Inherit(cell), x, y, width, height);
                x += width;
                column += cell.Colspan;
            }
        }

        internal override float Measure(LayoutContext context, TextStyle style, float width)
        {
            var columnWidths = GetColumnWidths(width);
            var (header, body) = BuildRows();
            return header.Concat(body).Sum(row => MeasureRow(context, style, row, columnWidths));
        }

        internal override void Draw(LayoutContext context, XGraphics graphics, TextStyle style, float x, float y, float width, float height)
        {
            var columnWidths = GetColumnWidths(width);
            var (header, body) = BuildRows();
            foreach (var row in header.Concat(body))
            {
                var rowHeight = MeasureRow(context, style, row, columnWidths);
                DrawRow(context, graphics, style, row, columnWidths, x, y, rowHeight);
                y += rowHeight;
            }
        }

        private static float SpanWidth(float[] columnWidths, int column, int span) =>
            columnWidths.Skip(column).Take(span).Sum();

        private List<List<Cell>> ToRows(List<Cell> cells)
        {
            var rows = new List<List<Cell>>();
            var column = weights.Length;
            foreach (var cell in cells)
            {
                if (column >= weights.Length)
                {
                    rows.Add([]);
                    column = 0;
                }

                rows[^1].Add(cell);
                column += cell.Colspan;
            }

            return rows;
        }
    }
}
