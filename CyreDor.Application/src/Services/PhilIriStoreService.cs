/*
 * Keeps Phil-IRI class and student records in a separate JSON file per user under the roaming
 * application data folder. Both load and save read the current user's name on every call to build
 * the file name. Loading never throws and yields an empty store on any failure. Saving overwrites
 * the file directly and lets errors propagate.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyreDor.Application.Services;

public sealed class PhilIriStudentStore
{
    public string StudentKey { get; set; } = string.Empty;
    public string StudentName { get; set; } = string.Empty;
    public bool IsFemale { get; set; }
    public bool HasTakenTest { get; set; }
    /// <summary>
    /// These scores are nullable, so a missing score stays distinct from a score of zero.
    /// </summary>
    public int? LiteralCorrect { get; set; }
    public int? InferentialCorrect { get; set; }
    public int? CriticalCorrect { get; set; }
}

public sealed class PhilIriClassStore
{
    public string ClassKey { get; set; } = string.Empty;
    public string SchoolName { get; set; } = string.Empty;
    public string Division { get; set; } = string.Empty;
    public string TeacherName { get; set; } = string.Empty;
    public string AssessmentLevel { get; set; } = string.Empty;
    public DateTime? AssessmentDate { get; set; }
    public List<PhilIriStudentStore> Students { get; set; } = [];
}

public sealed class PhilIriStore
{
    public List<PhilIriClassStore> Classes { get; set; } = [];
}

public static class PhilIriStoreService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    private static string SettingsDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "CyreDor");

    public static PhilIriStore LoadForCurrentUser()
    {
        try
        {
            string filePath = GetCurrentUserFilePath();
            if (!File.Exists(filePath))
            {
                return new PhilIriStore();
            }

            string json = File.ReadAllText(filePath);
            return JsonSerializer.Deserialize<PhilIriStore>(json, JsonOptions) ?? new PhilIriStore();
        }
        catch
        {
            // Any failure, including malformed JSON or an unreadable file, is treated as having no
            // saved data.
            return new PhilIriStore();
        }
    }

    public static void SaveForCurrentUser(PhilIriStore store)
    {
        // The folder is created first because WriteAllText does not create missing folders.
        Directory.CreateDirectory(SettingsDirectory);
        string filePath = GetCurrentUserFilePath();
        string json = JsonSerializer.Serialize(store, JsonOptions);
        File.WriteAllText(filePath, json);
    }

    private static string GetCurrentUserFilePath()
    {
        string username = LoginSecurityService.CurrentUser?.Username;
        if (string.IsNullOrWhiteSpace(username))
        {
            // A blank or missing user name falls back to the fixed name "admin", so all such
            // sessions share one file.
            username = "admin";
        }

        string prefix = "phil-iri-";
        string safeUser = ToSafeFileToken(username);
        string fileName = prefix + safeUser + ".json";
        return Path.Combine(SettingsDirectory, fileName);
    }

    private static string ToSafeFileToken(string value)
    {
        // Example: "Mr. T 01" becomes "mr--t-01". A value with no letters or digits, such as
        // "!!!", turns into dashes that are trimmed away, so it falls back to "user".
        string normalized = new string(value.Trim().ToLowerInvariant().Select(character => char.IsLetterOrDigit(character) ? character : '-').ToArray()).Trim('-');
        return string.IsNullOrWhiteSpace(normalized) ? "user" : normalized;
    }
}
