/*
 * Pairs a column key and a status name, defaulting to "Status", with a selection flag; setters go
 * through SetProperty, so bound views hear of each real change and identical assignments stay
 * silent.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace CyreDor.Application.ViewModels;

public class ExportStatusSelectionItem : ObservableObject
{
    private string _columnKey = string.Empty;
    private string _statusName = "Status";
    private bool _isSelected;

    public string ColumnKey
    {
        get => _columnKey;
        set => SetProperty(ref _columnKey, value);
    }

    public string StatusName
    {
        get => _statusName;
        set => SetProperty(ref _statusName, value);
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}
