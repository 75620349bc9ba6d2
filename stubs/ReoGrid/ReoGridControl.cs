// Stands in for unvell.ReoGrid.ReoGridControl (not served here): a WPF control that shows the
// current worksheet as a grid of text cells with column and row headers; typing in a cell and
// leaving it (or pressing Enter) writes the value back to the worksheet.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace unvell.ReoGrid;

public sealed class WorksheetCollection : Collection<Worksheet>
{
    private readonly ReoGridControl owner;

    internal WorksheetCollection(ReoGridControl owner) => this.owner = owner;

    public Worksheet? this[string name] => this.FirstOrDefault(sheet => sheet.Name == name);

    public Worksheet Create(string name)
    {
        var sheet = new Worksheet(name);
        Add(sheet);
        return sheet;
    }

    protected override void RemoveItem(int index)
    {
        var removed = this[index];
        base.RemoveItem(index);
        if (ReferenceEquals(owner.CurrentWorksheet, removed))
            owner.CurrentWorksheet = Count > 0 ? this[0] : owner.Worksheets.Create("Sheet1");
    }
}

public class ReoGridControl : Control
{
    private readonly ScrollViewer scrollViewer = new()
    {
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto
    };

    private readonly Grid cellGrid = new() { Background = Brushes.White };
    private readonly Dictionary<CellPosition, TextBox> cellBoxes = [];
    private Worksheet currentWorksheet;
    private DispatcherOperation? pendingRebuild;

    public ReoGridControl()
    {
        Worksheets = new WorksheetCollection(this);
        currentWorksheet = Worksheets.Create("Sheet1");
        Attach(currentWorksheet);
        scrollViewer.Content = cellGrid;
        AddVisualChild(scrollViewer);
        AddLogicalChild(scrollViewer);
        Rebuild();
    }

    public WorksheetCollection Worksheets { get; }

    /// <summary>
    /// This stub only stores this value and draws no sheet tab bar, unlike ReoGrid, where it shows
    /// or hides the tabs.
    /// </summary>
    public bool SheetTabVisible { get; set; }

    public Worksheet CurrentWorksheet
    {
        get => currentWorksheet;
        set
        {
            if (ReferenceEquals(currentWorksheet, value))
                return;
            if (!Worksheets.Contains(value))
                Worksheets.Add(value);
            Detach(currentWorksheet);
            currentWorksheet = value;
            Attach(value);
            Rebuild();
        }
    }

    /// <summary>Drops every worksheet and starts again with one empty sheet.</summary>
    public void Reset()
    {
        Detach(currentWorksheet);
        Worksheets.Clear();
        currentWorksheet = Worksheets.Create("Sheet1");
        Attach(currentWorksheet);
        Rebuild();
    }

    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index) => scrollViewer;

    protected override Size MeasureOverride(Size constraint)
    {
        scrollViewer.Measure(constraint);
        return scrollViewer.DesiredSize;
    }

    protected override Size ArrangeOverride(Size arrangeBounds)
    {
        scrollViewer.Arrange(new Rect(arrangeBounds));
        return arrangeBounds;
    }

    private void Attach(Worksheet sheet)
    {
        sheet.StructureChanged += QueueRebuild;
        sheet.CellChanged += RefreshCell;
    }

    private void Detach(Worksheet sheet)
    {
        sheet.StructureChanged -= QueueRebuild;
        sheet.CellChanged -= RefreshCell;
    }

    /// <summary>
    /// A burst of header, size or clear changes asks for one rebuild: it runs on the dispatcher
    /// once the burst is over, and later changes join the rebuild still waiting.
    /// </summary>
    private void QueueRebuild()
    {
        if (pendingRebuild?.Status == DispatcherOperationStatus.Pending)
            return;
        pendingRebuild = Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(Rebuild));
    }

    private void Rebuild()
    {
        var sheet = currentWorksheet;
        cellGrid.Children.Clear();
        cellGrid.RowDefinitions.Clear();
        cellGrid.ColumnDefinitions.Clear();
        cellBoxes.Clear();

        cellGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
        for (var column = 0; column < sheet.ColumnCount; column++)
            cellGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(sheet.GetColumnWidth(column)) });
        cellGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(sheet.DefaultRowHeight) });
        for (var row = 0; row < sheet.RowCount; row++)
            cellGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(sheet.GetRowHeight(row)) });

        for (var column = 0; column < sheet.ColumnCount; column++)
            AddHeader(sheet.ColumnHeaders[column].Text ?? Worksheet.GetColumnName(column), 0, column + 1);

        for (var row = 0; row < sheet.RowCount; row++)
        {
            AddHeader(sheet.RowHeaders[row].Text ?? (row + 1).ToString(System.Globalization.CultureInfo.CurrentCulture), row + 1, 0);
            for (var column = 0; column < sheet.ColumnCount; column++)
            {
                var position = new CellPosition(row, column);
                // This stub shows each cell as a plain TextBox with one fixed look. ReoGrid draws
                // cell styles, borders and merged ranges itself, and none of these appear here.
                var box = new TextBox
                {
                    BorderBrush = Brushes.LightGray,
                    BorderThickness = new Thickness(0, 0, 1, 1),
                    Padding = new Thickness(2, 0, 2, 0),
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Tag = position
                };
                box.LostKeyboardFocus += (_, _) => Commit(box);
                box.KeyDown += (_, e) =>
                {
                    if (e.Key == Key.Enter)
                        Commit(box);
                };
                Grid.SetRow(box, row + 1);
                Grid.SetColumn(box, column + 1);
                cellGrid.Children.Add(box);
                cellBoxes[position] = box;
                RefreshCell(position);
            }
        }
    }

    private void AddHeader(string text, int row, int column)
    {
        var header = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0xF0, 0xF0, 0xF0)),
            BorderBrush = Brushes.LightGray,
            BorderThickness = new Thickness(0, 0, 1, 1),
            Child = new TextBlock
            {
                Text = text,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            }
        };
        Grid.SetRow(header, row);
        Grid.SetColumn(header, column);
        cellGrid.Children.Add(header);
    }

    private void RefreshCell(CellPosition position)
    {
        if (!cellBoxes.TryGetValue(position, out var box))
            return;
        box.Text = currentWorksheet.GetCellText(position.Row, position.Col);
        box.IsReadOnly = currentWorksheet.IsCellReadOnly(position.Row, position.Col);
    }

    private void Commit(TextBox box)
    {
        var position = (CellPosition)box.Tag;
        if (box.Text == currentWorksheet.GetCellText(position.Row, position.Col))
            return;
        if (!currentWorksheet.CommitEdit(position, box.Text))
            RefreshCell(position);
    }
}
