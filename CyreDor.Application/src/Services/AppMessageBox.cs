/*
 * Shows the program's dialogs on the UI thread, whatever thread calls them. Each public method
 * passes its work to Invoke, which runs it directly when there is no application or the caller
 * already has dispatcher access, and otherwise marshals it through Dispatcher.Invoke. ResolveOwner
 * picks the owner: an explicit window first, then the active window, then a visible main window.
 * ShowChoice blocks on a modal window, while the class reminder opens a topmost window that does
 * not block and that a DispatcherTimer closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace CyreDor.Application.Services;

/// <summary>
/// The program's message dialogs, over WPF's message box; a choice dialog and the class reminder
/// notice are plain windows.
/// </summary>
public static class AppMessageBox
{
    public sealed record ClassReminderItem(string Subject, string GradeSection, string TimeRange, string StartsInText);

    public static MessageBoxResult Show(string message, string title = "CyreDor", MessageBoxImage icon = MessageBoxImage.Information, string? detail = null, Window? owner = null)
    {
        // The detail follows a blank line; a null or whitespace detail leaves the message
        // unchanged.
        var text = string.IsNullOrWhiteSpace(detail) ? message : message + Environment.NewLine + Environment.NewLine + detail;
        // When an owner is found, the box is shown over it; otherwise it is shown without an
        // owner.
        return Invoke(() => ResolveOwner(owner) is { } window
            ? MessageBox.Show(window, text, title, MessageBoxButton.OK, icon)
            : MessageBox.Show(text, title, MessageBoxButton.OK, icon));
    }

    public static MessageBoxResult Show(string message, string title, MessageBoxButton buttons, MessageBoxImage icon)
    {
        return Invoke(() => ResolveOwner(null) is { } window
            ? MessageBox.Show(window, message, title, buttons, icon)
            : MessageBox.Show(message, title, buttons, icon));
    }

    /// <summary>Shows two buttons with the given captions; true when the first is chosen.</summary>
    public static bool ShowChoice(string message, string title, string primaryText, string secondaryText, MessageBoxImage icon = MessageBoxImage.Question)
    {
        return Invoke(() =>
        {
            // This stays false when the window is closed by the second button, by Escape
            // (IsCancel) or by the title bar, so only the first button returns true.
            var chosen = false;
            var window = CreateWindow(title);
            // IsDefault makes Enter click the first button.
            var primary = new Button { Content = primaryText, MinWidth = 90, Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
            var secondary = new Button { Content = secondaryText, MinWidth = 90, IsCancel = true };
            primary.Click += (_, _) => { chosen = true; window.Close(); };
            secondary.Click += (_, _) => window.Close();
            window.Content = CreateBody(message, new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Children = { primary, secondary }
            });
            // ShowDialog blocks until the window closes, so chosen holds the user's choice when it
            // is returned.
            window.ShowDialog();
            return chosen;
        });
    }

    /// <summary>A notice of the classes that start soon; it closes itself after the given seconds.</summary>
    public static void ShowClassReminderNotification(string message, IReadOnlyList<ClassReminderItem> reminders, int autoCloseSeconds)
    {
        // Invoke needs a result, so the lambda returns true, which is discarded.
        Invoke(() =>
        {
            var window = CreateWindow("Class Reminder");
            window.Topmost = true;
            var list = new StackPanel();
            foreach (var reminder in reminders)
            {
                list.Children.Add(new TextBlock
                {
                    Text = $"{reminder.Subject} {reminder.GradeSection}".Trim() + $" ({reminder.TimeRange}) in {reminder.StartsInText}",
                    Margin = new Thickness(0, 4, 0, 0)
                });
            }

            var close = new Button { Content = "OK", MinWidth = 90, HorizontalAlignment = HorizontalAlignment.Right, IsDefault = true };
            close.Click += (_, _) => window.Close();
            window.Content = CreateBody(message, new StackPanel { Children = { list, close } });
            // Math.Max keeps the interval at least one second; for example, 0 or -5 seconds
            // becomes 1.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(Math.Max(1, autoCloseSeconds)) };
            timer.Tick += (_, _) => { timer.Stop(); window.Close(); };
            // This stops the timer when the user closes the window first, so Tick does not call
            // Close again on a closed window.
            window.Closed += (_, _) => timer.Stop();
            timer.Start();
            // Show returns at once, and the window stays open after this method ends.
            window.Show();
            return true;
        });
    }

    private static Window CreateWindow(string title)
    {
        return new Window
        {
            Title = title,
            SizeToContent = SizeToContent.WidthAndHeight,
            MaxWidth = 520,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = ResolveOwner(null) is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            Owner = ResolveOwner(null)
        };
    }

    private static StackPanel CreateBody(string message, UIElement buttons)
    {
        return new StackPanel
        {
            Margin = new Thickness(20),
            Children =
            {
                new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 16) },
                buttons
            }
        };
    }

    private static Window? ResolveOwner(Window? owner)
    {
        if (owner is not null)
        {
            return owner;
        }

        var application = System.Windows.Application.Current;
        var active = application?.Windows.OfType<Window>().FirstOrDefault(window => window.IsActive);
        // The main window is a fallback only while it is visible; null means the dialog gets no
        // owner.
        return active ?? (application?.MainWindow is { IsVisible: true } main ? main : null);
    }

    private static T Invoke<T>(Func<T> show)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // dispatcher.Invoke waits for the UI thread to finish, so a caller on another thread still
        // gets the dialog's result.
        return dispatcher is null || dispatcher.CheckAccess() ? show() : dispatcher.Invoke(show);
    }
}
