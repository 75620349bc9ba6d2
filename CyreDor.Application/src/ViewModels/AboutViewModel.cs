using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CyreDor.Application.ViewModels;

/// <summary>
/// Provides release and application identity information for the About page.
/// </summary>
public sealed class AboutViewModel : ObservableObject
{
    /// <summary>
    /// Initializes release information for the About page.
    /// </summary>
    public AboutViewModel(string currentVersion)
    {
        Version = currentVersion;

        // The resource name must match the assembly's default namespace and asset folder. If the
        // resource is not found, construction fails.
        using var stream = typeof(AboutViewModel).Assembly.GetManifestResourceStream(
            "CyreDor.Application.Assets.release-history.json")
            ?? throw new InvalidOperationException("The CyreDor version history is missing.");

        // Entries are sorted newest first by numeric version, so 1.10 ranks above 1.9.
        // System.Version.Parse throws on any entry whose version string is not a valid version.
        // IsCurrent needs an exact string match, so "1.2" does not match "1.2.0". A null result
        // from the deserializer becomes an empty history.
        Releases = (JsonSerializer.Deserialize<AboutReleaseEntry[]>(
                stream,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? [])
            .OrderByDescending(release => System.Version.Parse(release.Version))
            .Select(release => release with { IsCurrent = release.Version == Version })
            .ToArray();
        // This is filtered after sorting, so detailed releases keep the newest-first order.
        detailedReleases = Releases.Where(release => release.HasDetailedNotes).ToArray();

        // CanExecute reads the live page state. RefreshPage must call NotifyCanExecuteChanged, or
        // the buttons keep stale enabled states.
        PreviousPageCommand = new RelayCommand(
            () => GoToPage(currentPage - 1),
            () => CanGoToPreviousPage);
        NextPageCommand = new RelayCommand(
            () => GoToPage(currentPage + 1),
            () => CanGoToNextPage);
        GoToPageCommand = new RelayCommand<int?>(page =>
        {
            // A null page parameter is ignored.
            if (page is { } pageNumber)
                GoToPage(pageNumber);
        });
        RefreshPage();
    }

    /// <summary>Gets the running CyreDor version string.</summary>
    public string Version { get; }

    /// <summary>Gets the title shown for the release history page.</summary>
    public string PageTitle => "About";
    /// <summary>Gets the application description summary.</summary>
    public string Description =>
        "CyreDor helps teachers manage learner information, class records, attendance, report cards, and classroom activities in one place.";

    /// <summary>Gets the release history presentation summary.</summary>
    public string HistorySummary => $"{Releases.Count} recorded versions · {Releases.Count(release => release.HasDetailedNotes)} with detailed notes";
    /// <summary>Gets the target platform display value.</summary>
    public string Platform => "Windows";
    /// <summary>Gets the release history to present.</summary>
    public IReadOnlyList<AboutReleaseEntry> Releases { get; }

    /// <summary>Gets the number of releases in the supplied history.</summary>
    public int TotalReleaseCount => Releases.Count;

    /// <summary>Gets the number of releases that have detailed notes.</summary>
    public int DetailedReleaseCount => detailedReleases.Length;

    /// <summary>
    /// Gets the command that moves to the previous page of release versions.
    /// </summary>
    public IRelayCommand PreviousPageCommand { get; }

    /// <summary>
    /// Gets the command that moves to the next page of release versions.
    /// </summary>
    public IRelayCommand NextPageCommand { get; }

    /// <summary>
    /// Gets the command that moves to a specific page of release versions.
    /// </summary>
    public IRelayCommand<int?> GoToPageCommand { get; }

    /// <summary>
    /// Gets the currently selected release history page, using one-based numbering.
    /// </summary>
    public int CurrentPage => currentPage;

    /// <summary>
    /// Gets the number of release history pages required to show all versions.
    /// </summary>
    public int PageCount =>
        Math.Max(1, (int)Math.Ceiling(FilteredReleases.Count / (double)ReleasesPerPage));

    /// <summary>
    /// Gets a value indicating whether the user can move to the previous page.
    /// </summary>
    public bool CanGoToPreviousPage => currentPage > 1;

    /// <summary>
    /// Gets a value indicating whether the user can move to the next page.
    /// </summary>
    public bool CanGoToNextPage => currentPage < PageCount;

    /// <summary>
    /// Gets the current page label in human-readable form.
    /// </summary>
    public string PageStatusText => $"Page {currentPage} of {PageCount}";

    /// <summary>
    /// Gets a summary of the versions presently shown.
    /// </summary>
    public string PageRangeText
    {
        get
        {
            var filteredCount = FilteredReleases.Count;
            if (filteredCount == 0)
                return "No versions to show";

            // With 14 releases, page 2 shows 7–12 and page 3 shows 13–14.
            var first = ((currentPage - 1) * ReleasesPerPage) + 1;
            var last = Math.Min(currentPage * ReleasesPerPage, filteredCount);
            var mode = showDetailedOnly ? "versions with notes" : "versions";
            return $"Showing {first}–{last} of {filteredCount} {mode}";
        }
    }

    /// <summary>
    /// Gets or sets whether to show only versions with detailed release notes.
    /// </summary>
    public bool ShowDetailedOnly
    {
        get => showDetailedOnly;
        set
        {
            if (SetProperty(ref showDetailedOnly, value))
            {
                // ShowAllVersions is derived from the same field, so it needs its own change
                // notification.
                OnPropertyChanged(nameof(ShowAllVersions));
                // Changing the filter always returns to the first page.
                currentPage = 1;
                RefreshPage();
            }
        }
    }

    /// <summary>
    /// Gets or sets whether to show all versions, including archived versions.
    /// </summary>
    public bool ShowAllVersions
    {
        get => !showDetailedOnly;
        set => ShowDetailedOnly = !value;
    }

    private IReadOnlyList<AboutReleaseEntry> FilteredReleases =>
        showDetailedOnly ? detailedReleases : Releases;

    public IReadOnlyList<AboutReleaseEntry> PagedReleases { get; private set; } = [];

    public IReadOnlyList<AboutPageNumber> PageNumbers { get; private set; } = [];

    /// <summary>Releases per page shown in the release history list.</summary>
    public const int ReleasesPerPage = 6;

    private readonly AboutReleaseEntry[] detailedReleases;
    private bool showDetailedOnly;
    private int currentPage = 1;

    private void GoToPage(int page)
    {
        // Out-of-range requests land on the first or last page. The page is only rebuilt when the
        // page actually changes.
        var clamped = Math.Clamp(page, 1, PageCount);
        if (clamped == currentPage)
            return;

        currentPage = clamped;
        RefreshPage();
    }

    private void RefreshPage()
    {
        var releases = FilteredReleases;
        var pageCount = PageCount;
        // Clamping keeps the page in range after the filter shrinks the list. PageCount is at
        // least 1, so the bounds are always valid.
        currentPage = Math.Clamp(currentPage, 1, pageCount);

        PagedReleases = releases
            .Skip((currentPage - 1) * ReleasesPerPage)
            .Take(ReleasesPerPage)
            .ToArray();
        PageNumbers = BuildPageNumbers(currentPage, pageCount).ToArray();

        // PagedReleases and PageNumbers are replaced as whole arrays, and every dependent property
        // is raised by hand.
        OnPropertyChanged(nameof(PagedReleases));
        OnPropertyChanged(nameof(PageNumbers));
        OnPropertyChanged(nameof(CurrentPage));
        OnPropertyChanged(nameof(PageCount));
        OnPropertyChanged(nameof(CanGoToPreviousPage));
        OnPropertyChanged(nameof(CanGoToNextPage));
        OnPropertyChanged(nameof(PageStatusText));
        OnPropertyChanged(nameof(PageRangeText));
        PreviousPageCommand?.NotifyCanExecuteChanged();
        NextPageCommand?.NotifyCanExecuteChanged();
    }

    private static IEnumerable<AboutPageNumber> BuildPageNumbers(int current, int count)
    {
        // Seven or fewer pages all fit, so every page gets its own button and no gaps are needed.
        if (count <= 7)
        {
            for (var page = 1; page <= count; page++)
                yield return new AboutPageNumber(page, page == current, false);
            yield break;
        }

        // The SortedSet removes duplicates and keeps pages in order. current - 1 can be 0 and
        // current + 1 can exceed count; the range filter below drops those. For example, count 10
        // and current 5 give 1 … 4 5 6 … 10.
        var pages = new SortedSet<int> { 1, count, current - 1, current, current + 1 };
        // Near the start, the first four pages are always shown. For example, current 2 of 10
        // gives 1 2 3 4 … 10.
        if (current <= 3)
            pages.UnionWith(new[] { 2, 3, 4 });
        // Near the end, the last four pages are always shown. For example, current 9 of 10 gives 1
        // … 7 8 9 10.
        if (current >= count - 2)
            pages.UnionWith(new[] { count - 3, count - 2, count - 1 });

        int? previous = null;
        foreach (var page in pages.Where(p => p >= 1 && p <= count))
        {
            // A gap marker is emitted only when at least one page number is skipped, so adjacent
            // buttons never have a gap between them.
            if (previous is { } previousPage && page - previousPage > 1)
                yield return new AboutPageNumber(0, false, true);

            yield return new AboutPageNumber(page, page == current, false);
            previous = page;
        }
    }
}

/// <summary>
/// Describes one released version and its support status.
/// </summary>
public sealed record AboutReleaseEntry(
    string Version,
    string[] Changes,
    bool HasDetailedNotes)
{
    /// <summary>Gets a value indicating whether this is the running version.</summary>
    public bool IsCurrent { get; init; }

    /// <summary>Gets the version label displayed to users.</summary>
    public string VersionLabel => "Version " + Version;

    /// <summary>Gets a value indicating whether the version is archived.</summary>
    public bool IsArchived => !HasDetailedNotes;

    /// <summary>Gets the release note count text.</summary>
    public string ChangeCountText
    {
        get
        {
            // Changes is null when the JSON omits it, and that is treated as zero changes.
            var count = Changes?.Length ?? 0;
            return count == 1 ? "1 change" : $"{count} changes";
        }
    }

    /// <summary>Gets release notes with the redundant category labels removed.</summary>
    public IReadOnlyList<AboutChangeItem> ChangeItems =>
        (Changes ?? []).Select(AboutChangeItem.FromText).ToArray();
}

/// <summary>
/// Represents one release-note row with an assistive tag and clean text.
/// </summary>
public sealed record AboutChangeItem(string Text, string Kind)
{
    /// <summary>Gets the text that is announced for screen readers.</summary>
    public string TagText => Kind switch
    {
        "New" => "NEW",
        "Fix" => "FIX",
        _ => "IMPROVED"
    };

    /// <summary>
    /// Normalizes an existing full-sentence release note without rewriting it.
    /// </summary>
    public static AboutChangeItem FromText(string text)
    {
        var value = text?.Trim() ?? string.Empty;
        // The match is a case-insensitive prefix, so "Added" counts as New and "Fixed" counts as
        // Fix. Any other text counts as Improved.
        if (value.StartsWith("Add", StringComparison.OrdinalIgnoreCase))
            return new AboutChangeItem(value, "New");
        if (value.StartsWith("Fix", StringComparison.OrdinalIgnoreCase))
            return new AboutChangeItem(value, "Fix");

        return new AboutChangeItem(value, "Improved");
    }
}

/// <summary>Gets a numeric page button or gap marker.</summary>
public sealed record AboutPageNumber(
    int Number,
    bool IsCurrent,
    bool IsGap)
{
    public string Label => IsGap ? "…" : Number.ToString();
}
