/*
 * Runs the random student and group pickers that appear over a presentation, and a mobile remote
 * that controls the slideshow, Bingo and oral recitation. The start button stores the chosen
 * class, mode and term in fields. SpinGroupOnDisplay later reads those fields, draws a group with
 * GetRandomPickerCandidates, and keeps the draw in pendingGroupPick until RecordCompletedGroupPick
 * writes it to history. The remote is a polling loop that OnMobileRemoteClick starts and
 * StopMobileRemoteAsync ends. Each exchange reports the slide state and acknowledges the commands
 * handled in the previous round. Bingo and oral commands refer to classes by their index in
 * GetRemoteClasses, which also builds the class list that is sent out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyreDor.Application.Services;
using CyreDor.Application.ViewModels;

namespace CyreDor.UI.Views
{
    public partial class PowerPointStandalonePresentationWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
    {
        /// <summary>
        /// Rebuilds the saved-group list in the picker popup. A group with no saved color gets a
        /// default color chosen by its position. The start button needs a class and, in group mode,
        /// at least one group.
        /// </summary>
        private void UpdatePresentationGroupOptions(System.Collections.Generic.IReadOnlyList<string> groups, System.Collections.Generic.IReadOnlyDictionary<string, string> colors)
        {
            PresentationGroupCountText.Text = groups.Count.ToString();
            PresentationSavedGroupsList.ItemsSource = groups
                .Select((name, index) => new PresentationGroupDisplayItem(
                    name,
                    colors.TryGetValue(name, out var colorHex)
                        ? colorHex
                        : PresentationGroupPickerService.GetDefaultGroupColor(index)))
                .ToList();
            PresentationGroupEmptyText.Visibility = groups.Count == 0
                ? System.Windows.Visibility.Visible
                : System.Windows.Visibility.Collapsed;
            StartPresentationPickerButton.IsEnabled =
                PresentationPickerClassComboBox.SelectedItem is RandomPickerClassOption
                && (GroupPickerMode.IsChecked != true || groups.Count > 0);
        }

        /// <summary>
        /// Group mode re-reads the saved groups, so a popup that is out of date cannot start a spin
        /// with no groups. The chosen class, mode and term are kept in fields that
        /// SpinGroupOnDisplay reads later.
        /// </summary>
        private void OnStartPresentationPickerClick(object sender, System.Windows.RoutedEventArgs e)
        {
            if (PresentationPickerClassComboBox.SelectedItem is not RandomPickerClassOption option)
                return;

            if (GroupPickerMode.IsChecked == true && RefreshPresentationGroupOptions().Count == 0)
                return;

            selectedRandomPickerClass = option;
            useGroupPicker = GroupPickerMode.IsChecked == true;
            selectedGroupPickerTermKey = NormalizePointSlideshowTermKey(
                PresentationGroupTermComboBox.SelectedItem as string);
            RandomPickerOptionsPopup.IsOpen = false;
            StartRandomPickerOnPresentationDisplay();
        }

        /// <summary>
        /// The control window never shows the picker itself. It hands the work to the companion
        /// display and shows a message when that fails. The companion window runs either the group
        /// or the student picker.
        /// </summary>
        private void StartRandomPickerOnPresentationDisplay()
        {
            if (!isCompanionDisplay)
            {
                if (!ShowRandomStudentOnCompanion())
                {
                    System.Windows.MessageBox.Show(
                        this,
                        "The fullscreen presentation display is not ready yet. Please wait for the slide preview to load, then try again.",
                        "Presentation Display Not Ready",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Information);
                }
                return;
            }

            if (useGroupPicker)
            {
                SpinGroupOnDisplay(this);
                return;
            }

            ShowRandomStudentOnThisDisplay();
        }

        /// <summary>
        /// Opens the companion display if it is not open yet, then spins a group on it. Returns
        /// false if no companion window exists afterwards.
        /// </summary>
        private bool ShowRandomGroupOnCompanion()
        {
            if (companionDisplayWindow == null)
                OpenCompanionDisplayIfReady(false);

            return companionDisplayWindow != null && SpinGroupOnDisplay(companionDisplayWindow);
        }

        /// <summary>
        /// Returns true when the request was handled: a spin started, a spin for the same groups is
        /// already running, or the "no groups" message was shown. Returns false only when no class
        /// can be resolved. With showMissingGroupMessage false, a missing group list throws
        /// instead, so the caller can report the error itself.
        /// </summary>
        private bool SpinGroupOnDisplay(
            PowerPointStandalonePresentationWindow target,
            bool showMissingGroupMessage = true)
        {
            // Uses the class chosen in the popup, or else the preferred matching class when a spin
            // starts without the popup.
            var option = selectedRandomPickerClass
                ?? RandomPickerClassOptionMatcher.FindPreferredClassOption(randomPickerClassOptions, GetPreferredClassName());
            if (option == null)
                return false;

            var termKey = selectedGroupPickerTermKey ?? GetSelectedPointSlideshowTermKey();
            var store = ClassPointSystemStoreService.LoadForCurrentUser();
            var sourceGroups = PresentationGroupPickerService.GetSavedGroupNames(store, option.ClassName, termKey);
            if (sourceGroups.Count == 0)
            {
                if (!showMissingGroupMessage)
                    throw new InvalidOperationException($"No groups are saved in Point System for {option.ClassName}, {termKey}.");

                System.Windows.MessageBox.Show(
                    this,
                    $"No groups are saved in Point System for {option.ClassName}, {termKey}.",
                    "No Groups Found",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
                return true;
            }

            // The history key depends on the class, the term and the group names. A different
            // group list therefore keeps its own history and its own repeat cycle.
            var historyKey = PresentationGroupPickerService.GetHistoryKey(
                option.ClassName, termKey, sourceGroups);
            // The same group set is already spinning on the controlled overlay for this class
            // (case-insensitive), so no second spin is started.
            var existingOverlay = controlledRandomStudentOverlayWindow;
            if (existingOverlay != null
                && existingOverlay.IsGroupSelection
                && existingOverlay.IsSelectionRunning
                && controlledGroupSelection?.HistoryKey == historyKey
                && string.Equals(
                    existingOverlay.CurrentClassName,
                    option.ClassName,
                    StringComparison.CurrentCultureIgnoreCase))
            {
                return true;
            }

            // The winner is drawn before the overlay starts, and the overlay animates towards this
            // fixed result. startNewCycle is true so that a fully used cycle starts again rather
            // than leaving no groups.
            var candidates = GetRandomPickerCandidates(historyKey, sourceGroups, startNewCycle: true);
            var selectedGroup = candidates[randomStudentSelector.Next(candidates.Count)];
            // The pending pick is cleared before the overlay starts and set only after
            // controlledGroupSelection is stored. RecordCompletedGroupPick therefore sees a pick
            // only together with its matching context.
            pendingGroupPick = null;
            var groupColors = PresentationGroupPickerService.GetSavedGroupColors(store, option.ClassName, termKey);
            var overlay = target.StartRandomStudentSelectionOnThisDisplay(
                sourceGroups,
                selectedGroup,
                option.ClassName,
                option.SubjectName,
                @group: true,
                groupColors: groupColors);
            AttachRandomStudentController(overlay);
            controlledGroupSelection = new GroupPickerSelectionContext(historyKey, termKey);
            pendingGroupPick = (historyKey, selectedGroup);
            UpdateRandomPickerHistoryPanel();
            // Records the pick at once if the overlay has already finished. If the spin is still
            // running, the pending pick stays for a later call.
            RecordCompletedGroupPick(overlay);
            return true;
        }

        /// <summary>
        /// Returns the names that are still eligible. Blank names are dropped, names are trimmed,
        /// and duplicates are removed ignoring case, keeping the first. When repeats are allowed,
        /// or no names remain, every cleaned name is returned.
        /// </summary>
        private IReadOnlyList<string> GetRandomPickerCandidates(
            string historyKey,
            IEnumerable<string> names,
            bool startNewCycle = false)
        {
            var candidates = names
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Select(name => name.Trim())
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            if (candidates.Count == 0 || RandomPickerAllowRepeatCheckBox.IsChecked == true)
                return candidates;

            historyKey = historyKey.Trim();
            // History entries numbered above the cycle start belong to the current cycle, and
            // those names are excluded. Example: entries 1–3 picked A, B and C, and the cycle
            // start is 0. Then for candidates A, B and C nothing remains.
            randomStudentHistoryByClass.TryGetValue(historyKey, out var historyEntries);
            var cycleStart = randomPickerCycleStartNumbers.GetValueOrDefault(historyKey);
            var selectedNames = historyEntries?
                .Where(entry => entry.Number > cycleStart)
                .Select(entry => entry.Name)
                .ToHashSet(StringComparer.CurrentCultureIgnoreCase)
                ?? [];
            var remainingCandidates = candidates.Where(name => !selectedNames.Contains(name)).ToList();
            // In that case the cycle start moves to the highest entry number (3). Later calls then
            // ignore entries 1–3, the new start is saved, and all candidates are eligible again.
            // Without startNewCycle the empty list is returned unchanged.
            if (remainingCandidates.Count == 0 && startNewCycle)
            {
                randomPickerCycleStartNumbers[historyKey] = historyEntries?.Max(entry => entry.Number) ?? 0;
                SavePersistedRandomPickerHistory();
                return candidates;
            }

            return remainingCandidates;
        }

        /// <summary>
        /// Adds the pending group to history only under all of these conditions: the overlay is a
        /// group selection, its spin has finished, and it is still the controlled overlay. The
        /// history key must also match the current context, and the shown name must equal the drawn
        /// name exactly.
        /// </summary>
        private void RecordCompletedGroupPick(PowerPointRandomStudentOverlayWindow overlay)
        {
            if (!overlay.IsGroupSelection
                || overlay.IsSelectionRunning
                || pendingGroupPick is not { } pickedGroup
                || overlay != controlledRandomStudentOverlayWindow
                || pickedGroup.HistoryKey != controlledGroupSelection?.HistoryKey
                || !string.Equals(pickedGroup.SelectedName, overlay.CurrentStudentName, StringComparison.Ordinal))
            {
                return;
            }

            // Clearing the pending pick first means that a repeated call for the same spin cannot
            // add the group to history twice.
            pendingGroupPick = null;
            AddRandomPickerHistory(pickedGroup.HistoryKey, pickedGroup.SelectedName);
        }

        /// <summary>
        /// In student mode the history key is the class name, either given or the current one. In
        /// group mode it is the group history key, or an empty string when no group context exists.
        /// </summary>
        private string GetRandomPickerHistoryKey(string? className = null)
        {
            if (controlledRandomStudentOverlayWindow?.IsGroupSelection != true)
            {
                return string.IsNullOrWhiteSpace(className)
                    ? GetCurrentRandomPickerHistoryClassName()
                    : className.Trim();
            }

            return controlledGroupSelection?.HistoryKey ?? string.Empty;
        }

        /// <summary>
        /// The same button starts and stops the remote. It is disabled while the click is handled
        /// so a second click cannot start two loops at once.
        /// </summary>
        private async void OnMobileRemoteClick(object sender, System.Windows.RoutedEventArgs e)
        {
            MobileRemoteButton.IsEnabled = false;
            try
            {
                if (remoteCancellation != null)
                {
                    await StopMobileRemoteAsync();
                    return;
                }

                // The remote starts only on the control window, with slides loaded and a user
                // signed in. The username is kept so the loop can stop when a different user signs
                // in.
                if (isCompanionDisplay || slides.Count == 0) return;
                remoteUsername = LoginSecurityService.CurrentUser?.Username?.Trim() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(remoteUsername))
                {
                    MobileRemoteText.Text = "Mobile: sign in first";
                    return;
                }
                // Each start gets a new session id, and acknowledgements left from an earlier
                // session are dropped.
                remoteSessionId = Guid.NewGuid();
                remoteEndRequested = false;
                remoteAcknowledgements.Clear();
                remoteCancellation = new System.Threading.CancellationTokenSource();
                MobileRemoteText.Text = "Mobile: connecting";
                // The loop is not awaited, so the click returns at once. The task is kept so
                // StopMobileRemoteAsync can wait for it to finish.
                remoteLoop = RunMobileRemoteAsync(remoteCancellation.Token);
            }
            finally
            {
                MobileRemoteButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Takes a snapshot of the presentation state for one exchange. The slide number is
        /// 1-based, or 0 when there are no slides. The display flag is set while the presentation
        /// is fullscreen or the companion window is visible. Passing active as false tells the
        /// service that the session is ending.
        /// </summary>
        private System.Threading.Tasks.Task<PresentationRemoteResponse> ExchangeMobileRemoteAsync(
            bool active, System.Threading.CancellationToken token)
        {
            var sessionId = remoteSessionId;
            var username = remoteUsername;
            var title = PresentationTitleText.Text;
            var slide = slides.Count == 0 ? 0 : currentSlideIndex + 1;
            var count = slides.Count;
            var display = (isSlideFullScreen || companionDisplayWindow is { IsVisible: true });
            return ExternalSyncService.ExchangePresentationRemoteAsync(
                sessionId, username, title, slide, count, display, active,
                remoteAcknowledgements.ToArray(), token, GetPresentationRemoteToolsState());
        }

        /// <summary>
        /// Each round exchanges state, applies the returned commands, and collects acknowledgements
        /// that go out with the next exchange.
        /// </summary>
        private async System.Threading.Tasks.Task RunMobileRemoteAsync(System.Threading.CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    if (!string.Equals(LoginSecurityService.CurrentUser?.Username, remoteUsername,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        // Not awaited, because StopMobileRemoteAsync awaits remoteLoop, which is
                        // this task. The loop exits right away so that await can finish.
                        _ = StopMobileRemoteAsync();
                        break;
                    }

                    // After an "end" command has been applied, this exchange sends active as
                    // false, and the window then closes below.
                    var response = await ExchangeMobileRemoteAsync(!remoteEndRequested, token);
                    token.ThrowIfCancellationRequested();
                    if (!string.Equals(LoginSecurityService.CurrentUser?.Username?.Trim(), remoteUsername,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        _ = StopMobileRemoteAsync();
                        break;
                    }
                    // The acknowledgements have now been delivered. After an error they are kept
                    // and sent again on the next successful exchange.
                    remoteAcknowledgements.Clear();
                    if (remoteEndRequested)
                    {
                        Close();
                        break;
                    }
                    MobileRemoteText.Text = "Mobile: on";
                    MobileRemoteButton.ToolTip = "Disable mobile presentation control";
                    foreach (var command in response.Commands)
                    {
                        // An expired command is reported as failed and is not applied.
                        if (command.ExpiresAt <= DateTimeOffset.UtcNow)
                        {
                            remoteAcknowledgements.Add(new PresentationRemoteAcknowledgement(
                                command.CommandId, "failed"));
                            continue;
                        }
                        try
                        {
                            ApplyMobileRemoteCommand(command);
                            remoteAcknowledgements.Add(new PresentationRemoteAcknowledgement(
                                command.CommandId, "applied"));
                            // Each applied command overwrites this flag, so only the last applied
                            // command in a batch decides whether the session ends.
                            remoteEndRequested = command.Action == "end";
                        }
                        catch
                        {
                            remoteAcknowledgements.Add(new PresentationRemoteAcknowledgement(
                                command.CommandId, "failed"));
                        }
                    }
                    // Acknowledgements are waiting, so the loop exchanges again at once instead of
                    // pausing 750 ms.
                    if (remoteAcknowledgements.Count > 0) continue;
                    await System.Threading.Tasks.Task.Delay(750, token);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    MobileRemoteText.Text = "Mobile: reconnecting";
                    MobileRemoteButton.ToolTip = ex.Message;
                    try { await System.Threading.Tasks.Task.Delay(3000, token); }
                    catch (OperationCanceledException) { break; }
                }
            }
        }

        /// <summary>
        /// Each command is checked against the slide count first, and an invalid command throws,
        /// which the loop acknowledges as failed. Tool commands are tried next. If none of them
        /// handles the command, the slide actions below run.
        /// </summary>
        private void ApplyMobileRemoteCommand(PresentationRemoteCommand command)
        {
            if (!PresentationRemoteCommands.IsAllowed(
                    command.Action, command.SlideNumber, slides.Count, command.Options))
                throw new InvalidOperationException("Invalid presentation command options.");
            if (ApplyPresentationToolCommand(command)) return;
            switch (command.Action)
            {
                case "previous": MovePrevious(); break;
                case "next": MoveNext(); break;
                case "first": GoToSlide(0); break;
                case "last": GoToSlide(slides.Count - 1); break;
                // The remote counts slides from 1 and GoToSlide counts from 0, so slide 3 of 10
                // becomes index 2. A number out of range falls through to the default case and
                // throws.
                case "goto" when command.SlideNumber is >= 1 and var number && number <= slides.Count:
                    GoToSlide(number - 1); break;
                case "fullscreen":
                    // Fullscreen prefers the companion display. Only when that cannot be shown
                    // does this window go fullscreen.
                    if (ShowCompanionDisplayFromControl()) return;
                    SetSlideFullScreen(true); break;
                case "exit_fullscreen":
                    CloseCompanionDisplay();
                    SetSlideFullScreen(false);
                    break;
                // Nothing happens here. The loop sees the applied "end" and closes the window
                // after its next exchange.
                case "end": break;
                default: throw new InvalidOperationException("Unsupported remote command.");
            }
        }

        /// <summary>
        /// Does nothing when no session is running. Otherwise it cancels, waits for the loop to
        /// exit, then sends one final inactive exchange. The final exchange uses no token so it
        /// cannot be cancelled, and its errors are ignored, so the cleanup below always runs.
        /// </summary>
        private async System.Threading.Tasks.Task StopMobileRemoteAsync()
        {
            var cancellation = remoteCancellation;
            if (cancellation == null) return;
            cancellation.Cancel();
            if (remoteLoop != null) await remoteLoop;
            try { await ExchangeMobileRemoteAsync(false, System.Threading.CancellationToken.None); }
            catch { }
            cancellation.Dispose();
            remoteCancellation = null;
            remoteLoop = null;
            MobileRemoteText.Text = "Mobile: off";
            MobileRemoteButton.ToolTip = "Enable mobile presentation control";
        }

        /// <summary>
        /// Converts a solid brush to an RGB hex string and drops alpha. Any other brush gets a
        /// fixed fallback string.
        /// </summary>
        private static string RemoteBingoColor(System.Windows.Media.Brush brush) =>
            brush is System.Windows.Media.SolidColorBrush color
                ? $"#{color.Color.R:X2}{color.Color.G:X2}{color.Color.B:X2}"
                : "#237AB5";

        /// <summary>
        /// Returns false for actions that are not Bingo actions, so the caller can try other
        /// handlers. Every rejected Bingo action throws with a message the remote can show.
        /// </summary>
        private bool ApplyPresentationBingoCommand(PresentationRemoteCommand command)
        {
            var options = command.Options ?? new PresentationRemoteOptions();
            if (command.Action == "bingo_open")
            {
                var classes = GetRemoteClasses();
                // The remote sends a class index into GetRemoteClasses. A missing index becomes
                // -1, and ElementAtOrDefault then returns null, which throws.
                var option = classes.ElementAtOrDefault(options.ClassIndex ?? -1)
                    ?? throw new InvalidOperationException("Choose an available Windows class.");
                var termKey = $"Term {options.Term}";
                var groupStore = ClassPointSystemStoreService.LoadForCurrentUser();
                if (PresentationGroupPickerService.GetSavedGroupNames(groupStore, option.ClassName, termKey).Count == 0)
                    throw new InvalidOperationException("No Point System groups are saved for this class and term.");
                // Bingo opens only when a companion display is enabled and a separate monitor is
                // present.
                if (!openCompanionDisplay || !HasSeparatePresentationMonitor())
                    throw new InvalidOperationException("Connect a second display in Extend mode before opening Bingo.");
                GetRemoteToolDisplay();
                selectedRandomPickerClass = option;
                selectedGroupPickerTermKey = termKey;
                OnBingoClick(this, new System.Windows.RoutedEventArgs());
                var bingo = controlledBingoWindow;
                // After the click, the window must be visible and must show the requested class
                // and term. Otherwise the open is reported as failed and not as applied.
                if (bingo == null || !bingo.IsVisible)
                    throw new InvalidOperationException("The Bingo display is not ready.");
                bingo.SelectPresentationContext(option.ClassName, termKey);
                var loaded = bingo.GetPresentationState();
                if (loaded.ClassName != option.ClassName || loaded.TermKey != termKey)
                    throw new InvalidOperationException("The selected Bingo round could not be loaded. Check Windows.");
                return true;
            }
            if (controlledBingoWindow is not { IsVisible: true } activeBingo)
                throw new InvalidOperationException("Open Bingo first.");
            // The phone's Bingo key must match the current one exactly. Commands built against an
            // earlier Bingo state are rejected.
            if (!string.Equals(options.BingoKey, remoteBingoKey, StringComparison.Ordinal))
                throw new InvalidOperationException("Bingo changed on Windows. Refresh its controls before trying again.");
            var state = activeBingo.GetPresentationState();
            switch (command.Action)
            {
                case "bingo_group":
                    var group = state.Groups.FirstOrDefault(item => item.Number == options.GroupNumber)
                        ?? throw new InvalidOperationException("Choose a saved Point System group.");
                    activeBingo.SelectPresentationGroup(group.Name);
                    break;
                case "bingo_claim":
                case "bingo_clear":
                    // The group number must also match the currently selected group, so a claim
                    // cannot go to a group that was changed on Windows.
                    var selectedGroup = state.Groups.FirstOrDefault(item => item.Number == options.GroupNumber && item.Name == state.SelectedGroup)
                        ?? throw new InvalidOperationException("The selected Bingo group changed. Refresh before claiming a square.");
                    var cell = state.Cells.FirstOrDefault(item => item.Number == options.SquareNumber)
                        ?? throw new InvalidOperationException("Choose a square within the current Bingo grid.");
                    if (cell.OwnerName is not null && cell.OwnerName != selectedGroup.Name)
                        throw new InvalidOperationException("This square belongs to another group.");
                    // A claim only toggles an unowned square and a clear only an owned one.
                    // Repeating either command therefore changes nothing.
                    if (command.Action == "bingo_claim" && cell.OwnerName is null)
                        activeBingo.TogglePresentationSquare(cell.Number);
                    if (command.Action == "bingo_clear" && cell.OwnerName is not null)
                        activeBingo.ClearPresentationSquare(cell.Number);
                    break;
                case "bingo_undo": activeBingo.UndoPresentationChange(); break;
                case "bingo_redo": activeBingo.RedoPresentationChange(); break;
                case "bingo_reset": activeBingo.ResetPresentationRound(); break;
                case "bingo_pattern":
                    // The line must fit the smaller side of the grid. A 4×5 grid allows lengths up
                    // to 4.
                    if (options.LineLength > Math.Min(state.Rows, state.Columns))
                        throw new InvalidOperationException("The line length must fit within the current grid.");
                    activeBingo.SetPresentationPattern(
                        (BingoPattern)options.Pattern!.Value,
                        options.LineLength!.Value);
                    break;
                case "bingo_size":
                    activeBingo.SetPresentationGridSize(options.Rows!.Value, options.Columns!.Value);
                    break;
                case "bingo_close": activeBingo.Close(); break;
                default: return false;
            }
            return true;
        }

        /// <summary>
        /// Shortens a string so that its JSON-encoded UTF-8 form, with "..." appended, fits within
        /// maximumBytes. Text that already fits is returned unchanged.
        /// </summary>
        private static string RemoteOralText(string? value, int maximumBytes)
        {
            value ??= string.Empty;
            if (System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(value).Length <= maximumBytes)
                return value;

            // Binary search for the longest prefix that fits. Rounding middle up ensures low moves
            // forward. Example: "abcdefghij" with a limit of 10. 5 fits ("abcde..." is 10 bytes),
            // 8 gives 13 bytes and 6 gives 11, so the result is "abcde...".
            var low = 0;
            var high = value.Length;
            while (low < high)
            {
                var middle = (low + high + 1) / 2;
                if (System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(value[..middle] + "...").Length <= maximumBytes)
                    low = middle;
                else
                    high = middle - 1;
            }
            // Steps back one character so a surrogate pair is never split at the cut.
            if (low > 0 && char.IsHighSurrogate(value[low - 1])) low--;
            return value[..low] + "...";
        }

        /// <summary>
        /// Builds the oral recitation state for the remote. A hidden or missing tool reports
        /// closed, with zero counts and empty text.
        /// </summary>
        private object GetPresentationRemoteOralState()
        {
            var oralTool = controlledOralRecitationWindow is { IsVisible: true }
                ? controlledOralRecitationWindow
                : null;
            return new
            {
                Version = 1,
                IsOpen = oralTool != null,
                IsPickerRunning = oralTool?.IsPresentationPickerRunning ?? false,
                ClassIndex = GetRemoteClassIndex(oralTool?.PresentationRecitationClass),
                Term = oralTool?.PresentationPickerTermKey == "Term 3"
                    ? 3
                    : oralTool?.PresentationPickerTermKey == "Term 2" ? 2 : 1,
                StudentName = RemoteOralText(oralTool?.PresentationPickerStudentName, 400),
                StudentKey = oralTool?.PresentationRecitationStudentKey ?? string.Empty,
                RemainingText = RemoteOralText(oralTool?.PresentationPickerRemainingText, 200),
                Status = RemoteOralText(oralTool?.PresentationPickerStatus, 500),
                CanPick = oralTool?.CanPickPresentationStudent ?? false,
                CanResetPicker = oralTool?.CanResetPresentationPicker ?? false,
                CanChooseBox = oralTool?.CanChoosePresentationQuestion ?? false,
                CanReveal = oralTool?.CanRevealPresentationAnswer ?? false,
                CanMark = oralTool?.CanMarkPresentationAnswer ?? false,
                QuestionCount = oralTool?.PresentationQuestionCount ?? 0,
                RemainingQuestionCount =
                    oralTool?.PresentationRemainingQuestionCount ?? 0,
                AvailableBoxes = oralTool?.PresentationAvailableBoxes ?? [],
                QuestionId = oralTool?.PresentationQuestionId,
                QuestionNumber = oralTool?.PresentationQuestionNumber,
                Question = RemoteOralText(oralTool?.PresentationQuestion, 800),
                Answer = RemoteOralText(oralTool?.PresentationAnswer, 800),
                IsAnswerVisible = oralTool?.IsPresentationAnswerVisible ?? false,
                RecordedResult = oralTool?.PresentationRecordedResult,
                ResultCount = oralTool?.PresentationResultCount ?? 0,
                CorrectCount = oralTool?.PresentationCorrectCount ?? 0,
                WrongCount = (oralTool?.PresentationResultCount ?? 0)
                    - (oralTool?.PresentationCorrectCount ?? 0)
            };
        }

        private bool ApplyPresentationOralCommand(PresentationRemoteCommand command)
        {
            // Checks again on every call that the recitation window is visible, so each step fails
            // with a clear message once it is closed.
            OralRecitationWindow Oral()
            {
                if (controlledOralRecitationWindow is not { IsVisible: true } oral)
                    throw new InvalidOperationException("Open oral recitation first.");
                return oral;
            }

            var options = command.Options ?? new PresentationRemoteOptions();
            switch (command.Action)
            {
                // The class comes from the same index list that is sent to the remote. The window
                // opens on the display chosen by GetRemoteToolDisplay and is then attached as the
                // controlled tool.
                case "oral_open":
                    var option = GetRemoteClasses().ElementAtOrDefault(options.ClassIndex ?? -1)
                        ?? throw new InvalidOperationException("Choose an available Windows class.");
                    var oral = GetRemoteToolDisplay().OpenOralRecitationOnThisDisplay(option.ClassName);
                    oral.SetPresentationRecitationContext(option, options.Term!.Value);
                    AttachOralRecitationController(oral);
                    break;
                case "oral_pick":
                    // Checked first, so that an unavailable pick is acknowledged as failed with a
                    // reason.
                    if (!Oral().CanPickPresentationStudent)
                        throw new InvalidOperationException("No learner or question is available. Check the current recitation.");
                    Oral().PickPresentationStudent();
                    break;
                case "oral_reset_picker":
                    if (!Oral().CanResetPresentationPicker)
                        throw new InvalidOperationException("Wait for the picker before resetting it.");
                    Oral().ResetPresentationPicker();
                    break;
                case "oral_reset_boxes":
                    Oral().ResetPresentationQuestionBoxes();
                    break;
                case "oral_box":
                    Oral().ChoosePresentationQuestion(options.BoxNumber!.Value, options.StudentKey);
                    break;
                case "oral_reveal":
                    Oral().RevealPresentationAnswer(options.StudentKey, options.QuestionId);
                    break;
                case "oral_correct":
                    Oral().MarkPresentationAnswer(options.StudentKey, options.QuestionId, true);
                    break;
                case "oral_wrong":
                    Oral().MarkPresentationAnswer(options.StudentKey, options.QuestionId, false);
                    break;
                case "oral_boxes":
                    Oral().ShowPresentationQuestionBoxes(
                        options.StudentKey, options.QuestionId);
                    break;
                case "oral_close":
                    Oral().Close();
                    break;
                default:
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Lists classes that have at least one non-blank student name. It stops before the
        /// estimated payload would exceed 6000 bytes or the list would pass 100 classes. Each class
        /// counts its encoded label plus 80 bytes. With 20-byte labels, the 60th class reaches 6000
        /// and is kept, and the 61st stops the list.
        /// </summary>
        private System.Collections.Generic.List<RandomPickerClassOption> GetRemoteClasses()
        {
            var classes = new System.Collections.Generic.List<RandomPickerClassOption>();
            var estimatedBytes = 0;
            foreach (var candidate in randomPickerClassOptions
                .Where(option => option.StudentNames.Any(name => !string.IsNullOrWhiteSpace(name))))
            {
                estimatedBytes += System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
                    RemoteLabel($"{candidate.ClassName} - {candidate.SubjectName}", 80),
                    CyreDor.UI.Services.PresentationBluetoothProtocol.Json).Length + 80;
                if (estimatedBytes > 6000 || classes.Count == 100) break;
                classes.Add(candidate);
            }
            return classes;
        }

        /// <summary>
        /// Keeps the first limit UTF-16 characters. Null becomes an empty string.
        /// </summary>
        private static string RemoteLabel(string? value, int limit = 200) =>
            (value ?? string.Empty)[..Math.Min(value?.Length ?? 0, limit)];

        /// <summary>
        /// Matches by reference against a freshly built list. The index is -1 for null or for a
        /// class that is not in the list.
        /// </summary>
        private int GetRemoteClassIndex(RandomPickerClassOption? option) =>
            GetRemoteClasses().FindIndex(item => ReferenceEquals(item, option));

        /// <summary>
        /// Uses the class name as the history key without starting a new cycle. A class whose cycle
        /// is used up reports 0 unless repeats are allowed.
        /// </summary>
        private int RemainingRemotePickerLearners(RandomPickerClassOption? option)
        {
            return option == null
                ? 0
                : GetRandomPickerCandidates(option.ClassName, option.StudentNames).Count;
        }
    }
}
