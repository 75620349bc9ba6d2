/*
 * Code-behind for a user control that only loads its markup.
 */
using System.Windows.Controls;

namespace CyreDor.UI.Views;

public partial class AdvisersHubView : UserControl
{
    public AdvisersHubView()
    {
        InitializeComponent();
    }
}
