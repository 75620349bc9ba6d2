/*
 * Immutable mailbox message that also supplies display text for its send time and its photo
 * attachment.
 */
namespace CyreDor.Application.ViewModels;

using CyreDor.Application.Services;

public sealed record ContactMailboxMessage(
    string Sender,
    string Title,
    string Body,
    DateTime SentAt,
    string AttachmentName,
    bool HasAttachment)
{
    /// <summary>
    /// DateTime.MinValue stands for no known send time and is shown as "-".
    /// </summary>
    public string SentAtText => SentAt > DateTime.MinValue
        ? SentAt.ToString("MMM d, yyyy h:mm tt")
        : "-";

    public string AttachmentText => string.IsNullOrWhiteSpace(AttachmentName)
        ? "Photo attachment"
        : $"Photo: {AttachmentName.Trim()}";
}
