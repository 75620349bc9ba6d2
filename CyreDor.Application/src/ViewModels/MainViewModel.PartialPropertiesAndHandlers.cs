/*
 * Declares the toolkit-generated observable properties of the main view model and the change hooks
 * that react to them. Each hook tells the UI to re-read the computed properties that depend on the
 * changed value, and some hooks also do extra work. That work includes moving the
 * CollectionChanged subscription to a new student list, switching the active quarter view and
 * label, and saving one class record's runtime state before loading another's. It also includes
 * replacing a legacy term-structure option and keeping paired flags mutually exclusive. The hooks
 * share state with the rest of the class through _observedCurrentClassRecordStudents,
 * _lastClassRecordRuntimeIndex and the IsSwitchingClassRecord flag, which stays true while a class
 * record switch runs.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Application.Collections;
using CyreDor.Core.Models;
using CyreDor.Application.DialogWindows;
using CyreDor.Application.ExportWindows;
using CyreDor.Application.Services;
using Microsoft.Win32;
namespace CyreDor.Application.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// The toolkit generates a public Subject12TeacherName property from this field that raises
    /// change notifications when set; the fields for subjects 13 to 20 below follow the same
    /// pattern.
    /// </summary>
    [ObservableProperty]
    private string subject12TeacherName;

    [ObservableProperty]
    private string subject13TeacherName;

    [ObservableProperty]
    private string subject14TeacherName;

    [ObservableProperty]
    private string subject15TeacherName;

    [ObservableProperty]
    private string subject16TeacherName;

    [ObservableProperty]
    private string subject17TeacherName;

    [ObservableProperty]
    private string subject18TeacherName;

    [ObservableProperty]
    private string subject19TeacherName;

    [ObservableProperty]
    private string subject20TeacherName;

    /// <summary>
    /// StudentCountSummary is raised only when a different collection instance is assigned; adds
    /// and removes inside the list reach the view model through the CollectionChanged subscription
    /// made in the hook below.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StudentCountSummary))]
    public partial BulkObservableCollection<Student> CurrentClassRecordStudents { get; set; }

    /// <summary>
    /// Moves the single CollectionChanged subscription from the old student list to the new one, so
    /// at most the current list feeds OnCurrentClassRecordStudentsCollectionChanged.
    /// </summary>
    partial void OnCurrentClassRecordStudentsChanged(
        BulkObservableCollection<Student> oldValue,
        BulkObservableCollection<Student> newValue)
    {
        // ReferenceEquals detaches only if the old list is the exact instance being observed; a
        // list that was never recorded in _observedCurrentClassRecordStudents is left untouched.
        if (oldValue != null && ReferenceEquals(oldValue, _observedCurrentClassRecordStudents))
        {
            oldValue.CollectionChanged -= OnCurrentClassRecordStudentsCollectionChanged;
            _observedCurrentClassRecordStudents = null;
        }

        if (newValue != null)
        {
            _observedCurrentClassRecordStudents = newValue;
            // Removing before adding keeps the attach idempotent: if this instance was already
            // subscribed, the handler still ends up attached exactly once.
            newValue.CollectionChanged -= OnCurrentClassRecordStudentsCollectionChanged;
            newValue.CollectionChanged += OnCurrentClassRecordStudentsCollectionChanged;
        }

        // The counter advances on every swap, including a swap to null, so anything keyed on
        // StudentListVersion sees a new list.
        StudentListVersion++;
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(ActiveQuarterView),
        nameof(ClassInfoLabel),
        nameof(ShowImportActions),
        nameof(ShowFinalSummaryAction),
        nameof(QuickActionsDescription),
        nameof(ActiveQuarterHeaderBrush),
        nameof(ActiveQuarterActionBrush),
        nameof(ShowEditGradeControls),
        nameof(CanClearSelectedQuarterData),
        nameof(SelectedQuarterDataLabel),
        nameof(CanShowSortButton),
        nameof(CanShowEditRemarksButton),
        nameof(IsEditingFinalRemarks),
        nameof(HasConfiguredRemarksForActiveContext),
        nameof(RemarksEditorTitle),
        nameof(RemarksEditorDescription),
        nameof(SettingsRemarksTitle),
        nameof(SettingsRemarksDescription),
        nameof(ShowFinalGradeDisplaySettings))]
    public partial int SelectedQuarterIndex { get; set; }

    /// <summary>
    /// Maps tab index 0–3 to the four quarter views and 4 to the final view; any other index falls
    /// back to quarter 1. For example, 4 gives FinalView with label "Final Grade", while -1 or 7
    /// gives Q1View and Quarter1TabLabel. The quarter-count hook also calls this directly to remap
    /// when the index itself has not changed.
    /// </summary>
    partial void OnSelectedQuarterIndexChanged(int value)
    {
        ActiveQuarterView = value switch
        {
            0 => Q1View,
            1 => Q2View,
            2 => Q3View,
            3 => Q4View,
            4 => FinalView,
            _ => Q1View
        };

        ActiveQuarterLabel = value switch
        {
            0 => Quarter1TabLabel,
            1 => Quarter2TabLabel,
            2 => Quarter3TabLabel,
            3 => Quarter4TabLabel,
            4 => "Final Grade",
            _ => Quarter1TabLabel
        };

        // These are raised after ActiveQuarterView and ActiveQuarterLabel are assigned, so
        // dependent getters read the new view and label.
        OnPropertyChanged(nameof(ClassInfoLabel));
        OnPropertyChanged(nameof(ShowImportActions));
        OnPropertyChanged(nameof(ShowFinalSummaryAction));
        OnPropertyChanged(nameof(QuickActionsDescription));
        OnPropertyChanged(nameof(ActiveQuarterHeaderBrush));
        OnPropertyChanged(nameof(ActiveQuarterActionBrush));
        OnPropertyChanged(nameof(ShowEditGradeControls));
        OnPropertyChanged(nameof(CanClearSelectedQuarterData));
        OnPropertyChanged(nameof(SelectedQuarterDataLabel));
        OnPropertyChanged(nameof(CanShowSortButton));
        OnPropertyChanged(nameof(CanShowEditRemarksButton));
        OnPropertyChanged(nameof(IsEditingFinalRemarks));
        OnPropertyChanged(nameof(HasConfiguredRemarksForActiveContext));
        OnPropertyChanged(nameof(RemarksEditorTitle));
        OnPropertyChanged(nameof(RemarksEditorDescription));
        OnPropertyChanged(nameof(SettingsRemarksTitle));
        OnPropertyChanged(nameof(SettingsRemarksDescription));
        OnPropertyChanged(nameof(ShowFinalGradeDisplaySettings));

        // The new view may be null, hence the null-conditional call; the sort criteria list is
        // rebuilt after the view has refreshed.
        ActiveQuarterView?.RefreshActiveQuarterForAll();
        UpdateSortCriteriaOptions();
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(SelectedClassRecordPanelBrush),
        nameof(SelectedClassRecordEntry),
        nameof(ClassRecordHeaderContextText))]
    public partial int SelectedClassRecordIndex { get; set; }

    /// <summary>
    /// Saves the runtime state of the tab being left and then loads the state of the tab being
    /// entered. IsSwitchingClassRecord stays true for the whole sequence, and the finally block
    /// clears it even if a step throws.
    /// </summary>
    partial void OnSelectedClassRecordIndexChanged(int value)
    {
        IsSwitchingClassRecord = true;
        try
        {
            // Capture must run before restore; if the order were swapped, the incoming tab's state
            // would overwrite the outgoing tab's state before it was saved.
            CaptureClassRecordRuntimeState(_lastClassRecordRuntimeIndex);
            RestoreClassRecordRuntimeState(value);
            SeedAdvisoryClassListIntoEmptyClassRecordTabs();

            RefreshCurrentClassRecordStudents();
            // Negative indexes, such as -1 when no tab is selected, are clamped to 0, so the next
            // switch saves its state into tab 0. The restore call above still receives the raw
            // value.
            _lastClassRecordRuntimeIndex = Math.Max(0, value);
            OnPropertyChanged(nameof(SelectedClassRecordPanelBrush));
            OnPropertyChanged(nameof(SelectedClassRecordEntry));
            OnPropertyChanged(nameof(ClassRecordHeaderContextText));
            RefreshSubjectTeacherRecordLinkCode();
            NotifyClassRecordComponentSettingsChanged();
            // Open editors are reloaded so they show the newly selected record's drafts; closed
            // editors keep their drafts until they are opened again.
            if (IsEditComponentPopupOpen)
            {
                LoadEditClassRecordComponentDraft();
            }

            NotifyClassRecordAssessmentWeightsChanged();
            if (IsEditAssessmentWeightsPopupOpen)
            {
                LoadEditClassRecordAssessmentWeightDraft();
            }

            // Header rows pick up the new record's component percentages after the component and
            // weight notifications above.
            ApplyClassRecordComponentPercentagesToHeaderRows();
            if (IsTestResultAnalysisPopupOpen)
            {
                RefreshTestResultAnalysisTopRows();
            }

            if (IsClassRecordGradesheetExportPopupOpen)
            {
                RefreshClassRecordGradesheetExportOptions();
            }
        }
        finally
        {
            IsSwitchingClassRecord = false;
        }
    }

    [ObservableProperty]
    public partial string SelectedClassRecordQuarterPrefix { get; set; }

    /// <summary>
    /// The display prefix follows the chosen prefix, using ordinal comparison; it has its own
    /// property and handler, so it can also be set separately.
    /// </summary>
    partial void OnSelectedClassRecordQuarterPrefixChanged(string value)
    {
        if (!string.Equals(SelectedClassRecordDisplayQuarterPrefix, value, StringComparison.Ordinal))
        {
            SelectedClassRecordDisplayQuarterPrefix = value;
        }

        OnPropertyChanged(nameof(ClassRecordHeaderContextText));
        // The analysis popup's top rows depend on the quarter prefix, so they are rebuilt only
        // while that popup is open.
        if (IsTestResultAnalysisPopupOpen)
        {
            RefreshTestResultAnalysisTopRows();
        }
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ClassRecordHeaderContextText), nameof(ClassRecordHeaderContextBrush))]
    public partial string SelectedClassRecordDisplayQuarterPrefix { get; set; }

    /// <summary>
    /// Raises the two header properties named in the attribute again.
    /// </summary>
    partial void OnSelectedClassRecordDisplayQuarterPrefixChanged(string value)
    {
        OnPropertyChanged(nameof(ClassRecordHeaderContextText));
        OnPropertyChanged(nameof(ClassRecordHeaderContextBrush));
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(HasSubjectTeacherRecordLinkCode),
        nameof(SubjectTeacherRecordLinkCodeButtonText))]
    public partial string SubjectTeacherRecordLinkCode { get; set; }

    /// <summary>
    /// Both the presence flag and the button caption derive from the link code.
    /// </summary>
    partial void OnSubjectTeacherRecordLinkCodeChanged(string value)
    {
        OnPropertyChanged(nameof(HasSubjectTeacherRecordLinkCode));
        OnPropertyChanged(nameof(SubjectTeacherRecordLinkCodeButtonText));
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SubjectTeacherRecordOnlineSyncButtonText))]
    public partial bool IsSyncingSubjectTeacherRecordLink { get; set; }

    /// <summary>
    /// The sync button's caption changes while a link sync is in progress.
    /// </summary>
    partial void OnIsSyncingSubjectTeacherRecordLinkChanged(bool value)
    {
        OnPropertyChanged(nameof(SubjectTeacherRecordOnlineSyncButtonText));
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ClassInfoLabel))]
    [NotifyPropertyChangedFor(nameof(PageSubtitle))]
    public partial string GradeLevel { get; set; }

    /// <summary>
    /// The class label and page subtitle both include the grade level; the section name hook below
    /// does the same for the section.
    /// </summary>
    partial void OnGradeLevelChanged(string value)
    {
        OnPropertyChanged(nameof(ClassInfoLabel));
        OnPropertyChanged(nameof(PageSubtitle));
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ClassInfoLabel))]
    [NotifyPropertyChangedFor(nameof(PageSubtitle))]
    public partial string SectionName { get; set; }

    partial void OnSectionNameChanged(string value)
    {
        OnPropertyChanged(nameof(ClassInfoLabel));
        OnPropertyChanged(nameof(PageSubtitle));
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(IsTrimesterSystem),
        nameof(ShowQuarter4Tab),
        nameof(ConfiguredQuarterCount),
        nameof(AcademicPeriodName),
        nameof(AcademicPeriodNameLower),
        nameof(AcademicPeriodPluralNameLower),
        nameof(AcademicPeriodRangeLabel),
        nameof(ClassRecordTermSelectorLabel),
        nameof(ClassRecordTransmutationDescription),
        nameof(SettingsDescription),
        nameof(DeleteSubjectDescription),
        nameof(EditSelectedStudentsDescription),
        nameof(Quarter1TabLabel),
        nameof(Quarter2TabLabel),
        nameof(Quarter3TabLabel),
        nameof(Quarter4TabLabel),
        nameof(ClassRecordTermOptions),
        nameof(ClassRecordFinalGradeHeader),
        nameof(ClassRecordHeaderContextText),
        nameof(QuickActionsDescription),
        nameof(SelectedQuarterDataLabel),
        nameof(RemarksEditorTitle),
        nameof(RemarksEditorDescription),
        nameof(SettingsRemarksTitle),
        nameof(SettingsRemarksDescription))]
    public partial string SelectedQuarterCountOption { get; set; }

    /// <summary>
    /// Changing the term structure relabels the quarters, resizes the quarter views and may move
    /// the selection off a tab that no longer exists.
    /// </summary>
    partial void OnSelectedQuarterCountOptionChanged(string value)
    {
        // The legacy option "Four-term Structure" is rewritten to "Four-quarter Structure". That
        // assignment re-enters this hook with the new value, which runs the full update once, and
        // the return stops the outer call from running it a second time.
        if (string.Equals(value, "Four-term Structure", StringComparison.Ordinal))
        {
            SelectedQuarterCountOption = "Four-quarter Structure";
            return;
        }

        // Quarter views are resized before any label notifications are raised, so getters such as
        // ShowQuarter4Tab read the updated structure.
        ApplyQuarterCountToQuarterViews();
        OnPropertyChanged(nameof(IsTrimesterSystem));
        OnPropertyChanged(nameof(ShowQuarter4Tab));
        OnPropertyChanged(nameof(ConfiguredQuarterCount));
        OnPropertyChanged(nameof(AcademicPeriodName));
        OnPropertyChanged(nameof(AcademicPeriodNameLower));
        OnPropertyChanged(nameof(AcademicPeriodPluralNameLower));
        OnPropertyChanged(nameof(AcademicPeriodRangeLabel));
        OnPropertyChanged(nameof(ClassRecordTermSelectorLabel));
        OnPropertyChanged(nameof(ClassRecordTransmutationDescription));
        OnPropertyChanged(nameof(SettingsDescription));
        OnPropertyChanged(nameof(DeleteSubjectDescription));
        OnPropertyChanged(nameof(EditSelectedStudentsDescription));
        OnPropertyChanged(nameof(Quarter1TabLabel));
        OnPropertyChanged(nameof(Quarter2TabLabel));
        OnPropertyChanged(nameof(Quarter3TabLabel));
        OnPropertyChanged(nameof(Quarter4TabLabel));
        OnPropertyChanged(nameof(ClassRecordTermOptions));
        OnPropertyChanged(nameof(ClassRecordFinalGradeHeader));
        OnPropertyChanged(nameof(ClassRecordHeaderContextText));
        OnPropertyChanged(nameof(QuickActionsDescription));
        OnPropertyChanged(nameof(SelectedQuarterDataLabel));
        OnPropertyChanged(nameof(RemarksEditorTitle));
        OnPropertyChanged(nameof(RemarksEditorDescription));
        OnPropertyChanged(nameof(SettingsRemarksTitle));
        OnPropertyChanged(nameof(SettingsRemarksDescription));
        // Called directly because SelectedQuarterIndex has not changed, so its setter would not
        // fire; this remaps the active view and label to the new tab labels.
        OnSelectedQuarterIndexChanged(SelectedQuarterIndex);

        // If quarter 4 is now hidden while it is selected (index 3), the selection moves to the
        // final tab (4), and that setter runs the quarter hook itself. Otherwise every view is
        // refreshed here; the first branch does not call RefreshAllQuarterViews.
        if (!ShowQuarter4Tab && SelectedQuarterIndex == 3)
        {
            SelectedQuarterIndex = 4;
        }
        else
        {
            RefreshAllQuarterViews();
        }
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(IsClassRecordMode),
        nameof(IsClassRankingMode),
        nameof(SelectedClassRecordPanelBrush),
        nameof(SetupPopupTitle),
        nameof(SetupPopupDescription),
        nameof(IsClassRecordSetupPopupOpen),
        nameof(HasClassRecordEntries),
        nameof(HasConfiguredClassRecordEntries),
        nameof(CanAddMoreClasses),
        nameof(ClassRecordHeaderContextText))]
    public partial string PageTitle { get; set; }

    /// <summary>
    /// Page-mode flags are derived from the title, so all of them are raised before
    /// IsClassRecordMode is read below.
    /// </summary>
    partial void OnPageTitleChanged(string value)
    {
        OnPropertyChanged(nameof(IsClassRecordMode));
        OnPropertyChanged(nameof(IsClassRankingMode));
        OnPropertyChanged(nameof(SetupPopupTitle));
        OnPropertyChanged(nameof(SetupPopupDescription));
        OnPropertyChanged(nameof(IsClassRecordSetupPopupOpen));
        OnPropertyChanged(nameof(HasClassRecordEntries));
        OnPropertyChanged(nameof(HasConfiguredClassRecordEntries));
        OnPropertyChanged(nameof(CanAddMoreClasses));
        OnPropertyChanged(nameof(ClassRecordHeaderContextText));

        // Entering class record mode makes sure an entry row exists before the first tab is
        // selected. Empty tabs are seeded with the advisory list before the student list and link
        // code are refreshed. Leaving the mode closes the gradesheet export popup.
        if (IsClassRecordMode)
        {
            EnsureClassRecordEntryRow();
            SelectFirstClassRecordTabOnPageOpen();
            SeedAdvisoryClassListIntoEmptyClassRecordTabs();
            RefreshCurrentClassRecordStudents();
            RefreshSubjectTeacherRecordLinkCode();
        }
        else
        {
            IsClassRecordGradesheetExportPopupOpen = false;
        }
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsClassRecordSetupPopupOpen))]
    public partial bool IsSetupPopupOpen { get; set; }

    /// <summary>
    /// The class-record-specific popup flag depends on the general setup popup flag.
    /// </summary>
    partial void OnIsSetupPopupOpenChanged(bool value)
    {
        OnPropertyChanged(nameof(IsClassRecordSetupPopupOpen));
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ClassRecordAdditionalGradeToggleLabel))]
    public partial bool IsClassRecordAdditionalGradeEnabled { get; set; }

    /// <summary>
    /// The toggle caption reflects whether the additional grade is enabled.
    /// </summary>
    partial void OnIsClassRecordAdditionalGradeEnabledChanged(bool value)
    {
        OnPropertyChanged(nameof(ClassRecordAdditionalGradeToggleLabel));
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(CanShowEditButton),
        nameof(CanShowAddStudentButton))]
    public partial bool HasUploadedNames { get; set; }

    /// <summary>
    /// The upload state is pushed into every quarter view first. A true value hides the upload
    /// hint, and a false value leaves the hint as it was.
    /// </summary>
    partial void OnHasUploadedNamesChanged(bool value)
    {
        ApplyNamesUploadStateToQuarterViews();
        OnPropertyChanged(nameof(CanShowEditButton));
        OnPropertyChanged(nameof(CanShowAddStudentButton));

        if (value)
        {
            ShowUploadNamesHint = false;
        }
    }

    /// <summary>
    /// Only subjects 4 to 20 have visibility flags tied to this count; subjects 1 to 3 are not in
    /// the list.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(Subject4Visible),
        nameof(Subject5Visible),
        nameof(Subject6Visible),
        nameof(Subject7Visible),
        nameof(Subject8Visible),
        nameof(Subject9Visible),
        nameof(Subject10Visible),
        nameof(Subject11Visible),
        nameof(Subject12Visible),
        nameof(Subject13Visible),
        nameof(Subject14Visible),
        nameof(Subject15Visible),
        nameof(Subject16Visible),
        nameof(Subject17Visible),
        nameof(Subject18Visible),
        nameof(Subject19Visible),
        nameof(Subject20Visible),
        nameof(CanAddMoreSubjects))]
    public partial int VisibleSubjectCount { get; set; }

    /// <summary>
    /// Raises each per-subject visibility flag and the add-more flag after the count changes.
    /// </summary>
    partial void OnVisibleSubjectCountChanged(int value)
    {
        OnPropertyChanged(nameof(Subject4Visible));
        OnPropertyChanged(nameof(Subject5Visible));
        OnPropertyChanged(nameof(Subject6Visible));
        OnPropertyChanged(nameof(Subject7Visible));
        OnPropertyChanged(nameof(Subject8Visible));
        OnPropertyChanged(nameof(Subject9Visible));
        OnPropertyChanged(nameof(Subject10Visible));
        OnPropertyChanged(nameof(Subject11Visible));
        OnPropertyChanged(nameof(Subject12Visible));
        OnPropertyChanged(nameof(Subject13Visible));
        OnPropertyChanged(nameof(Subject14Visible));
        OnPropertyChanged(nameof(Subject15Visible));
        OnPropertyChanged(nameof(Subject16Visible));
        OnPropertyChanged(nameof(Subject17Visible));
        OnPropertyChanged(nameof(Subject18Visible));
        OnPropertyChanged(nameof(Subject19Visible));
        OnPropertyChanged(nameof(Subject20Visible));
        OnPropertyChanged(nameof(CanAddMoreSubjects));
    }

    /// <summary>
    /// Only integrated sub-subjects 5 to 8 depend on this count.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(IntegratedSubSubject5Visible),
        nameof(IntegratedSubSubject6Visible),
        nameof(IntegratedSubSubject7Visible),
        nameof(IntegratedSubSubject8Visible),
        nameof(CanAddMoreIntegratedSubSubjects))]
    public partial int VisibleIntegratedSubSubjectCount { get; set; }

    partial void OnVisibleIntegratedSubSubjectCountChanged(int value)
    {
        OnPropertyChanged(nameof(IntegratedSubSubject5Visible));
        OnPropertyChanged(nameof(IntegratedSubSubject6Visible));
        OnPropertyChanged(nameof(IntegratedSubSubject7Visible));
        OnPropertyChanged(nameof(IntegratedSubSubject8Visible));
        OnPropertyChanged(nameof(CanAddMoreIntegratedSubSubjects));
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(IsClassRecordGradesheetSummaryOptionSelected))]
    public partial ClassRecordGradesheetExportOption SelectedClassRecordGradesheetExportOption { get; set; }

    /// <summary>
    /// A null option counts as not a two-subject summary, because of the comparison with true.
    /// Choosing the summary first makes sure both subject selections are filled and then recomputes
    /// the default subject name.
    /// </summary>
    partial void OnSelectedClassRecordGradesheetExportOptionChanged(
        ClassRecordGradesheetExportOption value)
    {
        OnPropertyChanged(nameof(IsClassRecordGradesheetSummaryOptionSelected));

        if (value?.IsTwoSubjectSummary == true)
        {
            EnsureClassRecordGradesheetSummarySelections();
            RefreshClassRecordGradesheetSummarySubjectNameDefault();
        }
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanConfirmClassRecordGradesheetExport))]
    public partial ClassRecordGradesheetSubjectChoice SelectedClassRecordGradesheetSummarySubject1 { get; set; }

    /// <summary>
    /// The default summary subject name depends on both selected subjects, so a change to either
    /// one recomputes it.
    /// </summary>
    partial void OnSelectedClassRecordGradesheetSummarySubject1Changed(
        ClassRecordGradesheetSubjectChoice value)
    {
        RefreshClassRecordGradesheetSummarySubjectNameDefault();
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanConfirmClassRecordGradesheetExport))]
    public partial ClassRecordGradesheetSubjectChoice SelectedClassRecordGradesheetSummarySubject2 { get; set; }

    partial void OnSelectedClassRecordGradesheetSummarySubject2Changed(
        ClassRecordGradesheetSubjectChoice value)
    {
        RefreshClassRecordGradesheetSummarySubjectNameDefault();
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EditClassRecordComponent1PercentageTotal))]
    [NotifyPropertyChangedFor(nameof(EditClassRecordComponentPercentageValidationText))]
    [NotifyPropertyChangedFor(nameof(EditClassRecordComponentPercentageBorderBrush))]
    [NotifyPropertyChangedFor(nameof(CanSaveEditClassRecordComponentSettings))]
    public partial string EditClassRecordComponent1Percentage { get; set; }

    /// <summary>
    /// The new parent percentage is forwarded to component 1's sub-component collection before the
    /// draft-changed notification, so validation sees the updated parent value. Components 2 and 3
    /// below follow the same order.
    /// </summary>
    partial void OnEditClassRecordComponent1PercentageChanged(string value)
    {
        EditClassRecordComponent1SubComponents.ParentPercentage = value;
        NotifyEditClassRecordComponentDraftChanged();
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EditClassRecordComponent2PercentageTotal))]
    [NotifyPropertyChangedFor(nameof(EditClassRecordComponentPercentageValidationText))]
    [NotifyPropertyChangedFor(nameof(EditClassRecordComponentPercentageBorderBrush))]
    [NotifyPropertyChangedFor(nameof(CanSaveEditClassRecordComponentSettings))]
    public partial string EditClassRecordComponent2Percentage { get; set; }

    partial void OnEditClassRecordComponent2PercentageChanged(string value)
    {
        EditClassRecordComponent2SubComponents.ParentPercentage = value;
        NotifyEditClassRecordComponentDraftChanged();
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EditClassRecordComponent3PercentageTotal))]
    [NotifyPropertyChangedFor(nameof(EditClassRecordComponentPercentageValidationText))]
    [NotifyPropertyChangedFor(nameof(EditClassRecordComponentPercentageBorderBrush))]
    [NotifyPropertyChangedFor(nameof(CanSaveEditClassRecordComponentSettings))]
    public partial string EditClassRecordComponent3Percentage { get; set; }

    partial void OnEditClassRecordComponent3PercentageChanged(string value)
    {
        EditClassRecordComponent3SubComponents.ParentPercentage = value;
        NotifyEditClassRecordComponentDraftChanged();
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(EditClassRecordComponent1PercentageTotal),
        nameof(EditClassRecordComponentPercentageValidationText),
        nameof(EditClassRecordComponentPercentageBorderBrush),
        nameof(CanSaveEditClassRecordComponentSettings))]
    public partial bool EditClassRecordComponent1SubComponentsEnabled { get; set; }

    /// <summary>
    /// Enabling sub-components seeds default entries; disabling them leaves the existing entries in
    /// place.
    /// </summary>
    partial void OnEditClassRecordComponent1SubComponentsEnabledChanged(bool value)
    {
        if (value)
        {
            EditClassRecordComponent1SubComponents.SeedDefaults();
        }
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(EditClassRecordComponent2PercentageTotal),
        nameof(EditClassRecordComponentPercentageValidationText),
        nameof(EditClassRecordComponentPercentageBorderBrush),
        nameof(CanSaveEditClassRecordComponentSettings))]
    public partial bool EditClassRecordComponent2SubComponentsEnabled { get; set; }

    /// <summary>
    /// Same rule as component 1: enabling seeds default entries, and disabling keeps what is there.
    /// </summary>
    partial void OnEditClassRecordComponent2SubComponentsEnabledChanged(bool value)
    {
        if (value)
        {
            EditClassRecordComponent2SubComponents.SeedDefaults();
        }
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(EditClassRecordComponent3PercentageTotal),
        nameof(EditClassRecordComponentPercentageValidationText),
        nameof(EditClassRecordComponentPercentageBorderBrush),
        nameof(CanSaveEditClassRecordComponentSettings))]
    public partial bool EditClassRecordComponent3SubComponentsEnabled { get; set; }

    /// <summary>
    /// Same rule for component 3.
    /// </summary>
    partial void OnEditClassRecordComponent3SubComponentsEnabledChanged(bool value)
    {
        if (value)
        {
            EditClassRecordComponent3SubComponents.SeedDefaults();
        }
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(EditClassRecordAssessmentToTotal),
        nameof(EditClassRecordAssessmentWeightValidationText),
        nameof(EditClassRecordAssessmentWeightBorderBrush),
        nameof(CanSaveEditClassRecordAssessmentWeights))]
    public partial string EditClassRecordAssessmentSt1Percentage { get; set; }

    /// <summary>
    /// Every assessment weight edit runs the shared weight-draft notification, which also covers
    /// the two weights below.
    /// </summary>
    partial void OnEditClassRecordAssessmentSt1PercentageChanged(string value)
    {
        NotifyEditClassRecordAssessmentWeightDraftChanged();
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(EditClassRecordAssessmentToTotal),
        nameof(EditClassRecordAssessmentWeightValidationText),
        nameof(EditClassRecordAssessmentWeightBorderBrush),
        nameof(CanSaveEditClassRecordAssessmentWeights))]
    public partial string EditClassRecordAssessmentSt2Percentage { get; set; }

    partial void OnEditClassRecordAssessmentSt2PercentageChanged(string value)
    {
        NotifyEditClassRecordAssessmentWeightDraftChanged();
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(EditClassRecordAssessmentToTotal),
        nameof(EditClassRecordAssessmentWeightValidationText),
        nameof(EditClassRecordAssessmentWeightBorderBrush),
        nameof(CanSaveEditClassRecordAssessmentWeights))]
    public partial string EditClassRecordAssessmentTePercentage { get; set; }

    partial void OnEditClassRecordAssessmentTePercentageChanged(string value)
    {
        NotifyEditClassRecordAssessmentWeightDraftChanged();
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(CanConfirmFactoryReset))]
    public partial string FactoryResetConfirmationText { get; set; }

    /// <summary>
    /// Whether a factory reset can be confirmed depends on the typed confirmation text.
    /// </summary>
    partial void OnFactoryResetConfirmationTextChanged(string value)
    {
        OnPropertyChanged(nameof(CanConfirmFactoryReset));
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(SelectedSortCriterionPreview),
        nameof(SelectedSortOrderPreview),
        nameof(StudentListPreview))]
    public partial string SelectedSortCriterion { get; set; }

    /// <summary>
    /// Changing the criterion rebuilds the sorted preview shown to the user; the order hook below
    /// does the same.
    /// </summary>
    partial void OnSelectedSortCriterionChanged(string value)
    {
        RefreshSortPreview();
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(AscendingOrderPreviewBrush),
        nameof(DescendingOrderPreviewBrush),
        nameof(SelectedSortOrderPreview),
        nameof(StudentListPreview))]
    public partial string SelectedSortOrder { get; set; }

    partial void OnSelectedSortOrderChanged(string value)
    {
        RefreshSortPreview();
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SettingsCloseButtonLabel))]
    public partial string SelectedThemeOption { get; set; }

    /// <summary>
    /// The raw option string is passed to ThemeChanged subscribers; if there are none, the
    /// null-conditional call does nothing.
    /// </summary>
    partial void OnSelectedThemeOptionChanged(string value)
    {
        ThemeChanged?.Invoke(value);
        OnPropertyChanged(nameof(SettingsCloseButtonLabel));
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(ShowGradesFromModeRow))]
    public partial string SelectedGeneralAverageDisplayOption { get; set; }

    /// <summary>
    /// The display option is applied first, so the refresh that follows renders every quarter view
    /// with it.
    /// </summary>
    partial void OnSelectedGeneralAverageDisplayOptionChanged(string value)
    {
        ApplyGeneralAverageDisplayOption();
        RefreshAllQuarterViews();
    }

    /// <summary>
    /// Only rules 3 to 8 have visibility flags tied to this count.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(RemarksRule3Visible),
        nameof(RemarksRule4Visible),
        nameof(RemarksRule5Visible),
        nameof(RemarksRule6Visible),
        nameof(RemarksRule7Visible),
        nameof(RemarksRule8Visible),
        nameof(CanAddMoreRemarksRules))]
    public partial int VisibleRemarksRuleCount { get; set; }

    partial void OnVisibleRemarksRuleCountChanged(int value)
    {
        OnPropertyChanged(nameof(RemarksRule3Visible));
        OnPropertyChanged(nameof(RemarksRule4Visible));
        OnPropertyChanged(nameof(RemarksRule5Visible));
        OnPropertyChanged(nameof(RemarksRule6Visible));
        OnPropertyChanged(nameof(RemarksRule7Visible));
        OnPropertyChanged(nameof(RemarksRule8Visible));
        OnPropertyChanged(nameof(CanAddMoreRemarksRules));
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EditButtonLabel))]
    public partial bool IsEditModeActive { get; set; }

    /// <summary>
    /// The edit state is pushed into all quarter views before the button label is refreshed.
    /// </summary>
    partial void OnIsEditModeActiveChanged(bool value)
    {
        ApplyEditModeToQuarterViews();
        OnPropertyChanged(nameof(EditButtonLabel));
    }

    [ObservableProperty]
    public partial bool IsTransferredOutSelected { get; set; }

    /// <summary>
    /// Setting this flag clears the dropped-out flag. Setting it false changes nothing, so both
    /// flags can be false but never both true. The clear does not loop, because the other hook
    /// ignores false.
    /// </summary>
    partial void OnIsTransferredOutSelectedChanged(bool value)
    {
        if (value)
        {
            IsDroppedOutSelected = false;
        }
    }

    [ObservableProperty]
    public partial bool IsDroppedOutSelected { get; set; }

    /// <summary>
    /// Mirror of the transferred-out hook: setting this flag true clears the other one.
    /// </summary>
    partial void OnIsDroppedOutSelectedChanged(bool value)
    {
        if (value)
        {
            IsTransferredOutSelected = false;
        }
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsUploadingNames))]
    public partial bool IsClassRecordUploadingNames { get; set; }

    /// <summary>
    /// IsUploadingNames depends on the class record upload flag.
    /// </summary>
    partial void OnIsClassRecordUploadingNamesChanged(bool value)
    {
        OnPropertyChanged(nameof(IsUploadingNames));
    }

[ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ClassAdvisoryEditButtonLabel), nameof(CanUseClassAdvisorySecondaryActions))]
    public partial bool IsClassAdvisoryEditMode { get; set; }

    /// <summary>
    /// Leaving advisory edit mode clears the selection on every advisory row, so no selection
    /// carries over into the next edit session.
    /// </summary>
    partial void OnIsClassAdvisoryEditModeChanged(bool value)
    {
        OnPropertyChanged(nameof(ClassAdvisoryEditButtonLabel));
        OnPropertyChanged(nameof(CanUseClassAdvisorySecondaryActions));

        if (!value)
        {
            foreach (ClassAdvisoryStudentRow student in AdvisoryStudentRows)
            {
                student.IsSelected = false;
            }
        }
    }
}
