namespace CyreDor.Application.Services;

/// <summary>
/// The Class Program saved by ClassProgramStoreService: the edit rows, the rendered slots and the
/// time settings. Edit rows win over slots when both are present.
/// </summary>
public sealed class ClassProgramStore
{
    public List<ClassProgramEditRowStore> EditRows { get; set; } = [];
    public List<ClassProgramSubjectGradeLevelStore> SubjectGradeLevelOptions { get; set; } = [];
    public string SelectedSubjectMinutes { get; set; } = string.Empty;
    public string MorningStartTime { get; set; } = string.Empty;
    public string HealthBreakMinutes { get; set; } = string.Empty;
    public string LunchBreakMinutes { get; set; } = string.Empty;
    public string FlagCeremonyMinutes { get; set; } = string.Empty;
    public bool IsTimeSlotLocked { get; set; }
    public List<ClassProgramSlotStore> Slots { get; set; } = [];
}

public sealed class ClassProgramEditRowStore
{
    public string TimeFrom { get; set; } = string.Empty;
    public string TimeTo { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
    public string Teacher { get; set; } = string.Empty;
    public bool IsMonday { get; set; }
    public bool IsTuesday { get; set; }
    public bool IsWednesday { get; set; }
    public bool IsThursday { get; set; }
    public bool IsFriday { get; set; }
}

/// <summary>
/// Whether a subject's grade level is shown with it in the program.
/// </summary>
public sealed class ClassProgramSubjectGradeLevelStore
{
    public string SubjectName { get; set; } = string.Empty;
    public bool IsGradeLevelEnabled { get; set; }
}

/// <summary>
/// One rendered timetable row. The per-day subject and teacher take precedence over the slot-wide
/// Subject and Teacher; slots from older files carry only the day text.
/// </summary>
public sealed class ClassProgramSlotStore
{
    public string TimeRange { get; set; } = string.Empty;
    public string Monday { get; set; } = string.Empty;
    public string Tuesday { get; set; } = string.Empty;
    public string Wednesday { get; set; } = string.Empty;
    public string Thursday { get; set; } = string.Empty;
    public string Friday { get; set; } = string.Empty;
    public string MondaySubject { get; set; } = string.Empty;
    public string MondayTeacher { get; set; } = string.Empty;
    public string TuesdaySubject { get; set; } = string.Empty;
    public string TuesdayTeacher { get; set; } = string.Empty;
    public string WednesdaySubject { get; set; } = string.Empty;
    public string WednesdayTeacher { get; set; } = string.Empty;
    public string ThursdaySubject { get; set; } = string.Empty;
    public string ThursdayTeacher { get; set; } = string.Empty;
    public string FridaySubject { get; set; } = string.Empty;
    public string FridayTeacher { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
    public string Teacher { get; set; } = string.Empty;
    public bool IsMonday { get; set; }
    public bool IsTuesday { get; set; }
    public bool IsWednesday { get; set; }
    public bool IsThursday { get; set; }
    public bool IsFriday { get; set; }
}
