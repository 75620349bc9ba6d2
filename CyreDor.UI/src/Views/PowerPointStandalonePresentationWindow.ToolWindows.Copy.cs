/*
 * Opens and manages the helper windows that sit over a presentation display: the random-student
 * overlay, the classroom timer, the class point slideshow and a fullscreen notes view. Each kind
 * is kept to one live instance through an active-window field, which a Closed handler clears only
 * when the closing window is still the one stored. Timers and slideshows can also be driven from
 * control bars in this window: the Attach methods subscribe to the target's events, the Sync
 * methods copy its state into the bar's controls, and syncing flags stop those copies from being
 * sent back as user edits. Overlay sizes and the chosen term are read from and saved to per-user
 * stores.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using CyreDor.Application.Services;
using CyreDor.Application.ViewModels;

namespace CyreDor.UI.Views
{
    public partial class PowerPointStandalonePresentationWindow : Window
    {
        /// <summary>
        /// Returns the overlay that is running the pick. If a visible overlay already exists, the
        /// new animation restarts in that window instead of opening a second one. A new overlay is
        /// created with ShowActivated false so appearing does not take keyboard focus from the
        /// presentation. Its scale comes from the stored picker size percent, clamped to 75–200: a
        /// stored 250 becomes 2.0, a stored 50 becomes 0.75.
        /// </summary>
        private PowerPointRandomStudentOverlayWindow? StartRandomStudentSelectionOnThisDisplay(
            IReadOnlyList<string> studentNames,
            string finalStudentName,
            string className,
            string subjectName,
            bool isGroupSelection = false,
            IReadOnlyDictionary<string, string>? groupColors = null)
        {
            // Read once and reused, so the reuse path, the first placement and the deferred front
            // calls all target the same display.
            Rect? displayBounds = GetPresentationDisplayBounds();
            // A window that was hidden but not closed fails this check and gets replaced by a new
            // one, which overwrites the active field.
            if (activeRandomStudentOverlayWindow != null &&
                activeRandomStudentOverlayWindow.IsVisible)
            {
                if (isGroupSelection)
                {
                    activeRandomStudentOverlayWindow.StartGroupSelectionAnimation(
                        studentNames,
                        finalStudentName,
                        className,
                        subjectName,
                        groupColors);
                }
                else
                {
                    activeRandomStudentOverlayWindow.StartSelectionAnimation(
                        studentNames,
                        finalStudentName,
                        className,
                        subjectName);
                }

                // The reused window may have fallen behind other topmost windows, so it is raised
                // and placed on this display again.
                BringRandomStudentOverlayToFront(activeRandomStudentOverlayWindow, displayBounds);
                return activeRandomStudentOverlayWindow;
            }

            PowerPointRandomStudentOverlayWindow overlayWindow = new(
                finalStudentName,
                className,
                subjectName)
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.Manual,
                ShowActivated = false,
                Topmost = true
            };
            int overlaySizePercent = RandomPickerHistoryStoreService
                .LoadForCurrentUser(randomPickerStorageDirectory)
                .PresentationPickerSizePercent;
            overlayWindow.SetPresentationDisplayScale(Math.Clamp(overlaySizePercent, 75, 200) / 100d);
            // Stored and hooked before Show so a window that closes early still clears the field
            // through OnRandomStudentOverlayWindowClosed.
            activeRandomStudentOverlayWindow = overlayWindow;
            overlayWindow.Closed += OnRandomStudentOverlayWindowClosed;

            // Start animation before Show() so the name strip is already
            // scrolling when the window appears on the projector screen.
            if (isGroupSelection)
            {
                overlayWindow.StartGroupSelectionAnimation(
                    studentNames,
                    finalStudentName,
                    className,
                    subjectName,
                    groupColors);
            }
            else
            {
                overlayWindow.StartSelectionAnimation(
                    studentNames,
                    finalStudentName,
                    className,
                    subjectName);
            }

            // Without display bounds the window keeps its default position, but the front calls
            // below still run with a null rect.
            if (displayBounds.HasValue)
            {
                ApplyRandomStudentOverlayBounds(overlayWindow, displayBounds.Value);
            }

            overlayWindow.Show();

            // Raised once now and queued again at two idle priorities, so the raise runs again
            // after the dispatcher has finished the pending layout, input and render work caused
            // by Show.
            BringRandomStudentOverlayToFront(overlayWindow, displayBounds);
            Dispatcher.BeginInvoke(
                new Action(() => BringRandomStudentOverlayToFront(overlayWindow, displayBounds)),
                DispatcherPriority.ApplicationIdle);
            Dispatcher.BeginInvoke(
                new Action(() => BringRandomStudentOverlayToFront(overlayWindow, displayBounds)),
                DispatcherPriority.ContextIdle);

            return overlayWindow;
        }

        /// <summary>
        /// Close raises Closed, and OnRandomStudentOverlayWindowClosed then clears the active
        /// field, so nothing is reset here.
        /// </summary>
        private void CloseRandomStudentOverlayOnThisDisplay()
        {
            activeRandomStudentOverlayWindow?.Close();
        }

        /// <summary>
        /// Returns the single presentation timer for this display, reusing a visible one if it
        /// exists. Unlike the student overlay it opens activated so it can take input. The scale
        /// comes from the stored timer percent clamped to 75–160, so a stored 200 gives 1.6.
        /// RepositionRandomStudentOverlay runs whether the timer is reused or newly shown, and
        /// again in OnTimerWindowClosed, so the student overlay's placement follows every change in
        /// the timer's presence.
        /// </summary>
        private ClassroomTimerWindow OpenTimerOnThisDisplay()
        {
            Rect? displayBounds = GetPresentationDisplayBounds();
            if (activeTimerWindow != null && activeTimerWindow.IsVisible)
            {
                BringPresentationTimerOverlayToFront(activeTimerWindow, displayBounds);
                RepositionRandomStudentOverlay();
                return activeTimerWindow;
            }

            ClassroomTimerWindow timerWindow = new(presentationMode: true)
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.Manual,
                ShowActivated = true,
                Topmost = true
            };
            int timerSizePercent = RandomPickerHistoryStoreService
                .LoadForCurrentUser(randomPickerStorageDirectory)
                .PresentationTimerSizePercent;
            timerWindow.SetPresentationDisplayScale(
                Math.Clamp(timerSizePercent, 75, 160) / 100d);
            activeTimerWindow = timerWindow;
            // Hooked before Show so closing always releases activeTimerWindow, even if the window
            // closes during Show.
            timerWindow.Closed += OnTimerWindowClosed;

            if (displayBounds.HasValue)
            {
                ApplyPresentationTimerOverlayBounds(timerWindow, displayBounds.Value);
            }

            timerWindow.Show();

            BringPresentationTimerOverlayToFront(timerWindow, displayBounds);
            // Deferred repeats of the raise, for the same reason as in
            // StartRandomStudentSelectionOnThisDisplay.
            Dispatcher.BeginInvoke(
                new Action(() => BringPresentationTimerOverlayToFront(timerWindow, displayBounds)),
                DispatcherPriority.ApplicationIdle);
            Dispatcher.BeginInvoke(
                new Action(() => BringPresentationTimerOverlayToFront(timerWindow, displayBounds)),
                DispatcherPriority.ContextIdle);
            RepositionRandomStudentOverlay();

            return timerWindow;
        }

        /// <summary>
        /// A visible slideshow is only brought forward. Otherwise the user picks a class, slides
        /// are built for the term in the combo box, and an empty roster shows a warning without
        /// opening a window. The class is remembered only when a window comes back, because
        /// OnPointSlideshowTermSelectionChanged rebuilds slides from that remembered class.
        /// </summary>
        private void OpenPointSlideshowFromThisDisplay()
        {
            if (BringExistingPointSlideshowToFront())
            {
                return;
            }

            RandomPickerClassOption? selectedClass = SelectPointSlideshowClass();
            if (selectedClass == null)
            {
                return;
            }

            List<PointSlideItem> pointSlides = BuildPointSlides(
                selectedClass,
                GetSelectedPointSlideshowTermKey());
            if (pointSlides.Count == 0)
            {
                ShowNoPointSlideshowLearnersMessage();
                return;
            }

            ClassPointSlideshowWindow? slideshowWindow = OpenPointSlideshowOnThisDisplay(
                selectedClass.ClassName,
                pointSlides);
            if (slideshowWindow != null)
            {
                selectedPointSlideshowClass = selectedClass;
            }
        }

        /// <summary>
        /// Returns true when a visible slideshow was raised and activated, and callers then skip
        /// opening another. Returns false when there is none or it is hidden.
        /// </summary>
        private bool BringExistingPointSlideshowToFront()
        {
            Rect? displayBounds = GetPresentationDisplayBounds();
            if (activePointSlideshowWindow != null && activePointSlideshowWindow.IsVisible)
            {
                BringPresentationOverlayToFront(
                    activePointSlideshowWindow,
                    displayBounds,
                    activateWindow: true);
                return true;
            }

            return false;
        }

        /// <summary>
        /// When a slideshow is already visible, the class name and slides passed in are ignored and
        /// the existing window is returned. A new window is sized to cover the whole presentation
        /// display.
        /// </summary>
        private ClassPointSlideshowWindow? OpenPointSlideshowOnThisDisplay(
            string className,
            IReadOnlyList<PointSlideItem> pointSlides,
            bool useExternalControls = false)
        {
            if (BringExistingPointSlideshowToFront())
            {
                return activePointSlideshowWindow;
            }

            Rect? displayBounds = GetPresentationDisplayBounds();
            ClassPointSlideshowWindow slideshowWindow = new(
                className,
                pointSlides,
                useExternalControls)
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.Manual,
                ShowActivated = true,
                Topmost = true
            };
            activePointSlideshowWindow = slideshowWindow;
            slideshowWindow.Closed += OnPointSlideshowWindowClosed;

            if (displayBounds.HasValue)
            {
                // Reset to Normal so the explicit Left, Top, Width and Height below set the
                // window's actual bounds instead of only its restore bounds.
                slideshowWindow.WindowState = WindowState.Normal;
                slideshowWindow.Left = displayBounds.Value.Left;
                slideshowWindow.Top = displayBounds.Value.Top;
                slideshowWindow.Width = displayBounds.Value.Width;
                slideshowWindow.Height = displayBounds.Value.Height;
            }

            slideshowWindow.Show();

            BringPresentationOverlayToFront(slideshowWindow, displayBounds, activateWindow: true);
            // Deferred repeats, each reactivating the window so it keeps focus after Show's
            // pending work finishes.
            Dispatcher.BeginInvoke(
                new Action(() => BringPresentationOverlayToFront(
                    slideshowWindow,
                    displayBounds,
                    activateWindow: true)),
                DispatcherPriority.ApplicationIdle);
            Dispatcher.BeginInvoke(
                new Action(() => BringPresentationOverlayToFront(
                    slideshowWindow,
                    displayBounds,
                    activateWindow: true)),
                DispatcherPriority.ContextIdle);
            return slideshowWindow;
        }

        private static void ShowNoPointSlideshowLearnersMessage()
        {
            MessageBox.Show(
                "Please upload or add student names first, then open the point slideshow again.",
                "No Learners Found",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        /// <summary>
        /// Title and notes are built before the branch so a window that is already open shows the
        /// current slide's text. The notes window takes this window's own bounds instead of the
        /// presentation display bounds. ActivateForClicker runs last, after the raise, on both
        /// paths.
        /// </summary>
        private void OpenNotesFullscreenOnThisDisplay()
        {
            string title = GetCurrentNotesTitle();
            string notes = GetCurrentNotesText();

            if (activeNotesFullscreenWindow != null &&
                activeNotesFullscreenWindow.IsVisible)
            {
                activeNotesFullscreenWindow.SetNotes(title, notes, true);
                BringPresentationOverlayToFront(
                    activeNotesFullscreenWindow,
                    GetCurrentWindowBounds(),
                    activateWindow: true);
                activeNotesFullscreenWindow.ActivateForClicker();
                return;
            }

            PowerPointNotesFullscreenWindow notesWindow = new(title, notes)
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.Manual,
                Topmost = Topmost || isCompanionDisplay || isSlideFullScreen
            };
            activeNotesFullscreenWindow = notesWindow;
            notesWindow.Closed += OnNotesFullscreenWindowClosed;
            ApplyCurrentWindowBounds(notesWindow);
            notesWindow.Show();
            BringPresentationOverlayToFront(
                notesWindow,
                GetCurrentWindowBounds(),
                activateWindow: true);
            notesWindow.ActivateForClicker();
        }

        /// <summary>
        /// Builds a one-based title: currentSlideIndex 0 with 12 slides gives "Slide 1 of 12".
        /// </summary>
        private string GetCurrentNotesTitle()
        {
            return slides.Count > 0
                ? $"Slide {currentSlideIndex + 1} of {slides.Count}"
                : "Slide Notes";
        }

        /// <summary>
        /// Blank or whitespace-only notes fall back to the same placeholder as an empty deck. The
        /// index is used directly and must lie inside the slides list.
        /// </summary>
        private string GetCurrentNotesText()
        {
            if (slides.Count == 0)
            {
                return "No notes for this slide.";
            }

            // currentSlideIndex is not range-checked here, only the empty deck is.
            string? notes = slides[currentSlideIndex].Notes;
            return string.IsNullOrWhiteSpace(notes)
                ? "No notes for this slide."
                : notes;
        }

        /// <summary>
        /// Shows the class picker as a modal dialog that opens on the preferred class. The result
        /// is null unless ShowDialog returns true, so a cancelled or closed picker yields null.
        /// </summary>
        private RandomPickerClassOption? SelectPointSlideshowClass()
        {
            PointSlideshowClassPickerWindow pickerWindow = new(
                randomPickerClassOptions,
                GetPreferredClassName())
            {
                Owner = this
            };

            return pickerWindow.ShowDialog() != true ? null : pickerWindow.SelectedClassOption;
        }

        /// <summary>
        /// Fills the term combo box and selects the last saved term. The syncing flag makes
        /// OnPointSlideshowTermSelectionChanged ignore this setup selection, so nothing is saved or
        /// rebuilt, and the finally block clears the flag even if loading throws.
        /// </summary>
        private void InitializePointSlideshowTermSelector()
        {
            isSyncingPointSlideshowControls = true;
            try
            {
                PointSlideshowTermComboBox.ItemsSource = PointSlideshowTermOptions;
                PointSlideshowTermComboBox.SelectedItem = NormalizePointSlideshowTermKey(
                    ClassPointSystemStoreService.LoadForCurrentUser().LastSelectedTermKey);
            }
            finally
            {
                isSyncingPointSlideshowControls = false;
            }
        }

        /// <summary>
        /// A missing or non-string selection normalizes to the default term.
        /// </summary>
        private string GetSelectedPointSlideshowTermKey()
        {
            return NormalizePointSlideshowTermKey(PointSlideshowTermComboBox.SelectedItem as string);
        }

        /// <summary>
        /// Trims the key and matches it against the term options without regard to case, returning
        /// the option's own spelling. If the options contain "Term 2", then " term 2 " gives "Term
        /// 2". Null, blank or unknown keys give "Term 1".
        /// </summary>
        private static string NormalizePointSlideshowTermKey(string? termKey)
        {
            return PointSlideshowTermOptions
                .FirstOrDefault(option => string.Equals(
                    option,
                    termKey?.Trim(),
                    StringComparison.CurrentCultureIgnoreCase))
                ?? "Term 1";
        }

        /// <summary>
        /// A non-blank name from the provider wins. A null provider, a null result or whitespace
        /// falls back to the stored preferredClassName.
        /// </summary>
        private string GetPreferredClassName()
        {
            string currentClassName = preferredClassNameProvider?.Invoke() ?? string.Empty;
            return !string.IsNullOrWhiteSpace(currentClassName)
                ? currentClassName
                : preferredClassName;
        }

        /// <summary>
        /// Builds one slide per learner in the chosen class, with that learner's saved points for
        /// the term and their incomplete task titles. The roster comes from
        /// selectedClass.StudentNames and not from the saved point store, so learners who have no
        /// saved entry still appear, with 0 points and no tasks.
        /// </summary>
        private static List<PointSlideItem> BuildPointSlides(
            RandomPickerClassOption selectedClass,
            string termKey)
        {
            // The saved class must match on class name and on normalized term, both without regard
            // to case. A saved class with a blank term key therefore counts as "Term 1".
            ClassPointClassStore? savedClass = ClassPointSystemStoreService
                .LoadForCurrentUser()
                .Classes
                .FirstOrDefault(classStore =>
                    string.Equals(
                        classStore.ClassName,
                        selectedClass.ClassName,
                        StringComparison.CurrentCultureIgnoreCase) &&
                    string.Equals(
                        NormalizePointSlideshowTermKey(classStore.TermKey),
                        termKey,
                        StringComparison.CurrentCultureIgnoreCase));

            // Names are trimmed and blank ones dropped. Duplicate names that differ only in case
            // keep the first learner's points, which stops ToDictionary from throwing on a
            // duplicate key. If no saved class matched, an empty case-insensitive dictionary is
            // used.
            Dictionary<string, int> savedPoints = savedClass?.Learners
                .Select(learner => new
                {
                    Name = (learner.StudentName ?? string.Empty).Trim(),
                    learner.Points
                })
                .Where(learner => !string.IsNullOrWhiteSpace(learner.Name))
                .GroupBy(learner => learner.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToDictionary(
                    group => group.Key,
                    group => group.First().Points,
                    StringComparer.CurrentCultureIgnoreCase)
                ?? new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);

            IReadOnlyDictionary<string, IReadOnlyList<string>> incompleteTasksByStudent =
                TaskTrackerStoreService.BuildIncompleteTaskTitlesByStudent(
                    TaskTrackerStoreService.LoadForCurrentUser(),
                    selectedClass.ClassName,
                    selectedClass.StudentNames,
                    termKey);

            // Roster names are trimmed, blanks removed, case-insensitive duplicates collapsed to
            // their first spelling, then sorted. For [" Ann", "ann", "Bob", ""] with a saved "ANN"
            // at 5 points, this gives Ann with 5 points and Bob with 0.
            return selectedClass.StudentNames
                .Select(name => name.Trim())
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
                .Select(name =>
                {
                    int points = savedPoints.TryGetValue(name, out int savedPointValue)
                        ? savedPointValue
                        : 0;
                    IReadOnlyList<string> incompleteTasks =
                        incompleteTasksByStudent.TryGetValue(name, out IReadOnlyList<string>? tasks)
                            ? tasks
                            : Array.Empty<string>();
                    return new PointSlideItem(name, points, incompleteTasks);
                })
                .ToList();
        }

        /// <summary>
        /// The ReferenceEquals check means a stale overlay that closes after a newer one has
        /// replaced it does not clear the newer field. Unsubscribing drops the window's reference
        /// to this handler.
        /// </summary>
        private void OnRandomStudentOverlayWindowClosed(object? sender, EventArgs e)
        {
            if (sender is PowerPointRandomStudentOverlayWindow overlayWindow &&
                ReferenceEquals(overlayWindow, activeRandomStudentOverlayWindow))
            {
                overlayWindow.Closed -= OnRandomStudentOverlayWindowClosed;
                activeRandomStudentOverlayWindow = null;
            }
        }

        /// <summary>
        /// Same identity guard as the overlay handler. The student overlay is repositioned because
        /// the timer is no longer on the display.
        /// </summary>
        private void OnTimerWindowClosed(object? sender, EventArgs e)
        {
            if (sender is ClassroomTimerWindow timerWindow &&
                ReferenceEquals(timerWindow, activeTimerWindow))
            {
                timerWindow.Closed -= OnTimerWindowClosed;
                activeTimerWindow = null;
                RepositionRandomStudentOverlay();
            }
        }

        /// <summary>
        /// Calling again with the same window only resyncs the bar. A different window first
        /// detaches the old one, so no window is ever subscribed twice and only one timer drives
        /// the bar.
        /// </summary>
        private void AttachTimerController(ClassroomTimerWindow timerWindow)
        {
            if (!ReferenceEquals(controlledTimerWindow, timerWindow))
            {
                DetachTimerController();
                controlledTimerWindow = timerWindow;
                timerWindow.PresentationStateChanged += OnControlledTimerStateChanged;
                timerWindow.Closed += OnControlledTimerClosed;
            }

            TimerControlBar.Visibility = Visibility.Visible;
            SyncTimerController(timerWindow);
        }

        /// <summary>
        /// Also hides the bar when nothing was attached, so it is safe to call at any time.
        /// </summary>
        private void DetachTimerController()
        {
            if (controlledTimerWindow != null)
            {
                controlledTimerWindow.PresentationStateChanged -= OnControlledTimerStateChanged;
                controlledTimerWindow.Closed -= OnControlledTimerClosed;
                controlledTimerWindow = null;
            }

            TimerControlBar.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Events from a timer that is no longer the controlled one are ignored.
        /// </summary>
        private void OnControlledTimerStateChanged(object? sender, EventArgs e)
        {
            if (sender is ClassroomTimerWindow timerWindow &&
                ReferenceEquals(timerWindow, controlledTimerWindow))
            {
                SyncTimerController(timerWindow);
            }
        }

        private void OnControlledTimerClosed(object? sender, EventArgs e)
        {
            if (sender is ClassroomTimerWindow timerWindow &&
                ReferenceEquals(timerWindow, controlledTimerWindow))
            {
                DetachTimerController();
            }
        }

        /// <summary>
        /// Copies the timer's state into every bar control. While the flag is set, the volume and
        /// size slider handlers and CommitTimerDuration return early, so this refresh is not sent
        /// back to the timer. Seconds use two digits ("5" shows as "05"). The duration boxes and
        /// Start are disabled while the timer runs, and Pause is enabled only then.
        /// </summary>
        private void SyncTimerController(ClassroomTimerWindow timerWindow)
        {
            isSyncingTimerControls = true;
            try
            {
                TimerControllerTimeText.Text = timerWindow.PresentationDisplayTime;
                TimerControllerStatusText.Text = timerWindow.PresentationStatus;
                TimerMinutesTextBox.Text = timerWindow.PresentationDurationMinutes.ToString();
                TimerSecondsTextBox.Text = timerWindow.PresentationDurationSeconds.ToString("00");
                TimerMusicControlText.Text = timerWindow.IsPresentationMusicEnabled
                    ? "Music On"
                    : "Music Off";
                TimerAlarmControlText.Text = timerWindow.IsPresentationAlarmEnabled
                    ? "Alarm On"
                    : "Alarm Off";
                TimerMusicVolumeSlider.Value = timerWindow.PresentationMusicVolume;
                TimerDisplaySizeSlider.Value = timerWindow.PresentationDisplayScale * 100;
                TimerDisplaySizeText.Text = $"Time size {Math.Round(TimerDisplaySizeSlider.Value):0}%";
                TimerMinutesTextBox.IsEnabled = !timerWindow.IsPresentationTimerRunning;
                TimerSecondsTextBox.IsEnabled = !timerWindow.IsPresentationTimerRunning;
                TimerStartControlButton.IsEnabled = !timerWindow.IsPresentationTimerRunning;
                TimerPauseControlButton.IsEnabled = timerWindow.IsPresentationTimerRunning;
                TimerMusicControlButton.IsEnabled = timerWindow.IsPresentationMusicAvailable;
                TimerMusicVolumeSlider.IsEnabled = timerWindow.IsPresentationMusicAvailable;
            }
            finally
            {
                isSyncingTimerControls = false;
            }
        }

        /// <summary>
        /// The typed duration is committed first so Start and Reset use what the user entered.
        /// CommitTimerDuration itself does nothing while the timer runs.
        /// </summary>
        private void OnTimerStartControlClick(object sender, RoutedEventArgs e)
        {
            CommitTimerDuration();
            controlledTimerWindow?.StartPresentationTimer();
        }

        private void OnTimerPauseControlClick(object sender, RoutedEventArgs e)
        {
            controlledTimerWindow?.PausePresentationTimer();
        }

        private void OnTimerResetControlClick(object sender, RoutedEventArgs e)
        {
            CommitTimerDuration();
            controlledTimerWindow?.ResetPresentationTimer();
        }

        private void OnTimerMusicControlClick(object sender, RoutedEventArgs e)
        {
            controlledTimerWindow?.TogglePresentationMusic();
        }

        private void OnTimerAlarmControlClick(object sender, RoutedEventArgs e)
        {
            controlledTimerWindow?.TogglePresentationAlarm();
        }

        private void OnTimerCloseControlClick(object sender, RoutedEventArgs e)
        {
            controlledTimerWindow?.Close();
        }

        /// <summary>
        /// Ignored during SyncTimerController so a programmatic slider update is not echoed back.
        /// </summary>
        private void OnTimerMusicVolumeChanged(
            object sender,
            RoutedPropertyChangedEventArgs<double> e)
        {
            if (!isSyncingTimerControls)
            {
                controlledTimerWindow?.SetPresentationMusicVolume(e.NewValue);
            }
        }

        /// <summary>
        /// Applies the new scale, refits the timer to this display, and asks whichever window holds
        /// the random-student overlay to reposition it: this window when it is the companion
        /// display, otherwise the linked companion window. The percent is saved from the timer's
        /// own scale after it is applied, so a scale of 1.25 is stored as 125. Each slider change
        /// loads and saves the history store.
        /// </summary>
        private void OnTimerDisplaySizeChanged(
            object sender,
            RoutedPropertyChangedEventArgs<double> e)
        {
            if (isSyncingTimerControls || controlledTimerWindow == null)
            {
                return;
            }

            controlledTimerWindow.SetPresentationDisplayScale(e.NewValue / 100d);
            Rect? displayBounds = GetPresentationDisplayBounds();
            if (displayBounds.HasValue)
            {
                ApplyPresentationTimerOverlayBounds(controlledTimerWindow, displayBounds.Value);
            }

            PowerPointStandalonePresentationWindow? companionWindow = isCompanionDisplay
                ? this
                : companionDisplayWindow;
            companionWindow?.RepositionRandomStudentOverlay();

            RandomPickerHistoryStore historyStore = RandomPickerHistoryStoreService
                .LoadForCurrentUser(randomPickerStorageDirectory);
            historyStore.PresentationTimerSizePercent = (int)Math.Round(
                controlledTimerWindow.PresentationDisplayScale * 100);
            RandomPickerHistoryStoreService.SaveForCurrentUser(
                historyStore,
                randomPickerStorageDirectory);
        }

        /// <summary>
        /// Rejects any text input that has a non-digit, so the duration boxes accept only digits
        /// through typing. A minus sign is rejected too.
        /// </summary>
        private void OnTimerDurationPreviewTextInput(
            object sender,
            TextCompositionEventArgs e)
        {
            e.Handled = string.IsNullOrEmpty(e.Text) ||
                        e.Text.Any(character => !char.IsDigit(character));
        }

        /// <summary>
        /// Enter commits the duration and clears keyboard focus. Marking the event handled keeps
        /// Enter from going on to other handlers.
        /// </summary>
        private void OnTimerDurationPreviewKeyDown(
            object sender,
            KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
            {
                return;
            }

            CommitTimerDuration();
            Keyboard.ClearFocus();
            e.Handled = true;
        }

        private void OnTimerDurationLostFocus(object sender, RoutedEventArgs e)
        {
            CommitTimerDuration();
        }

        /// <summary>
        /// Reads both boxes and sends the duration to the controlled timer. It does nothing during
        /// a sync, with no timer, or while the timer runs. If either box does not parse, for
        /// example when it is empty, the boxes are resynced from the timer and the edit is
        /// discarded. Negative values are raised to 0. Values are not capped here, so 90 seconds is
        /// passed on as typed.
        /// </summary>
        private void CommitTimerDuration()
        {
            if (isSyncingTimerControls ||
                controlledTimerWindow == null ||
                controlledTimerWindow.IsPresentationTimerRunning)
            {
                return;
            }

            if (!int.TryParse(TimerMinutesTextBox.Text, out int minutes) ||
                !int.TryParse(TimerSecondsTextBox.Text, out int seconds))
            {
                SyncTimerController(controlledTimerWindow);
                return;
            }

            controlledTimerWindow.SetPresentationDuration(
                Math.Max(0, minutes),
                Math.Max(0, seconds));
        }

        /// <summary>
        /// When switching to a different slideshow, selectedPointSlideshowClass is realigned with
        /// the window's class by name, so later term changes rebuild slides for the class that is
        /// on screen. If no option matches, the class becomes null and term changes stop rebuilding
        /// slides until a match exists.
        /// </summary>
        private void AttachPointSlideshowController(
            ClassPointSlideshowWindow slideshowWindow)
        {
            if (!ReferenceEquals(controlledPointSlideshowWindow, slideshowWindow))
            {
                DetachPointSlideshowController();
                if (!string.Equals(
                        selectedPointSlideshowClass?.ClassName,
                        slideshowWindow.PresentationClassName,
                        StringComparison.CurrentCultureIgnoreCase))
                {
                    selectedPointSlideshowClass = randomPickerClassOptions.FirstOrDefault(option =>
                        string.Equals(
                            option.ClassName,
                            slideshowWindow.PresentationClassName,
                            StringComparison.CurrentCultureIgnoreCase));
                }

                controlledPointSlideshowWindow = slideshowWindow;
                slideshowWindow.PresentationStateChanged += OnControlledPointSlideshowStateChanged;
                slideshowWindow.Closed += OnControlledPointSlideshowClosed;
            }

            PointSlideshowControlBar.Visibility = Visibility.Visible;
            SyncPointSlideshowController(slideshowWindow);
        }

        /// <summary>
        /// Always collapses the bar, whether or not a slideshow was attached.
        /// </summary>
        private void DetachPointSlideshowController()
        {
            if (controlledPointSlideshowWindow != null)
            {
                controlledPointSlideshowWindow.PresentationStateChanged -=
                    OnControlledPointSlideshowStateChanged;
                controlledPointSlideshowWindow.Closed -= OnControlledPointSlideshowClosed;
                controlledPointSlideshowWindow = null;
            }

            PointSlideshowControlBar.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Only the controlled slideshow's events refresh the bar.
        /// </summary>
        private void OnControlledPointSlideshowStateChanged(object? sender, EventArgs e)
        {
            if (sender is ClassPointSlideshowWindow slideshowWindow &&
                ReferenceEquals(slideshowWindow, controlledPointSlideshowWindow))
            {
                SyncPointSlideshowController(slideshowWindow);
            }
        }

        private void OnControlledPointSlideshowClosed(object? sender, EventArgs e)
        {
            if (sender is ClassPointSlideshowWindow slideshowWindow &&
                ReferenceEquals(slideshowWindow, controlledPointSlideshowWindow))
            {
                DetachPointSlideshowController();
            }
        }

        /// <summary>
        /// Only the checkbox updates need the syncing flag, because those raise
        /// OnPointSlideshowContentOptionChanged. The text and button-enabled updates after the
        /// finally block trigger no handlers here. Previous, Next and Play/Pause share one enabled
        /// state, CanNavigatePresentationSlides.
        /// </summary>
        private void SyncPointSlideshowController(ClassPointSlideshowWindow slideshowWindow)
        {
            isSyncingPointSlideshowControls = true;
            try
            {
                PointSlideshowShowPointsCheckBox.IsChecked = slideshowWindow.IsPresentationPointsVisible;
                PointSlideshowShowIncompleteTasksCheckBox.IsChecked =
                    slideshowWindow.IsPresentationIncompleteTasksVisible;
            }
            finally
            {
                isSyncingPointSlideshowControls = false;
            }

            PointSlideshowControllerClassText.Text =
                slideshowWindow.PresentationClassName + "  |  " + slideshowWindow.PresentationSlidePosition;
            PointSlideshowControllerLearnerText.Text = slideshowWindow.PresentationLearnerName;
            PointSlideshowMusicControlText.Text = slideshowWindow.IsPresentationMusicEnabled
                ? "Music On"
                : "Music Off";
            PointSlideshowPlayPauseControlText.Text = slideshowWindow.IsPresentationPlaying
                ? "Pause"
                : "Play";
            PointSlideshowPreviousControlButton.IsEnabled =
                slideshowWindow.CanNavigatePresentationSlides;
            PointSlideshowNextControlButton.IsEnabled = slideshowWindow.CanNavigatePresentationSlides;
            PointSlideshowPlayPauseControlButton.IsEnabled =
                slideshowWindow.CanNavigatePresentationSlides;
            PointSlideshowMusicControlButton.IsEnabled =
                slideshowWindow.IsPresentationMusicAvailable;
        }

        /// <summary>
        /// Both checkboxes are read together, so one toggle sends both visibility flags. Checking
        /// the checkbox fields for null also covers the case where the event fires before both
        /// controls are assigned. An indeterminate (null) state counts as unchecked.
        /// </summary>
        private void OnPointSlideshowContentOptionChanged(
            object sender,
            RoutedEventArgs e)
        {
            if (isSyncingPointSlideshowControls ||
                controlledPointSlideshowWindow == null ||
                PointSlideshowShowPointsCheckBox == null ||
                PointSlideshowShowIncompleteTasksCheckBox == null)
            {
                return;
            }

            controlledPointSlideshowWindow.SetPresentationContentVisibility(
                PointSlideshowShowPointsCheckBox.IsChecked ?? false,
                PointSlideshowShowIncompleteTasksCheckBox.IsChecked ?? false);
        }

        /// <summary>
        /// Saves the normalized term as the last selected term only when it differs without regard
        /// to case, which avoids a needless write. It then rebuilds the open slideshow's slides for
        /// that term, provided both a controlled window and a selected class exist.
        /// </summary>
        private void OnPointSlideshowTermSelectionChanged(
            object sender,
            SelectionChangedEventArgs e)
        {
            if (isSyncingPointSlideshowControls ||
                PointSlideshowTermComboBox.SelectedItem is not string selectedTermKey)
            {
                return;
            }

            string normalizedTermKey = NormalizePointSlideshowTermKey(selectedTermKey);
            ClassPointSystemStore pointStore = ClassPointSystemStoreService.LoadForCurrentUser();
            if (!string.Equals(
                    pointStore.LastSelectedTermKey,
                    normalizedTermKey,
                    StringComparison.CurrentCultureIgnoreCase))
            {
                pointStore.LastSelectedTermKey = normalizedTermKey;
                ClassPointSystemStoreService.SaveForCurrentUser(pointStore);
            }

            if (controlledPointSlideshowWindow != null && selectedPointSlideshowClass != null)
            {
                controlledPointSlideshowWindow.ReplacePresentationSlides(
                    BuildPointSlides(selectedPointSlideshowClass, normalizedTermKey));
            }
        }

        private void OnPointSlideshowPreviousControlClick(object sender, RoutedEventArgs e)
        {
            controlledPointSlideshowWindow?.ShowPreviousPresentationSlide();
        }

        private void OnPointSlideshowNextControlClick(object sender, RoutedEventArgs e)
        {
            controlledPointSlideshowWindow?.ShowNextPresentationSlide();
        }

        private void OnPointSlideshowPlayPauseControlClick(object sender, RoutedEventArgs e)
        {
            controlledPointSlideshowWindow?.TogglePresentationPlayback();
        }

        private void OnPointSlideshowMusicControlClick(object sender, RoutedEventArgs e)
        {
            controlledPointSlideshowWindow?.TogglePresentationMusic();
        }

        private void OnPointSlideshowChooseMusicControlClick(object sender, RoutedEventArgs e)
        {
            // Passes this window as the owner for whatever music chooser the slideshow shows.
            controlledPointSlideshowWindow?.ChoosePresentationMusic(this);
        }

        private void OnPointSlideshowCloseControlClick(object sender, RoutedEventArgs e)
        {
            // Closing raises Closed, and OnControlledPointSlideshowClosed then detaches the bar.
            controlledPointSlideshowWindow?.Close();
        }
    }
}
