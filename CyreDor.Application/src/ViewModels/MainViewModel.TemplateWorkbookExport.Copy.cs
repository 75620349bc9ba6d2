/*
 * Exports a class record by copying a template workbook to the output path and filling the copy
 * through the Open XML SDK. For each of three term sheets, a layout is built from the scores that
 * actually contain data. The code then writes metadata, headers and the HPS row, and places male
 * and then female students into fixed row bands. The summary sheet gets profile metadata, numbered
 * student names, and formulas that read each term's AA cell, average the three terms, and map the
 * average to a descriptor and a remark through nested IF formulas. Formula protection and
 * recalculation normalization run only after every sheet is written. The file also supplies
 * default transmutation and award rule sets.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.ComponentModel;
using CyreDor.Core.Models;
using System.Windows;
using Application = System.Windows.Application;
using Color = System.Windows.Media.Color;
using Brushes = System.Windows.Media.Brushes;
using Cursors = System.Windows.Input.Cursors;
using DataGrid = System.Windows.Controls.DataGrid;
using DragEventArgs = System.Windows.DragEventArgs;
using MessageBox = System.Windows.MessageBox;
using Point = System.Windows.Point;
using Window = System.Windows.Window;
using CyreDor.Application.Services;
using CyreDor.Application.Collections;

namespace CyreDor.Application.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// Template column numbers for the total, PS and WS cells of the performance and assessment
        /// components. The written component's 11, 12 and 13 and the performance PS column 18 are
        /// passed as literals in BuildClassRecordTemplateExportLayout.
        /// </summary>
        private const int ClassRecordTemplatePerformanceTotalColumn = 17;
        private const int ClassRecordTemplatePerformanceWsColumn = 19;
        private const int ClassRecordTemplateAssessmentTotalColumn = 23;
        private const int ClassRecordTemplateAssessmentPsColumn = 24;
        private const int ClassRecordTemplateAssessmentWsColumn = 25;

        /// <summary>
        /// Builds the default transmutation table as string ranges, from lowest to highest. For
        /// example, an initial grade of 74.5 falls in 73 to 74.99 and maps to 76, and everything
        /// from 0 to 39.99 maps to 60. The upper rows widen again: 96 to 97.49 maps to 98, and 97.5
        /// to 99.49 maps to 99.
        /// </summary>
        private static ObservableCollection<ClassRecordTransmutationRule> CreateLegacyDefaultClassRecordTransmutationRules()
        {
            return new ObservableCollection<ClassRecordTransmutationRule>
            {
                new ClassRecordTransmutationRule("0", "39.99", "60"),
                new ClassRecordTransmutationRule("40", "42.99", "61"),
                new ClassRecordTransmutationRule("43", "45.99", "62"),
                new ClassRecordTransmutationRule("46", "47.99", "63"),
                new ClassRecordTransmutationRule("48", "49.99", "64"),
                new ClassRecordTransmutationRule("50", "51.99", "65"),
                new ClassRecordTransmutationRule("52", "53.99", "66"),
                new ClassRecordTransmutationRule("54", "55.99", "67"),
                new ClassRecordTransmutationRule("56", "57.99", "68"),
                new ClassRecordTransmutationRule("58", "59.99", "69"),
                new ClassRecordTransmutationRule("60", "61.99", "70"),
                new ClassRecordTransmutationRule("62", "63.99", "71"),
                new ClassRecordTransmutationRule("64", "65.99", "72"),
                new ClassRecordTransmutationRule("66", "67.99", "73"),
                new ClassRecordTransmutationRule("68", "69.99", "74"),
                new ClassRecordTransmutationRule("70", "72.99", "75"),
                new ClassRecordTransmutationRule("73", "74.99", "76"),
                new ClassRecordTransmutationRule("75", "75.99", "77"),
                new ClassRecordTransmutationRule("76", "76.99", "78"),
                new ClassRecordTransmutationRule("77", "77.99", "79"),
                new ClassRecordTransmutationRule("78", "78.99", "80"),
                new ClassRecordTransmutationRule("79", "79.99", "81"),
                new ClassRecordTransmutationRule("80", "80.99", "82"),
                new ClassRecordTransmutationRule("81", "81.99", "83"),
                new ClassRecordTransmutationRule("82", "82.99", "84"),
                new ClassRecordTransmutationRule("83", "83.99", "85"),
                new ClassRecordTransmutationRule("84", "84.99", "86"),
                new ClassRecordTransmutationRule("85", "85.99", "87"),
                new ClassRecordTransmutationRule("86", "86.99", "88"),
                new ClassRecordTransmutationRule("87", "87.99", "89"),
                new ClassRecordTransmutationRule("88", "88.99", "90"),
                new ClassRecordTransmutationRule("89", "89.99", "91"),
                new ClassRecordTransmutationRule("90", "90.99", "92"),
                new ClassRecordTransmutationRule("91", "91.99", "93"),
                new ClassRecordTransmutationRule("92", "92.99", "94"),
                new ClassRecordTransmutationRule("93", "93.99", "95"),
                new ClassRecordTransmutationRule("94", "94.99", "96"),
                new ClassRecordTransmutationRule("95", "95.99", "97"),
                new ClassRecordTransmutationRule("96", "97.49", "98"),
                new ClassRecordTransmutationRule("97.5", "99.49", "99"),
                new ClassRecordTransmutationRule("99.5", "100", "100")
            };
        }

        /// <summary>
        /// Builds one filled award rule (90 to 100) followed by four blank rules made with the
        /// parameterless constructor.
        /// </summary>
        private static ObservableCollection<AwardDescriptorRule> CreateDefaultWithAwardsRules()
        {
            return new ObservableCollection<AwardDescriptorRule>
            {
                new AwardDescriptorRule("90", "100", "Academic Excellence Award"),
                new AwardDescriptorRule(),
                new AwardDescriptorRule(),
                new AwardDescriptorRule(),
                new AwardDescriptorRule()
            };
        }

        /// <summary>
        /// Returns the number of students written, taken as the largest count over the term sheets.
        /// The same student list is written to every term sheet, so summing would count each
        /// student up to three times. Throws FileNotFoundException when the template is absent and
        /// InvalidOperationException when the copy has no workbook part.
        /// </summary>
        private int ExportClassRecordTemplateWorkbook(
            string outputPath,
            IReadOnlyList<Student> students,
            ClassRecordEntry selectedClass)
        {
            var templatePath = GetClassRecordTemplatePath();
            if (!File.Exists(templatePath))
            {
                throw new FileNotFoundException("Class record template was not found.", templatePath);
            }

            // An existing file at outputPath is overwritten. The template itself is never opened
            // for writing, because all edits go to the copy.
            File.Copy(templatePath, outputPath, true);

            int exportedStudentsCount;
            using (var document = DocumentFormat.OpenXml.Packaging.SpreadsheetDocument.Open(outputPath, true))
            {
                var workbookPart = document.WorkbookPart ?? throw new InvalidOperationException("The class record template is missing a workbook part.");
                exportedStudentsCount = 0;

                for (var quarterIndex = 0; quarterIndex < 3; quarterIndex++)
                {
                    // Quarters without a template sheet name are skipped entirely and contribute
                    // nothing to the exported count.
                    if (!TryGetClassRecordTemplateSheetName(quarterIndex, out var sheetName))
                    {
                        continue;
                    }

                    var worksheetPart = GetWorksheetPartByName(workbookPart, sheetName);
                    // Math.Max keeps the highest per-sheet count. With 40 students on each of
                    // three sheets, the result is 40, not 120.
                    exportedStudentsCount = Math.Max(
                        exportedStudentsCount,
                        PopulateClassRecordTemplateWorksheet(
                            worksheetPart.Worksheet,
                            students,
                            quarterIndex,
                            GetClassRecordQuarterLabel(quarterIndex),
                            selectedClass));
                    // Each term worksheet is saved before moving on, so its changes are committed
                    // to the part before the summary sheet and protection steps run.
                    worksheetPart.Worksheet.Save();
                }

                var summaryWorksheetPart = GetWorksheetPartByName(workbookPart, ClassRecordSummarySheetName);
                PopulateClassRecordSummaryWorksheet(summaryWorksheetPart.Worksheet, students, selectedClass);
                // The logo path comes from the same profile provider as the summary metadata. When
                // the provider is unset or returns null, a null path is passed on.
                ReplaceClassRecordSummarySchoolLogo(summaryWorksheetPart, ClassRecordExportProfileContextProvider?.Invoke()?.SchoolLogoPath);
                summaryWorksheetPart.Worksheet.Save();

                // Protection and recalculation normalization run after all sheets are populated,
                // so they cover the final set of formulas and values.
                ApplyClassRecordFormulaProtection(workbookPart);
                NormalizeWorkbookForExcelRecalculation(document);
            }

            return exportedStudentsCount;
        }

        /// <summary>
        /// Fills one term sheet and returns how many students were written across the male band
        /// (starting at row 12) and the female band (starting at row 63). The summary sheet relies
        /// on these same start rows to find each student's term grade.
        /// </summary>
        private int PopulateClassRecordTemplateWorksheet(
            DocumentFormat.OpenXml.Spreadsheet.Worksheet worksheet,
            IReadOnlyList<Student> students,
            int quarterIndex,
            string quarterLabel,
            ClassRecordEntry selectedClass)
        {
            var headerRow = GetClassRecordHeaderRowForQuarter(quarterIndex);
            var gradedRow = GetClassRecordGradedRowForQuarter(quarterIndex);
            // Weights and component percentages are computed once per sheet and shared by both
            // student sections.
            var assessmentWeights = GetClassRecordAssessmentWeightValues();
            var componentPercentages = GetClassRecordTemplateComponentPercentages(headerRow);
            // The layout depends on which score columns hold data for this quarter, so each term
            // sheet can show a different set of columns.
            var exportLayout = BuildClassRecordTemplateExportLayout(students, quarterIndex);
            WriteClassRecordTemplateMetadata(worksheet, quarterIndex, quarterLabel, selectedClass);
            WriteClassRecordTemplateHeaders(worksheet, exportLayout);
            WriteClassRecordTemplateHpsRow(worksheet, headerRow, exportLayout);

            // Splitting on IsFemale puts every student in exactly one band while keeping the input
            // order within each band. The summary sheet splits the list the same way, so the rows
            // line up.
            var maleStudents = students.Where(student => !student.IsFemale).ToList();
            var femaleStudents = students.Where(student => student.IsFemale).ToList();
            var writtenExportedCount = WriteClassRecordTemplateStudentSection(
                worksheet,
                maleStudents,
                quarterIndex,
                exportLayout,
                headerRow,
                gradedRow,
                assessmentWeights,
                componentPercentages,
                12,
                ClassRecordTemplateMaleEndRow);
            var femaleExportedCount = WriteClassRecordTemplateStudentSection(
                worksheet,
                femaleStudents,
                quarterIndex,
                exportLayout,
                headerRow,
                gradedRow,
                assessmentWeights,
                componentPercentages,
                63,
                ClassRecordTemplateFemaleEndRow);

            // Column visibility is applied last, from the same layout used to write headers and
            // scores.
            ApplyClassRecordTemplateColumnVisibility(worksheet, exportLayout);
            return writtenExportedCount + femaleExportedCount;
        }

        /// <summary>
        /// Uses the configured written, performance and assessment percentages when they can be
        /// read. Otherwise it falls back to the header-row values at the WS column indices, where
        /// an index past the end of the row yields null.
        /// </summary>
        private IReadOnlyList<double?> GetClassRecordTemplateComponentPercentages(ObservableCollection<double?> headerRow)
        {
            if (TryGetClassRecordComponentPercentages(out var wwPercentage, out var ptPercentage, out var qaPercentage, out _))
            {
                return new double?[]
                {
                    wwPercentage,
                    ptPercentage,
                    qaPercentage
                };
            }

            return ClassRecordWsColumnIndices
                .Select(index => headerRow.ElementAtOrDefault(index))
                .ToArray();
        }

        /// <summary>
        /// Builds the written, performance and assessment layouts. Written and performance labels
        /// are source position plus one, so if only the first and third written scores have data,
        /// they fill the first two template columns labelled "1" and "3". Assessment keeps each
        /// score in its own template column and uses the named quarterly labels when the offset is
        /// within that array.
        /// </summary>
        private ClassRecordTemplateExportLayout BuildClassRecordTemplateExportLayout(IReadOnlyList<Student> students, int quarterIndex)
        {
            var headerRow = GetClassRecordHeaderRowForQuarter(quarterIndex);

            return new ClassRecordTemplateExportLayout(
                BuildClassRecordTemplateComponentLayout(
                    ClassRecordTemplateWrittenSourceIndices,
                    ClassRecordTemplateWrittenColumns,
                    totalColumn: 11,
                    psColumn: 12,
                    wsColumn: 13,
                    headerRow,
                    students,
                    quarterIndex,
                    (_, sourceOffset) => (sourceOffset + 1).ToString(CultureInfo.InvariantCulture),
                    preserveTargetPositions: false),
                BuildClassRecordTemplateComponentLayout(
                    ClassRecordTemplatePerformanceSourceIndices,
                    ClassRecordTemplatePerformanceColumns,
                    ClassRecordTemplatePerformanceTotalColumn,
                    18,
                    ClassRecordTemplatePerformanceWsColumn,
                    headerRow,
                    students,
                    quarterIndex,
                    (_, sourceOffset) => (sourceOffset + 1).ToString(CultureInfo.InvariantCulture),
                    preserveTargetPositions: false),
                BuildClassRecordTemplateComponentLayout(
                    ClassRecordTemplateAssessmentSourceIndices,
                    ClassRecordTemplateAssessmentColumns,
                    ClassRecordTemplateAssessmentTotalColumn,
                    ClassRecordTemplateAssessmentPsColumn,
                    ClassRecordTemplateAssessmentWsColumn,
                    headerRow,
                    students,
                    quarterIndex,
                    (_, sourceOffset) => sourceOffset >= 0 && sourceOffset < ClassRecordQuarterlyAssessmentScoreLabels.Length
                        ? ClassRecordQuarterlyAssessmentScoreLabels[sourceOffset]
                        : (sourceOffset + 1).ToString(CultureInfo.InvariantCulture),
                    preserveTargetPositions: true));
        }

        /// <summary>
        /// Maps source score indices to template columns for one component. Only indices with data
        /// are kept, and at most ten of them. The result carries the full target column list
        /// together with the total, PS and WS column numbers.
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
            bool preserveTargetPositions)
        {
            // Each used index keeps its original offset, because labels and preserved positions
            // depend on where it sat in sourceIndices, not on its rank among the used ones.
            var usedSourceColumns = sourceIndices
                .Select((sourceIndex, sourceOffset) => new
                {
                    SourceIndex = sourceIndex,
                    SourceOffset = sourceOffset
                })
                .Where(item => IsClassRecordTemplateSourceColumnUsed(headerRow, students, quarterIndex, item.SourceIndex))
                .Take(10)
                .ToList();

            List<ClassRecordTemplateScoreColumn> scoreColumns;
            // With sources [a, b, c] where only b and c have data and targets [X, Y, Z], preserved
            // positions give b→Y and c→Z. The compacted branch below gives b→X and c→Y. In the
            // preserved branch, offsets beyond the target list are dropped.
            if (preserveTargetPositions)
            {
                scoreColumns = usedSourceColumns
                    .Where(item => item.SourceOffset >= 0 && item.SourceOffset < targetColumns.Count)
                    .Select(item => new ClassRecordTemplateScoreColumn(
                        item.SourceIndex,
                        targetColumns[item.SourceOffset],
                        labelFactory(item.SourceIndex, item.SourceOffset)))
                    .ToList();
            }
            else
            {
                // Compacting takes only as many used columns as there are target columns, so extra
                // used sources are not exported.
                scoreColumns = usedSourceColumns
                    .Take(targetColumns.Count)
                    .Select((item, targetOffset) => new ClassRecordTemplateScoreColumn(
                        item.SourceIndex,
                        targetColumns[targetOffset],
                        labelFactory(item.SourceIndex, item.SourceOffset)))
                    .ToList();
            }

            // All target columns are passed, not only the mapped ones, so later steps see every
            // template slot for this component.
            return new ClassRecordTemplateComponentLayout(
                scoreColumns,
                targetColumns.ToList(),
                totalColumn,
                psColumn,
                wsColumn);
        }

        /// <summary>
        /// A source column counts as used when its HPS header cell has a value or any student has a
        /// score there for the quarter. An index beyond either list reads as null and does not
        /// count.
        /// </summary>
        private static bool IsClassRecordTemplateSourceColumnUsed(
            ObservableCollection<double?> headerRow,
            IReadOnlyList<Student> students,
            int quarterIndex,
            int sourceIndex)
        {
            if (headerRow.ElementAtOrDefault(sourceIndex).HasValue)
            {
                return true;
            }

            return students.Any(student => GetClassRecordStudentValuesForQuarter(student, quarterIndex).ElementAtOrDefault(sourceIndex).HasValue);
        }

        /// <summary>
        /// The summary bands are offset from the term bands: the first male summary row is 13 but
        /// reads term row 12, and female summary rows read term rows from 63. This works because
        /// both sheets use the same gender split and order.
        /// </summary>
        private void PopulateClassRecordSummaryWorksheet(
            DocumentFormat.OpenXml.Spreadsheet.Worksheet worksheet,
            IReadOnlyList<Student> students,
            ClassRecordEntry selectedClass)
        {
            WriteClassRecordSummaryMetadata(worksheet, selectedClass);
            var maleStudents = students.Where(student => !student.IsFemale).ToList();
            var femaleStudents = students.Where(student => student.IsFemale).ToList();

            WriteClassRecordSummaryStudentSection(
                worksheet,
                maleStudents,
                summaryStartRow: 13,
                summaryEndRow: ClassRecordSummaryMaleEndRow,
                termStartRow: 12);
            WriteClassRecordSummaryStudentSection(
                worksheet,
                femaleStudents,
                summaryStartRow: ClassRecordSummaryFemaleStartRow,
                summaryEndRow: ClassRecordSummaryFemaleEndRow,
                termStartRow: 63);
        }

        private void WriteClassRecordSummaryMetadata(
            DocumentFormat.OpenXml.Spreadsheet.Worksheet worksheet,
            ClassRecordEntry selectedClass)
        {
            // Without a provider or profile, six empty strings are used, so the metadata cells are
            // written blank rather than left untouched.
            var profile = ClassRecordExportProfileContextProvider?.Invoke() ?? new ClassRecordExportProfileContext(
                string.Empty,
                string.Empty,
                string.Empty,
                string.Empty,
                string.Empty,
                string.Empty);

            SetTextCell(worksheet, "G5", profile.Region);
            SetTextCell(worksheet, "O5", profile.Division);
            SetTextCell(worksheet, "G6", profile.SchoolName);
            SetTextCell(worksheet, "W6", profile.SchoolId);
            SetTextCell(worksheet, "K8", BuildClassRecordTemplateGradeSection(selectedClass));
            SetTextCell(worksheet, "W8", profile.SchoolYear);
            SetTextCell(worksheet, "K9", profile.TeacherName);
            // A null class or subject writes an empty string, and the subject name is trimmed.
            SetTextCell(worksheet, "W9", selectedClass?.SubjectName?.Trim() ?? string.Empty);
        }

        /// <summary>
        /// Capacity is the band's row count. For a band of rows 13 to 17 with 3 students, capacity
        /// is 5, rows 13 to 15 are filled, and rows 16 and 17 are hidden. Students beyond capacity
        /// are not written.
        /// </summary>
        private void WriteClassRecordSummaryStudentSection(
            DocumentFormat.OpenXml.Spreadsheet.Worksheet worksheet,
            IReadOnlyList<Student> students,
            int summaryStartRow,
            int summaryEndRow,
            int termStartRow)
        {
            var capacity = summaryEndRow - summaryStartRow + 1;
            var exportedCount = Math.Min(students.Count, capacity);

            // Every row in the band is cleared and its hidden state reset first, so template
            // content or earlier values never remain in unused rows.
            for (var offset = 0; offset < capacity; offset++)
            {
                var row = summaryStartRow + offset;
                SetClassRecordTemplateRowHidden(worksheet, row, offset >= exportedCount);
                ClearClassRecordSummaryStudentRow(worksheet, row);
            }

            for (var studentOffset = 0; studentOffset < exportedCount; studentOffset++)
            {
                var summaryRow = summaryStartRow + studentOffset;
                var sourceRow = termStartRow + studentOffset;

                // Column 1 holds a running number starting at 1, and column 2 holds the display
                // name.
                SetNumberCell(worksheet, summaryRow, 1, studentOffset + 1);
                SetTextCell(worksheet, summaryRow, 2, GetClassRecordStudentDisplayName(students[studentOffset]));
                // Columns 6, 10 and 14 are F, J and N. Each mirrors a term sheet's AA cell for the
                // matching student row and shows blank while that cell is empty.
                SetClassRecordSummaryFormula(
                    worksheet,
                    summaryRow,
                    6,
                    $"IF(TERM1!AA{sourceRow}=\"\",\"\",TERM1!AA{sourceRow})");
                SetClassRecordSummaryFormula(
                    worksheet,
                    summaryRow,
                    10,
                    $"IF(TERM2!AA{sourceRow}=\"\",\"\",TERM2!AA{sourceRow})");
                SetClassRecordSummaryFormula(
                    worksheet,
                    summaryRow,
                    14,
                    $"IF(TERM3!AA{sourceRow}=\"\",\"\",TERM3!AA{sourceRow})");
                // Column 18 (R) averages the three terms only when all three are numeric. For
                // example, 85, 90 and 88 give 87.67, while a missing term gives blank. The
                // descriptor and remark formulas read this R cell.
                SetClassRecordSummaryFormula(
                    worksheet,
                    summaryRow,
                    18,
                    $"IF(COUNT(F{summaryRow},J{summaryRow},N{summaryRow})<3,\"\",ROUND(AVERAGE(F{summaryRow},J{summaryRow},N{summaryRow}),2))");
                SetClassRecordSummaryFormula(
                    worksheet,
                    summaryRow,
                    ClassRecordSummaryDescriptorColumn,
                    BuildClassRecordSummaryDescriptorFormula(summaryRow));
                SetClassRecordSummaryFormula(
                    worksheet,
                    summaryRow,
                    ClassRecordSummaryRemarkColumn,
                    BuildClassRecordSummaryRemarkFormula(summaryRow));
            }
        }

        /// <summary>
        /// Clears exactly the columns the student writer fills, leaving the rest of the row's
        /// template formatting in place.
        /// </summary>
        private static void ClearClassRecordSummaryStudentRow(
            DocumentFormat.OpenXml.Spreadsheet.Worksheet worksheet,
            int row)
        {
            foreach (var column in new[] { 1, 2, 6, 10, 14, 18, ClassRecordSummaryDescriptorColumn, ClassRecordSummaryRemarkColumn })
            {
                ClearCellValue(GetOrCreateCell(worksheet, row, column));
            }
        }

        /// <summary>
        /// The cached value, inline string and data type are removed so that no stale or typed
        /// value is shown in place of the formula's result before recalculation.
        /// </summary>
        private static void SetClassRecordSummaryFormula(
            DocumentFormat.OpenXml.Spreadsheet.Worksheet worksheet,
            int row,
            int column,
            string formula)
        {
            var cell = GetOrCreateCell(worksheet, row, column);
            cell.CellFormula = new DocumentFormat.OpenXml.Spreadsheet.CellFormula(formula);
            cell.CellValue = null;
            cell.InlineString = null;
            cell.DataType = null;
        }

        /// <summary>
        /// Builds nested IFs from rules whose min and max both parse and whose name is non-blank.
        /// The rules are sorted by descending min and each one wraps the previous, so the
        /// lowest-min rule becomes the outermost test. For example, 90–100 "A" and 75–89 "B" yield
        /// IF(75..89,"B",IF(90..100,"A","")).
        /// </summary>
        private string BuildClassRecordSummaryDescriptorFormula(int row)
        {
            var descriptorFormula = "\"\"";
            var descriptorRules = ClassRecordDescriptorRules
                .Select(rule => new
                {
                    Rule = rule,
                    HasMin = TryParsePercentageValue(rule.MinGrade, out var min),
                    Min = min,
                    HasMax = TryParsePercentageValue(rule.MaxGrade, out var max),
                    Max = max
                })
                .Where(item => item.HasMin && item.HasMax && !string.IsNullOrWhiteSpace(item.Rule.DescriptorName))
                .OrderByDescending(item => item.Min)
                .ToList();

            foreach (var descriptorRule in descriptorRules)
            {
                // The comparisons use ROUND(R,0), so an average of 89.5 rounds to 90 and matches a
                // 90–100 rule. A rounded value that fits no range yields an empty string.
                descriptorFormula =
                    $"IF(AND(ROUND(R{row},0)>={FormatClassRecordFormulaNumber(descriptorRule.Min)},ROUND(R{row},0)<={FormatClassRecordFormulaNumber(descriptorRule.Max)}),\"{EscapeClassRecordFormulaText(descriptorRule.Rule.DescriptorName.Trim())}\",{descriptorFormula})";
            }

            // An empty average cell yields an empty descriptor instead of falling through the
            // range tests.
            return $"IF(R{row}=\"\",\"\",{descriptorFormula})";
        }

        /// <summary>
        /// Builds the remark formula with the same inside-out nesting as the descriptor formula. It
        /// uses the quarter remarks rules with non-blank labels, ordered by descending MinGrade,
        /// and compares against the rounded R value.
        /// </summary>
        private string BuildClassRecordSummaryRemarkFormula(int row)
        {
            var remarksFormula = "\"\"";
            foreach (var remarksRule in _quarterRemarksRules
                .Where(rule => !string.IsNullOrWhiteSpace(rule.Label))
                .OrderByDescending(rule => rule.MinGrade))
            {
                remarksFormula =
                    $"IF(AND(ROUND(R{row},0)>={remarksRule.MinGrade},ROUND(R{row},0)<={remarksRule.MaxGrade}),\"{EscapeClassRecordFormulaText(remarksRule.Label.Trim())}\",{remarksFormula})";
            }

            // A blank average yields a blank remark.
            return $"IF(R{row}=\"\",\"\",{remarksFormula})";
        }

        /// <summary>
        /// Uses the invariant culture so the decimal separator is always a point, with up to eight
        /// decimals and no trailing zeros. For example, 74.5 becomes "74.5" and 90 becomes "90".
        /// </summary>
        private static string FormatClassRecordFormulaNumber(double value)
        {
            return value.ToString("0.########", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Doubles each quote to form a valid Excel string literal. For example, He said "Hi"
        /// becomes He said ""Hi"" inside the formula.
        /// </summary>
        private static string EscapeClassRecordFormulaText(string value)
        {
            return value.Replace("\"", "\"\"");
        }
    }
}
