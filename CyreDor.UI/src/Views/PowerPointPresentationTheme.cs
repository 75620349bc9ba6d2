using System.Windows;
using System.Windows.Controls;

namespace CyreDor.UI.Views;

/// <summary>
/// Gives a presentation window, whose controls are built in code, the presentation palette of the
/// app resources (the Ppt* brushes). Resource references follow a later switch of the app theme.
/// </summary>
internal static class PowerPointPresentationTheme
{
    public static void Apply(Window window)
    {
        window.SetResourceReference(Control.BackgroundProperty, "PptNeutralBrush");
        window.SetResourceReference(Control.ForegroundProperty, "PptStrongTextBrush");
        ApplyToPanels(window);
    }

    /// <summary>
    /// Bars and panels without a background of their own get the panel brush and its stroke. A
    /// border that already has a background (popups) keeps it.
    /// </summary>
    private static void ApplyToPanels(DependencyObject element)
    {
        if (element is Border { Background: null } border)
        {
            border.SetResourceReference(Border.BackgroundProperty, "PptPanelBrush");
            border.SetResourceReference(Border.BorderBrushProperty, "PptControlStrokeBrush");
        }

        foreach (var child in LogicalTreeHelper.GetChildren(element).OfType<DependencyObject>())
        {
            ApplyToPanels(child);
        }
    }
}
