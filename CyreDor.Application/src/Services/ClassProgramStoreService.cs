/*
 * Persists a per-user store as indented JSON in a CyreDor folder under the roaming
 * application-data directory, with one file per login name. Loading returns an empty store when
 * the file is absent, malformed or unreadable. A path that could not be read goes into a
 * process-wide set, so a later save to it throws instead of replacing content that was never
 * loaded. Load and save each resolve the path from the current login at call time, so a user
 * switch between them changes which file is touched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace CyreDor.Application.Services;

public static class ClassProgramStoreService
{
    /// <summary>
    /// Output is indented, and property names match without regard to case on read.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    // Files that could not be read this session: the empty store they gave is not saved over them.
    private static readonly HashSet<string> UnreadableFilePaths = [];

    private static string SettingsDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CyreDor");

    public static ClassProgramStore LoadForCurrentUser()
    {
        try
        {
            var filePath = GetCurrentUserFilePath();
            if (!File.Exists(filePath))
            {
                return new ClassProgramStore();
            }

            var json = File.ReadAllText(filePath);
            // Text that starts with a JSON array is read as a bare slot list and wrapped in a new
            // store; any other text is read as a whole store object.
            if (json.TrimStart().StartsWith("[", StringComparison.Ordinal))
            {
                return new ClassProgramStore
                {
                    Slots = JsonSerializer.Deserialize<List<ClassProgramSlotStore>>(json, JsonOptions) ?? [],
                };
            }

            // A literal JSON null deserializes to null, which becomes an empty store.
            return JsonSerializer.Deserialize<ClassProgramStore>(json, JsonOptions) ?? new ClassProgramStore();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The file is there but cannot be read now: the next save must not overwrite it.
            UnreadableFilePaths.Add(GetCurrentUserFilePath());
            return new ClassProgramStore();
        }
        catch
        {
            // Malformed files load as an empty store, which the next save overwrites.
            return new ClassProgramStore();
        }
    }

    public static void SaveForCurrentUser(ClassProgramStore store)
    {
        Directory.CreateDirectory(SettingsDirectory);
        var filePath = GetCurrentUserFilePath();
        // Nothing in this class removes entries, so once a load fails to read a path, every save
        // to that path throws until the process restarts.
        if (UnreadableFilePaths.Contains(filePath))
        {
            throw new IOException("The class program file could not be read, so it is not overwritten.");
        }

        var json = JsonSerializer.Serialize(store, JsonOptions);
        File.WriteAllText(filePath, json);
    }

    private static string GetCurrentUserFilePath()
    {
        var username = LoginSecurityService.CurrentUser?.Username;
        // A missing or blank username falls back to "admin", so those sessions share one file.
        if (string.IsNullOrWhiteSpace(username))
        {
            username = "admin";
        }

        var safeToken = ToSafeFileToken(username);
        return Path.Combine(SettingsDirectory, $"class-program-{safeToken}.json");
    }

    private static string ToSafeFileToken(string value)
    {
        // Each character that is not a letter or digit becomes '-', so " Teacher 01 " becomes
        // "teacher-01", and names that differ only in case or punctuation share a file; "@@" trims
        // to empty and yields "user".
        var chars = value
            .Trim()
            .ToLowerInvariant()
            .Select(character => char.IsLetterOrDigit(character) ? character : '-')
            .ToArray();

        var token = new string(chars).Trim('-');
        return string.IsNullOrWhiteSpace(token) ? "user" : token;
    }
}
