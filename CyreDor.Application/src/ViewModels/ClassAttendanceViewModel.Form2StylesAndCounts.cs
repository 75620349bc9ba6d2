/*
 * Builds and styles the monthly attendance worksheet, computes the attendance figures shown beside
 * it, and merges attendance sent from a mobile device. ApplyForm2WorksheetStyles formats a sheet
 * whose row and column positions are supplied by its caller, shading days that
 * GetDisabledDayIndexes marks as no-class days. The counting helpers read AttendanceRows and the
 * same disabled-day set, so all figures follow SelectedMonth. ImportMobileAttendance saves the
 * merged store and, when the payload targets the open class, reloads the in-memory rows from it.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows.Threading;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Application.Services;
using CyreDor.Core.Models;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Wordprocessing;
using Path = System.IO.Path;

namespace CyreDor.Application.ViewModels;

public partial class ClassAttendanceViewModel : ObservableObject
{
    /// <summary>
    /// The length of this array sizes the bordered info block and its left-aligned label area in
    /// ApplyForm2WorksheetStyles, so adding or removing a label moves those ranges.
    /// </summary>
    private static readonly string[] AttendanceInfoLabels =
    [
        "Enrolment as of (1st Friday of June)",
        "Late Enrollment during the month (beyond cut-off)",
        "Registered Learners as of end of the month",
        "Percentage of Enrolment as of end of the month",
        "Average Daily Attendance",
        "Percentage of Attendance for the month",
        "Number of students absent for 5 consecutive days:",
        "Drop out",
        "Transferred out",
        "Transferred in"
    ];

    /// <summary>
    /// Steps run in order and later ones overwrite earlier styles on overlapping cells: base font
    /// and thin borders first, then header fill, name columns, disabled-day shading, medium
    /// outlines, widths, heights and print setup.
    /// </summary>
    private void ApplyForm2WorksheetStyles(
        IXLWorksheet worksheet,
        int lastRow,
        int lastColumn,
        int dayCount,
        HashSet<int> disabledDayIndexes,
        XLColor accentColor,
        int headerRow,
        int dayHeaderRow,
        int selectAllRow,
        int firstStudentRow,
        int firstDayColumn,
        int totalMonthStartColumn,
        int attendanceTableEndColumn,
        int infoTableStartColumn,
        int summaryStartColumn)
    {
        // Thin, uniform borders on every cell so the sheet looks like a form.
        var printArea = worksheet.Range(1, 1, lastRow, lastColumn);
        printArea.Style.Font.FontName = "Inter";
        printArea.Style.Font.FontSize = 10;
        printArea.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        printArea.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        printArea.Style.Alignment.WrapText = true;
        printArea.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        printArea.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
        printArea.Style.Border.OutsideBorderColor = XLColor.FromHtml("#8FA8B2");
        printArea.Style.Border.InsideBorderColor = XLColor.FromHtml("#B8C8CE");

        // Accent the header bands while keeping the uniform border.
        var header = worksheet.Range(headerRow, 1, selectAllRow, lastColumn);
        header.Style.Fill.BackgroundColor = accentColor;
        header.Style.Font.FontColor = XLColor.White;
        header.Style.Font.Bold = true;

        // Columns 1 and 2 from the first student row down get a light fill and left alignment,
        // then column 1 is re-centred, so only column 2 stays left-aligned.
        var nameColumn = worksheet.Range(firstStudentRow, 1, lastRow, 2);
        nameColumn.Style.Fill.BackgroundColor = XLColor.FromHtml("#F4F8FA");
        nameColumn.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
        worksheet.Range(firstStudentRow, 1, lastRow, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

        // Only disabled days are recoloured; class days keep the base style. Day index 0 maps to
        // firstDayColumn, so index 4 is firstDayColumn + 4.
        for (var dayIndex = 0; dayIndex < dayCount; dayIndex++)
        {
            if (!disabledDayIndexes.Contains(dayIndex))
            {
                continue;
            }

            var column = firstDayColumn + dayIndex;
            worksheet.Range(headerRow, column, selectAllRow, column).Style.Fill.BackgroundColor = XLColor.FromHtml("#B94A4A");
            worksheet.Range(headerRow, column, selectAllRow, column).Style.Font.FontColor = XLColor.White;
            worksheet.Range(firstStudentRow, column, lastRow, column).Style.Fill.BackgroundColor = XLColor.FromHtml("#FDECEC");
        }

        // This is drawn after the thin inside borders so the medium outline replaces only the
        // outer edge of the attendance table, ending at attendanceTableEndColumn.
        var outerBorder = worksheet.Range(headerRow, 1, lastRow, attendanceTableEndColumn);
        outerBorder.Style.Border.OutsideBorder = XLBorderStyleValues.Medium;
        outerBorder.Style.Border.OutsideBorderColor = XLColor.FromHtml("#5F747C");

        // Spans the label count plus two rows starting one below headerRow; with 10 labels and
        // headerRow 1 that is rows 2 to 13.
        var infoBorder = worksheet.Range(headerRow + 1, infoTableStartColumn, headerRow + AttendanceInfoLabels.Length + 2, lastColumn);
        infoBorder.Style.Border.OutsideBorder = XLBorderStyleValues.Medium;
        infoBorder.Style.Border.OutsideBorderColor = XLColor.FromHtml("#5F747C");

        var infoHeader = worksheet.Range(headerRow + 1, infoTableStartColumn, selectAllRow, lastColumn);
        infoHeader.Style.Fill.BackgroundColor = accentColor;
        infoHeader.Style.Font.FontColor = XLColor.White;
        // Left-aligns four columns from infoTableStartColumn for one row per label, starting at
        // firstStudentRow; with 10 labels that is firstStudentRow to firstStudentRow + 9.
        worksheet.Range(firstStudentRow, infoTableStartColumn, firstStudentRow + AttendanceInfoLabels.Length - 1, infoTableStartColumn + 3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
        // Only the fifth row of the block starting at firstStudentRow gets two decimals in its
        // three summary cells.
        worksheet.Range(firstStudentRow + 4, summaryStartColumn, firstStudentRow + 4, summaryStartColumn + 2).Style.NumberFormat.Format = "0.00";

        worksheet.Column(1).Width = 6;
        worksheet.Column(2).Width = 30;
        for (var dayColumn = firstDayColumn; dayColumn < firstDayColumn + dayCount; dayColumn++)
        {
            worksheet.Column(dayColumn).Width = 4.2;
        }
        worksheet.Columns(totalMonthStartColumn, totalMonthStartColumn + 2).Width = 9;
        // A narrow gap column separates the attendance table from the info table that follows it.
        worksheet.Column(attendanceTableEndColumn + 1).Width = 2;
        worksheet.Columns(infoTableStartColumn, infoTableStartColumn + 3).Width = 14;
        worksheet.Columns(summaryStartColumn, summaryStartColumn + 1).Width = 8;
        worksheet.Column(summaryStartColumn + 2).Width = 10;
        worksheet.Row(headerRow).Height = 24;
        worksheet.Row(dayHeaderRow).Height = 22;
        worksheet.Row(selectAllRow).Height = 22;
        for (var rowIndex = firstStudentRow; rowIndex <= lastRow; rowIndex++)
        {
            worksheet.Row(rowIndex).Height = 22;
        }
        // FitToPages(1, 0) fits the sheet to one page wide and lets the height run over as many
        // pages as needed.
        ClearFreezePanes(worksheet);
        worksheet.PageSetup.PageOrientation = XLPageOrientation.Landscape;
        worksheet.PageSetup.FitToPages(1, 0);
        worksheet.PageSetup.Margins.Top = 0.25;
        worksheet.PageSetup.Margins.Bottom = 0.25;
        worksheet.PageSetup.Margins.Left = 0.25;
        worksheet.PageSetup.Margins.Right = 0.25;
    }

    /// <summary>
    /// Writes male, female and total into three adjacent cells; C# picks this overload or the
    /// double one from the tuple's element types.
    /// </summary>
    private void WriteForm2SummaryRow(IXLWorksheet worksheet, int row, int summaryStartColumn, (int Male, int Female, int Total) summary)
    {
        worksheet.Cell(row, summaryStartColumn).Value = summary.Male;
        worksheet.Cell(row, summaryStartColumn + 1).Value = summary.Female;
        worksheet.Cell(row, summaryStartColumn + 2).Value = summary.Total;
    }

    private static void WriteForm2SummaryRow(IXLWorksheet worksheet, int row, int summaryStartColumn, (double Male, double Female, double Total) summary)
    {
        worksheet.Cell(row, summaryStartColumn).Value = summary.Male;
        worksheet.Cell(row, summaryStartColumn + 1).Value = summary.Female;
        worksheet.Cell(row, summaryStartColumn + 2).Value = summary.Total;
    }

    /// <summary>
    /// Writes text, not numbers, so the cells cannot be used in sums; inputs are already scaled to
    /// 100, e.g. 85.8333 becomes "85.83%".
    /// </summary>
    private static void WriteForm2PercentageSummaryRow(IXLWorksheet worksheet, int row, int summaryStartColumn, (double Male, double Female, double Total) summary)
    {
        worksheet.Cell(row, summaryStartColumn).Value = $"{summary.Male:0.00}%";
        worksheet.Cell(row, summaryStartColumn + 1).Value = $"{summary.Female:0.00}%";
        worksheet.Cell(row, summaryStartColumn + 2).Value = $"{summary.Total:0.00}%";
    }

    /// <summary>
    /// Returns zero-based indexes, so day 1 is index 0. If SelectedMonth is blank or not in "MMM
    /// yyyy" form, the set is empty and every day counts as a class day. dayCount must not exceed
    /// the month's length, or the DateTime constructor throws ArgumentOutOfRangeException.
    /// </summary>
    private HashSet<int> GetDisabledDayIndexes(int dayCount)
    {
        var disabled = new HashSet<int>();
        if (string.IsNullOrWhiteSpace(SelectedMonth) ||
            !DateTime.TryParseExact(
                SelectedMonth.Trim(),
                "MMM yyyy",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None,
                out var monthValue))
        {
            return disabled;
        }

        for (var day = 1; day <= dayCount; day++)
        {
            var dayOfWeek = new DateTime(monthValue.Year, monthValue.Month, day).DayOfWeek;
            // Sundays are always disabled, Saturdays unless IsSaturdayEnabled allows that date,
            // and any date IsNoClassDay reports; both checks take the 1-based day.
            if (dayOfWeek == DayOfWeek.Sunday ||
                (dayOfWeek == DayOfWeek.Saturday && !IsSaturdayEnabled(day)) ||
                IsNoClassDay(day))
            {
                disabled.Add(day - 1);
            }
        }

        return disabled;
    }

    /// <summary>
    /// Each sex is averaged and rounded separately, and the total is the rounded sum of those
    /// rounded parts, e.g. 12.35 + 13.40 = 25.75.
    /// </summary>
    private (double Male, double Female, double Total) GetAverageDailyAttendanceSummary(int dayCount)
    {
        var male = CalculateAverageDailyAttendance(AttendanceRows.Where(row => !row.IsFemale), dayCount);
        var female = CalculateAverageDailyAttendance(AttendanceRows.Where(row => row.IsFemale), dayCount);
        return (male, female, Math.Round(male + female, 2));
    }

    /// <summary>
    /// Divides each average daily attendance by the matching registered count; e.g. a total ADA of
    /// 25.75 with 30 registered gives 85.83.
    /// </summary>
    private (double Male, double Female, double Total) GetAttendancePercentageSummary(int dayCount)
    {
        var adaSummary = GetAverageDailyAttendanceSummary(dayCount);
        var registered = GetRegisteredLearnersSummary(SelectedMonth);
        return (
            CalculatePercentage(adaSummary.Male, registered.MaleCount),
            CalculatePercentage(adaSummary.Female, registered.FemaleCount),
            CalculatePercentage(adaSummary.Total, registered.Total));
    }

    /// <summary>
    /// Counts every attended class day across all given rows, then divides by the number of class
    /// days. With 30 days, 8 of them disabled, there are 22 class days; three learners attending
    /// 20, 21 and 22 days give 63 / 22 = 2.86. Days beyond a row's CurrentDays are skipped, not
    /// counted as absent.
    /// </summary>
    private double CalculateAverageDailyAttendance(IEnumerable<ClassAttendanceRow> rows, int dayCount)
    {
        var disabledDayIndexes = GetDisabledDayIndexes(dayCount);
        // Disabled indexes never exceed dayCount, so classDays only reaches zero when dayCount is
        // zero or every day is disabled; returning 0 then avoids dividing by zero.
        var classDays = Math.Max(0, dayCount - disabledDayIndexes.Count);
        if (classDays == 0)
        {
            return 0;
        }

        var attendancePoints = 0;
        foreach (var row in rows)
        {
            for (var dayIndex = 0; dayIndex < dayCount && dayIndex < row.CurrentDays.Count; dayIndex++)
            {
                if (!disabledDayIndexes.Contains(dayIndex) && row.IsAttending(dayIndex))
                {
                    attendancePoints++;
                }
            }
        }

        return Math.Round((double)attendancePoints / classDays, 2);
    }

    /// <summary>
    /// A zero or negative denominator yields 0 instead of infinity or NaN.
    /// </summary>
    private static double CalculatePercentage(double numerator, int denominator)
    {
        return denominator > 0 ? Math.Round((numerator / denominator) * 100, 2) : 0;
    }

    /// <summary>
    /// Rows whose CurrentDays are too short for the index, and any negative index, count as not
    /// attending. Disabled days are not checked here.
    /// </summary>
    private static int CountAttendanceForDay(IEnumerable<ClassAttendanceRow> rows, int dayIndex)
    {
        return rows.Count(row => dayIndex >= 0 && dayIndex < row.CurrentDays.Count && row.IsAttending(dayIndex));
    }

    private static string GetAttendanceDayMark(ClassAttendanceRow row, int dayIndex)
    {
        return row.GetAttendanceDayMark(dayIndex);
    }

    /// <summary>
    /// Unlike the tardy and on-time counts, a class day with no recorded entry in CurrentDays
    /// counts as absent; a row with 15 entries in a month of 22 class days has at least the 7
    /// missing class days counted.
    /// </summary>
    private static int CountMonthlyAbsent(ClassAttendanceRow row, int dayCount, IReadOnlySet<int> disabledDayIndexes)
    {
        var absentCount = 0;
        for (var dayIndex = 0; dayIndex < dayCount; dayIndex++)
        {
            if (disabledDayIndexes.Contains(dayIndex))
            {
                continue;
            }

            if (dayIndex >= row.CurrentDays.Count || row.IsAbsent(dayIndex))
            {
                absentCount++;
            }
        }

        return absentCount;
    }

    /// <summary>
    /// With a null set every day up to CurrentDays.Count is counted; days past the row's data are
    /// ignored.
    /// </summary>
    private static int CountMonthlyTardy(ClassAttendanceRow row, int dayCount, IReadOnlySet<int>? disabledDayIndexes = null)
    {
        var tardyCount = 0;
        for (var dayIndex = 0; dayIndex < dayCount && dayIndex < row.CurrentDays.Count; dayIndex++)
        {
            if (disabledDayIndexes is not null && disabledDayIndexes.Contains(dayIndex))
            {
                continue;
            }

            if (row.IsTardy(dayIndex))
            {
                tardyCount++;
            }
        }

        return tardyCount;
    }

    /// <summary>
    /// Counts days IsPresent reports, with the same null-set and data-length rules as
    /// CountMonthlyTardy.
    /// </summary>
    private static int CountMonthlyOnTime(ClassAttendanceRow row, int dayCount, IReadOnlySet<int>? disabledDayIndexes = null)
    {
        var onTimeCount = 0;
        for (var dayIndex = 0; dayIndex < dayCount && dayIndex < row.CurrentDays.Count; dayIndex++)
        {
            if (disabledDayIndexes is not null && disabledDayIndexes.Contains(dayIndex))
            {
                continue;
            }

            if (row.IsPresent(dayIndex))
            {
                onTimeCount++;
            }
        }

        return onTimeCount;
    }

    /// <summary>
    /// A split row and column of zero leave no frozen rows or columns.
    /// </summary>
    private static void ClearFreezePanes(IXLWorksheet worksheet)
    {
        worksheet.SheetView.SplitRow = 0;
        worksheet.SheetView.SplitColumn = 0;
    }

    /// <summary>
    /// Thursday and Sunday get two letters so they differ from Tuesday and Saturday. An unparseable
    /// label gives an empty header, and the day must fit the month or construction throws.
    /// </summary>
    private static string GetDayHeaderLabel(string monthLabel, int day)
    {
        if (string.IsNullOrWhiteSpace(monthLabel) ||
            !DateTime.TryParseExact(
                monthLabel.Trim(),
                "MMM yyyy",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None,
                out var monthValue))
        {
            return string.Empty;
        }

        var dayValue = new DateTime(monthValue.Year, monthValue.Month, day);
        return dayValue.DayOfWeek switch
        {
            DayOfWeek.Monday => "M",
            DayOfWeek.Tuesday => "T",
            DayOfWeek.Wednesday => "W",
            DayOfWeek.Thursday => "Th",
            DayOfWeek.Friday => "F",
            DayOfWeek.Saturday => "S",
            DayOfWeek.Sunday => "Su",
            _ => string.Empty
        };
    }

    /// <summary>
    /// Accepts abbreviated or full month names and returns the full name in upper case, e.g. "Jun
    /// 2024" gives "JUNE". Otherwise the first space-separated word is used; the blank check above
    /// guarantees there is one.
    /// </summary>
    private static string GetAttendanceInfoMonthHeader(string selectedMonth)
    {
        if (string.IsNullOrWhiteSpace(selectedMonth))
        {
            return string.Empty;
        }

        if (DateTime.TryParseExact(
                selectedMonth.Trim(),
                ["MMM yyyy", "MMMM yyyy"],
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None,
                out var monthValue))
        {
            return monthValue.ToString("MMMM", System.Globalization.CultureInfo.InvariantCulture).ToUpperInvariant();
        }

        return selectedMonth.Split(' ', StringSplitOptions.RemoveEmptyEntries)[0].ToUpperInvariant();
    }

    /// <summary>
    /// Lower-casing first matters because ToTitleCase leaves all-caps words unchanged; "DELA CRUZ"
    /// only becomes "Dela Cruz" this way.
    /// </summary>
    private static string ToStudentNameTitleCase(string value)
    {
        var normalized = (value ?? string.Empty).Trim();
        return string.IsNullOrWhiteSpace(normalized)
            ? string.Empty
            : System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(normalized.ToLower(System.Globalization.CultureInfo.CurrentCulture));
    }

    /// <summary>
    /// A SelectedMonth missing from Months gives IndexOf -1, clamped to 0, so it shares the first
    /// month's colour, as do positions past 11.
    /// </summary>
    private string GetSelectedMonthAccent()
    {
        var monthIndex = Math.Max(0, Months.IndexOf(SelectedMonth));
        return monthIndex switch
        {
            0 => "#1E6D78",
            1 => "#7A4EAB",
            2 => "#2F9C5D",
            3 => "#D39A12",
            4 => "#E4666A",
            5 => "#2F7DB0",
            6 => "#0F766E",
            7 => "#B45309",
            8 => "#BE185D",
            9 => "#0369A1",
            10 => "#15803D",
            11 => "#6D28D9",
            _ => "#1E6D78"
        };
    }

    /// <summary>
    /// The value goes on the first cell because a merged range shows only its top-left cell's
    /// content.
    /// </summary>
    private static void MergeAndSetValue(IXLWorksheet worksheet, int firstRow, int firstColumn, int lastRow, int lastColumn, string value)
    {
        var range = worksheet.Range(firstRow, firstColumn, lastRow, lastColumn);
        range.Merge();
        range.FirstCell().Value = value;
    }

    /// <summary>
    /// Underscores from sanitizing become spaces again, and names are cut to Excel's 31-character
    /// sheet name limit. Input made only of replaced characters, such as "***", ends up blank after
    /// trimming and falls back to "Form 2".
    /// </summary>
    private static string BuildWorksheetName(string value)
    {
        var safe = SanitizeFileName(value).Replace('_', ' ').Trim();
        if (string.IsNullOrWhiteSpace(safe))
        {
            return "Form 2";
        }

        return safe.Length <= 31 ? safe : safe[..31];
    }

    /// <summary>
    /// Replaces file-name-invalid characters and the characters Excel forbids in sheet names with
    /// underscores, then turns spaces into underscores. A blank value becomes "Attendance".
    /// </summary>
    private static string SanitizeFileName(string value)
    {
        var baseName = string.IsNullOrWhiteSpace(value) ? "Attendance" : value.Trim();
        foreach (var invalidChar in Path.GetInvalidFileNameChars().Concat(['[', ']', ':', '*', '?', '/', '\\']))
        {
            baseName = baseName.Replace(invalidChar, '_');
        }

        return baseName.Replace(' ', '_');
    }

    /// <summary>
    /// Falls back to 30 for a blank label or one not in "MMM yyyy" form, the same format the
    /// day-index and header helpers parse.
    /// </summary>
    private static int GetMonthDayCount(string monthLabel)
    {
        if (string.IsNullOrWhiteSpace(monthLabel))
        {
            return 30;
        }

        if (DateTime.TryParseExact(
                monthLabel.Trim(),
                "MMM yyyy",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None,
                out var monthValue))
        {
            return DateTime.DaysInMonth(monthValue.Year, monthValue.Month);
        }

        return 30;
    }

    /// <summary>
    /// Needs a signed-in user and no load or restore in progress. One target is built per
    /// configured class record entry, keeping its position as the slot; advisory entries get no
    /// context token and the main student list. A null class record view model gives no targets.
    /// The loader passed to Prepare uses the in-memory store for the open context, so unsaved edits
    /// are merged, and loads the store from storage for any other context.
    /// </summary>
    public MobileAttendanceImportResult ImportMobileAttendance(MobileAttendanceExport payload)
    {
        var teacherUsername = LoginSecurityService.CurrentUser?.Username;
        if (string.IsNullOrWhiteSpace(teacherUsername)) throw new InvalidOperationException("Sign in to your Windows teacher account first.");
        if (IsTeacherClassLoading || _isRestoringAttendanceState) throw new InvalidOperationException("Wait for Class Attendance to finish loading, then send again.");
        var targets = (_classRecordViewModel?.ConfiguredClassRecordEntries.Select((entry, index) => {
            var isAdvisory = IsAdvisoryClassRecordEntry(entry); int slot = index; string subject = entry.SubjectName; string grade = entry.GradeLevel; string section = entry.SectionName; string? contextToken = isAdvisory ? null : BuildTeacherClassContextKey(entry, index); IReadOnlyList<Student> students = isAdvisory ? _mainViewModel.Students.ToList() : _classRecordViewModel!.GetClassRecordStudentsForPicker(index); return new MobileAttendanceTarget(slot, subject, grade, section, contextToken, students); }).ToList()) ?? [];
        var plan = MobileAttendanceImportService.Prepare(
            payload,
            teacherUsername,
            _profileViewModel?.SchoolYear ?? string.Empty,
            Months.ToList(),
            targets,
            (string context) => string.Equals(context, _attendanceContextToken, StringComparison.OrdinalIgnoreCase) ? BuildAttendanceStore() : ClassAttendanceStoreService.LoadForImport(context));

        // The store is saved before any reload, so a failure while rebuilding rows does not lose
        // the imported data.
        ClassAttendanceStoreService.SaveImportedAttendance(plan.Store, plan.Target.ContextToken);
        if (string.Equals(plan.Target.ContextToken, _attendanceContextToken, StringComparison.OrdinalIgnoreCase))
        {
            // The flag marks a restore in progress, so a second import is rejected meanwhile;
            // finally clears it even if rebuilding throws.
            _isRestoringAttendanceState = true;
            try { _attendanceStore = plan.Store; RestoreAttendanceStoreMetadata(); RebuildRows(false); }
            finally { _isRestoringAttendanceState = false; }
        }

        return plan.Result;
    }

    /// <summary>
    /// Holds a subject, grade-section text, a start and end time of day, and an index.
    /// </summary>
    private sealed record TeacherProgramClassCandidate(
        string Subject,
        string GradeSection,
        TimeSpan Start,
        TimeSpan End,
        int Index);
}
