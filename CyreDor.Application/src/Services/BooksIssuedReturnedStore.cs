using System.IO;
using System.Text.Json;

namespace CyreDor.Application.Services;

public sealed class BooksIssuedReturnedStore
{
    /// <summary>
    /// Form keys ignore case, so two keys differing only in letter case refer to the same form.
    /// </summary>
    public Dictionary<string, BooksIssuedReturnedFormStore> Forms { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class BooksIssuedReturnedFormStore
{
    /// <summary>
    /// Forms saved before custom book columns existed used fixed columns. They
    /// are migrated the first time they are loaded.
    /// </summary>
    public bool UsesAddedBooks { get; set; }
    public List<BooksIssuedReturnedBookStore> Books { get; set; } = [];
    public List<BooksIssuedReturnedLearnerStore> Learners { get; set; } = [];
}

public sealed class BooksIssuedReturnedBookStore
{
    public string ReferencePrefix { get; set; } = string.Empty;
    /// <summary>
    /// These reference fields are stored only; this file never reads them.
    /// </summary>
    public int ReferenceStart { get; set; } = 1;
    public int ReferenceDigits { get; set; } = 2;
    public string SubjectArea { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
}

public sealed class BooksIssuedReturnedLearnerStore
{
    public int StudentId { get; set; }
    public bool IsFemale { get; set; }
    public string StudentName { get; set; } = string.Empty;
    public string Remark { get; set; } = string.Empty;
    public List<BooksIssuedReturnedTransactionStore> Transactions { get; set; } = [];
}

public sealed class BooksIssuedReturnedTransactionStore
{
    public DateTime? IssuedOn { get; set; }
    public DateTime? ReturnedOn { get; set; }
    public string BookReferenceNumber { get; set; } = string.Empty;
    public string ReturnCode { get; set; } = string.Empty;
}

public static class BooksIssuedReturnedStoreService
{
    /// <summary>
    /// Converts a saved fixed-column form into the added-book layout. Columns
    /// with a custom label or any recorded transaction are kept, so previously
    /// recorded circulation data is not discarded during this one-time layout
    /// migration. Existing custom column labels are preserved as well.
    /// </summary>
    public static void UpgradeBookLayout(BooksIssuedReturnedFormStore form)
    {
        // Already upgraded forms return unchanged, so this is safe to call on every load.
        if (form.UsesAddedBooks)
        {
            return;
        }

        var oldLabels = new[] { "Filipino", "English", "Mathematics", "Science", "Araling Panlipunan", "TLE", "MAPEH", "Values Education" };
        // Scans up to the longer of the book list and the longest learner transaction list, so
        // transactions beyond the last book label are still checked.
        var maximumTransactionCount = Math.Max(form.Books.Count, form.Learners.Select(row => row.Transactions.Count).DefaultIfEmpty(0).Max());
        var transactionIndexesToKeep = Enumerable.Range(0, maximumTransactionCount)
            .Where(index =>
            {
                var label = form.Books.ElementAtOrDefault(index);
                // A column counts as custom when it has a title, or a subject area other than the
                // fixed default at that position, compared trimmed and ignoring case.
                var labelIsCustom = !string.IsNullOrWhiteSpace(label?.Title)
                    || (!string.IsNullOrWhiteSpace(label?.SubjectArea)
                        && !string.Equals(label.SubjectArea.Trim(), oldLabels.ElementAtOrDefault(index), StringComparison.OrdinalIgnoreCase));
                // A column with any recorded reference number, date or return code from any
                // learner is kept even when its label is a default.
                return labelIsCustom || form.Learners.Any(row =>
                {
                    var transaction = row.Transactions.ElementAtOrDefault(index);
                    return transaction is not null && (!string.IsNullOrWhiteSpace(transaction.BookReferenceNumber) || transaction.IssuedOn is { } || transaction.ReturnedOn is { } || !string.IsNullOrWhiteSpace(transaction.ReturnCode));
                });
            }).ToList();

        // Kept columns with no stored book get the default label at that position, or "Book n"
        // once past the eight defaults.
        form.Books = transactionIndexesToKeep.Select(index => form.Books.ElementAtOrDefault(index) ?? new BooksIssuedReturnedBookStore
        {
            SubjectArea = oldLabels.ElementAtOrDefault(index) ?? $"Book {index + 1}",
        }).ToList();
        foreach (var learner in form.Learners)
        {
            // Rebuilds every learner's transactions on the same kept indexes so each transaction
            // stays aligned with its book; missing entries become empty transactions.
            learner.Transactions = transactionIndexesToKeep.Select(index => learner.Transactions.ElementAtOrDefault(index) ?? new BooksIssuedReturnedTransactionStore()).ToList();
        }

        form.UsesAddedBooks = true;
    }

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };
    private static string SettingsDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CyreDor");

    public static BooksIssuedReturnedStore LoadForCurrentUser()
    {
        try
        {
            var filePath = GetCurrentUserFilePath();
            if (File.Exists(filePath) && JsonSerializer.Deserialize<BooksIssuedReturnedStore>(File.ReadAllText(filePath), JsonOptions) is { } store)
            {
                // Rebuilds the dictionary because deserialization does not keep the
                // case-insensitive comparer, and a null Forms value in the file becomes empty.
                store.Forms = new Dictionary<string, BooksIssuedReturnedFormStore>(store.Forms ?? new Dictionary<string, BooksIssuedReturnedFormStore>(), StringComparer.OrdinalIgnoreCase);
                return store;
            }
        }
        // A corrupt file must not block app startup.
        catch
        {
        }

        // A missing, unreadable or null-deserializing file all yield an empty store.
        return new BooksIssuedReturnedStore();
    }

    public static void SaveForCurrentUser(BooksIssuedReturnedStore store)
    {
        Directory.CreateDirectory(SettingsDirectory);
        var path = GetCurrentUserFilePath();
        // Write a temporary file first so a failure cannot leave a store half-written.
        var temporaryPath = path + ".tmp";
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(store, JsonOptions));
        // Replaces the previous file in one step only once the full content has been written.
        File.Move(temporaryPath, path, overwrite: true);
    }

    public static void DeleteForCurrentUser()
    {
        var path = GetCurrentUserFilePath();
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// Uses the logged-in username only to select a local JSON file name. The
    /// whole username is sanitized, so a bad entry cannot change either the
    /// filename extension or path. All user files are inside ApplicationData.
    /// </summary>
    private static string GetCurrentUserFilePath()
    {
        // Without a logged-in username the file falls back to the "admin" name.
        var username = LoginSecurityService.CurrentUser?.Username;
        if (string.IsNullOrWhiteSpace(username))
        {
            username = "admin";
        }

        // Every non-letter, non-digit character becomes '-', so separators and dots cannot reach
        // the path; a name that becomes empty falls back to "user". Different names can map to the
        // same file, e.g. "a.b" and "a b" both give "a-b".
        var safeName = new string((username ?? string.Empty).Trim().ToLowerInvariant().Select(character => char.IsLetterOrDigit(character) ? character : '-').ToArray()).Trim('-');
        return Path.Combine(SettingsDirectory, "books-issued-returned-" + (string.IsNullOrWhiteSpace(safeName) ? "user" : safeName) + ".json");
    }
}

public sealed class ClassAttendanceTimeLogStore
{
    public string MorningTimeIn { get; set; } = string.Empty;
    public string MorningTimeOut { get; set; } = string.Empty;
    public string AfternoonTimeIn { get; set; } = string.Empty;
    public string AfternoonTimeOut { get; set; } = string.Empty;
}
