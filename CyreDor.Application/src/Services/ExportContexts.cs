namespace CyreDor.Application.Services;

/// <summary>
/// Header details of the SF3 Books Issued and Returned workbook.
/// </summary>
public sealed record BooksIssuedReturnedExportContext(
    string SchoolId,
    string SchoolName,
    string SchoolYear,
    string GradeLevel,
    string Section,
    string Adviser);

/// <summary>
/// Details printed on every Final Notice page. A blank ReminderChannel leaves out the reminder
/// clause.
/// </summary>
public sealed record TaskTrackerFinalNoticeContext(
    string SchoolName,
    string GradeSection,
    string SubjectName,
    string TermKey,
    DateTime NoticeDate,
    string ReminderChannel);

/// <summary>
/// A learner who gets a Final Notice, with the titles of the tasks still incomplete.
/// </summary>
public sealed record TaskTrackerFinalNoticeRecipient(string StudentName, IReadOnlyList<string> Requirements);
