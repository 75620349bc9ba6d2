/*
 * Loads user accounts and licenses from LicenseAdminService in parallel, drops admin accounts and
 * accounts matched as premium, and turns the rest into ActivationLicenseRow items held in
 * ReferralRows. A filtered, sorted copy of those rows goes into DisplayedReferralRows for display.
 * Changes to the search text or sort option rebuild that copy, and the rebuild restores the
 * selection by Id. Credit changes go through one async path that swaps the returned account's row
 * into ReferralRows at the same index, then recomputes totals and the displayed list. Both the
 * load and the credit change check IsBusy first, so neither starts while the other is running.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Application.Services;
using MessageBox = CyreDor.Application.Services.AppMessageBox;
using MessageBoxImage = System.Windows.MessageBoxImage;

namespace CyreDor.Application.ViewModels;

public partial class ReferralCreditsViewModel : ObservableObject
{
    /// <summary>
    /// These constants serve both as the labels listed in ReferralSortOptions and as the cases in
    /// SortReferralRows, so editing a text changes both places. Any string that matches no case
    /// falls back to the owner A-Z order.
    /// </summary>
    private const string SortOwnerAscending = "Owner (A-Z)";
    private const string SortOwnerDescending = "Owner (Z-A)";
    private const string SortHighestCredits = "Highest Credits";
    private const string SortLowestCredits = "Lowest Credits";
    private const string SortNewestRegistration = "Newest Registration";
    private const string SortOldestRegistration = "Oldest Registration";
    private const string SortReferralCodeAscending = "Referral Code (A-Z)";
    private const string SortReferredByAscending = "Referred By (A-Z)";

    /// <summary>
    /// Configuration status is read before any load. Every UsersChanged event from
    /// LoginSecurityService then triggers a reload of the list.
    /// </summary>
    public ReferralCreditsViewModel()
    {
        RefreshConfigurationStatus();
        LoginSecurityService.UsersChanged += OnUsersChanged;
    }

    /// <summary>
    /// The handler is async void because it is an event handler. If a load is already running,
    /// RefreshReferralCreditsAsync returns at once, so a change raised during a load does not start
    /// a second one.
    /// </summary>
    private async void OnUsersChanged()
    {
        await RefreshReferralCreditsAsync();
    }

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
    /// With an empty search this shows the total count. Otherwise it shows, for example, "Showing 3
    /// of 10 referral codes". The value is computed, so ApplyReferralSearchAndSort raises its
    /// change notification by hand.
    /// </summary>
    public string ReferralCountSummaryText =>
        string.IsNullOrWhiteSpace(SearchText)
            ? $"Loaded referral codes: {ReferralRows.Count}"
            : $"Showing {DisplayedReferralRows.Count} of {ReferralRows.Count} referral codes";

    /// <summary>
    /// ReferralRows holds every loaded row. DisplayedReferralRows is the filtered and sorted view,
    /// and only ApplyReferralSearchAndSort fills it.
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
    /// This hook, generated for the ObservableProperty, makes every keystroke in the search box
    /// refilter the rows immediately.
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
        LicenseAdminStatus status = LicenseAdminService.GetStatus();
        IsConfigured = status.IsConfigured;
        ConfigurationMessage = status.IsConfigured
            ? "Connected to " + status.AdminEndpointUrl
            : "Add AdminEndpointUrl and AdminApiKey to activation-config.json to load referral credits.";
    }

    [RelayCommand]
    public async Task RefreshReferralCreditsAsync()
    {
        // This guard stops overlapping loads or a load that starts during a credit change. IsBusy
        // is reset in the finally block even when a request throws.
        if (IsBusy)
        {
            return;
        }

        try
        {
            IsBusy = true;
            StatusMessage = "Loading referral credits...";
            RefreshConfigurationStatus();

            // Both requests start before either is awaited, so they run at the same time. Awaiting
            // each task again after WhenAll only reads results that are already complete.
            Task<LicenseAdminResponse> accountsTask = LicenseAdminService.ListUserAccountsAsync();
            Task<LicenseAdminResponse> licensesTask = LicenseAdminService.ListLicensesAsync();
            await Task.WhenAll(accountsTask, licensesTask);

            LicenseAdminResponse accountsResponse = await accountsTask;
            LicenseAdminResponse response = await licensesTask;
            if (!accountsResponse.IsSuccess || !response.IsSuccess)
            {
                // When both requests fail, the accounts message is shown, and a blank message is
                // replaced by a generic one.
                string message = !accountsResponse.IsSuccess ? accountsResponse.Message : response.Message;
                MessageBox.Show(
                    string.IsNullOrWhiteSpace(message) ? "Could not load referral credits." : message,
                    "Referral Credits",
                    MessageBoxImage.Warning);
                StatusMessage = "Referral credits were not loaded.";
                return;
            }

            // Identity keys come only from licenses flagged as premium accounts. Any user account
            // matching those keys is left out, so the page lists free accounts only.
            var premiumKeys = PremiumAccountMatchService.BuildPremiumIdentityKeys(response.Licenses.Where(license => license.IsPremiumAccount));
            // Rows are rebuilt as new objects, so the selection is carried over by Id rather than
            // by reference.
            string? selectedId = SelectedReferral?.Id;

            ReferralRows.Clear();
            // The admin role check ignores case. This name ordering only sets the insertion order;
            // the order users see comes from the sort option.
            foreach (OnlineUserAccountRow account in accountsResponse.UserAccounts
                         .Where(account => !string.Equals(account.Role, "Admin", StringComparison.OrdinalIgnoreCase))
                         .Where(account => !PremiumAccountMatchService.IsPremiumAccount(account, premiumKeys))
                         .OrderBy(account => account.LastName)
                         .ThenBy(account => account.FirstName)
                         .ThenBy(account => account.Username))
            {
                ReferralRows.Add(ToReferralRow(account));
            }

            RefreshReferralTotals();
            ApplyReferralSearchAndSort(selectedId);
            // Adds the plural "s" for every count except 1, including 0.
            StatusMessage = $"Loaded {ReferralRows.Count} referral code{(ReferralRows.Count == 1 ? string.Empty : "s")}.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void CopyRowLink(ActivationLicenseRow row)
    {
        // A "-" value is treated the same as a missing link.
        if (row is null || string.IsNullOrWhiteSpace(row.ReferralLink) || row.ReferralLink == "-")
        {
            MessageBox.Show("No referral link is available for this row.", "No Referral Link", MessageBoxImage.Information);
            return;
        }

        // Uses the WPF clipboard, so this has to run on the UI thread that owns the command.
        System.Windows.Clipboard.SetText(row.ReferralLink);
        MessageBox.Show("Referral link copied.", "Copy Link", MessageBoxImage.Information);
        StatusMessage = "Referral link copied.";
    }

    [RelayCommand]
    private async Task AddRowCredit(ActivationLicenseRow row)
    {
        await AdjustRowCredit(row, 1);
    }

    [RelayCommand]
    private async Task DemeritRowCredit(ActivationLicenseRow row)
    {
        await AdjustRowCredit(row, -1);
    }

    /// <summary>
    /// Delta is +1 from AddRowCredit and -1 from DemeritRowCredit. It is passed unchanged to the
    /// service, which returns the updated account when it can.
    /// </summary>
    private async Task AdjustRowCredit(ActivationLicenseRow row, int delta)
    {
        if (row is null || IsBusy)
        {
            return;
        }

        try
        {
            IsBusy = true;
            StatusMessage = delta > 0 ? $"Adding referral credit for {row.FullName}..." : $"Updating referral credits for {row.FullName}...";
            LicenseAdminResponse response = await LicenseAdminService.AdjustUserAccountReferralCreditsAsync(row, delta);

            if (!response.IsSuccess)
            {
                MessageBox.Show(string.IsNullOrWhiteSpace(response.Message) ? "Could not update referral credits." : response.Message, "Referral Credits", MessageBoxImage.Warning);
                StatusMessage = "Referral credits were not updated.";
                return;
            }

            // Only a returned account replaces the row. Without one, the row and the totals keep
            // their old values until the next reload.
            if (response.UserAccount is not null)
            {
                ActivationLicenseRow replacement = ToReferralRow(response.UserAccount);
                RefreshRow(row, replacement);
                StatusMessage = $"Referral credits updated for {replacement.FullName}.";
            }
            else
            {
                StatusMessage = "Referral credits updated.";
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void RefreshReferralTotals()
    {
        // Totals are taken over all of ReferralRows, not the displayed rows, so searching never
        // changes them. ActiveReferralOwners counts only rows with more than zero credits.
        TotalCredits = ReferralRows.Sum(item => item.ReferralCredits);
        SuccessfulInstalls = ReferralRows.Sum(item => item.SuccessfulReferralInstalls);
        ActiveReferralOwners = ReferralRows.Count(item => item.ReferralCredits > 0);
    }

    private void ApplyReferralSearchAndSort(string? preferredId = null)
    {
        // A preferred Id passed in wins over the current selection. If no displayed row matches,
        // the first displayed row is selected, or null when the list is empty.
        string? selectedId = preferredId ?? SelectedReferral?.Id;
        string query = (SearchText ?? string.Empty).Trim();
        IEnumerable<ActivationLicenseRow> filteredRows = ReferralRows;
        if (!string.IsNullOrWhiteSpace(query))
        {
            filteredRows = filteredRows.Where(row => MatchesReferralSearch(row, query));
        }

        // The filtered and sorted sequence is turned into a list before DisplayedReferralRows is
        // cleared and refilled.
        var sortedRows = SortReferralRows(filteredRows, SelectedSortOption).ToList();

        DisplayedReferralRows.Clear();
        foreach (ActivationLicenseRow row in sortedRows)
        {
            DisplayedReferralRows.Add(row);
        }

        // Ids are compared without regard to case. A selected row hidden by the search loses the
        // selection to the first visible row.
        SelectedReferral = DisplayedReferralRows.FirstOrDefault(row => string.Equals(row.Id, selectedId, StringComparison.OrdinalIgnoreCase))
            ?? DisplayedReferralRows.FirstOrDefault();
        OnPropertyChanged(nameof(ReferralCountSummaryText));
    }

    private static IEnumerable<ActivationLicenseRow> SortReferralRows(IEnumerable<ActivationLicenseRow> rows, string sortOption)
    {
        // Every option has a secondary key so ties keep a stable order. For Newest Registration a
        // missing CreatedAt counts as DateTime.MinValue and lands last. For Oldest Registration
        // the first key (0 for a date, 1 for null) moves null dates to the end before
        // DateTime.MaxValue is used.
        return sortOption switch
        {
            SortOwnerDescending => rows
                .OrderByDescending(row => row.FullName, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(row => row.ReferralCodeText, StringComparer.CurrentCultureIgnoreCase),
            SortHighestCredits => rows
                .OrderByDescending(row => row.ReferralCredits)
                .ThenBy(row => row.FullName, StringComparer.CurrentCultureIgnoreCase),
            SortLowestCredits => rows
                .OrderBy(row => row.ReferralCredits)
                .ThenBy(row => row.FullName, StringComparer.CurrentCultureIgnoreCase),
            SortNewestRegistration => rows
                .OrderByDescending(row => row.CreatedAt ?? DateTime.MinValue)
                .ThenBy(row => row.FullName, StringComparer.CurrentCultureIgnoreCase),
            SortOldestRegistration => rows
                .OrderBy(row => row.CreatedAt is null ? 1 : 0)
                .ThenBy(row => row.CreatedAt ?? DateTime.MaxValue)
                .ThenBy(row => row.FullName, StringComparer.CurrentCultureIgnoreCase),
            SortReferralCodeAscending => rows
                .OrderBy(row => row.ReferralCodeText, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(row => row.FullName, StringComparer.CurrentCultureIgnoreCase),
            SortReferredByAscending => rows
                .OrderBy(row => row.ReferredByText, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(row => row.FullName, StringComparer.CurrentCultureIgnoreCase),
            _ => rows
                .OrderBy(row => row.FullName, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(row => row.ReferralCodeText, StringComparer.CurrentCultureIgnoreCase)
        };
    }

    /// <summary>
    /// The query is split on spaces, and every token has to match at least one field: all tokens
    /// must match, but any field will do. For example, "ann 2023" matches a row whose FullName
    /// contains "ann" and whose CreatedText contains "2023".
    /// </summary>
    private static bool MatchesReferralSearch(ActivationLicenseRow row, string query)
    {
        string[] tokens = query.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return tokens.Length == 0 || tokens.All(token => ReferralContainsSearchToken(row, token));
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
    /// Null or whitespace fields never match. Matching is a case-insensitive substring test in the
    /// current culture.
    /// </summary>
    private static bool ContainsSearchText(string? value, string token)
    {
        return !string.IsNullOrWhiteSpace(value)
            && value.Contains(token, StringComparison.CurrentCultureIgnoreCase);
    }

    /// <summary>
    /// PaymentStatus is always set to "free" because premium accounts were filtered out earlier.
    /// LastVerifiedAt takes the account's UpdatedAt.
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
    /// The row is replaced at the same index so ReferralRows keeps its order. If the row is no
    /// longer in ReferralRows, nothing changes. The display is then rebuilt with the updated row
    /// selected by its Id.
    /// </summary>
    private void RefreshRow(ActivationLicenseRow row, ActivationLicenseRow? replacement = null)
    {
        int index = ReferralRows.IndexOf(row);
        if (index < 0)
        {
            return;
        }

        ActivationLicenseRow updatedRow = replacement ?? row;
        ReferralRows.RemoveAt(index);
        ReferralRows.Insert(index, updatedRow);
        RefreshReferralTotals();
        ApplyReferralSearchAndSort(updatedRow.Id);
    }
}
