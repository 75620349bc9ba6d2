/*
 * Holds a column header's key, a display name defaulting to "Status", and a deletable flag, each
 * raising change notifications through SetProperty only when its value actually changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace CyreDor.Application.ViewModels;

public class EditableColumnHeaderItem : ObservableObject
{
    private string _columnKey = string.Empty;
    private string _columnName = "Status";
    private bool _isDeletable;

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

    public bool IsDeletable
    {
        get => _isDeletable;
        set => SetProperty(ref _isDeletable, value);
    }
}
