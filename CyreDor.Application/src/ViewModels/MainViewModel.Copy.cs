/*
 * Holds the constants and state fields of the main view model that the other parts of this partial
 * class share. The constants fix the cell layout of the Excel templates: the class record
 * template, the summary sheet and the final-grades gradesheet. They give the row bands for male
 * and female learners, the component columns, and where the logos are placed in EMU. The
 * `[ObservableProperty]` fields drive popup visibility, selection, loading flags and version
 * counters. The CommunityToolkit source generator turns each one into a public property that
 * raises PropertyChanged.
 */
using CyreDor.Application.Collections;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Core.Interfaces;
using CyreDor.Core.Models;
using CyreDor.Application.Utilities;
using System.CodeDom.Compiler;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Mail;
using System.Runtime;
using System.Text.Json;
using System.Windows;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.Win32;
using IoPath = System.IO.Path;
using OpenXmlText = DocumentFormat.OpenXml.Wordprocessing.Text;
using WpfApp3Thickness = System.Windows.Thickness;
using Windows.Graphics.Printing;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using WinRT.Interop;

namespace CyreDor.Application.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        // Cap to 10 classes
        public const int MaximumClassRecordClasses = 10;
        /// <summary>
        /// Number of rows in the with-awards rule set.
        /// </summary>
        private const int WithAwardsRuleRowCount = 5;
        private const string DefaultClassRecordHpsHoverHintText = "Edit Label in Quick Actions";
        private const string ClassRecordTemplateFileName = "ClassRecord_E-Class_Record_Template.xlsx";
        private const string ClassRecordGradesheetTemplateFileName = "ClassRecord_Gradesheet_Template.xlsx";
        private const string ClassRecordGradesheetWorksheetName = "FINAL GRADES";
        /// <summary>
        /// Male gradesheet band runs from row 14 to row 63, which is 50 rows. The female band
        /// starts at 65, so row 64 is left between the two bands.
        /// </summary>
        private const int ClassRecordGradesheetMaleStartRow = 14;
        private const int ClassRecordGradesheetMaleEndRow = 63;
        /// <summary>
        /// Female band from 65 to 114 is also 50 rows, the same capacity as the male band.
        /// </summary>
        private const int ClassRecordGradesheetFemaleStartRow = 65;
        private const int ClassRecordGradesheetFemaleEndRow = 114;
        private const int ClassRecordGradesheetLeftLogoColumn = 0;
        /// <summary>
        /// Offsets and sizes use EMU, where 9525 EMU is one pixel at 96 DPI. So this offset is 26
        /// px, and the left logo is 79 by 79 px (752475 / 9525).
        /// </summary>
        private const long ClassRecordGradesheetLeftLogoColumnOffsetEmu = 247650;
        private const int ClassRecordGradesheetLeftLogoRow = 0;
        private const long ClassRecordGradesheetLeftLogoRowOffsetEmu = 38100;
        private const long ClassRecordGradesheetLeftLogoWidthEmu = 752475;
        private const long ClassRecordGradesheetLeftLogoHeightEmu = 752475;
        /// <summary>
        /// The right logo sits at column index 9 with a 119 px horizontal offset. It is 138 by 69
        /// px, a 2:1 shape, unlike the square left logo.
        /// </summary>
        private const int ClassRecordGradesheetRightLogoColumn = 9;
        private const long ClassRecordGradesheetRightLogoColumnOffsetEmu = 1133475;
        private const int ClassRecordGradesheetRightLogoRow = 0;
        private const long ClassRecordGradesheetRightLogoRowOffsetEmu = 0;
        private const long ClassRecordGradesheetRightLogoWidthEmu = 1314450;
        private const long ClassRecordGradesheetRightLogoHeightEmu = 657225;
        /// <summary>
        /// In the class record template, row 10 holds the highest possible scores and row 11 holds
        /// the assessment weights. Learner rows begin right after, at 12.
        /// </summary>
        private const int ClassRecordTemplateHpsRow = 10;
        private const int ClassRecordTemplateAssessmentWeightRow = 11;
        /// <summary>
        /// Male rows 12 to 61 and female rows 63 to 112 each hold 50 learners, with row 62 between
        /// them. These bands are two rows above the gradesheet bands.
        /// </summary>
        private const int ClassRecordTemplateMaleStartRow = 12;
        private const int ClassRecordTemplateMaleEndRow = 61;
        private const int ClassRecordTemplateFemaleStartRow = 63;
        private const int ClassRecordTemplateFemaleEndRow = 112;
        /// <summary>
        /// Prefix for the keys that mark excused cells.
        /// </summary>
        private const string ClassRecordExcusedCellKeyPrefix = "CR_EXEMPT";
        private const string ClassRecordSummarySheetName = "SUMMARY OF GRADES";
        /// <summary>
        /// The summary sheet uses the same 50-row bands (13 to 62 and 64 to 113), one row below the
        /// template bands.
        /// </summary>
        private const int ClassRecordSummaryMaleStartRow = 13;
        private const int ClassRecordSummaryMaleEndRow = 62;
        private const int ClassRecordSummaryFemaleStartRow = 64;
        private const int ClassRecordSummaryFemaleEndRow = 113;
        private const int ClassRecordSummaryNameColumn = 2;
        /// <summary>
        /// Term, final grade, descriptor and remark columns are spaced four apart: 6, 10, 14, 18,
        /// 22, 26.
        /// </summary>
        private const int ClassRecordSummaryTerm1Column = 6;
        private const int ClassRecordSummaryTerm2Column = 10;
        private const int ClassRecordSummaryTerm3Column = 14;
        private const int ClassRecordSummaryFinalGradeColumn = 18;
        private const int ClassRecordSummaryDescriptorColumn = 22;
        private const int ClassRecordSummaryRemarkColumn = 26;
        /// <summary>
        /// Integrated subjects start with 4 sub-subjects and allow at most 8.
        /// </summary>
        private const int InitialIntegratedSubSubjectCount = 4;
        private const int MaximumIntegratedSubSubjectCount = 8;
        public const int MaximumSubjectCount = 20;

        /// <summary>
        /// Readonly, so the repository reference cannot be replaced after construction.
        /// </summary>
        private readonly IStudentRepository _repo;
        private bool _hasAttemptedAutoOpenSetupPopup;
        /// <summary>
        /// Plain bool fields rather than observable ones, so changing them raises no
        /// PropertyChanged.
        /// </summary>
        private bool _isSyncingClassRecordSetupFromProfile;
        private bool _isApplyingClassRecordComponentSettings;
        /// <summary>
        /// Counters kept apart from the observable IsClassRankingLoading and IsClassRecordLoading
        /// flags; changing them notifies nothing.
        /// </summary>
        private int _classRankingLoadingVersion;
        private int _classRecordLoadingVersion;

        /// <summary>
        /// The generator also emits partial OnSelectedStudentChanging/OnSelectedStudentChanged
        /// hooks that other parts of the class can implement.
        /// </summary>
        [ObservableProperty] private Student? selectedStudent;
        [ObservableProperty] private int selectedQuarterIndex;
        [ObservableProperty] private int selectedClassRecordIndex;
        [ObservableProperty] private bool isSyncingSubjectTeacherRecordLink;
        [ObservableProperty] private QuarterViewModel? activeQuarterView;
        [ObservableProperty] private bool isSetupPopupOpen;
        [ObservableProperty] private bool shouldPromptMaximizeAfterSetup;
        [ObservableProperty] private bool isWrittenWorksComponentHidden;
        [ObservableProperty] private bool isPerformanceTasksComponentHidden;
        [ObservableProperty] private bool isQuarterlyAssessmentComponentHidden;
        [ObservableProperty] private bool isClassRecordAdditionalGradeEnabled;
        /// <summary>
        /// Index 2 among the class record components.
        /// </summary>
        private const int ClassRecordQuarterlyAssessmentComponentIndex = 2;
        /// <summary>
        /// Up to 10 source input columns come before the written total at column 11. Each component
        /// then has a total/PS/WS triple, and each triple starts six columns after the previous one
        /// (11, 17, 23).
        /// </summary>
        private const int ClassRecordTemplateMaximumSourceInputColumns = 10;
        private const int ClassRecordTemplateWrittenTotalColumn = 11;
        private const int ClassRecordTemplateWrittenPsColumn = 12;
        private const int ClassRecordTemplateWrittenWsColumn = 13;
        private const int ClassRecordTemplatePerformanceTotalColumn = 17;
        private const int ClassRecordTemplatePerformancePsColumn = 18;
        private const int ClassRecordTemplatePerformanceWsColumn = 19;
        private const int ClassRecordTemplateAssessmentTotalColumn = 23;
        private const int ClassRecordTemplateAssessmentPsColumn = 24;
        private const int ClassRecordTemplateAssessmentWsColumn = 25;
        [ObservableProperty] private bool hasUploadedNames;
        [ObservableProperty] private bool showUploadNamesHint;
        [ObservableProperty] private bool isIntegratedSubjectPopupOpen;
        [ObservableProperty] private bool isSortPopupOpen;
        [ObservableProperty] private bool isSettingsPopupOpen;
        [ObservableProperty] private bool isRemarksPopupOpen;
        [ObservableProperty] private bool isEditComponentPopupOpen;
        [ObservableProperty] private bool isEditAssessmentWeightsPopupOpen;
        [ObservableProperty] private bool isClassRecordGradesheetExportPopupOpen;
        [ObservableProperty] private bool isExportingClassRecordGradesheets;
        [ObservableProperty] private ClassRecordGradesheetExportOption selectedClassRecordGradesheetExportOption;
        [ObservableProperty] private ClassRecordGradesheetSubjectChoice? selectedClassRecordGradesheetSummarySubject1;
        [ObservableProperty] private ClassRecordGradesheetSubjectChoice? selectedClassRecordGradesheetSummarySubject2;
        [ObservableProperty] private bool editClassRecordComponent1SubComponentsEnabled;
        [ObservableProperty] private bool editClassRecordComponent2SubComponentsEnabled;
        [ObservableProperty] private bool editClassRecordComponent3SubComponentsEnabled;
        [ObservableProperty] private bool isEditDescriptorPopupOpen;
        [ObservableProperty] private bool isTransmutationTablePopupOpen;
        [ObservableProperty] private bool isEditHpsHintPopupOpen;
        [ObservableProperty] private bool isTestResultAnalysisPopupOpen;
        [ObservableProperty] private bool isSubjectTeacherRecordLinkCodesPopupOpen;
        /// <summary>
        /// Bindable version counters. Setting a new value raises PropertyChanged, so bindings that
        /// depend on the version re-evaluate even when the underlying rules object is unchanged.
        /// </summary>
        [ObservableProperty] private int classRecordDescriptorRulesVersion;
        [ObservableProperty] private int classRecordTransmutationRulesVersion;
        [ObservableProperty] private int classRecordAssessmentWeightsVersion;
        [ObservableProperty] private bool isWithAwardsSetupPopupOpen;
        [ObservableProperty] private int withAwardsRulesVersion;
        [ObservableProperty] private bool isFactoryResetConfirmationVisible;
        [ObservableProperty] private bool hasConfiguredQuarterRemarks;
        [ObservableProperty] private bool hasConfiguredFinalRemarks;
        [ObservableProperty] private int studentListVersion;
        [ObservableProperty] private int taggingSnapshotVersion;
        [ObservableProperty] private bool isBulkUpdatingStudents;
        /// <summary>
        /// The BulkObservableCollection of the current class record's students that is being
        /// observed. It is non-null by declaration but not initialized here.
        /// </summary>
        private CyreDor.Application.Collections.BulkObservableCollection<CyreDor.Core.Models.Student>
            _observedCurrentClassRecordStudents;

        // Edit-mode / add-student state
        [ObservableProperty] private bool isEditModeActive;
        /// <summary>
        /// Separate open flags for the edit-student and add-student popups. They are independent
        /// booleans, so more than one can be true at once.
        /// </summary>
        [ObservableProperty] private bool isEditStudentPopupOpen;
        [ObservableProperty] private bool isAddStudentPopupOpen;
        [ObservableProperty] private bool isTransferredOutSelected;
        [ObservableProperty] private bool isDroppedOutSelected;
        [ObservableProperty] private bool isClassRecordUploadingNames;
        [ObservableProperty] private bool isClassRankingLoading;
        [ObservableProperty] private bool isClassRecordLoading;
        [ObservableProperty] private bool isClassAdvisoryEditMode;
        [ObservableProperty] private bool isClassAdvisoryAddStudentPopupOpen;

        /// <summary>
        /// Null until a timer is assigned. A DispatcherTimer raises Tick on the UI dispatcher
        /// thread.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer? _classRecordStudentScoresSaveTimer;

        private int _lastClassRecordRuntimeIndex;

        /// <summary>
        /// The current layout has 32 component columns and the legacy layout has 31, a difference
        /// of one.
        /// </summary>
        private const int ClassRecordComponentColumnCount = 32;
        private const int ClassRecordLegacyComponentColumnCount = 31;
        /// <summary>
        /// The inserted quarterly assessment score shares index 28 with the TE column, and the
        /// total follows at 29.
        /// </summary>
        private const int ClassRecordQuarterlyAssessmentInsertedScoreIndex = 28;
        private const int ClassRecordQuarterlyAssessmentTeColumnIndex = 28;
        private const int ClassRecordQuarterlyAssessmentTotalColumnIndex = 29;
        /// <summary>
        /// Index 0 among the extra values used for the additional grade.
        /// </summary>
        private const int ClassRecordAdditionalGradeExtraIndex = 0;
    }
}
