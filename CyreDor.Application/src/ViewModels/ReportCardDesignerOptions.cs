/*
 * Immutable option objects for the report card designer's pickers, each pairing a Key with a
 * display Label. ToString returns the Label, so a list bound to these objects shows the label
 * text. Some types also carry an index, a flag or a colour that identifies the chosen subject,
 * term or swatch.
 */
namespace CyreDor.Application.ViewModels
{
    public sealed class ReportCardTokenOption
    {
        /// <summary>
        /// IsVisibleInPicker defaults to true, so a token is listed unless a caller passes false; a
        /// hidden token still keeps its Key and Category.
        /// </summary>
        public ReportCardTokenOption(string key, string label, string category, bool isVisibleInPicker = true)
        {
            Key = key;
            Label = label;
            Category = category;
            IsVisibleInPicker = isVisibleInPicker;
        }

        public string Key { get; }

        public string Label { get; }

        public string Category { get; }

        public bool IsVisibleInPicker { get; }

        public override string ToString() => Label;
    }

    public sealed class ReportCardTextColorOption
    {
        public ReportCardTextColorOption(string label, string hex)
        {
            Label = label;
            Hex = hex;
            // The swatch brush is built once here from the hex string, and Hex is read-only, so
            // every read of SwatchBrush returns that same object.
            SwatchBrush = ReportCardDesignerFieldViewModel.CreateBrushFromHex(hex);
        }

        public string Label { get; }

        public string Hex { get; }

        public System.Windows.Media.Brush SwatchBrush { get; }

        public override string ToString() => Label;
    }

    public sealed class ReportCardAttendanceMonthOption
    {
        public ReportCardAttendanceMonthOption(string key, string label)
        {
            Key = key;
            Label = label;
        }

        public string Key { get; }

        public string Label { get; }

        /// <summary>
        /// The comparison ignores case, so a key of "Total", "TOTAL" or "total" counts as the total
        /// entry; a null Key gives false.
        /// </summary>
        public bool IsTotal => string.Equals(Key, "Total", StringComparison.OrdinalIgnoreCase);

        public override string ToString() => Label;
    }

    public sealed class ReportCardGradeSubjectOption
    {
        public ReportCardGradeSubjectOption(string key, string label, int subjectIndex, bool isGeneralAverage = false)
        {
            Key = key;
            Label = label;
            // SubjectIndex is stored as given, with no range check.
            SubjectIndex = subjectIndex;
            IsGeneralAverage = isGeneralAverage;
        }

        public string Key { get; }

        public string Label { get; }

        public int SubjectIndex { get; }

        public bool IsGeneralAverage { get; }

        public override string ToString() => Label;
    }

    public sealed class ReportCardBehaviourTermOption
    {
        public ReportCardBehaviourTermOption(string key, string label, int termIndex)
        {
            Key = key;
            Label = label;
            // TermIndex is stored as given, with no range check.
            TermIndex = termIndex;
        }

        public string Key { get; }

        public string Label { get; }

        public int TermIndex { get; }

        public override string ToString() => Label;
    }

    public sealed class ReportCardBehaviourCoreValueOption
    {
        public ReportCardBehaviourCoreValueOption(string key, string label)
        {
            Key = key;
            Label = label;
        }

        public string Key { get; }

        public string Label { get; }

        public override string ToString() => Label;
    }
}
