/*
 * Shows a mascot overlay that docks at the lower-right of the work area, plays a happy animation
 * for a fixed time and then falls back to idle. The mouse handlers share the drag fields: a press
 * captures the mouse, and moving past a small threshold drags the window with a walking animation
 * that faces the direction of travel. A release without dragging restarts the intro and raises
 * ActivationRequested. A right press or lost capture clears the drag state, and the right press
 * also raises HideRequested. Every position goes through ClampWindowPosition, so the window stays
 * inside the work area.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace CyreDor.UI;

public partial class SyncyOverlayWindow : Window
{
    private static readonly TimeSpan IntroDuration = TimeSpan.FromMilliseconds(6370);
    /// <summary>
    /// Distance in WPF units the cursor must move on either axis before a press becomes a drag; it
    /// is also the dead zone for picking a walking direction.
    /// </summary>
    private const double DragThreshold = 4;
    private const string HappyGifPath = "Assets/mascot/syncy-happy.gif";
    private const string IdleGifPath = "Assets/mascot/syncy-idle.gif";
    private const string WalkingLeftGifPath = "Assets/mascot/syncy-walking-left.gif";
    private const string WalkingRightGifPath = "Assets/mascot/syncy-walking-right.gif";

    private readonly System.Windows.Threading.DispatcherTimer introTimer;
    private bool isDragActive;
    private bool hasDragged;
    private Point dragStartPoint;
    private Point dragStartWindowPoint;

    public event EventHandler? ActivationRequested;
    public event EventHandler? HideRequested;

    /// <summary>
    /// Remembers the animation last sent to the image, so repeated requests, such as one on every
    /// mouse move during a drag, don't restart it.
    /// </summary>
    private string currentGifPath = string.Empty;

    public SyncyOverlayWindow()
    {
        InitializeComponent();

        introTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = IntroDuration
        };
        introTimer.Tick += OnIntroTimerTick;

        Loaded += OnLoaded;
        Closed += OnClosed;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        PlaceAtLowerRightLimit();
        StartIntro();
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        introTimer.Stop();
    }

    private void StartIntro()
    {
        SetMascotGif(HappyGifPath);
        // Stopping first resets the countdown, so a click during the intro gives the happy
        // animation its full duration again.
        introTimer.Stop();
        introTimer.Interval = IntroDuration;
        introTimer.Start();
    }

    private void OnIntroTimerTick(object? sender, EventArgs e)
    {
        introTimer.Stop();
        SetMascotGif(IdleGifPath);
    }

    private void PlaceAtLowerRightLimit()
    {
        // Use the maximum coordinates so it locks against the bottom and right edges available.
        var position = ClampWindowPosition(double.MaxValue, double.MaxValue);
        Left = position.X;
        Top = position.Y;
    }

    private void OnSyncyMouseDown(object sender, MouseButtonEventArgs e)
    {
        dragStartPoint = GetCursorScreenPosition();
        dragStartWindowPoint = new Point(Left, Top);
        isDragActive = true;
        hasDragged = false;
        SyncyRoot.CaptureMouse();
        e.Handled = true;
    }

    private void OnSyncyMouseMove(object sender, MouseEventArgs e)
    {
        if (!isDragActive || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        var cursorPosition = GetCursorScreenPosition();
        var deltaX = cursorPosition.X - dragStartPoint.X;
        var deltaY = cursorPosition.Y - dragStartPoint.Y;
        // Once hasDragged is set the threshold no longer applies, so small moves back near the
        // start point still move the window.
        if (!hasDragged && Math.Abs(deltaX) < DragThreshold && Math.Abs(deltaY) < DragThreshold)
        {
            return;
        }

        hasDragged = true;
        introTimer.Stop();
        SetMascotGif(GetWalkingGifPath(deltaX));
        var position = ClampWindowPosition(dragStartWindowPoint.X + deltaX, dragStartWindowPoint.Y + deltaY);
        Left = position.X;
        Top = position.Y;
        e.Handled = true;
    }

    private void OnSyncyMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!isDragActive)
        {
            return;
        }

        // Read before ResetDragState clears the flag, because it decides between activation and
        // idle.
        var dragged = hasDragged;
        if (SyncyRoot.IsMouseCaptured)
        {
            SyncyRoot.ReleaseMouseCapture();
        }

        ResetDragState();

        if (!dragged)
        {
            StartIntro();
            ActivationRequested?.Invoke(this, EventArgs.Empty);
        }
        else
        {
            SetMascotGif(IdleGifPath);
        }
        e.Handled = true;
    }

    private void OnSyncyMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        introTimer.Stop();
        if (SyncyRoot.IsMouseCaptured)
        {
            SyncyRoot.ReleaseMouseCapture();
        }

        ResetDragState();
        HideRequested?.Invoke(this, EventArgs.Empty);
        e.Handled = true;
    }

    private void OnSyncyLostMouseCapture(object sender, MouseEventArgs e)
    {
        if (hasDragged)
        {
            SetMascotGif(IdleGifPath);
        }
        ResetDragState();
    }

    private Point ClampWindowPosition(double left, double top)
    {
        var workArea = SystemParameters.WorkArea;
        // Before layout ActualWidth is zero, so the declared size is used instead; for example, a
        // 1920-wide work area and a 200-wide window give a maxLeft of 1720.
        var windowWidth = ActualWidth > 0 ? ActualWidth : Width;
        var windowHeight = ActualHeight > 0 ? ActualHeight : Height;
        var maxLeft = workArea.Right - windowWidth;
        var maxTop = workArea.Bottom - windowHeight;
        return new Point(
            Clamp(left, workArea.Left, maxLeft),
            Clamp(top, workArea.Top, maxTop));
    }

    private static double Clamp(double value, double min, double max)
    {
        // If the window is larger than the work area, min exceeds max and Math.Clamp would throw,
        // so the value passes through unchanged.
        if (!(min <= max))
        {
            return value;
        }
        return Math.Clamp(value, min, max);
    }

    private static string GetWalkingGifPath(double deltaX)
    {
        // When horizontal movement stays within the threshold, as in a mostly vertical drag, the
        // idle animation is shown instead of walking.
        if (deltaX < -DragThreshold)
        {
            return WalkingLeftGifPath;
        }
        return deltaX > DragThreshold ? WalkingRightGifPath : IdleGifPath;
    }

    private void SetMascotGif(string gifPath)
    {
        if (string.Equals(currentGifPath, gifPath, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        currentGifPath = gifPath;
        SyncyMascotImage.GifPath = gifPath;
    }

    private Point GetCursorScreenPosition()
    {
        // If the native call fails, the window's top-left corner is used as a fallback point.
        if (!GetCursorPos(out var native))
        {
            return new Point(Left, Top);
        }

        var point = new Point(native.X, native.Y);
        var source = PresentationSource.FromVisual(this);
        // GetCursorPos reports device pixels, and TransformFromDevice converts them to WPF units
        // so the deltas match Left and Top on scaled displays; without a presentation source the
        // raw pixels are used.
        return source?.CompositionTarget?.TransformFromDevice.Transform(point) ?? point;
    }

    private void ResetDragState()
    {
        isDragActive = false;
        hasDragged = false;
    }

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out NativePoint point);

    private struct NativePoint
    {
        public int X;
        public int Y;
    }
}
