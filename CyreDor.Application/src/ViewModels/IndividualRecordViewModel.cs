/*
 * Builds a learner's individual record for the advisory class from subject teacher class records.
 * Refresh rebuilds class options, then learner options, then the record. RefreshRecord merges
 * linked records from the stores with records built from the advisory's class record entries,
 * matches the learner by normalized name keys, and fills score and rating rows for the selected
 * term. Rebuilds that reach a selected learner start a background pull of linked records, which
 * saves new content and rebuilds again. ImportClassRecord reads a template workbook into the same
 * record shape and stores it under a derived link code. Advisory and profile events attached in
 * the constructor drive the refreshes.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Application.Services;
using CyreDor.Core.Models;

namespace CyreDor.Application.ViewModels;

public sealed partial class IndividualRecordViewModel : ObservableObject
{
    /// <summary>
    /// Each term's score list is a flat list of ClassRecordValueCount (32) slots, and these
    /// constants fix where each part sits: written work at 0–7, performance tasks at 13–20, the two
    /// summative tests at 26 and 27, and the term exam at TermExamIndex (28).
    /// </summary>
    private const int ComponentScoreCount = 8;
    private const int TermExamIndex = ComponentScoreCount + 20;
    private const int ClassRecordValueCount = TermExamIndex + 4;
    /// <summary>
    /// Fixed worksheet rows of the import template: male learners are read from rows 12–61 and
    /// female learners from rows 63–112, with the learner name in column 2.
    /// </summary>
    private const int TemplateMaleStartRow = 12;
    private const int TemplateMaleEndRow = 61;
    private const int TemplateFemaleStartRow = 63;
    private const int TemplateFemaleEndRow = 112;
    /// <summary>
    /// One-based worksheet columns holding each component's weighted score; ReadTemplateStudentRows
    /// stores them at slots 12, 25 and 31, the same slots WeightedScoreIndices reads back.
    /// </summary>
    private const int TemplateWrittenWsColumn = 13;
    private const int TemplatePerformanceWsColumn = 19;
    private const int TemplateAssessmentWsColumn = 25;
    /// <summary>
    /// Eight written slots, 0 through 7.
    /// </summary>
    private static readonly int[] WrittenScoreIndices = Enumerable.Range(0, ComponentScoreCount).ToArray();
    /// <summary>
    /// Eight performance slots starting at 13, so 13 through 20.
    /// </summary>
    private static readonly int[] PerformanceScoreIndices = Enumerable.Range(ComponentScoreCount + 5, ComponentScoreCount).ToArray();
    /// <summary>
    /// Slots 26, 27 and the term exam at 28; they are summed into a learner's summative total per
    /// term and shown under the ST1, ST2 and TE headers.
    /// </summary>
    private static readonly int[] SummativeScoreIndices =
    [
        ComponentScoreCount + 18,
        ComponentScoreCount + 19,
        TermExamIndex
    ];
    /// <summary>
    /// Weighted component slots 12, 25 and 31; CalculateLinkedPeriodRating adds them and passes the
    /// sum to the advisory transmutation.
    /// </summary>
    private static readonly int[] WeightedScoreIndices =
    [
        ComponentScoreCount + 4,
        ComponentScoreCount + 17,
        ComponentScoreCount + 23
    ];
    /// <summary>
    /// Sheet position sets the term: TERM1 fills Q1, TERM2 fills Q2 and TERM3 fills Q3, so an
    /// import never writes Q4.
    /// </summary>
    private static readonly string[] TemplateSheetNames = ["TERM1", "TERM2", "TERM3"];
    /// <summary>
    /// Each column array pairs by position with the source-index array after it: template columns
    /// 6–10 go to written slots 0–4, columns 14–16 to performance slots 13–15, and columns 20–22 to
    /// slots 26, 27 and 28.
    /// </summary>
    private static readonly int[] TemplateWrittenColumns = [6, 7, 8, 9, 10];
    private static readonly int[] TemplateWrittenSourceIndices = [0, 1, 2, 3, 4];
    private static readonly int[] TemplatePerformanceColumns = [14, 15, 16];
    private static readonly int[] TemplatePerformanceSourceIndices = [ComponentScoreCount + 5, ComponentScoreCount + 6, ComponentScoreCount + 7];
    private static readonly int[] TemplateAssessmentColumns = [20, 21, 22];
    private static readonly int[] TemplateAssessmentSourceIndices = [ComponentScoreCount + 18, ComponentScoreCount + 19, TermExamIndex];
    private readonly MainViewModel advisory;
    private readonly ProfileViewModel profile;
    /// <summary>
    /// True while RefreshLinkedSubjectRecordContentAsync is pulling. It stops the RefreshRecord
    /// call made after a successful pull from starting a second pull.
    /// </summary>
    private bool isRefreshingLinkedSubjectRecords;

    [ObservableProperty]
    private IndividualRecordClassOption? selectedClass;

    [ObservableProperty]
    private IndividualRecordStudentOption? selectedStudent;

    public ObservableCollection<IndividualRecordClassOption> ClassOptions { get; } = [];

    public ObservableCollection<IndividualRecordStudentOption> StudentOptions { get; } = [];

    /// <summary>
    /// These collections are cleared and refilled by RefreshRecord on every change rather than
    /// updated in place.
    /// </summary>
    public ObservableCollection<IndividualRecordScoreRow> WrittenWorkRows { get; } = [];

    public ObservableCollection<IndividualRecordScoreRow> PerformanceTaskRows { get; } = [];

    /// <summary>
    /// PeriodHeaders holds only the selected term's label, while SummativeTestHeaders gets one
    /// entry per configured term.
    /// </summary>
    public ObservableCollection<string> PeriodHeaders { get; } = [];

    public ObservableCollection<string> SummativeTestHeaders { get; } = [];

    public ObservableCollection<IndividualRecordSubjectPeriodRow> SummativeTestSubjectRows { get; } = [];

    public ObservableCollection<IndividualRecordSubjectPeriodRow> FinalRatingSubjectRows { get; } = [];

    public ObservableCollection<IndividualRecordPeriodValue> SummativeTestRows { get; } = [];

    public ObservableCollection<IndividualRecordPeriodValue> FinalRatingRows { get; } = [];

    public ObservableCollection<IndividualRecordAttendanceMonthRow> AttendanceRows { get; } = [];

    public IReadOnlyList<ClassRecordTermOption> TermOptions => advisory.ClassRecordTermOptions;

    /// <summary>
    /// Kept to one of Q1–Q4: OnSelectedPeriodPrefixChanged rewrites any other value to Q1 before
    /// refreshing.
    /// </summary>
    [ObservableProperty]
    private string selectedPeriodPrefix = "Q1";

    [ObservableProperty]
    private string statusText = "Choose a class and learner to begin.";

    [ObservableProperty]
    private string editableNameLine = "Select a learner";

    [ObservableProperty]
    private string editableGradeSectionLine = "Advisory Class";

    public IndividualRecordViewModel(MainViewModel advisory, ProfileViewModel profile)
    {
        this.advisory = advisory;
        this.profile = profile;
        // The starting prefix is written to the field, not the property, so no change hook or
        // refresh runs before the handlers are attached; the single Refresh at the end builds
        // everything.
        selectedPeriodPrefix = NormalizePeriodPrefix(advisory.SelectedClassRecordDisplayQuarterPrefix);
        // These subscriptions keep the record in step with the advisory data and the teacher
        // profile.
        advisory.PropertyChanged += OnAdvisoryPropertyChanged;
        advisory.Students.CollectionChanged += OnAdvisoryStudentsChanged;
        profile.PropertyChanged += OnProfilePropertyChanged;
        Refresh();
    }

    public string PageTitle => "Individual Record";

    public string PageSubtitle => "Learner's individual record for the advisory class.";

    public string FormTitle => "Learner's Individual Record";

    /// <summary>
    /// FirstText falls back to the fixed year text when the profile's school year is blank.
    /// </summary>
    public string SchoolYearText => $"S.Y. {FirstText(profile.SchoolYear, "2026-2027")}";

    public string PeriodName => advisory.AcademicPeriodName;

    public string ActivePeriodLabel => GetPeriodLabel(SelectedPeriodPrefix);

    public string NameLine => EditableNameLine;

    /// <summary>
    /// Empty when no learner is selected or the learner has no LRN.
    /// </summary>
    public string LrnLine => SelectedStudent?.Student?.Lrn?.Trim() ?? string.Empty;

    public string GradeSectionLine => EditableGradeSectionLine;

    /// <summary>
    /// Upper-cased, whitespace-collapsed form of the editable name line, so hand edits to that line
    /// change the signature too.
    /// </summary>
    public string LearnerSignatureName => ToSignatureName(NameLine);

    public string TeacherSignatureName => ToSignatureName(BuildProfileTeacherName());

    public string SelectedSummary => SelectedClass is null
        ? "Choose an advisory learner to view the individual record."
        : $"{SelectedClass.DisplayName} • {StudentOptions.Count} learner(s)";

    public bool HasSelectedStudent => SelectedStudent is not null;

    /// <summary>
    /// String values for a view's Visibility binding: the empty-state panel shows only when no
    /// learner is selected, and the record panel only when one is.
    /// </summary>
    public string EmptyStateVisibilityHint => HasSelectedStudent ? "Collapsed" : "Visible";

    public string RecordVisibilityHint => HasSelectedStudent ? "Visible" : "Collapsed";

    /// <summary>
    /// Moves to the learner one place earlier in StudentOptions. The CanExecute check disables it
    /// on the first learner or when none is selected.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSelectPreviousLearner))]
    private void SelectPreviousLearner()
    {
        var currentIndex = GetSelectedLearnerIndex();
        if (currentIndex > 0)
        {
            SelectedStudent = StudentOptions[currentIndex - 1];
        }
    }

    [RelayCommand(CanExecute = nameof(CanSelectNextLearner))]
    private void SelectNextLearner()
    {
        var currentIndex = GetSelectedLearnerIndex();
        // Index -1 (no selection) and the last position both fail this test, so the command does
        // nothing there.
        if (currentIndex >= 0 && currentIndex < StudentOptions.Count - 1)
        {
            SelectedStudent = StudentOptions[currentIndex + 1];
        }
    }

    private bool CanSelectPreviousLearner()
    {
        return GetSelectedLearnerIndex() > 0;
    }

    private bool CanSelectNextLearner()
    {
        var currentIndex = GetSelectedLearnerIndex();
        return currentIndex >= 0 && currentIndex < StudentOptions.Count - 1;
    }

    /// <summary>
    /// The learner list is replaced first, so RefreshRecord then sees the learner chosen from the
    /// new class's list.
    /// </summary>
    partial void OnSelectedClassChanged(IndividualRecordClassOption? value)
    {
        RefreshStudentOptions();
        RefreshRecord();
    }

    partial void OnSelectedStudentChanged(IndividualRecordStudentOption? value)
    {
        // The record is rebuilt before the navigation commands are re-evaluated; both read the new
        // selection.
        RefreshRecord();
        NotifyLearnerNavigationChanged();
    }

    /// <summary>
    /// Assigning a non-standard value re-enters this hook with the normalized prefix, and the early
    /// return makes only that second pass refresh. For example, "Q5" becomes "Q1" and the record is
    /// built once.
    /// </summary>
    partial void OnSelectedPeriodPrefixChanged(string value)
    {
        var normalized = NormalizePeriodPrefix(value);
        if (!string.Equals(value, normalized, StringComparison.Ordinal))
        {
            SelectedPeriodPrefix = normalized;
            return;
        }

        OnPropertyChanged(nameof(ActivePeriodLabel));
        RefreshRecord();
    }

    /// <summary>
    /// The name line can be edited by hand. The derived name and signature properties are
    /// re-announced so bound views follow the edit; RefreshRecord overwrites the edit on the next
    /// rebuild.
    /// </summary>
    partial void OnEditableNameLineChanged(string value)
    {
        OnPropertyChanged(nameof(NameLine));
        OnPropertyChanged(nameof(LearnerSignatureName));
    }

    partial void OnEditableGradeSectionLineChanged(string value)
    {
        OnPropertyChanged(nameof(GradeSectionLine));
    }

    /// <summary>
    /// Imports a template workbook as a subject class record and returns the learner count. It
    /// throws FileNotFoundException for a blank or missing path and InvalidOperationException when
    /// no TERM sheet or no named learner is found.
    /// </summary>
    public int ImportClassRecord(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            throw new FileNotFoundException("The selected class record file could not be found.", filePath);
        }

        // The workbook is disposed when the method returns, after all needed cells have been read
        // into the imported record.
        using var workbook = new XLWorkbook(filePath);
        var imported = TryReadTemplateClassRecord(workbook, filePath);
        if (imported is null || imported.Record.Students.Count == 0)
        {
            throw new InvalidOperationException("The selected file does not contain a readable CyreDor class record.");
        }

        // Saving must come before Refresh: RefreshRecord loads subjects from the stores, so the
        // new record only appears once it is saved.
        SaveImportedClassRecord(imported);
        Refresh();
        StatusText = $"Imported {imported.Record.Students.Count} learner(s) from {Path.GetFileName(filePath)}.";
        return imported.Record.Students.Count;
    }

    /// <summary>
    /// Order matters here: the class selection decides the learner list, and the learner decides
    /// the record.
    /// </summary>
    public void Refresh()
    {
        RefreshClassOptions();
        RefreshStudentOptions();
        RefreshRecord();
    }

    private void RefreshClassOptions()
    {
        // The previous class key lets a rebuild keep the same selection; otherwise the first
        // option is chosen, here the single one built from the advisory grade and section.
        // Assigning SelectedClass can run OnSelectedClassChanged, so learners and the record may
        // also be rebuilt inside this call.
        var previousKey = SelectedClass?.ClassKey;
        ClassOptions.Clear();
        ClassOptions.Add(new IndividualRecordClassOption(advisory.GradeLevel, advisory.SectionName));
        SelectedClass = ClassOptions.FirstOrDefault(option => string.Equals(option.ClassKey, previousKey, StringComparison.Ordinal))
            ?? ClassOptions.FirstOrDefault();
    }

    private void RefreshStudentOptions()
    {
        var previousKey = SelectedStudent?.StudentKey;
        StudentOptions.Clear();
        if (SelectedClass is not null)
        {
            // Learners with no name, last name or first name are skipped, and numbering follows
            // the filtered order, so entries A, blank, B are numbered 1 and 2.
            foreach (var option in advisory.Students
                         .Where(HasStudentName)
                         .Select((student, index) => new IndividualRecordStudentOption(index + 1, student)))
            {
                StudentOptions.Add(option);
            }
        }

        // Keeps the previous learner when its key is still present; otherwise it falls back to the
        // first learner, or to null when the list is empty.
        SelectedStudent = StudentOptions.FirstOrDefault(option => string.Equals(option.StudentKey, previousKey, StringComparison.Ordinal))
            ?? StudentOptions.FirstOrDefault();
        NotifyLearnerNavigationChanged();
    }

    private int GetSelectedLearnerIndex()
    {
        // Returns -1 when nothing is selected or the selected option is no longer in the list.
        return SelectedStudent is not null ? StudentOptions.IndexOf(SelectedStudent) : -1;
    }

    private void NotifyLearnerNavigationChanged()
    {
        // Raised after each learner change so the Previous and Next buttons enable or disable for
        // the new position.
        SelectPreviousLearnerCommand.NotifyCanExecuteChanged();
        SelectNextLearnerCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Rebuilds every bound collection from scratch for the current class, learner and term.
    /// Headers and blank attendance rows are added even when no learner is chosen, so the form
    /// layout stays visible; score rows are added only for a selected learner.
    /// </summary>
    private void RefreshRecord()
    {
        WrittenWorkRows.Clear();
        PerformanceTaskRows.Clear();
        PeriodHeaders.Clear();
        SummativeTestHeaders.Clear();
        SummativeTestSubjectRows.Clear();
        FinalRatingSubjectRows.Clear();
        SummativeTestRows.Clear();
        FinalRatingRows.Clear();
        AttendanceRows.Clear();
        // Resets any hand edit of the name and grade-section lines to the selected learner and
        // class.
        EditableNameLine = SelectedStudent?.DisplayName ?? "Select a learner";
        EditableGradeSectionLine = SelectedClass?.GradeSection ?? "Advisory Class";
        OnPropertyChanged(nameof(NameLine));
        OnPropertyChanged(nameof(LrnLine));
        OnPropertyChanged(nameof(GradeSectionLine));
        OnPropertyChanged(nameof(SelectedSummary));
        OnPropertyChanged(nameof(HasSelectedStudent));
        OnPropertyChanged(nameof(EmptyStateVisibilityHint));
        OnPropertyChanged(nameof(RecordVisibilityHint));
        OnPropertyChanged(nameof(PeriodName));
        OnPropertyChanged(nameof(ActivePeriodLabel));
        OnPropertyChanged(nameof(SchoolYearText));
        OnPropertyChanged(nameof(LearnerSignatureName));
        OnPropertyChanged(nameof(TeacherSignatureName));

        // When the selected term is missing from the advisory's term list,
        // EnsureSelectedPeriodAvailable switches to the first term and returns false. The prefix
        // change then runs its own RefreshRecord, so this pass stops. With an empty list and the
        // prefix already Q1, no change is raised and the record stays cleared.
        var periods = advisory.ClassRecordTermOptions.ToList();
        if (!EnsureSelectedPeriodAvailable(periods))
        {
            return;
        }

        // The fallback label comes from the academic period name; for example, a period name
        // "Quarter" gives "Quarter 1".
        var selectedPeriod = periods.FirstOrDefault(period => string.Equals(period.Prefix, SelectedPeriodPrefix, StringComparison.Ordinal))
            ?? new ClassRecordTermOption("Q1", $"{advisory.AcademicPeriodName} 1");
        PeriodHeaders.Add(selectedPeriod.Label);

        // One summative header per configured term: ST1, ST2, TE, then ST4 and onward for any
        // further terms.
        for (var index = 0; index < periods.Count; index++)
        {
            SummativeTestHeaders.Add(GetSummativeTestHeader(index));
        }

        if (SelectedClass is null)
        {
            StatusText = "No advisory class is configured yet. Add advisory class details in Input Data first.";
            BuildBlankAttendanceRows();
            return;
        }

        if (SelectedStudent?.Student is null)
        {
            StatusText = "Choose a learner to display the individual record.";
            BuildBlankAttendanceRows();
            return;
        }

        // Linked records and local class records, keyed by normalized subject name, with linked
        // ones taking precedence.
        var subjectRecords = LoadSubjectTeacherClassRecordContents();
        // Advisory subjects come first in slot order, followed by any other subjects found in the
        // records.
        var individualRecordSubjectNames = GetIndividualRecordSubjectNames(subjectRecords).ToList();
        var selectedPeriodPrefix = ResolveActivePeriodPrefix();
        var linkedSubjectRecords = new List<(string SubjectName, ExternalSubjectTeacherRecordStudent Student)>();
        // Every subject gets one row in each section. A subject with no record, or with no
        // matching learner, gets blank rows so the rows line up across sections.
        foreach (var subjectName in individualRecordSubjectNames)
        {
            if (!TryGetSubjectTeacherRecordStudent(subjectRecords, subjectName, SelectedStudent.Student, out var linkedStudent) ||
                linkedStudent is null)
            {
                WrittenWorkRows.Add(BuildBlankScoreRow(subjectName));
                PerformanceTaskRows.Add(BuildBlankScoreRow(subjectName));
                SummativeTestSubjectRows.Add(new IndividualRecordSubjectPeriodRow(
                    subjectName,
                    Enumerable.Repeat(string.Empty, periods.Count).ToList()));
                FinalRatingSubjectRows.Add(new IndividualRecordSubjectPeriodRow(
                    subjectName,
                    [string.Empty]));
                continue;
            }

            linkedSubjectRecords.Add((subjectName, linkedStudent));
            // Both value lists read the selected term: activeValues through the normalized prefix,
            // and the rating through the matched term option's prefix.
            var activeValues = GetValuesForPeriod(linkedStudent, selectedPeriodPrefix);
            var activeFinalRating = CalculateLinkedPeriodRating(GetValuesForPeriod(linkedStudent, selectedPeriod.Prefix));
            // Written rows show slots 0–7 and performance rows show slots 13–20, each with the sum
            // of its slots as the total.
            WrittenWorkRows.Add(BuildScoreRow(subjectName, activeValues, WrittenScoreIndices, ComponentScoreCount));
            PerformanceTaskRows.Add(BuildScoreRow(subjectName, activeValues, PerformanceScoreIndices, ComponentScoreCount));
            // The selected term's ST1, ST2 and TE scores are spread across the term columns:
            // column 0 shows slot 26, column 1 slot 27 and column 2 slot 28, and any fourth or
            // later column stays blank.
            SummativeTestSubjectRows.Add(new IndividualRecordSubjectPeriodRow(
                subjectName,
                Enumerable.Range(0, periods.Count)
                    .Select(index => index < SummativeScoreIndices.Length
                        ? FormatScore(activeValues.ElementAtOrDefault(SummativeScoreIndices[index]))
                        : string.Empty)
                    .ToList()));
            FinalRatingSubjectRows.Add(new IndividualRecordSubjectPeriodRow(
                subjectName,
                [FormatFinalRating(activeFinalRating)]));
        }

        // Each term's total adds slots 26–28 for that term across every matched subject. Subjects
        // with no score in a term add nothing, and a term with no scores at all shows blank. For
        // example, 18 + 20 + 45 in one subject and 15 + 19 + 40 in another give 157.
        foreach (var period in periods)
        {
            SummativeTestRows.Add(new IndividualRecordPeriodValue(
                period.Label,
                FormatScore(SumNullableScores(linkedSubjectRecords.Select(match => SumScores(
                    GetValuesForPeriod(match.Student, period.Prefix),
                    SummativeScoreIndices))))));
        }

        // The general rating averages only the subjects that have a rating, so a subject missing
        // its term exam neither lowers nor raises it: ratings 88 and 92 with one subject blank
        // give 90.
        FinalRatingRows.Add(new IndividualRecordPeriodValue(
            selectedPeriod.Label,
            FormatFinalRating(AverageNullableScores(linkedSubjectRecords.Select(match => CalculateLinkedPeriodRating(
                GetValuesForPeriod(match.Student, selectedPeriod.Prefix)))))));

        BuildBlankAttendanceRows();
        // The count covers only subjects where the learner was matched, not every subject listed.
        StatusText = linkedSubjectRecords.Count == 0
            ? $"No subject teacher class record content found for {SelectedStudent.DisplayName}."
            : $"Showing {linkedSubjectRecords.Count} subject teacher class record(s) for {SelectedStudent.DisplayName}.";
        // Fire-and-forget pull of linked records. The task is discarded, and exceptions inside it
        // are caught there, so the view keeps showing cached content.
        _ = RefreshLinkedSubjectRecordContentAsync();
    }

    /// <summary>
    /// Eight empty cells and an empty total, matching the width of a filled score row.
    /// </summary>
    private IndividualRecordScoreRow BuildBlankScoreRow(string subjectName)
    {
        return new IndividualRecordScoreRow(
            subjectName,
            Enumerable.Repeat(string.Empty, ComponentScoreCount).ToList(),
            string.Empty);
    }

    /// <summary>
    /// Headers follow term position, not prefix, so the third term column is labelled TE.
    /// </summary>
    private static string GetSummativeTestHeader(int index)
    {
        return index switch
        {
            0 => "ST1",
            1 => "ST2",
            2 => "TE",
            _ => $"ST{index + 1}"
        };
    }

    /// <summary>
    /// Formats the first displayCount listed slots in order; slots past the end of the values read
    /// as null and show blank. The total uses every listed index even when displayCount is smaller.
    /// The first parameter becomes the row label, and callers pass a subject name.
    /// </summary>
    private IndividualRecordScoreRow BuildScoreRow(
        string periodLabel,
        IReadOnlyList<double?> values,
        IReadOnlyList<int> sourceIndices,
        int displayCount)
    {
        var recordedScores = Enumerable.Range(0, displayCount)
            .Select(index => FormatScore(values.ElementAtOrDefault(sourceIndices[index])))
            .ToList();
        return new IndividualRecordScoreRow(
            periodLabel,
            recordedScores,
            FormatScore(SumScores(values, sourceIndices)));
    }

    /// <summary>
    /// Returns null when the term exam slot (28) is empty, even if other scores exist. Otherwise it
    /// sums weighted slots 12, 25 and 31 and hands the sum to the advisory's transmutation; for
    /// example, 18.5 + 40 + 16 passes 74.5.
    /// </summary>
    private double? CalculateLinkedPeriodRating(IReadOnlyList<double?> values)
    {
        var termExam = values.ElementAtOrDefault(TermExamIndex);
        if (!termExam.HasValue)
        {
            return null;
        }

        var weightedScore = SumScores(values, WeightedScoreIndices);
        return weightedScore.HasValue
            ? advisory.ResolveClassRecordTransmutedGrade(weightedScore, null)
            : null;
    }

    /// <summary>
    /// Ten month rows carrying only the month name; they are added after each clear, so the list
    /// never doubles.
    /// </summary>
    private void BuildBlankAttendanceRows()
    {
        foreach (var month in new[] { "June", "July", "August", "September", "October", "November", "December", "January", "February", "March" })
        {
            AttendanceRows.Add(new IndividualRecordAttendanceMonthRow(month));
        }
    }

    /// <summary>
    /// Any prefix other than Q2, Q3 or Q4 reads the Q1 list.
    /// </summary>
    private IReadOnlyList<double?> GetValuesForPeriod(Student student, string periodPrefix)
    {
        return periodPrefix switch
        {
            "Q2" => student.Q2,
            "Q3" => student.Q3,
            "Q4" => student.Q4,
            _ => student.Q1
        };
    }

    private static IReadOnlyList<double?> GetValuesForPeriod(ExternalSubjectTeacherRecordStudent student, string periodPrefix)
    {
        return periodPrefix switch
        {
            "Q2" => student.Q2,
            "Q3" => student.Q3,
            "Q4" => student.Q4,
            _ => student.Q1
        };
    }

    private string ResolveActivePeriodPrefix()
    {
        return NormalizePeriodPrefix(SelectedPeriodPrefix);
    }

    /// <summary>
    /// Returns true when the selected prefix is in the list. Otherwise it moves the selection to
    /// the first term, or to Q1 when there are none, and returns false so the caller stops and lets
    /// the change hook rebuild.
    /// </summary>
    private bool EnsureSelectedPeriodAvailable(IReadOnlyList<ClassRecordTermOption> periods)
    {
        if (periods.Any(period => string.Equals(period.Prefix, SelectedPeriodPrefix, StringComparison.Ordinal)))
        {
            return true;
        }

        SelectedPeriodPrefix = periods.FirstOrDefault()?.Prefix ?? "Q1";
        return false;
    }

    /// <summary>
    /// Compares against the normalized prefix and falls back to a first-term label built from the
    /// academic period name.
    /// </summary>
    private string GetPeriodLabel(string prefix)
    {
        return advisory.ClassRecordTermOptions.FirstOrDefault(period => string.Equals(period.Prefix, NormalizePeriodPrefix(prefix), StringComparison.Ordinal))?.Label
            ?? $"{advisory.AcademicPeriodName} 1";
    }

    private static string NormalizePeriodPrefix(string? prefix)
    {
        return prefix switch
        {
            "Q2" => "Q2",
            "Q3" => "Q3",
            "Q4" => "Q4",
            _ => "Q1"
        };
    }

    /// <summary>
    /// Linked records load first and local records are added with TryAdd, so a subject that has
    /// both keeps the linked one. Local records whose subject key is blank are dropped.
    /// </summary>
    private IReadOnlyDictionary<string, SubjectTeacherClassRecordContent> LoadSubjectTeacherClassRecordContents()
    {
        var records = LoadLinkedSubjectRecords();

        foreach (var localRecord in LoadLocalSubjectTeacherClassRecordContents())
        {
            var subjectKey = NormalizeSubjectKey(localRecord.SubjectName);
            if (!string.IsNullOrWhiteSpace(subjectKey))
            {
                records.TryAdd(subjectKey, localRecord);
            }
        }

        return records;
    }

    /// <summary>
    /// Reads the TERM1–TERM3 sheets in that order, matching sheet names case-insensitively after
    /// trimming. Header cells come from the first sheet found only: grade-section J7, subject Z7,
    /// teacher Q7 and component percentages M10, S10 and Y10, each with a fallback. Learners from
    /// every sheet merge by normalized name, so one learner's terms land in one entry. Returns null
    /// when no template sheet or no named learner exists.
    /// </summary>
    private ImportedClassRecord? TryReadTemplateClassRecord(XLWorkbook workbook, string filePath)
    {
        var templateSheets = TemplateSheetNames
            .Select((sheetName, index) => new
            {
                Sheet = workbook.Worksheets.FirstOrDefault(sheet => string.Equals(sheet.Name.Trim(), sheetName, StringComparison.OrdinalIgnoreCase)),
                TermIndex = index
            })
            .Where(item => item.Sheet is not null)
            .ToList();

        if (templateSheets.Count == 0)
        {
            return null;
        }

        var firstSheet = templateSheets[0].Sheet!;
        // "Grade 7 - Rizal" yields grade "7" and section "Rizal"; blank parts fall back to the
        // selected class, then to the advisory.
        var gradeSection = ParseImportedGradeSection(ReadCellText(firstSheet.Cell("J7")));
        var gradeLevel = FirstText(gradeSection.GradeLevel, SelectedClass?.GradeLevel ?? advisory.GradeLevel);
        var sectionName = FirstText(gradeSection.SectionName, SelectedClass?.SectionName ?? advisory.SectionName);
        var subjectName = FirstText(ReadCellText(firstSheet.Cell("Z7")), GuessSubjectNameFromFile(filePath));
        var teacherName = FirstText(ReadCellText(firstSheet.Cell("Q7")), BuildProfileTeacherName());
        var studentsByKey = new Dictionary<string, ExternalSubjectTeacherRecordStudent>(StringComparer.OrdinalIgnoreCase);

        foreach (var templateSheet in templateSheets)
        {
            ReadTemplateStudentRows(templateSheet.Sheet!, templateSheet.TermIndex, "Male", studentsByKey, TemplateMaleStartRow, TemplateMaleEndRow);
            ReadTemplateStudentRows(templateSheet.Sheet!, templateSheet.TermIndex, "Female", studentsByKey, TemplateFemaleStartRow, TemplateFemaleEndRow);
        }

        // Numbers were assigned in first-seen order (males, then females of the first sheet, then
        // new names from later sheets), so this sort keeps that order. Unparsable numbers go last
        // and ties sort by name; the loop below then renumbers from 1 without gaps.
        var students = studentsByKey.Values
            .Where(student => !string.IsNullOrWhiteSpace(student.FullName))
            .OrderBy(student => int.TryParse(student.Number, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) ? number : int.MaxValue)
            .ThenBy(student => student.FullName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        if (students.Count == 0)
        {
            return null;
        }

        for (var index = 0; index < students.Count; index++)
        {
            students[index].Number = (index + 1).ToString(CultureInfo.InvariantCulture);
        }

        var gradeSectionLabel = BuildGradeSection(gradeLevel, sectionName);
        // The link code ties the stored content to its link row, and RecordKey prefixes the same
        // code.
        var linkCode = BuildImportedRecordLinkCode(subjectName, gradeLevel, sectionName, filePath);
        // Any gender other than "Female", blank included, counts toward MaleStudents.
        var record = new ExternalSubjectTeacherRecordToAdviserRecord
        {
            LinkCode = linkCode,
            RecordKey = $"INDIVIDUAL-IMPORT|{linkCode}",
            ClassIndex = -1,
            Subject = subjectName,
            GradeLevel = gradeLevel,
            Section = sectionName,
            GradeSection = gradeSectionLabel,
            DisplayTitle = ClassRecordEntry.BuildSubjectGradeSectionTitle(subjectName, gradeLevel, sectionName),
            DisplaySubtitle = gradeSectionLabel,
            StudentCount = students.Count,
            MaleStudents = students.Count(student => !string.Equals(student.Gender, "Female", StringComparison.OrdinalIgnoreCase)),
            FemaleStudents = students.Count(student => string.Equals(student.Gender, "Female", StringComparison.OrdinalIgnoreCase)),
            Components =
            [
                new ExternalClassRecordComponent { Name = "Written Works", Percentage = ReadPercentageText(firstSheet.Cell("M10"), "30") },
                new ExternalClassRecordComponent { Name = "Performance Tasks", Percentage = ReadPercentageText(firstSheet.Cell("S10"), "50") },
                new ExternalClassRecordComponent { Name = "Summative Tests and Term Examinations", Percentage = ReadPercentageText(firstSheet.Cell("Y10"), "20") }
            ],
            Students = students
        };

        return new ImportedClassRecord(record, teacherName, filePath);
    }

    /// <summary>
    /// Scans one block of rows, skipping rows with a blank name in column 2, so gaps inside the
    /// block are allowed. Each named row overwrites this term's slots for that learner, so when a
    /// name repeats on a sheet the later row wins.
    /// </summary>
    private void ReadTemplateStudentRows(
        IXLWorksheet sheet,
        int termIndex,
        string gender,
        IDictionary<string, ExternalSubjectTeacherRecordStudent> studentsByKey,
        int startRow,
        int endRow)
    {
        for (var row = startRow; row <= endRow; row++)
        {
            var fullName = ReadCellText(sheet.Cell(row, 2));
            if (string.IsNullOrWhiteSpace(fullName))
            {
                continue;
            }

            var student = GetOrCreateImportedStudent(studentsByKey, fullName, gender);
            var termValues = GetImportedTermValues(student, termIndex);
            CopyTemplateScores(sheet, row, termValues, TemplateWrittenColumns, TemplateWrittenSourceIndices);
            CopyTemplateScores(sheet, row, termValues, TemplatePerformanceColumns, TemplatePerformanceSourceIndices);
            CopyTemplateScores(sheet, row, termValues, TemplateAssessmentColumns, TemplateAssessmentSourceIndices);
            // Weighted scores go to slots 12, 25 and 31, which CalculateLinkedPeriodRating reads.
            termValues[ComponentScoreCount + 4] = ReadNullableScore(sheet.Cell(row, TemplateWrittenWsColumn));
            termValues[ComponentScoreCount + 17] = ReadNullableScore(sheet.Cell(row, TemplatePerformanceWsColumn));
            termValues[ComponentScoreCount + 23] = ReadNullableScore(sheet.Cell(row, TemplateAssessmentWsColumn));
        }
    }

    /// <summary>
    /// Looks learners up by normalized name, so "Cruz, Ana B." and "CRUZ ANA B" are the same
    /// learner, and gender comes from the block where the name first appears. A new learner's
    /// provisional number is the dictionary size plus one; the import replaces it when renumbering.
    /// </summary>
    private static ExternalSubjectTeacherRecordStudent GetOrCreateImportedStudent(
        IDictionary<string, ExternalSubjectTeacherRecordStudent> studentsByKey,
        string fullName,
        string gender)
    {
        var key = NormalizeNameKey(fullName);
        if (studentsByKey.TryGetValue(key, out var existing))
        {
            return existing;
        }

        var nameParts = SplitImportedStudentName(fullName);
        var student = new ExternalSubjectTeacherRecordStudent
        {
            Number = (studentsByKey.Count + 1).ToString(CultureInfo.InvariantCulture),
            LastName = nameParts.LastName,
            FirstName = nameParts.FirstName,
            MiddleInitial = nameParts.MiddleInitial,
            Gender = gender,
            FullName = fullName.Trim(),
            Q1 = CreateEmptyScoreList(),
            Q2 = CreateEmptyScoreList(),
            Q3 = CreateEmptyScoreList(),
            Q4 = CreateEmptyScoreList()
        };
        studentsByKey[key] = student;
        return student;
    }

    /// <summary>
    /// termIndex 0–3 picks Q1–Q4, and the list is padded with nulls to 32 slots so the fixed slot
    /// writes that follow stay in range.
    /// </summary>
    private static List<double?> GetImportedTermValues(ExternalSubjectTeacherRecordStudent student, int termIndex)
    {
        var values = termIndex switch
        {
            1 => student.Q2,
            2 => student.Q3,
            3 => student.Q4,
            _ => student.Q1
        };

        while (values.Count < ClassRecordValueCount)
        {
            values.Add(null);
        }

        return values;
    }

    private static List<double?> CreateEmptyScoreList()
    {
        return Enumerable.Repeat<double?>(null, ClassRecordValueCount).ToList();
    }

    /// <summary>
    /// Pairs columns with source indices by position, up to the shorter list, and skips any index
    /// outside the value list.
    /// </summary>
    private static void CopyTemplateScores(
        IXLWorksheet sheet,
        int row,
        IList<double?> values,
        IReadOnlyList<int> columns,
        IReadOnlyList<int> sourceIndices)
    {
        var count = Math.Min(columns.Count, sourceIndices.Count);
        for (var i = 0; i < count; i++)
        {
            var sourceIndex = sourceIndices[i];
            if (sourceIndex >= 0 && sourceIndex < values.Count)
            {
                values[sourceIndex] = ReadNullableScore(sheet.Cell(row, columns[i]));
            }
        }
    }

    /// <summary>
    /// Prefers the cell's numeric value and falls back to parsing its text when the cell holds text
    /// or reading fails. Results are rounded to two places away from zero, so 84.125 becomes 84.13.
    /// </summary>
    private static double? ReadNullableScore(IXLCell cell)
    {
        try
        {
            if (!cell.IsEmpty() && cell.TryGetValue<double>(out var numeric))
            {
                return Math.Round(numeric, 2, MidpointRounding.AwayFromZero);
            }
        }
        catch
        {
            // Fall back to text parsing below.
        }

        var text = ReadCellText(cell);
        if (string.IsNullOrWhiteSpace(text) || string.Equals(text, "E", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Percent signs and commas are removed before parsing, so "85%" reads 85 and "1,200" reads
        // 1200. The current culture is tried first, then the invariant one.
        text = text.Replace("%", string.Empty, StringComparison.Ordinal).Replace(",", string.Empty, StringComparison.Ordinal).Trim();
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out var parsed) &&
            !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
        {
            return null;
        }

        return Math.Round(parsed, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Values above 0 and up to 1 are read as fractions and scaled, so 0.3 shows "30" while 30
    /// stays "30"; an empty or unreadable cell returns the fallback.
    /// </summary>
    private static string ReadPercentageText(IXLCell cell, string fallback)
    {
        var value = ReadNullableScore(cell);
        return value.HasValue ? FormatScore(value.Value <= 1 && value.Value > 0 ? value.Value * 100 : value.Value) : fallback;
    }

    /// <summary>
    /// Prefers the cell's formatted text, then its raw string, and returns empty when both fail;
    /// runs of whitespace collapse to single spaces.
    /// </summary>
    private static string ReadCellText(IXLCell cell)
    {
        try
        {
            var formatted = CollapseWhitespace(cell.GetFormattedString());
            if (!string.IsNullOrWhiteSpace(formatted))
            {
                return formatted;
            }
        }
        catch
        {
            // Fall through to the raw value.
        }

        try
        {
            return CollapseWhitespace(cell.GetString());
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Splits on the first hyphen only, so everything after it, later hyphens included, becomes the
    /// section; text with no hyphen is all grade.
    /// </summary>
    private static (string GradeLevel, string SectionName) ParseImportedGradeSection(string text)
    {
        var collapsed = CollapseWhitespace(text);
        if (string.IsNullOrWhiteSpace(collapsed))
        {
            return (string.Empty, string.Empty);
        }

        var parts = collapsed.Split('-', 2, StringSplitOptions.TrimEntries);
        var gradeLevel = NormalizeImportedGradeLevel(parts.ElementAtOrDefault(0) ?? string.Empty);
        var sectionName = parts.Length > 1 ? parts[1].Trim() : string.Empty;
        return (gradeLevel, sectionName);
    }

    private static string NormalizeImportedGradeLevel(string value)
    {
        // Strips a leading "Grade", "Gr" or "Gr." so that "Grade 7" and "Gr. 7" both become "7".
        return Regex.Replace(CollapseWhitespace(value), @"^(Grade|Gr\.?)\s*", string.Empty, RegexOptions.IgnoreCase).Trim();
    }

    /// <summary>
    /// Expects "Last, First Middle": "Santos, Maria Clara R." gives last name "Santos", first name
    /// "Maria Clara" and initial "R". A name without a comma is kept whole as the first name, and a
    /// single word after the comma is never taken as an initial.
    /// </summary>
    private static (string LastName, string FirstName, string MiddleInitial) SplitImportedStudentName(string fullName)
    {
        var name = CollapseWhitespace(fullName);
        var commaIndex = name.IndexOf(',');
        if (commaIndex < 0)
        {
            return (string.Empty, name, string.Empty);
        }

        var lastName = name[..commaIndex].Trim();
        var rest = name[(commaIndex + 1)..].Trim();
        if (string.IsNullOrWhiteSpace(rest))
        {
            return (lastName, string.Empty, string.Empty);
        }

        var parts = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var possibleMiddleInitial = parts.LastOrDefault()?.Trim().TrimEnd('.') ?? string.Empty;
        if (parts.Length > 1 && possibleMiddleInitial.Length == 1 && char.IsLetter(possibleMiddleInitial[0]))
        {
            return (lastName, string.Join(' ', parts.Take(parts.Length - 1)), possibleMiddleInitial);
        }

        return (lastName, rest, string.Empty);
    }

    private static string CollapseWhitespace(string? value)
    {
        return Regex.Replace(value ?? string.Empty, @"\s+", " ").Trim();
    }

    /// <summary>
    /// Uses the advisory's selected class record subject when it is set. Otherwise it takes the
    /// first known subject word in the file name, title-cased so "mapeh" becomes "Mapeh", and
    /// failing that a generic label.
    /// </summary>
    private string GuessSubjectNameFromFile(string filePath)
    {
        var activeSubject = advisory.SelectedClassRecordEntry?.SubjectName;
        if (!string.IsNullOrWhiteSpace(activeSubject))
        {
            return activeSubject.Trim();
        }

        var match = Regex.Match(Path.GetFileNameWithoutExtension(filePath), @"(Filipino|English|Mathematics|Science|Araling\s+Panlipunan|MAPEH|TLE|ESP)", RegexOptions.IgnoreCase);
        if (match.Success)
        {
            return CultureInfo.CurrentCulture.TextInfo.ToTitleCase(match.Value.ToLower(CultureInfo.CurrentCulture));
        }

        return "Imported Subject";
    }

    /// <summary>
    /// Builds "First M. Last" from the profile with exactly one period after the initial, so "Ana",
    /// "M." and "Cruz" give "Ana M. Cruz"; all blank gives "Teacher".
    /// </summary>
    private string BuildProfileTeacherName()
    {
        var middle = string.IsNullOrWhiteSpace(profile.MiddleInitial)
            ? string.Empty
            : $" {profile.MiddleInitial.Trim().TrimEnd('.')}.";
        var fullName = CollapseWhitespace($"{profile.FirstName}{middle} {profile.LastName}");
        return string.IsNullOrWhiteSpace(fullName) ? "Teacher" : fullName;
    }

    private static string ToSignatureName(string? value)
    {
        return CollapseWhitespace(value).ToUpper(CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Derives a repeatable code from the upper-cased subject, grade, section and file name, so
    /// re-importing the same file for the same class reuses the existing link row. It joins up to
    /// 14 letters or digits per part with the first 10 hex characters of a SHA-256 of the seed,
    /// giving "IR-SCIENCE-7-RIZAL-" followed by the hash part.
    /// </summary>
    private static string BuildImportedRecordLinkCode(string subjectName, string gradeLevel, string sectionName, string filePath)
    {
        var seed = $"{subjectName}|{gradeLevel}|{sectionName}|{Path.GetFileName(filePath)}".ToUpperInvariant();
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(seed)))[..10];
        var subjectToken = BuildCodeToken(subjectName, "SUBJECT");
        var gradeToken = BuildCodeToken(gradeLevel, "GRADE");
        var sectionToken = BuildCodeToken(sectionName, "SECTION");
        return $"IR-{subjectToken}-{gradeToken}-{sectionToken}-{hash}";
    }

    /// <summary>
    /// Keeps only letters and digits, upper-cased and cut to 14 characters; an empty result uses
    /// the fallback word.
    /// </summary>
    private static string BuildCodeToken(string? value, string fallback)
    {
        var token = new string((value ?? string.Empty).ToUpperInvariant().Where(char.IsLetterOrDigit).Take(14).ToArray());
        return string.IsNullOrWhiteSpace(token) ? fallback : token;
    }

    /// <summary>
    /// Stores the content first, then adds or updates the link row matched by normalized code, so
    /// LoadLinkedSubjectRecords can join the two. A new row gets a fresh identifier and creation
    /// time, and existing rows keep theirs while the other fields are overwritten. A blank teacher
    /// name falls back to the record's grade-section subtitle.
    /// </summary>
    private static void SaveImportedClassRecord(ImportedClassRecord imported)
    {
        SubjectTeacherRecordContentStoreService.UpsertForCurrentUser([imported.Record]);

        var store = SubjectTeacherRecordLinkStoreService.LoadForCurrentUser();
        var linkCode = NormalizeCode(imported.Record.LinkCode);
        var record = store.Records.FirstOrDefault(existing => string.Equals(NormalizeCode(existing.LinkCode), linkCode, StringComparison.OrdinalIgnoreCase));
        if (record is null)
        {
            record = new SubjectTeacherRecordLinkStoreRow
            {
                Id = Guid.NewGuid().ToString("N"),
                LinkCode = linkCode,
                CreatedAt = DateTime.UtcNow
            };
            store.Records.Add(record);
        }

        record.SubjectName = imported.Record.Subject.Trim();
        record.TeacherName = FirstText(imported.TeacherName, imported.Record.DisplaySubtitle);
        record.AdvisoryClassCode = imported.Record.GradeSection;
        record.LearnerCount = imported.Record.Students.Count;
        record.Status = "Imported";
        record.Notes = $"Imported from {Path.GetFileName(imported.SourceFilePath)}";
        record.LastSyncedAt = DateTime.UtcNow;
        SubjectTeacherRecordLinkStoreService.SaveForCurrentUser(store);
    }

    /// <summary>
    /// Joins link rows to cached content by normalized link code. When several content rows share a
    /// code, the first readable one is used, and link rows without content are skipped. The link
    /// row's subject name is preferred over the record's, and a later row with the same subject key
    /// replaces an earlier one.
    /// </summary>
    private Dictionary<string, SubjectTeacherClassRecordContent> LoadLinkedSubjectRecords()
    {
        var linkStore = SubjectTeacherRecordLinkStoreService.LoadForCurrentUser();
        var cachedRecordsByLinkCode = SubjectTeacherRecordContentStoreService.LoadForCurrentUser()
            .Records
            .Select(row => new
            {
                LinkCode = NormalizeCode(row.LinkCode),
                Record = SubjectTeacherRecordContentStoreService.TryReadRecord(row)
            })
            .Where(item => !string.IsNullOrWhiteSpace(item.LinkCode) && item.Record is not null)
            .GroupBy(item => item.LinkCode, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First().Record!, StringComparer.OrdinalIgnoreCase);

        var records = new Dictionary<string, SubjectTeacherClassRecordContent>(StringComparer.OrdinalIgnoreCase);
        foreach (var linkStoreRow in linkStore.Records ?? [])
        {
            var linkCode = NormalizeCode(linkStoreRow.LinkCode);
            if (string.IsNullOrWhiteSpace(linkCode) ||
                !cachedRecordsByLinkCode.TryGetValue(linkCode, out var cachedRecord))
            {
                continue;
            }

            var subjectName = FirstText(linkStoreRow.SubjectName, cachedRecord.Subject);
            var subjectKey = NormalizeSubjectKey(subjectName);
            if (string.IsNullOrWhiteSpace(subjectKey))
            {
                continue;
            }

            records[subjectKey] = new SubjectTeacherClassRecordContent(subjectName, cachedRecord);
        }

        return records;
    }

    /// <summary>
    /// Turns each configured class record entry that has a subject and at least one named learner
    /// into the same content shape as a linked record. The entry's position fetches its learners,
    /// and components with a blank name are dropped.
    /// </summary>
    private IEnumerable<SubjectTeacherClassRecordContent> LoadLocalSubjectTeacherClassRecordContents()
    {
        foreach (var item in advisory.ConfiguredClassRecordEntries.Select((entry, index) => new { Entry = entry, Index = index }))
        {
            var subjectName = item.Entry.SubjectName.Trim();
            if (string.IsNullOrWhiteSpace(subjectName))
            {
                continue;
            }

            var students = advisory.GetClassRecordStudentsForPicker(item.Index)
                .Where(HasStudentName)
                .Select(BuildLocalSubjectTeacherRecordStudent)
                .ToList();
            if (students.Count == 0)
            {
                continue;
            }

            yield return new SubjectTeacherClassRecordContent(
                subjectName,
                new ExternalSubjectTeacherRecordToAdviserRecord
                {
                    Subject = subjectName,
                    GradeLevel = item.Entry.GradeLevel.Trim(),
                    Section = item.Entry.SectionName.Trim(),
                    GradeSection = BuildGradeSection(item.Entry.GradeLevel, item.Entry.SectionName),
                    DisplayTitle = item.Entry.ClassRecordDisplayTitle,
                    DisplaySubtitle = item.Entry.ClassRecordDisplaySubtitle,
                    StudentCount = students.Count,
                    MaleStudents = students.Count(student => !string.Equals(student.Gender, "Female", StringComparison.OrdinalIgnoreCase)),
                    FemaleStudents = students.Count(student => string.Equals(student.Gender, "Female", StringComparison.OrdinalIgnoreCase)),
                    Components = new[]
                    {
                        new ExternalClassRecordComponent { Name = item.Entry.Component1Name.Trim(), Percentage = item.Entry.Component1Percentage.Trim() },
                        new ExternalClassRecordComponent { Name = item.Entry.Component2Name.Trim(), Percentage = item.Entry.Component2Percentage.Trim() },
                        new ExternalClassRecordComponent { Name = item.Entry.Component3Name.Trim(), Percentage = item.Entry.Component3Percentage.Trim() }
                    }
                        .Where(component => !string.IsNullOrWhiteSpace(component.Name))
                        .ToList(),
                    Students = students
                });
        }
    }

    /// <summary>
    /// Score lists are copied with ToList into new lists for the record learner. The number follows
    /// the learner's position among named learners.
    /// </summary>
    private static ExternalSubjectTeacherRecordStudent BuildLocalSubjectTeacherRecordStudent(Student student, int index)
    {
        return new ExternalSubjectTeacherRecordStudent
        {
            Number = (index + 1).ToString(CultureInfo.InvariantCulture),
            LastName = student.LastName.Trim(),
            FirstName = student.FirstName.Trim(),
            MiddleInitial = student.MiddleInitial.Trim(),
            Gender = student.IsFemale ? "Female" : "Male",
            FullName = BuildStudentDisplayName(student),
            Status = student.Status.Trim(),
            StatusQuarter = student.StatusQuarter.Trim(),
            Q1 = student.Q1.ToList(),
            Q2 = student.Q2.ToList(),
            Q3 = student.Q3.ToList(),
            Q4 = student.Q4.ToList(),
            Q1Extra = student.Q1Extra.ToList(),
            Q2Extra = student.Q2Extra.ToList(),
            Q3Extra = student.Q3Extra.ToList(),
            Q4Extra = student.Q4Extra.ToList(),
            FinalGrade = student.Final,
            Remarks = student.Remarks.Trim()
        };
    }

    /// <summary>
    /// Collects distinct normalized link codes and asks the sync service for their latest content;
    /// returned records are saved and the record is rebuilt. Failures are swallowed so cached
    /// content stays in use. RefreshRecord runs while the flag is still set, so the pull it starts
    /// returns at once instead of looping; the flag clears in finally.
    /// </summary>
    private async Task RefreshLinkedSubjectRecordContentAsync()
    {
        if (isRefreshingLinkedSubjectRecords)
        {
            return;
        }

        var linkCodes = SubjectTeacherRecordLinkStoreService.LoadForCurrentUser()
            .Records
            .Select(record => NormalizeCode(record.LinkCode))
            .Where(code => !string.IsNullOrWhiteSpace(code))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (linkCodes.Count == 0)
        {
            return;
        }

        isRefreshingLinkedSubjectRecords = true;
        try
        {
            var result = await ExternalSyncService.PullSubjectTeacherRecordsForAdviserAsync(new ExternalSubjectTeacherRecordPullRequest
            {
                AdvisoryClassCode = string.Empty,
                LinkCodes = linkCodes
            });
            if (result.IsSuccess && result.Records.Count > 0)
            {
                SubjectTeacherRecordContentStoreService.UpsertForCurrentUser(result.Records);
                RefreshRecord();
            }
        }
        catch
        {
            // The cached content remains the offline source of truth.
        }
        finally
        {
            isRefreshingLinkedSubjectRecords = false;
        }
    }

    /// <summary>
    /// Finds the subject's record, then the first learner in it who shares any name key with the
    /// advisory learner. Returns false when the subject has no record or the learner has no usable
    /// name.
    /// </summary>
    private static bool TryGetSubjectTeacherRecordStudent(
        IReadOnlyDictionary<string, SubjectTeacherClassRecordContent> subjectRecords,
        string subjectName,
        Student student,
        out ExternalSubjectTeacherRecordStudent? linkedStudent)
    {
        linkedStudent = null;
        if (!TryGetSubjectTeacherRecord(subjectRecords, subjectName, out var subjectContent) || subjectContent is null)
        {
            return false;
        }

        var studentKeys = BuildStudentMatchKeys(student);
        if (studentKeys.Count == 0)
        {
            return false;
        }

        // Any single shared key is enough: an advisory learner "Cruz, Ana" yields CRUZANA and
        // ANACRUZ, which matches a record learner whose full name is "Ana Cruz".
        linkedStudent = subjectContent.Record.Students.FirstOrDefault(candidate =>
            BuildStudentMatchKeys(candidate).Any(studentKeys.Contains));
        return linkedStudent is not null;
    }

    /// <summary>
    /// Tries the normalized key directly, then scans for a record whose stored subject name or
    /// inner subject normalizes to the same key, which finds records filed under a different key.
    /// </summary>
    private static bool TryGetSubjectTeacherRecord(
        IReadOnlyDictionary<string, SubjectTeacherClassRecordContent> subjectRecords,
        string subjectName,
        out SubjectTeacherClassRecordContent? content)
    {
        var subjectKey = NormalizeSubjectKey(subjectName);
        if (!string.IsNullOrWhiteSpace(subjectKey) && subjectRecords.TryGetValue(subjectKey, out content))
        {
            return true;
        }

        content = subjectRecords.Values.FirstOrDefault(record =>
            string.Equals(NormalizeSubjectKey(record.SubjectName), subjectKey, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(NormalizeSubjectKey(record.Record.Subject), subjectKey, StringComparison.OrdinalIgnoreCase));
        return content is not null;
    }

    /// <summary>
    /// Yields subject names lazily without repeats by normalized key, so "Math" and "MATH " count
    /// once and the advisory's spelling wins.
    /// </summary>
    private IEnumerable<string> GetIndividualRecordSubjectNames(IReadOnlyDictionary<string, SubjectTeacherClassRecordContent> subjectRecords)
    {
        var seenSubjects = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var subjectName in GetAdvisorySubjectNames())
        {
            if (seenSubjects.Add(NormalizeSubjectKey(subjectName)))
            {
                yield return subjectName;
            }
        }

        foreach (var subjectContent in subjectRecords.Values)
        {
            var subjectName = FirstText(subjectContent.SubjectName, subjectContent.Record.Subject);
            if (!string.IsNullOrWhiteSpace(subjectName) && seenSubjects.Add(NormalizeSubjectKey(subjectName)))
            {
                yield return subjectName;
            }
        }
    }

    /// <summary>
    /// Name variants normalized to upper-case letters and digits. Blanks are dropped, so a learner
    /// with no name gives an empty set.
    /// </summary>
    private static HashSet<string> BuildStudentMatchKeys(Student student)
    {
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        AddMatchKey(keys, student.Name);
        AddMatchKey(keys, BuildStudentDisplayName(student));
        AddMatchKey(keys, $"{student.LastName}, {student.FirstName} {student.MiddleInitial}");
        AddMatchKey(keys, student.LastName + student.FirstName);
        AddMatchKey(keys, student.FirstName + student.LastName);
        return keys;
    }

    private static HashSet<string> BuildStudentMatchKeys(ExternalSubjectTeacherRecordStudent student)
    {
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        AddMatchKey(keys, student.FullName);
        AddMatchKey(keys, $"{student.LastName}, {student.FirstName} {student.MiddleInitial}");
        AddMatchKey(keys, student.LastName + student.FirstName);
        AddMatchKey(keys, student.FirstName + student.LastName);
        return keys;
    }

    private static void AddMatchKey(HashSet<string> keys, string? value)
    {
        var key = NormalizeNameKey(value);
        if (!string.IsNullOrWhiteSpace(key))
        {
            keys.Add(key);
        }
    }

    /// <summary>
    /// Keeps only letters and digits, upper-cased: "Araling Panlipunan" and "araling-panlipunan"
    /// both give ARALINGPANLIPUNAN.
    /// </summary>
    private static string NormalizeSubjectKey(string? value)
    {
        return new string((value ?? string.Empty).Trim().ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
    }

    /// <summary>
    /// Follows the same rule as subject keys: "Dela Cruz, Juan P." gives DELACRUZJUANP.
    /// </summary>
    private static string NormalizeNameKey(string? value)
    {
        return new string((value ?? string.Empty).Trim().ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
    }

    /// <summary>
    /// Link codes are only trimmed and upper-cased, unlike name keys, so punctuation inside a code
    /// stays significant.
    /// </summary>
    private static string NormalizeCode(string? value)
    {
        return (value ?? string.Empty).Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Changes to class identity, the learner list, term setup or descriptor rules re-announce
    /// TermOptions and rebuild. A subject name change only rebuilds, and other properties are
    /// ignored.
    /// </summary>
    private void OnAdvisoryPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(MainViewModel.GradeLevel):
            case nameof(MainViewModel.SectionName):
            case nameof(MainViewModel.StudentListVersion):
            case nameof(MainViewModel.AcademicPeriodName):
            case nameof(MainViewModel.ActiveQuarterLabel):
            case nameof(MainViewModel.SelectedQuarterCountOption):
            case nameof(MainViewModel.ClassRecordTermOptions):
            case nameof(MainViewModel.ClassRecordDescriptorRulesVersion):
                OnPropertyChanged(nameof(TermOptions));
                Refresh();
                break;
            default:
                if (IsAdvisorySubjectNameProperty(e.PropertyName))
                {
                    Refresh();
                }

                break;
        }
    }

    /// <summary>
    /// Any change to the advisory learner collection rebuilds the options and the record.
    /// </summary>
    private void OnAdvisoryStudentsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        Refresh();
    }

    /// <summary>
    /// Profile changes only re-announce the signature and school year texts; they never rebuild the
    /// record.
    /// </summary>
    private void OnProfilePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(ProfileViewModel.FirstName) or nameof(ProfileViewModel.MiddleInitial) or nameof(ProfileViewModel.LastName))
        {
            OnPropertyChanged(nameof(TeacherSignatureName));
        }
        else if (e.PropertyName == nameof(ProfileViewModel.SchoolYear))
        {
            OnPropertyChanged(nameof(SchoolYearText));
        }
    }

    /// <summary>
    /// Reads the twenty subject slots in order, trimmed, skipping blank ones.
    /// </summary>
    private IEnumerable<string> GetAdvisorySubjectNames()
    {
        return new[]
            {
                advisory.Subject1Name,
                advisory.Subject2Name,
                advisory.Subject3Name,
                advisory.Subject4Name,
                advisory.Subject5Name,
                advisory.Subject6Name,
                advisory.Subject7Name,
                advisory.Subject8Name,
                advisory.Subject9Name,
                advisory.Subject10Name,
                advisory.Subject11Name,
                advisory.Subject12Name,
                advisory.Subject13Name,
                advisory.Subject14Name,
                advisory.Subject15Name,
                advisory.Subject16Name,
                advisory.Subject17Name,
                advisory.Subject18Name,
                advisory.Subject19Name,
                advisory.Subject20Name
            }
            .Select(subject => subject?.Trim() ?? string.Empty)
            .Where(subject => !string.IsNullOrWhiteSpace(subject));
    }

    /// <summary>
    /// True for the property names of the twenty subject slots, so a rename of any subject
    /// rebuilds.
    /// </summary>
    private static bool IsAdvisorySubjectNameProperty(string? propertyName)
    {
        return propertyName is nameof(MainViewModel.Subject1Name)
            or nameof(MainViewModel.Subject2Name)
            or nameof(MainViewModel.Subject3Name)
            or nameof(MainViewModel.Subject4Name)
            or nameof(MainViewModel.Subject5Name)
            or nameof(MainViewModel.Subject6Name)
            or nameof(MainViewModel.Subject7Name)
            or nameof(MainViewModel.Subject8Name)
            or nameof(MainViewModel.Subject9Name)
            or nameof(MainViewModel.Subject10Name)
            or nameof(MainViewModel.Subject20Name)
            or nameof(MainViewModel.Subject11Name)
            or nameof(MainViewModel.Subject12Name)
            or nameof(MainViewModel.Subject13Name)
            or nameof(MainViewModel.Subject14Name)
            or nameof(MainViewModel.Subject15Name)
            or nameof(MainViewModel.Subject16Name)
            or nameof(MainViewModel.Subject17Name)
            or nameof(MainViewModel.Subject18Name)
            or nameof(MainViewModel.Subject19Name);
    }

    /// <summary>
    /// A learner counts as present when any one of the three name fields has text.
    /// </summary>
    private static bool HasStudentName(Student student)
    {
        return !string.IsNullOrWhiteSpace(student.Name)
            || !string.IsNullOrWhiteSpace(student.LastName)
            || !string.IsNullOrWhiteSpace(student.FirstName);
    }

    /// <summary>
    /// Adds only present values, and indices past the list read as null. Returns null when no slot
    /// had a value, so an all-blank group stays blank instead of showing 0; otherwise the total is
    /// rounded to two places.
    /// </summary>
    private static double? SumScores(IReadOnlyList<double?> values, IEnumerable<int> sourceIndices)
    {
        var total = 0d;
        var hasValue = false;
        foreach (var index in sourceIndices)
        {
            var value = values.ElementAtOrDefault(index);
            if (value is not null)
            {
                total += value.Value;
                hasValue = true;
            }
        }

        return hasValue ? Math.Round(total, 2, MidpointRounding.AwayFromZero) : null;
    }

    /// <summary>
    /// Applies the same rule to values that are already picked: nulls are skipped, and an all-null
    /// input gives null.
    /// </summary>
    private static double? SumNullableScores(IEnumerable<double?> values)
    {
        var total = 0d;
        var hasValue = false;
        foreach (var value in values)
        {
            if (value is not null)
            {
                total += value.Value;
                hasValue = true;
            }
        }

        return hasValue ? Math.Round(total, 2, MidpointRounding.AwayFromZero) : null;
    }

    /// <summary>
    /// Averages only the present values, rounded to two places; null when there are none.
    /// </summary>
    private static double? AverageNullableScores(IEnumerable<double?> values)
    {
        var availableValues = values.Where(value => value is not null).Select(value => value!.Value).ToList();
        return availableValues.Count > 0 ? Math.Round(availableValues.Average(), 2, MidpointRounding.AwayFromZero) : null;
    }

    /// <summary>
    /// Values within 0.001 of a whole number print without decimals and others with up to two, so
    /// 89.9996 shows "90", 85.456 shows "85.46", and null shows empty.
    /// </summary>
    private static string FormatScore(double? value)
    {
        if (value is null)
        {
            return string.Empty;
        }

        return Math.Abs(value.Value - Math.Round(value.Value)) < 0.001
            ? Math.Round(value.Value).ToString("0", CultureInfo.CurrentCulture)
            : value.Value.ToString("0.##", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Appends the advisory's descriptor for the value in parentheses when one exists; a blank
    /// rating stays blank without asking for a descriptor.
    /// </summary>
    private string FormatFinalRating(double? value)
    {
        var formatted = FormatScore(value);
        if (string.IsNullOrWhiteSpace(formatted))
        {
            return string.Empty;
        }

        var descriptor = advisory.ResolveClassRecordDescriptor(value);
        return string.IsNullOrWhiteSpace(descriptor)
            ? formatted
            : $"{formatted} ({descriptor})";
    }

    /// <summary>
    /// Formats "Last, First M." when either name part is present and trims a dangling comma, so a
    /// learner with only a last name shows "Reyes"; otherwise it falls back to the single Name
    /// field.
    /// </summary>
    private static string BuildStudentDisplayName(Student student)
    {
        if (!string.IsNullOrWhiteSpace(student.LastName) || !string.IsNullOrWhiteSpace(student.FirstName))
        {
            var middle = string.IsNullOrWhiteSpace(student.MiddleInitial) ? string.Empty : $" {student.MiddleInitial.Trim().TrimEnd('.')}.";
            return $"{student.LastName.Trim()}, {student.FirstName.Trim()}{middle}".Trim(' ', ',');
        }

        return student.Name?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Returns the trimmed value, or the fallback when the value is null or whitespace; the
    /// fallback itself is not trimmed.
    /// </summary>
    private static string FirstText(string? value, string fallback)
    {
        return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
    }

    /// <summary>
    /// Prefixes "Grade " unless already present and joins with " - ", so "7" and "Rizal" give
    /// "Grade 7 - Rizal"; a blank part leaves only the other.
    /// </summary>
    private static string BuildGradeSection(string? gradeLevel, string? sectionName)
    {
        var grade = (gradeLevel ?? string.Empty).Trim();
        var section = (sectionName ?? string.Empty).Trim();
        var fullGrade = string.IsNullOrWhiteSpace(grade)
            ? string.Empty
            : grade.StartsWith("Grade", StringComparison.OrdinalIgnoreCase)
                ? grade
                : $"Grade {grade}";

        if (string.IsNullOrWhiteSpace(fullGrade))
        {
            return section;
        }

        return string.IsNullOrWhiteSpace(section)
            ? fullGrade
            : $"{fullGrade} - {section}";
    }

    /// <summary>
    /// Pairs the subject name used for lookup with the record it came from, which may carry a
    /// different subject spelling.
    /// </summary>
    private sealed record SubjectTeacherClassRecordContent(
        string SubjectName,
        ExternalSubjectTeacherRecordToAdviserRecord Record);

    /// <summary>
    /// Carries an import from reading to saving, keeping the teacher name and source path for the
    /// link row.
    /// </summary>
    private sealed record ImportedClassRecord(
        ExternalSubjectTeacherRecordToAdviserRecord Record,
        string TeacherName,
        string SourceFilePath);
}
