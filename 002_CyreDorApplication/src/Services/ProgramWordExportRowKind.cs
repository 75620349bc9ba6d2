namespace CyreDor.Application.Services;

/// <summary>
/// How a timetable row is drawn in the Word export: Normal has one cell per weekday, Break and
/// FullWidth span the weekdays with one text, and DayMerge joins DayMergeSpan weekday cells from
/// DayMergeStart.
/// </summary>
public enum ProgramWordExportRowKind
{
    Normal,
    Break,
    FullWidth,
    DayMerge,
}
