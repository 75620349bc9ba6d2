using System.Windows.Controls;

namespace CyreDor.UI.Views;

/// <summary>
/// The Tagging screen: the properties and commands of TaggingViewModel, bound.
/// </summary>
public partial class TaggingView : UserControl
{
    public TaggingView()
    {
        InitializeComponent();
    }
}
