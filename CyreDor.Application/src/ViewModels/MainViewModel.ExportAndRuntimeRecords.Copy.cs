/*
 * Declares private nested records that let MainViewModel pass related export and runtime grading
 * data around as single immutable values. Positional records give init-only properties and
 * value-based equality.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CyreDor.Core.Models;
using System.Collections.Generic;

namespace CyreDor.Application.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// Holds one layout for each grade component (written, performance, assessment), so the
        /// three travel together.
        /// </summary>
        private sealed record ClassRecordTemplateExportLayout(
            ClassRecordTemplateComponentLayout Written,
            ClassRecordTemplateComponentLayout Performance,
            ClassRecordTemplateComponentLayout Assessment);

        /// <summary>
        /// Bundles a class entry and its students with the path the workbook is written to.
        /// </summary>
        private sealed record ClassRecordGradesheetWorkbookTarget(
            ClassRecordEntry ClassEntry,
            IReadOnlyList<Student> Students,
            string OutputPath);

        /// <summary>
        /// ClassIndex is stored beside Entry. Nothing here checks that the two refer to the same
        /// class.
        /// </summary>
        private sealed record ClassRecordGradesheetSubjectSelection(
            int ClassIndex,
            ClassRecordEntry Entry,
            IReadOnlyList<Student> Students);

        /// <summary>
        /// TermGrades uses nullable values, so a missing term grade stays null rather than becoming
        /// zero.
        /// </summary>
        private sealed record ClassRecordGradesheetSummaryStudentRow(
            string StudentName,
            bool IsFemale,
            IReadOnlyList<double?> TermGrades);

        /// <summary>
        /// Every list is a mutable List&lt;T&gt;, so record equality compares these lists by
        /// reference. Two snapshots with equal contents in separate lists are therefore unequal,
        /// and nothing here forces the lists to have matching lengths.
        /// </summary>
        private sealed record ClassRecordRuntimeSnapshot(
            List<Student> CurrentClassStudents,
            List<double?> RawAssessmentTotals,
            List<double?> PercentAssessmentTotals,
            List<double?> TransmutedAssessmentTotals,
            List<double?> WeightedAssessmentTotals,
            List<double?> RatioResults,
            List<double?> WeightedRatioResults,
            List<double?> RawPerformanceTotals,
            List<double?> PercentPerformanceTotals,
            List<double?> TransmutedPerformanceTotals,
            List<double?> WeightedPerformanceTotals,
            List<double?> PerformanceRatioResults,
            List<double?> WeightedPerformanceRatioResults,
            List<double?> WrittenScores,
            List<double?> PerformanceScores,
            List<double?> QuarterlyGrades,
            List<double?> TransmutedGrades);
    }
}
