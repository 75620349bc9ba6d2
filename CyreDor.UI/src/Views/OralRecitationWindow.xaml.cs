/*
 * Builds the window and handles the question bank and box grid: the constructor loads the palette,
 * settings, class list and stored questions in a fixed order, and each class or term change
 * reloads the matching bank and ends the turn. Adding, randomizing, clearing and opening boxes
 * keep allQuestions, availableBoxes and the per-key chosen-number sets in step and save them. The
 * standalone header hides and reappears according to mouse position and open popups or dropdowns,
 * and stays hidden while a presentation host drives the window. Space reveals the answer when no
 * other control should receive the key.
 */
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using CyreDor.Application.Services;
using CyreDor.Application.ViewModels;

namespace CyreDor.UI.Views;

public partial class OralRecitationWindow
{
    /// <summary>
    /// Only classes with at least one student, set once in the constructor.
    /// </summary>
    private readonly List<RandomPickerClassOption> classOptions;
    /// <summary>
    /// False until stored questions have loaded; class and term change handlers raised during
    /// construction return early while it is false.
    /// </summary>
    private bool questionsLoaded;
    /// <summary>
    /// Set by LoadQuestions and SaveQuestions; while false, chosen boxes are saved by number only.
    /// </summary>
    private bool questionIdsPersisted;
    /// <summary>
    /// Last header layout applied, true for wide; null forces the next update to apply.
    /// </summary>
    private bool? isWideRecitationHeader;
    /// <summary>
    /// Height in pixels of the top strip where the mouse reveals the header.
    /// </summary>
    private const double HeaderRevealHeight = 40;
    /// <summary>
    /// Smallest height treated as header area while the header is visible.
    /// </summary>
    private const double HeaderKeepVisibleHeight = 122;
    /// <summary>
    /// Box whose question is open; null while the box grid shows.
    /// </summary>
    private OralRecitationBox? selectedBox;
    /// <summary>
    /// Reset to false whenever a box is opened or closed.
    /// </summary>
    private bool isAnswerVisible;
    private readonly string storageDirectory;

    /// <summary>
    /// Light or dark color resources merged into this window; the resource references set in code
    /// resolve against them.
    /// </summary>
    internal ResourceDictionary Palette { get; }

    /// <summary>
    /// Initializes the Oral Recitation window with an optional saved teacher bank directory.
    /// Existing callers retain the default user-profile location.
    /// </summary>
    public OralRecitationWindow(IEnumerable<RandomPickerClassOption>? classOptions = null, string? preferredClassName = null,
        string? storageDirectory = null, string? preferredTermKey = null)
    {
        // Without a given directory, stores go to a CyreDor folder under the local application
        // data folder.
        this.storageDirectory = storageDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyreDor");
        InitializeComponent();
        // Only the theme name "Light Mode", in any case, uses the light palette; every other value
        // gets the dark one.
        var themedPalette = string.Equals(App.CurrentThemeMode, "Light Mode", StringComparison.OrdinalIgnoreCase)
            ? "Light" : "Dark";
        Palette = new ResourceDictionary
        {
            Source = new Uri($"/CyreDor.UI;component/Views/OralRecitation{themedPalette}Palette.xaml",
                UriKind.Relative)
        };
        Resources.MergedDictionaries.Add(Palette);
        InitializeAudioControls();
        // allowRepeatPicks is set before the radio options, so when their checked handler runs it
        // finds the option already matching and saves nothing.
        allowRepeatPicks = LoadSettings().AllowRepeatPicks;
        NoRepeatPicksOption.IsChecked = !allowRepeatPicks;
        AllowRepeatPicksOption.IsChecked = allowRepeatPicks;
        TermSelectorComboBox.ItemsSource = RecitationTermOptions;
        // A term passed by the caller wins over the saved one; this runs before questionsLoaded is
        // set, so the selection handler neither saves nor reloads.
        TermSelectorComboBox.SelectedItem = string.IsNullOrWhiteSpace(preferredTermKey)
            ? LoadSelectedTermKey()
            : NormalizeTermKey(preferredTermKey);
        // Classes without students are dropped, so every selectable class can be picked from.
        this.classOptions = classOptions?.Where(option => option.StudentNames.Count > 0).ToList() ?? [];
        ClassSelectorComboBox.ItemsSource = this.classOptions;
        // Falls back to the first class when no preferred match is found, or to no selection when
        // the list is empty.
        ClassSelectorComboBox.SelectedItem = RandomPickerClassOptionMatcher.FindPreferredClassOption(
            this.classOptions, preferredClassName);
        if (ClassSelectorComboBox.SelectedItem is null)
        {
            ClassSelectorComboBox.SelectedIndex = this.classOptions.Count > 0 ? 0 : -1;
        }
        // The class selector is hidden when there are no classes; everything then uses the
        // "Default Class" key.
        ClassSelectorPanel.Visibility = this.classOptions.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The box grid binds to allQuestions itself, so clearing and refilling the collection
        // updates the grid.
        QuestionBoxesItemsControl.ItemsSource = allQuestions;
        // Order matters: banks load first, then questionsLoaded opens the change handlers, then
        // the current bank is shown, then chosen boxes are loaded (their Ids need the banks) and
        // applied.
        LoadQuestions();
        questionsLoaded = true;
        LoadCurrentClassQuestions();
        LoadSelectedBoxState();
        ApplySelectedBoxStateForCurrentClass();
        // Loads results and clears the turn once the boxes exist.
        InitializeRecitation();
        ShowSelectedBox(null);
        SetHeaderVisible(false);
    }

    /// <summary>
    /// Together these hold audio back until the controls are initialized and the window has loaded.
    /// </summary>
    private bool audioControlsReady;
    private bool stageMusicReady;

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        StartStageMusic();
        // A hosted Presentation session owns the keyboard focus, so only a standalone
        // window focuses itself.
        if (!UsesExternalPresentationPickerControls)
        {
            Focus();
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnQuestionSetupClick(object sender, RoutedEventArgs e)
    {
        ActivatePresentationHeaderOwner();
        QuickActionsPopup.IsOpen = false;
        SetHeaderVisible(true);
        QuestionSetupPopup.IsOpen = true;
        ApplyQuestionSetupPopupButtonContrast();
        // Most teachers only need the mouse to add questions; giving the field focus
        // lets them begin typing right away and avoids a second click.
        QuestionInputTextBox.Focus();
    }

    /// <summary>
    /// Focus goes to Reset Picker when it can be used, otherwise to Results.
    /// </summary>
    private void OnQuickActionsClick(object sender, RoutedEventArgs e)
    {
        ActivatePresentationHeaderOwner();
        QuestionSetupPopup.IsOpen = false;
        SetHeaderVisible(true);
        QuickActionsPopup.IsOpen = true;
        ApplyQuickActionsButtonContrast();
        (ResetStudentPickerButton.IsEnabled ? ResetStudentPickerButton : ResultsButton).Focus();
    }

    private void ApplyQuickActionsButtonContrast()
    {
        ApplyButtonTextContrast(ResetStudentPickerButton, ResetStudentPickerButtonLabel);
        ApplyButtonTextContrast(ResetQuestionsButton, ResetQuestionsButtonLabel);
        ApplyButtonTextContrast(RandomizeQuestionsButton, RandomizeQuestionsButtonLabel);
        ApplyButtonTextContrast(ResultsButton, ResultsButtonLabel);
        // Applied now and again at Loaded priority, after the popup's content has been laid out,
        // so the brushes end up on the buttons being shown.
        Dispatcher.BeginInvoke(() =>
        {
            ApplyButtonTextContrast(ResetStudentPickerButton, ResetStudentPickerButtonLabel);
            ApplyButtonTextContrast(ResetQuestionsButton, ResetQuestionsButtonLabel);
            ApplyButtonTextContrast(RandomizeQuestionsButton, RandomizeQuestionsButtonLabel);
            ApplyButtonTextContrast(ResultsButton, ResultsButtonLabel);
        }, DispatcherPriority.Loaded);
    }

    private void ApplyQuestionSetupPopupButtonContrast()
    {
        ApplyButtonTextContrast(AddQuestionButton, AddQuestionButtonLabel, filled: true);
        ApplyButtonTextContrast(ResetBoxesButton, ResetBoxesButtonLabel);
        ApplyButtonTextContrast(ClearQuestionsButton, ClearQuestionsButtonLabel, filled: true);
        ApplyButtonTextContrast(CopyQuestionsButton, CopyQuestionsButtonLabel);
        Dispatcher.BeginInvoke(() =>
        {
            ApplyButtonTextContrast(AddQuestionButton, AddQuestionButtonLabel, filled: true);
            ApplyButtonTextContrast(ResetBoxesButton, ResetBoxesButtonLabel);
            ApplyButtonTextContrast(ClearQuestionsButton, ClearQuestionsButtonLabel, filled: true);
            ApplyButtonTextContrast(CopyQuestionsButton, CopyQuestionsButtonLabel);
        }, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Resource references make the text follow the merged palette; filled buttons use the action
    /// text brush, the others the strong text brush.
    /// </summary>
    private static void ApplyButtonTextContrast(Button button, TextBlock label, bool filled = false)
    {
        var textResource = filled ? "OralActionTextBrush" : "OralStrongTextBrush";
        button.SetResourceReference(Control.ForegroundProperty, textResource);
        label.SetResourceReference(TextBlock.ForegroundProperty, textResource);
    }

    private void OnHeaderPopupClosed(object? sender, EventArgs e)
    {
        if (!ShouldKeepHeaderVisible())
        {
            SetHeaderVisible(false);
        }
    }

    /// <summary>
    /// Every mouse move re-evaluates whether the header should show.
    /// </summary>
    private void OnRootMouseMove(object sender, MouseEventArgs e)
    {
        // The hover strip opens the header. Keep it visible while the pointer is over
        // the popup or while a selector dropdown is interactive, and hide it otherwise.
        if (ShouldKeepHeaderVisible())
        {
            SetHeaderVisible(true);
        }
        else
        {
            SetHeaderVisible(false);
        }
    }

    /// <summary>
    /// Leaving the window hides the header unless a popup or dropdown is still open.
    /// </summary>
    private void OnRootMouseLeave(object sender, MouseEventArgs e)
    {
        if (!IsHeaderInteractionOpen())
        {
            SetHeaderVisible(false);
        }
    }

    private void OnHeaderHoverMouseEnter(object sender, MouseEventArgs e)
    {
        SetHeaderVisible(true);
    }

    private void OnHeaderHoverMouseLeave(object sender, MouseEventArgs e)
    {
        if (!ShouldKeepHeaderVisible())
        {
            SetHeaderVisible(false);
        }
    }

    private void OnClassSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        RefreshClassTermContext();
    }

    private void OnTermSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The constructor's initial term selection arrives here before questions load and is
        // neither saved nor applied.
        if (!questionsLoaded)
        {
            return;
        }

        // Saves the chosen term as the next session's default.
        SaveSelectedTermKey();
        RefreshClassTermContext();
    }

    /// <summary>
    /// A class or term switch reloads the matching bank, ends the turn, refreshes results, clears
    /// the entry fields, applies that key's chosen boxes and shows the header.
    /// </summary>
    private void RefreshClassTermContext()
    {
        if (!questionsLoaded)
        {
            return;
        }

        LoadCurrentClassQuestions();
        ResetCurrentStudent();
        RefreshResults();
        QuestionInputTextBox.Clear();
        AnswerInputTextBox.Clear();
        ApplySelectedBoxStateForCurrentClass();
        ShowSelectedBox(null);
        SetHeaderVisible(true);
    }

    private void OnClassDropDownOpened(object? sender, EventArgs e)
    {
        SetHeaderVisible(true);
    }

    private void OnTermDropDownOpened(object? sender, EventArgs e)
    {
        SetHeaderVisible(true);
    }

    private void OnTermDropDownClosed(object? sender, EventArgs e)
    {
        OnClassDropDownClosed(sender, e);
    }

    private void OnRecitationHeaderSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        UpdateRecitationHeaderLayout(e.NewSize.Width);
    }

    private void UpdateRecitationHeaderLayout(double width)
    {
        // Skipped while a host controls the header or before layout has given a width.
        if (UsesExternalPresentationPickerControls || IsPresentationHeaderMounted
            || width <= 0 || HeaderClassTermSelectorsPanel is null || ClassSelectorPanel is null)
        {
            return;
        }

        // At 1000 pixels or more the selectors sit in row 0 beside the actions; narrower windows
        // move them to row 1 across three columns with wider fields (468 and 320). Because of the
        // cached flag, only crossing 1000 changes anything.
        var isWide = width >= 1000;
        if (isWideRecitationHeader == isWide)
        {
            return;
        }
        isWideRecitationHeader = isWide;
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
        // A host-owned Presentation Window presents the same picker and results. Keep the
        // standalone header collapsed there so Class, Term, and tools are not duplicated.
        isVisible = isVisible && !UsesExternalPresentationPickerControls && !IsPresentationHeaderMounted;
        AutoHideHeaderPanel.Opacity = isVisible ? 1 : 0;
        AutoHideHeaderPanel.IsHitTestVisible = isVisible;
        HeaderHoverZone.IsHitTestVisible = isVisible;

        // A hidden header gives the main content all three rows; a shown header moves it to row 2.
        Grid.SetRow(MainContentPanel, isVisible ? 2 : 0);
        Grid.SetRowSpan(MainContentPanel, isVisible ? 1 : 3);
    }

    private bool IsMouseNearHeader()
    {
        // Near means within the top 40 pixels of the root.
        return !UsesExternalPresentationPickerControls
            && Mouse.GetPosition(OralRecitationRoot).Y <= HeaderRevealHeight;
    }

    private bool IsHeaderInteractionOpen()
    {
        return QuestionSetupPopup.IsOpen || QuickActionsPopup.IsOpen || ClassSelectorComboBox.IsDropDownOpen
            || TermSelectorComboBox.IsDropDownOpen || CopyTargetComboBox.IsDropDownOpen;
    }

    private bool IsMouseInVisibleHeaderArea()
    {
        // While the header shows, the zone reaches the larger of 122 pixels and the header height
        // plus 40; a 100-pixel header keeps a 140-pixel zone.
        return AutoHideHeaderPanel.Opacity > 0
            && Mouse.GetPosition(OralRecitationRoot).Y <= Math.Max(HeaderKeepVisibleHeight,
                AutoHideHeaderPanel.ActualHeight + HeaderRevealHeight);
    }

    private bool ShouldKeepHeaderVisible()
    {
        // Never true while a host controls the window, so the inline header stays hidden there.
        return !UsesExternalPresentationPickerControls && !IsPresentationHeaderMounted
            && (IsHeaderInteractionOpen() || IsMouseNearHeader() || IsMouseInVisibleHeaderArea());
    }

    private void OnWindowDragMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Dragging starts only on a left press outside interactive controls and not while
        // maximized.
        if (e.ButtonState != MouseButtonState.Pressed || WindowState == WindowState.Maximized || IsInteractiveSource(e.OriginalSource))
        {
            return;
        }

        DragMove();
    }

    private void OnWindowPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Space reveals the hidden answer, unless another control or open menu would
        // handle the key instead.
        if (e.Key != Key.Space
            || selectedBox is null || isAnswerVisible || ClassSelectorComboBox.IsDropDownOpen || TermSelectorComboBox.IsDropDownOpen
            || QuestionSetupPopup.IsOpen || QuickActionsPopup.IsOpen || ResultsOverlay.Visibility == Visibility.Visible
            || IsInteractiveSource(e.OriginalSource) || IsTextInputSource(e.OriginalSource))
        {
            return;
        }

        RevealAnswer();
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

        // New boxes take one more than the highest number, so boxes 1 to 3 give box 4.
        var newQuestion = new OralRecitationBox(GetNextQuestionNumber(), question, AnswerInputTextBox.Text.Trim());
        allQuestions.Add(newQuestion);
        if (newQuestion.IsAvailable)
        {
            availableBoxes.Add(newQuestion);
        }
        // A failed save shows its own message; the new box stays available in this window.
        SaveQuestions();
        UpdateBoxStatus();
        QuestionInputTextBox.Clear();
        AnswerInputTextBox.Clear();
        QuestionInputTextBox.Focus();
    }

    /// <summary>
    /// Clears this key's chosen boxes so all become available again, and closes any open question.
    /// </summary>
    private void OnResetBoxesClick(object sender, RoutedEventArgs e)
    {
        QuestionSetupPopup.IsOpen = false;
        QuickActionsPopup.IsOpen = false;
        ResultsOverlay.Visibility = Visibility.Collapsed;
        ResetAvailableBoxes();
        ShowSelectedBox(null);
        PlayShuffleSound();
        FocusRecitationInteraction();
    }

    private void OnRandomizeQuestionsClick(object sender, RoutedEventArgs e)
    {
        // Randomizing a bank that has one or no questions changes nothing, and a running
        // picker must not have the bank shuffled underneath it.
        if (isPickingStudent || allQuestions.Count < 2)
        {
            return;
        }

        ActivatePresentationHeaderOwner();
        var classKey = GetCurrentActivityKey();
        var ordered = allQuestions.OrderBy(box => box.Number).ToArray();
        var selectedNumbers = GetSelectedBoxSet(classKey);
        // Ids of chosen boxes are noted before the shuffle, so each chosen state can follow its
        // question to the new number.
        var usedQuestionIds = ordered.Where(box => selectedNumbers.Contains(box.Number))
            .Select(box => box.Id).ToHashSet(StringComparer.Ordinal);
        // Both stores are saved first, so the files hold the current order and Ids before anything
        // moves; if either save fails the order is kept.
        if (!SaveQuestions())
        {
            return;
        }
        if (!SaveSelectedBoxState())
        {
            AppMessageBox.Show("Question progress could not be saved. The question order was kept.",
                "Questions Not Randomized", MessageBoxImage.Warning);
            return;
        }
        // Fisher–Yates shuffle, repeated until the order differs from the current one; with at
        // least two boxes each pass can give a new order.
        var shuffled = ordered.ToArray();
        // Reshuffle until the order differs from the current one.
        do
        {
            for (var index = shuffled.Length - 1; index > 0; index--)
            {
                var other = Random.Shared.Next(index + 1);
                (shuffled[index], shuffled[other]) = (shuffled[other], shuffled[index]);
            }
        } while (shuffled.SequenceEqual(ordered));
        allQuestions.Clear();
        for (var index = 0; index < shuffled.Length; index++)
        {
            var question = shuffled[index];
            // Boxes are renumbered by new position but keep their Ids and text.
            allQuestions.Add(new OralRecitationBox(index + 1, question.Question, question.Answer,
                question.Id));
        }
        // If the new order cannot be saved, the original box objects return and the chosen boxes
        // are reapplied to them.
        if (!SaveQuestions())
        {
            allQuestions.Clear();
            foreach (var question in ordered)
            {
                allQuestions.Add(question);
            }
            ApplySelectedBoxStateForCurrentClass();
            return;
        }
        // Example: a chosen question that was box 2 and now sits fifth puts 5 in the set.
        selectedNumbers.Clear();
        selectedNumbers.UnionWith(allQuestions.Where(box => usedQuestionIds.Contains(box.Id))
            .Select(box => box.Number));
        SaveSelectedBoxState();
        ApplySelectedBoxStateForCurrentClass();
        QuestionSetupPopup.IsOpen = false;
        QuickActionsPopup.IsOpen = false;
        ResultsOverlay.Visibility = Visibility.Collapsed;
        ShowSelectedBox(null);
        PlayShuffleSound();
        FocusRecitationInteraction();
    }

    private void OnClearQuestionsClick(object sender, RoutedEventArgs e)
    {
        if (allQuestions.Count == 0)
        {
            return;
        }

        ActivatePresentationHeaderOwner();
        var proceed = AppMessageBox.ShowChoice(
            $"Delete all oral recitation questions for {GetCurrentClassKey()} ({GetCurrentTermKey()})?", "Clear Questions", "Clear", "Keep", MessageBoxImage.Warning);
        if (!proceed)
        {
            return;
        }

        allQuestions.Clear();
        availableBoxes.Clear();
        // Chosen boxes for this key are dropped too, so questions added later start available.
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
        // Ignore stale clicks from before the current student was picked. This avoids assigning
        // a fresh pick to an unrelated student and disables answer controls until a student is chosen.
        if (currentStudent is null || isPickingStudent || ResultsOverlay.Visibility == Visibility.Visible
            || sender is not Button { Tag: OralRecitationBox box } || !box.IsAvailable)
        {
            return;
        }

        // The student counts as picked only now, when a box is opened; in a no-repeat round they
        // are left out of candidates from here on.
        GetPickedStudents().Add(currentStudent);
        availableBoxes.Remove(box);
        box.IsAvailable = false;
        // The box number is saved at once, so the box stays chosen after the window closes.
        GetSelectedBoxSet(GetCurrentActivityKey()).Add(box.Number);
        SaveSelectedBoxState();
        ShowSelectedBox(box);
        UpdateBoxStatus();
        Focus();
    }

    private void OnShowBoxesClick(object sender, RoutedEventArgs e)
    {
        ShowSelectedBox(null);
        Focus();
    }

    private void ShowSelectedBox(OralRecitationBox? box)
    {
        selectedBox = box;
        isAnswerVisible = false;
        QuestionContentScrollViewer.ScrollToTop();
        // Clearing the result Id means a mark on the newly shown question creates a new result.
        activeResultId = null;
        UpdateRecitationControls();
        // Results refresh here because the current-question filter depends on which box is open.
        RefreshResults();
        CurrentAnswerText.Text = "Answer hidden";
        AnswerPanel.Visibility = Visibility.Collapsed;
        SetAnswerPalette(false);
        if (box is null)
        {
            QuestionDisplayPanel.Visibility = Visibility.Collapsed;
            QuestionDisplaySpacer.Visibility = Visibility.Collapsed;
            QuestionBoxesPanel.Visibility = Visibility.Visible;
            CurrentQuestionText.Text = allQuestions.Count == 0
                ? "Add questions to create hidden numbered boxes."
                : "Choose a numbered box.";
            UpdateStageMusic();
            return;
        }

        QuestionDisplayPanel.Visibility = Visibility.Visible;
        QuestionDisplaySpacer.Visibility = Visibility.Collapsed;
        QuestionBoxesPanel.Visibility = Visibility.Collapsed;
        CurrentQuestionText.Text = box.Question;
        PlayQuestionOpenSound();
        UpdateStageMusic();
    }

    private void RevealAnswer()
    {
        if (selectedBox is null)
        {
            return;
        }

        // The reveal sound plays only on the first reveal of a question.
        var wasAnswerVisible = isAnswerVisible;
        isAnswerVisible = true;
        AnswerPanel.Visibility = Visibility.Visible;
        // An empty saved answer shows a placeholder instead.
        CurrentAnswerText.Text = string.IsNullOrWhiteSpace(selectedBox.Answer) ? "No correct answer saved." : selectedBox.Answer;
        SetAnswerPalette(true);
        UpdateRecitationControls();
        if (!wasAnswerVisible)
        {
            PlayAnswerRevealSound();
        }
    }

    private void SetAnswerPalette(bool revealed)
    {
        CurrentAnswerText.SetResourceReference(TextBlock.ForegroundProperty, revealed ? "OralRevealTextBrush" : "OralMutedBrush");
        AnswerPanel.SetResourceReference(Border.BackgroundProperty, revealed ? "OralRevealSurfaceBrush" : "OralNeutralBrush");
        AnswerPanel.SetResourceReference(Border.BorderBrushProperty, revealed ? "OralRevealStrokeBrush" : "OralStrokeBrush");
    }

    private void ResetAvailableBoxes()
    {
        selectedBoxNumbersByClass.Remove(GetCurrentActivityKey());
        SaveSelectedBoxState();
        ApplySelectedBoxStateForCurrentClass();
    }

    /// <summary>
    /// Rebuilds the available list in box order from this key's chosen numbers and sets each box's
    /// IsAvailable, so its template updates through PropertyChanged.
    /// </summary>
    private void ApplySelectedBoxStateForCurrentClass()
    {
        availableBoxes.Clear();
        var selectedNumbers = GetSelectedBoxSet(GetCurrentActivityKey());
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
        QuestionCountText.Text = allQuestions.Count == 0
            ? "No questions yet"
            : $"{availableBoxes.Count} of {allQuestions.Count} boxes left";
        EmptyBoxesPanel.Visibility = availableBoxes.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The empty panel shows both when no questions exist and when all boxes are chosen, with
        // different text for each.
        EmptyBoxesText.Text = allQuestions.Count == 0 ? "Add questions to begin." : "All boxes have been chosen.";
        UpdateRecitationControls();
    }

    private int GetNextQuestionNumber()
    {
        return allQuestions.Count == 0 ? 1 : allQuestions.Max(item => item.Number) + 1;
    }

    /// <summary>
    /// A bank entry as shown in the grid: Number is its position, Id stays with the question
    /// through reordering, and only IsAvailable can change.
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
                // Raises PropertyChanged only on a real change.
                if (isAvailable == value)
                {
                    return;
                }
                isAvailable = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsAvailable)));
            }
        }
    }
}
