using System.Text.Json.Serialization;

namespace CyreDor.Application.ViewModels;

/// <summary>
/// The header badge read state kept in header-read-state.json: one entry per username. Usernames
/// are matched without regard to case, also after the file is read back, because reading fills
/// this dictionary instead of replacing it.
/// </summary>
public sealed class ShellHeaderReadStateStore
{
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public Dictionary<string, ShellHeaderUserReadState> Users { get; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// When one user last opened the messages, notifications and admin inbox. MinValue means never.
/// </summary>
public sealed class ShellHeaderUserReadState
{
    public DateTime LastViewedMessagesAt { get; set; } = DateTime.MinValue;
    public DateTime LastViewedNotificationsAt { get; set; } = DateTime.MinValue;
    public string LastViewedNotificationSignature { get; set; } = string.Empty;
    public DateTime LastViewedAdminMessagesAt { get; set; } = DateTime.MinValue;
}

/// <summary>
/// One message listed under the header's message button.
/// </summary>
public sealed record ShellUserMessage(string SentBy, string Message, DateTime SentAt);

/// <summary>
/// One notification listed under the header's bell; IconGlyph is a Segoe MDL2 glyph.
/// </summary>
public sealed record ShellNotificationItem(string Title, string Message, DateTime CreatedAt, string CreatedAtText, string IconGlyph);
