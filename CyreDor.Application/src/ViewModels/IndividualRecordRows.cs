/*
 * Supplies the view-model items for an individual student record screen. Class and student options
 * act as selection items, each carrying display text and an uppercase key for matching. The
 * remaining rows are observable objects whose editable cells raise change notifications through
 * ObservableObject.SetProperty. Score, subject-period and attendance rows each wrap their cell
 * strings in IndividualRecordEditableValue, so a single cell can be bound and edited on its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CyreDor.Core.Models;

namespace CyreDor.Application.ViewModels;

public sealed class IndividualRecordClassOption
{
    public IndividualRecordClassOption(string gradeLevel, string sectionName)
    {
        // Every option built here is an advisory class, so the index and subject are fixed rather
        // than taken from input.
        ClassIndex = 0;
        SubjectName = "Advisory Class";
        // Both arguments must be non-null because Trim is called on them directly.
        GradeLevel = gradeLevel.Trim();
        SectionName = sectionName.Trim();
        GradeSection = BuildGradeSection(GradeLevel, SectionName);
        DisplayName = GradeSection;
        // Uppercasing with the invariant culture lets keys match regardless of input case, e.g.
        // "7" and "rose" give "ADVISORY|7|ROSE".
        ClassKey = $"ADVISORY|{GradeLevel}|{SectionName}".ToUpperInvariant();
    }

    public int ClassIndex { get; }

    public string SubjectName { get; }

    public string GradeLevel { get; }

    public string SectionName { get; }

    public string GradeSection { get; }

    public string DisplayName { get; }

    public string ClassKey { get; }

    public override string ToString() => DisplayName;

    private static string BuildGradeSection(string gradeLevel, string sectionName)
    {
        // For example, grade "7" and section "Rose" give "Grade 7 - Rose", a grade already
        // starting with "grade" is kept as is, and blank inputs for both fall back to "Advisory
        // Class".
        if (string.IsNullOrWhiteSpace(gradeLevel) && string.IsNullOrWhiteSpace(sectionName))
            return "Advisory Class";

        var grade = gradeLevel.StartsWith("Grade", StringComparison.OrdinalIgnoreCase)
            ? gradeLevel
            : $"Grade {gradeLevel}";

        return string.IsNullOrWhiteSpace(sectionName)
            ? grade.Trim()
            : $"{grade.Trim()} - {sectionName.Trim()}";
    }
}

public sealed class IndividualRecordStudentOption
{
    public IndividualRecordStudentOption(int number, Student student)
    {
        Number = number;
        Student = student;
        DisplayName = BuildStudentDisplayName(student);
        // The number is included so two students with the same display name still get different
        // keys.
        StudentKey = $"{Number}|{DisplayName}".ToUpperInvariant();
    }

    public int Number { get; }

    public Student Student { get; }

    public string DisplayName { get; }

    public string StudentKey { get; }

    public string DisplayLabel => $"{Number}. {DisplayName}";

    public override string ToString() => DisplayLabel;

    private static string BuildStudentDisplayName(Student student)
    {
        // For example, last name "Cruz", first name "Ana" and middle initial "B." give "Cruz, Ana
        // B.". The outer trim drops a dangling comma or space when one name part is blank, e.g.
        // "Cruz, " becomes "Cruz".
        if (!string.IsNullOrWhiteSpace(student.LastName) || !string.IsNullOrWhiteSpace(student.FirstName))
        {
            var middleInitial = string.IsNullOrWhiteSpace(student.MiddleInitial)
                ? string.Empty
                : $" {student.MiddleInitial.Trim().TrimEnd('.')}.";

            return $"{student.LastName.Trim()}, {student.FirstName.Trim()}{middleInitial}"
                .Trim(' ', ',');
        }

        // Used only when both name parts are blank, and yields an empty string when Name is null.
        return student.Name?.Trim() ?? string.Empty;
    }
}

/// <summary>
/// Wraps a single string cell so that edits to it notify the bound view.
/// </summary>
public sealed class IndividualRecordEditableValue : ObservableObject
{
    private string value;

    public IndividualRecordEditableValue(string value)
    {
        this.value = value;
    }

    public string Value
    {
        get => value;
        // SetProperty raises PropertyChanged only when the new string differs from the stored one.
        set => SetProperty(ref this.value, value);
    }

    public override string ToString() => Value;
}

public sealed class IndividualRecordScoreRow : ObservableObject
{
    private string period;
    private string total;

    public IndividualRecordScoreRow(string period, IReadOnlyList<string> scores, string total)
    {
        this.period = period;
        // Each input score gets its own wrapper, so Scores has the same count and order as the
        // list passed in.
        Scores = new System.Collections.ObjectModel.ObservableCollection<IndividualRecordEditableValue>(
            scores.Select(score => new IndividualRecordEditableValue(score)));
        // Total is stored as given and is not recalculated when the score cells change.
        this.total = total;
    }

    public string Period
    {
        get => period;
        set => SetProperty(ref period, value);
    }

    public System.Collections.ObjectModel.ObservableCollection<IndividualRecordEditableValue> Scores { get; }

    public string Total
    {
        get => total;
        set => SetProperty(ref total, value);
    }
}

public sealed class IndividualRecordPeriodValue : ObservableObject
{
    private string period;
    private string value;

    public IndividualRecordPeriodValue(string period, string value)
    {
        this.period = period;
        this.value = value;
    }

    public string Period
    {
        get => period;
        set => SetProperty(ref period, value);
    }

    public string Value
    {
        get => value;
        set => SetProperty(ref this.value, value);
    }
}

public sealed class IndividualRecordSubjectPeriodRow : ObservableObject
{
    private string subjectName;

    public IndividualRecordSubjectPeriodRow(string subjectName, IReadOnlyList<string> periodValues)
    {
        this.subjectName = subjectName;
        // Creates one editable cell per supplied period value, keeping their order.
        PeriodValues = new System.Collections.ObjectModel.ObservableCollection<IndividualRecordEditableValue>(
            periodValues.Select(value => new IndividualRecordEditableValue(value)));
    }

    public string SubjectName
    {
        get => subjectName;
        set => SetProperty(ref subjectName, value);
    }

    public System.Collections.ObjectModel.ObservableCollection<IndividualRecordEditableValue> PeriodValues { get; }
}

public sealed class IndividualRecordAttendanceMonthRow : ObservableObject
{
    private string month;
    /// <summary>
    /// Starts empty and is not derived from the date cells.
    /// </summary>
    private string totalAbsences = string.Empty;

    public IndividualRecordAttendanceMonthRow(string month)
    {
        this.month = month;
        // Always creates 31 cells, preset to "1" through "31" in the current culture, whatever the
        // length of the month.
        Dates = new System.Collections.ObjectModel.ObservableCollection<IndividualRecordEditableValue>(
            Enumerable.Range(1, 31).Select(number => new IndividualRecordEditableValue(number.ToString(System.Globalization.CultureInfo.CurrentCulture))));
    }

    public string Month
    {
        get => month;
        set => SetProperty(ref month, value);
    }

    public System.Collections.ObjectModel.ObservableCollection<IndividualRecordEditableValue> Dates { get; }

    public string TotalAbsences
    {
        get => totalAbsences;
        set => SetProperty(ref totalAbsences, value);
    }
}
