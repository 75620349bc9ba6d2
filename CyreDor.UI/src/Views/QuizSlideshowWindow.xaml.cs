/*
 * Finds a monitor other than the editor's and runs a full-screen, topmost quiz slideshow on it,
 * with a countdown for each question and an answer key after the last one. QuizPresentationDisplay
 * asks Win32 for monitor rectangles and converts the editor's work area to WPF units. The window
 * takes one monitor's bounds and pins itself there once its handle exists. All navigation goes
 * through ShowSlide, which stops both timers and then either shows the answer key or loads a
 * question and calls Resume. A 100 ms timer recomputes the time left from a UTC deadline, and a
 * one-second timer moves on after time runs out.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using CyreDor.QuizBee;

namespace CyreDor.UI.Views;

/// <summary>Screen bounds of a monitor, in device pixels.</summary>
internal readonly record struct QuizMonitorBounds(nint Handle, int Left, int Top, int Width, int Height);

/// <summary>Locates the presentation display on a monitor other than the editor's.</summary>
internal static class QuizPresentationDisplay
{
    /// <summary>
    /// MonitorFromWindow with this flag returns the closest monitor instead of zero when the window
    /// lies on no screen.
    /// </summary>
    private const uint MonitorDefaultToNearest = 0x00000002;

    [DllImport("user32.dll")]
    private static extern bool EnumDisplayMonitors(nint hdc, nint clipRect, MonitorEnumProc enumProc, nint data);

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern bool GetMonitorInfo(nint monitorHandle, ref NativeMonitorInfo monitorInfo);

    [DllImport("user32.dll")]
    private static extern nint MonitorFromWindow(nint windowHandle, uint flags);

    /// <summary>
    /// Returns the editor monitor's work area, which leaves out taskbars, converted from device
    /// pixels to DIPs through TransformFromDevice. For example, at 150% scaling a 1920-pixel-wide
    /// area becomes 1280 DIPs. Returns null before the window has a handle or presentation source.
    /// </summary>
    public static Rect? GetEditorWorkArea(Window editor)
    {
        nint editorHandle = new WindowInteropHelper(editor).Handle;
        // A zero handle means the native window does not exist yet, so there is no composition
        // target and no device-to-DIP matrix.
        CompositionTarget? target = editorHandle == IntPtr.Zero
            ? null
            : PresentationSource.FromVisual(editor)?.CompositionTarget;
        if (target is null) return null;

        nint editorMonitor = MonitorFromWindow(editorHandle, MonitorDefaultToNearest);
        // GetMonitorInfo requires the size field to be set to the structure's size before the
        // call.
        var info = new NativeMonitorInfo { Size = Marshal.SizeOf<NativeMonitorInfo>() };
        if (editorMonitor == IntPtr.Zero || !GetMonitorInfo(editorMonitor, ref info))
            return null;

        Matrix deviceToDip = target.TransformFromDevice;
        Point topLeft = deviceToDip.Transform(new Point(info.WorkArea.Left, info.WorkArea.Top));
        Point bottomRight = deviceToDip.Transform(new Point(info.WorkArea.Right, info.WorkArea.Bottom));
        return new Rect(topLeft, bottomRight);
    }

    /// <summary>
    /// Returns the full bounds of the first enumerated monitor that is not the editor's, in device
    /// pixels and including taskbar space. Returns null on a single-monitor setup or before the
    /// editor has a handle. With three or more monitors, enumeration order decides which one is
    /// picked.
    /// </summary>
    public static QuizMonitorBounds? GetOtherMonitorBounds(Window editor)
    {
        nint editorHandle = new WindowInteropHelper(editor).Handle;
        if (editorHandle == IntPtr.Zero) return null;

        nint editorMonitor = MonitorFromWindow(editorHandle, MonitorDefaultToNearest);
        if (editorMonitor == IntPtr.Zero) return null;

        var monitors = new System.Collections.Generic.List<(nint Handle, QuizMonitorBounds Bounds)>();
        // The callback runs synchronously inside EnumDisplayMonitors, so the list is complete when
        // that call returns. Returning true keeps the enumeration going, and monitors whose info
        // cannot be read are skipped.
        MonitorEnumProc collectMonitors = (nint handle, nint _, ref NativeRect _, nint _) =>
        {
            var info = new NativeMonitorInfo { Size = Marshal.SizeOf<NativeMonitorInfo>() };
            if (GetMonitorInfo(handle, ref info))
            {
                monitors.Add((handle, new QuizMonitorBounds(
                    handle,
                    info.Monitor.Left,
                    info.Monitor.Top,
                    info.Monitor.Right - info.Monitor.Left,
                    info.Monitor.Bottom - info.Monitor.Top)));
            }
            return true;
        };

        EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, collectMonitors, IntPtr.Zero);
        foreach (var monitor in monitors)
            if (monitor.Handle != editorMonitor) return monitor.Bounds;

        return null;
    }

    /// <summary>
    /// True when the monitor nearest the window is the one recorded in the bounds. False while the
    /// window has no handle.
    /// </summary>
    public static bool IsWindowOnMonitor(Window window, QuizMonitorBounds monitor)
    {
        nint handle = new WindowInteropHelper(window).Handle;
        return handle != IntPtr.Zero && MonitorFromWindow(handle, MonitorDefaultToNearest) == monitor.Handle;
    }

    private delegate bool MonitorEnumProc(nint monitorHandle, nint hdcMonitor, ref NativeRect monitorRect, nint data);

    /// <summary>
    /// Mirrors the Win32 MONITORINFO layout: Monitor is the whole screen rectangle and WorkArea
    /// excludes taskbars, both in virtual-screen pixels.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativeMonitorInfo
    {
        public int Size;
        public NativeRect Monitor;
        public NativeRect WorkArea;
        public uint Flags;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}

public partial class QuizSlideshowWindow : Window
{
    private readonly QuizDeck deck;
    private readonly QuizMonitorBounds presentationMonitor;
    /// <summary>
    /// Ranges from 0 to Slides.Count, where Count itself means the answer key rather than a
    /// question.
    /// </summary>
    private int slideIndex;
    /// <summary>
    /// While running, this is a snapshot. The deadline is what counts, and every tick recomputes
    /// this value from the clock, so late ticks never add drift.
    /// </summary>
    private TimeSpan remaining;
    private DateTime deadlineUtc;
    private bool isRunning;
    /// <summary>
    /// Ticks every 100 ms so the ring and bar move smoothly. advanceTimer acts once, a second after
    /// time is up.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    private readonly DispatcherTimer advanceTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly QuizBeeAudio? audio;
    /// <summary>
    /// Countdown second that last played a tick sound; Resume resets it to 0 so each of the final
    /// five seconds sounds once.
    /// </summary>
    private int lastTickSecond;

    public event EventHandler? PresentationStateChanged;

    public bool IsOnPresentationDisplay => true;
    public bool IsAnswerKeyVisible => slideIndex == deck.Slides.Count;
    public bool IsLastQuestion => slideIndex == deck.Slides.Count - 1;
    public bool CanGoPrevious => slideIndex > 0;
    public bool CanGoNext => slideIndex < deck.Slides.Count;
    public string CurrentSlideLabel => IsAnswerKeyVisible ? "Answer key" : $"Question {slideIndex + 1} of {deck.Slides.Count}";
    /// <summary>
    /// Reads the text blocks as last written by UpdateTimerDisplay, so it matches what the display
    /// shows.
    /// </summary>
    public string CurrentTimeLabel => IsAnswerKeyVisible ? "All answers are on the display." : TimeText.Text + " · " + TimerStatusText.Text;
    /// <summary>
    /// For example, paused with 12 s left gives "Resume", and after time is up gives "Restart
    /// time".
    /// </summary>
    public string PauseButtonLabel => isRunning ? "Pause" : remaining > TimeSpan.Zero ? "Resume" : "Restart time";

    internal QuizSlideshowWindow(QuizDeck deck, QuizMonitorBounds presentationMonitor, QuizBeeAudio? audio = null)
    {
        this.deck = deck;
        this.audio = audio;
        this.presentationMonitor = presentationMonitor;
        InitializeComponent();
        ClassroomPickerTheme.ApplyLightPalette(this, "QuizMakerLightPalette");
        SourceInitialized += OnSourceInitialized;
        timer.Tick += OnTimerTick;
        // The timer stops itself before advancing, so it fires once for each time it is started.
        advanceTimer.Tick += (_, _) => { advanceTimer.Stop(); GoNext(); };
        // Answer key rows are built once from the deck; a blank answer shows a placeholder.
        AnswerKeyItems.ItemsSource = deck.Slides
            .Select((slide, index) => new QuizAnswerKeyRow($"{index + 1}.", string.IsNullOrWhiteSpace(slide.Answer) ? "No answer provided" : slide.Answer.Trim()))
            .ToArray();
        WindowStartupLocation = WindowStartupLocation.Manual;
        WindowState = WindowState.Normal;
        // These DIP properties give a first placement; OnSourceInitialized then sets the exact
        // device-pixel rectangle.
        Left = presentationMonitor.Left;
        Top = presentationMonitor.Top;
        Width = presentationMonitor.Width;
        Height = presentationMonitor.Height;
        Topmost = true;
        ProjectedControls.Visibility = Visibility.Collapsed;
        DisplayCloseButton.Visibility = Visibility.Collapsed;
        FooterHintText.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Runs once the native handle exists, before the window is first shown. SetWindowPos takes
    /// device pixels, matching the monitor bounds. NOZORDER keeps the topmost order and NOACTIVATE
    /// leaves focus alone. On failure it throws with the last Win32 error, which SetLastError
    /// captures.
    /// </summary>
    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        nint windowHandle = new WindowInteropHelper(this).Handle;
        const uint SWP_NOZORDER = 0x0004, SWP_NOACTIVATE = 0x0010;
        if (!SetWindowPos(windowHandle, IntPtr.Zero, presentationMonitor.Left, presentationMonitor.Top,
            presentationMonitor.Width, presentationMonitor.Height, SWP_NOZORDER | SWP_NOACTIVATE))
        {
            throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(),
                "The quiz display could not be moved to the other monitor.");
        }
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowPos(nint windowHandle, nint insertAfterHandle, int x, int y, int width, int height, uint flags);

    private void OnLoaded(object sender, RoutedEventArgs e) => ShowSlide(0);

    public void GoPrevious() => ShowSlide(slideIndex - 1);
    public void GoNext() => ShowSlide(slideIndex + 1);
    public void TogglePause() { if (!IsAnswerKeyVisible) { if (isRunning) Pause(); else Resume(); } }
    /// <summary>
    /// Stops any pending auto-advance so a restarted question is not skipped a second later, then
    /// reloads the full duration.
    /// </summary>
    public void RestartTime() { if (!IsAnswerKeyVisible) { advanceTimer.Stop(); remaining = TimeSpan.FromSeconds(deck.Slides[slideIndex].DurationSeconds); Resume(); } }
    /// <summary>
    /// A positive offset scrolls down; nothing happens unless the answer key is showing.
    /// </summary>
    public void ScrollAnswerKey(double offset) { if (IsAnswerKeyVisible) AnswerKeyPanel.ScrollToVerticalOffset(AnswerKeyPanel.VerticalOffset + offset); }

    /// <summary>
    /// Index Count shows the answer key, and any index outside 0..Count is ignored, so Next on the
    /// answer key and Previous on the first question do nothing. Both timers stop first so a
    /// pending tick or auto-advance cannot act on the new slide.
    /// </summary>
    private void ShowSlide(int index)
    {
        if (index < 0 || index > deck.Slides.Count) return;
        advanceTimer.Stop();
        timer.Stop();
        slideIndex = index;
        QuizTitleText.Text = deck.Title;
        PreviousButton.IsEnabled = CanGoPrevious;
        NextButton.IsEnabled = CanGoNext;
        if (IsAnswerKeyVisible)
        {
            // Clearing the run state makes the answer key behave as stopped; pause and restart are
            // disabled here as well.
            isRunning = false;
            remaining = TimeSpan.Zero;
            SlideNumberText.Text = "Answer key";
            QuestionPanel.Visibility = Visibility.Collapsed;
            AnswerKeyPanel.Visibility = Visibility.Visible;
            AnswerKeyPanel.ScrollToTop();
            TimerPanel.Visibility = Visibility.Collapsed;
            TimeProgress.Visibility = Visibility.Collapsed;
            PauseButton.IsEnabled = false;
            RestartButton.IsEnabled = false;
            NextButton.Content = "Answer key";
            FooterHintText.Text = "← previous question   •   Esc close";
            audio?.SetMusic(QuizBeeMusic.Lobby);
            audio?.Play(QuizBeeSound.Reveal);
            NotifyStateChanged();
            return;
        }

        QuizSlide slide = deck.Slides[index];
        SlideNumberText.Text = $"Question {index + 1} of {deck.Slides.Count}";
        QuestionText.Text = slide.Question.Trim();
        AnswerKeyPanel.Visibility = Visibility.Collapsed;
        QuestionPanel.Visibility = Visibility.Visible;
        TimerPanel.Visibility = Visibility.Visible;
        TimeProgress.Visibility = Visibility.Visible;
        PauseButton.IsEnabled = true;
        RestartButton.IsEnabled = true;
        NextButton.Content = index == deck.Slides.Count - 1 ? "Answer key →" : "Next →";
        FooterHintText.Text = IsLastQuestion
            ? "Use Next to show the answer key   •   ←/→ change slides   •   Space pause/resume   •   Esc close"
            : "Slides advance when time runs out   •   ←/→ change slides   •   Space pause/resume   •   Esc close";
        // Resume turns this full duration into a fresh deadline.
        remaining = TimeSpan.FromSeconds(slide.DurationSeconds);
        audio?.Play(QuizBeeSound.QuestionStart);
        Resume();
    }

    private void OnTimerTick(object? sender, EventArgs e)
    {
        remaining = deadlineUtc - DateTime.UtcNow;
        if (remaining <= TimeSpan.Zero)
        {
            remaining = TimeSpan.Zero;
            isRunning = false;
            timer.Stop();
            TimerStatusText.Text = "Time is up";
            PauseButton.Content = "Restart time";
            audio?.SetMusic(QuizBeeMusic.None);
            audio?.Play(QuizBeeSound.TimesUp);
            // After the last question there is no automatic advance; the presenter presses Next to
            // reveal the answer key.
            if (!IsLastQuestion) advanceTimer.Start();
        }
        else
        {
            // Rounds up, so 4.2 s left counts as second 5. Ticks sound at 5, 4, 3 and 2 and a
            // final tick at 1, and lastTickSecond stops about ten ticks per second from repeating
            // a sound.
            int second = (int)Math.Ceiling(remaining.TotalSeconds);
            if (second <= 5 && second != lastTickSecond)
            {
                lastTickSecond = second;
                audio?.Play(second == 1 ? QuizBeeSound.FinalTick : QuizBeeSound.Tick);
            }
        }
        UpdateTimerDisplay();
    }

    private void Pause()
    {
        if (!isRunning) return;
        // Freezes the time left at this moment, clamped at zero, so Resume continues from the same
        // point.
        remaining = deadlineUtc - DateTime.UtcNow;
        if (remaining < TimeSpan.Zero) remaining = TimeSpan.Zero;
        timer.Stop();
        isRunning = false;
        audio?.SetMusic(QuizBeeMusic.None);
        TimerStatusText.Text = "Paused";
        PauseButton.Content = "Resume";
        UpdateTimerDisplay();
    }

    private void Resume()
    {
        // With no time left, Resume restarts the full duration instead, so Space after time is up
        // starts the question again.
        if (remaining <= TimeSpan.Zero) { RestartTime(); return; }
        deadlineUtc = DateTime.UtcNow + remaining;
        isRunning = true;
        lastTickSecond = 0;
        audio?.SetMusic(QuizBeeMusic.Thinking);
        TimerStatusText.Text = "Time remaining";
        PauseButton.Content = "Pause";
        timer.Start();
        UpdateTimerDisplay();
    }

    private void UpdateTimerDisplay()
    {
        // For example, 65.3 s left rounds up to 66 and shows "1:06". On a 30 s question with 15 s
        // left, share is 0.5 and the bar reads 50.
        int totalWholeSeconds = Math.Max(0, (int)Math.Ceiling(remaining.TotalSeconds));
        double share = remaining.TotalSeconds / deck.Slides[slideIndex].DurationSeconds;
        TimeText.Text = $"{totalWholeSeconds / 60}:{totalWholeSeconds % 60:00}";
        // Gives "up" after expiry, "paused" while stopped with time left, and "urgent" in the last
        // five seconds.
        TimerState.Text = !isRunning && remaining <= TimeSpan.Zero ? "up"
            : !isRunning ? "paused"
            : totalWholeSeconds <= 5 ? "urgent" : "";
        TimeProgress.Value = 100.0 * share;
        UpdateTimerRing(share);
        NotifyStateChanged();
    }

    /// <summary>
    /// Draws the remaining share as an arc of a radius-65 circle centred at (75,75), starting at
    /// the top (75,10) and going clockwise. For example, a share of 0.25 gives 90°, 0 radians and
    /// an end at (140,75), the three o'clock point. Shares near 1 draw a whole ellipse, because an
    /// arc that ends where it starts cannot form a full circle. Shares near 0 draw nothing.
    /// </summary>
    private void UpdateTimerRing(double share)
    {
        share = Math.Clamp(share, 0, 1);
        if (share >= 0.9995) { TimerRing.Data = new EllipseGeometry(new Point(75, 75), 65, 65); return; }
        if (share <= 0.0005) { TimerRing.Data = Geometry.Empty; return; }
        double angle = share * 360;
        double radians = (angle - 90) * Math.PI / 180;
        var point = new Point(75 + 65 * Math.Cos(radians), 75 + 65 * Math.Sin(radians));
        var figure = new PathFigure { StartPoint = new Point(75, 10), IsClosed = false };
        // Shares above a half need the large-arc flag, or the arc would take the short way round.
        figure.Segments.Add(new ArcSegment(point, new Size(65, 65), 0, angle > 180, SweepDirection.Clockwise, true));
        TimerRing.Data = new PathGeometry(new[] { figure });
    }

    private void NotifyStateChanged() => PresentationStateChanged?.Invoke(this, EventArgs.Empty);

    private void OnPreviousClick(object sender, RoutedEventArgs e) => GoPrevious();
    private void OnNextClick(object sender, RoutedEventArgs e) => GoNext();
    private void OnRestartClick(object sender, RoutedEventArgs e) => RestartTime();
    private void OnPauseClick(object sender, RoutedEventArgs e) => TogglePause();

    /// <summary>
    /// Handled keys are marked so they go no further; any other key returns early and stays
    /// unhandled. Up and Down count only while the answer key is showing.
    /// </summary>
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape: Close(); break;
            case Key.Right: GoNext(); break;
            case Key.Left: GoPrevious(); break;
            case Key.Space: TogglePause(); break;
            case Key.R: RestartTime(); break;
            case Key.Up when IsAnswerKeyVisible: ScrollAnswerKey(-250); break;
            case Key.Down when IsAnswerKeyVisible: ScrollAnswerKey(250); break;
            default: return;
        }
        e.Handled = true;
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Stops both timers and all audio so no tick, sound or auto-advance runs after the window
    /// closes.
    /// </summary>
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        timer.Stop();
        advanceTimer.Stop();
        audio?.StopAll();
    }
}
