using System.Windows;
using System.Windows.Controls;
using CyreDor.Application.ViewModels;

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

    /// <summary>
    /// The details form shows the selected user, so Save edits that user's profile.
    /// </summary>
    private void OnSelectedUserChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is UserManagementViewModel { SelectedUser: { } user })
        {
            FirstNameBox.Text = user.FirstName;
            LastNameBox.Text = user.LastName;
            MiddleInitialBox.Text = user.MiddleInitial;
            EmailAddressBox.Text = user.EmailAddress;
            UsernameBox.Text = user.Username;
            RoleBox.SelectedItem = user.Role;
        }
    }

    private async void OnAddUserClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is UserManagementViewModel viewModel)
        {
            await viewModel.CreateLoginUserAsync(FirstNameBox.Text, LastNameBox.Text, MiddleInitialBox.Text, EmailAddressBox.Text,
                UsernameBox.Text, TemporaryPasswordBox.Text, RoleBox.SelectedItem as string ?? string.Empty);
        }
    }

    private async void OnSaveUserClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is UserManagementViewModel viewModel)
        {
            await viewModel.UpdateUserProfileAsync(viewModel.SelectedUser?.Username ?? string.Empty, FirstNameBox.Text, LastNameBox.Text,
                MiddleInitialBox.Text, UsernameBox.Text, EmailAddressBox.Text, RoleBox.SelectedItem as string ?? string.Empty);
        }
    }
}
