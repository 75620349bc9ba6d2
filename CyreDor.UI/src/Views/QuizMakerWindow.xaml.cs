/*
 * Runs the quiz editor window: an ordered list of question slides with answers and timings, a
 * one-second debounced autosave of a draft under local app data, opening and saving of indented
 * JSON quiz files, and a slideshow on a second monitor that this window then drives as a remote
 * control. Editor text boxes write straight into the selected QuizSlide object, and the
 * isPopulatingEditor flag stops those handlers while code fills the boxes. Saving and presenting
 * both go through TryCreateValidatedDeck, which works on a copy from CreateDeck. While
 * activePresentation is set, its events keep the controller panel in sync.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using CyreDor.QuizBee;
using Microsoft.Win32;

namespace CyreDor.UI.Views;

public partial class QuizMakerWindow : Window
{
    /// <summary>
    /// Caps Add and Duplicate, and ReadDeck rejects files above it. The user-facing messages spell
    /// out 200 and 3600 as literal text, so they do not follow a change to these constants.
    /// </summary>
    private const int MaximumSlides = 200;
    private const int MaximumDurationSeconds = 3600;
    /// <summary>
    /// Read once in the constructor. Written after each debounced edit, before a slideshow starts,
    /// and when the window closes.
    /// </summary>
    private static readonly string DraftPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CyreDor", "QuizMaker", "draft.gsquiz");
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    /// <summary>
    /// The live editor state bound to SlideList. Slides are edited in place, so anything handed
    /// elsewhere is copied through CreateDeck first.
    /// </summary>
    private readonly ObservableCollection<QuizSlide> slides = [];
    /// <summary>
    /// Debounces autosave: each ScheduleDraftSave restarts the interval, so a burst of typing
    /// writes the draft once, one second after the last change.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer draftSaveTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly QuizBeeAudio audio = new("quiz-maker-audio.json");
    /// <summary>
    /// True while code fills the editor boxes, so the resulting TextChanged events neither write
    /// back into a slide nor schedule a save.
    /// </summary>
    private bool isPopulatingEditor;
    /// <summary>
    /// Non-null only while a slideshow window is open; the Start button then just brings that
    /// window forward.
    /// </summary>
    private QuizSlideshowWindow? activePresentation;
    /// <summary>
    /// Setting IsChecked and Value in the constructor raises the toggle and volume handlers; this
    /// flag stays false until then, so the loaded settings are not written straight back.
    /// </summary>
    private bool audioControlsReady;

    public QuizMakerWindow()
    {
        InitializeComponent();
        ClassroomPickerTheme.ApplyLightPalette(this, "QuizMakerLightPalette");
        SlideList.ItemsSource = slides;
        MusicToggle.IsChecked = audio.MusicEnabled;
        SoundToggle.IsChecked = audio.EffectsEnabled;
        VolumeSlider.Value = Math.Round(audio.Volume * 100);
        audioControlsReady = true;
        // The tick stops the timer first, so each debounce produces exactly one draft save.
        draftSaveTimer.Tick += (_, _) =>
        {
            draftSaveTimer.Stop();
            SaveDraft();
        };

        // A missing draft falls through to a blank deck. An unreadable one does too, but the
        // status line keeps the error message.
        try
        {
            if (File.Exists(DraftPath))
            {
                ApplyDeck(ReadDeck(DraftPath));
                StatusText.Text = "Your last quiz draft was restored.";
                return;
            }
        }
        catch (Exception ex)
        {
            StatusText.Text = $"The saved draft could not be opened: {ex.Message}";
        }

        // No save is scheduled here, so a restored or blank draft is not rewritten until the user
        // edits something.
        ApplyDeck(new QuizDeck { Slides = [new QuizSlide()] });
    }

    /// <summary>
    /// Shrinks and moves the window to fit the editor work area with a 12-pixel margin on each
    /// side. For example, with a 1366×728 area at the origin and Height 900, MaxHeight becomes 704,
    /// Height becomes 704, and Top is clamped to the range 12 to 12. The clamp bounds stay ordered
    /// because Width and Height were first cut to the area size minus 24.
    /// </summary>
    private void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        if (QuizPresentationDisplay.GetEditorWorkArea(this) is not { } editorWorkArea)
            return;

        var maximumWidth = Math.Max(1, editorWorkArea.Width - 24);
        var maximumHeight = Math.Max(1, editorWorkArea.Height - 24);
        MinWidth = Math.Min(MinWidth, maximumWidth);
        MinHeight = Math.Min(MinHeight, maximumHeight);
        MaxWidth = maximumWidth;
        MaxHeight = maximumHeight;
        Width = Math.Min(Width, maximumWidth);
        Height = Math.Min(Height, maximumHeight);
        Left = Math.Clamp(Left, editorWorkArea.Left + 12, editorWorkArea.Right - Width - 12);
        Top = Math.Clamp(Top, editorWorkArea.Top + 12, editorWorkArea.Bottom - Height - 12);
    }

    /// <summary>
    /// Refills the existing collection rather than replacing it, so SlideList keeps the same
    /// ItemsSource. A deck with no slides gets one blank slide, so there is always a slide to
    /// select. Selection is set after the flag is cleared, and the selection handler then loads the
    /// first slide into the boxes.
    /// </summary>
    private void ApplyDeck(QuizDeck deck)
    {
        isPopulatingEditor = true;
        QuizTitleBox.Text = deck.Title;
        slides.Clear();
        foreach (var slide in deck.Slides)
            slides.Add(slide);

        if (slides.Count == 0)
            slides.Add(new QuizSlide());

        isPopulatingEditor = false;
        SlideList.SelectedIndex = 0;
        UpdateSlideCount();
    }

    /// <summary>
    /// Clearing ValidationText here drops a message that belonged to the previously selected slide.
    /// </summary>
    private void OnSlideSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (SlideList.SelectedItem is not QuizSlide slide)
            return;

        isPopulatingEditor = true;
        QuestionBox.Text = slide.Question;
        AnswerBox.Text = slide.Answer;
        DurationBox.Text = slide.DurationSeconds.ToString();
        ValidationText.Text = string.Empty;
        SelectedSlideLabel.Text = $"Slide {SlideList.SelectedIndex + 1} of {slides.Count}";
        isPopulatingEditor = false;
    }

    private void OnQuestionChanged(object sender, TextChangedEventArgs e)
    {
        if (!isPopulatingEditor && SlideList.SelectedItem is QuizSlide slide)
        {
            slide.Question = QuestionBox.Text;
            ScheduleDraftSave();
        }
    }

    private void OnAnswerChanged(object sender, TextChangedEventArgs e)
    {
        if (!isPopulatingEditor && SlideList.SelectedItem is QuizSlide slide)
        {
            slide.Answer = AnswerBox.Text;
            ScheduleDraftSave();
        }
    }

    /// <summary>
    /// Only a whole number from 1 to 3600 is stored. Other text leaves the slide's previous value,
    /// so the box can show text the slide does not hold. Typing "45" stores 4 and then 45, while
    /// typing "0" keeps whatever was there before.
    /// </summary>
    private void OnDurationChanged(object sender, TextChangedEventArgs e)
    {
        if (isPopulatingEditor || SlideList.SelectedItem is not QuizSlide slide)
            return;

        if (int.TryParse(DurationBox.Text, out var seconds) &&
            seconds is >= 1 and <= MaximumDurationSeconds)
        {
            slide.DurationSeconds = seconds;
            ValidationText.Text = string.Empty;
            ScheduleDraftSave();
        }
        else
        {
            ValidationText.Text = "Enter a whole number of seconds from 1 to 3600.";
        }
    }

    /// <summary>
    /// Validates the box text itself, because rejected text is never stored on the selected slide.
    /// </summary>
    private void OnApplyTimeToAllClick(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(DurationBox.Text, out var seconds) ||
            seconds is < 1 or > MaximumDurationSeconds)
        {
            ValidationText.Text = "Enter a whole number of seconds from 1 to 3600.";
            DurationBox.Focus();
            return;
        }

        foreach (var slide in slides)
            slide.DurationSeconds = seconds;

        ValidationText.Text = string.Empty;
        StatusText.Text = $"Set all {slides.Count} question slides to {seconds} seconds.";
        ScheduleDraftSave();
    }

    /// <summary>
    /// The title lives only in QuizTitleBox and is read by CreateDeck, so a change only needs a
    /// save scheduled.
    /// </summary>
    private void OnQuizTitleChanged(object sender, TextChangedEventArgs e)
    {
        if (!isPopulatingEditor && draftSaveTimer is not null)
            ScheduleDraftSave();
    }

    private void OnAddClick(object sender, RoutedEventArgs e)
    {
        if (slides.Count >= MaximumSlides)
        {
            Application.Services.AppMessageBox.Show(
                "A quiz can have up to 200 slides.",
                "Quiz Maker",
                MessageBoxImage.Information);
            return;
        }

        // Inserts after the selected slide; with no selection (index -1), it inserts at 0. The new
        // slide inherits the selected slide's time, or 30 seconds when none is selected.
        var insertAt = Math.Max(0, SlideList.SelectedIndex + 1);
        var seconds = (SlideList.SelectedItem as QuizSlide)?.DurationSeconds ?? 30;
        slides.Insert(insertAt, new QuizSlide { DurationSeconds = seconds });
        SlideList.SelectedIndex = insertAt;
        UpdateSlideCount();
        QuestionBox.Focus();
        ScheduleDraftSave();
    }

    private void OnDuplicateClick(object sender, RoutedEventArgs e)
    {
        // The slide comes from the clicked row's DataContext, which may not be the selected slide.
        // At the slide cap this returns without a message.
        if (sender is not FrameworkElement { DataContext: QuizSlide slide } || slides.Count >= MaximumSlides)
            return;

        var index = slides.IndexOf(slide);
        if (index < 0)
            return;

        // Copies the three fields into a new object, so editing the copy never changes the
        // original.
        slides.Insert(index + 1, new QuizSlide
        {
            Question = slide.Question,
            Answer = slide.Answer,
            DurationSeconds = slide.DurationSeconds
        });
        SlideList.SelectedIndex = index + 1;
        UpdateSlideCount();
        ScheduleDraftSave();
    }

    private void OnDeleteClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: QuizSlide slide })
            return;

        var index = slides.IndexOf(slide);
        if (index < 0)
            return;

        var selected = SlideList.SelectedItem as QuizSlide;
        slides.RemoveAt(index);
        // Keeps at least one slide so the editor always has something to bind to.
        if (slides.Count == 0)
            slides.Add(new QuizSlide());

        // Deleting the selected slide selects the one that moved into its place, or the new last
        // slide. With three slides, deleting selected index 2 selects Min(2, 1) = 1. Otherwise the
        // previously selected object is selected again.
        if (ReferenceEquals(selected, slide))
            SlideList.SelectedIndex = Math.Min(index, slides.Count - 1);
        else if (selected is not null)
            SlideList.SelectedItem = selected;

        UpdateSlideCount();
        ScheduleDraftSave();
    }

    private void OnMoveUpClick(object sender, RoutedEventArgs e) => MoveSlide(sender, -1);

    private void OnMoveDownClick(object sender, RoutedEventArgs e) => MoveSlide(sender, 1);

    /// <summary>
    /// direction is -1 for up and +1 for down. Moves past either end are ignored, and the moved
    /// slide stays selected so the "Slide n of m" label follows it.
    /// </summary>
    private void MoveSlide(object sender, int direction)
    {
        if (sender is not FrameworkElement { DataContext: QuizSlide slide })
            return;

        var from = slides.IndexOf(slide);
        var to = from + direction;
        if (from < 0 || to < 0 || to >= slides.Count)
            return;

        slides.Move(from, to);
        SlideList.SelectedItem = slide;
        UpdateSlideCount();
        ScheduleDraftSave();
    }

    private void OnOpenClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Open a CyreDor quiz",
            Filter = "CyreDor quizzes (*.gsquiz)|*.gsquiz|JSON files (*.json)|*.json"
        };
        if (dialog.ShowDialog(this) != true)
            return;

        try
        {
            // The file is read and validated before the confirmation, so a bad file shows an error
            // and leaves the current draft untouched.
            var deck = ReadDeck(dialog.FileName);
            if (!ConfirmReplaceDraft("Open quiz"))
                return;
            ApplyDeck(deck);
            StatusText.Text = $"Opened {Path.GetFileName(dialog.FileName)}.";
            // Schedules a save so the opened quiz becomes the new autosaved draft.
            ScheduleDraftSave();
        }
        catch (Exception ex)
        {
            Application.Services.AppMessageBox.Show(
                $"This quiz could not be opened. {ex.Message}",
                "Quiz Maker",
                MessageBoxImage.Warning);
        }
    }

    private void OnNewClick(object sender, RoutedEventArgs e)
    {
        if (!ConfirmReplaceDraft("New quiz"))
            return;

        ApplyDeck(new QuizDeck { Slides = [new QuizSlide()] });
        StatusText.Text = "Started a new quiz. Your draft saves automatically.";
        ScheduleDraftSave();
    }

    /// <summary>
    /// Returns true to proceed. It asks only when some slide has text, or when the title is neither
    /// blank nor "Untitled quiz". Otherwise it returns true, or the user's choice in the
    /// Replace/Cancel dialog.
    /// </summary>
    private bool ConfirmReplaceDraft(string title)
    {
        var hasUsefulDraft = slides.Any(slide =>
            !string.IsNullOrWhiteSpace(slide.Question) ||
            !string.IsNullOrWhiteSpace(slide.Answer));
        if (!hasUsefulDraft && (string.IsNullOrWhiteSpace(QuizTitleBox.Text) || QuizTitleBox.Text == "Untitled quiz"))
            return true;

        return Application.Services.AppMessageBox.ShowChoice(
            "This will replace the current quiz draft. Save it as a quiz file first if you want to keep it.",
            title, "Replace draft", "Cancel", MessageBoxImage.Warning);
    }

    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        // The deck saved is the validated copy, with fully empty slides dropped and the title
        // trimmed or defaulted.
        if (!TryCreateValidatedDeck(out var deck))
            return;

        var dialog = new SaveFileDialog
        {
            Title = "Save CyreDor quiz",
            Filter = "CyreDor quizzes (*.gsquiz)|*.gsquiz",
            DefaultExt = ".gsquiz",
            AddExtension = true,
            FileName = GetSuggestedQuizFileName(deck.Title)
        };
        if (dialog.ShowDialog(this) != true)
            return;

        try
        {
            WriteDeck(dialog.FileName, deck);
            StatusText.Text = $"Saved {Path.GetFileName(dialog.FileName)}.";
        }
        catch (Exception ex)
        {
            Application.Services.AppMessageBox.Show(
                $"The quiz could not be saved. {ex.Message}",
                "Quiz Maker", MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Builds a default file name from the title. Characters Windows forbids in file names become
    /// '-', and trailing spaces and dots are trimmed because Windows drops them. A blank result
    /// becomes "Quiz". A reserved device name before the first dot gets a prefix: "CON.test"
    /// becomes "Quiz - CON.test.gsquiz", and "Math: Ch 1?" becomes "Math- Ch 1-.gsquiz".
    /// </summary>
    private static string GetSuggestedQuizFileName(string title)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var safeTitle = new StringBuilder(title.Length);
        foreach (var character in title.Trim())
            safeTitle.Append(Array.IndexOf(invalid, character) >= 0 ? '-' : character);

        var baseName = safeTitle.ToString().TrimEnd(' ', '.');
        if (string.IsNullOrWhiteSpace(baseName))
            baseName = "Quiz";

        var deviceName = baseName.Split('.')[0].ToUpperInvariant();
        if (deviceName is "CON" or "PRN" or "AUX" or "NUL" or
            "COM1" or "COM2" or "COM3" or "COM4" or "COM5" or
            "COM6" or "COM7" or "COM8" or "COM9" or
            "LPT1" or "LPT2" or "LPT3" or "LPT4" or "LPT5" or
            "LPT6" or "LPT7" or "LPT8" or "LPT9")
        {
            baseName = "Quiz - " + baseName;
        }

        return baseName + ".gsquiz";
    }

    private void OnStartClick(object sender, RoutedEventArgs e)
    {
        if (activePresentation is not null)
        {
            activePresentation.Activate();
            return;
        }

        if (!TryCreateValidatedDeck(out var deck))
            return;

        // A slideshow needs bounds on a monitor other than the editor's; without one, nothing is
        // opened.
        if (QuizPresentationDisplay.GetOtherMonitorBounds(this) is not { } presentationBounds)
        {
            Application.Services.AppMessageBox.Show(
                "Connect a second monitor and choose Extend in Windows display settings, then start the slideshow again.",
                "Second Display Required",
                MessageBoxImage.Information);
            return;
        }

        // Saves the draft synchronously so it matches what is about to be presented.
        SaveDraft();
        var presentation = new QuizSlideshowWindow(deck, presentationBounds, audio)
        {
            Owner = this
        };
        // State and handlers are wired before Show so the controller panel reflects the first
        // slide.
        activePresentation = presentation;
        presentation.PresentationStateChanged += OnPresentationStateChanged;
        presentation.Closed += OnPresentationClosed;
        PresentationController.Visibility = Visibility.Visible;
        UpdateSlideshowButton(true);

        try
        {
            presentation.Show();
            // Windows can place the new window elsewhere; a window that lands on the editor's
            // monitor is treated as a failure and undone below.
            if (!QuizPresentationDisplay.IsWindowOnMonitor(presentation, presentationBounds))
                throw new InvalidOperationException("Windows placed the display on the editor's monitor.");

            UpdatePresentationController();
            // Returns focus to the editor so its controller buttons receive input.
            Activate();
        }
        catch (Exception ex)
        {
            // Handlers are detached and activePresentation cleared before Close, so
            // OnPresentationClosed does not also run and overwrite the status text.
            presentation.PresentationStateChanged -= OnPresentationStateChanged;
            presentation.Closed -= OnPresentationClosed;
            activePresentation = null;
            PresentationController.Visibility = Visibility.Collapsed;
            UpdateSlideshowButton(false);
            presentation.Close();
            Application.Services.AppMessageBox.Show(
                $"The slideshow could not open on the other monitor. {ex.Message}",
                "Quiz Maker",
                MessageBoxImage.Error);
        }
    }

    private void OnPresentationStateChanged(object? sender, EventArgs e)
    {
        UpdatePresentationController();
    }

    private void OnPresentationClosed(object? sender, EventArgs e)
    {
        // Ignores Closed events from any window other than the current slideshow.
        if (sender is not QuizSlideshowWindow presentation || presentation != activePresentation)
            return;

        presentation.PresentationStateChanged -= OnPresentationStateChanged;
        presentation.Closed -= OnPresentationClosed;
        activePresentation = null;
        PresentationController.Visibility = Visibility.Collapsed;
        UpdateSlideshowButton(false);
        StatusText.Text = "Slideshow ended. You can edit the quiz or start again.";
    }

    private void UpdateSlideshowButton(bool isActive)
    {
        StartSlideshowIcon.Kind = isActive
            ? MaterialDesignThemes.Wpf.PackIconKind.Monitor
            : MaterialDesignThemes.Wpf.PackIconKind.Play;
        var label = isActive ? "Show display" : "Start slideshow";
        StartSlideshowButton.ToolTip = label;
        System.Windows.Automation.AutomationProperties.SetName(StartSlideshowButton, label);
    }

    /// <summary>
    /// Mirrors the slideshow state onto the controller panel. Pause and restart are disabled while
    /// the answer key shows, and the scroll buttons appear only then.
    /// </summary>
    private void UpdatePresentationController()
    {
        if (activePresentation is null)
            return;

        ControllerSlideText.Text = activePresentation.CurrentSlideLabel;
        ControllerTimeText.Text = activePresentation.CurrentTimeLabel;
        ControllerPreviousButton.IsEnabled = activePresentation.CanGoPrevious;
        ControllerNextButton.IsEnabled = activePresentation.CanGoNext;
        ControllerNextButton.Content = activePresentation.IsLastQuestion ? "Answer key →" : "Next →";
        ControllerPauseButton.IsEnabled = !activePresentation.IsAnswerKeyVisible;
        ControllerPauseButton.Content = activePresentation.PauseButtonLabel;
        ControllerRestartButton.IsEnabled = !activePresentation.IsAnswerKeyVisible;
        ControllerKeyUpButton.Visibility = activePresentation.IsAnswerKeyVisible
            ? Visibility.Visible : Visibility.Collapsed;
        ControllerKeyDownButton.Visibility = activePresentation.IsAnswerKeyVisible
            ? Visibility.Visible : Visibility.Collapsed;
        StatusText.Text = "Question and timer are on the other monitor. Use these controls here.";
    }

    private void OnControllerPreviousClick(object sender, RoutedEventArgs e) => activePresentation?.GoPrevious();

    private void OnControllerNextClick(object sender, RoutedEventArgs e) => activePresentation?.GoNext();

    private void OnControllerPauseClick(object sender, RoutedEventArgs e) => activePresentation?.TogglePause();

    private void OnControllerRestartClick(object sender, RoutedEventArgs e) => activePresentation?.RestartTime();

    /// <summary>
    /// Scrolls the answer key by 250 units per click; a negative value scrolls up.
    /// </summary>
    private void OnControllerKeyUpClick(object sender, RoutedEventArgs e) => activePresentation?.ScrollAnswerKey(-250);

    private void OnControllerKeyDownClick(object sender, RoutedEventArgs e) => activePresentation?.ScrollAnswerKey(250);

    private void OnControllerEndClick(object sender, RoutedEventArgs e) => activePresentation?.Close();

    /// <summary>
    /// Works on a copy, so nothing here changes the editor's slides except the selection.
    /// </summary>
    private bool TryCreateValidatedDeck(out QuizDeck deck)
    {
        deck = CreateDeck();

        // Invalid duration text is never stored, so the selected slide would still pass with its
        // old time. Checking the box directly stops the deck from being presented with a time the
        // user no longer sees. A fully empty selected slide is exempt.
        if (SlideList.SelectedItem is QuizSlide selected)
        {
            var selectedIsEmpty = string.IsNullOrWhiteSpace(selected.Question) &&
                string.IsNullOrWhiteSpace(selected.Answer);
            if (!selectedIsEmpty &&
                (!int.TryParse(DurationBox.Text, out var seconds) ||
                seconds is < 1 or > MaximumDurationSeconds))
            {
                ValidationText.Text = "Enter a whole number of seconds from 1 to 3600.";
                DurationBox.Focus();
                return false;
            }
        }

        // Any slide with text must have a question and a valid time. An answer-only slide fails.
        // With [Q1, empty, answer-only], the check stops at index 2 and selects that slide.
        for (var index = 0; index < deck.Slides.Count; index++)
        {
            var slide = deck.Slides[index];
            if (string.IsNullOrWhiteSpace(slide.Question) && string.IsNullOrWhiteSpace(slide.Answer))
                continue;

            if (string.IsNullOrWhiteSpace(slide.Question) ||
                slide.DurationSeconds is < 1 or > MaximumDurationSeconds)
            {
                SlideList.SelectedIndex = index;
                ValidationText.Text = "Each slide needs a question and a valid time before saving or presenting.";
                QuestionBox.Focus();
                return false;
            }
        }

        // Completely empty slides stay visible in the editor as scratch space,
        // but they are not part of the saved quiz and cannot block presenting.
        deck.Slides = deck.Slides.Where(slide => !string.IsNullOrWhiteSpace(slide.Question)).ToList();
        if (deck.Slides.Count == 0)
        {
            ValidationText.Text = "Add at least one question before saving or presenting.";
            QuestionBox.Focus();
            return false;
        }

        // Only the returned copy gets the trimmed or default title; the title box keeps the user's
        // text.
        deck.Title = string.IsNullOrWhiteSpace(deck.Title) ? "Untitled quiz" : deck.Title.Trim();
        return true;
    }

    /// <summary>
    /// Deep-copies the slides, so later edits do not alter a deck already passed to the slideshow
    /// or being written. The title is taken untrimmed.
    /// </summary>
    private QuizDeck CreateDeck()
    {
        return new QuizDeck
        {
            Title = QuizTitleBox.Text,
            Slides = slides.Select(slide => new QuizSlide
            {
                Question = slide.Question,
                Answer = slide.Answer,
                DurationSeconds = slide.DurationSeconds
            }).ToList()
        };
    }

    /// <summary>
    /// Throws on unreadable, empty or out-of-range data, which callers catch and report. Limits are
    /// 1 to 200 slides, 1 to 3600 seconds, and at most 2000 characters per question or answer. Null
    /// strings become empty, so editor code can rely on non-null text.
    /// </summary>
    private static QuizDeck ReadDeck(string path)
    {
        var deck = JsonSerializer.Deserialize<QuizDeck>(File.ReadAllText(path))
            ?? throw new InvalidDataException("The file has no quiz data.");
        if (deck.Slides is null || deck.Slides.Count is < 1 or > MaximumSlides ||
            deck.Slides.Any(slide => slide is null ||
                slide.DurationSeconds is < 1 or > MaximumDurationSeconds ||
                slide.Question?.Length > 2000 || slide.Answer?.Length > 2000))
            throw new InvalidDataException("The quiz has invalid slides or durations.");
        deck.Title ??= "Untitled quiz";
        foreach (var slide in deck.Slides)
        {
            slide.Question ??= string.Empty;
            slide.Answer ??= string.Empty;
        }
        return deck;
    }

    /// <summary>
    /// Writes to a uniquely named temp file beside the target, then moves it over the target. The
    /// target therefore holds either the old content or the complete new content. The finally block
    /// removes the temp file if the move never happened.
    /// </summary>
    private static void WriteDeck(string path, QuizDeck deck)
    {
        // Creates the draft folder on first use; for a dialog path the folder already exists, so
        // this does nothing.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(deck, JsonOptions), Encoding.UTF8);
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temp))
                File.Delete(temp);
        }
    }

    /// <summary>
    /// Stop then Start restarts the full one-second interval. Calls made while the editor is being
    /// filled are ignored.
    /// </summary>
    private void ScheduleDraftSave()
    {
        if (isPopulatingEditor)
            return;
        draftSaveTimer.Stop();
        draftSaveTimer.Start();
    }

    /// <summary>
    /// Saves the unvalidated deck, including empty scratch slides, so the draft restores the editor
    /// exactly. Failures go only to the status line, not a dialog, because this runs on a timer.
    /// </summary>
    private void SaveDraft()
    {
        try
        {
            WriteDeck(DraftPath, CreateDeck());
        }
        catch (Exception ex)
        {
            StatusText.Text = $"The draft could not be saved: {ex.Message}";
        }
    }

    /// <summary>
    /// With no selection, SelectedIndex is -1, so the label reads "Slide 0 of n".
    /// </summary>
    private void UpdateSlideCount()
    {
        SlideCountText.Text = $"Questions · {slides.Count}";
        SelectedSlideLabel.Text = $"Slide {SlideList.SelectedIndex + 1} of {slides.Count}";
    }

    /// <summary>
    /// Walks up the visual tree from the clicked element to the header. Clicks that pass through a
    /// button or slider are left to that control; any other left press drags the window.
    /// </summary>
    private void OnHeaderMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed)
            return;

        for (DependencyObject? item = e.OriginalSource as DependencyObject; item != null; item = VisualTreeHelper.GetParent(item))
        {
            if (item is ButtonBase or Slider)
                return;
            if (item == sender)
                break;
        }

        DragMove();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// The toggle and volume handlers do nothing until the constructor has loaded the saved audio
    /// settings.
    /// </summary>
    private void OnMusicToggled(object sender, RoutedEventArgs e)
    {
        if (audioControlsReady)
            audio.SetMusicEnabled(MusicToggle.IsChecked == true);
    }

    private void OnSoundToggled(object sender, RoutedEventArgs e)
    {
        if (audioControlsReady)
            audio.SetEffectsEnabled(SoundToggle.IsChecked == true);
    }

    private void OnVolumeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The slider works in percent and the audio object in a 0–1 fraction, so 65 on the slider
        // sets 0.65.
        if (audioControlsReady)
            audio.SetVolume(e.NewValue / 100);
    }

    /// <summary>
    /// Closing the slideshow first lets its Closed handler reset the controller. Stopping the timer
    /// prevents a pending tick, and the final synchronous save keeps edits from the last second.
    /// </summary>
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        activePresentation?.Close();
        audio.Dispose();
        draftSaveTimer.Stop();
        SaveDraft();
    }
}
