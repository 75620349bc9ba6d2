/*
 * Builds a per-quarter "Class Record" worksheet with ClosedXML and computes the grades shown in
 * it. It also tidies a finished workbook through the Open XML SDK so that Excel recalculates it on
 * open. Each student's quarter values are a 32-slot collection that maps to columns 3 to 34 of the
 * sheet. The initial grade is the sum of the three weighted-score (WS) slots, which the final
 * grade then transmutes. Quarter indexes, prefixes and labels map to each other, and any unknown
 * index or prefix falls back to Q1. Additional grades are stored in two places: in a dictionary
 * keyed by selected class and quarter, or in slot 0 of a student's per-quarter Extra collection.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DocumentFormat.OpenXml.Packaging;
using CyreDor.Application.Collections;
using CyreDor.Application.Services;
using CyreDor.Core.Models;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Media;
using System.Net.Mail;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using WpfApplication = System.Windows.Application;
using WpfColor = System.Windows.Media.Color;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;

namespace CyreDor.Application.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        public string ClassRecordComponent1Header { get; }
        public string ClassRecordComponent2Header { get; }
        public string ClassRecordComponent3Header { get; }
        public string Quarter1TabLabel { get; }
        public string Quarter2TabLabel { get; }
        public string Quarter3TabLabel { get; }
        public string Quarter4TabLabel { get; }
        public string ClassRecordFinalGradeHeader { get; }

        public int SelectedClassRecordIndex { get; set; }
        public string SectionName { get; set; }
        public bool IsClassRecordAdditionalGradeEnabled { get; set; }

        /// <summary>
        /// Workbook file name, resolved under the application's Templates folder by
        /// GetClassRecordGradesheetTemplatePath.
        /// </summary>
        private const string ClassRecordGradesheetTemplateFileName = "ClassRecord_Gradesheet_Template.xlsx";
        /// <summary>
        /// Offset from the first score column to the third component's block: 3 + 26 puts that
        /// block at column 29.
        /// </summary>
        private const int ClassRecordSummaryRemarkColumn = 26;
        /// <summary>
        /// Value index of the second component's WS column (sheet column 28); it is one of the
        /// three slots summed into the initial grade.
        /// </summary>
        private const int ClassRecordTemplateAssessmentWsColumn = 25;
        /// <summary>
        /// Number of value slots written for each row, indexes 0 to 31, in sheet columns 3 to 34;
        /// the summary columns start right after them.
        /// </summary>
        private const int ClassRecordComponentColumnCount = 32;
        /// <summary>
        /// Used as a value index: slot 31 is the third component's WS column (sheet column 34) and
        /// is summed into the initial grade.
        /// </summary>
        private const int ClassRecordLegacyComponentColumnCount = 31;
        /// <summary>
        /// Value index of the third component's TOTAL column; 3 + 29 gives sheet column 32, which
        /// the export hides.
        /// </summary>
        private const int ClassRecordQuarterlyAssessmentTotalColumnIndex = 29;

        [ObservableProperty] private BulkObservableCollection<Student> students;
        [ObservableProperty] private string gradeLevel;

        /// <summary>
        /// Class-level additional grades keyed by selected class index and normalized quarter
        /// prefix; a missing key means no grade is stored.
        /// </summary>
        private readonly Dictionary<(int ClassIndex, string QuarterPrefix), double?> _classRecordAdditionalGrades = [];
        /// <summary>
        /// Row-6 labels for the three score columns of the third component, which replace the
        /// default numbers 1 to 3.
        /// </summary>
        private static readonly string[] ClassRecordQuarterlyAssessmentScoreLabels = ["20", "30", "50"];

        private static string GetClassRecordGradesheetTemplatePath() =>
            Path.Combine(AppContext.BaseDirectory, "Templates", ClassRecordGradesheetTemplateFileName);

        /// <summary>
        /// Falls back to the view model's GradeLevel and SectionName when the class has none, e.g.
        /// "gr.  7" and " A " give "Grade 7 - A"; with a grade only it returns "Grade 7", and with
        /// a section only it returns just the section.
        /// </summary>
        private string BuildClassRecordTemplateGradeSection(ClassRecordEntry selectedClass)
        {
            var gradeLevel = selectedClass?.GradeLevel;
            var sectionName = selectedClass?.SectionName;

            if (string.IsNullOrWhiteSpace(gradeLevel))
            {
                gradeLevel = GradeLevel;
            }

            if (string.IsNullOrWhiteSpace(sectionName))
            {
                sectionName = SectionName;
            }

            gradeLevel = NormalizeGradeLevelText(gradeLevel);
            sectionName = sectionName?.Trim() ?? string.Empty;

            if (string.IsNullOrWhiteSpace(gradeLevel))
            {
                return sectionName;
            }

            if (string.IsNullOrWhiteSpace(sectionName))
            {
                return $"Grade {gradeLevel}";
            }

            return $"Grade {gradeLevel} - {sectionName}";
        }

        /// <summary>
        /// A non-blank label is trimmed and upper-cased; otherwise the zero-based index becomes a
        /// one-based title, e.g. index 2 gives "TERM 3".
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
        /// Strips one leading "Grade" or "Gr." prefix, case-insensitively, and collapses runs of
        /// spaces, so "Grade  10  B" becomes "10 B"; null or blank input gives an empty string.
        /// </summary>
        private static string NormalizeGradeLevelText(string gradeLevel)
        {
            var normalized = (gradeLevel ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return string.Empty;
            }

            foreach (var prefix in new[] { "Grade", "Gr." })
            {
                if (normalized.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    // The break stops after the first match, so at most one prefix is removed.
                    normalized = normalized[prefix.Length..].Trim();
                    break;
                }
            }

            return string.Join(" ", normalized.Split([' '], StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>
        /// Sets up a saved workbook so Excel rebuilds its formula state on open: it drops the
        /// calculation chain, cleans each sheet, and forces a full recalculation on load.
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
                // The calculation chain lists formula cells in order. Deleting it makes Excel
                // rebuild it, so a chain that no longer matches the edited cells does not carry
                // over.
                workbookPart.DeletePart(workbookPart.CalculationChainPart);
            }

            foreach (var worksheetPart in workbookPart.WorksheetParts)
            {
                RemoveInvalidDataValidations(worksheetPart.Worksheet);
                NormalizeInvalidPageSetup(worksheetPart.Worksheet);
                // Each worksheet is saved after it is changed, because the workbook save further
                // down does not cover worksheet parts.
                worksheetPart.Worksheet.Save();
            }

            var calculationProperties = workbookPart.Workbook.CalculationProperties;
            if (calculationProperties == null)
            {
                calculationProperties = new DocumentFormat.OpenXml.Spreadsheet.CalculationProperties();
                var definedNames = workbookPart.Workbook.DefinedNames;
                if (definedNames != null)
                {
                    // The new calculation properties go after the defined names, or else after
                    // sheets, to keep the child order the workbook schema expects; appending is
                    // the last resort.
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

            // Automatic mode together with full calculation on load makes Excel recompute every
            // formula when the file opens, instead of showing cached values.
            calculationProperties.CalculationMode = DocumentFormat.OpenXml.Spreadsheet.CalculateModeValues.Auto;
            calculationProperties.ForceFullCalculation = true;
            calculationProperties.FullCalculationOnLoad = true;
            workbookPart.Workbook.Save();
        }

        /// <summary>
        /// Removes validations that apply to no cell range. Both loops iterate over a ToList copy
        /// because they remove elements while iterating.
        /// </summary>
        private static void RemoveInvalidDataValidations(DocumentFormat.OpenXml.Spreadsheet.Worksheet worksheet)
        {
            foreach (var dataValidations in worksheet.Descendants<DocumentFormat.OpenXml.Spreadsheet.DataValidations>().ToList())
            {
                var changed = false;
                foreach (var dataValidation in dataValidations.Elements<DocumentFormat.OpenXml.Spreadsheet.DataValidation>().ToList())
                {
                    if (string.IsNullOrWhiteSpace(dataValidation.SequenceOfReferences?.InnerText))
                    {
                        dataValidation.Remove();
                        changed = true;
                    }
                }

                var count = dataValidations.Elements<DocumentFormat.OpenXml.Spreadsheet.DataValidation>().LongCount();
                // A container with no validations left is removed entirely; otherwise its Count
                // attribute is rewritten only when something was removed, so it matches the
                // remaining children.
                if (count == 0)
                {
                    dataValidations.Remove();
                }
                else if (changed)
                {
                    dataValidations.Count = (uint)count;
                }
            }
        }

        /// <summary>
        /// Only a DPI explicitly set to 0 is replaced with 300; a missing DPI attribute is left
        /// unset.
        /// </summary>
        private static void NormalizeInvalidPageSetup(DocumentFormat.OpenXml.Spreadsheet.Worksheet worksheet)
        {
            foreach (var pageSetup in worksheet.Descendants<DocumentFormat.OpenXml.Spreadsheet.PageSetup>())
            {
                if (pageSetup.HorizontalDpi?.Value == 0)
                {
                    pageSetup.HorizontalDpi = 300U;
                }

                if (pageSetup.VerticalDpi?.Value == 0)
                {
                    pageSetup.VerticalDpi = 300U;
                }
            }
        }

        /// <summary>
        /// Layout: row 1 title, row 2 quarter label, row 3 class label, rows 5 and 6 headers, row 7
        /// highest possible scores, row 8 graded flags, then a MALE label row with its students and
        /// a FEMALE label row with its students.
        /// </summary>
        private void WriteClassRecordExportWorksheet(
            ClosedXML.Excel.IXLWorksheet worksheet,
            IReadOnlyList<Student> students,
            int quarterIndex,
            string quarterLabel,
            ClassRecordEntry selectedClass)
        {
            string[] componentHeaders =
            [
                ClassRecordComponent1Header,
                ClassRecordComponent2Header,
                ClassRecordComponent3Header
            ];

            worksheet.Cell(1, 1).Value = "Class Record";
            worksheet.Cell(1, 1).Style.Font.Bold = true;
            worksheet.Cell(1, 1).Style.Font.FontSize = 16;
            worksheet.Cell(2, 1).Value = quarterLabel;
            worksheet.Cell(3, 1).Value = BuildClassRecordExportClassLabel(selectedClass);
            worksheet.Cell(5, 1).Value = "No.";
            worksheet.Cell(5, 2).Value = "Learners' Names";

            // Component blocks begin at columns 3, 16 and 29. Each block holds its score columns
            // followed by TOTAL, PS and WS, so the blocks fill columns 3 to 34 without gaps.
            var firstScoreColumn = 3;
            WriteClassRecordComponentExportHeader(worksheet, firstScoreColumn + 0, componentHeaders[0], 10);
            WriteClassRecordComponentExportHeader(worksheet, firstScoreColumn + 13, componentHeaders[1], 10);
            WriteClassRecordComponentExportHeader(
                worksheet,
                firstScoreColumn + ClassRecordSummaryRemarkColumn,
                componentHeaders[2],
                3,
                ClassRecordQuarterlyAssessmentScoreLabels);

            // With 32 value columns starting at column 3, the summary columns are Initial Grade
            // 35, final grade 36, DESCRIPTOR 37 and, when enabled, Additional Grade 38.
            var summaryInitialColumn = firstScoreColumn + ClassRecordComponentColumnCount;
            var summaryFinalColumn = summaryInitialColumn + 1;
            var descriptorColumn = summaryFinalColumn + 1;
            var additionalGradeColumn = descriptorColumn + 1;
            // The last column bounds every merge, fill and border further down, so the optional
            // Additional Grade column is styled only when it is exported.
            var lastExportColumn = IsClassRecordAdditionalGradeEnabled ? additionalGradeColumn : descriptorColumn;
            var quarterPrefix = GetClassRecordQuarterPrefix(quarterIndex);

            worksheet.Cell(5, summaryInitialColumn).Value = "Initial Grade";
            worksheet.Range(5, summaryInitialColumn, 6, summaryInitialColumn).Merge();
            worksheet.Cell(5, summaryFinalColumn).Value = ClassRecordFinalGradeHeader;
            worksheet.Range(5, summaryFinalColumn, 6, summaryFinalColumn).Merge();
            worksheet.Cell(5, descriptorColumn).Value = "DESCRIPTOR";
            worksheet.Range(5, descriptorColumn, 6, descriptorColumn).Merge();
            if (IsClassRecordAdditionalGradeEnabled)
            {
                worksheet.Cell(5, additionalGradeColumn).Value = "Additional Grade";
                worksheet.Range(5, additionalGradeColumn, 6, additionalGradeColumn).Merge();
            }
            worksheet.Range(5, summaryInitialColumn, 6, lastExportColumn).Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Center;
            worksheet.Range(5, summaryInitialColumn, 6, lastExportColumn).Style.Alignment.Vertical = ClosedXML.Excel.XLAlignmentVerticalValues.Center;

            WriteClassRecordExportValueRow(
                worksheet,
                7,
                "HIGHEST POSSIBLE SCORE",
                GetClassRecordHeaderRowForQuarter(quarterIndex),
                lastExportColumn);

            WriteClassRecordExportGradedRow(
                worksheet,
                8,
                "GRADED",
                GetClassRecordGradedRowForQuarter(quarterIndex),
                lastExportColumn);

            // Row numbers continue across the gender groups: with 3 males and 2 females, the
            // females are numbered 4 and 5.
            var row = 9;
            WriteClassRecordGenderLabelRow(worksheet, row++, "MALE", lastExportColumn);
            var rowNumber = 1;
            foreach (var student in students.Where(student => !student.IsFemale))
            {
                WriteClassRecordStudentExportRow(
                    worksheet,
                    row++,
                    rowNumber++,
                    student,
                    quarterIndex,
                    quarterPrefix,
                    summaryInitialColumn,
                    summaryFinalColumn,
                    descriptorColumn,
                    IsClassRecordAdditionalGradeEnabled ? additionalGradeColumn : null);
            }

            WriteClassRecordGenderLabelRow(worksheet, row++, "FEMALE", lastExportColumn);
            foreach (var student in students.Where(student => student.IsFemale))
            {
                WriteClassRecordStudentExportRow(
                    worksheet,
                    row++,
                    rowNumber++,
                    student,
                    quarterIndex,
                    quarterPrefix,
                    summaryInitialColumn,
                    summaryFinalColumn,
                    descriptorColumn,
                    IsClassRecordAdditionalGradeEnabled ? additionalGradeColumn : null);
            }

            // The border range runs from header row 5 to the last written row.
            var bodyRange = worksheet.Range(5, 1, Math.Max(8, row - 1), lastExportColumn);
            bodyRange.Style.Border.OutsideBorder = ClosedXML.Excel.XLBorderStyleValues.Thin;
            bodyRange.Style.Border.InsideBorder = ClosedXML.Excel.XLBorderStyleValues.Thin;
            bodyRange.Style.Alignment.Vertical = ClosedXML.Excel.XLAlignmentVerticalValues.Center;
            // Column widths are fitted to content first; then the third component's TOTAL column
            // (32) is hidden and the names column is widened to at least 28.
            worksheet.Columns().AdjustToContents();
            worksheet.Column(firstScoreColumn + ClassRecordQuarterlyAssessmentTotalColumnIndex).Hide();
            worksheet.Column(2).Width = Math.Max(28, worksheet.Column(2).Width);
            // Freezing 6 rows and 2 columns keeps the headers, numbers and names visible while
            // scrolling.
            worksheet.SheetView.FreezeRows(6);
            worksheet.SheetView.FreezeColumns(2);
        }

        /// <summary>
        /// Writes one component block: the header is merged across row 5 from the first score
        /// column to WS, and row 6 labels each score column, then TOTAL, PS and WS. With a start of
        /// 16 and 10 scores, TOTAL is column 26, PS 27 and WS 28.
        /// </summary>
        private static void WriteClassRecordComponentExportHeader(
            ClosedXML.Excel.IXLWorksheet worksheet,
            int startColumn,
            string header,
            int scoreColumnCount,
            IReadOnlyList<string> scoreLabels = null)
        {
            var totalColumn = startColumn + scoreColumnCount;
            var psColumn = totalColumn + 1;
            var wsColumn = totalColumn + 2;

            worksheet.Range(5, startColumn, 5, wsColumn).Merge();
            worksheet.Cell(5, startColumn).Value = header;
            worksheet.Cell(5, startColumn).Style.Font.Bold = true;
            worksheet.Cell(5, startColumn).Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Center;

            for (var i = 0; i < scoreColumnCount; i++)
            {
                // Uses the supplied label when one exists for this position; otherwise it uses the
                // one-based position, so the first two components show 1 to 10.
                worksheet.Cell(6, startColumn + i).Value = scoreLabels != null && i < scoreLabels.Count ? scoreLabels[i] : i + 1;
            }

            worksheet.Cell(6, totalColumn).Value = "TOTAL";
            worksheet.Cell(6, psColumn).Value = "PS";
            worksheet.Cell(6, wsColumn).Value = "WS";
            worksheet.Range(6, startColumn, 6, wsColumn).Style.Font.Bold = true;
            worksheet.Range(6, startColumn, 6, wsColumn).Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Center;
        }

        /// <summary>
        /// Merges the whole row up to the last export column and shades it to separate the male and
        /// female groups.
        /// </summary>
        private static void WriteClassRecordGenderLabelRow(ClosedXML.Excel.IXLWorksheet worksheet, int row, string label, int lastColumn)
        {
            worksheet.Range(row, 1, row, lastColumn).Merge();
            worksheet.Cell(row, 1).Value = label;
            worksheet.Cell(row, 1).Style.Font.Bold = true;
            worksheet.Cell(row, 1).Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromHtml("#D9E2E7");
        }

        /// <summary>
        /// Value i goes to column i + 3. ElementAtOrDefault gives null past the end of a short
        /// collection, so all 32 cells are still written.
        /// </summary>
        private static void WriteClassRecordExportValueRow(
            ClosedXML.Excel.IXLWorksheet worksheet,
            int row,
            string label,
            ObservableCollection<double?> values,
            int lastColumn)
        {
            worksheet.Cell(row, 2).Value = label;
            worksheet.Cell(row, 2).Style.Font.Bold = true;

            for (var i = 0; i < ClassRecordComponentColumnCount; i++)
            {
                WriteNullableClassRecordValue(worksheet.Cell(row, i + 3), values.ElementAtOrDefault(i), i);
            }

            worksheet.Range(row, 1, row, lastColumn).Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromHtml("#F1F6F8");
        }

        /// <summary>
        /// Marks "YES" only in columns that IsDefaultClassRecordGradedColumn accepts and that have
        /// a value; every other cell is set to an empty string.
        /// </summary>
        private static void WriteClassRecordExportGradedRow(
            ClosedXML.Excel.IXLWorksheet worksheet,
            int row,
            string label,
            ObservableCollection<double?> values,
            int lastColumn)
        {
            worksheet.Cell(row, 2).Value = label;
            worksheet.Cell(row, 2).Style.Font.Bold = true;

            for (var i = 0; i < ClassRecordComponentColumnCount; i++)
            {
                worksheet.Cell(row, i + 3).Value = IsDefaultClassRecordGradedColumn(i) && values.ElementAtOrDefault(i).HasValue
                    ? "YES"
                    : string.Empty;
            }

            worksheet.Range(row, 1, row, lastColumn).Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromHtml("#EAF8FB");
        }

        /// <summary>
        /// Writes the number, the display name and 32 value cells, then the initial grade, final
        /// grade and descriptor. The additional grade used here comes from the student's own Extra
        /// slot, not from the class-level dictionary.
        /// </summary>
        private void WriteClassRecordStudentExportRow(
            ClosedXML.Excel.IXLWorksheet worksheet,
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
            var values = GetClassRecordStudentValuesForQuarter(student, quarterIndex);
            worksheet.Cell(row, 1).Value = number;
            worksheet.Cell(row, 2).Value = GetClassRecordStudentDisplayName(student);
            for (var i = 0; i < ClassRecordComponentColumnCount; i++)
            {
                WriteClassRecordStudentExportValue(worksheet.Cell(row, i + 3), student, quarterPrefix, i, values.ElementAtOrDefault(i));
            }

            var initialGrade = CalculateClassRecordInitialGrade(student, quarterPrefix, values);
            var additionalGrade = GetAppliedClassRecordAdditionalGrade(student, quarterPrefix);
            var finalGrade = CalculateClassRecordFinalGrade(student, quarterPrefix, values, additionalGrade);
            WriteNullableClassRecordValue(worksheet.Cell(row, initialGradeColumn), initialGrade);
            WriteNullableClassRecordValue(worksheet.Cell(row, finalGradeColumn), finalGrade);
            // The descriptor rule is resolved from the final grade. With no rule the cell is left
            // blank, and the font color is derived from the rule's color, or from null when there
            // is no rule.
            var descriptorRule = ResolveClassRecordDescriptorRule(finalGrade);
            worksheet.Cell(row, descriptorColumn).Value = descriptorRule?.DescriptorName ?? string.Empty;
            worksheet.Cell(row, descriptorColumn).Style.Font.FontColor = GetClassRecordDescriptorExportColor(descriptorRule?.TextColor);
            if (additionalGradeColumn.HasValue)
            {
                // The additional grade is written only when an initial grade exists, so students
                // without one get an empty editable cell.
                WriteNullableClassRecordValue(
                    worksheet.Cell(row, additionalGradeColumn.Value),
                    initialGrade.HasValue ? additionalGrade : null,
                    isEditableCell: true);
            }
        }

        /// <summary>
        /// Quarter index 0 to 3 picks that quarter's highest-possible-score row; any other index
        /// falls back to Q1. The graded-row, student-value and label lookups below use the same
        /// mapping.
        /// </summary>
        private ObservableCollection<double?> GetClassRecordHeaderRowForQuarter(int quarterIndex) =>
            quarterIndex switch
            {
                0 => Q1HeaderExtra,
                1 => Q2HeaderExtra,
                2 => Q3HeaderExtra,
                3 => Q4HeaderExtra,
                _ => Q1HeaderExtra
            };

        private ObservableCollection<double?> GetClassRecordGradedRowForQuarter(int quarterIndex) =>
            quarterIndex switch
            {
                0 => Q1GradedRow,
                1 => Q2GradedRow,
                2 => Q3GradedRow,
                3 => Q4GradedRow,
                _ => Q1GradedRow
            };

        private static ObservableCollection<double?> GetClassRecordStudentValuesForQuarter(Student student, int quarterIndex) =>
            quarterIndex switch
            {
                0 => student.Q1,
                1 => student.Q2,
                2 => student.Q3,
                3 => student.Q4,
                _ => student.Q1
            };

        private string GetClassRecordQuarterLabel(int quarterIndex) =>
            quarterIndex switch
            {
                0 => Quarter1TabLabel,
                1 => Quarter2TabLabel,
                2 => Quarter3TabLabel,
                3 => Quarter4TabLabel,
                _ => Quarter1TabLabel
            };

        /// <summary>
        /// Accepts prefix text as given, with no normalization; "SUMMARY" has its own label and any
        /// unmatched text falls back to the Q1 label.
        /// </summary>
        private string GetClassRecordQuarterLabel(string quarterPrefix) =>
            quarterPrefix switch
            {
                "Q1" => Quarter1TabLabel,
                "Q2" => Quarter2TabLabel,
                "Q3" => Quarter3TabLabel,
                "Q4" => Quarter4TabLabel,
                "SUMMARY" => "Summary of Grades",
                _ => Quarter1TabLabel
            };

        private static string GetClassRecordQuarterPrefix(int quarterIndex) =>
            quarterIndex switch
            {
                0 => "Q1",
                1 => "Q2",
                2 => "Q3",
                3 => "Q4",
                _ => "Q1"
            };

        /// <summary>
        /// Normalizes the prefix before mapping it, so whatever NormalizeClassRecordQuarterPrefix
        /// returns for it decides the index; an unmatched result gives 0.
        /// </summary>
        private static int GetClassRecordQuarterIndex(string quarterPrefix)
        {
            var normalized = NormalizeClassRecordQuarterPrefix(quarterPrefix);
            return normalized switch
            {
                "Q1" => 0,
                "Q2" => 1,
                "Q3" => 2,
                "Q4" => 3,
                _ => 0
            };
        }

        private static string BuildClassRecordExportClassLabel(ClassRecordEntry selectedClass) =>
            selectedClass == null
                ? "Class"
                : ClassRecordEntry.BuildSubjectGradeSectionTitle(selectedClass.SubjectName, selectedClass.GradeLevel, selectedClass.SectionName);

        /// <summary>
        /// Formats "Last, First M" from the name parts, skipping blank first-name and
        /// middle-initial parts. If only one side is present it returns just that side, and if both
        /// last and first names are blank it returns the stored full name.
        /// </summary>
        private static string GetClassRecordStudentDisplayName(Student student)
        {
            if (string.IsNullOrWhiteSpace(student.LastName) && string.IsNullOrWhiteSpace(student.FirstName))
            {
                return student.Name;
            }

            var first = string.Join(" ", new[] { student.FirstName, student.MiddleInitial }
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Select(value => value.Trim()));
            var last = student.LastName?.Trim() ?? string.Empty;
            return string.IsNullOrWhiteSpace(first)
                ? last
                : string.IsNullOrWhiteSpace(last) ? first : $"{last}, {first}";
        }

        /// <summary>
        /// Overload without a student, which passes null student and prefix to the exemption check.
        /// </summary>
        private static double? CalculateClassRecordInitialGrade(ObservableCollection<double?> values) =>
            CalculateClassRecordInitialGrade(null, null, values);

        /// <summary>
        /// Returns null when slot 28 is empty and not exempted. Otherwise it sums whichever of the
        /// WS slots 12, 25 and 31 hold values, rounded to two decimals with halves away from zero.
        /// For example, 12.5 + 24 + 40.255 gives 76.76; if none of the three holds a value it
        /// returns null.
        /// </summary>
        private static double? CalculateClassRecordInitialGrade(
            Student student,
            string quarterPrefix,
            ObservableCollection<double?> values)
        {
            var initialPercentage = values.ElementAtOrDefault(28);
            if (!initialPercentage.HasValue && !IsClassRecordScoreExempted(student, quarterPrefix, 28))
            {
                return null;
            }

            var total = 0d;
            var hasTransmutableScore = false;
            foreach (var columnIndex in new[]
            {
                12,
                ClassRecordTemplateAssessmentWsColumn,
                ClassRecordLegacyComponentColumnCount
            })
            {
                // The variable is reused here only to test whether each WS slot has a value.
                initialPercentage = values.ElementAtOrDefault(columnIndex);
                if (initialPercentage.HasValue)
                {
                    total += values[columnIndex].Value;
                    hasTransmutableScore = true;
                }
            }

            return hasTransmutableScore
                ? Math.Round(total, 2, MidpointRounding.AwayFromZero)
                : null;
        }

        /// <summary>
        /// The final grade is the initial grade passed, together with any additional grade, to
        /// ResolveClassRecordTransmutedGrade; the overload below does the same with exemptions
        /// checked for the student.
        /// </summary>
        private double? CalculateClassRecordFinalGrade(
            ObservableCollection<double?> values,
            double? additionalGrade = null)
        {
            var initialGrade = CalculateClassRecordInitialGrade(values);
            return ResolveClassRecordTransmutedGrade(initialGrade, additionalGrade);
        }

        private double? CalculateClassRecordFinalGrade(
            Student student,
            string quarterPrefix,
            ObservableCollection<double?> values,
            double? additionalGrade = null)
        {
            var initialGrade = CalculateClassRecordInitialGrade(student, quarterPrefix, values);
            return ResolveClassRecordTransmutedGrade(initialGrade, additionalGrade);
        }

        /// <summary>
        /// Reads the class-level additional grade for the selected class and quarter; it returns
        /// null when nothing is stored.
        /// </summary>
        public double? GetStoredClassRecordAdditionalGrade(string quarterPrefix)
        {
            var key = CreateClassRecordAdditionalGradeKey(SelectedClassRecordIndex, quarterPrefix);
            return _classRecordAdditionalGrades.TryGetValue(key, out var value) ? value : null;
        }

        public double? GetAppliedClassRecordAdditionalGrade(string quarterPrefix) =>
            GetStoredClassRecordAdditionalGrade(quarterPrefix);

        /// <summary>
        /// A value is clamped to 0 to 100 and rounded to a whole number with halves away from zero,
        /// so 87.5 is stored as 88 and 120 as 100; null removes the entry.
        /// </summary>
        public void SetClassRecordAdditionalGrade(string quarterPrefix, double? value)
        {
            var key = CreateClassRecordAdditionalGradeKey(SelectedClassRecordIndex, quarterPrefix);
            if (value.HasValue)
            {
                _classRecordAdditionalGrades[key] = Math.Round(
                    Math.Clamp(value.Value, 0, 100),
                    0,
                    MidpointRounding.AwayFromZero);
                return;
            }

            _classRecordAdditionalGrades.Remove(key);
        }

        /// <summary>
        /// Per-student variant that keeps the additional grade in slot 0 of the quarter's Extra
        /// collection, after EnsureCollectionSize has been called with size 1.
        /// </summary>
        public double? GetStoredClassRecordAdditionalGrade(Student student, string quarterPrefix)
        {
            var values = GetClassRecordStudentExtraValuesForQuarter(student, quarterPrefix);
            EnsureCollectionSize(values, 1);
            return values.ElementAtOrDefault(0);
        }

        public double? GetAppliedClassRecordAdditionalGrade(Student student, string quarterPrefix) =>
            GetStoredClassRecordAdditionalGrade(student, quarterPrefix);

        /// <summary>
        /// Uses the same clamping and rounding as the class-level setter, but null clears slot 0
        /// instead of removing anything.
        /// </summary>
        public void SetClassRecordAdditionalGrade(Student student, string quarterPrefix, double? value)
        {
            var values = GetClassRecordStudentExtraValuesForQuarter(student, quarterPrefix);
            EnsureCollectionSize(values, 1);
            values[0] = value.HasValue
                ? Math.Round(Math.Clamp(value.Value, 0, 100), 0, MidpointRounding.AwayFromZero)
                : null;
        }

        private static ObservableCollection<double?> GetClassRecordStudentExtraValuesForQuarter(
            Student student,
            string quarterPrefix)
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
        /// Negative class indexes are raised to 0, so a selection index of -1 shares its key with
        /// class 0; the prefix is normalized so that different spellings of a quarter map to one
        /// key.
        /// </summary>
        private static (int ClassIndex, string QuarterPrefix) CreateClassRecordAdditionalGradeKey(
            int classIndex,
            string quarterPrefix) =>
            (Math.Max(0, classIndex), NormalizeClassRecordQuarterPrefix(quarterPrefix));
    }
}
