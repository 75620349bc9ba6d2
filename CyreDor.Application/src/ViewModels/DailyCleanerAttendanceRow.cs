/*
 * Wraps one cleaner's attendance record for binding. A status change is written straight into that
 * record, and then both the bound views and the owner's callback are notified.
 */
namespace CyreDor.Application.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;
using CyreDor.Application.Services;

/// <summary>
/// A cleaner whose attendance status can be switched between the
/// known statuses; changes are reported back to the owner.
/// </summary>
public sealed class DailyCleanerAttendanceRow : ObservableObject
{
    private readonly Action<DailyCleanerAttendanceRow> _changed;

    public DailyCleanerAttendanceRow(
        int number,
        DailyCleanerAttendance record,
        Action<DailyCleanerAttendanceRow> changed)
    {
        _changed = changed;
        Number = number;
        Record = record;
    }

    public int Number { get; }
    public DailyCleanerAttendance Record { get; }

    public string Name => Record.Name;
    public string Initials => DailyCleanerDisplay.Initials(Name);

    public string Status
    {
        get => Record.Status;
        set
        {
            // Values outside DailyCleanersSchedule.Statuses, and repeats of the current status,
            // are ignored, so neither notification fires.
            if (!DailyCleanersSchedule.Statuses.Contains(value) || value == Record.Status)
            {
                return;
            }

            Record.Status = value;
            OnPropertyChanged();
            // Runs after the record is updated, so the owner already sees the new status.
            _changed(this);
        }
    }
}
