/*
 * Runs a class attendance monitor window for RFID scanning, and exports the day's summary as a PNG
 * image. Keystrokes from a keyboard-wedge reader collect in a buffer until Enter, and the result
 * goes to the view model's ProcessRfidScan. When the view model raises RfidScanDisplayUpdated, the
 * scan result card replays a short fade-and-slide animation. Other handlers move the window,
 * toggle full screen and show or hide the attendance overlay. For export, an off-screen tree of
 * panels is built from the view model's counts and absent learners, then measured, rendered and
 * written as a PNG.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;
using CyreDor.Application.Services;
using CyreDor.Application.ViewModels;

namespace CyreDor.UI.Views;

public partial class ClassAttendanceRfidMonitorWindow : Window
{
    /// <summary>
    /// Width of the exported layout in device-independent units. It serves as the root Border's
    /// width and as the measure and arrange width, so at 96 DPI the PNG is 1200 pixels wide.
    /// </summary>
    private const double AttendanceExportWidth = 1200;
    private readonly ClassAttendanceViewModel _viewModel;
    /// <summary>
    /// Characters typed since the last Enter. The buffer is cleared at every Enter, even when the
    /// collected text is blank and no scan is sent.
    /// </summary>
    private readonly StringBuilder _rfidScan = new();

    /// <summary>
    /// Subscribes to the view model's event here and unsubscribes in OnClosed, so the view model's
    /// event no longer references this window after it closes.
    /// </summary>
    public ClassAttendanceRfidMonitorWindow(ClassAttendanceViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;

        _viewModel.RfidScanDisplayUpdated += OnRfidScanDisplayUpdated;
        Closed += OnClosed;
    }

    private void OnRfidScanDisplayUpdated(object? sender, EventArgs e)
    {
        // BeginInvoke queues the animation on this window's dispatcher and returns at once, so it
        // runs on the UI thread whichever thread raised the event.
        Dispatcher.BeginInvoke(AnimateScanResult);
    }

    /// <summary>
    /// Both animations last 260 ms with an ease-out curve. BeginAnimation replaces any animation
    /// already running on the property, so a quick second scan restarts the effect from 0.45
    /// opacity and a 12-unit offset.
    /// </summary>
    private void AnimateScanResult()
    {
        var duration = TimeSpan.FromMilliseconds(260);
        var fadeIn = new DoubleAnimation(0.45, 1, duration)
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };

        ScanResultCard.BeginAnimation(OpacityProperty, fadeIn);

        // The slide runs only if the card's RenderTransform is a TranslateTransform; otherwise the
        // card only fades in.
        if (ScanResultCard.RenderTransform is System.Windows.Media.TranslateTransform transform)
        {
            var slideUp = new DoubleAnimation(12, 0, duration)
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };

            transform.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, slideUp);
        }
    }

    /// <summary>
    /// A keyboard-wedge RFID reader types the card number and presses Enter into whichever window
    /// is in front. The monitor gathers what is typed, whichever of its controls has the focus, and
    /// hands each scan to ProcessRfidScan as the screen's RFID box does.
    /// </summary>
    private void OnRfidScanTextInput(object sender, TextCompositionEventArgs e) => _rfidScan.Append(e.Text);

    /// <summary>
    /// Only Enter ends a scan. Other keys pass through, and their characters reach the buffer
    /// through OnRfidScanTextInput.
    /// </summary>
    private void OnRfidScanKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        var scan = _rfidScan.ToString();
        // The buffer is cleared before the blank check, so stray whitespace never carries into the
        // next scan.
        _rfidScan.Clear();
        // A blank buffer leaves the Enter unhandled, so pressing Enter with nothing typed still
        // works normally on the focused control.
        if (!string.IsNullOrWhiteSpace(scan))
        {
            // Handled, so the Enter that ends a scan does not also press a focused button.
            e.Handled = true;
            _viewModel.ProcessRfidScan(scan);
        }
    }

    /// <summary>
    /// Responds only to the left button. A double-click toggles full screen instead of dragging,
    /// and DragMove is only started while the window is in the Normal state.
    /// </summary>
    private void DragWindow(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left)
        {
            return;
        }

        if (e.ClickCount == 2)
        {
            ToggleFullScreen(sender, e);
            return;
        }

        if (WindowState == WindowState.Normal)
        {
            DragMove();
        }
    }

    private void ToggleFullScreen(object sender, RoutedEventArgs e)
    {
        // Any state other than Maximized, including Minimized, goes to Maximized. The button label
        // is then set from the new state, so it names the action a second click would take.
        WindowState = WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;

        FullScreenButton.Content = WindowState == WindowState.Maximized
            ? "Restore"
            : "Full Screen";
    }

    private void ToggleAttendanceList(object sender, RoutedEventArgs e)
    {
        // Anything but Visible counts as hidden, so a Hidden or Collapsed overlay is shown. The
        // button label always names the opposite action.
        var shouldShow = AttendanceListOverlay.Visibility != Visibility.Visible;
        AttendanceListOverlay.Visibility = shouldShow
            ? Visibility.Visible
            : Visibility.Collapsed;
        ShowAttendanceButton.Content = shouldShow
            ? "Hide Attendance"
            : "Show Attendance";
    }

    private void HideAttendanceList(object sender, RoutedEventArgs e)
    {
        // Always collapses the overlay and resets the label, keeping both in step with
        // ToggleAttendanceList.
        AttendanceListOverlay.Visibility = Visibility.Collapsed;
        ShowAttendanceButton.Content = "Show Attendance";
    }

    /// <summary>
    /// Offers a PNG file name built from today's date. A cancelled or dismissed dialog returns
    /// without writing. Any exception from building, rendering or saving is shown in a warning box
    /// that includes its message, and success reports the chosen path.
    /// </summary>
    private void ExportAttendanceImage(object sender, RoutedEventArgs e)
    {
        var saveFileDialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Export Attendance Image",
            Filter = "PNG Image (*.png)|*.png",
            DefaultExt = ".png",
            AddExtension = true,
            FileName = $"CyreDor_Attendance_{DateTime.Today:yyyy-MM-dd}.png"
        };

        var result = saveFileDialog.ShowDialog(this);
        if (result != true)
        {
            return;
        }

        try
        {
            // FileName is taken as set here because the dialog returned true.
            SaveElementAsPng(CreateAttendanceExportVisual(), saveFileDialog.FileName!);
            AppMessageBox.Show(
                "Attendance image exported successfully.",
                "Export Image",
                MessageBoxImage.Information,
                saveFileDialog.FileName);
        }
        catch (Exception ex)
        {
            AppMessageBox.Show(
                "CyreDor could not export the attendance image." +
                Environment.NewLine +
                Environment.NewLine +
                ex.Message,
                "Export Image Failed",
                MessageBoxImage.Warning);
        }
    }

    private FrameworkElement CreateAttendanceExportVisual()
    {
        // ToList takes one snapshot, so the heading count and the grid's indexing read the same
        // list.
        var absentLearners = _viewModel.RfidTodayAbsentLearners.ToList();
        var stackPanel = new StackPanel();
        stackPanel.Children.Add(CreateExportHeader());
        stackPanel.Children.Add(CreateExportBody(absentLearners));

        // The header sits above the two-column body inside a 1200-wide border with 42 units of
        // padding on every side.
        return new Border
        {
            Width = AttendanceExportWidth,
            Padding = new Thickness(42),
            Background = CreateBrush("#102126"),
            Child = stackPanel
        };
    }

    private UIElement CreateExportBody(IReadOnlyList<ClassAttendanceRfidListItem> absentLearners)
    {
        var grid = new Grid();
        // The summary cards get a fixed 310-unit column, and the absent-learner section fills the
        // rest of the width.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(310) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());

        var summaryCards = CreateExportSummaryCards();
        var attendanceSection = CreateAbsentLearnersSection(absentLearners);

        Grid.SetColumn(summaryCards, 0);
        Grid.SetColumn(attendanceSection, 1);
        grid.Children.Add(summaryCards);
        grid.Children.Add(attendanceSection);
        return grid;
    }

    private UIElement CreateExportHeader()
    {
        var panel = new StackPanel
        {
            Margin = new Thickness(0, 0, 0, 28)
        };
        panel.Children.Add(CreateTextBlock(
            "Daily Attendance Summary",
            34,
            FontWeights.Bold,
            "#F4FBFC"));
        panel.Children.Add(CreateTextBlock(
            $"{_viewModel.ReportGradeAndSection} - {_viewModel.RfidTodayAttendanceListDate}",
            24,
            FontWeights.SemiBold,
            "#BFD5DA",
            new Thickness(0, 10, 0, 0)));
        return panel;
    }

    private UIElement CreateExportSummaryCards()
    {
        var panel = new StackPanel
        {
            Margin = new Thickness(0, 0, 22, 0)
        };
        // The totals come from every attendance row, and the present counts come from the view
        // model's RFID figures. A row whose IsFemale is false counts as male, so male plus female
        // always equals the total.
        var total = _viewModel.AttendanceRows.Count;
        var maleTotal = _viewModel.AttendanceRows.Count(row => !row.IsFemale);
        var femaleTotal = _viewModel.AttendanceRows.Count(row => row.IsFemale);
        AddSummaryCard(panel, "MALE PRESENT", _viewModel.RfidTodayMalePresentCount, maleTotal, "#1C7B89", "♂");
        AddSummaryCard(panel, "FEMALE PRESENT", _viewModel.RfidTodayFemalePresentCount, femaleTotal, "#A84F72", "♀");
        AddSummaryCard(panel, "TOTAL PRESENT", _viewModel.RfidTodayTotalPresentCount, total, "#1D7659", "✓");
        return panel;
    }

    /// <summary>
    /// Appends one colored card to the panel: a translucent rounded icon on the left, and the
    /// label, the count/total ratio and a "Students" caption on the right.
    /// </summary>
    private static void AddSummaryCard(
        Panel panel,
        string label,
        int count,
        int total,
        string background,
        string iconText)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());

        var textPanel = new StackPanel { Margin = new Thickness(16, 0, 0, 0) };
        textPanel.Children.Add(CreateTextBlock(label, 14, FontWeights.Bold, "#DDF7F4"));
        textPanel.Children.Add(CreateRatioTextBlock(count, total));
        textPanel.Children.Add(CreateTextBlock(
            "Students",
            13,
            FontWeights.SemiBold,
            "#DDF7F4",
            new Thickness(0, 2, 0, 0)));

        var icon = new Border
        {
            Width = 54,
            Height = 54,
            CornerRadius = new CornerRadius(20),
            Background = CreateBrush("#33FFFFFF"),
            VerticalAlignment = VerticalAlignment.Center,
            Child = CreateTextBlock(
                iconText,
                30,
                FontWeights.Bold,
                "#FFFFFF",
                verticalAlignment: VerticalAlignment.Center,
                horizontalAlignment: HorizontalAlignment.Center)
        };
        // The icon's Child is the TextBlock built just above. Its font is set here because
        // CreateTextBlock takes no font family.
        if (icon.Child is TextBlock iconTextBlock)
        {
            iconTextBlock.FontFamily = new System.Windows.Media.FontFamily("Segoe UI Symbol");
        }

        Grid.SetColumn(icon, 0);
        Grid.SetColumn(textPanel, 1);
        grid.Children.Add(icon);
        grid.Children.Add(textPanel);

        var container = new Border
        {
            Margin = new Thickness(0, 0, 0, 14),
            Padding = new Thickness(22, 18, 22, 18),
            CornerRadius = new CornerRadius(18),
            Background = CreateBrush(background),
            Child = grid
        };
        panel.Children.Add(container);
    }

    /// <summary>
    /// Builds the ratio from three runs of falling size inside an empty TextBlock. For example,
    /// count 12 and total 20 show as "12", "/", "20" at 34, 28 and 22 points. Invariant culture
    /// keeps the digits free of locale formatting.
    /// </summary>
    private static TextBlock CreateRatioTextBlock(int count, int total)
    {
        var textBlock = CreateTextBlock(
            string.Empty,
            34,
            FontWeights.Bold,
            "#FFFFFF",
            new Thickness(0, 6, 0, 0));
        textBlock.Inlines.Add(new Run(count.ToString(CultureInfo.InvariantCulture))
        {
            FontSize = 34,
            FontWeight = FontWeights.Bold
        });
        textBlock.Inlines.Add(new Run("/")
        {
            FontSize = 28,
            FontWeight = FontWeights.Bold
        });
        textBlock.Inlines.Add(new Run(total.ToString(CultureInfo.InvariantCulture))
        {
            FontSize = 22,
            FontWeight = FontWeights.SemiBold
        });
        return textBlock;
    }

    private UIElement CreateAbsentLearnersSection(IReadOnlyList<ClassAttendanceRfidListItem> absentLearners)
    {
        var stackPanel = new StackPanel();
        stackPanel.Children.Add(CreateTextBlock(
            $"Absent Learners ({absentLearners.Count})",
            24,
            FontWeights.Bold,
            "#FF9AA8"));

        // With no absent learners, a message replaces the grid, so CreateAbsentLearnersGrid is
        // never called with an empty list.
        if (absentLearners.Count == 0)
        {
            stackPanel.Children.Add(CreateTextBlock(
                "No absent learners today.",
                17,
                FontWeights.SemiBold,
                "#BFD5DA",
                new Thickness(0, 14, 0, 0)));
        }
        else
        {
            stackPanel.Children.Add(CreateAbsentLearnersGrid(absentLearners));
        }

        return new Border
        {
            Padding = new Thickness(24),
            CornerRadius = new CornerRadius(22),
            Background = CreateBrush("#1A3339"),
            BorderBrush = CreateBrush("#294B53"),
            BorderThickness = new Thickness(1),
            Child = stackPanel
        };
    }

    /// <summary>
    /// Fills two columns top to bottom, using rowsPerColumn = ceil(n / 2). For n = 5 that gives 3
    /// rows: indices 0–2 go to column 0, rows 0–2, and indices 3–4 go to column 1, rows 0–1. The
    /// caller passes at least one learner, so rowsPerColumn is at least 1 and the division and
    /// remainder are defined.
    /// </summary>
    private static UIElement CreateAbsentLearnersGrid(IReadOnlyList<ClassAttendanceRfidListItem> absentLearners)
    {
        var grid = new Grid { Margin = new Thickness(0, 16, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        var rowsPerColumn = (int)Math.Ceiling(absentLearners.Count / 2.0);

        for (var index = 0; index < rowsPerColumn; index++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }

        for (var index = 0; index < absentLearners.Count; index++)
        {
            var cell = CreateAbsentLearnerCell(absentLearners[index]);
            Grid.SetColumn(cell, index / rowsPerColumn);
            Grid.SetRow(cell, index % rowsPerColumn);
            grid.Children.Add(cell);
        }

        return grid;
    }

    /// <summary>
    /// Each cell shows the learner's Number in a small teal badge, with the StudentName beside it,
    /// vertically centered.
    /// </summary>
    private static UIElement CreateAbsentLearnerCell(ClassAttendanceRfidListItem learner)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());

        var numberBadge = new Border
        {
            Width = 34,
            Height = 34,
            CornerRadius = new CornerRadius(12),
            Background = CreateBrush("#2C98A8"),
            Child = CreateTextBlock(
                learner.Number.ToString(CultureInfo.InvariantCulture),
                12,
                FontWeights.Bold,
                "#FFFFFF",
                verticalAlignment: VerticalAlignment.Center,
                horizontalAlignment: HorizontalAlignment.Center)
        };

        var nameText = CreateTextBlock(
            learner.StudentName,
            15,
            FontWeights.Bold,
            "#F4FBFC",
            new Thickness(12, 0, 0, 0),
            VerticalAlignment.Center);

        Grid.SetColumn(numberBadge, 0);
        Grid.SetColumn(nameText, 1);
        grid.Children.Add(numberBadge);
        grid.Children.Add(nameText);

        return new Border
        {
            Margin = new Thickness(0, 0, 12, 10),
            Padding = new Thickness(12),
            CornerRadius = new CornerRadius(14),
            Background = CreateBrush("#102126"),
            BorderBrush = CreateBrush("#294B53"),
            BorderThickness = new Thickness(1),
            Child = grid
        };
    }

    /// <summary>
    /// The margin defaults to zero and text always wraps. The foreground color string is turned
    /// into a brush by CreateBrush.
    /// </summary>
    private static TextBlock CreateTextBlock(
        string text,
        double fontSize,
        FontWeight fontWeight,
        string foreground,
        Thickness? margin = null,
        VerticalAlignment verticalAlignment = VerticalAlignment.Top,
        HorizontalAlignment horizontalAlignment = HorizontalAlignment.Left)
    {
        return new TextBlock
        {
            Text = text,
            FontSize = fontSize,
            FontWeight = fontWeight,
            Foreground = CreateBrush(foreground),
            Margin = margin ?? new Thickness(0),
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = verticalAlignment,
            HorizontalAlignment = horizontalAlignment
        };
    }

    /// <summary>
    /// The element is built in code and never shown, so layout is run by hand. Measuring with
    /// infinite height lets the content choose its height, and arranging at that DesiredSize fixes
    /// the final bounds before rendering.
    /// </summary>
    private static void SaveElementAsPng(FrameworkElement element, string filePath)
    {
        element.Measure(new Size(AttendanceExportWidth, double.PositiveInfinity));
        element.Arrange(new Rect(0, 0, AttendanceExportWidth, element.DesiredSize.Height));
        element.UpdateLayout();

        // Sizes are rounded up to whole pixels. At 96 DPI one unit equals one pixel, so a layout
        // 1200 by 812.4 units renders into a 1200 by 813 bitmap.
        var width = (int)Math.Ceiling(element.ActualWidth);
        var height = (int)Math.Ceiling(element.ActualHeight);
        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
            width,
            height,
            96,
            96,
            System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(element);

        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));

        // File.Create overwrites any existing file at the path. The stream is disposed when the
        // method returns.
        using var stream = File.Create(filePath);
        encoder.Save(stream);
    }

    /// <summary>
    /// BrushConverter parses color strings such as "#102126" or "#33FFFFFF", where the second form
    /// carries an alpha byte first. A new brush is created on every call.
    /// </summary>
    private static System.Windows.Media.Brush CreateBrush(string color)
    {
        return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(color)!;
    }

    private void CloseWindow(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // Detaches the handler added in the constructor, after which view-model updates no longer
        // trigger animations in this closed window.
        _viewModel.RfidScanDisplayUpdated -= OnRfidScanDisplayUpdated;
    }
}
