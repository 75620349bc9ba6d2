/*
 * Backs a page that edits two officer lists: class officers, whose names are picked from the
 * advisory student roster, and HRPTA officers, whose fields are not roster-based. The constructor
 * builds fixed fields, restores the current user's stored names, reconciles class officer names
 * with the roster, and then subscribes to every field so each name change refreshes highlights and
 * autosaves both lists. Three positions can gain extra entries whose keys carry an ordinal, and
 * those entries are rebuilt from stored keys on load. The _isRestoring flag stops autosave during
 * bulk writes, and each list can be exported to a Word template.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Application.Services;
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;

namespace CyreDor.Application.ViewModels;

public partial class ClassOfficersViewModel : ObservableObject
{
    /// <summary>
    /// Source of the class label, advisory rows and students, and of the roster, label and
    /// factory-reset events handled below.
    /// </summary>
    private readonly MainViewModel _mainViewModel;
    /// <summary>
    /// True while code writes OfficerName in bulk, so OnOfficerFieldPropertyChanged skips its
    /// highlight refresh and save for each of those writes.
    /// </summary>
    private bool _isRestoring;
    /// <summary>
    /// Result of the most recent SaveState. Callers check it right after saving so they don't
    /// overwrite the failure status with a success message.
    /// </summary>
    private bool _lastSaveFailed;
    /// <summary>
    /// Only these positions can gain extra entries. Matching is case-insensitive, and an added
    /// entry's key is the base key plus "-N" with N above 1, e.g. "pio-2".
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> AddablePositionKeys =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Auditor"] = "auditor",
            ["P.I.O."] = "pio",
            ["Bus. Managers"] = "business-managers"
        };

    /// <summary>
    /// When this is unset, or it returns null, ExportOfficers falls back to
    /// BuildDefaultExportContext.
    /// </summary>
    public Func<OfficialListWordExportContext>? WordExportContextProvider { get; set; }

    public string PageTitle => "Class Officers";
    /// <summary>
    /// Change notifications for this label are relayed from the main view model in
    /// OnMainViewModelPropertyChanged.
    /// </summary>
    public string ClassInfoLabel => _mainViewModel.ClassInfoLabel;

    public ObservableCollection<OfficerFieldViewModel> ClassOfficerFields { get; } = new();
    public ObservableCollection<OfficerFieldViewModel> HrptaOfficerFields { get; } = new();
    /// <summary>
    /// Every field receives this same instance, so RefreshStudentOptions rebuilds it in place
    /// rather than replacing it.
    /// </summary>
    public ObservableCollection<OfficerStudentOptionViewModel> StudentOptions { get; } = new();

    [ObservableProperty]
    private string saveStatus = "Officer details are saved automatically.";

    public ClassOfficersViewModel(MainViewModel mainViewModel)
    {
        _mainViewModel = mainViewModel;
        // Fields must exist before RestoreState fills them and before the roster reconcile runs.
        // Subscribing afterwards keeps these setup writes from triggering per-field saves.
        AddFields();
        RestoreState();
        RefreshStudentOptions();

        // This loop also covers the added entries that RestoreState inserted from stored keys.
        foreach (var field in ClassOfficerFields.Concat(HrptaOfficerFields))
        {
            SubscribeOfficerField(field);
        }

        _mainViewModel.PropertyChanged += OnMainViewModelPropertyChanged;
        _mainViewModel.AdvisoryStudentRosterChanged += OnAdvisoryStudentRosterChanged;
        _mainViewModel.FactoryResetCompleted += ResetState;
    }

    [RelayCommand]
    private void SaveChanges()
    {
        // On failure, SaveState has already set the failure status, so no success message is
        // shown.
        SaveState();
        if (_lastSaveFailed)
        {
            return;
        }

        // Shows the time as, for example, "3:05 PM".
        SaveStatus = $"Officer details saved at {DateTime.Now:h:mm tt}.";
        AppMessageBox.Show(
            "Class Officers and HRPTA Officers were saved successfully.",
            "Officer Details Saved",
            MessageBoxImage.Information);
    }

    [RelayCommand]
    private void ExportClassOfficers()
    {
        ExportOfficers("CLASS OFFICERS", "Class Officers", ClassOfficerFields);
    }

    [RelayCommand]
    private void ExportHrptaOfficers()
    {
        ExportOfficers("HRPTA OFFICERS", "HRPTA Officers", HrptaOfficerFields);
    }

    [RelayCommand]
    private void AddOfficerEntry(OfficerFieldViewModel? sourceField)
    {
        // Ignores a null field, a field in neither list (e.g. one already removed) and a position
        // outside AddablePositionKeys.
        if (sourceField is null ||
            !TryGetFieldCollection(sourceField, out var fields) ||
            !CanAddFieldsForPosition(sourceField.Position))
        {
            return;
        }

        // The new entry keeps the source's position and roster mode, hides its position label and
        // takes the same final flag as the entries EnsureStoredDynamicFields rebuilds on load.
        var newField = new OfficerFieldViewModel(
            BuildNextFieldKey(fields, sourceField.Position),
            sourceField.Position,
            StudentOptions,
            sourceField.IsRosterSelection,
            false,
            true);

        // After inserting, the add action moves to the new last entry of that position, so
        // RefreshFieldActions must run before the save.
        InsertFieldByOrdinal(fields, newField);
        SubscribeOfficerField(newField);
        RefreshFieldActions();
        RefreshAssignmentHighlights();
        SaveState();
        if (!_lastSaveFailed)
        {
            SaveStatus = "All changes saved.";
        }
    }

    [RelayCommand]
    private void RemoveOfficerEntry(OfficerFieldViewModel? sourceField)
    {
        // CanRemoveEntry comes from SetEntryActions, which allows removal only for added entries.
        if (sourceField is null ||
            !sourceField.CanRemoveEntry ||
            !TryGetFieldCollection(sourceField, out var fields))
        {
            return;
        }

        // Unsubscribe first so the detached field can no longer trigger saves.
        sourceField.PropertyChanged -= OnOfficerFieldPropertyChanged;
        fields.Remove(sourceField);
        RefreshFieldActions();
        RefreshAssignmentHighlights();
        SaveState();
        if (!_lastSaveFailed)
        {
            SaveStatus = "All changes saved.";
        }
    }

    private void ExportOfficers(
        string documentTitle,
        string fileNamePrefix,
        IReadOnlyList<OfficerFieldViewModel> fields)
    {
        var exportContext = WordExportContextProvider?.Invoke()
            ?? BuildDefaultExportContext();
        var saveDialog = new SaveFileDialog
        {
            Title = $"Export {fileNamePrefix}",
            Filter = "Word Document (*.docx)|*.docx",
            FileName = BuildExportFileName(fileNamePrefix, exportContext.GradeSection),
            AddExtension = true,
            DefaultExt = ".docx"
        };

        // ShowDialog returns a nullable bool, so a cancelled or closed dialog stops the export
        // here.
        if (saveDialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // The template is looked up in a Templates folder under the application's base
            // directory.
            var templatePath = Path.Combine(AppContext.BaseDirectory,
                "Templates",
                "Class Officers and HRPTA Officers.docx");
            if (!File.Exists(templatePath))
            {
                AppMessageBox.Show(
                    "The Class Officers Word template was not found. Please reinstall CyreDor or restore the template beside the app.",
                    "Template Missing",
                    MessageBoxImage.Warning);
                return;
            }

            // Entries follow collection order, so added entries appear in their inserted slots.
            // ShowPositionLabel lets continuation rows leave the position blank.
            var officerEntries = fields
                .Select(field => new OfficerWordExportEntry(
                    field.Position,
                    field.OfficerName,
                    field.ShowPositionLabel))
                .ToList();
            ClassOfficersWordExportService.ExportFromTemplate(
                saveDialog.FileName,
                templatePath,
                exportContext,
                documentTitle,
                officerEntries);
            AppMessageBox.Show(
                $"{fileNamePrefix} exported successfully to Word.",
                "Export Successful",
                MessageBoxImage.Information,
                saveDialog.FileName);
        }
        catch (IOException)
        {
            // An IOException is reported as a locked or open target file. Every other failure
            // falls to the general handler below.
            AppMessageBox.Show(
                "The Word file is currently open or locked by another app. Please close the document, then try exporting again.",
                "Word File In Use",
                MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            AppMessageBox.Show(
                $"Unable to export {fileNamePrefix}: {ex.Message}",
                "Export Failed",
                MessageBoxImage.Error);
        }
    }

    private OfficialListWordExportContext BuildDefaultExportContext()
    {
        // Uses the class label, the title "Adviser" and empty values for the remaining parts of
        // the context.
        return new OfficialListWordExportContext(
            ClassInfoLabel,
            string.Empty,
            "Adviser",
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty);
    }

    /// <summary>
    /// Example: prefix "Class Officers" with section " 7/Rizal " becomes "Class
    /// Officers_7-Rizal.docx", since the section is trimmed and each invalid file-name character is
    /// replaced with '-'. A blank section gives "Class Officers.docx".
    /// </summary>
    private static string BuildExportFileName(string prefix, string gradeSection)
    {
        var sectionSuffix = string.IsNullOrWhiteSpace(gradeSection)
            ? string.Empty
            : $"_{gradeSection.Trim()}";
        var fileName = $"{prefix}{sectionSuffix}.docx";
        foreach (var invalidCharacter in Path.GetInvalidFileNameChars())
        {
            fileName = fileName.Replace(invalidCharacter, '-');
        }

        return fileName;
    }

    /// <summary>
    /// Continuation rows such as "pio-2" share their position and hide its label. Their key suffix
    /// matters, because GetFieldOrdinal reads "pio-2" as ordinal 2, so the next added P.I.O.
    /// becomes "pio-3". Keys repeat across the two lists but are saved to separate dictionaries.
    /// </summary>
    private void AddFields()
    {
        AddOfficerField(ClassOfficerFields, "president", "President", isRosterSelection: true);
        AddOfficerField(ClassOfficerFields, "vice-president", "Vice President", isRosterSelection: true);
        AddOfficerField(ClassOfficerFields, "secretary", "Secretary", isRosterSelection: true);
        AddOfficerField(ClassOfficerFields, "treasurer", "Treasurer", isRosterSelection: true);
        AddOfficerField(ClassOfficerFields, "auditor", "Auditor", isRosterSelection: true);
        AddOfficerField(ClassOfficerFields, "pio", "P.I.O.", isRosterSelection: true);
        // Peace Officers is not in AddablePositionKeys, so its extra rows are fixed and cannot be
        // extended.
        AddOfficerField(ClassOfficerFields, "pio-2", "P.I.O.", isRosterSelection: true, showPositionLabel: false);
        AddOfficerField(ClassOfficerFields, "business-managers", "Bus. Managers", isRosterSelection: true);
        AddOfficerField(ClassOfficerFields, "business-managers-2", "Bus. Managers", isRosterSelection: true, showPositionLabel: false);
        AddOfficerField(ClassOfficerFields, "peace-officers", "Peace Officers", isRosterSelection: true);
        AddOfficerField(ClassOfficerFields, "peace-officers-2", "Peace Officers", isRosterSelection: true, showPositionLabel: false);
        AddOfficerField(ClassOfficerFields, "peace-officers-3", "Peace Officers", isRosterSelection: true, showPositionLabel: false);

        AddOfficerField(HrptaOfficerFields, "president", "President", isRosterSelection: false);
        AddOfficerField(HrptaOfficerFields, "vice-president", "Vice President", isRosterSelection: false);
        AddOfficerField(HrptaOfficerFields, "secretary", "Secretary", isRosterSelection: false);
        AddOfficerField(HrptaOfficerFields, "treasurer", "Treasurer", isRosterSelection: false);
        AddOfficerField(HrptaOfficerFields, "auditor", "Auditor", isRosterSelection: false);
        AddOfficerField(HrptaOfficerFields, "pio", "P.I.O.", isRosterSelection: false);
        AddOfficerField(HrptaOfficerFields, "business-managers", "Bus. Managers", isRosterSelection: false);
        AddOfficerField(HrptaOfficerFields, "business-managers-2", "Bus. Managers", isRosterSelection: false, showPositionLabel: false);
        // Places the add action on the last fixed entry of each addable position, e.g.
        // "business-managers-2".
        RefreshFieldActions();
    }

    private void AddOfficerField(
        ObservableCollection<OfficerFieldViewModel> fields,
        string key,
        string position,
        bool isRosterSelection,
        bool showPositionLabel = true)
    {
        // Fixed fields pass false as the final flag, so RemoveDynamicFields and the remove action
        // never apply to them.
        fields.Add(new OfficerFieldViewModel(key, position, StudentOptions, isRosterSelection, showPositionLabel, false));
    }

    private void RestoreState()
    {
        var storedState = ClassOfficersStoreService.LoadForCurrentUser();

        _isRestoring = true;
        try
        {
            // Added entries have to be recreated before RestoreFields runs, or their stored names
            // would have no field to land in.
            EnsureStoredDynamicFields(ClassOfficerFields, storedState.ClassOfficers);
            EnsureStoredDynamicFields(HrptaOfficerFields, storedState.HrptaOfficers);
            RestoreFields(ClassOfficerFields, storedState.ClassOfficers);
            RestoreFields(HrptaOfficerFields, storedState.HrptaOfficers);
            RefreshFieldActions();
        }
        finally
        {
            _isRestoring = false;
        }
    }

    private static void RestoreFields(
        IEnumerable<OfficerFieldViewModel> fields,
        IReadOnlyDictionary<string, string> storedValues)
    {
        foreach (var field in fields)
        {
            // A field with no stored value is cleared to an empty string.
            field.OfficerName = storedValues.TryGetValue(field.Key, out var officerName) ? officerName : string.Empty;
        }
    }

    private void OnOfficerFieldPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Reacts only to OfficerName changes, and not to writes made during restore, reconcile or
        // reset.
        if (_isRestoring || e.PropertyName != nameof(OfficerFieldViewModel.OfficerName))
        {
            return;
        }

        RefreshAssignmentHighlights();
        SaveState();
        if (!_lastSaveFailed)
        {
            SaveStatus = "All changes saved.";
        }
    }

    private void OnAdvisoryStudentRosterChanged(object? sender, EventArgs e)
    {
        RefreshStudentOptions();
    }

    /// <summary>
    /// Public entry point for callers outside this class to rebuild the roster options.
    /// </summary>
    public void RefreshRosterOptions()
    {
        RefreshStudentOptions();
    }

    private void OnMainViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.ClassInfoLabel))
        {
            OnPropertyChanged(nameof(ClassInfoLabel));
            return;
        }

        // A change in the student list version rebuilds the roster options, the same as the
        // roster-changed event does.
        if (e.PropertyName == nameof(MainViewModel.StudentListVersion))
        {
            RefreshStudentOptions();
        }
    }

    /// <summary>
    /// Writes a full snapshot of both lists. Any exception marks the save as failed and sets the
    /// failure status. A successful save leaves the status for the caller to set.
    /// </summary>
    private void SaveState()
    {
        try
        {
            ClassOfficersStoreService.SaveForCurrentUser(new ClassOfficersStore
            {
                ClassOfficers = ToStoreDictionary(ClassOfficerFields),
                HrptaOfficers = ToStoreDictionary(HrptaOfficerFields)
            });
            _lastSaveFailed = false;
        }
        catch
        {
            _lastSaveFailed = true;
            SaveStatus = "Unable to save officer details right now.";
        }
    }

    private static Dictionary<string, string> ToStoreDictionary(IEnumerable<OfficerFieldViewModel> fields)
    {
        // A duplicate key within one list makes ToDictionary throw, and SaveState's catch turns
        // that into the failure status.
        return fields.ToDictionary(field => field.Key, field => field.OfficerName);
    }

    /// <summary>
    /// Recreates added entries from stored keys. A key is used only if it parses as an addable key
    /// and no field already has it (case-insensitive). For example, a stored "pio-3" adds a P.I.O.
    /// field after "pio-2". Because fixed "pio" already exists, it is skipped. A stored
    /// "peace-officers-4" is not addable, so it gets no field and its value is not restored.
    /// </summary>
    private void EnsureStoredDynamicFields(
        ObservableCollection<OfficerFieldViewModel> fields,
        IReadOnlyDictionary<string, string> storedValues)
    {
        foreach (var key in storedValues.Keys)
        {
            if (!TryGetAddableKeyInfo(key, out _, out var position, out _) ||
                fields.Any(field => string.Equals(field.Key, key, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            var newField = new OfficerFieldViewModel(
                key,
                position,
                StudentOptions,
                ReferenceEquals(fields, ClassOfficerFields),
                false,
                true);
            InsertFieldByOrdinal(fields, newField);
        }
    }

    private void SubscribeOfficerField(OfficerFieldViewModel field)
    {
        field.PropertyChanged += OnOfficerFieldPropertyChanged;
    }

    private bool TryGetFieldCollection(
        OfficerFieldViewModel sourceField,
        out ObservableCollection<OfficerFieldViewModel> fields)
    {
        // The class officer list is checked first. On false, fields is set to null, and callers
        // return before using it.
        if (ClassOfficerFields.Contains(sourceField))
        {
            fields = ClassOfficerFields;
            return true;
        }

        if (HrptaOfficerFields.Contains(sourceField))
        {
            fields = HrptaOfficerFields;
            return true;
        }

        fields = null!;
        return false;
    }

    private static bool CanAddFieldsForPosition(string position)
    {
        return AddablePositionKeys.ContainsKey(position);
    }

    private static bool TryGetAddablePositionKey(string position, out string baseKey)
    {
        if (AddablePositionKeys.TryGetValue(position, out var key))
        {
            baseKey = key;
            return true;
        }

        baseKey = string.Empty;
        return false;
    }

    /// <summary>
    /// An exact base key gives ordinal 1. The form "base-N" with N above 1 gives N. Example:
    /// "business-managers-2" maps to base "business-managers", position "Bus. Managers" and ordinal
    /// 2, while "pio-1" and "pio-x" match nothing.
    /// </summary>
    private static bool TryGetAddableKeyInfo(string key, out string baseKey, out string position, out int ordinal)
    {
        foreach (var addable in AddablePositionKeys)
        {
            var candidateBaseKey = addable.Value;
            if (string.Equals(key, candidateBaseKey, StringComparison.OrdinalIgnoreCase))
            {
                baseKey = candidateBaseKey;
                position = addable.Key;
                ordinal = 1;
                return true;
            }

            var prefix = candidateBaseKey + "-";
            if (key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(key[prefix.Length..], out var parsedOrdinal) &&
                parsedOrdinal > 1)
            {
                baseKey = candidateBaseKey;
                position = addable.Key;
                ordinal = parsedOrdinal;
                return true;
            }
        }

        baseKey = string.Empty;
        position = string.Empty;
        ordinal = 0;
        return false;
    }

    /// <summary>
    /// A position outside the addable map gets a random 32-character hex key. Otherwise the key
    /// uses the highest ordinal among fields of that position plus one: with "pio" (1) and "pio-2"
    /// (2) present, it returns "pio-3". With none present it returns "pio".
    /// </summary>
    private static string BuildNextFieldKey(IEnumerable<OfficerFieldViewModel> fields, string position)
    {
        if (!TryGetAddablePositionKey(position, out var baseKey))
        {
            return Guid.NewGuid().ToString("N");
        }

        var maxOrdinal = fields
            .Where(field => string.Equals(field.Position, position, StringComparison.OrdinalIgnoreCase))
            .Select(GetFieldOrdinal)
            .DefaultIfEmpty(0)
            .Max();

        return FormatFieldKey(baseKey, maxOrdinal + 1);
    }

    private static string FormatFieldKey(string baseKey, int ordinal)
    {
        // Ordinal 1 is written as the bare base key, matching the fixed first entry.
        return ordinal > 1 ? $"{baseKey}-{ordinal}" : baseKey;
    }

    private static int GetFieldOrdinal(OfficerFieldViewModel field)
    {
        // Keys that are not addable, such as "president" or a random hex key, count as ordinal 1.
        return TryGetAddableKeyInfo(field.Key, out _, out _, out var ordinal) ? ordinal : 1;
    }

    /// <summary>
    /// Inserts after the last field of the same position whose ordinal is not higher, and stops
    /// before the first one that is higher. Example: with "pio" at index 5 and "pio-2" at 6,
    /// "pio-3" goes to index 7, ahead of Bus. Managers. If no field shares the position, the new
    /// field is appended.
    /// </summary>
    private static void InsertFieldByOrdinal(
        ObservableCollection<OfficerFieldViewModel> fields,
        OfficerFieldViewModel newField)
    {
        var ordinal = GetFieldOrdinal(newField);
        var insertIndex = fields.Count;
        for (var index = 0; index < fields.Count; index++)
        {
            var field = fields[index];
            if (!string.Equals(field.Position, newField.Position, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (GetFieldOrdinal(field) > ordinal)
            {
                insertIndex = index;
                break;
            }

            insertIndex = index + 1;
        }

        fields.Insert(insertIndex, newField);
    }

    private void RefreshFieldActions()
    {
        UpdateFieldActions(ClassOfficerFields);
        UpdateFieldActions(HrptaOfficerFields);
    }

    /// <summary>
    /// The add action is enabled only on the last field of an addable position. Removal is allowed
    /// only for added entries.
    /// </summary>
    private static void UpdateFieldActions(IReadOnlyList<OfficerFieldViewModel> fields)
    {
        for (var index = 0; index < fields.Count; index++)
        {
            var field = fields[index];
            var isLatestPosition = !fields.Skip(index + 1)
                .Any(nextField => string.Equals(nextField.Position, field.Position, StringComparison.OrdinalIgnoreCase));
            field.SetEntryActions(
                CanAddFieldsForPosition(field.Position) && isLatestPosition,
                field.IsDynamicEntry);
        }
    }

    /// <summary>
    /// Takes a snapshot of class officer names, then rebuilds the options with an empty-valued "Not
    /// Assigned" first, followed by roster names. Only when the roster is non-empty are names
    /// missing from it cleared. An empty roster keeps existing assignments, and HRPTA names are
    /// never touched here.
    /// </summary>
    private void RefreshStudentOptions()
    {
        var classOfficerFields = ClassOfficerFields.ToList();
        var previousAssignments = classOfficerFields.ToDictionary(field => field, field => field.OfficerName);
        var studentNames = GetOfficerRosterStudentNames();

        var hasStudentNames = studentNames.Count > 0;
        var allowedNames = new HashSet<string>(studentNames, StringComparer.CurrentCultureIgnoreCase);
        // Saves the caller's flag so a call made during a restore keeps it set afterwards.
        var isRestoringPreviousState = _isRestoring;
        _isRestoring = true;
        try
        {
            StudentOptions.Clear();
            StudentOptions.Add(new OfficerStudentOptionViewModel(string.Empty, "Not Assigned"));
            foreach (var studentName in studentNames)
            {
                StudentOptions.Add(new OfficerStudentOptionViewModel(studentName, studentName));
            }

            if (hasStudentNames)
            {
                foreach (var field in classOfficerFields)
                {
                    var previousAssignment = previousAssignments[field];
                    // Matching uses the current culture and ignores case, and the stored spelling
                    // is kept. For example, "santos, ana" stays as it is if the roster lists
                    // "Santos, Ana".
                    field.OfficerName = allowedNames.Contains(previousAssignment)
                        ? previousAssignment
                        : string.Empty;
                }
            }
        }
        finally
        {
            _isRestoring = isRestoringPreviousState;
        }

        RefreshAssignmentHighlights();

        // Saves once, and only outside a restore and only if some name actually changed. A change
        // of case alone does not count.
        if (!isRestoringPreviousState && classOfficerFields.Any(field =>
                !string.Equals(
                    previousAssignments[field],
                    field.OfficerName,
                    StringComparison.CurrentCultureIgnoreCase)))
        {
            SaveState();
        }
    }

    /// <summary>
    /// Advisory rows take priority. The full student list is used only when no advisory row yields
    /// a name. Either way, names are de-duplicated ignoring case and sorted.
    /// </summary>
    private List<string> GetOfficerRosterStudentNames()
    {
        var rosterEntries = _mainViewModel.AdvisoryStudentRows
            .Select(row => BuildAdvisoryStudentName(
                row.LastName,
                row.FirstName,
                row.MiddleInitial,
                row.SourceStudent?.Name))
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        if (rosterEntries.Count > 0)
        {
            return rosterEntries;
        }

        return _mainViewModel.Students
            .Select(student => (student.Name ?? string.Empty).Trim())
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Example: ("Santos", "Ana", "M.") gives "Santos, Ana M.", and ("", "Ana", "") gives "Ana".
    /// When both last and first names are blank, the trimmed fallback name is used.
    /// </summary>
    private static string BuildAdvisoryStudentName(
        string? lastName,
        string? firstName,
        string? middleInitial,
        string? fallbackName)
    {
        var cleanLastName = (lastName ?? string.Empty).Trim();
        var cleanFirstName = (firstName ?? string.Empty).Trim();
        var cleanMiddleInitial = (middleInitial ?? string.Empty).Trim().TrimEnd('.');

        if (string.IsNullOrWhiteSpace(cleanLastName) && string.IsNullOrWhiteSpace(cleanFirstName))
        {
            return (fallbackName ?? string.Empty).Trim();
        }

        var baseName = string.IsNullOrWhiteSpace(cleanLastName)
            ? cleanFirstName
            : string.IsNullOrWhiteSpace(cleanFirstName)
                ? cleanLastName
                : $"{cleanLastName}, {cleanFirstName}";

        return string.IsNullOrWhiteSpace(cleanMiddleInitial)
            ? baseName
            : $"{baseName} {cleanMiddleInitial}.";
    }

    /// <summary>
    /// Groups trimmed class officer names (ignoring case) to their distinct positions. An option
    /// held as President and Treasurer shows "President / Treasurer", colored by the first position
    /// found. Options with no assignment get an empty label and the default color.
    /// </summary>
    private void RefreshAssignmentHighlights()
    {
        var assignments = ClassOfficerFields
            .Select(field => new { Name = field.OfficerName?.Trim() ?? string.Empty, field.Position })
            .Where(assignment => !string.IsNullOrWhiteSpace(assignment.Name))
            .GroupBy(assignment => assignment.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group.Select(assignment => assignment.Position).Distinct().ToList(),
                StringComparer.CurrentCultureIgnoreCase);

        foreach (var option in StudentOptions)
        {
            if (!string.IsNullOrWhiteSpace(option.Name) &&
                assignments.TryGetValue(option.Name, out var positions))
            {
                option.AssignedPosition = string.Join(" / ", positions);
                option.AssignedPositionColor = GetPositionBadgeColor(positions[0]);
            }
            else
            {
                option.AssignedPosition = string.Empty;
                option.AssignedPositionColor = "#2F9BB0";
            }
        }
    }

    /// <summary>
    /// Unlisted positions use the same default color as unassigned options.
    /// </summary>
    private static string GetPositionBadgeColor(string position) => position switch
    {
        "President" => "#C47714",
        "Vice President" => "#3E66B5",
        "Secretary" => "#7652B5",
        "Treasurer" => "#16856F",
        "Auditor" => "#B54E72",
        "P.I.O." => "#D05B35",
        "Bus. Managers" => "#267C98",
        "Peace Officers" => "#596C7D",
        _ => "#2F9BB0"
    };

    /// <summary>
    /// Runs after a factory reset. Added entries are removed and every name is cleared with
    /// autosave suppressed, and the store is reset instead of being saved.
    /// </summary>
    private void ResetState()
    {
        _isRestoring = true;
        try
        {
            RemoveDynamicFields(ClassOfficerFields);
            RemoveDynamicFields(HrptaOfficerFields);

            foreach (var field in ClassOfficerFields.Concat(HrptaOfficerFields))
            {
                field.OfficerName = string.Empty;
            }

            ClassOfficersStoreService.ResetForCurrentUser();
            RefreshFieldActions();
            RefreshAssignmentHighlights();
            SaveStatus = "Officer details were reset.";
        }
        finally
        {
            _isRestoring = false;
        }
    }

    private void RemoveDynamicFields(ObservableCollection<OfficerFieldViewModel> fields)
    {
        // The list is copied first so fields can be removed from the collection while iterating
        // over the copy. Each one is unsubscribed before removal.
        foreach (var field in fields.Where(field => field.IsDynamicEntry).ToList())
        {
            field.PropertyChanged -= OnOfficerFieldPropertyChanged;
            fields.Remove(field);
        }
    }
}
