// Test-only stand-in for WPF's UIElement and routed events: elements that are never shown.
namespace System.Windows;

public class UIElement
{
    public bool IsVisible => false;
}

public class RoutedEventArgs : EventArgs;

public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

public enum SizeToContent
{
    Manual = 0,
    Width = 1,
    Height = 2,
    WidthAndHeight = 3
}

public enum TextWrapping
{
    WrapWithOverflow = 0,
    NoWrap = 1,
    Wrap = 2
}
