using System.IO;
using System.Text.Json;

namespace CyreDor.Application.Services;

/// <summary>
/// One pick. PickedAt is kept as text: the picker window stores its display text, the
/// presentation stores an invariant round-trip ("O") time.
/// </summary>
public sealed class RandomPickerHistoryEntryStore
{
    public int Number { get; set; }
    public string Name { get; set; } = string.Empty;
    public string PickedAt { get; set; } = string.Empty;
}

/// <summary>
/// Pick histories by class for the Student Random Picker window and for the presentation
/// picker, plus the presentation's size settings (percent and pixels).
/// </summary>
public sealed class RandomPickerHistoryStore
{
    public Dictionary<string, List<RandomPickerHistoryEntryStore>> Histories { get; set; } = [];
    public Dictionary<string, List<RandomPickerHistoryEntryStore>> PresentationHistories { get; set; } = [];
    public Dictionary<string, int> PresentationCycleStartNumbers { get; set; } = [];
    public int PresentationPickerSizePercent { get; set; } = 100;
    public int PresentationTimerSizePercent { get; set; } = 100;
    public double PresentationPreviewPanelWidth { get; set; } = 300;
}

/// <summary>
/// One JSON file per user, under the given storage folder or else the application data folder.
/// </summary>
public static class RandomPickerHistoryStoreService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    private static string SettingsDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CyreDor");

    public static RandomPickerHistoryStore LoadForCurrentUser(string? storageDirectory = null)
    {
        try
        {
            var filePath = GetCurrentUserFilePath(storageDirectory);
            if (!File.Exists(filePath))
            {
                return new RandomPickerHistoryStore();
            }

            return JsonSerializer.Deserialize<RandomPickerHistoryStore>(File.ReadAllText(filePath), JsonOptions) ?? new RandomPickerHistoryStore();
        }
        catch
        {
            return new RandomPickerHistoryStore();
        }
    }

    public static void SaveForCurrentUser(RandomPickerHistoryStore store, string? storageDirectory = null)
    {
        var filePath = GetCurrentUserFilePath(storageDirectory);
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
        File.WriteAllText(filePath, JsonSerializer.Serialize(store, JsonOptions));
    }

    private static string GetCurrentUserFilePath(string? storageDirectory)
    {
        var username = LoginSecurityService.CurrentUser?.Username;
        if (string.IsNullOrWhiteSpace(username))
        {
            username = "admin";
        }

        var directory = string.IsNullOrWhiteSpace(storageDirectory) ? SettingsDirectory : storageDirectory;
        return Path.Combine(directory, $"random-picker-history-{ToSafeFileToken(username)}.json");
    }

    private static string ToSafeFileToken(string value)
    {
        var token = new string(value.Trim().ToLowerInvariant()
            .Select(character => char.IsLetterOrDigit(character) ? character : '-')
            .ToArray()).Trim('-');
        return string.IsNullOrWhiteSpace(token) ? "user" : token;
    }
}
