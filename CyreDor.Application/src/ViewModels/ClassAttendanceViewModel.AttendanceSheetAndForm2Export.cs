/*
 * Fills two Excel attendance templates (a roster-only Attendance Sheet and a monthly Form 2 / SF2
 * grid) through ClosedXML and saves them where the user picks, and also deep-copies a student
 * store into a month snapshot. Each export checks for an empty roster, asks for a save path,
 * confirms the template exists, opens it through the shared template-stream helper, fills one
 * worksheet, saves and reports the outcome. The Attendance Sheet finds its roster blocks by
 * searching for "MALE" and "FEMALE" label cells and inserts rows when a block is too short. Form 2
 * uses fixed row constants and refuses a roster larger than the template. Both split the roster
 * into male and female rows by IsFemale.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Application.Services;
using CyreDor.Core.Models;
using Microsoft.Win32;

namespace CyreDor.Application.ViewModels
{
    public partial class ClassAttendanceViewModel : ObservableObject
    {
        /// <summary>
        /// Builds a snapshot that shares no dictionaries or lists with the store. A null map
        /// becomes an empty map and a null list becomes an empty list. Status strings pass through
        /// NormalizeAttendanceStatus, and counts are clamped at zero, so an AbsentByMonth value of
        /// -3 is stored as 0. Every new map ignores key case, so keys that differ only by case in
        /// the store would make ToDictionary throw on the duplicate.
        /// </summary>
        private static ClassAttendanceMonthSnapshot CreateMonthSnapshot(ClassAttendanceStudentStore store)
        {
            return new ClassAttendanceMonthSnapshot(
                (store.AttendanceByMonth ?? new Dictionary<string, List<bool>>(StringComparer.OrdinalIgnoreCase))
                    .ToDictionary(kvp => kvp.Key, kvp => kvp.Value?.ToList() ?? new List<bool>(), StringComparer.OrdinalIgnoreCase),
                (store.AttendanceStatusByMonth ?? new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase))
                    .ToDictionary(kvp => kvp.Key,
                        kvp => kvp.Value?.Select(ClassAttendanceRow.NormalizeAttendanceStatus).ToList()
                            ?? new List<string>(),
                        StringComparer.OrdinalIgnoreCase),
                (store.AbsentByMonth ?? new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase))
                    .ToDictionary(kvp => kvp.Key, kvp => Math.Max(0, kvp.Value), StringComparer.OrdinalIgnoreCase),
                (store.TardyByMonth ?? new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase))
                    .ToDictionary(kvp => kvp.Key, kvp => Math.Max(0, kvp.Value), StringComparer.OrdinalIgnoreCase),
                (store.TimeLogsByDate ?? new Dictionary<string, ClassAttendanceTimeLogStore>(StringComparer.OrdinalIgnoreCase))
                    .ToDictionary(kvp => kvp.Key, kvp => CopyTimeLog(kvp.Value), StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A null source, or any null field, yields empty strings, so the snapshot never holds a
        /// null time log or null time text.
        /// </summary>
        private static ClassAttendanceTimeLogStore CopyTimeLog(ClassAttendanceTimeLogStore source)
        {
            return new ClassAttendanceTimeLogStore
            {
                MorningTimeIn = source?.MorningTimeIn ?? string.Empty,
                MorningTimeOut = source?.MorningTimeOut ?? string.Empty,
                AfternoonTimeIn = source?.AfternoonTimeIn ?? string.Empty,
                AfternoonTimeOut = source?.AfternoonTimeOut ?? string.Empty
            };
        }

        /// <summary>
        /// The Attendance Sheet export: validates the roster, asks for a target file, fills the
        /// template's "Attendance" sheet, removes every other sheet and saves.
        /// </summary>
        private void ExportAttendanceSheet()
        {
            // With no rows there is nothing to place under the MALE/FEMALE labels, so the user is
            // stopped before any dialog opens.
            if (AttendanceRows.Count == 0)
            {
                AppMessageBox.Show(
                    "Please upload student names before exporting the Attendance Sheet.",
                    "Nothing To Export",
                    MessageBoxImage.Warning);
                return;
            }

            // The suggested file name joins grade level and section, so grade "7" and section
            // "Rizal" suggest "Attendance_Sheet_7 Rizal.xlsx" after sanitizing.
            string gradeSection = CollapseWhitespace(GetGradeLevelForTemplate() + " " + GetSectionNameForTemplate());
            var saveFileDialog = new SaveFileDialog
            {
                Title = "Export Attendance Sheet",
                Filter = "Excel Workbook (*.xlsx)|*.xlsx",
                FileName = "Attendance_Sheet_" + SanitizeFileName(gradeSection) + ".xlsx",
                AddExtension = true,
                DefaultExt = ".xlsx"
            };

            // ShowDialog returns a nullable bool, and both cancel (false) and null abort the
            // export without touching any file.
            if (saveFileDialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                // The template lookup sits inside the try, so a failure while resolving the path
                // is reported as an export failure instead of escaping.
                string templatePath = GetAttendanceSheetTemplatePath();
                if (!File.Exists(templatePath))
                {
                    AppMessageBox.Show(
                        "The Attendance Sheet template was not found. Please reinstall CyreDor or restore Templates\\Attendance_Sheet_Template.xlsx beside the app.",
                        "Template Missing",
                        MessageBoxImage.Warning);
                    return;
                }

                using var templateStream = OpenForm2TemplateWorkbookStream(templatePath);
                using var workbook = new ClosedXML.Excel.XLWorkbook(templateStream);
                // A template without an "Attendance" sheet (matched ignoring case) throws here,
                // and the general catch below shows the exception text to the user.
                var attendanceSheet = workbook.Worksheets.FirstOrDefault(sheet =>
                    string.Equals(sheet.Name, "Attendance", StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidOperationException(
                        "The Attendance worksheet is missing from the Attendance Sheet template.");
                // The sheets to delete are copied to a list first, because deleting while
                // enumerating workbook.Worksheets would change the collection under the loop.
                foreach (ClosedXML.Excel.IXLWorksheet sheetToDelete in
                         workbook.Worksheets
                             .Where(sheet => !ReferenceEquals(sheet, attendanceSheet))
                             .ToList())
                {
                    sheetToDelete.Delete();
                }

                WriteAttendanceSheetTemplateWorksheet(attendanceSheet);
                // With the other sheets gone, making Attendance both active and selected lets the
                // saved workbook open on it.
                attendanceSheet.SetTabActive();
                attendanceSheet.SetTabSelected();
                workbook.SaveAs(saveFileDialog.FileName);
                AppMessageBox.Show(
                    "Attendance Sheet exported successfully to Excel.",
                    "Export Successful",
                    MessageBoxImage.Information,
                    saveFileDialog.FileName);
            }
            catch (IOException)
            {
                // This catch must stay ahead of the general Exception catch. An IOException here
                // is usually SaveAs failing because the target file is open in Excel.
                AppMessageBox.Show(
                    "The Excel file is currently open or locked by another app. Please close the workbook, then try exporting again.",
                    "Excel File In Use",
                    MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                AppMessageBox.Show(
                    "Unable to export the Attendance Sheet: " + ex.Message,
                    "Export Failed",
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Writes names into the MALE and FEMALE blocks in order: it grows the blocks first, then
        /// locates them again, because inserted rows move every label below them.
        /// </summary>
        private void WriteAttendanceSheetTemplateWorksheet(ClosedXML.Excel.IXLWorksheet worksheet)
        {
            var maleRows = AttendanceRows.Where(row => !row.IsFemale).ToList();
            var femaleRows = AttendanceRows.Where(row => row.IsFemale).ToList();

            EnsureAttendanceSheetRosterCapacity(worksheet, maleRows.Count, femaleRows.Count);

            int maleLabelRow = FindAttendanceSheetLabelRow(worksheet, "MALE");
            int femaleLabelRow = FindAttendanceSheetLabelRow(worksheet, "FEMALE");
            // If either label is missing, or FEMALE is not below MALE, the sheet is left as the
            // template had it and no header is written.
            if (maleLabelRow <= 0 || femaleLabelRow <= maleLabelRow)
            {
                return;
            }

            int signatureLabelRow = FindAttendanceSheetContainingLabelRow(
                worksheet,
                "TEACHER'S SIGNATURE");
            // The female block ends just above the "TEACHER'S SIGNATURE" row, or at the last used
            // row when there is no signature below FEMALE. For example, MALE at 5, FEMALE at 30
            // and signature at 60 give male rows 6–29 and female rows 31–59.
            int femaleLastRow = signatureLabelRow > femaleLabelRow
                ? signatureLabelRow - 1
                : worksheet.LastRowUsed(ClosedXML.Excel.XLCellsUsedOptions.All)?.RowNumber() ?? femaleLabelRow;

            int maleFirstRow = maleLabelRow + 1;
            int maleLastRow = femaleLabelRow - 1;
            int femaleFirstRow = femaleLabelRow + 1;

            // Clearing both blocks first keeps placeholder or leftover names from showing below
            // the real roster.
            ClearAttendanceSheetRosterRows(worksheet, maleFirstRow, maleLastRow);
            ClearAttendanceSheetRosterRows(worksheet, femaleFirstRow, femaleLastRow);
            WriteAttendanceSheetRosterRows(worksheet, maleRows, maleFirstRow, maleLastRow);
            WriteAttendanceSheetRosterRows(worksheet, femaleRows, femaleFirstRow, femaleLastRow);
            WriteAttendanceSheetHeader(worksheet);
            ApplyAttendanceSheetExportSettings(worksheet);
        }

        /// <summary>
        /// Makes each block tall enough for its learners, using the same label search and
        /// boundaries as the writer. Example: MALE at 5 and FEMALE at 30 give room for 24 males, so
        /// 27 males insert 3 rows above row 30. FEMALE then moves to row 33, which is why its row
        /// is looked up again before the female capacity is measured.
        /// </summary>
        private static void EnsureAttendanceSheetRosterCapacity(
            ClosedXML.Excel.IXLWorksheet worksheet,
            int maleCount,
            int femaleCount)
        {
            int maleLabelRow = FindAttendanceSheetLabelRow(worksheet, "MALE");
            int femaleLabelRow = FindAttendanceSheetLabelRow(worksheet, "FEMALE");
            if (maleLabelRow <= 0 || femaleLabelRow <= maleLabelRow)
            {
                return;
            }

            int maleCapacity = femaleLabelRow - maleLabelRow - 1;
            if (maleCount > maleCapacity)
            {
                InsertAttendanceSheetRosterRows(
                    worksheet,
                    femaleLabelRow,
                    maleLabelRow + 1,
                    maleCount - maleCapacity);
            }

            femaleLabelRow = FindAttendanceSheetLabelRow(worksheet, "FEMALE");
            int signatureLabelRow = FindAttendanceSheetContainingLabelRow(
                worksheet,
                "TEACHER'S SIGNATURE");
            // The boundary is the first row past the female block: the signature row, or one past
            // the last used row. The search returns 0 when there is no signature, which fails the
            // comparison and picks the fallback.
            int femaleEndBoundary = signatureLabelRow > femaleLabelRow
                ? signatureLabelRow
                : (worksheet.LastRowUsed(ClosedXML.Excel.XLCellsUsedOptions.All)?.RowNumber() ?? femaleLabelRow) + 1;
            int femaleCapacity = femaleEndBoundary - femaleLabelRow - 1;
            if (femaleCount > femaleCapacity)
            {
                InsertAttendanceSheetRosterRows(
                    worksheet,
                    femaleEndBoundary,
                    femaleLabelRow + 1,
                    femaleCount - femaleCapacity);
            }
        }

        /// <summary>
        /// Inserts rowCount blank rows starting at insertAtRow. Each new row first takes
        /// styleSourceRow's formatting, then has its copied contents cleared, so the rows look like
        /// roster rows but hold no names.
        /// </summary>
        private static void InsertAttendanceSheetRosterRows(
            ClosedXML.Excel.IXLWorksheet worksheet,
            int insertAtRow,
            int styleSourceRow,
            int rowCount)
        {
            if (rowCount <= 0)
            {
                return;
            }

            // At least columns A–D (number and three name parts) are styled, even on a sheet whose
            // used range is narrower.
            int maxColumn = Math.Max(4, worksheet.LastColumnUsed(ClosedXML.Excel.XLCellsUsedOptions.All)?.ColumnNumber() ?? 4);
            worksheet.Row(insertAtRow).InsertRowsAbove(rowCount);
            for (int offset = 0; offset < rowCount; offset++)
            {
                int targetRow = insertAtRow + offset;
                worksheet.Range(styleSourceRow, 1, styleSourceRow, maxColumn)
                    .CopyTo(worksheet.Cell(targetRow, 1));
                worksheet.Range(targetRow, 1, targetRow, maxColumn)
                    .Clear(ClosedXML.Excel.XLClearOptions.Contents);
            }
        }

        /// <summary>
        /// Clears only the values in columns A–D so borders and fonts from the template stay. An
        /// empty block (for example FEMALE directly above the signature row, making lastRow &lt;
        /// firstRow) or a row of 0 is skipped.
        /// </summary>
        private static void ClearAttendanceSheetRosterRows(
            ClosedXML.Excel.IXLWorksheet worksheet,
            int firstRow,
            int lastRow)
        {
            if (firstRow <= 0 || lastRow < firstRow)
            {
                return;
            }

            worksheet.Range(firstRow, 1, lastRow, 4)
                .Clear(ClosedXML.Excel.XLClearOptions.Contents);
        }

        /// <summary>
        /// Writes a 1-based number and the surname, first and middle name into columns A–D.
        /// Learners past lastRow are dropped, so capacity must be ensured beforehand.
        /// </summary>
        private static void WriteAttendanceSheetRosterRows(
            ClosedXML.Excel.IXLWorksheet worksheet,
            IReadOnlyList<ClassAttendanceRow> rows,
            int firstRow,
            int lastRow)
        {
            for (int index = 0; index < rows.Count && firstRow + index <= lastRow; index++)
            {
                int targetRow = firstRow + index;
                (string SurName, string FirstName, string MiddleName) =
                    SplitLearnerNameForForm2(rows[index].StudentName);

                worksheet.Cell(targetRow, 1).Value = index + 1;
                worksheet.Cell(targetRow, 2).Value = SurName;
                worksheet.Cell(targetRow, 3).Value = FirstName;
                worksheet.Cell(targetRow, 4).Value = MiddleName;
            }
        }

        /// <summary>
        /// Fills header cells according to the sheet's name. The export above passes the Attendance
        /// sheet, so the A1/A2 branch is the one it uses.
        /// </summary>
        private void WriteAttendanceSheetHeader(ClosedXML.Excel.IXLWorksheet worksheet)
        {
            string gradeLevel = GetGradeLevelForTemplate();
            string sectionName = GetSectionNameForTemplate();
            string gradeSection = CollapseWhitespace("GRADE " + gradeLevel + " - " + sectionName).ToUpperInvariant();
            // With grade "7" and section "Rizal" this gives "7-RIZAL", while gradeSection gives
            // "GRADE 7 - RIZAL".
            string gradeSectionWithDash = CollapseWhitespace(gradeLevel + "-" + sectionName).ToUpperInvariant();
            string advisorName = BuildProfileFullName().ToUpperInvariant();
            string schoolYear = (_profileViewModel?.SchoolYear ?? string.Empty).Trim();

            if (string.Equals(worksheet.Name, "Required Documents", StringComparison.OrdinalIgnoreCase))
            {
                worksheet.Cell("D1").Value = gradeSectionWithDash;
                // The "SY: " prefix is written only when a school year is set, so an empty year
                // leaves D2 blank instead of showing a bare prefix.
                worksheet.Cell("D2").Value = string.IsNullOrWhiteSpace(schoolYear)
                    ? string.Empty
                    : "SY: " + schoolYear;
                return;
            }

            if (string.Equals(worksheet.Name, "Attendance", StringComparison.OrdinalIgnoreCase))
            {
                worksheet.Cell("A1").Value = CollapseWhitespace("GRADE " + gradeLevel + " " + sectionName)
                    .ToUpperInvariant();
                // An advisor with no profile name still gets the "ADVISER:" caption.
                worksheet.Cell("A2").Value = string.IsNullOrWhiteSpace(advisorName)
                    ? "ADVISER:"
                    : "ADVISER: " + advisorName;
                return;
            }

            // Sheets with any other name get only the grade-and-section line in A2.
            worksheet.Cell("A2").Value = gradeSection;
        }

        /// <summary>
        /// Returns the row of the first used cell whose whitespace-collapsed text equals the label,
        /// ignoring case, or 0 when there is none. An exact match keeps "MALE" from matching
        /// "FEMALE".
        /// </summary>
        private static int FindAttendanceSheetLabelRow(ClosedXML.Excel.IXLWorksheet worksheet, string label)
        {
            return worksheet.CellsUsed(ClosedXML.Excel.XLCellsUsedOptions.Contents).FirstOrDefault(cell =>
                string.Equals(CollapseWhitespace(cell.GetString()), label, StringComparison.OrdinalIgnoreCase))
                ?.Address.RowNumber ?? 0;
        }

        /// <summary>
        /// Substring match on the raw cell text, ignoring case, so a cell such as "Teacher's
        /// Signature over printed name" also counts. Returns 0 when nothing matches.
        /// </summary>
        private static int FindAttendanceSheetContainingLabelRow(ClosedXML.Excel.IXLWorksheet worksheet, string label)
        {
            return worksheet.CellsUsed(ClosedXML.Excel.XLCellsUsedOptions.Contents).FirstOrDefault(cell =>
                cell.GetString().Contains(label, StringComparison.OrdinalIgnoreCase))
                ?.Address.RowNumber ?? 0;
        }

        /// <summary>
        /// FitToPages(1, 0) scales the printout to one page wide with no limit on height. Margins
        /// are a quarter inch on every side, and removing freeze panes plus scrolling to A1 makes
        /// the file open at the top.
        /// </summary>
        private static void ApplyAttendanceSheetExportSettings(ClosedXML.Excel.IXLWorksheet worksheet)
        {
            worksheet.PageSetup.FitToPages(1, 0);
            worksheet.PageSetup.Margins.Top = 0.25;
            worksheet.PageSetup.Margins.Bottom = 0.25;
            worksheet.PageSetup.Margins.Left = 0.25;
            worksheet.PageSetup.Margins.Right = 0.25;
            ClearFreezePanes(worksheet);
            worksheet.SheetView.TopLeftCellAddress = worksheet.Cell("A1").Address;
        }

        /// <summary>
        /// The Form 2 (SF2) export for SelectedMonth: same dialog, template and error flow as the
        /// Attendance Sheet, but it keeps and renames the template sheet instead of deleting
        /// others.
        /// </summary>
        private void ExportForm2()
        {
            if (AttendanceRows.Count == 0)
            {
                AppMessageBox.Show(
                    "Please upload student names before exporting Form 2.",
                    "Nothing To Export",
                    MessageBoxImage.Warning);
                return;
            }

            var saveFileDialog = new SaveFileDialog
            {
                Title = "Export Form 2",
                Filter = "Excel Workbook (*.xlsx)|*.xlsx",
                FileName = "Form_2_" + SanitizeFileName(SelectedMonth) + ".xlsx",
                AddExtension = true,
                DefaultExt = ".xlsx"
            };

            if (saveFileDialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                string templatePath = GetForm2TemplatePath();
                if (!File.Exists(templatePath))
                {
                    AppMessageBox.Show(
                        "The SF2 attendance template was not found. Please reinstall CyreDor or restore Templates\\SF2_Attendance_Template.xlsx beside the app.",
                        "Template Missing",
                        MessageBoxImage.Warning);
                    return;
                }

                using var templateStream = OpenForm2TemplateWorkbookStream(templatePath);
                using var workbook = new ClosedXML.Excel.XLWorkbook(templateStream);
                var worksheet = GetForm2TemplateWorksheet(workbook);
                // The sheet is renamed after the month, with BuildWorksheetName shaping "SF2 "
                // plus the month text.
                worksheet.Name = BuildWorksheetName("SF2 " + SelectedMonth);

                WriteForm2TemplateWorksheet(worksheet);
                workbook.SaveAs(saveFileDialog.FileName);
                AppMessageBox.Show(
                    "Form 2 attendance exported successfully to Excel.",
                    "Export Successful",
                    MessageBoxImage.Information,
                    saveFileDialog.FileName);
            }
            catch (IOException)
            {
                AppMessageBox.Show(
                    "The Excel file is currently open or locked by another app. Please close the workbook, then try exporting again.",
                    "Excel File In Use",
                    MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                // A roster that exceeds the template's capacity arrives here as the
                // InvalidOperationException thrown by the writer, so its capacity message is shown
                // after "Unable to export Form 2: ".
                AppMessageBox.Show(
                    "Unable to export Form 2: " + ex.Message,
                    "Export Failed",
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Form 2 rows are fixed by constants, so this method throws instead of inserting rows when
        /// the roster is too large. Both capacities are inclusive ranges: a block from row 14 to
        /// row 63 holds 50 learners.
        /// </summary>
        private void WriteForm2TemplateWorksheet(ClosedXML.Excel.IXLWorksheet worksheet)
        {
            var maleRows = AttendanceRows.Where(row => !row.IsFemale).ToList();
            var femaleRows = AttendanceRows.Where(row => row.IsFemale).ToList();

            int maleLearnerCapacity = Form2MaleLastRow - Form2MaleFirstRow + 1;
            int femaleLearnerCapacity = Form2FemaleLastRow - Form2FemaleFirstRow + 1;
            if (maleRows.Count > maleLearnerCapacity || femaleRows.Count > femaleLearnerCapacity)
            {
                throw new InvalidOperationException(
                    $"The SF2 template supports up to {maleLearnerCapacity} male and {femaleLearnerCapacity} female learners. " +
                    $"Current list: {maleRows.Count} male, {femaleRows.Count} female.");
            }

            int dayCount = GetSelectedMonthDayCount();
            HashSet<int> disabledDayIndexes = GetDisabledDayIndexes(dayCount);
            // School days are the days in the month minus the disabled days, so a 30-day month
            // with 8 disabled days reports 22. Math.Max keeps the value at 0 or above.
            int reportedSchoolDays = Math.Max(0, dayCount - disabledDayIndexes.Count);

            // Order matters: clearing comes before writing so stale names disappear, and hiding
            // runs after writing so it can use the final learner counts.
            WriteForm2TemplateHeader(worksheet);
            ClearForm2TemplateLearnerRows(worksheet, Form2MaleFirstRow, Form2MaleLastRow);
            ClearForm2TemplateLearnerRows(worksheet, Form2FemaleFirstRow, Form2FemaleLastRow);
            WriteForm2TemplateLearnerRows(worksheet, maleRows, Form2MaleFirstRow, Form2MaleLastRow, dayCount, disabledDayIndexes);
            WriteForm2TemplateLearnerRows(worksheet, femaleRows, Form2FemaleFirstRow, Form2FemaleLastRow, dayCount, disabledDayIndexes);
            HideUnusedForm2TemplateLearnerRows(worksheet, Form2MaleFirstRow, Form2MaleLastRow, maleRows.Count);
            HideUnusedForm2TemplateLearnerRows(worksheet, Form2FemaleFirstRow, Form2FemaleLastRow, femaleRows.Count);
            WriteForm2TemplateSummary(worksheet, dayCount, reportedSchoolDays);
            ApplyForm2TemplateExportSettings(worksheet);
        }

        /// <summary>
        /// Fills the fixed SF2 header cells (school ID, school year, month, year, school name,
        /// grade, section) from the profile and the selected month.
        /// </summary>
        private void WriteForm2TemplateHeader(ClosedXML.Excel.IXLWorksheet worksheet)
        {
            (string monthName, int year) = GetSelectedMonthParts();

            worksheet.Cell("E6").Value = _profileViewModel?.SchoolId?.Trim() ?? string.Empty;
            worksheet.Cell("M6").Value = GetSchoolYearLabel(year);
            worksheet.Cell("Z6").Value = monthName;
            worksheet.Cell("AK6").Value = year;
            worksheet.Cell("E8").Value = (_profileViewModel?.SchoolName ?? string.Empty)
                .Trim()
                .ToUpperInvariant();
            worksheet.Cell("Z8").Value = GetGradeLevelForTemplate();
            worksheet.Cell("AE8").Value = GetSectionNameForTemplate().ToUpperInvariant();

            string advisorName = BuildProfileFullName();
            // The adviser and principal cells are written only when a name exists, so the
            // template's own content stays in place otherwise.
            if (!string.IsNullOrWhiteSpace(advisorName))
            {
                worksheet.Cell(Form2AdviserNameCell).Value = advisorName.ToUpperInvariant();
            }

            string principalName = (_profileViewModel?.SchoolPrincipalName ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(principalName))
            {
                worksheet.Cell("AK164").Value = principalName.ToUpperInvariant();
            }
        }

        /// <summary>
        /// Clears names (B–E) and every day and total column (F through the present-total column)
        /// while keeping formatting. Clearing also removes the template's comma in column C, so it
        /// is written back on every row, leaving empty rows with the separator.
        /// </summary>
        private static void ClearForm2TemplateLearnerRows(ClosedXML.Excel.IXLWorksheet worksheet, int firstRow, int lastRow)
        {
            worksheet.Range(firstRow, 2, lastRow, 5)
                .Clear(ClosedXML.Excel.XLClearOptions.Contents);
            worksheet.Range(firstRow, 6, lastRow, Form2PresentTotalColumn)
                .Clear(ClosedXML.Excel.XLClearOptions.Contents);

            for (int row = firstRow; row <= lastRow; row++)
            {
                worksheet.Cell(row, 3).Value = ",";
            }
        }

        /// <summary>
        /// Writes one learner per row. Column A holds the number, B the surname, C a comma (only
        /// when a surname exists), and D and E the first and middle names, followed by one column
        /// per day and three totals.
        /// </summary>
        private static void WriteForm2TemplateLearnerRows(
            ClosedXML.Excel.IXLWorksheet worksheet,
            IReadOnlyList<ClassAttendanceRow> rows,
            int firstRow,
            int lastRow,
            int dayCount,
            HashSet<int> disabledDayIndexes)
        {
            for (int index = 0; index < rows.Count && firstRow + index <= lastRow; index++)
            {
                ClassAttendanceRow row = rows[index];
                int targetRow = firstRow + index;
                (string SurName, string FirstName, string MiddleName) =
                    SplitLearnerNameForForm2(row.StudentName);

                worksheet.Cell(targetRow, 1).Value = index + 1;
                worksheet.Cell(targetRow, 2).Value = SurName;
                worksheet.Cell(targetRow, 3).Value = string.IsNullOrWhiteSpace(SurName) ? string.Empty : ",";
                worksheet.Cell(targetRow, 4).Value = FirstName;
                worksheet.Cell(targetRow, 5).Value = MiddleName;
                ApplyForm2TemplateLearnerNameStyle(worksheet, targetRow);

                // Day index 0 maps to column F (6) and index 30 to column AJ (36). Days past the
                // month's length or on disabled days stay blank, so a 28-day February leaves
                // indexes 28–30 empty.
                for (int dayIndex = 0; dayIndex < 31; dayIndex++)
                {
                    ClosedXML.Excel.IXLCell dayCell = worksheet.Cell(targetRow, 6 + dayIndex);
                    if (dayIndex >= dayCount || disabledDayIndexes.Contains(dayIndex))
                    {
                        dayCell.Value = string.Empty;
                    }
                    else
                    {
                        dayCell.Value = GetAttendanceDayMark(row, dayIndex);
                    }
                }

                // The totals use the same day count and disabled days as the grid, so they count
                // only the marks that were written.
                worksheet.Cell(targetRow, Form2AbsentColumn).Value = CountMonthlyAbsent(row, dayCount, disabledDayIndexes);
                worksheet.Cell(targetRow, Form2TardyColumn).Value = CountMonthlyTardy(row, dayCount, disabledDayIndexes);
                worksheet.Cell(targetRow, Form2PresentTotalColumn).Value = CountMonthlyOnTime(row, dayCount, disabledDayIndexes);
            }
        }

        /// <summary>
        /// Bolds the name parts and removes the borders between surname, comma and first name, so
        /// the three cells read as one "Surname, First" field.
        /// </summary>
        private static void ApplyForm2TemplateLearnerNameStyle(ClosedXML.Excel.IXLWorksheet worksheet, int worksheetRow)
        {
            worksheet.Cell(worksheetRow, 2).Style.Font.Bold = true;
            worksheet.Cell(worksheetRow, 4).Style.Font.Bold = true;
            worksheet.Cell(worksheetRow, 5).Style.Font.Bold = true;

            ClosedXML.Excel.IXLCell commaCell = worksheet.Cell(worksheetRow, 3);
            commaCell.Style.Border.LeftBorder = ClosedXML.Excel.XLBorderStyleValues.None;
            commaCell.Style.Border.RightBorder = ClosedXML.Excel.XLBorderStyleValues.None;
            commaCell.Style.Border.TopBorder = ClosedXML.Excel.XLBorderStyleValues.None;
            commaCell.Style.Border.BottomBorder = ClosedXML.Excel.XLBorderStyleValues.None;

            worksheet.Cell(worksheetRow, 2).Style.Border.RightBorder = ClosedXML.Excel.XLBorderStyleValues.None;
            worksheet.Cell(worksheetRow, 4).Style.Border.LeftBorder = ClosedXML.Excel.XLBorderStyleValues.None;
        }

        /// <summary>
        /// Shows rows holding a learner and hides the rest of the block. With firstRow 14 and 3
        /// learners, lastWithLearner is 16, so rows 14–16 are shown and later rows hidden. With 0
        /// learners it is 13, so the whole block is hidden.
        /// </summary>
        private static void HideUnusedForm2TemplateLearnerRows(
            ClosedXML.Excel.IXLWorksheet worksheet,
            int firstRow,
            int lastRow,
            int learnerCount)
        {
            int lastWithLearner = firstRow + Math.Max(0, learnerCount) - 1;
            for (int row = firstRow; row <= lastRow; row++)
            {
                ClosedXML.Excel.IXLRow worksheetRow = worksheet.Row(row);
                if (row <= lastWithLearner)
                {
                    // Rows are unhidden explicitly so that a row already hidden in the template
                    // still appears when it holds a learner.
                    worksheetRow.Unhide();
                }
                else
                {
                    worksheetRow.Hide();
                }
            }
        }
    }
}
