/*
 * Manages class record tab selection and the numbered subject slots (Subject1Name to Subject20Name
 * plus their teacher names), mainly to rebuild the subject column layout when an integrated
 * subject (a main subject plus its sub-subjects) is created. TryBuildIntegratedSubjectLayout
 * checks the requested names, takes a snapshot of the non-blank slots in index order, and returns
 * an ordered list of layout slots plus a map from old slot index to new slot index.
 * ApplySubjectLayout and RemapIntegratedSubjectDefinitions take that output. They move each
 * student's quarter grades, highlight keys, each view's uploaded state and the other integrated
 * groups through the map, and the subject and teacher names are rewritten last. Any old index
 * missing from the map loses its data, so the map must come from the same layout that is applied.
 * The GetSubjectName and SetSubjectName switches let the index-based logic read and write the
 * numbered properties.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using ClosedXML.Excel;
using CyreDor.Core.Models;
using CyreDor.Application.Rules;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyreDor.Application.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// Runs the action inline when there is no current WPF application or when the caller is
        /// already on the dispatcher thread. Otherwise it queues the action with BeginInvoke, so
        /// the caller returns at once and the action runs later on the UI thread.
        /// </summary>
        private static void RunOnApplicationDispatcher(Action action)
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
        /// Keeps only letters and digits and lowercases them with the invariant culture, so header
        /// variants match. For example, "Grade Level" and "grade-level" both become "gradelevel". A
        /// null or whitespace header gives an empty string.
        /// </summary>
        private static string NormalizeHeader(string header)
        {
            if (string.IsNullOrWhiteSpace(header))
            {
                return string.Empty;
            }

            return new string(header.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
        }

        /// <summary>
        /// Clamps SelectedClassRecordIndex into 0..Count-1 of ConfiguredClassRecordEntries. For
        /// example, with 3 entries an index of 5 becomes 2 and -1 becomes 0. The property is
        /// assigned only when it is out of range, so an in-range value is left alone.
        /// </summary>
        private void EnsureSelectedClassRecordIndexInRange()
        {
            var maxIndex = ConfiguredClassRecordEntries.Count - 1;
            // With no configured entries there is no valid index, so 0 is used as the neutral
            // value.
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
                return;
            }

            if (SelectedClassRecordIndex > maxIndex)
            {
                SelectedClassRecordIndex = maxIndex;
            }
        }

        /// <summary>
        /// Forces the first tab to be selected when the page opens. When the index changes, the
        /// method returns right after the assignment and leaves the rest to whatever reacts to the
        /// index change. When the index is already 0, no change would occur, so the restore,
        /// refresh and notifications are done here directly.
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

            // Entry 0's runtime state has to be restored before the student list is refreshed, so
            // that the refresh reads that entry's state.
            RestoreClassRecordRuntimeState(0);
            RefreshCurrentClassRecordStudents();
            OnPropertyChanged(nameof(SelectedClassRecordIndex));
            OnPropertyChanged(nameof(SelectedClassRecordPanelBrush));
            OnPropertyChanged(nameof(SelectedClassRecordEntry));
        }

        /// <summary>
        /// Cycles through ClassRecordPanelBrushKeys by index modulo the key count. For example,
        /// with 4 keys index 5 uses key 1. Math.Abs keeps negative indexes from producing a
        /// negative array index. If the resource is missing or is not a Brush, PanelAltBrush is
        /// used, and Transparent after that.
        /// </summary>
        private Brush GetClassRecordPanelBrush(int index)
        {
            var brushKey = ClassRecordPanelBrushKeys[Math.Abs(index) % ClassRecordPanelBrushKeys.Length];
            return System.Windows.Application.Current.TryFindResource(brushKey) as Brush
                ?? System.Windows.Application.Current.TryFindResource("PanelAltBrush") as Brush
                ?? Brushes.Transparent;
        }

        /// <summary>
        /// Remove, Replace, Move and Reset always require a rebuild. Any other action, such as Add,
        /// requires one only if an added or removed item is complete, so adding a blank row does
        /// not trigger a refresh. The changed items must be ClassRecordEntry instances, or Cast
        /// throws.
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

            if (e.NewItems != null && e.NewItems.Cast<ClassRecordEntry>().Any(IsClassRecordEntryComplete))
            {
                return true;
            }

            if (e.OldItems != null && e.OldItems.Cast<ClassRecordEntry>().Any(IsClassRecordEntryComplete))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The single-subject fields mirror the first complete entry and become empty when no entry
        /// is complete.
        /// </summary>
        private void SyncLegacyClassRecordFields()
        {
            var firstEntry = ClassRecordEntries.FirstOrDefault(IsClassRecordEntryComplete);
            Subject1Name = firstEntry?.SubjectName ?? string.Empty;
            GradeLevel = firstEntry?.GradeLevel ?? string.Empty;
            SectionName = firstEntry?.SectionName ?? string.Empty;
        }

        /// <summary>
        /// Guarantees at least one row. When the list is empty, it seeds that row from the
        /// single-subject fields, which is the reverse of SyncLegacyClassRecordFields.
        /// </summary>
        private void EnsureClassRecordEntryRow()
        {
            if (ClassRecordEntries.Count > 0)
            {
                return;
            }

            ClassRecordEntries.Add(new ClassRecordEntry
            {
                SubjectName = Subject1Name,
                GradeLevel = GradeLevel,
                SectionName = SectionName
            });
        }

        /// <summary>
        /// Counts the non-blank names across all twenty subject properties, wherever the blank
        /// slots sit.
        /// </summary>
        private int GetFilledSubjectCount()
        {
            return new[]
            {
                Subject1Name, Subject2Name, Subject3Name, Subject4Name, Subject5Name,
                Subject6Name, Subject7Name, Subject8Name, Subject9Name, Subject10Name,
                Subject11Name, Subject12Name, Subject13Name, Subject14Name, Subject15Name,
                Subject16Name, Subject17Name, Subject18Name, Subject19Name, Subject20Name
            }.Count(subject => !string.IsNullOrWhiteSpace(subject));
        }

        /// <summary>
        /// Trims the names, then groups them case-insensitively and returns one spelling per
        /// duplicated name, which is the first one met in slot order. The result is sorted with the
        /// default string comparer. For example, "Math", " math " and "English" give ["Math"].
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
            // Clamps to at least 3 and at most MaximumSubjectCount. For example, 1 filled subject
            // shows 3 columns and 7 filled subjects show 7.
            VisibleSubjectCount = Math.Max(3, Math.Min(MaximumSubjectCount, GetFilledSubjectCount()));
        }

        /// <summary>
        /// Only the search name is trimmed; each stored name is compared as it stands, using
        /// current-culture case-insensitive comparison. Returns the lowest matching index, or -1.
        /// </summary>
        private int FindSubjectIndexByName(string subjectName)
        {
            var normalized = NormalizeSubjectName(subjectName);
            for (var index = 0; index < MaximumSubjectCount; index++)
            {
                if (string.Equals(GetSubjectName(index), normalized, StringComparison.CurrentCultureIgnoreCase))
                {
                    return index;
                }
            }

            return -1;
        }

        /// <summary>
        /// Accepts either an int or a numeric string, as command parameters can arrive in either
        /// form. The out value may be set even when the method returns false, for example 25 with a
        /// maximum of 20, so callers must check the return value.
        /// </summary>
        private static bool TryParseSubjectIndexParameter(object? parameter, out int subjectIndex)
        {
            subjectIndex = -1;
            if (parameter is int integer)
            {
                subjectIndex = integer;
            }
            else if (parameter is string text && int.TryParse(text, out var parsed))
            {
                subjectIndex = parsed;
            }

            return subjectIndex >= 0 && subjectIndex < MaximumSubjectCount;
        }

        /// <summary>
        /// Restores the integrated subject form to its defaults: four visible sub-subject rows, the
        /// first two prefilled, and the rest cleared.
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
        /// Returns the lowest start index of blockSize consecutive blank slots. For example, if
        /// slots 0-2 are filled, 3 is blank, 4 is filled and 5 onward are blank, a block size of 3
        /// returns 5. It returns -1 when no block fits, including when blockSize exceeds
        /// MaximumSubjectCount, because the loop then never runs.
        /// </summary>
        private int FindFirstAvailableSubjectBlock(int blockSize)
        {
            for (var startIndex = 0; startIndex <= MaximumSubjectCount - blockSize; startIndex++)
            {
                var candidateIndexes = Enumerable.Range(startIndex, blockSize);
                if (candidateIndexes.All(index => string.IsNullOrWhiteSpace(GetSubjectName(index))))
                {
                    return startIndex;
                }
            }

            return -1;
        }

        /// <summary>
        /// Computes the layout without changing any state, so a false result leaves everything as
        /// it was. On failure only errorMessage is meaningful and indexMap is empty, though
        /// integratedSubjectToReplace may already be set.
        /// </summary>
        private bool TryBuildIntegratedSubjectLayout(
            string mainSubjectName,
            IReadOnlyList<string> subSubjectNames,
            out List<SubjectLayoutSlot> subjectLayout,
            out Dictionary<int, int> indexMap,
            out IntegratedSubjectDefinition? integratedSubjectToReplace,
            out string errorMessage)
        {
            subjectLayout = new List<SubjectLayoutSlot>();
            indexMap = new Dictionary<int, int>();
            integratedSubjectToReplace = null;
            errorMessage = string.Empty;

            // The main name and the sub-subject names together must be unique, ignoring case. For
            // example, "MAPEH", "Music", "music" fails and reports "Music", the first spelling in
            // its group.
            var requestedNames = new List<string> { mainSubjectName }.Concat(subSubjectNames).ToList();
            var duplicatedRequestedName = requestedNames
                .GroupBy(name => name, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault(group => group.Count() > 1)?.Key;
            if (!string.IsNullOrWhiteSpace(duplicatedRequestedName))
            {
                errorMessage = $"Please use unique names for the main subject and sub-subjects. \"{duplicatedRequestedName}\" was entered more than once.";
                return false;
            }

            // An existing group with the same main name is treated as the one being replaced, not
            // as a conflict. Its old slots are dropped further down.
            integratedSubjectToReplace = IntegratedSubjects.FirstOrDefault(definition
                => SubjectNamesEqual(definition.MainSubjectName, mainSubjectName));
            // Copied into a local because C# lambdas cannot capture out parameters.
            var definitionToReplace = integratedSubjectToReplace;
            var requestedNameSet = new HashSet<string>(requestedNames, StringComparer.OrdinalIgnoreCase);
            // Blocks the request if any other group already uses any requested name, as its main
            // subject or as a sub-subject. Names are trimmed on the definition side and compared
            // case-insensitively through the set's comparer.
            var conflictingGroup = IntegratedSubjects.FirstOrDefault(definition
                => !ReferenceEquals(definition, definitionToReplace)
                && GetIntegratedDefinitionSubjectNames(definition).Any(requestedNameSet.Contains));
            if (conflictingGroup is not null)
            {
                errorMessage = $"{conflictingGroup.MainSubjectName} already uses one of these subjects. Delete that integrated subject first before creating another group with the same subject.";
                return false;
            }

            var currentSlots = GetSubjectSlotSnapshots();
            var subSubjectNameSet = new HashSet<string>(subSubjectNames, StringComparer.OrdinalIgnoreCase);
            var currentMainSlot = currentSlots.FirstOrDefault(slot => SubjectNamesEqual(slot.Name, mainSubjectName));
            // If a sub-subject name appears in several slots, the first one wins. Its old index
            // and teacher carry into the new layout, so its grades follow it.
            var reusedSubSubjectSlots = new Dictionary<string, SubjectSlotSnapshot>(StringComparer.OrdinalIgnoreCase);
            foreach (var slot in currentSlots)
            {
                if (subSubjectNameSet.Contains(slot.Name) && !reusedSubSubjectSlots.ContainsKey(slot.Name))
                {
                    reusedSubSubjectSlots[slot.Name] = slot;
                }
            }

            // Slots of the replaced group are skipped unless they hold the main subject or a
            // requested sub-subject. Since they get no entry in the map, their grades are
            // discarded when the layout is applied.
            var replacedIndexes = integratedSubjectToReplace is not null
                ? GetIntegratedDefinitionIndexes(integratedSubjectToReplace)
                : new HashSet<int>();
            var insertedAtMainPosition = false;
            // Rebuilds the current order and inserts the group where the main subject already
            // sits, with the sub-subjects right after it. For example, for English(0), Math(1),
            // Music(2), MAPEH(3), Science(4) with main MAPEH and subs Music and PE, the layout is
            // English, Math, MAPEH, Music, PE, Science, and the map is {0→0, 1→1, 3→2, 2→3, 4→5}.
            foreach (var slot in currentSlots)
            {
                if (currentMainSlot is not null && slot.OldIndex == currentMainSlot.OldIndex)
                {
                    AddIntegratedSubjectLayoutSlots(subjectLayout, currentMainSlot, mainSubjectName, subSubjectNames, reusedSubSubjectSlots);
                    insertedAtMainPosition = true;
                    continue;
                }

                // A slot whose name is a requested sub-subject is skipped here, because it is
                // added again inside the group block from reusedSubSubjectSlots.
                if (subSubjectNameSet.Contains(slot.Name))
                {
                    continue;
                }

                if (replacedIndexes.Contains(slot.OldIndex))
                {
                    continue;
                }

                subjectLayout.Add(CreateSubjectLayoutSlot(slot));
            }

            // If the main subject has no slot yet, the whole group is added at the end as new
            // slots.
            if (!insertedAtMainPosition)
            {
                AddIntegratedSubjectLayoutSlots(subjectLayout, null, mainSubjectName, subSubjectNames, reusedSubSubjectSlots);
            }

            // Checked after the layout is fully built, so the message can report the exact column
            // count that is needed.
            if (subjectLayout.Count > MaximumSubjectCount)
            {
                errorMessage = $"This setup needs {subjectLayout.Count} subject columns, but Class Ranking supports {MaximumSubjectCount}. Remove unused subjects or use fewer sub-subjects before adding this integrated subject.";
                return false;
            }

            indexMap = CreateSubjectIndexMap(subjectLayout);

            return true;
        }

        /// <summary>
        /// The main slot keeps its old index and teacher when it exists. A sub-subject with no
        /// existing slot gets a null OldIndex and an empty teacher, so no data moves into it.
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
                reusedSubSubjectSlots.TryGetValue(subSubjectName, out var reusedSubSubjectSlot);
                subjectLayout.Add(new SubjectLayoutSlot
                {
                    OldIndex = reusedSubSubjectSlot?.OldIndex,
                    Name = subSubjectName,
                    TeacherName = reusedSubSubjectSlot?.TeacherName ?? string.Empty
                });
            }
        }

        /// <summary>
        /// Teacher names are trimmed with the same helper as subject names. Blank slots are
        /// omitted, so a slot's position in the list can differ from its OldIndex.
        /// </summary>
        private List<SubjectSlotSnapshot> GetSubjectSlotSnapshots()
        {
            var snapshots = new List<SubjectSlotSnapshot>();
            for (var index = 0; index < MaximumSubjectCount; index++)
            {
                var name = NormalizeSubjectName(GetSubjectName(index));
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                snapshots.Add(new SubjectSlotSnapshot
                {
                    OldIndex = index,
                    Name = name,
                    TeacherName = NormalizeSubjectName(GetSubjectTeacherName(index))
                });
            }

            return snapshots;
        }

        private static SubjectLayoutSlot CreateSubjectLayoutSlot(SubjectSlotSnapshot slot)
        {
            return new SubjectLayoutSlot
            {
                OldIndex = slot.OldIndex,
                Name = slot.Name,
                TeacherName = slot.TeacherName
            };
        }

        /// <summary>
        /// Slots with a null or out-of-range OldIndex get no entry. If an old index appears twice,
        /// the first new position wins.
        /// </summary>
        private static Dictionary<int, int> CreateSubjectIndexMap(IReadOnlyList<SubjectLayoutSlot> subjectLayout)
        {
            var indexMap = new Dictionary<int, int>();
            for (var newIndex = 0; newIndex < subjectLayout.Count; newIndex++)
            {
                var oldIndex = subjectLayout[newIndex].OldIndex;
                if (oldIndex is >= 0 and < MaximumSubjectCount && !indexMap.ContainsKey(oldIndex.Value))
                {
                    indexMap[oldIndex.Value] = newIndex;
                }
            }

            return indexMap;
        }

        /// <summary>
        /// Remaps the data before rewriting the names. Every slot past the end of the layout is
        /// cleared, and any old index absent from indexMap loses its grades, highlights and
        /// uploaded state.
        /// </summary>
        private void ApplySubjectLayout(IReadOnlyList<SubjectLayoutSlot> subjectLayout, IReadOnlyDictionary<int, int> indexMap)
        {
            foreach (var student in Students)
            {
                RemapClassRankingSubjectValues(student, indexMap);
            }

            RemapUploadedSubjectStates(indexMap);

            for (var index = 0; index < MaximumSubjectCount; index++)
            {
                var slot = index < subjectLayout.Count ? subjectLayout[index] : null;
                SetSubjectName(index, slot?.Name ?? string.Empty);
                SetSubjectTeacherName(index, slot?.TeacherName ?? string.Empty);
            }
        }

        /// <summary>
        /// Moves the main index of every other group through the map and places its sub-subjects
        /// right after it, since StartIndex becomes main + 1. A group whose main index is not in
        /// the map is removed. The loop runs over a copy because the collection is modified during
        /// iteration, and the group being replaced is left untouched.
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

                if (!indexMap.TryGetValue(definition.MainSubjectIndex, out var newMainSubjectIndex))
                {
                    IntegratedSubjects.Remove(definition);
                    continue;
                }

                definition.MainSubjectIndex = newMainSubjectIndex;
                definition.StartIndex = newMainSubjectIndex + 1;
            }
        }

        /// <summary>
        /// The same map is applied to each of the five views so their per-subject upload state
        /// stays aligned with the new columns.
        /// </summary>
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
        /// A snapshot is taken before padding to MaximumSubjectCount with nulls, and every slot is
        /// then overwritten in place. Values without a mapping become null. For example, [90, 85,
        /// 88] with map {0→0, 2→1} becomes [90, 88, null, ...]. Entries beyond MaximumSubjectCount
        /// are not touched.
        /// </summary>
        private static void RemapQuarterSubjectValues(ObservableCollection<double?> grades, IReadOnlyDictionary<int, int> indexMap)
        {
            var valuesByOldIndex = grades.ToList();
            while (grades.Count < MaximumSubjectCount)
            {
                grades.Add(null);
            }

            var remappedValues = new double?[MaximumSubjectCount];
            foreach (var mapping in indexMap)
            {
                if (mapping.Key >= 0
                    && mapping.Key < valuesByOldIndex.Count
                    && mapping.Value >= 0
                    && mapping.Value < MaximumSubjectCount)
                {
                    remappedValues[mapping.Value] = valuesByOldIndex[mapping.Key];
                }
            }

            for (var index = 0; index < MaximumSubjectCount; index++)
            {
                grades[index] = remappedValues[index];
            }
        }

        /// <summary>
        /// Works in two phases because a dictionary cannot be modified while it is being
        /// enumerated. The remapped entries are also collected separately, so a new key cannot
        /// overwrite an old key that has not been read yet. Every parsed key is removed, and only
        /// keys whose index is in the map are added back, in the same format. For example, with map
        /// {2→0}, "Q2_S3" becomes "Q2_S1" and "Q2_2" becomes "Q2_0".
        /// </summary>
        private static void RemapSubjectHighlightKeys(Student student, IReadOnlyDictionary<int, int> indexMap)
        {
            var keysToRemove = new List<string>();
            var remappedHighlights = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

            foreach (var highlight in student.HighlightedCells)
            {
                // Keys that are not quarter subject keys, such as those with other prefixes, are
                // left in place unchanged.
                if (!TryParseClassRankingSubjectHighlightKey(highlight.Key, out var quarterPrefix, out var oldIndex, out var usesOneBasedSubjectKey))
                {
                    continue;
                }

                keysToRemove.Add(highlight.Key);
                if (!indexMap.TryGetValue(oldIndex, out var newIndex))
                {
                    continue;
                }

                var remappedKey = usesOneBasedSubjectKey
                    ? $"{quarterPrefix}_S{newIndex + 1}"
                    : $"{quarterPrefix}_{newIndex}";
                remappedHighlights[remappedKey] = highlight.Value;
            }

            foreach (var key in keysToRemove)
            {
                student.HighlightedCells.Remove(key);
            }

            foreach (var remappedHighlight in remappedHighlights)
            {
                student.HighlightedCells[remappedHighlight.Key] = remappedHighlight.Value;
            }
        }

        /// <summary>
        /// Splits at the first underscore and requires a Q1 to Q4 prefix, ignoring case. The prefix
        /// keeps its original casing for the rebuilt key. A suffix of "S&lt;n&gt;" is read as
        /// one-based, and a plain integer as zero-based. For example, "q3_S5" gives index 4 with
        /// one-based true, and "Final_3" is rejected.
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
            // Rejects keys whose underscore is missing, first ("_3") or last ("Q1_"), so both the
            // prefix and the suffix are non-empty.
            if (separatorIndex <= 0 || separatorIndex >= key.Length - 1)
            {
                return false;
            }

            quarterPrefix = key[..separatorIndex];
            if (!string.Equals(quarterPrefix, "Q1", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(quarterPrefix, "Q2", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(quarterPrefix, "Q3", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(quarterPrefix, "Q4", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var suffix = key[(separatorIndex + 1)..];
            // Only an uppercase 'S' marks the one-based form. "Q1_s3" then fails the integer parse
            // below and is rejected.
            if (suffix.Length > 1
                && suffix[0] == 'S'
                && int.TryParse(suffix[1..], out var oneBasedSubjectIndex))
            {
                subjectIndex = oneBasedSubjectIndex - 1;
                usesOneBasedSubjectKey = true;
                return subjectIndex is >= 0 and < MaximumSubjectCount;
            }

            if (int.TryParse(suffix, out var zeroBasedSubjectIndex))
            {
                subjectIndex = zeroBasedSubjectIndex;
                return subjectIndex is >= 0 and < MaximumSubjectCount;
            }

            return false;
        }

        /// <summary>
        /// Yields the group's trimmed, non-blank names, main subject first, for the name-conflict
        /// check.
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
        /// Collects the main index and the range StartIndex..StartIndex+count-1, skipping any index
        /// out of range. For example, main 3, StartIndex 4 and two sub-subjects give {3, 4, 5}.
        /// </summary>
        private static HashSet<int> GetIntegratedDefinitionIndexes(IntegratedSubjectDefinition definition)
        {
            var indexes = new HashSet<int>();
            if (definition.MainSubjectIndex is >= 0 and < MaximumSubjectCount)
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
        /// Trims both names and compares them ordinally, ignoring case.
        /// </summary>
        private static bool SubjectNamesEqual(string left, string right)
        {
            return string.Equals(NormalizeSubjectName(left), NormalizeSubjectName(right), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only the first VisibleIntegratedSubSubjectCount rows count, so text in hidden rows is
        /// ignored. Names are trimmed and blanks dropped, so the list can be shorter than the
        /// visible count.
        /// </summary>
        private List<string> GetIntegratedSubSubjectNames()
        {
            return new[]
                {
                    NormalizeSubjectName(IntegratedSubSubject1Name),
                    NormalizeSubjectName(IntegratedSubSubject2Name),
                    NormalizeSubjectName(IntegratedSubSubject3Name),
                    NormalizeSubjectName(IntegratedSubSubject4Name),
                    NormalizeSubjectName(IntegratedSubSubject5Name),
                    NormalizeSubjectName(IntegratedSubSubject6Name),
                    NormalizeSubjectName(IntegratedSubSubject7Name),
                    NormalizeSubjectName(IntegratedSubSubject8Name)
                }
                .Take(VisibleIntegratedSubSubjectCount)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .ToList();
        }

        /// <summary>
        /// Maps a zero-based slot index to its numbered property. Any other index reads as an empty
        /// name, which callers treat as a blank slot.
        /// </summary>
        private string GetSubjectName(int subjectIndex)
        {
            return subjectIndex switch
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
        }

        /// <summary>
        /// Same mapping as GetSubjectName, for the teacher properties.
        /// </summary>
        private string GetSubjectTeacherName(int subjectIndex)
        {
            return subjectIndex switch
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
        }

        /// <summary>
        /// An index outside 0-19 is ignored, so writes past the last slot have no effect.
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

        private void SetSubjectTeacherName(int subjectIndex, string value)
        {
            switch (subjectIndex)
            {
                case 0: Subject1TeacherName = value; break;
                case 1: Subject2TeacherName = value; break;
                case 2: Subject3TeacherName = value; break;
                case 3: Subject4TeacherName = value; break;
                case 4: Subject5TeacherName = value; break;
                case 5: Subject6TeacherName = value; break;
                case 6: Subject7TeacherName = value; break;
                case 7: Subject8TeacherName = value; break;
                case 8: Subject9TeacherName = value; break;
                case 9: Subject10TeacherName = value; break;
                case 10: Subject11TeacherName = value; break;
                case 11: Subject12TeacherName = value; break;
                case 12: Subject13TeacherName = value; break;
                case 13: Subject14TeacherName = value; break;
                case 14: Subject15TeacherName = value; break;
                case 15: Subject16TeacherName = value; break;
                case 16: Subject17TeacherName = value; break;
                case 17: Subject18TeacherName = value; break;
                case 18: Subject19TeacherName = value; break;
                case 19: Subject20TeacherName = value; break;
            }
        }

        private static string NormalizeSubjectName(string? subjectName)
        {
            return (subjectName ?? string.Empty).Trim();
        }

        /// <summary>
        /// A blank name, or one equal to the legacy default (ignoring case), is replaced by the
        /// current default. Otherwise the trimmed name is kept.
        /// </summary>
        private static string NormalizeClassRecordComponentName(string? componentName, string defaultName, string legacyDefaultName)
        {
            var normalized = NormalizeSubjectName(componentName);
            return string.IsNullOrWhiteSpace(normalized) || string.Equals(normalized, legacyDefaultName, StringComparison.OrdinalIgnoreCase)
                ? defaultName
                : normalized;
        }

        /// <summary>
        /// Unparseable text becomes empty. Otherwise the value is rounded to two decimals, with
        /// midpoints away from zero, and written with the invariant culture without trailing zeros.
        /// For example, a parsed 33.333 gives "33.33" and 50.0 gives "50".
        /// </summary>
        private static string NormalizeClassRecordPercentageText(string? percentageText)
        {
            if (!TryParsePercentageValue(percentageText, out var percentage))
            {
                return string.Empty;
            }

            return Math.Round(percentage, 2, MidpointRounding.AwayFromZero).ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Each of the five quarter indexes has its own color, and any other index falls back to
        /// the default.
        /// </summary>
        private string GetQuarterPrimaryColor()
        {
            return SelectedQuarterIndex switch
            {
                0 => "#1E6D78",
                1 => "#2A6F97",
                2 => "#6C4DE6",
                3 => "#D97706",
                4 => "#2F855A",
                _ => "#1F5C67"
            };
        }
    }
}
