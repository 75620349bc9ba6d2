/*
 * Shows the premium users list, loading it through the PremiumUsersViewModel in DataContext on the
 * first successful Loaded and again on every Refresh click.
 */
using System.Windows;
using System.Windows.Controls;
using CyreDor.Application.ViewModels;

namespace CyreDor.UI.Views;

public partial class PremiumUsersView : UserControl
{
    private bool hasLoadedPremiumUsers;

    public PremiumUsersView()
    {
        InitializeComponent();
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (hasLoadedPremiumUsers
            || DataContext is not PremiumUsersViewModel viewModel)
        {
            return;
        }

        // The flag is set before the await, so a repeated Loaded never starts a second fetch. If
        // DataContext was not the view model yet, the flag stays false and a later Loaded retries.
        hasLoadedPremiumUsers = true;
        await viewModel.RefreshPremiumUsersAsync();
    }

    private async void OnRefreshClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is PremiumUsersViewModel viewModel)
        {
            await viewModel.RefreshPremiumUsersAsync();
        }
    }
}
