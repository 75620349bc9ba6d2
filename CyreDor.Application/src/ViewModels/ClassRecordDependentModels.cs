/*
 * Lets a user split one main grading component into named sub-components, each with score columns
 * and a share of the main percentage. Drafts hold raw text so the form can show invalid input, and
 * the editor parses it only when it builds summaries or checks its rules. The editor hooks every
 * draft's PropertyChanged as drafts enter or leave Groups, so the Summary line updates live.
 * TryValidate should pass before ToDefinition runs, because ToDefinition parses without a
 * fallback.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CyreDor.Application.ViewModels;

public sealed class ClassRecordSubComponent
{
    public string Name { get; set; } = string.Empty;
    public int ScoreColumnCount { get; set; }
    public string Percentage { get; set; } = "0";

    /// <summary>
    /// Copies the three values into a new instance, so changing the copy leaves the original
    /// untouched.
    /// </summary>
    public ClassRecordSubComponent Clone() => new()
    {
        Name = Name,
        ScoreColumnCount = ScoreColumnCount,
        Percentage = Percentage
    };
}

public partial class ClassRecordSubComponentDraft : ObservableObject
{
    [ObservableProperty] private string name = string.Empty;
    [ObservableProperty] private string scoreColumnCount = "1";
    [ObservableProperty] private string percentage = "0";

    /// <summary>
    /// int.Parse throws on text that TryValidate rejects, such as "x" or an empty string, so
    /// validate first; Percentage stays text and is only trimmed.
    /// </summary>
    public ClassRecordSubComponent ToDefinition() => new()
    {
        Name = Name.Trim(),
        ScoreColumnCount = int.Parse(ScoreColumnCount, System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.CurrentCulture),
        Percentage = Percentage.Trim()
    };
}

public partial class ClassRecordSubComponentEditor : ObservableObject
{
    private string parentPercentage = "0";

    public ObservableCollection<ClassRecordSubComponentDraft> Groups { get; } = [];
    public int ScoreColumnCapacity { get; }
    public IRelayCommand AddCommand { get; }
    public IRelayCommand<ClassRecordSubComponentDraft> RemoveCommand { get; }
    public IRelayCommand DistributeEquallyCommand { get; }

    public string ParentPercentage
    {
        get => parentPercentage;
        set
        {
            // SetProperty returns false for an unchanged value, which skips the extra
            // notifications.
            if (SetProperty(ref parentPercentage, value))
            {
                OnPropertyChanged(nameof(Summary));
                // DistributeEqually's availability depends on the parent value, so it has to be
                // re-queried here.
                DistributeEquallyCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public string Summary
    {
        get
        {
            // Unparsable counts add 0, so Summary still renders while the user is typing; for
            // example, "2", "x" and "3" give 5.
            var columns = Groups.Sum(group => int.TryParse(group.ScoreColumnCount,
                System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.CurrentCulture,
                out var value) ? value : 0);
            var percentage = Groups.Sum(group => TryParsePercentage(group.Percentage, out var value) ? value : 0);
            // With capacity 15, three groups of 5 columns at 10% each and a parent of "30", this
            // reads "15 of 15 available score columns  |  30%/30%".
            return $"{columns} of {ScoreColumnCapacity} available score columns  |  {percentage:0.##}%/{ParentPercentage.Trim()}%";
        }
    }

    public ClassRecordSubComponentEditor(int scoreColumnCapacity)
    {
        ScoreColumnCapacity = scoreColumnCapacity;
        // Each group needs at least one column, so adding stops once the group count reaches
        // capacity.
        AddCommand = new RelayCommand(Add, () => Groups.Count < ScoreColumnCapacity);
        RemoveCommand = new RelayCommand<ClassRecordSubComponentDraft>(Remove);
        // Mirrors the guard inside DistributeEqually, so the button is enabled only when the call
        // would act.
        DistributeEquallyCommand = new RelayCommand(DistributeEqually, () =>
            Groups.Count > 0
            && TryParsePercentage(ParentPercentage, out var parent)
            && double.IsFinite(parent)
            && parent is >= 0 and <= 100);
        Groups.CollectionChanged += OnGroupsChanged;
    }

    public void Load(IEnumerable<ClassRecordSubComponent> definitions)
    {
        // Clear raises a Reset event whose OldItems is null, so OnGroupsChanged cannot unhook
        // these drafts; they are unhooked here first.
        foreach (var group in Groups)
        {
            group.PropertyChanged -= OnGroupChanged;
        }

        Groups.Clear();
        // A null sequence loads as empty; each Add goes through OnGroupsChanged, which hooks the
        // new draft.
        foreach (var definition in definitions ?? [])
        {
            Groups.Add(new ClassRecordSubComponentDraft
            {
                Name = definition.Name,
                ScoreColumnCount = definition.ScoreColumnCount.ToString(System.Globalization.CultureInfo.CurrentCulture),
                Percentage = definition.Percentage
            });
        }
    }

    public void SeedDefaults()
    {
        // Leaves existing groups alone and seeds only an empty editor.
        if (Groups.Count > 0) return;
        // With capacity 10 this makes three groups of 3 columns (10 / 3), leaving one column
        // unused; capacity 0 skips the loop, so the division inside it never runs.
        var defaultCount = Math.Min(3, ScoreColumnCapacity);
        for (var index = 0; index < defaultCount; index++)
        {
            var columns = ScoreColumnCapacity / defaultCount;
            Groups.Add(new ClassRecordSubComponentDraft
            {
                Name = $"Sub-component {index + 1}",
                ScoreColumnCount = columns.ToString(System.Globalization.CultureInfo.CurrentCulture)
            });
        }
        // Uses the current parent value; while it is still the default "0", every group gets "0".
        DistributeEqually();
    }

    public bool TryValidate(out string error)
    {
        error = string.Empty;
        // Too many groups is also rejected, with the same message as having none.
        if (Groups.Count == 0 || Groups.Count > ScoreColumnCapacity)
        {
            error = "Add at least one sub-component.";
            return false;
        }
        if (!TryParsePercentage(ParentPercentage, out var parent) || !double.IsFinite(parent) || parent < 0 || parent > 100)
        {
            error = "Enter a valid main component percentage first.";
            return false;
        }

        var columnTotal = 0;
        var percentageTotal = 0.0;
        foreach (var group in Groups)
        {
            if (string.IsNullOrWhiteSpace(group.Name)) { error = "Name every sub-component."; return false; }
            if (!int.TryParse(group.ScoreColumnCount, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.CurrentCulture, out var columns) || columns < 1)
            { error = "Each sub-component needs at least one score column."; return false; }
            // No single share may exceed the main component's percentage.
            if (!TryParsePercentage(group.Percentage, out var percentage) || !double.IsFinite(percentage)
                || percentage < 0 || percentage > parent)
            { error = "Enter a valid percentage for every sub-component."; return false; }

            columnTotal += columns;
            percentageTotal += percentage;
        }

        // Names are compared trimmed and case-insensitively, so "Quiz" and " quiz" count as
        // duplicates.
        if (Groups.Select(group => group.Name.Trim()).Distinct(StringComparer.CurrentCultureIgnoreCase).Count() != Groups.Count)
        { error = "Give each sub-component a different name."; return false; }
        if (columnTotal > ScoreColumnCapacity)
        { error = $"Use no more than {ScoreColumnCapacity} score columns across the sub-components."; return false; }
        // The tolerance absorbs floating-point error from summing the decimal shares.
        if (Math.Abs(percentageTotal - parent) > 0.0001)
        { error = $"Sub-component percentages must total the main component's {parent:0.##}%."; return false; }
        return true;
    }

    /// <summary>
    /// Tries the current culture first and then the invariant one, so "12.5" is still accepted
    /// where the comma is the decimal separator.
    /// </summary>
    public static bool TryParsePercentage(string text, out double value) =>
        double.TryParse(text, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.CurrentCulture, out value)
        || double.TryParse(text, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out value);

    private void Add()
    {
        // Picks the lowest unused default name; with "Sub-component 1" and "Sub-component 3"
        // present, the new draft gets 2, along with the draft defaults of one column and "0".
        var number = 1;
        while (Groups.Any(group => string.Equals(group.Name.Trim(), $"Sub-component {number}",
                   StringComparison.CurrentCultureIgnoreCase)))
        {
            number++;
        }

        Groups.Add(new ClassRecordSubComponentDraft { Name = $"Sub-component {number}" });
    }

    private void Remove(ClassRecordSubComponentDraft? group)
    {
        // A null parameter is ignored; a removal unhooks the draft through OnGroupsChanged.
        if (group is not null) Groups.Remove(group);
    }

    private void DistributeEqually()
    {
        if (Groups.Count == 0 || !TryParsePercentage(ParentPercentage, out var parent)
            || !double.IsFinite(parent) || parent is < 0 or > 100)
        {
            return;
        }

        // Splits the parent in integer units of 0.0001% so the shares add exactly to the parent;
        // for 100% across three groups, 1,000,000 units give 333,334, 333,333 and 333,333, that is
        // 33.3334, 33.3333 and 33.3333.
        var totalWhole = (int)Math.Round(parent * 10_000, MidpointRounding.AwayFromZero);
        var baseWhole = totalWhole / Groups.Count;
        var remainder = totalWhole % Groups.Count;
        for (var index = 0; index < Groups.Count; index++)
        {
            var whole = baseWhole + (index < remainder ? 1 : 0);
            // Written with a "." separator, which TryParsePercentage reads back through its
            // invariant fallback.
            Groups[index].Percentage = (whole / 10_000.0).ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    private void OnGroupsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // On a Reset both lists are null, which is why Load unhooks drafts itself.
        if (e.OldItems is not null)
        {
            foreach (ClassRecordSubComponentDraft group in e.OldItems)
                group.PropertyChanged -= OnGroupChanged;
        }
        if (e.NewItems is not null)
        {
            foreach (ClassRecordSubComponentDraft group in e.NewItems)
                group.PropertyChanged += OnGroupChanged;
        }
        OnPropertyChanged(nameof(Summary));
        AddCommand.NotifyCanExecuteChanged();
        DistributeEquallyCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Only Summary depends on the values inside a draft; the commands depend only on the group
    /// count and the parent, so they are not refreshed here.
    /// </summary>
    private void OnGroupChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) =>
        OnPropertyChanged(nameof(Summary));
}
