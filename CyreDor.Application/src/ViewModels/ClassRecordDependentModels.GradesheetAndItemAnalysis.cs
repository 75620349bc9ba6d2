/*
 * Plain data shapes with no behavior: a class-and-subject choice for a gradesheet, an export
 * option that targets either all classes or listed class indices, and one learner's item-analysis
 * result holding per-item answers for a quarter and score type.
 */
using System;
using System.Collections.Generic;

namespace CyreDor.Application.ViewModels;

public sealed record ClassRecordGradesheetSubjectChoice(
    int ClassIndex,
    string DisplayName,
    string SubjectName,
    string Description,
    int LearnerCount);

public sealed record ClassRecordGradesheetExportOption(
    string DisplayName,
    string Description,
    bool IsAllClasses,
    IReadOnlyList<int> ClassIndices,
    bool IsTwoSubjectSummary = false);

public sealed class ClassRecordItemAnalysisResult
{
    public string ResultId { get; set; } = string.Empty;
    public int ClassIndex { get; set; }
    public string QuarterPrefix { get; set; } = "Q1";
    public string ScoreType { get; set; } = "ST1";
    public int TargetColumnIndex { get; set; }
    public int StudentNumber { get; set; }
    public string StudentFullName { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to the moment the object is constructed, in UTC.
    /// </summary>
    public DateTimeOffset ScannedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    public double? HighestPossibleScore { get; set; }
    public IReadOnlyList<ClassRecordItemAnalysisAnswer> Items { get; set; } = [];
}

public sealed class ClassRecordItemAnalysisAnswer
{
    public int ItemNumber { get; set; }
    public string StudentAnswer { get; set; } = string.Empty;
    public string CorrectAnswer { get; set; } = string.Empty;
    /// <summary>
    /// Nullable so a result can leave correctness undecided, apart from a known wrong answer.
    /// </summary>
    public bool? IsCorrect { get; set; }
}
