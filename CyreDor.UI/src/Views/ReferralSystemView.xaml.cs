/*
 * Keeps the referral credit display current and handles the copy, open-link and premium-unlock
 * buttons, all through the ReferralSystemViewModel found in DataContext. Credits refresh on load,
 * every 15 seconds on a DispatcherTimer, on DataContext change after load, and on the refresh
 * button. Every one of these refresh paths goes through RefreshReferralCreditsAsync, which drops
 * overlapping calls. The timer starts in OnLoaded and stops in OnUnloaded.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CyreDor.Application.Services;
using CyreDor.Application.ViewModels;

namespace CyreDor.UI.Views;

public partial class ReferralSystemView : UserControl
{
    private static readonly TimeSpan ReferralCreditRefreshInterval = TimeSpan.FromSeconds(15);
    private readonly DispatcherTimer referralCreditRefreshTimer;
    /// <summary>
    /// Set for the whole awaited refresh. The timer ticks, clicks and DataContext changes all run
    /// on the UI thread, so a plain check-and-set is enough to skip a refresh that arrives while
    /// one is pending.
    /// </summary>
    private bool isRefreshingCredits;

    public ReferralSystemView()
    {
        InitializeComponent();

        referralCreditRefreshTimer = new DispatcherTimer
        {
            Interval = ReferralCreditRefreshInterval
        };
        referralCreditRefreshTimer.Tick += OnReferralCreditRefreshTick;
        DataContextChanged += OnDataContextChanged;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        StartReferralCreditAutoRefresh();
        await RefreshReferralCreditsAsync();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        StopReferralCreditAutoRefresh();
    }

    private async void OnReferralCreditRefreshTick(object? sender, EventArgs e)
    {
        await RefreshReferralCreditsAsync();
    }

    private async void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Before load, OnLoaded will refresh anyway, so refreshing here would make a second call
        // on the first binding.
        if (!IsLoaded)
            return;

        await RefreshReferralCreditsAsync();
    }

    private async void OnRefreshClick(object sender, RoutedEventArgs e)
    {
        await RefreshReferralCreditsAsync();
    }

    private void StartReferralCreditAutoRefresh()
    {
        if (!referralCreditRefreshTimer.IsEnabled)
            referralCreditRefreshTimer.Start();
    }

    private void StopReferralCreditAutoRefresh()
    {
        if (referralCreditRefreshTimer.IsEnabled)
            referralCreditRefreshTimer.Stop();
    }

    private async Task RefreshReferralCreditsAsync()
    {
        // A call that arrives during a slow refresh is dropped, not queued. For example, a tick
        // landing mid-refresh does nothing.
        if (isRefreshingCredits || DataContext is not ReferralSystemViewModel viewModel)
            return;

        try
        {
            isRefreshingCredits = true;
            await viewModel.RefreshReferralCreditsAsync();
        }
        finally
        {
            // Cleared even if the view model throws; otherwise every later refresh would be
            // skipped.
            isRefreshingCredits = false;
        }
    }

    private void OnCopyReferralLinkClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not ReferralSystemViewModel viewModel)
            return;

        Clipboard.SetText(viewModel.ReferralShareScript);
        AppMessageBox.Show(
            "Your referral message was copied. It includes your link and the short instructions for earning credits.",
            "Referral Script Copied",
            MessageBoxImage.Information);
    }

    private void OnOpenReferralWebsiteClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is ReferralSystemViewModel viewModel)
            OpenUrl(viewModel.ReferralLink);
    }

    private async void OnUnlockPremiumAccountClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || DataContext is not ReferralSystemViewModel viewModel)
            return;

        // Disabled during the await so repeated clicks cannot start overlapping unlock attempts.
        button.IsEnabled = false;
        try
        {
            var result = await viewModel.TryUnlockPremiumAccountAsync();
            if (result.Unlocked)
            {
                // The shell is reached through the hosting window's DataContext; with no window or
                // another context, the status refresh is skipped.
                var shellViewModel = Window.GetWindow(this)?.DataContext as ShellViewModel;
                shellViewModel?.RefreshAccountStatus();
            }

            AppMessageBox.Show(
                result.Message,
                result.Unlocked ? "Referral Unlock" : "Not Enough Credits",
                result.Unlocked ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        finally
        {
            // Re-enabled only if the view model still allows unlocking after the attempt, whether
            // it succeeded, failed or threw.
            button.IsEnabled = viewModel.CanUnlockPremiumAccount;
        }
    }

    private static void OpenUrl(string url)
    {
        try
        {
            // UseShellExecute lets the operating system open the URL with its default handler; any
            // failure lands in the catch below.
            Process.Start(new ProcessStartInfo(url)
            {
                UseShellExecute = true
            });
        }
        catch
        {
            AppMessageBox.Show(
                "CyreDor could not open the referral link. Please check your internet connection and try again.",
                "Unable To Open Link",
                MessageBoxImage.Warning);
        }
    }
}
