namespace CyreDor.Application.Services;

/// <summary>
/// Attendance marked on the mobile app and sent over Bluetooth: the teacher account, the class it
/// was taken for, and one record per learner and date. MobileAttendanceImportService checks every
/// field before anything is written.
/// </summary>
public sealed class MobileAttendanceExport
{
    public int Version { get; set; }
    public string Username { get; set; } = string.Empty;
    public MobileAttendanceClassRecord? ClassRecord { get; set; }
    public List<MobileAttendanceRecord>? Records { get; set; }
}

public sealed class MobileAttendanceClassRecord
{
    public int ClassIndex { get; set; }
    public string Subject { get; set; } = string.Empty;
    public string GradeLevel { get; set; } = string.Empty;
    public string Section { get; set; } = string.Empty;
    public string? SchoolYear { get; set; }
}

/// <summary>
/// Date is yyyy-MM-dd; Status is present, absent, late or excused; Gender is "", "F" or "M".
/// </summary>
public sealed class MobileAttendanceRecord
{
    public string StudentName { get; set; } = string.Empty;
    public string? StudentNumber { get; set; }
    public string Gender { get; set; } = string.Empty;
    public string Date { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
}
