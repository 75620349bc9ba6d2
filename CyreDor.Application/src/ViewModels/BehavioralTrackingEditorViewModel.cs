/*
 * Plain records describe the tracking sheet's sections, rows, frequency headers, raw records and
 * calendar days, while two observable classes handle selection. A record group takes its
 * selectable details in the constructor and subscribes to each one's change notifications. Any
 * detail's IsSelected change then raises the group's own IsSelected notification and its
 * SelectionChanged event. Setting the group's IsSelected pushes that value down to every detail.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CyreDor.Application.ViewModels;

public sealed record BehavioralTrackingFrequencyGroup(string Label);

public sealed record BehavioralTrackingFrequencyColumn(string Label);

public sealed record BehavioralTrackingSection(
    string Title,
    IReadOnlyList<BehavioralTrackingRow> Rows);

public sealed record BehavioralTrackingRow(string Text, bool IsCategory)
{
    public static BehavioralTrackingRow Category(string text) => new(text, true);

    public static BehavioralTrackingRow Item(string text) => new(text, false);
}

public sealed record BehavioralTrackingRecord(
    int Number,
    string StudentName,
    string Behavior,
    DateTime Date)
{
    /// <summary>
    /// Uses the current culture's abbreviated month name, an unpadded day and a four-digit year.
    /// </summary>
    public string DateText => Date.ToString("MMM d, yyyy");
}

public sealed class BehavioralTrackingRecordGroup : ObservableObject
{
    private bool isExpanded;

    public BehavioralTrackingRecordGroup(
        int number,
        string studentName,
        int frequency,
        string behavior,
        string dateText,
        IReadOnlyList<BehavioralTrackingRecordDetail> details)
    {
        Number = number;
        StudentName = studentName;
        Frequency = frequency;
        Behavior = behavior;
        DateText = dateText;
        Details = details;

        // This subscription is what lets toggling a single detail update the group's checkbox
        // state.
        foreach (var detail in Details)
        {
            detail.PropertyChanged += OnDetailPropertyChanged;
        }
    }

    public event EventHandler? SelectionChanged;

    public int Number { get; }

    public string StudentName { get; }

    public int Frequency { get; }

    public string Behavior { get; }

    public string DateText { get; }

    public IReadOnlyList<BehavioralTrackingRecordDetail> Details { get; }

    /// <summary>
    /// Relies on the Frequency passed in by the caller, not on Details.Count; for example, 1 gives
    /// false and 2 gives true.
    /// </summary>
    public bool HasMultipleRecords => Frequency > 1;

    public bool IsSelected
    {
        // An empty Details list reads as unselected, and a single unselected detail makes the
        // whole group unselected.
        get => Details.Count > 0 && Details.All(detail => detail.IsSelected);
        set
        {
            // Each detail whose value actually changes notifies the handler below, so
            // SelectionChanged fires once per changed detail and then once more here.
            foreach (var detail in Details)
            {
                detail.IsSelected = value;
            }

            OnPropertyChanged(nameof(IsSelected));
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public bool IsExpanded
    {
        get => isExpanded;
        set => SetProperty(ref isExpanded, value);
    }

    private void OnDetailPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only selection changes matter to the group.
        if (e.PropertyName != nameof(BehavioralTrackingRecordDetail.IsSelected))
        {
            return;
        }

        OnPropertyChanged(nameof(IsSelected));
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }
}

public sealed partial class BehavioralTrackingRecordDetail : ObservableObject
{
    /// <summary>
    /// The generated IsSelected property raises PropertyChanged only when the new value differs.
    /// </summary>
    [ObservableProperty]
    private bool isSelected;

    public BehavioralTrackingRecordDetail(
        int recordNumber,
        int frequency,
        string behavior,
        DateTime date)
    {
        RecordNumber = recordNumber;
        Frequency = frequency;
        Behavior = behavior;
        Date = date;
    }

    public int RecordNumber { get; }

    public int Frequency { get; }

    public string Behavior { get; }

    public DateTime Date { get; }

    public string DateText => Date.ToString("MMM d, yyyy");
}

public sealed record BehaviorCalendarDay(
    DateTime Date,
    string Label,
    bool IsCurrentMonth,
    bool IsSelected,
    bool IsToday);
