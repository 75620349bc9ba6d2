/*
 * Pairs a class record entry with an observable selection flag that bound views can toggle and
 * read.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Core.Models;

namespace CyreDor.Application.ViewModels;

public partial class ClassRecordComponentTargetChoice : ObservableObject
{
    /// <summary>
    /// The toolkit generates an IsSelected property that raises change notifications, so write
    /// through it rather than the field.
    /// </summary>
    [ObservableProperty]
    private bool isSelected;

    public ClassRecordComponentTargetChoice(ClassRecordEntry entry)
    {
        Entry = entry;
    }

    public ClassRecordEntry Entry { get; }
}
