using System.Windows;
using System.Windows.Controls;
using CyreDor.Application.Services;
using CyreDor.Application.ViewModels;

namespace CyreDor.UI.Views;

/// <summary>
/// The Reseller screen: the properties and commands of ResellerViewModel, bound.
/// </summary>
public partial class ResellerView : UserControl
{
    public ResellerView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The reseller registration: the signed-in teacher accepts the current reseller rules, and the
    /// reseller records load.
    /// </summary>
    private async void OnRegisterResellerClick(object sender, RoutedEventArgs e)
    {
        if (!AppMessageBox.ShowChoice(
                "Register as a CyreDor reseller? You agree to the current reseller rules, and your referrals and commissions are tracked under your account.",
                "Reseller Registration",
                "Register",
                "Cancel",
                MessageBoxImage.Question))
        {
            return;
        }

        var result = await ResellerRegistrationService.AcceptCurrentRulesAsync();
        AppMessageBox.Show(result.Message, "Reseller Registration", result.IsSuccess ? MessageBoxImage.Information : MessageBoxImage.Warning);
        if (result.IsSuccess && DataContext is ResellerViewModel reseller)
        {
            await reseller.RefreshResellerCommand.ExecuteAsync(null);
        }
    }
}
