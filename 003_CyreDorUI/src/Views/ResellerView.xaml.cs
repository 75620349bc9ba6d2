using System.Windows.Controls;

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
}
