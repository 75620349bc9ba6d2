/*
 * View model behind the class attendance page. It tracks the chosen month, class shift and class,
 * and holds the attendance rows, RFID scan display and today's RFID counts. It works in one of two
 * modes. In advisory mode, rows follow the Students collection of the main view model. In teacher
 * mode, set by UseTeacherClassSelection, a class option built from the non-advisory entries of an
 * attached class-record source is chosen instead. Change events from the main view model, its
 * student collection and the class-record source are routed to RebuildRows or
 * RefreshTeacherClassOptions, depending on which mode is active. Month and shift setters call
 * SaveAttendanceState.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Application.Services;
using CyreDor.Core.Models;

namespace CyreDor.Application.ViewModels
{
    public partial class ClassAttendanceViewModel : ObservableObject
    {
        /// <summary>
        /// Source of the advisory roster through its Students collection. Its
        /// IsBulkUpdatingStudents flag holds rebuilds back until a bulk edit ends.
        /// </summary>
        private readonly MainViewModel _mainViewModel;
        /// <summary>
        /// Set by AttachClassRecordSource and may be a different instance from _mainViewModel. Its
        /// ConfiguredClassRecordEntries become TeacherClassOptions.
        /// </summary>
        private MainViewModel? _classRecordViewModel;
        private ProfileViewModel? _profileViewModel;
        private readonly Dictionary<ClassAttendanceRow, ObservableCollection<bool>> _subscribedAttendanceDaysByRow = new();
        private readonly Dictionary<ClassAttendanceRow, ObservableCollection<string>> _subscribedAttendanceStatusesByRow = new();
        /// <summary>
        /// The month-keyed dictionaries compare keys ignoring case, matching the OrdinalIgnoreCase
        /// month comparisons used elsewhere in this class.
        /// </summary>
        private readonly Dictionary<string, HashSet<int>> _enabledSaturdaysByMonth = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, HashSet<int>> _noClassDaysByMonth = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Card keys ignore case, so two UIDs that differ only in letter case map to the same
        /// student key.
        /// </summary>
        private readonly Dictionary<string, string> _rfidStudentKeysByCard = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, (int Male, int Female)> _lateEnrollmentSummaryByMonth = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Outer keys are summary kinds, such as the summary key constants declared below, compared
        /// ignoring case.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, (int Male, int Female)>> _carryForwardSummaryByKind =
            new(StringComparer.OrdinalIgnoreCase);
        private ObservableCollection<Student>? _subscribedStudents;
        private ClassAttendanceStore _attendanceStore;
        /// <summary>
        /// UseAdvisoryClass reads a null token as being on the advisory class already, and passes
        /// null to LoadAttendanceContext when switching back.
        /// </summary>
        private string _attendanceContextToken;
        private readonly DispatcherTimer _todayDateTimeTimer;
        /// <summary>
        /// Raised only for the constructor's initial month setup, metadata restore and first row
        /// build. It is lowered in a finally block, so a failure during setup does not leave it
        /// raised.
        /// </summary>
        private bool _isRestoringAttendanceState;
        private string _selectedMonth = string.Empty;
        /// <summary>
        /// Regular Class is the default. Neither column check excludes it, so both morning and
        /// afternoon time columns show.
        /// </summary>
        private string _selectedClassShift = RegularClassShift;
        private ClassAttendanceRow? _selectedTimeRecordsStudent;
        private string _selectedTimeRecordsMonth = string.Empty;
        private bool _isRfidScannerEnabled = true;
        private bool _showRfidActions = true;
        private bool _isTeacherClassSelectionVisible;
        private bool _isTeacherClassLoading;
        /// <summary>
        /// Raised by RefreshTeacherClassOptions when it is called with suppressSelectionLoad. This
        /// lets SelectedTeacherClass change without queuing an attendance load.
        /// </summary>
        private bool _suppressTeacherClassSelectionLoad;
        private int _teacherClassLoadVersion;
        private ClassAttendanceClassOption? _selectedTeacherClass;
        private bool _isRfidAssignmentPopupOpen;
        private string _pendingRfidUid = string.Empty;
        private ClassAttendanceRow? _selectedRfidAssignmentStudent;
        private string _rfidStatusText = "RFID scanner ready. Scan a learner card to record today's attendance.";
        private string _lastRfidCardUid = "No card scanned";
        private string _lastRfidLearnerName = "Waiting for learner card";
        private string _lastRfidLearnerGender = "None";
        private string _lastRfidAttendanceEntry = "Not recorded";
        private string _lastRfidScanTime = "Waiting for next scan";
        private string _lastRfidScanMessage = "RFID scanner ready. Scan a learner card to record today's attendance.";
        private string _lastRfidScanState = "Ready";
        private bool _hasCustomJuneEnrollmentSummary;
        private int _juneEnrollmentMaleCount;
        private int _juneEnrollmentFemaleCount;
        /// <summary>
        /// Seeded from the current time, so the text is right before the first timer tick one
        /// second later.
        /// </summary>
        private string _todayDateTimeText = BuildTodayDateTimeText(DateTime.Now);

        public ObservableCollection<string> Months { get; } = new();
        /// <summary>
        /// Regular Class is listed last but is the default value of _selectedClassShift.
        /// </summary>
        public ObservableCollection<string> ClassShiftOptions { get; } = new()
        {
            MorningShift,
            AfternoonShift,
            RegularClassShift
        };
        public ObservableCollection<ClassAttendanceClassOption> TeacherClassOptions { get; } = new();
        public ObservableCollection<ClassAttendanceRow> AttendanceRows { get; } = new();
        public ObservableCollection<ClassAttendanceTimeRecordRow> TimeRecords { get; } = new();
        public ObservableCollection<SaturdayAttendanceOption> SaturdayOptions { get; } = new();
        public IRelayCommand ExportForm2Command { get; }
        public IRelayCommand ExportAttendanceSheetCommand { get; }
        public IRelayCommand ToggleRfidScannerCommand { get; }
        public IRelayCommand OpenRfidAssignmentCommand { get; }
        public IRelayCommand SaveRfidAssignmentCommand { get; }
        public IRelayCommand RemoveRfidAssignmentCommand { get; }
        public IRelayCommand CloseRfidAssignmentCommand { get; }
        public event EventHandler? PremiumFeatureRequested;
        public event EventHandler? RfidAttendanceRecorded;
        public event EventHandler? RfidScanDisplayUpdated;

        private const string MaleStudentsLabel = "MALE | Total Per Day";
        private const string FemaleStudentsLabel = "FEMALE | Total Per Day";
        private const string CombinedTotalPerDayLabel = "Combined TOTAL PER DAY";
        private const string FiveConsecutiveAbsencesSummaryKey = "FiveConsecutiveAbsences";
        private const string DropOutSummaryKey = "DropOut";
        private const string TransferredOutSummaryKey = "TransferredOut";
        private const string TransferredInSummaryKey = "TransferredIn";
        private const string MorningShift = "Morning Shift";
        private const string AfternoonShift = "Afternoon Shift";
        private const string RegularClassShift = "Regular Class";
        private const string EmptyTeacherClassAttendanceContextKey = "teacher-class-attendance-empty";
        private const string Form2TemplateFileName = "SF2_Attendance_Template.xlsx";
        private const string AttendanceSheetTemplateFileName = "Attendance_Sheet_Template.xlsx";
        private const int Form2MaleFirstRow = 13;
        private const int Form2MaleLastRow = 62;
        private const int Form2FemaleFirstRow = 83;
        private const int Form2FemaleLastRow = 132;
        private const int Form2MaleTotalRow = 63;
        private const int Form2FemaleTotalRow = 133;
        private const int Form2CombinedTotalRow = 134;
        private const int Form2LastNameColumn = 2;
        private const int Form2NameCommaColumn = 3;
        private const int Form2FirstNameColumn = 4;
        private const int Form2MiddleInitialColumn = 5;
        private const int Form2FirstDayColumn = 6;
        private const int Form2LastDayColumn = 36;
        private const int Form2AbsentColumn = 37;
        private const int Form2TardyColumn = 38;
        private const int Form2PresentTotalColumn = 39;
        private const int Form2SummaryStartColumn = 42;
        private const string Form2AdviserNameCell = "AK160";

        /// <summary>
        /// No format provider is passed, so the month name and the AM/PM designator follow the
        /// current thread culture. RfidTodayAttendanceListDate uses the invariant culture instead.
        /// </summary>
        private static string BuildTodayDateTimeText(DateTime value)
            => $"Today: {value:MMMM d, yyyy} | {value:h:mm:ss tt}";

        /// <summary>
        /// Setup order matters. Load the store, start the clock, create the commands, wire the
        /// change subscriptions, then run the first build with the restoring flag raised.
        /// </summary>
        public ClassAttendanceViewModel(MainViewModel mainViewModel)
        {
            _mainViewModel = mainViewModel;
            _attendanceStore = ClassAttendanceStoreService.LoadForCurrentUser();
            // Background priority lets input and rendering run before each tick. The timer runs on
            // the dispatcher of the thread that creates it.
            _todayDateTimeTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _todayDateTimeTimer.Tick += (_, _) => TodayDateTimeText = BuildTodayDateTimeText(DateTime.Now);
            _todayDateTimeTimer.Start();
            ExportForm2Command = new RelayCommand(ExportForm2);
            ExportAttendanceSheetCommand = new RelayCommand(ExportAttendanceSheet);
            ToggleRfidScannerCommand = new RelayCommand(ToggleRfidScanner);
            OpenRfidAssignmentCommand = new RelayCommand(OpenRfidAssignment);
            SaveRfidAssignmentCommand = new RelayCommand(SaveRfidAssignment);
            RemoveRfidAssignmentCommand = new RelayCommand(RemoveRfidAssignment, CanRemoveRfidAssignment);
            CloseRfidAssignmentCommand = new RelayCommand(CloseRfidAssignment);

            // Subscriptions are wired before the initial build, so roster changes made after
            // construction go through the same rebuild path.
            _mainViewModel.PropertyChanged += OnMainViewModelPropertyChanged;
            SubscribeToStudentsCollection(_mainViewModel.Students);
            _isRestoringAttendanceState = true;
            try
            {
                // InitializeMonths assigns SelectedMonth, and that setter calls
                // SaveAttendanceState while _isRestoringAttendanceState is still true.
                InitializeMonths();
                RestoreAttendanceStoreMetadata();
                RebuildRows(resetDays: true);
            }
            finally
            {
                _isRestoringAttendanceState = false;
            }
        }

        public string PageTitle => "Class Attendance";
        /// <summary>
        /// The upper bound comes from GetMonthDayCount for the selected month. A count of 30 gives
        /// "Days (1-30)". The SelectedMonth setter raises a change for this text.
        /// </summary>
        public string PageSubtitle => $"No. | Name of Students | Days (1-{GetMonthDayCount(SelectedMonth)})";
        public string TodayDateTimeText
        {
            get => _todayDateTimeText;
            private set => SetProperty(ref _todayDateTimeText, value);
        }

        public bool IsTeacherClassSelectionVisible
        {
            get => _isTeacherClassSelectionVisible;
            private set
            {
                // The Hidden counterpart is raised only when the value actually changes, so
                // bindings to either property stay in step.
                if (SetProperty(ref _isTeacherClassSelectionVisible, value))
                {
                    OnPropertyChanged(nameof(IsTeacherClassSelectionHidden));
                }
            }
        }

        public bool IsTeacherClassSelectionHidden => !IsTeacherClassSelectionVisible;
        public bool HasTeacherClassOptions => TeacherClassOptions.Count > 0;
        public bool HasNoTeacherClassOptions => !HasTeacherClassOptions;
        /// <summary>
        /// Depends on both the option count and the loading flag. The IsTeacherClassLoading setter
        /// and RefreshTeacherClassOptions each raise it.
        /// </summary>
        public bool CanSelectTeacherClass => HasTeacherClassOptions && !IsTeacherClassLoading;

        public bool IsTeacherClassLoading
        {
            get => _isTeacherClassLoading;
            private set
            {
                if (SetProperty(ref _isTeacherClassLoading, value))
                {
                    OnPropertyChanged(nameof(CanSelectTeacherClass));
                }
            }
        }

        public ClassAttendanceClassOption? SelectedTeacherClass
        {
            get => _selectedTeacherClass;
            set
            {
                // Assigning the same option again returns before anything else, so it neither
                // marks loading nor queues a load.
                if (EqualityComparer<ClassAttendanceClassOption?>.Default.Equals(_selectedTeacherClass, value))
                {
                    return;
                }

                // A load is queued only in teacher mode and when RefreshTeacherClassOptions has
                // not suppressed it. Loading is marked before the new value is stored, so bound UI
                // shows loading before the new selection appears.
                var shouldLoadAttendance = IsTeacherClassSelectionVisible && !_suppressTeacherClassSelectionLoad;
                if (shouldLoadAttendance)
                {
                    IsTeacherClassLoading = true;
                }

                SetProperty(ref _selectedTeacherClass, value);
                OnPropertyChanged(nameof(SelectedTeacherClassLearnerText));
                OnPropertyChanged(nameof(ReportGradeAndSection));

                if (shouldLoadAttendance)
                {
                    // A null selection maps to the empty-context constant, so clearing the
                    // selection still loads an (empty) attendance context.
                    QueueTeacherClassLoad(value?.ContextKey ?? EmptyTeacherClassAttendanceContextKey, showLoadingImmediately: false);
                }
            }
        }

        /// <summary>
        /// N0 adds group separators from the current culture, so 1234 learners shows as "1,234
        /// learners" where the separator is a comma.
        /// </summary>
        public string SelectedTeacherClassLearnerText => SelectedTeacherClass is { } option
            ? $"{option.StudentCount:N0} learners"
            : string.Empty;
        /// <summary>
        /// With no attached profile, or a null school name, this gives an empty string. Otherwise
        /// it gives the trimmed name.
        /// </summary>
        public string ReportSchoolName => (_profileViewModel?.SchoolName ?? string.Empty).Trim();

        /// <summary>
        /// Grade "7" with section "Diamond" gives "Grade 7 - Diamond". Grade alone gives "Grade 7",
        /// and section alone gives "Diamond". With neither, the section value is returned as it is,
        /// which may be blank.
        /// </summary>
        public string ReportGradeAndSection
        {
            get
            {
                var gradeLevel = GetGradeLevelForTemplate();
                var sectionName = GetSectionNameForTemplate();

                if (!string.IsNullOrWhiteSpace(gradeLevel) && !string.IsNullOrWhiteSpace(sectionName))
                {
                    return "Grade " + gradeLevel + " - " + sectionName;
                }

                return string.IsNullOrWhiteSpace(gradeLevel)
                    ? sectionName
                    : "Grade " + gradeLevel;
            }
        }

        public string SelectedClassShift
        {
            get => _selectedClassShift;
            set
            {
                // The value is normalised before comparison. Input that normalises to the current
                // shift changes nothing and skips the refresh and save.
                var normalizedValue = NormalizeClassShift(value);
                if (!SetProperty(ref _selectedClassShift, normalizedValue))
                {
                    return;
                }

                OnPropertyChanged(nameof(ShowMorningTimeColumns));
                OnPropertyChanged(nameof(ShowAfternoonTimeColumns));
                RefreshRfidMonitorCounts();
                SaveAttendanceState();
            }
        }

        /// <summary>
        /// Morning Shift hides the afternoon columns and Afternoon Shift hides the morning ones.
        /// Regular Class, or any other value, shows both.
        /// </summary>
        public bool ShowMorningTimeColumns => !string.Equals(SelectedClassShift, AfternoonShift, StringComparison.Ordinal);
        public bool ShowAfternoonTimeColumns => !string.Equals(SelectedClassShift, MorningShift, StringComparison.Ordinal);

        public ClassAttendanceRow? SelectedTimeRecordsStudent
        {
            get => _selectedTimeRecordsStudent;
            set
            {
                if (SetProperty(ref _selectedTimeRecordsStudent, value))
                {
                    RefreshTimeRecords();
                }
            }
        }

        public string SelectedTimeRecordsMonth
        {
            get => _selectedTimeRecordsMonth;
            set
            {
                // The stored value is the spelling from Months, matched ignoring case. A null or
                // unknown value falls back to SelectedMonth.
                var matchedMonth = Months.FirstOrDefault(month =>
                    string.Equals(month, value, StringComparison.OrdinalIgnoreCase)) ?? SelectedMonth;
                if (SetProperty(ref _selectedTimeRecordsMonth, matchedMonth))
                {
                    RefreshTimeRecords();
                }
            }
        }

        public string SelectedMonth
        {
            get => _selectedMonth;
            set
            {
                // Each row is moved to the new month before the Saturday options are refreshed and
                // the state is saved, so the refresh and save see updated rows.
                if (!SetProperty(ref _selectedMonth, value))
                {
                    return;
                }

                foreach (var row in AttendanceRows)
                {
                    row.SetMonth(_selectedMonth);
                }

                RefreshSaturdayOptions();
                OnPropertyChanged(nameof(PageSubtitle));
                OnPropertyChanged(nameof(IsFirstAttendanceMonthSelected));
                SaveAttendanceState();
            }
        }

        /// <summary>
        /// Comparison ignores case against the first entry of Months, which is "Jun 2026" after
        /// InitializeMonths. It is false when Months is empty.
        /// </summary>
        public bool IsFirstAttendanceMonthSelected
            => Months.Count > 0 &&
               string.Equals(SelectedMonth, Months[0], StringComparison.OrdinalIgnoreCase);

        public bool IsRfidScannerEnabled
        {
            get => _isRfidScannerEnabled;
            set
            {
                // The status text is rewritten only on an actual change, so setting the same value
                // keeps any status message already showing.
                if (!SetProperty(ref _isRfidScannerEnabled, value))
                {
                    return;
                }

                OnPropertyChanged(nameof(RfidScannerButtonText));
                RfidStatusText = value
                    ? "RFID scanner ready. Scan a learner card to record today's attendance."
                    : "RFID scanner is paused. Turn it on to record attendance by card.";
            }
        }

        public string RfidScannerButtonText => IsRfidScannerEnabled ? "RFID Scanner On" : "RFID Scanner Off";

        public bool ShowRfidActions
        {
            get => _showRfidActions;
            set => SetProperty(ref _showRfidActions, value);
        }

        public bool IsRfidAssignmentPopupOpen
        {
            get => _isRfidAssignmentPopupOpen;
            set => SetProperty(ref _isRfidAssignmentPopupOpen, value);
        }

        public string PendingRfidUid
        {
            get => _pendingRfidUid;
            set => SetProperty(ref _pendingRfidUid, value);
        }

        public ClassAttendanceRow? SelectedRfidAssignmentStudent
        {
            get => _selectedRfidAssignmentStudent;
            set
            {
                if (SetProperty(ref _selectedRfidAssignmentStudent, value))
                {
                    // The remove command re-queries CanRemoveRfidAssignment whenever the selected
                    // student changes, so the button state follows the selection.
                    RemoveRfidAssignmentCommand.NotifyCanExecuteChanged();
                }
            }
        }

        public string RfidStatusText
        {
            get => _rfidStatusText;
            set => SetProperty(ref _rfidStatusText, value);
        }

        public string LastRfidCardUid
        {
            get => _lastRfidCardUid;
            private set => SetProperty(ref _lastRfidCardUid, value);
        }

        public string LastRfidLearnerName
        {
            get => _lastRfidLearnerName;
            private set => SetProperty(ref _lastRfidLearnerName, value);
        }

        public string LastRfidLearnerGender
        {
            get => _lastRfidLearnerGender;
            private set => SetProperty(ref _lastRfidLearnerGender, value);
        }

        public string LastRfidAttendanceEntry
        {
            get => _lastRfidAttendanceEntry;
            private set => SetProperty(ref _lastRfidAttendanceEntry, value);
        }

        public string LastRfidScanTime
        {
            get => _lastRfidScanTime;
            private set => SetProperty(ref _lastRfidScanTime, value);
        }

        public string LastRfidScanMessage
        {
            get => _lastRfidScanMessage;
            private set => SetProperty(ref _lastRfidScanMessage, value);
        }

        public string LastRfidScanState
        {
            get => _lastRfidScanState;
            private set => SetProperty(ref _lastRfidScanState, value);
        }

        /// <summary>
        /// These counts are computed on every read by scanning all rows with HasRfidScanToday.
        /// Nothing is cached, so bound views update only when a change for these names is raised.
        /// </summary>
        public int RfidTodayMalePresentCount
            => AttendanceRows.Count(row => !row.IsFemale && HasRfidScanToday(row));

        public int RfidTodayFemalePresentCount
            => AttendanceRows.Count(row => row.IsFemale && HasRfidScanToday(row));

        /// <summary>
        /// Adds the two per-gender counts, each of which rescans AttendanceRows.
        /// </summary>
        public int RfidTodayTotalPresentCount => RfidTodayMalePresentCount + RfidTodayFemalePresentCount;
        /// <summary>
        /// Each of these counts builds its whole learner list again on every read, just to take its
        /// Count.
        /// </summary>
        public int RfidTodayOnTimePresentCount => RfidTodayPresentLearners.Count;
        public int RfidTodayLateCount => RfidTodayLateLearners.Count;
        public int RfidTodayAbsentCount => RfidTodayAbsentLearners.Count;
        /// <summary>
        /// The invariant culture keeps the month name in English whatever the UI culture is.
        /// </summary>
        public string RfidTodayAttendanceListDate => DateTime.Today.ToString("MMMM d, yyyy", CultureInfo.InvariantCulture);

        public string RfidTodayFirstClassStartText
        {
            get
            {
                // Uses today's date and the current shift. When GetFirstClassStartTime returns
                // null, a fixed notice is shown in place of a time.
                var startTime = GetFirstClassStartTime(DateTime.Today, SelectedClassShift);
                return startTime.HasValue
                    ? ClassProgramTimeNormalizer.Format(startTime.Value)
                    : "No class program start set";
            }
        }

        public IReadOnlyList<ClassAttendanceRfidListItem> RfidTodayPresentLearners => BuildRfidTodayPresentLearners();
        public IReadOnlyList<ClassAttendanceRfidListItem> RfidTodayLateLearners => BuildRfidTodayLateLearners();
        public IReadOnlyList<ClassAttendanceRfidListItem> RfidTodayAbsentLearners => BuildRfidTodayAbsentLearners();

        public void AttachProfile(ProfileViewModel profileViewModel)
        {
            _profileViewModel = profileViewModel;
        }

        public void AttachClassRecordSource(MainViewModel classRecordViewModel)
        {
            // Reattaching the same instance returns early, so handlers are never subscribed twice.
            if (ReferenceEquals(_classRecordViewModel, classRecordViewModel))
            {
                return;
            }

            if (_classRecordViewModel is not null)
            {
                // All three handlers are removed from the previous source before switching, so its
                // later events no longer refresh options or rebuild rows.
                _classRecordViewModel.PropertyChanged -= OnClassRecordViewModelPropertyChanged;
                _classRecordViewModel.ConfiguredClassRecordEntries.CollectionChanged -= OnClassRecordEntriesChanged;
                _classRecordViewModel.ClassRecordStudentRosterChanged -= OnClassRecordStudentRosterChanged;
            }

            _classRecordViewModel = classRecordViewModel;
            _classRecordViewModel.PropertyChanged += OnClassRecordViewModelPropertyChanged;
            _classRecordViewModel.ConfiguredClassRecordEntries.CollectionChanged += OnClassRecordEntriesChanged;
            _classRecordViewModel.ClassRecordStudentRosterChanged += OnClassRecordStudentRosterChanged;
            RefreshTeacherClassOptions();
        }

        public void UseAdvisoryClass()
        {
            // Any pending teacher load is cancelled first, so it cannot complete after the switch
            // back to the advisory class.
            CancelPendingTeacherClassLoad();
            // If already in advisory mode with the advisory context loaded, only the RFID actions
            // are restored and no reload happens.
            if (!IsTeacherClassSelectionVisible && _attendanceContextToken is null)
            {
                ShowRfidActions = true;
                return;
            }

            IsTeacherClassSelectionVisible = false;
            ShowRfidActions = true;
            // Resubscribes to the current Students instance, which may have been replaced while
            // teacher mode ignored property changes.
            SubscribeToStudentsCollection(_mainViewModel.Students);
            LoadAttendanceContext(contextToken: null, rebuildFromExistingRows: false);
        }

        public void UseTeacherClassSelection()
        {
            // Order matters here. Cancel any queued load, hide RFID actions, then refresh options
            // with suppression so picking the preferred class does not queue its own load. Then
            // queue one explicit load that shows loading at once. Only then make selection
            // visible, because the SelectedTeacherClass setter queues loads only while visible.
            CancelPendingTeacherClassLoad();
            ShowRfidActions = false;
            RefreshTeacherClassOptions(preferTeacherProgramSchedule: true, suppressSelectionLoad: true);
            var contextKey = SelectedTeacherClass?.ContextKey ?? EmptyTeacherClassAttendanceContextKey;
            QueueTeacherClassLoad(contextKey, showLoadingImmediately: true);
            IsTeacherClassSelectionVisible = true;
        }

        public bool EnsurePremiumAttendanceAccess()
        {
            // Admins and activated installs pass straight through. Otherwise
            // PremiumFeatureRequested is raised and false is returned, so callers must stop on
            // false.
            if (LoginSecurityService.IsCurrentUserAdmin || OnlineActivationService.IsActivated)
            {
                return true;
            }

            PremiumFeatureRequested?.Invoke(this, EventArgs.Empty);
            return false;
        }

        private void InitializeMonths()
        {
            // Clearing first means a repeat call does not duplicate entries. The list is a fixed
            // twelve months, Jun 2026 through May 2027.
            Months.Clear();
            Months.Add("Jun 2026");
            Months.Add("Jul 2026");
            Months.Add("Aug 2026");
            Months.Add("Sep 2026");
            Months.Add("Oct 2026");
            Months.Add("Nov 2026");
            Months.Add("Dec 2026");
            Months.Add("Jan 2027");
            Months.Add("Feb 2027");
            Months.Add("Mar 2027");
            Months.Add("Apr 2027");
            Months.Add("May 2027");

            // Months always holds twelve entries at this point, so the fallback is not reached and
            // the first month is selected.
            SelectedMonth = Months.FirstOrDefault() ?? "Jun 2026";
        }

        private void OnMainViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // In teacher mode, only grade or section changes matter, because they feed option
            // display names. Roster changes on the main view model are ignored until the advisory
            // class is used again.
            if (IsTeacherClassSelectionVisible)
            {
                if (e.PropertyName is nameof(MainViewModel.GradeLevel) or
                    nameof(MainViewModel.SectionName))
                {
                    RefreshTeacherClassOptions();
                }

                return;
            }

            // A replaced Students collection or a bumped list version needs a resubscribe. The
            // rebuild is held back while a bulk update runs.
            if (e.PropertyName is nameof(MainViewModel.Students) or
                nameof(MainViewModel.StudentListVersion))
            {
                SubscribeToStudentsCollection(_mainViewModel.Students);
                if (!_mainViewModel.IsBulkUpdatingStudents)
                {
                    RebuildRows(resetDays: true);
                }
            }
            else if (e.PropertyName == nameof(MainViewModel.IsBulkUpdatingStudents) && !_mainViewModel.IsBulkUpdatingStudents)
            {
                RebuildRows(resetDays: true);
            }
        }

        private void SubscribeToStudentsCollection(ObservableCollection<Student> students)
        {
            // Reference equality guards against attaching the handler twice to the same
            // collection.
            if (ReferenceEquals(_subscribedStudents, students))
            {
                return;
            }

            if (_subscribedStudents is not null)
            {
                _subscribedStudents.CollectionChanged -= OnStudentsCollectionChanged;
            }

            _subscribedStudents = students;
            _subscribedStudents.CollectionChanged += OnStudentsCollectionChanged;
        }

        private void OnStudentsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // Teacher-mode rows do not come from the advisory roster, so its edits are ignored
            // here.
            if (IsTeacherClassSelectionVisible)
            {
                return;
            }

            // Per-item changes during a bulk update are skipped. OnMainViewModelPropertyChanged
            // rebuilds once when the flag clears.
            if (_mainViewModel.IsBulkUpdatingStudents)
            {
                return;
            }

            RebuildRows(resetDays: true);
        }

        private void OnClassRecordViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only properties that can change the option list, its display names or learner counts
            // trigger a refresh.
            if (e.PropertyName is nameof(MainViewModel.HasConfiguredClassRecordEntries) or
                nameof(MainViewModel.SelectedClassRecordIndex) or
                nameof(MainViewModel.CurrentClassRecordStudents) or
                nameof(MainViewModel.GradeLevel) or
                nameof(MainViewModel.SectionName))
            {
                RefreshTeacherClassOptions();
            }
        }

        private void OnClassRecordEntriesChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            RefreshTeacherClassOptions();
        }

        private void OnClassRecordStudentRosterChanged(object? sender, EventArgs e)
        {
            RefreshTeacherClassOptions();
            // The options are refreshed first, so counts are current. Rows are rebuilt only in
            // teacher mode, where they come from the class-record roster.
            if (IsTeacherClassSelectionVisible)
            {
                RebuildRows(resetDays: true);
            }
        }

        private void RefreshTeacherClassOptions(
            bool preferTeacherProgramSchedule = false,
            bool suppressSelectionLoad = false)
        {
            // The previous key is captured before Clear, because the options are recreated as new
            // objects and can only be matched again by ContextKey.
            var selectedKey = SelectedTeacherClass?.ContextKey ?? string.Empty;
            TeacherClassOptions.Clear();

            if (_classRecordViewModel is not null)
            {
                // Each option keeps its index in ConfiguredClassRecordEntries, not its position in
                // TeacherClassOptions. With entry 0 advisory and entries 1 and 2 not, the options
                // carry indices 1 and 2.
                for (var index = 0; index < _classRecordViewModel.ConfiguredClassRecordEntries.Count; index++)
                {
                    var entry = _classRecordViewModel.ConfiguredClassRecordEntries[index];
                    if (IsAdvisoryClassRecordEntry(entry))
                    {
                        continue;
                    }

                    var students = _classRecordViewModel.GetClassRecordStudentsForPicker(index);
                    TeacherClassOptions.Add(new ClassAttendanceClassOption(
                        index,
                        BuildTeacherClassOptionDisplayName(entry, students.Count),
                        BuildTeacherClassContextKey(entry, index),
                        students.Count));
                }
            }

            // With the schedule preference, the class scheduled at the current time is chosen, or
            // else the first option. Without it, the option whose key matches the previous
            // selection is kept, or else the first. With no options, the result is null.
            var preferredOption = preferTeacherProgramSchedule
                ? FindTeacherProgramDefaultClassOption(DateTime.Now)
                : null;

            preferredOption ??= preferTeacherProgramSchedule
                ? TeacherClassOptions.FirstOrDefault()
                : TeacherClassOptions.FirstOrDefault(option =>
                    string.Equals(option.ContextKey, selectedKey, StringComparison.OrdinalIgnoreCase))
                  ?? TeacherClassOptions.FirstOrDefault();

            // When the key changes, the selection goes through the setter, which can queue a load
            // in teacher mode unless suppressed.
            if (!string.Equals(SelectedTeacherClass?.ContextKey, preferredOption?.ContextKey, StringComparison.OrdinalIgnoreCase))
            {
                if (suppressSelectionLoad)
                {
                    _suppressTeacherClassSelectionLoad = true;
                    // The finally block lowers the suppression flag even if the setter throws, so
                    // later selections still load.
                    try
                    {
                        SelectedTeacherClass = preferredOption;
                    }
                    finally
                    {
                        _suppressTeacherClassSelectionLoad = false;
                    }
                }
                else
                {
                    SelectedTeacherClass = preferredOption;
                }
            }
            else
            {
                // When the key is the same, the field takes the newly built option object directly
                // and the notifications are raised by hand. Bindings see the new instance, and no
                // load is queued.
                _selectedTeacherClass = preferredOption;
                OnPropertyChanged(nameof(SelectedTeacherClass));
                OnPropertyChanged(nameof(SelectedTeacherClassLearnerText));
                OnPropertyChanged(nameof(ReportGradeAndSection));
            }

            // The count-based properties are raised after the list is rebuilt, so bindings read
            // the final option count.
            OnPropertyChanged(nameof(HasTeacherClassOptions));
            OnPropertyChanged(nameof(HasNoTeacherClassOptions));
            OnPropertyChanged(nameof(CanSelectTeacherClass));
        }
    }
}
