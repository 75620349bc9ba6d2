namespace CyreDor.Core.Models;

/// <summary>One student's result for one quarter.</summary>
public class StudentQuarterResult
{
    public int Id { get; set; }
    public int StudentId { get; set; }
    public Student? Student { get; set; }
    public int Quarter { get; set; }
}
