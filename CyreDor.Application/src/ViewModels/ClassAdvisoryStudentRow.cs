/*
 * Observable student row for a class advisory list that holds the number, the separate name parts,
 * the gender, a selection flag and the optional Student it came from, and raises a change
 * notification whenever a property is set.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CyreDor.Core.Models;

namespace CyreDor.Application.ViewModels
{
    public partial class ClassAdvisoryStudentRow : ObservableObject
    {
        [ObservableProperty]
        private string number = string.Empty;

        [ObservableProperty]
        private string lastName = string.Empty;

        [ObservableProperty]
        private string firstName = string.Empty;

        [ObservableProperty]
        private string middleInitial = string.Empty;

        [ObservableProperty]
        private bool isFemale;

        [ObservableProperty]
        private bool isSelected;

        [ObservableProperty]
        private Student? sourceStudent;
    }   
}
