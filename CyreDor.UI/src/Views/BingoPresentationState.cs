/*
 * Immutable records holding a snapshot of a bingo board for display: grid shape, groups, cell
 * owners and colours, winning flags, undo/redo availability and a status message.
 */
using CyreDor.Application.Services;
using System.Collections.Generic;
using System.Windows.Media;

namespace CyreDor.UI.Views;

public sealed record BingoPresentationState(
    string ClassName,
    string TermKey,
    BingoPattern Pattern,
    int LineLength,
    int Rows,
    int Columns,
    IReadOnlyList<BingoPresentationGroup> Groups,
    IReadOnlyList<BingoPresentationCell> Cells,
    string SelectedGroup,
    bool CanUndo,
    bool CanRedo,
    bool HasClaimedSquares,
    string Status);

/// <summary>
/// Color and TextColor are WPF brushes, so a cell's look is fixed when the record is built.
/// </summary>
public sealed record BingoPresentationCell(
    int Number,
    string OwnerName,
    Brush Color,
    Brush TextColor,
    bool IsWinning);
