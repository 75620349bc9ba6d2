/*
 * Code-behind whose constructor only loads the control's XAML-defined layout.
 */
using System.Windows.Controls;

namespace CyreDor.UI.Views;

public partial class TeacherPortalView : UserControl
{
    public TeacherPortalView()
    {
        InitializeComponent();
    }
}
