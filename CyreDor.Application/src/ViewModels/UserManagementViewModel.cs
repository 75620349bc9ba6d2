/*
 * Backs the user management screen. It copies the local login accounts from LoginSecurityService
 * into UserAccounts, then filters and sorts them into DisplayedUserAccounts while keeping the same
 * user selected by username. Create, edit, password reset, delete and email actions call the local
 * service. For non-Admin accounts they also call LicenseAdminService to keep the online accounts
 * and licenses in step, and each outcome is reported in a message box. After most changes
 * RefreshUserAccounts rebuilds both lists, and RefreshOnlineUserAccountsAsync first merges the
 * online account list into the local store. The Form* fields hold Add and Edit input, and
 * editedUsername records which user Save will update.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Application.Services;
using System.Windows;

namespace CyreDor.Application.ViewModels;

public partial class UserManagementViewModel : ObservableObject
{
    /// <summary>
    /// These labels are both the text listed in UserSortOptions and the cases matched in SortUsers,
    /// so renaming one changes the displayed option and the sort it selects.
    /// </summary>
    private const string SortNameAscending = "Name (A-Z)";
    private const string SortNameDescending = "Name (Z-A)";
    private const string SortNewestRegistration = "Newest Registration";
    private const string SortOldestRegistration = "Oldest Registration";
    private const string SortUsernameAscending = "Username (A-Z)";
    private const string SortRole = "Role";
    private const string SortStatus = "Status";

    /// <summary>
    /// ApplyUserSearchAndSort reassigns this after every rebuild. It keeps the same username if
    /// that user is still displayed, otherwise takes the first displayed row, or null when nothing
    /// is displayed.
    /// </summary>
    [ObservableProperty]
    private LoginUserAccountSummary? selectedUser;
    /// <summary>
    /// Set only while RefreshOnlineUserAccountsAsync is past its admin check. A call that arrives
    /// meanwhile does its local refresh and then returns without starting a second online fetch.
    /// </summary>
    private bool isRefreshingOnlineUsers;

    /// <summary>
    /// The full local list, cleared and refilled from LoginSecurityService.GetUsers by
    /// RefreshUserAccounts. Every username lookup against it in this class uses an ordinal,
    /// case-insensitive comparison.
    /// </summary>
    public ObservableCollection<LoginUserAccountSummary> UserAccounts { get; } = [];
    /// <summary>
    /// The filtered and sorted subset of UserAccounts that the screen shows. It is only ever
    /// rebuilt as a whole by ApplyUserSearchAndSort.
    /// </summary>
    public ObservableCollection<LoginUserAccountSummary> DisplayedUserAccounts { get; } = [];
    public IReadOnlyList<string> UserSortOptions { get; } =
    [
        SortNameAscending,
        SortNameDescending,
        SortNewestRegistration,
        SortOldestRegistration,
        SortUsernameAscending,
        SortRole,
        SortStatus
    ];
    public IReadOnlyList<string> UserRoleOptions => LoginSecurityService.UserRoleOptions;
    public string PageTitle => "User Management";
    public bool IsAdminUser => LoginSecurityService.IsCurrentUserAdmin;
    /// <summary>
    /// This value is computed, so ApplyUserSearchAndSort raises its change notification itself.
    /// Example: a search matching 3 of 12 users gives "Showing 3 of 12 users"; an empty search
    /// gives "Total Users: 12".
    /// </summary>
    public string UserCountSummaryText =>
        string.IsNullOrWhiteSpace(SearchText)
            ? $"Total Users: {UserAccounts.Count}"
            : $"Showing {DisplayedUserAccounts.Count} of {UserAccounts.Count} users";

    /// <summary>
    /// The generated change hooks below re-run ApplyUserSearchAndSort whenever this value or the
    /// sort option changes.
    /// </summary>
    [ObservableProperty]
    private string searchText = string.Empty;

    [ObservableProperty]
    private string selectedSortOption = SortNameAscending;

    /// <summary>
    /// The details form: Add starts from it empty with the Teacher role; Edit fills it from the
    /// selected row, and Save writes it to that user.
    /// </summary>
    [ObservableProperty]
    private string formFirstName = string.Empty;

    [ObservableProperty]
    private string formLastName = string.Empty;

    [ObservableProperty]
    private string formMiddleInitial = string.Empty;

    [ObservableProperty]
    private string formEmailAddress = string.Empty;

    [ObservableProperty]
    private string formUsername = string.Empty;

    [ObservableProperty]
    private string formTemporaryPassword = string.Empty;

    [ObservableProperty]
    private string formRole = LoginSecurityService.TeacherRole;

    /// <summary>
    /// EditSelectedUser sets this and SaveEditedUser passes it as the key of the user to update, so
    /// changing FormUsername renames that user rather than choosing another one. NewUser clears it,
    /// and a successful save moves it to the new name so the next save finds the same user.
    /// </summary>
    private string editedUsername = string.Empty;

    public UserManagementViewModel()
    {
        // Edits made through LoginSecurityService from elsewhere then rebuild this screen's lists
        // as well.
        LoginSecurityService.UsersChanged += OnUsersChanged;
        RefreshUserAccounts();
        // Started without awaiting and with showErrors false, so opening the screen never blocks
        // or raises prompts; failures in the online part are caught inside that method.
        _ = RefreshOnlineUserAccountsAsync(showErrors: false);
    }

    private void OnUsersChanged() => RefreshUserAccounts();

    partial void OnSearchTextChanged(string value) => ApplyUserSearchAndSort();

    partial void OnSelectedSortOptionChanged(string value) => ApplyUserSearchAndSort();

    /// <summary>
    /// The account is created locally first; the result is always shown and the list refreshed, and
    /// false is returned only when the local create fails. For a non-Admin role a "paid" license
    /// keyed by the activation code is then created online. Online failures only warn and still
    /// return true.
    /// </summary>
    public async Task<bool> CreateLoginUserAsync(
        string firstName,
        string lastName,
        string middleInitial,
        string emailAddress,
        string username,
        string temporaryPassword,
        string role)
    {
        var result = LoginSecurityService.CreateUser(
            firstName,
            lastName,
            middleInitial,
            emailAddress,
            username,
            temporaryPassword,
            role);
        ShowSecurityResult(result, "User Added", "User Not Added");
        RefreshUserAccounts();

        if (!result.IsSuccess)
        {
            return false;
        }

        // The role is compared case-insensitively with the literal "Admin"; Admin accounts get no
        // online license.
        if (string.Equals(role, "Admin", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        // The username carried by the result is preferred over the typed one when looking up the
        // new row. The lookup runs against the list refreshed just above, so it can supply the
        // activation code when the result carries none.
        var resolvedUsername = string.IsNullOrWhiteSpace(result.Username) ? username : result.Username;
        var activationCode = string.IsNullOrWhiteSpace(result.ActivationCode)
            ? UserAccounts.FirstOrDefault(user => string.Equals(user.Username, resolvedUsername, StringComparison.OrdinalIgnoreCase))?.ActivationCode
            : result.ActivationCode;

        // Without an activation code there is nothing to register online, and the local user still
        // counts as added.
        if (string.IsNullOrWhiteSpace(activationCode))
        {
            return true;
        }

        var apiResult = await LicenseAdminService.CreateLicenseAsync(
            activationCode,
            firstName,
            lastName,
            middleInitial,
            "paid",
            emailAddress);

        // A failure whose message says the license already exists, is a duplicate or was already
        // added is treated as already synced, so no warning is shown.
        if (!apiResult.IsSuccess && !IsLicenseAlreadyExists(apiResult.Message))
        {
            AppMessageBox.Show(
                "User was added locally, but CyreDor could not auto-sync it to Support Dashboard yet.\n\n" + apiResult.Message,
                "License Sync Pending",
                MessageBoxImage.Warning);
        }

        return true;
    }

    /// <summary>
    /// existingUsername is the key as it stood before the edit. The online update finds the remote
    /// account by the old username and old email, then sends the values read back from the
    /// refreshed local row rather than the raw arguments. Returns false only for a blank key or a
    /// failed local update; online problems warn and return true.
    /// </summary>
    public async Task<bool> UpdateUserProfileAsync(
        string existingUsername,
        string firstName,
        string lastName,
        string middleInitial,
        string username,
        string emailAddress,
        string role)
    {
        if (string.IsNullOrWhiteSpace(existingUsername))
        {
            AppMessageBox.Show("Select a valid user first.", "No User Selected", MessageBoxImage.Warning);
            return false;
        }

        var existingUser = UserAccounts.FirstOrDefault(user => string.Equals(user.Username, existingUsername, StringComparison.OrdinalIgnoreCase));
        // Read before the local update, because after the refresh the row holds the new address. A
        // blank value or the "-" placeholder becomes an empty string.
        var existingEmailAddress = GetOptionalValue(existingUser?.EmailAddressText) ?? string.Empty;

        var result = LoginSecurityService.UpdateUserProfile(
            existingUsername,
            firstName,
            lastName,
            middleInitial,
            username,
            emailAddress,
            role);
        // The local message is shown only on failure here, or below when the updated row cannot be
        // found; on the normal path the final sync message replaces it.
        if (!result.IsSuccess)
        {
            ShowSecurityResult(result, "User Updated", "User Not Updated");
            RefreshUserAccounts();
            return false;
        }

        RefreshUserAccounts();
        var updatedUsername = string.IsNullOrWhiteSpace(result.Username) ? username : result.Username;
        // Keeps the form on the stored username, which SaveEditedUser then copies into
        // editedUsername.
        FormUsername = updatedUsername;
        var updatedUser = UserAccounts.FirstOrDefault(user => string.Equals(user.Username, updatedUsername, StringComparison.OrdinalIgnoreCase));
        if (updatedUser is null)
        {
            ShowSecurityResult(result, "User Updated", "User Not Updated");
            return true;
        }

        // Without online admin settings the local change stands and only a warning is shown.
        var adminStatus = LicenseAdminService.GetStatus();
        if (!adminStatus.IsConfigured)
        {
            AppMessageBox.Show(
                "User was updated locally, but Supabase sync is not configured on this computer. Add AdminEndpointUrl and AdminApiKey to activation-config.json, then click Refresh.",
                "Supabase Sync Not Available",
                MessageBoxImage.Warning);
            return true;
        }

        var apiResult = await LicenseAdminService.UpdateUserAccountProfileAsync(
            existingUsername,
            existingEmailAddress,
            updatedUser.FirstName,
            updatedUser.LastName,
            updatedUser.MiddleInitial,
            updatedUser.Username,
            GetOptionalValue(updatedUser.EmailAddressText) ?? string.Empty,
            updatedUser.Role);

        if (!apiResult.IsSuccess)
        {
            AppMessageBox.Show(
                "User was updated locally, but Supabase was not updated.\n\n" + apiResult.Message,
                "Supabase Sync Failed",
                MessageBoxImage.Warning);
            return true;
        }

        // Pulls the online list back so the local store matches what the server now holds.
        await RefreshOnlineUserAccountsAsync(showErrors: false);
        AppMessageBox.Show(
            "User was updated locally and in Supabase.",
            "User Updated",
            MessageBoxImage.Information);
        return true;
    }

    /// <summary>
    /// Generates the password first, then shows it only after ResetUserPasswordForAsync reports
    /// success. That method resets non-Admin accounts online before resetting them locally.
    /// </summary>
    [RelayCommand]
    private async Task ResetRowPassword(LoginUserAccountSummary? user)
    {
        if (user is null)
        {
            return;
        }

        var temporaryPassword = GenerateTemporaryPassword(user.Username);
        if (await ResetUserPasswordForAsync(user, temporaryPassword))
        {
            AppMessageBox.Show(
                $"Temporary password for {user.Username}: {temporaryPassword}",
                "Temporary Password Generated",
                MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Checks and confirms the saved email. With an activation code it tries the online send; if
    /// the license is not found it creates the license and retries once. Without a code, or after a
    /// failure with a blank message, it opens a mailto draft, and as a last resort copies the body
    /// to the clipboard.
    /// </summary>
    [RelayCommand]
    private async Task EmailRowUser(LoginUserAccountSummary? user)
    {
        if (user is null)
        {
            return;
        }

        var email = string.IsNullOrWhiteSpace(user.EmailAddressText) || user.EmailAddressText == "-"
            ? string.Empty
            : CleanEmailAddress(user.EmailAddressText);
        if (string.IsNullOrWhiteSpace(email))
        {
            AppMessageBox.Show(
                "No email address is saved for this user. Edit the user first, then add the email address.",
                "Email Not Sent",
                MessageBoxImage.Warning);
            return;
        }

        if (!LooksLikeEmail(email))
        {
            AppMessageBox.Show(
                "Check the saved email address first: " + email,
                "Invalid Email Address",
                MessageBoxImage.Warning);
            return;
        }

        if (!AppMessageBox.ShowChoice(
                $"Send the CyreDor access details to {email}?",
                "Send Access Email",
                "Send Email",
                "Cancel",
                MessageBoxImage.Information))
        {
            return;
        }

        var subject = "Your Access Details";
        var letter = BuildUserEmailBody(user);
        var activationCode = GetOptionalValue(user.ActivationCodeText);

        // With no activation code the online path is skipped entirely and the local draft is tried
        // next.
        if (!string.IsNullOrWhiteSpace(activationCode))
        {
            var result = await LicenseAdminService.SendLicenseEmailByActivationCodeAsync(
                activationCode,
                email,
                subject,
                letter);
            // Any failure message containing "not found" starts this create-then-retry; the
            // retried result then goes through the same checks below.
            if (!result.IsSuccess && IsLicenseNotFound(result.Message))
            {
                var createResult = await LicenseAdminService.CreateLicenseAsync(
                    activationCode,
                    user.FirstName,
                    user.LastName,
                    user.MiddleInitial,
                    "paid",
                    email);

                if (createResult.IsSuccess)
                {
                    result = await LicenseAdminService.SendLicenseEmailByActivationCodeAsync(
                        activationCode,
                        email,
                        subject,
                        letter);
                }
                else
                {
                    AppMessageBox.Show(
                        "CyreDor could not sync this user to the online support dashboard first.\n\n" + createResult.Message,
                        "Email Not Sent",
                        MessageBoxImage.Warning);
                    return;
                }
            }

            // MarkUserEmailSent is called only when the server both succeeded and reports that the
            // email was actually sent.
            if (result.IsSuccess && result.EmailSent)
            {
                LoginSecurityService.MarkUserEmailSent(user.Username);
                RefreshUserAccounts();
                AppMessageBox.Show(
                    $"The CyreDor access email was sent to {email}.",
                    "Email Sent",
                    MessageBoxImage.Information);
                return;
            }

            // The server accepted the call but sent nothing. The method warns and stops here
            // without falling back to a local draft.
            if (result.IsSuccess)
            {
                AppMessageBox.Show(
                    "Automatic email was not sent.\n\n" + result.Message + "\n\nPlease check the Brevo API key and sender settings in Supabase Edge Function secrets.",
                    "Email Not Sent Automatically",
                    MessageBoxImage.Warning);
                return;
            }

            // Only a failure with a blank message falls through to the local draft; any failure
            // with a message stops here.
            if (!string.IsNullOrWhiteSpace(result.Message))
            {
                AppMessageBox.Show(result.Message, "Email Not Sent", MessageBoxImage.Warning);
                return;
            }
        }

        // Opening the draft is recorded as email sent, even though the user still has to press
        // Send in the mail app.
        if (TryOpenLocalEmailDraft(email, subject, letter))
        {
            LoginSecurityService.MarkUserEmailSent(user.Username);
            RefreshUserAccounts();
            AppMessageBox.Show(
                "Your default email app opened with the CyreDor access details. Review it, then click Send.",
                "Email Draft Opened",
                MessageBoxImage.Information);
            return;
        }

        // Used when the draft could not be opened.
        CopyEmailDraft(letter);
        AppMessageBox.Show(
            "CyreDor could not send the email automatically and could not open a local email app. The email message was copied, so you can paste it into Gmail or another email service.",
            "Email Not Sent",
            MessageBoxImage.Warning);
    }

    [RelayCommand]
    private void CopyRowUserDetails(LoginUserAccountSummary? user)
    {
        if (user is null)
        {
            return;
        }

        // Copies the row's display texts as they appear, including the password and PIN status
        // texts.
        var details = $"Name: {user.FullName}\n" +
                      $"Username: {user.Username}\n" +
                      $"Password: {user.PasswordStatusText}\n" +
                      $"PIN: {user.PinStatusText}\n" +
                      $"Email Address: {user.EmailAddressText}\n" +
                      $"Registered: {user.RegisteredAtText}";

        // Clipboard.SetText can throw when the clipboard is busy; that case shows a retry message
        // instead.
        try
        {
            Clipboard.SetText(details);
            AppMessageBox.Show("User details copied to clipboard.", "Details Copied", MessageBoxImage.Information);
        }
        catch
        {
            AppMessageBox.Show("CyreDor could not access the clipboard. Please try again.", "Copy Failed", MessageBoxImage.Warning);
        }
    }

    [RelayCommand]
    private void ToggleRowUserStatus(LoginUserAccountSummary? user)
    {
        if (user is null)
        {
            return;
        }

        // The row's current IsActive is passed in; ToggleUserStatusFor sets its opposite.
        ToggleUserStatusFor(user.Username, user.IsActive);
    }

    [RelayCommand]
    private async Task DeleteRowUser(LoginUserAccountSummary? user)
    {
        if (user is null)
        {
            return;
        }

        // Confirmation is asked only here; DeleteUserAsync does not ask again.
        var confirm = AppMessageBox.ShowChoice(
            $"Delete user '{user.Username}'? This cannot be undone.",
            "Delete User",
            "Delete",
            "Cancel",
            MessageBoxImage.Warning);
        if (!confirm)
        {
            return;
        }

        await DeleteUserAsync(user.Username);
    }

    /// <summary>
    /// Resets the form for Add, using the Teacher role as default. Because editedUsername is
    /// cleared, a Save after this passes an empty key and is refused with a warning.
    /// </summary>
    [RelayCommand]
    private void NewUser()
    {
        FormFirstName = string.Empty;
        FormLastName = string.Empty;
        FormMiddleInitial = string.Empty;
        FormEmailAddress = string.Empty;
        FormUsername = string.Empty;
        FormTemporaryPassword = string.Empty;
        FormRole = LoginSecurityService.TeacherRole;
        editedUsername = string.Empty;
    }

    [RelayCommand]
    private void EditSelectedUser()
    {
        // With no selection the form keeps its contents. The temporary password is blanked because
        // the edit path never changes passwords.
        if (SelectedUser is { } user)
        {
            FormFirstName = user.FirstName;
            FormLastName = user.LastName;
            FormMiddleInitial = user.MiddleInitial;
            FormEmailAddress = user.EmailAddress;
            FormUsername = user.Username;
            FormTemporaryPassword = string.Empty;
            FormRole = user.Role;
            editedUsername = user.Username;
        }
    }

    [RelayCommand]
    private Task AddUser() => CreateLoginUserAsync(FormFirstName, FormLastName, FormMiddleInitial, FormEmailAddress, FormUsername, FormTemporaryPassword, FormRole);

    [RelayCommand]
    private async Task SaveEditedUser()
    {
        // Argument order differs from CreateLoginUserAsync: username comes before email here.
        if (await UpdateUserProfileAsync(editedUsername, FormFirstName, FormLastName, FormMiddleInitial, FormUsername, FormEmailAddress, FormRole))
        {
            editedUsername = FormUsername;
        }
    }

    [RelayCommand]
    private async Task RefreshUsers() => await RefreshOnlineUserAccountsAsync(showErrors: true);

    [RelayCommand]
    private void ClearSearch() => SearchText = string.Empty;

    /// <summary>
    /// Local-only reset. ResetUserPasswordForAsync also uses it for Admin accounts, and this method
    /// shows its own result message.
    /// </summary>
    public bool ResetUserPasswordFor(string? username, string temporaryPassword)
    {
        if (string.IsNullOrWhiteSpace(username))
        {
            AppMessageBox.Show("Select a valid user first.", "No User Selected", MessageBoxImage.Warning);
            return false;
        }

        var result = LoginSecurityService.ResetUserPassword(username, temporaryPassword);
        ShowSecurityResult(result, "Password Reset", "Password Not Reset");
        RefreshUserAccounts();
        return result.IsSuccess;
    }

    /// <summary>
    /// isActive is the current state and the opposite is stored, so true deactivates the user and
    /// false activates it.
    /// </summary>
    public bool ToggleUserStatusFor(string? username, bool isActive)
    {
        if (string.IsNullOrWhiteSpace(username))
        {
            AppMessageBox.Show("Select a valid user first.", "No User Selected", MessageBoxImage.Warning);
            return false;
        }

        var result = LoginSecurityService.SetUserActive(username, !isActive);
        ShowSecurityResult(result, "User Updated", "User Not Updated");
        RefreshUserAccounts();
        return result.IsSuccess;
    }

    /// <summary>
    /// Deletes an existing non-Admin user online first and locally only after the online delete
    /// succeeds or reports "not found". If the online delete fails any other way, both copies
    /// remain. Admin accounts are deleted locally only.
    /// </summary>
    public async Task<bool> DeleteUserAsync(string? username)
    {
        if (string.IsNullOrWhiteSpace(username))
        {
            AppMessageBox.Show("Select a valid user first.", "No User Selected", MessageBoxImage.Warning);
            return false;
        }

        var existingUser = UserAccounts.FirstOrDefault(user => string.Equals(user.Username, username, StringComparison.OrdinalIgnoreCase));
        if (existingUser is null)
        {
            AppMessageBox.Show("Select a valid user first.", "No User Selected", MessageBoxImage.Warning);
            return false;
        }

        var isAdminAccount = string.Equals(existingUser.Role, "Admin", StringComparison.OrdinalIgnoreCase);
        var wasDeletedInSupabase = false;

        if (!isAdminAccount)
        {
            var adminStatus = LicenseAdminService.GetStatus();
            if (!adminStatus.IsConfigured)
            {
                AppMessageBox.Show(
                    "User was not deleted because Supabase sync is not configured on this computer. Add AdminEndpointUrl and AdminApiKey to activation-config.json, then try again.",
                    "Supabase Sync Not Available",
                    MessageBoxImage.Warning);
                return false;
            }

            var apiResult = await LicenseAdminService.DeleteUserAccountAsync(existingUser.Username, GetOptionalValue(existingUser.EmailAddressText) ?? string.Empty);
            if (!apiResult.IsSuccess && !IsUserAccountNotFound(apiResult.Message))
            {
                AppMessageBox.Show(
                    "User was not deleted locally because Supabase was not updated.\n\n" + apiResult.Message,
                    "Supabase Delete Failed",
                    MessageBoxImage.Warning);
                return false;
            }

            // Records whether a remote account was really removed, which selects the final
            // message.
            wasDeletedInSupabase = apiResult.IsSuccess;
        }

        // The username argument is passed here; it matched the row case-insensitively above.
        var result = LoginSecurityService.DeleteUser(username);
        RefreshUserAccounts();
        if (!result.IsSuccess)
        {
            ShowSecurityResult(result, "User Deleted", "User Not Deleted");
            return false;
        }

        await RefreshOnlineUserAccountsAsync(showErrors: false);
        AppMessageBox.Show(
            isAdminAccount
                ? result.Message
                : wasDeletedInSupabase
                    ? "User was deleted locally and in Supabase."
                    : "User was deleted locally. No matching Supabase account was found.",
            "User Deleted",
            MessageBoxImage.Information);
        return true;
    }

    /// <summary>
    /// Resets the selected user's password locally only, without an online step.
    /// </summary>
    public bool ResetSelectedUserPassword(string temporaryPassword)
    {
        if (SelectedUser is null)
        {
            AppMessageBox.Show("Select a user first.", "No User Selected", MessageBoxImage.Warning);
            return false;
        }

        var result = LoginSecurityService.ResetUserPassword(SelectedUser.Username, temporaryPassword);
        ShowSecurityResult(result, "Password Reset", "Password Not Reset");
        RefreshUserAccounts();
        return result.IsSuccess;
    }

    /// <summary>
    /// Toggles the selected user's active flag locally, like ToggleUserStatusFor.
    /// </summary>
    public bool ToggleSelectedUserStatus()
    {
        if (SelectedUser is null)
        {
            AppMessageBox.Show("Select a user first.", "No User Selected", MessageBoxImage.Warning);
            return false;
        }

        var result = LoginSecurityService.SetUserActive(SelectedUser.Username, !SelectedUser.IsActive);
        ShowSecurityResult(result, "User Updated", "User Not Updated");
        RefreshUserAccounts();
        return result.IsSuccess;
    }

    public void RefreshUserAccounts()
    {
        // Captured before the lists are rebuilt and passed on explicitly, so the same user can be
        // reselected afterwards.
        var selectedUsername = SelectedUser?.Username;

        UserAccounts.Clear();
        foreach (var user in LoginSecurityService.GetUsers())
        {
            UserAccounts.Add(user);
        }

        ApplyUserSearchAndSort(selectedUsername);
        // IsAdminUser reads the service on each access, so raising it lets bindings pick up a role
        // change of the current user.
        OnPropertyChanged(nameof(IsAdminUser));
    }

    /// <summary>
    /// Always refreshes the local list first; only admins continue online. showErrors decides
    /// whether failures are shown, and on any failure the local list stays as loaded. The guard
    /// flag is cleared in finally even after an exception.
    /// </summary>
    public async Task RefreshOnlineUserAccountsAsync(bool showErrors)
    {
        RefreshUserAccounts();
        if (!IsAdminUser || isRefreshingOnlineUsers)
        {
            return;
        }

        isRefreshingOnlineUsers = true;
        try
        {
            var adminStatus = LicenseAdminService.GetStatus();
            if (!adminStatus.IsConfigured)
            {
                if (showErrors)
                {
                    AppMessageBox.Show(
                        "Online Support Dashboard sync is not configured on this computer. Add AdminEndpointUrl and AdminApiKey to activation-config.json, then click Refresh.",
                        "User Sync Not Available",
                        MessageBoxImage.Warning);
                }

                return;
            }

            var response = await LicenseAdminService.ListUserAccountsAsync();
            if (!response.IsSuccess)
            {
                if (showErrors)
                {
                    AppMessageBox.Show(response.Message, "User Sync Failed", MessageBoxImage.Warning);
                }

                return;
            }

            // The online accounts are merged into the local store, then the lists are rebuilt from
            // it.
            LoginSecurityService.SyncUsersFromOnlineAccounts(response.UserAccounts);
            RefreshUserAccounts();
        }
        catch
        {
            if (showErrors)
            {
                AppMessageBox.Show(
                    "CyreDor could not refresh online users right now. Please check your internet connection and try again.",
                    "User Sync Failed",
                    MessageBoxImage.Warning);
            }
        }
        finally
        {
            isRefreshingOnlineUsers = false;
        }
    }

    /// <summary>
    /// Admin accounts are reset locally only, through ResetUserPasswordFor. Other accounts are
    /// reset online first, and nothing changes locally if that fails. If the online reset works but
    /// the local cache does not, it warns yet returns true, so the caller still shows the new
    /// password.
    /// </summary>
    private async Task<bool> ResetUserPasswordForAsync(LoginUserAccountSummary existingUser, string temporaryPassword)
    {
        var username = existingUser.Username;
        if (string.IsNullOrWhiteSpace(username))
        {
            AppMessageBox.Show("Select a valid user first.", "No User Selected", MessageBoxImage.Warning);
            return false;
        }

        var isAdminAccount = string.Equals(existingUser.Role, "Admin", StringComparison.OrdinalIgnoreCase);
        if (isAdminAccount)
        {
            return ResetUserPasswordFor(username, temporaryPassword);
        }

        var emailAddress = GetOptionalValue(existingUser.EmailAddressText) ?? string.Empty;
        var apiResult = await LicenseAdminService.ResetUserAccountPasswordAsync(
            username,
            emailAddress,
            temporaryPassword);

        if (!apiResult.IsSuccess)
        {
            AppMessageBox.Show(
                "Password was not reset in Supabase.\n\n" + apiResult.Message,
                "Password Not Reset",
                MessageBoxImage.Warning);
            return false;
        }

        var result = LoginSecurityService.ResetUserPassword(username, temporaryPassword);
        if (!result.IsSuccess)
        {
            AppMessageBox.Show(
                "The Supabase password was reset, but this device could not update its local login cache.\n\n" + result.Message,
                "Local Password Cache Not Updated",
                MessageBoxImage.Warning);
        }

        RefreshUserAccounts();
        await RefreshOnlineUserAccountsAsync(showErrors: false);
        return true;
    }

    /// <summary>
    /// A preferred username from RefreshUserAccounts takes priority over the current selection. The
    /// search text is trimmed, and blank text shows every user. ToList runs the filter and sort
    /// once before DisplayedUserAccounts is cleared and refilled.
    /// </summary>
    private void ApplyUserSearchAndSort(string? preferredUsername = null)
    {
        var selectedUsername = preferredUsername ?? SelectedUser?.Username;
        var query = (SearchText ?? string.Empty).Trim();
        var filteredUsers = string.IsNullOrWhiteSpace(query)
            ? UserAccounts
            : UserAccounts.Where(user => MatchesUserSearch(user, query));
        var sortedUsers = SortUsers(filteredUsers, SelectedSortOption).ToList();

        DisplayedUserAccounts.Clear();
        foreach (var user in sortedUsers)
        {
            DisplayedUserAccounts.Add(user);
        }

        // Reselects by username, case-insensitively, then falls back to the first row; the result
        // is null when the list is empty.
        SelectedUser = DisplayedUserAccounts.FirstOrDefault(user => string.Equals(user.Username, selectedUsername, StringComparison.OrdinalIgnoreCase))
                       ?? DisplayedUserAccounts.FirstOrDefault();
        OnPropertyChanged(nameof(UserCountSummaryText));
    }

    /// <summary>
    /// Each option has a second key so that ties keep a fixed order, and any unknown label sorts by
    /// name A-Z. Users without CreatedAt come last in both date orders: Newest maps them to
    /// MinValue, and Oldest first ranks null dates after real ones. For users A (earlier), B
    /// (later) and C (no date), Newest gives B, A, C and Oldest gives A, B, C.
    /// </summary>
    private static IEnumerable<LoginUserAccountSummary> SortUsers(IEnumerable<LoginUserAccountSummary> users, string sortOption)
    {
        return sortOption switch
        {
            SortNameDescending => users
                .OrderByDescending(user => user.FullName, StringComparer.CurrentCultureIgnoreCase)
                    .ThenBy(user => user.Username, StringComparer.CurrentCultureIgnoreCase),
            SortNewestRegistration => users
                .OrderByDescending(user => user.CreatedAt ?? DateTime.MinValue)
                    .ThenBy(user => user.FullName, StringComparer.CurrentCultureIgnoreCase),
            SortOldestRegistration => users
                .OrderBy(user => user.CreatedAt is null ? 1 : 0)
                    .ThenBy(user => user.CreatedAt ?? DateTime.MaxValue)
                        .ThenBy(user => user.FullName, StringComparer.CurrentCultureIgnoreCase),
            SortUsernameAscending => users
                .OrderBy(user => user.Username, StringComparer.CurrentCultureIgnoreCase)
                    .ThenBy(user => user.FullName, StringComparer.CurrentCultureIgnoreCase),
            SortRole => users
                .OrderBy(user => user.Role, StringComparer.CurrentCultureIgnoreCase)
                    .ThenBy(user => user.FullName, StringComparer.CurrentCultureIgnoreCase),
            SortStatus => users
                .OrderBy(user => user.StatusText, StringComparer.CurrentCultureIgnoreCase)
                    .ThenBy(user => user.FullName, StringComparer.CurrentCultureIgnoreCase),
            _ => users
                .OrderBy(user => user.FullName, StringComparer.CurrentCultureIgnoreCase)
                    .ThenBy(user => user.Username, StringComparer.CurrentCultureIgnoreCase)
        };
    }

    /// <summary>
    /// Splits on spaces; every token must match at least one field. So "ann teacher" matches a user
    /// whose name contains "ann" and whose role contains "teacher".
    /// </summary>
    private static bool MatchesUserSearch(LoginUserAccountSummary user, string query)
    {
        var tokens = query.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (tokens.Length == 0)
        {
            return true;
        }

        return tokens.All(token => UserContainsSearchToken(user, token));
    }

    /// <summary>
    /// The fields checked are full name, username, email, role, status, activation code and
    /// registration text.
    /// </summary>
    private static bool UserContainsSearchToken(LoginUserAccountSummary user, string token)
    {
        return ContainsSearchText(user.FullName, token) ||
               ContainsSearchText(user.Username, token) ||
               ContainsSearchText(user.EmailAddressText, token) ||
               ContainsSearchText(user.Role, token) ||
               ContainsSearchText(user.StatusText, token) ||
               ContainsSearchText(user.ActivationCodeText, token) ||
               ContainsSearchText(user.RegisteredAtText, token);
    }

    /// <summary>
    /// A case-insensitive substring test in the current culture; a null or blank field never
    /// matches.
    /// </summary>
    private static bool ContainsSearchText(string? value, string token)
    {
        return !string.IsNullOrWhiteSpace(value) &&
               value.Contains(token, StringComparison.CurrentCultureIgnoreCase);
    }

    /// <summary>
    /// Shows the result's message under the success title with an information icon, or under the
    /// error title with a warning icon.
    /// </summary>
    private static void ShowSecurityResult(SecurityUpdateResult result, string successTitle, string errorTitle)
    {
        AppMessageBox.Show(result.Message, result.IsSuccess ? successTitle : errorTitle,
            result.IsSuccess ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    /// <summary>
    /// The password line uses the row's PasswordStatusText, or a note to use the current password
    /// when that text is blank or "-". A missing first name becomes "Teacher".
    /// </summary>
    private static string BuildUserEmailBody(LoginUserAccountSummary user)
    {
        var password = GetOptionalValue(user.PasswordStatusText) ?? "(Use the currently set password)";
        var activationCode = GetOptionalValue(user.ActivationCodeText) ?? "Not assigned";
        var firstName = string.IsNullOrWhiteSpace(user.FirstName) ? "Teacher" : user.FirstName.Trim();

        return
            $"Hello {firstName},\n\n" +
            "Your CyreDor account details are ready:\n\n" +
            $"Username: {user.Username}\n" +
            $"Password: {password}\n" +
            $"Activation Code: {activationCode}\n\n" +
            "Please keep this information secure.\n\n" +
            "Regards,\n" +
            "CyreDor Admin";
    }

    /// <summary>
    /// A blank value or the "-" placeholder, even padded, gives null; anything else is trimmed. So
    /// " - " gives null and " x " gives "x".
    /// </summary>
    private static string? GetOptionalValue(string? value)
    {
        return string.IsNullOrWhiteSpace(value) || value.Trim() == "-" ? null : value.Trim();
    }

    /// <summary>
    /// A case-insensitive "not found" test on a service message; a blank or null message never
    /// matches.
    /// </summary>
    private static bool IsLicenseNotFound(string? message)
    {
        return !string.IsNullOrWhiteSpace(message) &&
               message.Contains("not found", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Uses the same "not found" test as IsLicenseNotFound, applied to account delete results.
    /// </summary>
    private static bool IsUserAccountNotFound(string? message)
    {
        return !string.IsNullOrWhiteSpace(message) &&
               message.Contains("not found", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsLicenseAlreadyExists(string? message)
    {
        return !string.IsNullOrWhiteSpace(message) &&
               (message.Contains("already exists", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("duplicate", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("already been added", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Trims the text and strips trailing commas and semicolons; null becomes empty.
    /// </summary>
    private static string CleanEmailAddress(string? value)
    {
        return (value ?? string.Empty).Trim().TrimEnd(',', ';');
    }

    private static bool LooksLikeEmail(string value)
    {
        var atIndex = value.IndexOf('@');
        var dotIndex = value.LastIndexOf('.');
        return atIndex > 0 &&
               dotIndex > atIndex + 1 &&
               dotIndex < value.Length - 1 &&
               !value.Any(char.IsWhiteSpace);
    }

    /// <summary>
    /// Each part of the mailto URI is escaped, and the shell opens it with the default handler. The
    /// result is true whenever Process.Start does not throw.
    /// </summary>
    private static bool TryOpenLocalEmailDraft(string email, string subject, string body)
    {
        try
        {
            var uri = $"mailto:{Uri.EscapeDataString(email)}?subject={Uri.EscapeDataString(subject)}&body={Uri.EscapeDataString(body)}";
            Process.Start(new ProcessStartInfo(uri)
            {
                UseShellExecute = true
            });
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Clipboard errors are ignored here.
    /// </summary>
    private static void CopyEmailDraft(string body)
    {
        try
        {
            Clipboard.SetText(body);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Builds "Gs!", then up to 8 lowercase letters or digits from the username ("user" if there
    /// are none), then 8 uppercase hex characters from 4 cryptographically random bytes, for at
    /// most 19 characters. Example: "Mary.Ann_01" gives "maryann01", cut to "maryann0", so the
    /// result is "Gs!maryann0" followed by the 8 hex characters.
    /// </summary>
    private static string GenerateTemporaryPassword(string username)
    {
        var usernameToken = ToUsernameToken(username);
        var prefix = string.IsNullOrWhiteSpace(usernameToken)
            ? "user"
            : usernameToken.Length > 8 ? usernameToken[..8] : usernameToken;
        var randomPart = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(4));

        return $"Gs!{prefix}{randomPart}";
    }

    /// <summary>
    /// Keeps only the characters that char.IsLetterOrDigit accepts and lowercases them with the
    /// invariant culture; null or blank input gives an empty string.
    /// </summary>
    private static string ToUsernameToken(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        return new string(value.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
    }
}
