/*
 * Shows one class's attendance time records in a window bound to ClassAttendanceViewModel and
 * exports them to A4 PDFs with iText. The constructor sizes the window to the screen, binds the
 * view model, prepares its data and then hides or shows the grid's morning and afternoon columns;
 * a class-shift change repeats that step. Both export buttons check their input and then pass
 * learners to ExportReportsToPdf. That method asks for a path and writes one page per learner
 * through AddLearnerReportToPdf and CreatePdfRecordTable, whose columns follow the same
 * ShowMorningTimeColumns and ShowAfternoonTimeColumns flags as the grid.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CyreDor.Application.Services;
using CyreDor.Application.ViewModels;
using iText.Kernel.Colors;
using iText.Kernel.Font;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Layout;
using iText.Layout.Element;
using iText.Layout.Properties;
using Path = System.IO.Path;
using TextAlignment = iText.Layout.Properties.TextAlignment;

namespace CyreDor.UI.Views;

public partial class ClassAttendanceTimeRecordsWindow : Window
{
    /// <summary>
    /// Null until the constructor assigns it after InitializeComponent, so handlers that run before
    /// that assignment must check for null.
    /// </summary>
    private readonly ClassAttendanceViewModel _viewModel;

    /// <summary>
    /// InitializeComponent comes first because FitWindowToWorkArea reads the XAML sizes and the
    /// visibility update needs TimeRecordsGrid. PrepareTimeRecordsWindow runs before that update so
    /// the shift flags it reads are current.
    /// </summary>
    public ClassAttendanceTimeRecordsWindow(ClassAttendanceViewModel viewModel)
    {
        InitializeComponent();
        FitWindowToWorkArea();
        _viewModel = viewModel;
        DataContext = viewModel;
        viewModel.PrepareTimeRecordsWindow();
        UpdateTimeRecordColumnVisibility();
    }

    /// <summary>
    /// Caps the window at the work area minus a 24-pixel margin, but never below the minimum size.
    /// For example, a 728-pixel-high work area with MinHeight 600 gives MaxHeight 704, and a
    /// requested Height of 800 becomes 704. If the work area is smaller than the minimum plus 24,
    /// the minimum wins and the window can extend past the screen.
    /// </summary>
    private void FitWindowToWorkArea()
    {
        var workArea = SystemParameters.WorkArea;
        MaxWidth = Math.Max(MinWidth, workArea.Width - 24);
        MaxHeight = Math.Max(MinHeight, workArea.Height - 24);
        Width = Math.Min(Width, MaxWidth);
        Height = Math.Min(Height, MaxHeight);
    }

    private void CloseWindow(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// WPF's DragMove throws unless the left button is down, so other buttons are ignored.
    /// </summary>
    private void DragWindow(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
        {
            DragMove();
        }
    }

    private void ClassShiftSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateTimeRecordColumnVisibility();
    }

    /// <summary>
    /// Assumes columns 2 and 3 hold the morning times and columns 4 and 5 the afternoon times. It
    /// does nothing if the grid has fewer than six columns, and it never changes columns 0 and 1.
    /// </summary>
    private void UpdateTimeRecordColumnVisibility()
    {
        var grid = TimeRecordsGrid;
        if (grid == null || grid.Columns.Count < 6 || _viewModel is null)
        {
            return;
        }

        var morningVisibility = _viewModel.ShowMorningTimeColumns ? Visibility.Visible : Visibility.Collapsed;
        var afternoonVisibility = _viewModel.ShowAfternoonTimeColumns ? Visibility.Visible : Visibility.Collapsed;

        grid.Columns[2].Visibility = morningVisibility;
        grid.Columns[3].Visibility = morningVisibility;
        grid.Columns[4].Visibility = afternoonVisibility;
        grid.Columns[5].Visibility = afternoonVisibility;
    }

    private void ExportSelectedLearnerPdf(object sender, RoutedEventArgs e)
    {
        if (_viewModel.SelectedTimeRecordsStudent is null)
        {
            AppMessageBox.Show(
                "Choose a learner before exporting the attendance time record.",
                "Learner Required",
                MessageBoxImage.Warning);
            return;
        }

        // The student name and month may contain characters that are not allowed in a file name;
        // SanitizeFileName replaces them before the dialog shows the name.
        ExportReportsToPdf(
            new[] { _viewModel.SelectedTimeRecordsStudent },
            $"Attendance_Time_Record_{_viewModel.SelectedTimeRecordsStudent.StudentName}_{_viewModel.SelectedTimeRecordsMonth}.pdf",
            "Selected learner attendance time record exported successfully.");
    }

    private void ExportAllLearnersPdf(object sender, RoutedEventArgs e)
    {
        // Exports every row in AttendanceRows, one page per learner, but only if there is at least
        // one.
        if (_viewModel.AttendanceRows.Count == 0)
        {
            AppMessageBox.Show(
                "There are no learners available to export.",
                "Nothing To Export",
                MessageBoxImage.Warning);
            return;
        }

        ExportReportsToPdf(
            _viewModel.AttendanceRows,
            $"Class_Attendance_Time_Records_{_viewModel.SelectedTimeRecordsMonth}.pdf",
            "All learner attendance time records exported successfully.");
    }

    private void ExportReportsToPdf(IEnumerable<ClassAttendanceRow> learners, string suggestedFileName, string successMessage)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "PDF Files (*.pdf)|*.pdf",
            FileName = SanitizeFileName(suggestedFileName),
            DefaultExt = ".pdf",
            AddExtension = true
        };

        // Cancelling the dialog ends the export with no message.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // FileMode.Create overwrites an existing file. FileShare.None makes the open fail with
            // an IOException while another app holds the file.
            using var fileStream = new FileStream(dialog.FileName, FileMode.Create, FileAccess.Write, FileShare.None);
            using var writer = new PdfWriter(fileStream);
            using var pdfDocument = new PdfDocument(writer);
            using var document = new iText.Layout.Document(pdfDocument, PageSize.A4);
            document.SetMargins(20, 24, 20, 24);

            // The list is materialized so pages can be indexed. A page break is added only before
            // the second and later learners, so the first page is never blank.
            var learnerList = learners.ToList();
            for (var index = 0; index < learnerList.Count; index++)
            {
                if (index > 0)
                {
                    document.Add(new AreaBreak(AreaBreakType.NEXT_PAGE));
                }

                AddLearnerReportToPdf(document, learnerList[index]);
            }
        }
        catch (IOException)
        {
            AppMessageBox.Show(
                "The PDF file is currently open or locked by another app. Close it, then try exporting again.",
                "PDF File In Use",
                MessageBoxImage.Warning);
            return;
        }
        catch (Exception ex)
        {
            AppMessageBox.Show(
                $"Unable to export attendance time records to PDF: {ex.Message}",
                "PDF Export Failed",
                MessageBoxImage.Error);
            return;
        }

        AppMessageBox.Show(successMessage, "PDF Exported", MessageBoxImage.Information, dialog.FileName);
    }

    private void AddLearnerReportToPdf(iText.Layout.Document document, ClassAttendanceRow learner)
    {
        // Colors and the bold font are created again for every learner page.
        var darkColor = new DeviceRgb(23, 49, 56);
        var mutedColor = new DeviceRgb(88, 114, 122);
        var pdfFont = PdfFontFactory.CreateFont("Helvetica-Bold");
        // Blank report settings fall back to placeholder headings. Set values are printed in upper
        // case using the invariant culture.
        var schoolName = string.IsNullOrWhiteSpace(_viewModel.ReportSchoolName)
            ? "SCHOOL NAME"
            : _viewModel.ReportSchoolName.ToUpperInvariant();
        var gradeAndSection = string.IsNullOrWhiteSpace(_viewModel.ReportGradeAndSection)
            ? "GRADE AND SECTION"
            : _viewModel.ReportGradeAndSection.ToUpperInvariant();

        document.Add(new Paragraph(schoolName)
            .SetFontSize(13)
            .SetFont(pdfFont)
            .SetTextAlignment(TextAlignment.CENTER)
            .SetFontColor(darkColor)
            .SetMarginBottom(3));
        document.Add(new Paragraph("CLASS ATTENDANCE")
            .SetFontSize(18)
            .SetFont(pdfFont)
            .SetTextAlignment(TextAlignment.CENTER)
            .SetFontColor(darkColor)
            .SetMarginBottom(2));
        document.Add(new Paragraph(gradeAndSection)
            .SetFontSize(11)
            .SetFont(pdfFont)
            .SetTextAlignment(TextAlignment.CENTER)
            .SetFontColor(darkColor)
            .SetMarginBottom(10));

        document.Add(new Paragraph($"Learner: {learner.StudentName}")
            .SetFontSize(10)
            .SetFont(pdfFont)
            .SetFontColor(darkColor)
            .SetMarginBottom(2));
        document.Add(new Paragraph($"Month: {_viewModel.SelectedTimeRecordsMonth}    |    Class Shift: {_viewModel.SelectedClassShift}")
            .SetFontSize(9)
            .SetFontColor(mutedColor)
            .SetMarginBottom(5));

        // Records are fetched for this learner and the selected month. The table's columns reflect
        // the shift flags as they stand at export time.
        document.Add(CreatePdfRecordTable(_viewModel.GetTimeRecordsForStudent(learner, _viewModel.SelectedTimeRecordsMonth)));
        // The export timestamp uses the local clock.
        document.Add(new Paragraph($"Exported by CyreDor on {DateTime.Now:MMMM d, yyyy h:mm tt}")
            .SetFontSize(8)
            .SetTextAlignment(TextAlignment.RIGHT)
            .SetFontColor(mutedColor)
            .SetMarginTop(4));
    }

    /// <summary>
    /// Widths are relative. With both flags set there are six columns totaling 7.5, so Date takes
    /// 1.5/7.5, or 20%, of the page width. With neither flag set, only Date and Day remain.
    /// </summary>
    private Table CreatePdfRecordTable(IEnumerable<ClassAttendanceTimeRecordRow> records)
    {
        var columnWidths = new List<float> { 1.5f, 0.8f };
        var headers = new List<string> { "Date", "Day" };

        if (_viewModel.ShowMorningTimeColumns)
        {
            columnWidths.Add(1.3f);
            columnWidths.Add(1.3f);
            headers.Add("Morning Time In");
            headers.Add("Morning Time Out");
        }

        if (_viewModel.ShowAfternoonTimeColumns)
        {
            columnWidths.Add(1.3f);
            columnWidths.Add(1.3f);
            headers.Add("Afternoon Time In");
            headers.Add("Afternoon Time Out");
        }

        // SetKeepTogether asks iText to move the whole table to a new page rather than split it,
        // if it fits on one.
        var table = new Table(columnWidths.ToArray()).UseAllAvailableWidth()
            .SetKeepTogether(true);

        foreach (var header in headers)
        {
            AddPdfHeaderCell(table, header);
        }

        foreach (var record in records)
        {
            // Values are added under the same conditions and in the same order as the headers, so
            // each row fills exactly headers.Count cells and the columns stay aligned.
            var values = new List<string> { record.DateLabel, record.DayLabel };
            if (_viewModel.ShowMorningTimeColumns)
            {
                values.Add(record.MorningTimeIn);
                values.Add(record.MorningTimeOut);
            }

            if (_viewModel.ShowAfternoonTimeColumns)
            {
                values.Add(record.AfternoonTimeIn);
                values.Add(record.AfternoonTimeOut);
            }

            foreach (var value in values)
            {
                AddPdfBodyCell(table, value);
            }
        }

        return table;
    }

    private static void AddPdfHeaderCell(Table table, string value)
    {
        table.AddHeaderCell(new Cell()
            .Add(new Paragraph(value)
                .SetFont(PdfFontFactory.CreateFont("Helvetica-Bold"))
                .SetFontColor(new DeviceRgb(23, 49, 56))
                .SetFontSize(8))
            .SetBackgroundColor(new DeviceRgb(221, 241, 245))
            .SetPadding(3)
            .SetTextAlignment(TextAlignment.CENTER));
    }

    private static void AddPdfBodyCell(Table table, string value)
    {
        // A null time becomes an empty cell instead of failing.
        table.AddCell(new Cell()
            .Add(new Paragraph(value ?? string.Empty)
                .SetFontColor(new DeviceRgb(23, 49, 56))
                .SetFontSize(8))
            .SetPadding(3)
            .SetTextAlignment(TextAlignment.CENTER));
    }

    /// <summary>
    /// Replaces each character the OS forbids in file names with an underscore, so
    /// "Time/Record.pdf" becomes "Time_Record.pdf".
    /// </summary>
    private static string SanitizeFileName(string value)
    {
        foreach (var invalidChar in Path.GetInvalidFileNameChars())
        {
            value = value.Replace(invalidChar, '_');
        }

        return value;
    }
}
