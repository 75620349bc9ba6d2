/*
 * Code-behind for a referral credits panel bound to a ReferralCreditsViewModel: it refreshes
 * credits on first load and on each refresh click, and copies the selected referral link to the
 * clipboard, showing a message either way.
 */
using System.Windows;
using System.Windows.Controls;
using CyreDor.Application.Services;
using CyreDor.Application.ViewModels;

namespace CyreDor.UI.Views;

public partial class ReferralCreditsView : UserControl
{
    /// <summary>
    /// Set before the first refresh is awaited, so a later Loaded event does not reload; it is not
    /// reset when the DataContext changes.
    /// </summary>
    private bool hasLoadedCredits;

    public ReferralCreditsView()
    {
        InitializeComponent();
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (hasLoadedCredits || DataContext is not ReferralCreditsViewModel viewModel)
        {
            return;
        }

        hasLoadedCredits = true;
        await viewModel.RefreshReferralCreditsAsync();
    }

    private async void OnRefreshClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is ReferralCreditsViewModel viewModel)
        {
            await viewModel.RefreshReferralCreditsAsync();
        }
    }

    private void OnCopyReferralLinkClick(object sender, RoutedEventArgs e)
    {
        // A link of "-" counts as no link, the same as a missing selection or a blank referral
        // code.
        if (DataContext is not ReferralCreditsViewModel viewModel ||
            viewModel.SelectedReferral is null ||
            string.IsNullOrWhiteSpace(viewModel.SelectedReferral.ReferralCode) ||
            viewModel.SelectedReferral.ReferralLink == "-")
        {
            AppMessageBox.Show(
                "Select a license with a referral code first.",
                "No Referral Selected",
                MessageBoxImage.Information);
            return;
        }

        Clipboard.SetText(viewModel.SelectedReferral.ReferralLink);
        AppMessageBox.Show(
            "The selected referral link was copied.",
            "Referral Link Copied",
            MessageBoxImage.Information);
    }
}
