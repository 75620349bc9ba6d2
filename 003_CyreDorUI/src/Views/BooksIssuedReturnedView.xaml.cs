using System.Windows.Controls;

namespace CyreDor.UI.Views;

/// <summary>
/// The Books Issued and Returned screen: the properties and commands of BooksIssuedReturnedViewModel, bound.
/// </summary>
public partial class BooksIssuedReturnedView : UserControl
{
    public BooksIssuedReturnedView()
    {
        InitializeComponent();
    }
}
