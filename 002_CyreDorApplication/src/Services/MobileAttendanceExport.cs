namespace CyreDor.Application.Services;

/// <summary>
/// Attendance sent from the phone app: the teacher it was taken under, the class and one mark per
/// learner and date. MobileAttendanceImportService checks every field before anything is saved.
/// </summary>
public sealed class MobileAttendanceExport
{
    public int Version { get; set; }
    public string Username { get; set; } = string.Empty;
    public MobileAttendanceExportClass? ClassRecord { get; set; }
    public List<MobileAttendanceExportRecord>? Records { get; set; }
}

public sealed class MobileAttendanceExportClass
{
    public int ClassIndex { get; set; }
    public string Subject { get; set; } = string.Empty;
    public string GradeLevel { get; set; } = string.Empty;
    public string Section { get; set; } = string.Empty;
    public string? SchoolYear { get; set; }
}

/// <summary>
/// Date is "yyyy-MM-dd"; Gender is "M", "F" or empty; Status is present, absent, late or excused.
/// </summary>
public sealed class MobileAttendanceExportRecord
{
    public string StudentName { get; set; } = string.Empty;
    public string? StudentNumber { get; set; }
    public string Gender { get; set; } = string.Empty;
    public string Date { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
}
