/*
 * Provides the display model for one row of the teacher program grid: a time range, one cell per
 * weekday and an optional editable overlay. The overlay covers the days flagged in a bitmask. The
 * overlay's column, grid column and span are worked out from the lowest and highest set bits, and
 * the day cells under it are hidden. Change hooks on the flag and the mask re-raise all the
 * computed properties that depend on them.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CyreDor.Application.Services;

namespace CyreDor.Application.ViewModels;

public partial class TeacherProgramRow : ObservableObject
{
    private const int ScheduleDayCount = 5;

    [ObservableProperty]
    private string timeRange = string.Empty;

    [ObservableProperty]
    private bool isBlankRow;

    [ObservableProperty]
    private bool isEditableMergedRow;

    [ObservableProperty]
    private string editableText = string.Empty;

    /// <summary>
    /// Bit i marks weekday i, with 0 as Monday. For example, 0b01110 marks Tuesday through
    /// Thursday.
    /// </summary>
    [ObservableProperty]
    private int editableDaysMask;

    [ObservableProperty]
    private TeacherProgramCell monday = new();

    [ObservableProperty]
    private TeacherProgramCell tuesday = new();

    [ObservableProperty]
    private TeacherProgramCell wednesday = new();

    [ObservableProperty]
    private TeacherProgramCell thursday = new();

    [ObservableProperty]
    private TeacherProgramCell friday = new();

    /// <summary>
    /// A mask of zero hides the overlay even when the row is flagged as merged.
    /// </summary>
    public bool ShowEditableOverlay => IsEditableMergedRow && EditableDaysMask > 0;
    public int EditableOverlayColumn => GetFirstSelectedDayIndex(EditableDaysMask);
    /// <summary>
    /// Offset by one, so day index 0 maps to grid column 1.
    /// </summary>
    public int EditableOverlayGridColumn => EditableOverlayColumn + 1;
    public int EditableOverlayColumnSpan => GetSelectedDaySpan(EditableDaysMask);
    public bool ShowMondayCell => ShouldShowDayCell(0);
    public bool ShowTuesdayCell => ShouldShowDayCell(1);
    public bool ShowWednesdayCell => ShouldShowDayCell(2);
    public bool ShowThursdayCell => ShouldShowDayCell(3);
    public bool ShowFridayCell => ShouldShowDayCell(4);

    /// <summary>
    /// Hides every cell from the first set day up to the last set day, gaps included. For a mask of
    /// 0b01010, the start is 1 and the span is 3, so Tuesday to Thursday are hidden and Monday and
    /// Friday show.
    /// </summary>
    private bool ShouldShowDayCell(int dayIndex)
    {
        if (!ShowEditableOverlay)
        {
            return true;
        }

        var overlayStart = EditableOverlayColumn;
        var overlayEnd = overlayStart + EditableOverlayColumnSpan;
        return dayIndex < overlayStart || dayIndex >= overlayEnd;
    }

    private void NotifyDayCellVisibilityChanged()
    {
        OnPropertyChanged(nameof(ShowMondayCell));
        OnPropertyChanged(nameof(ShowTuesdayCell));
        OnPropertyChanged(nameof(ShowWednesdayCell));
        OnPropertyChanged(nameof(ShowThursdayCell));
        OnPropertyChanged(nameof(ShowFridayCell));
    }

    /// <summary>
    /// Only the five lowest bits are examined. With none set, the result falls back to 0, so a mask
    /// of 0 points at Monday.
    /// </summary>
    private static int GetFirstSelectedDayIndex(int mask)
    {
        for (var index = 0; index < ScheduleDayCount; index++)
        {
            if ((mask & (1 << index)) != 0)
            {
                return index;
            }
        }

        return 0;
    }

    /// <summary>
    /// Spans from the first set bit to the last, inclusive, with a minimum of 1. A mask of 0b10001
    /// gives first 0 and last 4, so the span is 5.
    /// </summary>
    private static int GetSelectedDaySpan(int mask)
    {
        var first = GetFirstSelectedDayIndex(mask);
        var last = first;
        for (var index = first; index < ScheduleDayCount; index++)
        {
            if ((mask & (1 << index)) != 0)
            {
                last = index;
            }
        }

        return Math.Max(1, last - first + 1);
    }

    /// <summary>
    /// The overlay and visibility properties are computed from this flag and the mask, so each is
    /// re-raised by name when either one changes.
    /// </summary>
    partial void OnIsEditableMergedRowChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowEditableOverlay));
        OnPropertyChanged(nameof(EditableOverlayColumn));
        OnPropertyChanged(nameof(EditableOverlayGridColumn));
        OnPropertyChanged(nameof(EditableOverlayColumnSpan));
        NotifyDayCellVisibilityChanged();
    }

    partial void OnEditableTextChanged(string value) => OnPropertyChanged(nameof(ShowEditableOverlay));

    partial void OnEditableDaysMaskChanged(int value)
    {
        OnPropertyChanged(nameof(ShowEditableOverlay));
        OnPropertyChanged(nameof(EditableOverlayColumn));
        OnPropertyChanged(nameof(EditableOverlayGridColumn));
        OnPropertyChanged(nameof(EditableOverlayColumnSpan));
        NotifyDayCellVisibilityChanged();
    }
}
