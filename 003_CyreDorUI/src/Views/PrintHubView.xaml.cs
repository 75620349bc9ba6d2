using System.Windows.Controls;

namespace CyreDor.UI.Views;

/// <summary>
/// The Print Hub screen: the properties and commands of PrintHubViewModel, bound.
/// </summary>
public partial class PrintHubView : UserControl
{
    public PrintHubView()
    {
        InitializeComponent();
    }
}
