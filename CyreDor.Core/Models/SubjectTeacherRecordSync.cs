namespace CyreDor.Core.Models;

/// <summary>A subject teacher's record shared with an adviser under a link code.</summary>
public class SubjectTeacherRecordSync
{
    public int Id { get; set; }
    public string LinkCode { get; set; } = string.Empty;
}
