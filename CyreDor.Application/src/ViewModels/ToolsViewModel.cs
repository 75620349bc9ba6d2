/*
 * Backs the Tools page by filtering a fixed set of classroom tool tiles against a search box,
 * supplying learner lists and class choices to the picker, seat plan and certificate tools, and
 * managing the referral credits that unlock credit-locked tool cards. Learners are read from two
 * optional MainViewModel instances: the one passed as classRecordViewModel is tried first and
 * mainViewModel second, and every list is cut down to distinct non-blank names. Credits come from
 * OnlineActivationService snapshots, and each change to ReferralCredits recomputes the lock
 * display of every card in ToolCards. A default picker class is chosen by matching class options
 * against the current user's saved weekly program, ranked by the current time.
 */
using System;

using System.Collections.Generic;

using System.Collections.ObjectModel;



using System.Linq;

using System.Security.Cryptography;

using System.Text;

using System.Text.RegularExpressions;

using System.Threading.Tasks;

using System.Windows.Controls;

using CyreDor.Application.Collections;

using CommunityToolkit.Mvvm.ComponentModel;

using CommunityToolkit.Mvvm.Input;

using CyreDor.Application.Services;

using CyreDor.Core.Models;



namespace CyreDor.Application.ViewModels;



public partial class ToolsViewModel : ObservableObject

{

    /// <summary>
    /// Credits earned per referred registration; this file only exposes it through
    /// CreditsPerInstall and does not use it in any calculation.
    /// </summary>
    private const int CreditsPerSuccessfulInstall = 10;

    /// <summary>
    /// Price of each scanner card, also used as that card's displayed price text and as
    /// HighestToolCreditsRequired.
    /// </summary>
    private const int ScannerCreditsRequired = 20;

    private readonly MainViewModel? mainViewModel;

    /// <summary>
    /// Second source of learners and class labels, consulted before mainViewModel by the random
    /// picker helpers; when both are null those helpers return empty results or fixed labels.
    /// </summary>
    private readonly MainViewModel? classRecordViewModel;

    /// <summary>
    /// Created lazily by GetCertificateDesigner and then reused.
    /// </summary>
    private ReportCardDesignerViewModel? certificateDesigner;

    private string searchText = string.Empty;



    public string PageTitle => "Tools";



    public string SearchText

    {

        get => searchText;

        set

        {

            // SetProperty returns false when the value is unchanged, so the nine visibility
            // notifications are raised only on a real edit.
            if (SetProperty(ref searchText, value))

            {

                OnToolSearchChanged();

            }

        }

    }



    public ObservableCollection<ToolDownloadCard> ToolCards { get; } = [];



    /// <summary>
    /// Each visibility flag passes the tool's title, description, button text and extra keywords to
    /// MatchesTool, so a hit in any one of them keeps the tile visible.
    /// </summary>
    public bool IsRandomPickerVisible => MatchesTool(

        "Spin the Wheel / Random Picker",

        "Open a classroom roulette with the current student names and randomly choose one learner.",

        "Open Picker",

        "student roulette random picker");



    public bool IsGroupMakerVisible => MatchesTool(

        "Group Picker / Group Maker",

        "Create randomized student groups from the selected class and reshuffle them any time.",

        "Open Group Maker",

        "groups random");



    public bool IsPointSystemVisible => MatchesTool(

        "Point System",

        "Record individual learner points for participation, recitation, rewards, or classroom games.",

        "Open Point System",

        "points rewards recitation");



    public bool IsOralRecitationVisible => MatchesTool(

        "Oral Recitation",

        "Run hidden numbered question boxes for oral recitation.",

        "Open Oral Recitation",

        "question answer recitation oral quiz boxes");



    /// <summary>
    /// Searching "point system" also shows this tile, because the third value passed here is the
    /// text Point System groups.
    /// </summary>
    public bool IsBingoVisible => MatchesTool(

        "Bingo",

        "Shared grid",

        "Point System groups",

        "patterns classroom game");



    public bool IsTimerVisible => MatchesTool(

        "Timer",

        "Run a classroom countdown with background music and an alarm when time is up.",

        "Open Timer",

        "countdown clock alarm music");



    public bool IsSeatPlanVisible => MatchesTool(

        "Seat Plan Maker",

        "Create a classroom seat plan from learner names, then arrange, shuffle, or copy the layout.",

        "Open Seat Plan",

        "classroom seating");



    /// <summary>
    /// The keyword string is what lets a search for "ppt" find this tile, since none of the other
    /// values contain it.
    /// </summary>
    public bool IsPowerPointVisible => MatchesTool(

        "PowerPoint Presentation",

        "Upload a PowerPoint file and launch it in slideshow mode for classroom presentation.",

        "Open Presentation",

        "ppt slides slideshow");



    public bool IsCertificateMakerVisible => MatchesTool(

        "Certificate Maker",

        "Create printable certificates by uploading a design or selecting a built-in template.",

        "Open Certificate Maker",

        "certificate award recognition template design");

    /// <summary>
    /// Reads static service state, so no notification is raised when login or activation changes;
    /// RefreshPremiumToolBadges has to be called to make bindings re-read it.
    /// </summary>
    public bool ShowPremiumToolBadges => !LoginSecurityService.IsCurrentUserAdmin && !OnlineActivationService.IsActivated;

    private bool isGridLayout = true;

    /// <summary>
    /// Grid and list layouts share one flag; IsListLayout has no field of its own, so its
    /// notification is raised by hand whenever IsGridLayout actually changes.
    /// </summary>
    public bool IsGridLayout
    {
        get => isGridLayout;
        set
        {
            if (SetProperty(ref isGridLayout, value))
            {
                OnPropertyChanged(nameof(IsListLayout));
            }
        }
    }

    public bool IsListLayout => !IsGridLayout;

    [RelayCommand]
    private void UseGridLayout() => IsGridLayout = true;

    [RelayCommand]
    private void UseListLayout() => IsGridLayout = false;

    /// <summary>
    /// ShowPremiumToolBadges has no backing field that would raise a notification, so this raises
    /// one explicitly.
    /// </summary>
    public void RefreshPremiumToolBadges() => OnPropertyChanged(nameof(ShowPremiumToolBadges));



    /// <summary>
    /// The generated ReferralCredits property calls OnReferralCreditsChanged on each change, which
    /// redraws the lock state of every card.
    /// </summary>
    [ObservableProperty]

    private int referralCredits;



    [ObservableProperty]

    private string referralStatus = "Each successful registration from your referral earns 10 credits. You also earn 20 credits when that referred user upgrades to Premium Account.";







    /// <summary>
    /// Both view models are optional; with neither, learner lists and class options come back empty
    /// and GetCertificateDesigner returns null.
    /// </summary>
    public ToolsViewModel(MainViewModel? mainViewModel = null, MainViewModel? classRecordViewModel = null)

    {



        this.mainViewModel = mainViewModel;

        this.classRecordViewModel = classRecordViewModel;

        ReferralCreditSnapshot snapshot = OnlineActivationService.GetReferralCreditSnapshot();

        // A cached count is taken only when positive. The cards are added below this point, so the
        // change hook fired here loops over an empty ToolCards and each card starts with whatever
        // lock display ToolDownloadCard gives it.
        if (snapshot.ReferralCredits > 0)

        {

            ReferralCredits = snapshot.ReferralCredits;

        }

        // The two scanner cards cost ScannerCreditsRequired and leave the first address argument
        // empty, while the mobile app card costs 0 and fills it; the two boolean arguments are
        // also reversed between them.
        ToolCards.Add(new ToolDownloadCard(

            "Attendance Scanner",

            "Unlock the Attendance Scanner inside Teacher's Mobile CyreDor.",

            $"{ScannerCreditsRequired} credits",

            "AS",

            "#1E88A8",

            string.Empty,

            "https://app-portal.example/pay/index.html?tool=attendance-scanner",

            ScannerCreditsRequired,

            "Pay PHP 200",

            true,

            false,

            ""));
        ToolCards.Add(new ToolDownloadCard(

            "Automatic Checker Scanner",

            "Unlock the Automatic Checker Scanner inside Teacher's Mobile CyreDor.",

            $"{ScannerCreditsRequired} credits",

            "AC",

            "#7C5CFA",

            string.Empty,

            "https://app-portal.example/pay/index.html?tool=automatic-checker-scanner",

            ScannerCreditsRequired,

            "Pay PHP 200",

            true,

            false,

            ""));

        ToolCards.Add(new ToolDownloadCard(

            "Teacher's Mobile CyreDor",

            "Download the mobile app and sign in using the same CyreDor username and password from Windows. Attendance Scanner and Automatic Checker Scanner stay locked until unlocked from this Tools page.",

            "Ready for download",

            "MG",

            "#D97706",

            "https://app-portal.example/cyredor/tools/TeacherMobileCyreDor.apk?v=20260619-152113",

            string.Empty,

            0,

            string.Empty,

            false,

            true,

            "https://app-portal.example/cyredor/"));



    }



    /// <summary>
    /// The visibility flags are computed on read, so all nine must be re-notified when the search
    /// text changes, and any new flag has to be added to this list.
    /// </summary>
    private void OnToolSearchChanged()

    {

        OnPropertyChanged(nameof(IsRandomPickerVisible));

        OnPropertyChanged(nameof(IsGroupMakerVisible));

        OnPropertyChanged(nameof(IsPointSystemVisible));

        OnPropertyChanged(nameof(IsBingoVisible));

        OnPropertyChanged(nameof(IsOralRecitationVisible));

        OnPropertyChanged(nameof(IsTimerVisible));

        OnPropertyChanged(nameof(IsSeatPlanVisible));

        OnPropertyChanged(nameof(IsPowerPointVisible));

        OnPropertyChanged(nameof(IsCertificateMakerVisible));

    }



    /// <summary>
    /// A blank search shows every tool. Otherwise the trimmed query must be a case-insensitive
    /// substring of at least one value, and it is not split into words, so "timer music" matches
    /// nothing because no single value contains it.
    /// </summary>
    private bool MatchesTool(params string[] values)

    {

        if (string.IsNullOrWhiteSpace(SearchText))

        {

            return true;

        }



        var query = SearchText.Trim();

        foreach (var value in values)

        {

            if (value.Contains(query, StringComparison.OrdinalIgnoreCase))

            {

                return true;

            }

        }



        return false;

    }



    /// <summary>
    /// The lock display depends only on IsCreditLocked and IsUnlocked, not on the credit count, so
    /// this refresh never unlocks a card by itself.
    /// </summary>
    partial void OnReferralCreditsChanged(int value)

    {

        foreach (ToolDownloadCard card in ToolCards)

        {

            UpdateToolCardLockState(card);

        }

    }



    /// <summary>
    /// Names come from the same source chain as GetRandomPickerStudents, trimmed and de-duplicated.
    /// </summary>
    public IReadOnlyList<string> GetRandomPickerStudentNames()

    {

        return ReadStudentNames(GetRandomPickerStudents());

    }



    /// <summary>
    /// Terms 1 to 3 map to Q1View, Q2View and Q3View of mainViewModel; any other number, or a
    /// missing view model or view, yields an empty list.
    /// </summary>
    public IReadOnlyList<CertificateEligibleLearner> GetCertificateEligibleLearners(int termNumber)

    {

        var quarterView = termNumber switch

        {

            1 => mainViewModel?.Q1View,

            2 => mainViewModel?.Q2View,

            3 => mainViewModel?.Q3View,

            _ => null

        };



        return quarterView?.GetCertificateEligibleLearners() ?? [];

    }



    /// <summary>
    /// Uses mainViewModel's subtitle as it stands, without the "Not Set" filtering that the picker
    /// labels apply.
    /// </summary>
    public string GetCertificateAdvisoryClassName()

    {

        return mainViewModel?.PageSubtitle ?? "Advisory Class";

    }



    /// <summary>
    /// The Certificate Maker: the designer in certificate mode over the advisory class's learners
    /// eligible for the chosen term. It is made once and kept, so its handlers on the class are
    /// added only once.
    /// </summary>
    public ReportCardDesignerViewModel? GetCertificateDesigner()

    {

        // Without mainViewModel this returns null on every call, since that field is readonly. The
        // designer receives GetCertificateEligibleLearners as a method rather than a fixed list.
        return mainViewModel is null
            ? null
            : certificateDesigner ??= new ReportCardDesignerViewModel(mainViewModel, null, ReportCardDesignerModeOptions.CertificateMaker, GetCertificateEligibleLearners);

    }



    /// <summary>
    /// Returns the first non-empty source in this order: classRecordViewModel's current class
    /// record students, its Students, then the same two on mainViewModel. Emptiness is judged after
    /// ReadStudents drops blank and duplicate names, so a source holding only blank names falls
    /// through to the next.
    /// </summary>
    private IReadOnlyList<Student> GetRandomPickerStudents()

    {

        var classRecordStudents = ReadStudents(classRecordViewModel?.CurrentClassRecordStudents);

        if (classRecordStudents.Count > 0)

        {

            return classRecordStudents;

        }



        var classRecordViewStudents = ReadStudents(classRecordViewModel?.Students);

        if (classRecordViewStudents.Count > 0)

        {

            return classRecordViewStudents;

        }



        var mainStudents = ReadStudents(mainViewModel?.CurrentClassRecordStudents);

        return mainStudents.Count > 0 ? mainStudents : ReadStudents(mainViewModel?.Students);

    }



    /// <summary>
    /// Builds one option per configured class record of classRecordViewModel. Only when none of
    /// them has learners does it fall back to a single option from GetRandomPickerStudents,
    /// labelled by GetRandomPickerClassLabel; BuildClassOptions is never tried on mainViewModel.
    /// </summary>
    public IReadOnlyList<RandomPickerClassOption> GetRandomPickerClassOptions()

    {

        var options = BuildClassOptions(classRecordViewModel);

        if (options.Count > 0)

        {

            return options;

        }



        var students = GetRandomPickerStudents();

        return students.Count > 0

            ? [CreateRandomPickerClassOption(GetRandomPickerClassLabel(), students)]

            : Array.Empty<RandomPickerClassOption>();

    }



    /// <summary>
    /// Returns the class name of the first schedule candidate that RandomPickerClassOptionMatcher
    /// accepts, or null when there are no options, no candidates or no match. Candidates are
    /// produced lazily, so the program store is loaded only after options are known to be
    /// non-empty.
    /// </summary>
    public string? GetTeacherProgramDefaultClassName()

    {

        var options = GetRandomPickerClassOptions();

        if (options.Count == 0)

        {

            return null;

        }



        var candidates = GetTeacherProgramClassCandidates(DateTime.Now);

        foreach (var candidate in candidates)

        {

            if (RandomPickerClassOptionMatcher.TryFindPreferredClassOption(options, candidate, out var option))

            {

                return option.ClassName;

            }

        }



        return null;

    }



    /// <summary>
    /// Seat plans read only mainViewModel's advisory snapshot, falling back to its Students, and
    /// return at most one option labelled with the normalized subtitle or "Advisory Class".
    /// </summary>
    public IReadOnlyList<RandomPickerClassOption> GetSeatPlanClassOptions()

    {

        var students = mainViewModel?.CreateAdvisoryStudentSnapshot() ?? mainViewModel?.Students ?? [];

        var studentList = ReadStudents(students);

        if (studentList.Count == 0)

        {

            return Array.Empty<RandomPickerClassOption>();

        }



        var normalizedLabel = NormalizePickerClassLabel(mainViewModel?.PageSubtitle);

        return [

            CreateRandomPickerClassOption(

                string.IsNullOrWhiteSpace(normalizedLabel) ? "Advisory Class" : normalizedLabel,

                studentList)

        ];

    }



    /// <summary>
    /// Label priority is the classRecordViewModel subtitle, then the mainViewModel subtitle, then a
    /// fixed title; a subtitle that NormalizePickerClassLabel empties is skipped.
    /// </summary>
    public string GetRandomPickerClassLabel()

    {

        var classRecordLabel = NormalizePickerClassLabel(classRecordViewModel?.PageSubtitle);

        if (!string.IsNullOrWhiteSpace(classRecordLabel))

        {

            return classRecordLabel;

        }



        var mainLabel = NormalizePickerClassLabel(mainViewModel?.PageSubtitle);

        if (!string.IsNullOrWhiteSpace(mainLabel))

        {

            return mainLabel;

        }



        return "Student Random Picker";

    }



    /// <summary>
    /// Prefers the server code, trimmed and upper-cased, and otherwise derives a stable local code.
    /// The snapshot is re-read on every get, which is why RefreshReferralCreditsAsync notifies this
    /// property together with ReferralLink and ReferralShareScript, both built from it.
    /// </summary>
    public string ReferralCode
    {
        get
        {
            ReferralCreditSnapshot snapshot = OnlineActivationService.GetReferralCreditSnapshot();
            return string.IsNullOrWhiteSpace(snapshot.ReferralCode)
                ? BuildReferralCode()
                : snapshot.ReferralCode.Trim().ToUpperInvariant();
        }
    }

    public string ReferralLink => $"https://app-portal.example/?ref={ReferralCode}";

    public string ReferralShareScript => string.Join(
        Environment.NewLine,
        "Hello Teacher!",
        string.Empty,
        "Teachers already carry a heavy workload, and CyreDor is designed to make daily tasks faster and easier. It is user-friendly, adaptable to annual DepEd updates, and packed with powerful tools for class ranking, attendance, records, printing, and classroom automation.",
        string.Empty,
        "**Limited-Time Offer: Only ₱299 for Lifetime Access!**",
        string.Empty,
        $"Install and register CyreDor using my referral link: [{ReferralLink}]. I will receive **10 referral credits** after your successful registration, plus **20 more credits** if you upgrade to Premium Account.",
        string.Empty,
        "Thank you!");



    public int CreditsPerInstall => CreditsPerSuccessfulInstall;



    /// <summary>
    /// Both credit-locked cards share one price, so the highest requirement is simply the scanner
    /// price.
    /// </summary>
    public int HighestToolCreditsRequired => ScannerCreditsRequired;



    /// <summary>
    /// Assigns the fetched count unconditionally, unlike the constructor, so a zero from the server
    /// clears the credits. No ConfigureAwait(false) is used here, so the notifications resume on
    /// the context the await began on.
    /// </summary>
    public async Task RefreshReferralCreditsAsync()

    {

        ReferralCreditSnapshot snapshot = await OnlineActivationService.RefreshReferralCreditSnapshotAsync();

        ReferralCredits = snapshot.ReferralCredits;

        OnPropertyChanged(nameof(ReferralCode));

        OnPropertyChanged(nameof(ReferralLink));

        OnPropertyChanged(nameof(ReferralShareScript));

    }



    /// <summary>
    /// Cards that are not credit-locked or are already unlocked succeed without spending. Otherwise
    /// the local count is checked before any server call, and only a successful spend marks the
    /// card unlocked and sets ReferralCredits to the server's remaining count; e.g. with 25 credits
    /// and a 20-credit card, a spend reporting 5 leaves ReferralCredits at 5.
    /// </summary>
    public async Task<(bool IsUnlocked, string Message)> TryUnlockWithCreditsAsync(ToolDownloadCard card)

    {

        if (!card.IsCreditLocked || card.IsUnlocked)

        {

            return (true, string.Empty);

        }



        if (ReferralCredits < card.CreditsRequired)

        {

            return (false, $"You need {card.CreditsRequired} credits to unlock {card.Title}. Current credits: {ReferralCredits}.");

        }



        // Because of ConfigureAwait(false), the code after this await can resume on a thread-pool
        // thread rather than the calling one.
        ReferralCreditSpendResult spendResult = await OnlineActivationService.SpendReferralCreditsAsync(card.CreditsRequired, card.Title).ConfigureAwait(false);

        if (!spendResult.IsSuccessful)

        {

            return (false, spendResult.Message);

        }



        // The change hook fires only if the count actually differs, so the explicit
        // UpdateToolCardLockState below is what guarantees this card is redrawn.
        ReferralCredits = spendResult.CurrentCredits;

        card.IsUnlocked = true;

        UpdateToolCardLockState(card);

        ReferralStatus = $"{card.Title} was unlocked using {card.CreditsRequired} credits.";

        return (true, $"{card.Title} was unlocked using {card.CreditsRequired} referral credits.");

    }



    /// <summary>
    /// Locked means credit-locked and not yet unlocked. An open card shows "Download" when
    /// HasDownloadUrl is true and "Unlocked" otherwise, and its status falls back to
    /// LockedStatusText while locked.
    /// </summary>
    private void UpdateToolCardLockState(ToolDownloadCard card)

    {

        card.IsLocked = card.IsCreditLocked && !card.IsUnlocked;

        card.ButtonText = card.IsLocked ? "Locked" : (card.HasDownloadUrl ? "Download" : "Unlocked");

        card.StatusText = card.IsLocked ? card.LockedStatusText : "Unlocked";

    }



    /// <summary>
    /// Takes the first 8 hex characters, which is 4 bytes, of a SHA-256 hash of the trimmed,
    /// upper-cased username, or of the machine name when no username is set, so the same identity
    /// gives the same code regardless of letter case.
    /// </summary>
    private static string BuildReferralCode()

    {

        LoginUserAccountSummary? currentUser = LoginSecurityService.CurrentUser;

        string identity = string.IsNullOrWhiteSpace(currentUser?.Username)

            ? Environment.MachineName

            : currentUser.Username;

        byte[] bytes = SHA256.HashData(Encoding.UTF8.GetBytes(identity.Trim().ToUpperInvariant()));

        return Convert.ToHexString(bytes)[..8];

    }



    private static List<string> ReadStudentNames(IEnumerable<Student>? students)

    {

        return ReadStudents(students)

            .Select(student => student.Name.Trim())

            .ToList();

    }



    /// <summary>
    /// Drops null or whitespace names, then keeps the first student for each trimmed name compared
    /// case-insensitively, in order of first appearance; e.g. "Ana", " ana " and "" reduce to the
    /// first Ana.
    /// </summary>
    private static List<Student> ReadStudents(IEnumerable<Student>? students)

    {

        if (students is null)

        {

            return [];

        }



        return students

            .Where(student => !string.IsNullOrWhiteSpace(student.Name))

            .GroupBy(student => student.Name.Trim(), StringComparer.OrdinalIgnoreCase)

            .Select(group => group.First())

            .ToList();

    }



    /// <summary>
    /// Re-filters so the name list and the gender dictionary share the same distinct trimmed keys;
    /// a repeated key would make ToDictionary throw.
    /// </summary>
    private static RandomPickerClassOption CreateRandomPickerClassOption(string className, IReadOnlyList<Student> students, string? subjectName = null)

    {

        var studentList = ReadStudents(students);

        return new RandomPickerClassOption(

            className,

            studentList.Select(student => student.Name.Trim()).ToList(),

            studentList.ToDictionary(student => student.Name.Trim(), student => student.IsFemale, StringComparer.OrdinalIgnoreCase),

            subjectName);

    }



    /// <summary>
    /// Entry indexes are passed to GetClassRecordStudentsForPicker in step with
    /// ConfiguredClassRecordEntries. Entries without usable learners are skipped, so an option's
    /// position need not equal its entry index.
    /// </summary>
    private static List<RandomPickerClassOption> BuildClassOptions(MainViewModel? viewModel)

    {

        if (viewModel?.ConfiguredClassRecordEntries is null || viewModel.ConfiguredClassRecordEntries.Count == 0)

        {

            return [];

        }



        var options = new List<RandomPickerClassOption>();

        for (int index = 0; index < viewModel.ConfiguredClassRecordEntries.Count; index++)

        {

            var students = ReadStudents(viewModel.GetClassRecordStudentsForPicker(index));

            if (students.Count == 0)

            {

                continue;

            }



            var entry = viewModel.ConfiguredClassRecordEntries[index];

            var className = BuildClassOptionLabel(entry);

            options.Add(CreateRandomPickerClassOption(className, students, entry.SubjectName));

        }



        return options;

    }



    /// <summary>
    /// A grade level not already starting with "Grade" gets that prefix; e.g. grade "7" with
    /// section "Rose" gives "Grade 7 - Rose", "Grade 10" with no section stays "Grade 10", and an
    /// empty grade and section fall back to DisplayTitle.
    /// </summary>
    private static string BuildClassOptionLabel(ClassRecordEntry entry)

    {

        var gradeLevel = (entry.GradeLevel ?? string.Empty).Trim();

        var sectionName = (entry.SectionName ?? string.Empty).Trim();

        if (!string.IsNullOrWhiteSpace(gradeLevel) && !gradeLevel.StartsWith("Grade", StringComparison.OrdinalIgnoreCase))

        {

            gradeLevel = $"Grade {gradeLevel}";

        }



        if (string.IsNullOrWhiteSpace(gradeLevel) && string.IsNullOrWhiteSpace(sectionName))

        {

            return entry.DisplayTitle;

        }



        return string.IsNullOrWhiteSpace(sectionName)

            ? gradeLevel

            : $"{gradeLevel} - {sectionName}";

    }



    /// <summary>
    /// Treats a blank label, or one containing both a hyphen and "Not Set" in any case, as no
    /// label; e.g. "Grade - Not Set" becomes empty, while "Not Set" with no hyphen is kept.
    /// </summary>
    private static string NormalizePickerClassLabel(string? label)

    {

        if (string.IsNullOrWhiteSpace(label)

            || (label.Contains("-", StringComparison.OrdinalIgnoreCase) && label.Contains("Not Set", StringComparison.OrdinalIgnoreCase)))

        {

            return string.Empty;

        }



        return label.Trim();

    }



    /// <summary>
    /// Yields today's grade-section names in four passes: classes in progress (latest start first),
    /// classes already ended (latest end first), classes not yet started (earliest first), then all
    /// of today's classes by start. Names repeat across passes, and the caller stops at the first
    /// match. Example at 10:30 with A 8:00-9:00, B 10:00-11:00 and C 13:00-14:00: B, A, C, then A,
    /// B, C.
    /// </summary>
    private static IEnumerable<string> GetTeacherProgramClassCandidates(DateTime now)

    {

        // The store is loaded before the weekday check, so it is read even on weekends, when
        // nothing is yielded.
        var teacherProgramStore = TeacherProgramStoreService.LoadForCurrentUser();

        var dayIndex = GetWeekdayIndex(now.DayOfWeek);



        if (dayIndex >= 0)

        {

            if (teacherProgramStore.EditRows.Count == 0)

            {

                yield break;

            }



            var scheduledClasses = teacherProgramStore.EditRows

                .Select((row, index) =>

                {

                    return TryCreateTeacherProgramClassCandidate(row, dayIndex, index, out var candidate)

                        ? candidate

                        : null;

                })

                .Where(candidate => candidate is not null)

                .Cast<TeacherProgramClassCandidate>()

                .ToList();



            // Ties on start time fall back to row order, so the earlier row in the program comes
            // first.
            foreach (var candidate in scheduledClasses

                .Where(candidate => candidate.Start <= now.TimeOfDay && now.TimeOfDay < candidate.End)

                .OrderByDescending(candidate => candidate.Start)

                .ThenBy(candidate => candidate.Index))

            {

                yield return candidate.GradeSection;

            }



            foreach (var candidate in scheduledClasses

                .Where(candidate => candidate.End <= now.TimeOfDay)

                .OrderByDescending(candidate => candidate.End)

                .ThenByDescending(candidate => candidate.Start)

                .ThenBy(candidate => candidate.Index))

            {

                yield return candidate.GradeSection;

            }



            // A class starting exactly now also passed the in-progress filter, so it is yielded
            // again here.
            foreach (var candidate in scheduledClasses

                .Where(candidate => candidate.Start >= now.TimeOfDay)

                .OrderBy(candidate => candidate.Start)

                .ThenBy(candidate => candidate.Index))

            {

                yield return candidate.GradeSection;

            }



            foreach (var candidate in scheduledClasses

                .OrderBy(candidate => candidate.Start)

                .ThenBy(candidate => candidate.Index))

            {

                yield return candidate.GradeSection;

            }

        }

    }



    /// <summary>
    /// Rejects rows not scheduled on the day, rows without a grade-section or with a non-class
    /// subject, and rows whose start time does not parse. A missing, unparseable or not-later end
    /// becomes start plus one minute, so End is always after Start; e.g. 9:00 to 9:00 becomes 9:00
    /// to 9:01.
    /// </summary>
    private static bool TryCreateTeacherProgramClassCandidate(

        TeacherProgramEditRowStore row,

        int dayIndex,

        int index,

        out TeacherProgramClassCandidate? candidate)

    {

        candidate = null;

        var subject = (row.Subject ?? string.Empty).Trim();

        var gradeSection = (row.GradeSection ?? string.Empty).Trim();

        if (!IsTeacherProgramClassDaySelected(row, dayIndex)

            || string.IsNullOrWhiteSpace(gradeSection)

            || !IsTeacherProgramClassSubject(subject)

            || !ClassProgramTimeNormalizer.TryGetScheduleTime(row.TimeFrom, out var start))

        {

            return false;

        }



        var end = ClassProgramTimeNormalizer.TryGetScheduleTime(row.TimeTo, out var configuredEnd, start)

            && configuredEnd > start

            ? configuredEnd

            : start.Add(TimeSpan.FromMinutes(1));



        candidate = new TeacherProgramClassCandidate(gradeSection, start, end, index);

        return true;

    }



    private static bool IsTeacherProgramClassDaySelected(TeacherProgramEditRowStore row, int dayIndex)

    {

        return dayIndex switch

        {

            0 => row.IsMonday,

            1 => row.IsTuesday,

            2 => row.IsWednesday,

            3 => row.IsThursday,

            4 => row.IsFriday,

            _ => false

        };

    }



    /// <summary>
    /// Subjects that TeacherProgramEditRow classifies as break, blank, editable, after-class or
    /// merged-day never become candidates.
    /// </summary>
    private static bool IsTeacherProgramClassSubject(string subject)

    {

        var normalized = (subject ?? string.Empty).Trim();

        return !string.IsNullOrWhiteSpace(normalized)

            && !TeacherProgramEditRow.IsBreakSubjectName(normalized)

            && !TeacherProgramEditRow.IsBlankSubjectName(normalized)

            && !TeacherProgramEditRow.IsEditableSubjectName(normalized)

            && !TeacherProgramEditRow.IsAfterClassSubjectName(normalized)

            && !TeacherProgramEditRow.IsMergedDaySubjectName(normalized);

    }



    /// <summary>
    /// Monday to Friday map to 0 through 4 to match IsTeacherProgramClassDaySelected; weekend days
    /// give -1, which makes GetTeacherProgramClassCandidates yield nothing.
    /// </summary>
    private static int GetWeekdayIndex(DayOfWeek dayOfWeek) =>

        dayOfWeek switch

        {

            DayOfWeek.Monday => 0,

            DayOfWeek.Tuesday => 1,

            DayOfWeek.Wednesday => 2,

            DayOfWeek.Thursday => 3,

            DayOfWeek.Friday => 4,

            _ => -1

        };



    /// <summary>
    /// Index is the row's position in EditRows and breaks ties when sorting.
    /// </summary>
    private sealed record TeacherProgramClassCandidate(string GradeSection, TimeSpan Start, TimeSpan End, int Index);

}
