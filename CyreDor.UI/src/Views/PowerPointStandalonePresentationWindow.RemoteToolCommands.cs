/*
 * Builds the state snapshots a remote control reads and applies the commands it sends for the
 * classroom tools on the presentation window: random picker, timer, point slideshow, oral
 * recitation and Treasure Hunting. Classes are exchanged as positions in the list from
 * GetRemoteClasses, so the state getters and the command handlers must both rebuild that list the
 * same way for an index to mean the same class. ApplyPresentationToolCommand routes each action by
 * its prefix. A handler returns false for an action it does not know and throws
 * InvalidOperationException with a readable message when a command cannot be carried out. Tools
 * are opened on the display from GetRemoteToolDisplay, and later commands act only on the
 * controlled window while it is visible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using WpfVisualTreeHelper = System.Windows.Media.VisualTreeHelper;
using CyreDor.Application.Services;
using CyreDor.Application.ViewModels;
using CyreDor.UI.Services;
using Microsoft.Win32;

namespace CyreDor.UI.Views;

public partial class PowerPointStandalonePresentationWindow : Window
{
    /// <summary>
    /// Reports the oral recitation window as an anonymous version-1 object. When the window is
    /// closed or hidden, every field falls back to false, 0, an empty value or null, the term to 1
    /// and the class index to -1.
    /// </summary>
    private object GetPresentationRemoteOralState()
    {
        // A window that is still referenced but no longer visible is treated as closed, so the
        // remote never sees state from a hidden window.
        var window = controlledOralRecitationWindow is { IsVisible: true } ? controlledOralRecitationWindow : null;
        // The term is 3 for "Term 3" and 2 for "Term 2"; any other key, including null, gives 1.
        // wrongCount is derived rather than read: 7 results with 5 correct gives 2.
        return new
        {
            version = 1,
            pickerOpen = window is not null,
            isPickerRunning = window?.IsPresentationPickerRunning == true,
            classIndex = GetRemoteClassIndex(window?.PresentationRecitationClass),
            term = window?.PresentationPickerTermKey == "Term 3" ? 3 : window?.PresentationPickerTermKey == "Term 2" ? 2 : 1,
            studentName = RemoteOralText(window?.PresentationPickerStudentName, 400),
            studentKey = window?.PresentationRecitationStudentKey ?? string.Empty,
            remainingText = RemoteOralText(window?.PresentationPickerRemainingText, 200),
            pickerStatus = RemoteOralText(window?.PresentationPickerStatus, 500),
            canSpin = window?.CanPickPresentationStudent == true,
            canResetPicker = window?.CanResetPresentationPicker == true,
            canChooseBox = window?.CanChoosePresentationQuestion == true,
            canRevealAnswer = window?.CanRevealPresentationAnswer == true,
            canMarkAnswer = window?.CanMarkPresentationAnswer == true,
            totalBoxes = window?.PresentationQuestionCount ?? 0,
            remainingBoxes = window?.PresentationRemainingQuestionCount ?? 0,
            availableBoxes = window?.PresentationAvailableBoxes ?? Array.Empty<int>(),
            questionId = window?.PresentationQuestionId,
            questionNumber = window?.PresentationQuestionNumber,
            question = RemoteOralText(window?.PresentationQuestion, 800),
            answer = RemoteOralText(window?.PresentationAnswer, 800),
            answerVisible = window?.IsPresentationAnswerVisible == true,
            recordedResult = window?.PresentationRecordedResult,
            resultCount = window?.PresentationResultCount ?? 0,
            correctCount = window?.PresentationCorrectCount ?? 0,
            wrongCount = (window?.PresentationResultCount ?? 0) - (window?.PresentationCorrectCount ?? 0)
        };
    }

    /// <summary>
    /// Handles oral_ actions. Opening needs a class index and a term. Every other action needs the
    /// oral window to be visible already.
    /// </summary>
    private bool ApplyPresentationOralCommand(CyreDor.Application.Services.PresentationRemoteCommand command)
    {
        // Local guard shared by every non-open case, so each case fails with the same message when
        // no visible oral window is controlled.
        OralRecitationWindow Oral()
        {
            if (controlledOralRecitationWindow is not { IsVisible: true } window)
                throw new InvalidOperationException("Open oral recitation first.");
            return window;
        }
        // Substitutes empty options so the property reads below cannot dereference null. A missing
        // ClassIndex then becomes -1, which ElementAtOrDefault turns into null and then into the
        // exception.
        var value = command.Options ?? new CyreDor.Application.Services.PresentationRemoteOptions();
        switch (command.Action)
        {
            case "oral_open":
                // ClassIndex is a position in GetRemoteClasses, the same list whose indices the
                // state getters report.
                var optionClass = GetRemoteClasses().ElementAtOrDefault(value.ClassIndex ?? -1)
                    ?? throw new InvalidOperationException("Choose an available Windows class.");
                var display = GetRemoteToolDisplay();
                var window = display.OpenOralRecitationOnThisDisplay(optionClass.ClassName, true);
                // Term must be supplied, because reading Value on an empty nullable throws
                // InvalidOperationException.
                window.SetPresentationRecitationContext(optionClass, value.Term!.Value);
                // Later oral_ commands find the window through controlledOralRecitationWindow, so
                // the newly opened window is handed to the controller attachment here.
                AttachOralRecitationController(window);
                break;
            case "oral_pick":
                var pickWindow = Oral();
                // Checking the window's own CanPick flag first makes the remote get an explanation
                // instead of a silent no-op. Reset uses the same pattern below.
                if (!pickWindow.CanPickPresentationStudent)
                    throw new InvalidOperationException("No learner or question is available. Check the current recitation.");
                pickWindow.PickPresentationStudent();
                break;
            case "oral_reset_picker":
                var resetWindow = Oral();
                if (!resetWindow.CanResetPresentationPicker)
                    throw new InvalidOperationException("Wait for the picker before resetting it.");
                resetWindow.ResetPresentationPicker();
                break;
            case "oral_reset_boxes":
                Oral().ResetPresentationQuestionBoxes();
                break;
            case "oral_box":
                // BoxNumber is required. The student key the remote last saw is passed through
                // unchanged.
                Oral().ChoosePresentationQuestion(value.BoxNumber!.Value, value.StudentKey);
                break;
            case "oral_reveal":
                // The studentKey and questionId echoed by the remote are handed to the window
                // together with the action. The mark and boxes cases below do the same.
                Oral().RevealPresentationAnswer(value.StudentKey, value.QuestionId);
                break;
            case "oral_correct":
                Oral().MarkPresentationAnswer(value.StudentKey, value.QuestionId, true);
                break;
            case "oral_wrong":
                Oral().MarkPresentationAnswer(value.StudentKey, value.QuestionId, false);
                break;
            case "oral_boxes":
                Oral().ShowPresentationQuestionBoxes(value.StudentKey, value.QuestionId);
                break;
            case "oral_close":
                Oral().Close();
                break;
            // An oral_ action not listed here is reported as unhandled rather than as an error.
            default:
                return false;
        }
        return true;
    }

    /// <summary>
    /// Lists the classes the remote may choose from. Only classes with at least one non-blank
    /// student name are kept, in their original order. The list is capped by a 6000-byte budget and
    /// at 100 entries.
    /// </summary>
    private List<RandomPickerClassOption> GetRemoteClasses()
    {
        const int bluetoothPayloadLimit = 6000;
        var result = new List<RandomPickerClassOption>();
        var payloadBytes = 0;
        foreach (var option in randomPickerClassOptions.Where(option => option.StudentNames.Any(name => !string.IsNullOrWhiteSpace(name))))
        {
            // Each class costs the UTF-8 JSON size of its label, truncated to 80 characters, plus
            // 80. For example, a label that serializes to 14 bytes costs 94, so 63 such classes
            // total 5922 bytes and the 64th would reach 6016 and stop the list.
            payloadBytes += JsonSerializer.SerializeToUtf8Bytes(RemoteLabel($"{option.ClassName} - {option.SubjectName}", 80), PresentationBluetoothProtocol.Json).Length + 80;
            // The check runs before Add, so the class that overflows the budget is left out, along
            // with every class after it.
            if (payloadBytes > bluetoothPayloadLimit) break;
            if (result.Count == 100) break;
            result.Add(option);
        }
        return result;
    }

    /// <summary>
    /// Truncates to at most limit characters and turns null into an empty string. For example,
    /// "abcdef" with limit 4 becomes "abcd".
    /// </summary>
    private static string RemoteLabel(string? value, int limit = 200) => (value ?? string.Empty)[..Math.Min(value?.Length ?? 0, limit)];
    /// <summary>
    /// Matches by reference, so null or an option object that is not in the current list yields -1.
    /// </summary>
    private int GetRemoteClassIndex(RandomPickerClassOption? option) => GetRemoteClasses().FindIndex(item => ReferenceEquals(item, option));

    /// <summary>
    /// Counts the candidates GetRandomPickerCandidates still returns for the class. A null class
    /// counts 0.
    /// </summary>
    private int RemainingRemotePickerLearners(RandomPickerClassOption? option)
        => option is null ? 0 : GetRandomPickerCandidates(option.ClassName, option.StudentNames, false).Count;

    /// <summary>
    /// Builds the combined tools snapshot: the class list, picker, timer, point slideshow, oral,
    /// Bingo and Treasure sections. The Point System store is loaded once and reused for every
    /// group lookup here.
    /// </summary>
    private object GetPresentationRemoteToolsState()
    {
        var randomWindow = controlledRandomStudentOverlayWindow is { IsVisible: true } ? controlledRandomStudentOverlayWindow : null;
        var timerWindow = controlledTimerWindow is { IsVisible: true } ? controlledTimerWindow : null;
        var slideshow = controlledPointSlideshowWindow is { IsVisible: true } ? controlledPointSlideshowWindow : null;
        var groupStore = ClassPointSystemStoreService.LoadForCurrentUser();
        // The controlled group selection's term wins over the term chosen in the picker, and the
        // result is normalized before it is used as a key.
        var groupTermKey = NormalizePointSlideshowTermKey(controlledGroupSelection?.TermKey ?? selectedGroupPickerTermKey);
        // With no selected class there are no saved groups, so the history key stays empty and the
        // remaining group count is 0.
        var savedGroups = selectedRandomPickerClass is null
            ? Array.Empty<string>()
            : PresentationGroupPickerService.GetSavedGroupNames(groupStore, selectedRandomPickerClass.ClassName, groupTermKey);
        var groupHistoryKey = selectedRandomPickerClass is not null && savedGroups.Count > 0
            ? PresentationGroupPickerService.GetHistoryKey(selectedRandomPickerClass.ClassName, groupTermKey, savedGroups)
            : string.Empty;
        // Remaining groups are counted against the group history key rather than the class name,
        // so group picks are tracked apart from learner picks.
        var remainingGroups = savedGroups.Count > 0
            ? GetRandomPickerCandidates(groupHistoryKey, savedGroups, false).Count
            : 0;
        // Group counts hold one entry per term, always three, giving Term 1, 2 and 3 group totals
        // for each listed class. canSpin needs a visible, idle picker plus either saved groups in
        // group mode or a selected class otherwise.
        return new
        {
            version = 1,
            classes = GetRemoteClasses().Select((item, index) => new
            {
                index,
                label = RemoteLabel($"{item.ClassName} - {item.SubjectName}", 80),
                groupCounts = Enumerable.Range(1, 3).Select(term =>
                    PresentationGroupPickerService.GetSavedGroupNames(groupStore, item.ClassName, $"Term {term}").Count).ToArray()
            }).ToArray(),
            picker = new
            {
                pickerOpen = randomWindow is not null,
                isRunning = randomWindow?.IsSelectionRunning == true,
                resultName = RemoteLabel(randomWindow?.CurrentStudentName, 200),
                classIndex = GetRemoteClassIndex(selectedRandomPickerClass),
                allowRepeat = RandomPickerAllowRepeatCheckBox.IsChecked == true,
                isGroupSelection = randomWindow?.IsGroupSelection == true,
                mode = 1,
                term = groupTermKey == "Term 3" ? 3 : groupTermKey == "Term 2" ? 2 : 1,
                canSpin = randomWindow is { IsSelectionRunning: false } &&
                    (randomWindow.IsGroupSelection ? savedGroups.Count > 0 : selectedRandomPickerClass is not null),
                remainingCount = randomWindow?.IsGroupSelection == true ? remainingGroups : RemainingRemotePickerLearners(selectedRandomPickerClass)
            },
            timer = new
            {
                open = timerWindow is not null,
                isRunning = timerWindow?.IsPresentationTimerRunning == true,
                time = timerWindow?.PresentationDisplayTime ?? "05:00",
                statusMessage = RemoteLabel(timerWindow?.PresentationStatus, 200),
                minutes = timerWindow?.PresentationDurationMinutes ?? 5,
                seconds = timerWindow?.PresentationDurationSeconds ?? 0,
                isMusicEnabled = timerWindow?.IsPresentationMusicEnabled == true,
                isMusicAvailable = timerWindow?.IsPresentationMusicAvailable == true,
                isAlarmEnabled = timerWindow?.IsPresentationAlarmEnabled != false
            },
            points = new
            {
                open = slideshow is not null,
                isPlaying = slideshow?.IsPresentationPlaying == true,
                learnerName = RemoteLabel(slideshow?.PresentationLearnerName, 200),
                slidePosition = RemoteLabel(slideshow?.PresentationSlidePosition, 200),
                canNavigate = slideshow?.CanNavigatePresentationSlides == true,
                classIndex = GetRemoteClassIndex(selectedPointSlideshowClass),
                term = PointSlideshowTermOptions.ToList().IndexOf(GetSelectedPointSlideshowTermKey()) + 1,
                showPoints = slideshow?.IsPresentationPointsVisible != false,
                showTasks = slideshow?.IsPresentationIncompleteTasksVisible != false,
                isMusicEnabled = slideshow?.IsPresentationMusicEnabled == true,
                isMusicAvailable = slideshow?.IsPresentationMusicAvailable == true
            },
            oral = GetPresentationRemoteOralState(),
            bingo = GetPresentationRemoteBingoState(),
            treasure = GetPresentationRemoteTreasureState()
        };
    }

    /// <summary>
    /// Picks the window that should host a tool. A companion display hosts tools itself. Otherwise
    /// the companion is opened if ready, and the method throws when none exists.
    /// </summary>
    private PowerPointStandalonePresentationWindow GetRemoteToolDisplay()
    {
        if (isCompanionDisplay) return this;
        OpenCompanionDisplayIfReady(false);
        return companionDisplayWindow ?? throw new InvalidOperationException("The presentation display is not ready.");
    }

    /// <summary>
    /// Dispatches every remote tool action. Bingo and Treasure actions go straight to their own
    /// handlers. Picker, timer, points and oral actions are refused while Bingo or Treasure Hunting
    /// is visible, so only one classroom tool runs at a time.
    /// </summary>
    private bool ApplyPresentationToolCommand(CyreDor.Application.Services.PresentationRemoteCommand command)
    {
        if (command.Action.StartsWith("bingo_", StringComparison.Ordinal))
            return ApplyPresentationBingoCommand(command);
        if (command.Action.StartsWith("treasure_", StringComparison.Ordinal))
            return ApplyPresentationTreasureCommand(command);
        if (controlledBingoWindow is { IsVisible: true } && (command.Action.StartsWith("picker_", StringComparison.Ordinal) ||
            command.Action.StartsWith("timer_", StringComparison.Ordinal) ||
            command.Action.StartsWith("points_", StringComparison.Ordinal) ||
            command.Action.StartsWith("oral_", StringComparison.Ordinal)))
            throw new InvalidOperationException("Close Bingo before opening another classroom tool.");
        if (controlledTreasureWindow is { IsVisible: true } && (command.Action.StartsWith("picker_", StringComparison.Ordinal) ||
            command.Action.StartsWith("timer_", StringComparison.Ordinal) ||
            command.Action.StartsWith("points_", StringComparison.Ordinal) ||
            command.Action.StartsWith("oral_", StringComparison.Ordinal)))
            throw new InvalidOperationException("Close Treasure Hunting before opening another classroom tool.");
        if (command.Action.StartsWith("oral_", StringComparison.Ordinal))
            return ApplyPresentationOralCommand(command);
        var options = command.Options ?? new CyreDor.Application.Services.PresentationRemoteOptions();
        // Resolves the command's class index against the current remote class list. The -1 used
        // for a missing index yields null, which is turned into an exception.
        RandomPickerClassOption SelectedClass() => GetRemoteClasses().ElementAtOrDefault(options.ClassIndex ?? -1)
            ?? throw new InvalidOperationException("Choose an available Windows class.");
        // Timer() and Points() throw unless their window is visible. Each call re-checks, so a
        // case that calls one twice checks twice.
        ClassroomTimerWindow Timer()
        {
            if (controlledTimerWindow is not { IsVisible: true } timer)
                throw new InvalidOperationException("Open the timer first.");
            return timer;
        }
        ClassPointSlideshowWindow Points()
        {
            if (controlledPointSlideshowWindow is not { IsVisible: true } slideshow)
                throw new InvalidOperationException("Open the point slideshow first.");
            return slideshow;
        }
        switch (command.Action)
        {
            case "picker_open":
            {
                // Refuses to start while a selection is spinning. The display is fetched before
                // any field changes, so a display that is not ready throws with the picker
                // settings untouched.
                if (controlledRandomStudentOverlayWindow?.IsSelectionRunning == true) throw new InvalidOperationException("Wait for the current selection to finish.");
                var option = SelectedClass();
                PowerPointStandalonePresentationWindow display = GetRemoteToolDisplay();
                selectedRandomPickerClass = option;
                useGroupPicker = false;
                RandomPickerOptionsPopup.IsOpen = false;
                // The class and non-group mode are set before SelectRandomStudent is called.
                // Reading Value throws InvalidOperationException if it returns null. Item2 and
                // Item3 of the result are passed on to the display.
                var selection = SelectRandomStudent()!.Value;
                pendingGroupPick = null;
                AttachRandomStudentController(display.StartRandomStudentSelectionOnThisDisplay(
                    selection.Item2, selection.Item3, option.ClassName, option.SubjectName, false, null));
                break;
            }
            case "picker_group_open":
            {
                // Group mode needs saved groups for the class and term, checked before any setting
                // changes. Term is formatted as "Term N", so a missing Term becomes "Term ".
                if (controlledRandomStudentOverlayWindow?.IsSelectionRunning == true) throw new InvalidOperationException("Wait for the current selection to finish.");
                var option = SelectedClass();
                var term = $"Term {options.Term}";
                if (PresentationGroupPickerService.GetSavedGroupNames(ClassPointSystemStoreService.LoadForCurrentUser(), option.ClassName, term).Count == 0)
                    throw new InvalidOperationException("No groups are saved for this class and term in Point System.");
                PowerPointStandalonePresentationWindow display = GetRemoteToolDisplay();
                selectedRandomPickerClass = option;
                selectedGroupPickerTermKey = term;
                useGroupPicker = true;
                RandomPickerOptionsPopup.IsOpen = false;
                SpinGroupOnDisplay(display, false);
                break;
            }
            case "picker_pick":
                if (controlledRandomStudentOverlayWindow is not { IsVisible: true } picker) throw new InvalidOperationException("Open the random picker first.");
                if (picker.IsSelectionRunning) throw new InvalidOperationException("Wait for the current selection to finish.");
                // Spins again in whatever mode the open picker is in: groups are respun on the
                // display, and learners restart the controlled selection.
                if (picker.IsGroupSelection) SpinGroupOnDisplay(GetRemoteToolDisplay(), false);
                else RestartControlledRandomStudentSelection();
                break;
            case "picker_repeat":
                // Enabled is assigned as-is to the nullable IsChecked, while the state reports
                // allowRepeat true only when the box is exactly checked.
                RandomPickerAllowRepeatCheckBox.IsChecked = options.Enabled;
                break;
            case "picker_close":
                // Reuses the close button's click handler with this window as sender, so remote
                // and local closing share one path.
                OnRandomStudentCloseControlClick(this, new RoutedEventArgs());
                break;
            case "timer_open":
            {
                // The timer is opened and attached before the running check. An already running
                // timer is therefore still brought up and controlled, but its duration is left
                // alone and the command fails.
                var timer = GetRemoteToolDisplay().OpenTimerOnThisDisplay();
                AttachTimerController(timer);
                if (timer.IsPresentationTimerRunning) throw new InvalidOperationException("Pause the timer before changing its duration.");
                timer.SetPresentationDuration(options.Minutes!.Value, options.Seconds!.Value);
                break;
            }
            case "timer_set":
                if (Timer().IsPresentationTimerRunning) throw new InvalidOperationException("Pause the timer before changing its duration.");
                Timer().SetPresentationDuration(options.Minutes!.Value, options.Seconds!.Value);
                break;
            case "timer_start":
                Timer().StartPresentationTimer();
                break;
            case "timer_pause":
                Timer().PausePresentationTimer();
                break;
            case "timer_reset":
                Timer().ResetPresentationTimer();
                break;
            case "timer_music":
                Timer().TogglePresentationMusic();
                break;
            case "timer_alarm":
                Timer().TogglePresentationAlarm();
                break;
            case "timer_close":
                Timer().Close();
                break;
            case "points_open":
            {
                var option = SelectedClass();
                PowerPointStandalonePresentationWindow display = GetRemoteToolDisplay();
                // The term is written to the combo box and then read back through
                // GetSelectedPointSlideshowTermKey, so the slides are built for the term the combo
                // actually holds.
                PointSlideshowTermComboBox.SelectedItem = $"Term {options.Term}";
                var allSlides = BuildPointSlides(option, GetSelectedPointSlideshowTermKey());
                var slideshow = display.OpenPointSlideshowOnThisDisplay(option.ClassName, allSlides, true);
                slideshow.SetPresentationClassName(option.ClassName);
                slideshow.ReplacePresentationSlides(allSlides);
                // The class is recorded only after the slideshow opens, so the reported points
                // class index changes only once opening has succeeded.
                selectedPointSlideshowClass = option;
                AttachPointSlideshowController(slideshow);
                break;
            }
            case "points_term":
                // Called only to require an open slideshow. The term change itself goes through
                // the combo box selection.
                Points();
                PointSlideshowTermComboBox.SelectedItem = $"Term {options.Term}";
                break;
            case "points_previous":
                Points().ShowPreviousPresentationSlide();
                break;
            case "points_next":
                Points().ShowNextPresentationSlide();
                break;
            case "points_play":
                Points().TogglePresentationPlayback();
                break;
            case "points_music":
                Points().TogglePresentationMusic();
                break;
            case "points_show_points":
                // Only one flag changes. The other is read back from the window so its current
                // visibility is kept; the tasks case does the same in reverse.
                Points().SetPresentationContentVisibility(options.Enabled!.Value, Points().IsPresentationIncompleteTasksVisible);
                break;
            case "points_show_tasks":
                Points().SetPresentationContentVisibility(Points().IsPresentationPointsVisible, options.Enabled!.Value);
                break;
            case "points_close":
                Points().Close();
                break;
            default:
                return false;
        }
        return true;
    }

    /// <summary>
    /// Reports Treasure Hunting state. Teams are numbered from 1 in list order. Tiles refer to
    /// owners by those numbers, with 0 meaning no owner or an unknown name.
    /// </summary>
    private object GetPresentationRemoteTreasureState()
    {
        var window = controlledTreasureWindow is { IsVisible: true } ? controlledTreasureWindow : null;
        var state = window?.GetPresentationState();
        var encoded = new List<object>();
        var payloadBytes = 0;
        // The name-to-number map ignores case, so two team names that match ignoring case make
        // ToDictionary throw ArgumentException.
        var numbers = (state?.Teams ?? Array.Empty<TreasurePresentationTeam>()).Select((team, index) => (team.Name, index + 1))
            .ToDictionary(team => team.Name, team => team.Item2, StringComparer.OrdinalIgnoreCase);
        foreach (var team in state?.Teams ?? Array.Empty<TreasurePresentationTeam>())
        {
            var payload = new
            {
                number = numbers[team.Name],
                name = RemoteOralText(team.Name, 120),
                score = team.Score,
                color = RemoteBingoColor(team.Color),
                textColor = RemoteBingoColor(team.TextColor)
            };
            // Each team costs its JSON size plus 1 byte. The list stops before passing 2800 bytes
            // or at 100 teams, while teamCount still gives the full number so a shortened list can
            // be recognized.
            payloadBytes += JsonSerializer.SerializeToUtf8Bytes(payload, PresentationBluetoothProtocol.Json).Length + 1;
            if (payloadBytes > 2800) break;
            if (encoded.Count == 100) break;
            encoded.Add(payload);
        }
        // treasureKey is sent only while a map is open. Commands must echo it back, so the remote
        // is tied to the map it last saw. Unrevealed tiles report a null value, and missing plus
        // or minus values default to [1].
        return new
        {
            version = 1,
            open = state is not null,
            treasureKey = state is null ? string.Empty : remoteTreasureKey,
            classIndex = state is null ? -1 : GetRemoteClasses().FindIndex(option =>
                string.Equals(option.ClassName, state.ClassName, StringComparison.OrdinalIgnoreCase)),
            term = state?.TermKey == "Term 3" ? 3 : state?.TermKey == "Term 2" ? 2 : 1,
            mode = 5,
            tileCount = 11,
            teams = encoded,
            teamCount = state?.Teams.Count ?? 0,
            selectedTeam = state?.Teams.FirstOrDefault(team => team.IsSelected) is { } selected ? numbers.GetValueOrDefault(selected.Name) : 0,
            ownerNumbers = state?.Tiles.Select(tile => tile.OwnerName is null ? 0 : numbers.GetValueOrDefault(tile.OwnerName)).ToArray() ?? Array.Empty<int>(),
            values = state?.Tiles.Select(tile => tile.OwnerName is null ? (int?)null : tile.Points).ToArray() ?? Array.Empty<int?>(),
            plusValues = state?.PlusValues ?? new List<int> { 1 },
            minusValues = state?.MinusValues ?? new List<int> { 1 },
            revealed = state?.RevealedCount ?? 0,
            canUndo = state?.CanUndo == true,
            status = RemoteOralText(state?.Status, 350)
        };
    }

    /// <summary>
    /// Applies treasure_ actions. Opening validates the class, the term, saved groups and a
    /// separate monitor. Every other action needs a visible window and a matching treasureKey.
    /// </summary>
    private bool ApplyPresentationTreasureCommand(CyreDor.Application.Services.PresentationRemoteCommand command)
    {
        var options = command.Options ?? new CyreDor.Application.Services.PresentationRemoteOptions();
        if (command.Action == "treasure_open")
        {
            var option = GetRemoteClasses().ElementAtOrDefault(options.ClassIndex ?? -1)
                ?? throw new InvalidOperationException("Choose an available Windows class.");
            var term = $"Term {options.Term}";
            // Treasure Hunting needs saved Point System groups, and both this check and the
            // monitor check run before any selection state changes.
            if (PresentationGroupPickerService.GetSavedGroupNames(ClassPointSystemStoreService.LoadForCurrentUser(), option.ClassName, term).Count == 0)
                throw new InvalidOperationException("No Point System groups are saved for this class and term.");
            if (!openCompanionDisplay || !HasSeparatePresentationMonitor())
                throw new InvalidOperationException("Connect a second display in Extend mode before opening Treasure Hunting.");
            // Called for its effect of preparing the companion display; it throws if the display
            // is not ready. The returned window is not used.
            GetRemoteToolDisplay();
            selectedRandomPickerClass = option;
            selectedGroupPickerTermKey = term;
            // The class and term are stored first because the local Treasure Hunt click handler
            // opens the tool, which is then checked for visibility.
            OnTreasureHuntClick(this, new RoutedEventArgs());
            if (controlledTreasureWindow is not { IsVisible: true } window)
                throw new InvalidOperationException("The Treasure Hunting display is not ready.");
            window.SelectPresentationContext(option.ClassName, term);
            var openedState = window.GetPresentationState();
            // Confirms the opened map really shows the requested class and term, comparing
            // exactly, and fails otherwise.
            if (openedState.ClassName != option.ClassName || openedState.TermKey != term)
                throw new InvalidOperationException("The selected treasure map could not be loaded. Check Windows.");
            return true;
        }
        if (controlledTreasureWindow is not { IsVisible: true } treasure)
            throw new InvalidOperationException("Open Treasure Hunting first.");
        // A key that differs from remoteTreasureKey means the remote acted on an outdated view, so
        // the command is refused before anything changes.
        if (!string.Equals(options.TreasureKey, remoteTreasureKey, StringComparison.Ordinal))
            throw new InvalidOperationException("Treasure Hunting changed on Windows. Refresh its controls before trying again.");
        var state = treasure.GetPresentationState();
        switch (command.Action)
        {
            case "treasure_team":
                // TeamNumber is 1-based. A missing number becomes 0, then index -1, which yields
                // null and the exception.
                var team = state.Teams.ElementAtOrDefault((options.TeamNumber ?? 0) - 1)
                    ?? throw new InvalidOperationException("Choose an available Treasure Hunting team.");
                treasure.SelectPresentationTeam(team.Name);
                break;
            case "treasure_reveal":
                var selectedTeam = state.Teams.ElementAtOrDefault((options.TeamNumber ?? 0) - 1);
                if (selectedTeam is null) throw new InvalidOperationException("Choose an available Treasure Hunting team.");
                // The team must still be the selected one, which catches a remote whose team
                // selection is stale.
                if (!selectedTeam.IsSelected) throw new InvalidOperationException("The selected team changed. Refresh before revealing a tile.");
                // Tiles are found by their Number rather than by list position. A tile that
                // already has an owner counts as revealed and is refused.
                var tile = state.Tiles.FirstOrDefault(candidate => candidate.Number == options.TileNumber)
                    ?? throw new InvalidOperationException("Choose a tile within the current treasure map.");
                if (tile.OwnerName is not null) throw new InvalidOperationException("This treasure tile is already revealed.");
                treasure.RevealPresentationTile(tile.Number);
                break;
            case "treasure_undo":
                treasure.UndoPresentationLastReveal();
                break;
            case "treasure_reset":
                treasure.StartNewPresentationMap();
                break;
            case "treasure_values":
                // The plus and minus lists are passed on exactly as the remote sent them.
                treasure.SetPresentationPointValues(options.PlusValues!, options.MinusValues!);
                break;
            case "treasure_close":
                treasure.Close();
                break;
            default:
                return false;
        }
        return true;
    }
}
