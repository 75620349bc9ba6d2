/*
 * Runs a carousel that shows one item of the view model's CurrentEvents collection at a time in
 * TodayHappeningCarouselContent, and opens the profile button's context menu on click. The
 * carousel advances on a four-second timer and on the previous and next buttons, and it pauses
 * while the pointer is over it. Loaded and DataContextChanged attach to the current
 * DashboardViewModel's CollectionChanged event. They then redraw the current item without
 * animation and start the timer, which runs only with two or more items. Every manual or timed
 * move goes through MoveTodayHappeningCarousel, which wraps the shared index and plays a
 * slide-and-fade.
 */
using System;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using CyreDor.Application.DTOs;
using CyreDor.Application.ViewModels;

namespace CyreDor.UI.Views
{
    public partial class DashboardView : UserControl
    {
        // Shared carousel tuning so every animated change feels consistent.
        private static readonly TimeSpan TodayHappeningSlideDuration = TimeSpan.FromMilliseconds(360);
        /// <summary>
        /// The fade is shorter than the slide, so the content is fully opaque at 240 ms while it
        /// still slides until 360 ms.
        /// </summary>
        private static readonly TimeSpan TodayHappeningFadeDuration = TimeSpan.FromMilliseconds(240);
        /// <summary>
        /// Distance the content starts away from its resting X position; the sign is chosen by the
        /// move direction.
        /// </summary>
        private const double TodayHappeningSlideOffset = 42;
        /// <summary>
        /// Created once in the constructor and reused; it is stopped on unload, on hover and
        /// whenever fewer than two items exist.
        /// </summary>
        private readonly DispatcherTimer _todayHappeningAutoScrollTimer;
        /// <summary>
        /// Holds the view model whose CurrentEvents this view listens to; it is null when
        /// DataContext is not a DashboardViewModel or after unload.
        /// </summary>
        private DashboardViewModel? _dashboardViewModel;
        private bool _isTodayHappeningHovered;
        /// <summary>
        /// Index into CurrentEvents, kept within [0, count) by the move and ensure methods and
        /// reset to 0 when the view model changes or the collection resets.
        /// </summary>
        private int _todayHappeningCarouselIndex;

        public DashboardView()
        {
            InitializeComponent();
            _todayHappeningAutoScrollTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(4)
            };
            _todayHappeningAutoScrollTimer.Tick += OnTodayHappeningAutoScrollTick;
            // Both Loaded and DataContextChanged call SubscribeToDashboardViewModel, which ignores
            // a repeat of the same instance, so the order in which they fire does not matter.
            Loaded += OnDashboardLoaded;
            Unloaded += OnDashboardUnloaded;
            DataContextChanged += OnDashboardDataContextChanged;
        }

        private void OnDashboardProfileMenuClick(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.ContextMenu != null)
            {
                // Opens the menu beside the button, to its right and 6 units lower, on a normal
                // click.
                button.ContextMenu.PlacementTarget = button;
                button.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Right;
                button.ContextMenu.HorizontalOffset = 0;
                button.ContextMenu.VerticalOffset = 6;
                button.ContextMenu.IsOpen = true;
            }
        }

        private void OnDashboardLoaded(object sender, RoutedEventArgs e)
        {
            // Unloaded cleared the subscription, so this reattaches when the view re-enters the
            // tree with the same DataContext.
            SubscribeToDashboardViewModel(DataContext as DashboardViewModel);
            EnsureTodayHappeningCurrentItem();
            StartTodayHappeningAutoScroll();
        }

        private void OnDashboardUnloaded(object sender, RoutedEventArgs e)
        {
            _todayHappeningAutoScrollTimer.Stop();
            // Clearing _dashboardViewModel here lets the next Loaded pass the ReferenceEquals
            // check and subscribe to the same instance again.
            UnsubscribeFromDashboardViewModel();
        }

        private void OnDashboardDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            SubscribeToDashboardViewModel(e.NewValue as DashboardViewModel);
            EnsureTodayHappeningCurrentItem();

            // Before the first load the timer is left alone, because OnDashboardLoaded starts it.
            if (IsLoaded)
            {
                StartTodayHappeningAutoScroll();
            }
        }

        private void OnTodayHappeningMouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            _isTodayHappeningHovered = true;
            _todayHappeningAutoScrollTimer.Stop();
        }

        private void OnTodayHappeningMouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            _isTodayHappeningHovered = false;
            StartTodayHappeningAutoScroll();
        }

        private void OnTodayHappeningPreviousClick(object sender, RoutedEventArgs e)
        {
            MoveTodayHappeningCarousel(-1);
            // Marking the click handled stops it from bubbling to parent elements.
            e.Handled = true;
        }

        private void OnTodayHappeningNextClick(object sender, RoutedEventArgs e)
        {
            MoveTodayHappeningCarousel(1);
            e.Handled = true;
        }

        private void OnTodayHappeningAutoScrollTick(object? sender, EventArgs e)
        {
            // The timer keeps ticking while the host is hidden, so rotation resumes by itself once
            // the host is visible again.
            if (_isTodayHappeningHovered || TodayHappeningCarouselHost.Visibility != Visibility.Visible)
            {
                return;
            }

            MoveTodayHappeningCarousel(1);
        }

        private void StartTodayHappeningAutoScroll()
        {
            UpdateTodayHappeningArrowState();

            // With zero or one item there is nothing to rotate, so the timer is stopped.
            if (!_isTodayHappeningHovered && GetTodayHappeningEventCount() > 1)
            {
                _todayHappeningAutoScrollTimer.Start();
                return;
            }

            _todayHappeningAutoScrollTimer.Stop();
        }

        private void SubscribeToDashboardViewModel(DashboardViewModel? viewModel)
        {
            // The same instance keeps its subscription and its current index.
            if (ReferenceEquals(_dashboardViewModel, viewModel))
            {
                return;
            }

            // Detaching the old collection first keeps a single handler attached at a time.
            UnsubscribeFromDashboardViewModel();
            _dashboardViewModel = viewModel;
            _todayHappeningCarouselIndex = 0;

            if (_dashboardViewModel != null)
            {
                _dashboardViewModel.CurrentEvents.CollectionChanged += OnCurrentEventsCollectionChanged;
            }
        }

        private void UnsubscribeFromDashboardViewModel()
        {
            if (_dashboardViewModel != null)
            {
                _dashboardViewModel.CurrentEvents.CollectionChanged -= OnCurrentEventsCollectionChanged;
                _dashboardViewModel = null;
            }
        }

        private void OnCurrentEventsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // A Reset replaces the contents wholesale, so the index restarts at 0; after an add or
            // remove the index is kept unless it falls out of range.
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                _todayHappeningCarouselIndex = 0;
            }

            // Collection changes redraw without animation, so only user or timer moves slide.
            EnsureTodayHappeningCurrentItem();
            StartTodayHappeningAutoScroll();
        }

        private void MoveTodayHappeningCarousel(int direction)
        {
            var count = GetTodayHappeningEventCount();
            if (count <= 0)
            {
                TodayHappeningCarouselContent.Content = null;
                UpdateTodayHappeningArrowState();
                return;
            }

            // With exactly one item the index stays 0, but the item is still re-shown with the
            // slide animation.
            if (count > 1)
            {
                // C# % keeps the sign of the dividend, hence the correction: with count 3, index 0
                // and direction -1, (0-1)%3 is -1, and adding 3 gives 2.
                _todayHappeningCarouselIndex = (_todayHappeningCarouselIndex + direction) % count;
                if (_todayHappeningCarouselIndex < 0)
                {
                    _todayHappeningCarouselIndex += count;
                }
            }

            ShowTodayHappeningCurrentItem(animate: true, direction: direction);
            UpdateTodayHappeningArrowState();
        }

        private void EnsureTodayHappeningCurrentItem()
        {
            var count = GetTodayHappeningEventCount();
            if (count <= 0)
            {
                _todayHappeningCarouselIndex = 0;
                TodayHappeningCarouselContent.Content = null;
                UpdateTodayHappeningArrowState();
                return;
            }

            // A stale index, such as 4 after the collection shrinks to 3, goes back to the first
            // item rather than to the last.
            if (_todayHappeningCarouselIndex < 0 || _todayHappeningCarouselIndex >= count)
            {
                _todayHappeningCarouselIndex = 0;
            }

            ShowTodayHappeningCurrentItem();
            UpdateTodayHappeningArrowState();
        }

        private void ShowTodayHappeningCurrentItem(bool animate = false, int direction = 1)
        {
            if (_dashboardViewModel == null || _dashboardViewModel.CurrentEvents.Count == 0)
            {
                TodayHappeningCarouselContent.Content = null;
                return;
            }

            // The item object itself becomes the content, so how it looks is decided by the
            // content control's templates.
            TodayHappeningCarouselContent.Content = _dashboardViewModel.CurrentEvents[_todayHappeningCarouselIndex];

            if (animate)
            {
                PlayTodayHappeningSlideAnimation(direction);
            }
            else
            {
                ResetTodayHappeningSlideAnimation();
            }
        }

        private void PlayTodayHappeningSlideAnimation(int direction)
        {
            var transform = GetTodayHappeningCarouselTransform();
            // Forward moves enter from +42 and slide left to 0, and backward moves enter from -42.
            var fromX = direction >= 0 ? TodayHappeningSlideOffset : -TodayHappeningSlideOffset;
            var easing = new CubicEase
            {
                EasingMode = EasingMode.EaseOut
            };

            // Passing null removes any running animation, because an active animation would
            // override the local values set next.
            transform.BeginAnimation(TranslateTransform.XProperty, null);
            TodayHappeningCarouselContent.BeginAnimation(OpacityProperty, null);
            // The start values are set as local values too, so the content already sits at the
            // start position before the first animation frame.
            transform.X = fromX;
            TodayHappeningCarouselContent.Opacity = 0.2;

            var slideAnimation = new DoubleAnimation
            {
                From = fromX,
                To = 0,
                Duration = TodayHappeningSlideDuration,
                EasingFunction = easing
            };

            var fadeAnimation = new DoubleAnimation
            {
                From = 0.2,
                To = 1,
                Duration = TodayHappeningFadeDuration,
                EasingFunction = easing
            };

            // SnapshotAndReplace swaps out any animation still running from a rapid previous move.
            transform.BeginAnimation(TranslateTransform.XProperty, slideAnimation, HandoffBehavior.SnapshotAndReplace);
            TodayHappeningCarouselContent.BeginAnimation(OpacityProperty, fadeAnimation, HandoffBehavior.SnapshotAndReplace);
        }

        private void ResetTodayHappeningSlideAnimation()
        {
            var transform = GetTodayHappeningCarouselTransform();
            transform.BeginAnimation(TranslateTransform.XProperty, null);
            TodayHappeningCarouselContent.BeginAnimation(OpacityProperty, null);
            // The resting state is X 0 and full opacity, which matches where a finished slide
            // ends.
            transform.X = 0;
            TodayHappeningCarouselContent.Opacity = 1;
        }

        private TranslateTransform GetTodayHappeningCarouselTransform()
        {
            // An existing TranslateTransform is reused; any other render transform is replaced by
            // a new one.
            if (TodayHappeningCarouselContent.RenderTransform is TranslateTransform transform)
            {
                return transform;
            }

            transform = new TranslateTransform();
            TodayHappeningCarouselContent.RenderTransform = transform;
            return transform;
        }

        private int GetTodayHappeningEventCount() => _dashboardViewModel?.CurrentEvents.Count ?? 0;

        private void UpdateTodayHappeningArrowState()
        {
            // Both arrows are enabled only when there are at least two items to move between.
            var canRun = GetTodayHappeningEventCount() > 1;
            TodayHappeningPreviousButton.IsEnabled = canRun;
            TodayHappeningNextButton.IsEnabled = canRun;
        }
    }
}
