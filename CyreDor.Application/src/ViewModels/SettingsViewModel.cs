/*
 * Backs the settings page by exposing login security, Syncy visibility and cloud sync state as
 * bindable properties. Changes are forwarded to static services, and each outcome is reported in a
 * message box. The constructor seeds the stored flags from those services, and each computed
 * status text is refreshed by raising extra change notifications when its source flag changes.
 * Cloud sync runs an injected delegate, and calls that arrive while a run is in progress return
 * false. Syncy visibility stays two-way: the setter pushes changes to the service, and a service
 * event pulls outside changes back.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Diagnostics;
using System.Windows;
using CyreDor.Application.Services;

namespace CyreDor.Application.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// When null, SyncToCloudAsync shows an "unavailable" warning instead of running anything.
    /// </summary>
    private readonly Func<Task<IReadOnlyList<CloudSyncTaskResult>>>? syncToCloudAction;
    private bool isAutomaticLoginEnabled;
    private bool isSyncyVisible;
    private bool isCloudSyncing;
    public MainViewModel Main { get; }
    public Func<object?>? BluetoothSnapshotProvider { get; set; }
    public Func<MobileAttendanceExport, MobileAttendanceImportResult>? BluetoothAttendanceImporter { get; set; }
    public string PageTitle => "Settings";
    public string PageSubtitle => "Manage appearance, Syncy, login security, and app-wide reset options.";

    public bool IsAdminUser => LoginSecurityService.IsCurrentUserAdmin;
    public bool IsDeviceAccessVisible => !LoginSecurityService.IsCurrentUserAdmin;
    public string SyncToCloudStatusText => IsCloudSyncing
        ? "Uploading CyreDor data to the API database..."
        : "Upload data needed by the mobile app and other devices to the API database.";
    public bool CanSyncToCloud => !IsCloudSyncing;
    public string SyncToCloudButtonText => IsCloudSyncing ? "Syncing..." : "Sync to Cloud";

    public bool IsPinEnabled => LoginSecurityService.CurrentUserHasPin;

    public string PinStatusText => IsPinEnabled
        ? "PIN login is enabled. You can update or remove it anytime."
        : "PIN login is not set yet. First login is always username and password.";

    public bool IsAutomaticLoginEnabled
    {
        get => isAutomaticLoginEnabled;
        set
        {
            // Stops a binding that re-sends the same value from calling the service again.
            if (isAutomaticLoginEnabled == value)
            {
                return;
            }

            // The service is asked first, and the field changes only if the service accepts.
            var result = LoginSecurityService.SetAutomaticLogin(value);
            if (!result.IsSuccess)
            {
                AppMessageBox.Show(result.Message, "Automatic Login", MessageBoxImage.Warning);
                // On failure the field keeps its old value, so this notification makes the bound
                // control read that value back and undo the user's toggle.
                OnPropertyChanged(nameof(IsAutomaticLoginEnabled));
                return;
            }

            SetProperty(ref isAutomaticLoginEnabled, value);
            // The status text is computed, so it needs its own notification.
            OnPropertyChanged(nameof(AutomaticLoginStatusText));
        }
    }

    public string AutomaticLoginStatusText => IsAutomaticLoginEnabled
        ? "Enabled. CyreDor will open directly to the dashboard on this device."
        : "Disabled. CyreDor will ask for login when it opens.";

    public bool IsSyncyVisible
    {
        get => isSyncyVisible;
        set
        {
            if (isSyncyVisible == value)
            {
                return;
            }

            // The local state and notifications update before the value is persisted. If the
            // service then raises VisibilityChanged, OnSyncyVisibilityChanged finds the field
            // already matching and does nothing.
            SetProperty(ref isSyncyVisible, value);
            OnPropertyChanged(nameof(SyncyVisibilityStatusText));
            SyncySettingsService.SetIsVisibleForCurrentUser(value);
        }
    }

    public string SyncyVisibilityStatusText => IsSyncyVisible
        ? "Shown on screen."
        : "Hidden until turned back on.";

    public bool IsCloudSyncing
    {
        get => isCloudSyncing;
        private set
        {
            // SetProperty returns true only on an actual change, so the dependent texts are
            // notified only then.
            if (SetProperty(ref isCloudSyncing, value))
            {
                OnPropertyChanged(nameof(SyncToCloudStatusText));
                OnPropertyChanged(nameof(CanSyncToCloud));
                OnPropertyChanged(nameof(SyncToCloudButtonText));
            }
        }
    }

    public SettingsViewModel(
        MainViewModel main,
        Func<Task<IReadOnlyList<CloudSyncTaskResult>>>? syncToCloudAction = null)
    {
        Main = main;
        this.syncToCloudAction = syncToCloudAction;
        isAutomaticLoginEnabled = LoginSecurityService.IsAutomaticLoginEnabledForCurrentUser;
        isSyncyVisible = SyncySettingsService.IsVisibleForCurrentUser;

        // Keeps the toggle in step when visibility is changed from somewhere other than this page.
        SyncySettingsService.VisibilityChanged += OnSyncyVisibilityChanged;
    }

    public async Task<bool> ChangeLoginPasswordAsync(string currentPassword, string newPassword, string confirmPassword)
    {
        // Input is checked locally first, so bad input never reaches the cloud call.
        var localValidation = LoginSecurityService.ValidatePasswordChange(currentPassword, newPassword, confirmPassword);
        if (!localValidation.IsSuccess)
        {
            ShowSecurityResult(localValidation, "Password Updated", "Password Not Updated");
            return false;
        }

        var user = LoginSecurityService.CurrentUser;
        var isAdmin = LoginSecurityService.IsCurrentUserAdmin;
        // A non-admin must change the cloud account password first, and the local change runs only
        // if that succeeds. A cloud failure therefore leaves the local password unchanged. Admins
        // skip the cloud step and change only the local password.
        if (!isAdmin)
        {
            if (user is null)
            {
                ShowSecurityResult(SecurityUpdateResult.Fail("Sign in before changing your password."), "Password Updated", "Password Not Updated");
                return false;
            }

            var cloudResult = await LicenseAdminService.ChangeUserAccountPasswordAsync(
                user.Username,
                user.EmailAddress,
                currentPassword,
                newPassword).ConfigureAwait(true);
            if (!cloudResult.IsSuccess)
            {
                AppMessageBox.Show($"Password was not changed in Supabase.\n\n{cloudResult.Message}", "Password Not Updated", MessageBoxImage.Warning);
                return false;
            }
        }

        // This is the step that actually changes the local password. If it fails for a non-admin,
        // the cloud password has already been changed.
        var result = LoginSecurityService.ChangePassword(currentPassword, newPassword, confirmPassword);
        if (!result.IsSuccess)
        {
            ShowSecurityResult(result, "Password Updated", "Password Not Updated");
            return false;
        }

        AppMessageBox.Show(
            isAdmin
                ? result.Message
                : "Password changed successfully. Supabase and admin User Management now use your new password.",
            "Password Updated",
            MessageBoxImage.Information);
        return true;
    }

    public async Task<bool> SyncToCloudAsync()
    {
        // Re-entrant calls, for example a double click, are dropped while a run is in progress.
        if (IsCloudSyncing)
        {
            return false;
        }

        if (syncToCloudAction is null)
        {
            AppMessageBox.Show("Sync to Cloud is not available in this CyreDor session.", "Sync to Cloud", MessageBoxImage.Warning);
            return false;
        }

        // Raising the flag disables the button and switches its text through the IsCloudSyncing
        // setter.
        IsCloudSyncing = true;
        try
        {
            var results = await syncToCloudAction().ConfigureAwait(true);
            // An empty result list counts as a failure. For example, three results with one
            // failure give false and a warning icon.
            var succeeded = results.Count > 0 && results.All(result => result.IsSuccess);
            AppMessageBox.Show(
                BuildSyncToCloudMessage(results),
                "Sync to Cloud",
                succeeded ? MessageBoxImage.Information : MessageBoxImage.Warning);
            return succeeded;
        }
        finally
        {
            // This runs even if the delegate throws, so the button is re-enabled while the
            // exception propagates to the caller.
            IsCloudSyncing = false;
        }
    }

    public bool SaveLoginPin(string currentPassword, string pin, string confirmPin)
    {
        var result = LoginSecurityService.SetPin(currentPassword, pin, confirmPin);
        ShowSecurityResult(result, "PIN Updated", "PIN Not Updated");
        // The PIN flags are read live from the service, so they are refreshed whether the call
        // succeeded or failed.
        RefreshPinState();
        return result.IsSuccess;
    }

    public bool RemoveLoginPin(string currentPassword)
    {
        var result = LoginSecurityService.RemovePin(currentPassword);
        ShowSecurityResult(result, "PIN Removed", "PIN Not Removed");
        RefreshPinState();
        return result.IsSuccess;
    }

    [RelayCommand]
    private void CreateActivationConfig()
    {
        // This checks the same admin flag that IsAdminUser exposes.
        if (!LoginSecurityService.IsCurrentUserAdmin)
        {
            AppMessageBox.Show("Only an admin account can create or open the activation configuration.", "Admin Access Required", MessageBoxImage.Warning);
            return;
        }

        var path = OnlineActivationService.CreateDefaultConfigTemplate();
        AppMessageBox.Show(
            $"Activation config created or opened here:\n{path}",
            "Activation Config",
            MessageBoxImage.Information);
        try
        {
            // The shell opens the path with its associated application. Any failure is ignored
            // because the path was already shown.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch
        {
            // The path has already been shown to the user.
        }
    }

    private void RefreshPinState()
    {
        OnPropertyChanged(nameof(IsPinEnabled));
        OnPropertyChanged(nameof(PinStatusText));
    }

    private void OnSyncyVisibilityChanged(object? sender, SyncySettingsChangedEventArgs e)
    {
        // The field is written directly instead of through the setter, so an outside change is not
        // written back to the service.
        if (isSyncyVisible == e.IsVisible)
        {
            return;
        }

        isSyncyVisible = e.IsVisible;
        OnPropertyChanged(nameof(IsSyncyVisible));
        OnPropertyChanged(nameof(SyncyVisibilityStatusText));
    }

    private static void ShowSecurityResult(SecurityUpdateResult result, string successTitle, string errorTitle)
    {
        AppMessageBox.Show(result.Message, result.IsSuccess ? successTitle : errorTitle, result.IsSuccess ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    private static string BuildSyncToCloudMessage(IReadOnlyList<CloudSyncTaskResult> results)
    {
        if (results.Count == 0)
        {
            return "No CyreDor cloud sync tasks were available.";
        }

        // Failed tasks are excluded from the total, and negative counts are clamped to zero. For
        // example, A succeeds with 5, B succeeds with -1 and C fails with 3: failed is 1 and
        // syncedCount is 5 + 0 = 5.
        var failed = results.Count(result => !result.IsSuccess);
        var syncedCount = results
            .Where(result => result.IsSuccess)
            .Sum(result => Math.Max(0, result.SyncedCount));
        var builder = new System.Text.StringBuilder();
        builder.AppendLine(failed == 0
            ? "Sync to Cloud completed."
            : "Sync to Cloud finished with items that need attention.");
        builder.AppendLine();
        builder.AppendLine($"Synced record count: {syncedCount}");
        builder.AppendLine();
        foreach (var result in results)
        {
            // Every task gets its own line, marked "Done" or "Issue", with its trimmed message
            // when one is present.
            builder.Append(result.IsSuccess ? "Done: " : "Issue: ");
            builder.Append(result.Name);
            if (!string.IsNullOrWhiteSpace(result.Message))
            {
                builder.Append(" - ");
                builder.Append(result.Message.Trim());
            }

            builder.AppendLine();
        }

        // TrimEnd removes the newline added after the last task line.
        return builder.ToString().TrimEnd();
    }
}
