/*
 * Holds the MainViewModel's editable state for class ranking, the class record, remarks rules,
 * subject and teacher names, integrated subjects and advisory rows, together with the constructor
 * that wires it all up. Most fields carry [ObservableProperty], from which the CommunityToolkit
 * source generator makes public properties that raise change notifications. The constructor hands
 * one Students collection to all five quarter views and points the callbacks of Q1 to Q4 back at
 * this model. It then pushes configuration into the views and refreshes them. Outside the designer
 * it also loads the per-user stores and runs LoadCommand.
 */
using CyreDor.Core.Models;
using CyreDor.Core.Interfaces;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows;
using CyreDor.Application.Collections;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using ClosedXML.Excel;
using CyreDor.Application.Services;
using CyreDor.Application.Utilities;
using DocXWord = DocumentFormat.OpenXml.Wordprocessing;

namespace CyreDor.Application.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Both loading deadlines start at DateTime.MinValue, which is earlier than any real UTC time,
    /// so any comparison against the current time finds them already passed until something assigns
    /// a later value.
    /// </summary>
    private DateTime _classRankingLoadingVisibleUntilUtc = DateTime.MinValue;
    private DateTime _classRecordLoadingVisibleUntilUtc = DateTime.MinValue;
    private string _lastAutoClassRecordGradesheetSummarySubjectName = string.Empty;

    /// <summary>
    /// Each view is tagged with its own Quarter string. The constructor gives all five views the
    /// same Students instance, so student data is shared across the tabs rather than held per view.
    /// </summary>
    public QuarterViewModel Q1View { get; } = new() { Quarter = "Q1" };
    public QuarterViewModel Q2View { get; } = new() { Quarter = "Q2" };
    public QuarterViewModel Q3View { get; } = new() { Quarter = "Q3" };
    public QuarterViewModel Q4View { get; } = new() { Quarter = "Q4" };
    public QuarterViewModel FinalView { get; } = new() { Quarter = "Final" };

    /// <summary>
    /// The constructor subscribes to CollectionChanged on the instance created here, and that same
    /// instance is the one handed to every quarter view.
    /// </summary>
    [ObservableProperty]
    private BulkObservableCollection<Student> students = new();

    [ObservableProperty]
    private BulkObservableCollection<Student> currentClassRecordStudents = new();

    /// <summary>
    /// Both quarter prefixes start at "Q1", matching the Q1View that the constructor makes the
    /// active view.
    /// </summary>
    [ObservableProperty]
    private string selectedClassRecordQuarterPrefix = "Q1";

    [ObservableProperty]
    private string selectedClassRecordDisplayQuarterPrefix = "Q1";

    [ObservableProperty]
    private string subjectTeacherRecordLinkCode = string.Empty;

    [ObservableProperty]
    private string subjectTeacherRecordLinkStatus = "Generate a link code to share this subject teacher record with a class adviser.";

    [ObservableProperty]
    private string activeQuarterLabel = "Term 1";

    [ObservableProperty]
    private string gradeLevel = string.Empty;

    [ObservableProperty]
    private string sectionName = string.Empty;

    /// <summary>
    /// The default must match an entry of QuarterCountOptions exactly. Here it is the first entry,
    /// which the constructor applies to the views through ApplyQuarterCountToQuarterViews.
    /// </summary>
    [ObservableProperty]
    private string selectedQuarterCountOption = "Trimester System";

    [ObservableProperty]
    private string pageTitle = "Class Ranking";

    /// <summary>
    /// The default equals the first entry of ClassRecordComponentOptions, so a list bound to those
    /// options finds a match.
    /// </summary>
    [ObservableProperty]
    private string selectedClassRecordComponent = "Written/ Oral Works";

    [ObservableProperty]
    private string classRecordHpsHoverHintText = "Edit Label in Quick Actions";

    [ObservableProperty]
    private string classRecordHpsHoverHintDraft = "Edit Label in Quick Actions";

    /// <summary>
    /// Starts at 3, while twenty subject-name slots and twenty teacher-name slots are declared
    /// below.
    /// </summary>
    [ObservableProperty]
    private int visibleSubjectCount = 3;

    /// <summary>
    /// Starts at 4, while eight integrated sub-subject name slots are declared below.
    /// </summary>
    [ObservableProperty]
    private int visibleIntegratedSubSubjectCount = 4;

    [ObservableProperty]
    private string classRecordGradesheetSummarySubjectName = string.Empty;

    public ObservableCollection<SortPreviewRow> SortPreviewRows { get; } = new();

    [ObservableProperty]
    private string editClassRecordComponent1Name = "Written/ Oral Works";

    [ObservableProperty]
    private string editClassRecordComponent2Name = "Product/ Performance Tasks";

    [ObservableProperty]
    private string editClassRecordComponent3Name = "Summative Tests and Term Examinations";

    /// <summary>
    /// The percentages are stored as text, not numbers. The defaults 30, 50 and 20 add up to 100.
    /// </summary>
    [ObservableProperty]
    private string editClassRecordComponent1Percentage = "30";

    [ObservableProperty]
    private string editClassRecordComponent2Percentage = "50";

    [ObservableProperty]
    private string editClassRecordComponent3Percentage = "20";

    public ClassRecordSubComponentEditor EditClassRecordComponent1SubComponents { get; } = new ClassRecordSubComponentEditor(10);
    public ClassRecordSubComponentEditor EditClassRecordComponent2SubComponents { get; } = new ClassRecordSubComponentEditor(10);
    public ClassRecordSubComponentEditor EditClassRecordComponent3SubComponents { get; } = new(3);
    public ObservableCollection<ClassRecordComponentTargetChoice> EditClassRecordComponentTargets { get; } = new();

    /// <summary>
    /// The St1, St2 and Te defaults of 30, 30 and 40 also add up to 100.
    /// </summary>
    [ObservableProperty]
    private string editClassRecordAssessmentSt1Percentage = "30";

    [ObservableProperty]
    private string editClassRecordAssessmentSt2Percentage = "30";

    [ObservableProperty]
    private string editClassRecordAssessmentTePercentage = "40";

    public ObservableCollection<ClassAdvisoryStudentRow> AdvisoryStudentRows { get; } = new();
    public ObservableCollection<ClassAdvisoryStudentRow> AdvisoryMaleStudentRows { get; } = new();
    public ObservableCollection<ClassAdvisoryStudentRow> AdvisoryFemaleStudentRows { get; } = new();
    public ObservableCollection<string> EditGradeCriteriaOptions { get; } = new();
    public ObservableCollection<string> SelectedEditStudentNames { get; } = new();
    public ObservableCollection<string> DeletableSubjectOptions { get; } = new();
    /// <summary>
    /// The "Male" defaults used for the edit, new-student and advisory gender fields are the first
    /// entry of this list.
    /// </summary>
    public IReadOnlyList<string> StudentGenderOptions { get; } = new[] { "Male", "Female" };

    [ObservableProperty]
    private string factoryResetConfirmationText = string.Empty;
    [ObservableProperty]
    private string selectedSubjectToDelete = string.Empty;
    /// <summary>
    /// "Final Grade" must appear in SortCriteriaOptions, which starts empty and is filled by
    /// UpdateSortCriteriaOptions during construction. "Descending" is the first entry of the fixed
    /// SortOrderOptions.
    /// </summary>
    [ObservableProperty]
    private string selectedSortCriterion = "Final Grade";
    [ObservableProperty]
    private string selectedSortOrder = "Descending";
    /// <summary>
    /// The default is one of the two ThemeOptions entries.
    /// </summary>
    [ObservableProperty]
    private string selectedThemeOption = "Dark Mode";
    /// <summary>
    /// The default is the first GeneralAverageDisplayOptions entry, and
    /// ApplyGeneralAverageDisplayOption runs on it in the constructor.
    /// </summary>
    [ObservableProperty]
    private string selectedGeneralAverageDisplayOption = "Whole Number";

    /// <summary>
    /// There are eight fixed remarks-rule slots, each holding a label, a minimum grade and a
    /// maximum grade as text. All of them start empty, independent of the default rule lists
    /// created for _quarterRemarksRules and _finalRemarksRules.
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
    [ObservableProperty]
    private string remarksRule8MaxGrade = string.Empty;
    /// <summary>
    /// Starts at 2 of the eight remarks-rule slots declared above.
    /// </summary>
    [ObservableProperty]
    private int visibleRemarksRuleCount = 2;
    [ObservableProperty]
    private string editStudentName = string.Empty;
    [ObservableProperty]
    private string selectedEditStudentGender = "Male";
    [ObservableProperty]
    private string newStudentName = string.Empty;
    [ObservableProperty]
    private string selectedNewStudentGender = "Male";
    [ObservableProperty]
    private string selectedEditGradeCriterion = string.Empty;
    [ObservableProperty]
    private string editGradeValue = string.Empty;
    [ObservableProperty]
    private string classAdvisoryNewLastName = string.Empty;
    [ObservableProperty]
    private string classAdvisoryNewFirstName = string.Empty;
    [ObservableProperty]
    private string classAdvisoryNewMiddleInitial = string.Empty;
    [ObservableProperty]
    private string classAdvisoryNewGender = "Male";

    /// <summary>
    /// These stay private and are separate from the public SelectedEditStudentNames string list.
    /// </summary>
    private readonly List<Student> _selectedEditStudents = new();
    /// <summary>
    /// Student collections are keyed by an int index, which also keys the snapshots in
    /// _classRecordRuntimeSnapshots and is the first part of the composite keys below.
    /// </summary>
    private readonly Dictionary<int, BulkObservableCollection<Student>> _classRecordStudentsByIndex = new();
    /// <summary>
    /// The key pairs an index with a title. A null value can be stored, and that is distinct from
    /// the key being absent.
    /// </summary>
    private readonly Dictionary<(int Index, string Title), double?> _classRecordAdditionalGrades = new();
    /// <summary>
    /// A hover label is identified by index, component name and slot position together, so equal
    /// slot numbers under different components stay separate.
    /// </summary>
    private readonly Dictionary<(int Index, string Component, int SlotIndex), string> _classRecordHpsHoverLabels = new();
    private readonly List<TaggingStatusDefinitionInfo> _taggingStatusDefinitions = new();
    /// <summary>
    /// Student names are compared case-insensitively, so "Ana" and "ANA" share one selection set.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _taggingSelectionsByStudentName = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Both stores start as fresh instances and are replaced by the per-user loads in the
    /// constructor only outside the designer. At design time these empty defaults stay in place.
    /// </summary>
    private ClassRankingStore _classRankingStore = new();
    private SubjectTeacherRecordCodeStore _subjectTeacherRecordCodeStore = new();

    [ObservableProperty]
    private string integratedMainSubjectName = string.Empty;

    /// <summary>
    /// The integrated subject starts out counted in the final grade.
    /// </summary>
    [ObservableProperty]
    private bool integratedSubjectIsIncludedInFinalGrade = true;

    [ObservableProperty]
    private string integratedSubSubject1Name = string.Empty;

    [ObservableProperty]
    private string integratedSubSubject2Name = string.Empty;

    [ObservableProperty]
    private string integratedSubSubject3Name = string.Empty;

    [ObservableProperty]
    private string integratedSubSubject4Name = string.Empty;

    [ObservableProperty]
    private string integratedSubSubject5Name = string.Empty;

    [ObservableProperty]
    private string integratedSubSubject6Name = string.Empty;

    [ObservableProperty]
    private string integratedSubSubject7Name = string.Empty;

    [ObservableProperty]
    private string integratedSubSubject8Name = string.Empty;

    /// <summary>
    /// There are twenty subject-name slots, each paired with a teacher-name slot of the same number
    /// further down.
    /// </summary>
    [ObservableProperty]
    private string subject1Name = string.Empty;

    [ObservableProperty]
    private string subject2Name = string.Empty;

    [ObservableProperty]
    private string subject3Name = string.Empty;

    [ObservableProperty]
    private string subject4Name = string.Empty;

    [ObservableProperty]
    private string subject5Name = string.Empty;

    [ObservableProperty]
    private string subject6Name = string.Empty;

    [ObservableProperty]
    private string subject7Name = string.Empty;

    [ObservableProperty]
    private string subject8Name = string.Empty;

    [ObservableProperty]
    private string subject9Name = string.Empty;

    [ObservableProperty]
    private string subject10Name = string.Empty;

    [ObservableProperty]
    private string subject11Name = string.Empty;

    [ObservableProperty]
    private string subject12Name = string.Empty;

    [ObservableProperty]
    private string subject13Name = string.Empty;

    [ObservableProperty]
    private string subject14Name = string.Empty;

    [ObservableProperty]
    private string subject15Name = string.Empty;

    [ObservableProperty]
    private string subject16Name = string.Empty;

    [ObservableProperty]
    private string subject17Name = string.Empty;

    [ObservableProperty]
    private string subject18Name = string.Empty;

    [ObservableProperty]
    private string subject19Name = string.Empty;

    [ObservableProperty]
    private string subject20Name = string.Empty;

    [ObservableProperty]
    private string subject1TeacherName = string.Empty;

    [ObservableProperty]
    private string subject2TeacherName = string.Empty;

    [ObservableProperty]
    private string subject3TeacherName = string.Empty;

    [ObservableProperty]
    private string subject4TeacherName = string.Empty;

    [ObservableProperty]
    private string subject5TeacherName = string.Empty;

    [ObservableProperty]
    private string subject6TeacherName = string.Empty;

    [ObservableProperty]
    private string subject7TeacherName = string.Empty;

    [ObservableProperty]
    private string subject8TeacherName = string.Empty;

    [ObservableProperty]
    private string subject9TeacherName = string.Empty;

    [ObservableProperty]
    private string subject10TeacherName = string.Empty;

    [ObservableProperty]
    private string subject11TeacherName = string.Empty;

    [ObservableProperty]
    private string subject12TeacherName = string.Empty;

    [ObservableProperty]
    private string subject13TeacherName = string.Empty;

    [ObservableProperty]
    private string subject14TeacherName = string.Empty;

    [ObservableProperty]
    private string subject15TeacherName = string.Empty;

    [ObservableProperty]
    private string subject16TeacherName = string.Empty;

    [ObservableProperty]
    private string subject17TeacherName = string.Empty;

    [ObservableProperty]
    private string subject18TeacherName = string.Empty;

    [ObservableProperty]
    private string subject19TeacherName = string.Empty;

    [ObservableProperty]
    private string subject20TeacherName = string.Empty;

    /// <summary>
    /// ClassRecordEntries has a CollectionChanged handler attached in the constructor, while
    /// ConfiguredClassRecordEntries has none in the constructor.
    /// </summary>
    public ObservableCollection<ClassRecordEntry> ClassRecordEntries { get; } = new();
    public ObservableCollection<ClassRecordEntry> ConfiguredClassRecordEntries { get; } = new();
    public ObservableCollection<ClassRecordItemAnalysisResult> ClassRecordItemAnalysisResults { get; } = new();
    /// <summary>
    /// The live descriptor, transmutation, test-analysis and award lists are seeded from their
    /// CreateDefault factories. The matching editor collections start empty.
    /// </summary>
    public ObservableCollection<ClassRecordDescriptorRule> ClassRecordDescriptorRules { get; } = CreateDefaultClassRecordDescriptorRules();
    public ObservableCollection<ClassRecordDescriptorRule> ClassRecordDescriptorEditorRules { get; } = new();
    public ObservableCollection<ClassRecordTransmutationRule> ClassRecordTransmutationRules { get; } = CreateDefaultClassRecordTransmutationRules();
    public ObservableCollection<ClassRecordTransmutationRule> ClassRecordTransmutationEditorRules { get; } = new();
    public ObservableCollection<ClassRecordHpsLabelEditorItem> ClassRecordHpsLabelEditorItems { get; } = new();
    public ObservableCollection<ClassRecordGradesheetExportOption> ClassRecordGradesheetExportOptions { get; } = new();
    public ObservableCollection<ClassRecordGradesheetSubjectChoice> ClassRecordGradesheetSummarySubjectChoices { get; } = new();
    public ObservableCollection<SubjectTeacherRecordLinkCodeRow> SubjectTeacherRecordLinkCodeRows { get; } = new();
    public ObservableCollection<TestResultAnalysisSection> TestResultAnalysisSections { get; } = CreateDefaultTestResultAnalysisSections();
    /// <summary>
    /// Eight colour names can be offered for descriptor rules.
    /// </summary>
    public IReadOnlyList<string> ClassRecordDescriptorColorOptions { get; } = new[]
    {
        "Green",
        "Blue",
        "Red",
        "Orange",
        "Gold",
        "Teal",
        "Purple",
        "Magenta"
    };
    public ObservableCollection<AwardDescriptorRule> WithAwardsRules { get; } = CreateDefaultWithAwardsRules();
    public ObservableCollection<AwardDescriptorRule> WithAwardsEditorRules { get; } = new();
    /// <summary>
    /// Each of the four quarters gets a header-extra row, a graded row and male and female group
    /// rows, each from its own factory call. No such rows are declared for FinalView.
    /// </summary>
    public ObservableCollection<double?> Q1HeaderExtra { get; } = CreateClassRecordSupplementRow();
    public ObservableCollection<double?> Q2HeaderExtra { get; } = CreateClassRecordSupplementRow();
    public ObservableCollection<double?> Q3HeaderExtra { get; } = CreateClassRecordSupplementRow();
    public ObservableCollection<double?> Q4HeaderExtra { get; } = CreateClassRecordSupplementRow();
    public ObservableCollection<double?> Q1GradedRow { get; } = CreateClassRecordGradedRow();
    public ObservableCollection<double?> Q2GradedRow { get; } = CreateClassRecordGradedRow();
    public ObservableCollection<double?> Q3GradedRow { get; } = CreateClassRecordGradedRow();
    public ObservableCollection<double?> Q4GradedRow { get; } = CreateClassRecordGradedRow();
    public ObservableCollection<double?> Q1MaleGroupRow { get; } = CreateClassRecordSupplementRow();
    public ObservableCollection<double?> Q1FemaleGroupRow { get; } = CreateClassRecordSupplementRow();
    public ObservableCollection<double?> Q2MaleGroupRow { get; } = CreateClassRecordSupplementRow();
    public ObservableCollection<double?> Q2FemaleGroupRow { get; } = CreateClassRecordSupplementRow();
    public ObservableCollection<double?> Q3MaleGroupRow { get; } = CreateClassRecordSupplementRow();
    public ObservableCollection<double?> Q3FemaleGroupRow { get; } = CreateClassRecordSupplementRow();
    public ObservableCollection<double?> Q4MaleGroupRow { get; } = CreateClassRecordSupplementRow();
    public ObservableCollection<double?> Q4FemaleGroupRow { get; } = CreateClassRecordSupplementRow();
    /// <summary>
    /// Snapshots share the int index used by _classRecordStudentsByIndex.
    /// </summary>
    private readonly Dictionary<int, ClassRecordRuntimeSnapshot> _classRecordRuntimeSnapshots = new();
    /// <summary>
    /// Holds the same three names in the same order as ClassRecordComponentOptions and the
    /// component name defaults above.
    /// </summary>
    public IReadOnlyList<string> ClassRecordComponentNameSuggestions { get; } = new[]
    {
        "Written/ Oral Works",
        "Product/ Performance Tasks",
        "Summative Tests and Term Examinations"
    };
    public IReadOnlyList<string> QuarterCountOptions { get; } = new[]
    {
        "Trimester System",
        "Four-quarter Structure"
    };
    public IReadOnlyList<string> ClassRecordComponentOptions { get; } = new[]
    {
        "Written/ Oral Works",
        "Product/ Performance Tasks",
        "Summative Tests and Term Examinations"
    };
    /// <summary>
    /// Enumerable.Range(1, 12) yields 1 through 12, giving the strings "1" to "12".
    /// </summary>
    public IReadOnlyList<string> GradeOptions { get; } = Enumerable.Range(1, 12).Select(number => number.ToString()).ToList();
    public IReadOnlyList<string> ThemeOptions { get; } = new[] { "Light Mode", "Dark Mode" };
    public IReadOnlyList<string> GeneralAverageDisplayOptions { get; } = new[]
    {
        "Whole Number",
        "Up to Two Decimal Points"
    };
    /// <summary>
    /// This list is mutable, unlike the other option lists, and is filled by
    /// UpdateSortCriteriaOptions in the constructor.
    /// </summary>
    public ObservableCollection<string> SortCriteriaOptions { get; } = new();
    public IReadOnlyList<string> SortOrderOptions { get; } = new[] { "Descending", "Ascending" };

    /// <summary>
    /// Quarter and final remarks use separate default rule lists.
    /// </summary>
    private readonly List<RemarksRangeDefinition> _quarterRemarksRules = CreateDefaultQuarterRemarksRules();
    private readonly List<RemarksRangeDefinition> _finalRemarksRules = CreateDefaultFinalRemarksRules();

    public IReadOnlyList<string> SubjectSuggestions { get; } = new[]
    {
        "Mathematics",
        "English",
        "Science",
        "Filipino",
        "Araling Panlipunan",
        "MAPEH",
        "ESP",
        "TLE",
        "EPP/ TLE",
        "GMRC",
        "Effective Communication",
        "Life Skills",
        "General Mathematics",
        "General Science",
        "Philippine History and Society",
        "Computer",
        "Research",
        "General Average",
        "Reading and Writing",
        "Oral Communication",
        "Practical Research",
        "Statistics and Probability",
        "Music & Arts",
        "PE & Health",
        "Music",
        "Arts",
        "PE",
        "Health",
        "Reading",
        "Writing",
        "Laboratory",
        "Lecture"
    };
    /// <summary>
    /// Starts empty. Nothing in the constructor shown adds to it directly.
    /// </summary>
    public ObservableCollection<IntegratedSubjectDefinition> IntegratedSubjects { get; } = new();

    /// <summary>
    /// The constructor follows a fixed order: event hooks first, then view wiring, then
    /// configuration pushed into the views and refreshes, then persisted data loaded. Changes made
    /// by the later steps therefore reach handlers that are already attached.
    /// </summary>
    public MainViewModel(IStudentRepository repo)
    {
        _repo = repo;
        // These handlers are attached before any population step, so entries added later in the
        // constructor, including by LoadCommand, go through them.
        Students.CollectionChanged += OnStudentsCollectionChanged;
        ClassRecordEntries.CollectionChanged += OnClassRecordEntriesChanged;
        // Any add, remove or reset of link-code rows raises PropertyChanged for
        // HasSubjectTeacherRecordLinkCodeRows, so bindings on that name re-read it.
        SubjectTeacherRecordLinkCodeRows.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasSubjectTeacherRecordLinkCodeRows));

        // All five views, including FinalView, receive the one Students instance. This must happen
        // before the Apply calls that follow act on the views.
        Q1View.Students = Students;
        Q2View.Students = Students;
        Q3View.Students = Students;
        Q4View.Students = Students;
        FinalView.Students = Students;
        ApplyNamesUploadStateToQuarterViews();
        ApplyQuarterCountToQuarterViews();
        // Only Q1 to Q4 receive the SharedDataChanged, StudentNamesUploaded,
        // StudentsBulkUpdateChanged and ReplaceStudentsRequested callbacks. FinalView takes part
        // only through the PropertyChanged subscription.
        Q1View.SharedDataChanged = OnQuarterSharedDataChanged;
        Q2View.SharedDataChanged = OnQuarterSharedDataChanged;
        Q3View.SharedDataChanged = OnQuarterSharedDataChanged;
        Q4View.SharedDataChanged = OnQuarterSharedDataChanged;
        // PropertyChanged is hooked on all five views, FinalView included.
        Q1View.PropertyChanged += OnQuarterViewPropertyChanged;
        Q2View.PropertyChanged += OnQuarterViewPropertyChanged;
        Q3View.PropertyChanged += OnQuarterViewPropertyChanged;
        Q4View.PropertyChanged += OnQuarterViewPropertyChanged;
        FinalView.PropertyChanged += OnQuarterViewPropertyChanged;
        Q1View.StudentNamesUploaded = MarkNamesUploaded;
        Q2View.StudentNamesUploaded = MarkNamesUploaded;
        Q3View.StudentNamesUploaded = MarkNamesUploaded;
        Q4View.StudentNamesUploaded = MarkNamesUploaded;
        Q1View.StudentsBulkUpdateChanged = SetStudentsBulkUpdateState;
        Q2View.StudentsBulkUpdateChanged = SetStudentsBulkUpdateState;
        Q3View.StudentsBulkUpdateChanged = SetStudentsBulkUpdateState;
        Q4View.StudentsBulkUpdateChanged = SetStudentsBulkUpdateState;
        // Replacing students from any quarter view goes through ReplaceStudentsForAllViews.
        Q1View.ReplaceStudentsRequested = ReplaceStudentsForAllViews;
        Q2View.ReplaceStudentsRequested = ReplaceStudentsForAllViews;
        Q3View.ReplaceStudentsRequested = ReplaceStudentsForAllViews;
        Q4View.ReplaceStudentsRequested = ReplaceStudentsForAllViews;
        // Class setup, remarks, general-average display and component settings are pushed to the
        // views before the refresh calls that follow.
        ApplyClassSetupToQuarterViews();
        ApplyRemarksConfigurationToQuarterViews();
        ApplyGeneralAverageDisplayOption();
        NotifyClassRecordComponentSettingsChanged();
        ApplyClassRecordComponentPercentagesToHeaderRows();
        EnsureClassRecordEntryRow();
        RefreshCurrentClassRecordStudents();
        RefreshAllQuarterViews();
        // Q1View becomes the active view, in line with the "Q1" defaults of the class-record
        // quarter prefixes.
        ActiveQuarterView = Q1View;
        UpdateSortCriteriaOptions();
        RefreshDeletableSubjectOptions();
        // LicenseManager.UsageMode reports Designtime when the view is hosted in a designer. In
        // that case the per-user stores are not loaded and LoadCommand does not run.
        if (System.ComponentModel.LicenseManager.UsageMode != System.ComponentModel.LicenseUsageMode.Designtime)
        {
            _classRankingStore = ClassRankingStoreService.LoadForCurrentUser();
            _subjectTeacherRecordCodeStore = SubjectTeacherRecordCodeStoreService.LoadForCurrentUser();
            // LoadCommand runs only after both stores are loaded and all event hooks and view
            // callbacks are attached.
            LoadCommand.Execute(null);
        }
        // This runs in both modes. At runtime it sees the loaded code store; at design time it
        // sees the empty one from the field initializer.
        RefreshSubjectTeacherRecordLinkCode();
    }
}
