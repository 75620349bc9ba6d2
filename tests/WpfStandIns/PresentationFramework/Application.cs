// Test-only stand-in for WPF's Application: one running application with no windows, whose
// dispatcher runs work at once.
using System.Windows.Threading;

namespace System.Windows;

public class Application : DispatcherObject
{
    public static Application Current { get; } = new();

    public Window? MainWindow { get; set; }

    public WindowCollection Windows { get; } = [];

    public object? TryFindResource(object resourceKey) => null;
}

public sealed class WindowCollection : List<Window>;
