// Stands in for unvell.ReoGrid.Events (not served here): the arguments of the worksheet's cell events.
namespace unvell.ReoGrid.Events;

public class CellEventArgs(Cell cell) : EventArgs
{
    public Cell Cell { get; } = cell;
}

public class CellBeforeEditEventArgs(Cell cell) : CellEventArgs(cell)
{
    public bool IsCancelled { get; set; }
}

public class CellAfterEditEventArgs(Cell cell) : CellEventArgs(cell)
{
    public object? NewData { get; set; }

    /// <summary>Cancel refuses the edit: the cell keeps its data.</summary>
    public EndEditReason EndReason { get; set; }
}
