/*
 * Keeps the question banks, chosen-box progress and picker settings for the recitation window in
 * three JSON files under storageDirectory, and maps the selected class and term to the key each
 * bank is filed under. LoadQuestions fills questionsByClass from disk, LoadCurrentClassQuestions
 * turns the current key's list into numbered OralRecitationBox items, and SaveQuestions writes the
 * whole dictionary back with the current bank replaced. Chosen boxes are kept per key as 1-based
 * box numbers and are also persisted as question IDs, so LoadSelectedBoxState must run after
 * LoadQuestions to turn IDs back into positions. Every write goes through WriteStoreAtomically,
 * and a failed read of the question file blocks all later question saves.
 */
using System.Collections.ObjectModel;
using System.IO;
using CyreDor.QuizBee;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using CyreDor.Application.Services;
using CyreDor.Application.ViewModels;

namespace CyreDor.UI.Views;

public partial class OralRecitationWindow
{
    /// <summary>
    /// Shared serializer options for every store file read and written here; indented output keeps
    /// the JSON files readable by hand.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    /// <summary>
    /// Bank for the current class and term as displayed boxes; each box's Number is its 1-based
    /// position in the stored list, and that position is what chosen-box numbers refer to.
    /// </summary>
    private readonly ObservableCollection<OralRecitationBox> allQuestions = [];
    /// <summary>
    /// Boxes of allQuestions not yet chosen, kept in Number order by
    /// ApplySelectedBoxStateForCurrentClass; picking a student and choosing a box both require at
    /// least one.
    /// </summary>
    private readonly ObservableCollection<OralRecitationBox> availableBoxes = [];
    /// <summary>
    /// Every bank read from or to be written to the question file, keyed by activity key (the class
    /// alone for Term 1, "Term N::class" otherwise) and compared case-insensitively.
    /// </summary>
    private readonly Dictionary<string, List<StoredOralRecitationQuestion>> questionsByClass = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Chosen box numbers per activity key; a missing or empty set means every box is available.
    /// </summary>
    private readonly Dictionary<string, HashSet<int>> selectedBoxNumbersByClass = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set when the question file exists but could not be read or parsed; SaveQuestions then
    /// refuses to write, so the unreadable file is left as it was.
    /// </summary>
    private bool questionStoreLoadFailed;

    /// <summary>
    /// Rebuilds allQuestions from the stored list for the current activity key and refreshes the
    /// copy-target list. It does not touch availableBoxes, so callers apply the chosen-box state
    /// afterwards.
    /// </summary>
    private void LoadCurrentClassQuestions()
    {
        allQuestions.Clear();
        if (questionsByClass.TryGetValue(GetCurrentActivityKey(), out var questions))
        {
            foreach (var question in questions)
            {
                // Numbers come from position, not from stored data: the third stored question
                // always becomes box 3, while its Id is carried over so results and saved
                // selections can still find it.
                allQuestions.Add(new OralRecitationBox(allQuestions.Count + 1, question.Question, question.Answer, question.Id));
            }
        }
        // Copy targets are the other classes, one entry per normalized name, with the first option
        // kept when two names normalize alike. The term is not chosen here; copies go to the
        // target class's bank for the current term.
        CopyTargetComboBox.ItemsSource = classOptions
            .Where(option => !string.Equals(NormalizeClassKey(option.ClassName), GetCurrentClassKey(), StringComparison.OrdinalIgnoreCase))
            .GroupBy(option => NormalizeClassKey(option.ClassName), StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();
        // Clears any previous choice, so a copy needs a fresh destination after each class or term
        // change.
        CopyTargetComboBox.SelectedIndex = -1;
    }

    private void OnCopyQuestionsClick(object sender, RoutedEventArgs e)
    {
        ActivatePresentationHeaderOwner();
        // A copy needs a non-empty bank and a chosen class; nothing is written otherwise.
        if (allQuestions.Count == 0 || CopyTargetComboBox.SelectedItem is not RandomPickerClassOption target)
        {
            AppMessageBox.Show("Add questions and select a destination class first.", "Copy Questions", MessageBoxImage.Warning);
            return;
        }
        // Builds the target key with the current term, so copying while Term 2 is selected writes
        // into the target class's Term 2 bank.
        var targetKey = GetClassTermKey(target.ClassName, GetCurrentTermKey());
        if (!questionsByClass.TryGetValue(targetKey, out var targetQuestions))
        {
            targetQuestions = [];
            questionsByClass[targetKey] = targetQuestions;
        }
        // Copies in box order without setting an Id, so each copy gets a fresh Id from
        // StoredOralRecitationQuestion's initializer and stays separate from its source question.
        var copiedQuestions = allQuestions
            .OrderBy(box => box.Number)
            .Select(box => new StoredOralRecitationQuestion { Question = box.Question, Answer = box.Answer })
            .ToList();
        // Copied questions take the numbers after the target's current count, so any chosen number
        // above that count is dropped first; otherwise they would open as already chosen. Example:
        // the target has 3 questions and chosen {2, 5}; 5 is removed and the copies become boxes 4
        // onward, all available.
        GetSelectedBoxSet(targetKey).RemoveWhere(number => number > targetQuestions.Count);
        // Appends to the stored list in place, keeping the target's existing questions and their
        // numbering.
        targetQuestions.AddRange(copiedQuestions);
        // SaveQuestions writes the whole dictionary, which already holds the extended target list;
        // the chosen-box file is saved only after that succeeds, so the two files agree.
        if (SaveQuestions())
        {
            SaveSelectedBoxState();
            AppMessageBox.Show($"Copied {copiedQuestions.Count} questions and answers to {target.ClassName} ({GetCurrentTermKey()}). Existing questions were kept.",
                "Questions Copied", MessageBoxImage.Information);
        }
    }

    private void LoadQuestions()
    {
        // Reset first, so an earlier failure does not block saving after a later successful load.
        questionStoreLoadFailed = false;
        // No file yet counts as an empty store, not a failure, so saving stays allowed.
        if (!File.Exists(StoreFilePath))
        {
            return;
        }

        try
        {
            var json = File.ReadAllText(StoreFilePath);
            using var document = JsonDocument.Parse(json);
            // IDs count as persisted only for the class-keyed object format in which every
            // question of every class has a non-blank string Id; an array root makes this false.
            // SaveSelectedBoxState writes question IDs only while this is true.
            questionIdsPersisted = document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.EnumerateObject().All(classEntry =>
                    classEntry.Value.ValueKind == JsonValueKind.Array
                    && classEntry.Value.EnumerateArray().All(question =>
                        question.ValueKind == JsonValueKind.Object
                        && question.TryGetProperty("Id", out var questionId)
                        && questionId.ValueKind == JsonValueKind.String
                        && !string.IsNullOrWhiteSpace(questionId.GetString())));
            // An array root is a single list without class keys. Each distinct class gets its own
            // Deserialize call, so every class receives a separate list and edits to one bank
            // never change another.
            var loaded = document.RootElement.ValueKind == JsonValueKind.Array
                // Legacy data predates classes and is copied to every picker class, if any exist.
                ? classOptions.Count > 0
                    ? classOptions.Select(option => NormalizeClassKey(option.ClassName)).Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToDictionary(key => key, _ => JsonSerializer.Deserialize<List<StoredOralRecitationQuestion>>(json, JsonOptions)
                            ?? [])
                    : new Dictionary<string, List<StoredOralRecitationQuestion>> { ["Default Class"] = JsonSerializer.Deserialize<List<StoredOralRecitationQuestion>>(json, JsonOptions)
                        ?? [] }
                : JsonSerializer.Deserialize<Dictionary<string, List<StoredOralRecitationQuestion>>>(json, JsonOptions)
                    ?? [];
            // Keys are normalized, so two stored keys that normalize to the same text leave only
            // the later one in the dictionary.
            foreach (var (classKey, questions) in loaded)
            {
                // Drops null entries and blank questions, trims the text, turns a missing answer
                // into empty text and gives a fresh Id to any question without one.
                questionsByClass[NormalizeClassKey(classKey)] = (questions ?? [])
                    .Where(item => item is not null && !string.IsNullOrWhiteSpace(item.Question))
                    .Select(item => new StoredOralRecitationQuestion
                    {
                        Id = string.IsNullOrWhiteSpace(item.Id) ? Guid.NewGuid().ToString("N") : item.Id,
                        Question = item.Question.Trim(),
                        Answer = item.Answer?.Trim() ?? string.Empty
                    }).ToList();
            }
        }
        catch
        {
            // Any read or parse failure leaves no banks in memory and marks the store as failed,
            // so nothing in this window overwrites the file.
            questionsByClass.Clear();
            questionIdsPersisted = false;
            questionStoreLoadFailed = true;
            AppMessageBox.Show("Saved questions could not be read. The question file will not be changed in this window.", "Questions Not Loaded", MessageBoxImage.Warning);
        }
    }

    private bool SaveQuestions()
    {
        // Keeps a store that could not be read from being replaced by the partial data held in
        // memory; the message tells the teacher that changes live only in this window.
        if (questionStoreLoadFailed)
        {
            AppMessageBox.Show("Questions could not be saved because the saved question file could not be read. They are available in this window, but may be lost when it closes.", "Questions Not Saved", MessageBoxImage.Warning);
            return false;
        }
        try
        {
            // Snapshot of the displayed bank in box order, keeping each box's Id so saved results
            // and chosen-box IDs still match after the write.
            var questions = allQuestions
                .OrderBy(item => item.Number)
                .Select(item => new StoredOralRecitationQuestion
                {
                    Id = item.Id,
                    Question = item.Question,
                    Answer = item.Answer
                })
                .ToList();
            // Writes a copy of the dictionary with the current bank substituted; questionsByClass
            // itself changes only after the write succeeds, so a failed save leaves memory
            // matching the file.
            var data = new Dictionary<string, List<StoredOralRecitationQuestion>>(questionsByClass, StringComparer.OrdinalIgnoreCase)
            {
                [GetCurrentActivityKey()] = questions
            };
            WriteStoreAtomically(StoreFilePath,
                JsonSerializer.Serialize(data, JsonOptions));
            questionsByClass[GetCurrentActivityKey()] = questions;
            // After a successful write every stored question has an Id, so chosen boxes may from
            // now on be saved by Id as well as by number.
            questionIdsPersisted = true;
            return true;
        }
        catch
        {
            AppMessageBox.Show("Questions could not be saved. They are available in this window, but may be lost when it closes.", "Questions Not Saved", MessageBoxImage.Warning);
            return false;
        }
    }

    private void LoadSelectedBoxState()
    {
        // Cleared first, so a missing or unreadable file leaves no selections from an earlier
        // load.
        selectedBoxNumbersByClass.Clear();
        if (!File.Exists(SelectedBoxesStoreFilePath))
        {
            return;
        }
        try
        {
            var loaded = JsonSerializer.Deserialize<List<StoredOralRecitationClassState>>(File.ReadAllText(SelectedBoxesStoreFilePath), JsonOptions)
                         ?? [];
            foreach (var state in loaded)
            {
                var classKey = NormalizeClassKey(state.ClassKey);
                // Question IDs win when the entry has them: each Id maps to its 1-based position
                // in the stored bank, e.g. bank [a, b, c] with IDs ["c"] gives {3}, and IDs no
                // longer in the bank drop out. Without IDs the stored numbers are used, keeping
                // only positive ones. This needs questionsByClass loaded already.
                var numbers = state.SelectedQuestionIds is not null
                    ? (questionsByClass.TryGetValue(classKey, out var questions)
                        ? questions.Select((question, index) => (question.Id, Number: index + 1))
                            .Where(question => state.SelectedQuestionIds.Contains(question.Id))
                            .Select(question => question.Number).ToHashSet()
                        : [])
                    : (state.SelectedBoxNumbers ?? []).Where(number => number > 0).ToHashSet();
                // Empty sets and blank keys are not stored, which matches how GetSelectedBoxSet
                // treats a missing key.
                if (!string.IsNullOrWhiteSpace(classKey) && numbers.Count > 0)
                {
                    selectedBoxNumbersByClass[classKey] = numbers;
                }
            }
        }
        catch
        {
            // An unreadable selections file means every box starts available.
            selectedBoxNumbersByClass.Clear();
        }
    }

    private bool SaveSelectedBoxState()
    {
        try
        {
            // Writes one entry per non-empty key in key order with the numbers and, when IDs are
            // persisted and the key has a stored bank, the Ids of those boxes; numbers outside the
            // bank are left out of the Id list. Returns false on failure without a message,
            // leaving the reaction to the caller.
            var alreadySelected = selectedBoxNumbersByClass
                .Where(pair => !string.IsNullOrWhiteSpace(pair.Key) && pair.Value.Count > 0)
                .OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
                .Select(pair => new StoredOralRecitationClassState
                {
                    ClassKey = pair.Key,
                    SelectedBoxNumbers = pair.Value.OrderBy(number => number).ToList(),
                    SelectedQuestionIds = questionIdsPersisted
                        && questionsByClass.TryGetValue(pair.Key, out var savedQuestions)
                        ? pair.Value.Where(number => number > 0 && number <= savedQuestions.Count)
                            .Select(number => savedQuestions[number - 1].Id).Distinct(StringComparer.Ordinal).ToList()
                        : null
                })
                .ToList();
            WriteStoreAtomically(SelectedBoxesStoreFilePath,
                JsonSerializer.Serialize(alreadySelected, JsonOptions));
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static void WriteStoreAtomically(string path, string json)
    {
        // Creates the storage directory on first write; the path is expected to contain a
        // directory part.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A random suffix gives each write its own temporary file, so two writes to the same store
        // never share one.
        var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // CreateNew fails rather than reuse an existing file, and FileShare.None blocks other
            // access while the content is written.
            using (var stream = new FileStream(temporaryPath, FileMode.CreateNew,
                FileAccess.Write, FileShare.None))
            {
                stream.Write(Encoding.UTF8.GetBytes(json));
                // Flush(true) pushes the bytes to disk before the move, so the store is never
                // replaced by a file whose content is still unwritten.
                stream.Flush(true);
            }
            // Replaces the store in one move, so readers see either the old file or the new one.
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists and File.Delete does
            // nothing; after a failure it removes the partial file.
            File.Delete(temporaryPath);
        }
    }

    private sealed class StoredOralRecitationQuestion
    {
        /// <summary>
        /// Questions get an Id here when none is set, which copied questions depend on.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Question { get; set; } = string.Empty;
        public string Answer { get; set; } = string.Empty;
    }

    private sealed class StoredOralRecitationClassState
    {
        public string ClassKey { get; set; } = string.Empty;
        public List<int> SelectedBoxNumbers { get; set; } = [];
        /// <summary>
        /// Null means the entry has no Id list and its numbers are used; an empty list means none
        /// of the bank's questions are chosen.
        /// </summary>
        public List<string>? SelectedQuestionIds { get; set; }
    }

    private HashSet<int> GetSelectedBoxSet(string classKey)
    {
        // Normalizes the key and stores a new empty set on first use, so callers can add to or
        // clear the returned set in place and have it saved later.
        classKey = NormalizeClassKey(classKey);
        if (!selectedBoxNumbersByClass.TryGetValue(classKey, out var selectedBoxes))
        {
            selectedBoxes = [];
            selectedBoxNumbersByClass[classKey] = selectedBoxes;
        }
        return selectedBoxes;
    }
    private string GetCurrentClassKey()
    {
        // With no class selected the key is "Default Class", the same key NormalizeClassKey gives
        // for a blank name.
        return ClassSelectorComboBox.SelectedItem is RandomPickerClassOption option
            ? NormalizeClassKey(option.ClassName)
            : "Default Class";
    }

    private string GetCurrentTermKey()
    {
        return NormalizeTermKey(TermSelectorComboBox.SelectedItem as string);
    }

    private string GetCurrentActivityKey() => GetClassTermKey(GetCurrentClassKey(), GetCurrentTermKey());

    private static string GetClassTermKey(string classKey, string termKey)
    {
        var normalizedClassKey = NormalizeClassKey(classKey);
        var normalizedTermKey = NormalizeTermKey(termKey);
        // Term 1 retains the pre-Term storage key so questions saved earlier remain available.
        return normalizedTermKey == "Term 1" ? normalizedClassKey : $"{normalizedTermKey}::{normalizedClassKey}";
    }

    /// <summary>
    /// Matches trimmed input case-insensitively against the three term names and returns the
    /// canonical spelling; null or unknown input becomes "Term 1".
    /// </summary>
    private static string NormalizeTermKey(string? value) => RecitationTermOptions.FirstOrDefault(term =>
        string.Equals(term, value?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? "Term 1";

    private sealed class StoredOralRecitationSettings
    {
        public string LastSelectedTermKey { get; set; } = "Term 1";
        public bool AllowRepeatPicks { get; set; }
    }

    /// <summary>
    /// A missing file makes ReadAllText throw, which is caught, so defaults are used both when no
    /// settings exist and when they cannot be read.
    /// </summary>
    private StoredOralRecitationSettings LoadSettings()
    {
        try
        {
            return JsonSerializer.Deserialize<StoredOralRecitationSettings>(File.ReadAllText(SettingsStoreFilePath), JsonOptions)
                ?? new StoredOralRecitationSettings();
        }
        catch
        {
            return new StoredOralRecitationSettings();
        }
    }

    private string LoadSelectedTermKey() => NormalizeTermKey(LoadSettings().LastSelectedTermKey);

    private void SaveSelectedTermKey()
    {
        SaveSettings();
    }

    private void SaveSettings()
    {
        try
        {
            // Term and repeat option are always written together, so saving either preference
            // keeps the other.
            WriteStoreAtomically(SettingsStoreFilePath, JsonSerializer.Serialize(new StoredOralRecitationSettings
            {
                LastSelectedTermKey = GetCurrentTermKey(),
                AllowRepeatPicks = allowRepeatPicks
            }, JsonOptions));
        }
        catch
        {
            // Presentation preferences must never interrupt recitation. The next session uses the
            // previously stored preference until this write can be retried.
        }
    }

    private static string NormalizeClassKey(string? value)
    {
        // Splitting with a null separator splits on whitespace, so runs of spaces, tabs or line
        // breaks collapse to one space, e.g. "  Grade   7 " becomes "Grade 7"; a blank result
        // becomes "Default Class".
        var normalized = string.Join(" ", (value ?? string.Empty).Split(default(char[])!, StringSplitOptions.RemoveEmptyEntries));
        return string.IsNullOrWhiteSpace(normalized) ? "Default Class" : normalized.Trim();
    }

    private static bool IsInteractiveSource(object source)
    {
        // Walks from the event source up the visual tree and reports whether any ancestor is a
        // button, text box, scroll bar, combo box or list box; window dragging and the Space
        // shortcut use this to stay out of those controls.
        for (DependencyObject? current = source as DependencyObject; current is not null; current = System.Windows.Media.VisualTreeHelper.GetParent(current))
        {
            if (current is ButtonBase or TextBox or ScrollBar or ComboBox or ListBox)
            {
                return true;
            }
        }
        return false;
    }

    private static bool IsTextInputSource(object source)
    {
        // Same upward walk, but only text boxes count.
        for (DependencyObject? current = source as DependencyObject; current is not null; current = System.Windows.Media.VisualTreeHelper.GetParent(current))
        {
            if (current is TextBox)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The question bank, chosen boxes and settings live in separate JSON files beside the results
    /// file, all under storageDirectory.
    /// </summary>
    private string StoreFilePath => Path.Combine(storageDirectory, "oral-recitation-questions.json");

    private string SelectedBoxesStoreFilePath => Path.Combine(storageDirectory, "oral-recitation-selected-boxes.json");

    private string SettingsStoreFilePath => Path.Combine(storageDirectory, "oral-recitation-settings.json");
}
