/*
 * Two immutable records carry admin messaging data: one summarizes a contact and their latest
 * message, the other holds a single chat message. Computed properties turn raw fields into display
 * text, with fallbacks for missing values.
 */
using System;
using System.IO;

namespace CyreDor.Application.ViewModels
{
    public sealed record MessageContactRow(
        string IdentityKey,
        string Username,
        string? ActivationCode,
        string DisplayName,
        string Initials,
        string Role,
        string? EmailAddress,
        string LastMessageSubject,
        string LastMessagePreview,
        DateTime? LastMessageAt,
        bool IsPremiumUser,
        bool IsUnread)
    {
        /// <summary>
        /// A null time shows "New"; otherwise, under an English culture, a value renders like "Mar
        /// 5, 2:30 PM".
        /// </summary>
        public string LastMessageTimeText => LastMessageAt?.ToString("MMM d, h:mm tt") ?? "New";
        public string EmailText => string.IsNullOrWhiteSpace(EmailAddress) ? "No email saved" : EmailAddress!;
        public string SourceText => string.IsNullOrWhiteSpace(Role) ? "Message" : Role;
        public bool HasLastMessageSubject => !string.IsNullOrWhiteSpace(LastMessageSubject);
    }

    public sealed record AdminChatMessage(
        string Username,
        string Sender,
        string Body,
        DateTime SentAt,
        bool IsFromAdmin,
        string AttachmentName = "",
        string AttachmentPath = "")
    {
        public string SentAtText => SentAt.ToString("MMM d, yyyy h:mm tt");
        public bool HasBody => !string.IsNullOrWhiteSpace(Body);
        /// <summary>
        /// Checks the disk on every read, so a stored path to a file that no longer exists reports
        /// false.
        /// </summary>
        public bool HasAttachment => !string.IsNullOrWhiteSpace(AttachmentPath) && File.Exists(AttachmentPath);
    }
}
