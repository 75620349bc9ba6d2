namespace CyreDor.Core.Models;

/// <summary>Links a parent's mobile account to one student.</summary>
public class ParentStudentLink
{
    public int Id { get; set; }
    public int ParentAccountId { get; set; }
    public MobileUserAccount? ParentAccount { get; set; }
    public int StudentId { get; set; }
    public Student? Student { get; set; }
}
