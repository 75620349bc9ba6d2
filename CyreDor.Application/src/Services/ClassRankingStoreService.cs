/*
 * Persists ranking data per user as indented JSON in class-ranking-<token>.json under the CyreDor
 * application-data folder. Any failure while loading yields an empty store, and saving writes the
 * file unconditionally.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace CyreDor.Application.Services;

public static class ClassRankingStoreService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    private static string SettingsDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CyreDor");

    public static ClassRankingStore LoadForCurrentUser()
    {
        try
        {
            var filePath = GetCurrentUserFilePath();
            if (!File.Exists(filePath))
            {
                return new ClassRankingStore();
            }

            var json = File.ReadAllText(filePath);
            // A JSON null becomes an empty store, and properties with no matching member are
            // ignored by default.
            return JsonSerializer.Deserialize<ClassRankingStore>(json, JsonOptions) ?? new ClassRankingStore();
        }
        catch
        {
            // Malformed JSON, I/O errors and permission errors all land here, so a caller cannot
            // tell an empty file from an unreadable one, and the next save replaces it.
            return new ClassRankingStore();
        }
    }

    public static void SaveForCurrentUser(ClassRankingStore store)
    {
        // The folder is created first so the write below does not fail on a fresh profile; this
        // has no effect when the folder already exists.
        Directory.CreateDirectory(SettingsDirectory);
        var filePath = GetCurrentUserFilePath();
        var json = JsonSerializer.Serialize(store, JsonOptions);
        File.WriteAllText(filePath, json);
    }

    private static string GetCurrentUserFilePath()
    {
        var username = LoginSecurityService.CurrentUser?.Username;
        if (string.IsNullOrWhiteSpace(username))
        {
            username = "admin";
        }

        var safeToken = ToSafeFileToken(username);
        return Path.Combine(SettingsDirectory, $"class-ranking-{safeToken}.json");
    }

    /// <summary>
    /// This uses the same mapping as for class programs: "Teacher 01" gives "teacher-01", and a
    /// name with no letters or digits gives "user".
    /// </summary>
    private static string ToSafeFileToken(string value)
    {
        var chars = value
            .Trim()
            .ToLowerInvariant()
            .Select(character => char.IsLetterOrDigit(character) ? character : '-')
            .ToArray();

        var token = new string(chars).Trim('-');
        return string.IsNullOrWhiteSpace(token) ? "user" : token;
    }
}
