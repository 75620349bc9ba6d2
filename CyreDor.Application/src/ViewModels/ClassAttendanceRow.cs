/*
 * Holds one student's row in a class attendance grid: per-month daily attendance statuses, absent
 * and tardy counts, and RFID time-in and time-out logs keyed by calendar date. InitializeMonths
 * rebuilds every month from an optional earlier snapshot, and SetMonth then points the Current*
 * collections and counts at one month's stored data, so edits through SetAttendanceStatus change
 * that month in place. Each day is kept twice, as a normalized status string and as a checked
 * flag, and the two are updated together. RFID scans fill a per-date time log whose today entry is
 * mirrored into the bindable time properties, and GetMonthSnapshot copies everything back out for
 * saving.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CyreDor.Application.Services;

namespace CyreDor.Application.ViewModels;

public class ClassAttendanceRow : ObservableObject
{
    public const string AbsentAttendanceStatus = "";
    public const string PresentAttendanceStatus = "P";
    public const string TardyAttendanceStatus = "L";
    public const string ExcusedAttendanceStatus = "E";

    private const string MorningShift = "Morning Shift";
    private const string AfternoonShift = "Afternoon Shift";
    private const string MonthLabelFormat = "MMM yyyy";

    private int    _no;
    private int    _studentId;
    private string _studentName        = string.Empty;
    private bool   _isFemale;
    private bool   _isRfidCardAssigned;
    private string _assignedRfidCardUid = string.Empty;
    private ObservableCollection<bool> _currentDays = new();
    private ObservableCollection<string> _currentAttendanceStatuses = new();
    private int _absent;
    private int _tardy;
    private string _currentMonth = string.Empty;
    private string _morningTimeIn = string.Empty;
    private string _morningTimeOut = string.Empty;
    private string _afternoonTimeIn = string.Empty;
    private string _afternoonTimeOut = string.Empty;

    /// <summary>
    /// Keyed with the default case-sensitive comparer, unlike the count and time-log maps below, so
    /// SetMonth must receive the month key exactly as InitializeMonths stored it.
    /// </summary>
    private readonly Dictionary<string, ObservableCollection<bool>> _attendanceByMonth = new();
    private readonly Dictionary<string, ObservableCollection<string>> _attendanceStatusByMonth = new();
    private readonly Dictionary<string, int> _absentByMonth = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> _tardyByMonth = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, ClassAttendanceTimeLogStore> _timeLogsByDate = new(StringComparer.OrdinalIgnoreCase);

    public int No { get => _no; set => SetProperty(ref _no, value); }
    public int StudentId { get => _studentId; set => SetProperty(ref _studentId, value); }
    public string StudentName { get => _studentName; set => SetProperty(ref _studentName, value); }
    public bool IsFemale { get => _isFemale; set => SetProperty(ref _isFemale, value); }
    public bool IsRfidCardAssigned
    {
        get => _isRfidCardAssigned;
        set => SetProperty(ref _isRfidCardAssigned, value);
    }

    public string AssignedRfidCardUid
    {
        get => _assignedRfidCardUid;
        set => SetProperty(ref _assignedRfidCardUid, value);
    }

    public ObservableCollection<bool> CurrentDays
    {
        get => _currentDays;
        private set => SetProperty(ref _currentDays, value);
    }

    public ObservableCollection<string> CurrentAttendanceStatuses
    {
        get => _currentAttendanceStatuses;
        private set => SetProperty(ref _currentAttendanceStatuses, value);
    }

    /// <summary>
    /// Clamps negatives to zero, and writes the new value back to the current month's entry only
    /// when the value changed and a month is selected.
    /// </summary>
    public int Absent
    {
        get => _absent;
        set
        {
            var normalized = Math.Max(0, value);
            if (SetProperty(ref _absent, normalized) && !string.IsNullOrWhiteSpace(_currentMonth))
                _absentByMonth[_currentMonth] = normalized;
        }
    }

    public int Tardy
    {
        get => _tardy;
        set
        {
            var normalized = Math.Max(0, value);
            if (SetProperty(ref _tardy, normalized) && !string.IsNullOrWhiteSpace(_currentMonth))
                _tardyByMonth[_currentMonth] = normalized;
        }
    }

    public string MorningTimeIn
    {
        get => _morningTimeIn;
        private set => SetProperty(ref _morningTimeIn, value);
    }

    public string MorningTimeOut
    {
        get => _morningTimeOut;
        private set => SetProperty(ref _morningTimeOut, value);
    }

    public string AfternoonTimeIn
    {
        get => _afternoonTimeIn;
        private set => SetProperty(ref _afternoonTimeIn, value);
    }

    public string AfternoonTimeOut
    {
        get => _afternoonTimeOut;
        private set => SetProperty(ref _afternoonTimeOut, value);
    }

    /// <summary>
    /// Discards all stored months and time logs, then rebuilds one entry per month. It does not
    /// touch the current month or the Current* collections, so SetMonth must be called afterwards
    /// to bind the rebuilt data. monthDayCountResolver gives each month's length, raised to at
    /// least one day.
    /// </summary>
    public void InitializeMonths(
        IEnumerable<string> months,
        ClassAttendanceMonthSnapshot? previousSnapshot,
        Func<string, int> monthDayCountResolver)
    {
        _attendanceByMonth.Clear();
        _attendanceStatusByMonth.Clear();
        _absentByMonth.Clear();
        _tardyByMonth.Clear();
        _timeLogsByDate.Clear();

        // Time logs are copied rather than shared, so later scans never change the snapshot that
        // was passed in.
        if (previousSnapshot is not null)
        {
            foreach (var timeLog in previousSnapshot.TimeLogsByDate)
                _timeLogsByDate[timeLog.Key] = CopyTimeLog(timeLog.Value);
        }

        foreach (var month in months)
        {
            var dayCount = Math.Max(1, monthDayCountResolver(month));
            // Every day starts absent. Saved values then fill the front of the list: for a 31-day
            // month with 20 saved entries, days 21 to 31 stay absent, and extra saved entries
            // beyond the day count are dropped.
            var attendance = Enumerable.Repeat(AbsentAttendanceStatus, dayCount).ToList();
            // Status lists take priority. The boolean lists are read only when a month has no
            // status list, and they map true to present and false to absent.
            if (previousSnapshot is not null &&
                previousSnapshot.AttendanceStatusByMonth.TryGetValue(month, out var previousAttendanceStatuses))
            {
                for (var i = 0; i < dayCount && i < previousAttendanceStatuses.Count; i++)
                    attendance[i] = NormalizeAttendanceStatus(previousAttendanceStatuses[i]);
            }
            else if (previousSnapshot is not null &&
                     previousSnapshot.AttendanceByMonth.TryGetValue(month, out var previousAttendance))
            {
                for (var i = 0; i < dayCount && i < previousAttendance.Count; i++)
                    attendance[i] = previousAttendance[i] ? PresentAttendanceStatus : AbsentAttendanceStatus;
            }

            _attendanceStatusByMonth[month] = new ObservableCollection<string>(attendance);
            _attendanceByMonth[month] = new ObservableCollection<bool>(attendance.Select(IsAttendanceStatusChecked));
            _absentByMonth[month] = previousSnapshot is not null && previousSnapshot.AbsentByMonth.TryGetValue(month, out var absent)
                ? Math.Max(0, absent)
                : 0;
            _tardyByMonth[month] = previousSnapshot is not null && previousSnapshot.TardyByMonth.TryGetValue(month, out var tardy)
                ? Math.Max(0, tardy)
                : 0;
        }

        RefreshTodayTimeLog();
    }

    /// <summary>
    /// A blank or unknown month clears the selection to empty collections and zero counts. A known
    /// month exposes the stored collection instances themselves, not copies.
    /// </summary>
    public void SetMonth(string month)
    {
        if (string.IsNullOrWhiteSpace(month) || !_attendanceByMonth.TryGetValue(month, out var days))
        {
            _currentMonth = string.Empty;
            CurrentDays = new ObservableCollection<bool>();
            CurrentAttendanceStatuses = new ObservableCollection<string>();
            // Sets the backing fields directly, bypassing the Absent and Tardy setters, so that
            // switching months never writes a count back into the per-month dictionaries.
            SetProperty(ref _absent, 0, nameof(Absent));
            SetProperty(ref _tardy, 0, nameof(Tardy));
            return;
        }

        _currentMonth = month;
        CurrentDays = days;
        // Rebuilds a missing status list from the checked flags and stores it, so the month keeps
        // that list from then on.
        if (!_attendanceStatusByMonth.TryGetValue(month, out var statuses))
        {
            statuses = new ObservableCollection<string>(days.Select(isPresent => isPresent ? PresentAttendanceStatus : AbsentAttendanceStatus));
            _attendanceStatusByMonth[month] = statuses;
        }

        CurrentAttendanceStatuses = statuses;
        SetProperty(ref _absent, _absentByMonth.TryGetValue(month, out var absent) ? absent : 0, nameof(Absent));
        SetProperty(ref _tardy, _tardyByMonth.TryGetValue(month, out var tardy) ? tardy : 0, nameof(Tardy));
    }

    /// <summary>
    /// Pads both current collections with absent entries up to dayCount. Each collection is padded
    /// on its own, so they can differ in length if one was already longer.
    /// </summary>
    public void EnsureAttendanceDayCount(int dayCount)
    {
        var normalizedCount = Math.Max(0, dayCount);
        while (CurrentAttendanceStatuses.Count < normalizedCount)
            CurrentAttendanceStatuses.Add(AbsentAttendanceStatus);

        while (CurrentDays.Count < normalizedCount)
            CurrentDays.Add(false);
    }

    /// <summary>
    /// Reading a day past the end has a side effect: it appends absent entries up to that day
    /// before returning the status.
    /// </summary>
    public string GetAttendanceStatus(int dayIndex)
    {
        if (dayIndex < 0)
            return AbsentAttendanceStatus;

        EnsureAttendanceDayCount(dayIndex + 1);
        return NormalizeAttendanceStatus(CurrentAttendanceStatuses[dayIndex]);
    }

    /// <summary>
    /// Cycles the day through present, tardy, excused, absent and back to present. Any status that
    /// is not present, tardy or excused advances to present.
    /// </summary>
    public string GetNextAttendanceStatus(int dayIndex)
        => GetAttendanceStatus(dayIndex) switch
        {
            PresentAttendanceStatus => TardyAttendanceStatus,
            TardyAttendanceStatus => ExcusedAttendanceStatus,
            ExcusedAttendanceStatus => AbsentAttendanceStatus,
            _ => PresentAttendanceStatus
        };

    /// <summary>
    /// Negative indexes are ignored. Each collection is assigned only when its value actually
    /// changes, which avoids raising collection-change notifications for no-op edits.
    /// </summary>
    public void SetAttendanceStatus(int dayIndex, string status)
    {
        if (dayIndex < 0)
            return;

        EnsureAttendanceDayCount(dayIndex + 1);

        var normalizedStatus = NormalizeAttendanceStatus(status);
        if (!string.Equals(CurrentAttendanceStatuses[dayIndex], normalizedStatus, StringComparison.Ordinal))
            CurrentAttendanceStatuses[dayIndex] = normalizedStatus;

        var isChecked = IsAttendanceStatusChecked(normalizedStatus);
        if (CurrentDays[dayIndex] != isChecked)
            CurrentDays[dayIndex] = isChecked;
    }

    public bool IsAttending(int dayIndex)
        => IsAttendanceStatusChecked(GetAttendanceStatus(dayIndex));

    public bool IsPresent(int dayIndex)
        => string.Equals(GetAttendanceStatus(dayIndex), PresentAttendanceStatus, StringComparison.Ordinal);

    public bool IsTardy(int dayIndex)
        => string.Equals(GetAttendanceStatus(dayIndex), TardyAttendanceStatus, StringComparison.Ordinal);

    public bool IsExcused(int dayIndex)
        => string.Equals(GetAttendanceStatus(dayIndex), ExcusedAttendanceStatus, StringComparison.Ordinal);

    /// <summary>
    /// Excused days are not counted as attending, so IsAbsent returns true for them.
    /// </summary>
    public bool IsAbsent(int dayIndex)
        => !IsAttending(dayIndex);

    /// <summary>
    /// Returns a one-letter mark for display, with "A" for every status that is not present, tardy
    /// or excused.
    /// </summary>
    public string GetAttendanceDayMark(int dayIndex)
        => GetAttendanceStatus(dayIndex) switch
        {
            PresentAttendanceStatus => "P",
            TardyAttendanceStatus => "L",
            ExcusedAttendanceStatus => "E",
            _ => "A"
        };

    /// <summary>
    /// Trims the input and matches it case-insensitively against the codes and their word aliases,
    /// so " late ", "t" and "Tardy" all become the tardy code. Null and any unrecognized text
    /// become absent.
    /// </summary>
    public static string NormalizeAttendanceStatus(string status)
    {
        var value = (status ?? string.Empty).Trim();
        if (string.Equals(value, PresentAttendanceStatus, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "Present", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, bool.TrueString, StringComparison.OrdinalIgnoreCase))
        {
            return PresentAttendanceStatus;
        }

        if (string.Equals(value, TardyAttendanceStatus, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "T", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "Late", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "Tardy", StringComparison.OrdinalIgnoreCase))
        {
            return TardyAttendanceStatus;
        }

        if (string.Equals(value, ExcusedAttendanceStatus, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "Excused", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "Excuse", StringComparison.OrdinalIgnoreCase))
        {
            return ExcusedAttendanceStatus;
        }

        return AbsentAttendanceStatus;
    }

    /// <summary>
    /// Only present and tardy set the checked flag. This rule keeps CurrentDays consistent with
    /// CurrentAttendanceStatuses.
    /// </summary>
    private static bool IsAttendanceStatusChecked(string status)
    {
        var normalized = NormalizeAttendanceStatus(status);
        return string.Equals(normalized, PresentAttendanceStatus, StringComparison.Ordinal) ||
               string.Equals(normalized, TardyAttendanceStatus, StringComparison.Ordinal);
    }

    /// <summary>
    /// Copies every list and time log into new objects, so the snapshot does not change when the
    /// row is edited later. Status values are normalized again on the way out.
    /// </summary>
    public ClassAttendanceMonthSnapshot GetMonthSnapshot()
        => new(
            _attendanceByMonth.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.ToList()),
            _attendanceStatusByMonth.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.Select(NormalizeAttendanceStatus).ToList()),
            _absentByMonth.ToDictionary(kvp => kvp.Key, kvp => kvp.Value, StringComparer.OrdinalIgnoreCase),
            _tardyByMonth.ToDictionary(kvp => kvp.Key, kvp => kvp.Value, StringComparer.OrdinalIgnoreCase),
            _timeLogsByDate.ToDictionary(kvp => kvp.Key, kvp => CopyTimeLog(kvp.Value), StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Logs the scan under its date key in "h:mm tt" form, for example "7:05 AM". For a named
    /// shift, the first scan sets time-in and each later scan overwrites time-out. For any other
    /// shift, a scan before noon sets the morning time-in once and a scan from noon onward sets the
    /// afternoon time-out once. Later scans in that case change nothing and return an "already
    /// recorded" message.
    /// </summary>
    public string RecordRfidScan(DateTime scanTime, string classShift)
    {
        var key = scanTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        if (!_timeLogsByDate.TryGetValue(key, out var timeLog))
        {
            timeLog = new ClassAttendanceTimeLogStore();
            _timeLogsByDate[key] = timeLog;
        }

        var formattedTime = scanTime.ToString("h:mm tt", CultureInfo.InvariantCulture);
        string result;
        if (string.Equals(classShift, MorningShift, StringComparison.Ordinal))
            result = RecordMorningScan(timeLog, formattedTime);
        else if (string.Equals(classShift, AfternoonShift, StringComparison.Ordinal))
            result = RecordAfternoonScan(timeLog, formattedTime);
        else if (scanTime.TimeOfDay < TimeSpan.FromHours(12))
        {
            if (string.IsNullOrWhiteSpace(timeLog.MorningTimeIn))
            {
                timeLog.MorningTimeIn = formattedTime;
                result = "morning time-in";
            }
            else
                result = "morning time-in already recorded";
        }
        else if (string.IsNullOrWhiteSpace(timeLog.AfternoonTimeOut))
        {
            timeLog.AfternoonTimeOut = formattedTime;
            result = "afternoon time-out";
        }
        else
            result = "afternoon time-out already recorded";

        // Keeps the bound time properties in step with today's log after every scan.
        RefreshTodayTimeLog();
        return result;
    }

    /// <summary>
    /// A named shift needs both its own time-in and time-out. Any other shift needs the morning
    /// time-in and the afternoon time-out, matching what RecordRfidScan can set for it.
    /// </summary>
    public bool IsRfidAttendanceComplete(DateTime date, string classShift)
    {
        var key = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        if (!_timeLogsByDate.TryGetValue(key, out var timeLog))
            return false;

        if (string.Equals(classShift, MorningShift, StringComparison.Ordinal))
        {
            return !string.IsNullOrWhiteSpace(timeLog.MorningTimeIn) &&
                   !string.IsNullOrWhiteSpace(timeLog.MorningTimeOut);
        }

        if (string.Equals(classShift, AfternoonShift, StringComparison.Ordinal))
        {
            return !string.IsNullOrWhiteSpace(timeLog.AfternoonTimeIn) &&
                   !string.IsNullOrWhiteSpace(timeLog.AfternoonTimeOut);
        }

        return !string.IsNullOrWhiteSpace(timeLog.MorningTimeIn) &&
               !string.IsNullOrWhiteSpace(timeLog.AfternoonTimeOut);
    }

    /// <summary>
    /// True when at least one field that counts for the shift holds a time, even if the day is not
    /// complete.
    /// </summary>
    public bool HasRfidScanOnDate(DateTime date, string classShift)
    {
        var key = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        if (!_timeLogsByDate.TryGetValue(key, out var timeLog))
            return false;

        if (string.Equals(classShift, MorningShift, StringComparison.Ordinal))
            return HasTimeValue(timeLog.MorningTimeIn) || HasTimeValue(timeLog.MorningTimeOut);

        if (string.Equals(classShift, AfternoonShift, StringComparison.Ordinal))
            return HasTimeValue(timeLog.AfternoonTimeIn) || HasTimeValue(timeLog.AfternoonTimeOut);

        return HasTimeValue(timeLog.MorningTimeIn) || HasTimeValue(timeLog.AfternoonTimeOut);
    }

    public bool HasPendingRfidAttendanceOnDate(DateTime date, string classShift)
        => HasRfidScanOnDate(date, classShift) && !IsRfidAttendanceComplete(date, classShift);

    /// <summary>
    /// Strictly later only: a login exactly at classStartTime does not count as late. A date with
    /// no parsable login returns false.
    /// </summary>
    public bool IsRfidLoginAfterStartOnDate(DateTime date, string classShift, TimeSpan classStartTime)
        => TryGetRfidLoginTimeOnDate(date, classShift, out var loginTime) && loginTime > classStartTime;

    public string GetRfidLoginTimeLabel(DateTime date, string classShift)
        => TryGetRfidLoginTimeOnDate(date, classShift, out var loginTime)
            ? ClassProgramTimeNormalizer.Format(loginTime)
            : "No login";

    /// <summary>
    /// Returns "No RFID scan today" when the date has no log at all, and otherwise lists only the
    /// non-blank times for the shift.
    /// </summary>
    public string GetRfidScanSummary(DateTime date, string classShift)
    {
        var key = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        if (!_timeLogsByDate.TryGetValue(key, out var timeLog))
            return "No RFID scan today";

        if (string.Equals(classShift, MorningShift, StringComparison.Ordinal))
        {
            return FormatRfidScanSummary(
                ("In", timeLog.MorningTimeIn),
                ("Out", timeLog.MorningTimeOut));
        }

        if (string.Equals(classShift, AfternoonShift, StringComparison.Ordinal))
        {
            return FormatRfidScanSummary(
                ("In", timeLog.AfternoonTimeIn),
                ("Out", timeLog.AfternoonTimeOut));
        }

        return FormatRfidScanSummary(
            ("Morning in", timeLog.MorningTimeIn),
            ("Afternoon out", timeLog.AfternoonTimeOut));
    }

    /// <summary>
    /// Takes the earliest time among the shift's candidates that ClassProgramTimeNormalizer can
    /// parse. Blank or unparsable values are skipped, and the method returns false if none remain.
    /// </summary>
    private bool TryGetRfidLoginTimeOnDate(DateTime date, string classShift, out TimeSpan loginTime)
    {
        loginTime = default;
        var key = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        if (!_timeLogsByDate.TryGetValue(key, out var timeLog))
            return false;

        var candidates = GetRfidLoginTimeCandidates(timeLog, classShift)
            .Select(value => ClassProgramTimeNormalizer.TryGetScheduleTime(value, out var parsedTime) ? parsedTime : (TimeSpan?)null)
            .Where(value => value.HasValue)
            .Select(value => value!.Value)
            .ToList();

        if (candidates.Count == 0)
            return false;

        loginTime = candidates.Min();
        return true;
    }

    private static IEnumerable<string> GetRfidLoginTimeCandidates(ClassAttendanceTimeLogStore timeLog, string classShift)
    {
        if (string.Equals(classShift, MorningShift, StringComparison.Ordinal))
        {
            yield return timeLog.MorningTimeIn;
            yield break;
        }

        if (string.Equals(classShift, AfternoonShift, StringComparison.Ordinal))
        {
            yield return timeLog.AfternoonTimeIn;
            yield break;
        }

        // For an unrecognized shift, all four fields are candidates, so the earliest recorded time
        // of the day counts as the login.
        yield return timeLog.MorningTimeIn;
        yield return timeLog.AfternoonTimeIn;
        yield return timeLog.MorningTimeOut;
        yield return timeLog.AfternoonTimeOut;
    }

    /// <summary>
    /// Text that mirrors the completion rule in IsRfidAttendanceComplete for the same shift, so
    /// change both together.
    /// </summary>
    public string GetRfidCompletionRequirement(string classShift)
    {
        if (string.Equals(classShift, MorningShift, StringComparison.Ordinal))
            return "morning time-in and morning time-out are recorded";

        if (string.Equals(classShift, AfternoonShift, StringComparison.Ordinal))
            return "afternoon time-in and afternoon time-out are recorded";

        return "morning time-in and afternoon time-out are recorded";
    }

    /// <summary>
    /// Expects a label such as "Mar 2024" in the invariant culture. A blank or unparsable label
    /// gives an empty list. Otherwise the method returns one row for every day of that month, with
    /// blank times on days that have no log.
    /// </summary>
    public IReadOnlyList<ClassAttendanceTimeRecordRow> GetTimeRecords(string monthLabel)
    {
        if (string.IsNullOrWhiteSpace(monthLabel) ||
            !DateTime.TryParseExact(
                monthLabel.Trim(),
                MonthLabelFormat,
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var month))
        {
            return Array.Empty<ClassAttendanceTimeRecordRow>();
        }

        var rows = new List<ClassAttendanceTimeRecordRow>();
        var dayCount = DateTime.DaysInMonth(month.Year, month.Month);
        for (var day = 1; day <= dayCount; day++)
        {
            var date = new DateTime(month.Year, month.Month, day);
            _timeLogsByDate.TryGetValue(
                date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                out var timeLog);

            rows.Add(new ClassAttendanceTimeRecordRow
            {
                Date = date,
                DateLabel = date.ToString("MMM d, yyyy", CultureInfo.InvariantCulture),
                DayLabel = date.ToString("ddd", CultureInfo.InvariantCulture),
                MorningTimeIn = timeLog?.MorningTimeIn ?? string.Empty,
                MorningTimeOut = timeLog?.MorningTimeOut ?? string.Empty,
                AfternoonTimeIn = timeLog?.AfternoonTimeIn ?? string.Empty,
                AfternoonTimeOut = timeLog?.AfternoonTimeOut ?? string.Empty
            });
        }

        return rows;
    }

    /// <summary>
    /// The first scan of the shift sets time-in, and every later scan overwrites time-out, so the
    /// last scan of the day wins.
    /// </summary>
    private static string RecordMorningScan(ClassAttendanceTimeLogStore timeLog, string formattedTime)
    {
        if (string.IsNullOrWhiteSpace(timeLog.MorningTimeIn))
        {
            timeLog.MorningTimeIn = formattedTime;
            return "morning time-in";
        }

        timeLog.MorningTimeOut = formattedTime;
        return "morning time-out";
    }

    private static string RecordAfternoonScan(ClassAttendanceTimeLogStore timeLog, string formattedTime)
    {
        if (string.IsNullOrWhiteSpace(timeLog.AfternoonTimeIn))
        {
            timeLog.AfternoonTimeIn = formattedTime;
            return "afternoon time-in";
        }

        timeLog.AfternoonTimeOut = formattedTime;
        return "afternoon time-out";
    }

    /// <summary>
    /// Reads the log for the local current date, so the four time properties always describe today,
    /// whichever month is selected.
    /// </summary>
    private void RefreshTodayTimeLog()
    {
        var key = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        _timeLogsByDate.TryGetValue(key, out var timeLog);

        MorningTimeIn = timeLog?.MorningTimeIn ?? string.Empty;
        MorningTimeOut = timeLog?.MorningTimeOut ?? string.Empty;
        AfternoonTimeIn = timeLog?.AfternoonTimeIn ?? string.Empty;
        AfternoonTimeOut = timeLog?.AfternoonTimeOut ?? string.Empty;
    }

    /// <summary>
    /// A null source yields a log whose four times are all blank.
    /// </summary>
    private static ClassAttendanceTimeLogStore CopyTimeLog(ClassAttendanceTimeLogStore? source)
        => new()
        {
            MorningTimeIn = source?.MorningTimeIn ?? string.Empty,
            MorningTimeOut = source?.MorningTimeOut ?? string.Empty,
            AfternoonTimeIn = source?.AfternoonTimeIn ?? string.Empty,
            AfternoonTimeOut = source?.AfternoonTimeOut ?? string.Empty
        };

    private static bool HasTimeValue(string value) => !string.IsNullOrWhiteSpace(value);

    /// <summary>
    /// Joins the non-blank entries with a bullet, for example "In: 7:05 AM • Out: 11:30 AM". When a
    /// log exists but every relevant time is blank, it falls back to "RFID scan recorded today".
    /// </summary>
    private static string FormatRfidScanSummary(params (string Label, string Time)[] entries)
    {
        var parts = entries
            .Where(entry => HasTimeValue(entry.Time))
            .Select(entry => $"{entry.Label}: {entry.Time}")
            .ToList();

        return parts.Count == 0
            ? "RFID scan recorded today"
            : string.Join(" • ", parts);
    }

    /// <summary>
    /// Copies only the checked flags per month. Tardy and excused cannot be told apart here, so use
    /// GetMonthSnapshot when the full statuses are needed.
    /// </summary>
    public Dictionary<string, List<bool>> GetMonthAttendanceSnapshot()
        => _attendanceByMonth.ToDictionary(
            kvp => kvp.Key,
            kvp => kvp.Value.ToList());
}
