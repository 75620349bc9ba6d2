/*
 * Holds the state behind several edit and export popups of the main view model as fields marked
 * with ObservableProperty. From these fields the CommunityToolkit source generator builds public
 * properties that raise change notifications when set to a different value. Boolean flags mark
 * which popup is open, string fields buffer the component and assessment entries being edited, and
 * integer counters carry rule versions; only fields are declared here.
 */
using System.Runtime.Versioning;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.ComponentModel;


namespace CyreDor.Application.ViewModels;

/// <summary>
/// Main ViewModel for the CyreDor application.
/// Uses CommunityToolkit.Mvvm's [ObservableProperty] attribute.
/// </summary>
public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// The generated property is named IsEditComponentPopupOpen, and bindings and the rest of the
    /// partial class go through that property rather than this field.
    /// </summary>
    [ObservableProperty]
    private bool isEditComponentPopupOpen;

    [ObservableProperty]
    private bool isEditAssessmentWeightsPopupOpen;

    [ObservableProperty]
    private bool isClassRecordGradesheetExportPopupOpen;

    [ObservableProperty]
    private bool isExportingClassRecordGradesheets;

    [ObservableProperty]
    private ClassRecordGradesheetExportOption selectedClassRecordGradesheetExportOption;

    [ObservableProperty]
    private ClassRecordGradesheetSubjectChoice selectedClassRecordGradesheetSummarySubject1;

    [ObservableProperty]
    private ClassRecordGradesheetSubjectChoice selectedClassRecordGradesheetSummarySubject2;

    /// <summary>
    /// This and the other string fields have no initializer, so they start as null until something
    /// assigns them.
    /// </summary>
    [ObservableProperty]
    private string classRecordGradesheetSummarySubjectName;

    [ObservableProperty]
    private string editClassRecordComponent1Name;

    [ObservableProperty]
    private string editClassRecordComponent2Name;

    [ObservableProperty]
    private string editClassRecordComponent3Name;

    /// <summary>
    /// Percentages are kept as text, so whatever is typed, including an empty or non-numeric entry,
    /// is stored here unchanged.
    /// </summary>
    [ObservableProperty]
    private string editClassRecordComponent1Percentage;

    [ObservableProperty]
    private string editClassRecordComponent2Percentage;

    [ObservableProperty]
    private string editClassRecordComponent3Percentage;

    [ObservableProperty]
    private bool editClassRecordComponent1SubComponentsEnabled;

    [ObservableProperty]
    private bool editClassRecordComponent2SubComponentsEnabled;

    [ObservableProperty]
    private bool editClassRecordComponent3SubComponentsEnabled;

    [ObservableProperty]
    private string editClassRecordAssessmentSt1Percentage;

    [ObservableProperty]
    private string editClassRecordAssessmentSt2Percentage;

    [ObservableProperty]
    private string editClassRecordAssessmentTePercentage;

    [ObservableProperty]
    private bool isEditDescriptorPopupOpen;

    [ObservableProperty]
    private bool isTransmutationTablePopupOpen;

    [ObservableProperty]
    private bool isEditHpsHintPopupOpen;

    [ObservableProperty]
    private bool isTestResultAnalysisPopupOpen;

    [ObservableProperty]
    private bool isSubjectTeacherRecordLinkCodesPopupOpen;

    /// <summary>
    /// Setting one of these counters to the number it already holds raises no notification, because
    /// the generated setter compares old and new values first.
    /// </summary>
    [ObservableProperty]
    private int classRecordDescriptorRulesVersion;

    [ObservableProperty]
    private int classRecordTransmutationRulesVersion;

    [ObservableProperty]
    private int classRecordAssessmentWeightsVersion;

    [ObservableProperty]
    private bool isWithAwardsSetupPopupOpen;

    [ObservableProperty]
    private int withAwardsRulesVersion;
}
