/*
 * Runs the presentation window's full-screen layout, slide loading, and the controls for a random
 * learner or group picker, classroom timer and point slideshow, which may open on a companion
 * display. Prepared slides come from an awaited task and are filtered to those whose image file
 * exists; any failure turns the loading overlay into an error message and disables navigation. A
 * picker overlay becomes the controlled overlay: this window subscribes to its state-change and
 * close events, mirrors its state into a control bar, and detaches when it closes. Picker history
 * is kept in memory per trimmed class name and persisted through RandomPickerHistoryStoreService
 * by loading the store, changing some fields and saving it, so the other stored fields are kept.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using CyreDor.Application.Services;
using CyreDor.Application.ViewModels;

namespace CyreDor.UI.Views;

public partial class PowerPointStandalonePresentationWindow : Window, IComponentConnector, IStyleConnector
{
    /// <summary>
    /// Switches between normal and full-screen layout by collapsing or restoring the header,
    /// footer, preview column and splitter, and makes the window topmost only while full screen.
    /// </summary>
    private void SetSlideFullScreen(bool isFullScreen)
    {
        // The preview width is captured only when moving from normal to full screen, because
        // repeated full-screen calls would otherwise store the collapsed width of 0 as the width
        // to restore.
        if (isFullScreen && !isSlideFullScreen)
        {
            GridLength actualWidth;
            // ActualWidth is 0 before the first layout pass, so the declared column width is kept
            // instead of a zero pixel width.
            if (CurrentPreviewColumn.ActualWidth <= 0.0)
            {
                actualWidth = CurrentPreviewColumn.Width;
            }
            else
            {
                actualWidth = new GridLength(CurrentPreviewColumn.ActualWidth);
            }
            currentPreviewWidth = actualWidth;
        }
        isSlideFullScreen = isFullScreen;
        HeaderRow.Height = isFullScreen ? new GridLength(0.0) : GridLength.Auto;
        FooterRow.Height = isFullScreen ? new GridLength(0.0) : GridLength.Auto;
        // The 220 minimum must be removed while full screen, or the column could not collapse to
        // its zero width.
        CurrentPreviewColumn.MinWidth = isFullScreen ? 0.0 : 220.0;
        // Leaving full screen restores the width captured on entry, or the width loaded from
        // persisted state if full screen was never entered.
        CurrentPreviewColumn.Width = (isFullScreen ? new GridLength(0.0) : currentPreviewWidth);
        PreviewSplitterColumn.Width = (isFullScreen ? new GridLength(0.0) : new GridLength(8.0));
        HeaderBar.Visibility = (isFullScreen ? Visibility.Collapsed : Visibility.Visible);
        FooterBar.Visibility = (isFullScreen ? Visibility.Collapsed : Visibility.Visible);
        CurrentSlidePreviewPanel.Visibility = (isFullScreen ? Visibility.Collapsed : Visibility.Visible);
        PreviewGridSplitter.Visibility = (isFullScreen ? Visibility.Collapsed : Visibility.Visible);
        SlideFrame.Margin = (isFullScreen ? new Thickness(0.0) : new Thickness(18.0));
        SlideFrame.BorderThickness = (isFullScreen ? new Thickness(0.0) : new Thickness(1.0));
        SlideFrame.CornerRadius = (isFullScreen ? new CornerRadius(0.0) : new CornerRadius(8.0));
        Topmost = isFullScreen;
        // Video playback and overlay positions depend on the layout just changed, so they are
        // recomputed after it.
        UpdateVideoPlaybackState();
        UpdateVideoOverlayLayout();
    }

    /// <summary>
    /// Awaits slides prepared elsewhere, keeps only those whose image file exists, and starts at
    /// the first slide; the list can end up empty when no image files are found.
    /// </summary>
    private async Task LoadPreparedSlidesAsync(Task<IReadOnlyList<PowerPointSlideContent>> slidesTask)
    {
        try
        {
            // The await lets an exception from slide preparation reach the catch below, as can a
            // failure while showing the first slide or opening the companion display.
            slides = (await slidesTask).Where((PowerPointSlideContent slide) => File.Exists(slide.ImagePath)).ToList();
            currentSlideIndex = 0;
            PresentationLoadingOverlay.Visibility = Visibility.Collapsed;
            ShowCurrentSlide();
            OpenCompanionDisplayIfReady();
        }
        catch (Exception ex)
        {
            ShowLoadingState("Slideshow unavailable", "CyreDor could not prepare this slideshow. " + ex.Message + " Press Esc to close.");
            // ShowLoadingState turns on the indeterminate progress animation, so it is turned off
            // after it to show that loading has stopped.
            LoadingProgressBar.IsIndeterminate = false;
            PreviousButton.IsEnabled = false;
            NextButton.IsEnabled = false;
            ChooseSlideButton.IsEnabled = false;
        }
    }

    /// <summary>
    /// Puts the window into a waiting state: active videos are stopped, slide and preview images
    /// cleared, the loading overlay shown with the given title and status, and slide navigation
    /// disabled.
    /// </summary>
    private void ShowLoadingState(string title, string status)
    {
        StopActiveVideos();
        SlideImage.Source = null;
        CurrentSlidePreviewImage.Source = null;
        CurrentSlidePreviewEmptyText.Visibility = Visibility.Visible;
        CurrentSlidePreviewStatusText.Text = "Preparing preview...";
        CurrentSlideNotesText.Text = "No notes for this slide.";
        LoadingTitleText.Text = title;
        LoadingStatusText.Text = status;
        LoadingProgressBar.IsIndeterminate = true;
        PresentationLoadingOverlay.Visibility = Visibility.Visible;
        SlideCounterText.Text = "Preparing slides...";
        PreviousButton.IsEnabled = false;
        NextButton.IsEnabled = false;
        ChooseSlideButton.IsEnabled = false;
    }

    /// <summary>
    /// Shows the slide picker as a modal dialog and jumps to the chosen slide; nothing happens when
    /// there are no slides.
    /// </summary>
    private void OpenSlidePicker()
    {
        if (slides.Count == 0)
        {
            return;
        }
        // The picker is made topmost whenever this window is topmost, is the companion display, or
        // is full screen, so it cannot open hidden behind a topmost presentation.
        PowerPointSlidePickerWindow picker = new PowerPointSlidePickerWindow(slides, currentSlideIndex, PresentationTitleText.Text)
        {
            Owner = this,
            Topmost = (base.Topmost
                                 || isCompanionDisplay
                                 || isSlideFullScreen)
    };
        // Navigation happens only when the dialog returns true with a non-negative index;
        // cancelling leaves the current slide unchanged.
        if (picker.ShowDialog() == true && picker.SelectedSlideIndex >= 0)
        {
            GoToSlide(picker.SelectedSlideIndex);
        }
        // Focus returns to this window after the modal dialog closes, so keyboard input reaches
        // the presentation again.
        Activate();
        Focus();
    }

    /// <summary>
    /// Returns false only when no companion display window exists or can be opened; true means the
    /// request was handled, even when no class with learners was available to pick from.
    /// </summary>
    private bool ShowRandomStudentOnCompanion()
    {
        if (useGroupPicker)
        {
            return ShowRandomGroupOnCompanion();
        }

        if (companionDisplayWindow == null)
        {
            OpenCompanionDisplayIfReady();
        }

        if (companionDisplayWindow == null)
        {
            return false;
        }

        // SelectRandomStudent has already recorded the chosen learner in history, before the
        // companion animation starts.
        var selection = SelectRandomStudent();
        if (selection == null)
        {
            return true;
        }

        // A fresh manual student spin should target the learner list again.
        pendingGroupPick = null;

        var controller = companionDisplayWindow.StartRandomStudentSelectionOnThisDisplay(
                selection.Value.StudentNames,
                selection.Value.PreselectedStudentName,
                selection.Value.Option.ClassName,
                selection.Value.Option.SubjectName);
        AttachRandomStudentController(controller);
        return true;
    }

    /// <summary>
    /// Makes the given overlay the controlled one; if it already is, the event subscriptions are
    /// left as they are so its handlers are not attached twice.
    /// </summary>
    private void AttachRandomStudentController(PowerPointRandomStudentOverlayWindow overlayWindow)
    {
        if (!object.ReferenceEquals(controlledRandomStudentOverlayWindow, overlayWindow))
        {
            // Any previously controlled overlay is unsubscribed first, so its late events cannot
            // change this control bar.
            DetachRandomStudentController();
            controlledRandomStudentOverlayWindow = overlayWindow;
            overlayWindow.SelectionStateChanged += OnControlledRandomStudentStateChanged;
            overlayWindow.Closed += OnControlledRandomStudentOverlayClosed;
        }
        RandomPickerControlBar.Visibility = Visibility.Visible;
        UpdateRandomPickerHistoryPanel(overlayWindow.CurrentClassName);
        SyncRandomStudentController(overlayWindow);
    }

    /// <summary>
    /// Clears the pending and controlled group state even when no overlay is attached, and hides
    /// the control bar and history popup.
    /// </summary>
    private void DetachRandomStudentController()
    {
        pendingGroupPick = null;
        controlledGroupSelection = null;
        if (controlledRandomStudentOverlayWindow != null)
        {
            controlledRandomStudentOverlayWindow.SelectionStateChanged -= OnControlledRandomStudentStateChanged;
            controlledRandomStudentOverlayWindow.Closed -= OnControlledRandomStudentOverlayClosed;
            controlledRandomStudentOverlayWindow = null;
        }
        RandomPickerControlBar.Visibility = Visibility.Collapsed;
        RandomPickerHistoryPopup.IsOpen = false;
    }

    private void OnControlledRandomStudentStateChanged(object? sender, EventArgs e)
    {
        // Events from an overlay that is no longer the controlled one are ignored.
        if (sender is PowerPointRandomStudentOverlayWindow overlayWindow && object.ReferenceEquals(overlayWindow, controlledRandomStudentOverlayWindow))
        {
            SyncRandomStudentController(overlayWindow);
        }
    }

    private void OnControlledRandomStudentOverlayClosed(object? sender, EventArgs e)
    {
        // Only closing the currently controlled overlay detaches; a stale overlay closing later
        // leaves the newer controller attached.
        if (sender is PowerPointRandomStudentOverlayWindow overlayWindow && object.ReferenceEquals(overlayWindow, controlledRandomStudentOverlayWindow))
        {
            DetachRandomStudentController();
        }
    }

    /// <summary>
    /// Copies the overlay's state into the control bar, for example a running group spin shows
    /// "Selecting group" with the class name, disables the spin button and uses the thin border.
    /// </summary>
    private void SyncRandomStudentController(PowerPointRandomStudentOverlayWindow overlayWindow)
    {
        // Setting the slider below raises its change handler; this flag stops that handler from
        // sending the scale back to the overlay and saving it.
        isSyncingRandomPickerControls = true;
        try
        {
            var selectionTitle = overlayWindow.IsGroupSelection ? "group" : "learner";
            var statusPrefix = overlayWindow.IsSelectionRunning ? $"Selecting {selectionTitle}" : $"Selected {selectionTitle}";
            RandomPickerControllerClassText.Text = (string.IsNullOrWhiteSpace(overlayWindow.CurrentClassName) ? statusPrefix : $"{statusPrefix}  |  {overlayWindow.CurrentClassName}");
            RandomPickerControllerStudentText.Text = overlayWindow.CurrentStudentName;
            RandomPickerSpinAgainText.Text = (overlayWindow.IsGroupSelection ? "Spin Again" : "Pick Again");
            RandomPickerSpinAgainButton.IsEnabled = !overlayWindow.IsSelectionRunning;
            RandomPickerHistoryEmptyText.Text = (overlayWindow.IsGroupSelection ? "No groups selected yet." : "No learners selected yet.");
            RandomPickerAllowRepeatCheckBox.ToolTip = $"Allow a selected {selectionTitle} to be picked again";
            // The overlay scale is a factor, so 1.25 becomes a slider value of 125.
            RandomPickerDisplaySizeSlider.Value = overlayWindow.PresentationDisplayScale * 100.0;
            RandomPickerDisplaySizeText.Text = $"Picker size {Math.Round(RandomPickerDisplaySizeSlider.Value):0}%";
            RandomPickerControlBar.Background = (overlayWindow.IsSelectionRunning ? RandomPickerSelectingControlBackgroundBrush : RandomPickerSelectedControlBackgroundBrush);
            RandomPickerControlBar.BorderBrush = (overlayWindow.IsSelectionRunning ? RandomPickerSelectingControlBorderBrush : RandomPickerSelectedControlBorderBrush);
            RandomPickerControlBar.BorderThickness = new Thickness(overlayWindow.IsSelectionRunning ? 1 : 3);
        }
        finally
        {
            isSyncingRandomPickerControls = false;
        }
        // Called after the sync flag is cleared, so completed group picks are recorded whether or
        // not the control updates above succeeded.
        RecordCompletedGroupPick(overlayWindow);
    }

    private void OnRandomPickerDisplaySizeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The handler can run while the window's controls are still being created, before the size
        // text exists.
        if (RandomPickerDisplaySizeText != null)
        {
            RandomPickerDisplaySizeText.Text = $"Picker size {Math.Round(e.NewValue):0}%";
        }

        // Only a user-driven change with an attached overlay updates the overlay and the stored
        // size.
        if (!isSyncingRandomPickerControls && controlledRandomStudentOverlayWindow is { } overlayWindow)
        {
            // The slider works in percent and the overlay in factors: 150 becomes 1.5.
            overlayWindow.SetPresentationDisplayScale(e.NewValue / 100.0);
            (isCompanionDisplay ? this : companionDisplayWindow)?.RepositionRandomStudentOverlay();
            var store = RandomPickerHistoryStoreService.LoadForCurrentUser(randomPickerStorageDirectory);
            // The stored percent comes from the scale read back from the overlay after it was set,
            // not from the slider value.
            store.PresentationPickerSizePercent = (int)Math.Round(overlayWindow.PresentationDisplayScale * 100.0);
            RandomPickerHistoryStoreService.SaveForCurrentUser(store, randomPickerStorageDirectory);
        }
    }

    private void OnRandomPickerHistoryClick(object sender, RoutedEventArgs e)
    {
        // The panel is refreshed before toggling, so the popup shows current entries when it
        // opens.
        UpdateRandomPickerHistoryPanel();
        RandomPickerHistoryPopup.IsOpen = !RandomPickerHistoryPopup.IsOpen;
    }

    private void OnRandomPickerClearHistoryClick(object sender, RoutedEventArgs e)
    {
        var historyKey = GetRandomPickerHistoryKey(null);
        ClearRandomPickerHistory(historyKey);
        RandomPickerHistoryPopup.IsOpen = true;
    }

    /// <summary>
    /// Removes the class's history and its cycle start number, then saves; a blank name removes and
    /// saves nothing but still refreshes the panel.
    /// </summary>
    private void ClearRandomPickerHistory(string className)
    {
        className = className.Trim();
        if (!string.IsNullOrWhiteSpace(className))
        {
            randomStudentHistoryByClass.Remove(className);
            randomPickerCycleStartNumbers.Remove(className);
            SavePersistedRandomPickerHistory();
        }
        UpdateRandomPickerHistoryPanel(className);
    }

    /// <summary>
    /// Adds a pick to the front of the class's list, so the newest entry is shown first, then saves
    /// and refreshes the panel.
    /// </summary>
    private void AddRandomPickerHistory(string className, string studentName)
    {
        var normalizedClassName = className.Trim();
        if (!randomStudentHistoryByClass.TryGetValue(normalizedClassName, out var historyList))
        {
            historyList = new List<PowerPointRandomPickerHistoryEntry>();
            randomStudentHistoryByClass[normalizedClassName] = historyList;
        }

        // The number is the highest existing number plus one rather than the count: entries
        // numbered 5 and 2 give the next pick number 6, and an empty list starts at 1.
        historyList.Insert(0, new PowerPointRandomPickerHistoryEntry(historyList.Count == 0 ? 1 : historyList.Max((PowerPointRandomPickerHistoryEntry entry) => entry.Number) + 1, studentName, DateTime.Now));
        SavePersistedRandomPickerHistory();
        UpdateRandomPickerHistoryPanel(normalizedClassName);
    }

    /// <summary>
    /// Restores slider sizes, the preview width and per-class history from the store; persisted
    /// values are clamped into the ranges the layout accepts.
    /// </summary>
    private void LoadPersistedPresentationState()
    {
        var store = RandomPickerHistoryStoreService.LoadForCurrentUser(randomPickerStorageDirectory);
        // A stored picker size of 250 becomes 200 and one of 50 becomes 75; the timer size range
        // stops at 160.
        RandomPickerDisplaySizeSlider.Value = Math.Clamp(store.PresentationPickerSizePercent, 75, 200);
        TimerDisplaySizeSlider.Value = Math.Clamp(store.PresentationTimerSizePercent, 75, 160);
        // A non-finite stored width, such as NaN, falls back to 300; finite widths are clamped
        // into 220–600, so 900 becomes 600.
        currentPreviewWidth = new GridLength(double.IsFinite(store.PresentationPreviewPanelWidth) ? Math.Clamp(store.PresentationPreviewPanelWidth, 220.0, 600.0) : 300.0);
        CurrentPreviewColumn.Width = currentPreviewWidth;
        foreach (var historyRow in store.PresentationHistories ?? new Dictionary<string, List<RandomPickerHistoryEntryStore>>())
        {
            // Keys are trimmed, so two stored keys that differ only by surrounding spaces end with
            // the later one replacing the earlier.
            var normalizedClassName = historyRow.Key?.Trim();
            if (string.IsNullOrWhiteSpace(normalizedClassName))
            {
                continue;
            }

            var entries = new List<PowerPointRandomPickerHistoryEntry>();
            foreach (var savedEntry in historyRow.Value ?? new List<RandomPickerHistoryEntryStore>())
            {
                // Entries with a blank name or a timestamp that does not parse are dropped;
                // RoundtripKind matches the "O" format written when saving.
                if (!string.IsNullOrWhiteSpace(savedEntry.Name) && DateTime.TryParse(savedEntry.PickedAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var pickedAt))
                {
                    // A stored number of 0 or less is replaced by the entry's position among the
                    // entries kept so far, counting from 1.
                    entries.Add(new PowerPointRandomPickerHistoryEntry((savedEntry.Number > 0) ? savedEntry.Number : (entries.Count + 1), savedEntry.Name.Trim(), pickedAt));
                }
            }
            randomStudentHistoryByClass[normalizedClassName] = entries;
        }
        foreach (var cycleStart in store.PresentationCycleStartNumbers ?? new Dictionary<string, int>())
        {
            var key = cycleStart.Key.Trim();
            // Cycle start numbers are kept only for classes with restored entries, clamped to at
            // most the highest entry number: a stored 10 with entries up to 7 becomes 7.
            if (randomStudentHistoryByClass.TryGetValue(key, out var entries) && entries.Count > 0)
            {
                randomPickerCycleStartNumbers[key] = Math.Clamp(cycleStart.Value, 0, entries.Max((PowerPointRandomPickerHistoryEntry entry) => entry.Number));
            }
        }
    }

    /// <summary>
    /// Replaces the stored histories and cycle start numbers with copies of the in-memory state
    /// while leaving the store's other fields as loaded.
    /// </summary>
    private void SavePersistedRandomPickerHistory()
    {
        var store = RandomPickerHistoryStoreService.LoadForCurrentUser(randomPickerStorageDirectory);
        store.PresentationHistories = randomStudentHistoryByClass.ToDictionary(historyRow => historyRow.Key, (KeyValuePair<string, List<PowerPointRandomPickerHistoryEntry>> historyRow) => historyRow.Value.Select(delegate (PowerPointRandomPickerHistoryEntry entry)
        {
            RandomPickerHistoryEntryStore obj = new RandomPickerHistoryEntryStore();
            DateTime selectedAt = entry.SelectedAt;
            obj.Number = entry.Number;
            obj.Name = entry.Name;
            // Timestamps are written in the round-trip "O" format with the invariant culture so
            // they parse back the same way on load.
            obj.PickedAt = selectedAt.ToString("O", CultureInfo.InvariantCulture);
            return obj;
        }).ToList());
        store.PresentationCycleStartNumbers = new Dictionary<string, int>(randomPickerCycleStartNumbers);
        RandomPickerHistoryStoreService.SaveForCurrentUser(store, randomPickerStorageDirectory);
    }

    /// <summary>
    /// A blank key or a class with no history shows an empty list, which shows the empty text
    /// instead of the list box.
    /// </summary>
    private void UpdateRandomPickerHistoryPanel(string? className = null)
    {
        var historyKey = GetRandomPickerHistoryKey(className);
        IReadOnlyList<PowerPointRandomPickerHistoryEntry> entries;
        if (!string.IsNullOrWhiteSpace(historyKey) && randomStudentHistoryByClass.TryGetValue(historyKey, out var historyList))
        {
            entries = historyList;
        }
        else
        {
            entries = new List<PowerPointRandomPickerHistoryEntry>();
        }
        RandomPickerHistoryHeaderText.Text = $"Selection History ({entries.Count})";
        // In group mode the heading shows class, term (defaulting to "Term 1") and candidate group
        // count; otherwise it shows the history key, or "Random Picker" when there is none.
        RandomPickerHistoryClassText.Text = ((controlledRandomStudentOverlayWindow is { IsGroupSelection: true } overlayWindow) ? $"{overlayWindow.CurrentClassName} - {controlledGroupSelection?.TermKey ?? "Term 1"} - {overlayWindow.SelectionCandidateCount} groups" : (string.IsNullOrWhiteSpace(historyKey) ? "Random Picker" : historyKey));
        RandomPickerHistoryButtonText.Text = (entries.Count == 0 ? "History" : $"History ({entries.Count})");
        // Each row reads like "3.  Name    2:05 PM", formatted with the current culture.
        RandomPickerHistoryListBox.ItemsSource = entries.Select((PowerPointRandomPickerHistoryEntry entry) => $"{entry.Number}.  {entry.Name}    {entry.SelectedAt:h:mm tt}").ToList();
        RandomPickerHistoryEmptyText.Visibility = ((entries.Count != 0) ? Visibility.Collapsed : Visibility.Visible);
        RandomPickerHistoryListBox.Visibility = ((entries.Count != 0) ? Visibility.Visible : Visibility.Collapsed);
    }

    /// <summary>
    /// Prefers the controlled overlay's class, then the preferred matching class option, and
    /// returns an empty string when neither exists.
    /// </summary>
    private string GetCurrentRandomPickerHistoryClassName()
    {
        if (!string.IsNullOrWhiteSpace(controlledRandomStudentOverlayWindow?.CurrentClassName))
        {
            return controlledRandomStudentOverlayWindow.CurrentClassName.Trim();
        }
        return RandomPickerClassOptionMatcher.FindPreferredClassOption(randomPickerClassOptions, GetPreferredClassName())?.ClassName?.Trim() ?? string.Empty;
    }

    private void OnRandomStudentSpinControlClick(object sender, RoutedEventArgs e)
    {
        // A visible controlled overlay is re-spun in place; otherwise a new picker is started on
        // the presentation display.
        if (RestartControlledRandomStudentSelection())
        {
            return;
        }

        StartRandomPickerOnPresentationDisplay();
    }

    /// <summary>
    /// Returns false only when there is no visible controlled overlay, so the caller starts a new
    /// one; a click during a running spin is absorbed and returns true.
    /// </summary>
    private bool RestartControlledRandomStudentSelection()
    {
        var overlayWindow = controlledRandomStudentOverlayWindow;
        if (overlayWindow == null || !overlayWindow.IsVisible)
        {
            return false;
        }

        if (overlayWindow.IsSelectionRunning)
        {
            return true;
        }

        if (overlayWindow.IsGroupSelection)
        {
            var targetWindow = isCompanionDisplay ? this : companionDisplayWindow;
            // Group re-spins allow repeats and run on the companion display, which is this window
            // when it is the companion.
            return targetWindow != null && SpinGroupOnDisplay(targetWindow, allowRepeats: true);
        }

        // A learner re-spin picks a new preselected name, which is recorded in history before the
        // animation plays.
        var selection = SelectRandomStudent();
        if (selection == null)
        {
            return true;
        }

        overlayWindow.StartSelectionAnimation(selection.Value.StudentNames, selection.Value.PreselectedStudentName, selection.Value.Option.ClassName, selection.Value.Option.SubjectName);
        SyncRandomStudentController(overlayWindow);
        return true;
    }

    /// <summary>
    /// Closes the overlay on whichever window hosts it, then detaches here even if no overlay was
    /// open.
    /// </summary>
    private void OnRandomStudentCloseControlClick(object sender, RoutedEventArgs e)
    {
        if (isCompanionDisplay)
        {
            CloseRandomStudentOverlayOnThisDisplay();
        }
        else
        {
            companionDisplayWindow?.CloseRandomStudentOverlayOnThisDisplay();
        }

        DetachRandomStudentController();
    }

    /// <summary>
    /// Opens the companion display when possible and returns null when none is available; otherwise
    /// the timer opened there is attached to this window's controls.
    /// </summary>
    private ClassroomTimerWindow? OpenTimerOnCompanion()
    {
        OpenCompanionDisplayIfReady();
        if (companionDisplayWindow == null)
        {
            return null;
        }

        var timerWindow = companionDisplayWindow.OpenTimerOnThisDisplay();
        AttachTimerController(timerWindow);
        return timerWindow;
    }

    /// <summary>
    /// Returns false only when no companion display exists or can be opened; every other outcome,
    /// including no selection or no learners, counts as handled.
    /// </summary>
    private bool OpenPointSlideshowOnCompanion()
    {
        if (companionDisplayWindow == null)
        {
            OpenCompanionDisplayIfReady();
        }

        if (companionDisplayWindow == null)
        {
            return false;
        }

        // An existing slideshow is brought forward and reattached rather than replaced.
        if (companionDisplayWindow.BringExistingPointSlideshowToFront())
        {
            if (companionDisplayWindow.activePointSlideshowWindow is { } restoredWindow)
            {
                AttachPointSlideshowController(restoredWindow);
            }

            return true;
        }

        var selection = SelectPointSlideshowClass();
        if (selection == null)
        {
            return true;
        }

        var slides = BuildPointSlides(selection, GetSelectedPointSlideshowTermKey());
        if (slides.Count == 0)
        {
            ShowNoPointSlideshowLearnersMessage();
            return true;
        }

        var slideshowWindow = companionDisplayWindow.OpenPointSlideshowOnThisDisplay(
            selection.ClassName,
            slides,
            showDashboard: true);
        // The selected class is remembered only when the companion actually opened a slideshow
        // window.
        if (slideshowWindow != null)
        {
            selectedPointSlideshowClass = selection;
            AttachPointSlideshowController(slideshowWindow);
        }

        return true;
    }

    /// <summary>
    /// Same flow as the companion version, but the overlay is started on this window itself.
    /// </summary>
    private void ShowRandomStudentOnThisDisplay()
    {
        var selection = SelectRandomStudent();
        if (selection == null)
        {
            return;
        }

        pendingGroupPick = null;
        var controller = StartRandomStudentSelectionOnThisDisplay(
            selection.Value.StudentNames,
            selection.Value.PreselectedStudentName,
            selection.Value.Option.ClassName,
            selection.Value.Option.SubjectName);
        AttachRandomStudentController(controller);
    }

    /// <summary>
    /// Picks a class, builds its de-duplicated learner list and chooses one eligible learner at
    /// random, recording that pick in history; returns null when no class or no learner is
    /// available.
    /// </summary>
    private (RandomPickerClassOption Option, IReadOnlyList<string> StudentNames, string PreselectedStudentName)? SelectRandomStudent()
    {
        // Only classes with at least one non-blank name are offered to the preferred-class match.
        var availableOptions = randomPickerClassOptions.Where((RandomPickerClassOption option) => option.StudentNames.Any((string name) => !string.IsNullOrWhiteSpace(name))).ToList();
        // An explicitly selected class takes priority over the preferred match and is not filtered
        // by the list above, so its names are checked next.
        var selectedOption = selectedRandomPickerClass ?? RandomPickerClassOptionMatcher.FindPreferredClassOption(availableOptions, GetPreferredClassName());
        if (selectedOption == null)
        {
            return null;
        }
        // Names are trimmed, blanks dropped and duplicates merged case-insensitively: "Ana" and "
        // ana " become one entry, keeping the first spelling.
        var studentNames = selectedOption.StudentNames.Select((string name) => name.Trim()).Where((string name) => !string.IsNullOrWhiteSpace(name)).Distinct(StringComparer.CurrentCultureIgnoreCase).ToList();
        if (studentNames.Count == 0)
        {
            return null;
        }
        // Candidates come from the class's pick cycle, and this call updates the stored cycle
        // state.
        var eligibleNames = GetRandomPickerCandidates(selectedOption.ClassName, studentNames, updateCycleState: true);
        // Every eligible name has the same chance, chosen by index from 0 to count − 1.
        var preselectedStudentName = eligibleNames[randomStudentSelector.Next(eligibleNames.Count)];
        AddRandomPickerHistory(selectedOption.ClassName, preselectedStudentName);
        return (selectedOption, studentNames, preselectedStudentName);
    }
}
