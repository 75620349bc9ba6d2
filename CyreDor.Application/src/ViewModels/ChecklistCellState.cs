/*
 * Observable checked flag for one checklist cell that notifies bindings when it is set.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace CyreDor.Application.ViewModels
{
    public partial class ChecklistCellState : ObservableObject
    {
        [ObservableProperty]
        private bool isChecked;
    }
}
