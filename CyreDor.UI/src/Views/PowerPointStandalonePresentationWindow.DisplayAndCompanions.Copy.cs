/*
 * Manages where the presentation window and its companion sit on screen. Slide navigation drives
 * the main image, the presenter preview, the notes and the video overlays. GoToSlide clamps the
 * index, and ShowCurrentSlide rebuilds the slide image, videos and buttons. The host then mirrors
 * the index to a companion window, which it creates from the same slides and places full-screen on
 * the presentation monitor. Each time the display bounds are forced, the bingo, oral recitation,
 * random student, timer, slideshow and notes overlays are moved back on top. Closed handlers clear
 * the matching active-window fields, and OnClosed saves the preview width and then tears down the
 * companion, the videos and the keep-awake request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Windows.Threading;
using CyreDor.Application.Models;
using CyreDor.Application.Services;
using CyreDor.Application.ViewModels;
using CyreDor.UI.Services;
using QRCoder;
using FullAppUpdateInstaller = CyreDor.UI.Services.UpdateInstallerService;
using unvell.ReoGrid;

namespace CyreDor.UI.Views;

/// <summary>
/// Special presentation window for standalone PowerPoint lessons.
/// </summary>
public partial class PowerPointStandalonePresentationWindow : Window
{
    private void OnPointSlideshowWindowClosed(object? sender, EventArgs e)
    {
        // Ignores a close from any window that is no longer the tracked one, so an older slideshow
        // window closing late cannot clear the field for the window that replaced it.
        if (sender is not ClassPointSlideshowWindow window || !ReferenceEquals(window, activePointSlideshowWindow))
        {
            return;
        }

        window.Closed -= OnPointSlideshowWindowClosed;
        activePointSlideshowWindow = null;
    }

    private void OnNotesFullscreenWindowClosed(object? sender, EventArgs e)
    {
        // Same stale-sender guard as the slideshow handler: only the notes window currently held
        // in activeNotesFullscreenWindow clears the field.
        if (sender is not PowerPointNotesFullscreenWindow window || !ReferenceEquals(window, activeNotesFullscreenWindow))
        {
            return;
        }

        window.Closed -= OnNotesFullscreenWindowClosed;
        activeNotesFullscreenWindow = null;
    }

    private static void BringPresentationOverlayToFront(Window overlayWindow, Rect? displayBounds, bool activate = true)
    {
        // A hidden overlay is left alone; it is neither resized nor raised.
        if (!overlayWindow.IsVisible)
        {
            return;
        }

        // When display bounds are given, the window is un-maximised first, because WPF ignores
        // Left/Top/Width/Height changes while maximised. The overlay then covers the whole
        // presentation monitor.
        if (displayBounds.HasValue)
        {
            overlayWindow.WindowState = WindowState.Normal;
            overlayWindow.Left = displayBounds.Value.Left;
            overlayWindow.Top = displayBounds.Value.Top;
            overlayWindow.Width = displayBounds.Value.Width;
            overlayWindow.Height = displayBounds.Value.Height;
        }

        overlayWindow.Topmost = true;
        var handle = new WindowInteropHelper(overlayWindow).Handle;
        if (handle != IntPtr.Zero)
        {
            // Falls back to the window's own WPF position when no display bounds exist. Width and
            // height are floored at 1 and truncated rather than rounded, unlike the other overlay
            // helpers.
            var bounds = displayBounds ?? new Rect(overlayWindow.Left, overlayWindow.Top, overlayWindow.Width, overlayWindow.Height);
            SetWindowPos(
                handle,
                HwndTopMost,
                (int)bounds.Left,
                (int)bounds.Top,
                Math.Max(1, (int)bounds.Width),
                Math.Max(1, (int)bounds.Height),
                (uint)(0x0240 | (activate ? 0 : 0x0010)));
        }

        if (activate)
        {
            overlayWindow.Activate();
            overlayWindow.Focus();
        }
    }

    private void RepositionRandomStudentOverlay()
    {
        // Reads the field into a local so the null and visibility checks and the call all use the
        // same instance.
        var overlayWindow = activeRandomStudentOverlayWindow;
        if (overlayWindow == null || !overlayWindow.IsVisible)
        {
            return;
        }

        BringRandomStudentOverlayToFront(overlayWindow, GetPresentationDisplayBounds());
    }

    private void BringRandomStudentOverlayToFront(PowerPointRandomStudentOverlayWindow overlayWindow, Rect? displayBounds)
    {
        if (!overlayWindow.IsVisible)
        {
            return;
        }

        // The overlay is resized only when a presentation monitor was found. Otherwise its current
        // WPF bounds are reused for the native call below.
        var overlayBounds = displayBounds.HasValue
            ? ApplyRandomStudentOverlayBounds(overlayWindow, displayBounds.Value)
            : (Rect?)null;
        overlayWindow.Topmost = true;

        var handle = new WindowInteropHelper(overlayWindow).Handle;
        if (handle == IntPtr.Zero)
        {
            return;
        }

        var bounds = overlayBounds ?? new Rect(overlayWindow.Left, overlayWindow.Top, overlayWindow.Width, overlayWindow.Height);
        // Uses 0x0250, the activate: false form of the flags. This method never calls Activate, so
        // the random student overlay is raised without taking focus.
        SetWindowPos(
            handle,
            HwndTopMost,
            (int)Math.Round(bounds.Left),
            (int)Math.Round(bounds.Top),
            Math.Max(1, (int)Math.Round(bounds.Width)),
            Math.Max(1, (int)Math.Round(bounds.Height)),
            0x0250u);
    }

    private Rect ApplyRandomStudentOverlayBounds(PowerPointRandomStudentOverlayWindow overlayWindow, Rect displayBounds)
    {
        // The overlay's preferred size is in DIPs and is scaled to physical pixels here. The scale
        // is floored at 0.1 so the later division can never be by zero.
        var overlayDpi = VisualTreeHelper.GetDpi(overlayWindow);
        var dpiX = Math.Max(0.1, overlayDpi.DpiScaleX);
        var dpiY = Math.Max(0.1, overlayDpi.DpiScaleY);
        var topOffset = 12d;

        // When the timer overlay is showing, the random student overlay is pushed below it. For
        // example, a timer height of 100 at scale 1.5 gives a topOffset of 12 + 150 + 10 = 172
        // pixels.
        if (activeTimerWindow is { IsVisible: true } timerWindow)
        {
            var timerDpi = VisualTreeHelper.GetDpi(timerWindow);
            topOffset += timerWindow.PresentationOverlayDisplayHeight * timerDpi.DpiScaleY + 10d;
        }

        // Keeps a 16-pixel margin on each side. For example, a 600-DIP overlay at scale 1.5 on a
        // 1920-wide display gives min(900, 1888) = 900 pixels, centred at left = displayLeft +
        // 510.
        var availableWidth = Math.Max(1d, displayBounds.Width - 32d);
        var width = Math.Min(overlayWindow.PresentationOverlayWidth * dpiX, availableWidth);
        // Height is capped so the overlay stays 12 pixels above the bottom edge, below the top
        // offset. It never drops under 1 pixel.
        var height = Math.Min(
            overlayWindow.PresentationOverlayHeight * dpiY,
            Math.Max(1d, displayBounds.Height - topOffset - 12d));
        var left = displayBounds.Left + ((displayBounds.Width - width) / 2d);
        var top = displayBounds.Top + topOffset;

        overlayWindow.WindowState = WindowState.Normal;
        // Width and Height are divided back by the scale for the WPF properties. Left and Top take
        // the pixel coordinates as they are, and the returned Rect stays in pixels for
        // SetWindowPos.
        overlayWindow.Width = width / dpiX;
        overlayWindow.Height = height / dpiY;
        overlayWindow.Left = left;
        overlayWindow.Top = top;
        return new Rect(left, top, width, height);
    }

    private static void BringPresentationTimerOverlayToFront(ClassroomTimerWindow timerWindow, Rect? displayBounds)
    {
        if (!timerWindow.IsVisible)
        {
            return;
        }

        // Same pattern as the random student overlay: resize only when a display is known,
        // otherwise reuse the current bounds.
        var overlayBounds = displayBounds.HasValue
            ? ApplyPresentationTimerOverlayBounds(timerWindow, displayBounds.Value)
            : (Rect?)null;
        timerWindow.Topmost = true;

        var handle = new WindowInteropHelper(timerWindow).Handle;
        if (handle != IntPtr.Zero)
        {
            var bounds = overlayBounds ?? new Rect(timerWindow.Left, timerWindow.Top, timerWindow.Width, timerWindow.Height);
            // ApplyPresentationTimerOverlayBounds has already placed the window with 0x0250. This
            // second call uses 0x0240 and is followed by Activate, so the timer ends up raised and
            // focused.
            SetWindowPos(
                handle,
                HwndTopMost,
                (int)Math.Round(bounds.Left),
                (int)Math.Round(bounds.Top),
                Math.Max(1, (int)Math.Round(bounds.Width)),
                Math.Max(1, (int)Math.Round(bounds.Height)),
                0x0240u);
        }

        timerWindow.Activate();
        timerWindow.Focus();
    }

    private static Rect ApplyPresentationTimerOverlayBounds(ClassroomTimerWindow timerWindow, Rect displayBounds)
    {
        // Places the timer centred 12 pixels below the top of the display. Its height is capped at
        // the display height minus 24, leaving 12 pixels above and below.
        // ApplyRandomStudentOverlayBounds stacks beneath this same top offset.
        var timerDpi = VisualTreeHelper.GetDpi(timerWindow);
        var dpiX = Math.Max(0.1, timerDpi.DpiScaleX);
        var dpiY = Math.Max(0.1, timerDpi.DpiScaleY);
        var availableWidth = Math.Max(1d, displayBounds.Width - 32d);
        var width = Math.Min(timerWindow.PresentationOverlayWidth * dpiX, availableWidth);
        var height = Math.Min(
            timerWindow.PresentationOverlayDisplayHeight * dpiY,
            Math.Max(1d, displayBounds.Height - 24d));
        var left = displayBounds.Left + ((displayBounds.Width - width) / 2d);
        var top = displayBounds.Top + 12d;

        timerWindow.WindowState = WindowState.Normal;
        timerWindow.Width = width / dpiX;
        timerWindow.Height = height / dpiY;
        timerWindow.Left = left;
        timerWindow.Top = top;
        var bounds = new Rect(left, top, width, height);

        // Applies the native placement right away, without activation, whenever the window already
        // has a handle. The method therefore works on its own and not only through
        // BringPresentationTimerOverlayToFront.
        var handle = new WindowInteropHelper(timerWindow).Handle;
        if (handle != IntPtr.Zero)
        {
            timerWindow.Topmost = true;
            SetWindowPos(
                handle,
                HwndTopMost,
                (int)Math.Round(bounds.Left),
                (int)Math.Round(bounds.Top),
                Math.Max(1, (int)Math.Round(bounds.Width)),
                Math.Max(1, (int)Math.Round(bounds.Height)),
                0x0250u);
        }

        return bounds;
    }

    private Rect? GetCurrentWindowBounds()
    {
        // Prefers the native window rectangle, which is in physical pixels. Before the window has
        // a handle, it falls back to the WPF Left/Top/ActualWidth/ActualHeight values.
        var handle = new WindowInteropHelper(this).Handle;
        if (handle != IntPtr.Zero && GetWindowRect(handle, out var nativeBounds))
        {
            return new Rect(
                nativeBounds.Left,
                nativeBounds.Top,
                Math.Max(1, nativeBounds.Right - nativeBounds.Left),
                Math.Max(1, nativeBounds.Bottom - nativeBounds.Top));
        }

        // Returns null while the window has not been measured yet, so callers leave the overlay
        // where it is.
        return ActualWidth > 0 && ActualHeight > 0
            ? new Rect(Left, Top, ActualWidth, ActualHeight)
            : null;
    }

    private void ApplyCurrentWindowBounds(Window overlayWindow)
    {
        var bounds = GetCurrentWindowBounds();
        if (!bounds.HasValue)
        {
            return;
        }

        // Copies the host window's rectangle onto the overlay so it covers the same area. The
        // overlay is left unchanged when no bounds are available.
        overlayWindow.Left = bounds.Value.Left;
        overlayWindow.Top = bounds.Value.Top;
        overlayWindow.Width = bounds.Value.Width;
        overlayWindow.Height = bounds.Value.Height;
    }

    private void MoveToPresentationDisplay()
    {
        var bounds = GetPresentationDisplayBounds();
        if (!bounds.HasValue)
        {
            return;
        }

        // Manual startup location is needed so WPF does not re-centre the window over the explicit
        // Left/Top set below. Nothing moves when no monitor is found.
        WindowStartupLocation = WindowStartupLocation.Manual;
        WindowState = WindowState.Normal;
        Left = bounds.Value.Left;
        Top = bounds.Value.Top;
        Width = bounds.Value.Width;
        Height = bounds.Value.Height;
    }

    private static Rect? GetPresentationDisplayBounds()
    {
        var monitors = new List<DisplayMonitorBounds>();
        // The callback returns 1 so enumeration continues over every monitor. The delegate is held
        // in a local for the whole synchronous EnumDisplayMonitors call.
        var callback = new MonitorEnumProc((monitor, _, _, _) =>
        {
            monitors.Add(new DisplayMonitorBounds(monitor));
            return 1u;
        });
        _ = EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, callback, IntPtr.Zero);

        // Prefers the first non-primary monitor as the presentation screen. On a single-monitor
        // system it falls back to the first monitor listed, and it returns null only when none
        // were enumerated.
        var target = monitors.FirstOrDefault(monitor => !monitor.IsPrimary) ?? monitors.FirstOrDefault();
        return target == null ? null : new Rect(target.Left, target.Top, target.Width, target.Height);
    }

    private void MovePrevious()
    {
        // No lower-bound check is needed here because GoToSlide clamps. On slide 0 this stays on
        // slide 0 and only resyncs the companion.
        GoToSlide(currentSlideIndex - 1);
    }

    private void MoveNext()
    {
        GoToSlide(currentSlideIndex + 1);
    }

    /// <summary>
    /// syncCompanion is false when the host drives a companion, so the companion does not try to
    /// forward the index again.
    /// </summary>
    private void GoToSlide(int slideIndex, bool syncCompanion = true)
    {
        if (slides.Count == 0)
        {
            return;
        }

        // Out-of-range requests are clamped. With 5 slides, GoToSlide(7) lands on index 4 and
        // GoToSlide(-1) on index 0.
        var targetIndex = Math.Clamp(slideIndex, 0, slides.Count - 1);
        // Re-rendering is skipped when the slide is unchanged and an image is already shown. The
        // companion is still resynced, so a lagging companion catches up.
        if (targetIndex == currentSlideIndex && SlideImage.Source != null)
        {
            if (syncCompanion)
            {
                SyncCompanionDisplay();
            }
            return;
        }

        currentSlideIndex = targetIndex;
        ShowCurrentSlide();
        if (syncCompanion)
        {
            SyncCompanionDisplay();
        }
    }

    private void ShowCurrentSlide()
    {
        // Old media elements are closed before anything else, so videos from the previous slide
        // stop even when the new slide has none.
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
        // The large image can show the next slide in presenter view, while the video overlays
        // below are built from the current slide.
        var presenterSlide = GetMainPresenterSlide();
        var bitmap = LoadSlideImage(presenterSlide.ImagePath);
        // The bitmap's pixel size is stored so UpdateVideoOverlayLayout can compute the
        // letterboxing of the shown image.
        currentSlidePixelWidth = bitmap.PixelWidth;
        currentSlidePixelHeight = bitmap.PixelHeight;
        SlideImage.Source = bitmap;
        BuildVideoOverlays(slide);
        UpdateCurrentSlidePreview();
        SlideCounterText.Text = $"{currentSlideIndex + 1} of {slides.Count} slides";
        PreviousButton.IsEnabled = currentSlideIndex > 0;
        NextButton.IsEnabled = currentSlideIndex < slides.Count - 1;
        ChooseSlideButton.IsEnabled = true;
        // Videos play only in full-screen. Layout runs after playback state is set, once the
        // elements exist on the canvas.
        UpdateVideoPlaybackState();
        UpdateVideoOverlayLayout();
    }

    private PowerPointSlideContent GetMainPresenterSlide()
    {
        // In the host's windowed presenter view, the main image shows the upcoming slide. For
        // example, on index 2 of 5 it shows index 3. A companion, a full-screen window or the last
        // slide shows the current slide itself.
        if (isCompanionDisplay || isSlideFullScreen || currentSlideIndex >= slides.Count - 1)
        {
            return slides[currentSlideIndex];
        }

        return slides[currentSlideIndex + 1];
    }

    private void UpdateCurrentSlidePreview()
    {
        if (slides.Count == 0)
        {
            CurrentSlidePreviewImage.Source = null;
            CurrentSlidePreviewStatusText.Text = "No slides available";
            CurrentSlidePreviewEmptyText.Text = "No slides available";
            CurrentSlidePreviewEmptyText.Visibility = Visibility.Visible;
            CurrentSlideNotesText.Text = "No notes for this slide.";
            // The notes window, when open, is refreshed even with no slides, so it never keeps
            // text from an earlier state.
            activeNotesFullscreenWindow?.SetNotes(GetCurrentNotesTitle(), GetCurrentNotesText(), true);
            return;
        }

        var slide = slides[currentSlideIndex];
        // The preview always shows the current slide, which differs from the main image in
        // presenter view.
        CurrentSlidePreviewImage.Source = LoadSlideImage(slide.ImagePath);
        CurrentSlidePreviewStatusText.Text = $"Slide {currentSlideIndex + 1} of {slides.Count}";
        CurrentSlidePreviewEmptyText.Visibility = Visibility.Collapsed;
        CurrentSlideNotesText.Text = string.IsNullOrWhiteSpace(slide.Notes)
            ? "No notes for this slide."
            : slide.Notes;
        activeNotesFullscreenWindow?.SetNotes(GetCurrentNotesTitle(), GetCurrentNotesText(), true);
    }

    private bool ShowCompanionDisplayFromControl()
    {
        // Only a host window that was asked to open a companion can do so. Returns false so the
        // caller can handle the request some other way.
        if (!openCompanionDisplay || isCompanionDisplay)
        {
            return false;
        }

        if (slides.Count == 0)
        {
            return false;
        }

        // Called from a control action, so the companion display takes focus.
        OpenCompanionDisplayIfReady(focusDisplay: true);
        return true;
    }

    private void OpenCompanionDisplayIfReady(bool focusDisplay)
    {
        // Waits until the window is loaded and has slides. The companion itself never opens
        // another one.
        if (!openCompanionDisplay || isCompanionDisplay || !isWindowLoaded || slides.Count == 0)
        {
            return;
        }

        // An existing companion is reused: it is re-placed on the presentation monitor and moved
        // to the current slide instead of being recreated.
        if (companionDisplayWindow != null)
        {
            companionDisplayWindow.PresentOnDisplay(focusDisplay);
            companionDisplayWindow.GoToSlide(currentSlideIndex, syncCompanion: false);
            if (focusDisplay)
            {
                companionDisplayWindow.Activate();
                companionDisplayWindow.Focus();
            }
            else
            {
                Activate();
                Focus();
            }

            return;
        }

        // The companion shares the same slide list and picker settings. It is created with
        // isCompanionDisplay true and openCompanionDisplay false, so it cannot spawn its own
        // companion, and Owner ties its lifetime and z-order to this window.
        companionDisplayWindow = new PowerPointStandalonePresentationWindow(
            slides,
            PresentationTitleText.Text,
            isCompanionDisplay: true,
            openCompanionDisplay: false,
            syncWithHost: true,
            randomPickerClassOptions,
            GetPreferredClassName(),
            preferredClassNameProvider,
            randomPickerStorageDirectory)
        {
            Owner = this
        };

        // Subscribed before showing, so a close at any point clears companionDisplayWindow and
        // detaches the controllers.
        companionDisplayWindow.Closed += OnCompanionDisplayClosed;
        companionDisplayWindow.PresentOnDisplay(focusDisplay);
        companionDisplayWindow.GoToSlide(currentSlideIndex, syncCompanion: false);
        // focusDisplay picks which window ends up active: the companion on the presentation
        // screen, or this host window.
        if (focusDisplay)
        {
            companionDisplayWindow.Activate();
            companionDisplayWindow.Focus();
        }
        else
        {
            Activate();
            Focus();
        }
    }

    private void PresentOnDisplay(bool focusDisplay)
    {
        // The window is moved and switched to full-screen before Show, so it first appears on the
        // target monitor.
        MoveToPresentationDisplay();
        SetSlideFullScreen(true);
        if (!IsVisible)
        {
            Show();
        }

        ForcePresentationDisplayBounds(focusDisplay);
        // Bounds are applied a second time once the dispatcher is idle, after show and layout have
        // run and may have moved or resized the window.
        Dispatcher.BeginInvoke(new Action(() => ForcePresentationDisplayBounds(focusDisplay)), DispatcherPriority.ApplicationIdle);
    }

    private void ForcePresentationDisplayBounds(bool focusDisplay)
    {
        var bounds = GetPresentationDisplayBounds();
        if (!bounds.HasValue)
        {
            return;
        }

        // Un-maximised first so the explicit bounds take effect. The window then covers the whole
        // presentation monitor.
        WindowState = WindowState.Normal;
        Left = bounds.Value.Left;
        Top = bounds.Value.Top;
        Width = bounds.Value.Width;
        Height = bounds.Value.Height;

        var handle = new WindowInteropHelper(this).Handle;
        if (handle == IntPtr.Zero)
        {
            return;
        }

        // Same base flags as the overlay helpers. SwpNoActivate is added when the display should
        // not take focus from the host.
        var flags = 0x0240u;
        if (!focusDisplay)
        {
            flags |= SwpNoActivate;
        }

        SetWindowPos(
            handle,
            HwndTopMost,
            (int)bounds.Value.Left,
            (int)bounds.Value.Top,
            (int)bounds.Value.Width,
            (int)bounds.Value.Height,
            flags);

        // Bingo and oral recitation return early, so only one of those two is re-raised. Random
        // student, timer, slideshow and notes are each re-raised when visible.
        if (activeBingoWindow is { IsVisible: true } bingoWindow)
        {
            Dispatcher.BeginInvoke(new Action(() =>
                BringPresentationOverlayToFront(bingoWindow, bounds, activate: false)), DispatcherPriority.ContextIdle);
            return;
        }

        if (activeOralRecitationWindow is { IsVisible: true } oralRecitationWindow)
        {
            // The oral recitation overlay takes focus unless its picker controls are driven from
            // outside the presentation window.
            Dispatcher.BeginInvoke(new Action(() =>
                BringPresentationOverlayToFront(oralRecitationWindow, bounds, activate: !oralRecitationWindow.UsesExternalPresentationPickerControls)), DispatcherPriority.ContextIdle);
            return;
        }

        if (activeRandomStudentOverlayWindow is { IsVisible: true } randomStudentOverlayWindow)
        {
            // Overlays are queued after this window's own SetWindowPos, so they are raised above
            // the freshly top-most slide window. Those queued later at the same priority run
            // later.
            Dispatcher.BeginInvoke(new Action(() =>
                BringRandomStudentOverlayToFront(randomStudentOverlayWindow, bounds)), DispatcherPriority.ApplicationIdle);
        }

        if (activeTimerWindow is { IsVisible: true } timerWindow)
        {
            Dispatcher.BeginInvoke(new Action(() =>
                BringPresentationTimerOverlayToFront(timerWindow, bounds)), DispatcherPriority.ApplicationIdle);
        }

        if (activePointSlideshowWindow is { IsVisible: true } slideshowWindow)
        {
            Dispatcher.BeginInvoke(new Action(() =>
                BringPresentationOverlayToFront(slideshowWindow, bounds, activate: true)), DispatcherPriority.ApplicationIdle);
        }

        if (activeNotesFullscreenWindow is { IsVisible: true } notesWindow)
        {
            Dispatcher.BeginInvoke(new Action(() =>
                BringPresentationOverlayToFront(notesWindow, bounds, activate: true)), DispatcherPriority.ApplicationIdle);
        }
    }

    private void SyncCompanionDisplay()
    {
        // Only the host forwards its slide index, so the host and the companion cannot keep
        // updating each other.
        if (isCompanionDisplay)
        {
            return;
        }

        companionDisplayWindow?.GoToSlide(currentSlideIndex, syncCompanion: false);
    }

    private void OnCompanionDisplayClosed(object? sender, EventArgs e)
    {
        // A stale companion closing after being replaced cannot clear the current field or detach
        // its controllers.
        if (sender is PowerPointStandalonePresentationWindow companionWindow &&
            ReferenceEquals(companionWindow, companionDisplayWindow))
        {
            companionWindow.Closed -= OnCompanionDisplayClosed;
            companionDisplayWindow = null;
            // The controllers are detached when the companion goes away, along with the display
            // that hosted their overlays.
            DetachRandomStudentController();
            DetachPointSlideshowController();
            DetachOralRecitationController();
            DetachBingoController();
        }
    }

    private void CloseCompanionDisplay()
    {
        var display = companionDisplayWindow;
        if (display == null)
        {
            return;
        }

        // The field is cleared and the handler removed before Close. OnCompanionDisplayClosed
        // therefore does not run for this close, and the detaches below happen once.
        companionDisplayWindow = null;
        display.Closed -= OnCompanionDisplayClosed;
        display.Close();
        DetachRandomStudentController();
        DetachPointSlideshowController();
        DetachOralRecitationController();
        DetachBingoController();
    }

    private void BuildVideoOverlays(PowerPointSlideContent slide)
    {
        // Old elements are cleared first, so a repeated call does not stack overlays from the same
        // slide.
        VideoOverlayCanvas.Children.Clear();
        activeVideoElements.Clear();

        // Videos whose file no longer exists are skipped without an error, so the slide shows
        // without them.
        foreach (var video in slide.Videos.Where(video => File.Exists(video.FilePath)))
        {
            // Manual behaviours let UpdateVideoPlaybackState and StopActiveVideos drive playback.
            // Tag keeps the video's fractional position for the layout pass, and elements stay
            // collapsed until full-screen playback starts.
            var element = new MediaElement
            {
                Source = new Uri(video.FilePath, UriKind.Absolute),
                LoadedBehavior = MediaState.Manual,
                UnloadedBehavior = MediaState.Manual,
                Stretch = Stretch.Fill,
                Volume = 1,
                Tag = video
            };
            element.Visibility = Visibility.Collapsed;
            element.MediaEnded += OnSlideVideoEnded;

            activeVideoElements.Add(element);
            VideoOverlayCanvas.Children.Add(element);
        }
    }

    private static BitmapImage LoadSlideImage(string imagePath)
    {
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad reads the whole image during EndInit, so the file is not kept open afterwards.
        // Freeze makes the bitmap immutable and usable across threads.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.UriSource = new Uri(imagePath, UriKind.Absolute);
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }

    private void UpdateVideoOverlayLayout()
    {
        // Layout is skipped until both the slide size and the canvas size are known, because the
        // aspect ratio would divide by zero or place videos at the wrong scale.
        if (currentSlidePixelWidth <= 0 || currentSlidePixelHeight <= 0 || VideoOverlayCanvas.ActualWidth <= 0 || VideoOverlayCanvas.ActualHeight <= 0)
        {
            return;
        }

        var slideAspect = currentSlidePixelWidth / (double)currentSlidePixelHeight;
        double imageWidth;
        double imageHeight;
        double offsetX;
        double offsetY;

        // Finds the letterboxed area of the slide inside the canvas. For example, a 1600x900
        // canvas and a 1200x900 slide give imageHeight 900, imageWidth 1200 and offsetX 200.
        if (VideoOverlayCanvas.ActualWidth / VideoOverlayCanvas.ActualHeight > slideAspect)
        {
            imageHeight = VideoOverlayCanvas.ActualHeight;
            imageWidth = imageHeight * slideAspect;
            offsetX = (VideoOverlayCanvas.ActualWidth - imageWidth) / 2.0;
            offsetY = 0;
        }
        else
        {
            imageWidth = VideoOverlayCanvas.ActualWidth;
            imageHeight = imageWidth / slideAspect;
            offsetX = 0;
            offsetY = (VideoOverlayCanvas.ActualHeight - imageHeight) / 2.0;
        }

        foreach (var element in activeVideoElements)
        {
            if (element.Tag is not PowerPointSlideVideo video)
            {
                continue;
            }

            // Video rectangles are fractions of the slide. Continuing that example, Left 0.25
            // gives x = 200 + 0.25 × 1200 = 500. Sizes are floored at 1 pixel.
            Canvas.SetLeft(element, offsetX + (video.Left * imageWidth));
            Canvas.SetTop(element, offsetY + (video.Top * imageHeight));
            element.Width = Math.Max(1, video.Width * imageWidth);
            element.Height = Math.Max(1, video.Height * imageHeight);
        }
    }

    private void UpdateVideoPlaybackState()
    {
        foreach (var element in activeVideoElements)
        {
            // Entering full-screen restarts every video from the start. Leaving it stops and hides
            // them all.
            if (isSlideFullScreen)
            {
                element.Visibility = Visibility.Visible;
                element.Position = TimeSpan.Zero;
                element.Play();
            }
            else
            {
                element.Stop();
                element.Visibility = Visibility.Collapsed;
            }
        }
    }

    private void StopActiveVideos()
    {
        foreach (var element in activeVideoElements)
        {
            // Unsubscribed before Stop and Close, so the looping handler cannot restart an element
            // that is being released.
            element.MediaEnded -= OnSlideVideoEnded;
            element.Stop();
            element.Close();
        }

        activeVideoElements.Clear();
        VideoOverlayCanvas.Children.Clear();
    }

    private void OnSlideVideoEnded(object? sender, RoutedEventArgs e)
    {
        if (sender is not MediaElement mediaElement)
        {
            return;
        }

        // Loops each video by rewinding and playing again when it ends.
        mediaElement.Position = TimeSpan.Zero;
        mediaElement.Play();
    }

    protected override void OnClosed(EventArgs e)
    {
        // The mobile remote stop is started without being awaited, so closing does not wait for
        // it.
        _ = StopMobileRemoteAsync();
        bluetoothWindowClosed = true;
        StopBluetoothRemote();

        // Only a loaded host window records the preview panel width. In full-screen it uses the
        // stored width, because the preview column is then not shown at its real size.
        if (!isCompanionDisplay && isWindowLoaded)
        {
            var currentPreviewWidth = isSlideFullScreen
                ? this.currentPreviewWidth!.Value
                : CurrentPreviewColumn.ActualWidth;
            if (double.IsFinite(currentPreviewWidth) && currentPreviewWidth > 0)
            {
                var store = RandomPickerHistoryStoreService.LoadForCurrentUser(randomPickerStorageDirectory);
                // The saved width is clamped to 220–600. For example, a 750-wide column is stored
                // as 600, and non-finite or zero widths are not saved at all.
                store.PresentationPreviewPanelWidth = Math.Clamp(currentPreviewWidth, 220, 600);
                RandomPickerHistoryStoreService.SaveForCurrentUser(store, randomPickerStorageDirectory);
            }
        }

        // The companion is closed first, then each overlay and controller is released, and the
        // keep-awake request is dropped before the base close.
        CloseCompanionDisplay();
        CloseBingoOnThisDisplay();
        DetachBingoController();
        CloseOralRecitationOnThisDisplay();
        DetachOralRecitationController();
        StopActiveVideos();
        EndPresentationKeepAwake();
        base.OnClosed(e);
    }

    private void BeginPresentationKeepAwake()
    {
        // Each window counts at most one request, so repeated calls cannot inflate the counter.
        if (ownsKeepAwakeRequest)
        {
            return;
        }

        ownsKeepAwakeRequest = true;
        activeKeepAwakeRequestCount++;
        SetThreadExecutionState(
            ExecutionState.EsSystemRequired |
            ExecutionState.EsDisplayRequired |
            ExecutionState.EsContinuous);
    }

    private void EndPresentationKeepAwake()
    {
        if (!ownsKeepAwakeRequest)
        {
            return;
        }

        ownsKeepAwakeRequest = false;
        // The counter never goes below zero. Only when it reaches zero does the thread go back to
        // ES_CONTINUOUS alone, which clears the display and system requirements set by
        // BeginPresentationKeepAwake.
        activeKeepAwakeRequestCount = Math.Max(0, activeKeepAwakeRequestCount - 1);
        if (activeKeepAwakeRequestCount == 0)
        {
            SetThreadExecutionState(ExecutionState.EsContinuous);
        }
    }

}
