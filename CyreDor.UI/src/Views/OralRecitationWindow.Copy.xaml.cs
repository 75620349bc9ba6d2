/*
 * Runs an oral-recitation session: it picks a random student from the selected class, lets that
 * student open a hidden numbered question box, reveals the answer and records Correct or Wrong.
 * Questions, opened-box progress, results and the last chosen term are kept as JSON files under a
 * storage directory. Each is keyed per class and term by GetCurrentActivityKey and written through
 * WriteStoreAtomically. UpdateRecitationControls rebuilds button states, overlays and status texts
 * from the shared turn fields (currentStudent, isPickingStudent, selectedBox, isAnswerVisible,
 * activeResultId) and then raises PresentationPickerStateChanged. Another surface can take over
 * the header panels through MountPresentationHeader and drive the same turn through the public
 * Presentation members, which check a per-turn key before they act.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CyreDor.Application.Services;
using CyreDor.Application.ViewModels;
using MaterialDesignThemes.Wpf;

namespace CyreDor.UI.Views;

public partial class OralRecitationWindow : Window
{
    /// <summary>
    /// When true, the header never shows, the in-window picker overlay and the Pick Another and
    /// Next buttons collapse, and the pick animation uses the eased presentation schedule instead
    /// of the fixed 75 ms one.
    /// </summary>
    private bool usePresentationPickerControls;
    /// <summary>
    /// Non-null only while the two header panels are reparented into an external grid. It gates
    /// RestorePresentationHeader, header visibility and where focus is sent.
    /// </summary>
    private Grid? presentationHeaderHost;
    /// <summary>
    /// Captured just before the panels leave AutoHideHeaderPanel, so RestorePresentationHeader can
    /// put them back exactly. Cleared again once they are restored.
    /// </summary>
    private PresentationHeaderLayout? presentationSelectorsLayout;
    private PresentationHeaderLayout? presentationActionsLayout;
    private double presentationClassSelectorWidth;
    /// <summary>
    /// The presentation animation flashes names for this many ticks. Its interval eases from the
    /// fast value to the slow value across them.
    /// </summary>
    private const int PresentationSelectionStepCount = 30;
    private const double PresentationSelectionFastMilliseconds = 35;
    private const double PresentationSelectionSlowMilliseconds = 520;

    /// <summary>
    /// Snapshot of one panel's Grid attached placement plus its width, margin and alignments.
    /// Capture reads exactly the set that Apply writes back.
    /// </summary>
    private sealed record PresentationHeaderLayout(
        int Row,
        int Column,
        int RowSpan,
        int ColumnSpan,
        double Width,
        Thickness Margin,
        HorizontalAlignment HorizontalAlignment,
        VerticalAlignment VerticalAlignment)
    {
        public static PresentationHeaderLayout Capture(FrameworkElement element) => new(
            Grid.GetRow(element),
            Grid.GetColumn(element),
            Grid.GetRowSpan(element),
            Grid.GetColumnSpan(element),
            element.Width,
            element.Margin,
            element.HorizontalAlignment,
            element.VerticalAlignment);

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

    public bool IsPresentationHeaderMounted => presentationHeaderHost is not null;
    public event EventHandler? PresentationPickerStateChanged;
    /// <summary>
    /// The null checks cover reads made before InitializeComponent has assigned the named controls.
    /// In that case the term falls back to the first term option.
    /// </summary>
    public string PresentationPickerClassName => ClassSelectorComboBox is not null ? GetCurrentClassKey() : string.Empty;
    public string PresentationPickerTermKey => TermSelectorComboBox is not null ? GetCurrentTermKey() : RecitationTermOptions[0];
    /// <summary>
    /// While the animation runs, currentStudent is still null, so the name currently flashing in
    /// PickedStudentText is reported instead.
    /// </summary>
    public string PresentationPickerStudentName => isPickingStudent ? PickedStudentText?.Text ?? "Picking a student…" : currentStudent ?? "Pick a student";
    public string PresentationPickerRemainingText => PickerRemainingText?.Text ?? string.Empty;
    public string PresentationPickerStatus => isPickingStudent ? PickerStateText?.Text ?? "Choosing from the current class…" : RecitationStatusText?.Text ?? string.Empty;
    /// <summary>
    /// A student counts as selected only after the last animation tick, because that is where
    /// currentStudent is assigned.
    /// </summary>
    public bool HasPresentationSelectedStudent => currentStudent is not null && !isPickingStudent;
    public bool IsPresentationPickerRunning => isPickingStudent;
    public bool UsesExternalPresentationPickerControls => usePresentationPickerControls;
    /// <summary>
    /// Mirrors the early-return guards of OnPickStudentClick, so PickPresentationStudent starts a
    /// pick only when one can begin. For example, 5 students with all 5 already picked leaves 0
    /// eligible, and this is false.
    /// </summary>
    public bool CanPickPresentationStudent =>
        ArePresentationPickerControlsReady &&
        !isPickingStudent &&
        availableBoxes.Count > 0 &&
        ResultsOverlay.Visibility != Visibility.Visible &&
        CyreDor.Application.Services.OralRecitationResultsStoreService.GetEligibleStudents(GetCurrentStudents(), GetPickedStudents()).Count > 0;
    public bool CanResetPresentationPicker => ArePresentationPickerControlsReady && !isPickingStudent && GetCurrentStudents().Count > 0;

    public void SetPresentationPickerControls(bool useExternalControls)
    {
        // Repeated calls with the same value change nothing, which is why MountPresentationHeader
        // hides the header again itself after calling this.
        if (usePresentationPickerControls == useExternalControls)
        {
            return;
        }

        // Leaving external mode first returns any mounted panels to the window's own header.
        if (!useExternalControls)
        {
            RestorePresentationHeader();
        }

        // The flag must change before UpdateRecitationHeaderLayout runs, because that method
        // returns early while external controls are in use.
        usePresentationPickerControls = useExternalControls;
        SetHeaderVisible(false);
        if (!useExternalControls)
        {
            UpdateRecitationHeaderLayout(AutoHideHeaderPanel.ActualWidth);
        }

        // During construction, before questionsLoaded is set, the controls are left for the
        // constructor's own update path.
        if (ArePresentationPickerControlsReady)
        {
            UpdateRecitationControls();
        }
    }

    public void MountPresentationHeader(Grid host)
    {
        ArgumentNullException.ThrowIfNull(host);
        // Mounting into the same host again is a no-op. A different host first releases the old
        // one, so the captured layouts always describe the panels' home positions.
        if (ReferenceEquals(presentationHeaderHost, host))
        {
            return;
        }

        RestorePresentationHeader();
        // Open popups and drop-downs are closed before the panels move, so none stays open over a
        // panel that is being reparented.
        QuestionSetupPopup.IsOpen = false;
        QuickActionsPopup.IsOpen = false;
        ClassSelectorComboBox.IsDropDownOpen = false;
        TermSelectorComboBox.IsDropDownOpen = false;

        presentationSelectorsLayout = PresentationHeaderLayout.Capture(HeaderClassTermSelectorsPanel);
        presentationActionsLayout = PresentationHeaderLayout.Capture(HeaderActionsPanel);
        presentationClassSelectorWidth = ClassSelectorPanel.Width;
        // A WPF element can have only one logical parent, so the panels must leave
        // AutoHideHeaderPanel before host.Children.Add accepts them.
        AutoHideHeaderPanel.Children.Remove(HeaderClassTermSelectorsPanel);
        AutoHideHeaderPanel.Children.Remove(HeaderActionsPanel);

        presentationHeaderHost = host;
        // Places the selectors in the host's first cell. The 408 and 260 widths match the wide
        // layout that UpdateRecitationHeaderLayout uses.
        Grid.SetRow(HeaderClassTermSelectorsPanel, 0);
        Grid.SetColumn(HeaderClassTermSelectorsPanel, 0);
        Grid.SetRowSpan(HeaderClassTermSelectorsPanel, 1);
        Grid.SetColumnSpan(HeaderClassTermSelectorsPanel, 1);
        HeaderClassTermSelectorsPanel.Width = 408;
        HeaderClassTermSelectorsPanel.Margin = new Thickness(0, 0, 12, 0);
        HeaderClassTermSelectorsPanel.HorizontalAlignment = HorizontalAlignment.Left;
        HeaderClassTermSelectorsPanel.VerticalAlignment = VerticalAlignment.Bottom;
        ClassSelectorPanel.Width = 260;

        Grid.SetRow(HeaderActionsPanel, 0);
        Grid.SetColumn(HeaderActionsPanel, 1);
        Grid.SetRowSpan(HeaderActionsPanel, 1);
        Grid.SetColumnSpan(HeaderActionsPanel, 1);
        HeaderActionsPanel.VerticalAlignment = VerticalAlignment.Bottom;

        host.Children.Add(HeaderClassTermSelectorsPanel);
        host.Children.Add(HeaderActionsPanel);
        // The popups are anchored to their buttons again after the move.
        QuestionSetupPopup.PlacementTarget = QuestionSetupButton;
        QuickActionsPopup.PlacementTarget = QuickActionsButton;
        // Switches to external mode, which hides the in-window picker overlay and makes
        // SetHeaderVisible always hide the auto-hide header.
        SetPresentationPickerControls(true);
        SetHeaderVisible(false);
    }

    public void RestorePresentationHeader()
    {
        // Nothing to restore unless a host is mounted, so this is also called freely before
        // mounting.
        if (presentationHeaderHost is null)
        {
            return;
        }

        QuestionSetupPopup.IsOpen = false;
        QuickActionsPopup.IsOpen = false;
        ClassSelectorComboBox.IsDropDownOpen = false;
        TermSelectorComboBox.IsDropDownOpen = false;
        presentationHeaderHost.Children.Remove(HeaderClassTermSelectorsPanel);
        presentationHeaderHost.Children.Remove(HeaderActionsPanel);
        presentationHeaderHost = null;

        // Saved layouts are applied before the panels rejoin AutoHideHeaderPanel. Null layouts
        // leave the panels as they are.
        presentationActionsLayout?.Apply(HeaderActionsPanel);
        presentationSelectorsLayout?.Apply(HeaderClassTermSelectorsPanel);
        ClassSelectorPanel.Width = presentationClassSelectorWidth;
        AutoHideHeaderPanel.Children.Add(HeaderActionsPanel);
        AutoHideHeaderPanel.Children.Add(HeaderClassTermSelectorsPanel);
        presentationActionsLayout = null;
        presentationSelectorsLayout = null;
        // Clearing the cached wide/narrow state forces the next UpdateRecitationHeaderLayout call
        // to reapply the responsive placement on top of the restored layout.
        isWideRecitationHeader = null;
    }

    private void ActivatePresentationHeaderOwner()
    {
        // Only a visible window that contains the mounted host is activated, so popups and message
        // boxes opened next appear with it in front.
        if (presentationHeaderHost is not null && Window.GetWindow(presentationHeaderHost) is { IsVisible: true } presentationWindow)
        {
            presentationWindow.Activate();
        }
    }

    private void FocusRecitationInteraction()
    {
        // When the header is mounted in a visible window, keyboard focus goes there. Otherwise it
        // returns to this window, for example after closing results or resetting the picker.
        if (presentationHeaderHost is not null &&
            Window.GetWindow(presentationHeaderHost) is { IsVisible: true } presentationWindow)
        {
            presentationWindow.Focus();
        }
        else
        {
            Focus();
        }
    }

    public void PickPresentationStudent()
    {
        // Calls that arrive when a pick cannot start are ignored instead of throwing.
        if (CanPickPresentationStudent)
        {
            OnPickStudentClick(this, new RoutedEventArgs());
        }
    }

    public void ResetPresentationPicker()
    {
        if (CanResetPresentationPicker)
        {
            ResetStudentPicker(false);
        }
    }

    /// <summary>
    /// questionsLoaded only becomes true in the constructor after LoadQuestions, so selection and
    /// update events raised during construction never reach PresentationPickerStateChanged
    /// subscribers.
    /// </summary>
    private bool ArePresentationPickerControlsReady => questionsLoaded && ClassSelectorComboBox is not null && TermSelectorComboBox is not null && ResultsOverlay is not null && PickedStudentText is not null && PickerRemainingText is not null && RecitationStatusText is not null;

    private void NotifyPresentationPickerStateChanged()
    {
        if (ArePresentationPickerControlsReady)
        {
            PresentationPickerStateChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Students who have already opened a box this round, per class-and-term activity key and
    /// ignoring case. A name is added in OnQuestionBoxClick, not when it is picked, so a picked
    /// student who never opens a box stays eligible.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> pickedStudentsByClass = new(StringComparer.OrdinalIgnoreCase);
    private OralRecitationResultsStoreService? resultsStore;
    private DispatcherTimer? studentPickTimer;
    private string? currentStudent;
    /// <summary>
    /// Id of the result recorded for the current turn. Reusing it makes a second mark replace the
    /// first. ShowSelectedBox clears it.
    /// </summary>
    private string? activeResultId;
    private bool isPickingStudent;
    private bool isPickerWinnerVisible;
    /// <summary>
    /// A new value for each pick, exposed as PresentationRecitationStudentKey, so external calls
    /// that still carry an earlier turn's key are rejected by RequirePresentationTurn.
    /// </summary>
    private Guid remoteRecitationTurnId;
    /// <summary>
    /// Heights in device-independent units from the top of the root. The pointer within the first
    /// height reveals the header, and the second is the minimum zone that keeps it shown.
    /// </summary>
    private const double HeaderRevealHeight = 40;
    private const double HeaderKeepVisibleHeight = 122;
    private List<StoredOralRecitationResult> recitationResults = [];
    /// <summary>
    /// Set to false when the results file cannot be loaded. This blocks recording so a save cannot
    /// replace results that were never read.
    /// </summary>
    private bool canSaveResults = true;
    private readonly List<RandomPickerClassOption> classOptions;
    private bool questionsLoaded;
    /// <summary>
    /// True when every stored question carried a non-blank Id, or after a successful question save.
    /// SaveSelectedBoxState writes question ids only while it is true.
    /// </summary>
    private bool questionIdsPersisted;
    private bool canSaveQuestions = true;
    /// <summary>
    /// Null means no responsive layout has been applied yet, so the next width always applies one.
    /// </summary>
    private bool? isWideRecitationHeader;
    private OralRecitationBox? selectedBox;
    private bool isAnswerVisible;
    private readonly string storageDirectory;
    /// <summary>
    /// allQuestions holds every box of the current activity. availableBoxes is the subset still
    /// closed, rebuilt in number order by ApplySelectedBoxStateForCurrentClass.
    /// </summary>
    private readonly ObservableCollection<OralRecitationBox> allQuestions = [];
    private readonly ObservableCollection<OralRecitationBox> availableBoxes = [];
    private readonly Dictionary<string, List<StoredOralRecitationQuestion>> questionsByClass = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Opened box numbers per activity key, with numbers 1-based positions in allQuestions.
    /// </summary>
    private readonly Dictionary<string, HashSet<int>> selectedBoxNumbersByClass = new(StringComparer.OrdinalIgnoreCase);
    private static readonly IReadOnlyList<string> RecitationTermOptions = ["Term 1", "Term 2", "Term 3"];
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private void InitializeRecitation()
    {
        resultsStore = new OralRecitationResultsStoreService(Path.Combine(storageDirectory, "oral-recitation-results.json"));
        try
        {
            // If loading fails, the in-memory list stays empty and recording is switched off
            // instead of starting from an empty file.
            recitationResults = resultsStore.Load();
        }
        catch
        {
            canSaveResults = false;
        }

        ResetCurrentStudent();
        RefreshResults();
    }

    /// <summary>
    /// Reuses the eligibility filter with nothing excluded, giving the selected class's roster.
    /// With no class selected the list is empty.
    /// </summary>
    private IReadOnlyList<string> GetCurrentStudents() => ClassSelectorComboBox.SelectedItem is RandomPickerClassOption option
        ? OralRecitationResultsStoreService.GetEligibleStudents(option.StudentNames, [])
        : [];

    private HashSet<string> GetPickedStudents()
    {
        var classKey = GetCurrentActivityKey();
        // Creates and stores the set on first use, so callers can add names directly to the
        // returned set.
        if (!pickedStudentsByClass.TryGetValue(classKey, out var pickedStudents))
        {
            pickedStudents = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            pickedStudentsByClass[classKey] = pickedStudents;
        }

        return pickedStudents;
    }

    private void OnPickStudentClick(object sender, RoutedEventArgs e)
    {
        // Same guards as CanPickPresentationStudent: no pick while one is running, when no boxes
        // remain, or while results are shown.
        if (isPickingStudent || availableBoxes.Count == 0 || ResultsOverlay.Visibility == Visibility.Visible)
        {
            return;
        }

        var students = GetCurrentStudents();
        var candidates = OralRecitationResultsStoreService.GetEligibleStudents(students, GetPickedStudents());
        if (candidates.Count == 0)
        {
            return;
        }

        // The winner is fixed before any animation starts. The flashing names are display only.
        var winner = candidates[Random.Shared.Next(candidates.Count)];
        currentStudent = null;
        // A new turn id invalidates any student key held by an external caller for the previous
        // turn.
        remoteRecitationTurnId = Guid.NewGuid();
        activeResultId = null;
        isPickingStudent = true;
        isPickerWinnerVisible = false;
        PickedStudentText.Text = "Picking a student…";
        // ShowSelectedBox also clears activeResultId and refreshes every control for the picking
        // state.
        ShowSelectedBox(null);

        var usePresentationAnimation = usePresentationPickerControls;
        // Render priority keeps the ticks in step with drawing. The presentation schedule starts
        // at 35 ms, the in-window one stays at 75 ms.
        var timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(usePresentationAnimation ? PresentationSelectionFastMilliseconds : 75) };
        studentPickTimer = timer;
        var ticks = 0;
        var candidateIndex = -1;
        var isHoldingWinner = false;
        timer.Tick += (_, _) =>
        {
            // Stops a timer that a reset or a newer pick has replaced, so an old animation can
            // never assign its winner.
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
                        // progress runs from 1/29 to 1 across ticks 1 to 29, and the interval is
                        // 35 + 485 × progress^2.2 ms. Tick 1 gives about 35.3 ms, tick 15
                        // (progress ≈ 0.517) about 149 ms, and tick 29 gives 520 ms.
                        var progress = ticks / (double)(PresentationSelectionStepCount - 1);
                        timer.Interval = TimeSpan.FromMilliseconds(PresentationSelectionFastMilliseconds + (PresentationSelectionSlowMilliseconds - PresentationSelectionFastMilliseconds) * Math.Pow(progress, 2.2));
                        ShowRandomDifferentStudent();
                        return;
                    }

                    // At tick 30 the winner is shown and held for 450 ms. The next tick falls
                    // through to the finishing block.
                    timer.Interval = TimeSpan.FromMilliseconds(450);
                    isHoldingWinner = true;
                    ShowPickerStudentName(winner, true);
                    return;
                }
            }
            else
            {
                // Ticks 1–13 flash random names, ticks 14–23 hold the winner, and tick 24
                // finishes. At 75 ms that is roughly one second of names, then 0.75 s on the
                // winner.
                if (ticks < 14)
                {
                    ShowRandomDifferentStudent();
                    return;
                }

                if (ticks < 24)
                {
                    ShowPickerStudentName(winner, true);
                    return;
                }
            }

            // Ending the pick is the only place currentStudent gets the winner, after which the
            // controls allow choosing a box.
            timer.Stop();
            studentPickTimer = null;
            isPickingStudent = false;
            currentStudent = winner;
            UpdateRecitationControls();
        };

        if (usePresentationAnimation)
        {
            // With one candidate there is nothing to shuffle, so the winner shows at once and the
            // pick finishes after one 450 ms tick.
            if (candidates.Count == 1)
            {
                isHoldingWinner = true;
                timer.Interval = TimeSpan.FromMilliseconds(450);
                ShowPickerStudentName(winner, true);
            }
            else
            {
                // One name is shown right away so the display changes before the first tick.
                ShowRandomDifferentStudent();
            }
        }

        timer.Start();

        void ShowRandomDifferentStudent()
        {
            // Draws from one fewer index and shifts draws at or above the previous one, so the
            // name just shown never repeats. With 4 candidates and previous index 2, draws 0 and 1
            // stay, and a draw of 2 becomes 3. With one candidate it keeps index 0.
            var nextIndex = Random.Shared.Next(candidateIndex >= 0 && candidates.Count > 1 ? candidates.Count - 1 : candidates.Count);
            if (candidateIndex >= 0 && candidates.Count > 1 && nextIndex >= candidateIndex)
            {
                nextIndex++;
            }

            candidateIndex = nextIndex;
            ShowPickerStudentName(candidates[candidateIndex], false);
        }
    }

    private void ShowPickerStudentName(string name, bool isWinner)
    {
        // Both name texts show the same value. The label and state texts switch between their
        // picking and selected wording.
        isPickerWinnerVisible = isWinner;
        PickedStudentText.Text = BoxSelectionStudentText.Text = name;
        BoxSelectionStudentLabelText.Text = isWinner ? "SELECTED STUDENT" : "PICKING STUDENT";
        PickerStateText.Text = isWinner ? "Selected student" : "Choosing from the current class…";
        NotifyPresentationPickerStateChanged();
    }

    private void ResetCurrentStudent()
    {
        // Stopping and clearing the timer field also makes any queued tick fail its
        // ReferenceEquals guard.
        studentPickTimer?.Stop();
        studentPickTimer = null;
        isPickingStudent = false;
        isPickerWinnerVisible = false;
        currentStudent = null;
        activeResultId = null;
        ShowSelectedBox(null);
        // The turn key becomes empty, so no external call can match a turn that no longer exists.
        remoteRecitationTurnId = Guid.Empty;
    }

    private void OnResetStudentPickerClick(object sender, RoutedEventArgs e) => ResetStudentPicker(true);

    private void ResetStudentPicker(bool focusWindow)
    {
        QuestionSetupPopup.IsOpen = false;
        QuickActionsPopup.IsOpen = false;
        // Makes every student in the current class and term eligible again. Opened boxes are left
        // as they are.
        pickedStudentsByClass.Remove(GetCurrentActivityKey());
        ResetCurrentStudent();
        if (focusWindow)
        {
            FocusRecitationInteraction();
        }
    }

    private void OnNextStudentClick(object sender, RoutedEventArgs e)
    {
        // Returns when the button is disabled, so every route into this handler respects its
        // conditions: a recorded result, students remaining and boxes remaining.
        if (!NextStudentButton.IsEnabled)
        {
            return;
        }

        OnPickStudentClick(sender, e);
        FocusRecitationInteraction();
    }

    private void UpdateRecitationControls()
    {
        // Rebuilds the controls from the turn fields, and callers change those fields before
        // calling it.
        var students = GetCurrentStudents();
        var remainingStudents = OralRecitationResultsStoreService.GetEligibleStudents(students, GetPickedStudents()).Count;
        var hasBoxesAvailable = availableBoxes.Count > 0;
        PickStudentButton.IsEnabled = PickAnotherStudentButton.IsEnabled = !isPickingStudent && remainingStudents > 0 && hasBoxesAvailable;
        PickAnotherStudentButton.Visibility = !usePresentationPickerControls && currentStudent is not null && !isPickingStudent ? Visibility.Visible : Visibility.Collapsed;
        ResetStudentPickerButton.IsEnabled = !isPickingStudent && students.Count > 0;
        RandomizeQuestionsButton.IsEnabled = !isPickingStudent && allQuestions.Count > 1;
        // The picker overlay covers the boxes only in in-window mode, while boxes remain and a
        // pick is running or no student is chosen.
        StudentPickerOverlay.Visibility = !usePresentationPickerControls && hasBoxesAvailable && (isPickingStudent || currentStudent is null) ? Visibility.Visible : Visibility.Collapsed;
        // The boxes are clickable only after a pick has finished, and they are dimmed to a quarter
        // of full opacity otherwise.
        QuestionBoxesItemsControl.IsEnabled = currentStudent is not null && !isPickingStudent;
        QuestionBoxesItemsControl.Opacity = currentStudent is null || isPickingStudent ? .25 : 1;
        CorrectResultButton.Visibility = WrongResultButton.Visibility = isAnswerVisible ? Visibility.Visible : Visibility.Collapsed;
        CorrectResultButton.IsEnabled = WrongResultButton.IsEnabled = isAnswerVisible && !isPickingStudent && canSaveResults && currentStudent is not null && selectedBox is not null;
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
            ? isPickerWinnerVisible ? "Selected student" : "Choosing from the current class…"
            : "Pick a student, then choose a question box.";
        // For example, 25 students with 3 in the picked set gives "22 of 25 students left".
        PickerRemainingText.Text = students.Count == 0
            ? "No students in this class."
            : remainingStudents == 0
                ? "Everyone has been picked. Reset Picker to start again."
                : $"{remainingStudents} of {students.Count} students left · no repeats this round";
        // Found only between marking an answer and the next ShowSelectedBox, because
        // ShowSelectedBox clears activeResultId.
        var completedResult = recitationResults.FirstOrDefault(item => item.Id == activeResultId);
        NextStudentButton.Visibility = !usePresentationPickerControls && completedResult is not null ? Visibility.Visible : Visibility.Collapsed;
        NextStudentButton.IsEnabled = !isPickingStudent && completedResult is not null && remainingStudents > 0 && hasBoxesAvailable;
        // Conditions are checked in priority order: an unreadable results store, then picking, a
        // recorded result, no student, no box, answer hidden, and finally marking.
        RecitationStatusText.Text = !canSaveResults
            ? "Saved results could not be opened. Recording is unavailable."
            : isPickingStudent ? "Choosing from the current class…"
            : completedResult is not null ? $"{completedResult.ResultIcon} {completedResult.ResultText} recorded. Select the other mark to correct it.{(!hasBoxesAvailable ? " All boxes have been chosen." : remainingStudents == 0 ? " Everyone has been picked." : string.Empty)}"
            : currentStudent is null ? "Pick a student first, then choose a question box."
            : selectedBox is null ? "Choose a question box to confirm this student's turn."
            : !isAnswerVisible ? "Show the answer to mark the response."
            : "Mark the answer Correct or Wrong.";
        NotifyPresentationPickerStateChanged();
    }

    private void OnRevealAnswerClick(object sender, RoutedEventArgs e) => RevealAnswer();
    private void OnCorrectResultClick(object sender, RoutedEventArgs e) => RecordAnswerResult(true);
    private void OnWrongResultClick(object sender, RoutedEventArgs e) => RecordAnswerResult(false);

    private void RecordAnswerResult(bool isCorrect)
    {
        // Repeats the button's enabling conditions, so external and keyboard routes cannot record
        // outside a revealed turn.
        if (!isAnswerVisible || !canSaveResults || isPickingStudent || currentStudent is null || selectedBox is null)
        {
            return;
        }

        // Questions are saved first so the stored question with this QuestionId is on disk before
        // a result refers to it. SaveQuestions shows its own warning when it fails.
        if (!SaveQuestions())
        {
            return;
        }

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
        // A new list is built and assigned only after the save succeeds, so on failure the
        // in-memory results still match the file.
        var updatedResults = recitationResults.Where(item => item.Id != result.Id).Append(result).ToList();
        try
        {
            resultsStore!.Save(updatedResults);
        }
        catch
        {
            AppMessageBox.Show("The result could not be saved. Please try marking the answer again.", "Result Not Saved", MessageBoxImage.Warning);
            return;
        }

        recitationResults = updatedResults;
        activeResultId = result.Id;
        UpdateRecitationControls();
        RefreshResults();
    }

    private void OnResultsClick(object sender, RoutedEventArgs e)
    {
        QuestionSetupPopup.IsOpen = false;
        QuickActionsPopup.IsOpen = false;
        // Results are refreshed before the overlay opens. The control update that follows matters
        // because several Can… properties depend on the overlay's visibility.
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
        // Filter events can fire while XAML is loading, before ResultsItemsControl is assigned.
        if (ResultsItemsControl is not null)
        {
            RefreshResults();
        }
    }

    private void RefreshResults()
    {
        CurrentQuestionOnlyCheckBox.IsEnabled = selectedBox is not null;
        // The current-question filter has no meaning without a selected box, so it is unchecked
        // and disabled.
        if (selectedBox is null)
        {
            CurrentQuestionOnlyCheckBox.IsChecked = false;
        }

        var currentClassResults = GetResultsForCurrentClass();
        // IsChecked is nullable, so only an explicit true narrows the results to the selected
        // question. Newest results come first.
        var results = currentClassResults
            .Where(result => CurrentQuestionOnlyCheckBox.IsChecked != true || selectedBox is null || result.QuestionId == selectedBox.Id)
            .OrderByDescending(result => result.RecordedAt)
            .ToList();
        ResultsHeadingText.Text = $"Results | {GetCurrentClassKey()} | {GetCurrentTermKey()}";
        ResultsSummaryText.Text = canSaveResults
            ? $"{results.Count} answers · {results.Count(item => item.IsCorrect)} correct · {results.Count(item => !item.IsCorrect)} wrong"
            : "Saved results could not be opened.";
        ResultsItemsControl.ItemsSource = results.Select(result => new RecitationResultRow(result)).ToList();
        EmptyResultsText.Text = canSaveResults ? "No recorded answers yet." : "Saved results could not be opened.";
        EmptyResultsText.Visibility = results.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The button count uses the unfiltered class-and-term results, not the filtered list.
        ResultsButtonLabel.Text = $"Results ({currentClassResults.Count})";
        NotifyPresentationPickerStateChanged();
    }

    private IReadOnlyList<StoredOralRecitationResult> GetResultsForCurrentClass() => OralRecitationResultsStoreService.GetResultsForClass(
        recitationResults,
        GetCurrentClassKey(),
        NormalizeTermKey(GetCurrentTermKey()));

    protected override void OnClosing(CancelEventArgs e)
    {
        // Stops a running pick so no tick touches the window while it closes.
        studentPickTimer?.Stop();
        base.OnClosing(e);
    }

    public RandomPickerClassOption? PresentationRecitationClass => ClassSelectorComboBox.SelectedItem as RandomPickerClassOption;

    /// <summary>
    /// Empty while no student is selected, including during a pick. Otherwise it is the turn id in
    /// 32-digit form.
    /// </summary>
    public string PresentationRecitationStudentKey => currentStudent is null ? string.Empty : remoteRecitationTurnId.ToString("N");

    public int PresentationQuestionCount => allQuestions.Count;

    public int PresentationRemainingQuestionCount => availableBoxes.Count;

    /// <summary>
    /// Returns box numbers in ascending order, capped at the first 200.
    /// </summary>
    public int[] PresentationAvailableBoxes => availableBoxes
        .OrderBy(box => box.Number)
        .Take(200)
        .Select(box => box.Number)
        .ToArray();

    public string? PresentationQuestionId => selectedBox?.Id;

    public int? PresentationQuestionNumber => selectedBox?.Number;

    public string PresentationQuestion => selectedBox?.Question ?? string.Empty;

    /// <summary>
    /// The answer text stays empty until it has been revealed.
    /// </summary>
    public string PresentationAnswer => isAnswerVisible ? selectedBox?.Answer ?? string.Empty : string.Empty;

    public bool IsPresentationAnswerVisible => isAnswerVisible;

    public bool CanChoosePresentationQuestion =>
        HasPresentationSelectedStudent &&
        selectedBox is null &&
        availableBoxes.Count > 0 &&
        ResultsOverlay.Visibility != Visibility.Visible;

    public bool CanRevealPresentationAnswer =>
        HasPresentationSelectedStudent &&
        selectedBox is not null &&
        !isAnswerVisible &&
        ResultsOverlay.Visibility != Visibility.Visible;

    public bool CanMarkPresentationAnswer =>
        HasPresentationSelectedStudent &&
        selectedBox is not null &&
        isAnswerVisible &&
        canSaveResults &&
        ResultsOverlay.Visibility != Visibility.Visible;

    /// <summary>
    /// Null when no result was recorded for the current turn.
    /// </summary>
    public bool? PresentationRecordedResult =>
        recitationResults.FirstOrDefault(item => item.Id == activeResultId)?.IsCorrect;

    public int PresentationResultCount => GetResultsForCurrentClass().Count;

    public int PresentationCorrectCount => GetResultsForCurrentClass().Count(item => item.IsCorrect);

    public void SetPresentationRecitationContext(
        RandomPickerClassOption option,
        int term)
    {
        // Terms 1 to 3 map to "Term 1" to "Term 3". The class must be one of the options kept in
        // the constructor.
        if (isPickingStudent || !classOptions.Contains(option) || term is < 1 or > 3)
        {
            throw new InvalidOperationException(
                "Wait for the picker, then choose an available class and term.");
        }

        ResultsOverlay.Visibility = Visibility.Collapsed;
        // Setting the selections fires the selection handlers, which reload questions, reset the
        // student and, for a term change, save the term. This happens only when the value actually
        // changes.
        ClassSelectorComboBox.SelectedItem = option;
        TermSelectorComboBox.SelectedItem = $"Term {term}";
        UpdateRecitationControls();
    }

    private void RequirePresentationTurn(string studentKey, string? questionId = null)
    {
        // The student key must match the current turn. A question id, when given, must match the
        // open box.
        if (!HasPresentationSelectedStudent ||
            studentKey != PresentationRecitationStudentKey ||
            (questionId is not null && questionId != selectedBox?.Id))
        {
            throw new InvalidOperationException(
                "The learner or question changed. Check the current turn before trying again.");
        }
    }

    public void ChoosePresentationQuestion(int number, string studentKey)
    {
        RequirePresentationTurn(studentKey);
        var box = availableBoxes.FirstOrDefault(candidate => candidate.Number == number);
        if (!CanChoosePresentationQuestion || box is null || !box.IsAvailable)
        {
            throw new InvalidOperationException(
                "Choose an available question box for the current learner.");
        }

        // Reuses the click handler through a synthetic Button whose Tag is the box, so the
        // handler's pattern match accepts it and its own guards run as well.
        OnQuestionBoxClick(new Button { Tag = box }, new RoutedEventArgs());
    }

    public void RevealPresentationAnswer(string studentKey, string questionId)
    {
        RequirePresentationTurn(studentKey, questionId);
        if (!CanRevealPresentationAnswer)
        {
            throw new InvalidOperationException("Choose a question before revealing its answer.");
        }

        RevealAnswer();
    }

    public void MarkPresentationAnswer(
        string studentKey,
        string questionId,
        bool correct)
    {
        RequirePresentationTurn(studentKey, questionId);
        if (!CanMarkPresentationAnswer)
        {
            throw new InvalidOperationException("Reveal the answer before recording Correct or Wrong.");
        }

        // RecordAnswerResult returns quietly when saving fails, and activeResultId only changes
        // after a successful save. Comparing the recorded result is how that failure is detected
        // here.
        RecordAnswerResult(correct);
        if (PresentationRecordedResult != correct)
        {
            throw new InvalidOperationException(
                "The result was not saved. Check Windows before trying again.");
        }
    }

    public void ShowPresentationQuestionBoxes(
        string studentKey,
        string questionId)
    {
        RequirePresentationTurn(studentKey, questionId);
        if (ResultsOverlay.Visibility == Visibility.Visible)
        {
            throw new InvalidOperationException("Close the Windows results view first.");
        }

        // Returns to the box grid. ShowSelectedBox also clears activeResultId, which ends the
        // recorded-result state of the turn.
        ShowSelectedBox(null);
    }

    public void ResetPresentationQuestionBoxes()
    {
        if (isPickingStudent)
        {
            throw new InvalidOperationException("Wait for the current selection to finish.");
        }

        // Reopens every box of the current class and term through the same handler as the button.
        OnResetBoxesClick(this, new RoutedEventArgs());
    }

    public OralRecitationWindow(
        IEnumerable<RandomPickerClassOption>? classOptions = null,
        string? preferredClassName = null,
        string? storageDirectory = null,
        string? preferredTermKey = null)
    {
        // Without a given directory, the files go in a CyreDor folder under the user's local
        // application data.
        this.storageDirectory = storageDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyreDor");
        InitializeComponent();
        TermSelectorComboBox.ItemsSource = RecitationTermOptions;
        // The term is set before questionsLoaded is true, so the resulting selection event returns
        // without saving the term or reloading. An unknown preferred term becomes "Term 1".
        TermSelectorComboBox.SelectedItem = string.IsNullOrWhiteSpace(preferredTermKey) ? LoadSelectedTermKey() : NormalizeTermKey(preferredTermKey);
        // Classes without students are dropped. The list must exist before LoadQuestions, which
        // uses it to spread an older array-form store across classes.
        this.classOptions = classOptions?.Where(option => option.StudentNames.Count > 0).ToList() ?? [];
        ClassSelectorComboBox.ItemsSource = this.classOptions;
        ClassSelectorComboBox.SelectedItem = RandomPickerClassOptionMatcher.FindPreferredClassOption(this.classOptions, preferredClassName);
        if (ClassSelectorComboBox.SelectedItem is null)
        {
            // Falls back to the first class, or to no selection when the list is empty.
            ClassSelectorComboBox.SelectedIndex = this.classOptions.Count > 0 ? 0 : -1;
        }

        ClassSelectorPanel.Visibility = this.classOptions.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        QuestionBoxesItemsControl.ItemsSource = allQuestions;
        // Questions load before box state, because LoadSelectedBoxState maps stored question ids
        // to positions in questionsByClass.
        LoadQuestions();
        questionsLoaded = true;
        LoadCurrentClassQuestions();
        LoadSelectedBoxState();
        ApplySelectedBoxStateForCurrentClass();
        InitializeRecitation();
        ShowSelectedBox(null);
        SetHeaderVisible(false);
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // With external controls, focus is left to the presentation surface.
        if (!UsesExternalPresentationPickerControls)
        {
            Focus();
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();

    private void OnQuestionSetupClick(object sender, RoutedEventArgs e)
    {
        // The mounted header's window is brought forward first so the popup opens with it.
        ActivatePresentationHeaderOwner();
        QuickActionsPopup.IsOpen = false;
        SetHeaderVisible(true);
        QuestionSetupPopup.IsOpen = true;
        ApplyQuestionSetupPopupButtonContrast();
        QuestionInputTextBox.Focus();
    }

    private void OnQuickActionsClick(object sender, RoutedEventArgs e)
    {
        ActivatePresentationHeaderOwner();
        QuestionSetupPopup.IsOpen = false;
        SetHeaderVisible(true);
        QuickActionsPopup.IsOpen = true;
        ApplyQuickActionsButtonContrast();
        (ResetStudentPickerButton.IsEnabled ? ResetStudentPickerButton : ResultsButton).Focus();
    }

    /// <summary>
    /// The white text is applied now and again once the dispatcher reaches Loaded priority, after
    /// the opened popup has had its layout pass.
    /// </summary>
    private void ApplyQuickActionsButtonContrast()
    {
        ApplyWhiteButtonText(ResetStudentPickerButton, ResetStudentPickerButtonLabel);
        ApplyWhiteButtonText(ResetQuestionsButton, ResetQuestionsButtonLabel);
        ApplyWhiteButtonText(RandomizeQuestionsButton, RandomizeQuestionsButtonLabel);
        ApplyWhiteButtonText(ResultsButton, ResultsButtonLabel);
        Dispatcher.BeginInvoke(new Action(() =>
        {
            ApplyWhiteButtonText(ResetStudentPickerButton, ResetStudentPickerButtonLabel);
            ApplyWhiteButtonText(ResetQuestionsButton, ResetQuestionsButtonLabel);
            ApplyWhiteButtonText(RandomizeQuestionsButton, RandomizeQuestionsButtonLabel);
            ApplyWhiteButtonText(ResultsButton, ResultsButtonLabel);
        }), DispatcherPriority.Loaded);
    }

    private void ApplyQuestionSetupPopupButtonContrast()
    {
        ApplyWhiteButtonText(AddQuestionButton, AddQuestionButtonLabel);
        ApplyWhiteButtonText(ResetBoxesButton, ResetBoxesButtonLabel);
        ApplyWhiteButtonText(ClearQuestionsButton, ClearQuestionsButtonLabel);
        ApplyWhiteButtonText(CopyQuestionsButton, CopyQuestionsButtonLabel);
        Dispatcher.BeginInvoke(new Action(() =>
        {
            ApplyWhiteButtonText(AddQuestionButton, AddQuestionButtonLabel);
            ApplyWhiteButtonText(ResetBoxesButton, ResetBoxesButtonLabel);
            ApplyWhiteButtonText(ClearQuestionsButton, ClearQuestionsButtonLabel);
            ApplyWhiteButtonText(CopyQuestionsButton, CopyQuestionsButtonLabel);
        }), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Sets the button's Foreground, the inherited TextElement foreground and the label's own
    /// Foreground, so the label is white whichever one it takes.
    /// </summary>
    private static void ApplyWhiteButtonText(Button button, TextBlock label)
    {
        button.Foreground = Brushes.White;
        button.SetValue(TextElement.ForegroundProperty, Brushes.White);
        label.Foreground = Brushes.White;
    }

    private void OnHeaderPopupClosed(object? sender, EventArgs e)
    {
        if (!ShouldKeepHeaderVisible())
        {
            SetHeaderVisible(false);
        }
    }

    private void OnRootMouseMove(object sender, MouseEventArgs e)
    {
        // A mouse move either keeps the header shown or hides it, based on open interactions and
        // the pointer's height.
        if (ShouldKeepHeaderVisible())
        {
            SetHeaderVisible(true);
            return;
        }

        SetHeaderVisible(false);
    }

    private void OnRootMouseLeave(object sender, MouseEventArgs e)
    {
        // Leaving the window hides the header unless a popup or drop-down is open.
        if (!IsHeaderInteractionOpen())
        {
            SetHeaderVisible(false);
        }
    }

    private void OnHeaderHoverMouseEnter(object sender, MouseEventArgs e) => SetHeaderVisible(true);

    private void OnHeaderHoverMouseLeave(object sender, MouseEventArgs e)
    {
        if (!ShouldKeepHeaderVisible())
        {
            SetHeaderVisible(false);
        }
    }

    private void OnClassSelectionChanged(object sender, SelectionChangedEventArgs e) => RefreshClassTermContext();

    private void OnTermSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection events raised during construction are ignored, so the startup term is not
        // saved back.
        if (!questionsLoaded)
        {
            return;
        }

        SaveSelectedTermKey();
        RefreshClassTermContext();
    }

    private void RefreshClassTermContext()
    {
        if (!questionsLoaded)
        {
            return;
        }

        // Questions are loaded before the student reset and the box state. Reversing this would
        // rebuild the boxes from the previous class's question list.
        LoadCurrentClassQuestions();
        ResetCurrentStudent();
        RefreshResults();
        QuestionInputTextBox.Clear();
        AnswerInputTextBox.Clear();
        ApplySelectedBoxStateForCurrentClass();
        ShowSelectedBox(null);
        // The header is shown because a selection change comes from interacting with it.
        SetHeaderVisible(true);
    }

    private void OnClassDropDownOpened(object? sender, EventArgs e) => SetHeaderVisible(true);

    private void OnTermDropDownOpened(object? sender, EventArgs e) => SetHeaderVisible(true);

    /// <summary>
    /// Shares the class drop-down's closing logic.
    /// </summary>
    private void OnTermDropDownClosed(object? sender, EventArgs e) => OnClassDropDownClosed(sender, e);

    private void OnRecitationHeaderSizeChanged(object sender, SizeChangedEventArgs e) => UpdateRecitationHeaderLayout(e.NewSize.Width);

    private void UpdateRecitationHeaderLayout(double width)
    {
        // Does nothing while the panels belong to an external host or before the controls exist.
        if (UsesExternalPresentationPickerControls || IsPresentationHeaderMounted || width <= 0 || HeaderClassTermSelectorsPanel is null || ClassSelectorPanel is null)
        {
            return;
        }

        // Layout is reapplied only when the width crosses 1000. Going from 980 to 1020 switches to
        // wide, and 1020 to 1100 changes nothing.
        var isWide = width >= 1000;
        if (isWideRecitationHeader == isWide)
        {
            return;
        }

        isWideRecitationHeader = isWide;
        // Wide puts the selectors in row 0, column 1 at 408 wide with a 260 class box. Narrow
        // moves them to row 1, spanning three columns at 468 with a 320 class box.
        Grid.SetRow(HeaderClassTermSelectorsPanel, isWide ? 0 : 1);
        Grid.SetColumn(HeaderClassTermSelectorsPanel, isWide ? 1 : 0);
        Grid.SetColumnSpan(HeaderClassTermSelectorsPanel, isWide ? 1 : 3);
        HeaderClassTermSelectorsPanel.Width = isWide ? 408 : 468;
        HeaderClassTermSelectorsPanel.Margin = isWide ? new Thickness(0, 0, 12, 0) : new Thickness(0, 8, 0, 0);
        ClassSelectorPanel.Width = isWide ? 260 : 320;
    }

    private void OnClassDropDownClosed(object? sender, EventArgs e)
    {
        if (!ShouldKeepHeaderVisible())
        {
            SetHeaderVisible(false);
        }
    }

    private void SetHeaderVisible(bool isVisible)
    {
        // External controls or a mounted header force the header hidden whatever the caller asks.
        isVisible = isVisible && !UsesExternalPresentationPickerControls && !IsPresentationHeaderMounted;
        AutoHideHeaderPanel.Opacity = isVisible ? 1 : 0;
        AutoHideHeaderPanel.IsHitTestVisible = isVisible;
        HeaderHoverZone.IsHitTestVisible = isVisible;
        // Hidden, the main content spans rows 0 to 2. Shown, it moves to row 2 below the header.
        Grid.SetRow(MainContentPanel, isVisible ? 2 : 0);
        Grid.SetRowSpan(MainContentPanel, isVisible ? 1 : 3);
    }

    private bool IsMouseNearHeader() =>
        !UsesExternalPresentationPickerControls &&
        Mouse.GetPosition(OralRecitationRoot).Y <= HeaderRevealHeight;

    private bool IsHeaderInteractionOpen() =>
        QuestionSetupPopup.IsOpen ||
        QuickActionsPopup.IsOpen ||
        ClassSelectorComboBox.IsDropDownOpen ||
        TermSelectorComboBox.IsDropDownOpen ||
        CopyTargetComboBox.IsDropDownOpen;

    /// <summary>
    /// The keep-visible zone is the larger of 122 and the header's height plus 40. A 100-high
    /// header keeps it shown down to 140.
    /// </summary>
    private bool IsMouseInVisibleHeaderArea() =>
        AutoHideHeaderPanel.Opacity > 0 &&
        Mouse.GetPosition(OralRecitationRoot).Y <= Math.Max(HeaderKeepVisibleHeight, AutoHideHeaderPanel.ActualHeight + HeaderRevealHeight);

    private bool ShouldKeepHeaderVisible() =>
        !UsesExternalPresentationPickerControls &&
        !IsPresentationHeaderMounted &&
        (IsHeaderInteractionOpen() || IsMouseNearHeader() || IsMouseInVisibleHeaderArea());

    private void OnWindowDragMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Presses on buttons, text boxes, scroll bars, combo boxes and list boxes are left to
        // those controls. A maximized window is not dragged.
        if (e.ButtonState != MouseButtonState.Pressed || WindowState == WindowState.Maximized || IsInteractiveSource(e.OriginalSource))
        {
            return;
        }

        DragMove();
    }

    private void OnWindowPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Space reveals the answer only when a box is open, the answer is still hidden, no popup,
        // drop-down or results view is open, and the key did not come from a control or text box.
        if (e.Key != Key.Space ||
            selectedBox is null ||
            isAnswerVisible ||
            ClassSelectorComboBox.IsDropDownOpen ||
            TermSelectorComboBox.IsDropDownOpen ||
            QuestionSetupPopup.IsOpen ||
            QuickActionsPopup.IsOpen ||
            ResultsOverlay.Visibility == Visibility.Visible ||
            IsInteractiveSource(e.OriginalSource) ||
            IsTextInputSource(e.OriginalSource))
        {
            return;
        }

        RevealAnswer();
        // Marking the key handled keeps Space from also reaching another control.
        e.Handled = true;
    }

    private void OnAddQuestionClick(object sender, RoutedEventArgs e)
    {
        ActivatePresentationHeaderOwner();
        var question = QuestionInputTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(question))
        {
            AppMessageBox.Show("Add a question before creating a numbered box.", "Question Needed", MessageBoxImage.Warning);
            QuestionInputTextBox.Focus();
            return;
        }

        // The new box takes the next number after the highest existing one and starts available.
        var box = new OralRecitationBox(GetNextQuestionNumber(), question, AnswerInputTextBox.Text.Trim());
        allQuestions.Add(box);
        if (box.IsAvailable)
        {
            availableBoxes.Add(box);
        }

        // The box stays in the window even if saving fails. SaveQuestions only warns.
        SaveQuestions();
        UpdateBoxStatus();
        QuestionInputTextBox.Clear();
        AnswerInputTextBox.Clear();
        QuestionInputTextBox.Focus();
    }

    private void OnResetBoxesClick(object sender, RoutedEventArgs e)
    {
        QuestionSetupPopup.IsOpen = false;
        QuickActionsPopup.IsOpen = false;
        ResultsOverlay.Visibility = Visibility.Collapsed;
        ResetAvailableBoxes();
        ShowSelectedBox(null);
        FocusRecitationInteraction();
    }

    private void OnRandomizeQuestionsClick(object sender, RoutedEventArgs e)
    {
        if (isPickingStudent || allQuestions.Count < 2)
        {
            return;
        }

        ActivatePresentationHeaderOwner();
        var activityKey = GetCurrentActivityKey();
        // Keeps the pre-shuffle boxes in number order, both to restore them and to compare with
        // the shuffle.
        var originalOrder = allQuestions.OrderBy(box => box.Number).ToArray();
        var selectedNumbers = GetSelectedBoxSet(activityKey);
        // Opened boxes are remembered by question id, so progress follows each question to its new
        // number.
        var usedQuestionIds = originalOrder
            .Where(box => selectedNumbers.Contains(box.Number))
            .Select(box => box.Id)
            .ToHashSet(StringComparer.Ordinal);
        // Current questions and progress are saved before anything changes. Stopping on failure
        // keeps the order unchanged.
        if (!SaveQuestions())
        {
            return;
        }

        if (!SaveSelectedBoxState())
        {
            AppMessageBox.Show("Question progress could not be saved. The question order was kept.", "Questions Not Randomized", MessageBoxImage.Warning);
            return;
        }

        var shuffled = originalOrder.ToArray();
        // Fisher–Yates shuffle, repeated until the order differs from the original. The
        // two-question minimum guarantees a different order exists.
        do
        {
            for (var index = shuffled.Length - 1; index > 0; index--)
            {
                var swapIndex = Random.Shared.Next(index + 1);
                (shuffled[index], shuffled[swapIndex]) = (shuffled[swapIndex], shuffled[index]);
            }
        }
        while (Enumerable.SequenceEqual(shuffled, originalOrder));

        allQuestions.Clear();
        for (var index = 0; index < shuffled.Length; index++)
        {
            var box = shuffled[index];
            // Boxes are renumbered 1..n in shuffled order with their ids kept.
            allQuestions.Add(new OralRecitationBox(index + 1, box.Question, box.Answer, box.Id));
        }

        // If the new order cannot be saved, the original boxes are restored and the box state is
        // reapplied to them.
        if (!SaveQuestions())
        {
            allQuestions.Clear();
            foreach (var box in originalOrder)
            {
                allQuestions.Add(box);
            }

            ApplySelectedBoxStateForCurrentClass();
            return;
        }

        selectedNumbers.Clear();
        // For example, an opened box 2 whose question lands at position 5 makes the opened set
        // {5}.
        selectedNumbers.UnionWith(allQuestions.Where(box => usedQuestionIds.Contains(box.Id)).Select(box => box.Number));
        SaveSelectedBoxState();
        ApplySelectedBoxStateForCurrentClass();
        QuestionSetupPopup.IsOpen = false;
        QuickActionsPopup.IsOpen = false;
        ResultsOverlay.Visibility = Visibility.Collapsed;
        ShowSelectedBox(null);
        FocusRecitationInteraction();
    }

    private void OnClearQuestionsClick(object sender, RoutedEventArgs e)
    {
        if (allQuestions.Count == 0)
        {
            return;
        }

        ActivatePresentationHeaderOwner();
        // Nothing is deleted unless the user confirms.
        if (!AppMessageBox.ShowChoice($"Delete all oral recitation questions for {GetCurrentClassKey()} ({GetCurrentTermKey()})?", "Clear Questions", "Clear", "Keep", MessageBoxImage.Warning))
        {
            return;
        }

        allQuestions.Clear();
        availableBoxes.Clear();
        // The progress for this class and term is removed along with the questions, so a later box
        // 1 does not start out opened.
        selectedBoxNumbersByClass.Remove(GetCurrentActivityKey());
        selectedBox = null;
        isAnswerVisible = false;
        SaveQuestions();
        SaveSelectedBoxState();
        ShowSelectedBox(null);
        UpdateBoxStatus();
    }

    private void OnQuestionBoxClick(object sender, RoutedEventArgs e)
    {
        if (currentStudent is null ||
            isPickingStudent ||
            ResultsOverlay.Visibility == Visibility.Visible ||
            sender is not Button { Tag: OralRecitationBox box } ||
            !box.IsAvailable)
        {
            return;
        }

        // The student joins the picked set only here, when a box is opened.
        GetPickedStudents().Add(currentStudent);
        availableBoxes.Remove(box);
        box.IsAvailable = false;
        GetSelectedBoxSet(GetCurrentActivityKey()).Add(box.Number);
        // Progress is written right away. The box stays opened in the window even if the write
        // fails.
        SaveSelectedBoxState();
        ShowSelectedBox(box);
        UpdateBoxStatus();
        // Focus returns to the window so Space can reveal the answer.
        Focus();
    }

    private void OnShowBoxesClick(object sender, RoutedEventArgs e)
    {
        ShowSelectedBox(null);
        Focus();
    }

    private void ShowSelectedBox(OralRecitationBox? box)
    {
        // Any change of box hides the answer and ends the recorded-result state, so a new box
        // always needs a new reveal and mark.
        selectedBox = box;
        isAnswerVisible = false;
        QuestionContentScrollViewer.ScrollToTop();
        activeResultId = null;
        UpdateRecitationControls();
        RefreshResults();
        if (box is null)
        {
            QuestionDisplayPanel.Visibility = Visibility.Collapsed;
            QuestionDisplaySpacer.Visibility = Visibility.Collapsed;
            QuestionBoxesPanel.Visibility = Visibility.Visible;
            // The empty-grid hint depends on whether any questions exist.
            CurrentQuestionText.Text = allQuestions.Count == 0 ? "Add questions to create hidden numbered boxes." : "Choose a numbered box.";
            CurrentAnswerText.Text = "Answer hidden";
            CurrentAnswerText.Foreground = BrushFrom("#B9D7DC");
            AnswerPanel.Visibility = Visibility.Collapsed;
            AnswerPanel.Background = BrushFrom("#12323A");
            AnswerPanel.BorderBrush = BrushFrom("#2A7180");
            return;
        }

        QuestionDisplayPanel.Visibility = Visibility.Visible;
        QuestionDisplaySpacer.Visibility = Visibility.Collapsed;
        QuestionBoxesPanel.Visibility = Visibility.Collapsed;
        CurrentQuestionText.Text = box.Question;
        CurrentAnswerText.Text = "Answer hidden";
        CurrentAnswerText.Foreground = BrushFrom("#B9D7DC");
        AnswerPanel.Visibility = Visibility.Collapsed;
        AnswerPanel.Background = BrushFrom("#12323A");
        AnswerPanel.BorderBrush = BrushFrom("#2A7180");
    }

    private void RevealAnswer()
    {
        if (selectedBox is null)
        {
            return;
        }

        isAnswerVisible = true;
        AnswerPanel.Visibility = Visibility.Visible;
        // A blank stored answer shows a placeholder instead of an empty panel.
        CurrentAnswerText.Text = string.IsNullOrWhiteSpace(selectedBox.Answer) ? "No correct answer saved." : selectedBox.Answer;
        CurrentAnswerText.Foreground = BrushFrom("#FCEB8A");
        AnswerPanel.Background = BrushFrom("#193B39");
        AnswerPanel.BorderBrush = BrushFrom("#F3B49E");
        UpdateRecitationControls();
    }

    private void ResetAvailableBoxes()
    {
        // Forgets the opened boxes for the current class and term, writes that, then rebuilds
        // availability.
        selectedBoxNumbersByClass.Remove(GetCurrentActivityKey());
        SaveSelectedBoxState();
        ApplySelectedBoxStateForCurrentClass();
    }

    private void ApplySelectedBoxStateForCurrentClass()
    {
        availableBoxes.Clear();
        var selectedNumbers = GetSelectedBoxSet(GetCurrentActivityKey());
        // Walks boxes in number order, so availableBoxes always ends up ascending.
        foreach (var box in allQuestions.OrderBy(item => item.Number))
        {
            box.IsAvailable = !selectedNumbers.Contains(box.Number);
            if (box.IsAvailable)
            {
                availableBoxes.Add(box);
            }
        }

        UpdateBoxStatus();
    }

    private void UpdateBoxStatus()
    {
        QuestionCountText.Text = allQuestions.Count == 0 ? "No questions yet" : $"{availableBoxes.Count} of {allQuestions.Count} boxes left";
        // The empty panel shows when no boxes remain. Its text tells apart no questions from all
        // chosen.
        EmptyBoxesPanel.Visibility = availableBoxes.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        EmptyBoxesText.Text = allQuestions.Count == 0 ? "Add questions to begin." : "All boxes have been chosen.";
        UpdateRecitationControls();
    }

    /// <summary>
    /// For example, boxes 1, 2 and 5 give 6.
    /// </summary>
    private int GetNextQuestionNumber() => allQuestions.Count == 0 ? 1 : allQuestions.Max(item => item.Number) + 1;

    private void LoadCurrentClassQuestions()
    {
        allQuestions.Clear();
        if (questionsByClass.TryGetValue(GetCurrentActivityKey(), out var questions))
        {
            foreach (var question in questions)
            {
                // Boxes are numbered 1..n in stored order, and the stored ids are kept.
                allQuestions.Add(new OralRecitationBox(allQuestions.Count + 1, question.Question, question.Answer, question.Id));
            }
        }

        // Copy targets exclude the current class and keep one option per normalized class name.
        CopyTargetComboBox.ItemsSource = classOptions
            .Where(option => !string.Equals(NormalizeClassKey(option.ClassName), GetCurrentClassKey(), StringComparison.OrdinalIgnoreCase))
            .GroupBy(option => NormalizeClassKey(option.ClassName), StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();
        CopyTargetComboBox.SelectedIndex = -1;
    }

    private void OnCopyQuestionsClick(object sender, RoutedEventArgs e)
    {
        ActivatePresentationHeaderOwner();
        if (allQuestions.Count == 0 || CopyTargetComboBox.SelectedItem is not RandomPickerClassOption target)
        {
            AppMessageBox.Show("Add questions and select a destination class first.", "Copy Questions", MessageBoxImage.Warning);
            return;
        }

        // The copy goes to the same term of the target class.
        var targetKey = GetClassTermKey(target.ClassName, GetCurrentTermKey());
        if (!questionsByClass.TryGetValue(targetKey, out var targetQuestions))
        {
            targetQuestions = [];
            questionsByClass[targetKey] = targetQuestions;
        }

        var copiedQuestions = allQuestions
            .OrderBy(box => box.Number)
            .Select(box => new StoredOralRecitationQuestion { Question = box.Question, Answer = box.Answer })
            .ToList();
        // Opened numbers beyond the target's current count are dropped, because the copied
        // questions will take those positions. A target with 3 questions and opened {2, 5} keeps
        // only 2.
        GetSelectedBoxSet(targetKey).RemoveWhere(number => number > targetQuestions.Count);
        // Copies are appended with new ids, and existing target questions are kept.
        targetQuestions.AddRange(copiedQuestions);
        if (SaveQuestions())
        {
            SaveSelectedBoxState();
            AppMessageBox.Show($"Copied {copiedQuestions.Count} questions and answers to {target.ClassName} ({GetCurrentTermKey()}). Existing questions were kept.", "Questions Copied", MessageBoxImage.Information);
        }
    }

    private void LoadQuestions()
    {
        if (!File.Exists(StoreFilePath))
        {
            return;
        }

        try
        {
            var json = File.ReadAllText(StoreFilePath);
            using var document = JsonDocument.Parse(json);
            // Ids count as stored only when the root is an object and every question in every
            // class carries a non-blank string Id.
            questionIdsPersisted = document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.EnumerateObject().All(classEntry =>
                    classEntry.Value.ValueKind == JsonValueKind.Array &&
                    classEntry.Value.EnumerateArray().All(question =>
                        question.ValueKind == JsonValueKind.Object &&
                        question.TryGetProperty("Id", out var id) &&
                        id.ValueKind == JsonValueKind.String &&
                        !string.IsNullOrWhiteSpace(id.GetString())));

            Dictionary<string, List<StoredOralRecitationQuestion>> storedQuestions;
            // An object root maps activity keys to lists. An array root is an older single list,
            // deserialized once for each class so no class shares a list object.
            if (document.RootElement.ValueKind != JsonValueKind.Array)
            {
                storedQuestions = JsonSerializer.Deserialize<Dictionary<string, List<StoredOralRecitationQuestion>>>(json, JsonOptions) ?? new();
            }
            else
            {
                IEnumerable<string> classKeys = classOptions.Count > 0
                    ? classOptions.Select(option => NormalizeClassKey(option.ClassName))
                    : ["Default Class"];
                storedQuestions = classKeys
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(
                        key => key,
                        _ => JsonSerializer.Deserialize<List<StoredOralRecitationQuestion>>(json, JsonOptions) ?? [],
                        StringComparer.OrdinalIgnoreCase);
            }

            foreach (var (classKey, questions) in storedQuestions)
            {
                // Blank questions are dropped and text is trimmed. Questions without an id get a
                // new one, which is why the id flag above stays false until the next save.
                questionsByClass[NormalizeClassKey(classKey)] = (questions ?? [])
                    .Where(item => item is not null && !string.IsNullOrWhiteSpace(item.Question))
                    .Select(item => new StoredOralRecitationQuestion
                    {
                        Id = string.IsNullOrWhiteSpace(item.Id) ? Guid.NewGuid().ToString("N") : item.Id,
                        Question = item.Question.Trim(),
                        Answer = item.Answer?.Trim() ?? string.Empty
                    })
                    .ToList();
            }
        }
        catch
        {
            // An unreadable store disables question saving for the session, so a later save
            // cannot overwrite the other classes' questions.
            questionsByClass.Clear();
            questionIdsPersisted = false;
            canSaveQuestions = false;
        }
    }

    private bool SaveQuestions()
    {
        try
        {
            if (!canSaveQuestions)
            {
                // When saving is disabled, the throw sends the call down the same warning path as
                // a failed write.
                throw new InvalidOperationException();
            }

            var questions = allQuestions
                .OrderBy(item => item.Number)
                .Select(item => new StoredOralRecitationQuestion { Id = item.Id, Question = item.Question, Answer = item.Answer })
                .ToList();
            // The written store is a copy with the current list replaced. The in-memory map
            // changes only after the write succeeds.
            var store = new Dictionary<string, List<StoredOralRecitationQuestion>>(questionsByClass, StringComparer.OrdinalIgnoreCase)
            {
                [GetCurrentActivityKey()] = questions
            };
            WriteStoreAtomically(StoreFilePath, JsonSerializer.Serialize(store, JsonOptions));
            questionsByClass[GetCurrentActivityKey()] = questions;
            questionIdsPersisted = true;
            return true;
        }
        catch
        {
            AppMessageBox.Show("Questions could not be saved. They are available in this window, but may be lost when it closes.", "Questions Not Saved", MessageBoxImage.Warning);
            return false;
        }
    }

    private void LoadSelectedBoxState()
    {
        selectedBoxNumbersByClass.Clear();
        if (!File.Exists(SelectedBoxesStoreFilePath))
        {
            return;
        }

        try
        {
            var states = JsonSerializer.Deserialize<List<StoredOralRecitationClassState>>(File.ReadAllText(SelectedBoxesStoreFilePath), JsonOptions) ?? [];
            foreach (var state in states)
            {
                var classKey = NormalizeClassKey(state.ClassKey);
                HashSet<int> selectedNumbers;
                // Stored ids are preferred and mapped to their 1-based positions in the loaded
                // questions. An unknown class gives an empty set.
                if (state.SelectedQuestionIds is not null)
                {
                    var selectedIds = state.SelectedQuestionIds.ToHashSet(StringComparer.Ordinal);
                    selectedNumbers = questionsByClass.TryGetValue(classKey, out var questions)
                        ? questions
                            .Select((question, index) => (question.Id, Number: index + 1))
                            .Where(question => selectedIds.Contains(question.Id))
                            .Select(question => question.Number)
                            .ToHashSet()
                        : [];
                }
                else
                {
                    // Files without ids fall back to stored numbers, keeping only positive ones.
                    selectedNumbers = (state.SelectedBoxNumbers ?? []).Where(number => number > 0).ToHashSet();
                }

                // Empty sets and blank keys are not kept.
                if (!string.IsNullOrWhiteSpace(classKey) && selectedNumbers.Count != 0)
                {
                    selectedBoxNumbersByClass[classKey] = selectedNumbers;
                }
            }
        }
        catch
        {
            // An unreadable file leaves every box available.
            selectedBoxNumbersByClass.Clear();
        }
    }

    private bool SaveSelectedBoxState()
    {
        try
        {
            // Empty entries are skipped and keys are sorted. Each saved entry holds its numbers
            // and, while ids are stored, the id at position number − 1 for each in-range number.
            var states = selectedBoxNumbersByClass
                .Where(pair => !string.IsNullOrWhiteSpace(pair.Key) && pair.Value.Count > 0)
                .OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
                .Select(pair => new StoredOralRecitationClassState
                {
                    ClassKey = pair.Key,
                    SelectedBoxNumbers = pair.Value.OrderBy(number => number).ToList(),
                    SelectedQuestionIds = questionIdsPersisted && questionsByClass.TryGetValue(pair.Key, out var questions)
                        ? pair.Value
                            .Where(number => number > 0 && number <= questions.Count)
                            .Select(number => questions[number - 1].Id)
                            .Distinct(StringComparer.Ordinal)
                            .ToList()
                        : null
                })
                .ToList();
            WriteStoreAtomically(SelectedBoxesStoreFilePath, JsonSerializer.Serialize(states, JsonOptions));
            return true;
        }
        catch
        {
            // Failure only shows as the return value. Callers decide whether to warn.
            return false;
        }
    }

    private static void WriteStoreAtomically(string path, string json)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A unique temporary name means concurrent writers never share a temporary file.
        var tempPath = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            using (var stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(Encoding.UTF8.GetBytes(json));
                // Flushing with true pushes the bytes to disk before the target is replaced.
                stream.Flush(true);
            }

            // Replacing the target in one move means readers see either the old file or the new
            // one, never a partly written file.
            File.Move(tempPath, path, true);
        }
        finally
        {
            // After a successful move the temporary file is gone, and File.Delete does nothing for
            // a missing file. After a failure it removes the leftover.
            File.Delete(tempPath);
        }
    }

    private HashSet<int> GetSelectedBoxSet(string classKey)
    {
        // Creates and stores an empty set on first use, so callers can add numbers to the returned
        // set directly.
        classKey = NormalizeClassKey(classKey);
        if (!selectedBoxNumbersByClass.TryGetValue(classKey, out var selectedNumbers))
        {
            selectedNumbers = [];
            selectedBoxNumbersByClass[classKey] = selectedNumbers;
        }

        return selectedNumbers;
    }

    /// <summary>
    /// With no class selected, activity falls under "Default Class".
    /// </summary>
    private string GetCurrentClassKey() => ClassSelectorComboBox.SelectedItem is RandomPickerClassOption option
        ? NormalizeClassKey(option.ClassName)
        : "Default Class";

    private string GetCurrentTermKey() => NormalizeTermKey(TermSelectorComboBox.SelectedItem as string);

    private string GetCurrentActivityKey() => GetClassTermKey(GetCurrentClassKey(), GetCurrentTermKey());

    private static string GetClassTermKey(string? classKey, string? termKey)
    {
        var normalizedTerm = NormalizeTermKey(termKey);
        var normalizedClass = NormalizeClassKey(classKey);
        // Term 1 uses the bare class name and other terms add a prefix. ("7A", "Term 2") gives
        // "Term 2::7A", and ("7A", "term 1") gives "7A".
        return normalizedTerm == "Term 1" ? normalizedClass : $"{normalizedTerm}::{normalizedClass}";
    }

    private static string NormalizeTermKey(string? value) =>
        RecitationTermOptions.FirstOrDefault(term => string.Equals(term, value?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? "Term 1";

    private string LoadSelectedTermKey()
    {
        try
        {
            // A missing or unreadable settings file throws and falls back to "Term 1".
            return NormalizeTermKey(JsonSerializer.Deserialize<StoredOralRecitationSettings>(File.ReadAllText(SettingsStoreFilePath), JsonOptions)?.LastSelectedTermKey);
        }
        catch
        {
            return "Term 1";
        }
    }

    private void SaveSelectedTermKey()
    {
        try
        {
            // Failing to remember the term is ignored, so the next start uses "Term 1" or the last
            // saved term.
            WriteStoreAtomically(SettingsStoreFilePath, JsonSerializer.Serialize(new StoredOralRecitationSettings { LastSelectedTermKey = GetCurrentTermKey() }, JsonOptions));
        }
        catch
        {
        }
    }

    private static string NormalizeClassKey(string? value)
    {
        // Splitting on an empty separator array splits on whitespace, so "  Grade   7 " becomes
        // "Grade 7". Empty or blank input becomes "Default Class".
        var normalized = string.Join(" ", (value ?? string.Empty).Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries));
        return string.IsNullOrWhiteSpace(normalized) ? "Default Class" : normalized.Trim();
    }

    private static bool IsInteractiveSource(object source)
    {
        // Walks up the visual tree from the event source, so a press on text inside a button still
        // counts as the button.
        for (var element = source as DependencyObject; element is not null; element = VisualTreeHelper.GetParent(element))
        {
            if (element is ButtonBase or TextBox or ScrollBar or ComboBox or ListBox)
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsTextInputSource(object source)
    {
        for (var element = source as DependencyObject; element is not null; element = VisualTreeHelper.GetParent(element))
        {
            if (element is TextBox)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Parses a colour string into a new brush on each call.
    /// </summary>
    private static SolidColorBrush BrushFrom(string color) => (SolidColorBrush)new BrushConverter().ConvertFromString(color)!;

    private string StoreFilePath => Path.Combine(storageDirectory, "oral-recitation-questions.json");

    private string SelectedBoxesStoreFilePath => Path.Combine(storageDirectory, "oral-recitation-selected-boxes.json");

    private string SettingsStoreFilePath => Path.Combine(storageDirectory, "oral-recitation-settings.json");

    /// <summary>
    /// Read-only row for the results list, with the recorded time shown in local time.
    /// </summary>
    private sealed class RecitationResultRow(StoredOralRecitationResult result)
    {
        public string StudentName => result.StudentName;

        public string QuestionHeading => $"Question {result.QuestionNumber}";

        public string Question => result.Question;

        public string ResultIcon => result.ResultIcon;

        public string ResultText => result.ResultText;

        public bool IsCorrect => result.IsCorrect;

        public string RecordedAt => result.RecordedAt.ToLocalTime().ToString("MMM d, yyyy · h:mm tt");
    }

    /// <summary>
    /// Only availability changes after construction. The PropertyChanged event lets bound box
    /// templates update when a box is opened or reset.
    /// </summary>
    private sealed class OralRecitationBox : INotifyPropertyChanged
    {
        private bool isAvailable = true;

        public OralRecitationBox(int number, string question, string answer, string? id = null)
        {
            Id = id ?? Guid.NewGuid().ToString("N");
            Number = number;
            Question = question;
            Answer = answer;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public int Number { get; }

        public string Id { get; }

        public string Question { get; }

        public string Answer { get; }

        public bool IsAvailable
        {
            get => isAvailable;
            set
            {
                if (isAvailable == value)
                {
                    return;
                }

                isAvailable = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsAvailable)));
            }
        }
    }

    private sealed class StoredOralRecitationQuestion
    {
        /// <summary>
        /// Defaults to a new id when constructed. Loading still replaces blank ids that come from
        /// the file.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");

        public string Question { get; set; } = string.Empty;

        public string Answer { get; set; } = string.Empty;
    }

    private sealed class StoredOralRecitationClassState
    {
        /// <summary>
        /// Null in files written without ids, which makes loading fall back to SelectedBoxNumbers.
        /// </summary>
        public List<string>? SelectedQuestionIds { get; set; }

        public string ClassKey { get; set; } = string.Empty;

        public List<int> SelectedBoxNumbers { get; set; } = [];
    }

    private sealed class StoredOralRecitationSettings
    {
        public string LastSelectedTermKey { get; set; } = "Term 1";
    }
}
