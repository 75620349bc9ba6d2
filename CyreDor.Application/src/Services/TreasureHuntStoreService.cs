using System.IO;
using System.Text.Json;

namespace CyreDor.Application.Services;

/// <summary>
/// The saved Treasure Hunting map of each class and term; each snapshot names its own class and
/// term.
/// </summary>
public sealed class TreasureHuntStore
{
    public List<TreasureHuntSnapshot> Games { get; set; } = [];

    /// <summary>
    /// Class and term match after trimming, ignoring case.
    /// </summary>
    public TreasureHuntSnapshot? Find(string className, string termKey)
        => Games.FirstOrDefault(game => Matches(game, className, termKey));

    /// <summary>
    /// Replaces the saved map of the snapshot's class and term, or adds it.
    /// </summary>
    public void Replace(TreasureHuntSnapshot snapshot)
    {
        Games.RemoveAll(game => Matches(game, snapshot.ClassName, snapshot.TermKey));
        Games.Add(snapshot);
    }

    private static bool Matches(TreasureHuntSnapshot game, string className, string termKey)
        => string.Equals(game.ClassName?.Trim(), className?.Trim(), StringComparison.OrdinalIgnoreCase)
           && string.Equals(game.TermKey?.Trim(), termKey?.Trim(), StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// One JSON file per user under the application data folder. A file that cannot be read throws,
/// so the window plays without saving instead of writing over it.
/// </summary>
public static class TreasureHuntStoreService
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
    public static TreasureHuntStore LoadForCurrentUser()
    {
        var filePath = GetCurrentUserFilePath();
        return File.Exists(filePath)
            ? JsonSerializer.Deserialize<TreasureHuntStore>(File.ReadAllText(filePath), JsonOptions) ?? new TreasureHuntStore()
            : new TreasureHuntStore();
    }

    public static void SaveForCurrentUser(TreasureHuntStore store)
    {
        Directory.CreateDirectory(SettingsDirectory);
        File.WriteAllText(GetCurrentUserFilePath(), JsonSerializer.Serialize(store, JsonOptions));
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
        return Path.Combine(SettingsDirectory, $"treasure-hunt-{(string.IsNullOrWhiteSpace(token) ? "user" : token)}.json");
    }
}
