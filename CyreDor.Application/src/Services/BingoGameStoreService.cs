using System.IO;
using System.Text.Json;

namespace CyreDor.Application.Services;

/// <summary>
/// The saved Bingo round of each class and term.
/// </summary>
public sealed class BingoGameStore
{
    public List<BingoGameStoreEntry> Games { get; set; } = [];

    /// <summary>
    /// Class and term match after trimming, ignoring case.
    /// </summary>
    public BingoGameSnapshot? Find(string className, string termKey)
        => Games.FirstOrDefault(entry => Matches(entry, className, termKey))?.Snapshot;

    /// <summary>
    /// Replaces the class and term's saved round, or adds it.
    /// </summary>
    public void Put(string className, string termKey, BingoGameSnapshot snapshot)
    {
        Games.RemoveAll(entry => Matches(entry, className, termKey));
        Games.Add(new BingoGameStoreEntry { ClassName = className.Trim(), TermKey = termKey.Trim(), Snapshot = snapshot });
    }

    private static bool Matches(BingoGameStoreEntry entry, string className, string termKey)
        => string.Equals(entry.ClassName?.Trim(), className?.Trim(), StringComparison.OrdinalIgnoreCase)
           && string.Equals(entry.TermKey?.Trim(), termKey?.Trim(), StringComparison.OrdinalIgnoreCase);
}

public sealed class BingoGameStoreEntry
{
    public string ClassName { get; set; } = string.Empty;
    public string TermKey { get; set; } = string.Empty;
    public BingoGameSnapshot? Snapshot { get; set; }
}

/// <summary>
/// Reads and writes the current user's Bingo file. A file that cannot be read throws, so the
/// window keeps it and refuses to save over it.
/// </summary>
public sealed class BingoGameStoreService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    private static string SettingsDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CyreDor");

    /// <summary>
    /// A missing file is an empty store; IO, access and JSON errors reach the caller.
    /// </summary>
    public BingoGameStore Load()
    {
        var filePath = GetCurrentUserFilePath();
        return File.Exists(filePath)
            ? JsonSerializer.Deserialize<BingoGameStore>(File.ReadAllText(filePath), JsonOptions) ?? new BingoGameStore()
            : new BingoGameStore();
    }

    public void Save(BingoGameStore store)
    {
        Directory.CreateDirectory(SettingsDirectory);
        var filePath = GetCurrentUserFilePath();
        var temporaryPath = filePath + ".tmp";
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(store, JsonOptions));
        File.Move(temporaryPath, filePath, overwrite: true);
    }

    private static string GetCurrentUserFilePath()
    {
        var username = LoginSecurityService.CurrentUser?.Username;
        if (string.IsNullOrWhiteSpace(username))
        {
            username = "admin";
        }

        var token = new string(username.Trim().ToLowerInvariant()
            .Select(character => char.IsLetterOrDigit(character) ? character : '-')
            .ToArray()).Trim('-');
        return Path.Combine(SettingsDirectory, $"bingo-game-{(string.IsNullOrWhiteSpace(token) ? "user" : token)}.json");
    }
}
