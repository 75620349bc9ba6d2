/*
 * Loads reseller data for an admin screen and drives PayMongo payouts for reseller payout
 * requests. A refresh fetches user accounts, licenses and payout requests from LicenseAdminService
 * in parallel. Non-admin accounts that match a premium license become reseller rows, each with
 * referral counts and a commission. ResellerAccounts and PayoutRequests hold the full loaded data;
 * after any change to them, RefreshTotals recomputes the summary figures, and ApplySearch rebuilds
 * the filtered and sorted Displayed collections and restores the selection. IsBusy is shared by
 * the refresh, send and status commands, so only one server call runs at a time.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Application.Services;
using CyreDor.Core;

namespace CyreDor.Application.ViewModels
{
    public partial class ResellerAccountsViewModel : ObservableObject
    {
        /// <summary>
        /// Prices are in centavos and FormatPeso divides by 100, so 49900 shows as PHP 499.00. Each
        /// premium account a reseller referred earns 10000 centavos (PHP 100.00) of commission.
        /// </summary>
        private const decimal PremiumPriceCentavos = 49900m;
        private const decimal CommissionPerPremiumCentavos = 10000m;
        /// <summary>
        /// These strings are both the text shown in the sort picker and the keys matched in
        /// SortRows. Changing one only here makes that option fall through to the default name
        /// order.
        /// </summary>
        private const string SortNameAscending = "Name (A-Z)";
        private const string SortNameDescending = "Name (Z-A)";
        private const string SortActiveFirst = "Active First";
        private const string SortPendingFirst = "Pending First";
        private const string SortNewestRegistration = "Newest Registration";
        private const string SortOldestRegistration = "Oldest Registration";
        private const string SortHighestCommission = "Highest Commission";
        private const string SortHighestInstalls = "Highest Installs";

        public string PageTitle => "Reseller Accounts";
        /// <summary>
        /// Computed on read and not raised by the generated setters, so ApplySearch and
        /// RefreshTotals raise it by hand after the counts change.
        /// </summary>
        public string SummaryText => string.IsNullOrWhiteSpace(SearchText)
            ? $"Loaded reseller accounts: {ResellerAccounts.Count} | payout requests: {PayoutRequests.Count}"
            : $"Showing {DisplayedResellerAccounts.Count} of {ResellerAccounts.Count} reseller accounts | {DisplayedPayoutRequests.Count} of {PayoutRequests.Count} payout requests";

        /// <summary>
        /// Counts only requests whose trimmed status is "pending", ignoring case. RefreshTotals
        /// raises its change notification.
        /// </summary>
        public int NewPayoutRequestCount => PayoutRequests.Count(row => IsNewPayoutRequestStatus(row.Status));

        /// <summary>
        /// The full lists are rebuilt on each refresh; the Displayed lists hold the same row
        /// objects after filtering and sorting, so an edit to a row shows in both.
        /// </summary>
        public ObservableCollection<ResellerAccountRow> ResellerAccounts { get; } = new();
        public ObservableCollection<ResellerAccountRow> DisplayedResellerAccounts { get; } = new();
        public ObservableCollection<ResellerPayoutRequestRow> PayoutRequests { get; } = new();
        public ObservableCollection<ResellerPayoutRequestRow> DisplayedPayoutRequests { get; } = new();
        /// <summary>
        /// Menu order for the sort picker; Name (Z-A) is listed last even though its constant is
        /// declared second.
        /// </summary>
        public IReadOnlyList<string> SortOptions { get; } =
        [
            SortNameAscending,
            SortActiveFirst,
            SortPendingFirst,
            SortNewestRegistration,
            SortOldestRegistration,
            SortHighestCommission,
            SortHighestInstalls,
            SortNameDescending
        ];

        /// <summary>
        /// The toolkit generates a public property for each field. SearchText and
        /// SelectedSortOption also have change hooks that rerun ApplySearch.
        /// </summary>
        [ObservableProperty] private ResellerAccountRow? selectedReseller;
        [ObservableProperty] private ResellerPayoutRequestRow? selectedPayoutRequest;
        [ObservableProperty] private string searchText = string.Empty;
        [ObservableProperty] private string selectedSortOption = SortNameAscending;
        [ObservableProperty] private int totalInstalls;
        [ObservableProperty] private int totalPremiumAccounts;
        /// <summary>
        /// These texts keep their PHP 0.00 placeholders until the first successful RefreshTotals.
        /// </summary>
        [ObservableProperty] private string totalCommissionText = "PHP 0.00";
        [ObservableProperty] private string payoutRequestsSummaryText = "No payout requests loaded.";
        [ObservableProperty] private string requestedPayoutTotalText = "PHP 0.00";
        [ObservableProperty] private string paidPayoutTotalText = "PHP 0.00";
        [ObservableProperty] private bool isPayoutRequestsPopupOpen;
        [ObservableProperty] private string statusMessage = string.Empty;
        [ObservableProperty] private bool isBusy;
        [ObservableProperty] private bool isConfigured;
        [ObservableProperty] private string configurationMessage = string.Empty;

        /// <summary>
        /// Reads the configuration at once so the screen can show whether the admin endpoint is set
        /// before any load. It then listens for user changes.
        /// </summary>
        public ResellerAccountsViewModel()
        {
            RefreshConfigurationStatus();
            LoginSecurityService.UsersChanged += OnUsersChanged;
        }

        /// <summary>
        /// An event handler, hence async void. It reloads only for an admin, and the reload does
        /// nothing while another server call holds IsBusy.
        /// </summary>
        private async void OnUsersChanged()
        {
            if (LoginSecurityService.IsCurrentUserAdmin)
            {
                await RefreshResellerAccountsAsync();
            }
        }

        /// <summary>
        /// Copies the configured state and builds the message the view shows: the endpoint URL when
        /// configured, or setup steps when not.
        /// </summary>
        public void RefreshConfigurationStatus()
        {
            var status = LicenseAdminService.GetStatus();
            IsConfigured = status.IsConfigured;
            ConfigurationMessage = status.IsConfigured
                ? $"Connected to {status.AdminEndpointUrl}"
                : "Add AdminEndpointUrl and AdminApiKey to activation-config.json to load reseller accounts.";
        }

        [RelayCommand]
        public async Task RefreshResellerAccountsAsync()
        {
            // Also returns at once while a PayMongo command is running, because they share IsBusy.
            if (IsBusy) return;
            try
            {
                IsBusy = true;
                StatusMessage = "Loading reseller accounts...";
                // The configuration is read again on every refresh, so edits to the config file
                // show without rebuilding the view model.
                RefreshConfigurationStatus();

                // All three requests start before any await, so they run at the same time. After
                // WhenAll, awaiting each task only reads its finished result. If one throws, the
                // exception propagates and finally still clears IsBusy.
                var accountsTask = LicenseAdminService.ListUserAccountsAsync();
                var licensesTask = LicenseAdminService.ListLicensesAsync();
                var payoutRequestsTask = LicenseAdminService.ListResellerPayoutRequestsAsync();
                await Task.WhenAll(accountsTask, licensesTask, payoutRequestsTask);

                var accountsResponse = await accountsTask;
                var licensesResponse = await licensesTask;
                var payoutRequestsResponse = await payoutRequestsTask;
                // A payout request failure alone does not stop the load. An account or license
                // failure returns before either list is cleared, so the rows loaded earlier stay
                // on screen.
                if (!accountsResponse.IsSuccess || !licensesResponse.IsSuccess)
                {
                    var error = !accountsResponse.IsSuccess ? accountsResponse.Message : licensesResponse.Message;
                    AppMessageBox.Show(string.IsNullOrWhiteSpace(error) ? "Could not load reseller accounts." : error,
                        "Reseller Accounts", MessageBoxImage.Warning);
                    StatusMessage = "Reseller accounts were not loaded.";
                    return;
                }

                // Admin accounts are left out both as resellers and as referred accounts, so they
                // never add to a reseller's installs.
                var accounts = accountsResponse.UserAccounts
                    .Where(account => !string.Equals(account.Role, "Admin", StringComparison.OrdinalIgnoreCase))
                    .ToList();
                // Only licenses flagged as premium make identity keys. An account counts as a
                // reseller only if it matches one of these keys.
                var premiumKeys = PremiumAccountMatchService.BuildPremiumIdentityKeys(
                    licensesResponse.Licenses.Where(license => license.IsPremiumAccount));

                // Saved before the lists are rebuilt, so ApplySearch can reselect the same
                // reseller and payout request by Id.
                var preferredId = SelectedReseller?.Id;
                var preferredPayoutRequestId = SelectedPayoutRequest?.Id;
                ResellerAccounts.Clear();
                // Sets the order of the full list only; the view's order comes from SortRows.
                foreach (var account in accounts
                    .Where(account => PremiumAccountMatchService.IsPremiumAccount(account, premiumKeys))
                    .OrderBy(account => account.LastName)
                    .ThenBy(account => account.FirstName)
                    .ThenBy(account => account.Username))
                {
                    var referralCode = NormalizeReferralCode(account.ReferralCode);
                    // A reseller's own account is counted if its ReferredByCode matches its own
                    // code. Both sides are normalized so case and surrounding spaces never split a
                    // match. A reseller with an empty referral code is credited with no accounts.
                    var referredAccounts = accounts
                        .Where(referred => referralCode.Length > 0 && string.Equals(NormalizeReferralCode(referred.ReferredByCode), referralCode, StringComparison.OrdinalIgnoreCase))
                        .ToList();
                    // Worked example: with 5 referred accounts of which 2 are premium,
                    // TotalInstalls is 5, FreeAccounts is 3 and CommissionAmountCentavos is 2 ×
                    // 10000 = 20000.
                    var premiumInstalls = referredAccounts.Count(referred => PremiumAccountMatchService.IsPremiumAccount(referred, premiumKeys));
                    var totalAccounts = referredAccounts.Count;
                    // ReferralCredits is clamped so a negative server value shows as 0. A reseller
                    // counts as accepted only when ResellerRegisteredAt has a value.
                    ResellerAccounts.Add(new ResellerAccountRow
                    {
                        Id = account.Id,
                        FirstName = account.FirstName,
                        LastName = account.LastName,
                        MiddleInitial = account.MiddleInitial,
                        Username = account.Username,
                        ReferralCode = referralCode,
                        ReferralCredits = Math.Max(0, account.ReferralCredits),
                        TotalInstalls = totalAccounts,
                        PremiumAccounts = premiumInstalls,
                        FreeAccounts = Math.Max(0, totalAccounts - premiumInstalls),
                        CommissionAmountCentavos = premiumInstalls * CommissionPerPremiumCentavos,
                        PremiumPriceCentavos = PremiumPriceCentavos,
                        RegisteredAt = account.ResellerRegisteredAt,
                        HasAcceptedRegistration = account.ResellerRegisteredAt.HasValue
                    });
                }

                // Cleared even when the payout request load failed, so an old list never shows
                // beside new account data. The status message then carries the server's reason.
                PayoutRequests.Clear();
                if (payoutRequestsResponse.IsSuccess)
                {
                    // Sorted by status rank, newest first within a rank. A missing RequestedAt is
                    // treated as DateTime.MinValue and so falls last within its rank.
                    foreach (var request in payoutRequestsResponse.ResellerPayoutRequests
                        .OrderBy(GetPayoutStatusSortRank)
                        .ThenByDescending(request => request.RequestedAt ?? DateTime.MinValue))
                    {
                        PayoutRequests.Add(request);
                    }
                }

                // Totals are computed first. ApplySearch then fills the Displayed lists and
                // reselects the saved Ids, or the first row when those are gone.
                RefreshTotals();
                ApplySearch(preferredId, preferredPayoutRequestId);
                // Adds "s" unless the count is exactly 1, so zero reads "0 reseller accounts".
                var statusMessage = $"Loaded {ResellerAccounts.Count} reseller account{(ResellerAccounts.Count == 1 ? string.Empty : "s")}.";
                StatusMessage = payoutRequestsResponse.IsSuccess
                    ? $"{statusMessage} Loaded {PayoutRequests.Count} payout request{(PayoutRequests.Count == 1 ? string.Empty : "s")}."
                    : $"{statusMessage} Payout requests were not loaded: {payoutRequestsResponse.Message}";
            }
            finally
            {
                IsBusy = false;
            }
        }

        [RelayCommand]
        private void CopyReferralLink(ResellerAccountRow? row)
        {
            // A "-" link is treated like an empty one, as it marks a row with no usable link.
            if (row == null || string.IsNullOrWhiteSpace(row.ReferralLink) || row.ReferralLink == "-")
            {
                AppMessageBox.Show("No referral link is available for this reseller account.", "No Referral Link", MessageBoxImage.Information);
                return;
            }
            Clipboard.SetText(row.ReferralLink);
            AppMessageBox.Show("Reseller referral link copied.", "Copy Link", MessageBoxImage.Information);
            StatusMessage = "Reseller referral link copied.";
        }

        [RelayCommand]
        private void CopyPayoutGcashNumber(ResellerPayoutRequestRow? row)
        {
            if (row == null || !row.HasPayoutAccountNumber)
            {
                AppMessageBox.Show("No GCash number is available for this payout request.", "No GCash Number", MessageBoxImage.Information);
                return;
            }

            // Trimmed so stray spaces from the server are not copied with the number.
            Clipboard.SetText(row.PayoutAccountNumber.Trim());
            AppMessageBox.Show("GCash number copied.", "Copy GCash Number", MessageBoxImage.Information);
            StatusMessage = "GCash number copied.";
        }

        [RelayCommand]
        private async Task PayPayoutWithPayMongoAsync(ResellerPayoutRequestRow? row)
        {
            if (row == null)
            {
                AppMessageBox.Show("Select a payout request first.", "PayMongo Payout", MessageBoxImage.Information);
                return;
            }
            // Which rows can be sent is decided by the row's own CanSubmitPayMongoPayout. The
            // warning text describes the cases that pass.
            if (!row.CanSubmitPayMongoPayout)
            {
                AppMessageBox.Show("This payout request is not ready for PayMongo automation. It must be a pending GCash payout or a rejected/failed PayMongo payout with a saved account name and number.",
                    "PayMongo Payout", MessageBoxImage.Warning);
                return;
            }
            // A rejected or failed PayMongo payout is a resend, which makes a new transfer
            // attempt. The dialog text and button name change to say so.
            var isResend = row.IsRejectedOrFailedPayMongoPayout;
            var actionWord = isResend ? "Resend" : "Send";
            var modeNote = isResend
                ? "This will create a new PayMongo transfer attempt for the rejected or failed payout."
                : "PayMongo may first mark this as Processing while the transfer rail confirms it.";
            var confirmed = AppMessageBox.ShowChoice(
                $"{actionWord} {row.AmountText} to {row.PayoutAccountNameText}'s GCash account ({row.PayoutAccountNumberText}) through PayMongo?\n\n{modeNote}",
                "PayMongo Payout",
                isResend ? "Resend Payout" : "Send Payout",
                "Cancel",
                MessageBoxImage.Warning);
            // IsBusy is checked only after the user confirms. If a refresh started while the
            // dialog was open, the payout is dropped without a message.
            if (!confirmed || IsBusy) return;

            try
            {
                IsBusy = true;
                StatusMessage = isResend ? "Resending payout to PayMongo..." : "Submitting payout to PayMongo...";
                var response = await LicenseAdminService.PayResellerPayoutWithPayMongoAsync(row);
                if (!response.IsSuccess)
                {
                    var message = string.IsNullOrWhiteSpace(response.Message) ? "PayMongo payout could not be submitted." : response.Message;
                    AppMessageBox.Show(message, "PayMongo Payout", MessageBoxImage.Warning);
                    StatusMessage = message;
                    return;
                }

                // The server may return the changed request alone or as the first item of a list.
                // If neither is present, the row on screen stays as it was.
                var updatedRequest = response.ResellerPayoutRequest ?? response.ResellerPayoutRequests.FirstOrDefault();
                if (updatedRequest != null) ReplacePayoutRequest(updatedRequest);
                StatusMessage = string.IsNullOrWhiteSpace(response.Message)
                    ? isResend ? "Payout resent to PayMongo." : "Payout submitted to PayMongo."
                    : response.Message;
                // The text shown is the same one just stored in StatusMessage, either the server's
                // message or the default success text.
                AppMessageBox.Show(StatusMessage, "PayMongo Payout", MessageBoxImage.Information);
            }
            finally
            {
                IsBusy = false;
            }
        }

        [RelayCommand]
        private async Task RefreshPayoutPayMongoStatusAsync(ResellerPayoutRequestRow? row)
        {
            if (row == null)
            {
                AppMessageBox.Show("Select a PayMongo payout request first.", "PayMongo Status", MessageBoxImage.Information);
                return;
            }
            if (!row.CanRefreshPayMongoStatus)
            {
                AppMessageBox.Show("This payout has not been submitted to PayMongo yet.", "PayMongo Status", MessageBoxImage.Information);
                return;
            }
            if (IsBusy) return;

            try
            {
                IsBusy = true;
                StatusMessage = "Refreshing PayMongo payout status...";
                var response = await LicenseAdminService.RefreshResellerPayoutPayMongoStatusAsync(row);
                if (!response.IsSuccess)
                {
                    var message = string.IsNullOrWhiteSpace(response.Message) ? "PayMongo status could not be refreshed." : response.Message;
                    AppMessageBox.Show(message, "PayMongo Status", MessageBoxImage.Warning);
                    StatusMessage = message;
                    return;
                }
                var updatedRequest = response.ResellerPayoutRequest ?? response.ResellerPayoutRequests.FirstOrDefault();
                if (updatedRequest != null) ReplacePayoutRequest(updatedRequest);
                StatusMessage = string.IsNullOrWhiteSpace(response.Message) ? "PayMongo status refreshed." : response.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        [RelayCommand]
        private void OpenPayoutRequests()
        {
            // The view binds its payout requests popup to this flag, so these two commands only
            // open and close it.
            IsPayoutRequestsPopupOpen = true;
        }

        [RelayCommand]
        private void ClosePayoutRequests()
        {
            IsPayoutRequestsPopupOpen = false;
        }

        /// <summary>
        /// Each keystroke or sort change rebuilds both Displayed lists from the full lists.
        /// </summary>
        partial void OnSearchTextChanged(string value) => ApplySearch();
        partial void OnSelectedSortOptionChanged(string value) => ApplySearch();

        /// <summary>
        /// One query filters both resellers and payout requests. The sort option applies only to
        /// resellers; payout requests always keep status rank then newest first. Preferred Ids
        /// passed in override the current selection.
        /// </summary>
        private void ApplySearch(string? preferredId = null, string? preferredPayoutRequestId = null)
        {
            var selectedId = preferredId ?? SelectedReseller?.Id;
            var selectedPayoutId = preferredPayoutRequestId ?? SelectedPayoutRequest?.Id;
            // Guards against a null SearchText set through the generated property, so Trim never
            // runs on null.
            var query = (SearchText ?? string.Empty).Trim();
            IEnumerable<ResellerAccountRow> rows = string.IsNullOrWhiteSpace(query)
                ? ResellerAccounts
                : ResellerAccounts.Where(row => MatchesSearch(row, query));
            IEnumerable<ResellerPayoutRequestRow> payoutRows = string.IsNullOrWhiteSpace(query)
                ? PayoutRequests
                : PayoutRequests.Where(row => MatchesSearch(row, query));
            var sortedRows = SortRows(rows, SelectedSortOption).ToList();
            var sortedPayoutRows = payoutRows
                .OrderBy(GetPayoutStatusSortRank)
                .ThenByDescending(row => row.RequestedAt ?? DateTime.MinValue)
                .ToList();
            DisplayedResellerAccounts.Clear();
            foreach (var row in sortedRows)
            {
                DisplayedResellerAccounts.Add(row);
            }
            DisplayedPayoutRequests.Clear();
            foreach (var row in sortedPayoutRows)
            {
                DisplayedPayoutRequests.Add(row);
            }
            // Ids are matched ignoring case. A null or vanished Id falls back to the first
            // displayed row, or null when the list is empty.
            SelectedReseller = DisplayedResellerAccounts.FirstOrDefault(row => string.Equals(row.Id, selectedId, StringComparison.OrdinalIgnoreCase))
                ?? DisplayedResellerAccounts.FirstOrDefault();
            SelectedPayoutRequest = DisplayedPayoutRequests.FirstOrDefault(row => string.Equals(row.Id, selectedPayoutId, StringComparison.OrdinalIgnoreCase))
                ?? DisplayedPayoutRequests.FirstOrDefault();
            OnPropertyChanged(nameof(SummaryText));
        }

        /// <summary>
        /// Updates one payout request without a full reload. A request with a known Id keeps its
        /// place in the full list; a new one is appended. Totals are recomputed, and the updated
        /// request becomes the selected one while the reseller selection is kept.
        /// </summary>
        private void ReplacePayoutRequest(ResellerPayoutRequestRow updatedRequest)
        {
            var preferredId = SelectedReseller?.Id;
            var existing = PayoutRequests.FirstOrDefault(row => string.Equals(row.Id, updatedRequest.Id, StringComparison.OrdinalIgnoreCase));
            if (existing == null) PayoutRequests.Add(updatedRequest);
            else PayoutRequests[PayoutRequests.IndexOf(existing)] = updatedRequest;
            RefreshTotals();
            ApplySearch(preferredId, updatedRequest.Id);
        }

        /// <summary>
        /// Every option breaks ties by full name, ignoring case. Newest Registration puts
        /// unregistered rows last through DateTime.MinValue. Oldest Registration first sorts
        /// registered rows ahead of unregistered ones with a 0/1 key, then by date. Active First
        /// sorts true before false; Pending First does the reverse. An unknown option sorts A-Z by
        /// name, then by referral code.
        /// </summary>
        private static IEnumerable<ResellerAccountRow> SortRows(IEnumerable<ResellerAccountRow> rows, string sortOption) => sortOption switch
        {
            SortNameDescending => rows.OrderByDescending(row => row.FullName, StringComparer.CurrentCultureIgnoreCase).ThenBy(row => row.ReferralCodeText, StringComparer.CurrentCultureIgnoreCase),
            SortActiveFirst => rows.OrderByDescending(row => row.HasAcceptedRegistration).ThenBy(row => row.FullName, StringComparer.CurrentCultureIgnoreCase),
            SortPendingFirst => rows.OrderBy(row => row.HasAcceptedRegistration).ThenBy(row => row.FullName, StringComparer.CurrentCultureIgnoreCase),
            SortNewestRegistration => rows.OrderByDescending(row => row.RegisteredAt ?? DateTime.MinValue).ThenBy(row => row.FullName, StringComparer.CurrentCultureIgnoreCase),
            SortOldestRegistration => rows.OrderBy(row => row.RegisteredAt.HasValue ? 0 : 1).ThenBy(row => row.RegisteredAt ?? DateTime.MaxValue).ThenBy(row => row.FullName, StringComparer.CurrentCultureIgnoreCase),
            SortHighestCommission => rows.OrderByDescending(row => row.TotalCommissionCentavos).ThenBy(row => row.FullName, StringComparer.CurrentCultureIgnoreCase),
            SortHighestInstalls => rows.OrderByDescending(row => row.TotalInstalls).ThenBy(row => row.FullName, StringComparer.CurrentCultureIgnoreCase),
            _ => rows.OrderBy(row => row.FullName, StringComparer.CurrentCultureIgnoreCase).ThenBy(row => row.ReferralCodeText, StringComparer.CurrentCultureIgnoreCase)
        };

        /// <summary>
        /// Totals always cover the full lists and ignore the search filter. Requested counts
        /// pending and processing requests; paid counts only a status equal to "paid", ignoring
        /// case. For example, pending 50000, processing 20000 and paid 30000 show requested PHP
        /// 700.00 and paid PHP 300.00.
        /// </summary>
        private void RefreshTotals()
        {
            TotalInstalls = ResellerAccounts.Sum(row => row.TotalInstalls);
            TotalPremiumAccounts = ResellerAccounts.Sum(row => row.PremiumAccounts);
            TotalCommissionText = FormatPeso(ResellerAccounts.Sum(row => row.TotalCommissionCentavos));
            RequestedPayoutTotalText = FormatPeso(PayoutRequests
                .Where(row => IsRequestedPayoutStatus(row.Status))
                .Sum(row => row.AmountCentavos));
            PaidPayoutTotalText = FormatPeso(PayoutRequests
                .Where(row => string.Equals(row.Status, "paid", StringComparison.OrdinalIgnoreCase))
                .Sum(row => row.AmountCentavos));
            var requestsListed = PayoutRequests.Count(row => IsRequestedPayoutStatus(row.Status));
            PayoutRequestsSummaryText = PayoutRequests.Count == 0
                ? "No payout requests yet."
                : $"Loaded payout requests: {PayoutRequests.Count} | new: {NewPayoutRequestCount} | open: {requestsListed}";
            OnPropertyChanged(nameof(NewPayoutRequestCount));
            OnPropertyChanged(nameof(SummaryText));
        }

        /// <summary>
        /// The query is split on spaces, and every word must appear in at least one field, each
        /// word in any field. For example, "santos active" matches a row whose name contains
        /// "santos" and whose status text contains "active".
        /// </summary>
        private static bool MatchesSearch(ResellerAccountRow row, string query)
        {
            var tokens = query.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            return tokens.Length == 0 || tokens.All(token =>
                Contains(row.FullName, token) ||
                Contains(row.ReferralCodeText, token) ||
                Contains(row.ReferralLink, token) ||
                Contains(row.RegisteredText, token) ||
                Contains(row.StatusText, token) ||
                Contains(row.CommissionText, token));
        }

        /// <summary>
        /// Same word rule as the reseller search, over more fields, including the payout method,
        /// the account details and the PayMongo transfer fields, so a transfer Id or error text can
        /// be searched.
        /// </summary>
        private static bool MatchesSearch(ResellerPayoutRequestRow row, string query)
        {
            var tokens = query.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            return tokens.Length == 0 || tokens.All(token =>
                Contains(row.FullName, token) ||
                Contains(row.UsernameText, token) ||
                Contains(row.ContactText, token) ||
                Contains(row.ReferralCodeText, token) ||
                Contains(row.AmountText, token) ||
                Contains(row.StatusText, token) ||
                Contains(row.RequestedText, token) ||
                Contains(row.ProcessedText, token) ||
                Contains(row.PayoutMethodText, token) ||
                Contains(row.PayoutAccountNameText, token) ||
                Contains(row.PayoutAccountNumberText, token) ||
                Contains(row.PayMongoStatusText, token) ||
                Contains(row.PayMongoReferenceText, token) ||
                Contains(row.PayMongoTransferIdText, token) ||
                Contains(row.PayMongoProviderText, token) ||
                Contains(row.PayMongoProviderReferenceText, token) ||
                Contains(row.PayMongoErrorText, token) ||
                Contains(row.NoteText, token));
        }

        /// <summary>
        /// Pending comes first and cancelled last among the known statuses. Any other or empty
        /// status ranks 5, after cancelled. Status is trimmed and lowercased first.
        /// </summary>
        private static int GetPayoutStatusSortRank(ResellerPayoutRequestRow row)
        {
            return (row.Status ?? string.Empty).Trim().ToLowerInvariant() switch
            {
                "pending" => 0,
                "processing" => 1,
                "paid" => 2,
                "rejected" => 3,
                "cancelled" => 4,
                _ => 5
            };
        }

        /// <summary>
        /// These are the requests still waiting to be paid; both RequestedPayoutTotalText and the
        /// "open" count use this test.
        /// </summary>
        private static bool IsRequestedPayoutStatus(string? status)
        {
            var normalized = (status ?? string.Empty).Trim().ToLowerInvariant();
            return normalized is "pending" or "processing";
        }

        /// <summary>
        /// Only pending counts as new; processing requests are open but not new.
        /// </summary>
        private static bool IsNewPayoutRequestStatus(string? status)
        {
            return string.Equals((status ?? string.Empty).Trim(), "pending", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Null or blank values never match. The comparison ignores case under the current culture.
        /// </summary>
        private static bool Contains(string? value, string token) =>
            !string.IsNullOrWhiteSpace(value) && value.Contains(token, StringComparison.CurrentCultureIgnoreCase);

        /// <summary>
        /// Upper-casing and trimming let codes such as " ab12 " and "AB12" match; null becomes an
        /// empty code, which matches no referred account.
        /// </summary>
        private static string NormalizeReferralCode(string? value)
        {
            return (value ?? string.Empty).Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Negative amounts show as PHP 0.00. The N2 format uses the current culture's separators,
        /// so 123456789 centavos shows as "PHP 1,234,567.89" under an English culture.
        /// </summary>
        private static string FormatPeso(decimal centavos) => "PHP " + (Math.Max(0m, centavos) / 100m).ToString("N2");
    }
}
