using System.Windows.Controls;

namespace CyreDor.UI.Views;

/// <summary>
/// The Contact screen: the properties and commands of ContactViewModel, bound.
/// </summary>
public partial class ContactView : UserControl
{
    public ContactView()
    {
        InitializeComponent();
    }
}
