/*
 * Checks a typed PIN in a modal dialog. In set mode it compares the two PIN boxes; otherwise it
 * compares the PIN with the one passed to the constructor. Only a PIN that passes is stored in Pin
 * before DialogResult becomes true.
 */
using System.Linq;
using System.Windows;

namespace CyreDor.UI.Views;

/// <summary>
/// Asks for the four-digit point system PIN. In set mode the PIN is typed twice and handed back in
/// Pin; otherwise the typed PIN must match the saved one before the dialog returns true.
/// </summary>
public partial class PointSystemPinWindow : Window
{
    private readonly bool isSettingPin;
    private readonly string expectedPin;

    public PointSystemPinWindow(bool isSettingPin, string? expectedPin = null,
        string? title = null, string? subtitle = null, string? confirmText = null)
    {
        InitializeComponent();
        this.isSettingPin = isSettingPin;
        // Trimmed so that spaces around the saved PIN do not stop it matching the trimmed typed
        // PIN.
        this.expectedPin = expectedPin?.Trim() ?? string.Empty;
        TitleText.Text = title ?? (isSettingPin ? "Set a Point System PIN" : "Enter the Point System PIN");
        SubtitleText.Text = subtitle ?? (isSettingPin
            ? "Choose a 4-digit PIN. It will be asked each time the point system opens."
            : "Type your 4-digit PIN to continue.");
        ConfirmButton.Content = confirmText ?? (isSettingPin ? "Save PIN" : "Unlock");
        ConfirmPanel.Visibility = isSettingPin ? Visibility.Visible : Visibility.Collapsed;
        Loaded += (_, _) => PinBox.Focus();
    }

    public string Pin { get; private set; } = string.Empty;

    private void OnConfirmClick(object sender, RoutedEventArgs e)
    {
        var pin = PinBox.Password.Trim();
        // The checks run in order: the format first, then the confirmation or the match. Each
        // failure writes ErrorText and returns, leaving the dialog open.
        if (pin.Length != 4 || !pin.All(char.IsDigit))
        {
            ErrorText.Text = "The PIN must be exactly 4 digits.";
            return;
        }

        if (isSettingPin)
        {
            if (pin != ConfirmPinBox.Password.Trim())
            {
                ErrorText.Text = "The two PINs do not match.";
                return;
            }
        }
        else if (pin != expectedPin)
        {
            ErrorText.Text = "Incorrect PIN.";
            // Only a wrong unlock clears the box; a mismatch in set mode keeps what was typed in
            // both boxes.
            PinBox.Clear();
            return;
        }

        Pin = pin;
        DialogResult = true;
    }
}
