/*
 * Re-applies the class record setup from the profile while keeping the selected record's runtime
 * state, then tells the view which labels changed. It also turns the visible subject and
 * integrated sub-subject counts into per-column visibility flags and add-more flags.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.Marshalling;
using System.Security.Cryptography;
using System.Windows;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Core.Models;

namespace CyreDor.Application.ViewModels;

public partial class MainViewModel : ObservableObject
{
    public void SyncClassRecordSetupFromProfile()
    {
        // Outside class record mode the call does nothing, so no setup state is touched.
        if (!IsClassRecordMode)
        {
            return;
        }

        // The ranking store may have been saved by the advisory instance since this one read it.
        // Taking it up first keeps this instance's later saves of the store from dropping it.
        RestoreClassRankingGradeState();
        // The flag stays raised for all the sync steps, so code that checks it can tell a profile
        // sync is under way; the finally clears it even if a step throws.
        _isSyncingClassRecordSetupFromProfile = true;
        try
        {
            // Capturing runs before the entries are normalized and refreshed, and restoring runs
            // after, so the selected record's runtime state carries across the rebuilt entries
            // instead of being lost.
            CaptureClassRecordRuntimeState(SelectedClassRecordIndex);
            NormalizeClassRecordEntries();
            SyncLegacyClassRecordFields();
            RefreshConfiguredClassRecordEntries();
            RestoreClassRecordRuntimeState(SelectedClassRecordIndex);
            RefreshCurrentClassRecordStudents();
            ApplyQuarterCountToQuarterViews();
            OnPropertyChanged(nameof(ClassInfoLabel));
            OnPropertyChanged(nameof(PageSubtitle));
            OnPropertyChanged(nameof(IsClassRecordSetupPopupOpen));
        }
        finally
        {
            _isSyncingClassRecordSetupFromProfile = false;
        }
    }

    /// <summary>
    /// Each flag turns true once the count reaches that column's number; for example, a count of 5
    /// makes Subject4 and Subject5 true and Subject6 false.
    /// </summary>
    public bool Subject4Visible => VisibleSubjectCount >= 4;
    public bool Subject5Visible => VisibleSubjectCount >= 5;
    public bool Subject6Visible => VisibleSubjectCount >= 6;
    public bool Subject7Visible => VisibleSubjectCount >= 7;
    public bool Subject8Visible => VisibleSubjectCount >= 8;
    public bool Subject9Visible => VisibleSubjectCount >= 9;
    public bool Subject10Visible => VisibleSubjectCount >= 10;
    public bool Subject11Visible => VisibleSubjectCount >= 11;
    public bool Subject12Visible => VisibleSubjectCount >= 12;
    public bool Subject13Visible => VisibleSubjectCount >= 13;
    public bool Subject14Visible => VisibleSubjectCount >= 14;
    public bool Subject15Visible => VisibleSubjectCount >= 15;
    public bool Subject16Visible => VisibleSubjectCount >= 16;
    /// <summary>
    /// The threshold here is a named constant rather than a literal, so it follows whatever value
    /// that constant holds.
    /// </summary>
    public bool Subject17Visible => VisibleSubjectCount >= ClassRecordTemplatePerformanceTotalColumn;
    public bool Subject18Visible => VisibleSubjectCount >= 18;
    public bool Subject19Visible => VisibleSubjectCount >= ClassRecordTemplatePerformanceWsColumn;
    public bool Subject20Visible => VisibleSubjectCount >= MaximumSubjectCount;
    public bool IntegratedSubSubject5Visible => VisibleIntegratedSubSubjectCount >= 5;
    public bool IntegratedSubSubject6Visible => VisibleIntegratedSubSubjectCount >= 6;
    public bool IntegratedSubSubject7Visible => VisibleIntegratedSubSubjectCount >= 7;
    public bool IntegratedSubSubject8Visible => VisibleIntegratedSubSubjectCount >= 8;
    /// <summary>
    /// True only while the count is below MaximumSubjectCount.
    /// </summary>
    public bool CanAddMoreSubjects => VisibleSubjectCount < MaximumSubjectCount;
    /// <summary>
    /// The cap of 8 matches IntegratedSubSubject8Visible, the highest sub-subject flag.
    /// </summary>
    public bool CanAddMoreIntegratedSubSubjects => VisibleIntegratedSubSubjectCount < 8;
}
