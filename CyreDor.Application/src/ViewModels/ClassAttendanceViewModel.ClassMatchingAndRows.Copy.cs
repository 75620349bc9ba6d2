/*
 * Picks a default teacher class from the saved teacher program and rebuilds the attendance rows
 * for the current roster. FindTeacherProgramDefaultClassOption walks the candidates produced by
 * GetTeacherProgramClassCandidates, which are today's scheduled rows first and then every row on
 * any weekday, each group ordered by how it relates to the current time. Each candidate is tested
 * against TeacherClassOptions through keys that keep only uppercase letters and digits, looking up
 * ConfiguredClassRecordEntries by option.ClassIndex. RebuildRows carries earlier month data into
 * fresh rows, looking first at the rows in memory and then at stored rows, and reassigns RFID
 * cards before refreshing the selection and saving.
 */
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using ClosedXML.Excel;
using CyreDor.Application.Services;

namespace CyreDor.Application.ViewModels;

public partial class ClassAttendanceViewModel : ObservableObject
{
    /// <summary>
    /// Within one candidate, a match on grade-section plus subject wins over a grade-section-only
    /// match. Only when neither is found does the search move to the next candidate, so the first
    /// candidate with any grade-section match decides the result. Returns null when there is no
    /// class record view model or no options.
    /// </summary>
    private ClassAttendanceClassOption? FindTeacherProgramDefaultClassOption(DateTime now)
    {
        if (_classRecordViewModel == null || TeacherClassOptions.Count == 0)
        {
            return null;
        }

        foreach (var candidate in GetTeacherProgramClassCandidates(now))
        {
            var scheduledMatch = TeacherClassOptions.FirstOrDefault(option => IsTeacherProgramClassOptionMatch(option, candidate, requireSubjectMatch: true));
            if (scheduledMatch != null)
            {
                return scheduledMatch;
            }

            var subjectOnlyMatch = TeacherClassOptions.FirstOrDefault(option => IsTeacherProgramClassOptionMatch(option, candidate, requireSubjectMatch: false));
            if (subjectOnlyMatch != null)
            {
                return subjectOnlyMatch;
            }
        }

        return null;
    }
    private bool IsTeacherProgramClassOptionMatch(ClassAttendanceClassOption option, TeacherProgramClassCandidate candidate, bool requireSubjectMatch)
    {
        // An option whose ClassIndex falls outside the configured entries is treated as a
        // non-match rather than indexing out of range.
        if (_classRecordViewModel == null ||
            option.ClassIndex < 0 ||
            option.ClassIndex >= _classRecordViewModel.ConfiguredClassRecordEntries.Count)
        {
            return false;
        }

        var entry = _classRecordViewModel.ConfiguredClassRecordEntries[option.ClassIndex];
        if (!IsTeacherProgramGradeSectionMatch(entry, candidate.GradeSection))
        {
            return false;
        }

        // When requireSubjectMatch is false, a grade-section match alone is enough.
        return !requireSubjectMatch || IsTeacherProgramSubjectMatch(entry, candidate.Subject);
    }
    private static bool IsTeacherProgramGradeSectionMatch(ClassRecordEntry entry, string gradeSection)
    {
        // Example: GradeLevel "7" and SectionName "A" build "Grade 7 - A", which normalizes to
        // "GRADE7A" and then "7A". A schedule value of "7-A" also gives "7A", so the two match.
        var entryValue = NormalizeTeacherProgramGradeSectionKey(BuildTeacherProgramGradeSectionOption(entry));
        var scheduleValue = NormalizeTeacherProgramGradeSectionKey(gradeSection);

        // An empty entry key never matches, even when the schedule value is also empty.
        return !string.IsNullOrWhiteSpace(entryValue) &&
               string.Equals(entryValue, scheduleValue, StringComparison.OrdinalIgnoreCase);
    }
    private static bool IsTeacherProgramSubjectMatch(ClassRecordEntry entry, string subject)
    {
        var scheduleValue = NormalizeClassMatchKey(subject);
        if (string.IsNullOrWhiteSpace(scheduleValue))
        {
            return false;
        }

        // The schedule subject may name the bare subject or the subject with its grade. For
        // example, SubjectName "Math" with GradeLevel "7" yields the keys "MATH" and "MATH7", so a
        // schedule entry of "Math 7" matches.
        var entryCandidates = new[]
        {
            NormalizeClassMatchKey(entry.SubjectName),
            NormalizeClassMatchKey(BuildTeacherProgramSubjectOption(entry))
        };

        return entryCandidates.Any(value => string.Equals(value, scheduleValue, StringComparison.OrdinalIgnoreCase));
    }
    private static string BuildTeacherProgramSubjectOption(ClassRecordEntry entry)
    {
        var subject = (entry.SubjectName ?? string.Empty).Trim();
        var gradeLevel = (entry.GradeLevel ?? string.Empty).Trim();
        // A blank subject returns empty, so a grade level on its own never becomes a subject key.
        if (string.IsNullOrWhiteSpace(subject))
        {
            return string.Empty;
        }

        return string.IsNullOrWhiteSpace(gradeLevel)
            ? subject
            : subject + " " + gradeLevel;
    }
    private static string BuildTeacherProgramGradeSectionOption(ClassRecordEntry entry)
    {
        var gradeLevel = (entry.GradeLevel ?? string.Empty).Trim();
        var sectionName = (entry.SectionName ?? string.Empty).Trim();
        // With no grade, only the section is used. Otherwise "Grade " is prefixed unless the grade
        // text already starts with "Grade", and the section is appended after " - " when present.
        if (string.IsNullOrWhiteSpace(gradeLevel))
        {
            return sectionName;
        }

        if (string.IsNullOrWhiteSpace(sectionName))
        {
            return gradeLevel.StartsWith("Grade", StringComparison.OrdinalIgnoreCase)
                ? gradeLevel
                : "Grade " + gradeLevel;
        }

        return gradeLevel.StartsWith("Grade", StringComparison.OrdinalIgnoreCase)
            ? gradeLevel + " - " + sectionName
            : "Grade " + gradeLevel + " - " + sectionName;
    }
    private static string NormalizeTeacherProgramGradeSectionKey(string? value)
    {
        var key = NormalizeClassMatchKey(value);
        // The "GRADE" prefix is stripped only when a digit follows, so "GRADE7A" becomes "7A"
        // while a key such as "GRADEA" is left intact.
        if (key.StartsWith("GRADE", StringComparison.Ordinal) &&
            key.Length > "GRADE".Length &&
            char.IsDigit(key["GRADE".Length]))
        {
            key = key["GRADE".Length..];
        }

        return key;
    }
    /// <summary>
    /// This is a lazy iterator, so the teacher program store is loaded each time enumeration
    /// starts. Today's rows come first, then all rows scheduled on any weekday. That second group
    /// includes today's rows again, so a candidate can repeat; repeats are only retried by the
    /// caller.
    /// </summary>
    private static IEnumerable<TeacherProgramClassCandidate> GetTeacherProgramClassCandidates(DateTime now)
    {
        var teacherProgramStore = TeacherProgramStoreService.LoadForCurrentUser();
        if (teacherProgramStore.EditRows.Count == 0)
        {
            yield break;
        }

        var dayIndex = GetClassProgramDayIndex(now.DayOfWeek);
        // A negative day index yields no current-day candidates. ToList materializes the
        // candidates because the ordering below enumerates them several times.
        var currentDayCandidates = dayIndex >= 0
            ? BuildTeacherProgramClassCandidates(teacherProgramStore.EditRows, row => IsTeacherProgramClassDaySelected(row, dayIndex)).ToList()
            : new List<TeacherProgramClassCandidate>();

        foreach (var candidate in OrderTeacherProgramCandidatesByCurrentTime(currentDayCandidates, now.TimeOfDay))
        {
            yield return candidate;
        }

        var scheduledClassCandidates = BuildTeacherProgramClassCandidates(teacherProgramStore.EditRows, HasAnyTeacherProgramClassDaySelected).ToList();
        foreach (var candidate in OrderTeacherProgramCandidatesByCurrentTime(scheduledClassCandidates, now.TimeOfDay))
        {
            yield return candidate;
        }
    }
    private static IEnumerable<TeacherProgramClassCandidate> BuildTeacherProgramClassCandidates(
        IEnumerable<TeacherProgramEditRowStore> rows,
        Func<TeacherProgramEditRowStore, bool> isRowScheduled)
    {
        // The index is the row's position in EditRows before filtering, and it serves as a stable
        // tie-breaker when ordering.
        return rows
            .Select((row, index) => TryCreateTeacherProgramClassCandidate(row, index, isRowScheduled, out var candidate)
                ? candidate
                : null)
            .Where(candidate => candidate != null)
            .Cast<TeacherProgramClassCandidate>();
    }
    /// <summary>
    /// Yields four tiers in turn. The first is classes running now, latest start first. The second
    /// is classes already ended, most recent end first. The third is upcoming classes, soonest
    /// start first. The last is every candidate by start. A candidate can appear in more than one
    /// tier. Example at 10:00 with classes 8:00–9:00, 9:30–10:30 and 11:00–12:00: the order is
    /// 9:30, 8:00, 11:00, then all three again by start.
    /// </summary>
    private static IEnumerable<TeacherProgramClassCandidate> OrderTeacherProgramCandidatesByCurrentTime(
        IReadOnlyCollection<TeacherProgramClassCandidate> candidates,
        TimeSpan timeOfDay)
    {
        foreach (var candidate in candidates
            .Where(candidate => candidate.Start <= timeOfDay && timeOfDay < candidate.End)
            .OrderByDescending(candidate => candidate.Start)
            .ThenBy(candidate => candidate.Index))
        {
            yield return candidate;
        }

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

        foreach (var candidate in candidates
            .OrderBy(candidate => candidate.Start)
            .ThenBy(candidate => candidate.Index))
        {
            yield return candidate;
        }
    }
    /// <summary>
    /// A row is rejected when it is not scheduled, has a blank grade-section, has a subject that is
    /// not a class, or has a start time that cannot be parsed.
    /// </summary>
    private static bool TryCreateTeacherProgramClassCandidate(
        TeacherProgramEditRowStore row,
        int index,
        Func<TeacherProgramEditRowStore, bool> isRowScheduled,
        out TeacherProgramClassCandidate candidate)
    {
        // The out value is only meaningful when true is returned; callers discard it otherwise.
        candidate = null!;
        var subject = (row.Subject ?? string.Empty).Trim();
        var gradeSection = (row.GradeSection ?? string.Empty).Trim();
        if (!isRowScheduled(row) ||
            string.IsNullOrWhiteSpace(gradeSection) ||
            !IsTeacherProgramClassSubject(subject) ||
            !ClassProgramTimeNormalizer.TryGetScheduleTime(row.TimeFrom, out var start))
        {
            return false;
        }

        // A missing or non-increasing end time falls back to start plus one minute. This keeps the
        // running window non-empty: a class at 8:00 with no end becomes 8:00–8:01.
        var end = ClassProgramTimeNormalizer.TryGetScheduleTime(row.TimeTo, out var parsedEnd, start) && parsedEnd > start
            ? parsedEnd
            : start.Add(TimeSpan.FromMinutes(1));

        candidate = new TeacherProgramClassCandidate(subject, gradeSection, start, end, index);
        return true;
    }
    private static bool IsTeacherProgramClassDaySelected(TeacherProgramEditRowStore row, int dayIndex)
    {
        // Indices 0 to 4 map to Monday through Friday; any other index counts as not selected.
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
        return row.IsMonday || row.IsTuesday || row.IsWednesday || row.IsThursday || row.IsFriday;
    }
    /// <summary>
    /// Excludes rows whose subject the TeacherProgramEditRow classifiers flag as a break, blank,
    /// editable, after-class or merged-day entry, so only real classes become candidates.
    /// </summary>
    private static bool IsTeacherProgramClassSubject(string subject)
    {
        var trimmed = (subject ?? string.Empty).Trim();
        return !string.IsNullOrWhiteSpace(trimmed) &&
               !TeacherProgramEditRow.IsBreakSubjectName(trimmed) &&
               !TeacherProgramEditRow.IsBlankSubjectName(trimmed) &&
               !TeacherProgramEditRow.IsEditableSubjectName(trimmed) &&
               !TeacherProgramEditRow.IsAfterClassSubjectName(trimmed) &&
               !TeacherProgramEditRow.IsMergedDaySubjectName(trimmed);
    }
    private IReadOnlyList<Core.Models.Student> GetCurrentAttendanceRoster()
    {
        // In teacher mode, having no selected class or no class record view model gives an empty
        // roster, and RebuildRows then produces no rows.
        if (IsTeacherClassSelectionVisible)
        {
            return _classRecordViewModel == null || SelectedTeacherClass == null
                ? Array.Empty<Core.Models.Student>()
                : _classRecordViewModel.GetClassRecordStudentsForPicker(SelectedTeacherClass.ClassIndex);
        }

        return _mainViewModel.Students.ToList();
    }
    private bool IsAdvisoryClassRecordEntry(ClassRecordEntry entry)
    {
        // Grades are compared after their prefix is stripped, so "Grade 7" and "Gr. 7" both reduce
        // to "7". Ordinal comparison is enough because the keys are already uppercased. When the
        // advisory grade or section is blank, no entry counts as advisory.
        var advisoryGrade = NormalizeClassMatchKey(NormalizeGradeLevelForClassMatch(_mainViewModel.GradeLevel));
        var advisorySection = NormalizeClassMatchKey(_mainViewModel.SectionName);
        if (string.IsNullOrWhiteSpace(advisoryGrade) || string.IsNullOrWhiteSpace(advisorySection))
        {
            return false;
        }

        var entryGrade = NormalizeClassMatchKey(NormalizeGradeLevelForClassMatch(entry.GradeLevel));
        var entrySection = NormalizeClassMatchKey(entry.SectionName);
        return string.Equals(entryGrade, advisoryGrade, StringComparison.Ordinal) &&
               string.Equals(entrySection, advisorySection, StringComparison.Ordinal);
    }
    private static string BuildTeacherClassOptionDisplayName(ClassRecordEntry entry, int studentCount)
    {
        var primaryTitle = ClassRecordEntry.BuildSubjectGradeSectionTitle(entry.SubjectName, entry.GradeLevel, entry.SectionName);
        // N0 formats the count with the current culture's group separator, for example "1,250
        // learners".
        var learnerText = studentCount == 1 ? "1 learner" : $"{studentCount:N0} learners";
        return primaryTitle + " - " + learnerText;
    }
    private static string BuildTeacherClassContextKey(ClassRecordEntry entry, int classIndex)
    {
        // The class index is part of the key, so two entries with identical subject, grade and
        // section still get distinct keys.
        var parts = new[]
        {
            "teacher",
            classIndex.ToString(CultureInfo.InvariantCulture),
            entry.SubjectName ?? string.Empty,
            entry.GradeLevel ?? string.Empty,
            entry.SectionName ?? string.Empty
        };

        return string.Join("|", parts);
    }
    private static string NormalizeGradeLevelForClassMatch(string? value)
    {
        var normalized = (value ?? string.Empty).Trim();
        // Only the first matching prefix is removed. "Grade" is checked before "Gr." and "Gr", so
        // the longer form is stripped whole.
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
        // Example: " Grade 7 - A " becomes "GRADE7A". Case, spaces and punctuation are all
        // dropped.
        var normalized = (value ?? string.Empty).Trim().ToUpperInvariant();
        return new string(normalized.Where(char.IsLetterOrDigit).ToArray());
    }
    private void RebuildRows(bool rebuildFromExistingRows = true)
    {
        // Snapshots of the current rows must be taken here, before AttendanceRows is cleared
        // below. Passing false ignores those in-memory rows, so only stored data is carried over.
        var existingByStudentId = rebuildFromExistingRows
            ? AttendanceRows
                .Where(row => row.StudentId > 0)
                .GroupBy(row => row.StudentId)
                .ToDictionary(group => group.Key, group => new Queue<ClassAttendanceMonthSnapshot>(group.Select(row => row.GetMonthSnapshot())))
            : new Dictionary<int, Queue<ClassAttendanceMonthSnapshot>>();
        // Queues let duplicates pair up in order. Two students sharing a name key each take the
        // next snapshot instead of both reusing the first.
        var existingByStudentName = rebuildFromExistingRows
            ? AttendanceRows
                .GroupBy(row => GetAttendanceStudentNameKey(row.StudentName, row.IsFemale), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => new Queue<ClassAttendanceMonthSnapshot>(group.Select(row => row.GetMonthSnapshot())), StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, Queue<ClassAttendanceMonthSnapshot>>(StringComparer.OrdinalIgnoreCase);
        var storedRows = _attendanceStore.Rows ?? new List<ClassAttendanceStudentStore>();
        var storedByStudentId = storedRows
            .Where(row => row.StudentId > 0)
            .GroupBy(row => row.StudentId)
            .ToDictionary(group => group.Key, group => new Queue<ClassAttendanceStudentStore>(group));
        var storedByStudentName = storedRows
            .GroupBy(row => GetAttendanceStudentNameKey(row.StudentName, row.IsFemale), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => new Queue<ClassAttendanceStudentStore>(group), StringComparer.OrdinalIgnoreCase);

        // Handlers are detached from the old rows before they are dropped, and each new row is
        // subscribed as it is added.
        UnsubscribeFromAttendanceRows();
        AttendanceRows.Clear();
        // Numbering counts only the students kept after blank names are skipped, so No stays
        // consecutive from 1.
        var no = 1;
        foreach (var student in GetCurrentAttendanceRoster().Where(s => !string.IsNullOrWhiteSpace(s.Name)))
        {
            ClassAttendanceMonthSnapshot? previous = null;
            ClassAttendanceStudentStore? storedMatch = null;
            var studentNameKey = GetAttendanceStudentNameKey(student.Name, student.IsFemale);

            // Lookup order is in-memory row by id, then in-memory row by name, then stored row by
            // id, then stored row by name. Id lookups are skipped for ids of zero or less. Only
            // stored matches supply a stored card UID below.
            if (student.Id > 0 && existingByStudentId.TryGetValue(student.Id, out var queuedById) && queuedById.Count > 0)
            {
                previous = queuedById.Dequeue();
            }
            else if (existingByStudentName.TryGetValue(studentNameKey, out var queuedByName) && queuedByName.Count > 0)
            {
                previous = queuedByName.Dequeue();
            }
            else if (student.Id > 0 && storedByStudentId.TryGetValue(student.Id, out var storedById) && storedById.Count > 0)
            {
                storedMatch = storedById.Dequeue();
                previous = CreateMonthSnapshot(storedMatch);
            }
            else if (storedByStudentName.TryGetValue(studentNameKey, out var storedByName) && storedByName.Count > 0)
            {
                storedMatch = storedByName.Dequeue();
                previous = CreateMonthSnapshot(storedMatch);
            }

            var studentRfidKey = GetRfidStudentKey(student.Id, student.Name, student.IsFemale);
            // The name-based key is passed alongside the id-based key, so a card recorded under
            // either form can still be found.
            var assignedRfidCardUid = GetAssignedRfidCardUidForStudent(studentRfidKey, "NAME|" + studentNameKey, storedMatch?.AssignedRfidCardUid);
            if (!string.IsNullOrWhiteSpace(assignedRfidCardUid))
            {
                // The card now points to this student's key. This overwrites any earlier mapping
                // for that card but leaves other cards untouched.
                _rfidStudentKeysByCard[assignedRfidCardUid] = studentRfidKey;
            }

            var row = new ClassAttendanceRow
            {
                No = no++,
                StudentId = student.Id,
                StudentName = student.Name,
                IsFemale = student.IsFemale,
                AssignedRfidCardUid = assignedRfidCardUid,
                IsRfidCardAssigned = !string.IsNullOrWhiteSpace(assignedRfidCardUid)
            };
            // previous may be null when nothing matched. The row then starts fresh and is switched
            // to the currently selected month.
            row.InitializeMonths(Months, previous, GetMonthDayCount);
            row.SetMonth(SelectedMonth);
            AttendanceRows.Add(row);
            SubscribeToAttendanceRow(row);
        }

        // These steps run after every row exists, and saving comes last so the persisted state
        // reflects the rebuilt rows and refreshed indicators.
        NormalizeJuneEnrollmentSummaryAgainstCurrentRoster();
        RestoreTimeRecordsSelection();
        RefreshRfidAssignmentIndicators();
        RefreshRfidMonitorCounts();
        SaveAttendanceState();
    }
    public void PrepareTimeRecordsWindow()
    {
        // Defaults the month to the attendance month and the student to the first row when nothing
        // is selected yet, then reloads the records.
        if (string.IsNullOrWhiteSpace(SelectedTimeRecordsMonth))
        {
            SelectedTimeRecordsMonth = SelectedMonth;
        }

        if (SelectedTimeRecordsStudent == null && AttendanceRows.Count > 0)
        {
            SelectedTimeRecordsStudent = AttendanceRows[0];
        }

        RefreshTimeRecords();
    }
    public IReadOnlyList<ClassAttendanceTimeRecordRow> GetTimeRecordsForStudent(ClassAttendanceRow attendanceRow, string? month)
    {
        return attendanceRow.GetTimeRecords(month);
    }
    private void RestoreTimeRecordsSelection()
    {
        // The previous selection is read before it is replaced, so it can be matched against the
        // new row objects.
        var previousStudentId = SelectedTimeRecordsStudent?.StudentId ?? 0;
        var previousStudentName = SelectedTimeRecordsStudent?.StudentName;
        // The id check requires a positive id so rows without ids don't match each other.
        // Otherwise the selection falls back to a name match, then the first row, or null when
        // there are no rows.
        _selectedTimeRecordsStudent = AttendanceRows.FirstOrDefault(row => previousStudentId > 0 && row.StudentId == previousStudentId)
            ?? AttendanceRows.FirstOrDefault(row => string.Equals(row.StudentName, previousStudentName, StringComparison.OrdinalIgnoreCase))
            ?? AttendanceRows.FirstOrDefault();

        // A month that no longer appears in Months is reset to the selected attendance month.
        if (string.IsNullOrWhiteSpace(_selectedTimeRecordsMonth) || !Months.Contains(_selectedTimeRecordsMonth))
        {
            _selectedTimeRecordsMonth = SelectedMonth;
        }

        // The backing fields were set directly, so change notifications are raised here by hand
        // before a single refresh.
        OnPropertyChanged(nameof(SelectedTimeRecordsStudent));
        OnPropertyChanged(nameof(SelectedTimeRecordsMonth));
        RefreshTimeRecords();
    }
}
