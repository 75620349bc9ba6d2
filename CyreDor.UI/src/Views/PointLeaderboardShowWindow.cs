/*
 * Runs a leaderboard reveal show over at most ten ranked rows. The first three fill the podium
 * slots, with placeholders for any that are missing, and the rest form a list. Entries are
 * revealed one at a time from last place up to the champion, or undone in reverse. revealedCount
 * is the only position state, and each reveal or hide path changes it and then calls UpdateStage
 * to refresh the IsNext flags, buttons, hint and footnote. Revealing the champion silences the
 * stage music, plays a fanfare, and a timer brings the music back 5.5 seconds later.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CyreDor.QuizBee;

namespace CyreDor.UI.Views;

public sealed class PointShowEntry : System.ComponentModel.INotifyPropertyChanged
{
    private bool isRevealed;
    private bool isNext;

    public PointShowEntry(int rank, int place, string name, string detail, int points, bool isPlaceholder = false)
    {
        Rank = rank;
        Place = place;
        Name = name;
        Detail = detail;
        Points = points;
        IsPlaceholder = isPlaceholder;
    }

    /// <summary>
    /// A placeholder starts revealed and is never in entries, so an empty podium slot shows "No one
    /// yet" from the start and is untouched by reveal or hide.
    /// </summary>
    public static PointShowEntry CreatePlaceholder(int rank)
    {
        return new PointShowEntry(rank, rank, "No one yet", string.Empty, 0, isPlaceholder: true)
        {
            isRevealed = true
        };
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public int Rank { get; }
    public int Place { get; }
    public string Name { get; }
    public string Detail { get; }
    public int Points { get; }
    public bool IsPlaceholder { get; }
    /// <summary>
    /// A placeholder in first place is not styled as the champion.
    /// </summary>
    public bool IsChampion => Rank == 1 && !IsPlaceholder;
    public bool HasDetail => !string.IsNullOrWhiteSpace(Detail);
    public string RankText => Rank.ToString(System.Globalization.CultureInfo.CurrentCulture);
    public string PointsText => Points.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
    /// <summary>
    /// Only exactly 1 point is singular; 0 gives "pts".
    /// </summary>
    public string PointsUnitText => Points == 1 ? "pt" : "pts";
    /// <summary>
    /// Rank 1 gets 250 and rank 2 gets 200; every other rank, including a third-place placeholder,
    /// gets 165.
    /// </summary>
    public double PedestalHeight => Rank switch { 1 => 250, 2 => 200, _ => 165 };

    public bool IsRevealed
    {
        get => isRevealed;
        set
        {
            // Raising only on a real change means the IsNext loop in UpdateStage notifies just the
            // entries whose flag flipped.
            if (isRevealed != value)
            {
                isRevealed = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsRevealed)));
            }
        }
    }

    public bool IsNext
    {
        get => isNext;
        set
        {
            if (isNext != value)
            {
                isNext = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsNext)));
            }
        }
    }
}

public partial class PointLeaderboardShowWindow : Window
{
    private readonly QuizBeeAudio audio = new(
        "point-leaderboard-audio.json",
        [
            QuizBeeSound.OralQuestionOpen,
            QuizBeeSound.OralStudentPicked,
            QuizBeeSound.WheelPick
        ],
        [QuizBeeMusic.OralRecitation]);
    private readonly System.Collections.Generic.List<PointShowEntry> entries;
    /// <summary>
    /// One-shot in practice: ResumeStageMusic stops it on its first tick.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer musicResume = new()
    {
        Interval = TimeSpan.FromSeconds(5.5)
    };
    private const int MaxPlaces = 10;
    private const int PodiumPlaces = 3;
    private readonly string footnote;
    /// <summary>
    /// Setting IsChecked in the constructor may fire the toggle handlers, and this flag stops them
    /// from writing those starting values back to the audio.
    /// </summary>
    private bool audioControlsReady;
    private bool stageMusicReady;
    /// <summary>
    /// How many entries are shown, counted from the end of the list, from 0 up to entries.Count.
    /// </summary>
    private int revealedCount;

    public PointLeaderboardShowWindow(
        bool allClasses,
        string subtitle,
        System.Collections.Generic.IEnumerable<PointLeaderboardRow> rows,
        string? footnote = null)
    {
        InitializeComponent();

        ScopeText.Text = allClasses ? "ALL CLASSES" : "IN CLASS";
        SubtitleText.Text = subtitle;
        this.footnote = footnote?.Trim() ?? string.Empty;
        FootnoteText.Text = this.footnote;
        // The first ten rows are kept in the given order, and index 0 is treated as first place.
        entries = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(
            System.Linq.Enumerable.Take(rows, MaxPlaces),
            row => new PointShowEntry(row.Rank, row.Place, row.Name, row.Detail, row.Points)));

        SecondPlaceSlot.Content = GetPodiumEntry(1);
        FirstPlaceSlot.Content = GetPodiumEntry(0);
        ThirdPlaceSlot.Content = GetPodiumEntry(2);
        OtherPlacesItemsControl.ItemsSource = System.Linq.Enumerable.ToList(
            System.Linq.Enumerable.Skip<PointShowEntry>(entries, PodiumPlaces));

        // For example, with two rows the list is hidden, the podium spans all three columns at 840
        // wide, and the third slot holds a placeholder.
        if (entries.Count <= PodiumPlaces)
        {
            // Nothing ranks below the podium, so give the three the stage.
            OtherPlacesItemsControl.Visibility = Visibility.Collapsed;
            Grid.SetColumnSpan(PodiumGrid, 3);
            PodiumGrid.Width = 840;
            PodiumGrid.HorizontalAlignment = HorizontalAlignment.Center;
        }

        MusicToggle.IsChecked = audio.MusicEnabled;
        SoundToggle.IsChecked = audio.EffectsEnabled;
        audioControlsReady = true;
        musicResume.Tick += (_, _) => ResumeStageMusic();
        Loaded += (_, _) =>
        {
            // Music starts once the window is on screen.
            stageMusicReady = true;
            ResumeStageMusic();
            Focus();
        };
        // With nothing revealed yet, this marks the last entry as next and sets the opening hint.
        UpdateStage();
    }

    private PointShowEntry GetPodiumEntry(int index)
    {
        return index < entries.Count ? entries[index] : PointShowEntry.CreatePlaceholder(index + 1);
    }

    /// <summary>Index of the next entry to reveal, walking from last place to first.</summary>
    private int NextIndex => entries.Count - 1 - revealedCount;

    private void RevealNext()
    {
        // With 7 entries and none revealed, index is 6 (seventh place); after all 7 it is -1 and
        // nothing happens.
        var index = NextIndex;
        if (index < 0)
        {
            return;
        }

        entries[index].IsRevealed = true;
        revealedCount++;

        if (index == 0)
        {
            CelebrateChampion();
        }
        else
        {
            // Indices 1 and 2 (second and third on the podium) get one sound, and places 4 to 10
            // get the other.
            audio.Play(index < PodiumPlaces ? QuizBeeSound.OralStudentPicked : QuizBeeSound.OralQuestionOpen);
        }

        UpdateStage();
    }

    private void HideLast()
    {
        if (revealedCount == 0)
        {
            return;
        }

        // Decrementing first makes NextIndex point at the entry revealed most recently: with 7
        // entries and 3 revealed, the count becomes 2 and entry 4 is hidden again.
        revealedCount--;
        entries[NextIndex].IsRevealed = false;
        UpdateStage();
    }

    private void RevealAll()
    {
        // Returning here keeps End from replaying the champion fanfare.
        if (NextIndex < 0)
        {
            return; // Everything is already shown, and so is the champion moment.
        }

        foreach (var entry in entries)
        {
            entry.IsRevealed = true;
        }

        // This makes NextIndex -1.
        revealedCount = entries.Count;
        CelebrateChampion();
        UpdateStage();
    }

    private void HideAll()
    {
        if (revealedCount == 0)
        {
            return;
        }

        foreach (var entry in entries)
        {
            entry.IsRevealed = false;
        }

        revealedCount = 0;
        UpdateStage();
    }

    private void CelebrateChampion()
    {
        // Stopping the timer first means a resume left over from an earlier celebration cannot cut
        // this fanfare short.
        musicResume.Stop();
        audio.SetMusic(QuizBeeMusic.None);
        audio.Play(QuizBeeSound.WheelPick);
        musicResume.Start();
    }

    private void ResumeStageMusic()
    {
        musicResume.Stop();
        // Until Loaded sets stageMusicReady, this only stops the timer.
        if (stageMusicReady)
        {
            audio.SetMusic(QuizBeeMusic.OralRecitation);
        }
    }

    private void UpdateStage()
    {
        var next = NextIndex;
        for (var i = 0; i < entries.Count; i++)
        {
            entries[i].IsNext = i == next;
        }

        RevealNextButton.IsEnabled = next >= 0;
        RevealAllButton.IsEnabled = next >= 0;

        if (entries.Count == 0)
        {
            HintText.Text = "No learner has points yet.";
        }
        else if (next < 0)
        {
            // The Top 10 wording appears only when all ten places were filled.
            HintText.Text = entries.Count >= MaxPlaces ? "Congratulations to our Top 10!" : "Congratulations, everyone!";
        }
        else if (next == 0)
        {
            HintText.Text = "Drumroll, please... press Space for the champion!";
        }
        else
        {
            // The hint uses the entry's Rank rather than its index, e.g. Rank 4 gives "4th place".
            var place = ToOrdinal(entries[next].Rank) + " place";
            HintText.Text = revealedCount == 0
                ? $"Press Space or click anywhere to reveal {place}"
                : $"Press Space for {place}";
        }

        // The footnote only shows once every place is revealed.
        FootnoteText.Visibility = next < 0 && footnote.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private static string ToOrdinal(int number)
    {
        // Teens take "th" whatever the last digit is: 12 and 112 give "th", 22 gives "nd", and 101
        // gives "st".
        var suffix = (number % 100) is 11 or 12 or 13
            ? "th"
            : (number % 10) switch
            {
                1 => "st",
                2 => "nd",
                3 => "rd",
                _ => "th"
            };
        return number.ToString(System.Globalization.CultureInfo.CurrentCulture) + suffix;
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // Handling the key at the window keeps a focused button from also acting on Space or
        // Enter.
        base.OnPreviewKeyDown(e);
        if (e.Handled)
        {
            return;
        }

        switch (e.Key)
        {
            case Key.Escape:
                Close();
                break;
            case Key.Space or Key.Enter or Key.Right or Key.Down or Key.PageDown:
                RevealNext();
                break;
            case Key.Back or Key.Left or Key.Up or Key.PageUp:
                HideLast();
                break;
            case Key.End:
                RevealAll();
                break;
            case Key.Home:
                HideAll();
                break;
            default:
                // Keys like Tab are not marked handled, so they keep working.
                return; // Leave the rest alone, and do not mark the key handled.
        }

        e.Handled = true;
    }

    private void OnStageMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (e.Handled || IsInsideButton(e.OriginalSource as DependencyObject))
        {
            return; // The buttons do their own thing; clicks on them must not also reveal.
        }

        RevealNext();
        e.Handled = true;
    }

    /// <summary>
    /// ToggleButton derives from ButtonBase, so clicks on the music and sound toggles count as
    /// button clicks too.
    /// </summary>
    private static bool IsInsideButton(DependencyObject? element)
    {
        while (element is not null)
        {
            if (element is System.Windows.Controls.Primitives.ButtonBase)
            {
                return true;
            }

            // Content elements such as a Run inside text are not Visuals, and
            // VisualTreeHelper.GetParent rejects them, so their parent comes from the logical
            // tree.
            element = element is Visual
                ? VisualTreeHelper.GetParent(element)
                : LogicalTreeHelper.GetParent(element);
        }

        return false;
    }

    private void OnRevealNextClick(object sender, RoutedEventArgs e)
    {
        RevealNext();
    }

    private void OnRevealAllClick(object sender, RoutedEventArgs e)
    {
        RevealAll();
    }

    private void OnMusicToggled(object? sender, RoutedEventArgs e)
    {
        if (audioControlsReady)
        {
            audio.SetMusicEnabled(MusicToggle.IsChecked == true);
        }
    }

    private void OnSoundToggled(object? sender, RoutedEventArgs e)
    {
        if (audioControlsReady)
        {
            audio.SetEffectsEnabled(SoundToggle.IsChecked == true);
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Stopping the timer first keeps a late tick from calling SetMusic after the audio is
        // disposed.
        musicResume.Stop();
        audio.Dispose();
        base.OnClosed(e);
    }
}
