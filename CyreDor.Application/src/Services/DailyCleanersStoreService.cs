using System.Globalization;
using System.IO;
using System.Text.Json;
using CyreDor.Core.Models;

namespace CyreDor.Application.Services;

/// <summary>
/// The advisory class a Daily Cleaners record belongs to: school, school year, grade and section.
/// </summary>
public sealed record DailyCleanersContext(string SchoolId, string SchoolYear, string GradeLevel, string SectionName)
{
    /// <summary>
    /// Trimmed and upper-cased, so " rose " and "Rose" share one record.
    /// </summary>
    public string Key => string.Join("|", new[] { SchoolId, SchoolYear, GradeLevel, SectionName }
        .Select(part => (part ?? string.Empty).Trim().ToUpperInvariant()));

    public string Subtitle => $"Grade {GradeLevel} - {SectionName} | School Year {SchoolYear}";
}

/// <summary>
/// Daily Cleaners records of every class the user has opened, keyed by DailyCleanersContext.Key.
/// </summary>
public sealed class DailyCleanersStore
{
    public Dictionary<string, DailyCleanersClassRecord> Classes { get; set; } = [];
}

/// <summary>
/// One class: a weekday assignment per learner on the roster, and the attendance taken so far
/// keyed by date ("yyyy-MM-dd").
/// </summary>
public sealed class DailyCleanersClassRecord
{
    public List<DailyCleanerAssignment> Assignments { get; set; } = [];
    public Dictionary<string, DailyCleanersDayRecord> Attendance { get; set; } = [];
}

/// <summary>
/// DayIndex is -1 for Not Assigned, or 0 (Monday) to 4 (Friday).
/// </summary>
public sealed class DailyCleanerAssignment
{
    public int StudentId { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool IsFemale { get; set; }
    public int DayIndex { get; set; } = -1;
}

/// <summary>
/// The cleaners of one date as they were when the date's attendance was first recorded.
/// </summary>
public sealed class DailyCleanersDayRecord
{
    public List<DailyCleanerAttendance> Learners { get; set; } = [];
}

public sealed class DailyCleanerAttendance
{
    public int StudentId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Status { get; set; } = DailyCleanersSchedule.NotRecorded;
}

/// <summary>
/// The weekday groups and the rules that tie them to the roster and to dates.
/// </summary>
public static class DailyCleanersSchedule
{
    public const string NotRecorded = "Not recorded";

    public static IReadOnlyList<string> Weekdays { get; } = ["Monday", "Tuesday", "Wednesday", "Thursday", "Friday"];

    public static IReadOnlyList<string> Statuses { get; } = [NotRecorded, "Present", "Absent", "Excused"];

    /// <summary>
    /// 0 for Monday to 4 for Friday; -1 on weekends.
    /// </summary>
    public static int DayIndex(DateTime date) => date.DayOfWeek switch
    {
        DayOfWeek.Monday => 0,
        DayOfWeek.Tuesday => 1,
        DayOfWeek.Wednesday => 2,
        DayOfWeek.Thursday => 3,
        DayOfWeek.Friday => 4,
        _ => -1
    };

    public static string DateKey(DateTime date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Makes the record's assignments follow the roster: one per named learner in roster order.
    /// A learner keeps a saved assignment matched by student id, or else by name and sex, so
    /// renumbering or reordering keeps each learner's weekday. Learners who left the roster are
    /// dropped and new ones start Not Assigned. changed tells whether the record was altered.
    /// </summary>
    public static IReadOnlyList<DailyCleanerAssignment> Reconcile(
        DailyCleanersClassRecord record,
        IReadOnlyList<Student> roster,
        out bool changed)
    {
        var unmatched = record.Assignments.ToList();
        var assignments = new List<DailyCleanerAssignment>();
        changed = false;
        foreach (var student in roster.Where(student => !string.IsNullOrWhiteSpace(student.Name)))
        {
            var name = student.Name.Trim();
            var assignment = (student.Id > 0 ? unmatched.FirstOrDefault(saved => saved.StudentId == student.Id) : null)
                ?? unmatched.FirstOrDefault(saved => saved.IsFemale == student.IsFemale && NameKey(saved.Name) == NameKey(name));
            if (assignment is null)
            {
                assignment = new DailyCleanerAssignment();
                changed = true;
            }
            else
            {
                unmatched.Remove(assignment);
            }

            if (assignment.StudentId != student.Id || assignment.Name != name || assignment.IsFemale != student.IsFemale)
            {
                assignment.StudentId = student.Id;
                assignment.Name = name;
                assignment.IsFemale = student.IsFemale;
                changed = true;
            }

            assignments.Add(assignment);
        }

        // Dropped learners and a new roster order also count as changes.
        changed |= !assignments.SequenceEqual(record.Assignments);
        record.Assignments = assignments;
        return assignments;
    }

    /// <summary>
    /// A date with saved attendance gives that saved roster unchanged. Otherwise a weekday gives a
    /// new, unsaved roster of the learners assigned to it, all Not recorded; a weekend gives null.
    /// </summary>
    public static DailyCleanersDayRecord? AttendanceFor(
        DailyCleanersClassRecord record,
        IReadOnlyList<DailyCleanerAssignment> assignments,
        DateTime date)
    {
        if (record.Attendance.TryGetValue(DateKey(date), out var saved))
        {
            return saved;
        }

        var dayIndex = DayIndex(date);
        if (dayIndex < 0)
        {
            return null;
        }

        return new DailyCleanersDayRecord
        {
            Learners = assignments
                .Where(assignment => assignment.DayIndex == dayIndex)
                .Select(assignment => new DailyCleanerAttendance { StudentId = assignment.StudentId, Name = assignment.Name })
                .ToList()
        };
    }

    private static string NameKey(string? name)
        => string.Join(" ", (name ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).ToUpperInvariant();
}

/// <summary>
/// Reads and writes one user's Daily Cleaners file. Unlike most stores, a file that cannot be read
/// throws, so the page can stay read-only instead of overwriting it.
/// </summary>
public sealed class DailyCleanersStoreService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    private readonly string filePath;

    private DailyCleanersStoreService(string filePath)
    {
        this.filePath = filePath;
    }

    public static DailyCleanersStoreService ForCurrentUser()
    {
        var username = LoginSecurityService.CurrentUser?.Username;
        if (string.IsNullOrWhiteSpace(username))
        {
            username = "admin";
        }

        var token = new string(username.Trim().ToLowerInvariant()
            .Select(character => char.IsLetterOrDigit(character) ? character : '-')
            .ToArray()).Trim('-');
        return new DailyCleanersStoreService(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "CyreDor",
            $"daily-cleaners-{(string.IsNullOrWhiteSpace(token) ? "user" : token)}.json"));
    }

    /// <summary>
    /// A missing file is an empty store; IO, access and JSON errors reach the caller.
    /// </summary>
    public DailyCleanersStore Load()
    {
        if (!File.Exists(filePath))
        {
            return new DailyCleanersStore();
        }

        return JsonSerializer.Deserialize<DailyCleanersStore>(File.ReadAllText(filePath), JsonOptions) ?? new DailyCleanersStore();
    }

    /// <summary>
    /// Writes a temporary file and moves it over the old one, so a failed write leaves the saved
    /// records whole.
    /// </summary>
    public void Save(DailyCleanersStore store)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
        var temporaryPath = filePath + ".tmp";
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(store, JsonOptions));
        File.Move(temporaryPath, filePath, overwrite: true);
    }

    public void Delete()
    {
        if (File.Exists(filePath))
        {
            File.Delete(filePath);
        }
    }
}
