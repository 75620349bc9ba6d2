/*
 * Keeps the conversation panel scrolled to its bottom by queueing a deferred scroll on load, on
 * each data-context change after load, and on each ConversationLoaded event from the observed view
 * model. A version counter lets only the latest queued scroll run. Unloading cancels pending
 * scrolls and drops the subscription. Attachment buttons carry a file path in Tag, which is opened
 * through the Windows shell.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using CyreDor.Application.Services;
using CyreDor.Application.ViewModels;

namespace CyreDor.UI.Views;

/// <summary>
/// Code-behind for AdminMessagesView.
/// Always scrolls the conversation panel to the latest message when it is loaded.
/// </summary>
public partial class AdminMessagesView : UserControl
{
    private AdminMessagesViewModel? observedViewModel;
    /// <summary>
    /// Raised by each queued scroll and by unload; a queued scroll acts only while its captured
    /// value still matches.
    /// </summary>
    private int scrollRequestVersion;

    public AdminMessagesView()
    {
        InitializeComponent();
        Loaded += OnViewLoaded;
        Unloaded += OnViewUnloaded;
        DataContextChanged += OnViewDataContextChanged;
    }

    private void OnViewLoaded(object sender, RoutedEventArgs e)
    {
        ObserveViewModel(DataContext as AdminMessagesViewModel);
        QueueScrollToLatestMessage();
    }

    private void OnViewUnloaded(object sender, RoutedEventArgs e)
    {
        scrollRequestVersion++;
        ObserveViewModel(null);
    }

    private void OnViewDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Before load, OnViewLoaded picks up the current DataContext, so nothing is done here.
        if (!IsLoaded)
            return;

        ObserveViewModel(e.NewValue as AdminMessagesViewModel);
        QueueScrollToLatestMessage();
    }

    private void ObserveViewModel(AdminMessagesViewModel? viewModel)
    {
        if (ReferenceEquals(observedViewModel, viewModel))
            return;

        // Detaching from the previous view model first keeps at most one ConversationLoaded
        // handler attached.
        if (observedViewModel is not null)
            observedViewModel.ConversationLoaded -= OnConversationLoaded;

        observedViewModel = viewModel;

        if (observedViewModel is not null)
            observedViewModel.ConversationLoaded += OnConversationLoaded;
    }

    private void OnConversationLoaded(object? sender, EventArgs e)
    {
        QueueScrollToLatestMessage();
    }

    private void QueueScrollToLatestMessage()
    {
        // Example: two requests in one frame capture 1 and 2; when the first runs, the counter is
        // 2, so only the second scrolls.
        int requestVersion = ++scrollRequestVersion;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!IsLoaded || requestVersion != scrollRequestVersion)
                return;

            // ContextIdle priority runs this after layout and render work; UpdateLayout makes sure
            // newly added messages count toward the height before scrolling.
            ConversationScrollViewer.UpdateLayout();
            ConversationScrollViewer.ScrollToBottom();
        }), System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    private void OnOpenAttachmentClick(object sender, RoutedEventArgs e)
    {
        string? filePath = (sender as Button)?.Tag as string;
        // A blank Tag or a file that does not exist yet shows a warning instead of starting a
        // process.
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            AppMessageBox.Show(
                "The attached photo is not available on this computer yet. Click Refresh and try again.",
                "Photo Not Available",
                MessageBoxImage.Warning);
            return;
        }

        try
        {
            // UseShellExecute opens the file with its associated Windows program; any failure
            // falls to the warning below.
            Process.Start(new ProcessStartInfo(filePath)
            {
                UseShellExecute = true
            });
        }
        catch
        {
            AppMessageBox.Show(
                "Windows could not open the attached photo.",
                "Photo Not Opened",
                MessageBoxImage.Warning);
        }
    }
}
