using System.IO;
using System.Text.Json;

namespace CyreDor.Application.Services;

/// <summary>
/// The person this installation is registered to, written when an account is created or signed
/// in online.
/// </summary>
public sealed class RegisteredUserIdentity
{
    public string Username { get; set; } = string.Empty;
    public string EmailAddress { get; set; } = string.Empty;
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    public string MiddleInitial { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;

    /// <summary>
    /// "Create Account" or "Online Sign In"; only a created account blocks a second one.
    /// </summary>
    public string RegistrationSource { get; set; } = string.Empty;

    public DateTime? RegisteredAtUtc { get; set; }
}

/// <summary>
/// Keeps the registered user in %AppData%\CyreDor\registered-user.json.
/// </summary>
public static class RegistrationService
{
    private static readonly object SyncRoot = new();

    private static string SettingsDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "CyreDor");

    private static string RegisteredUserFilePath => Path.Combine(SettingsDirectory, "registered-user.json");

    /// <summary>
    /// A missing or unreadable file gives null.
    /// </summary>
    public static RegisteredUserIdentity? LoadRegisteredUser()
    {
        lock (SyncRoot)
        {
            try
            {
                if (!File.Exists(RegisteredUserFilePath))
                {
                    return null;
                }

                return JsonSerializer.Deserialize<RegisteredUserIdentity>(File.ReadAllText(RegisteredUserFilePath));
            }
            catch
            {
                return null;
            }
        }
    }

    public static void SaveRegisteredUser(RegisteredUserIdentity identity)
    {
        identity.RegisteredAtUtc ??= DateTime.UtcNow;
        lock (SyncRoot)
        {
            Directory.CreateDirectory(SettingsDirectory);
            File.WriteAllText(RegisteredUserFilePath, JsonSerializer.Serialize(identity, new JsonSerializerOptions
            {
                WriteIndented = true
            }));
        }
    }

    /// <summary>
    /// Rewrites the registration with the edited account details, but only when the stored
    /// registration is that account: same username, or same e-mail, or same first and last name.
    /// </summary>
    public static void UpdateRegisteredUserIfMatches(
        string previousUsername,
        string previousEmailAddress,
        string previousFirstName,
        string previousLastName,
        string previousMiddleInitial,
        string username,
        string emailAddress,
        string firstName,
        string lastName,
        string middleInitial,
        string deviceId)
    {
        var identity = LoadRegisteredUser();
        if (identity is null)
        {
            return;
        }

        var matches = SameText(identity.Username, previousUsername)
            || SameText(identity.EmailAddress, previousEmailAddress)
            || (SameText(identity.FirstName, previousFirstName)
                && SameText(identity.LastName, previousLastName)
                && string.Equals((identity.MiddleInitial ?? string.Empty).Trim().TrimEnd('.'), (previousMiddleInitial ?? string.Empty).Trim().TrimEnd('.'), StringComparison.OrdinalIgnoreCase));
        if (!matches)
        {
            return;
        }

        identity.Username = username;
        identity.EmailAddress = emailAddress;
        identity.FirstName = firstName;
        identity.LastName = lastName;
        identity.MiddleInitial = middleInitial;
        if (!string.IsNullOrWhiteSpace(deviceId))
        {
            identity.DeviceId = deviceId;
        }

        SaveRegisteredUser(identity);
    }

    private static bool SameText(string? stored, string? previous)
        => !string.IsNullOrWhiteSpace(stored)
           && !string.IsNullOrWhiteSpace(previous)
           && string.Equals(stored.Trim(), previous.Trim(), StringComparison.OrdinalIgnoreCase);
}
