namespace CyreDor.Core.Models;

/// <summary>A learner's or parent's login for the mobile app; it outlives its student.</summary>
public class MobileUserAccount
{
    public int Id { get; set; }
    public string Username { get; set; } = string.Empty;
    public int? StudentId { get; set; }
    public Student? Student { get; set; }
}
