/*
 * Lets the presenter choose a class and term and pick either a random student or a spinning group
 * wheel, then runs that pick on the fullscreen companion display or on this window. Group picks
 * come from names not yet chosen in the current cycle for a history key, and are recorded only
 * once the overlay has finished on the pending group. A mobile remote loop polls an external sync
 * service, applies slide, tool and Bingo commands, and reports their acknowledgements on the next
 * exchange. Stopping cancels the loop, waits for it, then sends one final inactive exchange.
 */
using CyreDor.Application.Services;
using CyreDor.Application.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Threading;

namespace CyreDor.UI.Views;

public partial class PowerPointStandalonePresentationWindow : Window
{
    /// <summary>
    /// Fills the picker popup with classes that have at least one non-blank student name, and opens
    /// or closes the popup on each call. The class is chosen from the last committed pick, then the
    /// preferred class match, then the first class. It is set before the refresh because the
    /// refresh reads the selected class.
    /// </summary>
    private void OpenPresentationPickerOptions()
    {
        var classOptions = randomPickerClassOptions
            .Where(option => option.StudentNames.Any(name => !string.IsNullOrWhiteSpace(name)))
            .ToList();
        // With no usable class the popup is left untouched and only the message is shown.
        if (classOptions.Count == 0)
        {
            AppMessageBox.Show("Please upload or add student names first.", "No Students Found", MessageBoxImage.Information);
            return;
        }

        PresentationPickerClassComboBox.ItemsSource = classOptions;
        PresentationPickerClassComboBox.SelectedItem = selectedRandomPickerClass
            ?? RandomPickerClassOptionMatcher.FindPreferredClassOption(classOptions, GetPreferredClassName())
            ?? classOptions[0];
        PresentationGroupTermComboBox.ItemsSource = PointSlideshowTermOptions;
        // The last committed group term wins over the slideshow's current term.
        PresentationGroupTermComboBox.SelectedItem = selectedGroupPickerTermKey ?? GetSelectedPointSlideshowTermKey();
        GroupPickerMode.IsChecked = useGroupPicker;
        IndividualPickerMode.IsChecked = !useGroupPicker;
        // The refresh runs after the combo boxes and mode radios are set, so the group list and
        // the Start button reflect them.
        RefreshPresentationGroupOptions();
        RandomPickerOptionsPopup.IsOpen = !RandomPickerOptionsPopup.IsOpen;
    }

    private void OnPickerModeChanged(object sender, RoutedEventArgs e)
    {
        // Returns early while the named controls are still null, so the handler does nothing if it
        // is raised before they exist.
        if (GroupPickerOptionsPanel is null || StartPresentationPickerText is null)
        {
            return;
        }

        var groupMode = GroupPickerMode.IsChecked == true;
        GroupPickerOptionsPanel.Visibility = groupMode ? Visibility.Visible : Visibility.Collapsed;
        StartPresentationPickerText.Text = groupMode ? "Spin Wheel" : "Pick Student";
        RefreshPresentationGroupOptions();
    }

    private void OnPresentationPickerClassOrTermChanged(object sender, SelectionChangedEventArgs e)
        => RefreshPresentationGroupOptions();

    /// <summary>
    /// Reloads the point-system store on every call and reads saved group names and colours for the
    /// selected class and normalized term. It pushes them to the list and returns the names, so the
    /// Start handler can check the count. Without a selected class it uses an empty list and an
    /// empty case-insensitive colour map.
    /// </summary>
    private IReadOnlyList<string> RefreshPresentationGroupOptions()
    {
        // If any required control is not yet created, nothing is updated and an empty list is
        // returned.
        if (PresentationGroupTermComboBox is null || PresentationSavedGroupsList is null || StartPresentationPickerButton is null)
        {
            return Array.Empty<string>();
        }

        var store = ClassPointSystemStoreService.LoadForCurrentUser();
        var termKey = NormalizePointSlideshowTermKey(PresentationGroupTermComboBox.SelectedItem as string);
        var groups = PresentationPickerClassComboBox.SelectedItem is RandomPickerClassOption selectedClass
            ? PresentationGroupPickerService.GetSavedGroupNames(store, selectedClass.ClassName, termKey)
            : Array.Empty<string>();
        var colors = PresentationPickerClassComboBox.SelectedItem is RandomPickerClassOption selectedClassForColors
            ? PresentationGroupPickerService.GetSavedGroupColors(store, selectedClassForColors.ClassName, termKey)
            : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        UpdatePresentationGroupOptions(groups, colors);
        return groups;
    }

    /// <summary>
    /// Each group gets its saved colour, or else the default colour for its position. For example,
    /// with three groups where only the second has a saved colour, the first and third get the
    /// defaults for index 0 and 2.
    /// </summary>
    private void UpdatePresentationGroupOptions(IReadOnlyList<string> groups, IReadOnlyDictionary<string, string> colors)
    {
        PresentationGroupCountText.Text = groups.Count.ToString();
        PresentationSavedGroupsList.ItemsSource = groups
            .Select((name, index) => new PresentationGroupDisplayItem(
                name,
                colors.TryGetValue(name, out var color) ? color : PresentationGroupPickerService.GetDefaultGroupColor(index)))
            .ToList();
        PresentationGroupEmptyText.Visibility = groups.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Start is enabled when a class is selected and either individual mode is on or at least
        // one group exists.
        StartPresentationPickerButton.IsEnabled = PresentationPickerClassComboBox.SelectedItem is RandomPickerClassOption
            && (GroupPickerMode.IsChecked != true || groups.Count > 0);
    }

    private void OnStartPresentationPickerClick(object sender, RoutedEventArgs e)
    {
        if (PresentationPickerClassComboBox.SelectedItem is not RandomPickerClassOption selectedClass)
        {
            return;
        }

        // Groups are read again here instead of trusting the button state, so group mode with no
        // saved groups does nothing.
        if (GroupPickerMode.IsChecked == true && RefreshPresentationGroupOptions().Count == 0)
        {
            return;
        }

        // These fields commit the popup choices; SpinGroupOnDisplay and the next popup opening
        // read them.
        selectedRandomPickerClass = selectedClass;
        useGroupPicker = GroupPickerMode.IsChecked == true;
        selectedGroupPickerTermKey = NormalizePointSlideshowTermKey(PresentationGroupTermComboBox.SelectedItem as string);
        RandomPickerOptionsPopup.IsOpen = false;
        StartRandomPickerOnPresentationDisplay();
    }

    private void StartRandomPickerOnPresentationDisplay()
    {
        // On the control window the pick is handed to the companion display. A false result means
        // that display isn't ready, and only the message is shown. On the companion itself the
        // pick runs directly.
        if (!isCompanionDisplay)
        {
            if (!ShowRandomStudentOnCompanion())
            {
                AppMessageBox.Show(
                    "The fullscreen presentation display is not ready yet. Please wait for the slide preview to load, then try again.",
                    "Presentation Display Not Ready",
                    MessageBoxImage.Information);
            }

            return;
        }

        if (useGroupPicker)
        {
            SpinGroupOnDisplay(this);
        }
        else
        {
            ShowRandomStudentOnThisDisplay();
        }
    }

    /// <summary>
    /// Tries once to open the companion display if it is missing. It returns false only when there
    /// is still no companion or the spin itself returns false.
    /// </summary>
    private bool ShowRandomGroupOnCompanion()
    {
        if (companionDisplayWindow is null)
        {
            OpenCompanionDisplayIfReady(false);
        }

        return companionDisplayWindow is not null && SpinGroupOnDisplay(companionDisplayWindow);
    }

    /// <summary>
    /// Resolves the class and term from the committed fields, or from the preferred class and
    /// current slideshow term, then spins a random group on the target display. When no groups are
    /// saved it shows a message and still returns true, so callers treat the request as handled.
    /// With showMissingGroupMessage false it throws instead, leaving the error to the caller.
    /// </summary>
    private bool SpinGroupOnDisplay(PowerPointStandalonePresentationWindow target, bool showMissingGroupMessage = true)
    {
        var selectedClass = selectedRandomPickerClass
            ?? RandomPickerClassOptionMatcher.FindPreferredClassOption(randomPickerClassOptions, GetPreferredClassName());
        if (selectedClass is null)
        {
            return false;
        }

        var termKey = selectedGroupPickerTermKey ?? GetSelectedPointSlideshowTermKey();
        var store = ClassPointSystemStoreService.LoadForCurrentUser();
        var groups = PresentationGroupPickerService.GetSavedGroupNames(store, selectedClass.ClassName, termKey);
        if (groups.Count == 0)
        {
            if (!showMissingGroupMessage)
            {
                throw new InvalidOperationException($"No groups are saved in Point System for {selectedClass.ClassName}, {termKey}.");
            }

            AppMessageBox.Show(
                $"No groups are saved in Point System for {selectedClass.ClassName}, {termKey}.",
                "No Groups Found",
                MessageBoxImage.Information);
            return true;
        }

        // The history key ties pick history to this class, term and group list.
        var historyKey = PresentationGroupPickerService.GetHistoryKey(selectedClass.ClassName, termKey, groups);
        var activeOverlay = controlledRandomStudentOverlayWindow;
        // A group spin already running for the same history key and class is left alone and
        // counted as success, so repeated requests don't restart it.
        if (activeOverlay?.IsGroupSelection == true && activeOverlay.IsSelectionRunning)
        {
            if (controlledGroupSelection?.HistoryKey == historyKey
                && string.Equals(activeOverlay.CurrentClassName, selectedClass.ClassName, StringComparison.CurrentCultureIgnoreCase))
            {
                return true;
            }
        }

        // startNewCycle is true so an exhausted list starts a fresh cycle rather than giving an
        // empty candidate list.
        var candidates = GetRandomPickerCandidates(historyKey, groups, startNewCycle: true);
        var selectedGroup = candidates[randomStudentSelector.Next(candidates.Count)];
        // Clearing the pending pick before the overlay starts means a previous spin's pick can't
        // be matched against the new overlay.
        pendingGroupPick = null;
        var groupColors = PresentationGroupPickerService.GetSavedGroupColors(store, selectedClass.ClassName, termKey);
        var overlay = target.StartRandomStudentSelectionOnThisDisplay(
            groups,
            selectedGroup,
            selectedClass.ClassName,
            selectedClass.SubjectName,
            isGroupSelection: true,
            groupColors: groupColors);
        AttachRandomStudentController(overlay);
        controlledGroupSelection = new GroupPickerSelectionContext(historyKey, termKey);
        // The pending pick is set after the controller is attached. RecordCompletedGroupPick
        // records it here only if the overlay has already stopped running; otherwise it stays
        // pending and nothing is added.
        pendingGroupPick = (historyKey, selectedGroup);
        UpdateRandomPickerHistoryPanel(null);
        RecordCompletedGroupPick(overlay);
        return true;
    }

    /// <summary>
    /// Trims names, drops blanks and removes duplicates without regard to case. With repeats
    /// allowed, every name is a candidate. Otherwise, names in history entries numbered above the
    /// key's cycle start are excluded. Example: names A, B, C and history 1:A, 2:B, 3:C with cycle
    /// start 0 leave nothing. With startNewCycle, the cycle start becomes 3 and is saved, and all
    /// three names are returned. Without startNewCycle, the empty list is returned.
    /// </summary>
    private IReadOnlyList<string> GetRandomPickerCandidates(string historyKey, IEnumerable<string> names, bool startNewCycle = false)
    {
        var distinctNames = names
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name.Trim())
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        if (distinctNames.Count == 0 || RandomPickerAllowRepeatCheckBox.IsChecked == true)
        {
            return distinctNames;
        }

        // The key is trimmed so the history lookup and the cycle-start entry use the same form.
        historyKey = historyKey.Trim();
        randomStudentHistoryByClass.TryGetValue(historyKey, out var historyEntries);
        var cycleStart = randomPickerCycleStartNumbers.GetValueOrDefault(historyKey);
        var selectedNames = historyEntries?
            .Where(entry => entry.Number > cycleStart)
            .Select(entry => entry.Name)
            .ToHashSet(StringComparer.CurrentCultureIgnoreCase) ?? new HashSet<string>();
        var remainingNames = distinctNames.Where(name => !selectedNames.Contains(name)).ToList();
        if (remainingNames.Count == 0 && startNewCycle)
        {
            // With no history entries for the key, the cycle start becomes 0.
            randomPickerCycleStartNumbers[historyKey] = historyEntries?.Max(entry => entry.Number) ?? 0;
            SavePersistedRandomPickerHistory();
            return distinctNames;
        }

        return remainingNames;
    }

    /// <summary>
    /// Records the pending group pick only when the overlay is the controlled group overlay and has
    /// stopped. Its history key must still match the active group context, and the name it shows
    /// must equal the pending name exactly.
    /// </summary>
    private void RecordCompletedGroupPick(PowerPointRandomStudentOverlayWindow overlay)
    {
        if (!overlay.IsGroupSelection
            || overlay.IsSelectionRunning
            || pendingGroupPick is not { } pendingPick
            || overlay != controlledRandomStudentOverlayWindow
            || pendingPick.HistoryKey != controlledGroupSelection?.HistoryKey
            || !string.Equals(pendingPick.Student, overlay.CurrentStudentName, StringComparison.Ordinal))
        {
            return;
        }

        // The pending pick is cleared before the history is written, so the same pick can't be
        // recorded twice.
        pendingGroupPick = null;
        AddRandomPickerHistory(pendingPick.HistoryKey, pendingPick.Student);
    }

    /// <summary>
    /// During a group overlay, history belongs to the group context key, or an empty key if there
    /// is none. Otherwise the given class name is used trimmed, falling back to the current picker
    /// class.
    /// </summary>
    private string GetRandomPickerHistoryKey(string? className = null)
        => controlledRandomStudentOverlayWindow?.IsGroupSelection == true
            ? controlledGroupSelection?.HistoryKey ?? string.Empty
            : string.IsNullOrWhiteSpace(className)
                ? GetCurrentRandomPickerHistoryClassName()
                : className.Trim();

    /// <summary>
    /// Toggles the mobile remote. A running session is stopped. A new one starts only on the
    /// control window, with slides loaded and a signed-in user. The button stays disabled while the
    /// handler runs and is re-enabled in finally, even on the early sign-in return.
    /// </summary>
    private async void OnMobileRemoteClick(object sender, RoutedEventArgs e)
    {
        MobileRemoteButton.IsEnabled = false;
        try
        {
            if (remoteCancellation is not null)
            {
                await StopMobileRemoteAsync();
            }
            else if (!isCompanionDisplay && slides.Count > 0)
            {
                remoteUsername = LoginSecurityService.CurrentUser?.Username?.Trim() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(remoteUsername))
                {
                    MobileRemoteText.Text = "Mobile: sign in first";
                    return;
                }

                // A new session gets a fresh id, a cleared end flag and no leftover
                // acknowledgements before the loop starts.
                remoteSessionId = Guid.NewGuid();
                remoteEndRequested = false;
                remoteAcknowledgements.Clear();
                remoteCancellation = new CancellationTokenSource();
                MobileRemoteText.Text = "Mobile: connecting";
                // The loop task is kept, not awaited, so StopMobileRemoteAsync can wait for it to
                // finish.
                remoteLoop = RunMobileRemoteAsync(remoteCancellation.Token);
            }
        }
        finally
        {
            MobileRemoteButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Snapshots the window state for one exchange. The slide number is 1-based and is 0 when there
    /// are no slides. Presenting means this window is fullscreen or the companion display is
    /// visible. Every acknowledgement gathered since the last exchange is sent along.
    /// </summary>
    private Task<PresentationRemoteResponse> ExchangeMobileRemoteAsync(bool active, CancellationToken token)
    {
        var sessionId = remoteSessionId;
        var username = remoteUsername;
        var title = PresentationTitleText.Text;
        var slideNumber = slides.Count == 0 ? 0 : currentSlideIndex + 1;
        var slideCount = slides.Count;
        var presenting = isSlideFullScreen || companionDisplayWindow?.IsVisible == true;
        return ExternalSyncService.ExchangePresentationRemoteAsync(
            sessionId,
            username,
            title,
            slideNumber,
            slideCount,
            presenting,
            active,
            remoteAcknowledgements.ToArray(),
            token,
            GetPresentationRemoteToolsState());
    }

    /// <summary>
    /// Each pass exchanges state, applies the returned commands and queues their acknowledgements.
    /// It loops at once when acknowledgements are pending, and otherwise waits 750 ms. Stop is not
    /// awaited inside the loop because it awaits this loop's own task.
    /// </summary>
    private async Task RunMobileRemoteAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                if (!string.Equals(LoginSecurityService.CurrentUser?.Username, remoteUsername, StringComparison.OrdinalIgnoreCase))
                {
                    _ = StopMobileRemoteAsync();
                    break;
                }

                var response = await ExchangeMobileRemoteAsync(!remoteEndRequested, token);
                token.ThrowIfCancellationRequested();
                // The signed-in user is checked again after the request, so a sign-out or user
                // switch during the exchange ends the session.
                if (!string.Equals(LoginSecurityService.CurrentUser?.Username?.Trim(), remoteUsername, StringComparison.OrdinalIgnoreCase))
                {
                    _ = StopMobileRemoteAsync();
                    break;
                }

                // The exchange succeeded, so the acknowledgements it carried have been delivered.
                remoteAcknowledgements.Clear();
                // The end flag comes from a command applied on an earlier pass. That pass's
                // exchange has just sent active as false, and now the window closes.
                if (remoteEndRequested)
                {
                    Close();
                    break;
                }

                MobileRemoteText.Text = "Mobile: on";
                MobileRemoteButton.ToolTip = "Disable mobile presentation control";
                foreach (var command in response.Commands)
                {
                    // Expired commands are acknowledged as failed without running.
                    if (command.ExpiresAt <= DateTimeOffset.UtcNow)
                    {
                        remoteAcknowledgements.Add(new PresentationRemoteAcknowledgement(command.CommandId, "failed"));
                        continue;
                    }

                    try
                    {
                        ApplyMobileRemoteCommand(command);
                        remoteAcknowledgements.Add(new PresentationRemoteAcknowledgement(command.CommandId, "applied"));
                        // Each applied command overwrites the flag, so it stays set only when
                        // "end" is the last command applied in the batch.
                        remoteEndRequested = command.Action == "end";
                    }
                    catch
                    {
                        remoteAcknowledgements.Add(new PresentationRemoteAcknowledgement(command.CommandId, "failed"));
                    }
                }

                // Pending acknowledgements skip the delay so they are delivered on the next
                // exchange right away.
                if (remoteAcknowledgements.Count > 0)
                {
                    continue;
                }

                await Task.Delay(750, token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                break;
            }
            catch (Exception exception)
            {
                MobileRemoteText.Text = "Mobile: reconnecting";
                MobileRemoteButton.ToolTip = exception.Message;
                try
                {
                    await Task.Delay(3000, token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Validates the command first, and any throw here is acknowledged as failed by the loop. Tool
    /// commands are tried before slide navigation.
    /// </summary>
    private void ApplyMobileRemoteCommand(PresentationRemoteCommand command)
    {
        if (!PresentationRemoteCommands.IsAllowed(command.Action, command.SlideNumber, slides.Count, command.Options))
        {
            throw new InvalidOperationException("Invalid presentation command options.");
        }

        if (ApplyPresentationToolCommand(command))
        {
            return;
        }

        switch (command.Action)
        {
            case "previous":
                MovePrevious();
                break;
            case "next":
                MoveNext();
                break;
            case "first":
                GoToSlide(0, true);
                break;
            case "last":
                GoToSlide(slides.Count - 1, true);
                break;
            // The 1-based slide number is converted to an index. A missing or out-of-range number
            // doesn't match this case and falls to default; for example, goto 5 with 4 slides
            // throws.
            case "goto" when command.SlideNumber is >= 1 and var slideNumber && slideNumber <= slides.Count:
                GoToSlide(slideNumber - 1, true);
                break;
            case "fullscreen":
                // When the companion display opens, this window is not made fullscreen, and
                // control jumps to the empty "end" case.
                if (ShowCompanionDisplayFromControl())
                {
                    goto case "end";
                }

                SetSlideFullScreen(true);
                break;
            case "exit_fullscreen":
                CloseCompanionDisplay();
                SetSlideFullScreen(false);
                break;
            case "end":
                break;
            default:
                throw new InvalidOperationException("Unsupported remote command.");
        }
    }

    /// <summary>
    /// Cancels the loop and waits for it to finish, so no loop exchange can follow the final
    /// inactive one. That final exchange runs without a token, and any failure is ignored. It
    /// returns at once when no session is running.
    /// </summary>
    private async Task StopMobileRemoteAsync()
    {
        var cancellation = remoteCancellation;
        if (cancellation is null)
        {
            return;
        }

        cancellation.Cancel();
        if (remoteLoop is not null)
        {
            await remoteLoop;
        }

        try
        {
            await ExchangeMobileRemoteAsync(false, CancellationToken.None);
        }
        catch
        {
        }

        cancellation.Dispose();
        remoteCancellation = null;
        remoteLoop = null;
        MobileRemoteText.Text = "Mobile: off";
        MobileRemoteButton.ToolTip = "Enable mobile presentation control";
    }

    /// <summary>
    /// A solid brush becomes #RRGGBB with alpha dropped; for example, R 255, G 0, B 128 gives
    /// "#FF0080". Any other brush gets the fixed fallback.
    /// </summary>
    private static string RemoteBingoColor(Brush brush)
        => brush is SolidColorBrush solid
            ? $"#{solid.Color.R:X2}{solid.Color.G:X2}{solid.Color.B:X2}"
            : "#237AB5";

    /// <summary>
    /// Handles Bingo remote actions and returns false for any other action, so other handlers can
    /// try it. Every action except bingo_open needs a visible Bingo window and the remote's Bingo
    /// key to match exactly, which rejects controls built from older Bingo state.
    /// </summary>
    private bool ApplyPresentationBingoCommand(PresentationRemoteCommand command)
    {
        var options = command.Options ?? new PresentationRemoteOptions();
        if (command.Action == "bingo_open")
        {
            var classes = GetRemoteClasses();
            // A missing class index becomes -1, which ElementAtOrDefault turns into null and so
            // the error.
            var selectedClass = classes.ElementAtOrDefault(options.ClassIndex ?? -1)
                ?? throw new InvalidOperationException("Choose an available Windows class.");
            // The term number becomes a key such as "Term 2" for Term 2.
            var term = $"Term {options.Term}";
            var groups = PresentationGroupPickerService.GetSavedGroupNames(ClassPointSystemStoreService.LoadForCurrentUser(), selectedClass.ClassName, term);
            if (groups.Count == 0)
            {
                throw new InvalidOperationException("No Point System groups are saved for this class and term.");
            }

            if (!openCompanionDisplay || !HasSeparatePresentationMonitor())
            {
                throw new InvalidOperationException("Connect a second display in Extend mode before opening Bingo.");
            }

            GetRemoteToolDisplay();
            // The picker fields are set before OnBingoClick so the Bingo window opens for this
            // class and term. The loaded context is then checked against them.
            selectedRandomPickerClass = selectedClass;
            selectedGroupPickerTermKey = term;
            OnBingoClick(this, new RoutedEventArgs());
            var window = controlledBingoWindow
                ?? throw new InvalidOperationException("The Bingo display is not ready.");
            if (!window.IsVisible)
            {
                throw new InvalidOperationException("The Bingo display is not ready.");
            }
            window.SelectPresentationContext(selectedClass.ClassName, term);
            var openedState = window.GetPresentationState();
            if (openedState.ClassName != selectedClass.ClassName || openedState.TermKey != term)
            {
                throw new InvalidOperationException("The selected Bingo round could not be loaded. Check Windows.");
            }
            return true;
        }

        if (controlledBingoWindow is not { IsVisible: true } bingoWindow)
        {
            throw new InvalidOperationException("Open Bingo first.");
        }

        if (!string.Equals(options.BingoKey, remoteBingoKey, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Bingo changed on Windows. Refresh its controls before trying again.");
        }

        var state = bingoWindow.GetPresentationState();
        switch (command.Action)
        {
            case "bingo_group":
                var group = state.Groups.FirstOrDefault(group => group.Number == options.GroupNumber)
                    ?? throw new InvalidOperationException("Choose a saved Point System group.");
                bingoWindow.SelectPresentationGroup(group.Name);
                break;
            // The group must match both the number and the group currently selected in Bingo, and
            // the square must exist. A square owned by another group is rejected. Claim acts only
            // on an unowned square and clear only on an owned one, so repeating either one changes
            // nothing and still succeeds.
            case "bingo_claim" or "bingo_clear":
                var selectedGroup = state.Groups.FirstOrDefault(group => group.Number == options.GroupNumber && group.Name == state.SelectedGroup)
                    ?? throw new InvalidOperationException("The selected Bingo group changed. Refresh before claiming a square.");
                var cell = state.Cells.FirstOrDefault(cell => cell.Number == options.SquareNumber)
                    ?? throw new InvalidOperationException("Choose a square within the current Bingo grid.");
                if (cell.OwnerName is not null && cell.OwnerName != selectedGroup.Name)
                {
                    throw new InvalidOperationException("This square belongs to another group.");
                }

                if (command.Action == "bingo_claim" && cell.OwnerName is null)
                {
                    bingoWindow.TogglePresentationSquare(cell.Number);
                }
                if (command.Action == "bingo_clear" && cell.OwnerName is not null)
                {
                    bingoWindow.ClearPresentationSquare(cell.Number);
                }
                break;
            case "bingo_undo":
                bingoWindow.UndoPresentationChange();
                break;
            case "bingo_redo":
                bingoWindow.RedoPresentationChange();
                break;
            case "bingo_reset":
                bingoWindow.ResetPresentationRound();
                break;
            case "bingo_pattern":
                // The line length can't exceed the smaller grid side; a 4 by 5 grid allows at most
                // 4.
                if (options.LineLength > Math.Min(state.Rows, state.Columns))
                {
                    throw new InvalidOperationException("The line length must fit within the current grid.");
                }
                bingoWindow.SetPresentationPattern((BingoPattern)options.Pattern!.Value, options.LineLength!.Value);
                break;
            case "bingo_size":
                bingoWindow.SetPresentationGridSize(options.Rows!.Value, options.Columns!.Value);
                break;
            case "bingo_close":
                bingoWindow.Close();
                break;
            default:
                return false;
        }

        return true;
    }

    /// <summary>
    /// Returns the text unchanged when its UTF-8 JSON form, quotes and escapes included, fits
    /// maximumBytes. Otherwise it binary-searches the longest prefix that fits with "..." added.
    /// Example: "abcdefghijkl" with a limit of 10 serializes to 14 bytes. "abcde..." serializes to
    /// 10 and fits, "abcdef..." needs 11, so the result is "abcde...". When no prefix fits, the
    /// result is "..." alone.
    /// </summary>
    private static string RemoteOralText(string? value, int maximumBytes)
    {
        value ??= string.Empty;
        if (System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(value).Length <= maximumBytes)
        {
            return value;
        }
        var low = 0;
        var high = value.Length;
        while (low < high)
        {
            // Rounding the midpoint up keeps low moving when high is low + 1, so the loop ends
            // with low as the longest length that fits.
            var length = (low + high + 1) / 2;
            var candidate = value[..length] + "...";
            if (System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(candidate).Length <= maximumBytes)
            {
                low = length;
            }
            else
            {
                high = length - 1;
            }
        }

        // A cut that would leave a high surrogate without its pair drops that character as well.
        if (low > 0 && char.IsHighSurrogate(value[low - 1]))
        {
            low--;
        }
        return value[..low] + "...";
    }
}
