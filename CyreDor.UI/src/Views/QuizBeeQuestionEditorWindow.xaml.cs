/*
 * Edits a working list of quiz questions copied from the question set it is given. One question at
 * a time is edited in the draft fields, and editingIndex tells whether the draft is a new question
 * or an existing one. ApplyDraft checks the draft with QuizBeeGame.IsValidQuestion before adding
 * or replacing it. The time-limit and points menus are index-mapped onto two option lists that can
 * grow to hold values loaded from questions. The window reads and writes .gsquizbee files, and
 * OnUseQuestions publishes the edited set by setting QuestionSet and DialogResult.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using CyreDor.Application.Services;
using CyreDor.QuizBee;
using Microsoft.Win32;

namespace CyreDor.UI.Views;

public partial class QuizBeeQuestionEditorWindow : Window
{
    private const string QuizFileFilter = "CyreDor Quiz Bee files (*.gsquizbee)|*.gsquizbee";
    /// <summary>
    /// This is a separate list, so the incoming set's questions stay as they were until
    /// OnUseQuestions replaces QuestionSet.
    /// </summary>
    private readonly List<QuizBeeQuestion> questions;
    /// <summary>
    /// A value of -1 means the draft is a new question; otherwise it indexes questions and the
    /// matching QuestionList row.
    /// </summary>
    private int editingIndex = -1;
    // 0s disables the timer.
    private readonly List<int> timeLimitOptions =
        [0, 10, 15, 20, 30, 45, 60, 90, 120, 180, 300];
    private readonly List<int> pointOptions = [1, 2, 3, 4, 5, 10, 15, 20, 25, 50, 100];
    // The scoring a new question would adopt; it follows the last scoring applied.
    private int nextTimeLimit = 30;
    private int nextPoints = 1;

    /// <summary>
    /// Holds the set passed in until OnUseQuestions replaces it, and callers read it after
    /// DialogResult is true.
    /// </summary>
    internal QuizBeeQuestionSet QuestionSet { get; private set; }

    internal QuizBeeQuestionEditorWindow(QuizBeeQuestionSet questionSet, bool canOpen)
    {
        InitializeComponent();
        QuestionSet = questionSet;
        questions = questionSet.Questions.ToList();
        CorrectChoice.ItemsSource = new[] { "A", "B", "C", "D" };
        // This must run before LoadDraft, because SelectScoring sets SelectedIndex on these menus.
        RefreshScoringChoices();
        TitleInput.Text = questionSet.Title;
        OpenButton.IsEnabled = canOpen;
        OpenButton.ToolTip = canOpen
            ? "Open a saved Quiz Bee file"
            : "Stop Bluetooth before opening a different quiz.";
        RefreshList();
        LoadDraft(-1);
        Status.Text = "Add questions in the order you want to ask them.";
    }

    private void OnApplyQuestion(object sender, RoutedEventArgs e)
    {
        // This is read before applying, because ApplyDraft moves editingIndex to the newly added
        // row. Adding a question therefore opens a fresh draft, while an update stays on the
        // question being edited.
        var continueWithNew = editingIndex < 0;
        if (!ApplyDraft(required: true))
        {
            return;
        }
        if (continueWithNew)
        {
            LoadDraft(-1);
            QuestionInput.Focus();
        }
    }

    private void OnEditSelected(object sender, RoutedEventArgs e)
    {
        var selected = QuestionList.SelectedIndex;
        if (selected < 0)
        {
            Status.Text = "Select a question to edit.";
            return;
        }
        // Picking the question already being edited does nothing. Otherwise the current draft must
        // apply, or be empty and new, before switching, so an invalid draft blocks the switch.
        if (selected == editingIndex || !ApplyDraft())
        {
            return;
        }
        LoadDraft(selected);
        QuestionInput.Focus();
    }

    private void OnNewQuestion(object sender, RoutedEventArgs e)
    {
        // The prompt only appears when the draft fails validation; an empty new draft or a valid
        // one goes straight to a new draft.
        if (!ApplyDraft() && !AppMessageBox.ShowChoice(
            "Discard the unfinished question and start a new draft?",
            "Quiz Bee", "Discard draft", "Keep editing", MessageBoxImage.Warning))
        {
            return;
        }
        LoadDraft(-1);
        QuestionInput.Focus();
    }

    private void LoadDraft(int index)
    {
        editingIndex = index;
        // An index of -1 blanks every field and leaves the correct choice unselected.
        var question = index >= 0 ? questions[index] : null;
        QuestionList.SelectedIndex = index;
        QuestionInput.Text = question?.Text ?? "";
        ChoiceA.Text = question?.Choices[0] ?? "";
        ChoiceB.Text = question?.Choices[1] ?? "";
        ChoiceC.Text = question?.Choices[2] ?? "";
        ChoiceD.Text = question?.Choices[3] ?? "";
        CorrectChoice.SelectedIndex = question?.CorrectChoice ?? -1;
        // Each question carries its own scoring: opening one shows its
        // time limit and points, and a new draft starts from the last
        // scoring applied.
        SelectScoring(question?.TimeLimitSeconds ?? nextTimeLimit,
            question?.Points ?? nextPoints);
        EditorHeading.Text = question == null ? "New question" : $"Edit question {index + 1}";
        ApplyQuestionButton.Content = question == null ? "Add question" : "Update question";
    }

    private QuizBeeQuestion ReadDraft() =>
        new(QuestionInput.Text.Trim(),
            [ChoiceA.Text.Trim(), ChoiceB.Text.Trim(), ChoiceC.Text.Trim(), ChoiceD.Text.Trim()],
            CorrectChoice.SelectedIndex, SelectedPoints, SelectedTimeLimit);

    /// <summary>
    /// When nothing is selected, this falls back to the carried-forward default.
    /// </summary>
    private int SelectedTimeLimit => TimeLimitChoice.SelectedIndex < 0
        ? nextTimeLimit : timeLimitOptions[TimeLimitChoice.SelectedIndex];

    private int SelectedPoints => PointsChoice.SelectedIndex < 0
        ? nextPoints : pointOptions[PointsChoice.SelectedIndex];

    private void RefreshScoringChoices()
    {
        TimeLimitChoice.ItemsSource = timeLimitOptions.Select(DescribeTimeLimit).ToArray();
        PointsChoice.ItemsSource = pointOptions.Select(points => $"{points}").ToArray();
    }

    /// <summary>
    /// For example, a question with 25 seconds adds 25 to the time-limit options. After sorting it
    /// sits between 20 and 30, the menus are rebuilt, and index 4 is selected. Added values stay in
    /// the menus for the rest of the window's life.
    /// </summary>
    private void SelectScoring(int timeLimitSeconds, int points)
    {
        // A question may carry values outside the menu; add them so they
        // stay selectable rather than losing the question's scoring.
        if (!timeLimitOptions.Contains(timeLimitSeconds) || !pointOptions.Contains(points))
        {
            if (!timeLimitOptions.Contains(timeLimitSeconds)) timeLimitOptions.Add(timeLimitSeconds);
            if (!pointOptions.Contains(points)) pointOptions.Add(points);
            timeLimitOptions.Sort();
            pointOptions.Sort();
            RefreshScoringChoices();
        }
        TimeLimitChoice.SelectedIndex = timeLimitOptions.IndexOf(timeLimitSeconds);
        PointsChoice.SelectedIndex = pointOptions.IndexOf(points);
    }

    /// <summary>
    /// For example, 45 gives "45 seconds", 120 gives "2 minutes" and 90 gives "1 min 30 s".
    /// </summary>
    private static string DescribeTimeLimit(int seconds) => seconds switch
    {
        0 => "No time limit",
        < 60 => $"{seconds} seconds",
        _ when seconds % 60 == 0 => seconds == 60 ? "1 minute" : $"{seconds / 60} minutes",
        _ => $"{seconds / 60} min {seconds % 60} s",
    };

    // Each question keeps its own scoring, shown in its row of the bank.
    private static string DescribeScoring(QuizBeeQuestion question) =>
        $"{DescribeTimeLimit(question.TimeLimitSeconds)} · " +
        $"{question.Points} {(question.Points == 1 ? "point" : "points")}";

    /// <summary>
    /// Changes the carried-forward defaults and rewrites every question with the selected scoring,
    /// using copies made by with. The draft fields themselves are left unchanged.
    /// </summary>
    private void OnApplyScoringToAll(object sender, RoutedEventArgs e)
    {
        var timeLimit = SelectedTimeLimit;
        var points = SelectedPoints;
        nextTimeLimit = timeLimit;
        nextPoints = points;
        if (questions.Count == 0)
        {
            Status.Text = "New questions will use this time limit and points value.";
            return;
        }
        for (var i = 0; i < questions.Count; i++)
        {
            questions[i] = questions[i] with { Points = points, TimeLimitSeconds = timeLimit };
        }
        RefreshList();
        // Replacing ItemsSource clears the selection, so the edited row is selected again; -1
        // leaves nothing selected.
        QuestionList.SelectedIndex = editingIndex;
        Status.Text = $"All {questions.Count} questions now use {DescribeTimeLimit(timeLimit).ToLowerInvariant()} " +
            $"and are worth {points} {(points == 1 ? "point" : "points")}.";
    }

    /// <summary>
    /// When required is false, an empty new draft counts as success and nothing is added. When it
    /// is true, as for the Add/Update button, an empty draft fails validation and shows the error.
    /// A successful apply also makes the draft's scoring the default for later questions.
    /// </summary>
    private bool ApplyDraft(bool required = false)
    {
        var draft = ReadDraft();
        if (!required && editingIndex < 0
            && draft.Text.Length == 0 && draft.Choices.All(string.IsNullOrEmpty) && draft.CorrectChoice < 0)
        {
            return true;
        }
        if (!QuizBeeGame.IsValidQuestion(draft.Text, draft.Choices, draft.CorrectChoice))
        {
            Status.Text = "Enter a question, four choices, and the correct choice.";
            return false;
        }
        nextTimeLimit = draft.TimeLimitSeconds;
        nextPoints = draft.Points;
        if (editingIndex < 0)
        {
            questions.Add(draft);
            RefreshList();
            // The added question becomes the one being edited, so applying again updates it rather
            // than adding a duplicate.
            LoadDraft(questions.Count - 1);
            Status.Text = $"Question {questions.Count} added.";
        }
        else
        {
            questions[editingIndex] = draft;
            RefreshList();
            QuestionList.SelectedIndex = editingIndex;
            Status.Text = $"Question {editingIndex + 1} updated.";
        }
        return true;
    }

    private void RefreshList()
    {
        // Each row shows the number and text on its first line and the scoring on its second.
        QuestionList.ItemsSource = questions.Select((question, i) =>
            $"{i + 1}. {question.Text}\n{DescribeScoring(question)}").ToArray();
    }

    private QuizBeeQuestionSet CreateQuestionSet()
    {
        var title = TitleInput.Text.Trim();
        if (title.Length == 0)
        {
            Status.Text = "Enter a quiz title.";
            TitleInput.Focus();
            return null;
        }
        // Any pending draft is committed first, and an invalid draft stops the set from being
        // built. An empty title also returns null and moves focus to the title box.
        return ApplyDraft() ? new QuizBeeQuestionSet(title, questions.ToArray()) : null;
    }

    private void OnUseQuestions(object sender, RoutedEventArgs e)
    {
        var questionSet = CreateQuestionSet();
        if (questionSet == null) return;
        QuestionSet = questionSet;
        // Setting DialogResult closes a window that was opened with ShowDialog.
        DialogResult = true;
    }

    private void OnOpen(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Open a Quiz Bee file",
            Filter = QuizFileFilter
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // The file is read before asking for confirmation, so an unreadable file only reports
            // an error and the editor stays untouched.
            var questionSet = QuizBeeQuestionSet.Read(dialog.FileName);
            // Opening a file replaces the bank, so never throw away unsaved
            // work silently — ask first when the bank has any content.
            var draft = ReadDraft();
            var hasContent = questions.Count > 0 || draft.Text.Length > 0
                || draft.Choices.Any(choice => choice.Length > 0)
                || draft.CorrectChoice >= 0 || TitleInput.Text != "Untitled quiz";
            if (hasContent && !AppMessageBox.ShowChoice("Replace the questions in this editor with the saved quiz?",
                "Quiz Bee", "Open quiz", "Cancel", MessageBoxImage.Warning))
            {
                return;
            }
            questions.Clear();
            questions.AddRange(questionSet.Questions);
            TitleInput.Text = questionSet.Title;
            RefreshList();
            // The carried-forward scoring defaults are kept, so the fresh draft starts from the
            // last scoring that was applied.
            LoadDraft(-1);
            Status.Text = $"Opened {Path.GetFileName(dialog.FileName)}.";
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException
            or UnauthorizedAccessException or JsonException)
        {
            // Only these exception types are reported here; any other exception propagates.
            Status.Text = "Could not open the quiz. " + ex.Message;
        }
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        var questionSet = CreateQuestionSet();
        if (questionSet == null)
        {
            return;
        }
        // Invalid filename characters become hyphens, and trailing spaces and dots are trimmed.
        // For example, "Math: Round 1." becomes "Math- Round 1".
        var safeTitle = string.Join("-", questionSet.Title.Split(Path.GetInvalidFileNameChars()))
            .TrimEnd(' ', '.');
        var dialog = new SaveFileDialog
        {
            Title = "Save Quiz Bee questions",
            Filter = QuizFileFilter,
            DefaultExt = ".gsquizbee",
            AddExtension = true,
            FileName = $"Quiz Bee - {safeTitle}.gsquizbee"
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        try
        {
            questionSet.Save(dialog.FileName);
            Status.Text = $"Saved {Path.GetFileName(dialog.FileName)}.";
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            Status.Text = "Could not save the quiz. " + ex.Message;
        }
    }
}
