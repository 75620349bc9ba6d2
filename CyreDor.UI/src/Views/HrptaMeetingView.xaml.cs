/*
 * Keeps an attendance header, drawn on a canvas above the meeting grid, lined up with the grid's
 * columns and horizontal scroll. It also styles the attendance calendar's header and navigation
 * buttons. After each grid layout pass, the first two columns count as frozen: a cover is sized to
 * them, and the header is sized to the remaining columns and shifted left by the horizontal scroll
 * offset. Widths and positions are written only when they differ by more than 0.1, since each
 * write causes another layout pass and thus another call.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace CyreDor.UI.Views;

public partial class HrptaMeetingView : UserControl
{
    public HrptaMeetingView()
    {
        InitializeComponent();
        MeetingGrid.LayoutUpdated += (_, _) => AlignAttendanceHeader();
    }

    private void OnAttendanceCalendarLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not CalendarItem calendar)
        {
            return;
        }

        // The template parts are looked up in the CalendarItem's template, and any part not found
        // as a Button is skipped.
        foreach (var name in new[] { "PART_HeaderButton", "PART_PreviousButton", "PART_NextButton" })
        {
            if (calendar.Template.FindName(name, calendar) is Button button)
            {
                button.Foreground = calendar.Foreground;
            }
        }

        if (calendar.Template.FindName("PART_HeaderButton", calendar) is Button headerButton)
        {
            // FindResource throws if MeetingCalendarText cannot be found.
            headerButton.ContentTemplate = (DataTemplate)FindResource("MeetingCalendarText");
        }
    }

    private void AlignAttendanceHeader()
    {
        var frozenWidth = MeetingGrid.Columns
            .Take(2)
            .Sum(column => column.ActualWidth);
        var attendanceWidth = MeetingGrid.Columns
            .Skip(2)
            .Sum(column => column.ActualWidth);

        var verticalScrollBar = FindScrollBar(MeetingGrid, Orientation.Vertical);
        // The visible width inside the borders, minus a visible vertical scroll bar, is clamped at
        // zero.
        var availableWidth = Math.Max(
            0,
            MeetingGrid.ActualWidth
            - MeetingGrid.BorderThickness.Left
            - MeetingGrid.BorderThickness.Right
            - (verticalScrollBar?.IsVisible == true ? verticalScrollBar.ActualWidth : 0));

        SetWidth(AttendanceHeaderCanvas, availableWidth);
        SetWidth(FrozenHeaderCover, frozenWidth);
        SetWidth(AttendanceHeader, attendanceWidth);

        var horizontalScrollBar = FindScrollBar(MeetingGrid, Orientation.Horizontal);
        // For example, frozen columns of 120 and 80 with a horizontal offset of 50 put the
        // header's left edge at 150.
        var headerLeft = frozenWidth - (horizontalScrollBar?.Value ?? 0);
        // An unset Canvas.Left reads as NaN, which forces the first write.
        if (double.IsNaN(Canvas.GetLeft(AttendanceHeader))
            || Math.Abs(Canvas.GetLeft(AttendanceHeader) - headerLeft) > 0.1)
        {
            Canvas.SetLeft(AttendanceHeader, headerLeft);
        }
    }

    private static void SetWidth(FrameworkElement element, double width)
    {
        if (double.IsNaN(element.Width) || Math.Abs(element.Width - width) > 0.1)
        {
            element.Width = width;
        }
    }

    /// <summary>
    /// Returns the first scroll bar of the given orientation found depth-first under the parent, or
    /// null if there is none.
    /// </summary>
    private static ScrollBar? FindScrollBar(DependencyObject parent, Orientation orientation)
    {
        var childCount = VisualTreeHelper.GetChildrenCount(parent);
        for (var index = 0; index < childCount; index++)
        {
            var child = VisualTreeHelper.GetChild(parent, index);

            if (child is ScrollBar scrollBar && scrollBar.Orientation == orientation)
            {
                return scrollBar;
            }

            var descendant = FindScrollBar(child, orientation);
            if (descendant != null)
            {
                return descendant;
            }
        }

        return null;
    }
}
