// Test-only stand-in for the WPF controls the program's dialogs are built from in code.
namespace System.Windows.Controls;

public enum Orientation
{
    Horizontal = 0,
    Vertical = 1
}

public class ContentControl : FrameworkElement
{
    public object? Content { get; set; }
}

public class Button : ContentControl
{
    public bool IsDefault { get; set; }
    public bool IsCancel { get; set; }

    public event RoutedEventHandler? Click;

    /// <summary>
    /// Window.ShowDialog calls this internally to click a dialog's default or cancel button without
    /// any input.
    /// </summary>
    internal void OnClick() => Click?.Invoke(this, new RoutedEventArgs());
}

public class TextBlock : FrameworkElement
{
    public string Text { get; set; } = string.Empty;
    public TextWrapping TextWrapping { get; set; }
}

public class Panel : FrameworkElement
{
    public UIElementCollection Children { get; } = [];
}

public class StackPanel : Panel
{
    public Orientation Orientation { get; set; }
}

public sealed class UIElementCollection : List<UIElement>
{
    /// <summary>
    /// This method returns the new element's zero-based index. Because it hides List.Add with new,
    /// only calls made through a UIElementCollection reference reach it.
    /// </summary>
    public new int Add(UIElement element)
    {
        base.Add(element);
        return Count - 1;
    }
}
