namespace CyreDor.Application.Services;

/// <summary>
/// How one row of a class or teacher's program is laid out in the Word export: a normal row with
/// a cell per weekday, a break row, a row spanning the whole table, or a row where some weekday
/// cells are merged under one text.
/// </summary>
public enum ProgramWordExportRowKind
{
    Normal,
    Break,
    FullWidth,
    DayMerge
}
