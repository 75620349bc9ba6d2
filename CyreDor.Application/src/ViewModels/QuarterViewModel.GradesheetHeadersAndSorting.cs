/*
 * Reads layout details from uploaded gradesheet worksheets, shows the warnings for failed uploads,
 * and orders students for the grade list. Cell text is reduced by NormalizeHeader to lowercase
 * letters and digits before it is compared, so spacing, punctuation and case never affect a match.
 * Subject and header searches scan rows from 1 up to the smaller of the last used row and
 * ClassRankingTemplateMaximumSubjectCount, across at least 28 columns. The learner-name column is
 * found only in rows after a male or female section heading. The sorting helpers look up each
 * Student's QuarterStudentRow in rowLookup, so every student passed in must have an entry there.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ClosedXML.Excel;
using CyreDor.Core.Interfaces;
using CyreDor.Core.Models;
using CyreDor.Application.Services;

namespace CyreDor.Application.ViewModels
{
    /// <summary>
    /// ViewModel for managing quarter grades by subject.
    /// Provides data filtering, sorting, and Excel export functionality.
    /// </summary>
    public partial class QuarterViewModel : ObservableObject
    {
        /// <summary>
        /// Tries the fixed cells I9 and then W9 first. If both are blank, it finds a cell whose
        /// whole normalized text is "subject" and takes the first non-blank cell to its right in
        /// the same row. It returns false with an empty name when nothing is found.
        /// </summary>
        private static bool TryGetGradesheetTemplateSubjectName(IXLWorksheet sheet, out string subjectName)
        {
            subjectName = sheet.Cell("I9").GetString().Trim();
            if (!string.IsNullOrWhiteSpace(subjectName))
            {
                return true;
            }

            subjectName = sheet.Cell("W9").GetString().Trim();
            if (!string.IsNullOrWhiteSpace(subjectName))
            {
                return true;
            }

            // The column bound is never below 28 (column AB), even on a narrower sheet. An empty
            // sheet has no used row, so maxScanRow is 0 and the loop is skipped.
            var lastColumn = Math.Max(sheet.LastColumnUsed()?.ColumnNumber() ?? 0, 28);
            var maxScanRow = Math.Min(sheet.LastRowUsed()?.RowNumber() ?? 0, ClassRankingTemplateMaximumSubjectCount);

            for (var rowIndex = 1; rowIndex <= maxScanRow; rowIndex++)
            {
                var row = sheet.Row(rowIndex);
                for (var columnIndex = 1; columnIndex <= lastColumn; columnIndex++)
                {
                    // Only an exact normalized match counts: "Subject:" becomes "subject" and
                    // matches, but "Subject Teacher" becomes "subjectteacher" and does not.
                    if (!string.Equals(NormalizeHeader(row.Cell(columnIndex).GetString()), "subject", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // If every cell to the right is blank, the scan goes on to later cells and
                    // rows looking for another "subject" label.
                    for (var valueColumn = columnIndex + 1; valueColumn <= lastColumn; valueColumn++)
                    {
                        var candidate = row.Cell(valueColumn).GetString().Trim();
                        if (!string.IsNullOrWhiteSpace(candidate))
                        {
                            subjectName = candidate;
                            return true;
                        }
                    }
                }
            }

            // Reset here because the out value still holds the blank text read from W9.
            subjectName = string.Empty;
            return false;
        }

        /// <summary>
        /// Ignores case, spaces and punctuation, so "Math 7" and "MATH-7" both normalize to "math7"
        /// and match.
        /// </summary>
        private static bool SubjectNamesMatch(string left, string right)
        {
            return string.Equals(NormalizeHeader(left), NormalizeHeader(right), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the 1-based column of the first matching header cell, or -1 when there is none.
        /// </summary>
        private static int FindGradesheetHeaderColumn(IXLWorksheet sheet, string expectedToken)
        {
            return FindGradesheetHeaderCell(sheet, expectedToken)?.Address.ColumnNumber ?? -1;
        }

        /// <summary>
        /// Scans row by row and then left to right, so the match in the earliest row wins, and
        /// within that row the leftmost. This is a substring test on normalized text: a token of
        /// "learner" matches "Learners' Names", which normalizes to "learnersnames".
        /// </summary>
        private static IXLCell? FindGradesheetHeaderCell(IXLWorksheet sheet, string expectedToken)
        {
            var lastColumn = Math.Max(sheet.LastColumnUsed()?.ColumnNumber() ?? 0, 28);
            var maxScanRow = Math.Min(sheet.LastRowUsed()?.RowNumber() ?? 0, ClassRankingTemplateMaximumSubjectCount);

            for (var rowIndex = 1; rowIndex <= maxScanRow; rowIndex++)
            {
                var row = sheet.Row(rowIndex);
                for (var columnIndex = 1; columnIndex <= lastColumn; columnIndex++)
                {
                    if (HeaderMatches(row.Cell(columnIndex).GetString(), expectedToken))
                    {
                        return row.Cell(columnIndex);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Starts from the header's column, or column 2 when no header cell was found. It returns
        /// the first column in a window of up to four columns holding something that passes
        /// IsGradesheetStudentName. Only rows after the first male or female section heading are
        /// checked.
        /// </summary>
        private static int FindGradesheetLearnerNameDataColumn(IXLWorksheet sheet, IXLCell? learnerHeaderCell)
        {
            var defaultNameColumn = learnerHeaderCell?.Address.ColumnNumber ?? 2;
            var startRow = (learnerHeaderCell?.Address.RowNumber ?? 1) + 1;
            var lastRow = sheet.LastRowUsed()?.RowNumber() ?? startRow;
            var startColumn = defaultNameColumn;
            // The window is clamped to at most three columns past the start and never ends before
            // it. For example, a header in column 2 on a sheet whose last used column is 30 gives
            // columns 2 to 5. A sheet whose last used column is 1 gives column 2 only.
            var endColumn = Math.Min(Math.Max(sheet.LastColumnUsed()?.ColumnNumber() ?? startColumn, startColumn), startColumn + 3);
            var inLearnerSection = false;

            for (var rowIndex = startRow; rowIndex <= lastRow; rowIndex++)
            {
                var row = sheet.Row(rowIndex);
                // Heading rows are skipped. The flag is never cleared, so every later row is a
                // candidate, whichever section it belongs to.
                if (IsGradesheetLearnerSectionHeader(row, startColumn, endColumn))
                {
                    inLearnerSection = true;
                    continue;
                }

                if (!inLearnerSection)
                {
                    continue;
                }

                for (var columnIndex = startColumn; columnIndex <= endColumn; columnIndex++)
                {
                    if (IsGradesheetStudentName(row.Cell(columnIndex).GetString().Trim()))
                    {
                        return columnIndex;
                    }
                }
            }

            // Reached when no section heading or no name-like cell was found below the header.
            return defaultNameColumn;
        }

        /// <summary>
        /// Needs an exact normalized match, so "MALE STUDENTS" and "Female" qualify but "Males"
        /// does not.
        /// </summary>
        private static bool IsGradesheetLearnerSectionHeader(string value)
        {
            var normalized = NormalizeHeader(value);
            return normalized == "male" ||
                normalized == "malestudents" ||
                normalized == "female" ||
                normalized == "femalestudents";
        }

        private static bool IsGradesheetLearnerSectionHeader(IXLRow row, int startColumn, int endColumn)
        {
            return HasGradesheetRowText(row, startColumn, endColumn, IsGradesheetLearnerSectionHeader);
        }

        /// <summary>
        /// Matches text such as "Subject Teacher's Signature", which normalizes to
        /// "subjectteacherssignature".
        /// </summary>
        private static bool IsGradesheetUploadStopRow(string value)
        {
            return NormalizeHeader(value) == "subjectteacherssignature";
        }

        private static bool IsGradesheetUploadStopRow(IXLRow row, int startColumn, int endColumn)
        {
            return HasGradesheetRowText(row, startColumn, endColumn, IsGradesheetUploadStopRow);
        }

        /// <summary>
        /// Worksheet columns are 1-based, so the scan never starts before column 1. With a reversed
        /// range such as start 3 and end 1, only column 3 is checked.
        /// </summary>
        private static bool HasGradesheetRowText(IXLRow row, int startColumn, int endColumn, Func<string, bool> predicate)
        {
            for (var columnIndex = Math.Max(1, startColumn); columnIndex <= Math.Max(startColumn, endColumn); columnIndex++)
            {
                if (predicate(row.Cell(columnIndex).GetString().Trim()))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The cell in nameColumnIndex wins when it looks like a name. Otherwise the window is
        /// searched left to right, and an empty string means the row holds no name.
        /// </summary>
        private static string GetGradesheetStudentName(IXLRow row, int nameColumnIndex, int startColumn, int endColumn)
        {
            var nameColumnValue = row.Cell(nameColumnIndex).GetString().Trim();
            if (IsGradesheetStudentName(nameColumnValue))
            {
                return nameColumnValue;
            }

            for (var columnIndex = Math.Max(1, startColumn); columnIndex <= Math.Max(startColumn, endColumn); columnIndex++)
            {
                var value = row.Cell(columnIndex).GetString().Trim();
                if (IsGradesheetStudentName(value))
                {
                    return value;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Rejects blank text, anything that parses as a number in the current or invariant culture
        /// (such as a row number "12"), and the section, column-header and signature labels.
        /// </summary>
        private static bool IsGradesheetStudentName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return false;
            }

            var normalized = NormalizeHeader(name);
            if (double.TryParse(name, NumberStyles.Number, CultureInfo.CurrentCulture, out _) ||
                double.TryParse(name, NumberStyles.Number, CultureInfo.InvariantCulture, out _))
            {
                return false;
            }

            return normalized != "male" &&
                normalized != "malestudents" &&
                normalized != "female" &&
                normalized != "femalestudents" &&
                normalized != "learnersnames" &&
                normalized != "subjectteacherssignature";
        }

        /// <summary>
        /// Inserts AcademicPeriodName into the sample column list.
        /// </summary>
        private void ShowInvalidFormatMessage()
        {
            AppMessageBox.Show(
                $"Incorrect Excel format.\n\n" +
                $"Please upload the CyreDor Gradesheet template downloaded from Class Ranking, or use columns similar to:\n" +
                $"No. | Name | {AcademicPeriodName} 1 Grade | {AcademicPeriodName} 2 | {AcademicPeriodName} 3 | {AcademicPeriodName} 4",
                "Invalid Excel Format",
                MessageBoxImage.Warning);
        }

        /// <summary>
        /// Maps "Q2" to "Q4" to period numbers 2 to 4. Any other value, including "Q1", falls back
        /// to period 1. With a period name of "Term" and Quarter "Q3", the label is "Term 3".
        /// </summary>
        private string GetCurrentPeriodLabel()
        {
            return Quarter switch
            {
                "Q2" => $"{AcademicPeriodName} 2",
                "Q3" => $"{AcademicPeriodName} 3",
                "Q4" => $"{AcademicPeriodName} 4",
                _ => $"{AcademicPeriodName} 1"
            };
        }

        private static void ShowSubjectUploadTemplateRequiredMessage()
        {
            AppMessageBox.Show(
                "Please upload the CyreDor Gradesheet template downloaded from Class Ranking. Subject uploads must use the template so CyreDor can verify the file belongs to the selected subject.",
                "Gradesheet Template Required",
                MessageBoxImage.Warning);
        }

        private static void ShowSubjectMismatchMessage(string uploadedSubject, string selectedSubject)
        {
            AppMessageBox.Show(
                $"This gradesheet is for {uploadedSubject}, but you selected {selectedSubject}.\n\n" +
                $"Please choose the {uploadedSubject} subject button, or upload a gradesheet downloaded for {selectedSubject}.",
                "Wrong Subject",
                MessageBoxImage.Warning);
        }

        private static void ShowInvalidNameUploadFormatMessage()
        {
            AppMessageBox.Show(
                "Incorrect Excel format for Upload Names.\n\n" +
                "Expected columns:\n" +
                "No. | Last Name | First Name | Middle Initial",
                "Invalid Upload Names Format",
                MessageBoxImage.Warning);
        }

        /// <summary>
        /// Only the header is normalized. The token must already be lowercase letters and digits: a
        /// token such as "final grade" can never match, because normalized headers contain no
        /// spaces.
        /// </summary>
        private static bool HeaderMatches(string header, string expectedToken)
        {
            return NormalizeHeader(header)
                .Contains(expectedToken, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True when at least one token matches; an empty token list gives false.
        /// </summary>
        private static bool HeaderMatchesAny(string header, params string[] expectedTokens)
        {
            return expectedTokens.Any(token => HeaderMatches(header, token));
        }

        /// <summary>
        /// Keeps Unicode letters and digits only, then lowercases with invariant rules. "Learner's
        /// Name (Last)" becomes "learnersnamelast", and blank or whitespace input gives an empty
        /// string.
        /// </summary>
        private static string NormalizeHeader(string header)
        {
            if (string.IsNullOrWhiteSpace(header))
            {
                return string.Empty;
            }

            return new string(header.Where(char.IsLetterOrDigit).ToArray())
                .ToLowerInvariant();
        }

        /// <summary>
        /// Lists at most five non-blank names. The ellipsis depends on the total count, blanks
        /// included.
        /// </summary>
        private static void ShowNoMatchesMessage(Collection<string> unmatchedNames)
        {
            var names = string.Join(", ", unmatchedNames.Where(name => !string.IsNullOrWhiteSpace(name)).Take(5));
            var suffix = unmatchedNames.Count > 5 ? "..." : string.Empty;

            AppMessageBox.Show(
                $"No matching students were found in the current list.\n\n" +
                $"Unmatched names: {names}{suffix}",
                "No Matching Students",
                MessageBoxImage.Warning);
        }

        /// <summary>
        /// Builds the name list the same way as ShowNoMatchesMessage, with the count of updated
        /// students added.
        /// </summary>
        private static void ShowPartialMatchMessage(int updatedCount, Collection<string> unmatchedNames)
        {
            var names = string.Join(", ", unmatchedNames.Where(name => !string.IsNullOrWhiteSpace(name)).Take(5));
            var suffix = unmatchedNames.Count > 5 ? "..." : string.Empty;

            AppMessageBox.Show(
                $"Upload completed for {updatedCount} student(s), but some names did not match the current student list.\n\n" +
                $"Unmatched names: {names}{suffix}",
                "Partial Match",
                MessageBoxImage.Warning);
        }

        /// <summary>
        /// The "Name", "Final Grade" and "Remarks" criteria match only with this exact casing; any
        /// other string is treated as a subject name. Name ordering uses the row's Name, ignoring
        /// case under the current culture, and a null name sorts as empty. Remarks rank FAILED,
        /// then PASSED, then anything else, with name ties ordered in the same direction.
        /// </summary>
        private IEnumerable<Student> SortStudents(IEnumerable<Student> students, IReadOnlyDictionary<Student, QuarterStudentRow> rowLookup, string criterion, bool descending)
        {
            return criterion switch
            {
                "Name" => descending
                    ? students.OrderByDescending(student => rowLookup[student].Name ?? string.Empty, StringComparer.CurrentCultureIgnoreCase)
                    : students.OrderBy(student => rowLookup[student].Name ?? string.Empty, StringComparer.CurrentCultureIgnoreCase),
                "Final Grade" => SortByNullable(students, student => rowLookup[student].Final, descending),
                "Remarks" => descending
                    ? students.OrderByDescending(student => GetRemarksRank(rowLookup[student].Remarks))
                        .ThenByDescending(student => rowLookup[student].Name ?? string.Empty, StringComparer.CurrentCultureIgnoreCase)
                    : students.OrderBy(student => GetRemarksRank(rowLookup[student].Remarks))
                        .ThenBy(student => rowLookup[student].Name ?? string.Empty, StringComparer.CurrentCultureIgnoreCase),
                _ => SortBySubject(students, rowLookup, criterion, descending)
            };
        }

        /// <summary>
        /// An unknown subject falls back to ascending name order, whatever the descending flag
        /// says.
        /// </summary>
        private IEnumerable<Student> SortBySubject(IEnumerable<Student> students, IReadOnlyDictionary<Student, QuarterStudentRow> rowLookup, string subjectName, bool descending)
        {
            var subjectIndex = GetSubjectIndexByName(subjectName);
            if (subjectIndex < 0)
            {
                return students.OrderBy(student => rowLookup[student].Name ?? string.Empty, StringComparer.CurrentCultureIgnoreCase);
            }

            return SortByNullable(students, student => GetRowSubjectGrade(rowLookup[student], subjectIndex), descending);
        }

        /// <summary>
        /// The first key puts missing grades last in both directions, because false sorts before
        /// true. Ascending, the grades 90, none and 85 come out as 85, 90, none; descending, they
        /// come out as 90, 85, none. Ties are ordered by the student's own Name, not the row's
        /// Name.
        /// </summary>
        private static IEnumerable<Student> SortByNullable(IEnumerable<Student> students, Func<Student, double?> selector, bool descending)
        {
            return descending
                ? students.OrderBy(student => !selector(student).HasValue)
                    .ThenByDescending(student => selector(student))
                    .ThenBy(student => student.Name ?? string.Empty, StringComparer.CurrentCultureIgnoreCase)
                : students.OrderBy(student => !selector(student).HasValue)
                    .ThenBy(student => selector(student))
                    .ThenBy(student => student.Name ?? string.Empty, StringComparer.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Compares normalized names against the twenty subject name properties and returns the
        /// 0-based index of the first match, or -1. A blank name matches the first subject slot
        /// whose name also normalizes to empty.
        /// </summary>
        private int GetSubjectIndexByName(string subjectName)
        {
            var normalizedName = NormalizeHeader(subjectName);
            var names = new[]
            {
                Subject1Name, Subject2Name, Subject3Name, Subject4Name, Subject5Name,
                Subject6Name, Subject7Name, Subject8Name, Subject9Name, Subject10Name,
                Subject11Name, Subject12Name, Subject13Name, Subject14Name, Subject15Name,
                Subject16Name, Subject17Name, Subject18Name, Subject19Name, Subject20Name
            };

            for (var index = 0; index < names.Length; index++)
            {
                if (NormalizeHeader(names[index]) == normalizedName)
                {
                    return index;
                }
            }

            return -1;
        }

        /// <summary>
        /// Index 0 maps to S1 and index 19 to S20; any other index has no grade.
        /// </summary>
        private static double? GetRowSubjectGrade(QuarterStudentRow row, int subjectIndex)
        {
            return subjectIndex switch
            {
                0 => row.S1,
                1 => row.S2,
                2 => row.S3,
                3 => row.S4,
                4 => row.S5,
                5 => row.S6,
                6 => row.S7,
                7 => row.S8,
                8 => row.S9,
                9 => row.S10,
                10 => row.S11,
                11 => row.S12,
                12 => row.S13,
                13 => row.S14,
                14 => row.S15,
                15 => row.S16,
                16 => row.S17,
                17 => row.S18,
                18 => row.S19,
                19 => row.S20,
                _ => null
            };
        }

        /// <summary>
        /// Matching is exact and case-sensitive, so "Passed" ranks with the other values at 2.
        /// </summary>
        private static int GetRemarksRank(string remarks)
        {
            return remarks switch
            {
                "FAILED" => 0,
                "PASSED" => 1,
                _ => 2
            };
        }

        /// <summary>
        /// Here "Final Grade" is compared ignoring case, unlike in SortStudents. Grades are
        /// formatted with up to two decimals in the current culture: 89.456 shows as "89.46" and 90
        /// as "90". "Name", "Remarks" and unknown criteria give an empty string.
        /// </summary>
        private string GetPreviewValue(QuarterStudentRow row, string criterion)
        {
            if (string.Equals(criterion, "Final Grade", StringComparison.OrdinalIgnoreCase))
            {
                return row.Final?.ToString("0.##") ?? string.Empty;
            }

            var subjectIndex = GetSubjectIndexByName(criterion);
            if (subjectIndex < 0)
            {
                return string.Empty;
            }

            return GetRowSubjectGrade(row, subjectIndex)?.ToString("0.##") ?? string.Empty;
        }

    }
}
