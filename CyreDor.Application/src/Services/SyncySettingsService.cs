/*
 * Stores one show-or-hide flag per user in a small JSON file under AppData\CyreDor, named from a
 * cleaned-up username. Every read goes back to the file. SetIsVisibleForCurrentUser writes only
 * when the value changes and then raises the static VisibilityChanged event with a null sender. A
 * missing or unreadable file reads as visible, through the default in SyncySettings.
 */
using System.IO;
using System.Text.Json;

namespace CyreDor.Application.Services;

public sealed class SyncySettingsChangedEventArgs : EventArgs
{
    public SyncySettingsChangedEventArgs(bool isVisible)
    {
        IsVisible = isVisible;
    }

    public bool IsVisible { get; }
}

/// <summary>
/// Whether the Syncy mascot is shown, saved per user. The mascot is shown until a user hides it.
/// </summary>
public static class SyncySettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    public static event EventHandler<SyncySettingsChangedEventArgs>? VisibilityChanged;

    private static string SettingsDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CyreDor");

    public static bool IsVisibleForCurrentUser => Load().IsVisible;

    /// <summary>
    /// Saves the choice and, when it differs from the saved one, tells every listener.
    /// </summary>
    public static void SetIsVisibleForCurrentUser(bool isVisible)
    {
        var settings = Load();
        // Skips both the write and the event when nothing changes.
        if (settings.IsVisible == isVisible)
        {
            return;
        }

        settings.IsVisible = isVisible;
        Directory.CreateDirectory(SettingsDirectory);
        File.WriteAllText(GetCurrentUserFilePath(), JsonSerializer.Serialize(settings, JsonOptions));
        // Raised after the write, so handlers that read IsVisibleForCurrentUser already see the
        // new value.
        VisibilityChanged?.Invoke(null, new SyncySettingsChangedEventArgs(isVisible));
    }

    private static SyncySettings Load()
    {
        try
        {
            var filePath = GetCurrentUserFilePath();
            return File.Exists(filePath)
                ? JsonSerializer.Deserialize<SyncySettings>(File.ReadAllText(filePath), JsonOptions) ?? new SyncySettings()
                : new SyncySettings();
        }
        catch
        {
            return new SyncySettings();
        }
    }

    private static string GetCurrentUserFilePath()
    {
        var username = LoginSecurityService.CurrentUser?.Username;
        if (string.IsNullOrWhiteSpace(username))
        {
            // With nobody signed in, the "admin" file is used.
            username = "admin";
        }

        // Non-alphanumeric characters become dashes and outer dashes are cut: "Room 5.B" gives
        // "room-5-b", "***" gives "" and falls back to "user", and "a.b" and "a b" share the file
        // for "a-b".
        var token = new string(username.Trim().ToLowerInvariant()
            .Select(character => char.IsLetterOrDigit(character) ? character : '-')
            .ToArray()).Trim('-');
        return Path.Combine(SettingsDirectory, $"syncy-settings-{(string.IsNullOrWhiteSpace(token) ? "user" : token)}.json");
    }

    private sealed class SyncySettings
    {
        public bool IsVisible { get; set; } = true;
    }
}
