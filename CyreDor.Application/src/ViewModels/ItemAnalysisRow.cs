/*
 * Holds one item's fixed tallies of correct, wrong and no-data answers and derives display text
 * from them; only CompetencyText can change, raising notification through SetProperty.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace CyreDor.Application.ViewModels;

public sealed class ItemAnalysisRow : ObservableObject
{
    private string competencyText;

    public ItemAnalysisRow(
        int itemNumber,
        string answerKeyText,
        string competencyText,
        int correctCount,
        int wrongCount,
        int noDataCount,
        int totalChecked)
    {
        ItemNumber = itemNumber;
        AnswerKeyText = answerKeyText;
        // Null becomes an empty string here and in the setter, so CompetencyText is never null.
        this.competencyText = competencyText ?? string.Empty;
        CorrectCount = correctCount;
        WrongCount = wrongCount;
        NoDataCount = noDataCount;
        TotalChecked = totalChecked;
    }

    public int ItemNumber { get; }

    public string AnswerKeyText { get; }

    public string CompetencyText
    {
        get => competencyText;
        set => SetProperty(ref competencyText, value ?? string.Empty);
    }

    public int CorrectCount { get; }

    public int WrongCount { get; }

    public int NoDataCount { get; }

    public int TotalChecked { get; }

    public string CorrectPercentText => FormatPercent(CorrectCount, TotalChecked);
    public string DescriptionText => GetMasteryDescription(CorrectCount, TotalChecked);
    public string WrongPercentText => FormatPercent(WrongCount, TotalChecked);
    public string SummaryText => $"{CorrectCount} correct students • {WrongCount} wrong students";

    private static string FormatPercent(int count, int total)
    {
        // A zero or negative total shows 0% rather than dividing by zero; otherwise P0 rounds, so
        // 2 of 3 gives 67% in the current culture's format.
        return total <= 0
            ? "0%"
            : (count / (double)total).ToString("P0");
    }

    private static string GetMasteryDescription(int count, int total)
    {
        var percentage = total <= 0
            ? 0
            : count / (double)total * 100;
        // For example, 3 of 4 (75) is Mastered, 13 of 20 (65) Near Mastery, and 1 of 2 (50) Below
        // Mastery.
        return percentage >= 75
            ? "Mastered"
            : percentage >= 51
                ? "Near Mastery"
                : "Below Mastery";
    }
}
