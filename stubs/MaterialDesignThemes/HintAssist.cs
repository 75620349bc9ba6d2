// Stands in for MaterialDesignThemes.Wpf.HintAssist (not served here): the Hint attached property
// that the XAML sets; it holds the hint content.
using System.Windows;

namespace MaterialDesignThemes.Wpf;

public static class HintAssist
{
    public static readonly DependencyProperty HintProperty = DependencyProperty.RegisterAttached(
        "Hint", typeof(object), typeof(HintAssist), new FrameworkPropertyMetadata(null));

    public static object? GetHint(DependencyObject element) => element.GetValue(HintProperty);

    public static void SetHint(DependencyObject element, object? value) => element.SetValue(HintProperty, value);
}
