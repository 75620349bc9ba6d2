/*
 * Colors the days of the events calendar by the event type that the view model reports for each
 * date. It also keeps the all-events grid from being scrolled by the mouse wheel or by the paging
 * keys. Highlights are reapplied when the view loads, when the calendar shows another month and
 * when the data context changes. They are also reapplied when the view model raises a change for
 * CalendarDateTypes or for all properties. Each pass walks the calendar's visual tree for day
 * buttons, looks up each button's date in the dictionary, and sets or clears its background using
 * theme brushes with fixed fallback colors.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using CyreDor.Application.ViewModels;

namespace CyreDor.UI.Views;

public partial class EventsView : UserControl
{
    public EventsView()
    {
        InitializeComponent();

        DataContextChanged += OnDataContextChanged;
        Loaded += EventsView_Loaded;
    }

    private void EventsView_Loaded(object sender, RoutedEventArgs e)
    {
        if (FindName("EventsCalendar") is Calendar calendar)
        {
            // Removing the handler before adding it keeps a single subscription if Loaded fires
            // more than once, as it can when the view is shown again.
            calendar.DisplayDateChanged -= EventsCalendar_DisplayDateChanged;
            calendar.DisplayDateChanged += EventsCalendar_DisplayDateChanged;
        }

        ApplyCalendarDateHighlights();
    }

    private void EventsCalendar_DisplayDateChanged(object? sender, CalendarDateChangedEventArgs e)
    {
        ApplyCalendarDateHighlights();
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Detaching from the old view model stops a replaced view model from still triggering
        // highlights on this view.
        if (e.OldValue is INotifyPropertyChanged oldViewModel)
        {
            oldViewModel.PropertyChanged -= OnViewModelPropertyChanged;
        }

        if (e.NewValue is INotifyPropertyChanged newViewModel)
        {
            newViewModel.PropertyChanged += OnViewModelPropertyChanged;
        }

        ApplyCalendarDateHighlights();
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null or empty property name means all properties may have changed, so it is treated
        // like a CalendarDateTypes change.
        if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == nameof(EventsViewModel.CalendarDateTypes))
        {
            ApplyCalendarDateHighlights();
        }
    }

    private void OnAllEventsDataGridPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Marking the wheel event handled at the preview stage keeps the grid from scrolling by
        // wheel.
        e.Handled = true;
    }

    private void OnAllEventsDataGridPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Only the paging and jump keys are swallowed, so arrow keys and other keys still reach
        // the grid.
        if (e.Key is Key.PageUp or Key.PageDown or Key.End or Key.Home)
        {
            e.Handled = true;
        }
    }

    private void ApplyCalendarDateHighlights()
    {
        if (FindName("EventsCalendar") is not Calendar calendar ||
            DataContext is not EventsViewModel viewModel)
        {
            return;
        }

        foreach (var dayButton in GetVisualChildren<CalendarDayButton>(calendar))
        {
            if (dayButton.DataContext is not DateTime date)
            {
                continue;
            }

            // The lookup uses date.Date so that a time part on the button's date cannot miss the
            // dictionary key. ClearValue restores the templated background and removes any
            // highlight left from an earlier pass.
            if (!viewModel.CalendarDateTypes.TryGetValue(date.Date, out var type))
            {
                dayButton.ClearValue(Control.BackgroundProperty);
                continue;
            }

            dayButton.Background = GetCalendarHighlightBrush(type);
        }
    }

    private static Brush GetCalendarHighlightBrush(string type)
    {
        // Matching is case-sensitive, so unknown strings and case variants such as "exam" fall to
        // the accent brush.
        return type switch
        {
            "Activity" => GetThemeBrush("SuccessSoftBrush", "#EAFBF2"),
            "Meeting" => GetThemeBrush("WarningSoftBrush", "#FFF7E8"),
            "Exam" => GetThemeBrush("DangerSoftBrush", "#FDECEC"),
            _ => GetThemeBrush("AccentSoftBrush", "#EEF4FF")
        };
    }

    private static Brush GetThemeBrush(string resourceKey, string fallbackColor)
    {
        // Only application-level resources are searched. If there is no current application, the
        // key is missing or the value is not a Brush, a new solid brush is built from the hex
        // fallback.
        return System.Windows.Application.Current?.Resources[resourceKey] as Brush
            ?? new SolidColorBrush((Color)ColorConverter.ConvertFromString(fallbackColor));
    }

    /// <summary>
    /// Yields matches depth-first in pre-order and keeps descending below a match, so nested T
    /// elements are returned too. A null parent yields nothing.
    /// </summary>
    private static IEnumerable<T> GetVisualChildren<T>(DependencyObject? parent)
        where T : DependencyObject
    {
        if (parent is null)
        {
            yield break;
        }

        var childCount = VisualTreeHelper.GetChildrenCount(parent);
        for (var index = 0; index < childCount; index++)
        {
            var child = VisualTreeHelper.GetChild(parent, index);

            if (child is T typedChild)
            {
                yield return typedChild;
            }

            foreach (var descendant in GetVisualChildren<T>(child))
            {
                yield return descendant;
            }
        }
    }
}
