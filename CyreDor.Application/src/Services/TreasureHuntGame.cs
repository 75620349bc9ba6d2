using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace CyreDor.Application.Services;

/// <summary>
/// The saved form of a treasure map for one class and term: the value under each tile, who
/// revealed it (null while hidden), the reveal order for undo, and the point values set for the
/// class. PlusPoints and MinusPoints carry the first value for files that knew only one.
/// </summary>
public sealed class TreasureHuntSnapshot
{
    public string ClassName { get; set; } = string.Empty;
    public string TermKey { get; set; } = string.Empty;
    public List<string> Teams { get; set; } = [];
    public List<int> TileValues { get; set; } = [];
    public List<string?> Owners { get; set; } = [];
    public List<int> RevealOrder { get; set; } = [];
    public List<int>? PlusPointValues { get; set; }
    public List<int>? MinusPointValues { get; set; }
    public int PlusPoints { get; set; } = 1;
    public int MinusPoints { get; set; } = 1;
}

/// <summary>
/// A treasure map of 55 hidden tiles: 35 treasures, 9 traps and 11 empty spots, shuffled. Teams
/// take turns revealing tiles; a treasure adds its points, a trap takes its points away. Only the
/// last reveals can be undone.
/// </summary>
public sealed class TreasureHuntGame
{
    private const int TileCount = 55;
    private const int TreasureTileCount = 35;
    private const int TrapTileCount = 9;

    private readonly List<string> teams;
    private readonly int[] tileValues;
    private readonly string?[] owners = new string?[TileCount];
    private readonly List<int> revealOrder = [];

    /// <summary>
    /// Treasure tiles take the plus values in turn and trap tiles the minus values (as negative
    /// points); the tiles are then shuffled.
    /// </summary>
    public TreasureHuntGame(IEnumerable<string> teams, IReadOnlyList<int> plusValues, IReadOnlyList<int> minusValues)
        : this(teams, BuildShuffledTiles(plusValues, minusValues))
    {
    }

    private TreasureHuntGame(IEnumerable<string> teams, int[] tileValues)
    {
        this.teams = teams
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        this.tileValues = tileValues;
    }

    public IReadOnlyList<string> Teams => teams;
    public int RevealedCount => revealOrder.Count;
    public bool IsComplete => RevealedCount == TileCount;
    public bool CanUndo => revealOrder.Count > 0;

    /// <summary>
    /// A point value is a whole number from 1 to 9999.
    /// </summary>
    public static bool IsValidCustomPoints(int value) => value is >= 1 and <= 9999;

    /// <summary>
    /// A list holds one to maximumCount distinct valid point values.
    /// </summary>
    public static bool AreValidPointValues([NotNullWhen(true)] IReadOnlyList<int>? values, int maximumCount)
    {
        return values is not null
            && values.Count >= 1
            && values.Count <= maximumCount
            && values.All(IsValidCustomPoints)
            && values.Distinct().Count() == values.Count;
    }

    public string? GetOwner(int index) => index is >= 0 and < TileCount ? owners[index] : null;

    /// <summary>
    /// The points under a tile: positive for a treasure, negative for a trap, 0 for an empty spot.
    /// </summary>
    public int GetValue(int index) => index is >= 0 and < TileCount ? tileValues[index] : 0;

    public int GetScore(string team) => Enumerable.Range(0, TileCount)
        .Where(index => owners[index] is not null && string.Equals(owners[index], team, StringComparison.OrdinalIgnoreCase))
        .Sum(index => tileValues[index]);

    /// <summary>
    /// Reveals a hidden tile for a team and gives the points found. A revealed tile, an unknown
    /// team or an index off the map is refused.
    /// </summary>
    public bool TryReveal(int index, string team, out int points)
    {
        points = 0;
        var owner = teams.FirstOrDefault(name => string.Equals(name, team?.Trim(), StringComparison.OrdinalIgnoreCase));
        if (owner is null || index is < 0 or >= TileCount || owners[index] is not null)
        {
            return false;
        }

        owners[index] = owner;
        revealOrder.Add(index);
        points = tileValues[index];
        return true;
    }

    /// <summary>
    /// Hides the last revealed tile again, which also takes its points back.
    /// </summary>
    public bool UndoLastReveal()
    {
        if (revealOrder.Count == 0)
        {
            return false;
        }

        var index = revealOrder[^1];
        revealOrder.RemoveAt(revealOrder.Count - 1);
        owners[index] = null;
        return true;
    }

    public TreasureHuntSnapshot CreateSnapshot(string className, string termKey, IReadOnlyList<int> plusValues, IReadOnlyList<int> minusValues) => new()
    {
        ClassName = className,
        TermKey = termKey,
        Teams = [.. teams],
        TileValues = [.. tileValues],
        Owners = [.. owners],
        RevealOrder = [.. revealOrder],
        PlusPointValues = [.. plusValues],
        MinusPointValues = [.. minusValues],
        PlusPoints = plusValues.Count > 0 ? plusValues[0] : 1,
        MinusPoints = minusValues.Count > 0 ? minusValues[0] : 1
    };

    /// <summary>
    /// Rebuilds a saved map for the current teams. A map saved for other teams, or one that is not
    /// a complete 55-tile map, is refused with InvalidDataException.
    /// </summary>
    public static TreasureHuntGame Restore(TreasureHuntSnapshot snapshot, IEnumerable<string> teamNames)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var values = snapshot.TileValues ?? [];
        if (values.Count != TileCount ||
            values.Count(value => value > 0) != TreasureTileCount ||
            values.Count(value => value < 0) != TrapTileCount ||
            values.Any(value => value != 0 && !IsValidCustomPoints(Math.Abs(value))))
        {
            throw new InvalidDataException("The saved treasure map is not complete.");
        }

        var game = new TreasureHuntGame(teamNames, values.ToArray());
        var savedTeams = (snapshot.Teams ?? [])
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (savedTeams.Count != game.teams.Count ||
            savedTeams.Any(name => !game.teams.Contains(name, StringComparer.OrdinalIgnoreCase)))
        {
            throw new InvalidDataException("The saved treasure map was played by other teams.");
        }

        var savedOwners = snapshot.Owners ?? [];
        var order = snapshot.RevealOrder ?? [];
        if (savedOwners.Count != TileCount ||
            order.Distinct().Count() != order.Count ||
            order.Any(index => index is < 0 or >= TileCount || savedOwners[index] is null) ||
            savedOwners.Count(owner => owner is not null) != order.Count)
        {
            throw new InvalidDataException("The saved treasure map reveals do not match.");
        }

        foreach (var index in order)
        {
            if (!game.TryReveal(index, savedOwners[index]!, out _))
            {
                throw new InvalidDataException("A saved tile was revealed by an unknown team.");
            }
        }

        return game;
    }

    private static int[] BuildShuffledTiles(IReadOnlyList<int> plusValues, IReadOnlyList<int> minusValues)
    {
        if (!AreValidPointValues(plusValues, TreasureTileCount) || !AreValidPointValues(minusValues, TrapTileCount))
        {
            throw new ArgumentException("Enter unique point values from 1 to 9999 for each tile type.");
        }

        var tiles = new int[TileCount];
        for (var index = 0; index < TreasureTileCount; index++)
        {
            tiles[index] = plusValues[index % plusValues.Count];
        }

        for (var index = 0; index < TrapTileCount; index++)
        {
            tiles[TreasureTileCount + index] = -minusValues[index % minusValues.Count];
        }

        Random.Shared.Shuffle(tiles);
        return tiles;
    }
}
