/*
 * Lets the user pick a class, lay its students out on a grid of numbered seats, change who sits
 * where, and copy the plan as text or export it as a landscape A4 PDF. Loading a class computes a
 * default row and column count, sets the layout combo boxes and calls BuildSeatGrid, which
 * rebuilds the shared seats collection in row-major order from an ordered list of names. The
 * layout, auto-arrange, shuffle and clear handlers all work by feeding BuildSeatGrid a new name
 * list or by editing the existing cells, and then they refresh the summary. Two flags,
 * isLoadingClass and isUpdatingSeatSelections, stop handlers from reacting to changes the code
 * makes itself. The copy and export paths both read the seats ordered by row and then by column.
 */
using CyreDor.Application.Services;
using CyreDor.Application.ViewModels;
using iText.Kernel.Colors;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Layout;
using iText.Layout.Borders;
using iText.Layout.Element;
using iText.Layout.Properties;
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using FileSystemPath = System.IO.Path;
using Paragraph = iText.Layout.Element.Paragraph;
using Table = iText.Layout.Element.Table;
using TextAlignment = iText.Layout.Properties.TextAlignment;
using VerticalAlignment = iText.Layout.Properties.VerticalAlignment;

namespace CyreDor.UI.Views;

public partial class StudentSeatPlanWindow : Window
{
    /// <summary>
    /// Column count for the seat layout, kept equal to the column combo box by
    /// UpdateSeatColumnCount; the default of 6 applies only until that first runs.
    /// </summary>
    public static readonly DependencyProperty SeatColumnCountProperty =
        DependencyProperty.Register(nameof(SeatColumnCount), typeof(int), typeof(StudentSeatPlanWindow), new PropertyMetadata(6));

    /// <summary>
    /// Grows by 155 per column with a floor of 930, so 5 columns stay at 930 while 8 columns give
    /// 1240.
    /// </summary>
    public static readonly DependencyProperty SeatPlanGridWidthProperty =
        DependencyProperty.Register(nameof(SeatPlanGridWidth), typeof(double), typeof(StudentSeatPlanWindow), new PropertyMetadata(930d));

    /// <summary>
    /// Shown as the first option in every seat's list and stored in a cell to mark it empty;
    /// IsVacant also treats blank names as vacant.
    /// </summary>
    private const string VacantSeatText = "Vacant";
    private readonly List<RandomPickerClassOption> classOptions;
    private readonly ObservableCollection<SeatPlanCell> seats = [];
    private readonly Random random = new();
    /// <summary>
    /// Number of cleaned names in the loaded class; RefreshSeatSummary uses it to count students
    /// who have no seat.
    /// </summary>
    private int currentStudentCount;
    /// <summary>
    /// Set while LoadClassOption changes the row and column combos, so OnLayoutSelectionChanged
    /// does not rebuild from the previous class's seats.
    /// </summary>
    private bool isLoadingClass;
    /// <summary>
    /// Set while a duplicate seat is being vacated, so a selection change raised by that edit is
    /// ignored instead of being processed again.
    /// </summary>
    private bool isUpdatingSeatSelections;

    /// <summary>
    /// Choices for every seat's combo box: the vacant marker first, then the class's names in
    /// sorted order.
    /// </summary>
    public ObservableCollection<string> StudentNameOptions { get; } = [];

    public StudentSeatPlanWindow(IEnumerable<RandomPickerClassOption> classOptions)
    {
        InitializeComponent();
        DataContext = this;
        // Classes with no student names are dropped, so the selector only lists classes that can
        // fill seats.
        this.classOptions = classOptions.Where(option => option.StudentNames.Count > 0).ToList();
        // Enumerable.Range(2, 11) yields 2 through 12, the allowed row and column counts.
        RowCountComboBox.ItemsSource = Enumerable.Range(2, 11).ToList();
        ColumnCountComboBox.ItemsSource = Enumerable.Range(2, 11).ToList();
        SeatItemsControl.ItemsSource = seats;
        ClassSelectorComboBox.ItemsSource = this.classOptions;
        ClassSelectorComboBox.SelectedIndex = this.classOptions.Count > 0 ? 0 : -1;

        // With no usable class, nothing is selected, so the window loads an empty plan itself;
        // otherwise the initial load relies on the selection change reaching
        // OnClassSelectionChanged.
        if (ClassSelectorComboBox.SelectedItem is not RandomPickerClassOption)
        {
            LoadClassOption(null);
        }
    }

    public ObservableCollection<SeatPlanCell> Seats => seats;

    public int SeatColumnCount
    {
        get => (int)GetValue(SeatColumnCountProperty);
        set => SetValue(SeatColumnCountProperty, value);
    }

    public double SeatPlanGridWidth
    {
        get => (double)GetValue(SeatPlanGridWidthProperty);
        set => SetValue(SeatPlanGridWidthProperty, value);
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnSettingsClick(object sender, RoutedEventArgs e)
    {
        SeatSettingsPopup.IsOpen = !SeatSettingsPopup.IsOpen;

        if (SeatSettingsPopup.IsOpen)
        {
            ApplySeatSettingsPopupContrast();
        }
    }

    private void OnSeatSettingsPopupOpened(object? sender, EventArgs e)
    {
        ApplySeatSettingsPopupContrast();
    }

    private void OnSeatSettingsComboDropDownOpened(object? sender, EventArgs e)
    {
        ApplySeatSettingsPopupContrast();
    }

    /// <summary>
    /// Forces white text at once and again at Loaded priority, so elements that are created or
    /// restyled only after template application and layout also end up white.
    /// </summary>
    private void ApplySeatSettingsPopupContrast()
    {
        ApplyWhiteButtonText(AutoArrangeButton, AutoArrangeButtonLabel);
        ApplyWhiteButtonText(ShuffleSeatsButton, ShuffleSeatsButtonLabel);
        ApplyWhiteButtonText(ClearSeatsButton, ClearSeatsButtonLabel);
        ApplyWhiteComboText(RowCountComboBox);
        ApplyWhiteComboText(ColumnCountComboBox);

        Dispatcher.BeginInvoke(new Action(() =>
        {
            ApplyWhiteButtonText(AutoArrangeButton, AutoArrangeButtonLabel);
            ApplyWhiteButtonText(ShuffleSeatsButton, ShuffleSeatsButtonLabel);
            ApplyWhiteButtonText(ClearSeatsButton, ClearSeatsButtonLabel);
            ApplyWhiteComboText(RowCountComboBox);
            ApplyWhiteComboText(ColumnCountComboBox);
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private static void ApplyWhiteButtonText(Button button, TextBlock label)
    {
        button.Foreground = Brushes.White;
        button.SetValue(TextElement.ForegroundProperty, Brushes.White);
        label.Foreground = Brushes.White;
    }

    private static void ApplyWhiteComboText(ComboBox comboBox)
    {
        comboBox.Foreground = Brushes.White;
        comboBox.SetValue(TextElement.ForegroundProperty, Brushes.White);
        ForceWhiteText(comboBox);
        // Applying the template first ensures that PART_Popup can be found even before the combo
        // box has been shown.
        comboBox.ApplyTemplate();

        if (comboBox.Template.FindName("PART_Popup", comboBox) is Popup popup && popup.Child is not null)
        {
            ForceWhiteText(popup.Child);
        }
    }

    /// <summary>
    /// Walks the visual and logical trees iteratively with a stack, and marks each TextBlock and
    /// ComboBoxItem white with an opt-out tag; the visited set stops an element reached through
    /// both trees from being handled twice.
    /// </summary>
    private static void ForceWhiteText(DependencyObject root)
    {
        var pending = new Stack<DependencyObject>();
        var visited = new HashSet<DependencyObject>();
        pending.Push(root);

        while (pending.Count > 0)
        {
            var current = pending.Pop();
            if (!visited.Add(current))
            {
                continue;
            }

            if (current is TextBlock textBlock)
            {
                textBlock.Tag = "ThemePolishOptOut";
                textBlock.Foreground = Brushes.White;
            }
            else if (current is ComboBoxItem item)
            {
                item.Tag = "ThemePolishOptOut";
                item.Foreground = Brushes.White;
                item.SetValue(TextElement.ForegroundProperty, Brushes.White);
            }

            var childCount = 0;
            // VisualTreeHelper throws for objects that are neither Visual nor Visual3D, such as
            // logical-only content; such nodes are treated as having no visual children.
            try
            {
                childCount = VisualTreeHelper.GetChildrenCount(current);
            }
            catch
            {
                childCount = 0;
            }

            // Children are pushed in reverse so they are popped and handled in their natural
            // order.
            for (var index = childCount - 1; index >= 0; index--)
            {
                pending.Push(VisualTreeHelper.GetChild(current, index));
            }

            foreach (var logicalChild in LogicalTreeHelper.GetChildren(current).OfType<DependencyObject>())
            {
                pending.Push(logicalChild);
            }
        }
    }

    private void OnWindowDragMouseLeftButtonDown(object? sender, MouseButtonEventArgs e)
    {
        // The drag is skipped while the window is maximized, and when the press began on a button,
        // combo box, scroll bar or text box, so those controls keep their own clicks.
        if (e.ButtonState != MouseButtonState.Pressed ||
            WindowState == WindowState.Maximized ||
            IsInteractiveDragSource(e.OriginalSource))
        {
            return;
        }

        DragMove();
    }

    private static bool IsInteractiveDragSource(object? source)
    {
        // Walks up the visual parents from the element that was hit, so a click on a TextBlock
        // inside a button still counts as interactive.
        for (var current = source as DependencyObject; current is not null; current = VisualTreeHelper.GetParent(current))
        {
            if (current is ButtonBase or ComboBox or ScrollBar or TextBox)
            {
                return true;
            }
        }

        return false;
    }

    private void OnClassSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        LoadClassOption(ClassSelectorComboBox.SelectedItem as RandomPickerClassOption);
    }

    /// <summary>
    /// Replaces the name options and labels for the chosen class (or an empty state for null),
    /// picks default dimensions and seats the students alphabetically.
    /// </summary>
    private void LoadClassOption(RandomPickerClassOption? option)
    {
        isLoadingClass = true;
        var studentNames = GetStudentNames(option);
        currentStudentCount = studentNames.Count;
        StudentNameOptions.Clear();
        StudentNameOptions.Add(VacantSeatText);

        foreach (var studentName in studentNames)
        {
            StudentNameOptions.Add(studentName);
        }

        ClassLabelText.Text = option?.ClassName ?? "Seat Plan Maker";
        LoadedLearnersText.Text = $"{studentNames.Count} students loaded";
        // About a square grid: 30 students give ceil(sqrt 30) = 6 columns and ceil(30/6) = 5 rows;
        // 3 students give 2 columns, raised to 4, and 1 row, raised to 2; 100 students give 8
        // columns and 13 rows, capped at 12, so 96 seats leave 4 students unseated.
        var defaultColumns = studentNames.Count == 0 ? 5 : Math.Clamp((int)Math.Ceiling(Math.Sqrt(studentNames.Count)), 4, 8);
        var defaultRows = studentNames.Count == 0 ? 4 : Math.Clamp((int)Math.Ceiling(studentNames.Count / (double)defaultColumns), 2, 12);
        // Setting these combos can raise OnLayoutSelectionChanged; because isLoadingClass is still
        // true, that handler only updates the column count and the grid is built once below.
        RowCountComboBox.SelectedItem = defaultRows;
        ColumnCountComboBox.SelectedItem = defaultColumns;
        SeatColumnCount = defaultColumns;
        BuildSeatGrid(studentNames);
        isLoadingClass = false;
    }

    /// <summary>
    /// Trims the names, drops blank ones, removes duplicates without regard to case (keeping the
    /// first spelling) and sorts them by current culture ignoring case; a null option gives an
    /// empty list.
    /// </summary>
    private static List<string> GetStudentNames(RandomPickerClassOption? option)
    {
        return option?.StudentNames
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
            .ToList() ?? [];
    }

    /// <summary>
    /// Keeps the names that are seated now, in row-major order, and pours them into a grid of the
    /// new size; when the grid shrinks, the names beyond its capacity lose their seats and appear
    /// as not seated.
    /// </summary>
    private void OnLayoutSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (isLoadingClass || seats.Count == 0)
        {
            UpdateSeatColumnCount();
            return;
        }

        var studentNames = seats
            .Select(seat => seat.SelectedStudent)
            .Where(name => !IsVacant(name))
            .ToList();

        BuildSeatGrid(studentNames);
    }

    private void OnAutoArrangeClick(object sender, RoutedEventArgs e)
    {
        // Discards any manual edits and reseats the whole class in alphabetical order.
        BuildSeatGrid(GetSelectedClassStudentNames());
        SeatSettingsPopup.IsOpen = false;
    }

    private void OnShuffleClick(object sender, RoutedEventArgs e)
    {
        // Sorting on a random key gives a new random order of the full class each time.
        var shuffled = GetSelectedClassStudentNames().OrderBy(_ => random.Next()).ToList();
        BuildSeatGrid(shuffled);
        SeatSettingsPopup.IsOpen = false;
    }

    private void OnClearSeatsClick(object sender, RoutedEventArgs e)
    {
        // With no grid yet, builds one of the chosen size with every seat vacant; otherwise
        // empties each seat but keeps the grid.
        if (seats.Count == 0)
        {
            BuildSeatGrid([]);
            return;
        }

        foreach (var seat in seats)
        {
            seat.SelectedStudent = VacantSeatText;
        }

        RefreshSeatSummary();
        SeatSettingsPopup.IsOpen = false;
    }

    private void OnCopySeatPlanClick(object sender, RoutedEventArgs e)
    {
        if (seats.Count == 0)
        {
            AppMessageBox.Show("Create a seat plan first before copying it.", "No Seat Plan", MessageBoxImage.Warning);
            return;
        }

        // The text comes from BuildSeatPlanText and replaces whatever is on the clipboard.
        Clipboard.SetText(BuildSeatPlanText());
        AppMessageBox.Show("Seat plan copied successfully.", "Seat Plan Copied", MessageBoxImage.Information);
    }

    private void OnExportSeatPlanPdfClick(object sender, RoutedEventArgs e)
    {
        if (seats.Count == 0)
        {
            AppMessageBox.Show("Create a seat plan first before exporting it to PDF.", "No Seat Plan", MessageBoxImage.Warning);
            return;
        }

        var dialog = new SaveFileDialog
        {
            Filter = "PDF Files (*.pdf)|*.pdf",
            FileName = $"{SanitizeFileName(ClassLabelText.Text)}_SeatPlan_{DateTime.Now:yyyyMMdd}.pdf"
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            // FileMode.Create overwrites an existing file, and FileShare.None makes an open or
            // locked file fail with an IOException, which is handled below.
            using var stream = new FileStream(dialog.FileName, FileMode.Create, FileAccess.Write, FileShare.None);
            using var writer = new PdfWriter(stream);
            using var pdf = new PdfDocument(writer);
            // A4 turned to landscape gives a wide grid more room.
            using var document = new Document(pdf, PageSize.A4.Rotate());
            document.SetMargins(30, 28, 30, 28);

            document.Add(new Paragraph("Seat Plan Maker")
                .SetFontSize(22)
                .SetFontColor(new DeviceRgb(23, 49, 56))
                .SetMarginBottom(2));

            document.Add(new Paragraph(ClassLabelText.Text)
                .SetFontSize(13)
                .SetFontColor(new DeviceRgb(47, 115, 128))
                .SetMarginBottom(0));

            document.Add(new Paragraph($"{SeatSummaryText.Text} Exported on {DateTime.Now:MMMM d, yyyy h:mm tt}.")
                .SetFontSize(10)
                .SetFontColor(new DeviceRgb(88, 114, 122))
                .SetMarginBottom(12));

            document.Add(new Paragraph("FRONT OF CLASS")
                .SetFontSize(11)
                .SetFontColor(new DeviceRgb(245, 252, 253))
                .SetBackgroundColor(new DeviceRgb(35, 140, 155))
                .SetTextAlignment(TextAlignment.CENTER)
                .SetPadding(7)
                .SetMarginBottom(10));

            // Uses the same column count as BuildSeatGrid, so the cells, added in row-major order,
            // wrap into table rows that match the seats on screen; Math.Max keeps the table at one
            // column or more.
            var columns = Math.Max(1, GetSelectedCount(ColumnCountComboBox, 5));
            var table = new Table(Enumerable.Repeat(1f, columns).ToArray()).UseAllAvailableWidth();

            foreach (var seat in seats.OrderBy(seat => seat.RowNumber).ThenBy(seat => seat.ColumnNumber))
            {
                var studentName = IsVacant(seat.SelectedStudent) ? VacantSeatText : seat.SelectedStudent;
                table.AddCell(new Cell()
                    .Add(new Paragraph(seat.SeatLabel)
                        .SetFontSize(8)
                        .SetFontColor(new DeviceRgb(47, 115, 128))
                        .SetMarginBottom(5))
                    .Add(new Paragraph(studentName)
                        .SetFontSize(10)
                        .SetFontColor(new DeviceRgb(23, 49, 56))
                        .SetTextAlignment(TextAlignment.CENTER)
                        .SetMargin(0))
                    .SetMinHeight(54)
                    .SetPadding(7)
                    .SetBorder(new SolidBorder(new DeviceRgb(167, 199, 205), 0.8f))
                    .SetTextAlignment(TextAlignment.CENTER)
                    .SetVerticalAlignment(iText.Layout.Properties.VerticalAlignment.MIDDLE));
            }

            document.Add(table);
            // Closing inside the try finishes writing the PDF, so any failure at that point
            // reaches the handlers below rather than the success message.
            document.Close();
        }
        catch (IOException)
        {
            AppMessageBox.Show(
                "The PDF file is currently open or locked by another app. Close it, then try exporting again.",
                "PDF File In Use",
                MessageBoxImage.Warning);
            return;
        }
        catch (UnauthorizedAccessException)
        {
            AppMessageBox.Show(
                "CyreDor does not have permission to write to the selected PDF location. Choose another folder and try again.",
                "PDF Export Failed",
                MessageBoxImage.Warning);
            return;
        }
        catch (Exception)
        {
            AppMessageBox.Show(
                "The seat plan PDF file could not be created correctly. Please try exporting again.",
                "PDF Export Failed",
                MessageBoxImage.Error);
            return;
        }

        // Reached only when every step above succeeded; the saved path is passed along with the
        // message.
        AppMessageBox.Show(
            "Seat plan exported to PDF successfully.",
            "PDF Exported",
            MessageBoxImage.Information,
            dialog.FileName);
    }

    /// <summary>
    /// Keeps each student in at most one seat: choosing a name that another seat holds (compared
    /// without regard to case) makes that other seat vacant; for example, picking Ana for seat 3
    /// while seat 7 holds ana leaves seat 7 vacant.
    /// </summary>
    private void OnSeatStudentSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (isUpdatingSeatSelections ||
            sender is not ComboBox comboBox ||
            comboBox.DataContext is not SeatPlanCell currentSeat)
        {
            return;
        }

        // A combo box with no selection counts as vacant, so it never displaces another seat.
        var selectedStudent = comboBox.SelectedItem as string ?? VacantSeatText;

        if (!IsVacant(selectedStudent))
        {
            var duplicateSeat = seats.FirstOrDefault(seat =>
                !ReferenceEquals(seat, currentSeat) &&
                string.Equals(seat.SelectedStudent, selectedStudent, StringComparison.OrdinalIgnoreCase));

            if (duplicateSeat is not null)
            {
                isUpdatingSeatSelections = true;
                duplicateSeat.SelectedStudent = VacantSeatText;
                isUpdatingSeatSelections = false;
            }
        }

        RefreshSeatSummary();
    }

    private List<string> GetSelectedClassStudentNames()
    {
        return GetStudentNames(ClassSelectorComboBox.SelectedItem as RandomPickerClassOption);
    }

    /// <summary>
    /// Recreates every cell and fills them in order, leaving the rest vacant; with 5 columns, index
    /// 7 becomes seat 8 in row 2, column 3, and names past the row times column capacity are not
    /// seated.
    /// </summary>
    private void BuildSeatGrid(IReadOnlyList<string> arrangedStudents)
    {
        // The column count and grid width are updated first, so the view is laid out for the new
        // width before the cells are added.
        UpdateSeatColumnCount();
        var rows = GetSelectedCount(RowCountComboBox, 4);
        var columns = GetSelectedCount(ColumnCountComboBox, 5);
        var capacity = rows * columns;
        seats.Clear();

        for (var index = 0; index < capacity; index++)
        {
            var studentName = index < arrangedStudents.Count ? arrangedStudents[index] : VacantSeatText;
            seats.Add(new SeatPlanCell(
                index + 1,
                index / columns + 1,
                index % columns + 1,
                studentName));
        }

        EmptySeatPlanText.Visibility = seats.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        RefreshSeatSummary();
    }

    private void UpdateSeatColumnCount()
    {
        SeatColumnCount = GetSelectedCount(ColumnCountComboBox, 5);
        SeatPlanGridWidth = Math.Max(930, SeatColumnCount * 155);
    }

    private static int GetSelectedCount(ComboBox comboBox, int fallback)
    {
        // Falls back when the combo box has no integer selected, such as before its items are set.
        return comboBox.SelectedItem is int value ? value : fallback;
    }

    private void RefreshSeatSummary()
    {
        // Example: 30 students on a 6 by 4 grid that is full gives 24 assigned, 0 vacant and 6 not
        // seated; the not-seated part is left out when it is zero.
        var assigned = seats.Count(seat => !IsVacant(seat.SelectedStudent));
        var vacant = Math.Max(0, seats.Count - assigned);
        var notSeated = Math.Max(0, currentStudentCount - assigned);
        SeatSummaryText.Text = notSeated == 0
            ? $"{assigned} of {seats.Count} seats assigned • {vacant} vacant"
            : $"{assigned} of {seats.Count} seats assigned • {vacant} vacant • {notSeated} not seated";
        // Copy and export are only enabled when there are seats to output.
        CopySeatPlanButton.IsEnabled = seats.Count > 0;
        ExportSeatPlanButton.IsEnabled = seats.Count > 0;
    }

    /// <summary>
    /// Produces a title, the class label, a timestamp, one line per row with the names ordered by
    /// column and joined by a vertical bar, and a closing layout line.
    /// </summary>
    private string BuildSeatPlanText()
    {
        var columns = Math.Max(1, GetSelectedCount(ColumnCountComboBox, 5));
        var builder = new StringBuilder();
        builder.AppendLine("Seat Plan Maker");
        builder.AppendLine(ClassLabelText.Text);
        builder.AppendLine($"{DateTime.Now:MMMM d, yyyy h:mm tt}");
        builder.AppendLine();

        foreach (var group in seats.GroupBy(seat => seat.RowNumber).OrderBy(group => group.Key))
        {
            var names = group
                .OrderBy(seat => seat.ColumnNumber)
                .Select(seat => IsVacant(seat.SelectedStudent) ? VacantSeatText : seat.SelectedStudent);
            builder.AppendLine($"Row {group.Key}: {string.Join(" | ", names)}");
        }

        builder.AppendLine();
        builder.AppendLine($"Layout: {GetSelectedCount(RowCountComboBox, 4)} rows x {columns} columns");
        return builder.ToString();
    }

    /// <summary>
    /// Removes characters that are invalid in file names and turns spaces into underscores, so
    /// Grade 7: Rizal becomes Grade_7_Rizal; if nothing usable is left, SeatPlan is used instead.
    /// </summary>
    private static string SanitizeFileName(string value)
    {
        var invalidCharacters = FileSystemPath.GetInvalidFileNameChars();
        var sanitized = new string(value.Where(character => !invalidCharacters.Contains(character)).ToArray());
        return string.IsNullOrWhiteSpace(sanitized) ? "SeatPlan" : sanitized.Replace(' ', '_');
    }

    /// <summary>
    /// Blank names and the vacant marker, in any letter case, both count as an empty seat.
    /// </summary>
    private static bool IsVacant(string? studentName)
    {
        return string.IsNullOrWhiteSpace(studentName) ||
            string.Equals(studentName, VacantSeatText, StringComparison.OrdinalIgnoreCase);
    }
}
