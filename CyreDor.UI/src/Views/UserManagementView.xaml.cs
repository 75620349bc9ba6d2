using System.Windows.Controls;

namespace CyreDor.UI.Views;

/// <summary>
/// The User Management screen: the properties and commands of UserManagementViewModel, bound.
/// </summary>
public partial class UserManagementView : UserControl
{
    public UserManagementView()
    {
        InitializeComponent();
    }
}
