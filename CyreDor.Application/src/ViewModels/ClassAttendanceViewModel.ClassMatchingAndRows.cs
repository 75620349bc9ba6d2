/*
 * Chooses a default teacher class from the current user's saved teacher program and rebuilds the
 * attendance grid for the active roster. FindTeacherProgramDefaultClassOption loads the program
 * rows and turns them into timed candidates, first for today's weekday and then for every weekday,
 * each set ordered around the current time. It then matches each candidate against
 * TeacherClassOptions through ConfiguredClassRecordEntries, indexed by ClassIndex, comparing keys
 * that keep only upper-cased letters and digits. RebuildRows replaces AttendanceRows with one row
 * per named student, carrying over month data and RFID cards from the previous rows or the
 * attendance store, then refreshes selection, indicators and counts before saving.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Windows;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Application.Services;
using CyreDor.Core.Models;

namespace CyreDor.Application.ViewModels;

public partial class ClassAttendanceViewModel : ObservableObject
{
    /// <summary>
    /// Returns null when there is no class record view model or no teacher class options, or when
    /// no candidate matches any option.
    /// </summary>
    private ClassAttendanceClassOption? FindTeacherProgramDefaultClassOption(DateTime now)
    {
        if (_classRecordViewModel == null || TeacherClassOptions.Count == 0)
            return null;

        // Each candidate is tried with a subject match first and then by grade and section alone,
        // before the next candidate is looked at. An earlier candidate that matches only by grade
        // and section therefore wins over a later candidate that would also match by subject.
        foreach (var candidate in GetTeacherProgramClassCandidates(now))
        {
            var option = TeacherClassOptions.FirstOrDefault(option =>
                IsTeacherProgramClassOptionMatch(option, candidate, requireSubjectMatch: true));
            if (option != null)
                return option;

            option = TeacherClassOptions.FirstOrDefault(option =>
                IsTeacherProgramClassOptionMatch(option, candidate, requireSubjectMatch: false));
            if (option != null)
                return option;
        }

        return null;
    }

    private bool IsTeacherProgramClassOptionMatch(
        ClassAttendanceClassOption option,
        TeacherProgramClassCandidate candidate,
        bool requireSubjectMatch)
    {
        // An option whose ClassIndex falls outside ConfiguredClassRecordEntries never matches, so
        // the indexer below cannot throw.
        if (_classRecordViewModel == null ||
            option.ClassIndex < 0 ||
            option.ClassIndex >= _classRecordViewModel.ConfiguredClassRecordEntries.Count)
        {
            return false;
        }

        var entry = _classRecordViewModel.ConfiguredClassRecordEntries[option.ClassIndex];
        if (!IsTeacherProgramGradeSectionMatch(entry, candidate.GradeSection))
            return false;

        // When requireSubjectMatch is false, a grade and section match is enough.
        return !requireSubjectMatch || IsTeacherProgramSubjectMatch(entry, candidate.Subject);
    }

    private static bool IsTeacherProgramGradeSectionMatch(ClassRecordEntry entry, string gradeSection)
    {
        // Example: GradeLevel "7" and SectionName "Rizal" build "Grade 7 - Rizal", which becomes
        // "GRADE7RIZAL" and then "7RIZAL". A program value of "Grade 7-Rizal" or "7 Rizal" reaches
        // the same key.
        var entryValue = NormalizeTeacherProgramGradeSectionKey(BuildTeacherProgramGradeSectionOption(entry));
        var candidateValue = NormalizeTeacherProgramGradeSectionKey(gradeSection);

        // An entry with no grade or section never matches, even against an empty candidate value.
        return !string.IsNullOrWhiteSpace(entryValue) &&
               string.Equals(entryValue, candidateValue, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsTeacherProgramSubjectMatch(ClassRecordEntry entry, string subject)
    {
        var candidateValue = NormalizeClassMatchKey(subject);
        if (string.IsNullOrWhiteSpace(candidateValue))
            return false;

        var entrySubject = NormalizeClassMatchKey(entry.SubjectName);
        if (string.Equals(candidateValue, entrySubject, StringComparison.OrdinalIgnoreCase))
            return true;

        // The subject may also be stored with its grade, so "Math 7" matches the entry key "MATH7"
        // built from SubjectName "Math" and GradeLevel "7".
        var entrySubjectWithGrade = NormalizeClassMatchKey(BuildTeacherProgramSubjectOption(entry));
        return string.Equals(candidateValue, entrySubjectWithGrade, StringComparison.OrdinalIgnoreCase);
    }

    private static string BuildTeacherProgramSubjectOption(ClassRecordEntry entry)
    {
        var subject = (entry.SubjectName ?? string.Empty).Trim();
        var gradeLevel = (entry.GradeLevel ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(subject))
            return string.Empty;

        return string.IsNullOrWhiteSpace(gradeLevel)
            ? subject
            : subject + " " + gradeLevel;
    }

    private static string BuildTeacherProgramGradeSectionOption(ClassRecordEntry entry)
    {
        var gradeLevel = (entry.GradeLevel ?? string.Empty).Trim();
        var sectionName = (entry.SectionName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(gradeLevel))
            return sectionName;

        // With no section, "7" becomes "Grade 7" and "Grade 8" is kept as it is. Without a grade
        // level, only the trimmed section name is returned.
        if (string.IsNullOrWhiteSpace(sectionName))
            return gradeLevel.StartsWith("Grade", StringComparison.OrdinalIgnoreCase)
                ? gradeLevel
                : "Grade " + gradeLevel;

        return gradeLevel.StartsWith("Grade", StringComparison.OrdinalIgnoreCase)
            ? gradeLevel + " - " + sectionName
            : "Grade " + gradeLevel + " - " + sectionName;
    }

    private static string NormalizeTeacherProgramGradeSectionKey(string? value)
    {
        var key = NormalizeClassMatchKey(value);
        // "GRADE" is stripped only when a digit follows it, so "GRADE10A" becomes "10A" while
        // "GRADESIX" is kept whole.
        return key.StartsWith("GRADE", StringComparison.Ordinal) &&
               key.Length > "GRADE".Length &&
               char.IsDigit(key["GRADE".Length])
            ? key["GRADE".Length..]
            : key;
    }

    private static IEnumerable<TeacherProgramClassCandidate> GetTeacherProgramClassCandidates(DateTime now)
    {
        // This is an iterator, so the store is loaded only when enumeration starts, and it is
        // loaded again on each new enumeration.
        var store = TeacherProgramStoreService.LoadForCurrentUser();
        if (store.EditRows.Count == 0)
            yield break;

        // A negative day index yields no day-specific candidates. The fallback pass below still
        // runs.
        var dayIndex = GetClassProgramDayIndex(now.DayOfWeek);
        var scheduledCandidates = dayIndex >= 0
            ? BuildTeacherProgramClassCandidates(store.EditRows, row => IsTeacherProgramClassDaySelected(row, dayIndex)).ToList()
            : [];

        foreach (var candidate in OrderTeacherProgramCandidatesByCurrentTime(scheduledCandidates, now.TimeOfDay))
            yield return candidate;

        // The second pass covers rows scheduled on any weekday, so today's candidates appear again
        // after them. The caller stops at the first match, so the repeats only widen the search.
        var mergedCandidates = BuildTeacherProgramClassCandidates(store.EditRows, HasAnyTeacherProgramClassDaySelected).ToList();
        foreach (var candidate in OrderTeacherProgramCandidatesByCurrentTime(mergedCandidates, now.TimeOfDay))
            yield return candidate;
    }

    private static IEnumerable<TeacherProgramClassCandidate> BuildTeacherProgramClassCandidates(
        IEnumerable<TeacherProgramEditRowStore> rows,
        Func<TeacherProgramEditRowStore, bool> isRowScheduled)
    {
        // The index comes from the unfiltered row list, so the tie-breaking order follows each
        // row's position in the stored program.
        return rows
            .Select((row, index) =>
                TryCreateTeacherProgramClassCandidate(row, index, isRowScheduled, out var candidate)
                    ? candidate
                    : null)
            .Where(candidate => candidate != null)
            .Cast<TeacherProgramClassCandidate>();
    }

    /// <summary>
    /// Orders candidates: ongoing lectures (latest start first), then ended lectures (most recently ended first),
    /// then upcoming lectures (earliest start first), then all candidates by start time. Ties fall back to row position.
    /// </summary>
    private static IEnumerable<TeacherProgramClassCandidate> OrderTeacherProgramCandidatesByCurrentTime(
        IReadOnlyCollection<TeacherProgramClassCandidate> candidates,
        TimeSpan timeOfDay)
    {
        // A candidate that starts exactly now falls in both this group and the upcoming group. A
        // candidate that ends exactly now counts as ended, because End is exclusive here.
        foreach (var candidate in candidates
                     .Where(candidate => candidate.Start <= timeOfDay && timeOfDay < candidate.End)
                     .OrderByDescending(candidate => candidate.Start)
                     .ThenBy(candidate => candidate.Index))
        {
            yield return candidate;
        }

        // Example at 10:00: rows 8:00–9:00 and 9:00–9:30 are both ended, and the 9:00–9:30 row
        // comes first because it ended later.
        foreach (var candidate in candidates
                     .Where(candidate => candidate.End <= timeOfDay)
                     .OrderByDescending(candidate => candidate.End)
                     .ThenByDescending(candidate => candidate.Start)
                     .ThenBy(candidate => candidate.Index))
        {
            yield return candidate;
        }

        foreach (var candidate in candidates
                     .Where(candidate => candidate.Start >= timeOfDay)
                     .OrderBy(candidate => candidate.Start)
                     .ThenBy(candidate => candidate.Index))
        {
            yield return candidate;
        }

        // This final pass yields every candidate again, so a candidate can appear more than once;
        // the caller only needs the first match.
        foreach (var candidate in candidates.OrderBy(candidate => candidate.Start).ThenBy(candidate => candidate.Index))
            yield return candidate;
    }

    private static bool TryCreateTeacherProgramClassCandidate(
        TeacherProgramEditRowStore row,
        int index,
        Func<TeacherProgramEditRowStore, bool> isRowScheduled,
        out TeacherProgramClassCandidate candidate)
    {
        // Callers read candidate only when the method returns true, so the null placeholder is
        // never used.
        candidate = null!;
        var subject = (row.Subject ?? string.Empty).Trim();
        var gradeSection = (row.GradeSection ?? string.Empty).Trim();
        // Rows are rejected when they are not scheduled for the requested day, have no grade or
        // section, have a non-class subject, or have a TimeFrom that cannot be read as a schedule
        // time.
        if (!isRowScheduled(row) ||
            string.IsNullOrWhiteSpace(gradeSection) ||
            !IsTeacherProgramClassSubject(subject) ||
            !ClassProgramTimeNormalizer.TryGetScheduleTime(row.TimeFrom, out var start))
        {
            return false;
        }

        TimeSpan end;
        // If TimeTo is missing, unreadable or not after the start, the end falls back to one
        // minute after the start. For example, 13:00 to 12:00 becomes 13:00–13:01, which keeps End
        // > Start for the ordering.
        end = ClassProgramTimeNormalizer.TryGetScheduleTime(row.TimeTo, out var parsedEnd, start) && parsedEnd > start
            ? parsedEnd
            : start.Add(TimeSpan.FromMinutes(1));

        candidate = new TeacherProgramClassCandidate(subject, gradeSection, start, end, index);
        return true;
    }

    private static bool IsTeacherProgramClassDaySelected(TeacherProgramEditRowStore row, int dayIndex)
    {
        // Only indexes 0 to 4, Monday to Friday, can be selected; any other index returns false.
        return dayIndex switch
        {
            0 => row.IsMonday,
            1 => row.IsTuesday,
            2 => row.IsWednesday,
            3 => row.IsThursday,
            4 => row.IsFriday,
            _ => false
        };
    }

    private static bool HasAnyTeacherProgramClassDaySelected(TeacherProgramEditRowStore row)
    {
        return row.IsMonday ||
               row.IsTuesday ||
               row.IsWednesday ||
               row.IsThursday ||
               row.IsFriday;
    }

    private static bool IsTeacherProgramClassSubject(string subject)
    {
        var normalizedSubject = (subject ?? string.Empty).Trim();
        // Breaks, blank, editable, after-class and merged-day entries are schedule markers rather
        // than classes, so they never become candidates.
        return !string.IsNullOrWhiteSpace(normalizedSubject) &&
               !TeacherProgramEditRow.IsBreakSubjectName(normalizedSubject) &&
               !TeacherProgramEditRow.IsBlankSubjectName(normalizedSubject) &&
               !TeacherProgramEditRow.IsEditableSubjectName(normalizedSubject) &&
               !TeacherProgramEditRow.IsAfterClassSubjectName(normalizedSubject) &&
               !TeacherProgramEditRow.IsMergedDaySubjectName(normalizedSubject);
    }

    private IReadOnlyList<Student> GetCurrentAttendanceRoster()
    {
        // In teacher-class mode, the roster is the selected class's students, and it is empty when
        // no class is selected. Otherwise it is a snapshot list of the main view model's students.
        if (IsTeacherClassSelectionVisible)
        {
            return _classRecordViewModel == null || SelectedTeacherClass == null
                ? Array.Empty<Student>()
                : _classRecordViewModel.GetClassRecordStudentsForPicker(SelectedTeacherClass.ClassIndex);
        }

        return _mainViewModel.Students.ToList();
    }

    private bool IsAdvisoryClassRecordEntry(ClassRecordEntry entry)
    {
        // Grade prefixes are stripped before keying, so "Gr. 7", "Grade 7" and "7" all compare as
        // "7". Without an advisory grade and section, no entry counts as advisory.
        var advisoryGradeLevel = NormalizeClassMatchKey(NormalizeGradeLevelForClassMatch(_mainViewModel.GradeLevel));
        var advisorySectionName = NormalizeClassMatchKey(_mainViewModel.SectionName);
        if (string.IsNullOrWhiteSpace(advisoryGradeLevel) || string.IsNullOrWhiteSpace(advisorySectionName))
            return false;

        var entryGradeLevel = NormalizeClassMatchKey(NormalizeGradeLevelForClassMatch(entry.GradeLevel));
        var entrySectionName = NormalizeClassMatchKey(entry.SectionName);
        return string.Equals(entryGradeLevel, advisoryGradeLevel, StringComparison.Ordinal) &&
               string.Equals(entrySectionName, advisorySectionName, StringComparison.Ordinal);
    }

    private static string BuildTeacherClassOptionDisplayName(ClassRecordEntry entry, int studentCount)
    {
        var classTitle = ClassRecordEntry.BuildSubjectGradeSectionTitle(entry.SubjectName, entry.GradeLevel, entry.SectionName);
        // N0 groups digits by the current culture, so 35 shows "35 learners" and 1200 shows "1,200
        // learners" in an English culture.
        var learnerLabel = studentCount == 1 ? "1 learner" : $"{studentCount:N0} learners";
        return $"{classTitle} - {learnerLabel}";
    }

    private static string BuildTeacherClassContextKey(ClassRecordEntry entry, int classIndex)
    {
        // The class index is part of the key, so two entries with the same subject, grade and
        // section at different indexes get distinct keys. Example: "teacher|2|Math|7|Rizal".
        return string.Join(
            "|",
            "teacher",
            classIndex.ToString(CultureInfo.InvariantCulture),
            entry.SubjectName ?? string.Empty,
            entry.GradeLevel ?? string.Empty,
            entry.SectionName ?? string.Empty);
    }

    private static string NormalizeGradeLevelForClassMatch(string? value)
    {
        var normalized = (value ?? string.Empty).Trim();
        // "Grade" is checked before "Gr." and "Gr." before "Gr", so "Grade 7" does not leave "ade
        // 7" and "Gr. 7" does not leave ". 7". At most one prefix is removed.
        foreach (var prefix in new[] { "Grade", "Gr.", "Gr" })
        {
            if (normalized.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                normalized = normalized[prefix.Length..].Trim();
                break;
            }
        }

        return normalized;
    }

    private static string NormalizeClassMatchKey(string? value)
    {
        // Example: " Grade 7 - Rizal " becomes "GRADE7RIZAL", and all punctuation and spaces are
        // dropped.
        return new string((value ?? string.Empty)
            .Trim()
            .ToUpperInvariant()
            .Where(char.IsLetterOrDigit)
            .ToArray());
    }

    private void RebuildRows(bool resetDays = true)
    {
        // With resetDays true, month snapshots are taken from the rows currently shown. With
        // false, those rows' data is discarded and only store rows are used. Queues let duplicate
        // IDs or names each take one snapshot, in order.
        var monthsByStudentId = resetDays
            ? AttendanceRows.Where(row => row.StudentId > 0).GroupBy(row => row.StudentId).ToDictionary(group => group.Key, group => new Queue<ClassAttendanceMonthSnapshot>(group.Select(row => row.GetMonthSnapshot())))
            : new Dictionary<int, Queue<ClassAttendanceMonthSnapshot>>();
        var monthsByStudentName = resetDays
            ? AttendanceRows.GroupBy(row => GetAttendanceStudentNameKey(row.StudentName, row.IsFemale), StringComparer.OrdinalIgnoreCase).ToDictionary(group => group.Key, group => new Queue<ClassAttendanceMonthSnapshot>(group.Select(row => row.GetMonthSnapshot())), StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, Queue<ClassAttendanceMonthSnapshot>>(StringComparer.OrdinalIgnoreCase);
        // A null store row list is treated as empty, so only carried-over rows or blank months
        // remain.
        var storeRows = _attendanceStore.Rows ?? [];
        var storeRowsByStudentId = storeRows.Where(row => row.StudentId > 0).GroupBy(row => row.StudentId).ToDictionary(group => group.Key, group => new Queue<ClassAttendanceStudentStore>(group));
        var storeRowsByStudentName = storeRows.GroupBy(row => GetAttendanceStudentNameKey(row.StudentName, row.IsFemale), StringComparer.OrdinalIgnoreCase).ToDictionary(group => group.Key, group => new Queue<ClassAttendanceStudentStore>(group), StringComparer.OrdinalIgnoreCase);

        // Handlers are removed before clearing so the discarded rows no longer raise events into
        // this view model.
        UnsubscribeFromAttendanceRows();
        AttendanceRows.Clear();
        var number = 1;

        // Students with blank names are skipped, and No increases only for added rows, so
        // numbering stays contiguous from 1.
        foreach (var student in GetCurrentAttendanceRoster().Where(s => !string.IsNullOrWhiteSpace(s.Name)))
        {
            ClassAttendanceMonthSnapshot? snapshot = null;
            ClassAttendanceStudentStore? storeRow = null;
            var studentNameKey = GetAttendanceStudentNameKey(student.Name, student.IsFemale);

            // The lookup order is: current row by ID, current row by name, store row by ID, store
            // row by name. storeRow is set only from the store, so the stored RFID fallback
            // applies only in the last two cases.
            if (student.Id > 0 && monthsByStudentId.TryGetValue(student.Id, out var monthById) && monthById.Count > 0)
            {
                snapshot = monthById.Dequeue();
            }
            else if (monthsByStudentName.TryGetValue(studentNameKey, out var monthByName) && monthByName.Count > 0)
            {
                snapshot = monthByName.Dequeue();
            }
            else if (student.Id > 0 && storeRowsByStudentId.TryGetValue(student.Id, out var storeById) && storeById.Count > 0)
            {
                storeRow = storeById.Dequeue();
                snapshot = CreateMonthSnapshot(storeRow);
            }
            else if (storeRowsByStudentName.TryGetValue(studentNameKey, out var storeByName) && storeByName.Count > 0)
            {
                storeRow = storeByName.Dequeue();
                snapshot = CreateMonthSnapshot(storeRow);
            }

            var rfidStudentKey = GetRfidStudentKey(student.Id, student.Name, student.IsFemale);
            var assignedRfidCardUid = GetAssignedRfidCardUidForStudent(
                rfidStudentKey,
                "NAME|" + studentNameKey,
                storeRow?.AssignedRfidCardUid);
            // Records which student owns the card so that later card lookups resolve to this row's
            // key.
            if (!string.IsNullOrWhiteSpace(assignedRfidCardUid))
                _rfidStudentKeysByCard[assignedRfidCardUid] = rfidStudentKey;

            var attendanceRow = new ClassAttendanceRow
            {
                No = number,
                StudentId = student.Id,
                StudentName = student.Name,
                IsFemale = student.IsFemale,
                AssignedRfidCardUid = assignedRfidCardUid,
                IsRfidCardAssigned = !string.IsNullOrWhiteSpace(assignedRfidCardUid)
            };

            // Months must be initialized before SetMonth selects the visible month.
            attendanceRow.InitializeMonths(Months, snapshot, GetMonthDayCount);
            attendanceRow.SetMonth(SelectedMonth);
            AttendanceRows.Add(attendanceRow);
            SubscribeToAttendanceRow(attendanceRow);
            number++;
        }

        // SaveAttendanceState runs last so that it persists the rebuilt rows after selection and
        // RFID state have been refreshed.
        NormalizeJuneEnrollmentSummaryAgainstCurrentRoster();
        RestoreTimeRecordsSelection();
        RefreshRfidAssignmentIndicators();
        RefreshRfidMonitorCounts();
        SaveAttendanceState();
    }

    public void PrepareTimeRecordsWindow()
    {
        // Defaults the time-records view to the attendance month and the first row when nothing is
        // chosen, then loads its records.
        if (string.IsNullOrWhiteSpace(SelectedTimeRecordsMonth))
            SelectedTimeRecordsMonth = SelectedMonth;

        if (SelectedTimeRecordsStudent == null && AttendanceRows.Count > 0)
            SelectedTimeRecordsStudent = AttendanceRows[0];

        RefreshTimeRecords();
    }

    public IReadOnlyList<ClassAttendanceTimeRecordRow> GetTimeRecordsForStudent(ClassAttendanceRow attendanceRow, string month)
    {
        return attendanceRow.GetTimeRecords(month);
    }

    private void RestoreTimeRecordsSelection()
    {
        var previousStudentId = SelectedTimeRecordsStudent?.StudentId ?? 0;
        var previousStudentName = SelectedTimeRecordsStudent?.StudentName;

        // The previous selection is found again by ID, then by name, then falls back to the first
        // row; it is null when there are no rows. The backing fields are written directly, and
        // change notifications plus a single refresh follow.
        _selectedTimeRecordsStudent = AttendanceRows.FirstOrDefault(row =>
                previousStudentId > 0 && row.StudentId == previousStudentId)
            ?? AttendanceRows.FirstOrDefault(row =>
                string.Equals(row.StudentName, previousStudentName, StringComparison.OrdinalIgnoreCase))
            ?? AttendanceRows.FirstOrDefault();

        // A month not found in Months is replaced by the selected attendance month.
        if (string.IsNullOrWhiteSpace(_selectedTimeRecordsMonth) || !Months.Contains(_selectedTimeRecordsMonth))
            _selectedTimeRecordsMonth = SelectedMonth;

        OnPropertyChanged(nameof(SelectedTimeRecordsStudent));
        OnPropertyChanged(nameof(SelectedTimeRecordsMonth));
        RefreshTimeRecords();
    }
}
