/*
 * Holds one mailbox message and formats its send time and attachment label for display.
 */
using System;

namespace CyreDor.Application.ViewModels;

public sealed record ContactMailboxMessage(
    string Sender,
    string Title,
    string Body,
    DateTime SentAt,
    string AttachmentName,
    bool HasAttachment)
{
    /// <summary>
    /// An unset SentAt (DateTime.MinValue) shows as a dash.
    /// </summary>
    public string SentAtText => SentAt > DateTime.MinValue
        ? SentAt.ToString("MMM d, yyyy h:mm tt")
        : "-";

    /// <summary>
    /// Null or blank names fall back to a generic label.
    /// </summary>
    public string AttachmentText => !string.IsNullOrWhiteSpace(AttachmentName)
        ? $"Photo: {AttachmentName.Trim()}"
        : "Photo attachment";
}
