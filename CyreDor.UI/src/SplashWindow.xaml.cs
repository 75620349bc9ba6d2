/*
 * Splash window that applies the shared application icon and clips its root surface to 6-pixel
 * rounded corners. The clip is computed once on load and again whenever the surface changes size.
 */
using System.Windows;
using System.Windows.Controls;

namespace CyreDor.UI;

public partial class SplashWindow : Window
{
    public SplashWindow()
    {
        InitializeComponent();
        WindowIconHelper.ApplyTo(this);
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        UpdateRoundedSurfaceClip();
    }

    private void OnRoundedSurfaceSizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateRoundedSurfaceClip();
    }

    private void UpdateRoundedSurfaceClip()
    {
        // Until layout gives the root a real size there is nothing to clip, so skip it; the resize
        // handler retries once dimensions exist.
        if (SplashRoot.ActualWidth <= 0 || SplashRoot.ActualHeight <= 0)
        {
            return;
        }

        // Clip the root surface to rounded corners.
        SplashRoot.Clip = new System.Windows.Media.RectangleGeometry(
            new System.Windows.Rect(0, 0, SplashRoot.ActualWidth, SplashRoot.ActualHeight),
            6,
            6);
    }
}
