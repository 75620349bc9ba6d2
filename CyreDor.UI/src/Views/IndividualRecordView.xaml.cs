/*
 * Handles two actions of the learner record view: importing a class-record workbook through the
 * view model, and exporting the selected learner's record as an A4 PDF built with iText. Both
 * click handlers read an IndividualRecordViewModel from DataContext, ask for a path with a file
 * dialog, and turn an IOException into a "file in use" warning and any other exception into a
 * failure message. The PDF is assembled from view-model data, not drawn from the on-screen
 * preview. It holds a header with title and logo, two component score tables, a side-by-side pair
 * of period tables and a signature row. The static helpers share one grid border, padding and ink
 * color, so every cell has the same look.
 */
using CyreDor.Application.Services;
using CyreDor.Application.ViewModels;
using CyreDor.Core.Models;
using CyreDor.UI.Views;
using Microsoft.Win32;
using iText.IO.Font;
using iText.IO.Font.Constants;
using iText.Kernel.Colors;
using iText.Kernel.Geom;
using iText.Kernel.Font;
using iText.Kernel.Pdf;
using iText.Layout;
using iText.Layout.Borders;
using iText.Layout.Element;
using iText.Layout.Properties;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using IoPath = System.IO.Path;
using Border = iText.Layout.Borders.Border;
using TextAlignment = iText.Layout.Properties.TextAlignment;
using VerticalAlignment = iText.Layout.Properties.VerticalAlignment;
using HorizontalAlignment = iText.Layout.Properties.HorizontalAlignment;

namespace CyreDor.UI.Views
{
    public partial class IndividualRecordView : UserControl
    {
        /// <summary>
        /// PdfPink fills title and column-header cells and PdfSoftPink fills row labels and period
        /// headers; PdfInk is set as the document's default text color and again on every grid cell
        /// paragraph.
        /// </summary>
        private static readonly DeviceRgb PdfPink = new(255, 217, 228);
        private static readonly DeviceRgb PdfSoftPink = new(255, 242, 247);
        private static readonly DeviceRgb PdfInk = new(24, 38, 43);
        /// <summary>
        /// Only cells made by CreateCell get this thin black border; the layout cells (title, logo,
        /// nested tables, signatures) use NO_BORDER, so the grid lines only frame score data.
        /// </summary>
        private static readonly Border PdfGridBorder =
            new SolidBorder(ColorConstants.BLACK, 0.45f);

        public IndividualRecordView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Returns silently when DataContext is not the expected view model or the dialog is
        /// cancelled. The learner count in the success message is whatever ImportClassRecord
        /// returns.
        /// </summary>
        private void ImportClassRecordButton_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not IndividualRecordViewModel viewModel)
            {
                return;
            }

            var dialog = new OpenFileDialog
            {
                Title = "Import Class Record",
                Filter = "Excel Workbooks (*.xlsx;*.xlsm)|*.xlsx;*.xlsm|All Files (*.*)|*.*",
                CheckFileExists = true,
                Multiselect = false
            };

            if (dialog.ShowDialog(Window.GetWindow(this)) != true)
            {
                return;
            }

            // IOException is caught before the general Exception so a locked workbook gets the "in
            // use" message instead of the generic failure text.
            try
            {
                var importedCount = viewModel.ImportClassRecord(dialog.FileName);
                AppMessageBox.Show(
                    $"Imported {importedCount} learner(s) from the selected class record.",
                    "Class Record Imported",
                    MessageBoxImage.Information);
            }
            catch (IOException)
            {
                AppMessageBox.Show(
                    "The class record file is currently open or locked by another app. Close it, then try importing again.",
                    "Class Record In Use",
                    MessageBoxImage.Warning);
            }
            catch (Exception exception)
            {
                AppMessageBox.Show(
                    $"CyreDor could not import the selected class record. {exception.Message}",
                    "Import Failed",
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Refuses to export unless a learner is selected, then also requires the RecordPaper
        /// preview to be laid out and visible.
        /// </summary>
        private void ExportIndividualRecordPdfButton_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not IndividualRecordViewModel viewModel || !viewModel.HasSelectedStudent)
            {
                AppMessageBox.Show(
                    "Choose a learner before exporting the individual record.",
                    "Export to PDF",
                    MessageBoxImage.Warning);
                return;
            }

            // ActualWidth and ActualHeight stay at zero until WPF has measured and arranged the
            // element, for example before the first render or while it is collapsed.
            if (RecordPaper.ActualWidth <= 0 || RecordPaper.ActualHeight <= 0 || RecordPaper.Visibility != Visibility.Visible)
            {
                AppMessageBox.Show(
                    "The individual record preview is not ready yet. Please try again.",
                    "Export to PDF",
                    MessageBoxImage.Warning);
                return;
            }

            var dialog = new SaveFileDialog
            {
                Title = "Export Individual Record to PDF",
                Filter = "PDF Files (*.pdf)|*.pdf",
                FileName = BuildSuggestedFileName(viewModel)
            };

            if (dialog.ShowDialog(Window.GetWindow(this)) != true)
            {
                return;
            }

            try
            {
                // Any exception thrown while building the document reaches the catches below, so a
                // failure part way through is reported rather than crashing the view.
                ExportRecordPaperToPdf(dialog.FileName, viewModel);
                AppMessageBox.Show(
                    "Individual record exported to PDF successfully.",
                    "PDF Exported",
                    MessageBoxImage.Information,
                    dialog.FileName);
            }
            catch (IOException)
            {
                AppMessageBox.Show(
                    "The PDF file is currently open or locked by another app. Close it, then try exporting again.",
                    "PDF File In Use",
                    MessageBoxImage.Warning);
            }
            catch (Exception exception)
            {
                AppMessageBox.Show(
                    $"Unable to export individual record to PDF: {exception.Message}",
                    "PDF Export Failed",
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The using declarations dispose in reverse order, document first, which closes the
        /// PdfDocument and finishes writing to the file before the writer and stream are released.
        /// File.Create overwrites an existing file, and throws IOException when another program
        /// holds it open. Content is added top to bottom in the order it appears on the page.
        /// </summary>
        private static void ExportRecordPaperToPdf(string filePath, IndividualRecordViewModel viewModel)
        {
            using var stream = File.Create(filePath);
            using var writer = new PdfWriter(stream);
            using var pdf = new PdfDocument(writer);
            var pageSize = PageSize.A4;
            using var document = new Document(pdf, pageSize);
            // Uniform 12pt margins leave almost the whole A4 page for the tables; the 6.3pt base
            // size applies only to text that does not set its own size.
            document.SetMargins(12f, 12f, 12f, 12f);

            var regularFont = PdfFontFactory.CreateFont(StandardFonts.HELVETICA);
            var boldFont = PdfFontFactory.CreateFont(StandardFonts.HELVETICA_BOLD);
            document
                .SetFont(regularFont)
                .SetFontSize(6.3f)
                .SetFontColor(PdfInk);

            document.Add(CreateHeaderTable(viewModel, regularFont, boldFont));
            document.Add(CreateComponentScoreTable(
                "WRITTEN WORKS",
                viewModel.WrittenWorkRows,
                regularFont,
                boldFont));
            document.Add(CreateComponentScoreTable(
                "PERFORMANCE TASK",
                viewModel.PerformanceTaskRows,
                regularFont,
                boldFont)
                .SetMarginTop(5f));

            // Two equal columns put the summative-test table and the final-ratings table side by
            // side; each sits in a borderless padded cell so the two grids do not touch.
            var periodGrid = new Table(UnitValue.CreatePercentArray([1f, 1f]))
                .UseAllAvailableWidth()
                .SetFixedLayout()
                .SetMarginTop(5f);

            // The headers are copied to a list because CreatePeriodScoreTable needs their Count to
            // size its columns.
            periodGrid.AddCell(CreateNestedTableCell(CreatePeriodScoreTable(
                "SUMMATIVE TEST AND TERM EXAMINATION",
                viewModel.SummativeTestHeaders.ToList(),
                viewModel.SummativeTestSubjectRows,
                regularFont,
                boldFont)));
            periodGrid.AddCell(CreateNestedTableCell(CreatePeriodScoreTable(
                "FINAL RATINGS",
                viewModel.PeriodHeaders.ToList(),
                viewModel.FinalRatingSubjectRows,
                regularFont,
                boldFont)));

            document.Add(periodGrid);
            document.Add(CreateSignatureTable(viewModel, regularFont, boldFont).SetMarginTop(8f));
        }

        /// <summary>
        /// Example: NameLine "Name, Sample" and GradeSectionLine "Grade 7 - A" give
        /// "IndividualRecord_Grade_7_-_A_Name_Sample.pdf".
        /// </summary>
        private static string BuildSuggestedFileName(IndividualRecordViewModel viewModel)
        {
            var safeName = SanitizeFilePart(viewModel.NameLine);
            var safeGradeSection = SanitizeFilePart(viewModel.GradeSectionLine);
            return $"IndividualRecord_{safeGradeSection}_{safeName}.pdf";
        }

        private static string SanitizeFilePart(string value)
        {
            // Each run of characters that are not word characters or hyphens becomes one
            // underscore, then underscores at both ends are trimmed. For instance ", " inside a
            // name collapses to a single "_". A null value is treated as empty.
            var sanitized = System.Text.RegularExpressions.Regex.Replace(value ?? string.Empty, @"[^\w\-]+", "_").Trim('_');
            // Falls back to "Learner" when nothing usable remains, such as for an empty value or
            // one made only of punctuation like "***".
            return string.IsNullOrWhiteSpace(sanitized) ? "Learner" : sanitized;
        }

        /// <summary>
        /// Splits the header 2.2 to 1. The left cell stacks the form title, school year, active
        /// period label and the name and grade lines. The right cell centers the logo vertically,
        /// or stays empty when the image resource cannot be loaded.
        /// </summary>
        private static Table CreateHeaderTable(
            IndividualRecordViewModel viewModel,
            PdfFont regularFont,
            PdfFont boldFont)
        {
            var table = new Table(UnitValue.CreatePercentArray([2.2f, 1f]))
                .UseAllAvailableWidth()
                .SetFixedLayout()
                .SetMarginBottom(6f);

            var titleCell = new Cell()
                .SetBorder(Border.NO_BORDER)
                .SetPadding(0f);

            titleCell.Add(new Paragraph(viewModel.FormTitle)
                .SetFont(boldFont)
                .SetFontSize(15f)
                .SetTextAlignment(TextAlignment.CENTER)
                .SetMultipliedLeading(0.9f)
                .SetMargin(0f));
            titleCell.Add(new Paragraph(viewModel.SchoolYearText)
                .SetFont(regularFont)
                .SetFontSize(9f)
                .SetTextAlignment(TextAlignment.CENTER)
                .SetMultipliedLeading(1f)
                .SetMarginTop(1f)
                .SetMarginBottom(1f));
            titleCell.Add(new Paragraph(viewModel.ActivePeriodLabel)
                .SetFont(boldFont)
                .SetFontSize(8.4f)
                .SetTextAlignment(TextAlignment.CENTER)
                .SetMultipliedLeading(1f)
                .SetMarginTop(0f)
                .SetMarginBottom(7f));

            titleCell.Add(CreateInfoLine("Name:", viewModel.NameLine, regularFont, boldFont));
            titleCell.Add(CreateInfoLine("Grade & Section:", viewModel.GradeSectionLine, regularFont, boldFont));

            table.AddCell(titleCell);

            var logoCell = new Cell()
                .SetBorder(Border.NO_BORDER)
                .SetPadding(0f)
                .SetTextAlignment(TextAlignment.CENTER)
                .SetVerticalAlignment(iText.Layout.Properties.VerticalAlignment.MIDDLE);

            var logoImage = CreateLogoImage();
            if (logoImage is not null)
            {
                // ScaleToFit keeps the image's aspect ratio while fitting it inside 150 by 70
                // points.
                logoImage.ScaleToFit(150f, 70f);
                logoImage.SetHorizontalAlignment(iText.Layout.Properties.HorizontalAlignment.CENTER);
                logoCell.Add(logoImage);
            }

            // The logo cell is added even when it is empty so the header row still has both of its
            // cells.
            table.AddCell(logoCell);

            return table;
        }

        /// <summary>
        /// Each label and value pair is a borderless two-column table split 0.42 to 1.58, about 21%
        /// and 79%, so values on the Name and Grade &amp; Section lines start at the same x
        /// position.
        /// </summary>
        private static Table CreateInfoLine(
            string label,
            string value,
            PdfFont regularFont,
            PdfFont boldFont)
        {
            var infoTable = new Table(UnitValue.CreatePercentArray([0.42f, 1.58f]))
                .UseAllAvailableWidth()
                .SetFixedLayout();

            infoTable.AddCell(new Cell()
                .SetBorder(Border.NO_BORDER)
                .SetPadding(0f)
                .Add(new Paragraph(label)
                    .SetFont(regularFont)
                    .SetFontSize(8.2f)
                    .SetMargin(0f)));

            infoTable.AddCell(new Cell()
                .SetBorder(Border.NO_BORDER)
                .SetPadding(0f)
                .Add(new Paragraph(value)
                    .SetFont(boldFont)
                    .SetFontSize(8.2f)
                    .SetMargin(0f)));

            return infoTable;
        }

        /// <summary>
        /// Ten columns: a row label, eight score slots and a total. With these widths the sum is
        /// 2.4 + 8 × 0.65 + 0.9 = 8.5, so the label takes about 28%, each slot about 7.6% and the
        /// total about 10.6%. The title row spans widths.Length columns, and header cells added
        /// with AddHeaderCell repeat if the table breaks across pages.
        /// </summary>
        private static Table CreateComponentScoreTable(
            string title,
            IEnumerable<IndividualRecordScoreRow> rows,
            PdfFont regularFont,
            PdfFont boldFont)
        {
            var widths = new[] { 2.4f, 0.65f, 0.65f, 0.65f, 0.65f, 0.65f, 0.65f, 0.65f, 0.65f, 0.9f };
            var table = new Table(UnitValue.CreatePercentArray(widths))
                .UseAllAvailableWidth()
                .SetFixedLayout()
                .SetMargin(0f);

            table.AddHeaderCell(CreateCell(
                title,
                boldFont,
                7.6f,
                PdfPink,
                TextAlignment.CENTER,
                widths.Length));
            table.AddHeaderCell(CreateCell(
                "Subject",
                boldFont,
                6.5f,
                PdfPink,
                TextAlignment.CENTER));

            // The slot number headers 1 to 8 have no fill, unlike the pink Subject and TOTAL
            // headers.
            for (var slot = 1; slot <= 8; slot++)
            {
                table.AddHeaderCell(CreateCell(
                    slot.ToString(),
                    boldFont,
                    6.5f,
                    null,
                    TextAlignment.CENTER));
            }

            table.AddHeaderCell(CreateCell(
                "TOTAL",
                boldFont,
                6.5f,
                PdfPink,
                TextAlignment.CENTER));

            // The first cell of each row shows the row's Period text under the "Subject" header.
            foreach (var row in rows)
            {
                table.AddCell(CreateCell(
                    row.Period,
                    boldFont,
                    5.8f,
                    PdfSoftPink,
                    TextAlignment.CENTER));

                // Exactly eight score cells are written for every row. ElementAtOrDefault yields
                // null past the end of Scores, which becomes an empty cell, and any score beyond
                // the eighth is not shown. This keeps each row at ten cells so the grid stays
                // aligned.
                for (var slotIndex = 0; slotIndex < 8; slotIndex++)
                {
                    table.AddCell(CreateCell(
                        row.Scores.ElementAtOrDefault(slotIndex)?.Value ?? string.Empty,
                        regularFont,
                        5.8f,
                        null,
                        TextAlignment.CENTER));
                }

                table.AddCell(CreateCell(
                    row.Total,
                    boldFont,
                    5.8f,
                    null,
                    TextAlignment.CENTER));
            }

            return table;
        }

        /// <summary>
        /// One subject column plus one column per period header, with Math.Max keeping at least one
        /// period column. Example: four headers give widths [1.65, 0.85, 0.85, 0.85, 0.85] summing
        /// to 5.05, so the subject column is about 32.7% and each period about 16.8%.
        /// </summary>
        private static Table CreatePeriodScoreTable(
            string title,
            IReadOnlyList<string> periodHeaders,
            IEnumerable<IndividualRecordSubjectPeriodRow> rows,
            PdfFont regularFont,
            PdfFont boldFont)
        {
            var periodColumnCount = Math.Max(1, periodHeaders.Count);
            var widths = new[] { 1.65f }
                .Concat(Enumerable.Repeat(0.85f, periodColumnCount))
                .ToArray();

            var table = new Table(UnitValue.CreatePercentArray(widths))
                .UseAllAvailableWidth()
                .SetFixedLayout()
                .SetMargin(0f);

            table.AddHeaderCell(CreateCell(
                title,
                boldFont,
                7.5f,
                PdfPink,
                TextAlignment.CENTER,
                widths.Length));
            table.AddHeaderCell(CreateCell(
                "Subjects",
                regularFont,
                5.6f,
                PdfSoftPink,
                TextAlignment.CENTER));

            foreach (var headerValue in periodHeaders)
            {
                table.AddHeaderCell(CreateCell(
                    headerValue,
                    regularFont,
                    5.6f,
                    PdfSoftPink,
                    TextAlignment.CENTER));
            }

            foreach (var row in rows)
            {
                table.AddCell(CreateCell(
                    row.SubjectName,
                    boldFont,
                    5.3f,
                    PdfSoftPink,
                    TextAlignment.CENTER));

                // Each row is padded with blank cells, or cut, to periodColumnCount values,
                // matching the header columns whatever the length of PeriodValues.
                for (var periodIndex = 0; periodIndex < periodColumnCount; periodIndex++)
                {
                    table.AddCell(CreateCell(
                        row.PeriodValues.ElementAtOrDefault(periodIndex)?.Value ?? string.Empty,
                        boldFont,
                        5.5f,
                        null,
                        TextAlignment.CENTER));
                }
            }

            return table;
        }

        /// <summary>
        /// The 3pt padding around the nested table makes the gap between the two side-by-side
        /// period tables.
        /// </summary>
        private static Cell CreateNestedTableCell(Table table)
        {
            return new Cell()
                .SetBorder(Border.NO_BORDER)
                .SetPadding(3f)
                .Add(table);
        }

        /// <summary>
        /// Three equal signature columns. The parent/guardian column always receives an empty name,
        /// so it shows only a blank line for a handwritten signature.
        /// </summary>
        private static Table CreateSignatureTable(
            IndividualRecordViewModel viewModel,
            PdfFont regularFont,
            PdfFont boldFont)
        {
            var table = new Table(UnitValue.CreatePercentArray([1f, 1f, 1f]))
                .UseAllAvailableWidth()
                .SetFixedLayout();

            table.AddCell(CreateSignatureCell(string.Empty, "Name and Signature of Parent/Guardian", regularFont, boldFont));
            table.AddCell(CreateSignatureCell(viewModel.LearnerSignatureName, "Name and Signature of Learner", regularFont, boldFont));
            table.AddCell(CreateSignatureCell(viewModel.TeacherSignatureName, "Name and Signature of Teacher", regularFont, boldFont));

            return table;
        }

        private static Cell CreateSignatureCell(
            string signatureName,
            string label,
            PdfFont regularFont,
            PdfFont boldFont)
        {
            // Whitespace-only names count as no signer, so they get the same blank line as an
            // empty name.
            var hasSigner = !string.IsNullOrWhiteSpace(signatureName);
            var cell = new Cell()
                .SetBorder(Border.NO_BORDER)
                .SetPadding(5f);

            // A blank signer gets a single-space paragraph with a fixed 12pt height. Its bottom
            // border still draws the signature line at the same height as in the named columns.
            cell.Add(new Paragraph(hasSigner ? signatureName : " ")
                .SetFont(hasSigner ? boldFont : regularFont)
                .SetFontSize(6.1f)
                .SetTextAlignment(TextAlignment.CENTER)
                .SetBorderBottom(new SolidBorder(ColorConstants.BLACK, 0.5f))
                .SetHeight(12f)
                .SetMargin(0f));
            cell.Add(new Paragraph(label)
                .SetFont(regularFont)
                .SetFontSize(5.8f)
                .SetTextAlignment(TextAlignment.CENTER)
                .SetMarginTop(2f)
                .SetMarginBottom(0f));

            return cell;
        }

        /// <summary>
        /// Builds every bordered grid cell. Colspan lets title rows span the whole table, a null
        /// background leaves the cell unfilled, and null text becomes an empty paragraph. Alignment
        /// is set on both the cell and the paragraph, and leading is tightened to 0.9 so the small
        /// rows stay compact.
        /// </summary>
        private static Cell CreateCell(
            string text,
            PdfFont font,
            float fontSize,
            DeviceRgb? background,
            TextAlignment alignment,
            int colspan = 1)
        {
            var cell = new Cell(1, colspan)
                .SetBorder(PdfGridBorder)
                .SetPadding(1.8f)
                .SetVerticalAlignment(iText.Layout.Properties.VerticalAlignment.MIDDLE)
                .SetTextAlignment(alignment);

            if (background is not null)
            {
                cell.SetBackgroundColor(background);
            }

            cell.Add(new Paragraph(text ?? string.Empty)
                .SetFont(font)
                .SetFontSize(fontSize)
                .SetFontColor(PdfInk)
                .SetTextAlignment(alignment)
                .SetMultipliedLeading(0.9f)
                .SetMargin(0f));

            return cell;
        }

        /// <summary>
        /// Reads the logo from the application's pack resources and copies it into a byte array for
        /// ImageDataFactory. It returns null when no resource stream is available, so the header
        /// simply leaves out the image.
        /// </summary>
        private static iText.Layout.Element.Image? CreateLogoImage()
        {
            var resourceInfo = System.Windows.Application.GetResourceStream(
                new Uri("pack://application:,,,/Assets/DepEdMatatagBagongPilipinas.jpeg", UriKind.Absolute));
            if (resourceInfo?.Stream is null)
            {
                return null;
            }

            using var memoryStream = new MemoryStream();
            resourceInfo.Stream.CopyTo(memoryStream);
            return new iText.Layout.Element.Image(iText.IO.Image.ImageDataFactory.Create(memoryStream.ToArray()));
        }
    }
}
