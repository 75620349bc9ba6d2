/*
 * Backs a WPF class-attendance page. It keeps one row per learner for the selected month, records
 * RFID card scans for today, and exports SF2 and attendance-sheet workbooks through ClosedXML.
 * Rows come from one of two sources. The advisory class uses the main view model's student list. A
 * teacher class is picked from the class-record source's configured entries, excluding advisory
 * entries. Events from both sources flow into RebuildRows or RefreshTeacherClassOptions.
 * Attendance state is loaded through ClassAttendanceStoreService, and property setters call
 * SaveAttendanceState when the month or shift changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using ClosedXML.Excel;
using CyreDor.Application.Services;
using CyreDor.Core.Models;
using Microsoft.Win32;

namespace CyreDor.Application.ViewModels
{
    public partial class ClassAttendanceViewModel : ObservableObject
    {
        private readonly Dictionary<ClassAttendanceRow, ObservableCollection<bool>> _subscribedAttendanceDaysByRow = [];
        private readonly Dictionary<ClassAttendanceRow, ObservableCollection<string>> _subscribedAttendanceStatusesByRow = [];
        private readonly MainViewModel _mainViewModel;
        private MainViewModel? _classRecordViewModel;
        private ProfileViewModel? _profileViewModel;
        private ObservableCollection<Student>? _subscribedStudents;
        private string _selectedMonth = string.Empty;
        /// <summary>
        /// Keyed by month label, ignoring case, to a set of day numbers within that month.
        /// </summary>
        private readonly Dictionary<string, HashSet<int>> _enabledSaturdaysByMonth = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, HashSet<int>> _noClassDaysByMonth = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps a card UID to a student key, ignoring case, so the same card matches whether its
        /// UID is read in upper or lower case.
        /// </summary>
        private readonly Dictionary<string, string> _rfidStudentKeysByCard = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, (int Male, int Female)> _lateEnrollmentSummaryByMonth = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Outer key is a summary kind, such as the constants below, and inner key is a month
        /// label; both lookups ignore case.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, (int Male, int Female)>> _carryForwardSummaryByKind = new(StringComparer.OrdinalIgnoreCase);
        private ClassAttendanceStore _attendanceStore;
        private string? _attendanceContextToken;
        private readonly DispatcherTimer _todayDateTimeTimer;
        /// <summary>
        /// True only while the constructor initializes months, restores store metadata and builds
        /// rows. Its try/finally drops it back to false even if one of those steps throws.
        /// </summary>
        private bool _isRestoringAttendanceState;
        private string _selectedClassShift = RegularClassShift;
        private ClassAttendanceRow? _selectedTimeRecordsStudent;
        private string _selectedTimeRecordsMonth = string.Empty;
        private bool _isRfidScannerEnabled = true;
        private bool _showRfidActions = true;
        private bool _isTeacherClassSelectionVisible;
        private bool _isTeacherClassLoading;
        /// <summary>
        /// Set only inside RefreshTeacherClassOptions, so that assigning SelectedTeacherClass there
        /// does not queue a class load of its own.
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
        /// <summary>
        /// Seeded from the clock at construction; the one-second timer in the constructor keeps it
        /// current afterwards.
        /// </summary>
        private string _todayDateTimeText = BuildTodayDateTimeText(DateTime.Now);
        private bool _hasCustomJuneEnrollmentSummary;
        private int _juneEnrollmentMaleCount = 0;
        private int _juneEnrollmentFemaleCount = 0;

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
        /// <summary>
        /// SF2 template layout. Male rows run from 13 through 62, which is 50 learner slots; female
        /// rows run from 83 through 132, another 50. Each group has its own total row below it, and
        /// row 134 holds the combined total.
        /// </summary>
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
        /// <summary>
        /// Day columns 6 through 36 give 31 columns, one for each possible day of a month. Absent,
        /// tardy and present totals follow in columns 37 to 39.
        /// </summary>
        private const int Form2FirstDayColumn = 6;
        private const int Form2LastDayColumn = 36;
        private const int Form2AbsentColumn = 37;
        private const int Form2TardyColumn = 38;
        private const int Form2PresentTotalColumn = 39;
        private const int Form2SummaryStartColumn = 42;
        private const string Form2AdviserNameCell = "AK160";

        public event EventHandler? PremiumFeatureRequested;
        public event EventHandler? RfidAttendanceRecorded;
        public event EventHandler? RfidScanDisplayUpdated;

        public ObservableCollection<string> Months { get; } = [];
        public ObservableCollection<string> ClassShiftOptions { get; } = [MorningShift, AfternoonShift, RegularClassShift];
        public ObservableCollection<ClassAttendanceClassOption> TeacherClassOptions { get; } = [];
        public ObservableCollection<ClassAttendanceRow> AttendanceRows { get; } = [];
        public ObservableCollection<ClassAttendanceTimeRecordRow> TimeRecords { get; } = [];
        public ObservableCollection<SaturdayAttendanceOption> SaturdayOptions { get; } = [];
        public IRelayCommand ExportForm2Command { get; }
        public IRelayCommand ExportAttendanceSheetCommand { get; }
        public IRelayCommand ToggleRfidScannerCommand { get; }
        public IRelayCommand OpenRfidAssignmentCommand { get; }
        public IRelayCommand SaveRfidAssignmentCommand { get; }
        public IRelayCommand RemoveRfidAssignmentCommand { get; }
        public IRelayCommand CloseRfidAssignmentCommand { get; }

        public string PageTitle => "Class Attendance";
        /// <summary>
        /// The upper day number comes from GetMonthDayCount for the selected month, so the subtitle
        /// changes whenever SelectedMonth does.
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
                // Only a real change also raises the inverse property, so bindings on both stay in
                // step.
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
        /// Depends on two values. IsTeacherClassLoading raises it from its setter, and
        /// RefreshTeacherClassOptions raises it after rebuilding the option list.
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
                // Reassigning the same option does nothing, so it never starts a second load.
                if (EqualityComparer<ClassAttendanceClassOption?>.Default.Equals(_selectedTeacherClass, value))
                {
                    return;
                }

                // A reload is queued only while the teacher-class view is showing and
                // RefreshTeacherClassOptions is not suppressing it. The loading flag is raised
                // before the new value is stored, so bindings see the busy state first.
                var shouldReloadTeacherClasses = IsTeacherClassSelectionVisible && !_suppressTeacherClassSelectionLoad;
                if (shouldReloadTeacherClasses)
                {
                    IsTeacherClassLoading = true;
                }

                SetProperty(ref _selectedTeacherClass, value);
                OnPropertyChanged(nameof(SelectedTeacherClassLearnerText));
                OnPropertyChanged(nameof(ReportGradeAndSection));
                if (shouldReloadTeacherClasses)
                {
                    // A null selection still queues a load, using the empty-class key, so the rows
                    // are cleared instead of keeping the previous class.
                    QueueTeacherClassLoad(value?.ContextKey ?? EmptyTeacherClassAttendanceContextKey);
                }
            }
        }

        public string SelectedTeacherClassLearnerText =>
            SelectedTeacherClass is null
                ? string.Empty
                : $"{SelectedTeacherClass.StudentCount:N0} learners";

        public string ReportSchoolName => (_profileViewModel?.SchoolName ?? string.Empty).Trim();

        public string ReportGradeAndSection
        {
            get
            {
                // With grade "7" and section "Rizal" this yields "Grade 7 - Rizal". With only the
                // grade it yields "Grade 7". Otherwise it returns the section name as given, which
                // may be blank.
                var gradeLevel = GetGradeLevelForTemplate();
                var sectionName = GetSectionNameForTemplate();
                if (!string.IsNullOrWhiteSpace(gradeLevel) && !string.IsNullOrWhiteSpace(sectionName))
                {
                    return $"Grade {gradeLevel} - {sectionName}";
                }

                return string.IsNullOrWhiteSpace(gradeLevel)
                    ? sectionName
                    : $"Grade {gradeLevel}";
            }
        }

        public string SelectedClassShift
        {
            get => _selectedClassShift;
            set
            {
                // The value is normalized before comparison. If the normalized shift equals the
                // current one, SetProperty returns false and nothing is refreshed or saved.
                var normalized = NormalizeClassShift(value);
                if (!SetProperty(ref _selectedClassShift, normalized))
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
        /// Regular Class shows both morning and afternoon time columns. Morning Shift hides only
        /// the afternoon columns, and Afternoon Shift hides only the morning columns.
        /// </summary>
        public bool ShowMorningTimeColumns =>
            !string.Equals(SelectedClassShift, AfternoonShift, StringComparison.Ordinal);

        public bool ShowAfternoonTimeColumns =>
            !string.Equals(SelectedClassShift, MorningShift, StringComparison.Ordinal);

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
                // Matches the value against Months ignoring case and stores the list's own
                // spelling; "jul 2026" becomes "Jul 2026". Any value not in the list, including
                // null, falls back to SelectedMonth.
                var normalized = Months.FirstOrDefault(month => string.Equals(month, value, StringComparison.OrdinalIgnoreCase))
                    ?? SelectedMonth;
                if (SetProperty(ref _selectedTimeRecordsMonth, normalized))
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
                if (!SetProperty(ref _selectedMonth, value))
                {
                    return;
                }

                // Every row is switched to the new month before Saturday options are rebuilt.
                // Afterwards the subtitle's day count and the first-month flag are raised, and the
                // state is saved.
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
        /// False when Months is empty; otherwise compares the selected month to the first entry,
        /// ignoring case.
        /// </summary>
        public bool IsFirstAttendanceMonthSelected =>
            Months.Count > 0 &&
            string.Equals(SelectedMonth, Months[0], StringComparison.OrdinalIgnoreCase);

        public bool IsRfidScannerEnabled
        {
            get => _isRfidScannerEnabled;
            set
            {
                if (!SetProperty(ref _isRfidScannerEnabled, value))
                {
                    return;
                }

                OnPropertyChanged(nameof(RfidScannerButtonText));
                // Only a real toggle rewrites the status text, so repeated assignments of the same
                // value leave any newer status message in place.
                RfidStatusText = value
                    ? "RFID scanner ready. Scan a learner card to record today's attendance."
                    : "RFID scanner is paused. Turn it on to record attendance by card.";
            }
        }

        public string RfidScannerButtonText => IsRfidScannerEnabled
            ? "RFID Scanner On"
            : "RFID Scanner Off";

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
                    // Lets the remove command re-run CanRemoveRfidAssignment, since its enabled
                    // state is re-queried only when notified.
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
        /// Computed by scanning every row on each read, with no cached value. A row counts as male
        /// whenever IsFemale is false. RefreshRfidMonitorCounts is called after shift changes.
        /// </summary>
        public int RfidTodayMalePresentCount => AttendanceRows.Count(row => !row.IsFemale && HasRfidScanToday(row));

        public int RfidTodayFemalePresentCount => AttendanceRows.Count(row => row.IsFemale && HasRfidScanToday(row));

        /// <summary>
        /// Sum of the two gender counts, so both of them run their scans again on each read.
        /// </summary>
        public int RfidTodayTotalPresentCount => RfidTodayMalePresentCount + RfidTodayFemalePresentCount;

        /// <summary>
        /// Each of these three counts builds its learner list anew just to read Count.
        /// </summary>
        public int RfidTodayOnTimePresentCount => RfidTodayPresentLearners.Count;

        public int RfidTodayLateCount => RfidTodayLateLearners.Count;

        public int RfidTodayAbsentCount => RfidTodayAbsentLearners.Count;

        /// <summary>
        /// Uses the invariant culture so the month name does not follow the machine's language.
        /// </summary>
        public string RfidTodayAttendanceListDate => DateTime.Today.ToString("MMMM d, yyyy", CultureInfo.InvariantCulture);

        public string RfidTodayFirstClassStartText
        {
            get
            {
                // Uses the program for today and the selected shift; a null start shows the
                // placeholder text instead of a time.
                var firstClassStart = GetFirstClassStartTime(DateTime.Today, SelectedClassShift);
                return firstClassStart.HasValue
                    ? ClassProgramTimeNormalizer.Format(firstClassStart.Value)
                    : "No class program start set";
            }
        }

        /// <summary>
        /// Each read builds a new list, so a binding sees new data only after this property is
        /// raised again.
        /// </summary>
        public IReadOnlyList<ClassAttendanceRfidListItem> RfidTodayPresentLearners => BuildRfidTodayPresentLearners();

        public IReadOnlyList<ClassAttendanceRfidListItem> RfidTodayLateLearners => BuildRfidTodayLateLearners();

        public IReadOnlyList<ClassAttendanceRfidListItem> RfidTodayAbsentLearners => BuildRfidTodayAbsentLearners();

        /// <summary>
        /// Loads the current user's store, then starts the clock timer and creates the commands. It
        /// then hooks the main view model and its student collection. Months, store metadata and
        /// the first row build happen last, under the restoring flag.
        /// </summary>
        public ClassAttendanceViewModel(MainViewModel mainViewModel)
        {
            _mainViewModel = mainViewModel;
            _attendanceStore = ClassAttendanceStoreService.LoadForCurrentUser();
            _todayDateTimeTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            // The timer runs on the dispatcher at background priority, so each tick updates the
            // bound text on the UI thread once a second.
            _todayDateTimeTimer.Tick += (_, _) => TodayDateTimeText = BuildTodayDateTimeText(DateTime.Now);
            _todayDateTimeTimer.Start();
            ExportForm2Command = new RelayCommand(ExportForm2);
            ExportAttendanceSheetCommand = new RelayCommand(ExportAttendanceSheet);
            ToggleRfidScannerCommand = new RelayCommand(ToggleRfidScanner);
            OpenRfidAssignmentCommand = new RelayCommand(OpenRfidAssignment);
            SaveRfidAssignmentCommand = new RelayCommand(SaveRfidAssignment);
            // Only the remove command has a can-execute check; it is re-queried when
            // SelectedRfidAssignmentStudent changes.
            RemoveRfidAssignmentCommand = new RelayCommand(RemoveRfidAssignment, CanRemoveRfidAssignment);
            CloseRfidAssignmentCommand = new RelayCommand(CloseRfidAssignment);

            _mainViewModel.PropertyChanged += OnMainViewModelPropertyChanged;
            SubscribeToStudentsCollection(_mainViewModel.Students);
            _isRestoringAttendanceState = true;
            try
            {
                InitializeMonths();
                RestoreAttendanceStoreMetadata();
                RebuildRows(isBuildingAttendanceList: true);
            }
            finally
            {
                _isRestoringAttendanceState = false;
            }
        }

        private static string BuildTodayDateTimeText(DateTime value)
        {
            // Formats with the current culture: full month name, day without a leading zero,
            // four-digit year, then 12-hour time with seconds and an AM/PM designator.
            return $"Today: {value:MMMM d, yyyy} | {value:h:mm:ss tt}";
        }

        public void AttachProfile(ProfileViewModel profileViewModel)
        {
            _profileViewModel = profileViewModel;
        }

        /// <summary>
        /// Reattaching the same instance is a no-op, which keeps handlers from being added twice.
        /// Switching instances detaches all three handlers from the old source before attaching
        /// them to the new one and rebuilding the options.
        /// </summary>
        public void AttachClassRecordSource(MainViewModel classRecordViewModel)
        {
            if (ReferenceEquals(_classRecordViewModel, classRecordViewModel))
            {
                return;
            }

            if (_classRecordViewModel is not null)
            {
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
            CancelPendingTeacherClassLoad();
            // Already in advisory mode with no context token loaded: only the RFID actions are
            // shown again, with no reload.
            if (!IsTeacherClassSelectionVisible && _attendanceContextToken is null)
            {
                ShowRfidActions = true;
                return;
            }

            // Any pending teacher-class load is cancelled first. The view then switches back to
            // the main student list and loads the default context through a null token.
            IsTeacherClassSelectionVisible = false;
            ShowRfidActions = true;
            SubscribeToStudentsCollection(_mainViewModel.Students);
            LoadAttendanceContext(null);
        }

        public void UseTeacherClassSelection()
        {
            // The order matters here. The options are refreshed with selection loads suppressed,
            // so changing the selection queues nothing. Then exactly one forced load is queued for
            // the chosen class. Visibility is turned on last.
            CancelPendingTeacherClassLoad();
            ShowRfidActions = false;
            RefreshTeacherClassOptions(preferTeacherProgramSchedule: true, suppressSelectionLoad: true);
            var selectedContextKey = SelectedTeacherClass?.ContextKey ?? EmptyTeacherClassAttendanceContextKey;
            QueueTeacherClassLoad(selectedContextKey, force: true);
            IsTeacherClassSelectionVisible = true;
        }

        public bool EnsurePremiumAttendanceAccess()
        {
            // Admins and activated installs pass. Anyone else triggers PremiumFeatureRequested and
            // gets false, so the caller should stop the premium action.
            if (LoginSecurityService.IsCurrentUserAdmin || OnlineActivationService.IsActivated)
            {
                return true;
            }

            PremiumFeatureRequested?.Invoke(this, EventArgs.Empty);
            return false;
        }

        private void InitializeMonths()
        {
            // Fills twelve fixed months, June through the following May, and selects the first.
            // The fallback after ?? cannot be reached because the list was just filled. Selecting
            // the month runs the SelectedMonth setter, which pushes the month to the rows and
            // saves state.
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
            SelectedMonth = Months.FirstOrDefault() ?? "Jun 2026";
        }

        private void OnMainViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // While a teacher class is shown, only grade or section changes matter, because they
            // alter option display names. Changes to the student list are ignored.
            if (IsTeacherClassSelectionVisible)
            {
                if (e.PropertyName is nameof(MainViewModel.GradeLevel) or nameof(MainViewModel.SectionName))
                {
                    RefreshTeacherClassOptions();
                }

                return;
            }

            // A replaced student list is re-subscribed, but rows are rebuilt only when no bulk
            // update is running. The end of a bulk update triggers the single rebuild that was
            // deferred.
            if (e.PropertyName is nameof(MainViewModel.Students) or nameof(MainViewModel.StudentListVersion))
            {
                SubscribeToStudentsCollection(_mainViewModel.Students);
                if (!_mainViewModel.IsBulkUpdatingStudents)
                {
                    RebuildRows(isBuildingAttendanceList: true);
                }
            }
            else if (e.PropertyName == nameof(MainViewModel.IsBulkUpdatingStudents) && !_mainViewModel.IsBulkUpdatingStudents)
            {
                RebuildRows(isBuildingAttendanceList: true);
            }
        }

        private void SubscribeToStudentsCollection(ObservableCollection<Student> students)
        {
            // Subscribing to the same collection again does nothing. A new collection first
            // detaches the handler from the old one, so changes arrive from only one list.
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
            // Ignored in teacher-class mode and during bulk updates. In the bulk case the rebuild
            // happens once, when IsBulkUpdatingStudents turns false.
            if (IsTeacherClassSelectionVisible)
            {
                return;
            }

            if (_mainViewModel.IsBulkUpdatingStudents)
            {
                return;
            }

            RebuildRows(isBuildingAttendanceList: true);
        }

        private void OnClassRecordViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Any of these properties can change which entries exist, their learner counts or
            // their names, so the option list is rebuilt.
            if (e.PropertyName is
                nameof(MainViewModel.HasConfiguredClassRecordEntries) or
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
            // The options are refreshed first so that learner counts are current. Rows are rebuilt
            // only when the teacher-class view is active.
            RefreshTeacherClassOptions();
            if (IsTeacherClassSelectionVisible)
            {
                RebuildRows(isBuildingAttendanceList: true);
            }
        }

        private void RefreshTeacherClassOptions(
            bool preferTeacherProgramSchedule = false,
            bool suppressSelectionLoad = false)
        {
            // The current key is captured before the list is cleared, so the same class can be
            // selected again from the rebuilt options.
            var selectedKey = SelectedTeacherClass?.ContextKey
                ?? string.Empty;
            TeacherClassOptions.Clear();

            if (_classRecordViewModel is not null)
            {
                for (var index = 0; index < _classRecordViewModel.ConfiguredClassRecordEntries.Count; index++)
                {
                    var entry = _classRecordViewModel.ConfiguredClassRecordEntries[index];
                    // Advisory entries are skipped, but the original index is still passed on.
                    // Option indexes can therefore have gaps; for example, if entry 1 is advisory,
                    // the options carry indexes 0, 2 and so on.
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

            // With preferTeacherProgramSchedule, the schedule's class for now wins, else the first
            // option, and the previous selection is ignored. Without it, the previous key is
            // matched ignoring case, else the first option. An empty list yields null.
            var preferredOption = preferTeacherProgramSchedule
                ? FindTeacherProgramDefaultClassOption(DateTime.Now)
                : null;
            var selectedOption = preferredOption ??
                (preferTeacherProgramSchedule
                    ? TeacherClassOptions.FirstOrDefault()
                    : TeacherClassOptions.FirstOrDefault(option =>
                          string.Equals(option.ContextKey, selectedKey, StringComparison.OrdinalIgnoreCase)) ??
                      TeacherClassOptions.FirstOrDefault());

            if (!string.Equals(SelectedTeacherClass?.ContextKey, selectedOption?.ContextKey, StringComparison.OrdinalIgnoreCase))
            {
                // When the key differs, assignment goes through the setter so the change can queue
                // a load, unless suppressed. The try/finally clears the suppression flag even if
                // the setter throws.
                if (suppressSelectionLoad)
                {
                    _suppressTeacherClassSelectionLoad = true;
                    try
                    {
                        SelectedTeacherClass = selectedOption;
                    }
                    finally
                    {
                        _suppressTeacherClassSelectionLoad = false;
                    }
                }
                else
                {
                    SelectedTeacherClass = selectedOption;
                }
            }
            else
            {
                // Same key: the field is set directly to the rebuilt option instance and
                // notifications are raised by hand. This bypasses the setter's reload path, so
                // refreshing the list never reloads an unchanged class.
                _selectedTeacherClass = selectedOption;
                OnPropertyChanged(nameof(SelectedTeacherClass));
                OnPropertyChanged(nameof(SelectedTeacherClassLearnerText));
                OnPropertyChanged(nameof(ReportGradeAndSection));
            }

            // These depend on TeacherClassOptions.Count, which this method has just changed. They
            // are raised on every refresh because the collection does not raise them itself.
            OnPropertyChanged(nameof(HasTeacherClassOptions));
            OnPropertyChanged(nameof(HasNoTeacherClassOptions));
            OnPropertyChanged(nameof(CanSelectTeacherClass));
        }
    }
}
