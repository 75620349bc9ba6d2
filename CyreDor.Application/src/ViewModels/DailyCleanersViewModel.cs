/*
 * Keeps a weekday cleaning roster and dated attendance records for each class context. It loads
 * them once through the store service and writes them back after each edit. Refresh picks the
 * class record by context key, reconciles it with the current roster, and rebuilds Learners,
 * Groups and AttendanceRows in that order. Callbacks handed to each row then push edits into that
 * same record and save. Context changes from the main and profile view models are merged into one
 * background-priority dispatcher refresh. A failed load makes the page read-only, and Save then
 * does nothing.
 */
using System.IO;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Core.Models;
using CyreDor.Application.Services;

namespace CyreDor.Application.ViewModels;

/// <summary>
/// ViewModel for the Daily Cleaners page.
/// </summary>
/// <remarks>
/// Re-evaluates as the underlying context (advisory roster, grade level, section,
/// school and school year) changes.
/// </remarks>
public sealed partial class DailyCleanersViewModel : ObservableObject
{
    private readonly Func<IReadOnlyList<Student>> rosterProvider;
    private readonly Func<DailyCleanersContext> contextProvider;
    private readonly DailyCleanersStoreService persistence;
    /// <summary>
    /// The whole persisted store, keyed by context key; Reset replaces it with an empty one after
    /// deleting the file.
    /// </summary>
    private DailyCleanersStore store = new();
    /// <summary>
    /// The record for contextKey, and the same object held in store.Classes, so edits made through
    /// it are included when store is saved.
    /// </summary>
    private DailyCleanersClassRecord current = new();
    /// <summary>
    /// The day record behind the drawer; it is written into current.Attendance under the date key
    /// only when a row is changed or unmarked rows are marked present.
    /// </summary>
    private DailyCleanersDayRecord? attendance;
    /// <summary>
    /// The key Refresh last loaded; handlers compare it with the live key and rebuild instead of
    /// writing, so one class's edits never land in another's record.
    /// </summary>
    private string contextKey = string.Empty;
    /// <summary>
    /// True while rows are rebuilt or set in bulk, so row callbacks return early instead of
    /// regrouping and saving once per row.
    /// </summary>
    private bool refreshing;
    /// <summary>
    /// Limits pending dispatcher refreshes to one.
    /// </summary>
    private bool refreshQueued;
    /// <summary>
    /// Until Refresh has run once, QueueRefresh ignores change events.
    /// </summary>
    private bool initialized;
    private readonly MainViewModel? main;
    /// <summary>
    /// Set when loading or resetting fails; it blocks saving and all editing.
    /// </summary>
    private bool readOnly;
    public string PageTitle => "Daily Cleaners";
    public string PageSubtitle => contextProvider().Subtitle;

    public ObservableCollection<DailyCleanerLearnerRow> Learners { get; } = [];
    public ObservableCollection<DailyCleanersGroup> Groups { get; } = [];
    public ObservableCollection<DailyCleanerAttendanceRow> AttendanceRows { get; } = [];
    public IReadOnlyList<string> Weekdays => DailyCleanersSchedule.Weekdays;
    public IReadOnlyList<string> AttendanceStatuses => DailyCleanersSchedule.Statuses;

    [ObservableProperty]
    private DateTime? selectedDate = DateTime.Today;

    [ObservableProperty]
    private bool isEditingGroups;

    [ObservableProperty]
    private bool isAttendanceOpen;

    [ObservableProperty]
    private string saveStatus = string.Empty;

    [ObservableProperty]
    private bool hasSaveError;

    public bool CanEdit => !readOnly;
    public bool HasLearners => Learners.Count > 0;
    public bool IsEmpty => !HasLearners;
    public bool HasAttendanceRows => AttendanceRows.Count > 0;
    /// <summary>
    /// DayIndex -1 means not assigned; with 5 learners of whom 3 have a weekday, this reads "3 of 5
    /// assigned".
    /// </summary>
    public string LearnerCountLabel => $"{Learners.Count(row => row.DayIndex >= 0)} of {Learners.Count} assigned";
    public string EditGroupsLabel => IsEditingGroups ? "Done editing" : "Assign members";
    public string AttendanceTitle => SelectedDate is null ? "Choose an attendance date" : SelectedDate.Value.ToString("dddd, MMMM d, yyyy");

    public int PresentCount => AttendanceRows.Count(row => row.Status == "Present");
    public int AbsentCount => AttendanceRows.Count(row => row.Status == "Absent");
    public int ExcusedCount => AttendanceRows.Count(row => row.Status == "Excused");
    public int NotRecordedCount => AttendanceRows.Count(row => row.Status == "Not recorded");
    public string AttendanceSummary => $"Present: {PresentCount}   ·   Absent: {AbsentCount}   ·   Excused: {ExcusedCount}   ·   Not recorded: {NotRecordedCount}";
    /// <summary>
    /// Checks run in order: no date, a weekend date (day index below zero), no cleaners for that
    /// weekday, no stored record under the date key, otherwise a saved record.
    /// </summary>
    public string AttendanceHint => SelectedDate is null
        ? "Select a date to record cleaning attendance."
        : DailyCleanersSchedule.DayIndex(SelectedDate.Value) < 0
            ? "No cleaners are scheduled on weekends. Choose a Monday to Friday date."
            : AttendanceRows.Count == 0
                ? "No learners are assigned to this weekday. Use Assign members to add cleaners."
                : !current.Attendance.ContainsKey(DailyCleanersSchedule.DateKey(SelectedDate.Value))
                    ? "Record attendance for this weekday's cleaners. Changes are saved automatically."
                    : "Saved attendance roster for this date. Later grouping changes do not alter this record.";

    /// <summary>
    /// Reads the roster and context lazily from the main and profile view models, so every Refresh
    /// sees their values at that moment.
    /// </summary>
    public DailyCleanersViewModel(MainViewModel main, ProfileViewModel profile)
        : this(() => main.Students.ToList(), () => new(profile.SchoolId, profile.SchoolYear, main.GradeLevel, main.SectionName), DailyCleanersStoreService.ForCurrentUser())
    {
        this.main = main;
        main.AdvisoryStudentRosterChanged += (_, _) => QueueRefresh();
        main.PropertyChanged += (_, args) =>
        {
            // IsBulkUpdatingStudents is watched so that when a bulk update ends, the refresh
            // skipped during it is queued.
            if (args.PropertyName is nameof(main.StudentListVersion) or nameof(main.GradeLevel) or nameof(main.SectionName) or nameof(main.IsBulkUpdatingStudents))
                QueueRefresh();
        };
        profile.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName is nameof(profile.SchoolId) or nameof(profile.SchoolYear))
                QueueRefresh();
        };
        // After a factory reset, the persisted file is deleted and the page rebuilt from an empty
        // store.
        main.FactoryResetCompleted += Reset;
    }

    public DailyCleanersViewModel(
        Func<IReadOnlyList<Student>> rosterProvider,
        Func<DailyCleanersContext> contextProvider,
        DailyCleanersStoreService persistence)
    {
        this.rosterProvider = rosterProvider;
        this.contextProvider = contextProvider;
        this.persistence = persistence;

        // Only I/O, access and JSON errors are caught; the page then stays read-only with the
        // empty store, and any other exception propagates.
        try
        {
            store = persistence.Load();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            readOnly = true;
            SaveStatus = "Daily Cleaners records could not be loaded. The existing file has been left untouched.";
        }
    }

    private void QueueRefresh()
    {
        // Returns before first use, when a refresh is already pending, or during a bulk student
        // update.
        if (!initialized || refreshQueued || main?.IsBulkUpdatingStudents == true) return;
        refreshQueued = true;
        // Falls back to the calling thread's dispatcher when there is no current Application.
        var dispatcher = System.Windows.Application.Current?.Dispatcher ?? System.Windows.Threading.Dispatcher.CurrentDispatcher;
        dispatcher.BeginInvoke(new Action(() =>
        {
            // The flag is cleared before Refresh runs, so changes raised during the refresh can
            // queue another one.
            refreshQueued = false;
            Refresh();
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Rebuild the learner list from the current advisory roster while
    /// preserving saved assignments by stable student identity.
    /// </summary>
    public void Refresh()
    {
        // Skipped during bulk updates; the queued refresh after the update catches up.
        if (main?.IsBulkUpdatingStudents == true) return;
        initialized = true;
        var context = contextProvider();
        contextKey = context.Key;
        // A context seen for the first time gets an empty record added to the store, so later
        // edits are saved under its key.
        if (!store.Classes.TryGetValue(contextKey, out current!))
            store.Classes[contextKey] = current = new DailyCleanersClassRecord();

        // Reconcile returns the rows to show and reports whether it altered the saved record; that
        // change is saved at the end.
        var rows = DailyCleanersSchedule.Reconcile(current, rosterProvider(), out var changed);
        refreshing = true;
        try
        {
            Learners.Clear();
            foreach (var assignment in rows)
                Learners.Add(new DailyCleanerLearnerRow(assignment, OnGroupChanged));
            // Leaves edit mode when there are no learners, because ToggleGroupEditing cannot run
            // then to leave it.
            if (Learners.Count == 0)
                IsEditingGroups = false;
            RefreshGroups();
            RefreshAttendance();
        }
        finally
        {
            refreshing = false;
        }

        OnPropertyChanged(nameof(PageSubtitle));
        OnPropertyChanged(nameof(HasLearners));
        OnPropertyChanged(nameof(IsEmpty));
        ToggleGroupEditingCommand.NotifyCanExecuteChanged();
        // Saves only when reconciliation changed something, so a plain rebuild does not rewrite
        // the file.
        if (changed && !readOnly)
            Save();
    }

    /// <summary>
    /// Group learners by their current weekday value; every weekday
    /// group always renders so each has a visible "add member" affordance.
    /// </summary>
    private void RefreshGroups()
    {
        // One shared list of unassigned rows is handed to every group as its add-member choices.
        var unassigned = Learners.Where(row => row.DayIndex == -1).ToList();
        Groups.Clear();
        // Builds one group per weekday in schedule order, with the weekday's position as its day
        // index, including groups with no members.
        for (var dayIndex = 0; dayIndex < Weekdays.Count; dayIndex++)
            Groups.Add(new DailyCleanersGroup(Weekdays[dayIndex], dayIndex,
                Learners.Where(row => row.DayIndex == dayIndex).ToList(), unassigned, AssignMember));
        OnPropertyChanged(nameof(LearnerCountLabel));
        ClearGroupsCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Move a learner between groups from the add-member dialog.
    /// </summary>
    private void AssignMember(DailyCleanerLearnerRow row, int dayIndex)
    {
        // Ignores the request when editing is off, the row is no longer listed, or the class
        // context has switched since the last Refresh.
        if (!CanEdit || !Learners.Contains(row) || contextProvider().Key != contextKey) return;
        row.DayIndex = dayIndex;
    }

    private void OnGroupChanged(DailyCleanerLearnerRow row)
    {
        // Returns during rebuilds, in read-only mode, and for stale rows from a previous rebuild.
        if (refreshing || readOnly || !Learners.Contains(row)) return;
        var context = contextProvider();
        if (context.Key != contextKey)
        {
            Refresh(); // page left for another class after this row was live; never write across contexts
            return;
        }
        // Attendance is rebuilt after regrouping because AttendanceFor is given the current
        // assignments.
        RefreshGroups();
        RefreshAttendance();
        // Attendance is a point-in-time roster snapshot, so only grouping edits
        // flow through this path; historical records stay untouched.
        Save();
    }

    partial void OnSelectedDateChanged(DateTime? value) => RefreshAttendance();
    partial void OnIsEditingGroupsChanged(bool value) => OnPropertyChanged(nameof(EditGroupsLabel));

    /// <summary>Open the right-side attendance drawer for the current date.</summary>
    [RelayCommand] private void OpenAttendance() => IsAttendanceOpen = true;

    /// <summary>Close the attendance drawer without changing saved records.</summary>
    [RelayCommand] private void CloseAttendance() => IsAttendanceOpen = false;

    /// <summary>Rebuild the editable attendance roster for the selected school date.</summary>
    private void RefreshAttendance()
    {
        AttendanceRows.Clear();
        // With no date there is no day record, so the drawer shows no rows.
        attendance = SelectedDate is null
            ? null
            : DailyCleanersSchedule.AttendanceFor(current,
                Learners.Select(row => row.Assignment).ToList(), SelectedDate.Value);
        if (attendance is not null)
            foreach (var learner in attendance.Learners)
                AttendanceRows.Add(new DailyCleanerAttendanceRow(AttendanceRows.Count + 1, learner, OnAttendanceChanged));
        NotifyAttendance();
    }

    /// <summary>Persist one row change without mutating any other date's record.</summary>
    private void OnAttendanceChanged(DailyCleanerAttendanceRow row)
    {
        if (refreshing || readOnly || !AttendanceRows.Contains(row) || SelectedDate is null || attendance is null) return;
        if (contextProvider().Key != contextKey)
        {
            Refresh();
            return;
        }
        // Stores the shown day record under the selected date's key, which makes it the saved
        // roster for that date.
        current.Attendance[DailyCleanersSchedule.DateKey(SelectedDate.Value)] = attendance;
        NotifyAttendance();
        Save();
    }

    /// <summary>Notify header, summary, and convenience-command state together.</summary>
    private void NotifyAttendance()
    {
        OnPropertyChanged(nameof(AttendanceTitle));
        OnPropertyChanged(nameof(AttendanceSummary));
        OnPropertyChanged(nameof(PresentCount));
        OnPropertyChanged(nameof(AbsentCount));
        OnPropertyChanged(nameof(ExcusedCount));
        OnPropertyChanged(nameof(NotRecordedCount));
        OnPropertyChanged(nameof(AttendanceHint));
        OnPropertyChanged(nameof(HasAttendanceRows));
        MarkUnmarkedPresentCommand.NotifyCanExecuteChanged();
    }

    private bool CanManageGroups() => CanEdit && HasLearners;

    /// <summary>Toggle between read mode and the explicit group-editing state.</summary>
    [RelayCommand(CanExecute = nameof(CanManageGroups))]
    private void ToggleGroupEditing() => IsEditingGroups = !IsEditingGroups;

    /// <summary>
    /// Reads current.Assignments rather than Learners, so it holds whenever the record has any
    /// learner with a weekday.
    /// </summary>
    private bool CanClearGroups() => CanEdit && current.Assignments.Any(row => row.DayIndex >= 0);

    /// <summary>Confirm before moving all learners back to Not Assigned.</summary>
    [RelayCommand(CanExecute = nameof(CanClearGroups))]
    private void ClearGroups()
    {
        // Rechecks the guard and the context, since the command can run without a fresh CanExecute
        // check.
        if (!CanClearGroups() || contextProvider().Key != contextKey) return;
        if (!AppMessageBox.ShowChoice("Clear the weekday assignments for this class? Saved attendance will be kept.", "Clear Daily Cleaners groups", "Clear groups", "Keep groups", System.Windows.MessageBoxImage.Question))
            return;
        // Every assignment goes back to -1; Refresh then rebuilds groups and attendance from the
        // cleared record before the explicit save.
        foreach (var row in current.Assignments)
            row.DayIndex = -1;
        Refresh();
        Save();
    }

    private bool CanMarkUnmarkedPresent() => CanEdit && AttendanceRows.Any(row => row.Status == "Not recorded");

    /// <summary>
    /// Convert only the untouched rows to Present so explicit Absent and
    /// Excused decisions remain intact.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanMarkUnmarkedPresent))]
    private void MarkUnmarkedPresent()
    {
        // Suppresses per-row callbacks so the loop saves once; with rows Not recorded, Not
        // recorded, Absent, Present, only the first two become Present.
        refreshing = true;
        try
        {
            foreach (var row in AttendanceRows.Where(row => row.Status == "Not recorded"))
                row.Status = "Present";
        }
        finally
        {
            refreshing = false;
        }
        // Writes the day record under the date key here, because the suppressed callbacks did not.
        if (SelectedDate is not null && attendance is not null)
            current.Attendance[DailyCleanersSchedule.DateKey(SelectedDate.Value)] = attendance;
        NotifyAttendance();
        Save();
    }

    /// <summary>Persist changes made by the state controls and drag interactions.</summary>
    [RelayCommand]
    private void Save()
    {
        // Does nothing when read-only; only I/O and access errors are caught, and a later
        // successful save clears the error flag.
        if (readOnly) return;
        try
        {
            persistence.Save(store);
            SaveStatus = "All changes saved";
            HasSaveError = false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SaveStatus = "Changes could not be saved. Check storage access and retry.";
            HasSaveError = true;
        }
    }

    private void Reset()
    {
        try
        {
            // The store is replaced only after Delete succeeds; on failure the old store stays
            // loaded and the page becomes read-only.
            persistence.Delete();
            store = new DailyCleanersStore();
            readOnly = false;
            HasSaveError = false;
            SaveStatus = string.Empty;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            readOnly = true;
            SaveStatus = "Daily Cleaners records could not be cleared.";
        }
        // CanEdit is computed from readOnly and raises no change itself, so it is announced here
        // before the rebuild.
        OnPropertyChanged(nameof(CanEdit));
        Refresh();
    }
}
