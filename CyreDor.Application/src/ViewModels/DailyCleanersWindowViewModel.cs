namespace CyreDor.Application.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Application.Services;

/// <summary>
/// One learner in the roster, shown inside a day group or on
/// the unassigned-learners list. Wraps the persistence record so
/// bindings can observe day changes without the
/// service layer carrying MVVM concerns.
/// </summary>
public sealed class DailyCleanerLearnerRow : ObservableObject
{
    private readonly Action<DailyCleanerLearnerRow> _changed;

    public DailyCleanerLearnerRow(DailyCleanerAssignment assignment, Action<DailyCleanerLearnerRow> changed)
    {
        _changed = changed;
        Assignment = assignment;
    }

    public DailyCleanerAssignment Assignment { get; }

    public string Name => Assignment.Name;
    public string Initials => DailyCleanerDisplay.Initials(Name);

    public int DayIndex
    {
        get => Assignment.DayIndex;
        set
        {
            // -1 means unassigned and 0 to 4 are the day groups; out-of-range or unchanged values
            // are ignored, so nothing is raised or reported.
            if (value is < -1 or > 4 || value == Assignment.DayIndex)
            {
                return;
            }

            // The record is updated before notifying and calling back, so the owner reads the new
            // day.
            Assignment.DayIndex = value;
            OnPropertyChanged();
            _changed(this);
        }
    }
}

/// <summary>
/// A day group — Monday through Friday — listing the
/// learners who clean on that day, with a picker to add unassigned
/// learners and a command to remove members.
/// </summary>
public sealed partial class DailyCleanersGroup : ObservableObject
{
    private readonly int _dayIndex;
    private readonly Action<DailyCleanerLearnerRow, int> _assign;

    public DailyCleanersGroup(
        string name,
        int dayIndex,
        IReadOnlyList<DailyCleanerLearnerRow> members,
        IReadOnlyList<DailyCleanerLearnerRow> availableLearners,
        Action<DailyCleanerLearnerRow, int> assign)
    {
        _dayIndex = dayIndex;
        _assign = assign;
        Name = name;
        // First three letters upper-cased, e.g. "Monday" -> "MON"; shorter names are kept whole.
        ShortName = name.Length >= 3 ? name[..3].ToUpperInvariant() : name.ToUpperInvariant();
        Members = members;
        AvailableLearners = availableLearners;
    }

    public string Name { get; }
    public string ShortName { get; }
    public bool IsToday => DailyCleanersSchedule.DayIndex(DateTime.Today) == _dayIndex;
    public IReadOnlyList<DailyCleanerLearnerRow> Members { get; }
    public IReadOnlyList<DailyCleanerLearnerRow> AvailableLearners { get; }
    public string CountLabel => $"{Members.Count} learner{(Members.Count == 1 ? string.Empty : "s")}";
    public bool IsEmpty => Members.Count == 0;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AddMemberCommand))]
    private DailyCleanerLearnerRow? selectedLearner;

    /// <summary>
    /// Only an unassigned learner still on this group's picker list can be added.
    /// </summary>
    private bool CanAddMember()
    {
        var learner = SelectedLearner;
        return learner is not null
            && learner.DayIndex == -1
            && AvailableLearners.Contains(learner);
    }

    [RelayCommand(CanExecute = nameof(CanAddMember))]
    private void AddMember()
    {
        // Rechecked here because Execute does not consult CanExecute, and a learner's day can
        // change without re-raising it.
        if (CanAddMember())
        {
            _assign(SelectedLearner!, _dayIndex);
        }
    }

    [RelayCommand]
    private void RemoveMember(DailyCleanerLearnerRow? learner)
    {
        // Only a member of this day can be removed; -1 returns the learner to the unassigned list.
        if (learner is not null && learner.DayIndex == _dayIndex && Members.Contains(learner))
        {
            _assign(learner, -1);
        }
    }
}

internal static class DailyCleanerDisplay
{
    /// <summary>
    /// First-last names: first letter of each of the first two words
    /// ("Mark Adams" -> "MA"). Last-first names
    /// ("Adams, Mark"): first name's letter then last name's letter
    /// ("MA").
    /// </summary>
    public static string Initials(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "?";
        }

        // Splits at the first comma only; with empty parts dropped, "Adams," yields one part and
        // takes the space path.
        var parts = name.Split(',', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 2)
        {
            var lastFirst = FirstLetter(parts[1]) + FirstLetter(parts[0]);
            return lastFirst.Length > 0 ? lastFirst : "?";
        }

        var firstLast = string.Concat(name.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Take(2)
            .Select(FirstLetter));
        return firstLast.Length > 0 ? firstLast : "?";
    }

    /// <summary>
    /// A part starting with a non-letter adds nothing; if no letter remains the caller returns "?".
    /// </summary>
    internal static string FirstLetter(string text) =>
        text.Length > 0 && char.IsLetter(text[0]) ? char.ToUpperInvariant(text[0]).ToString() : string.Empty;
}
