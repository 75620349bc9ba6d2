/*
 * Fills a quiz display window from caller-supplied values by writing text and item sources into
 * its named elements. ShowRound sets the join code, status, round label, question, answer, choice
 * list and team results, and its shorter overload passes an empty round label. ShowStakes sets the
 * points and clock text, an urgent marker, and a timer bar.
 */
using System.Collections;
using System.Windows;
using CyreDor.Application.Services;

namespace CyreDor.UI.Views;

public partial class QuizBeeDisplayWindow : System.Windows.Window
{
    public QuizBeeDisplayWindow() => InitializeComponent();

    internal void ShowRound(string code, string status, string round,
        string question, string answer, IEnumerable choices, IEnumerable teams)
    {
        JoinCode.Text = code;
        RoundStatus.Text = status;
        RoundLabel.Text = round;
        LiveQuestion.Text = question;
        LiveAnswer.Text = answer;
        LiveChoices.ItemsSource = choices;
        TeamResults.ItemsSource = teams;
    }

    internal void ShowRound(string code, string status,
        string question, string answer, IEnumerable choices, IEnumerable teams) =>
        ShowRound(code, status, "", question, answer, choices, teams);

    internal void ShowStakes(string points, string clock, double remaining, bool urgent)
    {
        PointsLabel.Text = points;
        TimerText.Text = clock;
        // The marker text is empty whenever urgent is false.
        TimerState.Text = urgent ? "urgent" : "";
        // Size the two columns by weight to show how much time is left.
        var fraction = Math.Clamp(remaining, 0, 1);
        // For example, remaining 0.25 gives star widths 0.25 and 0.75, so a quarter of the bar is
        // filled. Values below 0 or above 1 are clamped first.
        TimerFillColumn.Width = new GridLength(fraction, GridUnitType.Star);
        TimerRestColumn.Width = new GridLength(1 - fraction, GridUnitType.Star);
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
