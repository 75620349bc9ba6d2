/*
 * Tracks how long class-record loading takes, and rearranges the twenty fixed subject columns when
 * an integrated subject (a main subject followed by its sub-subjects) is created. For loading, a
 * stopwatch feeds running time estimates, and a version counter lets only the latest completion
 * clear the flag, on the application dispatcher. For subjects, GetSubjectName,
 * GetSubjectTeacherName and SetSubjectName map an index to the twenty Subject*Name properties.
 * TryBuildIntegratedSubjectLayout snapshots the non-blank slots and builds a new ordered layout
 * plus an old-to-new index map. That layout and map have the shapes that ApplySubjectLayout and
 * RemapIntegratedSubjectDefinitions take, so student grades, highlight keys, uploaded quarter
 * states, column names and definitions can all move by the same map.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using BitmapDecoder = Windows.Graphics.Imaging.BitmapDecoder;
using BitmapTransform = Windows.Graphics.Imaging.BitmapTransform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using CyreDor.Core.Models;

namespace CyreDor.Application.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Folds the measured duration into one of two running estimates, but only when a load is
    /// flagged and the stopwatch is running. The flag is always cleared, and the stopwatch is
    /// always reset.
    /// </summary>
    private void FinishClassRecordLoading()
    {
        if (IsClassRecordLoading && _classRecordLoadingStopwatch.IsRunning)
        {
            // Clamping keeps a very fast or very slow load from skewing the estimate: 120 ms
            // counts as 500, and 45000 ms counts as 30000.
            var elapsedMilliseconds = Math.Clamp(
                _classRecordLoadingStopwatch.Elapsed.TotalMilliseconds,
                500d,
                30000d);

            // Opening a record and switching records keep separate estimates, because each kind of
            // load updates only its own field.
            if (_isClassRecordOpeningLoad)
            {
                // Equal-weight blend of old estimate and new sample, e.g. 3000 and 5000 give 4000.
                // Each earlier sample's influence halves with every later load.
                _estimatedClassRecordOpeningMilliseconds =
                    0.5 * _estimatedClassRecordOpeningMilliseconds +
                    0.5 * elapsedMilliseconds;
            }
            else
            {
                _estimatedClassRecordSwitchMilliseconds =
                    0.5 * _estimatedClassRecordSwitchMilliseconds +
                    0.5 * elapsedMilliseconds;
            }
        }

        // Resetting the stopwatch means the next load measures from zero. The timer is
        // null-checked because it may never have been created.
        _classRecordLoadingCountdownTimer?.Stop();
        _classRecordLoadingStopwatch.Reset();
        IsClassRecordLoading = false;
    }

    /// <summary>
    /// Incrementing the version first invalidates any delayed completion still pending. The
    /// indicator is then cleared now if its minimum visible time has passed, or later otherwise.
    /// </summary>
    public void CompleteClassRecordLoading()
    {
        var completionVersion = ++_classRecordLoadingVersion;
        var remainingDelay = _classRecordLoadingVisibleUntilUtc - DateTime.UtcNow;
        if (remainingDelay <= TimeSpan.Zero)
        {
            FinishClassRecordLoading();
            return;
        }

        // Fire-and-forget: the task is discarded, so the caller returns while the delay runs.
        _ = CompleteClassRecordLoadingAfterDelayAsync(completionVersion, remainingDelay);
    }

    /// <summary>
    /// Clears the class-ranking flag after the delay, unless _classRankingLoadingVersion changed in
    /// the meantime, which marks this completion as stale.
    /// </summary>
    private async Task CompleteClassRankingLoadingAfterDelayAsync(
        int completionVersion,
        TimeSpan delay)
    {
        await Task.Delay(delay);

        // Stale completions are dropped before touching the dispatcher.
        if (completionVersion != _classRankingLoadingVersion)
        {
            return;
        }

        RunOnApplicationDispatcher(() =>
        {
            IsClassRankingLoading = false;
        });
    }

    /// <summary>
    /// Delayed counterpart of CompleteClassRecordLoading. It clears the indicator only if no newer
    /// completion has replaced this one.
    /// </summary>
    private async Task CompleteClassRecordLoadingAfterDelayAsync(
        int completionVersion,
        TimeSpan delay)
    {
        await Task.Delay(delay);

        // The early check avoids queuing dispatcher work for a completion that is already stale.
        if (completionVersion != _classRecordLoadingVersion)
        {
            return;
        }

        RunOnApplicationDispatcher(() =>
        {
            // Checked again on the dispatcher thread, because the version can change between the
            // first check and the moment the queued action runs.
            if (completionVersion == _classRecordLoadingVersion)
            {
                FinishClassRecordLoading();
            }
        });
    }

    /// <summary>
    /// Runs the action inline when there is no current application or the caller is already on the
    /// dispatcher thread. Otherwise it queues the action with BeginInvoke and returns without
    /// waiting for it.
    /// </summary>
    private static void RunOnApplicationDispatcher(System.Action action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
            return;
        }

        dispatcher.BeginInvoke(action);
    }

    /// <summary>
    /// Keeps only letters and digits, lowercased with the invariant culture, so "Grade 7 - Math"
    /// becomes "grade7math". Null or whitespace input gives an empty string.
    /// </summary>
    private static string NormalizeHeader(string header)
        => string.IsNullOrWhiteSpace(header)
            ? string.Empty
            : new string(header.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

    /// <summary>
    /// Clamps the selected tab index into 0..Count-1, or to 0 when there are no entries. For
    /// example, index 5 with three entries becomes 2. Each assignment happens only when the value
    /// actually differs.
    /// </summary>
    private void EnsureSelectedClassRecordIndexInRange()
    {
        var maxIndex = ConfiguredClassRecordEntries.Count - 1;
        if (maxIndex < 0)
        {
            if (SelectedClassRecordIndex != 0)
            {
                SelectedClassRecordIndex = 0;
            }

            return;
        }

        if (SelectedClassRecordIndex < 0)
        {
            SelectedClassRecordIndex = 0;
        }
        else if (SelectedClassRecordIndex > maxIndex)
        {
            SelectedClassRecordIndex = maxIndex;
        }
    }

    /// <summary>
    /// When the index is already 0, assigning 0 again would not be a change. In that case the state
    /// restore, the student refresh and the property notifications are done here explicitly. When
    /// the index differs, the method relies on the assignment alone.
    /// </summary>
    private void SelectFirstClassRecordTabOnPageOpen()
    {
        EnsureSelectedClassRecordIndexInRange();

        if (!HasConfiguredClassRecordEntries)
        {
            return;
        }

        if (SelectedClassRecordIndex != 0)
        {
            SelectedClassRecordIndex = 0;
            return;
        }

        RestoreClassRecordRuntimeState(0);
        RefreshCurrentClassRecordStudents();
        OnPropertyChanged(nameof(SelectedClassRecordIndex));
        OnPropertyChanged(nameof(SelectedClassRecordPanelBrush));
        OnPropertyChanged(nameof(SelectedClassRecordEntry));
    }

    private Brush GetClassRecordPanelBrush(int index)
    {
        // The absolute value modulo the key count cycles through the brush keys: index 7 with
        // three keys uses key 1. A missing resource falls back to PanelAltBrush, then to
        // Transparent.
        var key = ClassRecordPanelBrushKeys[Math.Abs(index) % ClassRecordPanelBrushKeys.Length];
        return System.Windows.Application.Current.TryFindResource(key) as Brush
               ?? System.Windows.Application.Current.TryFindResource("PanelAltBrush") as Brush
               ?? Brushes.Transparent;
    }

    /// <summary>
    /// Structural changes (remove, replace, move, reset) always trigger a refresh. Adds trigger one
    /// only if an added or removed entry is complete, so appending a blank row does not.
    /// </summary>
    private bool ShouldRefreshConfiguredClassRecordEntries(NotifyCollectionChangedEventArgs e)
    {
        if (e.Action is NotifyCollectionChangedAction.Remove
            or NotifyCollectionChangedAction.Replace
            or NotifyCollectionChangedAction.Move
            or NotifyCollectionChangedAction.Reset)
        {
            return true;
        }

        return e.NewItems?.OfType<ClassRecordEntry>().Any(IsClassRecordEntryComplete) == true ||
               e.OldItems?.OfType<ClassRecordEntry>().Any(IsClassRecordEntryComplete) == true;
    }

    /// <summary>
    /// The first complete entry fills the legacy single-subject fields. With no complete entry, all
    /// three fields become empty strings.
    /// </summary>
    private void SyncLegacyClassRecordFields()
    {
        var active = ClassRecordEntries.FirstOrDefault(IsClassRecordEntryComplete);
        Subject1Name = active?.SubjectName ?? string.Empty;
        GradeLevel = active?.GradeLevel ?? string.Empty;
        SectionName = active?.SectionName ?? string.Empty;
    }

    /// <summary>
    /// Seeds one row from the legacy fields, and only when the list is empty, so the list holds at
    /// least one row afterwards.
    /// </summary>
    private void EnsureClassRecordEntryRow()
    {
        if (ClassRecordEntries.Count == 0)
        {
            ClassRecordEntries.Add(new ClassRecordEntry
            {
                SubjectName = Subject1Name,
                GradeLevel = GradeLevel,
                SectionName = SectionName
            });
        }
    }

    private int GetFilledSubjectCount()
    {
        var subjectValues = new[]
        {
            Subject1Name, Subject2Name, Subject3Name, Subject4Name, Subject5Name,
            Subject6Name, Subject7Name, Subject8Name, Subject9Name, Subject10Name,
            Subject11Name, Subject12Name, Subject13Name, Subject14Name, Subject15Name,
            Subject16Name, Subject17Name, Subject18Name, Subject19Name, Subject20Name
        };

        // Counts every non-blank name wherever it sits, so names in slots 1 and 9 give 2 even
        // though slots between them are empty.
        return subjectValues.Count(subject => !string.IsNullOrWhiteSpace(subject));
    }

    /// <summary>
    /// Names are compared after NormalizeSubjectName and without regard to case. Each duplicated
    /// group reports its first spelling, sorted, so "Math" in slot 1 and "MATH" in slot 4 give
    /// ["Math"].
    /// </summary>
    private List<string> GetDuplicateSubjectNames()
    {
        return new[]
            {
                Subject1Name, Subject2Name, Subject3Name, Subject4Name, Subject5Name,
                Subject6Name, Subject7Name, Subject8Name, Subject9Name, Subject10Name,
                Subject11Name, Subject12Name, Subject13Name, Subject14Name, Subject15Name,
                Subject16Name, Subject17Name, Subject18Name, Subject19Name, Subject20Name
            }
            .Select(NormalizeSubjectName)
            .Where(subject => !string.IsNullOrWhiteSpace(subject))
            .GroupBy(subject => subject, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() > 1)
            .Select(group => group.First())
            .OrderBy(subject => subject)
            .ToList();
    }

    private void EnsureVisibleSubjectCountMatchesFilledSubjects()
    {
        var filledSubjectCount = GetFilledSubjectCount();
        // Keeps at least three columns visible and never more than the maximum: 0 filled gives 3,
        // and 5 filled gives 5.
        VisibleSubjectCount = Math.Max(3, Math.Min(MaximumSubjectCount, filledSubjectCount));
    }

    /// <summary>
    /// Compares each stored name as it stands against the normalized argument, using
    /// current-culture case-insensitive matching. The first matching slot wins, and -1 means not
    /// found.
    /// </summary>
    private int FindSubjectIndexByName(string subjectName)
    {
        var normalizedSubjectName = NormalizeSubjectName(subjectName);
        for (var subjectIndex = 0; subjectIndex < MaximumSubjectCount; subjectIndex++)
        {
            if (string.Equals(GetSubjectName(subjectIndex), normalizedSubjectName, StringComparison.CurrentCultureIgnoreCase))
            {
                return subjectIndex;
            }
        }

        return -1;
    }

    /// <summary>
    /// Accepts an int, or a string that parses as an int. Any other parameter leaves -1 and returns
    /// false, as does an index outside 0..MaximumSubjectCount-1.
    /// </summary>
    private static bool TryParseSubjectIndexParameter(object parameter, out int subjectIndex)
    {
        subjectIndex = -1;

        if (parameter is int directIndex)
        {
            subjectIndex = directIndex;
        }
        else if (parameter is string stringIndex && int.TryParse(stringIndex, out var parsedIndex))
        {
            subjectIndex = parsedIndex;
        }

        return subjectIndex >= 0 && subjectIndex < MaximumSubjectCount;
    }

    /// <summary>
    /// Restores the integrated-subject form to its defaults: four visible sub-subject rows, with
    /// only the first two pre-filled.
    /// </summary>
    private void ResetIntegratedSubjectDraft()
    {
        VisibleIntegratedSubSubjectCount = 4;
        IntegratedMainSubjectName = "MAPEH";
        IntegratedSubjectIsIncludedInFinalGrade = true;
        IntegratedSubSubject1Name = "Music & Arts";
        IntegratedSubSubject2Name = "PE & Health";
        IntegratedSubSubject3Name = string.Empty;
        IntegratedSubSubject4Name = string.Empty;
        IntegratedSubSubject5Name = string.Empty;
        IntegratedSubSubject6Name = string.Empty;
        IntegratedSubSubject7Name = string.Empty;
        IntegratedSubSubject8Name = string.Empty;
    }

    /// <summary>
    /// Returns the first start index of blockSize consecutive blank slots, e.g. 3 when slots 3, 4
    /// and 5 are the first empty run of three. A block larger than the maximum never enters the
    /// loop and returns -1.
    /// </summary>
    private int FindFirstAvailableSubjectBlock(int blockSize)
    {
        for (var startIndex = 0; startIndex <= MaximumSubjectCount - blockSize; startIndex++)
        {
            if (Enumerable.Range(startIndex, blockSize).All(index => string.IsNullOrWhiteSpace(GetSubjectName(index))))
            {
                return startIndex;
            }
        }

        return -1;
    }

    /// <summary>
    /// Validates the requested group, then lays out the columns. All outputs are set first, so a
    /// failure returns empty layout and map. Only the conflict and column-count failures can leave
    /// integratedSubjectToReplace set.
    /// </summary>
    private bool TryBuildIntegratedSubjectLayout(
        string mainSubjectName,
        IReadOnlyList<string> subSubjectNames,
        out List<SubjectLayoutSlot> subjectLayout,
        out Dictionary<int, int> indexMap,
        out IntegratedSubjectDefinition? integratedSubjectToReplace,
        out string errorMessage)
    {
        subjectLayout = [];
        indexMap = [];
        integratedSubjectToReplace = null;
        errorMessage = string.Empty;

        // Duplicates are checked on the names as given, ignoring case, so "PE" and "pe" together
        // are rejected.
        var requestedNames = (new[] { mainSubjectName }).Concat(subSubjectNames).ToList();
        var duplicateName = requestedNames
            .GroupBy(name => name, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(group => group.Count() > 1)?.Key;
        if (!string.IsNullOrWhiteSpace(duplicateName))
        {
            errorMessage = $"Please use unique names for the main subject and sub-subjects. \"{duplicateName}\" was entered more than once.";
            return false;
        }

        // A definition whose main subject matches is replaced rather than treated as a conflict,
        // so it is excluded from the conflict search below.
        integratedSubjectToReplace = IntegratedSubjects
            .FirstOrDefault(definition => SubjectNamesEqual(definition.MainSubjectName, mainSubjectName));
        var definitionToReplace = integratedSubjectToReplace;
        var requestedNameSet = new HashSet<string>(requestedNames, StringComparer.OrdinalIgnoreCase);
        // Rejects the request if any other definition already uses any requested name, whether as
        // its main subject or as a sub-subject.
        var conflictingDefinition = IntegratedSubjects.FirstOrDefault(definition =>
            !ReferenceEquals(definition, definitionToReplace) &&
            GetIntegratedDefinitionSubjectNames(definition).Any(requestedNameSet.Contains));
        if (conflictingDefinition is not null)
        {
            errorMessage = $"{conflictingDefinition.MainSubjectName} already uses one of these subjects. Delete that integrated subject first before creating another group with the same subject.";
            return false;
        }

        var existingSlots = GetSubjectSlotSnapshots();
        var existingMainSlot = existingSlots.FirstOrDefault(slot => SubjectNamesEqual(slot.Name, mainSubjectName));
        // Only the first slot holding each sub-subject name is reused, and it carries its old
        // index and teacher into the new layout.
        var reusedSubSubjectSlots = new Dictionary<string, SubjectSlotSnapshot>(StringComparer.OrdinalIgnoreCase);
        foreach (var slot in existingSlots)
        {
            if (subSubjectNames.Contains(slot.Name, StringComparer.OrdinalIgnoreCase) &&
                !reusedSubSubjectSlots.ContainsKey(slot.Name))
            {
                reusedSubSubjectSlots[slot.Name] = slot;
            }
        }

        // Every slot of a definition being replaced is dropped from its old position, so
        // sub-subjects removed from the group disappear.
        var replacedDefinitionIndexes = integratedSubjectToReplace is null
            ? []
            : GetIntegratedDefinitionIndexes(integratedSubjectToReplace);
        var insertedIntegratedSubject = false;

        // Walking the slots in order keeps the existing column order, and the group is placed
        // where its main subject already was. Example: [Math, Music, MAPEH, Science] with MAPEH
        // and sub-subjects [Music, PE] becomes [Math, MAPEH, Music, PE, Science], with map 0→0,
        // 2→1, 1→2, 3→4.
        foreach (var slot in existingSlots)
        {
            if (existingMainSlot is not null && slot.OldIndex == existingMainSlot.OldIndex)
            {
                AddIntegratedSubjectLayoutSlots(subjectLayout, existingMainSlot, mainSubjectName, subSubjectNames, reusedSubSubjectSlots);
                insertedIntegratedSubject = true;
                continue;
            }

            // Sub-subjects found elsewhere are skipped here because they are re-added right after
            // the main slot.
            if (subSubjectNames.Contains(slot.Name, StringComparer.OrdinalIgnoreCase) ||
                replacedDefinitionIndexes.Contains(slot.OldIndex))
            {
                continue;
            }

            subjectLayout.Add(CreateSubjectLayoutSlot(slot));
        }

        // If the main subject did not exist before, the whole group is appended after the existing
        // columns.
        if (!insertedIntegratedSubject)
        {
            AddIntegratedSubjectLayoutSlots(subjectLayout, null, mainSubjectName, subSubjectNames, reusedSubSubjectSlots);
        }

        // The size check happens after layout, since reused and dropped slots change the final
        // count.
        if (subjectLayout.Count > MaximumSubjectCount)
        {
            errorMessage = $"This setup needs {subjectLayout.Count} subject columns, but Class Ranking supports {MaximumSubjectCount}. Remove unused subjects or use fewer sub-subjects before adding this integrated subject.";
            return false;
        }

        indexMap = CreateSubjectIndexMap(subjectLayout);

        return true;
    }

    /// <summary>
    /// Adds the main slot, then one slot per sub-subject in the requested order. Reused slots keep
    /// their old index and teacher. New ones get a null OldIndex and an empty teacher, so no
    /// earlier data moves into them.
    /// </summary>
    private static void AddIntegratedSubjectLayoutSlots(
        List<SubjectLayoutSlot> subjectLayout,
        SubjectSlotSnapshot? mainSlot,
        string mainSubjectName,
        IReadOnlyList<string> subSubjectNames,
        IReadOnlyDictionary<string, SubjectSlotSnapshot> reusedSubSubjectSlots)
    {
        subjectLayout.Add(new SubjectLayoutSlot
        {
            OldIndex = mainSlot?.OldIndex,
            Name = mainSubjectName,
            TeacherName = mainSlot?.TeacherName ?? string.Empty
        });

        foreach (var subSubjectName in subSubjectNames)
        {
            reusedSubSubjectSlots.TryGetValue(subSubjectName, out var reusedSlot);
            subjectLayout.Add(new SubjectLayoutSlot
            {
                OldIndex = reusedSlot?.OldIndex,
                Name = subSubjectName,
                TeacherName = reusedSlot?.TeacherName ?? string.Empty
            });
        }
    }

    private List<SubjectSlotSnapshot> GetSubjectSlotSnapshots()
    {
        var snapshots = new List<SubjectSlotSnapshot>();
        for (var subjectIndex = 0; subjectIndex < MaximumSubjectCount; subjectIndex++)
        {
            // The index recorded is the slot's original position, so gaps between filled slots are
            // preserved in OldIndex.
            var subjectName = NormalizeSubjectName(GetSubjectName(subjectIndex));
            if (string.IsNullOrWhiteSpace(subjectName))
            {
                continue;
            }

            snapshots.Add(new SubjectSlotSnapshot
            {
                OldIndex = subjectIndex,
                Name = subjectName,
                TeacherName = NormalizeSubjectName(GetSubjectTeacherName(subjectIndex))
            });
        }

        return snapshots;
    }

    private static SubjectLayoutSlot CreateSubjectLayoutSlot(SubjectSlotSnapshot slot)
        => new()
        {
            OldIndex = slot.OldIndex,
            Name = slot.Name,
            TeacherName = slot.TeacherName
        };

    /// <summary>
    /// Maps each old index to its new position. Slots with no old index or an out-of-range old
    /// index are left out, so the data in them ends up empty. If an old index appeared twice, its
    /// first position would win.
    /// </summary>
    private static Dictionary<int, int> CreateSubjectIndexMap(IReadOnlyList<SubjectLayoutSlot> subjectLayout)
    {
        var indexMap = new Dictionary<int, int>();
        for (var newIndex = 0; newIndex < subjectLayout.Count; newIndex++)
        {
            if (subjectLayout[newIndex].OldIndex is { } oldIndex &&
                oldIndex >= 0 &&
                oldIndex < MaximumSubjectCount &&
                !indexMap.ContainsKey(oldIndex))
            {
                indexMap[oldIndex] = newIndex;
            }
        }

        return indexMap;
    }

    /// <summary>
    /// Grades, highlights and uploaded states are moved before the names are rewritten. Positions
    /// past the end of the layout are cleared to blank names and teachers.
    /// </summary>
    private void ApplySubjectLayout(
        IReadOnlyList<SubjectLayoutSlot> subjectLayout,
        IReadOnlyDictionary<int, int> indexMap)
    {
        foreach (var student in Students)
        {
            RemapClassRankingSubjectValues(student, indexMap);
        }

        RemapUploadedSubjectStates(indexMap);

        for (var subjectIndex = 0; subjectIndex < MaximumSubjectCount; subjectIndex++)
        {
            var slot = subjectIndex < subjectLayout.Count ? subjectLayout[subjectIndex] : null;
            SetSubjectName(subjectIndex, slot?.Name ?? string.Empty);
            SetSubjectTeacherName(subjectIndex, slot?.TeacherName ?? string.Empty);
        }
    }

    /// <summary>
    /// Definitions whose main subject has no new position are deleted. The others move, with their
    /// sub-subjects assumed to start directly after the main column. The list is copied first
    /// because items are removed while looping.
    /// </summary>
    private void RemapIntegratedSubjectDefinitions(
        IReadOnlyDictionary<int, int> indexMap,
        IntegratedSubjectDefinition? integratedSubjectToReplace)
    {
        foreach (var definition in IntegratedSubjects.ToList())
        {
            if (ReferenceEquals(definition, integratedSubjectToReplace))
            {
                continue;
            }

            if (!indexMap.TryGetValue(definition.MainSubjectIndex, out var newMainIndex))
            {
                IntegratedSubjects.Remove(definition);
                continue;
            }

            definition.MainSubjectIndex = newMainIndex;
            definition.StartIndex = newMainIndex + 1;
        }
    }

    private void RemapUploadedSubjectStates(IReadOnlyDictionary<int, int> indexMap)
    {
        Q1View.RemapUploadedSubjectState(indexMap);
        Q2View.RemapUploadedSubjectState(indexMap);
        Q3View.RemapUploadedSubjectState(indexMap);
        Q4View.RemapUploadedSubjectState(indexMap);
        FinalView.RemapUploadedSubjectState(indexMap);
    }

    private static void RemapClassRankingSubjectValues(Student student, IReadOnlyDictionary<int, int> indexMap)
    {
        RemapQuarterSubjectValues(student.Q1, indexMap);
        RemapQuarterSubjectValues(student.Q2, indexMap);
        RemapQuarterSubjectValues(student.Q3, indexMap);
        RemapQuarterSubjectValues(student.Q4, indexMap);
        RemapSubjectHighlightKeys(student, indexMap);
    }

    /// <summary>
    /// Copies each mapped value to its new slot and leaves unmapped slots null. With the example
    /// map, [90, 85, null, 88] becomes [90, null, 85, null, 88, …].
    /// </summary>
    private static void RemapQuarterSubjectValues(
        ObservableCollection<double?> grades,
        IReadOnlyDictionary<int, int> indexMap)
    {
        // A snapshot is taken before padding and overwriting, so values read later in the loop are
        // not ones already moved.
        var oldValues = grades.ToList();
        while (grades.Count < MaximumSubjectCount)
        {
            grades.Add(null);
        }

        double?[] movedValues = new double?[MaximumSubjectCount];
        foreach (var pair in indexMap)
        {
            if (pair.Key >= 0 && pair.Key < oldValues.Count && pair.Value >= 0 && pair.Value < MaximumSubjectCount)
            {
                movedValues[pair.Value] = oldValues[pair.Key];
            }
        }

        for (var newIndex = 0; newIndex < MaximumSubjectCount; newIndex++)
        {
            grades[newIndex] = movedValues[newIndex];
        }
    }

    /// <summary>
    /// Rewrites subject highlight keys by the map, keeping each key's format: "Q2_S3" with 2→5
    /// becomes "Q2_S6", and "Q1_4" with 4→1 becomes "Q1_1". Highlights whose subject has no new
    /// index are dropped, and keys that don't parse are left alone.
    /// </summary>
    private static void RemapSubjectHighlightKeys(Student student, IReadOnlyDictionary<int, int> indexMap)
    {
        var oldKeys = new List<string>();
        var movedHighlights = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        foreach (var highlight in student.HighlightedCells)
        {
            if (!TryParseClassRankingSubjectHighlightKey(
                    highlight.Key,
                    out var quarterPrefix,
                    out var oldSubjectIndex,
                    out var usesOneBasedSubjectKey))
            {
                continue;
            }

            oldKeys.Add(highlight.Key);
            if (!indexMap.TryGetValue(oldSubjectIndex, out var newSubjectIndex))
            {
                continue;
            }

            var newKey = usesOneBasedSubjectKey
                ? $"{quarterPrefix}_S{newSubjectIndex + 1}"
                : $"{quarterPrefix}_{newSubjectIndex}";
            movedHighlights[newKey] = highlight.Value;
        }

        // All old keys are removed before any new key is written, so a moved key cannot be erased
        // by removing an old key with the same text. Changes are also kept out of the enumeration
        // loop.
        foreach (var oldKey in oldKeys)
        {
            student.HighlightedCells.Remove(oldKey);
        }

        foreach (var highlight in movedHighlights)
        {
            student.HighlightedCells[highlight.Key] = highlight.Value;
        }
    }

    /// <summary>
    /// Accepts "Q1".."Q4" (any case), an underscore, then either "S" plus a 1-based index or a
    /// plain 0-based index. "Q3_S1" gives 0 and one-based, "Q3_7" gives 7, and "X_1" or "Q1_" give
    /// false. The prefix keeps its original case for rebuilding the key.
    /// </summary>
    private static bool TryParseClassRankingSubjectHighlightKey(
        string key,
        out string quarterPrefix,
        out int subjectIndex,
        out bool usesOneBasedSubjectKey)
    {
        quarterPrefix = string.Empty;
        subjectIndex = -1;
        usesOneBasedSubjectKey = false;

        var separatorIndex = key.IndexOf('_');
        if (separatorIndex <= 0 || separatorIndex >= key.Length - 1)
        {
            return false;
        }

        quarterPrefix = key[..separatorIndex];
        if (!quarterPrefix.Equals("Q1", StringComparison.OrdinalIgnoreCase) &&
            !quarterPrefix.Equals("Q2", StringComparison.OrdinalIgnoreCase) &&
            !quarterPrefix.Equals("Q3", StringComparison.OrdinalIgnoreCase) &&
            !quarterPrefix.Equals("Q4", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var suffix = key[(separatorIndex + 1)..];
        // The "S" must be uppercase: "Q1_s2" falls through to the plain parse, which fails.
        if (suffix.Length > 1 &&
            suffix[0] == 'S' &&
            int.TryParse(suffix[1..], out var oneBasedIndex))
        {
            subjectIndex = oneBasedIndex - 1;
            usesOneBasedSubjectKey = true;
            return subjectIndex >= 0 && subjectIndex < MaximumSubjectCount;
        }

        if (int.TryParse(suffix, out var zeroBasedIndex))
        {
            subjectIndex = zeroBasedIndex;
            return subjectIndex >= 0 && subjectIndex < MaximumSubjectCount;
        }

        return false;
    }

    /// <summary>
    /// Yields the normalized main name, then the normalized sub-subject names, skipping blanks. It
    /// is lazy, so the conflict check can stop at the first match.
    /// </summary>
    private static IEnumerable<string> GetIntegratedDefinitionSubjectNames(IntegratedSubjectDefinition definition)
    {
        var mainSubjectName = NormalizeSubjectName(definition.MainSubjectName);
        if (!string.IsNullOrWhiteSpace(mainSubjectName))
        {
            yield return mainSubjectName;
        }

        foreach (var subSubjectName in definition.SubSubjectNames.Select(NormalizeSubjectName))
        {
            if (!string.IsNullOrWhiteSpace(subSubjectName))
            {
                yield return subSubjectName;
            }
        }
    }

    /// <summary>
    /// Collects the main index plus StartIndex and the following slots, one per sub-subject, within
    /// range. For example, main 4, start 5 and three subs give {4, 5, 6, 7}.
    /// </summary>
    private static HashSet<int> GetIntegratedDefinitionIndexes(IntegratedSubjectDefinition definition)
    {
        var indexes = new HashSet<int>();
        if (definition.MainSubjectIndex >= 0 && definition.MainSubjectIndex < MaximumSubjectCount)
        {
            indexes.Add(definition.MainSubjectIndex);
        }

        foreach (var index in Enumerable.Range(definition.StartIndex, definition.SubSubjectNames.Count)
                     .Where(index => index >= 0 && index < MaximumSubjectCount))
        {
            indexes.Add(index);
        }

        return indexes;
    }

    /// <summary>
    /// Both sides are normalized before the case-insensitive comparison, so stored and typed names
    /// compare on the same terms.
    /// </summary>
    private static bool SubjectNamesEqual(string left, string right)
        => string.Equals(
            NormalizeSubjectName(left),
            NormalizeSubjectName(right),
            StringComparison.OrdinalIgnoreCase);

    private List<string> GetIntegratedSubSubjectNames()
    {
        var names = new[]
        {
            NormalizeSubjectName(IntegratedSubSubject1Name),
            NormalizeSubjectName(IntegratedSubSubject2Name),
            NormalizeSubjectName(IntegratedSubSubject3Name),
            NormalizeSubjectName(IntegratedSubSubject4Name),
            NormalizeSubjectName(IntegratedSubSubject5Name),
            NormalizeSubjectName(IntegratedSubSubject6Name),
            NormalizeSubjectName(IntegratedSubSubject7Name),
            NormalizeSubjectName(IntegratedSubSubject8Name)
        };

        // Only the visible rows count, so a filled field in a hidden row is ignored. Blanks are
        // removed after Take, so the order of the remaining names is kept.
        return names.Take(VisibleIntegratedSubSubjectCount).Where(name => !string.IsNullOrWhiteSpace(name)).ToList();
    }

    /// <summary>
    /// Indexes 0–19 map to Subject1Name–Subject20Name. Any other index reads as blank, which makes
    /// it look like an empty slot to the search and layout code.
    /// </summary>
    private string GetSubjectName(int subjectIndex)
        => subjectIndex switch
        {
            0 => Subject1Name,
            1 => Subject2Name,
            2 => Subject3Name,
            3 => Subject4Name,
            4 => Subject5Name,
            5 => Subject6Name,
            6 => Subject7Name,
            7 => Subject8Name,
            8 => Subject9Name,
            9 => Subject10Name,
            10 => Subject11Name,
            11 => Subject12Name,
            12 => Subject13Name,
            13 => Subject14Name,
            14 => Subject15Name,
            15 => Subject16Name,
            16 => Subject17Name,
            17 => Subject18Name,
            18 => Subject19Name,
            19 => Subject20Name,
            _ => string.Empty
        };

    /// <summary>
    /// Same index mapping as GetSubjectName, for teacher names. Out-of-range indexes read as empty.
    /// </summary>
    private string GetSubjectTeacherName(int subjectIndex)
        => subjectIndex switch
        {
            0 => Subject1TeacherName,
            1 => Subject2TeacherName,
            2 => Subject3TeacherName,
            3 => Subject4TeacherName,
            4 => Subject5TeacherName,
            5 => Subject6TeacherName,
            6 => Subject7TeacherName,
            7 => Subject8TeacherName,
            8 => Subject9TeacherName,
            9 => Subject10TeacherName,
            10 => Subject11TeacherName,
            11 => Subject12TeacherName,
            12 => Subject13TeacherName,
            13 => Subject14TeacherName,
            14 => Subject15TeacherName,
            15 => Subject16TeacherName,
            16 => Subject17TeacherName,
            17 => Subject18TeacherName,
            18 => Subject19TeacherName,
            19 => Subject20TeacherName,
            _ => string.Empty
        };

    /// <summary>
    /// Index 0–19 writes Subject1Name–Subject20Name. Any other index is ignored without error.
    /// </summary>
    private void SetSubjectName(int subjectIndex, string value)
    {
        switch (subjectIndex)
        {
            case 0: Subject1Name = value; break;
            case 1: Subject2Name = value; break;
            case 2: Subject3Name = value; break;
            case 3: Subject4Name = value; break;
            case 4: Subject5Name = value; break;
            case 5: Subject6Name = value; break;
            case 6: Subject7Name = value; break;
            case 7: Subject8Name = value; break;
            case 8: Subject9Name = value; break;
            case 9: Subject10Name = value; break;
            case 10: Subject11Name = value; break;
            case 11: Subject12Name = value; break;
            case 12: Subject13Name = value; break;
            case 13: Subject14Name = value; break;
            case 14: Subject15Name = value; break;
            case 15: Subject16Name = value; break;
            case 16: Subject17Name = value; break;
            case 17: Subject18Name = value; break;
            case 18: Subject19Name = value; break;
            case 19: Subject20Name = value; break;
        }
    }
}
