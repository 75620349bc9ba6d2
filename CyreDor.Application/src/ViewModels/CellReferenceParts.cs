namespace CyreDor.Application.ViewModels;

/// <summary>
/// A parsed A1 cell reference: the column part keeps its own '$', IsAbsoluteRow tells whether the
/// row had one.
/// </summary>
internal readonly record struct CellReferenceParts(string Column, bool IsAbsoluteRow, int Row);
