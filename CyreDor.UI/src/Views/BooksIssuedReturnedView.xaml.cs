/*
 * Adds four columns for each book after the grid's fixed XAML columns. These are rebuilt whenever
 * the bound view model or its Books collection changes. The subscription to
 * Books.CollectionChanged moves with each DataContext change and is dropped on Unloaded. Every
 * generated binding indexes the row's Transactions by the book's position, so book order and
 * transaction order must agree.
 */
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using CyreDor.Application.ViewModels;

namespace CyreDor.UI.Views;

/// <summary>
/// The Books Issued and Returned screen: the properties and commands of BooksIssuedReturnedViewModel, bound.
/// </summary>
public partial class BooksIssuedReturnedView : UserControl
{
    private readonly int _fixedColumnCount;
    private BooksIssuedReturnedViewModel? _viewModel;

    public BooksIssuedReturnedView()
    {
        InitializeComponent();
        // The XAML columns are counted before any are generated. Every column past this count is
        // treated as generated and removed on rebuild.
        _fixedColumnCount = FilteredLearnersGrid.Columns.Count;
        DataContextChanged += OnDataContextChanged;
        Unloaded += OnUnloaded;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Detach from the previous view model first, or it keeps this view alive.
        if (_viewModel is not null)
            _viewModel.Books.CollectionChanged -= OnBooksChanged;

        _viewModel = e.NewValue as BooksIssuedReturnedViewModel;

        if (_viewModel is not null)
            _viewModel.Books.CollectionChanged += OnBooksChanged;

        // This runs even when the new DataContext is not this view model, so the previous book
        // columns are cleared.
        BuildBookColumns();
    }

    private void OnBooksChanged(object? sender, NotifyCollectionChangedEventArgs e) => BuildBookColumns();

    /// <summary>
    /// Every learner holds one transaction per book, in book order, so the columns of book i edit
    /// Transactions[i].
    /// </summary>
    private void BuildBookColumns()
    {
        // Columns are removed from the end, so the fixed ones stay. With 3 fixed columns and 2
        // books the grid holds 11, and this loop removes 8.
        while (FilteredLearnersGrid.Columns.Count > _fixedColumnCount)
            FilteredLearnersGrid.Columns.RemoveAt(FilteredLearnersGrid.Columns.Count - 1);

        if (_viewModel is null)
            return;

        for (var i = 0; i < _viewModel.Books.Count; i++)
        {
            var book = _viewModel.Books[i];
            // For the second book (i = 1), this gives bindings such as "Transactions[1].IssuedOn".
            var path = $"Transactions[{i}].";
            FilteredLearnersGrid.Columns.Add(new DataGridTextColumn
            {
                Header = CreateBookHeader(book, "Ref. No."),
                Binding = new Binding(path + nameof(BooksIssuedReturnedTransaction.BookReferenceNumber)),
                Width = new DataGridLength(110)
            });
            FilteredLearnersGrid.Columns.Add(CreateDateColumn(book, "Issued", path + nameof(BooksIssuedReturnedTransaction.IssuedOn)));
            FilteredLearnersGrid.Columns.Add(CreateDateColumn(book, "Returned", path + nameof(BooksIssuedReturnedTransaction.ReturnedOn)));
            // PropertyChanged makes a chosen return code reach the transaction at once, and its
            // data errors show on the cell.
            FilteredLearnersGrid.Columns.Add(new DataGridComboBoxColumn
            {
                Header = CreateBookHeader(book, "Code"),
                ItemsSource = _viewModel.ReturnCodes,
                SelectedItemBinding = new Binding(path + nameof(BooksIssuedReturnedTransaction.ReturnCode))
                {
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
                    ValidatesOnDataErrors = true
                },
                Width = new DataGridLength(80)
            });
        }
    }

    private static DataGridTemplateColumn CreateDateColumn(BooksIssuedReturnedBook book, string label, string path)
    {
        // The DatePicker sits in the cell template with no editing template, and its two-way
        // binding writes the date as soon as it is picked.
        var picker = new FrameworkElementFactory(typeof(DatePicker));
        picker.SetBinding(DatePicker.SelectedDateProperty, new Binding(path)
        {
            Mode = BindingMode.TwoWay,
            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
            ValidatesOnDataErrors = true
        });
        return new DataGridTemplateColumn
        {
            Header = CreateBookHeader(book, label),
            CellTemplate = new DataTemplate { VisualTree = picker },
            Width = new DataGridLength(130)
        };
    }

    /// <summary>
    /// The header follows the book's name, so an edited subject shows without a rebuild.
    /// </summary>
    private static TextBlock CreateBookHeader(BooksIssuedReturnedBook book, string label)
    {
        var header = new TextBlock { TextAlignment = TextAlignment.Center };
        // With DisplayName "Math" and label "Issued", the header reads "Math" over "Issued".
        header.SetBinding(TextBlock.TextProperty, new Binding(nameof(BooksIssuedReturnedBook.DisplayName))
        {
            Source = book,
            StringFormat = "{0}\n" + label
        });
        return header;
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_viewModel is not null)
        {
            _viewModel.Books.CollectionChanged -= OnBooksChanged;
            _viewModel = null;
        }
    }
}
