/*
 * Bundles five string-keyed attendance dictionaries into one sealed object so they can be passed
 * and read together. The constructor keeps the caller's dictionary references as given, so later
 * changes to those dictionaries show through this snapshot.
 */
using System.Collections.Generic;
using CyreDor.Application.Services;

namespace CyreDor.Application.ViewModels;

public sealed class ClassAttendanceMonthSnapshot
{
    public ClassAttendanceMonthSnapshot(
        Dictionary<string, System.Collections.Generic.List<bool>> attendanceByMonth,
        Dictionary<string, System.Collections.Generic.List<string>> attendanceStatusByMonth,
        Dictionary<string, int> absentByMonth,
        Dictionary<string, int> tardyByMonth,
        Dictionary<string, ClassAttendanceTimeLogStore> timeLogsByDate)
    {
        // There are no null checks here, so any of the five properties is null if the caller
        // passed null.
        AttendanceByMonth = attendanceByMonth;
        AttendanceStatusByMonth = attendanceStatusByMonth;
        AbsentByMonth = absentByMonth;
        TardyByMonth = tardyByMonth;
        TimeLogsByDate = timeLogsByDate;
    }

    public Dictionary<string, System.Collections.Generic.List<bool>> AttendanceByMonth { get; }
    public Dictionary<string, System.Collections.Generic.List<string>> AttendanceStatusByMonth { get; }
    public Dictionary<string, int> AbsentByMonth { get; }
    public Dictionary<string, int> TardyByMonth { get; }
    public Dictionary<string, ClassAttendanceTimeLogStore> TimeLogsByDate { get; }
}
