/*
 * Immutable data carriers for the lacking summary window: columns with labels and indexes,
 * students with one completion flag per cell and a descriptor color, and descriptor rules with
 * grade bounds. ClassRecordLackingSummaryData bundles them with a context label. Every property is
 * required and init-only, so each must be set in the object initializer and cannot change
 * afterward.
 */
namespace CyreDor.UI.Views;

public sealed class ClassRecordLackingSummaryColumn
{
    public required int ComponentIndex { get; init; }

    public required string ComponentName { get; init; }

    public required string Label { get; init; }

    public required string HpsLabel { get; init; }

    public required int AbsoluteIndex { get; init; }
}

public sealed class ClassRecordLackingSummaryStudent
{
    public required int Number { get; init; }

    public required string Name { get; init; }

    public required IReadOnlyList<bool> CompletedCells { get; init; }

    public required string TermGradeDescriptorColor { get; init; }
}

public sealed class ClassRecordLackingSummaryDescriptorRule
{
    /// <summary>
    /// Grade bounds are kept as text; nothing here parses or checks them.
    /// </summary>
    public required string MinGrade { get; init; }

    public required string MaxGrade { get; init; }

    public required string DescriptorName { get; init; }

    public required string Color { get; init; }
}

public sealed class ClassRecordLackingSummaryData
{
    public required string ContextLabel { get; init; }

    public required IReadOnlyList<ClassRecordLackingSummaryColumn> Columns { get; init; }

    public required IReadOnlyList<ClassRecordLackingSummaryStudent> Students { get; init; }

    public required IReadOnlyList<ClassRecordLackingSummaryDescriptorRule> DescriptorRules { get; init; }
}
