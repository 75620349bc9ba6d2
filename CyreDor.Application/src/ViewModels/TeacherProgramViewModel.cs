/*
 * Keeps a teacher's Monday-to-Friday timetable for WPF binding, along with the popup that edits
 * it, reminders for upcoming classes and export to Word. The saved edit rows, kept as immutable
 * snapshots, are the source of truth. RebuildProgramRows turns them into the display ProgramRows,
 * and OpenEditTeacherProgram turns them back into editable EditRows. SaveTeacherProgram validates
 * the rows, replaces the snapshots, rebuilds the display and persists everything through
 * TeacherProgramStoreService. Subject and grade-section choices come from the class record entries
 * of the second MainViewModel and are refreshed through PropertyChanged and CollectionChanged
 * subscriptions. A DispatcherTimer checks ProgramRows every 30 seconds and announces each class
 * once per day during the 15 minutes before it starts.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Application.Services;
using Microsoft.Win32;

namespace CyreDor.Application.ViewModels;

public partial class TeacherProgramViewModel : ObservableObject
{
    /// <summary>
    /// Supplies grade level and section for the default Word export context, and raises
    /// subject-name changes that rebuild SubjectOptions; null when the parameterless or
    /// one-argument constructor is used.
    /// </summary>
    private readonly MainViewModel _mainViewModel;
    /// <summary>
    /// Supplies ClassRecordEntries, from which class subject options and grade-section choices are
    /// built; when null, only the fixed subject labels are offered and rows get no grade-section
    /// options.
    /// </summary>
    private readonly MainViewModel _classRecordSetup;
    /// <summary>
    /// Last saved rows as immutable snapshots. OpenEditTeacherProgram rebuilds EditRows from these
    /// whenever any exist, so edits made in the popup and then cancelled are dropped the next time
    /// it opens.
    /// </summary>
    private readonly List<TeacherProgramEditRowSnapshot> _savedEditRows = new();

    /// <summary>
    /// Still runs the full constructor, so the persisted program is loaded and the reminder timer
    /// starts even without any source view model.
    /// </summary>
    public TeacherProgramViewModel()
        : this(null, null)
    {
    }

    public TeacherProgramViewModel(MainViewModel? mainViewModel)
        : this(mainViewModel, null)
    {
    }

    /// <summary>
    /// Display rows, one per distinct time range, produced only by RebuildProgramRows; reminders
    /// and Word export both read this collection rather than the unsaved EditRows.
    /// </summary>
    public ObservableCollection<TeacherProgramRow> ProgramRows { get; } = new();

    /// <summary>
    /// Rows being edited in the popup; every row here should come from CreateEditRow so that its
    /// SubjectChanged hook and grade-section options are wired.
    /// </summary>
    public ObservableCollection<TeacherProgramEditRow> EditRows { get; } = new();

    /// <summary>
    /// Rebuilt in place by RefreshSubjectOptions: the five fixed labels first, then one uppercase
    /// "SUBJECT GRADE" entry per distinct class subject.
    /// </summary>
    public ObservableCollection<string> SubjectOptions { get; } = new();

    /// <summary>
    /// These labels are read back by ParseMinuteDuration, which keeps only the digits, so "45 mins"
    /// becomes 45 minutes.
    /// </summary>
    public ObservableCollection<string> SubjectMinuteOptions { get; } = new()
    {
        "45 mins",
        "60 mins"
    };

    public ObservableCollection<string> BreakMinuteOptions { get; } = new()
    {
        "10 mins",
        "15 mins",
        "20 mins",
        "30 mins",
        "45 mins",
        "60 mins"
    };

    /// <summary>
    /// Parsed with ClassProgramTimeNormalizer.TryGetScheduleTime; when a value does not parse, the
    /// start falls back to 6:00.
    /// </summary>
    public ObservableCollection<string> MorningStartTimeOptions { get; } = new()
    {
        "6:00 AM",
        "6:30 AM",
        "7:00 AM",
        "7:30 AM",
        "8:00 AM"
    };

    [ObservableProperty]
    private bool isEditPopupOpen;

    [ObservableProperty]
    private string editValidationMessage = string.Empty;

    /// <summary>
    /// Default length of new slots added with AddTeacherProgramSlot; persisted together with the
    /// program.
    /// </summary>
    [ObservableProperty]
    private string selectedSubjectMinutes = "60 mins";

    [ObservableProperty]
    private string selectedMorningStartTime = "6:00 AM";

    /// <summary>
    /// Changing this property, the lunch setting or the flag-ceremony setting recomputes the end
    /// time of every matching break row in EditRows through the partial change hooks below.
    /// </summary>
    [ObservableProperty]
    private string selectedHealthBreakMinutes = "15 mins";

    [ObservableProperty]
    private string selectedLunchBreakMinutes = "60 mins";

    [ObservableProperty]
    private string selectedFlagCeremonyMinutes = "15 mins";

    [ObservableProperty]
    private bool isTeacherProgramSettingsOpen = true;

    /// <summary>
    /// Persisted with the program; the two text properties below are derived from it and notified
    /// by OnIsTimeSlotLockedChanged.
    /// </summary>
    [ObservableProperty]
    private bool isTimeSlotLocked = true;

    public string TimeSlotLockButtonText => IsTimeSlotLocked ? "Unlock Time Slots" : "Lock Time Slots";

    public string TimeSlotLockStatusText => IsTimeSlotLocked ? "Time slots locked" : "Time slots editable";

    /// <summary>
    /// When set, its result becomes the export context; when it is unset, ExportToWord falls back
    /// to BuildDefaultWordExportContext.
    /// </summary>
    public Func<ProgramWordExportContext> WordExportContextProvider { get; set; } = null!;

    /// <summary>
    /// The order of steps matters: the timer must exist before StartClassReminderTimer, and
    /// LoadPersistedTeacherProgram must run first so that the immediate reminder check sees the
    /// loaded ProgramRows.
    /// </summary>
    public TeacherProgramViewModel(MainViewModel? mainViewModel, MainViewModel? classRecordSetup)
    {
        _mainViewModel = mainViewModel;
        _classRecordSetup = classRecordSetup;
        // Ticks on the dispatcher of the constructing thread, so the tick handler can read
        // ProgramRows and show notification windows without marshalling.
        _classReminderTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = ClassReminderCheckInterval
        };
        _classReminderTimer.Tick += OnClassReminderTimerTick;
        OpenEditTeacherProgramCommand = new RelayCommand(OpenEditTeacherProgram);
        SaveTeacherProgramCommand = new RelayCommand(SaveTeacherProgram);
        CancelTeacherProgramCommand = new RelayCommand(CancelTeacherProgram);
        AddTeacherProgramSlotCommand = new RelayCommand(AddTeacherProgramSlot);
        DuplicateTeacherProgramSlotCommand = new RelayCommand<TeacherProgramEditRow?>(DuplicateTeacherProgramSlot);
        DeleteTeacherProgramSlotCommand = new RelayCommand<TeacherProgramEditRow?>(DeleteTeacherProgramSlot);
        ToggleTeacherProgramSettingsCommand = new RelayCommand(() => IsTeacherProgramSettingsOpen = !IsTeacherProgramSettingsOpen);
        ToggleTimeSlotLockCommand = new RelayCommand(() => IsTimeSlotLocked = !IsTimeSlotLocked);
        ExportToWordCommand = new RelayCommand(ExportToWord);
        // Runs after _classRecordSetup is assigned, so the initial list already includes the class
        // subjects.
        RefreshSubjectOptions();

        if (_mainViewModel != null)
        {
            _mainViewModel.PropertyChanged += OnMainViewModelPropertyChanged;
        }

        if (_classRecordSetup != null)
        {
            _classRecordSetup.PropertyChanged += OnClassRecordSetupPropertyChanged;
            // Subscribes to the collection and to each entry already in it; entries added later
            // are hooked in OnClassRecordEntriesChanged, so edits to any entry refresh the
            // options.
            _classRecordSetup.ClassRecordEntries.CollectionChanged += OnClassRecordEntriesChanged;

            foreach (var entry in _classRecordSetup.ClassRecordEntries)
            {
                entry.PropertyChanged += OnClassRecordEntryPropertyChanged;
            }
        }

        // Setting the persisted minute values here fires the break-duration hooks, but they change
        // nothing because EditRows is still empty at this point.
        LoadPersistedTeacherProgram();
        StartClassReminderTimer();
    }

    public IRelayCommand OpenEditTeacherProgramCommand { get; }

    public IRelayCommand SaveTeacherProgramCommand { get; }

    public IRelayCommand CancelTeacherProgramCommand { get; }

    public IRelayCommand AddTeacherProgramSlotCommand { get; }

    public IRelayCommand<TeacherProgramEditRow?> DuplicateTeacherProgramSlotCommand { get; }

    public IRelayCommand<TeacherProgramEditRow?> DeleteTeacherProgramSlotCommand { get; }

    public IRelayCommand ToggleTeacherProgramSettingsCommand { get; }

    public IRelayCommand ToggleTimeSlotLockCommand { get; }

    public IRelayCommand ExportToWordCommand { get; }

    /// <summary>
    /// ObservableProperty partial hook: only rows whose subject equals this break name get a
    /// recomputed end time.
    /// </summary>
    partial void OnSelectedHealthBreakMinutesChanged(string value)
    {
        RefreshBreakDurationsForEditRows("HEALTH BREAK");
    }

    partial void OnSelectedLunchBreakMinutesChanged(string value)
    {
        RefreshBreakDurationsForEditRows("LUNCH BREAK");
    }

    partial void OnSelectedFlagCeremonyMinutesChanged(string value)
    {
        RefreshBreakDurationsForEditRows("FLAG CEREMONY");
    }

    /// <summary>
    /// The two texts are computed properties with no backing field, so they must be re-announced
    /// whenever the lock flag flips.
    /// </summary>
    partial void OnIsTimeSlotLockedChanged(bool value)
    {
        OnPropertyChanged(nameof(TimeSlotLockButtonText));
        OnPropertyChanged(nameof(TimeSlotLockStatusText));
    }

    /// <summary>
    /// Rebuilds subject options for any property whose name starts with "Subject" and ends with
    /// "Name". A null or blank name, which signals that all properties changed, is ignored.
    /// </summary>
    private void OnMainViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(e.PropertyName))
        {
            return;
        }

        if (e.PropertyName.StartsWith("Subject", StringComparison.Ordinal) &&
            e.PropertyName.EndsWith("Name", StringComparison.Ordinal))
        {
            RefreshSubjectOptions();
        }
    }

    /// <summary>
    /// Only this flag matters here; both the subject list and every edit row's grade-section
    /// choices are rebuilt when it changes.
    /// </summary>
    private void OnClassRecordSetupPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.HasConfiguredClassRecordEntries))
        {
            RefreshSubjectOptions();
            RefreshGradeSectionForEditRows();
        }
    }

    /// <summary>
    /// Moves the per-entry subscriptions to match the collection, so removed entries stop raising
    /// refreshes and new entries start to, and then rebuilds both option sets for any kind of
    /// change.
    /// </summary>
    private void OnClassRecordEntriesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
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

        RefreshSubjectOptions();
        RefreshGradeSectionForEditRows();
    }

    /// <summary>
    /// Only the three fields used to build subject labels and grade-section labels trigger a
    /// rebuild; other entry edits are ignored.
    /// </summary>
    private void OnClassRecordEntryPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ClassRecordEntry.SubjectName) ||
            e.PropertyName == nameof(ClassRecordEntry.GradeLevel) ||
            e.PropertyName == nameof(ClassRecordEntry.SectionName))
        {
            RefreshSubjectOptions();
            RefreshGradeSectionForEditRows();
        }
    }

    /// <summary>
    /// Clearing and refilling the same collection keeps UI bindings attached. The fixed labels
    /// always come first in this order, and AddSubjectOption drops any later class label that
    /// matches one of them ignoring case.
    /// </summary>
    private void RefreshSubjectOptions()
    {
        SubjectOptions.Clear();

        AddSubjectOption("FLAG CEREMONY");
        AddSubjectOption("HEALTH BREAK");
        AddSubjectOption("LUNCH BREAK");
        AddSubjectOption("EDITABLE");
        AddSubjectOption("AFTER CLASS");

        foreach (var option in BuildClassSubjectOptions())
        {
            AddSubjectOption(option);
        }
    }

    /// <summary>
    /// Linear case-insensitive check that keeps SubjectOptions free of duplicates that differ only
    /// in letter case.
    /// </summary>
    private void AddSubjectOption(string name)
    {
        if (!SubjectOptions.Any(existing => string.Equals(existing, name, StringComparison.OrdinalIgnoreCase)))
        {
            SubjectOptions.Add(name);
        }
    }

    /// <summary>
    /// Skips entries with a blank subject and takes a ToList snapshot of the matching entries at
    /// call time. The mapping to labels and the case-insensitive Distinct then run lazily when the
    /// caller enumerates.
    /// </summary>
    private IEnumerable<string> BuildClassSubjectOptions()
    {
        var sourceEntries = _classRecordSetup?.ClassRecordEntries;
        return (sourceEntries ?? Enumerable.Empty<ClassRecordEntry>())
            .Where(entry => !string.IsNullOrWhiteSpace(entry.SubjectName))
            .ToList()
            .Select(BuildClassSubjectOption)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Trims and uppercases the parts. For example, SubjectName " Math " with GradeLevel "7" gives
    /// "MATH 7", and a blank grade gives just "MATH". A blank subject yields an empty string, which
    /// callers filter out.
    /// </summary>
    private static string BuildClassSubjectOption(ClassRecordEntry entry)
    {
        var subject = (entry.SubjectName ?? string.Empty).Trim();
        var grade = (entry.GradeLevel ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(subject))
        {
            return string.Empty;
        }

        var parts = new List<string> { subject };
        if (!string.IsNullOrWhiteSpace(grade))
        {
            parts.Add(grade);
        }

        return string.Join(" ", parts).ToUpperInvariant();
    }

    /// <summary>
    /// Always opens the settings panel and clears any previous message. When snapshots exist they
    /// are the only source; otherwise the rows are reconstructed from the display ProgramRows.
    /// </summary>
    private void OpenEditTeacherProgram()
    {
        EditRows.Clear();
        IsTeacherProgramSettingsOpen = true;

        if (_savedEditRows.Count > 0)
        {
            foreach (var snapshot in _savedEditRows)
            {
                // ToEditRow creates a new object, so popup edits never touch the snapshot, and
                // CreateEditRow reattaches the subject hook and grade-section options.
                EditRows.Add(CreateEditRow(snapshot.ToEditRow()));
            }

            EditValidationMessage = string.Empty;
            IsEditPopupOpen = true;
            return;
        }

        foreach (var row in ProgramRows)
        {
            // Splits text such as "7:00 AM - 8:00 AM" at the first " - "; a range without the
            // separator puts everything into from.
            ParseTimeRange(row.TimeRange, out var from, out var to);
            // A plain blank display row becomes one "Blank" edit row with no days checked.
            if (row.IsBlankRow && !row.IsEditableMergedRow)
            {
                EditRows.Add(CreateEditRow(new TeacherProgramEditRow { TimeFrom = from, TimeTo = to, Subject = "Blank" }));
            }
            else if (row.IsEditableMergedRow)
            {
                // A merged row keeps a merged-day or break name as its Subject. Any other overlay
                // text becomes Subject "EDITABLE" with that text moved into EditableText, and the
                // checked days are restored from the stored bit mask.
                var isMerged = TeacherProgramEditRow.IsMergedDaySubjectName(row.EditableText);
                var isBreak = TeacherProgramEditRow.IsBreakSubjectName(row.EditableText);
                var editRow = CreateEditRow(new TeacherProgramEditRow
                {
                    TimeFrom = from,
                    TimeTo = to,
                    Subject = row.IsBlankRow ? "Blank" : (isMerged || isBreak ? row.EditableText : "EDITABLE"),
                    EditableText = row.IsBlankRow || isMerged || isBreak ? string.Empty : row.EditableText
                });
                ApplyDaysMask(editRow, row.EditableDaysMask);
                EditRows.Add(editRow);
            }
            else
            {
                // Groups the weekday cells by trimmed subject and grade section. For example, Math
                // with 7-A on Monday, Wednesday and Friday plus English on Tuesday at the same
                // time yields two edit rows, one with three days and one with one day.
                var groupedDays = new[]
                    {
                        new { Day = "Monday", Cell = row.Monday },
                        new { Day = "Tuesday", Cell = row.Tuesday },
                        new { Day = "Wednesday", Cell = row.Wednesday },
                        new { Day = "Thursday", Cell = row.Thursday },
                        new { Day = "Friday", Cell = row.Friday }
                    }
                    .Where(day => !string.IsNullOrWhiteSpace(day.Cell.Subject) || !string.IsNullOrWhiteSpace(day.Cell.GradeSection))
                    .GroupBy(day => new
                    {
                        Subject = (day.Cell.Subject ?? string.Empty).Trim(),
                        GradeSection = (day.Cell.GradeSection ?? string.Empty).Trim()
                    });

                // A row whose five cells are all empty still produces one edit row, so its time
                // slot is not lost.
                if (!groupedDays.Any())
                {
                    EditRows.Add(CreateEditRow(new TeacherProgramEditRow { TimeFrom = from, TimeTo = to }));
                    continue;
                }

                foreach (var group in groupedDays)
                {
                    var editRow = CreateEditRow(new TeacherProgramEditRow
                    {
                        TimeFrom = from,
                        TimeTo = to,
                        Subject = group.Key.Subject,
                        GradeSection = group.Key.GradeSection
                    });

                    foreach (var day in group)
                    {
                        SetDay(editRow, day.Day, true);
                    }

                    EditRows.Add(editRow);
                }
            }
        }

        EditValidationMessage = string.Empty;
        IsEditPopupOpen = true;
    }

    /// <summary>
    /// Steps run in a fixed order: drop fully empty rows, normalize times in place, check day
    /// conflicts, then snapshot, rebuild and persist. Any failure sets the message and returns with
    /// the popup open and the saved snapshots and ProgramRows untouched.
    /// </summary>
    private void SaveTeacherProgram()
    {
        var rowsToSave = EditRows.Where(row => !IsEditRowEmpty(row)).ToList();
        if (rowsToSave.Count == 0)
        {
            EditValidationMessage = "Please enter at least one teacher program row.";
            return;
        }

        foreach (var row in rowsToSave)
        {
            // Stops at the first row with a time that cannot be read; rows checked before it keep
            // their normalized text in EditRows.
            if (!TryNormalizeEditRowTimes(row, out var timeValidationMessage))
            {
                EditValidationMessage = timeValidationMessage;
                return;
            }
        }

        if (!TryValidateUniqueDaysPerTimeRange(rowsToSave, out var validationMessage))
        {
            EditValidationMessage = validationMessage;
            return;
        }

        // Snapshots are taken after normalization, so the stored and displayed times use the
        // normalized text.
        _savedEditRows.Clear();
        _savedEditRows.AddRange(rowsToSave.Select(TeacherProgramEditRowSnapshot.FromEditRow));
        RebuildProgramRows(rowsToSave);
        // A failed write only warns; the in-memory program set above stays in effect for this
        // session.
        TryPersistTeacherProgram();

        IsEditPopupOpen = false;
        EditValidationMessage = string.Empty;
    }

    /// <summary>
    /// Blank stored settings fall back to the same defaults as the field initializers. When no rows
    /// are stored, ProgramRows stays empty and OpenEditTeacherProgram starts from nothing.
    /// </summary>
    private void LoadPersistedTeacherProgram()
    {
        var store = TeacherProgramStoreService.LoadForCurrentUser();
        SelectedSubjectMinutes = string.IsNullOrWhiteSpace(store.SelectedSubjectMinutes) ? "60 mins" : store.SelectedSubjectMinutes;
        SelectedMorningStartTime = string.IsNullOrWhiteSpace(store.MorningStartTime) ? "6:00 AM" : store.MorningStartTime;
        SelectedHealthBreakMinutes = string.IsNullOrWhiteSpace(store.HealthBreakMinutes) ? "15 mins" : store.HealthBreakMinutes;
        SelectedLunchBreakMinutes = string.IsNullOrWhiteSpace(store.LunchBreakMinutes) ? "60 mins" : store.LunchBreakMinutes;
        SelectedFlagCeremonyMinutes = string.IsNullOrWhiteSpace(store.FlagCeremonyMinutes) ? "15 mins" : store.FlagCeremonyMinutes;
        IsTimeSlotLocked = store.IsTimeSlotLocked;

        if (store.EditRows.Count == 0)
        {
            return;
        }

        _savedEditRows.Clear();
        _savedEditRows.AddRange(store.EditRows.Select(TeacherProgramEditRowSnapshot.FromStore));
        // These edit rows exist only to feed RebuildProgramRows, so they are not passed through
        // CreateEditRow.
        RebuildProgramRows(_savedEditRows.Select(snapshot => snapshot.ToEditRow()));
    }

    /// <summary>
    /// Catches every exception from the store so that a failed save never undoes the save the user
    /// just made in the popup.
    /// </summary>
    private void TryPersistTeacherProgram()
    {
        try
        {
            TeacherProgramStoreService.SaveForCurrentUser(new TeacherProgramStore
            {
                EditRows = _savedEditRows.Select(snapshot => snapshot.ToStore()).ToList(),
                SelectedSubjectMinutes = SelectedSubjectMinutes,
                MorningStartTime = SelectedMorningStartTime,
                HealthBreakMinutes = SelectedHealthBreakMinutes,
                LunchBreakMinutes = SelectedLunchBreakMinutes,
                FlagCeremonyMinutes = SelectedFlagCeremonyMinutes,
                IsTimeSlotLocked = IsTimeSlotLocked
            });
        }
        catch
        {
            AppMessageBox.Show(
                "The Teacher's Program was updated for this session, but CyreDor could not save it for the next restart.",
                "Teacher's Program Save Warning",
                MessageBoxImage.Warning,
                null);
        }
    }

    #region Class Reminder Notification

    /// <summary>
    /// A class is announced from 15 minutes before its start until its start; the timer looks every
    /// 30 seconds, so a reminder can appear up to about 30 seconds after the window opens.
    /// </summary>
    private static readonly TimeSpan ClassReminderLeadTime = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan ClassReminderCheckInterval = TimeSpan.FromSeconds(30);
    private readonly DispatcherTimer _classReminderTimer;
    /// <summary>
    /// Keys of reminders already shown today, compared ignoring case; CheckClassReminders clears
    /// the set when the date changes.
    /// </summary>
    private readonly HashSet<string> _shownClassReminderKeys = new(StringComparer.OrdinalIgnoreCase);
    private DateTime _shownClassReminderDate = DateTime.Today;

    /// <summary>
    /// Checks once right away, so a class already inside its window at startup is announced without
    /// waiting for the first tick.
    /// </summary>
    private void StartClassReminderTimer()
    {
        _classReminderTimer.Start();
        CheckClassReminders(DateTime.Now);
    }

    private void OnClassReminderTimerTick(object? sender, EventArgs e)
    {
        CheckClassReminders(DateTime.Now);
    }

    /// <summary>
    /// Builds a reminder for each weekday cell with a class subject in today's column, keeps those
    /// with ReminderAt &lt;= now &lt; StartAt that have not been shown, and shows them together.
    /// For example, a class at 8:00 is due from 7:45:00 through 7:59:59; at 8:00 it is excluded.
    /// </summary>
    private void CheckClassReminders(DateTime now)
    {
        // On the first check of a new day the shown keys are forgotten, so the same class is
        // announced again on the next school day.
        if (_shownClassReminderDate.Date != now.Date)
        {
            _shownClassReminderDate = now.Date;
            _shownClassReminderKeys.Clear();
        }

        // Saturday and Sunday map to -1, so no reminders run on weekends; an empty program also
        // exits early.
        var dayIndex = GetWeekdayIndex(now.DayOfWeek);
        if (dayIndex < 0 || ProgramRows.Count == 0)
        {
            return;
        }

        var dueReminders = new List<TeacherProgramClassReminder>();
        foreach (var row in ProgramRows)
        {
            if (!TryCreateClassReminder(row, dayIndex, now.Date, out var reminder))
            {
                continue;
            }

            // The start is inclusive and the end exclusive; reminder is non-null here because
            // TryCreateClassReminder returned true.
            if (now < reminder!.ReminderAt || now >= reminder.StartAt)
            {
                continue;
            }

            // HashSet.Add returns false for a key seen earlier today, which stops the notification
            // from repeating on every tick inside the window.
            if (!_shownClassReminderKeys.Add(reminder.Key))
            {
                continue;
            }

            dueReminders.Add(reminder);
        }

        if (dueReminders.Count == 0)
        {
            return;
        }

        ShowClassReminders(dueReminders, now);
    }

    /// <summary>
    /// Fails when the range has no readable start time, the row is a merged row, or today's cell
    /// holds no class subject. The key joins the yyyyMMdd date, weekday index, start ticks, subject
    /// and grade section, so two classes at the same time each get their own reminder.
    /// </summary>
    private static bool TryCreateClassReminder(TeacherProgramRow row, int dayIndex, DateTime date, out TeacherProgramClassReminder? reminder)
    {
        reminder = null;
        if (!TryGetTeacherProgramStartTime(row.TimeRange, out var startTime))
        {
            return false;
        }

        if (!TryGetReminderDayDetails(row, dayIndex, out var subject, out var gradeSection) || !IsReminderClassSubject(subject))
        {
            return false;
        }

        var startAt = date.Add(startTime);
        var timeRange = (row.TimeRange ?? string.Empty).Trim();
        var key = string.Join("|", date.ToString("yyyyMMdd"), dayIndex, startTime.Ticks, subject.Trim(), gradeSection.Trim());
        reminder = new TeacherProgramClassReminder(subject.Trim(), gradeSection.Trim(), timeRange, startAt, startAt.Subtract(ClassReminderLeadTime), key);
        return true;
    }

    /// <summary>
    /// Uses only the left side of the range; the end time plays no part in reminders.
    /// </summary>
    private static bool TryGetTeacherProgramStartTime(string timeRange, out TimeSpan startTime)
    {
        ParseTimeRange(timeRange, out var timeFrom, out _);
        return ClassProgramTimeNormalizer.TryGetScheduleTime(timeFrom, out startTime);
    }

    /// <summary>
    /// Merged rows, whose text spans days as an overlay, never produce reminders; otherwise the
    /// cell for the given weekday supplies subject and grade section with nulls turned into empty
    /// strings.
    /// </summary>
    private static bool TryGetReminderDayDetails(TeacherProgramRow row, int dayIndex, out string subject, out string gradeSection)
    {
        subject = string.Empty;
        gradeSection = string.Empty;

        if (row.IsEditableMergedRow)
        {
            return false;
        }

        var day = GetTeacherProgramCellForDay(row, dayIndex);
        if (day == null)
        {
            return false;
        }

        subject = day.Subject ?? string.Empty;
        gradeSection = day.GradeSection ?? string.Empty;
        return true;
    }

    /// <summary>
    /// Indexes 0 to 4 are Monday to Friday; any other index gives null.
    /// </summary>
    private static TeacherProgramCell? GetTeacherProgramCellForDay(TeacherProgramRow row, int dayIndex)
    {
        return dayIndex switch
        {
            0 => row.Monday,
            1 => row.Tuesday,
            2 => row.Wednesday,
            3 => row.Thursday,
            4 => row.Friday,
            _ => null
        };
    }

    /// <summary>
    /// A blank subject, or any break, blank, editable, after-class or merged-day label recognised
    /// by TeacherProgramEditRow, is not a class and gets no reminder.
    /// </summary>
    private static bool IsReminderClassSubject(string subject)
    {
        var trimmedSubject = (subject ?? string.Empty).Trim();
        return !string.IsNullOrWhiteSpace(trimmedSubject) &&
               !TeacherProgramEditRow.IsBreakSubjectName(trimmedSubject) &&
               !TeacherProgramEditRow.IsBlankSubjectName(trimmedSubject) &&
               !TeacherProgramEditRow.IsEditableSubjectName(trimmedSubject) &&
               !TeacherProgramEditRow.IsAfterClassSubjectName(trimmedSubject) &&
               !TeacherProgramEditRow.IsMergedDaySubjectName(trimmedSubject);
    }

    /// <summary>
    /// The same 0 to 4 numbering is used for the day columns, for GetDayName, for conflict checks
    /// and for the bit positions of the days mask.
    /// </summary>
    private static int GetWeekdayIndex(DayOfWeek dayOfWeek)
    {
        return dayOfWeek switch
        {
            DayOfWeek.Monday => 0,
            DayOfWeek.Tuesday => 1,
            DayOfWeek.Wednesday => 2,
            DayOfWeek.Thursday => 3,
            DayOfWeek.Friday => 4,
            _ => -1
        };
    }

    /// <summary>
    /// Items are listed by start time, earliest first. A single item puts its own countdown in the
    /// header; otherwise the header gives the number of classes.
    /// </summary>
    private static void ShowClassReminders(IReadOnlyCollection<TeacherProgramClassReminder> reminders, DateTime now)
    {
        var reminderItems = reminders
            .OrderBy(reminder => reminder.StartAt)
            .Select(reminder => new AppMessageBox.ClassReminderItem(
                reminder.Subject,
                reminder.GradeSection,
                reminder.TimeRange,
                FormatMinutesUntilClass(reminder, now)))
            .ToList();

        AppMessageBox.ShowClassReminderNotification(
            reminderItems.Count == 1
                ? $"Your class starts in {reminderItems[0].StartsInText}."
                : $"{reminderItems.Count} classes are starting soon.",
            reminderItems,
            12);
    }

    private static string BuildSingleClassReminderMessage(TeacherProgramClassReminder reminder, DateTime now)
    {
        var sectionLine = string.IsNullOrWhiteSpace(reminder.GradeSection)
            ? string.Empty
            : $"{Environment.NewLine}{reminder.GradeSection}";

        return $"Your class starts in {FormatMinutesUntilClass(reminder, now)}.{Environment.NewLine}{Environment.NewLine}{reminder.Subject}{sectionLine}{Environment.NewLine}Time: {reminder.TimeRange}";
    }

    private static string BuildMultipleClassReminderMessage(IEnumerable<TeacherProgramClassReminder> reminders, DateTime now)
    {
        var lines = reminders.OrderBy(reminder => reminder.StartAt)
            .Select(reminder =>
            {
                var sectionText = string.IsNullOrWhiteSpace(reminder.GradeSection) ? string.Empty : $" - {reminder.GradeSection}";
                return $"- {reminder.Subject}{sectionText}: starts in {FormatMinutesUntilClass(reminder, now)} ({reminder.TimeRange})";
            });

        return $"Your classes are starting soon:{Environment.NewLine}{Environment.NewLine}{string.Join(Environment.NewLine, lines)}";
    }

    /// <summary>
    /// Rounds up to whole minutes and never goes below zero. For example, a start at 8:00 with now
    /// at 7:46:30 gives 13.5, which becomes "14 minutes"; 20 seconds before the start gives "1
    /// minute".
    /// </summary>
    private static string FormatMinutesUntilClass(TeacherProgramClassReminder reminder, DateTime now)
    {
        var minutes = Math.Max(0, (int)Math.Ceiling((reminder.StartAt - now).TotalMinutes));
        return minutes == 1 ? "1 minute" : $"{minutes} minutes";
    }

    private static string BuildMultipleClassReminderMessage(IEnumerable<TeacherProgramClassReminder> reminders)
    {
        var lines = reminders.Select(reminder =>
        {
            var sectionText = string.IsNullOrWhiteSpace(reminder.GradeSection) ? string.Empty : $" - {reminder.GradeSection}";
            return $"• {reminder.Subject}{sectionText} ({reminder.TimeRange})";
        });

        return $"Your classes start in 15 minutes:{Environment.NewLine}{Environment.NewLine}{string.Join(Environment.NewLine, lines)}";
    }

    #endregion Class Reminder Notification

    #region Teacher Program Templates

    /// <summary>
    /// Groups the rows by normalized time range, and LINQ GroupBy keeps the order in which each key
    /// first appears. Each group becomes one display row, and its rows are applied in order, so a
    /// later row can overwrite cells that an earlier one filled.
    /// </summary>
    private void RebuildProgramRows(IEnumerable<TeacherProgramEditRow> rowsToSave)
    {
        ProgramRows.Clear();

        // After-class rows all share the empty key, so they collapse into a single display row;
        // when such a row reaches ApplyDayCell, its subject text is written into TimeRange.
        foreach (var group in rowsToSave.GroupBy(row => row.IsAfterClassSubject ? string.Empty : BuildTimeRange(row)))
        {
            var displayRow = new TeacherProgramRow { TimeRange = group.Key };

            foreach (var row in group)
            {
                // The checks run in priority order: free-text merged rows first, then merged-day
                // subjects, then breaks, and only then ordinary per-day cells.
                if (ShouldRenderAsEditableMergedRow(row))
                {
                    ApplyEditableMergedRow(displayRow, row);
                    continue;
                }

                if (row.IsMergedDaySubject)
                {
                    ApplySubjectMergedRow(displayRow, row);
                    continue;
                }

                if (row.IsBreakSubject)
                {
                    ApplyBreakMergedRow(displayRow, row);
                    continue;
                }

                // Each call handles one weekday; blank, break and after-class rows take their own
                // branch inside ApplyDayCell whether or not that day is checked.
                ApplyDayCell(displayRow, row, row.IsMonday, displayRow.Monday);
                ApplyDayCell(displayRow, row, row.IsTuesday, displayRow.Tuesday);
                ApplyDayCell(displayRow, row, row.IsWednesday, displayRow.Wednesday);
                ApplyDayCell(displayRow, row, row.IsThursday, displayRow.Thursday);
                ApplyDayCell(displayRow, row, row.IsFriday, displayRow.Friday);
            }

            ProgramRows.Add(displayRow);
        }
    }

    /// <summary>
    /// Only closes the popup; EditRows keeps the edits, but the next open rebuilds it from the
    /// snapshots whenever any are saved.
    /// </summary>
    private void CancelTeacherProgram()
    {
        IsEditPopupOpen = false;
        EditValidationMessage = string.Empty;
    }

    /// <summary>
    /// Appends a "Blank" row that starts where the last timed row ends. For example, with the last
    /// TimeTo at 8:00 and 60-minute subjects, the new slot runs 8:00 to 9:00.
    /// </summary>
    private void AddTeacherProgramSlot()
    {
        var (timeFrom, timeTo) = GetNextDefaultTimeRange();
        EditRows.Add(CreateBlankEditRow(timeFrom, timeTo));
        EditValidationMessage = string.Empty;
    }

    /// <summary>
    /// Copies only the times; subject, section and days start blank. The copy goes directly below
    /// the source, or at the end if the source is no longer in EditRows.
    /// </summary>
    private void DuplicateTeacherProgramSlot(TeacherProgramEditRow? source)
    {
        if (source == null)
        {
            return;
        }

        var duplicate = CreateBlankEditRow(source.TimeFrom, source.TimeTo);
        var index = EditRows.IndexOf(source);
        if (index < 0)
        {
            EditRows.Add(duplicate);
        }
        else
        {
            EditRows.Insert(index + 1, duplicate);
        }

        EditValidationMessage = string.Empty;
    }

    /// <summary>
    /// A null argument or a row not in EditRows changes nothing except clearing the message.
    /// </summary>
    private void DeleteTeacherProgramSlot(TeacherProgramEditRow? source)
    {
        if (source == null)
        {
            return;
        }

        EditRows.Remove(source);
        EditValidationMessage = string.Empty;
    }

    /// <summary>
    /// Cancelling the dialog does nothing. A missing template warns and stops, an IOException gets
    /// the in-use message, and any other exception is reported with its message; no exception
    /// leaves this method.
    /// </summary>
    private void ExportToWord()
    {
        var dialog = new SaveFileDialog
        {
            Title = "Export Teacher's Program",
            Filter = "Word Document (*.docx)|*.docx",
            FileName = "CyreDor_Teachers_Program.docx",
            AddExtension = true,
            DefaultExt = ".docx"
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            var templatePath = GetTeacherProgramTemplatePath();
            if (!File.Exists(templatePath))
            {
                AppMessageBox.Show(
                    "The Teacher's Program Word template was not found. Please reinstall CyreDor or restore Templates\\Teachers Program.docx beside the app.",
                    "Template Missing",
                    MessageBoxImage.Warning,
                    null);
                return;
            }

            // Exports the display rows, which reflect the last save, so unsaved popup edits are
            // not included.
            var exportRows = ProgramRows.Select(CreateTeacherProgramWordExportRow).ToList();
            var context = WordExportContextProvider?.Invoke() ?? BuildDefaultWordExportContext();
            ProgramWordExportService.ExportTeacherScheduleFromTemplate(dialog.FileName, templatePath, context, exportRows);
            AppMessageBox.Show(
                "Teacher's Program exported successfully to Word.",
                "Export Successful",
                MessageBoxImage.Information,
                dialog.FileName);
        }
        catch (IOException)
        {
            AppMessageBox.Show(
                "The Word file is currently open or locked by another app. Please close the document, then try exporting again.",
                "Word File In Use",
                MessageBoxImage.Warning,
                null);
        }
        catch (Exception ex)
        {
            AppMessageBox.Show(
                "Unable to export the Teacher's Program: " + ex.Message,
                "Export Failed",
                MessageBoxImage.Error,
                null);
        }
    }

    /// <summary>
    /// Takes the grade and section from the main view model when one is present; the remaining
    /// fields are left empty.
    /// </summary>
    private ProgramWordExportContext BuildDefaultWordExportContext()
    {
        return new ProgramWordExportContext(
            "TEACHER'S PROGRAM",
            BuildGradeAndSectionText(_mainViewModel?.GradeLevel, _mainViewModel?.SectionName),
            string.Empty,
            "Teacher",
            string.Empty,
            string.Empty,
            "",
            "",
            "",
            "",
            "");
    }

    /// <summary>
    /// Resolved from the application base directory, not from the current working directory.
    /// </summary>
    private static string GetTeacherProgramTemplatePath()
    {
        return Path.Combine(AppContext.BaseDirectory, "Templates", "Teachers Program.docx");
    }

    /// <summary>
    /// Adds "Grade " unless the text already starts with it, ignoring case. For example, ("7", "A")
    /// gives "Grade 7 - A", ("Grade 7", "") gives "Grade 7", and ("", "A") gives "A".
    /// </summary>
    private static string BuildGradeAndSectionText(string? gradeLevel, string? sectionName)
    {
        var grade = (gradeLevel ?? string.Empty).Trim();
        if (!string.IsNullOrWhiteSpace(grade) && !grade.StartsWith("Grade", StringComparison.OrdinalIgnoreCase))
        {
            grade = "Grade " + grade;
        }

        var section = (sectionName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(grade))
        {
            return section;
        }

        if (string.IsNullOrWhiteSpace(section))
        {
            return grade;
        }

        return $"{grade} - {section}";
    }

    /// <summary>
    /// Picks the export row kind: the after-class row is full width, overlay rows become Break or
    /// DayMerge, ordinary rows holding a break subject become Break, and the rest are Normal with
    /// per-day text. Rows with no overlay pass -1 and 0 for the overlay column and span.
    /// </summary>
    private static ProgramWordExportRow CreateTeacherProgramWordExportRow(TeacherProgramRow row)
    {
        // After-class display rows carry their label in TimeRange, set in ApplyDayCell, so that
        // label is both the time text and the full-width text.
        if (TeacherProgramEditRow.IsAfterClassSubjectName(row.TimeRange))
        {
            return new ProgramWordExportRow(row.TimeRange, "", "", "", "", "", ProgramWordExportRowKind.FullWidth, row.TimeRange, -1, 0);
        }

        // Only merged rows that show the overlay take this path; merged rows without it fall
        // through to the break check and the ordinary row below.
        if (row.IsEditableMergedRow && row.ShowEditableOverlay)
        {
            if (TeacherProgramEditRow.IsBreakSubjectName(row.EditableText))
            {
                return new ProgramWordExportRow(row.TimeRange, "", "", "", "", "", ProgramWordExportRowKind.Break, row.EditableText, -1, 0);
            }

            return new ProgramWordExportRow(
                row.TimeRange,
                GetTeacherProgramDayText(row.Monday),
                GetTeacherProgramDayText(row.Tuesday),
                GetTeacherProgramDayText(row.Wednesday),
                GetTeacherProgramDayText(row.Thursday),
                GetTeacherProgramDayText(row.Friday),
                ProgramWordExportRowKind.DayMerge,
                row.EditableText,
                row.EditableOverlayColumn,
                row.EditableOverlayColumnSpan);
        }

        var breakSubject = GetTeacherProgramBreakSubject(row);
        if (!string.IsNullOrWhiteSpace(breakSubject))
        {
            return new ProgramWordExportRow(row.TimeRange, "", "", "", "", "", ProgramWordExportRowKind.Break, breakSubject, -1, 0);
        }

        return new ProgramWordExportRow(
            row.TimeRange,
            GetTeacherProgramDayText(row.Monday),
            GetTeacherProgramDayText(row.Tuesday),
            GetTeacherProgramDayText(row.Wednesday),
            GetTeacherProgramDayText(row.Thursday),
            GetTeacherProgramDayText(row.Friday),
            ProgramWordExportRowKind.Normal,
            "",
            -1,
            0);
    }

    /// <summary>
    /// Returns the first trimmed weekday subject that is a break name and not a blank name, or an
    /// empty string when there is none.
    /// </summary>
    private static string GetTeacherProgramBreakSubject(TeacherProgramRow row)
    {
        return new[] { row.Monday.Subject, row.Tuesday.Subject, row.Wednesday.Subject, row.Thursday.Subject, row.Friday.Subject }
            .Select(value => (value ?? string.Empty).Trim())
            .FirstOrDefault(value =>
                !string.IsNullOrWhiteSpace(value) &&
                TeacherProgramEditRow.IsBreakSubjectName(value) &&
                !TeacherProgramEditRow.IsBlankSubjectName(value)) ?? string.Empty;
    }

    /// <summary>
    /// Puts subject and grade section on two lines; when either is blank, only the other is
    /// returned.
    /// </summary>
    private static string GetTeacherProgramDayText(TeacherProgramCell cell)
    {
        var subject = (cell.Subject ?? string.Empty).Trim();
        var gradeSection = (cell.GradeSection ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(subject))
        {
            return gradeSection;
        }

        if (string.IsNullOrWhiteSpace(gradeSection))
        {
            return subject;
        }

        return subject + Environment.NewLine + gradeSection;
    }

    #region Edit Row Factory and Time Helpers

    /// <summary>
    /// Every edit row shown in the popup should pass through here. The hook makes later subject
    /// changes refresh grade-section choices and break durations, and the immediate call applies
    /// them for the current subject.
    /// </summary>
    private TeacherProgramEditRow CreateEditRow(TeacherProgramEditRow row)
    {
        row.SubjectChanged = ApplyGradeSectionFromInputData;
        ApplyGradeSectionFromInputData(row);
        return row;
    }

    private TeacherProgramEditRow CreateBlankEditRow(string timeFrom = "", string timeTo = "")
    {
        return CreateEditRow(new TeacherProgramEditRow
        {
            TimeFrom = timeFrom,
            TimeTo = timeTo,
            Subject = "Blank"
        });
    }

    /// <summary>
    /// Chooses the last row with an end time, or failing that the last row with a start time. It
    /// then starts after that row's end, or its start plus the subject duration, and otherwise at
    /// the chosen morning start time.
    /// </summary>
    private (string TimeFrom, string TimeTo) GetNextDefaultTimeRange()
    {
        var duration = GetSelectedSubjectDuration();
        var lastRow = EditRows.LastOrDefault(row => !string.IsNullOrWhiteSpace(row.TimeTo)) ??
                      EditRows.LastOrDefault(row => !string.IsNullOrWhiteSpace(row.TimeFrom));

        if (lastRow != null && ClassProgramTimeNormalizer.TryGetScheduleTime(lastRow.TimeTo, out var lastEnd))
        {
            return GetDefaultTimeRangeFrom(lastEnd);
        }

        if (lastRow != null && ClassProgramTimeNormalizer.TryGetScheduleTime(lastRow.TimeFrom, out var lastStart))
        {
            return GetDefaultTimeRangeFrom(lastStart.Add(duration));
        }

        return GetDefaultTimeRangeFrom(GetSelectedMorningStartTime());
    }

    /// <summary>
    /// Clamps the slot into the 6:00 to 20:00 window. With 60-minute slots the latest start is
    /// 19:00, so a request for 19:30 gives 19:00 to 20:00 and a request for 5:00 gives 6:00 to
    /// 7:00.
    /// </summary>
    private (string TimeFrom, string TimeTo) GetDefaultTimeRangeFrom(TimeSpan requestedStart)
    {
        var duration = GetSelectedSubjectDuration();
        var earliestStart = new TimeSpan(6, 0, 0);
        var latestEnd = new TimeSpan(20, 0, 0);
        var latestStart = latestEnd - duration;
        if (latestStart < earliestStart)
        {
            latestStart = earliestStart;
        }

        var start = requestedStart < earliestStart ? earliestStart : requestedStart;
        if (start >= latestEnd || start > latestStart)
        {
            start = latestStart;
        }

        var end = start.Add(duration);
        if (end > latestEnd)
        {
            end = latestEnd;
        }

        return (ClassProgramTimeNormalizer.Format(start), ClassProgramTimeNormalizer.Format(end));
    }

    /// <summary>
    /// Falls back to 60 minutes and is clamped to 1 to 840, and 840 minutes is exactly the 6:00 to
    /// 20:00 window.
    /// </summary>
    private TimeSpan GetSelectedSubjectDuration()
    {
        var minutes = ParseMinuteDuration(SelectedSubjectMinutes, 60, 1, 840);
        return TimeSpan.FromMinutes(minutes);
    }

    /// <summary>
    /// Each known break uses its own setting; lunch falls back to 60 minutes and every other
    /// subject to 15.
    /// </summary>
    private TimeSpan GetSelectedBreakDuration(string? subject)
    {
        var normalizedSubject = (subject ?? string.Empty).Trim();
        var fallback = normalizedSubject.Equals("LUNCH BREAK", StringComparison.OrdinalIgnoreCase) ? 60 : 15;
        var value = normalizedSubject.Equals("HEALTH BREAK", StringComparison.OrdinalIgnoreCase)
            ? SelectedHealthBreakMinutes
            : normalizedSubject.Equals("LUNCH BREAK", StringComparison.OrdinalIgnoreCase)
                ? SelectedLunchBreakMinutes
                : normalizedSubject.Equals("FLAG CEREMONY", StringComparison.OrdinalIgnoreCase)
                    ? SelectedFlagCeremonyMinutes
                    : $"{fallback} mins";

        return TimeSpan.FromMinutes(ParseMinuteDuration(value, fallback, 1, 840));
    }

    private TimeSpan GetSelectedMorningStartTime()
    {
        return ClassProgramTimeNormalizer.TryGetScheduleTime(SelectedMorningStartTime, out var start)
            ? start
            : new TimeSpan(6, 0, 0);
    }

    /// <summary>
    /// Joins all digits regardless of where they sit, so "45 mins" gives 45 and "1h30" gives 130.
    /// No digits, zero, or a number too large for int gives the fallback, and the result is then
    /// clamped.
    /// </summary>
    private static int ParseMinuteDuration(string? value, int fallbackMinutes, int minimumMinutes, int maximumMinutes)
    {
        var digits = new string((value ?? string.Empty).Where(char.IsDigit).ToArray());
        if (!int.TryParse(digits, out var minutes) || minutes <= 0)
        {
            minutes = fallbackMinutes;
        }

        return Math.Clamp(minutes, minimumMinutes, maximumMinutes);
    }

    /// <summary>
    /// Compares the trimmed subject with the break label ignoring case;
    /// ApplyBreakDurationFromSettings then rechecks that the row really is a break.
    /// </summary>
    private void RefreshBreakDurationsForEditRows(string subject)
    {
        foreach (var row in EditRows.Where(row => string.Equals(row.Subject?.Trim(), subject, StringComparison.OrdinalIgnoreCase)))
        {
            ApplyBreakDurationFromSettings(row);
        }
    }

    /// <summary>
    /// Only a break row with a readable start changes. Its end becomes start plus the configured
    /// duration, capped at 20:00, and any typed end time is overwritten.
    /// </summary>
    private void ApplyBreakDurationFromSettings(TeacherProgramEditRow row)
    {
        if (!row.IsBreakSubject || string.IsNullOrWhiteSpace(row.TimeFrom) || !ClassProgramTimeNormalizer.TryGetScheduleTime(row.TimeFrom, out var start))
        {
            return;
        }

        var latestEnd = new TimeSpan(20, 0, 0);
        var end = start.Add(GetSelectedBreakDuration(row.Subject));
        if (end > latestEnd)
        {
            end = latestEnd;
        }

        row.TimeTo = ClassProgramTimeNormalizer.Format(end);
    }

    /// <summary>
    /// Subjects without sections clear both the choices and the chosen value. Otherwise the choices
    /// are rebuilt, and a current value that is not among them is replaced by the first choice;
    /// with no choices at all, the current value is left as it is.
    /// </summary>
    private void ApplyGradeSectionFromInputData(TeacherProgramEditRow row)
    {
        if (row.IsSectionDisabledSubject)
        {
            row.GradeSectionOptions.Clear();
            row.GradeSection = string.Empty;
            ApplyBreakDurationFromSettings(row);
            return;
        }

        var options = BuildGradeSectionOptionsForClassSubject(row.Subject).ToList();
        ReplaceOptions(row.GradeSectionOptions, options);

        if (options.Count > 0 && !options.Any(option => string.Equals(option, row.GradeSection, StringComparison.OrdinalIgnoreCase)))
        {
            row.GradeSection = options[0];
        }
    }

    /// <summary>
    /// Runs on every change to the class records, so open edit rows follow renamed subjects, grades
    /// and sections.
    /// </summary>
    private void RefreshGradeSectionForEditRows()
    {
        foreach (var row in EditRows)
        {
            ApplyGradeSectionFromInputData(row);
        }
    }

    /// <summary>
    /// An entry matches either by its full option label, such as "MATH 7", or by its raw subject
    /// name, such as "Math", ignoring case. Entries missing a grade or a section are skipped, and
    /// labels are made unique ignoring case.
    /// </summary>
    private IEnumerable<string> BuildGradeSectionOptionsForClassSubject(string? subject)
    {
        var normalizedSubject = (subject ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalizedSubject) || _classRecordSetup == null)
        {
            return Enumerable.Empty<string>();
        }

        return _classRecordSetup.ClassRecordEntries
            .Where(entry =>
                (string.Equals(BuildClassSubjectOption(entry), normalizedSubject, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals((entry.SubjectName ?? string.Empty).Trim(), normalizedSubject, StringComparison.OrdinalIgnoreCase)) &&
                !string.IsNullOrWhiteSpace(entry.GradeLevel) &&
                !string.IsNullOrWhiteSpace(entry.SectionName))
            .Select(BuildGradeSectionOption)
            .Distinct(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// For example, grade "7" with section "A" gives "Grade 7 - A".
    /// </summary>
    private static string BuildGradeSectionOption(ClassRecordEntry entry)
    {
        var grade = (entry.GradeLevel ?? string.Empty).Trim();
        var section = (entry.SectionName ?? string.Empty).Trim();
        return $"Grade {grade} - {section}";
    }

    /// <summary>
    /// Refills the existing collection instance so that any control bound to a row's
    /// GradeSectionOptions stays attached.
    /// </summary>
    private static void ReplaceOptions(ObservableCollection<string> options, IEnumerable<string> values)
    {
        options.Clear();
        foreach (var value in values)
        {
            options.Add(value);
        }
    }

    /// <summary>
    /// A row that uses editable text is always merged. Otherwise a typed subject that is not a
    /// saved class option, not special, has no grade section and covers two or more days is merged.
    /// For example, "Homeroom" on Monday to Friday merges, while "MATH 7" fills separate day cells.
    /// </summary>
    private bool ShouldRenderAsEditableMergedRow(TeacherProgramEditRow row)
    {
        if (row.UsesEditableText)
        {
            return true;
        }

        var subject = (row.Subject ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(subject) ||
            row.IsSpecialSubject || row.IsMergedDaySubject || !string.IsNullOrWhiteSpace(row.GradeSection) ||
            GetSelectedDayCount(row) <= 1)
        {
            return false;
        }

        var isSavedClassSubject = BuildClassSubjectOptions()
            .Any(option => string.Equals(option, subject, StringComparison.OrdinalIgnoreCase));

        return !isSavedClassSubject;
    }

    private static int GetSelectedDayCount(TeacherProgramEditRow row)
    {
        var count = 0;
        if (row.IsMonday) count++;
        if (row.IsTuesday) count++;
        if (row.IsWednesday) count++;
        if (row.IsThursday) count++;
        if (row.IsFriday) count++;
        return count;
    }

    /// <summary>
    /// A row counts as empty only when every text field is blank and no day is checked; such rows
    /// are silently dropped on save.
    /// </summary>
    private static bool IsEditRowEmpty(TeacherProgramEditRow row)
    {
        return string.IsNullOrWhiteSpace(row.TimeFrom) &&
               string.IsNullOrWhiteSpace(row.TimeTo) &&
               string.IsNullOrWhiteSpace(row.Subject) &&
               string.IsNullOrWhiteSpace(row.GradeSection) &&
               string.IsNullOrWhiteSpace(row.EditableText) &&
               !row.HasAnyDaySelected;
    }

    /// <summary>
    /// Produces the group key and the display text. The end time is normalized with the start as a
    /// hint, so AM or PM can follow from it; text that will not normalize is kept trimmed, and one
    /// side alone is returned when the other is blank.
    /// </summary>
    private static string BuildTimeRange(TeacherProgramEditRow row)
    {
        if (row.IsAfterClassSubject)
        {
            return string.Empty;
        }

        var from = NormalizeScheduleTimeOrTrim(row.TimeFrom);
        TimeSpan? fromTime = ClassProgramTimeNormalizer.TryGetScheduleTime(from, out var parsedFrom) ? parsedFrom : null;
        var to = NormalizeScheduleTimeOrTrim(row.TimeTo, fromTime);
        if (!string.IsNullOrWhiteSpace(from) && !string.IsNullOrWhiteSpace(to))
        {
            return $"{from} - {to}";
        }

        if (string.IsNullOrWhiteSpace(from))
        {
            return to;
        }

        return from;
    }

    /// <summary>
    /// After-class rows lose both times. Blank times are allowed, and an end equal to or earlier
    /// than the start is rejected only when both parse. The row is rewritten only when every check
    /// passes.
    /// </summary>
    private static bool TryNormalizeEditRowTimes(TeacherProgramEditRow row, out string validationMessage)
    {
        validationMessage = string.Empty;

        if (row.IsAfterClassSubject)
        {
            row.TimeFrom = string.Empty;
            row.TimeTo = string.Empty;
            return true;
        }

        if (!TryNormalizeOptionalScheduleTime(row.TimeFrom, null, out var normalizedFrom))
        {
            validationMessage = GetScheduleTimeValidationMessage(row.TimeFrom);
            return false;
        }

        TimeSpan? startTime = ClassProgramTimeNormalizer.TryGetScheduleTime(normalizedFrom, out var parsedStart) ? parsedStart : null;
        if (!TryNormalizeOptionalScheduleTime(row.TimeTo, startTime, out var normalizedTo))
        {
            validationMessage = GetScheduleTimeValidationMessage(row.TimeTo);
            return false;
        }

        if (startTime.HasValue && ClassProgramTimeNormalizer.TryGetScheduleTime(normalizedTo, out var endTime) && endTime <= startTime.Value)
        {
            validationMessage = "Please make sure each teacher schedule end time is later than its start time.";
            return false;
        }

        row.TimeFrom = normalizedFrom;
        row.TimeTo = normalizedTo;
        return true;
    }

    /// <summary>
    /// A blank value counts as valid and normalizes to an empty string; anything else must pass
    /// ClassProgramTimeNormalizer.
    /// </summary>
    private static bool TryNormalizeOptionalScheduleTime(string? value, TimeSpan? preferAfter, out string normalized)
    {
        normalized = string.Empty;
        if (string.IsNullOrWhiteSpace(value))
        {
            return true;
        }

        return ClassProgramTimeNormalizer.TryNormalize(value, out normalized, preferAfter);
    }

    /// <summary>
    /// Never fails: text that cannot be normalized comes back trimmed, which is how BuildTimeRange
    /// tolerates bad input.
    /// </summary>
    private static string NormalizeScheduleTimeOrTrim(string? value, TimeSpan? preferAfter = null)
    {
        return ClassProgramTimeNormalizer.TryNormalize(value, out var normalized, preferAfter)
            ? normalized
            : (value ?? string.Empty).Trim();
    }

    private static string GetScheduleTimeValidationMessage(string? value)
    {
        return "Please enter a valid teacher program time from 6:00 AM to 8:00 PM. " +
               "AM/PM is automatic, so you may type a simple time like 6, 6:30, 1, or 8 PM. " +
               "Invalid value: " + (value ?? string.Empty).Trim();
    }

    /// <summary>
    /// Collects, for each identical range text, the weekday indexes already taken and reports every
    /// day claimed twice. Ranges are compared only as text, so 7:00 to 8:00 and 7:30 to 8:30 are
    /// never checked against each other.
    /// </summary>
    private static bool TryValidateUniqueDaysPerTimeRange(IReadOnlyList<TeacherProgramEditRow> rows, out string validationMessage)
    {
        validationMessage = string.Empty;
        var selectedDaysByTimeRange = new Dictionary<string, HashSet<int>>(StringComparer.OrdinalIgnoreCase);
        var duplicateLabels = new List<string>();

        foreach (var row in rows.Where(row => !row.IsAfterClassSubject))
        {
            var timeRange = BuildTimeRange(row);
            if (string.IsNullOrWhiteSpace(timeRange))
            {
                continue;
            }

            var selectedDays = GetSelectedDayIndexesForConflict(row).ToList();
            if (selectedDays.Count == 0)
            {
                continue;
            }

            if (!selectedDaysByTimeRange.TryGetValue(timeRange, out var usedDays))
            {
                usedDays = new HashSet<int>();
                selectedDaysByTimeRange[timeRange] = usedDays;
            }

            foreach (var dayIndex in selectedDays)
            {
                if (!usedDays.Add(dayIndex))
                {
                    // A day claimed three times adds the label twice; Distinct below keeps the
                    // message from repeating it.
                    duplicateLabels.Add($"{GetDayName(dayIndex)} at {timeRange}");
                }
            }
        }

        if (duplicateLabels.Count == 0)
        {
            return true;
        }

        validationMessage = "Please uncheck duplicate day selections for the same time range: " +
                            string.Join(", ", duplicateLabels.Distinct(StringComparer.OrdinalIgnoreCase)) +
                            ".";
        return false;
    }

    /// <summary>
    /// A break claims all five days whatever is checked, so any class in the same range as a break
    /// is reported as a conflict.
    /// </summary>
    private static IEnumerable<int> GetSelectedDayIndexesForConflict(TeacherProgramEditRow row)
    {
        if (row.IsBreakSubject)
        {
            return Enumerable.Range(0, 5);
        }

        var days = new List<int>();
        if (row.IsMonday) days.Add(0);
        if (row.IsTuesday) days.Add(1);
        if (row.IsWednesday) days.Add(2);
        if (row.IsThursday) days.Add(3);
        if (row.IsFriday) days.Add(4);
        return days;
    }

    private static string GetDayName(int dayIndex)
    {
        return dayIndex switch
        {
            0 => "Monday",
            1 => "Tuesday",
            2 => "Wednesday",
            3 => "Thursday",
            4 => "Friday",
            _ => "day"
        };
    }

    /// <summary>
    /// Falls back to the subject when no editable text was typed.
    /// </summary>
    private static void ApplyEditableMergedRow(TeacherProgramRow displayRow, TeacherProgramEditRow source)
    {
        var mergedText = string.IsNullOrWhiteSpace(source.EditableText) ? source.Subject.Trim() : source.EditableText.Trim();
        ApplyMergedDayRow(displayRow, source, mergedText);
    }

    private static void ApplySubjectMergedRow(TeacherProgramRow displayRow, TeacherProgramEditRow source)
    {
        ApplyMergedDayRow(displayRow, source, source.Subject.Trim());
    }

    /// <summary>
    /// With no day checked, the display row is left unchanged. Otherwise it becomes an overlay row:
    /// the text goes into the checked days, the other days are cleared, and every grade section is
    /// wiped.
    /// </summary>
    private static void ApplyMergedDayRow(TeacherProgramRow displayRow, TeacherProgramEditRow source, string text)
    {
        var days = new[]
        {
            new { Index = 0, IsSelected = source.IsMonday, Cell = displayRow.Monday },
            new { Index = 1, IsSelected = source.IsTuesday, Cell = displayRow.Tuesday },
            new { Index = 2, IsSelected = source.IsWednesday, Cell = displayRow.Wednesday },
            new { Index = 3, IsSelected = source.IsThursday, Cell = displayRow.Thursday },
            new { Index = 4, IsSelected = source.IsFriday, Cell = displayRow.Friday }
        };

        if (days.Where(day => day.IsSelected).ToList().Count == 0)
        {
            return;
        }

        displayRow.IsBlankRow = source.IsBlankSubject;
        displayRow.EditableText = text;
        displayRow.EditableDaysMask = GetDaysMask(source);
        displayRow.IsEditableMergedRow = true;

        foreach (var day in days)
        {
            day.Cell.Subject = day.IsSelected ? text : string.Empty;
            day.Cell.GradeSection = string.Empty;
        }
    }

    /// <summary>
    /// A break always spans the whole week, whatever days the row has checked, and every cell is
    /// cleared so that only the overlay text shows.
    /// </summary>
    private static void ApplyBreakMergedRow(TeacherProgramRow displayRow, TeacherProgramEditRow source)
    {
        var breakText = source.Subject.Trim();
        displayRow.EditableText = breakText;
        displayRow.EditableDaysMask = GetAllWeekdayMask();
        displayRow.IsEditableMergedRow = true;
        displayRow.Monday.Subject = string.Empty;
        displayRow.Tuesday.Subject = string.Empty;
        displayRow.Wednesday.Subject = string.Empty;
        displayRow.Thursday.Subject = string.Empty;
        displayRow.Friday.Subject = string.Empty;
        displayRow.Monday.GradeSection = string.Empty;
        displayRow.Tuesday.GradeSection = string.Empty;
        displayRow.Wednesday.GradeSection = string.Empty;
        displayRow.Thursday.GradeSection = string.Empty;
        displayRow.Friday.GradeSection = string.Empty;
    }

    /// <summary>
    /// The branches run in a fixed order: after-class relabels the row, blank marks it and clears
    /// the cell, a break clears the cell, and only a class on a checked day writes its subject and
    /// section.
    /// </summary>
    private static void ApplyDayCell(TeacherProgramRow displayRow, TeacherProgramEditRow source, bool isSelected, TeacherProgramCell target)
    {
        if (source.IsAfterClassSubject)
        {
            displayRow.TimeRange = source.Subject.Trim();
            return;
        }

        if (source.IsBlankSubject)
        {
            displayRow.IsBlankRow = true;
            target.Subject = string.Empty;
            target.GradeSection = string.Empty;
            return;
        }

        if (source.IsBreakSubject)
        {
            target.Subject = string.Empty;
            target.GradeSection = string.Empty;
            return;
        }

        if (!isSelected)
        {
            return;
        }

        target.Subject = source.Subject.Trim();
        target.GradeSection = source.GradeSection.Trim();
    }

    /// <summary>
    /// Accepts the exact day names used in OpenEditTeacherProgram's grouping; any other string is
    /// ignored.
    /// </summary>
    private static void SetDay(TeacherProgramEditRow row, string day, bool value)
    {
        switch (day)
        {
            case "Monday":
                row.IsMonday = value;
                break;
            case "Tuesday":
                row.IsTuesday = value;
                break;
            case "Wednesday":
                row.IsWednesday = value;
                break;
            case "Thursday":
                row.IsThursday = value;
                break;
            case "Friday":
                row.IsFriday = value;
                break;
        }
    }

    /// <summary>
    /// Bit n stands for weekday index n. For example, Monday, Wednesday and Friday give 1 + 4 + 16
    /// = 21.
    /// </summary>
    private static int GetDaysMask(TeacherProgramEditRow row)
    {
        var mask = 0;
        if (row.IsMonday) mask |= 1 << 0;
        if (row.IsTuesday) mask |= 1 << 1;
        if (row.IsWednesday) mask |= 1 << 2;
        if (row.IsThursday) mask |= 1 << 3;
        if (row.IsFriday) mask |= 1 << 4;
        return mask;
    }

    private static int GetAllWeekdayMask()
    {
        return (1 << 0) | (1 << 1) | (1 << 2) | (1 << 3) | (1 << 4);
    }

    /// <summary>
    /// Inverse of GetDaysMask: 21 checks Monday, Wednesday and Friday and clears the other two
    /// days.
    /// </summary>
    private static void ApplyDaysMask(TeacherProgramEditRow row, int mask)
    {
        row.IsMonday = (mask & (1 << 0)) != 0;
        row.IsTuesday = (mask & (1 << 1)) != 0;
        row.IsWednesday = (mask & (1 << 2)) != 0;
        row.IsThursday = (mask & (1 << 3)) != 0;
        row.IsFriday = (mask & (1 << 4)) != 0;
    }

    /// <summary>
    /// Splits at the first " - " only and trims both sides; with no separator, the whole trimmed
    /// text is the start and the end is empty.
    /// </summary>
    private static void ParseTimeRange(string? range, out string timeFrom, out string timeTo)
    {
        var value = (range ?? string.Empty).Trim();
        var separatorIndex = value.IndexOf(" - ", StringComparison.Ordinal);
        if (separatorIndex < 0)
        {
            timeFrom = value;
            timeTo = string.Empty;
            return;
        }

        timeFrom = value.Substring(0, separatorIndex).Trim();
        timeTo = value.Substring(separatorIndex + 3).Trim();
    }

    #endregion Edit Row Factory and Time Helpers

    /// <summary>
    /// Immutable copy of an edit row's fields that separates saved state from live popup rows; it
    /// converts to the store format for persistence and back into new edit rows.
    /// </summary>
    private sealed record TeacherProgramEditRowSnapshot(
        string TimeFrom,
        string TimeTo,
        string Subject,
        string GradeSection,
        string EditableText,
        bool IsMonday,
        bool IsTuesday,
        bool IsWednesday,
        bool IsThursday,
        bool IsFriday)
    {
        public static TeacherProgramEditRowSnapshot FromEditRow(TeacherProgramEditRow row)
        {
            return new TeacherProgramEditRowSnapshot(
                row.TimeFrom,
                row.TimeTo,
                row.Subject,
                row.GradeSection,
                row.EditableText,
                row.IsMonday,
                row.IsTuesday,
                row.IsWednesday,
                row.IsThursday,
                row.IsFriday);
        }

        /// <summary>
        /// Null fields read from the store become empty strings, so later code can call Trim on
        /// them.
        /// </summary>
        public static TeacherProgramEditRowSnapshot FromStore(TeacherProgramEditRowStore row)
        {
            return new TeacherProgramEditRowSnapshot(
                row.TimeFrom ?? string.Empty,
                row.TimeTo ?? string.Empty,
                row.Subject ?? string.Empty,
                row.GradeSection ?? string.Empty,
                row.EditableText ?? string.Empty,
                row.IsMonday,
                row.IsTuesday,
                row.IsWednesday,
                row.IsThursday,
                row.IsFriday);
        }

        public TeacherProgramEditRowStore ToStore()
        {
            return new TeacherProgramEditRowStore
            {
                TimeFrom = TimeFrom,
                TimeTo = TimeTo,
                Subject = Subject,
                GradeSection = GradeSection,
                EditableText = EditableText,
                IsMonday = IsMonday,
                IsTuesday = IsTuesday,
                IsWednesday = IsWednesday,
                IsThursday = IsThursday,
                IsFriday = IsFriday
            };
        }

        /// <summary>
        /// Returns a new row without the SubjectChanged hook; callers that show it in the popup
        /// wrap it in CreateEditRow.
        /// </summary>
        public TeacherProgramEditRow ToEditRow()
        {
            return new TeacherProgramEditRow
            {
                TimeFrom = TimeFrom,
                TimeTo = TimeTo,
                Subject = Subject,
                GradeSection = GradeSection,
                EditableText = EditableText,
                IsMonday = IsMonday,
                IsTuesday = IsTuesday,
                IsWednesday = IsWednesday,
                IsThursday = IsThursday,
                IsFriday = IsFriday
            };
        }
    }

    /// <summary>
    /// ReminderAt is StartAt minus the lead time, and Key identifies one class on one day for the
    /// shown-reminder set.
    /// </summary>
    private sealed record TeacherProgramClassReminder(
        string Subject,
        string GradeSection,
        string TimeRange,
        DateTime StartAt,
        DateTime ReminderAt,
        string Key);

    #endregion Teacher Program Templates
}
