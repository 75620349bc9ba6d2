using System.Windows;
using System.Windows.Controls;
using CyreDor.Application.ViewModels;

namespace CyreDor.UI.Views;

public partial class OralRecitationWindow
{
    /// <summary>The class selected in the hosted Class and Term header.</summary>
    public RandomPickerClassOption? PresentationRecitationClass =>
        ClassSelectorComboBox.SelectedItem as RandomPickerClassOption;

    /// <summary>The session identifier for the active student; empty when no student has been picked.</summary>
    public string PresentationRecitationStudentKey => currentStudent is null
        ? string.Empty
        : remoteRecitationTurnId.ToString("N");

    /// <summary>The number of hidden questions saved for the active class and term.</summary>
    public int PresentationQuestionCount => allQuestions.Count;

    /// <summary>The number of hidden question boxes that remain available.</summary>
    public int PresentationRemainingQuestionCount => availableBoxes.Count;

    /// <summary>The available hidden question numbers, bounded to the stage network contract.</summary>
    public int[] PresentationAvailableBoxes =>
        availableBoxes.OrderBy(box => box.Number).Take(200).Select(box => box.Number)
                      .ToArray();

    /// <summary>The selected box's stable session identifier; null when no question is open.</summary>
    public string? PresentationQuestionId => selectedBox?.Id;

    /// <summary>The selected hidden question number; null when no question is open.</summary>
    public int? PresentationQuestionNumber => selectedBox?.Number;

    /// <summary>The selected question text, or empty when no question is open.</summary>
    public string PresentationQuestion => selectedBox?.Question ?? string.Empty;

    /// <summary>The selected answer only after the question has been revealed.</summary>
    public string PresentationAnswer => isAnswerVisible ? selectedBox?.Answer ?? string.Empty : string.Empty;

    /// <summary>Indicates whether the selected answer may appear on the projector.</summary>
    public bool IsPresentationAnswerVisible => isAnswerVisible;


    /// <summary>Indicates whether Presentation may open a hidden question box for the selected student.</summary>
    public bool CanChoosePresentationQuestion => HasPresentationSelectedStudent
        && selectedBox is null && availableBoxes.Count > 0
        && ResultsOverlay.Visibility != Visibility.Visible;

    /// <summary>Indicates whether Presentation may reveal the selected answer.</summary>
    public bool CanRevealPresentationAnswer => HasPresentationSelectedStudent
        && selectedBox is not null && !isAnswerVisible
        && ResultsOverlay.Visibility != Visibility.Visible;

    /// <summary>Indicates whether Presentation may record the visible answer.</summary>
    public bool CanMarkPresentationAnswer => HasPresentationSelectedStudent
        && selectedBox is not null && isAnswerVisible && canSaveResults
        && ResultsOverlay.Visibility != Visibility.Visible;

    /// <summary>The saved result for the selected turn; null when no answer is recorded.</summary>
    public bool? PresentationRecordedResult =>
        recitationResults.FirstOrDefault(item => item.Id == activeResultId)?.IsCorrect;

    /// <summary>Total saved results for the active class and term.</summary>
    public int PresentationResultCount => GetResultsForCurrentClass().Count;

    /// <summary>Correct saved results for the active class and term.</summary>
    public int PresentationCorrectCount =>
        GetResultsForCurrentClass().Count(item => item.IsCorrect);

    /// <summary>Switches this embedded recitation context to a teacher-authorized class and term.</summary>
    public void SetPresentationRecitationContext(RandomPickerClassOption option, int term)
    {
        // Invalid requests throw instead of being ignored so the caller can report them. The term
        // range 1 to 3 matches the term list, and the option must be one of this window's classes.
        if (isPickingStudent || !classOptions.Contains(option) || term is < 1 or > 3)
        {
            throw new InvalidOperationException("Wait for the picker, then choose an available class and term.");
        }
        // The results overlay blocks the other presentation actions, so it is closed first.
        ResultsOverlay.Visibility = Visibility.Collapsed;
        ClassSelectorComboBox.SelectedItem = option;
        // The string matches an entry of the term list. Each selection change reloads the class
        // and term context and resets the turn.
        TermSelectorComboBox.SelectedItem = $"Term {term}";
        UpdateRecitationControls();
    }

    private void RequirePresentationTurn(string studentKey, string? questionId = null)
    {
        // The key is the turn id, not the name, so a command from an earlier turn fails even if
        // the same student was picked again.
        if (!HasPresentationSelectedStudent || studentKey != PresentationRecitationStudentKey
            || (questionId is not null && questionId != selectedBox?.Id))
        {
            throw new InvalidOperationException("The learner or question changed. Check the current turn before trying again.");
        }
    }

    /// <summary>Opens an available numbered question box for the selected learner.</summary>
    public void ChoosePresentationQuestion(int number, string studentKey)
    {
        RequirePresentationTurn(studentKey);
        var box = availableBoxes.FirstOrDefault(item => item.Number == number);
        // A box that was already opened is refused, even if the caller still has an old list of
        // numbers.
        if (!CanChoosePresentationQuestion || box is null || !box.IsAvailable)
        {
            throw new InvalidOperationException("Choose an available question box for the current learner.");
        }
        OnQuestionBoxClick(new Button { Tag = box }, new RoutedEventArgs());
    }

    /// <summary>Reveals the selected answer for the active turn.</summary>
    public void RevealPresentationAnswer(string studentKey, string questionId)
    {
        RequirePresentationTurn(studentKey, questionId);
        if (!CanRevealPresentationAnswer)
        {
            throw new InvalidOperationException("Choose a question before revealing its answer.");
        }
        RevealAnswer();
    }

    /// <summary>Records the teacher's result only after the matching answer is visible.</summary>
    public void MarkPresentationAnswer(string studentKey, string questionId, bool correct)
    {
        RequirePresentationTurn(studentKey, questionId);
        if (!CanMarkPresentationAnswer)
        {
            throw new InvalidOperationException("Reveal the answer before recording Correct or Wrong.");
        }
        // RecordAnswerResult signals failure only by leaving the stored mark unchanged, so the
        // mark is read back to detect it.
        RecordAnswerResult(correct);
        if (PresentationRecordedResult != correct)
        {
            throw new InvalidOperationException("The result was not saved. Check Windows before trying again.");
        }
    }

    /// <summary>Returns the selected question card to the numbered question boxes.</summary>
    public void ShowPresentationQuestionBoxes(string studentKey, string questionId)
    {
        RequirePresentationTurn(studentKey, questionId);
        if (ResultsOverlay.Visibility == Visibility.Visible)
        {
            throw new InvalidOperationException("Close the Windows results view first.");
        }
        // The box stays used up. Only the question card is hidden.
        ShowSelectedBox(null);
    }

    /// <summary>Resets the current class's numbered boxes through the existing saved-box behavior.</summary>
    public void ResetPresentationQuestionBoxes()
    {
        if (isPickingStudent)
        {
            throw new InvalidOperationException("Wait for the current selection to finish.");
        }
        // Uses the same path as the button: overlays close, all boxes become available again, and
        // the shuffle sound plays.
        OnResetBoxesClick(this, new RoutedEventArgs());
    }
}
