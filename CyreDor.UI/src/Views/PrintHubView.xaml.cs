using System.Printing;
using System.Windows;
using System.Windows.Controls;
using CyreDor.Application.ViewModels;

namespace CyreDor.UI.Views;

/// <summary>
/// The Print Hub screen: the properties and commands of PrintHubViewModel, bound.
/// </summary>
public partial class PrintHubView : UserControl
{
    public PrintHubView()
    {
        InitializeComponent();
    }

    private void OnGoToStudentPageClick(object sender, RoutedEventArgs e)
    {
        // Pages are numbered from 1 on screen and indexed from 0 in the view model, which clamps.
        if (DataContext is PrintHubViewModel viewModel && int.TryParse(StudentPageBox.Text, out var pageNumber))
            viewModel.GoToStudentPageIndex(pageNumber - 1);
    }

    private void OnPrintClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not PrintHubViewModel viewModel)
            return;

        var dialog = new PrintDialog();
        if (viewModel.IsA4LandscapeTwoCardsLayoutSelected)
            dialog.PrintTicket.PageOrientation = PageOrientation.Landscape;

        if (dialog.ShowDialog() == true)
            dialog.PrintVisual(PrintPage, viewModel.PrintSheetLabel);
    }
}
