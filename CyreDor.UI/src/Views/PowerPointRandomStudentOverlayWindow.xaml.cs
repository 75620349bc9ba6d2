/*
 * Shows one learner's name as an overlay, either set directly, picked by a shuffle of names that
 * slows down, or picked by a wheel of groups that spins onto a chosen group. One DispatcherTimer
 * serves both animated modes. In learner mode each tick shows a new random name and lengthens the
 * next interval. In group mode it polls the wheel's animated angle about every 16 ms to show the
 * name under the pointer while an AnimationClock turns the wheel. SelectionStateChanged is raised
 * as the shown name, highlight or scale changes, and a host can read the Presentation size
 * properties to follow along.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;

using CyreDor.Application.Services;

namespace CyreDor.UI.Views
{
    public partial class PowerPointRandomStudentOverlayWindow : Window
    {
        /// <summary>
        /// Fallback segment fills, picked by index modulo the array length, so the seventh group
        /// (index 6) reuses the first brush.
        /// </summary>
        private static readonly Brush[] GroupSegmentBrushes =
        [
            CreateBrush("#B42335"), CreateBrush("#A85D00"), CreateBrush("#22864B"),
            CreateBrush("#007D86"), CreateBrush("#3056A3"), CreateBrush("#963D87")
        ];
        /// <summary>
        /// Wheel geometry in canvas units: the center is (215, 215) and the radius is 206, so the
        /// wheel spans 9 to 421 on each axis.
        /// </summary>
        private const double WheelCenter = 215d, WheelRadius = 206d;
        private static readonly Brush SelectingBackgroundBrush = CreateBrush("#F2112730");
        private static readonly Brush SelectingBorderBrush = CreateBrush("#38BFD3");
        private static readonly Brush SelectedBackgroundBrush = CreateBrush("#F20E5D35");
        private static readonly Brush SelectedBorderBrush = CreateBrush("#19D66F");
        private readonly Random random = new();
        /// <summary>
        /// Kept so its Completed handler can be detached whenever a spin is stopped or replaced.
        /// </summary>
        private AnimationClock? groupSpinClock;
        /// <summary>
        /// Unnormalized end angle, including the extra full turns; it is reduced to 0–360 only once
        /// the spin completes.
        /// </summary>
        private double groupTargetAngle;
        /// <summary>
        /// Cleaned candidate names; in group mode index i is also wheel segment i, which the
        /// pointer math relies on.
        /// </summary>
        private IReadOnlyList<string> animationNames = Array.Empty<string>();
        private string finalStudentName = string.Empty;
        private double presentationDisplayScale = 1.0;
        /// <summary>
        /// Remembered so that a rescale can redraw the same highlighted or selecting look at the
        /// new size.
        /// </summary>
        private bool isSelectionHighlighted = true;

        private const double OverlayWidth = 620;
        private const double OverlayHeight = 112;
        private const double GroupOverlayHeight = 462;
        private const double MinimumPresentationDisplayScale = 0.75;
        private const double MaximumPresentationDisplayScale = 2.00;

        /// <summary>
        /// The shuffle shows 30 random names: one at start plus one on each of ticks 1–29. Tick 30
        /// then shows the final name.
        /// </summary>
        private const int SelectionStepCount = 30;
        private const double FastIntervalMilliseconds = 35;
        private const double SlowIntervalMilliseconds = 520;

        private readonly DispatcherTimer selectionTimer;
        private int selectionStep;

        public string CurrentClassName { get; private set; } = string.Empty;
        public string CurrentSubjectName { get; private set; } = string.Empty;

        public PowerPointRandomStudentOverlayWindow(string studentName, string className, string subjectName)
        {
            InitializeComponent();
            // Render priority lets ticks run alongside rendering; each mode sets its own interval
            // before starting.
            selectionTimer = new DispatcherTimer(DispatcherPriority.Render)
            {
                Interval = TimeSpan.FromMilliseconds(FastIntervalMilliseconds)
            };
            selectionTimer.Tick += OnSelectionTimerTick;
            // A new window starts with a static, highlighted name.
            SetSelection(studentName, className, subjectName);
        }

        public event EventHandler? SelectionStateChanged;

        /// <summary>
        /// In group mode at scale 1.5 this reports 930 × 693; in learner mode it reports 930 × 168.
        /// </summary>
        public double PresentationDisplayScale => presentationDisplayScale;
        public double PresentationOverlayWidth => OverlayWidth * presentationDisplayScale;
        public double PresentationOverlayHeight =>
            (IsGroupSelection ? GroupOverlayHeight : OverlayHeight) * presentationDisplayScale;
        public string CurrentStudentName => StudentNameText.Text;
        public bool IsSelectionRunning => selectionTimer.IsEnabled;
        public bool IsGroupSelection { get; private set; }
        public int SelectionCandidateCount => animationNames.Count;

        /// <summary>
        /// Out-of-range input is clamped, so 3.0 becomes 2.0. A change under 0.001 returns early
        /// with no event.
        /// </summary>
        public void SetPresentationDisplayScale(double scale)
        {
            double clampedScale = Math.Clamp(scale, MinimumPresentationDisplayScale, MaximumPresentationDisplayScale);
            if (Math.Abs(presentationDisplayScale - clampedScale) < 0.001)
            {
                return;
            }

            presentationDisplayScale = clampedScale;
            ApplyPresentationDisplayScale();
            SelectionStateChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Stops any shuffle or spin first, so no pending tick or Completed callback can overwrite
        /// the name set here. Every argument is trimmed, so none may be null.
        /// </summary>
        public void SetSelection(string studentName, string className, string subjectName)
        {
            StopGroupAnimation();
            SetGroupMode(false);
            selectionTimer.Stop();
            CurrentClassName = className.Trim();
            CurrentSubjectName = subjectName.Trim();
            StudentNameText.Text = studentName.Trim();
            UpdateClassNameText();
            ApplySelectionHighlight(true);
            SelectionStateChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Trims the names and drops blank ones, then removes case-insensitive duplicates, keeping
        /// the first occurrence. An empty result falls back to a static display of finalStudent, or
        /// of an empty name. A blank finalStudent is replaced by a random candidate. A supplied
        /// finalStudent need not appear in the list.
        /// </summary>
        public void StartSelectionAnimation(
            IReadOnlyList<string> studentNames,
            string? finalStudent,
            string className,
            string subjectName)
        {
            StopGroupAnimation();
            SetGroupMode(false);
            // Trimming happens before filtering, so whitespace-only names are dropped too.
            animationNames = studentNames
                .Select(name => name.Trim())
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            if (animationNames.Count == 0)
            {
                SetSelection(finalStudent ?? string.Empty, className, subjectName);
                return;
            }

            selectionTimer.Stop();
            finalStudentName = string.IsNullOrWhiteSpace(finalStudent)
                ? animationNames[random.Next(animationNames.Count)]
                : finalStudent.Trim();
            CurrentClassName = className.Trim();
            CurrentSubjectName = subjectName.Trim();
            selectionStep = 0;
            selectionTimer.Interval = TimeSpan.FromMilliseconds(FastIntervalMilliseconds);

            UpdateClassNameText();
            ApplySelectionHighlight(false);

            // With a single candidate a shuffle would only repeat it, so the final name is shown
            // highlighted without starting the timer.
            if (animationNames.Count == 1)
            {
                StudentNameText.Text = finalStudentName;
                ApplySelectionHighlight(true);
                SelectionStateChanged?.Invoke(this, EventArgs.Empty);
                return;
            }

            // The first name is shown at once instead of waiting 35 ms for the first tick.
            selectionTimer.Start();
            ShowNextRandomName();
        }

        /// <summary>
        /// Blank names are dropped before trimming. The trimmed names are then compared with
        /// selectedGroup, which itself is not trimmed. A group that isn't found throws before any
        /// state changes, so the current display stays as it was.
        /// </summary>
        public void StartGroupSelectionAnimation(
            IReadOnlyList<string> groupNames,
            string selectedGroup,
            string className,
            string subjectName,
            IReadOnlyDictionary<string, string>? groupColors = null)
        {
            var names = groupNames
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Select(name => name.Trim())
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            int selectedIndex = names.FindIndex(name =>
                string.Equals(name, selectedGroup, StringComparison.CurrentCultureIgnoreCase));

            if (selectedIndex < 0)
            {
                throw new ArgumentException("The selected group must be on the wheel.", nameof(selectedGroup));
            }

            StopGroupAnimation();
            selectionTimer.Stop();
            animationNames = names;
            finalStudentName = names[selectedIndex];
            CurrentClassName = className.Trim();
            CurrentSubjectName = subjectName.Trim();
            SetGroupMode(true);
            UpdateClassNameText();
            ApplySelectionHighlight(false);
            BuildGroupWheel(groupColors);

            // Segment i is centered on the pointer when the rotation is -i × sweep. Next(6, 9)
            // adds 6 to 8 full clockwise turns. Example with 4 groups, index 1 selected and a
            // start angle of 0: finalAngle is 270 and, with 6 turns, the target is 2430.
            double startAngle = NormalizeGroupAngle(GroupWheelRotation.Angle);
            double finalAngle = NormalizeGroupAngle(-selectedIndex * (360d / names.Count));
            groupTargetAngle = startAngle + (random.Next(6, 9) * 360) +
                NormalizeGroupAngle(finalAngle - startAngle);
            // Cubic ease-out spins fast at first and slows into the target over 3.8 seconds.
            var animation = new DoubleAnimation(startAngle, groupTargetAngle, TimeSpan.FromSeconds(3.8))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            // The handler is attached before the clock is applied, so completion is always
            // observed.
            groupSpinClock = animation.CreateClock();
            groupSpinClock.Completed += OnGroupSpinCompleted;
            // About one poll per frame, so the name shown keeps up with the turning wheel.
            selectionTimer.Interval = TimeSpan.FromMilliseconds(16);
            selectionTimer.Start();
            // Shows the group under the pointer before the first poll.
            StudentNameText.Text = animationNames[GetGroupPointerIndex(startAngle)];
            GroupWheelRotation.ApplyAnimationClock(RotateTransform.AngleProperty, groupSpinClock);
            SelectionStateChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Removing the clock lets Angle fall back to its base value. Setting the normalized target
        /// afterwards keeps the same visual position, for example 2430 becomes 270, and keeps the
        /// next spin's start angle small.
        /// </summary>
        private void OnGroupSpinCompleted(object? sender, EventArgs e)
        {
            selectionTimer.Stop();
            StopGroupAnimation();
            GroupWheelRotation.Angle = NormalizeGroupAngle(groupTargetAngle);
            StudentNameText.Text = finalStudentName;
            ApplySelectionHighlight(true);
            SelectionStateChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Can be called safely when nothing is running. BeginAnimation with null clears any clock
        /// on Angle and exposes the base value.
        /// </summary>
        private void StopGroupAnimation()
        {
            if (groupSpinClock is not null)
            {
                groupSpinClock.Completed -= OnGroupSpinCompleted;
            }

            groupSpinClock = null;
            GroupWheelRotation.BeginAnimation(RotateTransform.AngleProperty, null);
        }

        /// <summary>
        /// The window size is reset only when the mode actually flips. A scale change alone does
        /// not resize the window here.
        /// </summary>
        private void SetGroupMode(bool groupMode)
        {
            bool presentationSizeChanged = IsGroupSelection != groupMode;
            IsGroupSelection = groupMode;
            Title = groupMode ? "Random Group" : "Random Learner";
            OverlayShell.Visibility = groupMode ? Visibility.Collapsed : Visibility.Visible;
            GroupWheelStage.Visibility = groupMode ? Visibility.Visible : Visibility.Collapsed;
            UpdateOverlayRows();
            if (presentationSizeChanged)
            {
                Width = PresentationOverlayWidth;
                Height = PresentationOverlayHeight;
            }
        }

        /// <summary>
        /// Group mode hides the header row and lets the wheel row take all the height; learner mode
        /// does the reverse.
        /// </summary>
        private void UpdateOverlayRows()
        {
            OverlayHeaderRow.Height = IsGroupSelection
                ? new GridLength(0)
                : new GridLength(1, GridUnitType.Star);
            OverlayWheelRow.Height = IsGroupSelection
                ? new GridLength(1, GridUnitType.Star)
                : GridLength.Auto;
        }

        /// <summary>
        /// Rebuilds the whole canvas with one filled segment and one rotated label per name, then
        /// adds an outline last so it draws on top of them.
        /// </summary>
        private void BuildGroupWheel(IReadOnlyDictionary<string, string>? groupColors)
        {
            GroupWheelCanvas.Children.Clear();
            double sweep = 360d / animationNames.Count;

            for (int index = 0; index < animationNames.Count; index++)
            {
                // start is the segment's center angle, not its edge. With 4 groups, index 0 is
                // centered at -90, the top, and its wedge spans -135 to -45.
                double start = -90 + (index * sweep);
                Shape segment;
                // One group gets a full circle, because an arc whose start and end are the same
                // point draws nothing.
                if (animationNames.Count == 1)
                {
                    segment = new Ellipse { Width = WheelRadius * 2, Height = WheelRadius * 2 };
                    Canvas.SetLeft(segment, WheelCenter - WheelRadius);
                    Canvas.SetTop(segment, WheelCenter - WheelRadius);
                }
                else
                {
                    segment = new Path { Data = CreateGroupWedge(start - (sweep / 2), sweep) };
                }
                // A persisted color is used only when the dictionary holds this name under its own
                // key comparer and the service accepts the value. Otherwise the palette is used.
                Brush fill = groupColors is not null &&
                    groupColors.TryGetValue(animationNames[index], out string? persistedColor) &&
                    PresentationGroupPickerService.TryNormalizeColorHex(persistedColor, out string persistedHex)
                    ? CreateBrush(persistedHex)
                    : GroupSegmentBrushes[index % GroupSegmentBrushes.Length];
                segment.Fill = fill;
                segment.Stroke = Brushes.White;
                segment.StrokeThickness = 1;
                GroupWheelCanvas.Children.Add(segment);

                var label = new TextBlock
                {
                    Text = animationNames[index],
                    FontSize = animationNames.Count <= 12 ? 16 : animationNames.Count <= 24 ? 12 : 10,
                    FontWeight = FontWeights.Bold,
                    Foreground = PresentationGroupPickerService.ShouldUseDarkText(((SolidColorBrush)fill).Color.ToString())
                        ? Brushes.Black
                        : Brushes.White,
                    TextAlignment = TextAlignment.Center
                };
                var labelPanel = new Grid
                {
                    Width = 124,
                    Height = animationNames.Count <= 12 ? 24 : 18,
                    ToolTip = animationNames[index],
                    RenderTransformOrigin = new Point(0.5, 0.5),
                    RenderTransform = new RotateTransform(
                        start + (NormalizeGroupAngle(start) is > 90 and < 270 ? 180 : 0))
                };
                // DownOnly shrinks long names to fit the 124-wide panel but never enlarges short
                // ones.
                var labelViewbox = new Viewbox
                {
                    Child = label,
                    Stretch = Stretch.Uniform,
                    StretchDirection = StretchDirection.DownOnly,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                labelPanel.Children.Add(labelViewbox);
                // Label centers sit on a radius of 126, partway out along each segment's center
                // line.
                Point center = GroupPointOnCircle(126, start);
                Canvas.SetLeft(labelPanel, center.X - labelPanel.Width / 2);
                Canvas.SetTop(labelPanel, center.Y - labelPanel.Height / 2);
                GroupWheelCanvas.Children.Add(labelPanel);
            }

            var wheelOutline = new Ellipse { Width = WheelRadius * 2, Height = WheelRadius * 2, Stroke = Brushes.White, StrokeThickness = 3 };
            Canvas.SetLeft(wheelOutline, WheelCenter - WheelRadius);
            Canvas.SetTop(wheelOutline, WheelCenter - WheelRadius);
            GroupWheelCanvas.Children.Add(wheelOutline);
        }

        /// <summary>
        /// Draws a pie slice: from the center out to the edge, clockwise along the arc, then back
        /// to the center. Freezing makes the geometry immutable and cheaper to render.
        /// </summary>
        private static StreamGeometry CreateGroupWedge(double startAngle, double sweep)
        {
            var geometry = new StreamGeometry();
            using (StreamGeometryContext context = geometry.Open())
            {
                context.BeginFigure(new Point(WheelCenter, WheelCenter), isFilled: true, isClosed: true);
                context.LineTo(GroupPointOnCircle(WheelRadius, startAngle), isStroked: true, isSmoothJoin: false);
                context.ArcTo(
                    GroupPointOnCircle(WheelRadius, startAngle + sweep),
                    new Size(WheelRadius, WheelRadius),
                    0, sweep > 180, SweepDirection.Clockwise, isStroked: true, isSmoothJoin: false);
                context.LineTo(new Point(WheelCenter, WheelCenter), isStroked: true, isSmoothJoin: false);
            }
            geometry.Freeze();
            return geometry;
        }

        /// <summary>
        /// Angles are in degrees. Screen y grows downward, so 0 points right, 90 points down and
        /// -90 points up.
        /// </summary>
        private static Point GroupPointOnCircle(double radius, double angle) =>
            new(WheelCenter + Math.Cos(angle * Math.PI / 180) * radius,
                WheelCenter + Math.Sin(angle * Math.PI / 180) * radius);

        /// <summary>
        /// Reverses the rotation and adds half a segment, because segments are centered on their
        /// angles rather than starting at them. With 4 groups, angle 2430 gives Normalize(-2385) =
        /// 135, so index 1. Angle 30 gives 15, so index 0. Angle 60 gives 345, so index 3.
        /// </summary>
        private int GetGroupPointerIndex(double angle)
        {
            double segmentAngle = 360d / animationNames.Count;
            return (int)Math.Floor(NormalizeGroupAngle(-angle + (segmentAngle / 2d)) / segmentAngle)
                % animationNames.Count;
        }

        /// <summary>
        /// The C# % operator keeps the sign of the dividend, so the second +360 and % bring
        /// negatives into 0–360; -90 becomes 270.
        /// </summary>
        private static double NormalizeGroupAngle(double angle) => ((angle % 360) + 360) % 360;

        private void OnSelectionTimerTick(object? sender, EventArgs e)
        {
            // While the wheel turns, the event fires only when the group under the pointer
            // changes, not on every 16 ms poll.
            if (IsGroupSelection)
            {
                string selectedName = animationNames[GetGroupPointerIndex(GroupWheelRotation.Angle)];
                if (StudentNameText.Text != selectedName)
                {
                    StudentNameText.Text = selectedName;
                    SelectionStateChanged?.Invoke(this, EventArgs.Empty);
                }
                return;
            }

            selectionStep++;
            if (selectionStep >= SelectionStepCount)
            {
                selectionTimer.Stop();
                StudentNameText.Text = finalStudentName;
                ApplySelectionHighlight(true);
                SelectionStateChanged?.Invoke(this, EventArgs.Empty);
                return;
            }

            ShowNextRandomName();

            // The 2.2 exponent keeps the early ticks fast and brakes late. At step 15, (15/29)^2.2
            // ≈ 0.234, giving about 35 + 485 × 0.234 ≈ 149 ms. At step 29 the interval reaches 520
            // ms.
            double progress = Math.Pow(selectionStep / (double)(SelectionStepCount - 1), 2.2);
            double nextInterval = FastIntervalMilliseconds +
                ((SlowIntervalMilliseconds - FastIntervalMilliseconds) * progress);
            selectionTimer.Interval = TimeSpan.FromMilliseconds(nextInterval);
        }

        /// <summary>
        /// Redraws up to 5 times to avoid showing the same name twice in a row. With only two
        /// names, a repeat still happens with odds of 1 in 64.
        /// </summary>
        private void ShowNextRandomName()
        {
            string previous = StudentNameText.Text;
            string next = animationNames[random.Next(animationNames.Count)];
            for (int attempt = 0; attempt < 5 && StringComparer.CurrentCultureIgnoreCase.Equals(next, previous); attempt++)
            {
                next = animationNames[random.Next(animationNames.Count)];
            }

            StudentNameText.Text = next;
            SelectionStateChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// With no subject, shows the class or "CLASS". With a subject but no class, or a class
        /// equal to the subject, shows the subject in capitals. Otherwise shows both, so subject
        /// "Maths" and class "7B" give "MATHS  |  7B".
        /// </summary>
        private void UpdateClassNameText()
        {
            ClassNameText.Text = string.IsNullOrWhiteSpace(CurrentSubjectName)
                ? string.IsNullOrWhiteSpace(CurrentClassName) ? "CLASS" : CurrentClassName
                : string.IsNullOrWhiteSpace(CurrentClassName) ||
                  string.Equals(CurrentSubjectName, CurrentClassName, StringComparison.OrdinalIgnoreCase)
                    ? CurrentSubjectName.ToUpperInvariant()
                    : $"{CurrentSubjectName.ToUpperInvariant()}  |  {CurrentClassName}";
        }

        /// <summary>
        /// The border and glow sizes depend on the scale, so a rescale calls this again.
        /// </summary>
        private void ApplySelectionHighlight(bool isSelected)
        {
            isSelectionHighlighted = isSelected;
            OverlayShell.Background = isSelected
                ? SelectedBackgroundBrush
                : SelectingBackgroundBrush;
            OverlayShell.BorderBrush = isSelected
                ? SelectedBorderBrush
                : SelectingBorderBrush;
            OverlayShell.BorderThickness = new Thickness((isSelected ? 4 : 2) * presentationDisplayScale);
            OverlayGlow.Color = isSelected
                ? Color.FromRgb(0x19, 0xD6, 0x6F)
                : Color.FromRgb(0x00, 0x00, 0x00);
            OverlayGlow.BlurRadius = (isSelected ? 28 : 18) * presentationDisplayScale;
            OverlayGlow.ShadowDepth = 4 * presentationDisplayScale;
            OverlayGlow.Opacity = isSelected ? 0.90 : 0.55;
        }

        /// <summary>
        /// Reapplies every scaled size, then repaints the highlight from the remembered state.
        /// </summary>
        private void ApplyPresentationDisplayScale()
        {
            UpdateOverlayRows();
            OverlayShell.Padding = new Thickness(
                20 * presentationDisplayScale,
                10 * presentationDisplayScale,
                20 * presentationDisplayScale,
                10 * presentationDisplayScale);
            OverlayShell.CornerRadius = new CornerRadius(12 * presentationDisplayScale);
            ClassNameText.FontSize = 12 * presentationDisplayScale;
            StudentNameText.FontSize = 42 * presentationDisplayScale;
            StudentNameViewbox.MaxHeight = 66 * presentationDisplayScale;
            ApplySelectionHighlight(isSelectionHighlighted);
        }

        /// <summary>
        /// Frozen brushes are immutable and can be shared by every window instance. A string that
        /// the converter can't parse throws.
        /// </summary>
        private static Brush CreateBrush(string color)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)!);
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Detaches the spin clock and the timer handler so neither can update this window after it
        /// closes.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            StopGroupAnimation();
            selectionTimer.Stop();
            selectionTimer.Tick -= OnSelectionTimerTick;
            base.OnClosed(e);
        }
    }
}
