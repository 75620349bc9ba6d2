/*
 * Shows a Phil-IRI Form 1A class screening sheet: the user picks a class, the learners of that
 * class from the main view model become score rows, and those rows are merged with any scores
 * saved earlier. The store is loaded once per user when the view model is built, changed in place,
 * and written back in full after any edit to header fields or row scores. Changes to the class
 * list or selection in the main view model trigger a full Refresh, which rebuilds the class
 * options and then reloads rows. The _isLoadingClass flag silences row events and saves while rows
 * or header fields are being set in bulk.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Application.Services;

namespace CyreDor.Application.ViewModels;

public sealed partial class PhilIriViewModel : ObservableObject
{
    private const int LiteralMaxScore = 7;
    private const int InferentialMaxScore = 7;
    private const int CriticalMaxScore = 6;
    private const int TotalMaxScore = 20;
    /// <summary>
    /// PassingScore and TotalMaxScore are shown to the user through BenchmarkNote.
    /// </summary>
    private const int PassingScore = 14;

    private readonly MainViewModel _mainViewModel;
    private readonly ProfileViewModel _profileViewModel;
    /// <summary>
    /// The whole per-user store; SaveCurrentClass changes one class entry inside it and then saves
    /// all of it.
    /// </summary>
    private PhilIriStore _store;
    /// <summary>
    /// While true, OnStudentRowPropertyChanged and SaveCurrentClass return at once, so bulk updates
    /// do not save or recount once per change.
    /// </summary>
    private bool _isLoadingClass;

    public PhilIriViewModel(MainViewModel mainViewModel, ProfileViewModel profileViewModel)
    {
        _mainViewModel = mainViewModel;
        _profileViewModel = profileViewModel;
        _store = PhilIriStoreService.LoadForCurrentUser();

        _mainViewModel.PropertyChanged += OnMainViewModelPropertyChanged;
        _mainViewModel.ConfiguredClassRecordEntries.CollectionChanged += OnClassOptionsChanged;

        // The handlers are attached before this first load, so changes made in the main view model
        // from now on reload this sheet.
        Refresh();
    }

    public string PageTitle => "Phil-IRI";

    public string PageSubtitle => "Phil-IRI Form 1A class screening record based on the official student list.";

    public string FormTitle => "Talaan ng Pangkatang Pagtatasa ng Klase (TPPK)";

    public string FormSubtitle => "Phil-IRI Form 1A";

    public ObservableCollection<PhilIriClassOption> ClassOptions { get; } = new();

    public ObservableCollection<PhilIriStudentRow> StudentRows { get; } = new();

    [ObservableProperty]
    private PhilIriClassOption? selectedClass;

    [ObservableProperty]
    private string schoolName = string.Empty;

    [ObservableProperty]
    private string division = string.Empty;

    [ObservableProperty]
    private string teacherName = string.Empty;

    [ObservableProperty]
    private string assessmentLevel = string.Empty;

    [ObservableProperty]
    private DateTime? assessmentDate = DateTime.Today;

    [ObservableProperty]
    private string statusText = "Choose a class to begin Phil-IRI Form 1A.";

    [ObservableProperty]
    private bool isSettingsPopupOpen;

    public int TotalStudentCount => StudentRows.Count;

    public int TestedStudentCount => StudentRows.Count(row => row.HasTakenTest);

    public int BelowBenchmarkCount => StudentRows.Count(row => row.IsBelowBenchmark);

    public int AtOrAboveBenchmarkCount => StudentRows.Count(row => row.IsAtOrAboveBenchmark);

    public string TestedCountText => $"{TestedStudentCount} / {TotalStudentCount}";

    public string BelowBenchmarkCountText => BelowBenchmarkCount.ToString(CultureInfo.CurrentCulture);

    public string AtOrAboveBenchmarkCountText => AtOrAboveBenchmarkCount.ToString(CultureInfo.CurrentCulture);

    /// <summary>
    /// With the constants above this reads "total mark ≥ 14/20".
    /// </summary>
    public string BenchmarkNote => $"Learners with total mark ≥ {PassingScore}/{TotalMaxScore} are marked as not needing Phil-IRI.";

    public string SetupSummaryText
    {
        get
        {
            if (SelectedClass is null)
            {
                return "No class selected";
            }

            // Reads, for example, "Grade 4 • Mar 3, 2025" style parts; blank values fall back to
            // their labels, such as "Assessment Level" or "Date".
            return $"{SelectedClass.DisplayName} • {AssessmentLevelDisplayText} • {AssessmentDateDisplayText}";
        }
    }

    public string DetailsSummaryText => $"{SchoolDisplayText} • {DivisionDisplayText} • {TeacherDisplayText}";

    public string SchoolDisplayText => FirstText(SchoolName, "School Name");

    public string DivisionDisplayText => FirstText(Division, "Division");

    public string TeacherDisplayText => FirstText(TeacherName, "Teacher");

    public string AssessmentLevelDisplayText => FirstText(AssessmentLevel, "Assessment Level");

    /// <summary>
    /// A null date shows the label "Date" instead of a formatted value.
    /// </summary>
    public string AssessmentDateDisplayText => AssessmentDate?.ToString("MMM d, yyyy", CultureInfo.CurrentCulture) ?? "Date";

    public bool HasStudents => StudentRows.Count > 0;

    /// <summary>
    /// These hints hold visibility names as plain strings, and the two always hold opposite values.
    /// </summary>
    public string EmptyStateVisibilityHint => HasStudents ? "Collapsed" : "Visible";

    public string GridVisibilityHint => HasStudents ? "Visible" : "Collapsed";

    [RelayCommand]
    private void OpenSettings() => IsSettingsPopupOpen = true;

    [RelayCommand]
    private void CloseSettings() => IsSettingsPopupOpen = false;

    [RelayCommand]
    public void Refresh()
    {
        RefreshClassOptions();
        LoadSelectedClass();
    }

    [RelayCommand]
    private void MarkAllTested()
    {
        // With the flag set, each row's change event is ignored, so the counts refresh once and
        // the store is saved once, after the loop.
        _isLoadingClass = true;
        try
        {
            foreach (var row in StudentRows)
            {
                row.HasTakenTest = true;
            }
        }
        finally
        {
            _isLoadingClass = false;
        }

        RefreshCounts();
        // This save runs only after the flag has been reset in the finally block; while the flag
        // is set, SaveCurrentClass would return without doing anything.
        SaveCurrentClass();
    }

    [RelayCommand]
    private void ClearScores()
    {
        _isLoadingClass = true;
        try
        {
            foreach (var row in StudentRows)
            {
                // Clearing sets all three score parts to null as well, so a cleared row keeps no
                // scores from before.
                row.HasTakenTest = false;
                row.LiteralCorrect = null;
                row.InferentialCorrect = null;
                row.CriticalCorrect = null;
            }
        }
        finally
        {
            _isLoadingClass = false;
        }

        RefreshCounts();
        SaveCurrentClass();
    }

    partial void OnSelectedClassChanged(PhilIriClassOption? value)
    {
        OnPropertyChanged(nameof(SetupSummaryText));
        // Each change of selection rebuilds the rows from the new class's roster and saved data.
        LoadSelectedClass();
    }

    partial void OnSchoolNameChanged(string value)
    {
        OnPropertyChanged(nameof(SchoolDisplayText));
        OnPropertyChanged(nameof(DetailsSummaryText));
        // During LoadSelectedClass this save does nothing, because either _isLoadingClass is set
        // or no class is selected.
        SaveCurrentClass();
    }

    partial void OnDivisionChanged(string value)
    {
        OnPropertyChanged(nameof(DivisionDisplayText));
        OnPropertyChanged(nameof(DetailsSummaryText));
        SaveCurrentClass();
    }

    partial void OnTeacherNameChanged(string value)
    {
        OnPropertyChanged(nameof(TeacherDisplayText));
        OnPropertyChanged(nameof(DetailsSummaryText));
        SaveCurrentClass();
    }

    partial void OnAssessmentLevelChanged(string value)
    {
        OnPropertyChanged(nameof(AssessmentLevelDisplayText));
        OnPropertyChanged(nameof(SetupSummaryText));
        SaveCurrentClass();
    }

    partial void OnAssessmentDateChanged(DateTime? value)
    {
        OnPropertyChanged(nameof(AssessmentDateDisplayText));
        OnPropertyChanged(nameof(SetupSummaryText));
        SaveCurrentClass();
    }

    private void RefreshClassOptions()
    {
        // The class key is read before Clear so the same class can be chosen again after the
        // options are rebuilt.
        var previousKey = SelectedClass?.ClassKey;

        ClassOptions.Clear();

        for (var index = 0; index < _mainViewModel.ConfiguredClassRecordEntries.Count; index++)
        {
            var entry = _mainViewModel.ConfiguredClassRecordEntries[index];
            ClassOptions.Add(new PhilIriClassOption(index, entry));
        }

        // The selection is chosen in this order: the option with the same ClassKey (ordinal
        // match), then the option at the main view model's selected index, then the first option,
        // and null when there are no options.
        SelectedClass = ClassOptions.FirstOrDefault(option => string.Equals(option.ClassKey, previousKey, StringComparison.Ordinal))
                       ?? ClassOptions.FirstOrDefault(option => option.ClassIndex == _mainViewModel.SelectedClassRecordIndex)
                       ?? ClassOptions.FirstOrDefault();
    }

    private void LoadSelectedClass()
    {
        var option = SelectedClass;

        // Listeners are removed before Clear so the old rows no longer call back into this view
        // model.
        DetachRowListeners();
        StudentRows.Clear();

        if (option is null)
        {
            // With no class, the header falls back to profile defaults; no save happens here,
            // because SaveCurrentClass needs a selected class.
            SchoolName = GetDefaultSchoolName();
            Division = GetDefaultDivision();
            TeacherName = GetDefaultTeacherName();
            AssessmentLevel = string.Empty;
            AssessmentDate = DateTime.Today;
            StatusText = "No class is configured yet. Add a class in Input Data first.";
            RefreshCounts();
            return;
        }

        _isLoadingClass = true;
        try
        {
            // A class seen for the first time has no store entry yet; createIfMissing is false, so
            // this is null and every field below falls back to a default.
            var classStore = GetClassStore(option.ClassKey, createIfMissing: false);

            SchoolName = FirstText(classStore?.SchoolName, GetDefaultSchoolName());
            Division = FirstText(classStore?.Division, GetDefaultDivision());
            TeacherName = FirstText(classStore?.TeacherName, GetDefaultTeacherName());
            // When no saved level exists, the level defaults to the grade level text of the class
            // option.
            AssessmentLevel = FirstText(classStore?.AssessmentLevel, option.GradeLevelText);
            AssessmentDate = classStore?.AssessmentDate ?? DateTime.Today;

            // Saved students are indexed by key without regard to case; when two keys differ only
            // in case, the first one wins. For example, "F:ana" and "f:ana" become one entry.
            var savedRows = (classStore?.Students ?? [])
                .GroupBy(student => student.StudentKey, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    group => group.Key,
                    group => group.First(),
                    StringComparer.OrdinalIgnoreCase);

            // Learners with no Name, LastName or FirstName are dropped, so row numbers count only
            // named learners.
            var students = _mainViewModel.GetClassRecordStudentsForPicker(option.ClassIndex)
                .Where(HasStudentName)
                .ToList();

            for (var rowIndex = 0; rowIndex < students.Count; rowIndex++)
            {
                var student = students[rowIndex];
                var rowKey = BuildStudentKey(student);
                // A learner with no saved entry gets a null savedRow and starts with an empty row.
                savedRows.TryGetValue(rowKey, out var savedRow);

                StudentRows.Add(new PhilIriStudentRow(
                    rowIndex + 1,
                    rowKey,
                    BuildStudentDisplayName(student),
                    student.IsFemale,
                    savedRow));
            }
        }
        finally
        {
            _isLoadingClass = false;
        }

        AttachRowListeners();
        RefreshCounts();

        StatusText = StudentRows.Count == 0
            ? $"No uploaded learners for {option.DisplayName}. Upload names in Student Entry first."
            : $"Loaded {StudentRows.Count} learner{(StudentRows.Count == 1 ? string.Empty : "s")} for {option.DisplayName}.";

        // Saving here writes the merged result: the store's student list is replaced by the
        // current rows, so saved learners who are no longer on the roster are dropped, and a store
        // entry is created for a new class.
        SaveCurrentClass();
    }

    private void AttachRowListeners()
    {
        foreach (var row in StudentRows)
        {
            // Removing the handler before adding it means a row never holds it twice, even when
            // this method runs more than once for the same rows.
            row.PropertyChanged -= OnStudentRowPropertyChanged;
            row.PropertyChanged += OnStudentRowPropertyChanged;
        }
    }

    private void DetachRowListeners()
    {
        foreach (var row in StudentRows)
        {
            row.PropertyChanged -= OnStudentRowPropertyChanged;
        }
    }

    private void OnStudentRowPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_isLoadingClass)
        {
            return;
        }

        // Only the test flag and the three score parts affect counts or the saved data; any other
        // row property change is ignored.
        if (e.PropertyName is nameof(PhilIriStudentRow.HasTakenTest)
                or nameof(PhilIriStudentRow.LiteralCorrect)
                or nameof(PhilIriStudentRow.InferentialCorrect)
                or nameof(PhilIriStudentRow.CriticalCorrect))
        {
            RefreshCounts();
            SaveCurrentClass();
        }
    }

    private void OnMainViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Any of these three changes rebuilds both the class options and the rows.
        if (e.PropertyName is nameof(MainViewModel.SelectedClassRecordIndex)
            or nameof(MainViewModel.CurrentClassRecordStudents)
            or nameof(MainViewModel.HasConfiguredClassRecordEntries))
        {
            Refresh();
        }
    }

    private void OnClassOptionsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        Refresh();
    }

    private void RefreshCounts()
    {
        OnPropertyChanged(nameof(TotalStudentCount));
        OnPropertyChanged(nameof(TestedStudentCount));
        OnPropertyChanged(nameof(BelowBenchmarkCount));
        OnPropertyChanged(nameof(AtOrAboveBenchmarkCount));
        OnPropertyChanged(nameof(TestedCountText));
        OnPropertyChanged(nameof(BelowBenchmarkCountText));
        OnPropertyChanged(nameof(AtOrAboveBenchmarkCountText));
        OnPropertyChanged(nameof(HasStudents));
        OnPropertyChanged(nameof(EmptyStateVisibilityHint));
        OnPropertyChanged(nameof(GridVisibilityHint));
        // Every derived count and visibility property is raised at once, because all of them are
        // computed from StudentRows when they are read.
        RefreshLevelLegends();
    }

    private void SaveCurrentClass()
    {
        if (_isLoadingClass || SelectedClass is null)
        {
            return;
        }

        // Saving creates the class entry if needed, so after the first save, later loads find the
        // saved header and scores.
        var classStore = GetClassStore(SelectedClass.ClassKey, createIfMissing: true);
        if (classStore is null)
        {
            return;
        }

        classStore.SchoolName = SchoolName?.Trim() ?? string.Empty;
        classStore.Division = Division?.Trim() ?? string.Empty;
        classStore.TeacherName = TeacherName?.Trim() ?? string.Empty;
        classStore.AssessmentLevel = AssessmentLevel?.Trim() ?? string.Empty;
        classStore.AssessmentDate = AssessmentDate;
        // The student list is rebuilt from the rows each time rather than merged, so the store
        // always matches the rows currently shown, in the same order.
        classStore.Students = StudentRows
            .Select(row => new PhilIriStudentStore
            {
                StudentKey = row.StudentKey,
                StudentName = row.StudentName,
                IsFemale = row.IsFemale,
                HasTakenTest = row.HasTakenTest,
                LiteralCorrect = row.LiteralCorrect,
                InferentialCorrect = row.InferentialCorrect,
                CriticalCorrect = row.CriticalCorrect
            })
            .ToList();

        PhilIriStoreService.SaveForCurrentUser(_store);
    }

    private PhilIriClassStore? GetClassStore(string classKey, bool createIfMissing)
    {
        // This makes Classes non-null, so the lookup and Add below can rely on it.
        _store.Classes ??= [];

        // Keys are compared without regard to case here.
        var item = _store.Classes.FirstOrDefault(existing => string.Equals(existing.ClassKey, classKey, StringComparison.OrdinalIgnoreCase));
        if (item is not null || !createIfMissing)
        {
            // When createIfMissing is false and no entry exists, this returns null, and callers
            // must handle that.
            return item;
        }

        item = new PhilIriClassStore { ClassKey = classKey };
        _store.Classes.Add(item);
        return item;
    }

    private string GetDefaultSchoolName() => FirstText(_profileViewModel.SchoolName);

    private string GetDefaultDivision() => FirstText(_profileViewModel.Division);

    private string GetDefaultTeacherName()
    {
        // Collapses the double space left when FirstName or LastName is missing. An all-blank name
        // becomes an empty string.
        var fullName = $"{_profileViewModel.FirstName} {_profileViewModel.LastName}"
            .Replace("  ", " ")
            .Trim();

        return FirstText(fullName);
    }

    private static string FirstText(params string?[] values)
    {
        // Returns the first value that is not blank after trimming, or an empty string. For
        // example, FirstText(null, "  ", " Grade 4 ") gives "Grade 4", and an empty argument list
        // gives "".
        return values.Select(value => value?.Trim() ?? string.Empty)
            .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
    }

    private static bool HasStudentName(Core.Models.Student student)
    {
        // A learner counts as named if any one of the three name fields has text.
        return !string.IsNullOrWhiteSpace(student.Name)
               || !string.IsNullOrWhiteSpace(student.LastName)
               || !string.IsNullOrWhiteSpace(student.FirstName);
    }

    private static string BuildStudentDisplayName(Core.Models.Student student)
    {
        // A non-blank full Name always takes priority over the separate name parts.
        if (!string.IsNullOrWhiteSpace(student.Name))
        {
            return student.Name.Trim();
        }

        // Dots are stripped from the middle initial before a single dot is added, so "B" and "B."
        // both become " B.".
        var middle = string.IsNullOrWhiteSpace(student.MiddleInitial)
            ? string.Empty
            : " " + student.MiddleInitial.Trim().Trim('.') + ".";

        // For example, LastName "Cruz", FirstName "Ana" and MiddleInitial "b." give "Cruz, Ana
        // b.".
        var givenNames = (student.FirstName + middle).Trim();
        if (!string.IsNullOrWhiteSpace(student.LastName) && !string.IsNullOrWhiteSpace(givenNames))
        {
            return student.LastName.Trim() + ", " + givenNames;
        }

        // When only one name part exists, that part is used; when there are no parts at all, the
        // result is "Learner".
        return FirstText(student.LastName, student.FirstName, "Learner");
    }

    private static string BuildStudentKey(Core.Models.Student student)
    {
        // A positive Id gives a key that stays the same, such as "id:42", even when the learner's
        // name changes.
        if (student.Id > 0)
        {
            return $"id:{student.Id}";
        }

        // Every character that is not a letter or digit becomes '-', and the dashes at the ends
        // are trimmed. For example, "Cruz, Ana B." becomes "cruz--ana-b".
        var normalizedName = new string(BuildStudentDisplayName(student)
                .ToLowerInvariant()
                .Select(character => char.IsLetterOrDigit(character) ? character : '-')
                .ToArray())
            .Trim('-');

        // The result is "f:cruz--ana-b" for a female learner. Because this key is built from the
        // name and sex, changing either one means the saved scores no longer match the learner.
        return (student.IsFemale ? "f" : "m") + ":" + normalizedName;
    }
}
