/*
 * Keeps a class attendance view model's enrollment summaries, calendar settings and row
 * subscriptions in step with a per-user attendance store. Summary getters work out counts from the
 * current AttendanceRows and from per-month maps. Setters clamp negative counts to zero and call
 * SaveAttendanceState. LoadAttendanceContext switches the store when the context token changes and
 * restores its metadata into the in-memory maps while saves are suppressed. Row, collection and
 * Saturday-option handlers save on every edit, writing a full snapshot built by
 * BuildAttendanceStore. QueueTeacherClassLoad defers loading to the dispatcher and uses a version
 * counter so that only the newest queued load runs.
 */
using System.ComponentModel;
using System.Windows.Threading;
using CyreDor.Application.Services;

namespace CyreDor.Application.ViewModels
{
    public partial class ClassAttendanceViewModel
    {
        /// <summary>
        /// Rebuilds TimeRecords from scratch. Clearing first means a missing student or a blank
        /// month leaves the list empty instead of showing the previous selection's rows.
        /// </summary>
        private void RefreshTimeRecords()
        {
            TimeRecords.Clear();
            if (SelectedTimeRecordsStudent == null || string.IsNullOrWhiteSpace(SelectedTimeRecordsMonth))
                return;

            foreach (var row in SelectedTimeRecordsStudent.GetTimeRecords(SelectedTimeRecordsMonth))
                TimeRecords.Add(row);
        }

        /// <summary>
        /// Uses SelectedMonth's length, which SetNoClassDay relies on to decide which day numbers
        /// are valid.
        /// </summary>
        public int GetSelectedMonthDayCount() => GetMonthDayCount(SelectedMonth);

        /// <summary>
        /// Recomputes June enrollment from the current roster's gender split on every call. It
        /// overwrites the cached fields and clears the custom flag, so later saves store the roster
        /// values. For example, 12 male rows and 15 female rows give (12, 15, 27).
        /// </summary>
        public (int MaleCount, int FemaleCount, int Total) GetJuneEnrollmentSummary()
        {
            var summary = GetCurrentRosterGenderSummary();
            _hasCustomJuneEnrollmentSummary = false;
            _juneEnrollmentMaleCount = summary.MaleCount;
            _juneEnrollmentFemaleCount = summary.FemaleCount;
            return summary;
        }

        /// <summary>
        /// Resets the June counts to the current roster split, the same way the getter does, and
        /// then persists the whole state.
        /// </summary>
        public void SetJuneEnrollmentSummary(int maleCount, int femaleCount)
        {
            var summary = GetCurrentRosterGenderSummary();
            _hasCustomJuneEnrollmentSummary = false;
            _juneEnrollmentMaleCount = summary.MaleCount;
            _juneEnrollmentFemaleCount = summary.FemaleCount;
            SaveAttendanceState();
        }

        /// <summary>
        /// Counts each row exactly once, because any row whose IsFemale is false counts as male.
        /// MaleCount plus FemaleCount therefore always equals AttendanceRows.Count.
        /// </summary>
        private (int MaleCount, int FemaleCount, int Total) GetCurrentRosterGenderSummary()
        {
            var maleCount = AttendanceRows.Count(row => !row.IsFemale);
            var femaleCount = AttendanceRows.Count(row => row.IsFemale);
            return (maleCount, femaleCount, maleCount + femaleCount);
        }

        /// <summary>
        /// Does the same roster sync as GetJuneEnrollmentSummary but returns nothing. Unlike
        /// SetJuneEnrollmentSummary, it does not call SaveAttendanceState.
        /// </summary>
        private void NormalizeJuneEnrollmentSummaryAgainstCurrentRoster()
        {
            var summary = GetCurrentRosterGenderSummary();
            _hasCustomJuneEnrollmentSummary = false;
            _juneEnrollmentMaleCount = summary.MaleCount;
            _juneEnrollmentFemaleCount = summary.FemaleCount;
        }

        /// <summary>
        /// A blank month or a month with no entry gives all zeros instead of failing. This lets the
        /// cumulative loop in GetRegisteredLearnersSummary add every month without checks.
        /// </summary>
        public (int MaleCount, int FemaleCount, int Total) GetLateEnrollmentSummary(string month)
        {
            if (string.IsNullOrWhiteSpace(month) ||
                !_lateEnrollmentSummaryByMonth.TryGetValue(month, out var summary))
            {
                return (0, 0, 0);
            }

            return (summary.Male, summary.Female, summary.Male + summary.Female);
        }

        /// <summary>
        /// A blank month is ignored and nothing is saved. Negative counts clamp to zero, and
        /// writing the same month again replaces the earlier pair.
        /// </summary>
        public void SetLateEnrollmentSummary(string month, int maleCount, int femaleCount)
        {
            if (string.IsNullOrWhiteSpace(month))
                return;

            _lateEnrollmentSummaryByMonth[month] = (Math.Max(0, maleCount), Math.Max(0, femaleCount));
            SaveAttendanceState();
        }

        /// <summary>
        /// Registered learners are the June roster counts plus every late enrollment from Months[0]
        /// through the requested month inclusive. For example, with a June roster of 10M/12F, 1
        /// late male at Months[0] and 2 late females at Months[2], asking for Months[2] gives (11,
        /// 14, 25) and asking for Months[1] gives (11, 12, 23).
        /// </summary>
        public (int MaleCount, int FemaleCount, int Total) GetRegisteredLearnersSummary(string month)
        {
            var juneSummary = GetJuneEnrollmentSummary();
            var maleCount = juneSummary.MaleCount;
            var femaleCount = juneSummary.FemaleCount;

            // An unknown month falls back to SelectedMonth. If that is also absent, the loop is
            // skipped and only the June counts are returned.
            var monthIndex = Months.IndexOf(month);
            if (monthIndex < 0)
                monthIndex = Months.IndexOf(SelectedMonth);

            if (monthIndex >= 0)
            {
                for (var index = 0; index <= monthIndex && index < Months.Count; index++)
                {
                    var lateSummary = GetLateEnrollmentSummary(Months[index]);
                    maleCount += lateSummary.MaleCount;
                    femaleCount += lateSummary.FemaleCount;
                }
            }

            return (maleCount, femaleCount, maleCount + femaleCount);
        }

        /// <summary>
        /// Each percentage divides registered learners by June enrollment for that group. For
        /// example, 11 registered males over 10 June males gives 110. Both calls here re-sync the
        /// June fields to the roster.
        /// </summary>
        public (double MalePercentage, double FemalePercentage, double TotalPercentage) GetEnrollmentPercentageSummary(string month)
        {
            var juneSummary = GetJuneEnrollmentSummary();
            var registeredLearners = GetRegisteredLearnersSummary(month);

            return (
                CalculatePercentage(registeredLearners.MaleCount, juneSummary.MaleCount),
                CalculatePercentage(registeredLearners.FemaleCount, juneSummary.FemaleCount),
                CalculatePercentage(registeredLearners.Total, juneSummary.Total));
        }

        /// <summary>
        /// A zero or negative denominator returns 0 instead of dividing. Otherwise the result is
        /// rounded to two decimals with Math.Round's default midpoint-to-even rule, so 2 of 3 gives
        /// 66.67.
        /// </summary>
        private static double CalculatePercentage(int numerator, int denominator)
        {
            return denominator <= 0
                ? 0
                : Math.Round(numerator / (double)denominator * 100d, 2);
        }

        /// <summary>
        /// Unlike late enrollment, carry-forward counts are not summed. The nearest month at or
        /// before the requested one that has an entry wins. With entries (3,4) at Months[0] and
        /// (5,1) at Months[2], Months[3] gives (5,1,6) and Months[1] gives (3,4,7).
        /// </summary>
        public (int MaleCount, int FemaleCount, int Total) GetCarryForwardSummary(string summaryKey, string month)
        {
            if (string.IsNullOrWhiteSpace(summaryKey) ||
                !_carryForwardSummaryByKind.TryGetValue(summaryKey, out var monthMap))
            {
                return (0, 0, 0);
            }

            var monthIndex = Months.IndexOf(month);
            // Falls back to SelectedMonth the same way as registered learners. If neither month is
            // found in Months, the result is all zeros.
            if (monthIndex < 0)
                monthIndex = Months.IndexOf(SelectedMonth);
            if (monthIndex < 0)
                return (0, 0, 0);

            (int Male, int Female)? latestSummary = null;
            // Scanning forward and overwriting on each hit leaves the last match, which is the
            // nearest earlier month that has data.
            for (var index = 0; index <= monthIndex && index < Months.Count; index++)
            {
                if (monthMap.TryGetValue(Months[index], out var summary))
                {
                    latestSummary = summary;
                }
            }

            if (!latestSummary.HasValue)
                return (0, 0, 0);

            var (maleCount, femaleCount) = latestSummary.Value;
            return (maleCount, femaleCount, maleCount + femaleCount);
        }

        /// <summary>
        /// Creates the month map for a kind on first use with case-insensitive month keys, as
        /// RestoreAttendanceStoreMetadata also does. Counts clamp to zero, and an existing month
        /// entry is replaced.
        /// </summary>
        public void SetCarryForwardSummary(string summaryKey, string month, int maleCount, int femaleCount)
        {
            if (string.IsNullOrWhiteSpace(summaryKey) || string.IsNullOrWhiteSpace(month))
                return;

            if (!_carryForwardSummaryByKind.TryGetValue(summaryKey, out var monthMap))
            {
                monthMap = new Dictionary<string, (int Male, int Female)>(StringComparer.OrdinalIgnoreCase);
                _carryForwardSummaryByKind[summaryKey] = monthMap;
            }

            monthMap[month] = (Math.Max(0, maleCount), Math.Max(0, femaleCount));
            SaveAttendanceState();
        }

        /// <summary>
        /// Reads only the set for SelectedMonth, so the answer depends on the current month. A
        /// month with no set returns false.
        /// </summary>
        public bool IsSaturdayEnabled(int day)
        {
            return _enabledSaturdaysByMonth.TryGetValue(SelectedMonth, out var enabledDays) && enabledDays.Contains(day);
        }

        public bool IsNoClassDay(int day)
        {
            return _noClassDaysByMonth.TryGetValue(SelectedMonth, out var noClassDays) && noClassDays.Contains(day);
        }

        /// <summary>
        /// Day numbers outside 1 to the month's length are ignored.
        /// </summary>
        public void SetNoClassDay(int day, bool isNoClass)
        {
            var totalDays = GetSelectedMonthDayCount();
            if (day < 1 || day > totalDays)
                return;

            if (!_noClassDaysByMonth.TryGetValue(SelectedMonth, out var noClassDays))
            {
                noClassDays = new HashSet<int>();
                _noClassDaysByMonth[SelectedMonth] = noClassDays;
            }

            // HashSet Add and Remove report whether the set actually changed, so adding a
            // duplicate or removing an absent day gives false.
            var changed = isNoClass ? noClassDays.Add(day) : noClassDays.Remove(day);

            // Marking a day blanks that day's status on every row through the zero-based index day
            // - 1. This happens even when the day was already marked.
            if (isNoClass)
                ClearAttendanceForDay(day - 1);

            // Marking always saves. Unmarking saves only when the day was really in the set.
            if (changed || isNoClass)
                SaveAttendanceState();
        }

        /// <summary>
        /// dayIndex is zero-based. A negative index, or a row whose CurrentDays is too short, is
        /// skipped instead of throwing.
        /// </summary>
        private void ClearAttendanceForDay(int dayIndex)
        {
            foreach (var row in AttendanceRows)
            {
                if (dayIndex >= 0 && dayIndex < row.CurrentDays.Count)
                    row.SetAttendanceStatus(dayIndex, string.Empty);
            }
        }

        /// <summary>
        /// Detaches handlers from the old options before clearing them, so discarded options can no
        /// longer write into _enabledSaturdaysByMonth.
        /// </summary>
        private void RefreshSaturdayOptions()
        {
            foreach (var option in SaturdayOptions)
                option.PropertyChanged -= OnSaturdayOptionPropertyChanged;

            SaturdayOptions.Clear();

            // SelectedMonth must parse, after trimming, as a three-letter English month and a
            // four-digit year. Otherwise no options are produced.
            if (string.IsNullOrWhiteSpace(SelectedMonth) ||
                !DateTime.TryParseExact(SelectedMonth.Trim(), "MMM yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var monthDate))
            {
                return;
            }

            // Creates an empty set for the month if none exists, so BuildAttendanceStore persists
            // an entry even before any Saturday is enabled.
            if (!_enabledSaturdaysByMonth.TryGetValue(SelectedMonth, out var enabledDays))
            {
                enabledDays = new HashSet<int>();
                _enabledSaturdaysByMonth[SelectedMonth] = enabledDays;
            }

            var daysInMonth = GetMonthDayCount(SelectedMonth);
            // Builds one option per Saturday, pre-checked when the day is already enabled. A
            // 30-day month that starts on a Saturday yields five options: 1, 8, 15, 22 and 29.
            for (int day = 1; day <= daysInMonth; day++)
            {
                if (new DateTime(monthDate.Year, monthDate.Month, day).DayOfWeek != DayOfWeek.Saturday)
                    continue;

                var option = new SaturdayAttendanceOption(day, enabledDays.Contains(day));
                option.PropertyChanged += OnSaturdayOptionPropertyChanged;
                SaturdayOptions.Add(option);
            }
        }

        /// <summary>
        /// Reacts only to IsEnabled changes. Enabling adds the day to SelectedMonth's set.
        /// Disabling removes the day and blanks that day on every row, matching
        /// ClearAttendanceForDay. It then notifies bindings of SaturdayOptions and saves.
        /// </summary>
        private void OnSaturdayOptionPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(SaturdayAttendanceOption.IsEnabled) ||
                sender is not SaturdayAttendanceOption option)
            {
                return;
            }

            // Recreates the month's set if it is missing, for example after a restore rebuilt the
            // maps without this month.
            if (!_enabledSaturdaysByMonth.TryGetValue(SelectedMonth, out var enabledDays))
            {
                enabledDays = new HashSet<int>();
                _enabledSaturdaysByMonth[SelectedMonth] = enabledDays;
            }

            if (option.IsEnabled)
            {
                enabledDays.Add(option.Day);
            }
            else
            {
                enabledDays.Remove(option.Day);

                var dayIndex = option.Day - 1;
                foreach (var row in AttendanceRows)
                {
                    if (dayIndex >= 0 && dayIndex < row.CurrentDays.Count)
                        row.SetAttendanceStatus(dayIndex, string.Empty);
                }
            }

            OnPropertyChanged(nameof(SaturdayOptions));
            SaveAttendanceState();
        }

        /// <summary>
        /// Each call increments _teacherClassLoadVersion and captures the new value. The queued
        /// callback runs at Background priority and returns early if a later call, or
        /// CancelPendingTeacherClassLoad, has bumped the counter. For example, if two quick calls
        /// take versions 5 and 6, only the callback holding 6 loads.
        /// </summary>
        private void QueueTeacherClassLoad(string contextToken, bool showLoadingImmediately = true)
        {
            var loadVersion = ++_teacherClassLoadVersion;
            if (showLoadingImmediately)
                IsTeacherClassLoading = true;
            // Falls back to the current thread's dispatcher when no WPF Application object exists.
            var dispatcher = System.Windows.Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
            dispatcher.BeginInvoke(() =>
            {
                if (loadVersion != _teacherClassLoadVersion)
                    return;

                try
                {
                    LoadAttendanceContext(contextToken, rebuildFromExistingRows: false);
                }
                finally
                {
                    // Only the callback whose version is still current clears the loading flag. A
                    // newer request queued during this load keeps its indicator visible.
                    if (loadVersion == _teacherClassLoadVersion)
                        IsTeacherClassLoading = false;
                }
            }, DispatcherPriority.Background);
        }

        /// <summary>
        /// Bumping the version makes every queued callback fail its version check and skip loading.
        /// </summary>
        private void CancelPendingTeacherClassLoad()
        {
            _teacherClassLoadVersion++;
            IsTeacherClassLoading = false;
        }

        /// <summary>
        /// A token change, compared case-insensitively, first saves the current state under the old
        /// token, so edits go to the previous context's store before the new store is loaded.
        /// </summary>
        private void LoadAttendanceContext(string contextToken, bool rebuildFromExistingRows)
        {
            if (!string.Equals(_attendanceContextToken, contextToken, StringComparison.OrdinalIgnoreCase))
            {
                SaveAttendanceState();
                _attendanceContextToken = contextToken;
                _attendanceStore = ClassAttendanceStoreService.LoadForCurrentUser(contextToken);
            }

            // While this flag is set, SaveAttendanceState returns immediately, so property changes
            // and row rebuilds caused by restoring do not write a half-built store. The finally
            // block resets the flag even if restoring throws.
            _isRestoringAttendanceState = true;
            try
            {
                RestoreAttendanceStoreMetadata();
                RebuildRows(rebuildFromExistingRows);
            }
            finally
            {
                _isRestoringAttendanceState = false;
            }
        }

        /// <summary>
        /// Copies each persisted collection into fresh in-memory maps. It drops blank keys, null
        /// values and day numbers below 1, and clamps negative counts to zero. A null collection in
        /// the store leaves its map empty.
        /// </summary>
        private void RestoreAttendanceStoreMetadata()
        {
            _selectedClassShift = NormalizeClassShift(_attendanceStore.ClassShift);
            OnPropertyChanged(nameof(SelectedClassShift));
            OnPropertyChanged(nameof(ShowMorningTimeColumns));
            OnPropertyChanged(nameof(ShowAfternoonTimeColumns));

            // UIDs are passed through NormalizeRfidUid, and entries whose normalized UID or
            // student key is blank are dropped. If two raw UIDs normalize to the same value, the
            // later entry wins.
            _rfidStudentKeysByCard.Clear();
            if (_attendanceStore.RfidStudentKeysByCard is not null)
            {
                foreach (var entry in _attendanceStore.RfidStudentKeysByCard)
                {
                    var normalizedUid = NormalizeRfidUid(entry.Key);
                    if (!string.IsNullOrWhiteSpace(normalizedUid) &&
                        !string.IsNullOrWhiteSpace(entry.Value))
                    {
                        _rfidStudentKeysByCard[normalizedUid] = entry.Value;
                    }
                }
            }

            _enabledSaturdaysByMonth.Clear();
            if (_attendanceStore.EnabledSaturdaysByMonth is not null)
            {
                foreach (var entry in _attendanceStore.EnabledSaturdaysByMonth)
                {
                    _enabledSaturdaysByMonth[entry.Key] = new HashSet<int>((entry.Value ?? new List<int>()).Where(day => day > 0));
                }
            }

            _noClassDaysByMonth.Clear();
            if (_attendanceStore.NoClassDaysByMonth is not null)
            {
                foreach (var entry in _attendanceStore.NoClassDaysByMonth)
                {
                    _noClassDaysByMonth[entry.Key] = new HashSet<int>((entry.Value ?? new List<int>()).Where(day => day > 0));
                }
            }

            // The June fields are restored as stored, but any later GetJuneEnrollmentSummary or
            // SetJuneEnrollmentSummary call replaces them with roster counts.
            _hasCustomJuneEnrollmentSummary = _attendanceStore.HasCustomJuneEnrollmentSummary;
            _juneEnrollmentMaleCount = Math.Max(0, _attendanceStore.JuneEnrollmentMaleCount);
            _juneEnrollmentFemaleCount = Math.Max(0, _attendanceStore.JuneEnrollmentFemaleCount);

            _lateEnrollmentSummaryByMonth.Clear();
            if (_attendanceStore.LateEnrollmentSummaryByMonth is not null)
            {
                foreach (var entry in _attendanceStore.LateEnrollmentSummaryByMonth)
                {
                    if (string.IsNullOrWhiteSpace(entry.Key) || entry.Value is null)
                        continue;

                    _lateEnrollmentSummaryByMonth[entry.Key] = (
                        Math.Max(0, entry.Value.Male),
                        Math.Max(0, entry.Value.Female));
                }
            }

            _carryForwardSummaryByKind.Clear();
            if (_attendanceStore.CarryForwardSummaryByKind is not null)
            {
                foreach (var kindEntry in _attendanceStore.CarryForwardSummaryByKind)
                {
                    if (string.IsNullOrWhiteSpace(kindEntry.Key) || kindEntry.Value is null)
                        continue;

                    var monthMap = new Dictionary<string, (int Male, int Female)>(StringComparer.OrdinalIgnoreCase);
                    foreach (var monthEntry in kindEntry.Value)
                    {
                        if (string.IsNullOrWhiteSpace(monthEntry.Key) || monthEntry.Value is null)
                            continue;

                        monthMap[monthEntry.Key] = (
                            Math.Max(0, monthEntry.Value.Male),
                            Math.Max(0, monthEntry.Value.Female));
                    }

                    _carryForwardSummaryByKind[kindEntry.Key] = monthMap;
                }
            }

            // The stored month is applied only if it matches an entry in Months, ignoring case.
            // Otherwise the current SelectedMonth is kept.
            var storedMonth = Months.FirstOrDefault(month => string.Equals(month, _attendanceStore.SelectedMonth, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(storedMonth))
                SelectedMonth = storedMonth;

            // Runs last so the options reflect both the restored Saturday map and the restored
            // month.
            RefreshSaturdayOptions();
        }

        /// <summary>
        /// Hooks the row's property changes and its current day and status collections. The
        /// collection hooks are tracked per row so they can be moved when the row swaps in a new
        /// collection.
        /// </summary>
        private void SubscribeToAttendanceRow(ClassAttendanceRow row)
        {
            row.PropertyChanged += OnAttendanceRowPropertyChanged;
            SubscribeToCurrentAttendanceDays(row);
            SubscribeToCurrentAttendanceStatuses(row);
        }

        /// <summary>
        /// Finds the property handlers by walking AttendanceRows, so it must run while the old rows
        /// are still in that collection. Collection handlers come from the tracking dictionaries,
        /// which are then emptied.
        /// </summary>
        private void UnsubscribeFromAttendanceRows()
        {
            foreach (var row in AttendanceRows)
            {
                row.PropertyChanged -= OnAttendanceRowPropertyChanged;
            }

            foreach (var observableCollection in _subscribedAttendanceDaysByRow.Values)
            {
                observableCollection.CollectionChanged -= OnAttendanceDaysCollectionChanged;
            }

            foreach (var statusCollection in _subscribedAttendanceStatusesByRow.Values)
            {
                statusCollection.CollectionChanged -= OnAttendanceStatusesCollectionChanged;
            }

            _subscribedAttendanceDaysByRow.Clear();
            _subscribedAttendanceStatusesByRow.Clear();
        }

        /// <summary>
        /// When a row replaces its CurrentDays or CurrentAttendanceStatuses instance, the
        /// collection hook moves to the new one. Absent or Tardy changes trigger a save, and other
        /// properties are ignored.
        /// </summary>
        private void OnAttendanceRowPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (sender is not ClassAttendanceRow row)
                return;

            if (e.PropertyName == nameof(ClassAttendanceRow.CurrentDays))
            {
                SubscribeToCurrentAttendanceDays(row);
                return;
            }

            if (e.PropertyName == nameof(ClassAttendanceRow.CurrentAttendanceStatuses))
            {
                SubscribeToCurrentAttendanceStatuses(row);
                return;
            }

            if (e.PropertyName is nameof(ClassAttendanceRow.Absent) or nameof(ClassAttendanceRow.Tardy))
            {
                SaveAttendanceState();
            }
        }

        /// <summary>
        /// Unhooks the previously tracked collection before hooking the current one. This means a
        /// replaced collection stops triggering saves and the row keeps exactly one live handler,
        /// even when the instance is unchanged.
        /// </summary>
        private void SubscribeToCurrentAttendanceDays(ClassAttendanceRow row)
        {
            if (_subscribedAttendanceDaysByRow.TryGetValue(row, out var previousCollection))
            {
                previousCollection.CollectionChanged -= OnAttendanceDaysCollectionChanged;
            }

            row.CurrentDays.CollectionChanged += OnAttendanceDaysCollectionChanged;
            _subscribedAttendanceDaysByRow[row] = row.CurrentDays;
        }

        private void SubscribeToCurrentAttendanceStatuses(ClassAttendanceRow row)
        {
            if (_subscribedAttendanceStatusesByRow.TryGetValue(row, out var previousCollection))
            {
                previousCollection.CollectionChanged -= OnAttendanceStatusesCollectionChanged;
            }

            row.CurrentAttendanceStatuses.CollectionChanged += OnAttendanceStatusesCollectionChanged;
            _subscribedAttendanceStatusesByRow[row] = row.CurrentAttendanceStatuses;
        }

        /// <summary>
        /// Every edit to a day or status collection refreshes the RFID monitor counts and writes
        /// the store at once, so each cell change causes one save.
        /// </summary>
        private void OnAttendanceDaysCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            RefreshRfidMonitorCounts();
            SaveAttendanceState();
        }

        private void OnAttendanceStatusesCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            RefreshRfidMonitorCounts();
            SaveAttendanceState();
        }

        /// <summary>
        /// Gives outside callers a way to force a save. The same guards in SaveAttendanceState
        /// still apply.
        /// </summary>
        public void PersistAttendanceState()
        {
            SaveAttendanceState();
        }

        /// <summary>
        /// Skips saving during a restore. It also skips saving when no rows are loaded but the last
        /// loaded or saved store still has rows, so an empty roster cannot overwrite stored
        /// students.
        /// </summary>
        private void SaveAttendanceState()
        {
            if (_isRestoringAttendanceState)
                return;

            if (AttendanceRows.Count == 0 && (_attendanceStore.Rows?.Count ?? 0) > 0)
                return;
            try
            {
                var store = BuildAttendanceStore();

                ClassAttendanceStoreService.SaveForCurrentUser(store, _attendanceContextToken);
                // The cached store is replaced only after the write succeeds, so the empty-roster
                // guard compares against what was last written or loaded.
                _attendanceStore = store;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Copies every in-memory map into new dictionaries with case-insensitive keys and
        /// ascending day lists. The saved store does not hold the view model's live HashSets or
        /// count maps.
        /// </summary>
        private ClassAttendanceStore BuildAttendanceStore()
        {
            return new ClassAttendanceStore
            {
                SelectedMonth = SelectedMonth,
                ClassShift = SelectedClassShift,
                RfidStudentKeysByCard = _rfidStudentKeysByCard.ToDictionary(
                    entry => entry.Key,
                    entry => entry.Value,
                    StringComparer.OrdinalIgnoreCase),
                EnabledSaturdaysByMonth = _enabledSaturdaysByMonth.ToDictionary(
                    kvp => kvp.Key,
                    kvp => kvp.Value.OrderBy(day => day).ToList(),
                    StringComparer.OrdinalIgnoreCase),
                NoClassDaysByMonth = _noClassDaysByMonth.ToDictionary(
                    kvp => kvp.Key,
                    kvp => kvp.Value.OrderBy(day => day).ToList(),
                    StringComparer.OrdinalIgnoreCase),
                HasCustomJuneEnrollmentSummary = _hasCustomJuneEnrollmentSummary,
                JuneEnrollmentMaleCount = _juneEnrollmentMaleCount,
                JuneEnrollmentFemaleCount = _juneEnrollmentFemaleCount,
                LateEnrollmentSummaryByMonth = _lateEnrollmentSummaryByMonth.ToDictionary(
                    kvp => kvp.Key,
                    kvp => new ClassAttendanceCountStore
                    {
                        Male = kvp.Value.Male,
                        Female = kvp.Value.Female
                    },
                    StringComparer.OrdinalIgnoreCase),
                CarryForwardSummaryByKind = _carryForwardSummaryByKind.ToDictionary(
                    kindEntry => kindEntry.Key,
                    kindEntry => kindEntry.Value.ToDictionary(
                        monthEntry => monthEntry.Key,
                        monthEntry => new ClassAttendanceCountStore
                        {
                            Male = monthEntry.Value.Male,
                            Female = monthEntry.Value.Female
                        },
                        StringComparer.OrdinalIgnoreCase),
                    StringComparer.OrdinalIgnoreCase),
                Rows = AttendanceRows.Select(row =>
                {
                    // Each row supplies its own per-month snapshot. The card UID goes through the
                    // same NormalizeRfidUid used on restore, so saved and restored keys match.
                    var monthSnapshot = row.GetMonthSnapshot();
                    return new ClassAttendanceStudentStore
                    {
                        StudentId = row.StudentId,
                        StudentName = row.StudentName,
                        IsFemale = row.IsFemale,
                        AssignedRfidCardUid = NormalizeRfidUid(row.AssignedRfidCardUid),
                        AttendanceByMonth = monthSnapshot.AttendanceByMonth,
                        AttendanceStatusByMonth = monthSnapshot.AttendanceStatusByMonth,
                        AbsentByMonth = monthSnapshot.AbsentByMonth,
                        TardyByMonth = monthSnapshot.TardyByMonth,
                        TimeLogsByDate = monthSnapshot.TimeLogsByDate
                    };
                }).ToList()
            };
        }
    }
}
