using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using CyreDor.Application.Services;

namespace CyreDor.UI;

/// <summary>
/// The Send Support dialog: a PayMongo support checkout created and verified through
/// OnlineActivationService, as PremiumAccountWindow does for Premium. A verified payment puts the
/// developer-tip prompt off; it grants nothing.
/// </summary>
public partial class SupportWindow : Window
{
    private readonly DispatcherTimer _supportStatusTimer;
    private bool _isCheckingCheckout;
    private string _checkoutSessionId = string.Empty;
    private string _checkoutUrl = string.Empty;

    public SupportWindow()
    {
        InitializeComponent();
        WindowIconHelper.ApplyTo(this);
        _supportStatusTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(4)
        };
        _supportStatusTimer.Tick += OnSupportStatusTimerTick;
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private async void OnSendSupportClick(object sender, RoutedEventArgs e)
    {
        // Once a session exists, pressing again reopens the same checkout page.
        if (!string.IsNullOrWhiteSpace(_checkoutUrl))
        {
            OpenCheckoutUrl(_checkoutUrl);
            _supportStatusTimer.Start();
            return;
        }

        SendSupportButton.IsEnabled = false;
        PaymentStatusText.Text = "Creating secure PayMongo checkout...";

        var checkoutResult = await OnlineActivationService.CreateSupportCheckoutSessionAsync();
        SendSupportButton.IsEnabled = true;
        if (!checkoutResult.IsSuccess)
        {
            PaymentStatusText.Text = "Support checkout could not be created.";
            AppMessageBox.Show(
                checkoutResult.Message,
                "PayMongo Support Checkout",
                MessageBoxImage.Information,
                owner: null);
            return;
        }

        _checkoutSessionId = checkoutResult.CheckoutSessionId;
        _checkoutUrl = checkoutResult.CheckoutUrl;
        CheckoutSessionTextBox.Text = checkoutResult.CheckoutSessionId;
        SendSupportButton.Content = "Open Checkout";
        PaymentVerificationPanel.Visibility = Visibility.Visible;

        OpenCheckoutUrl(_checkoutUrl);
        PaymentStatusText.Text = "Checkout opened. Waiting for PayMongo payment confirmation...";
        _supportStatusTimer.Start();
    }

    private async void OnVerifyPaymentClick(object sender, RoutedEventArgs e)
    {
        await CheckCurrentCheckoutSessionAsync(showErrors: true);
    }

    /// <summary>
    /// Shell execute hands the URL to the default browser; if that fails, the link is shown for
    /// manual opening.
    /// </summary>
    private static void OpenCheckoutUrl(string checkoutUrl)
    {
        try
        {
            Process.Start(new ProcessStartInfo(checkoutUrl) { UseShellExecute = true });
        }
        catch
        {
            AppMessageBox.Show(
                "CyreDor could not open the PayMongo support checkout page automatically.\n\nPlease open this link manually:\n" + checkoutUrl,
                "PayMongo Support Payment",
                MessageBoxImage.Information,
                owner: null);
        }
    }

    private async void OnSupportStatusTimerTick(object? sender, EventArgs e)
    {
        await CheckCurrentCheckoutSessionAsync(showErrors: false);
    }

    /// <summary>
    /// Shared by the timer and the Verify button; _isCheckingCheckout keeps a second check from
    /// starting while one is awaiting.
    /// </summary>
    private async Task CheckCurrentCheckoutSessionAsync(bool showErrors)
    {
        if (string.IsNullOrWhiteSpace(_checkoutSessionId) || _isCheckingCheckout)
        {
            return;
        }

        _isCheckingCheckout = true;
        VerifyPaymentButton.IsEnabled = false;
        PaymentStatusText.Text = "Checking PayMongo payment...";

        var verifyResult = await OnlineActivationService.VerifySupportCheckoutSessionAsync(_checkoutSessionId);
        if (verifyResult.IsSuccess)
        {
            _supportStatusTimer.Stop();
            DeveloperTipPromptService.DelayAfterSupportSent();
            AppMessageBox.Show(verifyResult.Message, "Support CyreDor", MessageBoxImage.Information, owner: null);
            Close();
            return;
        }

        _isCheckingCheckout = false;
        VerifyPaymentButton.IsEnabled = true;
        PaymentStatusText.Text = "Waiting for PayMongo payment confirmation...";

        if (showErrors)
        {
            AppMessageBox.Show(
                verifyResult.Message,
                "Support Payment Verification",
                MessageBoxImage.Information,
                owner: null);
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        _supportStatusTimer.Stop();
        _supportStatusTimer.Tick -= OnSupportStatusTimerTick;
        base.OnClosed(e);
    }

    private void OnWindowMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        try
        {
            // The window has no title bar, so it is moved by dragging its surface.
            DragMove();
        }
        catch (InvalidOperationException)
        {
            // Ignore drag move timing issues while window is opening or closing.
        }
    }
}
