/*
 * Exports a class record by copying a spreadsheet template and filling the copy through the Open
 * XML SDK. ExportClassRecordTemplateWorkbook drives the work. For each of three quarter indices
 * that maps to a sheet name, it builds one column layout and uses it to write that sheet's
 * metadata, headers, HPS row and the male and female student blocks. It then fills the summary
 * sheet with formulas that read column AA of sheets named TERM1, TERM2 and TERM3, so those
 * formulas depend on the template keeping those sheet names. Last, it swaps the logo, protects the
 * formulas and prepares the workbook for recalculation.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Net.Mail;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using CyreDor.Application.Collections;
using CyreDor.Core.Interfaces;
using CyreDor.Core.Models;
using ClosedXML.Excel;
using Microsoft.Win32;
using IndexedColors = DocumentFormat.OpenXml.Spreadsheet.IndexedColors;

namespace CyreDor.Application.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// Each row is (min, max, result) as strings, and the ranges run from 0 to 100 without gaps
        /// at two-decimal precision. For example, 74.5 falls in 73–74.99 and yields 76, and 97.49
        /// yields 98 while 97.5 yields 99.
        /// </summary>
        private static ObservableCollection<ClassRecordTransmutationRule> CreateLegacyDefaultClassRecordTransmutationRules()
        {
            return new ObservableCollection<ClassRecordTransmutationRule>
            {
                new("0", "39.99", "60"),
                new("40", "42.99", "61"),
                new("43", "45.99", "62"),
                new("46", "47.99", "63"),
                new("48", "49.99", "64"),
                new("50", "51.99", "65"),
                new("52", "53.99", "66"),
                new("54", "55.99", "67"),
                new("56", "57.99", "68"),
                new("58", "59.99", "69"),
                new("60", "61.99", "70"),
                new("62", "63.99", "71"),
                new("64", "65.99", "72"),
                new("66", "67.99", "73"),
                new("68", "69.99", "74"),
                new("70", "72.99", "75"),
                new("73", "74.99", "76"),
                new("75", "75.99", "77"),
                new("76", "76.99", "78"),
                new("77", "77.99", "79"),
                new("78", "78.99", "80"),
                new("79", "79.99", "81"),
                new("80", "80.99", "82"),
                new("81", "81.99", "83"),
                new("82", "82.99", "84"),
                new("83", "83.99", "85"),
                new("84", "84.99", "86"),
                new("85", "85.99", "87"),
                new("86", "86.99", "88"),
                new("87", "87.99", "89"),
                new("88", "88.99", "90"),
                new("89", "89.99", "91"),
                new("90", "90.99", "92"),
                new("91", "91.99", "93"),
                new("92", "92.99", "94"),
                new("93", "93.99", "95"),
                new("94", "94.99", "96"),
                new("95", "95.99", "97"),
                new("96", "97.49", "98"),
                new("97.5", "99.49", "99"),
                new("99.5", "100", "100")
            };
        }

        /// <summary>
        /// Yields five rule slots: one filled range, 90 to 100, and four rules built with the
        /// parameterless constructor.
        /// </summary>
        private static ObservableCollection<AwardDescriptorRule> CreateDefaultWithAwardsRules()
        {
            return new ObservableCollection<AwardDescriptorRule>
            {
                new("90", "100", "Academic Excellence Award"),
                new(),
                new(),
                new(),
                new()
            };
        }

        /// <summary>
        /// Returns the largest student count written on any quarter sheet, not a sum. A missing
        /// template throws before outputPath is touched.
        /// </summary>
        private int ExportClassRecordTemplateWorkbook(
            string outputPath,
            IReadOnlyList<Student> students,
            ClassRecordEntry? selectedClass)
        {
            var templatePath = GetClassRecordTemplatePath();
            if (!File.Exists(templatePath))
            {
                throw new FileNotFoundException("Class record template was not found.", templatePath);
            }

            // All edits go to this copy, so the template file stays unchanged, and any existing
            // file at outputPath is replaced.
            File.Copy(templatePath, outputPath, overwrite: true);

            // Opened for editing; disposing the document when the method exits writes the package
            // back to outputPath.
            using var document = SpreadsheetDocument.Open(outputPath, true);
            var workbookPart = document.WorkbookPart ?? throw new InvalidOperationException("The class record template is missing a workbook part.");
            var exportedStudents = 0;
            // Quarter indices 0 to 2; an index with no sheet name is skipped and adds nothing to
            // the count.
            for (var quarterIndex = 0; quarterIndex < 3; quarterIndex++)
            {
                if (!TryGetClassRecordTemplateSheetName(quarterIndex, out var sheetName))
                {
                    continue;
                }

                var worksheetPart = GetWorksheetPartByName(workbookPart, sheetName);
                // Every quarter sheet gets the same student list, so taking the maximum keeps a
                // student from being counted once per quarter.
                exportedStudents = Math.Max(
                    exportedStudents,
                    PopulateClassRecordTemplateWorksheet(
                        worksheetPart.Worksheet,
                        students,
                        quarterIndex,
                        GetClassRecordQuarterLabel(quarterIndex),
                        selectedClass));
                worksheetPart.Worksheet.Save();
            }

            // The summary sheet's part is used directly, so the template has to contain a sheet
            // with this name.
            var summaryWorksheetPart = GetWorksheetPartByName(workbookPart, ClassRecordSummarySheetName);
            PopulateClassRecordSummaryWorksheet(summaryWorksheetPart.Worksheet, students, selectedClass);
            // The logo path comes from the profile provider; when the provider or its context is
            // null, a null path is passed on.
            ReplaceClassRecordSummarySchoolLogo(
                summaryWorksheetPart,
                ClassRecordExportProfileContextProvider?.Invoke()?.SchoolLogoPath);
            summaryWorksheetPart.Worksheet.Save();

            // Protection and recalculation setup run only after every sheet is written, so they
            // see the final formulas.
            ApplyClassRecordFormulaProtection(workbookPart);
            NormalizeWorkbookForExcelRecalculation(document);
            return exportedStudents;
        }

        /// <summary>
        /// Writes one quarter sheet and returns the number of student rows filled in the male block
        /// (from row 12) plus the female block (from row 63).
        /// </summary>
        private int PopulateClassRecordTemplateWorksheet(
            Worksheet worksheet,
            IReadOnlyList<Student> students,
            int quarterIndex,
            string quarterLabel,
            ClassRecordEntry? selectedClass)
        {
            var sourceHeaderRow = GetClassRecordHeaderRowForQuarter(quarterIndex);
            var sourceGradedRow = GetClassRecordGradedRowForQuarter(quarterIndex);
            var sourceWeightValues = GetClassRecordAssessmentWeightValues();
            var templateComponentPercentages = GetClassRecordTemplateComponentPercentages(sourceHeaderRow);
            // Built once and shared by the header, HPS, student and visibility steps, so all of
            // them agree on which sheet column holds which source index.
            var exportLayout = BuildClassRecordTemplateExportLayout(students, quarterIndex);

            WriteClassRecordTemplateMetadata(worksheet, quarterIndex, quarterLabel, selectedClass);
            WriteClassRecordTemplateHeaders(worksheet, exportLayout);
            WriteClassRecordTemplateHpsRow(worksheet, sourceHeaderRow, exportLayout);

            // Where keeps input order, so students appear in each block in the order of the given
            // list.
            var malePage1 = students.Where(student => !student.IsFemale).ToList();
            var femalePage1 = students.Where(student => student.IsFemale).ToList();
            var malePage1Count = WriteClassRecordTemplateStudentSection(
                worksheet,
                malePage1,
                quarterIndex,
                exportLayout,
                sourceHeaderRow,
                sourceGradedRow,
                sourceWeightValues,
                templateComponentPercentages,
                startRow: 12,
                endRow: ClassRecordTemplateMaleEndRow);
            var femalePage1Count = WriteClassRecordTemplateStudentSection(
                worksheet,
                femalePage1,
                quarterIndex,
                exportLayout,
                sourceHeaderRow,
                sourceGradedRow,
                sourceWeightValues,
                templateComponentPercentages,
                startRow: 63,
                endRow: ClassRecordTemplateFemaleEndRow);

            // Runs after the rows are written and uses the same layout to decide which score
            // columns to show.
            ApplyClassRecordTemplateColumnVisibility(worksheet, exportLayout);
            return malePage1Count + femalePage1Count;
        }

        /// <summary>
        /// Configured component percentages win, in the order written, performance, assessment.
        /// Otherwise the header row is read at ClassRecordWsColumnIndices, and an index past its
        /// end yields null.
        /// </summary>
        private IReadOnlyList<double?> GetClassRecordTemplateComponentPercentages(ObservableCollection<double?> headerRow)
        {
            if (TryGetClassRecordComponentPercentages(out var writtenWeight, out var performanceWeight, out var assessmentWeight, out _))
            {
                return new double?[] { writtenWeight, performanceWeight, assessmentWeight };
            }

            return ClassRecordWsColumnIndices
                .Select(index => headerRow.ElementAtOrDefault(index))
                .ToArray();
        }

        /// <summary>
        /// Written and performance columns are labelled by their 1-based source position, so offset
        /// 0 gives "1". Assessment columns use ClassRecordQuarterlyAssessmentScoreLabels when the
        /// offset is in range and keep their fixed target positions.
        /// </summary>
        private ClassRecordTemplateExportLayout BuildClassRecordTemplateExportLayout(IReadOnlyList<Student> students, int quarterIndex)
        {
            var sourceHeaderRow = GetClassRecordHeaderRowForQuarter(quarterIndex);
            var writtenLayout = BuildClassRecordTemplateComponentLayout(
                ClassRecordTemplateWrittenSourceIndices,
                ClassRecordTemplateWrittenColumns,
                totalColumn: 11,
                psColumn: 12,
                wsColumn: 13,
                sourceHeaderRow,
                students,
                quarterIndex,
                (_, sourceOffset) => (sourceOffset + 1).ToString(CultureInfo.InvariantCulture));
            var performanceLayout = BuildClassRecordTemplateComponentLayout(
                ClassRecordTemplatePerformanceSourceIndices,
                ClassRecordTemplatePerformanceColumns,
                totalColumn: ClassRecordTemplatePerformanceTotalColumn,
                psColumn: 18,
                wsColumn: ClassRecordTemplatePerformanceWsColumn,
                sourceHeaderRow,
                students,
                quarterIndex,
                (_, sourceOffset) => (sourceOffset + 1).ToString(CultureInfo.InvariantCulture));
            var assessmentLayout = BuildClassRecordTemplateComponentLayout(
                ClassRecordTemplateAssessmentSourceIndices,
                ClassRecordTemplateAssessmentColumns,
                totalColumn: ClassRecordTemplateAssessmentTotalColumn,
                psColumn: ClassRecordTemplateAssessmentPsColumn,
                wsColumn: ClassRecordTemplateAssessmentWsColumn,
                sourceHeaderRow,
                students,
                quarterIndex,
                (_, sourceOffset) => sourceOffset >= 0 && sourceOffset < ClassRecordQuarterlyAssessmentScoreLabels.Length
                    ? ClassRecordQuarterlyAssessmentScoreLabels[sourceOffset]
                    : (sourceOffset + 1).ToString(CultureInfo.InvariantCulture),
                preserveTargetPositions: true);

            return new ClassRecordTemplateExportLayout(writtenLayout, performanceLayout, assessmentLayout);
        }

        /// <summary>
        /// Keeps only used source columns, at most the first 10. By default they are packed into
        /// the target columns from the left: if only offsets 0 and 3 are used, they land in
        /// targetColumns[0] and [1], labelled "1" and "4". With preserveTargetPositions, each used
        /// column goes to targetColumns[sourceOffset] and gaps stay empty; offsets past the target
        /// count are dropped. The full target column list is stored either way.
        /// </summary>
        private static ClassRecordTemplateComponentLayout BuildClassRecordTemplateComponentLayout(
            IReadOnlyList<int> sourceIndices,
            IReadOnlyList<int> targetColumns,
            int totalColumn,
            int psColumn,
            int wsColumn,
            ObservableCollection<double?> headerRow,
            IReadOnlyList<Student> students,
            int quarterIndex,
            Func<int, int, string> labelFactory,
            bool preserveTargetPositions = false)
        {
            // The original offset is captured before filtering, so labels and preserved positions
            // still refer to the column's place in the source list.
            var orderedSourceColumns = sourceIndices
                .Select((sourceIndex, sourceOffset) => new
                {
                    SourceIndex = sourceIndex,
                    SourceOffset = sourceOffset
                })
                .Where(item => IsClassRecordTemplateSourceColumnUsed(headerRow, students, quarterIndex, item.SourceIndex))
                .Take(10)
                .ToList();

            ClassRecordTemplateScoreColumn[] scoreColumns;
            if (preserveTargetPositions)
            {
                scoreColumns = orderedSourceColumns
                    .Where(item => item.SourceOffset >= 0 && item.SourceOffset < targetColumns.Count)
                    .Select(item => new ClassRecordTemplateScoreColumn(
                        item.SourceIndex,
                        targetColumns[item.SourceOffset],
                        labelFactory(item.SourceIndex, item.SourceOffset)))
                    .ToArray();
            }
            else
            {
                scoreColumns = orderedSourceColumns
                    .Take(targetColumns.Count)
                    .Select((item, targetOffset) => new ClassRecordTemplateScoreColumn(
                        item.SourceIndex,
                        targetColumns[targetOffset],
                        labelFactory(item.SourceIndex, item.SourceOffset)))
                    .ToArray();
            }

            return new ClassRecordTemplateComponentLayout(
                scoreColumns,
                targetColumns.ToArray(),
                totalColumn,
                psColumn,
                wsColumn);
        }

        /// <summary>
        /// A column counts as used when the header row has a value at the index or any student has
        /// a value there for the quarter. An index past the end reads as null, so with no students
        /// only the header decides.
        /// </summary>
        private static bool IsClassRecordTemplateSourceColumnUsed(
            ObservableCollection<double?> headerRow,
            IReadOnlyList<Student> students,
            int quarterIndex,
            int sourceIndex)
        {
            if (headerRow.ElementAtOrDefault(sourceIndex) != null)
            {
                return true;
            }

            return students.Any(student => GetClassRecordStudentValuesForQuarter(student, quarterIndex)
                .ElementAtOrDefault(sourceIndex) != null);
        }

        /// <summary>
        /// Male summary rows begin at 13 and read term rows from 12, and female rows read term rows
        /// from 63. These term starts must match the section starts used on the quarter sheets,
        /// because summary offset n reads term row start plus n.
        /// </summary>
        private void PopulateClassRecordSummaryWorksheet(
            Worksheet worksheet,
            IReadOnlyList<Student> students,
            ClassRecordEntry? selectedClass)
        {
            WriteClassRecordSummaryMetadata(worksheet, selectedClass);

            var malePage1 = students.Where(student => !student.IsFemale).ToList();
            var femalePage1 = students.Where(student => student.IsFemale).ToList();
            WriteClassRecordSummaryStudentSection(worksheet, malePage1, 13, ClassRecordSummaryMaleEndRow, 12);
            WriteClassRecordSummaryStudentSection(worksheet, femalePage1, ClassRecordSummaryFemaleStartRow, ClassRecordSummaryFemaleEndRow, 63);
        }

        /// <summary>
        /// With no provider, an all-empty profile still overwrites every metadata cell, so template
        /// text does not carry over.
        /// </summary>
        private void WriteClassRecordSummaryMetadata(Worksheet worksheet, ClassRecordEntry? selectedClass)
        {
            var profile = ClassRecordExportProfileContextProvider?.Invoke()
                ?? new ClassRecordExportProfileContext(string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);

            SetTextCell(worksheet, "G5", profile.Region);
            SetTextCell(worksheet, "O5", profile.Division);
            SetTextCell(worksheet, "G6", profile.SchoolName);
            SetTextCell(worksheet, "W6", profile.SchoolId);
            SetTextCell(worksheet, "K8", BuildClassRecordTemplateGradeSection(selectedClass));
            SetTextCell(worksheet, "W8", profile.SchoolYear);
            SetTextCell(worksheet, "K9", profile.TeacherName);
            SetTextCell(worksheet, "W9", selectedClass?.SubjectName?.Trim() ?? string.Empty);
        }

        /// <summary>
        /// The first loop hides and clears every slot past the student count, so leftover template
        /// values do not show. The second loop fills the visible rows. With 3 students, only the
        /// first three slots stay visible, and students beyond the slot count are dropped.
        /// </summary>
        private void WriteClassRecordSummaryStudentSection(
            Worksheet worksheet,
            IReadOnlyList<Student> students,
            int summaryStartRow,
            int summaryEndRow,
            int termStartRow)
        {
            // Inclusive range: rows 13 to 52 give 40 slots.
            var templateSlotCount = summaryEndRow - summaryStartRow + 1;
            var rowsToWrite = Math.Min(students.Count, templateSlotCount);
            for (var offset = 0; offset < templateSlotCount; offset++)
            {
                var summaryRow = summaryStartRow + offset;
                SetClassRecordTemplateRowHidden(worksheet, summaryRow, offset >= rowsToWrite);
                ClearClassRecordSummaryStudentRow(worksheet, summaryRow);
            }

            for (var offset = 0; offset < rowsToWrite; offset++)
            {
                var summaryRow = summaryStartRow + offset;
                var termRow = termStartRow + offset;
                // Column 1 holds the running number and column 2 the display name.
                SetNumberCell(worksheet, summaryRow, 1, offset + 1);
                SetTextCell(worksheet, summaryRow, 2, GetClassRecordStudentDisplayName(students[offset]));
                // Passing "" through keeps an empty term cell blank instead of showing 0.
                SetClassRecordSummaryFormula(worksheet, summaryRow, 6, $"IF(TERM1!AA{termRow}=\"\",\"\",TERM1!AA{termRow})");
                SetClassRecordSummaryFormula(worksheet, summaryRow, 10, $"IF(TERM2!AA{termRow}=\"\",\"\",TERM2!AA{termRow})");
                SetClassRecordSummaryFormula(worksheet, summaryRow, 14, $"IF(TERM3!AA{termRow}=\"\",\"\",TERM3!AA{termRow})");
                // Column R averages F, J and N only when all three are numbers; for row 13, one
                // blank term leaves R13 blank.
                SetClassRecordSummaryFormula(
                    worksheet,
                    summaryRow,
                    18,
                    $"IF(COUNT(F{summaryRow},J{summaryRow},N{summaryRow})<3,\"\",ROUND(AVERAGE(F{summaryRow},J{summaryRow},N{summaryRow}),2))");
                SetClassRecordSummaryFormula(worksheet, summaryRow, ClassRecordSummaryDescriptorColumn, BuildClassRecordSummaryDescriptorFormula(summaryRow));
                SetClassRecordSummaryFormula(worksheet, summaryRow, ClassRecordSummaryRemarkColumn, BuildClassRecordSummaryRemarkFormula(summaryRow));
            }
        }

        /// <summary>
        /// Clears exactly the columns the fill loop writes, so a hidden slot keeps no stale value.
        /// </summary>
        private static void ClearClassRecordSummaryStudentRow(Worksheet worksheet, int row)
        {
            foreach (var column in new[] { 1, 2, 6, 10, 14, 18, ClassRecordSummaryDescriptorColumn, ClassRecordSummaryRemarkColumn })
            {
                ClearCellValue(GetOrCreateCell(worksheet, row, column));
            }
        }

        /// <summary>
        /// Drops the cached value, inline string and data type, so no stale result is stored next
        /// to the new formula.
        /// </summary>
        private static void SetClassRecordSummaryFormula(Worksheet worksheet, int row, int column, string formula)
        {
            var cell = GetOrCreateCell(worksheet, row, column);
            cell.CellFormula = new CellFormula(formula);
            cell.CellValue = null;
            cell.InlineString = null;
            cell.DataType = null;
        }

        /// <summary>
        /// Skips rules whose bounds do not parse or whose name is blank. Rules are sorted by
        /// descending minimum, and each one wraps the previous formula as its else branch, so the
        /// outermost test has the lowest minimum and wins when ranges overlap. With 85–89 "B" and
        /// 90–100 "A", R13 = 89.6 rounds to 90 and gives "A", while 89.4 gives "B".
        /// </summary>
        private string BuildClassRecordSummaryDescriptorFormula(int row)
        {
            var formula = "\"\"";
            foreach (var item in ClassRecordDescriptorRules
                .Select(rule => new
                {
                    Rule = rule,
                    HasMin = TryParsePercentageValue(rule.MinGrade, out var min),
                    Min = min,
                    HasMax = TryParsePercentageValue(rule.MaxGrade, out var max),
                    Max = max
                })
                .Where(item => item.HasMin && item.HasMax && !string.IsNullOrWhiteSpace(item.Rule.DescriptorName))
                .OrderByDescending(item => item.Min))
            {
                formula =
                    $"IF(AND(ROUND(R{row},0)>={FormatClassRecordFormulaNumber(item.Min)},ROUND(R{row},0)<={FormatClassRecordFormulaNumber(item.Max)}),\"{EscapeClassRecordFormulaText(item.Rule.DescriptorName.Trim())}\",{formula})";
            }

            // A blank average gives a blank descriptor instead of running the comparisons against
            // an empty cell.
            return $"IF(R{row}=\"\",\"\",{formula})";
        }

        /// <summary>
        /// Builds the same nested IF as the descriptor formula from the remark rules that have a
        /// label, inserting MinGrade and MaxGrade through plain interpolation.
        /// </summary>
        private string BuildClassRecordSummaryRemarkFormula(int row)
        {
            var formula = "\"\"";
            foreach (var rule in _quarterRemarksRules
                .Where(rule => !string.IsNullOrWhiteSpace(rule.Label))
                .OrderByDescending(rule => rule.MinGrade))
            {
                formula =
                    $"IF(AND(ROUND(R{row},0)>={rule.MinGrade},ROUND(R{row},0)<={rule.MaxGrade}),\"{EscapeClassRecordFormulaText(rule.Label.Trim())}\",{formula})";
            }

            return $"IF(R{row}=\"\",\"\",{formula})";
        }

        /// <summary>
        /// Invariant culture keeps '.' as the decimal mark inside the formula, and the format drops
        /// trailing zeros: 89.5 gives "89.5" and 90 gives "90".
        /// </summary>
        private static string FormatClassRecordFormulaNumber(double value)
        {
            return value.ToString("0.########", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Doubles each quote to fit inside an Excel string literal: a"b becomes a""b.
        /// </summary>
        private static string EscapeClassRecordFormulaText(string value)
        {
            return value.Replace("\"", "\"\"");
        }
    }
}
