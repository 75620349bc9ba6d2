using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace CyreDor.UI.Views;

/// <summary>
/// The Phil-IRI score sheet: one row per learner of the view model's StudentRows, with the three
/// comprehension scores and the test mark editable and the totals and benchmark marks read-only.
/// It takes the PhilIriView's DataContext.
/// </summary>
public sealed class PhilIriSpreadsheetHost : DataGrid
{
    public PhilIriSpreadsheetHost()
    {
        AutoGenerateColumns = false;
        CanUserAddRows = false;
        CanUserDeleteRows = false;
        CanUserReorderColumns = false;
        HeadersVisibility = DataGridHeadersVisibility.Column;
        SelectionUnit = DataGridSelectionUnit.Cell;
        SetBinding(ItemsSourceProperty, new Binding("StudentRows"));

        Columns.Add(TextColumn("No.", "Number", 50, isReadOnly: true));
        Columns.Add(TextColumn("Learner", "StudentName", 260, isReadOnly: true));
        Columns.Add(new DataGridCheckBoxColumn
        {
            Header = "Took the test",
            Binding = new Binding("HasTakenTest") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged },
            Width = 110
        });
        Columns.Add(TextColumn("Literal (7)", "LiteralCorrect", 100, isReadOnly: false));
        Columns.Add(TextColumn("Inferential (7)", "InferentialCorrect", 110, isReadOnly: false));
        Columns.Add(TextColumn("Critical (6)", "CriticalCorrect", 100, isReadOnly: false));
        Columns.Add(TextColumn("Total", "TotalMarkText", 90, isReadOnly: true));
        Columns.Add(TextColumn("Below benchmark", "BelowBenchmarkMark", 130, isReadOnly: true));
        Columns.Add(TextColumn("At or above benchmark", "AtOrAboveBenchmarkMark", 160, isReadOnly: true));
    }

    private static DataGridTextColumn TextColumn(string header, string path, double width, bool isReadOnly) => new()
    {
        Header = header,
        // A cleared score box gives null, which the int? scores take as "not entered".
        Binding = new Binding(path)
        {
            Mode = isReadOnly ? BindingMode.OneWay : BindingMode.TwoWay,
            TargetNullValue = string.Empty
        },
        Width = width,
        IsReadOnly = isReadOnly
    };
}
