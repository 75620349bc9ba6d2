namespace CyreDor.Application.Services;

/// <summary>
/// MALE / FEMALE count pair for a class attendance record.
/// </summary>
public sealed class ClassAttendanceCountStore
{
    /// <summary>
    /// Both counts start at zero, and setters store any int unchecked.
    /// </summary>
    public int Male { get; set; }
    public int Female { get; set; }
}
