/*
 * Saves and loads the current user's behavioral tracking entries and added behaviours as one
 * indented JSON file in the roaming application-data CyreDor folder. The file name is built from
 * the signed-in username turned into a lowercase token, so each user keeps a separate file. A
 * missing, unreadable or null file loads as an empty store.
 */
using System.IO;
using System.Text.Json;

namespace CyreDor.Application.Services;

/// <summary>
/// The behavioral tracking sheet's entries and the behaviours the adviser added to the list.
/// </summary>
public sealed class BehavioralTrackingRecordStore
{
    public List<BehavioralTrackingRecordStoreItem> Records { get; set; } = [];
    public List<string> CustomBehaviors { get; set; } = [];
}

public sealed class BehavioralTrackingRecordStoreItem
{
    public int Number { get; set; }
    public string StudentName { get; set; } = string.Empty;
    public string Behavior { get; set; } = string.Empty;
    public DateTime Date { get; set; }
}

public static class BehavioralTrackingRecordStoreService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    private static string SettingsDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CyreDor");

    public static BehavioralTrackingRecordStore LoadForCurrentUser()
    {
        try
        {
            var filePath = GetCurrentUserFilePath();
            if (!File.Exists(filePath))
            {
                return new BehavioralTrackingRecordStore();
            }

            return JsonSerializer.Deserialize<BehavioralTrackingRecordStore>(File.ReadAllText(filePath), JsonOptions) ?? new BehavioralTrackingRecordStore();
        }
        catch
        {
            // Any read or parse failure gives an empty store instead of an exception.
            return new BehavioralTrackingRecordStore();
        }
    }

    public static void SaveForCurrentUser(BehavioralTrackingRecordStore store)
    {
        Directory.CreateDirectory(SettingsDirectory);
        // The whole store is written in one call, replacing the previous file's contents.
        File.WriteAllText(GetCurrentUserFilePath(), JsonSerializer.Serialize(store, JsonOptions));
    }

    private static string GetCurrentUserFilePath()
    {
        var username = LoginSecurityService.CurrentUser?.Username;
        if (string.IsNullOrWhiteSpace(username))
        {
            // Without a signed-in user, the file is behavioral-tracking-admin.json.
            username = "admin";
        }

        return Path.Combine(SettingsDirectory, $"behavioral-tracking-{ToSafeFileToken(username)}.json");
    }

    private static string ToSafeFileToken(string value)
    {
        // Example: "Mr. Reyes" becomes "mr--reyes". A name made only of symbols trims to an empty
        // token and becomes "user".
        var token = new string(value.Trim().ToLowerInvariant()
            .Select(character => char.IsLetterOrDigit(character) ? character : '-')
            .ToArray()).Trim('-');
        return string.IsNullOrWhiteSpace(token) ? "user" : token;
    }
}
