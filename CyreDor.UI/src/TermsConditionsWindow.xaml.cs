/*
 * Terms dialog whose close button stays disabled until the legal text has been scrolled to the
 * bottom. Closing sets a true dialog result, and pressing the left button anywhere on the window
 * drags it.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

namespace CyreDor.UI;

public partial class TermsConditionsWindow : Window
{
    public TermsConditionsWindow()
    {
        InitializeComponent();
        WindowIconHelper.ApplyTo(this);
        // Check once after layout, so content short enough to need no scrolling enables the button
        // right away.
        Loaded += (_, _) => UpdateCloseButtonState();
    }

    private void OnLegalContentScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        UpdateCloseButtonState();
    }

    private void UpdateCloseButtonState()
    {
        // The 1-pixel tolerance absorbs fractional offsets. With ScrollableHeight 500, an offset
        // of 499.4 already counts as reaching the end.
        CloseButton.IsEnabled = LegalContentScrollViewer.ScrollableHeight <= 1 ||
            LegalContentScrollViewer.VerticalOffset >= LegalContentScrollViewer.ScrollableHeight - 1;
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }

    private void OnWindowMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        try
        {
            // DragMove throws InvalidOperationException when the left button is no longer held by
            // the time it runs.
            DragMove();
        }
        catch (InvalidOperationException)
        {
            // Ignore duplicate drag gestures or transitions while the window is already moving.
        }
    }
}
