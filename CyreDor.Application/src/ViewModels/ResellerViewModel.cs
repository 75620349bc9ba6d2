/*
 * Backs the reseller page. It loads a referral report from OnlineActivationService, copies its
 * figures into bindable properties, and keeps a filtered, sorted copy of the referral rows for
 * display. RefreshResellerAsync and SubmitPayoutAsync both pass a successful report through
 * ApplyReport, which rebuilds Referrals and then DisplayedReferrals through ApplySearchAndSort
 * while trying to keep the same row selected. Changing SearchText or SelectedSortOption reruns
 * only the filter and sort over the rows already loaded. A payout takes two steps: RequestPayout
 * checks registration and balance and opens the popup, then SubmitPayoutAsync normalizes and
 * validates the entry, asks for confirmation and sends the request.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Application.Services;
using System.Windows;

namespace CyreDor.Application.ViewModels;

public partial class ResellerViewModel : ObservableObject
{
    /// <summary>
    /// These labels serve as the entries shown in SortOptions and as the cases matched in SortRows,
    /// so editing one changes both the visible text and which ordering is picked; an unmatched
    /// value falls through to newest-first.
    /// </summary>
    private const string SortNewestRegistration = "Newest Registration";
    private const string SortOldestRegistration = "Oldest Registration";
    private const string SortPremiumFirst = "Premium First";
    private const string SortFreeFirst = "Free First";
    private const string SortHighestCommission = "Highest Commission";
    private const string SortNameAscending = "Name (A-Z)";

    public string PageTitle => "Reseller";
    /// <summary>
    /// The "-" placeholder stands for "no code yet", and CopyReferralLink tests for it explicitly;
    /// OnReferralCodeChanged raises the change notification for this computed property.
    /// </summary>
    public string ReferralLink => string.IsNullOrWhiteSpace(ReferralCode)
        ? "-"
        : $"https://downloads.example/?ref={ReferralCode}";

    /// <summary>
    /// Because this is computed, ApplySearchAndSort raises its change after every rebuild. Example:
    /// 10 loaded rows and a search matching 3 gives "Showing 3 of 10 referred users".
    /// </summary>
    public string SummaryText => string.IsNullOrWhiteSpace(SearchText)
        ? $"Loaded referred users: {Referrals.Count}"
        : $"Showing {DisplayedReferrals.Count} of {Referrals.Count} referred users";

    /// <summary>
    /// Referrals holds every row of the last applied report; DisplayedReferrals is only ever
    /// rebuilt from it, so edits made directly to DisplayedReferrals are lost on the next search,
    /// sort or report.
    /// </summary>
    public ObservableCollection<ResellerReferralRow> Referrals { get; } = new();
    public ObservableCollection<ResellerReferralRow> DisplayedReferrals { get; } = new();
    /// <summary>
    /// The order here is the order the user sees, which differs from the order the constants are
    /// declared in; the default selection is newest registration.
    /// </summary>
    public IReadOnlyList<string> SortOptions { get; } = new[]
    {
        SortNewestRegistration,
        SortPremiumFirst,
        SortHighestCommission,
        SortFreeFirst,
        SortOldestRegistration,
        SortNameAscending
    };

    [ObservableProperty]
    private ResellerReferralRow? selectedReferral;

    [ObservableProperty]
    private string searchText = string.Empty;

    [ObservableProperty]
    private string selectedSortOption = SortNewestRegistration;

    [ObservableProperty]
    private string referralCode = string.Empty;

    [ObservableProperty]
    private int referralCredits;

    [ObservableProperty]
    private int totalInstalls;

    [ObservableProperty]
    private int premiumAccounts;

    [ObservableProperty]
    private int freeAccounts;

    [ObservableProperty]
    private string premiumPriceText = "PHP 499.00";

    [ObservableProperty]
    private string commissionRateText = "PHP 100.00";

    [ObservableProperty]
    private string totalCommissionText = "PHP 0.00";

    [ObservableProperty]
    private string withdrawableCommissionText = "PHP 0.00";

    [ObservableProperty]
    private string pendingCommissionText = "PHP 0.00";

    [ObservableProperty]
    private string requestedCommissionText = "PHP 0.00";

    [ObservableProperty]
    private string paidCommissionText = "PHP 0.00";

    [ObservableProperty]
    private string nextPayoutAvailableText = "-";

    /// <summary>
    /// ApplyReport falls back to 7 whenever the report gives zero or a negative delay.
    /// </summary>
    [ObservableProperty]
    private int payoutDelayDays = 7;

    [ObservableProperty]
    private string statusMessage = string.Empty;

    /// <summary>
    /// This numeric balance, not its display text, is what RequestPayout and CanSubmitPayout
    /// compare against zero; each change re-queries both payout commands.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RequestPayoutCommand))]
    [NotifyCanExecuteChangedFor(nameof(SubmitPayoutCommand))]
    private decimal withdrawableCommissionCentavos;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RequestPayoutCommand))]
    [NotifyCanExecuteChangedFor(nameof(SubmitPayoutCommand))]
    private bool isBusy;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RequestPayoutCommand))]
    [NotifyCanExecuteChangedFor(nameof(SubmitPayoutCommand))]
    private bool isConfigured;

    [ObservableProperty]
    private string configurationMessage = string.Empty;

    [ObservableProperty]
    private bool isPayoutPopupOpen;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SubmitPayoutCommand))]
    private string payoutGcashAccountName = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SubmitPayoutCommand))]
    private string payoutGcashAccountNumber = string.Empty;

    [ObservableProperty]
    private string payoutValidationMessage = string.Empty;

    /// <summary>
    /// Only configuration status and the locally held referral code and credits are read here,
    /// synchronously; the full report and rows stay empty until RefreshResellerAsync runs.
    /// </summary>
    public ResellerViewModel()
    {
        RefreshConfigurationStatus();
        var snapshot = OnlineActivationService.GetReferralCreditSnapshot();
        ReferralCode = snapshot.ReferralCode;
        ReferralCredits = snapshot.ReferralCredits;
    }

    public void RefreshConfigurationStatus()
    {
        var config = OnlineActivationService.GetPaymentConfig();
        // Configuration depends solely on the verify endpoint URL being non-blank, and setting
        // IsConfigured re-evaluates both payout commands.
        IsConfigured = !string.IsNullOrWhiteSpace(config.PremiumPaymentVerifyEndpointUrl);
        ConfigurationMessage = IsConfigured
            ? "Connected to Premium reseller tracking."
            : "Add PremiumPaymentVerifyEndpointUrl to activation-config.json to load reseller records.";
    }

    [RelayCommand]
    public async Task RefreshResellerAsync()
    {
        // Registration is checked before the busy flag, so an unregistered user gets this status
        // even while another load is running.
        if (!ResellerRegistrationService.HasAcceptedCurrentRules())
        {
            StatusMessage = "Complete reseller registration to load reseller records.";
            return;
        }

        // A second refresh during a load or payout submit returns without any message.
        if (IsBusy)
        {
            return;
        }

        try
        {
            IsBusy = true;
            StatusMessage = "Loading reseller records...";
            // Configuration is re-read on each refresh, so a changed config file takes effect
            // without recreating the view model.
            RefreshConfigurationStatus();
            // The acceptance sync is awaited before the report is fetched, and its result is not
            // inspected here.
            await ResellerRegistrationService.TrySyncCurrentUserAcceptanceAsync();

            var report = await OnlineActivationService.RefreshResellerReferralReportAsync();
            // On failure the previously applied figures and rows stay on screen; only the status
            // text changes.
            if (!report.IsSuccess)
            {
                AppMessageBox.Show(
                    string.IsNullOrWhiteSpace(report.Message) ? "Could not load reseller records." : report.Message,
                    "Reseller",
                    MessageBoxImage.Warning);
                StatusMessage = "Reseller records were not loaded.";
                return;
            }

            ApplyReport(report);
            StatusMessage = report.Message;
        }
        finally
        {
            // The finally block clears IsBusy even when a service call throws, so the payout
            // commands re-enable; the exception itself still propagates to the caller.
            IsBusy = false;
        }
    }

    /// <summary>
    /// The balance is not part of this check, so the button stays enabled at zero balance and
    /// RequestPayout explains why nothing happens.
    /// </summary>
    public bool CanRequestPayout => !IsBusy && IsConfigured;

    [RelayCommand(CanExecute = nameof(CanRequestPayout))]
    private void RequestPayout()
    {
        if (!ResellerRegistrationService.HasAcceptedCurrentRules())
        {
            AppMessageBox.Show(
                "Please complete reseller registration before requesting a payout.",
                "Reseller Registration Required",
                MessageBoxImage.Warning);
            StatusMessage = "Reseller registration is required before requesting a payout.";
            return;
        }

        if (WithdrawableCommissionCentavos <= 0)
        {
            AppMessageBox.Show(
                "No payout balance is available yet. Pending commission moves to Available Balance on " + NextPayoutAvailableText + ".",
                "No Payout Balance",
                MessageBoxImage.Information);
            return;
        }

        // The fields are blanked on every open so earlier entries are not reused; with both blank,
        // SubmitPayoutCommand stays disabled until the user fills them.
        PayoutGcashAccountName = string.Empty;
        PayoutGcashAccountNumber = string.Empty;
        PayoutValidationMessage = string.Empty;
        IsPayoutPopupOpen = true;
        StatusMessage = "Preparing payout request for " + WithdrawableCommissionText + ".";
    }

    [RelayCommand]
    private void ClosePayoutPopup()
    {
        // The entered name and number are left in place here; RequestPayout is what clears them on
        // the next open.
        IsPayoutPopupOpen = false;
        PayoutValidationMessage = string.Empty;
    }

    private void ClearPayoutValidation()
    {
        // Assigning only when a message is showing avoids a change notification on every keystroke
        // in the payout fields.
        if (!string.IsNullOrEmpty(PayoutValidationMessage))
        {
            PayoutValidationMessage = string.Empty;
        }
    }

    /// <summary>
    /// Only non-blank fields are required for the command; digit count and prefix are checked
    /// inside SubmitPayoutAsync so the user gets a message instead of a silently disabled button.
    /// </summary>
    public bool CanSubmitPayout => !IsBusy
        && IsConfigured
        && WithdrawableCommissionCentavos > 0
        && !string.IsNullOrWhiteSpace(PayoutGcashAccountName)
        && !string.IsNullOrWhiteSpace(PayoutGcashAccountNumber);

    [RelayCommand(CanExecute = nameof(CanSubmitPayout))]
    private async Task SubmitPayoutAsync()
    {
        // Whitespace is collapsed and digits extracted before validation. Example: name "A  B "
        // becomes "A B", and number "09 12 345 6789" becomes "09123456789", which passes the
        // 11-digit, "09" check.
        var accountName = NormalizePayoutAccountName(PayoutGcashAccountName);
        var gcashNumber = NormalizeGcashNumber(PayoutGcashAccountNumber);
        if (string.IsNullOrWhiteSpace(accountName))
        {
            PayoutValidationMessage = "Enter the GCash account name.";
            return;
        }

        if (!IsValidGcashNumber(gcashNumber))
        {
            PayoutValidationMessage = "Enter an 11-digit GCash number starting with 09.";
            return;
        }

        // The confirmation shows the masked number; choosing Cancel sends nothing and leaves the
        // popup open with its entries.
        if (!AppMessageBox.ShowChoice(
                $"Request payout of {WithdrawableCommissionText} to {accountName}'s GCash account ({MaskGcashNumber(gcashNumber)})?",
                "Request Payout",
                "Request Payout",
                "Cancel",
                MessageBoxImage.Information))
        {
            return;
        }

        // No busy early return is needed here because CanSubmitPayout is false while IsBusy is
        // set, which disables the command.
        try
        {
            IsBusy = true;
            StatusMessage = "Submitting payout request...";
            var report = await OnlineActivationService.RequestResellerPayoutAsync(accountName, gcashNumber);
            if (!report.IsSuccess)
            {
                AppMessageBox.Show(
                    string.IsNullOrWhiteSpace(report.Message) ? "Reseller payout could not be requested." : report.Message,
                    "Request Payout",
                    MessageBoxImage.Warning);
                StatusMessage = "Payout request was not submitted.";
                return;
            }

            // The returned report is applied before the popup closes, so balances and rows on
            // screen reflect the submitted request.
            ApplyReport(report);
            IsPayoutPopupOpen = false;
            PayoutValidationMessage = string.Empty;
            AppMessageBox.Show(report.Message, "Request Payout", MessageBoxImage.Information);
            StatusMessage = report.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void CopyReferralLink()
    {
        if (!ResellerRegistrationService.HasAcceptedCurrentRules())
        {
            AppMessageBox.Show(
                "Please complete reseller registration before copying your referral message.",
                "Reseller Registration Required",
                MessageBoxImage.Warning);
            StatusMessage = "Reseller registration is required before copying the referral message.";
            return;
        }

        // The blank test and the "-" test both mean no referral code has been set yet.
        if (string.IsNullOrWhiteSpace(ReferralLink) || ReferralLink == "-")
        {
            AppMessageBox.Show("No referral link is available yet.", "No Referral Link", MessageBoxImage.Information);
            return;
        }

        // The lines are joined with the platform newline, and the empty entries produce blank
        // lines between the paragraphs of the copied message.
        var newLine = Environment.NewLine;
        var referralMessage = string.Join(
            newLine,
            "Magandang araw! 😊 Subukan ang CyreDor, isang all-in-one application na makakatulong sa mga guro sa mas mabilis at organisadong pag-manage ng kanilang klase at records.",
            string.Empty,
            "I-download at i-install ang CyreDor gamit ang link na ito:",
            ReferralLink,
            string.Empty,
            "Salamat, at sana makatulong ang CyreDor sa inyong araw-araw na gawain! 💚");

        Clipboard.SetText(referralMessage);
        AppMessageBox.Show("Reseller referral message copied.", "Copy Referral Link", MessageBoxImage.Information);
        StatusMessage = "Referral message copied.";
    }

    /// <summary>
    /// These are the hooks generated for the [ObservableProperty] fields: each search keystroke or
    /// sort choice rebuilds DisplayedReferrals, and typing in either payout field clears a shown
    /// validation message.
    /// </summary>
    partial void OnSearchTextChanged(string value) => ApplySearchAndSort();

    partial void OnSelectedSortOptionChanged(string value) => ApplySearchAndSort();

    partial void OnReferralCodeChanged(string value) => OnPropertyChanged(nameof(ReferralLink));

    partial void OnPayoutGcashAccountNameChanged(string value) => ClearPayoutValidation();

    partial void OnPayoutGcashAccountNumberChanged(string value) => ClearPayoutValidation();

    private void ApplyReport(ResellerReferralReport report)
    {
        ReferralCode = report.ReferralCode;
        ReferralCredits = report.ReferralCredits;
        PremiumPriceText = report.PremiumPriceText;
        CommissionRateText = report.CommissionPerPremiumText;
        TotalCommissionText = report.TotalCommissionText;
        WithdrawableCommissionCentavos = report.WithdrawableCommissionCentavos;
        WithdrawableCommissionText = report.WithdrawableCommissionText;
        PendingCommissionText = report.PendingCommissionText;
        RequestedCommissionText = report.RequestedCommissionText;
        PaidCommissionText = report.PaidCommissionText;
        NextPayoutAvailableText = report.NextPayoutAvailableText;
        PayoutDelayDays = report.PayoutDelayDays > 0 ? report.PayoutDelayDays : 7;
        TotalInstalls = report.TotalInstalls;
        PremiumAccounts = report.PremiumAccounts;
        FreeAccounts = report.FreeAccounts;
        // The selected ID is captured before the lists are cleared and passed explicitly, so
        // restoring the selection does not depend on SelectedReferral still holding the old row
        // during the rebuild.
        var previousSelectedId = SelectedReferral?.Id;
        Referrals.Clear();
        foreach (var row in report.Referrals)
        {
            Referrals.Add(row);
        }

        ApplySearchAndSort(previousSelectedId);
    }

    private void ApplySearchAndSort(string? preferredId = null)
    {
        // Selection rule: keep the row whose Id matches the preferred or current ID, ignoring
        // case; if it was filtered out, select the first displayed row; with no rows,
        // SelectedReferral becomes null.
        var selectedId = preferredId ?? SelectedReferral?.Id;
        var query = (SearchText ?? string.Empty).Trim();
        // A blank query skips MatchesSearch entirely and shows every loaded row.
        var filtered = string.IsNullOrWhiteSpace(query)
            ? Referrals
            : Referrals.Where(row => MatchesSearch(row, query));

        // The query is evaluated once into a list before DisplayedReferrals is cleared and
        // refilled.
        var sorted = SortRows(filtered, SelectedSortOption).ToList();

        DisplayedReferrals.Clear();
        foreach (var row in sorted)
        {
            DisplayedReferrals.Add(row);
        }

        SelectedReferral = DisplayedReferrals.FirstOrDefault(row => string.Equals(row.Id, selectedId, StringComparison.OrdinalIgnoreCase))
            ?? DisplayedReferrals.FirstOrDefault();
        OnPropertyChanged(nameof(SummaryText));
    }

    private static IEnumerable<ResellerReferralRow> SortRows(IEnumerable<ResellerReferralRow> rows, string sortOption)
    {
        // Every ordering ends with a tie-breaker, usually name in current-culture,
        // case-insensitive order. Missing dates fall back to DateTime.MinValue in descending
        // sorts, so undated rows sink to the bottom; the oldest-first sort uses a 0/1 key so
        // undated rows also come last rather than first. Premium-first orders true before false,
        // then by paid date, falling back to registration date.
        return sortOption switch
        {
            SortOldestRegistration => rows
                .OrderBy(row => row.RegistrationDate.HasValue ? 0 : 1)
                .ThenBy(row => row.RegistrationDate ?? DateTime.MaxValue)
                .ThenBy(row => row.FullName, StringComparer.CurrentCultureIgnoreCase),
            SortPremiumFirst => rows
                .OrderByDescending(row => row.IsPremiumAccount)
                .ThenByDescending(row => row.PremiumPaidAt ?? row.RegistrationDate ?? DateTime.MinValue)
                .ThenBy(row => row.FullName, StringComparer.CurrentCultureIgnoreCase),
            SortFreeFirst => rows
                .OrderBy(row => row.IsPremiumAccount)
                .ThenByDescending(row => row.RegistrationDate ?? DateTime.MinValue)
                .ThenBy(row => row.FullName, StringComparer.CurrentCultureIgnoreCase),
            SortHighestCommission => rows
                .OrderByDescending(row => row.CommissionAmountCentavos)
                .ThenByDescending(row => row.PremiumPaidAt ?? row.RegistrationDate ?? DateTime.MinValue)
                .ThenBy(row => row.FullName, StringComparer.CurrentCultureIgnoreCase),
            SortNameAscending => rows
                .OrderBy(row => row.FullName, StringComparer.CurrentCultureIgnoreCase)
                .ThenByDescending(row => row.RegistrationDate ?? DateTime.MinValue),
            _ => rows
                .OrderByDescending(row => row.RegistrationDate ?? DateTime.MinValue)
                .ThenBy(row => row.FullName, StringComparer.CurrentCultureIgnoreCase)
        };
    }

    private static bool MatchesSearch(ResellerReferralRow row, string query)
    {
        // Every space-separated token must match, but each token may match a different field.
        // Example: "premium pending" matches a row whose status text contains "premium" and whose
        // commission status contains "pending". Only spaces split tokens.
        var tokens = query.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return tokens.Length == 0 || tokens.All(token => ContainsToken(row, token));
    }

    private static bool ContainsToken(ResellerReferralRow row, string token)
    {
        return Contains(row.FullName, token)
            || Contains(row.AccountStatusText, token)
            || Contains(row.RegistrationDateText, token)
            || Contains(row.PremiumPaidAtText, token)
            || Contains(row.PremiumAmountText, token)
            || Contains(row.CommissionText, token)
            || Contains(row.CommissionStatusText, token)
            || Contains(row.CommissionAvailableAtText, token)
            || Contains(row.PremiumPaymentReferenceText, token);
    }

    private static bool Contains(string? value, string token)
    {
        // Matching is a culture-aware, case-insensitive substring test; a null or blank field
        // never matches.
        return !string.IsNullOrWhiteSpace(value)
            && value.Contains(token, StringComparison.CurrentCultureIgnoreCase);
    }

    private static string NormalizePayoutAccountName(string? value)
    {
        return string.Join(
            " ",
            (value ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }

    private static string NormalizeGcashNumber(string? value)
    {
        // Only digits survive, so spaces, dashes and a leading "+" are dropped; "+639..." becomes
        // "639...", which then fails the "09" prefix check.
        return new string((value ?? string.Empty).Where(char.IsDigit).ToArray());
    }

    private static bool IsValidGcashNumber(string value)
    {
        // The input is normalized again here, so raw user text is accepted as well as an already
        // normalized number.
        var normalized = NormalizeGcashNumber(value);
        return normalized.Length == 11
            && normalized.StartsWith("09", StringComparison.Ordinal);
    }

    private static string MaskGcashNumber(string value)
    {
        var normalized = NormalizeGcashNumber(value);
        // Example: "09123456789" becomes "091****6789"; any other length is returned unmasked,
        // though SubmitPayoutAsync only calls this after the 11-digit check has passed.
        return normalized.Length != 11
            ? normalized
            : normalized[..3] + "****" + normalized[^4..];
    }
}
