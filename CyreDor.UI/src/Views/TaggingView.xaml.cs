using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using CyreDor.Application.ViewModels;

namespace CyreDor.UI.Views;

/// <summary>
/// The Tagging screen: the properties and commands of TaggingViewModel, bound.
/// </summary>
public partial class TaggingView : UserControl
{
    private readonly int _fixedColumnCount;
    private TaggingViewModel? _viewModel;

    public TaggingView()
    {
        InitializeComponent();
        _fixedColumnCount = RowsGrid.Columns.Count;
        DataContextChanged += OnDataContextChanged;
        Unloaded += OnUnloaded;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Detach from the previous view model first, or it keeps this view alive.
        if (_viewModel is not null)
            _viewModel.AdditionalStatusColumns.CollectionChanged -= OnStatusColumnsChanged;

        _viewModel = e.NewValue as TaggingViewModel;

        if (_viewModel is not null)
            _viewModel.AdditionalStatusColumns.CollectionChanged += OnStatusColumnsChanged;

        BuildStatusColumns();
    }

    private void OnStatusColumnsChanged(object? sender, NotifyCollectionChangedEventArgs e) => BuildStatusColumns();

    /// <summary>
    /// Each added status ticks the row's value under its ColumnKey; the header follows the name
    /// the user gave, so a rename shows without a rebuild.
    /// </summary>
    private void BuildStatusColumns()
    {
        while (RowsGrid.Columns.Count > _fixedColumnCount)
            RowsGrid.Columns.RemoveAt(RowsGrid.Columns.Count - 1);

        if (_viewModel is null)
            return;

        foreach (var column in _viewModel.AdditionalStatusColumns)
        {
            var header = new TextBlock();
            header.SetBinding(TextBlock.TextProperty, new Binding(nameof(StatusColumnDefinition.ColumnName)) { Source = column });
            RowsGrid.Columns.Add(new DataGridCheckBoxColumn
            {
                Header = header,
                Binding = new Binding($"[{column.ColumnKey}]") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged },
                Width = new DataGridLength(120)
            });
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_viewModel is not null)
        {
            _viewModel.AdditionalStatusColumns.CollectionChanged -= OnStatusColumnsChanged;
            _viewModel = null;
        }
    }
}
