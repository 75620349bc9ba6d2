/*
 * Fills a ClosedXML worksheet with a monthly attendance report in one of two ways. For a bundled
 * template, OpenForm2TemplateWorkbookStream copies the file into memory and strips its workbook
 * and sheet protection from the raw package XML. WriteForm2TemplateSummary then writes the summary
 * block and rewrites the total-row formulas, and ApplyForm2TemplateExportSettings sets up the page
 * and locks only the adviser name cell. For a generated sheet, WriteForm2Worksheet works out
 * column positions from the month's day count. It then writes the headers, the info and summary
 * table, the male rows and total, the female rows and total, and a combined total, before passing
 * the layout to styling. Name helpers turn learner and profile names into the uppercase parts the
 * form expects.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Xml.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using ClosedXML.Excel;
using CyreDor.Application.Models;

namespace CyreDor.Application.ViewModels;

public partial class ClassAttendanceViewModel : ObservableObject
{
    /// <summary>
    /// Writes into fixed template cells: the month header and class-day count go in row 136, and
    /// the ten summary rows go in rows 138 to 156, two rows apart. Each tuple lands in the three
    /// columns starting at Form2SummaryStartColumn. The total-row formulas are rewritten last,
    /// after all values are in place.
    /// </summary>
    private void WriteForm2TemplateSummary(IXLWorksheet worksheet, int dayCount, int activeDayCount)
    {
        worksheet.Cell("AG136").Value = GetAttendanceInfoMonthHeader(SelectedMonth);
        worksheet.Cell("AO136").Value = activeDayCount;

        // Overload resolution picks the int or double writer from the tuple type each summary
        // method returns.
        WriteForm2TemplateSummaryRow(worksheet, 138, GetJuneEnrollmentSummary());
        WriteForm2TemplateSummaryRow(worksheet, 140, GetLateEnrollmentSummary(SelectedMonth));
        WriteForm2TemplateSummaryRow(worksheet, 142, GetRegisteredLearnersSummary(SelectedMonth));
        WriteForm2TemplateSummaryRow(worksheet, 144, GetEnrollmentPercentageSummary(SelectedMonth), true);
        WriteForm2TemplateSummaryRow(worksheet, 146, GetAverageDailyAttendanceSummary(dayCount));
        WriteForm2TemplateSummaryRow(worksheet, 148, GetAttendancePercentageSummary(dayCount), true);
        WriteForm2TemplateSummaryRow(worksheet, 150, GetCarryForwardSummary(FiveConsecutiveAbsencesSummaryKey, SelectedMonth));
        WriteForm2TemplateSummaryRow(worksheet, 152, GetCarryForwardSummary(DropOutSummaryKey, SelectedMonth));
        WriteForm2TemplateSummaryRow(worksheet, 154, GetCarryForwardSummary(TransferredOutSummaryKey, SelectedMonth));
        WriteForm2TemplateSummaryRow(worksheet, 156, GetCarryForwardSummary(TransferredInSummaryKey, SelectedMonth));
        NormalizeForm2TotalRowFormulaRanges(worksheet);
    }

    /// <summary>
    /// Writes one male, female and total triple into three adjacent columns of the given row.
    /// </summary>
    private static void WriteForm2TemplateSummaryRow(
        IXLWorksheet worksheet,
        int row,
        (int Male, int Female, int Total) summary)
    {
        worksheet.Cell(row, Form2SummaryStartColumn).Value = summary.Male;
        worksheet.Cell(row, Form2SummaryStartColumn + 1).Value = summary.Female;
        worksheet.Cell(row, Form2SummaryStartColumn + 2).Value = summary.Total;
    }

    /// <summary>
    /// Writes the double-valued triple and applies a two-decimal number format to the three cells.
    /// </summary>
    private static void WriteForm2TemplateSummaryRow(
        IXLWorksheet worksheet,
        int row,
        (double Male, double Female, double Total) summary,
        bool isPercentage = false)
    {
        worksheet.Cell(row, Form2SummaryStartColumn).Value = summary.Male;
        worksheet.Cell(row, Form2SummaryStartColumn + 1).Value = summary.Female;
        worksheet.Cell(row, Form2SummaryStartColumn + 2).Value = summary.Total;
        string numberFormat = isPercentage ? "0.00" : "0.00";
        worksheet.Range(row, Form2SummaryStartColumn, row, Form2SummaryStartColumn + 2)
                 .Style.NumberFormat.Format = numberFormat;
    }

    /// <summary>
    /// Overwrites the template's per-day and monthly total formulas so each one spans exactly the
    /// rows from Form2MaleFirstRow to Form2MaleLastRow and from Form2FemaleFirstRow to
    /// Form2FemaleLastRow. The combined row is always the female total cell plus the male total
    /// cell of the same column.
    /// </summary>
    private static void NormalizeForm2TotalRowFormulaRanges(IXLWorksheet worksheet)
    {
        // Day columns count cells marked "p" with COUNTIF, which Excel matches without regard to
        // case. For column F the male formula reads COUNTIF(F{first}:F{last},"p").
        for (int column = 6; column <= Form2LastDayColumn; column++)
        {
            string columnLetter = XLHelper.GetColumnLetterFromNumber(column);
            worksheet.Cell(Form2MaleTotalRow, column).FormulaA1 =
                $"COUNTIF({columnLetter}{Form2MaleFirstRow}:{columnLetter}{Form2MaleLastRow},\"p\")";
            worksheet.Cell(Form2FemaleTotalRow, column).FormulaA1 =
                $"COUNTIF({columnLetter}{Form2FemaleFirstRow}:{columnLetter}{Form2FemaleLastRow},\"p\")";
            worksheet.Cell(Form2CombinedTotalRow, column).FormulaA1 =
                $"{columnLetter}{Form2FemaleTotalRow}+{columnLetter}{Form2MaleTotalRow}";
        }

        // The monthly total columns hold numbers per learner, so they are summed instead of
        // counted.
        for (int column = Form2AbsentColumn; column <= Form2PresentTotalColumn; column++)
        {
            string columnLetter = XLHelper.GetColumnLetterFromNumber(column);
            worksheet.Cell(Form2MaleTotalRow, column).FormulaA1 =
                $"SUM({columnLetter}{Form2MaleFirstRow}:{columnLetter}{Form2MaleLastRow})";
            worksheet.Cell(Form2FemaleTotalRow, column).FormulaA1 =
                $"SUM({columnLetter}{Form2FemaleFirstRow}:{columnLetter}{Form2FemaleLastRow})";
            worksheet.Cell(Form2CombinedTotalRow, column).FormulaA1 =
                $"{columnLetter}{Form2FemaleTotalRow}+{columnLetter}{Form2MaleTotalRow}";
        }
    }

    /// <summary>
    /// Prepares the sheet for printing and opening. It prints landscape, one page wide with any
    /// number of pages tall, with quarter-inch margins. It then locks the adviser name, removes
    /// frozen panes, and scrolls to and selects A1 so the file opens at the top-left.
    /// </summary>
    private static void ApplyForm2TemplateExportSettings(IXLWorksheet worksheet)
    {
        worksheet.PageSetup.PageOrientation = XLPageOrientation.Landscape;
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
    /// Unlocks every used cell and locks only Form2AdviserNameCell, then protects the sheet without
    /// a password while still allowing sorting. If the sheet already carries a password, it returns
    /// unchanged, because it cannot be unprotected here.
    /// </summary>
    private static void ProtectForm2AdviserName(IXLWorksheet worksheet)
    {
        if (worksheet.Protection.IsProtected)
        {
            if (worksheet.Protection.IsPasswordProtected)
            {
                return;
            }

            worksheet.Protection.Unprotect();
        }

        // RangeUsed returns null on an empty sheet, so unlocking is skipped in that case. Cells
        // outside the used range keep their existing locked state.
        IXLRange? usedRange = worksheet.RangeUsed(XLCellsUsedOptions.All);
        if (usedRange is not null)
        {
            usedRange.Style.Protection.Locked = false;
        }

        worksheet.Cell(Form2AdviserNameCell).Style.Protection.Locked = true;
        worksheet.Protect(XLProtectionAlgorithm.Algorithm.SimpleHash, XLSheetProtectionElements.Sort);
    }

    /// <summary>
    /// Returns an in-memory copy of the template with its protection removed and its position at
    /// zero, ready for XLWorkbook to load. The file on disk is never modified, and the caller owns
    /// and must dispose the stream.
    /// </summary>
    private static MemoryStream OpenForm2TemplateWorkbookStream(string templatePath)
    {
        byte[] templateBytes = File.ReadAllBytes(templatePath);
        var workbookStream = new MemoryStream();
        workbookStream.Write(templateBytes, 0, templateBytes.Length);
        // The zip reader and later the workbook loader both read from the start, so the position
        // is reset before each of them.
        workbookStream.Position = 0;
        RemoveForm2TemplateProtection(workbookStream);
        workbookStream.Position = 0;
        return workbookStream;
    }

    /// <summary>
    /// Opens the package in Update mode with leaveOpen so the MemoryStream survives disposal of the
    /// archive. Disposing the archive at the end of the method writes the rewritten entries back
    /// into the stream.
    /// </summary>
    private static void RemoveForm2TemplateProtection(Stream workbookStream)
    {
        using var archive = new ZipArchive(workbookStream, ZipArchiveMode.Update, leaveOpen: true);
        // ToList takes a snapshot because RemoveProtectionElements deletes and re-creates entries,
        // which would change Entries during enumeration.
        foreach (ZipArchiveEntry entry in archive.Entries.Where(entry =>
                     IsWorkbookProtectionEntry(entry.FullName) ||
                     IsWorksheetProtectionEntry(entry.FullName)).ToList())
        {
            string elementName = IsWorkbookProtectionEntry(entry.FullName)
                ? "workbookProtection"
                : "sheetProtection";
            RemoveProtectionElements(archive, entry, elementName);
        }
    }

    /// <summary>
    /// Matches only the workbook part, compared case-insensitively.
    /// </summary>
    private static bool IsWorkbookProtectionEntry(string entryName) =>
        string.Equals(entryName, "xl/workbook.xml", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Matches every XML part under xl/worksheets/, so a .rels file there does not match.
    /// </summary>
    private static bool IsWorksheetProtectionEntry(string entryName) =>
        entryName.StartsWith("xl/worksheets/", StringComparison.OrdinalIgnoreCase) &&
        entryName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Loads the entry's XML and removes every element whose local name equals elementLocalName,
    /// ignoring namespace and case. The entry is rewritten under the same name only if something
    /// was removed, so untouched parts keep their original bytes.
    /// </summary>
    private static void RemoveProtectionElements(
        ZipArchive archive,
        ZipArchiveEntry entry,
        string elementLocalName)
    {
        XDocument document;
        using (var sourceStream = entry.Open())
        using (var reader = new StreamReader(sourceStream))
        {
            document = XDocument.Load(reader, LoadOptions.PreserveWhitespace);
        }

        // The matches are collected into a list first, because removing elements while Descendants
        // is still being enumerated would disturb the walk.
        List<XElement> protectionElements = document
            .Descendants()
            .Where(element => string.Equals(element.Name.LocalName, elementLocalName, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (protectionElements.Count == 0)
        {
            return;
        }

        foreach (XElement protectionElement in protectionElements)
        {
            protectionElement.Remove();
        }

        string entryName = entry.FullName;
        // An entry cannot be truncated in place, so it is deleted and re-created with the same
        // full name before the edited document is saved.
        entry.Delete();
        using var destinationStream = archive.CreateEntry(entryName, CompressionLevel.Optimal).Open();
        // The writer is declared after the stream, so it is disposed first and flushes its buffer
        // before the entry stream closes.
        using var destinationWriter = new StreamWriter(destinationStream);
        document.Save(destinationWriter, SaveOptions.DisableFormatting);
    }

    /// <summary>
    /// Resolves the template from a Templates folder beside the application binaries.
    /// </summary>
    private static string GetForm2TemplatePath()
    {
        return Path.Combine(AppContext.BaseDirectory, "Templates", Form2TemplateFileName);
    }

    private static string GetAttendanceSheetTemplatePath()
    {
        return Path.Combine(AppContext.BaseDirectory, "Templates", AttendanceSheetTemplateFileName);
    }

    /// <summary>
    /// Prefers a sheet named Sheet1 in any case and otherwise takes the last sheet. Last throws if
    /// the workbook has no worksheets.
    /// </summary>
    private static IXLWorksheet GetForm2TemplateWorksheet(XLWorkbook workbook)
    {
        return workbook.Worksheets.FirstOrDefault(sheet =>
            string.Equals(sheet.Name, "Sheet1", StringComparison.OrdinalIgnoreCase))
            ?? workbook.Worksheets.Last();
    }

    /// <summary>
    /// Parses SelectedMonth as an invariant-culture "MMM yyyy" value. "Aug 2024" gives ("AUGUST",
    /// 2024). On any other format it falls back to the month header text and the current calendar
    /// year.
    /// </summary>
    private (string Month, int Year) GetSelectedMonthParts()
    {
        if (DateTime.TryParseExact(
                SelectedMonth.Trim(),
                "MMM yyyy",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out DateTime monthDate))
        {
            return (monthDate.ToString("MMMM", CultureInfo.InvariantCulture).ToUpperInvariant(), monthDate.Year);
        }

        return (GetAttendanceInfoMonthHeader(SelectedMonth), DateTime.Today.Year);
    }

    /// <summary>
    /// A non-blank school year from the profile wins. Otherwise the start year is inferred from the
    /// month, with June or later starting a new school year. "Aug 2024" gives "2024-2025" and "Mar
    /// 2025" also gives "2024-2025". If the month does not parse, the label is built from
    /// selectedYear.
    /// </summary>
    private string GetSchoolYearLabel(int selectedYear)
    {
        string? profileSchoolYear = _profileViewModel?.SchoolYear?.Trim();
        if (!string.IsNullOrWhiteSpace(profileSchoolYear))
        {
            return profileSchoolYear;
        }

        if (DateTime.TryParseExact(
                SelectedMonth.Trim(),
                "MMM yyyy",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out DateTime monthDate))
        {
            int startYear = monthDate.Month >= 6 ? monthDate.Year : monthDate.Year - 1;
            return $"{startYear}-{startYear + 1}";
        }

        return $"{selectedYear}-{selectedYear + 1}";
    }

    private string GetGradeLevelForTemplate()
    {
        // The selected class entry takes priority over the main view model's value, and a null
        // from both becomes an empty string.
        string gradeLevel = (GetSelectedTeacherClassRecordEntry()?.GradeLevel ??
                             _mainViewModel.GradeLevel ??
                             string.Empty).Trim();
        // Drops a leading "Grade " prefix in any case, so "Grade 7" becomes "7" and "7" stays "7".
        if (gradeLevel.StartsWith("Grade ", StringComparison.OrdinalIgnoreCase))
        {
            return gradeLevel["Grade ".Length..].Trim();
        }

        return gradeLevel;
    }

    private string GetSectionNameForTemplate()
    {
        return (GetSelectedTeacherClassRecordEntry()?.SectionName ??
                _mainViewModel.SectionName ??
                string.Empty).Trim();
    }

    /// <summary>
    /// Returns null unless the teacher class picker is visible, both objects exist, and ClassIndex
    /// lies inside ConfiguredClassRecordEntries. This keeps the indexer from throwing on a stale or
    /// negative index.
    /// </summary>
    private ClassRecordEntry? GetSelectedTeacherClassRecordEntry()
    {
        if (!IsTeacherClassSelectionVisible ||
            _classRecordViewModel is null ||
            SelectedTeacherClass is null ||
            SelectedTeacherClass.ClassIndex < 0 ||
            SelectedTeacherClass.ClassIndex >= _classRecordViewModel.ConfiguredClassRecordEntries.Count)
        {
            return null;
        }

        return _classRecordViewModel.ConfiguredClassRecordEntries[SelectedTeacherClass.ClassIndex];
    }

    /// <summary>
    /// Joins first name, middle initial and last name, skipping null or blank parts. A missing
    /// profile view model yields an empty string.
    /// </summary>
    private string BuildProfileFullName()
    {
        var parts = new[]
        {
            _profileViewModel?.FirstName,
            _profileViewModel?.MiddleInitial,
            _profileViewModel?.LastName
        };

        return CollapseWhitespace(string.Join(" ", parts.Where(part => !string.IsNullOrWhiteSpace(part))));
    }

    /// <summary>
    /// Splits a learner name into uppercase last, first and middle parts. With a comma, "Doe, Jane
    /// Q." gives ("DOE", "JANE", "Q."). Without a comma, the whole name becomes the last name, so
    /// "Jane Doe" gives ("JANE DOE", "", ""). Blank input gives three empty strings.
    /// </summary>
    private static (string LastName, string FirstName, string MiddleName) SplitLearnerNameForForm2(string value)
    {
        string name = CollapseWhitespace(value ?? string.Empty);
        if (string.IsNullOrWhiteSpace(name))
        {
            return (string.Empty, string.Empty, string.Empty);
        }

        int commaIndex = name.IndexOf(',');
        if (commaIndex >= 0)
        {
            string lastName = name[..commaIndex].Trim();
            string givenNames = name[(commaIndex + 1)..].Trim();
            string firstName = givenNames;
            string middleName = string.Empty;
            var givenParts = givenNames.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            // The last given word is taken as a middle name only when at least one other word
            // remains for the first name and the word passes LooksLikeMiddleInitial. "Doe, Mary
            // Ann" keeps "MARY ANN" as the first name.
            if (givenParts.Count > 1 && LooksLikeMiddleInitial(givenParts[^1]))
            {
                middleName = givenParts[^1];
                firstName = string.Join(" ", givenParts.Take(givenParts.Count - 1));
            }

            return (ToSf2NamePart(lastName), ToSf2NamePart(firstName), ToSf2NamePart(middleName));
        }

        return (ToSf2NamePart(name), string.Empty, string.Empty);
    }

    /// <summary>
    /// Accepts one to three letters once dots and spaces are removed, and requires a trailing dot
    /// unless there is a single letter. "Q", "Q." and "Ma." pass, while "Lee" and "Q1." fail.
    /// </summary>
    private static bool LooksLikeMiddleInitial(string value)
    {
        string trimmed = value.Trim();
        string letters = trimmed.Trim('.').Replace(" ", string.Empty);
        return letters.Length > 0 &&
               letters.Length <= 3 &&
               letters.All(char.IsLetter) &&
               (trimmed.EndsWith(".", StringComparison.Ordinal) || letters.Length == 1);
    }

    private static string ToSf2NamePart(string value)
    {
        return CollapseWhitespace(value).ToUpperInvariant();
    }

    /// <summary>
    /// Only the space character separates parts. TrimEntries also trims other whitespace from each
    /// part's ends, so "  A   B " becomes "A B", and null becomes an empty string.
    /// </summary>
    private static string CollapseWhitespace(string value)
    {
        return string.Join(" ", (value ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }

    /// <summary>
    /// Builds the generated report layout from the month's day count. With 31 days, the day columns
    /// run from 3 to 33, the month totals start at 34, the info table at 38 and the summary at 42,
    /// and the last column is 44. Rows 1 to 3 hold the headers, and learners start at row 4.
    /// </summary>
    private void WriteForm2Worksheet(IXLWorksheet worksheet)
    {
        int dayCount = GetSelectedMonthDayCount();
        // Disabled day indexes are zero-based and are blanked everywhere instead of being counted.
        HashSet<int> disabledDayIndexes = GetDisabledDayIndexes(dayCount);
        // Clamps at zero, so a disabled set larger than the day count never yields a negative
        // number of class days.
        int activeDayCount = Math.Max(0, dayCount - disabledDayIndexes.Count);

        const int headerRow = 1;
        const int dayHeaderRow = 2;
        const int selectAllRow = 3;
        const int firstStudentRow = 4;
        const int numberColumn = 1;
        const int nameColumn = 2;
        const int firstDayColumn = 3;
        int totalMonthStartColumn = firstDayColumn + dayCount;
        int totalSchoolYearStartColumn = totalMonthStartColumn + 2;
        int infoTableStartColumn = totalSchoolYearStartColumn + 2;
        int summaryStartColumn = infoTableStartColumn + 4;
        int lastColumn = summaryStartColumn + 2;
        int infoTableStartRow = 2;
        int infoLabelStartRow = 4;
        int worksheetRow = 4;
        // Passed by ref, so female numbering continues where male numbering stopped: with three
        // males, the first female is number 4.
        int displayNumber = 1;
        var accentColor = XLColor.FromHtml(GetSelectedMonthAccent());

        WriteForm2HeaderRows(
            worksheet,
            dayCount,
            disabledDayIndexes,
            headerRow,
            dayHeaderRow,
            selectAllRow,
            numberColumn,
            nameColumn,
            firstDayColumn,
            totalMonthStartColumn);
        WriteForm2AttendanceInfoTable(
            worksheet,
            dayCount,
            activeDayCount,
            infoTableStartRow,
            infoTableStartColumn,
            summaryStartColumn);

        var maleRows = AttendanceRows.Where(row => !row.IsFemale).ToList();
        var femaleRows = AttendanceRows.Where(row => row.IsFemale).ToList();

        worksheetRow = WriteForm2StudentRows(worksheet, maleRows, worksheetRow, ref displayNumber, dayCount, disabledDayIndexes, firstDayColumn, totalMonthStartColumn);
        // The post-increment puts the male total directly under the last male row and moves the
        // cursor to the next row for the female rows.
        WriteForm2GenderTotalRow(worksheet, worksheetRow++, MaleStudentsLabel, maleRows, dayCount, disabledDayIndexes, firstDayColumn, totalMonthStartColumn);

        worksheetRow = WriteForm2StudentRows(worksheet, femaleRows, worksheetRow, ref displayNumber, dayCount, disabledDayIndexes, firstDayColumn, totalMonthStartColumn);
        WriteForm2GenderTotalRow(worksheet, worksheetRow++, FemaleStudentsLabel, femaleRows, dayCount, disabledDayIndexes, firstDayColumn, totalMonthStartColumn);
        // The combined row counts every learner. worksheetRow is not advanced after it, so it
        // stays the last data row.
        WriteForm2GenderTotalRow(worksheet, worksheetRow, CombinedTotalPerDayLabel, AttendanceRows.ToList(), dayCount, disabledDayIndexes, firstDayColumn, totalMonthStartColumn);

        // When there are few learners, the info labels that start at row 4 can reach further down
        // than the student rows. Taking the maximum keeps styling over both.
        int lastUsedRow = Math.Max(worksheetRow, infoLabelStartRow + AttendanceInfoLabels.Length - 1);
        ApplyForm2WorksheetStyles(
            worksheet,
            lastUsedRow,
            lastColumn,
            dayCount,
            disabledDayIndexes,
            accentColor,
            headerRow,
            dayHeaderRow,
            selectAllRow,
            firstStudentRow,
            firstDayColumn,
            totalMonthStartColumn,
            totalSchoolYearStartColumn,
            infoTableStartColumn,
            summaryStartColumn);
    }

    /// <summary>
    /// Writes the three header rows: merged No. and name headers over rows 1 and 2, a CHECK ALL
    /// cell, one-based day numbers with their labels, and the Absent, Tardy and On Time block under
    /// a merged title.
    /// </summary>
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
        MergeAndSetValue(worksheet, headerRow, numberColumn, dayHeaderRow, numberColumn, "No.");
        MergeAndSetValue(worksheet, headerRow, nameColumn, dayHeaderRow, nameColumn, "Name of Students");
        MergeAndSetValue(worksheet, selectAllRow, numberColumn, selectAllRow, nameColumn, "CHECK ALL");

        for (int index = 1; index <= dayCount; index++)
        {
            int column = firstDayColumn + index - 1;
            worksheet.Cell(headerRow, column).Value = index;
            worksheet.Cell(dayHeaderRow, column).Value = GetDayHeaderLabel(SelectedMonth, index);
            // The loop counter is one-based while disabled indexes are zero-based, hence index -
            // 1. Disabled days get no "Check" marker.
            worksheet.Cell(selectAllRow, column).Value = disabledDayIndexes.Contains(index - 1) ? string.Empty : "Check";
        }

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
        MergeAndSetValue(worksheet, selectAllRow, totalMonthStartColumn, selectAllRow, totalMonthStartColumn + 2, string.Empty);
    }

    /// <summary>
    /// Lays out the month and class-day cells, merging each of the four header cells over two rows.
    /// Below them it writes the merged Summary header with M, F and TOTAL, then ten summary rows
    /// from infoTableStartRow + 2. Each row's label is merged across the four info columns to the
    /// left of its values.
    /// </summary>
    private void WriteForm2AttendanceInfoTable(
        IXLWorksheet worksheet,
        int dayCount,
        int activeDayCount,
        int infoTableStartRow,
        int infoTableStartColumn,
        int summaryStartColumn)
    {
        for (int offset = 0; offset < 4; offset++)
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
            summaryStartColumn + 3 - 1,
            "Summary");
        worksheet.Cell(infoTableStartRow + 1, summaryStartColumn).Value = "M";
        worksheet.Cell(infoTableStartRow + 1, summaryStartColumn + 1).Value = "F";
        worksheet.Cell(infoTableStartRow + 1, summaryStartColumn + 2).Value = "TOTAL";

        int summaryStartRow = infoTableStartRow + 2;
        WriteForm2SummaryRow(worksheet, summaryStartRow, summaryStartColumn, GetJuneEnrollmentSummary());
        WriteForm2SummaryRow(worksheet, summaryStartRow + 1, summaryStartColumn, GetLateEnrollmentSummary(SelectedMonth));
        WriteForm2SummaryRow(worksheet, summaryStartRow + 2, summaryStartColumn, GetRegisteredLearnersSummary(SelectedMonth));
        var enrollmentPercentage = GetEnrollmentPercentageSummary(SelectedMonth);
        WriteForm2PercentageSummaryRow(
            worksheet,
            summaryStartRow + 3,
            summaryStartColumn,
            enrollmentPercentage);
        var averageAttendance = GetAverageDailyAttendanceSummary(dayCount);
        WriteForm2SummaryRow(
            worksheet,
            summaryStartRow + 4,
            summaryStartColumn,
            averageAttendance);
        var attendancePercentage = GetAttendancePercentageSummary(dayCount);
        WriteForm2PercentageSummaryRow(
            worksheet,
            summaryStartRow + 5,
            summaryStartColumn,
            attendancePercentage);
        WriteForm2SummaryRow(worksheet, summaryStartRow + 6, summaryStartColumn, GetCarryForwardSummary(FiveConsecutiveAbsencesSummaryKey, SelectedMonth));
        WriteForm2SummaryRow(worksheet, summaryStartRow + 7, summaryStartColumn, GetCarryForwardSummary(DropOutSummaryKey, SelectedMonth));
        WriteForm2SummaryRow(worksheet, summaryStartRow + 8, summaryStartColumn, GetCarryForwardSummary(TransferredOutSummaryKey, SelectedMonth));
        WriteForm2SummaryRow(worksheet, summaryStartRow + 9, summaryStartColumn, GetCarryForwardSummary(TransferredInSummaryKey, SelectedMonth));

        // Labels are placed by index on the same rows as the summary values, so
        // AttendanceInfoLabels must stay in the order of the summary calls above.
        for (int index = 0; index < AttendanceInfoLabels.Length; index++)
        {
            int worksheetRow = summaryStartRow + index;
            MergeAndSetValue(
                worksheet,
                worksheetRow,
                infoTableStartColumn,
                worksheetRow,
                infoTableStartColumn + 4 - 1,
                AttendanceInfoLabels[index]);
        }
    }

    /// <summary>
    /// Writes one worksheet row per learner: a running number, the title-cased name, a mark for
    /// each enabled day, and the monthly absent, tardy and on-time counts. Returns the first row
    /// after the block, which is startRow when the list is empty.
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
        for (int index = 0; index < rows.Count; index++)
        {
            var row = rows[index];
            int worksheetRow = startRow + index;
            worksheet.Cell(worksheetRow, 1).Value = displayNumber++;
            worksheet.Cell(worksheetRow, 2).Value = ToStudentNameTitleCase(row.StudentName);

            for (int dayIndex = 0; dayIndex < dayCount; dayIndex++)
            {
                if (disabledDayIndexes.Contains(dayIndex))
                {
                    // An empty string is written explicitly, so a disabled day's cell is cleared
                    // even if the sheet already held a value there.
                    worksheet.Cell(worksheetRow, firstDayColumn + dayIndex).Value = string.Empty;
                    continue;
                }

                worksheet.Cell(worksheetRow, firstDayColumn + dayIndex).Value = GetAttendanceDayMark(row, dayIndex);
            }

            worksheet.Cell(worksheetRow, totalMonthStartColumn).Value = CountMonthlyAbsent(row, dayCount, disabledDayIndexes);
            worksheet.Cell(worksheetRow, totalMonthStartColumn + 1).Value = CountMonthlyTardy(row, dayCount, disabledDayIndexes);
            worksheet.Cell(worksheetRow, totalMonthStartColumn + 2).Value = CountMonthlyOnTime(row, dayCount, disabledDayIndexes);
        }

        return startRow + rows.Count;
    }

    /// <summary>
    /// Writes a merged label over the first two columns, the per-day count of attendance for the
    /// given learners on each enabled day, and the monthly totals summed over those learners. It
    /// then bolds and shades the row from column 1 through the On Time column.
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

        for (int dayIndex = 0; dayIndex < dayCount; dayIndex++)
        {
            if (disabledDayIndexes.Contains(dayIndex))
            {
                worksheet.Cell(worksheetRow, firstDayColumn + dayIndex).Value = string.Empty;
                continue;
            }

            worksheet.Cell(worksheetRow, firstDayColumn + dayIndex).Value = CountAttendanceForDay(rows, dayIndex);
        }

        // Each learner's monthly count skips the disabled days, the same way as in the student
        // rows, so these totals equal the sums of the cells above.
        worksheet.Cell(worksheetRow, totalMonthStartColumn).Value = rows.Sum(row => CountMonthlyAbsent(row, dayCount, disabledDayIndexes));
        worksheet.Cell(worksheetRow, totalMonthStartColumn + 1).Value = rows.Sum(row => CountMonthlyTardy(row, dayCount, disabledDayIndexes));
        worksheet.Cell(worksheetRow, totalMonthStartColumn + 2).Value = rows.Sum(row => CountMonthlyOnTime(row, dayCount, disabledDayIndexes));

        IXLRange totalRowRange = worksheet.Range(worksheetRow, 1, worksheetRow, totalMonthStartColumn + 2);
        totalRowRange.Style.Font.Bold = true;
        totalRowRange.Style.Fill.BackgroundColor = XLColor.FromHtml("#DCE8EC");
    }
}
