/*
 * Persists the Point System of every class for the signed-in user in one indented JSON file under
 * the CyreDor application data folder. Each class and term pair carries its learners' and groups'
 * points, interval settings and group lock, and the store also remembers the last chosen term and
 * the access PIN. Loading falls back to an empty store on any failure, while saving creates the
 * folder and writes the whole store back in one call, so callers load, change and save the full
 * object.
 */
using System.IO;
using System.Text.Json;

namespace CyreDor.Application.Services;

/// <summary>
/// The Point System of all classes: one entry per class and term, the term chosen last and the
/// access PIN.
/// </summary>
public sealed class ClassPointSystemStore
{
    public List<ClassPointClassStore> Classes { get; set; } = [];
    /// <summary>
    /// Empty in a new store, before any term has been chosen.
    /// </summary>
    public string LastSelectedTermKey { get; set; } = string.Empty;
    public string AccessPin { get; set; } = string.Empty;
}

/// <summary>
/// One class in one term. A missing point interval is read as the screen's default.
/// </summary>
public sealed class ClassPointClassStore
{
    public string ClassName { get; set; } = string.Empty;
    public string TermKey { get; set; } = string.Empty;
    public List<ClassPointLearnerStore> Learners { get; set; } = [];
    public int? LearnerPointInterval { get; set; }
    public int? GroupPointInterval { get; set; }
    public bool AreGroupAssignmentsLocked { get; set; }
    public string GroupLockPin { get; set; } = string.Empty;
    public List<ClassPointGroupStore> Groups { get; set; } = [];
}

public sealed class ClassPointLearnerStore
{
    public string StudentName { get; set; } = string.Empty;
    public int Points { get; set; }
}

public sealed class ClassPointGroupStore
{
    public string GroupName { get; set; } = string.Empty;
    public string ColorHex { get; set; } = string.Empty;
    public int Points { get; set; }
    /// <summary>
    /// Members are plain strings, so a group refers to its learners by text, not by
    /// ClassPointLearnerStore objects.
    /// </summary>
    public List<string> Members { get; set; } = [];
}

public static class ClassPointSystemStoreService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    private static string SettingsDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CyreDor");

    public static ClassPointSystemStore LoadForCurrentUser()
    {
        try
        {
            var filePath = GetCurrentUserFilePath();
            if (!File.Exists(filePath))
            {
                return new ClassPointSystemStore();
            }

            // A file holding only the JSON literal null also loads as an empty store.
            return JsonSerializer.Deserialize<ClassPointSystemStore>(File.ReadAllText(filePath), JsonOptions) ?? new ClassPointSystemStore();
        }
        catch
        {
            // Unreadable points load as none, and the next save replaces the file.
            return new ClassPointSystemStore();
        }
    }

    public static void SaveForCurrentUser(ClassPointSystemStore store)
    {
        Directory.CreateDirectory(SettingsDirectory);
        File.WriteAllText(GetCurrentUserFilePath(), JsonSerializer.Serialize(store, JsonOptions));
    }

    private static string GetCurrentUserFilePath()
    {
        // Read on every call, so a sign-in change between load and save sends the save to the
        // other user's file.
        var username = LoginSecurityService.CurrentUser?.Username;
        if (string.IsNullOrWhiteSpace(username))
        {
            username = "admin";
        }

        return Path.Combine(SettingsDirectory, $"class-point-system-{ToSafeFileToken(username)}.json");
    }

    private static string ToSafeFileToken(string value)
    {
        var token = new string(value.Trim().ToLowerInvariant()
            .Select(character => char.IsLetterOrDigit(character) ? character : '-')
            .ToArray()).Trim('-');
        return string.IsNullOrWhiteSpace(token) ? "user" : token;
    }
}
