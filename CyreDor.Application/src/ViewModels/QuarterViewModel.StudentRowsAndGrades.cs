/*
 * Turns each student's stored grades into the rows that QuarterView shows, and computes everything
 * derived from those grades: per-subject displayed grades, quarter and final averages, remarks,
 * performance comments and the list of certificate-eligible learners. Integrated learning areas
 * run through all of it: a group's main column shows either a grade stored in it or the average of
 * its sub-area columns, and averages count each group once. In the final-quarter view, subject
 * grades and the final are averaged across the first AvailableQuarterCount quarters instead of
 * read from one quarter's list. It also imports learners from Excel worksheets and checks header
 * layouts before import.
 */
using System.Collections.ObjectModel;
using System.Windows;

using ClosedXML.Excel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DocumentFormat.OpenXml;

using CyreDor.Application.Services;
using CyreDor.Core.Models;

namespace CyreDor.Application.ViewModels
{
    public partial class QuarterViewModel : ObservableObject
    {
        /// <summary>Tells QuarterView which integrated group a learning-area column belongs to, whether it is the group's main column or one of its sub-learning areas.</summary>
        public string? GetIntegratedGroupName(int subjectIndex) => _integratedSubjects.FirstOrDefault(definition => definition.MainSubjectIndex == subjectIndex || (subjectIndex >= definition.StartIndex && subjectIndex < definition.StartIndex + definition.SubSubjectNames.Count))?.MainSubjectName;

        /// <summary>
        /// CreateStudentRow always leaves Number empty, so the caller's studentNumber is written
        /// here after the row is built.
        /// </summary>
        private void AddDisplayedStudent(Student student, int studentNumber)
        {
            var row = CreateStudentRow(student);
            row.Number = studentNumber.ToString();
            DisplayedStudents.Add(row);
        }

        /// <summary>
        /// Builds one of three row shapes. A student with a status in the final-quarter view gets
        /// quarter finals and status flags but no subject grades. A student whose status has
        /// already started by the current quarter gets a bare row with only name and status. Every
        /// other student gets the full row with 20 subject slots, highlights, final, remarks and
        /// comment.
        /// </summary>
        private QuarterStudentRow CreateStudentRow(Student student)
        {
            var studentName = ToStudentNameTitleCase(student.Name);
            var status = NormalizeStudentStatus(student.Status);
            var statusQuarterIndex = GetStatusQuarterIndex(student.StatusQuarter);
            var currentQuarterIndex = GetStatusQuarterIndex(Quarter);
            // The four quarter finals are computed before branching because both the status row
            // for the final quarter and the full row carry them.
            var quarter1Final = CalculateQuarterFinal(student.Q1);
            var quarter2Final = CalculateQuarterFinal(student.Q2);
            var quarter3Final = CalculateQuarterFinal(student.Q3);
            var quarter4Final = CalculateQuarterFinal(student.Q4);
            // Each StatusAppliesToQuarterN flag is true when the status began at or before quarter
            // N. For a status quarter index of 3, quarters 1 and 2 are false and quarters 3 and 4
            // are true. Final stays null and Remarks holds the status text.
            if (!string.IsNullOrWhiteSpace(status) && IsFinalQuarter)
            {
                return new QuarterStudentRow
                {
                    Number = string.Empty,
                    Name = studentName,
                    SourceStudent = student,
                    Quarter1Final = quarter1Final,
                    Quarter2Final = quarter2Final,
                    Quarter3Final = quarter3Final,
                    Quarter4Final = quarter4Final,
                    SuppressBlankHighlights = true,
                    StatusStartQuarterIndex = statusQuarterIndex,
                    StatusAppliesToQuarter1 = statusQuarterIndex <= 1,
                    StatusAppliesToQuarter2 = statusQuarterIndex <= 2,
                    StatusAppliesToQuarter3 = statusQuarterIndex <= 3,
                    StatusAppliesToQuarter4 = statusQuarterIndex <= 4,
                    StatusAppliesToFinalSummary = true,
                    Final = null,
                    Remarks = status
                };
            }
            // Outside the final quarter, a status hides grades only from its starting quarter
            // onward. A status starting in quarter 2 still lets quarter 1 show a full row.
            if (!string.IsNullOrWhiteSpace(status) && currentQuarterIndex >= statusQuarterIndex)
            {
                return new QuarterStudentRow
                {
                    Number = string.Empty,
                    Name = studentName,
                    SourceStudent = student,
                    SuppressBlankHighlights = true,
                    StatusStartQuarterIndex = IsFinalQuarter ? statusQuarterIndex : 0,
                    StatusAppliesToFinalSummary = true,
                    Remarks = status
                };
            }
            // The comment depends on the displayed final, and GeneratePerformanceComment returns
            // an empty string when that final is null.
            var displayedFinal = CalculateDisplayedFinal(student, quarter1Final, quarter2Final, quarter3Final, quarter4Final);
            var comment = GeneratePerformanceComment(student, displayedFinal);
            // The slots S1 to S20 map to subject indexes 0 to 19. In the final quarter each slot
            // holds the rounded average across the available quarters, and otherwise it holds the
            // current quarter's grade.
            return new QuarterStudentRow
            {
                Number = string.Empty,
                Name = studentName,
                SourceStudent = student,
                S1 = GetDisplayedGrade(student, 0),
                S2 = GetDisplayedGrade(student, 1),
                S3 = GetDisplayedGrade(student, 2),
                S4 = GetDisplayedGrade(student, 3),
                S5 = GetDisplayedGrade(student, 4),
                S6 = GetDisplayedGrade(student, 5),
                S7 = GetDisplayedGrade(student, 6),
                S8 = GetDisplayedGrade(student, 7),
                S9 = GetDisplayedGrade(student, 8),
                S10 = GetDisplayedGrade(student, 9),
                S11 = GetDisplayedGrade(student, 10),
                S12 = GetDisplayedGrade(student, 11),
                S13 = GetDisplayedGrade(student, 12),
                S14 = GetDisplayedGrade(student, 13),
                S15 = GetDisplayedGrade(student, 14),
                S16 = GetDisplayedGrade(student, 15),
                S17 = GetDisplayedGrade(student, 16),
                S18 = GetDisplayedGrade(student, 17),
                S19 = GetDisplayedGrade(student, 18),
                S20 = GetDisplayedGrade(student, 19),
                S1Highlighted = IsSubjectHighlightActive(student, 0),
                S2Highlighted = IsSubjectHighlightActive(student, 1),
                S3Highlighted = IsSubjectHighlightActive(student, 2),
                S4Highlighted = IsSubjectHighlightActive(student, 3),
                S5Highlighted = IsSubjectHighlightActive(student, 4),
                S6Highlighted = IsSubjectHighlightActive(student, 5),
                S7Highlighted = IsSubjectHighlightActive(student, 6),
                S8Highlighted = IsSubjectHighlightActive(student, 7),
                S9Highlighted = IsSubjectHighlightActive(student, 8),
                S10Highlighted = IsSubjectHighlightActive(student, 9),
                S11Highlighted = IsSubjectHighlightActive(student, 10),
                S12Highlighted = IsSubjectHighlightActive(student, 11),
                S13Highlighted = IsSubjectHighlightActive(student, 12),
                S14Highlighted = IsSubjectHighlightActive(student, 13),
                S15Highlighted = IsSubjectHighlightActive(student, 14),
                S16Highlighted = IsSubjectHighlightActive(student, 15),
                S17Highlighted = IsSubjectHighlightActive(student, 16),
                S18Highlighted = IsSubjectHighlightActive(student, 17),
                S19Highlighted = IsSubjectHighlightActive(student, 18),
                S20Highlighted = IsSubjectHighlightActive(student, 19),
                Quarter1Final = quarter1Final,
                Quarter2Final = quarter2Final,
                Quarter3Final = quarter3Final,
                Quarter4Final = quarter4Final,
                SuppressBlankHighlights = false,
                StatusStartQuarterIndex = 0,
                Final = displayedFinal,
                Remarks = GetRemarks(displayedFinal),
                Comment = comment
            };
        }
        /// <summary>
        /// A cell is highlighted when its subject index was uploaded, or when the student's
        /// HighlightedCells has either key form for the current quarter. For subject index 0 those
        /// keys are "&lt;Quarter&gt;_0" and "&lt;Quarter&gt;_S1", one zero-based and one one-based
        /// with an S prefix.
        /// </summary>
        private bool IsSubjectHighlightActive(Student student, int subjectIndex) => _uploadedSubjectIndexes.Contains(subjectIndex) || student.HighlightedCells.ContainsKey($"{Quarter}_{subjectIndex}") || student.HighlightedCells.ContainsKey($"{Quarter}_S{subjectIndex + 1}");
        /// <summary>
        /// Refuses in the final quarter, where grades are computed rather than entered. Also
        /// refuses for an unknown subject name or a missing grade list for the current quarter.
        /// Returns true only after the value is stored.
        /// </summary>
        public bool TrySetGrade(Student student, string subjectName, double grade)
        {
            if (IsFinalQuarter)
            {
                return false;
            }
            var subjectIndex = GetSubjectIndexByName(subjectName);
            if (subjectIndex < 0)
            {
                return false;
            }
            var quarterGrades = GetQuarterGrades(student);
            if (quarterGrades == null)
            {
                return false;
            }
            // Pads with nulls so the index exists. A list of 3 entries with subject index 5 gains
            // nulls at 3, 4 and 5, then index 5 is set.
            while (quarterGrades.Count <= subjectIndex)
            {
                quarterGrades.Add(null);
            }
            quarterGrades[subjectIndex] = grade;
            return true;
        }
        /// <summary>
        /// In the final quarter, averages the per-quarter finals passed in. Otherwise it averages
        /// the current quarter's main-subject grades to two decimals. Called without the optional
        /// arguments in the final quarter, every value is null and the result is null.
        /// </summary>
        private double? CalculateDisplayedFinal(Student student, double? quarter1Final = null, double? quarter2Final = null, double? quarter3Final = null, double? quarter4Final = null)
        {
            if (IsFinalQuarter)
            {
                // Only the first AvailableQuarterCount quarters count. A missing final in any of
                // them, or no quarters at all, gives no final grade.
                var selectedFinals = new[] { quarter1Final, quarter2Final, quarter3Final, quarter4Final }.Take(AvailableQuarterCount).ToList();
                if (selectedFinals.Count == 0 || selectedFinals.Any(grade => grade == null))
                {
                    return null;
                }
                // Two decimals only when the display option matches that text in any case,
                // otherwise whole numbers. Finals 88.5 and 90.25 average to 89.375, giving 89.38
                // or 89 with AwayFromZero.
                var finalDecimals = string.Equals(FinalAverageDisplayOption, "Up to Two Decimal Points", StringComparison.OrdinalIgnoreCase) ? 2 : 0;
                return Math.Round(selectedFinals.Select(grade => grade!.Value).Average(), finalDecimals, MidpointRounding.AwayFromZero);
            }

            var grades = GetMainSubjectGrades(student);
            if (grades == null)
            {
                return null;
            }
            // A null list means some counted subject lacks a grade. An empty list means no subject
            // is named; both give null.
            return grades.Count > 0 ? Math.Round(grades.Average(), 2, MidpointRounding.AwayFromZero) : null;
        }
        /// <summary>
        /// Averages one quarter's counted subject grades to two decimals. Gives null when any
        /// counted grade is missing or nothing is counted, so partial quarters show no final.
        /// </summary>
        private double? CalculateQuarterFinal(ObservableCollection<double?>? grades)
        {
            var subjectGrades = GetMainSubjectGrades(grades);
            if (subjectGrades == null || subjectGrades.Count == 0)
            {
                return null;
            }
            return Math.Round(subjectGrades.Average(), 2, MidpointRounding.AwayFromZero);
        }
        /// <summary>
        /// Lists named learners whose grades reach at least 80 in every named learning area and whose general average reaches 90, highest average first.
        /// </summary>
        public IReadOnlyList<CertificateEligibleLearner> GetCertificateEligibleLearners()
        {
            // Named subject columns up to ClassRankingTemplateMaximumSubjectCount, including
            // integrated main columns and sub-areas that have names, all face the 80 cutoff.
            var activeCertificateSubjectIndexes = Enumerable
                .Range(0, ClassRankingTemplateMaximumSubjectCount)
                .Where(index => !string.IsNullOrWhiteSpace(GetSubjectName(index)))
                .ToArray();
            if (activeCertificateSubjectIndexes.Length == 0)
            {
                return Array.Empty<CertificateEligibleLearner>();
            }
            var eligibleLearners = new List<CertificateEligibleLearner>();
            foreach (var student in Students.Where(student => !string.IsNullOrWhiteSpace(student.Name)))
            {
                // Uses the current quarter's grade list, not the final-quarter averages. An
                // integrated main column falls back to its components' average in
                // GetDisplayedGrade.
                var grades = GetQuarterGrades(student);
                var subjectGrades = GetMainSubjectGrades(grades);
                // A missing or sub-80 grade in any named column, or no complete set of counted
                // grades, excludes the learner.
                if (subjectGrades == null || subjectGrades.Count == 0 || activeCertificateSubjectIndexes.Any(index => GetDisplayedGrade(grades, index) is not double value || value < 80))
                {
                    continue;
                }
                // Grades 92, 88 and 95 average 91.666…, which rounds to 91.67 and qualifies. An
                // average of 89.995 rounds up to 90.00 and also qualifies.
                var generalAverage = Math.Round(subjectGrades.Average(), 2, MidpointRounding.AwayFromZero);
                if (generalAverage >= 90)
                {
                    eligibleLearners.Add(new CertificateEligibleLearner(student.Id, student.Name.Trim(), generalAverage));
                }
            }
            // Ties on the average are ordered by name, ignoring case.
            return eligibleLearners
                .OrderByDescending(learner => learner.GeneralAverage)
                .ThenBy(learner => learner.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        private List<double>? GetMainSubjectGrades(Student student) => GetMainSubjectGrades(GetQuarterGrades(student));

        /// <summary>
        /// Walks the 20 subject slots and returns the grades that count toward an average, or null
        /// as soon as any counted grade is missing. An integrated group's main column adds one
        /// combined grade and then skips the next SubSubjectNames.Count indexes, so its sub-areas
        /// are not counted twice. A group excluded from the final grade is skipped entirely. The
        /// group check runs before the blank-name check, so a group's main column counts even if
        /// its name is blank.
        /// </summary>
        private List<double>? GetMainSubjectGrades(ObservableCollection<double?>? grades)
        {
            var subjectNames = new[] { Subject1Name, Subject2Name, Subject3Name, Subject4Name, Subject5Name, Subject6Name, Subject7Name, Subject8Name, Subject9Name, Subject10Name, Subject11Name, Subject12Name, Subject13Name, Subject14Name, Subject15Name, Subject16Name, Subject17Name, Subject18Name, Subject19Name, Subject20Name };
            var subjectGrades = new List<double>();
            for (var subjectIndex = 0; subjectIndex < subjectNames.Length; subjectIndex++)
            {
                var integratedDefinition = _integratedSubjects.FirstOrDefault(definition => definition.MainSubjectIndex == subjectIndex);
                if (integratedDefinition != null)
                {
                    if (!integratedDefinition.IsIncludedInFinalGrade)
                    {
                        // Advancing by the sub-area count plus the loop's increment moves past the
                        // group. With a main index of 3 and two sub-areas, the next index checked
                        // is 6.
                        subjectIndex += integratedDefinition.SubSubjectNames.Count;
                        continue;
                    }
                    var integratedGrade = GetDisplayedGrade(grades, subjectIndex);
                    if (integratedGrade == null)
                    {
                        return null;
                    }
                    subjectGrades.Add(integratedGrade.Value);
                    subjectIndex += integratedDefinition.SubSubjectNames.Count;
                    continue;
                }
                if (string.IsNullOrWhiteSpace(subjectNames[subjectIndex]))
                {
                    continue;
                }
                var grade = GetDisplayedGrade(grades, subjectIndex);
                if (grade == null)
                {
                    return null;
                }
                subjectGrades.Add(grade.Value);
            }
            return subjectGrades;
        }
        /// <summary>
        /// In the final quarter, averages this subject across the first AvailableQuarterCount
        /// quarters and rounds to a whole number. For example, 85, 86, 88 and 90 give 87.25, shown
        /// as 87. A missing grade in any counted quarter gives null.
        /// </summary>
        private double? GetDisplayedGrade(Student student, int subjectIndex)
        {
            if (!IsFinalQuarter)
            {
                return GetDisplayedGrade(GetQuarterGrades(student), subjectIndex);
            }
            var quarterGrades = new[] { student.Q1, student.Q2, student.Q3, student.Q4 }
                .Take(AvailableQuarterCount)
                .Select(grades => GetDisplayedGrade(grades, subjectIndex))
                .ToList();
            if (quarterGrades.Any(grade => grade == null))
            {
                return null;
            }
            return quarterGrades.Count > 0
                ? Math.Round(quarterGrades.Average(grade => grade!.Value), 0, MidpointRounding.AwayFromZero)
                : null;
        }
        /// <summary>
        /// A plain subject returns its stored grade unrounded. An integrated group's main column
        /// prefers a grade stored directly in it and otherwise averages its sub-area columns from
        /// StartIndex; both are rounded to a whole number. Sub-area grades 85 and 86 give 85.5,
        /// shown as 86. Any missing sub-area grade gives null.
        /// </summary>
        private double? GetDisplayedGrade(ObservableCollection<double?>? grades, int subjectIndex)
        {
            var integratedDefinition = _integratedSubjects.FirstOrDefault(definition => definition.MainSubjectIndex == subjectIndex);
            if (integratedDefinition == null)
            {
                return GetGrade(grades, subjectIndex);
            }
            var directGrade = GetGrade(grades, subjectIndex);
            if (directGrade != null)
            {
                return Math.Round(directGrade.Value, 0, MidpointRounding.AwayFromZero);
            }
            var componentGrades = Enumerable.Range(integratedDefinition.StartIndex, integratedDefinition.SubSubjectNames.Count)
                .Select(index => GetGrade(grades, index))
                .ToArray();
            if (componentGrades.Any(grade => grade == null))
            {
                return null;
            }
            return Math.Round(componentGrades.Average(grade => grade!.Value), 0, MidpointRounding.AwayFromZero);
        }
        /// <summary>
        /// Rounds the grade to a whole number and returns the label of the first rule in
        /// _remarksRules whose inclusive range holds it. When no rule matches, the unrounded value
        /// decides between PROMOTED and RETAINED in the final quarter, or PASSED and FAILED
        /// otherwise. So 74.6 matches a rule starting at 75 but falls to FAILED in the fallback.
        /// </summary>
        private string GetRemarks(double? finalGrade)
        {
            if (finalGrade == null)
            {
                return string.Empty;
            }
            var averageDecimalValue = (int)Math.Round(finalGrade.Value, MidpointRounding.AwayFromZero);
            foreach (var rule in _remarksRules)
            {
                if (averageDecimalValue >= rule.MinGrade && averageDecimalValue <= rule.MaxGrade)
                {
                    return rule.Label;
                }
            }
            if (IsFinalQuarter)
            {
                return finalGrade >= 75 && finalGrade <= 100 ? "PROMOTED" : "RETAINED";
            }
            return finalGrade >= 75 && finalGrade <= 100 ? "PASSED" : "FAILED";
        }
        /// <summary>
        /// Picks one comment by priority. The priority is three or more subjects below 75, then
        /// exactly two, then exactly one, then all subjects at 90 or above, then all at 85 or
        /// above. Failing those, it uses a general-average lead plus a subject follow-up, or the
        /// general-average comment alone. A null final gives an empty comment.
        /// </summary>
        private string GeneratePerformanceComment(Student student, double? finalGrade)
        {
            if (finalGrade == null)
            {
                return string.Empty;
            }
            // Subjects with no grade are dropped and grades are rounded. Duplicate names, ignoring
            // case, keep only their first column.
            var subjectGrades = GetClassRankingTemplateSubjectColumns()
                .Select(subject => new { subject.SubjectName, Grade = GetDisplayedGrade(student, subject.SubjectIndex) })
                .Where(subject => subject.Grade != null)
                .Select(subject => (subject.SubjectName, Grade: Math.Round(subject.Grade!.Value, 0, MidpointRounding.AwayFromZero)))
                .GroupBy(subject => subject.SubjectName, StringComparer.CurrentCultureIgnoreCase)
                .Select(group => group.First())
                .ToList();
            var averageDecimalValue = (int)Math.Round(finalGrade.Value, MidpointRounding.AwayFromZero);
            // The weakest subjects come first, with ties by name. Math at 70 and Science at 72
            // give "Needs improvement in Math and Science."
            var weakSubjects = subjectGrades.Where(subject => subject.Grade < 75).OrderBy(subject => subject.Grade).ThenBy(subject => subject.SubjectName, StringComparer.CurrentCultureIgnoreCase).ToList();
            if (weakSubjects.Count >= 3)
            {
                return "More effort and support are needed in several learning areas.";
            }
            if (weakSubjects.Count == 2)
            {
                return "Needs improvement in " + FormatSubjectList(weakSubjects.Select(subject => subject.SubjectName).ToList()) + ". Greater effort and regular study are encouraged.";
            }
            if (weakSubjects.Count == 1)
            {
                return "Needs improvement in " + weakSubjects[0].SubjectName + ". Continued effort is encouraged.";
            }
            if (subjectGrades.Count > 0 && subjectGrades.All(subject => subject.Grade >= 90))
            {
                // Among all-90-and-above students the tier follows the rounded average: 98 or more
                // is exceptional, 95 to 97 outstanding, and below that excellent.
                return averageDecimalValue >= 98
                    ? "Exceptional performance across all learning areas. Continue setting a high standard."
                    : averageDecimalValue >= 95
                        ? "Outstanding performance across all learning areas. Keep up the excellent work."
                        : "Excellent performance across all learning areas. Continue your consistent effort.";
            }
            if (subjectGrades.Count > 0 && subjectGrades.All(subject => subject.Grade >= 85))
            {
                return "Maintains very good performance across all subjects.";
            }
            var subjectFollowUp = BuildSubjectCommentFollowUp(subjectGrades);
            if (!string.IsNullOrWhiteSpace(subjectFollowUp))
            {
                return BuildGeneralAverageLeadComment(averageDecimalValue) + " " + subjectFollowUp;
            }
            return BuildGeneralAverageComment(averageDecimalValue);
        }
        /// <summary>
        /// Compares the highest and lowest subject grade, with ties broken by name, and returns the
        /// first matching sentence. The checks run in order: a gap of 15 or more with the strongest
        /// at 90 or above and the weakest at 84 or below; then the weakest at 75–79; then the
        /// weakest at 80–84; then the strongest at 95 or above; then at 90 or above. For example,
        /// 96 and 80 give the strength-and-focus sentence. Anything else gives an empty string.
        /// </summary>
        private static string BuildSubjectCommentFollowUp(IReadOnlyList<(string SubjectName, double Grade)> subjectGrades)
        {
            if (subjectGrades.Count == 0)
            {
                return string.Empty;
            }
            var strongestSubject = subjectGrades.OrderByDescending(subject => subject.Grade).ThenBy(subject => subject.SubjectName, StringComparer.CurrentCultureIgnoreCase).First();
            var weakestSubject = subjectGrades.OrderBy(subject => subject.Grade).ThenBy(subject => subject.SubjectName, StringComparer.CurrentCultureIgnoreCase).First();
            if (strongestSubject.Grade - weakestSubject.Grade >= 15 && strongestSubject.Grade >= 90 && weakestSubject.Grade <= 84)
            {
                return $"Shows strength in {strongestSubject.SubjectName} while needing more focus in {weakestSubject.SubjectName}.";
            }
            if (weakestSubject.Grade >= 75 && weakestSubject.Grade <= 79)
            {
                return $"Continued practice in {weakestSubject.SubjectName} is encouraged.";
            }
            if (weakestSubject.Grade >= 80 && weakestSubject.Grade <= 84)
            {
                return $"More attention to {weakestSubject.SubjectName} can further improve performance.";
            }
            if (strongestSubject.Grade >= 95)
            {
                return $"Shows exceptional strength in {strongestSubject.SubjectName}.";
            }
            if (strongestSubject.Grade >= 90)
            {
                return $"Shows strong performance in {strongestSubject.SubjectName}.";
            }
            return string.Empty;
        }
        /// <summary>
        /// Short lead sentence placed before a subject follow-up, with tiers at 98, 95, 90, 88, 85,
        /// 83, 80, 78, 75 and 70. Below 70 the next tier compares against GradesheetFemaleStartRow.
        /// </summary>
        private static string BuildGeneralAverageLeadComment(int average) =>
            average >= 98 ? "Exceptional performance." :
            average >= 95 ? "Outstanding performance." :
            average >= 90 ? "Excellent performance." :
            average >= 88 ? "Very good performance." :
            average >= 85 ? "Very satisfactory performance." :
            average >= 83 ? "Good performance." :
            average >= 80 ? "Satisfactory performance." :
            average >= 78 ? "Fair performance." :
            average >= 75 ? "Meets the minimum expectations." :
            average >= 70 ? "Needs improvement." :
            average >= GradesheetFemaleStartRow ? "More effort and support are needed to improve performance." :
            "Significant improvement is needed.";
        /// <summary>
        /// Uses the same tiers as the lead sentence but adds encouragement. It is used when no
        /// subject follow-up applies.
        /// </summary>
        private static string BuildGeneralAverageComment(int average) =>
            average >= 98 ? "Exceptional performance. Continue setting a high standard." :
            average >= 95 ? "Outstanding performance. Keep up the excellent work." :
            average >= 90 ? "Excellent performance. Continue your consistent effort." :
            average >= 88 ? "Very good performance. Keep striving for excellence." :
            average >= 85 ? "Very satisfactory performance. Continue working hard." :
            average >= 83 ? "Good performance. Keep improving your learning habits." :
            average >= 80 ? "Satisfactory performance. Continue working for improvement." :
            average >= 78 ? "Fair performance. More consistent effort is encouraged." :
            average >= 75 ? "Meets the minimum expectations. Greater effort is encouraged." :
            average >= 70 ? "Needs improvement. Focus and regular study are highly encouraged." :
            average >= GradesheetFemaleStartRow ? "More effort and support are needed to improve performance." :
            "Significant improvement is needed. Consistent study and support are encouraged.";
        /// <summary>
        /// Three or more names get commas and a final "and". ["A", "B", "C"] becomes "A, B, and C".
        /// </summary>
        private static string FormatSubjectList(IReadOnlyList<string> subjects) => subjects.Count switch
        {
            0 => "the needed learning areas",
            1 => subjects[0],
            2 => subjects[0] + " and " + subjects[1],
            _ => string.Join(", ", subjects.Take(subjects.Count - 1)) + ", and " + subjects[^1]
        };
        /// <summary>
        /// Shown where a final-quarter grade would otherwise be entered, naming the period range
        /// the final is computed from.
        /// </summary>
        private void ShowFinalQuarterComputedMessage()
        {
                AppMessageBox.Show("Final Grade is computed automatically from " + AcademicPeriodRangeLabel + ".", "Computed Final Grade", MessageBoxImage.Information);
        }
        /// <summary>
        /// Reads learner names from column 2, starting at row 2 below the header, through the last
        /// used row. The first blank name marks every later learner as female and never switches
        /// back. A sheet with no used rows gives a last row of 1, so nothing is read.
        /// </summary>
        private void ImportStudentsFromSheet(IXLWorksheet sheet, bool includeQuarterGrade)
        {
            var lastRow = sheet.LastRowUsed()?.RowNumber() ?? 1;
            bool isFemale = false;
            for (int row = 2; row <= lastRow; row++)
            {
                var excelRow = sheet.Row(row);
                var studentName = excelRow.Cell(2).GetString().Trim();
                if (string.IsNullOrWhiteSpace(studentName))
                {
                    isFemale = true;
                    continue;
                }
                var student = new Student
                {
                    Name = studentName,
                    IsFemale = isFemale,
                    Q1 = new ObservableCollection<double?>(),
                    Q2 = new ObservableCollection<double?>(),
                    Q3 = new ObservableCollection<double?>(),
                    Q4 = new ObservableCollection<double?>()
                };
                // Each learner starts with four empty quarter lists. The current quarter's list
                // receives one value at index 0, which is subject 1's slot.
                if (includeQuarterGrade)
                {
                    var grades = GetQuarterGrades(student);
                    grades?.Add(TryGetGradeForCurrentQuarter(excelRow));
                }
                Students.Add(student);
            }
        }
        /// <summary>
        /// Checks the first used row for the six headers No, Name and Quarter 1–4, accepting "term"
        /// in place of "quarter" for columns 3 to 6. A sheet with no used rows fails.
        /// </summary>
        private static bool HasExpectedQuarterSheetFormat(IXLWorksheet sheet)
        {
            var headerRow = sheet.FirstRowUsed();
            if (headerRow == null)
            {
                return false;
            }
            return HeaderMatches(headerRow.Cell(1).GetString(), "no")
                && HeaderMatches(headerRow.Cell(2).GetString(), "name")
                && HeaderMatchesAny(headerRow.Cell(3).GetString(), "quarter1", "term1")
                && HeaderMatchesAny(headerRow.Cell(4).GetString(), "quarter2", "term2")
                && HeaderMatchesAny(headerRow.Cell(5).GetString(), "quarter3", "term3")
                && HeaderMatchesAny(headerRow.Cell(6).GetString(), "quarter4", "term4");
        }
        /// <summary>
        /// Requires a learners-names header and headers for the first three terms or quarters; a
        /// fourth is not checked.
        /// </summary>
        private static bool HasExpectedGradesheetTemplateFormat(IXLWorksheet sheet)
        {
            return FindGradesheetHeaderColumn(sheet, "learnersnames") > 0
                && HasAnyGradesheetHeader(sheet, "term1", "quarter1")
                && HasAnyGradesheetHeader(sheet, "term2", "quarter2")
                && HasAnyGradesheetHeader(sheet, "term3", "quarter3");
        }
        /// <summary>
        /// A token counts as found when FindGradesheetHeaderColumn returns a column number above
        /// zero.
        /// </summary>
        private static bool HasAnyGradesheetHeader(IXLWorksheet sheet, params string[] expectedTokens) => expectedTokens.Any(token => FindGradesheetHeaderColumn(sheet, token) > 0);
    }
}
