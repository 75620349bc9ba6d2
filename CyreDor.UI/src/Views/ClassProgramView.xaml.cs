using System.Windows.Controls;

namespace CyreDor.UI.Views;

/// <summary>
/// The Class Program screen: the properties and commands of ClassProgramViewModel, bound.
/// </summary>
public partial class ClassProgramView : UserControl
{
    public ClassProgramView()
    {
        InitializeComponent();
    }
}
