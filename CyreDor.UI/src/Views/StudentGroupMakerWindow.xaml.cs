/*
 * Splits the students of a chosen class into random groups and exports them as an A4 PDF table
 * using iText. The constructor binds the class options to the selector, and each selection runs
 * LoadClassOption, which rebuilds the cleaned name list, resets the default group count and clears
 * any earlier groups. The Settings dialog returns a group count that GenerateGroups uses to
 * shuffle the names, deal them out and bind the result. Export reads the shared groups list and
 * the on-screen label and summary texts, so groups must be generated before it does anything.
 */
using System.IO;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using CyreDor.Application.ViewModels;
using CyreDor.Application.Services;
using iText.Kernel.Colors;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Layout;
using iText.Layout.Element;
using iText.Layout.Properties;
using TextAlignment = iText.Layout.Properties.TextAlignment;
using VerticalAlignment = iText.Layout.Properties.VerticalAlignment;

namespace CyreDor.UI.Views;

public partial class StudentGroupMakerWindow : Window
{
    /// <summary>
    /// Holds only the classes whose raw name list has at least one entry; blank names are dropped
    /// later, in LoadClassOption.
    /// </summary>
    private readonly List<RandomPickerClassOption> classOptions;
    private readonly Random random = new();
    private List<string> studentNames = [];
    private List<StudentGroup> groups = [];
    /// <summary>
    /// The group count offered as the initial value in the Settings dialog; it is reset to a
    /// computed default whenever a class is loaded.
    /// </summary>
    private int selectedGroupCount = 1;

    public StudentGroupMakerWindow(IEnumerable<RandomPickerClassOption> classOptions)
    {
        InitializeComponent();

        this.classOptions = classOptions
            .Where(option => option.StudentNames.Count > 0)
            .ToList();

        ClassSelectorComboBox.ItemsSource = this.classOptions;
        // With no usable classes nothing is selected, so the check below explicitly puts the
        // window into its empty state.
        ClassSelectorComboBox.SelectedIndex = this.classOptions.Count > 0 ? 0 : -1;

        if (ClassSelectorComboBox.SelectedItem is not RandomPickerClassOption)
            LoadClassOption(null);
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnSettingsClick(object sender, RoutedEventArgs e)
    {
        // The dialog receives the student count, the allowed maximum, the current choice and
        // whether groups already exist.
        var settings = new StudentGroupMakerSettingsWindow(studentNames.Count, GetMaxGroupCount(), selectedGroupCount, groups.Count > 0)
        {
            Owner = this
        };

        if (settings.ShowDialog() != true)
            return;

        selectedGroupCount = settings.SelectedGroupCount;
        GenerateGroups(selectedGroupCount);
    }

    private void OnWindowDragMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Dragging is skipped while maximized, or when the press began on a control, so buttons,
        // combo boxes, scroll bars and text boxes keep their own mouse handling.
        if (e.ButtonState != MouseButtonState.Pressed
            || WindowState == WindowState.Maximized
            || IsInteractiveDragSource(e.OriginalSource))
            return;

        DragMove();
    }

    private static bool IsInteractiveDragSource(object source)
    {
        // Walks up the visual tree from the clicked element, so a click on a child inside a button
        // still counts as a click on that button.
        for (var depObject = source as DependencyObject; depObject is not null; depObject = VisualTreeHelper.GetParent(depObject))
        {
            if (depObject is ButtonBase or ComboBox or ScrollBar or TextBox)
                return true;
        }

        return false;
    }

    private void OnClassSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        LoadClassOption(ClassSelectorComboBox.SelectedItem as RandomPickerClassOption);
    }

    private void LoadClassOption(RandomPickerClassOption? option)
    {
        // Drops blank names, trims the rest, removes case-insensitive duplicates (the first
        // spelling is kept) and sorts them by current culture; for example, " Ana" and "ana"
        // become one "Ana". A null option gives an empty list.
        studentNames = option?.StudentNames
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
            .ToList() ?? [];

        ClassLabelText.Text = option?.ClassName ?? "Student Group Maker";
        UpdateGroupCountOptions();
        ClearGroups();
    }

    private void UpdateGroupCountOptions()
    {
        var maxGroups = GetMaxGroupCount();
        // Aims for about five students per group, within 2 to the maximum: 12 students give
        // ceil(2.4) = 3, 6 give 2, and 2 give ceil(0.4) = 1, which is raised to 2. Handling one
        // student or fewer separately keeps the clamp's lower bound from exceeding its upper
        // bound.
        var defaultGroupCount = studentNames.Count <= 1
            ? 1
            : Math.Clamp((int)Math.Ceiling(studentNames.Count / 5d), 2, maxGroups);

        selectedGroupCount = defaultGroupCount;
    }

    private int GetMaxGroupCount()
    {
        // One group per student, capped at 20 and never below 1: 0 students give 1, 8 give 8, 35
        // give 20.
        return Math.Max(1, Math.Min(studentNames.Count, 20));
    }

    private void GenerateGroups(int groupCount)
    {
        if (studentNames.Count == 0)
            return;

        // Capping at the student count guarantees that every group receives at least one member.
        groupCount = Math.Clamp(groupCount, 1, studentNames.Count);

        // Sorting by random keys yields a new shuffled order on every call.
        var shuffledNames = studentNames.OrderBy(_ => random.Next()).ToList();
        groups = Enumerable.Range(1, groupCount)
            .Select(index => new StudentGroup($"Group {index}"))
            .ToList();

        // Deals the names round-robin, so group sizes differ by at most one: 7 names in 3 groups
        // give sizes 3, 2 and 2.
        for (var i = 0; i < shuffledNames.Count; i++)
            groups[i % groupCount].Members.Add(shuffledNames[i]);

        GroupsItemsControl.ItemsSource = groups;
        EmptyGroupsText.Visibility = Visibility.Collapsed;
        ExportGroupsButton.IsEnabled = groups.Count > 0;
        GroupSummaryText.Text = $"{groupCount} groups created from {studentNames.Count} students.";
    }

    private void OnExportGroupsPdfClick(object sender, RoutedEventArgs e)
    {
        if (groups.Count == 0)
        {
            AppMessageBox.Show(
                "Generate groups first before exporting to PDF.",
                "Nothing To Export",
                MessageBoxImage.Warning);
            return;
        }

        // The suggested file name is built from the cleaned class label and today's date.
        var dialog = new SaveFileDialog
        {
            Filter = "PDF Files (*.pdf)|*.pdf",
            FileName = $"{SanitizeFileName(ClassLabelText.Text)}_Groups_{DateTime.Now:yyyyMMdd}.pdf"
        };

        if (dialog.ShowDialog(this) != true)
            return;

        try
        {
            // FileShare.None makes the open fail if another app holds the file; that IOException
            // is reported as "file in use" below.
            using var fileStream = new FileStream(dialog.FileName, FileMode.Create, FileAccess.Write, FileShare.None);
            using var writer = new PdfWriter(fileStream);
            using var pdf = new PdfDocument(writer);
            using var document = new Document(pdf, PageSize.A4);
            document.SetMargins(34, 32, 34, 32);

            document.Add(new Paragraph("Group Maker")
                .SetFontSize(22)
                .SetFontColor(new DeviceRgb(23, 49, 56)));
            document.Add(new Paragraph(ClassLabelText.Text)
                .SetFontSize(13)
                .SetFontColor(new DeviceRgb(47, 115, 128))
                .SetMarginTop(2)
                .SetMarginBottom(0));
            document.Add(new Paragraph($"{GroupSummaryText.Text} Exported on {DateTime.Now:MMMM d, yyyy h:mm tt}.")
                .SetFontSize(10)
                .SetFontColor(new DeviceRgb(88, 114, 122))
                .SetMarginBottom(16));

            // Relative column widths, so the members column takes about three quarters of the page
            // width.
            var table = new Table(new float[] { 2.1f, 6.9f })
                .UseAllAvailableWidth();
            AddHeaderCell(table, "Group");
            AddHeaderCell(table, "Members");

            foreach (var group in groups)
            {
                // The group column shows the group name and its member count on two lines.
                AddGroupCell(table, $"{group.GroupName}\n{group.CountText}");
                AddMembersCell(table, group.Members);
            }

            document.Add(table);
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
                "The groups PDF file could not be created correctly. Please try exporting again.",
                "PDF Export Failed",
                MessageBoxImage.Error);
            return;
        }

        // Reached only when no exception occurred; the saved file's path is passed along with the
        // message.
        AppMessageBox.Show(
            "Generated groups exported to PDF successfully.",
            "PDF Exported",
            MessageBoxImage.Information,
            dialog.FileName);
    }

    /// <summary>
    /// Runs on every class change, so groups built from a previous class can never be exported
    /// under the new class label.
    /// </summary>
    private void ClearGroups()
    {
        groups = [];
        GroupsItemsControl.ItemsSource = null;
        EmptyGroupsText.Visibility = Visibility.Visible;
        ExportGroupsButton.IsEnabled = false;
        GroupSummaryText.Text = "No groups generated yet. Click Settings to create groups.";
    }

    private static void AddHeaderCell(Table table, string text)
    {
        // Header cells repeat at the top of each page if the table spans several pages.
        table.AddHeaderCell(new Cell()
            .Add(new Paragraph(text).SetFontColor(new DeviceRgb(245, 252, 253)))
            .SetBackgroundColor(new DeviceRgb(35, 140, 155))
            .SetPadding(9)
            .SetTextAlignment(TextAlignment.CENTER));
    }

    private static void AddGroupCell(Table table, string text)
    {
        table.AddCell(new Cell()
            .Add(new Paragraph(text).SetFontColor(new DeviceRgb(23, 49, 56)))
            .SetBackgroundColor(new DeviceRgb(233, 243, 245))
            .SetPadding(9)
            .SetTextAlignment(TextAlignment.CENTER)
            .SetVerticalAlignment(iText.Layout.Properties.VerticalAlignment.MIDDLE));
    }

    private static void AddMembersCell(Table table, IEnumerable<string> members)
    {
        var paragraph = new Paragraph()
            .SetFontSize(10)
            .SetFontColor(new DeviceRgb(23, 49, 56))
            .SetMargin(0);

        // Writes one numbered member per line, for example "1. Ana" then "2. Ben", with no
        // trailing line break.
        var memberList = members.ToList();
        for (var i = 0; i < memberList.Count; i++)
        {
            if (i > 0)
                paragraph.Add("\n");

            paragraph.Add($"{i + 1}. {memberList[i]}");
        }

        table.AddCell(new Cell()
            .Add(paragraph)
            .SetPadding(9)
            .SetTextAlignment(TextAlignment.LEFT));
    }

    private static string SanitizeFileName(string value)
    {
        var invalidCharacters = System.IO.Path.GetInvalidFileNameChars();
        // Removes characters that are invalid in file names, then turns spaces into underscores:
        // "Class 7/B" becomes "Class_7B". If nothing usable remains, "GroupMaker" is used instead.
        var sanitized = new string(value.Where(character => !invalidCharacters.Contains(character)).ToArray());

        return string.IsNullOrWhiteSpace(sanitized)
            ? "GroupMaker"
            : sanitized.Replace(' ', '_');
    }
}

/// <summary>
/// A named group whose members are held in an observable collection, so bound views see names as
/// they are added.
/// </summary>
public sealed class StudentGroup
{
    public StudentGroup(string groupName)
    {
        GroupName = groupName;
    }

    public string GroupName { get; }
    public ObservableCollection<string> Members { get; } = [];

    /// <summary>
    /// Uses the singular form only for exactly one member: 1 gives "1 student", while 0 or 3 give
    /// "0 students" or "3 students".
    /// </summary>
    public string CountText => Members.Count == 1 ? "1 student" : $"{Members.Count} students";
}
