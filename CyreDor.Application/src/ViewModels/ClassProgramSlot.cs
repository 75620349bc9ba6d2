/*
 * Holds one row of a Monday–Friday class program for a preview grid: a time range, one subject and
 * teacher for the row, and which weekdays it applies to. RefreshDayCells turns the row's Subject
 * and Teacher into per-day text through SetDayCell. Break rows fill every day with the break
 * label, and after-class rows clear every day. Blank rows mark their selected days as blank, and a
 * run of two or more adjacent blank days with equal text is reported as one merged span whose days
 * hide their standard cells. The computed properties store nothing, so RefreshBlankDisplayState
 * and OnSubjectChanged raise their change notifications by hand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CyreDor.Application.ViewModels;

public partial class ClassProgramSlot : ObservableObject
{
    /// <summary>
    /// Reserved subject names; the Is…SubjectName helpers match them after trimming and ignoring
    /// case.
    /// </summary>
    public const string HealthBreakSubject = "Health Break";
    public const string LunchBreakSubject = "Lunch Break";
    public const string FlagCeremonySubject = "Flag Ceremony";
    public const string AfterClassSubject = "After Class";
    public const string BlankSubject = "Blank";

    [ObservableProperty]
    private string _timeRange = string.Empty;

    /// <summary>
    /// Per-day display text built by GetCombinedDayText; empty when the day is not selected.
    /// </summary>
    [ObservableProperty]
    private string _monday = string.Empty;

    [ObservableProperty]
    private string _tuesday = string.Empty;

    [ObservableProperty]
    private string _wednesday = string.Empty;

    [ObservableProperty]
    private string _thursday = string.Empty;

    [ObservableProperty]
    private string _friday = string.Empty;

    /// <summary>
    /// Trimmed per-day subject and teacher; for a blank row the subject slot holds the row's
    /// Teacher text and the teacher slot is empty.
    /// </summary>
    [ObservableProperty]
    private string _mondaySubject = string.Empty;

    [ObservableProperty]
    private string _mondayTeacher = string.Empty;

    [ObservableProperty]
    private string _tuesdaySubject = string.Empty;

    [ObservableProperty]
    private string _tuesdayTeacher = string.Empty;

    [ObservableProperty]
    private string _wednesdaySubject = string.Empty;

    [ObservableProperty]
    private string _wednesdayTeacher = string.Empty;

    [ObservableProperty]
    private string _thursdaySubject = string.Empty;

    [ObservableProperty]
    private string _thursdayTeacher = string.Empty;

    [ObservableProperty]
    private string _fridaySubject = string.Empty;

    [ObservableProperty]
    private string _fridayTeacher = string.Empty;

    /// <summary>
    /// Setting Subject runs OnSubjectChanged, which re-notifies the Is…Subject properties.
    /// </summary>
    [ObservableProperty]
    private string _subject = string.Empty;

    [ObservableProperty]
    private string _teacher = string.Empty;

    /// <summary>
    /// Selection flags are read by RefreshDayCells and written back by SetDayCell.
    /// </summary>
    [ObservableProperty]
    private bool _isMonday;

    [ObservableProperty]
    private bool _isTuesday;

    [ObservableProperty]
    private bool _isWednesday;

    [ObservableProperty]
    private bool _isThursday;

    [ObservableProperty]
    private bool _isFriday;

    /// <summary>
    /// True only when the day is selected and SetDayCell was called with isBlank.
    /// </summary>
    [ObservableProperty]
    private bool _isMondayBlank;

    [ObservableProperty]
    private bool _isTuesdayBlank;

    [ObservableProperty]
    private bool _isWednesdayBlank;

    [ObservableProperty]
    private bool _isThursdayBlank;

    [ObservableProperty]
    private bool _isFridayBlank;

    /// <summary>
    /// Gets whether this row represents a health break, lunch break or flag ceremony.
    /// </summary>
    public bool IsBreakSubject => IsBreakSubjectName(Subject);

    /// <summary>
    /// IsSpecialSubject covers breaks and after-class rows but not blank rows; IsTeacherlessSubject
    /// is the same set.
    /// </summary>
    public bool IsAfterClassSubject => IsAfterClassSubjectName(Subject);
    public bool IsBlankSubject => IsBlankSubjectName(Subject);
    public bool IsSpecialSubject => IsSpecialSubjectName(Subject);
    public bool IsTeacherlessSubject => IsTeacherlessSubjectName(Subject);
    public bool HasMergedBlankSpan => TryGetMergedBlankSpan(out _, out _, out _);
    /// <summary>
    /// Each property recomputes the span; the grid column is the day index plus one, so a span
    /// starting on Tuesday (index 1) gives column 2, and with no span it falls back to column 1.
    /// </summary>
    public int BlankStartGridColumn => TryGetMergedBlankSpan(out int startDayIndex, out _, out _) ? startDayIndex + 1 : 1;
    public int BlankColumnSpan => TryGetMergedBlankSpan(out _, out int columnSpan, out _) ? columnSpan : 1;
    public string BlankMergedText => TryGetMergedBlankSpan(out _, out _, out string text) ? text : string.Empty;
    /// <summary>
    /// Hidden for unselected days, for break rows, and for blank days inside a merged span.
    /// </summary>
    public bool ShowMondayStandardCell => ShouldShowStandardDayCell(0);
    public bool ShowTuesdayStandardCell => ShouldShowStandardDayCell(1);
    public bool ShowWednesdayStandardCell => ShouldShowStandardDayCell(2);
    public bool ShowThursdayStandardCell => ShouldShowStandardDayCell(3);
    public bool ShowFridayStandardCell => ShouldShowStandardDayCell(4);

    /// <summary>
    /// Rebuilds the per-day display cells from the raw slot state.
    /// Day-level merges are collapsed into a single spanned cell.
    /// </summary>
    public void RefreshDayCells()
    {
        // Break is checked first, so a break row is never treated as blank; selection flags are
        // left as they are, but ShouldShowStandardDayCell hides every standard cell for breaks.
        if (IsBreakSubject)
        {
            string breakLabel = (Subject ?? string.Empty).Trim();
            SetAllDayCells(breakLabel, string.Empty, breakLabel);
            ClearBlankDayFlags();
            return;
        }

        // After-class rows empty all day text but keep the selection flags.
        if (IsAfterClassSubject)
        {
            SetAllDayCells(string.Empty, string.Empty, string.Empty);
            ClearBlankDayFlags();
            return;
        }

        // Teacher is passed as the subject with an empty teacher, so each selected day's text is
        // the trimmed Teacher value and the merge comparison runs on that text.
        if (IsBlankSubject)
        {
            SetDayCell(0, IsMonday, Teacher, string.Empty, isBlank: true);
            SetDayCell(1, IsTuesday, Teacher, string.Empty, isBlank: true);
            SetDayCell(2, IsWednesday, Teacher, string.Empty, isBlank: true);
            SetDayCell(3, IsThursday, Teacher, string.Empty, isBlank: true);
            SetDayCell(4, IsFriday, Teacher, string.Empty, isBlank: true);
            return;
        }

        SetDayCell(0, IsMonday, Subject, Teacher);
        SetDayCell(1, IsTuesday, Subject, Teacher);
        SetDayCell(2, IsWednesday, Subject, Teacher);
        SetDayCell(3, IsThursday, Subject, Teacher);
        SetDayCell(4, IsFriday, Subject, Teacher);
    }

    /// <summary>
    /// Updates a single weekday cell and the combined properties consumed by the preview UI.
    /// </summary>
    public void SetDayCell(int dayIndex, bool isSelected, string subject, string teacher, bool isBlank = false)
    {
        // Unselected days always get empty text and a false blank flag, whatever subject, teacher
        // or isBlank were passed.
        string normalizedSubject = isSelected ? (subject ?? string.Empty).Trim() : string.Empty;
        string normalizedTeacher = isSelected ? (teacher ?? string.Empty).Trim() : string.Empty;
        string combinedText = GetCombinedDayText(normalizedSubject, normalizedTeacher);
        bool normalizedIsBlank = isSelected && isBlank;

        // A dayIndex outside 0–4 writes no cell but still raises the blank display notifications.
        switch (dayIndex)
        {
            case 0:
                IsMonday = isSelected;
                MondaySubject = normalizedSubject;
                MondayTeacher = normalizedTeacher;
                Monday = combinedText;
                IsMondayBlank = normalizedIsBlank;
                break;
            case 1:
                IsTuesday = isSelected;
                TuesdaySubject = normalizedSubject;
                TuesdayTeacher = normalizedTeacher;
                Tuesday = combinedText;
                IsTuesdayBlank = normalizedIsBlank;
                break;
            case 2:
                IsWednesday = isSelected;
                WednesdaySubject = normalizedSubject;
                WednesdayTeacher = normalizedTeacher;
                Wednesday = combinedText;
                IsWednesdayBlank = normalizedIsBlank;
                break;
            case 3:
                IsThursday = isSelected;
                ThursdaySubject = normalizedSubject;
                ThursdayTeacher = normalizedTeacher;
                Thursday = combinedText;
                IsThursdayBlank = normalizedIsBlank;
                break;
            case 4:
                IsFriday = isSelected;
                FridaySubject = normalizedSubject;
                FridayTeacher = normalizedTeacher;
                Friday = combinedText;
                IsFridayBlank = normalizedIsBlank;
                break;
        }

        // Notified after every write because the merged span depends on all five days at once.
        RefreshBlankDisplayState();
    }

    /// <summary>
    /// Leaves selection and blank flags untouched and raises no span notifications; both callers
    /// follow it with ClearBlankDayFlags.
    /// </summary>
    private void SetAllDayCells(string subject, string teacher, string combinedText)
    {
        MondaySubject = subject;
        MondayTeacher = teacher;
        Monday = combinedText;
        TuesdaySubject = subject;
        TuesdayTeacher = teacher;
        Tuesday = combinedText;
        WednesdaySubject = subject;
        WednesdayTeacher = teacher;
        Wednesday = combinedText;
        ThursdaySubject = subject;
        ThursdayTeacher = teacher;
        Thursday = combinedText;
        FridaySubject = subject;
        FridayTeacher = teacher;
        Friday = combinedText;
    }

    private void ClearBlankDayFlags()
    {
        IsMondayBlank = false;
        IsTuesdayBlank = false;
        IsWednesdayBlank = false;
        IsThursdayBlank = false;
        IsFridayBlank = false;
        RefreshBlankDisplayState();
    }

    private bool ShouldShowStandardDayCell(int dayIndex)
    {
        bool isDaySelected = dayIndex switch
        {
            0 => IsMonday,
            1 => IsTuesday,
            2 => IsWednesday,
            3 => IsThursday,
            4 => IsFriday,
            _ => false
        };

        // A blank day is hidden only when a valid merged span exists, so a lone blank day still
        // shows its own cell.
        return isDaySelected && !IsBreakSubject && !(HasMergedBlankSpan && IsBlankDay(dayIndex));
    }

    private bool IsBlankDay(int dayIndex)
    {
        return dayIndex switch
        {
            0 => IsMondayBlank,
            1 => IsTuesdayBlank,
            2 => IsWednesdayBlank,
            3 => IsThursdayBlank,
            4 => IsFridayBlank,
            _ => false
        };
    }

    private string GetBlankDayText(int dayIndex)
    {
        return dayIndex switch
        {
            0 => MondaySubject,
            1 => TuesdaySubject,
            2 => WednesdaySubject,
            3 => ThursdaySubject,
            4 => FridaySubject,
            _ => string.Empty
        };
    }

    /// <summary>
    /// Finds the blank days in order and accepts them only if they are adjacent and share text.
    /// Example: Tuesday to Thursday blank with "Study" gives [1,2,3], start 1, span 3, and 3-1+1
    /// equals the count of 3, so it succeeds. Monday and Wednesday only give [0,2], and 2-0+1 is 3,
    /// not 2, so it fails.
    /// </summary>
    private bool TryGetMergedBlankSpan(out int startDayIndex, out int columnSpan, out string text)
    {
        startDayIndex = 0;
        columnSpan = 1;
        text = string.Empty;

        List<int> selectedBlankDays = Enumerable.Range(0, 5)
            .Where(IsBlankDay)
            .ToList();

        // One or no blank day is drawn as ordinary cells.
        if (selectedBlankDays.Count < 2)
        {
            return false;
        }

        // The out values may already be set when a later check returns false; the public
        // properties use them only on a true result.
        startDayIndex = selectedBlankDays[0];
        columnSpan = selectedBlankDays.Count;

        if (selectedBlankDays[^1] - startDayIndex + 1 != selectedBlankDays.Count)
        {
            return false;
        }

        string mergedText = GetBlankDayText(startDayIndex).Trim();
        // Comparison ignores case, so "Study" and "study" merge, and the first day's trimmed text
        // is shown.
        if (!selectedBlankDays.All(dayIndex =>
                string.Equals(GetBlankDayText(dayIndex).Trim(), mergedText, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        text = mergedText;
        return true;
    }

    /// <summary>
    /// These computed properties have no backing fields, so nothing else announces their changes.
    /// </summary>
    private void RefreshBlankDisplayState()
    {
        OnPropertyChanged(nameof(HasMergedBlankSpan));
        OnPropertyChanged(nameof(BlankStartGridColumn));
        OnPropertyChanged(nameof(BlankColumnSpan));
        OnPropertyChanged(nameof(BlankMergedText));
        OnPropertyChanged(nameof(ShowMondayStandardCell));
        OnPropertyChanged(nameof(ShowTuesdayStandardCell));
        OnPropertyChanged(nameof(ShowWednesdayStandardCell));
        OnPropertyChanged(nameof(ShowThursdayStandardCell));
        OnPropertyChanged(nameof(ShowFridayStandardCell));
    }

    /// <summary>
    /// Subject and teacher are joined by a newline, so "Math" with teacher text X gives "Math\nX";
    /// if either is blank or whitespace, the other is returned alone.
    /// </summary>
    private static string GetCombinedDayText(string subject, string teacher)
    {
        if (string.IsNullOrWhiteSpace(subject))
        {
            return teacher;
        }

        return string.IsNullOrWhiteSpace(teacher)
            ? subject
            : $"{subject}\n{teacher}";
    }

    /// <summary>
    /// Detects the supported Class Program break-only rows.
    /// </summary>
    public static bool IsBreakSubjectName(string? subject)
    {
        // Null is treated as empty and padding is trimmed, so " lunch break " matches.
        string normalizedSubject = (subject ?? string.Empty).Trim();
        return string.Equals(normalizedSubject, HealthBreakSubject, StringComparison.OrdinalIgnoreCase)
               || string.Equals(normalizedSubject, LunchBreakSubject, StringComparison.OrdinalIgnoreCase)
               || string.Equals(normalizedSubject, FlagCeremonySubject, StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsAfterClassSubjectName(string? subject)
    {
        string normalizedSubject = (subject ?? string.Empty).Trim();
        return string.Equals(normalizedSubject, AfterClassSubject, StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsBlankSubjectName(string? subject)
    {
        string normalizedSubject = (subject ?? string.Empty).Trim();
        return string.Equals(normalizedSubject, BlankSubject, StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsSpecialSubjectName(string? subject)
    {
        return IsBreakSubjectName(subject) || IsAfterClassSubjectName(subject);
    }

    /// <summary>
    /// Defers to IsSpecialSubjectName, so breaks and after-class rows are the teacherless ones.
    /// </summary>
    public static bool IsTeacherlessSubjectName(string? subject)
    {
        return IsSpecialSubjectName(subject);
    }

    /// <summary>
    /// Runs from the generated Subject setter; it does not rebuild the day cells, so
    /// RefreshDayCells must still be called to update them.
    /// </summary>
    partial void OnSubjectChanged(string value)
    {
        OnPropertyChanged(nameof(IsBreakSubject));
        OnPropertyChanged(nameof(IsAfterClassSubject));
        OnPropertyChanged(nameof(IsBlankSubject));
        OnPropertyChanged(nameof(IsSpecialSubject));
        OnPropertyChanged(nameof(IsTeacherlessSubject));
    }
}
