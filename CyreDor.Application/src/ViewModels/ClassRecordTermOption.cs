/*
 * Holds an unchanging prefix and label pair; ToString returns the label, so default text rendering
 * shows it.
 */
namespace CyreDor.Application.ViewModels;

public sealed class ClassRecordTermOption
{
    public ClassRecordTermOption(string prefix, string label)
    {
        Prefix = prefix;
        Label = label;
    }

    public string Prefix { get; }
    public string Label { get; }
    /// <summary>
    /// Recomputed on every read using culture-independent casing.
    /// </summary>
    public string UpperLabel => Label.ToUpperInvariant();

    public override string ToString() => Label;
}
