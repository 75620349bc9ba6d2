/*
 * Backs the Tools page. It keeps the referral-credit tool cards, decides which classroom tools
 * show for the search text, and supplies student lists and class choices to the picker, seat-plan
 * and certificate tools. Credits come from OnlineActivationService, and any change to
 * ReferralCredits reruns the lock state of every card. Student data is read from two optional
 * MainViewModel instances, each tried in a fixed fallback order. The default class is chosen by
 * matching the current user's stored teacher program against the current weekday and time.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using CyreDor.Application.Collections;
using CyreDor.Application.Services;
using CyreDor.Core.Models;

namespace CyreDor.Application.ViewModels;

public partial class ToolsViewModel : ObservableObject
{
    /// <summary>
    /// Shown to the page through CreditsPerInstall; the class itself never adds these credits.
    /// </summary>
    private const int CreditsPerSuccessfulInstall = 10;
    /// <summary>
    /// The price of each scanner card, also exposed as HighestToolCreditsRequired.
    /// </summary>
    private const int ScannerCreditsRequired = 20;

    /// <summary>
    /// Advisory-side source, used for the seat plan, the certificate quarters and as the last
    /// fallback for picker students.
    /// </summary>
    private readonly MainViewModel? _mainViewModel;
    /// <summary>
    /// Class-record source, tried first for picker students, class options and labels. Either field
    /// may be null, and every reader copes with that.
    /// </summary>
    private readonly MainViewModel? _classRecordViewModel;

    public string PageTitle => "Tools";
    public ObservableCollection<ToolDownloadCard> ToolCards { get; } = new();

    /// <summary>
    /// The generated ReferralCredits setter calls OnReferralCreditsChanged, so each assignment
    /// refreshes the card states.
    /// </summary>
    [ObservableProperty]
    private int referralCredits;

    [ObservableProperty]
    private string referralStatus = "Each successful registration from your referral earns 10 credits. You also earn 20 credits when that referred user upgrades to Premium Account.";

    /// <summary>
    /// Both view models are optional. The credit snapshot is applied only when it is positive, so
    /// zero or negative values leave credits at 0.
    /// </summary>
    public ToolsViewModel(MainViewModel? mainViewModel = null, MainViewModel? classRecordViewModel = null)
    {
        _mainViewModel = mainViewModel;
        _classRecordViewModel = classRecordViewModel;
        var referralSnapshot = OnlineActivationService.GetReferralCreditSnapshot();
        if (referralSnapshot.ReferralCredits > 0)
        {
            ReferralCredits = referralSnapshot.ReferralCredits;
        }

        // Each scanner card costs ScannerCreditsRequired credits, has no download URL and points
        // at a payment page for those who would rather pay.
        ToolCards.Add(new ToolDownloadCard(
            "Attendance Scanner",
            "Unlock the Attendance Scanner inside Teacher's Mobile CyreDor.",
            "20 credits",
            "AS",
            "#1E88A8",
            string.Empty,
            "https://portal.example/pay/index.html?tool=attendance-scanner",
            ScannerCreditsRequired,
            "Pay PHP 200",
            hasDownloadUrl: true));
        ToolCards.Add(new ToolDownloadCard(
            "Automatic Checker Scanner",
            "Unlock the Automatic Checker Scanner inside Teacher's Mobile CyreDor.",
            "20 credits",
            "AC",
            "#7C5CFA",
            string.Empty,
            "https://portal.example/pay/index.html?tool=automatic-checker-scanner",
            ScannerCreditsRequired,
            "Pay PHP 200",
            hasDownloadUrl: true));
        // The mobile app card passes 0 credits, so it does not depend on referral credits.
        ToolCards.Add(new ToolDownloadCard(
            "Teacher's Mobile CyreDor",
            "Download the mobile app and sign in using the same CyreDor username and password from Windows. Attendance Scanner and Automatic Checker Scanner stay locked until unlocked from this Tools page.",
            "Ready for download",
            "MG",
            "#D97706",
            "https://portal.example/cyredor/tools/TeacherMobileCyreDor.apk?v=20260619-152113",
            string.Empty,
            0,
            string.Empty,
            false,
            true,
            "https://portal.example/cyredor/"));
    }

    /// <summary>
    /// Recomputes each card from its own flags; UpdateToolCardLockState does not compare the credit
    /// total with the card's price.
    /// </summary>
    partial void OnReferralCreditsChanged(int value)
    {
        foreach (var card in ToolCards)
        {
            UpdateToolCardLockState(card);
        }
    }

    /// <summary>
    /// Setting IsGridLayout also raises IsListLayout, so both bindings update.
    /// </summary>
    [RelayCommand]
    private void UseGridLayout()
    {
        IsGridLayout = true;
    }

    [RelayCommand]
    private void UseListLayout()
    {
        IsGridLayout = false;
    }

    /// <summary>
    /// Hand-written, unlike the generated properties, because every change must re-raise all the
    /// tool visibility flags.
    /// </summary>
    public string SearchText
    {
        get => searchText;
        set
        {
            if (SetProperty(ref searchText, value))
            {
                OnToolSearchChanged();
            }
        }
    }

    /// <summary>
    /// Each Is…Visible flag passes the tool's texts to MatchesTool. A match on any of them keeps
    /// the tool shown.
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

    public bool IsBingoVisible => MatchesTool(
        "Bingo",
        "Shared grid",
        "Point System groups",
        "patterns classroom game");

    public bool IsTreasureHuntingVisible => MatchesTool(
        "Treasure Hunting",
        "Reveal hidden treasures on a classroom map and collect points for your team.",
        "treasure hunt teams game classroom");

    public bool IsQuizMakerVisible => MatchesTool(
        "Quiz Maker",
        "Create a timed quiz with one question per slide.",
        "questions slideshow classroom timer");

    public bool IsQuizBeeVisible => MatchesTool(
        "Quiz Bee",
        "Host multiple-choice questions and receive team answers over Bluetooth.",
        "quiz questions choices team phone bluetooth");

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
    /// Computed from static services with no change notice of its own, so callers must run
    /// RefreshPremiumToolBadges after login or activation changes.
    /// </summary>
    public bool ShowPremiumToolBadges =>
        !LoginSecurityService.IsCurrentUserAdmin &&
        !OnlineActivationService.IsActivated;

    public void RefreshPremiumToolBadges()
    {
        OnPropertyChanged(nameof(ShowPremiumToolBadges));
    }

    private bool isGridLayout = true;
    private string searchText = string.Empty;

    /// <summary>
    /// Grid and list are two views of one field; IsListLayout is always its negation.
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

    /// <summary>
    /// Raises each of the twelve Is…Visible flags, because each is computed and has no backing
    /// field that could raise its own notice.
    /// </summary>
    private void OnToolSearchChanged()
    {
        OnPropertyChanged(nameof(IsRandomPickerVisible));
        OnPropertyChanged(nameof(IsGroupMakerVisible));
        OnPropertyChanged(nameof(IsPointSystemVisible));
        OnPropertyChanged(nameof(IsBingoVisible));
        OnPropertyChanged(nameof(IsTreasureHuntingVisible));
        OnPropertyChanged(nameof(IsQuizMakerVisible));
        OnPropertyChanged(nameof(IsQuizBeeVisible));
        OnPropertyChanged(nameof(IsOralRecitationVisible));
        OnPropertyChanged(nameof(IsTimerVisible));
        OnPropertyChanged(nameof(IsSeatPlanVisible));
        OnPropertyChanged(nameof(IsPowerPointVisible));
        OnPropertyChanged(nameof(IsCertificateMakerVisible));
    }

    /// <summary>
    /// A blank search shows every tool. Otherwise the trimmed query is matched as a
    /// case-insensitive substring of any argument. For example, "  quiz " becomes "quiz" and
    /// matches Quiz Maker, Quiz Bee and Oral Recitation's keywords.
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
    /// Names come already trimmed and deduplicated by ReadStudents.
    /// </summary>
    public IReadOnlyList<string> GetRandomPickerStudentNames()
    {
        return ReadStudentNames(GetRandomPickerStudents());
    }

    /// <summary>
    /// Only terms 1 to 3 map to a quarter view. Any other number, or a missing advisory view, gives
    /// an empty list.
    /// </summary>
    public IReadOnlyList<CertificateEligibleLearner> GetCertificateEligibleLearners(int termNumber)
    {
        var quarter = termNumber switch
        {
            1 => _mainViewModel?.Q1View,
            2 => _mainViewModel?.Q2View,
            3 => _mainViewModel?.Q3View,
            _ => null
        };

        return quarter?.GetCertificateEligibleLearners() ?? Array.Empty<CertificateEligibleLearner>();
    }

    public string GetCertificateAdvisoryClassName()
    {
        return _mainViewModel?.PageSubtitle ?? "Advisory Class";
    }

    /// <summary>
    /// Fallback order: current class-record students, then configured class students, then advisory
    /// current students, then all advisory students. The first non-empty list wins.
    /// </summary>
    private IReadOnlyList<Student> GetRandomPickerStudents()
    {
        var classRecordStudents = ReadStudents(_classRecordViewModel?.CurrentClassRecordStudents);
        if (classRecordStudents.Count > 0)
        {
            return classRecordStudents;
        }

        var configuredClassStudents = ReadStudents(_classRecordViewModel?.Students);
        if (configuredClassStudents.Count > 0)
        {
            return configuredClassStudents;
        }

        var advisoryStudents = ReadStudents(_mainViewModel?.CurrentClassRecordStudents);
        return advisoryStudents.Count > 0 ? advisoryStudents : ReadStudents(_mainViewModel?.Students);
    }

    /// <summary>
    /// Prefers one option per configured class record that has students. Otherwise it wraps the
    /// fallback students in a single option under GetRandomPickerClassLabel. With no students at
    /// all it returns an empty list.
    /// </summary>
    public IReadOnlyList<RandomPickerClassOption> GetRandomPickerClassOptions()
    {
        var classOptions = BuildClassOptions(_classRecordViewModel);
        if (classOptions.Count > 0)
        {
            return classOptions;
        }

        var students = GetRandomPickerStudents();
        return students.Count == 0
            ? Array.Empty<RandomPickerClassOption>()
            : [CreateRandomPickerClassOption(GetRandomPickerClassLabel(), students)];
    }

    /// <summary>
    /// Tries schedule candidates in priority order and returns the first one the matcher accepts.
    /// It gives null when there are no options, no weekday schedule or no match.
    /// </summary>
    public string? GetTeacherProgramDefaultClassName()
    {
        var classOptions = GetRandomPickerClassOptions();
        if (classOptions.Count == 0)
        {
            return null;
        }

        // Uses the local clock, so the result depends on when this runs.
        foreach (var candidate in GetTeacherProgramClassCandidates(DateTime.Now))
        {
            if (RandomPickerClassOptionMatcher.TryFindPreferredClassOption(classOptions, candidate, out var option))
            {
                return option.ClassName;
            }
        }

        return null;
    }

    public IReadOnlyList<RandomPickerClassOption> GetSeatPlanClassOptions()
    {
        // Takes the advisory snapshot when one is available and otherwise all advisory students.
        // There is no fallback to the class-record view.
        var students = ReadStudents(_mainViewModel?.CreateAdvisoryStudentSnapshot() ?? _mainViewModel?.Students);
        if (students.Count == 0)
        {
            return Array.Empty<RandomPickerClassOption>();
        }

        // A subtitle that normalizes to empty falls back to "Advisory Class".
        var className = NormalizePickerClassLabel(_mainViewModel?.PageSubtitle);
        return
        [
            CreateRandomPickerClassOption(
                string.IsNullOrWhiteSpace(className) ? "Advisory Class" : className,
                students)
        ];
    }

    /// <summary>
    /// Prefers the class-record subtitle, then the advisory subtitle, then a fixed title.
    /// Placeholder subtitles count as empty.
    /// </summary>
    public string GetRandomPickerClassLabel()
    {
        var classRecordLabel = NormalizePickerClassLabel(_classRecordViewModel?.PageSubtitle);
        if (!string.IsNullOrWhiteSpace(classRecordLabel))
        {
            return classRecordLabel;
        }

        var advisoryLabel = NormalizePickerClassLabel(_mainViewModel?.PageSubtitle);
        return string.IsNullOrWhiteSpace(advisoryLabel) ? "Student Random Picker" : advisoryLabel;
    }

    /// <summary>
    /// Reads the snapshot again on each get, so a server code replaces the local hash-based code as
    /// soon as one exists. Server codes are trimmed and uppercased.
    /// </summary>
    public string ReferralCode
    {
        get
        {
            var serverReferralCode = OnlineActivationService.GetReferralCreditSnapshot().ReferralCode;
            if (!string.IsNullOrWhiteSpace(serverReferralCode))
            {
                return serverReferralCode.Trim().ToUpperInvariant();
            }

            return BuildReferralCode();
        }
    }

    /// <summary>
    /// Recomputed from ReferralCode on each read; RefreshReferralCreditsAsync raises its change
    /// notice.
    /// </summary>
    public string ReferralLink => $"https://portal.example/?ref={ReferralCode}";

    /// <summary>
    /// Lines joined with the platform newline, with empty strings giving blank lines. The referral
    /// link is filled in at read time.
    /// </summary>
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
    public int HighestToolCreditsRequired => ScannerCreditsRequired;

    /// <summary>
    /// After the server refresh it assigns credits, which also refreshes the cards, and raises the
    /// code-derived properties because the server may now supply a code.
    /// </summary>
    public async Task RefreshReferralCreditsAsync()
    {
        var snapshot = await OnlineActivationService.RefreshReferralCreditSnapshotAsync();
        ReferralCredits = snapshot.ReferralCredits;
        OnPropertyChanged(nameof(ReferralCode));
        OnPropertyChanged(nameof(ReferralLink));
        OnPropertyChanged(nameof(ReferralShareScript));
    }

    /// <summary>
    /// Checks run in order. Cards that are free or already unlocked succeed with no message. A
    /// local balance below the price fails before any server call. Otherwise the server spend
    /// decides the outcome.
    /// </summary>
    public async Task<(bool Success, string Message)> TryUnlockWithCreditsAsync(ToolDownloadCard card)
    {
        if (!card.IsCreditLocked || card.IsUnlocked)
        {
            return (true, string.Empty);
        }

        if (ReferralCredits < card.CreditsRequired)
        {
            return (false, $"You need {card.CreditsRequired} credits to unlock {card.Title}. Current credits: {ReferralCredits}.");
        }

        var spendResult = await OnlineActivationService.SpendReferralCreditsAsync(card.CreditsRequired, card.Title).ConfigureAwait(false);
        if (!spendResult.IsSuccessful)
        {
            return (false, spendResult.Message);
        }

        // Takes the balance returned by the server rather than subtracting locally. For example,
        // 35 credits minus a 20-credit scanner becomes whatever the server reports, normally 15.
        ReferralCredits = spendResult.CurrentCredits;
        card.IsUnlocked = true;
        // Called directly because ReferralCredits may be unchanged, in which case the change hook
        // would not fire.
        UpdateToolCardLockState(card);
        ReferralStatus = $"{card.Title} was unlocked using {card.CreditsRequired} credits.";

        return (true, $"{card.Title} was unlocked using {card.CreditsRequired} referral credits.");
    }

    /// <summary>
    /// Only credit-locked cards that are not unlocked are locked. An open card shows "Download" if
    /// it has a URL and "Unlocked" if not.
    /// </summary>
    private void UpdateToolCardLockState(ToolDownloadCard card)
    {
        card.IsLocked = card.IsCreditLocked && !card.IsUnlocked;
        card.ButtonText = card.IsLocked ? "Locked" : card.HasDownloadUrl ? "Download" : "Unlocked";
        card.StatusText = card.IsLocked ? card.LockedStatusText : "Unlocked";
    }

    /// <summary>
    /// Hashes the trimmed, uppercased username, or the machine name when there is no user, with
    /// SHA-256. It keeps the first 8 uppercase hex characters, so the same user always gets the
    /// same code.
    /// </summary>
    private static string BuildReferralCode()
    {
        var user = LoginSecurityService.CurrentUser;
        var source = string.IsNullOrWhiteSpace(user?.Username) ? Environment.MachineName : user.Username;
        var bytes = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(source.Trim().ToUpperInvariant()));
        return Convert.ToHexString(bytes)[..8];
    }

    private static List<string> ReadStudentNames(IEnumerable<Student>? students)
    {
        return ReadStudents(students)
            .Select(student => student.Name.Trim())
            .ToList();
    }

    /// <summary>
    /// Drops blank names and keeps the first student for each trimmed name, compared
    /// case-insensitively. For example, "Ana" and " ana " yield one entry. Null input gives an
    /// empty list.
    /// </summary>
    private static List<Student> ReadStudents(IEnumerable<Student>? students)
    {
        if (students == null)
        {
            return new List<Student>();
        }

        return students
            .Where(student => !string.IsNullOrWhiteSpace(student.Name))
            .GroupBy(student => student.Name.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();
    }

    /// <summary>
    /// Runs ReadStudents again so the dictionary keys are unique under the same case-insensitive
    /// comparer. A repeated name would make ToDictionary throw.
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
    /// Class entries and GetClassRecordStudentsForPicker share an index. Classes with no named
    /// students are skipped, so options may be fewer than entries.
    /// </summary>
    private static List<RandomPickerClassOption> BuildClassOptions(MainViewModel? viewModel)
    {
        if (viewModel?.ConfiguredClassRecordEntries == null || viewModel.ConfiguredClassRecordEntries.Count == 0)
        {
            return new List<RandomPickerClassOption>();
        }

        var options = new List<RandomPickerClassOption>();
        for (var index = 0; index < viewModel.ConfiguredClassRecordEntries.Count; index++)
        {
            var students = ReadStudents(viewModel.GetClassRecordStudentsForPicker(index));
            if (students.Count == 0)
            {
                continue;
            }

            var entry = viewModel.ConfiguredClassRecordEntries[index];
            var label = BuildClassOptionLabel(entry);
            options.Add(CreateRandomPickerClassOption(label, students, entry.SubjectName));
        }

        return options;
    }

    /// <summary>
    /// Prefixes a bare grade, so grade "7" with section "Rizal" becomes "Grade 7 - Rizal". With no
    /// section only the grade is used. With both empty it falls back to DisplayTitle.
    /// </summary>
    private static string BuildClassOptionLabel(ClassRecordEntry entry)
    {
        var grade = (entry.GradeLevel ?? string.Empty).Trim();
        var section = (entry.SectionName ?? string.Empty).Trim();

        if (!string.IsNullOrWhiteSpace(grade) && !grade.StartsWith("Grade", StringComparison.OrdinalIgnoreCase))
        {
            grade = "Grade " + grade;
        }

        if (string.IsNullOrWhiteSpace(grade) && string.IsNullOrWhiteSpace(section))
        {
            return entry.DisplayTitle;
        }

        return string.IsNullOrWhiteSpace(section) ? grade : $"{grade} - {section}";
    }

    /// <summary>
    /// A blank label, or one containing both "-" and "Not Set" such as "Grade - Not Set", gives an
    /// empty string. Callers then use their own default.
    /// </summary>
    private static string NormalizePickerClassLabel(string? label)
    {
        return string.IsNullOrWhiteSpace(label) || (label.Contains("-", StringComparison.OrdinalIgnoreCase) && label.Contains("Not Set", StringComparison.OrdinalIgnoreCase))
            ? string.Empty
            : label.Trim();
    }

    /// <summary>
    /// Index keeps the row order, so ties in time sort back into schedule order.
    /// </summary>
    private sealed record TeacherProgramClassCandidate(string GradeSection, TimeSpan Start, TimeSpan End, int Index);

    /// <summary>
    /// Lazy sequence that yields nothing on weekends or for an empty schedule. At 9:30 with A 8–9,
    /// B 9–10 and C 10–11, it yields B (ongoing), then A (ended, latest end first), then C
    /// (upcoming, earliest first), then A, B, C by start time.
    /// </summary>
    private static IEnumerable<string> GetTeacherProgramClassCandidates(DateTime now)
    {
        var store = TeacherProgramStoreService.LoadForCurrentUser();
        var dayIndex = GetWeekdayIndex(now.DayOfWeek);
        if (dayIndex >= 0)
        {
            if (store.EditRows.Count == 0)
            {
                yield break;
            }

            var scheduledClasses = store.EditRows
                .Select((row, index) => TryCreateTeacherProgramClassCandidate(row, dayIndex, index, out var candidate) ? candidate : null)
                .Where(candidate => candidate != null)
                .Cast<TeacherProgramClassCandidate>()
                .ToList();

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

            // Uses >=, so a class starting exactly now appears both as ongoing and as upcoming.
            foreach (var candidate in scheduledClasses
                .Where(candidate => candidate.Start >= now.TimeOfDay)
                .OrderBy(candidate => candidate.Start)
                .ThenBy(candidate => candidate.Index))
            {
                yield return candidate.GradeSection;
            }

            // A final pass over every scheduled class, so that a class which fit none of the
            // earlier windows is still offered.
            foreach (var candidate in scheduledClasses
                .OrderBy(candidate => candidate.Start)
                .ThenBy(candidate => candidate.Index))
            {
                yield return candidate.GradeSection;
            }
        }

    }

    /// <summary>
    /// Rejects rows that are off that day, have no grade-section, hold a non-class subject or have
    /// an unreadable start time. An end that cannot be read, or is not after the start, becomes
    /// start plus one minute, so 8:00 gives 8:01.
    /// </summary>
    private static bool TryCreateTeacherProgramClassCandidate(TeacherProgramEditRowStore row, int dayIndex, int index, out TeacherProgramClassCandidate? candidate)
    {
        candidate = null;
        var gradeSection = (row.GradeSection ?? string.Empty).Trim();
        var subject = (row.Subject ?? string.Empty).Trim();
        if (!IsTeacherProgramClassDaySelected(row, dayIndex) ||
            string.IsNullOrWhiteSpace(gradeSection) ||
            !IsTeacherProgramClassSubject(subject) ||
            !ClassProgramTimeNormalizer.TryGetScheduleTime(row.TimeFrom, out var start))
        {
            return false;
        }

        var end = ClassProgramTimeNormalizer.TryGetScheduleTime(row.TimeTo, out var parsedEnd, start) && parsedEnd > start
            ? parsedEnd
            : start.Add(TimeSpan.FromMinutes(1));
        candidate = new TeacherProgramClassCandidate(gradeSection, start, end, index);
        return true;
    }

    /// <summary>
    /// The index follows GetWeekdayIndex. Any value outside 0 to 4 counts as not scheduled.
    /// </summary>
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
    /// Excludes blank subjects and the break, blank, editable, after-class and merged-day names
    /// recognized by TeacherProgramEditRow.
    /// </summary>
    private static bool IsTeacherProgramClassSubject(string subject)
    {
        var normalized = (subject ?? string.Empty).Trim();
        return !string.IsNullOrWhiteSpace(normalized) &&
            !TeacherProgramEditRow.IsBreakSubjectName(normalized) &&
            !TeacherProgramEditRow.IsBlankSubjectName(normalized) &&
            !TeacherProgramEditRow.IsEditableSubjectName(normalized) &&
            !TeacherProgramEditRow.IsAfterClassSubjectName(normalized) &&
            !TeacherProgramEditRow.IsMergedDaySubjectName(normalized);
    }

    /// <summary>
    /// Maps Monday to Friday onto 0 to 4 and weekends onto -1, which stops candidate generation.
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
}
