/*
 * Shows one learner per slide with name, points and incomplete tasks, advancing every two seconds
 * and looping a background track while the window is open. PointSlideItem cleans its task list
 * once at construction, so rendering can use it as it stands. The window keeps a current index, a
 * DispatcherTimer and a MediaPlayer. Its public methods let another window drive navigation,
 * playback, music and content visibility when the built-in controls are hidden. Most visible
 * changes raise PresentationStateChanged so that controller can refresh its own labels, and
 * closing stops the timer and releases the player.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using CyreDor.Application.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyreDor.UI.Views;

public sealed class PointSlideItem
{
    /// <summary>
    /// Each task is trimmed (a null entry counts as empty), blank entries are dropped and
    /// case-insensitive duplicates keep their first occurrence; a null list gives an empty one.
    /// Example: [" Essay", "essay ", null, "Quiz"] becomes ["Essay", "Quiz"].
    /// </summary>
    public PointSlideItem(
        string name,
        int points,
        IReadOnlyList<string>? incompleteTasks = null
    )
    {
        Name = name;
        Points = points;
        IncompleteTasks = incompleteTasks?
            .Select(task => (task ?? string.Empty).Trim())
            .Where(task => !string.IsNullOrWhiteSpace(task))
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .ToList() ?? new List<string>();
    }

    public string Name { get; }

    public int Points { get; }

    public IReadOnlyList<string> IncompleteTasks { get; }
}

public partial class ClassPointSlideshowWindow : Window
{
    /// <summary>
    /// Resolved against AppContext.BaseDirectory and used only when the music service returns no
    /// uploaded path.
    /// </summary>
    private const string BackgroundMusicRelativePath = @"Assets\audio\point-slideshow-background.wav";

    /// <summary>
    /// Sets both the automatic advance delay and the full delay a slide gets after manual
    /// navigation, through RestartTimerIfPlaying.
    /// </summary>
    private static readonly TimeSpan SlideInterval = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Copied from the caller's sequence; ReplacePresentationSlides refills this same list in
    /// place.
    /// </summary>
    private readonly List<PointSlideItem> slides;
    private readonly DispatcherTimer slideTimer;
    private readonly MediaPlayer backgroundMusicPlayer = new();

    /// <summary>
    /// Stays within [0, Count) while slides is non-empty and is 0 when it is empty.
    /// </summary>
    private int currentIndex;
    /// <summary>
    /// The user's on/off choice, which only matters while isBackgroundMusicAvailable is true; both
    /// flags turn false when the file is missing or playback fails.
    /// </summary>
    private bool isMusicEnabled = true;
    private bool isBackgroundMusicAvailable;
    private bool showPoints = true;
    private bool showIncompleteTasks = true;

    public event EventHandler? PresentationStateChanged;
    
    /// <summary>
    /// useExternalControls collapses the built-in control panel and its two rows, for when another
    /// window drives the slideshow through the public methods.
    /// </summary>
    public ClassPointSlideshowWindow(string className, IEnumerable<PointSlideItem> slides, bool useExternalControls = false)
    {
        InitializeComponent();

        ClassNameText.Text = className;
        this.slides = slides.ToList();
        if (useExternalControls)
        {
            SlideshowControlPanel.Visibility = Visibility.Collapsed;
            SlideshowControlSpacerRow.Height = new GridLength(0);
            SlideshowControlRow.Height = new GridLength(0);
        }


        slideTimer = new DispatcherTimer
        {
            Interval = SlideInterval
        };

        slideTimer.Tick += OnSlideTimerTick;
        backgroundMusicPlayer.MediaEnded += OnBackgroundMusicEnded;
        backgroundMusicPlayer.MediaFailed += OnBackgroundMusicFailed;

        // The first slide is drawn before the timer starts, so the window is not blank during the
        // first interval.
        ShowCurrentSlide();
        StartBackgroundMusic();

        // With zero or one slide, advancing would only redraw the same slide, so the timer stays
        // stopped and the label reads Play; TogglePresentationPlayback refuses in the same case.
        if (this.slides.Count > 1)
        {
            slideTimer.Start();
        }
        else
        {
            PlayPauseButtonLabel.Text = "Play";
        }
    }

    public string PresentationClassName => ClassNameText.Text;

    public void SetPresentationClassName(string className)
    {
        ClassNameText.Text = className;
    }

    public string PresentationLearnerName => LearnerNameText.Text;

    public string PresentationSlidePosition => SlidePositionText.Text;

    /// <summary>
    /// Playing state is the timer's enabled flag itself, with no separate field to keep in sync.
    /// </summary>
    public bool IsPresentationPlaying => slideTimer.IsEnabled;

    /// <summary>
    /// Reports false whenever no track could be loaded, even if the user never turned music off.
    /// </summary>
    public bool IsPresentationMusicEnabled => isMusicEnabled && isBackgroundMusicAvailable;

    public bool IsPresentationMusicAvailable => isBackgroundMusicAvailable;

    public bool CanNavigatePresentationSlides => slides.Count > 1;

    public bool IsPresentationPointsVisible => showPoints;

    public bool IsPresentationIncompleteTasksVisible => showIncompleteTasks;

    /// <summary>
    /// Keeps the viewer on the same learner across a refresh by matching names case-insensitively.
    /// Example: viewing "Ana" at index 2, a new list with "ana" at index 0 sets currentIndex to 0;
    /// if the learner is gone or the old list was empty, it starts at the first slide.
    /// </summary>
    public void ReplacePresentationSlides(IEnumerable<PointSlideItem> updatedSlides)
    {
        var currentLearner = slides.Count > 0
            ? slides[currentIndex].Name
            : null;
        // Captured before Stop so playback resumes only if it was running and the new list still
        // has more than one slide.
        var wasPlaying = slideTimer.IsEnabled;
        slideTimer.Stop();

        slides.Clear();
        slides.AddRange(updatedSlides);

        currentIndex = currentLearner == null
            ? 0
            : slides.FindIndex(slide =>
                string.Equals(
                    slide.Name,
                    currentLearner,
                    StringComparison.CurrentCultureIgnoreCase));

        // FindIndex returns -1 when no name matches.
        if (currentIndex < 0)
        {
            currentIndex = 0;
        }

        if (wasPlaying && slides.Count > 1)
        {
            slideTimer.Start();
        }

        // The label is set again because a playing slideshow cut down to one slide stays stopped
        // here.
        PlayPauseButtonLabel.Text = slideTimer.IsEnabled ? "Pause" : "Play";

        // ShowCurrentSlide raises PresentationStateChanged, which covers the playback change as
        // well.
        ShowCurrentSlide();
    }

    /// <summary>
    /// Returns early when nothing changes, avoiding a relayout and a redundant event.
    /// </summary>
    public void SetPresentationContentVisibility(bool displayPoints, bool displayIncompleteTasks)
    {
        if (showPoints == displayPoints && showIncompleteTasks == displayIncompleteTasks)
        {
            return;
        }

        showPoints = displayPoints;
        showIncompleteTasks = displayIncompleteTasks;

        ApplyPresentationContentVisibility();

        PresentationStateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// With both panels shown, points get 0.9* and tasks 1.55* around a 34 px gap, so tasks take
    /// about 63% of the star width (1.55 / 2.45). A single visible panel takes the full width. With
    /// neither shown, the whole details grid and its 40 px spacing row collapse.
    /// </summary>
    private void ApplyPresentationContentVisibility()
    {
        PointsPanel.Visibility = showPoints ? Visibility.Visible : Visibility.Collapsed;
        IncompleteTasksPanel.Visibility = showIncompleteTasks
            ? Visibility.Visible
            : Visibility.Collapsed;

        var displayLearnerDetails = showPoints || showIncompleteTasks;
        LearnerDetailsGrid.Visibility = displayLearnerDetails
            ? Visibility.Visible
            : Visibility.Collapsed;
        LearnerDetailsSpacingRow.Height = new GridLength(displayLearnerDetails ? 40 : 0);

        if (showPoints && showIncompleteTasks)
        {
            PointsColumn.Width = new GridLength(0.9, GridUnitType.Star);
            LearnerDetailsSpacerColumn.Width = new GridLength(34);
            IncompleteTasksColumn.Width = new GridLength(1.55, GridUnitType.Star);
            return;
        }

        if (showPoints)
        {
            PointsColumn.Width = new GridLength(1, GridUnitType.Star);
            LearnerDetailsSpacerColumn.Width = new GridLength(0);
            IncompleteTasksColumn.Width = new GridLength(0);
            return;
        }

        if (showIncompleteTasks)
        {
            PointsColumn.Width = new GridLength(0);
            LearnerDetailsSpacerColumn.Width = new GridLength(0);
            IncompleteTasksColumn.Width = new GridLength(1, GridUnitType.Star);
            return;
        }

        PointsColumn.Width = new GridLength(0);
        LearnerDetailsSpacerColumn.Width = new GridLength(0);
        IncompleteTasksColumn.Width = new GridLength(0);
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Escape closes the window during the tunneling preview, before any focused child control sees
    /// the key.
    /// </summary>
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
            return;
        }

        base.OnPreviewKeyDown(e);
    }

    /// <summary>
    /// Lets the window be dragged from any non-interactive area; it is skipped while maximized or
    /// when the press began inside a control, so that control keeps working.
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
    /// Walks from the clicked element up the visual tree and returns true if it or any ancestor is
    /// a ButtonBase, ComboBox, ScrollBar or TextBox.
    /// </summary>
    private static bool IsInteractiveDragSource(object source)
    {
        for (var visual = source as DependencyObject;
            visual is not null;
            visual = VisualTreeHelper.GetParent(visual))
        {
            if (visual is ButtonBase or ComboBox or ScrollBar or TextBox)
            {
                return true;
            }
        }

        return false;
    }

    private void OnPreviousClick(object sender, RoutedEventArgs e)
    {
        ShowPreviousPresentationSlide();
    }

    public void ShowPreviousPresentationSlide()
    {
        if (slides.Count == 0)
        {
            return;
        }

        // Adding Count before the modulo keeps the result non-negative: at index 0 of 5, (0 - 1 +
        // 5) % 5 = 4 wraps to the last slide.
        currentIndex = (currentIndex - 1 + slides.Count) % slides.Count;
        ShowCurrentSlide();
        // Restarting gives the chosen slide a full interval instead of whatever remained of the
        // running countdown.
        RestartTimerIfPlaying();
    }

    private void OnNextClick(object sender, RoutedEventArgs e)
    {
        ShowNextPresentationSlide();
    }

    public void ShowNextPresentationSlide()
    {
        // MoveNext wraps forward, so index 4 of 5 goes to 0.
        MoveNext();
        RestartTimerIfPlaying();
    }
    
    private void OnPlayPauseClick(object sender, RoutedEventArgs e)
    {
        TogglePresentationPlayback();
    }

    public void TogglePresentationPlayback()
    {
        // Toggling with one or no slide is ignored, so a single slide never starts the timer.
        if (slides.Count <= 1)
        {
            return;
        }

        if (slideTimer.IsEnabled)
        {
            slideTimer.Stop();
            PlayPauseButtonLabel.Text = "Play";
        }
        else
        {
            slideTimer.Start();
            PlayPauseButtonLabel.Text = "Pause";
        }

        PresentationStateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnMusicToggleClick(object sender, RoutedEventArgs e)
    {
        TogglePresentationMusic();
    }

    /// <summary>
    /// Ignored while no track is loaded, since external callers can reach this even when
    /// MusicButton is disabled. Pause keeps the position, so turning music back on resumes where it
    /// stopped.
    /// </summary>
    public void TogglePresentationMusic()
    {
        if (!isBackgroundMusicAvailable)
        {
            return;
        }

        isMusicEnabled = !isMusicEnabled;

        if (isMusicEnabled)
        {
            backgroundMusicPlayer.Play();
            MusicButtonLabel.Text = "Music On";
        }
        else
        {
            backgroundMusicPlayer.Pause();
            MusicButtonLabel.Text = "Music Off";
        }

        PresentationStateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnChooseMusicClick(object sender, RoutedEventArgs e)
    {
        ChoosePresentationMusic(this);
    }

    /// <summary>
    /// The owner parameter lets an external controller parent the dialog. The chosen file goes to
    /// PointSlideshowMusicService and the returned path is played at once. If the import throws,
    /// StartBackgroundMusic is never reached, so the current track keeps playing and the error is
    /// shown as a warning.
    /// </summary>
    public void ChoosePresentationMusic(Window owner)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Choose Point Slideshow Music",
            Filter = "Audio Files (*.mp3;*.wav;*.wma;*.aac;*.m4a)|*.mp3;*.wav;*.wma;*.aac;*.m4a|All Files (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = false
        };

        if (dialog.ShowDialog(owner) != true)
        {
            return;
        }

        try
        {
            var uploadedPath = PointSlideshowMusicService.ImportMusicForCurrentUser(dialog.FileName);
            StartBackgroundMusic(uploadedPath);
            AppMessageBox.Show(
                "The selected music was uploaded into CyreDor and will be used for future point slideshows.",
                "Music Uploaded",
                MessageBoxImage.Information);
        }
        catch (Exception exception)
        {
            AppMessageBox.Show(exception.Message, "Music Upload Failed", MessageBoxImage.Warning);
        }
    }

    private void OnSlideTimerTick(object? sender, EventArgs e)
    {
        MoveNext();
    }

    /// <summary>
    /// Returns on an empty list, which also avoids a modulo by zero.
    /// </summary>
    private void MoveNext()
    {
        if (slides.Count == 0)
        {
            return;
        }

        currentIndex = (currentIndex + 1) % slides.Count;
        ShowCurrentSlide();
    }

    /// <summary>
    /// An empty list shows a placeholder with 0 points and COMPLETE at 44 pt, and still raises the
    /// event so a controller sees "0 / 0". The position is 1-based: index 0 of 3 shows "1 / 3".
    /// </summary>
    private void ShowCurrentSlide()
    {
        if (slides.Count == 0)
        {
            LearnerNameText.Text = "No learners found";
            LearnerPointsText.Text = "0";
            IncompleteTasksText.Text = "COMPLETE";
            IncompleteTasksText.Foreground = new SolidColorBrush(Color.FromRgb(143, 240, 190));
            IncompleteTasksText.TextAlignment = TextAlignment.Center;
            IncompleteTasksText.FontSize = 44;
            SlidePositionText.Text = "0 / 0";
            PresentationStateChanged?.Invoke(this, EventArgs.Empty);
            return;
        }

        var slide = slides[currentIndex];

        LearnerNameText.Text = slide.Name;
        LearnerPointsText.Text = slide.Points.ToString();
        ShowIncompleteTasks(slide);
        SlidePositionText.Text = $"{currentIndex + 1} / {slides.Count}";
        PresentationStateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// No tasks shows a green centred COMPLETE at 56 pt. Otherwise it shows a yellow left-aligned
    /// dash list whose font drops from 36 to 30 past four tasks, so five tasks render at 30.
    /// </summary>
    private void ShowIncompleteTasks(PointSlideItem slide)
    {
        if (slide.IncompleteTasks.Count == 0)
        {
            IncompleteTasksText.Text = "COMPLETE";
            IncompleteTasksText.Foreground = new SolidColorBrush(Color.FromRgb(143, 240, 190));
            IncompleteTasksText.TextAlignment = TextAlignment.Center;
            IncompleteTasksText.FontSize = 56;
            return;
        }

        IncompleteTasksText.Text = string.Join(
            Environment.NewLine,
            slide.IncompleteTasks.Select(task => "- " + task));
        IncompleteTasksText.Foreground = new SolidColorBrush(Color.FromRgb(255, 230, 117));
        IncompleteTasksText.TextAlignment = TextAlignment.Left;
        IncompleteTasksText.FontSize = slide.IncompleteTasks.Count > 4 ? 30 : 36;
    }

    private void RestartTimerIfPlaying()
    {
        if (!slideTimer.IsEnabled || slides.Count <= 1)
        {
            return;
        }

        // Stop then Start resets the DispatcherTimer countdown; the guard skips this when paused
        // or when there is nothing to advance to.
        slideTimer.Stop();
        slideTimer.Start();
    }

    private void StartBackgroundMusic()
    {
        // Prefers the current user's uploaded track and falls back to the bundled file under the
        // application directory.
        var musicPath = PointSlideshowMusicService.GetUploadedMusicPath()
            ?? Path.Combine(AppContext.BaseDirectory, BackgroundMusicRelativePath);
        StartBackgroundMusic(musicPath);
    }

    private void StartBackgroundMusic(string musicPath)
    {
        // Any previous media is released before the path is checked, so a missing file leaves
        // silence rather than the old track.
        backgroundMusicPlayer.Stop();
        backgroundMusicPlayer.Close();

        if (!File.Exists(musicPath))
        {
            isBackgroundMusicAvailable = false;
            isMusicEnabled = false;
            MusicButtonLabel.Text = "Music Off";
            MusicButton.IsEnabled = false;
            PresentationStateChanged?.Invoke(this, EventArgs.Empty);
            return;
        }

        // A found file always turns music on at volume 0.22, even if the user had switched it off.
        // MediaPlayer.Open is asynchronous, so decode errors arrive later through MediaFailed.
        isBackgroundMusicAvailable = true;
        isMusicEnabled = true;
        MusicButton.IsEnabled = true;
        backgroundMusicPlayer.Volume = 0.22;
        backgroundMusicPlayer.Open(new Uri(musicPath, UriKind.Absolute));
        backgroundMusicPlayer.Play();
        MusicButtonLabel.Text = "Music On";
        PresentationStateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Loops the track by rewinding and replaying it, unless the user has turned music off.
    /// </summary>
    private void OnBackgroundMusicEnded(object? sender, EventArgs e)
    {
        if (!isMusicEnabled)
        {
            return;
        }

        backgroundMusicPlayer.Position = TimeSpan.Zero;
        backgroundMusicPlayer.Play();
    }

    /// <summary>
    /// A failure after Open leaves music in the same unavailable state as a missing file, with the
    /// button disabled.
    /// </summary>
    private void OnBackgroundMusicFailed(object? sender, ExceptionEventArgs e)
    {
        isBackgroundMusicAvailable = false;
        isMusicEnabled = false;
        MusicButtonLabel.Text = "Music Off";
        MusicButton.IsEnabled = false;
        PresentationStateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Stops the timer so no tick runs on the closed window, detaches the player handlers, and
    /// stops and closes the player to release the media.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        slideTimer.Stop();
        backgroundMusicPlayer.MediaEnded -= OnBackgroundMusicEnded;
        backgroundMusicPlayer.MediaFailed -= OnBackgroundMusicFailed;
        backgroundMusicPlayer.Stop();
        backgroundMusicPlayer.Close();
        base.OnClosed(e);
    }
}
