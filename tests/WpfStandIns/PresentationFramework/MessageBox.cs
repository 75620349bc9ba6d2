// Test-only stand-in for WPF's message box: it records each text shown and answers as the test
// sets.
namespace System.Windows;

public enum MessageBoxButton
{
    OK = 0,
    OKCancel = 1,
    YesNoCancel = 3,
    YesNo = 4
}

public enum MessageBoxImage
{
    None = 0,
    Hand = 16,
    Stop = 16,
    Error = 16,
    Question = 32,
    Exclamation = 48,
    Warning = 48,
    Asterisk = 64,
    Information = 64
}

public enum MessageBoxResult
{
    None = 0,
    OK = 1,
    Cancel = 2,
    Yes = 6,
    No = 7
}

public static class MessageBox
{
    /// <summary>The answer every box gives; a choice window takes its first button for OK or Yes.</summary>
    public static MessageBoxResult Answer { get; set; } = MessageBoxResult.OK;

    /// <summary>The texts shown, in order.</summary>
    public static List<string> Shown { get; } = [];

    public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
    {
        lock (Shown)
        {
            Shown.Add(messageBoxText);
        }

        return Answer;
    }

    public static MessageBoxResult Show(Window owner, string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon) =>
        Show(messageBoxText, caption, button, icon);
}
