using System.Windows.Media;

namespace CyreDor.UI.Views;

/// <summary>
/// Immutable team model shown in the treasure presentation overview.
/// </summary>
public sealed record TreasurePresentationTeam(
    string Name,
    int Score,
    Brush Color,
    Brush TextColor,
    bool IsSelected);

/// <summary>
/// Immutable treasure-chest tile model shown in the presentation board.
/// </summary>
public sealed record TreasurePresentationTile(
    int Number,
    string? OwnerName,
    int? Points,
    Brush? Color,
    Brush? TextColor);

/// <summary>
/// Immutable state container used to seed and render presentation-only UI.
/// </summary>
/// <param name="ClassName">The selected class.</param>
/// <param name="TermKey">The selected term.</param>
/// <param name="Teams">Team overview models.</param>
/// <param name="Tiles">Tile models.</param>
/// <param name="PlusValues">Available plus tile values.</param>
/// <param name="MinusValues">Available minus tile values.</param>
/// <param name="CanUndo">True when undo is available.</param>
/// <param name="RevealedCount">Revealed slot count.</param>
/// <param name="Status">Status text.</param>
public sealed record TreasurePresentationState(
    string? ClassName,
    string? TermKey,
    IReadOnlyList<TreasurePresentationTeam> Teams,
    IReadOnlyList<TreasurePresentationTile> Tiles,
    IReadOnlyList<int> PlusValues,
    IReadOnlyList<int> MinusValues,
    bool CanUndo,
    int RevealedCount,
    string Status);
