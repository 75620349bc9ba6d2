/*
 * Turns RFID card scans into daily attendance for the class and manages which card belongs to
 * which learner. ProcessRfidScan runs each scan through a fixed chain of checks: premium access,
 * assignment capture, scanner state, card lookup, then calendar rules. It records the scan on the
 * matching row, then calls SaveAttendanceState and PublishRfidScanDisplay so the monitor can
 * refresh. The card map _rfidStudentKeysByCard links a normalized UID to a learner key and is
 * shared by scanning, assignment, removal and the row indicators. The today lists split learners
 * into present, late and absent by comparing their first scan with the earliest class start in the
 * class program.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Application.Services;

namespace CyreDor.Application.ViewModels;

public partial class ClassAttendanceViewModel : ObservableObject
{
    /// <summary>
    /// The checks run in a fixed order, and each one stops at the first failure. Card capture for
    /// an open assignment popup comes before the scanner-enabled check, so a card can be captured
    /// while the scanner is paused. Rejections that happen after the learner is found still pass
    /// the row, so the display can show who scanned.
    /// </summary>
    public void ProcessRfidScan(string? rawUid)
    {
        // Blank input, or input with no letters or digits, becomes an empty UID and is ignored
        // without any display update.
        var uid = NormalizeRfidUid(rawUid);
        if (string.IsNullOrWhiteSpace(uid))
        {
            return;
        }

        if (!EnsurePremiumAttendanceAccess())
        {
            PublishRfidScanDisplay(uid, null, "Premium required", "Premium Account is required to use RFID attendance.", "Premium");
            return;
        }

        if (IsRfidAssignmentPopupOpen)
        {
            PendingRfidUid = uid;
            PublishRfidScanDisplay(uid, null, "Card captured", $"Card {uid} captured. Choose a learner, then save the assignment.", "Captured");
            return;
        }

        if (!IsRfidScannerEnabled)
        {
            return;
        }

        // An unknown card opens the assignment popup with the scanned UID already pending, so the
        // operator only has to pick the learner.
        if (!_rfidStudentKeysByCard.TryGetValue(uid, out var studentKey))
        {
            var message = $"Card {uid} is not assigned yet. Choose the learner who owns this card.";
            OpenRfidAssignment(uid, message);
            PublishRfidScanDisplay(uid, null, "Not recorded", message, "Unassigned");
            return;
        }

        // The lookup matches the stored key against keys rebuilt from the current rows, comparing
        // case-insensitively. A learner removed from the class leaves a stale entry, which this
        // branch treats as unassigned.
        var row = AttendanceRows.FirstOrDefault(r => string.Equals(GetRfidStudentKey(r), studentKey, StringComparison.OrdinalIgnoreCase));
        if (row is null)
        {
            var message = $"The learner previously assigned to card {uid} is no longer in this class. Assign the card again.";
            OpenRfidAssignment(uid, message);
            PublishRfidScanDisplay(uid, null, "Not recorded", message, "Unassigned");
            return;
        }

        var today = DateTime.Today;
        if (today.DayOfWeek == DayOfWeek.Sunday)
        {
            PublishRfidScanDisplay(uid, row, "Not recorded", "Attendance was not recorded because today is Sunday.", "Rejected");
            return;
        }

        // The month label is built with invariant culture, so it has the same "MMM yyyy" form as
        // the entries in Months, for example "Mar 2025", whatever the system locale.
        var attendanceMonth = today.ToString("MMM yyyy", CultureInfo.InvariantCulture);
        if (!Months.Contains(attendanceMonth))
        {
            PublishRfidScanDisplay(uid, row, "Not recorded", $"Attendance was not recorded because {attendanceMonth} is outside the configured school year.", "Rejected");
            return;
        }

        // Saturdays are rejected unless that specific date is enabled. Sundays were already
        // rejected above, and other weekdays skip this check.
        if (today.DayOfWeek == DayOfWeek.Saturday && !IsSaturdayEnabled(today.Day))
        {
            PublishRfidScanDisplay(uid, row, "Not recorded", $"Attendance was not recorded because Saturday {today.Day} is not enabled.", "Rejected");
            return;
        }

        // SelectedMonth is switched to today's month before the no-class check runs and before
        // row.CurrentDays is indexed.
        if (!string.Equals(SelectedMonth, attendanceMonth, StringComparison.OrdinalIgnoreCase))
        {
            SelectedMonth = attendanceMonth;
        }

        if (IsNoClassDay(today.Day))
        {
            PublishRfidScanDisplay(uid, row, "Not recorded", $"Attendance was not recorded because {today:MMMM d, yyyy} is tagged as no class.", "Rejected");
            return;
        }

        // Day of month maps to a zero-based index. For example, the 15th becomes index 14, and it
        // must fall inside the row's CurrentDays list.
        var dayIndex = today.Day - 1;
        if (dayIndex < 0 || dayIndex >= row.CurrentDays.Count)
        {
            PublishRfidScanDisplay(uid, row, "Not recorded", "Attendance was not recorded because today's date is unavailable.", "Rejected");
            return;
        }

        var now = DateTime.Now;
        // A learner who is already complete gets the status set back to "P" and is saved, but no
        // new scan is recorded.
        if (row.IsRfidAttendanceComplete(now, SelectedClassShift))
        {
            row.SetAttendanceStatus(dayIndex, "P");
            var completeText = $"{row.StudentName} already completed attendance for today.";
            SaveAttendanceState();
            PublishRfidScanDisplay(uid, row, "Attendance complete", completeText, "Success", now);
            RfidAttendanceRecorded?.Invoke(this, EventArgs.Empty);
            return;
        }

        // After the scan is recorded, completion is checked again. The day shows "P" only once
        // completion is reached and stays blank while it is pending.
        var attendanceEntry = row.RecordRfidScan(now, SelectedClassShift);
        var attendanceComplete = row.IsRfidAttendanceComplete(now, SelectedClassShift);
        row.SetAttendanceStatus(dayIndex, attendanceComplete ? "P" : "");
        // The time-records view is refreshed only when it is showing this same row object and this
        // same month.
        if (ReferenceEquals(row, SelectedTimeRecordsStudent) &&
            string.Equals(attendanceMonth, SelectedTimeRecordsMonth, StringComparison.OrdinalIgnoreCase))
        {
            RefreshTimeRecords();
        }

        SaveAttendanceState();

        // RecordRfidScan reports a repeat by the suffix of the text it returns. Such a repeat gets
        // a message with no "recorded at" time.
        var alreadyRecorded = attendanceEntry.EndsWith("already recorded", StringComparison.OrdinalIgnoreCase);
        var statusText = attendanceComplete
            ? $"{row.StudentName} {attendanceEntry} recorded at {now:h:mm:ss tt}. Attendance is complete."
            : alreadyRecorded
                ? $"{row.StudentName} {attendanceEntry}. Attendance is pending until {row.GetRfidCompletionRequirement(SelectedClassShift)}."
                : $"{row.StudentName} {attendanceEntry} recorded at {now:h:mm:ss tt}. Attendance is pending until {row.GetRfidCompletionRequirement(SelectedClassShift)}.";
        PublishRfidScanDisplay(uid, row, attendanceEntry, statusText, attendanceComplete ? "Success" : "Pending", now);
        RfidAttendanceRecorded?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// This method fills every last-scan display property from one result. A null UID or row falls
    /// back to placeholder text, and a missing scan time uses the current time. It then refreshes
    /// the count bindings and raises RfidScanDisplayUpdated.
    /// </summary>
    private void PublishRfidScanDisplay(
        string? uid,
        ClassAttendanceRow? attendanceRow,
        string attendanceEntry,
        string message,
        string state,
        DateTime? scanTime = null)
    {
        RfidStatusText = message;
        LastRfidCardUid = string.IsNullOrWhiteSpace(uid) ? "No card scanned" : uid;
        LastRfidLearnerName = attendanceRow?.StudentName ?? "Unassigned RFID card";
        LastRfidLearnerGender = attendanceRow is null ? "None" : attendanceRow.IsFemale ? "Female" : "Male";
        LastRfidAttendanceEntry = attendanceEntry;
        // The format gives text such as "March 5, 2025  |  2:07:09 PM", with two spaces on each
        // side of the bar.
        LastRfidScanTime = (scanTime ?? DateTime.Now).ToString("MMMM d, yyyy  |  h:mm:ss tt", CultureInfo.InvariantCulture);
        LastRfidScanMessage = message;
        LastRfidScanState = state;
        RefreshRfidMonitorCounts();
        RfidScanDisplayUpdated?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// These raise change notifications for the computed today counts and lists, so bindings read
    /// them again after every published scan.
    /// </summary>
    private void RefreshRfidMonitorCounts()
    {
        OnPropertyChanged(nameof(RfidTodayMalePresentCount));
        OnPropertyChanged(nameof(RfidTodayFemalePresentCount));
        OnPropertyChanged(nameof(RfidTodayTotalPresentCount));
        OnPropertyChanged(nameof(RfidTodayOnTimePresentCount));
        OnPropertyChanged(nameof(RfidTodayLateCount));
        OnPropertyChanged(nameof(RfidTodayAbsentCount));
        OnPropertyChanged(nameof(RfidTodayAttendanceListDate));
        OnPropertyChanged(nameof(RfidTodayFirstClassStartText));
        OnPropertyChanged(nameof(RfidTodayPresentLearners));
        OnPropertyChanged(nameof(RfidTodayLateLearners));
        OnPropertyChanged(nameof(RfidTodayAbsentLearners));
    }

    private bool HasRfidScanToday(ClassAttendanceRow row)
    {
        return row.HasRfidScanOnDate(DateTime.Today, SelectedClassShift);
    }

    /// <summary>
    /// Present and late both require a scan today, and they split on whether the login came after
    /// the first class start. When there is no class start, IsRfidLateToday is false, so every
    /// scanned learner counts as present.
    /// </summary>
    private IReadOnlyList<ClassAttendanceRfidListItem> BuildRfidTodayPresentLearners()
    {
        var firstClassStart = GetFirstClassStartTime(DateTime.Today, SelectedClassShift);
        return BuildRfidTodayAttendanceList(
            row => HasRfidScanToday(row) && !IsRfidLateToday(row, firstClassStart),
            "Present",
            firstClassStart);
    }

    private IReadOnlyList<ClassAttendanceRfidListItem> BuildRfidTodayLateLearners()
    {
        var firstClassStart = GetFirstClassStartTime(DateTime.Today, SelectedClassShift);
        return BuildRfidTodayAttendanceList(
            row => HasRfidScanToday(row) && IsRfidLateToday(row, firstClassStart),
            "Late",
            firstClassStart);
    }

    /// <summary>
    /// Absent means no RFID scan on today's date for the selected shift, whatever the class program
    /// says.
    /// </summary>
    private IReadOnlyList<ClassAttendanceRfidListItem> BuildRfidTodayAbsentLearners()
    {
        return BuildRfidTodayAttendanceList(
            row => !HasRfidScanToday(row),
            "Absent",
            GetFirstClassStartTime(DateTime.Today, SelectedClassShift));
    }

    /// <summary>
    /// Rows are filtered by the predicate and ordered by No. Each row becomes a list item with the
    /// given status label, and the detail text is built per row.
    /// </summary>
    private IReadOnlyList<ClassAttendanceRfidListItem> BuildRfidTodayAttendanceList(
        Func<ClassAttendanceRow, bool> predicate,
        string statusLabel,
        TimeSpan? firstClassStart)
    {
        return AttendanceRows
            .Where(predicate)
            .OrderBy(row => row.No)
            .Select(row => new ClassAttendanceRfidListItem
            {
                Number = row.No,
                StudentName = row.StudentName,
                GenderLabel = row.IsFemale ? "Female" : "Male",
                LoginTimeLabel = row.GetRfidLoginTimeLabel(DateTime.Today, SelectedClassShift),
                StatusLabel = statusLabel,
                Detail = BuildRfidTodayAttendanceDetail(row, statusLabel, firstClassStart)
            })
            .ToList();
    }

    private string BuildRfidTodayAttendanceDetail(ClassAttendanceRow row, string statusLabel, TimeSpan? firstClassStart)
    {
        var detail = row.GetRfidScanSummary(DateTime.Today, SelectedClassShift);
        // Absent learners, and days with no known class start, get only the scan summary. Everyone
        // else gets the first class time appended.
        if (!firstClassStart.HasValue || string.Equals(statusLabel, "Absent", StringComparison.OrdinalIgnoreCase))
        {
            return detail;
        }

        return $"{detail} • First class: {ClassProgramTimeNormalizer.Format(firstClassStart.Value)}";
    }

    private bool IsRfidLateToday(ClassAttendanceRow row, TimeSpan? firstClassStart)
    {
        return firstClassStart.HasValue &&
               row.IsRfidLoginAfterStartOnDate(DateTime.Today, SelectedClassShift, firstClassStart.Value);
    }

    /// <summary>
    /// Only Monday to Friday have a class-program index, so weekends return null. The class program
    /// is loaded on each call, and saved slots are tried first. Edit rows are used only when no
    /// slot yields a start time. The earliest matching start wins; for example, starts of 7:30 and
    /// 9:00 give 7:30.
    /// </summary>
    private static TimeSpan? GetFirstClassStartTime(DateTime date, string classShift)
    {
        var dayIndex = GetClassProgramDayIndex(date.DayOfWeek);
        if (dayIndex < 0)
        {
            return null;
        }

        var store = ClassProgramStoreService.LoadForCurrentUser();
        var starts = store.Slots
            .Select(slot => GetClassProgramSlotStartTime(slot, dayIndex, classShift))
            .Where(start => start.HasValue)
            .Select(start => start!.Value)
            .ToList();

        if (starts.Count == 0)
        {
            starts = store.EditRows
                .Select(row => GetClassProgramEditRowStartTime(row, dayIndex, classShift))
                .Where(start => start.HasValue)
                .Select(start => start!.Value)
                .ToList();
        }

        return starts.Count == 0 ? null : starts.Min();
    }

    /// <summary>
    /// A slot counts only when it is active for the day, has a real class subject, has a parsable
    /// range start, and that start falls inside the shift.
    /// </summary>
    private static TimeSpan? GetClassProgramSlotStartTime(ClassProgramSlotStore slot, int dayIndex, string classShift)
    {
        var subject = GetClassProgramSlotSubject(slot, dayIndex);
        if (!IsClassProgramSlotSelectedForDay(slot, dayIndex) ||
            !IsClassProgramClassSubject(subject) ||
            !TryGetClassProgramRangeStart(slot.TimeRange, out var startTime) ||
            !IsStartTimeInClassShift(startTime, classShift))
        {
            return null;
        }

        return startTime;
    }

    private static TimeSpan? GetClassProgramEditRowStartTime(ClassProgramEditRowStore row, int dayIndex, string classShift)
    {
        if (!IsClassProgramEditRowSelectedForDay(row, dayIndex) ||
            !IsClassProgramClassSubject(row.Subject) ||
            !ClassProgramTimeNormalizer.TryGetScheduleTime(row.TimeFrom, out var startTime) ||
            !IsStartTimeInClassShift(startTime, classShift))
        {
            return null;
        }

        return startTime;
    }

    private static int GetClassProgramDayIndex(DayOfWeek dayOfWeek)
    {
        return dayOfWeek switch
        {
            DayOfWeek.Monday => 0,
            DayOfWeek.Tuesday => 1,
            DayOfWeek.Wednesday => 2,
            DayOfWeek.Thursday => 3,
            DayOfWeek.Friday => 4,
            _ => -1
        };
    }

    /// <summary>
    /// A slot counts for the day when its day flag is set or when it has any non-blank subject for
    /// that day, including its general Subject.
    /// </summary>
    private static bool IsClassProgramSlotSelectedForDay(ClassProgramSlotStore slot, int dayIndex)
    {
        return dayIndex switch
        {
            0 => slot.IsMonday,
            1 => slot.IsTuesday,
            2 => slot.IsWednesday,
            3 => slot.IsThursday,
            4 => slot.IsFriday,
            _ => false
        } || !string.IsNullOrWhiteSpace(GetClassProgramSlotSubject(slot, dayIndex));
    }

    /// <summary>
    /// Edit rows rely on their day flags alone, unlike slots, which also count a subject.
    /// </summary>
    private static bool IsClassProgramEditRowSelectedForDay(ClassProgramEditRowStore row, int dayIndex)
    {
        return dayIndex switch
        {
            0 => row.IsMonday,
            1 => row.IsTuesday,
            2 => row.IsWednesday,
            3 => row.IsThursday,
            4 => row.IsFriday,
            _ => false
        };
    }

    /// <summary>
    /// A day-specific subject takes priority over the slot's general Subject. When both are blank,
    /// the result is an empty string.
    /// </summary>
    private static string GetClassProgramSlotSubject(ClassProgramSlotStore slot, int dayIndex)
    {
        var daySubject = dayIndex switch
        {
            0 => slot.MondaySubject,
            1 => slot.TuesdaySubject,
            2 => slot.WednesdaySubject,
            3 => slot.ThursdaySubject,
            4 => slot.FridaySubject,
            _ => string.Empty
        };

        return FirstNonEmpty(daySubject, slot.Subject);
    }

    /// <summary>
    /// Blank names, break names, after-class names and blank-placeholder names do not count as
    /// class subjects, so they never set the first class start.
    /// </summary>
    private static bool IsClassProgramClassSubject(string? subject)
    {
        var normalized = (subject ?? string.Empty).Trim();
        return !string.IsNullOrWhiteSpace(normalized) &&
               !ClassProgramSlot.IsBreakSubjectName(normalized) &&
               !ClassProgramSlot.IsAfterClassSubjectName(normalized) &&
               !ClassProgramSlot.IsBlankSubjectName(normalized);
    }

    /// <summary>
    /// The separators are tried in list order, spaced forms first, and the first one found after
    /// position zero splits the range. For example, "7:30 AM - 8:30 AM" passes "7:30 AM" to
    /// TryGetScheduleTime. Text without a separator, or starting with one, fails.
    /// </summary>
    private static bool TryGetClassProgramRangeStart(string? timeRange, out TimeSpan startTime)
    {
        startTime = default;
        var text = (timeRange ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        foreach (var separator in new[] { " - ", " – ", " — ", "-", "–", "—" })
        {
            var index = text.IndexOf(separator, StringComparison.Ordinal);
            if (index > 0)
            {
                return ClassProgramTimeNormalizer.TryGetScheduleTime(text[..index].Trim(), out startTime);
            }
        }

        return false;
    }

    /// <summary>
    /// Morning accepts starts before 12:00, and Afternoon accepts 12:00 and later. Any other shift
    /// value accepts every start time.
    /// </summary>
    private static bool IsStartTimeInClassShift(TimeSpan startTime, string classShift)
    {
        if (string.Equals(classShift, MorningShift, StringComparison.OrdinalIgnoreCase))
        {
            return startTime < TimeSpan.FromHours(12);
        }

        if (string.Equals(classShift, AfternoonShift, StringComparison.OrdinalIgnoreCase))
        {
            return startTime >= TimeSpan.FromHours(12);
        }

        return true;
    }

    /// <summary>
    /// Returns the first value that is not null or whitespace, trimmed, or an empty string when
    /// none qualifies.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return string.Empty;
    }

    private void OpenRfidAssignment()
    {
        OpenRfidAssignment(string.Empty, "Scan an RFID card, choose its learner, then save the assignment.");
    }

    /// <summary>
    /// This resets any previous learner choice and replaces the pending UID. An empty UID means the
    /// popup waits for a scan, which ProcessRfidScan captures while the popup is open.
    /// </summary>
    private void OpenRfidAssignment(string uid, string statusText)
    {
        if (!EnsurePremiumAttendanceAccess())
        {
            return;
        }

        PendingRfidUid = uid;
        SelectedRfidAssignmentStudent = null;
        IsRfidAssignmentPopupOpen = true;
        RfidStatusText = statusText;
    }

    private void ToggleRfidScanner()
    {
        if (!EnsurePremiumAttendanceAccess())
        {
            return;
        }

        IsRfidScannerEnabled = !IsRfidScannerEnabled;
    }

    /// <summary>
    /// Each learner keeps at most one card. Other cards mapped to the chosen learner's key are
    /// removed before the new UID is mapped. Mapping by UID also takes this card away from any
    /// earlier owner.
    /// </summary>
    private void SaveRfidAssignment()
    {
        var uid = NormalizeRfidUid(PendingRfidUid);
        if (string.IsNullOrWhiteSpace(uid))
        {
            AppMessageBox.Show("Scan an RFID card before saving the assignment.", "RFID Card Required", MessageBoxImage.Warning);
            return;
        }

        if (SelectedRfidAssignmentStudent is null)
        {
            AppMessageBox.Show("Choose the learner who owns this RFID card.", "Learner Required", MessageBoxImage.Warning);
            return;
        }

        var studentName = SelectedRfidAssignmentStudent.StudentName;
        var selectedStudentKey = GetRfidStudentKey(SelectedRfidAssignmentStudent);
        // The list is copied with ToList before the removal loop, so the dictionary is not changed
        // while it is being enumerated.
        var previousCardUids = _rfidStudentKeysByCard
            .Where(entry => !string.Equals(entry.Key, uid, StringComparison.OrdinalIgnoreCase) &&
                             string.Equals(entry.Value, selectedStudentKey, StringComparison.OrdinalIgnoreCase))
            .Select(entry => entry.Key)
            .ToList();
        foreach (var previousCardUid in previousCardUids)
        {
            _rfidStudentKeysByCard.Remove(previousCardUid);
        }

        _rfidStudentKeysByCard[uid] = selectedStudentKey;
        // Row indicators are refreshed before saving, so the rows show the new card and any key
        // rewrites are included in the save.
        RefreshRfidAssignmentIndicators();
        SaveAttendanceState();
        IsRfidAssignmentPopupOpen = false;
        SelectedRfidAssignmentStudent = null;
        PendingRfidUid = string.Empty;
        var replacementText = previousCardUids.Count == 0 ? string.Empty : $" Previous card {string.Join(", ", previousCardUids)} was replaced.";
        RfidStatusText = $"Card {uid} assigned to {studentName}.{replacementText} Scan it again to record attendance.";
    }

    private bool CanRemoveRfidAssignment()
    {
        return SelectedRfidAssignmentStudent?.IsRfidCardAssigned == true;
    }

    /// <summary>
    /// Every card mapped to the learner is removed, but only after the operator confirms. If none
    /// are found, the indicators are resynced so the stale flag clears.
    /// </summary>
    private void RemoveRfidAssignment()
    {
        if (SelectedRfidAssignmentStudent is null)
        {
            AppMessageBox.Show("Choose a learner with an assigned RFID card.", "Learner Required", MessageBoxImage.Warning);
            return;
        }

        var selectedStudentKey = GetRfidStudentKey(SelectedRfidAssignmentStudent);
        var cardUids = _rfidStudentKeysByCard
            .Where(entry => string.Equals(entry.Value, selectedStudentKey, StringComparison.OrdinalIgnoreCase))
            .Select(entry => entry.Key)
            .ToList();
        if (cardUids.Count == 0)
        {
            RefreshRfidAssignmentIndicators();
            AppMessageBox.Show("The selected learner does not have an assigned RFID card.", "No Assigned RFID Card", MessageBoxImage.Warning);
            return;
        }

        var studentName = SelectedRfidAssignmentStudent.StudentName;
        var cardText = cardUids.Count == 1 ? $"RFID card {cardUids[0]}" : $"{cardUids.Count} RFID cards";
        if (!AppMessageBox.ShowChoice(
                $"Remove {cardText} from {studentName}?",
                "Remove Assigned RFID Card",
                "Remove Card",
                "Cancel",
                MessageBoxImage.Warning))
        {
            return;
        }

        foreach (var cardUid in cardUids)
        {
            _rfidStudentKeysByCard.Remove(cardUid);
        }

        // The pending UID is cleared if it was one of the removed cards, so a later save cannot
        // reassign it by accident.
        var pendingUid = NormalizeRfidUid(PendingRfidUid);
        if (cardUids.Any(cardUid => string.Equals(cardUid, pendingUid, StringComparison.OrdinalIgnoreCase)))
        {
            PendingRfidUid = string.Empty;
        }

        RefreshRfidAssignmentIndicators();
        SaveAttendanceState();
        RfidStatusText = $"{cardText} removed from {studentName}.";
    }

    /// <summary>
    /// Closing discards the pending card and learner choice, and shows a status message that
    /// matches the scanner state.
    /// </summary>
    private void CloseRfidAssignment()
    {
        IsRfidAssignmentPopupOpen = false;
        SelectedRfidAssignmentStudent = null;
        PendingRfidUid = string.Empty;
        RfidStatusText = IsRfidScannerEnabled
            ? "RFID scanner ready. Scan a learner card to record today's attendance."
            : "RFID scanner is paused. Turn it on to record attendance by card.";
    }

    private static string GetRfidStudentKey(ClassAttendanceRow row)
    {
        return GetRfidStudentKey(row.StudentId, row.StudentName, row.IsFemale);
    }

    /// <summary>
    /// A positive StudentId gives a key like "ID|42". Otherwise the key falls back to "NAME|" plus
    /// the gender-prefixed name key, so learners without an ID can still own a card.
    /// </summary>
    private static string GetRfidStudentKey(int studentId, string studentName, bool isFemale)
    {
        return studentId > 0
            ? $"ID|{studentId}"
            : $"NAME|{GetAttendanceStudentNameKey(studentName, isFemale)}";
    }

    /// <summary>
    /// For each row, a card is looked up under either its current key or its name-based key. If one
    /// is found, the map entry is rewritten to the current key. This moves name-keyed assignments
    /// over to ID keys once a learner has an ID.
    /// </summary>
    private void RefreshRfidAssignmentIndicators()
    {
        foreach (var row in AttendanceRows)
        {
            var currentStudentKey = GetRfidStudentKey(row);
            var nameStudentKey = GetRfidStudentKey(0, row.StudentName, row.IsFemale);
            var cardUid = GetAssignedRfidCardUidForStudent(currentStudentKey, nameStudentKey);
            row.AssignedRfidCardUid = cardUid;
            row.IsRfidCardAssigned = !string.IsNullOrWhiteSpace(cardUid);
            if (!string.IsNullOrWhiteSpace(cardUid))
            {
                _rfidStudentKeysByCard[cardUid] = currentStudentKey;
            }
        }

        RemoveRfidAssignmentCommand.NotifyCanExecuteChanged();
    }

    private string GetAssignedRfidCardUidForStudent(
        string currentStudentKey,
        string nameStudentKey,
        string? storedCardUid = null)
    {
        // FirstOrDefault on the dictionary returns a default pair when nothing matches, and its
        // null Key fails the blank check below. When several cards match, the first one in
        // enumeration order is used.
        var assignedUid = _rfidStudentKeysByCard
            .FirstOrDefault(entry =>
                string.Equals(entry.Value, currentStudentKey, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(entry.Value, nameStudentKey, StringComparison.OrdinalIgnoreCase))
            .Key;
        if (!string.IsNullOrWhiteSpace(assignedUid))
        {
            return NormalizeRfidUid(assignedUid);
        }

        var storedUid = NormalizeRfidUid(storedCardUid);
        return string.IsNullOrWhiteSpace(storedUid) ? string.Empty : storedUid;
    }

    /// <summary>
    /// Keeps only letters and digits and uppercases them, so "04:a3-1b ff" becomes "04A31BFF".
    /// Separators and case from the reader do not affect the lookup.
    /// </summary>
    private static string NormalizeRfidUid(string? value)
    {
        return new string((value ?? string.Empty)
            .Where(char.IsLetterOrDigit)
            .Select(char.ToUpperInvariant)
            .ToArray());
    }

    /// <summary>
    /// Matching is exact and case-sensitive after trimming. Null or any other text becomes
    /// RegularClassShift.
    /// </summary>
    private static string NormalizeClassShift(string? value)
    {
        return value?.Trim() switch
        {
            MorningShift => MorningShift,
            AfternoonShift => AfternoonShift,
            _ => RegularClassShift
        };
    }

    private static string GetAttendanceStudentNameKey(string studentName, bool isFemale)
    {
        // The key is "F|" or "M|" followed by the whitespace-collapsed, uppercased name, so two
        // learners with the same name but different gender get different keys.
        return $"{(isFemale ? "F" : "M")}|{CollapseWhitespace(studentName ?? string.Empty).ToUpperInvariant()}";
    }
}
