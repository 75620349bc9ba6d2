/*
 * Holds the observable settings and remarks state of the main view model as private fields that
 * the MVVM toolkit turns into bindable properties. The state covers the factory-reset
 * confirmation, the subject chosen for deletion, sort, theme and general-average display choices,
 * flags for configured quarter and final remarks, and numbered remarks rules. Each rule is a label
 * with minimum and maximum grade text.
 */
using System.Timers;
using System.Windows;
using CyreDor.Core.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ClosedXML.Excel;
using CyreDor.Core;

namespace CyreDor.Application.ViewModels
{
    /// <summary>
    /// Main ViewModel for grade data and student list management in CyreDor.
    /// </summary>
    public partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// The toolkit generates a public property with a capitalized name from this field, and
        /// that property raises PropertyChanged when its value changes.
        /// </summary>
        [ObservableProperty]
        private bool isFactoryResetConfirmationVisible;

        /// <summary>
        /// Starts empty, so no confirmation text is present until the user enters some.
        /// </summary>
        [ObservableProperty]
        private string factoryResetConfirmationText = string.Empty;

        [ObservableProperty]
        private string selectedSubjectToDelete = string.Empty;

        /// <summary>
        /// The sort criterion and order both start from the class's named constants, so a fresh
        /// instance sorts by average in descending order.
        /// </summary>
        [ObservableProperty]
        private string selectedSortCriterion = SortByAverage;

        [ObservableProperty]
        private string selectedSortOrder = SortDescending;

        [ObservableProperty]
        private string selectedThemeOption = ThemeOptionSystem;

        [ObservableProperty]
        private string selectedGeneralAverageDisplayOption = GeneralAverageDisplayNone;

        /// <summary>
        /// Quarter and final remarks have separate flags and both start false.
        /// </summary>
        [ObservableProperty]
        private bool hasConfiguredQuarterRemarks;

        [ObservableProperty]
        private bool hasConfiguredFinalRemarks;

        /// <summary>
        /// Rule grades are stored as text rather than numbers, so an empty field stays distinct
        /// from a grade of zero.
        /// </summary>
        [ObservableProperty]
        private string remarksRule1Label = string.Empty;

        [ObservableProperty]
        private string remarksRule1MinGrade = string.Empty;

        [ObservableProperty]
        private string remarksRule1MaxGrade = string.Empty;

        [ObservableProperty]
        private string remarksRule2Label = string.Empty;

        [ObservableProperty]
        private string remarksRule2MinGrade = string.Empty;

        [ObservableProperty]
        private string remarksRule2MaxGrade = string.Empty;

        [ObservableProperty]
        private string remarksRule3Label = string.Empty;

        [ObservableProperty]
        private string remarksRule3MinGrade = string.Empty;

        [ObservableProperty]
        private string remarksRule3MaxGrade = string.Empty;

        [ObservableProperty]
        private string remarksRule4Label = string.Empty;

        [ObservableProperty]
        private string remarksRule4MinGrade = string.Empty;

        [ObservableProperty]
        private string remarksRule4MaxGrade = string.Empty;

        [ObservableProperty]
        private string remarksRule5Label = string.Empty;

        [ObservableProperty]
        private string remarksRule5MinGrade = string.Empty;

        [ObservableProperty]
        private string remarksRule5MaxGrade = string.Empty;

        [ObservableProperty]
        private string remarksRule6Label = string.Empty;

        [ObservableProperty]
        private string remarksRule6MinGrade = string.Empty;

        [ObservableProperty]
        private string remarksRule6MaxGrade = string.Empty;

        [ObservableProperty]
        private string remarksRule7Label = string.Empty;

        [ObservableProperty]
        private string remarksRule7MinGrade = string.Empty;

        [ObservableProperty]
        private string remarksRule7MaxGrade = string.Empty;

        [ObservableProperty]
        private string remarksRule8Label = string.Empty;

        [ObservableProperty]
        private string remarksRule8MinGrade = string.Empty;
    }
}
