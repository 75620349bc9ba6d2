using System.Windows.Controls;

namespace CyreDor.UI.Views;

/// <summary>
/// The Reseller Accounts screen: the properties and commands of ResellerAccountsViewModel, bound.
/// </summary>
public partial class ResellerAccountsView : UserControl
{
    public ResellerAccountsView()
    {
        InitializeComponent();
    }
}
