/*
 * Code-behind for a WPF control that moves keyboard focus as an attendance overlay shows or hides,
 * closes that overlay on Escape through the view model's command, and restyles calendar navigation
 * buttons as each calendar item loads.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using CyreDor.Application.ViewModels;

namespace CyreDor.UI.Views;

public partial class DailyCleanersView : UserControl
{
    public DailyCleanersView()
    {
        InitializeComponent();
    }

    private void OnAttendanceVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (!IsLoaded)
            return;

        // Input priority lets the visibility change settle before focusing; the repeated IsLoaded
        // check covers the control unloading before this queued call runs.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, new System.Action(() =>
        {
            if (!IsLoaded)
                return;

            if (AttendanceOverlay.IsVisible)
                CloseAttendanceButton.Focus();
            else
                OpenAttendanceButton.Focus();
        }));
    }

    private void OnAttendanceKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Other keys, or a data context of another type, stay unhandled.
        if (e.Key != System.Windows.Input.Key.Escape || DataContext is not DailyCleanersViewModel vm)
            return;

        vm.CloseAttendanceCommand.Execute(null);
        // Marking the event handled stops the Escape press from routing further.
        e.Handled = true;
    }

    private void OnCalendarItemLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not CalendarItem calendarItem)
            return;

        // Parts missing from the template, or not of type Button, are skipped.
        foreach (var partName in new[] { "PART_HeaderButton", "PART_PreviousButton", "PART_NextButton" })
        {
            if (calendarItem.Template.FindName(partName, calendarItem) is System.Windows.Controls.Button navButton)
                navButton.Foreground = new SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x17, 0x31, 0x38));
        }

        if (calendarItem.Template.FindName("PART_HeaderButton", calendarItem) is System.Windows.Controls.Button headerButton)
            headerButton.ContentTemplate = (System.Windows.DataTemplate)FindResource("CleanersCalendarHeaderText");
    }
}
