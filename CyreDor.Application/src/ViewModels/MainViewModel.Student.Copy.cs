/*
 * Part of the main view model that connects results from an external automatic checker to the
 * class record, and keeps per-class state in step as classes change. A result is resolved to a
 * class record column and matched to a student by roster number or by normalized name, and its
 * per-item answers are stored in ClassRecordItemAnalysisResults, keyed by result id. Score edits
 * are batched through a single background DispatcherTimer; both its tick and an explicit flush
 * push final grades to the class ranking and raise ClassRecordStudentRosterChanged. Roster
 * snapshots combine live student collections, cached runtime rows and item analyses into detached
 * copies. When a class is removed, every dictionary keyed by class index is re-keyed and the
 * selection is moved to a valid class.
 */
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CyreDor.Core.Models;
using CyreDor.Application.Collections;
using CyreDor.Application.Services;

namespace CyreDor.Application.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Replaces any stored analysis with the same result id, compared case-insensitively, so
    /// rescanning a sheet overwrites the earlier entry instead of duplicating it.
    /// </summary>
    private void UpsertClassRecordItemAnalysisResult(
        int classIndex,
        ExternalAutomaticCheckerResult result,
        Student? student,
        int studentNumber,
        int absoluteIndex)
    {
        var resultId = result.ResultId?.Trim() ?? string.Empty;
        // Only items numbered 1 or higher are kept, sorted by item number, and null answers become
        // empty strings, so stored items never hold nulls.
        var answers = result.NormalizedItemResults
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

        // A result with a blank id or no usable items is ignored, and any entry already stored for
        // that id is left as it is.
        if (string.IsNullOrWhiteSpace(resultId) || answers.Count == 0)
        {
            return;
        }

        // Removes only the first match; the entry is removed and then added again rather than
        // edited in place.
        var existing = ClassRecordItemAnalysisResults.FirstOrDefault(item =>
            string.Equals(item.ResultId, resultId, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            ClassRecordItemAnalysisResults.Remove(existing);
        }

        // The three fixed columns override the score type reported by the checker. Other columns
        // keep the trimmed reported type, or an empty string when none is given.
        var scoreType = absoluteIndex switch
        {
            ClassRecordSummaryRemarkColumn => "ST1",
            27 => "ST2",
            28 => "TE",
            _ => result.ScoreType?.Trim() ?? string.Empty
        };
        // Negative class indexes and student numbers are clamped to 0. A missing scan time is
        // replaced with the current UTC time.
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
            Items = answers
        });
    }

    /// <summary>
    /// Returns false with absoluteIndex set to -1 when neither the explicit column nor the score
    /// type gives a column.
    /// </summary>
    private static bool TryResolveExternalAutomaticCheckerColumn(
        ExternalAutomaticCheckerResult result,
        out int absoluteIndex)
    {
        absoluteIndex = -1;
        // An explicit column between ClassRecordSummaryRemarkColumn and 28, inclusive, wins
        // outright. Any other value, including null, falls through to matching on the score type.
        if (result.TargetColumnIndex is >= ClassRecordSummaryRemarkColumn and <= 28)
        {
            absoluteIndex = result.TargetColumnIndex.Value;
            return true;
        }

        // The score type is normalized first, so "Summative Test 1" becomes "SUMMATIVETEST1" and
        // "Term-Exam" becomes "TERMEXAM". A missing or blank type defaults to the first
        // test-result column.
        absoluteIndex = NormalizeExternalSyncMatchText(result.ScoreType) switch
        {
            "ST1" or "SUMMATIVE1" or "SUMMATIVETEST1" => ClassRecordTestResultAnalysisColumnIndices[0],
            "ST2" or "SUMMATIVE2" or "SUMMATIVETEST2" => ClassRecordTestResultAnalysisColumnIndices[1],
            "TE" or "QE" or "TERMEXAM" or "TERMEXAMINATION" or "TERMEXAMINATIONS" or "QUARTEREXAM" or "QUARTEREXAMINATION" or "QUARTEREXAMINATIONS" => ClassRecordTestResultAnalysisColumnIndices[2],
            "" => ClassRecordTestResultAnalysisColumnIndices[0],
            _ => -1
        };
        return absoluteIndex >= 0;
    }

    /// <summary>
    /// Returns null for an empty roster, or when neither the number nor the name finds a student.
    /// </summary>
    private static Student? FindExternalAutomaticCheckerStudent(
        IReadOnlyList<Student> students,
        ExternalAutomaticCheckerResult result)
    {
        if (students.Count == 0)
        {
            return null;
        }

        // The student number is 1-based: "3" selects students[2], provided the roster has at least
        // three entries. Numbers that don't parse or are out of range skip straight to the name
        // search.
        if (int.TryParse(result.StudentNumber, out var studentNumber) &&
            studentNumber >= 1 &&
            studentNumber <= students.Count)
        {
            var numberedStudent = students[studentNumber - 1];
            // The numbered student is accepted when the result carries no name at all, or when the
            // name agrees. If the name disagrees, the whole roster is searched by name instead.
            if (!HasExternalAutomaticCheckerNameHint(result) ||
                IsExternalAutomaticCheckerStudentMatch(numberedStudent, result))
            {
                return numberedStudent;
            }
        }

        return students.FirstOrDefault(student => IsExternalAutomaticCheckerStudentMatch(student, result));
    }

    private static bool HasExternalAutomaticCheckerNameHint(ExternalAutomaticCheckerResult result)
    {
        return !string.IsNullOrWhiteSpace(result.FullName) ||
               !string.IsNullOrWhiteSpace(result.LastName) ||
               !string.IsNullOrWhiteSpace(result.FirstName);
    }

    /// <summary>
    /// Tries three tests in order: the full name against the display name, then last and first
    /// names together (both must be present), then the full name against student.Name.
    /// </summary>
    private static bool IsExternalAutomaticCheckerStudentMatch(
        Student student,
        ExternalAutomaticCheckerResult result)
    {
        var normalizedFullName = NormalizeExternalSyncMatchText(result.FullName);
        if (!string.IsNullOrWhiteSpace(normalizedFullName) &&
            NormalizeExternalSyncMatchText(GetClassRecordStudentDisplayName(student)) == normalizedFullName)
        {
            return true;
        }

        var normalizedLastName = NormalizeExternalSyncMatchText(result.LastName);
        var normalizedFirstName = NormalizeExternalSyncMatchText(result.FirstName);
        if (!string.IsNullOrWhiteSpace(normalizedLastName) &&
            !string.IsNullOrWhiteSpace(normalizedFirstName) &&
            NormalizeExternalSyncMatchText(student.LastName) == normalizedLastName &&
            NormalizeExternalSyncMatchText(student.FirstName) == normalizedFirstName)
        {
            return true;
        }

        return !string.IsNullOrWhiteSpace(normalizedFullName) &&
               NormalizeExternalSyncMatchText(student.Name) == normalizedFullName;
    }

    /// <summary>
    /// Keeps only letters and digits and uppercases them with invariant culture, so spacing,
    /// punctuation and case never affect a match. Null or whitespace input gives an empty string.
    /// </summary>
    private static string NormalizeExternalSyncMatchText(string? text)
    {
        return string.IsNullOrWhiteSpace(text)
            ? string.Empty
            : new string(text.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
    }

    /// <summary>
    /// Passes an empty source to each of the sixteen runtime rows: four header-extra rows, four
    /// graded rows and eight gender group rows. What each row then holds is decided by CopyValues
    /// or CopyGradedValues.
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
    /// Does nothing unless a save is pending, that is, unless the timer is running. Otherwise it
    /// stops the timer and does the same work the tick would have done, so the pending save runs
    /// now and only once.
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
    /// Creates the timer only once. It runs at Background priority with a 350 ms interval and
    /// shares one tick handler.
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
    /// Stopping the timer first makes each start of the timer produce a single run, 350 ms later.
    /// </summary>
    private void OnClassRecordStudentScoresSaveTimerTick(object? sender, EventArgs e)
    {
        _classRecordStudentScoresSaveTimer?.Stop();
        ApplyLinkedClassRecordFinalGradesToClassRanking();
        ClassRecordStudentRosterChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The live student collection for the class takes precedence over the students cached in the
    /// runtime snapshot. Either way, only named students are kept, and each one is cloned so the
    /// snapshot is detached from editable state.
    /// </summary>
    private ClassRecordStudentRosterSnapshot CreateClassRecordStudentRosterSnapshot(int classIndex)
    {
        var normalizedIndex = Math.Max(0, classIndex);
        // A missing runtime snapshot leaves runtimeSnapshot null, so each row below falls back to
        // an empty array, or to default graded values for the graded rows.
        _classRecordRuntimeSnapshots.TryGetValue(normalizedIndex, out var runtimeSnapshot);

        var students = _classRecordStudentsByIndex.TryGetValue(normalizedIndex, out var studentsCollection)
            ? studentsCollection.Where(HasStudentName).Select(CloneClassRecordStudent).ToList()
            : runtimeSnapshot?.Students
                ?.Where(HasStudentName)
                .Select(CloneClassRecordStudent)
                .ToList()
              ?? [];

        return new ClassRecordStudentRosterSnapshot(
            normalizedIndex,
            students,
            runtimeSnapshot?.Q1HeaderExtra ?? [],
            runtimeSnapshot?.Q2HeaderExtra ?? [],
            runtimeSnapshot?.Q3HeaderExtra ?? [],
            runtimeSnapshot?.Q4HeaderExtra ?? [],
            runtimeSnapshot?.Q1GradedRow ?? CreateDefaultClassRecordGradedValues(),
            runtimeSnapshot?.Q2GradedRow ?? CreateDefaultClassRecordGradedValues(),
            runtimeSnapshot?.Q3GradedRow ?? CreateDefaultClassRecordGradedValues(),
            runtimeSnapshot?.Q4GradedRow ?? CreateDefaultClassRecordGradedValues(),
            runtimeSnapshot?.Q1MaleGroupRow ?? [],
            runtimeSnapshot?.Q1FemaleGroupRow ?? [],
            runtimeSnapshot?.Q2MaleGroupRow ?? [],
            runtimeSnapshot?.Q2FemaleGroupRow ?? [],
            runtimeSnapshot?.Q3MaleGroupRow ?? [],
            runtimeSnapshot?.Q3FemaleGroupRow ?? [],
            runtimeSnapshot?.Q4MaleGroupRow ?? [],
            runtimeSnapshot?.Q4FemaleGroupRow ?? [],
            ClassRecordItemAnalysisResults
                .Where(result => result.ClassIndex == normalizedIndex)
                .Select(CloneClassRecordItemAnalysisResult)
                .ToList());
    }

    /// <summary>
    /// True when any named student, any non-null value row, any graded row that differs from the
    /// defaults, or any item analysis is present.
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

    private static bool HasAnyClassRecordValue(IEnumerable<double?> values)
    {
        // A null sequence counts as having no values.
        return values?.Any(value => value.HasValue) == true;
    }

    private static bool HasAnyClassRecordGradedValue(IReadOnlyList<double?> values)
    {
        return HasAnyNonDefaultGradedValue(values ?? Array.Empty<double?>());
    }

    /// <summary>
    /// An empty list is treated as the defaults and so returns false. Otherwise the normalized
    /// layout is compared with the defaults over the first ClassRecordComponentColumnCount entries,
    /// and two nulls count as equal.
    /// </summary>
    private static bool HasAnyNonDefaultGradedValue(IReadOnlyList<double?> values)
    {
        var normalized = values.Count == 0 ? CreateDefaultClassRecordGradedValues() : NormalizeClassRecordValuesLayout(values);
        var defaults = CreateDefaultClassRecordGradedValues();
        for (var index = 0; index < ClassRecordComponentColumnCount; index++)
        {
            if (!Nullable.Equals(normalized[index], defaults[index]))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Negative indexes are clamped to 0. The new collection is stored before it is returned, so
    /// later calls for the same index get the same instance.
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

    private void PruneClassRecordStudentCollections()
    {
        // With no configured classes, only additional grades and HPS hover labels are cleared; the
        // student collections are left in place.
        var validCount = ConfiguredClassRecordEntries.Count;
        if (validCount == 0)
        {
            _classRecordAdditionalGrades.Clear();
            _classRecordHpsHoverLabels.Clear();
            return;
        }

        // The keys are copied with ToList before removing anything, because a dictionary can't be
        // modified while it is being enumerated. Each out-of-range class loses its student
        // collection and its keyed grade and label entries.
        foreach (var index in _classRecordStudentsByIndex.Keys.Where(index => index < 0 || index >= validCount).ToList())
        {
            _classRecordStudentsByIndex.Remove(index);
            foreach (var key in _classRecordAdditionalGrades.Keys
                         .Where(key => key.ClassIndex == index)
                         .ToList())
            {
                _classRecordAdditionalGrades.Remove(key);
            }

            foreach (var key in _classRecordHpsHoverLabels.Keys
                         .Where(key => key.ClassIndex == index)
                         .ToList())
            {
                _classRecordHpsHoverLabels.Remove(key);
            }
        }
    }

    /// <summary>
    /// Used while a class is being removed. With no classes left, it resets the rows and selects 0.
    /// Otherwise it clamps the desired index into the remaining range and loads that class's cached
    /// rows, or blank rows if none are cached.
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

        var normalizedSelectedIndex = Math.Clamp(desiredSelectedIndex, 0, remainingClassCount - 1);
        if (_classRecordRuntimeSnapshots.ContainsKey(normalizedSelectedIndex))
        {
            RestoreClassRecordRuntimeState(normalizedSelectedIndex);
        }
        else
        {
            ResetClassRecordRuntimeRows();
        }

        // Assigned before SelectedClassRecordIndex, so when the selection changes,
        // _lastClassRecordRuntimeIndex already names the class whose rows are loaded.
        _lastClassRecordRuntimeIndex = normalizedSelectedIndex;
        if (SelectedClassRecordIndex != normalizedSelectedIndex)
        {
            SelectedClassRecordIndex = normalizedSelectedIndex;
        }
    }

    /// <summary>
    /// Runs after a removal, once ConfiguredClassRecordEntries reflects the new count; the clamp
    /// uses that count.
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

        var normalizedSelectedIndex = Math.Clamp(desiredSelectedIndex, 0, ConfiguredClassRecordEntries.Count - 1);
        if (_classRecordRuntimeSnapshots.ContainsKey(normalizedSelectedIndex))
        {
            RestoreClassRecordRuntimeState(normalizedSelectedIndex);
        }
        else
        {
            ResetClassRecordRuntimeRows();
        }

        _lastClassRecordRuntimeIndex = normalizedSelectedIndex;
        // When the index changes, the method returns right after the assignment. When the index is
        // unchanged, the setter is not called, so the roster refresh and the property
        // notifications below are raised by hand.
        if (SelectedClassRecordIndex != normalizedSelectedIndex)
        {
            SelectedClassRecordIndex = normalizedSelectedIndex;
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
    /// Examples with five classes: selected 3 and removed 1 gives 2; selected 4 and removed 4 gives
    /// 3; selected 2 and removed 2 gives 2, which is now the class that followed it. Removing the
    /// only class gives 0.
    /// </summary>
    private static int GetSelectedClassRecordIndexAfterRemoval(int selectedIndex, int removedIndex, int configuredCountBeforeRemoval)
    {
        var remainingCount = Math.Max(0, configuredCountBeforeRemoval - 1);
        if (remainingCount == 0)
        {
            return 0;
        }

        if (removedIndex < selectedIndex)
        {
            return selectedIndex - 1;
        }

        return Math.Min(selectedIndex, remainingCount - 1);
    }

    /// <summary>
    /// Each indexed store is re-keyed in turn, so every store agrees on the class positions after a
    /// removal.
    /// </summary>
    private void RemoveClassRecordIndexedState(int removedIndex)
    {
        ShiftClassRecordStudentsAfterRemoval(removedIndex);
        ShiftClassRecordRuntimeSnapshotsAfterRemoval(removedIndex);
        ShiftClassRecordAdditionalGradesAfterRemoval(removedIndex);
        ShiftClassRecordHpsHoverLabelsAfterRemoval(removedIndex);
        ShiftClassRecordItemAnalysesAfterRemoval(removedIndex);
    }

    private void ShiftClassRecordStudentsAfterRemoval(int removedIndex)
    {
        // Entries for which GetShiftedClassRecordIndexAfterRemoval returns a negative index are
        // dropped. The query is materialized with ToList before Clear, because the lazy Select
        // reads from the dictionary that is about to be emptied.
        var shiftedStudents = _classRecordStudentsByIndex
            .Select(pair => new
            {
                Index = GetShiftedClassRecordIndexAfterRemoval(pair.Key, removedIndex),
                Students = pair.Value
            })
            .Where(item => item.Index >= 0)
            .ToList();

        // Rebuilt in place, so any code holding a reference to this dictionary sees the new keys.
        // The student collection instances are reused, not copied.
        _classRecordStudentsByIndex.Clear();
        foreach (var item in shiftedStudents)
        {
            _classRecordStudentsByIndex[item.Index] = item.Students;
        }
    }

    private void ShiftClassRecordRuntimeSnapshotsAfterRemoval(int removedIndex)
    {
        // Same re-keying as for the students: compute the new keys, drop negative ones,
        // materialize, then clear and refill.
        var shifted = _classRecordRuntimeSnapshots
            .Select(pair => new
            {
                Index = GetShiftedClassRecordIndexAfterRemoval(pair.Key, removedIndex),
                Snapshot = pair.Value
            })
            .Where(item => item.Index >= 0)
            .ToList();

        _classRecordRuntimeSnapshots.Clear();
        foreach (var item in shifted)
        {
            _classRecordRuntimeSnapshots[item.Index] = item.Snapshot;
        }
    }
}
