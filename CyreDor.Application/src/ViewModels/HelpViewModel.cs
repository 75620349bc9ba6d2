/*
 * Drives a help page by loading question and tutorial content from a JSON resource embedded in the
 * assembly and turning it into item objects. The constructor resolves each question's related
 * tutorial by id once. Changes to the search text or to the category and section filters run
 * Refresh, which recomputes match counts, filter chips, filtered lists and groups, and then raises
 * change notifications for every derived property. The selected tutorial is kept inside the
 * filtered list. Its previous and next neighbours, and the commands that move to them, are
 * recalculated whenever the selection or the list changes.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Reflection;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CyreDor.Application.ViewModels;

public sealed class HelpViewModel : ObservableObject
{
    /// <summary>
    /// Sentinel held in selectedCategory and selectedSection to mean "no filter". It is also the
    /// key of the first chip that BuildChips produces.
    /// </summary>
    public const string AllFilter = "All";

    /// <summary>
    /// Display order for tutorial sections. OrderOf gives any section not listed here the index 5,
    /// so unlisted sections sort after these while keeping their order from the file.
    /// </summary>
    private static readonly string[] SectionOrder =
    [
        "Getting Started",
        "Advisers Hub",
        "Teacher's Portal",
        "Classroom Tools",
        "Account & Support"
    ];

    /// <summary>
    /// Display order for question categories. For example, "Attendance" sorts at index 3, and an
    /// unlisted category sorts at 8, after all listed ones.
    /// </summary>
    private static readonly string[] CategoryOrder =
    [
        "Getting Started",
        "Account & Premium",
        "Grades & Class Record",
        "Attendance",
        "Advisory Class",
        "Classroom Tools",
        "Mobile App & Bluetooth",
        "Data, Backup & Updates"
    ];

    /// <summary>
    /// Both master arrays are fixed after construction. Refresh always filters from them, so a
    /// narrower search never loses items for later, wider searches.
    /// </summary>
    private readonly HelpFaqItem[] allFaqs;
    private readonly HelpTutorialItem[] allTutorials;
    private readonly Action? openContact;
    private bool showTutorials;
    private HelpTutorialItem? selectedTutorial;
    private string searchText = string.Empty;
    /// <summary>
    /// Refresh and OpenRelatedTutorial write these two fields directly and raise notifications
    /// themselves, so that no setter triggers a nested Refresh.
    /// </summary>
    private string selectedCategory = AllFilter;
    private string selectedSection = AllFilter;
    /// <summary>
    /// These derived lists are replaced wholesale on each Refresh. They start empty so bindings
    /// never see null before the first pass.
    /// </summary>
    public IReadOnlyList<HelpFilterChip> FaqCategories { get; private set; } = Array.Empty<HelpFilterChip>();
    public IReadOnlyList<HelpFilterChip> TutorialSections { get; private set; } = Array.Empty<HelpFilterChip>();
    public IReadOnlyList<HelpFaqItem> FilteredFaqs { get; private set; } = Array.Empty<HelpFaqItem>();
    public IReadOnlyList<HelpFaqGroup> FaqGroups { get; private set; } = Array.Empty<HelpFaqGroup>();
    public IReadOnlyList<HelpTutorialItem> FilteredTutorials { get; private set; } = Array.Empty<HelpTutorialItem>();
    public IReadOnlyList<HelpTutorialGroup> TutorialGroups { get; private set; } = Array.Empty<HelpTutorialGroup>();
    public HelpViewModel(Action? openContact = null)
    {
        this.openContact = openContact;

        var content = LoadContent();
        // Tutorials with blank titles are dropped. OrderBy is stable, so tutorials within one
        // section keep their file order.
        allTutorials = (content.Tutorials ?? Array.Empty<HelpTutorialContent>())
            .Where(tutorial => !string.IsNullOrWhiteSpace(tutorial.Title))
            .Select(HelpTutorialItem.FromContent)
            .OrderBy(tutorial => OrderOf(SectionOrder, tutorial.Section))
            .ToArray();

        // The id lookup ignores case and skips empty ids. When ids collide, the first tutorial in
        // sorted order wins.
        var tutorialsById = allTutorials
            .Where(tutorial => tutorial.Id.Length > 0)
            .GroupBy(tutorial => tutorial.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        // Questions with a blank question text are dropped. A question's tutorial key links it
        // only when it matches a known id; otherwise RelatedTutorial stays null.
        allFaqs = (content.Faqs ?? Array.Empty<HelpFaqContent>())
            .Where(faq => !string.IsNullOrWhiteSpace(faq.Question))
            .Select(faq => HelpFaqItem.FromContent(
                faq,
                faq.Tutorial is { Length: > 0 } key && tutorialsById.TryGetValue(key, out var related) ? related : null))
            .OrderBy(faq => OrderOf(CategoryOrder, faq.Category))
            .ToArray();

        // A non-string parameter is treated as the All filter.
        SelectFaqCategoryCommand = new RelayCommand<object?>(parameter =>
            SelectedCategory = parameter as string ?? AllFilter);
        SelectSectionCommand = new RelayCommand<object?>(parameter =>
            SelectedSection = parameter as string ?? AllFilter);
        SelectTutorialCommand = new RelayCommand<object?>(parameter =>
        {
            if (parameter is HelpTutorialItem tutorial)
                SelectedTutorial = tutorial;
        });
        // CanExecute reads the cached neighbours, which RefreshTutorialNavigation updates before
        // calling NotifyCanExecuteChanged.
        PreviousTutorialCommand = new RelayCommand(() => MoveTutorial(-1), () => PreviousTutorial is not null);
        NextTutorialCommand = new RelayCommand(() => MoveTutorial(1), () => NextTutorial is not null);
        OpenRelatedTutorialCommand = new RelayCommand<object?>(parameter => OpenRelatedTutorial(parameter as HelpFaqItem));
        ClearSearchCommand = new RelayCommand(() => SearchText = string.Empty);
        ShowQuestionsCommand = new RelayCommand(() => ShowTutorials = false);
        ShowTutorialsCommand = new RelayCommand(() => ShowTutorials = true);
        // The contact command is disabled when no callback was passed to the constructor.
        OpenContactCommand = new RelayCommand(() => openContact?.Invoke(), () => openContact is not null);

        // The first Refresh fills every list and selects the first filtered tutorial, if any
        // exist.
        Refresh();
    }

    public string PageTitle => "Help";
    public string Description => "Answers to common questions and step-by-step guides for every CyreDor feature.";
    public string SupportEmail => "support@helpdesk.example";
    public IRelayCommand<object?> SelectFaqCategoryCommand { get; }
    public IRelayCommand<object?> SelectSectionCommand { get; }
    public IRelayCommand<object?> SelectTutorialCommand { get; }
    public IRelayCommand PreviousTutorialCommand { get; }
    public IRelayCommand NextTutorialCommand { get; }
    public IRelayCommand<object?> OpenRelatedTutorialCommand { get; }
    public IRelayCommand ClearSearchCommand { get; }
    public IRelayCommand ShowQuestionsCommand { get; }
    public IRelayCommand ShowTutorialsCommand { get; }
    public IRelayCommand OpenContactCommand { get; }

    public string SearchText
    {
        get => searchText;
        set
        {
            // Null becomes empty. An unchanged value makes SetProperty return false, so no Refresh
            // runs.
            if (SetProperty(ref searchText, value ?? string.Empty))
            {
                OnPropertyChanged(nameof(HasSearchText));
                Refresh();
            }
        }
    }

    /// <summary>
    /// Whitespace-only input counts as no search, which matches SplitTerms returning no terms for
    /// it.
    /// </summary>
    public bool HasSearchText => searchText.Trim().Length > 0;

    public bool ShowTutorials
    {
        get => showTutorials;
        set
        {
            // Only showTutorials is stored, so ShowQuestions has to be notified here as its
            // inverse.
            if (SetProperty(ref showTutorials, value))
                OnPropertyChanged(nameof(ShowQuestions));
        }
    }

    public bool ShowQuestions
    {
        get => !showTutorials;
        set => ShowTutorials = !value;
    }

    public string SelectedCategory
    {
        get => selectedCategory;
        private set
        {
            // Blank values fall back to All. Refresh may still reset a selection that has no
            // matches.
            if (SetProperty(ref selectedCategory, string.IsNullOrWhiteSpace(value) ? AllFilter : value))
                Refresh();
        }
    }

    public string SelectedSection
    {
        get => selectedSection;
        private set
        {
            if (SetProperty(ref selectedSection, string.IsNullOrWhiteSpace(value) ? AllFilter : value))
                Refresh();
        }
    }

    public HelpTutorialItem? SelectedTutorial
    {
        get => selectedTutorial;
        private set
        {
            // The old item is captured before SetProperty overwrites the field, so its IsSelected
            // flag can be cleared.
            var previous = selectedTutorial;
            if (!SetProperty(ref selectedTutorial, value))
                return;

            if (previous is not null)
                previous.IsSelected = false;
            if (value is not null)
                value.IsSelected = true;

            OnPropertyChanged(nameof(HasSelectedTutorial));
            RefreshTutorialNavigation();
        }
    }

    public bool HasSelectedTutorial => selectedTutorial is not null;
    public int QuestionMatchCount { get; private set; }
    public int TutorialMatchCount { get; private set; }
    public bool HasFaqs => FilteredFaqs.Count > 0;
    public bool HasNoFaqs => FilteredFaqs.Count == 0;
    public bool HasTutorials => FilteredTutorials.Count > 0;
    public bool HasNoTutorials => FilteredTutorials.Count == 0;
    /// <summary>
    /// This offers a jump to the tutorials tab when the question list is empty but the search still
    /// matches tutorials. CanSwitchToQuestions is the mirror case.
    /// </summary>
    public bool CanSwitchToTutorials => HasNoFaqs && TutorialMatchCount > 0;
    public bool CanSwitchToQuestions => HasNoTutorials && QuestionMatchCount > 0;
    public string SwitchToTutorialsText => TutorialMatchCount == 1 ? "Show 1 tutorial" : $"Show {TutorialMatchCount} tutorials";
    public string SwitchToQuestionsText => QuestionMatchCount == 1 ? "Show 1 question" : $"Show {QuestionMatchCount} questions";

    public string FaqEmptyText => HasSearchText
        ? "No questions match “" + searchText.Trim() + "”."
        : "There are no questions in this category yet.";

    public string TutorialEmptyText => HasSearchText
        ? "No tutorials match “" + searchText.Trim() + "”."
        : "There are no tutorials in this section yet.";

    public string SearchSummaryText
    {
        get
        {
            if (!HasSearchText)
                return string.Empty;
            // Counts come from the search alone, ignoring the category and section filters. For
            // example, 2 questions and 1 tutorial give "3 results for …".
            var total = QuestionMatchCount + TutorialMatchCount;
            return total == 1
                ? "1 result for “" + searchText.Trim() + "”"
                : $"{total} results for “{searchText.Trim()}”";
        }
    }

    public HelpTutorialItem? PreviousTutorial { get; private set; }
    public HelpTutorialItem? NextTutorial { get; private set; }
    public bool HasPreviousTutorial => PreviousTutorial is not null;
    public bool HasNextTutorial => NextTutorial is not null;
    public string PreviousTutorialTitle => PreviousTutorial?.Title ?? string.Empty;
    public string NextTutorialTitle => NextTutorial?.Title ?? string.Empty;

    public string TutorialPositionText
    {
        get
        {
            // The position is 1-based. For example, index 1 of a 4-item list gives "Tutorial 2 of
            // 4", and a selection outside the list gives an empty string.
            var position = selectedTutorial is null ? -1 : IndexOf(FilteredTutorials, selectedTutorial);
            return position < 0 ? string.Empty : $"Tutorial {position + 1} of {FilteredTutorials.Count}";
        }
    }

    private void Refresh()
    {
        // No terms means every item matches, because All over an empty sequence is true.
        var terms = SplitTerms(searchText);
        var matchingFaqs = allFaqs.Where(faq => Matches(faq.SearchText, terms)).ToArray();
        var matchingTutorials = allTutorials.Where(tutorial => Matches(tutorial.SearchText, terms)).ToArray();

        // A category filter with no matching questions under the current search falls back to All,
        // so the user is not left with an empty list caused only by a stale chip.
        if (selectedCategory != AllFilter &&
            !matchingFaqs.Any(faq => faq.Category == selectedCategory))
        {
            selectedCategory = AllFilter;
            OnPropertyChanged(nameof(SelectedCategory));
        }

        if (selectedSection != AllFilter &&
            !matchingTutorials.Any(tutorial => tutorial.Section == selectedSection))
        {
            selectedSection = AllFilter;
            OnPropertyChanged(nameof(SelectedSection));
        }

        QuestionMatchCount = matchingFaqs.Length;
        TutorialMatchCount = matchingTutorials.Length;

        // Chips are built before the filtered lists and use the possibly reset selections, so the
        // chip marked as selected matches the filter applied below.
        FaqCategories = BuildChips(
            allFaqs.Select(faq => faq.Category), matchingFaqs.Select(faq => faq.Category),
            selectedCategory, "All questions");
        TutorialSections = BuildChips(
            allTutorials.Select(tutorial => tutorial.Section), matchingTutorials.Select(tutorial => tutorial.Section),
            selectedSection, "All tutorials");

        FilteredFaqs = matchingFaqs.Where(faq => selectedCategory == AllFilter || faq.Category == selectedCategory).ToArray();
        FaqGroups = FilteredFaqs.GroupBy(faq => faq.Category)
            .Select(group => new HelpFaqGroup(group.Key, group.ToArray()))
            .ToArray();

        FilteredTutorials = matchingTutorials.Where(tutorial => selectedSection == AllFilter || tutorial.Section == selectedSection)
            .ToArray();
        TutorialGroups = FilteredTutorials.GroupBy(tutorial => tutorial.Section)
            .Select(group => new HelpTutorialGroup(group.Key, group.ToArray()))
            .ToArray();

        // Matching questions open automatically only during a search. Clearing the search
        // collapses every question, including ones the user opened.
        foreach (var faq in allFaqs)
            faq.IsExpanded = terms.Length > 0 && FilteredFaqs.Contains(faq);

        OnPropertyChanged(nameof(QuestionMatchCount));
        OnPropertyChanged(nameof(TutorialMatchCount));
        OnPropertyChanged(nameof(FaqCategories));
        OnPropertyChanged(nameof(TutorialSections));
        OnPropertyChanged(nameof(FilteredFaqs));
        OnPropertyChanged(nameof(FaqGroups));
        OnPropertyChanged(nameof(FilteredTutorials));
        OnPropertyChanged(nameof(TutorialGroups));
        OnPropertyChanged(nameof(HasFaqs));
        OnPropertyChanged(nameof(HasNoFaqs));
        OnPropertyChanged(nameof(HasTutorials));
        OnPropertyChanged(nameof(HasNoTutorials));
        OnPropertyChanged(nameof(CanSwitchToTutorials));
        OnPropertyChanged(nameof(CanSwitchToQuestions));
        OnPropertyChanged(nameof(SwitchToTutorialsText));
        OnPropertyChanged(nameof(SwitchToQuestionsText));
        OnPropertyChanged(nameof(FaqEmptyText));
        OnPropertyChanged(nameof(TutorialEmptyText));
        OnPropertyChanged(nameof(SearchSummaryText));

        // A selection that falls out of the filtered list is replaced by the first visible
        // tutorial, or null. The setter then refreshes navigation. Otherwise navigation is
        // refreshed here, because indexes may have shifted.
        if (selectedTutorial is null || !FilteredTutorials.Contains(selectedTutorial))
            SelectedTutorial = FilteredTutorials.FirstOrDefault();
        else
            RefreshTutorialNavigation();
    }

    private void RefreshTutorialNavigation()
    {
        // Example: with 3 filtered tutorials and index 0 selected, Previous is null and Next is
        // item 1. With index 2 selected, Previous is item 1 and Next is null.
        var position = selectedTutorial is null ? -1 : IndexOf(FilteredTutorials, selectedTutorial);
        PreviousTutorial = position > 0 ? FilteredTutorials[position - 1] : null;
        NextTutorial = position >= 0 && position < FilteredTutorials.Count - 1
            ? FilteredTutorials[position + 1]
            : null;

        OnPropertyChanged(nameof(PreviousTutorial));
        OnPropertyChanged(nameof(NextTutorial));
        OnPropertyChanged(nameof(HasPreviousTutorial));
        OnPropertyChanged(nameof(HasNextTutorial));
        OnPropertyChanged(nameof(PreviousTutorialTitle));
        OnPropertyChanged(nameof(NextTutorialTitle));
        OnPropertyChanged(nameof(TutorialPositionText));
        PreviousTutorialCommand?.NotifyCanExecuteChanged();
        NextTutorialCommand?.NotifyCanExecuteChanged();
    }

    private void MoveTutorial(int step)
    {
        // Only the sign of step matters. The neighbour is already computed, so the move is a no-op
        // at either end.
        var next = step < 0 ? PreviousTutorial : NextTutorial;
        if (next is not null)
            SelectedTutorial = next;
    }

    private void OpenRelatedTutorial(HelpFaqItem? faq)
    {
        var tutorial = faq?.RelatedTutorial;
        if (tutorial is null)
            return;

        // When the linked tutorial is hidden by the search or section filter, both are cleared
        // through the fields and then a single Refresh runs. Going through the setters would run
        // Refresh twice.
        if (!FilteredTutorials.Contains(tutorial))
        {
            searchText = string.Empty;
            OnPropertyChanged(nameof(SearchText));
            OnPropertyChanged(nameof(HasSearchText));
            selectedSection = AllFilter;
            OnPropertyChanged(nameof(SelectedSection));
            Refresh();
        }

        SelectedTutorial = tutorial;
        // Selection is set before switching tabs, so the tutorial is already showing when the
        // tutorial view appears.
        ShowTutorials = true;
    }

    private static IReadOnlyList<HelpFilterChip> BuildChips(
        IEnumerable<string> allNames,
        IEnumerable<string> matchingNames,
        string selected,
        string allLabel)
    {
        // Example: matching names [A, A, B], all names [A, B, C] and selected C give chips All(3),
        // A(2), B(1) and C(0, selected). A name with zero matches stays only while it is selected.
        var counts = matchingNames.GroupBy(name => name).ToDictionary(group => group.Key, group => group.Count());
        var chips = new List<HelpFilterChip>
        {
            new(AllFilter, allLabel, counts.Values.Sum(), selected == AllFilter)
        };

        foreach (var name in allNames.Distinct())
        {
            var count = counts.TryGetValue(name, out var value) ? value : 0;
            if (count > 0 || name == selected)
                chips.Add(new HelpFilterChip(name, name, count, name == selected));
        }

        return chips;
    }

    private static string[] SplitTerms(string text)
        => text.Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Every term must appear somewhere in the combined text, ignoring case, in any order.
    /// </summary>
    private static bool Matches(string haystack, string[] terms)
        => terms.All(term => haystack.Contains(term, StringComparison.OrdinalIgnoreCase));

    private static int OrderOf(string[] order, string value)
    {
        var index = Array.IndexOf(order, value);
        // Unknown values map to order.Length, after every listed entry.
        return index < 0 ? order.Length : index;
    }

    private static int IndexOf(IReadOnlyList<HelpTutorialItem> list, HelpTutorialItem item)
    {
        // Reference comparison finds the exact item instance, independent of any equality that
        // HelpTutorialItem may define.
        for (var index = 0; index < list.Count; index++)
            if (ReferenceEquals(list[index], item))
                return index;
        return -1;
    }

    private static HelpContentFile LoadContent()
    {
        try
        {
            // A missing resource or malformed JSON yields an empty content object. Other
            // exceptions propagate to the caller.
            using var stream = typeof(HelpViewModel).Assembly.GetManifestResourceStream(
                "CyreDor.Application.Assets.help-content.json");
            return stream is null
                ? new HelpContentFile()
                : JsonSerializer.Deserialize<HelpContentFile>(
                    stream,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new HelpContentFile();
        }
        catch (JsonException)
        {
            return new HelpContentFile();
        }
    }
}

/// <summary>
/// One question and its answer. The item is immutable apart from IsExpanded, which Refresh sets
/// during searches.
/// </summary>
public sealed class HelpFaqItem : ObservableObject
{
    private bool isExpanded;

    private HelpFaqItem(string category, string question, string answer, HelpTutorialItem? relatedTutorial)
    {
        Category = category;
        Question = question;
        Answer = answer;
        RelatedTutorial = relatedTutorial;
        // Joining the category, question, answer and related tutorial title means a search term
        // can match any of them. A question also surfaces when its tutorial's title matches.
        SearchText = string.Join(' ', category, question, answer, relatedTutorial?.Title ?? string.Empty);
    }

    public string Category { get; }
    public string Question { get; }
    public string Answer { get; }
    public HelpTutorialItem? RelatedTutorial { get; }
    public bool HasRelatedTutorial => RelatedTutorial is not null;
    public string RelatedTutorialText => RelatedTutorial is null
        ? string.Empty
        : "Open the “" + RelatedTutorial.Title + "” tutorial";
    internal string SearchText { get; }

    public bool IsExpanded
    {
        get => isExpanded;
        set => SetProperty(ref isExpanded, value);
    }

    /// <summary>
    /// A blank category becomes "General" and a null answer becomes empty. The question is trimmed
    /// without a null check, relying on the constructor's earlier filter of blank questions.
    /// </summary>
    internal static HelpFaqItem FromContent(HelpFaqContent content, HelpTutorialItem? relatedTutorial) => new(
        string.IsNullOrWhiteSpace(content.Category) ? "General" : content.Category.Trim(),
        content.Question.Trim(),
        content.Answer?.Trim() ?? string.Empty,
        relatedTutorial);
}
