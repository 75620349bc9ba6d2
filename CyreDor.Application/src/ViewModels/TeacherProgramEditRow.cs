/*
 * Holds one editable row of a teacher's weekly program: a time range, a subject, a grade section,
 * free text and Monday to Friday flags, each raising change notifications. The subject name sorts
 * the row into break, blank, editable, after-class and merged-day kinds by a trimmed,
 * case-insensitive match against the constants. Setting Subject clears the fields that its kind
 * disables, re-raises every derived flag and then calls SubjectChanged. Typed times are rewritten
 * through ClassProgramTimeNormalizer, with the end time normalized against the parsed start time,
 * and a guard flag stops the write-back from normalizing itself again.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CyreDor.Application.Services;

namespace CyreDor.Application.ViewModels;

public partial class TeacherProgramEditRow : ObservableObject
{
    public const string FlagCeremonySubject = "FLAG CEREMONY";
    public const string HealthBreakSubject = "HEALTH BREAK";
    public const string LunchBreakSubject = "LUNCH BREAK";
    public const string ClassAdvisershipSubject = "CLASS ADVISERSHIP";
    public const string CoordinatorshipSubject = "COORDINATORSHIP";
    public const string BlankSubject = "Blank";
    public const string EditableSubject = "EDITABLE";
    public const string AfterClassSubject = "AFTER CLASS";

    /// <summary>
    /// True only while NormalizeTimeInput writes a normalized value back. The nested change hook
    /// that this write fires then returns at once.
    /// </summary>
    private bool isNormalizingTime;

    [ObservableProperty]
    private string timeFrom = string.Empty;

    [ObservableProperty]
    private string timeTo = string.Empty;

    [ObservableProperty]
    private string subject = string.Empty;

    [ObservableProperty]
    private string gradeSection = string.Empty;

    public ObservableCollection<string> GradeSectionOptions { get; } = new();

    [ObservableProperty]
    private string editableText = string.Empty;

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

    public bool HasAnyDaySelected => IsMonday || IsTuesday || IsWednesday || IsThursday || IsFriday;
    public bool IsBreakSubject => IsBreakSubjectName(Subject);
    public bool IsBlankSubject => IsBlankSubjectName(Subject);
    public bool IsEditableSubject => IsEditableSubjectName(Subject);
    public bool IsAfterClassSubject => IsAfterClassSubjectName(Subject);
    public bool IsMergedDaySubject => IsMergedDaySubjectName(Subject);
    public bool IsSpecialSubject => IsSpecialSubjectName(Subject);
    public bool UsesEditableText => IsEditableSubject || IsBlankSubject;
    public bool IsSectionDisabledSubject => IsSpecialSubject || IsMergedDaySubject || UsesEditableText;
    public bool AreDaysDisabled => IsSpecialSubject;
    /// <summary>
    /// Called with this row as the last step of OnSubjectChanged, after fields are cleared and
    /// flags re-raised, so a listener sees the final state.
    /// </summary>
    public Action<TeacherProgramEditRow>? SubjectChanged { get; set; }

    /// <summary>
    /// Only TimeFrom itself is normalized here. A TimeTo that was normalized against the old start
    /// time is not revisited.
    /// </summary>
    partial void OnTimeFromChanged(string value) => NormalizeTimeInput(value, isEndTime: false);

    partial void OnTimeToChanged(string value) => NormalizeTimeInput(value, isEndTime: true);

    private void NormalizeTimeInput(string value, bool isEndTime)
    {
        // An empty or whitespace value is left as it is, so a cleared field stays cleared. This
        // also covers the after-class reset in OnSubjectChanged.
        if (isNormalizingTime || string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        // The start time is passed only when normalizing the end time, and only if TimeFrom
        // parses. Otherwise the normalizer gets null.
        TimeSpan? startTime = isEndTime && ClassProgramTimeNormalizer.TryGetScheduleTime(TimeFrom, out var parsedStart)
            ? parsedStart
            : null;
        // If the value fails to normalize, or is already in normalized form, the property keeps
        // what was typed and no second set happens.
        if (!ClassProgramTimeNormalizer.TryNormalize(value, out var normalized, startTime) ||
            string.Equals(value, normalized, StringComparison.Ordinal))
        {
            return;
        }

        // Assigning the property re-enters its change hook. The flag makes that call return early,
        // and the finally block resets the flag even if a handler throws.
        isNormalizingTime = true;
        try
        {
            if (isEndTime)
            {
                TimeTo = normalized;
            }
            else
            {
                TimeFrom = normalized;
            }
        }
        finally
        {
            isNormalizingTime = false;
        }
    }

    /// <summary>
    /// A null subject counts as empty, and padding and case are ignored. For example, " lunch break
    /// " is a break subject.
    /// </summary>
    public static bool IsBreakSubjectName(string? subject)
    {
        var normalized = (subject ?? string.Empty).Trim();
        return string.Equals(normalized, FlagCeremonySubject, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(normalized, HealthBreakSubject, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(normalized, LunchBreakSubject, StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsBlankSubjectName(string? subject) =>
        string.Equals((subject ?? string.Empty).Trim(), BlankSubject, StringComparison.OrdinalIgnoreCase);

    public static bool IsAfterClassSubjectName(string? subject) =>
        string.Equals((subject ?? string.Empty).Trim(), AfterClassSubject, StringComparison.OrdinalIgnoreCase);

    public static bool IsMergedDaySubjectName(string? subject)
    {
        var normalized = (subject ?? string.Empty).Trim();
        return string.Equals(normalized, ClassAdvisershipSubject, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(normalized, CoordinatorshipSubject, StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsEditableSubjectName(string? subject) =>
        string.Equals((subject ?? string.Empty).Trim(), EditableSubject, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Special subjects disable both the section and the day flags. Merged-day, blank and editable
    /// subjects disable only the section.
    /// </summary>
    public static bool IsSpecialSubjectName(string? subject) => IsBreakSubjectName(subject) || IsAfterClassSubjectName(subject);

    partial void OnSubjectChanged(string value)
    {
        // Checks run against the new Subject because the generated setter stores it before calling
        // this hook.
        if (IsSectionDisabledSubject)
        {
            GradeSection = string.Empty;
        }

        if (AreDaysDisabled)
        {
            IsMonday = false;
            IsTuesday = false;
            IsWednesday = false;
            IsThursday = false;
            IsFriday = false;
        }

        if (IsAfterClassSubject)
        {
            TimeFrom = string.Empty;
            TimeTo = string.Empty;
        }

        // These computed properties read Subject, but the generator raises change notifications
        // only for Subject itself, so each must be raised here by name.
        OnPropertyChanged(nameof(IsBreakSubject));
        OnPropertyChanged(nameof(IsBlankSubject));
        OnPropertyChanged(nameof(IsEditableSubject));
        OnPropertyChanged(nameof(IsAfterClassSubject));
        OnPropertyChanged(nameof(IsMergedDaySubject));
        OnPropertyChanged(nameof(IsSpecialSubject));
        OnPropertyChanged(nameof(UsesEditableText));
        OnPropertyChanged(nameof(IsSectionDisabledSubject));
        OnPropertyChanged(nameof(AreDaysDisabled));
        SubjectChanged?.Invoke(this);
    }
}
