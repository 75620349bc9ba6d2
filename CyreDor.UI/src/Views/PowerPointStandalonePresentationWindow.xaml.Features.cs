/*
 * Runs the classroom overlays for the presentation window: the random student picker, the
 * classroom timer, the point slideshow and full-screen slide notes. Each overlay is kept in an
 * active*Window field that holds at most one instance, which is reused while visible and cleared
 * by its Closed handler. The "OnCompanion" methods open the overlay through companionDisplayWindow
 * and attach that window to this window's control bars, while the "OnThisDisplay" methods create
 * or reuse the overlay here. Picker history and size settings are read from and written to the
 * per-user store in randomPickerStorageDirectory.
 */
using CyreDor.Application.Services;
using CyreDor.Application.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace CyreDor.UI.Views;

public partial class PowerPointStandalonePresentationWindow
{
    /// <summary>
    /// Loads the stored file first so that fields not set here survive the save. Only the
    /// presentation histories and cycle start numbers are replaced with the in-memory data. Times
    /// are written with the "O" round-trip format and the invariant culture, so reading them back
    /// does not depend on the machine's culture.
    /// </summary>
    private void SavePersistedRandomPickerHistory()
    {
        var history = RandomPickerHistoryStoreService.LoadForCurrentUser(randomPickerStorageDirectory);
        history.PresentationHistories = randomStudentHistoryByClass.ToDictionary(
            historyRow => historyRow.Key,
            historyRow => historyRow.Value
                .Select(entry => new RandomPickerHistoryEntryStore
                {
                    Number = entry.Number,
                    Name = entry.Name,
                    PickedAt = entry.SelectedAt.ToString("O", System.Globalization.CultureInfo.InvariantCulture)
                })
                .ToList());
        // Saves a new dictionary built from the in-memory cycle start numbers, not the live map
        // itself.
        history.PresentationCycleStartNumbers = new Dictionary<string, int>(randomPickerCycleStartNumbers);
        RandomPickerHistoryStoreService.SaveForCurrentUser(history, randomPickerStorageDirectory);
    }

    /// <summary>
    /// Rebuilds the header, subtitle, history button label and list for one history key. An omitted
    /// className is resolved by GetRandomPickerHistoryKey.
    /// </summary>
    private void UpdateRandomPickerHistoryPanel(string? className = null)
    {
        var historyKey = GetRandomPickerHistoryKey(className);
        // A blank key or a class with no history falls back to an empty collection, so the panel
        // shows its empty state instead of failing.
        var entries = !string.IsNullOrWhiteSpace(historyKey) && randomStudentHistoryByClass.TryGetValue(historyKey, out var classEntries)
            ? classEntries
            : [];
        RandomPickerHistoryHeaderText.Text = $"Selection History ({entries.Count})";
        // During a group spin the subtitle shows class, term and group count. The term falls back
        // to "Term 1" when there is no controlledGroupSelection. Otherwise the subtitle shows the
        // history key, or "Random Picker" when the key is blank.
        RandomPickerHistoryClassText.Text = controlledRandomStudentOverlayWindow?.IsGroupSelection == true
            ? $"{controlledRandomStudentOverlayWindow.CurrentClassName} - {controlledGroupSelection?.TermKey ?? "Term 1"} - {controlledRandomStudentOverlayWindow.SelectionCandidateCount} groups"
            : string.IsNullOrWhiteSpace(historyKey)
                ? "Random Picker"
                : historyKey;
        // The count is shown on the button only when there is at least one pick.
        RandomPickerHistoryButtonText.Text = entries.Count == 0 ? "History" : $"History ({entries.Count})";
        // Each row reads number, name and a 12-hour time, for example "4.  <name>    2:05 PM".
        RandomPickerHistoryListBox.ItemsSource = entries
            .Select(entry => $"{entry.Number}.  {entry.Name}    {entry.SelectedAt:h:mm tt}")
            .ToList();
        // The empty message and the list are mutually exclusive, so exactly one of them is
        // visible.
        RandomPickerHistoryEmptyText.Visibility = entries.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        RandomPickerHistoryListBox.Visibility = entries.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Prefers the class shown on the controlled overlay. If there is none, it uses the best match
    /// for the preferred class name among the options. With no match it returns an empty string.
    /// </summary>
    private string GetCurrentRandomPickerHistoryClassName()
    {
        if (!string.IsNullOrWhiteSpace(controlledRandomStudentOverlayWindow?.CurrentClassName))
        {
            return controlledRandomStudentOverlayWindow.CurrentClassName.Trim();
        }

        return RandomPickerClassOptionMatcher.FindPreferredClassOption(randomPickerClassOptions, GetPreferredClassName())?.ClassName?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Reuses the visible controlled overlay when there is one. Otherwise it starts a new picker on
    /// the presentation display.
    /// </summary>
    private void OnRandomStudentSpinControlClick(object sender, RoutedEventArgs e)
    {
        if (RestartControlledRandomStudentSelection())
        {
            return;
        }

        StartRandomPickerOnPresentationDisplay();
    }

    /// <summary>
    /// Returns false only when there is nothing to restart, that is, no visible controlled overlay
    /// or no display for a group spin, so the caller opens a fresh picker. Every other path returns
    /// true, meaning the click was handled.
    /// </summary>
    private bool RestartControlledRandomStudentSelection()
    {
        if (controlledRandomStudentOverlayWindow is not { IsVisible: true } overlayWindow)
        {
            return false;
        }

        // A spin already in progress swallows the click, so its animation is not restarted halfway
        // through.
        if (overlayWindow.IsSelectionRunning)
        {
            return true;
        }

        if (overlayWindow.IsGroupSelection)
        {
            // Group overlays are spun on the companion display. When this window is itself the
            // companion, that display is this window.
            var targetDisplay = isCompanionDisplay ? this : companionDisplayWindow;
            return targetDisplay is not null && SpinGroupOnDisplay(targetDisplay, true);
        }

        // SelectRandomStudent already records the pick in history before any animation runs.
        var selectedStudent = SelectRandomStudent();
        if (selectedStudent is null)
        {
            // No eligible student still counts as handled, so no second overlay is opened.
            return true;
        }

        overlayWindow.StartSelectionAnimation(
            selectedStudent.Value.StudentNames,
            selectedStudent.Value.SelectedStudentName,
            selectedStudent.Value.SelectedClassOption.ClassName,
            selectedStudent.Value.SelectedClassOption.SubjectName);
        // Refreshes the control bar so it matches the restarted overlay.
        SyncRandomStudentController(overlayWindow);
        return true;
    }

    /// <summary>
    /// Closes the overlay on whichever window hosts it. The controller is detached even if no
    /// overlay was open.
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
    /// Returns null when the companion window could not be opened. Otherwise it returns the
    /// companion's timer, which may be an existing visible one.
    /// </summary>
    private ClassroomTimerWindow? OpenTimerOnCompanion()
    {
        OpenCompanionDisplayIfReady();
        if (companionDisplayWindow is null)
        {
            return null;
        }

        var timerWindow = companionDisplayWindow.OpenTimerOnThisDisplay();
        // Attaching the same window again does not add duplicate subscriptions, because
        // AttachTimerController compares references.
        AttachTimerController(timerWindow);
        return timerWindow;
    }

    /// <summary>
    /// Returns false only when no companion window exists. A cancelled class choice or a class with
    /// no learners still returns true, because the request was handled.
    /// </summary>
    private bool OpenPointSlideshowOnCompanion()
    {
        if (companionDisplayWindow is null)
        {
            OpenCompanionDisplayIfReady();
        }

        if (companionDisplayWindow is null)
        {
            return false;
        }

        // An already visible slideshow is reused and re-attached instead of asking for a class
        // again.
        if (companionDisplayWindow.BringExistingPointSlideshowToFront())
        {
            if (companionDisplayWindow.activePointSlideshowWindow is not null)
            {
                AttachPointSlideshowController(companionDisplayWindow.activePointSlideshowWindow);
            }

            return true;
        }

        // Cancelling the class picker ends the request quietly.
        var selectedClass = SelectPointSlideshowClass();
        if (selectedClass is null)
        {
            return true;
        }

        var pointSlides = BuildPointSlides(selectedClass, GetSelectedPointSlideshowTermKey());
        if (pointSlides.Count == 0)
        {
            ShowNoPointSlideshowLearnersMessage();
            return true;
        }

        // External controls are requested because this window's control bar drives the slideshow
        // shown on the companion.
        var slideshow = companionDisplayWindow.OpenPointSlideshowOnThisDisplay(selectedClass.ClassName, pointSlides, useExternalControls: true);
        if (slideshow is not null)
        {
            // The chosen class is remembered only once a slideshow window was obtained.
            selectedPointSlideshowClass = selectedClass;
            AttachPointSlideshowController(slideshow);
        }

        return true;
    }

    /// <summary>
    /// Does nothing when no student can be picked. Otherwise it clears pendingGroupPick, starts an
    /// individual pick here and attaches the overlay to the controller.
    /// </summary>
    private void ShowRandomStudentOnThisDisplay()
    {
        var selectedStudent = SelectRandomStudent();
        if (selectedStudent is not null)
        {
            pendingGroupPick = null;
            var overlayWindow = StartRandomStudentSelectionOnThisDisplay(
                selectedStudent.Value.StudentNames,
                selectedStudent.Value.SelectedStudentName,
                selectedStudent.Value.SelectedClassOption.ClassName,
                selectedStudent.Value.SelectedClassOption.SubjectName);
            AttachRandomStudentController(overlayWindow);
        }
    }

    /// <summary>
    /// Returns null when no class can be chosen or the chosen class has no usable names. On success
    /// it returns the class, the cleaned name list used for the animation, and the winner.
    /// </summary>
    private (RandomPickerClassOption SelectedClassOption, IReadOnlyList<string> StudentNames, string SelectedStudentName)? SelectRandomStudent()
    {
        // Only classes with at least one non-blank name take part in preferred-class matching.
        var classOptionsWithStudents = randomPickerClassOptions
            .Where(option => option.StudentNames.Any(name => !string.IsNullOrWhiteSpace(name)))
            .ToList();

        // An explicitly selected class takes priority, even if it is not in the filtered list. Its
        // names are still checked below.
        var selectedClassOption = selectedRandomPickerClass ??
                                  RandomPickerClassOptionMatcher.FindPreferredClassOption(
                                      classOptionsWithStudents,
                                      GetPreferredClassName());
        if (selectedClassOption is null)
        {
            return null;
        }

        // Names are trimmed, blanks are dropped and case-insensitive duplicates are merged, so ["
        // X ", "x", ""] becomes ["X"].
        var studentNames = selectedClassOption.StudentNames
            .Select(name => name.Trim())
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        if (studentNames.Count == 0)
        {
            return null;
        }

        // The candidate pool comes from GetRandomPickerCandidates with startNewCycle set. The
        // winner is drawn from that pool, not from the full list.
        var candidateNames = GetRandomPickerCandidates(selectedClassOption.ClassName, studentNames, startNewCycle: true);
        // Next(Count) yields an index from 0 to Count - 1, so each candidate is equally likely.
        var selectedStudentName = candidateNames[randomStudentSelector.Next(candidateNames.Count)];
        AddRandomPickerHistory(selectedClassOption.ClassName, selectedStudentName);
        return (selectedClassOption, studentNames, selectedStudentName);
    }

    /// <summary>
    /// Restarts the visible overlay when there is one. Otherwise it creates, sizes, shows and
    /// raises a new overlay. The group flag chooses which animation runs.
    /// </summary>
    private PowerPointRandomStudentOverlayWindow StartRandomStudentSelectionOnThisDisplay(
        IReadOnlyList<string> studentNames,
        string finalStudentName,
        string className,
        string subjectName,
        bool isGroupSelection = false,
        IReadOnlyDictionary<string, string>? groupColors = null)
    {
        var displayBounds = GetPresentationDisplayBounds();
        // A visible overlay is reused so that only one picker overlay exists on this display.
        if (activeRandomStudentOverlayWindow is { IsVisible: true })
        {
            if (isGroupSelection)
            {
                activeRandomStudentOverlayWindow.StartGroupSelectionAnimation(studentNames, finalStudentName, className, subjectName, groupColors);
            }
            else
            {
                activeRandomStudentOverlayWindow.StartSelectionAnimation(studentNames, finalStudentName, className, subjectName);
            }

            BringRandomStudentOverlayToFront(activeRandomStudentOverlayWindow, displayBounds);
            return activeRandomStudentOverlayWindow;
        }

        // The overlay is topmost but does not take focus when shown. Its position is set by hand
        // below.
        var overlayWindow = new PowerPointRandomStudentOverlayWindow(finalStudentName, className, subjectName)
        {
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.Manual,
            ShowActivated = false,
            Topmost = true
        };
        var picker = RandomPickerHistoryStoreService.LoadForCurrentUser(randomPickerStorageDirectory);
        // The stored size percent is clamped to 75–200 and then turned into a scale: 250 becomes
        // 2.0 and 50 becomes 0.75.
        overlayWindow.SetPresentationDisplayScale(Math.Clamp(picker.PresentationPickerSizePercent, 75, 200) / 100d);
        // The field is set before Show so the Closed handler can recognise this window as the
        // active one.
        activeRandomStudentOverlayWindow = overlayWindow;
        overlayWindow.Closed += OnRandomStudentOverlayWindowClosed;
        if (isGroupSelection)
        {
            overlayWindow.StartGroupSelectionAnimation(studentNames, finalStudentName, className, subjectName, groupColors);
        }
        else
        {
            overlayWindow.StartSelectionAnimation(studentNames, finalStudentName, className, subjectName);
        }

        // Without known display bounds, the window keeps its default placement.
        if (displayBounds is not null)
        {
            ApplyRandomStudentOverlayBounds(overlayWindow, displayBounds.Value);
        }

        overlayWindow.Show();
        BringRandomStudentOverlayToFront(overlayWindow, displayBounds);
        // Raises the overlay again once the dispatcher reaches application-idle and then
        // context-idle priority. This keeps it in front even if other windows are raised while the
        // current work finishes.
        _ = Dispatcher.BeginInvoke(() => BringRandomStudentOverlayToFront(overlayWindow, displayBounds), DispatcherPriority.ApplicationIdle);
        _ = Dispatcher.BeginInvoke(() => BringRandomStudentOverlayToFront(overlayWindow, displayBounds), DispatcherPriority.ContextIdle);
        return overlayWindow;
    }

    private void CloseRandomStudentOverlayOnThisDisplay()
    {
        // The resulting Closed event clears activeRandomStudentOverlayWindow through its handler.
        activeRandomStudentOverlayWindow?.Close();
    }

    /// <summary>
    /// Opens the classroom timer overlay on this PowerPoint-standalone display,
    /// reusing the shared timer view.
    /// </summary>
    private ClassroomTimerWindow OpenTimerOnThisDisplay()
    {
        var displayBounds = GetPresentationDisplayBounds();

        // A visible timer is reused and raised. The picker overlay is repositioned after every
        // timer open or close.
        if (activeTimerWindow is { IsVisible: true } visibleTimerWindow)
        {
            BringPresentationTimerOverlayToFront(visibleTimerWindow, displayBounds);
            RepositionRandomStudentOverlay();
            return visibleTimerWindow;
        }

        // Unlike the picker overlay, the timer takes focus when shown.
        var timerWindow = new ClassroomTimerWindow(usePresentationOverlay: true)
        {
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.Manual,
            ShowActivated = true,
            Topmost = true
        };
        var picker = RandomPickerHistoryStoreService.LoadForCurrentUser(randomPickerStorageDirectory);
        // The timer size percent is clamped to 75–160, so a stored 180 gives a scale of 1.6.
        timerWindow.SetPresentationDisplayScale(Math.Clamp(picker.PresentationTimerSizePercent, 75, 160) / 100d);
        activeTimerWindow = timerWindow;
        timerWindow.Closed += OnTimerWindowClosed;

        if (displayBounds is not null)
        {
            ApplyPresentationTimerOverlayBounds(timerWindow, displayBounds.Value);
        }

        timerWindow.Show();
        BringPresentationTimerOverlayToFront(timerWindow, displayBounds);
        _ = Dispatcher.BeginInvoke(() => BringPresentationTimerOverlayToFront(timerWindow, displayBounds), DispatcherPriority.ApplicationIdle);
        _ = Dispatcher.BeginInvoke(() => BringPresentationTimerOverlayToFront(timerWindow, displayBounds), DispatcherPriority.ContextIdle);
        RepositionRandomStudentOverlay();

        return timerWindow;
    }

    /// <summary>
    /// Follows the same flow as the companion version, but without external controls or a
    /// controller attachment.
    /// </summary>
    private void OpenPointSlideshowFromThisDisplay()
    {
        if (BringExistingPointSlideshowToFront())
        {
            return;
        }

        var selectedClass = SelectPointSlideshowClass();
        if (selectedClass is null)
        {
            return;
        }

        var pointSlides = BuildPointSlides(selectedClass, GetSelectedPointSlideshowTermKey());
        if (pointSlides.Count == 0)
        {
            ShowNoPointSlideshowLearnersMessage();
            return;
        }

        if (OpenPointSlideshowOnThisDisplay(selectedClass.ClassName, pointSlides) is not null)
        {
            selectedPointSlideshowClass = selectedClass;
        }
    }

    /// <summary>
    /// Returns true only when a visible slideshow exists and has been raised and activated.
    /// </summary>
    private bool BringExistingPointSlideshowToFront()
    {
        var displayBounds = GetPresentationDisplayBounds();
        if (activePointSlideshowWindow is { IsVisible: true } visibleSlideshow)
        {
            BringPresentationOverlayToFront(visibleSlideshow, displayBounds, activate: true);
            return true;
        }

        return false;
    }

    private ClassPointSlideshowWindow? OpenPointSlideshowOnThisDisplay(
        string className,
        IReadOnlyList<PointSlideItem> pointSlides,
        bool useExternalControls = false)
    {
        // While a slideshow is visible, callers get that window back and the new slides are
        // ignored.
        if (BringExistingPointSlideshowToFront())
        {
            return activePointSlideshowWindow;
        }

        var displayBounds = GetPresentationDisplayBounds();
        var slideshowWindow = new ClassPointSlideshowWindow(className, pointSlides, useExternalControls)
        {
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.Manual,
            ShowActivated = true,
            Topmost = true
        };

        activePointSlideshowWindow = slideshowWindow;
        slideshowWindow.Closed += OnPointSlideshowWindowClosed;

        if (displayBounds is not null)
        {
            // The window is set to Normal first so the Left, Top, Width and Height values below
            // place it over the whole display.
            slideshowWindow.WindowState = WindowState.Normal;
            slideshowWindow.Left = displayBounds.Value.Left;
            slideshowWindow.Top = displayBounds.Value.Top;
            slideshowWindow.Width = displayBounds.Value.Width;
            slideshowWindow.Height = displayBounds.Value.Height;
        }

        slideshowWindow.Show();
        BringPresentationOverlayToFront(slideshowWindow, displayBounds, activate: true);
        _ = Dispatcher.BeginInvoke(() => BringPresentationOverlayToFront(slideshowWindow, displayBounds, activate: true), DispatcherPriority.ApplicationIdle);
        _ = Dispatcher.BeginInvoke(() => BringPresentationOverlayToFront(slideshowWindow, displayBounds, activate: true), DispatcherPriority.ContextIdle);
        return slideshowWindow;
    }

    private static void ShowNoPointSlideshowLearnersMessage()
    {
        AppMessageBox.Show(
            "Please upload or add student names first, then open the point slideshow again.",
            "No Learners Found",
            MessageBoxImage.Warning);
    }

    /// <summary>
    /// Shows the current slide's notes. A visible notes window is refreshed with the new title and
    /// text instead of a second one being opened.
    /// </summary>
    private void OpenNotesFullscreenOnThisDisplay()
    {
        var title = GetCurrentNotesTitle();
        var notes = GetCurrentNotesText();

        if (activeNotesFullscreenWindow is { IsVisible: true } visibleNotesWindow)
        {
            visibleNotesWindow.SetNotes(title, notes, true);
            // Notes use this window's own bounds, not the presentation display bounds.
            BringPresentationOverlayToFront(visibleNotesWindow, GetCurrentWindowBounds(), activate: true);
            visibleNotesWindow.ActivateForClicker();
            return;
        }

        var notesWindow = new PowerPointNotesFullscreenWindow(title, notes)
        {
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Topmost = Topmost || isCompanionDisplay || isSlideFullScreen
        };

        activeNotesFullscreenWindow = notesWindow;
        notesWindow.Closed += OnNotesFullscreenWindowClosed;
        // Bounds are applied before Show so the window first appears in place.
        ApplyCurrentWindowBounds(notesWindow);
        notesWindow.Show();
        BringPresentationOverlayToFront(notesWindow, GetCurrentWindowBounds(), activate: true);
        notesWindow.ActivateForClicker();
    }

    private string GetCurrentNotesTitle()
    {
        // The title uses a one-based slide number, so index 2 of 10 slides gives "Slide 3 of 10".
        return slides.Count == 0
            ? "Slide Notes"
            : $"Slide {currentSlideIndex + 1} of {slides.Count}";
    }

    private string GetCurrentNotesText()
    {
        // A deck with no slides and a slide with blank notes both show the same placeholder.
        if (slides.Count == 0)
        {
            return "No notes for this slide.";
        }

        var notes = slides[currentSlideIndex].Notes;
        return string.IsNullOrWhiteSpace(notes)
            ? "No notes for this slide."
            : notes;
    }

    /// <summary>
    /// Returns null when the dialog is cancelled or closed without confirming.
    /// </summary>
    private RandomPickerClassOption? SelectPointSlideshowClass()
    {
        var picker = new PointSlideshowClassPickerWindow(randomPickerClassOptions, GetPreferredClassName())
        {
            Owner = this
        };

        var shouldOpenSlideshow = picker.ShowDialog() == true;
        return shouldOpenSlideshow ? picker.SelectedClassOption : null;
    }

    private void InitializePointSlideshowTermSelector()
    {
        // The flag is raised while the items and the stored term are assigned. The finally block
        // resets it even if loading the store throws.
        isSyncingPointSlideshowControls = true;
        try
        {
            PointSlideshowTermComboBox.ItemsSource = PointSlideshowTermOptions;
            PointSlideshowTermComboBox.SelectedItem = NormalizePointSlideshowTermKey(ClassPointSystemStoreService.LoadForCurrentUser().LastSelectedTermKey);
        }
        finally
        {
            isSyncingPointSlideshowControls = false;
        }
    }

    private string GetSelectedPointSlideshowTermKey()
    {
        return NormalizePointSlideshowTermKey(PointSlideshowTermComboBox.SelectedItem as string);
    }

    /// <summary>
    /// Matches the trimmed key case-insensitively against the known options and returns the
    /// option's own spelling. A null or unknown key becomes "Term 1".
    /// </summary>
    private static string NormalizePointSlideshowTermKey(string? termKey)
    {
        return PointSlideshowTermOptions.FirstOrDefault(option =>
            string.Equals(option, termKey?.Trim(), StringComparison.CurrentCultureIgnoreCase)) ?? "Term 1";
    }

    private string GetPreferredClassName()
    {
        // A non-blank name from the provider overrides the stored preferredClassName.
        var currentClassName = preferredClassNameProvider?.Invoke();
        return string.IsNullOrWhiteSpace(currentClassName)
            ? preferredClassName
            : currentClassName;
    }

    /// <summary>
    /// Builds one slide per unique learner, with points for the chosen term and that learner's
    /// incomplete task titles.
    /// </summary>
    private static List<PointSlideItem> BuildPointSlides(RandomPickerClassOption selectedClass, string termKey)
    {
        var pointStore = ClassPointSystemStoreService.LoadForCurrentUser();
        // The class record must match both the name and the normalized term. A stored record with
        // a missing term therefore counts as "Term 1".
        var classStore = pointStore.Classes.FirstOrDefault(classStore =>
            string.Equals(classStore.ClassName, selectedClass.ClassName, StringComparison.CurrentCultureIgnoreCase) &&
            string.Equals(NormalizePointSlideshowTermKey(classStore.TermKey), termKey, StringComparison.CurrentCultureIgnoreCase));
        // Learners with the same name, ignoring case, keep the first record's points. A missing
        // class record gives an empty map, so every learner starts at 0.
        var savedPoints = classStore?.Learners
            .Select(learner => new
            {
                Name = (learner.StudentName ?? string.Empty).Trim(),
                learner.Points
            })
            .Where(learner => !string.IsNullOrWhiteSpace(learner.Name))
            .GroupBy(learner => learner.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First().Points, StringComparer.CurrentCultureIgnoreCase)
            ?? new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);
        var incompleteTasksByStudent = TaskTrackerStoreService.BuildIncompleteTaskTitlesByStudent(
            TaskTrackerStoreService.LoadForCurrentUser(),
            selectedClass.ClassName,
            selectedClass.StudentNames,
            termKey);

        // Slides are sorted by name, ignoring case. A learner with no saved points gets 0 and one
        // with no tasks gets an empty list.
        return selectedClass.StudentNames
            .Select(name => name.Trim())
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
            .Select(name =>
            {
                var points = savedPoints.TryGetValue(name, out var savedPoint) ? savedPoint : 0;
                return new PointSlideItem(name, points, incompleteTasksByStudent.TryGetValue(name, out var tasks) ? tasks : []);
            })
            .ToList();
    }

    private void OnRandomStudentOverlayWindowClosed(object? sender, EventArgs e)
    {
        // Closed events from a window that has since been replaced are ignored, so they cannot
        // clear the newer overlay.
        if (sender is not PowerPointRandomStudentOverlayWindow closedOverlay ||
            !ReferenceEquals(closedOverlay, activeRandomStudentOverlayWindow))
        {
            return;
        }

        closedOverlay.Closed -= OnRandomStudentOverlayWindowClosed;
        activeRandomStudentOverlayWindow = null;
    }

    private void OnTimerWindowClosed(object? sender, EventArgs e)
    {
        // Ignores timers that are no longer active. After clearing the field, it repositions the
        // picker overlay to suit the timer's absence.
        if (sender is not ClassroomTimerWindow closedTimer ||
            !ReferenceEquals(closedTimer, activeTimerWindow))
        {
            return;
        }

        closedTimer.Closed -= OnTimerWindowClosed;
        activeTimerWindow = null;
        RepositionRandomStudentOverlay();
    }

    /// <summary>
    /// For the window already controlled, this only re-shows and re-syncs the bar. A different
    /// window first detaches the old one, so events and palettes never come from two timers at
    /// once.
    /// </summary>
    private void AttachTimerController(ClassroomTimerWindow timerWindow)
    {
        if (!ReferenceEquals(controlledTimerWindow, timerWindow))
        {
            DetachTimerController();
            controlledTimerWindow = timerWindow;
            // The timer's palette is merged into the bar's resources and removed again on detach.
            TimerControlBar.Resources.MergedDictionaries.Add(timerWindow.Palette);
            timerWindow.PresentationStateChanged += OnControlledTimerStateChanged;
            timerWindow.Closed += OnControlledTimerClosed;
        }

        TimerControlBar.Visibility = Visibility.Visible;
        SyncTimerController(timerWindow);
    }

    private void DetachTimerController()
    {
        // The bar is collapsed even when no timer was attached.
        if (controlledTimerWindow is not null)
        {
            controlledTimerWindow.PresentationStateChanged -= OnControlledTimerStateChanged;
            controlledTimerWindow.Closed -= OnControlledTimerClosed;
            TimerControlBar.Resources.MergedDictionaries.Remove(controlledTimerWindow.Palette);
            controlledTimerWindow = null;
        }

        TimerControlBar.Visibility = Visibility.Collapsed;
    }

    private void OnControlledTimerStateChanged(object? sender, EventArgs e)
    {
        // State changes from timers that are no longer controlled are ignored.
        if (sender is ClassroomTimerWindow timerWindow && ReferenceEquals(timerWindow, controlledTimerWindow))
        {
            SyncTimerController(timerWindow);
        }
    }

    private void OnControlledTimerClosed(object? sender, EventArgs e)
    {
        // Only the controlled timer's closing detaches the bar.
        if (sender is ClassroomTimerWindow timerWindow && ReferenceEquals(timerWindow, controlledTimerWindow))
        {
            DetachTimerController();
        }
    }
}
