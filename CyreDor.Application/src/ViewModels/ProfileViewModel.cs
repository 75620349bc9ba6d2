/*
 * Backs the input-data screen. It holds teacher, school and education settings as observable
 * properties, pushes them into two MainViewModel instances (an adviser class-ranking setup and a
 * class-record setup), and saves everything to one JSON file, including the rosters and
 * class-record data held by those setups. The nested Store types are serializable shapes that
 * convert to and from the live model types on save and load. The constructor loads the file,
 * applies the registered identity, subscribes to both setups and computes completion. Guard flags
 * keep load and restore code from setting off saves, and a last non-empty snapshot of class-setup
 * rows lets cleared rows or grades be put back.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Application.Services;
using CyreDor.Core.Models;
using Microsoft.Win32;

namespace CyreDor.Application.ViewModels;

public partial class ProfileViewModel : ObservableObject
{
    /// <summary>
    /// Root JSON shape written by SaveInputData and read by LoadPersistedInputData; every string
    /// defaults to empty and every list to a new list, so a file missing a property still
    /// deserializes to usable values.
    /// </summary>
    private sealed class InputDataStore
    {
        public string FirstName { get; set; } = string.Empty;
        public string LastName { get; set; } = string.Empty;
        public string MiddleInitial { get; set; } = string.Empty;
        public string Nickname { get; set; } = string.Empty;
        public string Region { get; set; } = string.Empty;
        public string Division { get; set; } = string.Empty;
        public string District { get; set; } = string.Empty;
        public string City { get; set; } = string.Empty;
        public string SchoolName { get; set; } = string.Empty;
        public string SchoolId { get; set; } = string.Empty;
        public string DepartmentHeadName { get; set; } = string.Empty;
        public string SchoolPrincipalName { get; set; } = string.Empty;
        public string SchoolYear { get; set; } = string.Empty;
        public string SelectedEducationSystem { get; set; } = string.Empty;
        public string SelectedEducationLevel { get; set; } = string.Empty;
        public string SelectedTeacherStatus { get; set; } = string.Empty;
        public string ProfilePicturePath { get; set; } = string.Empty;
        public string SchoolLogoPath { get; set; } = string.Empty;
        public string DivisionLogoPath { get; set; } = string.Empty;
        public string AdviserGradeLevel { get; set; } = string.Empty;
        public string AdviserSectionName { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to 3 so a file without this property loads with the same minimum that
        /// ApplyInputDataStore clamps to.
        /// </summary>
        public int AdviserVisibleSubjectCount { get; set; } = 3;
        public List<SubjectStore> AdviserSubjects { get; set; } = new();
        public List<IntegratedSubjectStore> IntegratedSubjects { get; set; } = new();
        public List<ClassRecordEntryStore> ClassRecordEntries { get; set; } = new();
        public List<ClassRecordTransmutationRuleStore> ClassRecordTransmutationRules { get; set; } = new();
        public List<ClassRecordHpsLabelStore> ClassRecordHpsLabels { get; set; } = new();
        public List<StudentStore> AdviserStudents { get; set; } = new();
        public List<ClassRecordStudentRosterStore> ClassRecordStudentRosters { get; set; } = new();
    }

    /// <summary>
    /// Serializable copy of a Student; the four quarter score lists are normalized to the current
    /// column layout on both the way in and the way out.
    /// </summary>
    private sealed class StudentStore
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string LastName { get; set; } = string.Empty;
        public string FirstName { get; set; } = string.Empty;
        public string MiddleInitial { get; set; } = string.Empty;
        public string Lrn { get; set; } = string.Empty;
        public string Age { get; set; } = string.Empty;
        public bool IsFemale { get; set; }
        public string Status { get; set; } = string.Empty;
        public string StatusQuarter { get; set; } = string.Empty;
        public double Final { get; set; }
        public string Remarks { get; set; } = string.Empty;
        /// <summary>
        /// Per-quarter score cells; null means an empty cell, so the lists keep their positions
        /// even where no score was entered.
        /// </summary>
        public List<double?> Q1 { get; set; } = new();
        public List<double?> Q2 { get; set; } = new();
        public List<double?> Q3 { get; set; } = new();
        public List<double?> Q4 { get; set; } = new();
        public List<double?> Q1Extra { get; set; } = new();
        public List<double?> Q2Extra { get; set; } = new();
        public List<double?> Q3Extra { get; set; } = new();
        public List<double?> Q4Extra { get; set; } = new();
        /// <summary>
        /// Copied into a new dictionary in both directions, so the store and the live Student never
        /// share one dictionary instance.
        /// </summary>
        public Dictionary<string, bool> HighlightedCells { get; set; } = new();

        /// <summary>
        /// Target length of a quarter score list after normalization.
        /// </summary>
        private const int ClassRecordComponentColumnCount = 32;
        /// <summary>
        /// Only a list of exactly this length gets the extra slot inserted; other short lists are
        /// only padded at the end.
        /// </summary>
        private const int ClassRecordLegacyComponentColumnCount = 31;
        /// <summary>
        /// Position where the null slot goes for a 31-value list, shifting the values at 28, 29 and
        /// 30 to 29, 30 and 31.
        /// </summary>
        private const int ClassRecordQuarterlyAssessmentInsertedScoreIndex = 28;

        /// <summary>
        /// Snapshots a live Student for saving; quarter lists are normalized to 32 slots, while the
        /// Extra lists are copied as they are.
        /// </summary>
        public static StudentStore FromStudent(Student student)
        {
            return new StudentStore
            {
                Id = student.Id,
                Name = student.Name,
                LastName = student.LastName,
                FirstName = student.FirstName,
                MiddleInitial = student.MiddleInitial,
                Lrn = student.Lrn,
                Age = student.Age,
                IsFemale = student.IsFemale,
                Status = student.Status,
                StatusQuarter = student.StatusQuarter,
                Final = student.Final,
                Remarks = student.Remarks,
                Q1 = NormalizeClassRecordValuesLayout(student.Q1),
                Q2 = NormalizeClassRecordValuesLayout(student.Q2),
                Q3 = NormalizeClassRecordValuesLayout(student.Q3),
                Q4 = NormalizeClassRecordValuesLayout(student.Q4),
                Q1Extra = student.Q1Extra.ToList(),
                Q2Extra = student.Q2Extra.ToList(),
                Q3Extra = student.Q3Extra.ToList(),
                Q4Extra = student.Q4Extra.ToList(),
                HighlightedCells = new Dictionary<string, bool>(student.HighlightedCells ?? new Dictionary<string, bool>())
            };
        }

        /// <summary>
        /// Rebuilds a live Student from stored values, replacing null strings that JSON may carry
        /// with empty strings and padding the score lists; ActiveQuarter gets its own collection
        /// built from Q1, separate from the Q1 collection.
        /// </summary>
        public Student ToStudent()
        {
            return new Student
            {
                Id = Id,
                Name = Name ?? string.Empty,
                LastName = LastName ?? string.Empty,
                FirstName = FirstName ?? string.Empty,
                MiddleInitial = MiddleInitial ?? string.Empty,
                Lrn = Lrn ?? string.Empty,
                Age = Age ?? string.Empty,
                IsFemale = IsFemale,
                Status = Status ?? string.Empty,
                StatusQuarter = StatusQuarter ?? string.Empty,
                Final = Final,
                Remarks = Remarks ?? string.Empty,
                Q1 = ToClassRecordCollection(Q1),
                Q2 = ToClassRecordCollection(Q2),
                Q3 = ToClassRecordCollection(Q3),
                Q4 = ToClassRecordCollection(Q4),
                Q1Extra = ToExtraCollection(Q1Extra),
                Q2Extra = ToExtraCollection(Q2Extra),
                Q3Extra = ToExtraCollection(Q3Extra),
                Q4Extra = ToExtraCollection(Q4Extra),
                ActiveQuarter = ToClassRecordCollection(Q1),
                HighlightedCells = new Dictionary<string, bool>(HighlightedCells ?? new Dictionary<string, bool>())
            };
        }

        /// <summary>
        /// Wraps the normalized list in an ObservableCollection so the rebuilt Student holds a
        /// collection that raises change notifications.
        /// </summary>
        private static ObservableCollection<double?> ToClassRecordCollection(IEnumerable<double?> values)
        {
            var normalized = NormalizeClassRecordValuesLayout(values);

            return new ObservableCollection<double?>(normalized);
        }

        /// <summary>
        /// Brings a quarter score list to the 32-slot layout: a null source becomes an empty list,
        /// a 31-value list gets a null inserted at index 28, then nulls are appended until there
        /// are 32. For example, 10 values get 22 trailing nulls, and 31 values become 32 with a gap
        /// at 28. Lists already longer than 32 are returned unchanged.
        /// </summary>
        private static List<double?> NormalizeClassRecordValuesLayout(IEnumerable<double?>? source)
        {
            var values = source?.ToList() ?? new List<double?>();

            // The insert runs before padding, so a 31-value list leaves here with 32 entries and
            // the loop below adds nothing.
            if (values.Count == ClassRecordLegacyComponentColumnCount)
            {
                values.Insert(ClassRecordQuarterlyAssessmentInsertedScoreIndex, null);
            }

            // Pads with nulls at the end, so existing scores keep their indexes.
            while (values.Count < ClassRecordComponentColumnCount)
            {
                values.Add(null);
            }

            return values;
        }

        /// <summary>
        /// Converts a stored Extra list; a null or empty list becomes 39 null slots, and any other
        /// list is kept at its own length.
        /// </summary>
        private static ObservableCollection<double?> ToExtraCollection(IEnumerable<double?>? values)
        {
            var list = values?.ToList() ?? new List<double?>();
            return list.Count == 0 ? new ObservableCollection<double?>(Enumerable.Repeat<double?>(null, 39)) : new ObservableCollection<double?>(list);
        }
    }

    /// <summary>
    /// Serializable form of one class's roster snapshot: the students plus per-quarter header,
    /// graded and male/female group rows, and any item-analysis results, keyed by ClassIndex.
    /// </summary>
    private sealed class ClassRecordStudentRosterStore
    {
        public int ClassIndex { get; set; }
        public List<StudentStore> Students { get; set; } = new();
        public List<double?> Q1HeaderExtra { get; set; } = new();
        public List<double?> Q2HeaderExtra { get; set; } = new();
        public List<double?> Q3HeaderExtra { get; set; } = new();
        public List<double?> Q4HeaderExtra { get; set; } = new();
        public List<double?> Q1GradedRow { get; set; } = new();
        public List<double?> Q2GradedRow { get; set; } = new();
        public List<double?> Q3GradedRow { get; set; } = new();
        public List<double?> Q4GradedRow { get; set; } = new();
        public List<double?> Q1MaleGroupRow { get; set; } = new();
        public List<double?> Q1FemaleGroupRow { get; set; } = new();
        public List<double?> Q2MaleGroupRow { get; set; } = new();
        public List<double?> Q2FemaleGroupRow { get; set; } = new();
        public List<double?> Q3MaleGroupRow { get; set; } = new();
        public List<double?> Q3FemaleGroupRow { get; set; } = new();
        public List<double?> Q4MaleGroupRow { get; set; } = new();
        public List<double?> Q4FemaleGroupRow { get; set; } = new();
        public List<ClassRecordItemAnalysisResultStore> ItemAnalyses { get; set; } = new();

        /// <summary>
        /// Copies every list out of the snapshot into new lists, so later edits to the live
        /// snapshot do not reach the stored copy.
        /// </summary>
        public static ClassRecordStudentRosterStore FromSnapshot(MainViewModel.ClassRecordStudentRosterSnapshot snapshot)
        {
            return new ClassRecordStudentRosterStore
            {
                ClassIndex = snapshot.ClassIndex,
                Students = snapshot.Students.Select(StudentStore.FromStudent).ToList(),
                Q1HeaderExtra = snapshot.Q1HeaderExtra.ToList(),
                Q2HeaderExtra = snapshot.Q2HeaderExtra.ToList(),
                Q3HeaderExtra = snapshot.Q3HeaderExtra.ToList(),
                Q4HeaderExtra = snapshot.Q4HeaderExtra.ToList(),
                Q1GradedRow = snapshot.Q1GradedRow.ToList(),
                Q2GradedRow = snapshot.Q2GradedRow.ToList(),
                Q3GradedRow = snapshot.Q3GradedRow.ToList(),
                Q4GradedRow = snapshot.Q4GradedRow.ToList(),
                Q1MaleGroupRow = snapshot.Q1MaleGroupRow.ToList(),
                Q1FemaleGroupRow = snapshot.Q1FemaleGroupRow.ToList(),
                Q2MaleGroupRow = snapshot.Q2MaleGroupRow.ToList(),
                Q2FemaleGroupRow = snapshot.Q2FemaleGroupRow.ToList(),
                Q3MaleGroupRow = snapshot.Q3MaleGroupRow.ToList(),
                Q3FemaleGroupRow = snapshot.Q3FemaleGroupRow.ToList(),
                Q4MaleGroupRow = snapshot.Q4MaleGroupRow.ToList(),
                Q4FemaleGroupRow = snapshot.Q4FemaleGroupRow.ToList(),
                ItemAnalyses = snapshot.ItemAnalyses.Select(ClassRecordItemAnalysisResultStore.FromResult).ToList()
            };
        }

        /// <summary>
        /// Turns null lists, which a hand-edited or partial JSON file can produce, into empty ones
        /// before building the snapshot, so the restore code always receives non-null collections.
        /// </summary>
        public MainViewModel.ClassRecordStudentRosterSnapshot ToSnapshot()
        {
            return new MainViewModel.ClassRecordStudentRosterSnapshot(
                ClassIndex,
                (Students ?? new List<StudentStore>()).Select(student => student.ToStudent()).ToList(),
                Q1HeaderExtra ?? new List<double?>(),
                Q2HeaderExtra ?? new List<double?>(),
                Q3HeaderExtra ?? new List<double?>(),
                Q4HeaderExtra ?? new List<double?>(),
                Q1GradedRow ?? new List<double?>(),
                Q2GradedRow ?? new List<double?>(),
                Q3GradedRow ?? new List<double?>(),
                Q4GradedRow ?? new List<double?>(),
                Q1MaleGroupRow ?? new List<double?>(),
                Q1FemaleGroupRow ?? new List<double?>(),
                Q2MaleGroupRow ?? new List<double?>(),
                Q2FemaleGroupRow ?? new List<double?>(),
                Q3MaleGroupRow ?? new List<double?>(),
                Q3FemaleGroupRow ?? new List<double?>(),
                Q4MaleGroupRow ?? new List<double?>(),
                Q4FemaleGroupRow ?? new List<double?>(),
                (ItemAnalyses ?? new List<ClassRecordItemAnalysisResultStore>()).Select(itemAnalysis => itemAnalysis.ToResult())
                .ToList());
        }
    }

    /// <summary>
    /// Serializable form of one scanned item-analysis result, including its per-item answers.
    /// </summary>
    private sealed class ClassRecordItemAnalysisResultStore
    {
        public string ResultId { get; set; } = string.Empty;
        public int ClassIndex { get; set; }
        public string QuarterPrefix { get; set; } = "Q1";
        public string ScoreType { get; set; } = "ST1";
        public int TargetColumnIndex { get; set; }
        public int StudentNumber { get; set; }
        public string StudentFullName { get; set; } = string.Empty;
        public double? HighestPossibleScore { get; set; }
        public DateTimeOffset ScannedAtUtc { get; set; } = DateTimeOffset.UtcNow;
        public List<ClassRecordItemAnalysisAnswerStore> Items { get; set; } = new();

        /// <summary>
        /// Copies a live result field by field and converts each answer through
        /// ClassRecordItemAnalysisAnswerStore.
        /// </summary>
        public static ClassRecordItemAnalysisResultStore FromResult(ClassRecordItemAnalysisResult result)
        {
            return new ClassRecordItemAnalysisResultStore
            {
                ResultId = result.ResultId,
                ClassIndex = result.ClassIndex,
                QuarterPrefix = result.QuarterPrefix,
                ScoreType = result.ScoreType,
                TargetColumnIndex = result.TargetColumnIndex,
                StudentNumber = result.StudentNumber,
                StudentFullName = result.StudentFullName,
                HighestPossibleScore = result.HighestPossibleScore,
                ScannedAtUtc = result.ScannedAtUtc,
                Items = result.Items.Select(ClassRecordItemAnalysisAnswerStore.FromAnswer).ToList()
            };
        }

        /// <summary>
        /// Rebuilds the result with fallbacks: a blank QuarterPrefix becomes "Q1", a blank
        /// ScoreType becomes "ST1", and a default ScannedAtUtc is replaced by the current UTC time.
        /// </summary>
        public ClassRecordItemAnalysisResult ToResult()
        {
            return new ClassRecordItemAnalysisResult
            {
                ResultId = ResultId ?? string.Empty,
                ClassIndex = ClassIndex,
                QuarterPrefix = string.IsNullOrWhiteSpace(QuarterPrefix) ? "Q1" : QuarterPrefix,
                ScoreType = string.IsNullOrWhiteSpace(ScoreType) ? "ST1" : ScoreType,
                TargetColumnIndex = TargetColumnIndex,
                StudentNumber = StudentNumber,
                StudentFullName = StudentFullName ?? string.Empty,
                HighestPossibleScore = HighestPossibleScore,
                ScannedAtUtc = ScannedAtUtc == default ? DateTimeOffset.UtcNow : ScannedAtUtc,
                Items = (Items ?? new List<ClassRecordItemAnalysisAnswerStore>()).Select(item => item.ToAnswer()).ToList()
            };
        }
    }

    /// <summary>
    /// Serializable form of one answered item; IsCorrect stays nullable so an unmarked item
    /// round-trips as null.
    /// </summary>
    private sealed class ClassRecordItemAnalysisAnswerStore
    {
        public int ItemNumber { get; set; }
        public bool? IsCorrect { get; set; }
        public string StudentAnswer { get; set; } = string.Empty;
        public string CorrectAnswer { get; set; } = string.Empty;

        public static ClassRecordItemAnalysisAnswerStore FromAnswer(ClassRecordItemAnalysisAnswer answer)
        {
            return new ClassRecordItemAnalysisAnswerStore
            {
                ItemNumber = answer.ItemNumber,
                IsCorrect = answer.IsCorrect,
                StudentAnswer = answer.StudentAnswer,
                CorrectAnswer = answer.CorrectAnswer
            };
        }

        /// <summary>
        /// Null answer strings from the file come back as empty strings.
        /// </summary>
        public ClassRecordItemAnalysisAnswer ToAnswer()
        {
            return new ClassRecordItemAnalysisAnswer
            {
                ItemNumber = ItemNumber,
                IsCorrect = IsCorrect,
                StudentAnswer = StudentAnswer ?? string.Empty,
                CorrectAnswer = CorrectAnswer ?? string.Empty
            };
        }
    }

    /// <summary>
    /// One adviser subject slot paired with the teacher name for that slot, saved in slot order.
    /// </summary>
    private sealed class SubjectStore
    {
        public string Name { get; set; } = string.Empty;
        public string TeacherName { get; set; } = string.Empty;
    }

    /// <summary>
    /// Serializable form of an integrated-subject definition: a main subject at MainSubjectIndex
    /// whose sub-subjects occupy consecutive slots starting at StartIndex.
    /// </summary>
    private sealed class IntegratedSubjectStore
    {
        public string MainSubjectName { get; set; } = string.Empty;
        public int MainSubjectIndex { get; set; }
        public int StartIndex { get; set; }
        public bool IsIncludedInFinalGrade { get; set; } = true;
        public List<string> SubSubjectNames { get; set; } = new();

        /// <summary>
        /// Copies the sub-subject names into a new list so the stored copy is separate from the
        /// live definition.
        /// </summary>
        public static IntegratedSubjectStore FromDefinition(IntegratedSubjectDefinition definition)
        {
            return new IntegratedSubjectStore
            {
                MainSubjectName = definition.MainSubjectName,
                MainSubjectIndex = definition.MainSubjectIndex,
                StartIndex = definition.StartIndex,
                IsIncludedInFinalGrade = definition.IsIncludedInFinalGrade,
                SubSubjectNames = definition.SubSubjectNames.ToList()
            };
        }

        /// <summary>
        /// Rebuilds the live definition, again copying the name list.
        /// </summary>
        public IntegratedSubjectDefinition ToDefinition()
        {
            return new IntegratedSubjectDefinition
            {
                MainSubjectName = MainSubjectName,
                MainSubjectIndex = MainSubjectIndex,
                StartIndex = StartIndex,
                IsIncludedInFinalGrade = IsIncludedInFinalGrade,
                SubSubjectNames = SubSubjectNames.ToList()
            };
        }
    }

    /// <summary>
    /// Serializable form of one class-record setup row; the defaults give three component names and
    /// weights that are also the fallbacks in ToEntry.
    /// </summary>
    private sealed class ClassRecordEntryStore
    {
        public string SubjectName { get; set; } = string.Empty;
        public string GradeLevel { get; set; } = string.Empty;
        public string SectionName { get; set; } = string.Empty;
        public string Component1Name { get; set; } = "Written/ Oral Works";
        public string Component2Name { get; set; } = "Product/ Performance Tasks";
        public string Component3Name { get; set; } = "Summative Tests and Term Examinations";
        public string Component1Percentage { get; set; } = "30";
        public string Component2Percentage { get; set; } = "50";
        public string Component3Percentage { get; set; } = "20";
        public bool Component1SubComponentsEnabled { get; set; }
        public bool Component2SubComponentsEnabled { get; set; }
        public bool Component3SubComponentsEnabled { get; set; }
        public List<ClassRecordSubComponent> Component1SubComponents { get; set; } = new();
        public List<ClassRecordSubComponent> Component2SubComponents { get; set; } = new();
        public List<ClassRecordSubComponent> Component3SubComponents { get; set; } = new();
        public string AssessmentSt1Percentage { get; set; } = "30";
        public string AssessmentSt2Percentage { get; set; } = "30";
        public string AssessmentTePercentage { get; set; } = "40";

        /// <summary>
        /// Copies each field and builds the sub-component lists from Clone results, so the store
        /// holds new lists rather than the entry's own.
        /// </summary>
        public static ClassRecordEntryStore FromEntry(ClassRecordEntry entry)
        {
            return new ClassRecordEntryStore
            {
                SubjectName = entry.SubjectName,
                GradeLevel = entry.GradeLevel,
                SectionName = entry.SectionName,
                Component1Name = entry.Component1Name,
                Component2Name = entry.Component2Name,
                Component3Name = entry.Component3Name,
                Component1Percentage = entry.Component1Percentage,
                Component2Percentage = entry.Component2Percentage,
                Component3Percentage = entry.Component3Percentage,
                Component1SubComponentsEnabled = entry.Component1SubComponentsEnabled,
                Component2SubComponentsEnabled = entry.Component2SubComponentsEnabled,
                Component3SubComponentsEnabled = entry.Component3SubComponentsEnabled,
                Component1SubComponents = entry.Component1SubComponents.Select(group => group.Clone()).ToList(),
                Component2SubComponents = entry.Component2SubComponents.Select(group => group.Clone()).ToList(),
                Component3SubComponents = entry.Component3SubComponents.Select(group => group.Clone()).ToList(),
                AssessmentSt1Percentage = entry.AssessmentSt1Percentage,
                AssessmentSt2Percentage = entry.AssessmentSt2Percentage,
                AssessmentTePercentage = entry.AssessmentTePercentage
            };
        }

        /// <summary>
        /// Rebuilds a live entry, putting defaults in place of blank component names and
        /// percentages: components 30/50/20 and assessments 30/30/40, each set adding to 100.
        /// Subject, grade and section are copied as stored, blank or not.
        /// </summary>
        public ClassRecordEntry ToEntry()
        {
            return new ClassRecordEntry
            {
                SubjectName = SubjectName,
                GradeLevel = GradeLevel,
                SectionName = SectionName,
                Component1Name = string.IsNullOrWhiteSpace(Component1Name) ? "Written/ Oral Works" : Component1Name,
                Component2Name = string.IsNullOrWhiteSpace(Component2Name) ? "Product/ Performance Tasks" : Component2Name,
                Component3Name = string.IsNullOrWhiteSpace(Component3Name) ? "Summative Tests and Term Examinations" : Component3Name,
                Component1Percentage = string.IsNullOrWhiteSpace(Component1Percentage) ? "30" : Component1Percentage,
                Component2Percentage = string.IsNullOrWhiteSpace(Component2Percentage) ? "50" : Component2Percentage,
                Component3Percentage = string.IsNullOrWhiteSpace(Component3Percentage) ? "20" : Component3Percentage,
                Component1SubComponentsEnabled = Component1SubComponentsEnabled,
                Component2SubComponentsEnabled = Component2SubComponentsEnabled,
                Component3SubComponentsEnabled = Component3SubComponentsEnabled,
                Component1SubComponents = (Component1SubComponents ?? new List<ClassRecordSubComponent>())
                    .Select(group => group.Clone()).ToList(),
                Component2SubComponents = (Component2SubComponents ?? new List<ClassRecordSubComponent>())
                    .Select(group => group.Clone()).ToList(),
                Component3SubComponents = (Component3SubComponents ?? new List<ClassRecordSubComponent>())
                    .Select(group => group.Clone()).ToList(),
                AssessmentSt1Percentage = string.IsNullOrWhiteSpace(AssessmentSt1Percentage) ? "30" : AssessmentSt1Percentage,
                AssessmentSt2Percentage = string.IsNullOrWhiteSpace(AssessmentSt2Percentage) ? "30" : AssessmentSt2Percentage,
                AssessmentTePercentage = string.IsNullOrWhiteSpace(AssessmentTePercentage) ? "40" : AssessmentTePercentage
            };
        }
    }

    /// <summary>
    /// Serializable form of one transmutation row; all three values are kept as text, as the live
    /// rule holds them.
    /// </summary>
    private sealed class ClassRecordTransmutationRuleStore
    {
        public string InitialMin { get; set; } = string.Empty;
        public string InitialMax { get; set; } = string.Empty;
        public string TransmutedGrade { get; set; } = string.Empty;

        public static ClassRecordTransmutationRuleStore FromRule(ClassRecordTransmutationRule rule)
        {
            return new ClassRecordTransmutationRuleStore
            {
                InitialMin = rule.InitialMin,
                InitialMax = rule.InitialMax,
                TransmutedGrade = rule.TransmutedGrade
            };
        }

        /// <summary>
        /// Null strings from the file become empty strings before the rule is built.
        /// </summary>
        public ClassRecordTransmutationRule ToRule()
        {
            return new ClassRecordTransmutationRule(
                InitialMin ?? string.Empty,
                InitialMax ?? string.Empty,
                TransmutedGrade ?? string.Empty);
        }
    }

    /// <summary>
    /// Serializable form of a highest-possible-score label, placed by class index, quarter prefix
    /// and absolute column index.
    /// </summary>
    private sealed class ClassRecordHpsLabelStore
    {
        public int ClassIndex { get; set; }
        public string QuarterPrefix { get; set; } = string.Empty;
        public int AbsoluteIndex { get; set; }
        public string Label { get; set; } = string.Empty;

        /// <summary>
        /// Copies the four snapshot fields as they are.
        /// </summary>
        public static ClassRecordHpsLabelStore FromSnapshot(MainViewModel.ClassRecordHpsLabelSnapshot snapshot)
        {
            return new ClassRecordHpsLabelStore
            {
                ClassIndex = snapshot.ClassIndex,
                QuarterPrefix = snapshot.QuarterPrefix,
                AbsoluteIndex = snapshot.AbsoluteIndex,
                Label = snapshot.Label
            };
        }

        /// <summary>
        /// Null prefix or label from the file becomes empty text.
        /// </summary>
        public MainViewModel.ClassRecordHpsLabelSnapshot ToSnapshot()
        {
            return new MainViewModel.ClassRecordHpsLabelSnapshot(
                ClassIndex,
                QuarterPrefix ?? string.Empty,
                AbsoluteIndex,
                Label ?? string.Empty);
        }
    }

    /// <summary>
    /// Canonical teacher-status values; NormalizeTeacherStatus maps free-form input onto one of
    /// these two.
    /// </summary>
    private const string AdviserTeacherStatus = "Adviser";
    private const string NonAdviserTeacherStatus = "Non Adviser";
    /// <summary>
    /// Optional callback handed in by the owner and invoked on every ProfilePicturePath change,
    /// including the one made while loading the file.
    /// </summary>
    private readonly Action<string?>? _profilePictureChanged;
    /// <summary>
    /// Set while class-setup rows or a grade are being put back from the snapshot; it stops
    /// snapshot updates and saves set off by those writes.
    /// </summary>
    private bool _isRestoringClassSetupSnapshot;
    /// <summary>
    /// Set while the registered name is written into the name properties, so the name change
    /// handlers do not treat those writes as edits to revert.
    /// </summary>
    private bool _isApplyingRegisteredUserIdentity;
    /// <summary>
    /// Set for the whole of ApplyInputDataStore so roster-change and class-setup handlers do not
    /// save a partly restored state.
    /// </summary>
    private bool _isApplyingInputDataStore;
    /// <summary>
    /// Last identity applied; TryRestoreRegisteredUserIdentity compares the name properties against
    /// it.
    /// </summary>
    private RegisteredUserIdentity? _registeredUserIdentity;
    /// <summary>
    /// Last non-empty set of class-setup rows; UpdateClassSetupSnapshot skips empty states, so it
    /// survives the rows being cleared and can be used to restore them.
    /// </summary>
    private readonly List<ClassRecordEntrySnapshot> _lastClassSetupSnapshot = new();

    [ObservableProperty]
    private string firstName = string.Empty;

    [ObservableProperty]
    private string lastName = string.Empty;

    [ObservableProperty]
    private string middleInitial = string.Empty;

    [ObservableProperty]
    private string nickname = string.Empty;

    [ObservableProperty]
    private string region = string.Empty;

    [ObservableProperty]
    private string division = string.Empty;

    [ObservableProperty]
    private string district = string.Empty;

    [ObservableProperty]
    private string city = string.Empty;

    [ObservableProperty]
    private string schoolName = string.Empty;

    [ObservableProperty]
    private string schoolId = string.Empty;

    [ObservableProperty]
    private string departmentHeadName = string.Empty;

    [ObservableProperty]
    private string schoolPrincipalName = string.Empty;

    [ObservableProperty]
    private string schoolYear = "2026-2027";

    [ObservableProperty]
    private string advisoryClassGradeSection = string.Empty;

    [ObservableProperty]
    private string selectedEducationSystem = "Trimester System";

    [ObservableProperty]
    private string selectedEducationLevel = "Elementary (Gr. 4-6)";

    /// <summary>
    /// Stored as one of the two canonical statuses; OnSelectedTeacherStatusChanged rewrites any
    /// other value.
    /// </summary>
    [ObservableProperty]
    private string selectedTeacherStatus = "Adviser";

    /// <summary>
    /// Once true, edits to the first, last and middle name are reverted by
    /// TryRestoreRegisteredUserIdentity.
    /// </summary>
    [ObservableProperty]
    private bool isRegisteredUserIdentityLocked;

    [ObservableProperty]
    private string profilePicturePath = string.Empty;

    [ObservableProperty]
    private string schoolLogoPath = string.Empty;

    [ObservableProperty]
    private string divisionLogoPath = string.Empty;

    [ObservableProperty]
    private string studentNamesUploadStatus = string.Empty;

    /// <summary>
    /// Shared status line; RefreshProfileCompletion overwrites it on each call, so callers that
    /// want their own message set it afterwards.
    /// </summary>
    [ObservableProperty]
    private string saveProfileStatus = "Ready to save changes.";

    [ObservableProperty]
    private double saveProfileProgress;

    [ObservableProperty]
    private bool isSavingProfile;

    /// <summary>
    /// True only when every required check in RefreshProfileCompletion passes.
    /// </summary>
    [ObservableProperty]
    private bool isInputDataComplete;

    [ObservableProperty]
    private bool isImagePreviewOpen;

    [ObservableProperty]
    private string imagePreviewPath = string.Empty;

    [ObservableProperty]
    private string imagePreviewTitle = "Preview Image";

    [ObservableProperty]
    private string imagePreviewInstruction = "Preview the circular crop before uploading.";
    /// <summary>
    /// Plain field, not observable: records which image ("SchoolLogo", "DivisionLogo" or anything
    /// else for the profile picture) the open preview will set on confirm.
    /// </summary>
    private string imagePreviewTarget = string.Empty;

    /// <summary>
    /// The order here matters: the education system is taken from the adviser setup before the file
    /// is loaded, the saved data is applied next, and the registered identity goes last so it
    /// overrides saved names. Handlers are attached only after loading, so restoring data does not
    /// set off saves through them.
    /// </summary>
    public ProfileViewModel(
        MainViewModel adviserSetup,
        MainViewModel classRecordSetup,
        Action<string?>? profilePictureChanged = null)
    {
        AdviserSetup = adviserSetup;
        ClassRecordSetup = classRecordSetup;
        _profilePictureChanged = profilePictureChanged;
        UploadStudentNamesCommand = new AsyncRelayCommand(UploadStudentNamesAsync);
        DownloadStudentNamesTemplateCommand = new RelayCommand(DownloadStudentNamesTemplate);
        AddSchoolYearCommand = new RelayCommand(AddSchoolYear, CanAddSchoolYear);
        AddFullSubjectsCommand = new RelayCommand(AddFullSubjects);
        SaveProfileCommand = new AsyncRelayCommand(SaveProfileAsync);
        ConfirmImagePreviewCommand = new RelayCommand(ConfirmImagePreview);
        CancelImagePreviewCommand = new RelayCommand(CancelImagePreview);
        // Seeds the selection from the adviser setup; if the file holds a valid system, loading
        // replaces it, and a blank or unknown stored value keeps this seed.
        SelectedEducationSystem = AdviserSetup.SelectedQuarterCountOption;
        // Loads and applies the saved JSON before any event subscription exists.
        LoadPersistedInputData();
        // Runs after loading so the registered or logged-in name wins over names kept in the file.
        ApplyRegisteredUserIdentity();
        // Static event; when users change, the identity is re-read and re-applied on the UI
        // thread.
        LoginSecurityService.UsersChanged += OnLoginUsersChanged;
        AdviserSetup.PropertyChanged += OnSetupPropertyChanged;
        ClassRecordSetup.PropertyChanged += OnSetupPropertyChanged;
        AdviserSetup.AdvisoryStudentRosterChanged += OnStudentRosterChanged;
        ClassRecordSetup.ClassRecordStudentRosterChanged += OnStudentRosterChanged;
        ClassRecordSetup.ClassRecordHeaderRowsChanged += OnStudentRosterChanged;
        // Attaches per-entry listeners to rows added later; the loop below covers rows that
        // already exist, since the collection handler only sees new changes.
        ClassRecordSetup.ClassRecordEntries.CollectionChanged += OnClassRecordEntriesChanged;
        foreach (ClassRecordEntry entry in ClassRecordSetup.ClassRecordEntries)
        {
            entry.PropertyChanged += OnClassRecordEntryPropertyChanged;
        }
        // Rebuilds grade options for the loaded level and moves any out-of-range adviser or class
        // grade to the first valid option.
        RefreshGradeOptionsByEducationLevel();
        RefreshAdvisorySubjectSuggestions();
        RefreshClassSetupSubjectSuggestions();
        // Takes the first class-setup snapshot from the loaded rows so a later clear can be
        // undone.
        UpdateClassSetupSnapshot();
        RefreshProfileCompletion();
    }

    /// <summary>
    /// Both setups are MainViewModel instances; this view model reads and writes their subject
    /// slots, grades, sections and rosters directly.
    /// </summary>
    public MainViewModel AdviserSetup { get; }
    public MainViewModel ClassRecordSetup { get; }
    /// <summary>
    /// Raised after SaveProfileAsync finishes all its steps; if any step throws, it is not raised.
    /// </summary>
    public event EventHandler? InputDataSaved;

    public ObservableCollection<string> EducationSystemOptions { get; } = new()
    {
        "Trimester System",
        "Four-quarter Structure"
    };

    /// <summary>
    /// Starting list; ApplyInputDataStore adds a saved year that is not listed, and AddSchoolYear
    /// appends the next year.
    /// </summary>
    public ObservableCollection<string> SchoolYearOptions { get; } = new()
    {
        "2026-2027",
        "2027-2028",
        "2028-2029"
    };

    public ObservableCollection<string> EducationLevelOptions { get; } = new()
    {
        "Elementary (Gr. 4-6)",
        "Junior High School (Gr. 7-10)",
        "Senior High School (Gr. 11-12)"
    };

    /// <summary>
    /// Adviser and class-setup grade lists start as 4 to 6 and are replaced by
    /// RefreshGradeOptionsByEducationLevel to match the selected level.
    /// </summary>
    public ObservableCollection<string> AdviserGradeOptions { get; } = new()
    {
        "4",
        "5",
        "6"
    };

    public ObservableCollection<string> ClassSetupGradeOptions { get; } = new()
    {
        "4",
        "5",
        "6"
    };

    /// <summary>
    /// Holds the two canonical statuses, which the fallback branch of NormalizeTeacherStatus
    /// matches against.
    /// </summary>
    public ObservableCollection<string> TeacherStatusOptions { get; } = new()
    {
        AdviserTeacherStatus,
        NonAdviserTeacherStatus
    };

    public ObservableCollection<string> RegionOptions { get; } = new()
    {
        "NCR",
        "CAR",
        "NIR",
        "Region I",
        "Region II",
        "Region III",
        "Region IV-A",
        "Region IV-B",
        "Region V",
        "Region VI",
        "Region VII",
        "Region VIII",
        "Region IX",
        "Region X",
        "Region XI",
        "Region XII",
        "Region XIII",
        "BARMM"
    };

    /// <summary>
    /// Filled by ReplaceOptions from the selected education level; the adviser list leaves out the
    /// integrated sub-subjects that the class-setup list includes.
    /// </summary>
    public ObservableCollection<string> AdvisorySubjectSuggestions { get; } = new();

    public ObservableCollection<string> ClassSetupSubjectSuggestions { get; } = new();

    public IAsyncRelayCommand UploadStudentNamesCommand { get; }

    public IRelayCommand DownloadStudentNamesTemplateCommand { get; }

    public IRelayCommand AddSchoolYearCommand { get; }

    public IRelayCommand AddFullSubjectsCommand { get; }

    public IAsyncRelayCommand SaveProfileCommand { get; }

    public IRelayCommand ConfirmImagePreviewCommand { get; }

    public IRelayCommand CancelImagePreviewCommand { get; }
    /// <summary>
    /// Computed from the selected status, so OnSelectedTeacherStatusChanged raises its change
    /// notification by hand.
    /// </summary>
    public bool IsAdviserSelected => string.Equals(
        NormalizeTeacherStatus(SelectedTeacherStatus),
        AdviserTeacherStatus,
        StringComparison.Ordinal);
    /// <summary>
    /// Reads the activation and admin state on each access; the owner must call
    /// RefreshPremiumFeatureAccess when that state changes for bindings to update.
    /// </summary>
    public bool IsAddSchoolYearEnabled => CanAddSchoolYear();
    public string AddSchoolYearToolTip => IsAddSchoolYearEnabled
        ? "Add the next school year."
        : "Premium Account is required to add another school year.";

    /// <summary>
    /// Empty unless the identity is locked; OnIsRegisteredUserIdentityLockedChanged and
    /// ApplyRegisteredUserIdentity raise its notification.
    /// </summary>
    public string RegisteredUserLockMessage => IsRegisteredUserIdentityLocked
        ? "These name details came from the created CyreDor account and cannot be edited here."
        : string.Empty;

    /// <summary>
    /// Re-raises the computed premium properties and re-queries the add-school-year command, whose
    /// CanExecute is CanAddSchoolYear.
    /// </summary>
    public void RefreshPremiumFeatureAccess()
    {
        OnPropertyChanged(nameof(IsAddSchoolYearEnabled));
        OnPropertyChanged(nameof(AddSchoolYearToolTip));
        AddSchoolYearCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Takes the saved registration first and falls back to the logged-in user; when neither
    /// exists, names stay as they are and stay editable.
    /// </summary>
    private void ApplyRegisteredUserIdentity()
    {
        var identity = RegistrationService.LoadRegisteredUser() ?? CreateIdentityFromCurrentUser();
        if (identity is null)
        {
            return;
        }

        ApplyRegisteredUserIdentity(identity);
    }

    /// <summary>
    /// Writes the three name parts under the guard flag so the name change handlers do not try to
    /// restore them halfway through, then locks the fields. The flag is cleared in finally so an
    /// exception cannot leave the handlers disabled.
    /// </summary>
    private void ApplyRegisteredUserIdentity(RegisteredUserIdentity identity)
    {
        _registeredUserIdentity = identity;
        _isApplyingRegisteredUserIdentity = true;
        try
        {
            FirstName = identity.FirstName;
            LastName = identity.LastName;
            MiddleInitial = identity.MiddleInitial;
            IsRegisteredUserIdentityLocked = true;
        }
        finally
        {
            _isApplyingRegisteredUserIdentity = false;
        }

        // The lock flag may not have changed, so its message is re-raised here as well.
        OnPropertyChanged(nameof(RegisteredUserLockMessage));
        RefreshProfileCompletion();
    }

    /// <summary>
    /// UsersChanged may fire off the UI thread; in that case the update is queued onto the
    /// application dispatcher, because the properties it sets are bound to the UI.
    /// </summary>
    private void OnLoginUsersChanged()
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // With no WPF Application (dispatcher null) or already on the UI thread, the identity is
        // applied right away.
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(new Action(ApplyRegisteredUserIdentity));
            return;
        }

        ApplyRegisteredUserIdentity();
    }

    /// <summary>
    /// Builds an identity from the logged-in account only when it is not an admin and has both a
    /// first and a last name; otherwise returns null so no lock is applied.
    /// </summary>
    private static RegisteredUserIdentity? CreateIdentityFromCurrentUser()
    {
        var user = LoginSecurityService.CurrentUser;
        if (user is null || LoginSecurityService.IsCurrentUserAdmin || string.IsNullOrWhiteSpace(user.FirstName) ||
            string.IsNullOrWhiteSpace(user.LastName))
        {
            return null;
        }

        return new RegisteredUserIdentity
        {
            FirstName = user.FirstName,
            LastName = user.LastName,
            MiddleInitial = user.MiddleInitial,
            RegistrationSource = "Create Account"
        };
    }

    /// <summary>
    /// Reverts a name edit when the identity is locked: returns true after putting all three parts
    /// back if any differs ordinally from the stored identity. It returns false while an apply is
    /// running, when not locked, or when nothing differs, and the caller then refreshes completion.
    /// </summary>
    private bool TryRestoreRegisteredUserIdentity()
    {
        if (_isApplyingRegisteredUserIdentity || !IsRegisteredUserIdentityLocked || _registeredUserIdentity is null)
        {
            return false;
        }

        if (string.Equals(FirstName, _registeredUserIdentity.FirstName, StringComparison.Ordinal) &&
            string.Equals(LastName, _registeredUserIdentity.LastName, StringComparison.Ordinal) &&
            string.Equals(MiddleInitial, _registeredUserIdentity.MiddleInitial, StringComparison.Ordinal))
        {
            return false;
        }

        // The nested apply sets the name properties again, and their handlers return early because
        // the guard flag is set, so this does not loop.
        ApplyRegisteredUserIdentity(_registeredUserIdentity);
        return true;
    }

    /// <summary>
    /// Case-insensitive reading lets files with differently cased property names load; indented
    /// writing keeps the file readable.
    /// </summary>
    private static readonly JsonSerializerOptions InputDataJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    /// <summary>
    /// Folder under the roaming ApplicationData directory; SaveInputData creates it when needed.
    /// </summary>
    private static string SettingsDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "CyreDor");

    private static string InputDataFilePath => Path.Combine(SettingsDirectory, "input-data.json");

    /// <summary>
    /// A missing file, a null result or any exception while reading or parsing leaves the property
    /// defaults in place; errors are not reported.
    /// </summary>
    private void LoadPersistedInputData()
    {
        try
        {
            if (!File.Exists(InputDataFilePath))
            {
                return;
            }

            var text = File.ReadAllText(InputDataFilePath);
            var store = JsonSerializer.Deserialize<InputDataStore>(text, InputDataJsonOptions);
            if (store is null)
            {
                return;
            }

            ApplyInputDataStore(store);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Serializes the current state and replaces the whole file. File exceptions are not caught
    /// here; the roster and class-setup handlers catch them, while SaveProfileAsync and the upload
    /// path let them propagate.
    /// </summary>
    private void SaveInputData()
    {
        Directory.CreateDirectory(SettingsDirectory);
        var text = JsonSerializer.Serialize(CreateInputDataStore(), InputDataJsonOptions);
        File.WriteAllText(InputDataFilePath, text);
    }

    /// <summary>
    /// Trims the text the user typed, including the adviser section, all 20 subject and teacher
    /// slots and each class-setup row's names. Region, school id and the selection values are not
    /// trimmed. When the identity is locked, a trim that changes a name is reverted by the name
    /// change handlers.
    /// </summary>
    private void NormalizeInputDataText()
    {
        FirstName = TrimInputDataText(FirstName);
        LastName = TrimInputDataText(LastName);
        MiddleInitial = TrimInputDataText(MiddleInitial);
        Nickname = TrimInputDataText(Nickname);
        Division = TrimInputDataText(Division);
        District = TrimInputDataText(District);
        City = TrimInputDataText(City);
        SchoolName = TrimInputDataText(SchoolName);
        DepartmentHeadName = TrimInputDataText(DepartmentHeadName);
        SchoolPrincipalName = TrimInputDataText(SchoolPrincipalName);
        AdvisoryClassGradeSection = TrimInputDataText(AdvisoryClassGradeSection);
        AdviserSetup.SectionName = TrimInputDataText(AdviserSetup.SectionName);

        // Both lists always have 20 entries, so indexing the teacher list with the subject index
        // stays in range.
        var adviserSubjectNames = GetAdviserSubjectNames();
        var adviserSubjectTeachers = GetAdviserSubjectTeacherNames();
        for (var subjectIndex = 0; subjectIndex < adviserSubjectNames.Count; subjectIndex++)
        {
            SetAdviserSubjectName(subjectIndex, TrimInputDataText(adviserSubjectNames[subjectIndex]));
            SetAdviserSubjectTeacherName(subjectIndex, TrimInputDataText(adviserSubjectTeachers[subjectIndex]));
        }

        // Trimming a row fires its PropertyChanged, which can update the class-setup snapshot and
        // save the file once all configured rows are complete.
        foreach (var entry in ClassRecordSetup.ClassRecordEntries)
        {
            entry.SubjectName = TrimInputDataText(entry.SubjectName);
            entry.SectionName = TrimInputDataText(entry.SectionName);
            entry.Component1Name = TrimInputDataText(entry.Component1Name);
            entry.Component2Name = TrimInputDataText(entry.Component2Name);
            entry.Component3Name = TrimInputDataText(entry.Component3Name);
        }
    }

    /// <summary>
    /// Null becomes empty text, so the trimmed properties never end up null.
    /// </summary>
    private static string TrimInputDataText(string? value)
    {
        return (value ?? string.Empty).Trim();
    }

    /// <summary>
    /// Captures the full state to save. Zip pairs the 20 subject slots with the 20 teacher slots
    /// into 20 SubjectStore entries, and class-setup rows with no subject, grade or section are
    /// left out. Transmutation rules, score labels and rosters come from snapshot methods on the
    /// setups.
    /// </summary>
    private InputDataStore CreateInputDataStore()
    {
        return new InputDataStore
        {
            FirstName = FirstName,
            LastName = LastName,
            MiddleInitial = MiddleInitial,
            Nickname = Nickname,
            Region = Region,
            Division = Division,
            District = District,
            City = City,
            SchoolName = SchoolName,
            SchoolId = SchoolId,
            DepartmentHeadName = DepartmentHeadName,
            SchoolPrincipalName = SchoolPrincipalName,
            SchoolYear = SchoolYear,
            SelectedEducationSystem = SelectedEducationSystem,
            SelectedEducationLevel = SelectedEducationLevel,
            SelectedTeacherStatus = SelectedTeacherStatus,
            ProfilePicturePath = ProfilePicturePath,
            SchoolLogoPath = SchoolLogoPath,
            DivisionLogoPath = DivisionLogoPath,
            AdviserGradeLevel = AdviserSetup.GradeLevel,
            AdviserSectionName = AdviserSetup.SectionName,
            AdviserVisibleSubjectCount = AdviserSetup.VisibleSubjectCount,
            AdviserSubjects = GetAdviserSubjectNames()
                .Zip(GetAdviserSubjectTeacherNames(), (subject, teacher) => new SubjectStore { Name = subject, TeacherName = teacher })
                .ToList(),
            IntegratedSubjects = AdviserSetup.IntegratedSubjects
                .Select(IntegratedSubjectStore.FromDefinition)
                .ToList(),
            ClassRecordEntries = ClassRecordSetup.ClassRecordEntries
            .Where(HasAnyClassSetupValue)
            .Select(ClassRecordEntryStore.FromEntry)
            .ToList(),
            ClassRecordTransmutationRules = ClassRecordSetup.CreateClassRecordTransmutationSnapshot()
                .Select(ClassRecordTransmutationRuleStore.FromRule)
                .ToList(),
            ClassRecordHpsLabels = ClassRecordSetup.CreateClassRecordHpsLabelSnapshot()
                .Select(ClassRecordHpsLabelStore.FromSnapshot)
                .ToList(),
            AdviserStudents = AdviserSetup.CreateAdvisoryStudentSnapshot()
                .Select(StudentStore.FromStudent)
                .ToList(),
            ClassRecordStudentRosters = ClassRecordSetup.CreateClassRecordStudentSnapshots()
                .Select(ClassRecordStudentRosterStore.FromSnapshot)
                .ToList()
        };
    }

    /// <summary>
    /// Pushes a loaded store into this view model and both setups under _isApplyingInputDataStore,
    /// so the handlers set off by each write do not save a partly restored state; finally clears
    /// the flag even if a setup call throws. Null values from the file fall back to empty text or
    /// the current value.
    /// </summary>
    private void ApplyInputDataStore(InputDataStore store)
    {
        _isApplyingInputDataStore = true;
        try
        {
        FirstName = store.FirstName ?? string.Empty;
        LastName = store.LastName ?? string.Empty;
        MiddleInitial = store.MiddleInitial ?? string.Empty;
        Nickname = store.Nickname ?? string.Empty;
        Region = store.Region ?? string.Empty;
        Division = store.Division ?? string.Empty;
        District = store.District ?? string.Empty;
        City = store.City ?? string.Empty;
        SchoolName = store.SchoolName ?? string.Empty;
        SchoolId = store.SchoolId ?? string.Empty;
        DepartmentHeadName = store.DepartmentHeadName ?? string.Empty;
        SchoolPrincipalName = store.SchoolPrincipalName ?? string.Empty;
        ProfilePicturePath = store.ProfilePicturePath ?? string.Empty;
        SchoolLogoPath = store.SchoolLogoPath ?? string.Empty;
        DivisionLogoPath = store.DivisionLogoPath ?? string.Empty;
        // A saved school year not in the list is appended first, so the picker can show the value
        // assigned next.
        if (!string.IsNullOrWhiteSpace(store.SchoolYear) && !SchoolYearOptions.Contains(store.SchoolYear))
        {
            SchoolYearOptions.Add(store.SchoolYear);
        }
        // A blank saved year keeps the current selection.
        SchoolYear = string.IsNullOrWhiteSpace(store.SchoolYear) ? SchoolYear : store.SchoolYear;
        // Each normalizer maps old or unknown text to a valid option. Setting the level here,
        // before the adviser grade below, means the grade-option rebuild it sets off runs first
        // and cannot reset the saved grade.
        SelectedEducationSystem = NormalizeEducationSystem(store.SelectedEducationSystem);
        SelectedEducationLevel = NormalizeEducationLevel(store.SelectedEducationLevel);
        SelectedTeacherStatus = NormalizeTeacherStatus(store.SelectedTeacherStatus);
        // A null grade or section in the file keeps what the adviser setup already holds.
        AdviserSetup.GradeLevel = store.AdviserGradeLevel ?? AdviserSetup.GradeLevel;
        AdviserSetup.SectionName = store.AdviserSectionName ?? AdviserSetup.SectionName;
        var adviserSubjects = store.AdviserSubjects ?? new List<SubjectStore>();
        // Writes all 20 slots, clearing those beyond the saved list, so no subject from a previous
        // state is left over.
        for (var subjectIndex = 0; subjectIndex < 20; subjectIndex++)
        {
            var subject = subjectIndex < adviserSubjects.Count ? adviserSubjects[subjectIndex] : null;
            SetAdviserSubjectName(subjectIndex, subject?.Name ?? string.Empty);
            SetAdviserSubjectTeacherName(subjectIndex, subject?.TeacherName ?? string.Empty);
        }
        // Example: a saved count of 2 with 5 named subjects gives Max 5, which stays 5 after
        // clamping to 3..20; a count of 0 with no names gives 3.
        var filledSubjectCount = adviserSubjects.Count(subject => HasValue(subject.Name));
        AdviserSetup.VisibleSubjectCount = Math.Clamp(Math.Max(store.AdviserVisibleSubjectCount, filledSubjectCount), 3, 20);

        // Integrated subjects are replaced outright, and an empty saved list leaves none.
        AdviserSetup.IntegratedSubjects.Clear();
        foreach (var integratedSubject in store.IntegratedSubjects ?? new List<IntegratedSubjectStore>())
        {
            AdviserSetup.IntegratedSubjects.Add(integratedSubject.ToDefinition());
        }

        var classRecordEntries = store.ClassRecordEntries ?? new List<ClassRecordEntryStore>();
        // Current rows are kept when the file has none, so an empty saved list does not wipe the
        // class setup.
        if (classRecordEntries.Count > 0)
        {
            ClassRecordSetup.ClassRecordEntries.Clear();
            // Only the first 10 saved rows are restored.
            foreach (var entry in classRecordEntries.Take(10))
            {
                ClassRecordSetup.ClassRecordEntries.Add(entry.ToEntry());
            }
        }

        // Called even with an empty list, so the class record receives whatever rule set was
        // saved, including none.
        ClassRecordSetup.RestoreClassRecordTransmutationSnapshot(
            (store.ClassRecordTransmutationRules ?? new List<ClassRecordTransmutationRuleStore>())
            .Select(rule => rule.ToRule()));

        // Runs after the profile fields and subject slots are set so both setups sync from the
        // restored values.
        AdviserSetup.SyncClassRankingSetupFromProfile();
        ClassRecordSetup.SyncClassRecordSetupFromProfile();
        AdviserSetup.RefreshClassIdentityDisplay();
        ClassRecordSetup.RefreshClassIdentityDisplay();

        // Rosters are restored only when the file holds some, leaving the setups' current students
        // otherwise.
        if (store.AdviserStudents?.Count > 0)
        {
            AdviserSetup.RestoreAdvisoryStudentSnapshot(store.AdviserStudents.Select(student => student.ToStudent()));
        }

        if (store.ClassRecordStudentRosters?.Count > 0)
        {
            ClassRecordSetup.RestoreClassRecordStudentSnapshots(
                store.ClassRecordStudentRosters.Select(roster => roster.ToSnapshot()));
        }

        // Score labels are restored last, after the rosters they refer to.
        ClassRecordSetup.RestoreClassRecordHpsLabelSnapshot(
            (store.ClassRecordHpsLabels ?? new List<ClassRecordHpsLabelStore>())
            .Select(label => label.ToSnapshot()));
        }
        finally
        {
            _isApplyingInputDataStore = false;
        }
    }

    /// <summary>
    /// Opens the preview for a picked file; a blank path does nothing. The target text picks the
    /// title and, on confirm, which path is set; any target other than the two logo names means the
    /// profile picture.
    /// </summary>
    public void OpenImagePreview(string? filePath, string target)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return;
        }

        imagePreviewTarget = target;
        ImagePreviewPath = filePath;
        ImagePreviewTitle = string.Equals(target, "SchoolLogo", StringComparison.OrdinalIgnoreCase)
            ? "Preview School Logo"
            : string.Equals(target, "DivisionLogo", StringComparison.OrdinalIgnoreCase)
                ? "Preview Division Logo"
                : "Preview Profile Picture";
        ImagePreviewInstruction = "This is how the image will appear after circular cropping.";
        IsImagePreviewOpen = true;
    }

    /// <summary>
    /// Copies the previewed path into the property chosen by the target, then resets the preview
    /// state; a blank path only closes the preview.
    /// </summary>
    private void ConfirmImagePreview()
    {
        if (string.IsNullOrWhiteSpace(ImagePreviewPath))
        {
            CancelImagePreview();
            return;
        }

        // Target names are compared case-insensitively, the same way OpenImagePreview compares
        // them.
        if (string.Equals(imagePreviewTarget, "SchoolLogo", StringComparison.OrdinalIgnoreCase))
        {
            SchoolLogoPath = ImagePreviewPath;
        }
        else if (string.Equals(imagePreviewTarget, "DivisionLogo", StringComparison.OrdinalIgnoreCase))
        {
            DivisionLogoPath = ImagePreviewPath;
        }
        else
        {
            // Setting this fires OnProfilePicturePathChanged, which passes the path to the owner's
            // callback.
            ProfilePicturePath = ImagePreviewPath;
        }

        // Clears the target too, so a later confirm without a new OpenImagePreview cannot write to
        // the old target.
        CancelImagePreview();
    }

    /// <summary>
    /// Resets path and target along with closing, so no stale path is confirmed later.
    /// </summary>
    private void CancelImagePreview()
    {
        IsImagePreviewOpen = false;
        ImagePreviewPath = string.Empty;
        imagePreviewTarget = string.Empty;
    }

    /// <summary>
    /// Runs the adviser setup's own upload command. It needs the first-quarter view to exist, asks
    /// before replacing names already uploaded, and saves the input data when names end up present.
    /// </summary>
    private async Task UploadStudentNamesAsync()
    {
        StudentNamesUploadStatus = string.Empty;
        // Q1View is null until the class-ranking view has been opened, and the upload cannot run
        // without it.
        var upload = AdviserSetup.Q1View?.UploadNamesCommand;
        if (upload is null)
        {
            StudentNamesUploadStatus = "Open Class Ranking first before uploading names.";
            return;
        }

        if (AdviserSetup.HasUploadedNames)
        {
            var shouldReplace = AppMessageBox.ShowChoice(
                "Student names are already uploaded. Do you want to replace the existing list with a new Upload Names file?",
                "Replace Uploaded Names",
                "Replace",
                "Cancel",
                MessageBoxImage.Warning);

            if (!shouldReplace)
            {
                StudentNamesUploadStatus = "Upload cancelled.";
                return;
            }

            // The flag is cleared before the upload so that HasUploadedNames turning true
            // afterwards reflects the new file.
            AdviserSetup.HasUploadedNames = false;
        }

        var hadNamesBeforeUpload = AdviserSetup.HasUploadedNames;
        // The outcome is read from HasUploadedNames after the command finishes, since the command
        // returns no result.
        await upload.ExecuteAsync(null);
        if (!hadNamesBeforeUpload && AdviserSetup.HasUploadedNames)
        {
            StudentNamesUploadStatus = "Student names uploaded successfully.";
        }
        else if (!AdviserSetup.HasUploadedNames)
        {
            StudentNamesUploadStatus = "Upload was not completed.";
        }

        // An exception from the save is not caught here; it goes to the async command.
        if (AdviserSetup.HasUploadedNames)
        {
            SaveInputData();
        }
    }

    /// <summary>
    /// Lets the user pick a path, builds a one-sheet workbook with ClosedXML, has MainViewModel's
    /// static writer fill the sheet, and saves it. Any exception while building or saving is
    /// reported in a message box instead of being thrown.
    /// </summary>
    private void DownloadStudentNamesTemplate()
    {
        var dialog = new SaveFileDialog
        {
            Title = "Download Student Names Template",
            FileName = "CyreDor_Student_Names_Template.xlsx",
            Filter = "Excel Workbook (*.xlsx)|*.xlsx"
        };

        // ShowDialog returns a nullable bool; anything other than true (cancel or close) ends
        // without writing a file.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            using var workbook = new XLWorkbook();
            var worksheet = workbook.Worksheets.Add("Student Names");
            MainViewModel.WriteClassRecordNamesTemplateWorksheet(worksheet);
            workbook.SaveAs(dialog.FileName);

            AppMessageBox.Show(
                "Student names template downloaded successfully.",
                "Template Downloaded",
                MessageBoxImage.Information,
                dialog.FileName);
        }
        catch (Exception ex)
        {
            AppMessageBox.Show(
                "Unable to download the template: " + ex.Message,
                "Template Download Failed",
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Appends the school year after the last option and selects it, after checking
    /// CanAddSchoolYear again in case the command ran while access was off.
    /// </summary>
    private void AddSchoolYear()
    {
        if (!CanAddSchoolYear())
        {
            AppMessageBox.Show("Premium Account is required to add another school year.", "Premium Required", MessageBoxImage.Information);
            return;
        }

        // An empty list falls back to a fixed year pair, so the method always has text to parse.
        var lastYear = SchoolYearOptions.Count > 0 ? SchoolYearOptions[^1] : "2028-2029";
        var parts = lastYear.Split('-', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // The text must be two integers around a hyphen; otherwise the start year falls back to
        // the same value as the built-in pair.
        if (parts.Length != 2 || !int.TryParse(parts[0], out var startYear) || !int.TryParse(parts[1], out _))
        {
            startYear = 2028;
        }

        // For a last option starting at year N, the new option is (N+1)-(N+2).
        var nextStartYear = startYear + 1;
        var nextSchoolYear = $"{nextStartYear}-{nextStartYear + 1}";
        // Adds the year only if missing, but selects it either way.
        if (!SchoolYearOptions.Contains(nextSchoolYear))
        {
            SchoolYearOptions.Add(nextSchoolYear);
        }

        SchoolYear = nextSchoolYear;
    }

    /// <summary>
    /// True when the logged-in user is an admin or the activation service reports activation; this
    /// is also the command's CanExecute.
    /// </summary>
    private static bool CanAddSchoolYear()
    {
        return LoginSecurityService.IsCurrentUserAdmin || OnlineActivationService.IsActivated;
    }

    /// <summary>
    /// Fills the adviser slots with the full subject list for the selected level, clears the
    /// remaining slots of the 20, and replaces integrated subjects. When the list has MAPEH, the
    /// two slots after it become its sub-subjects.
    /// </summary>
    private void AddFullSubjects()
    {
        var subjects = GetFullSubjectPackageForEducationLevel(SelectedEducationLevel);
        if (subjects.Count == 0)
        {
            AppMessageBox.Show("A full subject package is not available for the selected education level.", "Subject Package Not Available", MessageBoxImage.Information);
            return;
        }

        // Slots past the list's length are cleared, so leftovers from a longer earlier list do not
        // stay.
        for (var index = 0; index < 20; index++)
        {
            SetAdviserSubjectName(index, index < subjects.Count ? subjects[index] : string.Empty);
        }

        // At least 3 slots stay visible; the elementary and junior high lists give 10 and the
        // senior high list gives 5.
        AdviserSetup.VisibleSubjectCount = Math.Max(3, subjects.Count);
        AdviserSetup.IntegratedSubjects.Clear();

        // In both lists that contain it, MAPEH is at index 6, so the definition gets main index 6
        // and start index 7, covering slots 7 and 8, which hold the two sub-subject names.
        var mapehIndex = subjects.FindIndex(subject => string.Equals(subject, "MAPEH", StringComparison.OrdinalIgnoreCase));
        if (mapehIndex >= 0)
        {
            AdviserSetup.IntegratedSubjects.Add(new IntegratedSubjectDefinition
            {
                MainSubjectName = "MAPEH",
                MainSubjectIndex = mapehIndex,
                StartIndex = mapehIndex + 1,
                IsIncludedInFinalGrade = true,
                SubSubjectNames = new List<string> { "Music & Arts", "PE & Health" }
            });
        }

        RefreshProfileCompletion();
        // Set after RefreshProfileCompletion, which would otherwise overwrite the message.
        SaveProfileStatus = "Full subject package added. Save Input Data to apply it to Class Ranking.";
    }

    /// <summary>
    /// Validates, then runs the save pipeline with IsSavingProfile on: re-applies the identity,
    /// trims text, pushes the education system to both setups, syncs and refreshes them, writes the
    /// file, bumps the student list version and recomputes completion. InputDataSaved is raised
    /// only when all of this completes.
    /// </summary>
    private async Task SaveProfileAsync()
    {
        // Validation failure returns before any state changes; the warning has already been shown.
        if (!ValidateAdvisoryIntegratedSubjectUsage())
        {
            return;
        }

        IsSavingProfile = true;
        SaveProfileStatus = "Saving Input Data...";
        try
        {
            // The awaited delays let the dispatcher render the busy flag and status changes
            // between the synchronous steps.
            await Task.Delay(120);

            // Runs before trimming so the locked names are current before the trim checks them.
            ApplyRegisteredUserIdentity();
            NormalizeInputDataText();
            // Both setups receive the system again, even when OnSelectedEducationSystemChanged has
            // already synced it.
            AdviserSetup.SelectedQuarterCountOption = SelectedEducationSystem;
            ClassRecordSetup.SelectedQuarterCountOption = SelectedEducationSystem;
            AdviserSetup.SyncClassRankingSetupFromProfile();
            ClassRecordSetup.SyncClassRecordSetupFromProfile();
            AdviserSetup.RefreshClassIdentityDisplay();
            ClassRecordSetup.RefreshClassIdentityDisplay();
            // Writes the file after syncing so the saved state matches what both setups now hold.
            SaveInputData();
            await Task.Delay(120);
            // Incremented as a change signal on the adviser setup after the save.
            AdviserSetup.StudentListVersion++;
            RefreshProfileCompletion();

            // The completion message replaces the one RefreshProfileCompletion just set;
            // SaveProfileProgress is a rounded percentage, so 100 means every check passed.
            SaveProfileStatus = SaveProfileProgress >= 100
                ? "Input Data complete and saved."
                : $"Input Data saved. Completion is {SaveProfileProgress:0}%.";
            await Task.Delay(450);
        }
        finally
        {
            IsSavingProfile = false;
        }
        // Raised after finally, so IsSavingProfile is already false when handlers run.
        InputDataSaved?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// For advisers, rejects MAPEH and its two sub-subject names typed into regular slots that no
    /// integrated definition covers; non-advisers always pass. Names are trimmed and compared
    /// case-insensitively, and each is reported once.
    /// </summary>
    private bool ValidateAdvisoryIntegratedSubjectUsage()
    {
        if (!IsAdviserSelected)
        {
            return true;
        }

        var reservedSubjects = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "MAPEH",
            "Music & Arts",
            "PE & Health"
        };

        // Select keeps the slot index with each name so coverage can be checked per slot. Example:
        // "PE & Health" in slot 12 with only the definition from AddFullSubjects (slots 6 to 8) is
        // reported.
        var usedReservedSubjects = GetAdviserSubjectNames()
            .Select((name, index) => new { Name = (name ?? string.Empty).Trim(), Index = index })
            .Where(subject => reservedSubjects.Contains(subject.Name) && !IsSubjectIndexPartOfIntegratedSubject(subject.Index))
            .Select(subject => subject.Name)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (usedReservedSubjects.Count == 0)
        {
            return true;
        }

        AppMessageBox.Show(
            "Please use the Integrated Subject button for " +
            string.Join(", ", usedReservedSubjects) +
            " instead of typing them directly in the regular subject fields.",
            "Use Integrated Subject",
            MessageBoxImage.Warning);
        return false;
    }

    /// <summary>
    /// A slot belongs to an integrated subject if it is a definition's main slot or lies in
    /// [StartIndex, StartIndex + number of sub-subjects); &amp;&amp; binds tighter than ||. With
    /// StartIndex 7 and two names, slots 7 and 8 qualify.
    /// </summary>
    private bool IsSubjectIndexPartOfIntegratedSubject(int subjectIndex)
    {
        return AdviserSetup.IntegratedSubjects.Any(definition =>
            definition.MainSubjectIndex == subjectIndex ||
            subjectIndex >= definition.StartIndex &&
            subjectIndex < definition.StartIndex + definition.SubSubjectNames.Count);
    }

    /// <summary>
    /// Any property change on either setup can affect completion, such as grade, section or subject
    /// slots.
    /// </summary>
    private void OnSetupPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        RefreshProfileCompletion();
    }

    /// <summary>
    /// Saves right after a roster or header-row change in either setup, except during loading or
    /// snapshot restores; save errors are swallowed so a failed write does not escape the setup's
    /// event.
    /// </summary>
    private void OnStudentRosterChanged(object? sender, EventArgs e)
    {
        if (_isApplyingInputDataStore || _isRestoringClassSetupSnapshot)
        {
            return;
        }

        try
        {
            SaveInputData();
            RefreshProfileCompletion();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Moves per-entry listeners with the collection: removed rows are detached so they stop
    /// raising updates here, and added rows are attached. A new row with a blank grade gets the
    /// first grade option.
    /// </summary>
    private void OnClassRecordEntriesChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems is not null)
        {
            foreach (ClassRecordEntry entry in e.OldItems)
            {
                entry.PropertyChanged -= OnClassRecordEntryPropertyChanged;
            }
        }

        if (e.NewItems is not null)
        {
            foreach (ClassRecordEntry entry in e.NewItems)
            {
                entry.PropertyChanged += OnClassRecordEntryPropertyChanged;
                // Setting the grade here fires the row's PropertyChanged, which already reaches
                // OnClassRecordEntryPropertyChanged because the listener was attached on the line
                // above.
                if (string.IsNullOrWhiteSpace(entry.GradeLevel))
                {
                    entry.GradeLevel = ClassSetupGradeOptions.FirstOrDefault() ?? string.Empty;
                }
            }
        }

        // The snapshot is taken before persisting, and both steps do nothing while a restore is
        // running.
        UpdateClassSetupSnapshot();
        RefreshProfileCompletion();
        TryPersistCompleteClassRecordSetup();
    }

    /// <summary>
    /// When a row's grade is blanked and a snapshot has one for it, the grade is put back and only
    /// completion is refreshed. The write happens under the restore flag, so the nested
    /// property-change call skips the snapshot update and the save.
    /// </summary>
    private void OnClassRecordEntryPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is ClassRecordEntry entry &&
            e.PropertyName == nameof(ClassRecordEntry.GradeLevel) &&
            TryRestoreClassRecordEntryGrade(entry))
        {
            RefreshProfileCompletion();
            return;
        }

        // Any other row edit refreshes the snapshot, completion, and the file when every
        // configured row is complete.
        UpdateClassSetupSnapshot();
        RefreshProfileCompletion();
        TryPersistCompleteClassRecordSetup();
    }

    /// <summary>
    /// Writes the file only when there is at least one non-empty class-setup row and each such row
    /// has subject, grade and section. A partly filled row blocks the save, and save errors are
    /// swallowed.
    /// </summary>
    private void TryPersistCompleteClassRecordSetup()
    {
        if (_isApplyingInputDataStore || _isRestoringClassSetupSnapshot)
        {
            return;
        }

        var configuredEntries = ClassRecordSetup.ClassRecordEntries
            .Where(HasAnyClassSetupValue)
            .ToList();

        // Rows with all three values blank are excluded above, so an empty extra row does not
        // block the save.
        if (configuredEntries.Count == 0 ||
            configuredEntries.Any(entry =>
                !HasValue(entry.SubjectName) ||
                !HasValue(entry.GradeLevel) ||
                !HasValue(entry.SectionName)))
        {
            return;
        }

        try
        {
            SaveInputData();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Called by the owner: if snapshot rows exist and every current row is empty, replaces the
    /// rows with new entries built from the snapshot. The restore flag keeps the collection handler
    /// from snapshotting or saving these rows on the way in.
    /// </summary>
    public void RestoreClassSetupIfCleared()
    {
        if (_isRestoringClassSetupSnapshot || _lastClassSetupSnapshot.Count == 0)
        {
            return;
        }

        // Any row with a value means the setup was not cleared, so nothing is restored.
        if (ClassRecordSetup.ClassRecordEntries.Any(HasAnyClassSetupValue))
        {
            return;
        }

        _isRestoringClassSetupSnapshot = true;
        try
        {
            ClassRecordSetup.ClassRecordEntries.Clear();
            foreach (var entry in _lastClassSetupSnapshot)
            {
                ClassRecordSetup.ClassRecordEntries.Add(entry.ToEntry());
            }
        }
        finally
        {
            _isRestoringClassSetupSnapshot = false;
        }

        RefreshProfileCompletion();
    }

    /// <summary>
    /// Records the current non-empty rows as the new snapshot, first filling blank grades from the
    /// old snapshot. An all-empty state leaves the previous snapshot in place so
    /// RestoreClassSetupIfCleared can use it.
    /// </summary>
    private void UpdateClassSetupSnapshot()
    {
        if (_isRestoringClassSetupSnapshot)
        {
            return;
        }

        // Grades are filled in before the copy, so a row whose grade was just blanked is
        // snapshotted with its previous grade.
        PreserveMissingClassSetupGrades();

        var entries = ClassRecordSetup.ClassRecordEntries
            .Where(HasAnyClassSetupValue)
            .Select(ClassRecordEntrySnapshot.FromEntry)
            .ToList();

        if (entries.Count == 0)
        {
            return;
        }

        _lastClassSetupSnapshot.Clear();
        _lastClassSetupSnapshot.AddRange(entries);
    }

    /// <summary>
    /// Returns true only if the row's grade was blank and a matching snapshot row supplied a
    /// non-blank grade, which is then written under the restore flag.
    /// </summary>
    private bool TryRestoreClassRecordEntryGrade(ClassRecordEntry entry)
    {
        if (_isRestoringClassSetupSnapshot || !string.IsNullOrWhiteSpace(entry.GradeLevel))
        {
            return false;
        }

        // Lookup is by subject and section first, then by position (see FindClassSetupSnapshot).
        var snapshot = FindClassSetupSnapshot(entry);
        var gradeLevel = snapshot?.GradeLevel;
        if (string.IsNullOrWhiteSpace(gradeLevel))
        {
            return false;
        }

        _isRestoringClassSetupSnapshot = true;
        try
        {
            entry.GradeLevel = gradeLevel;
        }
        finally
        {
            _isRestoringClassSetupSnapshot = false;
        }

        return true;
    }

    /// <summary>
    /// Writes snapshot grades into every live row whose grade is blank, using the same lookup as
    /// single-row restores. Does nothing before the first snapshot exists.
    /// </summary>
    private void PreserveMissingClassSetupGrades()
    {
        if (_lastClassSetupSnapshot.Count == 0)
        {
            return;
        }

        foreach (var entry in ClassRecordSetup.ClassRecordEntries)
        {
            if (string.IsNullOrWhiteSpace(entry.GradeLevel))
            {
                var gradeLevel = FindClassSetupSnapshot(entry)?.GradeLevel;
                if (!string.IsNullOrWhiteSpace(gradeLevel))
                {
                    entry.GradeLevel = gradeLevel;
                }
            }
        }
    }

    /// <summary>
    /// Matches a live row to a snapshot row: first by trimmed subject and section,
    /// case-insensitively, when both are filled, otherwise by the row's position. Example: a row at
    /// index 2 with a blank subject gets snapshot row 2 if there are at least three.
    /// </summary>
    private ClassRecordEntrySnapshot? FindClassSetupSnapshot(ClassRecordEntry entry)
    {
        var subjectName = entry.SubjectName?.Trim();
        var sectionName = entry.SectionName?.Trim();
        // Rows without a subject or section never match here because of the HasValue checks, and
        // fall through to the position lookup.
        var exactSnapshot = _lastClassSetupSnapshot.FirstOrDefault(snapshot =>
            HasValue(subjectName) &&
            HasValue(sectionName) &&
            string.Equals(snapshot.SubjectName.Trim(), subjectName, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(snapshot.SectionName.Trim(), sectionName, StringComparison.OrdinalIgnoreCase));

        if (exactSnapshot is not null)
        {
            return exactSnapshot;
        }

        // A row not in the collection gives -1, and an index past the snapshot's end gives null.
        var index = ClassRecordSetup.ClassRecordEntries.IndexOf(entry);
        return index >= 0 && index < _lastClassSetupSnapshot.Count
            ? _lastClassSetupSnapshot[index]
            : null;
    }

    /// <summary>
    /// A row counts as configured if any one of subject, grade or section has non-whitespace text.
    /// </summary>
    private static bool HasAnyClassSetupValue(ClassRecordEntry entry)
    {
        return HasValue(entry.SubjectName) ||
               HasValue(entry.GradeLevel) ||
               HasValue(entry.SectionName);
    }

    /// <summary>
    /// Immutable in-memory copy of a class-setup row, kept only in _lastClassSetupSnapshot and
    /// never serialized. Sub-component lists are rebuilt from Clone results in both directions, so
    /// the snapshot never holds a live row's lists.
    /// </summary>
    private sealed record ClassRecordEntrySnapshot(
        string SubjectName,
        string GradeLevel,
        string SectionName,
        string Component1Name,
        string Component2Name,
        string Component3Name,
        string Component1Percentage,
        string Component2Percentage,
        string Component3Percentage,
        bool Component1SubComponentsEnabled,
        bool Component2SubComponentsEnabled,
        bool Component3SubComponentsEnabled,
        List<ClassRecordSubComponent> Component1SubComponents,
        List<ClassRecordSubComponent> Component2SubComponents,
        List<ClassRecordSubComponent> Component3SubComponents,
        string AssessmentSt1Percentage,
        string AssessmentSt2Percentage,
        string AssessmentTePercentage)
    {
        public static ClassRecordEntrySnapshot FromEntry(ClassRecordEntry entry)
        {
            return new ClassRecordEntrySnapshot(
                entry.SubjectName,
                entry.GradeLevel,
                entry.SectionName,
                entry.Component1Name,
                entry.Component2Name,
                entry.Component3Name,
                entry.Component1Percentage,
                entry.Component2Percentage,
                entry.Component3Percentage,
                entry.Component1SubComponentsEnabled,
                entry.Component2SubComponentsEnabled,
                entry.Component3SubComponentsEnabled,
                entry.Component1SubComponents.Select(group => group.Clone()).ToList(),
                entry.Component2SubComponents.Select(group => group.Clone()).ToList(),
                entry.Component3SubComponents.Select(group => group.Clone()).ToList(),
                entry.AssessmentSt1Percentage,
                entry.AssessmentSt2Percentage,
                entry.AssessmentTePercentage);
        }

        /// <summary>
        /// Copies the stored values back without the blank-to-default fallbacks that
        /// ClassRecordEntryStore.ToEntry applies.
        /// </summary>
        public ClassRecordEntry ToEntry()
        {
            return new ClassRecordEntry
            {
                SubjectName = SubjectName,
                GradeLevel = GradeLevel,
                SectionName = SectionName,
                Component1Name = Component1Name,
                Component2Name = Component2Name,
                Component3Name = Component3Name,
                Component1Percentage = Component1Percentage,
                Component2Percentage = Component2Percentage,
                Component3Percentage = Component3Percentage,
                Component1SubComponentsEnabled = Component1SubComponentsEnabled,
                Component2SubComponentsEnabled = Component2SubComponentsEnabled,
                Component3SubComponentsEnabled = Component3SubComponentsEnabled,
                Component1SubComponents = Component1SubComponents.Select(group => group.Clone()).ToList(),
                Component2SubComponents = Component2SubComponents.Select(group => group.Clone()).ToList(),
                Component3SubComponents = Component3SubComponents.Select(group => group.Clone()).ToList(),
                AssessmentSt1Percentage = AssessmentSt1Percentage,
                AssessmentSt2Percentage = AssessmentSt2Percentage,
                AssessmentTePercentage = AssessmentTePercentage
            };
        }
    }

    /// <summary>
    /// Recomputes completion from a list of pass/fail checks: 14 base fields, plus 4 adviser checks
    /// when the status is Adviser, plus one check for a fully filled class-setup row. Example: an
    /// adviser with 14 of 19 checks passing gets Math.Round(73.68), which is 74 percent. Nickname,
    /// department head, middle initial and the two other images are not counted.
    /// </summary>
    private void RefreshProfileCompletion()
    {
        var requiredValues = new List<bool>
        {
            HasValue(FirstName),
            HasValue(LastName),
            HasValue(Region),
            HasValue(Division),
            HasValue(District),
            HasValue(City),
            HasValue(SchoolName),
            HasValue(SchoolId),
            HasValue(SchoolPrincipalName),
            HasValue(SchoolYear),
            HasValue(SelectedEducationSystem),
            HasValue(SelectedEducationLevel),
            HasValue(SelectedTeacherStatus),
            HasValue(SchoolLogoPath)
        };

        // Adviser checks: grade, section, at least 3 named subject slots, and a teacher for every
        // named slot.
        if (IsAdviserSelected)
        {
            requiredValues.Add(HasValue(AdviserSetup.GradeLevel));
            requiredValues.Add(HasValue(AdviserSetup.SectionName));
            requiredValues.Add(GetFilledAdviserSubjectCount() >= 3);
            requiredValues.Add(AreTeachersFilledForConfiguredSubjects());
        }

        // At least one row must have subject, grade and section all filled.
        requiredValues.Add(ClassRecordSetup.ClassRecordEntries.Any(entry =>
            HasValue(entry.SubjectName) &&
            HasValue(entry.GradeLevel) &&
            HasValue(entry.SectionName)));

        var completedCount = requiredValues.Count(value => value);
        IsInputDataComplete = requiredValues.All(value => value);
        // The list always has at least 15 checks, and rounding is to the nearest whole percent.
        SaveProfileProgress = requiredValues.Count == 0
            ? 0
            : Math.Round(completedCount * 100d / requiredValues.Count);

        // Overwrites SaveProfileStatus, so callers that want their own message set it after
        // calling this method.
        SaveProfileStatus = IsInputDataComplete
            ? "All required Input Data fields are complete."
            : $"{completedCount} of {requiredValues.Count} required Input Data fields completed.";
    }

    /// <summary>
    /// Counts named slots among all 20, not only the visible ones.
    /// </summary>
    private int GetFilledAdviserSubjectCount()
    {
        return GetAdviserSubjectNames().Count(HasValue);
    }

    /// <summary>
    /// Fails when any named slot lacks a teacher, and also fails when no slot is named at all.
    /// </summary>
    private bool AreTeachersFilledForConfiguredSubjects()
    {
        var subjects = GetAdviserSubjectNames();
        var teachers = GetAdviserSubjectTeacherNames();

        for (var index = 0; index < subjects.Count; index++)
        {
            if (HasValue(subjects[index]) && !HasValue(teachers[index]))
            {
                return false;
            }
        }

        return subjects.Any(HasValue);
    }

    /// <summary>
    /// Reads the 20 fixed subject properties into an array indexed 0 to 19; SetAdviserSubjectName
    /// writes them with the same mapping.
    /// </summary>
    private IReadOnlyList<string> GetAdviserSubjectNames()
    {
        return new[]
        {
            AdviserSetup.Subject1Name,
            AdviserSetup.Subject2Name,
            AdviserSetup.Subject3Name,
            AdviserSetup.Subject4Name,
            AdviserSetup.Subject5Name,
            AdviserSetup.Subject6Name,
            AdviserSetup.Subject7Name,
            AdviserSetup.Subject8Name,
            AdviserSetup.Subject9Name,
            AdviserSetup.Subject10Name,
            AdviserSetup.Subject11Name,
            AdviserSetup.Subject12Name,
            AdviserSetup.Subject13Name,
            AdviserSetup.Subject14Name,
            AdviserSetup.Subject15Name,
            AdviserSetup.Subject16Name,
            AdviserSetup.Subject17Name,
            AdviserSetup.Subject18Name,
            AdviserSetup.Subject19Name,
            AdviserSetup.Subject20Name
        };
    }

    /// <summary>
    /// Teacher names in the same 0 to 19 order as GetAdviserSubjectNames, so index i in both lists
    /// refers to the same slot.
    /// </summary>
    private IReadOnlyList<string> GetAdviserSubjectTeacherNames()
    {
        return new[]
        {
            AdviserSetup.Subject1TeacherName,
            AdviserSetup.Subject2TeacherName,
            AdviserSetup.Subject3TeacherName,
            AdviserSetup.Subject4TeacherName,
            AdviserSetup.Subject5TeacherName,
            AdviserSetup.Subject6TeacherName,
            AdviserSetup.Subject7TeacherName,
            AdviserSetup.Subject8TeacherName,
            AdviserSetup.Subject9TeacherName,
            AdviserSetup.Subject10TeacherName,
            AdviserSetup.Subject11TeacherName,
            AdviserSetup.Subject12TeacherName,
            AdviserSetup.Subject13TeacherName,
            AdviserSetup.Subject14TeacherName,
            AdviserSetup.Subject15TeacherName,
            AdviserSetup.Subject16TeacherName,
            AdviserSetup.Subject17TeacherName,
            AdviserSetup.Subject18TeacherName,
            AdviserSetup.Subject19TeacherName,
            AdviserSetup.Subject20TeacherName
        };
    }

    /// <summary>
    /// Whitespace-only text counts as missing everywhere in the completion and class-setup checks.
    /// </summary>
    private static bool HasValue(string? value)
    {
        return !string.IsNullOrWhiteSpace(value);
    }

    /// <summary>
    /// Rebuilds both grade option lists from the selected level and moves any adviser or class
    /// grade outside the new range to the first option. A level that is not in canonical form is
    /// rewritten first, and the resulting change handler calls this method again.
    /// </summary>
    private void RefreshGradeOptionsByEducationLevel()
    {
        var normalizedEducationLevel = NormalizeEducationLevel(SelectedEducationLevel);
        // The property setter fires OnSelectedEducationLevelChanged, which rebuilds the options,
        // so this call can stop here.
        if (!string.Equals(SelectedEducationLevel, normalizedEducationLevel, StringComparison.Ordinal))
        {
            SelectedEducationLevel = normalizedEducationLevel;
            return;
        }

        // Example: junior high gives 7 to 10, so Range(7, 4) produces "7", "8", "9", "10".
        var (minGrade, maxGrade) = GetGradeRangeForEducationLevel(normalizedEducationLevel);
        var values = Enumerable.Range(minGrade, maxGrade - minGrade + 1)
            .Select(grade => grade.ToString())
            .ToList();

        // ReplaceOptions leaves the list alone when it already matches, so a bound selection is
        // not reset for nothing.
        ReplaceOptions(ClassSetupGradeOptions, values);
        ReplaceOptions(AdviserGradeOptions, values);

        if (!AdviserGradeOptions.Contains(AdviserSetup.GradeLevel))
        {
            AdviserSetup.GradeLevel = AdviserGradeOptions[0];
        }

        // Rows with a blank or out-of-range grade are moved to the lowest grade of the new level.
        foreach (var entry in ClassRecordSetup.ClassRecordEntries)
        {
            if (string.IsNullOrWhiteSpace(entry.GradeLevel) || !ClassSetupGradeOptions.Contains(entry.GradeLevel))
            {
                entry.GradeLevel = ClassSetupGradeOptions[0];
            }
        }
    }

    /// <summary>
    /// Maps "Elementary" and "Secondary" to their full options; an exact known option passes
    /// through, and anything else, including blank, becomes the first option. The known-option
    /// check is case-sensitive.
    /// </summary>
    private string NormalizeEducationLevel(string? educationLevel)
    {
        var value = (educationLevel ?? string.Empty).Trim();
        if (string.Equals(value, "Elementary", StringComparison.OrdinalIgnoreCase))
        {
            return "Elementary (Gr. 4-6)";
        }

        if (string.Equals(value, "Secondary", StringComparison.OrdinalIgnoreCase))
        {
            return "Junior High School (Gr. 7-10)";
        }

        return EducationLevelOptions.Contains(value) ? value : EducationLevelOptions[0];
    }

    /// <summary>
    /// Maps "Four-term Structure" to "Four-quarter Structure", keeps a listed option, and otherwise
    /// returns the current selection, so blank or unknown input leaves the setting unchanged.
    /// </summary>
    private string NormalizeEducationSystem(string? educationSystem)
    {
        var value = (educationSystem ?? string.Empty).Trim();

        if (string.Equals(value, "Four-term Structure", StringComparison.OrdinalIgnoreCase))
        {
            return "Four-quarter Structure";
        }

        return EducationSystemOptions.Contains(value) ? value : SelectedEducationSystem;
    }

    /// <summary>
    /// Removes hyphens and spaces and lowercases before matching, so "Non-Adviser", "non adviser"
    /// and "Subject Teacher" all map to "Non Adviser". Other text falls back to a case-insensitive
    /// match against the options, then to "Adviser", which is also the result for blank input.
    /// </summary>
    private string NormalizeTeacherStatus(string? teacherStatus)
    {
        var value = (teacherStatus ?? string.Empty).Trim();
        var normalized = value
            .Replace("-", string.Empty, StringComparison.Ordinal)
            .Replace(" ", string.Empty, StringComparison.Ordinal)
            .ToLowerInvariant();

        return normalized switch
        {
            "adviser" or "advisor" => AdviserTeacherStatus,
            "nonadviser" or "nonadvisor" or "subjectteacher" => NonAdviserTeacherStatus,
            _ => TeacherStatusOptions.FirstOrDefault(option => string.Equals(option, value, StringComparison.OrdinalIgnoreCase))
                ?? AdviserTeacherStatus
        };
    }

    /// <summary>
    /// Exact level names select 7 to 10 or 11 to 12; anything else, including elementary, gives 4
    /// to 6.
    /// </summary>
    private static (int MinGrade, int MaxGrade) GetGradeRangeForEducationLevel(string educationLevel)
    {
        if (string.Equals(educationLevel, "Junior High School (Gr. 7-10)", StringComparison.OrdinalIgnoreCase))
        {
            return (7, 10);
        }

        if (string.Equals(educationLevel, "Senior High School (Gr. 11-12)", StringComparison.OrdinalIgnoreCase))
        {
            return (11, 12);
        }

        return (4, 6);
    }

    /// <summary>
    /// Full subject list per level, matched by prefix, with "Secondary" treated as junior high. The
    /// elementary and junior high lists put MAPEH at index 6 followed by its two sub-subjects,
    /// which AddFullSubjects relies on. An unknown level gives an empty list.
    /// </summary>
    private static List<string> GetFullSubjectPackageForEducationLevel(string? educationLevel)
    {
        var value = (educationLevel ?? string.Empty).Trim();

        if (value.StartsWith("Elementary", StringComparison.OrdinalIgnoreCase))
        {
            return new List<string>
            {
                "Filipino",
                "English",
                "Mathematics",
                "Science",
                "Araling Panlipunan",
                "EPP/ TLE",
                "MAPEH",
                "Music & Arts",
                "PE & Health",
                "GMRC"
            };
        }

        if (value.StartsWith("Junior High School", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("Secondary", StringComparison.OrdinalIgnoreCase))
        {
            return new List<string>
            {
                "Filipino",
                "English",
                "Mathematics",
                "Science",
                "Araling Panlipunan",
                "TLE",
                "MAPEH",
                "Music & Arts",
                "PE & Health",
                "ESP"
            };
        }

        if (value.StartsWith("Senior High School", StringComparison.OrdinalIgnoreCase))
        {
            return new List<string>
            {
                "Effective Communication",
                "Life Skills",
                "General Mathematics",
                "General Science",
                "Philippine History and Society"
            };
        }

        return new List<string>();
    }

    /// <summary>
    /// Adviser suggestions leave out MAPEH and its sub-subjects, which are entered through
    /// integrated subjects instead.
    /// </summary>
    private void RefreshAdvisorySubjectSuggestions()
    {
        ReplaceOptions(AdvisorySubjectSuggestions, GetAdvisorySubjectSuggestionsForEducationLevel(SelectedEducationLevel));
    }

    /// <summary>
    /// Class-setup suggestions use the full list, sub-subjects included.
    /// </summary>
    private void RefreshClassSetupSubjectSuggestions()
    {
        ReplaceOptions(ClassSetupSubjectSuggestions, GetFullSubjectPackageForEducationLevel(SelectedEducationLevel));
    }

    /// <summary>
    /// Same level matching as the full list, but without the MAPEH entries; an unknown level gives
    /// no suggestions.
    /// </summary>
    private static IReadOnlyList<string> GetAdvisorySubjectSuggestionsForEducationLevel(string? educationLevel)
    {
        var value = (educationLevel ?? string.Empty).Trim();

        if (value.StartsWith("Elementary", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("Elementary", StringComparison.OrdinalIgnoreCase))
        {
            return new List<string>
            {
                "Filipino",
                "English",
                "Mathematics",
                "Science",
                "Araling Panlipunan",
                "EPP/ TLE",
                "GMRC"
            };
        }

        if (value.StartsWith("Junior High School", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("Secondary", StringComparison.OrdinalIgnoreCase))
        {
            return new List<string>
            {
                "Filipino",
                "English",
                "Mathematics",
                "Science",
                "Araling Panlipunan",
                "TLE",
                "ESP"
            };
        }

        if (value.StartsWith("Senior High School", StringComparison.OrdinalIgnoreCase))
        {
            return new List<string>
            {
                "Effective Communication",
                "Life Skills",
                "General Mathematics",
                "General Science",
                "Philippine History and Society"
            };
        }

        return new List<string>();
    }

    /// <summary>
    /// Writes slot subjectIndex (0 to 19) to the matching adviser subject property; any other index
    /// is ignored.
    /// </summary>
    private void SetAdviserSubjectName(int subjectIndex, string value)
    {
        switch (subjectIndex)
        {
            case 0:
                AdviserSetup.Subject1Name = value;
                return;
            case 1:
                AdviserSetup.Subject2Name = value;
                return;
            case 2:
                AdviserSetup.Subject3Name = value;
                return;
            case 3:
                AdviserSetup.Subject4Name = value;
                return;
            case 4:
                AdviserSetup.Subject5Name = value;
                return;
            case 5:
                AdviserSetup.Subject6Name = value;
                return;
            case 6:
                AdviserSetup.Subject7Name = value;
                return;
            case 7:
                AdviserSetup.Subject8Name = value;
                return;
            case 8:
                AdviserSetup.Subject9Name = value;
                return;
            case 9:
                AdviserSetup.Subject10Name = value;
                return;
            case 10:
                AdviserSetup.Subject11Name = value;
                return;
            case 11:
                AdviserSetup.Subject12Name = value;
                return;
            case 12:
                AdviserSetup.Subject13Name = value;
                return;
            case 13:
                AdviserSetup.Subject14Name = value;
                return;
            case 14:
                AdviserSetup.Subject15Name = value;
                return;
            case 15:
                AdviserSetup.Subject16Name = value;
                return;
            case 16:
                AdviserSetup.Subject17Name = value;
                return;
            case 17:
                AdviserSetup.Subject18Name = value;
                return;
            case 18:
                AdviserSetup.Subject19Name = value;
                return;
            case 19:
                AdviserSetup.Subject20Name = value;
                return;
        }
    }

    /// <summary>
    /// Teacher counterpart of SetAdviserSubjectName, using the same index mapping; other indexes
    /// are ignored.
    /// </summary>
    private void SetAdviserSubjectTeacherName(int subjectIndex, string value)
    {
        switch (subjectIndex)
        {
            case 0:
                AdviserSetup.Subject1TeacherName = value;
                return;
            case 1:
                AdviserSetup.Subject2TeacherName = value;
                return;
            case 2:
                AdviserSetup.Subject3TeacherName = value;
                return;
            case 3:
                AdviserSetup.Subject4TeacherName = value;
                return;
            case 4:
                AdviserSetup.Subject5TeacherName = value;
                return;
            case 5:
                AdviserSetup.Subject6TeacherName = value;
                return;
            case 6:
                AdviserSetup.Subject7TeacherName = value;
                return;
            case 7:
                AdviserSetup.Subject8TeacherName = value;
                return;
            case 8:
                AdviserSetup.Subject9TeacherName = value;
                return;
            case 9:
                AdviserSetup.Subject10TeacherName = value;
                return;
            case 10:
                AdviserSetup.Subject11TeacherName = value;
                return;
            case 11:
                AdviserSetup.Subject12TeacherName = value;
                return;
            case 12:
                AdviserSetup.Subject13TeacherName = value;
                return;
            case 13:
                AdviserSetup.Subject14TeacherName = value;
                return;
            case 14:
                AdviserSetup.Subject15TeacherName = value;
                return;
            case 15:
                AdviserSetup.Subject16TeacherName = value;
                return;
            case 16:
                AdviserSetup.Subject17TeacherName = value;
                return;
            case 17:
                AdviserSetup.Subject18TeacherName = value;
                return;
            case 18:
                AdviserSetup.Subject19TeacherName = value;
                return;
            case 19:
                AdviserSetup.Subject20TeacherName = value;
                return;
        }
    }

    /// <summary>
    /// Replaces a bound option list's contents. When the sequence already matches element by
    /// element, it returns without touching the list, so no Clear notification reaches bound
    /// controls.
    /// </summary>
    private static void ReplaceOptions(ObservableCollection<string> target, IReadOnlyList<string> values)
    {
        if (target.SequenceEqual(values))
        {
            return;
        }

        target.Clear();
        foreach (var value in values)
        {
            target.Add(value);
        }
    }

    /// <summary>
    /// The three name handlers first let a locked identity revert the edit; when that happens, the
    /// nested change recalculates completion, so this call returns early.
    /// </summary>
    partial void OnFirstNameChanged(string value)
    {
        if (TryRestoreRegisteredUserIdentity())
        {
            return;
        }

        RefreshProfileCompletion();
    }

    partial void OnLastNameChanged(string value)
    {
        if (TryRestoreRegisteredUserIdentity())
        {
            return;
        }

        RefreshProfileCompletion();
    }

    partial void OnMiddleInitialChanged(string value)
    {
        if (TryRestoreRegisteredUserIdentity())
        {
            return;
        }

        RefreshProfileCompletion();
    }

    /// <summary>
    /// The generated setters call these hooks after the value changes; completion is recomputed
    /// even for fields it does not check, such as Nickname.
    /// </summary>
    partial void OnNicknameChanged(string value)
    {
        RefreshProfileCompletion();
    }

    partial void OnRegionChanged(string value)
    {
        RefreshProfileCompletion();
    }

    partial void OnDivisionChanged(string value)
    {
        RefreshProfileCompletion();
    }

    partial void OnDistrictChanged(string value)
    {
        RefreshProfileCompletion();
    }

    partial void OnCityChanged(string value)
    {
        RefreshProfileCompletion();
    }

    partial void OnSchoolNameChanged(string value)
    {
        RefreshProfileCompletion();
    }

    partial void OnSchoolIdChanged(string value)
    {
        RefreshProfileCompletion();
    }

    partial void OnDepartmentHeadNameChanged(string value)
    {
        RefreshProfileCompletion();
    }

    partial void OnSchoolPrincipalNameChanged(string value)
    {
        RefreshProfileCompletion();
    }

    partial void OnSchoolYearChanged(string value)
    {
        RefreshProfileCompletion();
    }

    partial void OnAdvisoryClassGradeSectionChanged(string value)
    {
        RefreshProfileCompletion();
    }

    /// <summary>
    /// Rewrites non-canonical input and returns, because the rewrite calls this handler again with
    /// the canonical value. Each setup is updated only when its value differs, which avoids
    /// redundant writes and change notifications between the setups.
    /// </summary>
    partial void OnSelectedEducationSystemChanged(string value)
    {
        var normalized = NormalizeEducationSystem(value);
        if (!string.Equals(value, normalized, StringComparison.Ordinal))
        {
            SelectedEducationSystem = normalized;
            return;
        }

        if (!string.Equals(AdviserSetup.SelectedQuarterCountOption, normalized, StringComparison.Ordinal))
        {
            AdviserSetup.SelectedQuarterCountOption = normalized;
        }

        if (!string.Equals(ClassRecordSetup.SelectedQuarterCountOption, normalized, StringComparison.Ordinal))
        {
            ClassRecordSetup.SelectedQuarterCountOption = normalized;
        }

        RefreshProfileCompletion();
    }

    /// <summary>
    /// Order: grade options first, so grades are valid before the suggestion lists and completion
    /// are recomputed.
    /// </summary>
    partial void OnSelectedEducationLevelChanged(string value)
    {
        RefreshGradeOptionsByEducationLevel();
        RefreshAdvisorySubjectSuggestions();
        RefreshClassSetupSubjectSuggestions();
        RefreshProfileCompletion();
    }

    /// <summary>
    /// Rewrites free-form status and returns; the re-entry with the canonical value raises
    /// IsAdviserSelected and refreshes completion, since the adviser checks depend on it.
    /// </summary>
    partial void OnSelectedTeacherStatusChanged(string value)
    {
        var normalized = NormalizeTeacherStatus(value);
        if (!string.Equals(value, normalized, StringComparison.Ordinal))
        {
            SelectedTeacherStatus = normalized;
            return;
        }

        OnPropertyChanged(nameof(IsAdviserSelected));
        RefreshProfileCompletion();
    }

    /// <summary>
    /// Keeps the lock message binding in step with the lock flag.
    /// </summary>
    partial void OnIsRegisteredUserIdentityLockedChanged(bool value)
    {
        OnPropertyChanged(nameof(RegisteredUserLockMessage));
    }

    /// <summary>
    /// Passes each new path, including empty and loaded values, to the owner's callback before
    /// refreshing completion.
    /// </summary>
    partial void OnProfilePicturePathChanged(string value)
    {
        _profilePictureChanged?.Invoke(value);
        RefreshProfileCompletion();
    }

    partial void OnSchoolLogoPathChanged(string value)
    {
        RefreshProfileCompletion();
    }

    partial void OnDivisionLogoPathChanged(string value)
    {
        RefreshProfileCompletion();
    }
}
