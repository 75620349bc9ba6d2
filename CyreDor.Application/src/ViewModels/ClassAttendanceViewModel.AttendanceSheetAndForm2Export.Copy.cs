/*
 * Builds two Excel exports from the class roster, an Attendance Sheet and a Form 2 (SF2) sheet, by
 * loading a template workbook, filling it in, and saving it to a path the user picks. It also
 * deep-copies a student's stored monthly attendance into a snapshot. Each export checks that
 * roster rows exist, shows a SaveFileDialog, confirms the template file exists, fills in the
 * header, learner rows and page settings, and then calls SaveAs. The Attendance Sheet finds its
 * roster area from the "MALE", "FEMALE" and "TEACHER'S SIGNATURE" label cells and inserts rows
 * when space runs short. Form 2 writes into fixed row ranges and rejects rosters that are too
 * large. Both exports split learners by IsFemale and keep the AttendanceRows order, and they
 * report failures in message boxes rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.ComponentModel;
using CyreDor.Application.Services;

namespace CyreDor.Application.ViewModels
{
    public partial class ClassAttendanceViewModel : ObservableObject
    {
        /// <summary>
        /// Builds fresh dictionaries and lists from the five maps in the store, so later edits to
        /// the store's lists do not reach the snapshot. A null map becomes an empty
        /// case-insensitive dictionary and a null list becomes an empty one. Keys are rebuilt with
        /// OrdinalIgnoreCase, so two source keys that differ only in case make ToDictionary throw
        /// ArgumentException.
        /// </summary>
        private static ClassAttendanceMonthSnapshot CreateMonthSnapshot(ClassAttendanceStudentStore store)
        {
            var attendanceByMonth = (store.AttendanceByMonth ?? new Dictionary<string, List<bool>>(StringComparer.OrdinalIgnoreCase))
                .ToDictionary(
                    kvp => kvp.Key,
                    kvp => kvp.Value?.ToList() ?? new List<bool>(),
                    StringComparer.OrdinalIgnoreCase);
            // Every status string goes through ClassAttendanceRow.NormalizeAttendanceStatus, so
            // the snapshot holds only normalized values.
            var attendanceStatusesByMonth = (store.AttendanceStatusByMonth ?? new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase))
                .ToDictionary(
                    kvp => kvp.Key,
                    kvp => kvp.Value?.Select(ClassAttendanceRow.NormalizeAttendanceStatus).ToList() ?? new List<string>(),
                    StringComparer.OrdinalIgnoreCase);
            // Negative counts are clamped to zero, so a stored -3 becomes 0; positive values pass
            // through unchanged.
            var absentByMonth = (store.AbsentByMonth ?? new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase))
                .ToDictionary(kvp => kvp.Key, kvp => Math.Max(0, kvp.Value), StringComparer.OrdinalIgnoreCase);
            var tardyByMonth = (store.TardyByMonth ?? new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase))
                .ToDictionary(kvp => kvp.Key, kvp => Math.Max(0, kvp.Value), StringComparer.OrdinalIgnoreCase);
            // Each time log is copied through CopyTimeLog, so a null entry becomes a log with four
            // empty strings instead of null.
            var timeLogsByDate = (store.TimeLogsByDate ?? new Dictionary<string, ClassAttendanceTimeLogStore>(StringComparer.OrdinalIgnoreCase))
                .ToDictionary(kvp => kvp.Key, kvp => CopyTimeLog(kvp.Value), StringComparer.OrdinalIgnoreCase);

            return new ClassAttendanceMonthSnapshot(attendanceByMonth, attendanceStatusesByMonth, absentByMonth, tardyByMonth, timeLogsByDate);
        }

        /// <summary>
        /// Returns a new log whose four time fields are the source's values, or string.Empty when
        /// the source or a field is null.
        /// </summary>
        private static ClassAttendanceTimeLogStore CopyTimeLog(ClassAttendanceTimeLogStore? source)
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
        /// Runs the whole Attendance Sheet export on the calling thread: a roster check, a file
        /// prompt, a template check, filling the "Attendance" sheet, then save. Every failure after
        /// the prompt ends in a message box.
        /// </summary>
        private void ExportAttendanceSheet()
        {
            if (AttendanceRows.Count == 0)
            {
                AppMessageBox.Show("Please upload student names before exporting the Attendance Sheet.", "Nothing To Export", System.Windows.MessageBoxImage.Warning);
                return;
            }

            // The suggested name joins grade and section with collapsed whitespace before
            // SanitizeFileName runs. For example, grade "7" and section "Rose" give
            // "Attendance_Sheet_" plus the sanitized "7 Rose".
            var defaultSectionName = CollapseWhitespace($"{GetGradeLevelForTemplate()} {GetSectionNameForTemplate()}");
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Export Attendance Sheet",
                Filter = "Excel Workbook (*.xlsx)|*.xlsx",
                FileName = "Attendance_Sheet_" + SanitizeFileName(defaultSectionName) + ".xlsx",
                AddExtension = true,
                DefaultExt = ".xlsx"
            };

            // ShowDialog returns bool?, so both cancel (false) and null end the export without
            // touching any file.
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                var templatePath = GetAttendanceSheetTemplatePath();
                if (!File.Exists(templatePath))
                {
                    AppMessageBox.Show("The Attendance Sheet template was not found. Please reinstall CyreDor or restore Templates\\Attendance_Sheet_Template.xlsx beside the app.", "Template Missing", System.Windows.MessageBoxImage.Warning);
                    return;
                }

                // The Attendance Sheet template is opened through the same stream helper that Form
                // 2 uses.
                using var templateStream = OpenForm2TemplateWorkbookStream(templatePath);
                using var workbook = new XLWorkbook(templateStream);
                // The sheet is matched by name, ignoring case. If it is missing, the thrown
                // exception reaches the general catch and shows as "Export Failed".
                var worksheet = workbook.Worksheets.FirstOrDefault(sheet =>
                    string.Equals(sheet.Name, "Attendance", StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidOperationException("The Attendance worksheet is missing from the Attendance Sheet template.");

                // ToList takes a copy of the other sheets first, because deleting while
                // enumerating workbook.Worksheets would change the collection during enumeration.
                foreach (var sheet in workbook.Worksheets.Where(sheet => !ReferenceEquals(sheet, worksheet)).ToList())
                {
                    sheet.Delete();
                }

                WriteAttendanceSheetTemplateWorksheet(worksheet);
                // Making the kept sheet active and selected means the saved file opens on it, with
                // no reference to a deleted tab.
                worksheet.SetTabActive();
                worksheet.SetTabSelected();
                workbook.SaveAs(dialog.FileName);
                AppMessageBox.Show("Attendance Sheet exported successfully to Excel.", "Export Successful", System.Windows.MessageBoxImage.Information, dialog.FileName);
            }
            catch (IOException)
            {
                // IOException is caught before Exception so that a target file locked by another
                // program gets its own message instead of the generic one.
                AppMessageBox.Show("The Excel file is currently open or locked by another app. Please close the workbook, then try exporting again.", "Excel File In Use", System.Windows.MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                AppMessageBox.Show($"Unable to export the Attendance Sheet: {ex.Message}", "Export Failed", System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Capacity is ensured first because inserting rows moves the FEMALE and signature labels.
        /// The labels are looked up only after that, so the row numbers used for clearing and
        /// writing match the final layout.
        /// </summary>
        private void WriteAttendanceSheetTemplateWorksheet(IXLWorksheet worksheet)
        {
            var maleRows = AttendanceRows.Where(row => !row.IsFemale).ToList();
            var femaleRows = AttendanceRows.Where(row => row.IsFemale).ToList();
            EnsureAttendanceSheetRosterCapacity(worksheet, maleRows.Count, femaleRows.Count);
            var maleLabelRow = FindAttendanceSheetLabelRow(worksheet, "MALE");
            var femaleLabelRow = FindAttendanceSheetLabelRow(worksheet, "FEMALE");
            // If either label is missing (row 0) or FEMALE is not below MALE, nothing is written
            // and the template is saved unchanged.
            if (maleLabelRow <= 0 || femaleLabelRow <= maleLabelRow)
            {
                return;
            }

            var teacherSignatureRow = FindAttendanceSheetContainingLabelRow(worksheet, "TEACHER'S SIGNATURE");
            // Here the female block ends one row above the signature. For example, MALE at row 10,
            // FEMALE at row 30 and signature at row 50 give male rows 11–29 and female rows 31–49.
            // Without a signature row below FEMALE, the last used row is the end.
            var femaleRosterLastRow = teacherSignatureRow > femaleLabelRow
                ? teacherSignatureRow - 1
                : worksheet.LastRowUsed(XLCellsUsedOptions.All)?.RowNumber() ?? femaleLabelRow;
            // Clearing both blocks first removes template or sample names in rows beyond the
            // learner count. Only contents are cleared, so formatting stays.
            ClearAttendanceSheetRosterRows(worksheet, maleLabelRow + 1, femaleLabelRow - 1);
            ClearAttendanceSheetRosterRows(worksheet, femaleLabelRow + 1, femaleRosterLastRow);
            WriteAttendanceSheetRosterRows(worksheet, maleRows, maleLabelRow + 1, femaleLabelRow - 1);
            WriteAttendanceSheetRosterRows(worksheet, femaleRows, femaleLabelRow + 1, femaleRosterLastRow);
            WriteAttendanceSheetHeader(worksheet);
            ApplyAttendanceSheetExportSettings(worksheet);
        }

        /// <summary>
        /// Grows each roster block so it holds its learner count. For example, MALE at row 10 and
        /// FEMALE at row 30 leave 19 male slots, so 25 males insert 6 rows above row 30 and FEMALE
        /// moves to row 36.
        /// </summary>
        private static void EnsureAttendanceSheetRosterCapacity(IXLWorksheet worksheet, int maleCount, int femaleCount)
        {
            var maleLabelRow = FindAttendanceSheetLabelRow(worksheet, "MALE");
            var femaleLabelRow = FindAttendanceSheetLabelRow(worksheet, "FEMALE");
            if (maleLabelRow <= 0 || femaleLabelRow <= maleLabelRow)
            {
                return;
            }

            var currentMaleCapacity = femaleLabelRow - maleLabelRow - 1;
            if (maleCount > currentMaleCapacity)
            {
                InsertAttendanceSheetRosterRows(worksheet, femaleLabelRow, maleLabelRow + 1, maleCount - currentMaleCapacity);
            }

            // FEMALE is looked up again because the male insertion above may have pushed it down.
            femaleLabelRow = FindAttendanceSheetLabelRow(worksheet, "FEMALE");
            var teacherSignatureRow = FindAttendanceSheetContainingLabelRow(worksheet, "TEACHER'S SIGNATURE");
            // Unlike the writer, this bound is exclusive: it is the signature row itself, or one
            // past the last used row. Capacity is the bound minus the label row minus 1, so FEMALE
            // at 36 and signature at 56 give 19 slots. Inserting at the bound pushes the signature
            // down.
            var femaleRosterLastRow = teacherSignatureRow > femaleLabelRow
                ? teacherSignatureRow
                : (worksheet.LastRowUsed(XLCellsUsedOptions.All)?.RowNumber() ?? femaleLabelRow) + 1;
            var currentFemaleCapacity = femaleRosterLastRow - femaleLabelRow - 1;
            if (femaleCount > currentFemaleCapacity)
            {
                InsertAttendanceSheetRosterRows(worksheet, femaleRosterLastRow, femaleLabelRow + 1, femaleCount - currentFemaleCapacity);
            }
        }

        /// <summary>
        /// Inserts rowCount blank rows above insertAtRow and gives each one the formatting of
        /// styleSourceRow. The callers always pass a source row above insertAtRow, so the insertion
        /// does not move the source. Zero or negative counts do nothing.
        /// </summary>
        private static void InsertAttendanceSheetRosterRows(IXLWorksheet worksheet, int insertAtRow, int styleSourceRow, int rowCount)
        {
            if (rowCount <= 0)
            {
                return;
            }

            // At least four columns are styled, the ones holding the number and the name parts,
            // even when the sheet reports fewer used columns.
            var lastColumn = Math.Max(4, worksheet.LastColumnUsed(XLCellsUsedOptions.All)?.ColumnNumber() ?? 4);
            worksheet.Row(insertAtRow).InsertRowsAbove(rowCount);
            for (var offset = 0; offset < rowCount; offset++)
            {
                var newRow = insertAtRow + offset;
                // The whole source row is copied and then its contents cleared, so only formatting
                // such as borders and fonts carries over, not names.
                worksheet.Range(styleSourceRow, 1, styleSourceRow, lastColumn).CopyTo(worksheet.Cell(newRow, 1));
                worksheet.Range(newRow, 1, newRow, lastColumn).Clear(XLClearOptions.Contents);
            }
        }

        /// <summary>
        /// Clears contents only in columns 1–4 of the given rows and keeps formatting. A
        /// non-positive start or an inverted range is ignored, which covers the case where a block
        /// has no rows.
        /// </summary>
        private static void ClearAttendanceSheetRosterRows(IXLWorksheet worksheet, int firstRow, int lastRow)
        {
            if (firstRow <= 0 || lastRow < firstRow)
            {
                return;
            }

            worksheet.Range(firstRow, 1, lastRow, 4).Clear(XLClearOptions.Contents);
        }

        /// <summary>
        /// Writes each learner's sequence number and the three name parts from
        /// SplitLearnerNameForForm2. The loop stops at lastRow, so learners beyond the block are
        /// not written.
        /// </summary>
        private static void WriteAttendanceSheetRosterRows(IXLWorksheet worksheet, IReadOnlyList<ClassAttendanceRow> rows, int firstRow, int lastRow)
        {
            for (var index = 0; index < rows.Count && firstRow + index <= lastRow; index++)
            {
                var row = rows[index];
                var worksheetRow = firstRow + index;
                var name = SplitLearnerNameForForm2(row.StudentName);
                // Numbering starts at 1 in each call, so the male and female lists are numbered
                // separately.
                worksheet.Cell(worksheetRow, 1).Value = index + 1;
                worksheet.Cell(worksheetRow, 2).Value = name.FirstName;
                worksheet.Cell(worksheetRow, 3).Value = name.MiddleName;
                worksheet.Cell(worksheetRow, 4).Value = name.LastName;
            }
        }

        /// <summary>
        /// Picks the header layout by worksheet name. With grade "7" and section "Rose", "Required
        /// Documents" gets D1 "7-ROSE", "Attendance" gets A1 "GRADE 7 ROSE", and any other sheet
        /// gets A2 "GRADE 7 - ROSE".
        /// </summary>
        private void WriteAttendanceSheetHeader(IXLWorksheet worksheet)
        {
            var gradeLevel = GetGradeLevelForTemplate();
            var sectionName = GetSectionNameForTemplate();
            var adviserName = BuildProfileFullName().ToUpperInvariant();
            var schoolYear = (_profileViewModel?.SchoolYear ?? string.Empty).Trim();
            var sectionLabel = CollapseWhitespace($"GRADE {gradeLevel} - {sectionName}").ToUpperInvariant();
            var requiredDocumentsSectionLabel = CollapseWhitespace($"{gradeLevel}-{sectionName}").ToUpperInvariant();

            if (string.Equals(worksheet.Name, "Required Documents", StringComparison.OrdinalIgnoreCase))
            {
                worksheet.Cell("D1").Value = requiredDocumentsSectionLabel;
                // An empty school year leaves D2 blank instead of writing a bare "SY: " prefix.
                worksheet.Cell("D2").Value = string.IsNullOrWhiteSpace(schoolYear) ? string.Empty : $"SY: {schoolYear}";
                return;
            }

            if (string.Equals(worksheet.Name, "Attendance", StringComparison.OrdinalIgnoreCase))
            {
                worksheet.Cell("A1").Value = CollapseWhitespace($"GRADE {gradeLevel} {sectionName}").ToUpperInvariant();
                // With no adviser name, the "ADVISER:" label is still written so the template's
                // field stays labelled.
                worksheet.Cell("A2").Value = string.IsNullOrWhiteSpace(adviserName) ? "ADVISER:" : $"ADVISER: {adviserName}";
                return;
            }

            worksheet.Cell("A2").Value = sectionLabel;
        }

        /// <summary>
        /// Returns the row of the first used cell whose text, after whitespace is collapsed, equals
        /// the label ignoring case. Sheet rows start at 1, so 0 means the label is absent, and
        /// callers check for that.
        /// </summary>
        private static int FindAttendanceSheetLabelRow(IXLWorksheet worksheet, string label)
        {
            return worksheet.CellsUsed(XLCellsUsedOptions.Contents)
                .FirstOrDefault(cell => string.Equals(CollapseWhitespace(cell.GetString()), label, StringComparison.OrdinalIgnoreCase))
                ?.Address.RowNumber ?? 0;
        }

        /// <summary>
        /// Uses a substring match, so a cell reading "TEACHER'S SIGNATURE:" or a longer line
        /// containing the label also counts. It returns 0 when there is no match.
        /// </summary>
        private static int FindAttendanceSheetContainingLabelRow(IXLWorksheet worksheet, string label)
        {
            return worksheet.CellsUsed(XLCellsUsedOptions.Contents)
                .FirstOrDefault(cell => cell.GetString().Contains(label, StringComparison.OrdinalIgnoreCase))
                ?.Address.RowNumber ?? 0;
        }

        /// <summary>
        /// FitToPages(1, 0) fits the sheet to one page wide with no limit on page count. Margins
        /// are set to 0.25, and the view is unfrozen and scrolled back to A1.
        /// </summary>
        private static void ApplyAttendanceSheetExportSettings(IXLWorksheet worksheet)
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
        /// Follows the same flow as the Attendance Sheet export but uses the SF2 template's first
        /// matching worksheet, and names the file and sheet after SelectedMonth.
        /// </summary>
        private void ExportForm2()
        {
            if (AttendanceRows.Count == 0)
            {
                AppMessageBox.Show("Please upload student names before exporting Form 2.", "Nothing To Export", System.Windows.MessageBoxImage.Warning);
                return;
            }

            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Export Form 2",
                Filter = "Excel Workbook (*.xlsx)|*.xlsx",
                FileName = "Form_2_" + SanitizeFileName(SelectedMonth) + ".xlsx",
                AddExtension = true,
                DefaultExt = ".xlsx"
            };

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                var templatePath = GetForm2TemplatePath();
                if (!File.Exists(templatePath))
                {
                    AppMessageBox.Show("The SF2 attendance template was not found. Please reinstall CyreDor or restore Templates\\SF2_Attendance_Template.xlsx beside the app.", "Template Missing", System.Windows.MessageBoxImage.Warning);
                    return;
                }

                using var templateStream = OpenForm2TemplateWorkbookStream(templatePath);
                using var workbook = new XLWorkbook(templateStream);
                var worksheet = GetForm2TemplateWorksheet(workbook);
                // BuildWorksheetName shapes the "SF2 " plus month title into the sheet name.
                worksheet.Name = BuildWorksheetName("SF2 " + SelectedMonth);
                WriteForm2TemplateWorksheet(worksheet);

                workbook.SaveAs(dialog.FileName);
                AppMessageBox.Show("Form 2 attendance exported successfully to Excel.", "Export Successful", System.Windows.MessageBoxImage.Information, dialog.FileName);
            }
            catch (IOException)
            {
                AppMessageBox.Show("The Excel file is currently open or locked by another app. Please close the workbook, then try exporting again.", "Excel File In Use", System.Windows.MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                AppMessageBox.Show($"Unable to export Form 2: {ex.Message}", "Export Failed", System.Windows.MessageBoxImage.Error);
            }
        }

        private void WriteForm2TemplateWorksheet(IXLWorksheet worksheet)
        {
            var maleRows = AttendanceRows.Where(row => !row.IsFemale).ToList();
            var femaleRows = AttendanceRows.Where(row => row.IsFemale).ToList();
            // The capacities come from fixed row constants, so the rows in this template never
            // grow. For example, rows 14–34 would give 21 slots.
            const int maleCapacity = Form2MaleLastRow - Form2MaleFirstRow + 1;
            const int femaleCapacity = Form2FemaleLastRow - Form2FemaleFirstRow + 1;
            // Rosters that are too large are rejected before anything is written. The exception
            // reaches ExportForm2's general catch, which shows both limits and the current counts.
            if (maleRows.Count > maleCapacity || femaleRows.Count > femaleCapacity)
            {
                throw new InvalidOperationException($"The SF2 template supports up to {maleCapacity} male and {femaleCapacity} female learners. Current list: {maleRows.Count} male, {femaleRows.Count} female.");
            }

            var dayCount = GetSelectedMonthDayCount();
            var disabledDayIndexes = GetDisabledDayIndexes(dayCount);
            // School days are the month's days minus disabled days, so 30 days with 8 disabled
            // gives 22. Math.Max keeps the result from going below zero.
            var enabledSchoolDays = Math.Max(0, dayCount - disabledDayIndexes.Count);

            WriteForm2TemplateHeader(worksheet);
            // The order matters: clear every learner row, write the learners, then hide the
            // leftover rows, so no stale names stay visible.
            ClearForm2TemplateLearnerRows(worksheet, Form2MaleFirstRow, Form2MaleLastRow);
            ClearForm2TemplateLearnerRows(worksheet, Form2FemaleFirstRow, Form2FemaleLastRow);
            WriteForm2TemplateLearnerRows(worksheet, maleRows, Form2MaleFirstRow, Form2MaleLastRow, dayCount, disabledDayIndexes);
            WriteForm2TemplateLearnerRows(worksheet, femaleRows, Form2FemaleFirstRow, Form2FemaleLastRow, dayCount, disabledDayIndexes);
            HideUnusedForm2TemplateLearnerRows(worksheet, Form2MaleFirstRow, Form2MaleLastRow, maleRows.Count);
            HideUnusedForm2TemplateLearnerRows(worksheet, Form2FemaleFirstRow, Form2FemaleLastRow, femaleRows.Count);
            WriteForm2TemplateSummary(worksheet, dayCount, enabledSchoolDays);
            ApplyForm2TemplateExportSettings(worksheet);
        }

        /// <summary>
        /// Writes profile and month data into fixed cell addresses in the SF2 template. The adviser
        /// and principal are written only when they are present, so otherwise the template's own
        /// contents in those cells stay.
        /// </summary>
        private void WriteForm2TemplateHeader(IXLWorksheet worksheet)
        {
            var parts = GetSelectedMonthParts();
            var monthName = parts.MonthName;
            var schoolYearStart = parts.SchoolYearStart;

            worksheet.Cell("E6").Value = _profileViewModel?.SchoolId?.Trim() ?? string.Empty;
            worksheet.Cell("M6").Value = GetSchoolYearLabel(schoolYearStart);
            worksheet.Cell("Z6").Value = monthName;
            worksheet.Cell("AK6").Value = schoolYearStart;
            worksheet.Cell("E8").Value = (_profileViewModel?.SchoolName ?? string.Empty).Trim().ToUpperInvariant();
            worksheet.Cell("Z8").Value = GetGradeLevelForTemplate();
            worksheet.Cell("AE8").Value = GetSectionNameForTemplate().ToUpperInvariant();
            var adviserName = BuildProfileFullName();
            if (!string.IsNullOrWhiteSpace(adviserName))
            {
                worksheet.Cell(Form2AdviserNameCell).Value = adviserName.ToUpperInvariant();
            }
            var principalName = (_profileViewModel?.SchoolPrincipalName ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(principalName))
            {
                worksheet.Cell("AK164").Value = principalName.ToUpperInvariant();
            }
        }

        /// <summary>
        /// Clears the name columns 2–5 and the day and total columns from 6 through the
        /// present-total column. It then puts a comma placeholder in column 3 of every row, which
        /// the writer later removes for rows with no first name.
        /// </summary>
        private static void ClearForm2TemplateLearnerRows(IXLWorksheet worksheet, int firstRow, int lastRow)
        {
            worksheet.Range(firstRow, 2, lastRow, 5).Clear(XLClearOptions.Contents);
            worksheet.Range(firstRow, 6, lastRow, Form2PresentTotalColumn).Clear(XLClearOptions.Contents);
            for (var row = firstRow; row <= lastRow; row++)
            {
                worksheet.Cell(row, 3).Value = ",";
            }
        }

        private static void WriteForm2TemplateLearnerRows(
            IXLWorksheet worksheet,
            IReadOnlyList<ClassAttendanceRow> rows,
            int firstRow,
            int lastRow,
            int dayCount,
            HashSet<int> disabledDayIndexes)
        {
            for (var index = 0; index < rows.Count && firstRow + index <= lastRow; index++)
            {
                var row = rows[index];
                var worksheetRow = firstRow + index;
                var name = SplitLearnerNameForForm2(row.StudentName);

                worksheet.Cell(worksheetRow, 1).Value = index + 1;
                worksheet.Cell(worksheetRow, 2).Value = name.FirstName;
                // The separating comma appears only when a first name exists, so a learner without
                // one shows no stray comma.
                worksheet.Cell(worksheetRow, 3).Value = string.IsNullOrWhiteSpace(name.FirstName) ? string.Empty : ",";
                worksheet.Cell(worksheetRow, 4).Value = name.MiddleName;
                worksheet.Cell(worksheetRow, 5).Value = name.LastName;
                ApplyForm2TemplateLearnerNameStyle(worksheet, worksheetRow);

                // Fills 31 day columns starting at column 6. Days past the month's length or
                // marked disabled are blanked, so in a 28-day month indexes 28–30 stay empty.
                for (var dayIndex = 0; dayIndex < 31; dayIndex++)
                {
                    var cell = worksheet.Cell(worksheetRow, 6 + dayIndex);
                    if (dayIndex >= dayCount || disabledDayIndexes.Contains(dayIndex))
                    {
                        cell.Value = string.Empty;
                        continue;
                    }

                    var mark = GetAttendanceDayMark(row, dayIndex);
                    cell.Value = mark;
                }

                // The totals use the same day count and disabled set as the marks, so the absent,
                // tardy and on-time figures match the visible day cells.
                worksheet.Cell(worksheetRow, Form2AbsentColumn).Value = CountMonthlyAbsent(row, dayCount, disabledDayIndexes);
                worksheet.Cell(worksheetRow, Form2TardyColumn).Value = CountMonthlyTardy(row, dayCount, disabledDayIndexes);
                worksheet.Cell(worksheetRow, Form2PresentTotalColumn).Value = CountMonthlyOnTime(row, dayCount, disabledDayIndexes);
            }
        }

        /// <summary>
        /// Makes the name parts bold and removes the borders around the comma column and its two
        /// neighbors, so last name, comma and first name read as one cell.
        /// </summary>
        private static void ApplyForm2TemplateLearnerNameStyle(IXLWorksheet worksheet, int worksheetRow)
        {
            worksheet.Cell(worksheetRow, 2).Style.Font.Bold = true;
            worksheet.Cell(worksheetRow, 4).Style.Font.Bold = true;
            worksheet.Cell(worksheetRow, 5).Style.Font.Bold = true;

            var commaCell = worksheet.Cell(worksheetRow, 3);
            commaCell.Style.Border.LeftBorder = XLBorderStyleValues.None;
            commaCell.Style.Border.RightBorder = XLBorderStyleValues.None;
            commaCell.Style.Border.TopBorder = XLBorderStyleValues.None;
            commaCell.Style.Border.BottomBorder = XLBorderStyleValues.None;
            worksheet.Cell(worksheetRow, 2).Style.Border.RightBorder = XLBorderStyleValues.None;
            worksheet.Cell(worksheetRow, 4).Style.Border.LeftBorder = XLBorderStyleValues.None;
        }

        /// <summary>
        /// Shows exactly the rows that hold learners. For example, firstRow 14 with 3 learners
        /// gives lastUsedRow 16, so rows 17 through lastRow are hidden. A count of 0 or less hides
        /// every row. Used rows are unhidden explicitly in case the template has them hidden.
        /// </summary>
        private static void HideUnusedForm2TemplateLearnerRows(IXLWorksheet worksheet, int firstRow, int lastRow, int learnerCount)
        {
            var lastUsedRow = firstRow + Math.Max(0, learnerCount) - 1;
            for (var row = firstRow; row <= lastRow; row++)
            {
                var worksheetRow = worksheet.Row(row);
                if (row <= lastUsedRow)
                {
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
