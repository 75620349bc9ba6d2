using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace CyreDor.UI.Views;

// Advisers' hub intro animation — the header, toolbar and cards fade and slide into
// place with staggered timing instead of popping in as one static block. The cards
// also get a shorter refresh animation when the card list changes or the layout toggles.
//
//   • Header — fades in, drops a few pixels; its icon chip scales up with a little
//     overshoot (BackEase).
//   • Toolbar — fades in right after the header.
//   • Cards (Grid layout) or rows (List layout) — stagger in one by one, gently
//     lifting as they fade (~55ms apart, with the whole wave capped).
//
// Each animation freezes at its final state. When client-area animation is turned
// off in Windows, nothing is animated.
public partial class AdvisersHubView : System.Windows.Controls.UserControl
{
    private static readonly TimeSpan HubHeaderDuration = TimeSpan.FromMilliseconds(420);
    private static readonly TimeSpan HubIconDuration   = TimeSpan.FromMilliseconds(560);
    private static readonly TimeSpan HubToolbarDelay   = TimeSpan.FromMilliseconds(90);   // right after the header
    private static readonly TimeSpan HubCardsDelay     = TimeSpan.FromMilliseconds(140);   // cards follow the toolbar
    private static readonly TimeSpan HubCardDuration   = TimeSpan.FromMilliseconds(460);
    private static readonly TimeSpan HubCardStagger    = TimeSpan.FromMilliseconds(55);    // between cards
    private static readonly TimeSpan HubCardMaxStagger = TimeSpan.FromMilliseconds(600);   // whole list wave capped
    private static readonly TimeSpan HubRefreshDuration = TimeSpan.FromMilliseconds(320);
    private static readonly TimeSpan HubRefreshStagger  = TimeSpan.FromMilliseconds(30);
    private static readonly TimeSpan HubRefreshMaxStagger = TimeSpan.FromMilliseconds(300);

    private static System.Windows.Media.Animation.IEasingFunction FreezeHubEase(System.Windows.Media.Animation.EasingFunctionBase easing)
    {
        easing.Freeze();
        return easing;
    }

    private static readonly System.Windows.Media.Animation.IEasingFunction HubEase = FreezeHubEase(new System.Windows.Media.Animation.CubicEase
    {
        EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut
    });

    private static readonly System.Windows.Media.Animation.IEasingFunction HubPopEase = FreezeHubEase(new System.Windows.Media.Animation.BackEase
    {
        EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut,
        Amplitude = 0.35
    });

    private static bool IsHubAnimationEnabled => System.Windows.SystemParameters.ClientAreaAnimation;
    private INotifyPropertyChanged _hubViewModel;
    private INotifyCollectionChanged _hubCards;
    private readonly List<object> _hubShownCards = new();
    private bool _hubRefreshQueued;
    private bool _hubForceReplay;
    private bool _hubIntroHooked;

    public AdvisersHubView() => InitializeComponent();

    private void OnHubIntroLoaded(object sender, System.Windows.RoutedEventArgs e)
    {
        // When client-area animation is off, nothing is hooked either, so no card refresh is ever
        // queued.
        if (!IsHubAnimationEnabled) return;
        // Loaded can fire more than once for the same view, so the flag keeps the
        // DataContextChanged handler attached only once.
        if (!_hubIntroHooked)
        {
            _hubIntroHooked = true;
            DataContextChanged += OnHubIntroDataContextChanged;
        }
        HookHubViewModel(DataContext);
        PlayHubHeaderIntro();
        PlayHubCards(HubCardsDelay, HubCardStagger, HubCardMaxStagger, HubCardDuration, rise: 18);
    }

    private void OnHubIntroUnloaded(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_hubIntroHooked)
        {
            _hubIntroHooked = false;
            DataContextChanged -= OnHubIntroDataContextChanged;
        }
        // Passing null detaches both the view-model and collection handlers while the view is
        // unloaded.
        HookHubViewModel(null);
        _hubRefreshQueued = false;
    }

    private void OnHubIntroDataContextChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
    {
        HookHubViewModel(e.NewValue);
    }

    private void HookHubViewModel(object dataContext)
    {
        // Comparing by reference skips re-subscribing when the same view model comes back, and a
        // non-notifying DataContext counts as null.
        if (!ReferenceEquals(_hubViewModel, dataContext as INotifyPropertyChanged))
        {
            if (_hubViewModel is not null) _hubViewModel.PropertyChanged -= OnHubViewModelPropertyChanged;
            _hubViewModel = dataContext as INotifyPropertyChanged;
            if (_hubViewModel is not null) _hubViewModel.PropertyChanged += OnHubViewModelPropertyChanged;
        }
        // The grid's ItemCollection is the change source for both layouts, and a null DataContext
        // drops the subscription.
        var cards = dataContext is null ? null : HubGridItems.Items as INotifyCollectionChanged;
        if (!ReferenceEquals(_hubCards, cards))
        {
            if (_hubCards is not null) _hubCards.CollectionChanged -= OnHubCardsChanged;
            _hubCards = cards;
            if (_hubCards is not null) _hubCards.CollectionChanged += OnHubCardsChanged;
        }
    }

    private void OnHubViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // These names must match the view model's property names exactly, or layout toggles won't
        // replay.
        if (e.PropertyName == "IsGridLayout"
            || e.PropertyName == "IsListLayout")
            QueueHubRefresh(forceReplay: true);
    }

    private void OnHubCardsChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        QueueHubRefresh(forceReplay: false);
    }

    private void QueueHubRefresh(bool forceReplay)
    {
        // The flag is OR-ed so a layout toggle is kept when it arrives after a collection change
        // has already queued the refresh.
        _hubForceReplay |= forceReplay;
        if (_hubRefreshQueued) return;
        // A burst of changes collapses into one replay. DataBind priority runs after
        // normal-priority work, such as visibility bindings, and before the next render.
        _hubRefreshQueued = true;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.DataBind, () =>
        {
            // Both flags are cleared before the early returns, so a skipped run leaves no stale
            // replay request.
            bool replay = _hubForceReplay;
            _hubRefreshQueued = false;
            _hubForceReplay = false;
            if (!IsLoaded || !IsHubAnimationEnabled) return;
            // If the items are unchanged, judged by Equals and in the same order, a plain
            // collection notification does nothing.
            if (!replay && GetHubCurrentCards().SequenceEqual(_hubShownCards)) return;
            PlayHubCards(TimeSpan.Zero, HubRefreshStagger, HubRefreshMaxStagger, HubRefreshDuration, rise: 10);
        });
    }

    private List<object> GetHubCurrentCards()
    {
        return HubGridItems.Items.Cast<object>().ToList();
    }

    private void PlayHubHeaderIntro()
    {
        // Container: fade + slide down
        HubHeader.BeginAnimation(UIElement.OpacityProperty,
            BuildHubKeyFrames(0, 1, TimeSpan.Zero, HubHeaderDuration, HubEase));
        EnsureHubTranslate(HubHeader).BeginAnimation(System.Windows.Media.TranslateTransform.YProperty,
            BuildHubKeyFrames(-12, 0, TimeSpan.Zero, HubHeaderDuration, HubEase));

        // Icon chip: scale up from ~70% with a soft bounce (ScaleTransform on the chip itself)
        var scale = HubHeaderIcon.RenderTransform as System.Windows.Media.ScaleTransform;
        // A frozen transform can't be animated, and any other transform type is replaced with a
        // scale.
        if (scale is null || scale.IsFrozen)
        {
            scale = new System.Windows.Media.ScaleTransform(1, 1);
            HubHeaderIcon.RenderTransform = scale;
        }
        scale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty,
            BuildHubKeyFrames(0.7, 1, TimeSpan.FromMilliseconds(60), HubIconDuration, HubPopEase));
        scale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty,
            BuildHubKeyFrames(0.7, 1, TimeSpan.FromMilliseconds(60), HubIconDuration, HubPopEase));

        // Toolbar fades in right after the header.
        HubToolbar.BeginAnimation(UIElement.OpacityProperty,
            BuildHubKeyFrames(0, 1, HubToolbarDelay, HubHeaderDuration, HubEase));
        EnsureHubTranslate(HubToolbar).BeginAnimation(System.Windows.Media.TranslateTransform.YProperty,
            BuildHubKeyFrames(-8, 0, HubToolbarDelay, HubHeaderDuration, HubEase));
    }

    // Stagger each child of whichever ItemsControl (grid or list) is currently visible.
    // baseDelay offsets it from the header/toolbar intros; rise is how far it Y-slides.
    private void PlayHubCards(TimeSpan baseDelay, TimeSpan stagger, TimeSpan maxStagger, TimeSpan duration, double rise)
    {
        // The snapshot is taken before the visibility checks, so later comparisons use the current
        // list even when nothing plays.
        _hubShownCards.Clear();
        _hubShownCards.AddRange(GetHubCurrentCards());

        // Only one of the two ItemsControls is visible at a time (grid vs. list).
        var target = HubGridItems.Visibility == Visibility.Visible ? HubGridItems : HubListItems;
        // If the grid is hidden the list is chosen, and if that is hidden too, nothing animates.
        if (target.Visibility != Visibility.Visible || target.Items.Count == 0) return;

        // A fresh ItemContainerGenerator may not have any containers yet — force a
        // layout pass so they exist (works for both the intro and the refresh replay).
        var generator = target.ItemContainerGenerator;
        // UpdateLayout runs synchronously, but virtualized items can still have no container; the
        // loop skips those.
        if (generator.ContainerFromIndex(target.Items.Count - 1) is null)
        {
            target.UpdateLayout();
        }

        for (int i = 0; i < target.Items.Count; i++)
        {
            if (generator.ContainerFromIndex(i) is not System.Windows.UIElement element) continue;
            // The cap stops long lists from trickling in. At 55ms, item 11 would start at 605ms,
            // so it and every later item start at 600ms. On refresh, item 10 and later all start
            // at 300ms.
            long ticks = Math.Min(stagger.Ticks * i, maxStagger.Ticks);
            var delay = baseDelay + TimeSpan.FromTicks(ticks);
            element.BeginAnimation(UIElement.OpacityProperty, BuildHubKeyFrames(0, 1, delay, duration, HubEase));
            EnsureHubTranslate(element).BeginAnimation(System.Windows.Media.TranslateTransform.YProperty,
                BuildHubKeyFrames(rise, 0, delay, duration, HubEase));
        }
    }

    // Sits flat at `from` until `delay`, then eases to `to` over `duration`.
    private static System.Windows.Media.Animation.AnimationTimeline BuildHubKeyFrames(
        double from, double to, TimeSpan delay, TimeSpan duration,
        System.Windows.Media.Animation.IEasingFunction easing)
    {
        var anim = new System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames
        {
            FillBehavior = System.Windows.Media.Animation.FillBehavior.HoldEnd
        };
        // This frame applies `from` at time zero, so the element is hidden or offset during the
        // delay instead of showing its base value.
        anim.KeyFrames.Add(new System.Windows.Media.Animation.DiscreteDoubleKeyFrame(
            from, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.Zero)));
        if (delay > TimeSpan.Zero)
        {
            // This pins the eased segment to start at `delay`; without it, the easing would run
            // from time zero across the whole span.
            anim.KeyFrames.Add(new System.Windows.Media.Animation.DiscreteDoubleKeyFrame(
                from, System.Windows.Media.Animation.KeyTime.FromTimeSpan(delay)));
        }
        anim.KeyFrames.Add(new System.Windows.Media.Animation.EasingDoubleKeyFrame(
            to, System.Windows.Media.Animation.KeyTime.FromTimeSpan(delay + duration), easing));
        anim.Freeze();
        return anim;
    }

    // Reuse an existing TranslateTransform when present (e.g. repeat visibility toggle
    // — a second PlayHubCards pass won't fight the first's still-held frame).
    private static System.Windows.Media.TranslateTransform EnsureHubTranslate(System.Windows.UIElement element)
    {
        // A frozen transform, or one of another type, is replaced, because animating a frozen
        // Freezable throws.
        if (element.RenderTransform is System.Windows.Media.TranslateTransform existing && !existing.IsFrozen)
        {
            return existing;
        }

        var translate = new System.Windows.Media.TranslateTransform();
        element.RenderTransform = translate;
        return translate;
    }
}
