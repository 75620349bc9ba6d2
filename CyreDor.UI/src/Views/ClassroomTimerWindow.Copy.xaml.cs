/*
 * Runs a countdown timer window with optional background music, a final-seconds alarm and
 * selectable highlight colors, and exposes Presentation members so another component can drive and
 * mirror it. The duration flows from the minutes and seconds text boxes through
 * ReadDurationFromFields into configuredDuration and remainingTime. A 200 ms DispatcherTimer
 * subtracts real elapsed time and calls UpdateDisplay, which refreshes the time, status and
 * progress bar and raises PresentationStateChanged. Start, pause, reset and finish each set
 * isRunning, the button states and the music together. Within the last four seconds the alarm
 * starts once, guarded by hasFinalAlarmStarted, playing a WAV file or falling back to system
 * beeps; StopAlarm clears that guard. An overlay mode hides everything but the time and sizes the
 * window from a scale factor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace CyreDor.UI.Views;

public partial class ClassroomTimerWindow : Window
{
    /// <summary>
    /// Both paths are combined with AppContext.BaseDirectory at load; a missing music file disables
    /// music, and a missing alarm file makes the alarm fall back to beeps.
    /// </summary>
    private const string BackgroundMusicRelativePath = "Assets\\audio\\timer-for-quiz-loop.wav";
    private const string AlarmSoundRelativePath = "Assets\\audio\\time-countdown.wav";
    /// <summary>
    /// Bounds every duration in seconds: at least one second, at most 35999, which FormatTime shows
    /// as 9:59:59.
    /// </summary>
    private const int MinTotalSeconds = 1;
    private const int MaxTotalSeconds = 35999;
    /// <summary>
    /// Number of system beeps played when the alarm WAV can't be played: one immediately and the
    /// rest on alarmTimer ticks.
    /// </summary>
    private const int AlarmBeepCount = 8;
    private const string DefaultHighlightColor = "#B44C79";
    /// <summary>
    /// Overlay size at scale 1; ApplyPresentationDisplayScale multiplies both, so scale 1.25 gives
    /// a 500 by 145 window.
    /// </summary>
    private const double PresentationOverlayBaseWidth = 400;
    private const double PresentationOverlayBaseHeight = 116;
    /// <summary>
    /// The alarm starts once remaining time drops to four seconds or less, so it sounds before and
    /// through the finish.
    /// </summary>
    private static readonly TimeSpan AlarmLeadTime = TimeSpan.FromSeconds(4);

    private readonly DispatcherTimer countdownTimer;
    private readonly DispatcherTimer alarmTimer;
    private readonly MediaPlayer backgroundMusicPlayer = new();
    private readonly SoundPlayer alarmSoundPlayer = new();
    private string selectedHighlightColor = DefaultHighlightColor;
    /// <summary>
    /// Set while NormalizeDurationFields writes the text boxes so OnDurationTextChanged ignores
    /// those programmatic edits.
    /// </summary>
    private bool isDurationFieldUpdateInProgress;
    private bool isRunning;
    private bool isMusicEnabled = true;
    private bool isAlarmEnabled = true;
    private bool isBackgroundMusicAvailable;
    private bool isBackgroundMusicOpen;
    private bool isAlarmSoundAvailable;
    /// <summary>
    /// Keeps StartAlarm from starting twice: set when the alarm begins in the final seconds, so
    /// FinishTimer's later call does nothing, and cleared only by StopAlarm.
    /// </summary>
    private bool hasFinalAlarmStarted;
    private int alarmBeepsRemaining;
    /// <summary>
    /// Wall-clock time of the last countdown tick; each tick subtracts the real time since it, so
    /// late ticks don't slow the countdown.
    /// </summary>
    private DateTime lastTickUtc;
    /// <summary>
    /// Overwritten in the constructor from the text box contents; the five minutes apply only until
    /// then.
    /// </summary>
    private TimeSpan configuredDuration = TimeSpan.FromMinutes(5);
    private TimeSpan remainingTime = TimeSpan.FromMinutes(5);
    private double presentationDisplayScale = 1;

    /// <summary>
    /// Raised on display refreshes, music and alarm toggles and scale changes, so an observer can
    /// re-read the Presentation properties.
    /// </summary>
    public event EventHandler? PresentationStateChanged;

    /// <summary>
    /// Clamped at zero because remainingTime can go below zero on the tick that finishes.
    /// </summary>
    public string PresentationDisplayTime => FormatTime(remainingTime <= TimeSpan.Zero
        ? TimeSpan.Zero
        : remainingTime);
    public string PresentationStatus => TimerStatusText.Text;
    public bool IsPresentationTimerRunning => isRunning;
    public bool IsPresentationMusicEnabled => isMusicEnabled;
    public bool IsPresentationMusicAvailable => isBackgroundMusicAvailable;
    public bool IsPresentationAlarmEnabled => isAlarmEnabled;
    /// <summary>
    /// Whole minutes of the configured duration including hours, paired with the seconds part: 210
    /// seconds gives 3 and 30, 3725 seconds gives 62 and 5.
    /// </summary>
    public int PresentationDurationMinutes => (int)configuredDuration.TotalMinutes;
    public int PresentationDurationSeconds => configuredDuration.Seconds;
    public double PresentationMusicVolume => MusicVolumeSlider.Value;
    public double PresentationDisplayScale => presentationDisplayScale;
    public double PresentationOverlayWidth => PresentationOverlayBaseWidth * presentationDisplayScale;
    public double PresentationOverlayDisplayHeight => PresentationOverlayBaseHeight * presentationDisplayScale;

    public ClassroomTimerWindow()
        : this(false)
    {
    }

    public ClassroomTimerWindow(bool usePresentationOverlay)
    {
        InitializeComponent();

        countdownTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(200)
        };
        countdownTimer.Tick += OnCountdownTimerTick;

        alarmTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(420)
        };
        alarmTimer.Tick += OnAlarmTimerTick;

        backgroundMusicPlayer.MediaEnded += OnBackgroundMusicEnded;
        backgroundMusicPlayer.MediaFailed += OnBackgroundMusicFailed;
        // Paste handlers are attached in code because pasting bypasses PreviewTextInput, which
        // only filters typed text.
        DataObject.AddPastingHandler(MinutesTextBox, OnNumberTextBoxPaste);
        DataObject.AddPastingHandler(SecondsTextBox, OnNumberTextBoxPaste);

        // Replaces the five-minute defaults with whatever the XAML puts in the text boxes, clamped
        // to the allowed range.
        configuredDuration = ReadDurationFromFields();
        remainingTime = configuredDuration;

        InitializeBackgroundMusic();
        InitializeAlarmSound();
        ApplyHighlightColor(selectedHighlightColor);
        UpdateMusicControl();
        UpdateAlarmControl();
        UpdateDisplay("Ready");
        if (usePresentationOverlay)
        {
            ApplyPresentationOverlayLayout();
        }
    }

    /// <summary>
    /// Collapses the header, controls and progress bar and their rows so only the time card fills
    /// the window, then sizes it from the current scale.
    /// </summary>
    private void ApplyPresentationOverlayLayout()
    {
        WindowState = WindowState.Normal;
        WindowStartupLocation = WindowStartupLocation.Manual;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        MinWidth = 220;
        // Transparency can only be switched on before the window is first shown, which is why this
        // layout runs from the constructor.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        TimerShell.Margin = new Thickness(0);
        TimerHeaderRow.Height = new GridLength(0);
        TimerHeaderSpacerRow.Height = new GridLength(0);
        TimerDisplayRow.Height = new GridLength(1, GridUnitType.Star);
        TimerFooterSpacerRow.Height = new GridLength(0);
        TimerControlsRow.Height = new GridLength(0);
        TimerHeaderGrid.Visibility = Visibility.Collapsed;
        TimerControlsGrid.Visibility = Visibility.Collapsed;
        TimerProgressBar.Visibility = Visibility.Collapsed;
        ApplyPresentationDisplayScale();
    }

    /// <summary>
    /// Ignored while running. Total seconds are clamped before use, so minutes 2 and seconds 90
    /// give 210 seconds and the fields are rewritten as 3 and 30; any pending alarm is cleared.
    /// </summary>
    public void SetPresentationDuration(int minutes, int seconds)
    {
        if (isRunning)
        {
            return;
        }

        int totalSeconds = Math.Clamp((minutes * 60) + seconds, MinTotalSeconds, MaxTotalSeconds);
        configuredDuration = TimeSpan.FromSeconds(totalSeconds);
        remainingTime = configuredDuration;
        StopAlarm();
        NormalizeDurationFields(configuredDuration);
        SetStartButtonIcon("Start");
        UpdateDisplay("Ready");
    }

    public void StartPresentationTimer()
    {
        StartTimer();
    }

    public void PausePresentationTimer()
    {
        PauseTimer();
    }

    public void ResetPresentationTimer()
    {
        ResetTimer();
    }

    /// <summary>
    /// Reuses the click handler so an external toggle gets the same state changes and
    /// PresentationStateChanged as the button.
    /// </summary>
    public void TogglePresentationMusic()
    {
        OnMusicToggleClick(this, new RoutedEventArgs());
    }

    public void TogglePresentationAlarm()
    {
        OnAlarmToggleClick(this, new RoutedEventArgs());
    }

    /// <summary>
    /// Clamped to the slider's own range; OnMusicVolumeChanged then passes the new value to the
    /// player.
    /// </summary>
    public void SetPresentationMusicVolume(double volume)
    {
        MusicVolumeSlider.Value = Math.Clamp(
            volume,
            MusicVolumeSlider.Minimum,
            MusicVolumeSlider.Maximum);
    }

    /// <summary>
    /// Clamped to 0.75 through 1.60; changes under 0.001 count as no change, so no relayout or
    /// event happens.
    /// </summary>
    public void SetPresentationDisplayScale(double scale)
    {
        double clamped = Math.Clamp(scale, 0.75, 1.60);
        if (Math.Abs(presentationDisplayScale - clamped) < 0.001)
        {
            return;
        }

        presentationDisplayScale = clamped;
        ApplyPresentationDisplayScale();
        PresentationStateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void ApplyPresentationDisplayScale()
    {
        // MinHeight and MaxHeight are released first so the old fixed height can't constrain the
        // new one, then all three are pinned to the new height to keep the overlay from being
        // resized.
        double overlayHeight = PresentationOverlayDisplayHeight;
        MinHeight = 0;
        MaxHeight = double.PositiveInfinity;
        Width = PresentationOverlayWidth;
        Height = overlayHeight;
        MinHeight = overlayHeight;
        MaxHeight = overlayHeight;
        // Padding, corners, viewbox height and font size all scale by the same factor, so the
        // overlay keeps its proportions.
        TimerShell.Padding = new Thickness(10 * presentationDisplayScale);
        TimerShell.CornerRadius = new CornerRadius(14 * presentationDisplayScale);
        TimerDisplayCard.Padding = new Thickness(
            16 * presentationDisplayScale,
            5 * presentationDisplayScale,
            16 * presentationDisplayScale,
            5 * presentationDisplayScale);
        TimerDisplayCard.CornerRadius = new CornerRadius(10 * presentationDisplayScale);
        TimerTimeViewbox.MaxHeight = 88 * presentationDisplayScale;
        TimeText.FontSize = 170 * presentationDisplayScale;
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnSettingsClick(object sender, RoutedEventArgs e)
    {
        SettingsPopup.IsOpen = !SettingsPopup.IsOpen;
        if (SettingsPopup.IsOpen)
        {
            ApplySettingsPopupContrast();
        }
    }

    private void OnSettingsPopupOpened(object? sender, EventArgs e)
    {
        ApplySettingsPopupContrast();
    }

    /// <summary>
    /// Forces white text on the three buttons and everything inside the popup. The second pass runs
    /// at Loaded priority, after the popup content has been laid out and its templates expanded, so
    /// elements created by that layout turn white too.
    /// </summary>
    private void ApplySettingsPopupContrast()
    {
        ApplyWhiteButtonText(SettingsButton, SettingsButtonLabel);
        ApplyWhiteButtonText(MusicToggleButton, MusicToggleButtonLabel);
        ApplyWhiteButtonText(AlarmToggleButton, AlarmToggleButtonLabel);

        if (SettingsPopup.Child is DependencyObject popupChild)
        {
            ForceWhiteText(popupChild);
        }

        Dispatcher.BeginInvoke(() =>
        {
            ApplyWhiteButtonText(SettingsButton, SettingsButtonLabel);
            ApplyWhiteButtonText(MusicToggleButton, MusicToggleButtonLabel);
            ApplyWhiteButtonText(AlarmToggleButton, AlarmToggleButtonLabel);
            if (SettingsPopup.Child is DependencyObject deferredPopupChild)
            {
                ForceWhiteText(deferredPopupChild);
            }
        }, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Sets both Foreground and the inherited TextElement.Foreground so content without its own
    /// foreground inherits white, and tags the label with the same marker string used on the popup
    /// text.
    /// </summary>
    private static void ApplyWhiteButtonText(Button button, TextBlock label)
    {
        button.Foreground = Brushes.White;
        button.SetValue(TextElement.ForegroundProperty, Brushes.White);
        label.Foreground = Brushes.White;
        label.Tag = "ThemePolishOptOut";
    }

    /// <summary>
    /// Depth-first walk over both the visual and logical trees from root; the visited set keeps
    /// nodes found in both trees, or reached twice, from being processed again.
    /// </summary>
    private static void ForceWhiteText(DependencyObject root)
    {
        var pending = new Stack<DependencyObject>();
        var visited = new HashSet<DependencyObject>();
        pending.Push(root);

        while (pending.Count > 0)
        {
            DependencyObject current = pending.Pop();
            if (!visited.Add(current))
            {
                continue;
            }

            if (current is TextBlock textBlock)
            {
                textBlock.Tag = "ThemePolishOptOut";
                textBlock.Foreground = Brushes.White;
            }
            else if (current is Button button)
            {
                button.Tag = "ThemePolishOptOut";
                button.Foreground = Brushes.White;
                button.SetValue(TextElement.ForegroundProperty, Brushes.White);
            }

            // GetChildrenCount throws for objects that aren't visuals; those are treated as having
            // no visual children while their logical children are still walked.
            int visualChildCount = 0;
            try
            {
                visualChildCount = VisualTreeHelper.GetChildrenCount(current);
            }
            catch
            {
                visualChildCount = 0;
            }

            // Pushed in reverse so the children are popped and processed in their natural order.
            for (int index = visualChildCount - 1; index >= 0; index--)
            {
                pending.Push(VisualTreeHelper.GetChild(current, index));
            }

            foreach (DependencyObject child in
                LogicalTreeHelper.GetChildren(current)
                    .OfType<DependencyObject>())
            {
                pending.Push(child);
            }
        }
    }

    /// <summary>
    /// Lets the window be dragged from any non-interactive area; ignored when maximized or when the
    /// press started inside a button, text box, slider or scroll bar.
    /// </summary>
    private void OnWindowDragMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState != MouseButtonState.Pressed ||
            WindowState == WindowState.Maximized ||
            IsInteractiveDragSource(e.OriginalSource))
        {
            return;
        }

        DragMove();
    }

    /// <summary>
    /// Walks up the visual tree from the clicked element, itself included, and returns true at the
    /// first interactive control found.
    /// </summary>
    private static bool IsInteractiveDragSource(object source)
    {
        for (DependencyObject? current = source as DependencyObject;
            current is not null;
            current = VisualTreeHelper.GetParent(current))
        {
            if (current is ButtonBase or TextBox or Slider or ScrollBar)
            {
                return true;
            }
        }

        return false;
    }

    private void OnStartClick(object sender, RoutedEventArgs e)
    {
        StartTimer();
    }

    private void OnPauseClick(object sender, RoutedEventArgs e)
    {
        PauseTimer();
    }

    private void OnResetClick(object sender, RoutedEventArgs e)
    {
        ResetTimer();
    }

    /// <summary>
    /// Re-reads the duration on each start. remainingTime is refilled only when it is zero or less,
    /// so resuming after a pause continues where it stopped, while a finished timer starts again at
    /// the full duration.
    /// </summary>
    private void StartTimer()
    {
        configuredDuration = ReadDurationFromFields();
        if (remainingTime <= TimeSpan.Zero)
        {
            remainingTime = configuredDuration;
        }

        // Clears any alarm left from finishing so the final-seconds alarm can fire again in this
        // run; if remaining time is already within four seconds it restarts a few lines later.
        StopAlarm();

        isRunning = true;
        lastTickUtc = DateTime.UtcNow;
        countdownTimer.Start();
        StartBackgroundMusic();
        StartAlarmIfWithinFinalSeconds();
        SetStartButtonIcon("Running");

        StartButton.IsEnabled = false;
        PauseButton.IsEnabled = true;
        UpdateDisplay("Running");
    }

    /// <summary>
    /// No-op when not running. Music is paused rather than stopped so resuming continues the track,
    /// while the alarm is fully stopped.
    /// </summary>
    private void PauseTimer()
    {
        if (!isRunning)
        {
            return;
        }

        countdownTimer.Stop();
        PauseBackgroundMusic();
        StopAlarm();
        isRunning = false;
        SetStartButtonIcon("Resume");

        StartButton.IsEnabled = true;
        PauseButton.IsEnabled = false;
        UpdateDisplay("Paused");
    }

    /// <summary>
    /// Unlike pause, stops and rewinds the music and rewrites the fields in normalized form before
    /// refilling remaining time.
    /// </summary>
    private void ResetTimer()
    {
        countdownTimer.Stop();
        StopBackgroundMusic();
        StopAlarm();
        configuredDuration = ReadDurationFromFields();
        NormalizeDurationFields(configuredDuration);
        remainingTime = configuredDuration;
        isRunning = false;
        SetStartButtonIcon("Start");

        StartButton.IsEnabled = true;
        PauseButton.IsEnabled = false;
        UpdateDisplay("Ready");
    }

    /// <summary>
    /// Example: if a tick arrives 230 ms after the last one, 230 ms is subtracted, not the 200 ms
    /// interval.
    /// </summary>
    private void OnCountdownTimerTick(object? sender, EventArgs e)
    {
        DateTime now = DateTime.UtcNow;
        TimeSpan elapsed = now - lastTickUtc;
        lastTickUtc = now;
        remainingTime -= elapsed;

        // FinishTimer does its own display update, so the normal one is skipped on the final tick.
        if (remainingTime <= TimeSpan.Zero)
        {
            FinishTimer();
            return;
        }

        StartAlarmIfWithinFinalSeconds();
        UpdateDisplay("Running");
    }

    /// <summary>
    /// Stops music and sets remaining time to exactly zero before UpdateDisplay; StartAlarm does
    /// nothing if the final-seconds alarm has already started.
    /// </summary>
    private void FinishTimer()
    {
        countdownTimer.Stop();
        StopBackgroundMusic();
        remainingTime = TimeSpan.Zero;
        isRunning = false;
        SetStartButtonIcon("Start");

        StartButton.IsEnabled = true;
        PauseButton.IsEnabled = false;
        UpdateDisplay("Time is up");
        StartAlarm();
    }

    /// <summary>
    /// Runs on each keystroke in either field. Edits during load or from NormalizeDurationFields
    /// are ignored, and an empty field is skipped so the user can clear it while typing; the
    /// lost-focus handler settles that case.
    /// </summary>
    private void OnDurationTextChanged(object sender, TextChangedEventArgs e)
    {
        if (isDurationFieldUpdateInProgress || !IsLoaded)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(MinutesTextBox.Text) ||
            string.IsNullOrWhiteSpace(SecondsTextBox.Text))
        {
            return;
        }

        // While running only the configured duration changes, which alters the progress bar's
        // total but not the countdown; UpdateDisplay clamps the percentage if remaining time
        // exceeds it.
        configuredDuration = ReadDurationFromFields();

        if (!isRunning)
        {
            StopAlarm();
            remainingTime = configuredDuration;
            SetStartButtonIcon("Start");
            UpdateDisplay("Ready");
        }
    }

    /// <summary>
    /// Rewrites both fields in normalized form: blank minutes and "75" seconds become 1 and 15, and
    /// two blank fields become 0 and 1 since the minimum is one second.
    /// </summary>
    private void OnDurationLostFocus(object sender, RoutedEventArgs e)
    {
        TimeSpan previousDuration = configuredDuration;
        configuredDuration = ReadDurationFromFields();
        NormalizeDurationFields(configuredDuration);

        // A paused timer keeps its remaining time unless the duration actually changed; a finished
        // timer is always refilled.
        if (!isRunning &&
            (configuredDuration != previousDuration || remainingTime <= TimeSpan.Zero))
        {
            remainingTime = configuredDuration;
            UpdateDisplay("Ready");
        }
    }

    /// <summary>
    /// Setting Handled stops any typed text that isn't all digits from reaching the box.
    /// </summary>
    private void OnNumberTextBoxPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        e.Handled = !IsDigitsOnly(e.Text);
    }

    /// <summary>
    /// Cancels the paste unless the clipboard holds text made only of digits, so pasted text can't
    /// bring signs, spaces or letters.
    /// </summary>
    private void OnNumberTextBoxPaste(object sender, DataObjectPastingEventArgs e)
    {
        if (!e.DataObject.GetDataPresent(DataFormats.Text) ||
            e.DataObject.GetData(DataFormats.Text) is not string pastedText ||
            !IsDigitsOnly(pastedText))
        {
            e.CancelCommand();
        }
    }

    private void OnSubtractMinuteClick(object sender, RoutedEventArgs e)
    {
        ChangeDurationBySeconds(-60);
    }

    private void OnAddMinuteClick(object sender, RoutedEventArgs e)
    {
        ChangeDurationBySeconds(60);
    }

    private void OnSubtractTenSecondsClick(object sender, RoutedEventArgs e)
    {
        ChangeDurationBySeconds(-10);
    }

    private void OnAddTenSecondsClick(object sender, RoutedEventArgs e)
    {
        ChangeDurationBySeconds(10);
    }

    private void OnHighlightColorClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.Tag is string highlightColor)
        {
            ApplyHighlightColor(highlightColor);
        }
    }

    /// <summary>
    /// Derives a darker and a lighter shade from the chosen color and applies them to buttons,
    /// borders, the progress bar and carets. An unparseable string falls back to the default rose
    /// color but is still stored as the selection.
    /// </summary>
    private void ApplyHighlightColor(string highlightColor)
    {
        selectedHighlightColor = highlightColor;
        Color accent = ParseColor(highlightColor, Color.FromRgb(180, 76, 121));
        // Example on the fallback red channel 180: toward black by 0.32 gives 122; toward white by
        // 0.48 gives 216.
        Color dark = Mix(accent, Colors.Black, 0.32);
        Color border = Mix(accent, Colors.White, 0.48);
        SolidColorBrush accentBrush = CreateBrush(accent);
        SolidColorBrush darkBrush = CreateBrush(dark);
        SolidColorBrush borderBrush = CreateBrush(border);

        TimerHeaderIconBorder.Background = accentBrush;
        TimerHeaderIconBorder.BorderBrush = borderBrush;
        SettingsButton.Background = darkBrush;
        SettingsButton.BorderBrush = borderBrush;
        StartButton.Background = accentBrush;
        StartButton.BorderBrush = borderBrush;
        MusicToggleButton.Background = darkBrush;
        MusicToggleButton.BorderBrush = borderBrush;
        TimerProgressBar.Foreground = accentBrush;
        MinutesTextBox.CaretBrush = accentBrush;
        SecondsTextBox.CaretBrush = accentBrush;
        UpdateHighlightSwatches();
    }

    /// <summary>
    /// Swatches are matched against the selection by Tag string ignoring case, so a tag written in
    /// lower case still matches.
    /// </summary>
    private void UpdateHighlightSwatches()
    {
        foreach (Button swatch in GetHighlightSwatchButtons())
        {
            bool selected = string.Equals(
                swatch.Tag as string,
                selectedHighlightColor,
                StringComparison.OrdinalIgnoreCase);
            swatch.BorderBrush = selected
                ? Brushes.White
                : CreateBrush(Color.FromArgb(102, 255, 255, 255));
            swatch.BorderThickness = new Thickness(selected ? 3 : 1.5);
            swatch.Opacity = selected ? 1 : 0.86;
        }
    }

    private IEnumerable<Button> GetHighlightSwatchButtons()
    {
        yield return RoseHighlightButton;
        yield return BlueHighlightButton;
        yield return GreenHighlightButton;
        yield return GoldHighlightButton;
        yield return VioletHighlightButton;
    }

    /// <summary>
    /// Steps from the values currently in the fields, not from configuredDuration, and clamps:
    /// subtracting a minute from 0:30 gives 1 second, not a negative time.
    /// </summary>
    private void ChangeDurationBySeconds(int seconds)
    {
        TimeSpan currentDuration = ReadDurationFromFields();
        int newTotalSeconds = Math.Clamp(
            (int)Math.Round(currentDuration.TotalSeconds) + seconds,
            MinTotalSeconds,
            MaxTotalSeconds);
        configuredDuration = TimeSpan.FromSeconds(newTotalSeconds);
        NormalizeDurationFields(configuredDuration);

        // While running the fields and configured duration change but the countdown doesn't.
        if (!isRunning)
        {
            StopAlarm();
            remainingTime = configuredDuration;
            SetStartButtonIcon("Start");
            UpdateDisplay("Ready");
        }
    }

    /// <summary>
    /// Only the tooltip changes, to the action name passed in.
    /// </summary>
    private void SetStartButtonIcon(string actionName)
    {
        StartButton.ToolTip = actionName;
    }

    /// <summary>
    /// Example: "7" and "75" give 495 seconds, which NormalizeDurationFields later shows as 8 and
    /// 15; two empty fields give 0, clamped to 1 second.
    /// </summary>
    private TimeSpan ReadDurationFromFields()
    {
        int minutes = ParseDurationPart(MinutesTextBox.Text);
        int seconds = ParseDurationPart(SecondsTextBox.Text);
        int totalSeconds = Math.Clamp(minutes * 60 + seconds, MinTotalSeconds, MaxTotalSeconds);

        return TimeSpan.FromSeconds(totalSeconds);
    }

    /// <summary>
    /// Rounds to whole seconds, clamps and splits into minutes and seconds; minutes can exceed 59,
    /// so 3725 seconds is written as 62 and 5.
    /// </summary>
    private void NormalizeDurationFields(TimeSpan duration)
    {
        int totalSeconds = Math.Clamp(
            (int)Math.Round(duration.TotalSeconds),
            MinTotalSeconds,
            MaxTotalSeconds);
        int minutes = totalSeconds / 60;
        int seconds = totalSeconds % 60;

        isDurationFieldUpdateInProgress = true;
        try
        {
            MinutesTextBox.Text = minutes.ToString(CultureInfo.InvariantCulture);
            SecondsTextBox.Text = seconds.ToString(CultureInfo.InvariantCulture);
        }
        finally
        {
            isDurationFieldUpdateInProgress = false;
        }
    }

    /// <summary>
    /// NumberStyles.None accepts only digits, so empty, signed, spaced or too-large text fails
    /// TryParse and counts as zero.
    /// </summary>
    private static int ParseDurationPart(string? text)
    {
        if (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out int value))
        {
            return 0;
        }

        return Math.Max(0, value);
    }

    /// <summary>
    /// Null or empty text returns false, so an empty paste is cancelled too.
    /// </summary>
    private static bool IsDigitsOnly(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        foreach (char value in text)
        {
            if (!char.IsDigit(value))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Sets the status text, time and progress, then notifies observers. Progress is the remaining
    /// share of the configured duration: 90 seconds left of 300 gives 30.
    /// </summary>
    private void UpdateDisplay(string status)
    {
        TimerStatusText.Text = status;
        TimeSpan displayTime = remainingTime <= TimeSpan.Zero ? TimeSpan.Zero : remainingTime;
        TimeText.Text = FormatTime(displayTime);
        TimerProgressBar.Value = configuredDuration.TotalSeconds <= 0
            ? 0
            : Math.Clamp(
                displayTime.TotalSeconds / configuredDuration.TotalSeconds * 100,
                0,
                100);

        PresentationStateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Hours appear only from one hour up: 90 seconds gives "01:30", 3725 seconds gives "1:02:05".
    /// </summary>
    private static string FormatTime(TimeSpan value)
    {
        if (value.TotalHours >= 1)
        {
            return $"{(int)value.TotalHours}:{value.Minutes:00}:{value.Seconds:00}";
        }

        return $"{value.Minutes:00}:{value.Seconds:00}";
    }

    /// <summary>
    /// A missing file or an exception while opening disables music for the window; otherwise the
    /// volume is set from the slider before opening.
    /// </summary>
    private void InitializeBackgroundMusic()
    {
        string musicPath = Path.Combine(AppContext.BaseDirectory, BackgroundMusicRelativePath);
        if (!File.Exists(musicPath))
        {
            DisableBackgroundMusic();
            return;
        }

        try
        {
            backgroundMusicPlayer.Volume = GetMusicVolume();
            backgroundMusicPlayer.Open(new Uri(musicPath, UriKind.Absolute));
            isBackgroundMusicAvailable = true;
            isBackgroundMusicOpen = true;
        }
        catch
        {
            DisableBackgroundMusic();
        }
    }

    /// <summary>
    /// Availability is checked again after reopening because InitializeBackgroundMusic may have
    /// disabled it.
    /// </summary>
    private void StartBackgroundMusic()
    {
        if (!isMusicEnabled || !isBackgroundMusicAvailable)
        {
            return;
        }

        if (!isBackgroundMusicOpen)
        {
            InitializeBackgroundMusic();
        }

        if (!isBackgroundMusicAvailable)
        {
            return;
        }

        backgroundMusicPlayer.Volume = GetMusicVolume();
        backgroundMusicPlayer.Play();
    }

    private void PauseBackgroundMusic()
    {
        if (isBackgroundMusicAvailable)
        {
            backgroundMusicPlayer.Pause();
        }
    }

    /// <summary>
    /// Rewinds so the next run plays the track from the beginning.
    /// </summary>
    private void StopBackgroundMusic()
    {
        if (!isBackgroundMusicAvailable)
        {
            return;
        }

        backgroundMusicPlayer.Stop();
        backgroundMusicPlayer.Position = TimeSpan.Zero;
    }

    /// <summary>
    /// Turning music on plays it only if the timer is running; turning it off stops and rewinds it.
    /// </summary>
    private void OnMusicToggleClick(object sender, RoutedEventArgs e)
    {
        isMusicEnabled = !isMusicEnabled;
        UpdateMusicControl();

        if (!isMusicEnabled)
        {
            StopBackgroundMusic();
            return;
        }

        if (isRunning)
        {
            StartBackgroundMusic();
        }
    }

    private void OnMusicVolumeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (backgroundMusicPlayer is not null)
        {
            backgroundMusicPlayer.Volume = GetMusicVolume();
        }
    }

    /// <summary>
    /// Loops the track by rewinding and replaying, but only while running with music on and
    /// available.
    /// </summary>
    private void OnBackgroundMusicEnded(object? sender, EventArgs e)
    {
        if (!isRunning || !isMusicEnabled || !isBackgroundMusicAvailable)
        {
            return;
        }

        backgroundMusicPlayer.Position = TimeSpan.Zero;
        backgroundMusicPlayer.Play();
    }

    /// <summary>
    /// MediaPlayer reports load and playback errors through this event rather than by throwing from
    /// Open, so failures after opening also disable music.
    /// </summary>
    private void OnBackgroundMusicFailed(object? sender, ExceptionEventArgs e)
    {
        DisableBackgroundMusic();
    }

    /// <summary>
    /// Turns music off and disables both music controls; nothing in this window enables them again
    /// afterwards.
    /// </summary>
    private void DisableBackgroundMusic()
    {
        isBackgroundMusicAvailable = false;
        isBackgroundMusicOpen = false;
        isMusicEnabled = false;
        MusicToggleButton.IsEnabled = false;
        MusicVolumeSlider.IsEnabled = false;
        UpdateMusicControl();
    }

    /// <summary>
    /// The slider value is read as a percentage: 40 becomes 0.4, the range MediaPlayer.Volume uses.
    /// </summary>
    private double GetMusicVolume()
    {
        return Math.Clamp(MusicVolumeSlider.Value / 100, 0, 1);
    }

    private void UpdateMusicControl()
    {
        MusicToggleButtonLabel.Text = isMusicEnabled ? "Music On" : "Music Off";
        PresentationStateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Enabling while running inside the final four seconds starts the alarm at once; disabling
    /// stops any alarm in progress.
    /// </summary>
    private void OnAlarmToggleClick(object sender, RoutedEventArgs e)
    {
        isAlarmEnabled = !isAlarmEnabled;

        if (!isAlarmEnabled)
        {
            StopAlarm();
        }
        else if (isRunning)
        {
            StartAlarmIfWithinFinalSeconds();
        }

        UpdateAlarmControl();
    }

    private void StartAlarmIfWithinFinalSeconds()
    {
        if (remainingTime <= AlarmLeadTime)
        {
            StartAlarm();
        }
    }

    /// <summary>
    /// Runs once per arming: the flag blocks repeats until StopAlarm clears it. Stops the music,
    /// then prefers the WAV file and falls back to beeps only if it can't be played.
    /// </summary>
    private void StartAlarm()
    {
        if (hasFinalAlarmStarted || !isAlarmEnabled)
        {
            return;
        }

        hasFinalAlarmStarted = true;
        StopBackgroundMusic();

        if (PlayAlarmSound())
        {
            return;
        }

        // Eight beeps: one now, then one per 420 ms tick until the count reaches zero and
        // PlayAlarmBeep stops the timer.
        alarmBeepsRemaining = AlarmBeepCount;
        PlayAlarmBeep();
        alarmTimer.Start();
    }

    /// <summary>
    /// Clearing hasFinalAlarmStarted re-arms the alarm; exceptions from stopping the sound player
    /// are ignored.
    /// </summary>
    private void StopAlarm()
    {
        alarmTimer.Stop();
        alarmBeepsRemaining = 0;
        hasFinalAlarmStarted = false;
        try
        {
            alarmSoundPlayer.Stop();
        }
        catch
        {
        }
    }

    private void OnAlarmTimerTick(object? sender, EventArgs e)
    {
        PlayAlarmBeep();
    }

    /// <summary>
    /// Stops the timer once no beeps are left; errors from the system sound are swallowed so the
    /// countdown still ends normally.
    /// </summary>
    private void PlayAlarmBeep()
    {
        if (alarmBeepsRemaining <= 0)
        {
            alarmTimer.Stop();
            return;
        }

        alarmBeepsRemaining--;
        try
        {
            SystemSounds.Exclamation.Play();
        }
        catch
        {
        }

        if (alarmBeepsRemaining == 0)
        {
            alarmTimer.Stop();
        }
    }

    /// <summary>
    /// Loads the WAV in the background; a missing path or an exception leaves the alarm on system
    /// beeps.
    /// </summary>
    private void InitializeAlarmSound()
    {
        string alarmPath = Path.Combine(AppContext.BaseDirectory, AlarmSoundRelativePath);
        if (!File.Exists(alarmPath))
        {
            isAlarmSoundAvailable = false;
            return;
        }

        try
        {
            alarmSoundPlayer.SoundLocation = alarmPath;
            alarmSoundPlayer.LoadAsync();
            isAlarmSoundAvailable = true;
        }
        catch
        {
            isAlarmSoundAvailable = false;
        }
    }

    /// <summary>
    /// Returns true when the file started playing; a failure marks the sound unavailable so later
    /// alarms go straight to beeps.
    /// </summary>
    private bool PlayAlarmSound()
    {
        if (!isAlarmSoundAvailable)
        {
            return false;
        }

        try
        {
            alarmSoundPlayer.Stop();
            alarmSoundPlayer.Play();
            return true;
        }
        catch
        {
            isAlarmSoundAvailable = false;
            return false;
        }
    }

    private void UpdateAlarmControl()
    {
        AlarmToggleButtonLabel.Text = isAlarmEnabled ? "Alarm On" : "Alarm Off";
        PresentationStateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A frozen brush can't be changed afterwards and can be shared by many elements.
    /// </summary>
    private static SolidColorBrush CreateBrush(Color color)
    {
        SolidColorBrush brush = new(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Accepts anything ColorConverter understands, such as hex strings or named colors; invalid
    /// input returns the fallback.
    /// </summary>
    private static Color ParseColor(string color, Color fallback)
    {
        try
        {
            if (ColorConverter.ConvertFromString(color) is Color parsed)
            {
                return parsed;
            }
        }
        catch
        {
        }

        return fallback;
    }

    private static Color Mix(Color from, Color to, double amount)
    {
        return Color.FromArgb(
            from.A,
            MixChannel(from.R, to.R, amount),
            MixChannel(from.G, to.G, amount),
            MixChannel(from.B, to.B, amount));
    }

    /// <summary>
    /// Linear interpolation rounded and clamped to a byte: amount 0 keeps from, 1 gives to; Mix
    /// keeps the original alpha.
    /// </summary>
    private static byte MixChannel(byte from, byte to, double amount)
    {
        return (byte)Math.Clamp(Math.Round(from + ((to - from) * amount)), 0, 255);
    }

    /// <summary>
    /// Stops both timers and both players and detaches the media handlers before the base close
    /// handling.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        countdownTimer.Stop();
        alarmTimer.Stop();
        alarmSoundPlayer.Stop();
        alarmSoundPlayer.Dispose();
        backgroundMusicPlayer.MediaEnded -= OnBackgroundMusicEnded;
        backgroundMusicPlayer.MediaFailed -= OnBackgroundMusicFailed;
        backgroundMusicPlayer.Stop();
        backgroundMusicPlayer.Close();
        base.OnClosed(e);
    }
}
