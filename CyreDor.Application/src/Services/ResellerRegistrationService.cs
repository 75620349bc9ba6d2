/*
 * Keeps a local JSON list of reseller rule acceptances, one record per lower-cased username, and
 * sends the signed-in user's acceptance to the online backend. AcceptCurrentRulesAsync saves the
 * record as unsynced first, then calls TrySyncCurrentUserAcceptanceAsync, which reloads the file,
 * sends through OnlineActivationService and marks the record synced only when that succeeds. Both
 * paths find the user through LoginSecurityService, so with nobody signed in no record is found or
 * made. File reads and writes go through LoadRecords and SaveRecords, which share SyncRoot.
 */
using System.IO;
using System.Text.Json;

namespace CyreDor.Application.Services;

/// <summary>
/// Which signed-in users accepted the current reseller rules, kept per username in
/// %AppData%\CyreDor\reseller-registration.json.
/// </summary>
public static class ResellerRegistrationService
{
    /// <summary>
    /// Raising this asks every reseller to accept the rules again.
    /// </summary>
    public const int CurrentRulesVersion = 1;

    private static readonly object SyncRoot = new();

    private static string FilePath => Path.Combine(ActivationConfigFile.SettingsDirectory, "reseller-registration.json");

    public static bool HasAcceptedCurrentRules()
    {
        var record = FindCurrentUserRecord(LoadRecords());
        // The check uses >=, so a stored 1 passes while CurrentRulesVersion is 1 but fails once it
        // is raised to 2, until the user accepts again.
        return record is not null && record.RulesVersion >= CurrentRulesVersion;
    }

    /// <summary>
    /// Records that the signed-in user accepted the current rules (for the reseller registration
    /// form) and sends the acceptance online.
    /// </summary>
    public static async Task<ResellerRegistrationResult> AcceptCurrentRulesAsync()
    {
        var username = CurrentUsername();
        if (string.IsNullOrWhiteSpace(username))
        {
            // Returning before any load means nothing is written for a signed-out user.
            return ResellerRegistrationResult.Fail("Please sign in before registering as a reseller.");
        }

        var records = LoadRecords();
        var record = FindCurrentUserRecord(records);
        if (record is null)
        {
            // The username is already trimmed and lower-cased, so later lookups find this record.
            record = new ResellerAcceptance { Username = username };
            records.Add(record);
        }

        record.RulesVersion = CurrentRulesVersion;
        record.AcceptedAtUtc = DateTime.UtcNow;
        // Saving the record as unsynced before the network call means a failed send leaves a
        // record that a later TrySyncCurrentUserAcceptanceAsync call will send.
        record.IsSynced = false;
        SaveRecords(records);
        var synced = await TrySyncCurrentUserAcceptanceAsync().ConfigureAwait(false);
        // The local acceptance counts as success even when the send fails; only the message
        // changes, to the backend's on success and otherwise a generic completion text.
        return ResellerRegistrationResult.Success(record.AcceptedAtUtc, synced.IsSuccess ? synced.Message : "Reseller registration completed.");
    }

    /// <summary>
    /// Sends an acceptance not yet known online to the reseller backend. Nothing to send, or a
    /// failure, leaves the local record as it is.
    /// </summary>
    public static async Task<ResellerRegistrationResult> TrySyncCurrentUserAcceptanceAsync()
    {
        // Reads from disk rather than taking a record, so it also works when called on its own.
        var records = LoadRecords();
        var record = FindCurrentUserRecord(records);
        if (record is null || record.RulesVersion < CurrentRulesVersion)
        {
            return ResellerRegistrationResult.Fail("Reseller rules have not been accepted on this computer.");
        }

        if (record.IsSynced)
        {
            return ResellerRegistrationResult.Success(record.AcceptedAtUtc, "Reseller registration is already saved online.");
        }

        // Sends the stored version and acceptance time, not the time of this call.
        var report = await OnlineActivationService.RegisterResellerAsync(record.RulesVersion, record.AcceptedAtUtc).ConfigureAwait(false);
        if (!report.IsSuccess)
        {
            return ResellerRegistrationResult.Fail(report.Message);
        }

        record.IsSynced = true;
        SaveRecords(records);
        return ResellerRegistrationResult.Success(record.AcceptedAtUtc, report.Message);
    }

    /// <summary>
    /// Two names that differ only in spacing or case give one key, e.g. "  Teacher1 " becomes
    /// "teacher1".
    /// </summary>
    private static string CurrentUsername() => (LoginSecurityService.CurrentUser?.Username ?? string.Empty).Trim().ToLowerInvariant();

    private static ResellerAcceptance? FindCurrentUserRecord(List<ResellerAcceptance> records)
    {
        var username = CurrentUsername();
        return string.IsNullOrWhiteSpace(username)
            ? null
            : records.FirstOrDefault(record => string.Equals(record.Username, username, StringComparison.OrdinalIgnoreCase));
    }

    private static List<ResellerAcceptance> LoadRecords()
    {
        lock (SyncRoot)
        {
            try
            {
                // A missing file, JSON null, and any read or parse exception all give an empty
                // list, so the next save overwrites an unreadable file and its records are lost.
                return File.Exists(FilePath)
                    ? JsonSerializer.Deserialize<List<ResellerAcceptance>>(File.ReadAllText(FilePath)) ?? new List<ResellerAcceptance>()
                    : new List<ResellerAcceptance>();
            }
            catch
            {
                return new List<ResellerAcceptance>();
            }
        }
    }

    private static void SaveRecords(List<ResellerAcceptance> records)
    {
        lock (SyncRoot)
        {
            // Created first because WriteAllText throws when the folder does not exist.
            Directory.CreateDirectory(ActivationConfigFile.SettingsDirectory);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(records, new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    /// <summary>
    /// The shape of one JSON entry; AcceptedAtUtc stays null until set by AcceptCurrentRulesAsync.
    /// </summary>
    private sealed class ResellerAcceptance
    {
        public string Username { get; set; } = string.Empty;
        public int RulesVersion { get; set; }
        public DateTime? AcceptedAtUtc { get; set; }
        public bool IsSynced { get; set; }
    }
}
