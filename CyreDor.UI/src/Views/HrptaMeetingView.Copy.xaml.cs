/*
 * Keeps an overlay attendance header lined up with MeetingGrid, whose first two columns are
 * treated as frozen and whose remaining columns scroll. After every layout pass of the grid,
 * AlignAttendanceHeader sizes the header canvas to the grid's viewport, sizes the cover to the
 * frozen width and sizes the header to the scrollable width. It then shifts the header left by the
 * horizontal scroll offset. The attendance calendar's header and arrow buttons are restyled when
 * it loads.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace CyreDor.UI.Views
{
    public partial class HrptaMeetingView : System.Windows.Controls.UserControl
    {
        public HrptaMeetingView()
        {
            InitializeComponent();
            // LayoutUpdated fires after each layout pass, so the header follows resizing and
            // scrolling alike.
            MeetingGrid.LayoutUpdated += (_, _) => AlignAttendanceHeader();
        }

        private void OnAttendanceCalendarLoaded(object sender, RoutedEventArgs e)
        {
            if (sender is not CalendarItem calendar)
            {
                return;
            }

            // The header, previous and next buttons take the calendar's own Foreground.
            foreach (var partName in new[] { "PART_HeaderButton", "PART_PreviousButton", "PART_NextButton" })
            {
                if (calendar.Template.FindName(partName, calendar) is Button button)
                {
                    button.Foreground = calendar.Foreground;
                }
            }

            if (calendar.Template.FindName("PART_HeaderButton", calendar) is Button headerButton)
            {
                // FindResource throws if the MeetingCalendarText resource cannot be found.
                headerButton.ContentTemplate = (DataTemplate)FindResource("MeetingCalendarText");
            }
        }

        private void AlignAttendanceHeader()
        {
            // For example, first two columns of 120 and 80 give a frozen width of 200.
            var frozenWidth = MeetingGrid.Columns.Take(2).Sum(column => column.ActualWidth);
            var scrollableWidth = MeetingGrid.Columns.Skip(2).Sum(column => column.ActualWidth);
            var verticalScrollBar = FindScrollBar(MeetingGrid, Orientation.Vertical);
            // For a grid 800 wide with 1-unit borders and a visible 17-unit vertical bar, this
            // gives 781, and it is floored at 0.
            var viewportWidth = System.Math.Max(
                0,
                MeetingGrid.ActualWidth
                    - MeetingGrid.BorderThickness.Left
                    - MeetingGrid.BorderThickness.Right
                    - (verticalScrollBar?.IsVisible == true ? verticalScrollBar.ActualWidth : 0));
            SetWidth(AttendanceHeaderCanvas, viewportWidth);
            SetWidth(FrozenHeaderCover, frozenWidth);
            SetWidth(AttendanceHeader, scrollableWidth);

            var horizontalScrollBar = FindScrollBar(MeetingGrid, Orientation.Horizontal);
            // With a frozen width of 200 and a scroll offset of 150, the header starts at 50 and
            // slides under the frozen cover.
            var headerLeft = frozenWidth - (horizontalScrollBar?.Value ?? 0);
            // Canvas.GetLeft returns NaN while no position has been set, so the first pass always
            // writes one.
            if (double.IsNaN(Canvas.GetLeft(AttendanceHeader)) || System.Math.Abs(Canvas.GetLeft(AttendanceHeader) - headerLeft) > 0.1)
            {
                Canvas.SetLeft(AttendanceHeader, headerLeft);
            }
        }

        private static void SetWidth(FrameworkElement element, double width)
        {
            // Writing only when the value differs by more than 0.1 avoids setting the same width
            // on each pass, which would trigger yet another layout pass.
            if (double.IsNaN(element.Width) || System.Math.Abs(element.Width - width) > 0.1)
            {
                element.Width = width;
            }
        }

        private static ScrollBar? FindScrollBar(DependencyObject parent, Orientation orientation)
        {
            // Depth-first search that returns the first scroll bar with the requested orientation,
            // wherever it sits in the grid's template.
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is ScrollBar scrollBar && scrollBar.Orientation == orientation)
                {
                    return scrollBar;
                }

                var nested = FindScrollBar(child, orientation);
                if (nested != null)
                {
                    return nested;
                }
            }

            return null;
        }
    }
}
