namespace CyreDor.Application.ViewModels;

/// <summary>
/// One choice in the gradesheet download popup: "All Subjects" (one workbook per subject) or a
/// single subject.
/// </summary>
public sealed record GradesheetDownloadOption(
    string DisplayName,
    string Description,
    bool IsAllSubjects,
    IReadOnlyList<GradesheetTemplateSubject> Subjects);
