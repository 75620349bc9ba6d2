/*
 * Keeps the main view model's derived properties in step with its student and class-record
 * collections, and persists per-student ranking grades in a per-user store. Change handlers
 * re-raise dependent property notifications, bump version counters and re-wire entry listeners.
 * Grades move between Students and the store through RestoreClassRankingGradeState and
 * SaveClassRankingGradeState, matched by id or by a gender-plus-name key. Final grades from
 * matching class records are written into ranking subject slots, then the state is saved and the
 * views refreshed. Relay commands reload through the repository after each change, and export or
 * template downloads go through save dialogs.
 */
using System.IO;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Application.Collections;
using CyreDor.Application.Services;
using CyreDor.Core.Interfaces;
using CyreDor.Core.Models;
namespace CyreDor.Application.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Any add, remove or reset in the current class-record student list re-raises the property
    /// itself and bumps StudentListVersion, so bindings that watch the version re-read the list.
    /// </summary>
    private void OnCurrentClassRecordStudentsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        OnPropertyChanged(nameof(CurrentClassRecordStudents));
        // Incremented on every change rather than set, so each change gives a new value even when
        // several arrive in a row.
        StudentListVersion++;
    }

    /// <summary>
    /// Keeps a PropertyChanged subscription on exactly the entries that were added, and drops it
    /// from removed ones, so edits inside an entry reach OnClassRecordEntryPropertyChanged.
    /// </summary>
    private void OnClassRecordEntriesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems is not null)
        {
            foreach (var oldItem in e.OldItems.Cast<ClassRecordEntry>())
            {
                // Unsubscribing first means a removed entry no longer drives this view model's
                // notifications.
                oldItem.PropertyChanged -= OnClassRecordEntryPropertyChanged;
            }
        }

        if (e.NewItems is not null)
        {
            foreach (var newItem in e.NewItems.Cast<ClassRecordEntry>())
            {
                newItem.PropertyChanged += OnClassRecordEntryPropertyChanged;
            }
        }

        OnPropertyChanged(nameof(HasClassRecordEntries));
        OnPropertyChanged(nameof(ClassRecordHeaderContextText));
        RefreshSubjectTeacherRecordLinkCode();

        // The configured entry list is rebuilt only when ShouldRefreshConfiguredClassRecordEntries
        // accepts this change; the selected index is clamped afterwards because removals can
        // shrink the list below it.
        if (ShouldRefreshConfiguredClassRecordEntries(e))
        {
            RefreshConfiguredClassRecordEntries();
        }

        OnPropertyChanged(nameof(CanAddMoreClasses));
        EnsureSelectedClassRecordIndexInRange();
    }

    /// <summary>
    /// Routes a change inside one class-record entry to the notifications and refreshes it affects:
    /// identity fields for any entry, component and assessment fields only for the selected entry.
    /// </summary>
    private void OnClassRecordEntryPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        OnPropertyChanged(nameof(HasClassRecordEntries));
        OnPropertyChanged(nameof(CanAddMoreClasses));

        // Subject, grade level or section changes alter how the entry is labelled and matched, so
        // the configured list, legacy fields and every header text built from them are refreshed
        // together.
        if (e.PropertyName is nameof(ClassRecordEntry.SubjectName)
            or nameof(ClassRecordEntry.GradeLevel)
            or nameof(ClassRecordEntry.SectionName))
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

        // Skipped while _isApplyingClassRecordComponentSettings is set, so writes made while
        // settings are being applied do not re-trigger the notify-and-apply step for the same
        // entry.
        if (!_isApplyingClassRecordComponentSettings
            && sender is ClassRecordEntry entry
            && ReferenceEquals(SelectedClassRecordEntry, entry)
            && e.PropertyName is nameof(ClassRecordEntry.Component1Name)
                or nameof(ClassRecordEntry.Component2Name)
                or nameof(ClassRecordEntry.Component3Name)
                or nameof(ClassRecordEntry.Component1Percentage)
                or nameof(ClassRecordEntry.Component2Percentage)
                or nameof(ClassRecordEntry.Component3Percentage))
        {
            NotifyClassRecordComponentSettingsChanged();
            // Header rows take the new percentages only for the selected entry; edits to other
            // entries wait until they are selected.
            ApplyClassRecordComponentPercentagesToHeaderRows();
        }

        // Assessment weight changes are not gated by the applying flag, so they notify even while
        // component settings are being applied.
        if (sender is ClassRecordEntry assessmentEntry
            && ReferenceEquals(SelectedClassRecordEntry, assessmentEntry)
            && e.PropertyName is nameof(ClassRecordEntry.AssessmentSt1Percentage)
                or nameof(ClassRecordEntry.AssessmentSt2Percentage)
                or nameof(ClassRecordEntry.AssessmentTePercentage))
        {
            NotifyClassRecordAssessmentWeightsChanged();
        }

        if (!_isApplyingClassRecordComponentSettings
            && sender is ClassRecordEntry subComponentEntry
            && ReferenceEquals(SelectedClassRecordEntry, subComponentEntry)
            && e.PropertyName is nameof(ClassRecordEntry.Component1SubComponentsEnabled)
                or nameof(ClassRecordEntry.Component2SubComponentsEnabled)
                or nameof(ClassRecordEntry.Component3SubComponentsEnabled)
                or nameof(ClassRecordEntry.Component1SubComponents)
                or nameof(ClassRecordEntry.Component2SubComponents)
                or nameof(ClassRecordEntry.Component3SubComponents))
        {
            NotifyClassRecordComponentSettingsChanged();
            // Bumping ClassRecordAssessmentWeightsVersion tells bindings keyed on the version that
            // sub-component layout changed, even though no weight value did.
            ClassRecordAssessmentWeightsVersion++;
        }
    }

    /// <summary>
    /// After any roster change, tagging selections for students no longer present are pruned before
    /// the advisory rows and counts are rebuilt, and empty class-record tabs are then seeded from
    /// the new roster.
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
    /// Relays two quarter view properties to the main view model; HasUploadedGradeData returns
    /// early because it only affects sort button visibility.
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
    /// Sets the names flag and raises AdvisoryStudentRosterChanged so listeners re-read the roster.
    /// </summary>
    private void MarkNamesUploaded()
    {
        HasUploadedNames = true;
        AdvisoryStudentRosterChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// StudentListVersion is bumped only when a bulk update ends, so list consumers refresh once
    /// for the whole batch instead of per item.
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
    /// Restore runs before Save: stored grades are first copied onto imported students matched by
    /// id or name, then the store is rewritten from the new roster alone, so stored entries for
    /// students not in it are dropped.
    /// </summary>
    private void ReplaceStudentsForAllViews(IReadOnlyList<Student> importedStudents)
    {
        // Students are sorted alphabetically before the range replacement, so every view sees the
        // same order.
        Students.ReplaceRange(SortStudentsAlphabetically(importedStudents));
        RestoreClassRankingGradeState();
        SaveClassRankingGradeState();
        // Clearing the selection avoids keeping a student that is no longer in the replaced list.
        SelectedStudent = null;
        OnPropertyChanged(nameof(CanShowEditButton));
        OnPropertyChanged(nameof(CanShowAddStudentButton));
        AdvisoryStudentRosterChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Applies edits made to advisory student profiles: capacity is ensured per student, the list
    /// is optionally re-sorted, the names flag is recomputed, the state is saved and both roster
    /// events are raised.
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

        // Recomputed from the roster, so removing every named student turns the flag back off.
        HasUploadedNames = Students.Any(HasStudentName);
        ApplyNamesUploadStateToQuarterViews();
        SaveClassRankingGradeState();
        RefreshAllQuarterViews();
        AdvisoryStudentRosterChanged?.Invoke(this, EventArgs.Empty);
        ClassRecordStudentRosterChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Reloads every student from the repository, then layers stored ranking grades and linked
    /// class-record final grades on top before refreshing the views.
    /// </summary>
    [RelayCommand]
    private async Task Load()
    {
        var data = await _repo.GetAllAsync();
        Students.Clear();
        foreach (var item in data)
        {
            Students.Add(item);
        }

        RestoreClassRankingGradeState();
        // Runs after the restore, so class-record grades overwrite stored values in matching
        // subject slots.
        ApplyLinkedClassRecordFinalGradesToClassRanking();
        RefreshAllQuarterViews();
    }

    /// <summary>
    /// Shared quarter data changes are saved first, so refreshed views and the store agree.
    /// </summary>
    private void OnQuarterSharedDataChanged()
    {
        SaveClassRankingGradeState();
        RefreshAllQuarterViews();
    }

    /// <summary>
    /// Reloads the per-user store and copies stored grades, highlights, status, final and remarks
    /// onto each current student; students with no stored match keep their values.
    /// </summary>
    private void RestoreClassRankingGradeState()
    {
        _classRankingStore = ClassRankingStoreService.LoadForCurrentUser();

        // With nothing stored, only the uploaded-grade flags are recomputed from the current
        // students.
        if (_classRankingStore.Students.Count == 0)
        {
            RefreshClassRankingUploadedGradeFlags();
            return;
        }

        // Only positive ids are indexed; when several stored records share an id, Last keeps the
        // one saved last.
        var storedStudentsById = _classRankingStore.Students
            .Where(student => student.StudentId > 0)
            .GroupBy(student => student.StudentId)
            .ToDictionary(group => group.Key, group => group.Last());

        // Name keys ignore case, so stored names that differ only in case fall into one group,
        // again keeping the last.
        var storedStudentsByKey = _classRankingStore.Students
            .GroupBy(student => CreateClassRankingStudentKey(student.StudentName, student.IsFemale), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Last(), StringComparer.OrdinalIgnoreCase);

        foreach (var student in Students)
        {
            ClassRankingStudentStore? storedStudent = null;

            if (student.Id > 0)
            {
                storedStudentsById.TryGetValue(student.Id, out storedStudent);
            }

            // The id lookup wins; the gender-plus-name key is tried only when the id is not
            // positive or not found. For example, a female student named Ab Cd with no stored id
            // match is looked up as F|abcd.
            storedStudent ??= storedStudentsByKey.GetValueOrDefault(CreateClassRankingStudentKey(student.Name, student.IsFemale));

            if (storedStudent is null)
            {
                continue;
            }

            CopyClassRankingGrades(storedStudent.Q1, student.Q1);
            CopyClassRankingGrades(storedStudent.Q2, student.Q2);
            CopyClassRankingGrades(storedStudent.Q3, student.Q3);
            CopyClassRankingGrades(storedStudent.Q4, student.Q4);
            // A new dictionary is built so the student and the store do not share one instance.
            student.HighlightedCells = new Dictionary<string, bool>(storedStudent.HighlightedCells, StringComparer.OrdinalIgnoreCase);
            student.Status = storedStudent.Status ?? string.Empty;
            student.StatusQuarter = storedStudent.StatusQuarter ?? string.Empty;
            student.Final = storedStudent.Final;
            student.Remarks = storedStudent.Remarks ?? string.Empty;
        }

        RefreshClassRankingUploadedGradeFlags();
    }

    /// <summary>
    /// Rebuilds the whole store from the current roster, keeping only students with a name, then
    /// saves it and recomputes the uploaded-grade flags.
    /// </summary>
    private void SaveClassRankingGradeState()
    {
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
                    HighlightedCells = new Dictionary<string, bool>(student.HighlightedCells, StringComparer.OrdinalIgnoreCase)
                })
                .ToList()
        };

        ClassRankingStoreService.SaveForCurrentUser(_classRankingStore);
        RefreshClassRankingUploadedGradeFlags();
    }

    private void ApplyLinkedClassRecordFinalGradesToClassRanking()
    {
        if (!LinkMatchingClassRecordFinalGradesToClassRanking())
        {
            return;
        }

        // Saving and refreshing happen only when at least one subject grade actually changed.
        SaveClassRankingGradeState();
        RefreshAllQuarterViews();
    }

    /// <summary>
    /// Writes the final grade of each matching class-record student into the subject slot of the
    /// matching ranking student, for each configured period up to four; returns true if any slot
    /// changed.
    /// </summary>
    private bool LinkMatchingClassRecordFinalGradesToClassRanking()
    {
        // Returns false without changes when there are no configured entries, no students, or a
        // blank active grade level or section after normalising.
        if (!HasConfiguredClassRecordEntries || Students.Count == 0)
        {
            return false;
        }

        var activeGradeLevel = NormalizeClassMatchKey(NormalizeGradeLevelText(GradeLevel));
        var activeSectionName = NormalizeClassMatchKey(SectionName);
        if (string.IsNullOrWhiteSpace(activeGradeLevel)
            || string.IsNullOrWhiteSpace(activeSectionName))
        {
            return false;
        }

        // Called before any class-record values are read for the loop below.
        CaptureClassRecordRuntimeState(SelectedClassRecordIndex);

        var rankingStudentLookup = CreateClassRankingStudentLookup();
        if (rankingStudentLookup.Count == 0)
        {
            return false;
        }

        // Clamped to the range 0 to 4: a configured count of 6 gives 4, and -1 gives 0.
        var quarterCount = Math.Min(4, Math.Max(0, ConfiguredQuarterCount));
        var changed = false;

        for (var classIndex = 0; classIndex < ConfiguredClassRecordEntries.Count; classIndex++)
        {
            var entry = ConfiguredClassRecordEntries[classIndex];
            if (!IsMatchingAdvisoryClass(entry, activeGradeLevel, activeSectionName))
            {
                continue;
            }

            // Entries whose subject is not found in the subject list are skipped, since there is
            // no slot to write into.
            var subjectIndex = FindSubjectIndexByName(entry.SubjectName);
            if (subjectIndex < 0)
            {
                continue;
            }

            foreach (var classStudent in GetClassRecordStudentsForPicker(classIndex))
            {
                var rankingStudent = FindMatchingClassRankingStudent(rankingStudentLookup, classStudent);
                if (rankingStudent is null)
                {
                    continue;
                }

                for (var quarterIndex = 0; quarterIndex < quarterCount; quarterIndex++)
                {
                    var quarterPrefix = GetClassRecordQuarterPrefix(quarterIndex);
                    var values = GetClassRecordStudentValuesForQuarter(classStudent, quarterIndex);
                    EnsureClassRecordValuesLayout(values);

                    var additionalGrade = GetAppliedClassRecordAdditionalGrade(classStudent, quarterPrefix);
                    var finalGrade = CalculateClassRecordFinalGrade(
                        classStudent,
                        quarterPrefix,
                        values,
                        additionalGrade);

                    // The non-short-circuit |= calls SetClassRankingSubjectGrade for every period
                    // even after a change is seen, so no grade is skipped.
                    changed |= SetClassRankingSubjectGrade(rankingStudent, quarterIndex, subjectIndex, finalGrade);
                }
            }
        }

        return changed;
    }

    /// <summary>
    /// Indexes each named student under every distinct identity key twice, once prefixed with its
    /// gender letter and once with an asterisk as a gender-free fallback.
    /// </summary>
    private Dictionary<string, Student> CreateClassRankingStudentLookup()
    {
        var lookup = new Dictionary<string, Student>(StringComparer.OrdinalIgnoreCase);

        foreach (var student in Students.Where(HasStudentName))
        {
            foreach (var matchKey in CreateStudentIdentityMatchKeys(student).Where(key => !string.IsNullOrWhiteSpace(key)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var genderKey = student.IsFemale ? "F" : "M";
                // TryAdd keeps the first student for a key, so later students with the same key
                // are not reachable through it.
                lookup.TryAdd($"{genderKey}|{matchKey}", student);
                lookup.TryAdd($"*|{matchKey}", student);
            }
        }

        return lookup;
    }

    /// <summary>
    /// Tries all of the student's identity keys with the exact gender prefix before any gender-free
    /// key, so a same-gender match always wins over a cross-gender one.
    /// </summary>
    private static Student? FindMatchingClassRankingStudent(
        IReadOnlyDictionary<string, Student> rankingStudentLookup,
        Student classRecordStudent)
    {
        var matchKeys = CreateStudentIdentityMatchKeys(classRecordStudent)
            .Where(key => !string.IsNullOrWhiteSpace(key))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        var genderKey = classRecordStudent.IsFemale ? "F" : "M";
        foreach (var matchKey in matchKeys)
        {
            if (rankingStudentLookup.TryGetValue($"{genderKey}|{matchKey}", out var exactGenderMatch))
            {
                return exactGenderMatch;
            }
        }

        foreach (var matchKey in matchKeys)
        {
            if (rankingStudentLookup.TryGetValue($"*|{matchKey}", out var fallbackMatch))
            {
                return fallbackMatch;
            }
        }

        return null;
    }

    /// <summary>
    /// Yields up to four candidate keys in order: display name, Name, last-first-middle and
    /// first-middle-last; the two composed forms are added only when a last or first name is
    /// present.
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
    /// Trims, upper-cases and keeps only letters and digits, so "  Ab-Cd 2 " becomes "ABCD2"; null
    /// gives an empty key, which callers filter out.
    /// </summary>
    private static string NormalizeStudentIdentityMatchKey(string value)
    {
        var filtered = (value ?? string.Empty)
            .Trim()
            .ToUpperInvariant()
            .Where(character => char.IsLetterOrDigit(character))
            .ToArray();

        return new string(filtered);
    }

    /// <summary>
    /// Writes one subject grade into a student's period list, growing the list to at least
    /// subjectIndex + 1 entries; index 3 needs four slots.
    /// </summary>
    private static bool SetClassRankingSubjectGrade(Student student, int quarterIndex, int subjectIndex, double? grade)
    {
        var quarterValues = GetClassRecordStudentValuesForQuarter(student, quarterIndex);
        EnsureCollectionSize(quarterValues, subjectIndex + 1);

        // Non-null grades are clamped to 0 to 100 and rounded to two places away from zero: -5
        // gives 0 and 87.125 gives 87.13. A null grade clears the slot.
        double? normalizedGrade = grade is null
            ? null
            : Math.Round(Math.Clamp(grade.Value, 0, 100), 2, MidpointRounding.AwayFromZero);

        // Returning false for an unchanged value lets callers skip saving and refreshing.
        if (EqualityComparer<double?>.Default.Equals(quarterValues[subjectIndex], normalizedGrade))
        {
            return false;
        }

        quarterValues[subjectIndex] = normalizedGrade;
        return true;
    }

    /// <summary>
    /// Replaces the store with an empty one and saves it; student objects in memory are not touched
    /// here.
    /// </summary>
    private void ResetClassRankingGradeState()
    {
        _classRankingStore = new ClassRankingStore();
        ClassRankingStoreService.SaveForCurrentUser(_classRankingStore);
        RefreshClassRankingUploadedGradeFlags();
    }

    /// <summary>
    /// Each quarter view's flag is true when any student has at least one non-null grade in the
    /// matching list, Q1 to Q4.
    /// </summary>
    private void RefreshClassRankingUploadedGradeFlags()
    {
        Q1View.HasUploadedGradeData = Students.Any(student => HasAnyClassRankingGrade(student.Q1));
        Q2View.HasUploadedGradeData = Students.Any(student => HasAnyClassRankingGrade(student.Q2));
        Q3View.HasUploadedGradeData = Students.Any(student => HasAnyClassRankingGrade(student.Q3));
        Q4View.HasUploadedGradeData = Students.Any(student => HasAnyClassRankingGrade(student.Q4));
    }

    private static bool HasAnyClassRankingGrade(IEnumerable<double?> grades) =>
        grades.Any(grade => grade.HasValue);

    /// <summary>
    /// Replaces the target's contents with the source's in order, keeping the same collection
    /// instance so bindings to it stay attached.
    /// </summary>
    private static void CopyClassRankingGrades(
        IReadOnlyList<double?> source,
        ObservableCollection<double?> target)
    {
        target.Clear();

        foreach (var grade in source)
        {
            target.Add(grade);
        }
    }

    /// <summary>
    /// Builds the store's fallback key, a gender letter and the normalised name, for example
    /// F|abcd.
    /// </summary>
    private static string CreateClassRankingStudentKey(string? studentName, bool isFemale) =>
        $"{(isFemale ? "F" : "M")}|{NormalizeClassRankingStudentName(studentName)}";

    /// <summary>
    /// Removes all whitespace and lower-cases, so "Ab Cd" and "abcd" match; punctuation is kept,
    /// unlike the identity keys above.
    /// </summary>
    private static string NormalizeClassRankingStudentName(string? studentName)
    {
        if (string.IsNullOrWhiteSpace(studentName))
        {
            return string.Empty;
        }

        var filtered = studentName.Where(character => !char.IsWhiteSpace(character)).ToArray();
        return new string(filtered).ToLowerInvariant();
    }
    /// <summary>
    /// Each of these repository commands reloads afterwards, so Students is rebuilt and stored
    /// ranking state is reapplied.
    /// </summary>
    [RelayCommand]
    private async Task Delete()
    {
        if (SelectedStudent == null) return;
        await _repo.DeleteAsync(SelectedStudent);
        await Load();
    }

    [RelayCommand]
    private async Task Save()
    {
        if (SelectedStudent == null) return;
        await _repo.UpdateAsync(SelectedStudent);
        await Load();
    }

    [RelayCommand]
    private async Task Add()
    {
        await _repo.AddAsync(new Student { Name = "New Student", Remarks = "Pending" });
        await Load();
    }

	/// <summary>
	/// Forwards to the upload command of whichever quarter view is active; does nothing when none
	/// is.
	/// </summary>
	[RelayCommand]
	private void UploadActiveQuarterGrades()
	{
		var activeQuarterView = ActiveQuarterView;
		if (activeQuarterView == null)
		{
			return;
		}

		activeQuarterView.UploadGradesCommand.Execute(null);
	}

	/// <summary>
	/// Runs the name upload on Q1View for the selected class record, after checking that the
	/// selected index lies within the configured entries.
	/// </summary>
	[RelayCommand]
	private async Task UploadNamesForSelectedClassRecord()
	{
		if (!HasConfiguredClassRecordEntries)
		{
			return;
		}

		var classRecordIndex = SelectedClassRecordIndex;
		if (classRecordIndex < 0 || classRecordIndex >= ConfiguredClassRecordEntries.Count)
		{
			return;
		}

		var previousIndex = SelectedClassRecordIndex;
		if (classRecordIndex != previousIndex)
		{
			CaptureClassRecordRuntimeState(previousIndex);
			ApplyClassRecordRuntimeState(classRecordIndex);
		}

		var shouldRestorePreviousSelection = classRecordIndex != previousIndex;
		// The finally block runs whether the upload completes or throws.
		try
		{
			await Q1View.UploadNamesCommand.ExecuteAsync(null);
		}
		finally
		{
			if (shouldRestorePreviousSelection)
			{
				CaptureClassRecordRuntimeState(classRecordIndex);
				ApplyClassRecordRuntimeState(previousIndex);
			}
		}
	}

	/// <summary>
	/// Asks for a save path, writes a single-sheet names workbook there, and reports success; a
	/// cancelled dialog writes nothing.
	/// </summary>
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
		{
			return;
		}

		try
		{
			using var workbook = new ClosedXML.Excel.XLWorkbook();
			var worksheet = workbook.Worksheets.Add("Student Names");
			WriteClassRecordNamesTemplateWorksheet(worksheet, 40, null);
			workbook.SaveAs(saveFileDialog.FileName);

			AppMessageBox.Show(
				"Student names template downloaded successfully.",
				"Template Downloaded",
				System.Windows.MessageBoxImage.Information,
				saveFileDialog.FileName);
		}
		catch (IOException)
		{
			AppMessageBox.Show(
				"The template file is currently open or locked by another app. Please close the workbook, then try downloading again.",
				"Excel File In Use",
				System.Windows.MessageBoxImage.Warning);
		}
	}

    /// <summary>
    /// Exports the selected class tab's students to an Excel workbook built from a template, after
    /// checking that a class and at least one student exist.
    /// </summary>
    [RelayCommand]
    private void ExportClassRecord()
    {
        if (!HasConfiguredClassRecordEntries)
        {
            AppMessageBox.Show(
                "Please add at least one class in Input Data before exporting a class record.",
                "No Class Available",
                System.Windows.MessageBoxImage.Warning);
            return;
        }

        // A null student list is treated as empty, so the no-students message is shown instead of
        // an exception.
        var studentsToExport = CurrentClassRecordStudents?.ToList() ?? [];
        if (studentsToExport.Count == 0)
        {
            AppMessageBox.Show(
                "Please upload names for this class tab before exporting the class record.",
                "No Students Available",
                System.Windows.MessageBoxImage.Warning);
            return;
        }

        var classRecordEntry = SelectedClassRecordEntry;
        var classLabel = BuildClassRecordExportClassLabel(classRecordEntry);
        var saveFileDialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Export Class Record",
            Filter = "Excel Files (*.xlsx)|*.xlsx",
            FileName = SanitizeFileName($"ClassRecord_{AcademicPeriodName}_1_to_3_{classLabel}.xlsx")
        };

        if (saveFileDialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // The returned count is the number of students that did not fit in the template's
            // rows; above zero, the success message reports it.
            var remainingStudentCount = ExportClassRecordTemplateWorkbook(
                saveFileDialog.FileName,
                studentsToExport,
                classRecordEntry);

            AppMessageBox.Show(
                remainingStudentCount > 0
                    ? $"{AcademicPeriodName} 1, {AcademicPeriodName} 2, and {AcademicPeriodName} 3 were exported using the E-Class Record template. {remainingStudentCount} learner(s) did not fit in the template row limit."
                    : $"{AcademicPeriodName} 1, {AcademicPeriodName} 2, and {AcademicPeriodName} 3 were exported successfully using the E-Class Record template.",
                "Export Successful",
                System.Windows.MessageBoxImage.Information,
                saveFileDialog.FileName);
        }
        catch (FileNotFoundException)
        {
            AppMessageBox.Show(
                "The E-Class Record template file is missing from the app templates folder.",
                "Template Missing",
                System.Windows.MessageBoxImage.Warning);
        }
        catch (IOException)
        {
            AppMessageBox.Show(
                "The class record file is currently open or locked by another app. Please close the workbook, then try exporting again.",
                "Excel File In Use",
                System.Windows.MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            AppMessageBox.Show(
                $"Unable to export the class record: {ex.Message}",
                "Export Failed",
                System.Windows.MessageBoxImage.Error);
        }
    }
}
