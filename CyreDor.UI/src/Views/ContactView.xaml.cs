/*
 * Lets the teacher choose an image file with an open-file dialog and passes its path to
 * ContactViewModel. A warning box shows the message the view model returns when it rejects the
 * file.
 */
using System.Windows;
using System.Windows.Controls;
using CyreDor.Application.Services;
using CyreDor.Application.ViewModels;
using Microsoft.Win32;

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

    private void OnInsertPhotoClick(object sender, RoutedEventArgs e)
    {
        var fileDialog = new OpenFileDialog
        {
            Title = "Select Photo",
            Filter = "Image Files (*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.webp)|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.webp"
        };

        // The conditions run in order, so the view model is asked only after the dialog is
        // accepted, and the warning shows only when TrySetSelectedPhoto returns false.
        if (fileDialog.ShowDialog() == true &&
            DataContext is ContactViewModel viewModel &&
            !viewModel.TrySetSelectedPhoto(fileDialog.FileName, out var errorMessage))
        {
            AppMessageBox.Show(errorMessage, "Insert Photo", MessageBoxImage.Warning);
        }
    }
}
