/*
 * Acts as the navigation hub of the main window. The constructor builds every page view model
 * once, shares the profile and the two MainViewModel instances among them, and sets the starting
 * page. Most Show commands then follow the same path: pass EnsureInputDataCompleted, pass a
 * visibility gate based on admin, premium or adviser state, reset the sidebar, set CurrentView,
 * and for heavier pages queue a deduplicated refresh on the WPF dispatcher. Changing CurrentView
 * re-raises every selection and visibility flag the sidebar binds to. The header badges for
 * messages and notifications come from the license admin service and are compared against a
 * per-user read-state JSON file that this class loads and saves.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Application.Services;
using CyreDor.Core.Interfaces;

namespace CyreDor.Application.ViewModels
{
    public partial class ShellViewModel : ObservableObject
    {
        /// <summary>
        /// Generated CurrentView holds whichever page view model is shown, and its setter runs
        /// OnCurrentViewChanged. The null! value only covers the time before the constructor
        /// assigns the dashboard or user management page.
        /// </summary>
        [ObservableProperty]
        private object currentView = null!;

        /// <summary>
        /// Drives SidebarWidth and SidebarToggleGlyph through OnIsSidebarCollapsedChanged. The
        /// class record, task tracker and attendance pages set it to true, and
        /// ExpandSidebarForNavigation sets it back to false on most other navigation.
        /// </summary>
        [ObservableProperty]
        private bool isSidebarCollapsed;

        /// <summary>
        /// Opened at startup when input data is incomplete, by ShowProfile, and by
        /// EnsureInputDataCompleted. It is closed only by CloseInputDataPopup, after the
        /// completeness check passes, or by a complete save, so a user cannot dismiss it while
        /// required fields are missing.
        /// </summary>
        [ObservableProperty]
        private bool isInputDataPopupOpen;

        /// <summary>
        /// Turned on with the helper popup after the first complete save in a session.
        /// OnInputDataSaved turns it off again after a six-second delay.
        /// </summary>
        [ObservableProperty]
        private bool isInputDataMenuHintVisible;

        /// <summary>
        /// Opened together with the menu hint on the first complete save. CloseInputDataHelperPopup
        /// reads it before clearing it, to decide whether InputDataSavedConfirmationClosed should
        /// fire.
        /// </summary>
        [ObservableProperty]
        private bool isInputDataHelperPopupOpen;

        /// <summary>
        /// The message and notification flyouts exclude each other: each toggle command closes the
        /// other flyout before flipping its own.
        /// </summary>
        [ObservableProperty]
        private bool isUserMessagesFlyoutOpen;

        [ObservableProperty]
        private bool isUserNotificationsFlyoutOpen;

        /// <summary>
        /// This is a counter rather than a flag, so every increment produces a new value and
        /// therefore a change notification a bound view can react to. A bool set to true twice
        /// would raise nothing the second time.
        /// </summary>
        [ObservableProperty]
        private int inputDataMenuOpenRequest;

        /// <summary>
        /// Updated through the callback handed to ProfileViewModel in the constructor. A null path
        /// from the profile is stored as an empty string.
        /// </summary>
        [ObservableProperty]
        private string profilePicturePath = string.Empty;

        /// <summary>
        /// Mirrors ProfileViewModel.SchoolLogoPath. It is copied once in the constructor and again
        /// whenever the profile raises a change for that property.
        /// </summary>
        [ObservableProperty]
        private string schoolLogoPath = string.Empty;

        /// <summary>
        /// Backing fields for hand-written properties whose setters also raise the derived name
        /// properties. The "First" and "Last" placeholders match the ones UpdateShellProfileName
        /// uses when the profile name is blank.
        /// </summary>
        private string userFirstName = "First";
        private string userLastName = "Last";
        /// <summary>
        /// Backing fields for the sidebar group expansion. Every navigation helper in this class
        /// sets both to false.
        /// </summary>
        private bool isAdvisersHubExpanded;
        private bool isTeacherPortalExpanded;
        /// <summary>
        /// Unread counts are plain fields, not observable properties. Any code that changes one
        /// must call the matching Raise*StateChanged method, or the header badges keep showing the
        /// old number.
        /// </summary>
        private int unreadUserMessageCount;
        private int unreadUserNotificationCount;
        private int unreadAdminMessageCount;

        /// <summary>
        /// The MainViewModel supplied by the caller serves the advisory side, the class ranking
        /// page. Most adviser pages receive this instance.
        /// </summary>
        private readonly MainViewModel _mainVM;
        /// <summary>
        /// A second MainViewModel built over the same repository in the constructor and titled
        /// Class Record. The teacher pages, item analysis, Phil-IRI and the external sync
        /// coordinator work against it. IsStudentsSelected and IsClassRecordSelected tell the two
        /// instances apart by reference.
        /// </summary>
        private readonly MainViewModel _classRecordVM;
        private readonly ClassAdvisoryViewModel _classAdvisoryVM;
        private readonly ClassProfileViewModel _classProfileVM;
        private readonly ClassOfficersViewModel _classOfficersVM;
        private readonly AdvisoryMobileAccountsViewModel _advisoryMobileAccountsVM;
        private readonly SubjectTeacherRecordLinkViewModel _subjectTeacherRecordLinkVM;
        private readonly StudentEntryViewModel _studentEntryVM;
        private readonly IndividualRecordViewModel _individualRecordVM;
        private readonly ItemAnalysisViewModel _itemAnalysisVM;
        private readonly PhilIriViewModel _philIriVM;
        private readonly TeacherProgramViewModel _teacherProgramVM;
        private readonly TaskTrackerViewModel _taskTrackerVM;
        private readonly ToolsViewModel _toolsVM;
        private readonly AdvisersHubViewModel _advisersHubVM;
        private readonly TeacherPortalViewModel _teacherPortalVM;
        private readonly ReferralSystemViewModel _referralSystemVM;
        private readonly ResellerViewModel _resellerVM;
        private readonly ContactViewModel _contactVM;
        private readonly AboutViewModel _aboutVM;
        private readonly HelpViewModel _helpVM;
        private readonly ClassChecklistViewModel _checklistVM;
        private readonly BooksIssuedReturnedViewModel _booksIssuedReturnedVM;
        private readonly HrptaMeetingViewModel _hrptaMeetingVM;
        private readonly DailyCleanersViewModel _dailyCleanersVM;
        private readonly ClassProgramViewModel _classProgramVM;
        private readonly ClassAttendanceViewModel _classAttendanceVM;
        /// <summary>
        /// Wraps _classRecordVM for the settings cloud sync and for the class-record part of the
        /// Bluetooth snapshot.
        /// </summary>
        private readonly ClassRecordExternalSyncCoordinator _classRecordExternalSyncCoordinator;
        private readonly EventsViewModel _eventsVM;
        private readonly TaggingViewModel _taggingVM;
        private readonly PrintHubViewModel _printHubVM;
        private readonly ReportCardDesignerViewModel _reportCardDesignerVM;
        private readonly BehavioralTrackingSheetViewModel _behavioralTrackingSheetVM;
        private readonly UserManagementViewModel _userManagementVM;
        private readonly AdminMessagesViewModel _messagesVM;
        private readonly LicenseDashboardViewModel _licenseDashboardVM;
        private readonly PremiumUsersViewModel _premiumUsersVM;
        private readonly ReferralCreditsViewModel _referralCreditsVM;
        private readonly ResellerAccountsViewModel _resellerAccountsVM;
        private readonly SettingsViewModel _settingsVM;
        private readonly DashboardViewModel _dashboardVM;
        /// <summary>
        /// Assigned after most other view models in the constructor. The ?. checks in
        /// SchoolDisplayName, SchoolIdDisplayText, IsAdvisersHubVisible, IsInputDataComplete and
        /// UpdateShellProfileName cover any read that happens before that assignment.
        /// </summary>
        private readonly ProfileViewModel _profileVM;
        /// <summary>
        /// Session-only flag: the helper popup and menu hint appear after the first complete save
        /// made while this shell instance exists, and never again after that.
        /// </summary>
        private bool _hasShownInputDataHelperPopup;
        /// <summary>
        /// Prevents a repeat warning box while the data stays incomplete. It is cleared whenever
        /// the data is found complete. OnInputDataSaved also clears it on an incomplete save, so
        /// that save always shows the warning.
        /// </summary>
        private bool _hasShownIncompleteInputDataPrompt;
        /// <summary>
        /// Set with the helper popup so that closing the popup raises
        /// InputDataSavedConfirmationClosed exactly once. Every close clears it, whether or not the
        /// event fired.
        /// </summary>
        private bool _shouldPromptTipAfterInputDataConfirmation;
        /// <summary>
        /// True when the attendance page was reached from the teacher portal. It splits
        /// IsClassAttendanceSelected into the adviser and teacher variants and picks the page
        /// ShowClassAttendanceHome returns to. Only SetClassAttendanceNavigationHost writes it.
        /// </summary>
        private bool isClassAttendanceOpenedFromTeacherPortal;
        /// <summary>
        /// Each *RefreshQueued flag removes duplicate dispatcher work. While one is true, another
        /// request for the same page returns without queueing a second refresh. The refresh clears
        /// the flag in a finally block when it runs.
        /// </summary>
        private bool isAdvisoryMobileAccountsRefreshQueued;
        private bool isClassAdvisoryRefreshQueued;
        private bool isClassAttendanceRefreshQueued;
        /// <summary>
        /// The host most recently requested for attendance. The queued refresh reads it when it
        /// runs rather than when it is queued, so the last of several quick requests decides the
        /// path.
        /// </summary>
        private bool pendingClassAttendanceOpenedFromTeacherPortal;
        private bool isClassRankingRefreshQueued;
        /// <summary>
        /// Combined with |= so that if any request in a burst asked to complete the class ranking
        /// loading indicator, the single queued refresh completes it.
        /// </summary>
        private bool shouldCompleteClassRankingOpeningLoadingAfterRefresh;
        /// <summary>
        /// These flags start each opening loading indicator at most once per shell instance: on the
        /// first visit to class ranking, and on the first class record open that passes its checks.
        /// </summary>
        private bool hasShownClassRankingOpeningLoading;
        private bool hasShownClassRecordOpeningLoading;
        private bool isClassOfficersRefreshQueued;
        private bool isClassProfileRefreshQueued;
        private bool isIndividualRecordRefreshQueued;
        private bool isSubjectTeacherRecordLinkRefreshQueued;

        public Func<Task<bool>>? EnsureToolsActivationAsync { get; set; }

        /// <summary>
        /// Each list holds at most the eight newest entries and is rebuilt from scratch on every
        /// refresh. HasUserMessages and HasUserNotifications read their counts, while the unread
        /// badges use separate fields.
        /// </summary>
        public ObservableCollection<ShellUserMessage> UserMessages { get; } = new();
        public ObservableCollection<ShellNotificationItem> UserNotifications { get; } = new();
        /// <summary>
        /// These events are raised for the host window to handle: after the first-save helper popup
        /// closes, when a premium upgrade is requested, and when Send Support is chosen.
        /// </summary>
        public event EventHandler? InputDataSavedConfirmationClosed;
        public event EventHandler? PremiumAccountRequested;
        public event EventHandler? SendSupportRequested;

        /// <summary>
        /// Written by hand instead of generated so that a change also refreshes UserInitials and
        /// UserDisplayName. SetProperty returns false when the value is equal, so no derived
        /// notifications are raised in that case.
        /// </summary>
        public string UserFirstName
        {
            get => userFirstName;
            set
            {
                if (SetProperty(ref userFirstName, value))
                {
                    OnPropertyChanged(nameof(UserInitials));
                    OnPropertyChanged(nameof(UserDisplayName));
                }
            }
        }

        public string UserLastName
        {
            get => userLastName;
            set
            {
                if (SetProperty(ref userLastName, value))
                {
                    OnPropertyChanged(nameof(UserInitials));
                    OnPropertyChanged(nameof(UserDisplayName));
                }
            }
        }

        /// <summary>
        /// Raises AdvisersHubGlyph together with the flag so the arrow always matches the expansion
        /// state.
        /// </summary>
        public bool IsAdvisersHubExpanded
        {
            get => isAdvisersHubExpanded;
            set
            {
                if (SetProperty(ref isAdvisersHubExpanded, value))
                {
                    OnPropertyChanged(nameof(AdvisersHubGlyph));
                }
            }
        }

        public bool IsTeacherPortalExpanded
        {
            get => isTeacherPortalExpanded;
            set
            {
                if (SetProperty(ref isTeacherPortalExpanded, value))
                {
                    OnPropertyChanged(nameof(TeacherPortalGlyph));
                }
            }
        }

        /// <summary>
        /// The selection flags compare CurrentView by reference against the single instances built
        /// in the constructor. They cannot notify on their own, so OnCurrentViewChanged raises each
        /// of them.
        /// </summary>
        public bool IsDashboardSelected => CurrentView == _dashboardVM;
        /// <summary>
        /// The profile is shown in the input data popup, not as a page. It counts as selected only
        /// while that popup is open for a non-admin user.
        /// </summary>
        public bool IsProfileSelected => IsInputDataVisible && IsInputDataPopupOpen;
        public bool IsStudentsSelected => CurrentView == _mainVM;
        public bool IsClassAdvisorySelected => CurrentView == _classAdvisoryVM;
        public bool IsClassProfileSelected => CurrentView == _classProfileVM;
        public bool IsClassOfficersSelected => CurrentView == _classOfficersVM;
        public bool IsAdvisoryMobileAccountsSelected => CurrentView == _advisoryMobileAccountsVM;
        public bool IsSubjectTeacherRecordLinkSelected => CurrentView == _subjectTeacherRecordLinkVM;
        public bool IsStudentEntrySelected => CurrentView == _studentEntryVM;
        public bool IsClassRecordSelected => CurrentView == _classRecordVM;
        public bool IsIndividualRecordSelected => CurrentView == _individualRecordVM;
        public bool IsItemAnalysisSelected => CurrentView == _itemAnalysisVM;
        public bool IsPhilIriSelected => CurrentView == _philIriVM;
        public bool IsTeacherProgramSelected => CurrentView == _teacherProgramVM;
        public bool IsTaskTrackerSelected => CurrentView == _taskTrackerVM;
        public bool IsToolsSelected => CurrentView == _toolsVM;
        public bool IsReferralSystemSelected => CurrentView == _referralSystemVM;
        public bool IsResellerSelected => CurrentView == _resellerVM;
        public bool IsContactSelected => CurrentView == _contactVM;
        public bool IsAboutSelected => CurrentView == _aboutVM;
        public bool IsHelpSelected => CurrentView == _helpVM;
        public bool IsChecklistSelected => CurrentView == _checklistVM;
        public bool IsDailyCleanersSelected => CurrentView == _dailyCleanersVM;
        public bool IsClassProgramSelected => CurrentView == _classProgramVM;
        public bool IsClassAttendanceSelected => CurrentView == _classAttendanceVM;
        /// <summary>
        /// One attendance page has two sidebar entries, and the host flag picks which one is lit.
        /// For example, when the page is opened from the teacher portal card,
        /// IsTeacherClassAttendanceSelected is true and IsAdviserClassAttendanceSelected is false.
        /// </summary>
        public bool IsAdviserClassAttendanceSelected => IsClassAttendanceSelected && !isClassAttendanceOpenedFromTeacherPortal;
        public bool IsTeacherClassAttendanceSelected => IsClassAttendanceSelected && isClassAttendanceOpenedFromTeacherPortal;
        public bool IsEventsSelected => CurrentView == _eventsVM;
        public bool IsTaggingSelected => CurrentView == _taggingVM;
        public bool IsPrintHubSelected => CurrentView == _printHubVM;
        public bool IsReportCardDesignerSelected => CurrentView == _reportCardDesignerVM;
        public bool IsBehavioralTrackingSheetSelected => CurrentView == _behavioralTrackingSheetVM;
        /// <summary>
        /// Keeps the adviser group highlighted while the hub or a page reached from its cards is
        /// shown. The link and individual record pages count only while their premium visibility is
        /// on. Attendance counts only when it was opened from the adviser side.
        /// </summary>
        public bool IsAdvisersHubSelected => IsAdvisersHubVisible
            && (CurrentView == _advisersHubVM
                || IsStudentsSelected
                || IsClassAdvisorySelected
                || IsClassProfileSelected
                || IsClassOfficersSelected
                || IsAdvisoryMobileAccountsSelected
                || (IsSubjectTeacherRecordLinkVisible && IsSubjectTeacherRecordLinkSelected)
                || (IsIndividualRecordVisible && IsIndividualRecordSelected)
                || IsChecklistSelected
                || IsDailyCleanersSelected
                || IsClassProgramSelected
                || IsAdviserClassAttendanceSelected
                || IsTaggingSelected
                || IsPrintHubSelected
                || IsReportCardDesignerSelected
                || IsBehavioralTrackingSheetSelected);
        /// <summary>
        /// Uses the same page list as IsAdvisersHubSelected but leaves out the hub page itself, so
        /// the back button appears only on a sub-page.
        /// </summary>
        public bool IsAdvisersHubBackButtonVisible => IsAdvisersHubVisible
            && CurrentView != _advisersHubVM
            && (IsStudentsSelected
                || IsClassAdvisorySelected
                || IsClassProfileSelected
                || IsClassOfficersSelected
                || IsAdvisoryMobileAccountsSelected
                || (IsSubjectTeacherRecordLinkVisible && IsSubjectTeacherRecordLinkSelected)
                || (IsIndividualRecordVisible && IsIndividualRecordSelected)
                || IsChecklistSelected
                || IsDailyCleanersSelected
                || IsClassProgramSelected
                || IsAdviserClassAttendanceSelected
                || IsTaggingSelected
                || IsPrintHubSelected
                || IsReportCardDesignerSelected
                || IsBehavioralTrackingSheetSelected);
        /// <summary>
        /// The teacher-side counterpart. Item analysis and Phil-IRI count only when premium is
        /// visible, and attendance counts only when it was opened from the portal.
        /// </summary>
        public bool IsTeacherPortalSelected => IsTeacherPortalVisible
            && (CurrentView == _teacherPortalVM
                || IsStudentEntrySelected
                || IsClassRecordSelected
                || IsTeacherClassAttendanceSelected
                || IsTaskTrackerSelected
                || (IsItemAnalysisVisible && IsItemAnalysisSelected)
                || (IsPhilIriVisible && IsPhilIriSelected)
                || IsTeacherProgramSelected);
        /// <summary>
        /// Premium means a non-admin user whose license is activated. Admins are neither premium
        /// nor free under these flags, so the premium pages tied to IsPremiumAccount are hidden for
        /// them.
        /// </summary>
        public bool IsPremiumAccount => !LoginSecurityService.IsCurrentUserAdmin && OnlineActivationService.IsActivated;
        public bool IsToolsVisible => !LoginSecurityService.IsCurrentUserAdmin;
        public bool IsAdvisoryMobileAccountsVisible => IsPremiumAccount;
        public bool IsSubjectTeacherRecordLinkVisible => IsPremiumAccount;
        public bool IsIndividualRecordVisible => IsPremiumAccount;
        public bool IsItemAnalysisVisible => IsPremiumAccount;
        public bool IsPhilIriVisible => IsPremiumAccount;
        public bool IsClassAttendanceVisible => IsPremiumAccount;
        /// <summary>
        /// The print hub is the one premium page that a referral unlock can also open, using the
        /// key string passed to HasReferralUnlock.
        /// </summary>
        public bool IsPrintHubVisible => IsPremiumAccount || OnlineActivationService.HasReferralUnlock("Printhub");
        public bool IsReportCardDesignerVisible => IsPremiumAccount;
        public bool IsReferralSystemVisible => IsFreeAccount;
        public bool IsResellerVisible => IsPremiumAccount;
        public bool IsSendSupportVisible => !LoginSecurityService.IsCurrentUserAdmin;
        public bool IsContactVisible => !LoginSecurityService.IsCurrentUserAdmin;
        public bool IsDashboardVisible => !LoginSecurityService.IsCurrentUserAdmin;
        public bool IsUserManagementSelected => CurrentView == _userManagementVM;
        public bool IsMessagesSelected => CurrentView == _messagesVM;
        public bool IsLicenseDashboardSelected => CurrentView == _licenseDashboardVM;
        public bool IsPremiumUsersSelected => CurrentView == _premiumUsersVM;
        public bool IsReferralCreditsSelected => CurrentView == _referralCreditsVM;
        public bool IsResellerAccountsSelected => CurrentView == _resellerAccountsVM;
        public bool IsUserManagementVisible => LoginSecurityService.IsCurrentUserAdmin;
        public bool IsInputDataVisible => !LoginSecurityService.IsCurrentUserAdmin;
        public bool IsTeacherPortalVisible => !LoginSecurityService.IsCurrentUserAdmin;
        public bool IsSettingsSelected => CurrentView == _settingsVM;
        /// <summary>
        /// Sidebar width in WPF device-independent units: 68 when collapsed and 220 when expanded.
        /// </summary>
        public double SidebarWidth => IsSidebarCollapsed ? 68 : 220;
        public string SidebarToggleGlyph => IsSidebarCollapsed ? "❯" : "❮";
        public string AdvisersHubGlyph => IsAdvisersHubExpanded ? "▾" : "▸";
        public string TeacherPortalGlyph => IsTeacherPortalExpanded ? "▾" : "▸";
        /// <summary>
        /// Example: first name " sam " with a blank last name gives "SL", because a blank part
        /// falls back to F or L.
        /// </summary>
        public string UserInitials => GetInitials(UserFirstName, UserLastName);
        public string UserDisplayName => BuildDisplayName(UserFirstName, UserLastName);
        /// <summary>
        /// Shows a fallback label until the profile has a school name, then the trimmed name.
        /// </summary>
        public string SchoolDisplayName => string.IsNullOrWhiteSpace(_profileVM?.SchoolName) ? "School Name" : _profileVM.SchoolName.Trim();
        public string SchoolIdDisplayText => string.IsNullOrWhiteSpace(_profileVM?.SchoolId) ? "SCHOOL ID" : $"SCHOOL ID: {_profileVM.SchoolId.Trim()}";
        /// <summary>
        /// The admin check comes before activation, so an activated admin still reads
        /// Administrator.
        /// </summary>
        public string AccountStatusText => LoginSecurityService.IsCurrentUserAdmin
            ? "Administrator"
            : OnlineActivationService.IsActivated
                ? "PREMIUM ACCOUNT"
                : "Free Account";
        public bool IsFreeAccount => !LoginSecurityService.IsCurrentUserAdmin && !OnlineActivationService.IsActivated;
        /// <summary>
        /// Returns the same text as AccountStatusText. RefreshAccountStatus and an education level
        /// change raise it as a separate property name for its bindings.
        /// </summary>
        public string UserTeacherLevelText => AccountStatusText;
        public string AppVersionText => $"version {GetCurrentAppVersion()}";
        /// <summary>
        /// Hidden for admins. For other users it follows the adviser choice in the profile, and it
        /// counts as visible while no profile is assigned yet.
        /// </summary>
        public bool IsAdvisersHubVisible => !LoginSecurityService.IsCurrentUserAdmin && (_profileVM?.IsAdviserSelected ?? true);
        /// <summary>
        /// False until the profile exists.
        /// </summary>
        public bool IsInputDataComplete => _profileVM?.IsInputDataComplete ?? false;
        public ProfileViewModel InputDataPopupViewModel => _profileVM;
        public int UserMessageCount => unreadUserMessageCount;
        public int UserNotificationCount => unreadUserNotificationCount;
        public int AdminMessageCount => unreadAdminMessageCount;
        public string AdminMessageCountText => $"{unreadAdminMessageCount}";
        public bool HasUserMessages => UserMessages.Count > 0;
        public bool HasUserNotifications => UserNotifications.Count > 0;
        public bool HasUnreadUserMessages => unreadUserMessageCount > 0;
        public bool HasUnreadUserNotifications => unreadUserNotificationCount > 0;
        public bool HasUnreadAdminMessages => unreadAdminMessageCount > 0;

        /// <summary>
        /// Call this after the license state may have changed. The account-dependent getters read
        /// static services and cannot notify by themselves, so this method raises each one. It then
        /// asks the profile, the advisory MainViewModel, the dashboard, both hubs and the tools
        /// page to recompute their own premium state.
        /// </summary>
        public void RefreshAccountStatus()
        {
            OnPropertyChanged(nameof(AccountStatusText));
            OnPropertyChanged(nameof(IsPremiumAccount));
            OnPropertyChanged(nameof(IsFreeAccount));
            OnPropertyChanged(nameof(UserTeacherLevelText));
            OnPropertyChanged(nameof(IsToolsVisible));
            OnPropertyChanged(nameof(IsAdvisoryMobileAccountsVisible));
            OnPropertyChanged(nameof(IsSubjectTeacherRecordLinkVisible));
            OnPropertyChanged(nameof(IsIndividualRecordVisible));
            OnPropertyChanged(nameof(IsItemAnalysisVisible));
            OnPropertyChanged(nameof(IsPhilIriVisible));
            OnPropertyChanged(nameof(IsClassAttendanceVisible));
            OnPropertyChanged(nameof(IsPrintHubVisible));
            OnPropertyChanged(nameof(IsReferralSystemVisible));
            OnPropertyChanged(nameof(IsResellerVisible));
            OnPropertyChanged(nameof(IsSendSupportVisible));
            OnPropertyChanged(nameof(IsContactVisible));
            OnPropertyChanged(nameof(IsAdvisersHubSelected));
            OnPropertyChanged(nameof(IsTeacherPortalSelected));

            // The downstream view models refresh after the shell's own notifications have been
            // raised.
            _profileVM.RefreshPremiumFeatureAccess();
            _mainVM.RefreshPremiumFeatureAccess();
            _dashboardVM.RefreshPremiumPriceIncreaseBannerVisibility();
            _advisersHubVM.RefreshCards();
            _teacherPortalVM.RefreshCards();
            _toolsVM.RefreshPremiumToolBadges();
        }

        /// <summary>
        /// Pushes the theme choice into both MainViewModel instances. The case-insensitive check
        /// skips the setter when the value differs only in case, so each setter runs only for a
        /// real change.
        /// </summary>
        public void SelectTheme(string themeMode)
        {
            if (!string.Equals(_mainVM.SelectedThemeOption, themeMode, StringComparison.OrdinalIgnoreCase))
            {
                _mainVM.SelectedThemeOption = themeMode;
            }

            if (!string.Equals(_classRecordVM.SelectedThemeOption, themeMode, StringComparison.OrdinalIgnoreCase))
            {
                _classRecordVM.SelectedThemeOption = themeMode;
            }
        }

        /// <summary>
        /// Looks for the loaded assembly whose name matches the filter and prefers its
        /// informational version. If that is missing it tries that assembly's version, then this
        /// assembly's version, then the literal 1.0.0.
        /// </summary>
        private static string GetCurrentAppVersion()
        {
            var appAssembly = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(assembly => string.Equals(assembly.GetName().Name, "CyreDor.UI", StringComparison.OrdinalIgnoreCase));

            var version = appAssembly?.GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
                .OfType<System.Reflection.AssemblyInformationalVersionAttribute>()
                .FirstOrDefault()?.InformationalVersion
                ?? appAssembly?.GetName().Version?.ToString()
                ?? typeof(ShellViewModel).Assembly.GetName().Version?.ToString()
                ?? "1.0.0";

            // Build metadata after '+' is cut off, and a leading 'v' is trimmed next. Example:
            // "v2.3.1+abc123" becomes "2.3.1".
            var plusIndex = version.IndexOf('+');
            if (plusIndex >= 0)
            {
                version = version[..plusIndex];
            }

            version = version.Trim().TrimStart('v', 'V');
            // If trimming leaves nothing, for example a version that was only "v", the 1.0.0
            // fallback is returned.
            return string.IsNullOrWhiteSpace(version) ? "1.0.0" : version;
        }

        /// <summary>
        /// In-memory copy of the per-user read timestamps. LoadHeaderReadState replaces it in the
        /// constructor, and SaveHeaderReadState writes it back after each mark-as-seen.
        /// </summary>
        private ShellHeaderReadStateStore _headerReadState = new();

        /// <summary>
        /// Builds every page once and keeps it for the shell's lifetime, so page state survives
        /// navigation. Creation order matters: a view model passed as an argument must already
        /// exist. The tools, teacher program and sync coordinator need _classRecordVM. The books,
        /// HRPTA, cleaners, individual record, Phil-IRI and dashboard pages need _profileVM, so
        /// they follow its creation.
        /// </summary>
        public ShellViewModel(MainViewModel mainVM, IStudentRepository repo)
        {
            _mainVM = mainVM;
            // A second MainViewModel over the same repository. Its PageTitle marks it as the class
            // record page.
            _classRecordVM = new MainViewModel(repo)
            {
                PageTitle = "Class Record"
            };
            _classAdvisoryVM = new ClassAdvisoryViewModel(mainVM);
            _classProfileVM = new ClassProfileViewModel(mainVM);
            _classOfficersVM = new ClassOfficersViewModel(mainVM);
            _advisoryMobileAccountsVM = new AdvisoryMobileAccountsViewModel(mainVM);
            _subjectTeacherRecordLinkVM = new SubjectTeacherRecordLinkViewModel(mainVM, _classRecordVM);
            _studentEntryVM = new StudentEntryViewModel(_classRecordVM, _mainVM);
            _itemAnalysisVM = new ItemAnalysisViewModel(_classRecordVM);
            _teacherProgramVM = new TeacherProgramViewModel(mainVM, _classRecordVM);
            _toolsVM = new ToolsViewModel(_mainVM, _classRecordVM);
            // The task tracker is built on the tools view model, so _toolsVM must be created
            // first. Its export reads the same official list context as the advisory exports.
            _taskTrackerVM = new TaskTrackerViewModel(_toolsVM)
            {
                WordExportContextProvider = BuildOfficialListWordExportContext
            };
            _referralSystemVM = new ReferralSystemViewModel();
            _resellerVM = new ResellerViewModel();
            _contactVM = new ContactViewModel();
            _aboutVM = new AboutViewModel(GetCurrentAppVersion());
            // Help receives ShowContact as a callback, so moving from help to contact goes through
            // the same input data and role gates as the sidebar.
            _helpVM = new HelpViewModel(ShowContact);
            _checklistVM = new ClassChecklistViewModel(mainVM);
            _classProgramVM = new ClassProgramViewModel(mainVM);
            _classAttendanceVM = new ClassAttendanceViewModel(mainVM);
            // The attendance page's premium request is forwarded as PremiumAccountRequested
            // through OnPremiumFeatureRequested.
            _classAttendanceVM.PremiumFeatureRequested += OnPremiumFeatureRequested;
            _classRecordExternalSyncCoordinator = new ClassRecordExternalSyncCoordinator(_classRecordVM);
            _eventsVM = new EventsViewModel();
            _taggingVM = new TaggingViewModel(mainVM);
            _printHubVM = new PrintHubViewModel(mainVM);
            _behavioralTrackingSheetVM = new BehavioralTrackingSheetViewModel(mainVM);
            // The report card designer takes the behavioral tracking sheet, so the sheet is
            // created first.
            _reportCardDesignerVM = new ReportCardDesignerViewModel(mainVM, _behavioralTrackingSheetVM);
            // The hub card lists capture commands and visibility lambdas that read this instance's
            // properties each time they are evaluated, not at construction.
            _advisersHubVM = CreateAdvisersHubViewModel();
            _teacherPortalVM = CreateTeacherPortalViewModel();
            _userManagementVM = new UserManagementViewModel();
            _messagesVM = new AdminMessagesViewModel();
            _licenseDashboardVM = new LicenseDashboardViewModel();
            _premiumUsersVM = new PremiumUsersViewModel();
            _referralCreditsVM = new ReferralCreditsViewModel();
            _resellerAccountsVM = new ResellerAccountsViewModel();
            // Settings receives SyncSettingsCloudDataAsync as a delegate and calls it when a cloud
            // sync is requested.
            _settingsVM = new SettingsViewModel(mainVM, SyncSettingsCloudDataAsync);
            // The Bluetooth snapshot is built on each call. It is an anonymous object with format
            // version 1, the current username or an empty string, a UTC timestamp, and three
            // payloads. A null payload from any source becomes an empty payload object, so the
            // snapshot always contains all three parts.
            _settingsVM.BluetoothSnapshotProvider = () => new
            {
                Version = 1,
                Username = LoginSecurityService.CurrentUser?.Username ?? string.Empty,
                ExportedAt = DateTimeOffset.UtcNow,
                OfficialList = _classAdvisoryVM.BuildBluetoothSyncPayload() ?? new ExternalOfficialListSyncPayload(),
                ClassRecord = _classRecordExternalSyncCoordinator.BuildBluetoothSyncPayload() ?? new ExternalClassRecordSyncPayload(),
                Events = _eventsVM.BuildBluetoothSyncPayload() ?? new ExternalCyreDorEventsPayload()
            };
            // Attendance imported from a mobile device goes straight to the attendance page's
            // importer.
            _settingsVM.BluetoothAttendanceImporter = _classAttendanceVM.ImportMobileAttendance;
            // The callback keeps ProfilePicturePath in step with the profile, turning null into an
            // empty string.
            _profileVM = new ProfileViewModel(
                mainVM,
                _classRecordVM,
                value => ProfilePicturePath = value ?? string.Empty);
            _booksIssuedReturnedVM = new BooksIssuedReturnedViewModel(_mainVM, _profileVM);
            _hrptaMeetingVM = new HrptaMeetingViewModel(_mainVM, _profileVM);
            _dailyCleanersVM = new DailyCleanersViewModel(_mainVM, _profileVM);
            _hrptaMeetingVM.WordExportContextProvider = BuildOfficialListWordExportContext;
            _individualRecordVM = new IndividualRecordViewModel(_mainVM, _profileVM);
            _philIriVM = new PhilIriViewModel(_classRecordVM, _profileVM);
            _dashboardVM = new DashboardViewModel(mainVM, _eventsVM, ShowEvents, _classProgramVM, _teacherProgramVM, _classAttendanceVM, _classRecordVM, _profileVM);
            // The export context providers are delegates called at export time. Each export
            // therefore reads the profile as it is at that moment, not as it was during
            // construction.
            _mainVM.SetGradesheetTemplateContextProvider(BuildGradesheetTemplateContext);
            _classRecordVM.ClassRecordExportProfileContextProvider = BuildClassRecordExportProfileContext;
            _classProgramVM.WordExportContextProvider = BuildClassProgramWordExportContext;
            _teacherProgramVM.WordExportContextProvider = BuildTeacherProgramWordExportContext;
            _classAdvisoryVM.WordExportContextProvider = BuildOfficialListWordExportContext;
            _classOfficersVM.WordExportContextProvider = BuildOfficialListWordExportContext;
            // These attach calls come after the profile exists. They give attendance, print hub
            // and report card designer the profile, and give attendance the class record instance.
            _classAttendanceVM.AttachProfile(_profileVM);
            _classAttendanceVM.AttachClassRecordSource(_classRecordVM);
            _printHubVM.AttachProfile(_profileVM);
            _reportCardDesignerVM.AttachProfile(_profileVM);
            // The handler calls into _dashboardVM, which already exists at this point.
            _profileVM.PropertyChanged += OnProfileViewModelPropertyChanged;
            _profileVM.InputDataSaved += OnInputDataSaved;
            // Initial copy of the logo path. Later changes arrive through
            // OnProfileViewModelPropertyChanged.
            SchoolLogoPath = _profileVM.SchoolLogoPath;
            IsAdvisersHubExpanded = false;
            IsTeacherPortalExpanded = false;
            UpdateShellProfileName();
            UpdateDashboardGreetingName();
            // The read state is loaded before the first badge refresh because the unread counts
            // are compared against it.
            LoadHeaderReadState();
            // The badge refreshes are fire-and-forget. The constructor does not wait for the
            // network calls, and the counts appear when the calls finish.
            _ = RefreshUserMessages();
            _ = RefreshUserNotifications();
            if (LoginSecurityService.IsCurrentUserAdmin)
            {
                _ = _userManagementVM.RefreshOnlineUserAccountsAsync(showErrors: false);
                _ = RefreshAdminMessageBadgeAsync();
            }
            // Admins land on user management and everyone else on the dashboard. Setting
            // CurrentView here runs OnCurrentViewChanged after all fields have been assigned.
            CurrentView = LoginSecurityService.IsCurrentUserAdmin ? _userManagementVM : _dashboardVM;
            // For non-admins, incomplete input data opens the popup at startup.
            IsInputDataPopupOpen = IsInputDataVisible && !_profileVM.IsInputDataComplete;
        }

        /// <summary>
        /// Any page other than attendance resets the attendance host to the adviser side. Every
        /// derived flag is then raised, because none of them can notify on its own. A new property
        /// that depends on CurrentView must be added to this list, or the sidebar will show stale
        /// state.
        /// </summary>
        partial void OnCurrentViewChanged(object value)
        {
            if (value != _classAttendanceVM)
            {
                SetClassAttendanceNavigationHost(openedFromTeacherPortal: false);
            }

            OnPropertyChanged(nameof(IsDashboardSelected));
            OnPropertyChanged(nameof(IsProfileSelected));
            OnPropertyChanged(nameof(IsStudentsSelected));
            OnPropertyChanged(nameof(IsClassAdvisorySelected));
            OnPropertyChanged(nameof(IsClassProfileSelected));
            OnPropertyChanged(nameof(IsClassOfficersSelected));
            OnPropertyChanged(nameof(IsAdvisoryMobileAccountsSelected));
            OnPropertyChanged(nameof(IsSubjectTeacherRecordLinkSelected));
            OnPropertyChanged(nameof(IsStudentEntrySelected));
            OnPropertyChanged(nameof(IsClassRecordSelected));
            OnPropertyChanged(nameof(IsIndividualRecordSelected));
            OnPropertyChanged(nameof(IsItemAnalysisSelected));
            OnPropertyChanged(nameof(IsPhilIriSelected));
            OnPropertyChanged(nameof(IsTeacherProgramSelected));
            OnPropertyChanged(nameof(IsTaskTrackerSelected));
            OnPropertyChanged(nameof(IsToolsSelected));
            OnPropertyChanged(nameof(IsReferralSystemSelected));
            OnPropertyChanged(nameof(IsResellerSelected));
            OnPropertyChanged(nameof(IsContactSelected));
            OnPropertyChanged(nameof(IsChecklistSelected));
            OnPropertyChanged(nameof(IsAboutSelected));
            OnPropertyChanged(nameof(IsHelpSelected));
            OnPropertyChanged(nameof(IsDailyCleanersSelected));
            OnPropertyChanged(nameof(IsClassProgramSelected));
            OnPropertyChanged(nameof(IsClassAttendanceSelected));
            OnPropertyChanged(nameof(IsAdviserClassAttendanceSelected));
            OnPropertyChanged(nameof(IsTeacherClassAttendanceSelected));
            OnPropertyChanged(nameof(IsEventsSelected));
            OnPropertyChanged(nameof(IsTaggingSelected));
            OnPropertyChanged(nameof(IsPrintHubSelected));
            OnPropertyChanged(nameof(IsReportCardDesignerSelected));
            OnPropertyChanged(nameof(IsBehavioralTrackingSheetSelected));
            OnPropertyChanged(nameof(IsAdvisersHubSelected));
            OnPropertyChanged(nameof(IsAdvisersHubBackButtonVisible));
            OnPropertyChanged(nameof(IsTeacherPortalSelected));
            OnPropertyChanged(nameof(IsInputDataVisible));
            OnPropertyChanged(nameof(IsTeacherPortalVisible));
            OnPropertyChanged(nameof(IsPremiumAccount));
            OnPropertyChanged(nameof(IsToolsVisible));
            OnPropertyChanged(nameof(IsAdvisoryMobileAccountsVisible));
            OnPropertyChanged(nameof(IsSubjectTeacherRecordLinkVisible));
            OnPropertyChanged(nameof(IsIndividualRecordVisible));
            OnPropertyChanged(nameof(IsItemAnalysisVisible));
            OnPropertyChanged(nameof(IsPhilIriVisible));
            OnPropertyChanged(nameof(IsClassAttendanceVisible));
            OnPropertyChanged(nameof(IsPrintHubVisible));
            OnPropertyChanged(nameof(IsReportCardDesignerVisible));
            OnPropertyChanged(nameof(IsReferralSystemVisible));
            OnPropertyChanged(nameof(IsResellerVisible));
            OnPropertyChanged(nameof(IsSendSupportVisible));
            OnPropertyChanged(nameof(IsContactVisible));
            OnPropertyChanged(nameof(IsUserManagementSelected));
            OnPropertyChanged(nameof(IsMessagesSelected));
            OnPropertyChanged(nameof(IsLicenseDashboardSelected));
            OnPropertyChanged(nameof(IsPremiumUsersSelected));
            OnPropertyChanged(nameof(IsReferralCreditsSelected));
            OnPropertyChanged(nameof(IsResellerAccountsSelected));
            OnPropertyChanged(nameof(IsSettingsSelected));
        }

        /// <summary>
        /// The width and glyph are derived from the collapse flag, so each needs its own
        /// notification.
        /// </summary>
        partial void OnIsSidebarCollapsedChanged(bool value)
        {
            OnPropertyChanged(nameof(SidebarWidth));
            OnPropertyChanged(nameof(SidebarToggleGlyph));
        }

        /// <summary>
        /// IsProfileSelected depends on the popup flag, so it is raised here.
        /// </summary>
        partial void OnIsInputDataPopupOpenChanged(bool value)
        {
            OnPropertyChanged(nameof(IsProfileSelected));
            OnPropertyChanged(nameof(IsInputDataVisible));
        }

        /// <summary>
        /// Runs five syncs one after another, not in parallel, and records each labelled result in
        /// this order: official list, class record, events, student accounts, parent accounts.
        /// ConfigureAwait(true) resumes on the captured context between steps, so view-model access
        /// stays on the UI thread. There is no try/catch, so an exception in any step propagates
        /// and the remaining steps do not run.
        /// </summary>
        private async Task<IReadOnlyList<CloudSyncTaskResult>> SyncSettingsCloudDataAsync()
        {
            var results = new List<CloudSyncTaskResult>();

            var officialListResult = await _classAdvisoryVM.SyncToCloudAsync().ConfigureAwait(true);
            results.Add(CloudSyncTaskResult.FromExternal("Official List", officialListResult));

            var classRecordResult = await _classRecordExternalSyncCoordinator.SyncToCloudAsync().ConfigureAwait(true);
            results.Add(CloudSyncTaskResult.FromExternal("Class Record", classRecordResult));

            var eventsResult = await _eventsVM.SyncToCloudAsync().ConfigureAwait(true);
            results.Add(CloudSyncTaskResult.FromExternal("Events", eventsResult));

            var studentAccountsResult = await _advisoryMobileAccountsVM.SyncStudentMobileLoginAccountsToCloudAsync().ConfigureAwait(true);
            results.Add(CloudSyncTaskResult.FromExternal("Student Mobile Accounts", studentAccountsResult));

            var parentAccountsResult = await _advisoryMobileAccountsVM.SyncParentMobileLoginAccountsToCloudAsync().ConfigureAwait(true);
            results.Add(CloudSyncTaskResult.FromExternal("Parent/Guardian Mobile Accounts", parentAccountsResult));

            return results;
        }

        /// <summary>
        /// Card order here is the display order on the hub. Each card wraps a Show method in a
        /// RelayCommand, so clicking a card passes through the same gates as the sidebar.
        /// premiumOnlyRequirement is a lambda evaluated on demand against the current account
        /// state. Cards without one pass no requirement.
        /// </summary>
        private AdvisersHubViewModel CreateAdvisersHubViewModel()
        {
            return new AdvisersHubViewModel(new[]
            {
                new AdvisersHubCardViewModel(
                    "Official List",
                    "Manage and print the advisory class master list with learner details.",
                    "OL",
                    "#268B98",
                    "Open",
                    new RelayCommand(ShowClassAdvisory),
                    "Roster",
                    imagePath: "/Assets/advisers/official-list.png"),

                new AdvisersHubCardViewModel(
                    "Class Profile",
                    "Edit advisory learner names, LRN, and age in one table.",
                    "CP",
                    "#2B917F",
                    "Open",
                    new RelayCommand(ShowClassProfile),
                    "Profile",
                    showPremiumBadge: true,
                    premiumOnlyRequirement: () => IsPremiumAccount,
                    imagePath: "/Assets/advisers/official-list.png"),

                new AdvisersHubCardViewModel(
                    "Individual Record",
                    "Review each learner's consolidated advisory record and linked subject data.",
                    "IR",
                    "#6B58B8",
                    "Open",
                    new RelayCommand(ShowIndividualRecord),
                    "Records",
                    showPremiumBadge: true,
                    premiumOnlyRequirement: () => IsIndividualRecordVisible,
                    imagePath: "/Assets/advisers/individual-record.png"),

                new AdvisersHubCardViewModel(
                    "Class Officers",
                    "Prepare the class officers list and export adviser-ready documents.",
                    "CO",
                    "#1F8B6D",
                    "Open",
                    new RelayCommand(ShowClassOfficers),
                    "Leadership",
                    showPremiumBadge: true,
                    premiumOnlyRequirement: () => IsPremiumAccount,
                    imagePath: "/Assets/advisers/class-officers.png"),

                new AdvisersHubCardViewModel(
                    "Mobile Accounts",
                    "Generate learner and parent/guardian mobile login accounts for the advisory class.",
                    "MA",
                    "#258AAB",
                    "Open",
                    new RelayCommand(ShowAdvisoryMobileAccounts),
                    "Accounts",
                    showPremiumBadge: true,
                    premiumOnlyRequirement: () => IsAdvisoryMobileAccountsVisible,
                    imagePath: "/Assets/advisers/mobile-accounts.png"),

                new AdvisersHubCardViewModel(
                    "Link Subject" + Environment.NewLine + "Record",
                    "Share advisory class codes and sync subject teacher records into the adviser view.",
                    "LR",
                    "#D08A18",
                    "Open",
                    new RelayCommand(ShowSubjectTeacherRecordLink),
                    "Sync",
                    showPremiumBadge: true,
                    premiumOnlyRequirement: () => IsSubjectTeacherRecordLinkVisible,
                    imagePath: "/Assets/advisers/link-subject-record.png"),

                new AdvisersHubCardViewModel(
                    "Class Ranking",
                    "Encode grades, rankings, awards, and advisory learner performance summaries.",
                    "CR",
                    "#2E9B62",
                    "Open",
                    new RelayCommand(ShowStudents),
                    "Ranking",
                    imagePath: "/Assets/advisers/class-ranking.png"),

                new AdvisersHubCardViewModel(
                    "Class Checklist",
                    "Track class checklist entries and adviser monitoring records.",
                    "CL",
                    "#2B8CBE",
                    "Open",
                    new RelayCommand(ShowChecklist),
                    "Monitoring",
                    imagePath: "/Assets/advisers/class-checklist.png"),

                new AdvisersHubCardViewModel(
                    "Books Issued" + Environment.NewLine + "and Returned",
                    "Record advisory book issues, returns, loss codes, and School Form 3 totals.",
                    "BK",
                    "#39785D",
                    "Open",
                    new RelayCommand(ShowBooksIssuedReturned),
                    "SF3",
                    imagePath: "/Assets/advisers/books-issued-returned.png"),

                new AdvisersHubCardViewModel(
                    "HRPTA Meeting",
                    "HRPTA meeting attendance for the advisory class.",
                    "PTA",
                    "#B07D35",
                    "Open",
                    new RelayCommand(ShowHrptaMeeting),
                    "Meetings",
                    imagePath: "/Assets/advisers/hrpta-meeting.png"),

                new AdvisersHubCardViewModel(
                    "Daily Cleaners",
                    "Organize Monday to Friday cleaning groups and record daily cleaning attendance.",
                    "DC",
                    "#177E89",
                    "Open",
                    new RelayCommand(ShowDailyCleaners),
                    "Class routines",
                    imagePath: "/Assets/advisers/daily-cleaners.png"),

                new AdvisersHubCardViewModel(
                    "Behavioral Tracking",
                    "Record learner behavior notes, frequencies, and follow-up advisory actions.",
                    "BT",
                    "#A960B9",
                    "Open",
                    new RelayCommand(ShowBehavioralTrackingSheet),
                    "Behavior",
                    showPremiumBadge: true,
                    premiumOnlyRequirement: () => IsPremiumAccount,
                    imagePath: "/Assets/advisers/behavioral-tracking.png"),

                new AdvisersHubCardViewModel(
                    "Class Program",
                    "Create, review, and export the class program for the advisory section.",
                    "CP",
                    "#177E89",
                    "Open",
                    new RelayCommand(ShowClassProgram),
                    "Schedule",
                    imagePath: "/Assets/advisers/class-program.png"),

                new AdvisersHubCardViewModel(
                    "Class Attendance",
                    "Monitor advisory attendance, absences, and class attendance summaries.",
                    "AT",
                    "#B87917",
                    "Open",
                    new RelayCommand(ShowClassAttendance),
                    "Attendance",
                    showPremiumBadge: true,
                    premiumOnlyRequirement: () => IsClassAttendanceVisible,
                    imagePath: "/Assets/advisers/class-attendance.png"),

                new AdvisersHubCardViewModel(
                    "Tagging",
                    "Tag learners by status, recognition, support needs, and class groupings.",
                    "TG",
                    "#5F6FC7",
                    "Open",
                    new RelayCommand(ShowTagging),
                    "Tags",
                    imagePath: "/Assets/advisers/tagging.png"),

                new AdvisersHubCardViewModel(
                    "Temporary Card",
                    "Prepare temporary report card outputs from advisory learner records.",
                    "TC",
                    "#B2576E",
                    "Open",
                    new RelayCommand(ShowPrintHub),
                    "Cards",
                    showPremiumBadge: true,
                    premiumOnlyRequirement: () => IsPrintHubVisible,
                    imagePath: "/Assets/advisers/temporary-card.png"),

                new AdvisersHubCardViewModel(
                    "Report Card",
                    "Upload a report card design and position dynamic learner text on top of it.",
                    "RC",
                    "#1E7E9A",
                    "Open",
                    new RelayCommand(ShowReportCardDesigner),
                    "Cards",
                    showPremiumBadge: true,
                    premiumOnlyRequirement: () => IsReportCardDesignerVisible,
                    imagePath: "/Assets/advisers/report-card.png")
            });
        }

        /// <summary>
        /// Uses the same card pattern for the teacher side. The attendance card calls
        /// ShowTeacherClassAttendance, so the shared attendance page records the teacher portal as
        /// its host.
        /// </summary>
        private TeacherPortalViewModel CreateTeacherPortalViewModel()
        {
            return new TeacherPortalViewModel(new[]
            {
                new TeacherPortalCardViewModel(
                    "Student Entry",
                    "Encode learner names, scores, and subject class record inputs.",
                    "SE",
                    "#268B98",
                    "Open",
                    new RelayCommand(ShowStudentEntry),
                    "Input",
                    imagePath: "/Assets/teacher/student-entry.png"),

                new TeacherPortalCardViewModel(
                    "Class Record",
                    "Manage the subject class record, grades, summaries, and term computations.",
                    "CR",
                    "#2E9B62",
                    "Open",
                    new RelayCommand(ShowClassRecord),
                    "Grades",
                    imagePath: "/Assets/teacher/class-record.png"),

                new TeacherPortalCardViewModel(
                    "Class Attendance",
                    "Monitor class attendance, absences, and attendance summaries.",
                    "AT",
                    "#B87917",
                    "Open",
                    new RelayCommand(ShowTeacherClassAttendance),
                    "Attendance",
                    showPremiumBadge: true,
                    premiumOnlyRequirement: () => IsClassAttendanceVisible,
                    imagePath: "/Assets/advisers/class-attendance.png"),

                new TeacherPortalCardViewModel(
                    "Task Tracker",
                    "Track class activities by term with learner checkboxes for each task.",
                    "TT",
                    "#3267A8",
                    "Open",
                    new RelayCommand(ShowTaskTracker),
                    "Tasks",
                    showPremiumBadge: true,
                    premiumOnlyRequirement: () => IsPremiumAccount,
                    imagePath: "/Assets/tools/task-tracker.png",
                    imagePadding: new Thickness(8)),
                
                new TeacherPortalCardViewModel(
                    "Item Analysis",
                    "Review test item performance, mastery results, and class assessment insights.",
                    "IA",
                    "#5F6FC7",
                    "Open",
                    new RelayCommand(ShowItemAnalysis),
                    "Assessment",
                    showPremiumBadge: true,
                    premiumOnlyRequirement: () => IsItemAnalysisVisible,
                    imagePath: "/Assets/teacher/item-analysis.png"),
                
                new TeacherPortalCardViewModel(
                    "Phil-IRI",
                    "Prepare and monitor reading assessment records for learner literacy tracking.",
                    "PI",
                    "#B87917",
                    "Open",
                    new RelayCommand(ShowPhilIri),
                    "Reading",
                    showPremiumBadge: true,
                    premiumOnlyRequirement: () => IsPhilIriVisible,
                    imagePath: "/Assets/teacher/phil-iri.png"),
                new TeacherPortalCardViewModel(
                    "Teacher's Program",
                    "Create, manage, and export the teacher's class program and schedule.",
                    "TP",
                    "#177E89",
                    "Open",
                    new RelayCommand(ShowTeacherProgram),
                    "Schedule",
                    imagePath: "/Assets/teacher/teachers-program.png")
            });
        }

        /// <summary>
        /// Creates a new AddStudentViewModel on every call and skips the input data check. No
        /// selection flag matches this instance, so no sidebar entry lights up while it is shown.
        /// </summary>
        [RelayCommand]
        private void ShowAddStudent()
        {
            ExpandSidebarForNavigation();
            CollapseSidebarGroups();
            CurrentView = new AddStudentViewModel();
        }

        /// <summary>
        /// Does nothing for admins. Other users raise PremiumAccountRequested for the window to
        /// handle.
        /// </summary>
        [RelayCommand]
        private void ShowPremiumAccount()
        {
            if (LoginSecurityService.IsCurrentUserAdmin)
            {
                return;
            }

            RequestPremiumAccount();
        }

        private void RequestPremiumAccount()
        {
            PremiumAccountRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Called after a premium page has already become CurrentView. Does nothing for premium
        /// users and admins. For a free user it raises the premium request, re-reads the account
        /// status, and navigates back through returnHome only if the account is still free. Event
        /// handlers run synchronously, so if a handler completes activation before returning, the
        /// user stays on the page.
        /// </summary>
        private void ShowPremiumPopupForFreeFeatureAndReturnHome(Action returnHome)
        {
            if (!IsFreeAccount)
            {
                return;
            }

            RequestPremiumAccount();
            RefreshAccountStatus();

            if (IsFreeAccount)
            {
                returnHome();
            }
        }

        /// <summary>
        /// Several Show methods fall back here when their page is hidden, which sends admins to
        /// user management without the input data check. Other users must pass the check, and the
        /// dashboard is refreshed before it is shown.
        /// </summary>
        [RelayCommand]
        private void ShowDashboard()
        {
            ExpandSidebarForNavigation();
            CollapseSidebarGroups();
            if (LoginSecurityService.IsCurrentUserAdmin)
            {
                _ = _userManagementVM.RefreshOnlineUserAccountsAsync(showErrors: false);
                CurrentView = _userManagementVM;
                return;
            }

            if (!EnsureInputDataCompleted())
            {
                return;
            }

            _dashboardVM.Refresh();
            CurrentView = _dashboardVM;
        }

        /// <summary>
        /// Opens the input data popup instead of changing CurrentView, so the current page stays
        /// underneath. Admins have no input data and are routed to ShowDashboard.
        /// RestoreClassSetupIfCleared runs before the popup opens.
        /// </summary>
        [RelayCommand]
        private void ShowProfile()
        {
            if (!IsInputDataVisible)
            {
                ShowDashboard();
                return;
            }

            ExpandSidebarForNavigation();
            CollapseSidebarGroups();
            _profileVM.RestoreClassSetupIfCleared();
            IsInputDataPopupOpen = true;
        }

        /// <summary>
        /// Refuses to close while required data is missing. In that case EnsureInputDataCompleted
        /// keeps the popup open and may show the warning.
        /// </summary>
        [RelayCommand]
        private void CloseInputDataPopup()
        {
            if (!EnsureInputDataCompleted())
            {
                return;
            }

            IsInputDataPopupOpen = false;
        }

        /// <summary>
        /// async void because it handles an event. An incomplete save reopens the popup and clears
        /// the prompt flag so this save always shows the warning. A complete save closes the popup.
        /// On the first complete save of the session it also shows the helper popup and menu hint,
        /// bumps InputDataMenuOpenRequest, and hides the hint after six seconds.
        /// </summary>
        private async void OnInputDataSaved(object? sender, EventArgs e)
        {
            if (!IsInputDataVisible)
            {
                return;
            }

            if (!_profileVM.IsInputDataComplete)
            {
                IsInputDataPopupOpen = true;
                _hasShownIncompleteInputDataPrompt = false;
                EnsureInputDataCompleted();
                return;
            }

            IsInputDataPopupOpen = false;

            if (!_hasShownInputDataHelperPopup)
            {
                IsInputDataMenuHintVisible = true;
                IsInputDataHelperPopupOpen = true;
                _hasShownInputDataHelperPopup = true;
                _shouldPromptTipAfterInputDataConfirmation = true;
                InputDataMenuOpenRequest++;
                // The hint is hidden after 6000 ms even if the user has already closed the helper
                // popup. The helper popup itself stays open until CloseInputDataHelperPopup runs.
                await Task.Delay(6000);
                IsInputDataMenuHintVisible = false;
            }
        }

        /// <summary>
        /// The condition is captured before the flags are cleared. The event fires only when the
        /// popup was open and the first-save tip was pending. A second call, or a close when the
        /// popup never opened, raises nothing.
        /// </summary>
        [RelayCommand]
        private void CloseInputDataHelperPopup()
        {
            var shouldPromptTipAfterConfirmation = IsInputDataHelperPopupOpen && _shouldPromptTipAfterInputDataConfirmation;
            IsInputDataHelperPopupOpen = false;
            _shouldPromptTipAfterInputDataConfirmation = false;

            if (shouldPromptTipAfterConfirmation)
            {
                InputDataSavedConfirmationClosed?.Invoke(this, EventArgs.Empty);
            }
        }

        private void OnPremiumFeatureRequested(object? sender, EventArgs e)
        {
            RequestPremiumAccount();
        }

        /// <summary>
        /// Opens the class ranking page on the advisory MainViewModel. Adviser pages check input
        /// data first, then adviser visibility. When the hub is hidden they fall back to the
        /// profile popup, because the adviser choice is made there.
        /// </summary>
        [RelayCommand]
        private void ShowStudents()
        {
            if (!EnsureInputDataCompleted())
            {
                return;
            }

            if (!IsAdvisersHubVisible)
            {
                ShowProfile();
                return;
            }

            ExpandSidebarForNavigation();
            OpenAdvisersHubOnly();
            // The opening loading indicator starts only on the first visit. That same value is
            // passed to the queued refresh so that refresh also completes the indicator. Later
            // visits queue a refresh without touching it.
            var shouldCompleteOpeningLoading = !hasShownClassRankingOpeningLoading;
            if (shouldCompleteOpeningLoading)
            {
                hasShownClassRankingOpeningLoading = true;
                _mainVM.BeginClassRankingOpeningLoading();
            }
            // CurrentView is switched before the refresh runs, so the page appears first and its
            // data syncs later at background dispatcher priority.
            CurrentView = _mainVM;
            QueueClassRankingRefresh(shouldCompleteOpeningLoading);
        }

        /// <summary>
        /// The card premium badges are recomputed before the hub is shown, so they match the
        /// current account state.
        /// </summary>
        [RelayCommand]
        private void ShowAdvisersHub()
        {
            if (!EnsureInputDataCompleted())
            {
                return;
            }

            if (!IsAdvisersHubVisible)
            {
                ShowProfile();
                return;
            }

            ExpandSidebarForNavigation();
            CollapseSidebarGroups();
            _advisersHubVM.RefreshCards();
            CurrentView = _advisersHubVM;
        }

        /// <summary>
        /// Opens the official list page. Its queued refresh re-syncs the advisory class setup from
        /// the profile on the dispatcher.
        /// </summary>
        [RelayCommand]
        private void ShowClassAdvisory()
        {
            if (!EnsureInputDataCompleted())
            {
                return;
            }

            if (!IsAdvisersHubVisible)
            {
                ShowProfile();
                return;
            }

            ExpandSidebarForNavigation();
            OpenAdvisersHubOnly();
            CurrentView = _classAdvisoryVM;
            QueueClassAdvisoryRefresh();
        }

        /// <summary>
        /// Refreshes the class identity display synchronously, then shows the page and queues its
        /// own refresh. For a free account the premium prompt runs last. The queued refresh still
        /// runs later on the dispatcher even if the user has been sent back to the hub.
        /// </summary>
        [RelayCommand]
        private void ShowClassProfile()
        {
            if (!EnsureInputDataCompleted())
            {
                return;
            }

            if (!IsAdvisersHubVisible)
            {
                ShowProfile();
                return;
            }

            ExpandSidebarForNavigation();
            OpenAdvisersHubOnly();
            _mainVM.RefreshClassIdentityDisplay();
            CurrentView = _classProfileVM;
            QueueClassProfileRefresh();
            ShowPremiumPopupForFreeFeatureAndReturnHome(ShowAdvisersHub);
        }

        [RelayCommand]
        private void ShowClassOfficers()
        {
            if (!EnsureInputDataCompleted())
            {
                return;
            }

            if (!IsAdvisersHubVisible)
            {
                ShowProfile();
                return;
            }

            ExpandSidebarForNavigation();
            OpenAdvisersHubOnly();
            CurrentView = _classOfficersVM;
            QueueClassOfficersRefresh();
            // Premium page pattern: set the page, queue its refresh, then let
            // ShowPremiumPopupForFreeFeatureAndReturnHome decide whether a free user stays on it.
            ShowPremiumPopupForFreeFeatureAndReturnHome(ShowAdvisersHub);
        }

        [RelayCommand]
        private void ShowAdvisoryMobileAccounts()
        {
            if (!EnsureInputDataCompleted())
            {
                return;
            }

            if (!IsAdvisersHubVisible)
            {
                ShowProfile();
                return;
            }

            ExpandSidebarForNavigation();
            OpenAdvisersHubOnly();
            CurrentView = _advisoryMobileAccountsVM;
            QueueAdvisoryMobileAccountsRefresh();
            // For a free account that stays free, the user is sent back to the adviser hub, and
            // the accounts refresh already queued still runs.
            ShowPremiumPopupForFreeFeatureAndReturnHome(ShowAdvisersHub);
        }

        [RelayCommand]
        private void ShowSubjectTeacherRecordLink()
        {
            if (!EnsureInputDataCompleted())
            {
                return;
            }

            if (!IsAdvisersHubVisible)
            {
                ShowProfile();
                return;
            }

            ExpandSidebarForNavigation();
            OpenAdvisersHubOnly();
            CurrentView = _subjectTeacherRecordLinkVM;
            QueueSubjectTeacherRecordLinkRefresh();
            // This page is gated by the same premium check as the hub card, and a free user who
            // does not upgrade returns to the adviser hub.
            ShowPremiumPopupForFreeFeatureAndReturnHome(ShowAdvisersHub);
        }

        /// <summary>
        /// Teacher pages fall back to ShowDashboard, not the profile popup, when the portal is
        /// hidden. Before showing, the class record instance takes the profile's education system
        /// as its quarter count option and re-syncs its setup. Advisory roster names are then
        /// copied into matching class record tabs.
        /// </summary>
        [RelayCommand]
        private void ShowStudentEntry()
        {
            if (!EnsureInputDataCompleted())
            {
                return;
            }

            if (!IsTeacherPortalVisible)
            {
                ShowDashboard();
                return;
            }

            ExpandSidebarForNavigation();
            OpenTeacherPortalOnly();
            // This pair of lines, repeated on the teacher pages, makes sure the class record's
            // quarter layout matches the profile before any page reads it.
            _classRecordVM.SelectedQuarterCountOption = _profileVM.SelectedEducationSystem;
            _classRecordVM.SyncClassRecordSetupFromProfile();
            _studentEntryVM.SyncAdvisoryRosterIntoMatchingClassRecordTabs();
            CurrentView = _studentEntryVM;
        }

        /// <summary>
        /// Re-syncs the class record setup and recomputes the card badges before showing the
        /// portal, so a card opened next starts from current data.
        /// </summary>
        [RelayCommand]
        private void ShowTeacherPortal()
        {
            if (!EnsureInputDataCompleted())
            {
                return;
            }

            if (!IsTeacherPortalVisible)
            {
                ShowDashboard();
                return;
            }

            ExpandSidebarForNavigation();
            CollapseSidebarGroups();
            _classRecordVM.SelectedQuarterCountOption = _profileVM.SelectedEducationSystem;
            _classRecordVM.SyncClassRecordSetupFromProfile();
            _teacherPortalVM.RefreshCards();
            CurrentView = _teacherPortalVM;
        }

        /// <summary>
        /// Unlike most pages it does not expand the sidebar first, and it collapses the sidebar
        /// after the readiness checks pass. If CanOpenClassRecord fails, the current view stays as
        /// it was, but the setup sync has already run.
        /// </summary>
        [RelayCommand]
        private void ShowClassRecord()
        {
            if (!EnsureInputDataCompleted())
            {
                return;
            }

            if (!IsTeacherPortalVisible)
            {
                ShowDashboard();
                return;
            }

            OpenTeacherPortalOnly();
            _classRecordVM.SelectedQuarterCountOption = _profileVM.SelectedEducationSystem;
            _classRecordVM.SyncClassRecordSetupFromProfile();
            if (!CanOpenClassRecord())
            {
                return;
            }
            // The loading indicator starts only on the first open that passes the readiness
            // checks.
            if (!hasShownClassRecordOpeningLoading)
            {
                hasShownClassRecordOpeningLoading = true;
                _classRecordVM.BeginClassRecordOpeningLoading();
            }
            CurrentView = _classRecordVM;
            IsSidebarCollapsed = true;
        }

        /// <summary>
        /// The queued refresh sets the advisory instance's quarter count from the profile before it
        /// reloads the individual record.
        /// </summary>
        [RelayCommand]
        private void ShowIndividualRecord()
        {
            if (!EnsureInputDataCompleted())
            {
                return;
            }

            if (!IsAdvisersHubVisible)
            {
                ShowProfile();
                return;
            }

            ExpandSidebarForNavigation();
            OpenAdvisersHubOnly();
            CurrentView = _individualRecordVM;
            QueueIndividualRecordRefresh();
            ShowPremiumPopupForFreeFeatureAndReturnHome(ShowAdvisersHub);
        }

        /// <summary>
        /// Free users see the page without the class record readiness checks and then get the
        /// premium prompt. Premium users must pass CanOpenClassRecord before the page is refreshed
        /// and shown.
        /// </summary>
        [RelayCommand]
        private void ShowItemAnalysis()
        {
            if (!EnsureInputDataCompleted())
            {
                return;
            }

            if (!IsTeacherPortalVisible)
            {
                ShowDashboard();
                return;
            }

            ExpandSidebarForNavigation();
            OpenTeacherPortalOnly();

            _classRecordVM.SelectedQuarterCountOption = _profileVM.SelectedEducationSystem;
            _classRecordVM.SyncClassRecordSetupFromProfile();

            // Free path: the page is refreshed and shown so the prompt appears over it, with
            // ShowTeacherPortal as the return target.
            if (!IsItemAnalysisVisible)
            {
                _itemAnalysisVM.Refresh();
                CurrentView = _itemAnalysisVM;
                ShowPremiumPopupForFreeFeatureAndReturnHome(ShowTeacherPortal);
                return;
            }

            if (!CanOpenClassRecord())
            {
                return;
            }

            _itemAnalysisVM.Refresh();
            CurrentView = _itemAnalysisVM;
        }

        /// <summary>
        /// Same structure as ShowItemAnalysis, applied to the Phil-IRI page and its own visibility
        /// flag.
        /// </summary>
        [RelayCommand]
        private void ShowPhilIri()
        {
            if (!EnsureInputDataCompleted())
            {
                return;
            }

            if (!IsTeacherPortalVisible)
            {
                ShowDashboard();
                return;
            }

            ExpandSidebarForNavigation();
            OpenTeacherPortalOnly();

            _classRecordVM.SelectedQuarterCountOption = _profileVM.SelectedEducationSystem;
            _classRecordVM.SyncClassRecordSetupFromProfile();

            if (!IsPhilIriVisible)
            {
                _philIriVM.Refresh();
                CurrentView = _philIriVM;
                ShowPremiumPopupForFreeFeatureAndReturnHome(ShowTeacherPortal);
                return;
            }

            if (!CanOpenClassRecord())
            {
                return;
            }

            _philIriVM.Refresh();
            CurrentView = _philIriVM;
        }
        /// <summary>
        /// Runs two checks in order: configured class entries first, then at least one student
        /// name. Each failure shows its own information box and returns false, and the caller then
        /// leaves CurrentView unchanged.
        /// </summary>
        private bool CanOpenClassRecord()
        {
            if (!_classRecordVM.HasConfiguredClassRecordEntries)
            {
                AppMessageBox.Show(
                    "Please add a class in Input Data, then upload names in Student Entry before opening Class Record.",
                    "Class Record Not Ready",
                    MessageBoxImage.Information);
                return false;
            }

            if (!_classRecordVM.HasAnyClassRecordStudentNames)
            {
                AppMessageBox.Show(
                    "Please upload names first in Student Entry before opening Class Record.",
                    "Upload Names First",
                    MessageBoxImage.Information);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Opens the teacher program page without a class record sync. Its export reads the profile
        /// through BuildTeacherProgramWordExportContext.
        /// </summary>
        [RelayCommand]
        private void ShowTeacherProgram()
        {
            if (!EnsureInputDataCompleted())
            {
                return;
            }

            if (!IsTeacherPortalVisible)
            {
                ShowDashboard();
                return;
            }

            ExpandSidebarForNavigation();
            OpenTeacherPortalOnly();
            CurrentView = _teacherProgramVM;
        }

        /// <summary>
        /// The host is set to the teacher portal before the view switches. OnCurrentViewChanged
        /// resets the host only for other pages, so the setting survives. The queued refresh then
        /// selects the teacher's class instead of the advisory class.
        /// </summary>
        [RelayCommand]
        private void ShowTeacherClassAttendance()
        {
            if (!EnsureInputDataCompleted())
            {
                return;
            }

            if (!IsTeacherPortalVisible)
            {
                ShowDashboard();
                return;
            }

            ExpandSidebarForNavigation();
            OpenTeacherPortalOnly();
            SetClassAttendanceNavigationHost(openedFromTeacherPortal: true);
            CurrentView = _classAttendanceVM;
            IsSidebarCollapsed = true;
            QueueClassAttendanceRefresh(openedFromTeacherPortal: true);
            ShowPremiumPopupForFreeFeatureAndReturnHome(ShowTeacherPortal);
        }

        /// <summary>
        /// Free users see the page and then get the prompt. Premium users need at least one class
        /// option. With none, a warning box appears and the view stays where it was.
        /// </summary>
        [RelayCommand]
        private void ShowTaskTracker()
        {
            if (!EnsureInputDataCompleted())
            {
                return;
            }

            if (!IsTeacherPortalVisible)
            {
                ShowDashboard();
                return;
            }

            ExpandSidebarForNavigation();
            OpenTeacherPortalOnly();
            _classRecordVM.SelectedQuarterCountOption = _profileVM.SelectedEducationSystem;
            _classRecordVM.SyncClassRecordSetupFromProfile();

            if (!IsPremiumAccount)
            {
                CurrentView = _taskTrackerVM;
                ShowPremiumPopupForFreeFeatureAndReturnHome(ShowTeacherPortal);
                return;
            }

            if (_taskTrackerVM.GetClassOptions().Count == 0)
            {
                AppMessageBox.Show(
                    "Please upload or add student names first, then open Task Tracker again.",
                    "No Students Found",
                    MessageBoxImage.Warning);
                return;
            }

            CurrentView = _taskTrackerVM;
            IsSidebarCollapsed = true;
        }

        /// <summary>
        /// Async command: the page is shown first and the referral credits are awaited afterwards,
        /// so the view appears before the network call finishes. Admins go to ShowDashboard, which
        /// sends them to user management.
        /// </summary>
        [RelayCommand]
        private async Task ShowTools()
        {
            if (!EnsureInputDataCompleted())
            {
                return;
            }

            if (LoginSecurityService.IsCurrentUserAdmin)
            {
                ShowDashboard();
                return;
            }

            ExpandSidebarForNavigation();
            CollapseSidebarGroups();
            CurrentView = _toolsVM;
            await _toolsVM.RefreshReferralCreditsAsync();
        }

        /// <summary>
        /// Visible only to free accounts. Premium users and admins are sent to ShowDashboard.
        /// </summary>
        [RelayCommand]
        private async Task ShowReferralSystem()
        {
            if (!EnsureInputDataCompleted())
            {
                return;
            }

            if (!IsReferralSystemVisible)
            {
                ShowDashboard();
                return;
            }

            ExpandSidebarForNavigation();
            CollapseSidebarGroups();
            CurrentView = _referralSystemVM;
            await _referralSystemVM.RefreshReferralCreditsAsync();
        }

        /// <summary>
        /// Configuration status is refreshed synchronously before the page is shown, and reseller
        /// data asynchronously after it.
        /// </summary>
        [RelayCommand]
        private async Task ShowReseller()
        {
            if (!EnsureInputDataCompleted())
            {
                return;
            }

            if (!IsResellerVisible)
            {
                ShowDashboard();
                return;
            }

            ExpandSidebarForNavigation();
            CollapseSidebarGroups();
            _resellerVM.RefreshConfigurationStatus();
            CurrentView = _resellerVM;
            await _resellerVM.RefreshResellerAsync();
        }

        /// <summary>
        /// Raises SendSupportRequested for the window and leaves CurrentView unchanged.
        /// </summary>
        [RelayCommand]
        private void ShowSendSupport()
        {
            if (!EnsureInputDataCompleted())
            {
                return;
            }

            if (!IsSendSupportVisible)
            {
                ShowDashboard();
                return;
            }

            ExpandSidebarForNavigation();
            CollapseSidebarGroups();
            SendSupportRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Hidden for admins, who are routed to ShowDashboard. The help page reaches this method
        /// through the callback passed in the constructor.
        /// </summary>
        [RelayCommand]
        private void ShowContact()
        {
            if (!EnsureInputDataCompleted())
            {
                return;
            }

            if (!IsContactVisible)
            {
                ShowDashboard();
                return;
            }

            ExpandSidebarForNavigation();
            CollapseSidebarGroups();
            CurrentView = _contactVM;
        }

        /// <summary>
        /// About and help skip the input data check, so they stay reachable while the popup demands
        /// completion.
        /// </summary>
        [RelayCommand]
        private void ShowAbout()
        {
            ExpandSidebarForNavigation();
            CollapseSidebarGroups();
            CurrentView = _aboutVM;
        }

        [RelayCommand]
        private void ShowHelp()
        {
            ExpandSidebarForNavigation();
            CollapseSidebarGroups();
            CurrentView = _helpVM;
        }

        /// <summary>
        /// The checklist page has no queued refresh and no premium gate, only the input data and
        /// adviser checks.
        /// </summary>
        [RelayCommand]
        private void ShowChecklist()
        {
            if (!EnsureInputDataCompleted())
            {
                return;
            }

            if (!IsAdvisersHubVisible)
            {
                ShowProfile();
                return;
            }

            ExpandSidebarForNavigation();
            OpenAdvisersHubOnly();
            CurrentView = _checklistVM;
        }

        /// <summary>
        /// The books, HRPTA and cleaners pages are refreshed synchronously before they are shown,
        /// rather than queued.
        /// </summary>
        [RelayCommand]
        private void ShowBooksIssuedReturned()
        {
            if (!EnsureInputDataCompleted())
            {
                return;
            }

            if (!IsAdvisersHubVisible)
            {
                ShowProfile();
                return;
            }

            ExpandSidebarForNavigation();
            OpenAdvisersHubOnly();
            _booksIssuedReturnedVM.Refresh();
            CurrentView = _booksIssuedReturnedVM;
        }

        [RelayCommand]
        private void ShowHrptaMeeting()
        {
            if (!EnsureInputDataCompleted())
            {
                return;
            }

            if (!IsAdvisersHubVisible)
            {
                ShowProfile();
                return;
            }

            ExpandSidebarForNavigation();
            OpenAdvisersHubOnly();
            _hrptaMeetingVM.Refresh();
            CurrentView = _hrptaMeetingVM;
        }

        [RelayCommand]
        private void ShowDailyCleaners()
        {
            if (!EnsureInputDataCompleted())
            {
                return;
            }

            if (!IsAdvisersHubVisible)
            {
                ShowProfile();
                return;
            }

            ExpandSidebarForNavigation();
            OpenAdvisersHubOnly();
            _dailyCleanersVM.Refresh();
            CurrentView = _dailyCleanersVM;
        }

        /// <summary>
        /// Adviser-side entry to the shared attendance page. It sets the host to the adviser side
        /// and collapses the sidebar. The queued refresh switches the page to the advisory class.
        /// </summary>
        [RelayCommand]
        private void ShowClassAttendance()
        {
            if (!EnsureInputDataCompleted())
            {
                return;
            }

            if (!IsAdvisersHubVisible)
            {
                ShowProfile();
                return;
            }

            ExpandSidebarForNavigation();
            OpenAdvisersHubOnly();
            SetClassAttendanceNavigationHost(openedFromTeacherPortal: false);
            CurrentView = _classAttendanceVM;
            IsSidebarCollapsed = true;
            QueueClassAttendanceRefresh(openedFromTeacherPortal: false);
            ShowPremiumPopupForFreeFeatureAndReturnHome(ShowAdvisersHub);
        }

        /// <summary>
        /// Back target for the attendance page, chosen by the host recorded when the page was
        /// opened.
        /// </summary>
        [RelayCommand]
        private void ShowClassAttendanceHome()
        {
            if (isClassAttendanceOpenedFromTeacherPortal)
            {
                ShowTeacherPortal();
                return;
            }

            ShowAdvisersHub();
        }

        /// <summary>
        /// The class program page is shown as is. Its export reads the profile through
        /// BuildClassProgramWordExportContext.
        /// </summary>
        [RelayCommand]
        private void ShowClassProgram()
        {
            if (!EnsureInputDataCompleted())
            {
                return;
            }

            if (!IsAdvisersHubVisible)
            {
                ShowProfile();
                return;
            }

            ExpandSidebarForNavigation();
            OpenAdvisersHubOnly();
            CurrentView = _classProgramVM;
        }

        /// <summary>
        /// Events need complete input data but have no role check. The dashboard also navigates
        /// here through the ShowEvents callback.
        /// </summary>
        [RelayCommand]
        private void ShowEvents()
        {
            if (!EnsureInputDataCompleted())
            {
                return;
            }

            ExpandSidebarForNavigation();
            CollapseSidebarGroups();
            CurrentView = _eventsVM;
        }

        [RelayCommand]
        private void ShowTagging()
        {
            if (!EnsureInputDataCompleted())
            {
                return;
            }

            if (!IsAdvisersHubVisible)
            {
                ShowProfile();
                return;
            }

            ExpandSidebarForNavigation();
            OpenAdvisersHubOnly();
            CurrentView = _taggingVM;
        }

        /// <summary>
        /// The premium prompt runs only when the print hub is hidden, which means a free account
        /// without the referral unlock. A free user with that unlock stays on the page.
        /// </summary>
        [RelayCommand]
        private void ShowPrintHub()
        {
            if (!EnsureInputDataCompleted())
            {
                return;
            }

            if (!IsAdvisersHubVisible)
            {
                ShowProfile();
                return;
            }

            ExpandSidebarForNavigation();
            OpenAdvisersHubOnly();
            CurrentView = _printHubVM;
            if (!IsPrintHubVisible)
            {
                ShowPremiumPopupForFreeFeatureAndReturnHome(ShowAdvisersHub);
            }
        }

        /// <summary>
        /// The designer is refreshed synchronously before display, then the same premium decision
        /// applies as on the other gated adviser pages.
        /// </summary>
        [RelayCommand]
        private void ShowReportCardDesigner()
        {
            if (!EnsureInputDataCompleted())
            {
                return;
            }

            if (!IsAdvisersHubVisible)
            {
                ShowProfile();
                return;
            }

            ExpandSidebarForNavigation();
            OpenAdvisersHubOnly();
            _reportCardDesignerVM.Refresh();
            CurrentView = _reportCardDesignerVM;
            ShowPremiumPopupForFreeFeatureAndReturnHome(ShowAdvisersHub);
        }

        [RelayCommand]
        private void ShowBehavioralTrackingSheet()
        {
            if (!EnsureInputDataCompleted())
            {
                return;
            }

            if (!IsAdvisersHubVisible)
            {
                ShowProfile();
                return;
            }

            ExpandSidebarForNavigation();
            OpenAdvisersHubOnly();
            _behavioralTrackingSheetVM.Refresh();
            CurrentView = _behavioralTrackingSheetVM;
            ShowPremiumPopupForFreeFeatureAndReturnHome(ShowAdvisersHub);
        }

        /// <summary>
        /// Settings needs complete input data but has no role check, so admins can open it too.
        /// </summary>
        [RelayCommand]
        private void ShowSettings()
        {
            if (!EnsureInputDataCompleted())
            {
                return;
            }

            ExpandSidebarForNavigation();
            CollapseSidebarGroups();
            CurrentView = _settingsVM;
        }
        /// <summary>
        /// Refreshes from the server before toggling, so the flyout opens with current data.
        /// Opening marks messages as seen, closing does not. Admins have no user inbox and the
        /// command does nothing for them.
        /// </summary>
        [RelayCommand]
        private async Task ToggleUserMessages()
        {
            if (LoginSecurityService.IsCurrentUserAdmin)
            {
                return;
            }

            await RefreshUserMessages();
            IsUserNotificationsFlyoutOpen = false;
            IsUserMessagesFlyoutOpen = !IsUserMessagesFlyoutOpen;
            if (IsUserMessagesFlyoutOpen)
            {
                MarkUserMessagesAsSeen();
            }
        }

        /// <summary>
        /// Same flow as the messages toggle, applied to notifications, and it closes the messages
        /// flyout first.
        /// </summary>
        [RelayCommand]
        private async Task ToggleUserNotifications()
        {
            if (LoginSecurityService.IsCurrentUserAdmin)
            {
                return;
            }

            await RefreshUserNotifications();
            IsUserMessagesFlyoutOpen = false;
            IsUserNotificationsFlyoutOpen = !IsUserNotificationsFlyoutOpen;
            if (IsUserNotificationsFlyoutOpen)
            {
                MarkUserNotificationsAsSeen();
            }
        }

        [RelayCommand]
        private void CloseUserFlyouts()
        {
            IsUserMessagesFlyoutOpen = false;
            IsUserNotificationsFlyoutOpen = false;
        }

        /// <summary>
        /// Admin pages check the role themselves and show a warning box instead of redirecting. The
        /// online account refresh is started without awaiting, so the page appears immediately.
        /// </summary>
        [RelayCommand]
        private void ShowUserManagement()
        {
            if (!LoginSecurityService.IsCurrentUserAdmin)
            {
                AppMessageBox.Show(
                    "Only an admin account can open User Management.",
                    "Admin Access Required",
                    MessageBoxImage.Warning);
                return;
            }

            ExpandSidebarForNavigation();
            CollapseSidebarGroups();
            _ = _userManagementVM.RefreshOnlineUserAccountsAsync(showErrors: false);
            CurrentView = _userManagementVM;
        }

        /// <summary>
        /// Admin messages are marked as seen only after the contact refresh finishes, using the
        /// current local time.
        /// </summary>
        [RelayCommand]
        private async Task ShowMessages()
        {
            if (!LoginSecurityService.IsCurrentUserAdmin)
            {
                AppMessageBox.Show(
                    "Only an admin account can open Messages.",
                    "Admin Access Required",
                    MessageBoxImage.Warning);
                return;
            }

            ExpandSidebarForNavigation();
            CollapseSidebarGroups();
            CurrentView = _messagesVM;
            await _messagesVM.RefreshContactsCommand.ExecuteAsync(null);
            MarkAdminMessagesAsSeen();
        }

        /// <summary>
        /// Admin-only page. Its configuration status is refreshed before display, like the premium
        /// users, referral credits and reseller accounts pages below.
        /// </summary>
        [RelayCommand]
        private void ShowLicenseDashboard()
        {
            if (!LoginSecurityService.IsCurrentUserAdmin)
            {
                AppMessageBox.Show(
                    "Only an admin account can open Support Dashboard.",
                    "Admin Access Required",
                    MessageBoxImage.Warning);
                return;
            }

            ExpandSidebarForNavigation();
            CollapseSidebarGroups();
            _licenseDashboardVM.RefreshConfigurationStatus();
            CurrentView = _licenseDashboardVM;
        }

        [RelayCommand]
        private void ShowReferralCredits()
        {
            if (!LoginSecurityService.IsCurrentUserAdmin)
            {
                AppMessageBox.Show(
                    "Only an admin account can open Referral Credits.",
                    "Admin Access Required",
                    MessageBoxImage.Warning);
                return;
            }

            ExpandSidebarForNavigation();
            CollapseSidebarGroups();
            _referralCreditsVM.RefreshConfigurationStatus();
            CurrentView = _referralCreditsVM;
        }

        [RelayCommand]
        private void ShowPremiumUsers()
        {
            if (!LoginSecurityService.IsCurrentUserAdmin)
            {
                AppMessageBox.Show(
                    "Only an admin account can open Premium Accounts.",
                    "Admin Access Required",
                    MessageBoxImage.Warning);
                return;
            }

            ExpandSidebarForNavigation();
            CollapseSidebarGroups();
            _premiumUsersVM.RefreshConfigurationStatus();
            CurrentView = _premiumUsersVM;
        }

        [RelayCommand]
        private void ShowResellerAccounts()
        {
            if (!LoginSecurityService.IsCurrentUserAdmin)
            {
                AppMessageBox.Show(
                    "Only an admin account can open Reseller Accounts.",
                    "Admin Access Required",
                    MessageBoxImage.Warning);
                return;
            }

            ExpandSidebarForNavigation();
            CollapseSidebarGroups();
            _resellerAccountsVM.RefreshConfigurationStatus();
            CurrentView = _resellerAccountsVM;
        }

        /// <summary>
        /// Navigates to the hub page. ShowAdvisersHub collapses both groups, so the expansion flag
        /// ends up false.
        /// </summary>
        [RelayCommand]
        private void ToggleAdvisersHub()
        {
            ShowAdvisersHub();
        }

        [RelayCommand]
        private void ToggleTeacherPortal()
        {
            ShowTeacherPortal();
        }

        [RelayCommand]
        private void ToggleSidebar()
        {
            IsSidebarCollapsed = !IsSidebarCollapsed;
        }

        /// <summary>
        /// Returns early when the value is unchanged, to avoid redundant notifications. The five
        /// raised names are the flags that read the host field.
        /// </summary>
        private void SetClassAttendanceNavigationHost(bool openedFromTeacherPortal)
        {
            if (isClassAttendanceOpenedFromTeacherPortal == openedFromTeacherPortal)
            {
                return;
            }

            isClassAttendanceOpenedFromTeacherPortal = openedFromTeacherPortal;
            OnPropertyChanged(nameof(IsAdviserClassAttendanceSelected));
            OnPropertyChanged(nameof(IsTeacherClassAttendanceSelected));
            OnPropertyChanged(nameof(IsAdvisersHubSelected));
            OnPropertyChanged(nameof(IsAdvisersHubBackButtonVisible));
            OnPropertyChanged(nameof(IsTeacherPortalSelected));
        }

        /// <summary>
        /// Takes the first non-space character of each trimmed name, with F and L for blanks, and
        /// upper-cases the pair. Example: " sam " and "" give "SL".
        /// </summary>
        private static string GetInitials(string firstName, string lastName)
        {
            var first = string.IsNullOrWhiteSpace(firstName) ? "F" : firstName.Trim()[0].ToString();
            var last = string.IsNullOrWhiteSpace(lastName) ? "L" : lastName.Trim()[0].ToString();
            return (first + last).ToUpperInvariant();
        }

        /// <summary>
        /// Joins the non-blank trimmed parts with one space. If both parts are blank, the result is
        /// "Teacher".
        /// </summary>
        private static string BuildDisplayName(string firstName, string lastName)
        {
            var parts = new[] { firstName, lastName }
                .Where(part => !string.IsNullOrWhiteSpace(part))
                .Select(part => part.Trim());
            var fullName = string.Join(" ", parts);
            return string.IsNullOrWhiteSpace(fullName) ? "Teacher" : fullName;
        }

        /// <summary>
        /// The advisory MainViewModel calls this through the provider set in the constructor.
        /// Subjects without a teacher name use the profile teacher's full name. Descriptor rules
        /// that fail to parse are dropped and the rest are sorted by minimum grade. The remark rule
        /// list is passed empty.
        /// </summary>
        private GradesheetTemplateContext BuildGradesheetTemplateContext(QuarterViewModel quarterView)
        {
            var fallbackTeacherName = BuildTeacherName(_profileVM.FirstName, _profileVM.MiddleInitial, _profileVM.LastName);
            var templateSubjects = _mainVM.GetGradesheetTemplateSubjects()
                .Select(subject => new GradesheetTemplateSubject(
                    subject.SubjectName,
                    string.IsNullOrWhiteSpace(subject.SubjectTeacherName)
                        ? fallbackTeacherName
                        : subject.SubjectTeacherName.Trim()))
                .ToList();
            // Example: source rules "90"–"100" and "75"–"89" become two rules with 75 first. A
            // rule with min "95" and max "90" is dropped.
            var descriptorRules = _mainVM.ClassRecordDescriptorRules
                .Select(rule => TryCreateGradesheetDescriptorRule(rule, out var descriptorRule) ? descriptorRule : null)
                .Where(rule => rule != null)
                .Cast<GradesheetDescriptorRule>()
                .OrderBy(rule => rule.MinGrade)
                .ToList();

            return new GradesheetTemplateContext(
                _profileVM.Region?.Trim() ?? string.Empty,
                _profileVM.Division?.Trim() ?? string.Empty,
                _profileVM.SchoolName?.Trim() ?? string.Empty,
                _profileVM.SchoolId?.Trim() ?? string.Empty,
                BuildGradeAndSectionText(_mainVM.GradeLevel, _mainVM.SectionName),
                _profileVM.SchoolYear?.Trim() ?? string.Empty,
                _profileVM.SchoolLogoPath?.Trim() ?? string.Empty,
                descriptorRules,
                Array.Empty<GradesheetRemarkRule>(),
                templateSubjects)
            {
                DivisionLogoPath = _profileVM.DivisionLogoPath?.Trim() ?? string.Empty
            };
        }

        /// <summary>
        /// Profile fields are trimmed and null becomes empty. The title string is the only
        /// difference from the teacher program context below.
        /// </summary>
        private ProgramWordExportContext BuildClassProgramWordExportContext()
        {
            return new ProgramWordExportContext(
                "CLASS PROGRAM",
                BuildGradeAndSectionText(_mainVM.GradeLevel, _mainVM.SectionName),
                _profileVM.SchoolYear?.Trim() ?? string.Empty,
                BuildTeacherName(_profileVM.FirstName, _profileVM.MiddleInitial, _profileVM.LastName),
                _profileVM.DepartmentHeadName?.Trim() ?? string.Empty,
                _profileVM.SchoolPrincipalName?.Trim() ?? string.Empty,
                _profileVM.Division?.Trim() ?? string.Empty,
                _profileVM.SchoolName?.Trim() ?? string.Empty,
                _profileVM.City?.Trim() ?? string.Empty,
                _profileVM.DivisionLogoPath?.Trim() ?? string.Empty,
                _profileVM.SchoolLogoPath?.Trim() ?? string.Empty);
        }

        private ProgramWordExportContext BuildTeacherProgramWordExportContext()
        {
            return new ProgramWordExportContext(
                "TEACHER'S PROGRAM",
                BuildGradeAndSectionText(_mainVM.GradeLevel, _mainVM.SectionName),
                _profileVM.SchoolYear?.Trim() ?? string.Empty,
                BuildTeacherName(_profileVM.FirstName, _profileVM.MiddleInitial, _profileVM.LastName),
                _profileVM.DepartmentHeadName?.Trim() ?? string.Empty,
                _profileVM.SchoolPrincipalName?.Trim() ?? string.Empty,
                _profileVM.Division?.Trim() ?? string.Empty,
                _profileVM.SchoolName?.Trim() ?? string.Empty,
                _profileVM.City?.Trim() ?? string.Empty,
                _profileVM.DivisionLogoPath?.Trim() ?? string.Empty,
                _profileVM.SchoolLogoPath?.Trim() ?? string.Empty);
        }

        /// <summary>
        /// Shared by the official list, class officers, HRPTA meeting and task tracker exports
        /// through the providers set in the constructor.
        /// </summary>
        private OfficialListWordExportContext BuildOfficialListWordExportContext()
        {
            return new OfficialListWordExportContext(
                BuildGradeAndSectionText(_mainVM.GradeLevel, _mainVM.SectionName),
                _profileVM.SchoolYear?.Trim() ?? string.Empty,
                BuildTeacherName(_profileVM.FirstName, _profileVM.MiddleInitial, _profileVM.LastName),
                _profileVM.Division?.Trim() ?? string.Empty,
                _profileVM.SchoolName?.Trim() ?? string.Empty,
                _profileVM.City?.Trim() ?? string.Empty,
                _profileVM.DivisionLogoPath?.Trim() ?? string.Empty,
                _profileVM.SchoolLogoPath?.Trim() ?? string.Empty);
        }

        /// <summary>
        /// Called by the class record instance at export time, so the region, school, year and logo
        /// paths reflect the profile at that moment.
        /// </summary>
        private MainViewModel.ClassRecordExportProfileContext BuildClassRecordExportProfileContext()
        {
            return new MainViewModel.ClassRecordExportProfileContext(
                _profileVM.Region?.Trim() ?? string.Empty,
                _profileVM.Division?.Trim() ?? string.Empty,
                _profileVM.SchoolName?.Trim() ?? string.Empty,
                _profileVM.SchoolId?.Trim() ?? string.Empty,
                _profileVM.SchoolYear?.Trim() ?? string.Empty,
                BuildTeacherName(_profileVM.FirstName, _profileVM.MiddleInitial, _profileVM.LastName))
            {
                SchoolLogoPath = _profileVM.SchoolLogoPath?.Trim() ?? string.Empty,
                DivisionLogoPath = _profileVM.DivisionLogoPath?.Trim() ?? string.Empty
            };
        }

        /// <summary>
        /// Rejects a rule with a blank name, an unparsable bound, or a minimum above its maximum.
        /// Equal bounds are accepted as a one-value range.
        /// </summary>
        private static bool TryCreateGradesheetDescriptorRule(ClassRecordDescriptorRule sourceRule, out GradesheetDescriptorRule? descriptorRule)
        {
            descriptorRule = null;

            var descriptorName = sourceRule.DescriptorName?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(descriptorName) ||
                !TryParseGradeRuleValue(sourceRule.MinGrade, out var minGrade) ||
                !TryParseGradeRuleValue(sourceRule.MaxGrade, out var maxGrade) ||
                minGrade > maxGrade)
            {
                return false;
            }

            descriptorRule = new GradesheetDescriptorRule(minGrade, maxGrade, descriptorName);
            return true;
        }

        /// <summary>
        /// Tries the invariant culture first and the current culture only when that fails. For
        /// example, "89.5" succeeds on the first attempt. NumberStyles.Any also lets signs,
        /// whitespace and group separators through. A null value fails both attempts.
        /// </summary>
        private static bool TryParseGradeRuleValue(string? value, out double grade)
        {
            return double.TryParse(value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out grade)
                || double.TryParse(value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out grade);
        }

        /// <summary>
        /// Normalizes the middle initial to a single trailing period, so "B" and "B." both become
        /// "B.". Blank parts drop out. Example: "A", "B", "C" gives "A B. C", and all blank gives
        /// "Teacher".
        /// </summary>
        private static string BuildTeacherName(string? firstName, string? middleInitial, string? lastName)
        {
            var normalizedMiddle = (middleInitial ?? string.Empty).Trim().TrimEnd('.');
            if (!string.IsNullOrWhiteSpace(normalizedMiddle))
            {
                normalizedMiddle += ".";
            }

            var parts = new[] { firstName, normalizedMiddle, lastName }
                .Where(part => !string.IsNullOrWhiteSpace(part))
                .Select(part => part!.Trim());
            var fullName = string.Join(" ", parts);
            return string.IsNullOrWhiteSpace(fullName) ? "Teacher" : fullName;
        }

        /// <summary>
        /// Adds the "Grade" prefix unless the value already starts with it. Example: "7" and "Rose"
        /// give "Grade 7 - Rose", and "Grade 7" with a blank section gives "Grade 7". A blank grade
        /// returns only the trimmed section, which may itself be empty.
        /// </summary>
        private static string BuildGradeAndSectionText(string? gradeLevel, string? sectionName)
        {
            var normalizedGrade = (gradeLevel ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(normalizedGrade) &&
                !normalizedGrade.StartsWith("Grade", StringComparison.OrdinalIgnoreCase))
            {
                normalizedGrade = $"Grade {normalizedGrade}";
            }

            var normalizedSection = (sectionName ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalizedGrade))
            {
                return normalizedSection;
            }

            return string.IsNullOrWhiteSpace(normalizedSection)
                ? normalizedGrade
                : $"{normalizedGrade} - {normalizedSection}";
        }

        /// <summary>
        /// Admins get a fixed display name. Other users get the profile name, with placeholders for
        /// blank parts. The null check covers calls made before the profile exists.
        /// </summary>
        private void UpdateShellProfileName()
        {
            if (LoginSecurityService.IsCurrentUserAdmin)
            {
                UserFirstName = "Jordan";
                UserLastName = "Reyes";
                return;
            }

            if (_profileVM is null)
            {
                return;
            }

            UserFirstName = string.IsNullOrWhiteSpace(_profileVM.FirstName) ? "First" : _profileVM.FirstName;
            UserLastName = string.IsNullOrWhiteSpace(_profileVM.LastName) ? "Last" : _profileVM.LastName;
        }

        /// <summary>
        /// The nickname takes priority over the first name for the dashboard greeting.
        /// </summary>
        private void UpdateDashboardGreetingName()
        {
            var greetingName = string.IsNullOrWhiteSpace(_profileVM.Nickname)
                ? _profileVM.FirstName
                : _profileVM.Nickname;

            _dashboardVM.UpdateNickname(greetingName);
        }

        /// <summary>
        /// This helper and the two below each set both expansion flags to false.
        /// </summary>
        private void CollapseSidebarGroups()
        {
            IsAdvisersHubExpanded = false;
            IsTeacherPortalExpanded = false;
        }

        private void OpenAdvisersHubOnly()
        {
            IsAdvisersHubExpanded = false;
            IsTeacherPortalExpanded = false;
        }

        private void OpenTeacherPortalOnly()
        {
            IsAdvisersHubExpanded = false;
            IsTeacherPortalExpanded = false;
        }

        /// <summary>
        /// Most navigation expands the sidebar. The class record, task tracker and attendance pages
        /// collapse it again after showing.
        /// </summary>
        private void ExpandSidebarForNavigation()
        {
            IsSidebarCollapsed = false;
        }

        /// <summary>
        /// The Queue* methods share this pattern. A flag blocks duplicate requests. The local
        /// function clears it in finally, so an exception in the refresh cannot block later
        /// requests. When Application.Current is null, the refresh runs synchronously instead of
        /// being queued.
        /// </summary>
        private void QueueClassProfileRefresh()
        {
            if (isClassProfileRefreshQueued)
            {
                return;
            }

            isClassProfileRefreshQueued = true;
            void RefreshClassProfile()
            {
                try
                {
                    _classProfileVM.Refresh();
                }
                finally
                {
                    isClassProfileRefreshQueued = false;
                }
            }

            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher is null)
            {
                RefreshClassProfile();
                return;
            }

            // Background priority runs below WPF layout and render work, so the newly selected
            // page can draw before its refresh runs.
            dispatcher.BeginInvoke(RefreshClassProfile, DispatcherPriority.Background);
        }

        /// <summary>
        /// Re-syncs the advisory class setup from the profile and refreshes the identity display
        /// shown on the official list page.
        /// </summary>
        private void QueueClassAdvisoryRefresh()
        {
            if (isClassAdvisoryRefreshQueued)
            {
                return;
            }

            isClassAdvisoryRefreshQueued = true;
            void RefreshClassAdvisory()
            {
                try
                {
                    _mainVM.SyncClassRankingSetupFromProfile();
                    _mainVM.RefreshClassIdentityDisplay();
                }
                finally
                {
                    isClassAdvisoryRefreshQueued = false;
                }
            }

            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher is null)
            {
                RefreshClassAdvisory();
                return;
            }

            dispatcher.BeginInvoke(RefreshClassAdvisory, DispatcherPriority.Background);
        }

        /// <summary>
        /// The requested host is stored before the duplicate check. If the page is opened from the
        /// adviser side and then from the portal before the refresh runs, the one refresh takes the
        /// portal path.
        /// </summary>
        private void QueueClassAttendanceRefresh(bool openedFromTeacherPortal)
        {
            pendingClassAttendanceOpenedFromTeacherPortal = openedFromTeacherPortal;
            if (isClassAttendanceRefreshQueued)
            {
                return;
            }

            isClassAttendanceRefreshQueued = true;
            void RefreshClassAttendance()
            {
                try
                {
                    // The teacher path re-syncs the class record setup before choosing the teacher
                    // class, because that class list comes from the class record instance.
                    if (pendingClassAttendanceOpenedFromTeacherPortal)
                    {
                        _classRecordVM.SelectedQuarterCountOption = _profileVM.SelectedEducationSystem;
                        _classRecordVM.SyncClassRecordSetupFromProfile();
                        _classAttendanceVM.UseTeacherClassSelection();
                    }
                    else
                    {
                        _classAttendanceVM.UseAdvisoryClass();
                    }
                }
                finally
                {
                    isClassAttendanceRefreshQueued = false;
                }
            }

            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher is not null)
            {
                dispatcher.BeginInvoke(RefreshClassAttendance, DispatcherPriority.Background);
                return;
            }

            RefreshClassAttendance();
        }

        /// <summary>
        /// The completion flag is copied and cleared before the sync, and the loading is completed
        /// in finally. The indicator therefore closes even if the sync throws, and a request made
        /// during the sync starts its own cycle.
        /// </summary>
        private void QueueClassRankingRefresh(bool completeOpeningLoading = false)
        {
            shouldCompleteClassRankingOpeningLoadingAfterRefresh |= completeOpeningLoading;

            if (isClassRankingRefreshQueued)
            {
                return;
            }

            isClassRankingRefreshQueued = true;
            void RefreshClassRanking()
            {
                var shouldCompleteLoading = shouldCompleteClassRankingOpeningLoadingAfterRefresh;
                shouldCompleteClassRankingOpeningLoadingAfterRefresh = false;
                try
                {
                    _mainVM.SyncClassRankingSetupFromProfile();
                    _mainVM.RefreshClassIdentityDisplay();
                }
                finally
                {
                    isClassRankingRefreshQueued = false;
                    if (shouldCompleteLoading)
                    {
                        _mainVM.CompleteClassRankingLoading();
                    }
                }
            }

            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher is null)
            {
                RefreshClassRanking();
                return;
            }

            dispatcher.BeginInvoke(RefreshClassRanking, DispatcherPriority.Background);
        }

        /// <summary>
        /// Officers need the advisory setup and identity synced before their roster options are
        /// rebuilt from it.
        /// </summary>
        private void QueueClassOfficersRefresh()
        {
            if (isClassOfficersRefreshQueued)
            {
                return;
            }

            isClassOfficersRefreshQueued = true;
            void RefreshClassOfficers()
            {
                try
                {
                    _mainVM.SyncClassRankingSetupFromProfile();
                    _mainVM.RefreshClassIdentityDisplay();
                    _classOfficersVM.RefreshRosterOptions();
                }
                finally
                {
                    isClassOfficersRefreshQueued = false;
                }
            }

            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher is null)
            {
                RefreshClassOfficers();
                return;
            }

            dispatcher.BeginInvoke(RefreshClassOfficers, DispatcherPriority.Background);
        }

        /// <summary>
        /// Same sync order as the officers refresh, finishing with the mobile account list.
        /// </summary>
        private void QueueAdvisoryMobileAccountsRefresh()
        {
            if (isAdvisoryMobileAccountsRefreshQueued)
            {
                return;
            }

            isAdvisoryMobileAccountsRefreshQueued = true;
            void RefreshAdvisoryMobileAccounts()
            {
                try
                {
                    _mainVM.SyncClassRankingSetupFromProfile();
                    _mainVM.RefreshClassIdentityDisplay();
                    _advisoryMobileAccountsVM.RefreshAccounts();
                }
                finally
                {
                    isAdvisoryMobileAccountsRefreshQueued = false;
                }
            }

            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher is null)
            {
                RefreshAdvisoryMobileAccounts();
                return;
            }

            dispatcher.BeginInvoke(RefreshAdvisoryMobileAccounts, DispatcherPriority.Background);
        }

        /// <summary>
        /// Syncs both the advisory setup and the class record setup before refreshing, because the
        /// link page is built over both instances.
        /// </summary>
        private void QueueSubjectTeacherRecordLinkRefresh()
        {
            if (isSubjectTeacherRecordLinkRefreshQueued)
            {
                return;
            }

            isSubjectTeacherRecordLinkRefreshQueued = true;
            void RefreshSubjectTeacherRecordLink()
            {
                try
                {
                    _mainVM.SyncClassRankingSetupFromProfile();
                    _mainVM.RefreshClassIdentityDisplay();
                    _classRecordVM.SelectedQuarterCountOption = _profileVM.SelectedEducationSystem;
                    _classRecordVM.SyncClassRecordSetupFromProfile();
                    _subjectTeacherRecordLinkVM.Refresh();
                }
                finally
                {
                    isSubjectTeacherRecordLinkRefreshQueued = false;
                }
            }

            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher is null)
            {
                RefreshSubjectTeacherRecordLink();
                return;
            }

            dispatcher.BeginInvoke(RefreshSubjectTeacherRecordLink, DispatcherPriority.Background);
        }

        /// <summary>
        /// Unlike the other advisory refreshes, this one also copies the profile's education system
        /// into the advisory instance's quarter count option.
        /// </summary>
        private void QueueIndividualRecordRefresh()
        {
            if (isIndividualRecordRefreshQueued)
            {
                return;
            }

            isIndividualRecordRefreshQueued = true;
            void RefreshIndividualRecord()
            {
                try
                {
                    _mainVM.SelectedQuarterCountOption = _profileVM.SelectedEducationSystem;
                    _mainVM.SyncClassRankingSetupFromProfile();
                    _mainVM.RefreshClassIdentityDisplay();
                    _individualRecordVM.Refresh();
                }
                finally
                {
                    isIndividualRecordRefreshQueued = false;
                }
            }

            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher is null)
            {
                RefreshIndividualRecord();
                return;
            }

            dispatcher.BeginInvoke(RefreshIndividualRecord, DispatcherPriority.Background);
        }

        /// <summary>
        /// Routes profile changes to the shell. Each branch returns after handling its property, so
        /// one event affects one group. Properties not listed here are ignored.
        /// </summary>
        private void OnProfileViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ProfileViewModel.IsInputDataComplete))
            {
                OnPropertyChanged(nameof(IsInputDataComplete));
                // Becoming complete re-arms the warning for any later incomplete state.
                if (_profileVM.IsInputDataComplete)
                {
                    _hasShownIncompleteInputDataPrompt = false;
                }
                return;
            }

            if (e.PropertyName == nameof(ProfileViewModel.FirstName) ||
                e.PropertyName == nameof(ProfileViewModel.LastName))
            {
                UpdateShellProfileName();
                UpdateDashboardGreetingName();
                return;
            }

            // A school name change refreshes the school label and also starts a notification
            // refresh without awaiting it.
            if (e.PropertyName == nameof(ProfileViewModel.SchoolName))
            {
                OnPropertyChanged(nameof(SchoolDisplayName));
                _ = RefreshUserNotifications();
                return;
            }

            if (e.PropertyName == nameof(ProfileViewModel.SchoolId))
            {
                OnPropertyChanged(nameof(SchoolIdDisplayText));
                return;
            }

            if (e.PropertyName == nameof(ProfileViewModel.SchoolLogoPath))
            {
                SchoolLogoPath = _profileVM.SchoolLogoPath;
                return;
            }

            // Only raises the name. UserTeacherLevelText itself returns the account status text.
            if (e.PropertyName == nameof(ProfileViewModel.SelectedEducationLevel))
            {
                OnPropertyChanged(nameof(UserTeacherLevelText));
                return;
            }

            if (e.PropertyName == nameof(ProfileViewModel.Nickname))
            {
                UpdateDashboardGreetingName();
                return;
            }

            // The adviser choice changes which hubs are visible. A group that becomes hidden is
            // forced closed.
            if (e.PropertyName == nameof(ProfileViewModel.IsAdviserSelected))
            {
                OnPropertyChanged(nameof(IsAdvisersHubVisible));
                OnPropertyChanged(nameof(IsTeacherPortalVisible));
                if (!IsAdvisersHubVisible)
                {
                    IsAdvisersHubExpanded = false;
                }

                if (!IsTeacherPortalVisible)
                {
                    IsTeacherPortalExpanded = false;
                }
            }
        }

        /// <summary>
        /// The gate used by most navigation. Admins and complete profiles pass and re-arm the
        /// warning. Otherwise it restores a cleared class setup, opens the popup, shows the warning
        /// once until re-armed, and returns false so the caller stops.
        /// </summary>
        private bool EnsureInputDataCompleted()
        {
            if (!IsInputDataVisible || _profileVM.IsInputDataComplete)
            {
                _hasShownIncompleteInputDataPrompt = false;
                return true;
            }

            _profileVM.RestoreClassSetupIfCleared();
            IsInputDataPopupOpen = true;
            if (!_hasShownIncompleteInputDataPrompt)
            {
                AppMessageBox.Show(
                    "Please complete all required Input Data fields before using the main application.\n\nMiddle Initial, Nickname, and Name of Department Head are optional.",
                    "Complete Input Data First",
                    MessageBoxImage.Information);
                _hasShownIncompleteInputDataPrompt = true;
            }
            return false;
        }

        private static string BuildTeacherLevelText(string educationLevel)
        {
            var normalized = (educationLevel ?? string.Empty).Trim();
            if (normalized.StartsWith("Junior High School", StringComparison.OrdinalIgnoreCase))
            {
                return "Junior High School Teacher";
            }

            if (normalized.StartsWith("Senior High School", StringComparison.OrdinalIgnoreCase))
            {
                return "Senior High School Teacher";
            }

            return normalized.Equals("Secondary", StringComparison.OrdinalIgnoreCase)
                ? "Junior High School Teacher"
                : "Elementary Teacher";
        }

        /// <summary>
        /// Clears the list first, so it stays empty while the request is in flight. Without a
        /// logged-in user the count resets to zero. On a failed response the list stays empty and
        /// the unread count becomes zero. Only rows typed "message" are kept, newest first. Eight
        /// are shown, but the unread count includes every row newer than the stored last-viewed
        /// time.
        /// </summary>
        private async Task RefreshUserMessages()
        {
            UserMessages.Clear();

            var currentUser = LoginSecurityService.CurrentUser;
            if (currentUser is null)
            {
                unreadUserMessageCount = 0;
                RaiseUserMessageStateChanged();
                return;
            }

            // The type string is sent to the service, and the client still filters the returned
            // rows by type.
            var messageResponse = await LicenseAdminService.ListUserMessagesAsync(currentUser.ActivationCode, currentUser.Username, currentUser.EmailAddress, "message", default);
            var serverMessages = new List<OnlineUserMessageRow>();
            if (messageResponse.IsSuccess)
            {
                serverMessages = messageResponse.UserMessages
                    .Where(message => string.Equals(message.MessageType, "message", StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(message => message.CreatedAtLocal)
                    .ToList();
                foreach (var message in serverMessages.Take(8))
                {
                    UserMessages.Add(new ShellUserMessage(
                        string.IsNullOrWhiteSpace(message.SentBy) ? "CyreDor Admin" : message.SentBy,
                        message.Body,
                        message.CreatedAtLocal));
                }
            }

            var state = GetHeaderReadStateForCurrentUser();
            unreadUserMessageCount = serverMessages.Count(message => message.CreatedAtLocal > state.LastViewedMessagesAt);
            RaiseUserMessageStateChanged();
        }

        /// <summary>
        /// Admins and logged-out users get an empty list. The signature of the shown items and the
        /// stored state then decide the unread count.
        /// </summary>
        private async Task RefreshUserNotifications()
        {
            UserNotifications.Clear();

            var notificationRows = new List<OnlineUserMessageRow>();
            var currentUser = LoginSecurityService.CurrentUser;
            if (currentUser is not null && !LoginSecurityService.IsCurrentUserAdmin)
            {
                var adminResponse = await LicenseAdminService.ListUserMessagesAsync(currentUser.ActivationCode, currentUser.Username, currentUser.EmailAddress, "notification", default);
                if (adminResponse.IsSuccess)
                {
                    notificationRows = adminResponse.UserMessages
                        .Where(message => string.Equals(message.MessageType, "notification", StringComparison.OrdinalIgnoreCase))
                        .OrderByDescending(message => message.CreatedAtLocal)
                        .ToList();

                    foreach (var notification in notificationRows.Take(8))
                    {
                        UserNotifications.Add(new ShellNotificationItem(
                            string.IsNullOrWhiteSpace(notification.Title) ? "Notification" : notification.Title,
                            notification.Body,
                            notification.CreatedAtLocal,
                            notification.CreatedAtText,
                            "\uE7F4"));
                    }
                }
            }

            var notificationSignature = BuildNotificationSignature();
            var state = GetHeaderReadStateForCurrentUser();
            unreadUserNotificationCount = CountUnreadUserNotifications(state, notificationRows, notificationSignature);
            RaiseUserNotificationStateChanged();
        }

        /// <summary>
        /// Once a last-viewed time is stored, the count comes from comparing timestamps. Before
        /// that, a matching signature means everything is seen, and otherwise every row counts.
        /// Example: with no stored time and a changed list of 3 rows, the badge shows 3.
        /// </summary>
        private int CountUnreadUserNotifications(
            ShellHeaderUserReadState state,
            IReadOnlyCollection<OnlineUserMessageRow> notificationRows,
            string notificationSignature)
        {
            if (notificationRows.Count == 0)
            {
                return 0;
            }

            // DateTime.MinValue means never viewed. It is also what MarkUserNotificationsAsSeen
            // stores when the shown list is empty.
            if (state.LastViewedNotificationsAt > DateTime.MinValue)
            {
                return notificationRows.Count(notification => notification.CreatedAtLocal > state.LastViewedNotificationsAt);
            }

            return string.Equals(notificationSignature, state.LastViewedNotificationSignature, StringComparison.Ordinal)
                ? 0
                : notificationRows.Count;
        }

        /// <summary>
        /// On a failed response the count keeps its previous value, but the notifications are still
        /// raised. Incoming messages are rows of type "message" not sent by "Admin", newer than the
        /// last admin view.
        /// </summary>
        private async Task RefreshAdminMessageBadgeAsync()
        {
            if (!LoginSecurityService.IsCurrentUserAdmin)
            {
                unreadAdminMessageCount = 0;
                RaiseAdminMessageStateChanged();
                return;
            }

            var response = await LicenseAdminService.ListAdminMessagesAsync();
            if (!response.IsSuccess)
            {
                RaiseAdminMessageStateChanged();
                return;
            }

            var state = GetHeaderReadStateForCurrentUser();
            unreadAdminMessageCount = response.UserMessages
                .Where(IsIncomingAdminMessage)
                .Count(message => message.CreatedAtLocal > state.LastViewedAdminMessagesAt);
            RaiseAdminMessageStateChanged();
        }

        private void RaiseUserMessageStateChanged()
        {
            OnPropertyChanged(nameof(UserMessageCount));
            OnPropertyChanged(nameof(HasUserMessages));
            OnPropertyChanged(nameof(HasUnreadUserMessages));
        }

        private void RaiseUserNotificationStateChanged()
        {
            OnPropertyChanged(nameof(UserNotificationCount));
            OnPropertyChanged(nameof(HasUserNotifications));
            OnPropertyChanged(nameof(HasUnreadUserNotifications));
        }

        private void RaiseAdminMessageStateChanged()
        {
            OnPropertyChanged(nameof(AdminMessageCount));
            OnPropertyChanged(nameof(AdminMessageCountText));
            OnPropertyChanged(nameof(HasUnreadAdminMessages));
        }

        /// <summary>
        /// Moves the stored time only forward, to the newest shown message, so an empty or older
        /// list never moves it back. Only the eight shown messages are considered. The badge is
        /// zeroed either way, but with a blank username the method returns before zeroing.
        /// </summary>
        private void MarkUserMessagesAsSeen()
        {
            var username = LoginSecurityService.CurrentUser?.Username;
            if (string.IsNullOrWhiteSpace(username))
            {
                return;
            }

            var latestMessageAt = UserMessages.Select(message => message.SentAt).DefaultIfEmpty(DateTime.MinValue).Max();
            var state = GetHeaderReadStateForCurrentUser();
            if (latestMessageAt > state.LastViewedMessagesAt)
            {
                state.LastViewedMessagesAt = latestMessageAt;
                SaveHeaderReadState();
            }

            unreadUserMessageCount = 0;
            RaiseUserMessageStateChanged();
        }

        /// <summary>
        /// Unlike messages, this overwrites both the time and the signature on every call, so an
        /// empty list stores DateTime.MinValue with the current signature.
        /// </summary>
        private void MarkUserNotificationsAsSeen()
        {
            var username = LoginSecurityService.CurrentUser?.Username;
            if (string.IsNullOrWhiteSpace(username))
            {
                return;
            }

            var state = GetHeaderReadStateForCurrentUser();
            state.LastViewedNotificationsAt = UserNotifications.Select(notification => notification.CreatedAt).DefaultIfEmpty(DateTime.MinValue).Max();
            state.LastViewedNotificationSignature = BuildNotificationSignature();
            SaveHeaderReadState();
            unreadUserNotificationCount = 0;
            RaiseUserNotificationStateChanged();
        }

        /// <summary>
        /// Stamps the local clock, not a message time. A message dated later than that moment by
        /// the server counts as unread on the next refresh.
        /// </summary>
        private void MarkAdminMessagesAsSeen()
        {
            if (!LoginSecurityService.IsCurrentUserAdmin)
            {
                return;
            }

            var state = GetHeaderReadStateForCurrentUser();
            state.LastViewedAdminMessagesAt = DateTime.Now;
            SaveHeaderReadState();
            unreadAdminMessageCount = 0;
            RaiseAdminMessageStateChanged();
        }

        /// <summary>
        /// Skips null rows, keeps only the "message" type, and excludes rows whose sender is
        /// "Admin" in any letter case.
        /// </summary>
        private static bool IsIncomingAdminMessage(OnlineUserMessageRow message)
        {
            return message is not null
                && string.Equals(message.MessageType, "message", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(message.SentBy, "Admin", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A missing file, unreadable JSON, or a null result all produce an empty store. Property
        /// names are matched without regard to case.
        /// </summary>
        private void LoadHeaderReadState()
        {
            try
            {
                if (!File.Exists(HeaderReadStateFilePath))
                {
                    _headerReadState = new ShellHeaderReadStateStore();
                    return;
                }

                var json = File.ReadAllText(HeaderReadStateFilePath);
                _headerReadState = JsonSerializer.Deserialize<ShellHeaderReadStateStore>(json, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                }) ?? new ShellHeaderReadStateStore();
            }
            catch
            {
                _headerReadState = new ShellHeaderReadStateStore();
            }
        }

        /// <summary>
        /// Creates the folder if needed and writes indented JSON. Any exception is swallowed, so
        /// the in-memory state stays current even when the file write fails.
        /// </summary>
        private void SaveHeaderReadState()
        {
            try
            {
                Directory.CreateDirectory(AdminMessagesSettingsDirectory);
                File.WriteAllText(HeaderReadStateFilePath, JsonSerializer.Serialize(_headerReadState, new JsonSerializerOptions
                {
                    WriteIndented = true
                }));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the stored object itself, so callers change the store directly and then save it.
        /// Without a username, a new throwaway state is returned and never added to the store.
        /// </summary>
        private ShellHeaderUserReadState GetHeaderReadStateForCurrentUser()
        {
            var username = LoginSecurityService.CurrentUser?.Username ?? string.Empty;
            if (string.IsNullOrWhiteSpace(username))
            {
                return new ShellHeaderUserReadState();
            }

            if (!_headerReadState.Users.TryGetValue(username, out var state))
            {
                state = new ShellHeaderUserReadState();
                _headerReadState.Users[username] = state;
            }

            return state;
        }

        /// <summary>
        /// Joins the title, message and round-trip timestamp of each shown notification. A change
        /// in any of them, or in their order, produces a different signature.
        /// </summary>
        private string BuildNotificationSignature()
        {
            return string.Join("|", UserNotifications.Select(notification => $"{notification.Title}::{notification.Message}::{notification.CreatedAt:o}"));
        }

        /// <summary>
        /// The read-state file lives under CyreDor in the per-user ApplicationData folder.
        /// </summary>
        private static string AdminMessagesSettingsDirectory => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "CyreDor");

        /// <summary>
        /// The JSON file sits directly in the folder given by AdminMessagesSettingsDirectory.
        /// </summary>
        private static string HeaderReadStateFilePath => Path.Combine(AdminMessagesSettingsDirectory, "header-read-state.json");
    }
}
