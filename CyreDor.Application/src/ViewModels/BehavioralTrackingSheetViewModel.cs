/*
 * Backs the behavioral tracking sheet screen. It holds the fixed sheet layout (offense sections,
 * frequency columns and notes), a flat list of offense records shown grouped by learner, a
 * date-picker calendar, a searchable behavior list and per-learner observed-values ratings. Every
 * change to Records rebuilds GroupedRecords and, outside of loading, writes the records and custom
 * behaviors through BehavioralTrackingRecordStoreService. Learner names come from the
 * MainViewModel's advisory roster and are rebuilt when it raises AdvisoryStudentRosterChanged. The
 * Word template is only ever copied, either to a per-user working copy that is then opened or to a
 * path the user picks.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Application.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using System.Windows;

namespace CyreDor.Application.ViewModels;

public partial class BehavioralTrackingSheetViewModel : ObservableObject
{
    /// <summary>
    /// Template file name, used for the bundled path, the working copy path and the default save
    /// name.
    /// </summary>
    private const string TemplateFileName = "Behavioral-Tracking-Sheet.docx";
    /// <summary>
    /// 7 core-value rows times 3 terms; the rating for row r and 0-based term t sits at index r * 3
    /// + t, so row 5, term 2 is index 17.
    /// </summary>
    private const int ObservedValuesRatingCellCount = 21;
    /// <summary>
    /// Rating given to every new cell, and used in place of blank cells when ratings are read.
    /// </summary>
    private const string DefaultObservedValuesRating = "AO";
    /// <summary>
    /// Cycle order used by StepObservedValuesRating; stepping past the last option wraps to the
    /// first, and stepping back from the first wraps to the last.
    /// </summary>
    private static readonly string[] ObservedValuesRatingOptions = ["AO", "SO", "RO", "NO"];

    /// <summary>
    /// Null when built through the parameterless constructor; the learner list then stays empty and
    /// no roster event is subscribed.
    /// </summary>
    private readonly MainViewModel? mainViewModel;
    /// <summary>
    /// Set while LoadSavedRecords fills Records, so OnRecordsCollectionChanged does not write the
    /// store back while it is being read.
    /// </summary>
    private bool isRestoringRecords;

    public BehavioralTrackingSheetViewModel() : this(null) { }

    /// <summary>
    /// Ratings per learner, keyed by trimmed name and compared ignoring case, so names differing
    /// only in case share one set. Entries are created on first lookup and are kept in memory;
    /// SaveRecords does not write them.
    /// </summary>
    private readonly Dictionary<string, ObservableCollection<string>> observedValuesRatingsByLearner =
        new(StringComparer.CurrentCultureIgnoreCase);

    /// <summary>
    /// Shared set returned whenever no learner name is given, so edits made with no learner
    /// selected all land in this one set.
    /// </summary>
    private readonly ObservableCollection<string> fallbackObservedValuesRatings =
        CreateDefaultObservedValuesRatings();

    /// <summary>
    /// Fifteen column headers: Date, Time and Signature repeated five times, one triple for each
    /// entry in FrequencyGroups.
    /// </summary>
    public IReadOnlyList<BehavioralTrackingFrequencyColumn> FrequencyColumns { get; } =
    [
        new BehavioralTrackingFrequencyColumn("Date"),
        new BehavioralTrackingFrequencyColumn("Time"),
        new BehavioralTrackingFrequencyColumn("Signature"),
        new BehavioralTrackingFrequencyColumn("Date"),
        new BehavioralTrackingFrequencyColumn("Time"),
        new BehavioralTrackingFrequencyColumn("Signature"),
        new BehavioralTrackingFrequencyColumn("Date"),
        new BehavioralTrackingFrequencyColumn("Time"),
        new BehavioralTrackingFrequencyColumn("Signature"),
        new BehavioralTrackingFrequencyColumn("Date"),
        new BehavioralTrackingFrequencyColumn("Time"),
        new BehavioralTrackingFrequencyColumn("Signature"),
        new BehavioralTrackingFrequencyColumn("Date"),
        new BehavioralTrackingFrequencyColumn("Time"),
        new BehavioralTrackingFrequencyColumn("Signature")
    ];

    /// <summary>
    /// Five numbered groups, each spanning three consecutive FrequencyColumns.
    /// </summary>
    public IReadOnlyList<BehavioralTrackingFrequencyGroup> FrequencyGroups { get; } =
    [
        new BehavioralTrackingFrequencyGroup("1"),
        new BehavioralTrackingFrequencyGroup("2"),
        new BehavioralTrackingFrequencyGroup("3"),
        new BehavioralTrackingFrequencyGroup("4"),
        new BehavioralTrackingFrequencyGroup("5")
    ];

    /// <summary>
    /// Sheet content as four sections whose headings repeat, so each heading spans two consecutive
    /// sections. Category rows are headings only; the text of Item rows becomes the default
    /// behavior options through GetDefaultBehaviorOptions.
    /// </summary>
    public ObservableCollection<BehavioralTrackingSection> Sections { get; } =
    [
        new BehavioralTrackingSection("MAJOR OFFENSES",
        [
            BehavioralTrackingRow.Category("SUBSTANCE POSSESSION/USE/SELLING"),
            BehavioralTrackingRow.Item("Possession of cigarettes/e-cigarettes/vape"),
            BehavioralTrackingRow.Item("Possession of marijuana"),
            BehavioralTrackingRow.Item("Possession of shabu/party drugs and others"),
            BehavioralTrackingRow.Item("Possession/ bringing of alcoholic drinks"),
            BehavioralTrackingRow.Item("Use of cigarettes/e-cigarettes/vape"),
            BehavioralTrackingRow.Item("Use of marijuana"),
            BehavioralTrackingRow.Item("Use of shabu/party drugs and others"),
            BehavioralTrackingRow.Item("Intoxicated/ coming to school drunk"),
            BehavioralTrackingRow.Item("Selling of cigarettes/e-cigarettes/vape"),
            BehavioralTrackingRow.Item("Selling of marijuana"),
            BehavioralTrackingRow.Item("Selling of shabu/party drugs and others"),
            BehavioralTrackingRow.Item("Selling of Alcoholic drinks"),
            BehavioralTrackingRow.Item("Encouraging the use of prohibited substances"),
            BehavioralTrackingRow.Category("AGGRESSIVE/INTIMIDATING BEHAVIOR"),
            BehavioralTrackingRow.Item("Physical aggression (hitting, hair pulling, etc.)"),
            BehavioralTrackingRow.Item("Instigating a fight")
        ]),
        new BehavioralTrackingSection("MAJOR OFFENSES",
        [
            BehavioralTrackingRow.Item("Inflicting injury on others"),
            BehavioralTrackingRow.Item("Verbal threats/intimidation"),
            BehavioralTrackingRow.Item("Gang activity or display of gang affiliation"),
            BehavioralTrackingRow.Item("Possession of deadly weapon"),
            BehavioralTrackingRow.Item("Threating with weapon/deadly objects"),
            BehavioralTrackingRow.Category("SEXUAL HARASSMENT/MISCONDUCT"),
            BehavioralTrackingRow.Item("Malicious touching"),
            BehavioralTrackingRow.Item("Sexual comments or jokes"),
            BehavioralTrackingRow.Item("Showing of private parts"),
            BehavioralTrackingRow.Item("Lewd gestures or propositions"),
            BehavioralTrackingRow.Item("Sexually suggestive electronic messages"),
            BehavioralTrackingRow.Item("Bringing/watching pornographic materials"),
            BehavioralTrackingRow.Item("Bringing sexually suggestive objects"),
            BehavioralTrackingRow.Category("SELF HARMING/SUICIDAL TENDENCIES"),
            BehavioralTrackingRow.Item("Posting morbid contents in social media"),
            BehavioralTrackingRow.Item("Inflicting cuts in arms and other body parts especially near pulse"),
            BehavioralTrackingRow.Item("Encouraging/Talking/Hinting of suicide"),
            BehavioralTrackingRow.Item("Projecting self-harm (posting with a rope, blade, pill, etc.)"),
            BehavioralTrackingRow.Item("Showing signs of withdrawal"),
            BehavioralTrackingRow.Item("Other signs such as sad captions")
        ]),
        new BehavioralTrackingSection("GREATLY AFFECT OTHER STUDENTS",
        [
            BehavioralTrackingRow.Category("DESTRUCTIVE BEHAVIOR"),
            BehavioralTrackingRow.Item("Vandalizing in any part of the school campus"),
            BehavioralTrackingRow.Item("Deliberate destruction of school property"),
            BehavioralTrackingRow.Item("Damage to property as result of playfulness"),
            BehavioralTrackingRow.Item("Damaging to property during a fight"),
            BehavioralTrackingRow.Item("Throwing away one’s property"),
            BehavioralTrackingRow.Item("Damaging one’s property (Students and Teachers)"),
            BehavioralTrackingRow.Item("Stealing from the school/student/teacher"),
            BehavioralTrackingRow.Category("MORALLY DAMAGING BEHAVIOR"),
            BehavioralTrackingRow.Item("Verbal Bullying"),
            BehavioralTrackingRow.Item("Cyberbullying"),
            BehavioralTrackingRow.Item("Spreading libelous/malicious mischiefs")
        ]),
        new BehavioralTrackingSection("GREATLY AFFECT OTHER STUDENTS",
        [
            BehavioralTrackingRow.Category("DISRUPTIVE BEHAVIOR"),
            BehavioralTrackingRow.Item("Yelling in class or corridors"),
            BehavioralTrackingRow.Item("Talking excessively"),
            BehavioralTrackingRow.Item("Fidgeting/Moving around the classroom"),
            BehavioralTrackingRow.Item("Leaving class without permission"),
            BehavioralTrackingRow.Item("Throwing objects"),
            BehavioralTrackingRow.Item("Making unnecessary noise other than talking"),
            BehavioralTrackingRow.Category("DISRESPECTFUL BEHAVIOR"),
            BehavioralTrackingRow.Item("Disrespect of the Philippine Flag"),
            BehavioralTrackingRow.Item("Disrespect of the Philippine National Anthem"),
            BehavioralTrackingRow.Item("Disrespect to teachers"),
            BehavioralTrackingRow.Item("Discourtesy to school authority/ies"),
            BehavioralTrackingRow.Item("Insulting or name calling"),
            BehavioralTrackingRow.Item("Swearing or using vulgar language"),
            BehavioralTrackingRow.Item("Making offensive gestures"),
            BehavioralTrackingRow.Item("Defiance/Refusing to follow instructions"),
            BehavioralTrackingRow.Item("Mimicking a teacher or school authority/ies"),
            BehavioralTrackingRow.Category("DECEITFUL/DISHONEST BEHAVIOR"),
            BehavioralTrackingRow.Item("Copying another student’s test or assignment"),
            BehavioralTrackingRow.Item("Using cheat codes during exams"),
            BehavioralTrackingRow.Item("Submitting and owning someone’s work"),
            BehavioralTrackingRow.Item("Fabricating data or information"),
            BehavioralTrackingRow.Item("Tampering legal documents of the school")
        ])
    ];

    /// <summary>
    /// Fixed notes shown with the sheet.
    /// </summary>
    public IReadOnlyList<string> Notes { get; } =
    [
        "Immediate action must be taken when any of the behavior is observed or happened within the school campus.",
        "Inform the parents/legal guardian of the child immediately.",
        "Provide appropriate intervention to help and protect the child in distress/conflict.",
        "Seek for the assistance of proper authorities.",
        "Date and Time refers to the date and time the alarming/offensive behavior takes place.",
        "Signature refers to the signature of students/teacher who primarily witness the manifestation of alarming/offensive behavior."
    ];

    public string PageTitle => "Behavioral Tracking Sheet";

    public string PageSubtitle => "Open or save the adviser behavioral tracking sheet template.";

    public string TemplateName => TemplateFileName;

    [ObservableProperty]
    private bool isBehaviorDateCalendarOpen;

    [ObservableProperty]
    private bool isBehaviorSuggestionPopupOpen;

    [ObservableProperty]
    private bool isEntryFormVisible;

    [ObservableProperty]
    private BehavioralTrackingRecord? selectedRecord;

    [ObservableProperty]
    private BehavioralTrackingRecordGroup? selectedGroupedRecord;

    [ObservableProperty]
    private bool isObservedValuesEditing;

    /// <summary>
    /// Display names built from the advisory roster, deduplicated and sorted by
    /// RefreshStudentNameOptions.
    /// </summary>
    public ObservableCollection<string> StudentNameOptions { get; } = [];

    /// <summary>
    /// Full behavior list: sheet items first, then saved, record-derived and typed custom
    /// behaviors.
    /// </summary>
    public ObservableCollection<string> BehaviorOptions { get; } = [];

    /// <summary>
    /// Subset of BehaviorOptions shown in the suggestion popup, rebuilt by ApplyBehaviorFilter.
    /// </summary>
    public ObservableCollection<string> FilteredBehaviorOptions { get; } = [];

    /// <summary>
    /// Flat list of entries numbered 1..n in list order; any change runs
    /// OnRecordsCollectionChanged.
    /// </summary>
    public ObservableCollection<BehavioralTrackingRecord> Records { get; } = [];

    /// <summary>
    /// One row per learner, rebuilt from Records by RefreshGroupedRecords.
    /// </summary>
    public ObservableCollection<BehavioralTrackingRecordGroup> GroupedRecords { get; } = [];

    /// <summary>
    /// 42 day cells for the displayed month, filled by RefreshCalendarDays.
    /// </summary>
    public ObservableCollection<BehaviorCalendarDay> CalendarDays { get; } = [];

    /// <summary>
    /// Raised by hand from OnRecordsCollectionChanged and LoadSavedRecords, because it depends on
    /// Records.Count.
    /// </summary>
    public bool HasRecords => Records.Count > 0;

    public string CalendarMonthTitle => DisplayedCalendarMonth.ToString("MMMM yyyy", CultureInfo.CurrentCulture);

    public string EntryFormVisibilityActionLabel => IsEntryFormVisible ? "Hide Entry" : "Add Entry";

    public string ObservedValuesLearnerLabel => string.IsNullOrWhiteSpace(SelectedStudentName)
        ? "No learner selected"
        : SelectedStudentName;

    public string ObservedValuesEditActionLabel => IsObservedValuesEditing ? "Done" : "Edit";

    public bool IsObservedValuesTextReadOnly => !IsObservedValuesEditing;

    /// <summary>
    /// Not cached: each read looks up the current learner's collection.
    /// NotifyObservedLearnerNavigationChanged raises a change for this property so bindings switch
    /// to the new learner's set.
    /// </summary>
    public ObservableCollection<string> ObservedValuesRatings => GetObservedValuesRatingsForSelectedLearner();

    /// <summary>
    /// Returns a copy of the learner's ratings. The lookup still creates and stores a default set
    /// the first time a learner is seen.
    /// </summary>
    public IReadOnlyList<string> GetObservedValuesRatingsForLearner(string? learnerName) =>
        GetObservedValuesRatingsForLearnerName(learnerName).ToList();

    /// <summary>Rating for <paramref name="coreValueKey"/> and 0-based <paramref name="termIndex"/> (Q1=0, Q2=1, Q3=2). Blank cells count as "AO"; core values that span several rows join their distinct ratings with "/".</summary>
    public string GetObservedValuesRatingForLearner(string? learnerName, string coreValueKey, int termIndex)
    {
        // Only terms 0 to 2 exist per row; any other value gives an empty string rather than
        // reading a cell of a neighbouring row.
        if (termIndex is < 0 or > 2)
        {
            return string.Empty;
        }

        // An unknown key has no rows and yields an empty string.
        var rowIndexes = GetObservedValuesCoreValueRowIndexes(coreValueKey);
        if (rowIndexes.Length == 0)
        {
            return string.Empty;
        }

        var ratings = GetObservedValuesRatingsForLearnerName(learnerName);
        // Each row maps to cell row * 3 + termIndex. Example: "Makatao" with termIndex 1 reads
        // cells 7 and 10; if they hold "SO" and blank, the blank becomes "AO" and the result is
        // "SO/AO", while "SO" and "so" collapse to "SO". The joined order follows the row order.
        var ordered = rowIndexes
            .Select(rowIndex => rowIndex * 3 + termIndex)
            .Where(index => index >= 0 && index < ratings.Count)
            .Select(index => string.IsNullOrWhiteSpace(ratings[index])
                ? DefaultObservedValuesRating
                : ratings[index].Trim().ToUpperInvariant())
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // The zero case arises only when every index falls outside the list, because blanks were
        // already replaced with the default.
        return ordered.Count switch
        {
            0 => DefaultObservedValuesRating,
            1 => ordered[0],
            _ => string.Join("/", ordered)
        };
    }

    /// <summary>Statement text for a core value.  Single-row core values return just that sub-statement; multi-row core values return all sub-statements, one per line, so the label always reflects the full descriptor.</summary>
    public string GetObservedValuesStatement(string coreValueKey)
    {
        // A and B keys name one row and get that row's statement directly; plain keys give -1 and
        // fall through.
        var idx = GetObservedValuesSingleRowIndex(coreValueKey);
        if (idx >= 0)
        {
            // Returns the current property values, which the user can edit, not fixed text.
            return idx switch
            {
                0 => ObservedValuesStatementSpiritualBeliefs,
                1 => ObservedValuesStatementEthicalPrinciples,
                2 => ObservedValuesStatementIndividualDifferences,
                3 => ObservedValuesStatementSolidarity,
                4 => ObservedValuesStatementEnvironment,
                5 => ObservedValuesStatementFilipinoPride,
                6 => ObservedValuesStatementAppropriateBehavior,
                _ => string.Empty
            };
        }

        // Multi-row core value: return all sub-statements joined by a line break.
        var statements = GetObservedValuesBehaviorStatements(coreValueKey)
            .Select(statement => statement?.Trim())
            .Where(statement => !string.IsNullOrWhiteSpace(statement))
            .ToList();
        // Example: "MakaDiyos" gives the spiritual-beliefs and ethical-principles statements on
        // two lines; an unknown key gives an empty string.
        return string.Join(Environment.NewLine, statements);
    }

    public string GetObservedValuesCoreValueLabel(string? coreValueKey)
    {
        // A row key and its plain core-value key map to the same editable label. Any key not
        // listed, such as a B key for MakaKalikasan, gives an empty string.
        return coreValueKey switch
        {
            "MakaDiyosA" or "MakaDiyosB" => ObservedValuesCoreMakaDiyos,
            "MakataoA" or "MakataoB" => ObservedValuesCoreMakatao,
            "MakaKalikasanA" => ObservedValuesCoreMakaKalikasan,
            "MakabansaA" or "MakabansaB" => ObservedValuesCoreMakabansa,
            "MakaDiyos" => ObservedValuesCoreMakaDiyos,
            "Makatao" => ObservedValuesCoreMakatao,
            "MakaKalikasan" => ObservedValuesCoreMakaKalikasan,
            "Makabansa" => ObservedValuesCoreMakabansa,
            _ => string.Empty
        };
    }

    public IReadOnlyList<string> GetObservedValuesBehaviorStatements(string? coreValueKey)
    {
        // Handles plain keys only, so row keys like "MakaDiyosA" return an empty list here. The
        // statement order matches the row order in GetObservedValuesCoreValueRowIndexes.
        return coreValueKey switch
        {
            "MakaDiyos" => [ObservedValuesStatementSpiritualBeliefs, ObservedValuesStatementEthicalPrinciples],
            "Makatao" => [ObservedValuesStatementIndividualDifferences, ObservedValuesStatementSolidarity],
            "MakaKalikasan" => [ObservedValuesStatementEnvironment],
            "Makabansa" => [ObservedValuesStatementFilipinoPride, ObservedValuesStatementAppropriateBehavior],
            _ => Array.Empty<string>()
        };
    }

    /// <summary>
    /// Moves one cell of the selected learner's ratings one step through
    /// ObservedValuesRatingOptions.
    /// </summary>
    public void StepObservedValuesRating(int ratingIndex, int offset)
    {
        // Out-of-range cells and a zero offset are ignored.
        if (ratingIndex is < 0 or >= ObservedValuesRatingCellCount || offset == 0)
        {
            return;
        }

        var ratings = ObservedValuesRatings;
        // Guards against a collection shorter than the cell count.
        if (ratingIndex >= ratings.Count)
        {
            return;
        }

        var currentIndex = GetObservedValuesRatingIndex(ratings[ratingIndex]);
        // A value outside the four options, such as a blank, is reset to the default instead of
        // being stepped.
        if (currentIndex < 0)
        {
            ratings[ratingIndex] = DefaultObservedValuesRating;
            return;
        }

        // Only the sign is used, so any positive offset moves one step. Adding the option count
        // before the modulo keeps the index non-negative: from "AO" (0) with -1, (0 - 1 + 4) % 4 =
        // 3 gives "NO"; from "NO" with +1, (3 + 1 + 4) % 4 = 0 gives "AO".
        var direction = Math.Sign(offset);
        var nextIndex = (currentIndex + direction + ObservedValuesRatingOptions.Length) % ObservedValuesRatingOptions.Length;
        ratings[ratingIndex] = ObservedValuesRatingOptions[nextIndex];
    }

    [ObservableProperty]
    private string selectedStudentName = string.Empty;

    [ObservableProperty]
    private string selectedBehavior = string.Empty;

    [ObservableProperty]
    private DateTime selectedDate = DateTime.Today;

    /// <summary>
    /// This class only ever assigns first-of-month values, and AddMonths from the 1st stays on the
    /// 1st.
    /// </summary>
    [ObservableProperty]
    private DateTime displayedCalendarMonth = new(DateTime.Today.Year, DateTime.Today.Month, 1);

    [ObservableProperty]
    private string helperText = "Select a learner, choose an offensive/alarming behavior, set the date, then add it to the records table.";

    /// <summary>
    /// The core-value labels and statements below can be edited while IsObservedValuesEditing is
    /// on, and the getters above read their current values.
    /// </summary>
    [ObservableProperty]
    private string observedValuesCoreMakaDiyos = "1. Maka-Diyos";

    [ObservableProperty]
    private string observedValuesCoreMakatao = "2. Makatao";

    [ObservableProperty]
    private string observedValuesCoreMakaKalikasan = "3. Maka-Kalikasan";

    [ObservableProperty]
    private string observedValuesCoreMakabansa = "4. Makabansa";

    [ObservableProperty]
    private string observedValuesStatementSpiritualBeliefs = "Expresses one's spiritual beliefs while respecting the spiritual beliefs of others";

    [ObservableProperty]
    private string observedValuesStatementEthicalPrinciples = "Shows adherence to ethical principles by upholding truth";

    [ObservableProperty]
    private string observedValuesStatementIndividualDifferences = "Is sensitive to individual, social, cultural differences";

    [ObservableProperty]
    private string observedValuesStatementSolidarity = "Demonstrates contributions toward solidarity.";

    [ObservableProperty]
    private string observedValuesStatementEnvironment = "Cares for the environment and utilizes resources wisely, judiciously, and economically";

    [ObservableProperty]
    private string observedValuesStatementFilipinoPride = "Demonstrates pride in being a Filipino; exercises the rights and responsibilities of a Filipino citizen";

    [ObservableProperty]
    private string observedValuesStatementAppropriateBehavior = "Demonstrates appropriate behavior in carrying out activities in the school, community, and country";

    /// <summary>
    /// Order matters. Behavior options are built before records load. Records load before the
    /// CollectionChanged handler is attached, so loading never triggers a save. Learner names come
    /// last so a first learner can be selected.
    /// </summary>
    public BehavioralTrackingSheetViewModel(MainViewModel? mainViewModel)
    {
        this.mainViewModel = mainViewModel;
        RefreshBehaviorOptions();
        LoadSavedRecords();
        Records.CollectionChanged += OnRecordsCollectionChanged;
        RefreshStudentNameOptions();
        RefreshCalendarDays();

        // Keeps the learner dropdown in step with roster changes raised by the main view model.
        if (this.mainViewModel != null) this.mainViewModel.AdvisoryStudentRosterChanged += OnAdvisoryStudentRosterChanged;
    }

    [RelayCommand]
    private void OpenTemplate()
    {
        // Uses the bundled template beside the application; without it nothing is opened.
        var templatePath = GetTemplatePath();
        if (!File.Exists(templatePath))
        {
            ShowMissingTemplateMessage();
            return;
        }

        try
        {
            // The template is copied over the per-user working copy each time, so any earlier
            // edits in that copy are replaced by the blank template.
            var workingCopyPath = GetWorkingCopyPath();
            Directory.CreateDirectory(Path.GetDirectoryName(workingCopyPath) ?? AppContext.BaseDirectory);
            File.Copy(templatePath, workingCopyPath, true);

            // Shell execute opens the document with whichever application the system associates
            // with .docx files.
            Process.Start(new ProcessStartInfo(workingCopyPath)
            {
                UseShellExecute = true
            });

            HelperText = "Opened a fresh working copy of the behavioral tracking sheet.";
        }
        catch (IOException)
        {
            // File.Copy throws IOException when the destination is locked, which is reported as
            // the file being in use by another app.
            AppMessageBox.Show(
                "The behavioral tracking sheet is currently open or locked by another app. Please close it, then try again.",
                "Template In Use",
                MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            // Any other failure, such as no associated application, is reported with its message.
            AppMessageBox.Show(
                $"Unable to open the behavioral tracking sheet: {ex.Message}",
                "Open Failed",
                MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private void SaveCopy()
    {
        var templatePath = GetTemplatePath();
        if (!File.Exists(templatePath))
        {
            ShowMissingTemplateMessage();
            return;
        }

        // Saves a copy of the blank template; the records in this view are not written into it.
        var dialog = new SaveFileDialog
        {
            Title = "Save Behavioral Tracking Sheet",
            Filter = "Word Document (*.docx)|*.docx",
            FileName = TemplateFileName,
            AddExtension = true,
            DefaultExt = ".docx"
        };

        // ShowDialog returns a nullable bool, so both cancel (false) and null end here.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // Overwrites any existing file at the chosen path.
            File.Copy(templatePath, dialog.FileName, true);
            HelperText = $"Saved a copy to {dialog.FileName}.";
            AppMessageBox.Show(
                "Behavioral Tracking Sheet saved successfully.",
                "Template Saved",
                MessageBoxImage.Information,
                detail: dialog.FileName);
        }
        catch (IOException)
        {
            AppMessageBox.Show(
                "The selected Word file is currently open or locked by another app. Please close it, then try again.",
                "Word File In Use",
                MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            AppMessageBox.Show(
                $"Unable to save the behavioral tracking sheet: {ex.Message}",
                "Save Failed",
                MessageBoxImage.Error);
        }
    }

    [RelayCommand(CanExecute = nameof(CanAddRecord))]
    private void AddRecord()
    {
        // Trims the selected or typed values, and the null coalescing covers a binding that pushes
        // null.
        var studentName = (SelectedStudentName ?? string.Empty).Trim();
        var behavior = (SelectedBehavior ?? string.Empty).Trim();

        if (string.IsNullOrWhiteSpace(studentName) || string.IsNullOrWhiteSpace(behavior))
        {
            HelperText = "Select a learner and an offensive/alarming behavior first.";
            return;
        }

        // The new number is Count + 1, which continues the 1..n sequence. The add raises
        // CollectionChanged, which regroups and saves.
        Records.Add(new BehavioralTrackingRecord(Records.Count + 1, studentName, behavior, SelectedDate));
        // A typed behavior that is not yet in the list becomes an option.
        AddCustomBehaviorOption(behavior);
        HelperText = $"{studentName} was added to the behavioral tracking records.";
        // Closes the form and its popups after a successful add.
        IsEntryFormVisible = false;
        IsBehaviorDateCalendarOpen = false;
        IsBehaviorSuggestionPopupOpen = false;
    }

    [RelayCommand(CanExecute = nameof(CanRemoveSelectedRecord))]
    private void RemoveSelectedRecord()
    {
        // The checked numbers are collected before any removal, because each RemoveAt raises
        // CollectionChanged and that rebuilds GroupedRecords and its detail rows.
        var selectedRecordNumbers = GroupedRecords
            .SelectMany(group => group.Details)
            .Where(detail => detail.IsSelected)
            .Select(detail => detail.RecordNumber)
            .ToHashSet();

        if (selectedRecordNumbers.Count == 0)
        {
            HelperText = "Check one or more behavioral record rows first.";
            return;
        }

        // Walks backwards so each removal does not shift the indexes still to be visited.
        for (var i = Records.Count - 1; i >= 0; i--)
        {
            if (selectedRecordNumbers.Contains(Records[i].Number))
            {
                Records.RemoveAt(i);
            }
        }

        // Closes the numbering gaps. Each replaced item raises CollectionChanged again, which
        // regroups and saves with the new numbers.
        RenumberRecords();
        RefreshGroupedRecords();
        SelectedRecord = null;
        SelectedGroupedRecord = null;
        HelperText = selectedRecordNumbers.Count == 1
            ? "Selected behavioral record removed."
            : $"{selectedRecordNumbers.Count} selected behavioral records removed.";
    }

    private bool CanAddRecord()
    {
        // Mirrors the check in AddRecord; OnSelectedStudentNameChanged and
        // OnSelectedBehaviorChanged re-evaluate it.
        return !string.IsNullOrWhiteSpace(SelectedStudentName) && !string.IsNullOrWhiteSpace(SelectedBehavior);
    }

    private bool CanRemoveSelectedRecord()
    {
        // Driven by the check boxes on detail rows; each group's SelectionChanged event
        // re-evaluates this.
        return GroupedRecords
            .SelectMany(group => group.Details)
            .Any(detail => detail.IsSelected);
    }

    private bool CanNavigateObservedLearner()
    {
        // With one learner, wrapping navigation would land on the same name.
        return StudentNameOptions.Count > 1;
    }

    [RelayCommand]
    private void ToggleObservedValuesEditing()
    {
        // Flipping the flag runs OnIsObservedValuesEditingChanged, which updates the button label
        // and the read-only state.
        IsObservedValuesEditing = !IsObservedValuesEditing;
        HelperText = IsObservedValuesEditing
            ? "Editing observed values labels and behavior statements."
            : "Observed values labels and behavior statements updated.";
    }

    [RelayCommand(CanExecute = nameof(CanNavigateObservedLearner))]
    private void PreviousObservedLearner()
    {
        NavigateObservedLearner(-1);
    }

    [RelayCommand(CanExecute = nameof(CanNavigateObservedLearner))]
    private void NextObservedLearner()
    {
        NavigateObservedLearner(1);
    }

    [RelayCommand]
    private void AddOffensiveBehavior()
    {
        // Two-step command: the first click opens the form with an empty behavior field, and the
        // next click adds the typed text.
        if (!IsEntryFormVisible)
        {
            IsEntryFormVisible = true;
            SelectedBehavior = string.Empty;
            IsBehaviorSuggestionPopupOpen = false;
            HelperText = "Type the offensive behavior in the behavior field, then click Add Offensive Behavior.";
            return;
        }

        var behavior = (SelectedBehavior ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(behavior))
        {
            HelperText = "Type an offensive/alarming behavior first.";
            IsBehaviorSuggestionPopupOpen = false;
            return;
        }

        // AddCustomBehaviorOption returns false for a duplicate that differs only in case.
        // Filtering on an exact match shows the whole list, so the popup then lists every option.
        if (!AddCustomBehaviorOption(behavior))
        {
            HelperText = $"{behavior} is already in the offensive behavior list.";
            ApplyBehaviorFilter(behavior);
            IsBehaviorSuggestionPopupOpen = true;
            return;
        }

        // Puts the trimmed text back into the field.
        SelectedBehavior = behavior;
        IsBehaviorSuggestionPopupOpen = false;
        HelperText = $"{behavior} was added to the offensive behavior list.";
        // Adding to BehaviorOptions does not touch Records, so the save is called directly to
        // store the new custom behavior.
        SaveRecords();
    }

    [RelayCommand]
    private void ToggleEntryFormVisibility()
    {
        // Hiding the form also closes its calendar and suggestion popups so they are not left
        // open.
        IsEntryFormVisible = !IsEntryFormVisible;
        if (!IsEntryFormVisible)
        {
            IsBehaviorDateCalendarOpen = false;
            IsBehaviorSuggestionPopupOpen = false;
        }
    }

    [RelayCommand]
    private void ToggleBehaviorDateCalendar()
    {
        // On opening, the calendar jumps to the selected date's month. The explicit refresh covers
        // the case where that month is already shown: the generated setter raises no change for an
        // equal value, so the month handler would not run.
        if (!IsBehaviorDateCalendarOpen)
        {
            DisplayedCalendarMonth = new DateTime(SelectedDate.Year, SelectedDate.Month, 1);
            RefreshCalendarDays();
        }

        IsBehaviorDateCalendarOpen = !IsBehaviorDateCalendarOpen;
    }

    [RelayCommand]
    private void PreviousCalendarMonth()
    {
        DisplayedCalendarMonth = DisplayedCalendarMonth.AddMonths(-1);
    }

    [RelayCommand]
    private void NextCalendarMonth()
    {
        DisplayedCalendarMonth = DisplayedCalendarMonth.AddMonths(1);
    }

    [RelayCommand]
    private void SelectCalendarDate(BehaviorCalendarDay? day)
    {
        if (day == null)
        {
            return;
        }

        // Both setters refresh the grid through their change handlers. Setting the month also
        // moves the view when a leading or trailing day from a neighbouring month is clicked.
        SelectedDate = day.Date;
        DisplayedCalendarMonth = new DateTime(day.Date.Year, day.Date.Month, 1);
        IsBehaviorDateCalendarOpen = false;
    }

    [RelayCommand]
    private void OpenBehaviorSuggestions()
    {
        // Filters on the current text before the popup is shown.
        ApplyBehaviorFilter(SelectedBehavior);
        IsBehaviorSuggestionPopupOpen = true;
    }

    [RelayCommand]
    private void ToggleBehaviorSuggestions()
    {
        ApplyBehaviorFilter(SelectedBehavior);
        IsBehaviorSuggestionPopupOpen = !IsBehaviorSuggestionPopupOpen;
    }

    [RelayCommand]
    private void SelectBehaviorOption(string? behavior)
    {
        // Blank options are ignored.
        if (string.IsNullOrWhiteSpace(behavior))
        {
            return;
        }

        SelectedBehavior = behavior;
        IsBehaviorSuggestionPopupOpen = false;
    }

    private void OnGroupedRecordSelectionChanged(object? sender, EventArgs e)
    {
        // Raised when a detail row's check box changes.
        RemoveSelectedRecordCommand.NotifyCanExecuteChanged();
    }

    private void OnRecordsCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Rebuilds the learner groups on every add, remove or replace, including each step of a
        // bulk removal or renumbering.
        RefreshGroupedRecords();
        OnPropertyChanged(nameof(HasRecords));
        if (!isRestoringRecords)
        {
            SaveRecords();
        }
    }

    private void OnAdvisoryStudentRosterChanged(object? sender, EventArgs e)
    {
        RefreshStudentNameOptions();
    }

    /// <summary>
    /// The selected learner drives both the add command and the observed-values panel.
    /// </summary>
    partial void OnSelectedStudentNameChanged(string value)
    {
        AddRecordCommand.NotifyCanExecuteChanged();
        NotifyObservedLearnerNavigationChanged();
    }

    partial void OnSelectedBehaviorChanged(string value)
    {
        // Typing in the behavior field narrows the suggestions on each change.
        ApplyBehaviorFilter(value);
        AddRecordCommand.NotifyCanExecuteChanged();
    }

    partial void OnSelectedDateChanged(DateTime value)
    {
        RefreshCalendarDays();
    }

    partial void OnDisplayedCalendarMonthChanged(DateTime value)
    {
        OnPropertyChanged(nameof(CalendarMonthTitle));
        RefreshCalendarDays();
    }

    partial void OnIsEntryFormVisibleChanged(bool value)
    {
        OnPropertyChanged(nameof(EntryFormVisibilityActionLabel));
    }

    partial void OnSelectedRecordChanged(BehavioralTrackingRecord? value)
    {
        RemoveSelectedRecordCommand.NotifyCanExecuteChanged();
    }

    partial void OnSelectedGroupedRecordChanged(BehavioralTrackingRecordGroup? value)
    {
        RemoveSelectedRecordCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsObservedValuesEditingChanged(bool value)
    {
        OnPropertyChanged(nameof(ObservedValuesEditActionLabel));
        OnPropertyChanged(nameof(IsObservedValuesTextReadOnly));
    }

    /// <summary>
    /// Rebuilds the learner list from the roster and the behavior list from the store.
    /// </summary>
    public void Refresh()
    {
        RefreshStudentNameOptions();
        RefreshBehaviorOptions();
    }

    private void RefreshStudentNameOptions()
    {
        // Kept before clearing so the choice can be restored if the learner is still listed.
        var previousSelection = SelectedStudentName;
        StudentNameOptions.Clear();

        if (mainViewModel != null)
        {
            // Builds a name from each roster row, drops blanks, merges duplicates ignoring case,
            // then sorts.
            foreach (var name in mainViewModel.AdvisoryStudentRows
                         .Select(BuildStudentDisplayName)
                         .Where(name => !string.IsNullOrWhiteSpace(name))
                         .Distinct(StringComparer.CurrentCultureIgnoreCase)
                         .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase))
            {
                StudentNameOptions.Add(name);
            }
        }

        if (StudentNameOptions.Count == 0)
        {
            HelperText = "Upload or add advisory learners first so names appear in the dropdown.";
            SelectedStudentName = string.Empty;
            NotifyObservedLearnerNavigationChanged();
            return;
        }

        // Contains uses the collection's default string equality, so a previous name that differs
        // only in case falls back to the first learner.
        SelectedStudentName = StudentNameOptions.Contains(previousSelection)
            ? previousSelection
            : StudentNameOptions[0];

        NotifyObservedLearnerNavigationChanged();
    }

    /// <summary>Moves the Observed Values learner selection by <paramref name="offset"/> (-1 = previous, +1 = next), wrapping around the ends of the advisory learner list.</summary>
    private void NavigateObservedLearner(int offset)
    {
        if (StudentNameOptions.Count == 0)
        {
            return;
        }

        // A name not in the list resolves to index 0, so navigation continues from the start.
        var currentIndex = GetSelectedStudentIndex();
        if (currentIndex < 0)
        {
            currentIndex = 0;
        }

        // Wraps around: with 3 names at index 0, offset -1 gives (0 - 1 + 3) % 3 = 2, the last
        // name; at index 2, offset +1 gives 0.
        var nextIndex = (currentIndex + offset + StudentNameOptions.Count) % StudentNameOptions.Count;
        SelectedStudentName = StudentNameOptions[nextIndex];
        HelperText = $"Viewing observed values for {SelectedStudentName}.";
    }

    /// <summary>Index of <see cref="SelectedStudentName"/> within <see cref="StudentNameOptions"/> (case-insensitive); 0 when it isn't in the list, or -1 when the list is empty.</summary>
    private int GetSelectedStudentIndex()
    {
        for (var i = 0; i < StudentNameOptions.Count; i++)
        {
            if (string.Equals(StudentNameOptions[i], SelectedStudentName, StringComparison.CurrentCultureIgnoreCase))
            {
                return i;
            }
        }

        return StudentNameOptions.Count > 0 ? 0 : -1;
    }

    /// <summary>Pushes <see cref="ObservedValuesLearnerLabel"/> and every Observed Values rating cell at once whenever the learner being edited changes.</summary>
    private void NotifyObservedLearnerNavigationChanged()
    {
        OnPropertyChanged(nameof(ObservedValuesLearnerLabel));
        OnPropertyChanged(nameof(ObservedValuesRatings));
        PreviousObservedLearnerCommand.NotifyCanExecuteChanged();
        NextObservedLearnerCommand.NotifyCanExecuteChanged();
    }

    /// <summary>The observed-values ratings shown for the currently selected learner (see <see cref="GetObservedValuesRatingsForLearnerName"/>).</summary>
    private ObservableCollection<string> GetObservedValuesRatingsForSelectedLearner()
    {
        return GetObservedValuesRatingsForLearnerName(SelectedStudentName);
    }

    /// <summary>The observed-values ratings kept for <paramref name="learnerName"/>, created with default ratings on first use; a shared fallback set when no learner is named.</summary>
    private ObservableCollection<string> GetObservedValuesRatingsForLearnerName(string? learnerName)
    {
        // Blank or null names share the fallback set.
        if (string.IsNullOrWhiteSpace(learnerName))
        {
            return fallbackObservedValuesRatings;
        }

        // Trimmed before lookup so surrounding spaces do not create a second set.
        var learnerKey = learnerName.Trim();
        if (!observedValuesRatingsByLearner.TryGetValue(learnerKey, out var ratings))
        {
            ratings = CreateDefaultObservedValuesRatings();
            observedValuesRatingsByLearner[learnerKey] = ratings;
        }

        return ratings;
    }

    /// <summary>Maps a core-value key to the 0-based row indexes its rating dropdowns belong to (most core values span two rows; Makabansa spans two rows too). Empty when the key isn't an observed-values core value.</summary>
    private static int[] GetObservedValuesCoreValueRowIndexes(string? coreValueKey)
    {
        // A and B keys name a single row.
        var singleRowIndex = GetObservedValuesSingleRowIndex(coreValueKey);
        if (singleRowIndex >= 0)
        {
            return [singleRowIndex];
        }

        // Plain keys cover all rows of their core value; "MakaKalikasan" has one row.
        return coreValueKey switch
        {
            "MakaDiyos" => [0, 1],
            "Makatao" => [2, 3],
            "MakaKalikasan" => [4],
            "Makabansa" => [5, 6],
            _ => Array.Empty<int>()
        };
    }

    /// <summary>0-based row index of a single-row observed-values core value (e.g. "MakaDiyosA"), or -1 when the key covers more than one row or isn't a core value at all.</summary>
    private static int GetObservedValuesSingleRowIndex(string? coreValueKey)
    {
        return coreValueKey switch
        {
            "MakaDiyosA" => 0,
            "MakaDiyosB" => 1,
            "MakataoA" => 2,
            "MakataoB" => 3,
            "MakaKalikasanA" => 4,
            "MakabansaA" => 5,
            "MakabansaB" => 6,
            _ => -1
        };
    }

    /// <summary>One rating per form cell (21: 7 core-value rows x 3 terms).</summary>
    private static ObservableCollection<string> CreateDefaultObservedValuesRatings()
    {
        // Every cell starts at "AO".
        var ratings = new ObservableCollection<string>();
        for (var i = 0; i < ObservedValuesRatingCellCount; i++)
        {
            ratings.Add(DefaultObservedValuesRating);
        }

        return ratings;
    }

    /// <summary>Index within <see cref="ObservedValuesRatingOptions"/> of an already-normalized rating ("AO"/"SO"/"RO"/"NO"), or -1.</summary>
    private static int GetObservedValuesRatingIndex(string? rating)
    {
        for (var i = 0; i < ObservedValuesRatingOptions.Length; i++)
        {
            // Trims before comparing and ignores case, so " so " matches "SO".
            if (string.Equals(ObservedValuesRatingOptions[i], rating?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }

        return -1;
    }

    private void RefreshBehaviorOptions()
    {
        // Kept so a typed or chosen behavior survives the rebuild even when it is not in the list.
        var previousSelection = SelectedBehavior;
        BehaviorOptions.Clear();

        // Sheet items come first so they keep their sheet order at the top of the list.
        foreach (var defaultBehavior in GetDefaultBehaviorOptions())
        {
            BehaviorOptions.Add(defaultBehavior);
        }

        // Reads the store again for saved custom behaviors. Record behaviors are merged in too, so
        // a behavior used in a record stays selectable.
        var savedCustomBehaviors = BehavioralTrackingRecordStoreService.LoadForCurrentUser().CustomBehaviors;
        var savedRecordBehaviors = Records.Select(record => record.Behavior);
        foreach (var behavior in savedCustomBehaviors
                     .Concat(savedRecordBehaviors)
                     .Where(text => !string.IsNullOrWhiteSpace(text))
                     .Distinct(StringComparer.CurrentCultureIgnoreCase))
        {
            // AddCustomBehaviorOption skips any entry that matches an existing option, sheet items
            // included, ignoring case.
            AddCustomBehaviorOption(behavior.Trim());
        }

        if (BehaviorOptions.Count > 0)
        {
            // With no previous selection, the first sheet item is chosen.
            SelectedBehavior = string.IsNullOrWhiteSpace(previousSelection)
                ? BehaviorOptions[0]
                : previousSelection;
        }

        // Each add above re-filtered on the added text, so the filter is reset to the current
        // field.
        ApplyBehaviorFilter(SelectedBehavior);
    }

    private void ApplyBehaviorFilter(string? searchText)
    {
        var query = (searchText ?? string.Empty).Trim();
        // A blank query, or one that matches an option exactly, shows the full list, so picking an
        // option does not narrow the popup to that single item. Otherwise an option must contain
        // every space-separated word.
        var options = string.IsNullOrWhiteSpace(query) || BehaviorOptions.Any(option => string.Equals(option, query, StringComparison.CurrentCultureIgnoreCase))
            ? BehaviorOptions
            : BehaviorOptions.Where(option => MatchesBehaviorSearch(option, query));

        FilteredBehaviorOptions.Clear();
        foreach (var option in options)
        {
            FilteredBehaviorOptions.Add(option);
        }
    }

    private bool AddCustomBehaviorOption(string behavior)
    {
        // Case-insensitive duplicate check; returns false without changing the list.
        if (BehaviorOptions.Any(option => string.Equals(option, behavior, StringComparison.CurrentCultureIgnoreCase)))
        {
            return false;
        }

        BehaviorOptions.Add(behavior);
        // Filters the suggestions on the new option, which shows the whole list since it now
        // matches exactly.
        ApplyBehaviorFilter(behavior);
        return true;
    }

    private static bool MatchesBehaviorSearch(string behavior, string query)
    {
        // Words may appear in any order and anywhere in the text, so "vape use" matches "Use of
        // cigarettes/e-cigarettes/vape".
        var terms = query.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return terms.Length == 0 || terms.All(term => behavior.Contains(term, StringComparison.CurrentCultureIgnoreCase));
    }

    private void LoadSavedRecords()
    {
        // Stops OnRecordsCollectionChanged from saving while the store is being read.
        isRestoringRecords = true;
        try
        {
            Records.Clear();
            // Drops entries without a learner or behavior, orders the rest by stored number and
            // renumbers them from 1, so stored numbers 2, 5 and 9 become 1, 2 and 3.
            foreach (var storedRecord in BehavioralTrackingRecordStoreService.LoadForCurrentUser().Records
                         .Where(item => !string.IsNullOrWhiteSpace(item.StudentName) && !string.IsNullOrWhiteSpace(item.Behavior))
                         .OrderBy(item => item.Number))
            {
                // A default (unset) stored date is replaced with today.
                Records.Add(new BehavioralTrackingRecord(
                    Records.Count + 1,
                    storedRecord.StudentName.Trim(),
                    storedRecord.Behavior.Trim(),
                    storedRecord.Date == default ? DateTime.Today : storedRecord.Date));
                // Behaviors used in stored records become options even when they are not in the
                // custom list.
                AddCustomBehaviorOption(storedRecord.Behavior.Trim());
            }
        }
        finally
        {
            // The finally block resets the flag even when loading throws, then refreshes
            // HasRecords and the groups once.
            isRestoringRecords = false;
            OnPropertyChanged(nameof(HasRecords));
            RefreshGroupedRecords();
        }
    }

    private void SaveRecords()
    {
        try
        {
            // Writes the full record list and the custom behaviors, meaning options that are not
            // sheet items, deduplicated and sorted ignoring case.
            BehavioralTrackingRecordStoreService.SaveForCurrentUser(new BehavioralTrackingRecordStore
            {
                Records = Records.Select(record => new BehavioralTrackingRecordStoreItem
                {
                    Number = record.Number,
                    StudentName = record.StudentName,
                    Behavior = record.Behavior,
                    Date = record.Date
                }).ToList(),
                CustomBehaviors = BehaviorOptions
                    .Where(behavior => !IsDefaultBehaviorOption(behavior))
                    .Distinct(StringComparer.CurrentCultureIgnoreCase)
                    .OrderBy(behavior => behavior, StringComparer.CurrentCultureIgnoreCase)
                    .ToList()
            });
        }
        catch
        {
            // A failed save leaves the in-memory records untouched and only reports the failure in
            // the helper text.
            HelperText = "Behavioral tracking records are kept in the table, but could not be saved to local storage.";
        }
    }

    private void RefreshCalendarDays()
    {
        // Builds a six-week grid that starts on the Sunday on or before the 1st.
        var firstDayOfMonth = new DateTime(DisplayedCalendarMonth.Year, DisplayedCalendarMonth.Month, 1);
        // DayOfWeek counts from Sunday = 0, so for a month starting on a Wednesday (3) the grid
        // starts three days earlier.
        var sundayStart = (int)firstDayOfMonth.DayOfWeek;
        var calendarStart = firstDayOfMonth.AddDays(-sundayStart);

        CalendarDays.Clear();
        // 42 cells is 6 rows of 7, enough for up to six leading days plus 31 days.
        for (var i = 0; i < 42; i++)
        {
            var date = calendarStart.AddDays(i);
            // Flags each cell as in the displayed month, selected, or today. Comparing the month
            // number is enough, because the grid never reaches a month a year away with the same
            // number.
            CalendarDays.Add(new BehaviorCalendarDay(
                date,
                date.Day.ToString(CultureInfo.CurrentCulture),
                date.Month == DisplayedCalendarMonth.Month,
                date.Date == SelectedDate.Date,
                date.Date == DateTime.Today.Date));
        }
    }

    private void RenumberRecords()
    {
        for (var i = 0; i < Records.Count; i++)
        {
            // Each record is replaced by a copy made with the new number, and each replacement
            // raises a change event.
            Records[i] = Records[i] with { Number = i + 1 };
        }
    }

    private void RefreshGroupedRecords()
    {
        // Expanded groups and the selected learner are remembered by name so the rebuild can
        // restore them.
        var expandedStudentNames = GroupedRecords
            .Where(group => group.IsExpanded)
            .Select(group => group.StudentName)
            .ToHashSet(StringComparer.CurrentCultureIgnoreCase);
        var previousStudentName = SelectedGroupedRecord?.StudentName;

        GroupedRecords.Clear();
        // Groups by trimmed learner name ignoring case and sorts alphabetically; index + 1 becomes
        // the group's row number.
        foreach (var group in Records
                     .GroupBy(record => record.StudentName.Trim(), StringComparer.CurrentCultureIgnoreCase)
                     .OrderBy(group => group.Key, StringComparer.CurrentCultureIgnoreCase)
                     .Select((group, index) =>
                     {
                         // Earlier dates first, and same-day entries by record number.
                         var orderedRecords = group
                             .OrderBy(record => record.Date)
                             .ThenBy(record => record.Number)
                             .ToList();
                         // Summary columns: distinct offenses in date order, and distinct days, so
                         // two records on the same day show one date.
                         var offenseNames = string.Join("; ",
                             orderedRecords
                                 .Select(record => record.Behavior.Trim())
                                 .Where(behavior => !string.IsNullOrWhiteSpace(behavior))
                                 .Distinct(StringComparer.CurrentCultureIgnoreCase));
                         var dates = string.Join("; ",
                             orderedRecords
                                 .Select(record => record.Date.Date)
                                 .Distinct()
                                 .OrderBy(date => date)
                                 .Select(date => date.ToString("MMM d, yyyy", CultureInfo.CurrentCulture)));
                         // Each detail keeps the record number, which RemoveSelectedRecord matches
                         // on, and its 1-based position within the learner.
                         var recordDetails = orderedRecords
                             .Select((record, detailIndex) => new BehavioralTrackingRecordDetail(
                                 record.Number,
                                 detailIndex + 1,
                                 record.Behavior,
                                 record.Date))
                             .ToList();
                         var groupedRecord = new BehavioralTrackingRecordGroup(
                             index + 1,
                             group.Key,
                             orderedRecords.Count,
                             offenseNames,
                             dates,
                             recordDetails);
                         // A check box change on any detail re-evaluates the remove command.
                         groupedRecord.SelectionChanged += OnGroupedRecordSelectionChanged;
                         groupedRecord.IsExpanded = expandedStudentNames.Contains(group.Key);
                         return groupedRecord;
                     }))
        {
            GroupedRecords.Add(group);
        }

        // Null when the previously selected learner no longer has records.
        SelectedGroupedRecord = GroupedRecords.FirstOrDefault(group => string.Equals(
            group.StudentName,
            previousStudentName,
            StringComparison.CurrentCultureIgnoreCase));
        RemoveSelectedRecordCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private void ToggleGroupedRecordDetails(BehavioralTrackingRecordGroup? group)
    {
        // Only learners with more than one record can expand.
        if (group == null || !group.HasMultipleRecords)
        {
            return;
        }

        // Read before all groups are collapsed, since that loop also collapses this one;
        // afterwards at most one group is open.
        var shouldExpand = !group.IsExpanded;
        foreach (var item in GroupedRecords)
        {
            item.IsExpanded = false;
        }

        group.IsExpanded = shouldExpand;
        SelectedGroupedRecord = group;
    }

    private static string BuildStudentDisplayName(ClassAdvisoryStudentRow student)
    {
        // Builds "Last, First M." from the roster fields; for example, last "L", first "F" and
        // initial "M" give "L, F M.". An initial that already ends in a period is left as is.
        var lastName = (student.LastName ?? string.Empty).Trim();
        var firstName = (student.FirstName ?? string.Empty).Trim();
        var middleInitial = (student.MiddleInitial ?? string.Empty).Trim();

        if (!string.IsNullOrWhiteSpace(middleInitial) && !middleInitial.EndsWith(".", StringComparison.Ordinal))
        {
            middleInitial += ".";
        }

        // Trimming removes the trailing space when there is no initial.
        var givenNames = $"{firstName} {middleInitial}".Trim();
        if (!string.IsNullOrWhiteSpace(lastName) && !string.IsNullOrWhiteSpace(givenNames))
        {
            return $"{lastName}, {givenNames}";
        }

        // Falls back to whichever part exists, then to the source student's name, and finally to
        // an empty string, which RefreshStudentNameOptions drops.
        if (!string.IsNullOrWhiteSpace(lastName))
        {
            return lastName;
        }

        if (!string.IsNullOrWhiteSpace(givenNames))
        {
            return givenNames;
        }

        return (student.SourceStudent?.Name ?? string.Empty).Trim();
    }

    private IEnumerable<string> GetDefaultBehaviorOptions()
    {
        // Item rows only, since category headings are not behaviors; duplicate texts across
        // sections are merged ignoring case.
        return Sections
            .SelectMany(section => section.Rows)
            .Where(row => !row.IsCategory)
            .Select(row => row.Text)
            .Where(text => !string.IsNullOrWhiteSpace(text))
            .Distinct(StringComparer.CurrentCultureIgnoreCase);
    }

    private bool IsDefaultBehaviorOption(string behavior)
    {
        // Rebuilds the default list on each call.
        return GetDefaultBehaviorOptions().Any(defaultBehavior =>
            string.Equals(defaultBehavior, behavior, StringComparison.CurrentCultureIgnoreCase));
    }

    private static string GetTemplatePath()
    {
        // Resolved against the application's base directory.
        return Path.Combine(AppContext.BaseDirectory, "Templates", TemplateFileName);
    }

    private static string GetWorkingCopyPath()
    {
        // Uses the current user's local application data folder, so each user has a separate
        // working copy.
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(localAppData, "CyreDor", "Templates", TemplateFileName);
    }

    private static void ShowMissingTemplateMessage()
    {
        AppMessageBox.Show(
            $"The Behavioral Tracking Sheet template was not found. Please reinstall CyreDor or restore Templates\\{TemplateFileName} beside the app.",
            "Template Missing",
            MessageBoxImage.Warning);
    }
}
