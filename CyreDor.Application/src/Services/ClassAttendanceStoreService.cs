using System.IO;
using System.Text.Json;

namespace CyreDor.Application.Services;

/// <summary>
/// The attendance of one class: the month shown last, the school-day settings, the SF2 summaries
/// and one row per learner.
/// </summary>
public sealed class ClassAttendanceStore
{
    public string SelectedMonth { get; set; } = string.Empty;
    public string ClassShift { get; set; } = string.Empty;
    public Dictionary<string, string> RfidStudentKeysByCard { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, List<int>> EnabledSaturdaysByMonth { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, List<int>> NoClassDaysByMonth { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public bool HasCustomJuneEnrollmentSummary { get; set; }
    public int JuneEnrollmentMaleCount { get; set; }
    public int JuneEnrollmentFemaleCount { get; set; }
    public Dictionary<string, ClassAttendanceCountStore> LateEnrollmentSummaryByMonth { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, Dictionary<string, ClassAttendanceCountStore>> CarryForwardSummaryByKind { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<ClassAttendanceStudentStore> Rows { get; set; } = [];
}

/// <summary>
/// One learner's attendance. Month keys are labels such as "Jun 2026"; each month list holds one
/// entry per day of the month. Time logs are keyed by date.
/// </summary>
public sealed class ClassAttendanceStudentStore
{
    public int StudentId { get; set; }
    public string StudentName { get; set; } = string.Empty;
    public bool IsFemale { get; set; }
    public string AssignedRfidCardUid { get; set; } = string.Empty;
    public Dictionary<string, List<bool>> AttendanceByMonth { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, List<string>> AttendanceStatusByMonth { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, int> AbsentByMonth { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, int> TardyByMonth { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, ClassAttendanceTimeLogStore> TimeLogsByDate { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// One JSON file per user and class. The advisory class (no context token) uses the user's own
/// file; each subject class has its own file named after its context token.
/// </summary>
public static class ClassAttendanceStoreService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    private static string SettingsDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CyreDor");

    public static ClassAttendanceStore LoadForCurrentUser(string? contextToken = null)
    {
        try
        {
            return LoadForImport(contextToken) ?? new ClassAttendanceStore();
        }
        catch
        {
            // The screen opens on empty attendance when the file cannot be read.
            return new ClassAttendanceStore();
        }
    }

    /// <summary>
    /// Unlike LoadForCurrentUser, a file that exists but cannot be parsed gives null, so an import
    /// is refused instead of being merged into empty attendance and written over the file.
    /// </summary>
    public static ClassAttendanceStore? LoadForImport(string? contextToken)
    {
        var filePath = GetCurrentUserFilePath(contextToken);
        if (!File.Exists(filePath))
        {
            return new ClassAttendanceStore();
        }

        try
        {
            return JsonSerializer.Deserialize<ClassAttendanceStore>(File.ReadAllText(filePath), JsonOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static void SaveForCurrentUser(ClassAttendanceStore store, string? contextToken = null)
    {
        Directory.CreateDirectory(SettingsDirectory);
        File.WriteAllText(GetCurrentUserFilePath(contextToken), JsonSerializer.Serialize(store, JsonOptions));
    }

    /// <summary>
    /// Writes a temporary file first and moves it over the old one, so a failed import write
    /// leaves the saved attendance whole.
    /// </summary>
    public static void SaveImportedAttendance(ClassAttendanceStore store, string? contextToken)
    {
        Directory.CreateDirectory(SettingsDirectory);
        var path = GetCurrentUserFilePath(contextToken);
        var temporaryPath = path + ".tmp";
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(store, JsonOptions));
        File.Move(temporaryPath, path, overwrite: true);
    }

    private static string GetCurrentUserFilePath(string? contextToken)
    {
        var username = LoginSecurityService.CurrentUser?.Username;
        if (string.IsNullOrWhiteSpace(username))
        {
            username = "admin";
        }

        // A context such as "teacher|0|Math|Grade 7|Rose" becomes "-teacher-0-math-grade-7-rose".
        var contextPart = string.IsNullOrWhiteSpace(contextToken) ? string.Empty : "-" + ToSafeFileToken(contextToken);
        return Path.Combine(SettingsDirectory, $"class-attendance-{ToSafeFileToken(username)}{contextPart}.json");
    }

    private static string ToSafeFileToken(string value)
    {
        var token = new string(value.Trim().ToLowerInvariant()
            .Select(character => char.IsLetterOrDigit(character) ? character : '-')
            .ToArray()).Trim('-');
        return string.IsNullOrWhiteSpace(token) ? "user" : token;
    }
}
