/*
 * Keeps each signed-in user's advisory mobile accounts, for learners and their parents, in one
 * JSON file under the roaming application-data CyreDor folder. LoadForCurrentUser reads that
 * user's file and returns an empty store when the file is missing, cannot be read or holds null.
 * SaveForCurrentUser writes the whole store back and creates the folder first. Both find the file
 * through GetCurrentUserFilePath, so the store follows whoever LoginSecurityService reports as the
 * current user at the moment of the call.
 */
using System.IO;
using System.Text.Json;

namespace CyreDor.Application.Services;

/// <summary>
/// The mobile login details made for the advisory class, for learners and for their parents.
/// Rows are matched back to the roster by StudentKey.
/// </summary>
public sealed class AdvisoryMobileAccountStore
{
    public string ClassName { get; set; } = string.Empty;
    public DateTime UpdatedAtUtc { get; set; }
    public List<AdvisoryMobileAccountStoreRow> Accounts { get; set; } = [];
    public List<AdvisoryParentMobileAccountStoreRow> ParentAccounts { get; set; } = [];
}

public sealed class AdvisoryMobileAccountStoreRow
{
    public string StudentKey { get; set; } = string.Empty;
    public string StudentNumber { get; set; } = string.Empty;
    public string StudentName { get; set; } = string.Empty;
    public bool IsFemale { get; set; }
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string Pin { get; set; } = string.Empty;
    public DateTime CreatedAtUtc { get; set; }
}

public sealed class AdvisoryParentMobileAccountStoreRow
{
    public string StudentKey { get; set; } = string.Empty;
    public string StudentNumber { get; set; } = string.Empty;
    public string StudentName { get; set; } = string.Empty;
    public string ParentName { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string Pin { get; set; } = string.Empty;
    public DateTime CreatedAtUtc { get; set; }
}

public static class AdvisoryMobileAccountStoreService
{
    /// <summary>
    /// Case-insensitive property names let keys written in a different case still bind; indented
    /// output keeps the file readable by hand.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    private static string SettingsDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CyreDor");

    public static AdvisoryMobileAccountStore LoadForCurrentUser()
    {
        try
        {
            var filePath = GetCurrentUserFilePath();
            if (!File.Exists(filePath))
            {
                return new AdvisoryMobileAccountStore();
            }

            // A file containing the JSON literal null deserializes to null, which is replaced here
            // by an empty store.
            return JsonSerializer.Deserialize<AdvisoryMobileAccountStore>(File.ReadAllText(filePath), JsonOptions) ?? new AdvisoryMobileAccountStore();
        }
        catch
        {
            // Any failure, such as bad JSON or denied access, gives an empty store instead of an
            // exception.
            return new AdvisoryMobileAccountStore();
        }
    }

    public static void SaveForCurrentUser(AdvisoryMobileAccountStore store)
    {
        Directory.CreateDirectory(SettingsDirectory);
        File.WriteAllText(GetCurrentUserFilePath(), JsonSerializer.Serialize(store, JsonOptions));
    }

    private static string GetCurrentUserFilePath()
    {
        var username = LoginSecurityService.CurrentUser?.Username;
        if (string.IsNullOrWhiteSpace(username))
        {
            // With no signed-in user, the file is named for "admin".
            username = "admin";
        }

        return Path.Combine(SettingsDirectory, $"advisory-mobile-accounts-{ToSafeFileToken(username)}.json");
    }

    private static string ToSafeFileToken(string value)
    {
        // Example: " Ana.Cruz " becomes "ana-cruz". "@@" becomes "--", which trims to an empty
        // token and so falls back to "user".
        var token = new string(value.Trim().ToLowerInvariant()
            .Select(character => char.IsLetterOrDigit(character) ? character : '-')
            .ToArray()).Trim('-');
        return string.IsNullOrWhiteSpace(token) ? "user" : token;
    }
}
