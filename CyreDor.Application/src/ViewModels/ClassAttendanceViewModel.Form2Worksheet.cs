/*
 * Fills a fixed attendance-form template and can also draw a self-laid-out attendance worksheet
 * from the view model's rows. Template loading copies the file into memory and strips workbook and
 * sheet protection elements from the package XML. Export settings then re-protect the sheet so
 * that, unless it already carries a password, the adviser-name cell stays locked while the used
 * range is unlocked. The generated layout derives every column position from the month's day count
 * and passes the same start columns to the header, student, total and style steps, so those calls
 * must agree. Name helpers split comma-separated learner names into upper-cased last, first and
 * middle parts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using ClosedXML.Excel;
using System.Xml.Linq;

namespace CyreDor.Application.ViewModels;

    public partial class ClassAttendanceViewModel : ObservableObject
    {
				        /// <summary>
				        /// Writes into fixed template cells: the month header at AG136, the active
				        /// day count at AO136, then one summary row every second row from 138 to
				        /// 156. The total-row formulas are rewritten last. The caller supplies
				        /// activeDayCount, which is the day count minus any disabled days.
				        /// </summary>
				        private void WriteForm2TemplateSummary(IXLWorksheet worksheet, int dayCount, int activeDayCount)
				        {
				            worksheet.Cell("AG136").Value = GetAttendanceInfoMonthHeader(SelectedMonth);
				            worksheet.Cell("AO136").Value = activeDayCount;

				            // Count rows bind to the int-tuple overload. Rows that pass
				            // isPercentage can only bind to the double-tuple overload, because the
				            // int overload has no such parameter.
				            WriteForm2TemplateSummaryRow(worksheet, 138, GetJuneEnrollmentSummary());
				            WriteForm2TemplateSummaryRow(worksheet, 140, GetLateEnrollmentSummary(SelectedMonth));
				            WriteForm2TemplateSummaryRow(worksheet, 142, GetRegisteredLearnersSummary(SelectedMonth));
				            WriteForm2TemplateSummaryRow(worksheet, 144, GetEnrollmentPercentageSummary(SelectedMonth), isPercentage: true);
				            WriteForm2TemplateSummaryRow(worksheet, 146, GetAverageDailyAttendanceSummary(dayCount), isPercentage: false);
				            WriteForm2TemplateSummaryRow(worksheet, 148, GetAttendancePercentageSummary(dayCount), isPercentage: true);
				            WriteForm2TemplateSummaryRow(worksheet, 150, GetCarryForwardSummary(FiveConsecutiveAbsencesSummaryKey, SelectedMonth));
				            WriteForm2TemplateSummaryRow(worksheet, 152, GetCarryForwardSummary(DropOutSummaryKey, SelectedMonth));
				            WriteForm2TemplateSummaryRow(worksheet, 154, GetCarryForwardSummary(TransferredOutSummaryKey, SelectedMonth));
				            WriteForm2TemplateSummaryRow(worksheet, 156, GetCarryForwardSummary(TransferredInSummaryKey, SelectedMonth));
				            NormalizeForm2TotalRowFormulaRanges(worksheet);
				        }

				        /// <summary>
				        /// Writes male, female and total counts into three adjacent cells starting
				        /// at Form2SummaryStartColumn, without setting any number format.
				        /// </summary>
				        private static void WriteForm2TemplateSummaryRow(IXLWorksheet worksheet, int row, (int MaleCount, int FemaleCount, int TotalCount) summary)
				        {
				            worksheet.Cell(row, Form2SummaryStartColumn).Value = summary.MaleCount;
				            worksheet.Cell(row, Form2SummaryStartColumn + 1).Value = summary.FemaleCount;
				            worksheet.Cell(row, Form2SummaryStartColumn + 2).Value = summary.TotalCount;
				        }

				        /// <summary>
				        /// Writes the same three cells as the int overload, then gives all three a
				        /// two-decimal format, so a stored value of 95.6 shows as 95.60.
				        /// </summary>
				        private static void WriteForm2TemplateSummaryRow(IXLWorksheet worksheet, int row, (double MaleCount, double FemaleCount, double TotalCount) summary, bool isPercentage = false)
				        {
				            worksheet.Cell(row, Form2SummaryStartColumn).Value = summary.MaleCount;
				            worksheet.Cell(row, Form2SummaryStartColumn + 1).Value = summary.FemaleCount;
				            worksheet.Cell(row, Form2SummaryStartColumn + 2).Value = summary.TotalCount;
				            var numberFormat = isPercentage ? "0.00" : "0.00";
				            worksheet.Range(row, Form2SummaryStartColumn, row, Form2SummaryStartColumn + 2).Style.NumberFormat.Format = numberFormat;
				        }

				        /// <summary>
				        /// Replaces the template's total-row formulas so their ranges match the
				        /// Form2 male and female row bounds. Each day column, from 6 through
				        /// Form2LastDayColumn, counts "p" marks per block; for column 6 (letter F)
				        /// the male cell becomes COUNTIF(F{first}:F{last},"p"). COUNTIF criteria
				        /// ignore case in Excel, so "P" also counts.
				        /// </summary>
				        private static void NormalizeForm2TotalRowFormulaRanges(IXLWorksheet worksheet)
				        {
				            for (var columnNumber = 6; columnNumber <= Form2LastDayColumn; columnNumber++)
				            {
				                var columnLetter = XLHelper.GetColumnLetterFromNumber(columnNumber);
				                worksheet.Cell(Form2MaleTotalRow, columnNumber).FormulaA1 = $"COUNTIF({columnLetter}{Form2MaleFirstRow}:{columnLetter}{Form2MaleLastRow},\"p\")";
				                worksheet.Cell(Form2FemaleTotalRow, columnNumber).FormulaA1 = $"COUNTIF({columnLetter}{Form2FemaleFirstRow}:{columnLetter}{Form2FemaleLastRow},\"p\")";
				                // The combined row adds the female and male totals of the same
				                // column instead of counting the marks again.
				                worksheet.Cell(Form2CombinedTotalRow, columnNumber).FormulaA1 = $"{columnLetter}{Form2FemaleTotalRow}+{columnLetter}{Form2MaleTotalRow}";
				            }

				            // The monthly total columns, from Form2AbsentColumn to
				            // Form2PresentTotalColumn, hold numbers per learner, so these cells
				            // sum the block rather than counting marks.
				            for (var columnNumber = Form2AbsentColumn; columnNumber <= Form2PresentTotalColumn; columnNumber++)
				            {
				                var columnLetter = XLHelper.GetColumnLetterFromNumber(columnNumber);
				                worksheet.Cell(Form2MaleTotalRow, columnNumber).FormulaA1 = $"SUM({columnLetter}{Form2MaleFirstRow}:{columnLetter}{Form2MaleLastRow})";
				                worksheet.Cell(Form2FemaleTotalRow, columnNumber).FormulaA1 = $"SUM({columnLetter}{Form2FemaleFirstRow}:{columnLetter}{Form2FemaleLastRow})";
				                worksheet.Cell(Form2CombinedTotalRow, columnNumber).FormulaA1 = $"{columnLetter}{Form2FemaleTotalRow}+{columnLetter}{Form2MaleTotalRow}";
				            }
				        }

				        /// <summary>
				        /// Prepares the sheet for printing and opening: landscape, quarter-inch
				        /// margins and column 5 narrowed. It then applies the adviser-name lock,
				        /// clears frozen panes and scrolls and selects to A1, so the file opens at
				        /// the top on this tab.
				        /// </summary>
				        private static void ApplyForm2TemplateExportSettings(IXLWorksheet worksheet)
				        {
				            worksheet.PageSetup.PageOrientation = XLPageOrientation.Landscape;
				            // One page wide, while the 0 lets the page count in height follow the
				            // content.
				            worksheet.PageSetup.FitToPages(1, 0);
				            worksheet.PageSetup.Margins.Top = 0.25;
				            worksheet.PageSetup.Margins.Bottom = 0.25;
				            worksheet.PageSetup.Margins.Left = 0.25;
				            worksheet.PageSetup.Margins.Right = 0.25;
				            worksheet.Column(5).Width = 4.5;
				            ProtectForm2AdviserName(worksheet);
				            ClearFreezePanes(worksheet);
				            worksheet.SheetView.TopLeftCellAddress = worksheet.Cell("A1").Address;
				            worksheet.ActiveCell = worksheet.Cell("A1");
				            worksheet.Cell("A1").SetActive();
				            worksheet.SetTabActive();
				            worksheet.SetTabSelected();
				        }

				        /// <summary>
				        /// If the sheet already has a password, it is left exactly as it is,
				        /// because it cannot be unprotected without that password. Otherwise
				        /// protection is removed, every used cell is unlocked, only the
				        /// adviser-name cell is locked and protection is applied again. Cells
				        /// outside the used range keep whatever locked state their style already
				        /// had.
				        /// </summary>
				        private static void ProtectForm2AdviserName(IXLWorksheet worksheet)
				        {
				            if (worksheet.Protection.IsProtected)
				            {
				                if (worksheet.Protection.IsPasswordProtected)
				                {
				                    return;
				                }

				                worksheet.Unprotect();
				            }

				            // RangeUsed returns null on an empty sheet, so the null-conditional
				            // skips unlocking in that case.
				            worksheet.RangeUsed(XLCellsUsedOptions.All)?.Style.Protection.SetLocked(false);
				            worksheet.Cell(Form2AdviserNameCell).Style.Protection.SetLocked(true);
				            // Protects without a password and allows selecting only unlocked
				            // cells, so users cannot select the adviser-name cell.
				            worksheet.Protect(XLProtectionAlgorithm.Algorithm.SimpleHash, XLSheetProtectionElements.SelectUnlockedCells);
				        }

						        /// <summary>
						        /// Reads the whole template into an expandable MemoryStream,
						        /// because ZipArchive in Update mode needs a seekable, writable
						        /// stream. The returned stream belongs to the caller, who must
						        /// dispose it.
						        /// </summary>
						        private static MemoryStream OpenForm2TemplateWorkbookStream(string templatePath)
						        {
						            var bytes = File.ReadAllBytes(templatePath);
						            var workbookStream = new MemoryStream();
						            workbookStream.Write(bytes, 0, bytes.Length);
						            workbookStream.Position = 0;
						            // Rewinds first so the archive reads the package from its
						            // start.
						            RemoveForm2TemplateProtection(workbookStream);
						            // Disposing the archive writes the updated package and leaves
						            // the position past the data, so the stream is rewound again
						            // for whatever loads the workbook next.
						            workbookStream.Position = 0;
						            return workbookStream;
						        }

						        private static void RemoveForm2TemplateProtection(Stream workbookStream)
						        {
						            // leaveOpen keeps the MemoryStream usable after disposal; the
						            // changes reach the stream only when the archive is disposed
						            // at the end of this method.
						            using var archive = new ZipArchive(workbookStream, ZipArchiveMode.Update, leaveOpen: true);
						            // The list is a snapshot because entries are deleted and
						            // recreated inside the loop, which would otherwise change the
						            // collection while it is being enumerated.
						            foreach (var entry in archive.Entries
						                         .Where(entry => IsWorkbookProtectionEntry(entry.FullName) || IsWorksheetProtectionEntry(entry.FullName))
						                         .ToList())
						            {
						                // workbook.xml loses its workbookProtection element, and
						                // each worksheet part loses its sheetProtection element.
						                RemoveProtectionElements(
						                    archive,
						                    entry,
						                    IsWorkbookProtectionEntry(entry.FullName) ? "workbookProtection" : "sheetProtection");
						            }
						        }

					        /// <summary>
					        /// Matches only the workbook part, ignoring case.
					        /// </summary>
					        private static bool IsWorkbookProtectionEntry(string entryName)
					            => string.Equals(entryName, "xl/workbook.xml", StringComparison.OrdinalIgnoreCase);

					        /// <summary>
					        /// Matches any .xml path under xl/worksheets/, for example
					        /// xl/worksheets/sheet1.xml, ignoring case.
					        /// </summary>
					        private static bool IsWorksheetProtectionEntry(string entryName)
					            => entryName.StartsWith("xl/worksheets/", StringComparison.OrdinalIgnoreCase)
					                && entryName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase);

						        /// <summary>
						        /// Removes every element whose local name matches, ignoring both
						        /// namespace and case. An entry that has no such element is left
						        /// untouched; otherwise it is replaced by a new entry with the same
						        /// name that holds the edited XML.
						        /// </summary>
						        private static void RemoveProtectionElements(ZipArchive archive, ZipArchiveEntry entry, string elementLocalName)
						        {
						            XDocument document;
						            // The read stream is closed before Delete, since
						            // ZipArchiveEntry.Delete throws while the entry is still open.
						            using (var reader = new StreamReader(entry.Open()))
						            {
						                document = XDocument.Load(reader, System.Xml.Linq.LoadOptions.PreserveWhitespace);
						            }

						            // Materialised so that removing elements does not alter the
						            // Descendants sequence while it is being walked.
						            var elements = document.Descendants()
						                .Where(element => string.Equals(element.Name.LocalName, elementLocalName, StringComparison.OrdinalIgnoreCase))
						                .ToList();

						            if (elements.Count == 0)
						            {
						                return;
						            }

						            foreach (var element in elements)
						            {
						                element.Remove();
						            }

						            // The name is kept before Delete because the deleted entry
						            // object can no longer be used to create its replacement.
						            var entryName = entry.FullName;
						            entry.Delete();
						            using var writer = new StreamWriter(
						                archive.CreateEntry(entryName, CompressionLevel.Optimal).Open());
						            // DisableFormatting writes the whitespace exactly as preserved
						            // on load, without re-indenting it.
						            document.Save(writer, System.Xml.Linq.SaveOptions.DisableFormatting);
						        }

				        /// <summary>
				        /// Both template paths resolve under a Templates folder next to the
				        /// application binaries.
				        /// </summary>
				        private static string GetForm2TemplatePath()
				            => Path.Combine(AppContext.BaseDirectory, "Templates", Form2TemplateFileName);

				        private static string GetAttendanceSheetTemplatePath()
				            => Path.Combine(AppContext.BaseDirectory, "Templates", AttendanceSheetTemplateFileName);

				        /// <summary>
				        /// Prefers a sheet named Sheet1 in any case and otherwise takes the last
				        /// sheet. A workbook with no sheets makes Last() throw.
				        /// </summary>
				        private static IXLWorksheet GetForm2TemplateWorksheet(XLWorkbook workbook)
				            => workbook.Worksheets.FirstOrDefault(sheet => string.Equals(sheet.Name, "Sheet1", StringComparison.OrdinalIgnoreCase))
				                ?? workbook.Worksheets.Last();

						        /// <summary>
						        /// For a SelectedMonth such as an abbreviated month followed by a
						        /// four-digit year (format "MMM yyyy", invariant culture), returns
						        /// the full month name in upper case and that year.
						        /// </summary>
						        private (string TitleCaseMonth, int Year) GetSelectedMonthParts()
						        {
						            if (DateTime.TryParseExact(SelectedMonth.Trim(), "MMM yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedMonth))
						            {
						                return (parsedMonth.ToString("MMMM", CultureInfo.InvariantCulture).ToUpperInvariant(), parsedMonth.Year);
						            }

						            // If parsing fails, falls back to the shared month header text
						            // and the current year.
						            return (GetAttendanceInfoMonthHeader(SelectedMonth), DateTime.Today.Year);
						        }

						        /// <summary>
						        /// A school year configured on the profile wins. Otherwise months
						        /// from June onward start a school year, so month 3 of year Y gives
						        /// "(Y-1)-Y" and month 6 gives "Y-(Y+1)". If SelectedMonth cannot
						        /// be parsed, the year passed in starts the range.
						        /// </summary>
						        private string GetSchoolYearLabel(int selectedYear)
						        {
						            var configuredSchoolYear = _profileViewModel?.SchoolYear?.Trim();
						            if (!string.IsNullOrWhiteSpace(configuredSchoolYear))
						            {
						                return configuredSchoolYear;
						            }

						            if (DateTime.TryParseExact(SelectedMonth.Trim(), "MMM yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var selectedMonth))
						            {
						                var startYear = selectedMonth.Month >= 6 ? selectedMonth.Year : selectedMonth.Year - 1;
						                return $"{startYear}-{startYear + 1}";
						            }

						            return $"{selectedYear}-{selectedYear + 1}";
						        }

						        private string GetGradeLevelForTemplate()
						        {
						            // The selected teacher class comes first, then the main view
						            // model; if both are null the result is an empty string.
						            var gradeLevel = GetSelectedTeacherClassRecordEntry()?.GradeLevel ?? _mainViewModel.GradeLevel ?? string.Empty;
						            var trimmed = gradeLevel.Trim();
						            // Strips a leading "Grade " in any case, so "Grade 7" becomes
						            // "7"; any other text is returned trimmed.
						            return trimmed.StartsWith("Grade ", StringComparison.OrdinalIgnoreCase)
						                ? trimmed["Grade ".Length..].Trim()
						                : trimmed;
						        }

						        private string GetSectionNameForTemplate()
						            => (GetSelectedTeacherClassRecordEntry()?.SectionName ?? _mainViewModel.SectionName ?? string.Empty).Trim();

						        /// <summary>
						        /// Returns an entry only while the teacher class picker is visible
						        /// and the stored index lies within ConfiguredClassRecordEntries.
						        /// Otherwise it returns null, and callers fall back to the main
						        /// view model.
						        /// </summary>
						        private ClassRecordEntry? GetSelectedTeacherClassRecordEntry()
						        {
						            if (!IsTeacherClassSelectionVisible ||
						                _classRecordViewModel == null ||
						                SelectedTeacherClass == null ||
						                SelectedTeacherClass.ClassIndex < 0 ||
						                SelectedTeacherClass.ClassIndex >= _classRecordViewModel.ConfiguredClassRecordEntries.Count)
						            {
						                return null;
						            }

						            return _classRecordViewModel.ConfiguredClassRecordEntries[SelectedTeacherClass.ClassIndex];
						        }

						        private string BuildProfileFullName()
						        {
						            // Blank or null parts are dropped before joining, so a missing
						            // middle initial leaves a single space between the names, and
						            // a null profile yields an empty string.
						            var fullName = CollapseWhitespace(string.Join(" ", new[]
						            {
						                _profileViewModel?.FirstName,
						                _profileViewModel?.MiddleInitial,
						                _profileViewModel?.LastName
						            }.Where(part => !string.IsNullOrWhiteSpace(part))));

						            return fullName;
						        }

					        /// <summary>
					        /// Text before the first comma is the last name and the rest is the
					        /// given name. If the given name has more than one word and its last
					        /// word looks like an initial, that word becomes the middle name. For
					        /// example "ab cd,  ef gh j." gives ("AB CD", "EF GH", "J.").
					        /// </summary>
					        private static (string LastName, string FirstName, string MiddleName) SplitLearnerNameForForm2(string? value)
					        {
					            var collapsed = CollapseWhitespace(value ?? string.Empty);
					            if (string.IsNullOrWhiteSpace(collapsed))
					            {
					                // Blank or null input yields three empty parts.
					                return (string.Empty, string.Empty, string.Empty);
					            }

					            var commaIndex = collapsed.IndexOf(',');
					            if (commaIndex < 0)
					            {
					                // Without a comma, the whole string is treated as the last
					                // name.
					                return (ToSf2NamePart(collapsed), string.Empty, string.Empty);
					            }

				            var lastName = collapsed[..commaIndex].Trim();
				            var givenName = collapsed[(commaIndex + 1)..].Trim();
				            var firstName = givenName;
				            var middleName = string.Empty;

				            var givenParts = givenName.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
				            // A one-word given name is never split, so "ab, j" keeps "J" as the
				            // first name.
				            if (givenParts.Count > 1 && LooksLikeMiddleInitial(givenParts[^1]))
				            {
				                middleName = givenParts[^1];
				                // Every given-name word except the last is joined back together as
				                // the first name.
				                firstName = string.Join(" ", givenParts.Take(givenParts.Count - 1));
				            }

				            return (
				                ToSf2NamePart(lastName),
				                ToSf2NamePart(firstName),
				                ToSf2NamePart(middleName));
				        }

				        /// <summary>
				        /// Accepts 1 to 3 letters once leading and trailing dots are trimmed,
				        /// provided the word ends with a dot or is a single letter. "B" and "B."
				        /// pass, "MA." passes, "Ann" fails for lacking a dot, and "M.A." fails
				        /// because its inner dot is not a letter.
				        /// </summary>
				        private static bool LooksLikeMiddleInitial(string value)
				        {
				            var cleaned = value.Trim();
				            var letters = cleaned.Trim('.').Replace(" ", string.Empty);
				            return letters.Length > 0
				                && letters.Length <= 3
				                && letters.All(char.IsLetter)
				                && (cleaned.EndsWith(".", StringComparison.Ordinal) || letters.Length == 1);
				        }

				        /// <summary>
				        /// The name is collapsed and then upper-cased with the invariant culture,
				        /// so it does not depend on the machine's locale.
				        /// </summary>
				        private static string ToSf2NamePart(string value)
				            => CollapseWhitespace(value).ToUpperInvariant();

				        /// <summary>
				        /// Splits on the space character only, so tabs and line breaks stay inside
				        /// words; null becomes an empty string.
				        /// </summary>
				        private static string CollapseWhitespace(string value)
				            => string.Join(" ", (value ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

			        private void WriteForm2Worksheet(IXLWorksheet worksheet)
			        {
			            // Columns follow from dayCount. With 30 days, the days fill columns 3 to
			            // 32, the Absent, Tardy and On Time totals fill 33 to 35, the info table
			            // starts at 37 after a one-column gap, and the summary fills 41 to 43.
			            var dayCount = GetSelectedMonthDayCount();
			            var disabledDayIndexes = GetDisabledDayIndexes(dayCount);
			            // Clamped so that a disabled set larger than the month cannot produce a
			            // negative count.
			            var activeDayCount = Math.Max(0, dayCount - disabledDayIndexes.Count);
			            var monthSectionStartColumn = 3;
			            var monthSectionEndColumn = monthSectionStartColumn + dayCount - 1;
				            var totalMonthStartColumn = monthSectionEndColumn + 1;
				            var totalMonthEndColumn = totalMonthStartColumn + 2;
				            var infoTableStartColumn = totalMonthEndColumn + 2;
				            var summaryStartColumn = infoTableStartColumn + 4;
				            var summaryEndColumn = summaryStartColumn + 2;
				            var infoTableStartRow = 2;
				            var infoTableFirstLabelRow = 4;
				            var firstStudentRow = 4;
			            var accentColor = XLColor.FromHtml(GetSelectedMonthAccent());

			            // The literals are the header row 1, day-label row 2 and check-all row 3,
			            // followed by the number column 1 and the name column 2.
			            WriteForm2HeaderRows(
			                worksheet,
			                dayCount,
			                disabledDayIndexes,
			                1,
			                2,
			                3,
			                1,
			                2,
			                monthSectionStartColumn,
			                totalMonthStartColumn);

			            WriteForm2AttendanceInfoTable(
			                worksheet,
			                dayCount,
			                activeDayCount,
			                infoTableStartRow,
			                infoTableStartColumn,
			                summaryStartColumn);

			            // Males are written first, then females. displayNumber is passed by
			            // reference, so numbering continues across both blocks; with 20 males in
			            // rows 4 to 23, the male total lands in row 24 and the first female is row
			            // 25, numbered 21.
			            var maleRows = AttendanceRows.Where(row => !row.IsFemale).ToList();
			            var femaleRows = AttendanceRows.Where(row => row.IsFemale).ToList();
			            var currentRow = firstStudentRow;
			            var displayNumber = 1;

			            currentRow = WriteForm2StudentRows(
			                worksheet,
			                maleRows,
			                currentRow,
			                ref displayNumber,
			                dayCount,
			                disabledDayIndexes,
			                monthSectionStartColumn,
			                totalMonthStartColumn);
				            // The post-increment writes the total at the current row, then moves
				            // on to the next free row.
				            WriteForm2GenderTotalRow(
				                worksheet,
				                currentRow++,
				                MaleStudentsLabel,
				                maleRows,
				                dayCount,
				                disabledDayIndexes,
			                monthSectionStartColumn,
			                totalMonthStartColumn);

				            currentRow = WriteForm2StudentRows(
				                worksheet,
				                femaleRows,
				                currentRow,
				                ref displayNumber,
				                dayCount,
				                disabledDayIndexes,
			                monthSectionStartColumn,
			                totalMonthStartColumn);
				            WriteForm2GenderTotalRow(
				                worksheet,
				                currentRow++,
				                FemaleStudentsLabel,
				                femaleRows,
				                dayCount,
				                disabledDayIndexes,
				                monthSectionStartColumn,
				                totalMonthStartColumn);
				            // The combined row does not advance currentRow, so currentRow ends on
				            // this last table row.
				            WriteForm2GenderTotalRow(
				                worksheet,
				                currentRow,
				                CombinedTotalPerDayLabel,
				                AttendanceRows.ToList(),
				                dayCount,
				                disabledDayIndexes,
				                monthSectionStartColumn,
				                totalMonthStartColumn);

				            // Styling reaches at least the last info-table label row, even when
				            // there are only a few students.
				            var lastTableRow = Math.Max(currentRow, infoTableFirstLabelRow + AttendanceInfoLabels.Length - 1);
				            ApplyForm2WorksheetStyles(
				                worksheet,
				                lastTableRow,
				                summaryEndColumn,
				                dayCount,
				                disabledDayIndexes,
				                accentColor,
				                1,
				                2,
				                3,
				                firstStudentRow,
				                monthSectionStartColumn,
				                totalMonthStartColumn,
				                totalMonthEndColumn,
				                infoTableStartColumn,
				                summaryStartColumn);
			        }

				        private void WriteForm2HeaderRows(
				            IXLWorksheet worksheet,
				            int dayCount,
			            HashSet<int> disabledDayIndexes,
			            int headerRow,
			            int dayHeaderRow,
			            int selectAllRow,
			            int numberColumn,
			            int nameColumn,
				            int firstDayColumn,
				            int totalMonthStartColumn)
				        {
				            // No. and the name header each span rows 1 to 2, and CHECK ALL spans
				            // both of those columns in row 3.
				            MergeAndSetValue(worksheet, headerRow, numberColumn, dayHeaderRow, numberColumn, "No.");
				            MergeAndSetValue(worksheet, headerRow, nameColumn, dayHeaderRow, nameColumn, "Name of Students");
				            MergeAndSetValue(worksheet, selectAllRow, numberColumn, selectAllRow, nameColumn, "CHECK ALL");

				            for (var day = 1; day <= dayCount; day++)
				            {
				                var dayColumn = firstDayColumn + day - 1;
				                worksheet.Cell(headerRow, dayColumn).Value = day;
			                worksheet.Cell(dayHeaderRow, dayColumn).Value = GetDayHeaderLabel(SelectedMonth, day);
			                // Disabled days are stored as zero-based indexes, hence day - 1; their
			                // check-all cell is left blank.
			                worksheet.Cell(selectAllRow, dayColumn).Value = disabledDayIndexes.Contains(day - 1) ? string.Empty : "Check";
				            }

				            // The monthly totals header spans its three columns, and the cell
				            // beneath those three in the check-all row is merged and left blank.
				            MergeAndSetValue(
				                worksheet,
				                headerRow,
				                totalMonthStartColumn,
				                headerRow,
				                totalMonthStartColumn + 2,
				                "Total for the Month");
				            worksheet.Cell(dayHeaderRow, totalMonthStartColumn).Value = "Absent";
				            worksheet.Cell(dayHeaderRow, totalMonthStartColumn + 1).Value = "Tardy";
				            worksheet.Cell(dayHeaderRow, totalMonthStartColumn + 2).Value = "On Time";
				            MergeAndSetValue(
				                worksheet,
				                selectAllRow,
				                totalMonthStartColumn,
				                selectAllRow,
				                totalMonthStartColumn + 2,
				                string.Empty);
				        }

				        /// <summary>
				        /// Merges four top cells across two rows for the month and class-day count,
				        /// writes the M/F/TOTAL summary header, then ten summary rows starting two
				        /// rows lower. Afterwards each row receives its label from
				        /// AttendanceInfoLabels, so label i must describe summary row i.
				        /// </summary>
				        private void WriteForm2AttendanceInfoTable(
				            IXLWorksheet worksheet,
				            int dayCount,
			            int activeDayCount,
			            int infoTableStartRow,
			            int infoTableStartColumn,
			            int summaryStartColumn)
			        {
			            // Each of the four columns is merged vertically before its value is set,
			            // so each value sits in the merged cell's top-left cell.
			            for (var offset = 0; offset < 4; offset++)
			            {
			                MergeAndSetValue(
			                    worksheet,
			                    infoTableStartRow,
			                    infoTableStartColumn + offset,
			                    infoTableStartRow + 1,
			                    infoTableStartColumn + offset,
			                    string.Empty);
			            }

			            worksheet.Cell(infoTableStartRow, infoTableStartColumn).Value = "Month:";
			            worksheet.Cell(infoTableStartRow, infoTableStartColumn + 1).Value = GetAttendanceInfoMonthHeader(SelectedMonth);
			            worksheet.Cell(infoTableStartRow, infoTableStartColumn + 2).Value = "No. of Days of Classes:";
			            worksheet.Cell(infoTableStartRow, infoTableStartColumn + 3).Value = activeDayCount;

			            MergeAndSetValue(
			                worksheet,
			                infoTableStartRow,
			                summaryStartColumn,
			                infoTableStartRow,
			                summaryStartColumn + 2,
			                "Summary");
			            worksheet.Cell(infoTableStartRow + 1, summaryStartColumn).Value = "M";
			            worksheet.Cell(infoTableStartRow + 1, summaryStartColumn + 1).Value = "F";
			            worksheet.Cell(infoTableStartRow + 1, summaryStartColumn + 2).Value = "TOTAL";

			            // The first summary row is row 4, the same as the first student row.
			            var firstSummaryRow = infoTableStartRow + 2;
			            WriteForm2SummaryRow(worksheet, firstSummaryRow, summaryStartColumn, GetJuneEnrollmentSummary());
			            WriteForm2SummaryRow(worksheet, firstSummaryRow + 1, summaryStartColumn, GetLateEnrollmentSummary(SelectedMonth));
			            WriteForm2SummaryRow(worksheet, firstSummaryRow + 2, summaryStartColumn, GetRegisteredLearnersSummary(SelectedMonth));

				            var enrollmentPercentage = GetEnrollmentPercentageSummary(SelectedMonth);
				            WriteForm2PercentageSummaryRow(
				                worksheet,
				                firstSummaryRow + 3,
				                summaryStartColumn,
				                enrollmentPercentage);

				            var averageDailyAttendance = GetAverageDailyAttendanceSummary(dayCount);
				            WriteForm2SummaryRow(worksheet, firstSummaryRow + 4, summaryStartColumn, averageDailyAttendance);

				            var attendancePercentage = GetAttendancePercentageSummary(dayCount);
				            WriteForm2PercentageSummaryRow(
				                worksheet,
				                firstSummaryRow + 5,
				                summaryStartColumn,
				                attendancePercentage);

				            WriteForm2SummaryRow(
				                worksheet,
				                firstSummaryRow + 6,
				                summaryStartColumn,
				                GetCarryForwardSummary(FiveConsecutiveAbsencesSummaryKey, SelectedMonth));
			            WriteForm2SummaryRow(
			                worksheet,
			                firstSummaryRow + 7,
			                summaryStartColumn,
			                GetCarryForwardSummary(DropOutSummaryKey, SelectedMonth));
			            WriteForm2SummaryRow(
			                worksheet,
			                firstSummaryRow + 8,
			                summaryStartColumn,
			                GetCarryForwardSummary(TransferredOutSummaryKey, SelectedMonth));
			            WriteForm2SummaryRow(
			                worksheet,
			                firstSummaryRow + 9,
			                summaryStartColumn,
				                GetCarryForwardSummary(TransferredInSummaryKey, SelectedMonth));

				            // Each label is merged across the four info columns of its own row,
				            // beside the matching summary values.
				            for (var labelIndex = 0; labelIndex < AttendanceInfoLabels.Length; labelIndex++)
				            {
				                var row = firstSummaryRow + labelIndex;
				                MergeAndSetValue(
				                    worksheet,
				                    row,
				                    infoTableStartColumn,
				                    row,
				                    infoTableStartColumn + 3,
				                    AttendanceInfoLabels[labelIndex]);
				            }
				        }

				        /// <summary>
				        /// Writes one row per learner and returns the next free row; an empty list
				        /// returns startRow unchanged, so the total row follows directly.
				        /// </summary>
				        private static int WriteForm2StudentRows(
				            IXLWorksheet worksheet,
				            IReadOnlyList<ClassAttendanceRow> rows,
				            int startRow,
			            ref int displayNumber,
			            int dayCount,
			            HashSet<int> disabledDayIndexes,
			            int firstDayColumn,
				            int totalMonthStartColumn)
				        {
				            for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
				            {
				                var attendanceRow = rows[rowIndex];
				                var worksheetRow = startRow + rowIndex;

				                // The shared counter is advanced here, so both gender blocks
				                // number continuously.
				                worksheet.Cell(worksheetRow, 1).Value = displayNumber++;
				                worksheet.Cell(worksheetRow, 2).Value = ToStudentNameTitleCase(attendanceRow.StudentName);

					                // Day indexes are zero-based and map to column firstDayColumn
					                // + day; disabled days are written as empty cells instead of
					                // marks.
					                for (var day = 0; day < dayCount; day++)
					                {
					                    if (disabledDayIndexes.Contains(day))
					                    {
					                        worksheet.Cell(worksheetRow, firstDayColumn + day).Value = string.Empty;
					                        continue;
					                    }

					                    worksheet.Cell(worksheetRow, firstDayColumn + day).Value = GetAttendanceDayMark(attendanceRow, day);
					                }

			                // The monthly counters receive the same day count and disabled set
			                // that were used for the day cells.
			                worksheet.Cell(worksheetRow, totalMonthStartColumn).Value = CountMonthlyAbsent(attendanceRow, dayCount, disabledDayIndexes);
			                worksheet.Cell(worksheetRow, totalMonthStartColumn + 1).Value = CountMonthlyTardy(attendanceRow, dayCount, disabledDayIndexes);
			                worksheet.Cell(worksheetRow, totalMonthStartColumn + 2).Value = CountMonthlyOnTime(attendanceRow, dayCount, disabledDayIndexes);
				            }

				            return startRow + rows.Count;
				        }

			        /// <summary>
			        /// Writes a labelled total row: per-day counts for each enabled day, the
			        /// per-learner monthly totals summed, then bold text on a light fill from
			        /// column 1 through the On Time column.
			        /// </summary>
			        private static void WriteForm2GenderTotalRow(
			            IXLWorksheet worksheet,
			            int worksheetRow,
			            string label,
			            IReadOnlyList<ClassAttendanceRow> rows,
			            int dayCount,
			            HashSet<int> disabledDayIndexes,
			            int firstDayColumn,
			            int totalMonthStartColumn)
			        {
			            MergeAndSetValue(worksheet, worksheetRow, 1, worksheetRow, 2, label);

			            for (var day = 0; day < dayCount; day++)
			            {
			                if (disabledDayIndexes.Contains(day))
			                {
			                    worksheet.Cell(worksheetRow, firstDayColumn + day).Value = string.Empty;
			                    continue;
			                }

			                // Per-day totals come from CountAttendanceForDay over the same rows
			                // that were passed in, which are males, females or all learners.
			                worksheet.Cell(worksheetRow, firstDayColumn + day).Value = CountAttendanceForDay(rows, day);
			            }

			            worksheet.Cell(worksheetRow, totalMonthStartColumn).Value = rows.Sum(row => CountMonthlyAbsent(row, dayCount, disabledDayIndexes));
			            worksheet.Cell(worksheetRow, totalMonthStartColumn + 1).Value = rows.Sum(row => CountMonthlyTardy(row, dayCount, disabledDayIndexes));
			            worksheet.Cell(worksheetRow, totalMonthStartColumn + 2).Value = rows.Sum(row => CountMonthlyOnTime(row, dayCount, disabledDayIndexes));

				            var totalRange = worksheet.Range(worksheetRow, 1, worksheetRow, totalMonthStartColumn + 2);
				            totalRange.Style.Font.Bold = true;
				            totalRange.Style.Fill.BackgroundColor = XLColor.FromHtml("#DCE8EC");
				        }
				    }
