/*
 * Messages view code-behind that opens a photo attachment with the shell's default handler. The
 * photo's path travels in the clicked button's Tag, and the user is warned when the file is
 * missing or cannot be launched.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using CyreDor.Application.Services;

namespace CyreDor.UI.Views;

public partial class AdminMessagesView : UserControl
{
    public AdminMessagesView()
    {
        InitializeComponent();
    }

    private void OnOpenAttachmentClick(object sender, RoutedEventArgs e)
    {
        // Non-string or blank tags and paths absent from disk all fall through to the
        // not-available warning below.
        if (sender is Button { Tag: string imagePath } &&
            !string.IsNullOrWhiteSpace(imagePath) &&
            File.Exists(imagePath))
        {
            try
            {
                // UseShellExecute lets Windows choose the viewer associated with the file type
                // instead of running the path as a program.
                Process.Start(new ProcessStartInfo(imagePath) { UseShellExecute = true });
                return;
            }
            catch
            {
                AppMessageBox.Show("Windows could not open the attached photo.", "Photo Not Opened", MessageBoxImage.Warning);
                return;
            }
        }

        AppMessageBox.Show(
            "The attached photo is not available on this computer yet. Click Refresh and try again.",
            "Photo Not Available",
            MessageBoxImage.Warning);
    }
}
