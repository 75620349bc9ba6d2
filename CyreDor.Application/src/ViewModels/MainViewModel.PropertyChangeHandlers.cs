/*
 * Reacts to property changes on the main view model. Each method is a partial hook that the
 * CommunityToolkit.Mvvm generated setters call after a value changes. Most hooks raise change
 * notifications for computed properties that read the changed value. Several also run follow-up
 * refreshes, such as switching the active quarter view, saving and restoring per-tab class record
 * state, and reloading drafts in open popups. Some hooks assign other observable properties, which
 * re-enters the matching hook. Examples are the quarter-structure rename, the quarter-4 redirect
 * and the transferred/dropped-out exclusion. State shared across calls is kept in
 * _observedCurrentClassRecordStudents and _lastClassRecordRuntimeIndex.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using ClosedXML.Excel;
using ClosedCapExcel = ClosedXML.Excel.XLCellValue;
using System;
using System.Linq;
using System.Net.Http.Json;
using System.Text.Json;
using System.Security.Cryptography;
using System.Windows;
using CyreDor.Application.Collections;
using CyreDor.Core.Models;
using Brushes = System.Windows.Media.Brushes;

namespace CyreDor.Application.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Keeps one CollectionChanged subscription on the current student collection. The old
    /// collection is unhooked only if it is the instance recorded in
    /// _observedCurrentClassRecordStudents, so a collection this handler never subscribed to is
    /// left untouched.
    /// </summary>
    partial void OnCurrentClassRecordStudentsChanged(
        BulkObservableCollection<Student>? oldValue,
        BulkObservableCollection<Student> newValue)
    {
        if (oldValue != null && ReferenceEquals(oldValue, _observedCurrentClassRecordStudents))
        {
            oldValue.CollectionChanged -= OnCurrentClassRecordStudentsCollectionChanged;
            _observedCurrentClassRecordStudents = null;
        }

        if (newValue != null)
        {
            _observedCurrentClassRecordStudents = newValue;
            // CollectionChanged accepts duplicate subscriptions, so removing before adding keeps
            // the handler attached once even when the same instance is assigned again.
            newValue.CollectionChanged -= OnCurrentClassRecordStudentsCollectionChanged;
            newValue.CollectionChanged += OnCurrentClassRecordStudentsCollectionChanged;
        }

        // Bumped on every replacement of the collection, including a replacement with null.
        StudentListVersion++;
    }

    partial void OnSelectedQuarterIndexChanged(int value)
    {
        // Indexes 0 to 3 pick the quarter views and 4 picks the final view; any other index, for
        // example -1 or 5, falls back to Q1View.
        ActiveQuarterView = value switch
        {
            0 => Q1View,
            1 => Q2View,
            2 => Q3View,
            3 => Q4View,
            4 => FinalView,
            _ => Q1View
        };

        // Uses the same index mapping as the view; index 4 shows the fixed text "Final Grade"
        // instead of a configurable tab label.
        ActiveQuarterLabel = value switch
        {
            0 => Quarter1TabLabel,
            1 => Quarter2TabLabel,
            2 => Quarter3TabLabel,
            3 => Quarter4TabLabel,
            4 => "Final Grade",
            _ => Quarter1TabLabel
        };

        // Raised by hand so bindings re-read these computed properties after the quarter changes;
        // a new property that depends on the selected quarter would need a line here as well.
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

        // Runs after ActiveQuarterView has been reassigned, so the refresh reaches the newly
        // chosen view; the null check covers a view that has not been created.
        ActiveQuarterView?.RefreshActiveQuarterForAll();
        UpdateSortCriteriaOptions();
    }

    partial void OnSelectedClassRecordIndexChanged(int value)
    {
        // Order matters: the tab being left is captured under the previous index before the new
        // tab's state is restored, and the stored index is updated only after the restore.
        CaptureClassRecordRuntimeState(_lastClassRecordRuntimeIndex);
        RestoreClassRecordRuntimeState(value);
        SeedAdvisoryClassListIntoEmptyClassRecordTabs();
        RefreshCurrentClassRecordStudents();
        // A negative index such as -1 is stored as 0, so the next capture writes into tab 0's
        // state.
        _lastClassRecordRuntimeIndex = Math.Max(0, value);
        OnPropertyChanged(nameof(SelectedClassRecordPanelBrush));
        OnPropertyChanged(nameof(SelectedClassRecordEntry));
        OnPropertyChanged(nameof(ClassRecordHeaderContextText));
        RefreshSubjectTeacherRecordLinkCode();
        NotifyClassRecordComponentSettingsChanged();

        // Open popups reload their drafts so they show the newly selected tab's settings; closed
        // popups skip the reload.
        if (IsEditComponentPopupOpen)
        {
            LoadEditClassRecordComponentDraft();
        }

        NotifyClassRecordAssessmentWeightsChanged();

        if (IsEditAssessmentWeightsPopupOpen)
        {
            LoadEditClassRecordAssessmentWeightDraft();
        }

        // Reapplied after the component settings notification, so the header rows take the
        // percentages of the newly selected tab.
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

    partial void OnSelectedClassRecordQuarterPrefixChanged(string value)
    {
        // The ordinal check avoids a redundant assignment; when the values differ, the assignment
        // runs the display-prefix handler, which raises the header text and brush.
        if (!string.Equals(SelectedClassRecordDisplayQuarterPrefix, value, StringComparison.Ordinal))
        {
            SelectedClassRecordDisplayQuarterPrefix = value;
        }

        // Raised here even when the display prefix already matched and its handler did not run.
        OnPropertyChanged(nameof(ClassRecordHeaderContextText));

        if (IsTestResultAnalysisPopupOpen)
        {
            RefreshTestResultAnalysisTopRows();
        }
    }

    partial void OnSelectedClassRecordDisplayQuarterPrefixChanged(string value)
    {
        OnPropertyChanged(nameof(ClassRecordHeaderContextText));
        OnPropertyChanged(nameof(ClassRecordHeaderContextBrush));
    }

    partial void OnSubjectTeacherRecordLinkCodeChanged(string value)
    {
        // Both the presence flag and the button caption are computed from the link code, so both
        // change together.
        OnPropertyChanged(nameof(HasSubjectTeacherRecordLinkCode));
        OnPropertyChanged(nameof(SubjectTeacherRecordLinkCodeButtonText));
    }

    partial void OnIsSyncingSubjectTeacherRecordLinkChanged(bool value)
    {
        OnPropertyChanged(nameof(SubjectTeacherRecordOnlineSyncButtonText));
    }

    partial void OnGradeLevelChanged(string value)
    {
        OnPropertyChanged(nameof(ClassInfoLabel));
        OnPropertyChanged(nameof(PageSubtitle));
    }

    partial void OnSectionNameChanged(string value)
    {
        OnPropertyChanged(nameof(ClassInfoLabel));
        OnPropertyChanged(nameof(PageSubtitle));
    }

    partial void OnSelectedQuarterCountOptionChanged(string value)
    {
        // Assigning the corrected text re-enters this handler with the new value, which runs the
        // full refresh below. The return keeps the refresh from running twice.
        if (string.Equals(value, "Four-term Structure", StringComparison.Ordinal))
        {
            // Normalize stale in-memory state from older builds that saved
            // "Four-term Structure" as the display value.
            SelectedQuarterCountOption = "Four-quarter Structure";
            return;
        }

        // Quarter views are reconfigured first, so the notifications that follow read the new
        // quarter count.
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

        // Force-refresh derived bindings that depend on the active quarter view,
        // quarter-label helpers, and class-record header text.
        OnSelectedQuarterIndexChanged(SelectedQuarterIndex);

        // When the Quarter 4 tab is hidden while index 3 is selected, selection moves to the final
        // view at index 4. That assignment runs OnSelectedQuarterIndexChanged again, and the
        // return skips RefreshAllQuarterViews on this path.
        if (!ShowQuarter4Tab && SelectedQuarterIndex == 3)
        {
            SelectedQuarterIndex = 4;
            return;
        }

        RefreshAllQuarterViews();
    }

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

        // Entering class record mode makes sure an entry row exists, opens the first tab and fills
        // empty tabs before loading that tab's students. Leaving the mode only closes the
        // gradesheet export popup.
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

    partial void OnIsSetupPopupOpenChanged(bool value)
    {
        OnPropertyChanged(nameof(IsClassRecordSetupPopupOpen));
    }

    partial void OnIsClassRecordAdditionalGradeEnabledChanged(bool value)
    {
        OnPropertyChanged(nameof(ClassRecordAdditionalGradeToggleLabel));
    }

    partial void OnHasUploadedNamesChanged(bool value)
    {
        // The upload state is pushed into the quarter views before the edit and add-student
        // buttons are re-evaluated.
        ApplyNamesUploadStateToQuarterViews();
        OnPropertyChanged(nameof(CanShowEditButton));
        OnPropertyChanged(nameof(CanShowAddStudentButton));

        // A completed upload hides the hint; clearing the flag leaves the hint as it is.
        if (value)
        {
            ShowUploadNamesHint = false;
        }
    }

    partial void OnVisibleSubjectCountChanged(int value)
    {
        // Visibility is raised only for subject slots 4 to 20, since slots 1 to 3 have no
        // visibility property here.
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

    partial void OnVisibleIntegratedSubSubjectCountChanged(int value)
    {
        // Only sub-subject slots 5 to 8 have visibility flags raised; the count also decides
        // whether more slots can be added.
        OnPropertyChanged(nameof(IntegratedSubSubject5Visible));
        OnPropertyChanged(nameof(IntegratedSubSubject6Visible));
        OnPropertyChanged(nameof(IntegratedSubSubject7Visible));
        OnPropertyChanged(nameof(IntegratedSubSubject8Visible));
        OnPropertyChanged(nameof(CanAddMoreIntegratedSubSubjects));
    }

    partial void OnSelectedClassRecordGradesheetExportOptionChanged(ClassRecordGradesheetExportOption? value)
    {
        OnPropertyChanged(nameof(IsClassRecordGradesheetSummaryOptionSelected));

        // Only the two-subject summary option needs subject selections and a default subject name;
        // any other option, or null, only updates the selection flag.
        if (value?.IsTwoSubjectSummary == true)
        {
            EnsureClassRecordGradesheetSummarySelections();
            RefreshClassRecordGradesheetSummarySubjectNameDefault();
        }
    }

    /// <summary>
    /// The default summary subject name is recomputed whenever either chosen subject changes.
    /// </summary>
    partial void OnSelectedClassRecordGradesheetSummarySubject1Changed(ClassRecordGradesheetSubjectChoice? value)
    {
        RefreshClassRecordGradesheetSummarySubjectNameDefault();
    }

    partial void OnSelectedClassRecordGradesheetSummarySubject2Changed(ClassRecordGradesheetSubjectChoice? value)
    {
        RefreshClassRecordGradesheetSummarySubjectNameDefault();
    }

    partial void OnEditClassRecordComponent1PercentageChanged(string value)
    {
        // The parent percentage is pushed into the sub-component editor before the draft
        // notification, so anything recalculated there sees the new value.
        EditClassRecordComponent1SubComponents.ParentPercentage = value;
        NotifyEditClassRecordComponentDraftChanged();
    }

    partial void OnEditClassRecordComponent2PercentageChanged(string value)
    {
        EditClassRecordComponent2SubComponents.ParentPercentage = value;
        NotifyEditClassRecordComponentDraftChanged();
    }

    partial void OnEditClassRecordComponent3PercentageChanged(string value)
    {
        EditClassRecordComponent3SubComponents.ParentPercentage = value;
        NotifyEditClassRecordComponentDraftChanged();
    }

    partial void OnEditClassRecordComponent1SubComponentsEnabledChanged(bool value)
    {
        // Enabling sub-components seeds default rows; disabling them leaves the existing
        // sub-component values in place.
        if (value)
        {
            EditClassRecordComponent1SubComponents.SeedDefaults();
        }
    }

    partial void OnEditClassRecordComponent2SubComponentsEnabledChanged(bool value)
    {
        if (value)
        {
            EditClassRecordComponent2SubComponents.SeedDefaults();
        }
    }

    partial void OnEditClassRecordComponent3SubComponentsEnabledChanged(bool value)
    {
        if (value)
        {
            EditClassRecordComponent3SubComponents.SeedDefaults();
        }
    }

    /// <summary>
    /// Each of the three assessment weight fields triggers the same draft notification.
    /// </summary>
    partial void OnEditClassRecordAssessmentSt1PercentageChanged(string value)
    {
        NotifyEditClassRecordAssessmentWeightDraftChanged();
    }

    partial void OnEditClassRecordAssessmentSt2PercentageChanged(string value)
    {
        NotifyEditClassRecordAssessmentWeightDraftChanged();
    }

    partial void OnEditClassRecordAssessmentTePercentageChanged(string value)
    {
        NotifyEditClassRecordAssessmentWeightDraftChanged();
    }

    partial void OnFactoryResetConfirmationTextChanged(string value)
    {
        // The confirm action is re-evaluated on every keystroke of the confirmation text.
        OnPropertyChanged(nameof(CanConfirmFactoryReset));
    }

    partial void OnSelectedSortCriterionChanged(string value)
    {
        // The sort preview is rebuilt whenever either the criterion or the order changes.
        RefreshSortPreview();
    }

    partial void OnSelectedSortOrderChanged(string value)
    {
        RefreshSortPreview();
    }

    partial void OnSelectedThemeOptionChanged(string value)
    {
        // The event passes the raw option string to subscribers; with no subscriber the call is
        // skipped.
        ThemeChanged?.Invoke(value);
        OnPropertyChanged(nameof(SettingsCloseButtonLabel));
    }

    partial void OnSelectedGeneralAverageDisplayOptionChanged(string value)
    {
        // The option is applied before the views are refreshed, so they redraw using it.
        ApplyGeneralAverageDisplayOption();
        RefreshAllQuarterViews();
    }

    partial void OnVisibleRemarksRuleCountChanged(int value)
    {
        // Rule rows 1 and 2 have no visibility flag here; only rows 3 to 8 do.
        OnPropertyChanged(nameof(RemarksRule3Visible));
        OnPropertyChanged(nameof(RemarksRule4Visible));
        OnPropertyChanged(nameof(RemarksRule5Visible));
        OnPropertyChanged(nameof(RemarksRule6Visible));
        OnPropertyChanged(nameof(RemarksRule7Visible));
        OnPropertyChanged(nameof(RemarksRule8Visible));
        OnPropertyChanged(nameof(CanAddMoreRemarksRules));
    }

    partial void OnIsEditModeActiveChanged(bool value)
    {
        // The quarter views take the new edit mode before the button label is re-read.
        ApplyEditModeToQuarterViews();
        OnPropertyChanged(nameof(EditButtonLabel));
    }

    partial void OnIsTransferredOutSelectedChanged(bool value)
    {
        // Transferred-out and dropped-out are kept mutually exclusive. Clearing the other flag
        // re-enters its handler with false, which does nothing, so the two handlers do not loop.
        if (value)
        {
            IsDroppedOutSelected = false;
        }
    }

    partial void OnIsDroppedOutSelectedChanged(bool value)
    {
        if (value)
        {
            IsTransferredOutSelected = false;
        }
    }

    partial void OnIsClassRecordUploadingNamesChanged(bool value)
    {
        OnPropertyChanged(nameof(IsUploadingNames));
    }

    partial void OnIsClassAdvisoryEditModeChanged(bool value)
    {
        OnPropertyChanged(nameof(ClassAdvisoryEditButtonLabel));
        OnPropertyChanged(nameof(CanUseClassAdvisorySecondaryActions));

        // Leaving edit mode clears the selection on every advisory row, so no selection carries
        // into the next edit session.
        if (!value)
        {
            foreach (ClassAdvisoryStudentRow row in AdvisoryStudentRows)
            {
                row.IsSelected = false;
            }
        }
    }
}
