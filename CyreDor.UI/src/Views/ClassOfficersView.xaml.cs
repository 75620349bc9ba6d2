using System.Windows.Controls;

namespace CyreDor.UI.Views;

/// <summary>
/// The Class Officers screen: the properties and commands of ClassOfficersViewModel, bound.
/// </summary>
public partial class ClassOfficersView : UserControl
{
    public ClassOfficersView()
    {
        InitializeComponent();
    }
}
