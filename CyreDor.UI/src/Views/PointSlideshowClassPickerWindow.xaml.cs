using System.Windows;
using CyreDor.Application.ViewModels;

namespace CyreDor.UI.Views;

/// <summary>
/// Asks which class the point slideshow shows; the preferred class is chosen first. The choice is
/// read back from SelectedClassOption after ShowDialog returns true.
/// </summary>
public partial class PointSlideshowClassPickerWindow : Window
{
    public PointSlideshowClassPickerWindow(IReadOnlyList<RandomPickerClassOption> classOptions, string? preferredClassName)
    {
        InitializeComponent();
        ClassComboBox.ItemsSource = classOptions;
        ClassComboBox.SelectedItem = RandomPickerClassOptionMatcher.FindPreferredClassOption(classOptions, preferredClassName)
            ?? classOptions.FirstOrDefault();
    }

    public RandomPickerClassOption? SelectedClassOption { get; private set; }

    private void OnOpenClick(object sender, RoutedEventArgs e)
    {
        if (ClassComboBox.SelectedItem is not RandomPickerClassOption option)
            return;

        SelectedClassOption = option;
        DialogResult = true;
    }
}
