/*
 * Holds a quiz as a titled list of slides, in a form that can be written to JSON and bound to a
 * view. Each slide raises a change notification when a property is edited, and also for any label
 * computed from that property so bound views refresh both; the computed labels are left out of
 * JSON.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace CyreDor.UI.Views;

public sealed class QuizDeck
{
    public string Title { get; set; } = "Untitled quiz";
    public List<QuizSlide> Slides { get; set; } = new();
}

public sealed record QuizAnswerKeyRow(string NumberLabel, string Answer);

public sealed class QuizSlide : INotifyPropertyChanged
{
    private string question = string.Empty;
    private string answer = string.Empty;
    private int durationSeconds = 30;

    public string Question
    {
        get => question;
        set
        {
            // Setting an equal value returns early, so no notification fires.
            if (question == value) return;
            question = value;
            Notify();
            // The label is computed from Question, so it must be notified as well.
            Notify(nameof(DisplayLabel));
        }
    }

    public string Answer
    {
        get => answer;
        set
        {
            if (answer == value) return;
            answer = value;
            Notify();
        }
    }

    public int DurationSeconds
    {
        get => durationSeconds;
        set
        {
            if (durationSeconds == value) return;
            durationSeconds = value;
            Notify();
            Notify(nameof(DurationLabel));
        }
    }

    [JsonIgnore]
    public string DisplayLabel
    {
        get
        {
            if (string.IsNullOrWhiteSpace(Question)) return "New question";
            // For example, "  Capital\r\nof France " becomes "Capital  of France", because each of
            // CR and LF turns into one space.
            return Question.Trim().Replace('\r', ' ').Replace('\n', ' ');
        }
    }

    [JsonIgnore]
    public string DurationLabel => $"{DurationSeconds} seconds";

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// When called with no argument, the name is filled in with the calling property's name.
    /// </summary>
    private void Notify([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
