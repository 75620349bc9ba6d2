/*
 * Holds one editable timetable row for data binding: start and end times, subject, teacher and a
 * flag per weekday. Typed times are rewritten in "h:mm tt" form as they change, with the end time
 * read relative to the start time. Setting the subject clears fields its kind rules out, refreshes
 * the kind flags, then calls SubjectChanged.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CyreDor.Core.Models;

namespace CyreDor.Application.ViewModels;

public partial class ClassProgramEditRow : ObservableObject
{
    [ObservableProperty]
    private string timeFrom = string.Empty;

    [ObservableProperty]
    private string timeTo = string.Empty;

    [ObservableProperty]
    private string subject = string.Empty;

    [ObservableProperty]
    private string teacher = string.Empty;

    [ObservableProperty]
    private bool isMonday;

    [ObservableProperty]
    private bool isTuesday;

    [ObservableProperty]
    private bool isWednesday;

    [ObservableProperty]
    private bool isThursday;

    [ObservableProperty]
    private bool isFriday;

    /// <summary>
    /// Set while a normalized time is written back, so the change handler that this write triggers
    /// does not normalize again.
    /// </summary>
    private bool isNormalizingTime;

    public System.Action<ClassProgramEditRow>? SubjectChanged { get; set; }

    public bool HasAnyDaySelected => IsMonday || IsTuesday || IsWednesday || IsThursday || IsFriday;

    public bool IsBreakSubject => ClassProgramSlot.IsBreakSubjectName(Subject);
    
    public bool IsAfterClassSubject => ClassProgramSlot.IsAfterClassSubjectName(Subject);
    
    public bool IsBlankSubject => ClassProgramSlot.IsBlankSubjectName(Subject);
    public bool IsSpecialSubject => ClassProgramSlot.IsSpecialSubjectName(Subject);

    public bool IsTeacherlessSubject => ClassProgramSlot.IsTeacherlessSubjectName(Subject);

    private void NormalizeTimeInput(string value, bool isEndTime)
    {
        if (isNormalizingTime || string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        // An end time is read relative to the start: with TimeFrom "10:00 AM", typing "7" in
        // TimeTo gives candidates 7:00 and 19:00, and the first one after 10:00 makes it "7:00
        // PM".
        System.TimeSpan? preferAfter = isEndTime && ClassProgramTimeNormalizer.TryGetScheduleTime(TimeFrom, out System.TimeSpan startTime)
            ? startTime
            : null;
        // Unparsable input stays as typed, and an already normalized value is not set again.
        if (!ClassProgramTimeNormalizer.TryNormalize(value, out string normalized, preferAfter)
            || string.Equals(value, normalized, System.StringComparison.Ordinal))
        {
            return;
        }

        isNormalizingTime = true;
        try
        {
            if (isEndTime)
            {
                TimeTo = normalized;
                return;
            }

            TimeFrom = normalized;
        }
        finally
        {
            isNormalizingTime = false;
        }
    }

    partial void OnTimeFromChanged(string value)
    {
        NormalizeTimeInput(value, isEndTime: false);
    }

    partial void OnTimeToChanged(string value)
    {
        NormalizeTimeInput(value, isEndTime: true);
    }

    partial void OnSubjectChanged(string value)
    {
        if (IsTeacherlessSubject)
        {
            Teacher = string.Empty;
        }
        else if (IsBlankSubject)
        {
            Teacher = string.Empty;
        }

        if (IsSpecialSubject)
        {
            IsMonday = false;
            IsTuesday = false;
            IsWednesday = false;
            IsThursday = false;
            IsFriday = false;
        }

        // Clearing the times passes empty values to the time handlers, which return at once.
        if (IsAfterClassSubject)
        {
            TimeFrom = string.Empty;
            TimeTo = string.Empty;
        }

        // The kind flags are computed from Subject, so their change notifications are raised here
        // by hand.
        OnPropertyChanged(nameof(IsBreakSubject));
        OnPropertyChanged(nameof(IsAfterClassSubject));
        OnPropertyChanged(nameof(IsBlankSubject));
            OnPropertyChanged(nameof(IsSpecialSubject));
        OnPropertyChanged(nameof(IsTeacherlessSubject));
        // Invoked last, so the callback sees the row with teacher, days and times already cleared.
        SubjectChanged?.Invoke(this);
    }
}
