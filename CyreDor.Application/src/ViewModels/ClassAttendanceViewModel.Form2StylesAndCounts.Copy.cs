/*
 * Formats the Form 2 attendance worksheet with ClosedXML and computes the daily and monthly
 * attendance figures written into it. Disabled days are derived from SelectedMonth parsed as "MMM
 * yyyy": Sundays, Saturdays that IsSaturdayEnabled rejects, and days IsNoClassDay flags. Those
 * days are shaded red on the sheet and skipped by the average, absent, tardy and on-time counts.
 * The percentage summary combines the average daily attendance with GetRegisteredLearnersSummary.
 * Small helpers turn the month label into a day count, weekday letters, a header month name, an
 * accent colour and sheet or file names, and they fall back to defaults instead of throwing when
 * the label doesn't parse.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using CyreDor.Application.Services;
using CyreDor.Application.Systems.Reporting;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ClosedXML.Excel;
using System.Windows;
using System.Windows.Threading;
using System.Globalization;
using System.Collections.Generic;

namespace CyreDor.Application.ViewModels
{
    public partial class ClassAttendanceViewModel : ObservableObject
    {
        /// <summary>
        /// All row and column arguments are 1-based Excel indices. Later ranges override earlier
        /// ones, so the order of the blocks below decides the final look. A disabled day index d is
        /// painted in column firstDayColumn + d; for example, index 3 with firstDayColumn 3 lands
        /// in column 6.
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
            // Sets the base font, alignment and thin grid over the whole used area first, so every
            // block after it only overrides pieces.
            var fullTable = worksheet.Range(1, 1, lastRow, lastColumn);
            fullTable.Style.Font.FontName = "Inter";
            fullTable.Style.Font.FontSize = 10;
            fullTable.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            fullTable.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            fullTable.Style.Alignment.WrapText = true;
            fullTable.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            fullTable.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
            fullTable.Style.Border.OutsideBorderColor = XLColor.FromHtml("#8FA8B2");
            fullTable.Style.Border.InsideBorderColor = XLColor.FromHtml("#B8C8CE");

            // The header band runs from headerRow through selectAllRow across every column,
            // including the info and summary area.
            var headerRanges = worksheet.Range(headerRow, 1, selectAllRow, lastColumn);
            headerRanges.Style.Fill.BackgroundColor = accentColor;
            headerRanges.Style.Font.FontColor = XLColor.White;
            headerRanges.Style.Font.Bold = true;

            // Column 1 and column 2 of the student rows get a light fill and left alignment.
            // Column 1 is then re-centred on its own, so only column 2 stays left-aligned.
            var nameColumn = worksheet.Range(firstStudentRow, 1, lastRow, 2);
            nameColumn.Style.Fill.BackgroundColor = XLColor.FromHtml("#F4F8FA");
            nameColumn.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            worksheet.Range(firstStudentRow, 1, lastRow, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

            for (var day = 0; day < dayCount; day++)
            {
                // disabledDayIndexes holds zero-based day indexes, so only disabled days get the
                // red header and the pale red body.
                if (!disabledDayIndexes.Contains(day))
                {
                    continue;
                }

                var excelColumn = firstDayColumn + day;
                worksheet.Range(headerRow, excelColumn, selectAllRow, excelColumn).Style.Fill.BackgroundColor = XLColor.FromHtml("#B94A4A");
                worksheet.Range(headerRow, excelColumn, selectAllRow, excelColumn).Style.Font.FontColor = XLColor.White;
                worksheet.Range(firstStudentRow, excelColumn, lastRow, excelColumn).Style.Fill.BackgroundColor = XLColor.FromHtml("#FDECEC");
            }

            // Drawn after the per-day fills so the medium outer frame around the attendance table
            // is not lost.
            var attendanceColumns = worksheet.Range(headerRow, 1, lastRow, attendanceTableEndColumn);
            attendanceColumns.Style.Border.OutsideBorder = XLBorderStyleValues.Medium;
            attendanceColumns.Style.Border.OutsideBorderColor = XLColor.FromHtml("#5F747C");

            // The info box starts one row below headerRow and is AttendanceInfoLabels.Length + 2
            // rows tall; with the 10 labels it covers headerRow + 1 through headerRow + 12.
            var infoColumns = worksheet.Range(headerRow + 1, infoTableStartColumn, headerRow + AttendanceInfoLabels.Length + 2, lastColumn);
            infoColumns.Style.Border.OutsideBorder = XLBorderStyleValues.Medium;
            infoColumns.Style.Border.OutsideBorderColor = XLColor.FromHtml("#5F747C");

            worksheet.Range(headerRow + 1, infoTableStartColumn, selectAllRow, lastColumn).Style.Fill.BackgroundColor = accentColor;
            worksheet.Range(headerRow + 1, infoTableStartColumn, selectAllRow, lastColumn).Style.Font.FontColor = XLColor.White;
            // Left-aligns the label text in the first four info columns, one row per label,
            // starting at firstStudentRow.
            worksheet.Range(firstStudentRow, infoTableStartColumn, firstStudentRow + AttendanceInfoLabels.Length - 1, infoTableStartColumn + 3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            // Offset 4 matches the fifth label, "Average Daily Attendance", when labels start at
            // firstStudentRow, so those three summary cells show two decimals.
            worksheet.Range(firstStudentRow + 4, summaryStartColumn, firstStudentRow + 4, summaryStartColumn + 2).Style.NumberFormat.Format = "0.00";

            // Widths are in Excel character units; each day column is kept narrow because it holds
            // a single mark.
            worksheet.Column(1).Width = 6;
            worksheet.Column(2).Width = 30;
            for (var day = firstDayColumn; day < firstDayColumn + dayCount; day++)
            {
                worksheet.Column(day).Width = 4.2;
            }

            worksheet.Columns(totalMonthStartColumn, totalMonthStartColumn + 2).Width = 9;
            // The narrow column just after the attendance table acts as a spacer before the info
            // table.
            worksheet.Column(attendanceTableEndColumn + 1).Width = 2;
            worksheet.Columns(infoTableStartColumn, infoTableStartColumn + 3).Width = 14;
            worksheet.Columns(summaryStartColumn, summaryStartColumn + 1).Width = 8;
            worksheet.Column(summaryStartColumn + 2).Width = 10;

            worksheet.Row(headerRow).Height = 24;
            worksheet.Row(dayHeaderRow).Height = 22;
            worksheet.Row(selectAllRow).Height = 22;
            for (var row = firstStudentRow; row <= lastRow; row++)
            {
                worksheet.Row(row).Height = 22;
            }

            // Zero splits, so the exported sheet has no frozen rows or columns.
            ClearFreezePanes(worksheet);

            worksheet.PageSetup.PageOrientation = XLPageOrientation.Landscape;
            // Fits the sheet to one page wide with no limit on the page count down.
            worksheet.PageSetup.FitToPages(1, 0);
            worksheet.PageSetup.Margins.Top = 0.25;
            worksheet.PageSetup.Margins.Bottom = 0.25;
            worksheet.PageSetup.Margins.Left = 0.25;
            worksheet.PageSetup.Margins.Right = 0.25;
        }

        /// <summary>
        /// Integer overload, used for head counts; the compiler chooses between this and the double
        /// overload by the tuple element types.
        /// </summary>
        private void WriteForm2SummaryRow(
            IXLWorksheet worksheet,
            int row,
            int summaryStartColumn,
            (int MaleTotal, int FemaleTotal, int WholeClassTotal) summary)
        {
            worksheet.Cell(row, summaryStartColumn).Value = summary.MaleTotal;
            worksheet.Cell(row, summaryStartColumn + 1).Value = summary.FemaleTotal;
            worksheet.Cell(row, summaryStartColumn + 2).Value = summary.WholeClassTotal;
        }

        /// <summary>
        /// Double overload for averages; the cells keep numeric values, so the "0.00" format
        /// applied to the sheet still works on them.
        /// </summary>
        private static void WriteForm2SummaryRow(
            IXLWorksheet worksheet,
            int row,
            int summaryStartColumn,
            (double MaleTotal, double FemaleTotal, double WholeClassTotal) summary)
        {
            worksheet.Cell(row, summaryStartColumn).Value = summary.MaleTotal;
            worksheet.Cell(row, summaryStartColumn + 1).Value = summary.FemaleTotal;
            worksheet.Cell(row, summaryStartColumn + 2).Value = summary.WholeClassTotal;
        }

        /// <summary>
        /// Writes text, not numbers, with the percent sign added; for example, 87.456 becomes
        /// "87.46%". Excel formats and formulas therefore treat these cells as strings.
        /// </summary>
        private static void WriteForm2PercentageSummaryRow(
            IXLWorksheet worksheet,
            int row,
            int summaryStartColumn,
            (double MaleTotal, double FemaleTotal, double WholeClassTotal) summary)
        {
            worksheet.Cell(row, summaryStartColumn).Value = $"{summary.MaleTotal:0.00}%";
            worksheet.Cell(row, summaryStartColumn + 1).Value = $"{summary.FemaleTotal:0.00}%";
            worksheet.Cell(row, summaryStartColumn + 2).Value = $"{summary.WholeClassTotal:0.00}%";
        }

        /// <summary>
        /// Returns zero-based indexes (day 1 gives index 0). If SelectedMonth is blank or doesn't
        /// parse, the set is empty and no day is disabled.
        /// </summary>
        private HashSet<int> GetDisabledDayIndexes(int dayCount)
        {
            var disabledDayIndexes = new HashSet<int>();

            if (string.IsNullOrWhiteSpace(SelectedMonth)
                || !DateTime.TryParseExact(
                    SelectedMonth.Trim(),
                    "MMM yyyy",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out var month))
            {
                return disabledDayIndexes;
            }

            // dayCount must not exceed the real length of the month, or the DateTime constructor
            // throws ArgumentOutOfRangeException.
            for (var day = 1; day <= dayCount; day++)
            {
                var dayOfWeek = new DateTime(month.Year, month.Month, day).DayOfWeek;
                if (dayOfWeek == DayOfWeek.Sunday
                    || (dayOfWeek == DayOfWeek.Saturday && !IsSaturdayEnabled(day))
                    || IsNoClassDay(day))
                {
                    disabledDayIndexes.Add(day - 1);
                }
            }

            return disabledDayIndexes;
        }

        /// <summary>
        /// Rows with IsFemale false count as male. The whole-class figure is the sum of the two
        /// already-rounded averages, rounded again. Each call below rebuilds the disabled-day set.
        /// </summary>
        private (double MaleAveragePresent, double FemaleAveragePresent, double WholeClassAveragePresent) GetAverageDailyAttendanceSummary(int dayCount)
        {
            var maleAveragePresent = CalculateAverageDailyAttendance(AttendanceRows.Where(row => !row.IsFemale), dayCount);
            var femaleAveragePresent = CalculateAverageDailyAttendance(AttendanceRows.Where(row => row.IsFemale), dayCount);
            var wholeClassAveragePresent = Math.Round(maleAveragePresent + femaleAveragePresent, 2);

            return (maleAveragePresent, femaleAveragePresent, wholeClassAveragePresent);
        }

        /// <summary>
        /// Each average is divided by its registered total; for example, an average of 18.5 against
        /// 20 registered gives 92.5. A zero total yields 0 through CalculatePercentage.
        /// </summary>
        private (double MalePercentage, double FemalePercentage, double CombinedClassPercentage) GetAttendancePercentageSummary(int dayCount)
        {
            var averageDaily = GetAverageDailyAttendanceSummary(dayCount);
            var registered = GetRegisteredLearnersSummary(SelectedMonth);

            return (
                CalculatePercentage(averageDaily.MaleAveragePresent, registered.Males),
                CalculatePercentage(averageDaily.FemaleAveragePresent, registered.Females),
                CalculatePercentage(averageDaily.WholeClassAveragePresent, registered.Total));
        }

        /// <summary>
        /// Counts attending marks over all rows on enabled days and divides by the number of
        /// enabled days, giving the average head count present per day. For example, 50 marks over
        /// 20 active days gives 2.5. Days past a row's CurrentDays are not counted, but they still
        /// sit in the denominator.
        /// </summary>
        private double CalculateAverageDailyAttendance(IEnumerable<ClassAttendanceRow> rows, int dayCount)
        {
            var disabledDayIndexes = GetDisabledDayIndexes(dayCount);
            // Math.Max keeps the count from going negative. When every day is disabled, the early
            // return avoids dividing by zero.
            var activeDayCount = Math.Max(0, dayCount - disabledDayIndexes.Count);
            if (activeDayCount == 0)
            {
                return 0;
            }

            var presentCount = 0;
            foreach (var row in rows)
            {
                for (var day = 0; day < dayCount && day < row.CurrentDays.Count; day++)
                {
                    if (disabledDayIndexes.Contains(day))
                    {
                        continue;
                    }

                    if (row.IsAttending(day))
                    {
                        presentCount++;
                    }
                }
            }

            return Math.Round((double)presentCount / activeDayCount, 2);
        }

        private static double CalculatePercentage(double numerator, int denominator)
        {
            // A zero or negative denominator returns 0 instead of dividing. Otherwise the result
            // is a percentage rounded to two decimals.
            return denominator <= 0
                ? 0
                : Math.Round(numerator / denominator * 100, 2);
        }

        private static int CountAttendanceForDay(IEnumerable<ClassAttendanceRow> rows, int dayIndex)
        {
            // An index outside a row's CurrentDays counts as not attending instead of throwing.
            return rows.Count(row => dayIndex >= 0 && dayIndex < row.CurrentDays.Count && row.IsAttending(dayIndex));
        }

        private static string GetAttendanceDayMark(ClassAttendanceRow row, int dayIndex)
        {
            return row.GetAttendanceDayMark(dayIndex);
        }

        /// <summary>
        /// Unlike the tardy and on-time counts, this loop runs the full dayCount, so enabled days
        /// past CurrentDays count as absent. The disabled set is required here.
        /// </summary>
        private static int CountMonthlyAbsent(ClassAttendanceRow row, int dayCount, IReadOnlySet<int> disabledDayIndexes)
        {
            var total = 0;
            for (var day = 0; day < dayCount; day++)
            {
                if (disabledDayIndexes.Contains(day))
                {
                    continue;
                }

                if (day >= row.CurrentDays.Count || row.IsAbsent(day))
                {
                    total++;
                }
            }

            return total;
        }

        /// <summary>
        /// A null disabled set means no day is skipped. The loop stops at the end of CurrentDays,
        /// so missing days are never tardy.
        /// </summary>
        private static int CountMonthlyTardy(ClassAttendanceRow row, int dayCount, IReadOnlySet<int>? disabledDayIndexes = null)
        {
            var total = 0;
            for (var day = 0; day < dayCount && day < row.CurrentDays.Count; day++)
            {
                if (disabledDayIndexes is not null && disabledDayIndexes.Contains(day))
                {
                    continue;
                }

                if (row.IsTardy(day))
                {
                    total++;
                }
            }

            return total;
        }

        /// <summary>
        /// Counts days where IsPresent holds, with the same skipping and bounds as the tardy count.
        /// </summary>
        private static int CountMonthlyOnTime(ClassAttendanceRow row, int dayCount, IReadOnlySet<int>? disabledDayIndexes = null)
        {
            var total = 0;
            for (var day = 0; day < dayCount && day < row.CurrentDays.Count; day++)
            {
                if (disabledDayIndexes is not null && disabledDayIndexes.Contains(day))
                {
                    continue;
                }

                if (row.IsPresent(day))
                {
                    total++;
                }
            }

            return total;
        }

        private static void ClearFreezePanes(IXLWorksheet worksheet)
        {
            worksheet.SheetView.SplitRow = 0;
            worksheet.SheetView.SplitColumn = 0;
        }

        private static string GetDayHeaderLabel(string monthLabel, int day)
        {
            // Only the short "MMM yyyy" form parses here; any other label gives an empty header.
            // day must be a valid day of the parsed month.
            if (string.IsNullOrWhiteSpace(monthLabel) || !DateTime.TryParseExact(monthLabel.Trim(), "MMM yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var month))
            {
                return string.Empty;
            }

            var dayDate = new DateTime(month.Year, month.Month, day);
            // Thursday and Sunday use two letters so they differ from Tuesday's "T" and Saturday's
            // "S".
            return dayDate.DayOfWeek switch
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
        /// The length of this array sets the info box height and the label alignment range in
        /// ApplyForm2WorksheetStyles, and the fifth entry lines up with the two-decimal summary
        /// row.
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

        private static string GetAttendanceInfoMonthHeader(string selectedMonth)
        {
            if (string.IsNullOrWhiteSpace(selectedMonth))
            {
                return string.Empty;
            }

            // Accepts both the abbreviated and the full month name and returns the full name in
            // upper case.
            if (DateTime.TryParseExact(
                    selectedMonth.Trim(),
                    ["MMM yyyy", "MMMM yyyy"],
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out var monthDate))
            {
                return monthDate.ToString("MMMM", CultureInfo.InvariantCulture).ToUpperInvariant();
            }

            // Blank input has already returned, so Split yields at least one word; that first word
            // is upper-cased as the fallback.
            return selectedMonth.Split(' ', StringSplitOptions.RemoveEmptyEntries)[0].ToUpperInvariant();
        }

        private static string ToStudentNameTitleCase(string value)
        {
            var normalized = (value ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return string.Empty;
            }

            var textInfo = CultureInfo.CurrentCulture.TextInfo;
            // Lower-cases first because TextInfo.ToTitleCase leaves words that are entirely upper
            // case unchanged.
            return textInfo.ToTitleCase(normalized.ToLower(CultureInfo.CurrentCulture));
        }

        private string GetSelectedMonthAccent()
        {
            // The position of SelectedMonth in Months picks the colour. A month that isn't found
            // gives -1, which Math.Max turns into 0, the first colour; positions past 11 use the
            // default.
            return Math.Max(0, Months.IndexOf(SelectedMonth)) switch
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

        private static void MergeAndSetValue(IXLWorksheet worksheet, int firstRow, int firstColumn, int lastRow, int lastColumn, string value)
        {
            var range = worksheet.Range(firstRow, firstColumn, lastRow, lastColumn);
            // After merging, the value goes into the top-left cell, which is the one Excel
            // displays for the merged area.
            range.Merge();
            range.FirstCell().Value = value;
        }

        private static string BuildWorksheetName(string value)
        {
            // Excel sheet names can't contain []:*?/\ and are capped at 31 characters. The
            // underscores SanitizeFileName adds are turned back into spaces. Input made only of
            // invalid characters ends up empty and falls back to "Form 2".
            var sheetName = SanitizeFileName(value).Replace('_', ' ').Trim();
            if (string.IsNullOrWhiteSpace(sheetName))
            {
                return "Form 2";
            }

            return sheetName.Length <= 31 ? sheetName : sheetName[..31];
        }

        private static string SanitizeFileName(string value)
        {
            // Blank input becomes "Attendance". Characters invalid in file names, plus the
            // sheet-name characters, are replaced with '_', and so are spaces.
            var safe = string.IsNullOrWhiteSpace(value) ? "Attendance" : value.Trim();
            foreach (var invalid in Path.GetInvalidFileNameChars().Concat(['[', ']', ':', '*', '?', '/', '\\']))
            {
                safe = safe.Replace(invalid, '_');
            }

            return safe.Replace(' ', '_');
        }

        private static int GetMonthDayCount(string monthLabel)
        {
            // Blank or unparseable labels give 30 days. Unlike GetAttendanceInfoMonthHeader, only
            // the "MMM yyyy" form is recognised.
            if (string.IsNullOrWhiteSpace(monthLabel))
            {
                return 30;
            }

            if (DateTime.TryParseExact(monthLabel.Trim(), "MMM yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var monthDate))
            {
                return DateTime.DaysInMonth(monthDate.Year, monthDate.Month);
            }

            return 30;
        }

        /// <summary>
        /// Positional record, so two candidates are equal only when subject, grade-section, start,
        /// end and index all match.
        /// </summary>
        private sealed record TeacherProgramClassCandidate(
            string Subject,
            string GradeSection,
            TimeSpan Start,
            TimeSpan End,
            int Index);
    }
}
