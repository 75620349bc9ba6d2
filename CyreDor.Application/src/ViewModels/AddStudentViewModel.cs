/*
 * Holds no state of its own; property-change notification comes from ObservableObject.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace CyreDor.Application.ViewModels;

public class AddStudentViewModel : ObservableObject
{
    public AddStudentViewModel()
    {
    }
}
