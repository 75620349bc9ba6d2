using System.Windows.Controls;

namespace CyreDor.UI.Views;

/// <summary>
/// The Student Entry screen: the properties and commands of StudentEntryViewModel, bound.
/// </summary>
public partial class StudentEntryView : UserControl
{
    public StudentEntryView()
    {
        InitializeComponent();
    }
}
