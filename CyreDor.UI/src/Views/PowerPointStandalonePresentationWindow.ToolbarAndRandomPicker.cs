/*
 * Runs the presentation window's toolbar, keyboard routing, slide full-screen switching, slide
 * loading, and the controller side of the random learner picker, including per-class pick history
 * saved through RandomPickerHistoryStoreService. A window acts either as the control window or as
 * the companion display (isCompanionDisplay), and several actions behave differently for each. On
 * the control window, toolbar actions are sent to the companion; on the companion, they run
 * locally or are passed to the owning control window. When the picker overlay starts,
 * AttachRandomStudentController subscribes to its events, and SyncRandomStudentController mirrors
 * its state into the control bar. Key presses pass first through OnWindowPreviewKeyDown, which can
 * restart a pick, and then through OnWindowKeyDown, which routes them by priority.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CyreDor.Application.Services;
using CyreDor.Application.ViewModels;
using Microsoft.Win32;
using MediaBrush = System.Windows.Media.Brush;
using Timer = System.Timers.Timer;

namespace CyreDor.UI.Views;

public partial class PowerPointStandalonePresentationWindow : Window
{
    /// <summary>
    /// Moves the picker, timer and point-slideshow bars into the shared overlay host. Each bar is
    /// removed from its current panel first because a WPF element can have only one parent, and
    /// adding it while it is still attached would throw.
    /// </summary>
    private void PreparePresentationControlOverlays()
    {
        if (RandomPickerControlBar.Parent is Panel randomPickerParent)
        {
            randomPickerParent.Children.Remove(RandomPickerControlBar);
        }

        if (TimerControlBar.Parent is Panel timerParent)
        {
            timerParent.Children.Remove(TimerControlBar);
        }

        if (PointSlideshowControlBar.Parent is Panel pointSlideshowParent)
        {
            pointSlideshowParent.Children.Remove(PointSlideshowControlBar);
        }

        // The adding order sets the stacking order from top to bottom. The first two bars get an
        // 8-pixel bottom margin as spacing, and the last bar gets none.
        PresentationControlOverlayHost.Children.Add(RandomPickerControlBar);
        PresentationControlOverlayHost.Children.Add(TimerControlBar);
        PresentationControlOverlayHost.Children.Add(PointSlideshowControlBar);
        RandomPickerControlBar.Margin = new Thickness(0, 0, 0, 8);
        TimerControlBar.Margin = new Thickness(0, 0, 0, 8);
        PointSlideshowControlBar.Margin = new Thickness(0);
        RandomPickerControlBar.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        TimerControlBar.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        PointSlideshowControlBar.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
    }

    private async void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        // The companion display never shows the Bluetooth remote button; only the control window
        // does.
        BluetoothRemoteButton.Visibility = isCompanionDisplay ? Visibility.Collapsed : Visibility.Visible;
        isWindowLoaded = true;
        // The window is marked loaded and keep-awake starts before anything awaits, so both are in
        // place while slides are still loading.
        BeginPresentationKeepAwake();
        if (startFullScreen)
        {
            PresentOnDisplay(false);
        }

        Focus();
        // Both branches end in OpenCompanionDisplayIfReady(false). The loading path calls it only
        // after the slides have been shown, so the companion opens with content.
        if (pendingSlidesTask != null)
        {
            await LoadPreparedSlidesAsync(pendingSlidesTask);
        }
        else
        {
            OpenCompanionDisplayIfReady(false);
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnSpinWheelClick(object sender, RoutedEventArgs e)
    {
        OpenPresentationPickerOptions();
    }

    private void OnTimerClick(object sender, RoutedEventArgs e)
    {
        // On the control window the timer opens on the companion display, and a null result means
        // the companion is not ready yet. On the companion itself, the timer opens locally and
        // this window becomes its controller.
        if (!isCompanionDisplay)
        {
            var timerWindow = OpenTimerOnCompanion();
            if (timerWindow is null)
            {
                AppMessageBox.Show(
                    "The fullscreen presentation display is not ready yet. Please wait for the slide preview to load, then try again.",
                    "Presentation Display Not Ready",
                    MessageBoxImage.Information);
            }

            return;
        }

        var controlledTimerWindow = OpenTimerOnThisDisplay();
        AttachTimerController(controlledTimerWindow);
    }

    private void OnPointSlideshowClick(object sender, RoutedEventArgs e)
    {
        // Needs at least one class option that has one or more student names. Otherwise nothing
        // opens, whichever display is in use.
        if (!randomPickerClassOptions.Any(option => option.StudentNames.Count > 0))
        {
            AppMessageBox.Show(
                "Please upload or add student names first, then open the point slideshow again.",
                "No Learners Found",
                MessageBoxImage.Warning);
            return;
        }

        if (!isCompanionDisplay)
        {
            if (!OpenPointSlideshowOnCompanion())
            {
                AppMessageBox.Show(
                    "The fullscreen presentation display is not ready yet. Please wait for the slide preview to load, then try again.",
                    "Presentation Display Not Ready",
                    MessageBoxImage.Information);
            }

            return;
        }

        OpenPointSlideshowFromThisDisplay();
    }

    private void OnQuizMakerClick(object sender, RoutedEventArgs e)
    {
        // On a companion that has an owning presentation window, the request is passed to that
        // owner, so the quiz maker dialog is always owned by the control window.
        if (isCompanionDisplay
            && Owner is PowerPointStandalonePresentationWindow anchorPresentationWindow)
        {
            anchorPresentationWindow.OnQuizMakerClick(sender, e);
            return;
        }

        // Both picker popups are closed before the modal dialog opens.
        RandomPickerOptionsPopup.IsOpen = false;
        RandomPickerHistoryPopup.IsOpen = false;

        new QuizMakerWindow
        {
            Owner = this
        }.ShowDialog();
    }

    private void OnChooseSlideClick(object sender, RoutedEventArgs e)
    {
        OpenSlidePicker();
    }

    private void OnOpenNotesFullscreenClick(object sender, RoutedEventArgs e)
    {
        OpenNotesFullscreenOnThisDisplay();
    }

    private void OnPreviousClick(object sender, RoutedEventArgs e)
    {
        MovePrevious();
    }

    private void OnNextClick(object sender, RoutedEventArgs e)
    {
        MoveNext();
    }

    private void OnVideoOverlayCanvasSizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateVideoOverlayLayout();
    }

    private void OnWindowPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // When oral recitation uses the external picker controls, this handler does nothing and
        // OnWindowKeyDown deals with the key instead.
        if (controlledOralRecitationWindow?.UsesExternalPresentationPickerControls == true)
        {
            return;
        }

        // While a game window, the options popup or full-screen notes are showing, keys are left
        // for OnWindowKeyDown and its priority order.
        if (controlledBingoWindow?.IsVisible == true
            || controlledTreasureWindow?.IsVisible == true
            || RandomPickerOptionsPopup.IsOpen
            || activeNotesFullscreenWindow?.IsVisible == true)
        {
            return;
        }

        // The picker overlay is tracked by the control window. On a companion that is the Owner
        // window, and on the control window it is this window; a companion with no such owner
        // stops at the null check below.
        var anchorPresentationWindow = isCompanionDisplay
            ? Owner as PowerPointStandalonePresentationWindow
            : this;
        var phoneSelectionOverlayWindow = anchorPresentationWindow?.controlledRandomStudentOverlayWindow;
        if (phoneSelectionOverlayWindow is null ||
            !phoneSelectionOverlayWindow.IsVisible)
        {
            return;
        }

        // Only clicker and navigation keys restart a pick. Every other key passes through
        // untouched.
        if (e.Key is not (Key.Back or Key.Enter or Key.Space or Key.PageUp or Key.PageDown
            or Key.Left or Key.Right or Key.BrowserBack or Key.BrowserForward))
        {
            return;
        }

        // Held-down keys (IsRepeat) and presses made while a selection is already running do not
        // restart anything. They are still marked handled below, so the slide behind the overlay
        // never moves.
        if (!e.IsRepeat &&
            !phoneSelectionOverlayWindow.IsSelectionRunning)
        {
            anchorPresentationWindow!.RestartControlledRandomStudentSelection();
        }

        e.Handled = true;
    }

    /// <summary>
    /// Checks run in priority order: treasure, bingo, oral recitation, picker options, fullscreen
    /// notes, then slide navigation. While a game window is visible, navigation keys are swallowed
    /// so a clicker press does not change the slide behind it. The full-screen notes window hands
    /// on the keys it does not use.
    /// </summary>
    internal void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        if (controlledTreasureWindow?.IsVisible == true)
        {
            if (e.Key == Key.Escape)
            {
                // Escape closes the settings popup first if it is open, and only a second Escape
                // closes the treasure window.
                if (TreasureControllerSettingsPopup.IsOpen)
                {
                    TreasureControllerSettingsPopup.IsOpen = false;
                }
                else
                {
                    controlledTreasureWindow.Close();
                }

                e.Handled = true;
                return;
            }

            // Keys outside this list, F11 included, return without being handled and without
            // reaching the slide switch below, so nothing else reacts to them while the game is
            // showing.
            if (e.Key is Key.Back or Key.Enter or Key.Space or Key.PageUp or Key.PageDown or Key.Left or Key.Right)
            {
                e.Handled = true;
            }

            return;
        }

        if (controlledBingoWindow?.IsVisible == true)
        {
            if (e.Key == Key.Escape)
            {
                controlledBingoWindow.Close();
                e.Handled = true;
                return;
            }

            if (e.Key is Key.Back or Key.Enter or Key.Space or Key.PageUp or Key.PageDown or Key.Left or Key.Right)
            {
                e.Handled = true;
            }

            return;
        }

        if (controlledOralRecitationWindow?.UsesExternalPresentationPickerControls == true)
        {
            if (e.Key == Key.Escape)
            {
                controlledOralRecitationWindow.Close();
                e.Handled = true;
                return;
            }

            if (e.Key is Key.Back or Key.Enter or Key.Space or Key.PageUp or Key.PageDown or Key.Left or Key.Right)
            {
                e.Handled = true;
            }

            return;
        }

        // While the options popup is open, only Escape is handled. Every other key, including
        // navigation keys, returns without moving the slide.
        if (RandomPickerOptionsPopup.IsOpen)
        {
            if (e.Key == Key.Escape)
            {
                RandomPickerOptionsPopup.IsOpen = false;
                e.Handled = true;
            }

            return;
        }

        // HandleClickerKey returns true when the notes window used the key. The key may have
        // closed that window, so its visibility is checked again before it is reactivated.
        if (activeNotesFullscreenWindow?.IsVisible == true
            && activeNotesFullscreenWindow.HandleClickerKey(e.Key))
        {
            if (activeNotesFullscreenWindow.IsVisible)
            {
                activeNotesFullscreenWindow.ActivateForClicker();
            }

            e.Handled = true;
            return;
        }

        switch (e.Key)
        {
            // The first Escape leaves slide full screen, and the next Escape closes the window.
            case Key.Escape:
                if (isSlideFullScreen)
                {
                    SetSlideFullScreen(false);
                }
                else
                {
                    Close();
                }

                e.Handled = true;
                break;
            case Key.F11:
                // F11 first tries to bring up the companion display. The local slide switches full
                // screen only when that call returns false.
                if (ShowCompanionDisplayFromControl())
                {
                    e.Handled = true;
                    break;
                }

                SetSlideFullScreen(!isSlideFullScreen);
                e.Handled = true;
                break;
            case Key.Back:
            case Key.Left:
            case Key.PageUp:
                // A companion display swallows navigation keys without moving. Only the control
                // window changes slides from the keyboard.
                if (isCompanionDisplay)
                {
                    e.Handled = true;
                    break;
                }

                MovePrevious();
                e.Handled = true;
                break;
            case Key.Enter:
            case Key.Right:
            case Key.PageDown:
            case Key.Space:
                if (isCompanionDisplay)
                {
                    e.Handled = true;
                    break;
                }

                MoveNext();
                e.Handled = true;
                break;
        }
    }

    private void SetSlideFullScreen(bool isFullScreen)
    {
        // The preview width is saved only on the switch into full screen. A repeated call with
        // true would otherwise store the column's width of 0, and leaving full screen would
        // restore nothing. For example, a column dragged to 340 is saved as 340 and restored as
        // 340.
        if (isFullScreen && !isSlideFullScreen)
        {
            currentPreviewWidth = CurrentPreviewColumn.ActualWidth > 0
                ? new GridLength(CurrentPreviewColumn.ActualWidth)
                : CurrentPreviewColumn.Width;
        }

        isSlideFullScreen = isFullScreen;
        HeaderRow.Height = isFullScreen ? new GridLength(0) : GridLength.Auto;
        FooterRow.Height = isFullScreen ? new GridLength(0) : GridLength.Auto;
        // MinWidth must drop to 0. Otherwise the 220 minimum would stop the column from collapsing
        // to width 0.
        CurrentPreviewColumn.MinWidth = isFullScreen ? 0 : 220;
        CurrentPreviewColumn.Width = isFullScreen ? new GridLength(0) : currentPreviewWidth;
        PreviewSplitterColumn.Width = isFullScreen ? new GridLength(0) : new GridLength(8);
        HeaderBar.Visibility = isFullScreen ? Visibility.Collapsed : Visibility.Visible;
        FooterBar.Visibility = isFullScreen ? Visibility.Collapsed : Visibility.Visible;
        CurrentSlidePreviewPanel.Visibility = isFullScreen ? Visibility.Collapsed : Visibility.Visible;
        PreviewGridSplitter.Visibility = isFullScreen ? Visibility.Collapsed : Visibility.Visible;
        SlideFrame.Margin = isFullScreen ? new Thickness(0) : new Thickness(18);
        SlideFrame.BorderThickness = isFullScreen ? new Thickness(0) : new Thickness(1);
        SlideFrame.CornerRadius = isFullScreen ? new CornerRadius(0) : new CornerRadius(8);
        // The window stays topmost only while the slide is full screen. The video state and
        // overlay positions are then updated for the new layout.
        Topmost = isFullScreen;
        UpdateVideoPlaybackState();
        UpdateVideoOverlayLayout();
    }

    private async Task LoadPreparedSlidesAsync(Task<IReadOnlyList<PowerPointSlideContent>> slidesTask)
    {
        try
        {
            var preparedSlides = await slidesTask;
            // Slides whose image file no longer exists are dropped. For example, 10 prepared
            // slides with 2 missing images leave 8 slides, and viewing starts at index 0.
            slides = preparedSlides
                .Where(slide => File.Exists(slide.ImagePath))
                .ToList();

            currentSlideIndex = 0;
            PresentationLoadingOverlay.Visibility = Visibility.Collapsed;
            ShowCurrentSlide();
            OpenCompanionDisplayIfReady(false);
        }
        catch (Exception ex)
        {
            // On failure, the loading overlay stays up with the error text. Escape still works
            // through OnWindowKeyDown, and the message tells the user to press it.
            ShowLoadingState("Slideshow unavailable", "CyreDor could not prepare this slideshow. " + ex.Message + " Press Esc to close.");
            // This must come after ShowLoadingState, which turns the indeterminate progress
            // animation back on.
            LoadingProgressBar.IsIndeterminate = false;
            PreviousButton.IsEnabled = false;
            NextButton.IsEnabled = false;
            ChooseSlideButton.IsEnabled = false;
        }
    }

    private void ShowLoadingState(string title, string status)
    {
        // Any playing video is stopped, and the previews and notes are reset to placeholders.
        // Navigation stays disabled until ShowCurrentSlide runs after loading.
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

    private void OpenSlidePicker()
    {
        // With no slides loaded, the picker does not open.
        if (slides.Count == 0)
        {
            return;
        }

        // The picker is made topmost whenever this window is topmost, is a companion or is full
        // screen, so the dialog is not hidden behind it.
        var picker = new PowerPointSlidePickerWindow(
            slides,
            currentSlideIndex,
            PresentationTitleText.Text)
        {
            Owner = this,
            Topmost = Topmost || isCompanionDisplay || isSlideFullScreen
        };

        // The slide changes only on a confirmed dialog with an index of 0 or more. Activate and
        // Focus then run either way, so keys come back to this window.
        if (picker.ShowDialog() == true && picker.SelectedSlideIndex >= 0)
        {
            GoToSlide(picker.SelectedSlideIndex, true);
        }

        Activate();
        Focus();
    }

    private bool ShowRandomStudentOnCompanion()
    {
        // In group mode the whole request goes to the group picker.
        if (useGroupPicker)
        {
            return ShowRandomGroupOnCompanion();
        }

        if (companionDisplayWindow is null)
        {
            OpenCompanionDisplayIfReady(false);
        }

        // Returns false only when no companion display exists even after trying to open one. When
        // there is no learner to select, it still returns true, so the caller does not report the
        // display as not ready.
        if (companionDisplayWindow is null)
        {
            return false;
        }

        var selection = SelectRandomStudent();
        if (selection is null)
        {
            return true;
        }

        // Clears any pending group pick, because this pick is for an individual learner.
        pendingGroupPick = null;
        var overlayWindow = companionDisplayWindow.StartRandomStudentSelectionOnThisDisplay(
            selection.Value.StudentNames,
            selection.Value.SelectedStudentName,
            selection.Value.SelectedClassOption.ClassName,
            selection.Value.SelectedClassOption.SubjectName);
        AttachRandomStudentController(overlayWindow);
        return true;
    }

    private void AttachRandomStudentController(PowerPointRandomStudentOverlayWindow overlayWindow)
    {
        // Subscribes only when the overlay is a new one, so reusing the same overlay does not add
        // duplicate handlers. A previous overlay is detached first, so its events no longer update
        // the bar.
        if (!ReferenceEquals(controlledRandomStudentOverlayWindow, overlayWindow))
        {
            DetachRandomStudentController();
            controlledRandomStudentOverlayWindow = overlayWindow;
            overlayWindow.SelectionStateChanged += OnControlledRandomStudentStateChanged;
            overlayWindow.Closed += OnControlledRandomStudentOverlayClosed;
        }

        RandomPickerControlBar.Visibility = Visibility.Visible;
        UpdateRandomPickerHistoryPanel(overlayWindow.CurrentClassName);
        SyncRandomStudentController(overlayWindow);
    }

    private void DetachRandomStudentController()
    {
        // Resets the group-pick state and unsubscribes from the overlay. It then hides the control
        // bar and history popup, so the bar returns to its hidden, idle state.
        pendingGroupPick = null;
        controlledGroupSelection = null;
        if (controlledRandomStudentOverlayWindow is not null)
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
        if (sender is PowerPointRandomStudentOverlayWindow overlayWindow
            && ReferenceEquals(overlayWindow, controlledRandomStudentOverlayWindow))
        {
            SyncRandomStudentController(overlayWindow);
        }
    }

    private void OnControlledRandomStudentOverlayClosed(object? sender, EventArgs e)
    {
        if (sender is PowerPointRandomStudentOverlayWindow overlayWindow
            && ReferenceEquals(overlayWindow, controlledRandomStudentOverlayWindow))
        {
            DetachRandomStudentController();
        }
    }

    private void SyncRandomStudentController(PowerPointRandomStudentOverlayWindow overlayWindow)
    {
        // This flag is set while the slider value is copied from the overlay. It makes
        // OnRandomPickerDisplaySizeChanged skip writing the scale back to the overlay and saving
        // it to disk.
        isSyncingRandomPickerControls = true;
        try
        {
            var selectionKind = overlayWindow.IsGroupSelection ? "group" : "learner";
            var classLabel = overlayWindow.IsSelectionRunning
                ? "Selecting " + selectionKind
                : "Selected " + selectionKind;
            RandomPickerControllerClassText.Text = string.IsNullOrWhiteSpace(overlayWindow.CurrentClassName)
                ? classLabel
                : classLabel + "  |  " + overlayWindow.CurrentClassName;
            RandomPickerControllerStudentText.Text = overlayWindow.CurrentStudentName;
            RandomPickerSpinAgainText.Text = overlayWindow.IsGroupSelection ? "Spin Again" : "Pick Again";
            RandomPickerSpinAgainButton.IsEnabled = !overlayWindow.IsSelectionRunning;
            RandomPickerHistoryEmptyText.Text = overlayWindow.IsGroupSelection
                ? "No groups selected yet."
                : "No learners selected yet.";
            RandomPickerAllowRepeatCheckBox.ToolTip = $"Allow a selected {selectionKind} to be picked again";
            // The overlay's scale becomes a percentage. For example, a scale of 1.25 sets the
            // slider to 125 and the label to "Picker size 125%".
            RandomPickerDisplaySizeSlider.Value = overlayWindow.PresentationDisplayScale * 100;
            RandomPickerDisplaySizeText.Text = $"Picker size {Math.Round(RandomPickerDisplaySizeSlider.Value):0}%";
            // The brushes are set as resource references rather than fixed values, so they follow
            // resource changes. A running selection uses the panel and accent brushes with a
            // 1-pixel border, and a finished one uses the selected-surface brushes with a 2-pixel
            // border.
            RandomPickerControlBar.SetResourceReference(
                Border.BackgroundProperty,
                overlayWindow.IsSelectionRunning ? "PptPanelBrush" : "PptPickerSelectedSurfaceBrush");
            RandomPickerControlBar.SetResourceReference(
                Border.BorderBrushProperty,
                overlayWindow.IsSelectionRunning ? "PptAccentBrush" : "PptPickerSelectedStrokeBrush");
            RandomPickerControlBar.BorderThickness = new Thickness(overlayWindow.IsSelectionRunning ? 1 : 2);
        }
        finally
        {
            isSyncingRandomPickerControls = false;
        }

        // Runs after the flag is reset, on every state change.
        RecordCompletedGroupPick(overlayWindow);
    }

    private void OnRandomPickerDisplaySizeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The label can be null if the slider raises ValueChanged while the window's elements are
        // still being initialized.
        if (RandomPickerDisplaySizeText is not null)
        {
            RandomPickerDisplaySizeText.Text = $"Picker size {Math.Round(e.NewValue):0}%";
        }

        if (isSyncingRandomPickerControls
            || controlledRandomStudentOverlayWindow is not { } overlayWindow)
        {
            return;
        }

        // The slider percentage becomes a scale (150 gives 1.5). The overlay is then repositioned
        // on whichever window hosts it: this window on a companion, or the companion display
        // window otherwise.
        overlayWindow.SetPresentationDisplayScale(e.NewValue / 100);
        (isCompanionDisplay ? this : companionDisplayWindow)?.RepositionRandomStudentOverlay();

        // Every change reloads the stored history, updates only the picker size, and saves it
        // again, so the other stored fields are kept.
        var history = RandomPickerHistoryStoreService.LoadForCurrentUser(randomPickerStorageDirectory);
        history.PresentationPickerSizePercent = (int)Math.Round(overlayWindow.PresentationDisplayScale * 100);
        RandomPickerHistoryStoreService.SaveForCurrentUser(history, randomPickerStorageDirectory);
    }

    private void OnRandomPickerHistoryClick(object sender, RoutedEventArgs e)
    {
        UpdateRandomPickerHistoryPanel(null);
        RandomPickerHistoryPopup.IsOpen = !RandomPickerHistoryPopup.IsOpen;
    }

    private void OnRandomPickerClearHistoryClick(object sender, RoutedEventArgs e)
    {
        // Clears the history for the class given by the current history key and keeps the history
        // popup open, showing the emptied list.
        var className = GetRandomPickerHistoryKey(null);
        ClearRandomPickerHistory(className);
        RandomPickerHistoryPopup.IsOpen = true;
    }

    private void ClearRandomPickerHistory(string className)
    {
        className = className.Trim();
        // A blank class name removes nothing and saves nothing, but the panel is still refreshed.
        if (!string.IsNullOrWhiteSpace(className))
        {
            randomStudentHistoryByClass.Remove(className);
            randomPickerCycleStartNumbers.Remove(className);
            SavePersistedRandomPickerHistory();
        }

        UpdateRandomPickerHistoryPanel(className);
    }

    private void AddRandomPickerHistory(string className, string studentName)
    {
        var key = className.Trim();
        if (!randomStudentHistoryByClass.TryGetValue(key, out var entries))
        {
            entries = [];
            randomStudentHistoryByClass[key] = entries;
        }

        // Numbers keep counting up from the highest number already in the list. For example, with
        // entries 3, 2 and 1 the next pick is 4, and after the class history is cleared, numbering
        // starts again at 1.
        var nextNumber = entries.Count == 0
            ? 1
            : entries.Max(entry => entry.Number) + 1;
        // New entries are inserted at index 0, so the list runs from newest to oldest, and every
        // pick is saved to disk right away.
        entries.Insert(0, new PowerPointRandomPickerHistoryEntry(nextNumber, studentName, DateTime.Now));
        SavePersistedRandomPickerHistory();
        UpdateRandomPickerHistoryPanel(key);
    }

    private void LoadPersistedPresentationState()
    {
        var history = RandomPickerHistoryStoreService.LoadForCurrentUser(randomPickerStorageDirectory);
        // Saved sizes are kept inside the slider ranges. For example, a stored picker size of 250
        // loads as 200, and a timer size of 50 loads as 75.
        RandomPickerDisplaySizeSlider.Value = Math.Clamp(history.PresentationPickerSizePercent, 75, 200);
        TimerDisplaySizeSlider.Value = Math.Clamp(history.PresentationTimerSizePercent, 75, 160);
        // A NaN or infinite stored width falls back to 300, and finite widths are kept between 220
        // and 600, so 150 loads as 220.
        var savedPreviewWidth = double.IsFinite(history.PresentationPreviewPanelWidth)
            ? Math.Clamp(history.PresentationPreviewPanelWidth, 220d, 600d)
            : 300;
        currentPreviewWidth = new GridLength(savedPreviewWidth);
        CurrentPreviewColumn.Width = currentPreviewWidth;
        foreach (var pair in history.PresentationHistories ?? new Dictionary<string, List<RandomPickerHistoryEntryStore>>())
        {
            // Class names are trimmed before use as keys. If two stored keys trim to the same
            // name, the later one replaces the earlier one.
            var className = pair.Key?.Trim();
            if (string.IsNullOrWhiteSpace(className))
            {
                continue;
            }

            var entries = new List<PowerPointRandomPickerHistoryEntry>();
            foreach (var entry in pair.Value ?? [])
            {
                // Entries with a blank name, or a pick time that cannot be parsed, are skipped.
                if (string.IsNullOrWhiteSpace(entry.Name)
                    || !DateTime.TryParse(
                        entry.PickedAt,
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.RoundtripKind,
                        out var pickedAt))
                {
                    continue;
                }

                // A missing or non-positive number is replaced by the entry's 1-based position
                // among the entries kept so far.
                entries.Add(new PowerPointRandomPickerHistoryEntry(
                    entry.Number > 0 ? entry.Number : entries.Count + 1,
                    entry.Name.Trim(),
                    pickedAt));
            }

            randomStudentHistoryByClass[className] = entries;
        }

        foreach (var pair in history.PresentationCycleStartNumbers ?? new Dictionary<string, int>())
        {
            var className = pair.Key.Trim();
            // Cycle start numbers are kept only for classes that have loaded history, and each is
            // clamped to the range from 0 to that class's highest entry number. For example, a
            // stored 12 with a highest number of 9 becomes 9.
            if (randomStudentHistoryByClass.TryGetValue(className, out var classEntries)
                && classEntries.Count > 0)
            {
                var maxNumber = classEntries.Max(entry => entry.Number);
                randomPickerCycleStartNumbers[className] = Math.Clamp(pair.Value, 0, maxNumber);
            }
        }
    }
}
