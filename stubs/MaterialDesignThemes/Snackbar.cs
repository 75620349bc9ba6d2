// Stands in for MaterialDesignThemes.Wpf.Snackbar (not served here): shows the latest message
// that is enqueued on its MessageQueue for a few seconds.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace MaterialDesignThemes.Wpf;

public class SnackbarMessageQueue
{
    internal event Action<object>? MessageEnqueued;

    /// <summary>
    /// This stub replaces a message that is still showing at once, unlike MaterialDesignThemes,
    /// whose queue shows enqueued messages one after another.
    /// </summary>
    public void Enqueue(object content) => MessageEnqueued?.Invoke(content);
}

public class Snackbar : ContentControl
{
    public static readonly DependencyProperty MessageQueueProperty = DependencyProperty.Register(
        nameof(MessageQueue), typeof(SnackbarMessageQueue), typeof(Snackbar),
        new FrameworkPropertyMetadata(null, OnMessageQueueChanged));

    private readonly DispatcherTimer hideTimer = new() { Interval = TimeSpan.FromSeconds(3) };

    public Snackbar()
    {
        Visibility = Visibility.Collapsed;
        hideTimer.Tick += (_, _) =>
        {
            hideTimer.Stop();
            Visibility = Visibility.Collapsed;
        };
    }

    public SnackbarMessageQueue? MessageQueue
    {
        get => (SnackbarMessageQueue?)GetValue(MessageQueueProperty);
        set => SetValue(MessageQueueProperty, value);
    }

    private static void OnMessageQueueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var snackbar = (Snackbar)d;
        if (e.OldValue is SnackbarMessageQueue oldQueue)
            oldQueue.MessageEnqueued -= snackbar.Show;
        if (e.NewValue is SnackbarMessageQueue newQueue)
            newQueue.MessageEnqueued += snackbar.Show;
    }

    private void Show(object content)
    {
        Dispatcher.Invoke(() =>
        {
            Content = content;
            Visibility = Visibility.Visible;
            hideTimer.Stop();
            hideTimer.Start();
        });
    }
}
