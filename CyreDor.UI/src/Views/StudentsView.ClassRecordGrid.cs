using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CyreDor.Application.Services;
using CyreDor.Application.ViewModels;
using CyreDor.Core.Models;
using unvell.ReoGrid;
using unvell.ReoGrid.Events;
using Binding = System.Windows.Data.Binding;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MessageBoxImage = System.Windows.MessageBoxImage;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace CyreDor.UI.Views;

/// <summary>
/// The class record grids of StudentsView: one DataGrid (names and the computed grade columns) and
/// one ReoGrid (the score sheet) per quarter, the male and female group rows, and the layout of a
/// quarter's 32 component slots: three components, each with its score inputs followed by TOTAL,
/// PS and WS.
/// </summary>
public partial class StudentsView
{
    /// <summary>
    /// Slots 0–9 written works, 10 TOTAL, 11 PS, 12 WS; 13–22 performance tasks, 23–25; 26–28
    /// ST1, ST2 and TE, 29–31.
    /// </summary>
    private const int ClassRecordTotalComponentColumns = 32;
    private const string ClassRecordSummarySheetPrefix = "Summary";
    private static readonly int[] ClassRecordWsColumnIndices = { 12, 25, 31 };
    private static readonly int[] ClassRecordComponentStartIndices = { 0, 13, 26 };
    private static readonly int[] ClassRecordComponentInputCounts = { 10, 10, 3 };
    private static readonly string[] ClassRecordQuarterTags = { "Q1", "Q2", "Q3", "Q4" };
    private static readonly Regex ClassRecordGroupRowPathPattern = new(@"^(Q[1-4])(Male|Female)GroupRow\[(\d+)\]$");

    private readonly Dictionary<IEnumerable, ICollectionView> _classRecordGroupedViewCache = new();
    private readonly Dictionary<DataGrid, ScrollViewer?> _classRecordScrollSyncStates = new();
    private readonly Dictionary<DataGrid, ReoGridControl> _classRecordReoGrids = new();
    /// <summary>
    /// The learner on each ReoGrid row; null on the HPS row (row 0) and the group label rows.
    /// </summary>
    private readonly Dictionary<ReoGridControl, List<Student?>> _classRecordReoGridRowStudents = new();
    private MainViewModel? _observedViewModel;
    private int _classRecordGridRefreshGeneration;
    private int _classRecordLoadingGeneration;
    private MainViewModel? _pendingClassRecordGridRefreshViewModel;
    private bool _pendingClassRecordGridRefreshVisibleOnly = true;
    private DispatcherOperation? _pendingClassRecordGridRefreshOperation;
    private DispatcherOperation? _pendingClassRecordSelectionCommitOperation;

    public StudentsView()
    {
        InitializeComponent();

        var quarterGrids = new[] { Q1ClassRecordGrid, Q2ClassRecordGrid, Q3ClassRecordGrid, Q4ClassRecordGrid };
        var quarterReoGrids = new[] { Q1ClassRecordReoGrid, Q2ClassRecordReoGrid, Q3ClassRecordReoGrid, Q4ClassRecordReoGrid };
        var maleGroupPanels = new[] { Q1MaleGroupRowPanel, Q2MaleGroupRowPanel, Q3MaleGroupRowPanel, Q4MaleGroupRowPanel };
        var femaleGroupPanels = new[] { Q1FemaleGroupRowPanel, Q2FemaleGroupRowPanel, Q3FemaleGroupRowPanel, Q4FemaleGroupRowPanel };
        for (var quarterIndex = 0; quarterIndex < ClassRecordQuarterTags.Length; quarterIndex++)
        {
            var quarterTag = ClassRecordQuarterTags[quarterIndex];
            var grid = quarterGrids[quarterIndex];
            var reoGrid = quarterReoGrids[quarterIndex];

            grid.Columns.Add(CreateClassRecordInitialGradeColumn(quarterTag));
            grid.Columns.Add(CreateClassRecordFinalColumn(quarterTag, grid));
            grid.Columns.Add(CreateClassRecordDescriptorColumn(quarterTag));
            grid.Loaded += OnClassRecordGridLoaded;
            _classRecordReoGrids[grid] = reoGrid;
            reoGrid.CurrentWorksheet.AfterCellEdit += (_, e) => OnClassRecordReoGridCellEdited(reoGrid, quarterTag, e);

            AddClassRecordGroupRowEditors(maleGroupPanels[quarterIndex], $"{quarterTag}MaleGroupRow");
            AddClassRecordGroupRowEditors(femaleGroupPanels[quarterIndex], $"{quarterTag}FemaleGroupRow");
        }

        DataContextChanged += OnStudentsViewDataContextChanged;
    }

    private void OnStudentsViewDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (_observedViewModel is not null)
        {
            _observedViewModel.PropertyChanged -= OnMainViewModelPropertyChanged;
            _observedViewModel.ClassRecordHeaderRowsChanged -= OnClassRecordHeaderRowsChanged;
        }

        // A new DataContext makes any loading completion still queued for the old one a no-op.
        _classRecordLoadingGeneration++;
        _observedViewModel = DataContext as MainViewModel;
        if (_observedViewModel is null)
        {
            return;
        }

        _observedViewModel.PropertyChanged += OnMainViewModelPropertyChanged;
        _observedViewModel.ClassRecordHeaderRowsChanged += OnClassRecordHeaderRowsChanged;
        // The Class Ranking screen shows no class record grids, so they are filled only for the
        // Class Record.
        if (_observedViewModel.IsClassRecordMode)
        {
            QueueClassRecordGridSourcesRefresh(_observedViewModel);
        }

        UpdateClassRecordDynamicAccentColors();
    }

    private void OnMainViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not MainViewModel viewModel)
        {
            return;
        }

        switch (e.PropertyName)
        {
            case nameof(MainViewModel.CurrentClassRecordStudents) when viewModel.IsClassRecordMode:
            case nameof(MainViewModel.IsClassRecordAdditionalGradeEnabled) when viewModel.IsClassRecordMode:
                QueueClassRecordGridSourcesRefresh(viewModel);
                break;
            case nameof(MainViewModel.SelectedClassRecordQuarterPrefix) when viewModel.IsClassRecordMode:
                QueueClassRecordGridSourcesRefresh(viewModel, visibleOnly: true);
                break;
            case nameof(MainViewModel.IsClassRecordLoading) when viewModel.IsClassRecordLoading:
                // A new load: completion is scheduled once the queued refresh has run.
                _classRecordLoadingGeneration++;
                QueueClassRecordGridSourcesRefresh(viewModel);
                break;
            case nameof(MainViewModel.SelectedClassRecordPanelBrush):
                UpdateClassRecordDynamicAccentColors();
                break;
        }
    }

    private void OnClassRecordHeaderRowsChanged(object? sender, EventArgs e)
    {
        if (sender is MainViewModel { IsClassRecordMode: true } viewModel)
        {
            QueueClassRecordGridSourcesRefresh(viewModel, visibleOnly: true);
        }
    }

    private void OnClassRecordGridLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not DataGrid grid)
        {
            return;
        }

        // A loaded quarter grid is tracked, so refreshes visit it without a visual tree scan.
        _classRecordScrollSyncStates[grid] = FindVisualChildren<ScrollViewer>(grid).FirstOrDefault();
        UpdateClassRecordDynamicAccentColors();
    }

    private static object CreateClassRecordMainHeader(string text)
    {
        // Children[0] is the accent Border that UpdateClassRecordDynamicAccentColors colours.
        var host = new Grid { Tag = "ClassRecordDoubleHeaderHost" };
        host.Children.Add(new Border { Height = 3, VerticalAlignment = VerticalAlignment.Top });
        host.Children.Add(new TextBlock
        {
            Text = text,
            FontWeight = FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = System.Windows.TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 5, 0, 2)
        });
        return host;
    }

    private object CreateClassRecordMainHeaderBinding(string propertyName)
    {
        var header = (Grid)CreateClassRecordMainHeader(string.Empty);
        ((TextBlock)header.Children[1]).SetBinding(TextBlock.TextProperty, new Binding($"DataContext.{propertyName}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(StudentsView), 1)
        });
        return header;
    }

    /// <summary>
    /// Fills a group row panel with one box per score input slot, each bound to the row's slot.
    /// </summary>
    private void AddClassRecordGroupRowEditors(StackPanel panel, string rowPropertyName)
    {
        var editorStyle = (Style)FindResource("ClassRecordGroupRowTextBoxStyle");
        for (var component = 0; component < ClassRecordComponentStartIndices.Length; component++)
        {
            for (var offset = 0; offset < ClassRecordComponentInputCounts[component]; offset++)
            {
                var slot = ClassRecordComponentStartIndices[component] + offset;
                var textBox = new TextBox { Style = editorStyle, ToolTip = GetClassRecordSlotLabel(slot) };
                textBox.SetBinding(TextBox.TextProperty, new Binding($"{rowPropertyName}[{slot}]")
                {
                    TargetNullValue = string.Empty,
                    UpdateSourceTrigger = UpdateSourceTrigger.LostFocus
                });
                panel.Children.Add(textBox);
            }
        }
    }

    private void OnClassRecordGroupRowTextBoxPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (sender is not TextBox textBox)
        {
            return;
        }

        if (!IsClassRecordNumericInputAllowed(textBox, e.Text))
        {
            e.Handled = true;
            return;
        }

        if (!TryGetBottomHeaderMaxAllowed(textBox, out var maxAllowed, out var maxAvailable))
        {
            return;
        }

        if (!maxAvailable)
        {
            e.Handled = true;
            ShowGroupRowMissingMaxMessage();
            return;
        }

        var resultingText = (textBox.Text ?? string.Empty)
            .Remove(textBox.SelectionStart, textBox.SelectionLength)
            .Insert(textBox.SelectionStart, e.Text);
        if (double.TryParse(resultingText, NumberStyles.Float, CultureInfo.InvariantCulture, out var score) && score > maxAllowed)
        {
            e.Handled = true;
            ShowGroupRowLimitMessage(maxAllowed);
        }
    }

    /// <summary>
    /// For a group row box (bound to QnMaleGroupRow[i] or QnFemaleGroupRow[i]) gives the highest
    /// possible score of its slot. Returns false for any other box; maxAvailable is false when
    /// the slot has no highest possible score above zero.
    /// </summary>
    private bool TryGetBottomHeaderMaxAllowed(TextBox textBox, out double maxAllowed, out bool maxAvailable)
    {
        maxAllowed = 0;
        maxAvailable = false;
        var path = BindingOperations.GetBinding(textBox, TextBox.TextProperty)?.Path?.Path;
        if (path is null || DataContext is not MainViewModel viewModel)
        {
            return false;
        }

        var match = ClassRecordGroupRowPathPattern.Match(path);
        if (!match.Success)
        {
            return false;
        }

        var slot = int.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);
        var highestPossibleScore = GetClassRecordHeaderRow(viewModel, match.Groups[1].Value).ElementAtOrDefault(slot);
        maxAvailable = highestPossibleScore is > 0;
        maxAllowed = highestPossibleScore ?? 0;
        return true;
    }

    private static void ShowGroupRowMissingMaxMessage()
    {
        AppMessageBox.Show(
            "Enter the highest possible score (HPS) of this column first.",
            "No Highest Possible Score",
            MessageBoxImage.Warning);
    }

    private static void ShowGroupRowLimitMessage(double maxAllowed)
    {
        AppMessageBox.Show(
            $"The score cannot be higher than the highest possible score of this column ({maxAllowed.ToString("0.##", CultureInfo.CurrentCulture)}).",
            "Score Above HPS",
            MessageBoxImage.Warning);
    }

    /// <summary>
    /// Pads each learner's list for the quarter to the full slot count, so every slot binding
    /// and grid cell has a value to read.
    /// </summary>
    private static void EnsureClassRecordQuarterCapacity(MainViewModel viewModel, string quarterTag)
    {
        foreach (var student in viewModel.CurrentClassRecordStudents)
        {
            var values = GetClassRecordQuarterValues(student, quarterTag);
            while (values.Count < ClassRecordTotalComponentColumns)
            {
                values.Add(null);
            }
        }

        var headerRow = GetClassRecordHeaderRow(viewModel, quarterTag);
        while (headerRow.Count < ClassRecordTotalComponentColumns)
        {
            headerRow.Add(null);
        }
    }

    /// <summary>
    /// Writes the TOTAL, PS and WS slots of each component for the quarter: TOTAL sums the graded,
    /// non-exempted scores; PS is that total over the matching highest possible scores × 100 (for
    /// ST1, ST2 and TE, the assessment weights' average of each score's ratio); WS is PS × the
    /// component percentage in the HPS row's WS slot / 100. No score leaves all three blank.
    /// </summary>
    private static void RecomputeClassRecordFormulaValues(MainViewModel viewModel, string quarterTag)
    {
        var headerRow = GetClassRecordHeaderRow(viewModel, quarterTag);
        var gradedRow = GetClassRecordGradedRow(viewModel, quarterTag);
        var assessmentWeights = viewModel.GetClassRecordAssessmentWeightValues();

        for (var component = 0; component < ClassRecordComponentStartIndices.Length; component++)
        {
            var start = ClassRecordComponentStartIndices[component];
            var count = ClassRecordComponentInputCounts[component];
            var totalIndex = start + count;
            var hpsTotal = 0d;
            var hasHps = false;
            for (var slot = start; slot < totalIndex; slot++)
            {
                if (headerRow.ElementAtOrDefault(slot) is { } hps)
                {
                    hpsTotal += hps;
                    hasHps = true;
                }
            }

            // The HPS row shows its own total, and a PS of 100 against itself.
            SetClassRecordSlot(headerRow, totalIndex, hasHps ? hpsTotal : null);
            SetClassRecordSlot(headerRow, totalIndex + 1, hasHps ? (hpsTotal > 0 ? 100 : 0) : null);
        }

        foreach (var student in viewModel.CurrentClassRecordStudents)
        {
            var values = GetClassRecordQuarterValues(student, quarterTag);
            for (var component = 0; component < ClassRecordComponentStartIndices.Length; component++)
            {
                var start = ClassRecordComponentStartIndices[component];
                var count = ClassRecordComponentInputCounts[component];
                var total = 0d;
                var denominator = 0d;
                var weightedTotal = 0d;
                var weightedDenominator = 0d;
                var hasScore = false;
                var missingHps = false;
                for (var offset = 0; offset < count; offset++)
                {
                    var slot = start + offset;
                    if (!IsClassRecordSlotGraded(gradedRow, component, slot)
                        || MainViewModel.IsClassRecordScoreExempted(student, quarterTag, slot))
                    {
                        continue;
                    }

                    var hps = headerRow.ElementAtOrDefault(slot);
                    var weight = assessmentWeights.ElementAtOrDefault(offset);
                    denominator += hps ?? 0;
                    weightedDenominator += weight;
                    if (values.ElementAtOrDefault(slot) is not { } score)
                    {
                        continue;
                    }

                    hasScore = true;
                    total += score;
                    if (hps is > 0)
                    {
                        weightedTotal += score / hps.Value * weight;
                    }
                    else
                    {
                        missingHps = true;
                    }
                }

                double? percentageScore = !hasScore
                    ? null
                    : component == 2
                        ? (missingHps || weightedDenominator <= 0 ? null : weightedTotal / weightedDenominator * 100)
                        : (denominator > 0 ? total / denominator * 100 : null);
                var componentPercentage = headerRow.ElementAtOrDefault(ClassRecordWsColumnIndices[component]);
                double? weightedScore = percentageScore is null || componentPercentage is null
                    ? null
                    : percentageScore.Value * componentPercentage.Value / 100;

                SetClassRecordSlot(values, start + count, hasScore ? total : null);
                SetClassRecordSlot(values, start + count + 1, RoundClassRecordValue(percentageScore));
                SetClassRecordSlot(values, start + count + 2, RoundClassRecordValue(weightedScore));
            }
        }
    }

    /// <summary>
    /// Shows the quarter in the ReoGrid: column A the learners' names, then one column per slot;
    /// row 1 the highest possible scores, then each group of the grouped view under its label row,
    /// in the DataGrid's order. Names, labels and the TOTAL, PS and WS cells are read-only. While the
    /// additional grade is shown, a last column holds each learner's additional grade for the term.
    /// </summary>
    private void PopulateClassRecordReoGrid(ReoGridControl reoGrid, MainViewModel viewModel, string quarterTag)
    {
        EnsureClassRecordQuarterCapacity(viewModel, quarterTag);
        RecomputeClassRecordFormulaValues(viewModel, quarterTag);

        var rows = new List<Student?> { null };
        var groupedView = GetClassRecordGroupedView(viewModel);
        foreach (var group in groupedView.Groups?.OfType<CollectionViewGroup>() ?? Enumerable.Empty<CollectionViewGroup>())
        {
            rows.Add(null);
            rows.AddRange(group.Items.OfType<Student>());
        }

        var sheet = reoGrid.CurrentWorksheet;
        sheet.Name = quarterTag;
        sheet.ClearAllCells();
        var additionalGradeColumn = viewModel.IsClassRecordAdditionalGradeEnabled ? ClassRecordTotalComponentColumns + 1 : (int?)null;
        sheet.Resize(rows.Count, (additionalGradeColumn ?? ClassRecordTotalComponentColumns) + 1);
        sheet.SetColumnsWidth(0, 1, 220);
        // A header is taken into a local before its text is set: a header struct returned by the
        // indexer cannot be assigned in place.
        var nameHeader = sheet.ColumnHeaders[0];
        nameHeader.Text = "LEARNER'S NAME";
        for (var slot = 0; slot < ClassRecordTotalComponentColumns; slot++)
        {
            var slotHeader = sheet.ColumnHeaders[slot + 1];
            slotHeader.Text = GetClassRecordSlotLabel(slot);
        }

        if (additionalGradeColumn is { } additionalColumn)
        {
            var additionalHeader = sheet.ColumnHeaders[additionalColumn];
            additionalHeader.Text = "ADDITIONAL GRADE";
            sheet.SetColumnsWidth(additionalColumn, 1, 120);
            sheet.SetCellReadOnly(0, additionalColumn, true);
        }

        var headerRow = GetClassRecordHeaderRow(viewModel, quarterTag);
        var hpsHeader = sheet.RowHeaders[0];
        hpsHeader.Text = "HPS";
        WriteClassRecordReoGridRow(sheet, 0, "HIGHEST POSSIBLE SCORE", headerRow);

        var row = 1;
        foreach (var group in groupedView.Groups?.OfType<CollectionViewGroup>() ?? Enumerable.Empty<CollectionViewGroup>())
        {
            var labelRow = row++;
            var labelHeader = sheet.RowHeaders[labelRow];
            labelHeader.Text = string.Empty;
            sheet[labelRow, 0] = group.Name is true ? "FEMALE" : "MALE";
            for (var column = 0; column < sheet.ColumnCount; column++)
            {
                sheet.SetCellReadOnly(labelRow, column, true);
            }

            var numberInGroup = 0;
            foreach (var student in group.Items.OfType<Student>())
            {
                var learnerHeader = sheet.RowHeaders[row];
                learnerHeader.Text = (++numberInGroup).ToString(CultureInfo.CurrentCulture);
                if (additionalGradeColumn is { } learnerAdditionalColumn)
                {
                    sheet[row, learnerAdditionalColumn] = viewModel.GetStoredClassRecordAdditionalGrade(student, quarterTag);
                }

                WriteClassRecordReoGridRow(sheet, row++, student.Name, GetClassRecordQuarterValues(student, quarterTag));
            }
        }

        _classRecordReoGridRowStudents[reoGrid] = rows;
    }

    private static void WriteClassRecordReoGridRow(Worksheet sheet, int row, string name, IList<double?> values)
    {
        sheet[row, 0] = name;
        sheet.SetCellReadOnly(row, 0, true);
        for (var slot = 0; slot < ClassRecordTotalComponentColumns; slot++)
        {
            sheet[row, slot + 1] = values.ElementAtOrDefault(slot);
            if (IsClassRecordComputedSlot(slot))
            {
                sheet.SetCellReadOnly(row, slot + 1, true);
            }
        }
    }

    /// <summary>
    /// Writes a value typed into the ReoGrid back to the learner's slot (or, on row 1, to the
    /// highest possible scores; in the last column, to the learner's additional grade), tells the
    /// class record so it is saved, and refreshes the grids. A learner's score above the column's
    /// highest possible score is refused, as in the group row boxes, and the cell keeps its value.
    /// </summary>
    private void OnClassRecordReoGridCellEdited(ReoGridControl reoGrid, string quarterTag, CellAfterEditEventArgs e)
    {
        if (DataContext is not MainViewModel viewModel
            || !_classRecordReoGridRowStudents.TryGetValue(reoGrid, out var rows))
        {
            return;
        }

        var row = e.Cell.Row;
        var slot = e.Cell.Column - 1;
        if (row < 0 || row >= rows.Count || slot < 0 || slot > ClassRecordTotalComponentColumns || IsClassRecordComputedSlot(slot))
        {
            return;
        }

        double? value = e.NewData switch
        {
            null => null,
            double number => number,
            _ => double.TryParse(Convert.ToString(e.NewData, CultureInfo.CurrentCulture), NumberStyles.Float, CultureInfo.CurrentCulture, out var parsed)
                ? parsed
                : null
        };
        e.NewData = value;

        if (row == 0)
        {
            SetClassRecordSlot(GetClassRecordHeaderRow(viewModel, quarterTag), slot, value);
            viewModel.NotifyClassRecordHeaderRowsChanged();
        }
        else if (rows[row] is { } student)
        {
            if (slot == ClassRecordTotalComponentColumns)
            {
                viewModel.SetClassRecordAdditionalGrade(student, quarterTag, value);
                e.NewData = viewModel.GetStoredClassRecordAdditionalGrade(student, quarterTag);
            }
            else if (GetClassRecordHeaderRow(viewModel, quarterTag).ElementAtOrDefault(slot) is double maxAllowed && maxAllowed > 0 && value > maxAllowed)
            {
                // The message waits until the cell has its value back, so the focus it takes
                // finds no edit to commit again.
                e.EndReason = EndEditReason.Cancel;
                Dispatcher.InvokeAsync(() => ShowGroupRowLimitMessage(maxAllowed));
                return;
            }
            else
            {
                SetClassRecordSlot(GetClassRecordQuarterValues(student, quarterTag), slot, value);
            }

            viewModel.NotifyClassRecordStudentScoresChanged();
        }
        else
        {
            return;
        }

        QueueClassRecordGridSourcesRefresh(viewModel, visibleOnly: true);
    }

    private static bool IsClassRecordComputedSlot(int slot)
    {
        for (var component = 0; component < ClassRecordComponentStartIndices.Length; component++)
        {
            var totalIndex = ClassRecordComponentStartIndices[component] + ClassRecordComponentInputCounts[component];
            if (slot >= totalIndex && slot <= totalIndex + 2)
            {
                return true;
            }
        }

        return false;
    }

    private static string GetClassRecordSlotLabel(int slot)
    {
        for (var component = ClassRecordComponentStartIndices.Length - 1; component >= 0; component--)
        {
            var offset = slot - ClassRecordComponentStartIndices[component];
            if (offset < 0)
            {
                continue;
            }

            var count = ClassRecordComponentInputCounts[component];
            if (offset < count)
            {
                return component == 2
                    ? new[] { "ST1", "ST2", "TE" }[offset]
                    : (offset + 1).ToString(CultureInfo.InvariantCulture);
            }

            return new[] { "TOTAL", "PS", "WS" }[offset - count];
        }

        return string.Empty;
    }

    /// <summary>
    /// Only the score inputs of the first two components can be left ungraded (graded row slot
    /// empty or zero); every other slot always counts.
    /// </summary>
    private static bool IsClassRecordSlotGraded(IList<double?> gradedRow, int component, int slot)
        => component > 1 || gradedRow.ElementAtOrDefault(slot) is > 0;

    private static double? RoundClassRecordValue(double? value)
        => value.HasValue ? Math.Round(value.Value, 2, MidpointRounding.AwayFromZero) : null;

    private static void SetClassRecordSlot(IList<double?> values, int slot, double? value)
    {
        while (values.Count <= slot)
        {
            values.Add(null);
        }

        // Unchanged slots are left alone, so no needless change notice reaches the bindings.
        if (!Nullable.Equals(values[slot], value))
        {
            values[slot] = value;
        }
    }

    private static ObservableCollection<double?> GetClassRecordQuarterValues(Student student, string quarterTag)
        => quarterTag switch
        {
            "Q2" => student.Q2,
            "Q3" => student.Q3,
            "Q4" => student.Q4,
            _ => student.Q1
        };

    private static ObservableCollection<double?> GetClassRecordHeaderRow(MainViewModel viewModel, string quarterTag)
        => quarterTag switch
        {
            "Q2" => viewModel.Q2HeaderExtra,
            "Q3" => viewModel.Q3HeaderExtra,
            "Q4" => viewModel.Q4HeaderExtra,
            _ => viewModel.Q1HeaderExtra
        };

    private static ObservableCollection<double?> GetClassRecordGradedRow(MainViewModel viewModel, string quarterTag)
        => quarterTag switch
        {
            "Q2" => viewModel.Q2GradedRow,
            "Q3" => viewModel.Q3GradedRow,
            "Q4" => viewModel.Q4GradedRow,
            _ => viewModel.Q1GradedRow
        };

    /// <summary>
    /// The start element itself is tested first, then each visual parent in turn.
    /// </summary>
    private static T? FindVisualAncestor<T>(DependencyObject? start) where T : DependencyObject
    {
        for (var current = start; current is not null; current = VisualTreeHelper.GetParent(current))
        {
            if (current is T match)
            {
                return match;
            }
        }

        return null;
    }

    /// <summary>
    /// Every visual descendant of the given type, depth first; the parent itself is not included.
    /// </summary>
    private static IEnumerable<T> FindVisualChildren<T>(DependencyObject parent) where T : DependencyObject
    {
        var childCount = VisualTreeHelper.GetChildrenCount(parent);
        for (var index = 0; index < childCount; index++)
        {
            var child = VisualTreeHelper.GetChild(parent, index);
            if (child is T match)
            {
                yield return match;
            }

            foreach (var descendant in FindVisualChildren<T>(child))
            {
                yield return descendant;
            }
        }
    }
}
