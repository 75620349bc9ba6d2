using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using CyreDor.Application.ViewModels;

namespace CyreDor.UI.Views;

/// <summary>
/// The Class Checklist screen: the properties and commands of ClassChecklistViewModel, bound.
/// </summary>
public partial class ClassChecklistView : UserControl
{
    private readonly int _fixedColumnCount;
    private ClassChecklistViewModel? _viewModel;

    public ClassChecklistView()
    {
        InitializeComponent();
        _fixedColumnCount = StudentsGrid.Columns.Count;
        DataContextChanged += OnDataContextChanged;
        Unloaded += OnUnloaded;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Detach from the previous view model first, or it keeps this view alive.
        if (_viewModel is not null)
            _viewModel.ChecklistItems.CollectionChanged -= OnChecklistItemsChanged;

        _viewModel = e.NewValue as ClassChecklistViewModel;

        if (_viewModel is not null)
            _viewModel.ChecklistItems.CollectionChanged += OnChecklistItemsChanged;

        BuildItemColumns();
    }

    private void OnChecklistItemsChanged(object? sender, NotifyCollectionChangedEventArgs e) => BuildItemColumns();

    /// <summary>
    /// Cells run parallel to ChecklistItems, so column i ticks Cells[i] of each row. An edited
    /// item is replaced in the collection, which rebuilds its header too.
    /// </summary>
    private void BuildItemColumns()
    {
        while (StudentsGrid.Columns.Count > _fixedColumnCount)
            StudentsGrid.Columns.RemoveAt(StudentsGrid.Columns.Count - 1);

        if (_viewModel is null)
            return;

        var cellStyle = (Style)FindResource("ChecklistTickCellStyle");
        for (var i = 0; i < _viewModel.ChecklistItems.Count; i++)
        {
            StudentsGrid.Columns.Add(new DataGridCheckBoxColumn
            {
                Header = _viewModel.ChecklistItems[i].HeaderText,
                Binding = new Binding($"Cells[{i}].IsChecked") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged },
                CellStyle = cellStyle,
                Width = new DataGridLength(120)
            });
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_viewModel is not null)
        {
            _viewModel.ChecklistItems.CollectionChanged -= OnChecklistItemsChanged;
            _viewModel = null;
        }
    }
}
