/*
 * Holds one row of a ranked preview as three display strings, each defaulting to empty.
 */
namespace CyreDor.Application.ViewModels;

public class SortPreviewRow
{
    public string Rank { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
}
