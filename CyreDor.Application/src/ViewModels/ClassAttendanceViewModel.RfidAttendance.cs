/*
 * Turns RFID card scans into daily attendance marks and manages which card belongs to which
 * learner. A scanned UID is normalized and looked up in _rfidStudentKeysByCard to find a student
 * key, and that key is matched to a row in AttendanceRows. The scan then passes a series of date
 * checks before the row records it and today's status cell is updated. Every scan outcome goes
 * through PublishRfidScanDisplay, which fills the last-scan properties and raises change
 * notifications for today's present, late and absent monitor lists. Those lists decide lateness by
 * comparing each row's login with the earliest class start for the weekday and shift, taken from
 * the current user's class program. The assignment popup methods open, save, remove and close card
 * mappings, and each change to the map is persisted through SaveAttendanceState.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Application.Services;

namespace CyreDor.Application.ViewModels
{
    public partial class ClassAttendanceViewModel
    {
        /// <summary>
        /// The checks run in a fixed order: premium access, popup capture, scanner enabled, card
        /// lookup, row lookup, then the date checks. Because the popup check comes before
        /// IsRfidScannerEnabled, a card can still be captured for assignment while the scanner is
        /// paused.
        /// </summary>
        public void ProcessRfidScan(string rawUid)
        {
            // Only letters and digits are kept, uppercased, so "04:a1-ff" becomes "04A1FF". Input
            // with neither, including null, normalizes to empty and the scan is dropped without
            // any display update.
            string uid = NormalizeRfidUid(rawUid);
            if (string.IsNullOrWhiteSpace(uid))
            {
                return;
            }

            // Without premium access no card is captured, not even into an open assignment popup.
            if (!EnsurePremiumAttendanceAccess())
            {
                PublishRfidScanDisplay(
                    uid,
                    null,
                    "Premium required",
                    "Premium Account is required to use RFID attendance.",
                    "Premium");
                return;
            }

            // While the popup is open, a scan only fills PendingRfidUid so the user can pair it
            // with a learner. No attendance is recorded in this case.
            if (IsRfidAssignmentPopupOpen)
            {
                PendingRfidUid = uid;
                PublishRfidScanDisplay(
                    uid,
                    null,
                    "Card captured",
                    $"Card {uid} captured. Choose a learner, then save the assignment.",
                    "Captured");
                return;
            }

            // A paused scanner ignores the card silently; the last-scan display is left as it was.
            if (!IsRfidScannerEnabled)
            {
                return;
            }

            // For an unknown card, the assignment popup opens with this UID already pending, so
            // the user's next step is just choosing the learner.
            if (!_rfidStudentKeysByCard.TryGetValue(uid, out string? studentKey))
            {
                string message =
                    $"Card {uid} is not assigned yet. Choose the learner who owns this card.";
                OpenRfidAssignment(uid, message);
                PublishRfidScanDisplay(uid, null, "Not recorded", message, "Unassigned");
                return;
            }

            // The key is rebuilt from each row in the same format that was stored, and compared
            // case-insensitively. A card whose learner has left the class keeps its map entry
            // here; reassigning the card overwrites that entry.
            ClassAttendanceRow? row = AttendanceRows.FirstOrDefault(item =>
                string.Equals(
                    GetRfidStudentKey(item),
                    studentKey,
                    StringComparison.OrdinalIgnoreCase));
            if (row is null)
            {
                string message =
                    $"The learner previously assigned to card {uid} is no longer in this class. Assign the card again.";
                OpenRfidAssignment(uid, message);
                PublishRfidScanDisplay(uid, null, "Not recorded", message, "Unassigned");
                return;
            }

            // The date checks use DateTime.Today, while the time of day for the scan is taken
            // separately from DateTime.Now further down.
            DateTime now = DateTime.Today;
            if (now.DayOfWeek == DayOfWeek.Sunday)
            {
                PublishRfidScanDisplay(
                    uid,
                    row,
                    "Not recorded",
                    "Attendance was not recorded because today is Sunday.",
                    "Rejected");
                return;
            }

            // The month key is built with the invariant culture as a three-letter month and a
            // four-digit year, so it only matches Months entries written in that same form.
            string todayMonth = now.ToString("MMM yyyy", System.Globalization.CultureInfo.InvariantCulture);
            if (!Months.Contains(todayMonth))
            {
                PublishRfidScanDisplay(
                    uid,
                    row,
                    "Not recorded",
                    $"Attendance was not recorded because {todayMonth} is outside the configured school year.",
                    "Rejected");
                return;
            }

            // Saturdays are accepted only when IsSaturdayEnabled allows that day of the month.
            if (now.DayOfWeek == DayOfWeek.Saturday && !IsSaturdayEnabled(now.Day))
            {
                PublishRfidScanDisplay(
                    uid,
                    row,
                    "Not recorded",
                    $"Attendance was not recorded because Saturday {now.Day} is not enabled.",
                    "Rejected");
                return;
            }

            // The selected month is switched to today's month before the no-class check. The
            // switch therefore happens even when that check then rejects the scan.
            if (!string.Equals(SelectedMonth, todayMonth, StringComparison.OrdinalIgnoreCase))
            {
                SelectedMonth = todayMonth;
            }

            if (IsNoClassDay(now.Day))
            {
                PublishRfidScanDisplay(
                    uid,
                    row,
                    "Not recorded",
                    $"Attendance was not recorded because {now:MMMM d, yyyy} is tagged as no class.",
                    "Rejected");
                return;
            }

            // The day index is zero-based, so the 15th maps to index 14. If row.CurrentDays has 14
            // or fewer entries, the scan is rejected.
            int dayIndex = now.Day - 1;
            if (dayIndex < 0 || dayIndex >= row.CurrentDays.Count)
            {
                PublishRfidScanDisplay(
                    uid,
                    row,
                    "Not recorded",
                    "Attendance was not recorded because today's date is unavailable.",
                    "Rejected");
                return;
            }

            // scanTime is captured once and used for the completion check, the recorded scan and
            // the display text, so all three agree.
            DateTime scanTime = DateTime.Now;
            // If the day was already complete before this card was tapped, no new scan is
            // recorded. Today's cell is set to "P" again, saved, and the display reports success.
            if (row.IsRfidAttendanceComplete(scanTime, SelectedClassShift))
            {
                row.SetAttendanceStatus(dayIndex, "P");
                string message =
                    $"{row.StudentName} already completed attendance for today.";
                SaveAttendanceState();
                PublishRfidScanDisplay(
                    uid,
                    row,
                    "Attendance complete",
                    message,
                    "Success",
                    scanTime);
                RfidAttendanceRecorded?.Invoke(this, EventArgs.Empty);
                return;
            }

            // After recording, completion is checked again. A day that is not yet complete gets an
            // empty status, which overwrites whatever today's cell held before.
            string scanResult = row.RecordRfidScan(scanTime, SelectedClassShift);
            bool completed = row.IsRfidAttendanceComplete(scanTime, SelectedClassShift);
            row.SetAttendanceStatus(dayIndex, completed ? "P" : "");
            // The time-records view is refreshed only when it is showing this learner and today's
            // month.
            if (ReferenceEquals(row, SelectedTimeRecordsStudent) &&
                string.Equals(todayMonth, SelectedTimeRecordsMonth, StringComparison.OrdinalIgnoreCase))
            {
                RefreshTimeRecords();
            }

            SaveAttendanceState();
            // Whether the scan was a duplicate is read from the suffix of the text RecordRfidScan
            // returns. A duplicate leaves out "recorded at" from the message, because no new time
            // was stored.
            bool alreadyRecorded = scanResult.EndsWith(
                "already recorded",
                StringComparison.OrdinalIgnoreCase);
            // The three message forms are: complete ("<name> <result> recorded at 8:05:12 AM.
            // Attendance is complete."), already recorded and still pending, or newly recorded and
            // still pending. Both pending forms name the requirement still to be met.
            string statusMessage = completed
                ? $"{row.StudentName} {scanResult} recorded at {scanTime:h:mm:ss tt}. Attendance is complete."
                : alreadyRecorded
                    ? $"{row.StudentName} {scanResult}. " +
                        $"Attendance is pending until {row.GetRfidCompletionRequirement(SelectedClassShift)}."
                    : $"{row.StudentName} {scanResult} recorded at {scanTime:h:mm:ss tt}. " +
                        $"Attendance is pending until {row.GetRfidCompletionRequirement(SelectedClassShift)}.";
            PublishRfidScanDisplay(
                uid,
                row,
                scanResult,
                statusMessage,
                completed ? "Success" : "Pending",
                scanTime);
            RfidAttendanceRecorded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Fills every last-scan property from one outcome. An empty UID shows "No card scanned". A
        /// null row shows "Unassigned RFID card" with gender "None". When no scan time is given,
        /// the current time is used. It then raises the monitor notifications and
        /// RfidScanDisplayUpdated.
        /// </summary>
        private void PublishRfidScanDisplay(
            string uid,
            ClassAttendanceRow? attendanceRow,
            string attendanceEntry,
            string message,
            string state,
            DateTime? scanTime = null)
        {
            RfidStatusText = message;
            LastRfidCardUid = string.IsNullOrWhiteSpace(uid) ? "No card scanned" : uid;
            LastRfidLearnerName = attendanceRow?.StudentName ?? "Unassigned RFID card";
            LastRfidLearnerGender = attendanceRow is null
                ? "None"
                : attendanceRow.IsFemale ? "Female" : "Male";
            LastRfidAttendanceEntry = attendanceEntry;
            // The scan time is formatted with the invariant culture, with the date and the time
            // separated by two spaces and a pipe on each side.
            LastRfidScanTime = (scanTime ?? DateTime.Now)
                .ToString(
                    "MMMM d, yyyy  |  h:mm:ss tt",
                    System.Globalization.CultureInfo.InvariantCulture);
            LastRfidScanMessage = message;
            LastRfidScanState = state;

            RefreshRfidMonitorCounts();
            RfidScanDisplayUpdated?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// This method only raises PropertyChanged for the computed monitor properties. Bindings
        /// read the values again when they handle these notifications.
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

        /// <summary>
        /// Scans are checked against today's date and the selected class shift only.
        /// </summary>
        private bool HasRfidScanToday(ClassAttendanceRow row) =>
            row.HasRfidScanOnDate(DateTime.Today, SelectedClassShift);

        /// <summary>
        /// Present means the learner scanned today and is not late. When no first class start can
        /// be found, IsRfidLateToday returns false, so everyone who scanned counts as present.
        /// </summary>
        private IReadOnlyList<ClassAttendanceRfidListItem> BuildRfidTodayPresentLearners()
        {
            TimeSpan? firstClassStart =
                GetFirstClassStartTime(DateTime.Today, SelectedClassShift);
            return BuildRfidTodayAttendanceList(
                row => HasRfidScanToday(row) && !IsRfidLateToday(row, firstClassStart),
                "Present",
                firstClassStart);
        }

        /// <summary>
        /// Late means the learner scanned today and logged in after the first class start. This
        /// requires a start time to exist.
        /// </summary>
        private IReadOnlyList<ClassAttendanceRfidListItem> BuildRfidTodayLateLearners()
        {
            TimeSpan? firstClassStart =
                GetFirstClassStartTime(DateTime.Today, SelectedClassShift);
            return BuildRfidTodayAttendanceList(
                row => HasRfidScanToday(row) && IsRfidLateToday(row, firstClassStart),
                "Late",
                firstClassStart);
        }

        /// <summary>
        /// Absent means the learner has no scan today under the selected shift, whatever the class
        /// start time is.
        /// </summary>
        private IReadOnlyList<ClassAttendanceRfidListItem> BuildRfidTodayAbsentLearners()
        {
            return BuildRfidTodayAttendanceList(
                row => !HasRfidScanToday(row),
                "Absent",
                GetFirstClassStartTime(DateTime.Today, SelectedClassShift));
        }

        /// <summary>
        /// The three monitor lists share this builder: it filters with the given predicate, sorts
        /// by the row's number, and copies the result into a new list. Every call re-evaluates the
        /// predicate against all rows.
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
                    Detail = BuildRfidTodayAttendanceDetail(
                        row,
                        statusLabel,
                        firstClassStart)
                })
                .ToList();
        }

        /// <summary>
        /// The detail is the row's scan summary. " • First class: &lt;time&gt;" is appended only
        /// when a start time exists and the status is not Absent.
        /// </summary>
        private string BuildRfidTodayAttendanceDetail(
            ClassAttendanceRow row,
            string statusLabel,
            TimeSpan? firstClassStart)
        {
            string detail = row.GetRfidScanSummary(DateTime.Today, SelectedClassShift);
            if (!firstClassStart.HasValue ||
                string.Equals(statusLabel, "Absent", StringComparison.OrdinalIgnoreCase))
            {
                return detail;
            }

            return detail +
                " • First class: " +
                ClassProgramTimeNormalizer.Format(firstClassStart.Value);
        }

        /// <summary>
        /// A learner counts as late only when a start time exists. The actual comparison with the
        /// login time is made by the row's IsRfidLoginAfterStartOnDate.
        /// </summary>
        private bool IsRfidLateToday(ClassAttendanceRow row, TimeSpan? firstClassStart) =>
            firstClassStart.HasValue &&
            row.IsRfidLoginAfterStartOnDate(
                DateTime.Today,
                SelectedClassShift,
                firstClassStart.Value);

        /// <summary>
        /// Returns null on weekends and when no class start qualifies. The store is loaded on every
        /// call, so each list build reads it again. Slots are used first, and edit rows only when
        /// no slot yields a start. The earliest start wins: starts at 7:30 and 8:00 give 7:30.
        /// </summary>
        private static TimeSpan? GetFirstClassStartTime(DateTime date, string classShift)
        {
            int dayIndex = GetClassProgramDayIndex(date.DayOfWeek);
            if (dayIndex < 0)
            {
                return null;
            }

            ClassProgramStore store = ClassProgramStoreService.LoadForCurrentUser();
            List<TimeSpan> slotStarts = store.Slots
                .Select(slot => GetClassProgramSlotStartTime(slot, dayIndex, classShift))
                .Where(start => start.HasValue)
                .Select(start => start!.Value)
                .ToList();
            if (slotStarts.Count == 0)
            {
                slotStarts = store.EditRows
                    .Select(row => GetClassProgramEditRowStartTime(row, dayIndex, classShift))
                    .Where(start => start.HasValue)
                    .Select(start => start!.Value)
                    .ToList();
            }

            return slotStarts.Count == 0 ? null : slotStarts.Min();
        }

        /// <summary>
        /// A slot qualifies only if it is selected for the day, has a real class subject (not a
        /// break, after-class or blank name), has a parseable range start, and that start falls in
        /// the shift.
        /// </summary>
        private static TimeSpan? GetClassProgramSlotStartTime(
            ClassProgramSlotStore slot,
            int dayIndex,
            string classShift)
        {
            string? subject = GetClassProgramSlotSubject(slot, dayIndex);
            if (!IsClassProgramSlotSelectedForDay(slot, dayIndex) ||
                !IsClassProgramClassSubject(subject) ||
                !TryGetClassProgramRangeStart(slot.TimeRange, out TimeSpan startTime) ||
                !IsStartTimeInClassShift(startTime, classShift))
            {
                return null;
            }

            return startTime;
        }

        /// <summary>
        /// Edit rows store their start in TimeFrom, so it is parsed directly instead of being split
        /// out of a range.
        /// </summary>
        private static TimeSpan? GetClassProgramEditRowStartTime(
            ClassProgramEditRowStore row,
            int dayIndex,
            string classShift)
        {
            if (!IsClassProgramEditRowSelectedForDay(row, dayIndex) ||
                !IsClassProgramClassSubject(row.Subject) ||
                !ClassProgramTimeNormalizer.TryGetScheduleTime(row.TimeFrom, out TimeSpan startTime) ||
                !IsStartTimeInClassShift(startTime, classShift))
            {
                return null;
            }

            return startTime;
        }

        /// <summary>
        /// Maps Monday through Friday to 0 through 4. Any other day gives -1, which
        /// GetFirstClassStartTime treats as having no schedule.
        /// </summary>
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
        /// A slot counts for a day if its flag is set or it has a subject for that day. Because the
        /// subject falls back to the slot's general Subject, a slot with a general Subject counts
        /// on every weekday.
        /// </summary>
        private static bool IsClassProgramSlotSelectedForDay(
            ClassProgramSlotStore slot,
            int dayIndex)
        {
            bool selectedFlag = dayIndex switch
            {
                0 => slot.IsMonday,
                1 => slot.IsTuesday,
                2 => slot.IsWednesday,
                3 => slot.IsThursday,
                4 => slot.IsFriday,
                _ => false
            };

            return selectedFlag ||
                !string.IsNullOrWhiteSpace(GetClassProgramSlotSubject(slot, dayIndex));
        }

        /// <summary>
        /// Edit rows count for a day only through their weekday flags.
        /// </summary>
        private static bool IsClassProgramEditRowSelectedForDay(
            ClassProgramEditRowStore row,
            int dayIndex)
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
        /// The day-specific subject is used when it is not blank; otherwise the slot's general
        /// Subject is used. The result is trimmed, and is empty when both are blank.
        /// </summary>
        private static string GetClassProgramSlotSubject(
            ClassProgramSlotStore slot,
            int dayIndex)
        {
            string dayValue = dayIndex switch
            {
                0 => slot.MondaySubject,
                1 => slot.TuesdaySubject,
                2 => slot.WednesdaySubject,
                3 => slot.ThursdaySubject,
                4 => slot.FridaySubject,
                _ => string.Empty
            };

            return FirstNonEmpty(dayValue, slot.Subject);
        }

        /// <summary>
        /// Null is treated as empty, and the trimmed name is rejected if it is blank or if the
        /// ClassProgramSlot helpers classify it as a break, after-class or blank subject.
        /// </summary>
        private static bool IsClassProgramClassSubject(string? subject)
        {
            string value = (subject ?? string.Empty).Trim();
            return !string.IsNullOrWhiteSpace(value) &&
                !ClassProgramSlot.IsBreakSubjectName(value) &&
                !ClassProgramSlot.IsAfterClassSubjectName(value) &&
                !ClassProgramSlot.IsBlankSubjectName(value);
        }

        /// <summary>
        /// Separators are tried in order, spaced forms first. The first one found past index 0
        /// decides, and only the text before it is parsed. For "7:30-8:30", none of the spaced
        /// separators match, so the plain "-" at index 4 gives "7:30". If that parse fails, the
        /// method returns false without trying the other separators.
        /// </summary>
        private static bool TryGetClassProgramRangeStart(string? timeRange, out TimeSpan startTime)
        {
            startTime = default;
            string value = (timeRange ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            foreach (string separator in new[] { " - ", " – ", " — ", "-", "–", "—" })
            {
                int index = value.IndexOf(separator, StringComparison.Ordinal);
                if (index <= 0)
                {
                    continue;
                }

                return ClassProgramTimeNormalizer.TryGetScheduleTime(
                    value[..index].Trim(),
                    out startTime);
            }

            return false;
        }

        /// <summary>
        /// Morning accepts starts before 12:00. Afternoon accepts 12:00 or later, so a noon start
        /// belongs to the afternoon. Any other shift accepts every start.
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
        /// Returns the first value that is not null or whitespace, trimmed, or empty when there is
        /// none.
        /// </summary>
        private static string FirstNonEmpty(params string?[] values)
        {
            foreach (string? value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Opens the popup with no pending card and a generic prompt.
        /// </summary>
        private void OpenRfidAssignment()
        {
            OpenRfidAssignment(
                string.Empty,
                "Scan an RFID card, choose its learner, then save the assignment.");
        }

        /// <summary>
        /// The selected learner is cleared on every open, so a choice from an earlier assignment is
        /// not carried over to a new card.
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

        /// <summary>
        /// Switching the scanner on or off also requires premium access.
        /// </summary>
        private void ToggleRfidScanner()
        {
            if (!EnsurePremiumAttendanceAccess())
            {
                return;
            }

            IsRfidScannerEnabled = !IsRfidScannerEnabled;
        }

        /// <summary>
        /// Both a pending card and a chosen learner are required; if either is missing, a warning
        /// is shown and nothing changes. On success the map is updated, the indicators are
        /// refreshed, the state is saved, and the popup is reset.
        /// </summary>
        private void SaveRfidAssignment()
        {
            string uid = NormalizeRfidUid(PendingRfidUid);
            if (string.IsNullOrWhiteSpace(uid))
            {
                AppMessageBox.Show(
                    "Scan an RFID card before saving the assignment.",
                    "RFID Card Required",
                    MessageBoxImage.Warning,
                    null);
                return;
            }

            if (SelectedRfidAssignmentStudent is null)
            {
                AppMessageBox.Show(
                    "Choose the learner who owns this RFID card.",
                    "Learner Required",
                    MessageBoxImage.Warning,
                    null);
                return;
            }

            string studentName = SelectedRfidAssignmentStudent.StudentName;
            string selectedStudentKey = GetRfidStudentKey(SelectedRfidAssignmentStudent);
            // Finds other cards already mapped to this learner so the learner ends up with this
            // card alone. For example, if key "ID|12" held card AA11 and BB22 is saved, AA11 is
            // removed and reported as replaced. The card being saved is excluded, so saving it
            // again reports no replacement.
            List<string> previousCards = _rfidStudentKeysByCard
                .Where(entry => !string.Equals(
                        entry.Key,
                        uid,
                        StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(
                        entry.Value,
                        selectedStudentKey,
                        StringComparison.OrdinalIgnoreCase))
                .Select(entry => entry.Key)
                .ToList();
            foreach (string previousCard in previousCards)
            {
                _rfidStudentKeysByCard.Remove(previousCard);
            }

            // The indexer overwrites the entry, so a card that belonged to a different learner
            // moves to this one without any notice.
            _rfidStudentKeysByCard[uid] = selectedStudentKey;
            RefreshRfidAssignmentIndicators();
            SaveAttendanceState();
            IsRfidAssignmentPopupOpen = false;
            SelectedRfidAssignmentStudent = null;
            PendingRfidUid = string.Empty;
            string replacementText = previousCards.Count == 0
                ? string.Empty
                : " Previous card " + string.Join(", ", previousCards) + " was replaced.";
            RfidStatusText =
                $"Card {uid} assigned to {studentName}.{replacementText} Scan it again to record attendance.";
        }

        /// <summary>
        /// This is the CanExecute check for removal. It relies on the row's IsRfidCardAssigned
        /// flag, which RefreshRfidAssignmentIndicators updates before notifying the command.
        /// </summary>
        private bool CanRemoveRfidAssignment() =>
            SelectedRfidAssignmentStudent?.IsRfidCardAssigned == true;

        private void RemoveRfidAssignment()
        {
            if (SelectedRfidAssignmentStudent is null)
            {
                AppMessageBox.Show(
                    "Choose a learner with an assigned RFID card.",
                    "Learner Required",
                    MessageBoxImage.Warning,
                    null);
                return;
            }

            string selectedStudentKey = GetRfidStudentKey(SelectedRfidAssignmentStudent);
            // Every card mapped to the learner's key is collected, so a learner with several cards
            // loses all of them.
            List<string> assignedCards = _rfidStudentKeysByCard
                .Where(entry => string.Equals(
                    entry.Value,
                    selectedStudentKey,
                    StringComparison.OrdinalIgnoreCase))
                .Select(entry => entry.Key)
                .ToList();
            // The row's flag claimed a card the map no longer holds, so the indicators are
            // refreshed to correct it before the warning is shown.
            if (assignedCards.Count == 0)
            {
                RefreshRfidAssignmentIndicators();
                AppMessageBox.Show(
                    "The selected learner does not have an assigned RFID card.",
                    "No Assigned RFID Card",
                    MessageBoxImage.Warning,
                    null);
                return;
            }

            string studentName = SelectedRfidAssignmentStudent.StudentName;
            // The text reads "RFID card <uid>" for a single card and "<n> RFID cards" for more
            // than one.
            string cardDescription = assignedCards.Count == 1
                ? $"RFID card {assignedCards[0]}"
                : $"{assignedCards.Count} RFID cards";
            // Nothing is removed unless the user confirms in the dialog.
            if (!AppMessageBox.ShowChoice(
                $"Remove {cardDescription} from {studentName}?",
                "Remove Assigned RFID Card",
                "Remove Card",
                "Cancel",
                MessageBoxImage.Warning))
            {
                return;
            }

            foreach (string cardUid in assignedCards)
            {
                _rfidStudentKeysByCard.Remove(cardUid);
            }

            // If the pending popup card was one of those removed, it is cleared so it cannot be
            // saved by mistake.
            string pendingUid = NormalizeRfidUid(PendingRfidUid);
            if (assignedCards.Any(cardUid => string.Equals(
                cardUid,
                pendingUid,
                StringComparison.OrdinalIgnoreCase)))
            {
                PendingRfidUid = string.Empty;
            }

            RefreshRfidAssignmentIndicators();
            SaveAttendanceState();
            RfidStatusText = $"{cardDescription} removed from {studentName}.";
        }

        /// <summary>
        /// Closing resets the popup state without saving anything, and the status text reflects
        /// whether the scanner is on.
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

        /// <summary>
        /// Builds the key from the row's ID, name and gender.
        /// </summary>
        private static string GetRfidStudentKey(ClassAttendanceRow row)
        {
            return GetRfidStudentKey(row.StudentId, row.StudentName, row.IsFemale);
        }

        /// <summary>
        /// A positive ID gives a key such as "ID|42". Otherwise the key is "NAME|" followed by the
        /// gender-and-name key, so learners without an ID are matched by name.
        /// </summary>
        private static string GetRfidStudentKey(int studentId, string studentName, bool isFemale)
        {
            return studentId > 0
                ? $"ID|{studentId}"
                : "NAME|" + GetAttendanceStudentNameKey(studentName, isFemale);
        }

        /// <summary>
        /// For each row, this looks for a card under the row's current key or its name key, then
        /// writes the card's UID and the assigned flag onto the row.
        /// </summary>
        private void RefreshRfidAssignmentIndicators()
        {
            foreach (ClassAttendanceRow row in AttendanceRows)
            {
                string currentStudentKey = GetRfidStudentKey(row);
                string nameStudentKey =
                    "NAME|" + GetAttendanceStudentNameKey(row.StudentName, row.IsFemale);
                string assignedCardUid = GetAssignedRfidCardUidForStudent(
                    currentStudentKey,
                    nameStudentKey);

                row.AssignedRfidCardUid = assignedCardUid;
                row.IsRfidCardAssigned = !string.IsNullOrWhiteSpace(assignedCardUid);
                if (!string.IsNullOrWhiteSpace(assignedCardUid))
                {
                    // Rewriting the entry under the current key moves a name-keyed mapping over to
                    // the "ID|" key once the learner has an ID.
                    _rfidStudentKeysByCard[assignedCardUid] = currentStudentKey;
                }
            }

            RemoveRfidAssignmentCommand.NotifyCanExecuteChanged();
        }

        private string GetAssignedRfidCardUidForStudent(
            string currentStudentKey,
            string nameStudentKey,
            string? storedCardUid = null)
        {
            // When nothing matches, FirstOrDefault returns a default pair whose Key is null, which
            // the whitespace check below handles. If several cards match, the first one in the
            // dictionary's enumeration wins.
            string mapCardUid = _rfidStudentKeysByCard
                .FirstOrDefault(entry =>
                    string.Equals(entry.Value, currentStudentKey, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(entry.Value, nameStudentKey, StringComparison.OrdinalIgnoreCase))
                .Key;
            if (!string.IsNullOrWhiteSpace(mapCardUid))
            {
                return NormalizeRfidUid(mapCardUid);
            }

            // When the map has no card for the learner, the optional stored UID is normalized and
            // returned, or empty when it is blank.
            string normalizedStoredUid = NormalizeRfidUid(storedCardUid);
            return string.IsNullOrWhiteSpace(normalizedStoredUid)
                ? string.Empty
                : normalizedStoredUid;
        }

        private static string NormalizeRfidUid(string? value)
        {
            return new string(
                (value ?? string.Empty)
                    .Where(char.IsLetterOrDigit)
                    .Select(char.ToUpperInvariant)
                    .ToArray());
        }

        /// <summary>
        /// The trimmed value must match a shift constant exactly, since the switch compares
        /// case-sensitively. Null and any other text map to RegularClassShift.
        /// </summary>
        private static string NormalizeClassShift(string? value) => value?.Trim() switch
        {
            MorningShift => MorningShift,
            AfternoonShift => AfternoonShift,
            _ => RegularClassShift
        };

        /// <summary>
        /// The "M|" or "F|" prefix keeps learners with the same name but different gender apart.
        /// The name's whitespace is collapsed and the result is uppercased with the invariant
        /// culture.
        /// </summary>
        private static string GetAttendanceStudentNameKey(string studentName, bool isFemale)
        {
            return (isFemale ? "F" : "M") + "|" +
                CollapseWhitespace(studentName ?? string.Empty).ToUpperInvariant();
        }
    }
}
