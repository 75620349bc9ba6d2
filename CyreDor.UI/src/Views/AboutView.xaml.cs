using System.Windows.Controls;

namespace CyreDor.UI.Views;

/// <summary>
/// The About screen: the properties and commands of AboutViewModel, bound.
/// </summary>
public partial class AboutView : UserControl
{
    public AboutView()
    {
        InitializeComponent();
    }
}
