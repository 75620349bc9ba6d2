/*
 * Keeps a small JSON record in the user's application-data folder that decides when a
 * developer-tip prompt may appear. Each public method loads the record from disk, reads or changes
 * it, and writes it back, so nothing is held in memory between calls. A countdown of starts holds
 * the prompt back until it reaches zero. Once support is acknowledged, the prompt stops and the
 * acknowledgement awaits syncing.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyreDor.Application.Services;

public static class DeveloperTipPromptService
{
    private const string StateFileName = "developer-tip-state.json";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    private static string SettingsDirectory =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "CyreDor");

    private static string StateFilePath =>
        Path.Combine(SettingsDirectory, StateFileName);

    public static void RegisterFreshStart()
    {
        var state = LoadState();

        if (HasSupportBeenSent(state))
        {
            return;
        }

        // The countdown stops at zero: a stored 2 becomes 1, then 0, and stays 0 on later starts.
        if (state.StartsRemainingBeforePrompt <= 0)
        {
            return;
        }

        state.StartsRemainingBeforePrompt -= 1;
        SaveState(state);
    }

    public static bool ShouldShowWhenEligible()
    {
        var state = LoadState();
        // When no state file exists, the count defaults to 0, so the prompt is eligible at once.
        return !HasSupportBeenSent(state) && state.StartsRemainingBeforePrompt <= 0;
    }

    public static bool ShouldShowAfterInputDataSaved() => ShouldShowWhenEligible();

    public static void DelayAfterSupportSent()
    {
        // Replaces the whole record, which clears any earlier sync time.
        // ShouldSyncSupportAcknowledgement then returns true until
        // MarkSupportAcknowledgementSynced runs.
        SaveState(new DeveloperTipPromptState
        {
            HasSentSupport = true,
            StartsRemainingBeforePrompt = 0,
            LastSupportAcknowledgedAtUtc = DateTime.UtcNow
        });
    }

    public static bool ShouldSyncSupportAcknowledgement()
    {
        var state = LoadState();
        return HasSupportBeenSent(state) && state.LastSupportSyncedAtUtc is null;
    }

    public static void MarkSupportAcknowledgementSynced()
    {
        var state = LoadState();
        state.HasSentSupport = true;
        state.StartsRemainingBeforePrompt = 0;
        // Keeps an earlier acknowledgement time and only fills one in when none was stored.
        state.LastSupportAcknowledgedAtUtc ??= DateTime.UtcNow;
        state.LastSupportSyncedAtUtc = DateTime.UtcNow;
        SaveState(state);
    }

    private static bool HasSupportBeenSent(DeveloperTipPromptState state)
    {
        return state.HasSentSupport || state.LastSupportAcknowledgedAtUtc is not null;
    }

    private static DeveloperTipPromptState LoadState()
    {
        // Any read or parse failure falls back to a default record, so a corrupt file acts like a
        // fresh start.
        try
        {
            if (!File.Exists(StateFilePath))
            {
                return new DeveloperTipPromptState();
            }

            var json = File.ReadAllText(StateFilePath);
            return JsonSerializer.Deserialize<DeveloperTipPromptState>(json, JsonOptions)
                   ?? new DeveloperTipPromptState();
        }
        catch
        {
            return new DeveloperTipPromptState();
        }
    }

    private static void SaveState(DeveloperTipPromptState state)
    {
        // Unlike loading, write errors are not caught here and reach the caller.
        Directory.CreateDirectory(SettingsDirectory);
        File.WriteAllText(StateFilePath, JsonSerializer.Serialize(state, JsonOptions));
    }

    private sealed class DeveloperTipPromptState
    {
        public bool HasSentSupport { get; set; }

        public int StartsRemainingBeforePrompt { get; set; }

        public DateTime? LastSupportAcknowledgedAtUtc { get; set; }

        public DateTime? LastSupportSyncedAtUtc { get; set; }
    }
}
