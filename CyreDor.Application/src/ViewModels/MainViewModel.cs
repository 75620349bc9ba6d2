/*
 * Holds the shared state of the main view model: Excel layout constants for the class record
 * template, its summary sheet and the legacy gradesheet, private flags, counters and timers, and a
 * block of fields that the CommunityToolkit source generator turns into observable properties. The
 * class is partial because the generator emits the public properties and change notifications into
 * another part of the same class. Row and column constants for the template and summary sheets use
 * Excel's 1-based numbering. The logo anchors use 0-based column and row indices.
 */
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CyreDor.Core.Interfaces;
using CyreDor.Core.Models;
using CyreDor.Application.Collections;

namespace CyreDor.Application.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private const string DefaultClassRecordHpsHoverHintText = "Edit Label in Quick Actions";

    /// <summary>
    /// Readonly, so it can be assigned only in a constructor and then stays the same for the
    /// object's lifetime.
    /// </summary>
    private readonly IStudentRepository _repo;

    private bool _hasAttemptedAutoOpenSetupPopup = false;
    private bool _isSyncingClassRecordSetupFromProfile;
    private bool _isApplyingClassRecordComponentSettings;
    private int _classRankingLoadingVersion;
    private int _classRecordLoadingVersion;
    /// <summary>
    /// Null until a timer is assigned. A DispatcherTimer raises Tick on its dispatcher's thread, so
    /// a handler may set bound properties without marshalling.
    /// </summary>
    private DispatcherTimer? _classRecordLoadingCountdownTimer;
    private double _currentClassRecordLoadingEstimateMilliseconds;
    private bool _isClassRecordOpeningLoad;
    /// <summary>
    /// Starts at -1, a value no zero-based index can take, so the first real index is always seen
    /// as different.
    /// </summary>
    private int _lastClassRecordRuntimeIndex = -1;
    private DispatcherTimer? _classRecordStudentScoresSaveTimer;
    private BulkObservableCollection<Student>? _observedCurrentClassRecordStudents;

    /// <summary>
    /// Public const, so code in other assemblies that reads it gets the value 10 copied in at
    /// compile time.
    /// </summary>
    public const int MaximumClassRecordClasses = 10;
    /// <summary>
    /// The current layout has 32 component columns and the legacy one has 31, exactly one fewer.
    /// </summary>
    private const int ClassRecordComponentColumnCount = 32;
    private const int ClassRecordLegacyComponentColumnCount = 31;
    /// <summary>
    /// Zero-based, so index 2 is the third component.
    /// </summary>
    private const int ClassRecordQuarterlyAssessmentComponentIndex = 2;
    /// <summary>
    /// The inserted score and the TE column share index 28, and the total column sits right after
    /// them at 29.
    /// </summary>
    private const int ClassRecordQuarterlyAssessmentInsertedScoreIndex = 28;
    private const int ClassRecordQuarterlyAssessmentTeColumnIndex = 28;
    private const int ClassRecordQuarterlyAssessmentTotalColumnIndex = 29;
    private const int ClassRecordAdditionalGradeExtraIndex = 0;
    private const int WithAwardsRuleRowCount = 5;
    private const string ClassRecordTemplateFileName = "ClassRecord_E-Class_Record_Template.xlsx";
    private const string ClassRecordGradesheetTemplateFileName = "ClassRecord_Gradesheet_Template.xlsx";
    private const string ClassRecordGradesheetWorksheetName = "FINAL GRADES";
    /// <summary>
    /// Each block holds 50 learner rows (14 to 63 and 65 to 114), with row 64 left between the male
    /// and female blocks.
    /// </summary>
    private const int ClassRecordGradesheetMaleStartRow = 14;
    private const int ClassRecordGradesheetMaleEndRow = 63;
    private const int ClassRecordGradesheetFemaleStartRow = 65;
    private const int ClassRecordGradesheetFemaleEndRow = 114;
    // Excel logo command placement for the legacy FINAL GRADES sheet.
    // Left logo: Column X = A (0), Column X Offset = 247650 EMU,
    // Row Y = 1 (0), Row Y Offset = 38100 EMU,
    // Width = 752475 EMU, Height = 752475 EMU.
    // Right header logo: Column X = J (9), Column X Offset = 1133475 EMU,
    // Row Y = 1 (0), Row Y Offset = 0 EMU,
    // Width = 1314450 EMU, Height = 657225 EMU.
    private const int ClassRecordGradesheetLeftLogoColumn = 0;
    /// <summary>
    /// At 9525 EMU per pixel (96 DPI), the left logo is offset 26 px right and 4 px down within
    /// cell A1 and measures 79 by 79 px.
    /// </summary>
    private const long ClassRecordGradesheetLeftLogoColumnOffsetEmu = 247650L;
    private const int ClassRecordGradesheetLeftLogoRow = 0;
    private const long ClassRecordGradesheetLeftLogoRowOffsetEmu = 38100L;
    private const long ClassRecordGradesheetLeftLogoWidthEmu = 752475L;
    private const long ClassRecordGradesheetLeftLogoHeightEmu = 752475L;
    /// <summary>
    /// Column 9 is J in 0-based counting. The right logo is offset 119 px into that column and
    /// measures 138 by 69 px, an exact 2:1 shape.
    /// </summary>
    private const int ClassRecordGradesheetRightLogoColumn = 9;
    private const long ClassRecordGradesheetRightLogoColumnOffsetEmu = 1133475L;
    private const int ClassRecordGradesheetRightLogoRow = 0;
    private const long ClassRecordGradesheetRightLogoRowOffsetEmu = 0L;
    private const long ClassRecordGradesheetRightLogoWidthEmu = 1314450L;
    private const long ClassRecordGradesheetRightLogoHeightEmu = 657225L;
    // Excel command placement for the E-Class Record template "LEARNERS SCORES PER QUARTER" sheet.
    // Row 10: Highest Possible Score.
    // Row 11: Assessment % Weight.
    // Male learners: Excel rows 12:61.
    // Female learners: Excel rows 63:112.
    // Source input columns are capped at 10.
    // Computed columns: K:M, Q:S, W:Y.
    private const int ClassRecordTemplateHpsRow = 10;
    private const int ClassRecordTemplateAssessmentWeightRow = 11;
    /// <summary>
    /// Each block holds 50 learner rows (12 to 61 and 63 to 112), with row 62 left between them.
    /// </summary>
    private const int ClassRecordTemplateMaleStartRow = 12;
    private const int ClassRecordTemplateMaleEndRow = 61;
    private const int ClassRecordTemplateFemaleStartRow = 63;
    private const int ClassRecordTemplateFemaleEndRow = 112;
    private const int ClassRecordTemplateMaximumSourceInputColumns = 10;
    /// <summary>
    /// In 1-based numbering, 11 to 13 are K to M, 17 to 19 are Q to S and 23 to 25 are W to Y. Each
    /// component therefore has a total, PS and WS column, and the three blocks start 6 columns
    /// apart.
    /// </summary>
    private const int ClassRecordTemplateWrittenTotalColumn = 11;
    private const int ClassRecordTemplateWrittenPsColumn = 12;
    private const int ClassRecordTemplateWrittenWsColumn = 13;
    private const int ClassRecordTemplatePerformanceTotalColumn = 17;
    private const int ClassRecordTemplatePerformancePsColumn = 18;
    private const int ClassRecordTemplatePerformanceWsColumn = 19;
    private const int ClassRecordTemplateAssessmentTotalColumn = 23;
    private const int ClassRecordTemplateAssessmentPsColumn = 24;
    private const int ClassRecordTemplateAssessmentWsColumn = 25;
    private const string ClassRecordExcusedCellKeyPrefix = "CR_EXEMPT";
    // Excel summary sheet layout for the E-Class Record template "SUMMARY OF GRADES".
    // Male learners: Excel rows 13:62.
    // Female learners: Excel rows 64:113.
    private const string ClassRecordSummarySheetName = "SUMMARY OF GRADES";
    /// <summary>
    /// Each block holds 50 learner rows (13 to 62 and 64 to 113), with row 63 left between them.
    /// </summary>
    private const int ClassRecordSummaryMaleStartRow = 13;
    private const int ClassRecordSummaryMaleEndRow = 62;
    private const int ClassRecordSummaryFemaleStartRow = 64;
    private const int ClassRecordSummaryFemaleEndRow = 113;
    private const int ClassRecordSummaryNameColumn = 2;
    /// <summary>
    /// The term columns step by 4 (6, 10, 14), and the final grade, descriptor and remark columns
    /// continue the same step at 18, 22 and 26.
    /// </summary>
    private const int ClassRecordSummaryTerm1Column = 6;
    private const int ClassRecordSummaryTerm2Column = 10;
    private const int ClassRecordSummaryTerm3Column = 14;
    private const int ClassRecordSummaryFinalGradeColumn = 18;
    private const int ClassRecordSummaryDescriptorColumn = 22;
    private const int ClassRecordSummaryRemarkColumn = 26;

    public const int MaximumSubjectCount = 20;
    /// <summary>
    /// Integrated subjects start with 4 sub-subjects and can grow to at most 8, twice the starting
    /// count.
    /// </summary>
    private const int InitialIntegratedSubSubjectCount = 4;
    private const int MaximumIntegratedSubSubjectCount = 8;

    /// <summary>
    /// Each field below becomes a generated PascalCase property (selectedStudent becomes
    /// SelectedStudent). Its setter raises PropertyChanged only when the new value differs and
    /// calls the partial On...Changing and On...Changed hooks. Bindings and code should go through
    /// the property, not the field, or no notification is raised.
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
    /// <summary>
    /// Setting this flag also raises PropertyChanged for ClassRecordAdditionalGradeToggleLabel, so
    /// bindings to that label re-read it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ClassRecordAdditionalGradeToggleLabel))] private bool isClassRecordAdditionalGradeEnabled;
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
    [ObservableProperty] private ClassRecordGradesheetExportOption? selectedClassRecordGradesheetExportOption;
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
    /// Setting one of these int counters to a new number raises a change notification by itself,
    /// whether or not anything else in the view model has changed.
    /// </summary>
    [ObservableProperty] private int classRecordDescriptorRulesVersion;
    [ObservableProperty] private int classRecordTransmutationRulesVersion;
    [ObservableProperty] private int classRecordAssessmentWeightsVersion;
    [ObservableProperty] private bool isWithAwardsSetupPopupOpen;
    [ObservableProperty] private int withAwardsRulesVersion;
    [ObservableProperty] private bool isFactoryResetConfirmationVisible;
    [ObservableProperty] private bool hasConfiguredQuarterRemarks;
    [ObservableProperty] private bool hasConfiguredFinalRemarks;
    /// <summary>
    /// These counters get the same generated notification as the version fields above, so assigning
    /// a different number is enough to alert their bindings.
    /// </summary>
    [ObservableProperty] private int studentListVersion;
    [ObservableProperty] private int taggingSnapshotVersion;
    [ObservableProperty] private bool isBulkUpdatingStudents;
    [ObservableProperty] private bool isEditModeActive;
    [ObservableProperty] private bool isEditStudentPopupOpen;
    [ObservableProperty] private bool isAddStudentPopupOpen;
    [ObservableProperty] private bool isTransferredOutSelected;
    [ObservableProperty] private bool isDroppedOutSelected;
    [ObservableProperty] private bool isClassRecordUploadingNames;
    [ObservableProperty] private bool isClassRankingLoading;
    [ObservableProperty] private bool isClassRecordLoading;
    [ObservableProperty] private bool isClassAdvisoryEditMode;
    [ObservableProperty] private bool isClassAdvisoryAddStudentPopupOpen;
}
