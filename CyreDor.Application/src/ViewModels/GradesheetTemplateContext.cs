namespace CyreDor.Application.ViewModels;

/// <summary>
/// School details, rules and subjects written into the Class Ranking gradesheet workbooks. The
/// Shell builds it from Input Data; a quarter view copies it with its own remark rules and the
/// chosen subjects.
/// </summary>
public sealed record GradesheetTemplateContext(
    string Region,
    string Division,
    string SchoolName,
    string SchoolId,
    string GradeAndSection,
    string SchoolYear,
    string SchoolLogoPath,
    IReadOnlyList<GradesheetDescriptorRule> DescriptorRules,
    IReadOnlyList<GradesheetRemarkRule> RemarkRules,
    IReadOnlyList<GradesheetTemplateSubject> Subjects)
{
    public string DivisionLogoPath { get; init; } = string.Empty;
}

/// <summary>
/// One subject of the advisory class and the teacher who signs its gradesheet.
/// </summary>
public sealed record GradesheetTemplateSubject(string SubjectName, string SubjectTeacherName);

/// <summary>
/// A remark (such as PASSED) for rounded grades from MinGrade to MaxGrade, both included.
/// </summary>
public sealed record GradesheetRemarkRule(int MinGrade, int MaxGrade, string Label);

/// <summary>
/// A descriptor (such as Outstanding) for rounded grades from MinGrade to MaxGrade, both included.
/// </summary>
public sealed record GradesheetDescriptorRule(double MinGrade, double MaxGrade, string DescriptorName);

/// <summary>
/// One choice of the gradesheet download list: all subjects (one workbook each) or one subject.
/// </summary>
public sealed record GradesheetDownloadOption(
    string Title,
    string Description,
    bool IsAllSubjects,
    IReadOnlyList<GradesheetTemplateSubject> Subjects);
