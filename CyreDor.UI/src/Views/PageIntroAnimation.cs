using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace CyreDor.UI.Views;

/// <summary>
/// One-time motion for a page's header and cards: the header drifts in, its icon pops, and
/// cards rise into place one after another.
/// </summary>
/// <remarks>
/// Cards only ever animate from their declared look (offset 0, fully visible): the start values
/// are discrete key frames, and every animation stops when it ends, so nothing is left holding
/// the animated values once the motion is over.
/// </remarks>
internal static class PageIntroAnimation
{
    /// <summary>Wait before the first card starts to settle.</summary>
    public static readonly TimeSpan CardsDelay = TimeSpan.FromMilliseconds(140);
    /// <summary>
    /// Example: with the 140 ms base delay and this stagger, the fifth card (index 4) starts at 140
    /// + 4 × 55 = 360 ms.
    /// </summary>
    public static readonly TimeSpan CardDuration = TimeSpan.FromMilliseconds(460);
    public static readonly TimeSpan CardStagger = TimeSpan.FromMilliseconds(55);
    /// <summary>Stops a long column of cards from taking a long time to arrive.</summary>
    public static readonly TimeSpan CardMaxStagger = TimeSpan.FromMilliseconds(600);
    /// <summary>How far a card drifts up into its place.</summary>
    public const double CardRise = 18;

    private static readonly TimeSpan HeaderDuration = TimeSpan.FromMilliseconds(420);
    private static readonly TimeSpan IconDelay = TimeSpan.FromMilliseconds(60);
    private static readonly TimeSpan IconDuration = TimeSpan.FromMilliseconds(560);
    private static readonly TimeSpan ToolbarDelay = TimeSpan.FromMilliseconds(90);
    /// <summary>
    /// Frozen so that one shared instance can sit inside every frozen timeline built below.
    /// </summary>
    private static readonly IEasingFunction Ease = Freeze(new CubicEase { EasingMode = EasingMode.EaseOut });
    private static readonly IEasingFunction PopEase = Freeze(new BackEase { Amplitude = 0.35, EasingMode = EasingMode.EaseOut });

    /// <summary>Timings for a single section landing on a refresh.</summary>
    public static readonly TimeSpan RefreshDuration = TimeSpan.FromMilliseconds(320);
    public static readonly TimeSpan RefreshStagger = TimeSpan.FromMilliseconds(30);
    public static readonly TimeSpan RefreshMaxStagger = TimeSpan.FromMilliseconds(300);
    public const double RefreshRise = 10;

    /// <summary>
    /// Windows' client-area animation setting. With this off, everything just appears.
    /// </summary>
    public static bool IsEnabled => SystemParameters.ClientAreaAnimation;

    /// <summary>
    /// Plays the module landing: the header drifts down, its icon badge pops, and the page's
    /// view toolbar slides in a beat behind. The icon and toolbar may be null when a page lacks them.
    /// </summary>
    public static void PlayHeader(UIElement header, UIElement icon, UIElement toolbar)
    {
        // BeginAnimation replaces any animation already running on the property, so playing again
        // restarts from the start values.
        header.BeginAnimation(UIElement.OpacityProperty, Build(0, 1, TimeSpan.Zero, HeaderDuration, Ease));
        EnsureTranslate(header).BeginAnimation(TranslateTransform.YProperty, Build(-12, 0, TimeSpan.Zero, HeaderDuration, Ease));

        if (icon is not null)
        {
            // A frozen transform cannot be animated, so it is swapped for a fresh one. Any other
            // kind of render transform on the icon is also replaced and lost.
            if (icon.RenderTransform is not ScaleTransform scale || scale.IsFrozen)
            {
                scale = new ScaleTransform(1, 1);
                icon.RenderTransform = scale;
            }

            scale.BeginAnimation(ScaleTransform.ScaleXProperty, Build(0.7, 1, IconDelay, IconDuration, PopEase));
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, Build(0.7, 1, IconDelay, IconDuration, PopEase));
        }

        if (toolbar is not null)
        {
            toolbar.BeginAnimation(UIElement.OpacityProperty, Build(0, 1, ToolbarDelay, HeaderDuration, Ease));
            EnsureTranslate(toolbar).BeginAnimation(TranslateTransform.YProperty, Build(-8, 0, ToolbarDelay, HeaderDuration, Ease));
        }
    }

    /// <summary>
    /// Plays cards in the given order, each a stagger behind the one before, capped at
    /// <paramref name="maxStagger"/>. Each card fades in and rises by <paramref name="rise"/>.
    /// </summary>
    public static void PlayCards(IEnumerable<UIElement> cards, TimeSpan baseDelay, TimeSpan stagger, TimeSpan maxStagger, TimeSpan duration, double rise)
    {
        var index = 0;
        foreach (var card in cards)
        {
            // The cap applies to the stagger only, not to the base delay. Example: 55 × 11 = 605
            // ms is capped at 600, so every card from index 11 on starts at 140 + 600 = 740 ms.
            var delay = baseDelay + TimeSpan.FromTicks(Math.Min(stagger.Ticks * index, maxStagger.Ticks));
            card.BeginAnimation(UIElement.OpacityProperty, Build(0, 1, delay, duration, Ease));
            EnsureTranslate(card).BeginAnimation(TranslateTransform.YProperty, Build(rise, 0, delay, duration, Ease));
            index++;
        }
    }

    private static AnimationTimeline Build(double from, double to, TimeSpan delay, TimeSpan duration, IEasingFunction easing)
    {
        // Stop hands each property back to its base value at the end. That is seamless only
        // because every "to" value passed here is the resting value (opacity 1, offset 0, scale
        // 1).
        var animation = new DoubleAnimationUsingKeyFrames { FillBehavior = FillBehavior.Stop };
        // The start value is pinned at time zero so that a delayed element does not show its
        // resting look while it waits.
        animation.KeyFrames.Add(new DiscreteDoubleKeyFrame(from, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        if (delay > TimeSpan.Zero)
        {
            // Holds the start value until the delay ends; the eased frame then moves from here to
            // the end.
            animation.KeyFrames.Add(new DiscreteDoubleKeyFrame(from, KeyTime.FromTimeSpan(delay)));
        }

        animation.KeyFrames.Add(new EasingDoubleKeyFrame(to, KeyTime.FromTimeSpan(delay + duration), easing));
        animation.Freeze();
        return animation;
    }

    /// <summary>
    /// The element's existing translate transform when it can be animated, otherwise a fresh one
    /// that replaces the element's render transform.
    /// </summary>
    private static TranslateTransform EnsureTranslate(UIElement element)
    {
        // Only an unfrozen translate is reused; any other transform, such as a scale, is replaced.
        if (element.RenderTransform is TranslateTransform { IsFrozen: false } existing)
        {
            return existing;
        }

        var fresh = new TranslateTransform();
        element.RenderTransform = fresh;
        return fresh;
    }

    private static IEasingFunction Freeze(EasingFunctionBase easing)
    {
        easing.Freeze();
        return easing;
    }
}
