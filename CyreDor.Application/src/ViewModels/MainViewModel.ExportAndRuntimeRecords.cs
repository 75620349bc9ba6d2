/*
 * Declares private record types nested in MainViewModel that carry class-record export data:
 * column layouts for written, performance and assessment components, gradesheet targets,
 * selections and summary rows, and a snapshot of per-quarter runtime rows. The snapshot holds a
 * student list plus sixteen nullable-number rows (header extras, graded rows, and male and female
 * group rows for each of four quarters). It exposes a single flag telling whether any of that
 * holds data.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Controls;
using System.Windows.Resources;
using System.Windows.Threading;
using System.IO.Compression;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.ComponentModel;
using CyreDor.Application.Services;
using CyreDor.Core.Models;
using Microsoft.Win32;

namespace CyreDor.Application.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// Pairs a source position with a target column and a label. A component layout lists these
        /// alongside its total, PS and WS column numbers.
        /// </summary>
        private sealed record ClassRecordTemplateScoreColumn(
            int SourceIndex,
            int TargetColumn,
            string Label);

        private sealed partial record ClassRecordTemplateComponentLayout(
            IReadOnlyList<ClassRecordTemplateScoreColumn> ScoreColumns,
            IReadOnlyList<int> AllScoreColumns,
            int TotalColumn,
            int PsColumn,
            int WsColumn);

        private sealed partial record ClassRecordTemplateComponentLayout
        {
        }

        /// <summary>
        /// Keeps separate column layouts for the three components so that each can place its score,
        /// total, PS and WS columns independently.
        /// </summary>
        private sealed record ClassRecordTemplateExportLayout(
            ClassRecordTemplateComponentLayout Written,
            ClassRecordTemplateComponentLayout Performance,
            ClassRecordTemplateComponentLayout Assessment);

        /// <summary>
        /// Bundles one class entry with its students and the path to write.
        /// </summary>
        private sealed record ClassRecordGradesheetWorkbookTarget(
            ClassRecordEntry ClassEntry,
            IReadOnlyList<Student> Students,
            string OutputPath);

        /// <summary>
        /// Keeps the class's index alongside the entry and its students.
        /// </summary>
        private sealed record ClassRecordGradesheetSubjectSelection(
            int ClassIndex,
            ClassRecordEntry Entry,
            IReadOnlyList<Student> Students);

        /// <summary>
        /// Term grades are nullable, so a missing grade can be told apart from a zero.
        /// </summary>
        private sealed record ClassRecordGradesheetSummaryStudentRow(
            string StudentName,
            bool IsFemale,
            IReadOnlyList<double?> TermGrades);

        private sealed partial record ClassRecordRuntimeSnapshot(
            List<Student> Students,
            List<double?> Q1HeaderExtra,
            List<double?> Q2HeaderExtra,
            List<double?> Q3HeaderExtra,
            List<double?> Q4HeaderExtra,
            List<double?> Q1GradedRow,
            List<double?> Q2GradedRow,
            List<double?> Q3GradedRow,
            List<double?> Q4GradedRow,
            List<double?> Q1MaleGroupRow,
            List<double?> Q1FemaleGroupRow,
            List<double?> Q2MaleGroupRow,
            List<double?> Q2FemaleGroupRow,
            List<double?> Q3MaleGroupRow,
            List<double?> Q3FemaleGroupRow,
            List<double?> Q4MaleGroupRow,
            List<double?> Q4FemaleGroupRow)
        {
            /// <summary>
            /// The check is true as soon as there is one student or one row passes its helper
            /// check. Graded rows use a different helper from the header-extra and group rows.
            /// </summary>
            public bool HasAnyData =>
                Students.Count > 0
                || HasAnyValue(Q1HeaderExtra) || HasAnyValue(Q2HeaderExtra)
                || HasAnyValue(Q3HeaderExtra) || HasAnyValue(Q4HeaderExtra)
                || HasAnyNonDefaultGradedValue(Q1GradedRow) || HasAnyNonDefaultGradedValue(Q2GradedRow)
                || HasAnyNonDefaultGradedValue(Q3GradedRow) || HasAnyNonDefaultGradedValue(Q4GradedRow)
                || HasAnyValue(Q1MaleGroupRow) || HasAnyValue(Q1FemaleGroupRow)
                || HasAnyValue(Q2MaleGroupRow) || HasAnyValue(Q2FemaleGroupRow)
                || HasAnyValue(Q3MaleGroupRow) || HasAnyValue(Q3FemaleGroupRow)
                || HasAnyValue(Q4MaleGroupRow) || HasAnyValue(Q4FemaleGroupRow);
        }
    }
}
