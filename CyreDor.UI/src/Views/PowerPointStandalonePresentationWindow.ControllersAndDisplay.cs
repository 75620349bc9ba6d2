/*
 * Lets the presenter window drive two other windows, the classroom timer and the class point
 * slideshow, from controller bars on this window. It also places overlay windows on the
 * presentation monitor and handles slide navigation with the presenter preview and notes. Each
 * controller copies the controlled window's state into its own controls under a sync flag, so
 * handlers that would push values back ignore those changes. User actions call straight into the
 * controlled window. Overlay placement works out bounds in device pixels from
 * GetPresentationDisplayBounds and then applies them with SetWindowPos. Slide navigation always
 * goes through GoToSlide, which clamps the index before ShowCurrentSlide renders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using CyreDor.Application.Services;
using CyreDor.Application.ViewModels;
using CyreDor.UI.Services;
using CyreDor.UI.Views;
using WpfApplication = System.Windows.Application;
using WpfBinding = System.Windows.Data.Binding;
using WpfBrush = System.Windows.Media.Brush;
using WpfBrushConverter = System.Windows.Media.BrushConverter;
using WpfButton = System.Windows.Controls.Button;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfClipboard = System.Windows.Clipboard;
using WpfColor = System.Windows.Media.Color;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfComboBoxItem = System.Windows.Controls.ComboBoxItem;
using WpfControl = System.Windows.Controls.Control;
using WpfComponentConnector = System.Windows.Markup.IComponentConnector;
using WpfCursors = System.Windows.Input.Cursors;
using WpfFontFamily = System.Windows.Media.FontFamily;
using WpfFrameworkElement = System.Windows.FrameworkElement;
using WpfGlyphTypeface = System.Windows.Media.GlyphTypeface;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WpfMouseWheelEventArgs = System.Windows.Input.MouseWheelEventArgs;
using WpfMouseEventHandler = System.Windows.Input.MouseEventHandler;
using WpfUserControl = System.Windows.Controls.UserControl;
using WpfOrientation = System.Windows.Controls.Orientation;
using WpfProgressBar = System.Windows.Controls.ProgressBar;
using WpfRangeBase = System.Windows.Controls.Primitives.RangeBase;
using WpfPanel = System.Windows.Controls.Panel;
using WpfRoutedEventArgs = System.Windows.RoutedEventArgs;
using WpfResourceDictionary = System.Windows.ResourceDictionary;
using WpfResourceKey = System.Windows.ResourceKey;
using WpfSelectionChangedEventArgs = System.Windows.Controls.SelectionChangedEventArgs;
using WpfSelectionChangedEventHandler = System.Windows.Controls.SelectionChangedEventHandler;
using WpfSlider = System.Windows.Controls.Slider;
using WpfStyle = System.Windows.Style;
using WpfTextChangedEventHandler = System.Windows.Controls.TextChangedEventHandler;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfToggleButton = System.Windows.Controls.Primitives.ToggleButton;
using WpfVerticalAlignment = System.Windows.VerticalAlignment;
using WpfVisibility = System.Windows.Visibility;

namespace CyreDor.UI.Views;

public partial class PowerPointStandalonePresentationWindow : Window
{
    /// <summary>
    /// Copies the timer window's state into the controller controls. isSyncingTimerControls is set
    /// for the whole copy because setting the sliders and text boxes raises the volume, size and
    /// duration handlers, and each of them returns early while the flag is set. The finally block
    /// clears the flag even if a timer property throws.
    /// </summary>
    private void SyncTimerController(ClassroomTimerWindow timerWindow)
    {
        isSyncingTimerControls = true;
        try
        {
            TimerControllerTimeText.Text = timerWindow.PresentationDisplayTime;
            TimerControllerStatusText.Text = timerWindow.PresentationStatus;
            TimerMinutesTextBox.Text = timerWindow.PresentationDurationMinutes.ToString();
            // Seconds are padded to two digits, so 5 is shown as "05", while minutes are shown as
            // they are.
            TimerSecondsTextBox.Text = timerWindow.PresentationDurationSeconds.ToString("00");
            TimerMusicControlText.Text = timerWindow.IsPresentationMusicEnabled ? "Music On" : "Music Off";
            TimerAlarmControlText.Text = timerWindow.IsPresentationAlarmEnabled ? "Alarm On" : "Alarm Off";
            TimerMusicVolumeSlider.Value = timerWindow.PresentationMusicVolume;
            // The timer keeps a scale factor and the slider shows a percentage. For example, a
            // scale of 1.25 puts the slider at 125 and the label reads "Time size 125%".
            TimerDisplaySizeSlider.Value = timerWindow.PresentationDisplayScale * 100;
            TimerDisplaySizeText.Text = $"Time size {Math.Round(TimerDisplaySizeSlider.Value):0}%";
            // While the timer runs, the duration boxes and Start are disabled and Pause is
            // enabled. When it is stopped, the reverse is true.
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

    private void OnTimerStartControlClick(object sender, RoutedEventArgs e)
    {
        // The duration typed in the boxes is committed first, so the timer starts with it even if
        // the boxes never lost focus.
        CommitTimerDuration();
        controlledTimerWindow?.StartPresentationTimer();
    }

    private void OnTimerPauseControlClick(object sender, RoutedEventArgs e)
    {
        controlledTimerWindow?.PausePresentationTimer();
    }

    private void OnTimerResetControlClick(object sender, RoutedEventArgs e)
    {
        // Reset also commits first, so the timer resets to the edited duration and not the
        // previous one.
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

    private void OnTimerMusicVolumeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // This skips the value that SyncTimerController writes into the slider, so only a user
        // change reaches the timer.
        if (!isSyncingTimerControls)
        {
            controlledTimerWindow?.SetPresentationMusicVolume(e.NewValue);
        }
    }

    /// <summary>
    /// Turns the slider percentage into a scale (150 becomes 1.5) and re-places the timer on the
    /// presentation display when one is found. It then repositions the random-student card, because
    /// that card is stacked under the timer. Finally it stores the rounded percentage in the
    /// random-picker history store. The store is loaded and saved again on every value change while
    /// dragging.
    /// </summary>
    private void OnTimerDisplaySizeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (isSyncingTimerControls || controlledTimerWindow is not { } timerWindow)
        {
            return;
        }

        timerWindow.SetPresentationDisplayScale(e.NewValue / 100.0);
        var displayBounds = GetPresentationDisplayBounds();
        if (displayBounds.HasValue)
        {
            ApplyPresentationTimerOverlayBounds(timerWindow, displayBounds.Value);
        }

        // The random-student overlay belongs to the companion display window. This window
        // repositions it directly only when it is itself the companion display, and otherwise
        // forwards the call to companionDisplayWindow, which may be null.
        var randomOverlayController = isCompanionDisplay ? this : companionDisplayWindow;
        randomOverlayController?.RepositionRandomStudentOverlay();

        var historyStore = RandomPickerHistoryStoreService.LoadForCurrentUser(randomPickerStorageDirectory);
        historyStore.PresentationTimerSizePercent = (int)Math.Round(timerWindow.PresentationDisplayScale * 100);
        RandomPickerHistoryStoreService.SaveForCurrentUser(historyStore, randomPickerStorageDirectory);
    }

    private void OnTimerDurationPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Setting Handled rejects the input, so any composition that is empty or contains a
        // character other than a digit never reaches the box. Text that still fails to parse is
        // handled in CommitTimerDuration.
        e.Handled = string.IsNullOrEmpty(e.Text) || e.Text.Any(character => !char.IsDigit(character));
    }

    private void OnTimerDurationPreviewKeyDown(object sender, WpfKeyEventArgs e)
    {
        // Only Enter commits the value. Any other key passes through untouched.
        if (e.Key != Key.Enter)
        {
            return;
        }

        CommitTimerDuration();
        // Clearing keyboard focus ends editing. Handled stops Enter from being processed further.
        Keyboard.ClearFocus();
        e.Handled = true;
    }

    private void OnTimerDurationLostFocus(object sender, RoutedEventArgs e)
    {
        CommitTimerDuration();
    }

    /// <summary>
    /// Pushes the typed minutes and seconds to the timer. Nothing happens while syncing, without a
    /// controlled timer, or while the timer runs, because the boxes are disabled then.
    /// </summary>
    private void CommitTimerDuration()
    {
        if (isSyncingTimerControls || controlledTimerWindow is not { } timerWindow || timerWindow.IsPresentationTimerRunning)
        {
            return;
        }

        // If either box holds text that is not an int, such as an empty box or a number too large
        // for int, the boxes are reloaded from the timer so the old duration shows again.
        if (!int.TryParse(TimerMinutesTextBox.Text, out var minutes) ||
            !int.TryParse(TimerSecondsTextBox.Text, out var seconds))
        {
            SyncTimerController(timerWindow);
            return;
        }

        // Negative values become 0 and the seconds are passed as typed. For example, "7" and "30"
        // become SetPresentationDuration(7, 30), and "2" and "90" pass 90 seconds unchanged.
        timerWindow.SetPresentationDuration(Math.Max(0, minutes), Math.Max(0, seconds));
    }

    /// <summary>
    /// Makes slideshowWindow the window that the slideshow control bar drives. When it is a
    /// different window from the current one, the old one is detached first so only one window's
    /// events reach this bar. The selected class is then matched to the slideshow's class name,
    /// ignoring case. The bar is shown and synced in every case, so attaching the same window again
    /// only refreshes the controls.
    /// </summary>
    private void AttachPointSlideshowController(ClassPointSlideshowWindow slideshowWindow)
    {
        if (!ReferenceEquals(controlledPointSlideshowWindow, slideshowWindow))
        {
            DetachPointSlideshowController();

            if (!string.Equals(
                    selectedPointSlideshowClass?.ClassName,
                    slideshowWindow.PresentationClassName,
                    StringComparison.CurrentCultureIgnoreCase))
            {
                // Looks the class up by name in randomPickerClassOptions. If no option has that
                // name, selectedPointSlideshowClass becomes null, and term changes then stop
                // rebuilding slides.
                selectedPointSlideshowClass = randomPickerClassOptions.FirstOrDefault(option =>
                    string.Equals(option.ClassName, slideshowWindow.PresentationClassName, StringComparison.CurrentCultureIgnoreCase));
            }

            controlledPointSlideshowWindow = slideshowWindow;
            slideshowWindow.PresentationStateChanged += OnControlledPointSlideshowStateChanged;
            slideshowWindow.Closed += OnControlledPointSlideshowClosed;
        }

        // This must come after DetachPointSlideshowController, which collapses the bar.
        PointSlideshowControlBar.Visibility = WpfVisibility.Visible;
        SyncPointSlideshowController(slideshowWindow);
    }

    /// <summary>
    /// Unsubscribes both handlers so a replaced or closed window no longer updates this bar, then
    /// drops the reference. The bar is collapsed even when no window was attached.
    /// </summary>
    private void DetachPointSlideshowController()
    {
        if (controlledPointSlideshowWindow is not null)
        {
            controlledPointSlideshowWindow.PresentationStateChanged -= OnControlledPointSlideshowStateChanged;
            controlledPointSlideshowWindow.Closed -= OnControlledPointSlideshowClosed;
            controlledPointSlideshowWindow = null;
        }

        PointSlideshowControlBar.Visibility = WpfVisibility.Collapsed;
    }

    private void OnControlledPointSlideshowStateChanged(object? sender, EventArgs e)
    {
        // Events from any window other than the one now controlled are ignored, compared by
        // reference, so a stale window cannot overwrite the controls.
        if (sender is ClassPointSlideshowWindow slideshowWindow &&
            ReferenceEquals(slideshowWindow, controlledPointSlideshowWindow))
        {
            SyncPointSlideshowController(slideshowWindow);
        }
    }

    private void OnControlledPointSlideshowClosed(object? sender, EventArgs e)
    {
        // A close is acted on only for the controlled window. Detaching then unsubscribes and
        // hides the bar.
        if (sender is ClassPointSlideshowWindow slideshowWindow &&
            ReferenceEquals(slideshowWindow, controlledPointSlideshowWindow))
        {
            DetachPointSlideshowController();
        }
    }

    /// <summary>
    /// Mirrors the slideshow window's state into the control bar. Only the checkbox assignments are
    /// inside the sync flag, because changing IsChecked raises the content-option handler, which
    /// would otherwise send the same values back to the slideshow. The text and enabled states do
    /// not raise handlers here.
    /// </summary>
    private void SyncPointSlideshowController(ClassPointSlideshowWindow slideshowWindow)
    {
        isSyncingPointSlideshowControls = true;
        try
        {
            PointSlideshowShowPointsCheckBox.IsChecked = slideshowWindow.IsPresentationPointsVisible;
            PointSlideshowShowIncompleteTasksCheckBox.IsChecked = slideshowWindow.IsPresentationIncompleteTasksVisible;
        }
        finally
        {
            isSyncingPointSlideshowControls = false;
        }

        // Shows the class name and the slide position separated by a spaced bar.
        PointSlideshowControllerClassText.Text = $"{slideshowWindow.PresentationClassName}  |  {slideshowWindow.PresentationSlidePosition}";
        PointSlideshowControllerLearnerText.Text = slideshowWindow.PresentationLearnerName;
        PointSlideshowMusicControlText.Text = slideshowWindow.IsPresentationMusicEnabled ? "Music On" : "Music Off";
        PointSlideshowPlayPauseControlText.Text = slideshowWindow.IsPresentationPlaying ? "Pause" : "Play";
        // Previous, Next and Play/Pause are all enabled by the same CanNavigatePresentationSlides
        // value.
        PointSlideshowPreviousControlButton.IsEnabled = slideshowWindow.CanNavigatePresentationSlides;
        PointSlideshowNextControlButton.IsEnabled = slideshowWindow.CanNavigatePresentationSlides;
        PointSlideshowPlayPauseControlButton.IsEnabled = slideshowWindow.CanNavigatePresentationSlides;
        PointSlideshowMusicControlButton.IsEnabled = slideshowWindow.IsPresentationMusicAvailable;
    }

    /// <summary>
    /// Sends both checkbox states to the slideshow in one call. Comparing with true treats an unset
    /// (null) check state as hidden.
    /// </summary>
    private void OnPointSlideshowContentOptionChanged(object sender, RoutedEventArgs e)
    {
        if (isSyncingPointSlideshowControls ||
            controlledPointSlideshowWindow is not { } slideshowWindow ||
            PointSlideshowShowPointsCheckBox is null ||
            PointSlideshowShowIncompleteTasksCheckBox is null)
        {
            return;
        }

        slideshowWindow.SetPresentationContentVisibility(
            PointSlideshowShowPointsCheckBox.IsChecked == true,
            PointSlideshowShowIncompleteTasksCheckBox.IsChecked == true);
    }

    /// <summary>
    /// Stores the chosen term as the last selected term and rebuilds the slideshow's slides for the
    /// selected class and that term. Selections made while syncing, and items that are not strings,
    /// are ignored.
    /// </summary>
    private void OnPointSlideshowTermSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (isSyncingPointSlideshowControls ||
            PointSlideshowTermComboBox.SelectedItem is not string selectedTerm)
        {
            return;
        }

        var normalizedTerm = NormalizePointSlideshowTermKey(selectedTerm);
        var store = ClassPointSystemStoreService.LoadForCurrentUser();
        // The store is saved only when the normalized term differs, ignoring case, so selecting
        // the same term again does not write the file.
        if (!string.Equals(store.LastSelectedTermKey, normalizedTerm, StringComparison.CurrentCultureIgnoreCase))
        {
            store.LastSelectedTermKey = normalizedTerm;
            ClassPointSystemStoreService.SaveForCurrentUser(store);
        }

        // Rebuilding needs both a controlled slideshow and a matched class. Without either, the
        // term is only saved.
        if (controlledPointSlideshowWindow is { } slideshowWindow && selectedPointSlideshowClass is { } selectedClass)
        {
            slideshowWindow.ReplacePresentationSlides(BuildPointSlides(selectedClass, normalizedTerm));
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
        controlledPointSlideshowWindow?.ChoosePresentationMusic(this);
    }

    private void OnPointSlideshowCloseControlClick(object sender, RoutedEventArgs e)
    {
        controlledPointSlideshowWindow?.Close();
    }

    /// <summary>
    /// Clears activePointSlideshowWindow and unsubscribes when that window closes. Closes from
    /// other windows leave the reference alone.
    /// </summary>
    private void OnPointSlideshowWindowClosed(object? sender, EventArgs e)
    {
        if (sender is ClassPointSlideshowWindow slideshowWindow &&
            ReferenceEquals(slideshowWindow, activePointSlideshowWindow))
        {
            slideshowWindow.Closed -= OnPointSlideshowWindowClosed;
            activePointSlideshowWindow = null;
        }
    }

    /// <summary>
    /// Does the same for the fullscreen notes window, so UpdateCurrentSlidePreview stops sending
    /// notes to a closed window.
    /// </summary>
    private void OnNotesFullscreenWindowClosed(object? sender, EventArgs e)
    {
        if (sender is PowerPointNotesFullscreenWindow notesWindow &&
            ReferenceEquals(notesWindow, activeNotesFullscreenWindow))
        {
            notesWindow.Closed -= OnNotesFullscreenWindowClosed;
            activeNotesFullscreenWindow = null;
        }
    }

    /// <summary>
    /// Raises an overlay above other windows and, when bounds are given, sizes it to cover them.
    /// The state is set to Normal first so the Left, Top, Width and Height values take effect.
    /// SetWindowPos runs only once the window has a native handle. When activate is false, an extra
    /// flag bit is ORed in and Activate and Focus are skipped. Hidden windows are left untouched.
    /// </summary>
    private static void BringPresentationOverlayToFront(Window overlayWindow, Rect? displayBounds, bool activate = true)
    {
        if (!overlayWindow.IsVisible)
        {
            return;
        }

        if (displayBounds.HasValue)
        {
            overlayWindow.WindowState = WindowState.Normal;
            overlayWindow.Left = displayBounds.Value.Left;
            overlayWindow.Top = displayBounds.Value.Top;
            overlayWindow.Width = displayBounds.Value.Width;
            overlayWindow.Height = displayBounds.Value.Height;
        }

        overlayWindow.Topmost = true;
        var overlayHandle = new WindowInteropHelper(overlayWindow).Handle;
        if (overlayHandle != IntPtr.Zero)
        {
            // Without display bounds, the window's own WPF position and size are passed. The casts
            // truncate, so 10.7 becomes 10, and width and height are kept at least 1.
            var overlayRect = displayBounds ?? new Rect(
                overlayWindow.Left,
                overlayWindow.Top,
                overlayWindow.Width,
                overlayWindow.Height);
            SetWindowPos(
                overlayHandle,
                HwndTopMost,
                (int)overlayRect.Left,
                (int)overlayRect.Top,
                Math.Max(1, (int)overlayRect.Width),
                Math.Max(1, (int)overlayRect.Height),
                0x0240u | (activate ? 0u : 0x0010u));
        }

        if (activate)
        {
            overlayWindow.Activate();
            overlayWindow.Focus();
        }
    }

    /// <summary>
    /// Re-places the random-student card only when it exists and is visible. If no presentation
    /// display is found, the null bounds keep the card's own position.
    /// </summary>
    private void RepositionRandomStudentOverlay()
    {
        if (activeRandomStudentOverlayWindow is not { IsVisible: true } randomStudentOverlayWindow)
        {
            return;
        }

        BringRandomStudentOverlayToFront(randomStudentOverlayWindow, GetPresentationDisplayBounds());
    }

    /// <summary>
    /// Places the random-student card like BringPresentationOverlayToFront but never activates or
    /// focuses it, so focus stays where it was. Coordinates are rounded rather than truncated. When
    /// bounds are given, the rectangle from ApplyRandomStudentOverlayBounds is the one passed
    /// natively.
    /// </summary>
    private void BringRandomStudentOverlayToFront(PowerPointRandomStudentOverlayWindow overlayWindow, Rect? displayBounds)
    {
        if (!overlayWindow.IsVisible)
        {
            return;
        }

        Rect? overlayRect = displayBounds.HasValue
            ? ApplyRandomStudentOverlayBounds(overlayWindow, displayBounds.Value)
            : null;

        overlayWindow.Topmost = true;
        var overlayHandle = new WindowInteropHelper(overlayWindow).Handle;
        if (overlayHandle == IntPtr.Zero)
        {
            return;
        }

        var bounds = overlayRect ?? new Rect(overlayWindow.Left, overlayWindow.Top, overlayWindow.Width, overlayWindow.Height);
        SetWindowPos(
            overlayHandle,
            HwndTopMost,
            (int)Math.Round(bounds.Left),
            (int)Math.Round(bounds.Top),
            Math.Max(1, (int)Math.Round(bounds.Width)),
            Math.Max(1, (int)Math.Round(bounds.Height)),
            0x0250u);
    }

    /// <summary>
    /// Sizes and centres the random-student card on the display and returns its rectangle in device
    /// pixels. WPF sizes in device-independent units are multiplied by the DPI scale, which is
    /// floored at 0.1 so the divisions below cannot divide by zero. For example, with a 1920×1080
    /// display at x 1920, scale 1.5, a 600-unit-wide card and a visible timer 100 units high: width
    /// 900 px, left 1920 + (1920 − 900) / 2 = 2430, top inset 12 + 150 + 10 = 172.
    /// </summary>
    private Rect ApplyRandomStudentOverlayBounds(PowerPointRandomStudentOverlayWindow overlayWindow, Rect displayBounds)
    {
        var dpi = VisualTreeHelper.GetDpi(overlayWindow);
        var dpiX = Math.Max(0.1, dpi.DpiScaleX);
        var dpiY = Math.Max(0.1, dpi.DpiScaleY);

        // Keep the random-student card directly under the timer overlay while it is
        // visible. When the timer is hidden, the group falls back near the top edge.
        var topInset = 12.0;
        if (activeTimerWindow is { IsVisible: true } timerWindow)
        {
            var timerDpi = VisualTreeHelper.GetDpi(timerWindow);
            // The timer's height is converted with the timer's own DPI, because it may differ from
            // the card's.
            topInset += (timerWindow.PresentationOverlayDisplayHeight * timerDpi.DpiScaleY) + 10.0;
        }

        // Leaves 16 px on each side. Height is capped at the room left below the inset minus a 12
        // px bottom margin, and both values stay at least 1.
        var usableWidth = Math.Max(1.0, displayBounds.Width - 32.0);
        var deviceWidth = Math.Min(overlayWindow.PresentationOverlayWidth * dpiX, usableWidth);
        var deviceHeight = Math.Min(
            overlayWindow.PresentationOverlayHeight * dpiY,
            Math.Max(1.0, displayBounds.Height - topInset - 12.0));
        var left = displayBounds.Left + ((displayBounds.Width - deviceWidth) / 2.0);
        var top = displayBounds.Top + topInset;

        overlayWindow.WindowState = WindowState.Normal;
        // The window size is set back in WPF units (900 px / 1.5 = 600), while the returned
        // rectangle stays in device pixels for SetWindowPos.
        overlayWindow.Width = deviceWidth / dpiX;
        overlayWindow.Height = deviceHeight / dpiY;
        overlayWindow.Left = left;
        overlayWindow.Top = top;
        return new Rect(left, top, deviceWidth, deviceHeight);
    }

    /// <summary>
    /// Places the timer on the display, raises it and, unlike the random-student card, activates
    /// and focuses it. With bounds given, ApplyPresentationTimerOverlayBounds already calls
    /// SetWindowPos once, and this call repeats it with different flags.
    /// </summary>
    private static void BringPresentationTimerOverlayToFront(ClassroomTimerWindow timerWindow, Rect? displayBounds)
    {
        if (!timerWindow.IsVisible)
        {
            return;
        }

        Rect? overlayRect = displayBounds.HasValue
            ? ApplyPresentationTimerOverlayBounds(timerWindow, displayBounds.Value)
            : null;

        timerWindow.Topmost = true;
        var timerHandle = new WindowInteropHelper(timerWindow).Handle;
        if (timerHandle != IntPtr.Zero)
        {
            var rect = overlayRect ?? new Rect(timerWindow.Left, timerWindow.Top, timerWindow.Width, timerWindow.Height);
            SetWindowPos(
                timerHandle,
                HwndTopMost,
                (int)Math.Round(rect.Left),
                (int)Math.Round(rect.Top),
                Math.Max(1, (int)Math.Round(rect.Width)),
                Math.Max(1, (int)Math.Round(rect.Height)),
                0x0240u);
        }

        timerWindow.Activate();
        timerWindow.Focus();
    }

    /// <summary>
    /// Sizes the timer and centres it horizontally at a fixed 12 px from the display's top, using
    /// the same DPI conversion and margins as the random-student card but with no stacking offset.
    /// It also applies the rectangle natively, so a caller such as the display-size handler can use
    /// it alone. For example, a 200-unit timer at scale 1.25 on a 1080 px display is 250 px high,
    /// under the 1056 px cap.
    /// </summary>
    private static Rect ApplyPresentationTimerOverlayBounds(ClassroomTimerWindow timerWindow, Rect displayBounds)
    {
        var dpi = VisualTreeHelper.GetDpi(timerWindow);
        var dpiX = Math.Max(0.1, dpi.DpiScaleX);
        var dpiY = Math.Max(0.1, dpi.DpiScaleY);

        var topInset = 12.0;

        var usableWidth = Math.Max(1.0, displayBounds.Width - 32.0);
        var deviceWidth = Math.Min(timerWindow.PresentationOverlayWidth * dpiX, usableWidth);
        var deviceHeight = Math.Min(timerWindow.PresentationOverlayDisplayHeight * dpiY, Math.Max(1.0, displayBounds.Height - topInset - 12.0));
        var left = displayBounds.Left + ((displayBounds.Width - deviceWidth) / 2.0);
        var top = displayBounds.Top + topInset;

        timerWindow.WindowState = WindowState.Normal;
        timerWindow.Width = deviceWidth / dpiX;
        timerWindow.Height = deviceHeight / dpiY;
        timerWindow.Left = left;
        timerWindow.Top = top;

        var overlayRect = new Rect(left, top, deviceWidth, deviceHeight);
        var timerHandle = new WindowInteropHelper(timerWindow).Handle;
        if (timerHandle != IntPtr.Zero)
        {
            timerWindow.Topmost = true;
            SetWindowPos(
                timerHandle,
                HwndTopMost,
                (int)Math.Round(overlayRect.Left),
                (int)Math.Round(overlayRect.Top),
                Math.Max(1, (int)Math.Round(overlayRect.Width)),
                Math.Max(1, (int)Math.Round(overlayRect.Height)),
                0x0250u);
        }

        return overlayRect;
    }

    /// <summary>
    /// Returns this window's outer bounds. With a handle, GetWindowRect gives native coordinates
    /// that include the frame. Without one, the WPF Left, Top and actual size are used. The result
    /// is null before the window has been laid out.
    /// </summary>
    private Rect? GetCurrentWindowBounds()
    {
        var handle = new WindowInteropHelper(this).Handle;
        if (handle != IntPtr.Zero && GetWindowRect(handle, out var nativeRect))
        {
            return new Rect(
                nativeRect.Left,
                nativeRect.Top,
                Math.Max(1, nativeRect.Right - nativeRect.Left),
                Math.Max(1, nativeRect.Bottom - nativeRect.Top));
        }

        return ActualWidth > 0 && ActualHeight > 0
            ? new Rect(Left, Top, ActualWidth, ActualHeight)
            : null;
    }

    /// <summary>
    /// Copies this window's bounds onto another window through its WPF properties only. Nothing
    /// changes when no bounds are available yet.
    /// </summary>
    private void ApplyCurrentWindowBounds(Window overlayWindow)
    {
        var bounds = GetCurrentWindowBounds();
        if (!bounds.HasValue)
        {
            return;
        }

        overlayWindow.Left = bounds.Value.Left;
        overlayWindow.Top = bounds.Value.Top;
        overlayWindow.Width = bounds.Value.Width;
        overlayWindow.Height = bounds.Value.Height;
    }

    /// <summary>
    /// Moves this window over the presentation monitor, or leaves it where it is if no monitor is
    /// found. The startup location is set to manual and the state to Normal so the assigned
    /// position and size take effect instead of being overridden.
    /// </summary>
    private void MoveToPresentationDisplay()
    {
        var bounds = GetPresentationDisplayBounds();
        if (!bounds.HasValue)
        {
            return;
        }

        WindowStartupLocation = WindowStartupLocation.Manual;
        WindowState = WindowState.Normal;
        Left = bounds.Value.Left;
        Top = bounds.Value.Top;
        Width = bounds.Value.Width;
        Height = bounds.Value.Height;

        // The bounds are in device pixels, so once a handle exists they are also applied natively.
        var handle = new WindowInteropHelper(this).Handle;
        if (handle != IntPtr.Zero)
        {
            SetWindowPos(
                handle,
                IntPtr.Zero,
                (int)bounds.Value.Left,
                (int)bounds.Value.Top,
                (int)bounds.Value.Width,
                (int)bounds.Value.Height,
                SwpNoOwnerZOrder | SwpNoActivate);
        }
    }

    /// <summary>
    /// Shows any window on the presentation monitor. With no monitor found, it is shown maximized
    /// wherever WPF places it.
    /// </summary>
    internal static void ShowOnPresentationDisplay(Window window)
    {
        var presentationDisplayBounds = GetPresentationDisplayBounds();
        if (!presentationDisplayBounds.HasValue)
        {
            window.WindowState = WindowState.Maximized;
            window.Show();

            return;
        }

        var bounds = presentationDisplayBounds.Value;

        // Place the window on the presentation display before it becomes visible, then
        // apply the same bounds natively once it has a handle.
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.Left = bounds.Left;
        window.Top = bounds.Top;
        window.Width = bounds.Width;
        window.Height = bounds.Height;
        window.Show();

        // Show has created the handle by this point, so the same bounds are applied natively. The
        // casts truncate fractional coordinates.
        var handle = new WindowInteropHelper(window).Handle;
        SetWindowPos(
            handle,
            IntPtr.Zero,
            (int)bounds.Left,
            (int)bounds.Top,
            (int)bounds.Width,
            (int)bounds.Height,
            0x0210u);
    }

    /// <summary>
    /// Enumerates every monitor each time it is called and returns the presentation monitor's full
    /// area. For example, with a primary monitor at (0,0,1920,1080) and a second one at
    /// (1920,0,1280,720), the second is returned. With a single monitor, that monitor is returned.
    /// It returns null only when enumeration reports none.
    /// </summary>
    private static Rect? GetPresentationDisplayBounds()
    {
        var monitors = new List<DisplayMonitorBounds>();

        bool CaptureMonitor(IntPtr monitor, IntPtr deviceContext, ref NativeRect rect, IntPtr data)
        {
            // GetMonitorInfo requires the structure's size field to be set before the call.
            var monitorInfo = new NativeMonitorInfo { Size = Marshal.SizeOf<NativeMonitorInfo>() };
            var hasMonitorInfo = GetMonitorInfo(monitor, ref monitorInfo);
            // If GetMonitorInfo fails, the enumeration's rectangle is used instead. Flags then
            // stay 0, so that monitor counts as non-primary.
            var source = hasMonitorInfo ? monitorInfo.Monitor : rect;

            monitors.Add(new DisplayMonitorBounds(
                source.Left,
                source.Top,
                Math.Max(1, source.Right - source.Left),
                Math.Max(1, source.Bottom - source.Top),
                (monitorInfo.Flags & 1) == 1));
            // Returning true lets the enumeration continue to the next monitor.
            return true;
        }

        // The delegate is kept in a local variable while the native enumeration calls back into
        // it.
        var callback = new MonitorEnumProc(CaptureMonitor);
        EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, callback, IntPtr.Zero);

        // Prefer a non-primary monitor and fall back to the first one found.
        var monitor = monitors.FirstOrDefault(candidate => !candidate.IsPrimary) ?? monitors.FirstOrDefault();
        return monitor is null ? null : new Rect(monitor.Left, monitor.Top, monitor.Width, monitor.Height);
    }

    /// <summary>
    /// GoToSlide clamps the index, so MovePrevious on the first slide and MoveNext on the last
    /// leave the index unchanged.
    /// </summary>
    private void MovePrevious() => GoToSlide(currentSlideIndex - 1);

    private void MoveNext() => GoToSlide(currentSlideIndex + 1);

    /// <summary>
    /// Moves to a slide index after clamping it into range. For example, 12 with 10 slides becomes
    /// 9. An empty slide list does nothing. Passing false for syncCompanion updates this window
    /// only, without calling SyncCompanionDisplay.
    /// </summary>
    private void GoToSlide(int slideIndex, bool syncCompanion = true)
    {
        if (slides.Count == 0)
        {
            return;
        }

        var resolvedIndex = Math.Clamp(slideIndex, 0, slides.Count - 1);
        // Re-rendering is skipped only when the index is unchanged and an image is already shown.
        // On the first call, SlideImage.Source is still null, so index 0 still renders. The
        // companion is synced even when the render is skipped.
        var isCurrentImageReady = SlideImage.Source is not null;
        if (resolvedIndex == currentSlideIndex && isCurrentImageReady)
        {
            if (syncCompanion)
            {
                SyncCompanionDisplay();
            }

            return;
        }

        currentSlideIndex = resolvedIndex;
        ShowCurrentSlide();

        if (syncCompanion)
        {
            SyncCompanionDisplay();
        }
    }

    /// <summary>
    /// Renders the slide at currentSlideIndex. Videos from the previous slide are stopped first,
    /// before new overlays replace them. An empty list clears the image and preview and disables
    /// navigation.
    /// </summary>
    private void ShowCurrentSlide()
    {
        StopActiveVideos();

        if (slides.Count == 0)
        {
            SlideImage.Source = null;
            UpdateCurrentSlidePreview();
            SlideCounterText.Text = "No slides available";
            PreviousButton.IsEnabled = false;
            NextButton.IsEnabled = false;
            ChooseSlideButton.IsEnabled = false;
            return;
        }

        var slide = slides[currentSlideIndex];
        // The main image comes from GetMainPresenterSlide and may be the next slide, while the
        // video overlays are built for the current slide.
        var presenterSlide = GetMainPresenterSlide();
        var image = LoadSlideImage(presenterSlide.ImagePath);

        // Use the pixel size of the loaded image for the slide layout.
        currentSlidePixelWidth = image.PixelWidth;
        currentSlidePixelHeight = image.PixelHeight;

        SlideImage.Source = image;
        BuildVideoOverlays(slide);
        UpdateCurrentSlidePreview();

        // The counter is 1-based, so index 2 of 10 reads "3 of 10 slides". Previous is disabled at
        // index 0 and Next at the last index.
        SlideCounterText.Text = $"{currentSlideIndex + 1} of {slides.Count} slides";
        PreviousButton.IsEnabled = currentSlideIndex > 0;
        NextButton.IsEnabled = currentSlideIndex < slides.Count - 1;
        ChooseSlideButton.IsEnabled = true;
        UpdateVideoPlaybackState();
        UpdateVideoOverlayLayout();
    }

    private PowerPointSlideContent GetMainPresenterSlide()
    {
        // In the presenter view the main image shows the upcoming slide; the companion
        // display, full screen and the last slide show the current one.
        if (isCompanionDisplay || isSlideFullScreen || currentSlideIndex >= slides.Count - 1)
        {
            return slides[currentSlideIndex];
        }

        // For example, in the presenter view at index 3 of 10 the main image shows index 4. The
        // last-slide check keeps this index inside the list.
        return slides[currentSlideIndex + 1];
    }

    /// <summary>
    /// Always previews the current slide, not the upcoming one, together with its notes. Blank or
    /// whitespace-only notes show a placeholder. An open fullscreen notes window is refreshed in
    /// both the empty and the filled case.
    /// </summary>
    private void UpdateCurrentSlidePreview()
    {
        if (slides.Count == 0)
        {
            CurrentSlidePreviewImage.Source = null;
            CurrentSlidePreviewStatusText.Text = "No slides available";
            CurrentSlidePreviewEmptyText.Text = "No slides available";
            CurrentSlidePreviewEmptyText.Visibility = Visibility.Visible;
            CurrentSlideNotesText.Text = "No notes for this slide.";
            activeNotesFullscreenWindow?.SetNotes(GetCurrentNotesTitle(), GetCurrentNotesText(), true);
            return;
        }

        var slide = slides[currentSlideIndex];
        CurrentSlidePreviewImage.Source = LoadSlideImage(slide.ImagePath);
        CurrentSlidePreviewStatusText.Text = $"Slide {currentSlideIndex + 1} of {slides.Count}";
        CurrentSlidePreviewEmptyText.Visibility = Visibility.Collapsed;
        CurrentSlideNotesText.Text = string.IsNullOrWhiteSpace(slide.Notes)
            ? "No notes for this slide."
            : slide.Notes;
        activeNotesFullscreenWindow?.SetNotes(GetCurrentNotesTitle(), GetCurrentNotesText(), true);
    }

    /// <summary>
    /// Returns false without opening anything when the companion option is off, when this window is
    /// itself the companion display, or when there are no slides. Otherwise it asks
    /// OpenCompanionDisplayIfReady to open the companion with focus and returns true.
    /// </summary>
    private bool ShowCompanionDisplayFromControl()
    {
        if (!openCompanionDisplay || isCompanionDisplay || slides.Count == 0)
        {
            return false;
        }

        OpenCompanionDisplayIfReady(focusDisplay: true);
        return true;
    }
}
