/*
 * Manages local sign-in for the CyreDor desktop app. A JSON settings file under the user's
 * ApplicationData folder holds every account, with salted SHA-256 hashes of passwords and PINs,
 * and small side files hold the remembered login, the automatic login and an installation device
 * id. Most public members follow one path: LoadSettings reads the file, EnsureAdminAccount makes
 * sure the built-in admin record exists in memory, the member finds or edits accounts, then
 * SaveSettings writes the whole file and NotifyUsersChanged raises UsersChanged. The signed-in
 * account is kept in the static currentUser summary, which is set by the password, PIN,
 * automatic-login, first-run and online sign-in paths and refreshed after edits; admin-only
 * operations check it first. Non-admin accounts are tied to one device, and two sync methods
 * extend or rebuild the account list from license rows and online account rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace CyreDor.Application.Services;

/// <summary>
/// All state is static, so the file paths, the signed-in summary and the deleted-identity set are
/// shared by every caller in the process.
/// </summary>
public static class LoginSecurityService
{
    /// <summary>
    /// Username of the built-in account. Comparisons against it ignore case throughout, and that
    /// account skips device binding, cannot be renamed, disabled or deleted, and is forced back to
    /// the Admin role by EnsureAdminAccount.
    /// </summary>
    public const string Username = "admin";
    public const string AdminRole = "Admin";
    public const string TeacherRole = "Teacher";
    /// <summary>
    /// Accepted only while the built-in account has neither a password hash nor a salt (see
    /// IsDefaultAdminPassword). Once ChangePassword or ResetUserPassword stores a hash, this
    /// fallback ends.
    /// </summary>
    private const string DefaultPassword = "cyredor";
    private const string DeviceFileName = "device-id.txt";
    private const string RememberedLoginFileName = "remembered-login.json";
    private const string AutomaticLoginFileName = "automatic-login.json";
    /// <summary>
    /// 16 random bytes give a 24-character Base64 salt for each secret.
    /// </summary>
    private const int SaltByteCount = 16;
    /// <summary>
    /// Taken separately by the read in LoadSettings and the write in SaveSettings; a load, edit and
    /// save sequence holds it only during the two file operations.
    /// </summary>
    private static readonly object SyncRoot = new();
    /// <summary>
    /// Keys from BuildIdentityKey for accounts removed by a delete or by license sync. The set is
    /// held in memory only and starts empty on each run. SyncVerifiedUsersFromLicenses skips
    /// licenses whose identity is in it, and creating an account with the same identity removes the
    /// key again.
    /// </summary>
    private static readonly HashSet<string> deletedUserIdentities = new();

    public static IReadOnlyList<string> UserRoleOptions { get; } = [AdminRole, TeacherRole];
    /// <summary>
    /// Set only when a correct password, a correct PIN or a saved automatic login fails the device
    /// binding check. Each password or PIN check clears it first, so other failures leave it empty.
    /// </summary>
    public static string LastLoginFailureMessage { get; private set; } = string.Empty;
    /// <summary>
    /// Summary of the signed-in account, or null until a sign-in path succeeds. It is never
    /// persisted.
    /// </summary>
    private static LoginUserAccountSummary? currentUser;

    /// <summary>
    /// Raised synchronously at the end of the public methods that change accounts. Saves made
    /// inside EnsureUserDeviceBinding and EnsurePasswordPreviews do not raise it.
    /// </summary>
    public static event Action? UsersChanged;

    public static LoginUserAccountSummary? CurrentUser => currentUser;
    /// <summary>
    /// Compares the role text without regard to case and is false when nobody is signed in. Every
    /// admin-only method checks this first.
    /// </summary>
    public static bool IsCurrentUserAdmin => string.Equals(currentUser?.Role, AdminRole, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True only for a name triple removed during this run. Keys ignore case, surrounding spaces
    /// and trailing dots on the initial, so ("Ana ", "CRUZ", "b.") matches a deletion of ("Ana",
    /// "Cruz", "B").
    /// </summary>
    public static bool IsIdentityDeleted(string firstName, string lastName, string middleInitial)
    {
        return deletedUserIdentities?.Contains(BuildIdentityKey(firstName, lastName, middleInitial)) == true;
    }

    /// <summary>
    /// Counts any non-admin account with a non-blank username, whatever its role or active flag.
    /// EnsureAdminAccount only adds the admin, so it cannot change the answer.
    /// </summary>
    public static bool HasTeacherAccounts()
    {
        LoginSecuritySettings settings = LoadSettings();
        EnsureAdminAccount(settings);
        return settings.Users.Any(user =>
            !string.Equals(user.Username, Username, StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(user.Username));
    }

    /// <summary>
    /// Per-user roaming application data folder plus a CyreDor subfolder. Every file this class
    /// reads or writes lives here.
    /// </summary>
    private static string SettingsDirectory
    {
        get
        {
            string appDataDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return Path.Combine(appDataDirectory, "CyreDor");
        }
    }

    private static string SettingsFilePath => Path.Combine(SettingsDirectory, "login-security.json");
    private static string RememberedLoginFilePath => Path.Combine(SettingsDirectory, RememberedLoginFileName);
    private static string AutomaticLoginFilePath => Path.Combine(SettingsDirectory, AutomaticLoginFileName);
    private static string DeviceFilePath => Path.Combine(SettingsDirectory, DeviceFileName);

    /// <summary>
    /// True when any active account, not only the signed-in one, has a PIN. This matches VerifyPin,
    /// which searches all accounts. The settings file is read on every access.
    /// </summary>
    public static bool HasPin
    {
        get
        {
            LoginSecuritySettings settings = LoadSettings();
            EnsureAdminAccount(settings);
            return settings.Users.Any(user =>
                user.IsActive
                && !string.IsNullOrWhiteSpace(user.PinHash)
                && !string.IsNullOrWhiteSpace(user.PinSalt));
        }
    }

    /// <summary>
    /// Falls back to the built-in admin when nobody is signed in. A PIN counts only when both its
    /// hash and salt are present.
    /// </summary>
    public static bool CurrentUserHasPin
    {
        get
        {
            LoginSecuritySettings settings = LoadSettings();
            EnsureAdminAccount(settings);
            LoginUserAccount? user = FindUser(settings, currentUser?.Username ?? Username);
            return user is not null
                   && !string.IsNullOrWhiteSpace(user.PinHash)
                   && !string.IsNullOrWhiteSpace(user.PinSalt);
        }
    }

    /// <summary>
    /// False for the built-in admin while it still uses the default password, because that state is
    /// defined by an empty hash and salt.
    /// </summary>
    public static bool HasCustomPassword
    {
        get
        {
            LoginSecuritySettings settings = LoadSettings();
            EnsureAdminAccount(settings);
            LoginUserAccount? user = FindUser(settings, currentUser?.Username ?? Username);
            return user is not null
                   && !string.IsNullOrWhiteSpace(user.PasswordHash)
                   && !string.IsNullOrWhiteSpace(user.PasswordSalt);
        }
    }

    /// <summary>
    /// OrderByDescending on a bool puts the built-in admin first; the others sort by last name,
    /// first name, then username. EnsurePasswordPreviews runs before the summaries are built and
    /// may save the file, so this call can write to disk.
    /// </summary>
    public static IReadOnlyList<LoginUserAccountSummary> GetUsers()
    {
        LoginSecuritySettings settings = LoadSettings();
        EnsureAdminAccount(settings);
        EnsurePasswordPreviews(settings);
        return settings.Users
            .Where(user => !string.IsNullOrWhiteSpace(user.Username))
            .OrderByDescending(user => string.Equals(user.Username, Username, StringComparison.OrdinalIgnoreCase))
            .ThenBy(user => user.LastName)
            .ThenBy(user => user.FirstName)
            .ThenBy(user => user.Username)
            .Select(ToSummary)
            .ToList();
    }

    /// <summary>
    /// A missing file, unreadable JSON or a RememberMe value other than true all give
    /// LoginRememberPreference.Empty. Exceptions never escape.
    /// </summary>
    public static LoginRememberPreference LoadRememberedLogin()
    {
        try
        {
            if (!File.Exists(RememberedLoginFilePath))
            {
                return LoginRememberPreference.Empty;
            }

            var preference = JsonSerializer.Deserialize<LoginRememberPreference>(File.ReadAllText(RememberedLoginFilePath));
            if (preference?.RememberMe != true)
            {
                return LoginRememberPreference.Empty;
            }

            // Only the username is trimmed; UsePinMode and AutoLogin are returned as stored.
            return preference with
            {
                Username = (preference.Username ?? string.Empty).Trim()
            };
        }
        catch
        {
            return LoginRememberPreference.Empty;
        }
    }

    public static void SaveRememberedLogin(string username, bool usePinMode)
    {
        // Always stores AutoLogin as false. Automatic login is kept in its own file by
        // SaveAutomaticLogin.
        SaveRememberedLogin(username, usePinMode, autoLogin: false);
    }

    /// <summary>
    /// A blank username is still saved in PIN mode, because PIN login finds the account from the
    /// PIN alone. Without PIN mode there is nothing to remember, so the file is deleted instead.
    /// </summary>
    private static void SaveRememberedLogin(string username, bool usePinMode, bool autoLogin)
    {
        username = (username ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(username) && !usePinMode)
        {
            ClearRememberedLogin();
            return;
        }

        Directory.CreateDirectory(SettingsDirectory);
        var preference = new LoginRememberPreference(
            RememberMe: true,
            Username: username,
            UsePinMode: usePinMode,
            AutoLogin: autoLogin);
        File.WriteAllText(RememberedLoginFilePath, JsonSerializer.Serialize(preference, new JsonSerializerOptions
        {
            WriteIndented = true
        }));
    }

    /// <summary>
    /// Reads the automatic-login preference from disk each time and matches its username to the
    /// signed-in one without regard to case.
    /// </summary>
    public static bool IsAutomaticLoginEnabledForCurrentUser
    {
        get
        {
            string? username = currentUser?.Username;
            if (string.IsNullOrWhiteSpace(username))
            {
                return false;
            }

            AutomaticLoginPreference preference = LoadAutomaticLogin();
            return preference.Enabled
                   && string.Equals(preference.Username, username, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Acts only on the signed-in account. Enabling is refused while the account still has a
    /// temporary password. Disabling is always allowed and writes a disabled record rather than
    /// deleting the file.
    /// </summary>
    public static SecurityUpdateResult SetAutomaticLogin(bool isEnabled)
    {
        string username = currentUser?.Username?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(username))
        {
            return SecurityUpdateResult.Fail("Sign in before changing automatic login.");
        }

        if (isEnabled && (currentUser?.MustChangePassword ?? false))
        {
            return SecurityUpdateResult.Fail("Change your temporary password before enabling automatic login.");
        }

        if (isEnabled)
        {
            SaveAutomaticLogin(username, isEnabled: true);
            return SecurityUpdateResult.Success("Automatic login is enabled for this device.");
        }

        SaveAutomaticLogin(username, isEnabled: false);
        return SecurityUpdateResult.Success("Automatic login is disabled.");
    }

    /// <summary>
    /// Signs in without any secret when a saved, enabled preference names an account that exists,
    /// is active, has no pending password change and passes the device check. On each of those
    /// failures the preference is rewritten as disabled, so later starts do not retry it.
    /// </summary>
    public static bool TryAutomaticLogin()
    {
        AutomaticLoginPreference preference = LoadAutomaticLogin();
        if (!preference.Enabled || string.IsNullOrWhiteSpace(preference.Username))
        {
            return false;
        }

        // Cleared only after a usable preference is found. When the method returns early above,
        // the previous message stays.
        LastLoginFailureMessage = string.Empty;
        LoginSecuritySettings settings = LoadSettings();
        EnsureAdminAccount(settings);
        LoginUserAccount? user = FindUser(settings, preference.Username);
        if (user is null || !user.IsActive || user.MustChangePassword)
        {
            SaveAutomaticLogin(preference.Username, isEnabled: false);
            return false;
        }

        if (!EnsureUserDeviceBinding(settings, user))
        {
            LastLoginFailureMessage = "This account is already linked to another device.";
            SaveAutomaticLogin(preference.Username, isEnabled: false);
            return false;
        }

        currentUser = ToSummary(user);
        return true;
    }

    /// <summary>
    /// The dedicated file wins whenever it exists, even when it records a disabled state. Only when
    /// it is absent does the AutoLogin flag in the remembered-login file count; for example, a
    /// remembered record with AutoLogin true and Username "jdoe" yields Enabled true for "jdoe".
    /// Exceptions are swallowed and give the empty preference.
    /// </summary>
    private static AutomaticLoginPreference LoadAutomaticLogin()
    {
        try
        {
            if (File.Exists(AutomaticLoginFilePath))
            {
                AutomaticLoginPreference? savedPreference = JsonSerializer.Deserialize<AutomaticLoginPreference>(File.ReadAllText(AutomaticLoginFilePath));
                return savedPreference is null
                    ? AutomaticLoginPreference.Empty
                    : savedPreference with
                    {
                        Username = (savedPreference.Username ?? string.Empty).Trim()
                    };
            }

            LoginRememberPreference rememberPreference = LoadRememberedLogin();
            if (rememberPreference.AutoLogin && !string.IsNullOrWhiteSpace(rememberPreference.Username))
            {
                return new AutomaticLoginPreference(
                    Enabled: true,
                    Username: rememberPreference.Username.Trim());
            }
        }
        catch
        {
        }

        return AutomaticLoginPreference.Empty;
    }

    /// <summary>
    /// Does nothing for a blank username, so a preference is never written without an account name.
    /// </summary>
    private static void SaveAutomaticLogin(string username, bool isEnabled)
    {
        username = (username ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(username))
        {
            return;
        }

        Directory.CreateDirectory(SettingsDirectory);
        var preference = new AutomaticLoginPreference(
            Enabled: isEnabled,
            Username: username);
        File.WriteAllText(AutomaticLoginFilePath, JsonSerializer.Serialize(preference, new JsonSerializerOptions
        {
            WriteIndented = true
        }));
    }

    /// <summary>
    /// Deletion failures are swallowed, in which case the remembered file stays in place.
    /// </summary>
    public static void ClearRememberedLogin()
    {
        try
        {
            if (File.Exists(RememberedLoginFilePath))
            {
                File.Delete(RememberedLoginFilePath);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Fills a missing PasswordPreview in two cases. The built-in admin still on the default
    /// password gets the default text. An account that must change its password gets a newly
    /// generated temporary password, whose salt and hash replace the stored ones, so its earlier
    /// temporary password no longer verifies. Saves only when something changed.
    /// </summary>
    private static void EnsurePasswordPreviews(LoginSecuritySettings settings)
    {
        bool changed = false;
        foreach (LoginUserAccount user in settings.Users)
        {
            if (string.IsNullOrWhiteSpace(user.PasswordPreview))
            {
                if (IsDefaultAdminPassword(user))
                {
                    user.PasswordPreview = DefaultPassword;
                    changed = true;
                }
                else if (user.MustChangePassword)
                {
                    string temporaryPassword = GeneratePasswordPreview(user.Username);
                    ApplySecret(temporaryPassword, out string salt, out string hash);
                    user.PasswordSalt = salt;
                    user.PasswordHash = hash;
                    user.PasswordPreview = temporaryPassword;
                    changed = true;
                }
            }
        }

        if (changed)
        {
            SaveSettings(settings);
        }
    }

    public static bool VerifyPassword(string username, string password)
    {
        LastLoginFailureMessage = string.Empty;
        LoginSecuritySettings settings = LoadSettings();
        EnsureAdminAccount(settings);
        LoginUserAccount? user = FindUser(settings, username);
        if (user is null || !user.IsActive)
        {
            return false;
        }

        // The built-in admin with no stored hash and salt is checked by exact ordinal comparison
        // with the default password. Every other account goes through VerifySecret.
        bool passwordMatches = IsDefaultAdminPassword(user)
            ? string.Equals(password, DefaultPassword, StringComparison.Ordinal)
            : VerifySecret(password, user.PasswordSalt, user.PasswordHash);

        // A correct password still fails when the account is bound to another device. On the first
        // successful login of an unbound account, EnsureUserDeviceBinding binds and saves it.
        if (passwordMatches)
        {
            if (!EnsureUserDeviceBinding(settings, user))
            {
                LastLoginFailureMessage = "This account is already linked to another device.";
                return false;
            }

            // Success makes this the signed-in account. That also happens when
            // ValidatePasswordChange, SetPin or RemovePin call this only to check the current
            // password.
            currentUser = ToSummary(user);
        }

        return passwordMatches;
    }

    /// <summary>
    /// No username is given: the first active account in stored order whose PIN verifies is used,
    /// so if two accounts share a PIN the earlier one signs in. Accounts without both PIN fields
    /// are skipped before any hashing.
    /// </summary>
    public static bool VerifyPin(string pin)
    {
        LastLoginFailureMessage = string.Empty;
        LoginSecuritySettings settings = LoadSettings();
        EnsureAdminAccount(settings);
        LoginUserAccount? user = settings.Users.FirstOrDefault(candidate =>
            candidate.IsActive
            && !string.IsNullOrWhiteSpace(candidate.PinHash)
            && !string.IsNullOrWhiteSpace(candidate.PinSalt)
            && VerifySecret(pin, candidate.PinSalt, candidate.PinHash));

        if (user is null)
        {
            return false;
        }

        if (!EnsureUserDeviceBinding(settings, user))
        {
            LastLoginFailureMessage = "This PIN belongs to an account already linked to another device.";
            return false;
        }

        currentUser = ToSummary(user);
        return true;
    }

    /// <summary>
    /// Validation runs first and re-signs the user through VerifyPassword. The settings are loaded
    /// afterwards, so any device binding saved during validation is included before the new hash is
    /// written.
    /// </summary>
    public static SecurityUpdateResult ChangePassword(string currentPassword, string newPassword, string confirmPassword)
    {
        SecurityUpdateResult validation = ValidatePasswordChange(currentPassword, newPassword, confirmPassword);
        if (!validation.IsSuccess)
        {
            return validation;
        }

        string username = validation.Username;
        LoginSecuritySettings settings = LoadSettings();
        EnsureAdminAccount(settings);
        LoginUserAccount? user = FindUser(settings, username);
        if (user is null)
        {
            return SecurityUpdateResult.Fail("The logged-in user could not be found.");
        }

        // A fresh salt is drawn for every change. Clearing the preview and the must-change flag
        // ends the temporary-password state, which also lets SetAutomaticLogin enable automatic
        // login.
        ApplySecret(newPassword, out string salt, out string hash);
        user.PasswordSalt = salt;
        user.PasswordHash = hash;
        user.PasswordPreview = string.Empty;
        user.MustChangePassword = false;
        SaveSettings(settings);
        currentUser = ToSummary(user);
        NotifyUsersChanged();
        return SecurityUpdateResult.Success("Password changed successfully.");
    }

    /// <summary>
    /// Targets the signed-in account, or the built-in admin when nobody is signed in. Checks run in
    /// order: current password, new password of at least 6 characters, confirmation match, then the
    /// account still exists. On success the result carries the stored username, which
    /// ChangePassword uses.
    /// </summary>
    public static SecurityUpdateResult ValidatePasswordChange(string currentPassword, string newPassword, string confirmPassword)
    {
        string username = currentUser?.Username ?? Username;
        if (!VerifyPassword(username, currentPassword))
        {
            return SecurityUpdateResult.Fail("Current password is incorrect.");
        }

        if (!IsValidPassword(newPassword))
        {
            return SecurityUpdateResult.Fail("New password must contain at least 6 characters.");
        }

        if (!string.Equals(newPassword, confirmPassword, StringComparison.Ordinal))
        {
            return SecurityUpdateResult.Fail("New password and confirmation do not match.");
        }

        LoginSecuritySettings settings = LoadSettings();
        EnsureAdminAccount(settings);
        LoginUserAccount? user = FindUser(settings, username);
        return user is null
            ? SecurityUpdateResult.Fail("The logged-in user could not be found.")
            : SecurityUpdateResult.Success("Password change details are valid.", user.Username);
    }

    /// <summary>
    /// Requires the current password of the signed-in account, or of the admin when nobody is
    /// signed in. A valid PIN has 4 to 6 digits: 0420 passes, while 12a4 and 1234567 fail.
    /// </summary>
    public static SecurityUpdateResult SetPin(string currentPassword, string pin, string confirmPin)
    {
        string username = currentUser?.Username ?? Username;
        if (!VerifyPassword(username, currentPassword))
        {
            return SecurityUpdateResult.Fail("Current password is required before setting a PIN.");
        }

        if (!IsValidPin(pin))
        {
            return SecurityUpdateResult.Fail("PIN must be 4 to 6 digits.");
        }

        if (!string.Equals(pin, confirmPin, StringComparison.Ordinal))
        {
            return SecurityUpdateResult.Fail("PIN and confirmation do not match.");
        }

        LoginSecuritySettings settings = LoadSettings();
        EnsureAdminAccount(settings);
        LoginUserAccount? user = FindUser(settings, username);
        if (user is null)
        {
            return SecurityUpdateResult.Fail("The logged-in user could not be found.");
        }

        // The salt is new for every PIN, so setting the same PIN again still changes the stored
        // pair.
        ApplySecret(pin, out string salt, out string hash);

        user.PinSalt = salt;
        user.PinHash = hash;
        // The PIN is stored only as salt and hash; the local preview text is cleared.
        user.PinPreview = string.Empty;

        SaveSettings(settings);
        currentUser = ToSummary(user);
        NotifyUsersChanged();
        return SecurityUpdateResult.Success("PIN login is now enabled.");
    }

    /// <summary>
    /// Requires the current password. Clearing both PIN fields makes CurrentUserHasPin, HasPin and
    /// VerifyPin ignore this account.
    /// </summary>
    public static SecurityUpdateResult RemovePin(string currentPassword)
    {
        string username = currentUser?.Username ?? Username;
        if (!VerifyPassword(username, currentPassword))
        {
            return SecurityUpdateResult.Fail("Current password is required before removing the PIN.");
        }

        LoginSecuritySettings settings = LoadSettings();
        EnsureAdminAccount(settings);
        LoginUserAccount? user = FindUser(settings, username);
        if (user is null)
        {
            return SecurityUpdateResult.Fail("The logged-in user could not be found.");
        }

        user.PinSalt = string.Empty;
        user.PinHash = string.Empty;
        user.PinPreview = string.Empty;

        SaveSettings(settings);
        currentUser = ToSummary(user);
        NotifyUsersChanged();
        return SecurityUpdateResult.Success("PIN login has been removed.");
    }

    /// <summary>
    /// Admin-only. Inputs are normalized before validation, so the username check sees the stripped
    /// form: " John.Doe7 " becomes "johndoe7" and passes. The email may be empty but must parse if
    /// given. The username, a non-empty email and the first-plus-last name must all be unused. The
    /// new account is bound to this device, must change its temporary password, and gets a new
    /// activation code that is returned in the result.
    /// </summary>
    public static SecurityUpdateResult CreateUser(string firstName, string lastName, string middleInitial, string emailAddress, string username, string temporaryPassword, string role)
    {
        if (!IsCurrentUserAdmin)
        {
            return SecurityUpdateResult.Fail("Only an admin can add users.");
        }

        username = NormalizeUsername(username);
        role = NormalizeRole(role);
        firstName = ToTitleCaseName(firstName);
        lastName = ToTitleCaseName(lastName);
        middleInitial = NormalizeMiddleInitial(middleInitial);
        emailAddress = NormalizeEmailAddress(emailAddress);
        if (string.IsNullOrWhiteSpace(firstName) || string.IsNullOrWhiteSpace(lastName))
        {
            return SecurityUpdateResult.Fail("First name and last name are required.");
        }
        if (!string.IsNullOrWhiteSpace(emailAddress) && !IsValidEmailAddress(emailAddress))
        {
            return SecurityUpdateResult.Fail("Enter a valid email address.");
        }
        if (!IsValidUsername(username))
        {
            return SecurityUpdateResult.Fail("Username must be 3 to 32 characters and use lowercase letters and numbers only.");
        }
        if (!IsValidPassword(temporaryPassword))
        {
            return SecurityUpdateResult.Fail("Temporary password must contain at least 6 characters.");
        }

        // The duplicate checks run only after all input checks pass, so the file is not read for
        // input that is invalid anyway.
        LoginSecuritySettings settings = LoadSettings();
        EnsureAdminAccount(settings);
        if (FindUser(settings, username) is not null)
        {
            return SecurityUpdateResult.Fail("A user with this username already exists.");
        }

        if (HasDuplicateEmail(settings, emailAddress))
        {
            return SecurityUpdateResult.Fail("A user with this email address already exists.");
        }
        if (HasDuplicateFirstLastName(settings, firstName, lastName))
        {
            return SecurityUpdateResult.Fail("A user with this first name and last name already exists.");
        }

        // Re-creating a deleted identity lifts its deletion mark, so license sync treats it
        // normally again.
        deletedUserIdentities?.Remove(BuildIdentityKey(firstName, lastName, middleInitial));

        ApplySecret(temporaryPassword, out string salt, out string hash);
        // Accounts made here carry a generated code. SyncVerifiedUsersFromLicenses removes them
        // unless a verified license has that same code.
        string activationCode = GenerateUniqueActivationCode(settings.Users);
        // PasswordPreview keeps the temporary password text, so summaries can show it until the
        // user changes it.
        settings.Users.Add(new LoginUserAccount
        {
            Username = username,
            FirstName = firstName,
            LastName = lastName,
            MiddleInitial = middleInitial,
            ActivationCode = activationCode,
            EmailAddress = emailAddress,
            DeviceId = GetCurrentDeviceBindingId(),
            Role = role,
            IsActive = true,
            CreatedAt = DateTime.UtcNow,
            MustChangePassword = true,
            PasswordPreview = temporaryPassword,
            PasswordSalt = salt,
            PasswordHash = hash
        });

        SaveSettings(settings);
        NotifyUsersChanged();
        return SecurityUpdateResult.Success($"{username} was added successfully.", username, activationCode);
    }

    /// <summary>
    /// Runs the same checks as CreateFirstRunUser and discards the prepared registration, so no
    /// account is saved. It can still create the installation device file through
    /// GetCurrentDeviceBindingId.
    /// </summary>
    public static SecurityUpdateResult ValidateFirstRunUser(string firstName, string lastName, string middleInitial, string emailAddress, string username, string password, string confirmPassword)
    {
        return TryBuildFirstRunUserRegistration(firstName, lastName, middleInitial, emailAddress, username, password, confirmPassword, out _);
    }

    /// <summary>
    /// Uses the settings instance loaded during validation, so the account is added to exactly what
    /// was checked. The new account gets the Teacher role, needs no password change and becomes the
    /// signed-in user. Its registration record is saved with the Create Account source, which makes
    /// later first-run attempts fail in TryBuildFirstRunUserRegistration.
    /// </summary>
    public static SecurityUpdateResult CreateFirstRunUser(string firstName, string lastName, string middleInitial, string emailAddress, string username, string password, string confirmPassword)
    {
        SecurityUpdateResult validation = TryBuildFirstRunUserRegistration(firstName, lastName, middleInitial, emailAddress, username, password, confirmPassword, out FirstRunUserRegistration? registration);
        if (!validation.IsSuccess || registration is null)
        {
            return validation;
        }

        deletedUserIdentities?.Remove(BuildIdentityKey(registration.FirstName, registration.LastName, registration.MiddleInitial));

        ApplySecret(registration.Password, out string salt, out string hash);
        LoginUserAccount adminUser = new()
        {
            Username = registration.Username,
            FirstName = registration.FirstName,
            LastName = registration.LastName,
            MiddleInitial = registration.MiddleInitial,
            EmailAddress = registration.EmailAddress,
            DeviceId = registration.DeviceId,
            Role = TeacherRole,
            IsActive = true,
            CreatedAt = DateTime.UtcNow,
            MustChangePassword = false,
            PasswordPreview = string.Empty,
            PasswordSalt = salt,
            PasswordHash = hash
        };

        // The record is saved before RegistrationService is called, so the local account exists
        // even if that later call throws.
        registration.Settings.Users.Add(adminUser);
        SaveSettings(registration.Settings);
        currentUser = ToSummary(adminUser);
        RegistrationService.SaveRegisteredUser(new RegisteredUserIdentity
        {
            Username = registration.Username,
            EmailAddress = registration.EmailAddress,
            FirstName = registration.FirstName,
            LastName = registration.LastName,
            MiddleInitial = registration.MiddleInitial,
            DeviceId = registration.DeviceId,
            RegistrationSource = "Create Account"
        });
        NotifyUsersChanged();
        return SecurityUpdateResult.Success("Your CyreDor account was created.", adminUser.Username);
    }

    /// <summary>
    /// Stores the supplied password as this account's local password under a new salt. A new local
    /// record is created if the username is unknown; otherwise its profile, role and device are
    /// overwritten. The account is then bound to this device and signed in. A disabled online
    /// account is refused before the completeness checks, and those checks run on normalized
    /// values.
    /// </summary>
    public static SecurityUpdateResult SignInOnlineUserAccount(OnlineUserAccountRow account, string password)
    {
        if (account is null)
        {
            return SecurityUpdateResult.Fail("The online account could not be loaded.");
        }

        string username = NormalizeUsername(account.Username);
        string firstName = ToTitleCaseName(account.FirstName);
        string lastName = ToTitleCaseName(account.LastName);
        string middleInitial = NormalizeMiddleInitial(account.MiddleInitial);
        string emailAddress = NormalizeEmailAddress(account.Email);
        string deviceId = GetCurrentDeviceBindingId();

        if (!account.IsActive)
        {
            return SecurityUpdateResult.Fail("This CyreDor account is disabled. Please contact support.");
        }

        if (!IsValidUsername(username)
            || string.IsNullOrWhiteSpace(firstName)
            || string.IsNullOrWhiteSpace(lastName)
            || !IsValidEmailAddress(emailAddress)
            || !IsValidPassword(password)
            || string.IsNullOrWhiteSpace(deviceId))
        {
            return SecurityUpdateResult.Fail("The online account details are incomplete. Please contact support.");
        }

        LoginSecuritySettings settings = LoadSettings();
        EnsureAdminAccount(settings);
        LoginUserAccount? user = FindUser(settings, username);
        ApplySecret(password, out string salt, out string hash);
        // The online PIN preview wins, else the local preview is kept. The PIN is rehashed only
        // when the chosen preview differs from the stored one: stored "1234" with online "1234"
        // keeps the existing salt and hash, while online "5678" gets new ones.
        string pinPreview = (account.PinPreview ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(pinPreview))
        {
            pinPreview = user?.PinPreview ?? string.Empty;
        }
        string pinSalt = user?.PinSalt ?? string.Empty;
        string pinHash = user?.PinHash ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(pinPreview)
            && !string.Equals(user?.PinPreview, pinPreview, StringComparison.Ordinal))
        {
            ApplySecret(pinPreview, out pinSalt, out pinHash);
        }
        // The user lookup above happens before this add, so the carried-over PIN values come from
        // the old record or are empty for a new one.
        if (user is null)
        {
            user = new LoginUserAccount
            {
                Username = username
            };
            settings.Users.Add(user);
        }

        user.FirstName = firstName;
        user.LastName = lastName;
        user.MiddleInitial = middleInitial;
        user.EmailAddress = emailAddress;
        // Overwrites any earlier binding with the current device, so this sign-in moves the
        // account to this machine.
        user.DeviceId = deviceId;
        user.Role = NormalizeRole(account.Role);
        user.IsActive = true;
        // Uses the online creation time first, then the existing local one, then the current time.
        user.CreatedAt = account.CreatedAt ?? user.CreatedAt ?? DateTime.UtcNow;
        user.MustChangePassword = false;
        user.PasswordPreview = string.Empty;
        user.PasswordSalt = salt;
        user.PasswordHash = hash;
        user.PinPreview = pinPreview;
        user.PinSalt = pinSalt;
        user.PinHash = pinHash;

        SaveSettings(settings);
        currentUser = ToSummary(user);
        RegistrationService.SaveRegisteredUser(new RegisteredUserIdentity
        {
            Username = username,
            EmailAddress = emailAddress,
            FirstName = firstName,
            LastName = lastName,
            MiddleInitial = middleInitial,
            DeviceId = deviceId,
            RegistrationSource = "Online Sign In"
        });
        NotifyUsersChanged();
        return SecurityUpdateResult.Success("Signed in with your online CyreDor account.", user.Username);
    }

    /// <summary>
    /// Trims and normalizes every input, with null becoming empty, then validates in order: last
    /// name, first name, username, email (required here), password length, confirmation. It then
    /// refuses when this installation already has a Create Account registration or any non-admin
    /// account. Finally it checks the username, email and name against the remaining accounts.
    /// registration is non-null only on success.
    /// </summary>
    private static SecurityUpdateResult TryBuildFirstRunUserRegistration(string firstName, string lastName, string middleInitial, string emailAddress, string username, string password, string confirmPassword, out FirstRunUserRegistration? registration)
    {
        registration = null;

        firstName = (firstName ?? string.Empty).Trim();
        lastName = (lastName ?? string.Empty).Trim();
        middleInitial = (middleInitial ?? string.Empty).Trim().TrimEnd('.');
        emailAddress = (emailAddress ?? string.Empty).Trim().ToLowerInvariant();
        username = NormalizeUsername(username ?? string.Empty);
        password ??= string.Empty;
        confirmPassword ??= string.Empty;
        firstName = ToTitleCaseName(firstName);
        lastName = ToTitleCaseName(lastName);
        middleInitial = NormalizeMiddleInitial(middleInitial);

        if (string.IsNullOrWhiteSpace(lastName))
        {
            return SecurityUpdateResult.Fail("Enter the last name.");
        }

        if (string.IsNullOrWhiteSpace(firstName))
        {
            return SecurityUpdateResult.Fail("Enter the first name.");
        }

        if (!IsValidUsername(username))
        {
            return SecurityUpdateResult.Fail("Username must be 3 to 32 characters and use lowercase letters and numbers only.");
        }

        if (!IsValidEmailAddress(emailAddress))
        {
            return SecurityUpdateResult.Fail("Enter a valid email address.");
        }

        if (!IsValidPassword(password))
        {
            return SecurityUpdateResult.Fail("Password must contain at least 6 characters.");
        }

        if (!string.Equals(password, confirmPassword, StringComparison.Ordinal))
        {
            return SecurityUpdateResult.Fail("Password and confirm password do not match.");
        }

        LoginSecuritySettings settings = LoadSettings();
        EnsureAdminAccount(settings);

        // Computed before the installation checks. When the machine GUID is unavailable, this call
        // can create the device id file.
        string deviceId = GetCurrentDeviceBindingId();
        if (IsCompletedCreateAccountRegistration(RegistrationService.LoadRegisteredUser()))
        {
            return SecurityUpdateResult.Fail("This CyreDor installation already has a created account. Please sign in instead.");
        }

        if (settings.Users.Any(user =>
                !string.Equals(user.Username, Username, StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(user.Username)))
        {
            return SecurityUpdateResult.Fail("A CyreDor user already exists. Please sign in instead.");
        }

        if (FindUser(settings, username) is not null)
        {
            return SecurityUpdateResult.Fail("That username is already used.");
        }

        if (HasDuplicateEmail(settings, emailAddress))
        {
            return SecurityUpdateResult.Fail("That email address is already used.");
        }
        if (HasDuplicateFirstLastName(settings, firstName, lastName))
        {
            return SecurityUpdateResult.Fail("A CyreDor account with this first name and last name already exists.");
        }

        registration = new FirstRunUserRegistration
        {
            Settings = settings,
            FirstName = firstName,
            LastName = lastName,
            MiddleInitial = middleInitial,
            Username = username,
            EmailAddress = emailAddress,
            DeviceId = deviceId,
            Password = password
        };
        return SecurityUpdateResult.Success("Create Account details are valid.", username);
    }

    /// <summary>
    /// Admin-only and works on any account, including the built-in admin. The new temporary
    /// password is kept as the preview, the account is flagged for a password change, and the
    /// previous password stops verifying at once.
    /// </summary>
    public static SecurityUpdateResult ResetUserPassword(string username, string temporaryPassword)
    {
        if (!IsCurrentUserAdmin)
        {
            return SecurityUpdateResult.Fail("Only an admin can reset user passwords.");
        }

        if (!IsValidPassword(temporaryPassword))
        {
            return SecurityUpdateResult.Fail("Temporary password must contain at least 6 characters.");
        }

        LoginSecuritySettings settings = LoadSettings();
        EnsureAdminAccount(settings);
        LoginUserAccount? user = FindUser(settings, username);
        if (user is null)
        {
            return SecurityUpdateResult.Fail("Select a valid user first.");
        }

        ApplySecret(temporaryPassword, out string salt, out string hash);
        user.PasswordSalt = salt;
        user.PasswordHash = hash;
        user.PasswordPreview = temporaryPassword;
        user.MustChangePassword = true;
        SaveSettings(settings);
        NotifyUsersChanged();
        return SecurityUpdateResult.Success($"{user.Username}'s password was reset.");
    }

    /// <summary>
    /// Admin-only. The built-in admin cannot be disabled here, and EnsureAdminAccount would force
    /// it active on the next load anyway. Enabling it is allowed and changes nothing.
    /// </summary>
    public static SecurityUpdateResult SetUserActive(string username, bool isActive)
    {
        if (!IsCurrentUserAdmin)
        {
            return SecurityUpdateResult.Fail("Only an admin can enable or disable users.");
        }

        if (string.Equals(username, Username, StringComparison.OrdinalIgnoreCase) && !isActive)
        {
            return SecurityUpdateResult.Fail("The built-in admin account cannot be disabled.");
        }

        LoginSecuritySettings settings = LoadSettings();
        EnsureAdminAccount(settings);
        LoginUserAccount? user = FindUser(settings, username);
        if (user is null)
        {
            return SecurityUpdateResult.Fail("Select a valid user first.");
        }

        user.IsActive = isActive;

        SaveSettings(settings);
        NotifyUsersChanged();
        return SecurityUpdateResult.Success($"{user.Username} is now {(isActive ? "active" : "disabled")}.");
    }

    /// <summary>
    /// Admin-only. Validates the normalized values, then checks that the target exists, that the
    /// built-in admin keeps its username, and that no other account uses the new username, email or
    /// first-plus-last name; the edited account itself is excluded. The built-in admin always keeps
    /// the Admin role and active state, whatever role is passed.
    /// </summary>
    public static SecurityUpdateResult UpdateUserProfile(string existingUsername, string firstName, string lastName, string middleInitial, string newUsername, string emailAddress, string role)
    {
        if (!IsCurrentUserAdmin)
        {
            return SecurityUpdateResult.Fail("Only an admin can edit users.");
        }

        existingUsername = NormalizeUsername(existingUsername);
        newUsername = NormalizeUsername(newUsername);
        role = NormalizeRole(role);
        firstName = ToTitleCaseName(firstName);
        lastName = ToTitleCaseName(lastName);
        middleInitial = NormalizeMiddleInitial(middleInitial);
        emailAddress = NormalizeEmailAddress(emailAddress);
        if (string.IsNullOrWhiteSpace(firstName) || string.IsNullOrWhiteSpace(lastName))
        {
            return SecurityUpdateResult.Fail("First name and last name are required.");
        }
        if (!string.IsNullOrWhiteSpace(emailAddress) && !IsValidEmailAddress(emailAddress))
        {
            return SecurityUpdateResult.Fail("Enter a valid email address.");
        }
        if (!IsValidUsername(newUsername))
        {
            return SecurityUpdateResult.Fail("Username must be 3 to 32 characters and use lowercase letters and numbers only.");
        }

        LoginSecuritySettings settings = LoadSettings();
        EnsureAdminAccount(settings);
        LoginUserAccount? user = FindUser(settings, existingUsername);
        if (user is null)
        {
            return SecurityUpdateResult.Fail("Select a valid user first.");
        }

        bool isAdminEdit = string.Equals(user.Username, Username, StringComparison.OrdinalIgnoreCase);
        if (isAdminEdit && !string.Equals(newUsername, Username, StringComparison.OrdinalIgnoreCase))
        {
            return SecurityUpdateResult.Fail("The built-in admin username cannot be changed.");
        }

        // Keeping the same username skips this lookup, which would otherwise find the edited
        // account itself.
        if (!string.Equals(existingUsername, newUsername, StringComparison.OrdinalIgnoreCase)
            && FindUser(settings, newUsername) is not null)
        {
            return SecurityUpdateResult.Fail("A user with this username already exists.");
        }

        if (HasDuplicateEmail(settings, emailAddress, existingUsername))
        {
            return SecurityUpdateResult.Fail("A user with this email address already exists.");
        }
        if (HasDuplicateFirstLastName(settings, firstName, lastName, existingUsername))
        {
            return SecurityUpdateResult.Fail("A user with this first name and last name already exists.");
        }

        // These earlier values let RegistrationService match the stored registration record as it
        // was before this edit.
        string previousUsername = user.Username;
        string previousEmailAddress = user.EmailAddress;
        string previousFirstName = user.FirstName;
        string previousLastName = user.LastName;
        string previousMiddleInitial = user.MiddleInitial;

        user.FirstName = firstName;
        user.LastName = lastName;
        user.MiddleInitial = middleInitial;
        user.Username = newUsername;
        user.EmailAddress = emailAddress;
        user.Role = isAdminEdit ? AdminRole : role;
        if (isAdminEdit)
        {
            user.IsActive = true;
        }

        SaveSettings(settings);
        // The session summary changes only when the signed-in account is the one being edited.
        if (currentUser is not null
            && string.Equals(currentUser.Username, existingUsername, StringComparison.OrdinalIgnoreCase))
        {
            currentUser = ToSummary(user);
        }

        RegistrationService.UpdateRegisteredUserIfMatches(
            previousUsername,
            previousEmailAddress,
            previousFirstName,
            previousLastName,
            previousMiddleInitial,
            user.Username,
            user.EmailAddress,
            user.FirstName,
            user.LastName,
            user.MiddleInitial,
            user.DeviceId);

        NotifyUsersChanged();
        return SecurityUpdateResult.Success($"{user.Username} was updated.", user.Username);
    }

    /// <summary>
    /// Admin-only and idempotent. An account already marked returns success without saving or
    /// raising UsersChanged.
    /// </summary>
    public static SecurityUpdateResult MarkUserEmailSent(string username)
    {
        if (!IsCurrentUserAdmin)
        {
            return SecurityUpdateResult.Fail("Only an admin can update user email status.");
        }

        if (string.IsNullOrWhiteSpace(username))
        {
            return SecurityUpdateResult.Fail("Select a valid user first.");
        }

        LoginSecuritySettings settings = LoadSettings();
        EnsureAdminAccount(settings);
        LoginUserAccount? user = FindUser(settings, username);
        if (user is null)
        {
            return SecurityUpdateResult.Fail("Select a valid user first.");
        }

        if (user.IsEmailSent)
        {
            return SecurityUpdateResult.Success("Email status is already marked as sent.");
        }

        user.IsEmailSent = true;
        SaveSettings(settings);

        if (currentUser is not null
            && string.Equals(currentUser.Username, username, StringComparison.OrdinalIgnoreCase))
        {
            currentUser = ToSummary(user);
        }

        NotifyUsersChanged();
        return SecurityUpdateResult.Success("Email status updated.");
    }

    /// <summary>
    /// Admin-only; the built-in admin cannot be deleted. The identity is marked deleted in memory,
    /// so license sync does not add it back during this run.
    /// </summary>
    public static SecurityUpdateResult DeleteUser(string username)
    {
        if (!IsCurrentUserAdmin)
        {
            return SecurityUpdateResult.Fail("Only an admin can delete users.");
        }

        if (string.Equals(username, Username, StringComparison.OrdinalIgnoreCase))
        {
            return SecurityUpdateResult.Fail("The built-in admin account cannot be deleted.");
        }

        LoginSecuritySettings settings = LoadSettings();
        EnsureAdminAccount(settings);
        LoginUserAccount? user = FindUser(settings, username);
        if (user is null)
        {
            return SecurityUpdateResult.Fail("Select a valid user first.");
        }

        settings.Users.Remove(user);
        deletedUserIdentities?.Add(BuildIdentityKey(user.FirstName, user.LastName, user.MiddleInitial));
        SaveSettings(settings);
        NotifyUsersChanged();
        return SecurityUpdateResult.Success($"{user.Username} was deleted.");
    }

    /// <summary>
    /// Removes every non-admin account whose trimmed first name, last name and middle initial match
    /// without regard to case, and returns whether any was removed. Only when something is removed
    /// is the identity marked deleted, the file saved and UsersChanged raised.
    /// </summary>
    public static bool DeleteUserByIdentity(string firstName, string lastName, string middleInitial)
    {
        LoginSecuritySettings settings = LoadSettings();
        EnsureAdminAccount(settings);
        int removed = settings.Users.RemoveAll(user =>
            !string.Equals(user.Username, Username, StringComparison.OrdinalIgnoreCase)
            && string.Equals(user.FirstName.Trim(), (firstName ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)
            && string.Equals(user.LastName.Trim(), (lastName ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)
            && string.Equals((user.MiddleInitial ?? string.Empty).Trim(), (middleInitial ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase));
        if (removed <= 0)
        {
            return false;
        }

        deletedUserIdentities?.Add(BuildIdentityKey(firstName, lastName, middleInitial));
        SaveSettings(settings);
        NotifyUsersChanged();
        return true;
    }

    /// <summary>
    /// Keeps only active licenses that have a verification time or a paid status, have both names,
    /// and whose identity was not deleted this run. With none left, the method returns before
    /// touching the settings. It then removes non-admin accounts whose activation code no verified
    /// license carries, and adds one account for each license not yet matched by activation code,
    /// email or name.
    /// </summary>
    public static void SyncVerifiedUsersFromLicenses(IEnumerable<ActivationLicenseRow>? licenses)
    {
        if (licenses is null)
        {
            return;
        }

        List<ActivationLicenseRow> verifiedLicenses = licenses
            .Where(license => license is not null
                              && license.IsActive
                              && IsLicenseReadyForLocalUser(license)
                              && !string.IsNullOrWhiteSpace(license.FirstName)
                              && !string.IsNullOrWhiteSpace(license.LastName)
                              && !IsIdentityDeleted(license.FirstName, license.LastName, license.MiddleInitial))
            .ToList();
        if (verifiedLicenses.Count == 0)
        {
            return;
        }

        LoginSecuritySettings settings = LoadSettings() ?? new LoginSecuritySettings();
        EnsureAdminAccount(settings);
        settings.Users ??= new List<LoginUserAccount>();

        bool changed = false;
        HashSet<string> verifiedActivationCodes = new(
            verifiedLicenses
                .Select(license => (license.ActivationCode ?? string.Empty).Trim())
                .Where(code => !string.IsNullOrWhiteSpace(code)),
            StringComparer.OrdinalIgnoreCase);

        // Orphan removal needs at least one verified code. Accounts with an empty activation code
        // are never removed here, whatever their names.
        if (verifiedActivationCodes.Count > 0)
        {
            List<LoginUserAccount> orphanedUsers = settings.Users
                .Where(user => !string.Equals(user.Username, Username, StringComparison.OrdinalIgnoreCase)
                               && !string.IsNullOrWhiteSpace(user.ActivationCode)
                               && !verifiedActivationCodes.Contains(user.ActivationCode.Trim()))
                .ToList();
            foreach (LoginUserAccount orphanedUser in orphanedUsers)
            {
                settings.Users.Remove(orphanedUser);
                deletedUserIdentities?.Add(BuildIdentityKey(orphanedUser.FirstName, orphanedUser.LastName, orphanedUser.MiddleInitial));
                changed = true;
            }
        }

        foreach (ActivationLicenseRow license in verifiedLicenses)
        {
            string licenseActivationCode = (license.ActivationCode ?? string.Empty).Trim();
            string firstName = (license.FirstName ?? string.Empty).Trim();
            string lastName = (license.LastName ?? string.Empty).Trim();
            string middleInitial = (license.MiddleInitial ?? string.Empty).Trim();
            string emailAddress = NormalizeEmailAddress(license.Email);

            // Skipped when an account already has this code, or when the email or first-plus-last
            // name is already in use, so repeated syncs add nothing new. An empty email never
            // counts as in use.
            if (!string.IsNullOrWhiteSpace(licenseActivationCode)
                && settings.Users.Any(user => string.Equals((user.ActivationCode ?? string.Empty).Trim(), licenseActivationCode, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            if (HasDuplicateEmail(settings, emailAddress))
            {
                continue;
            }

            if (HasDuplicateFirstLastName(settings, firstName, lastName))
            {
                continue;
            }

            // The username comes from the names: Ana Cruz gives ana.cruz, or ana.cruz2 if that is
            // taken.
            string username = GenerateUniqueUsername(settings.Users, firstName, lastName);
            // Fixed prefix, 8 hex characters from 4 random bytes and a fixed suffix, 15 characters
            // in all. It is kept as the preview, and the account must change it.
            string temporaryPassword = "Gs!" + Convert.ToHexString(RandomNumberGenerator.GetBytes(4)) + "temp";
            ApplySecret(temporaryPassword, out string salt, out string hash);

            settings.Users.Add(new LoginUserAccount
            {
                ActivationCode = (license.ActivationCode ?? string.Empty).Trim(),
                Username = username,
                FirstName = firstName,
                LastName = lastName,
                MiddleInitial = middleInitial,
                EmailAddress = emailAddress,
                DeviceId = GetCurrentDeviceBindingId(),
                Role = TeacherRole,
                IsActive = true,
                CreatedAt = license.CreatedAt ?? DateTime.UtcNow,
                MustChangePassword = true,
                PasswordPreview = temporaryPassword,
                PasswordSalt = salt,
                PasswordHash = hash
            });
            changed = true;
        }

        // Nothing is saved or announced when the sync changed nothing.
        if (!changed)
        {
            return;
        }

        SaveSettings(settings);
        NotifyUsersChanged();
    }

    /// <summary>
    /// Replaces every non-admin account with one per online account. Local accounts missing from
    /// the online list are dropped, and a non-null empty sequence leaves only the built-in admin.
    /// Rows without a username or either name are ignored, and among rows sharing a normalized
    /// username the latest UpdatedAt, else CreatedAt, wins. Local-only data comes from the old
    /// record with the same username: activation code, device binding, email-sent flag, and the
    /// password and PIN hashes when their previews are unchanged.
    /// </summary>
    public static void SyncUsersFromOnlineAccounts(IEnumerable<OnlineUserAccountRow>? onlineAccounts)
    {
        if (onlineAccounts is null)
        {
            return;
        }

        List<OnlineUserAccountRow> normalizedAccounts = onlineAccounts
            .Where(account => account is not null
                              && !string.IsNullOrWhiteSpace(account.Username)
                              && !string.IsNullOrWhiteSpace(account.FirstName)
                              && !string.IsNullOrWhiteSpace(account.LastName))
            .GroupBy(account => NormalizeUsername(account.Username), StringComparer.OrdinalIgnoreCase)
            .Select(group => group
                .OrderByDescending(account => account.UpdatedAt ?? account.CreatedAt ?? DateTime.MinValue)
                .First())
            .ToList();

        LoginSecuritySettings settings = LoadSettings() ?? new LoginSecuritySettings();
        EnsureAdminAccount(settings);
        settings.Users ??= new List<LoginUserAccount>();

        // Snapshot taken before the removal below, so carried-over fields can still be looked up.
        // Two stored non-admin usernames that normalize to the same key make ToDictionary throw.
        Dictionary<string, LoginUserAccount> existingUsersByUsername = settings.Users
            .Where(user => !string.Equals(user.Username, Username, StringComparison.OrdinalIgnoreCase))
            .ToDictionary(user => NormalizeUsername(user.Username), StringComparer.OrdinalIgnoreCase);

        settings.Users.RemoveAll(user => !string.Equals(user.Username, Username, StringComparison.OrdinalIgnoreCase));

        foreach (OnlineUserAccountRow account in normalizedAccounts)
        {
            string username = NormalizeUsername(account.Username);
            if (string.IsNullOrWhiteSpace(username))
            {
                continue;
            }

            existingUsersByUsername.TryGetValue(username, out LoginUserAccount? existingUser);
            // The online password preview comes first, else the local one. A new salt and hash are
            // computed only when the preview differs from the stored preview. When neither side
            // has a preview, the existing hash is kept, so a password the user set locally keeps
            // working.
            string temporaryPassword = (account.PasswordPreview ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(temporaryPassword))
            {
                temporaryPassword = existingUser?.PasswordPreview ?? string.Empty;
            }
            string pinPreview = (account.PinPreview ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(pinPreview))
            {
                pinPreview = existingUser?.PinPreview ?? string.Empty;
            }
            string passwordSalt = existingUser?.PasswordSalt ?? string.Empty;
            string passwordHash = existingUser?.PasswordHash ?? string.Empty;
            string pinSalt = existingUser?.PinSalt ?? string.Empty;
            string pinHash = existingUser?.PinHash ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(temporaryPassword)
                && !string.Equals(existingUser?.PasswordPreview, temporaryPassword, StringComparison.Ordinal))
            {
                ApplySecret(temporaryPassword, out passwordSalt, out passwordHash);
            }
            if (!string.IsNullOrWhiteSpace(pinPreview)
                && !string.Equals(existingUser?.PinPreview, pinPreview, StringComparison.Ordinal))
            {
                ApplySecret(pinPreview, out pinSalt, out pinHash);
            }

            // Synced accounts never require a password change, and their active state comes from
            // the online row.
            settings.Users.Add(new LoginUserAccount
            {
                Username = username,
                FirstName = ToTitleCaseName(account.FirstName),
                LastName = ToTitleCaseName(account.LastName),
                MiddleInitial = NormalizeMiddleInitial(account.MiddleInitial),
                ActivationCode = existingUser?.ActivationCode ?? string.Empty,
                EmailAddress = NormalizeEmailAddress(account.Email),
                DeviceId = existingUser?.DeviceId ?? string.Empty,
                Role = NormalizeRole(account.Role),
                IsActive = account.IsActive,
                CreatedAt = account.CreatedAt ?? existingUser?.CreatedAt,
                MustChangePassword = false,
                IsEmailSent = existingUser?.IsEmailSent ?? false,
                PasswordPreview = temporaryPassword,
                PasswordSalt = passwordSalt,
                PasswordHash = passwordHash,
                PinPreview = pinPreview,
                PinSalt = pinSalt,
                PinHash = pinHash
            });
        }

        SaveSettings(settings);
        // A signed-in non-admin account is refreshed from the new list, or signed out (set to
        // null) if it is no longer present.
        if (currentUser is not null
            && !string.Equals(currentUser.Username, Username, StringComparison.OrdinalIgnoreCase))
        {
            LoginUserAccount? refreshedCurrent = FindUser(settings, currentUser.Username);
            currentUser = refreshedCurrent is null ? null : ToSummary(refreshedCurrent);
        }
        NotifyUsersChanged();
    }

    private static void NotifyUsersChanged()
    {
        UsersChanged?.Invoke();
    }

    /// <summary>
    /// Only a registration saved with the Create Account source counts; one saved by Online Sign In
    /// does not block first-run creation.
    /// </summary>
    private static bool IsCompletedCreateAccountRegistration(RegisteredUserIdentity? identity)
    {
        return identity is not null
               && string.Equals(identity.RegistrationSource, "Create Account", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The built-in admin is never bound, and an empty device id fails. An unbound account is bound
    /// to this device and saved immediately; otherwise the stored id must equal the current one,
    /// ignoring case.
    /// </summary>
    private static bool EnsureUserDeviceBinding(LoginSecuritySettings settings, LoginUserAccount user)
    {
        if (string.Equals(user.Username, Username, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        string deviceId = GetCurrentDeviceBindingId();
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(user.DeviceId))
        {
            user.DeviceId = deviceId;
            SaveSettings(settings);
            return true;
        }

        return string.Equals(user.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A license counts once it has any verification time. Otherwise its trimmed payment status
    /// must be paid, verified or approved, ignoring case.
    /// </summary>
    private static bool IsLicenseReadyForLocalUser(ActivationLicenseRow license)
    {
        if (license.LastVerifiedAt.HasValue)
        {
            return true;
        }

        string status = (license.PaymentStatus ?? string.Empty).Trim();
        return status.Equals("paid", StringComparison.OrdinalIgnoreCase)
            || status.Equals("verified", StringComparison.OrdinalIgnoreCase)
            || status.Equals("approved", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Trimmed, lowercased first|last|initial, with trailing dots cut from the initial. For
    /// example, ("Ana ", "Cruz", "B.") gives ana|cruz|b.
    /// </summary>
    private static string BuildIdentityKey(string firstName, string lastName, string middleInitial)
    {
        return $"{(firstName ?? string.Empty).Trim().ToLowerInvariant()}|{(lastName ?? string.Empty).Trim().ToLowerInvariant()}|{(middleInitial ?? string.Empty).Trim().TrimEnd('.').ToLowerInvariant()}";
    }

    /// <summary>
    /// An empty email never counts as a duplicate, so several accounts may have no email. When
    /// excludingUsername is given, that account is skipped.
    /// </summary>
    private static bool HasDuplicateEmail(LoginSecuritySettings settings, string emailAddress, string excludingUsername = "")
    {
        emailAddress = NormalizeEmailAddress(emailAddress);
        if (string.IsNullOrWhiteSpace(emailAddress))
        {
            return false;
        }

        return settings.Users.Any(user =>
            !IsExcludedUser(user, excludingUsername)
            && string.Equals(NormalizeEmailAddress(user.EmailAddress), emailAddress, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Compares only letters and digits, lowercased, so "Mary Ann"/"Cruz" clashes with
    /// "maryann"/"CRUZ". Middle initials are ignored, so two people who differ only by initial
    /// still clash. A blank first or last name never clashes.
    /// </summary>
    private static bool HasDuplicateFirstLastName(LoginSecuritySettings settings, string firstName, string lastName, string excludingUsername = "")
    {
        string firstNameKey = NormalizeNameForComparison(firstName);
        string lastNameKey = NormalizeNameForComparison(lastName);
        if (string.IsNullOrWhiteSpace(firstNameKey) || string.IsNullOrWhiteSpace(lastNameKey))
        {
            return false;
        }

        return settings.Users.Any(user =>
            !IsExcludedUser(user, excludingUsername)
            && string.Equals(NormalizeNameForComparison(user.FirstName), firstNameKey, StringComparison.Ordinal)
            && string.Equals(NormalizeNameForComparison(user.LastName), lastNameKey, StringComparison.Ordinal));
    }

    /// <summary>
    /// The excluded name is normalized before comparison, and stored usernames are compared as
    /// stored, ignoring case.
    /// </summary>
    private static bool IsExcludedUser(LoginUserAccount user, string excludingUsername)
    {
        return !string.IsNullOrWhiteSpace(excludingUsername)
               && string.Equals(user.Username, NormalizeUsername(excludingUsername), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Runs after every load. When the built-in admin is missing, it is inserted at the top of the
    /// list, with its password and PIN seeded from the settings-level fields. An existing admin is
    /// repaired: its role and active state are forced, empty names are filled, and those fields are
    /// copied into empty hash slots. All changes stay in memory until some caller saves.
    /// </summary>
    private static void EnsureAdminAccount(LoginSecuritySettings settings)
    {
        settings.Users ??= [];
        LoginUserAccount? admin = FindUser(settings, Username);
        if (admin is null)
        {
            settings.Users.Insert(0, new LoginUserAccount
            {
                Username = Username,
                FirstName = "CyreDor",
                LastName = AdminRole,
                Role = AdminRole,
                IsActive = true,
                CreatedAt = DateTime.UtcNow,
                PasswordSalt = settings.PasswordSalt,
                PasswordHash = settings.PasswordHash,
                PinSalt = settings.PinSalt,
                PinHash = settings.PinHash
            });
            return;
        }

        admin.Role = AdminRole;
        admin.IsActive = true;
        if (string.IsNullOrWhiteSpace(admin.FirstName))
        {
            admin.FirstName = "CyreDor";
        }

        if (string.IsNullOrWhiteSpace(admin.LastName))
        {
            admin.LastName = AdminRole;
        }

        if (string.IsNullOrWhiteSpace(admin.PasswordHash) && !string.IsNullOrWhiteSpace(settings.PasswordHash))
        {
            admin.PasswordHash = settings.PasswordHash;
            admin.PasswordSalt = settings.PasswordSalt;
        }

        if (string.IsNullOrWhiteSpace(admin.PinHash) && !string.IsNullOrWhiteSpace(settings.PinHash))
        {
            admin.PinHash = settings.PinHash;
            admin.PinSalt = settings.PinSalt;
        }
    }

    /// <summary>
    /// The lookup key is normalized first, so "Admin " finds admin. Stored usernames are compared
    /// as stored, ignoring case.
    /// </summary>
    private static LoginUserAccount? FindUser(LoginSecuritySettings settings, string username)
    {
        username = NormalizeUsername(username);
        return settings.Users.FirstOrDefault(user => string.Equals(user.Username, username, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The role passes through NormalizeRole, so any text other than Admin is reported as Teacher.
    /// Preview texts are copied into the summary.
    /// </summary>
    private static LoginUserAccountSummary ToSummary(LoginUserAccount user)
    {
        return new LoginUserAccountSummary(
            user.Username,
            user.FirstName,
            user.LastName,
            user.MiddleInitial,
            user.ActivationCode,
            user.EmailAddress,
            NormalizeRole(user.Role),
            user.IsActive,
            user.MustChangePassword,
            user.PasswordPreview,
            user.PinPreview,
            user.IsEmailSent,
            user.CreatedAt);
    }

    /// <summary>
    /// Both hash and salt must be empty; either one present ends the default-password mode.
    /// </summary>
    private static bool IsDefaultAdminPassword(LoginUserAccount user)
    {
        return string.Equals(user.Username, Username, StringComparison.OrdinalIgnoreCase)
               && string.IsNullOrWhiteSpace(user.PasswordHash)
               && string.IsNullOrWhiteSpace(user.PasswordSalt);
    }

    /// <summary>
    /// Expects an already normalized name of 3 to 32 characters, all ASCII a-z or 0-9. For example,
    /// "ab" and "john_doe" fail, while "teacher1" passes.
    /// </summary>
    private static bool IsValidUsername(string username)
    {
        return username.Length is >= 3 and <= 32
               && username.All(character => character is >= 'a' and <= 'z' or >= '0' and <= '9');
    }

    /// <summary>
    /// Needs six characters or more and must not be all whitespace: six spaces fail, but "abc 12"
    /// passes.
    /// </summary>
    private static bool IsValidPassword(string password)
    {
        return !string.IsNullOrWhiteSpace(password) && password.Length >= 6;
    }

    /// <summary>
    /// char.IsDigit also accepts decimal digits from other Unicode scripts.
    /// </summary>
    private static bool IsValidPin(string pin)
    {
        return pin.Length is >= 4 and <= 6 && pin.All(char.IsDigit);
    }

    private static bool IsValidEmailAddress(string emailAddress)
    {
        emailAddress = NormalizeEmailAddress(emailAddress);
        if (string.IsNullOrWhiteSpace(emailAddress))
        {
            return false;
        }

        try
        {
            MailAddress parsed = new(emailAddress);
            return string.Equals(parsed.Address, emailAddress, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Keeps only ASCII letters and digits after lowercasing, so " John.Doe_7 " becomes "johndoe7".
    /// Null becomes empty.
    /// </summary>
    private static string NormalizeUsername(string username)
    {
        return new string((username ?? string.Empty)
            .Trim()
            .ToLowerInvariant()
            .Where(character => character is >= 'a' and <= 'z' or >= '0' and <= '9')
            .ToArray());
    }

    /// <summary>
    /// Uses the current culture and lowercases first, because ToTitleCase leaves all-caps words
    /// alone; "mcDONALD" becomes "Mcdonald".
    /// </summary>
    private static string ToTitleCaseName(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        TextInfo textInfo = CultureInfo.CurrentCulture.TextInfo;
        return textInfo.ToTitleCase(value.Trim().ToLower(CultureInfo.CurrentCulture));
    }

    /// <summary>
    /// Trailing dots are removed before the first character is taken: " j. " gives "J", and "maria"
    /// gives "M".
    /// </summary>
    private static string NormalizeMiddleInitial(string value)
    {
        string normalized = ToTitleCaseName((value ?? string.Empty).Trim().TrimEnd('.'));
        return string.IsNullOrWhiteSpace(normalized) ? string.Empty : normalized[..1];
    }

    private static string NormalizeEmailAddress(string value)
    {
        return (value ?? string.Empty).Trim().ToLowerInvariant();
    }

    private static string NormalizeNameForComparison(string value)
    {
        return new string((value ?? string.Empty)
            .Trim()
            .ToLowerInvariant()
            .Where(char.IsLetterOrDigit)
            .ToArray());
    }

    /// <summary>
    /// Prefers the Windows machine GUID and falls back to a per-installation id file. Both are
    /// hashed the same way, so stored bindings never hold the raw value.
    /// </summary>
    public static string GetCurrentDeviceBindingId()
    {
        string machineGuid = GetWindowsMachineGuid();
        if (!string.IsNullOrWhiteSpace(machineGuid))
        {
            return HashDeviceId(machineGuid);
        }

        return GetOrCreateInstallationDeviceId();
    }

    /// <summary>
    /// Any failure or missing value yields empty, which sends the caller to the installation id.
    /// </summary>
    private static string GetWindowsMachineGuid()
    {
        try
        {
            object? value = Registry.GetValue(
                @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography",
                "MachineGuid",
                string.Empty);
            return value?.ToString()?.Trim() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Reuses the saved id when the file has text; otherwise writes a new GUID as 32 hex digits. If
    /// reading or writing throws, a new random id is returned on every call, so it cannot match an
    /// id bound earlier.
    /// </summary>
    private static string GetOrCreateInstallationDeviceId()
    {
        Directory.CreateDirectory(SettingsDirectory);

        try
        {
            if (File.Exists(DeviceFilePath))
            {
                string existing = File.ReadAllText(DeviceFilePath).Trim();
                if (!string.IsNullOrWhiteSpace(existing))
                {
                    return HashDeviceId(existing);
                }
            }

            string generated = Guid.NewGuid().ToString("N");
            File.WriteAllText(DeviceFilePath, generated);
            return HashDeviceId(generated);
        }
        catch
        {
            return HashDeviceId(Guid.NewGuid().ToString("N"));
        }
    }

    /// <summary>
    /// SHA-256 of the UTF-8 text "CyreDor|" plus the trimmed value, returned as 64 lowercase hex
    /// characters.
    /// </summary>
    private static string HashDeviceId(string value)
    {
        byte[] bytes = Encoding.UTF8.GetBytes($"CyreDor|{value.Trim()}");
        byte[] hash = SHA256.HashData(bytes);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Anything other than Admin, including null or empty, maps to Teacher.
    /// </summary>
    private static string NormalizeRole(string role)
    {
        return string.Equals(role, AdminRole, StringComparison.OrdinalIgnoreCase)
            ? AdminRole
            : TeacherRole;
    }

    /// <summary>
    /// Joins the lowercased letter-and-digit tokens with a dot, or uses whichever name is
    /// non-empty, or falls back to teacher. The first collision jumps straight to suffix 2:
    /// ana.cruz, ana.cruz2, ana.cruz3.
    /// </summary>
    private static string GenerateUniqueUsername(List<LoginUserAccount> existingUsers, string firstName, string lastName)
    {
        string first = NormalizeNameToken(firstName);
        string last = NormalizeNameToken(lastName);
        string baseUsername = string.IsNullOrWhiteSpace(first) ? last : string.IsNullOrWhiteSpace(last) ? first : $"{first}.{last}";
        if (string.IsNullOrWhiteSpace(baseUsername))
        {
            baseUsername = "teacher";
        }

        string username = baseUsername;
        int suffix = 1;
        while (existingUsers.Any(user => string.Equals(user.Username, username, StringComparison.OrdinalIgnoreCase)))
        {
            suffix++;
            username = $"{baseUsername}{suffix}";
        }

        return username;
    }

    /// <summary>
    /// GS plus 10 uppercase hex characters from 5 random bytes, redrawn until no account has the
    /// same code, ignoring case.
    /// </summary>
    private static string GenerateUniqueActivationCode(List<LoginUserAccount> existingUsers)
    {
        string code;
        do
        {
            code = "GS" + Convert.ToHexString(RandomNumberGenerator.GetBytes(5));
        }
        while (existingUsers.Any(user => string.Equals((user.ActivationCode ?? string.Empty).Trim(), code, StringComparison.OrdinalIgnoreCase)));

        return code;
    }

    private static string NormalizeNameToken(string value)
    {
        return new string((value ?? string.Empty)
            .Trim()
            .Where(char.IsLetterOrDigit)
            .ToArray()).ToLowerInvariant();
    }

    /// <summary>
    /// Fixed prefix, then up to the first 8 letters and digits of the username (or "user" when
    /// there are none), then 8 hex characters. For example, username mariasantos contributes
    /// "mariasan".
    /// </summary>
    private static string GeneratePasswordPreview(string username)
    {
        string normalized = NormalizeNameToken(username);
        string prefix = string.IsNullOrWhiteSpace(normalized) ? "user" : normalized.Length > 8 ? normalized[..8] : normalized;
        return $"Gs!{prefix}{Convert.ToHexString(RandomNumberGenerator.GetBytes(4))}";
    }

    /// <summary>
    /// Each call draws a new salt, so hashing the same secret twice gives different salt and hash
    /// pairs. VerifySecret recomputes the hash with the stored salt.
    /// </summary>
    private static void ApplySecret(string secret, out string salt, out string hash)
    {
        byte[] saltBytes = RandomNumberGenerator.GetBytes(SaltByteCount);
        salt = Convert.ToBase64String(saltBytes);
        hash = HashSecret(secret, salt);
    }

    /// <summary>
    /// Malformed Base64 in the salt or stored hash returns false instead of throwing.
    /// FixedTimeEquals compares the digests without stopping at the first difference.
    /// </summary>
    private static bool VerifySecret(string secret, string salt, string expectedHash)
    {
        try
        {
            byte[] actual = Convert.FromBase64String(HashSecret(secret, salt));
            byte[] expected = Convert.FromBase64String(expectedHash);
            return actual.Length == expected.Length && CryptographicOperations.FixedTimeEquals(actual, expected);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// One SHA-256 pass over the salt bytes followed by the UTF-8 secret bytes, returned as 44
    /// Base64 characters.
    /// </summary>
    private static string HashSecret(string secret, string salt)
    {
        byte[] saltBytes = Convert.FromBase64String(salt);
        byte[] secretBytes = Encoding.UTF8.GetBytes(secret);
        byte[] combined = new byte[saltBytes.Length + secretBytes.Length];
        Buffer.BlockCopy(saltBytes, 0, combined, 0, saltBytes.Length);
        Buffer.BlockCopy(secretBytes, 0, combined, saltBytes.Length, secretBytes.Length);
        return Convert.ToBase64String(SHA256.HashData(combined));
    }

    /// <summary>
    /// A missing file gives fresh settings with no users, which EnsureAdminAccount then fills.
    /// Malformed JSON, or any error other than the two handled below, also gives fresh settings
    /// that can be saved, so the next save replaces the file.
    /// </summary>
    private static LoginSecuritySettings LoadSettings()
    {
        lock (SyncRoot)
        {
            try
            {
                if (!File.Exists(SettingsFilePath))
                {
                    return new LoginSecuritySettings();
                }

                string json = File.ReadAllText(SettingsFilePath);
                return JsonSerializer.Deserialize<LoginSecuritySettings>(json) ?? new LoginSecuritySettings();
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // The file is there but cannot be read now: these empty settings must not be saved over it.
                return new LoginSecuritySettings { IsUnreadable = true };
            }
            catch
            {
                return new LoginSecuritySettings();
            }
        }
    }

    /// <summary>
    /// Writes the whole settings object, replacing the file. For settings marked unreadable it
    /// throws first, so callers such as the verify methods get an IOException instead of wiping the
    /// accounts.
    /// </summary>
    private static void SaveSettings(LoginSecuritySettings settings)
    {
        if (settings.IsUnreadable)
        {
            throw new IOException("The login settings file could not be read, so it is not overwritten.");
        }

        lock (SyncRoot)
        {
            Directory.CreateDirectory(SettingsDirectory);
            var options = new JsonSerializerOptions { WriteIndented = true };
            string json = JsonSerializer.Serialize(settings, options);
            File.WriteAllText(SettingsFilePath, json);
        }
    }

    /// <summary>
    /// Root of the settings file. The four top-level secret fields are read only by
    /// EnsureAdminAccount, to seed or repair the built-in admin; per-user data lives in Users.
    /// </summary>
    private sealed class LoginSecuritySettings
    {
        public string PasswordSalt { get; set; } = string.Empty;
        public string PasswordHash { get; set; } = string.Empty;
        public string PinSalt { get; set; } = string.Empty;
        public string PinHash { get; set; } = string.Empty;
        public List<LoginUserAccount> Users { get; set; } = [];
        /// <summary>
        /// Set by LoadSettings; JsonIgnore keeps it out of the file.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public bool IsUnreadable { get; set; }
    }

    /// <summary>
    /// Carries the validated, normalized first-run values together with the settings instance they
    /// were checked against, from TryBuildFirstRunUserRegistration to CreateFirstRunUser.
    /// </summary>
    private sealed class FirstRunUserRegistration
    {
        public LoginSecuritySettings Settings { get; set; } = new();
        public string Username { get; set; } = string.Empty;
        public string FirstName { get; set; } = string.Empty;
        public string LastName { get; set; } = string.Empty;
        public string MiddleInitial { get; set; } = string.Empty;
        public string EmailAddress { get; set; } = string.Empty;
        public string DeviceId { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
    }

    /// <summary>
    /// One stored account. Salt and hash pairs are Base64 from ApplySecret, and both must be
    /// present for a password or PIN to count. Preview fields hold plain text shown in summaries
    /// and are cleared when the user sets their own secret. DeviceId holds the hashed binding and
    /// stays empty until the account is first bound.
    /// </summary>
    private sealed class LoginUserAccount
    {
        public string Username { get; set; } = string.Empty;
        public string FirstName { get; set; } = string.Empty;
        public string LastName { get; set; } = string.Empty;
        public string MiddleInitial { get; set; } = string.Empty;
        public string ActivationCode { get; set; } = string.Empty;
        public string EmailAddress { get; set; } = string.Empty;
        public string DeviceId { get; set; } = string.Empty;
        public string Role { get; set; } = TeacherRole;
        public bool IsActive { get; set; } = true;
        public DateTime? CreatedAt { get; set; }
        public bool MustChangePassword { get; set; }
        public bool IsEmailSent { get; set; }
        public string PasswordPreview { get; set; } = string.Empty;
        public string PasswordSalt { get; set; } = string.Empty;
        public string PasswordHash { get; set; } = string.Empty;
        public string PinPreview { get; set; } = string.Empty;
        public string PinSalt { get; set; } = string.Empty;
        public string PinHash { get; set; } = string.Empty;
    }
}
