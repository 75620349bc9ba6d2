/*
 * Turns report card template tokens into display text for the selected student. ResolveTokenValue
 * tries the scoped attendance, grades and behaviour key parsers first, then numbered subject keys,
 * then a fixed table of keys. Attendance values reload the class attendance store on each call and
 * count school days by parsing the month key, which excludes Sundays, Saturdays that are not
 * enabled, and no-class days. Comment text is built from a grade list, or from final subject
 * ratings, using the 75, 85 and 90 grade thresholds. Unknown keys come back wrapped in braces so
 * that unresolved placeholders stay visible.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Core.Models;
using CyreDor.Application.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using MessageBox = System.Windows.MessageBox;
using OpenXmlPackage = DocumentFormat.OpenXml.Packaging;
using OpenXmlWordprocessing = DocumentFormat.OpenXml.Wordprocessing;

namespace CyreDor.Application.ViewModels;

public sealed partial class ReportCardDesignerViewModel : ObservableObject
{
    private string ResolveTokenValue(string tokenKey)
    {
        Student? student = SelectedStudent;
        // Read once and shared by the numbered SubjectGrade branch and the AverageGrade key; null
        // when no student is selected.
        var selectedPeriodGrades = GetSelectedPeriodGrades(student);

        // The order of these checks sets precedence: a key accepted by a scoped parser never
        // reaches the subject or fixed-key branches below.
        if (TryParseAttendanceScopedTokenKey(tokenKey, out var scopedMonthKey, out var baseTokenKey))
            return ResolveAttendanceScopedTokenValue(student, scopedMonthKey, baseTokenKey);

        if (TryParseGradesScopedTokenKey(tokenKey, out var scopedSubjectKey, out var baseGradesTokenKey))
            return ResolveGradesScopedTokenValue(student, scopedSubjectKey, baseGradesTokenKey);

        if (TryParseBehaviourScopedTokenKey(tokenKey, out var termKey, out var coreValueKey, out var baseBehaviourTokenKey))
            return ResolveBehaviourScopedTokenValue(student, termKey, coreValueKey, baseBehaviourTokenKey);

        if (tokenKey.StartsWith("Subject", StringComparison.OrdinalIgnoreCase)
            && tokenKey.EndsWith("Name", StringComparison.OrdinalIgnoreCase)
            && TryParseSubjectIndex(tokenKey, out int subjectNameIndex))
        {
            // The parsed number goes to GetSubjectName unchanged, while the Grade branch below
            // subtracts one before indexing the grade list.
            return DisplayOrToken(GetSubjectName(subjectNameIndex), $"Subject {subjectNameIndex}");
        }

        if (tokenKey.StartsWith("Subject", StringComparison.OrdinalIgnoreCase)
            && tokenKey.EndsWith("Grade", StringComparison.OrdinalIgnoreCase)
            && TryParseSubjectIndex(tokenKey, out int subjectIndex))
        {
            // The token number is treated as one-based here, so a parsed 3 reads element 2 of the
            // selected period's grades.
            return FormatGrade(selectedPeriodGrades, subjectIndex - 1);
        }

        // Any key not listed falls through to the braced form, so "Foo" renders as "{Foo}".
        return tokenKey switch
        {
            "LearnerName" => DisplayOrToken(student?.Name, "Learner Name"),
            "FirstName" => DisplayOrToken(student?.FirstName, "First Name"),
            "LastName" => DisplayOrToken(student?.LastName, "Last Name"),
            "MiddleInitial" => DisplayOrToken(student?.MiddleInitial, "M.I."),
            "Lrn" => DisplayOrToken(student?.Lrn, "LRN"),
            "Age" => DisplayOrToken(student?.Age, "Age"),
            "Gender" => student is null ? "{Gender}" : student.IsFemale ? "Female" : "Male",
            "GradeLevel" => DisplayOrToken(mainViewModel.GradeLevel, "Grade Level"),
            "Section" => DisplayOrToken(mainViewModel.SectionName, "Section"),
            "GradeSection" => DisplayOrToken(BuildGradeSection(), "Grade - Section"),
            "SchoolYear" => DisplayOrToken(profileViewModel?.SchoolYear, "School Year"),
            ProfileSchoolYearLineTokenKey => BuildSchoolYearLine(),
            "Region" => DisplayOrToken(profileViewModel?.Region, "Region"),
            "Division" => DisplayOrToken(profileViewModel?.Division, "Division"),
            "District" => DisplayOrToken(profileViewModel?.District, "District"),
            "City" => DisplayOrToken(profileViewModel?.City, "City"),
            "SchoolName" => DisplayOrToken(profileViewModel?.SchoolName, "School Name"),
            "SchoolId" => DisplayOrToken(profileViewModel?.SchoolId, "School ID"),
            "SchoolPrincipal" => DisplayOrToken(profileViewModel?.SchoolPrincipalName, "School Principal"),
            "AdviserName" => DisplayOrToken(BuildAdviserName(), "Adviser Name"),
            "Period" => DisplayOrToken(SelectedPeriodOption, mainViewModel.AcademicPeriodName),
            "FinalGrade" => DisplayOrToken(BuildFinalGradeText(student), "Final Grade"),
            "AverageGrade" => DisplayOrToken(BuildSelectedPeriodAverage(selectedPeriodGrades), "Average"),
            "Remarks" => DisplayOrToken(student?.Remarks, "Remarks"),
            GradesTerm1CommentTokenKey => DisplayOrToken(BuildPeriodReportCardComment(student, 0), "Comment Term 1"),
            GradesTerm2CommentTokenKey => DisplayOrToken(BuildPeriodReportCardComment(student, 1), "Comment Term 2"),
            GradesTerm3CommentTokenKey => DisplayOrToken(BuildPeriodReportCardComment(student, 2), "Comment Term 3"),
            GradesTerm4CommentTokenKey => DisplayOrToken(BuildPeriodReportCardComment(student, 3), "Comment Term 4"),
            GradesFinalCommentTokenKey => DisplayOrToken(BuildFinalReportCardComment(student), "Final Comment"),
            "AttendanceMonth" => DisplayOrToken(GetAttendanceMonth(student), "Attendance Month"),
            "AttendanceDaysPresent" => DisplayOrToken(GetAttendanceCountText(student, AttendanceCountKind.Present, false), "Days Present"),
            "AttendanceDaysAbsent" => DisplayOrToken(GetAttendanceCountText(student, AttendanceCountKind.Absent, false), "Days Absent"),
            "AttendanceDaysTardy" => DisplayOrToken(GetAttendanceCountText(student, AttendanceCountKind.Tardy, false), "Days Tardy"),
            "AttendanceTotalPresent" => DisplayOrToken(GetAttendanceCountText(student, AttendanceCountKind.Present, true), "Total Days Present"),
            "AttendanceTotalAbsent" => DisplayOrToken(GetAttendanceCountText(student, AttendanceCountKind.Absent, true), "Total Days Absent"),
            "AttendanceTotalTardy" => DisplayOrToken(GetAttendanceCountText(student, AttendanceCountKind.Tardy, true), "Total Days Tardy"),
            _ => "{" + tokenKey + "}"
        };
    }

    private string ResolveBehaviourScopedTokenValue(
        Student? student,
        string termKey,
        string coreValueKey,
        string baseTokenKey)
    {
        string termLabel = FormatBehaviourTermLabel(termKey);
        string coreValueLabel = FormatBehaviourCoreValueLabel(coreValueKey);
        // The boolean result is ignored, so termIndex is whatever the parser leaves in its out
        // parameter.
        TryParseBehaviourTermIndex(termKey, out int termIndex);

        // A missing tracking sheet view model, or a null rating from it, falls back to "AO" before
        // DisplayOrToken is applied.
        return baseTokenKey switch
        {
            BehaviourRatingTokenKey => DisplayOrToken(
                behavioralTrackingSheetViewModel?.GetObservedValuesRatingForLearner(student?.Name, coreValueKey, termIndex) ?? "AO",
                "Observed Value"),
            BehaviourTermTokenKey => DisplayOrToken(termLabel, "Term"),
            BehaviourCoreValueTokenKey => DisplayOrToken(coreValueLabel, "Core Value"),
            BehaviourStatementsTokenKey => DisplayOrToken(BuildBehaviourStatementsText(coreValueKey), "Behavior Statements"),
            _ => "{" + baseTokenKey + "}"
        };
    }

    /// <summary>
    /// Prefers the single statement for the core value; only when that is blank does it join the
    /// statement list.
    /// </summary>
    private string BuildBehaviourStatementsText(string coreValueKey)
    {
        string? singleStatement = behavioralTrackingSheetViewModel?.GetObservedValuesStatement(coreValueKey);
        if (!string.IsNullOrWhiteSpace(singleStatement))
            return singleStatement.Trim();

        // Each list entry is trimmed and blank entries are dropped, so the joined text has one
        // statement per line and is empty when nothing remains.
        IReadOnlyList<string> statements = behavioralTrackingSheetViewModel?.GetObservedValuesBehaviorStatements(coreValueKey)
            ?? [];
        return string.Join(
            Environment.NewLine,
            statements.Select(statement => statement?.Trim()).Where(statement => !string.IsNullOrWhiteSpace(statement)));
    }

    private string ResolveGradesScopedTokenValue(
        Student? student,
        string subjectKey,
        string baseTokenKey)
    {
        // The general average row averages a whole quarter list instead of reading one subject,
        // and its remarks come from the overall final rating.
        if (string.Equals(subjectKey, GradesGeneralAverageKey, StringComparison.OrdinalIgnoreCase))
        {
            return baseTokenKey switch
            {
                GradesTerm1FinalGradeTokenKey => DisplayOrToken(BuildSelectedPeriodAverage(student?.Q1), "General Average"),
                GradesTerm2FinalGradeTokenKey => DisplayOrToken(BuildSelectedPeriodAverage(student?.Q2), "General Average"),
                GradesTerm3FinalGradeTokenKey => DisplayOrToken(BuildSelectedPeriodAverage(student?.Q3), "General Average"),
                GradesFinalRatingTokenKey => DisplayOrToken(BuildFinalGradeText(student), "Final Grade"),
                GradesRemarksTokenKey => DisplayOrToken(BuildGeneralAverageRemarksText(student), "Remarks"),
                _ => "{" + baseTokenKey + "}"
            };
        }

        // A subject key that is neither the general average key nor a parsable subject index
        // yields an empty string, not a braced token.
        if (!TryParseGradeSubjectIndex(subjectKey, out int subjectIndex))
            return string.Empty;

        return baseTokenKey switch
        {
            GradesTerm1FinalGradeTokenKey => FormatGrade(student?.Q1, subjectIndex),
            GradesTerm2FinalGradeTokenKey => FormatGrade(student?.Q2, subjectIndex),
            GradesTerm3FinalGradeTokenKey => FormatGrade(student?.Q3, subjectIndex),
            GradesFinalRatingTokenKey => BuildSubjectFinalRatingText(student, subjectIndex),
            GradesRemarksTokenKey => BuildSubjectRemarksText(student, subjectIndex),
            _ => "{" + baseTokenKey + "}"
        };
    }

    private string ResolveAttendanceScopedTokenValue(
        Student? student,
        string monthKey,
        string baseTokenKey)
    {
        // The store is loaded fresh for every scoped token, so each placeholder reflects the
        // stored data at the moment it is resolved.
        ClassAttendanceStore store = ClassAttendanceStoreService.LoadForCurrentUser();
        // The month label and school day count do not depend on a student, so they are answered
        // before the row lookup that could return early.
        if (string.Equals(baseTokenKey, AttendanceMonthLabelTokenKey, StringComparison.Ordinal))
            return FormatAttendanceMonthLabel(monthKey);
        if (string.Equals(baseTokenKey, AttendanceSchoolDaysTokenKey, StringComparison.Ordinal))
            return GetAttendanceSchoolDaysText(store, monthKey);

        ClassAttendanceStudentStore? row = FindAttendanceRow(store, student);
        // Per-student counts render as empty text when the learner has no attendance row.
        if (row is null)
            return string.Empty;

        if (string.Equals(baseTokenKey, "AttendanceDaysPresent", StringComparison.Ordinal))
            return GetScopedAttendanceCountText(store, row, monthKey, AttendanceCountKind.Present);
        if (string.Equals(baseTokenKey, "AttendanceDaysAbsent", StringComparison.Ordinal))
            return GetScopedAttendanceCountText(store, row, monthKey, AttendanceCountKind.Absent);
        if (string.Equals(baseTokenKey, "AttendanceDaysTardy", StringComparison.Ordinal))
            return GetScopedAttendanceCountText(store, row, monthKey, AttendanceCountKind.Tardy);

        return "{" + baseTokenKey + "}";
    }

    private string GetAttendanceMonth(Student? student)
    {
        // Unscoped attendance tokens use the store's selected month, or a month taken from the row
        // itself, instead of a month in the key.
        var (_, row, month) = GetAttendanceContext(student);
        return row is null ? string.Empty : month;
    }

    private string GetAttendanceCountText(Student? student, AttendanceCountKind kind, bool useTotal)
    {
        var (store, row, month) = GetAttendanceContext(student);
        if (row is null)
            return string.Empty;

        // Totals add up every month in the row; the month path reads only the chosen month, which
        // is 0 when the month is blank or missing.
        int value = useTotal ? GetAttendanceTotal(row, kind) : GetAttendanceMonthCount(row, month, kind);
        return value.ToString("0");
    }

    private string GetAttendanceSchoolDaysText(ClassAttendanceStore store, string monthKey)
    {
        // A single month key yields its own school day count; the total key sums the count over
        // each report card month.
        if (!IsAttendanceTotalMonth(monthKey))
            return GetSchoolDayCountForMonth(store, monthKey).ToString("0");

        int total = GetReportCardAttendanceMonthKeys()
            .Sum(month => GetSchoolDayCountForMonth(store, month));
        return total.ToString("0");
    }

    private string GetScopedAttendanceCountText(
        ClassAttendanceStore store,
        ClassAttendanceStudentStore row,
        string monthKey,
        AttendanceCountKind kind)
    {
        // For the total key, each report card month is counted separately and summed, so disabled
        // days are filtered per month.
        if (IsAttendanceTotalMonth(monthKey))
        {
            int total = GetReportCardAttendanceMonthKeys()
                .Sum(month => GetScopedAttendanceMonthCount(store, row, month, kind));
            return total.ToString("0");
        }

        return GetScopedAttendanceMonthCount(store, row, monthKey, kind).ToString("0");
    }

    private int GetScopedAttendanceMonthCount(
        ClassAttendanceStore store,
        ClassAttendanceStudentStore row,
        string monthKey,
        AttendanceCountKind kind)
    {
        if (string.IsNullOrWhiteSpace(monthKey))
            return 0;

        // Tardy counts are stored values read directly; a missing dictionary or month gives 0.
        if (kind == AttendanceCountKind.Tardy)
            return row.TardyByMonth?.TryGetValue(monthKey, out int tardyCount) == true ? tardyCount : 0;

        int presentCount = CountPresentForMonth(store, row, monthKey);
        if (kind == AttendanceCountKind.Present)
            return presentCount;
        // Absences are derived, not read from AbsentByMonth: school days minus present days,
        // floored at 0, and only when the row has daily flags for that month. With 22 school days
        // and 19 present, absent is 3.
        return row.AttendanceByMonth?.ContainsKey(monthKey) == true
            ? Math.Max(0, GetSchoolDayCountForMonth(store, monthKey) - presentCount)
            : 0;
    }

    /// <summary>
    /// Counts true daily flags on school days only, so a flag set on a Sunday or a no-class day is
    /// not counted.
    /// </summary>
    private static int CountPresentForMonth(
        ClassAttendanceStore store,
        ClassAttendanceStudentStore row,
        string monthKey)
    {
        // A blank month, a missing month entry or a null list all count as zero present.
        if (string.IsNullOrWhiteSpace(monthKey)
            || row.AttendanceByMonth?.TryGetValue(monthKey, out List<bool>? days) != true
            || days is null)
        {
            return 0;
        }

        int dayCount = GetAttendanceMonthDayCount(monthKey);
        HashSet<int> disabledDays = GetAttendanceDisabledDayIndexes(store, monthKey, dayCount);
        int presentCount = 0;
        // Both bounds apply: a list shorter than the month counts only the recorded days, and
        // extra entries past the month end are ignored.
        for (int index = 0; index < dayCount && index < days.Count; index++)
        {
            // Flag positions are zero-based, matching the day-minus-one indexes in disabledDays.
            if (!disabledDays.Contains(index) && days[index])
                presentCount++;
        }

        return presentCount;
    }

    /// <summary>
    /// For example, a 30-day month with 4 Sundays and 4 Saturdays, one Saturday enabled and one
    /// weekday marked no-class gives 30 - 4 - 3 - 1 = 22 school days.
    /// </summary>
    private static int GetSchoolDayCountForMonth(ClassAttendanceStore store, string monthKey)
    {
        int dayCount = GetAttendanceMonthDayCount(monthKey);
        return Math.Max(0, dayCount - GetAttendanceDisabledDayIndexes(store, monthKey, dayCount).Count);
    }

    /// <summary>
    /// Returns zero-based day indexes; the stored enabled Saturdays and no-class days are compared
    /// as one-based day numbers.
    /// </summary>
    private static HashSet<int> GetAttendanceDisabledDayIndexes(
        ClassAttendanceStore store,
        string monthKey,
        int dayCount)
    {
        var disabledDays = new HashSet<int>();
        // A month key that cannot be parsed disables nothing, so every one of the caller's
        // dayCount days is treated as a school day.
        if (string.IsNullOrWhiteSpace(monthKey)
            || !DateTime.TryParseExact(
                monthKey.Trim(),
                ["MMM yyyy", "MMMM yyyy"],
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out DateTime monthDate))
        {
            return disabledDays;
        }

        HashSet<int> enabledSaturdays = store.EnabledSaturdaysByMonth?.TryGetValue(monthKey, out List<int>? values) == true && values is not null
            ? values.ToHashSet()
            : [];
        HashSet<int> noClassDays = store.NoClassDaysByMonth?.TryGetValue(monthKey, out values) == true && values is not null
            ? values.ToHashSet()
            : [];

        // dayCount must not exceed the real length of the month or the DateTime constructor
        // throws; callers derive it from the same month key through GetAttendanceMonthDayCount.
        for (int day = 1; day <= dayCount; day++)
        {
            DayOfWeek dayOfWeek = new DateTime(monthDate.Year, monthDate.Month, day).DayOfWeek;
            // Sundays are always off, Saturdays are off unless listed as enabled, and listed
            // no-class days are off on any weekday.
            if (dayOfWeek == DayOfWeek.Sunday
                || (dayOfWeek == DayOfWeek.Saturday && !enabledSaturdays.Contains(day))
                || noClassDays.Contains(day))
            {
                disabledDays.Add(day - 1);
            }
        }

        return disabledDays;
    }

    /// <summary>
    /// Accepts an abbreviated or full English month name followed by a four-digit year, since
    /// parsing uses the invariant culture.
    /// </summary>
    private static int GetAttendanceMonthDayCount(string monthLabel)
    {
        if (!string.IsNullOrWhiteSpace(monthLabel)
            && DateTime.TryParseExact(
                monthLabel.Trim(),
                ["MMM yyyy", "MMMM yyyy"],
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out DateTime monthDate))
        {
            return DateTime.DaysInMonth(monthDate.Year, monthDate.Month);
        }

        // Blank or unparseable labels fall back to 30 days.
        return 30;
    }

    private (ClassAttendanceStore store, ClassAttendanceStudentStore? row, string month) GetAttendanceContext(Student? student)
    {
        ClassAttendanceStore store = ClassAttendanceStoreService.LoadForCurrentUser();
        ClassAttendanceStudentStore? row = FindAttendanceRow(store, student);
        // A blank selected month falls back to the first key of the row's present, absent, then
        // tardy dictionaries; with no row, the month becomes an empty string.
        string month = string.IsNullOrWhiteSpace(store.SelectedMonth)
            ? row?.AttendanceByMonth.Keys.FirstOrDefault()
                ?? row?.AbsentByMonth.Keys.FirstOrDefault()
                ?? row?.TardyByMonth.Keys.FirstOrDefault()
                ?? string.Empty
            : store.SelectedMonth;

        return (store, row, month);
    }

    private static ClassAttendanceStudentStore? FindAttendanceRow(ClassAttendanceStore store, Student? student)
    {
        if (student is null)
            return null;

        // The Id match is used only for a positive Id; otherwise, or if no row has that Id, a row
        // must match both gender and the normalized name.
        return store.Rows.FirstOrDefault(row => student.Id > 0 && row.StudentId == student.Id)
            ?? store.Rows.FirstOrDefault(row =>
                row.IsFemale == student.IsFemale
                && string.Equals(
                    BuildAttendanceStudentNameKey(row.StudentName),
                    BuildAttendanceStudentNameKey(student.Name),
                    StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The present total counts every true flag in each month without excluding disabled days, and
    /// the absent total sums stored counts, unlike the scoped path, which derives absences.
    /// </summary>
    private static int GetAttendanceTotal(ClassAttendanceStudentStore row, AttendanceCountKind kind)
        => kind switch
        {
            AttendanceCountKind.Present => row.AttendanceByMonth.Values.Sum(days => days.Count(isPresent => isPresent)),
            AttendanceCountKind.Absent => row.AbsentByMonth.Values.Sum(),
            AttendanceCountKind.Tardy => row.TardyByMonth.Values.Sum(),
            _ => 0
        };

    private static int GetAttendanceMonthCount(ClassAttendanceStudentStore row, string month, AttendanceCountKind kind)
        => kind switch
        {
            AttendanceCountKind.Present => string.IsNullOrWhiteSpace(month) || !row.AttendanceByMonth.TryGetValue(month, out List<bool>? days)
                ? 0
                : days.Count(isPresent => isPresent),
            AttendanceCountKind.Absent => string.IsNullOrWhiteSpace(month) || !row.AbsentByMonth.TryGetValue(month, out int absentCount)
                ? 0
                : absentCount,
            AttendanceCountKind.Tardy => string.IsNullOrWhiteSpace(month) || !row.TardyByMonth.TryGetValue(month, out int tardyCount)
                ? 0
                : tardyCount,
            _ => 0
        };

    /// <summary>
    /// Collapses whitespace runs to single spaces and upper-cases, so "  a   b " and "A B" give the
    /// same key.
    /// </summary>
    private static string BuildAttendanceStudentNameKey(string? value)
        => string.Join(" ", (value ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).Trim().ToUpperInvariant();

    /// <summary>
    /// Compares the selected option with the main view model's tab labels; Q4 is used only while
    /// its tab is shown, and any other option falls back to Q1.
    /// </summary>
    private IReadOnlyList<double?>? GetSelectedPeriodGrades(Student? student)
    {
        if (student is null)
            return null;

        if (SelectedPeriodOption == mainViewModel.Quarter1TabLabel)
            return student.Q1;

        if (SelectedPeriodOption == mainViewModel.Quarter2TabLabel)
            return student.Q2;

        if (SelectedPeriodOption == mainViewModel.Quarter3TabLabel)
            return student.Q3;

        if (mainViewModel.ShowQuarter4Tab && SelectedPeriodOption == mainViewModel.Quarter4TabLabel)
            return student.Q4;

        return student.Q1;
    }

    private string BuildSelectedPeriodAverage(IReadOnlyList<double?>? grades)
    {
        if (grades is null)
            return string.Empty;

        // Null grades are skipped rather than counted as zero, and an all-null or empty list gives
        // empty text.
        var validGrades = grades.Where(grade => grade.HasValue).Select(grade => grade!.Value).ToList();
        // The mean is rounded half away from zero, so grades 88 and 91 average 89.5 and render as
        // "90".
        return validGrades.Count == 0
            ? string.Empty
            : Math.Round(validGrades.Average(), MidpointRounding.AwayFromZero).ToString("0");
    }

    private string BuildSubjectFinalRatingText(Student? student, int subjectIndex)
    {
        // A missing final rating renders as empty text; otherwise it is formatted with no
        // decimals.
        double? subjectRating = GetSubjectFinalRating(student, subjectIndex);
        return subjectRating.HasValue ? subjectRating.Value.ToString("0") : string.Empty;
    }

    private string BuildGeneralAverageRemarksText(Student? student)
    {
        double? generalRating = GetGeneralAverageFinalRating(student);
        return generalRating.HasValue ? BuildFinalRatingRemarksText(generalRating.Value) : string.Empty;
    }

    private string BuildSubjectRemarksText(Student? student, int subjectIndex)
    {
        double? subjectRating = GetSubjectFinalRating(student, subjectIndex);
        return subjectRating.HasValue ? BuildFinalRatingRemarksText(subjectRating.Value) : string.Empty;
    }

    private string BuildPeriodReportCardComment(Student? student, int periodIndex)
        => BuildReportCardComment(GetPeriodGrades(student, periodIndex));

    private string BuildFinalReportCardComment(Student? student)
    {
        // With no student, the final comment is empty.
        if (student is null)
            return string.Empty;

        // The final comment uses final subject ratings and the final general average, not a single
        // quarter's list.
        IReadOnlyList<(string subjectName, double grade)> subjectGrades = GetFinalReportCardSubjectGrades(student);
        double? generalAverage = GetGeneralAverageFinalRating(student);
        return BuildReportCardComment(generalAverage, subjectGrades);
    }

    private string BuildReportCardComment(IReadOnlyList<double?>? grades)
    {
        // The period comment uses that period's grade list for both the average and the
        // per-subject grades.
        double? generalAverage = CalculateReportCardAverage(grades);
        IReadOnlyList<(string subjectName, double grade)> subjectGrades = GetReportCardSubjectGrades(grades);
        return BuildReportCardComment(generalAverage, subjectGrades);
    }

    private string BuildReportCardComment(
        double? generalAverage,
        IReadOnlyList<(string subjectName, double grade)> subjectGrades)
    {
        // With no general average there is no comment at all, even when subject grades exist.
        if (generalAverage is null)
            return string.Empty;

        // The average is rounded half away from zero before the tier checks, so 97.5 becomes 98
        // and reaches the top tier.
        int generalAverageRating = (int)Math.Round(generalAverage.Value, MidpointRounding.AwayFromZero);
        // Failing subjects are those below 75, ordered from lowest grade and then by name, so a
        // two-subject message names the weaker subject first.
        var belowPassingSubjects = subjectGrades
            .Where(subject => subject.grade < 75d)
            .OrderBy(subject => subject.grade)
            .ThenBy(subject => subject.subjectName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        // The count of failing subjects is checked before any excellence tier, so a single grade
        // below 75 rules out the praise messages.
        if (belowPassingSubjects.Count >= 3)
            return "More effort and support are needed in several learning areas.";

        if (belowPassingSubjects.Count == 2)
            return $"Needs improvement in {FormatSubjectList(belowPassingSubjects.Select(subject => subject.subjectName).ToList())}. Greater effort and regular study are encouraged.";

        if (belowPassingSubjects.Count == 1)
            return $"Needs improvement in {belowPassingSubjects[0].subjectName}. Continued effort is encouraged.";

        // The All checks need a non-empty list, because All over an empty list is true.
        if (subjectGrades.Count > 0 && subjectGrades.All(subject => subject.grade >= 90d))
        {
            return generalAverageRating switch
            {
                >= 98 => "Exceptional performance across all learning areas. Continue setting a high standard.",
                >= 95 => "Outstanding performance across all learning areas. Keep up the excellent work.",
                _ => "Excellent performance across all learning areas. Continue your consistent effort."
            };
        }

        // Reached only when some subject is below 90 and none is below 75; every subject at 85 or
        // above gives this fixed line.
        if (subjectGrades.Count > 0 && subjectGrades.All(subject => subject.grade >= 85d))
        {
            return "Maintains very good performance across all subjects.";
        }

        // Otherwise a lead based on the average is joined to any subject follow-up; with no
        // follow-up, only the general average comment is returned.
        string subjectFollowUp = BuildSubjectCommentFollowUp(subjectGrades);
        if (!string.IsNullOrWhiteSpace(subjectFollowUp))
            return $"{BuildGeneralAverageLeadComment(generalAverageRating)} {subjectFollowUp}";

        return BuildGeneralAverageComment(generalAverageRating);
    }
}
