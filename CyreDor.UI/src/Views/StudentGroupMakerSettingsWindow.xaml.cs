using System.Linq;
using System.Windows;

namespace CyreDor.UI.Views;

/// <summary>
/// Lets the teacher pick how many groups to make, from 1 up to the largest count the class allows.
/// The chosen count is read back from SelectedGroupCount after ShowDialog returns true.
/// </summary>
public partial class StudentGroupMakerSettingsWindow : Window
{
    public StudentGroupMakerSettingsWindow(int studentCount, int maxGroupCount, int selectedGroupCount, bool hasGroups)
    {
        InitializeComponent();
        var maximum = Math.Max(1, maxGroupCount);
        StudentCountText.Text = studentCount == 1 ? "1 student in this class." : $"{studentCount} students in this class.";
        GroupCountComboBox.ItemsSource = Enumerable.Range(1, maximum).ToArray();
        GroupCountComboBox.SelectedItem = Math.Clamp(selectedGroupCount, 1, maximum);
        ApplyButton.Content = hasGroups ? "Regroup" : "Make Groups";
        SelectedGroupCount = (int)GroupCountComboBox.SelectedItem;
    }

    public int SelectedGroupCount { get; private set; }

    private void OnApplyClick(object sender, RoutedEventArgs e)
    {
        if (GroupCountComboBox.SelectedItem is not int count)
            return;

        SelectedGroupCount = count;
        DialogResult = true;
    }
}
