/*
 * Colours the day buttons of the EventsCalendar according to the view model's CalendarDateTypes
 * map, which goes from a date to a type string, and picks a theme brush per type. The highlights
 * are recomputed on load, when the calendar pages to another display date, when DataContext
 * changes and when the view model reports a change to CalendarDateTypes or to all properties. The
 * all-events data grid is also kept from scrolling itself with the mouse wheel or with paging
 * keys.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using CyreDor.Application.ViewModels;

namespace CyreDor.UI.Views
{
    public partial class EventsView : System.Windows.Controls.UserControl
    {
        public EventsView()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
            Loaded += EventsView_Loaded;
        }

        private void EventsView_Loaded(object sender, RoutedEventArgs e)
        {
            if (FindName("EventsCalendar") is Calendar eventsCalendar)
            {
                // Removing before adding keeps repeated Loaded events from attaching the handler
                // more than once.
                eventsCalendar.DisplayDateChanged -= EventsCalendar_DisplayDateChanged;
                eventsCalendar.DisplayDateChanged += EventsCalendar_DisplayDateChanged;
            }

            ApplyCalendarDateHighlights();
        }

        private void EventsCalendar_DisplayDateChanged(object? sender, CalendarDateChangedEventArgs e)
        {
            ApplyCalendarDateHighlights();
        }

        private void OnDataContextChanged(object? sender, DependencyPropertyChangedEventArgs e)
        {
            // The PropertyChanged subscription moves from the old DataContext to the new one, so
            // only the current view model triggers repaints.
            if (e.OldValue is System.ComponentModel.INotifyPropertyChanged oldValue)
            {
                oldValue.PropertyChanged -= OnViewModelPropertyChanged;
            }

            if (e.NewValue is System.ComponentModel.INotifyPropertyChanged newValue)
            {
                newValue.PropertyChanged += OnViewModelPropertyChanged;
            }

            ApplyCalendarDateHighlights();
        }

        private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // A null or empty property name means every property may have changed, so the
            // highlights are reapplied.
            if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == nameof(EventsViewModel.CalendarDateTypes))
            {
                ApplyCalendarDateHighlights();
            }
        }

        private void OnAllEventsDataGridPreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            // Handling the preview event keeps the grid from scrolling itself with the wheel.
            e.Handled = true;
        }

        private void OnAllEventsDataGridPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            var key = e.Key;
            // Page Up, Page Down, Home and End are swallowed for the same reason, while other keys
            // still reach the grid.
            if (key == System.Windows.Input.Key.PageDown || key == System.Windows.Input.Key.PageUp || key == System.Windows.Input.Key.Home || key == System.Windows.Input.Key.End)
            {
                e.Handled = true;
            }
        }

        private void ApplyCalendarDateHighlights()
        {
            // Re-apply after Calendar rebuilds its day buttons so highlights follow paging.
            if (FindName("EventsCalendar") is not Calendar eventsCalendar ||
                DataContext is not EventsViewModel viewModel)
            {
                return;
            }

            // Walks the calendar's whole visual tree; each day button carries its DateTime as its
            // DataContext, and other buttons are skipped.
            foreach (var dayButton in GetVisualChildren<CalendarDayButton>(eventsCalendar))
            {
                if (dayButton.DataContext is not DateTime date)
                {
                    continue;
                }

                // date.Date drops the time part, so the lookup matches only keys stored at
                // midnight; unmatched buttons lose any earlier highlight, because buttons are
                // reused after paging.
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
            // Any type string not listed, including unexpected spellings, gets the accent brush.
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
            // The application resource is used when it exists and is a Brush; otherwise a new
            // solid brush is built from the fallback string on every call.
            return System.Windows.Application.Current?.Resources[resourceKey] as Brush
                ?? new SolidColorBrush((Color)ColorConverter.ConvertFromString(fallbackColor));
        }

        /// <summary>
        /// Lazy depth-first, pre-order search; matches nested inside other matches are also
        /// returned.
        /// </summary>
        private static IEnumerable<T> GetVisualChildren<T>(DependencyObject? parent) where T : DependencyObject
        {
            if (parent == null)
            {
                yield break;
            }

            var childCount = VisualTreeHelper.GetChildrenCount(parent);
            for (var i = 0; i < childCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T match)
                {
                    yield return match;
                }

                foreach (var descendant in GetVisualChildren<T>(child))
                {
                    yield return descendant;
                }
            }
        }
    }
}
