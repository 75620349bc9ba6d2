/*
 * Backs the support dashboard screen. It loads licenses, payment submissions and support payments
 * from LicenseAdminService into bindable collections, and it runs admin actions such as creating
 * licenses, resetting devices, enabling or disabling codes and deleting submissions. Every server
 * action goes through RunAsync, which sets a shared busy flag and drops any new request while one
 * is in progress. After a successful action the affected lists are reloaded. Each reload removes
 * rows whose name LoginSecurityService reports as deleted and puts the previous selection back
 * where it still exists.
 */
using System.IO;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Application.Services;
using Microsoft.Win32;

namespace CyreDor.Application.ViewModels;

public partial class LicenseDashboardViewModel : ObservableObject
{
    /// <summary>
    /// Filled only by LoadLicensesCoreAsync and pruned by ApplyDeletedIdentityFilterToLicenses.
    /// Submission rows are matched against this list, so it must be loaded before submissions are
    /// processed.
    /// </summary>
    public ObservableCollection<ActivationLicenseRow> Licenses { get; } = new();
    public ObservableCollection<PaymentSubmissionRow> PaymentSubmissions { get; } = new();
    /// <summary>
    /// Refilled by LoadSupportPaymentsCoreAsync, sorted newest paid or created first.
    /// </summary>
    public ObservableCollection<PayMongoSupportPaymentRow> SupportPayments { get; } = new();

    /// <summary>
    /// Changing this value also overwrites SelectedEmail through OnSelectedLicenseChanged, so any
    /// unsaved email edit is lost when the selection moves or a reload reassigns it.
    /// </summary>
    [ObservableProperty] private ActivationLicenseRow? selectedLicense;
    [ObservableProperty] private PaymentSubmissionRow? selectedPaymentSubmission;
    [ObservableProperty] private PayMongoSupportPaymentRow? selectedSupportPayment;

    /// <summary>
    /// Trimmed before sending and may be empty. No format check happens here.
    /// </summary>
    [ObservableProperty] private string newActivationCode = string.Empty;
    [ObservableProperty] private string newFirstName = string.Empty;
    [ObservableProperty] private string newLastName = string.Empty;
    [ObservableProperty] private string newMiddleInitial = string.Empty;
    [ObservableProperty] private string newEmail = string.Empty;
    /// <summary>
    /// Editable copy of the selected license's email. SaveSelectedLicenseContactAsync sends this
    /// value, not the license's own Email.
    /// </summary>
    [ObservableProperty] private string selectedEmail = string.Empty;
    /// <summary>
    /// Payment status attached to a manually created license. It defaults to the first entry of
    /// PaymentStatusOptions.
    /// </summary>
    [ObservableProperty] private string selectedPaymentStatus = "paid";
    [ObservableProperty] private string statusMessage = string.Empty;
    /// <summary>
    /// Guard flag owned by RunAsync. While it is true, every command routed through RunAsync
    /// returns without doing anything, and OnUsersChanged skips its background refresh.
    /// </summary>
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private bool isConfigured;
    [ObservableProperty] private string configurationMessage = string.Empty;
    /// <summary>
    /// Ids of submissions this instance created a license for. They keep the row's license-created
    /// flag set across reloads, even when the server has not marked the submission verified and no
    /// matching license is listed.
    /// </summary>
    private readonly HashSet<string> createdLicenseSubmissionIds = new();

    public string PageTitle => "Support Dashboard";
    public string PageSubtitle => "View users who sent support donations through PayMongo.";

    public IReadOnlyList<string> PaymentStatusOptions { get; } = new[]
    {
        "paid",
        "pending",
        "refunded"
    };

    /// <summary>
    /// Reads configuration first so IsConfigured is valid before OnUsersChanged can check it. The
    /// handler stays subscribed to the static event for as long as the event source lives.
    /// </summary>
    public LicenseDashboardViewModel()
    {
        RefreshConfigurationStatus();
        LoginSecurityService.UsersChanged += OnUsersChanged;
    }

    /// <summary>
    /// Called by the generated SelectedLicense setter. A null selection clears the email box.
    /// </summary>
    partial void OnSelectedLicenseChanged(ActivationLicenseRow? value)
    {
        SelectedEmail = value?.Email ?? string.Empty;
    }

    /// <summary>
    /// Prunes deleted identities from the list at once, even when a reload cannot run. It then
    /// starts a background reload only when configured and idle.
    /// </summary>
    private void OnUsersChanged()
    {
        ApplyDeletedIdentityFilterToLicenses();

        if (!IsConfigured || IsBusy)
        {
            return;
        }

        // Runs without being awaited, so the event source is not blocked. Exceptions are swallowed
        // here and never reach the caller.
        _ = Task.Run(async () =>
        {
            try
            {
                await RefreshLicensesAsync();
            }
            catch
            {
                // The visible UI will show any matching load failure when the admin tab is refreshed.
            }
        });
    }

    /// <summary>
    /// Re-read at the start of each load, so edits to the configuration take effect on the next
    /// refresh without restarting.
    /// </summary>
    public void RefreshConfigurationStatus()
    {
        var status = LicenseAdminService.GetStatus();
        IsConfigured = status.IsConfigured;
        ConfigurationMessage = status.IsConfigured
            ? $"Connected to {status.AdminEndpointUrl}"
            : "Add AdminEndpointUrl and AdminApiKey to activation-config.json to enable online license management.";
    }

    /// <summary>
    /// Despite its name, this reloads only the support payment list, through RunAsync.
    /// </summary>
    [RelayCommand]
    public async Task RefreshLicensesAsync()
    {
        await RunAsync(LoadSupportPaymentsCoreAsync);
    }

    /// <summary>
    /// Returns true only when the server reports success. It also returns false when names are
    /// missing or when RunAsync skipped the work because another action was busy.
    /// </summary>
    public async Task<bool> CreatePaidLicenseAsync()
    {
        var activationCode = NewActivationCode.Trim();

        // Only first and last name are checked. Email and the activation code may be blank at this
        // point.
        if (string.IsNullOrWhiteSpace(NewFirstName) || string.IsNullOrWhiteSpace(NewLastName))
        {
            AppMessageBox.Show(
                "First name and last name are required because CyreDor locks the registered name. Middle initial is optional.",
                "License Not Added",
                MessageBoxImage.Warning);
            return false;
        }

        var created = false;

        await RunAsync(async () =>
        {
            var response = await LicenseAdminService.CreateLicenseAsync(
                activationCode,
                NewFirstName,
                NewLastName,
                NewMiddleInitial,
                SelectedPaymentStatus,
                NewEmail);

            ShowResult(response, "License Added");
            // Captured in the closure, because RunAsync returns no value.
            created = response.IsSuccess;

            if (response.IsSuccess)
            {
                // Called directly rather than through RefreshLicensesAsync, since a nested
                // RunAsync would see IsBusy set and do nothing. This also reloads payment
                // submissions.
                await LoadLicensesCoreAsync();
            }
        });

        return created;
    }

    /// <summary>
    /// Works on the current selection, while CreateLicenseFromSubmissionRowAsync takes the row as a
    /// command parameter. The server calls and follow-up steps are the same.
    /// </summary>
    public async Task CreateLicenseFromSelectedSubmissionAsync()
    {
        if (SelectedPaymentSubmission is null)
        {
            AppMessageBox.Show(
                "Select a payment submission first.",
                "No Payment Submission Selected",
                MessageBoxImage.Warning);
            return;
        }

        if (!AppMessageBox.ShowChoice(
                $"Create a paid license for {SelectedPaymentSubmission.FullName} using the submitted buyer details?",
                "Create License From Submission",
                "Create License",
                "Cancel",
                MessageBoxImage.Question))
        {
            return;
        }

        await RunAsync(async () =>
        {
            var response = await LicenseAdminService.CreateLicenseFromSubmissionAsync(SelectedPaymentSubmission, string.Empty);
            ShowResult(response, "License Created");

            if (response.IsSuccess)
            {
                // Recorded before reloading so ApplyMatchingLicenseState keeps the row flagged
                // even if the refreshed data has no verified status or matching license yet.
                createdLicenseSubmissionIds.Add(SelectedPaymentSubmission.Id);
                SelectedPaymentSubmission.IsLicenseCreated = true;
                await LoadLicensesCoreAsync();
                await LoadPaymentSubmissionsCoreAsync();
            }
        });
    }


    /// <summary>
    /// Finds the license by trimmed, case-insensitive first name, last name and middle initial
    /// only; email is not compared. When several licenses share a name, the first in list order is
    /// reset.
    /// </summary>
    [RelayCommand]
    private async Task ResetSubmissionRowDeviceAsync(PaymentSubmissionRow? submission)
    {
        if (submission is null)
        {
            return;
        }

        var matchingLicense = Licenses.FirstOrDefault(license =>
            string.Equals(license.FirstName?.Trim(), submission.FirstName?.Trim(), StringComparison.OrdinalIgnoreCase)
            && string.Equals(license.LastName?.Trim(), submission.LastName?.Trim(), StringComparison.OrdinalIgnoreCase)
            && string.Equals(license.MiddleInitial?.Trim(), submission.MiddleInitial?.Trim(), StringComparison.OrdinalIgnoreCase));

        if (matchingLicense is null)
        {
            AppMessageBox.Show(
                "No matching paid license was found for this submission.",
                "License Not Found",
                MessageBoxImage.Warning);
            return;
        }

        if (!AppMessageBox.ShowChoice(
                $"Reset device for license {matchingLicense.ActivationCode}?",
                "Reset Device",
                "Reset",
                "Cancel",
                MessageBoxImage.Warning))
        {
            return;
        }

        await RunAsync(async () =>
        {
            var response = await LicenseAdminService.ResetLicenseDeviceAsync(matchingLicense);
            ShowResult(response, "License Reset");

            if (response.IsSuccess)
            {
                await LoadLicensesCoreAsync();
            }
        });
    }

    /// <summary>
    /// Command form of creating a license from a submission. The row comes from the command
    /// parameter, so it works without changing SelectedPaymentSubmission.
    /// </summary>
    [RelayCommand]
    private async Task CreateLicenseFromSubmissionRowAsync(PaymentSubmissionRow? submission)
    {
        if (submission is null)
        {
            return;
        }

        if (!AppMessageBox.ShowChoice(
                $"Create a paid license for {submission.FullName} using the submitted buyer details?",
                "Create License From Submission",
                "Create License",
                "Cancel",
                MessageBoxImage.Question))
        {
            return;
        }

        await RunAsync(async () =>
        {
            var response = await LicenseAdminService.CreateLicenseFromSubmissionAsync(submission, string.Empty);
            ShowResult(response, "License Created");

            if (response.IsSuccess)
            {
                createdLicenseSubmissionIds.Add(submission.Id);
                submission.IsLicenseCreated = true;
                await LoadLicensesCoreAsync();
                await LoadPaymentSubmissionsCoreAsync();
            }
        });
    }

    /// <summary>
    /// Deletion only sets the server status to "deleted". The reload then hides the row because
    /// LoadPaymentSubmissionsCoreAsync filters that status out.
    /// </summary>
    [RelayCommand]
    private async Task DeleteSubmissionRowAsync(PaymentSubmissionRow? submission)
    {
        if (submission is null)
        {
            return;
        }

        if (!AppMessageBox.ShowChoice(
                $"Delete submission for {submission.FullName}?",
                "Delete Submission",
                "Delete",
                "Cancel",
                MessageBoxImage.Warning))
        {
            return;
        }

        await RunAsync(async () =>
        {
            var response = await LicenseAdminService.SetPaymentSubmissionStatusAsync(submission, "deleted");
            ShowResult(response, "Submission Deleted");

            if (response.IsSuccess)
            {
                // Runs only after the server accepted the status change, so a failed request
                // leaves local users untouched.
                LoginSecurityService.DeleteUserByIdentity(
                    submission.FirstName,
                    submission.LastName,
                    submission.MiddleInitial);

                // Re-applied locally instead of reloading licenses, so any license whose name is
                // now reported deleted leaves the list without another server call.
                ApplyDeletedIdentityFilterToLicenses();
                await LoadPaymentSubmissionsCoreAsync();
            }
        });
    }

    [RelayCommand]
    private void OpenSubmissionScreenshot(PaymentSubmissionRow? submission)
    {
        OpenSubmissionScreenshotCore(submission);
    }

    public void OpenSubmissionScreenshotForSelection(PaymentSubmissionRow? submission)
    {
        OpenSubmissionScreenshotCore(submission);
    }

    /// <summary>
    /// Writes the decoded screenshot to a temp file named after the submission id and opens it with
    /// the shell's default handler. Opening the same submission again overwrites the earlier file.
    /// </summary>
    private static void OpenSubmissionScreenshotCore(PaymentSubmissionRow? submission)
    {
        if (submission is null)
        {
            AppMessageBox.Show(
                "Select a payment submission first.",
                "No Payment Submission Selected",
                MessageBoxImage.Warning);
            return;
        }

        if (string.IsNullOrWhiteSpace(submission.ScreenshotBase64))
        {
            AppMessageBox.Show(
                "This submission does not include an uploaded screenshot.",
                "No Screenshot",
                MessageBoxImage.Information);
            return;
        }

        try
        {
            var tempFolder = Path.Combine(Path.GetTempPath(), "CyreDor", "PaymentProofs");
            Directory.CreateDirectory(tempFolder);

            // A file-name extension is kept only if the registry marks it as an image. For
            // example, "proof.txt" with MIME type "image/jpeg" becomes ".jpg", and "proof" with
            // "image/webp" becomes ".png".
            var extension = Path.GetExtension(submission.ScreenshotFileName);
            if (string.IsNullOrWhiteSpace(extension) || !IsImageExtension(extension))
            {
                extension = submission.ScreenshotMimeType.Contains("jpeg", StringComparison.OrdinalIgnoreCase)
                    ? ".jpg"
                    : ".png";
            }

            var filePath = Path.Combine(tempFolder, submission.Id + extension);
            // Bad base64 throws here and is reported by the catch below, not passed to the caller.
            File.WriteAllBytes(filePath, Convert.FromBase64String(submission.ScreenshotBase64));

            Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AppMessageBox.Show(
                "Could not open the payment screenshot. Details: " + ex.Message,
                "Screenshot Error",
                MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Looks up the extension key under HKEY_CLASSES_ROOT and checks that its PerceivedType value
    /// is "image". A missing key, a missing value or any registry error gives false.
    /// </summary>
    private static bool IsImageExtension(string extension)
    {
        try
        {
            using var key = Registry.ClassesRoot.OpenSubKey(extension);
            return string.Equals(key?.GetValue("PerceivedType") as string, "image", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Sets the server status to "reviewed". That status ranks above "pending" when duplicate
    /// submissions are merged.
    /// </summary>
    public async Task MarkSelectedSubmissionReviewedAsync()
    {
        if (SelectedPaymentSubmission is null)
        {
            AppMessageBox.Show(
                "Select a payment submission first.",
                "No Payment Submission Selected",
                MessageBoxImage.Warning);
            return;
        }

        await RunAsync(async () =>
        {
            var response = await LicenseAdminService.SetPaymentSubmissionStatusAsync(SelectedPaymentSubmission, "reviewed");
            ShowResult(response, "Submission Updated");

            if (response.IsSuccess)
            {
                await LoadPaymentSubmissionsCoreAsync();
            }
        });
    }

    public async Task ToggleSelectedLicenseStatusAsync()
    {
        if (!EnsureSelectedLicense())
        {
            return;
        }

        // The target state is the inverse of the listed state, so an active license is disabled
        // and an inactive one enabled.
        var targetActiveState = !SelectedLicense!.IsActive;
        var actionText = targetActiveState ? "enable" : "disable";

        if (!AppMessageBox.ShowChoice(
                $"This will {actionText} activation code {SelectedLicense.ActivationCode}.",
                targetActiveState ? "Enable License" : "Disable License",
                targetActiveState ? "Enable" : "Disable",
                "Cancel",
                MessageBoxImage.Warning))
        {
            return;
        }

        await RunAsync(async () =>
        {
            var response = await LicenseAdminService.SetLicenseActiveAsync(SelectedLicense, targetActiveState);
            ShowResult(response, targetActiveState ? "License Enabled" : "License Disabled");

            if (response.IsSuccess)
            {
                await LoadLicensesCoreAsync();
            }
        });
    }

    public async Task ResetSelectedLicenseAsync()
    {
        if (!EnsureSelectedLicense())
        {
            return;
        }

        // The null-forgiving operator is safe because EnsureSelectedLicense returned true just
        // above.
        if (!AppMessageBox.ShowChoice(
                $"This will remove the device lock for {SelectedLicense!.ActivationCode}. The same code can activate a new device again.",
                "Reset License Device",
                "Reset",
                "Cancel",
                MessageBoxImage.Warning))
        {
            return;
        }

        await RunAsync(async () =>
        {
            var response = await LicenseAdminService.ResetLicenseDeviceAsync(SelectedLicense);
            ShowResult(response, "License Reset");

            if (response.IsSuccess)
            {
                await LoadLicensesCoreAsync();
            }
        });
    }

    /// <summary>
    /// Sends SelectedEmail for the selected license and returns whether the server accepted it. It
    /// also returns false when nothing is selected or another action is running.
    /// </summary>
    public async Task<bool> SaveSelectedLicenseContactAsync()
    {
        if (!EnsureSelectedLicense())
        {
            return false;
        }

        var saved = false;

        await RunAsync(async () =>
        {
            var response = await LicenseAdminService.UpdateLicenseContactAsync(SelectedLicense!, SelectedEmail);
            ShowResult(response, "Contact Updated");
            saved = response.IsSuccess;

            if (response.IsSuccess)
            {
                await LoadLicensesCoreAsync();
            }
        });

        return saved;
    }

    /// <summary>
    /// Returns the server's resend text so the caller can show or copy it. The result is empty when
    /// nothing is selected or RunAsync skipped the work. The dialog title shows whether an email
    /// was actually sent.
    /// </summary>
    public async Task<string> SendSelectedLicenseActivationAsync()
    {
        if (!EnsureSelectedLicense())
        {
            return string.Empty;
        }

        var resendText = string.Empty;

        await RunAsync(async () =>
        {
            var response = await LicenseAdminService.ResendLicenseAsync(SelectedLicense!, true);
            ShowResult(response, response.EmailSent ? "Activation Sent" : "Activation Code Ready");
            resendText = response.ResendText;
        });

        return resendText;
    }

    /// <summary>
    /// Shared precondition for the selected-license actions. It shows a warning and returns false
    /// when nothing is selected.
    /// </summary>
    private bool EnsureSelectedLicense()
    {
        if (SelectedLicense is not null)
        {
            return true;
        }

        AppMessageBox.Show(
            "Select a license first.",
            "No License Selected",
            MessageBoxImage.Warning);

        return false;
    }

    private async Task LoadLicensesCoreAsync()
    {
        RefreshConfigurationStatus();
        // On failure the current list is left unchanged and submissions are not reloaded.
        var response = await LicenseAdminService.ListLicensesAsync();

        if (!response.IsSuccess)
        {
            ShowResult(response, "Support Dashboard");
            return;
        }

        // Sync first so the local Users list is built from the cloud activation-code records,
        // then remove every license whose name is already in Deleted Identities.
        LoginSecurityService.SyncVerifiedUsersFromLicenses(response.Licenses);

        // Captured before Clear, because clearing does not reset SelectedLicense. The id is used
        // to reselect the same license afterwards, or the first one if it is gone.
        var selectedId = SelectedLicense?.Id;
        Licenses.Clear();

        foreach (var license in response.Licenses)
        {
            if (LoginSecurityService.IsIdentityDeleted(
                    license.FirstName,
                    license.LastName,
                    license.MiddleInitial))
            {
                continue;
            }

            Licenses.Add(license);
        }

        SelectedLicense = Licenses.FirstOrDefault(license => license.Id == selectedId) ?? Licenses.FirstOrDefault();

        // Submissions are loaded after the license list is rebuilt, because their license-created
        // and device columns come from matching against Licenses. The status line then counts
        // payment requests, not licenses.
        await LoadPaymentSubmissionsCoreAsync();
        StatusMessage = $"Loaded {PaymentSubmissions.Count} payment request{(PaymentSubmissions.Count == 1 ? string.Empty : "s")}.";
    }

    /// <summary>
    /// Only this loader and RefreshLicensesAsync update SupportPayments. License and submission
    /// actions never reload it.
    /// </summary>
    private async Task LoadSupportPaymentsCoreAsync()
    {
        RefreshConfigurationStatus();
        var response = await LicenseAdminService.ListSupportPaymentsAsync();

        if (!response.IsSuccess)
        {
            // A failure whose message contains "Select a license first" is treated as the server
            // not yet offering the support-payment listing. The list is cleared and a deployment
            // hint is shown instead of an error dialog.
            if (response.Message.Contains("Select a license first", StringComparison.OrdinalIgnoreCase))
            {
                SupportPayments.Clear();
                SelectedSupportPayment = null;
                StatusMessage = "PayMongo Support is ready in the app. Deploy the updated cyredor-admin-licenses function to load support payments.";
                return;
            }

            ShowResult(response, "Support Dashboard");
            return;
        }

        var selectedId = SelectedSupportPayment?.PaymentId ?? string.Empty;
        SupportPayments.Clear();

        // Sorted by paid time, falling back to creation time. Rows with neither use
        // DateTime.MinValue and therefore sort last.
        foreach (var payment in response.SupportPayments.OrderByDescending(payment => payment.PaidAt ?? payment.CreatedAt ?? DateTime.MinValue))
        {
            SupportPayments.Add(payment);
        }

        // Restores the previous selection by case-insensitive payment id, otherwise selects the
        // newest payment.
        SelectedSupportPayment = SupportPayments.FirstOrDefault(payment =>
            string.Equals(payment.PaymentId, selectedId, StringComparison.OrdinalIgnoreCase))
            ?? SupportPayments.FirstOrDefault();

        StatusMessage = $"Loaded {SupportPayments.Count} PayMongo support payment{(SupportPayments.Count == 1 ? string.Empty : "s")}.";
    }

    /// <summary>
    /// Walks backwards so RemoveAt does not shift rows that have not been checked yet.
    /// </summary>
    private void ApplyDeletedIdentityFilterToLicenses()
    {
        var selectedId = SelectedLicense?.Id;

        for (var index = Licenses.Count - 1; index >= 0; index--)
        {
            var license = Licenses[index];

            if (LoginSecurityService.IsIdentityDeleted(
                    license.FirstName,
                    license.LastName,
                    license.MiddleInitial))
            {
                Licenses.RemoveAt(index);
            }
        }

        SelectedLicense = Licenses.FirstOrDefault(license => license.Id == selectedId) ?? Licenses.FirstOrDefault();
    }

    /// <summary>
    /// Steps, in order: drop rows with status "deleted", drop deleted identities, group rows that
    /// share BuildPaymentSubmissionKey, merge each group into one row, sort newest first, then set
    /// license state on each row. A failure leaves the list as it was.
    /// </summary>
    private async Task LoadPaymentSubmissionsCoreAsync()
    {
        var response = await LicenseAdminService.ListPaymentSubmissionsAsync();

        if (!response.IsSuccess)
        {
            ShowResult(response, "Payment Submissions");
            return;
        }

        var selectedId = SelectedPaymentSubmission?.Id;
        var selectedKey = SelectedPaymentSubmission is null ? string.Empty : BuildPaymentSubmissionKey(SelectedPaymentSubmission);
        PaymentSubmissions.Clear();

        foreach (var submission in response.PaymentSubmissions
                     .Where(submission => !string.Equals(submission.Status?.Trim(), "deleted", StringComparison.OrdinalIgnoreCase))
                     .Where(submission => !LoginSecurityService.IsIdentityDeleted(
                         submission.FirstName,
                         submission.LastName,
                         submission.MiddleInitial))
                     .GroupBy(BuildPaymentSubmissionKey)
                     .Select(MergePaymentSubmissionDuplicates)
                     .OrderByDescending(GetPaymentSubmissionSortTime))
        {
            ApplyMatchingLicenseState(submission);
            PaymentSubmissions.Add(submission);
        }

        // Reselects by id first. Merging may keep a different row as the group's primary, so it
        // then falls back to the same duplicate key and finally to the first row.
        SelectedPaymentSubmission = PaymentSubmissions.FirstOrDefault(submission => submission.Id == selectedId)
            ?? PaymentSubmissions.FirstOrDefault(submission => BuildPaymentSubmissionKey(submission) == selectedKey)
            ?? PaymentSubmissions.FirstOrDefault();
    }

    /// <summary>
    /// Marks a row as having a license if this instance created one for it, if its status is
    /// "verified" or if a matching license exists. The device column is filled only from a matching
    /// license.
    /// </summary>
    private void ApplyMatchingLicenseState(PaymentSubmissionRow submission)
    {
        var matchingLicense = FindMatchingLicense(submission);
        submission.IsLicenseCreated = createdLicenseSubmissionIds.Contains(submission.Id)
                                      || string.Equals(submission.Status?.Trim(), "verified", StringComparison.OrdinalIgnoreCase)
                                      || matchingLicense != null;
        submission.Device = matchingLicense?.DeviceStatusText ?? string.Empty;
    }

    /// <summary>
    /// Names must match after trimming, ignoring case. Email is compared only when both sides have
    /// one. For example, a submission with no email matches a license with the same name whatever
    /// the license's email is.
    /// </summary>
    private ActivationLicenseRow? FindMatchingLicense(PaymentSubmissionRow submission)
    {
        return Licenses.FirstOrDefault(license =>
            string.Equals(license.FirstName?.Trim(), submission.FirstName?.Trim(), StringComparison.OrdinalIgnoreCase)
            && string.Equals(license.LastName?.Trim(), submission.LastName?.Trim(), StringComparison.OrdinalIgnoreCase)
            && string.Equals(license.MiddleInitial?.Trim(), submission.MiddleInitial?.Trim(), StringComparison.OrdinalIgnoreCase)
            && (string.IsNullOrWhiteSpace(submission.Email)
                || string.IsNullOrWhiteSpace(license.Email)
                || string.Equals(license.Email.Trim(), submission.Email.Trim(), StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// The group comes from GroupBy, so it has at least one row and ordered[0] exists. The primary
    /// row is the highest status, then the most complete, then the most recent. Blank text fields
    /// on the primary are filled from the remaining rows in that same order. The primary instance
    /// is changed in place and returned.
    /// </summary>
    private static PaymentSubmissionRow MergePaymentSubmissionDuplicates(IGrouping<string, PaymentSubmissionRow> group)
    {
        var ordered = group
            .OrderByDescending(GetPaymentSubmissionStatusRank)
            .ThenByDescending(GetPaymentSubmissionCompletenessScore)
            .ThenByDescending(GetPaymentSubmissionSortTime)
            .ToList();

        var primary = ordered[0];

        foreach (var duplicate in ordered.Skip(1))
        {
            primary.FirstName = PickText(primary.FirstName, duplicate.FirstName);
            primary.LastName = PickText(primary.LastName, duplicate.LastName);
            primary.MiddleInitial = PickText(primary.MiddleInitial, duplicate.MiddleInitial);
            primary.Email = PickText(primary.Email, duplicate.Email);
            primary.PaymentMethod = PickText(primary.PaymentMethod, duplicate.PaymentMethod);
            primary.ProofMethod = PickText(primary.ProofMethod, duplicate.ProofMethod);
            primary.ReferenceNumber = PickText(primary.ReferenceNumber, duplicate.ReferenceNumber);
            primary.ReferralCode = PickText(primary.ReferralCode, duplicate.ReferralCode);
            primary.ScreenshotFileName = PickText(primary.ScreenshotFileName, duplicate.ScreenshotFileName);
            primary.ScreenshotMimeType = PickText(primary.ScreenshotMimeType, duplicate.ScreenshotMimeType);
            primary.ScreenshotBase64 = PickText(primary.ScreenshotBase64, duplicate.ScreenshotBase64);
            // Keeps whichever status ranks higher. On a tie the primary's status stays.
            primary.Status = PickStatus(primary.Status, duplicate.Status);
            primary.SubmittedAtLocal ??= duplicate.SubmittedAtLocal;
            primary.CreatedAt ??= duplicate.CreatedAt;
            primary.ReviewedAt ??= duplicate.ReviewedAt;
            primary.IsLicenseCreated = primary.IsLicenseCreated || duplicate.IsLicenseCreated;
        }

        return primary;
    }

    private static string BuildPaymentSubmissionKey(PaymentSubmissionRow submission)
    {
        return string.Join(
            '|',
            NormalizeForKey(submission.FirstName),
            NormalizeForKey(submission.LastName),
            NormalizeForKey(submission.MiddleInitial),
            NormalizeForKey(submission.Email),
            NormalizeForKey(submission.PaymentMethod),
            NormalizeForKey(submission.ProofMethod));
    }

    /// <summary>
    /// Weights the filled fields: email 3, reference 2, screenshot name 2, screenshot data 4,
    /// referral 1, for a maximum of 12. A row with only email and reference scores 5 and outranks a
    /// row with only screenshot data, which scores 4.
    /// </summary>
    private static int GetPaymentSubmissionCompletenessScore(PaymentSubmissionRow submission)
    {
        return 0
               + (string.IsNullOrWhiteSpace(submission.Email) ? 0 : 3)
               + (string.IsNullOrWhiteSpace(submission.ReferenceNumber) ? 0 : 2)
               + (string.IsNullOrWhiteSpace(submission.ScreenshotFileName) ? 0 : 2)
               + (string.IsNullOrWhiteSpace(submission.ScreenshotBase64) ? 0 : 4)
               + (string.IsNullOrWhiteSpace(submission.ReferralCode) ? 0 : 1);
    }

    /// <summary>
    /// Same ranking as GetStatusRank. An unknown status such as "refunded" ranks 1, above blank but
    /// below "pending".
    /// </summary>
    private static int GetPaymentSubmissionStatusRank(PaymentSubmissionRow submission)
    {
        return submission.Status?.Trim().ToLowerInvariant() switch
        {
            "verified" => 4,
            "reviewed" => 3,
            "pending" => 2,
            "" or null => 0,
            _ => 1
        };
    }

    /// <summary>
    /// Prefers the review time, then the local submission time, then the creation time, converted
    /// to local time. A row with none of these gets DateTime.MinValue and sorts last when ordering
    /// newest first.
    /// </summary>
    private static DateTime GetPaymentSubmissionSortTime(PaymentSubmissionRow submission)
    {
        return (submission.ReviewedAt ?? submission.SubmittedAtLocal ?? submission.CreatedAt)?.ToLocalTime()
               ?? DateTime.MinValue;
    }

    /// <summary>
    /// Returns the candidate whenever the current value is blank, even if the candidate is blank or
    /// null too.
    /// </summary>
    private static string PickText(string? current, string? candidate)
    {
        return string.IsNullOrWhiteSpace(current) ? candidate : current;
    }

    /// <summary>
    /// Replaces the status only when the candidate ranks strictly higher. For example, "pending"
    /// (2) against "Reviewed" (3) gives "Reviewed", and "pending" against "pending" keeps the
    /// current value.
    /// </summary>
    private static string PickStatus(string? current, string? candidate)
    {
        return GetStatusRank(candidate) > GetStatusRank(current) ? candidate : current;
    }

    private static int GetStatusRank(string? status)
    {
        return status?.Trim().ToLowerInvariant() switch
        {
            "verified" => 4,
            "reviewed" => 3,
            "pending" => 2,
            "" or null => 0,
            _ => 1
        };
    }

    private static string NormalizeForKey(string? value)
    {
        return (value ?? string.Empty).Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Not reentrant: a call made while IsBusy is true returns at once, without a message and
    /// without running the action. The finally block clears IsBusy even if the action throws, but
    /// the exception still reaches the caller.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        if (IsBusy)
        {
            return;
        }

        try
        {
            IsBusy = true;
            StatusMessage = "Working...";
            await action();
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Uses a generic message when the server sent none. A failure always uses the dashboard title
    /// and a warning icon, whatever success title was passed.
    /// </summary>
    private static void ShowResult(LicenseAdminResponse response, string successTitle)
    {
        var message = string.IsNullOrWhiteSpace(response.Message)
            ? response.IsSuccess ? "Request completed." : "Request failed."
            : response.Message;

        AppMessageBox.Show(
            message,
            response.IsSuccess ? successTitle : "Support Dashboard",
            response.IsSuccess ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }
}
