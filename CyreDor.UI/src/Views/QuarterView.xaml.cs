/*
 * Code-behind for a grade grid that switches between two layouts driven by a QuarterViewModel: a
 * per-subject layout with up to twenty subject columns, each with a popup button, and a final
 * summary layout that hides the subject columns and shows period columns plus a General Average
 * column. ApplySubjectHeaders picks the layout and is the single path that rewrites columns. It
 * runs on Loaded, on every DataContext change, and when the view model raises PropertyChanged for
 * a subject name, the available quarter count or the academic period name. A row edit button
 * selects its row among DisplayedStudents and asks the nearest MainViewModel ancestor to enter
 * edit mode.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CyreDor.Application.ViewModels;

namespace CyreDor.UI.Views;

public partial class QuarterView : UserControl
{
    public QuarterView()
    {
        InitializeComponent();

        // Both hooks call ApplySubjectHeaders; the DataContext hook also moves the PropertyChanged
        // subscription to the current view model.
        Loaded += OnQuarterViewLoaded;
        DataContextChanged += OnQuarterViewDataContextChanged;
    }

    private void OnQuarterViewLoaded(object sender, RoutedEventArgs e)
    {
        ApplySubjectHeaders();
    }

    private void OnQuarterViewDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is QuarterViewModel oldViewModel)
        {
            // Unsubscribing stops a replaced view model from rewriting this view's headers, and
            // keeps its event from holding a reference to this view.
            oldViewModel.PropertyChanged -= OnQuarterViewModelPropertyChanged;
        }

        if (e.NewValue is QuarterViewModel newViewModel)
        {
            newViewModel.PropertyChanged += OnQuarterViewModelPropertyChanged;
        }

        // Runs even when the new value is not a QuarterViewModel; ApplySubjectHeaders then returns
        // without changing any column.
        ApplySubjectHeaders();
    }

    private void OnQuarterViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A change to a property outside this list, IsFinalQuarter included, leaves the headers as
        // they are until one of these names or the DataContext changes.
        if (e.PropertyName is nameof(QuarterViewModel.Subject1Name)
            or nameof(QuarterViewModel.Subject2Name)
            or nameof(QuarterViewModel.Subject3Name)
            or nameof(QuarterViewModel.Subject4Name)
            or nameof(QuarterViewModel.Subject5Name)
            or nameof(QuarterViewModel.Subject6Name)
            or nameof(QuarterViewModel.Subject7Name)
            or nameof(QuarterViewModel.Subject8Name)
            or nameof(QuarterViewModel.Subject9Name)
            or nameof(QuarterViewModel.Subject10Name)
            or nameof(QuarterViewModel.Subject11Name)
            or nameof(QuarterViewModel.Subject12Name)
            or nameof(QuarterViewModel.Subject13Name)
            or nameof(QuarterViewModel.Subject14Name)
            or nameof(QuarterViewModel.Subject15Name)
            or nameof(QuarterViewModel.Subject16Name)
            or nameof(QuarterViewModel.Subject17Name)
            or nameof(QuarterViewModel.Subject18Name)
            or nameof(QuarterViewModel.Subject19Name)
            or nameof(QuarterViewModel.Subject20Name)
            or nameof(QuarterViewModel.AvailableQuarterCount)
            or nameof(QuarterViewModel.AcademicPeriodName))
        {
            ApplySubjectHeaders();
        }
    }

    private void ApplySubjectHeaders()
    {
        // With no QuarterViewModel bound, for example a null DataContext, no column is touched.
        if (DataContext is not QuarterViewModel viewModel)
        {
            return;
        }

        // The final layout replaces the subject columns entirely, so the per-subject pass below is
        // skipped.
        if (viewModel.IsFinalQuarter)
        {
            ApplyFinalSummaryColumns(viewModel);
            return;
        }

        // Hides the period columns and restores the Final header, undoing an earlier final layout
        // on the same control.
        Quarter1FinalColumn.Visibility = Visibility.Collapsed;
        Quarter2FinalColumn.Visibility = Visibility.Collapsed;
        Quarter3FinalColumn.Visibility = Visibility.Collapsed;
        Quarter4FinalColumn.Visibility = Visibility.Collapsed;
        FinalColumn.Header = "Final";

        // Each call passes the column, its popup button, the display name, a fallback header and a
        // zero-based index: S1 is index 0, S20 is index 19. The index selects integrated-group
        // flags and the badge color.
        ApplySubjectVisibility(Subject1Column, Subject1PopupButton, viewModel, viewModel.Subject1Name, "S1", 0);
        ApplySubjectVisibility(Subject2Column, Subject2PopupButton, viewModel, viewModel.Subject2Name, "S2", 1);
        ApplySubjectVisibility(Subject3Column, Subject3PopupButton, viewModel, viewModel.Subject3Name, "S3", 2);
        ApplySubjectVisibility(Subject4Column, Subject4PopupButton, viewModel, viewModel.Subject4Name, "S4", 3);
        ApplySubjectVisibility(Subject5Column, Subject5PopupButton, viewModel, viewModel.Subject5Name, "S5", 4);
        ApplySubjectVisibility(Subject6Column, Subject6PopupButton, viewModel, viewModel.Subject6Name, "S6", 5);
        ApplySubjectVisibility(Subject7Column, Subject7PopupButton, viewModel, viewModel.Subject7Name, "S7", 6);
        ApplySubjectVisibility(Subject8Column, Subject8PopupButton, viewModel, viewModel.Subject8Name, "S8", 7);
        ApplySubjectVisibility(Subject9Column, Subject9PopupButton, viewModel, viewModel.Subject9Name, "S9", 8);
        ApplySubjectVisibility(Subject10Column, Subject10PopupButton, viewModel, viewModel.Subject10Name, "S10", 9);
        ApplySubjectVisibility(Subject11Column, Subject11PopupButton, viewModel, viewModel.Subject11Name, "S11", 10);
        ApplySubjectVisibility(Subject12Column, Subject12PopupButton, viewModel, viewModel.Subject12Name, "S12", 11);
        ApplySubjectVisibility(Subject13Column, Subject13PopupButton, viewModel, viewModel.Subject13Name, "S13", 12);
        ApplySubjectVisibility(Subject14Column, Subject14PopupButton, viewModel, viewModel.Subject14Name, "S14", 13);
        ApplySubjectVisibility(Subject15Column, Subject15PopupButton, viewModel, viewModel.Subject15Name, "S15", 14);
        ApplySubjectVisibility(Subject16Column, Subject16PopupButton, viewModel, viewModel.Subject16Name, "S16", 15);
        ApplySubjectVisibility(Subject17Column, Subject17PopupButton, viewModel, viewModel.Subject17Name, "S17", 16);
        ApplySubjectVisibility(Subject18Column, Subject18PopupButton, viewModel, viewModel.Subject18Name, "S18", 17);
        ApplySubjectVisibility(Subject19Column, Subject19PopupButton, viewModel, viewModel.Subject19Name, "S19", 18);
        ApplySubjectVisibility(Subject20Column, Subject20PopupButton, viewModel, viewModel.Subject20Name, "S20", 19);
    }

    private void ApplyFinalSummaryColumns(QuarterViewModel viewModel)
    {
        // Subject columns and popup buttons are collapsed because this layout shows per-period
        // results instead of subjects.
        Subject1Column.Visibility = Visibility.Collapsed;
        Subject2Column.Visibility = Visibility.Collapsed;
        Subject3Column.Visibility = Visibility.Collapsed;
        Subject4Column.Visibility = Visibility.Collapsed;
        Subject5Column.Visibility = Visibility.Collapsed;
        Subject6Column.Visibility = Visibility.Collapsed;
        Subject7Column.Visibility = Visibility.Collapsed;
        Subject8Column.Visibility = Visibility.Collapsed;
        Subject9Column.Visibility = Visibility.Collapsed;
        Subject10Column.Visibility = Visibility.Collapsed;
        Subject11Column.Visibility = Visibility.Collapsed;
        Subject12Column.Visibility = Visibility.Collapsed;
        Subject13Column.Visibility = Visibility.Collapsed;
        Subject14Column.Visibility = Visibility.Collapsed;
        Subject15Column.Visibility = Visibility.Collapsed;
        Subject16Column.Visibility = Visibility.Collapsed;
        Subject17Column.Visibility = Visibility.Collapsed;
        Subject18Column.Visibility = Visibility.Collapsed;
        Subject19Column.Visibility = Visibility.Collapsed;
        Subject20Column.Visibility = Visibility.Collapsed;

        Subject1PopupButton.Visibility = Visibility.Collapsed;
        Subject2PopupButton.Visibility = Visibility.Collapsed;
        Subject3PopupButton.Visibility = Visibility.Collapsed;
        Subject4PopupButton.Visibility = Visibility.Collapsed;
        Subject5PopupButton.Visibility = Visibility.Collapsed;
        Subject6PopupButton.Visibility = Visibility.Collapsed;
        Subject7PopupButton.Visibility = Visibility.Collapsed;
        Subject8PopupButton.Visibility = Visibility.Collapsed;
        Subject9PopupButton.Visibility = Visibility.Collapsed;
        Subject10PopupButton.Visibility = Visibility.Collapsed;
        Subject11PopupButton.Visibility = Visibility.Collapsed;
        Subject12PopupButton.Visibility = Visibility.Collapsed;
        Subject13PopupButton.Visibility = Visibility.Collapsed;
        Subject14PopupButton.Visibility = Visibility.Collapsed;
        Subject15PopupButton.Visibility = Visibility.Collapsed;
        Subject16PopupButton.Visibility = Visibility.Collapsed;
        Subject17PopupButton.Visibility = Visibility.Collapsed;
        Subject18PopupButton.Visibility = Visibility.Collapsed;
        Subject19PopupButton.Visibility = Visibility.Collapsed;
        Subject20PopupButton.Visibility = Visibility.Collapsed;

        // Headers for periods 1 to 4 come from the view model, using one-based period numbers.
        Quarter1FinalColumn.Header = GetPeriodHeader(viewModel, 1);
        Quarter2FinalColumn.Header = GetPeriodHeader(viewModel, 2);
        Quarter3FinalColumn.Header = GetPeriodHeader(viewModel, 3);
        Quarter4FinalColumn.Header = GetPeriodHeader(viewModel, 4);

        Quarter1FinalColumn.Visibility = Visibility.Visible;
        Quarter2FinalColumn.Visibility = Visibility.Visible;
        Quarter3FinalColumn.Visibility = Visibility.Visible;
        // Periods 1 to 3 are shown in this layout; the fourth column appears only when
        // AvailableQuarterCount is at least 4, so a count of 3 collapses it.
        Quarter4FinalColumn.Visibility = viewModel.AvailableQuarterCount >= 4 ? Visibility.Visible : Visibility.Collapsed;
        // The per-subject layout sets this header back to Final.
        FinalColumn.Header = "General Average";
    }



    /// <summary>
    /// Passes the one-based period number straight through to the view model.
    /// </summary>
    private static string GetPeriodHeader(QuarterViewModel viewModel, int periodIndex)
    {
        return viewModel.GetPeriodColumnHeader(periodIndex);
    }



    /// <summary>
    /// Configures one subject column and its popup button. A blank or whitespace name hides both; a
    /// named subject gets a pixel width from its name length, a badge header and a header style
    /// chosen by integrated-group role. The popup button is shown only for a visible subject that
    /// is not an integrated main subject.
    /// </summary>
    private void ApplySubjectVisibility(
        DataGridColumn column,
        Button popupButton,
        QuarterViewModel viewModel,
        string subjectName,
        string fallbackHeader,
        int subjectIndex)
    {
        var isVisible = !string.IsNullOrWhiteSpace(subjectName);
        // When visible, subjectName is non-blank, so the ?? fallback does not apply; a hidden
        // column keeps the fallback, such as S3, as its header text.
        var label = isVisible ? subjectName ?? fallbackHeader : fallbackHeader;
        var isMainSubject = viewModel.IsIntegratedMainSubject(subjectIndex);
        var isSubSubject = viewModel.IsIntegratedSubSubject(subjectIndex);
        var groupName = viewModel.GetIntegratedGroupName(subjectIndex);

        column.Header = BuildHeaderContent(
            label,
            isMainSubject,
            isSubSubject,
            groupName,
            subjectIndex,
            isVisible);

        column.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
        // Visible columns get a pixel width sized to the label; hidden ones are reset to one star.
        column.Width = isVisible
            ? new DataGridLength(GetSubjectColumnWidth(label), DataGridLengthUnitType.Pixel)
            : new DataGridLength(1, DataGridLengthUnitType.Star);
        // Main is tested before sub, so a subject reported as both gets the main style.
        column.HeaderStyle = isMainSubject
            ? (Style)Resources["IntegratedMainHeaderStyle"]
            : isSubSubject
                ? (Style)Resources["IntegratedSubHeaderStyle"]
                : (Style)Resources["CenteredColumnHeaderStyle"];

        popupButton.Visibility = isVisible && !isMainSubject
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Width is 58 plus 8.2 per trimmed character, clamped to 96..260 pixels. Example: Math (4
    /// characters) gives 90.8, raised to 96; Mathematics (11) gives 148.2; a 30-character name
    /// gives 304, capped at 260. A blank name counts as 2 characters.
    /// </summary>
    private static double GetSubjectColumnWidth(string subjectName)
    {
        var textLength = string.IsNullOrWhiteSpace(subjectName) ? 2 : subjectName.Trim().Length;
        return Math.Clamp(58d + (textLength * 8.2d), 96d, 260d);
    }



    /// <summary>
    /// A hidden column gets the plain label string as its header. A visible one gets a horizontal
    /// panel: an 18-pixel round badge with the label's initials on the index color, then the label,
    /// bold for an integrated main subject and semi-bold otherwise.
    /// </summary>
    private static object BuildHeaderContent(
        string label,
        bool isIntegratedMain,
        bool isIntegratedSub,
        string? groupName,
        int subjectIndex,
        bool showBadge)
    {
        if (!showBadge)
        {
            return label;
        }

        var badgeColor = GetSubjectBadgeColor(subjectIndex);

        var panel = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };

        var badge = new Border
        {
            Width = 18,
            Height = 18,
            CornerRadius = new CornerRadius(9),
            Background = badgeColor,
            Margin = new Thickness(0, 0, 6, 0),
            Child = new System.Windows.Controls.TextBlock
            {
                Text = GetSubjectInitials(label),
                Foreground = System.Windows.Media.Brushes.White,
                FontSize = 9,
                FontWeight = System.Windows.FontWeights.Bold,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                TextAlignment = System.Windows.TextAlignment.Center
            }
        };

        panel.Children.Add(badge);

        var labelText = new System.Windows.Controls.TextBlock
        {
            Text = label,
            TextAlignment = System.Windows.TextAlignment.Center,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            FontWeight = isIntegratedMain
                ? System.Windows.FontWeights.Bold
                : System.Windows.FontWeights.SemiBold
        };
        // A resource reference rather than a fixed brush, so the label follows later changes to
        // the HeaderTextBrush resource.
        labelText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "HeaderTextBrush");
        panel.Children.Add(labelText);

        return panel;
    }



    /// <summary>
    /// Picks one of 15 colors by index modulo 15, so indexes 0 and 15 share a color; Math.Abs keeps
    /// a negative index from producing a negative array position. A new brush is created on each
    /// call.
    /// </summary>
    private static System.Windows.Media.Brush GetSubjectBadgeColor(int subjectIndex)
    {
        var palette = new[]
        {
            "#1E6D78", "#7A4EAB", "#2F9C5D", "#D39A12", "#E4666A", "#2F7DB0",
            "#8B5CF6", "#0F766E", "#B45309", "#BE185D", "#0369A1", "#6D28D9",
            "#15803D", "#CA8A04", "#DC2626"
        };

        return new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(palette[Math.Abs(subjectIndex) % palette.Length]));
    }

    /// <summary>
    /// Takes the first two letters or digits of the label, uppercased: "math 101" gives MA, "A-1"
    /// gives A1, "9" gives 9. A blank label, or one with no letters or digits, gives SB.
    /// </summary>
    private static string GetSubjectInitials(string? label)
    {
        if (string.IsNullOrWhiteSpace(label))
        {
            return "SB";
        }

        var characters = label.Where(char.IsLetterOrDigit).Take(2).ToArray();
        if (characters.Length == 0)
        {
            return "SB";
        }

        if (characters.Length == 1)
        {
            return char.ToUpperInvariant(characters[0]).ToString();
        }

        return $"{char.ToUpperInvariant(characters[0])}{char.ToUpperInvariant(characters[1])}";
    }



    private void OnStudentEditButtonClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not QuarterViewModel)
        {
            return;
        }

        // Proceeds only for a real student row: not a section header, and with a SourceStudent.
        if (sender is not Button { DataContext: QuarterStudentRow { IsSectionHeader: false, SourceStudent: not null } row })
        {
            return;
        }

        // Marks only the clicked row as selected, compared by reference, and clears every other
        // displayed row.
        foreach (var student in ((QuarterViewModel)DataContext).DisplayedStudents)
        {
            student.IsSelected = ReferenceEquals(student, row);
        }

        // The MainViewModel is found by walking up the visual tree from this view; if none is
        // found or the command cannot run, nothing more happens, but the click is still marked
        // handled.
        var mainViewModel = FindAncestorDataContext<MainViewModel>(this);
        if (mainViewModel?.ToggleEditModeCommand.CanExecute(null) == true)
        {
            // With edit mode on, the toggle opens the editor for the row selected above.
            mainViewModel.IsEditModeActive = true;
            mainViewModel.ToggleEditModeCommand.Execute(null);
        }

        // Marking the event handled keeps the click from bubbling further to ancestor elements.
        e.Handled = true;
    }

    /// <summary>
    /// Starts at start itself and follows VisualTreeHelper.GetParent upward, returning the first
    /// FrameworkElement whose DataContext is a T; reaching the root without a match returns null.
    /// </summary>
    private static T? FindAncestorDataContext<T>(System.Windows.DependencyObject? start) where T : class
    {
        var current = start;
        while (current is not null)
        {
            if (current is FrameworkElement element && element.DataContext is T typedViewModel)
            {
                return typedViewModel;
            }

            current = System.Windows.Media.VisualTreeHelper.GetParent(current);
        }

        return null;
    }
}
