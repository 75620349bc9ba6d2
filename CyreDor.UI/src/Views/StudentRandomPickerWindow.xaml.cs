/*
 * Runs a spinning-wheel picker over the student names of one selected class. Choosing a class
 * cleans its names, rebuilds the wheel with one wedge and one label per name, and switches to that
 * class's pick history. A spin chooses the winner first and computes a final angle that lands that
 * slice at the -90° position. A 16 ms timer then eases the wheel there while the audio partial
 * plays ticks. Each finished pick is shown, flashed and prepended to the class history. History
 * lives in a per-user store that is loaded at construction and written on every pick, on clear and
 * on close.
 */
using CyreDor.Application.Services;
using CyreDor.Application.ViewModels;
using CyreDor.QuizBee;
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace CyreDor.UI.Views;

/// <summary>
/// Shows a rainbow random picker for one teacher-selected student class.
/// </summary>
public partial class StudentRandomPickerWindow : Window
{
    /// <summary>
    /// Resolved against the application base directory. When the file is absent, the video element
    /// is hidden instead of played.
    /// </summary>
    private const string SpinBackgroundVideoRelativePath = "Assets\\video\\spin-wheel-bg.mp4";
    private const double WheelSize = 430;
    /// <summary>
    /// Half of WheelSize. Every wedge, label position and slice gradient is centred on this point:
    /// wedges reach WheelRadius and labels sit at LabelRadius from it.
    /// </summary>
    private const double WheelCenter = 215;
    private const double WheelRadius = 206;
    private const double LabelRadius = 146;

    /// <summary>
    /// Twelve frozen gradients shared by every window instance, handed to slices in order by
    /// GetSegmentBrushIndex.
    /// </summary>
    private static readonly Brush[] StageSegmentBrushes =
    [
        CreateSliceBrush("#FF6B81", "#E11D48", "#BE123C"),
        CreateSliceBrush("#60A5FA", "#2563EB", "#1D4ED8"),
        CreateSliceBrush("#FDBA74", "#EA580C", "#C2410C"),
        CreateSliceBrush("#C4B5FD", "#7C3AED", "#6D28D9"),
        CreateSliceBrush("#4ADE80", "#16A34A", "#15803D"),
        CreateSliceBrush("#F9A8D4", "#DB2777", "#BE185D"),
        CreateSliceBrush("#67E8F9", "#0891B2", "#0E7490"),
        CreateSliceBrush("#D8B4FE", "#9333EA", "#7E22CE"),
        CreateSliceBrush("#5EEAD4", "#0D9488", "#0F766E"),
        CreateSliceBrush("#A5B4FC", "#4F46E5", "#4338CA"),
        CreateSliceBrush("#FCD34D", "#D97706", "#B45309"),
        CreateSliceBrush("#F0ABFC", "#C026D3", "#A21CAF")
    ];

    private readonly List<RandomPickerClassOption> classOptions;
    private readonly DispatcherTimer spinTimer;
    private readonly Brush[] segmentBrushes;
    /// <summary>
    /// Pick lists keyed by class name, compared ignoring case, so names differing only in case
    /// share one history.
    /// </summary>
    private readonly Dictionary<string, ObservableCollection<PickerHistoryItem>> chosenHistoryByClass = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The last number handed out per class. It is kept apart from the list length so numbering
    /// continues after a reload and restarts at 1 after a clear.
    /// </summary>
    private readonly Dictionary<string, int> chosenHistoryCountsByClass = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The list for currentHistoryKey, also used as the ListBox source. It is replaced on every
    /// class change.
    /// </summary>
    private ObservableCollection<PickerHistoryItem> chosenHistory = new();
    /// <summary>
    /// Trimmed, non-blank, case-insensitively distinct names. A name's position is both its slice
    /// index and its pick index.
    /// </summary>
    private List<string> studentNames = [];
    private readonly Random random = new();
    private string currentHistoryKey = string.Empty;
    private DateTime spinStartTime;
    private TimeSpan spinDuration;
    private double startAngle;
    private double targetAngle;
    /// <summary>
    /// Chosen before the animation starts; the wheel is steered onto this slice rather than the
    /// pick being read from where it stops.
    /// </summary>
    private int targetIndex;
    private readonly List<Shape> wheelSegments = [];
    /// <summary>
    /// The shape whose opacity animation may be running, kept so it can be cleared before another
    /// flash or a rebuild.
    /// </summary>
    private Shape? flashingSegment;

    public StudentRandomPickerWindow(
        IEnumerable<RandomPickerClassOption> classOptions,
        string? preferredClassName = null)
    {
        InitializeComponent();
        segmentBrushes = StageSegmentBrushes;
        // Classes without any student names never appear in the selector.
        this.classOptions = classOptions.Where(option => option.StudentNames.Count > 0).ToList();
        // History must be loaded before any class is selected, because selection reads
        // chosenHistoryByClass.
        LoadPersistedHistory();

        // Fires every 16 ms, about 60 frames a second.
        spinTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(16)
        };
        spinTimer.Tick += OnSpinTimerTick;
        SpinBackgroundVideo.MediaEnded += OnSpinBackgroundVideoEnded;
        SpinBackgroundVideo.MediaFailed += OnSpinBackgroundVideoFailed;
        UpdateHistoryState();
        StartBackgroundVideo();

        InitializeAudio();
        ClassSelectorComboBox.ItemsSource = this.classOptions;
        // Setting the selection raises OnClassSelectionChanged, which loads the class. When no
        // preferred match exists, the first class is chosen instead.
        ClassSelectorComboBox.SelectedItem = RandomPickerClassOptionMatcher.FindPreferredClassOption(this.classOptions, preferredClassName);
        if (ClassSelectorComboBox.SelectedItem is null)
        {
            ClassSelectorComboBox.SelectedIndex = this.classOptions.Count > 0 ? 0 : -1;
        }

        // With no classes the selection stays empty and no change event fires, so the empty state
        // is loaded directly.
        if (ClassSelectorComboBox.SelectedItem is not RandomPickerClassOption)
        {
            LoadClassOption(null);
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
            return;
        }

        // Spin keys are left alone while the class list is open, while focus is in a list, scroll
        // bar, text box or slider that uses these keys, or while the history overlay is up.
        // Buttons are not checked here, so Enter or Space with a button focused starts a spin and
        // the key is marked handled.
        if (IsSpinShortcutKey(e.Key)
            && !ClassSelectorComboBox.IsDropDownOpen
            && !IsKeyboardShortcutEditSource(e.OriginalSource)
            && HistoryOverlay.Visibility != Visibility.Visible)
        {
            TryStartSpin();
            e.Handled = true;
            return;
        }

        base.OnPreviewKeyDown(e);
    }

    private void OnHistoryClick(object sender, RoutedEventArgs e)
    {
        HistoryOverlay.Visibility = Visibility.Visible;
    }

    private void OnCloseHistoryClick(object sender, RoutedEventArgs e)
    {
        HistoryOverlay.Visibility = Visibility.Collapsed;
    }

    private void OnCloseCurrentPickClick(object sender, RoutedEventArgs e)
    {
        CurrentPickPanel.Visibility = Visibility.Collapsed;
    }

    private void OnToggleSpinMusicVolumeClick(object sender, RoutedEventArgs e)
    {
        SpinMusicVolumePanel.Visibility = SpinMusicVolumePanel.Visibility == Visibility.Visible
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    private void OnClearHistoryClick(object sender, RoutedEventArgs e)
    {
        chosenHistory.Clear();
        // Resetting the counter makes the next pick number 1 again.
        chosenHistoryCountsByClass[currentHistoryKey] = 0;
        UpdateHistoryState();
        SavePersistedHistory();
    }

    private void OnWindowDragMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Drags only from bare window areas. A maximized window is not moved, and presses inside a
        // control are left to that control.
        if (e.ButtonState != MouseButtonState.Pressed || WindowState == WindowState.Maximized || IsInteractiveDragSource(e.OriginalSource))
        {
            return;
        }

        DragMove();
    }

    /// <summary>
    /// Walks up the visual tree from the hit element and returns true when any ancestor is a
    /// button, combo box, list box, scroll bar or text box.
    /// </summary>
    private static bool IsInteractiveDragSource(object? source)
    {
        for (DependencyObject? current = source as DependencyObject; current is not null; current = VisualTreeHelper.GetParent(current))
        {
            if (current is System.Windows.Controls.Primitives.ButtonBase or ComboBox or ListBox or System.Windows.Controls.Primitives.ScrollBar or TextBox)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Same walk as IsInteractiveDragSource, but with slider in place of button, because buttons
    /// should still take the spin keys.
    /// </summary>
    private static bool IsKeyboardShortcutEditSource(object? source)
    {
        for (DependencyObject? current = source as DependencyObject; current is not null; current = VisualTreeHelper.GetParent(current))
        {
            if (current is ComboBox or ListBox or System.Windows.Controls.Primitives.ScrollBar or TextBox or Slider)
            {
                return true;
            }
        }

        return false;
    }

    private void OnClassSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        LoadClassOption(ClassSelectorComboBox.SelectedItem as RandomPickerClassOption);
    }

    private void OnWheelStageMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left
            || HistoryOverlay.Visibility == Visibility.Visible
            || IsInteractiveDragSource(e.OriginalSource))
        {
            return;
        }

        // Marked handled only when a spin really started, so clicks during a spin or on an empty
        // wheel keep routing.
        e.Handled = TryStartSpin();
    }

    private void OnSpinClick(object sender, RoutedEventArgs e)
    {
        TryStartSpin();
    }

    /// <summary>
    /// Returns false with no names or while a spin is running, so repeated clicks and keys during a
    /// spin do nothing.
    /// </summary>
    private bool TryStartSpin()
    {
        if (studentNames.Count == 0 || spinTimer.IsEnabled)
        {
            return false;
        }

        targetIndex = random.Next(studentNames.Count);
        startAngle = WheelRotate.Angle;
        var segmentAngle = 360.0 / studentNames.Count;
        var normalized = NormalizeAngle(startAngle);
        // targetDelta is the forward turn from the current angle to the angle that puts the target
        // slice under the pointer, so the final angle is congruent to -targetIndex × segmentAngle.
        // Example with 4 names, target 1 and start 30°: NormalizeAngle(-90) = 270, and 270 − 30 =
        // 240. The target is 30 + 240 plus 7 to 9 whole turns, i.e. 270° mod 360, and
        // GetPointerIndex(270) gives 1.
        var targetDelta = NormalizeAngle(NormalizeAngle(-targetIndex * segmentAngle) - normalized);
        targetAngle = startAngle + (random.Next(7, 10) * 360) + targetDelta;
        // Each spin lasts 3600 to 4699 ms.
        spinDuration = TimeSpan.FromMilliseconds(random.Next(3600, 4700));
        // Local wall-clock start; the timer derives progress from elapsed time, not from a tick
        // count.
        spinStartTime = DateTime.Now;

        CurrentPickPanel.Visibility = Visibility.Collapsed;
        CandidateNameText.Text = string.Empty;
        SpinButton.Visibility = Visibility.Visible;
        SpinButton.Content = "SPIN";
        SpinButton.IsEnabled = false;
        // Clears any earlier winner flash before the audio partial mutes music and records the
        // starting slice for tick detection.
        StopWinnerFlash();
        OnSpinStarted();
        spinTimer.Start();
        return true;
    }

    private static bool IsSpinShortcutKey(Key key)
    {
        return key is Key.Enter or Key.Space or Key.PageUp or Key.PageDown or Key.Left or Key.Up or Key.Right or Key.Down;
    }

    private void OnSpinTimerTick(object? sender, EventArgs e)
    {
        var elapsed = DateTime.Now - spinStartTime;
        // Progress comes from real elapsed time, clamped to 0..1, so late or dropped timer ticks
        // do not lengthen the spin.
        var progress = Math.Clamp(elapsed.TotalMilliseconds / spinDuration.TotalMilliseconds, 0, 1);
        // Quartic ease-out: fast at first and slow at the end. At half the duration, eased = 1 −
        // 0.5⁴ = 0.9375, so about 94% of the turn is already done.
        var eased = 1 - Math.Pow(1 - progress, 4);
        WheelRotate.Angle = startAngle + ((targetAngle - startAngle) * eased);

        PlayTickIfSlicePassed();
        if (progress < 1)
        {
            return;
        }

        spinTimer.Stop();
        // Snaps to the exact target so the resting slice matches targetIndex whatever the last
        // frame's value was.
        WheelRotate.Angle = targetAngle;
        SetCurrentPick(targetIndex);
        FlashWinningSegment(targetIndex);
        CurrentPickPanel.Visibility = Visibility.Visible;
        OnSpinFinished();
        // Recorded after the display updates; this also rewrites the whole history store.
        AddChosenHistory(studentNames[targetIndex]);
        SpinButton.Visibility = Visibility.Visible;
        SpinButton.Content = "SPIN";
        SpinButton.IsEnabled = true;
    }

    private void LoadClassOption(RandomPickerClassOption? option)
    {
        // Changing class mid-spin abandons the spin. OnSpinFinished will then never run, so music
        // is resumed here.
        if (spinTimer.IsEnabled)
        {
            spinTimer.Stop();
            ResumeStageMusic();
        }

        // The history is switched before studentNames, and UpdateHistoryState shows the new
        // class's name and count.
        currentHistoryKey = GetHistoryKey(option);
        chosenHistory = GetHistoryForClass(currentHistoryKey);
        HistoryListBox.ItemsSource = chosenHistory;
        UpdateHistoryState();
        // Names are trimmed, blanks are dropped and case-insensitive duplicates are removed,
        // keeping the first spelling. A null option gives an empty wheel.
        studentNames = option?.StudentNames
            .Select(name => name?.Trim())
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList() ?? [];

        // Reset to 0 so slice 0 sits under the pointer before the first spin.
        WheelRotate.Angle = 0;
        ClassLabelText.Text = option?.ClassName ?? "Student Random Picker";
        CurrentPickPanel.Visibility = Visibility.Collapsed;
        SpinButton.Visibility = Visibility.Visible;
        SpinButton.Content = "SPIN";
        SpinButton.IsEnabled = studentNames.Count > 0;
        BuildWheel();
        CandidateNameText.Text = string.Empty;
    }

    /// <summary>
    /// Rebuilds the wheel canvas from studentNames: one shape and one label per name, then an outer
    /// ring drawn on top.
    /// </summary>
    private void BuildWheel()
    {
        // The flashing shape is about to be discarded, so its animation is stopped first.
        StopWinnerFlash();
        WheelCanvas.Children.Clear();
        wheelSegments.Clear();
        if (studentNames.Count == 0)
        {
            return;
        }

        var step = 360.0 / studentNames.Count;
        for (var index = 0; index < studentNames.Count; index++)
        {
            // Slice centres run clockwise from -90°, the top of the canvas because y grows
            // downward. Each wedge spans half a step on either side of its centre.
            var startAngle = -90 + (index * step);
            // A single name gets a full ellipse, since a 360° wedge would start and end at the
            // same point and its arc would not draw.
            Shape shape = studentNames.Count == 1
                ? new Ellipse
                {
                    Width = WheelSize,
                    Height = WheelSize,
                    Fill = segmentBrushes[0],
                    Stroke = CreateBrush("#B3FFFFFF"),
                    StrokeThickness = 1.2,
                    SnapsToDevicePixels = true
                }
                : new System.Windows.Shapes.Path
                {
                    Data = CreateWedgeGeometry(startAngle - (step / 2), step),
                    Fill = segmentBrushes[GetSegmentBrushIndex(index)],
                    Stroke = CreateBrush("#B3FFFFFF"),
                    StrokeThickness = 1.2,
                    SnapsToDevicePixels = true
                };

            WheelCanvas.Children.Add(shape);
            wheelSegments.Add(shape);
            AddWheelLabel(index, startAngle);
        }

        // A diameter of 426 at offset 2 centres the ring on 215 with radius 213, just outside the
        // 206-radius wedges. It ignores hit testing so clicks reach the stage.
        var ring = new Ellipse
        {
            Width = 426,
            Height = 426,
            Stroke = CreateBrush("#FFC233"),
            StrokeThickness = 3,
            Fill = Brushes.Transparent,
            IsHitTestVisible = false
        };
        Canvas.SetLeft(ring, 2);
        Canvas.SetTop(ring, 2);
        WheelCanvas.Children.Add(ring);
    }

    /// <summary>
    /// Places the name at LabelRadius along the slice centre angle. Font size, width and length
    /// limit shrink as the count grows: 25 names give size 8.5, 86-wide labels and names cut to 14
    /// characters.
    /// </summary>
    private void AddWheelLabel(int index, double angle)
    {
        var fontSize = studentNames.Count switch
        {
            <= 12 => 12,
            <= 20 => 10,
            <= 32 => 8.5,
            _ => 7.5
        };
        var labelWidth = studentNames.Count <= 20 ? 116 : 86;
        var maxLength = studentNames.Count <= 20 ? 22 : 14;
        var text = ShortenName(studentNames[index], maxLength);
        var label = new TextBlock
        {
            Text = text,
            Width = labelWidth,
            FontSize = fontSize,
            FontWeight = FontWeights.Black,
            Foreground = Brushes.White,
            TextAlignment = TextAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            IsHitTestVisible = false
        };

        var point = PointOnCircle(LabelRadius, angle);
        // Centres the label's width on the point and pulls its top up by a fixed 8.
        Canvas.SetLeft(label, point.X - (labelWidth / 2));
        Canvas.SetTop(label, point.Y - 8);
        var labelRotation = angle;
        var normalizedLabelAngle = NormalizeAngle(angle);
        // Labels whose angle falls between 90° and 270° get a further 180° turn so they are not
        // upside down while the wheel is at 0°.
        if (normalizedLabelAngle > 90 && normalizedLabelAngle < 270)
        {
            labelRotation += 180;
        }

        label.RenderTransformOrigin = new Point(0.5, 0.5);
        label.RenderTransform = new RotateTransform(labelRotation);
        WheelCanvas.Children.Add(label);
    }

    /// <summary>
    /// Cycles through the 12 brushes by index, except that a last slice which would repeat brush 0
    /// beside slice 0 takes brush 6 instead. With 13 names, slice 12 gives 12 % 12 = 0, so it
    /// becomes brush 6. A single name (index 0) is not affected.
    /// </summary>
    private int GetSegmentBrushIndex(int index)
    {
        var brushIndex = index % segmentBrushes.Length;
        if (index > 0 && index == studentNames.Count - 1 && brushIndex == 0)
        {
            return segmentBrushes.Length / 2;
        }

        return brushIndex;
    }

    /// <summary>
    /// Pulses opacity 1 → 0.45 → 1 three times, 180 ms each way, about 1.08 s in all. An
    /// out-of-range index only clears the previous flash.
    /// </summary>
    private void FlashWinningSegment(int index)
    {
        StopWinnerFlash();
        if (index < 0 || index >= wheelSegments.Count)
        {
            return;
        }

        flashingSegment = wheelSegments[index];
        flashingSegment.BeginAnimation(OpacityProperty, new DoubleAnimation
        {
            From = 1,
            To = 0.45,
            Duration = TimeSpan.FromMilliseconds(180),
            AutoReverse = true,
            RepeatBehavior = new RepeatBehavior(3)
        });
    }

    private void StopWinnerFlash()
    {
        // Passing a null animation removes the running one, so opacity returns to its base value.
        flashingSegment?.BeginAnimation(OpacityProperty, null);
        flashingSegment = null;
    }

    /// <summary>
    /// Draws a closed pie slice: from the centre out to the arc start, a clockwise arc of
    /// sweepAngle, then back to the centre. The large-arc flag is set for sweeps over 180° so the
    /// arc takes the long way round.
    /// </summary>
    private StreamGeometry CreateWedgeGeometry(double startAngle, double sweepAngle)
    {
        var start = PointOnCircle(WheelRadius, startAngle);
        var end = PointOnCircle(WheelRadius, startAngle + sweepAngle);
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            context.BeginFigure(new Point(WheelCenter, WheelCenter), true, true);
            context.LineTo(start, true, false);
            context.ArcTo(
                end,
                new Size(WheelRadius, WheelRadius),
                0,
                sweepAngle > 180,
                SweepDirection.Clockwise,
                true,
                false);
            context.LineTo(new Point(WheelCenter, WheelCenter), true, false);
        }

        // Frozen like the brushes, since the geometry never changes after the wheel is built.
        geometry.Freeze();
        return geometry;
    }

    /// <summary>
    /// Angles are in degrees about the wheel centre, with 0° to the right and increasing clockwise
    /// on screen. Example: PointOnCircle(146, -90) = (215, 69).
    /// </summary>
    private static Point PointOnCircle(double radius, double angleDegrees)
    {
        var angle = angleDegrees * Math.PI / 180.0;
        return new Point(WheelCenter + (Math.Cos(angle) * radius), WheelCenter + (Math.Sin(angle) * radius));
    }

    /// <summary>
    /// Returns the slice whose centre has been rotated to -90°, or -1 with no names. Rotating by A
    /// moves slice i to -90 + i·step + A, so rounding -A/step picks the nearest centre and the
    /// modulo wraps the top end. Example with 4 names at 10°: NormalizeAngle(-10) = 350, and 350/90
    /// ≈ 3.89 rounds to 4, so 4 % 4 = 0.
    /// </summary>
    private int GetPointerIndex(double angle)
    {
        if (studentNames.Count == 0)
        {
            return -1;
        }

        var segmentAngle = 360.0 / studentNames.Count;
        var normalized = NormalizeAngle(-angle);
        return (int)Math.Round(normalized / segmentAngle) % studentNames.Count;
    }

    private void SetCurrentPick(int index)
    {
        if (index < 0 || index >= studentNames.Count)
        {
            CandidateNameText.Text = "No students loaded";
            return;
        }

        CandidateNameText.Text = studentNames[index];
    }

    /// <summary>
    /// C# % keeps the sign of the dividend, so negative results get 360 added: -450 → -90 → 270.
    /// </summary>
    private static double NormalizeAngle(double angle)
    {
        var normalized = angle % 360;
        return normalized < 0 ? normalized + 360 : normalized;
    }

    /// <summary>
    /// Cuts to maxLength characters including the ellipsis. A 20-character name with maxLength 14
    /// keeps 13 characters plus '…'. Math.Max keeps at least one character for tiny limits.
    /// </summary>
    private static string ShortenName(string name, int maxLength)
    {
        if (name.Length <= maxLength)
        {
            return name;
        }

        return name[..Math.Max(1, maxLength - 1)] + "…";
    }

    /// <summary>
    /// Absolute mapping centres the gradient on the wheel centre with the wheel radius. Each wedge
    /// therefore shows its part of one wheel-wide radial gradient, not a gradient fitted to its own
    /// bounds.
    /// </summary>
    private static RadialGradientBrush CreateSliceBrush(string light, string main, string deep)
    {
        var brush = new RadialGradientBrush
        {
            MappingMode = BrushMappingMode.Absolute,
            Center = new Point(WheelCenter, WheelCenter),
            GradientOrigin = new Point(WheelCenter, WheelCenter),
            RadiusX = WheelRadius,
            RadiusY = WheelRadius
        };
        brush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString(light), 0.12));
        brush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString(main), 0.55));
        brush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString(deep), 1));
        brush.Freeze();
        return brush;
    }

    private static SolidColorBrush CreateBrush(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Starts the background video when the file exists. A later load failure hides it through
    /// OnSpinBackgroundVideoFailed.
    /// </summary>
    private void StartBackgroundVideo()
    {
        var videoPath = System.IO.Path.Combine(AppContext.BaseDirectory, SpinBackgroundVideoRelativePath);
        if (!File.Exists(videoPath))
        {
            SpinBackgroundVideo.Visibility = Visibility.Collapsed;
            return;
        }

        SpinBackgroundVideo.Source = new Uri(videoPath, UriKind.Absolute);
        SpinBackgroundVideo.Position = TimeSpan.Zero;
        SpinBackgroundVideo.Play();
    }

    private void OnSpinBackgroundVideoEnded(object? sender, RoutedEventArgs e)
    {
        // Rewinding and playing again loops the video.
        SpinBackgroundVideo.Position = TimeSpan.Zero;
        SpinBackgroundVideo.Play();
    }

    private void OnSpinBackgroundVideoFailed(object? sender, ExceptionRoutedEventArgs e)
    {
        SpinBackgroundVideo.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Numbers picks from the per-class counter, not the list length. After a clear they start at
    /// 1, and after a reload they continue from the largest saved number.
    /// </summary>
    private void AddChosenHistory(string studentName)
    {
        chosenHistoryCountsByClass.TryGetValue(currentHistoryKey, out var currentCount);
        currentCount++;
        chosenHistoryCountsByClass[currentHistoryKey] = currentCount;

        // The newest pick goes first at index 0. The time is a 12-hour clock with the culture's
        // AM/PM designator.
        chosenHistory.Insert(0, new PickerHistoryItem(
            currentCount,
            studentName,
            DateTime.Now.ToString("h:mm tt")));
        UpdateHistoryState();
        // Selects and scrolls to the new top entry so the latest pick is in view when the history
        // opens.
        HistoryListBox.SelectedIndex = 0;
        HistoryListBox.ScrollIntoView(chosenHistory[0]);
        SavePersistedHistory();
    }

    private void UpdateHistoryState()
    {
        HistoryClassText.Text = string.IsNullOrWhiteSpace(currentHistoryKey) ? "Student Random Picker" : currentHistoryKey;
        // Singular only for exactly one: "1 student chosen", but "0 students chosen".
        HistoryCountText.Text = $"{chosenHistory.Count} student{(chosenHistory.Count == 1 ? string.Empty : "s")} chosen";
        HistoryEmptyText.Visibility = chosenHistory.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        HistoryListBox.Visibility = chosenHistory.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Creates and registers an empty list the first time a class is seen. The counter is seeded
    /// from the list only when absent, so a loaded or cleared counter is kept.
    /// </summary>
    private ObservableCollection<PickerHistoryItem> GetHistoryForClass(string historyKey)
    {
        if (!chosenHistoryByClass.TryGetValue(historyKey, out var history))
        {
            history = new ObservableCollection<PickerHistoryItem>();
            chosenHistoryByClass[historyKey] = history;
        }

        if (!chosenHistoryCountsByClass.ContainsKey(historyKey))
        {
            chosenHistoryCountsByClass[historyKey] = history.Count;
        }

        return history;
    }

    /// <summary>
    /// Fills both dictionaries from the user's store. Blank keys and entries with blank names are
    /// skipped, and names and times are trimmed.
    /// </summary>
    private void LoadPersistedHistory()
    {
        var store = RandomPickerHistoryStoreService.LoadForCurrentUser();

        foreach (var history in store.Histories)
        {
            var key = history.Key?.Trim();
            if (string.IsNullOrWhiteSpace(key))
            {
                continue;
            }

            var entries = history.Value ?? [];
            var loaded = new ObservableCollection<PickerHistoryItem>(
                entries
                    .Where(entry => !string.IsNullOrWhiteSpace(entry.Name))
                    .Select((entry, index) => new PickerHistoryItem(
                        entry.Number > 0 ? entry.Number : entries.Count - index,
                        entry.Name.Trim(),
                        string.IsNullOrWhiteSpace(entry.PickedAt) ? string.Empty : entry.PickedAt.Trim())));

            chosenHistoryByClass[key] = loaded;
            // The counter resumes from the highest kept number, so the next pick continues the
            // sequence.
            chosenHistoryCountsByClass[key] = loaded.Count == 0 ? 0 : loaded.Max(entry => entry.Number);
        }
    }

    /// <summary>
    /// Reloads the store, replaces only its Histories with every in-memory class list, and writes
    /// it back. That list includes classes loaded but not visited in this window.
    /// </summary>
    private void SavePersistedHistory()
    {
        var store = RandomPickerHistoryStoreService.LoadForCurrentUser();
        store.Histories = new Dictionary<string, List<RandomPickerHistoryEntryStore>>();
        foreach (var history in chosenHistoryByClass)
        {
            if (string.IsNullOrWhiteSpace(history.Key))
            {
                continue;
            }

            store.Histories[history.Key] = history.Value
                .Select(entry => new RandomPickerHistoryEntryStore
                {
                    Number = entry.Number,
                    Name = entry.Name,
                    PickedAt = entry.PickedAt
                })
                .ToList();
        }

        RandomPickerHistoryStoreService.SaveForCurrentUser(store);
    }

    private static string GetHistoryKey(RandomPickerClassOption? option)
    {
        // Returns the trimmed class name, or the fallback title for a null or blank name; that
        // title is also the history key for the empty state.
        return string.IsNullOrWhiteSpace(option?.ClassName)
            ? "Student Random Picker"
            : option.ClassName.Trim();
    }

    /// <summary>
    /// Stops the spin and the video, unhooks the video handlers, releases audio, and writes history
    /// once more before base close handling.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        spinTimer.Stop();
        SpinBackgroundVideo.MediaEnded -= OnSpinBackgroundVideoEnded;
        SpinBackgroundVideo.MediaFailed -= OnSpinBackgroundVideoFailed;
        SpinBackgroundVideo.Stop();
        SpinBackgroundVideo.Source = null;
        DisposeAudio();
        SavePersistedHistory();
        base.OnClosed(e);
    }

    /// <summary>
    /// One history row: Number is the per-class pick number and PickedAt is the display time
    /// string.
    /// </summary>
    private sealed record PickerHistoryItem(int Number, string Name, string PickedAt);
}
