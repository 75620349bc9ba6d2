/*
 * Keeps the main view model's student roster, class-ranking grades and class-record tabs in step
 * with one another. Change handlers for class record entries, students and quarter views re-raise
 * dependent property notifications and rebuild derived lists. Class-ranking grades live in a
 * per-user store: RestoreClassRankingGradeState copies stored values onto the current students,
 * matching by id or by a sex-plus-name key. SaveClassRankingGradeState rebuilds the whole store
 * from the named students and writes it back. The repository commands reload afterwards, then
 * restore the store and pull matching class-record final grades into the ranking, while the
 * upload, template and export commands wrap Excel workbooks with file dialogs and message boxes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Input;
using Microsoft.Win32;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ClosedXML.Excel;
using CyreDor.Core.Interfaces;
using CyreDor.Application.Collections;
using CyreDor.Application.Services;
using CyreDor.Core.Models;

namespace CyreDor.Application.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Any change to the current class-record student collection re-announces the collection and
    /// bumps StudentListVersion, so views bound to either one refresh after item-level changes.
    /// </summary>
    private void OnCurrentClassRecordStudentsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        OnPropertyChanged(nameof(CurrentClassRecordStudents));
        StudentListVersion++;
    }

    /// <summary>
    /// Hooks and unhooks per-entry PropertyChanged handlers as entries leave and join the
    /// collection, so removed entries stop driving this view model and new entries start doing so.
    /// </summary>
    private void OnClassRecordEntriesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // OldItems and NewItems are null for actions that do not carry items, hence each null
        // check before iterating.
        if (e.OldItems != null)
        {
            foreach (ClassRecordEntry entry in e.OldItems)
            {
                entry.PropertyChanged -= OnClassRecordEntryPropertyChanged;
            }
        }

        if (e.NewItems != null)
        {
            foreach (ClassRecordEntry entry in e.NewItems)
            {
                entry.PropertyChanged += OnClassRecordEntryPropertyChanged;
            }
        }

        OnPropertyChanged(nameof(HasClassRecordEntries));
        OnPropertyChanged(nameof(ClassRecordHeaderContextText));
        RefreshSubjectTeacherRecordLinkCode();
        // Only the changes that ShouldRefreshConfiguredClassRecordEntries accepts rebuild the
        // configured list. The selected index is range-checked last so that it sees the list after
        // any rebuild.
        if (ShouldRefreshConfiguredClassRecordEntries(e))
        {
            RefreshConfiguredClassRecordEntries();
        }
        OnPropertyChanged(nameof(CanAddMoreClasses));
        EnsureSelectedClassRecordIndexInRange();
    }

    /// <summary>
    /// Reacts to edits inside one entry. Subject, grade level and section change how the entry is
    /// labelled and matched, so any entry's edit to them rebuilds the configured list and label
    /// texts. Component and assessment edits only matter when the sender is the selected entry.
    /// </summary>
    private void OnClassRecordEntryPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        OnPropertyChanged(nameof(HasClassRecordEntries));
        OnPropertyChanged(nameof(CanAddMoreClasses));

        if (e.PropertyName is nameof(ClassRecordEntry.SubjectName) or nameof(ClassRecordEntry.GradeLevel) or nameof(ClassRecordEntry.SectionName))
        {
            RefreshConfiguredClassRecordEntries();
            SyncLegacyClassRecordFields();
            OnPropertyChanged(nameof(ClassInfoLabel));
            OnPropertyChanged(nameof(PageSubtitle));
            OnPropertyChanged(nameof(SelectedClassRecordEntry));
            OnPropertyChanged(nameof(ClassRecordHeaderContextText));
            OnPropertyChanged(nameof(EditClassRecordComponentsTargetText));
            OnPropertyChanged(nameof(EditClassRecordAssessmentWeightsTargetText));
            RefreshSubjectTeacherRecordLinkCode();
        }

        // While _isApplyingClassRecordComponentSettings is set, component name and percentage
        // changes are ignored here, so the apply step does not re-trigger its own notifications
        // and header-row updates.
        if (!_isApplyingClassRecordComponentSettings
            && sender is ClassRecordEntry changedEntry
            && ReferenceEquals(SelectedClassRecordEntry, changedEntry)
            && (e.PropertyName == nameof(ClassRecordEntry.Component1Name)
                || e.PropertyName == nameof(ClassRecordEntry.Component2Name)
                || e.PropertyName == nameof(ClassRecordEntry.Component3Name)
                || e.PropertyName == nameof(ClassRecordEntry.Component1Percentage)
                || e.PropertyName == nameof(ClassRecordEntry.Component2Percentage)
                || e.PropertyName == nameof(ClassRecordEntry.Component3Percentage)))
        {
            NotifyClassRecordComponentSettingsChanged();
            ApplyClassRecordComponentPercentagesToHeaderRows();
        }

        // Assessment weight changes are not gated by the apply flag; for the selected entry they
        // only raise the weights notification.
        if (sender is ClassRecordEntry assessmentEntry
            && ReferenceEquals(SelectedClassRecordEntry, assessmentEntry)
            && (e.PropertyName == nameof(ClassRecordEntry.AssessmentSt1Percentage)
                || e.PropertyName == nameof(ClassRecordEntry.AssessmentSt2Percentage)
                || e.PropertyName == nameof(ClassRecordEntry.AssessmentTePercentage)))
        {
            NotifyClassRecordAssessmentWeightsChanged();
        }

        // Sub-component toggles and lists also bump ClassRecordAssessmentWeightsVersion, so
        // anything keyed on that counter recomputes its weights.
        if (!_isApplyingClassRecordComponentSettings
            && sender is ClassRecordEntry subComponentEntry
            && ReferenceEquals(SelectedClassRecordEntry, subComponentEntry)
            && (e.PropertyName == nameof(ClassRecordEntry.Component1SubComponentsEnabled)
                || e.PropertyName == nameof(ClassRecordEntry.Component2SubComponentsEnabled)
                || e.PropertyName == nameof(ClassRecordEntry.Component3SubComponentsEnabled)
                || e.PropertyName == nameof(ClassRecordEntry.Component1SubComponents)
                || e.PropertyName == nameof(ClassRecordEntry.Component2SubComponents)
                || e.PropertyName == nameof(ClassRecordEntry.Component3SubComponents)))
        {
            NotifyClassRecordComponentSettingsChanged();
            ClassRecordAssessmentWeightsVersion++;
        }
    }

    /// <summary>
    /// On every change to Students, stale tagging selections are dropped before the advisory rows
    /// and counts are rebuilt. Empty class-record tabs are then seeded from the updated advisory
    /// list.
    /// </summary>
    private void OnStudentsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        PruneTaggingSelectionsForActiveStudents();
        RefreshAdvisoryStudentRows();
        OnPropertyChanged(nameof(AdvisoryMaleStudentsCount));
        OnPropertyChanged(nameof(AdvisoryFemaleStudentsCount));
        OnPropertyChanged(nameof(CanShowEditButton));
        OnPropertyChanged(nameof(CanShowAddStudentButton));
        SeedAdvisoryClassListIntoEmptyClassRecordTabs();
    }

    /// <summary>
    /// Only two quarter-view properties are forwarded. HasUploadedGradeData returns early because
    /// it affects only the sort button.
    /// </summary>
    private void OnQuarterViewPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(QuarterViewModel.HasUploadedGradeData))
        {
            OnPropertyChanged(nameof(CanShowSortButton));
            return;
        }

        if (e.PropertyName == nameof(QuarterViewModel.IsUploadingNames))
        {
            OnPropertyChanged(nameof(IsUploadingNames));
        }
    }

    /// <summary>
    /// Sets the names-uploaded flag before raising the advisory roster event, so subscribers
    /// already see the flag as true.
    /// </summary>
    private void MarkNamesUploaded()
    {
        HasUploadedNames = true;
        AdvisoryStudentRosterChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// StudentListVersion is bumped only when the bulk state is cleared, not when it is set.
    /// </summary>
    private void SetStudentsBulkUpdateState(bool isUpdating)
    {
        IsBulkUpdatingStudents = isUpdating;

        if (!isUpdating)
        {
            StudentListVersion++;
        }
    }

    /// <summary>
    /// Order matters here. The imported students must be in Students before
    /// RestoreClassRankingGradeState matches them against the store. The save right after rewrites
    /// the store from the imported, named students only, which drops stored entries for learners
    /// who are no longer present.
    /// </summary>
    private void ReplaceStudentsForAllViews(IReadOnlyList<Student> importedStudents)
    {
        Students.ReplaceRange(SortStudentsAlphabetically(importedStudents));
        RestoreClassRankingGradeState();
        SaveClassRankingGradeState();
        SelectedStudent = null;
        OnPropertyChanged(nameof(CanShowEditButton));
        OnPropertyChanged(nameof(CanShowAddStudentButton));
        AdvisoryStudentRosterChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Grows each student's class-record quarter storage first, then optionally re-sorts. It then
    /// recomputes the names flag, pushes it to the quarter views, saves the store, refreshes the
    /// views and raises both roster events.
    /// </summary>
    public void CommitAdvisoryStudentProfileChanges(bool sortStudents)
    {
        foreach (Student student in Students)
        {
            EnsureClassRecordQuarterCapacity(student);
        }

        if (sortStudents)
        {
            ReorderStudentsAlphabetically();
        }

        // HasUploadedNames becomes false here if every student's name has been cleared.
        HasUploadedNames = Students.Any(HasStudentName);
        ApplyNamesUploadStateToQuarterViews();
        SaveClassRankingGradeState();
        RefreshAllQuarterViews();
        AdvisoryStudentRosterChanged?.Invoke(this, EventArgs.Empty);
        ClassRecordStudentRosterChanged?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private async Task Load()
    {
        var list = await _repo.GetAllAsync();
        // Learners with Id 0 (added in Class Advisory, by names upload or restored from
        // input-data.json) are kept beside the reloaded rows unless a row has their name key.
        var unsaved = Students.Where(s => s.Id == 0 && !list.Any(r => CreateClassRankingStudentKey(r.Name, r.IsFemale) == CreateClassRankingStudentKey(s.Name, s.IsFemale))).ToList();
        // The unsaved list is materialised with ToList before Clear, since its query reads
        // Students and would otherwise see an empty collection.
        Students.Clear();
        foreach (var s in list.Concat(unsaved)) Students.Add(s);
        // Stored grades are restored first, and then linked class-record final grades overwrite
        // matching subject cells. That call saves and refreshes only when a cell changed, so the
        // views are refreshed here in every case.
        RestoreClassRankingGradeState();
        ApplyLinkedClassRecordFinalGradesToClassRanking();
        RefreshAllQuarterViews();
    }

    /// <summary>
    /// Every shared-data edit from a quarter view rewrites the whole store before the views are
    /// refreshed.
    /// </summary>
    private void OnQuarterSharedDataChanged()
    {
        SaveClassRankingGradeState();
        RefreshAllQuarterViews();
    }

    private void RestoreClassRankingGradeState()
    {
        // The store is reloaded through ClassRankingStoreService on each restore, replacing the
        // cached _classRankingStore.
        _classRankingStore = ClassRankingStoreService.LoadForCurrentUser();

        // With an empty store, students keep whatever grades they already hold; only the
        // uploaded-grade flags are recomputed.
        if (_classRankingStore.Students.Count == 0)
        {
            RefreshClassRankingUploadedGradeFlags();
            return;
        }

        // Stored rows with an id of zero or less are left out of the id lookup. Duplicate ids or
        // name keys resolve to the last stored row, and the name lookup ignores case.
        Dictionary<int, ClassRankingStudentStore> storedStudentsById = _classRankingStore.Students
            .Where(student => student.StudentId > 0)
            .GroupBy(student => student.StudentId)
            .ToDictionary(group => group.Key, group => group.Last());
        Dictionary<string, ClassRankingStudentStore> storedStudentsByName = _classRankingStore.Students
            .GroupBy(student => CreateClassRankingStudentKey(student.StudentName, student.IsFemale), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Last(), StringComparer.OrdinalIgnoreCase);

        foreach (Student student in Students)
        {
            ClassRankingStudentStore? storedStudent = null;
            // An id match is preferred, and the name key is the fallback, including for Id 0
            // learners. For example, female student 5 "Ana Cruz" is first looked up as 5 and, if
            // that is absent, as "F|anacruz".
            if (student.Id > 0)
            {
                storedStudentsById.TryGetValue(student.Id, out storedStudent);
            }
            storedStudent ??= storedStudentsByName.GetValueOrDefault(CreateClassRankingStudentKey(student.Name, student.IsFemale));
            if (storedStudent is null)
            {
                continue;
            }

            // Each quarter list is replaced wholesale from the store. Students with no stored
            // entry were skipped above and keep their current values.
            CopyClassRankingGrades(storedStudent.Q1, student.Q1);
            CopyClassRankingGrades(storedStudent.Q2, student.Q2);
            CopyClassRankingGrades(storedStudent.Q3, student.Q3);
            CopyClassRankingGrades(storedStudent.Q4, student.Q4);
            // A new dictionary is built, so the student and the store hold separate highlight
            // maps, and lookups on the copy ignore case.
            student.HighlightedCells = new Dictionary<string, bool>(
                storedStudent.HighlightedCells,
                StringComparer.OrdinalIgnoreCase);
            student.Status = storedStudent.Status ?? string.Empty;
            student.StatusQuarter = storedStudent.StatusQuarter ?? string.Empty;
            student.Final = storedStudent.Final;
            student.Remarks = storedStudent.Remarks ?? string.Empty;
        }

        RefreshClassRankingUploadedGradeFlags();
    }

    private void SaveClassRankingGradeState()
    {
        // The store is rebuilt from scratch rather than patched. Students without a name are
        // omitted, so their grades are not persisted, and each quarter is copied with ToList.
        _classRankingStore = new ClassRankingStore
        {
            Students = Students
                .Where(HasStudentName)
                .Select(student => new ClassRankingStudentStore
                {
                    StudentId = student.Id,
                    StudentName = student.Name ?? string.Empty,
                    IsFemale = student.IsFemale,
                    Status = student.Status ?? string.Empty,
                    StatusQuarter = student.StatusQuarter ?? string.Empty,
                    Final = student.Final,
                    Remarks = student.Remarks ?? string.Empty,
                    Q1 = student.Q1.ToList(),
                    Q2 = student.Q2.ToList(),
                    Q3 = student.Q3.ToList(),
                    Q4 = student.Q4.ToList(),
                    HighlightedCells = new Dictionary<string, bool>(
                        student.HighlightedCells,
                        StringComparer.OrdinalIgnoreCase)
                })
                .ToList()
        };

        ClassRankingStoreService.SaveForCurrentUser(_classRankingStore);
        RefreshClassRankingUploadedGradeFlags();
    }

    /// <summary>
    /// Saves and refreshes only when linking actually changed at least one ranking cell.
    /// </summary>
    private void ApplyLinkedClassRecordFinalGradesToClassRanking()
    {
        if (!LinkMatchingClassRecordFinalGradesToClassRanking())
        {
            return;
        }

        SaveClassRankingGradeState();
        RefreshAllQuarterViews();
    }

    /// <summary>
    /// Pulls computed class-record final grades into the ranking's subject columns and returns true
    /// if any cell changed. It needs configured entries, at least one student, and a non-blank
    /// normalised grade level and section.
    /// </summary>
    private bool LinkMatchingClassRecordFinalGradesToClassRanking()
    {
        if (!HasConfiguredClassRecordEntries || Students.Count == 0)
        {
            return false;
        }

        string gradeLevel = NormalizeClassMatchKey(NormalizeGradeLevelText(GradeLevel));
        string sectionName = NormalizeClassMatchKey(SectionName);
        if (string.IsNullOrWhiteSpace(gradeLevel) || string.IsNullOrWhiteSpace(sectionName))
        {
            return false;
        }

        // The selected tab's runtime state is captured before per-class students are read below.
        CaptureClassRecordRuntimeState(SelectedClassRecordIndex);
        Dictionary<string, Student> rankingStudentLookup = CreateClassRankingStudentLookup();
        if (rankingStudentLookup.Count == 0)
        {
            return false;
        }

        // The quarter count is clamped to 0..4, since the ranking holds Q1 to Q4. A configured
        // count of 3 walks quarters 0..2, 6 is cut to 4, and -1 becomes 0.
        int quarterCount = Math.Min(4, Math.Max(0, ConfiguredQuarterCount));
        bool changed = false;
        for (int classIndex = 0; classIndex < ConfiguredClassRecordEntries.Count; classIndex++)
        {
            ClassRecordEntry entry = ConfiguredClassRecordEntries[classIndex];
            // Only entries for the advisory grade level and section contribute. Their subject must
            // also map to a ranking column, or the entry is skipped.
            if (!IsMatchingAdvisoryClass(entry, gradeLevel, sectionName))
            {
                continue;
            }

            int subjectIndex = FindSubjectIndexByName(entry.SubjectName);
            if (subjectIndex < 0)
            {
                continue;
            }

            foreach (Student classRecordStudent in GetClassRecordStudentsForPicker(classIndex))
            {
                Student? rankingStudent = FindMatchingClassRankingStudent(rankingStudentLookup, classRecordStudent);
                if (rankingStudent is null)
                {
                    continue;
                }

                for (int quarterIndex = 0; quarterIndex < quarterCount; quarterIndex++)
                {
                    string quarterPrefix = GetClassRecordQuarterPrefix(quarterIndex);
                    var values = GetClassRecordStudentValuesForQuarter(classRecordStudent, quarterIndex);
                    EnsureClassRecordValuesLayout(values);
                    var additionalGrade = GetAppliedClassRecordAdditionalGrade(classRecordStudent, quarterPrefix);
                    var finalGrade = CalculateClassRecordFinalGrade(classRecordStudent, quarterPrefix, values, additionalGrade);
                    // The non-short-circuit |= keeps changed true once set, while every remaining
                    // cell is still written.
                    changed |= SetClassRankingSubjectGrade(rankingStudent, quarterIndex, subjectIndex, finalGrade);
                }
            }
        }

        return changed;
    }

    /// <summary>
    /// Each named student gets two keys per distinct name variant: one sex-specific ("F|" or "M|")
    /// and one wildcard ("*|"). TryAdd keeps the first student on a collision. A female named
    /// "Cruz, Ana B." yields "F|CRUZANAB" and "*|CRUZANAB".
    /// </summary>
    private Dictionary<string, Student> CreateClassRankingStudentLookup()
    {
        Dictionary<string, Student> studentsByIdentityKey = new(StringComparer.OrdinalIgnoreCase);

        foreach (Student student in Students.Where(HasStudentName))
        {
            foreach (string nameKey in CreateStudentIdentityMatchKeys(student)
                .Where(key => !string.IsNullOrWhiteSpace(key))
                .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                string sexKey = student.IsFemale ? "F" : "M";
                studentsByIdentityKey.TryAdd($"{sexKey}|{nameKey}", student);
                studentsByIdentityKey.TryAdd($"*|{nameKey}", student);
            }
        }

        return studentsByIdentityKey;
    }

    /// <summary>
    /// Every name variant is tried with the student's own sex before any wildcard key. A sex match
    /// on a later variant therefore beats a wildcard match on the first, and wildcards still link a
    /// learner whose sex is recorded differently.
    /// </summary>
    private static Student? FindMatchingClassRankingStudent(
        IReadOnlyDictionary<string, Student> rankingStudentLookup,
        Student classRecordStudent)
    {
        List<string> nameKeys = CreateStudentIdentityMatchKeys(classRecordStudent)
            .Where(key => !string.IsNullOrWhiteSpace(key))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        string sexKey = classRecordStudent.IsFemale ? "F" : "M";
        foreach (string nameKey in nameKeys)
        {
            if (rankingStudentLookup.TryGetValue($"{sexKey}|{nameKey}", out Student? student))
            {
                return student;
            }
        }

        foreach (string nameKey in nameKeys)
        {
            if (rankingStudentLookup.TryGetValue($"*|{nameKey}", out Student? student))
            {
                return student;
            }
        }

        return null;
    }

    /// <summary>
    /// Yields up to four variants: the display name, the raw name and, when a first or last name
    /// exists, the last-first-middle and first-middle-last orders. Callers filter out blank
    /// variants.
    /// </summary>
    private static IEnumerable<string> CreateStudentIdentityMatchKeys(Student student)
    {
        yield return NormalizeStudentIdentityMatchKey(GetClassRecordStudentDisplayName(student));
        yield return NormalizeStudentIdentityMatchKey(student.Name);

        if (!string.IsNullOrWhiteSpace(student.LastName) || !string.IsNullOrWhiteSpace(student.FirstName))
        {
            yield return NormalizeStudentIdentityMatchKey($"{student.LastName} {student.FirstName} {student.MiddleInitial}");
            yield return NormalizeStudentIdentityMatchKey($"{student.FirstName} {student.MiddleInitial} {student.LastName}");
        }
    }

    /// <summary>
    /// Uppercases the value and keeps only letters and digits. " de la Cruz, Ana-Marie " becomes
    /// "DELACRUZANAMARIE", and null becomes empty.
    /// </summary>
    private static string NormalizeStudentIdentityMatchKey(string? value)
    {
        string normalized = (value ?? string.Empty).Trim().ToUpperInvariant();
        return new string(normalized.Where(char.IsLetterOrDigit).ToArray());
    }

    /// <summary>
    /// Grows the quarter list so that subjectIndex exists, then clamps the grade to 0..100 and
    /// rounds it to two places away from zero. For example, 104.3 becomes 100, and 87.125 becomes
    /// 87.13. A null grade clears the cell, and an unchanged value returns false so it does not
    /// count as a change.
    /// </summary>
    private static bool SetClassRankingSubjectGrade(Student student, int quarterIndex, int subjectIndex, double? grade)
    {
        var values = GetClassRecordStudentValuesForQuarter(student, quarterIndex);
        EnsureCollectionSize(values, subjectIndex + 1);
        double? normalizedGrade = grade.HasValue
            ? Math.Round(Math.Clamp(grade.Value, 0, 100), 2, MidpointRounding.AwayFromZero)
            : null;

        if (EqualityComparer<double?>.Default.Equals(values[subjectIndex], normalizedGrade))
        {
            return false;
        }

        values[subjectIndex] = normalizedGrade;
        return true;
    }

    private void ResetClassRankingGradeState()
    {
        // Writes an empty store while the students in memory keep their grades, and the flags are
        // recomputed from those in-memory grades.
        _classRankingStore = new ClassRankingStore();
        ClassRankingStoreService.SaveForCurrentUser(_classRankingStore);
        RefreshClassRankingUploadedGradeFlags();
    }

    /// <summary>
    /// A quarter counts as having uploaded data when any student holds at least one non-null grade
    /// in it.
    /// </summary>
    private void RefreshClassRankingUploadedGradeFlags()
    {
        Q1View.HasUploadedGradeData = Students.Any(student => HasAnyClassRankingGrade(student.Q1));
        Q2View.HasUploadedGradeData = Students.Any(student => HasAnyClassRankingGrade(student.Q2));
        Q3View.HasUploadedGradeData = Students.Any(student => HasAnyClassRankingGrade(student.Q3));
        Q4View.HasUploadedGradeData = Students.Any(student => HasAnyClassRankingGrade(student.Q4));
    }

    private static bool HasAnyClassRankingGrade(IEnumerable<double?> grades)
    {
        return grades.Any(grade => grade.HasValue);
    }

    /// <summary>
    /// Clears and refills the target instead of replacing it, so the same ObservableCollection
    /// instance stays on the student.
    /// </summary>
    private static void CopyClassRankingGrades(IReadOnlyList<double?> source, ObservableCollection<double?> target)
    {
        target.Clear();
        foreach (double? grade in source)
        {
            target.Add(grade);
        }
    }

    /// <summary>
    /// This key keeps punctuation, unlike the identity match keys. Female "Ana  Cruz" gives
    /// "F|anacruz", while male "Cruz, Ana" gives "M|cruz,ana".
    /// </summary>
    private static string CreateClassRankingStudentKey(string studentName, bool isFemale)
    {
        return $"{(isFemale ? "F" : "M")}|{NormalizeClassRankingStudentName(studentName)}";
    }

    private static string NormalizeClassRankingStudentName(string? studentName)
    {
        if (string.IsNullOrWhiteSpace(studentName))
        {
            return string.Empty;
        }

        return new string(studentName.Where(character => !char.IsWhiteSpace(character)).ToArray()).ToLowerInvariant();
    }

    [RelayCommand]
    private async Task Delete()
    {
        // Does nothing without a selection, and it reloads after deleting so the id-0 learners and
        // the stored grades are reapplied.
        if (SelectedStudent is null) return;
        await _repo.DeleteAsync(SelectedStudent);
        await Load();
    }

    [RelayCommand]
    private async Task Save()
    {
        if (SelectedStudent is null) return;
        // A learner with Id 0 takes the id of the row with her name key, so that row is updated
        // rather than a second one inserted.
        if (SelectedStudent.Id == 0) SelectedStudent.Id = (await _repo.GetAllAsync()).FirstOrDefault(r => CreateClassRankingStudentKey(r.Name, r.IsFemale) == CreateClassRankingStudentKey(SelectedStudent.Name, SelectedStudent.IsFemale))?.Id ?? 0;
        // Reloads after the update so Students reflects the repository and the store is reapplied.
        await _repo.UpdateAsync(SelectedStudent);
        await Load();
    }

    [RelayCommand]
    private async Task Add()
    {
        // Inserts a placeholder learner through the repository, then reloads so it appears with
        // the others.
        var s = new Student { Name = "New Student", Remarks = "Pending" };
        await _repo.AddAsync(s);
        await Load();
    }

    [RelayCommand]
    private void UploadActiveQuarterGrades()
    {
        // Delegates to the active quarter's own upload command and does nothing when no quarter is
        // active.
        QuarterViewModel? activeViewModel = ActiveQuarterView;
        if (activeViewModel is null)
            return;

        activeViewModel.UploadGradesCommand.Execute(null);
    }

    [RelayCommand]
    private async Task UploadNamesForSelectedClassRecord()
    {
        var openFileDialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Upload Student Names",
            Filter = "Excel Files (*.xlsx)|*.xlsx"
        };

        // The file is chosen before the class check, so a missing class is reported only after a
        // file is picked.
        if (openFileDialog.ShowDialog() != true)
            return;

        if (!HasConfiguredClassRecordEntries)
        {
            AppMessageBox.Show(
                "Please add at least one class in Input Data before proceeding in the class record.",
                "No Class Available",
                MessageBoxImage.Warning);
            return;
        }

        string fileName = Path.GetFileName(openFileDialog.FileName);
        int lastClassIndex = ConfiguredClassRecordEntries.Count - 1;
        // An empty selected tab that is the first or the last one takes the names without
        // confirmation. The first tab uses ApplyImportedNamesAcrossAdvisoryClassRecordTabs and the
        // last uses ApplyImportedNamesToAllAdvisoryClassRecordTabs. A null student list does not
        // equal 0, so it takes the confirmed replacement path.
        if (CurrentClassRecordStudents?.Count == 0 &&
            (SelectedClassRecordIndex == 0 || SelectedClassRecordIndex == lastClassIndex))
        {
            SetStudentsBulkUpdateState(true);
            // The finally clears the bulk state, which also bumps StudentListVersion, even if the
            // import throws.
            try
            {
                (int importedRows, int skippedRows) = SelectedClassRecordIndex == 0
                    ? ApplyImportedNamesAcrossAdvisoryClassRecordTabs(openFileDialog.FileName)
                    : ApplyImportedNamesToAllAdvisoryClassRecordTabs(openFileDialog.FileName);

                MarkNamesUploaded();
                ClassRecordStudentRosterChanged?.Invoke(this, EventArgs.Empty);

                string message = $"Student names uploaded successfully from {fileName}.\n\n" +
                                 $"{importedRows} student row(s) imported.";

                if (skippedRows > 0)
                {
                    message += $"\n{skippedRows} row(s) were skipped because their name was missing.";
                }

                AppMessageBox.Show(message, "Upload Complete", MessageBoxImage.Information);
            }
            finally
            {
                SetStudentsBulkUpdateState(false);
            }

            return;
        }

        string classLabel = GetClassRecordDisplayLabel(SelectedClassRecordIndex);
        var confirmResult = AppMessageBox.Show(
            $"This upload will replace the current student list in '{classLabel}'.\n\n" +
            "Any imported grades and highlights related to student identity will be refreshed, while the parsed student names become the active class roster.\n\n" +
            "Do you want to continue?",
            "Confirm Names Replacement",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (confirmResult != MessageBoxResult.Yes)
            return;

        IProgress<int> progress = new Progress<int>(rowNumber =>
        {
        });

        // After a Yes, the selected tab's roster is replaced through ImportStudentNamesAsync.
        await ImportStudentNamesAsync(openFileDialog.FileName, progress);
    }

    [RelayCommand]
    private void DownloadClassRecordNamesTemplate()
    {
        var saveFileDialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Excel Workbook (*.xlsx)|*.xlsx",
            FileName = "CyreDor_Student_Names_Template.xlsx",
            AddExtension = true,
            DefaultExt = ".xlsx"
        };

        if (saveFileDialog.ShowDialog() != true)
            return;

        // Only IOException is handled here, for a locked target file; other exceptions propagate.
        try
        {
            using var workbook = new XLWorkbook();
            WriteClassRecordNamesTemplateWorksheet(workbook.Worksheets.Add("Student Names"), 40);
            workbook.SaveAs(saveFileDialog.FileName);

            AppMessageBox.Show(
                "Student names template downloaded successfully.",
                "Template Downloaded",
                MessageBoxImage.Information,
                saveFileDialog.FileName);
        }
        catch (IOException)
        {
            AppMessageBox.Show(
                "The template file is currently open or locked by another app. Please close the workbook, then try downloading again.",
                "Excel File In Use",
                MessageBoxImage.Warning);
        }
    }

    [RelayCommand]
    private void ExportClassRecord()
    {
        if (!HasConfiguredClassRecordEntries)
        {
            AppMessageBox.Show(
                "Please add at least one class in Input Data before exporting a class record.",
                "No Class Available",
                MessageBoxImage.Warning);
            return;
        }

        // A null current student list is treated as empty and reported as having no students.
        List<Student> classStudents = CurrentClassRecordStudents?.ToList() ?? [];

        if (classStudents.Count == 0)
        {
            AppMessageBox.Show(
                "Please upload names for this class tab before exporting the class record.",
                "No Students Available",
                MessageBoxImage.Warning);
            return;
        }

        ClassRecordEntry selectedEntry = SelectedClassRecordEntry;
        string classLabel = BuildClassRecordExportClassLabel(selectedEntry);

        var saveFileDialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Export Class Record",
            Filter = "Excel Files (*.xlsx)|*.xlsx",
            FileName = SanitizeFileName($"ClassRecord_{AcademicPeriodName}_1_to_3_{classLabel}.xlsx")
        };

        if (saveFileDialog.ShowDialog() != true)
            return;

        try
        {
            // The export returns how many learners did not fit the template's rows, and that count
            // picks the message.
            int hiddenStudents = ExportClassRecordTemplateWorkbook(saveFileDialog.FileName, classStudents, selectedEntry);

            AppMessageBox.Show(
                hiddenStudents > 0
                    ? $"{AcademicPeriodName} 1, {AcademicPeriodName} 2, and {AcademicPeriodName} 3 were exported using the E-Class Record template. {hiddenStudents} learner(s) did not fit in the template row limit."
                    : $"{AcademicPeriodName} 1, {AcademicPeriodName} 2, and {AcademicPeriodName} 3 were exported successfully using the E-Class Record template.",
                "Export Successful",
                MessageBoxImage.Information,
                saveFileDialog.FileName);
        }
        catch (FileNotFoundException)
        {
            AppMessageBox.Show(
                "The E-Class Record template file is missing from the app templates folder.",
                "Template Missing",
                MessageBoxImage.Warning);
        }
        catch (IOException)
        {
            AppMessageBox.Show(
                "The class record file is currently open or locked by another app. Please close the workbook, then try exporting again.",
                "Excel File In Use",
                MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            AppMessageBox.Show(
                $"Unable to export the class record: {ex.Message}",
                "Export Failed",
                MessageBoxImage.Error);
        }
    }
}
