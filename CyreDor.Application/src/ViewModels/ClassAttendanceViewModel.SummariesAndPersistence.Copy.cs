/*
 * Keeps the attendance screen's enrollment summaries, Saturday and no-class day settings and RFID
 * card map in memory, and writes them with every student row to a per-user store.
 * LoadAttendanceContext swaps the store when the context token changes, copies its metadata into
 * dictionaries under a restoring flag and rebuilds the rows; while that flag is set
 * SaveAttendanceState does nothing. Setters and change handlers on rows, day collections and
 * Saturday options call SaveAttendanceState, which builds a fresh ClassAttendanceStore from the
 * in-memory state. Teacher class loads are queued on the dispatcher and tagged with a version
 * number, so a queued load is skipped once a newer request or a cancel has arrived.
 */
using CyreDor.Application.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;

namespace CyreDor.Application.ViewModels;

public partial class ClassAttendanceViewModel : ObservableObject
{
    private void RefreshTimeRecords()
    {
        // Cleared first so that a missing student or month leaves the list empty rather than still
        // showing the previous student's records.
        TimeRecords.Clear();
        if (SelectedTimeRecordsStudent is null || string.IsNullOrWhiteSpace(SelectedTimeRecordsMonth)) return;
        foreach (var record in SelectedTimeRecordsStudent.GetTimeRecords(SelectedTimeRecordsMonth))
        {
            TimeRecords.Add(record);
        }
    }

    public int GetSelectedMonthDayCount()
    {
        return GetMonthDayCount(SelectedMonth);
    }

    /// <summary>
    /// Returns no stored figure: it recounts the current rows, overwrites the stored June counts
    /// with that count and clears the custom flag, so the next save writes roster counts. For
    /// example, 12 rows with 5 flagged female give (7, 5, 12).
    /// </summary>
    public (int MaleCount, int FemaleCount, int TotalCount) GetJuneEnrollmentSummary()
    {
        var summary = GetCurrentRosterGenderSummary();
        _hasCustomJuneEnrollmentSummary = false;
        _juneEnrollmentMaleCount = summary.MaleCount;
        _juneEnrollmentFemaleCount = summary.FemaleCount;
        return summary;
    }

    /// <summary>
    /// Stores the current roster counts, not the values passed in, clears the custom flag and then
    /// saves.
    /// </summary>
    public void SetJuneEnrollmentSummary(int maleCount, int femaleCount)
    {
        var rosterSummary = GetCurrentRosterGenderSummary();
        _hasCustomJuneEnrollmentSummary = false;
        _juneEnrollmentMaleCount = rosterSummary.MaleCount;
        _juneEnrollmentFemaleCount = rosterSummary.FemaleCount;
        SaveAttendanceState();
    }

    private (int MaleCount, int FemaleCount, int TotalCount) GetCurrentRosterGenderSummary()
    {
        // Any row not flagged female counts as male, so the two counts always add up to the number
        // of rows.
        var maleCount = AttendanceRows.Count(row => !row.IsFemale);
        var femaleCount = AttendanceRows.Count(row => row.IsFemale);
        return (maleCount, femaleCount, maleCount + femaleCount);
    }

    /// <summary>
    /// Performs the same reset to roster counts as GetJuneEnrollmentSummary, but without returning
    /// the result.
    /// </summary>
    private void NormalizeJuneEnrollmentSummaryAgainstCurrentRoster()
    {
        var rosterSummary = GetCurrentRosterGenderSummary();
        _hasCustomJuneEnrollmentSummary = false;
        _juneEnrollmentMaleCount = rosterSummary.MaleCount;
        _juneEnrollmentFemaleCount = rosterSummary.FemaleCount;
    }

    public (int MaleCount, int FemaleCount, int TotalCount) GetLateEnrollmentSummary(string? month)
    {
        // A blank month and a month with no entry both yield zeros, so callers can add the result
        // without checking.
        if (string.IsNullOrWhiteSpace(month) ||
            !_lateEnrollmentSummaryByMonth.TryGetValue(month, out var summary))
        {
            return (0, 0, 0);
        }

        return (summary.Male, summary.Female, summary.Male + summary.Female);
    }

    public void SetLateEnrollmentSummary(string? month, int maleCount, int femaleCount)
    {
        if (string.IsNullOrWhiteSpace(month)) return;

        // Negative counts are clamped to zero, and the month's entry is replaced, not added to.
        _lateEnrollmentSummaryByMonth[month] = (Math.Max(0, maleCount), Math.Max(0, femaleCount));
        SaveAttendanceState();
    }

    /// <summary>
    /// Starts from the roster-based June counts and adds each late-enrollment entry from the first
    /// month in Months up to and including the requested one. An unknown month falls back to the
    /// selected month; if neither is found, only the June counts are returned. Example: June has 10
    /// male and 8 female, with late entries of (1,0) in the first month and (0,2) in the second;
    /// asking for the second month gives (11, 10, 21).
    /// </summary>
    public (int MaleCount, int FemaleCount, int TotalCount) GetRegisteredLearnersSummary(string month)
    {
        var juneSummary = GetJuneEnrollmentSummary();
        var aggregateMaleCount = juneSummary.MaleCount;
        var aggregateFemaleCount = juneSummary.FemaleCount;
        var monthIndex = Months.IndexOf(month);
        if (monthIndex < 0)
        {
            monthIndex = Months.IndexOf(SelectedMonth);
        }

        if (monthIndex >= 0)
        {
            for (var index = 0; index <= monthIndex && index < Months.Count; index++)
            {
                var lateSummary = GetLateEnrollmentSummary(Months[index]);
                aggregateMaleCount += lateSummary.MaleCount;
                aggregateFemaleCount += lateSummary.FemaleCount;
            }
        }

        return (aggregateMaleCount, aggregateFemaleCount, aggregateMaleCount + aggregateFemaleCount);
    }

    /// <summary>
    /// Both figures rest on the same roster-based June counts, so the result is 100 plus the late
    /// enrollment up to the month, relative to June. A June total of 20 with 23 registered gives
    /// 115.
    /// </summary>
    public (double MalePercentage, double FemalePercentage, double TotalPercentage) GetEnrollmentPercentageSummary(string month)
    {
        var juneSummary = GetJuneEnrollmentSummary();
        var registeredLearners = GetRegisteredLearnersSummary(month);
        var malePercentage = CalculatePercentage(registeredLearners.MaleCount, juneSummary.MaleCount);
        var femalePercentage = CalculatePercentage(registeredLearners.FemaleCount, juneSummary.FemaleCount);
        var totalPercentage = CalculatePercentage(registeredLearners.TotalCount, juneSummary.TotalCount);
        return (malePercentage, femalePercentage, totalPercentage);
    }

    /// <summary>
    /// Returns 0 for a zero or negative denominator instead of dividing, and otherwise rounds to
    /// two decimals; 7 of 9 gives 77.78.
    /// </summary>
    private static double CalculatePercentage(int numerator, int denominator)
    {
        return denominator <= 0
            ? 0
            : Math.Round(numerator / (double)denominator * 100.0, 2);
    }

    /// <summary>
    /// Returns the latest entry at or before the month for the given kind, so a value set in one
    /// month carries forward into later months until a later month overrides it. Example: with
    /// entries in the first and third months, asking for the fourth returns the third month's
    /// counts and asking for the second returns the first's.
    /// </summary>
    public (int MaleCount, int FemaleCount, int TotalCount) GetCarryForwardSummary(string? summaryKey, string? month)
    {
        if (string.IsNullOrWhiteSpace(summaryKey) ||
            !_carryForwardSummaryByKind.TryGetValue(summaryKey, out var summaryByMonth))
        {
            return (0, 0, 0);
        }

        // A month not found in Months falls back to the selected month; if that is not found
        // either, the result is zeros.
        var monthIndex = Months.IndexOf(month!);
        if (monthIndex < 0)
        {
            monthIndex = Months.IndexOf(SelectedMonth);
        }

        if (monthIndex < 0)
        {
            return (0, 0, 0);
        }

        (int Male, int Female)? latestSummary = null;
        // Walks forward and keeps overwriting, so the last month with an entry wins. A month
        // without an entry does not reset the value.
        for (var index = 0; index <= monthIndex && index < Months.Count; index++)
        {
            if (summaryByMonth.TryGetValue(Months[index], out var monthSummary))
            {
                latestSummary = monthSummary;
            }
        }

        if (latestSummary is not { } values)
        {
            return (0, 0, 0);
        }

        return (values.Male, values.Female, values.Male + values.Female);
    }

    public void SetCarryForwardSummary(string? summaryKey, string? month, int maleCount, int femaleCount)
    {
        if (string.IsNullOrWhiteSpace(summaryKey) || string.IsNullOrWhiteSpace(month)) return;

        // Inner dictionaries use case-insensitive month keys, the same as those rebuilt by
        // RestoreAttendanceStoreMetadata.
        if (!_carryForwardSummaryByKind.TryGetValue(summaryKey, out var summaryByMonth))
        {
            summaryByMonth = new Dictionary<string, (int Male, int Female)>(StringComparer.OrdinalIgnoreCase);
            _carryForwardSummaryByKind[summaryKey] = summaryByMonth;
        }

        // Negative counts are clamped to zero before storing.
        summaryByMonth[month] = (Math.Max(0, maleCount), Math.Max(0, femaleCount));
        SaveAttendanceState();
    }

    /// <summary>
    /// Looks only in the selected month's set, so the day number is read as a day of SelectedMonth.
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
    /// Day is 1-based and must fall within the selected month; out-of-range days return before any
    /// set is created.
    /// </summary>
    public void SetNoClassDay(int day, bool isNoClass)
    {
        var dayCount = GetSelectedMonthDayCount();
        if (day < 1 || day > dayCount) return;

        if (!_noClassDaysByMonth.TryGetValue(SelectedMonth, out var noClassDays))
        {
            noClassDays = [];
            _noClassDaysByMonth[SelectedMonth] = noClassDays;
        }

        // Add and Remove report whether membership actually changed.
        var changed = isNoClass ? noClassDays.Add(day) : noClassDays.Remove(day);
        if (isNoClass)
        {
            // Marking a no-class day wipes every row's status for that day; statuses are 0-based,
            // hence day - 1.
            ClearAttendanceForDay(day - 1);
        }

        // Saves even when the day was already marked, because the clearing above may have changed
        // rows.
        if (changed || isNoClass)
        {
            SaveAttendanceState();
        }
    }

    private void ClearAttendanceForDay(int dayIndex)
    {
        foreach (var row in AttendanceRows)
        {
            // Rows whose current day list is too short for the index are skipped instead of
            // throwing.
            if (dayIndex < 0 || dayIndex >= row.CurrentDays.Count)
            {
                continue;
            }

            row.SetAttendanceStatus(dayIndex, string.Empty);
        }
    }

    private void RefreshSaturdayOptions()
    {
        // Handlers are detached before clearing, so discarded options cannot keep writing into the
        // enabled-Saturday set.
        foreach (var option in SaturdayOptions)
        {
            option.PropertyChanged -= OnSaturdayOptionPropertyChanged;
        }

        SaturdayOptions.Clear();

        // The month must parse as a three-letter English month and a four-digit year under the
        // invariant culture; otherwise the option list stays empty.
        if (string.IsNullOrWhiteSpace(SelectedMonth) ||
            !DateTime.TryParseExact(
                SelectedMonth.Trim(),
                "MMM yyyy",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var monthDate))
        {
            return;
        }

        // An empty set is stored so the month has an entry, and it is persisted, even when no
        // Saturday is enabled.
        if (!_enabledSaturdaysByMonth.TryGetValue(SelectedMonth, out var enabledDays))
        {
            enabledDays = [];
            _enabledSaturdaysByMonth[SelectedMonth] = enabledDays;
        }

        var dayCount = GetMonthDayCount(SelectedMonth);
        for (var day = 1; day <= dayCount; day++)
        {
            var date = new DateTime(monthDate.Year, monthDate.Month, day);
            // Only Saturdays get an option, and each starts checked when its day is in the month's
            // enabled set.
            if (date.DayOfWeek != DayOfWeek.Saturday) continue;

            var option = new SaturdayAttendanceOption(day, enabledDays.Contains(day));
            option.PropertyChanged += OnSaturdayOptionPropertyChanged;
            SaturdayOptions.Add(option);
        }
    }

    /// <summary>
    /// Reacts only to IsEnabled changes and applies them to the selected month's set.
    /// </summary>
    private void OnSaturdayOptionPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(SaturdayAttendanceOption.IsEnabled) ||
            sender is not SaturdayAttendanceOption option)
        {
            return;
        }

        if (!_enabledSaturdaysByMonth.TryGetValue(SelectedMonth, out var enabledDays))
        {
            enabledDays = [];
            _enabledSaturdaysByMonth[SelectedMonth] = enabledDays;
        }

        if (option.IsEnabled)
        {
            enabledDays.Add(option.Day);
        }
        else
        {
            // Disabling a Saturday clears that day's status in every row, just as marking a
            // no-class day does.
            enabledDays.Remove(option.Day);

            var dayIndex = option.Day - 1;
            foreach (var row in AttendanceRows)
            {
                if (dayIndex < 0 || dayIndex >= row.CurrentDays.Count)
                {
                    continue;
                }

                row.SetAttendanceStatus(dayIndex, string.Empty);
            }
        }

        // Notifies on the collection property itself before saving.
        OnPropertyChanged(nameof(SaturdayOptions));
        SaveAttendanceState();
    }

    private void QueueTeacherClassLoad(string contextToken, bool showLoadingImmediately = true)
    {
        // Each request increments the version, and the queued callback compares against it, so a
        // newer request or a cancel makes older callbacks return without loading.
        var loadVersion = ++_teacherClassLoadVersion;
        if (showLoadingImmediately)
        {
            IsTeacherClassLoading = true;
        }

        // Falls back to the current thread's dispatcher when no application object exists.
        var dispatcher = System.Windows.Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
        dispatcher.BeginInvoke(new Action(() =>
        {
            if (loadVersion != _teacherClassLoadVersion)
            {
                return;
            }

            try
            {
                LoadAttendanceContext(contextToken, rebuildFromExistingRows: false);
            }
            finally
            {
                // Rechecked because a newer request or a cancel may arrive during the load, and
                // that request then owns the loading flag.
                if (loadVersion == _teacherClassLoadVersion)
                {
                    IsTeacherClassLoading = false;
                }
            }
        }), DispatcherPriority.Background);
    }

    /// <summary>
    /// Incrementing the version makes any callback still in the queue return early.
    /// </summary>
    private void CancelPendingTeacherClassLoad()
    {
        _teacherClassLoadVersion++;
        IsTeacherClassLoading = false;
    }

    private void LoadAttendanceContext(string contextToken, bool rebuildFromExistingRows)
    {
        // On a context change, the current state is first saved under the old token, then the
        // token and store are replaced. Reloading the same token, in any letter case, keeps the
        // store already in memory.
        if (!string.Equals(_attendanceContextToken, contextToken, StringComparison.OrdinalIgnoreCase))
        {
            SaveAttendanceState();
            _attendanceContextToken = contextToken;
            _attendanceStore = ClassAttendanceStoreService.LoadForCurrentUser(contextToken);
        }

        // While this is set, SaveAttendanceState returns early, so changes raised during restore
        // and rebuild are not written back over the store being read.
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

    private void RestoreAttendanceStoreMetadata()
    {
        // Assigned to the field rather than the property, with notifications for the shift and
        // both column-visibility properties raised by hand.
        _selectedClassShift = NormalizeClassShift(_attendanceStore.ClassShift);
        OnPropertyChanged(nameof(SelectedClassShift));
        OnPropertyChanged(nameof(ShowMorningTimeColumns));
        OnPropertyChanged(nameof(ShowAfternoonTimeColumns));

        _rfidStudentKeysByCard.Clear();
        if (_attendanceStore.RfidStudentKeysByCard is not null)
        {
            foreach (var entry in _attendanceStore.RfidStudentKeysByCard)
            {
                // Card UIDs are normalized before use as keys; blank UIDs and blank student keys
                // are dropped.
                var normalizedUid = NormalizeRfidUid(entry.Key);
                if (string.IsNullOrWhiteSpace(normalizedUid) || string.IsNullOrWhiteSpace(entry.Value)) continue;
                _rfidStudentKeysByCard[normalizedUid] = entry.Value;
            }
        }

        _enabledSaturdaysByMonth.Clear();
        if (_attendanceStore.EnabledSaturdaysByMonth is not null)
        {
            foreach (var entry in _attendanceStore.EnabledSaturdaysByMonth)
            {
                // A null day list becomes empty, and day numbers of zero or less are dropped; the
                // same applies to no-class days below.
                _enabledSaturdaysByMonth[entry.Key] = [.. (entry.Value ?? []).Where(day => day > 0)];
            }
        }

        _noClassDaysByMonth.Clear();
        if (_attendanceStore.NoClassDaysByMonth is not null)
        {
            foreach (var entry in _attendanceStore.NoClassDaysByMonth)
            {
                _noClassDaysByMonth[entry.Key] = [.. (entry.Value ?? []).Where(day => day > 0)];
            }
        }

        // These June values are restored as stored, but are replaced with roster counts the next
        // time a June summary is read.
        _hasCustomJuneEnrollmentSummary = _attendanceStore.HasCustomJuneEnrollmentSummary;
        _juneEnrollmentMaleCount = Math.Max(0, _attendanceStore.JuneEnrollmentMaleCount);
        _juneEnrollmentFemaleCount = Math.Max(0, _attendanceStore.JuneEnrollmentFemaleCount);

        _lateEnrollmentSummaryByMonth.Clear();
        if (_attendanceStore.LateEnrollmentSummaryByMonth is not null)
        {
            foreach (var entry in _attendanceStore.LateEnrollmentSummaryByMonth)
            {
                // Blank months and null entries are skipped, and negative counts are clamped to
                // zero.
                if (string.IsNullOrWhiteSpace(entry.Key) || entry.Value is null) continue;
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
                if (string.IsNullOrWhiteSpace(kindEntry.Key) || kindEntry.Value is null) continue;
                // Rebuilt with case-insensitive month keys so later lookups ignore letter case.
                var restoredMonths = new Dictionary<string, (int Male, int Female)>(StringComparer.OrdinalIgnoreCase);
                foreach (var monthEntry in kindEntry.Value)
                {
                    if (string.IsNullOrWhiteSpace(monthEntry.Key) || monthEntry.Value is null) continue;
                    restoredMonths[monthEntry.Key] = (
                        Math.Max(0, monthEntry.Value.Male),
                        Math.Max(0, monthEntry.Value.Female));
                }

                _carryForwardSummaryByKind[kindEntry.Key] = restoredMonths;
            }
        }

        // The stored month is matched case-insensitively against Months; a blank or unknown stored
        // month leaves SelectedMonth unchanged.
        var restoredMonth = Months.FirstOrDefault(month =>
            string.Equals(month, _attendanceStore.SelectedMonth, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(restoredMonth))
        {
            SelectedMonth = restoredMonth;
        }

        // Runs last so the Saturday options reflect both the restored enabled days and the
        // restored month.
        RefreshSaturdayOptions();
    }


    private void SubscribeToAttendanceRow(ClassAttendanceRow row)
    {
        row.PropertyChanged += OnAttendanceRowPropertyChanged;
        SubscribeToCurrentAttendanceDays(row);
        SubscribeToCurrentAttendanceStatuses(row);
    }

    /// <summary>
    /// Detaches from the collection instances recorded in the maps rather than from each row's
    /// present collections, because a row may have swapped collections since subscribing.
    /// </summary>
    private void UnsubscribeFromAttendanceRows()
    {
        foreach (var row in AttendanceRows)
        {
            row.PropertyChanged -= OnAttendanceRowPropertyChanged;
        }

        foreach (var subscription in _subscribedAttendanceDaysByRow.Values)
        {
            subscription.CollectionChanged -= OnAttendanceDaysCollectionChanged;
        }

        foreach (var subscription in _subscribedAttendanceStatusesByRow.Values)
        {
            subscription.CollectionChanged -= OnAttendanceStatusesCollectionChanged;
        }

        _subscribedAttendanceDaysByRow.Clear();
        _subscribedAttendanceStatusesByRow.Clear();
    }

    private void OnAttendanceRowPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not ClassAttendanceRow row)
        {
            return;
        }

        // When a row replaces its day or status collection, the subscription moves to the new
        // instance; these changes do not save on their own.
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

        // Only Absent and Tardy changes trigger a save among the remaining row properties.
        if (e.PropertyName is nameof(ClassAttendanceRow.Absent) or nameof(ClassAttendanceRow.Tardy))
        {
            SaveAttendanceState();
        }
    }

    private void SubscribeToCurrentAttendanceDays(ClassAttendanceRow row)
    {
        // The previously subscribed instance is detached first, so a replaced collection stops
        // triggering saves and re-subscribing the same instance does not double the handler.
        if (_subscribedAttendanceDaysByRow.TryGetValue(row, out var existingSubscription))
        {
            existingSubscription.CollectionChanged -= OnAttendanceDaysCollectionChanged;
        }

        row.CurrentDays.CollectionChanged += OnAttendanceDaysCollectionChanged;
        _subscribedAttendanceDaysByRow[row] = row.CurrentDays;
    }

    private void SubscribeToCurrentAttendanceStatuses(ClassAttendanceRow row)
    {
        if (_subscribedAttendanceStatusesByRow.TryGetValue(row, out var existingSubscription))
        {
            existingSubscription.CollectionChanged -= OnAttendanceStatusesCollectionChanged;
        }

        row.CurrentAttendanceStatuses.CollectionChanged += OnAttendanceStatusesCollectionChanged;
        _subscribedAttendanceStatusesByRow[row] = row.CurrentAttendanceStatuses;
    }

    /// <summary>
    /// Any change in a row's day collection refreshes the RFID monitor counts and then saves.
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
    /// Entry point for outside callers; it passes through the same guards as internal saves.
    /// </summary>
    public void PersistAttendanceState()
    {
        SaveAttendanceState();
    }

    private void SaveAttendanceState()
    {
        if (_isRestoringAttendanceState)
        {
            return;
        }

        // An empty roster never overwrites a store that still holds rows, so a temporarily empty
        // list cannot erase saved students.
        if (AttendanceRows.Count == 0 && (_attendanceStore.Rows?.Count ?? 0) > 0)
        {
            return;
        }

        try
        {
            // The in-memory store is replaced only after a successful write, so after a failure
            // the empty-roster check above still compares against the last store written.
            var attendanceStore = BuildAttendanceStore();
            ClassAttendanceStoreService.SaveForCurrentUser(attendanceStore, _attendanceContextToken);
            _attendanceStore = attendanceStore;
        }
        catch
        {
            // Ignore local persistence failures.
        }
    }

    /// <summary>
    /// Builds a new store from scratch: every dictionary is copied with case-insensitive keys, and
    /// day lists are sorted ascending, so {3, 1} is saved as [1, 3].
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
                // Per-month data comes from the row's snapshot, and the card UID is normalized the
                // same way as the card map keys.
                var snapshot = row.GetMonthSnapshot();
                return new ClassAttendanceStudentStore
                {
                    StudentId = row.StudentId,
                    StudentName = row.StudentName,
                    IsFemale = row.IsFemale,
                    AssignedRfidCardUid = NormalizeRfidUid(row.AssignedRfidCardUid),
                    AttendanceByMonth = snapshot.AttendanceByMonth,
                    AttendanceStatusByMonth = snapshot.AttendanceStatusByMonth,
                    AbsentByMonth = snapshot.AbsentByMonth,
                    TardyByMonth = snapshot.TardyByMonth,
                    TimeLogsByDate = snapshot.TimeLogsByDate
                };
            }).ToList()
        };
    }
}
