// Test-only stand-in for WPF's clipboard: it keeps the last text set, for the test to read.
namespace System.Windows;

public static class Clipboard
{
    public static string Text { get; private set; } = string.Empty;

    public static void SetText(string text) => Text = text;
}
