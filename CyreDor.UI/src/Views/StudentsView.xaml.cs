/*
 * Implements behaviour for the students view: keyboard, mouse and paste handling for class-record
 * header and score text boxes, deferred rebuilding of the Q1–Q4 quarter grids, computed grade
 * columns, and iText PDF output for test-result analysis sections. Grid refresh requests go
 * through QueueClassRecordGridSourcesRefresh, which merges them into one Background-priority
 * dispatcher operation. That operation runs RefreshClassRecordGridSources against one cached
 * grouped view and its matching ReoGrid sheets. If the view model is still loading, it then calls
 * ScheduleClassRecordLoadingCompletion, which waits at ApplicationIdle until no refresh or
 * selection commit is pending before it calls CompleteClassRecordLoading. The pending-operation
 * fields and generation counters are the state these steps share.
 */
using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using CyreDor.Application.Collections;
using CyreDor.Application.ViewModels;
using CyreDor.UI.Converters;
using iText.IO.Font.Constants;
using iText.Kernel.Colors;
using iText.Kernel.Font;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Layout;
using iText.Layout.Element;
using iText.Layout.Properties;
using Microsoft.Win32;
using Application = System.Windows.Application;
using Binding = System.Windows.Data.Binding;
using Brushes = System.Windows.Media.Brushes;
using Cell = iText.Layout.Element.Cell;
using Cursors = System.Windows.Input.Cursors;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using ListCollectionView = System.Windows.Data.ListCollectionView;
using Paragraph = iText.Layout.Element.Paragraph;
using Path = System.IO.Path;
using PdfWriter = iText.Kernel.Pdf.PdfWriter;
using Table = iText.Layout.Element.Table;
using TextAlignment = iText.Layout.Properties.TextAlignment;
using FontWeights = System.Windows.FontWeights;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Orientation = System.Windows.Controls.Orientation;
using Book = unvell.ReoGrid.Worksheet;
using ReoGridControl = unvell.ReoGrid.ReoGridControl;
using unvell.ReoGrid.Events;
namespace CyreDor.UI.Views;

public partial class StudentsView : UserControl
{
    /// <summary>
    /// Returns true when the key has been handled inside a class-record header editor, and false so
    /// the caller can let the key through. Left and Right move to the neighbouring editor in column
    /// display order. Any other key refocuses the same box and selects its text. At either end
    /// (Left on the first editor, Right on the last) nothing moves, but true is still returned, so
    /// the key is swallowed and the caret does not leave the box.
    /// </summary>
    private static bool TryMoveClassRecordHeaderEditorFocus(TextBox currentTextBox, Key key)
    {
        // Only text boxes inside a column header qualify; cell editors fall through here.
        if (FindVisualAncestor<System.Windows.Controls.Primitives.DataGridColumnHeader>(currentTextBox) is null)
        {
            return false;
        }

        var dataGrid = FindVisualAncestor<DataGrid>(currentTextBox);
        if (dataGrid is null)
        {
            return false;
        }

        // Collect the header editors in column display order.
        var headerEditors = FindVisualChildren<System.Windows.Controls.Primitives.DataGridColumnHeader>(dataGrid)
            .Where(header => header.Column is not null && header.Column.Visibility == Visibility.Visible)
            .Select(header => new
            {
                DisplayIndex = header.Column?.DisplayIndex ?? int.MaxValue,
                Editor = FindVisualChildren<TextBox>(header).FirstOrDefault(textBox =>
                    string.Equals(textBox.Tag as string, "ClassRecordHeaderEditor", StringComparison.Ordinal))
            })
            .Where(entry => entry.Editor is not null)
            .OrderBy(entry => entry.DisplayIndex)
            .Select(entry => entry.Editor!)
            .ToList();

        if (headerEditors.Count == 0)
        {
            return false;
        }

        // A text box in a header that is not one of the tagged editors is not in the list, so the
        // key is left unhandled.
        var currentIndex = headerEditors.IndexOf(currentTextBox);
        if (currentIndex < 0)
        {
            return false;
        }

        var targetIndex = key switch
        {
            Key.Left => currentIndex - 1,
            Key.Right => currentIndex + 1,
            _ => currentIndex
        };

        if (targetIndex < 0 || targetIndex >= headerEditors.Count)
        {
            return true;
        }

        // SelectAll runs after Focus so typing replaces the header text instead of appending to
        // it.
        var targetTextBox = headerEditors[targetIndex];
        targetTextBox.Focus();
        targetTextBox.SelectAll();
        return true;
    }

    private static bool IsSupplementHeaderTextBox(TextBox textBox)
        => TryGetSupplementHeaderHost(textBox, out _);

    /// <summary>
    /// Walks up through the Border ancestors one by one, starting again from each border's parent.
    /// The first border whose Tag starts with ClassRecordSupplementHeader_ and that contains a
    /// horizontal StackPanel is the host. A tagged border with no such panel is skipped and the
    /// search keeps climbing. On failure, host stays null.
    /// </summary>
    private static bool TryGetSupplementHeaderHost(TextBox textBox, out StackPanel? host)
    {
        host = null;
        for (var headerBorder = FindVisualAncestor<Border>(textBox);
             headerBorder is not null;
             headerBorder = FindVisualAncestor<Border>(VisualTreeHelper.GetParent(headerBorder)))
        {
            var headerTag = headerBorder.Tag as string;
            if (headerTag is null || !headerTag.StartsWith("ClassRecordSupplementHeader_", StringComparison.Ordinal))
            {
                continue;
            }

            var panel = FindVisualChildren<StackPanel>(headerBorder)
                .FirstOrDefault(panel => panel.Orientation == Orientation.Horizontal);
            if (panel is null)
            {
                continue;
            }

            host = panel;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Checks a paste into a score box in three steps. First the text must be digits only, up to
    /// three characters. Then a group-row maximum must exist. Then the resulting number must not
    /// exceed that maximum. When TryGetBottomHeaderMaxAllowed reports no applicable limit, the
    /// paste is allowed after the digit check.
    /// </summary>
    private void OnClassRecordNumericTextBoxPasting(object sender, DataObjectPastingEventArgs e)
    {
        if (sender is not TextBox textBox)
        {
            return;
        }

        // Pastes of non-text data such as images or files are cancelled outright.
        if (!e.DataObject.GetDataPresent(DataFormats.Text))
        {
            e.CancelCommand();
            return;
        }

        var pastingText = e.DataObject.GetData(DataFormats.Text) as string ?? string.Empty;
        if (!IsClassRecordNumericInputAllowed(textBox, pastingText))
        {
            e.CancelCommand();
            return;
        }

        if (!TryGetBottomHeaderMaxAllowed(textBox, out var maxAllowed, out var maxAvailable))
        {
            return;
        }

        // A limit applies but its maximum has not been entered yet, so the score cannot be checked
        // and the paste is refused.
        if (!maxAvailable)
        {
            e.CancelCommand();
            ShowGroupRowMissingMaxMessage();
            return;
        }

        // Rebuilds the text the box would hold after the paste replaces the selection. For
        // example, "4" with the caret at the end, pasting "70", gives "470". With a maximum of 50,
        // that paste is cancelled.
        var currentText = textBox.Text ?? string.Empty;
        var selectionStart = textBox.SelectionStart;
        var selectionLength = textBox.SelectionLength;
        var resultingText = currentText.Remove(selectionStart, selectionLength).Insert(selectionStart, pastingText);

        // Text that does not parse, for example an empty result, is let through because there is
        // no number to compare.
        if (!double.TryParse(resultingText, NumberStyles.Float, CultureInfo.InvariantCulture, out var score))
        {
            return;
        }

        if (score <= maxAllowed)
        {
            return;
        }

        e.CancelCommand();
        ShowGroupRowLimitMessage(maxAllowed);
    }

    /// <summary>
    /// Makes the first click into an unfocused supplement box select all of its contents. A later
    /// click then places the caret normally.
    /// </summary>
    private void OnClassRecordSupplementTextBoxPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not TextBox textBox)
        {
            return;
        }

        // If the TextBox already has keyboard focus (e.g. user tabbed in or clicked once before),
        // let the click behave normally so the cursor can be placed where the user clicked.
        if (textBox.IsKeyboardFocusWithin)
        {
            return;
        }

        // First click: just focus and select – do not let WPF pick a caret position.
        textBox.Focus();
        textBox.SelectAll();
        // Marking the event handled stops the TextBox's own mouse handling, which would otherwise
        // clear the selection just made.
        e.Handled = true;
    }

    /// <summary>
    /// Re-applies the selected panel colour to the accent Border of every double-header host.
    /// </summary>
    private void UpdateClassRecordDynamicAccentColors()
    {
        if (DataContext is not MainViewModel viewModel)
        {
            return;
        }

        // A missing panel brush becomes Transparent so that any earlier accent colour is cleared
        // rather than left in place.
        var panelBrush = viewModel.SelectedClassRecordPanelBrush;
        if (panelBrush is null)
        {
            panelBrush = Brushes.Transparent;
        }

        // Only grids with a string Tag are visited; untagged DataGrids in the view keep their
        // headers untouched.
        foreach (var grid in FindVisualChildren<DataGrid>(this).Where(dataGrid => dataGrid.Tag is string))
        {
            foreach (var header in FindVisualChildren<System.Windows.Controls.Primitives.DataGridColumnHeader>(grid))
            {
                // Locate the ClassRecordDoubleHeaderHost Grid inside the header.
                var hostGrid = FindVisualChildren<Grid>(header)
                    .FirstOrDefault(candidate =>
                        string.Equals(candidate.Tag as string, "ClassRecordDoubleHeaderHost", StringComparison.Ordinal));

                if (hostGrid is null || hostGrid.Children.Count == 0)
                {
                    continue;
                }

                // Children[0] is always the background accent Border.
                if (hostGrid.Children[0] is Border accentBorder)
                {
                    accentBorder.Background = panelBrush;
                }
            }
        }
    }

    /// <summary>
    /// Allows partial/complete numeric input up to 3 digits while typing.
    /// </summary>
    private static bool IsClassRecordNumericInputAllowed(TextBox textBox, string inputText)
    {
        // Builds the text as it would read after the input replaces the current selection, so the
        // check works the same for typing and pasting.
        var currentText = textBox.Text ?? string.Empty;
        var selectionStart = textBox.SelectionStart;
        var selectionLength = textBox.SelectionLength;
        var resultingText = currentText
            .Remove(selectionStart, selectionLength)
            .Insert(selectionStart, inputText);

        // An empty or whitespace-only result is accepted so the user can clear the box.
        if (string.IsNullOrWhiteSpace(resultingText))
        {
            return true;
        }

        // For example, "12" plus "3" gives "123" and is accepted, but "1234" is rejected here and
        // "1a" is rejected by the digit loop.
        if (resultingText.Length > 3)
        {
            return false;
        }

        foreach (var character in resultingText)
        {
            if (!char.IsDigit(character))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Returns a cached gender-grouped collection view for the supplied students source.
    /// </summary>
    private ICollectionView GetClassRecordGroupedView(MainViewModel viewModel)
    {
        // The cache is keyed by the source collection instance, so the same source always returns
        // the same view. Because every quarter grid gets this one view, a single Refresh updates
        // all of them.
        var source = viewModel.CurrentClassRecordStudents;
        if (_classRecordGroupedViewCache.TryGetValue(source, out var cached))
        {
            return cached;
        }

        var view = new ListCollectionView(source);
        // Grouping on the boolean IsFemale splits the rows into at most two groups.
        view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(CyreDor.Core.Models.Student.IsFemale)));
        _classRecordGroupedViewCache[source] = view;
        return view;
    }

    /// <summary>
    /// Queues a deferred refresh so repeated requests are merged into a single rebuild
    /// of the quarter grids.
    /// </summary>
    private void QueueClassRecordGridSourcesRefresh(MainViewModel viewModel, bool visibleOnly = false)
    {
        // Bumps the generation on every call, even when the request is merged into one already
        // queued.
        _classRecordGridRefreshGeneration++;
        _pendingClassRecordGridRefreshViewModel = viewModel;
        // When a refresh is already queued, the flags are ANDed so that a full refresh wins. For
        // example, a queued visible-only request followed by a full request yields one full
        // refresh.
        _pendingClassRecordGridRefreshVisibleOnly =
            _pendingClassRecordGridRefreshOperation is null ? visibleOnly : _pendingClassRecordGridRefreshVisibleOnly && visibleOnly;

        if (_pendingClassRecordGridRefreshOperation is not null &&
            _pendingClassRecordGridRefreshOperation.Status == System.Windows.Threading.DispatcherOperationStatus.Pending)
        {
            return;
        }

        // The callback copies and resets the shared fields before refreshing. A refresh requested
        // during RefreshClassRecordGridSources then queues a fresh operation instead of being
        // lost. The reset value is true so the AND merge starts neutral.
        _pendingClassRecordGridRefreshOperation = Dispatcher.BeginInvoke(() =>
        {
            var queuedViewModel = _pendingClassRecordGridRefreshViewModel;
            var visibleOnlyRefresh = _pendingClassRecordGridRefreshVisibleOnly;
            _pendingClassRecordGridRefreshOperation = null;
            _pendingClassRecordGridRefreshViewModel = null;
            _pendingClassRecordGridRefreshVisibleOnly = true;
            if (queuedViewModel is not null)
            {
                try
                {
                    RefreshClassRecordGridSources(queuedViewModel, visibleOnlyRefresh);
                }
                finally
                {
                    // This sits in finally so that loading completion is still scheduled when the
                    // refresh throws; otherwise IsClassRecordLoading could stay set.
                    if (queuedViewModel.IsClassRecordLoading)
                    {
                        ScheduleClassRecordLoadingCompletion(queuedViewModel);
                    }
                }
            }
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Runs at ApplicationIdle, which is below the Background priority used for grid refreshes, so
    /// queued refreshes run first. The call is dropped if another load has started since
    /// scheduling, or if the view is now bound to a different view model.
    /// </summary>
    private void ScheduleClassRecordLoadingCompletion(MainViewModel viewModel)
    {
        var loadingGeneration = _classRecordLoadingGeneration;
        Dispatcher.BeginInvoke(() =>
        {
            if (loadingGeneration != _classRecordLoadingGeneration
                || !ReferenceEquals(DataContext, viewModel))
            {
                return;
            }

            // While a selection commit or grid refresh is still pending, the check reschedules
            // itself instead of completing. Completion therefore happens only after both have
            // drained.
            if (_pendingClassRecordSelectionCommitOperation is not null
                && _pendingClassRecordSelectionCommitOperation.Status == System.Windows.Threading.DispatcherOperationStatus.Pending)
            {
                ScheduleClassRecordLoadingCompletion(viewModel);
                return;
            }

            if (_pendingClassRecordGridRefreshOperation is not null
                && _pendingClassRecordGridRefreshOperation.Status == System.Windows.Threading.DispatcherOperationStatus.Pending)
            {
                ScheduleClassRecordLoadingCompletion(viewModel);
                return;
            }

            viewModel.CompleteClassRecordLoading();
        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Returns the loaded grids tracked for scroll sync, or every grid in the visual tree when none is loaded.
    /// </summary>
    private IEnumerable<DataGrid> GetClassRecordRefreshGrids()
    {
        // Grids not yet loaded or already unloaded are filtered out. This list is preferred
        // because walking the whole visual tree costs more.
        var loadedGrids = _classRecordScrollSyncStates.Keys
            .Where(grid => grid.IsLoaded)
            .ToList();
        return loadedGrids.Count > 0
            ? loadedGrids
            : FindVisualChildren<DataGrid>(this);
    }

    private void RefreshClassRecordGridSources(MainViewModel viewModel, bool visibleOnly = false)
    {
        var groupedView = GetClassRecordGroupedView(viewModel);
        var viewRefreshed = false;
        foreach (var dataGrid in GetClassRecordRefreshGrids())
        {
            // Only grids tagged exactly Q1–Q4 that already have columns are refreshed. Other grids
            // in the view are left alone.
            if (dataGrid.Tag is not string quarterTag || !IsClassRecordQuarterTag(quarterTag) || dataGrid.Columns.Count == 0)
            {
                continue;
            }

            _classRecordReoGrids.TryGetValue(dataGrid, out var currentReoGrid);
            // In a visible-only refresh, a quarter is skipped only when both its DataGrid and its
            // ReoGrid are hidden.
            if (visibleOnly && !dataGrid.IsVisible && currentReoGrid?.IsVisible != true)
            {
                continue;
            }

            // If the matching ReoGrid is missing, ensure the quarter's capacity and recompute its formulas.
            if (currentReoGrid is null)
            {
                EnsureClassRecordQuarterCapacity(viewModel, quarterTag);
                RecomputeClassRecordFormulaValues(viewModel, quarterTag);
            }

            // The shared grouped view is refreshed at most once per call, and only when at least
            // one grid qualifies.
            if (!viewRefreshed)
            {
                groupedView.Refresh();
                viewRefreshed = true;
            }

            // The source is assigned only when it differs, because resetting ItemsSource would
            // make the grid regenerate its rows.
            if (!ReferenceEquals(dataGrid.ItemsSource, groupedView))
            {
                dataGrid.ItemsSource = groupedView;
            }

            if (currentReoGrid is not null)
            {
                PopulateClassRecordReoGrid(currentReoGrid, viewModel, quarterTag);
            }
        }
    }

    /// <summary>
    /// The comparison is ordinal and case-sensitive, so tags such as "q1" or "Q5" are not treated
    /// as quarters.
    /// </summary>
    private static bool IsClassRecordQuarterTag(string tag)
        => string.Equals(tag, "Q1", StringComparison.Ordinal)
           || string.Equals(tag, "Q2", StringComparison.Ordinal)
           || string.Equals(tag, "Q3", StringComparison.Ordinal)
           || string.Equals(tag, "Q4", StringComparison.Ordinal);

    /// <summary>
    /// Builds a fixed 84-wide, read-only column whose bold text comes from the
    /// ClassRecordInitialGradeConverter resource. FindResource throws if that key cannot be found.
    /// </summary>
    private DataGridTemplateColumn CreateClassRecordInitialGradeColumn(string quarterPrefix)
    {
        var textBlockFactory = new FrameworkElementFactory(typeof(TextBlock));
        textBlockFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        textBlockFactory.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);

        var multiBinding = new MultiBinding
        {
            Converter = FindResource("ClassRecordInitialGradeConverter") as IMultiValueConverter
        };
        // Element 28 of the quarter row is bound first, followed by each index in
        // ClassRecordWsColumnIndices. The converter depends on this positional order.
        multiBinding.Bindings.Add(new Binding($"{quarterPrefix}[{28}]"));
        foreach (var columnIndex in ClassRecordWsColumnIndices)
        {
            multiBinding.Bindings.Add(new Binding($"{quarterPrefix}[{columnIndex}]"));
        }

        textBlockFactory.SetBinding(TextBlock.TextProperty, multiBinding);

        return new DataGridTemplateColumn
        {
            Header = CreateClassRecordMainHeader("INITIAL GRADE"),
            Width = 84,
            MinWidth = 84,
            MaxWidth = 84,
            CanUserResize = false,
            IsReadOnly = true,
            CellTemplate = new DataTemplate { VisualTree = textBlockFactory }
        };
    }

    /// <summary>
    /// The column is read-only and fixed at 72 units. Its header comes from a binding rather than
    /// fixed text, unlike the initial grade and descriptor columns.
    /// </summary>
    private DataGridTemplateColumn CreateClassRecordFinalColumn(string quarterPrefix, DataGrid grid)
    {
        var textBlockFactory = new FrameworkElementFactory(typeof(TextBlock));
        textBlockFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);

        var multiBinding = new MultiBinding
        {
            Converter = FindResource("AverageThreeComponentsConverter") as AverageThreeComponentsConverter
        };

        // Elements 0 through ClassRecordTotalComponentColumns − 1, in index order, then the
        // additional grade, are what the converter receives.
        for (var dataIndex = 0; dataIndex < ClassRecordTotalComponentColumns; dataIndex++)
        {
            multiBinding.Bindings.Add(new Binding($"{quarterPrefix}[{dataIndex}]"));
        }

        multiBinding.Bindings.Add(new Binding($"{quarterPrefix}Extra[0]"));
        textBlockFactory.SetBinding(TextBlock.TextProperty, multiBinding);

        return new DataGridTemplateColumn
        {
            Header = CreateClassRecordMainHeaderBinding("ClassRecordFinalGradeHeader"),
            Width = 72,
            MinWidth = 72,
            MaxWidth = 72,
            CanUserResize = false,
            IsReadOnly = true,
            CellTemplate = new DataTemplate { VisualTree = textBlockFactory }
        };
    }

    /// <summary>
    /// Each descriptor column gets its own converter instance instead of a shared resource, and
    /// receives the same binding order as the final column.
    /// </summary>
    private static DataGridTemplateColumn CreateClassRecordDescriptorColumn(string quarterPrefix)
    {
        var textBlockFactory = new FrameworkElementFactory(typeof(TextBlock));
        textBlockFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);

        var multiBinding = new MultiBinding
        {
            Converter = new ClassRecordDescriptorConverter()
        };

        for (var dataIndex = 0; dataIndex < ClassRecordTotalComponentColumns; dataIndex++)
        {
            multiBinding.Bindings.Add(new Binding($"{quarterPrefix}[{dataIndex}]"));
        }

        // The learner's additional grade for the term comes last, added to the term grade as the
        // E-Class Record export does.
        multiBinding.Bindings.Add(new Binding($"{quarterPrefix}Extra[0]"));
        textBlockFactory.SetBinding(TextBlock.TextProperty, multiBinding);

        return new DataGridTemplateColumn
        {
            Header = CreateClassRecordMainHeader("DESCRIPTOR"),
            Width = 104,
            MinWidth = 104,
            MaxWidth = 104,
            CanUserResize = false,
            IsReadOnly = true,
            CellTemplate = new DataTemplate { VisualTree = textBlockFactory }
        };
    }
    /// <summary>
    /// Cells added with AddHeaderCell form the table header, which iText repeats at the top of each
    /// page the table spans.
    /// </summary>
    private static void AddHeaderCell(Table table, string text)
    {
        table.AddHeaderCell(new Cell().Add(new Paragraph(text).SetFontColor(new DeviceRgb(23, 49, 56)))
            .SetBackgroundColor(new DeviceRgb(233, 243, 245))
            .SetPadding(8f)
            .SetTextAlignment(TextAlignment.CENTER));
    }

    private static void AddBodyCell(Table table, string text, TextAlignment alignment)
    {
        // A null value becomes an empty paragraph so the row still keeps all four cells.
        table.AddCell(new Cell().Add(new Paragraph(text ?? string.Empty).SetFontColor(new DeviceRgb(23, 49, 56)))
            .SetPadding(7f)
            .SetTextAlignment(alignment));
    }

    private static void AddTestResultAnalysisSectionToPdf(Document document, TestResultAnalysisSection section)
    {
        // A blank first-column header falls back to ClassRecordSummarySheetPrefix for the section
        // title only. The table's first header cell still shows the header text as given.
        var title = string.IsNullOrWhiteSpace(section.FirstColumnHeader)
            ? ClassRecordSummarySheetPrefix
            : section.FirstColumnHeader;

        document.Add(new Paragraph(title)
            .SetFontSize(13f)
            .SetFontColor(new DeviceRgb(23, 49, 56))
            .SetMarginTop(8f)
            .SetMarginBottom(4f));

        // The relative widths 4.5:1.6:1.6:1.6 give the row label about 48% of the full page width
        // and each score column about 17%.
        var table = new Table(new float[] { 4.5f, 1.6f, 1.6f, 1.6f })
            .UseAllAvailableWidth()
            .SetMarginBottom(8f);

        AddHeaderCell(table, section.FirstColumnHeader);
        AddHeaderCell(table, "ST1");
        AddHeaderCell(table, "ST2");
        AddHeaderCell(table, "TE");

        // Rows where all four fields are blank are left out, so empty template rows do not print.
        foreach (var row in section.Rows.Where(HasTestResultAnalysisRowContent))
        {
            AddBodyCell(table, row.RowLabel, TextAlignment.LEFT);
            AddBodyCell(table, row.St1, TextAlignment.CENTER);
            AddBodyCell(table, row.St2, TextAlignment.CENTER);
            AddBodyCell(table, row.Te, TextAlignment.CENTER);
        }

        document.Add(table);
    }

    private static bool HasTestResultAnalysisRowContent(TestResultAnalysisRow row)
        => !string.IsNullOrWhiteSpace(row.RowLabel)
           || !string.IsNullOrWhiteSpace(row.St1)
           || !string.IsNullOrWhiteSpace(row.St2)
           || !string.IsNullOrWhiteSpace(row.Te);

    /// <summary>
    /// Drops characters the file system does not allow and replaces spaces with underscores; for
    /// example, "Grade 7/A" becomes "Grade_7A". When nothing usable is left, the name falls back to
    /// "ClassRanking".
    /// </summary>
    private static string SanitizeFileName(string value)
    {
        var invalidCharacters = Path.GetInvalidFileNameChars();
        var sanitized = new string(value.Where(character => !invalidCharacters.Contains(character)).ToArray());
        return string.IsNullOrWhiteSpace(sanitized) ? "ClassRanking" : sanitized.Replace(' ', '_');
    }

}
