/*
 * Code-behind for a dashboard user control. It plays entrance motion on the KPI cards, a donut
 * breakdown chart, a KPI students list and a Today panel, and it runs a one-item carousel over the
 * view model's current events. Every intro animation is a frozen key-frame timeline from
 * BuildIntroKeyFrames, which can resume a sequence part-way through using the time elapsed since
 * that sequence started. Legend and student-row refreshes are queued on the dispatcher and
 * compared through string signatures to decide whether to replay. KPI numbers count up on a shared
 * 16 ms timer that writes eased text with SetCurrentValue and then hands the text back to its
 * binding. The carousel keeps an index into CurrentEvents, advances every four seconds unless
 * hovered, and resets or clamps that index when the collection or data context changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using CyreDor.Application.ViewModels;

namespace CyreDor.UI.Views;

/// <summary>
/// Interaction logic for DashboardView.xaml
/// </summary>
public partial class DashboardView : UserControl
{
    /// <summary>
    /// Advances the carousel by one item every four seconds. It only runs while there are at least
    /// two events and the pointer is not over the carousel.
    /// </summary>
    private readonly DispatcherTimer _todayHappeningAutoScrollTimer;
    /// <summary>
    /// The view model whose CurrentEvents the carousel listens to. It is null after unload, so the
    /// next Loaded subscribes again.
    /// </summary>
    private DashboardViewModel? _dashboardViewModel;
    private bool _isTodayHappeningHovered;
    /// <summary>
    /// Index into CurrentEvents of the item being shown. It is kept in range by wrapping in
    /// MoveTodayHappeningCarousel and by clamping to 0 in EnsureTodayHappeningCurrentItem.
    /// </summary>
    private int _todayHappeningCarouselIndex;

    public DashboardView()
    {
        InitializeComponent();
        _todayHappeningAutoScrollTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(4)
        };
        // Loaded, Unloaded and DataContextChanged drive the carousel's subscription to the view
        // model. The intro motion keeps its own hooks and state below.
        _todayHappeningAutoScrollTimer.Tick += OnTodayHappeningAutoScrollTick;
        Loaded += OnDashboardLoaded;
        Unloaded += OnDashboardUnloaded;
        DataContextChanged += OnDashboardDataContextChanged;
    }

    // ── Dashboard intro motion ───────────────────────────────────────────────
    // When the dashboard is loaded, the KPI cards glide in with a count-up of
    // their numbers, the donut chart sweeps in and its legend rows slide in,
    // the KPI students panel and the Today panel fade and lift in. Every
    // intro timeline uses FillBehavior.Stop, so animated values revert to
    // their base values when it ends. The motion is skipped while Windows'
    // client-area animation setting is off.
    private static readonly TimeSpan IntroKpiCardDuration = TimeSpan.FromMilliseconds(460);
    /// <summary>
    /// Card n starts n×70 ms after the first visible card, and its number starts counting 120 ms
    /// after that. For example, the third visible card slides at 140 ms and counts from 260 ms.
    /// </summary>
    private static readonly TimeSpan IntroKpiCardStagger = TimeSpan.FromMilliseconds(70);
    private static readonly TimeSpan IntroKpiCountDelay = TimeSpan.FromMilliseconds(120);
    private static readonly TimeSpan IntroKpiCountDuration = TimeSpan.FromMilliseconds(900);
    /// <summary>
    /// Count-ups caused by later value changes are shorter (500 ms) than the first intro count-up
    /// (900 ms).
    /// </summary>
    private static readonly TimeSpan IntroKpiUpdateDuration = TimeSpan.FromMilliseconds(500);

    private static readonly TimeSpan IntroBreakdownDelay = TimeSpan.FromMilliseconds(160);
    private static readonly TimeSpan IntroDonutFadeDuration = TimeSpan.FromMilliseconds(450);
    private static readonly TimeSpan IntroDonutScaleDuration = TimeSpan.FromMilliseconds(700);
    private static readonly TimeSpan IntroDonutSweepDuration = TimeSpan.FromMilliseconds(850);
    /// <summary>
    /// Legend row i starts at 220 + 60×i ms after the breakdown start, and its bar starts 80 ms
    /// later. Both are measured from _introBreakdownStartedAt.
    /// </summary>
    private static readonly TimeSpan IntroLegendRowsDelay = TimeSpan.FromMilliseconds(220);
    private static readonly TimeSpan IntroLegendRowStagger = TimeSpan.FromMilliseconds(60);
    private static readonly TimeSpan IntroLegendRowDuration = TimeSpan.FromMilliseconds(420);
    private static readonly TimeSpan IntroLegendBarDelay = TimeSpan.FromMilliseconds(80);
    private static readonly TimeSpan IntroLegendBarDuration = TimeSpan.FromMilliseconds(650);

    /// <summary>
    /// Both eases are frozen up front, so the same instances can be shared by every frozen timeline
    /// built from them.
    /// </summary>
    private static readonly IEasingFunction IntroEase =
        CreateIntroEase(new CubicEase { EasingMode = EasingMode.EaseOut });
    private static readonly IEasingFunction IntroPopEase =
        CreateIntroEase(new BackEase { Amplitude = 0.3, EasingMode = EasingMode.EaseOut });

    private static IEasingFunction CreateIntroEase(EasingFunctionBase easing)
    {
        easing.Freeze();
        return easing;
    }

    /// <summary>
    /// Read on every check, so toggling the Windows animation setting affects the next load or
    /// refresh without a restart.
    /// </summary>
    private static bool IsIntroAnimationEnabled => SystemParameters.ClientAreaAnimation;

    // ── KPI students panel intro ─────────────────────────────────────────────
    // The students list stagger-slides in with the cards, and its rows slide
    // in again when the row collection changes to different content.
    private static readonly TimeSpan IntroStudentsPanelDelay = TimeSpan.FromMilliseconds(200);
    private static readonly TimeSpan IntroStudentsPanelDuration = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan IntroStudentsIconDuration = TimeSpan.FromMilliseconds(520);
    private static readonly TimeSpan IntroStudentRowsDelay = TimeSpan.FromMilliseconds(300);
    private static readonly TimeSpan IntroStudentRowStagger = TimeSpan.FromMilliseconds(40);
    /// <summary>
    /// Caps on the per-row stagger. At 40 ms per row the cap of 520 ms is reached at row 13, and
    /// every later row starts together with it. The refresh variant reaches its 336 ms cap at row
    /// 12.
    /// </summary>
    private static readonly TimeSpan IntroStudentRowMaxStagger = TimeSpan.FromMilliseconds(520);
    private static readonly TimeSpan IntroStudentRowDuration = TimeSpan.FromMilliseconds(420);
    private static readonly TimeSpan IntroStudentRefreshStagger = TimeSpan.FromMilliseconds(28);
    private static readonly TimeSpan IntroStudentRefreshMaxStagger = TimeSpan.FromMilliseconds(336);
    private static readonly TimeSpan IntroStudentRefreshDuration = TimeSpan.FromMilliseconds(320);

    // ── Today panel intro ──────────────────────────────────────────────────
    // The panel fades and lifts in, the date tile pops, the date texts step
    // up behind it and the detail rows slide in with a stagger.
    private static readonly TimeSpan IntroTodayPanelDelay = TimeSpan.FromMilliseconds(60);
    private static readonly TimeSpan IntroTodayPanelDuration = TimeSpan.FromMilliseconds(480);
    private static readonly TimeSpan IntroTodayTileDelay = TimeSpan.FromMilliseconds(140);
    private static readonly TimeSpan IntroTodayTileDuration = TimeSpan.FromMilliseconds(560);
    private static readonly TimeSpan IntroTodayDateDelay = TimeSpan.FromMilliseconds(260);
    /// <summary>
    /// Date texts start at 260 ms and step 70 ms apart. Detail rows start at 220 ms and step 110 ms
    /// apart. Only visible children count toward the index.
    /// </summary>
    private static readonly TimeSpan IntroTodayDateStagger = TimeSpan.FromMilliseconds(70);
    private static readonly TimeSpan IntroTodayDateDuration = TimeSpan.FromMilliseconds(400);
    private static readonly TimeSpan IntroTodayDetailsDelay = TimeSpan.FromMilliseconds(220);
    private static readonly TimeSpan IntroTodayDetailsStagger = TimeSpan.FromMilliseconds(110);
    private static readonly TimeSpan IntroTodayDetailsDuration = TimeSpan.FromMilliseconds(440);

    // Per-TextBlock count-up progress, keyed by the KPI value text.
    private sealed class IntroCountUp
    {
        /// <summary>
        /// The text exactly as the binding produced it. It is written back when there is no binding
        /// to restore from.
        /// </summary>
        public string FinalText { get; private set; } = string.Empty;
        public string Prefix { get; private set; } = string.Empty;
        public string Suffix { get; private set; } = string.Empty;
        public double Target { get; private set; }
        /// <summary>
        /// Stays 0 for the first intro count-up. StartKpiCountUp sets it to the previous number on
        /// an update.
        /// </summary>
        public double From { get; set; }
        public int Decimals { get; private set; }
        public bool UseGrouping { get; private set; }
        /// <summary>
        /// A UTC start time that may lie in the future. The tick handler leaves the text alone
        /// until it is reached, which is how the per-card delay works.
        /// </summary>
        public DateTime StartAt { get; set; }
        public TimeSpan Duration { get; set; }

        // Recognises the KPI value shape "<prefix><number>[<decimal
        // separator><digits>]<suffix>", e.g. "89", "3", "71.5", "92%",
        // "12%". The number is parsed with the current culture and
        // re-rendered with the format captured from that same culture.
        // Anything else (empty, non-numeric, or a culture whose decimal
        // separator collides with its grouping separator) is not counted up.
        public static bool TryCreate(string text, out IntroCountUp countUp)
        {
            // The out value is always assigned, even on failure, so callers can read FinalText
            // whichever way the method returns.
            countUp = new IntroCountUp { FinalText = text };
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            NumberFormatInfo number = CultureInfo.CurrentCulture.NumberFormat;
            string decimalSeparator = number.NumberDecimalSeparator;
            string groupingSeparator = number.NumberGroupSeparator;
            // A culture whose decimal and grouping separators are equal could not be split into
            // integer and fraction parts, so it is rejected.
            if (string.IsNullOrEmpty(decimalSeparator) || decimalSeparator == groupingSeparator)
            {
                return false;
            }

            // The grouping run only accepts three-digit groups after the leading digits. For
            // example, "1,234" matches with ',' as separator, but "12,34" leaves ",34" with digits
            // that the suffix group cannot take.
            string groupingRun = string.IsNullOrEmpty(groupingSeparator)
                ? string.Empty
                : "(?:" + Regex.Escape(groupingSeparator) + "[0-9]{3})*";
            // The prefix is lazy and, like the suffix, may not contain digits, so exactly one
            // number is captured. Example with '.' and ',' as separators: "1,234.5%" gives prefix
            // "", number "1,234.5", decimals "5" and suffix "%".
            string pattern = "^(?<prefix>[^0-9]*?)"
                             + "(?<number>[0-9]+" + groupingRun
                             + "(?:" + Regex.Escape(decimalSeparator) + "(?<decimals>[0-9]+))?)"
                             + "(?<suffix>[^0-9]*)$";
            Match match = Regex.Match(text, pattern);
            if (!match.Success)
            {
                return false;
            }

            string numberText = match.Groups["number"].Value;
            double target;
            // Grouping separators are removed first, because only AllowDecimalPoint is given.
            // Continuing the example, "1234.5" parses to 1234.5.
            if (!double.TryParse(
                    string.IsNullOrEmpty(groupingSeparator)
                        ? numberText
                        : numberText.Replace(groupingSeparator, string.Empty),
                    NumberStyles.AllowDecimalPoint,
                    CultureInfo.CurrentCulture,
                    out target))
            {
                return false;
            }

            countUp.Prefix = match.Groups["prefix"].Value;
            countUp.Suffix = match.Groups["suffix"].Value;
            countUp.Target = target;
            // The count of fraction digits is kept so every in-between value is shown at the same
            // precision. For "71.5" it is 1, and for "92%" it is 0.
            countUp.Decimals = match.Groups["decimals"].Success ? match.Groups["decimals"].Value.Length : 0;
            // Grouping is reproduced only when the shown text used it. "1,234.5" keeps its
            // separator, while "1234.5" stays ungrouped.
            countUp.UseGrouping = !string.IsNullOrEmpty(groupingSeparator)
                                  && numberText.Contains(groupingSeparator, StringComparison.Ordinal);
            return true;
        }

        public string Format(double value)
        {
            // Decimals 1 with grouping builds "#,0.0", so 1234.5 renders as "1,234.5" in a culture
            // using ',' and '.'. Decimals 0 without grouping builds "0".
            string format = (UseGrouping ? "#,0" : "0")
                            + (Decimals > 0 ? "." + new string('0', Decimals) : string.Empty);
            return Prefix + value.ToString(format, CultureInfo.CurrentCulture) + Suffix;
        }
    }

    /// <summary>
    /// Running count-ups, at most one per value TextBlock. An entry is removed when its count-up
    /// finishes, is skipped or is stopped.
    /// </summary>
    private readonly Dictionary<TextBlock, IntroCountUp> _introCountUps = new();

    // Last final text seen per KPI value TextBlock, so a viewmodel
    // notification can tell a real value change (count up again) apart from
    // a notification that repeats the same value.
    private readonly Dictionary<TextBlock, string> _introLastKpiText = new();
    /// <summary>
    /// Created on first use and stopped whenever no count-up remains.
    /// </summary>
    private DispatcherTimer? _introCountUpTimer;
    private INotifyPropertyChanged? _introViewModel;
    /// <summary>
    /// UTC time the current breakdown intro starts (or started). Every legend row and bar measures
    /// its elapsed time from here.
    /// </summary>
    private DateTime _introBreakdownStartedAt = DateTime.MinValue;
    /// <summary>
    /// Signature of the legend items at the last breakdown intro or check. It is empty when the
    /// legend had no slices at that time.
    /// </summary>
    private string _introBreakdownSignature = string.Empty;
    /// <summary>
    /// Signature of the student rows at the last time they were played. A refresh only replays rows
    /// when the current signature differs.
    /// </summary>
    private string _introStudentRowsSignature = string.Empty;
    /// <summary>
    /// DynamicKpiTitle at the last intro or refresh. A change pops the students icon.
    /// </summary>
    private string _introStudentsTitle = string.Empty;
    /// <summary>
    /// Guards against adding the data-context, legend and row-collection handlers twice across
    /// repeated loads.
    /// </summary>
    private bool _introHooked;
    /// <summary>
    /// Coalesces a burst of legend generator status changes into one queued check.
    /// </summary>
    private bool _introBreakdownCheckQueued;
    private INotifyCollectionChanged? _introStudentRowsSource;
    /// <summary>
    /// Coalesces several row collection changes into one queued check.
    /// </summary>
    private bool _introStudentRowsQueued;

    private void OnDashboardIntroLoaded(object sender, RoutedEventArgs e)
    {
        // With animation off, nothing is hooked and every element keeps its base values.
        if (!IsIntroAnimationEnabled)
        {
            return;
        }

        if (!_introHooked)
        {
            _introHooked = true;
            DataContextChanged += OnDashboardIntroDataContextChanged;
            BreakdownLegendItems.ItemContainerGenerator.StatusChanged += OnBreakdownLegendStatusChanged;
            // The ItemCollection reference is stored so the same object can be unsubscribed later.
            _introStudentRowsSource = KpiStudentRows.Items;
            _introStudentRowsSource.CollectionChanged += OnKpiStudentRowsChanged;
        }
        // Also covers a data context that was set before this handler hooked DataContextChanged.
        SubscribeIntroViewModel(DataContext as INotifyPropertyChanged);

        // All four sequences start together; their own delays provide the staggering between them.
        PlayKpiCardsIntro();
        PlayBreakdownIntro(IntroBreakdownDelay);
        PlayKpiStudentsIntro();
        PlayTodayPanelIntro();
    }

    private void OnDashboardIntroUnloaded(object sender, RoutedEventArgs e)
    {
        // Intro timelines use FillBehavior.Stop, so the animated values
        // revert on their own; only the hooks and count-ups need cleanup.
        if (_introHooked)
        {
            _introHooked = false;
            DataContextChanged -= OnDashboardIntroDataContextChanged;
            BreakdownLegendItems.ItemContainerGenerator.StatusChanged -= OnBreakdownLegendStatusChanged;
            if (_introStudentRowsSource is not null)
            {
                _introStudentRowsSource.CollectionChanged -= OnKpiStudentRowsChanged;
                _introStudentRowsSource = null;
            }
        }
        // Passing null only detaches from the current view model.
        SubscribeIntroViewModel(null);

        // Count-ups are stopped and their texts handed back to the binding, so no half-counted
        // number remains after unload. Clearing the signatures makes the next load start from
        // scratch.
        StopAllKpiCountUps();
        _introLastKpiText.Clear();
        _introBreakdownSignature = string.Empty;
        _introBreakdownCheckQueued = false;
        _introStudentRowsQueued = false;
        _introStudentRowsSignature = string.Empty;
    }

    private void OnDashboardIntroDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        SubscribeIntroViewModel(e.NewValue as INotifyPropertyChanged);
    }

    private void SubscribeIntroViewModel(INotifyPropertyChanged? viewModel)
    {
        // Same instance (including null to null) is a no-op, so repeated calls never attach the
        // handler twice.
        if (ReferenceEquals(_introViewModel, viewModel))
        {
            return;
        }

        if (_introViewModel is not null)
        {
            _introViewModel.PropertyChanged -= OnIntroViewModelPropertyChanged;
        }

        _introViewModel = viewModel;
        if (_introViewModel is not null)
        {
            _introViewModel.PropertyChanged += OnIntroViewModelPropertyChanged;
        }
    }

    // Cards slide up and fade in, staggered across only the visible cards,
    // while each value counts up after a short delay. Cards whose value is 0
    // still animate in but skip the count-up.
    private void PlayKpiCardsIntro()
    {
        // Maps each card (the direct child of KpiCardsPanel) to its value text. If two texts lived
        // in one card, only the first would be counted up.
        Dictionary<UIElement, TextBlock> valueTextByCard = new();
        foreach (TextBlock valueText in GetKpiValueTexts())
        {
            UIElement? card = FindKpiCardFor(valueText);
            if (card is not null && !valueTextByCard.ContainsKey(card))
            {
                valueTextByCard[card] = valueText;
            }
        }

        int index = 0;
        foreach (UIElement card in KpiCardsPanel.Children)
        {
            // Hidden cards are skipped without using an index, so the stagger has no gaps. With
            // card 2 collapsed, card 3 starts at 70 ms.
            if (card.Visibility != Visibility.Visible)
            {
                continue;
            }

            // Multiplying ticks keeps the stagger exact. Index 3 gives 210 ms.
            TimeSpan delay = TimeSpan.FromTicks(IntroKpiCardStagger.Ticks * index);
            card.BeginAnimation(
                UIElement.OpacityProperty,
                BuildIntroKeyFrames(0, 1, delay, IntroKpiCardDuration, IntroEase, TimeSpan.Zero));
            // Cards rise 16 px while fading from 0 to 1.
            EnsureIntroTranslate(card).BeginAnimation(
                TranslateTransform.YProperty,
                BuildIntroKeyFrames(16, 0, delay, IntroKpiCardDuration, IntroEase, TimeSpan.Zero));

            if (valueTextByCard.TryGetValue(card, out TextBlock? valueText))
            {
                StartKpiCountUp(valueText, delay + IntroKpiCountDelay, isIntro: true);
            }

            index++;
        }
    }

    private IEnumerable<TextBlock> GetKpiValueTexts()
    {
        yield return KpiValueText1;
        yield return KpiValueText2;
        yield return KpiValueText3;
        yield return KpiValueText4;
        yield return KpiValueText5;
        yield return KpiValueText6;
    }

    private TextBlock? GetKpiValueText(int cardNumber)
    {
        // Only numbers 1 to 6 map to a text. Anything else gives null, and the deferred count-up
        // then does nothing.
        return cardNumber switch
        {
            1 => KpiValueText1,
            2 => KpiValueText2,
            3 => KpiValueText3,
            4 => KpiValueText4,
            5 => KpiValueText5,
            6 => KpiValueText6,
            _ => null
        };
    }

    private UIElement? FindKpiCardFor(DependencyObject element)
    {
        // Walks upward from the value text until its parent is KpiCardsPanel, then returns that
        // panel child. The visual parent is used first, with the logical parent as a fallback for
        // non-visual or detached nodes.
        DependencyObject? current = element;
        while (current is not null)
        {
            DependencyObject? parent = current is Visual
                ? VisualTreeHelper.GetParent(current)
                : null;
            parent ??= LogicalTreeHelper.GetParent(current);
            if (ReferenceEquals(parent, KpiCardsPanel))
            {
                return current as UIElement;
            }

            current = parent;
        }

        // Null when the text is not inside KpiCardsPanel; that text then gets no count-up in the
        // intro.
        return null;
    }

    // A "KpiCard<n>Value" property changed: count the matching value text up
    // to its new value.
    private void OnIntroViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        string? propertyName = e.PropertyName;
        // Only names shaped "KpiCard<digits>Value" pass. The length check rejects "KpiCardValue",
        // which would leave an empty number.
        if (string.IsNullOrEmpty(propertyName) ||
            !propertyName.StartsWith("KpiCard", StringComparison.Ordinal) ||
            !propertyName.EndsWith("Value", StringComparison.Ordinal) ||
            propertyName.Length <= "KpiCard".Length + "Value".Length)
        {
            return;
        }

        // NumberStyles.None accepts plain digits only, so "KpiCard3Value" yields 3, while names
        // with signs or spaces in the middle are ignored.
        if (!int.TryParse(
                propertyName.Substring(
                    "KpiCard".Length,
                    propertyName.Length - "KpiCard".Length - "Value".Length),
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out int cardNumber))
        {
            return;
        }

        // Deferred to background priority so the binding has updated before
        // the value is read.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            TextBlock? valueText = GetKpiValueText(cardNumber);
            // By the time the deferred action runs the view may have unloaded, animation may be
            // off, or the card may be hidden; any of these skips the count-up.
            if (valueText is null ||
                !IsLoaded ||
                !IsIntroAnimationEnabled ||
                !valueText.IsVisible)
            {
                return;
            }

            StartKpiCountUp(valueText, TimeSpan.Zero, isIntro: false);
        }));
    }

    // One count-up per text, replaced in place so rapid refreshes never
    // stack. The starting value is written immediately.
    private void StartKpiCountUp(TextBlock valueText, TimeSpan delay, bool isIntro)
    {
        // An intro call replaces a running count-up, but an update while one runs is dropped. Its
        // final value is still re-read from the binding when the running one ends.
        if (!isIntro && _introCountUps.ContainsKey(valueText))
        {
            // A count-up is already running for this value.
            return;
        }

        // Forcing the binding to re-read its source discards any eased number left by
        // SetCurrentValue, so finalText is the real new value.
        BindingExpressionBase? expression = BindingOperations.GetBindingExpression(
            valueText,
            TextBlock.TextProperty);
        expression?.UpdateTarget();

        string finalText = valueText.Text ?? string.Empty;
        // previousText is null the first time a text is seen. An update that repeats the last text
        // is ignored, but the intro always proceeds.
        _introLastKpiText.TryGetValue(valueText, out string? previousText);
        if (!isIntro && string.Equals(previousText, finalText, StringComparison.Ordinal))
        {
            return;
        }

        // Recorded before parsing, so even a non-numeric text counts as seen and is not treated as
        // a change next time.
        _introLastKpiText[valueText] = finalText;

        // Non-numeric or hidden texts get no count-up, and any pending one for them is dropped.
        // Their text stays as the binding set it.
        if (!IntroCountUp.TryCreate(finalText, out IntroCountUp countUp) ||
            valueText.Visibility != Visibility.Visible)
        {
            _introCountUps.Remove(valueText);
            return;
        }

        // On an update, count from the previous value when it has the same
        // number of decimals, not from zero.
        if (!isIntro && previousText is not null
                     && IntroCountUp.TryCreate(previousText, out IntroCountUp previous)
                     && previous.Decimals == countUp.Decimals)
        {
            countUp.From = previous.Target;
        }

        // Nothing to animate when start and target are equal, for example an intro value of 0 or
        // an update from "5" to "5.0".
        if (Math.Abs(countUp.Target - countUp.From) < double.Epsilon)
        {
            _introCountUps.Remove(valueText);
            return;
        }

        countUp.StartAt = DateTime.UtcNow + delay;
        countUp.Duration = isIntro ? IntroKpiCountDuration : IntroKpiUpdateDuration;
        _introCountUps[valueText] = countUp;
        // The start value is shown at once, so during a card's delay its text does not show the
        // final number.
        valueText.SetCurrentValue(TextBlock.TextProperty, countUp.Format(countUp.From));
        EnsureIntroCountUpTimer().Start();
    }

    private DispatcherTimer EnsureIntroCountUpTimer()
    {
        if (_introCountUpTimer is null)
        {
            // Render priority with a 16 ms interval gives roughly one update per frame. One timer
            // serves every text.
            _introCountUpTimer = new DispatcherTimer(DispatcherPriority.Render)
            {
                Interval = TimeSpan.FromMilliseconds(16)
            };
            _introCountUpTimer.Tick += OnIntroCountUpTick;
        }

        return _introCountUpTimer;
    }

    private void OnIntroCountUpTick(object? sender, EventArgs e)
    {
        DateTime now = DateTime.UtcNow;
        // Iterates over a copy because finished entries are removed from the dictionary inside the
        // loop.
        foreach (KeyValuePair<TextBlock, IntroCountUp> entry in _introCountUps.ToList())
        {
            TextBlock valueText = entry.Key;
            IntroCountUp countUp = entry.Value;
            TimeSpan elapsed = now - countUp.StartAt;
            if (elapsed < TimeSpan.Zero)
            {
                continue;
            }

            // Progress is clamped to [0, 1], and a zero duration is treated as 1 ms to avoid
            // dividing by zero. Example: 300 ms into a 900 ms count gives 1/3.
            double progress = Math.Min(1.0, elapsed.TotalMilliseconds / Math.Max(1.0, countUp.Duration.TotalMilliseconds));
            if (progress >= 1.0)
            {
                _introCountUps.Remove(valueText);
                // On completion the text goes back to its binding instead of the last formatted
                // value, so later binding updates show through.
                RestoreKpiValueText(valueText, countUp);
                continue;
            }

            // Cubic ease-out: moves faster at the start and lands on the
            // target at the end of the duration.
            double eased = 1.0 - Math.Pow(1.0 - progress, 3.0);
            // Continuing the example: eased = 1 − (2/3)³ ≈ 0.704, so a count from 0 to 92 with
            // suffix "%" shows "65%".
            double value = countUp.From + (countUp.Target - countUp.From) * eased;
            valueText.SetCurrentValue(TextBlock.TextProperty, countUp.Format(value));
        }

        // The timer stops itself once the last count-up ends and is restarted by StartKpiCountUp.
        if (_introCountUps.Count == 0)
        {
            _introCountUpTimer?.Stop();
        }
    }

    private void StopAllKpiCountUps()
    {
        _introCountUpTimer?.Stop();
        // Every running count-up is ended by restoring its text. The copy keeps enumeration valid
        // while the dictionary is cleared.
        foreach (KeyValuePair<TextBlock, IntroCountUp> entry in _introCountUps.ToList())
        {
            RestoreKpiValueText(entry.Key, entry.Value);
        }

        _introCountUps.Clear();
    }

    // Hand the value text back to its binding (falling back to the final
    // formatted number) so no stale eased value is left behind.
    private static void RestoreKpiValueText(TextBlock valueText, IntroCountUp countUp)
    {
        // UpdateTarget re-reads the source, replacing the value written with SetCurrentValue.
        BindingExpression? expression = BindingOperations.GetBindingExpression(valueText, TextBlock.TextProperty);
        if (expression is not null)
        {
            expression.UpdateTarget();
        }
        else
        {
            valueText.SetCurrentValue(TextBlock.TextProperty, countUp.FinalText);
        }
    }

    // Donut chart: fades in, scales up and spins its slices into place,
    // then the legend rows and their bars slide in with a stagger. `delay`
    // postpones the start; a restart after a data change passes zero.
    private void PlayBreakdownIntro(TimeSpan delay)
    {
        // For a delayed start this time is in the future, so the first elapsed value below is
        // negative, and BuildIntroKeyFrames turns that negative amount back into a delay.
        _introBreakdownStartedAt = DateTime.UtcNow + delay;
        // Records which slices this run animates, so CheckBreakdownAfterRefresh can tell a later
        // data change apart.
        _introBreakdownSignature = BuildBreakdownSignature();

        // An existing unfrozen ScaleTransform is reused. Anything else, including a frozen one
        // that cannot be animated, is replaced with an identity scale.
        ScaleTransform donutScale = BreakdownDonut.RenderTransform as ScaleTransform
                                    ?? new ScaleTransform(1, 1);
        if (!ReferenceEquals(BreakdownDonut.RenderTransform, donutScale)
            || donutScale.IsFrozen)
        {
            donutScale = new ScaleTransform(1, 1);
            BreakdownDonut.RenderTransform = donutScale;
        }

        RotateTransform sliceSpin = BreakdownDonutSlices.RenderTransform as RotateTransform
                                    ?? new RotateTransform(0);
        if (!ReferenceEquals(BreakdownDonutSlices.RenderTransform, sliceSpin)
            || sliceSpin.IsFrozen)
        {
            sliceSpin = new RotateTransform(0);
            BreakdownDonutSlices.RenderTransform = sliceSpin;
        }

        // About minus the delay on the first call, and about zero on a restart. Every part of the
        // donut is built against the same start time.
        TimeSpan elapsed = DateTime.UtcNow - _introBreakdownStartedAt;

        // The slices rotate from -110° back to 0 while the donut fades and
        // scales in.
        BreakdownDonut.BeginAnimation(
            UIElement.OpacityProperty,
            BuildIntroKeyFrames(0, 1, TimeSpan.Zero, IntroDonutFadeDuration, IntroEase, elapsed));
        // The scale uses the back ease, so it overshoots 1 slightly before settling.
        donutScale.BeginAnimation(ScaleTransform.ScaleXProperty,
            BuildIntroKeyFrames(0.8, 1, TimeSpan.Zero, IntroDonutScaleDuration, IntroPopEase, elapsed));
        donutScale.BeginAnimation(ScaleTransform.ScaleYProperty,
            BuildIntroKeyFrames(0.8, 1, TimeSpan.Zero, IntroDonutScaleDuration, IntroPopEase, elapsed));
        sliceSpin.BeginAnimation(RotateTransform.AngleProperty,
            BuildIntroKeyFrames(-110, 0, TimeSpan.Zero, IntroDonutSweepDuration, IntroEase, elapsed));

        // Rows whose containers do not exist yet are skipped here; the generator status handler
        // catches them later.
        AnimateBreakdownLegendRows();
    }

    // Once the legend has generated its item containers, queue a re-check of
    // the breakdown.
    private void OnBreakdownLegendStatusChanged(object? sender, EventArgs e)
    {
        // Only a finished generation matters, and a check that is already queued absorbs further
        // changes.
        if (_introBreakdownCheckQueued || !IsLoaded || !IsIntroAnimationEnabled
            || BreakdownLegendItems.ItemContainerGenerator.Status != GeneratorStatus.ContainersGenerated)
        {
            return;
        }

        _introBreakdownCheckQueued = true;
        // DataBind priority lets bindings inside the new containers settle before the signature is
        // read.
        Dispatcher.BeginInvoke(DispatcherPriority.DataBind, new Action(CheckBreakdownAfterRefresh));
    }

    // If the breakdown data changed, or no signature was taken and the sweep
    // has already passed, the chart intro is replayed; otherwise legend rows
    // whose delay has not expired are animated now.
    private void CheckBreakdownAfterRefresh()
    {
        _introBreakdownCheckQueued = false;
        if (!IsLoaded || !IsIntroAnimationEnabled)
        {
            return;
        }

        string signature = BuildBreakdownSignature();
        // An empty legend is not compared, and the stored signature is kept for the next check.
        if (signature.Length == 0)
        {
            return;
        }

        // dataChanged needs a previous signature, so the first slices to appear never count as a
        // change.
        bool dataChanged = _introBreakdownSignature.Length > 0
                           && !string.Equals(signature, _introBreakdownSignature, StringComparison.Ordinal);
        // tooLate covers a legend that was empty when the intro started and filled more than 850
        // ms later. The sweep would already be over, so the whole intro is replayed.
        bool tooLate = _introBreakdownSignature.Length == 0
                       && DateTime.UtcNow - _introBreakdownStartedAt > IntroDonutSweepDuration;
        if (dataChanged || tooLate)
        {
            PlayBreakdownIntro(TimeSpan.Zero);
            return;
        }

        // Same data, or data that arrived in time: the signature is adopted and the newly
        // generated rows join the running sequence at their own delays.
        _introBreakdownSignature = signature;
        AnimateBreakdownLegendRows();
    }

    // Chart identity: each slice's label, value and fill.
    private string BuildBreakdownSignature()
    {
        StringBuilder signature = new();
        foreach (object item in BreakdownLegendItems.Items)
        {
            // Items that are not DashboardPieSlice contribute nothing, so a legend of other items
            // has an empty signature.
            if (item is not DashboardPieSlice slice)
            {
                continue;
            }

            // The value uses the invariant culture, so the signature does not change with culture.
            // Fill is appended through its string form.
            signature.Append(slice.Label).Append('|')
                .Append(slice.Value.ToString(CultureInfo.InvariantCulture)).Append('|')
                .Append(slice.Fill).Append(';');
        }

        return signature.ToString();
    }

    private void AnimateBreakdownLegendRows()
    {
        ItemContainerGenerator generator = BreakdownLegendItems.ItemContainerGenerator;
        for (int index = 0; index < BreakdownLegendItems.Items.Count; index++)
        {
            // Containers not yet generated give null and are left out.
            if (generator.ContainerFromIndex(index) is FrameworkElement row)
            {
                AnimateBreakdownLegendRow(row, index);
            }
        }
    }

    // Row: staggered fade and 12 px slide from the left, then its legend bar
    // grows to its bound value. Parts whose time has already passed since the
    // breakdown intro started are skipped.
    private void AnimateBreakdownLegendRow(FrameworkElement row, int index)
    {
        // Example for index 2: row delay 220 + 120 = 340 ms, bar delay 420 ms, row done at 760 ms,
        // bar done at 1070 ms.
        TimeSpan rowDelay = IntroLegendRowsDelay + TimeSpan.FromTicks(IntroLegendRowStagger.Ticks * index);
        TimeSpan barDelay = rowDelay + IntroLegendBarDelay;
        TimeSpan elapsed = DateTime.UtcNow - _introBreakdownStartedAt;
        // A row whose bar has already finished is left at its base values. Calling again after the
        // intro does nothing.
        if (elapsed >= barDelay + IntroLegendBarDuration)
        {
            return;
        }

        // Continuing the example, at 800 ms elapsed the row fade is skipped but the bar still
        // runs, resuming (800 − 420) / 650 of the way through.
        if (elapsed < rowDelay + IntroLegendRowDuration)
        {
            row.BeginAnimation(
                UIElement.OpacityProperty,
                BuildIntroKeyFrames(0, 1, rowDelay, IntroLegendRowDuration, IntroEase, elapsed));
            EnsureIntroTranslate(row).BeginAnimation(
                TranslateTransform.XProperty,
                BuildIntroKeyFrames(-12, 0, rowDelay, IntroLegendRowDuration, IntroEase, elapsed));
        }

        // The `is { }` pattern binds the bar only when one is found.
        if (FindIntroDescendant<ProgressBar>(row) is { } legendBar)
        {
            AnimateBreakdownLegendBar(legendBar, barDelay);
        }
        else
        {
            // The bar is not in the visual tree yet; animate it once the row
            // has loaded.
            RoutedEventHandler? onRowLoaded = null;
            // The handler is declared first so the lambda can refer to itself and detach after the
            // first Loaded.
            onRowLoaded = (_, _) =>
            {
                row.Loaded -= onRowLoaded;
                if (FindIntroDescendant<ProgressBar>(row) is { } bar)
                {
                    // barDelay was captured earlier. AnimateBreakdownLegendBar measures elapsed
                    // time again when the row loads, so a late load resumes part-way or skips the
                    // bar.
                    AnimateBreakdownLegendBar(bar, barDelay);
                }
            };
            row.Loaded += onRowLoaded;
        }
    }

    // Grows the bar from its minimum to its base (bound) value.
    private void AnimateBreakdownLegendBar(ProgressBar bar, TimeSpan barDelay)
    {
        TimeSpan elapsed = DateTime.UtcNow - _introBreakdownStartedAt;
        if (elapsed >= barDelay + IntroLegendBarDuration)
        {
            return;
        }

        // The base value ignores any running animation, so a replay grows the bar to its bound
        // value rather than to a mid-animation value.
        object baseValue = bar.GetAnimationBaseValue(RangeBase.ValueProperty);
        double target = baseValue is double animationBase ? animationBase : bar.Value;
        // A bar at or below its minimum has nothing to grow and is left alone.
        if (target <= bar.Minimum)
        {
            return;
        }

        bar.BeginAnimation(
            RangeBase.ValueProperty,
            BuildIntroKeyFrames(bar.Minimum, target, barDelay, IntroLegendBarDuration, IntroEase, elapsed));
    }

    // KPI students rows glide in from the left in order, with the stagger
    // capped so a long list does not trail off.
    private void PlayKpiStudentRows(
        TimeSpan delay,
        TimeSpan stagger,
        TimeSpan maxStagger,
        TimeSpan duration)
    {
        // The signature is taken even when nothing is animated, so later refreshes compare against
        // what was present at this moment.
        _introStudentRowsSignature = BuildKpiStudentRowsSignature();
        int count = KpiStudentRows.Items.Count;
        // A hidden list or an empty list plays nothing.
        if (count == 0 || !KpiStudentRows.IsVisible)
        {
            return;
        }

        // Force a layout pass when the last row's container does not exist
        // yet, so the containers can be animated.
        ItemContainerGenerator generator = KpiStudentRows.ItemContainerGenerator;
        if (generator.ContainerFromIndex(count - 1) is null)
        {
            KpiStudentRows.UpdateLayout();
        }

        for (int index = 0; index < count; index++)
        {
            // Rows whose containers still do not exist, such as rows outside a virtualized view,
            // are skipped.
            if (generator.ContainerFromIndex(index) is UIElement row)
            {
                // Example with intro values: row 5 starts at 300 + min(200, 520) = 500 ms, and
                // rows 13 and beyond all start at 820 ms.
                TimeSpan rowDelay = delay + TimeSpan.FromTicks(Math.Min(stagger.Ticks * index, maxStagger.Ticks));
                row.BeginAnimation(
                    UIElement.OpacityProperty,
                    BuildIntroKeyFrames(0, 1, rowDelay, duration, IntroEase, TimeSpan.Zero));
                EnsureIntroTranslate(row).BeginAnimation(
                    TranslateTransform.XProperty,
                    BuildIntroKeyFrames(-14, 0, rowDelay, duration, IntroEase, TimeSpan.Zero));
            }
        }
    }

    private void OnKpiStudentRowsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Repeated changes before the queued check runs are folded into that one check.
        if (_introStudentRowsQueued)
        {
            return;
        }

        _introStudentRowsQueued = true;
        // Deferred so that the row containers and bindings are in place before the rows are
        // compared and animated.
        Dispatcher.BeginInvoke(DispatcherPriority.DataBind, new Action(CheckKpiStudentRowsAfterRefresh));
    }

    private void CheckKpiStudentRowsAfterRefresh()
    {
        _introStudentRowsQueued = false;
        if (!IsLoaded || !IsIntroAnimationEnabled)
        {
            return;
        }

        if (string.Equals(
                BuildKpiStudentRowsSignature(),
                _introStudentRowsSignature,
                StringComparison.Ordinal))
        {
            // Rows unchanged.
            return;
        }

        // A new title means the list now shows a different KPI, so the icon pops as well. The
        // stored title is updated so the pop happens once.
        string title = (DataContext as DashboardViewModel)?.DynamicKpiTitle ?? string.Empty;
        if (!string.Equals(title, _introStudentsTitle, StringComparison.Ordinal))
        {
            _introStudentsTitle = title;
            PopKpiStudentsIcon(TimeSpan.Zero);
        }

        // Refreshes play faster and with a tighter stagger than the first intro, and they start at
        // once.
        PlayKpiStudentRows(
            TimeSpan.Zero,
            IntroStudentRefreshStagger,
            IntroStudentRefreshMaxStagger,
            IntroStudentRefreshDuration);
    }

    private string BuildKpiStudentRowsSignature()
    {
        StringBuilder signature = new();
        foreach (object item in KpiStudentRows.Items)
        {
            // Only KpiStudentRow items contribute to the signature.
            if (item is not KpiStudentRow row)
            {
                continue;
            }

            // Number, name, detail and badge initials make up a row's identity. Any change to
            // these replays the rows, while changes to other properties do not.
            signature.Append(row.No.ToString(CultureInfo.InvariantCulture)).Append('|')
                .Append(row.Name).Append('|')
                .Append(row.KpiDetail).Append('|');
            foreach (KpiStatusBadge badge in row.StatusBadges)
            {
                signature.Append(badge.Initials).Append(',');
            }

            signature.Append(';');
        }

        return signature.ToString();
    }

    private void PopKpiStudentsIcon(TimeSpan delay)
    {
        // Reuses an unfrozen ScaleTransform or installs a fresh identity scale, like the donut and
        // the date tile.
        ScaleTransform iconScale = KpiStudentsIcon.RenderTransform as ScaleTransform ?? new ScaleTransform(1, 1);
        if (!ReferenceEquals(KpiStudentsIcon.RenderTransform, iconScale) || iconScale.IsFrozen)
        {
            iconScale = new ScaleTransform(1, 1);
            KpiStudentsIcon.RenderTransform = iconScale;
        }

        // The icon grows from 0.6 to 1 with the back ease, so it overshoots briefly.
        iconScale.BeginAnimation(ScaleTransform.ScaleXProperty,
            BuildIntroKeyFrames(0.6, 1, delay, IntroStudentsIconDuration, IntroPopEase, TimeSpan.Zero));
        iconScale.BeginAnimation(ScaleTransform.ScaleYProperty,
            BuildIntroKeyFrames(0.6, 1, delay, IntroStudentsIconDuration, IntroPopEase, TimeSpan.Zero));
    }

    private void PlayKpiStudentsIntro()
    {
        KpiStudentsPanel.BeginAnimation(UIElement.OpacityProperty,
            BuildIntroKeyFrames(0, 1, IntroStudentsPanelDelay, IntroStudentsPanelDuration, IntroEase, TimeSpan.Zero));
        EnsureIntroTranslate(KpiStudentsPanel).BeginAnimation(TranslateTransform.YProperty,
            BuildIntroKeyFrames(18, 0, IntroStudentsPanelDelay, IntroStudentsPanelDuration, IntroEase, TimeSpan.Zero));
        // The icon pops 120 ms after the panel starts, at 320 ms.
        PopKpiStudentsIcon(IntroStudentsPanelDelay + TimeSpan.FromMilliseconds(120));
        // Stores the title as a baseline, so the first refresh with the same title does not pop
        // the icon again.
        _introStudentsTitle = (DataContext as DashboardViewModel)?.DynamicKpiTitle ?? string.Empty;
        PlayKpiStudentRows(
            IntroStudentRowsDelay,
            IntroStudentRowStagger,
            IntroStudentRowMaxStagger,
            IntroStudentRowDuration);
    }

    // Today panel: the frame eases up and fades in, the date tile pops
    // (scale 0.86 -> 1 plus fade) with its date texts stepping up behind it,
    // and the header row and detail rows slide in with a stagger.
    private void PlayTodayPanelIntro()
    {
        TodayPanel.BeginAnimation(UIElement.OpacityProperty,
            BuildIntroKeyFrames(0, 1, IntroTodayPanelDelay, IntroTodayPanelDuration, IntroEase, TimeSpan.Zero));
        EnsureIntroTranslate(TodayPanel).BeginAnimation(TranslateTransform.YProperty,
            BuildIntroKeyFrames(14, 0, IntroTodayPanelDelay, IntroTodayPanelDuration, IntroEase, TimeSpan.Zero));

        // A frozen or non-scale render transform is replaced so the tile's scale can be animated.
        ScaleTransform tileScale = TodayDateTile.RenderTransform as ScaleTransform ?? new ScaleTransform(1, 1);
        if (!ReferenceEquals(TodayDateTile.RenderTransform, tileScale) || tileScale.IsFrozen)
        {
            tileScale = new ScaleTransform(1, 1);
            TodayDateTile.RenderTransform = tileScale;
        }

        // The tile's fade runs for the panel duration (480 ms), while its scale uses the tile
        // duration (560 ms). Both start at 140 ms.
        TodayDateTile.BeginAnimation(UIElement.OpacityProperty,
            BuildIntroKeyFrames(0, 1, IntroTodayTileDelay, IntroTodayPanelDuration, IntroEase, TimeSpan.Zero));
        tileScale.BeginAnimation(ScaleTransform.ScaleXProperty,
            BuildIntroKeyFrames(0.86, 1, IntroTodayTileDelay, IntroTodayTileDuration, IntroPopEase, TimeSpan.Zero));
        tileScale.BeginAnimation(ScaleTransform.ScaleYProperty,
            BuildIntroKeyFrames(0.86, 1, IntroTodayTileDelay, IntroTodayTileDuration, IntroPopEase, TimeSpan.Zero));

        int index = 0;
        foreach (UIElement child in TodayDateStack.Children)
        {
            if (child.Visibility != Visibility.Visible)
            {
                continue;
            }

            // Visible date texts step in 70 ms apart from 260 ms and rise 8 px.
            TimeSpan delay = IntroTodayDateDelay + TimeSpan.FromTicks(IntroTodayDateStagger.Ticks * index);
            child.BeginAnimation(UIElement.OpacityProperty,
                BuildIntroKeyFrames(0, 1, delay, IntroTodayDateDuration, IntroEase, TimeSpan.Zero));
            EnsureIntroTranslate(child).BeginAnimation(TranslateTransform.YProperty,
                BuildIntroKeyFrames(8, 0, delay, IntroTodayDateDuration, IntroEase, TimeSpan.Zero));
            index++;
        }

        index = 0;
        foreach (UIElement child in TodayDetails.Children)
        {
            if (child.Visibility != Visibility.Visible)
            {
                continue;
            }

            TimeSpan delay = IntroTodayDetailsDelay + TimeSpan.FromTicks(IntroTodayDetailsStagger.Ticks * index);
            // The header row slides 14 px horizontally. Every other detail row rises 10 px
            // vertically.
            bool isHeader = ReferenceEquals(child, TodayHeaderRow);
            child.BeginAnimation(UIElement.OpacityProperty,
                BuildIntroKeyFrames(0, 1, delay, IntroTodayDetailsDuration, IntroEase, TimeSpan.Zero));
            EnsureIntroTranslate(child).BeginAnimation(
                isHeader ? TranslateTransform.XProperty : TranslateTransform.YProperty,
                BuildIntroKeyFrames(isHeader ? 14 : 10, 0, delay, IntroTodayDetailsDuration, IntroEase,
                    TimeSpan.Zero));
            index++;
        }
    }

    // from -> to over a delay and duration. `elapsed` is how long the
    // animation should already have been running when it is started late: a
    // start inside the delay shortens the delay, a start inside the eased
    // segment resumes from the eased value at that point.
    private static AnimationTimeline BuildIntroKeyFrames(
        double from,
        double to,
        TimeSpan delay,
        TimeSpan duration,
        IEasingFunction easing,
        TimeSpan elapsed)
    {
        // A negative elapsed means the run has not started yet. Example: a breakdown queued 160 ms
        // ahead gives elapsed −160 ms, so the delay grows by 160 ms.
        if (elapsed < TimeSpan.Zero)
        {
            delay += elapsed.Negate();
            elapsed = TimeSpan.Zero;
        }

        // Example: delay 200 ms, duration 400 ms, elapsed 300 ms gives a remaining delay of −100
        // ms, which means the run is 100 ms into its eased segment.
        TimeSpan remainingDelay = delay - elapsed;
        TimeSpan remainingDuration = duration;
        double current = from;
        if (remainingDelay < TimeSpan.Zero)
        {
            // Inside the eased segment: hold the exactly eased value (the
            // same curve the original run uses) and play what remains.
            double progress = duration.TotalMilliseconds <= 0
                ? 1
                : Math.Min(1, remainingDelay.Negate().TotalMilliseconds / duration.TotalMilliseconds);
            // Continuing the example: progress is 0.25, the animation opens at from + (to −
            // from)·ease(0.25), and the remaining duration is 300 ms.
            current = from + (to - from) * easing.Ease(progress);
            remainingDuration = duration + remainingDelay;
            remainingDelay = TimeSpan.Zero;
        }

        // Keeps the final key time above zero, so an already expired segment jumps to `to` within
        // 1 ms.
        if (remainingDuration < TimeSpan.FromMilliseconds(1))
        {
            remainingDuration = TimeSpan.FromMilliseconds(1);
        }

        DoubleAnimationUsingKeyFrames animation = new()
        {
            FillBehavior = FillBehavior.Stop
        };
        // The discrete frame at zero, plus the one at the end of the delay, holds the start value
        // while the delay runs. Elements therefore stay hidden or offset until their turn.
        animation.KeyFrames.Add(new DiscreteDoubleKeyFrame(
            current,
            KeyTime.FromTimeSpan(TimeSpan.Zero)));
        if (remainingDelay > TimeSpan.Zero)
        {
            animation.KeyFrames.Add(new DiscreteDoubleKeyFrame(
                current,
                KeyTime.FromTimeSpan(remainingDelay)));
        }

        // The eased frame covers only the remaining duration. When resuming, the easing restarts
        // from `current` over that shorter span.
        animation.KeyFrames.Add(new EasingDoubleKeyFrame(
            to,
            KeyTime.FromTimeSpan(remainingDelay + remainingDuration),
            easing));
        // Frozen so it can be shared across threads and cannot be changed after it is started.
        animation.Freeze();
        return animation;
    }

    // Reuse an unfrozen TranslateTransform already on the element; otherwise
    // replace its render transform with a new one.
    private static TranslateTransform EnsureIntroTranslate(UIElement element)
    {
        // A TranslateTransform from an earlier run is reused, so repeated intros do not allocate a
        // new one each time.
        if (element.RenderTransform is TranslateTransform existing && !existing.IsFrozen)
        {
            return existing;
        }

        TranslateTransform translate = new();
        element.RenderTransform = translate;
        return translate;
    }

    // Depth-first search for the first visual descendant of type T.
    private static T? FindIntroDescendant<T>(DependencyObject root) where T : DependencyObject
    {
        // Checks each child before descending into it, so a shallower match in an earlier branch
        // is returned first.
        int childCount = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < childCount; i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(root, i);
            if (child is T match)
            {
                return match;
            }

            if (FindIntroDescendant<T>(child) is { } nested)
            {
                return nested;
            }
        }

        return null;
    }

    /// <summary>
    /// Incoming carousel items start 42 px to the side and slide to 0 while their opacity rises
    /// from 0.2.
    /// </summary>
    private const double TodayHappeningSlideOffset = 42;
    private static readonly TimeSpan TodayHappeningSlideDuration = TimeSpan.FromMilliseconds(360);
    private static readonly TimeSpan TodayHappeningFadeDuration = TimeSpan.FromMilliseconds(240);

    private void OnDashboardProfileMenuClick(object sender, RoutedEventArgs e)
    {
        // Opens the button's context menu on a normal click, anchored 6 px below the button.
        // Buttons without a menu do nothing.
        if (sender is Button button && button.ContextMenu is not null)
        {
            button.ContextMenu.PlacementTarget = button;
            button.ContextMenu.Placement = PlacementMode.Bottom;
            button.ContextMenu.HorizontalOffset = 0;
            button.ContextMenu.VerticalOffset = 6;
            button.ContextMenu.IsOpen = true;
        }
    }

    private void OnDashboardLoaded(object sender, RoutedEventArgs e)
    {
        // Runs on every load, re-subscribing after an unload cleared the view model reference.
        SubscribeToDashboardViewModel(DataContext as DashboardViewModel);
        EnsureTodayHappeningCurrentItem();
        StartTodayHappeningAutoScroll();
    }

    private void OnDashboardUnloaded(object sender, RoutedEventArgs e)
    {
        _todayHappeningAutoScrollTimer.Stop();
        // Detaching from CurrentEvents means collection changes while unloaded are ignored until
        // the next load.
        UnsubscribeFromDashboardViewModel();
    }

    private void OnDashboardDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        SubscribeToDashboardViewModel(e.NewValue as DashboardViewModel);
        EnsureTodayHappeningCurrentItem();
        // Before load, Loaded starts the timer itself.
        if (IsLoaded)
        {
            StartTodayHappeningAutoScroll();
        }
    }

    private void OnTodayHappeningMouseEnter(object sender, MouseEventArgs e)
    {
        _isTodayHappeningHovered = true;
        // Hovering stops the timer outright rather than only skipping ticks; leaving restarts it.
        _todayHappeningAutoScrollTimer.Stop();
    }

    private void OnTodayHappeningMouseLeave(object sender, MouseEventArgs e)
    {
        _isTodayHappeningHovered = false;
        StartTodayHappeningAutoScroll();
    }

    private void OnTodayHappeningPreviousClick(object sender, RoutedEventArgs e)
    {
        MoveTodayHappeningCarousel(-1);
        // Marked handled so the click does not bubble to elements around the carousel.
        e.Handled = true;
    }

    private void OnTodayHappeningNextClick(object sender, RoutedEventArgs e)
    {
        MoveTodayHappeningCarousel(1);
        e.Handled = true;
    }

    private void OnTodayHappeningAutoScrollTick(object? sender, EventArgs e)
    {
        // Ticks while hovered or while the host is not visible do not move the carousel; the timer
        // itself keeps running.
        if (_isTodayHappeningHovered || TodayHappeningCarouselHost.Visibility != Visibility.Visible)
        {
            return;
        }

        MoveTodayHappeningCarousel(1);
    }

    private void StartTodayHappeningAutoScroll()
    {
        UpdateTodayHappeningArrowState();

        // A single event never rotates. With zero or one item the timer is stopped.
        if (!_isTodayHappeningHovered && GetTodayHappeningEventCount() > 1)
        {
            _todayHappeningAutoScrollTimer.Start();
            return;
        }

        _todayHappeningAutoScrollTimer.Stop();
    }

    private void SubscribeToDashboardViewModel(DashboardViewModel? viewModel)
    {
        if (ReferenceEquals(_dashboardViewModel, viewModel))
        {
            return;
        }

        UnsubscribeFromDashboardViewModel();
        _dashboardViewModel = viewModel;
        // A different view model always starts from its first event.
        _todayHappeningCarouselIndex = 0;

        if (_dashboardViewModel is not null)
        {
            _dashboardViewModel.CurrentEvents.CollectionChanged += OnCurrentEventsCollectionChanged;
        }
    }

    private void UnsubscribeFromDashboardViewModel()
    {
        if (_dashboardViewModel is not null)
        {
            _dashboardViewModel.CurrentEvents.CollectionChanged -= OnCurrentEventsCollectionChanged;
            _dashboardViewModel = null;
        }
    }

    private void OnCurrentEventsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // A Reset returns to the first event. Other changes keep the index unless it now falls
        // outside the list.
        if (e.Action == NotifyCollectionChangedAction.Reset)
        {
            _todayHappeningCarouselIndex = 0;
        }

        // Redisplays without animation and restarts or stops the timer to match the new count.
        EnsureTodayHappeningCurrentItem();
        StartTodayHappeningAutoScroll();
    }

    private void MoveTodayHappeningCarousel(int direction)
    {
        int eventCount = GetTodayHappeningEventCount();
        // With no events the content is cleared and the arrows are disabled.
        if (eventCount <= 0)
        {
            TodayHappeningCarouselContent.Content = null;
            UpdateTodayHappeningArrowState();
            return;
        }

        if (eventCount > 1)
        {
            // Wraps both ways. With 3 events and index 0, moving −1 gives (−1) % 3 = −1, which the
            // next lines correct to 2.
            _todayHappeningCarouselIndex = (_todayHappeningCarouselIndex + direction) % eventCount;
            if (_todayHappeningCarouselIndex < 0)
            {
                _todayHappeningCarouselIndex += eventCount;
            }
        }

        // With one event the index stays put, but the item still slides in again.
        ShowTodayHappeningCurrentItem(animate: true, direction: direction);
        UpdateTodayHappeningArrowState();
    }

    private void EnsureTodayHappeningCurrentItem()
    {
        int eventCount = GetTodayHappeningEventCount();
        if (eventCount <= 0)
        {
            _todayHappeningCarouselIndex = 0;
            TodayHappeningCarouselContent.Content = null;
            UpdateTodayHappeningArrowState();
            return;
        }

        // The index can fall out of range after removals. For example, index 4 with only 4 events
        // left goes back to 0.
        if (_todayHappeningCarouselIndex < 0 || _todayHappeningCarouselIndex >= eventCount)
        {
            _todayHappeningCarouselIndex = 0;
        }

        ShowTodayHappeningCurrentItem();
        UpdateTodayHappeningArrowState();
    }

    private void ShowTodayHappeningCurrentItem(bool animate = false, int direction = 1)
    {
        if (_dashboardViewModel is null || _dashboardViewModel.CurrentEvents.Count == 0)
        {
            TodayHappeningCarouselContent.Content = null;
            return;
        }

        // The content is the event object itself, so its look comes from the presenter's
        // templates.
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
        TranslateTransform transform = GetTodayHappeningCarouselTransform();
        // A positive direction brings the new item in from the right, and a negative one from the
        // left.
        double startX = direction >= 0 ? TodayHappeningSlideOffset : -TodayHappeningSlideOffset;
        CubicEase ease = new()
        {
            EasingMode = EasingMode.EaseOut
        };

        // Running animations are cleared first, so the local X and Opacity set next actually take
        // effect before the new animations start.
        transform.BeginAnimation(TranslateTransform.XProperty, null);
        TodayHappeningCarouselContent.BeginAnimation(UIElement.OpacityProperty, null);
        transform.X = startX;
        TodayHappeningCarouselContent.Opacity = 0.2;

        DoubleAnimation slideAnimation = new()
        {
            From = startX,
            To = 0,
            Duration = TodayHappeningSlideDuration,
            EasingFunction = ease
        };
        DoubleAnimation fadeAnimation = new()
        {
            From = 0.2,
            To = 1,
            Duration = TodayHappeningFadeDuration,
            EasingFunction = ease
        };

        // Both animations share one ease, and the fade ends (240 ms) before the slide does (360
        // ms). Without FillBehavior.Stop the values are held at their end state.
        transform.BeginAnimation(TranslateTransform.XProperty, slideAnimation, HandoffBehavior.SnapshotAndReplace);
        TodayHappeningCarouselContent.BeginAnimation(UIElement.OpacityProperty, fadeAnimation, HandoffBehavior.SnapshotAndReplace);
    }

    private void ResetTodayHappeningSlideAnimation()
    {
        TranslateTransform transform = GetTodayHappeningCarouselTransform();
        // Clearing the animations and writing 0 and 1 locally leaves the item in place and fully
        // opaque, with nothing held by an earlier slide.
        transform.BeginAnimation(TranslateTransform.XProperty, null);
        TodayHappeningCarouselContent.BeginAnimation(UIElement.OpacityProperty, null);
        transform.X = 0;
        TodayHappeningCarouselContent.Opacity = 1;
    }

    private TranslateTransform GetTodayHappeningCarouselTransform()
    {
        // Any existing TranslateTransform is reused; any other render transform is replaced with a
        // fresh one.
        if (TodayHappeningCarouselContent.RenderTransform is TranslateTransform transform)
        {
            return transform;
        }

        transform = new TranslateTransform();
        TodayHappeningCarouselContent.RenderTransform = transform;
        return transform;
    }

    private int GetTodayHappeningEventCount()
    {
        // Zero when no view model is subscribed.
        return _dashboardViewModel?.CurrentEvents.Count ?? 0;
    }

    private void UpdateTodayHappeningArrowState()
    {
        // Both arrows share one state and are enabled only when there are at least two events to
        // browse.
        bool canBrowse = GetTodayHappeningEventCount() > 1;
        TodayHappeningPreviousButton.IsEnabled = canBrowse;
        TodayHappeningNextButton.IsEnabled = canBrowse;
    }
}
