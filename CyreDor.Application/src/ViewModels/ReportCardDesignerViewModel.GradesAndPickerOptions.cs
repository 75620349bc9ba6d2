/*
 * Computes the grades, averages and remark text a report card shows, and fills the designer's
 * token, font and colour picker lists. Subject names and integrated-subject definitions are read
 * from mainViewModel on every call, and the adviser and school year come from profileViewModel.
 * Per-period grade lists are indexed by zero-based subject position. Integrated main subjects take
 * the rounded average of their sub-subject grades. Final ratings average the first three periods
 * and become null when any of the three is missing. All rounding uses
 * MidpointRounding.AwayFromZero, so 84.5 becomes 85 rather than 84.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CyreDor.Application.Services;
using CyreDor.Core.Models;
using FontFamily = System.Windows.Media.FontFamily;

namespace CyreDor.Application.ViewModels
{
    public sealed partial class ReportCardDesignerViewModel : ObservableObject
    {
        /// <summary>
        /// Maps a zero-based period index to that period's grade list. The fourth period is
        /// returned only while mainViewModel.ShowQuarter4Tab is true. Any other index, or a null
        /// student, yields null, and the grade helpers below treat null as having no grades.
        /// </summary>
        private IReadOnlyList<double?>? GetPeriodGrades(Student? student, int periodIndex)
        {
            if (student == null)
                return null;

            return periodIndex switch
            {
                0 => student.Q1,
                1 => student.Q2,
                2 => student.Q3,
                3 => mainViewModel.ShowQuarter4Tab ? student.Q4 : null,
                _ => null,
            };
        }

        /// <summary>
        /// Averages the main-subject grades of one period and rounds to a whole number, or returns
        /// null when no grade is present. For example, values 85, 83 and 90 average 86.0, giving
        /// 86.
        /// </summary>
        private double? CalculateReportCardAverage(IReadOnlyList<double?>? grades)
        {
            var values = GetReportCardMainSubjectGrades(grades);
            return values.Count == 0
                ? null
                : Math.Round(values.Average(), 0, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Collects the grades that count toward a period's general average. An integrated main
        /// subject adds its combined displayed grade, and only when IsIncludedInFinalGrade is set.
        /// Its sub-subject slots are then skipped so they are not counted again. Other subjects add
        /// their raw, unrounded grade when the name is not blank. A main subject with a definition
        /// is used even if its own name is blank, because the name check comes after it.
        /// </summary>
        private List<double> GetReportCardMainSubjectGrades(IReadOnlyList<double?>? grades)
        {
            var subjectNames = GetSubjectNames();
            var values = new List<double>();

            for (var subjectIndex = 0; subjectIndex < subjectNames.Count; subjectIndex++)
            {
                var definition = GetIntegratedMainSubject(subjectIndex);
                if (definition != null)
                {
                    if (definition.IsIncludedInFinalGrade)
                    {
                        var displayedGrade = GetDisplayedReportCardSubjectGrade(grades, subjectIndex);
                        if (displayedGrade.HasValue)
                            values.Add(displayedGrade.Value);
                    }

                    // Together with the loop's own increment, this skips the next
                    // SubSubjectNames.Count indices. A main subject at 4 with three sub-subjects
                    // makes 8 the next index examined.
                    subjectIndex += definition.SubSubjectNames.Count;
                    continue;
                }

                // Blank names mark unused subject slots, so any grade stored under them is
                // ignored.
                if (string.IsNullOrWhiteSpace(subjectNames[subjectIndex]))
                    continue;

                var rawGrade = GetRawSubjectGrade(grades, subjectIndex);
                if (rawGrade.HasValue)
                    values.Add(rawGrade.Value);
            }

            return values;
        }

        /// <summary>
        /// Lists each named subject with its displayed grade for one period, rounded to a whole
        /// number. Unlike the general-average list, sub-subjects appear here in their own right
        /// next to their integrated main subject. Subjects without a grade are left out.
        /// </summary>
        private IReadOnlyList<(string Name, double Grade)> GetReportCardSubjectGrades(IReadOnlyList<double?>? grades)
        {
            var names = GetSubjectNames();
            var subjectGrades = new List<(string Name, double Grade)>();

            for (var subjectIndex = 0; subjectIndex < names.Count; subjectIndex++)
            {
                // Names are trimmed before use, so the tuple carries the trimmed text.
                var name = names[subjectIndex]?.Trim();
                if (string.IsNullOrWhiteSpace(name))
                    continue;

                var displayedGrade = GetDisplayedReportCardSubjectGrade(grades, subjectIndex);
                if (!displayedGrade.HasValue)
                    continue;

                subjectGrades.Add((name!, Math.Round(displayedGrade.Value, 0, MidpointRounding.AwayFromZero)));
            }

            return subjectGrades;
        }

        /// <summary>
        /// Like GetReportCardSubjectGrades, but each grade is the final rating across the first
        /// three periods. A subject missing any of those three grades is omitted.
        /// </summary>
        private IReadOnlyList<(string Name, double Grade)> GetFinalReportCardSubjectGrades(Student student)
        {
            var names = GetSubjectNames();
            var subjectGrades = new List<(string Name, double Grade)>();

            for (var subjectIndex = 0; subjectIndex < names.Count; subjectIndex++)
            {
                var name = names[subjectIndex]?.Trim();
                if (string.IsNullOrWhiteSpace(name))
                    continue;

                var finalGrade = GetFinalDisplayedReportCardSubjectGrade(student, subjectIndex);
                if (!finalGrade.HasValue)
                    continue;

                subjectGrades.Add((name!, Math.Round(finalGrade.Value, 0, MidpointRounding.AwayFromZero)));
            }

            return subjectGrades;
        }

        /// <summary>
        /// Takes the displayed grade of the first three periods and averages them, rounding to a
        /// whole number. The fourth period is never read here. For example, 84, 86 and 88.5 average
        /// 86.17, giving 86. A single missing period grade makes the result null rather than
        /// averaging the rest.
        /// </summary>
        private double? GetFinalDisplayedReportCardSubjectGrade(Student student, int subjectIndex)
        {
            var periodGrades = new double?[]
            {
                GetDisplayedReportCardSubjectGrade(student.Q1, subjectIndex),
                GetDisplayedReportCardSubjectGrade(student.Q2, subjectIndex),
                GetDisplayedReportCardSubjectGrade(student.Q3, subjectIndex)
            };

            return periodGrades.Any(grade => !grade.HasValue)
                ? null
                : Math.Round(periodGrades.Average(grade => grade!.Value), 0, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Adds a subject's displayed grade to the list only when it has a value, leaving the list
        /// unchanged otherwise.
        /// </summary>
        private void AddDisplayedSubjectGradeValue(List<double> values, IReadOnlyList<double?>? grades, int subjectIndex)
        {
            var displayedGrade = GetDisplayedReportCardSubjectGrade(grades, subjectIndex);
            if (displayedGrade.HasValue)
                values.Add(displayedGrade.Value);
        }

        /// <summary>
        /// Returns the raw grade for an ordinary subject. For an integrated main subject it
        /// averages the raw grades at StartIndex through StartIndex plus SubSubjectNames.Count
        /// minus one. For example, sub-subjects graded 80 and 85 give 82.5, which rounds to 83. The
        /// result is null if there are no sub-subjects or any of them lacks a grade.
        /// </summary>
        private double? GetDisplayedReportCardSubjectGrade(IReadOnlyList<double?>? grades, int subjectIndex)
        {
            var integratedDefinition = GetIntegratedMainSubject(subjectIndex);
            if (integratedDefinition == null)
                return GetRawSubjectGrade(grades, subjectIndex);

            var subSubjectGrades = Enumerable.Range(integratedDefinition.StartIndex, integratedDefinition.SubSubjectNames.Count)
                .Select(index => GetRawSubjectGrade(grades, index))
                .ToList();

            if (subSubjectGrades.Count == 0 || subSubjectGrades.Any(grade => !grade.HasValue))
                return null;

            return Math.Round(subSubjectGrades.Average(grade => grade!.Value), 0, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Finds the definition whose main subject sits at this zero-based index. When two
        /// definitions share an index, the first one wins. A null result means the subject is not
        /// integrated.
        /// </summary>
        private IntegratedSubjectDefinition? GetIntegratedMainSubject(int subjectIndex)
        {
            return mainViewModel.IntegratedSubjects.FirstOrDefault(definition => definition.MainSubjectIndex == subjectIndex);
        }

        /// <summary>
        /// Bounds-checks before indexing, so null lists, negative indices and indices past the
        /// list's end all yield null instead of throwing.
        /// </summary>
        private static double? GetRawSubjectGrade(IReadOnlyList<double?>? grades, int subjectIndex)
        {
            return grades != null && subjectIndex >= 0 && subjectIndex < grades.Count && grades[subjectIndex].HasValue
                ? grades[subjectIndex]!.Value
                : null;
        }

        /// <summary>
        /// Averages grades that the callers have usually rounded already, then rounds the result
        /// again. An empty list yields null.
        /// </summary>
        private static double? CalculateAverage(IReadOnlyList<(string Name, double Grade)> subjectGrades)
        {
            return subjectGrades.Count == 0
                ? null
                : Math.Round(subjectGrades.Average(subject => subject.Grade), 0, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Builds an optional second sentence from the best and worst subjects. Ties on grade
        /// resolve to the alphabetically first name, ignoring case. The checks run in order and the
        /// first match wins. For example, a highest of 92 and lowest of 76 have a spread of 16, so
        /// the strength-and-focus sentence applies. A single subject acts as both highest and
        /// lowest. When nothing matches, the result is empty.
        /// </summary>
        private static string BuildSubjectCommentFollowUp(IReadOnlyList<(string Name, double Grade)> subjectGrades)
        {
            if (subjectGrades.Count == 0)
                return string.Empty;

            var highestSubject = subjectGrades
                .OrderByDescending(subject => subject.Grade)
                .ThenBy(subject => subject.Name, StringComparer.CurrentCultureIgnoreCase)
                .First();
            var lowestSubject = subjectGrades
                .OrderBy(subject => subject.Grade)
                .ThenBy(subject => subject.Name, StringComparer.CurrentCultureIgnoreCase)
                .First();

            // Needs all three conditions at once: a spread of at least 15, a top grade of 90 or
            // more, and a bottom grade of 84 or less.
            if (highestSubject.Grade - lowestSubject.Grade >= 15d &&
                highestSubject.Grade >= 90d &&
                lowestSubject.Grade <= 84d)
            {
                return $"Shows strength in {highestSubject.Name} while needing more focus in {lowestSubject.Name}.";
            }

            // With the whole-number grades produced by the two builders above, the inclusive
            // ranges 75–79 and 80–84 cover every value between 75 and 84.
            if (lowestSubject.Grade >= 75d && lowestSubject.Grade <= 79d)
            {
                return $"Continued practice in {lowestSubject.Name} is encouraged.";
            }

            if (lowestSubject.Grade >= 80d && lowestSubject.Grade <= 84d)
            {
                return $"More attention to {lowestSubject.Name} can further improve performance.";
            }

            if (highestSubject.Grade >= 95d)
            {
                return $"Shows exceptional strength in {highestSubject.Name}.";
            }

            if (highestSubject.Grade >= 90d)
            {
                return $"Shows strong performance in {highestSubject.Name}.";
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns only the opening sentence used for each band in BuildGeneralAverageComment,
        /// using the same thresholds. For example, 86 falls in the 85 band and gives "Very
        /// satisfactory performance." For the 65 band, both methods return the same text.
        /// </summary>
        private static string BuildGeneralAverageLeadComment(int average)
        {
            if (average >= 98)
                return "Exceptional performance.";
            if (average >= 95)
                return "Outstanding performance.";
            if (average >= 90)
                return "Excellent performance.";
            if (average >= 88)
                return "Very good performance.";
            if (average >= 85)
                return "Very satisfactory performance.";
            if (average >= 83)
                return "Good performance.";
            if (average >= 80)
                return "Satisfactory performance.";
            if (average >= 78)
                return "Fair performance.";
            if (average >= 75)
                return "Meets the minimum expectations.";
            if (average >= 70)
                return "Needs improvement.";
            if (average >= 65)
                return "More effort and support are needed to improve performance.";

            return "Significant improvement is needed.";
        }

        /// <summary>
        /// Picks the first band whose lower bound the average reaches, checking from highest to
        /// lowest. Anything below 65, including negative values, gets the last message.
        /// </summary>
        private static string BuildGeneralAverageComment(int average)
        {
            if (average >= 98)
                return "Exceptional performance. Continue setting a high standard.";
            if (average >= 95)
                return "Outstanding performance. Keep up the excellent work.";
            if (average >= 90)
                return "Excellent performance. Continue your consistent effort.";
            if (average >= 88)
                return "Very good performance. Keep striving for excellence.";
            if (average >= 85)
                return "Very satisfactory performance. Continue working hard.";
            if (average >= 83)
                return "Good performance. Keep improving your learning habits.";
            if (average >= 80)
                return "Satisfactory performance. Continue working for improvement.";
            if (average >= 78)
                return "Fair performance. More consistent effort is encouraged.";
            if (average >= 75)
                return "Meets the minimum expectations. Greater effort is encouraged.";
            if (average >= 70)
                return "Needs improvement. Focus and regular study are highly encouraged.";
            if (average >= 65)
                return "More effort and support are needed to improve performance.";

            return "Significant improvement is needed. Consistent study and support are encouraged.";
        }

        /// <summary>
        /// Joins names in readable English with a comma before "and" when there are three or more.
        /// For example, three names give "A, B, and C". An empty list falls back to a generic
        /// phrase, so the sentence stays grammatical.
        /// </summary>
        private static string FormatSubjectList(IReadOnlyList<string> subjects)
        {
            if (subjects.Count == 0)
                return "the needed learning areas";
            if (subjects.Count == 1)
                return subjects[0];
            if (subjects.Count == 2)
                return $"{subjects[0]} and {subjects[1]}";

            return $"{string.Join(", ", subjects.Take(subjects.Count - 1))}, and {subjects[^1]}";
        }

        /// <summary>
        /// The subject index is zero-based, matching the grade lists. Negative indices and a null
        /// student return null before any lookup.
        /// </summary>
        private double? GetSubjectFinalRating(Student? student, int subjectIndex)
        {
            if (student == null || subjectIndex < 0)
                return null;

            return GetFinalDisplayedReportCardSubjectGrade(student, subjectIndex);
        }

        /// <summary>
        /// Averages the three rounded period averages and rounds again, so rounding happens twice.
        /// For example, 87, 88 and 90 give 88.33, which becomes 88. Any period without grades makes
        /// the whole rating null, and the fourth period is not included.
        /// </summary>
        private double? GetGeneralAverageFinalRating(Student? student)
        {
            if (student == null)
                return null;

            var periodAverages = new[]
            {
                CalculateReportCardAverage(student.Q1),
                CalculateReportCardAverage(student.Q2),
                CalculateReportCardAverage(student.Q3)
            };

            return periodAverages.Any(average => !average.HasValue)
                ? null
                : Math.Round(periodAverages.Average(average => average!.Value), 0, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// The 75 threshold is inclusive, so exactly 75 passes. Unrounded input such as 74.6 fails.
        /// </summary>
        private static string BuildFinalRatingRemarksText(double finalRating)
        {
            return finalRating >= 75
                ? "PASSED"
                : "FAILED";
        }

        /// <summary>
        /// The "0.##" format drops trailing zeros and keeps at most two decimals, using the current
        /// culture's separator. So 90 prints as "90" and 87.456 as "87.46". Missing or out-of-range
        /// grades print as empty.
        /// </summary>
        private static string FormatGrade(IReadOnlyList<double?>? grades, int index)
        {
            return grades != null && index >= 0 && index < grades.Count && grades[index].HasValue
                ? grades[index]!.Value.ToString("0.##")
                : string.Empty;
        }

        /// <summary>
        /// Converts a one-based index to the zero-based array position. Index 0, values above 20,
        /// and null names all return an empty string.
        /// </summary>
        private string GetSubjectName(int oneBasedIndex)
        {
            return GetSubjectNames().ElementAtOrDefault(oneBasedIndex - 1) ?? string.Empty;
        }

        /// <summary>
        /// Builds a new 20-element array on each call from the main view model's current names.
        /// Position 0 is Subject1Name. Entries may be null or blank for unused slots.
        /// </summary>
        private IReadOnlyList<string> GetSubjectNames()
        {
            return new[]
            {
                mainViewModel.Subject1Name,
                mainViewModel.Subject2Name,
                mainViewModel.Subject3Name,
                mainViewModel.Subject4Name,
                mainViewModel.Subject5Name,
                mainViewModel.Subject6Name,
                mainViewModel.Subject7Name,
                mainViewModel.Subject8Name,
                mainViewModel.Subject9Name,
                mainViewModel.Subject10Name,
                mainViewModel.Subject11Name,
                mainViewModel.Subject12Name,
                mainViewModel.Subject13Name,
                mainViewModel.Subject14Name,
                mainViewModel.Subject15Name,
                mainViewModel.Subject16Name,
                mainViewModel.Subject17Name,
                mainViewModel.Subject18Name,
                mainViewModel.Subject19Name,
                mainViewModel.Subject20Name
            };
        }

        /// <summary>
        /// Joins every digit in the key, wherever it appears, and parses the result.
        /// "Subject12Grade" gives 12. A key with no digits, a zero, or a number too large for int
        /// returns false. Digits in separate places are concatenated, so "A1B2" gives 12.
        /// </summary>
        private static bool TryParseSubjectIndex(string tokenKey, out int subjectIndex)
        {
            subjectIndex = 0;
            var digits = new string(tokenKey.Where(char.IsDigit).ToArray());
            return int.TryParse(digits, out subjectIndex) && subjectIndex > 0;
        }

        /// <summary>
        /// Produces text such as "Grade 5 - A". When one part is blank, the other appears alone
        /// without the separator. When both are blank, the result is empty.
        /// </summary>
        private string BuildGradeSection()
        {
            var gradeText = string.IsNullOrWhiteSpace(mainViewModel.GradeLevel) ? string.Empty : $"Grade {mainViewModel.GradeLevel.Trim()}";
            var sectionText = mainViewModel.SectionName?.Trim() ?? string.Empty;
            return string.Join(" - ", new[] { gradeText, sectionText }.Where(value => !string.IsNullOrWhiteSpace(value)));
        }

        /// <summary>
        /// Strips trailing dots from the middle initial and adds exactly one back, so "B" and "B.."
        /// both become " B.". The final Trim removes the stray space left when the first or last
        /// name is empty. A null profile view model gives an empty string.
        /// </summary>
        private string BuildAdviserName()
        {
            if (profileViewModel == null)
                return string.Empty;

            var firstName = (profileViewModel.FirstName ?? string.Empty).Trim();
            var middleInitial = (profileViewModel.MiddleInitial ?? string.Empty).Trim().TrimEnd('.');
            var lastName = (profileViewModel.LastName ?? string.Empty).Trim();
            var middleInitialText = string.IsNullOrWhiteSpace(middleInitial) ? string.Empty : $" {middleInitial}.";

            return $"{firstName}{middleInitialText} {lastName}".Trim();
        }

        /// <summary>
        /// A missing school year keeps the literal "{School Year}" placeholder in the line, so the
        /// gap stays visible in the designer.
        /// </summary>
        private string BuildSchoolYearLine()
        {
            var schoolYear = profileViewModel?.SchoolYear?.Trim();
            return string.IsNullOrWhiteSpace(schoolYear)
                ? "School Year {School Year}"
                : $"School Year {schoolYear}";
        }

        /// <summary>
        /// The rating is already a whole number, so "0" prints it without decimals. An unavailable
        /// rating gives an empty string.
        /// </summary>
        private string BuildFinalGradeText(Student student)
        {
            var finalGrade = GetGeneralAverageFinalRating(student);
            return finalGrade.HasValue
                ? finalGrade.Value.ToString("0")
                : string.Empty;
        }

        /// <summary>
        /// The triple braces in the interpolated string output a single pair of literal braces
        /// around the label, such as "{Age}". Non-blank values are trimmed.
        /// </summary>
        private static string DisplayOrToken(string? value, string tokenLabel)
        {
            return string.IsNullOrWhiteSpace(value) ? $"{{{tokenLabel}}}" : value.Trim();
        }


        /// <summary>
        /// Both lists are cleared first, so calling this again rebuilds them without duplicates.
        /// Category order here sets their order in the picker. Entries with isVisibleInPicker set
        /// to false stay in TokenOptions but are filtered out of the picker list.
        /// </summary>
        private void BuildTokenOptions()
        {
            TokenCategoryOptions.Clear();
            TokenCategoryOptions.Add(ProfileTokenCategory);
            TokenCategoryOptions.Add(GradesTokenCategory);
            TokenCategoryOptions.Add(CommentTokenCategory);
            TokenCategoryOptions.Add(AttendanceTokenCategory);
            TokenCategoryOptions.Add(BehaviourTokenCategory);

            TokenOptions.Clear();
            AddTokenOption("LearnerName", "Learner name", ProfileTokenCategory);
            AddTokenOption("FirstName", "First name", ProfileTokenCategory);
            AddTokenOption("LastName", "Last name", ProfileTokenCategory);
            AddTokenOption("MiddleInitial", "Middle initial", ProfileTokenCategory);
            AddTokenOption("Lrn", "LRN", ProfileTokenCategory);
            AddTokenOption("Age", "Age", ProfileTokenCategory);
            AddTokenOption("Gender", "Gender", ProfileTokenCategory);
            AddTokenOption("GradeSection", "Grade - Section", ProfileTokenCategory);
            AddTokenOption("GradeLevel", "Grade level", ProfileTokenCategory);
            AddTokenOption("Section", "Section", ProfileTokenCategory);
            AddTokenOption("SchoolYear", "School year", ProfileTokenCategory);
            AddTokenOption(ProfileSchoolYearLineTokenKey, "School year line", ProfileTokenCategory, isVisibleInPicker: false);
            AddTokenOption("Region", "Region", ProfileTokenCategory);
            AddTokenOption("Division", "Division name", ProfileTokenCategory);
            AddTokenOption("District", "District", ProfileTokenCategory);
            AddTokenOption("City", "City", ProfileTokenCategory);
            AddTokenOption("SchoolName", "School name", ProfileTokenCategory);
            AddTokenOption("SchoolId", "School ID", ProfileTokenCategory);
            AddTokenOption("SchoolPrincipal", "School Principal", ProfileTokenCategory);
            AddTokenOption("AdviserName", "Adviser name", ProfileTokenCategory);

            AddTokenOption(GradesTerm1FinalGradeTokenKey, "Final Grade Term 1", GradesTokenCategory);
            AddTokenOption(GradesTerm2FinalGradeTokenKey, "Final Grade Term 2", GradesTokenCategory);
            AddTokenOption(GradesTerm3FinalGradeTokenKey, "Final Grade Term 3", GradesTokenCategory);
            AddTokenOption(GradesFinalRatingTokenKey, "Final Rating", GradesTokenCategory);
            AddTokenOption(GradesRemarksTokenKey, "Remarks", GradesTokenCategory);
            AddTokenOption("Period", "Term / Quarter", GradesTokenCategory, isVisibleInPicker: false);
            AddTokenOption("AverageGrade", "Selected period average", GradesTokenCategory, isVisibleInPicker: false);
            AddTokenOption("FinalGrade", "Final grade", GradesTokenCategory, isVisibleInPicker: false);
            AddTokenOption("Remarks", "Remarks", GradesTokenCategory, isVisibleInPicker: false);
            // The 1 to 20 range matches the 20 subject names. TryParseSubjectIndex later reads the
            // number back out of these keys.
            for (var subjectIndex = 1; subjectIndex <= 20; subjectIndex++)
            {
                AddTokenOption($"Subject{subjectIndex}Name", $"Subject {subjectIndex} name", GradesTokenCategory, isVisibleInPicker: false);
                AddTokenOption($"Subject{subjectIndex}Grade", $"Subject {subjectIndex} grade", GradesTokenCategory, isVisibleInPicker: false);
            }

            AddTokenOption(GradesTerm1CommentTokenKey, "Term 1 Comment", CommentTokenCategory);
            AddTokenOption(GradesTerm2CommentTokenKey, "Term 2 Comment", CommentTokenCategory);
            AddTokenOption(GradesTerm3CommentTokenKey, "Term 3 Comment", CommentTokenCategory);
            AddTokenOption(GradesTerm4CommentTokenKey, "Term 4 Comment", CommentTokenCategory);
            AddTokenOption(GradesFinalCommentTokenKey, "Final Comment", CommentTokenCategory);

            AddTokenOption(AttendanceMonthLabelTokenKey, "Month", AttendanceTokenCategory);
            AddTokenOption(AttendanceSchoolDaysTokenKey, "No. of School Days", AttendanceTokenCategory);
            AddTokenOption("AttendanceDaysPresent", "No. of Days Present", AttendanceTokenCategory);
            AddTokenOption("AttendanceDaysAbsent", "No. of Days Absent", AttendanceTokenCategory);

            AddTokenOption(BehaviourRatingTokenKey, "Observed Value", BehaviourTokenCategory);
            AddTokenOption(BehaviourTermTokenKey, "Term", BehaviourTokenCategory);
            AddTokenOption(BehaviourCoreValueTokenKey, "Core Value", BehaviourTokenCategory);
            AddTokenOption(BehaviourStatementsTokenKey, "Behavior Statements", BehaviourTokenCategory);
        }

        /// <summary>
        /// Every option is appended to TokenOptions, which is the full list that
        /// RefreshFilteredTokenOptions filters from.
        /// </summary>
        private void AddTokenOption(string key, string label, string category, bool isVisibleInPicker = true)
        {
            TokenOptions.Add(new ReportCardTokenOption(key, label, category, isVisibleInPicker));
        }

        /// <summary>
        /// Rebuilds the picker list for the selected category, comparing categories without regard
        /// to case. It keeps the preferred or current selection if an option with the same key,
        /// compared ordinally, is still listed. Otherwise it selects the first option, or null when
        /// the category has no visible options.
        /// </summary>
        private void RefreshFilteredTokenOptions(ReportCardTokenOption? preferredOption = null)
        {
            // The option to restore is read before the list is cleared, so later changes to the
            // list cannot affect it.
            var currentOption = preferredOption ?? SelectedTokenOption;
            FilteredTokenOptions.Clear();

            foreach (var option in TokenOptions.Where(option =>
                option.IsVisibleInPicker &&
                string.Equals(option.Category, SelectedTokenCategory, StringComparison.OrdinalIgnoreCase)))
            {
                FilteredTokenOptions.Add(option);
            }

            var selectedOption = currentOption != null
                ? FilteredTokenOptions.FirstOrDefault(option => string.Equals(option.Key, currentOption.Key, StringComparison.Ordinal))
                : null;

            SelectedTokenOption = selectedOption ?? FilteredTokenOptions.FirstOrDefault();
        }

        /// <summary>
        /// The default dynamic-text font name is listed first. These entries are names only, and
        /// nothing here checks that the fonts are installed.
        /// </summary>
        private void BuildFontFamilyOptions()
        {
            FontFamilyOptions.Clear();
            FontFamilyOptions.Add(DefaultDynamicTextFontFamilyName);
            FontFamilyOptions.Add("Inter");
            FontFamilyOptions.Add("Segoe UI");
            FontFamilyOptions.Add("Arial");
            FontFamilyOptions.Add("Calibri");
            FontFamilyOptions.Add("Cambria");
            FontFamilyOptions.Add("Times New Roman");
            FontFamilyOptions.Add("Verdana");
            FontFamilyOptions.Add("Tahoma");
        }

        private void BuildTextColorOptions()
        {
            TextColorOptions.Clear();
            // Black uses the same hex constant as the uploaded-design default foreground, so that
            // default matches one of the listed options.
            TextColorOptions.Add(new ReportCardTextColorOption("Black", UploadedDesignDefaultForegroundHex));
            TextColorOptions.Add(new ReportCardTextColorOption("Dark Gray", "#404040"));
            TextColorOptions.Add(new ReportCardTextColorOption("White", "#FFFFFF"));
            TextColorOptions.Add(new ReportCardTextColorOption("Red", "#B91C1C"));
            TextColorOptions.Add(new ReportCardTextColorOption("Blue", "#1D4ED8"));
            TextColorOptions.Add(new ReportCardTextColorOption("Green", "#047857"));
            TextColorOptions.Add(new ReportCardTextColorOption("Gold", "#CA8A04"));
        }

        /// <summary>
        /// The layout file sits straight under the CyreDor folder, while the uploaded design
        /// layout goes one level down in the mode's own folder.
        /// </summary>
        private string LayoutFilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CyreDor",
            modeOptions.LayoutFileName);

        /// <summary>
        /// The file name is fixed, so each mode's uploaded-design layout is kept separate only by
        /// its AppDataFolderName. The path is recomputed each time the property is read.
        /// </summary>
        private string UploadedDesignLayoutFilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CyreDor",
            modeOptions.AppDataFolderName,
            "uploaded-design-layout.json");
    }
}
