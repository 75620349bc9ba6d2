/*
 * Holds one Saturday's day number, its display label and an on/off flag that notifies bound views
 * when it changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace CyreDor.Application.ViewModels;

public class SaturdayAttendanceOption(int day, bool isEnabled) : ObservableObject
{
    private bool _isEnabled = isEnabled;

    public int Day { get; } = day;

    public string Label => $"Sat {Day}";

    public bool IsEnabled
    {
        get => _isEnabled;
        // SetProperty raises a change notification only when the new value differs from the stored
        // one.
        set => SetProperty(ref _isEnabled, value);
    }
}
