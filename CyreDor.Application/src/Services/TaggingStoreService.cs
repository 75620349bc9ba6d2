/*
 * Holds the Tagging page's data model and saves it as one indented JSON file per user under
 * AppData\CyreDor. LoadForCurrentUser always hands back an object: a new TaggingStore when the
 * file is missing, holds JSON null, or cannot be read or parsed. SaveForCurrentUser writes the
 * whole store, replacing the file. The file name comes from the signed-in username, or "admin"
 * when nobody is signed in, cleaned by ToSafeFileToken.
 */
using System.IO;
using System.Text.Json;

namespace CyreDor.Application.Services;

/// <summary>
/// The Tagging page: the three fixed tag columns (shown or hidden, with their headers), the added
/// status columns and each learner's ticks. Blank headers are read back as the defaults.
/// </summary>
public sealed class TaggingStore
{
    /// <summary>
    /// Defaults to true, so a file written without these properties shows all three columns.
    /// </summary>
    public bool IsCheckAColumnVisible { get; set; } = true;
    public string CheckAHeader { get; set; } = string.Empty;
    public bool IsCheckBColumnVisible { get; set; } = true;
    public string CheckBHeader { get; set; } = string.Empty;
    public bool IsCheckCColumnVisible { get; set; } = true;
    public string CheckCHeader { get; set; } = string.Empty;
    /// <summary>
    /// Each ColumnKey is the key used in every learner's AdditionalStatuses.
    /// </summary>
    public List<TaggingAdditionalStatusStore> AdditionalStatusColumns { get; set; } = [];
    public List<TaggingStudentStore> Students { get; set; } = [];
}

public sealed class TaggingAdditionalStatusStore
{
    public string ColumnKey { get; set; } = string.Empty;
    public string ColumnName { get; set; } = string.Empty;
}

/// <summary>
/// One learner's ticks; AdditionalStatuses is keyed by the added column's key.
/// </summary>
public sealed class TaggingStudentStore
{
    public int StudentId { get; set; }
    public string StudentName { get; set; } = string.Empty;
    public bool IsFemale { get; set; }
    public bool IsStatusChecked { get; set; }
    public bool IsCheckedA { get; set; }
    public bool IsCheckedB { get; set; }
    public bool IsCheckedC { get; set; }
    public Dictionary<string, bool> AdditionalStatuses { get; set; } = [];
}

public static class TaggingStoreService
{
    /// <summary>
    /// Case-insensitive names let a file with differently cased property names still load.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    private static string SettingsDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CyreDor");

    public static TaggingStore LoadForCurrentUser()
    {
        try
        {
            var filePath = GetCurrentUserFilePath();
            if (!File.Exists(filePath))
            {
                return new TaggingStore();
            }

            return JsonSerializer.Deserialize<TaggingStore>(File.ReadAllText(filePath), JsonOptions) ?? new TaggingStore();
        }
        catch
        {
            // Catches I/O and JSON errors alike; whatever an unreadable file held is lost at the
            // next save.
            return new TaggingStore();
        }
    }

    public static void SaveForCurrentUser(TaggingStore store)
    {
        // Nothing is caught here, so a failed write reaches the caller.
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

        return Path.Combine(SettingsDirectory, $"tagging-{ToSafeFileToken(username)}.json");
    }

    private static string ToSafeFileToken(string value)
    {
        var token = new string(value.Trim().ToLowerInvariant()
            .Select(character => char.IsLetterOrDigit(character) ? character : '-')
            .ToArray()).Trim('-');
        // Example: "Teacher_1" gives "teacher-1", and a name with no letters or digits gives
        // "user".
        return string.IsNullOrWhiteSpace(token) ? "user" : token;
    }
}
