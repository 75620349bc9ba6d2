/*
 * Runs a premium upgrade through a hosted PayMongo checkout. The first upgrade click asks
 * OnlineActivationService for a checkout session, stores its id and URL, opens the URL in the
 * default browser, shows the verification panel and starts a four-second polling timer. Timer
 * ticks and the verify button both go through CheckCurrentCheckoutSessionAsync, and
 * _isCheckingCheckout lets only one check run at a time. If no session exists yet, the verify
 * button checks a pasted payment id instead. Every successful path ends in
 * CompletePremiumActivation, which stops the timer, raises PremiumActivated and closes the window.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using CyreDor.Application.Services;

namespace CyreDor.UI;

public partial class PremiumAccountWindow : Window
{
    /// <summary>
    /// Started by StartPremiumStatusPolling and stopped both on activation and when the window
    /// closes.
    /// </summary>
    private readonly DispatcherTimer _premiumStatusTimer;
    /// <summary>
    /// Set while a session check is awaiting the service. It is cleared only after a failed check,
    /// because a successful check closes the window.
    /// </summary>
    private bool _isCheckingCheckout;
    /// <summary>
    /// Both stay empty until a checkout is created. Once set, upgrade reuses the URL and verify
    /// checks the session instead of the pasted text.
    /// </summary>
    private string _checkoutSessionId = string.Empty;
    private string _checkoutUrl = string.Empty;

    public PremiumAccountWindow()
    {
        InitializeComponent();
        WindowIconHelper.ApplyTo(this);
        _premiumStatusTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(4)
        };
        // Unhooked in OnClosed.
        _premiumStatusTimer.Tick += OnPremiumStatusTimerTick;
    }

    /// <summary>
    /// Raised by CompletePremiumActivation just before the window closes.
    /// </summary>
    public event EventHandler? PremiumActivated;

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private async void OnUpgradeClick(object sender, RoutedEventArgs e)
    {
        // A session already exists, so the same checkout is reopened instead of creating a second
        // one.
        if (!string.IsNullOrWhiteSpace(_checkoutUrl))
        {
            OpenCheckoutUrl(_checkoutUrl);
            ShowPaymentVerificationPanel();
            StartPremiumStatusPolling();
            return;
        }

        // Both buttons stay disabled during the request so a repeated click cannot start a
        // parallel session. They are re-enabled on either outcome.
        UpgradeButton.IsEnabled = false;
        VerifyPaymentButton.IsEnabled = false;
        PaymentStatusText.Text = "Creating secure PayMongo checkout...";

        var checkoutResult = await OnlineActivationService.CreatePremiumCheckoutSessionAsync();
        if (!checkoutResult.IsSuccess)
        {
            UpgradeButton.IsEnabled = true;
            VerifyPaymentButton.IsEnabled = true;
            PaymentStatusText.Text = "Premium checkout could not be created.";
            AppMessageBox.Show(
                checkoutResult.Message,
                "PayMongo Premium Checkout",
                MessageBoxImage.Information,
                owner: null);
            return;
        }

        // Stored before the browser opens so that later clicks and ticks target this session.
        _checkoutSessionId = checkoutResult.CheckoutSessionId;
        _checkoutUrl = checkoutResult.CheckoutUrl;

        // The box only displays the session id now, since verification uses the stored field
        // rather than this text.
        PaymentIdTextBox.Text = checkoutResult.CheckoutSessionId;
        PaymentIdTextBox.IsReadOnly = true;
        VerifyPaymentButton.IsEnabled = true;
        UpgradeButton.IsEnabled = true;
        UpgradeButton.Content = "Open Checkout";

        OpenCheckoutUrl(_checkoutUrl);
        ShowPaymentVerificationPanel();
        StartPremiumStatusPolling();
    }

    private void ShowPaymentVerificationPanel()
    {
        PaymentVerificationPanel.Visibility = Visibility.Visible;
    }

    private async void OnVerifyPaymentClick(object sender, RoutedEventArgs e)
    {
        // With a session, any pasted text is ignored and failures are shown to the user.
        if (!string.IsNullOrWhiteSpace(_checkoutSessionId))
        {
            await CheckCurrentCheckoutSessionAsync(showErrors: true);
            return;
        }

        // Text is guarded against null and trimmed so whitespace copied from a receipt is not
        // sent.
        var paymentId = (PaymentIdTextBox.Text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(paymentId))
        {
            AppMessageBox.Show(
                "Paste the PayMongo Payment ID from your successful payment receipt first.",
                "Payment ID Required",
                MessageBoxImage.Information,
                owner: null);
            PaymentIdTextBox.Focus();
            return;
        }

        VerifyPaymentButton.IsEnabled = false;
        UpgradeButton.IsEnabled = false;
        PaymentStatusText.Text = "Verifying PayMongo payment...";

        var verifyResult = await OnlineActivationService.VerifyPremiumPaymentAsync(paymentId);
        if (verifyResult.IsSuccess)
        {
            CompletePremiumActivation();
            return;
        }

        VerifyPaymentButton.IsEnabled = true;
        UpgradeButton.IsEnabled = true;
        PaymentStatusText.Text = "Payment not verified yet.";

        AppMessageBox.Show(
            verifyResult.Message,
            "Premium Payment Verification",
            MessageBoxImage.Information,
            owner: null);
    }

    /// <summary>
    /// Shell execute hands the URL to the default browser. On any exception the link is shown for
    /// manual opening, and the method returns false.
    /// </summary>
    private static bool OpenCheckoutUrl(string checkoutUrl)
    {
        try
        {
            var startInfo = new ProcessStartInfo(checkoutUrl)
            {
                UseShellExecute = true
            };

            Process.Start(startInfo);
            return true;
        }
        catch
        {
            AppMessageBox.Show(
                "CyreDor could not open the PayMongo premium checkout page automatically.\n\nPlease open this link manually:\n" + checkoutUrl,
                "PayMongo Premium Payment",
                MessageBoxImage.Information,
                owner: null);
            return false;
        }
    }

    private void StartPremiumStatusPolling()
    {
        // When activation has already happened, it finishes at once and the timer never starts.
        if (OnlineActivationService.IsActivated)
        {
            CompletePremiumActivation();
            return;
        }

        PaymentStatusText.Text = "Checkout opened. Waiting for PayMongo payment confirmation...";
        _premiumStatusTimer.Start();
    }

    private async void OnPremiumStatusTimerTick(object? sender, EventArgs e)
    {
        if (OnlineActivationService.IsActivated)
        {
            CompletePremiumActivation();
            return;
        }

        // Skips this tick when no session exists or a check is still pending, so a check slower
        // than four seconds does not stack requests.
        if (string.IsNullOrWhiteSpace(_checkoutSessionId) || _isCheckingCheckout)
        {
            return;
        }

        await CheckCurrentCheckoutSessionAsync(showErrors: false);
    }

    private async Task CheckCurrentCheckoutSessionAsync(bool showErrors)
    {
        // This guard is repeated here because the verify button calls the method directly, not
        // only the timer.
        if (string.IsNullOrWhiteSpace(_checkoutSessionId) || _isCheckingCheckout)
        {
            return;
        }

        _isCheckingCheckout = true;
        VerifyPaymentButton.IsEnabled = false;
        PaymentStatusText.Text = "Checking PayMongo payment...";

        var verifyResult = await OnlineActivationService.VerifyPremiumCheckoutSessionAsync(_checkoutSessionId);
        if (verifyResult.IsSuccess)
        {
            CompletePremiumActivation();
            return;
        }

        _isCheckingCheckout = false;
        VerifyPaymentButton.IsEnabled = true;
        PaymentStatusText.Text = "Waiting for PayMongo payment confirmation...";

        // Timer ticks pass false, so a failed background poll only updates the status text.
        if (showErrors)
        {
            AppMessageBox.Show(
                verifyResult.Message,
                "Premium Payment Verification",
                MessageBoxImage.Information,
                owner: null);
        }
    }

    private void CompletePremiumActivation()
    {
        // The timer stops before subscribers run, so no further tick starts a check during the
        // handoff.
        _premiumStatusTimer.Stop();
        PaymentStatusText.Text = "Premium Account activated.";
        PremiumActivated?.Invoke(this, EventArgs.Empty);
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Stopping and unhooking the timer here covers every close path, including the close
        // button with polling still active.
        _premiumStatusTimer.Stop();
        _premiumStatusTimer.Tick -= OnPremiumStatusTimerTick;
        base.OnClosed(e);
    }

    private void OnWindowMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Dragging starts only while the left button is actually down.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        try
        {
            DragMove();
        }
        catch (InvalidOperationException)
        {
            // Ignore drag move timing issues while window is opening or closing.
        }
    }
}
