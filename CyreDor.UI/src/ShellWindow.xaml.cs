using System.Windows;

namespace CyreDor.UI;

/// <summary>
/// The main window: its DataContext is the ShellViewModel, whose CurrentView the content area
/// shows through one DataTemplate for each screen ViewModel.
/// </summary>
public partial class ShellWindow : Window
{
    public ShellWindow()
    {
        InitializeComponent();
        WindowIconHelper.ApplyTo(this);
    }
}
