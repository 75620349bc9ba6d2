/*
 * Turns one deserialized tutorial entry into a read-only display item. Strings are trimmed, blank
 * list entries are dropped, a blank section becomes "Other", steps are numbered from 1 with the
 * final one flagged, and all text is joined into one search string. Computed properties give
 * labels and flags for binding, and only IsSelected can change and raise a notification. Small
 * records group tutorials and FAQs under a section or category and describe filter chips with
 * their count text.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace CyreDor.Application.ViewModels;

public sealed class HelpTutorialItem : ObservableObject
{
    private bool isSelected;

    private HelpTutorialItem(HelpTutorialContent content)
    {
        Id = content.Id?.Trim() ?? string.Empty;
        Section = string.IsNullOrWhiteSpace(content.Section) ? "Other" : content.Section.Trim();
        Title = content.Title.Trim();
        Summary = content.Summary?.Trim() ?? string.Empty;
        Location = content.Location?.Trim() ?? string.Empty;
        IsPremium = content.Premium;

        // Blank steps are removed before numbering, so the numbers stay consecutive: ["a", " ",
        // "b"] gives step 1 "a" and step 2 "b", and only step 2 has IsLast set.
        var steps = (content.Steps ?? [])
            .Where(step => !string.IsNullOrWhiteSpace(step))
            .Select(step => step.Trim())
            .ToArray();
        Steps = steps
            .Select((step, index) => new HelpTutorialStep(index + 1, step, index == steps.Length - 1))
            .ToArray();
        Tips = (content.Tips ?? [])
            .Where(tip => !string.IsNullOrWhiteSpace(tip))
            .Select(tip => tip.Trim())
            .ToArray();
        Keywords = (content.Keywords ?? [])
            .Where(word => !string.IsNullOrWhiteSpace(word))
            .Select(word => word.Trim())
            .ToArray();
        // Fields are joined with single spaces. An empty Summary or Location still takes a slot,
        // which leaves two spaces side by side.
        SearchText = string.Join(
            ' ',
            new[] { Section, Title, Summary, Location }
                .Concat(Steps.Select(step => step.Text))
                .Concat(Tips)
                .Concat(Keywords));
    }

    public string Id { get; }

    public string Section { get; }

    public string Title { get; }

    public string Summary { get; }

    public string Location { get; }

    public bool IsPremium { get; }

    public IReadOnlyList<HelpTutorialStep> Steps { get; }

    public IReadOnlyList<string> Tips { get; }

    public IReadOnlyList<string> Keywords { get; }

    internal string SearchText { get; }

    public string SectionLabel => Section.ToUpperInvariant();

    /// <summary>
    /// Only the exact spaced " &gt; " separator is swapped for the display arrow. A bare "&gt;" is
    /// left as it is.
    /// </summary>
    public string LocationDisplay => Location.Replace(" > ", " › ");

    public bool HasLocation => Location.Length > 0;

    public bool HasSummary => Summary.Length > 0;

    public bool HasTips => Tips.Count > 0;

    /// <summary>
    /// Only a count of exactly one is singular, so zero steps reads "0 steps".
    /// </summary>
    public string StepCountText => Steps.Count == 1 ? "1 step" : $"{Steps.Count} steps";

    public bool IsSelected
    {
        get => isSelected;
        set => SetProperty(ref isSelected, value);
    }

    /// <summary>
    /// The constructor is private, so items can only be built through this factory.
    /// </summary>
    internal static HelpTutorialItem FromContent(HelpTutorialContent content) => new(content);
}

public sealed record HelpTutorialStep(int Number, string Text, bool IsLast)
{
    public string NumberText => Number.ToString();
}

public sealed record HelpTutorialGroup(
    string Section,
    IReadOnlyList<HelpTutorialItem> Tutorials)
{
    public string Header => Section.ToUpperInvariant();

    public string CountText => Tutorials.Count.ToString();
}

public sealed record HelpFaqGroup(
    string Category,
    IReadOnlyList<HelpFaqItem> Faqs)
{
    public string CountText => Faqs.Count.ToString();
}

public sealed record HelpFilterChip(
    string Name,
    string DisplayName,
    int Count,
    bool IsSelected)
{
    public string CountText => Count.ToString();
}
