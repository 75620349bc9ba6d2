using System.Windows.Controls;

namespace CyreDor.UI.Views;

/// <summary>
/// The Teacher Program screen: the properties and commands of TeacherProgramViewModel, bound.
/// </summary>
public partial class TeacherProgramView : UserControl
{
    public TeacherProgramView()
    {
        InitializeComponent();
    }
}
