/*
 * Holds MainViewModel's sort, theme, average-display and remarks settings as private fields;
 * CommunityToolkit's source generator turns each [ObservableProperty] field into a public property
 * that raises change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace CyreDor.Application.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Criterion and order are plain strings rather than enums, so no value is checked here.
    /// </summary>
    [ObservableProperty]
    private string selectedSortCriterion;

    [ObservableProperty]
    private string selectedSortOrder;

    [ObservableProperty]
    private string selectedThemeOption;

    [ObservableProperty]
    private string selectedGeneralAverageDisplayOption;

    /// <summary>
    /// Two separate flags, one for quarter remarks and one for final remarks.
    /// </summary>
    [ObservableProperty]
    private bool hasConfiguredQuarterRemarks;

    [ObservableProperty]
    private bool hasConfiguredFinalRemarks;

    /// <summary>
    /// Remarks rules use eight fixed numbered slots, each a label with a minimum and maximum grade
    /// held as text, so any typed value is stored without parsing.
    /// </summary>
    [ObservableProperty]
    private string remarksRule1Label;

    [ObservableProperty]
    private string remarksRule1MinGrade;

    [ObservableProperty]
    private string remarksRule1MaxGrade;

    [ObservableProperty]
    private string remarksRule2Label;

    [ObservableProperty]
    private string remarksRule2MinGrade;

    [ObservableProperty]
    private string remarksRule2MaxGrade;

    [ObservableProperty]
    private string remarksRule3Label;

    [ObservableProperty]
    private string remarksRule3MinGrade;

    [ObservableProperty]
    private string remarksRule3MaxGrade;

    [ObservableProperty]
    private string remarksRule4Label;

    [ObservableProperty]
    private string remarksRule4MinGrade;

    [ObservableProperty]
    private string remarksRule4MaxGrade;

    [ObservableProperty]
    private string remarksRule5Label;

    [ObservableProperty]
    private string remarksRule5MinGrade;

    [ObservableProperty]
    private string remarksRule5MaxGrade;

    [ObservableProperty]
    private string remarksRule6Label;

    [ObservableProperty]
    private string remarksRule6MinGrade;

    [ObservableProperty]
    private string remarksRule6MaxGrade;

    [ObservableProperty]
    private string remarksRule7Label;

    [ObservableProperty]
    private string remarksRule7MinGrade;

    [ObservableProperty]
    private string remarksRule7MaxGrade;

    [ObservableProperty]
    private string remarksRule8Label;

    [ObservableProperty]
    private string remarksRule8MinGrade;

    [ObservableProperty]
    private string remarksRule8MaxGrade;

    /// <summary>
    /// Set independently of the eight slots; nothing in this class ties its value to them.
    /// </summary>
    [ObservableProperty]
    private int visibleRemarksRuleCount;

    /// <summary>
    /// The generated setter raises PropertyChanged only when the new int differs from the current
    /// one.
    /// </summary>
    [ObservableProperty]
    private int studentListVersion;
}
