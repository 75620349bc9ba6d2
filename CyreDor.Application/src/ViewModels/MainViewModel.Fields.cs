/*
 * Holds the main view model's state: observable settings and editor fields bound by the UI, fixed
 * option lists, and per-class caches of class record data keyed by class index. The
 * [ObservableProperty] fields become public properties with change notification. The constructor
 * gives the five quarter views one shared Students collection, subscribes to collection and
 * property changes, and points the four term views' callbacks back at this view model. It then
 * pushes configuration into the views in a fixed order and makes Q1 the active view. Outside the
 * designer it finally loads the per-user stores and runs LoadCommand.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CyreDor.Application.Collections;
using CyreDor.Application.Services;
using CyreDor.Core.Interfaces;
using CyreDor.Core.Models;
using System.Windows;
using ClosedXML.Excel;
using System.Diagnostics;
using XForegroundColor = ClosedXML.Excel.XLColor;
using XWorkbook = ClosedXML.Excel.XLWorkbook;
using XWorksheet = ClosedXML.Excel.IXLWorksheet;
using XCell = ClosedXML.Excel.IXLCell;
using WinColor = System.Windows.Media.Color;

namespace CyreDor.Application.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// Starts at DateTime.MinValue, which is earlier than any real UTC time, so the moment it
        /// names has already passed until a later deadline is assigned.
        /// </summary>
        private DateTime _classRankingLoadingVisibleUntilUtc = DateTime.MinValue;
        private DateTime _classRecordLoadingVisibleUntilUtc = DateTime.MinValue;
        /// <summary>
        /// Created stopped. Because the field is readonly, the same instance is reused for every
        /// timing instead of being replaced.
        /// </summary>
        private readonly Stopwatch _classRecordLoadingStopwatch = new();
        /// <summary>
        /// Starting estimates in milliseconds: 4000 ms (4 s) for opening and 2500 ms (2.5 s) for
        /// switching. They are stored as double, as the d suffix shows.
        /// </summary>
        private double _estimatedClassRecordOpeningMilliseconds = 4000d;
        private double _estimatedClassRecordSwitchMilliseconds = 2500d;
        /// <summary>
        /// The field is readonly, but the list's contents can still change. Only the reference is
        /// fixed.
        /// </summary>
        private readonly List<Student> _selectedEditStudents = new();
        /// <summary>
        /// Maps a class index to its own student collection, so each class keeps a separate list
        /// instead of sharing Students.
        /// </summary>
        private readonly Dictionary<int, BulkObservableCollection<Student>> _classRecordStudentsByIndex = new();
        /// <summary>
        /// Keyed by class index and quarter prefix. A null value is a stored entry, distinct from a
        /// missing key.
        /// </summary>
        private readonly Dictionary<(int ClassIndex, string Key), double?> _classRecordAdditionalGrades = new();
        /// <summary>
        /// Keyed by class index, quarter prefix and absolute HPS column. One class can
        /// hold several labels.
        /// </summary>
        private readonly Dictionary<(int ClassIndex, string QuarterPrefix, int AbsoluteIndex), string> _classRecordHpsHoverLabels = new();
        /// <summary>
        /// Starts empty and is never replaced, because it is readonly. Its definitions are added
        /// later.
        /// </summary>
        private readonly List<TaggingStatusDefinitionInfo> _taggingStatusDefinitions = new();
        /// <summary>
        /// Keys are compared with OrdinalIgnoreCase, so names that differ only in letter case share
        /// one entry and one set of selections.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> _taggingSelectionsByStudentName = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Not readonly. It starts as an empty store, and the constructor replaces it with the
        /// current user's saved store unless running in the designer.
        /// </summary>
        private ClassRankingStore _classRankingStore = new();
        /// <summary>
        /// Follows the same pattern as _classRankingStore: an empty default here, replaced with the
        /// current user's store outside design mode.
        /// </summary>
        private SubjectTeacherRecordCodeStore _subjectTeacherRecordCodeStore = new();
        /// <summary>
        /// Starts empty, so it cannot equal any real subject name until one is assigned.
        /// </summary>
        private string _lastAutoClassRecordGradesheetSummarySubjectName = string.Empty;
        /// <summary>
        /// Each of the five views gets its own Quarter label. The constructor gives all five the
        /// same Students collection.
        /// </summary>
        public QuarterViewModel Q1View { get; } = new QuarterViewModel { Quarter = "Q1" };
        public QuarterViewModel Q2View { get; } = new QuarterViewModel { Quarter = "Q2" };
        public QuarterViewModel Q3View { get; } = new QuarterViewModel { Quarter = "Q3" };
        public QuarterViewModel Q4View { get; } = new QuarterViewModel { Quarter = "Q4" };
        /// <summary>
        /// FinalView gets the Students collection and a PropertyChanged handler in the constructor.
        /// It receives none of the delegate callbacks that the four term views get.
        /// </summary>
        public QuarterViewModel FinalView { get; } = new QuarterViewModel { Quarter = "Final" };
        /// <summary>
        /// The gender defaults elsewhere in this class use "Male", the first entry here.
        /// </summary>
        public IReadOnlyList<string> StudentGenderOptions { get; } = new List<string> { "Male", "Female" };
        /// <summary>
        /// The generated Students property raises change notification when assigned. The
        /// constructor attaches its CollectionChanged handler to this first instance.
        /// </summary>
        [ObservableProperty] private BulkObservableCollection<Student> students = new();
        [ObservableProperty] private BulkObservableCollection<Student> currentClassRecordStudents = new();
        /// <summary>
        /// Defaults to "Q1", matching the Quarter label of Q1View and the view the constructor
        /// makes active.
        /// </summary>
        [ObservableProperty] private string selectedClassRecordQuarterPrefix = "Q1";
        /// <summary>
        /// Kept separate from SelectedClassRecordQuarterPrefix, so the shown prefix and the
        /// selected prefix can differ. Both start at "Q1".
        /// </summary>
        [ObservableProperty] private string selectedClassRecordDisplayQuarterPrefix = "Q1";
        [ObservableProperty] private string subjectTeacherRecordLinkCode = string.Empty;
        /// <summary>
        /// Placeholder status text shown before any link code exists.
        /// </summary>
        [ObservableProperty] private string subjectTeacherRecordLinkStatus = "Generate a link code to share this subject teacher record with a class adviser.";
        [ObservableProperty] private string activeQuarterLabel = "Term 1";
        [ObservableProperty] private string gradeLevel = string.Empty;
        [ObservableProperty] private string sectionName = string.Empty;
        /// <summary>
        /// The default equals the first entry of QuarterCountOptions.
        /// </summary>
        [ObservableProperty] private string selectedQuarterCountOption = "Trimester System";
        [ObservableProperty] private string pageTitle = "Class Ranking";
        /// <summary>
        /// The default equals the first entry of ClassRecordComponentOptions.
        /// </summary>
        [ObservableProperty] private string selectedClassRecordComponent = "Written/ Oral Works";
        [ObservableProperty] private string classRecordHpsHoverHintText = "Edit Label in Quick Actions";
        [ObservableProperty] private string classRecordHpsHoverHintDraft = "Edit Label in Quick Actions";
        /// <summary>
        /// Out of the twenty subject name slots below, three are visible by default.
        /// </summary>
        [ObservableProperty] private int visibleSubjectCount = 3;
        /// <summary>
        /// Out of the eight integrated sub-subject name slots, four are visible by default.
        /// </summary>
        [ObservableProperty] private int visibleIntegratedSubSubjectCount = 4;
        [ObservableProperty] private string classRecordGradesheetSummarySubjectName = string.Empty;
        /// <summary>
        /// The three default component names match the three entries of
        /// ClassRecordComponentNameSuggestions, in the same order.
        /// </summary>
        [ObservableProperty] private string editClassRecordComponent1Name = "Written/ Oral Works";
        [ObservableProperty] private string editClassRecordComponent2Name = "Product/ Performance Tasks";
        [ObservableProperty] private string editClassRecordComponent3Name = "Summative Tests and Term Examinations";
        /// <summary>
        /// Percentages are held as text for editing. The defaults 30 + 50 + 20 add up to 100.
        /// </summary>
        [ObservableProperty] private string editClassRecordComponent1Percentage = "30";
        [ObservableProperty] private string editClassRecordComponent2Percentage = "50";
        [ObservableProperty] private string editClassRecordComponent3Percentage = "20";
        public ClassRecordSubComponentEditor EditClassRecordComponent1SubComponents { get; } = new(10);
        public ClassRecordSubComponentEditor EditClassRecordComponent2SubComponents { get; } = new(10);
        public ClassRecordSubComponentEditor EditClassRecordComponent3SubComponents { get; } = new(3);
        public ObservableCollection<ClassRecordComponentTargetChoice> EditClassRecordComponentTargets { get; } = new();
        /// <summary>
        /// The assessment split also defaults to a total of 100: 30 + 30 + 40.
        /// </summary>
        [ObservableProperty] private string editClassRecordAssessmentSt1Percentage = "30";
        [ObservableProperty] private string editClassRecordAssessmentSt2Percentage = "30";
        [ObservableProperty] private string editClassRecordAssessmentTePercentage = "40";
        /// <summary>
        /// Starts empty, so no confirmation text is present until the user types one.
        /// </summary>
        [ObservableProperty] private string factoryResetConfirmationText = string.Empty;
        [ObservableProperty] private string selectedSubjectToDelete = string.Empty;
        /// <summary>
        /// SortCriteriaOptions starts empty and is filled when the constructor calls
        /// UpdateSortCriteriaOptions.
        /// </summary>
        [ObservableProperty] private string selectedSortCriterion = "Final Grade";
        /// <summary>
        /// The default equals the first entry of SortOrderOptions.
        /// </summary>
        [ObservableProperty] private string selectedSortOrder = "Descending";
        /// <summary>
        /// The default is the second entry of ThemeOptions.
        /// </summary>
        [ObservableProperty] private string selectedThemeOption = "Dark Mode";
        /// <summary>
        /// The default equals the first entry of GeneralAverageDisplayOptions.
        /// </summary>
        [ObservableProperty] private string selectedGeneralAverageDisplayOption = "Whole Number";
        /// <summary>
        /// Eight remarks rule slots follow, each with a label, a minimum grade and a maximum grade
        /// held as text. All start empty.
        /// </summary>
        [ObservableProperty] private string remarksRule1Label = string.Empty;
        [ObservableProperty] private string remarksRule1MinGrade = string.Empty;
        [ObservableProperty] private string remarksRule1MaxGrade = string.Empty;
        [ObservableProperty] private string remarksRule2Label = string.Empty;
        [ObservableProperty] private string remarksRule2MinGrade = string.Empty;
        [ObservableProperty] private string remarksRule2MaxGrade = string.Empty;
        [ObservableProperty] private string remarksRule3Label = string.Empty;
        [ObservableProperty] private string remarksRule3MinGrade = string.Empty;
        [ObservableProperty] private string remarksRule3MaxGrade = string.Empty;
        [ObservableProperty] private string remarksRule4Label = string.Empty;
        [ObservableProperty] private string remarksRule4MinGrade = string.Empty;
        [ObservableProperty] private string remarksRule4MaxGrade = string.Empty;
        [ObservableProperty] private string remarksRule5Label = string.Empty;
        [ObservableProperty] private string remarksRule5MinGrade = string.Empty;
        [ObservableProperty] private string remarksRule5MaxGrade = string.Empty;
        [ObservableProperty] private string remarksRule6Label = string.Empty;
        [ObservableProperty] private string remarksRule6MinGrade = string.Empty;
        [ObservableProperty] private string remarksRule6MaxGrade = string.Empty;
        [ObservableProperty] private string remarksRule7Label = string.Empty;
        [ObservableProperty] private string remarksRule7MinGrade = string.Empty;
        [ObservableProperty] private string remarksRule7MaxGrade = string.Empty;
        [ObservableProperty] private string remarksRule8Label = string.Empty;
        [ObservableProperty] private string remarksRule8MinGrade = string.Empty;
        [ObservableProperty] private string remarksRule8MaxGrade = string.Empty;
        /// <summary>
        /// Only the first two of the eight remarks rule slots are shown by default.
        /// </summary>
        [ObservableProperty] private int visibleRemarksRuleCount = 2;
        /// <summary>
        /// Fields for editing an existing student. Both gender defaults are the first entry of
        /// StudentGenderOptions.
        /// </summary>
        [ObservableProperty] private string editStudentName = string.Empty;
        [ObservableProperty] private string selectedEditStudentGender = "Male";
        /// <summary>
        /// Fields for adding a new student, kept apart from the edit fields above.
        /// </summary>
        [ObservableProperty] private string newStudentName = string.Empty;
        [ObservableProperty] private string selectedNewStudentGender = "Male";
        [ObservableProperty] private string selectedEditGradeCriterion = string.Empty;
        [ObservableProperty] private string editGradeValue = string.Empty;
        /// <summary>
        /// Starts with placeholder text before any timing is available.
        /// </summary>
        [ObservableProperty] private string classRecordLoadingRemainingText = "Estimated time remaining: calculating...";
        /// <summary>
        /// Entry fields for adding a student to the advisory class. The name is held as last name,
        /// first name and middle initial.
        /// </summary>
        [ObservableProperty] private string classAdvisoryNewLastName = string.Empty;
        [ObservableProperty] private string classAdvisoryNewFirstName = string.Empty;
        [ObservableProperty] private string classAdvisoryNewMiddleInitial = string.Empty;
        [ObservableProperty] private string classAdvisoryNewGender = "Male";
        public ObservableCollection<SortPreviewRow> SortPreviewRows { get; } = new();
        public ObservableCollection<ClassAdvisoryStudentRow> AdvisoryStudentRows { get; } = new();
        /// <summary>
        /// Male and female advisory rows are kept in their own collections, next to the combined
        /// AdvisoryStudentRows.
        /// </summary>
        public ObservableCollection<ClassAdvisoryStudentRow> AdvisoryMaleStudentRows { get; } = new();
        public ObservableCollection<ClassAdvisoryStudentRow> AdvisoryFemaleStudentRows { get; } = new();
        public ObservableCollection<string> EditGradeCriteriaOptions { get; } = new();
        public ObservableCollection<string> SelectedEditStudentNames { get; } = new();
        public ObservableCollection<string> DeletableSubjectOptions { get; } = new();
        /// <summary>
        /// Holds the same three names as ClassRecordComponentOptions, but as a separate array
        /// instance.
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
        /// <summary>
        /// The first entry is the default for SelectedClassRecordComponent.
        /// </summary>
        public IReadOnlyList<string> ClassRecordComponentOptions { get; } = new[]
        {
            "Written/ Oral Works",
            "Product/ Performance Tasks",
            "Summative Tests and Term Examinations"
        };
        /// <summary>
        /// Enumerable.Range(1, 12) yields 1 through 12 inclusive, so this holds the twelve strings
        /// "1" to "12".
        /// </summary>
        public IReadOnlyList<string> GradeOptions { get; } = Enumerable.Range(1, 12).Select(number => number.ToString()).ToList();

        public IReadOnlyList<string> ThemeOptions { get; } = new[]
        {
            "Light Mode",
            "Dark Mode"
        };

        public IReadOnlyList<string> GeneralAverageDisplayOptions { get; } = new[]
        {
            "Whole Number",
            "Up to Two Decimal Points"
        };

        /// <summary>
        /// Starts empty. The constructor fills it through UpdateSortCriteriaOptions.
        /// </summary>
        public ObservableCollection<string> SortCriteriaOptions { get; } = new();
        public IReadOnlyList<string> SortOrderOptions { get; } = new[]
        {
            "Descending",
            "Ascending"
        };
        /// <summary>
        /// Quarter remarks rules and final remarks rules are separate lists, each built by its own
        /// factory when the instance is created.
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
        /// Integrated subject editor: a main subject name, a flag that is true by default, and
        /// eight sub-subject name slots.
        /// </summary>
        [ObservableProperty] private string integratedMainSubjectName = string.Empty;
        [ObservableProperty] private bool integratedSubjectIsIncludedInFinalGrade = true;
        [ObservableProperty] private string integratedSubSubject1Name = string.Empty;
        [ObservableProperty] private string integratedSubSubject2Name = string.Empty;
        [ObservableProperty] private string integratedSubSubject3Name = string.Empty;
        [ObservableProperty] private string integratedSubSubject4Name = string.Empty;
        [ObservableProperty] private string integratedSubSubject5Name = string.Empty;
        [ObservableProperty] private string integratedSubSubject6Name = string.Empty;
        [ObservableProperty] private string integratedSubSubject7Name = string.Empty;
        [ObservableProperty] private string integratedSubSubject8Name = string.Empty;

        /// <summary>
        /// Starts empty.
        /// </summary>
        public ObservableCollection<IntegratedSubjectDefinition> IntegratedSubjects { get; } = new();

        /// <summary>
        /// Twenty subject name slots. Slot n here pairs with SubjectnTeacherName below.
        /// </summary>
        [ObservableProperty] private string subject1Name = string.Empty;
        [ObservableProperty] private string subject2Name = string.Empty;
        [ObservableProperty] private string subject3Name = string.Empty;
        [ObservableProperty] private string subject4Name = string.Empty;
        [ObservableProperty] private string subject5Name = string.Empty;
        [ObservableProperty] private string subject6Name = string.Empty;
        [ObservableProperty] private string subject7Name = string.Empty;
        [ObservableProperty] private string subject8Name = string.Empty;
        [ObservableProperty] private string subject9Name = string.Empty;
        [ObservableProperty] private string subject10Name = string.Empty;
        [ObservableProperty] private string subject11Name = string.Empty;
        [ObservableProperty] private string subject12Name = string.Empty;
        [ObservableProperty] private string subject13Name = string.Empty;
        [ObservableProperty] private string subject14Name = string.Empty;
        [ObservableProperty] private string subject15Name = string.Empty;
        [ObservableProperty] private string subject16Name = string.Empty;
        [ObservableProperty] private string subject17Name = string.Empty;
        [ObservableProperty] private string subject18Name = string.Empty;
        [ObservableProperty] private string subject19Name = string.Empty;
        [ObservableProperty] private string subject20Name = string.Empty;

        /// <summary>
        /// Twenty teacher name slots, matched by number to the subject name slots above.
        /// </summary>
        [ObservableProperty] private string subject1TeacherName = string.Empty;
        [ObservableProperty] private string subject2TeacherName = string.Empty;
        [ObservableProperty] private string subject3TeacherName = string.Empty;
        [ObservableProperty] private string subject4TeacherName = string.Empty;
        [ObservableProperty] private string subject5TeacherName = string.Empty;
        [ObservableProperty] private string subject6TeacherName = string.Empty;
        [ObservableProperty] private string subject7TeacherName = string.Empty;
        [ObservableProperty] private string subject8TeacherName = string.Empty;
        [ObservableProperty] private string subject9TeacherName = string.Empty;
        [ObservableProperty] private string subject10TeacherName = string.Empty;
        [ObservableProperty] private string subject11TeacherName = string.Empty;
        [ObservableProperty] private string subject12TeacherName = string.Empty;
        [ObservableProperty] private string subject13TeacherName = string.Empty;
        [ObservableProperty] private string subject14TeacherName = string.Empty;
        [ObservableProperty] private string subject15TeacherName = string.Empty;
        [ObservableProperty] private string subject16TeacherName = string.Empty;
        [ObservableProperty] private string subject17TeacherName = string.Empty;
        [ObservableProperty] private string subject18TeacherName = string.Empty;
        [ObservableProperty] private string subject19TeacherName = string.Empty;
        [ObservableProperty] private string subject20TeacherName = string.Empty;

        public ObservableCollection<ClassRecordEntry> ClassRecordEntries { get; } = new();
        /// <summary>
        /// Kept apart from ClassRecordEntries. Only ClassRecordEntries gets a CollectionChanged
        /// handler in the constructor.
        /// </summary>
        public ObservableCollection<ClassRecordEntry> ConfiguredClassRecordEntries { get; } = new();
        public ObservableCollection<ClassRecordItemAnalysisResult> ClassRecordItemAnalysisResults { get; } = new();
        /// <summary>
        /// Active rules and editor rules come in pairs. The active collection starts with defaults,
        /// while the editor collection starts empty.
        /// </summary>
        public ObservableCollection<ClassRecordDescriptorRule> ClassRecordDescriptorRules { get; } = CreateDefaultClassRecordDescriptorRules();
        public ObservableCollection<ClassRecordDescriptorRule> ClassRecordDescriptorEditorRules { get; } = new();
        /// <summary>
        /// Follows the same pairing as the descriptor rules: defaults in the active collection, an
        /// empty editor collection next to it.
        /// </summary>
        public ObservableCollection<ClassRecordTransmutationRule> ClassRecordTransmutationRules { get; } = CreateDefaultClassRecordTransmutationRules();
        public ObservableCollection<ClassRecordTransmutationRule> ClassRecordTransmutationEditorRules { get; } = new();
        public ObservableCollection<ClassRecordHpsLabelEditorItem> ClassRecordHpsLabelEditorItems { get; } = new();
        public ObservableCollection<ClassRecordGradesheetExportOption> ClassRecordGradesheetExportOptions { get; } = new();
        public ObservableCollection<ClassRecordGradesheetSubjectChoice> ClassRecordGradesheetSummarySubjectChoices { get; } = new();
        public ObservableCollection<SubjectTeacherRecordLinkCodeRow> SubjectTeacherRecordLinkCodeRows { get; } = new();
        /// <summary>
        /// Filled with default sections when the instance is created.
        /// </summary>
        public ObservableCollection<TestResultAnalysisSection> TestResultAnalysisSections { get; } = CreateDefaultTestResultAnalysisSections();
        /// <summary>
        /// Eight color names for descriptor rules.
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
        /// <summary>
        /// Active award rules start with defaults. WithAwardsEditorRules starts empty.
        /// </summary>
        public ObservableCollection<AwardDescriptorRule> WithAwardsRules { get; } = CreateDefaultWithAwardsRules();
        public ObservableCollection<AwardDescriptorRule> WithAwardsEditorRules { get; } = new();
        /// <summary>
        /// Each row property calls the factory in its own initializer, so the quarters do not share
        /// one row reference.
        /// </summary>
        public ObservableCollection<double?> Q1HeaderExtra { get; } = CreateClassRecordSupplementRow();
        public ObservableCollection<double?> Q2HeaderExtra { get; } = CreateClassRecordSupplementRow();
        public ObservableCollection<double?> Q3HeaderExtra { get; } = CreateClassRecordSupplementRow();
        public ObservableCollection<double?> Q4HeaderExtra { get; } = CreateClassRecordSupplementRow();
        public ObservableCollection<double?> Q1GradedRow { get; } = CreateClassRecordGradedRow();
        public ObservableCollection<double?> Q2GradedRow { get; } = CreateClassRecordGradedRow();
        public ObservableCollection<double?> Q3GradedRow { get; } = CreateClassRecordGradedRow();
        public ObservableCollection<double?> Q4GradedRow { get; } = CreateClassRecordGradedRow();
        /// <summary>
        /// Male and female group rows, one pair per quarter, built by the same supplement-row
        /// factory as the header rows.
        /// </summary>
        public ObservableCollection<double?> Q1MaleGroupRow { get; } = CreateClassRecordSupplementRow();
        public ObservableCollection<double?> Q1FemaleGroupRow { get; } = CreateClassRecordSupplementRow();
        public ObservableCollection<double?> Q2MaleGroupRow { get; } = CreateClassRecordSupplementRow();
        public ObservableCollection<double?> Q2FemaleGroupRow { get; } = CreateClassRecordSupplementRow();
        public ObservableCollection<double?> Q3MaleGroupRow { get; } = CreateClassRecordSupplementRow();
        public ObservableCollection<double?> Q3FemaleGroupRow { get; } = CreateClassRecordSupplementRow();
        public ObservableCollection<double?> Q4MaleGroupRow { get; } = CreateClassRecordSupplementRow();
        public ObservableCollection<double?> Q4FemaleGroupRow { get; } = CreateClassRecordSupplementRow();
        /// <summary>
        /// Keyed by class index, like the other per-class dictionaries in this class.
        /// </summary>
        private readonly Dictionary<int, ClassRecordRuntimeSnapshot> _classRecordRuntimeSnapshots = new();

        /// <summary>
        /// Builds the view model from a student repository. The order of the steps matters:
        /// subscriptions come first, then the shared student list, the view callbacks,
        /// configuration, the active view, and finally data loading.
        /// </summary>
        public MainViewModel(IStudentRepository repo)
        {
            // Keeps the repository passed in for later use.
            _repo = repo;
            // Subscribing before any data is loaded means every later change to this Students
            // instance reaches the handler.
            Students.CollectionChanged += OnStudentsCollectionChanged;
            // Only ClassRecordEntries is watched here. ConfiguredClassRecordEntries gets no
            // handler.
            ClassRecordEntries.CollectionChanged += OnClassRecordEntriesChanged;
            // Any add, remove or clear of link code rows raises change notification for
            // HasSubjectTeacherRecordLinkCodeRows, so bindings read it again.
            SubjectTeacherRecordLinkCodeRows.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasSubjectTeacherRecordLinkCodeRows));

            // All five views receive the same collection instance, so a change to the list is seen
            // by every view.
            Q1View.Students = Students;
            Q2View.Students = Students;
            Q3View.Students = Students;
            Q4View.Students = Students;
            FinalView.Students = Students;
            // These two calls run before the callbacks below are assigned. Any delegate they might
            // reach is still unset at this point.
            ApplyNamesUploadStateToQuarterViews();
            ApplyQuarterCountToQuarterViews();
            // The four term views report shared data changes back here. FinalView is not given
            // this callback.
            Q1View.SharedDataChanged = () => OnQuarterSharedDataChanged();
            Q2View.SharedDataChanged = () => OnQuarterSharedDataChanged();
            Q3View.SharedDataChanged = () => OnQuarterSharedDataChanged();
            Q4View.SharedDataChanged = () => OnQuarterSharedDataChanged();
            // All five views, FinalView included, report property changes to one shared handler.
            Q1View.PropertyChanged += OnQuarterViewPropertyChanged;
            Q2View.PropertyChanged += OnQuarterViewPropertyChanged;
            Q3View.PropertyChanged += OnQuarterViewPropertyChanged;
            Q4View.PropertyChanged += OnQuarterViewPropertyChanged;
            FinalView.PropertyChanged += OnQuarterViewPropertyChanged;
            // Only the four term views can report that student names were uploaded.
            Q1View.StudentNamesUploaded = MarkNamesUploaded;
            Q2View.StudentNamesUploaded = MarkNamesUploaded;
            Q3View.StudentNamesUploaded = MarkNamesUploaded;
            Q4View.StudentNamesUploaded = MarkNamesUploaded;
            // The four term views pass their bulk-update state back through
            // SetStudentsBulkUpdateState.
            Q1View.StudentsBulkUpdateChanged = SetStudentsBulkUpdateState;
            Q2View.StudentsBulkUpdateChanged = SetStudentsBulkUpdateState;
            Q3View.StudentsBulkUpdateChanged = SetStudentsBulkUpdateState;
            Q4View.StudentsBulkUpdateChanged = SetStudentsBulkUpdateState;
            // Student replacement goes through this view model, so one request from any term view
            // can update every view.
            Q1View.ReplaceStudentsRequested = ReplaceStudentsForAllViews;
            Q2View.ReplaceStudentsRequested = ReplaceStudentsForAllViews;
            Q3View.ReplaceStudentsRequested = ReplaceStudentsForAllViews;
            Q4View.ReplaceStudentsRequested = ReplaceStudentsForAllViews;
            // Applies class setup, remarks, display and component settings before the refresh
            // calls below, so those refreshes use the configured values.
            ApplyClassSetupToQuarterViews();
            ApplyRemarksConfigurationToQuarterViews();
            ApplyGeneralAverageDisplayOption();
            NotifyClassRecordComponentSettingsChanged();
            ApplyClassRecordComponentPercentagesToHeaderRows();
            // EnsureClassRecordEntryRow runs before the current class record students and quarter
            // views are refreshed.
            EnsureClassRecordEntryRow();
            RefreshCurrentClassRecordStudents();
            RefreshAllQuarterViews();
            // The active view is set after every view has been configured and refreshed.
            ActiveQuarterView = Q1View;
            // Fills SortCriteriaOptions, which is empty when declared.
            UpdateSortCriteriaOptions();
            RefreshDeletableSubjectOptions();
            // Under a designer, UsageMode is Designtime. The stores then stay as empty defaults
            // and LoadCommand does not run, so no user data is read at design time.
            if (LicenseManager.UsageMode != LicenseUsageMode.Designtime)
            {
                // Replaces the empty default stores with the current user's saved stores.
                _classRankingStore = ClassRankingStoreService.LoadForCurrentUser();
                _subjectTeacherRecordCodeStore = SubjectTeacherRecordCodeStoreService.LoadForCurrentUser();
                // Runs after both stores have been loaded.
                LoadCommand.Execute(null);
            }
            // Runs in both modes. Outside design mode it runs after the stores were loaded and
            // LoadCommand was executed.
            RefreshSubjectTeacherRecordLinkCode();
        }
    }
}
