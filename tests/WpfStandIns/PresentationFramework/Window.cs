// Test-only stand-in for WPF's windows and the few controls the program's message dialogs are
// made of. A dialog is never shown: it records its texts with the message box's and clicks its
// default button when the test's answer is OK or Yes, else its cancel button.
using System.Windows.Controls;

namespace System.Windows;

public enum HorizontalAlignment
{
    Left = 0,
    Center = 1,
    Right = 2,
    Stretch = 3
}

public enum ResizeMode
{
    NoResize = 0,
    CanMinimize = 1,
    CanResize = 2
}

public enum WindowStartupLocation
{
    Manual = 0,
    CenterScreen = 1,
    CenterOwner = 2
}

public struct Thickness(double left, double top, double right, double bottom)
{
    public Thickness(double uniformLength) : this(uniformLength, uniformLength, uniformLength, uniformLength)
    {
    }

    public double Left { get; set; } = left;
    public double Top { get; set; } = top;
    public double Right { get; set; } = right;
    public double Bottom { get; set; } = bottom;
}

public class FrameworkElement : UIElement
{
    public Thickness Margin { get; set; }
    public double MinWidth { get; set; }
    public double MaxWidth { get; set; }
    public HorizontalAlignment HorizontalAlignment { get; set; }
}

public class Window : ContentControl
{
    public string Title { get; set; } = string.Empty;
    public SizeToContent SizeToContent { get; set; }
    public ResizeMode ResizeMode { get; set; }
    public WindowStartupLocation WindowStartupLocation { get; set; }
    public Window? Owner { get; set; }
    public bool Topmost { get; set; }
    public bool IsActive => false;

    public event EventHandler? Closed;

    public void Show() => Record();

    public bool? ShowDialog()
    {
        Record();
        var answer = MessageBox.Answer is MessageBoxResult.OK or MessageBoxResult.Yes;
        Elements(Content).OfType<Button>().FirstOrDefault(button => answer ? button.IsDefault : button.IsCancel)?.OnClick();
        return false;
    }

    public void Close() => Closed?.Invoke(this, EventArgs.Empty);

    private void Record()
    {
        lock (MessageBox.Shown)
        {
            MessageBox.Shown.Add(string.Join(Environment.NewLine, Elements(Content).OfType<TextBlock>().Select(text => text.Text)));
        }
    }

    private static IEnumerable<object> Elements(object? element) => element switch
    {
        null => [],
        Panel panel => panel.Children.SelectMany(Elements).Prepend(panel),
        _ => [element]
    };
}
