/*
 * Keeps per-class student rosters for subject-teacher class records inside the main view model. It
 * derives a normalized record key and a shareable link code for the selected class, and it copies
 * the advisory class list into empty class tabs whose grade and section match. It also snapshots
 * and restores rosters together with per-quarter header, graded and group rows, and writes
 * external automatic checker scores into the right class and quarter column. Live rosters sit in a
 * per-index collection map, and runtime snapshots hold captured rows for classes that are not
 * loaded. Several methods capture the selected class first, swap other classes in while they work,
 * then restore the selected class and refresh the bound roster.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CyreDor.Application.Collections;
using CyreDor.Application.Services;
using CyreDor.Core.Models;
using System.Collections.Generic;
using System.Linq;

namespace CyreDor.Application.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// The prefix test ignores case, so any casing of "Grade" or "Gr." matches, and only the first
    /// matching prefix is removed. For example, "  grade  7 A " becomes "7 A" after the prefix is
    /// stripped and the inner spaces are collapsed.
    /// </summary>
    private static string NormalizeSubjectTeacherRecordGradeLevel(string gradeLevel)
    {
        var trimmed = (gradeLevel ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            return string.Empty;
        }

        foreach (var prefix in new[] { "Grade", "GRADE", "grade", "Gr.", "GR.", "gr." })
        {
            if (trimmed.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase))
            {
                trimmed = trimmed.Substring(prefix.Length).Trim();
                break;
            }
        }

        // Splitting only on the space character collapses runs of spaces into one space but leaves
        // tabs in place.
        return string.Join(" ", trimmed.Split(' ', System.StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Builds "First M. Last". Trailing dots are removed from the middle initial and one dot is
    /// added back, so "R." and "R" both give "R.". A null first or last name joins as empty, and
    /// the outer Trim removes the leading or trailing space this leaves.
    /// </summary>
    private static string BuildSubjectTeacherRecordTeacherName(string firstName, string middleInitial, string lastName)
    {
        var middlePart = string.IsNullOrWhiteSpace(middleInitial) ? string.Empty : " " + middleInitial.Trim().TrimEnd('.') + ".";
        return (firstName?.Trim() + middlePart + " " + lastName?.Trim()).Trim();
    }

    private static string FirstNonWhiteSpace(params string[] values)
    {
        // Returns the first argument that is not blank, trimmed, or an empty string when every
        // argument is blank.
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Only reads the code store for the selected class and never generates a code. A missing or
    /// incomplete class clears the shown code and asks for setup first.
    /// </summary>
    private void RefreshSubjectTeacherRecordLinkCode()
    {
        var selectedClass = SelectedClassRecordEntry;
        if (selectedClass is null || !IsClassRecordEntryComplete(selectedClass))
        {
            SubjectTeacherRecordLinkCode = string.Empty;
            SubjectTeacherRecordLinkStatus = "Set up a subject teacher class record before generating a link code.";
            return;
        }

        var recordKey = BuildSubjectTeacherRecordKey(selectedClass);
        var row = _subjectTeacherRecordCodeStore.Records.FirstOrDefault(record =>
            string.Equals(record.RecordKey, recordKey, System.StringComparison.OrdinalIgnoreCase));
        // Stored codes are shown upper-cased, so a code saved in lower case still displays in the
        // canonical form.
        SubjectTeacherRecordLinkCode = row?.LinkCode?.Trim().ToUpperInvariant() ?? string.Empty;
        SubjectTeacherRecordLinkStatus = HasSubjectTeacherRecordLinkCode
            ? "Share this Link Code with the class adviser: " + SubjectTeacherRecordLinkCode
            : "Generate a link code to share this subject teacher record with a class adviser.";
    }

    /// <summary>
    /// Finds the store row for the class key or adds a new one, then refreshes its subject, grade
    /// and section from the class entry. This method only changes the in-memory rows. CreatedAt is
    /// set only on new rows, while UpdatedAt changes on every call.
    /// </summary>
    private SubjectTeacherRecordCodeStoreRow EnsureSubjectTeacherRecordCode(ClassRecordEntry selectedClass)
    {
        var recordKey = BuildSubjectTeacherRecordKey(selectedClass);
        var row = _subjectTeacherRecordCodeStore.Records.FirstOrDefault(record =>
            string.Equals(record.RecordKey, recordKey, System.StringComparison.OrdinalIgnoreCase));

        if (row is null)
        {
            row = new SubjectTeacherRecordCodeStoreRow
            {
                RecordKey = recordKey,
                LinkCode = GenerateUniqueSubjectTeacherRecordLinkCode(selectedClass),
                CreatedAt = System.DateTime.Now
            };
            _subjectTeacherRecordCodeStore.Records.Add(row);
        }

        row.SubjectName = selectedClass.SubjectName.Trim();
        row.GradeLevel = selectedClass.GradeLevel.Trim();
        row.SectionName = selectedClass.SectionName.Trim();
        // An existing teacher name is kept, and only a blank one is filled from the current
        // profile or user.
        row.TeacherName = string.IsNullOrWhiteSpace(row.TeacherName)
            ? GetCurrentClassRecordTeacherName()
            : row.TeacherName.Trim();
        // An existing code is kept but upper-cased, so a code that was already shared stays
        // stable. Only a blank code is regenerated.
        row.LinkCode = string.IsNullOrWhiteSpace(row.LinkCode)
            ? GenerateUniqueSubjectTeacherRecordLinkCode(selectedClass)
            : row.LinkCode.Trim().ToUpperInvariant();
        row.UpdatedAt = System.DateTime.Now;
        return row;
    }

    /// <summary>
    /// Builds the prefix, adds "-" and six upper-case hex characters from a new GUID, and checks
    /// the result against every stored code without regard to case. After 50 clashes it falls back
    /// to a time-of-day suffix in HHmmss form.
    /// </summary>
    private string GenerateUniqueSubjectTeacherRecordLinkCode(ClassRecordEntry selectedClass)
    {
        var prefix = BuildSubjectTeacherRecordLinkCodePrefix(selectedClass);
        for (var attempt = 0; attempt < 50; attempt++)
        {
            var suffix = System.Guid.NewGuid().ToString("N").Substring(0, 6).ToUpperInvariant();
            var code = prefix + "-" + suffix;
            var duplicate = _subjectTeacherRecordCodeStore.Records.Any(record =>
                string.Equals(record.LinkCode, code, System.StringComparison.OrdinalIgnoreCase));
            if (!duplicate)
            {
                return code;
            }
        }

        return prefix + "-" + System.DateTime.Now.ToString("HHmmss");
    }

    private static string BuildSubjectTeacherRecordLinkCodePrefix(ClassRecordEntry selectedClass)
    {
        // "TR" comes first, then up to 12 letters or digits of the subject, 4 of the grade and 12
        // of the section. Blank tokens are dropped so no empty segments appear between hyphens.
        // The grade is tokenized raw, so subject "Math 7", grade "Grade 7" and section "St. Rizal"
        // give "TR-MATH7-GRAD-STRIZAL".
        var parts = new[]
        {
            "TR",
            ToSubjectTeacherRecordCodeToken(selectedClass.SubjectName, 12),
            ToSubjectTeacherRecordCodeToken(selectedClass.GradeLevel, 4),
            ToSubjectTeacherRecordCodeToken(selectedClass.SectionName, 12)
        }.Where(part => !string.IsNullOrWhiteSpace(part));

        return string.Join("-", parts);
    }

    private static string BuildSubjectTeacherRecordKey(ClassRecordEntry selectedClass)
    {
        // The key is "SUBJECT|GRADE|SECTION", upper-cased with space runs collapsed, and
        // punctuation is kept, unlike in code tokens. Lookups also compare keys without regard to
        // case. For example, "math  7", "Grade 7" and "Rizal" give "MATH 7|GRADE 7|RIZAL".
        return string.Join(
            "|",
            NormalizeSubjectTeacherRecordKeyPart(selectedClass.SubjectName),
            NormalizeSubjectTeacherRecordKeyPart(selectedClass.GradeLevel),
            NormalizeSubjectTeacherRecordKeyPart(selectedClass.SectionName));
    }

    /// <summary>
    /// The name is resolved in this order: the export profile's teacher name, then the logged-in
    /// user's full name, then the literal "Subject Teacher".
    /// </summary>
    private string GetCurrentClassRecordTeacherName()
    {
        try
        {
            var profile = ClassRecordExportProfileContextProvider?.Invoke();
            if (!string.IsNullOrWhiteSpace(profile?.TeacherName))
            {
                return profile.TeacherName.Trim();
            }
        }
        catch
        {
        }

        var currentUser = LoginSecurityService.CurrentUser;
        if (!string.IsNullOrWhiteSpace(currentUser?.FullName))
        {
            return currentUser.FullName.Trim();
        }

        return "Subject Teacher";
    }

    private static string ToSubjectTeacherRecordCodeToken(string? value, int maxLength)
    {
        // Keeps only letters and digits, upper-cased, so spaces and punctuation never reach the
        // link code.
        var token = new string((value ?? string.Empty)
            .Trim()
            .ToUpperInvariant()
            .Where(char.IsLetterOrDigit)
            .ToArray());
        // After filtering, the token holds no whitespace, so this branch is taken only when the
        // token is empty.
        if (string.IsNullOrWhiteSpace(token))
        {
            return string.Empty;
        }

        return token.Length <= maxLength ? token : token[..maxLength];
    }

    private static string NormalizeSubjectTeacherRecordKeyPart(string? value)
    {
        return string.Join(" ", (value ?? string.Empty).Trim().ToUpperInvariant().Split(' ', System.StringSplitOptions.RemoveEmptyEntries));
    }

    private void RefreshCurrentClassRecordStudents()
    {
        // With no configured entries, the roster is left untouched during a profile sync and
        // otherwise replaced with a fresh empty collection.
        if (!HasConfiguredClassRecordEntries)
        {
            if (_isSyncingClassRecordSetupFromProfile)
            {
                return;
            }
            CurrentClassRecordStudents = new BulkObservableCollection<Student>();
            return;
        }

        CurrentClassRecordStudents = GetOrCreateClassRecordStudentsCollection(SelectedClassRecordIndex);
    }

    private bool SeedAdvisoryClassListIntoEmptyClassRecordTabs()
    {
        // Seeds from this view model's own advisory grade, section and student list.
        return SeedMatchingAdvisoryClassRecordTabs(GradeLevel, SectionName, Students);
    }

    /// <summary>
    /// Seeds only class tabs whose grade and section match the advisory class and whose roster has
    /// no named student, so existing names are never overwritten. Returns false when nothing is
    /// configured, the advisory grade or section is blank, no tab qualifies, or the source has no
    /// named students.
    /// </summary>
    public bool SeedMatchingAdvisoryClassRecordTabs(
        string? advisoryGradeLevel,
        string? advisorySectionName,
        IEnumerable<Student> advisoryStudents)
    {
        if (!HasConfiguredClassRecordEntries)
        {
            return false;
        }

        // Both sides go through the same grade normalization and the same letters-and-digits key,
        // so the later comparisons can be ordinal.
        var advisoryGradeKey = NormalizeClassMatchKey(NormalizeGradeLevelText(advisoryGradeLevel));
        var advisorySectionKey = NormalizeClassMatchKey(advisorySectionName);
        if (string.IsNullOrWhiteSpace(advisoryGradeKey) || string.IsNullOrWhiteSpace(advisorySectionKey))
        {
            return false;
        }

        var targetClassIndexes = Enumerable.Range(0, ConfiguredClassRecordEntries.Count)
            .Where(classIndex =>
            {
                var classRecordEntry = ConfiguredClassRecordEntries[classIndex];
                return IsMatchingAdvisoryClass(classRecordEntry, advisoryGradeKey, advisorySectionKey)
                    && !GetOrCreateClassRecordStudentsCollection(classIndex).Any(HasStudentName);
            })
            .ToList();

        if (targetClassIndexes.Count == 0)
        {
            return false;
        }

        // Sources are cloned to identity fields once here. Each target then clones them again, so
        // every tab gets its own Student instances and edits in one tab cannot reach another.
        var sourceStudents = (advisoryStudents ?? Enumerable.Empty<Student>())
            .Where(HasStudentName)
            .Select(CloneClassRecordStudentIdentity)
            .ToList();
        if (sourceStudents.Count == 0)
        {
            return false;
        }

        foreach (var classIndex in targetClassIndexes)
        {
            var targetRows = GetOrCreateClassRecordStudentsCollection(classIndex);
            var seededRows = sourceStudents
                .Select(CloneClassRecordStudentIdentity)
                .ToList();
            foreach (var student in seededRows)
            {
                // Quarter storage is sized before insertion, so later per-quarter score writes
                // have slots to index.
                EnsureClassRecordQuarterCapacity(student);
            }
            // Rows are sorted and inserted in one bulk replace rather than added one by one.
            targetRows.ReplaceRange(SortStudentsAlphabetically(seededRows));
        }

        // The selected tab may be one of the seeded ones, so the bound roster is refreshed before
        // change notifications and the roster event are raised.
        RefreshCurrentClassRecordStudents();
        OnPropertyChanged(nameof(HasAnyClassRecordStudentNames));
        ClassRecordStudentRosterChanged?.Invoke(this, System.EventArgs.Empty);
        return true;
    }

    private static bool IsMatchingAdvisoryClass(
        ClassRecordEntry classRecordEntry,
        string advisoryGradeKey,
        string advisorySectionKey)
    {
        var classGradeKey = NormalizeClassMatchKey(NormalizeGradeLevelText(classRecordEntry.GradeLevel));
        var classSectionKey = NormalizeClassMatchKey(classRecordEntry.SectionName);
        return string.Equals(classGradeKey, advisoryGradeKey, System.StringComparison.Ordinal)
            && string.Equals(classSectionKey, advisorySectionKey, System.StringComparison.Ordinal);
    }

    private static string NormalizeClassMatchKey(string? value)
    {
        return new string((value ?? string.Empty)
            .Trim()
            .ToUpperInvariant()
            .Where(char.IsLetterOrDigit)
            .ToArray());
    }

    private static bool HasStudentName(Student student)
    {
        // A row counts as named when any of Name, LastName or FirstName is not blank. Rows with
        // none of these are treated as placeholders and dropped by the snapshot, restore and
        // picker methods.
        return !string.IsNullOrWhiteSpace(student.Name)
            || !string.IsNullOrWhiteSpace(student.LastName)
            || !string.IsNullOrWhiteSpace(student.FirstName);
    }

    public IReadOnlyList<Student> CreateAdvisoryStudentSnapshot()
    {
        // Returns full clones, so callers can keep or change the snapshot without touching
        // Students.
        return Students
            .Where(HasStudentName)
            .Select(CloneClassRecordStudent)
            .ToList();
    }

    public IReadOnlyList<Student> GetClassRecordStudentsForPicker(int classIndex)
    {
        // A negative index is clamped to 0. Lookup tries the live collection, then the runtime
        // snapshot, then the current roster if the index is the selected one, and otherwise
        // returns an empty list. Every path returns clones.
        var safeIndex = System.Math.Max(0, classIndex);
        if (_classRecordStudentsByIndex.TryGetValue(safeIndex, out var live))
        {
            return live
                .Where(HasStudentName)
                .Select(CloneClassRecordStudent)
                .ToList();
        }

        if (_classRecordRuntimeSnapshots.TryGetValue(safeIndex, out var snapshot))
        {
            return snapshot.Students
                .Where(HasStudentName)
                .Select(CloneClassRecordStudent)
                .ToList();
        }

        if (safeIndex == SelectedClassRecordIndex)
        {
            return CurrentClassRecordStudents
                .Where(HasStudentName)
                .Select(CloneClassRecordStudent)
                .ToList();
        }

        return System.Array.Empty<Student>();
    }

    public void RestoreAdvisoryStudentSnapshot(IEnumerable<Student> students)
    {
        var restored = (students ?? Enumerable.Empty<Student>())
            .Where(HasStudentName)
            .Select(CloneClassRecordStudent)
            .ToList();

        // Students is replaced first because the later refresh and seeding steps read the restored
        // list.
        Students.ReplaceRange(SortStudentsAlphabetically(restored));
        RestoreClassRankingGradeState();
        HasUploadedNames = restored.Count > 0;
        ApplyNamesUploadStateToQuarterViews();
        RefreshAdvisoryStudentRows();
        RefreshAllQuarterViews();

        // Runs after the rebuild, so empty matching class tabs receive the restored advisory
        // names. StudentListVersion is bumped last as the change signal.
        SeedAdvisoryClassListIntoEmptyClassRecordTabs();
        StudentListVersion++;
    }

    public IReadOnlyList<ClassRecordStudentRosterSnapshot> CreateClassRecordStudentSnapshots()
    {
        // Captures the selected class first so its unsaved edits appear in the snapshot. Indexes
        // from live rosters and runtime snapshots are merged, sorted and filtered to those holding
        // any data.
        CaptureClassRecordRuntimeState(SelectedClassRecordIndex);
        return _classRecordStudentsByIndex.Keys
            .Concat(_classRecordRuntimeSnapshots.Keys)
            .Distinct()
            .OrderBy(index => index)
            .Select(CreateClassRecordStudentRosterSnapshot)
            .Where(HasAnyClassRecordRosterSnapshotData)
            .ToList();
    }

    public void RestoreClassRecordStudentSnapshots(IEnumerable<ClassRecordStudentRosterSnapshot> snapshots)
    {
        // All three stores are cleared first, so a restore fully replaces the current state, and a
        // null or empty input leaves everything empty.
        _classRecordStudentsByIndex.Clear();
        _classRecordRuntimeSnapshots.Clear();
        ClassRecordItemAnalysisResults.Clear();

        foreach (var snapshot in snapshots ?? Enumerable.Empty<ClassRecordStudentRosterSnapshot>())
        {
            var restoredStudents = snapshot.Students
                .Where(HasStudentName)
                .Select(CloneClassRecordStudent)
                .ToList();

            foreach (var student in restoredStudents)
            {
                EnsureClassRecordQuarterCapacity(student);
            }

            // A class with no named students gets no live collection, but its header and group
            // rows can still be kept through the runtime snapshot.
            if (restoredStudents.Count > 0)
            {
                GetOrCreateClassRecordStudentsCollection(snapshot.ClassIndex)
                    .ReplaceRange(SortStudentsAlphabetically(restoredStudents));
            }

            var runtimeSnapshot = new ClassRecordRuntimeSnapshot(
                restoredStudents,
                CloneStoredClassRecordValues(snapshot.Q1HeaderExtra),
                CloneStoredClassRecordValues(snapshot.Q2HeaderExtra),
                CloneStoredClassRecordValues(snapshot.Q3HeaderExtra),
                CloneStoredClassRecordValues(snapshot.Q4HeaderExtra),
                CloneStoredClassRecordGradedValues(snapshot.Q1GradedRow),
                CloneStoredClassRecordGradedValues(snapshot.Q2GradedRow),
                CloneStoredClassRecordGradedValues(snapshot.Q3GradedRow),
                CloneStoredClassRecordGradedValues(snapshot.Q4GradedRow),
                CloneStoredClassRecordValues(snapshot.Q1MaleGroupRow),
                CloneStoredClassRecordValues(snapshot.Q1FemaleGroupRow),
                CloneStoredClassRecordValues(snapshot.Q2MaleGroupRow),
                CloneStoredClassRecordValues(snapshot.Q2FemaleGroupRow),
                CloneStoredClassRecordValues(snapshot.Q3MaleGroupRow),
                CloneStoredClassRecordValues(snapshot.Q3FemaleGroupRow),
                CloneStoredClassRecordValues(snapshot.Q4MaleGroupRow),
                CloneStoredClassRecordValues(snapshot.Q4FemaleGroupRow));

            // The runtime snapshot is stored only when it holds data, so empty classes leave no
            // entry behind.
            if (runtimeSnapshot.HasAnyData)
            {
                _classRecordRuntimeSnapshots[System.Math.Max(0, snapshot.ClassIndex)] = runtimeSnapshot;
            }

            foreach (var itemAnalysis in snapshot.ItemAnalyses ?? System.Array.Empty<ClassRecordItemAnalysisResult>())
            {
                // Item analyses without a ResultId are skipped. The rest have their class index
                // clamped to at least 0 and their quarter prefix normalized before being added.
                if (string.IsNullOrWhiteSpace(itemAnalysis.ResultId))
                {
                    continue;
                }

                itemAnalysis.ClassIndex = System.Math.Max(0, itemAnalysis.ClassIndex);
                itemAnalysis.QuarterPrefix = NormalizeClassRecordQuarterPrefix(itemAnalysis.QuarterPrefix);
                ClassRecordItemAnalysisResults.Add(itemAnalysis);
            }
        }

        // Reloads the selected class's runtime rows from the restored snapshots before refreshing
        // the bound roster.
        RestoreClassRecordRuntimeState(SelectedClassRecordIndex);
        RefreshCurrentClassRecordStudents();
        StudentListVersion++;
        OnPropertyChanged(nameof(HasAnyClassRecordStudentNames));
    }

    public void NotifyClassRecordHeaderRowsChanged()
    {
        // Captures first so event handlers see the stored header rows.
        CaptureClassRecordRuntimeState(SelectedClassRecordIndex);
        ClassRecordHeaderRowsChanged?.Invoke(this, System.EventArgs.Empty);
    }

    /// <summary>
    /// Outside class record mode this does nothing. Otherwise it captures state and restarts the
    /// timer, so the save fires only after score edits pause.
    /// </summary>
    public void NotifyClassRecordStudentScoresChanged()
    {
        if (!IsClassRecordMode)
        {
            return;
        }

        CaptureClassRecordRuntimeState(SelectedClassRecordIndex);
        EnsureClassRecordStudentScoresSaveTimer();
        _classRecordStudentScoresSaveTimer!.Stop();
        _classRecordStudentScoresSaveTimer.Start();
    }

    /// <summary>
    /// Applies checker scores and returns the ids of the results that were written. Results are
    /// grouped by class index clamped to at least 0, and indexes past the configured entries are
    /// skipped.
    /// </summary>
    public IReadOnlyList<string> ApplyExternalAutomaticCheckerResults(
        IEnumerable<ExternalAutomaticCheckerResult> results)
    {
        var materializedResults = (results ?? Enumerable.Empty<ExternalAutomaticCheckerResult>())
            .Where(result => result is not null)
            .ToList();
        if (!IsClassRecordMode || materializedResults.Count == 0 || !HasConfiguredClassRecordEntries)
        {
            return System.Array.Empty<string>();
        }

        var selectedClassIndex = System.Math.Max(0, SelectedClassRecordIndex);
        var appliedResultIds = new List<string>();
        // Runtime rows hold one class at a time, so the selected class is captured before other
        // classes are loaded into them.
        CaptureClassRecordRuntimeState(selectedClassIndex);
        var loadedClassIndex = selectedClassIndex;

        foreach (var classGroup in materializedResults.GroupBy(result => System.Math.Max(0, result.ClassIndex)))
        {
            var classIndex = classGroup.Key;
            if (classIndex >= ConfiguredClassRecordEntries.Count)
            {
                continue;
            }

            // loadedClassIndex records which class currently occupies the runtime rows. With class
            // 0 selected and results for classes 0 and 2, class 0 is applied in place; class 2 is
            // then loaded from its snapshot or blank rows, filled, captured, and class 0 is
            // restored at the end.
            if (classIndex != loadedClassIndex)
            {
                if (_classRecordRuntimeSnapshots.ContainsKey(classIndex))
                {
                    RestoreClassRecordRuntimeState(classIndex);
                }
                else
                {
                    ResetClassRecordRuntimeRows();
                }
            }

            foreach (var result in classGroup)
            {
                if (!TryApplyExternalAutomaticCheckerResult(classIndex, result, out var resultId))
                {
                    continue;
                }

                appliedResultIds.Add(resultId);
            }

            CaptureClassRecordRuntimeState(classIndex);
            loadedClassIndex = classIndex;
        }

        RestoreClassRecordRuntimeState(selectedClassIndex);
        RefreshCurrentClassRecordStudents();
        // Notifications and the debounced save run only when at least one result was applied.
        if (appliedResultIds.Count > 0)
        {
            StudentListVersion++;
            OnPropertyChanged(nameof(CurrentClassRecordStudents));
            OnPropertyChanged(nameof(ClassRecordHeaderContextText));
            if (IsTestResultAnalysisPopupOpen)
            {
                RefreshTestResultAnalysisTopRows();
            }
            NotifyClassRecordStudentScoresChanged();
        }

        return appliedResultIds;
    }

    /// <summary>
    /// Rejects a result whose id is blank, whose score is missing, whose column cannot be resolved,
    /// or that matches no student. The roster number is the student's position counted from 1.
    /// </summary>
    private bool TryApplyExternalAutomaticCheckerResult(
        int classIndex,
        ExternalAutomaticCheckerResult result,
        out string resultId)
    {
        resultId = result.ResultId?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(resultId)
            || !result.Score.HasValue
            || !TryResolveExternalAutomaticCheckerColumn(result, out var columnIndex))
        {
            return false;
        }

        var students = GetOrCreateClassRecordStudentsCollection(classIndex);
        var linkedStudent = FindExternalAutomaticCheckerStudent(students, result);
        if (linkedStudent is null)
        {
            return false;
        }
        var rosterNumber = students.IndexOf(linkedStudent) + 1;

        var quarterIndex = GetClassRecordQuarterIndex(result.QuarterPrefix);
        var headerRow = GetClassRecordHeaderRowForQuarter(quarterIndex);
        // Capacity and layout are ensured before the column index is used to read or write the
        // values row.
        EnsureClassRecordQuarterCapacity(linkedStudent);
        var valuesRow = GetClassRecordStudentValuesForQuarter(linkedStudent, quarterIndex);
        EnsureClassRecordValuesLayout(valuesRow);

        // The score is clamped to at least 0 and rounded to two places away from zero. A positive
        // highest possible score is rounded, written to the header, and caps the score. For
        // example, a score of 47.555 with a highest possible score of 45 becomes 47.56, then 45,
        // and a score of -3 becomes 0.
        var score = System.Math.Round(System.Math.Max(0d, result.Score!.Value), 2, System.MidpointRounding.AwayFromZero);
        if (result.HighestPossibleScore.HasValue)
        {
            if (result.HighestPossibleScore.Value > 0d)
            {
                var highestPossibleScore = System.Math.Round(
                    result.HighestPossibleScore.Value,
                    2,
                    System.MidpointRounding.AwayFromZero);
                headerRow[columnIndex] = highestPossibleScore;
                score = System.Math.Min(score, highestPossibleScore);
            }
        }

        // Clears any exemption on this cell, stores the score, and records the result for item
        // analysis.
        SetClassRecordScoreExemption(linkedStudent, result.QuarterPrefix, columnIndex, false);
        valuesRow[columnIndex] = score;
        UpsertClassRecordItemAnalysisResult(classIndex, result, linkedStudent, rosterNumber, columnIndex);
        return true;
    }
}
