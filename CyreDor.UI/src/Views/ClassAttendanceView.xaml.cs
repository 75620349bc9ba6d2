using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using CyreDor.Application.ViewModels;

namespace CyreDor.UI.Views;

/// <summary>
/// The Class Attendance screen: the properties and commands of ClassAttendanceViewModel, bound.
/// </summary>
public partial class ClassAttendanceView : UserControl
{
    private const int FixedAttendanceColumnCount = 3;
    private ClassAttendanceViewModel? _attendance;
    private bool _isDayColumnRebuildQueued;

    public ClassAttendanceView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    /// <summary>
    /// The day columns follow the selected month, its Saturday options and its no-class days, so
    /// they are rebuilt whenever the ViewModel changes any of them.
    /// </summary>
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (_attendance is not null)
        {
            _attendance.PropertyChanged -= OnAttendancePropertyChanged;
            _attendance.SaturdayOptions.CollectionChanged -= OnSaturdayOptionsChanged;
        }

        _attendance = DataContext as ClassAttendanceViewModel;
        if (_attendance is not null)
        {
            _attendance.PropertyChanged += OnAttendancePropertyChanged;
            _attendance.SaturdayOptions.CollectionChanged += OnSaturdayOptionsChanged;
        }

        RebuildDayColumns();
    }

    private void OnAttendancePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(ClassAttendanceViewModel.SelectedMonth) or nameof(ClassAttendanceViewModel.SaturdayOptions))
        {
            QueueDayColumnRebuild();
        }
    }

    private void OnSaturdayOptionsChanged(object? sender, NotifyCollectionChangedEventArgs e) => QueueDayColumnRebuild();

    /// <summary>
    /// Deferred, so a header check box is not removed while its own click is still being handled
    /// and a run of option changes rebuilds once.
    /// </summary>
    private void QueueDayColumnRebuild()
    {
        if (_isDayColumnRebuildQueued)
        {
            return;
        }

        _isDayColumnRebuildQueued = true;
        Dispatcher.BeginInvoke(() =>
        {
            _isDayColumnRebuildQueued = false;
            RebuildDayColumns();
        });
    }

    /// <summary>
    /// One column per day of the selected month. Sundays, Saturdays without class and no-class days
    /// cannot be marked, as they do not count in the exports.
    /// </summary>
    private void RebuildDayColumns()
    {
        while (AttendanceRowsGrid.Columns.Count > FixedAttendanceColumnCount)
        {
            AttendanceRowsGrid.Columns.RemoveAt(FixedAttendanceColumnCount);
        }

        if (_attendance is not { } attendance)
        {
            return;
        }

        var hasMonth = DateTime.TryParseExact(attendance.SelectedMonth, "MMM yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var month);
        for (var day = 1; day <= attendance.GetSelectedMonthDayCount(); day++)
        {
            var dayNumber = day;
            var isSunday = hasMonth && new DateTime(month.Year, month.Month, day).DayOfWeek == DayOfWeek.Sunday;
            var saturday = attendance.SaturdayOptions.FirstOrDefault(option => option.Day == day);
            var header = new StackPanel();
            if (saturday is null)
            {
                header.Children.Add(new TextBlock { Text = day.ToString(CultureInfo.InvariantCulture), HorizontalAlignment = HorizontalAlignment.Center });
            }
            else
            {
                var saturdayBox = new CheckBox { Content = saturday.Label, ToolTip = "Class on this Saturday", Foreground = SystemColors.ControlTextBrush };
                saturdayBox.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(SaturdayAttendanceOption.IsEnabled)) { Source = saturday });
                header.Children.Add(saturdayBox);
            }

            if (!isSunday)
            {
                var noClassBox = new CheckBox { ToolTip = "No class", IsChecked = attendance.IsNoClassDay(day), HorizontalAlignment = HorizontalAlignment.Center };
                noClassBox.Click += (_, _) =>
                {
                    attendance.SetNoClassDay(dayNumber, noClassBox.IsChecked == true);
                    QueueDayColumnRebuild();
                };
                header.Children.Add(noClassBox);
            }

            var canMark = !isSunday && (saturday is null || saturday.IsEnabled) && !attendance.IsNoClassDay(day);
            AttendanceRowsGrid.Columns.Add(new AttendanceDayColumn(day - 1, canMark) { Header = header });
        }
    }

    /// <summary>
    /// A day cell: a button showing the learner's mark for the day, each click stepping it to the
    /// next mark the row offers.
    /// </summary>
    private sealed class AttendanceDayColumn(int dayIndex, bool canMark) : DataGridColumn
    {
        protected override FrameworkElement GenerateElement(DataGridCell cell, object dataItem)
        {
            var button = new Button { MinWidth = 26, IsEnabled = canMark };
            button.SetBinding(ContentControl.ContentProperty, new Binding($"{nameof(ClassAttendanceRow.CurrentAttendanceStatuses)}[{dayIndex}]") { Mode = BindingMode.OneWay });
            button.Click += (_, _) =>
            {
                if (button.DataContext is ClassAttendanceRow row)
                {
                    row.SetAttendanceStatus(dayIndex, row.GetNextAttendanceStatus(dayIndex));
                }
            };
            return button;
        }

        protected override FrameworkElement GenerateEditingElement(DataGridCell cell, object dataItem)
            => GenerateElement(cell, dataItem);
    }

    private void OnOpenTimeRecordsClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is ClassAttendanceViewModel attendance)
        {
            new ClassAttendanceTimeRecordsWindow(attendance) { Owner = Window.GetWindow(this) }.ShowDialog();
        }
    }

    /// <summary>
    /// The monitor stays open beside the screen, showing each scan as it is recorded. RFID
    /// attendance is a premium feature, as the scan itself checks.
    /// </summary>
    private void OnOpenRfidMonitorClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is ClassAttendanceViewModel attendance && attendance.EnsurePremiumAttendanceAccess())
        {
            new ClassAttendanceRfidMonitorWindow(attendance) { Owner = Window.GetWindow(this) }.Show();
        }
    }

    /// <summary>
    /// A keyboard-wedge RFID reader types the card number and presses Enter; each scan goes to
    /// ProcessRfidScan and the box is cleared for the next card.
    /// </summary>
    private void OnRfidScanKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || DataContext is not ClassAttendanceViewModel attendance)
        {
            return;
        }

        var scan = RfidScanTextBox.Text;
        RfidScanTextBox.Clear();
        if (!string.IsNullOrWhiteSpace(scan))
        {
            attendance.ProcessRfidScan(scan);
        }
    }
}
