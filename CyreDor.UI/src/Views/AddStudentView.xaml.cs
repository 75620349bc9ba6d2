/*
 * Code-behind for the add-student view that only loads its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace CyreDor.UI.Views;

public partial class AddStudentView : UserControl
{
    public AddStudentView()
    {
        InitializeComponent();
    }
}
