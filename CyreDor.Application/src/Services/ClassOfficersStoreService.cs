/*
 * Saves and loads each signed-in user's class officer and HRPTA officer names as indented JSON in
 * the CyreDor application data folder, one file per user. The file name comes from the current
 * username, lowered and reduced to letters, digits and dashes, with "admin" used when no user is
 * signed in. Loading never throws and falls back to empty lists, while saving and resetting let
 * file errors reach the caller.
 */
using System.IO;
using System.Text.Json;

namespace CyreDor.Application.Services;

/// <summary>
/// Officer names keyed by field key (for example "president" or an added "auditor-2"), for the
/// class officers and the HRPTA officers.
/// </summary>
public sealed class ClassOfficersStore
{
    /// <summary>
    /// After loading, keys are compared case-sensitively, since the deserializer builds a plain
    /// Dictionary, so "President" and "president" are separate fields.
    /// </summary>
    public Dictionary<string, string> ClassOfficers { get; set; } = [];
    public Dictionary<string, string> HrptaOfficers { get; set; } = [];
}

public static class ClassOfficersStoreService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    private static string SettingsDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CyreDor");

    public static ClassOfficersStore LoadForCurrentUser()
    {
        try
        {
            var filePath = GetCurrentUserFilePath();
            if (!File.Exists(filePath))
            {
                return new ClassOfficersStore();
            }

            return JsonSerializer.Deserialize<ClassOfficersStore>(File.ReadAllText(filePath), JsonOptions) ?? new ClassOfficersStore();
        }
        catch
        {
            return new ClassOfficersStore();
        }
    }

    public static void SaveForCurrentUser(ClassOfficersStore store)
    {
        Directory.CreateDirectory(SettingsDirectory);
        File.WriteAllText(GetCurrentUserFilePath(), JsonSerializer.Serialize(store, JsonOptions));
    }

    /// <summary>
    /// Removes the user's file, so the next load gives empty officer lists.
    /// </summary>
    public static void ResetForCurrentUser()
    {
        var filePath = GetCurrentUserFilePath();
        if (File.Exists(filePath))
        {
            File.Delete(filePath);
        }
    }

    private static string GetCurrentUserFilePath()
    {
        var username = LoginSecurityService.CurrentUser?.Username;
        if (string.IsNullOrWhiteSpace(username))
        {
            username = "admin";
        }

        return Path.Combine(SettingsDirectory, $"class-officers-{ToSafeFileToken(username)}.json");
    }

    private static string ToSafeFileToken(string value)
    {
        var token = new string(value.Trim().ToLowerInvariant()
            .Select(character => char.IsLetterOrDigit(character) ? character : '-')
            .ToArray()).Trim('-');
        // A name made only of symbols, such as "@@", becomes "--", trims to empty and falls back
        // to "user".
        return string.IsNullOrWhiteSpace(token) ? "user" : token;
    }
}
