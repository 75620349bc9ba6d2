/*
 * Defines the row and cell models for a task-tracker grid, and the code-behind that animates the
 * teacher portal's cards. When page intro animation is enabled, Loaded subscribes to the
 * DataContext's property changes and to PortalGridItems' item collection, then plays the header
 * and the intro card animation. Collection changes and layout switches are merged into one
 * dispatcher callback at DataBind priority. That callback replays the cards only when a layout
 * flag changed or the items differ from the last animated snapshot. Unloaded removes every
 * subscription and clears pending flags.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
namespace CyreDor.UI.Views;

public sealed class TaskTrackerStudentRow
{
    public TaskTrackerStudentRow(int number, string studentName)
    {
        Number = number;
        StudentName = studentName;
    }

    public int Number { get; }
    public string StudentName { get; }
    /// <summary>
    /// Starts empty; cells are added after the row is constructed.
    /// </summary>
    public ObservableCollection<TaskTrackerCheckCell> Cells { get; } = new();
}

public sealed class TaskTrackerCheckCell : INotifyPropertyChanged
{
    private bool isChecked;

    public TaskTrackerCheckCell(string studentName, string taskId, bool isChecked)
    {
        StudentName = studentName;
        TaskId = taskId;
        // Assigns the field directly, so constructing a cell raises no PropertyChanged.
        this.isChecked = isChecked;
    }

    public string StudentName { get; }
    public string TaskId { get; }

    public bool IsChecked
    {
        get => isChecked;
        set
        {
            // Setting the same value returns early, so bindings are notified only of real changes.
            if (isChecked == value)
                return;

            isChecked = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

public partial class TeacherPortalView : UserControl
{
    /// <summary>
    /// The view model currently subscribed; comparing by reference keeps one subscription when the
    /// same context is hooked again.
    /// </summary>
    private INotifyPropertyChanged? _portalViewModel;
    private INotifyCollectionChanged? _portalCards;
    /// <summary>
    /// Items as they were last animated, compared in the queued refresh to skip no-op replays.
    /// </summary>
    private List<object> _portalShownCards = [];
    /// <summary>
    /// True while a dispatcher callback is pending, so a burst of changes yields one refresh.
    /// </summary>
    private bool _portalRefreshQueued;
    /// <summary>
    /// Accumulates forceReplay across requests made while a refresh is already pending.
    /// </summary>
    private bool _portalForceReplay;
    /// <summary>
    /// Ensures DataContextChanged gets only one handler across repeated Loaded events.
    /// </summary>
    private bool _portalIntroHooked;

    public TeacherPortalView()
    {
        InitializeComponent();
    }

    private void OnPortalIntroLoaded(object sender, RoutedEventArgs e)
    {
        if (!PageIntroAnimation.IsEnabled) return;
        if (!_portalIntroHooked)
        {
            _portalIntroHooked = true;
            DataContextChanged += OnPortalIntroDataContextChanged;
        }

        // Loaded can fire again after Unloaded, which detached everything, so the current context
        // is hooked again.
        HookPortalViewModel(DataContext);
        PageIntroAnimation.PlayHeader(PortalHeader, PortalHeaderIcon, PortalToolbar);
        PlayPortalCards(intro: true);
    }

    private void OnPortalIntroUnloaded(object sender, RoutedEventArgs e)
    {
        if (_portalIntroHooked)
        {
            _portalIntroHooked = false;
            DataContextChanged -= OnPortalIntroDataContextChanged;
        }

        HookPortalViewModel(null);
        _portalRefreshQueued = false;
        _portalForceReplay = false;
    }

    private void OnPortalIntroDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        => HookPortalViewModel(e.NewValue);

    private void HookPortalViewModel(object? dataContext)
    {
        // A context without INotifyPropertyChanged becomes null here, which unsubscribes the
        // previous one.
        if (!ReferenceEquals(_portalViewModel, dataContext as INotifyPropertyChanged))
        {
            if (_portalViewModel != null) _portalViewModel.PropertyChanged -= OnPortalViewModelPropertyChanged;
            _portalViewModel = dataContext as INotifyPropertyChanged;
            if (_portalViewModel != null) _portalViewModel.PropertyChanged += OnPortalViewModelPropertyChanged;
        }

        // Passing null, as Unloaded does, also detaches the item collection handler.
        var cards = dataContext is null ? null : PortalGridItems.Items as INotifyCollectionChanged;
        if (!ReferenceEquals(_portalCards, cards))
        {
            if (_portalCards != null) _portalCards.CollectionChanged -= OnPortalCardsChanged;
            _portalCards = cards;
            if (_portalCards != null) _portalCards.CollectionChanged += OnPortalCardsChanged;
        }
    }

    private void OnPortalViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A layout switch changes which container is visible without changing the items, so replay
        // is forced.
        if (e.PropertyName == "IsGridLayout"
            || e.PropertyName == "IsListLayout")
            QueuePortalRefresh(forceReplay: true);
    }

    private void OnPortalCardsChanged(object? sender, NotifyCollectionChangedEventArgs e) => QueuePortalRefresh();

    private void QueuePortalRefresh(bool forceReplay = false)
    {
        // OR keeps a forced request from being lost when a plain one is already queued.
        _portalForceReplay |= forceReplay;
        if (_portalRefreshQueued) return;

        _portalRefreshQueued = true;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.DataBind, () =>
        {
            // Flags are cleared before the checks, so a later change can queue a new callback even
            // if this one returns early.
            var replay = _portalForceReplay;
            _portalRefreshQueued = false;
            _portalForceReplay = false;
            if (!IsLoaded || !PageIntroAnimation.IsEnabled) return;

            // Adding one card makes the sequences differ and replays; the same items in the same
            // order without a layout change are skipped.
            if (!replay && PortalGridItems.Items.Cast<object>().SequenceEqual(_portalShownCards))
                return;

            PlayPortalCards(intro: false);
        });
    }

    private void PlayPortalCards(bool intro)
    {
        // The snapshot is always taken from PortalGridItems and updated even if the method returns
        // below.
        _portalShownCards = PortalGridItems.Items.Cast<object>().ToList();
        var container = PortalGridItems.Visibility == Visibility.Visible ? PortalGridItems : PortalListItems;
        if (container.Visibility != Visibility.Visible || container.Items.Count == 0) return;
        var generator = container.ItemContainerGenerator;
        // If the last item has no container yet, layout is forced so containers exist before they
        // are collected.
        if (generator.ContainerFromIndex(container.Items.Count - 1) is null)
            container.UpdateLayout();
        var cards = new List<UIElement>();
        for (var i = 0; i < container.Items.Count; i++)
            if (generator.ContainerFromIndex(i) is UIElement c && c.Visibility == Visibility.Visible) cards.Add(c);

        // Intro waits CardsDelay and uses the card timings with 18; refresh starts at once with
        // the refresh timings and 10.
        if (intro)
            PageIntroAnimation.PlayCards(cards,
                PageIntroAnimation.CardsDelay,
                PageIntroAnimation.CardStagger,
                PageIntroAnimation.CardMaxStagger,
                PageIntroAnimation.CardDuration,
                18);
        else
            PageIntroAnimation.PlayCards(cards,
                TimeSpan.Zero,
                PageIntroAnimation.RefreshStagger,
                PageIntroAnimation.RefreshMaxStagger,
                PageIntroAnimation.RefreshDuration,
                10);
    }
}
