using System.IO;
using System.Text.Json;

namespace CyreDor.Application.Services;

/// <summary>
/// One timetable row of the Teacher's Program as the edit popup saved it.
/// </summary>
public sealed class TeacherProgramEditRowStore
{
    public string TimeFrom { get; set; } = string.Empty;
    public string TimeTo { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
    public string GradeSection { get; set; } = string.Empty;
    public string EditableText { get; set; } = string.Empty;
    public bool IsMonday { get; set; }
    public bool IsTuesday { get; set; }
    public bool IsWednesday { get; set; }
    public bool IsThursday { get; set; }
    public bool IsFriday { get; set; }
}

/// <summary>
/// The Teacher's Program rows and the time settings they were built with. Blank settings are
/// read back as the screen's defaults.
/// </summary>
public sealed class TeacherProgramStore
{
    public List<TeacherProgramEditRowStore> EditRows { get; set; } = [];
    public string SelectedSubjectMinutes { get; set; } = string.Empty;
    public string MorningStartTime { get; set; } = string.Empty;
    public string HealthBreakMinutes { get; set; } = string.Empty;
    public string LunchBreakMinutes { get; set; } = string.Empty;
    public string FlagCeremonyMinutes { get; set; } = string.Empty;
    public bool IsTimeSlotLocked { get; set; }
}

/// <summary>
/// One JSON file per user under the application data folder.
/// </summary>
public static class TeacherProgramStoreService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    private static string SettingsDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CyreDor");

    public static TeacherProgramStore LoadForCurrentUser()
    {
        try
        {
            var filePath = GetCurrentUserFilePath();
            if (!File.Exists(filePath))
            {
                return new TeacherProgramStore();
            }

            var json = File.ReadAllText(filePath);
            return JsonSerializer.Deserialize<TeacherProgramStore>(json, JsonOptions) ?? new TeacherProgramStore();
        }
        catch
        {
            // An unreadable file loads as an empty program; the next save replaces it.
            return new TeacherProgramStore();
        }
    }

    public static void SaveForCurrentUser(TeacherProgramStore store)
    {
        // Write failures reach the caller, which warns that the program was kept for this session.
        Directory.CreateDirectory(SettingsDirectory);
        var json = JsonSerializer.Serialize(store, JsonOptions);
        File.WriteAllText(GetCurrentUserFilePath(), json);
    }

    private static string GetCurrentUserFilePath()
    {
        var username = LoginSecurityService.CurrentUser?.Username;
        if (string.IsNullOrWhiteSpace(username))
        {
            // Without a signed-in user, records go to the shared "admin" file.
            username = "admin";
        }

        return Path.Combine(SettingsDirectory, $"teacher-program-{ToSafeFileToken(username)}.json");
    }

    private static string ToSafeFileToken(string value)
    {
        var token = new string(value.Trim().ToLowerInvariant()
            .Select(character => char.IsLetterOrDigit(character) ? character : '-')
            .ToArray()).Trim('-');
        return string.IsNullOrWhiteSpace(token) ? "user" : token;
    }
}
