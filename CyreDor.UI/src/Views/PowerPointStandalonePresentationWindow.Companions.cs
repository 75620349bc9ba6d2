/*
 * Shows a second full-screen copy of the presentation on the presentation display, lays slide
 * videos over the slide image, and cleans up when the window closes. OpenCompanionDisplayIfReady
 * creates or reuses a companion window that this one owns, and SyncCompanionDisplay keeps that
 * companion's slide index in step. The companion's Closed event, or CloseCompanionDisplay, clears
 * the reference and detaches the activity controllers. PresentOnDisplay pins a window to the
 * display bounds and then raises whichever activity overlay is visible. OnClosed saves the preview
 * width, closes the companions and overlays, stops the videos and releases the shared keep-awake
 * request.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using CyreDor.Application.Services;

namespace CyreDor.UI.Views;

public partial class PowerPointStandalonePresentationWindow
{
    /// <summary>
    /// Does nothing when the option is off, when this window is itself a companion (so a companion
    /// never spawns another), before load, or when there are no slides. focusDisplay decides
    /// whether the companion or this window ends up active and focused.
    /// </summary>
    private void OpenCompanionDisplayIfReady(bool focusDisplay = false)
    {
        if (!openCompanionDisplay ||
            isCompanionDisplay ||
            !isWindowLoaded ||
            slides.Count == 0)
        {
            return;
        }

        // An existing companion is re-pinned and resynced instead of a second one being created.
        if (companionDisplayWindow is not null)
        {
            companionDisplayWindow.PresentOnDisplay(focusDisplay);
            companionDisplayWindow.GoToSlide(currentSlideIndex, false);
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

        // The companion receives the same slide list, title and picker settings. Owner = this
        // makes WPF keep it above this window and close it together with this window.
        var companionWindow = new PowerPointStandalonePresentationWindow(
            slides,
            PresentationTitleText.Text,
            true,
            false,
            true,
            randomPickerClassOptions,
            GetPreferredClassName(),
            preferredClassNameProvider,
            randomPickerStorageDirectory)
        {
            Owner = this
        };

        // The field and the handler are set before the window is shown, so a close at any later
        // point reaches OnCompanionDisplayClosed and clears the field.
        companionDisplayWindow = companionWindow;
        companionWindow.Closed += OnCompanionDisplayClosed;
        companionWindow.PresentOnDisplay(focusDisplay);
        companionWindow.GoToSlide(currentSlideIndex, false);
        if (focusDisplay)
        {
            companionWindow.Activate();
            companionWindow.Focus();
        }
        else
        {
            Activate();
            Focus();
        }
    }

    /// <summary>
    /// Bounds are forced twice. The second pass, at ApplicationIdle, re-applies them after Show,
    /// the full-screen switch and layout have all settled.
    /// </summary>
    private void PresentOnDisplay(bool focusDisplay)
    {
        MoveToPresentationDisplay();
        SetSlideFullScreen(true);
        if (!IsVisible)
        {
            Show();
        }

        ForcePresentationDisplayBounds(focusDisplay);
        _ = Dispatcher.BeginInvoke(
            new Action(() => ForcePresentationDisplayBounds(focusDisplay)),
            System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Returns without change when no presentation display bounds are available. WindowState is
    /// reset to Normal first, because position and size set on a maximized window would only change
    /// its restore bounds.
    /// </summary>
    private void ForcePresentationDisplayBounds(bool focusDisplay)
    {
        var bounds = GetPresentationDisplayBounds();
        if (!bounds.HasValue)
        {
            return;
        }

        WindowState = WindowState.Normal;
        Left = bounds.Value.Left;
        Top = bounds.Value.Top;
        Width = bounds.Value.Width;
        Height = bounds.Value.Height;

        var windowHandle = new WindowInteropHelper(this).Handle;
        // The handle is zero until the native window exists. In that case only the WPF properties
        // above take effect.
        if (windowHandle == IntPtr.Zero)
        {
            return;
        }

        const uint swpShowWindow = 0x0040;
        // The bounds are in device pixels, so SetWindowPos applies them natively while it raises
        // the window to topmost.
        var flags = swpShowWindow;
        // Without focus, SwpNoActivate raises the window to topmost without taking activation from
        // the window the user is working in.
        if (!focusDisplay)
        {
            flags |= SwpNoActivate;
        }

        _ = SetWindowPos(
            windowHandle,
            HwndTopMost,
            (int)bounds.Value.Left,
            (int)bounds.Value.Top,
            (int)bounds.Value.Width,
            (int)bounds.Value.Height,
            flags);

        // Making this window topmost would cover an open activity overlay, so the first visible
        // overlay in this order is raised again after a deferral. Only one overlay is handled. The
        // recitation window is activated only when it does not use external picker controls.
        if (activeTreasureWindow is { IsVisible: true } treasureWindow)
        {
            _ = Dispatcher.BeginInvoke(
                new Action(() => BringPresentationOverlayToFront(treasureWindow, bounds, activate: false)),
                System.Windows.Threading.DispatcherPriority.Render);
        }
        else if (activeBingoWindow is { IsVisible: true } bingoWindow)
        {
            _ = Dispatcher.BeginInvoke(
                new Action(() => BringPresentationOverlayToFront(bingoWindow, bounds, activate: false)),
                System.Windows.Threading.DispatcherPriority.Render);
        }
        else if (activeOralRecitationWindow is { IsVisible: true } recitationWindow)
        {
            _ = Dispatcher.BeginInvoke(
                new Action(() => BringPresentationOverlayToFront(
                    recitationWindow,
                    bounds,
                    activate: !recitationWindow.UsesExternalPresentationPickerControls)),
                System.Windows.Threading.DispatcherPriority.Render);
        }
        else if (activeRandomStudentOverlayWindow is { IsVisible: true } randomStudentOverlayWindow)
        {
            _ = Dispatcher.BeginInvoke(
                new Action(() => BringRandomStudentOverlayToFront(randomStudentOverlayWindow, bounds)),
                System.Windows.Threading.DispatcherPriority.Loaded);
        }
        else if (activeTimerWindow is { IsVisible: true } timerWindow)
        {
            _ = Dispatcher.BeginInvoke(
                new Action(() => BringPresentationTimerOverlayToFront(timerWindow, bounds)),
                System.Windows.Threading.DispatcherPriority.Loaded);
        }
        else if (activePointSlideshowWindow is { IsVisible: true } slideshowWindow)
        {
            _ = Dispatcher.BeginInvoke(
                new Action(() => BringPresentationOverlayToFront(slideshowWindow, bounds, activate: true)),
                System.Windows.Threading.DispatcherPriority.Loaded);
        }
        else if (activeNotesFullscreenWindow is { IsVisible: true } notesWindow)
        {
            _ = Dispatcher.BeginInvoke(
                new Action(() => BringPresentationOverlayToFront(notesWindow, bounds, activate: true)),
                System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }

    /// <summary>
    /// Only the main window pushes its slide index; a companion returns at once.
    /// </summary>
    private void SyncCompanionDisplay()
    {
        if (isCompanionDisplay)
        {
            return;
        }

        companionDisplayWindow?.GoToSlide(currentSlideIndex, false);
    }

    /// <summary>
    /// Ignores Closed events from any window that is no longer the current companion, so a stale
    /// event cannot clear a newer reference.
    /// </summary>
    private void OnCompanionDisplayClosed(object? sender, EventArgs e)
    {
        if (sender is not PowerPointStandalonePresentationWindow companionWindow ||
            !ReferenceEquals(companionWindow, companionDisplayWindow))
        {
            return;
        }

        companionWindow.Closed -= OnCompanionDisplayClosed;
        companionDisplayWindow = null;
        DetachRandomStudentController();
        DetachPointSlideshowController();
        DetachOralRecitationController();
        DetachBingoController();
        DetachTreasureController();
    }

    /// <summary>
    /// Closes the independent presentation display when its projector controller closes.
    /// </summary>
    private void CloseCompanionDisplay()
    {
        // The field is cleared and the handler removed before Close, so OnCompanionDisplayClosed
        // does not run for this close; the detach calls below do that work directly.
        var companionWindow = companionDisplayWindow;
        if (companionWindow is null)
        {
            return;
        }

        companionDisplayWindow = null;
        companionWindow.Closed -= OnCompanionDisplayClosed;
        companionWindow.Close();
        DetachRandomStudentController();
        DetachPointSlideshowController();
        DetachOralRecitationController();
        DetachBingoController();
        DetachTreasureController();
    }

    /// <summary>
    /// Only videos whose file exists get an element. Each element starts collapsed and in manual
    /// mode, so nothing plays until UpdateVideoPlaybackState. Tag holds the video record that the
    /// layout code reads.
    /// </summary>
    private void BuildVideoOverlays(PowerPointSlideContent slide)
    {
        VideoOverlayCanvas.Children.Clear();
        activeVideoElements.Clear();

        foreach (var video in slide.Videos.Where(video => File.Exists(video.FilePath)))
        {
            var mediaElement = new System.Windows.Controls.MediaElement
            {
                Source = new Uri(video.FilePath, UriKind.Absolute),
                LoadedBehavior = System.Windows.Controls.MediaState.Manual,
                UnloadedBehavior = System.Windows.Controls.MediaState.Manual,
                Stretch = System.Windows.Media.Stretch.Fill,
                Volume = 1.0,
                Tag = video,
                Visibility = Visibility.Collapsed
            };
            mediaElement.MediaEnded += OnSlideVideoEnded;
            activeVideoElements.Add(mediaElement);
            VideoOverlayCanvas.Children.Add(mediaElement);
        }
    }

    /// <summary>
    /// With OnLoad, the pixels are read at EndInit and the file is not held open. Freeze makes the
    /// bitmap read-only and usable from other threads.
    /// </summary>
    private static BitmapImage LoadSlideImage(string imagePath)
    {
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.UriSource = new Uri(imagePath, UriKind.Absolute);
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Returns early while the slide or canvas sizes are still zero, for example before the first
    /// layout pass. Otherwise it fits the slide inside the canvas and places each video by its
    /// fractional coordinates. Example: a 1600x900 slide (ratio 1.778) on a 1920x1200 canvas (ratio
    /// 1.6) takes the else branch. Width 1920, height 1080, vertical offset 60. A video at Left
    /// 0.25, Width 0.5 lands at x 480 with width 960.
    /// </summary>
    private void UpdateVideoOverlayLayout()
    {
        if (currentSlidePixelWidth <= 0 ||
            currentSlidePixelHeight <= 0 ||
            VideoOverlayCanvas.ActualWidth <= 0 ||
            VideoOverlayCanvas.ActualHeight <= 0)
        {
            return;
        }

        var slideAspectRatio = currentSlidePixelWidth / (double)currentSlidePixelHeight;
        double displayedWidth;
        double displayedHeight;
        double horizontalOffset;
        double verticalOffset;

        // A canvas wider than the slide gives bars at the left and right; otherwise the bars are
        // at the top and bottom.
        if (VideoOverlayCanvas.ActualWidth / VideoOverlayCanvas.ActualHeight > slideAspectRatio)
        {
            displayedHeight = VideoOverlayCanvas.ActualHeight;
            displayedWidth = displayedHeight * slideAspectRatio;
            horizontalOffset = (VideoOverlayCanvas.ActualWidth - displayedWidth) / 2;
            verticalOffset = 0;
        }
        else
        {
            displayedWidth = VideoOverlayCanvas.ActualWidth;
            displayedHeight = displayedWidth / slideAspectRatio;
            horizontalOffset = 0;
            verticalOffset = (VideoOverlayCanvas.ActualHeight - displayedHeight) / 2;
        }

        foreach (var mediaElement in activeVideoElements)
        {
            if (mediaElement.Tag is not PowerPointSlideVideo video)
            {
                continue;
            }

            Canvas.SetLeft(mediaElement, horizontalOffset + (video.Left * displayedWidth));
            Canvas.SetTop(mediaElement, verticalOffset + (video.Top * displayedHeight));
            // Keeps each element at least one unit wide and high, even for very small fractions.
            mediaElement.Width = Math.Max(1, video.Width * displayedWidth);
            mediaElement.Height = Math.Max(1, video.Height * displayedHeight);
        }
    }

    /// <summary>
    /// Entering full screen restarts every video from the beginning. Leaving full screen stops and
    /// hides them.
    /// </summary>
    private void UpdateVideoPlaybackState()
    {
        foreach (var mediaElement in activeVideoElements)
        {
            if (isSlideFullScreen)
            {
                mediaElement.Visibility = Visibility.Visible;
                mediaElement.Position = TimeSpan.Zero;
                mediaElement.Play();
            }
            else
            {
                mediaElement.Stop();
                mediaElement.Visibility = Visibility.Collapsed;
            }
        }
    }

    /// <summary>
    /// The handler is removed first, so stopping cannot trigger a replay. Close releases the media
    /// before the elements are discarded.
    /// </summary>
    private void StopActiveVideos()
    {
        foreach (var mediaElement in activeVideoElements)
        {
            mediaElement.MediaEnded -= OnSlideVideoEnded;
            mediaElement.Stop();
            mediaElement.Close();
        }

        activeVideoElements.Clear();
        VideoOverlayCanvas.Children.Clear();
    }

    /// <summary>
    /// Loops the video by rewinding it and playing it again when it ends.
    /// </summary>
    private void OnSlideVideoEnded(object sender, RoutedEventArgs e)
    {
        if (sender is not MediaElement mediaElement)
        {
            return;
        }

        mediaElement.Position = TimeSpan.Zero;
        mediaElement.Play();
    }

    /// <summary>
    /// Only a loaded main window saves the preview width. In full screen it uses the stored width,
    /// otherwise the column's live width. Non-finite or non-positive values are skipped. The saved
    /// value is clamped to 220–600, so 700 is stored as 600.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        _ = StopMobileRemoteAsync();
        bluetoothWindowClosed = true;
        StopBluetoothRemote();
        if (!isCompanionDisplay && isWindowLoaded)
        {
            var previewWidth = isSlideFullScreen
                ? currentPreviewWidth.Value
                : CurrentPreviewColumn.ActualWidth;
            if (double.IsFinite(previewWidth) && previewWidth > 0)
            {
                var store = RandomPickerHistoryStoreService.LoadForCurrentUser(randomPickerStorageDirectory);
                store.PresentationPreviewPanelWidth = Math.Clamp(
                    previewWidth,
                    220,
                    600);
                RandomPickerHistoryStoreService.SaveForCurrentUser(store, randomPickerStorageDirectory);
            }
        }

        // The companion and every activity window on this display are closed and detached before
        // the videos stop and the keep-awake request is released.
        CloseCompanionDisplay();
        CloseTreasureOnThisDisplay();
        DetachTreasureController();
        CloseBingoOnThisDisplay();
        DetachBingoController();
        CloseOralRecitationOnThisDisplay();
        DetachOralRecitationController();
        StopActiveVideos();
        EndPresentationKeepAwake();
        base.OnClosed(e);
    }

    /// <summary>
    /// The per-window flag lets each window add at most one count to the shared counter. The
    /// Continuous call keeps both the system and the display awake until the state is changed
    /// again.
    /// </summary>
    private void BeginPresentationKeepAwake()
    {
        if (ownsKeepAwakeRequest)
        {
            return;
        }

        ownsKeepAwakeRequest = true;
        activeKeepAwakeRequestCount++;
        _ = SetThreadExecutionState(
            ExecutionState.EsSystemRequired |
            ExecutionState.EsDisplayRequired |
            ExecutionState.EsContinuous);
    }

    /// <summary>
    /// Only the last release resets the state to EsContinuous alone, which clears the required
    /// flags. Math.Max keeps the counter from going below zero.
    /// </summary>
    private void EndPresentationKeepAwake()
    {
        if (!ownsKeepAwakeRequest)
        {
            return;
        }

        ownsKeepAwakeRequest = false;
        activeKeepAwakeRequestCount = Math.Max(0, activeKeepAwakeRequestCount - 1);
        if (activeKeepAwakeRequestCount == 0)
        {
            _ = SetThreadExecutionState(ExecutionState.EsContinuous);
        }
    }

}
