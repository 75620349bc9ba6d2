/*
 * Holds an immutable code, label and target column index for one selectable assessment option.
 */
namespace CyreDor.Application.ViewModels;

public sealed class ItemAnalysisAssessmentOption
{
    public ItemAnalysisAssessmentOption(string code, string label, int targetColumnIndex)
    {
        Code = code;
        Label = label;
        TargetColumnIndex = targetColumnIndex;
    }

    public string Code { get; }

    public string Label { get; }

    public int TargetColumnIndex { get; }

    /// <summary>
    /// For example, code "Q1" and label "Quiz" give "Q1 - Quiz", which ToString also returns.
    /// </summary>
    public string DisplayName => Code + " - " + Label;

    public override string ToString()
    {
        return DisplayName;
    }
}
