/*
 * Keeps the signed-in user's sent Contact messages in an indented JSON file in the CyreDor
 * application data folder. Adding a message reloads the whole outbox through
 * LoadOutboxForCurrentUser, updates the list in memory and writes everything back, so there is no
 * separate save call. Loading swallows every error and returns an empty outbox.
 */
using System.IO;
using System.Text.Json;

namespace CyreDor.Application.Services;

/// <summary>
/// Messages this user sent to the CyreDor admin, kept locally as the Contact page's outbox.
/// </summary>
public sealed class ContactOutboxStore
{
    public List<ContactOutboxMessageStore> Messages { get; set; } = [];
}

public sealed class ContactOutboxMessageStore
{
    public string Id { get; set; } = string.Empty;
    public string Topic { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
    public string SentBy { get; set; } = string.Empty;
    public string AttachmentName { get; set; } = string.Empty;
    /// <summary>
    /// System.Text.Json writes this as ISO 8601 text, and the DateTime kind decides whether an
    /// offset or Z is added.
    /// </summary>
    public DateTime SentAt { get; set; }
}

public static class ContactMailboxStoreService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    private static string SettingsDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CyreDor");

    public static ContactOutboxStore LoadOutboxForCurrentUser()
    {
        try
        {
            var filePath = GetCurrentUserFilePath();
            if (!File.Exists(filePath))
            {
                return new ContactOutboxStore();
            }

            return JsonSerializer.Deserialize<ContactOutboxStore>(File.ReadAllText(filePath), JsonOptions) ?? new ContactOutboxStore();
        }
        catch
        {
            return new ContactOutboxStore();
        }
    }

    /// <summary>
    /// Appends the message to the saved outbox; a message with the same id replaces the earlier
    /// copy.
    /// </summary>
    public static void AddOutboxMessageForCurrentUser(ContactOutboxMessageStore message)
    {
        // An unreadable file loads as empty here, so the write below replaces it with only the new
        // message.
        var store = LoadOutboxForCurrentUser();
        // Ids match ignoring case, so "Msg-1" replaces a saved "msg-1"; the replacement is added
        // at the end, so an edited message moves to the last place.
        store.Messages.RemoveAll(saved => string.Equals(saved.Id, message.Id, StringComparison.OrdinalIgnoreCase));
        store.Messages.Add(message);
        Directory.CreateDirectory(SettingsDirectory);
        File.WriteAllText(GetCurrentUserFilePath(), JsonSerializer.Serialize(store, JsonOptions));
    }

    private static string GetCurrentUserFilePath()
    {
        var username = LoginSecurityService.CurrentUser?.Username;
        if (string.IsNullOrWhiteSpace(username))
        {
            username = "admin";
        }

        return Path.Combine(SettingsDirectory, $"contact-outbox-{ToSafeFileToken(username)}.json");
    }

    private static string ToSafeFileToken(string value)
    {
        var token = new string(value.Trim().ToLowerInvariant()
            .Select(character => char.IsLetterOrDigit(character) ? character : '-')
            .ToArray()).Trim('-');
        return string.IsNullOrWhiteSpace(token) ? "user" : token;
    }
}
