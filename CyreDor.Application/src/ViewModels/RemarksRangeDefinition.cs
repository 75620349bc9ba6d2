/*
 * Plain settable data pairing a label with a MinGrade-to-MaxGrade grade range.
 */
namespace CyreDor.Application.ViewModels;

public sealed class RemarksRangeDefinition
{
    /// <summary>
    /// Starts as an empty string, never null, until set.
    /// </summary>
    public string Label { get; set; } = string.Empty;
    public int MinGrade { get; set; }
    public int MaxGrade { get; set; }
}
