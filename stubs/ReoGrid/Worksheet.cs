// Stands in for unvell.ReoGrid.Worksheet (not served here): a named sheet of rows and columns
// holding one data value per cell, with header texts, sizes and edit events.
using unvell.ReoGrid.Events;

namespace unvell.ReoGrid;

public readonly record struct CellPosition(int Row, int Col);

public enum EndEditReason
{
    NormalFinish,
    Cancel
}

public sealed class Cell
{
    private readonly Worksheet sheet;

    internal Cell(Worksheet sheet, int row, int column)
    {
        this.sheet = sheet;
        Row = row;
        Column = column;
    }

    public int Row { get; }
    public int Column { get; }
    public CellPosition Position => new(Row, Column);

    public object? Data
    {
        get => sheet.GetCellData(Row, Column);
        set => sheet.SetCellData(Row, Column, value);
    }

    public string DisplayText => sheet.GetCellText(Row, Column);

    public bool IsReadOnly
    {
        get => sheet.IsCellReadOnly(Row, Column);
        set => sheet.SetCellReadOnly(Row, Column, value);
    }
}

public sealed class CellCollection
{
    private readonly Worksheet sheet;

    internal CellCollection(Worksheet sheet) => this.sheet = sheet;

    /// <summary>
    /// Each read builds a new Cell that holds only the sheet and its position, so two reads of the
    /// same position give separate objects that share one value through the sheet. ReoGrid instead
    /// creates one Cell per position on first access and keeps it in the worksheet.
    /// </summary>
    public Cell this[int row, int column] => new(sheet, row, column);

    public Cell this[string address]
    {
        get
        {
            var position = Worksheet.ParseAddress(address);
            return new Cell(sheet, position.Row, position.Col);
        }
    }
}

public sealed class HeaderCollection
{
    private readonly Dictionary<int, string> texts = [];
    private readonly Action changed;

    internal HeaderCollection(Action changed) => this.changed = changed;

    public Header this[int index] => new(this, index);

    internal string? GetText(int index) => texts.TryGetValue(index, out var text) ? text : null;

    internal void SetText(int index, string? text)
    {
        if (text is null)
            texts.Remove(index);
        else
            texts[index] = text;
        changed();
    }

    public readonly struct Header
    {
        private readonly HeaderCollection owner;

        internal Header(HeaderCollection owner, int index)
        {
            this.owner = owner;
            Index = index;
        }

        public int Index { get; }

        public string? Text
        {
            get => owner.GetText(Index);
            set => owner.SetText(Index, value);
        }
    }
}

public sealed class Worksheet
{
    private readonly Dictionary<CellPosition, object?> data = [];
    private readonly HashSet<CellPosition> readOnlyCells = [];
    private readonly Dictionary<int, double> columnWidths = [];
    private readonly Dictionary<int, double> rowHeights = [];
    private int rowCount;
    private int columnCount;

    public Worksheet(string name, int rows = 100, int columns = 26)
    {
        Name = name;
        rowCount = rows;
        columnCount = columns;
        Cells = new CellCollection(this);
        ColumnHeaders = new HeaderCollection(OnStructureChanged);
        RowHeaders = new HeaderCollection(OnStructureChanged);
    }

    public string Name { get; set; }
    public CellCollection Cells { get; }
    public HeaderCollection ColumnHeaders { get; }
    public HeaderCollection RowHeaders { get; }
    public double DefaultColumnWidth { get; set; } = 70;
    public double DefaultRowHeight { get; set; } = 22;

    public event EventHandler<CellEventArgs>? CellDataChanged;
    public event EventHandler<CellBeforeEditEventArgs>? BeforeCellEdit;
    public event EventHandler<CellAfterEditEventArgs>? AfterCellEdit;
    internal event Action? StructureChanged;
    internal event Action<CellPosition>? CellChanged;

    public int RowCount
    {
        get => rowCount;
        set => Resize(value, columnCount);
    }

    public int ColumnCount
    {
        get => columnCount;
        set => Resize(rowCount, value);
    }

    public object? this[int row, int column]
    {
        get => GetCellData(row, column);
        set => SetCellData(row, column, value);
    }

    public object? this[string address]
    {
        get => GetCellData(ParseAddress(address));
        set => SetCellData(ParseAddress(address), value);
    }

    /// <summary>Sets the sheet size; cells outside the new size are dropped.</summary>
    public void Resize(int rows, int columns)
    {
        rowCount = Math.Max(0, rows);
        columnCount = Math.Max(0, columns);
        foreach (var position in data.Keys.Where(p => p.Row >= rowCount || p.Col >= columnCount).ToList())
            data.Remove(position);
        OnStructureChanged();
    }

    public object? GetCellData(int row, int column) => GetCellData(new CellPosition(row, column));

    public object? GetCellData(CellPosition position) => data.TryGetValue(position, out var value) ? value : null;

    public T? GetCellData<T>(int row, int column)
    {
        var value = GetCellData(row, column);
        if (value is null)
            return default;
        if (value is T typed)
            return typed;
        try
        {
            return (T)Convert.ChangeType(value, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T),
                System.Globalization.CultureInfo.CurrentCulture);
        }
        catch (Exception exception) when (exception is FormatException or InvalidCastException or OverflowException)
        {
            return default;
        }
    }

    public void SetCellData(int row, int column, object? value) => SetCellData(new CellPosition(row, column), value);

    public void SetCellData(CellPosition position, object? value)
    {
        // Writing past the edge grows the sheet, as the grid does when data is set beyond it.
        if (position.Row >= rowCount || position.Col >= columnCount)
            Resize(Math.Max(rowCount, position.Row + 1), Math.Max(columnCount, position.Col + 1));

        if (Equals(GetCellData(position), value))
            return;

        if (value is null)
            data.Remove(position);
        else
            data[position] = value;

        CellChanged?.Invoke(position);
        // The Cell carried by the event comes from the Cells indexer, so it is a new object, not
        // one the caller may already hold for that position.
        CellDataChanged?.Invoke(this, new CellEventArgs(Cells[position.Row, position.Col]));
    }

    public string GetCellText(int row, int column) =>
        Convert.ToString(GetCellData(row, column), System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty;

    public bool IsCellReadOnly(int row, int column) => readOnlyCells.Contains(new CellPosition(row, column));

    public void SetCellReadOnly(int row, int column, bool value)
    {
        var position = new CellPosition(row, column);
        if (value ? readOnlyCells.Add(position) : readOnlyCells.Remove(position))
            CellChanged?.Invoke(position);
    }

    public double GetColumnWidth(int column) => columnWidths.TryGetValue(column, out var width) ? width : DefaultColumnWidth;

    public double GetRowHeight(int row) => rowHeights.TryGetValue(row, out var height) ? height : DefaultRowHeight;

    public void SetColumnsWidth(int column, int count, ushort width)
    {
        for (var index = column; index < column + count; index++)
            columnWidths[index] = width;
        OnStructureChanged();
    }

    public void SetRowsHeight(int row, int count, ushort height)
    {
        for (var index = row; index < row + count; index++)
            rowHeights[index] = height;
        OnStructureChanged();
    }

    /// <summary>Clears every cell value and read-only mark; the size stays.</summary>
    public void ClearAllCells()
    {
        data.Clear();
        readOnlyCells.Clear();
        OnStructureChanged();
    }

    public static string GetColumnName(int column)
    {
        var name = string.Empty;
        for (var index = column + 1; index > 0; index = (index - 1) / 26)
            name = (char)('A' + (index - 1) % 26) + name;
        return name;
    }

    /// <summary>Reads an A1-style address such as "B3" into a zero-based position.</summary>
    public static CellPosition ParseAddress(string address)
    {
        var column = 0;
        var index = 0;
        var text = address.Trim().ToUpperInvariant();
        while (index < text.Length && char.IsAsciiLetterUpper(text[index]))
            column = column * 26 + (text[index++] - 'A' + 1);
        if (column == 0 || index == text.Length || !int.TryParse(text[index..], out var row) || row < 1)
            throw new ArgumentException($"'{address}' is not a cell address.", nameof(address));
        return new CellPosition(row - 1, column - 1);
    }

    /// <summary>Runs an edit typed into the grid: BeforeCellEdit or AfterCellEdit may cancel it.</summary>
    internal bool CommitEdit(CellPosition position, string text)
    {
        var cell = Cells[position.Row, position.Col];
        var before = new CellBeforeEditEventArgs(cell);
        BeforeCellEdit?.Invoke(this, before);
        if (before.IsCancelled)
            return false;

        object? newData = double.TryParse(text, System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.CurrentCulture, out var number) ? number : text;
        if (text.Length == 0)
            newData = null;

        var after = new CellAfterEditEventArgs(cell) { NewData = newData };
        AfterCellEdit?.Invoke(this, after);
        if (after.EndReason == EndEditReason.Cancel)
            return false;

        SetCellData(position, after.NewData);
        return true;
    }

    private void OnStructureChanged() => StructureChanged?.Invoke();
}
