/*
 * Runs a classroom countdown whose duration comes from the minutes and seconds fields, clamped to
 * 1–35999 seconds, through the Ready, Running, Paused and "Time is up" states. A 200 ms dispatcher
 * tick subtracts the measured wall-clock time from the remaining time, refreshes the display, and
 * starts the alarm in the last four seconds. The alarm plays a WAV file or falls back to a series
 * of system beeps. Looping background music plays only while the timer runs. In overlay mode the
 * header and controls collapse, and another component drives the window through the Presentation
 * members and listens for PresentationStateChanged.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.IO;
using System.Media;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace CyreDor.UI.Views;

public partial class ClassroomTimerWindow : Window
{
    /// <summary>
    /// The alarm starts once the remaining time is at or below this value. The check runs on start,
    /// on each tick and when the alarm is re-enabled while running.
    /// </summary>
    private static readonly TimeSpan AlarmLeadTime = TimeSpan.FromSeconds(4);
    /// <summary>
    /// Both audio paths are resolved against AppContext.BaseDirectory. If the music file is
    /// missing, music is disabled; if the alarm file is missing, the alarm falls back to system
    /// beeps.
    /// </summary>
    private const string BackgroundMusicRelativePath = @"Assets\audio\timer-for-quiz-loop.wav";
    private const string AlarmSoundRelativePath = @"Assets\audio\time-countdown.wav";
    private const int MinTotalSeconds = 1;
    /// <summary>
    /// 35999 seconds is 9:59:59. Every duration written to configuredDuration is clamped to this
    /// range.
    /// </summary>
    private const int MaxTotalSeconds = 35999;
    /// <summary>
    /// The first beep plays at once and the rest follow on 420 ms alarm ticks, so eight beeps span
    /// about 2.9 seconds.
    /// </summary>
    private const int AlarmBeepCount = 8;
    /// <summary>
    /// Compared case-insensitively with each swatch's Tag to mark the selected swatch. ParseColor's
    /// fallback, RGB 30,142,140, is the same color.
    /// </summary>
    private const string DefaultHighlightColor = "#1E8E8C";
    private const double PresentationOverlayBaseWidth = 400;
    /// <summary>
    /// Multiplied by presentationDisplayScale (0.75–1.60). At 1.60 the overlay is 640 by 185.6.
    /// </summary>
    private const double PresentationOverlayBaseHeight = 116;

    /// <summary>
    /// Ticks only trigger a refresh. The countdown subtracts the real elapsed time, so late ticks
    /// never slow the timer down.
    /// </summary>
    private readonly DispatcherTimer countdownTimer;
    private readonly DispatcherTimer alarmTimer;
    private readonly MediaPlayer backgroundMusicPlayer = new();
    private readonly SoundPlayer alarmSoundPlayer = new();
    private readonly bool useLightTheme;
    /// <summary>
    /// Set while NormalizeDurationFields writes the text boxes, so OnDurationTextChanged ignores
    /// its own programmatic edits.
    /// </summary>
    private bool isDurationFieldUpdateInProgress;
    private string selectedHighlightColor = DefaultHighlightColor;
    private bool isRunning;
    private bool isMusicEnabled = true;
    /// <summary>
    /// isBackgroundMusicAvailable says a music file was opened and has not failed.
    /// isBackgroundMusicOpen tracks whether the player currently holds that file.
    /// </summary>
    private bool isBackgroundMusicAvailable;
    private bool isBackgroundMusicOpen;
    private bool isAlarmEnabled = true;
    private bool isAlarmSoundAvailable;
    /// <summary>
    /// Latches the alarm so that ticks in the final seconds do not restart it. Only StopAlarm
    /// clears it.
    /// </summary>
    private bool hasFinalAlarmStarted;
    private int alarmBeepsRemaining;
    /// <summary>
    /// configuredDuration is the full length and remainingTime is what is left. Their ratio drives
    /// the progress bar.
    /// </summary>
    private TimeSpan configuredDuration = TimeSpan.FromMinutes(5);
    private TimeSpan remainingTime = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Reset in StartTimer so that time spent paused is never subtracted.
    /// </summary>
    private DateTime lastTickUtc;
    private double presentationDisplayScale = 1;

    internal ResourceDictionary Palette { get; }

    public event EventHandler? PresentationStateChanged;

    /// <summary>
    /// Negative remaining time shows as zero.
    /// </summary>
    public string PresentationDisplayTime => FormatTime(remainingTime <= TimeSpan.Zero ? TimeSpan.Zero : remainingTime);

    public string PresentationStatus => TimerStatusText.Text;

    public bool IsPresentationTimerRunning => isRunning;

    public bool IsPresentationMusicEnabled => isMusicEnabled;

    public bool IsPresentationMusicAvailable => isBackgroundMusicAvailable;

    public bool IsPresentationAlarmEnabled => isAlarmEnabled;

    /// <summary>
    /// Whole minutes, which can exceed 59. For example, 3700 s gives 61 minutes and
    /// PresentationDurationSeconds gives 40.
    /// </summary>
    public int PresentationDurationMinutes => (int)configuredDuration.TotalMinutes;

    public int PresentationDurationSeconds => configuredDuration.Seconds;

    /// <summary>
    /// The raw slider value. GetMusicVolume divides it by 100 to get the player volume.
    /// </summary>
    public double PresentationMusicVolume => MusicVolumeSlider.Value;

    public double PresentationDisplayScale => presentationDisplayScale;

    public double PresentationOverlayWidth => PresentationOverlayBaseWidth * presentationDisplayScale;

    public double PresentationOverlayDisplayHeight => PresentationOverlayBaseHeight * presentationDisplayScale;

    public ClassroomTimerWindow() : this(false)
    {
    }

    /// <summary>
    /// Construction order matters: controls exist after InitializeComponent, the duration is read
    /// from their initial text, the audio setup may disable controls, and the overlay layout comes
    /// last because it sets AllowsTransparency, which WPF accepts only before the window is shown.
    /// </summary>
    public ClassroomTimerWindow(bool usePresentationOverlay)
    {
        InitializeComponent();

        useLightTheme = string.Equals(App.CurrentThemeMode, "Light Mode", StringComparison.OrdinalIgnoreCase);
        var paletteFileName = useLightTheme ? "Light" : "Dark";
        Palette = new ResourceDictionary
        {
            Source = new Uri($"/CyreDor.UI;component/Views/ClassroomTimer{paletteFileName}Palette.xaml", UriKind.Relative)
        };
        // Also kept in Palette so that UpdateHighlightSwatches can fetch the swatch border brushes
        // by key.
        Resources.MergedDictionaries.Add(Palette);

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

        // PreviewTextInput does not see pasted text, so paste is filtered separately.
        DataObject.AddPastingHandler(MinutesTextBox, OnNumberTextBoxPaste);
        DataObject.AddPastingHandler(SecondsTextBox, OnNumberTextBoxPaste);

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
    /// Collapses every grid row except the display row, which takes all the height. This leaves
    /// only the time card on a transparent, borderless-looking window.
    /// </summary>
    private void ApplyPresentationOverlayLayout()
    {
        WindowState = WindowState.Normal;
        WindowStartupLocation = WindowStartupLocation.Manual;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        MinWidth = 220;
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
    /// Ignored while running. Examples: (0, 0) becomes 1 s, (2, 75) becomes 195 s and shows as
    /// 3:15.
    /// </summary>
    public void SetPresentationDuration(int minutes, int seconds)
    {
        if (isRunning)
        {
            return;
        }

        var totalSeconds = Math.Clamp(minutes * 60 + seconds, MinTotalSeconds, MaxTotalSeconds);
        configuredDuration = TimeSpan.FromSeconds(totalSeconds);
        remainingTime = configuredDuration;
        // Clears the alarm latch, so a new run can sound the alarm again.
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
    /// Reuses the click handlers, which do not read their sender or arguments.
    /// </summary>
    public void TogglePresentationMusic()
    {
        OnMusicToggleClick(this, new RoutedEventArgs());
    }

    public void TogglePresentationAlarm()
    {
        OnAlarmToggleClick(this, new RoutedEventArgs());
    }

    public void SetPresentationMusicVolume(double volume)
    {
        MusicVolumeSlider.Value = Math.Clamp(volume, MusicVolumeSlider.Minimum, MusicVolumeSlider.Maximum);
    }

    /// <summary>
    /// Scale is clamped to 0.75–1.60. Changes under 0.001 are ignored, so the event fires only on a
    /// real change.
    /// </summary>
    public void SetPresentationDisplayScale(double scale)
    {
        var boundedScale = Math.Clamp(scale, 0.75, 1.60);
        if (Math.Abs(presentationDisplayScale - boundedScale) < 0.001)
        {
            return;
        }

        presentationDisplayScale = boundedScale;
        ApplyPresentationDisplayScale();
        PresentationStateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The height limits are cleared before the new height is set so the old limits cannot hold the
    /// window at its previous size. Setting both limits to the new height then pins it there.
    /// </summary>
    private void ApplyPresentationDisplayScale()
    {
        var overlayHeight = PresentationOverlayDisplayHeight;
        MinHeight = 0;
        MaxHeight = double.PositiveInfinity;
        Width = PresentationOverlayWidth;
        Height = overlayHeight;
        MinHeight = overlayHeight;
        MaxHeight = overlayHeight;
        TimerShell.Padding = new Thickness(10 * presentationDisplayScale);
        TimerShell.CornerRadius = new CornerRadius(14 * presentationDisplayScale);
        TimerDisplayCard.Padding = new Thickness(
            16 * presentationDisplayScale,
            5 * presentationDisplayScale,
            16 * presentationDisplayScale,
            5 * presentationDisplayScale);
        TimerDisplayCard.CornerRadius = new CornerRadius(10 * presentationDisplayScale);
        // The viewbox height caps how large the font size renders. At scale 1.5 the font is 255
        // and the cap is 132.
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
    }

    /// <summary>
    /// Drags only on a pressed left button, only when the window is not maximized, and only when
    /// the press did not start inside an interactive control.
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
    /// Walks up the visual tree from the hit element. Clicking a TextBlock inside a button, for
    /// example, reaches a ButtonBase ancestor and returns true.
    /// </summary>
    private static bool IsInteractiveDragSource(object? source)
    {
        for (var current = source as DependencyObject; current is not null; current = VisualTreeHelper.GetParent(current))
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
    /// The fields are re-read on every start. The remaining time is replaced only when it has run
    /// out, so a paused run resumes where it left off.
    /// </summary>
    private void StartTimer()
    {
        configuredDuration = ReadDurationFromFields();
        if (remainingTime <= TimeSpan.Zero)
        {
            remainingTime = configuredDuration;
        }

        // Clears the latch before starting. Resuming with four seconds or less left therefore
        // sounds the alarm again straight away.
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
    /// Worked example: a tick arriving 450 ms after the previous one subtracts 450 ms, not the
    /// nominal 200 ms.
    /// </summary>
    private void OnCountdownTimerTick(object? sender, EventArgs e)
    {
        var nowUtc = DateTime.UtcNow;
        var elapsed = nowUtc - lastTickUtc;
        lastTickUtc = nowUtc;
        remainingTime -= elapsed;

        if (remainingTime <= TimeSpan.Zero)
        {
            FinishTimer();
            return;
        }

        StartAlarmIfWithinFinalSeconds();
        UpdateDisplay("Running");
    }

    /// <summary>
    /// If the alarm already started in the final seconds, the latch makes StartAlarm do nothing, so
    /// the sound is not restarted at zero.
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
    /// Skips programmatic writes, events raised before the window has loaded, and a field that is
    /// momentarily blank while being retyped. While running, only configuredDuration changes, so
    /// the progress ratio shifts but the time left does not.
    /// </summary>
    private void OnDurationTextChanged(object sender, TextChangedEventArgs e)
    {
        if (isDurationFieldUpdateInProgress || !IsLoaded || string.IsNullOrWhiteSpace(MinutesTextBox.Text) || string.IsNullOrWhiteSpace(SecondsTextBox.Text))
        {
            return;
        }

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
    /// Normalizes the fields when focus leaves them. For example, minutes "0" and seconds "75"
    /// become 1 and 15.
    /// </summary>
    private void OnDurationLostFocus(object sender, RoutedEventArgs e)
    {
        var previousDuration = configuredDuration;
        configuredDuration = ReadDurationFromFields();
        NormalizeDurationFields(configuredDuration);

        // A paused run keeps its time left unless the duration was changed.
        if (!isRunning && (configuredDuration != previousDuration || remainingTime <= TimeSpan.Zero))
        {
            remainingTime = configuredDuration;
            UpdateDisplay("Ready");
        }
    }

    /// <summary>
    /// Non-digit keystrokes are swallowed by marking the event handled.
    /// </summary>
    private void OnNumberTextBoxPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        e.Handled = !IsDigitsOnly(e.Text);
    }

    /// <summary>
    /// A paste goes through only when it is text made entirely of digits. Anything else, including
    /// an empty string, is cancelled.
    /// </summary>
    private void OnNumberTextBoxPaste(object sender, DataObjectPastingEventArgs e)
    {
        if (e.DataObject.GetDataPresent(DataFormats.Text))
        {
            var text = e.DataObject.GetData(DataFormats.Text) as string;
            if (text is not null && IsDigitsOnly(text))
            {
                return;
            }
        }

        e.CancelCommand();
    }
    /// <summary>
    /// Each step button adjusts the duration through ChangeDurationBySeconds, which clamps the
    /// result and rewrites both fields.
    /// </summary>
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
        if (sender is Button button && button.Tag is string color)
        {
            ApplyHighlightColor(color);
        }
    }

    /// <summary>
    /// In dark mode the start button uses the chosen color as is. With #1E8E8C, the music button
    /// mixes 32% toward black and gives RGB 20,97,95.
    /// </summary>
    private void ApplyHighlightColor(string highlightColor)
    {
        selectedHighlightColor = highlightColor;

        var selected = ParseColor(highlightColor, Color.FromRgb(30, 142, 140));
        var musicButtonColor = Mix(selected, Colors.Black, useLightTheme ? 0.40 : 0.32);
        var startButtonColor = useLightTheme ? Mix(selected, Colors.Black, 0.34) : selected;
        var selectedBrush = CreateBrush(startButtonColor);
        var selectedButtonBrush = CreateBrush(musicButtonColor);

        StartButton.Background = selectedBrush;
        StartButton.BorderBrush = selectedBrush;
        MusicToggleButton.Background = selectedButtonBrush;
        MusicToggleButton.BorderBrush = selectedButtonBrush;
        TimerProgressBar.Foreground = selectedBrush;
        MinutesTextBox.CaretBrush = selectedBrush;
        SecondsTextBox.CaretBrush = selectedBrush;
        UpdateHighlightSwatches();
    }

    private void UpdateHighlightSwatches()
    {
        foreach (var swatch in GetHighlightSwatchButtons())
        {
            // Selection matches on the Tag string rather than the parsed color, so "#1e8e8c" and
            // "#1E8E8C" both match.
            var isSelected = string.Equals(swatch.Tag as string, selectedHighlightColor, StringComparison.OrdinalIgnoreCase);
            swatch.BorderBrush = isSelected ? (Brush)Palette["TimerSwatchSelectedBrush"] : (Brush)Palette["TimerSwatchBorderBrush"];
            swatch.BorderThickness = new Thickness(isSelected ? 3 : 1.5);
            swatch.Opacity = isSelected ? 1.0 : 0.86;
        }
    }

    /// <summary>
    /// The fixed set of six swatch buttons updated by UpdateHighlightSwatches.
    /// </summary>
    private IEnumerable<Button> GetHighlightSwatchButtons()
    {
        yield return TealHighlightButton;
        yield return RoseHighlightButton;
        yield return BlueHighlightButton;
        yield return GreenHighlightButton;
        yield return GoldHighlightButton;
        yield return VioletHighlightButton;
    }

    /// <summary>
    /// The current duration is read from the fields rather than configuredDuration. Example: 0:05
    /// minus 10 gives -5, clamped to 1, and the fields show 0 and 1. While running, only the fields
    /// and configuredDuration change.
    /// </summary>
    private void ChangeDurationBySeconds(int seconds)
    {
        var current = ReadDurationFromFields();
        var updatedSeconds = Math.Clamp((int)Math.Round(current.TotalSeconds) + seconds, MinTotalSeconds, MaxTotalSeconds);
        configuredDuration = TimeSpan.FromSeconds(updatedSeconds);
        NormalizeDurationFields(configuredDuration);

        if (!isRunning)
        {
            StopAlarm();
            remainingTime = configuredDuration;
            SetStartButtonIcon("Start");
            UpdateDisplay("Ready");
        }
    }

    private void SetStartButtonIcon(string actionName)
    {
        StartButton.ToolTip = actionName;
        StartButtonLabel.Text = actionName;
    }

    /// <summary>
    /// A blank or unparsable part counts as zero. Minutes "2" and seconds "90" give 210 s.
    /// </summary>
    private TimeSpan ReadDurationFromFields()
    {
        var minutes = ParseDurationPart(MinutesTextBox.Text);
        var seconds = ParseDurationPart(SecondsTextBox.Text);
        var totalSeconds = Math.Clamp(minutes * 60 + seconds, MinTotalSeconds, MaxTotalSeconds);
        return TimeSpan.FromSeconds(totalSeconds);
    }

    private void NormalizeDurationFields(TimeSpan duration)
    {
        var totalSeconds = Math.Clamp((int)Math.Round(duration.TotalSeconds), MinTotalSeconds, MaxTotalSeconds);
        var minutes = totalSeconds / 60;
        var seconds = totalSeconds % 60;
        // Cleared in finally, so the guard cannot stay set if a text write throws.
        isDurationFieldUpdateInProgress = true;
        try
        {
            MinutesTextBox.Text = minutes.ToString(System.Globalization.CultureInfo.InvariantCulture);
            SecondsTextBox.Text = seconds.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        finally
        {
            isDurationFieldUpdateInProgress = false;
        }
    }

    /// <summary>
    /// NumberStyles.None rejects signs, spaces and separators. Such input, and any overflow, parses
    /// as 0.
    /// </summary>
    private static int ParseDurationPart(string? text)
    {
        if (!int.TryParse(text, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var value))
        {
            return 0;
        }

        return Math.Max(0, value);
    }

    private static bool IsDigitsOnly(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        foreach (var character in text)
        {
            if (!char.IsDigit(character))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Also raises PresentationStateChanged. Example progress: 90 s left of 120 gives 75.
    /// </summary>
    private void UpdateDisplay(string status)
    {
        TimerStatusText.Text = status;

        var displayTime = remainingTime <= TimeSpan.Zero ? TimeSpan.Zero : remainingTime;
        TimeText.Text = FormatTime(displayTime);

        TimerProgressBar.Value = configuredDuration.TotalSeconds <= 0
            ? 0
            : Math.Clamp((displayTime.TotalSeconds / configuredDuration.TotalSeconds) * 100.0, 0, 100);

        PresentationStateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Fractional seconds are dropped, so 4.9 s shows 00:04. Examples: 605 s shows "10:05" and 3725
    /// s shows "1:02:05".
    /// </summary>
    private static string FormatTime(TimeSpan value)
    {
        return value.TotalHours >= 1
            ? $"{(int)value.TotalHours}:{value.Minutes:00}:{value.Seconds:00}"
            : $"{value.Minutes:00}:{value.Seconds:00}";
    }

    /// <summary>
    /// Loading the file is asynchronous, so a bad file may surface later through MediaFailed rather
    /// than this catch.
    /// </summary>
    private void InitializeBackgroundMusic()
    {
        var musicFilePath = Path.Combine(AppContext.BaseDirectory, BackgroundMusicRelativePath);
        if (!File.Exists(musicFilePath))
        {
            DisableBackgroundMusic();
            return;
        }

        try
        {
            backgroundMusicPlayer.Volume = GetMusicVolume();
            backgroundMusicPlayer.Open(new Uri(musicFilePath, UriKind.Absolute));
            isBackgroundMusicAvailable = true;
            isBackgroundMusicOpen = true;
        }
        catch
        {
            DisableBackgroundMusic();
        }
    }

    private void StartBackgroundMusic()
    {
        if (!isMusicEnabled || !isBackgroundMusicAvailable)
        {
            return;
        }

        // The player is reopened if it no longer holds the file.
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
    /// Rewinds after stopping so the next start plays from the beginning. Pausing, by contrast,
    /// keeps the position.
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
    /// Disabling music stops and rewinds it. Enabling it restarts playback only while the timer
    /// runs.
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
    /// Loops the track by rewinding and playing again, but only while running with music on.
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

    private void OnBackgroundMusicFailed(object? sender, ExceptionEventArgs e)
    {
        DisableBackgroundMusic();
    }

    /// <summary>
    /// Disables the toggle and slider, so music stays off for the rest of this window's life.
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
    /// Maps the slider value to the player's 0–1 range. For example, 35 becomes 0.35.
    /// </summary>
    private double GetMusicVolume()
    {
        return Math.Clamp(MusicVolumeSlider.Value / 100.0, 0, 1);
    }

    private void UpdateMusicControl()
    {
        MusicToggleButtonLabel.Text = isMusicEnabled ? "Music On" : "Music Off";
        PresentationStateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Re-enabling while running checks the remaining time at once, without waiting for the next
    /// tick.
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
    /// Stops the music before the alarm. Uses the WAV file when PlayAlarmSound succeeds, otherwise
    /// beeps.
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

        alarmBeepsRemaining = AlarmBeepCount;
        PlayAlarmBeep();
        alarmTimer.Start();
    }

    /// <summary>
    /// Also clears the latch. A failure while stopping the player is ignored.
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
    /// Counts down before playing. The timer stops as soon as the count reaches zero, so it never
    /// fires an empty tick.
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
    /// The file is marked available as soon as loading begins. A later playback failure is caught
    /// by PlayAlarmSound, which then returns false.
    /// </summary>
    private void InitializeAlarmSound()
    {
        var alarmFilePath = Path.Combine(AppContext.BaseDirectory, AlarmSoundRelativePath);
        if (!File.Exists(alarmFilePath))
        {
            isAlarmSoundAvailable = false;
            return;
        }

        try
        {
            alarmSoundPlayer.SoundLocation = alarmFilePath;
            alarmSoundPlayer.LoadAsync();
            isAlarmSoundAvailable = true;
        }
        catch
        {
            isAlarmSoundAvailable = false;
        }
    }

    /// <summary>
    /// Stops first so a repeated call restarts the sound from the beginning. On failure the file is
    /// marked unavailable and the caller beeps instead.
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
    /// A frozen brush can no longer be changed and can be shared between the controls that use it.
    /// </summary>
    private static SolidColorBrush CreateBrush(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Used when a swatch Tag is not a color string WPF can parse.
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

    /// <summary>
    /// Blends each RGB channel linearly and keeps the source alpha. An amount of 0 returns the
    /// source color and 1 returns the target.
    /// </summary>
    private static Color Mix(Color from, Color to, double amount)
    {
        return Color.FromArgb(
            from.A,
            MixChannel(from.R, to.R, amount),
            MixChannel(from.G, to.G, amount),
            MixChannel(from.B, to.B, amount));
    }

    /// <summary>
    /// Example: from 142 to 0 at 0.32 gives 96.56, rounded to 97.
    /// </summary>
    private static byte MixChannel(byte from, byte to, double amount)
    {
        return (byte)Math.Clamp(Math.Round(from + ((to - from) * amount)), 0, 255);
    }

    /// <summary>
    /// Stops both timers and both players and detaches the media handlers before closing the
    /// player, so no late media event reaches this window.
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
