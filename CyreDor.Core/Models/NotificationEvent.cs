namespace CyreDor.Core.Models;

/// <summary>A notification for a mobile account or a student; it stays when either is deleted.</summary>
public class NotificationEvent
{
    public int Id { get; set; }
    public int? AccountId { get; set; }
    public MobileUserAccount? Account { get; set; }
    public int? StudentId { get; set; }
    public Student? Student { get; set; }
}
