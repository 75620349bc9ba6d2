/*
 * An announcement entity whose only property is its integer Id.
 */
namespace CyreDor.Core.Models;

public class Announcement
{
    public int Id { get; set; }
}
