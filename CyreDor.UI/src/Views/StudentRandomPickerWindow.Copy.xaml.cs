/*
 * Shows a spinning wheel of one class's student names and picks one at random. The winner is
 * chosen before the spin starts, and the final wheel angle is worked out so that winner's wedge
 * stops at the top. A DispatcherTimer then eases the wheel's rotation toward that angle, frame by
 * frame. Each pick is added to that class's history, newest first, and the whole history is
 * written to the per-user store after every change and again on close. The constructor loads the
 * saved history before any class is selected, then starts the looping background video and music;
 * OnClosed stops both.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Linq;
using System.Media;
using System.Windows.Media;
using System.Windows.Threading;
using CyreDor.Application.Services;    
using CyreDor.Application.ViewModels;
using System.Windows.Media.Animation;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.IO;
using Ellipse = System.Windows.Shapes.Ellipse;
using Shape = System.Windows.Shapes.Shape;

namespace CyreDor.UI.Views;

/// <summary>
/// Interaction logic for StudentRandomPickerWindow.xaml
/// </summary>
public partial class StudentRandomPickerWindow : Window
{
    private const string SpinMusicRelativePath = @"Assets\audio\spin-wheel-bg-music.m4a";
    private const string WinnerSoundRelativePath = @"Assets\audio\spin-wheel-winner.wav";
    private const string SpinBackgroundVideoRelativePath = @"Assets\video\spin-wheel-bg.mp4";
    /// <summary>
    /// The wheel canvas is 430 units square with its centre at 215. Wedges reach radius 206, and
    /// labels sit on the circle of radius 146.
    /// </summary>
    private const double WheelSize = 430;
    private const double WheelCenter = WheelSize / 2;
    private const double WheelRadius = 206;
    private const double LabelRadius = 146;
    /// <summary>
    /// Picked entries for each class, keyed by the trimmed class name and compared
    /// case-insensitively. Each collection is bound directly to HistoryListBox when its class is
    /// shown.
    /// </summary>
    private readonly Dictionary<string, ObservableCollection<PickerHistoryItem>> chosenHistoryByClass = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The last history number handed out for each class. It is kept apart from the list length, so
    /// numbering continues from the highest saved number and restarts at 1 after a clear.
    /// </summary>
    private readonly Dictionary<string, int> chosenHistoryCountsByClass = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<RandomPickerClassOption> classOptions;
    private readonly DispatcherTimer spinTimer;
    private readonly Random random = new();
    private readonly MediaPlayer spinMusicPlayer = new();
    /// <summary>
    /// Wedge colours are taken by index modulo this array's length, so they repeat every 12 names.
    /// </summary>
    private readonly Brush[] segmentBrushes =
    [
        CreateBrush("#B4231F"),
        CreateBrush("#B86500"),
        CreateBrush("#1F8F3E"),
        CreateBrush("#008B84"),
        CreateBrush("#0058B8"),
        CreateBrush("#3E3A9F"),
        CreateBrush("#7C35A8"),
        CreateBrush("#B91E45"),
        CreateBrush("#0066CC"),
        CreateBrush("#209845"),
        CreateBrush("#8A3EC4"),
        CreateBrush("#C77800")
    ];

    /// <summary>
    /// Spin state set by TryStartSpin and read by OnSpinTimerTick on every frame.
    /// </summary>
    private DateTime spinStartTime;
    private TimeSpan spinDuration;
    private double startAngle;
    private double targetAngle;
    private int targetIndex;
    private bool isSpinMusicEnabled;
    /// <summary>
    /// The music volume as a 0 to 1 fraction. It stays stored here so it can be applied when the
    /// player is reopened.
    /// </summary>
    private double spinMusicVolume = 0.24;
    private ObservableCollection<PickerHistoryItem> chosenHistory = [];
    private string currentHistoryKey = string.Empty;
    private List<string> studentNames = [];

    public StudentRandomPickerWindow(IEnumerable<RandomPickerClassOption> classOptions, string? preferredClassName = null)
    {
        InitializeComponent();

        // Classes with no names are dropped, so the selector only offers classes that can fill a
        // wheel.
        this.classOptions = classOptions.Where(option => option.StudentNames.Count > 0).ToList();
        // This must run before any class is loaded, so that GetHistoryForClass finds the saved
        // entries rather than creating empty ones.
        LoadPersistedHistory();

        // A 16 ms interval gives roughly 60 animation frames per second.
        spinTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(16)
        };
        spinTimer.Tick += OnSpinTimerTick;
        spinMusicPlayer.MediaEnded += OnSpinMusicEnded;
        spinMusicPlayer.MediaFailed += OnSpinMusicFailed;
        SpinBackgroundVideo.MediaEnded += OnSpinBackgroundVideoEnded;
        SpinBackgroundVideo.MediaFailed += OnSpinBackgroundVideoFailed;

        UpdateHistoryState();
        StartBackgroundVideo();
        StartSpinMusic();

        ClassSelectorComboBox.ItemsSource = this.classOptions;
        // Falls back to the first class when the preferred one is not found, and to no selection
        // when the list is empty.
        ClassSelectorComboBox.SelectedItem = RandomPickerClassOptionMatcher.FindPreferredClassOption(this.classOptions, preferredClassName);
        if (ClassSelectorComboBox.SelectedItem is null)
        {
            ClassSelectorComboBox.SelectedIndex = this.classOptions.Count > 0 ? 0 : -1;
        }

        // With nothing selected, the wheel, labels and history are still set up, here for the
        // default key and with no names.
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

        // A spin shortcut is ignored while the class drop-down is open, while focus sits inside an
        // editable or list control, or while the history overlay is shown. When a spin starts, the
        // key is marked handled so it is not processed any further.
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
        // The count is reset together with the list, so the next pick is numbered 1 again.
        chosenHistoryCountsByClass[currentHistoryKey] = 0;
        UpdateHistoryState();
        SavePersistedHistory();
    }

    private void OnWindowDragMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove only works while the left button is held. Drags are also skipped on a maximised
        // window and on presses that start inside buttons or other controls, so those keep their
        // own clicks.
        if (e.ButtonState != MouseButtonState.Pressed
            || WindowState == WindowState.Maximized
            || IsInteractiveDragSource(e.OriginalSource))
        {
            return;
        }

        DragMove();
    }

    private static bool IsInteractiveDragSource(object? source)
    {
        // Walks up the visual tree from the element that was clicked, so a press on any part
        // inside a control's template still counts as that control.
        for (DependencyObject? current = source as DependencyObject; current is not null; current = VisualTreeHelper.GetParent(current))
        {
            if (current is ButtonBase or ComboBox or ListBox or ScrollBar or TextBox)
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsKeyboardShortcutEditSource(object? source)
    {
        // Unlike the drag check, Buttons are not listed here. A focused button therefore still
        // lets Enter, Space or the arrow keys start a spin.
        for (DependencyObject? current = source as DependencyObject; current is not null; current = VisualTreeHelper.GetParent(current))
        {
            if (current is ComboBox or ListBox or ScrollBar or TextBox or Slider)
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

        // The press is marked handled only when a spin actually started.
        e.Handled = TryStartSpin();
    }

    private void OnSpinClick(object sender, RoutedEventArgs e)
    {
        TryStartSpin();
    }

    private bool TryStartSpin()
    {
        // Refuses to start when there are no names or a spin is already running; callers use the
        // false result.
        if (studentNames.Count == 0 || spinTimer.IsEnabled)
        {
            return false;
        }

        targetIndex = random.Next(studentNames.Count);
        startAngle = WheelRotate.Angle;

        // Segment i is centred at -90 + i·segment degrees, which is the top of the wheel for i =
        // 0. Rotating the wheel to -i·segment (mod 360) brings segment i to the top. For example,
        // with 4 names, a start angle of 30 and target 1: alignment = Normalize(-90 - 30) = 240.
        // The final angle is 30 + turns·360 + 240, which is congruent to 270, that is -90, so
        // segment 1 ends at the top.
        var segmentAngle = 360.0 / studentNames.Count;
        var normalizedStartAngle = NormalizeAngle(startAngle);
        var alignment = NormalizeAngle(-targetIndex * segmentAngle - normalizedStartAngle);
        // Next(7, 10) adds 7, 8 or 9 whole turns, and the duration falls between 3600 and 4699 ms.
        targetAngle = startAngle + (random.Next(7, 10) * 360.0) + alignment;
        spinDuration = TimeSpan.FromMilliseconds(random.Next(3600, 4700));
        spinStartTime = DateTime.Now;

        CurrentPickPanel.Visibility = Visibility.Collapsed;
        CandidateNameText.Text = string.Empty;
        SpinButton.Visibility = Visibility.Visible;
        SpinButton.Content = "SPIN";
        SpinButton.IsEnabled = false;
        spinTimer.Start();
        return true;
    }

    private static bool IsSpinShortcutKey(Key key)
    {
        return key == Key.Enter
               || (key >= Key.Space && key <= Key.PageDown)
               || (key >= Key.Left && key <= Key.Down);
    }

    private void OnSpinTimerTick(object? sender, EventArgs e)
    {
        // Clamping to 1 guarantees a final frame that lands exactly on the target, even when a
        // tick arrives late.
        var linearProgress = Math.Clamp((DateTime.Now - spinStartTime).TotalMilliseconds / spinDuration.TotalMilliseconds, 0, 1);
        // Quartic ease-out makes the wheel fast at first and then slow toward the end. For
        // example, at half the time the progress is 1 - 0.5^4 = 0.9375 of the total rotation.
        var easedProgress = 1 - Math.Pow(1 - linearProgress, 4);
        WheelRotate.Angle = startAngle + ((targetAngle - startAngle) * easedProgress);

        if (linearProgress < 1)
        {
            return;
        }

        spinTimer.Stop();
        // Sets the exact target angle, so that rounding in the eased value cannot leave the wheel
        // slightly off its segment.
        WheelRotate.Angle = targetAngle;
        SetCurrentPick(targetIndex);
        CurrentPickPanel.Visibility = Visibility.Visible;
        PlayCurrentPickSound();
        AddChosenHistory(studentNames[targetIndex]);
        SpinButton.Visibility = Visibility.Visible;
        SpinButton.Content = "SPIN";
        SpinButton.IsEnabled = true;
    }

    private void LoadClassOption(RandomPickerClassOption? option)
    {
        // A running spin is stopped first. Otherwise a later tick would index the new name list
        // with a target chosen from the old one.
        if (spinTimer.IsEnabled)
        {
            spinTimer.Stop();
        }

        currentHistoryKey = GetHistoryKey(option);
        chosenHistory = GetHistoryForClass(currentHistoryKey);
        HistoryListBox.ItemsSource = chosenHistory;
        UpdateHistoryState();
        // Names are trimmed, blank ones are dropped, and duplicates that differ only in case are
        // removed, keeping the first.
        studentNames = option?.StudentNames
            .Select(name => name?.Trim())
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList()
            ?? [];
        WheelRotate.Angle = 0;
        ClassLabelText.Text = option?.ClassName ?? "Student Random Picker";
        CurrentPickPanel.Visibility = Visibility.Collapsed;
        SpinButton.Visibility = Visibility.Visible;
        SpinButton.Content = "SPIN";
        SpinButton.IsEnabled = studentNames.Count > 0;
        BuildWheel();
        CandidateNameText.Text = string.Empty;
    }

    private void BuildWheel()
    {
        WheelCanvas.Children.Clear();

        if (studentNames.Count == 0)
        {
            return;
        }

        var segmentAngle = 360.0 / studentNames.Count;
        for (var index = 0; index < studentNames.Count; index++)
        {
            // The local startAngle hides the field. It is the centre direction of this segment,
            // and the wedge is drawn from half a segment before it to half a segment after it.
            var startAngle = -90 + (index * segmentAngle);
            Shape segment;
            // With a single name, a 360-degree arc would start and end at the same point and draw
            // nothing, so a full ellipse is used instead.
            if (studentNames.Count == 1)
            {
                segment = new Ellipse
                {
                    Width = WheelSize,
                    Height = WheelSize,
                    Fill = segmentBrushes[0],
                    Stroke = CreateBrush("#E6265963"),
                    StrokeThickness = 1,
                    SnapsToDevicePixels = true
                };
            }
            else
            {
                segment = new System.Windows.Shapes.Path
                {
                    Data = CreateWedgeGeometry(startAngle - (segmentAngle / 2), segmentAngle),
                    Fill = segmentBrushes[index % segmentBrushes.Length],
                    Stroke = CreateBrush("#E6265963"),
                    StrokeThickness = 1,
                    SnapsToDevicePixels = true
                };
            }

            WheelCanvas.Children.Add(segment);
            AddWheelLabel(index, startAngle);
        }

        // A ring drawn just inside the wheel's edge, offset by 2 on each side. It is not
        // hit-testable, so clicks pass through to the wheel stage.
        var hub = new Ellipse
        {
            Width = WheelSize - 4,
            Height = WheelSize - 4,
            Stroke = CreateBrush("#B78BE4EE"),
            StrokeThickness = 3,
            Fill = System.Windows.Media.Brushes.Transparent,
            IsHitTestVisible = false
        };
        Canvas.SetLeft(hub, 2);
        Canvas.SetTop(hub, 2);
        WheelCanvas.Children.Add(hub);
    }

    private void AddWheelLabel(int index, double angle)
    {
        // Fonts and the name length limit get smaller as names are added. For example, 25 names
        // use 8.5-point text and at most 14 characters.
        var fontSize = studentNames.Count switch
        {
            <= 12 => 12d,
            <= 20 => 10d,
            <= 32 => 8.5,
            _ => 7.5
        };

        var maxWidth = studentNames.Count <= 20 ? 116 : 86;
        var label = new TextBlock
        {
            Text = ShortenName(studentNames[index], studentNames.Count <= 20 ? 22 : 14),
            Width = maxWidth,
            FontSize = fontSize,
            FontWeight = FontWeights.Black,
            Foreground = System.Windows.Media.Brushes.White,
            TextAlignment = TextAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            IsHitTestVisible = false
        };

        var point = PointOnCircle(LabelRadius, angle);
        // Centres the label box on its point. The 8 is about half a line's height, so the text
        // sits vertically centred as well.
        Canvas.SetLeft(label, point.X - (maxWidth / 2));
        Canvas.SetTop(label, point.Y - 8);

        var labelAngle = angle;
        var normalizedLabelAngle = NormalizeAngle(labelAngle);
        // Labels on the left half are turned a further 180 degrees so they do not read upside
        // down. For example, a label at 180 degrees is rotated 360 degrees and reads left to
        // right.
        if (normalizedLabelAngle > 90 && normalizedLabelAngle < 270)
        {
            labelAngle += 180;
        }

        label.RenderTransformOrigin = new Point(0.5, 0.5);
        label.RenderTransform = new RotateTransform(labelAngle);
        WheelCanvas.Children.Add(label);
    }

    private StreamGeometry CreateWedgeGeometry(double startAngle, double sweepAngle)
    {
        var start = PointOnCircle(WheelRadius, startAngle);
        var end = PointOnCircle(WheelRadius, startAngle + sweepAngle);
        var geometry = new StreamGeometry();

        using (var context = geometry.Open())
        {
            // The path runs from the centre out to the start of the arc, clockwise along the rim,
            // and back to the centre, which forms a closed, filled slice.
            context.BeginFigure(new Point(WheelCenter, WheelCenter), isFilled: true, isClosed: true);
            context.LineTo(start, isStroked: true, isSmoothJoin: false);
            context.ArcTo(
                end,
                new Size(WheelRadius, WheelRadius),
                rotationAngle: 0,
                isLargeArc: sweepAngle > 180,
                sweepDirection: SweepDirection.Clockwise,
                isStroked: true,
                isSmoothJoin: false);
            context.LineTo(new Point(WheelCenter, WheelCenter), isStroked: true, isSmoothJoin: false);
        }

        // A frozen geometry cannot be changed later, and WPF can reuse it without tracking
        // changes.
        geometry.Freeze();
        return geometry;
    }

    private static Point PointOnCircle(double radius, double angleDegrees)
    {
        // With screen y pointing down, 0 degrees points right and 90 degrees points down. For
        // example, -90 degrees at radius 146 gives (215, 69).
        var radians = angleDegrees * Math.PI / 180;
        return new Point(
            WheelCenter + (Math.Cos(radians) * radius),
            WheelCenter + (Math.Sin(radians) * radius));
    }

    private int GetPointerIndex(double angle)
    {
        if (studentNames.Count == 0)
        {
            return -1;
        }

        var segmentAngle = 360.0 / studentNames.Count;
        return ((int)Math.Round(NormalizeAngle(-angle) / segmentAngle)) % studentNames.Count;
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

    private static double NormalizeAngle(double angle)
    {
        // The C# % operator keeps the sign of the angle, so negative results are shifted up. For
        // example, -30 becomes 330 and 725 becomes 5.
        var normalized = angle % 360;
        return normalized < 0 ? normalized + 360 : normalized;
    }

    private static string ShortenName(string name, int maxLength)
    {
        // The result is never longer than the limit. For example, a 25-character name with a limit
        // of 22 becomes its first 21 characters plus "…". Math.Max keeps at least one character
        // when the limit is very small.
        return name.Length <= maxLength
            ? name
            : $"{name[..Math.Max(1, maxLength - 1)]}…";
    }

    private static SolidColorBrush CreateBrush(string hex)
    {
        // The hex string is parsed by ColorConverter, and freezing makes the brush immutable so it
        // can be shared between shapes.
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)!);
        brush.Freeze();
        return brush;
    }

    private void StartSpinMusic()
    {
        var mediaPath = Path.Combine(AppContext.BaseDirectory, SpinMusicRelativePath);
        // Without the audio file, music stays off and both volume sliders are disabled.
        if (!File.Exists(mediaPath))
        {
            isSpinMusicEnabled = false;
            SpinMusicVolumeSlider.IsEnabled = false;
            SpinPanelMusicVolumeSlider.IsEnabled = false;
            return;
        }

        // The player is stopped and closed before reopening, so starting again does not overlap an
        // earlier stream.
        spinMusicPlayer.Stop();
        spinMusicPlayer.Close();
        spinMusicPlayer.Volume = GetSpinMusicVolume();
        spinMusicPlayer.Open(new Uri(mediaPath, UriKind.Absolute));
        isSpinMusicEnabled = true;
        spinMusicPlayer.Play();
    }

    private void StopSpinMusic()
    {
        isSpinMusicEnabled = false;
        spinMusicPlayer.Stop();
    }

    private void OnSpinMusicVolumeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The slider value is read as a percentage. For example, 50 gives 0.5, and anything above
        // 100 is clamped to 1.
        spinMusicVolume = Math.Clamp(e.NewValue / 100d, 0d, 1d);
        spinMusicPlayer.Volume = spinMusicVolume;
    }

    private double GetSpinMusicVolume()
    {
        return spinMusicVolume;
    }

    private void StartBackgroundVideo()
    {
        var videoPath = Path.Combine(AppContext.BaseDirectory, SpinBackgroundVideoRelativePath);
        if (!File.Exists(videoPath))
        {
            SpinBackgroundVideo.Visibility = Visibility.Collapsed;
            return;
        }

        SpinBackgroundVideo.Source = new Uri(videoPath, UriKind.Absolute);
        SpinBackgroundVideo.Position = TimeSpan.Zero;
        SpinBackgroundVideo.Play();
    }

    private void OnSpinBackgroundVideoEnded(object sender, RoutedEventArgs e)
    {
        // Rewinding and playing again makes the background video loop.
        SpinBackgroundVideo.Position = TimeSpan.Zero;
        SpinBackgroundVideo.Play();
    }

    private void OnSpinBackgroundVideoFailed(object? sender, ExceptionRoutedEventArgs e)
    {
        SpinBackgroundVideo.Visibility = Visibility.Collapsed;
    }

    private void OnSpinMusicEnded(object? sender, EventArgs e)
    {
        // The music loops only while it is enabled; a media failure turns it off.
        if (!isSpinMusicEnabled)
        {
            return;
        }

        spinMusicPlayer.Position = TimeSpan.Zero;
        spinMusicPlayer.Play();
    }

    private void OnSpinMusicFailed(object? sender, ExceptionEventArgs e)
    {
        isSpinMusicEnabled = false;
    }

    private static void PlayCurrentPickSound()
    {
        // Falls back to the system asterisk sound when the winner sound file is missing or cannot
        // be played.
        try
        {
            var soundPath = Path.Combine(AppContext.BaseDirectory, WinnerSoundRelativePath);
            if (!File.Exists(soundPath))
            {
                SystemSounds.Asterisk.Play();
                return;
            }

            using var player = new SoundPlayer(soundPath);
            player.Play();
        }
        catch
        {
            SystemSounds.Asterisk.Play();
        }
    }

    private void AddChosenHistory(string studentName)
    {
        // A missing key yields a previous count of 0, so the first pick for a class is numbered 1.
        chosenHistoryCountsByClass.TryGetValue(currentHistoryKey, out var previousCount);
        var historyNumber = previousCount + 1;
        chosenHistoryCountsByClass[currentHistoryKey] = historyNumber;

        // New entries go to the top, so the list reads newest first. The time is shown in a
        // 12-hour format such as "3:05 PM".
        chosenHistory.Insert(0, new PickerHistoryItem(
            historyNumber,
            studentName,
            DateTime.Now.ToString("h:mm tt")));
        UpdateHistoryState();
        // Selects the new entry and scrolls it into view, so it is visible once the overlay is
        // opened.
        HistoryListBox.SelectedIndex = 0;
        HistoryListBox.ScrollIntoView(chosenHistory[0]);
        SavePersistedHistory();
    }

    private void UpdateHistoryState()
    {
        // The history key doubles as the panel title. For a class with no name it is already the
        // default label.
        HistoryClassText.Text = string.IsNullOrWhiteSpace(currentHistoryKey) ? "Student Random Picker" : currentHistoryKey;
        HistoryCountText.Text = $"{chosenHistory.Count} student{(chosenHistory.Count == 1 ? string.Empty : "s")} chosen";
        HistoryEmptyText.Visibility = chosenHistory.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        HistoryListBox.Visibility = chosenHistory.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private ObservableCollection<PickerHistoryItem> GetHistoryForClass(string historyKey)
    {
        if (!chosenHistoryByClass.TryGetValue(historyKey, out var history))
        {
            history = [];
            chosenHistoryByClass[historyKey] = history;
        }

        // The count is only seeded when it is missing, so counts loaded from the store or carried
        // over from earlier picks are kept.
        if (!chosenHistoryCountsByClass.ContainsKey(historyKey))
        {
            chosenHistoryCountsByClass[historyKey] = history.Count;
        }

        return history;
    }

    private void LoadPersistedHistory()
    {
        var store = RandomPickerHistoryStoreService.LoadForCurrentUser();
        foreach (var savedHistory in store.Histories)
        {
            // Saved keys are trimmed the same way GetHistoryKey trims class names, so saved
            // histories match their classes again.
            var historyKey = savedHistory.Key?.Trim();
            if (string.IsNullOrWhiteSpace(historyKey))
            {
                continue;
            }

            var entries = savedHistory.Value ?? [];
            var history = new ObservableCollection<PickerHistoryItem>(entries
                .Where(entry => !string.IsNullOrWhiteSpace(entry.Name))
                .Select((entry, index) => new PickerHistoryItem(
                    entry.Number > 0 ? entry.Number : entries.Count - index,
                    entry.Name.Trim(),
                    string.IsNullOrWhiteSpace(entry.PickedAt) ? string.Empty : entry.PickedAt.Trim())));
            chosenHistoryByClass[historyKey] = history;
            // Picks continue from the highest saved number rather than from the entry count.
            chosenHistoryCountsByClass[historyKey] = history.Count == 0 ? 0 : history.Max(entry => entry.Number);
        }
    }

    private void SavePersistedHistory()
    {
        // The store is reloaded and only its Histories are replaced. Every class held in memory,
        // including empty lists for classes visited this session, is written again.
        var store = RandomPickerHistoryStoreService.LoadForCurrentUser();
        store.Histories = new Dictionary<string, List<RandomPickerHistoryEntryStore>>();
        foreach (var historyByClass in chosenHistoryByClass)
        {
            if (string.IsNullOrWhiteSpace(historyByClass.Key))
            {
                continue;
            }

            store.Histories[historyByClass.Key] = historyByClass.Value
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
        // A null or blank class name maps to the default label, so all unnamed classes share one
        // history.
        return string.IsNullOrWhiteSpace(option?.ClassName)
            ? "Student Random Picker"
            : option.ClassName.Trim();
    }

    protected override void OnClosed(EventArgs e)
    {
        // The timer, video and music are stopped and their handlers detached before the final
        // save, so no further ticks or media events run against a closed window.
        spinTimer.Stop();
        SpinBackgroundVideo.MediaEnded -= OnSpinBackgroundVideoEnded;
        SpinBackgroundVideo.MediaFailed -= OnSpinBackgroundVideoFailed;
        SpinBackgroundVideo.Stop();
        SpinBackgroundVideo.Source = null;
        spinMusicPlayer.MediaEnded -= OnSpinMusicEnded;
        spinMusicPlayer.MediaFailed -= OnSpinMusicFailed;
        spinMusicPlayer.Stop();
        spinMusicPlayer.Close();
        SavePersistedHistory();
        base.OnClosed(e);
    }

    /// <summary>
    /// One history row: its running number, the picked name and the display time of the pick.
    /// </summary>
    private sealed record PickerHistoryItem(int Number, string Name, string PickedAt);
}
