/*
 * Runs a two-step activation dialog: the user pays, submits payment proof with name and email,
 * then enters the emailed activation code. Payment details and QR images come from the activation
 * config, with built-in fallbacks when paths or values are missing. Submitting proof first saves a
 * timestamped folder under the roaming application data folder, then uploads the details through
 * OnlineActivationService. After a successful upload, a pending-state file is written so later
 * openings skip straight to the code-entry step. That file is deleted by a successful activation
 * or by going back to payment.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using CyreDor.Application.Services;
using Microsoft.Win32;

namespace CyreDor.UI;

public partial class ActivationWindow : Window
{
    /// <summary>
    /// Fixed text shown in the payment step; the screenshot proof uses QrPaymentReference as its
    /// reference number, so that constant also ends up in saved folder names.
    /// </summary>
    private const string PaymentAmountText = "PHP 299";
    /// <summary>
    /// Serves two roles: the account name used when the config leaves it blank, and the folder name
    /// under the roaming application data folder that holds both the pending-state file and the
    /// PaymentProofs folder.
    /// </summary>
    private const string DefaultPaymentAccountName = "CyreDor";
    /// <summary>
    /// Shown when the configured number is blank or still contains an "XXXX" run; see
    /// NormalizePaymentAccountNumber.
    /// </summary>
    private const string DefaultPaymentAccountNumber = "09XX XXX 0000";
    private const string QrPaymentReference = "QR Code Payment";
    private const string PendingActivationSubmissionFileName = "pending-activation-submission.json";
    /// <summary>
    /// Computed on every access, so each read, write and delete of the pending state resolves the
    /// same file: ApplicationData, then the DefaultPaymentAccountName folder, then the JSON file
    /// name.
    /// </summary>
    private static string PendingActivationSubmissionFilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        DefaultPaymentAccountName,
        PendingActivationSubmissionFileName);
    /// <summary>
    /// Shared by the pending-state file and payment-proof.json, so both are written as indented,
    /// human-readable JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Read once when the window is constructed; config changes made afterwards are not seen until
    /// a new window is created.
    /// </summary>
    private readonly ActivationPaymentConfig _paymentConfig = OnlineActivationService.GetPaymentConfig();

    /// <summary>
    /// Guards against overlapping activation requests from repeated clicks while an await is in
    /// flight; it also stops OnActivationCodeChanged from hiding the progress status.
    /// </summary>
    private bool _isActivating;
    private bool _isSubmittingPaymentProof;
    /// <summary>
    /// Re-entrancy guard: assigning TextBox.Text inside the TextChanged handler raises TextChanged
    /// again, and this flag makes that nested call return at once.
    /// </summary>
    private bool _isFormattingNameFields;
    /// <summary>
    /// Set only by the file dialog and never cleared, so a file chosen earlier stays selected even
    /// after the proof method is switched to reference number.
    /// </summary>
    private string _paymentScreenshotPath = string.Empty;

    public ActivationWindow()
    {
        InitializeComponent();
        WindowIconHelper.ApplyTo(this);
        // Clip and panel setup wait for Loaded because named elements have no ActualWidth and the
        // config-driven images need the combo boxes populated.
        Loaded += OnLoaded;
        SizeChanged += OnWindowSizeChanged;
    }

    /// <summary>
    /// Rewrites the name box in title case as the user types, restoring the caret afterwards. If
    /// the text is already formatted it returns early, which also ends the cycle caused by its own
    /// assignment.
    /// </summary>
    private void OnNameFieldTextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isFormattingNameFields || sender is not TextBox textBox)
        {
            return;
        }

        var formattedText = ToTitleCaseName(textBox.Text);
        if (string.Equals(textBox.Text, formattedText, StringComparison.Ordinal))
        {
            return;
        }

        // The clamps keep the selection inside the new text in case its length changed. For
        // example, a start of 12 in a 10-character result becomes 10, and the length becomes
        // min(old length, 0) = 0.
        var selectionStart = Math.Min(textBox.SelectionStart, formattedText.Length);
        var selectionLength = Math.Min(textBox.SelectionLength, formattedText.Length - selectionStart);

        _isFormattingNameFields = true;
        textBox.Text = formattedText;
        textBox.SelectionStart = selectionStart;
        textBox.SelectionLength = selectionLength;
        _isFormattingNameFields = false;
    }

    /// <summary>
    /// Lowercases first because TextInfo.ToTitleCase leaves all-uppercase words unchanged. With
    /// lowercasing, "mIXED cASE" becomes "mixed case" and then "Mixed Case". Blank or null input is
    /// returned unchanged.
    /// </summary>
    private static string ToTitleCaseName(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        var culture = System.Globalization.CultureInfo.CurrentCulture;
        return culture.TextInfo.ToTitleCase(value.ToLower(culture));
    }

    /// <summary>
    /// Order matters here. ShowStatus replaces the message text, so when a pending submission
    /// exists the "not configured" warning is overwritten by the waiting message from
    /// ShowActivationPanelAfterSubmission.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        UpdateRoundedWindowClip();
        SetActivationShortcutVisible(true);
        ShowPaymentDetails();
        var status = OnlineActivationService.GetStatus();
        if (!status.IsConfigured)
        {
            ShowStatus("Online activation is not configured yet. Admin can open Settings, create the activation config, then restart CyreDor.", true);
        }

        if (HasPendingActivationSubmission())
        {
            ShowActivationPanelAfterSubmission();
        }
        else
        {
            FirstNameTextBox.Focus();
        }
    }

    private void OnWindowSizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateRoundedWindowClip();
    }

    /// <summary>
    /// Clips the content to a rounded rectangle that matches the shell border, using the top-left
    /// radius for all four corners. It is skipped while the layout has no size yet, because a
    /// zero-size rectangle would hide everything.
    /// </summary>
    private void UpdateRoundedWindowClip()
    {
        if (ActivationContentClip.ActualWidth <= 0 || ActivationContentClip.ActualHeight <= 0)
        {
            return;
        }

        var cornerRadius = ActivationShellBorder.CornerRadius.TopLeft;
        ActivationContentClip.Clip = new System.Windows.Media.RectangleGeometry(
            new Rect(0, 0, ActivationContentClip.ActualWidth, ActivationContentClip.ActualHeight),
            cornerRadius,
            cornerRadius);
    }

    /// <summary>
    /// On failure the service message is shown and the window stays open. On success the pending
    /// state is removed and the dialog closes with a true result; setting DialogResult requires the
    /// window to have been opened with ShowDialog.
    /// </summary>
    private async void OnActivateClick(object sender, RoutedEventArgs e)
    {
        if (_isActivating)
        {
            return;
        }

        _isActivating = true;
        ActivateButton.IsEnabled = false;
        ShowStatus("Checking payment and activation online...", false);

        try
        {
            var result = await OnlineActivationService.ActivateAsync(ActivationCodeTextBox.Text);
            if (!result.IsSuccess)
            {
                ShowStatus(result.Message, true);
                return;
            }

            ShowStatus(result.Message, false);
            ClearPendingActivationSubmission();
            DialogResult = true;
            Close();
        }
        finally
        {
            // Runs even after Close on success. Resetting the flag and button matters on the
            // failure path, so the user can correct the code and retry.
            _isActivating = false;
            ActivateButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// The IsLoaded check ignores selection events raised while the XAML is still being built,
    /// before the popup elements and config-driven images are ready.
    /// </summary>
    private void OnPaymentMethodChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded)
        {
            return;
        }

        ShowPaymentDetails();
    }

    /// <summary>
    /// Switches the proof input between a screenshot picker and a reference-number box.
    /// IsReferenceProofSelected matches the item text exactly, ignoring case, so renaming that
    /// combo item in XAML would silently select the screenshot path.
    /// </summary>
    private void OnProofMethodChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded)
        {
            return;
        }

        var useReference = IsReferenceProofSelected();
        UploadScreenshotButton.Visibility = useReference ? Visibility.Collapsed : Visibility.Visible;
        ReferenceNumberTextBox.Visibility = useReference ? Visibility.Visible : Visibility.Collapsed;
        ScreenshotFileText.Visibility = useReference ? Visibility.Collapsed : Visibility.Visible;

        if (useReference)
        {
            ReferenceNumberTextBox.Focus();
        }
    }

    /// <summary>
    /// Refreshes the details before showing the popup so it reflects the payment method currently
    /// selected.
    /// </summary>
    private void OnOpenPaymentQrPopupClick(object sender, RoutedEventArgs e)
    {
        ShowPaymentDetails();
        PaymentQrPopupOverlay.Visibility = Visibility.Visible;
    }

    private void OnClosePaymentQrPopupClick(object sender, RoutedEventArgs e)
    {
        PaymentQrPopupOverlay.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// The filter offers PDF and webp files, but BuildScreenshotUpload labels both as
    /// application/octet-stream because only jpg, png, bmp and gif map to image types.
    /// </summary>
    private void OnBrowseScreenshotClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Select payment screenshot",
            Filter = "Image files|*.png;*.jpg;*.jpeg;*.bmp;*.webp|PDF files|*.pdf|All files|*.*",
            Multiselect = false
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        _paymentScreenshotPath = dialog.FileName;
        ScreenshotFileText.Text = Path.GetFileName(dialog.FileName);
    }

    /// <summary>
    /// Validates, saves locally, then uploads. The local save runs before
    /// BuildPaymentProofSubmission, so a too-large screenshot still leaves a saved folder before
    /// the exception reaches the catch block. Only a successful upload copies the email text,
    /// writes the pending state and switches to code entry.
    /// </summary>
    private async void OnPreparePaymentProofClick(object sender, RoutedEventArgs e)
    {
        if (_isSubmittingPaymentProof)
        {
            return;
        }

        if (!TryBuildPaymentProof(out var proof))
        {
            return;
        }

        _isSubmittingPaymentProof = true;
        PreparePaymentProofButton.IsEnabled = false;
        try
        {
            // The screenshot path is passed whatever proof method is selected, so a file browsed
            // earlier is copied and uploaded alongside a typed reference number.
            var savedFolder = SavePaymentProof(proof, _paymentScreenshotPath);
            var result = await OnlineActivationService.SubmitPaymentProofAsync(
                BuildPaymentProofSubmission(proof, _paymentScreenshotPath));
            if (!result.IsSuccess)
            {
                ShowActivationMessage(
                    "Payment Proof Not Sent",
                    $"The proof was saved on this computer, but it was not sent to the admin dashboard. Details: {result.Message}",
                    MessageBoxImage.Warning);
                ShowStatus("Payment proof was saved locally but not linked online.", true);
                return;
            }

            // The email body goes to the clipboard so the user can paste it; it lists the local
            // folder and screenshot path.
            Clipboard.SetText(proof.BuildEmailBody(savedFolder, _paymentScreenshotPath));
            ShowActivationMessage(
                "Payment Proof Submitted",
                "Submitted successfully. The verification process may take several minutes. Please wait for the email message containing your CyreDor activation code.",
                MessageBoxImage.Information);
            SavePendingActivationSubmission(proof);
            ShowActivationPanelAfterSubmission();
        }
        catch (Exception ex)
        {
            ShowActivationMessage("Payment Proof Error", $"Could not save the payment proof details. Details: {ex.Message}", MessageBoxImage.Error);
        }
        finally
        {
            _isSubmittingPaymentProof = false;
            // After a successful submission the payment panel is collapsed, so the button stays
            // disabled until OnBackToPaymentClick enables it again.
            PreparePaymentProofButton.IsEnabled = PaymentStepPanel.Visibility == Visibility.Visible;
        }
    }

    /// <summary>
    /// Shared by the successful-submission path and OnLoaded when the pending file says a code is
    /// awaited; it hides the shortcut because the user is already on the code step.
    /// </summary>
    private void ShowActivationPanelAfterSubmission()
    {
        PaymentStepPanel.Visibility = Visibility.Collapsed;
        ActivationStepPanel.Visibility = Visibility.Visible;
        SetActivationShortcutVisible(false);
        ShowStatus("Payment proof submitted. Verification may take several minutes. Please wait for the activation code sent to your email.", false);
        ActivationCodeTextBox.Focus();
    }

    /// <summary>
    /// Lets a user who already has a code skip payment without creating any pending state; unlike
    /// the post-submission path, it hides the status panel instead of showing a message.
    /// </summary>
    private void OnHaveActivationCodeClick(object sender, RoutedEventArgs e)
    {
        PaymentQrPopupOverlay.Visibility = Visibility.Collapsed;
        PaymentStepPanel.Visibility = Visibility.Collapsed;
        ActivationStepPanel.Visibility = Visibility.Visible;
        SetActivationShortcutVisible(false);
        StatusPanel.Visibility = Visibility.Collapsed;
        ActivationCodeTextBox.Focus();
    }

    /// <summary>
    /// Clearing the pending file here means the next time the window opens it starts at the payment
    /// step again.
    /// </summary>
    private void OnBackToPaymentClick(object sender, RoutedEventArgs e)
    {
        PaymentQrPopupOverlay.Visibility = Visibility.Collapsed;
        ActivationStepPanel.Visibility = Visibility.Collapsed;
        PaymentStepPanel.Visibility = Visibility.Visible;
        SetActivationShortcutVisible(true);
        StatusPanel.Visibility = Visibility.Collapsed;
        PreparePaymentProofButton.IsEnabled = true;
        ClearPendingActivationSubmission();
        FirstNameTextBox.Focus();
    }

    private void SetActivationShortcutVisible(bool isVisible)
    {
        HaveActivationCodeButton.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Closes with the same true result as a successful activation, so the caller cannot tell the
    /// two apart from DialogResult alone.
    /// </summary>
    private void OnAdminLoginClick(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Hides stale status as soon as the code is edited, but not during an activation request, when
    /// the progress message must stay visible.
    /// </summary>
    private void OnActivationCodeChanged(object sender, RoutedEventArgs e)
    {
        if (!_isActivating)
        {
            StatusPanel.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Error and non-error messages differ only in the two colour pairs chosen by isError.
    /// </summary>
    private void ShowStatus(string message, bool isError)
    {
        StatusPanel.Visibility = Visibility.Visible;
        StatusPanel.Background = BrushFrom(isError ? "#FDE8E8" : "#E8F7EF");
        StatusText.Foreground = BrushFrom(isError ? "#9B2C2C" : "#216E46");
        StatusText.Text = message;
    }

    /// <summary>
    /// Shows an in-window overlay instead of a system message box; MessageBoxImage only chooses the
    /// badge glyph and colours, and any value other than Error or Warning is styled like
    /// Information.
    /// </summary>
    private void ShowActivationMessage(string title, string message, MessageBoxImage icon)
    {
        ActivationMessageTitleText.Text = title;
        ActivationMessageBodyText.Text = message;

        var (iconText, background, border, iconForeground) = icon switch
        {
            MessageBoxImage.Error => ("X", "#FDE8E8", "#F2B9B9", "#B42318"),
            MessageBoxImage.Warning => ("!", "#FFF4D8", "#E6B24B", "#B27100"),
            MessageBoxImage.Information => ("i", "#DFF8FA", "#7BD3DF", "#0E7E86"),
            _ => ("i", "#DFF8FA", "#7BD3DF", "#0E7E86")
        };

        ActivationMessageIconText.Text = iconText;
        ActivationMessageIconBadge.Background = BrushFrom(background);
        ActivationMessageIconBadge.BorderBrush = BrushFrom(border);
        ActivationMessageIconText.Foreground = BrushFrom(iconForeground);
        ActivationMessageOverlay.Visibility = Visibility.Visible;
    }

    private void OnCloseActivationMessageClick(object sender, RoutedEventArgs e)
    {
        ActivationMessageOverlay.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// ColorConverter parses the hex string; a malformed string would throw, and every caller
    /// passes a literal.
    /// </summary>
    private static System.Windows.Media.Brush BrushFrom(string color)
    {
        return new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(color));
    }

    /// <summary>
    /// Any missing, unreadable or unparsable file counts as "no pending submission". A corrupt file
    /// is left in place rather than deleted.
    /// </summary>
    private static bool HasPendingActivationSubmission()
    {
        try
        {
            if (!File.Exists(PendingActivationSubmissionFilePath))
            {
                return false;
            }

            var json = File.ReadAllText(PendingActivationSubmissionFilePath);
            var state = JsonSerializer.Deserialize<PendingActivationSubmissionState>(json, JsonOptions);
            // Only this flag is read back; the saved names, email and UTC time are written but not
            // used when the window opens.
            return state?.IsWaitingForActivationCode ?? false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Creates the parent folder first, because on first use the application data subfolder may not
    /// exist and WriteAllText would fail.
    /// </summary>
    private static void SavePendingActivationSubmission(PaymentProofRequest proof)
    {
        try
        {
            var directory = Path.GetDirectoryName(PendingActivationSubmissionFilePath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var state = new PendingActivationSubmissionState
            {
                IsWaitingForActivationCode = true,
                FirstName = proof.FirstName,
                LastName = proof.LastName,
                MiddleInitial = proof.MiddleInitial,
                Email = proof.Email,
                SubmittedAtUtc = DateTime.UtcNow
            };
            File.WriteAllText(PendingActivationSubmissionFilePath, JsonSerializer.Serialize(state, JsonOptions));
        }
        catch
        {
            // Best-effort convenience state only. Do not block activation.
        }
    }

    /// <summary>
    /// Called on successful activation and when returning to payment, so the next opening starts at
    /// the correct step.
    /// </summary>
    private static void ClearPendingActivationSubmission()
    {
        try
        {
            if (File.Exists(PendingActivationSubmissionFilePath))
            {
                File.Delete(PendingActivationSubmissionFilePath);
            }
        }
        catch
        {
            // Best-effort cleanup only. Do not block activation.
        }
    }

    /// <summary>
    /// Returns false after showing a warning overlay at the first failed check, checking in this
    /// order: names and email, email shape, screenshot, then reference. The out value is null on
    /// failure and must not be used.
    /// </summary>
    private bool TryBuildPaymentProof(out PaymentProofRequest proof)
    {
        proof = null!;

        var firstName = FirstNameTextBox.Text.Trim();
        var lastName = LastNameTextBox.Text.Trim();
        var email = EmailTextBox.Text.Trim();
        var useReference = IsReferenceProofSelected();
        var reference = ReferenceNumberTextBox.Text.Trim();

        if (string.IsNullOrWhiteSpace(firstName) ||
            string.IsNullOrWhiteSpace(lastName) ||
            string.IsNullOrWhiteSpace(email))
        {
            ShowActivationMessage("Missing Details", "First name, last name, and email address are required before payment verification.", MessageBoxImage.Warning);
            return false;
        }

        // Only checks that the address contains both '@' and '.': "a@b" is rejected, while "a.b@c"
        // passes.
        if (!email.Contains('@', StringComparison.Ordinal) || !email.Contains('.', StringComparison.Ordinal))
        {
            ShowActivationMessage("Invalid Email", "Enter a valid email address so the activation code can be sent after payment verification.", MessageBoxImage.Warning);
            return false;
        }

        // The screenshot must still exist on disk at submit time, not just have been picked,
        // because it is copied and uploaded later.
        if (!useReference && (string.IsNullOrWhiteSpace(_paymentScreenshotPath) || !File.Exists(_paymentScreenshotPath)))
        {
            ShowActivationMessage("Screenshot Needed", "Upload or select the payment screenshot before continuing.", MessageBoxImage.Warning);
            return false;
        }

        if (useReference && string.IsNullOrWhiteSpace(reference))
        {
            ShowActivationMessage("Reference Number Needed", "Enter the GCash or PayMaya reference number before continuing.", MessageBoxImage.Warning);
            return false;
        }

        proof = new PaymentProofRequest
        {
            FirstName = firstName,
            LastName = lastName,
            MiddleInitial = MiddleInitialTextBox.Text.Trim().TrimEnd('.'),
            Email = email,
            PaymentMethod = GetSelectedPaymentMethod(),
            ProofMethod = useReference ? "Input Reference No." : "Upload Screenshot",
            ReferenceNumber = useReference ? reference : QrPaymentReference,
            SubmittedAtLocal = DateTime.Now
        };

        return true;
    }

    /// <summary>
    /// Fills the popup from the selected method. The QR lookup receives the display name, which
    /// GetDefaultQrPath accepts alongside the stored method name.
    /// </summary>
    private void ShowPaymentDetails()
    {
        var details = GetSelectedPaymentDetails();
        var displayMethod = GetPaymentDisplayName(details.Method);
        var qrSource = LoadQrSource(details.QrPath, displayMethod);

        PaymentPopupLogoImage.Source = LoadPaymentLogoSource(details.Method, displayMethod);
        PaymentPopupAccountNameText.Text = details.AccountName;
        PaymentPopupAccountText.Text = $"Number: {details.AccountNumber}";
        PaymentPopupQrImage.Source = qrSource;
    }

    private bool IsReferenceProofSelected()
    {
        return string.Equals(GetSelectedComboBoxText(ProofMethodComboBox), "Input Reference No.", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The method is always one of two values, so every field comes from one of two config
    /// branches; anything that is not the alternate method name uses the default method's fields.
    /// </summary>
    private PaymentDetails GetSelectedPaymentDetails()
    {
        var method = GetSelectedPaymentMethod();
        var isMaya = string.Equals(method, "PayMaya", StringComparison.OrdinalIgnoreCase);

        var accountName = isMaya
            ? _paymentConfig.PayMayaAccountName
            : _paymentConfig.GCashAccountName;

        var accountNumber = isMaya
            ? _paymentConfig.PayMayaAccountNumber
            : _paymentConfig.GCashAccountNumber;

        var qrPath = isMaya
            ? _paymentConfig.PayMayaQrImagePath
            : _paymentConfig.GCashQrImagePath;

        return new PaymentDetails(
            method,
            NormalizePaymentAccountName(accountName),
            NormalizePaymentAccountNumber(accountNumber),
            qrPath);
    }

    private static string NormalizePaymentAccountName(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? DefaultPaymentAccountName : value.Trim();
    }

    /// <summary>
    /// Treats a number still containing "XXXX", in any letter case, as unset. For example, "12 XXXX
    /// 34" shows DefaultPaymentAccountNumber instead.
    /// </summary>
    private static string NormalizePaymentAccountNumber(string value)
    {
        var trimmed = value.Trim();
        return string.IsNullOrWhiteSpace(trimmed) || trimmed.Contains("XXXX", StringComparison.OrdinalIgnoreCase)
            ? DefaultPaymentAccountNumber
            : trimmed;
    }

    /// <summary>
    /// Anything other than the alternate name, including no selection, falls back to the default
    /// method, so callers always get one of two known strings.
    /// </summary>
    private string GetSelectedPaymentMethod()
    {
        var selectedMethod = GetSelectedComboBoxText(PaymentMethodComboBox);
        return string.Equals(selectedMethod, "PayMaya", StringComparison.OrdinalIgnoreCase)
            ? "PayMaya"
            : "GCash";
    }

    /// <summary>
    /// Handles both ComboBoxItem entries and plain items; returns an empty string when nothing is
    /// selected.
    /// </summary>
    private static string GetSelectedComboBoxText(ComboBox comboBox)
    {
        return comboBox.SelectedItem is ComboBoxItem item
            ? item.Content?.ToString() ?? string.Empty
            : comboBox.SelectedItem?.ToString() ?? string.Empty;
    }

    private static string GetPaymentDisplayName(string method)
    {
        return string.Equals(method, "PayMaya", StringComparison.OrdinalIgnoreCase)
            ? "Maya"
            : method;
    }

    /// <summary>
    /// Tries the logo file under the application folder, then draws a text badge with the display
    /// name if it cannot be loaded.
    /// </summary>
    private static System.Windows.Media.ImageSource? LoadPaymentLogoSource(string method, string displayMethod)
    {
        return TryLoadQrSource(GetPaymentLogoPath(method)) ?? CreatePaymentLogoPlaceholderSource(displayMethod);
    }

    private static string GetPaymentLogoPath(string method)
    {
        return string.Equals(method, "PayMaya", StringComparison.OrdinalIgnoreCase)
            ? "Assets/payments/maya-logo.png"
            : "Assets/payments/gcash-logo.png";
    }

    private static System.Windows.Media.ImageSource? LoadQrSource(string path, string method)
    {
        // The configured QR path is tried first, then the image looked up by payment method under
        // the application folder, and the placeholder is drawn when neither can be read.
        return TryLoadQrSource(path) ?? TryLoadQrSource(GetDefaultQrPath(method)) ?? CreateQrPlaceholderSource(method);
    }

    private static string GetDefaultQrPath(string method)
    {
        return string.Equals(method, "PayMaya", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(method, "Maya", StringComparison.OrdinalIgnoreCase)
            ? "Assets/payments/maya-qr.png"
            : "Assets/payments/gcash-qr.png";
    }

    /// <summary>
    /// Downloads http and https URLs, waiting synchronously, so the UI thread can wait up to the
    /// 8-second timeout. Other paths are resolved locally. Any exception, including a bad image,
    /// returns null so the caller's fallback chain continues.
    /// </summary>
    private static System.Windows.Media.ImageSource? TryLoadQrSource(string path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }

            if (Uri.TryCreate(path, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                using var httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
                var bytes = httpClient.GetByteArrayAsync(uri).GetAwaiter().GetResult();
                return CreateBitmapSource(bytes);
            }

            var localPath = ResolveLocalQrPath(path);
            if (string.IsNullOrWhiteSpace(localPath) || !File.Exists(localPath))
            {
                return null;
            }

            return CreateBitmapSource(File.ReadAllBytes(localPath));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Handles three kinds of path: file URIs become local paths, fully qualified paths are
    /// returned as-is, and anything else is treated as relative to the application folder. For
    /// example, "Assets/payments/x.png" becomes BaseDirectory\Assets\payments\x.png on Windows.
    /// </summary>
    private static string ResolveLocalQrPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        if (Uri.TryCreate(path, UriKind.Absolute, out var uri) && uri.IsFile)
        {
            return uri.LocalPath;
        }

        if (Path.IsPathFullyQualified(path))
        {
            return path;
        }

        var normalized = path.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
        return Path.Combine(AppContext.BaseDirectory, normalized);
    }

    /// <summary>
    /// OnLoad caching decodes the whole image during EndInit, which is what allows the stream to be
    /// disposed when the method returns. Freeze then makes the bitmap read-only and usable from
    /// other threads.
    /// </summary>
    private static System.Windows.Media.ImageSource CreateBitmapSource(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes);
        var bitmap = new System.Windows.Media.Imaging.BitmapImage();
        bitmap.BeginInit();
        bitmap.StreamSource = stream;
        bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Renders a 240x120 rounded badge with the name centred. The DPI is taken from the main
    /// window, or from a new window when there is none.
    /// </summary>
    private static System.Windows.Media.ImageSource CreatePaymentLogoPlaceholderSource(string displayMethod)
    {
        var visual = new System.Windows.Media.DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            var background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(240, 252, 252));
            var textBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(18, 49, 55));
            background.Freeze();
            textBrush.Freeze();

            context.DrawRoundedRectangle(background, null, new Rect(0, 0, 240, 120), 20, 20);
            var text = new System.Windows.Media.FormattedText(
            displayMethod,
            System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            new System.Windows.Media.Typeface(App.InterFontFamily, System.Windows.FontStyles.Normal, System.Windows.FontWeights.Bold, System.Windows.FontStretches.Normal),
            34,
                textBrush,
                System.Windows.Media.VisualTreeHelper.GetDpi(System.Windows.Application.Current.MainWindow ?? new System.Windows.Window()).PixelsPerDip);
            // Centres the text: with a 100-pixel-wide label, x = (240 - 100) / 2 = 70.
            context.DrawText(text, new System.Windows.Point((240 - text.Width) / 2, (120 - text.Height) / 2));
        }

        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(240, 120, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    private static System.Windows.Media.ImageSource CreateQrPlaceholderSource(string method)
    {
        var border = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(191, 227, 232));
        var accent = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 125, 138));
        var muted = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(88, 114, 122));
        border.Freeze();
        accent.Freeze();
        muted.Freeze();

        var visual = new System.Windows.Media.DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            context.DrawRoundedRectangle(System.Windows.Media.Brushes.White, new System.Windows.Media.Pen(border, 2), new Rect(1, 1, 268, 268), 24, 24);
            DrawQrFinder(context, 36, 36, accent);
            // The markers are placed symmetrically: the right marker ends at 186 + 48 = 234, which
            // leaves the same 36-pixel margin as on the left (270 - 234 = 36).
            DrawQrFinder(context, 186, 36, accent);
            DrawQrFinder(context, 36, 186, accent);

            var title = new System.Windows.Media.FormattedText(
                $"{method} QR",
            System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            new System.Windows.Media.Typeface(App.InterFontFamily, System.Windows.FontStyles.Normal, System.Windows.FontWeights.SemiBold, System.Windows.FontStretches.Normal),
                22,
                accent,
                1);
            context.DrawText(title, new System.Windows.Point((270 - title.Width) / 2, 110));

            var note = new System.Windows.Media.FormattedText(
                "Add QR image path\nin activation-config.json",
            System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            new System.Windows.Media.Typeface(App.InterFontFamily, System.Windows.FontStyles.Normal, System.Windows.FontWeights.Normal, System.Windows.FontStretches.Normal),
                13,
                muted,
                1)
            {
                TextAlignment = System.Windows.TextAlignment.Center,
                MaxTextWidth = 210
            };
            // Starting at x = 30 with MaxTextWidth 210 ends the text at 240, which leaves equal
            // 30-pixel margins.
            context.DrawText(note, new System.Windows.Point(30, 144));
        }

        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(270, 270, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Draws one marker: a 48-pixel outlined square with a filled 16-pixel square at offset 16,
    /// centred because 16 + 16 + 16 = 48.
    /// </summary>
    private static void DrawQrFinder(System.Windows.Media.DrawingContext drawingContext, double x, double y, System.Windows.Media.Brush brush)
    {
        drawingContext.DrawRectangle(null, new System.Windows.Media.Pen(brush, 5), new Rect(x, y, 48, 48));
        drawingContext.DrawRectangle(brush, null, new Rect(x + 16, y + 16, 16, 16));
    }

    /// <summary>
    /// Writes payment-proof.json and, if present, a copy of the screenshot named payment-proof plus
    /// its original extension. The folder name is the local time, to the second, followed by the
    /// sanitised reference, so two submissions in the same second with the same reference share a
    /// folder and overwrite each other.
    /// </summary>
    private static string SavePaymentProof(PaymentProofRequest proof, string screenshotPath)
    {
        var root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            DefaultPaymentAccountName,
            "PaymentProofs");
        var folderName = $"{DateTime.Now:yyyyMMdd-HHmmss}-{SanitizeFileName(proof.ReferenceNumber)}";
        var paymentFolder = Path.Combine(root, folderName);
        Directory.CreateDirectory(paymentFolder);

        File.WriteAllText(
            Path.Combine(paymentFolder, "payment-proof.json"),
            JsonSerializer.Serialize(proof, JsonOptions));

        if (!string.IsNullOrWhiteSpace(screenshotPath) && File.Exists(screenshotPath))
        {
            var targetPath = Path.Combine(paymentFolder, "payment-proof" + Path.GetExtension(screenshotPath));
            File.Copy(screenshotPath, targetPath, overwrite: true);
        }

        return paymentFolder;
    }

    private static PaymentProofSubmission BuildPaymentProofSubmission(PaymentProofRequest proof, string screenshotPath)
    {
        var (fileName, mimeType, base64) = BuildScreenshotUpload(screenshotPath);
        return new PaymentProofSubmission
        {
            FirstName = proof.FirstName,
            LastName = proof.LastName,
            MiddleInitial = proof.MiddleInitial,
            Email = proof.Email,
            PaymentMethod = proof.PaymentMethod,
            ProofMethod = proof.ProofMethod,
            ReferenceNumber = proof.ReferenceNumber,
            ScreenshotFileName = fileName,
            ScreenshotMimeType = mimeType,
            ScreenshotBase64 = base64,
            SubmittedAtLocal = proof.SubmittedAtLocal
        };
    }

    /// <summary>
    /// Returns three empty strings when there is no readable file. Files up to 4 * 1024 * 1024 =
    /// 4,194,304 bytes pass; one byte more throws, and OnPreparePaymentProofClick reports that as
    /// an error.
    /// </summary>
    private static (string FileName, string MimeType, string Base64) BuildScreenshotUpload(string screenshotPath)
    {
        if (string.IsNullOrWhiteSpace(screenshotPath) || !File.Exists(screenshotPath))
        {
            return (string.Empty, string.Empty, string.Empty);
        }

        var fileInfo = new FileInfo(screenshotPath);
        if (fileInfo.Length > 4 * 1024 * 1024)
        {
            throw new InvalidOperationException("The screenshot is too large. Please upload an image below 4 MB.");
        }

        var mimeType = fileInfo.Extension.ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".bmp" => "image/bmp",
            ".gif" => "image/gif",
            _ => "application/octet-stream"
        };

        return (
            fileInfo.Name,
            mimeType,
            Convert.ToBase64String(File.ReadAllBytes(screenshotPath)));
    }

    /// <summary>
    /// Opens the default mail client with a mailto URI when a proof address is configured. Subject
    /// and body are percent-escaped so spaces and line breaks survive, and launch failures are
    /// ignored.
    /// </summary>
    private void TryOpenPaymentEmail(PaymentProofRequest proof, string body)
    {
        if (string.IsNullOrWhiteSpace(_paymentConfig.PaymentProofEmail))
        {
            return;
        }

        try
        {
            var subject = Uri.EscapeDataString($"CyreDor payment proof - {proof.FullName}");
            var encodedBody = Uri.EscapeDataString(body);
            var uri = $"mailto:{_paymentConfig.PaymentProofEmail}?subject={subject}&body={encodedBody}";
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri)
            {
                UseShellExecute = true
            });
        }
        catch
        {
            // The payment proof is already saved, so a failed mail client launch should not block the user.
        }
    }

    /// <summary>
    /// Replaces each character that is invalid in a file name with '-', so "AB/12" becomes "AB-12".
    /// A blank result falls back to "proof".
    /// </summary>
    private static string SanitizeFileName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var sanitized = new string(value.Select(character => invalid.Contains(character) ? '-' : character).ToArray());
        return string.IsNullOrWhiteSpace(sanitized) ? "proof" : sanitized.Trim();
    }

    /// <summary>
    /// The window has no system title bar to drag, so a left-button press anywhere that reaches
    /// this handler moves the window.
    /// </summary>
    private void OnWindowMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    /// <summary>
    /// Local record of a submission, serialised into payment-proof.json and copied into the upload
    /// model by BuildPaymentProofSubmission.
    /// </summary>
    private sealed class PaymentProofRequest
    {
        public string FirstName { get; set; } = string.Empty;

        public string LastName { get; set; } = string.Empty;

        public string MiddleInitial { get; set; } = string.Empty;

        public string Email { get; set; } = string.Empty;

        public string PaymentMethod { get; set; } = string.Empty;

        public string ProofMethod { get; set; } = string.Empty;

        public string ReferenceNumber { get; set; } = string.Empty;

        public DateTime SubmittedAtLocal { get; set; } = DateTime.Now;

        /// <summary>
        /// Joins the parts with a dotted middle initial: "A", "B" and "C" give "A B. C", and an
        /// empty middle gives "A C". The double-space replace and the final Trim tidy blank parts.
        /// </summary>
        public string FullName
        {
            get
            {
                var middle = string.IsNullOrWhiteSpace(MiddleInitial)
                    ? string.Empty
                    : $" {MiddleInitial.Trim().TrimEnd('.')}.";
                return $"{FirstName.Trim()}{middle} {LastName.Trim()}".Replace("  ", " ").Trim();
            }
        }

        public string BuildEmailBody(string savedFolder, string screenshotPath)
        {
            var builder = new StringBuilder();
            builder.AppendLine("CyreDor payment verification request");
            builder.AppendLine();
            builder.AppendLine($"Full Name: {FullName}");
            builder.AppendLine($"Email Address: {Email}");
            builder.AppendLine($"Payment Method: {PaymentMethod}");
            builder.AppendLine($"Proof Method: {ProofMethod}");
            builder.AppendLine($"Payment Reference: {ReferenceNumber}");
            // The hh:mm tt format gives a 12-hour clock with an AM/PM designator.
            builder.AppendLine($"Submitted: {SubmittedAtLocal:yyyy-MM-dd hh:mm tt}");
            builder.AppendLine();
            builder.AppendLine("Screenshot Proof:");
            builder.AppendLine(string.IsNullOrWhiteSpace(screenshotPath) ? "Not selected" : screenshotPath);
            builder.AppendLine();
            builder.AppendLine("Local saved proof folder:");
            builder.AppendLine(savedFolder);
            builder.AppendLine();
            builder.AppendLine("After verification, create/resend the paid license activation code to this email address.");
            return builder.ToString();
        }
    }

    /// <summary>
    /// Shape of the pending-state JSON file; only IsWaitingForActivationCode decides whether the
    /// window opens on the code step.
    /// </summary>
    private sealed class PendingActivationSubmissionState
    {
        public bool IsWaitingForActivationCode { get; set; }

        public string FirstName { get; set; } = string.Empty;

        public string LastName { get; set; } = string.Empty;

        public string MiddleInitial { get; set; } = string.Empty;

        public string Email { get; set; } = string.Empty;

        public DateTime SubmittedAtUtc { get; set; } = DateTime.UtcNow;
    }

    /// <summary>
    /// Resolved, display-ready values for one payment method; Method is the stored name, which
    /// GetPaymentDisplayName maps for display.
    /// </summary>
    private readonly record struct PaymentDetails(string Method, string AccountName, string AccountNumber, string QrPath);
}
