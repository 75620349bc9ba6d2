/*
 * Handles the three buttons of the sign-in dialog: Sign In, Create Account and Change Password.
 * Each one reports failures in StatusText and returns early. It sets DialogResult true only after
 * LoginSecurityService or the first-run path reports success. Sign In checks the local password or
 * PIN first and asks the licence admin server only as a fallback. A signed-in user marked
 * MustChangePassword is held on the change panel, and the dialog closes only once ChangePassword
 * succeeds.
 */
using System.Windows;
using CyreDor.Application.Services;

namespace CyreDor.UI;

/// <summary>
/// Signs a user in over LoginSecurityService: the first teacher account is created when none
/// exists; otherwise a local password or PIN is checked, and an online account is signed in where
/// the licence admin service offers it. Closes with DialogResult true once a user is signed in.
/// </summary>
public partial class LoginWindow : Window
{
    public LoginWindow()
    {
        InitializeComponent();
        WindowIconHelper.ApplyTo(this);

        // The remembered PIN mode is applied only while a PIN exists, so a stale remembered choice
        // falls back to password mode.
        var remembered = LoginSecurityService.LoadRememberedLogin();
        RememberMeCheckBox.IsChecked = remembered.RememberMe;
        UsernameTextBox.Text = remembered.Username;
        UsePinCheckBox.Visibility = LoginSecurityService.HasPin ? Visibility.Visible : Visibility.Collapsed;
        UsePinCheckBox.IsChecked = remembered.UsePinMode && LoginSecurityService.HasPin;

        if (!LoginSecurityService.HasTeacherAccounts())
        {
            // Enter creates the first account; the built-in admin can still sign in by clicking.
            FirstRunPanel.Visibility = Visibility.Visible;
            SignInButton.IsDefault = false;
        }
    }

    private bool IsPinMode => UsePinCheckBox.IsChecked == true;

    private void OnUsePinChanged(object sender, RoutedEventArgs e)
    {
        // PIN mode hides the username because VerifyPin is given only the secret.
        UsernameLabel.Visibility = IsPinMode ? Visibility.Collapsed : Visibility.Visible;
        UsernameTextBox.Visibility = UsernameLabel.Visibility;
        PasswordLabel.Text = IsPinMode ? "PIN" : "Password";
    }

    private async void OnSignInClick(object sender, RoutedEventArgs e)
    {
        StatusText.Text = string.Empty;
        var username = UsernameTextBox.Text.Trim();
        var secret = PasswordBox.Password;
        var signedIn = IsPinMode
            ? LoginSecurityService.VerifyPin(secret)
            : LoginSecurityService.VerifyPassword(username, secret);

        // The online fallback runs only in password mode, only when the local check left no
        // failure message, and only when an admin endpoint is configured.
        if (!signedIn && !IsPinMode && string.IsNullOrEmpty(LoginSecurityService.LastLoginFailureMessage)
            && LicenseAdminService.GetStatus().AdminEndpointUrl is { Length: > 0 })
        {
            signedIn = await TrySignInOnlineAccountAsync(username, secret);
        }

        if (!signedIn)
        {
            // Message precedence is the local failure message, then anything the online attempt
            // wrote, then the generic text. StatusText was cleared at the start, so only
            // TrySignInOnlineAccountAsync can have filled it.
            StatusText.Text = string.IsNullOrWhiteSpace(LoginSecurityService.LastLoginFailureMessage)
                ? StatusText.Text is { Length: > 0 } onlineMessage ? onlineMessage : "The username or password is incorrect."
                : LoginSecurityService.LastLoginFailureMessage;
            return;
        }

        if (RememberMeCheckBox.IsChecked == true)
        {
            // The signed-in user's stored username is saved in preference to the typed text, which
            // is used only when CurrentUser is null.
            LoginSecurityService.SaveRememberedLogin(LoginSecurityService.CurrentUser?.Username ?? username, IsPinMode);
        }
        else
        {
            LoginSecurityService.ClearRememberedLogin();
        }

        // An account given a temporary password (created or reset by an admin) sets its own
        // before the shell opens.
        if (LoginSecurityService.CurrentUser?.MustChangePassword == true)
        {
            SignInPanel.Visibility = Visibility.Collapsed;
            FirstRunPanel.Visibility = Visibility.Collapsed;
            ChangePasswordPanel.Visibility = Visibility.Visible;
            SignInButton.IsDefault = false;
            // In password mode the typed secret is the temporary password and is prefilled. In PIN
            // mode the secret was a PIN, so the field is left for the user to fill.
            TemporaryPasswordBox.Password = IsPinMode ? string.Empty : secret;
            ChangedPasswordBox.Focus();
            return;
        }

        DialogResult = true;
    }

    private void OnChangePasswordClick(object sender, RoutedEventArgs e)
    {
        var result = LoginSecurityService.ChangePassword(
            TemporaryPasswordBox.Password, ChangedPasswordBox.Password, ConfirmChangedPasswordBox.Password);
        if (!result.IsSuccess)
        {
            StatusText.Text = result.Message;
            return;
        }

        DialogResult = true;
    }

    /// <summary>
    /// Returns false and shows the server's message when the server rejects the account or returns
    /// no account. Otherwise the returned account is signed in locally with the same password.
    /// </summary>
    private async Task<bool> TrySignInOnlineAccountAsync(string username, string password)
    {
        var response = await LicenseAdminService.SignInOnlineAccountAsync(username, password, LoginSecurityService.GetCurrentDeviceBindingId());
        if (!response.IsSuccess || response.UserAccount is null)
        {
            StatusText.Text = response.Message;
            return false;
        }

        var result = LoginSecurityService.SignInOnlineUserAccount(response.UserAccount, password);
        StatusText.Text = result.IsSuccess ? string.Empty : result.Message;
        return result.IsSuccess;
    }

    private async void OnCreateAccountClick(object sender, RoutedEventArgs e)
    {
        // Validation runs before the terms dialog, so the terms are never shown for input that
        // would fail. CreateFirstRunUser then receives the same seven values.
        var validation = LoginSecurityService.ValidateFirstRunUser(
            FirstNameTextBox.Text, LastNameTextBox.Text, MiddleInitialTextBox.Text, EmailTextBox.Text,
            NewUsernameTextBox.Text, NewPasswordBox.Password, ConfirmPasswordBox.Password);
        if (!validation.IsSuccess)
        {
            StatusText.Text = validation.Message;
            return;
        }

        // Declining the terms returns before anything is created and leaves the dialog open.
        if (new TermsConditionsWindow { Owner = this }.ShowDialog() != true)
        {
            return;
        }

        var result = LoginSecurityService.CreateFirstRunUser(
            FirstNameTextBox.Text, LastNameTextBox.Text, MiddleInitialTextBox.Text, EmailTextBox.Text,
            NewUsernameTextBox.Text, NewPasswordBox.Password, ConfirmPasswordBox.Password);
        if (!result.IsSuccess)
        {
            StatusText.Text = result.Message;
            return;
        }

        // The online account is asked for once the terms are accepted, with the values the local
        // account was created with; the local account stays whatever the server answers.
        if (LicenseAdminService.GetStatus().AdminEndpointUrl is { Length: > 0 })
        {
            // This relies on CreateFirstRunUser having signed the new user in after its success.
            var created = LoginSecurityService.CurrentUser!;
            var online = await LicenseAdminService.CreateOnlineAccountAsync(
                created.FirstName, created.LastName, created.MiddleInitial, created.EmailAddress,
                created.Username, NewPasswordBox.Password, LoginSecurityService.GetCurrentDeviceBindingId(),
                string.Empty, termsAccepted: true, privacyPolicyAccepted: true);
            // The server's answer is only shown, and the dialog closes with DialogResult true
            // whether it succeeded or not.
            AppMessageBox.Show(online.Message, "Online Account", online.IsSuccess ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }

        DialogResult = true;
    }
}
