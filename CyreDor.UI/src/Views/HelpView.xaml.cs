/*
 * Keeps the help screen's scroll positions and search box in step with its view model, subscribing
 * to the view model's property changes only while the view is loaded. When the matching
 * collections or selection change, it resets the FAQ, tutorial list and tutorial detail scroll
 * viewers and scrolls the selected tutorial's row into view. That scrolling is queued on the
 * dispatcher so it runs after the list is laid out. Ctrl+F focuses and selects the search box, and
 * Escape clears it.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CyreDor.Application.ViewModels;

namespace CyreDor.UI.Views;

public partial class HelpView : UserControl
{
    /// <summary>
    /// Holds the single view model currently subscribed to. Only ObserveViewModel changes it, so at
    /// most one handler is attached at a time.
    /// </summary>
    private INotifyPropertyChanged? observedViewModel;

    public HelpView()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            ObserveViewModel(DataContext as INotifyPropertyChanged);
            QueueBringSelectedTutorialIntoView();
        };
        // Passing null on unload detaches the handler, so an unloaded view stops reacting to the
        // view model.
        Unloaded += (_, _) => ObserveViewModel(null);
        DataContextChanged += (_, e) =>
        {
            // While the view is unloaded, a new data context is not observed here; the Loaded
            // handler picks it up later.
            if (IsLoaded)
            {
                ObserveViewModel(e.NewValue as INotifyPropertyChanged);
            }
        };
        PreviewKeyDown += OnPreviewKeyDown;
    }

    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        // Modifiers must equal Control exactly, so Ctrl+Shift+F does not trigger the search
        // shortcut.
        if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
        {
            SearchBox.Focus();
            SearchBox.SelectAll();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && SearchBox.IsKeyboardFocusWithin && SearchBox.Text.Length > 0)
        {
            // Escape is consumed only when the focused search box has text; otherwise it passes on
            // to other handlers.
            SearchBox.Clear();
            e.Handled = true;
        }
    }

    private void ObserveViewModel(INotifyPropertyChanged? viewModel)
    {
        // The same reference means nothing changed, which avoids detaching and reattaching the
        // same handler.
        if (ReferenceEquals(observedViewModel, viewModel))
        {
            return;
        }

        if (observedViewModel != null)
        {
            observedViewModel.PropertyChanged -= OnViewModelPropertyChanged;
        }

        observedViewModel = viewModel;
        if (observedViewModel != null)
        {
            observedViewModel.PropertyChanged += OnViewModelPropertyChanged;
        }
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(HelpViewModel.FilteredFaqs):
                FaqScrollViewer.ScrollToTop();
                break;
            case nameof(HelpViewModel.TutorialGroups):
                // The queued bring-into-view runs after this scroll, so a selected tutorial still
                // ends up visible despite the scroll to the top.
                TutorialListScrollViewer.ScrollToTop();
                QueueBringSelectedTutorialIntoView();
                break;
            case nameof(HelpViewModel.SelectedTutorial):
                TutorialDetailScrollViewer.ScrollToTop();
                QueueBringSelectedTutorialIntoView();
                break;
            case nameof(HelpViewModel.ShowTutorials):
                QueueBringSelectedTutorialIntoView();
                break;
        }
    }

    private void QueueBringSelectedTutorialIntoView()
    {
        // Loaded priority defers the work until pending layout has run, so rows for new groups
        // exist. The IsLoaded check covers a view that was unloaded before the callback ran.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            if (!IsLoaded)
            {
                return;
            }

            if (DataContext is not HelpViewModel { SelectedTutorial: { } tutorial })
            {
                return;
            }

            FindTutorialRow(TutorialListItems, tutorial)?.BringIntoView();
        });
    }

    private static FrameworkElement? FindTutorialRow(DependencyObject parent, object tutorial)
    {
        var childCount = VisualTreeHelper.GetChildrenCount(parent);
        for (var index = 0; index < childCount; index++)
        {
            var child = VisualTreeHelper.GetChild(parent, index);
            // Matching is by reference, so only the button bound to that exact tutorial instance
            // is found. The search is depth-first and stops at the first match.
            if (child is Button { DataContext: var buttonData } button && ReferenceEquals(buttonData, tutorial))
            {
                return button;
            }

            var match = FindTutorialRow(child, tutorial);
            if (match != null)
            {
                return match;
            }
        }

        return null;
    }
}
