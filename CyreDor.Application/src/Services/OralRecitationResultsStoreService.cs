/*
 * Persists oral recitation results as one indented JSON list in a single file, and offers static
 * helpers for picking students and filtering results. Load returns an empty list when the file or
 * its folder is absent, and throws on malformed content. Save serializes first, then reloads the
 * current file so that corrupt data halts the write, then writes a temporary file beside the
 * target and swaps it in. The static helpers work on lists the caller already holds, and they
 * compare class keys, term keys and names ignoring case and surrounding spaces.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyreDor.Application.Services;

public sealed class StoredOralRecitationResult
{
    /// <summary>
    /// When the JSON omits Id, deserialization keeps this default, so such a record gets a fresh
    /// 32-character hex id on every load.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string ClassKey { get; set; } = string.Empty;

    public string TermKey { get; set; } = "Term 1";

    public string StudentName { get; set; } = string.Empty;

    public string QuestionId { get; set; } = string.Empty;

    public string Question { get; set; } = string.Empty;

    public string Answer { get; set; } = string.Empty;

    public int QuestionNumber { get; set; }

    public bool IsCorrect { get; set; }

    public DateTimeOffset RecordedAt { get; set; } = DateTimeOffset.Now;

    /// <summary>
    /// The serializer ignores this, so the icon and the text below are computed on read and never
    /// stored in the file.
    /// </summary>
    [JsonIgnore]
    public string ResultIcon => IsCorrect ? "✓" : "✕";

    [JsonIgnore]
    public string ResultText => IsCorrect ? "Correct" : "Wrong";
}

public sealed class OralRecitationResultsStoreService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    private readonly string filePath;

    public OralRecitationResultsStoreService(string filePath = null)
    {
        // GetFullPath makes the path absolute, so GetDirectoryName in Save always yields a folder.
        // Without an argument, the file sits under the local application data folder.
        this.filePath = Path.GetFullPath(filePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CyreDor",
            "oral-recitation-results.json"));
    }

    public List<StoredOralRecitationResult> Load()
    {
        string json;
        try
        {
            json = File.ReadAllText(this.filePath);
        }
        catch (FileNotFoundException)
        {
            return [];
        }
        catch (DirectoryNotFoundException)
        {
            return [];
        }

        // A file holding the JSON literal null deserializes to null and is reported as invalid
        // rather than treated as empty. Malformed JSON throws from the serializer itself.
        List<StoredOralRecitationResult> results = JsonSerializer.Deserialize<List<StoredOralRecitationResult>>(json, JsonOptions)
            ?? throw new InvalidDataException("The oral recitation results file does not contain a result list.");
        if (results.Any(result => result == null))
        {
            throw new InvalidDataException("The oral recitation results file contains an invalid result.");
        }

        return results;
    }

    public void Save(IEnumerable<StoredOralRecitationResult> results)
    {
        ArgumentNullException.ThrowIfNull(results);
        // The input is materialized once, so the null check and serialization see the same items
        // even if the source is lazy.
        List<StoredOralRecitationResult> resultList = results.ToList();
        if (resultList.Any(result => result == null))
        {
            throw new ArgumentException("The result list cannot contain null entries.", nameof(results));
        }

        string json = JsonSerializer.Serialize(resultList, JsonOptions);
        // Validate the existing file before replacing it; an unreadable file stops the save.
        _ = Load();

        string directory = Path.GetDirectoryName(this.filePath);
        Directory.CreateDirectory(directory);
        // A leading dot plus a fresh GUID gives each save its own temporary name, and CreateNew
        // fails instead of overwriting if that name already exists.
        string temporaryPath = Path.Combine(directory, $".{Path.GetFileName(this.filePath)}.{Guid.NewGuid():N}.tmp");

        try
        {
            using (FileStream stream = new(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (StreamWriter writer = new(stream))
            {
                writer.Write(json);
                writer.Flush();
                // Forces the bytes to disk before the swap, so the target is never replaced by a
                // file whose content is still only buffered.
                stream.Flush(flushToDisk: true);
            }

            if (File.Exists(this.filePath))
            {
                // Replace the existing file with the fully written temporary file.
                File.Replace(temporaryPath, this.filePath, null);
                return;
            }

            // With no existing file there is nothing to replace, so a plain move puts the
            // temporary file in place.
            File.Move(temporaryPath, this.filePath);
        }
        finally
        {
            // After a successful Replace or Move the temporary file is gone, so this cleanup only
            // acts when writing or swapping failed. Cleanup errors are swallowed so that the
            // original exception still propagates.
            try
            {
                if (File.Exists(temporaryPath))
                {
                    File.Delete(temporaryPath);
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    public static IReadOnlyList<string> GetEligibleStudents(IEnumerable<string> students, IEnumerable<string> alreadyPicked)
    {
        ArgumentNullException.ThrowIfNull(students);
        ArgumentNullException.ThrowIfNull(alreadyPicked);

        // Example: students " Ana", "ana", "Ben" and "" with picked "BEN " gives just "Ana".
        // Blanks are dropped, names are trimmed, the first case-insensitive spelling is kept, and
        // picked names are excluded regardless of case.
        HashSet<string> picked = NormalizeNames(alreadyPicked).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return NormalizeNames(students).Where(student => !picked.Contains(student)).ToList();
    }

    public static IReadOnlyList<StoredOralRecitationResult> GetResultsForClass(IEnumerable<StoredOralRecitationResult> results, string classKey)
    {
        ArgumentNullException.ThrowIfNull(results);
        ArgumentNullException.ThrowIfNull(classKey);

        // Both sides are trimmed and compared ignoring case, so " 5-A " matches "5-a". A stored
        // null ClassKey never matches, because classKey itself cannot be null here.
        return results
            .Where(result => string.Equals(result.ClassKey?.Trim(), classKey.Trim(), StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    public static IReadOnlyList<StoredOralRecitationResult> GetResultsForClass(IEnumerable<StoredOralRecitationResult> results, string classKey, string termKey)
    {
        string selectedTerm = NormalizeTermKey(termKey);
        return GetResultsForClass(results, classKey)
            .Where(result => NormalizeTermKey(result.TermKey) == selectedTerm)
            .ToList();
    }

    private static string NormalizeTermKey(string termKey)
    {
        // Splitting on whitespace and rejoining removes every space, so "term 2", " TERM2 " and
        // "Term 2" all become the same key. Anything unrecognized, including null or "Term 4",
        // falls back to "Term 1", which matches the property default.
        string normalized = string.Concat((termKey ?? string.Empty)
            .Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
        if (normalized.Equals("Term2", StringComparison.OrdinalIgnoreCase))
        {
            return "Term 2";
        }

        if (normalized.Equals("Term3", StringComparison.OrdinalIgnoreCase))
        {
            return "Term 3";
        }

        return "Term 1";
    }

    /// <summary>
    /// Distinct keeps the first spelling seen for each name.
    /// </summary>
    private static IEnumerable<string> NormalizeNames(IEnumerable<string> names) => names
        .Where(name => !string.IsNullOrWhiteSpace(name))
        .Select(name => name.Trim())
        .Distinct(StringComparer.OrdinalIgnoreCase);
}
