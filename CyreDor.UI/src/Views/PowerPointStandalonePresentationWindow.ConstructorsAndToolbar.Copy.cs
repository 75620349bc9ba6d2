/*
 * Hosts a slide-show window that runs either as the main control window or as a companion display,
 * and routes classroom tools (random picker, group picker, timer, point slideshow, oral
 * recitation, bingo) onto the display window. Both constructors set up markup, overlays and
 * persisted state; one takes ready slides, the other a task that OnWindowLoaded awaits. Remote
 * commands enter through ApplyPresentationToolCommand, which checks tool state, resolves the
 * display with GetRemoteToolDisplay and attaches the opened tool as a controller.
 * GetPresentationRemoteToolsState gives the remote side a snapshot of the same tools. Key handlers
 * give any open tool or popup first claim on clicker keys before they turn slides.
 */
using CommunityToolkit.Mvvm.Messaging;
using CyreDor.Application.Commands.Presentation;
using CyreDor.Application.Services;
using CyreDor.UI.Messaging;
using Microsoft.Win32;
using QRCoder;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;

namespace CyreDor.UI.Views;

public partial class PowerPointStandalonePresentationWindow : Window
{
    private IReadOnlyList<PowerPointSlideContent> slides = Array.Empty<PowerPointSlideContent>();
    private readonly List<MediaElement> activeVideoElements = [];
    private readonly Random randomStudentSelector = new();
    /// <summary>
    /// Keys compare case-insensitively under the current culture, so "Class A" and "class a" share
    /// one history list.
    /// </summary>
    private readonly Dictionary<string, List<PowerPointRandomPickerHistoryEntry>> randomStudentHistoryByClass = new(StringComparer.CurrentCultureIgnoreCase);
    /// <summary>
    /// Starts at 300 device-independent pixels.
    /// </summary>
    private GridLength currentPreviewWidth = new(300);
    private readonly List<Button> bingoControllerCells = [];
    private readonly object bluetoothGate = new();
    private string remoteUsername = "";
    private string bluetoothUsername = "";
    /// <summary>
    /// A new GUID in "N" format, 32 hex digits with no hyphens, so each window instance gets its
    /// own value.
    /// </summary>
    private string remoteBingoKey = Guid.NewGuid().ToString("N");
    private readonly List<PresentationRemoteAcknowledgement> remoteAcknowledgements = [];
    /// <summary>
    /// Case-insensitive keys, matching the history dictionary above.
    /// </summary>
    private readonly Dictionary<string, int> randomPickerCycleStartNumbers = new(StringComparer.CurrentCultureIgnoreCase);

    /// <summary>
    /// Takes slides that are already prepared; any slide whose ImagePath does not exist on disk is
    /// dropped, so the window can open with no slides at all.
    /// </summary>
    public PowerPointStandalonePresentationWindow(
        IReadOnlyList<PowerPointSlideContent> slides,
        string presentationTitle,
        bool startOnPresentationDisplay = false,
        bool openCompanionDisplay = false,
        bool isCompanionDisplay = false,
        IEnumerable<Application.ViewModels.RandomPickerClassOption>? randomPickerClassOptions = null,
        string? preferredClassName = null,
        Func<string?>? preferredClassNameProvider = null,
        string? randomPickerStorageDirectory = null)
    {
        // Set before InitializeComponent and before LoadPersistedPresentationState, so the
        // directory is already in place for anything those steps run.
        this.randomPickerStorageDirectory = randomPickerStorageDirectory;
        InitializeComponent();
        // Must follow InitializeComponent, because it moves named elements that the markup
        // creates.
        PreparePresentationControlOverlays();
        InitializePointSlideshowTermSelector();
        this.startFullScreen = startOnPresentationDisplay;
        this.openCompanionDisplay = openCompanionDisplay;
        this.isCompanionDisplay = isCompanionDisplay;
        // A null option list becomes an empty list, so later code such as OnPointSlideshowClick
        // can call Any without a null check.
        this.randomPickerClassOptions = randomPickerClassOptions is null
            ? []
            : randomPickerClassOptions.ToList();
        LoadPersistedPresentationState();
        this.preferredClassName = preferredClassName;
        this.preferredClassNameProvider = preferredClassNameProvider;
        this.slides = slides
            .Where(slide => File.Exists(slide.ImagePath))
            .ToList();

        // A null, empty or whitespace title falls back to the default text.
        PresentationTitleText.Text = string.IsNullOrWhiteSpace(presentationTitle)
            ? "PowerPoint Presentation"
            : presentationTitle;

        // Only moves the window here; the actual fullscreen presentation happens in OnWindowLoaded
        // through startFullScreen.
        if (startOnPresentationDisplay)
        {
            MoveToPresentationDisplay();
        }

        ShowCurrentSlide();
    }

    /// <summary>
    /// Takes a slide task instead of a list; the task is only stored here and awaited in
    /// OnWindowLoaded, so the constructor never blocks while slides are prepared.
    /// </summary>
    public PowerPointStandalonePresentationWindow(
        Task<IReadOnlyList<PowerPointSlideContent>> slidesTask,
        string presentationTitle,
        bool startOnPresentationDisplay = false,
        bool openCompanionDisplay = false,
        bool isCompanionDisplay = false,
        IEnumerable<Application.ViewModels.RandomPickerClassOption>? randomPickerClassOptions = null,
        string? preferredClassName = null,
        Func<string?>? preferredClassNameProvider = null,
        string? randomPickerStorageDirectory = null)
    {
        this.randomPickerStorageDirectory = randomPickerStorageDirectory;
        InitializeComponent();
        PreparePresentationControlOverlays();
        InitializePointSlideshowTermSelector();
        this.startFullScreen = startOnPresentationDisplay;
        this.openCompanionDisplay = openCompanionDisplay;
        this.isCompanionDisplay = isCompanionDisplay;
        this.randomPickerClassOptions = randomPickerClassOptions is null
            ? []
            : randomPickerClassOptions.ToList();
        LoadPersistedPresentationState();
        this.preferredClassName = preferredClassName;
        this.preferredClassNameProvider = preferredClassNameProvider;
        this.pendingSlidesTask = slidesTask;

        PresentationTitleText.Text = string.IsNullOrWhiteSpace(presentationTitle)
            ? "PowerPoint Presentation"
            : presentationTitle;

        if (startOnPresentationDisplay)
        {
            MoveToPresentationDisplay();
        }

        // Shows a loading message in place of a slide until LoadPreparedSlidesAsync finishes.
        ShowLoadingState("Preparing slideshow", "CyreDor is preparing the slides. Please wait.");
    }

    /// <summary>
    /// Builds an anonymous snapshot of every remote-controllable tool. A tool counts as open only
    /// when its window exists and is visible, so a hidden window reports the same defaults as a
    /// closed one.
    /// </summary>
    private object GetPresentationRemoteToolsState()
    {
        var activePicker = controlledRandomStudentOverlayWindow is { IsVisible: true } picker ? picker : null;
        var activeTimer = controlledTimerWindow is { IsVisible: true } timer ? timer : null;
        var activePoints = controlledPointSlideshowWindow is { IsVisible: true } points ? points : null;
        var groupStore = ClassPointSystemStoreService.LoadForCurrentUser();
        // The tool's own term key takes priority over the key chosen in the window.
        var groupTermKey = NormalizePointSlideshowTermKey(controlledGroupSelection?.TermKey ?? selectedGroupPickerTermKey);
        IReadOnlyList<string> groupNames = selectedRandomPickerClass is null
            ? Array.Empty<string>()
            : PresentationGroupPickerService.GetSavedGroupNames(groupStore, selectedRandomPickerClass.ClassName, groupTermKey);
        // Counts groups still left to pick, using the history key for this class, term and group
        // list; it is 0 when no class is selected or the term has no saved groups.
        var remainingGroups = selectedRandomPickerClass is not null && groupNames.Count > 0
            ? GetRandomPickerCandidates(
                PresentationGroupPickerService.GetHistoryKey(selectedRandomPickerClass.ClassName, groupTermKey, groupNames),
                groupNames,
                false).Count
            : 0;

        return new
        {
            Version = 1,
            Classes = GetRemoteClasses()
                .Select((item, index) => new
                {
                    Index = index,
                    Label = RemoteLabel(item.ClassName + " - " + item.SubjectName, 80),
                    GroupCounts = Enumerable.Range(1, 3)
                        .Select(term => PresentationGroupPickerService.GetSavedGroupNames(groupStore, item.ClassName, $"Term {term}").Count)
                        .ToArray()
                })
                .ToArray(),
            Picker = new
            {
                IsOpen = activePicker is not null,
                IsRunning = activePicker?.IsSelectionRunning ?? false,
                CurrentName = RemoteLabel(activePicker?.CurrentStudentName, 200),
                ClassIndex = GetRemoteClassIndex(selectedRandomPickerClass),
                AllowRepeat = RandomPickerAllowRepeatCheckBox.IsChecked == true,
                IsGroupMode = activePicker?.IsGroupSelection ?? false,
                PickCount = 1,
                Term = groupTermKey == "Term 3" ? 3 : groupTermKey == "Term 2" ? 2 : 1,
                CanPick = activePicker is not null
                    && !activePicker.IsSelectionRunning
                    && (activePicker.IsGroupSelection ? groupNames.Count > 0 : selectedRandomPickerClass is not null),
                Remaining = activePicker?.IsGroupSelection == true
                    ? remainingGroups
                    : RemainingRemotePickerLearners(selectedRandomPickerClass)
            },
            Timer = new
            {
                IsOpen = activeTimer is not null,
                IsRunning = activeTimer?.IsPresentationTimerRunning ?? false,
                DisplayTime = activeTimer?.PresentationDisplayTime ?? "05:00",
                Status = RemoteLabel(activeTimer?.PresentationStatus, 200),
                Minutes = activeTimer?.PresentationDurationMinutes ?? 5,
                Seconds = activeTimer?.PresentationDurationSeconds ?? 0,
                MusicEnabled = activeTimer?.IsPresentationMusicEnabled ?? false,
                MusicAvailable = activeTimer?.IsPresentationMusicAvailable ?? false,
                AlarmEnabled = activeTimer?.IsPresentationAlarmEnabled ?? true
            },
            Points = new
            {
                IsOpen = activePoints is not null,
                IsPlaying = activePoints?.IsPresentationPlaying ?? false,
                LearnerName = RemoteLabel(activePoints?.PresentationLearnerName, 200),
                SlidePosition = RemoteLabel(activePoints?.PresentationSlidePosition, 200),
                CanNavigate = activePoints?.CanNavigatePresentationSlides ?? false,
                ClassIndex = GetRemoteClassIndex(selectedPointSlideshowClass),
                Term = PointSlideshowTermOptions.ToList().IndexOf(GetSelectedPointSlideshowTermKey()) + 1,
                ShowPoints = activePoints?.IsPresentationPointsVisible ?? true,
                ShowTasks = activePoints?.IsPresentationIncompleteTasksVisible ?? true,
                MusicEnabled = activePoints?.IsPresentationMusicEnabled ?? false,
                MusicAvailable = activePoints?.IsPresentationMusicAvailable ?? false
            },
            Oral = GetPresentationRemoteOralState(),
            Bingo = GetPresentationRemoteBingoState()
        };
    }

    /// <summary>
    /// A companion display returns itself. The control window first tries to open its companion and
    /// throws if none exists afterwards, so callers always get a usable display or an exception.
    /// </summary>
    private PowerPointStandalonePresentationWindow GetRemoteToolDisplay()
    {
        if (isCompanionDisplay)
        {
            return this;
        }

        OpenCompanionDisplayIfReady(false);
        return companionDisplayWindow ?? throw new InvalidOperationException("The presentation display is not ready.");
    }

    /// <summary>
    /// Returns true when an action was handled and false for an unknown action. Rejected commands
    /// throw InvalidOperationException with a message fit to show the user.
    /// </summary>
    private bool ApplyPresentationToolCommand(PresentationRemoteCommand command)
    {
        // Bingo commands are checked before the guard below, so bingo can still be driven or
        // closed while it is visible.
        if (command.Action.StartsWith("bingo_", StringComparison.Ordinal))
        {
            return ApplyPresentationBingoCommand(command);
        }

        // While bingo is visible, any picker, timer, points or oral command is rejected rather
        // than opening a second tool.
        if (controlledBingoWindow?.IsVisible == true &&
            (command.Action.StartsWith("picker_", StringComparison.Ordinal) ||
             command.Action.StartsWith("timer_", StringComparison.Ordinal) ||
             command.Action.StartsWith("points_", StringComparison.Ordinal) ||
             command.Action.StartsWith("oral_", StringComparison.Ordinal)))
        {
            throw new InvalidOperationException("Close Bingo before opening another classroom tool.");
        }

        if (command.Action.StartsWith("oral_", StringComparison.Ordinal))
        {
            return ApplyPresentationOralCommand(command);
        }

        // Missing options become an empty options object, so the checks below fail with their own
        // messages instead of a null reference.
        var options = command.Options ?? new PresentationRemoteOptions();

        // A missing ClassIndex becomes -1, so ElementAtOrDefault yields null and the call throws.
        // For example, ClassIndex 5 with three classes also throws.
        Application.ViewModels.RandomPickerClassOption SelectedClass() =>
            GetRemoteClasses().ElementAtOrDefault(options.ClassIndex ?? -1)
            ?? throw new InvalidOperationException("Choose an available Windows class.");

        // Each call checks visibility again, so a timer closed between two calls makes the second
        // one throw.
        ClassroomTimerWindow Timer() =>
            controlledTimerWindow is { IsVisible: true } timer
                ? timer
                : throw new InvalidOperationException("Open the timer first.");

        ClassPointSlideshowWindow Points() =>
            controlledPointSlideshowWindow is { IsVisible: true } points
                ? points
                : throw new InvalidOperationException("Open the point slideshow first.");

        switch (command.Action)
        {
            case "picker_open":
            {
                // A spin still running blocks a new one.
                if (controlledRandomStudentOverlayWindow?.IsSelectionRunning == true)
                {
                    throw new InvalidOperationException("Wait for the current selection to finish.");
                }

                // The class and display are resolved before any field changes, so a throw from
                // either leaves the current picker selection unchanged.
                var pickerClass = SelectedClass();
                var display = GetRemoteToolDisplay();
                selectedRandomPickerClass = pickerClass;
                useGroupPicker = false;
                RandomPickerOptionsPopup.IsOpen = false;
                // The student is chosen in this window, then the display shows the spin for that
                // result, and the returned window is attached as the controller.
                var selection = SelectRandomStudent().Value;
                pendingGroupPick = null;
                AttachRandomStudentController(display.StartRandomStudentSelectionOnThisDisplay(
                    selection.Item2,
                    selection.Item3,
                    pickerClass.ClassName,
                    pickerClass.SubjectName,
                    false,
                    null));
                break;
            }
            case "picker_group_open":
            {
                if (controlledRandomStudentOverlayWindow?.IsSelectionRunning == true)
                {
                    throw new InvalidOperationException("Wait for the current selection to finish.");
                }

                var groupClass = SelectedClass();
                // Builds the key from the option, for example Term 2 gives "Term 2".
                var termKey = $"Term {options.Term}";
                // Checks for saved groups before opening anything, so an empty class and term
                // combination never opens the display.
                if (PresentationGroupPickerService.GetSavedGroupNames(ClassPointSystemStoreService.LoadForCurrentUser(), groupClass.ClassName, termKey).Count == 0)
                {
                    throw new InvalidOperationException("No groups are saved for this class and term in Point System.");
                }

                var display = GetRemoteToolDisplay();
                selectedRandomPickerClass = groupClass;
                selectedGroupPickerTermKey = termKey;
                useGroupPicker = true;
                RandomPickerOptionsPopup.IsOpen = false;
                SpinGroupOnDisplay(display, false);
                break;
            }
            case "picker_pick":
            {
                // Acts on the open picker and follows its current mode, group or student.
                if (controlledRandomStudentOverlayWindow is not { IsVisible: true } picker)
                {
                    throw new InvalidOperationException("Open the random picker first.");
                }

                if (picker.IsSelectionRunning)
                {
                    throw new InvalidOperationException("Wait for the current selection to finish.");
                }

                if (picker.IsGroupSelection)
                {
                    SpinGroupOnDisplay(GetRemoteToolDisplay(), false);
                }
                else
                {
                    RestartControlledRandomStudentSelection();
                }

                break;
            }
            case "picker_repeat":
                // Both sides are nullable booleans, so a null option leaves the box indeterminate,
                // and the state snapshot then reports repeats as not allowed.
                RandomPickerAllowRepeatCheckBox.IsChecked = options.Enabled;
                break;
            case "picker_close":
                // Reuses the close button's handler, so a remote close goes through the same
                // cleanup as a click.
                OnRandomStudentCloseControlClick(this, new RoutedEventArgs());
                break;
            case "timer_open":
            {
                // The timer is opened and attached before the running check, so a running timer
                // stays open and attached even though the duration change is rejected.
                var timerWindow = GetRemoteToolDisplay().OpenTimerOnThisDisplay();
                AttachTimerController(timerWindow);
                if (timerWindow.IsPresentationTimerRunning)
                {
                    throw new InvalidOperationException("Pause the timer before changing its duration.");
                }

                // A missing Minutes or Seconds makes Value throw InvalidOperationException.
                timerWindow.SetPresentationDuration(options.Minutes!.Value, options.Seconds!.Value);
                break;
            }
            case "timer_set":
                if (Timer().IsPresentationTimerRunning)
                {
                    throw new InvalidOperationException("Pause the timer before changing its duration.");
                }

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
                var pointsClass = SelectedClass();
                var display = GetRemoteToolDisplay();
                // Setting the combo box first means GetSelectedPointSlideshowTermKey reads the
                // requested term when the slides are built.
                PointSlideshowTermComboBox.SelectedItem = $"Term {options.Term}";
                var pointSlides = BuildPointSlides(pointsClass, GetSelectedPointSlideshowTermKey());
                var slideshow = display.OpenPointSlideshowOnThisDisplay(pointsClass.ClassName, pointSlides, true);
                // The class name and slides are applied again after opening, so a slideshow that
                // was already on the display switches to the new class.
                slideshow.SetPresentationClassName(pointsClass.ClassName);
                slideshow.ReplacePresentationSlides(pointSlides);
                selectedPointSlideshowClass = pointsClass;
                AttachPointSlideshowController(slideshow);
                break;
            }
            case "points_term":
                // Called only so the command throws when no slideshow is visible; the term change
                // itself goes through the combo box.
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
                // Changes only the points flag and keeps the current tasks flag; the tasks command
                // below does the reverse.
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
    /// Moves the three control bars into the overlay host. Each bar is first removed from its
    /// current panel, because a WPF element cannot be added to a second parent while it still has
    /// one. They stack in picker, timer, points order, with 8 units below each of the first two.
    /// </summary>
    private void PreparePresentationControlOverlays()
    {
        if (RandomPickerControlBar.Parent is Panel randomParent)
        {
            randomParent.Children.Remove(RandomPickerControlBar);
        }

        if (TimerControlBar.Parent is Panel timerParent)
        {
            timerParent.Children.Remove(TimerControlBar);
        }

        if (PointSlideshowControlBar.Parent is Panel pointsParent)
        {
            pointsParent.Children.Remove(PointSlideshowControlBar);
        }

        PresentationControlOverlayHost.Children.Add(RandomPickerControlBar);
        PresentationControlOverlayHost.Children.Add(TimerControlBar);
        PresentationControlOverlayHost.Children.Add(PointSlideshowControlBar);
        RandomPickerControlBar.Margin = new Thickness(0, 0, 0, 8);
        TimerControlBar.Margin = new Thickness(0, 0, 0, 8);
        PointSlideshowControlBar.Margin = new Thickness(0);
        RandomPickerControlBar.HorizontalAlignment = HorizontalAlignment.Stretch;
        TimerControlBar.HorizontalAlignment = HorizontalAlignment.Stretch;
        PointSlideshowControlBar.HorizontalAlignment = HorizontalAlignment.Stretch;
    }

    /// <summary>
    /// Async void because it is an event handler. Either awaits the pending slide task or, when
    /// slides were given up front, opens the companion display straight away.
    /// </summary>
    private async void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        // The remote button shows only on the control window.
        BluetoothRemoteButton.Visibility = isCompanionDisplay ? Visibility.Collapsed : Visibility.Visible;
        isWindowLoaded = true;
        BeginPresentationKeepAwake();

        if (startFullScreen)
        {
            // Runs only when the window was constructed with startOnPresentationDisplay.
            PresentOnDisplay(false);
        }

        Focus();

        if (pendingSlidesTask is not null)
        {
            await LoadPreparedSlidesAsync(pendingSlidesTask);
        }
        else
        {
            OpenCompanionDisplayIfReady(false);
        }
    }

    private void OnVideoOverlayCanvasSizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateVideoOverlayLayout();
    }

    /// <summary>
    /// Runs on the tunnelling preview pass, before OnWindowKeyDown. While a random picker overlay
    /// is visible, clicker keys restart the spin instead of turning slides.
    /// </summary>
    private void OnWindowPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (controlledOralRecitationWindow?.UsesExternalPresentationPickerControls == true)
        {
            return;
        }

        if (controlledBingoWindow?.IsVisible == true)
        {
            return;
        }

        if (RandomPickerOptionsPopup.IsOpen)
        {
            return;
        }

        if (activeNotesFullscreenWindow?.IsVisible == true)
        {
            return;
        }

        // On a companion display the picker belongs to the owning control window, so that window
        // is used as the host.
        var pickerHost = isCompanionDisplay ? base.Owner as PowerPointStandalonePresentationWindow : this;
        if (pickerHost?.controlledRandomStudentOverlayWindow is not { IsVisible: true } controlledPicker)
        {
            return;
        }

        // Unlike OnWindowKeyDown, this list also includes the browser back and forward keys that
        // some clickers send.
        if (e.Key is not (Key.Back or Key.Enter or Key.Space or Key.PageUp or Key.PageDown or Key.Left or Key.Right or Key.BrowserBack or Key.BrowserForward))
        {
            return;
        }

        // Held-down repeats and presses during a running spin are ignored but still marked
        // handled, so the slide does not move either.
        if (!e.IsRepeat && !controlledPicker.IsSelectionRunning)
        {
            pickerHost!.RestartControlledRandomStudentSelection();
        }

        e.Handled = true;
    }

    /// <summary>
    /// Checked in priority order: bingo, then oral recitation, then the options popup, then
    /// fullscreen notes, and only then slide navigation. Each earlier owner swallows the navigation
    /// keys it doesn't use.
    /// </summary>
    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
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

        if (RandomPickerOptionsPopup.IsOpen)
        {
            if (e.Key == Key.Escape)
            {
                RandomPickerOptionsPopup.IsOpen = false;
                e.Handled = true;
            }

            return;
        }

        // The notes window may close itself while handling the key, so it is reactivated only if
        // it is still visible.
        if (activeNotesFullscreenWindow?.IsVisible == true &&
            activeNotesFullscreenWindow.HandleClickerKey(e.Key))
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
            case Key.Back:
            case Key.PageUp:
            case Key.Left:
                // A companion display swallows navigation keys without moving, so only the control
                // window changes slides.
                if (isCompanionDisplay)
                {
                    e.Handled = true;
                    break;
                }

                MovePrevious();
                e.Handled = true;
                break;
            case Key.Escape:
                // Escape first leaves slide fullscreen; a second press closes the window.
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
                // F11 shows the companion display when the control can do so, and toggles slide
                // fullscreen otherwise.
                if (ShowCompanionDisplayFromControl())
                {
                    e.Handled = true;
                    break;
                }

                SetSlideFullScreen(!isSlideFullScreen);
                e.Handled = true;
                break;
            case Key.Enter:
            case Key.Space:
            case Key.PageDown:
            case Key.Right:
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

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnSpinWheelClick(object sender, RoutedEventArgs e)
    {
        OpenPresentationPickerOptions();
    }

    /// <summary>
    /// The control window opens the timer on its companion and only shows a message if that fails;
    /// a companion opens the timer on itself and attaches it as the controller.
    /// </summary>
    private void OnTimerClick(object sender, RoutedEventArgs e)
    {
        if (!isCompanionDisplay)
        {
            if (OpenTimerOnCompanion() is null)
            {
                MessageBox.Show(
                    "The fullscreen presentation display is not ready yet. Please wait for the slide preview to load, then try again.",
                    "Presentation Display Not Ready",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }

            return;
        }

        var timerWindow = OpenTimerOnThisDisplay();
        AttachTimerController(timerWindow);
    }

    private void OnPointSlideshowClick(object sender, RoutedEventArgs e)
    {
        // Needs at least one class with at least one student name; an empty option list counts as
        // none.
        var hasAnyStudents = randomPickerClassOptions.Any(option => option.StudentNames.Count > 0);

        if (!hasAnyStudents)
        {
            MessageBox.Show(
                "Please upload or add student names first, then open the point slideshow again.",
                "No Learners Found",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // The control window delegates to its companion, and a companion display opens the
        // slideshow on itself.
        if (!isCompanionDisplay)
        {
            if (!OpenPointSlideshowOnCompanion())
            {
                MessageBox.Show(
                    "The fullscreen presentation display is not ready yet. Please wait for the slide preview to load, then try again.",
                    "Presentation Display Not Ready",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }

            return;
        }

        OpenPointSlideshowFromThisDisplay();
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
}
