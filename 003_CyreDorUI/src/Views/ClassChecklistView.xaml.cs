using System.Windows.Controls;

namespace CyreDor.UI.Views;

/// <summary>
/// The Class Checklist screen: the properties and commands of ClassChecklistViewModel, bound.
/// </summary>
public partial class ClassChecklistView : UserControl
{
    public ClassChecklistView()
    {
        InitializeComponent();
    }
}
