/*
 * Code-behind for a license dashboard control that forwards each button click to a
 * LicenseDashboardViewModel read from DataContext, and does nothing when DataContext holds another
 * type. Most handlers just await one view-model operation. The view itself only shows or hides the
 * create-license popup overlay, resets the new-license form, and copies a fallback activation
 * message to the clipboard. Licenses load automatically on the first qualifying Loaded event;
 * after that they reload only through the refresh button.
 */
using System.Windows;
using System.Windows.Controls;
using CyreDor.Application.ViewModels;

namespace CyreDor.UI.Views;

public partial class LicenseDashboardView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Once set, this flag is never cleared, so later Loaded events skip the automatic refresh even
    /// if the first refresh failed.
    /// </summary>
    private bool hasLoadedLicenses;

    public LicenseDashboardView()
    {
        InitializeComponent();
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (hasLoadedLicenses || DataContext is not LicenseDashboardViewModel viewModel)
        {
            return;
        }

        // The flag is set before the await, so a Loaded event raised while the first refresh is
        // still pending is ignored.
        hasLoadedLicenses = true;
        await viewModel.RefreshLicensesAsync();
    }

    private async void OnRefreshLicensesClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is LicenseDashboardViewModel viewModel)
        {
            await viewModel.RefreshLicensesAsync();
        }
    }

    private void OnOpenCreateLicensePopupClick(object sender, RoutedEventArgs e)
    {
        CreateLicensePopupOverlay.Visibility = Visibility.Visible;
    }

    private void OnCloseCreateLicensePopupClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is LicenseDashboardViewModel viewModel)
        {
            // Clearing on close discards partly entered values so the popup reopens empty. The
            // overlay still collapses when DataContext is not the view model.
            ClearNewLicenseFields(viewModel);
        }

        CreateLicensePopupOverlay.Visibility = Visibility.Collapsed;
    }

    private async void OnCreateLicenseClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not LicenseDashboardViewModel viewModel)
        {
            return;
        }

        var created = await viewModel.CreatePaidLicenseAsync();
        // When creation returns false, the popup stays open with its values intact so the user can
        // correct them and retry.
        if (created)
        {
            ClearNewLicenseFields(viewModel);
            CreateLicensePopupOverlay.Visibility = Visibility.Collapsed;
        }
    }

    private async void OnCreateLicenseFromSubmissionClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is LicenseDashboardViewModel viewModel)
        {
            await viewModel.CreateLicenseFromSelectedSubmissionAsync();
        }
    }

    private async void OnMarkSubmissionReviewedClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is LicenseDashboardViewModel viewModel)
        {
            await viewModel.MarkSelectedSubmissionReviewedAsync();
        }
    }

    private void OnOpenSubmissionScreenshotClick(object sender, RoutedEventArgs e)
    {
        var viewModel = DataContext as LicenseDashboardViewModel;
        if (viewModel?.SelectedPaymentSubmission is not null)
        {
            // The selection checked just above is passed in explicitly instead of being read again
            // inside the view model.
            viewModel.OpenSubmissionScreenshotForSelection(viewModel.SelectedPaymentSubmission);
        }
    }

    private async void OnToggleLicenseStatusClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is LicenseDashboardViewModel viewModel)
        {
            await viewModel.ToggleSelectedLicenseStatusAsync();
        }
    }

    private async void OnResetLicenseClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is LicenseDashboardViewModel viewModel)
        {
            await viewModel.ResetSelectedLicenseAsync();
        }
    }

    private async void OnSaveLicenseContactClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is LicenseDashboardViewModel viewModel)
        {
            await viewModel.SaveSelectedLicenseContactAsync();
        }
    }

    private async void OnSendLicenseClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not LicenseDashboardViewModel viewModel)
        {
            return;
        }

        var fallbackMessage = await viewModel.SendSelectedLicenseActivationAsync();
        // A null or whitespace result means there is nothing to copy, so neither the clipboard nor
        // the message box is touched.
        if (string.IsNullOrWhiteSpace(fallbackMessage))
        {
            return;
        }

        Clipboard.SetText(fallbackMessage);
        CyreDor.Application.Services.AppMessageBox.Show("The activation email was sent if your email provider is configured. The message was also copied as a manual fallback.", "Activation Message Copied", MessageBoxImage.Information, null);
    }

    private static void ClearNewLicenseFields(LicenseDashboardViewModel viewModel)
    {
        viewModel.NewActivationCode = string.Empty;
        viewModel.NewFirstName = string.Empty;
        viewModel.NewLastName = string.Empty;
        viewModel.NewMiddleInitial = string.Empty;
        viewModel.NewEmail = string.Empty;
        // The payment status goes back to "paid" rather than empty, ready for the next license.
        viewModel.SelectedPaymentStatus = "paid";
    }
}
