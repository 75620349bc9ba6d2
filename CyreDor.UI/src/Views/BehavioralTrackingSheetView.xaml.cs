/*
 * Code-behind for a sheet of behavioral tracking records. It opens editable combo box drop-downs
 * and behavior suggestions as the user focuses, types or clicks, passes quick-action and rating
 * step buttons to the view model, and writes the view model's grouped records to a landscape A4
 * PDF table. A handler on the application's Deactivated event is attached on Loaded and detached
 * on Unloaded. A flag keeps it from being attached twice. When the app loses focus, the handler
 * unchecks both toggle buttons. Opening actions are queued on the dispatcher at Background
 * priority, so they run after the input work that is already pending.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using iText.Kernel.Colors;
using iText.Kernel.Font;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Layout;
using iText.Layout.Borders;
using iText.Layout.Element;
using CyreDor.Application.Services;
using CyreDor.Application.ViewModels;
using IOPath = System.IO.Path;
using PdfColor = iText.Kernel.Colors.Color;
using PdfDeviceRgb = iText.Kernel.Colors.DeviceRgb;
using TextAlignment = iText.Layout.Properties.TextAlignment;

namespace CyreDor.UI.Views
{
    public partial class BehavioralTrackingSheetView : UserControl
    {
        /// <summary>
        /// Records whether OnApplicationDeactivated is subscribed, so a repeated Loaded event does
        /// not add it twice and Unloaded removes only a handler that was actually added.
        /// </summary>
        private bool isApplicationDeactivateHandlerAttached;

        public BehavioralTrackingSheetView()
        {
            InitializeComponent();

            // The application-wide event is tied to Loaded and Unloaded rather than to the
            // constructor. Without the removal on Unloaded, the Application would keep this view
            // reachable after it leaves the visual tree.
            Loaded += OnBehavioralTrackingSheetLoaded;
            Unloaded += OnBehavioralTrackingSheetUnloaded;
        }

        private void OnBehavioralTrackingSheetLoaded(object sender, RoutedEventArgs e)
        {
            // With no current Application, the handler is simply not attached.
            if (!isApplicationDeactivateHandlerAttached &&
                System.Windows.Application.Current is not null)
            {
                System.Windows.Application.Current.Deactivated += OnApplicationDeactivated;
                isApplicationDeactivateHandlerAttached = true;
            }
        }

        private void OnBehavioralTrackingSheetUnloaded(object sender, RoutedEventArgs e)
        {
            if (isApplicationDeactivateHandlerAttached &&
                System.Windows.Application.Current is not null)
            {
                System.Windows.Application.Current.Deactivated -= OnApplicationDeactivated;
                isApplicationDeactivateHandlerAttached = false;
            }
        }

        /// <summary>
        /// When the application loses focus, both toggle buttons are reset to unchecked.
        /// </summary>
        private void OnApplicationDeactivated(object? sender, EventArgs e)
        {
            ObservedValuesButton.IsChecked = false;
            CloseQuickActionMenu();
        }

        private void BehaviorComboBox_GotKeyboardFocus(
            object sender,
            KeyboardFocusChangedEventArgs e)
        {
            if (sender is ComboBox comboBox)
            {
                OpenBehaviorDropDown(comboBox);
            }
        }

        private void BehaviorComboBoxEditableTextBox_KeyUp(object sender, KeyEventArgs e)
        {
            // Tab, Enter, Escape and the arrow keys are skipped so they keep their usual ComboBox
            // behavior. Any other key, such as a typed letter, reopens the list. The sender is the
            // text box inside the editable template, so the owning ComboBox is found by walking up
            // the visual tree.
            if (e.Key is Key.Tab or Key.Enter or Key.Escape or Key.Up or Key.Down ||
                sender is not DependencyObject dependencyObject)
            {
                return;
            }

            var ownerComboBox = FindAncestor<ComboBox>(dependencyObject);

            if (ownerComboBox is not null)
            {
                OpenBehaviorDropDown(ownerComboBox);
            }
        }

        private void BehaviorComboBoxEditableTextBox_PreviewMouseLeftButtonDown(
            object sender,
            MouseButtonEventArgs e)
        {
            if (sender is not DependencyObject dependencyObject)
            {
                return;
            }

            var ownerComboBox = FindAncestor<ComboBox>(dependencyObject);

            if (ownerComboBox is not null)
            {
                OpenBehaviorDropDown(ownerComboBox);
            }
        }

        private void BehaviorTextBox_GotKeyboardFocus(
            object sender,
            KeyboardFocusChangedEventArgs e)
        {
            OpenBehaviorSuggestions();
        }

        private void BehaviorTextBox_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key is not (Key.Tab or Key.Enter or Key.Escape or Key.Up or Key.Down))
            {
                OpenBehaviorSuggestions();
            }
        }

        private void BehaviorTextBox_PreviewMouseLeftButtonDown(
            object sender,
            MouseButtonEventArgs e)
        {
            // The first click on an unfocused box gives it focus and marks the event handled,
            // which stops the rest of the default mouse handling for that click. Later clicks pass
            // through. Suggestions open in both cases.
            if (sender is TextBox textBox && !textBox.IsKeyboardFocusWithin)
            {
                textBox.Focus();
                e.Handled = true;
            }

            OpenBehaviorSuggestions();
        }

        private void OpenBehaviorSuggestions()
        {
            // DataContext is read when the queued action runs, not when it is queued. Nothing
            // happens if it is not the expected view model.
            Dispatcher.BeginInvoke(new System.Action(() =>
            {
                if (DataContext is BehavioralTrackingSheetViewModel viewModel)
                {
                    viewModel.OpenBehaviorSuggestionsCommand.Execute(null);
                }
            }), DispatcherPriority.Background);
        }

        private void OnQuickActionItemClick(object sender, RoutedEventArgs e)
        {
            CloseQuickActionMenu();
        }

        /// <summary>
        /// The menu toggle is unchecked before the export, and so before the save dialog appears.
        /// </summary>
        private void OnQuickActionExportPdfClick(object sender, RoutedEventArgs e)
        {
            CloseQuickActionMenu();
            OnExportPdfClick(sender, e);
        }

        private void CloseQuickActionMenu()
        {
            BehavioralQuickActionButton.IsChecked = false;
        }

        private void OnObservedValuesRatingUpClick(object sender, RoutedEventArgs e)
        {
            // Marking the click handled stops it from bubbling on to parent elements.
            StepObservedValuesRating(sender, 1);
            e.Handled = true;
        }

        private void OnObservedValuesRatingDownClick(object sender, RoutedEventArgs e)
        {
            StepObservedValuesRating(sender, -1);
            e.Handled = true;
        }

        /// <summary>
        /// The rating number comes from the element's Tag, which may hold a string or an int.
        /// Convert.ToString followed by int.TryParse accepts either: a Tag of "3" or 3 steps rating
        /// 3 by the given offset. A missing or non-numeric Tag, or a different DataContext, makes
        /// the click a no-op.
        /// </summary>
        private void StepObservedValuesRating(object sender, int offset)
        {
            if (sender is not FrameworkElement element ||
                !int.TryParse(Convert.ToString(element.Tag), out var ratingNumber) ||
                DataContext is not BehavioralTrackingSheetViewModel viewModel)
            {
                return;
            }

            viewModel.StepObservedValuesRating(ratingNumber, offset);
        }

        private void OnExportPdfClick(object sender, RoutedEventArgs e)
        {
            if (DataContext is not BehavioralTrackingSheetViewModel viewModel)
            {
                return;
            }

            // An empty list is rejected before the save dialog opens, so the user is never asked
            // for a path that would hold an empty table.
            if (viewModel.GroupedRecords.Count == 0)
            {
                AppMessageBox.Show(
                    "There are no behavioral tracking records to export yet.",
                    "Nothing To Export",
                    MessageBoxImage.Warning);
                return;
            }

            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Export Behavioral Tracking Sheet",
                Filter = "PDF Files (*.pdf)|*.pdf",
                FileName =
                    $"Behavioral_Tracking_Sheet_{DateTime.Now:yyyy-MM-dd_HH-mm}.pdf",
                AddExtension = true,
                DefaultExt = ".pdf"
            };

            // ShowDialog returns bool?, and both null and false are treated as a cancel.
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                ExportBehavioralTrackingPdf(dialog.FileName, viewModel);
                // HelperText changes only after the export returns without throwing.
                viewModel.HelperText =
                    $"Exported behavioral tracking records to {dialog.FileName}.";

                AppMessageBox.Show(
                    "Behavioral Tracking Sheet exported to PDF successfully.",
                    "PDF Exported",
                    MessageBoxImage.Information,
                    dialog.FileName);
            }
            catch (IOException)
            {
                AppMessageBox.Show(
                    "The selected PDF file is open or cannot be replaced. Please close it, then try again.",
                    "PDF File In Use",
                    MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                AppMessageBox.Show(
                    $"Unable to export the behavioral tracking sheet to PDF: {ex.Message}",
                    "PDF Export Failed",
                    MessageBoxImage.Error);
            }
        }

        private static void ExportBehavioralTrackingPdf(
            string filePath,
            BehavioralTrackingSheetViewModel viewModel)
        {
            // FileMode.Create replaces any existing file. The using declarations dispose in
            // reverse order: the Document closes first and finishes the PDF, then the PdfDocument,
            // the writer and finally the stream.
            using var pdfStream = new FileStream(
                filePath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None);

            using var pdfWriter = new PdfWriter(pdfStream);
            using var pdfDocument = new PdfDocument(pdfWriter);
            // Rotating A4 gives a landscape page, which leaves room for the wide behavior column.
            using var document = new Document(pdfDocument, PageSize.A4.Rotate());

            var font = PdfFontFactory.CreateFont("Helvetica");
            var boldFont = PdfFontFactory.CreateFont("Helvetica-Bold");
            var borderColor = new PdfDeviceRgb(208, 225, 229);
            var border = new SolidBorder(borderColor, 0.75f);

            // Margins are in points, in the order top, right, bottom, left.
            document.SetMargins(34, 32, 34, 32);

            document.Add(new Paragraph(viewModel.PageTitle)
                .SetFont(boldFont)
                .SetFontSize(20)
                .SetFontColor(new PdfDeviceRgb(23, 49, 56))
                .SetMarginBottom(4));

            // The plural follows the count: 1 gives "1 learner record" and 3 gives "3 learner
            // records".
            document.Add(new Paragraph(
                    $"Exported {viewModel.GroupedRecords.Count} learner record{(viewModel.GroupedRecords.Count == 1 ? string.Empty : "s")} on {DateTime.Now:MMMM d, yyyy h:mm tt}")
                .SetFont(font)
                .SetFontSize(10)
                .SetFontColor(new PdfDeviceRgb(88, 114, 122))
                .SetMarginBottom(14));

            // The widths are relative and sum to 10.4. The behavior column gets about 4.9/10.4 ≈
            // 47% of the usable width and the learner name about 23%.
            var table = new Table(new float[] { 0.55f, 2.35f, 0.85f, 4.9f, 1.75f })
                .UseAllAvailableWidth();

            // The table repeats header cells at the top of every page it continues onto.
            AddPdfHeaderCell(table, "#", boldFont, border);
            AddPdfHeaderCell(table, "Learner Name", boldFont, border);
            AddPdfHeaderCell(table, "Frequency", boldFont, border);
            AddPdfHeaderCell(table, "Offensive / Alarming Behavior", boldFont, border);
            AddPdfHeaderCell(table, "Date", boldFont, border);

            // Each group adds exactly five cells, which fills one row per group in the order of
            // GroupedRecords.
            foreach (var group in viewModel.GroupedRecords)
            {
                AddPdfBodyCell(table, group.Number.ToString(), TextAlignment.CENTER, font, border);
                AddPdfBodyCell(table, group.StudentName, TextAlignment.LEFT, font, border);
                AddPdfBodyCell(table, group.Frequency.ToString(), TextAlignment.CENTER, font, border);
                AddPdfBodyCell(table, group.Behavior, TextAlignment.LEFT, font, border);
                AddPdfBodyCell(table, group.DateText, TextAlignment.LEFT, font, border);
            }

            document.Add(table);
        }

        private static void AddPdfHeaderCell(
            Table table,
            string text,
            PdfFont font,
            iText.Layout.Borders.Border border)
        {
            table.AddHeaderCell(new Cell()
                .Add(new Paragraph(text)
                    .SetFont(font)
                    .SetFontColor(new PdfDeviceRgb(23, 49, 56)))
                .SetBackgroundColor(new PdfDeviceRgb(227, 239, 241))
                .SetBorder(border)
                .SetPadding(8)
                .SetTextAlignment(TextAlignment.CENTER));
        }

        private static void AddPdfBodyCell(
            Table table,
            string text,
            TextAlignment alignment,
            PdfFont font,
            iText.Layout.Borders.Border border)
        {
            // A null value becomes an empty cell rather than reaching the Paragraph.
            table.AddCell(new Cell()
                .Add(new Paragraph(text ?? string.Empty)
                    .SetFont(font)
                    .SetFontColor(new PdfDeviceRgb(23, 49, 56)))
                .SetBorder(border)
                .SetPadding(7)
                .SetTextAlignment(alignment));
        }

        /// <summary>
        /// The conditions are checked when the queued action runs. A box that lost focus in the
        /// meantime, is not editable or has no items stays closed.
        /// </summary>
        private static void OpenBehaviorDropDown(ComboBox comboBox)
        {
            comboBox.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                if (comboBox.IsEditable &&
                    comboBox.IsKeyboardFocusWithin &&
                    comboBox.Items.Count > 0)
                {
                    comboBox.IsDropDownOpen = true;
                }
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// The walk starts at source itself and follows visual parents, returning the first match
        /// or null at the root. For a text box inside a ComboBox template, it returns that
        /// ComboBox.
        /// </summary>
        private static T? FindAncestor<T>(DependencyObject? source)
            where T : DependencyObject
        {
            while (source is not null)
            {
                if (source is T match)
                {
                    return match;
                }

                source = VisualTreeHelper.GetParent(source);
            }

            return null;
        }
    }
}
