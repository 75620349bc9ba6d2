using System.Windows.Controls;

namespace CyreDor.UI.Views;

/// <summary>
/// Interaction logic for AdvisoryMobileAccountsView.xaml
/// </summary>
public partial class AdvisoryMobileAccountsView : UserControl
{
    /// <summary>
    /// This view only loads its XAML; the markup binds AdvisoryMobileAccountsViewModel.
    /// </summary>
    public AdvisoryMobileAccountsView()
    {
        InitializeComponent();
    }
}
