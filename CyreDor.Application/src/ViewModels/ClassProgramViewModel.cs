/*
 * Keeps a weekly class program in three forms. ProgramSlots is the grid on screen. EditRows is the
 * working list in the edit popup. _savedEditRows holds the committed rows that are stored between
 * sessions. Opening the editor fills EditRows from the committed rows, or splits the shown slots
 * into rows when nothing is committed. Saving checks and normalizes the times, rejects a day
 * chosen twice for one time range, commits the rows, rebuilds ProgramSlots by merging rows that
 * share a time range, and writes everything through ClassProgramStoreService. Changes on
 * MainViewModel refresh the subject list, the grade-level suffixes and the teacher names. The
 * Excel export (ClosedXML) and the Word export (a template service) both read the current
 * ProgramSlots.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Application.Services;
using Microsoft.Win32;

namespace CyreDor.Application.ViewModels
{
    public partial class ClassProgramViewModel : ObservableObject
    {
        /// <summary>
        /// Source of the subject names, subject teacher names, grade level, section name and
        /// configured class record entries. The constructor subscribes to its PropertyChanged
        /// event.
        /// </summary>
        private readonly MainViewModel _mainViewModel;
        /// <summary>
        /// Committed rows from the last successful save or load. They are stored as immutable
        /// snapshots, so edits in the popup do not change them until SaveEditProgramSlot replaces
        /// the whole list. While this list is empty, opening the editor builds rows from
        /// ProgramSlots instead.
        /// </summary>
        private readonly List<ClassProgramEditRowSnapshot> _savedEditRows = new List<ClassProgramEditRowSnapshot>();
        /// <summary>
        /// Remembers each subject's grade-level checkbox, keyed by name without regard to case. A
        /// subject that leaves SubjectGradeLevelOptions and later returns gets its old value back.
        /// A subject with no entry counts as enabled.
        /// </summary>
        private readonly Dictionary<string, bool> _subjectGradeLevelSettings = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Optional source of the title, grade and section and the signer fields for the Word
        /// export. When it is unset or returns null, ExportToWord falls back to
        /// BuildDefaultWordExportContext.
        /// </summary>
        public Func<ProgramWordExportContext>? WordExportContextProvider { get; set; }

        /// <summary>
        /// Rows shown in the grid. Each is a merged time-range row, a break row spanning all five
        /// days, or an after-class row with no time range. Both exports and the persisted Slots
        /// list read these.
        /// </summary>
        public ObservableCollection<ClassProgramSlot> ProgramSlots { get; } = new ObservableCollection<ClassProgramSlot>();

        /// <summary>
        /// Computed from IsTimeSlotLocked, so OnIsTimeSlotLockedChanged raises change notifications
        /// for this text and the status text by hand.
        /// </summary>
        public string TimeSlotLockButtonText => IsTimeSlotLocked ? "Unlock Time Slots" : "Lock Time Slots";

        public string TimeSlotLockStatusText => IsTimeSlotLocked ? "Time slots locked" : "Time slots editable";

        /// <summary>
        /// Working copy edited in the popup. Nothing here reaches ProgramSlots or the store until
        /// SaveEditProgramSlot succeeds, except that RefreshProgramDisplayFromCurrentRows renders
        /// these rows while the popup is open.
        /// </summary>
        public ObservableCollection<ClassProgramEditRow> EditRows { get; } = new ObservableCollection<ClassProgramEditRow>();

        /// <summary>
        /// The five fixed entries come first, followed by the configured subject names.
        /// RefreshSubjectOptions replaces the contents only when the list actually differs.
        /// </summary>
        public ObservableCollection<string> SubjectOptions { get; } = new ObservableCollection<string>();

        /// <summary>
        /// One checkbox entry per regular subject, saying whether its grade level is appended to
        /// the name in the grid.
        /// </summary>
        public ObservableCollection<ClassProgramSubjectGradeLevelOption> SubjectGradeLevelOptions { get; } = new ObservableCollection<ClassProgramSubjectGradeLevelOption>();

        /// <summary>
        /// Only the digits are read, through ParseMinuteDuration, so "45 mins" becomes 45 minutes.
        /// </summary>
        public ObservableCollection<string> SubjectMinuteOptions { get; } = new ObservableCollection<string>
        {
            "45 mins",
            "60 mins"
        };

        /// <summary>
        /// Choices for the health break, lunch break and flag ceremony durations, each parsed by
        /// digits only.
        /// </summary>
        public ObservableCollection<string> BreakMinuteOptions { get; } = new ObservableCollection<string>
        {
            "10 mins",
            "15 mins",
            "20 mins",
            "30 mins",
            "45 mins",
            "60 mins"
        };

        /// <summary>
        /// Parsed with ClassProgramTimeNormalizer.TryGetScheduleTime. A value that fails to parse
        /// falls back to 6:00 AM in GetSelectedMorningStartTime.
        /// </summary>
        public ObservableCollection<string> MorningStartTimeOptions { get; } = new ObservableCollection<string>
        {
            "6:00 AM",
            "6:30 AM",
            "7:00 AM",
            "7:30 AM",
            "8:00 AM"
        };

        /// <summary>
        /// Immutable copy of one edit row. It carries a row between the popup and the committed
        /// list, and between the committed list and the stored ClassProgramEditRowStore form, so
        /// later edits to a live row do not leak into committed data.
        /// </summary>
        private sealed record ClassProgramEditRowSnapshot(
            string TimeFrom,
            string TimeTo,
            string Subject,
            string Teacher,
            bool IsMonday,
            bool IsTuesday,
            bool IsWednesday,
            bool IsThursday,
            bool IsFriday)
        {
            public static ClassProgramEditRowSnapshot FromEditRow(ClassProgramEditRow row)
                => new ClassProgramEditRowSnapshot(
                    row.TimeFrom,
                    row.TimeTo,
                    row.Subject,
                    row.Teacher,
                    row.IsMonday,
                    row.IsTuesday,
                    row.IsWednesday,
                    row.IsThursday,
                    row.IsFriday);

            /// <summary>
            /// Null strings from the store become empty strings, so code that trims or compares
            /// these fields never sees null.
            /// </summary>
            public static ClassProgramEditRowSnapshot FromStore(ClassProgramEditRowStore row)
                => new ClassProgramEditRowSnapshot(
                    row.TimeFrom ?? string.Empty,
                    row.TimeTo ?? string.Empty,
                    row.Subject ?? string.Empty,
                    row.Teacher ?? string.Empty,
                    row.IsMonday,
                    row.IsTuesday,
                    row.IsWednesday,
                    row.IsThursday,
                    row.IsFriday);

            /// <summary>
            /// Creates a new row each time, without a SubjectChanged handler. Callers that need
            /// teacher auto-fill pass the result through CreateEditRow.
            /// </summary>
            public ClassProgramEditRow ToEditRow()
                => new ClassProgramEditRow
                {
                    TimeFrom = TimeFrom,
                    TimeTo = TimeTo,
                    Subject = Subject,
                    Teacher = Teacher,
                    IsMonday = IsMonday,
                    IsTuesday = IsTuesday,
                    IsWednesday = IsWednesday,
                    IsThursday = IsThursday,
                    IsFriday = IsFriday
                };

            public ClassProgramEditRowStore ToStore()
                => new ClassProgramEditRowStore
                {
                    TimeFrom = TimeFrom,
                    TimeTo = TimeTo,
                    Subject = Subject,
                    Teacher = Teacher,
                    IsMonday = IsMonday,
                    IsTuesday = IsTuesday,
                    IsWednesday = IsWednesday,
                    IsThursday = IsThursday,
                    IsFriday = IsFriday
                };
        }

        /// <summary>
        /// Set to the first slot after every rebuild, or null when ProgramSlots is empty.
        /// </summary>
        [ObservableProperty]
        private ClassProgramSlot? selectedProgramSlot;

        /// <summary>
        /// Also decides which rows RefreshProgramDisplayFromCurrentRows renders: the live EditRows
        /// while open, the committed snapshots while closed.
        /// </summary>
        [ObservableProperty]
        private bool isEditPopupOpen;

        [ObservableProperty]
        private string editValidationMessage = string.Empty;

        /// <summary>
        /// The defaults for this and the four settings below match the fallbacks used in
        /// LoadClassProgramSettings when the store holds blank values.
        /// </summary>
        [ObservableProperty]
        private string selectedSubjectMinutes = "60 mins";

        [ObservableProperty]
        private string selectedMorningStartTime = "6:00 AM";

        [ObservableProperty]
        private string selectedHealthBreakMinutes = "15 mins";

        [ObservableProperty]
        private string selectedLunchBreakMinutes = "60 mins";

        [ObservableProperty]
        private string selectedFlagCeremonyMinutes = "15 mins";

        [ObservableProperty]
        private bool isClassProgramSettingsOpen;

        /// <summary>
        /// Starts locked. LoadPersistedClassProgramSlots then replaces it with the stored value.
        /// </summary>
        [ObservableProperty]
        private bool isTimeSlotLocked = true;

        public IRelayCommand OpenEditProgramSlotCommand { get; }

        public IRelayCommand SaveEditProgramSlotCommand { get; }

        public IRelayCommand CancelEditProgramSlotCommand { get; }

        public IRelayCommand AddProgramSlotCommand { get; }

        public IRelayCommand<ClassProgramEditRow> DuplicateProgramSlotCommand { get; }

        public IRelayCommand<ClassProgramEditRow> DeleteProgramSlotCommand { get; }

        public IRelayCommand ToggleClassProgramSettingsCommand { get; }

        public IRelayCommand ToggleTimeSlotLockCommand { get; }

        public IRelayCommand ExportToExcelCommand { get; }

        public IRelayCommand ExportToWordCommand { get; }

        /// <summary>
        /// Order matters. The commands and subject options are set up first. Nine hourly default
        /// slots are added next. LoadPersistedClassProgramSlots then replaces those slots if the
        /// store holds edit rows or slots, and always applies the stored settings.
        /// </summary>
        public ClassProgramViewModel(MainViewModel mainViewModel)
        {
            _mainViewModel = mainViewModel;
            OpenEditProgramSlotCommand = new RelayCommand(OpenEditProgramSlot);
            SaveEditProgramSlotCommand = new RelayCommand(SaveEditProgramSlot);
            CancelEditProgramSlotCommand = new RelayCommand(CancelEditProgramSlot);
            AddProgramSlotCommand = new RelayCommand(AddProgramSlot);
            DuplicateProgramSlotCommand = new RelayCommand<ClassProgramEditRow>(DuplicateProgramSlot);
            DeleteProgramSlotCommand = new RelayCommand<ClassProgramEditRow>(DeleteProgramSlot);
            ToggleClassProgramSettingsCommand = new RelayCommand(() => IsClassProgramSettingsOpen = !IsClassProgramSettingsOpen);
            ToggleTimeSlotLockCommand = new RelayCommand(() => IsTimeSlotLocked = !IsTimeSlotLocked);
            ExportToExcelCommand = new RelayCommand(ExportToExcel);
            ExportToWordCommand = new RelayCommand(ExportToWord);

            // At this point _subjectGradeLevelSettings is empty, so every option starts enabled.
            // LoadClassProgramSettings rebuilds the options after it restores the saved values.
            RefreshSubjectOptions();
            _mainViewModel.PropertyChanged += OnMainViewModelPropertyChanged;

            // The hourly defaults leave out noon to 1:00 PM. They only show when the store has
            // neither edit rows nor slots.
            string[] defaultTimeRanges =
            {
                "7:00 AM - 8:00 AM",
                "8:00 AM - 9:00 AM",
                "9:00 AM - 10:00 AM",
                "10:00 AM - 11:00 AM",
                "11:00 AM - 12:00 PM",
                "1:00 PM - 2:00 PM",
                "2:00 PM - 3:00 PM",
                "3:00 PM - 4:00 PM",
                "4:00 PM - 5:00 PM"
            };

            foreach (var timeRange in defaultTimeRanges)
            {
                ProgramSlots.Add(new ClassProgramSlot { TimeRange = timeRange });
            }

            LoadPersistedClassProgramSlots();
            // Null when loading left ProgramSlots empty.
            SelectedProgramSlot = ProgramSlots.FirstOrDefault();
        }

        /// <summary>
        /// Reacts to MainViewModel changes that affect subject names, grade-level suffixes or
        /// teachers.
        /// </summary>
        private void OnMainViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // An empty or null property name carries no specific property, and this handler
            // returns without refreshing anything.
            if (string.IsNullOrWhiteSpace(e.PropertyName))
            {
                return;
            }

            // Matches names such as "Subject3Name". A teacher property such as
            // "Subject3TeacherName" also starts with "Subject" and ends with "Name", so a teacher
            // change runs this branch as well as the one below.
            if ((e.PropertyName.StartsWith("Subject", StringComparison.Ordinal) && e.PropertyName.EndsWith("Name", StringComparison.Ordinal))
                || e.PropertyName == nameof(MainViewModel.HasConfiguredClassRecordEntries)
                || e.PropertyName == nameof(MainViewModel.GradeLevel))
            {
                // Options are rebuilt before the grid, so FormatSubjectWithGradeLevel reads the
                // updated grade-level checkboxes.
                RefreshSubjectOptions();
                RefreshProgramDisplayFromCurrentRows();
            }

            // Teacher names only affect the edit rows, whose teacher is filled in from the subject
            // mapping.
            if (e.PropertyName.StartsWith("Subject", StringComparison.Ordinal) &&
                e.PropertyName.EndsWith("TeacherName", StringComparison.Ordinal))
            {
                RefreshTeachersForEditRows();
            }
        }

        /// <summary>
        /// Builds the dropdown list from the fixed entries plus the configured names, dropping
        /// later duplicates without regard to case. If "Lunch Break" is also configured as a
        /// subject, it stays only in its fixed position.
        /// </summary>
        private void RefreshSubjectOptions()
        {
            var subjectNames = GetConfiguredSubjectNames();
            var options = new[] { "Health Break", "Lunch Break", "Flag Ceremony", "Blank", "After Class" }
                .Concat(subjectNames)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // When the list is unchanged apart from case, the collection is left alone, so bound
            // views get no clear-and-add notifications.
            if (!SubjectOptions.SequenceEqual(options, StringComparer.OrdinalIgnoreCase))
            {
                SubjectOptions.Clear();
                foreach (var option in options)
                {
                    SubjectOptions.Add(option);
                }
            }

            // Runs every time, even when SubjectOptions was left unchanged.
            RefreshSubjectGradeLevelOptions(subjectNames);
        }

        /// <summary>
        /// Collects the names from the twenty subject slots first, then from the configured class
        /// record entries. Each is trimmed, blanks are dropped and duplicates are removed without
        /// regard to case, keeping the first spelling: " Math " and "math" give one entry, "Math".
        /// </summary>
        private List<string> GetConfiguredSubjectNames()
        {
            return new[]
            {
                _mainViewModel.Subject1Name,
                _mainViewModel.Subject2Name,
                _mainViewModel.Subject3Name,
                _mainViewModel.Subject4Name,
                _mainViewModel.Subject5Name,
                _mainViewModel.Subject6Name,
                _mainViewModel.Subject7Name,
                _mainViewModel.Subject8Name,
                _mainViewModel.Subject9Name,
                _mainViewModel.Subject10Name,
                _mainViewModel.Subject11Name,
                _mainViewModel.Subject12Name,
                _mainViewModel.Subject13Name,
                _mainViewModel.Subject14Name,
                _mainViewModel.Subject15Name,
                _mainViewModel.Subject16Name,
                _mainViewModel.Subject17Name,
                _mainViewModel.Subject18Name,
                _mainViewModel.Subject19Name,
                _mainViewModel.Subject20Name
            }
            .Concat(_mainViewModel.ConfiguredClassRecordEntries.Select(entry => entry.SubjectName))
            .Select(value => (value ?? string.Empty).Trim())
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        }

        /// <summary>
        /// Rebuilds the grade-level checkboxes for the given names. The current checkbox states are
        /// saved first, so clearing the list and adding it again keeps each subject's choice.
        /// </summary>
        private void RefreshSubjectGradeLevelOptions(IEnumerable<string> subjectNames)
        {
            foreach (var option in SubjectGradeLevelOptions)
            {
                _subjectGradeLevelSettings[option.SubjectName] = option.IsGradeLevelEnabled;
            }

            // Names that ClassProgramSlot treats as special or blank get no grade-level checkbox.
            var regularSubjects = subjectNames
                .Where(name => !ClassProgramSlot.IsSpecialSubjectName(name) && !ClassProgramSlot.IsBlankSubjectName(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            SubjectGradeLevelOptions.Clear();
            foreach (var subjectName in regularSubjects)
            {
                // A subject with no saved value starts enabled. A saved value is used as it is.
                var isEnabled = !_subjectGradeLevelSettings.TryGetValue(subjectName, out var savedValue) || savedValue;
                // Each option calls back through OptionChanged, so toggling it updates the saved
                // settings and the grid.
                SubjectGradeLevelOptions.Add(new ClassProgramSubjectGradeLevelOption
                {
                    SubjectName = subjectName,
                    IsGradeLevelEnabled = isEnabled,
                    OptionChanged = OnSubjectGradeLevelOptionChanged
                });
            }
        }

        /// <summary>
        /// Copies every checkbox into the saved settings, then redraws the grid so grade-level
        /// suffixes appear or disappear at once. The value is stored on disk only at the next
        /// successful save.
        /// </summary>
        private void OnSubjectGradeLevelOptionChanged()
        {
            foreach (var option in SubjectGradeLevelOptions)
            {
                _subjectGradeLevelSettings[option.SubjectName] = option.IsGradeLevelEnabled;
            }

            RefreshProgramDisplayFromCurrentRows();
        }

        /// <summary>
        /// Redraws ProgramSlots with the current formatting, such as a new grade level or subject
        /// name. While the popup is open it uses the non-empty live rows, including edits not yet
        /// saved. While it is closed it uses the committed snapshots.
        /// </summary>
        private void RefreshProgramDisplayFromCurrentRows()
        {
            var rowsToSave = IsEditPopupOpen
                ? EditRows.Where(row => !IsEditRowEmpty(row)).Select(CloneEditRow).ToList()
                : _savedEditRows.Select(snapshot => snapshot.ToEditRow()).ToList();

            // With no committed rows and a closed popup, the grid is left as it is, so the default
            // or legacy slots keep their text.
            if (rowsToSave.Count == 0)
            {
                return;
            }

            RebuildProgramSlots(rowsToSave);
            SelectedProgramSlot = ProgramSlots.FirstOrDefault();
        }

        /// <summary>
        /// Copies the row's fields into a new row without a SubjectChanged handler.
        /// </summary>
        private static ClassProgramEditRow CloneEditRow(ClassProgramEditRow row)
            => new ClassProgramEditRow
            {
                TimeFrom = row.TimeFrom,
                TimeTo = row.TimeTo,
                Subject = row.Subject,
                Teacher = row.Teacher,
                IsMonday = row.IsMonday,
                IsTuesday = row.IsTuesday,
                IsWednesday = row.IsWednesday,
                IsThursday = row.IsThursday,
                IsFriday = row.IsFriday
            };

        /// <summary>
        /// Fills the popup. The committed rows are used when they exist. Otherwise each shown slot
        /// is split into rows, with at least one empty row added so the editor is never blank. Any
        /// previous popup contents are discarded first.
        /// </summary>
        private void OpenEditProgramSlot()
        {
            EditRows.Clear();

            if (_savedEditRows.Count > 0)
            {
                foreach (var savedRow in _savedEditRows)
                {
                    // Routing through CreateEditRow attaches auto-fill and applies it at once.
                    // Teachers are re-read from the current subject mapping, and break end times
                    // are recomputed from the current break settings.
                    EditRows.Add(CreateEditRow(savedRow.ToEditRow()));
                }
            }
            else
            {
                foreach (var slot in ProgramSlots)
                {
                    AddEditRowsForProgramSlot(slot);
                }

                if (EditRows.Count == 0)
                {
                    EditRows.Add(CreateEditRow());
                }
            }

            EditValidationMessage = string.Empty;
            IsEditPopupOpen = true;
        }

        /// <summary>
        /// Commits the popup in a fixed order: drop empty rows, normalize every row's times, check
        /// for days chosen twice, then replace the snapshots, rebuild the grid and persist. An
        /// error stops the save with a message and leaves the popup open.
        /// </summary>
        private void SaveEditProgramSlot()
        {
            // Fully empty rows are skipped rather than rejected. They are not saved, and they
            // vanish the next time the popup is opened from the committed rows.
            var rowsToSave = EditRows.Where(row => !IsEditRowEmpty(row)).ToList();

            if (rowsToSave.Count == 0)
            {
                EditValidationMessage = "Please enter at least one class schedule row.";
                return;
            }

            foreach (var row in rowsToSave)
            {
                // Normalization writes the cleaned times back into each row as it passes. Rows
                // before a failing row keep their normalized text even though the save stops.
                if (!TryNormalizeEditRowTimes(row, out var editValidationMessage))
                {
                    EditValidationMessage = editValidationMessage;
                    return;
                }
            }

            // Runs after normalization, because BuildTimeRange compares the normalized text. "7"
            // and "7:00 AM" then produce the same range key when the normalizer turns them into
            // the same text.
            if (!TryValidateUniqueDaysPerTimeRange(rowsToSave, out var daySelectionValidationMessage))
            {
                EditValidationMessage = daySelectionValidationMessage;
                return;
            }

            _savedEditRows.Clear();
            // Snapshots are copies, so later edits in the popup leave the committed state
            // unchanged.
            _savedEditRows.AddRange(rowsToSave.Select(ClassProgramEditRowSnapshot.FromEditRow));

            RebuildProgramSlots(rowsToSave);
            SelectedProgramSlot = ProgramSlots.FirstOrDefault();
            // Persisting comes after the rebuild, because the stored Slots list is taken from the
            // new ProgramSlots.
            TryPersistClassProgramSlots();

            IsEditPopupOpen = false;
            EditValidationMessage = string.Empty;
        }

        /// <summary>
        /// Edit rows in the store take priority and are rebuilt into the grid. The stored Slots are
        /// used only when the store has no edit rows. When it has neither, the default slots stay.
        /// The settings are applied in every case.
        /// </summary>
        private void LoadPersistedClassProgramSlots()
        {
            var store = ClassProgramStoreService.LoadForCurrentUser();
            LoadClassProgramSettings(store);

            if (store.EditRows.Count > 0)
            {
                _savedEditRows.Clear();
                _savedEditRows.AddRange(store.EditRows.Select(ClassProgramEditRowSnapshot.FromStore));
                // These rows come straight from the snapshots with no auto-fill, so the stored
                // teacher names are shown as they were saved.
                RebuildProgramSlots(_savedEditRows.Select(snapshot => snapshot.ToEditRow()));
                return;
            }

            if (store.Slots.Count == 0)
            {
                return;
            }

            ProgramSlots.Clear();
            foreach (var savedSlot in store.Slots)
            {
                var slot = new ClassProgramSlot
                {
                    TimeRange = savedSlot.TimeRange ?? string.Empty,
                    Monday = savedSlot.Monday ?? string.Empty,
                    Tuesday = savedSlot.Tuesday ?? string.Empty,
                    Wednesday = savedSlot.Wednesday ?? string.Empty,
                    Thursday = savedSlot.Thursday ?? string.Empty,
                    Friday = savedSlot.Friday ?? string.Empty,
                    MondaySubject = savedSlot.MondaySubject ?? string.Empty,
                    MondayTeacher = savedSlot.MondayTeacher ?? string.Empty,
                    TuesdaySubject = savedSlot.TuesdaySubject ?? string.Empty,
                    TuesdayTeacher = savedSlot.TuesdayTeacher ?? string.Empty,
                    WednesdaySubject = savedSlot.WednesdaySubject ?? string.Empty,
                    WednesdayTeacher = savedSlot.WednesdayTeacher ?? string.Empty,
                    ThursdaySubject = savedSlot.ThursdaySubject ?? string.Empty,
                    ThursdayTeacher = savedSlot.ThursdayTeacher ?? string.Empty,
                    FridaySubject = savedSlot.FridaySubject ?? string.Empty,
                    FridayTeacher = savedSlot.FridayTeacher ?? string.Empty,
                    Subject = savedSlot.Subject ?? string.Empty,
                    Teacher = savedSlot.Teacher ?? string.Empty,
                    IsMonday = savedSlot.IsMonday,
                    IsTuesday = savedSlot.IsTuesday,
                    IsWednesday = savedSlot.IsWednesday,
                    IsThursday = savedSlot.IsThursday,
                    IsFriday = savedSlot.IsFriday
                };

                // Only slots whose per-day subject and teacher fields are all blank are refreshed.
                // Slots with any per-day text keep their stored values as they are.
                if (HasOnlyLegacyDayText(slot))
                {
                    slot.RefreshDayCells();
                }

                ProgramSlots.Add(slot);
            }
        }

        /// <summary>
        /// Restores the grade-level choices, with names trimmed and blank names skipped, and the
        /// duration, start-time and lock settings. Blank durations and start time fall back to the
        /// same defaults as the fields. The checkbox list is then rebuilt so the restored choices
        /// take effect.
        /// </summary>
        private void LoadClassProgramSettings(ClassProgramStore store)
        {
            _subjectGradeLevelSettings.Clear();
            foreach (var option in store.SubjectGradeLevelOptions)
            {
                var subjectName = (option.SubjectName ?? string.Empty).Trim();
                if (!string.IsNullOrWhiteSpace(subjectName))
                {
                    _subjectGradeLevelSettings[subjectName] = option.IsGradeLevelEnabled;
                }
            }

            SelectedSubjectMinutes = string.IsNullOrWhiteSpace(store.SelectedSubjectMinutes) ? "60 mins" : store.SelectedSubjectMinutes;
            SelectedMorningStartTime = string.IsNullOrWhiteSpace(store.MorningStartTime) ? "6:00 AM" : store.MorningStartTime;
            SelectedHealthBreakMinutes = string.IsNullOrWhiteSpace(store.HealthBreakMinutes) ? "15 mins" : store.HealthBreakMinutes;
            SelectedLunchBreakMinutes = string.IsNullOrWhiteSpace(store.LunchBreakMinutes) ? "60 mins" : store.LunchBreakMinutes;
            SelectedFlagCeremonyMinutes = string.IsNullOrWhiteSpace(store.FlagCeremonyMinutes) ? "15 mins" : store.FlagCeremonyMinutes;
            IsTimeSlotLocked = store.IsTimeSlotLocked;
            RefreshSubjectGradeLevelOptions(GetConfiguredSubjectNames());
        }

        /// <summary>
        /// Writes the committed rows, the grade-level choices, all settings and the shown slots in
        /// one store object. Within this class only SaveEditProgramSlot calls it, so settings or
        /// checkbox changes reach disk only with the next save.
        /// </summary>
        private void TryPersistClassProgramSlots()
        {
            try
            {
                ClassProgramStoreService.SaveForCurrentUser(new ClassProgramStore
                {
                    EditRows = _savedEditRows.Select(snapshot => snapshot.ToStore()).ToList(),
                    SubjectGradeLevelOptions = SubjectGradeLevelOptions.Select(option => new ClassProgramSubjectGradeLevelStore
                    {
                        SubjectName = option.SubjectName,
                        IsGradeLevelEnabled = option.IsGradeLevelEnabled
                    }).ToList(),
                    SelectedSubjectMinutes = SelectedSubjectMinutes,
                    MorningStartTime = SelectedMorningStartTime,
                    HealthBreakMinutes = SelectedHealthBreakMinutes,
                    LunchBreakMinutes = SelectedLunchBreakMinutes,
                    FlagCeremonyMinutes = SelectedFlagCeremonyMinutes,
                    IsTimeSlotLocked = IsTimeSlotLocked,
                    Slots = ProgramSlots.Select(slot => new ClassProgramSlotStore
                    {
                        TimeRange = slot.TimeRange,
                        Monday = slot.Monday,
                        Tuesday = slot.Tuesday,
                        Wednesday = slot.Wednesday,
                        Thursday = slot.Thursday,
                        Friday = slot.Friday,
                        MondaySubject = slot.MondaySubject,
                        MondayTeacher = slot.MondayTeacher,
                        TuesdaySubject = slot.TuesdaySubject,
                        TuesdayTeacher = slot.TuesdayTeacher,
                        WednesdaySubject = slot.WednesdaySubject,
                        WednesdayTeacher = slot.WednesdayTeacher,
                        ThursdaySubject = slot.ThursdaySubject,
                        ThursdayTeacher = slot.ThursdayTeacher,
                        FridaySubject = slot.FridaySubject,
                        FridayTeacher = slot.FridayTeacher,
                        Subject = slot.Subject,
                        Teacher = slot.Teacher,
                        IsMonday = slot.IsMonday,
                        IsTuesday = slot.IsTuesday,
                        IsWednesday = slot.IsWednesday,
                        IsThursday = slot.IsThursday,
                        IsFriday = slot.IsFriday
                    }).ToList()
                });
            }
            catch
            {
                // Any exception from saving becomes this warning. The in-memory program is already
                // updated and stays in effect for the session.
                AppMessageBox.Show(
                    "The Class Program was updated for this session, but CyreDor could not save it for the next restart.",
                    "Class Program Save Warning",
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Turns edit rows into grid rows. Rows with the same time range (ignoring case) merge into
        /// one slot in the order each range first appears, with no sorting. For example, "Math"
        /// 7:00–8:00 AM on Monday and Wednesday plus "Science" 7:00–8:00 AM on Tuesday give one
        /// slot with three filled day cells.
        /// </summary>
        private void RebuildProgramSlots(IEnumerable<ClassProgramEditRow> rowsToSave)
        {
            ProgramSlots.Clear();
            var mergedSlotsByTimeRange = new Dictionary<string, ClassProgramSlot>(StringComparer.OrdinalIgnoreCase);

            foreach (var row in rowsToSave)
            {
                // After-class rows each get their own slot with no time range and are never
                // merged.
                if (row.IsAfterClassSubject)
                {
                    ProgramSlots.Add(new ClassProgramSlot
                    {
                        Subject = row.Subject.Trim()
                    });
                    continue;
                }

                var timeRange = BuildTimeRange(row);
                // A row with no time gets a key unique to its position, such as "__row_3" when
                // three slots exist. Such rows are never merged with each other or with timed
                // rows.
                var mergeKey = !string.IsNullOrWhiteSpace(timeRange) ? timeRange : $"__row_{ProgramSlots.Count}";
                if (!mergedSlotsByTimeRange.TryGetValue(mergeKey, out var slot))
                {
                    slot = new ClassProgramSlot
                    {
                        TimeRange = timeRange
                    };
                    mergedSlotsByTimeRange[mergeKey] = slot;
                    ProgramSlots.Add(slot);
                }

                // A break takes over the slot for all five days and clears the teacher, whichever
                // days the row itself had checked.
                if (row.IsBreakSubject)
                {
                    slot.Subject = row.Subject.Trim();
                    slot.Teacher = string.Empty;
                    slot.IsMonday = true;
                    slot.IsTuesday = true;
                    slot.IsWednesday = true;
                    slot.IsThursday = true;
                    slot.IsFriday = true;
                    slot.RefreshDayCells();
                }
                else
                {
                    ApplyDisplayDayCell(slot, 0, row.IsMonday, row);
                    ApplyDisplayDayCell(slot, 1, row.IsTuesday, row);
                    ApplyDisplayDayCell(slot, 2, row.IsWednesday, row);
                    ApplyDisplayDayCell(slot, 3, row.IsThursday, row);
                    ApplyDisplayDayCell(slot, 4, row.IsFriday, row);
                }
            }
        }

        /// <summary>
        /// Fills one day cell only when that day is checked. For a Blank row, the Teacher field is
        /// the cell text and no teacher is shown, with IsBlankSubject passed as the last argument.
        /// Other rows show the subject, with its grade level when enabled, and the teacher.
        /// </summary>
        private void ApplyDisplayDayCell(ClassProgramSlot slot, int dayIndex, bool isSelected, ClassProgramEditRow row)
        {
            if (!isSelected)
            {
                return;
            }

            slot.SetDayCell(
                dayIndex,
                true,
                row.IsBlankSubject ? row.Teacher : FormatSubjectWithGradeLevel(row.Subject),
                row.IsBlankSubject ? string.Empty : row.Teacher,
                row.IsBlankSubject);
        }

        /// <summary>
        /// Adds the grade level to regular subjects. With "Math" and a grade level of "Grade 7",
        /// NormalizeGradeLevelText gives "7" and the result is "Math 7". "Math 7" is left as it is,
        /// and so are special, blank or disabled subjects.
        /// </summary>
        private string FormatSubjectWithGradeLevel(string subject)
        {
            var displayName = (subject ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(displayName)
                || ClassProgramSlot.IsSpecialSubjectName(displayName)
                || ClassProgramSlot.IsBlankSubjectName(displayName)
                || !ShouldShowGradeLevelForSubject(displayName))
            {
                return displayName;
            }

            var gradeLevel = GetGradeLevelForSubject(displayName);
            if (string.IsNullOrWhiteSpace(gradeLevel) || ContainsGradeLevel(displayName, gradeLevel))
            {
                return displayName;
            }

            return displayName + " " + gradeLevel;
        }

        /// <summary>
        /// The live checkbox wins when one exists. Otherwise the saved setting is used, and a
        /// subject with neither counts as enabled.
        /// </summary>
        private bool ShouldShowGradeLevelForSubject(string subjectName)
        {
            var option = SubjectGradeLevelOptions.FirstOrDefault(option =>
                string.Equals(option.SubjectName, subjectName, StringComparison.OrdinalIgnoreCase));

            return option?.IsGradeLevelEnabled
                ?? (!_subjectGradeLevelSettings.TryGetValue(subjectName, out var savedValue) || savedValue);
        }

        /// <summary>
        /// A configured class record entry with the same trimmed name (ignoring case) and a
        /// non-blank grade level supplies the grade. Failing that, the main view model's GradeLevel
        /// is used.
        /// </summary>
        private string GetGradeLevelForSubject(string subjectName)
        {
            var configuredEntry = _mainViewModel.ConfiguredClassRecordEntries
                .FirstOrDefault(entry =>
                    string.Equals((entry.SubjectName ?? string.Empty).Trim(), subjectName, StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(entry.GradeLevel));

            return NormalizeGradeLevelText(configuredEntry?.GradeLevel ?? _mainViewModel.GradeLevel);
        }

        /// <summary>
        /// Removes the first matching leading word, compared without regard to case, then trims and
        /// collapses runs of spaces. "Grade  7" becomes "7", and "Gr. 10  A" becomes "10 A". Blank
        /// or null input gives an empty string.
        /// </summary>
        private static string NormalizeGradeLevelText(string gradeLevel)
        {
            var normalized = (gradeLevel ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return string.Empty;
            }

            foreach (var prefix in new[] { "Grade", "Gr.", "GR.", "grade" })
            {
                if (normalized.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    normalized = normalized[prefix.Length..].Trim();
                    break;
                }
            }

            return string.Join(" ", normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>
        /// Compares whole space-separated words only. "Math 7" already contains "7", but "Math7"
        /// does not. A grade level that contains a space never matches a single word, so it is
        /// always appended.
        /// </summary>
        private static bool ContainsGradeLevel(string subjectName, string gradeLevel)
            => subjectName.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Any(part => string.Equals(part, gradeLevel, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Splits one shown slot into edit rows when there are no committed rows. Days are grouped
        /// by subject and teacher, so a slot showing Math with the same teacher on Monday and
        /// Wednesday becomes one row with both days checked. A day's own text falls back to the
        /// slot-level Subject and Teacher.
        /// </summary>
        private void AddEditRowsForProgramSlot(ClassProgramSlot slot)
        {
            ParseTimeRange(slot.TimeRange, out var timeFrom, out var timeTo);

            // A break or after-class slot becomes a single row that keeps the slot's own day
            // flags.
            if (slot.IsAfterClassSubject || slot.IsBreakSubject)
            {
                EditRows.Add(CreateEditRow(
                    timeFrom,
                    timeTo,
                    slot.Subject,
                    slot.Teacher,
                    slot.IsMonday,
                    slot.IsTuesday,
                    slot.IsWednesday,
                    slot.IsThursday,
                    slot.IsFriday));
                return;
            }

            var dayValues = new[]
            {
                new { Index = 0, IsSelected = slot.IsMonday, Subject = FirstNonEmpty(slot.MondaySubject, slot.Subject), Teacher = FirstNonEmpty(slot.MondayTeacher, slot.Teacher) },
                new { Index = 1, IsSelected = slot.IsTuesday, Subject = FirstNonEmpty(slot.TuesdaySubject, slot.Subject), Teacher = FirstNonEmpty(slot.TuesdayTeacher, slot.Teacher) },
                new { Index = 2, IsSelected = slot.IsWednesday, Subject = FirstNonEmpty(slot.WednesdaySubject, slot.Subject), Teacher = FirstNonEmpty(slot.WednesdayTeacher, slot.Teacher) },
                new { Index = 3, IsSelected = slot.IsThursday, Subject = FirstNonEmpty(slot.ThursdaySubject, slot.Subject), Teacher = FirstNonEmpty(slot.ThursdayTeacher, slot.Teacher) },
                new { Index = 4, IsSelected = slot.IsFriday, Subject = FirstNonEmpty(slot.FridaySubject, slot.Subject), Teacher = FirstNonEmpty(slot.FridayTeacher, slot.Teacher) }
            };

            // A day takes part when it is checked or has any text. The grouping key joins subject
            // and teacher with a unit-separator character, so "AB" with "C" and "A" with "BC" stay
            // apart. Case is ignored.
            foreach (var group in dayValues
                .Where(day => day.IsSelected || !string.IsNullOrWhiteSpace(day.Subject) || !string.IsNullOrWhiteSpace(day.Teacher))
                .GroupBy(day => day.Subject + "\u001F" + day.Teacher, StringComparer.OrdinalIgnoreCase))
            {
                var firstDay = group.First();
                var row = CreateEditRow(timeFrom, timeTo, firstDay.Subject, firstDay.Teacher);
                foreach (var day in group)
                {
                    SetEditRowDay(row, day.Index, true);
                }

                EditRows.Add(row);
            }

            // A slot with nothing on any day still becomes one row with no days checked, as long
            // as it has a time range or subject. The empty default slots take this path and come
            // through as rows with only times.
            if (!dayValues.Any(day => day.IsSelected || !string.IsNullOrWhiteSpace(day.Subject) || !string.IsNullOrWhiteSpace(day.Teacher)) &&
                (!string.IsNullOrWhiteSpace(slot.TimeRange) || !string.IsNullOrWhiteSpace(slot.Subject)))
            {
                EditRows.Add(CreateEditRow(timeFrom, timeTo, slot.Subject, slot.Teacher));
            }
        }

        /// <summary>
        /// True when no per-day subject or teacher text is present. Only the Slots-only load path
        /// uses it.
        /// </summary>
        private static bool HasOnlyLegacyDayText(ClassProgramSlot slot)
            => string.IsNullOrWhiteSpace(slot.MondaySubject)
               && string.IsNullOrWhiteSpace(slot.MondayTeacher)
               && string.IsNullOrWhiteSpace(slot.TuesdaySubject)
               && string.IsNullOrWhiteSpace(slot.TuesdayTeacher)
               && string.IsNullOrWhiteSpace(slot.WednesdaySubject)
               && string.IsNullOrWhiteSpace(slot.WednesdayTeacher)
               && string.IsNullOrWhiteSpace(slot.ThursdaySubject)
               && string.IsNullOrWhiteSpace(slot.ThursdayTeacher)
               && string.IsNullOrWhiteSpace(slot.FridaySubject)
               && string.IsNullOrWhiteSpace(slot.FridayTeacher);

        /// <summary>
        /// Whitespace-only values count as empty. The first real value is returned trimmed, or an
        /// empty string when there is none.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
            => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;

        /// <summary>
        /// Indexes 0 to 4 are Monday to Friday. Any other index changes nothing.
        /// </summary>
        private static void SetEditRowDay(ClassProgramEditRow row, int dayIndex, bool value)
        {
            switch (dayIndex)
            {
                case 0:
                    row.IsMonday = value;
                    break;
                case 1:
                    row.IsTuesday = value;
                    break;
                case 2:
                    row.IsWednesday = value;
                    break;
                case 3:
                    row.IsThursday = value;
                    break;
                case 4:
                    row.IsFriday = value;
                    break;
            }
        }

        /// <summary>
        /// Builds the text used to merge slots and detect duplicates. The start is normalized
        /// first, and its parsed value is passed as preferAfter when normalizing the end. Text that
        /// fails normalization is kept trimmed. Both parts give "From - To", one part gives that
        /// part alone, and neither gives an empty string.
        /// </summary>
        private static string BuildTimeRange(ClassProgramEditRow row)
        {
            if (row.IsAfterClassSubject)
            {
                return string.Empty;
            }

            var timeFrom = NormalizeScheduleTimeOrTrim(row.TimeFrom);
            var timeFromValue = ClassProgramTimeNormalizer.TryGetScheduleTime(timeFrom, out var normalizedTimeFrom)
                ? normalizedTimeFrom
                : (TimeSpan?)null;
            var timeTo = NormalizeScheduleTimeOrTrim(row.TimeTo, timeFromValue);

            if (!string.IsNullOrWhiteSpace(timeFrom) && !string.IsNullOrWhiteSpace(timeTo))
            {
                // The " - " separator is the one ParseTimeRange splits on.
                return timeFrom + " - " + timeTo;
            }

            return string.IsNullOrWhiteSpace(timeFrom) ? timeTo : timeFrom;
        }

        /// <summary>
        /// Checks a row's times and, on success, writes them back normalized. After-class rows have
        /// their times cleared. Blank times are allowed. When both ends parse, the end must be
        /// later than the start, so 9:00 AM to 9:00 AM fails. The row is modified only when the
        /// method returns true.
        /// </summary>
        private static bool TryNormalizeEditRowTimes(ClassProgramEditRow row, out string validationMessage)
        {
            validationMessage = string.Empty;

            if (row.IsAfterClassSubject)
            {
                row.TimeFrom = string.Empty;
                row.TimeTo = string.Empty;
                return true;
            }

            if (!TryNormalizeOptionalScheduleTime(row.TimeFrom, null, out var normalizedTimeFrom))
            {
                validationMessage = GetScheduleTimeValidationMessage(row.TimeFrom);
                return false;
            }

            // preferAfter stays null when the start is blank, so the end is normalized with no
            // start to compare against.
            var timeFromValue = ClassProgramTimeNormalizer.TryGetScheduleTime(normalizedTimeFrom, out var parsedTimeFrom)
                ? parsedTimeFrom
                : (TimeSpan?)null;

            if (!TryNormalizeOptionalScheduleTime(row.TimeTo, timeFromValue, out var normalizedTimeTo))
            {
                validationMessage = GetScheduleTimeValidationMessage(row.TimeTo);
                return false;
            }

            if (timeFromValue.HasValue &&
                ClassProgramTimeNormalizer.TryGetScheduleTime(normalizedTimeTo, out var timeToValue) &&
                timeToValue <= timeFromValue.Value)
            {
                validationMessage = "Please make sure each class schedule end time is later than its start time.";
                return false;
            }

            row.TimeFrom = normalizedTimeFrom;
            row.TimeTo = normalizedTimeTo;
            return true;
        }

        /// <summary>
        /// Blank input is accepted as an empty time. Anything else must pass
        /// ClassProgramTimeNormalizer.TryNormalize.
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
        /// Lenient form for display and merging. It returns the normalized time when possible and
        /// the trimmed input otherwise, without failing.
        /// </summary>
        private static string NormalizeScheduleTimeOrTrim(string? value, TimeSpan? preferAfter = default)
            => ClassProgramTimeNormalizer.TryNormalize(value, out var normalized, preferAfter)
                ? normalized
                : (value ?? string.Empty).Trim();

        private static string GetScheduleTimeValidationMessage(string? value)
            => "Please enter a valid class schedule time from 6:00 AM to 8:00 PM. AM/PM is automatic, so you may type a simple time like 6, 6:30, 1, or 8 PM. Invalid value: "
               + (value ?? string.Empty).Trim();

        /// <summary>
        /// Rejects a day claimed twice within one time range. Two rows at "7:00 AM - 8:00 AM" that
        /// both check Monday report "Monday at 7:00 AM - 8:00 AM". Rows with no time range or no
        /// checked days are skipped, and each conflict is listed once, in the order found.
        /// </summary>
        private static bool TryValidateUniqueDaysPerTimeRange(IReadOnlyList<ClassProgramEditRow> rows, out string validationMessage)
        {
            validationMessage = string.Empty;
            var daysByTimeRange = new Dictionary<string, HashSet<int>>(StringComparer.OrdinalIgnoreCase);
            var conflictingDays = new List<string>();

            foreach (var row in rows)
            {
                if (row.IsAfterClassSubject)
                {
                    continue;
                }

                var timeRange = BuildTimeRange(row);
                if (string.IsNullOrWhiteSpace(timeRange))
                {
                    continue;
                }

                var selectedDayIndexes = GetSelectedDayIndexesForConflict(row).ToList();
                if (selectedDayIndexes.Count == 0)
                {
                    continue;
                }

                if (!daysByTimeRange.TryGetValue(timeRange, out var selectedDays))
                {
                    selectedDays = new HashSet<int>();
                    daysByTimeRange[timeRange] = selectedDays;
                }

                foreach (var dayIndex in selectedDayIndexes)
                {
                    if (!selectedDays.Add(dayIndex))
                    {
                        conflictingDays.Add(GetDayName(dayIndex) + " at " + timeRange);
                    }
                }
            }

            if (conflictingDays.Count == 0)
            {
                return true;
            }

            validationMessage = "Please uncheck duplicate day selections for the same time range: "
                + string.Join(", ", conflictingDays.Distinct(StringComparer.OrdinalIgnoreCase))
                + ".";
            return false;
        }

        /// <summary>
        /// A break claims all five days, so it conflicts with any class row that checks a day in
        /// the same time range.
        /// </summary>
        private static IEnumerable<int> GetSelectedDayIndexesForConflict(ClassProgramEditRow row)
        {
            if (row.IsBreakSubject)
            {
                return Enumerable.Range(0, 5);
            }

            var selectedDays = new List<int>();
            if (row.IsMonday)
            {
                selectedDays.Add(0);
            }

            if (row.IsTuesday)
            {
                selectedDays.Add(1);
            }

            if (row.IsWednesday)
            {
                selectedDays.Add(2);
            }

            if (row.IsThursday)
            {
                selectedDays.Add(3);
            }

            if (row.IsFriday)
            {
                selectedDays.Add(4);
            }

            return selectedDays;
        }

        /// <summary>
        /// Index 0 is Monday through 4 for Friday. Any other index yields "day".
        /// </summary>
        private static string GetDayName(int dayIndex)
            => dayIndex switch
            {
                0 => "Monday",
                1 => "Tuesday",
                2 => "Wednesday",
                3 => "Thursday",
                4 => "Friday",
                _ => "day"
            };

        /// <summary>
        /// Closes without committing. OpenEditProgramSlot clears EditRows on the next open, so
        /// unsaved rows are dropped then.
        /// </summary>
        private void CancelEditProgramSlot()
        {
            IsEditPopupOpen = false;
            EditValidationMessage = string.Empty;
        }

        /// <summary>
        /// Appends a Blank row placed after the last timed row. When the popup is closed, it opens
        /// it with the committed rows loaded first, so the new row joins those rows.
        /// </summary>
        private void AddProgramSlot()
        {
            var defaultTimeRange = GetNextDefaultTimeRange();

            if (IsEditPopupOpen)
            {
                EditRows.Add(CreateBlankEditRow(defaultTimeRange.TimeFrom, defaultTimeRange.TimeTo));
                EditValidationMessage = string.Empty;
                return;
            }

            OpenEditProgramSlot();
            // Computed again because OpenEditProgramSlot has just replaced EditRows, so the first
            // value was based on the old popup contents.
            defaultTimeRange = GetNextDefaultTimeRange();
            var newRow = CreateBlankEditRow(defaultTimeRange.TimeFrom, defaultTimeRange.TimeTo);
            EditRows.Add(newRow);
            EditValidationMessage = string.Empty;
            IsEditPopupOpen = true;
        }

        /// <summary>
        /// Inserts a new Blank row with the source's times directly below the source. Subject,
        /// teacher and days are not copied. If the source is no longer in EditRows, the row goes at
        /// the end.
        /// </summary>
        private void DuplicateProgramSlot(ClassProgramEditRow? source)
        {
            if (source is null)
            {
                return;
            }

            var duplicateRow = CreateBlankEditRow(source.TimeFrom, source.TimeTo);

            var sourceIndex = EditRows.IndexOf(source);
            if (sourceIndex < 0)
            {
                EditRows.Add(duplicateRow);
            }
            else
            {
                EditRows.Insert(sourceIndex + 1, duplicateRow);
            }

            EditValidationMessage = string.Empty;
        }

        /// <summary>
        /// Removes the row from the popup only. A row not in EditRows is ignored, and the removal
        /// is committed only by SaveEditProgramSlot.
        /// </summary>
        private void DeleteProgramSlot(ClassProgramEditRow? source)
        {
            if (source is null)
            {
                return;
            }

            EditRows.Remove(source);
            EditValidationMessage = string.Empty;
        }

        /// <summary>
        /// Exports the current ProgramSlots to a single sheet. Cancelling the dialog does nothing.
        /// An IOException, such as from a target file held open, gets a specific warning, and any
        /// other exception is shown with its message.
        /// </summary>
        private void ExportToExcel()
        {
            var dialog = new SaveFileDialog
            {
                Title = "Export Class Program",
                Filter = "Excel Workbook (*.xlsx)|*.xlsx",
                FileName = "CyreDor_Class_Program.xlsx",
                AddExtension = true,
                DefaultExt = ".xlsx"
            };

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                // The workbook is disposed at the end of the try block, whether or not saving
                // succeeds.
                using var workbook = new XLWorkbook();
                var worksheet = workbook.Worksheets.Add("Class Program");
                WriteClassProgramWorksheet(worksheet);
                workbook.SaveAs(dialog.FileName);

                AppMessageBox.Show("Class Program exported successfully to Excel.", "Export Successful", MessageBoxImage.Information, dialog.FileName);
            }
            catch (IOException)
            {
                AppMessageBox.Show("The Excel file is currently open or locked by another app. Please close the workbook, then try exporting again.", "Excel File In Use", MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                AppMessageBox.Show("Unable to export the Class Program: " + ex.Message, "Export Failed", MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Exports the current ProgramSlots by filling the Word template next to the executable. A
        /// missing template is reported before anything is written. IO and other failures are
        /// handled the same way as in ExportToExcel.
        /// </summary>
        private void ExportToWord()
        {
            var dialog = new SaveFileDialog
            {
                Title = "Export Class Program",
                Filter = "Word Document (*.docx)|*.docx",
                FileName = "CyreDor_Class_Program.docx",
                AddExtension = true,
                DefaultExt = ".docx"
            };

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                var templatePath = GetClassProgramTemplatePath();
                if (!File.Exists(templatePath))
                {
                    AppMessageBox.Show("The Class Program Word template was not found. Please reinstall CyreDor or restore Templates\\CLASS PROGRAM.docx beside the app.", "Template Missing", MessageBoxImage.Warning);
                    return;
                }

                var rows = ProgramSlots.Select(CreateClassProgramWordExportRow).ToList();
                // The caller-supplied context is used when one is available. Otherwise only the
                // title and the grade and section are filled in.
                var context = WordExportContextProvider?.Invoke()
                    ?? BuildDefaultWordExportContext();
                ProgramWordExportService.ExportScheduleFromTemplate(dialog.FileName, templatePath, context, rows);

                AppMessageBox.Show("Class Program exported successfully to Word.", "Export Successful", MessageBoxImage.Information, dialog.FileName);
            }
            catch (IOException)
            {
                AppMessageBox.Show("The Word file is currently open or locked by another app. Please close the document, then try exporting again.", "Word File In Use", MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                AppMessageBox.Show("Unable to export the Class Program: " + ex.Message, "Export Failed", MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Fallback context: the fixed title plus the grade and section from MainViewModel, with
        /// the school year and all name fields left empty.
        /// </summary>
        private ProgramWordExportContext BuildDefaultWordExportContext()
        {
            return new ProgramWordExportContext(
                Title: "CLASS PROGRAM",
                GradeSection: BuildGradeAndSectionText(_mainViewModel.GradeLevel, _mainViewModel.SectionName),
                SchoolYear: string.Empty,
                AdviserName: string.Empty,
                DepartmentHeadName: string.Empty,
                PrincipalName: string.Empty);
        }

        /// <summary>
        /// The template path depends on AppContext.BaseDirectory, not the current working
        /// directory.
        /// </summary>
        private static string GetClassProgramTemplatePath()
        {
            return Path.Combine(AppContext.BaseDirectory, "Templates", "CLASS PROGRAM.docx");
        }

        /// <summary>
        /// Prefixes "Grade " unless the text already starts with it (ignoring case), then joins
        /// with the section. "7" and "A" give "Grade 7 - A", "Grade 7" and "" give "Grade 7", and
        /// "" and "A" give "A".
        /// </summary>
        private static string BuildGradeAndSectionText(string gradeLevel, string sectionName)
        {
            var cleanGradeLevel = (gradeLevel ?? string.Empty).Trim();

            if (!string.IsNullOrWhiteSpace(cleanGradeLevel) &&
                !cleanGradeLevel.StartsWith("Grade", StringComparison.OrdinalIgnoreCase))
            {
                cleanGradeLevel = "Grade " + cleanGradeLevel;
            }

            var cleanSection = (sectionName ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(cleanGradeLevel))
            {
                return cleanSection;
            }

            if (string.IsNullOrWhiteSpace(cleanSection))
            {
                return cleanGradeLevel;
            }

            return cleanGradeLevel + " - " + cleanSection;
        }

        /// <summary>
        /// Chooses one of four row kinds. After-class rows put the subject in the time column and
        /// span the full width. Break rows keep the time and carry the subject. Slots with a merged
        /// blank span use DayMerge. All other slots give five day texts.
        /// </summary>
        private static ProgramWordExportRow CreateClassProgramWordExportRow(ClassProgramSlot slot)
        {
            if (slot.IsAfterClassSubject)
            {
                return new ProgramWordExportRow(
                    slot.Subject,
                    "",
                    "",
                    "",
                    "",
                    "",
                    ProgramWordExportRowKind.FullWidth,
                    slot.Subject);
            }

            if (slot.IsBreakSubject)
            {
                return new ProgramWordExportRow(
                    slot.TimeRange,
                    "",
                    "",
                    "",
                    "",
                    "",
                    ProgramWordExportRowKind.Break,
                    slot.Subject);
            }

            if (slot.HasMergedBlankSpan)
            {
                return new ProgramWordExportRow(
                    slot.TimeRange,
                    GetClassProgramWordDayText(slot.IsMonday, slot.MondaySubject, slot.MondayTeacher, slot.Monday),
                    GetClassProgramWordDayText(slot.IsTuesday, slot.TuesdaySubject, slot.TuesdayTeacher, slot.Tuesday),
                    GetClassProgramWordDayText(slot.IsWednesday, slot.WednesdaySubject, slot.WednesdayTeacher, slot.Wednesday),
                    GetClassProgramWordDayText(slot.IsThursday, slot.ThursdaySubject, slot.ThursdayTeacher, slot.Thursday),
                    GetClassProgramWordDayText(slot.IsFriday, slot.FridaySubject, slot.FridayTeacher, slot.Friday),
                    ProgramWordExportRowKind.DayMerge,
                    slot.BlankMergedText,
                    Math.Max(0, slot.BlankStartGridColumn - 1),
                    slot.BlankColumnSpan);
            }

            return new ProgramWordExportRow(
                slot.TimeRange,
                GetClassProgramWordDayText(slot.IsMonday, slot.MondaySubject, slot.MondayTeacher, slot.Monday),
                GetClassProgramWordDayText(slot.IsTuesday, slot.TuesdaySubject, slot.TuesdayTeacher, slot.Tuesday),
                GetClassProgramWordDayText(slot.IsWednesday, slot.WednesdaySubject, slot.WednesdayTeacher, slot.Wednesday),
                GetClassProgramWordDayText(slot.IsThursday, slot.ThursdaySubject, slot.ThursdayTeacher, slot.Thursday),
                GetClassProgramWordDayText(slot.IsFriday, slot.FridaySubject, slot.FridayTeacher, slot.Friday));
        }

        /// <summary>
        /// Shared by the Word and Excel exports. With a subject and a teacher the text is
        /// "subject", a line break, then "teacher". With only one of them, that one is used. With
        /// neither, the slot's legacy day text is used. Unchecked days give an empty string.
        /// </summary>
        private static string GetClassProgramWordDayText(bool hasClass, string subject, string teacher, string fallbackText)
        {
            if (!hasClass)
            {
                return string.Empty;
            }

            if (string.IsNullOrWhiteSpace(subject))
            {
                return string.IsNullOrWhiteSpace(teacher)
                    ? (fallbackText ?? string.Empty).Trim()
                    : teacher.Trim();
            }

            return string.IsNullOrWhiteSpace(teacher)
                ? subject.Trim()
                : subject.Trim() + Environment.NewLine + teacher.Trim();
        }

        /// <summary>
        /// Layout: row 1 is the title, row 2 the subtitle, row 3 is left empty, row 4 holds the
        /// headers and slots start at row 5. Borders, wrapping and heights are applied after the
        /// slot rows are written, so they cover exactly the rows in use.
        /// </summary>
        private void WriteClassProgramWorksheet(IXLWorksheet worksheet)
        {
            var titleRange = worksheet.Range("A1:F1");
            titleRange.Merge();
            titleRange.Value = "CLASS PROGRAM";
            titleRange.Style.Font.Bold = true;
            titleRange.Style.Font.FontSize = 18;
            titleRange.Style.Font.FontColor = XLColor.White;
            titleRange.Style.Fill.BackgroundColor = XLColor.FromHtml("#1E6D78");
            titleRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            titleRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

            var subtitleRange = worksheet.Range("A2:F2");
            subtitleRange.Merge();
            subtitleRange.Value = "Weekly class schedule by day and time range";
            subtitleRange.Style.Font.FontColor = XLColor.FromHtml("#45646D");
            subtitleRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

            string[] headers = { "TIME", "MONDAY", "TUESDAY", "WEDNESDAY", "THURSDAY", "FRIDAY" };
            for (var column = 1; column <= headers.Length; column++)
            {
                worksheet.Cell(4, column).Value = headers[column - 1];
            }

            var headerRange = worksheet.Range("A4:F4");
            headerRange.Style.Font.Bold = true;
            headerRange.Style.Font.FontColor = XLColor.White;
            headerRange.Style.Fill.BackgroundColor = XLColor.FromHtml("#244B55");
            headerRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            headerRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

            var row = 5;
            foreach (var slot in ProgramSlots)
            {
                WriteClassProgramSlotRow(worksheet, slot, row);
                row++;
            }

            // With no slots, row is still 5, so the bordered range stops at the header row 4.
            var dataRange = worksheet.Range(1, 1, Math.Max(row - 1, 4), 6);
            dataRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            dataRange.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
            dataRange.Style.Border.OutsideBorderColor = XLColor.FromHtml("#B8CBD1");
            dataRange.Style.Border.InsideBorderColor = XLColor.FromHtml("#B8CBD1");
            dataRange.Style.Alignment.WrapText = true;
            dataRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

            worksheet.Column(1).Width = 22;
            for (var column = 2; column <= 6; column++)
            {
                worksheet.Column(column).Width = 24;
            }

            worksheet.Row(1).Height = 28;
            worksheet.Row(4).Height = 24;
            for (var currentRow = 5; currentRow < row; currentRow++)
            {
                worksheet.Row(currentRow).Height = 38;
            }

            // Freezing four rows keeps the headers visible while scrolling. FitToPages(1, 0) fits
            // the sheet to one page wide and leaves the number of pages tall unset.
            worksheet.SheetView.FreezeRows(4);
            worksheet.PageSetup.PageOrientation = XLPageOrientation.Landscape;
            worksheet.PageSetup.FitToPages(1, 0);
        }

        /// <summary>
        /// After-class slots merge columns A to F into one left-aligned bold cell. Break slots put
        /// the time in A and merge B to F for the break name. Other slots write each day cell
        /// separately.
        /// </summary>
        private static void WriteClassProgramSlotRow(IXLWorksheet worksheet, ClassProgramSlot slot, int row)
        {
            if (slot.IsAfterClassSubject)
            {
                var afterClassSubjectRange = worksheet.Range(row, 1, row, 6);
                afterClassSubjectRange.Merge();
                afterClassSubjectRange.Value = slot.Subject;
                afterClassSubjectRange.Style.Fill.BackgroundColor = XLColor.FromHtml("#EDF3F6");
                afterClassSubjectRange.Style.Font.Bold = true;
                afterClassSubjectRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                afterClassSubjectRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                return;
            }

            worksheet.Cell(row, 1).Value = slot.TimeRange;
            worksheet.Cell(row, 1).Style.Font.Bold = true;
            worksheet.Cell(row, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

            if (slot.IsBreakSubject)
            {
                var breakRange = worksheet.Range(row, 2, row, 6);
                breakRange.Merge();
                breakRange.Value = slot.Subject;
                breakRange.Style.Fill.BackgroundColor = XLColor.FromHtml("#EAF5F8");
                breakRange.Style.Font.Bold = true;
                breakRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                breakRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                return;
            }

            WriteDayCell(worksheet.Cell(row, 2), slot.IsMonday, slot.MondaySubject, slot.MondayTeacher, slot.Monday);
            WriteDayCell(worksheet.Cell(row, 3), slot.IsTuesday, slot.TuesdaySubject, slot.TuesdayTeacher, slot.Tuesday);
            WriteDayCell(worksheet.Cell(row, 4), slot.IsWednesday, slot.WednesdaySubject, slot.WednesdayTeacher, slot.Wednesday);
            WriteDayCell(worksheet.Cell(row, 5), slot.IsThursday, slot.ThursdaySubject, slot.ThursdayTeacher, slot.Thursday);
            WriteDayCell(worksheet.Cell(row, 6), slot.IsFriday, slot.FridaySubject, slot.FridayTeacher, slot.Friday);
        }

        /// <summary>
        /// Unchecked days stay empty and unstyled, so only scheduled cells are bold and centred.
        /// </summary>
        private static void WriteDayCell(IXLCell cell, bool hasClass, string subject, string teacher, string fallbackText)
        {
            if (!hasClass)
            {
                return;
            }

            cell.Value = GetClassProgramWordDayText(hasClass, subject, teacher, fallbackText);
            cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            cell.Style.Font.Bold = true;
        }

        /// <summary>
        /// A row with only a day checked counts as filled. A new Blank row has the subject "Blank",
        /// so it is saved even if left untouched.
        /// </summary>
        private static bool IsEditRowEmpty(ClassProgramEditRow row)
            => string.IsNullOrWhiteSpace(row.TimeFrom) &&
               string.IsNullOrWhiteSpace(row.TimeTo) &&
               string.IsNullOrWhiteSpace(row.Subject) &&
               string.IsNullOrWhiteSpace(row.Teacher) &&
               !row.HasAnyDaySelected;

        /// <summary>
        /// Builds a row and hooks SubjectChanged to auto-fill, then applies auto-fill once. The
        /// teacher argument is overwritten for mapped regular subjects and becomes empty for
        /// unmapped ones, which are not Blank, break or teacherless. Break rows have their end time
        /// recomputed.
        /// </summary>
        private ClassProgramEditRow CreateEditRow(
            string timeFrom = "",
            string timeTo = "",
            string subject = "",
            string teacher = "",
            bool isMonday = false,
            bool isTuesday = false,
            bool isWednesday = false,
            bool isThursday = false,
            bool isFriday = false)
        {
            var row = new ClassProgramEditRow
            {
                TimeFrom = timeFrom,
                TimeTo = timeTo,
                Subject = subject,
                Teacher = teacher,
                IsMonday = isMonday,
                IsTuesday = isTuesday,
                IsWednesday = isWednesday,
                IsThursday = isThursday,
                IsFriday = isFriday
            };
            row.SubjectChanged = ApplyTeacherFromInputData;
            ApplyTeacherFromInputData(row);
            return row;
        }

        /// <summary>
        /// Uses the subject "Blank" and an empty teacher, so ApplyTeacherFromInputData leaves this
        /// row's teacher untouched if the row is treated as a Blank subject.
        /// </summary>
        private ClassProgramEditRow CreateBlankEditRow(string timeFrom = "", string timeTo = "")
            => CreateEditRow(timeFrom, timeTo, "Blank", "");

        /// <summary>
        /// Hooks auto-fill onto an existing row and applies it at once, with the same overwriting
        /// effects as the other overload.
        /// </summary>
        private ClassProgramEditRow CreateEditRow(ClassProgramEditRow row)
        {
            row.SubjectChanged = ApplyTeacherFromInputData;
            ApplyTeacherFromInputData(row);
            return row;
        }

        /// <summary>
        /// Suggests the next slot's times. It starts at the end of the last row with an end time,
        /// or at the last start time plus the subject length, or at the morning start time. With
        /// 60-minute subjects and a last row ending at 9:00 AM, it returns 9:00 AM to 10:00 AM.
        /// </summary>
        private (string TimeFrom, string TimeTo) GetNextDefaultTimeRange()
        {
            var subjectDuration = GetSelectedSubjectDuration();
            var lastRow = EditRows.LastOrDefault(row => !string.IsNullOrWhiteSpace(row.TimeTo))
                ?? EditRows.LastOrDefault(row => !string.IsNullOrWhiteSpace(row.TimeFrom));

            // If the chosen row's end time does not parse, the next check falls back to that same
            // row's start time.
            if (lastRow is not null && ClassProgramTimeNormalizer.TryGetScheduleTime(lastRow.TimeTo, out var lastEnd))
            {
                return GetDefaultTimeRangeFrom(lastEnd);
            }

            if (lastRow is not null && ClassProgramTimeNormalizer.TryGetScheduleTime(lastRow.TimeFrom, out var lastStart))
            {
                return GetDefaultTimeRangeFrom(lastStart.Add(subjectDuration));
            }

            return GetDefaultTimeRangeFrom(GetSelectedMorningStartTime());
        }

        /// <summary>
        /// Clamps a start to the 6:00 AM–8:00 PM window and adds the subject length, capping the
        /// end at 8:00 PM. With 60 minutes, a request for 7:30 PM becomes 7:00–8:00 PM, and a
        /// request for 5:00 AM becomes 6:00–7:00 AM.
        /// </summary>
        private (string TimeFrom, string TimeTo) GetDefaultTimeRangeFrom(TimeSpan requestedStart)
        {
            var subjectDuration = GetSelectedSubjectDuration();
            var earliestStart = new TimeSpan(6, 0, 0);
            var latestEnd = new TimeSpan(20, 0, 0);
            var latestStart = latestEnd - subjectDuration;

            if (latestStart < earliestStart)
            {
                latestStart = earliestStart;
            }

            var start = requestedStart < earliestStart ? earliestStart : requestedStart;
            if (start >= latestEnd || start > latestStart)
            {
                start = latestStart;
            }

            var end = start.Add(subjectDuration);
            if (end > latestEnd)
            {
                end = latestEnd;
            }

            return (ClassProgramTimeNormalizer.Format(start), ClassProgramTimeNormalizer.Format(end));
        }

        /// <summary>
        /// "45 mins" gives 45 minutes. Anything unreadable gives 60, and results are kept between 1
        /// and 840 minutes.
        /// </summary>
        private TimeSpan GetSelectedSubjectDuration()
            => TimeSpan.FromMinutes(ParseMinuteDuration(SelectedSubjectMinutes, 60, 1, 840));

        /// <summary>
        /// Health Break, Lunch Break and Flag Ceremony read their own settings, ignoring case.
        /// Lunch falls back to 60 minutes and the others to 15. Any other subject gets 15 minutes.
        /// </summary>
        private TimeSpan GetSelectedBreakDuration(string? subject)
        {
            var normalizedSubject = (subject ?? string.Empty).Trim();
            var fallbackMinutes = normalizedSubject.Equals("Lunch Break", StringComparison.OrdinalIgnoreCase) ? 60 : 15;
            var duration = normalizedSubject.Equals("Health Break", StringComparison.OrdinalIgnoreCase)
                ? SelectedHealthBreakMinutes
                : normalizedSubject.Equals("Lunch Break", StringComparison.OrdinalIgnoreCase)
                    ? SelectedLunchBreakMinutes
                    : normalizedSubject.Equals("Flag Ceremony", StringComparison.OrdinalIgnoreCase)
                        ? SelectedFlagCeremonyMinutes
                        : $"{fallbackMinutes} mins";

            return TimeSpan.FromMinutes(ParseMinuteDuration(duration, fallbackMinutes, 1, 840));
        }

        private TimeSpan GetSelectedMorningStartTime()
        {
            return ClassProgramTimeNormalizer.TryGetScheduleTime(SelectedMorningStartTime, out var timeValue)
                ? timeValue
                : new TimeSpan(6, 0, 0);
        }

        /// <summary>
        /// Joins every digit in the text, so "1 h 30" reads as 130. Missing digits, zero, or too
        /// many digits to fit an int give the fallback. The result is clamped to the given range.
        /// </summary>
        private static int ParseMinuteDuration(string? value, int fallbackMinutes, int minimumMinutes, int maximumMinutes)
        {
            var digits = new string((value ?? string.Empty).Where(char.IsDigit).ToArray());
            if (!int.TryParse(digits, out var parsedMinutes) || parsedMinutes <= 0)
            {
                parsedMinutes = fallbackMinutes;
            }

            return Math.Clamp(parsedMinutes, minimumMinutes, maximumMinutes);
        }

        /// <summary>
        /// A change to a break duration moves the end time of matching rows in EditRows right away,
        /// whether or not the popup is open.
        /// </summary>
        partial void OnSelectedHealthBreakMinutesChanged(string value)
            => RefreshBreakDurationsForEditRows("Health Break");

        partial void OnSelectedLunchBreakMinutesChanged(string value)
            => RefreshBreakDurationsForEditRows("Lunch Break");

        partial void OnSelectedFlagCeremonyMinutesChanged(string value)
            => RefreshBreakDurationsForEditRows("Flag Ceremony");

        /// <summary>
        /// The lock texts are computed properties, so their change notifications are raised here.
        /// </summary>
        partial void OnIsTimeSlotLockedChanged(bool value)
        {
            OnPropertyChanged(nameof(TimeSlotLockButtonText));
            OnPropertyChanged(nameof(TimeSlotLockStatusText));
        }

        /// <summary>
        /// Rows match by trimmed subject, ignoring case. Only rows with a parseable start time are
        /// changed, inside ApplyBreakDurationFromSettings.
        /// </summary>
        private void RefreshBreakDurationsForEditRows(string subject)
        {
            foreach (var row in EditRows.Where(row => string.Equals(row.Subject?.Trim(), subject, StringComparison.OrdinalIgnoreCase)))
            {
                ApplyBreakDurationFromSettings(row);
            }
        }

        /// <summary>
        /// Re-applies auto-fill to every edit row, so for break rows it also recomputes end times.
        /// </summary>
        private void RefreshTeachersForEditRows()
        {
            foreach (var row in EditRows)
            {
                ApplyTeacherFromInputData(row);
            }
        }

        /// <summary>
        /// Order of checks: Blank rows are left as they are, so their Teacher text stays as typed.
        /// Break rows lose the teacher and get an end time from settings. Teacherless subjects lose
        /// the teacher. Every other subject takes the teacher mapped to it, which is empty when no
        /// mapping exists.
        /// </summary>
        private void ApplyTeacherFromInputData(ClassProgramEditRow row)
        {
            if (row.IsBlankSubject)
            {
                return;
            }

            if (row.IsBreakSubject)
            {
                row.Teacher = string.Empty;
                ApplyBreakDurationFromSettings(row);
                return;
            }

            if (row.IsTeacherlessSubject)
            {
                row.Teacher = string.Empty;
                return;
            }

            row.Teacher = GetTeacherForSubject(row.Subject);
        }

        /// <summary>
        /// Sets a break row's end to its start plus the configured duration, stopping at 8:00 PM. A
        /// 60-minute lunch at 11:30 AM ends at 12:30 PM, and a 15-minute break at 7:50 PM ends at
        /// 8:00 PM. Rows that are not breaks, or whose start is blank or unparseable, are
        /// unchanged.
        /// </summary>
        private void ApplyBreakDurationFromSettings(ClassProgramEditRow row)
        {
            if (!row.IsBreakSubject
                || string.IsNullOrWhiteSpace(row.TimeFrom)
                || !ClassProgramTimeNormalizer.TryGetScheduleTime(row.TimeFrom, out var timeFrom))
            {
                return;
            }

            var latestEnd = new TimeSpan(20, 0, 0);
            var timeTo = timeFrom.Add(GetSelectedBreakDuration(row.Subject));
            if (timeTo > latestEnd)
            {
                timeTo = latestEnd;
            }

            row.TimeTo = ClassProgramTimeNormalizer.Format(timeTo);
        }

        /// <summary>
        /// Only the twenty subject slots are searched, not class record entries. The first slot
        /// whose trimmed name matches, ignoring case, supplies its teacher trimmed. No match or a
        /// null teacher gives an empty string.
        /// </summary>
        private string GetTeacherForSubject(string subject)
        {
            var subjectName = (subject ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(subjectName))
            {
                return string.Empty;
            }

            var subjectMappings = new[]
            {
                new { Name = _mainViewModel.Subject1Name, Teacher = _mainViewModel.Subject1TeacherName },
                new { Name = _mainViewModel.Subject2Name, Teacher = _mainViewModel.Subject2TeacherName },
                new { Name = _mainViewModel.Subject3Name, Teacher = _mainViewModel.Subject3TeacherName },
                new { Name = _mainViewModel.Subject4Name, Teacher = _mainViewModel.Subject4TeacherName },
                new { Name = _mainViewModel.Subject5Name, Teacher = _mainViewModel.Subject5TeacherName },
                new { Name = _mainViewModel.Subject6Name, Teacher = _mainViewModel.Subject6TeacherName },
                new { Name = _mainViewModel.Subject7Name, Teacher = _mainViewModel.Subject7TeacherName },
                new { Name = _mainViewModel.Subject8Name, Teacher = _mainViewModel.Subject8TeacherName },
                new { Name = _mainViewModel.Subject9Name, Teacher = _mainViewModel.Subject9TeacherName },
                new { Name = _mainViewModel.Subject10Name, Teacher = _mainViewModel.Subject10TeacherName },
                new { Name = _mainViewModel.Subject11Name, Teacher = _mainViewModel.Subject11TeacherName },
                new { Name = _mainViewModel.Subject12Name, Teacher = _mainViewModel.Subject12TeacherName },
                new { Name = _mainViewModel.Subject13Name, Teacher = _mainViewModel.Subject13TeacherName },
                new { Name = _mainViewModel.Subject14Name, Teacher = _mainViewModel.Subject14TeacherName },
                new { Name = _mainViewModel.Subject15Name, Teacher = _mainViewModel.Subject15TeacherName },
                new { Name = _mainViewModel.Subject16Name, Teacher = _mainViewModel.Subject16TeacherName },
                new { Name = _mainViewModel.Subject17Name, Teacher = _mainViewModel.Subject17TeacherName },
                new { Name = _mainViewModel.Subject18Name, Teacher = _mainViewModel.Subject18TeacherName },
                new { Name = _mainViewModel.Subject19Name, Teacher = _mainViewModel.Subject19TeacherName },
                new { Name = _mainViewModel.Subject20Name, Teacher = _mainViewModel.Subject20TeacherName }
            };

            return subjectMappings
                .FirstOrDefault(item => string.Equals((item.Name ?? string.Empty).Trim(), subjectName, StringComparison.OrdinalIgnoreCase))?
                .Teacher?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// Splits at the first " - ", so "7:00 AM - 8:00 AM" gives "7:00 AM" and "8:00 AM". Text
        /// without that exact separator, such as "7:00-8:00", goes entirely into timeFrom with an
        /// empty timeTo.
        /// </summary>
        private static void ParseTimeRange(string? range, out string timeFrom, out string timeTo)
        {
            var cleanRange = (range ?? string.Empty).Trim();
            var separatorIndex = cleanRange.IndexOf(" - ", StringComparison.Ordinal);

            if (separatorIndex < 0)
            {
                timeFrom = cleanRange;
                timeTo = string.Empty;
                return;
            }

            timeFrom = cleanRange[..separatorIndex].Trim();
            timeTo = cleanRange[(separatorIndex + 3)..].Trim();
        }
    }
}
