/*
 * Defines a status column by key and display name, the name starting as "Status"; its keys are
 * what TaggingRow uses to build and prune per-row status entries.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace CyreDor.Application.ViewModels;

public class StatusColumnDefinition : ObservableObject
{
    private string _columnKey = string.Empty;
    private string _columnName = "Status";

    public string ColumnKey
    {
        get => _columnKey;
        set => SetProperty(ref _columnKey, value);
    }

    public string ColumnName
    {
        get => _columnName;
        set => SetProperty(ref _columnName, value);
    }
}
