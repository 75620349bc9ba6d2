/*
 * Keeps one checklist per signed-in user as an indented JSON file in the CyreDor folder under the
 * roaming application data directory. LoadForCurrentUser and SaveForCurrentUser each rebuild the
 * file path from the current username on every call, so both reach the same file only while the
 * same user is signed in. Learners' ticks point at items through the item ids used as keys in
 * CheckedByItemId.
 */
using System.IO;
using System.Text.Json;

namespace CyreDor.Application.Services;

public sealed class ClassChecklistStore
{
    public List<ClassChecklistItemStore> Items { get; set; } = [];
    public List<ClassChecklistStudentStore> Students { get; set; } = [];
}

public sealed class ClassChecklistItemStore
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string DeadlineText { get; set; } = string.Empty;
}

/// <summary>
/// One learner's ticks, keyed by checklist item id.
/// </summary>
public sealed class ClassChecklistStudentStore
{
    public int StudentId { get; set; }
    public string StudentName { get; set; } = string.Empty;
    public bool IsFemale { get; set; }
    /// <summary>
    /// Keys are ClassChecklistItemStore.Id values; JSON object names are text, so an id such as 3
    /// is written as "3" and read back as an int.
    /// </summary>
    public Dictionary<int, bool> CheckedByItemId { get; set; } = [];
}

public static class ClassChecklistStoreService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    private static string SettingsDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CyreDor");

    public static ClassChecklistStore LoadForCurrentUser()
    {
        try
        {
            var filePath = GetCurrentUserFilePath();
            if (!File.Exists(filePath))
            {
                return new ClassChecklistStore();
            }

            return JsonSerializer.Deserialize<ClassChecklistStore>(File.ReadAllText(filePath), JsonOptions) ?? new ClassChecklistStore();
        }
        catch
        {
            // Any read or parse failure also yields an empty store, and a later save then replaces
            // the unreadable file.
            return new ClassChecklistStore();
        }
    }

    public static void SaveForCurrentUser(ClassChecklistStore store)
    {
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

        return Path.Combine(SettingsDirectory, $"class-checklist-{ToSafeFileToken(username)}.json");
    }

    private static string ToSafeFileToken(string value)
    {
        // Example: " Ms. Cruz " trims and lowers to "ms. cruz", the dot and the space each become
        // '-', giving "ms--cruz"; only leading and trailing dashes are trimmed.
        var token = new string(value.Trim().ToLowerInvariant()
            .Select(character => char.IsLetterOrDigit(character) ? character : '-')
            .ToArray()).Trim('-');
        return string.IsNullOrWhiteSpace(token) ? "user" : token;
    }
}
