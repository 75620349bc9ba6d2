using System.IO;

namespace CyreDor.Application.Services;

/// <summary>
/// The winning shapes of a Bingo round. The line patterns come first and are the only ones that
/// use a line length; the Bingo window relies on this order.
/// </summary>
public enum BingoPattern
{
    Line,
    Horizontal,
    Vertical,
    Diagonal,
    FourCorners,
    Border,
    Full
}

/// <summary>
/// The saved form of a Bingo round: grid, pattern, group names and the owner of each square (null
/// for an open square), row by row. Undo history is not saved.
/// </summary>
public sealed class BingoGameSnapshot
{
    public int Rows { get; set; }
    public int Columns { get; set; }
    public BingoPattern Pattern { get; set; }
    public int LineLength { get; set; }
    public List<string> Groups { get; set; } = [];
    public List<string?> Owners { get; set; } = [];
}

/// <summary>
/// A Bingo round played by Point System groups on a numbered grid. A group claims open squares;
/// a group completes the pattern when it owns every square of one of the pattern's shapes.
/// Claims and clears can be undone and redone.
/// </summary>
public sealed class BingoGame
{
    private readonly string?[] owners;
    private readonly List<string> groups;
    private readonly Stack<CellChange> undoStack = new();
    private readonly Stack<CellChange> redoStack = new();

    public BingoGame(int rows, int columns, IEnumerable<string> groups, BingoPattern pattern, int lineLength)
    {
        if (rows < 1 || columns < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(rows), "A Bingo grid needs at least one row and one column.");
        }

        Rows = rows;
        Columns = columns;
        this.groups = groups
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        owners = new string?[rows * columns];
        SetPattern(pattern, lineLength);
    }

    public int Rows { get; }
    public int Columns { get; }
    public int CellCount => owners.Length;
    public IReadOnlyList<string> Groups => groups;
    public BingoPattern Pattern { get; private set; }
    public int LineLength { get; private set; }
    public int ClaimedCount => owners.Count(owner => owner is not null);
    public bool CanUndo => undoStack.Count > 0;
    public bool CanRedo => redoStack.Count > 0;

    /// <summary>
    /// The line length must fit the shorter side of the grid.
    /// </summary>
    public void SetPattern(BingoPattern pattern, int lineLength)
    {
        if (!Enum.IsDefined(pattern))
        {
            throw new ArgumentOutOfRangeException(nameof(pattern));
        }

        if (lineLength < 1 || lineLength > Math.Min(Rows, Columns))
        {
            throw new ArgumentOutOfRangeException(nameof(lineLength), "The line length must fit the grid.");
        }

        Pattern = pattern;
        LineLength = lineLength;
    }

    public string? GetOwner(int index) => index >= 0 && index < owners.Length ? owners[index] : null;

    public int GetClaimedCount(string groupName) =>
        owners.Count(owner => owner is not null && string.Equals(owner, groupName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Claims an open square for the group, or gives back a square the group already owns. A
    /// square owned by another group, an unknown group or an index off the grid is refused.
    /// </summary>
    public bool ToggleClaim(int index, string groupName)
    {
        var group = FindGroup(groupName);
        if (group is null || index < 0 || index >= owners.Length)
        {
            return false;
        }

        var owner = owners[index];
        if (owner is not null && !string.Equals(owner, group, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        Apply(new CellChange(index, owner, owner is null ? group : null));
        return true;
    }

    /// <summary>
    /// Opens a claimed square again; an open square is left alone and reports false.
    /// </summary>
    public bool ClearCell(int index)
    {
        if (index < 0 || index >= owners.Length || owners[index] is null)
        {
            return false;
        }

        Apply(new CellChange(index, owners[index], null));
        return true;
    }

    public bool Undo()
    {
        if (!undoStack.TryPop(out var change))
        {
            return false;
        }

        owners[change.Index] = change.Before;
        redoStack.Push(change);
        return true;
    }

    public bool Redo()
    {
        if (!redoStack.TryPop(out var change))
        {
            return false;
        }

        owners[change.Index] = change.After;
        undoStack.Push(change);
        return true;
    }

    /// <summary>
    /// For every group (also those with none), the squares of each pattern shape it owns
    /// completely. Line shapes are every run of LineLength squares in the pattern's directions.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyList<int[]>> GetCompletedPatterns()
    {
        var shapes = GetPatternShapes().ToList();
        var result = new Dictionary<string, IReadOnlyList<int[]>>(StringComparer.OrdinalIgnoreCase);
        foreach (var group in groups)
        {
            result[group] = shapes
                .Where(shape => shape.All(index => string.Equals(owners[index], group, StringComparison.OrdinalIgnoreCase)))
                .ToList();
        }

        return result;
    }

    public BingoGameSnapshot CreateSnapshot() => new()
    {
        Rows = Rows,
        Columns = Columns,
        Pattern = Pattern,
        LineLength = LineLength,
        Groups = [.. groups],
        Owners = [.. owners]
    };

    /// <summary>
    /// Rebuilds a saved round for the class's current groups. A round saved for other groups, or
    /// whose squares do not fit its grid, is refused with InvalidDataException; bad grid or
    /// pattern values throw ArgumentException.
    /// </summary>
    public static BingoGame Restore(BingoGameSnapshot snapshot, IEnumerable<string> groupNames)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var game = new BingoGame(snapshot.Rows, snapshot.Columns, groupNames, snapshot.Pattern, snapshot.LineLength);
        var savedGroups = (snapshot.Groups ?? [])
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (savedGroups.Count != game.groups.Count || savedGroups.Any(name => game.FindGroup(name) is null))
        {
            throw new InvalidDataException("The saved Bingo groups differ from the current groups.");
        }

        var savedOwners = snapshot.Owners ?? [];
        if (savedOwners.Count != game.CellCount)
        {
            throw new InvalidDataException("The saved Bingo squares do not fit the grid.");
        }

        for (var index = 0; index < savedOwners.Count; index++)
        {
            if (savedOwners[index] is null)
            {
                continue;
            }

            game.owners[index] = game.FindGroup(savedOwners[index]!)
                ?? throw new InvalidDataException("A saved Bingo square belongs to an unknown group.");
        }

        return game;
    }

    private string? FindGroup(string? name) =>
        groups.FirstOrDefault(group => string.Equals(group, name?.Trim(), StringComparison.OrdinalIgnoreCase));

    private void Apply(CellChange change)
    {
        owners[change.Index] = change.After;
        undoStack.Push(change);
        redoStack.Clear();
    }

    private IEnumerable<int[]> GetPatternShapes()
    {
        switch (Pattern)
        {
            case BingoPattern.Line:
                return Runs(0, 1).Concat(Runs(1, 0)).Concat(Runs(1, 1)).Concat(Runs(1, -1));
            case BingoPattern.Horizontal:
                return Runs(0, 1);
            case BingoPattern.Vertical:
                return Runs(1, 0);
            case BingoPattern.Diagonal:
                return Runs(1, 1).Concat(Runs(1, -1));
            case BingoPattern.FourCorners:
                return [new[] { 0, Columns - 1, (Rows - 1) * Columns, CellCount - 1 }.Distinct().ToArray()];
            case BingoPattern.Border:
                return [Enumerable.Range(0, CellCount)
                    .Where(index => index / Columns is var row && index % Columns is var column &&
                                    (row == 0 || row == Rows - 1 || column == 0 || column == Columns - 1))
                    .ToArray()];
            default:
                return [Enumerable.Range(0, CellCount).ToArray()];
        }
    }

    /// <summary>
    /// Every run of LineLength squares going rowStep rows and columnStep columns per square.
    /// </summary>
    private IEnumerable<int[]> Runs(int rowStep, int columnStep)
    {
        for (var row = 0; row < Rows; row++)
        {
            for (var column = 0; column < Columns; column++)
            {
                var endRow = row + rowStep * (LineLength - 1);
                var endColumn = column + columnStep * (LineLength - 1);
                if (endRow < 0 || endRow >= Rows || endColumn < 0 || endColumn >= Columns)
                {
                    continue;
                }

                yield return Enumerable.Range(0, LineLength)
                    .Select(step => (row + rowStep * step) * Columns + column + columnStep * step)
                    .ToArray();
            }
        }
    }

    private sealed record CellChange(int Index, string? Before, string? After);
}
