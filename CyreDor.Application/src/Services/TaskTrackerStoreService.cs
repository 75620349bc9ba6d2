using System.IO;
using System.Text.Json;

namespace CyreDor.Application.Services;

public sealed class TaskTrackerStore
{
    public List<TaskTrackerClassStore> Classes { get; set; } = [];
}

public sealed class TaskTrackerClassStore
{
    public string ClassName { get; set; } = string.Empty;
    public string LastSelectedTermKey { get; set; } = "Term 1";
    public List<TaskTrackerTermStore> Terms { get; set; } = [];
}

/// <summary>
/// The tasks of one class in one term and each learner's ticks, keyed by task id.
/// </summary>
public sealed class TaskTrackerTermStore
{
    public string TermKey { get; set; } = string.Empty;
    public List<TaskTrackerTaskStore> Tasks { get; set; } = [];
    public List<TaskTrackerStudentStore> Students { get; set; } = [];
}

public sealed class TaskTrackerTaskStore
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public DateTime CreatedAtUtc { get; set; }
}

/// <summary>
/// A ticked task is done; a task with no entry or false is still incomplete.
/// </summary>
public sealed class TaskTrackerStudentStore
{
    public string StudentName { get; set; } = string.Empty;
    public Dictionary<string, bool> ChecksByTaskId { get; set; } = [];
}

/// <summary>
/// One JSON file per user under the application data folder.
/// </summary>
public static class TaskTrackerStoreService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    private static string SettingsDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CyreDor");

    public static TaskTrackerStore LoadForCurrentUser()
    {
        try
        {
            var filePath = GetCurrentUserFilePath();
            if (!File.Exists(filePath))
            {
                return new TaskTrackerStore();
            }

            return JsonSerializer.Deserialize<TaskTrackerStore>(File.ReadAllText(filePath), JsonOptions) ?? new TaskTrackerStore();
        }
        catch
        {
            return new TaskTrackerStore();
        }
    }

    public static void SaveForCurrentUser(TaskTrackerStore store)
    {
        Directory.CreateDirectory(SettingsDirectory);
        File.WriteAllText(GetCurrentUserFilePath(), JsonSerializer.Serialize(store, JsonOptions));
    }

    /// <summary>
    /// Gives every named learner, in the order passed, the titles of the class and term's tasks
    /// they have not ticked, in task order. Learners with none get an empty list, and every learner
    /// gets an empty list when the class or term has no tasks. Class, term and learner names match
    /// ignoring case.
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<string>> BuildIncompleteTaskTitlesByStudent(
        TaskTrackerStore store,
        string className,
        IEnumerable<string> studentNames,
        string termKey)
    {
        var term = store.Classes
            .FirstOrDefault(item => string.Equals(item.ClassName?.Trim(), className?.Trim(), StringComparison.OrdinalIgnoreCase))?
            .Terms
            .FirstOrDefault(item => string.Equals(item.TermKey?.Trim(), termKey?.Trim(), StringComparison.OrdinalIgnoreCase));
        var tasks = term?.Tasks.Where(task => !string.IsNullOrWhiteSpace(task.Title)).ToList() ?? [];

        var result = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in studentNames.Where(name => !string.IsNullOrWhiteSpace(name)).Select(name => name.Trim()))
        {
            if (result.ContainsKey(name))
            {
                continue;
            }

            var checks = term?.Students
                .FirstOrDefault(student => string.Equals(student.StudentName?.Trim(), name, StringComparison.OrdinalIgnoreCase))?
                .ChecksByTaskId;
            result[name] = tasks
                .Where(task => checks is null || !checks.TryGetValue(task.Id, out var isChecked) || !isChecked)
                .Select(task => task.Title.Trim())
                .ToList();
        }

        return result;
    }

    private static string GetCurrentUserFilePath()
    {
        var username = LoginSecurityService.CurrentUser?.Username;
        if (string.IsNullOrWhiteSpace(username))
        {
            username = "admin";
        }

        return Path.Combine(SettingsDirectory, $"task-tracker-{ToSafeFileToken(username)}.json");
    }

    private static string ToSafeFileToken(string value)
    {
        var token = new string(value.Trim().ToLowerInvariant()
            .Select(character => char.IsLetterOrDigit(character) ? character : '-')
            .ToArray()).Trim('-');
        return string.IsNullOrWhiteSpace(token) ? "user" : token;
    }
}
