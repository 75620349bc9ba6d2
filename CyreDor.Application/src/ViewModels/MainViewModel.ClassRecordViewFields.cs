/*
 * Holds part of the main view model's state as private backing fields. The CommunityToolkit source
 * generator turns each [ObservableProperty] field into a public PascalCase property that raises
 * change notifications. Views bind to those generated properties, and the rest of the partial
 * class reads and writes them.
 */
using System.Text.Json;
using System.Windows;
using WpfApplication = System.Windows.Application;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Application.Services;
using CyreDor.Core.Models;
namespace CyreDor.Application.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// The generated SelectedClassRecordIndex setter compares the new value with the stored one
        /// using the default equality comparer, and raises a notification only when they differ.
        /// </summary>
        [ObservableProperty]
        private int selectedClassRecordIndex;

        /// <summary>
        /// String fields start as null until something assigns them, so bindings to the generated
        /// properties first see null, not an empty string.
        /// </summary>
        [ObservableProperty]
        private string selectedClassRecordQuarterPrefix;

        [ObservableProperty]
        private string selectedClassRecordDisplayQuarterPrefix;

        [ObservableProperty]
        private string subjectTeacherRecordLinkCode;

        [ObservableProperty]
        private string subjectTeacherRecordLinkStatus;

        [ObservableProperty]
        private bool isSyncingSubjectTeacherRecordLink;

        [ObservableProperty]
        private string activeQuarterLabel;

        /// <summary>
        /// Replacing the whole QuarterViewModel notifies bindings. Changes inside the current
        /// instance do not raise an ActiveQuarterView notification.
        /// </summary>
        [ObservableProperty]
        private QuarterViewModel activeQuarterView;

        [ObservableProperty]
        private string gradeLevel;

        [ObservableProperty]
        private string sectionName;

        [ObservableProperty]
        private string selectedQuarterCountOption;

        [ObservableProperty]
        private string pageTitle;

        [ObservableProperty]
        private bool isSetupPopupOpen;

        [ObservableProperty]
        private bool shouldPromptMaximizeAfterSetup;

        /// <summary>
        /// Each of the three component flags generates its own property and notification, so
        /// setting one leaves the other two unchanged.
        /// </summary>
        [ObservableProperty]
        private bool isWrittenWorksComponentHidden;

        [ObservableProperty]
        private bool isPerformanceTasksComponentHidden;

        [ObservableProperty]
        private bool isQuarterlyAssessmentComponentHidden;

        [ObservableProperty]
        private bool isClassRecordAdditionalGradeEnabled;

        [ObservableProperty]
        private string selectedClassRecordComponent;

        [ObservableProperty]
        private string classRecordHpsHoverHintText;

        [ObservableProperty]
        private string classRecordHpsHoverHintDraft;

        [ObservableProperty]
        private bool hasUploadedNames;

        [ObservableProperty]
        private bool showUploadNamesHint;

        [ObservableProperty]
        private int visibleSubjectCount;

        [ObservableProperty]
        private bool isIntegratedSubjectPopupOpen;

        [ObservableProperty]
        private int visibleIntegratedSubSubjectCount;

        /// <summary>
        /// Each popup flag from here down backs its own bool property, so a view can bind each
        /// popup's open state on its own.
        /// </summary>
        [ObservableProperty]
        private bool isSortPopupOpen;

        [ObservableProperty]
        private bool isSettingsPopupOpen;

        [ObservableProperty]
        private bool isRemarksPopupOpen;

        [ObservableProperty]
        private bool isEditComponentPopupOpen;

        [ObservableProperty]
        private bool isEditAssessmentWeightsPopupOpen;

        [ObservableProperty]
        private bool isClassRecordGradesheetExportPopupOpen;
    }
}
