/*
 * Links answer-checker results to class-record students and columns, stores their per-item
 * answers, and keeps each class's roster state in stores keyed by class index. A result is placed
 * by first resolving its column with TryResolveExternalAutomaticCheckerColumn and its student with
 * FindExternalAutomaticCheckerStudent, and is then stored by UpsertClassRecordItemAnalysisResult.
 * Rosters live in _classRecordStudentsByIndex and _classRecordRuntimeSnapshots and are copied out
 * as snapshots. When a class is removed, the higher class indices in every store shift down and
 * the selection moves to a valid index. Score edits are batched by a 350 ms background timer,
 * which FlushPendingClassRecordStudentScores can fire early.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using CyreDor.Application.Collections;
using CyreDor.Core.Models;

namespace CyreDor.Application.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// Adds or replaces the stored item analysis for one checker result, matched by ResultId
    /// ignoring case, so scanning the same sheet again replaces its entry rather than adding a
    /// second one.
    /// </summary>
    private void UpsertClassRecordItemAnalysisResult(
        int classIndex,
        CyreDor.Application.Services.ExternalAutomaticCheckerResult result,
        Student student,
        int studentNumber,
        int absoluteIndex)
    {
        var resultId = result.ResultId?.Trim() ?? string.Empty;
        // Only items numbered 1 or higher are kept, in item-number order, and null answers become
        // empty strings, so stored items always have non-null answer text.
        var items = result.NormalizedItemResults
            .Where(item => item.ItemNumber > 0)
            .OrderBy(item => item.ItemNumber)
            .Select(item => new ClassRecordItemAnalysisAnswer
            {
                ItemNumber = item.ItemNumber,
                IsCorrect = item.IsCorrect,
                StudentAnswer = item.StudentAnswer ?? string.Empty,
                CorrectAnswer = item.CorrectAnswer ?? string.Empty
            })
            .ToList();

        // A result with no usable id, or with no positive-numbered items, is ignored and leaves
        // any earlier entry for that id in place.
        if (string.IsNullOrWhiteSpace(resultId) || items.Count == 0)
        {
            return;
        }

        var existing = ClassRecordItemAnalysisResults
            .FirstOrDefault(item => string.Equals(item.ResultId, resultId, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            ClassRecordItemAnalysisResults.Remove(existing);
        }

        // The target column takes precedence over the result's own score type: columns 26, 27 and
        // 28 always store "ST1", "ST2" and "TE". Any other column keeps the trimmed ScoreType, or
        // an empty string when it is null.
        var scoreType = absoluteIndex switch
        {
            26 => "ST1",
            27 => "ST2",
            28 => "TE",
            _ => result.ScoreType?.Trim() ?? string.Empty
        };

        // Negative class indices and student numbers are raised to 0. A result without a scan time
        // is stamped with the current UTC time.
        ClassRecordItemAnalysisResults.Add(new ClassRecordItemAnalysisResult
        {
            ResultId = resultId,
            ClassIndex = Math.Max(0, classIndex),
            QuarterPrefix = NormalizeClassRecordQuarterPrefix(result.QuarterPrefix),
            ScoreType = scoreType,
            TargetColumnIndex = absoluteIndex,
            StudentNumber = Math.Max(0, studentNumber),
            StudentFullName = GetClassRecordStudentDisplayName(student),
            HighestPossibleScore = result.HighestPossibleScore,
            ScannedAtUtc = result.ScannedAtUtc ?? DateTimeOffset.UtcNow,
            Items = items
        });
    }

    /// <summary>
    /// Returns true with absoluteIndex set to a column index of 0 or more, or false with -1. An
    /// explicit TargetColumnIndex from ClassRecordSummaryRemarkColumn to 28 is used directly; any
    /// other value falls back to mapping the score type by name.
    /// </summary>
    private static bool TryResolveExternalAutomaticCheckerColumn(
        Services.ExternalAutomaticCheckerResult result,
        out int absoluteIndex)
    {
        absoluteIndex = -1;

        if (result.TargetColumnIndex is >= ClassRecordSummaryRemarkColumn and <= 28)
        {
            absoluteIndex = result.TargetColumnIndex.Value;
            return true;
        }

        // Score-type aliases are compared after normalization, so "st-1", "St 1" and "ST1" all
        // resolve the same way.
        var normalizedScoreType = NormalizeExternalSyncMatchText(result.ScoreType);
        absoluteIndex = normalizedScoreType switch
        {
            "ST1" or "SUMMATIVE1" or "SUMMATIVETEST1" => ClassRecordTestResultAnalysisColumnIndices[0],
            "ST2" or "SUMMATIVE2" or "SUMMATIVETEST2" => ClassRecordTestResultAnalysisColumnIndices[1],
            "TE" or "QE" or "TERMEXAM" or "TERMEXAMINATION" or "TERMEXAMINATIONS" or "QUARTEREXAM" or "QUARTEREXAMINATION" or "QUARTEREXAMINATIONS"
                => ClassRecordTestResultAnalysisColumnIndices[2],
            _ => normalizedScoreType.Length == 0
                ? ClassRecordTestResultAnalysisColumnIndices[0]
                : -1
        };
        return absoluteIndex >= 0;
    }

    /// <summary>
    /// Looks a student up first by the 1-based StudentNumber and then by name. For example, a
    /// StudentNumber of "3" selects students[2], but only when the result carries no name, or when
    /// its name matches that student. Otherwise every student is scanned for a name match, and null
    /// is returned if none matches.
    /// </summary>
    private static Student? FindExternalAutomaticCheckerStudent(
        IReadOnlyList<Student> students,
        Services.ExternalAutomaticCheckerResult result)
    {
        if (students.Count == 0)
        {
            return null;
        }

        if (int.TryParse(result.StudentNumber, out var studentNumber) &&
            studentNumber >= 1 &&
            studentNumber <= students.Count)
        {
            var byNumber = students[studentNumber - 1];
            if (!HasExternalAutomaticCheckerNameHint(result) ||
                IsExternalAutomaticCheckerStudentMatch(byNumber, result))
            {
                return byNumber;
            }
        }

        return students.FirstOrDefault(student => IsExternalAutomaticCheckerStudentMatch(student, result));
    }

    /// <summary>
    /// True when any of the three name fields holds non-blank text. When none does, the student
    /// number alone is trusted.
    /// </summary>
    private static bool HasExternalAutomaticCheckerNameHint(Services.ExternalAutomaticCheckerResult result)
    {
        return !string.IsNullOrWhiteSpace(result.FullName) ||
               !string.IsNullOrWhiteSpace(result.LastName) ||
               !string.IsNullOrWhiteSpace(result.FirstName);
    }

    /// <summary>
    /// Tries three tests in order: the result's full name against the student's display name; last
    /// and first name together, which needs both to be present; and then the full name against
    /// student.Name. Every comparison uses normalized text, so spacing, punctuation and letter case
    /// are ignored.
    /// </summary>
    private static bool IsExternalAutomaticCheckerStudentMatch(
        Student student,
        Services.ExternalAutomaticCheckerResult result)
    {
        var expectedFullName = NormalizeExternalSyncMatchText(result.FullName);
        if (!string.IsNullOrWhiteSpace(expectedFullName) &&
            NormalizeExternalSyncMatchText(GetClassRecordStudentDisplayName(student)) == expectedFullName)
        {
            return true;
        }

        var expectedLastName = NormalizeExternalSyncMatchText(result.LastName);
        var expectedFirstName = NormalizeExternalSyncMatchText(result.FirstName);
        if (!string.IsNullOrWhiteSpace(expectedLastName) &&
            !string.IsNullOrWhiteSpace(expectedFirstName) &&
            NormalizeExternalSyncMatchText(student.LastName) == expectedLastName &&
            NormalizeExternalSyncMatchText(student.FirstName) == expectedFirstName)
        {
            return true;
        }

        return !string.IsNullOrWhiteSpace(expectedFullName) &&
               NormalizeExternalSyncMatchText(student.Name) == expectedFullName;
    }

    /// <summary>
    /// Keeps only letters and digits and upper-cases them with the invariant culture, so "a.b c-1"
    /// becomes "ABC1". Null or whitespace input becomes an empty string, which the callers above
    /// treat as "no value".
    /// </summary>
    private static string NormalizeExternalSyncMatchText(string? text)
    {
        return string.IsNullOrWhiteSpace(text)
            ? string.Empty
            : new string(text.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
    }

    /// <summary>
    /// Passes an empty source to CopyValues or CopyGradedValues for the header, graded and
    /// male/female group rows of all four quarters. It is called whenever no stored snapshot exists
    /// for the class being shown.
    /// </summary>
    private void ResetClassRecordRuntimeRows()
    {
        CopyValues(Array.Empty<double?>(), Q1HeaderExtra);
        CopyValues(Array.Empty<double?>(), Q2HeaderExtra);
        CopyValues(Array.Empty<double?>(), Q3HeaderExtra);
        CopyValues(Array.Empty<double?>(), Q4HeaderExtra);

        CopyGradedValues(Array.Empty<double?>(), Q1GradedRow);
        CopyGradedValues(Array.Empty<double?>(), Q2GradedRow);
        CopyGradedValues(Array.Empty<double?>(), Q3GradedRow);
        CopyGradedValues(Array.Empty<double?>(), Q4GradedRow);

        CopyValues(Array.Empty<double?>(), Q1MaleGroupRow);
        CopyValues(Array.Empty<double?>(), Q1FemaleGroupRow);
        CopyValues(Array.Empty<double?>(), Q2MaleGroupRow);
        CopyValues(Array.Empty<double?>(), Q2FemaleGroupRow);
        CopyValues(Array.Empty<double?>(), Q3MaleGroupRow);
        CopyValues(Array.Empty<double?>(), Q3FemaleGroupRow);
        CopyValues(Array.Empty<double?>(), Q4MaleGroupRow);
        CopyValues(Array.Empty<double?>(), Q4FemaleGroupRow);
    }

    /// <summary>
    /// Lets callers push a pending debounced save at once. It does nothing unless the timer exists
    /// and is running. When the timer is running, it stops the timer and does the same work as a
    /// tick, so the change is not processed a second time when the timer would have fired.
    /// </summary>
    public void FlushPendingClassRecordStudentScores()
    {
        if (_classRecordStudentScoresSaveTimer?.IsEnabled != true)
        {
            return;
        }

        _classRecordStudentScoresSaveTimer.Stop();
        ApplyLinkedClassRecordFinalGradesToClassRanking();
        ClassRecordStudentRosterChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Creates the debounce timer once and subscribes its tick handler once. Later calls return
    /// early, so the handler is never attached twice.
    /// </summary>
    private void EnsureClassRecordStudentScoresSaveTimer()
    {
        if (_classRecordStudentScoresSaveTimer is not null)
        {
            return;
        }

        _classRecordStudentScoresSaveTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(350)
        };
        _classRecordStudentScoresSaveTimer.Tick += OnClassRecordStudentScoresSaveTimerTick;
    }

    /// <summary>
    /// The timer is stopped before the work is done, so each batch of edits is handled once. A tick
    /// runs again only after the timer is restarted.
    /// </summary>
    private void OnClassRecordStudentScoresSaveTimerTick(object? sender, EventArgs e)
    {
        _classRecordStudentScoresSaveTimer?.Stop();
        ApplyLinkedClassRecordFinalGradesToClassRanking();
        ClassRecordStudentRosterChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Builds a snapshot of one class that the caller can change without affecting live state.
    /// Students come from the live collection when one exists and otherwise from the stored
    /// snapshot. In both cases unnamed students are dropped and each student is cloned.
    /// </summary>
    private ClassRecordStudentRosterSnapshot CreateClassRecordStudentRosterSnapshot(int classIndex)
    {
        var normalizedIndex = Math.Max(0, classIndex);
        _classRecordRuntimeSnapshots.TryGetValue(normalizedIndex, out var snapshot);

        var snapshotStudents = _classRecordStudentsByIndex.TryGetValue(normalizedIndex, out var runtimeCollection)
            ? runtimeCollection.Where(HasStudentName).Select(CloneClassRecordStudent).ToList()
            : snapshot?.Students.Where(HasStudentName).Select(CloneClassRecordStudent).ToList()
                ?? new List<Student>();

        // When no stored snapshot exists, the value rows become empty lists, and the graded rows
        // take the defaults from CreateDefaultClassRecordGradedValues rather than empty lists.
        return new ClassRecordStudentRosterSnapshot(
            normalizedIndex,
            snapshotStudents,
            snapshot?.Q1HeaderExtra ?? new List<double?>(),
            snapshot?.Q2HeaderExtra ?? new List<double?>(),
            snapshot?.Q3HeaderExtra ?? new List<double?>(),
            snapshot?.Q4HeaderExtra ?? new List<double?>(),
            snapshot?.Q1GradedRow ?? CreateDefaultClassRecordGradedValues(),
            snapshot?.Q2GradedRow ?? CreateDefaultClassRecordGradedValues(),
            snapshot?.Q3GradedRow ?? CreateDefaultClassRecordGradedValues(),
            snapshot?.Q4GradedRow ?? CreateDefaultClassRecordGradedValues(),
            snapshot?.Q1MaleGroupRow ?? new List<double?>(),
            snapshot?.Q1FemaleGroupRow ?? new List<double?>(),
            snapshot?.Q2MaleGroupRow ?? new List<double?>(),
            snapshot?.Q2FemaleGroupRow ?? new List<double?>(),
            snapshot?.Q3MaleGroupRow ?? new List<double?>(),
            snapshot?.Q3FemaleGroupRow ?? new List<double?>(),
            snapshot?.Q4MaleGroupRow ?? new List<double?>(),
            snapshot?.Q4FemaleGroupRow ?? new List<double?>(),
            ClassRecordItemAnalysisResults
                .Where(result => result.ClassIndex == normalizedIndex)
                .Select(CloneClassRecordItemAnalysisResult)
                .ToList());
    }

    /// <summary>
    /// True when any named student, any non-null value row entry, any graded row that differs from
    /// the defaults, or any item analysis is present. It tells an untouched class apart from one
    /// with real data.
    /// </summary>
    private static bool HasAnyClassRecordRosterSnapshotData(ClassRecordStudentRosterSnapshot snapshot)
    {
        return snapshot.Students.Any(HasStudentName) ||
               HasAnyClassRecordValue(snapshot.Q1HeaderExtra) ||
               HasAnyClassRecordValue(snapshot.Q2HeaderExtra) ||
               HasAnyClassRecordValue(snapshot.Q3HeaderExtra) ||
               HasAnyClassRecordValue(snapshot.Q4HeaderExtra) ||
               HasAnyClassRecordGradedValue(snapshot.Q1GradedRow) ||
               HasAnyClassRecordGradedValue(snapshot.Q2GradedRow) ||
               HasAnyClassRecordGradedValue(snapshot.Q3GradedRow) ||
               HasAnyClassRecordGradedValue(snapshot.Q4GradedRow) ||
               HasAnyClassRecordValue(snapshot.Q1MaleGroupRow) ||
               HasAnyClassRecordValue(snapshot.Q1FemaleGroupRow) ||
               HasAnyClassRecordValue(snapshot.Q2MaleGroupRow) ||
               HasAnyClassRecordValue(snapshot.Q2FemaleGroupRow) ||
               HasAnyClassRecordValue(snapshot.Q3MaleGroupRow) ||
               HasAnyClassRecordValue(snapshot.Q3FemaleGroupRow) ||
               HasAnyClassRecordValue(snapshot.Q4MaleGroupRow) ||
               HasAnyClassRecordValue(snapshot.Q4FemaleGroupRow) ||
               snapshot.ItemAnalyses.Count > 0;
    }

    /// <summary>
    /// Makes new answer objects for every item as well as a new result, so a change to a cloned
    /// item cannot alter the stored one.
    /// </summary>
    private static ClassRecordItemAnalysisResult CloneClassRecordItemAnalysisResult(ClassRecordItemAnalysisResult result)
    {
        return new ClassRecordItemAnalysisResult
        {
            ResultId = result.ResultId,
            ClassIndex = result.ClassIndex,
            QuarterPrefix = result.QuarterPrefix,
            ScoreType = result.ScoreType,
            TargetColumnIndex = result.TargetColumnIndex,
            StudentNumber = result.StudentNumber,
            StudentFullName = result.StudentFullName,
            HighestPossibleScore = result.HighestPossibleScore,
            ScannedAtUtc = result.ScannedAtUtc,
            Items = result.Items
                .Select(item => new ClassRecordItemAnalysisAnswer
                {
                    ItemNumber = item.ItemNumber,
                    IsCorrect = item.IsCorrect,
                    StudentAnswer = item.StudentAnswer,
                    CorrectAnswer = item.CorrectAnswer
                })
                .ToList()
        };
    }

    private static bool HasAnyClassRecordValue(IEnumerable<double?>? values)
    {
        return values?.Any(value => value.HasValue) == true;
    }

    private static bool HasAnyClassRecordGradedValue(IReadOnlyList<double?>? values)
    {
        return HasAnyNonDefaultGradedValue(values ?? Array.Empty<double?>());
    }

    /// <summary>
    /// An empty list counts as all defaults, so it returns false. Otherwise the list is normalized
    /// to the standard layout and only its first ClassRecordComponentColumnCount entries are
    /// compared against the defaults, null included.
    /// </summary>
    private static bool HasAnyNonDefaultGradedValue(IReadOnlyList<double?> values)
    {
        var normalized = values.Count == 0
            ? CreateDefaultClassRecordGradedValues()
            : NormalizeClassRecordValuesLayout(values);
        var defaults = CreateDefaultClassRecordGradedValues();

        for (var index = 0; index < ClassRecordComponentColumnCount; index++)
        {
            if (!EqualityComparer<double?>.Default.Equals(normalized[index], defaults[index]))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Negative class indices are clamped to 0. The collection created for a missing key is stored
    /// before it is returned, so later calls for the same class get the same instance.
    /// </summary>
    private BulkObservableCollection<Student> GetOrCreateClassRecordStudentsCollection(int classIndex)
    {
        var normalizedIndex = Math.Max(0, classIndex);
        if (_classRecordStudentsByIndex.TryGetValue(normalizedIndex, out var collection))
        {
            return collection;
        }

        collection = new BulkObservableCollection<Student>();
        _classRecordStudentsByIndex[normalizedIndex] = collection;
        return collection;
    }

    /// <summary>
    /// Drops student collections whose key falls outside 0 to ConfiguredClassRecordEntries.Count -
    /// 1. It also drops the additional-grade and hover-label entries whose ClassIndex equals a
    /// dropped key.
    /// </summary>
    private void PruneClassRecordStudentCollections()
    {
        var validCount = ConfiguredClassRecordEntries.Count;

        // When no classes are configured, only the additional grades and hover labels are cleared,
        // and the method returns before the student collections are examined.
        if (validCount == 0)
        {
            _classRecordAdditionalGrades.Clear();
            _classRecordHpsHoverLabels.Clear();
            return;
        }

        var staleStudentKeys = _classRecordStudentsByIndex.Keys
            .Where(index => index < 0 || index >= validCount)
            .ToList();

        foreach (var staleKey in staleStudentKeys)
        {
            _classRecordStudentsByIndex.Remove(staleKey);

            var staleAdditionalKeys = _classRecordAdditionalGrades.Keys
                .Where(key => key.ClassIndex == staleKey)
                .ToList();
            foreach (var staleAdditionalKey in staleAdditionalKeys)
            {
                _classRecordAdditionalGrades.Remove(staleAdditionalKey);
            }

            var staleHoverKeys = _classRecordHpsHoverLabels.Keys
                .Where(key => key.ClassIndex == staleKey)
                .ToList();
            foreach (var staleHoverKey in staleHoverKeys)
            {
                _classRecordHpsHoverLabels.Remove(staleHoverKey);
            }
        }
    }

    /// <summary>
    /// Moves runtime state and selection to a valid class before the class count changes. With no
    /// classes left, it resets the rows and selects 0. Otherwise it clamps the desired index into
    /// range, then restores that class's snapshot, or resets the rows when there is none.
    /// </summary>
    private void PrepareClassRecordSelectionForRemoval(int desiredSelectedIndex, int remainingClassCount)
    {
        if (remainingClassCount <= 0)
        {
            ResetClassRecordRuntimeRows();
            _lastClassRecordRuntimeIndex = 0;
            if (SelectedClassRecordIndex != 0)
            {
                SelectedClassRecordIndex = 0;
            }

            return;
        }

        var normalizedIndex = Math.Clamp(desiredSelectedIndex, 0, remainingClassCount - 1);
        if (_classRecordRuntimeSnapshots.ContainsKey(normalizedIndex))
        {
            RestoreClassRecordRuntimeState(normalizedIndex);
        }
        else
        {
            ResetClassRecordRuntimeRows();
        }

        // The last runtime index is set before SelectedClassRecordIndex is assigned, and the
        // assignment is skipped when the index is unchanged.
        _lastClassRecordRuntimeIndex = normalizedIndex;
        if (SelectedClassRecordIndex != normalizedIndex)
        {
            SelectedClassRecordIndex = normalizedIndex;
        }
    }

    /// <summary>
    /// Does the same clamping and restore as PrepareClassRecordSelectionForRemoval, but against the
    /// current configured entries, and then refreshes the roster and bindings.
    /// </summary>
    private void RestoreClassRecordSelectionAfterRemoval(int desiredSelectedIndex)
    {
        if (!HasConfiguredClassRecordEntries)
        {
            ResetClassRecordRuntimeRows();
            _lastClassRecordRuntimeIndex = 0;
            if (SelectedClassRecordIndex != 0)
            {
                SelectedClassRecordIndex = 0;
            }

            RefreshCurrentClassRecordStudents();
            return;
        }

        var normalizedIndex = Math.Clamp(desiredSelectedIndex, 0, ConfiguredClassRecordEntries.Count - 1);
        if (_classRecordRuntimeSnapshots.ContainsKey(normalizedIndex))
        {
            RestoreClassRecordRuntimeState(normalizedIndex);
        }
        else
        {
            ResetClassRecordRuntimeRows();
        }

        _lastClassRecordRuntimeIndex = normalizedIndex;
        // When the index changes, the method returns here and skips the refresh and notifications
        // below. These run only when the selection stays the same.
        if (SelectedClassRecordIndex != normalizedIndex)
        {
            SelectedClassRecordIndex = normalizedIndex;
            return;
        }

        RefreshCurrentClassRecordStudents();

        OnPropertyChanged(nameof(SelectedClassRecordEntry));
        OnPropertyChanged(nameof(SelectedClassRecordPanelBrush));
        OnPropertyChanged(nameof(ClassRecordHeaderContextText));
        NotifyClassRecordComponentSettingsChanged();
        NotifyClassRecordAssessmentWeightsChanged();
        ApplyClassRecordComponentPercentagesToHeaderRows();
    }

    /// <summary>
    /// A removal before the selection shifts it down by one: selected 3 with index 1 removed out of
    /// 5 classes gives 2. Removing the selected class keeps its index, so the next class slides in,
    /// unless it was the last class: selected 4 with index 4 removed out of 5 gives 3. No classes
    /// left gives 0.
    /// </summary>
    private static int GetSelectedClassRecordIndexAfterRemoval(int selectedIndex, int removedIndex, int configuredCountBeforeRemoval)
    {
        var configuredCountAfterRemoval = Math.Max(0, configuredCountBeforeRemoval - 1);
        if (configuredCountAfterRemoval == 0)
        {
            return 0;
        }

        if (removedIndex < selectedIndex)
        {
            return selectedIndex - 1;
        }

        return Math.Min(selectedIndex, configuredCountAfterRemoval - 1);
    }

    /// <summary>
    /// Re-keys every index-based store so the classes after removedIndex move down by one. The five
    /// stores must shift together, or a class's roster, snapshot, extra grades, hover labels and
    /// item analyses would end up under different indices.
    /// </summary>
    private void RemoveClassRecordIndexedState(int removedIndex)
    {
        ShiftClassRecordStudentsAfterRemoval(removedIndex);
        ShiftClassRecordRuntimeSnapshotsAfterRemoval(removedIndex);
        ShiftClassRecordAdditionalGradesAfterRemoval(removedIndex);
        ShiftClassRecordHpsHoverLabelsAfterRemoval(removedIndex);
        ShiftClassRecordItemAnalysesAfterRemoval(removedIndex);
    }

    /// <summary>
    /// Pairs are copied into a list before the dictionary is cleared and rebuilt. Shifting keys in
    /// place could overwrite a neighbour, and the dictionary cannot change while it is enumerated.
    /// Entries whose shifted index comes back negative are dropped.
    /// </summary>
    private void ShiftClassRecordStudentsAfterRemoval(int removedIndex)
    {
        var reIndexedStudents = _classRecordStudentsByIndex
            .Select(pair => (Index: GetShiftedClassRecordIndexAfterRemoval(pair.Key, removedIndex), pair.Value))
            .Where(item => item.Index >= 0)
            .ToList();

        _classRecordStudentsByIndex.Clear();
        foreach (var item in reIndexedStudents)
        {
            _classRecordStudentsByIndex[item.Index] = item.Value;
        }
    }

    /// <summary>
    /// Rebuilds the snapshot dictionary by the same copy-then-rebuild steps as the student
    /// collections, dropping entries whose shifted index is negative.
    /// </summary>
    private void ShiftClassRecordRuntimeSnapshotsAfterRemoval(int removedIndex)
    {
        var reIndexedSnapshots = _classRecordRuntimeSnapshots
            .Select(pair => (Index: GetShiftedClassRecordIndexAfterRemoval(pair.Key, removedIndex), pair.Value))
            .Where(item => item.Index >= 0)
            .ToList();

        _classRecordRuntimeSnapshots.Clear();
        foreach (var item in reIndexedSnapshots)
        {
            _classRecordRuntimeSnapshots[item.Index] = item.Value;
        }
    }
}
