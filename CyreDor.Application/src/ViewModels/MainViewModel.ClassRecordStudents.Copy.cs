/*
 * Manages two kinds of per-class data for the main view model: link codes for subject-teacher
 * records, and the student rosters of class-record tabs. A record key made from the normalized
 * subject, grade and section finds a row in _subjectTeacherRecordCodeStore.
 * EnsureSubjectTeacherRecordCode creates or updates that row, and
 * RefreshSubjectTeacherRecordLinkCode only reads it for display. Rosters live per class index in
 * _classRecordStudentsByIndex, while header and grade rows live in _classRecordRuntimeSnapshots.
 * The Capture and Restore calls move the shared runtime rows in and out of those snapshots, so
 * code that touches another tab must capture first and restore the selected tab afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.ComponentModel;
using CyreDor.Core.Models;
using CyreDor.Application.Collections;
using CyreDor.Application.Services;

namespace CyreDor.Application.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Removes one leading "Grade" or "Gr." prefix, compared without regard to case, then collapses
    /// repeated spaces. For example, "  grade   7 " trims to "grade   7", loses its prefix to
    /// become "7", and stays "7"; "Gr. 11  A" becomes "11 A".
    /// </summary>
    private static string NormalizeSubjectTeacherRecordGradeLevel(string? gradeLevel)
    {
        var result = (gradeLevel ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(result))
        {
            return string.Empty;
        }

        var gradePrefixes = new[] { "Grade", "GRADE", "grade", "Gr.", "GR.", "gr." };
        foreach (var prefix in gradePrefixes)
        {
            // The loop stops after the first matching prefix, so at most one prefix is ever
            // removed.
            if (result.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                result = result[prefix.Length..].Trim();
                break;
            }
        }

        // Splitting on single spaces with RemoveEmptyEntries and joining again turns any run of
        // spaces into one; tabs are left as they are.
        return string.Join(" ", result.Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Builds "First M. Last". Trailing periods are trimmed from the initial and exactly one is
    /// added back, so "b" and "b." both give "Ana b. Cruz". A null first name renders as empty, and
    /// the outer Trim removes the space that leaves at the start.
    /// </summary>
    private static string BuildSubjectTeacherRecordTeacherName(string? firstName, string? middleInitial, string? lastName)
    {
        var middle = string.IsNullOrWhiteSpace(middleInitial) ? string.Empty : $" {middleInitial.Trim().TrimEnd('.')}.";
        return $"{firstName?.Trim()}{middle} {lastName?.Trim()}".Trim();
    }

    private static string FirstNonWhiteSpace(params string[] values)
    {
        // Returns the first value that is not blank, trimmed, or an empty string when every value
        // is blank or none are given.
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Only reads the stored code for the selected class and never creates one. The status text
    /// changes depending on whether a stored code exists.
    /// </summary>
    private void RefreshSubjectTeacherRecordLinkCode()
    {
        var selectedClass = SelectedClassRecordEntry;
        // A missing or incomplete class clears the code, so the previous class's code is never
        // left on screen.
        if (selectedClass is null || !IsClassRecordEntryComplete(selectedClass))
        {
            SubjectTeacherRecordLinkCode = string.Empty;
            SubjectTeacherRecordLinkStatus = "Set up a subject teacher class record before generating a link code.";
            return;
        }

        var recordKey = BuildSubjectTeacherRecordKey(selectedClass);
        var record = _subjectTeacherRecordCodeStore.Records.FirstOrDefault(record =>
            string.Equals(record.RecordKey, recordKey, StringComparison.OrdinalIgnoreCase));
        // Stored codes are shown trimmed and uppercased, the same form that
        // EnsureSubjectTeacherRecordCode writes back.
        SubjectTeacherRecordLinkCode = record?.LinkCode?.Trim().ToUpperInvariant() ?? string.Empty;
        SubjectTeacherRecordLinkStatus = HasSubjectTeacherRecordLinkCode
            ? $"Share this Link Code with the class adviser: {SubjectTeacherRecordLinkCode}"
            : "Generate a link code to share this subject teacher record with a class adviser.";
    }

    /// <summary>
    /// Get-or-create for the store row of the selected class. A new row gets a fresh code and a
    /// CreatedAt time. On every call the subject, grade and section are overwritten from the class.
    /// The teacher name is only filled when it is empty, and the code is only regenerated when it
    /// is blank; otherwise it is normalized to uppercase. UpdatedAt is set on every call.
    /// </summary>
    private SubjectTeacherRecordCodeStoreRow EnsureSubjectTeacherRecordCode(ClassRecordEntry selectedClass)
    {
        var recordKey = BuildSubjectTeacherRecordKey(selectedClass);
        var record = _subjectTeacherRecordCodeStore.Records.FirstOrDefault(record =>
            string.Equals(record.RecordKey, recordKey, StringComparison.OrdinalIgnoreCase));
        if (record is null)
        {
            record = new SubjectTeacherRecordCodeStoreRow
            {
                RecordKey = recordKey,
                LinkCode = GenerateUniqueSubjectTeacherRecordLinkCode(selectedClass),
                CreatedAt = DateTime.Now
            };
            // The row is added before the fields below are set; those assignments change this same
            // instance, so the stored row receives them.
            _subjectTeacherRecordCodeStore.Records.Add(record);
        }

        record.SubjectName = selectedClass.SubjectName.Trim();
        record.GradeLevel = selectedClass.GradeLevel.Trim();
        record.SectionName = selectedClass.SectionName.Trim();
        record.TeacherName = string.IsNullOrWhiteSpace(record.TeacherName)
            ? GetCurrentClassRecordTeacherName()
            : record.TeacherName.Trim();
        record.LinkCode = string.IsNullOrWhiteSpace(record.LinkCode)
            ? GenerateUniqueSubjectTeacherRecordLinkCode(selectedClass)
            : record.LinkCode.Trim().ToUpperInvariant();
        record.UpdatedAt = DateTime.Now;
        return record;
    }

    /// <summary>
    /// Tries up to 50 times to find a prefix plus GUID suffix that no stored row uses, comparing
    /// without regard to case. If all 50 tries collide, it falls back to the current time as
    /// HHmmss, for example "TR-MATH7-GRAD-RIZAL-143005", and that fallback skips the uniqueness
    /// check.
    /// </summary>
    private string GenerateUniqueSubjectTeacherRecordLinkCode(ClassRecordEntry selectedClass)
    {
        var prefix = BuildSubjectTeacherRecordLinkCodePrefix(selectedClass);
        for (var attempt = 0; attempt < 50; attempt++)
        {
            // Format "N" gives 32 hex digits with no hyphens; taking six of them and uppercasing
            // yields a suffix made only of 0-9 and A-F.
            var suffix = Guid.NewGuid().ToString("N")[..6].ToUpperInvariant();
            var code = $"{prefix}-{suffix}";
            if (!_subjectTeacherRecordCodeStore.Records.Any(record => string.Equals(record.LinkCode, code, StringComparison.OrdinalIgnoreCase)))
            {
                return code;
            }
        }

        return $"{prefix}-{DateTime.Now:HHmmss}";
    }

    /// <summary>
    /// Tokens that are blank are filtered out, so an empty section never produces "TR-MATH7-GRAD-".
    /// Example: subject "Math 7", grade "Grade 7" and section "St. Rizal" give the tokens "MATH7",
    /// "GRAD" (cut to 4 characters) and "STRIZAL", so the prefix is "TR-MATH7-GRAD-STRIZAL".
    /// </summary>
    private static string BuildSubjectTeacherRecordLinkCodePrefix(ClassRecordEntry selectedClass)
    {
        var parts = new[]
        {
            "TR",
            ToSubjectTeacherRecordCodeToken(selectedClass.SubjectName, 12),
            ToSubjectTeacherRecordCodeToken(selectedClass.GradeLevel, 4),
            ToSubjectTeacherRecordCodeToken(selectedClass.SectionName, 12)
        }.Where(part => !string.IsNullOrWhiteSpace(part));
        return string.Join("-", parts);
    }

    /// <summary>
    /// Produces a key like "MATH 7|GRADE 7|RIZAL" from " math  7", "Grade 7" and "rizal". Unlike
    /// the code prefix, punctuation and inner spaces survive, so two classes can share a code
    /// prefix yet have different keys.
    /// </summary>
    private static string BuildSubjectTeacherRecordKey(ClassRecordEntry selectedClass)
    {
        const string separator = "|";
        return string.Join(separator,
            NormalizeSubjectTeacherRecordKeyPart(selectedClass.SubjectName),
            NormalizeSubjectTeacherRecordKeyPart(selectedClass.GradeLevel),
            NormalizeSubjectTeacherRecordKeyPart(selectedClass.SectionName));
    }

    /// <summary>
    /// Falls back in order: the teacher name from the export profile context, then the logged-in
    /// user's full name, then the literal "Subject Teacher".
    /// </summary>
    private string GetCurrentClassRecordTeacherName()
    {
        // Any exception from the profile provider is swallowed so the lookup continues with the
        // user name.
        try
        {
            var profileContext = ClassRecordExportProfileContextProvider?.Invoke();
            if (!string.IsNullOrWhiteSpace(profileContext?.TeacherName))
            {
                return profileContext.TeacherName.Trim();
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
        // Keeps only letters and digits after uppercasing; for example, "St. Rizal" becomes
        // "STRIZAL".
        var token = new string((value ?? string.Empty)
            .Trim()
            .ToUpperInvariant()
            .Where(char.IsLetterOrDigit)
            .ToArray());
        if (string.IsNullOrWhiteSpace(token))
        {
            return string.Empty;
        }

        // The result is cut to maxLength, so a grade of "Grade 12" gives "GRAD".
        return token.Length <= maxLength ? token : token[..maxLength];
    }

    private static string NormalizeSubjectTeacherRecordKeyPart(string? value)
    {
        // Keeps punctuation and single inner spaces, unlike NormalizeClassMatchKey, which removes
        // both.
        return string.Join(" ", (value ?? string.Empty).Trim().ToUpperInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }
    /// <summary>
    /// With no configured entries, this swaps in an empty collection, except while setup is syncing
    /// from the profile, when the current collection is left untouched. Otherwise it points
    /// CurrentClassRecordStudents at the selected tab's own collection.
    /// </summary>
    private void RefreshCurrentClassRecordStudents()
    {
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

    /// <summary>
    /// Seeds from the view model's own advisory grade, section and Students list.
    /// </summary>
    private bool SeedAdvisoryClassListIntoEmptyClassRecordTabs()
        => SeedMatchingAdvisoryClassRecordTabs(GradeLevel, SectionName, Students);

    // Seeds any of this teacher's configured class-record tabs (grade + section) that
    // match the given advisory class but currently have NO students yet, with that
    // class's class list - so adding a class fills the roster automatically.
    public bool SeedMatchingAdvisoryClassRecordTabs(string? advisoryGradeLevel, string? advisorySectionName, IEnumerable<Student>? advisoryStudents)
    {
        if (!HasConfiguredClassRecordEntries)
        {
            return false;
        }

        // Both keys are reduced to uppercase letters and digits. A blank grade or section returns
        // false, so an unkeyed advisory class can never match a tab.
        var advisoryGradeKey = NormalizeClassMatchKey(NormalizeGradeLevelText(advisoryGradeLevel));
        var advisorySectionKey = NormalizeClassMatchKey(advisorySectionName);
        if (string.IsNullOrWhiteSpace(advisoryGradeKey) || string.IsNullOrWhiteSpace(advisorySectionKey))
        {
            return false;
        }

        // Tabs whose grade level + section match this class and that are still empty.
        var matchingEmptyTabIndexes = Enumerable.Range(0, ConfiguredClassRecordEntries.Count)
            .Where(classIndex =>
                IsMatchingAdvisoryClass(ConfiguredClassRecordEntries[classIndex], advisoryGradeKey, advisorySectionKey) &&
                !GetOrCreateClassRecordStudentsCollection(classIndex).Any(HasStudentName))
            .ToList();

        // The && short-circuit means GetOrCreateClassRecordStudentsCollection only runs for tabs
        // whose grade and section match. A tab counts as empty when none of its rows has any name.
        if (matchingEmptyTabIndexes.Count == 0)
        {
            return false;
        }

        // Rows without names are dropped, and if nothing remains no tab is touched and false is
        // returned.
        var sourceStudents = (advisoryStudents ?? Enumerable.Empty<Student>())
            .Where(HasStudentName)
            .Select(CloneClassRecordStudentIdentity)
            .ToList();
        if (sourceStudents.Count == 0)
        {
            return false;
        }

        foreach (var classIndex in matchingEmptyTabIndexes)
        {
            var classStudents = GetOrCreateClassRecordStudentsCollection(classIndex);
            // Each tab gets its own clones, so seeded tabs never share Student instances and
            // scores entered in one tab stay out of the others.
            var tabStudents = sourceStudents.Select(CloneClassRecordStudentIdentity).ToList();
            foreach (var student in tabStudents)
            {
                EnsureClassRecordQuarterCapacity(student);
            }

            // ReplaceRange swaps the whole contents for the alphabetized list.
            classStudents.ReplaceRange(SortStudentsAlphabetically(tabStudents));
        }

        // The refresh re-points CurrentClassRecordStudents in case the selected tab was one of the
        // seeded tabs.
        RefreshCurrentClassRecordStudents();
        OnPropertyChanged(nameof(HasAnyClassRecordStudentNames));
        ClassRecordStudentRosterChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }

    // Matches on the whole class entry (grade level AND section), not section alone,
    // so e.g. "Grade 12" HUMSS-A never seeds a section named A in Grade 7.
    private static bool IsMatchingAdvisoryClass(ClassRecordEntry classRecordEntry, string advisoryGradeKey, string advisorySectionKey)
    {
        // Uses the same normalization as the advisory keys, so "HUMSS - A" and "humss-a" both
        // become "HUMSSA" and compare equal ordinally.
        var gradeKey = NormalizeClassMatchKey(NormalizeGradeLevelText(classRecordEntry.GradeLevel));
        var sectionKey = NormalizeClassMatchKey(classRecordEntry.SectionName);
        return string.Equals(gradeKey, advisoryGradeKey, StringComparison.Ordinal) &&
               string.Equals(sectionKey, advisorySectionKey, StringComparison.Ordinal);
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
        // Any one of the three name fields is enough. This predicate filters every copy and
        // restore path, so rows where all three names are blank are never carried over.
        return !string.IsNullOrWhiteSpace(student.Name) ||
               !string.IsNullOrWhiteSpace(student.LastName) ||
               !string.IsNullOrWhiteSpace(student.FirstName);
    }

    public IReadOnlyList<Student> CreateAdvisoryStudentSnapshot()
        => Students.Where(HasStudentName).Select(CloneClassRecordStudent).ToList();

    /// <summary>
    /// Looks in three places in turn: the live collection, then the saved runtime snapshot, then
    /// the current collection when the index is the selected one. Negative indexes are clamped to
    /// 0, an unknown index gives an empty array, and the result is always made of clones.
    /// </summary>
    public IReadOnlyList<Student> GetClassRecordStudentsForPicker(int classIndex)
    {
        var normalizedClassIndex = Math.Max(0, classIndex);
        if (_classRecordStudentsByIndex.TryGetValue(normalizedClassIndex, out var liveStudents))
        {
            return liveStudents.Where(HasStudentName).Select(CloneClassRecordStudent).ToList();
        }

        if (_classRecordRuntimeSnapshots.TryGetValue(normalizedClassIndex, out var runtimeSnapshot))
        {
            return runtimeSnapshot.Students.Where(HasStudentName).Select(CloneClassRecordStudent).ToList();
        }

        if (normalizedClassIndex == SelectedClassRecordIndex)
        {
            return CurrentClassRecordStudents.Where(HasStudentName).Select(CloneClassRecordStudent).ToList();
        }

        return Array.Empty<Student>();
    }

    /// <summary>
    /// A null argument restores an empty list. The steps run in this order: replace the students,
    /// restore ranking state, set the upload flag, refresh the views, then seed any matching empty
    /// tabs from the restored list, and bump the version last.
    /// </summary>
    public void RestoreAdvisoryStudentSnapshot(IEnumerable<Student> students)
    {
        var restoredStudents = (students ?? Enumerable.Empty<Student>())
            .Where(HasStudentName)
            .Select(CloneClassRecordStudent)
            .ToList();

        Students.ReplaceRange(SortStudentsAlphabetically(restoredStudents));
        RestoreClassRankingGradeState();
        HasUploadedNames = restoredStudents.Count > 0;
        ApplyNamesUploadStateToQuarterViews();
        RefreshAdvisoryStudentRows();
        RefreshAllQuarterViews();
        SeedAdvisoryClassListIntoEmptyClassRecordTabs();
        StudentListVersion++;
    }

    public IReadOnlyList<ClassRecordStudentRosterSnapshot> CreateClassRecordStudentSnapshots()
    {
        // Captures the selected tab first so its unsaved in-memory rows are included in the
        // runtime snapshots.
        CaptureClassRecordRuntimeState(SelectedClassRecordIndex);

        // Takes the union of both sets of indexes in ascending order and drops any snapshot that
        // holds no roster or row data.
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
        // Every per-tab store and all item-analysis results are cleared first, so any index
        // missing from the snapshots ends up empty; a null argument just clears everything.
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

            // A collection is only created for tabs that have named students.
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
            // Only snapshots that hold data are stored, under a class index clamped to at least 0.
            if (runtimeSnapshot.HasAnyData)
            {
                _classRecordRuntimeSnapshots[Math.Max(0, snapshot.ClassIndex)] = runtimeSnapshot;
            }

            foreach (var itemResult in snapshot.ItemAnalyses ?? Array.Empty<ClassRecordItemAnalysisResult>())
            {
                // Entries without a ResultId are dropped; the rest get a clamped class index and a
                // normalized quarter prefix before they are added.
                if (!string.IsNullOrWhiteSpace(itemResult.ResultId))
                {
                    itemResult.ClassIndex = Math.Max(0, itemResult.ClassIndex);
                    itemResult.QuarterPrefix = NormalizeClassRecordQuarterPrefix(itemResult.QuarterPrefix);
                    ClassRecordItemAnalysisResults.Add(itemResult);
                }
            }
        }

        // Loads the selected tab's rows only after every snapshot is in place, then re-points the
        // current roster.
        RestoreClassRecordRuntimeState(SelectedClassRecordIndex);
        RefreshCurrentClassRecordStudents();
        StudentListVersion++;
        OnPropertyChanged(nameof(HasAnyClassRecordStudentNames));
    }

    public void NotifyClassRecordHeaderRowsChanged()
    {
        // Captures the selected tab's state before the event is raised.
        CaptureClassRecordRuntimeState(SelectedClassRecordIndex);
        ClassRecordHeaderRowsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Does nothing outside class-record mode. Stopping and starting the timer on every call
    /// restarts its interval, so a burst of calls leads to a single tick after the last one.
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
    /// Groups results by clamped class index and skips indexes past the configured entries. For
    /// each group it loads that class's runtime rows, applies the results, and captures the rows
    /// back. It then restores the originally selected tab and returns the ids of the applied
    /// results.
    /// </summary>
    public IReadOnlyList<string> ApplyExternalAutomaticCheckerResults(IEnumerable<ExternalAutomaticCheckerResult> results)
    {
        var resultList = (results ?? Enumerable.Empty<ExternalAutomaticCheckerResult>())
            .Where(result => result is not null)
            .ToList();
        if (!IsClassRecordMode || resultList.Count == 0 || !HasConfiguredClassRecordEntries)
        {
            return Array.Empty<string>();
        }

        var previousClassIndex = Math.Max(0, SelectedClassRecordIndex);
        var applied = new List<string>();
        // Captures first so unsaved edits in the selected tab survive while the shared runtime
        // rows are swapped out.
        CaptureClassRecordRuntimeState(previousClassIndex);
        foreach (var group in resultList.GroupBy(result => Math.Max(0, result.ClassIndex)))
        {
            var classIndex = group.Key;
            if (classIndex >= ConfiguredClassRecordEntries.Count)
            {
                continue;
            }

            // For the selected tab, its saved rows are loaded again, since an earlier group may
            // have loaded another class's rows.
            if (classIndex == previousClassIndex)
            {
                RestoreClassRecordRuntimeState(classIndex);
            }
            else
            {
                if (_classRecordRuntimeSnapshots.ContainsKey(classIndex))
                {
                    RestoreClassRecordRuntimeState(classIndex);
                }
                else
                {
                    // A class with no snapshot starts from blank rows, so header values from the
                    // previous group are never written into it.
                    ResetClassRecordRuntimeRows();
                }
            }

            foreach (var result in group)
            {
                if (TryApplyExternalAutomaticCheckerResult(classIndex, result, out var resultId))
                {
                    applied.Add(resultId);
                }
            }

            // Stores any header changes under this class before the next group loads its own rows.
            CaptureClassRecordRuntimeState(classIndex);
        }

        RestoreClassRecordRuntimeState(previousClassIndex);
        RefreshCurrentClassRecordStudents();

        // The version bump, notifications, popup refresh and debounced score timer only happen
        // when at least one result was applied.
        if (applied.Count > 0)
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

        return applied;
    }

    /// <summary>
    /// Returns false when there is no id, no score, no resolvable column, or no matching student.
    /// The score is clamped to at least 0 and rounded to 2 places away from zero. A positive
    /// highest possible score is written to the header row and caps the score; for example, a score
    /// of 18.456 with a highest of 15 rounds to 18.46 and is stored as 15.
    /// </summary>
    private bool TryApplyExternalAutomaticCheckerResult(int classIndex, ExternalAutomaticCheckerResult result, out string resultId)
    {
        resultId = result.ResultId?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(resultId) || !result.Score.HasValue || !TryResolveExternalAutomaticCheckerColumn(result, out var itemIndex))
        {
            return false;
        }

        var classStudents = GetOrCreateClassRecordStudentsCollection(classIndex);
        var student = FindExternalAutomaticCheckerStudent(classStudents, result);
        if (student is null)
        {
            return false;
        }

        var quarterIndex = GetClassRecordQuarterIndex(result.QuarterPrefix);
        // The header row comes from the runtime rows currently loaded, which is why the caller
        // loads this class's rows before applying its results.
        var headerRow = GetClassRecordHeaderRowForQuarter(quarterIndex);
        EnsureClassRecordQuarterCapacity(student);
        var values = GetClassRecordStudentValuesForQuarter(student, quarterIndex);
        EnsureClassRecordValuesLayout(values);

        var score = Math.Round(Math.Max(0, result.Score.Value), 2, MidpointRounding.AwayFromZero);
        if (result.HighestPossibleScore is > 0)
        {
            var highestPossibleScore = Math.Round(result.HighestPossibleScore.Value, 2, MidpointRounding.AwayFromZero);
            headerRow[itemIndex] = highestPossibleScore;
            score = Math.Min(score, highestPossibleScore);
        }

        // Clears any exemption on this item so the written score counts.
        SetClassRecordScoreExemption(student, result.QuarterPrefix, itemIndex, false);
        values[itemIndex] = score;
        // The row number passed on is the student's 1-based position in the tab's collection.
        UpsertClassRecordItemAnalysisResult(classIndex, result, student, classStudents.IndexOf(student) + 1, itemIndex);
        return true;
    }
}
