/*
 * Loads non-admin user accounts that do not match a premium license from the license admin
 * service, turns each into a referral row, and shows their referral codes and credits.
 * ReferralRows holds the full loaded set, and DisplayedReferralRows is rebuilt from it whenever
 * the search text, the sort option or the loaded data changes. A refresh fetches accounts and
 * licenses together, drops admin and premium accounts, recomputes the totals and then reapplies
 * the search and sort, keeping the selection by Id where it can. Credit adjustments replace a
 * single row in place. A refresh or adjustment requested while IsBusy is set returns at once
 * without doing anything.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Application.Services;

namespace CyreDor.Application.ViewModels;

public partial class ReferralCreditsViewModel : ObservableObject
{
    /// <summary>
    /// Each label is both the text shown in ReferralSortOptions and a case label in
    /// SortReferralRows, so renaming one changes both. Any value that matches no case sorts by
    /// owner ascending.
    /// </summary>
    private const string SortOwnerAscending = "Owner (A-Z)";
    private const string SortOwnerDescending = "Owner (Z-A)";
    private const string SortHighestCredits = "Highest Credits";
    private const string SortLowestCredits = "Lowest Credits";
    private const string SortNewestRegistration = "Newest Registration";
    private const string SortOldestRegistration = "Oldest Registration";
    private const string SortReferralCodeAscending = "Referral Code (A-Z)";
    private const string SortReferredByAscending = "Referred By (A-Z)";

    [ObservableProperty]
    private ActivationLicenseRow? selectedReferral;

    [ObservableProperty]
    private int totalCredits;

    [ObservableProperty]
    private int successfulInstalls;

    [ObservableProperty]
    private int activeReferralOwners;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private bool isConfigured;

    public string PageTitle => "Referral Credits";

    public string PageSubtitle => "Monitor referral codes, successful account signups, and credits earned by each CyreDor account.";

    /// <summary>
    /// This is not regenerated on its own when the rows change, so ApplyReferralSearchAndSort
    /// raises PropertyChanged for it after every rebuild.
    /// </summary>
    public string ReferralCountSummaryText => string.IsNullOrWhiteSpace(SearchText)
        ? $"Loaded referral codes: {ReferralRows.Count}"
        : $"Showing {DisplayedReferralRows.Count} of {ReferralRows.Count} referral codes";

    /// <summary>
    /// Holds the full loaded set in last name, first name, username order. DisplayedReferralRows
    /// takes its order from the chosen sort instead.
    /// </summary>
    public ObservableCollection<ActivationLicenseRow> ReferralRows { get; } = new();

    public ObservableCollection<ActivationLicenseRow> DisplayedReferralRows { get; } = new();

    public IReadOnlyList<string> ReferralSortOptions { get; } =
    [
        SortOwnerAscending,
        SortOwnerDescending,
        SortHighestCredits,
        SortLowestCredits,
        SortNewestRegistration,
        SortOldestRegistration,
        SortReferralCodeAscending,
        SortReferredByAscending
    ];

    [ObservableProperty]
    private string searchText = string.Empty;

    [ObservableProperty]
    private string selectedSortOption = SortOwnerAscending;

    [ObservableProperty]
    private string statusMessage = string.Empty;

    [ObservableProperty]
    private string configurationMessage = string.Empty;

    /// <summary>
    /// Subscribes to a static event, so a user change raised anywhere in the app makes this view
    /// reload.
    /// </summary>
    public ReferralCreditsViewModel()
    {
        RefreshConfigurationStatus();
        LoginSecurityService.UsersChanged += OnUsersChanged;
    }

    /// <summary>
    /// The handler is async void because the event returns nothing. If a refresh is already
    /// running, the IsBusy guard makes this call return without reloading.
    /// </summary>
    private async void OnUsersChanged()
    {
        await RefreshReferralCreditsAsync();
    }

    /// <summary>
    /// The toolkit calls this after SearchText changes. Only the displayed list is rebuilt; nothing
    /// is fetched again.
    /// </summary>
    partial void OnSearchTextChanged(string value)
    {
        ApplyReferralSearchAndSort();
    }

    partial void OnSelectedSortOptionChanged(string value)
    {
        ApplyReferralSearchAndSort();
    }

    public void RefreshConfigurationStatus()
    {
        // The message shows the endpoint when the service is configured, and otherwise tells which
        // settings are missing.
        var status = LicenseAdminService.GetStatus();
        IsConfigured = status.IsConfigured;
        ConfigurationMessage = status.IsConfigured
            ? $"Connected to {status.AdminEndpointUrl}"
            : "Add AdminEndpointUrl and AdminApiKey to activation-config.json to load referral credits.";
    }

    [RelayCommand]
    public async Task RefreshReferralCreditsAsync()
    {
        if (IsBusy)
        {
            return;
        }

        try
        {
            IsBusy = true;
            StatusMessage = "Loading referral credits...";
            RefreshConfigurationStatus();

            // Both requests start before either is awaited, so they run at the same time. After
            // WhenAll, the awaits below only read the finished results. If either task throws, the
            // exception propagates and the finally block still clears IsBusy.
            var accountsTask = LicenseAdminService.ListUserAccountsAsync();
            var licensesTask = LicenseAdminService.ListLicensesAsync();
            await Task.WhenAll(accountsTask, licensesTask);
            var accountsResponse = await accountsTask;
            var premiumResponse = await licensesTask;
            if (!accountsResponse.IsSuccess || !premiumResponse.IsSuccess)
            {
                // When both requests fail, the accounts message is the one shown.
                var detail = !accountsResponse.IsSuccess ? accountsResponse.Message : premiumResponse.Message;
                AppMessageBox.Show(string.IsNullOrWhiteSpace(detail) ? "Could not load referral credits." : detail, "Referral Credits", MessageBoxImage.Warning);
                StatusMessage = "Referral credits were not loaded.";
                return;
            }

            // Only licenses flagged as premium accounts build the match keys. Accounts matching
            // those keys are left out of the referral list below.
            var premiumMatchKeys = PremiumAccountMatchService.BuildPremiumIdentityKeys(
                premiumResponse.Licenses.Where(license => license.IsPremiumAccount));

            // The Id is captured before the rows are replaced with new objects, so the same
            // account can be selected again after the rebuild.
            var selectedId = SelectedReferral?.Id;
            ReferralRows.Clear();
            // Admin is matched case-insensitively, so an "admin" role is excluded as well.
            foreach (var account in accountsResponse.UserAccounts
                         .Where(account => !string.Equals(account.Role, "Admin", StringComparison.OrdinalIgnoreCase))
                         .Where(account => !PremiumAccountMatchService.IsPremiumAccount(account, premiumMatchKeys))
                         .OrderBy(account => account.LastName)
                         .ThenBy(account => account.FirstName)
                         .ThenBy(account => account.Username))
            {
                ReferralRows.Add(ToReferralRow(account));
            }

            RefreshReferralTotals();
            ApplyReferralSearchAndSort(selectedId);
            // One row gives "Loaded 1 referral code."; three give "Loaded 3 referral codes."
            StatusMessage = $"Loaded {ReferralRows.Count} referral code{(ReferralRows.Count == 1 ? string.Empty : "s")}.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void CopyRowLink(ActivationLicenseRow? row)
    {
        // A row whose link is "-" is treated the same as a row with no link.
        if (row is null || string.IsNullOrWhiteSpace(row.ReferralLink) || row.ReferralLink == "-")
        {
            AppMessageBox.Show("No referral link is available for this row.", "No Referral Link", MessageBoxImage.Information);
            return;
        }

        Clipboard.SetText(row.ReferralLink);
        AppMessageBox.Show("Referral link copied.", "Copy Link", MessageBoxImage.Information);
        StatusMessage = "Referral link copied.";
    }

    [RelayCommand]
    private async Task AddRowCredit(ActivationLicenseRow? row)
    {
        // Add always sends +1 and Demerit always sends -1 through the same path.
        await AdjustRowCredit(row, 1);
    }

    [RelayCommand]
    private async Task DemeritRowCredit(ActivationLicenseRow? row)
    {
        await AdjustRowCredit(row, -1);
    }

    private async Task AdjustRowCredit(ActivationLicenseRow? row, int delta)
    {
        if (row is null || IsBusy)
        {
            return;
        }

        try
        {
            IsBusy = true;
            StatusMessage = delta > 0 ? $"Adding referral credit for {row.FullName}..." : $"Updating referral credits for {row.FullName}...";
            var response = await LicenseAdminService.AdjustUserAccountReferralCreditsAsync(row, delta);
            if (!response.IsSuccess)
            {
                AppMessageBox.Show(string.IsNullOrWhiteSpace(response.Message) ? "Could not update referral credits." : response.Message, "Referral Credits", MessageBoxImage.Warning);
                StatusMessage = "Referral credits were not updated.";
                return;
            }

            // When the response carries the updated account, the row is rebuilt from it and
            // swapped in. Otherwise the local row and the totals keep their old values.
            if (response.UserAccount is { } replacement)
            {
                var updated = ToReferralRow(replacement);
                RefreshRow(row, updated);
                StatusMessage = $"Referral credits updated for {updated.FullName}.";
                return;
            }

            StatusMessage = "Referral credits updated.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// For rows with credits 3, 0 and 2, TotalCredits is 5 and ActiveReferralOwners is 2.
    /// </summary>
    private void RefreshReferralTotals()
    {
        TotalCredits = ReferralRows.Sum(item => item.ReferralCredits);
        SuccessfulInstalls = ReferralRows.Sum(item => item.SuccessfulReferralInstalls);
        ActiveReferralOwners = ReferralRows.Count(item => item.ReferralCredits > 0);
    }

    private void ApplyReferralSearchAndSort(string? preferredId = null)
    {
        // An explicit preferredId takes priority over the current selection, because callers pass
        // it after replacing row objects.
        var selectedId = preferredId ?? SelectedReferral?.Id;
        var query = (SearchText ?? string.Empty).Trim();
        IEnumerable<ActivationLicenseRow> filtered = string.IsNullOrWhiteSpace(query)
            ? ReferralRows
            : ReferralRows.Where(row => MatchesReferralSearch(row, query));

        // The filtered and sorted result is materialised into a list before DisplayedReferralRows
        // is cleared.
        var sorted = SortReferralRows(filtered, SelectedSortOption).ToList();
        DisplayedReferralRows.Clear();
        foreach (var row in sorted)
        {
            DisplayedReferralRows.Add(row);
        }

        // If the previously selected row has been filtered out, the first displayed row is
        // selected instead. If nothing is displayed, the selection becomes null.
        SelectedReferral = DisplayedReferralRows.FirstOrDefault(row => string.Equals(row.Id, selectedId, StringComparison.OrdinalIgnoreCase))
                           ?? DisplayedReferralRows.FirstOrDefault();
        OnPropertyChanged(nameof(ReferralCountSummaryText));
    }

    private static IEnumerable<ActivationLicenseRow> SortReferralRows(IEnumerable<ActivationLicenseRow> rows, string sortOption)
    {
        // For newest first, a missing CreatedAt counts as DateTime.MinValue and so sorts last. For
        // oldest first, the leading 1/0 key also places missing dates last. Every case breaks ties
        // by name, or by referral code for the owner sorts.
        return sortOption switch
        {
            SortOwnerDescending => rows.OrderByDescending(row => row.FullName, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(row => row.ReferralCodeText, StringComparer.CurrentCultureIgnoreCase),
            SortHighestCredits => rows.OrderByDescending(row => row.ReferralCredits)
                .ThenBy(row => row.FullName, StringComparer.CurrentCultureIgnoreCase),
            SortLowestCredits => rows.OrderBy(row => row.ReferralCredits)
                .ThenBy(row => row.FullName, StringComparer.CurrentCultureIgnoreCase),
            SortNewestRegistration => rows.OrderByDescending(row => row.CreatedAt ?? DateTime.MinValue)
                .ThenBy(row => row.FullName, StringComparer.CurrentCultureIgnoreCase),
            SortOldestRegistration => rows.OrderBy(row => row.CreatedAt is null ? 1 : 0)
                .ThenBy(row => row.CreatedAt ?? DateTime.MaxValue)
                .ThenBy(row => row.FullName, StringComparer.CurrentCultureIgnoreCase),
            SortReferralCodeAscending => rows.OrderBy(row => row.ReferralCodeText, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(row => row.FullName, StringComparer.CurrentCultureIgnoreCase),
            SortReferredByAscending => rows.OrderBy(row => row.ReferredByText, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(row => row.FullName, StringComparer.CurrentCultureIgnoreCase),
            _ => rows.OrderBy(row => row.FullName, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(row => row.ReferralCodeText, StringComparer.CurrentCultureIgnoreCase)
        };
    }

    private static bool MatchesReferralSearch(ActivationLicenseRow row, string query)
    {
        // Each space-separated token must match, but a token may match any of the row's fields.
        // For example, "ann ab12" keeps a row whose name contains "ann" and whose code contains
        // "ab12".
        var tokens = query.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (tokens.Length == 0)
        {
            return true;
        }

        return tokens.All(token => ReferralContainsSearchToken(row, token));
    }

    private static bool ReferralContainsSearchToken(ActivationLicenseRow row, string token)
    {
        return ContainsSearchText(row.FullName, token)
               || ContainsSearchText(row.ReferralCodeText, token)
               || ContainsSearchText(row.ReferredByText, token)
               || ContainsSearchText(row.ReferralLink, token)
               || ContainsSearchText(row.ReferralAwardedText, token)
               || ContainsSearchText(row.ContactText, token)
               || ContainsSearchText(row.CreatedText, token)
               || ContainsSearchText(row.LastVerifiedText, token);
    }

    /// <summary>
    /// A null or whitespace field never matches, so empty columns cannot satisfy a token.
    /// </summary>
    private static bool ContainsSearchText(string? value, string token)
    {
        return !string.IsNullOrWhiteSpace(value)
               && value.Contains(token, StringComparison.CurrentCultureIgnoreCase);
    }

    /// <summary>
    /// PaymentStatus is always "free" here, since premium accounts were filtered out before
    /// conversion. LastVerifiedAt takes the account's UpdatedAt.
    /// </summary>
    private static ActivationLicenseRow ToReferralRow(OnlineUserAccountRow account)
    {
        return new ActivationLicenseRow
        {
            Id = account.Id,
            FirstName = account.FirstName,
            LastName = account.LastName,
            MiddleInitial = account.MiddleInitial,
            Email = account.Email,
            PaymentStatus = "free",
            IsActive = account.IsActive,
            DeviceId = account.DeviceId,
            ReferralCode = account.ReferralCode,
            ReferralCredits = account.ReferralCredits,
            ReferredByCode = account.ReferredByCode,
            ReferralCreditAwardedAt = account.ReferralCreditAwardedAt,
            CreatedAt = account.CreatedAt,
            LastVerifiedAt = account.UpdatedAt
        };
    }

    /// <summary>
    /// Removing and reinserting at the same index keeps the loaded order. If the row is no longer
    /// in ReferralRows, the method returns without updating the totals or the view.
    /// </summary>
    private void RefreshRow(ActivationLicenseRow row, ActivationLicenseRow? replacement = null)
    {
        var index = ReferralRows.IndexOf(row);
        if (index < 0)
        {
            return;
        }

        var item = replacement ?? row;
        ReferralRows.RemoveAt(index);
        ReferralRows.Insert(index, item);
        RefreshReferralTotals();
        ApplyReferralSearchAndSort(item.Id);
    }
}
