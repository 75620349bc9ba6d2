/*
 * Runs a recitation turn: a timed shuffle picks a student from the current class, the student
 * opens a hidden numbered box, the answer is revealed, and the teacher marks it Correct or Wrong,
 * which is saved through OralRecitationResultsStoreService. Turn state lives in currentStudent,
 * selectedBox, isAnswerVisible and activeResultId, and UpdateRecitationControls recomputes the
 * buttons, overlays and status texts from those fields after each change. A hosting presentation
 * shell can drive the same steps: MountPresentationHeader moves the Class/Term and action panels
 * into a host grid, and the public Can… properties and PresentationPickerStateChanged let the host
 * mirror and trigger each step. Sound effects and music accompany each stage.
 */
using System.Collections.Concurrent;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using CyreDor.Application.Services;
using CyreDor.Application.ViewModels;
using CyreDor.QuizBee;

namespace CyreDor.UI.Views;

/// <summary>
/// Main view for recording oral recitation questions with class-specific hidden numbered boxes.
/// Each class stores its own bank of questions and chosen box numbers.
/// </summary>
public partial class OralRecitationWindow : Window
{
    /// <summary>
    /// The presentation shuffle starts with a 35 ms tick, shorter than this gap, so some ticks stay
    /// silent instead of stacking the tick sound.
    /// </summary>
    private static readonly TimeSpan MinimumPickTickGap = TimeSpan.FromMilliseconds(55);
    /// <summary>
    /// The only term names; NormalizeTermKey maps anything else to the first one.
    /// </summary>
    private static readonly IReadOnlyList<string> RecitationTermOptions = ["Term 1", "Term 2", "Term 3"];
    /// <summary>
    /// One audio player for the window, given its settings file name and the effects and music it
    /// may play; it is disposed in OnClosed.
    /// </summary>
    private readonly QuizBeeAudio audio = new("oral-recitation-audio.json",
        [
            QuizBeeSound.OralPickTick,
            QuizBeeSound.OralStudentPicked,
            QuizBeeSound.OralQuestionOpen,
            QuizBeeSound.OralAnswerReveal,
            QuizBeeSound.OralCorrect,
            QuizBeeSound.OralWrong,
            QuizBeeSound.OralShuffle
        ],
        [QuizBeeMusic.OralRecitation]);
    /// <summary>
    /// Time of the last tick sound; MinValue lets the first tick always play.
    /// </summary>
    private DateTime lastPickTickUtc = DateTime.MinValue;
    /// <summary>
    /// Students who have opened a box, per activity key; with repeats off they are left out of the
    /// candidates until ResetStudentPicker removes the set.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> pickedStudentsByClass = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// All saved results across classes and terms; they are filtered per class and term when shown
    /// or counted.
    /// </summary>
    private List<StoredOralRecitationResult> recitationResults = [];
    /// <summary>
    /// False when the results file could not be loaded; marking answers is then disabled.
    /// </summary>
    private bool canSaveResults = true;
    /// <summary>
    /// True while a hosting presentation shell drives picking; the inline picker overlay, extra
    /// buttons and standalone header are then hidden.
    /// </summary>
    private bool usePresentationPickerControls;
    /// <summary>
    /// Host grid holding the moved header panels, or null while they sit in this window.
    /// </summary>
    private Grid? presentationHeaderHost;
    /// <summary>
    /// Original grid placement of the moved panels, captured on mount and applied on restore.
    /// </summary>
    private PresentationHeaderLayout? presentationSelectorsLayout;
    private PresentationHeaderLayout? presentationActionsLayout;
    /// <summary>
    /// Original class selector width, restored together with the panels.
    /// </summary>
    private double presentationClassSelectorWidth;
    /// <summary>
    /// Presentation shuffle: 29 random names with the tick slowing from 35 to 520 ms, then the
    /// winner.
    /// </summary>
    private const int PresentationSelectionStepCount = 30;
    private const double PresentationSelectionFastMilliseconds = 35;
    private const double PresentationSelectionSlowMilliseconds = 520;
    /// <summary>
    /// Assigned in InitializeRecitation during construction.
    /// </summary>
    private OralRecitationResultsStoreService resultsStore = null!;
    /// <summary>
    /// Timer of the running shuffle; a tick handler stops its own timer once this no longer refers
    /// to it.
    /// </summary>
    private DispatcherTimer? studentPickTimer;
    /// <summary>
    /// Confirmed student of the turn; null while shuffling or before any pick.
    /// </summary>
    private string? currentStudent;
    /// <summary>
    /// Id of the result recorded for the open question, reused when the mark is changed so one
    /// answer keeps one result.
    /// </summary>
    private string? activeResultId;
    private bool isPickingStudent;
    /// <summary>
    /// True once the shuffle shows the winner, so the winner sound plays only once.
    /// </summary>
    private bool isPickerWinnerVisible;
    private bool allowRepeatPicks;
    /// <summary>
    /// Last confirmed student; with repeats on, left out of the next pick so nobody is drawn twice
    /// in a row.
    /// </summary>
    private string? lastPickedStudent;
    /// <summary>
    /// Changes with each pick and is emptied on reset; the host uses it as the turn key, so
    /// commands meant for an earlier turn are refused.
    /// </summary>
    private Guid remoteRecitationTurnId;

    private void InitializeAudioControls()
    {
        MusicToggle.IsChecked = audio.MusicEnabled;
        SoundToggle.IsChecked = audio.EffectsEnabled;
        VolumeSlider.Value = Math.Round(audio.Volume * 100);
        // The ready flag is set last: setting the toggles and slider raises their change handlers,
        // which must not write these values back into the audio settings.
        audioControlsReady = true;
    }

    private void StartStageMusic()
    {
        // Music is held back until the window has loaded; UpdateStageMusic calls made during
        // construction do nothing before this flag is set.
        stageMusicReady = true;
        UpdateStageMusic();
    }

    private void UpdateStageMusic()
    {
        if (stageMusicReady)
        {
            // Intermission music plays while the box grid is shown and recitation music while a
            // question is open.
            audio.SetMusic(selectedBox is null ? QuizBeeMusic.Intermission : QuizBeeMusic.OralRecitation);
        }
    }

    private void PlayPickerSound(bool isWinner, bool wasWinnerVisible)
    {
        // The winner sound plays only when the display first changes to the winner, because the
        // standalone picker shows the winner on ten ticks in a row.
        if (isWinner)
        {
            if (!wasWinnerVisible)
            {
                audio.Play(QuizBeeSound.OralStudentPicked);
            }
            return;
        }
        var now = DateTime.UtcNow;
        // Ticks closer than MinimumPickTickGap to the last played tick stay silent.
        if (now - lastPickTickUtc < MinimumPickTickGap)
        {
            return;
        }
        lastPickTickUtc = now;
        audio.Play(QuizBeeSound.OralPickTick);
    }

    private void PlayQuestionOpenSound()
    {
        audio.Play(QuizBeeSound.OralQuestionOpen);
    }

    private void PlayAnswerRevealSound()
    {
        audio.Play(QuizBeeSound.OralAnswerReveal);
    }

    private void PlayResultSound(bool isCorrect)
    {
        audio.Play(isCorrect ? QuizBeeSound.OralCorrect : QuizBeeSound.OralWrong);
    }

    private void PlayShuffleSound()
    {
        audio.Play(QuizBeeSound.OralShuffle);
    }

    private void OnMusicToggled(object sender, RoutedEventArgs e)
    {
        if (audioControlsReady)
        {
            audio.SetMusicEnabled(MusicToggle.IsChecked == true);
        }
    }

    private void OnSoundToggled(object sender, RoutedEventArgs e)
    {
        if (audioControlsReady)
        {
            audio.SetEffectsEnabled(SoundToggle.IsChecked == true);
        }
    }

    private void OnVolumeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (audioControlsReady)
        {
            audio.SetVolume(e.NewValue / 100);
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        // Releases the audio player when the window closes.
        audio.Dispose();
        base.OnClosed(e);
    }

    /// <summary>Indicates whether the oral recitation header is docked into the host shell instead of floating inside this window.</summary>
    public bool IsPresentationHeaderMounted => presentationHeaderHost is not null;

    /// <summary>Raised when the hosted oral recitation subtitle or picker state changes.</summary>
    public event EventHandler? PresentationPickerStateChanged;

    /// <summary>The oral recitation class used for student and result selection.</summary>
    public string PresentationPickerClassName => ClassSelectorComboBox is not null ? GetCurrentClassKey() : string.Empty;

    /// <summary>The oral recitation term used for class lookup and results.</summary>
    public string PresentationPickerTermKey => TermSelectorComboBox is not null ? GetCurrentTermKey() : "Term 1";

    /// <summary>The currently confirmed student, or the active shuffled name while the picker is running.</summary>
    public string PresentationPickerStudentName => isPickingStudent
        ? PickedStudentText?.Text ?? "Picking a student…"
        : currentStudent ?? "Pick a student";

    /// <summary>The internal remaining-student status text for peer synchronization.</summary>
    public string PresentationPickerRemainingText => PickerRemainingText?.Text ?? string.Empty;

    /// <summary>The current internal picker/result status used by live presentation.</summary>
    public string PresentationPickerStatus => isPickingStudent
        ? PickerStateText?.Text ?? "Choosing from the current class…"
        : RecitationStatusText?.Text ?? string.Empty;

    /// <summary>Indicates whether a learner has been selected and not hidden by the temporary picker.</summary>
    public bool HasPresentationSelectedStudent => currentStudent is not null && !isPickingStudent;

    /// <summary>Exposes the internal shuffling state for the external presentation button.</summary>
    public bool IsPresentationPickerRunning => isPickingStudent;

    /// <summary>Indicates whether Presentation is driving this Oral Recitation session.</summary>
    public bool UsesExternalPresentationPickerControls => usePresentationPickerControls;

    /// <summary>Indicates whether Presentation may start a turn.</summary>
    public bool CanPickPresentationStudent => ArePresentationPickerControlsReady && !isPickingStudent
        && availableBoxes.Count > 0
        && ResultsOverlay.Visibility != Visibility.Visible
        && GetPickCandidates(GetCurrentStudents()).Count > 0;

    /// <summary>Indicates whether Presentation may end the current turn.</summary>
    public bool CanResetPresentationPicker => ArePresentationPickerControlsReady && !isPickingStudent
        && GetCurrentStudents().Count > 0;

    /// <summary>Switches between this window's inline Class/Term header and Presentation's external controls.</summary>
    public void SetPresentationPickerControls(bool useExternalControls)
    {
        // Calling again with the current mode does nothing.
        if (usePresentationPickerControls == useExternalControls)
        {
            return;
        }

        // Panels return to this window before the flag changes, so leaving external mode also
        // undoes a docked header.
        if (!useExternalControls)
        {
            RestorePresentationHeader();
        }

        usePresentationPickerControls = useExternalControls;
        SetHeaderVisible(false);

        // Back in standalone mode the header layout is recomputed for the current width;
        // RestorePresentationHeader cleared the cached wide flag, so this always takes effect.
        if (!useExternalControls)
        {
            UpdateRecitationHeaderLayout(AutoHideHeaderPanel.ActualWidth);
        }

        // Skipped during construction, before the bank has loaded and the named elements exist.
        if (ArePresentationPickerControlsReady)
        {
            UpdateRecitationControls();
        }
    }

    /// <summary>Moves the live Class assignments and Term filter into Presentation's top setup band.</summary>
    public void MountPresentationHeader(Grid host)
    {
        ArgumentNullException.ThrowIfNull(host);
        // Mounting into the same host again does nothing; mounting into another host first returns
        // the panels here.
        if (ReferenceEquals(presentationHeaderHost, host))
        {
            return;
        }

        RestorePresentationHeader();
        // Open popups and dropdowns are closed before the panels that own them move.
        QuestionSetupPopup.IsOpen = false;
        QuickActionsPopup.IsOpen = false;
        ClassSelectorComboBox.IsDropDownOpen = false;
        TermSelectorComboBox.IsDropDownOpen = false;
        // Layouts are captured before anything changes, so RestorePresentationHeader can put the
        // panels back as they were.
        presentationSelectorsLayout = PresentationHeaderLayout.Capture(HeaderClassTermSelectorsPanel);
        presentationActionsLayout = PresentationHeaderLayout.Capture(HeaderActionsPanel);
        presentationClassSelectorWidth = ClassSelectorPanel.Width;

        // A WPF element can have only one logical parent, so the panels leave this header before
        // joining the host grid.
        AutoHideHeaderPanel.Children.Remove(HeaderClassTermSelectorsPanel);
        AutoHideHeaderPanel.Children.Remove(HeaderActionsPanel);
        presentationHeaderHost = host;
        Grid.SetRow(HeaderClassTermSelectorsPanel, 0);
        Grid.SetColumn(HeaderClassTermSelectorsPanel, 0);
        Grid.SetRowSpan(HeaderClassTermSelectorsPanel, 1);
        Grid.SetColumnSpan(HeaderClassTermSelectorsPanel, 1);
        // Same widths as the wide standalone layout: 408 for the selector panel and 260 for the
        // class selector.
        HeaderClassTermSelectorsPanel.Width = 408;
        HeaderClassTermSelectorsPanel.Margin = new Thickness(0, 0, 12, 0);
        HeaderClassTermSelectorsPanel.HorizontalAlignment = HorizontalAlignment.Left;
        HeaderClassTermSelectorsPanel.VerticalAlignment = VerticalAlignment.Center;
        ClassSelectorPanel.Width = 260;
        Grid.SetRow(HeaderActionsPanel, 0);
        Grid.SetColumn(HeaderActionsPanel, 1);
        Grid.SetRowSpan(HeaderActionsPanel, 1);
        Grid.SetColumnSpan(HeaderActionsPanel, 1);
        HeaderActionsPanel.VerticalAlignment = VerticalAlignment.Center;
        host.Children.Add(HeaderClassTermSelectorsPanel);
        host.Children.Add(HeaderActionsPanel);
        // Popups stay anchored to their buttons, which now sit in the host grid.
        QuestionSetupPopup.PlacementTarget = QuestionSetupButton;
        QuickActionsPopup.PlacementTarget = QuickActionsButton;
        // Mounting turns on external control, which also keeps the inline header hidden.
        SetPresentationPickerControls(true);
        SetHeaderVisible(false);
    }

    /// <summary>Restores Class/Term and action controls to this standalone window.</summary>
    public void RestorePresentationHeader()
    {
        // Nothing mounted, nothing to restore.
        if (presentationHeaderHost is not { } host)
        {
            return;
        }

        QuestionSetupPopup.IsOpen = false;
        QuickActionsPopup.IsOpen = false;
        ClassSelectorComboBox.IsDropDownOpen = false;
        TermSelectorComboBox.IsDropDownOpen = false;
        host.Children.Remove(HeaderClassTermSelectorsPanel);
        host.Children.Remove(HeaderActionsPanel);
        presentationHeaderHost = null;

        // The placement from before mounting is applied before the panels rejoin this header.
        presentationActionsLayout?.Apply(HeaderActionsPanel);
        presentationSelectorsLayout?.Apply(HeaderClassTermSelectorsPanel);
        ClassSelectorPanel.Width = presentationClassSelectorWidth;

        AutoHideHeaderPanel.Children.Add(HeaderActionsPanel);
        AutoHideHeaderPanel.Children.Add(HeaderClassTermSelectorsPanel);
        presentationActionsLayout = null;
        presentationSelectorsLayout = null;
        // Forces the next UpdateRecitationHeaderLayout to apply the wide or narrow layout even if
        // the width class has not changed.
        isWideRecitationHeader = null;
    }

    private void ActivatePresentationHeaderOwner()
    {
        // When the header is docked and its window is showing, that window is activated before
        // popups or message boxes open from the header.
        if (presentationHeaderHost is not null
            && Window.GetWindow(presentationHeaderHost) is { IsVisible: true } ownerWindow)
        {
            ownerWindow.Activate();
        }
    }

    private void FocusRecitationInteraction()
    {
        // Focus goes to the host window while the header is docked there and visible, otherwise to
        // this window.
        if (presentationHeaderHost is not null
            && Window.GetWindow(presentationHeaderHost) is { IsVisible: true } ownerWindow)
        {
            ownerWindow.Focus();
            return;
        }
        Focus();
    }

    /// <summary>Runs the oral recitation picker through Presentation's external action.</summary>
    public void PickPresentationStudent()
    {
        // Does nothing when a pick is not allowed, unlike the turn commands, which throw.
        if (CanPickPresentationStudent)
        {
            OnPickStudentClick(this, new RoutedEventArgs());
        }
    }

    /// <summary>Ends the current turn through the external picker.</summary>
    public void ResetPresentationPicker()
    {
        if (CanResetPresentationPicker)
        {
            ResetStudentPicker(focusWindow: false);
        }
    }

    /// <summary>
    /// The bank must be loaded and all named elements must exist; handlers raised while the XAML is
    /// being built can call in before that.
    /// </summary>
    private bool ArePresentationPickerControlsReady => questionsLoaded
        && ClassSelectorComboBox is not null
        && TermSelectorComboBox is not null
        && ResultsOverlay is not null
        && PickedStudentText is not null
        && PickerRemainingText is not null
        && RecitationStatusText is not null;

    private void NotifyPresentationPickerStateChanged()
    {
        // The host is told about changes only once the window is fully set up.
        if (ArePresentationPickerControlsReady)
        {
            PresentationPickerStateChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private void InitializeRecitation()
    {
        // Results have their own file in the same directory as the other stores.
        resultsStore = new OralRecitationResultsStoreService(Path.Combine(storageDirectory,
            "oral-recitation-results.json"));
        try
        {
            recitationResults = resultsStore.Load();
        }
        catch
        {
            // A failed load leaves results empty and turns off recording, so an unreadable results
            // file is not overwritten.
            canSaveResults = false;
        }
        ResetCurrentStudent();
        RefreshResults();
    }

    private IReadOnlyList<string> GetCurrentStudents()
    {
        if (ClassSelectorComboBox.SelectedItem is not RandomPickerClassOption option)
        {
            return [];
        }
        // The selected class's names with nothing excluded; with no class the list is empty, which
        // disables picking.
        return OralRecitationResultsStoreService.GetEligibleStudents(option.StudentNames, []);
    }

    private HashSet<string> GetPickedStudents()
    {
        // Created on first use per activity key, so each class and term keeps its own picked set.
        var activityKey = GetCurrentActivityKey();
        if (!pickedStudentsByClass.TryGetValue(activityKey, out var students))
        {
            students = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            pickedStudentsByClass[activityKey] = students;
        }
        return students;
    }

    private IReadOnlyList<string> GetPickCandidates(IReadOnlyList<string> students)
    {
        // Without repeats the candidates are the class minus everyone who has opened a box this
        // round; a student who was shuffled but never opened a box stays a candidate.
        if (!allowRepeatPicks)
        {
            return OralRecitationResultsStoreService.GetEligibleStudents(students,
                GetPickedStudents());
        }
        var classStudents = OralRecitationResultsStoreService.GetEligibleStudents(students, []);
        // With repeats only the previous student is left out, and only when the class has more
        // than one student; a class of one draws that student every time.
        return classStudents.Count <= 1 || lastPickedStudent is null
            ? classStudents
            : OralRecitationResultsStoreService.GetEligibleStudents(classStudents, [lastPickedStudent]);
    }

    private void OnPickRepeatOptionChecked(object sender, RoutedEventArgs e)
    {
        var selectedOption = AllowRepeatPicksOption?.IsChecked == true;
        if (selectedOption == allowRepeatPicks)
        {
            return;
        }
        allowRepeatPicks = selectedOption;
        SaveSettings();
        UpdateRecitationControls();
    }

    private void OnPickStudentClick(object sender, RoutedEventArgs e)
    {
        // A pick needs an idle picker, at least one box left and the results view closed.
        if (isPickingStudent || availableBoxes.Count == 0 || ResultsOverlay.Visibility == Visibility.Visible)
        {
            return;
        }

        var students = GetCurrentStudents();
        var candidates = GetPickCandidates(students);
        if (candidates.Count == 0)
        {
            return;
        }

        // The winner is chosen up front; the shuffle is only display and always ends on this name.
        var winner = candidates[Random.Shared.Next(candidates.Count)];
        currentStudent = null;
        // A new turn key here invalidates any host command meant for the previous turn.
        remoteRecitationTurnId = Guid.NewGuid();
        activeResultId = null;
        isPickingStudent = true;
        isPickerWinnerVisible = false;
        PickedStudentText.Text = "Picking a student…";
        // Closes any open question and clears the previous result before the shuffle starts; the
        // controls refresh with isPickingStudent already true.
        ShowSelectedBox(null);

        // Captured once, so switching control mode during the shuffle does not change this run's
        // timing.
        var usePresentationAnimation = usePresentationPickerControls;
        var ticks = 0;
        var candidateIndex = -1;
        var isHoldingWinner = false;
        var timer = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(usePresentationAnimation
                ? PresentationSelectionFastMilliseconds
                : 75)
        };
        // Stored so ResetCurrentStudent can stop it and a later pick can replace it.
        studentPickTimer = timer;
        // Show a different random name on each tick and land on the winner last, so the
        // final reading is always the chosen student rather than a name that flashed past.
        void ShowNextCandidate()
        {
            // After the first name, draws from one fewer slot and shifts past the current index so
            // the same name never shows twice in a row; with 4 candidates and index 2 shown, a
            // draw of 0 to 2 maps to 0, 1 or 3. A single candidate is simply shown again.
            var nextIndex = Random.Shared.Next(candidateIndex >= 0 && candidates.Count > 1
                ? candidates.Count - 1
                : candidates.Count);
            if (candidateIndex >= 0 && candidates.Count > 1 && nextIndex >= candidateIndex)
            {
                nextIndex++;
            }
            candidateIndex = nextIndex;
            ShowPickerStudentName(candidates[candidateIndex], false);
        }
        timer.Tick += (_, _) =>
        {
            // A tick from a timer that was reset or replaced stops that timer and changes nothing.
            if (!ReferenceEquals(studentPickTimer, timer) || !isPickingStudent)
            {
                timer.Stop();
                return;
            }
            ticks++;
            if (usePresentationAnimation)
            {
                if (!isHoldingWinner)
                {
                    if (ticks < PresentationSelectionStepCount)
                    {
                        // Progress runs from 0 toward 1 over ticks 1 to 29, and the added delay
                        // grows with its 2.2 power, so the shuffle starts fast and slows sharply:
                        // about 35 ms after tick 1, about 149 ms after tick 15 and 520 ms after
                        // tick 29.
                        var progress = ticks / (double)(PresentationSelectionStepCount - 1);
                        timer.Interval = TimeSpan.FromMilliseconds(
                            PresentationSelectionFastMilliseconds
                            + ((PresentationSelectionSlowMilliseconds - PresentationSelectionFastMilliseconds)
                               * Math.Pow(progress, 2.2)));
                        ShowNextCandidate();
                        return;
                    }
                    // Tick 30 shows the winner and holds it for 450 ms; the next tick falls
                    // through and finishes the pick.
                    timer.Interval = TimeSpan.FromMilliseconds(450);
                    isHoldingWinner = true;
                    ShowPickerStudentName(winner, true);
                    return;
                }
            }
            else if (ticks < 14)
            {
                // Standalone mode shows random names on ticks 1 to 13, 75 ms apart.
                ShowNextCandidate();
                return;
            }
            else if (ticks < 24)
            {
                // Ticks 14 to 23 keep the winner on screen; tick 24 confirms it.
                ShowPickerStudentName(winner, true);
                return;
            }

            // Confirming sets the turn's student; the student joins the picked set only when a box
            // is opened.
            timer.Stop();
            studentPickTimer = null;
            isPickingStudent = false;
            currentStudent = winner;
            lastPickedStudent = winner;
            UpdateRecitationControls();
        };
        if (usePresentationAnimation)
        {
            // With one candidate there is nothing to shuffle, so the winner shows at once and the
            // first tick confirms it.
            if (candidates.Count == 1)
            {
                isHoldingWinner = true;
                timer.Interval = TimeSpan.FromMilliseconds(450);
                ShowPickerStudentName(winner, true);
            }
            else
            {
                // Shows a name right away, so the presentation display is not blank during the
                // first interval.
                ShowNextCandidate();
            }
        }
        timer.Start();
    }

    private void ShowPickerStudentName(string name, bool isWinner)
    {
        var wasWinnerVisible = isPickerWinnerVisible;
        isPickerWinnerVisible = isWinner;
        // Updates the picker text and the box-selection caption together and notifies the host for
        // each name shown.
        PickedStudentText.Text = BoxSelectionStudentText.Text = name;
        BoxSelectionStudentLabelText.Text = isWinner ? "SELECTED STUDENT" : "PICKING STUDENT";
        PickerStateText.Text = isWinner ? "Selected student" : "Choosing from the current class…";
        PlayPickerSound(isWinner, wasWinnerVisible);
        NotifyPresentationPickerStateChanged();
    }

    private void ResetCurrentStudent()
    {
        // Stops any running shuffle before clearing the turn, so a late tick cannot confirm a
        // student.
        studentPickTimer?.Stop();
        studentPickTimer = null;
        isPickingStudent = false;
        isPickerWinnerVisible = false;
        currentStudent = null;
        activeResultId = null;
        ShowSelectedBox(null);
        remoteRecitationTurnId = Guid.Empty;
    }

    private void OnResetStudentPickerClick(object sender, RoutedEventArgs e)
    {
        ResetStudentPicker(focusWindow: true);
    }

    private void ResetStudentPicker(bool focusWindow)
    {
        QuestionSetupPopup.IsOpen = false;
        QuickActionsPopup.IsOpen = false;
        // Starts a new round for this class and term only; other keys keep their picked students.
        pickedStudentsByClass.Remove(GetCurrentActivityKey());
        lastPickedStudent = null;
        ResetCurrentStudent();
        PlayShuffleSound();
        if (focusWindow)
        {
            FocusRecitationInteraction();
        }
    }

    private void OnNextStudentClick(object sender, RoutedEventArgs e)
    {
        // A disabled button ignores the call, so a key press or late click cannot start a pick
        // that is not allowed.
        if (NextStudentButton.IsEnabled)
        {
            OnPickStudentClick(sender, e);
            FocusRecitationInteraction();
        }
    }

    private void UpdateRecitationControls()
    {
        var students = GetCurrentStudents();
        var pickCandidates = GetPickCandidates(students);
        // Enable rule for both pick buttons; the same conditions OnPickStudentClick checks, apart
        // from the results view.
        var canPickStudent = !isPickingStudent && pickCandidates.Count > 0 && availableBoxes.Count > 0;
        PickStudentButton.IsEnabled = PickAnotherStudentButton.IsEnabled = canPickStudent;
        PickAnotherStudentButton.Visibility = !usePresentationPickerControls
            && currentStudent is not null && !isPickingStudent
            ? Visibility.Visible : Visibility.Collapsed;
        ResetStudentPickerButton.IsEnabled = !isPickingStudent && students.Count > 0;
        RandomizeQuestionsButton.IsEnabled = !isPickingStudent && allQuestions.Count > 1;
        // The inline picker overlay covers the boxes only in standalone mode, while boxes remain
        // and no student is confirmed.
        StudentPickerOverlay.Visibility = !usePresentationPickerControls && availableBoxes.Count > 0 && (isPickingStudent || currentStudent is null)
            ? Visibility.Visible : Visibility.Collapsed;
        // Boxes can be opened only for a confirmed student and are dimmed to a quarter opacity
        // otherwise.
        QuestionBoxesItemsControl.IsEnabled = currentStudent is not null && !isPickingStudent;
        QuestionBoxesItemsControl.Opacity = currentStudent is null || isPickingStudent ? .25 : 1;
        CorrectResultButton.Visibility = WrongResultButton.Visibility = isAnswerVisible ? Visibility.Visible : Visibility.Collapsed;
        // Marking needs a revealed answer on an open question for a confirmed student and a
        // working results store.
        CorrectResultButton.IsEnabled = WrongResultButton.IsEnabled = isAnswerVisible && !isPickingStudent && canSaveResults
            && currentStudent is not null && selectedBox is not null;
        RevealAnswerButton.IsEnabled = selectedBox is not null && !isAnswerVisible;
        if (!isPickingStudent)
        {
            PickedStudentText.Text = currentStudent ?? "Pick a student";
        }
        QuestionStudentText.Text = currentStudent ?? string.Empty;
        BoxSelectionStudentText.Text = isPickingStudent ? PickedStudentText.Text : currentStudent ?? "Pick a student first";
        BoxSelectionStudentLabelText.Text = isPickingStudent && !isPickerWinnerVisible ? "PICKING STUDENT" : "SELECTED STUDENT";
        CurrentQuestionHeadingText.Text = selectedBox is null ? "Question" : $"Question {selectedBox.Number}";

        PickerStateText.Text = isPickingStudent
            ? isPickerWinnerVisible ? "Selected student" : "Choosing from the current class…" : "Pick a student, then choose a question box.";
        // Example: 30 students of whom 12 have opened boxes shows "18 of 30 students left · no
        // repeats this round".
        PickerRemainingText.Text = students.Count == 0
            ? "No students in this class."
            : allowRepeatPicks
                ? $"{students.Count} {(students.Count == 1 ? "student" : "students")} · repeats allowed"
                : pickCandidates.Count == 0
                    ? "Everyone has been picked. Reset Picker to start again."
                    : $"{pickCandidates.Count} of {students.Count} students left · no repeats this round";
        // Result for the open question if it has been marked; it decides the Next Student button
        // and the status text.
        var activeResult = recitationResults.FirstOrDefault(item => item.Id == activeResultId);
        NextStudentButton.Visibility = !usePresentationPickerControls && activeResult is not null ? Visibility.Visible : Visibility.Collapsed;
        NextStudentButton.IsEnabled = !isPickingStudent && activeResult is not null && pickCandidates.Count > 0 && availableBoxes.Count > 0;
        // The status text is chosen in priority order: store failure, shuffling, a recorded mark,
        // no student, no open box, then hidden or shown answer.
        RecitationStatusText.Text = !canSaveResults
            ? "Saved results could not be opened. Recording is unavailable."
            : isPickingStudent
            ? "Choosing from the current class…"
            : activeResult is not null
                ? $"{activeResult.ResultIcon} {activeResult.ResultText} recorded. Select the other mark to correct it."
                + (availableBoxes.Count == 0 ? " All boxes have been chosen." : pickCandidates.Count == 0 ? " Everyone has been picked." : string.Empty)
            : currentStudent is null ? "Pick a student first, then choose a question box."
            : selectedBox is null ? "Choose a question box to confirm this student's turn."
            : isAnswerVisible ? "Mark the answer Correct or Wrong." : "Show the answer to mark the response.";
        NotifyPresentationPickerStateChanged();
    }

    private void OnRevealAnswerClick(object sender, RoutedEventArgs e)
    {
        RevealAnswer();
    }

    private void OnCorrectResultClick(object sender, RoutedEventArgs e)
    {
        RecordAnswerResult(true);
    }

    private void OnWrongResultClick(object sender, RoutedEventArgs e)
    {
        RecordAnswerResult(false);
    }

    private void RecordAnswerResult(bool isCorrect)
    {
        // Marking is ignored unless the answer is shown on an open question for a confirmed
        // student and results can be saved.
        if (!isAnswerVisible || !canSaveResults || isPickingStudent || currentStudent is null || selectedBox is null)
        {
            return;
        }
        // Results must reference a persisted class question. If a previous save failed, avoid
        // inventing an unsaved question and make the teacher retry saving first.
        if (!SaveQuestions())
        {
            return;
        }
        // Previous mark of this same answer, if any; null for a first mark.
        var wasCorrect = recitationResults.FirstOrDefault(item => item.Id == activeResultId)?.IsCorrect;

        // Reusing activeResultId makes a second mark replace the first instead of adding another
        // result.
        var result = new StoredOralRecitationResult
        {
            Id = activeResultId ?? Guid.NewGuid().ToString("N"),
            ClassKey = GetCurrentClassKey(),
            TermKey = GetCurrentTermKey(),
            StudentName = currentStudent,
            QuestionId = selectedBox.Id,
            QuestionNumber = selectedBox.Number,
            Question = selectedBox.Question,
            Answer = selectedBox.Answer,
            IsCorrect = isCorrect,
            RecordedAt = DateTimeOffset.Now
        };
        // Replaces by Id: marking Correct and then Wrong leaves one result with IsCorrect false.
        var updatedResults = recitationResults.Where(item => item.Id != result.Id).Append(result).ToList();
        try
        {
            // Saved before memory changes, so on failure recitationResults still matches the file
            // and the teacher can mark again.
            resultsStore.Save(updatedResults);
        }
        catch
        {
            AppMessageBox.Show("The result could not be saved. Please try marking the answer again.",
                "Result Not Saved", MessageBoxImage.Warning);
            return;
        }
        recitationResults = updatedResults;
        activeResultId = result.Id;
        UpdateRecitationControls();
        RefreshResults();
        // The player should notice a changed result, but an accidental repeat of the
        // same mark should not play the sound again. Correcting the answer still plays one.
        if (wasCorrect != isCorrect)
        {
            PlayResultSound(isCorrect);
        }
    }

    private void OnResultsClick(object sender, RoutedEventArgs e)
    {
        QuestionSetupPopup.IsOpen = false;
        QuickActionsPopup.IsOpen = false;
        RefreshResults();
        ResultsOverlay.Visibility = Visibility.Visible;
        UpdateRecitationControls();
    }

    private void OnCloseResultsClick(object sender, RoutedEventArgs e)
    {
        ResultsOverlay.Visibility = Visibility.Collapsed;
        UpdateRecitationControls();
        FocusRecitationInteraction();
    }

    private void OnResultsFilterChanged(object sender, RoutedEventArgs e)
    {
        if (ResultsItemsControl is not null)
        {
            RefreshResults();
        }
    }

    private void RefreshResults()
    {
        // The current-question filter only applies while a question is open and is unticked when
        // none is.
        CurrentQuestionOnlyCheckBox.IsEnabled = selectedBox is not null;
        if (selectedBox is null)
        {
            CurrentQuestionOnlyCheckBox.IsChecked = false;
        }
        var allResults = GetResultsForCurrentClass();
        // Newest first; with the filter ticked only results whose QuestionId matches the open box
        // are listed.
        var visibleResults = allResults
            .Where(result => CurrentQuestionOnlyCheckBox.IsChecked != true
                || selectedBox is null || result.QuestionId == selectedBox.Id)
            .OrderByDescending(result => result.RecordedAt)
            .ToList();

        ResultsHeadingText.Text = $"Results | {GetCurrentClassKey()} | {GetCurrentTermKey()}";
        // The summary counts only the listed results, not every result for the class.
        ResultsSummaryText.Text = canSaveResults
            ? $"{visibleResults.Count} answers · {visibleResults.Count(item => item.IsCorrect)} correct · {visibleResults.Count(item => !item.IsCorrect)} wrong"
            : "Saved results could not be opened.";
        ResultsItemsControl.ItemsSource = visibleResults.Select(result => new RecitationResultRow(result)).ToList();
        EmptyResultsText.Text = canSaveResults ? "No recorded answers yet." : "Saved results could not be opened.";
        EmptyResultsText.Visibility = visibleResults.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The button count covers all results for the class and term and ignores the filter.
        ResultsButtonLabel.Text = $"Results ({allResults.Count})";
        NotifyPresentationPickerStateChanged();
    }

    private IReadOnlyList<StoredOralRecitationResult> GetResultsForCurrentClass()
    {
        return OralRecitationResultsStoreService.GetResultsForClass(
            recitationResults, GetCurrentClassKey(), NormalizeTermKey(GetCurrentTermKey()));
    }

    /// <summary>
    /// Snapshot of an element's grid position, width, margin and alignment, taken before the header
    /// is docked and applied when it returns.
    /// </summary>
    private sealed record PresentationHeaderLayout(int Row, int Column, int RowSpan, int ColumnSpan, double Width,
        Thickness Margin, HorizontalAlignment HorizontalAlignment, VerticalAlignment VerticalAlignment)
    {
        public static PresentationHeaderLayout Capture(FrameworkElement element) => new(
            Grid.GetRow(element), Grid.GetColumn(element), Grid.GetRowSpan(element), Grid.GetColumnSpan(element),
            element.Width, element.Margin, element.HorizontalAlignment, element.VerticalAlignment);

        public void Apply(FrameworkElement element)
        {
            Grid.SetRow(element, Row);
            Grid.SetColumn(element, Column);
            Grid.SetRowSpan(element, RowSpan);
            Grid.SetColumnSpan(element, ColumnSpan);
            element.Width = Width;
            element.Margin = Margin;
            element.HorizontalAlignment = HorizontalAlignment;
            element.VerticalAlignment = VerticalAlignment;
        }
    }

    /// <summary>
    /// Read-only view of a stored result for the results list.
    /// </summary>
    private sealed class RecitationResultRow(StoredOralRecitationResult result)
    {
        public string StudentName => result.StudentName;
        public string QuestionHeading => $"Question {result.QuestionNumber}";
        public string Question => result.Question;
        public string ResultIcon => result.ResultIcon;
        public string ResultText => result.ResultText;
        public bool IsCorrect => result.IsCorrect;
        /// <summary>
        /// Shown in local time with abbreviated month, day, year and a 12-hour clock.
        /// </summary>
        public string RecordedAt => result.RecordedAt.ToLocalTime().ToString("MMM d, yyyy · h:mm tt");
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Stops the shuffle so no tick runs against a closing window.
        studentPickTimer?.Stop();
        base.OnClosing(e);
    }
}
