using System;
using System.Text.Json.Serialization;

namespace CyreDor.Application.Services;

/// <summary>
/// A message or notification kept by the licence admin backend. MessageType is "message" or
/// "notification".
/// </summary>
public sealed class OnlineUserMessageRow
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("message_type")]
    public string MessageType { get; set; } = string.Empty;

    [JsonPropertyName("username")]
    public string Username { get; set; } = string.Empty;

    [JsonPropertyName("email")]
    public string Email { get; set; } = string.Empty;

    [JsonPropertyName("activation_code")]
    public string ActivationCode { get; set; } = string.Empty;

    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("body")]
    public string Body { get; set; } = string.Empty;

    [JsonPropertyName("sent_by")]
    public string SentBy { get; set; } = string.Empty;

    [JsonPropertyName("attachment_name")]
    public string AttachmentName { get; set; } = string.Empty;

    [JsonPropertyName("attachment_mime_type")]
    public string AttachmentMimeType { get; set; } = string.Empty;

    [JsonPropertyName("attachment_base64")]
    public string AttachmentBase64 { get; set; } = string.Empty;

    [JsonPropertyName("created_at")]
    public DateTime? CreatedAt { get; set; }

    /// <summary>
    /// The server time in the machine's zone; a row without a time gives DateTime.MinValue, which
    /// sorts last and never counts as unread.
    /// </summary>
    [JsonIgnore]
    public DateTime CreatedAtLocal => CreatedAt?.ToLocalTime() ?? DateTime.MinValue;

    public string CreatedAtText => CreatedAt?.ToLocalTime().ToString("MMM d, yyyy h:mm tt") ?? "-";

    public bool HasAttachment => !string.IsNullOrWhiteSpace(AttachmentName) || !string.IsNullOrWhiteSpace(AttachmentBase64);

    public string AttachmentDisplayName => !string.IsNullOrWhiteSpace(AttachmentName)
        ? AttachmentName.Trim()
        : HasAttachment ? "Photo attachment" : string.Empty;
}
