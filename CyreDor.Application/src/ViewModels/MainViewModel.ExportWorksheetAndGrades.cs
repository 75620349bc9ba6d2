/*
 * Builds the Excel class-record export for a single quarter with ClosedXML, and adjusts an Open
 * XML workbook so Excel recalculates it when opened. WriteClassRecordExportWorksheet writes the
 * title rows, the component header blocks, the highest-score and graded rows, and then a row for
 * each student, grouped by gender. It uses the quarter switches to pick this view model's
 * per-quarter header rows and each student's per-quarter score collections. Initial grades are
 * summed from weighted-score slots in those collections and then passed on for transmutation.
 * Additional grades live in two places: a dictionary keyed by class index and quarter prefix, or
 * slot 0 of a student's per-quarter extra collection.
 */
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using CyreDor.Application.Collections;
using CyreDor.Core.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Animation;

namespace CyreDor.Application.ViewModels;
public partial class MainViewModel : ObservableObject
{
    private static string GetClassRecordGradesheetTemplatePath()
    {
        // The path is built from the application base directory, so it does not depend on the
        // current working directory.
        return Path.Combine(AppContext.BaseDirectory, "Templates", ClassRecordGradesheetTemplateFileName);
    }

    /// <summary>
    /// A blank or null value on the selected class falls back to this view model's GradeLevel or
    /// SectionName. For example, grade level "Gr. 10" with section " A " gives "Grade 10 - A". A
    /// blank section gives "Grade 10". A blank grade level returns only the trimmed section, which
    /// may be empty.
    /// </summary>
    private string BuildClassRecordTemplateGradeSection(ClassRecordEntry selectedClass)
    {
        var gradeLevel = selectedClass?.GradeLevel;
        var section = selectedClass?.SectionName;

        if (string.IsNullOrWhiteSpace(gradeLevel))
        {
            gradeLevel = GradeLevel;
        }

        if (string.IsNullOrWhiteSpace(section))
        {
            section = SectionName;
        }

        // Stripping any "Grade" or "Gr." prefix here keeps the "Grade " added below from being
        // doubled, as in "Grade Grade 7".
        gradeLevel = NormalizeGradeLevelText(gradeLevel);
        section = section?.Trim() ?? string.Empty;

        if (string.IsNullOrWhiteSpace(gradeLevel))
        {
            return section;
        }

        return string.IsNullOrWhiteSpace(section)
            ? $"Grade {gradeLevel}"
            : $"Grade {gradeLevel} - {section}";
    }

    /// <summary>
    /// quarterIndex is zero-based, so with a blank label index 0 gives "TERM 1". A non-blank label
    /// is trimmed and upper-cased instead.
    /// </summary>
    private static string GetClassRecordTemplateTermTitle(int quarterIndex, string quarterLabel)
    {
        if (!string.IsNullOrWhiteSpace(quarterLabel))
        {
            return quarterLabel.Trim().ToUpperInvariant();
        }

        return $"TERM {quarterIndex + 1}";
    }

    /// <summary>
    /// Only the first matching prefix is removed, and the match ignores case. For example, "  grade
    /// 7 " trims to "grade   7", loses "grade" and becomes "7". "Gr.7" becomes "7" as well.
    /// </summary>
    private static string NormalizeGradeLevelText(string gradeLevel)
    {
        var text = (gradeLevel ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        foreach (var prefix in new[] { "Grade", "Gr." })
        {
            if (text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                text = text[prefix.Length..].Trim();
                break;
            }
        }

        // Splitting on single spaces with RemoveEmptyEntries collapses runs of spaces into one, so
        // "7   A" becomes "7 A".
        return string.Join(" ", text.Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Deleting the calculation chain makes Excel rebuild it on load instead of relying on one that
    /// may not match the edited cells. Each worksheet has its data validations and page setup
    /// repaired and is saved. The workbook is then set to calculate automatically, with a full
    /// calculation on load.
    /// </summary>
    private static void NormalizeWorkbookForExcelRecalculation(SpreadsheetDocument document)
    {
        var workbookPart = document.WorkbookPart;
        if (workbookPart == null)
        {
            return;
        }

        if (workbookPart.CalculationChainPart != null)
        {
            workbookPart.DeletePart(workbookPart.CalculationChainPart);
        }

        foreach (var worksheetPart in workbookPart.WorksheetParts)
        {
            RemoveInvalidDataValidations(worksheetPart.Worksheet);
            NormalizeInvalidPageSetup(worksheetPart.Worksheet);
            worksheetPart.Worksheet.Save();
        }

        // The workbook schema fixes the order of child elements, so a new calcPr goes after
        // definedNames when present, otherwise after sheets, and is appended only as a last
        // resort.
        var calculationProperties = workbookPart.Workbook.CalculationProperties;
        if (calculationProperties == null)
        {
            calculationProperties = new CalculationProperties();

            var definedNames = workbookPart.Workbook.DefinedNames;
            if (definedNames != null)
            {
                workbookPart.Workbook.InsertAfter(calculationProperties, definedNames);
            }
            else if (workbookPart.Workbook.Sheets != null)
            {
                workbookPart.Workbook.InsertAfter(calculationProperties, workbookPart.Workbook.Sheets);
            }
            else
            {
                workbookPart.Workbook.AppendChild(calculationProperties);
            }
        }

        calculationProperties.CalculationMode = CalculateModeValues.Auto;
        calculationProperties.ForceFullCalculation = true;
        calculationProperties.FullCalculationOnLoad = true;
        workbookPart.Workbook.Save();
    }

    /// <summary>
    /// A DataValidation whose sqref is blank covers no cells, so it is removed. The ToList
    /// snapshots allow removal while looping. A container left with no validations is removed
    /// entirely. Otherwise its count attribute is rewritten only when something was removed, so
    /// untouched containers keep their original count.
    /// </summary>
    private static void RemoveInvalidDataValidations(Worksheet worksheet)
    {
        foreach (var dataValidations in worksheet.Descendants<DataValidations>().ToList())
        {
            var removedAny = false;
            foreach (var dataValidation in dataValidations.Elements<DataValidation>().ToList())
            {
                if (string.IsNullOrWhiteSpace(dataValidation.SequenceOfReferences?.InnerText))
                {
                    dataValidation.Remove();
                    removedAny = true;
                }
            }

            var remaining = dataValidations.Elements<DataValidation>().LongCount();
            if (remaining == 0)
            {
                dataValidations.Remove();
                continue;
            }

            if (removedAny)
            {
                dataValidations.Count = (uint)remaining;
            }
        }
    }

    /// <summary>
    /// The property pattern matches only a DPI attribute that is present and equal to 0, which is
    /// replaced with 300. Absent attributes are left unset.
    /// </summary>
    private static void NormalizeInvalidPageSetup(Worksheet worksheet)
    {
        foreach (var pageSetup in worksheet.Descendants<PageSetup>())
        {
            if (pageSetup.HorizontalDpi is { Value: 0 })
            {
                pageSetup.HorizontalDpi = 300;
            }

            if (pageSetup.VerticalDpi is { Value: 0 })
            {
                pageSetup.VerticalDpi = 300;
            }
        }
    }

    /// <summary>
    /// Component values start at column 3. Each header block takes its score columns plus TOTAL, PS
    /// and WS, so the first block (10 scores) covers columns 3 to 15, which is why the second block
    /// starts at 16. The grade columns follow ClassRecordComponentColumnCount columns after column
    /// 3.
    /// </summary>
    private void WriteClassRecordExportWorksheet(
        IXLWorksheet worksheet,
        IReadOnlyList<Student> students,
        int quarterIndex,
        string quarterLabel,
        ClassRecordEntry selectedClass)
    {
        var componentHeaders = new[]
        {
            ClassRecordComponent1Header,
            ClassRecordComponent2Header,
            ClassRecordComponent3Header
        };

        worksheet.Cell(1, 1).Value = "Class Record";
        worksheet.Cell(1, 1).Style.Font.Bold = true;
        worksheet.Cell(1, 1).Style.Font.FontSize = 16;
        worksheet.Cell(2, 1).Value = quarterLabel;
        worksheet.Cell(3, 1).Value = BuildClassRecordExportClassLabel(selectedClass);

        worksheet.Cell(5, 1).Value = "No.";
        worksheet.Cell(5, 2).Value = "Learners' Names";

        var firstComponentColumn = 3;
        WriteClassRecordComponentExportHeader(worksheet, firstComponentColumn, componentHeaders[0], 10);
        WriteClassRecordComponentExportHeader(worksheet, firstComponentColumn + 13, componentHeaders[1], 10);
        WriteClassRecordComponentExportHeader(
            worksheet,
            firstComponentColumn + ClassRecordSummaryRemarkColumn,
            componentHeaders[2],
            3,
            ClassRecordQuarterlyAssessmentScoreLabels);

        var initialGradeColumn = firstComponentColumn + ClassRecordComponentColumnCount;
        var finalGradeColumn = initialGradeColumn + 1;
        var descriptorColumn = finalGradeColumn + 1;
        var additionalGradeColumn = descriptorColumn + 1;
        // The additional-grade column exists only when that feature is enabled, and lastDataColumn
        // bounds every merge, fill and border written below.
        var lastDataColumn = IsClassRecordAdditionalGradeEnabled ? additionalGradeColumn : descriptorColumn;
        var quarterPrefix = GetClassRecordQuarterPrefix(quarterIndex);

        // Each grade header is merged across rows 5 and 6 so it lines up with the two-row
        // component headers.
        worksheet.Cell(5, initialGradeColumn).Value = "Initial Grade";
        worksheet.Range(5, initialGradeColumn, 6, initialGradeColumn).Merge();
        worksheet.Cell(5, finalGradeColumn).Value = ClassRecordFinalGradeHeader;
        worksheet.Range(5, finalGradeColumn, 6, finalGradeColumn).Merge();
        worksheet.Cell(5, descriptorColumn).Value = "DESCRIPTOR";
        worksheet.Range(5, descriptorColumn, 6, descriptorColumn).Merge();

        if (IsClassRecordAdditionalGradeEnabled)
        {
            worksheet.Cell(5, additionalGradeColumn).Value = "Additional Grade";
            worksheet.Range(5, additionalGradeColumn, 6, additionalGradeColumn).Merge();
        }

        worksheet.Range(5, initialGradeColumn, 6, lastDataColumn).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        worksheet.Range(5, initialGradeColumn, 6, lastDataColumn).Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

        WriteClassRecordExportValueRow(
            worksheet,
            7,
            "HIGHEST POSSIBLE SCORE",
            GetClassRecordHeaderRowForQuarter(quarterIndex),
            lastDataColumn);

        WriteClassRecordExportGradedRow(
            worksheet,
            8,
            "GRADED",
            GetClassRecordGradedRowForQuarter(quarterIndex),
            lastDataColumn);

        // Data rows start at 9, after the highest-score row (7) and the graded row (8).
        var row = 9;
        WriteClassRecordGenderLabelRow(worksheet, row++, "MALE", lastDataColumn);

        var number = 1;
        // Male learners are written first and female learners second, each in input-list order.
        // The shared counter keeps the numbering running across both groups instead of restarting
        // at 1 for females.
        foreach (var student in students.Where(student => !student.IsFemale))
        {
            WriteClassRecordStudentExportRow(
                worksheet,
                row++,
                number++,
                student,
                quarterIndex,
                quarterPrefix,
                initialGradeColumn,
                finalGradeColumn,
                descriptorColumn,
                IsClassRecordAdditionalGradeEnabled ? additionalGradeColumn : null);
        }

        WriteClassRecordGenderLabelRow(worksheet, row++, "FEMALE", lastDataColumn);

        foreach (var student in students.Where(student => student.IsFemale))
        {
            WriteClassRecordStudentExportRow(
                worksheet,
                row++,
                number++,
                student,
                quarterIndex,
                quarterPrefix,
                initialGradeColumn,
                finalGradeColumn,
                descriptorColumn,
                IsClassRecordAdditionalGradeEnabled ? additionalGradeColumn : null);
        }

        // The bordered range runs from the header row 5 down to the last row written.
        var usedRange = worksheet.Range(5, 1, Math.Max(row - 1, 8), lastDataColumn);
        usedRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        usedRange.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
        usedRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

        // Auto-fitting runs first, so the hiding of the quarterly total column and the 28-width
        // minimum for the names column are applied afterwards and are not overwritten. Freezing
        // keeps rows 1–6 and the No. and Name columns visible while scrolling.
        worksheet.Columns().AdjustToContents();
        worksheet.Column(firstComponentColumn + ClassRecordQuarterlyAssessmentTotalColumnIndex).Hide();
        worksheet.Column(2).Width = Math.Max(28, worksheet.Column(2).Width);
        worksheet.SheetView.FreezeRows(6);
        worksheet.SheetView.FreezeColumns(2);
    }

    /// <summary>
    /// The block spans the score columns plus TOTAL, PS and WS, merged across row 5 under one
    /// header. For example, start 3 with 10 scores puts scores in 3–12, TOTAL in 13, PS in 14 and
    /// WS in 15. Row 6 uses the supplied score labels where one exists at that offset, and a
    /// 1-based number otherwise.
    /// </summary>
    private static void WriteClassRecordComponentExportHeader(
        IXLWorksheet worksheet,
        int startColumn,
        string header,
        int scoreColumnCount,
        IReadOnlyList<string> scoreLabels = null)
    {
        var totalColumn = startColumn + scoreColumnCount;
        var percentageColumn = totalColumn + 1;
        var weightedColumn = totalColumn + 2;

        worksheet.Range(5, startColumn, 5, weightedColumn).Merge();
        worksheet.Cell(5, startColumn).Value = header;
        worksheet.Cell(5, startColumn).Style.Font.Bold = true;
        worksheet.Cell(5, startColumn).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

        for (var offset = 0; offset < scoreColumnCount; offset++)
        {
            worksheet.Cell(6, startColumn + offset).Value = scoreLabels != null && offset < scoreLabels.Count
                ? scoreLabels[offset]
                : offset + 1;
        }

        worksheet.Cell(6, totalColumn).Value = "TOTAL";
        worksheet.Cell(6, percentageColumn).Value = "PS";
        worksheet.Cell(6, weightedColumn).Value = "WS";
        worksheet.Range(6, startColumn, 6, weightedColumn).Style.Font.Bold = true;
        worksheet.Range(6, startColumn, 6, weightedColumn).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
    }

    private static void WriteClassRecordGenderLabelRow(IXLWorksheet worksheet, int row, string label, int lastColumn)
    {
        worksheet.Range(row, 1, row, lastColumn).Merge();
        worksheet.Cell(row, 1).Value = label;
        worksheet.Cell(row, 1).Style.Font.Bold = true;
        worksheet.Cell(row, 1).Style.Fill.BackgroundColor = XLColor.FromHtml("#D9E2E7");
    }

    private static void WriteClassRecordExportValueRow(
        IXLWorksheet worksheet,
        int row,
        string label,
        ObservableCollection<double?> values,
        int lastColumn)
    {
        worksheet.Cell(row, 2).Value = label;
        worksheet.Cell(row, 2).Style.Font.Bold = true;

        // ElementAtOrDefault yields null for indexes past the end of the collection, so a short
        // collection leaves the remaining columns to the null case.
        for (var column = 0; column < ClassRecordComponentColumnCount; column++)
        {
            WriteNullableClassRecordValue(worksheet.Cell(row, column + 3), values.ElementAtOrDefault(column), column, false, false);
        }

        worksheet.Range(row, 1, row, lastColumn).Style.Fill.BackgroundColor = XLColor.FromHtml("#F1F6F8");
    }

    /// <summary>
    /// A column shows "YES" only when it is a default graded column and the collection has a value
    /// at that index. Every other column is set to an empty string.
    /// </summary>
    private static void WriteClassRecordExportGradedRow(
        IXLWorksheet worksheet,
        int row,
        string label,
        ObservableCollection<double?> values,
        int lastColumn)
    {
        worksheet.Cell(row, 2).Value = label;
        worksheet.Cell(row, 2).Style.Font.Bold = true;

        for (var column = 0; column < ClassRecordComponentColumnCount; column++)
        {
            var cell = worksheet.Cell(row, column + 3);
            cell.Value = IsDefaultClassRecordGradedColumn(column) && values.ElementAtOrDefault(column).HasValue ? "YES" : string.Empty;
        }

        worksheet.Range(row, 1, row, lastColumn).Style.Fill.BackgroundColor = XLColor.FromHtml("#EAF8FB");
    }

    private void WriteClassRecordStudentExportRow(
        IXLWorksheet worksheet,
        int row,
        int number,
        Student student,
        int quarterIndex,
        string quarterPrefix,
        int initialGradeColumn,
        int finalGradeColumn,
        int descriptorColumn,
        int? additionalGradeColumn)
    {
        // The student's per-quarter collection is indexed the same way as the header rows, so
        // index n lands in column n + 3.
        var values = GetClassRecordStudentValuesForQuarter(student, quarterIndex);

        worksheet.Cell(row, 1).Value = number;
        worksheet.Cell(row, 2).Value = GetClassRecordStudentDisplayName(student);

        for (var column = 0; column < ClassRecordComponentColumnCount; column++)
        {
            WriteClassRecordStudentExportValue(
                worksheet.Cell(row, column + 3),
                student,
                quarterPrefix,
                column,
                values.ElementAtOrDefault(column));
        }

        // The final grade is computed from the same values and quarter prefix, plus the student's
        // additional grade from slot 0 of their extra collection.
        var initialGrade = CalculateClassRecordInitialGrade(student, quarterPrefix, values);
        var additionalGrade = GetAppliedClassRecordAdditionalGrade(student, quarterPrefix);
        var finalGrade = CalculateClassRecordFinalGrade(student, quarterPrefix, values, additionalGrade);
        WriteNullableClassRecordValue(worksheet.Cell(row, initialGradeColumn), initialGrade, null, false, false);
        WriteNullableClassRecordValue(worksheet.Cell(row, finalGradeColumn), finalGrade, null, false, false);

        // When no descriptor rule matches, the descriptor cell is blank, and the color helper
        // receives a null color.
        var descriptorRule = ResolveClassRecordDescriptorRule(finalGrade);
        worksheet.Cell(row, descriptorColumn).Value = descriptorRule?.DescriptorName ?? string.Empty;
        worksheet.Cell(row, descriptorColumn).Style.Font.FontColor = GetClassRecordDescriptorExportColor(descriptorRule?.TextColor);

        if (additionalGradeColumn.HasValue)
        {
            // The additional grade is shown only when an initial grade exists, so learners without
            // an initial grade get the null case in that column.
            WriteNullableClassRecordValue(worksheet.Cell(row, additionalGradeColumn.Value), initialGrade.HasValue ? additionalGrade : null, null, false, true);
        }
    }

    /// <summary>
    /// Indexes 0–3 map to the per-quarter header rows, and any other index falls back to the first
    /// quarter. The same fallback holds in the index-based switches below.
    /// </summary>
    private ObservableCollection<double?> GetClassRecordHeaderRowForQuarter(int quarterIndex)
    {
        return quarterIndex switch
        {
            0 => this.Q1HeaderExtra,
            1 => this.Q2HeaderExtra,
            2 => this.Q3HeaderExtra,
            3 => this.Q4HeaderExtra,
            _ => this.Q1HeaderExtra
        };
    }

    private ObservableCollection<double?> GetClassRecordGradedRowForQuarter(int quarterIndex)
    {
        return quarterIndex switch
        {
            0 => this.Q1GradedRow,
            1 => this.Q2GradedRow,
            2 => this.Q3GradedRow,
            3 => this.Q4GradedRow,
            _ => this.Q1GradedRow
        };
    }

    private static ObservableCollection<double?> GetClassRecordStudentValuesForQuarter(Student student, int quarterIndex)
    {
        return quarterIndex switch
        {
            0 => student.Q1,
            1 => student.Q2,
            2 => student.Q3,
            3 => student.Q4,
            _ => student.Q1
        };
    }

    private string GetClassRecordQuarterLabel(int quarterIndex)
    {
        return quarterIndex switch
        {
            0 => Quarter1TabLabel,
            1 => Quarter2TabLabel,
            2 => Quarter3TabLabel,
            3 => Quarter4TabLabel,
            _ => Quarter1TabLabel
        };
    }

    /// <summary>
    /// Unlike GetClassRecordQuarterIndex, this overload matches the raw prefix exactly and
    /// case-sensitively. It also accepts "SUMMARY", and anything else falls back to the first
    /// quarter's tab label.
    /// </summary>
    private string GetClassRecordQuarterLabel(string quarterPrefix)
    {
        return quarterPrefix switch
        {
            "Q1" => Quarter1TabLabel,
            "Q2" => Quarter2TabLabel,
            "Q3" => Quarter3TabLabel,
            "Q4" => Quarter4TabLabel,
            "SUMMARY" => "Summary of Grades",
            _ => Quarter1TabLabel
        };
    }

    private static string GetClassRecordQuarterPrefix(int quarterIndex)
    {
        return quarterIndex switch
        {
            0 => "Q1",
            1 => "Q2",
            2 => "Q3",
            3 => "Q4",
            _ => "Q1"
        };
    }

    /// <summary>
    /// The prefix is normalized before matching, so this inverts GetClassRecordQuarterPrefix for
    /// Q1–Q4. Any other value maps to 0.
    /// </summary>
    private static int GetClassRecordQuarterIndex(string quarterPrefix)
    {
        return NormalizeClassRecordQuarterPrefix(quarterPrefix) switch
        {
            "Q1" => 0,
            "Q2" => 1,
            "Q3" => 2,
            "Q4" => 3,
            _ => 0
        };
    }

    private static string BuildClassRecordExportClassLabel(ClassRecordEntry selectedClass)
    {
        if (selectedClass == null)
        {
            return "Class";
        }

        return ClassRecordEntry.BuildSubjectGradeSectionTitle(
            selectedClass.SubjectName,
            selectedClass.GradeLevel,
            selectedClass.SectionName);
    }

    /// <summary>
    /// A learner with last name "Last", first name "First" and middle initial "M." shows as "Last,
    /// First M.". When only one side is present, that side is shown alone. Only when both the first
    /// and last names are blank is Name used.
    /// </summary>
    private static string GetClassRecordStudentDisplayName(Student student)
    {
        if (!string.IsNullOrWhiteSpace(student.LastName) || !string.IsNullOrWhiteSpace(student.FirstName))
        {
            var firstNameInitial = string.Join(" ",
                new[] { student.FirstName, student.MiddleInitial }
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .Select(value => value.Trim()));
            var lastName = student.LastName?.Trim() ?? string.Empty;

            return string.IsNullOrWhiteSpace(firstNameInitial)
                ? lastName
                : string.IsNullOrWhiteSpace(lastName) ? firstNameInitial : $"{lastName}, {firstNameInitial}";
        }

        return student.Name;
    }

    /// <summary>
    /// This overload passes a null student and prefix, so the slot-28 exemption check runs without
    /// learner or quarter context.
    /// </summary>
    private static double? CalculateClassRecordInitialGrade(ObservableCollection<double?> values)
    {
        return CalculateClassRecordInitialGrade(null, null, values);
    }

    /// <summary>
    /// With no value at index 28 and no exemption for that slot, there is no initial grade.
    /// Otherwise the weighted-score slots present are summed: index 12 is the WS column of the
    /// first 13-column block, plus the other two indexes listed. For example, 24.5 + 30.125 + 20 =
    /// 74.625, which rounds away from zero to 74.63. If none of the three slots has a value, the
    /// result is null.
    /// </summary>
    private static double? CalculateClassRecordInitialGrade(
        Student? student,
        string? quarterPrefix,
        ObservableCollection<double?> values)
    {
        var total = values.ElementAtOrDefault(28);

        if (!total.HasValue && !IsClassRecordScoreExempted(student, quarterPrefix, 28))
        {
            return null;
        }

        var weightedTotal = 0d;
        var anyComponentValue = false;

        foreach (var index in new[] { 12, ClassRecordTemplateAssessmentWsColumn, ClassRecordLegacyComponentColumnCount })
        {
            var weightedScore = values.ElementAtOrDefault(index);
            if (weightedScore.HasValue)
            {
                weightedTotal += values[index]!.Value;
                anyComponentValue = true;
            }
        }

        return anyComponentValue
            ? Math.Round(weightedTotal, 2, MidpointRounding.AwayFromZero)
            : null;
    }

    /// <summary>
    /// The additional grade is passed unchanged to ResolveClassRecordTransmutedGrade, together with
    /// the initial grade.
    /// </summary>
    private double? CalculateClassRecordFinalGrade(
        ObservableCollection<double?> values,
        double? additionalGrade = null)
    {
        var initialGrade = CalculateClassRecordInitialGrade(values);
        return ResolveClassRecordTransmutedGrade(initialGrade, additionalGrade);
    }

    private double? CalculateClassRecordFinalGrade(
        Student? student,
        string? quarterPrefix,
        ObservableCollection<double?> values,
        double? additionalGrade = null)
    {
        var initialGrade = CalculateClassRecordInitialGrade(student, quarterPrefix, values);
        return ResolveClassRecordTransmutedGrade(initialGrade, additionalGrade);
    }

    /// <summary>
    /// Reads the class-level additional grade for the currently selected class and the given
    /// quarter, returning null when nothing is stored. The "applied" method below returns this
    /// stored value unchanged.
    /// </summary>
    public double? GetStoredClassRecordAdditionalGrade(string quarterPrefix)
    {
        var key = CreateClassRecordAdditionalGradeKey(SelectedClassRecordIndex, quarterPrefix);
        return _classRecordAdditionalGrades.TryGetValue(key, out var value)
            ? value
            : null;
    }

    public double? GetAppliedClassRecordAdditionalGrade(string quarterPrefix)
    {
        return GetStoredClassRecordAdditionalGrade(quarterPrefix);
    }

    /// <summary>
    /// Values are clamped to 0–100 and rounded to a whole number away from zero, so 99.5 becomes
    /// 100, 150 becomes 100 and -3 becomes 0. Null removes the entry instead of storing null.
    /// </summary>
    public void SetClassRecordAdditionalGrade(string quarterPrefix, double? value)
    {
        var key = CreateClassRecordAdditionalGradeKey(SelectedClassRecordIndex, quarterPrefix);
        if (value.HasValue)
        {
            _classRecordAdditionalGrades[key] = Math.Round(Math.Clamp(value.Value, 0d, 100d), 0, MidpointRounding.AwayFromZero);
        }
        else
        {
            _classRecordAdditionalGrades.Remove(key);
        }
    }

    /// <summary>
    /// This per-student overload keeps the grade in slot 0 of the learner's extra collection for
    /// the quarter. EnsureCollectionSize is called before that slot is read or written.
    /// </summary>
    public double? GetStoredClassRecordAdditionalGrade(Student student, string quarterPrefix)
    {
        var values = GetClassRecordStudentExtraValuesForQuarter(student, quarterPrefix);
        EnsureCollectionSize(values, 1);
        return values.ElementAtOrDefault(0);
    }

    public double? GetAppliedClassRecordAdditionalGrade(Student student, string quarterPrefix)
    {
        return GetStoredClassRecordAdditionalGrade(student, quarterPrefix);
    }

    /// <summary>
    /// Uses the same clamping and rounding as the class-level setter, but null is stored in slot 0
    /// rather than removing anything.
    /// </summary>
    public void SetClassRecordAdditionalGrade(Student student, string quarterPrefix, double? value)
    {
        var values = GetClassRecordStudentExtraValuesForQuarter(student, quarterPrefix);
        EnsureCollectionSize(values, 1);
        values[0] = value.HasValue
            ? Math.Round(Math.Clamp(value.Value, 0d, 100d), 0, MidpointRounding.AwayFromZero)
            : null;
    }

    /// <summary>
    /// After normalization, any unrecognized prefix maps to the Q1 extra collection.
    /// </summary>
    private static ObservableCollection<double?> GetClassRecordStudentExtraValuesForQuarter(Student student, string quarterPrefix)
    {
        return NormalizeClassRecordQuarterPrefix(quarterPrefix) switch
        {
            "Q1" => student.Q1Extra,
            "Q2" => student.Q2Extra,
            "Q3" => student.Q3Extra,
            "Q4" => student.Q4Extra,
            _ => student.Q1Extra
        };
    }

    /// <summary>
    /// A negative class index such as -1 is clamped to 0, so it shares a dictionary entry with the
    /// first class.
    /// </summary>
    private static (int ClassIndex, string QuarterPrefix) CreateClassRecordAdditionalGradeKey(int classIndex, string quarterPrefix)
    {
        return (Math.Max(0, classIndex), NormalizeClassRecordQuarterPrefix(quarterPrefix));
    }
}
