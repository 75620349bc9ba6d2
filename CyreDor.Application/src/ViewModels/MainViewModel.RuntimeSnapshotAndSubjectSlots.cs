/*
 * Declares private data types nested in the main view model. One record captures a class record's
 * students along with four quarters of header-extra, graded, and male and female group rows. Two
 * small classes each hold a subject slot's old index, name and teacher name. The record's
 * HasAnyData reports whether the snapshot holds any student or any row value.
 */
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Application.Services;
using CyreDor.Core.Models;
using System.Windows.Controls;
using System.Windows.Threading;

namespace CyreDor.Application.ViewModels;

public partial class MainViewModel : ObservableObject
{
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
        /// Short-circuits at the first hit: one student, a non-null entry in a header-extra or
        /// group row, or a graded row that passes HasAnyNonDefaultGradedValue. For example, no
        /// students and Q3FemaleGroupRow = [null, 4.0] gives true.
        /// </summary>
        public bool HasAnyData =>
            Students.Count > 0 ||
            HasAnyValue(Q1HeaderExtra) ||
            HasAnyValue(Q2HeaderExtra) ||
            HasAnyValue(Q3HeaderExtra) ||
            HasAnyValue(Q4HeaderExtra) ||
            HasAnyNonDefaultGradedValue(Q1GradedRow) ||
            HasAnyNonDefaultGradedValue(Q2GradedRow) ||
            HasAnyNonDefaultGradedValue(Q3GradedRow) ||
            HasAnyNonDefaultGradedValue(Q4GradedRow) ||
            HasAnyValue(Q1MaleGroupRow) ||
            HasAnyValue(Q1FemaleGroupRow) ||
            HasAnyValue(Q2MaleGroupRow) ||
            HasAnyValue(Q2FemaleGroupRow) ||
            HasAnyValue(Q3MaleGroupRow) ||
            HasAnyValue(Q3FemaleGroupRow) ||
            HasAnyValue(Q4MaleGroupRow) ||
            HasAnyValue(Q4FemaleGroupRow);

        /// <summary>
        /// Any stops at the first non-null entry, so an empty or all-null list gives false.
        /// </summary>
        private static bool HasAnyValue(IEnumerable<double?> values) =>
            values.Any(value => value.HasValue);
    }

    /// <summary>
    /// Name and TeacherName are empty strings unless set by an initializer.
    /// </summary>
    private sealed class SubjectSlotSnapshot
    {
        public int OldIndex { get; init; }
        public string Name { get; init; } = string.Empty;
        public string TeacherName { get; init; } = string.Empty;
    }

    private sealed class SubjectLayoutSlot
    {
        /// <summary>
        /// Nullable here, unlike in SubjectSlotSnapshot, so a layout slot can carry no old index at
        /// all.
        /// </summary>
        public int? OldIndex { get; init; }
        public string Name { get; init; } = string.Empty;
        public string TeacherName { get; init; } = string.Empty;
    }
}
