using System.IO;
using System.Text.Json;

namespace CyreDor.Application.Services;

/// <summary>
/// The adviser's links to subject teacher records, one row per link code.
/// </summary>
public sealed class SubjectTeacherRecordLinkStore
{
    public List<SubjectTeacherRecordLinkStoreRow> Records { get; set; } = [];
}

public sealed class SubjectTeacherRecordLinkStoreRow
{
    public string Id { get; set; } = string.Empty;
    public string SubjectName { get; set; } = string.Empty;
    public string TeacherName { get; set; } = string.Empty;
    public string LinkCode { get; set; } = string.Empty;
    public string AdvisoryClassCode { get; set; } = string.Empty;
    public int LearnerCount { get; set; }
    public string Status { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public DateTime? LastSyncedAt { get; set; }
}

/// <summary>
/// The content of linked subject teacher records cached on this computer, one row per link code.
/// </summary>
public sealed class SubjectTeacherRecordContentStore
{
    public List<SubjectTeacherRecordContentStoreRow> Records { get; set; } = [];
}

/// <summary>
/// RecordJson holds the record as it was pulled or built; TryReadRecord reads it back.
/// </summary>
public sealed class SubjectTeacherRecordContentStoreRow
{
    public string LinkCode { get; set; } = string.Empty;
    public DateTime UpdatedAt { get; set; }
    public string RecordJson { get; set; } = string.Empty;
}

/// <summary>
/// The link codes a subject teacher made for their class records, keyed by record key.
/// </summary>
public sealed class SubjectTeacherRecordCodeStore
{
    public List<SubjectTeacherRecordCodeStoreRow> Records { get; set; } = [];
}

public sealed class SubjectTeacherRecordCodeStoreRow
{
    public string RecordKey { get; set; } = string.Empty;
    public string LinkCode { get; set; } = string.Empty;
    public string SubjectName { get; set; } = string.Empty;
    public string GradeLevel { get; set; } = string.Empty;
    public string SectionName { get; set; } = string.Empty;
    public string TeacherName { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public static class SubjectTeacherRecordLinkStoreService
{
    public static SubjectTeacherRecordLinkStore LoadForCurrentUser()
        => SubjectTeacherRecordStoreFile.Load<SubjectTeacherRecordLinkStore>("subject-teacher-record-links-");

    public static void SaveForCurrentUser(SubjectTeacherRecordLinkStore store)
        => SubjectTeacherRecordStoreFile.Save("subject-teacher-record-links-", store);
}

public static class SubjectTeacherRecordCodeStoreService
{
    public static SubjectTeacherRecordCodeStore LoadForCurrentUser()
        => SubjectTeacherRecordStoreFile.Load<SubjectTeacherRecordCodeStore>("subject-teacher-record-codes-");

    public static void SaveForCurrentUser(SubjectTeacherRecordCodeStore store)
        => SubjectTeacherRecordStoreFile.Save("subject-teacher-record-codes-", store);
}

public static class SubjectTeacherRecordContentStoreService
{
    private const string FilePrefix = "subject-teacher-record-contents-";

    public static SubjectTeacherRecordContentStore LoadForCurrentUser()
        => SubjectTeacherRecordStoreFile.Load<SubjectTeacherRecordContentStore>(FilePrefix);

    /// <summary>
    /// Saves each record under its link code (trimmed, upper-cased), replacing the cached content
    /// of that code. Records without a link code are skipped.
    /// </summary>
    public static void UpsertForCurrentUser(IEnumerable<ExternalSubjectTeacherRecordToAdviserRecord> records)
    {
        var store = LoadForCurrentUser();
        foreach (var record in records.Where(record => !string.IsNullOrWhiteSpace(record?.LinkCode)))
        {
            var linkCode = record.LinkCode.Trim().ToUpperInvariant();
            store.Records.RemoveAll(row => string.Equals(row.LinkCode?.Trim(), linkCode, StringComparison.OrdinalIgnoreCase));
            store.Records.Add(new SubjectTeacherRecordContentStoreRow
            {
                LinkCode = linkCode,
                UpdatedAt = DateTime.UtcNow,
                RecordJson = JsonSerializer.Serialize(record),
            });
        }

        SubjectTeacherRecordStoreFile.Save(FilePrefix, store);
    }

    /// <summary>
    /// Null when the row holds no record or one that does not parse.
    /// </summary>
    public static ExternalSubjectTeacherRecordToAdviserRecord? TryReadRecord(SubjectTeacherRecordContentStoreRow row)
    {
        if (string.IsNullOrWhiteSpace(row?.RecordJson))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<ExternalSubjectTeacherRecordToAdviserRecord>(row.RecordJson);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

/// <summary>
/// The per-user JSON file shared by the three subject teacher record stores; only the file prefix
/// differs.
/// </summary>
internal static class SubjectTeacherRecordStoreFile
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    private static string SettingsDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CyreDor");

    public static T Load<T>(string prefix) where T : new()
    {
        try
        {
            var filePath = GetCurrentUserFilePath(prefix);
            if (!File.Exists(filePath))
            {
                return new T();
            }

            return JsonSerializer.Deserialize<T>(File.ReadAllText(filePath), JsonOptions) ?? new T();
        }
        catch
        {
            // Unreadable files load as empty, and the next save replaces them.
            return new T();
        }
    }

    public static void Save<T>(string prefix, T store)
    {
        Directory.CreateDirectory(SettingsDirectory);
        File.WriteAllText(GetCurrentUserFilePath(prefix), JsonSerializer.Serialize(store, JsonOptions));
    }

    private static string GetCurrentUserFilePath(string prefix)
    {
        var username = LoginSecurityService.CurrentUser?.Username;
        if (string.IsNullOrWhiteSpace(username))
        {
            username = "admin";
        }

        var token = new string(username.Trim().ToLowerInvariant()
            .Select(character => char.IsLetterOrDigit(character) ? character : '-')
            .ToArray()).Trim('-');
        return Path.Combine(SettingsDirectory, prefix + (string.IsNullOrWhiteSpace(token) ? "user" : token) + ".json");
    }
}
