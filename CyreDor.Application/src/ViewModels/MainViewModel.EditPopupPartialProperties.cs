/*
 * Holds the observable state behind the main view model's gradesheet export choices, class record
 * component and assessment edit fields, popup visibility flags and integer counters. The
 * CommunityToolkit source generator writes each property body, and each generated setter raises
 * change notifications only when the new value differs from the stored one.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Core.Interfaces;
using CyreDor.Core.Models;
using System.Windows.Threading;


namespace CyreDor.Application.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// A plain flag whose generated setter notifies bound views each time it flips.
    /// </summary>
    [ObservableProperty] public partial bool IsExportingClassRecordGradesheets { get; set; }

    [ObservableProperty] public partial ClassRecordGradesheetExportOption SelectedClassRecordGradesheetExportOption { get; set; }

    /// <summary>
    /// Both subject choices are nullable, so null stands for no subject picked yet.
    /// </summary>
    [ObservableProperty] public partial ClassRecordGradesheetSubjectChoice? SelectedClassRecordGradesheetSummarySubject1 { get; set; }

    [ObservableProperty] public partial ClassRecordGradesheetSubjectChoice? SelectedClassRecordGradesheetSummarySubject2 { get; set; }

    [ObservableProperty] public partial string? ClassRecordGradesheetSummarySubjectName { get; set; }

    /// <summary>
    /// Component fields come in three parallel sets, with names, percentages and sub-component
    /// switches matched by the digit in each name.
    /// </summary>
    [ObservableProperty] public partial string? EditClassRecordComponent1Name { get; set; }
    [ObservableProperty] public partial string? EditClassRecordComponent2Name { get; set; }
    [ObservableProperty] public partial string? EditClassRecordComponent3Name { get; set; }
    /// <summary>
    /// Percentages are stored as the raw strings that are typed, so setting them performs no
    /// numeric parsing or range check.
    /// </summary>
    [ObservableProperty] public partial string? EditClassRecordComponent1Percentage { get; set; }
    [ObservableProperty] public partial string? EditClassRecordComponent2Percentage { get; set; }
    [ObservableProperty] public partial string? EditClassRecordComponent3Percentage { get; set; }
    /// <summary>
    /// These default to false until something sets them.
    /// </summary>
    [ObservableProperty] public partial bool EditClassRecordComponent1SubComponentsEnabled { get; set; }
    [ObservableProperty] public partial bool EditClassRecordComponent2SubComponentsEnabled { get; set; }
    [ObservableProperty] public partial bool EditClassRecordComponent3SubComponentsEnabled { get; set; }

    [ObservableProperty] public partial string? EditClassRecordAssessmentSt1Percentage { get; set; }
    [ObservableProperty] public partial string? EditClassRecordAssessmentSt2Percentage { get; set; }
    [ObservableProperty] public partial string? EditClassRecordAssessmentTePercentage { get; set; }

    /// <summary>
    /// Each popup has its own independent flag, so nothing in these declarations keeps two popups
    /// from being open at once.
    /// </summary>
    [ObservableProperty] public partial bool IsEditDescriptorPopupOpen { get; set; }
    [ObservableProperty] public partial bool IsTransmutationTablePopupOpen { get; set; }
    [ObservableProperty] public partial bool IsEditHpsHintPopupOpen { get; set; }
    [ObservableProperty] public partial bool IsTestResultAnalysisPopupOpen { get; set; }
    [ObservableProperty] public partial bool IsSubjectTeacherRecordLinkCodesPopupOpen { get; set; }
    /// <summary>
    /// These are plain integer counters, and any change to their stored value raises a notification
    /// that observers can react to.
    /// </summary>
    [ObservableProperty] public partial int ClassRecordDescriptorRulesVersion { get; set; }
    [ObservableProperty] public partial int ClassRecordTransmutationRulesVersion { get; set; }
    [ObservableProperty] public partial int ClassRecordAssessmentWeightsVersion { get; set; }
    [ObservableProperty] public partial bool IsWithAwardsSetupPopupOpen { get; set; }
    [ObservableProperty] public partial int WithAwardsRulesVersion { get; set; }
    /// <summary>
    /// The visibility flag and the confirmation text are separate properties, and setting one here
    /// leaves the other unchanged.
    /// </summary>
    [ObservableProperty] public partial bool IsFactoryResetConfirmationVisible { get; set; }
    [ObservableProperty] public partial string? FactoryResetConfirmationText { get; set; }
    [ObservableProperty] public partial string? SelectedSubjectToDelete { get; set; }
}
