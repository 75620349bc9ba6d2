/*
 * Turns a ClassRecordLackingSummaryData into a printable table inside SummaryExportSurface and
 * saves it as a PNG. The constructor stores the summary and builds the grid once: a title, a
 * context line and a legend, then two header rows and one row per student. Each student row has a
 * green or red cell per assessment column and a term-grade cell coloured by its descriptor, and
 * optional HPS label and term-grade colour legends follow. Row indices are computed by hand in
 * BuildSummaryGrid, so the order of AddRow/AddAutoRow calls must match where content is placed.
 * The export handler sizes ExportContainer to the table, renders it and then restores the
 * container's size.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CyreDor.Application.Services;

namespace CyreDor.UI.Views
{
    public partial class ClassRecordLackingSummaryWindow : Window
    {
        /// <summary>
        /// Fixed column widths in device-independent units. OnExportImageClick uses the same
        /// constants to work out the image width, so changing one changes both the screen layout
        /// and the export. For example, 10 assessment columns give 52 + 300 + 10×48 + 108 = 940.
        /// </summary>
        private const double NumberColumnWidth = 52;
        private const double NameColumnWidth = 300;
        private const double AssessmentColumnWidth = 48;
        private const double TermGradeColumnWidth = 108;
        /// <summary>
        /// Set once in the constructor and read by both BuildSummaryGrid and OnExportImageClick;
        /// never null after construction.
        /// </summary>
        private readonly ClassRecordLackingSummaryData summary;
        /// <summary>
        /// Static brushes are frozen by CreateFrozenBrush, so one read-only instance can be shared
        /// by every cell and every window.
        /// </summary>
        private static readonly Brush HeaderBrush = CreateFrozenBrush("#164E63");
        private static readonly Brush HeaderTextBrush = CreateFrozenBrush("#FFFFFF");
        private static readonly Brush BodyTextBrush = CreateFrozenBrush("#172A31");
        private static readonly Brush MutedTextBrush = CreateFrozenBrush("#58727A");
        /// <summary>
        /// Grid lines are white, so cell borders show as thin gaps between coloured cells rather
        /// than dark rules.
        /// </summary>
        private static readonly Brush GridLineBrush = CreateFrozenBrush("#FFFFFF");
        private static readonly Brush HeaderGridLineBrush = CreateFrozenBrush("#FFFFFF");
        private static readonly Brush AlternateRowBrush = CreateFrozenBrush("#F8FAFC");
        private static readonly Brush CompleteBrush = CreateFrozenBrush("#16A34A");
        private static readonly Brush MissingBrush = CreateFrozenBrush("#DC2626");
        /// <summary>
        /// Brushes chosen by GetDescriptorBrush from a descriptor colour name;
        /// DescriptorUnknownBrush is the fallback for any unrecognised name.
        /// </summary>
        private static readonly Brush DescriptorGreenBrush = CreateFrozenBrush("#15803D");
        private static readonly Brush DescriptorBlueBrush = CreateFrozenBrush("#2563EB");
        private static readonly Brush DescriptorRedBrush = CreateFrozenBrush("#DC2626");
        private static readonly Brush DescriptorOrangeBrush = CreateFrozenBrush("#EA580C");
        private static readonly Brush DescriptorGoldBrush = CreateFrozenBrush("#CA8A04");
        private static readonly Brush DescriptorTealBrush = CreateFrozenBrush("#0D9488");
        private static readonly Brush DescriptorPurpleBrush = CreateFrozenBrush("#7C3AED");
        private static readonly Brush DescriptorMagentaBrush = CreateFrozenBrush("#DB2777");
        private static readonly Brush DescriptorUnknownBrush = CreateFrozenBrush("#475569");

        public ClassRecordLackingSummaryWindow(ClassRecordLackingSummaryData summary)
        {
            // Rejecting null before InitializeComponent means BuildSummaryGrid and the DataContext
            // binding never see a null summary.
            this.summary = summary ?? throw new ArgumentNullException(nameof(summary));

            InitializeComponent();
            DataContext = summary;
            // Runs after InitializeComponent because SummaryExportSurface is a named XAML element
            // that is assigned there.
            BuildSummaryGrid();
        }

        private void BuildSummaryGrid()
        {
            // Clearing children and row and column definitions first lets the grid be rebuilt
            // without stacking a second copy on the first.
            SummaryExportSurface.Children.Clear();
            SummaryExportSurface.RowDefinitions.Clear();
            SummaryExportSurface.ColumnDefinitions.Clear();

            // Column layout: 0 is the number, 1 is the name, 2 through Columns.Count+1 are
            // assessments, and the last column is the term grade.
            SummaryExportSurface.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(NumberColumnWidth) });
            SummaryExportSurface.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(NameColumnWidth) });
            foreach (var _ in summary.Columns)
            {
                SummaryExportSurface.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(AssessmentColumnWidth) });
            }
            SummaryExportSurface.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(TermGradeColumnWidth) });

            // Rows 0–4 are fixed: title, context, legend, then the two header rows. Row 3 holds
            // component names and row 4 holds the assessment labels.
            AddRow(54);  // Title
            AddRow(32);  // Context
            AddRow(44);  // Legend
            AddRow(64);
            AddRow(36);

            // Student rows begin at row 5, one per student, in the order of summary.Students.
            foreach (var _ in summary.Students)
            {
                AddRow(36);
            }

            // Only components with index 0 or 1 get an HPS label legend line, ordered so index 0
            // comes first. For example, columns with component indices 0, 0, 1, 2 give two groups
            // and so two legend rows.
            var hpsLabelGroups = summary.Columns
                .Where(column => column.ComponentIndex is 0 or 1)
                .GroupBy(column => column.ComponentIndex)
                .OrderBy(group => group.Key)
                .ToList();
            // The first row after the student rows; with 30 students this is row 35.
            var legendHeaderRow = 5 + summary.Students.Count;
            var nextLegendRow = legendHeaderRow;
            if (hpsLabelGroups.Count > 0)
            {
                AddRow(36); // HPS label legend header
                for (var index = 0; index < hpsLabelGroups.Count; index++)
                {
                    AddAutoRow();
                }

                // Skips the HPS header plus one row per group. With two groups and 30 students the
                // colour legend header lands at row 35 + 3 = 38; with no groups it stays at row
                // 35.
                nextLegendRow += 1 + hpsLabelGroups.Count;
            }

            // Rows are appended in the same order that content is placed below: HPS legend rows
            // first, then the colour legend header and its auto-height content.
            if (summary.DescriptorRules.Count > 0)
            {
                AddRow(36); // Term grade color legend header
                AddAutoRow(); // Term grade color legend content
            }

            // Three extra columns besides the assessments: number, name and term grade.
            var totalColumns = summary.Columns.Count + 3;
            AddSpanningText("LACKING SUMMARY", row: 0, columnSpan: totalColumns, fontSize: 24, FontWeights.Black, BodyTextBrush);
            AddSpanningText(summary.ContextLabel, row: 1, columnSpan: totalColumns, fontSize: 13, FontWeights.SemiBold, MutedTextBrush);
            AddLegend(row: 2, columnSpan: totalColumns);

            AddHeaderCell("No.", row: 3, column: 0, rowSpan: 2);
            AddHeaderCell("LEARNERS' NAMES", row: 3, column: 1, rowSpan: 2);

            var componentStartColumn = 2;
            // Each component header starts where the previous one ended and spans as many columns
            // as the group holds, in order of first appearance. Three columns of one component and
            // two of the next give spans over columns 2–4 and 5–6.
            foreach (var componentGroup in summary.Columns
                         .Select((column, index) => new { column, index })
                         .GroupBy(item => item.column.ComponentIndex))
            {
                AddHeaderCell(
                    componentGroup.First().column.ComponentName,
                    row: 3,
                    column: componentStartColumn,
                    rowSpan: 1,
                    columnSpan: componentGroup.Count(),
                    fontSize: 10);
                componentStartColumn += componentGroup.Count();
            }

            // Spans both header rows in the last column, alongside No. and LEARNERS' NAMES, which
            // also span rows 3–4.
            AddHeaderCell("TERM GRADE", row: 3, column: totalColumns - 1, rowSpan: 2);
            for (var index = 0; index < summary.Columns.Count; index++)
            {
                AddHeaderCell(summary.Columns[index].Label, row: 4, column: 2 + index);
            }

            for (var rowIndex = 0; rowIndex < summary.Students.Count; rowIndex++)
            {
                var student = summary.Students[rowIndex];
                var row = 5 + rowIndex;
                // Even rows are white and odd rows light grey. Only the number and name cells use
                // this background; the assessment and term-grade cells are filled entirely with
                // their status colour.
                var rowBackground = rowIndex % 2 == 0 ? Brushes.White : AlternateRowBrush;

                AddBodyTextCell(student.Number.ToString(System.Globalization.CultureInfo.InvariantCulture), row, 0, TextAlignment.Center, rowBackground);
                AddBodyTextCell(student.Name, row, 1, TextAlignment.Left, rowBackground);

                for (var columnIndex = 0; columnIndex < summary.Columns.Count; columnIndex++)
                {
                    // ElementAtOrDefault yields false when CompletedCells is shorter than the
                    // column list, so a column with no entry shows as Missing.
                    var isCompleted = student.CompletedCells.ElementAtOrDefault(columnIndex);
                    AddColorCell(
                        row,
                        2 + columnIndex,
                        isCompleted ? CompleteBrush : MissingBrush,
                        isCompleted ? "Complete" : "Missing");
                }

                // The term-grade cell carries no text; its colour comes from the student's
                // descriptor colour name, and the tooltip repeats that name.
                AddColorCell(
                    row,
                    totalColumns - 1,
                    GetDescriptorBrush(student.TermGradeDescriptorColor),
                    $"Term grade descriptor: {student.TermGradeDescriptorColor}");
            }

            // The header sits at legendHeaderRow and each group takes the row after it, which
            // matches the auto rows added earlier.
            if (hpsLabelGroups.Count > 0)
            {
                AddHpsLabelLegendHeader(row: legendHeaderRow, columnSpan: totalColumns);
                for (var legendIndex = 0; legendIndex < hpsLabelGroups.Count; legendIndex++)
                {
                    AddHpsLabelLegendRow(hpsLabelGroups[legendIndex], row: legendHeaderRow + 1 + legendIndex, columnSpan: totalColumns);
                }
            }

            if (summary.DescriptorRules.Count > 0)
            {
                AddLegendHeader("TERM GRADE COLOR LEGEND", row: nextLegendRow, columnSpan: totalColumns);
                AddTermGradeColorLegend(row: nextLegendRow + 1, columnSpan: totalColumns);
            }
        }

        /// <summary>
        /// Separate name for the HPS legend title; it uses the same styling as every other legend
        /// header.
        /// </summary>
        private void AddHpsLabelLegendHeader(int row, int columnSpan)
        {
            AddLegendHeader("HPS LABEL LEGEND", row, columnSpan);
        }

        /// <summary>
        /// A header-styled band that spans the full table width from column 0.
        /// </summary>
        private void AddLegendHeader(string text, int row, int columnSpan)
        {
            var header = CreateCellBorder(HeaderBrush, HeaderGridLineBrush);
            header.Child = new TextBlock
            {
                Text = text,
                Margin = new Thickness(8, 3, 8, 3),
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Foreground = HeaderTextBrush,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center
            };
            PlaceCell(header, row, column: 0, rowSpan: 1, columnSpan);
        }

        /// <summary>
        /// Puts one swatch per descriptor rule, labelled "Name (min-max)", in a WrapPanel. The
        /// items wrap onto more lines when the table is narrow, and the auto-height row grows with
        /// them.
        /// </summary>
        private void AddTermGradeColorLegend(int row, int columnSpan)
        {
            var wrapPanel = new WrapPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            foreach (var rule in summary.DescriptorRules)
            {
                wrapPanel.Children.Add(CreateLegendItem(GetDescriptorBrush(rule.Color), $"{rule.DescriptorName} ({rule.MinGrade}-{rule.MaxGrade})"));
            }

            var border = CreateCellBorder(AlternateRowBrush);
            border.Padding = new Thickness(12, 10, 12, 10);
            // Reuses AssessmentColumnWidth (48) as a minimum height, so a single line of legend
            // items still gets a band of that height.
            border.MinHeight = AssessmentColumnWidth;
            border.Child = wrapPanel;
            PlaceCell(border, row, column: 0, rowSpan: 1, columnSpan);
        }

        /// <summary>
        /// Builds one line such as "Written Works:  WW1 - Quiz     WW2 - No custom label" for a
        /// component group. The text wraps inside its auto-height row.
        /// </summary>
        private void AddHpsLabelLegendRow(IGrouping<int, ClassRecordLackingSummaryColumn> componentGroup, int row, int columnSpan)
        {
            var columns = componentGroup.ToList();
            var labels = string.Join("     ", columns.Select(column => $"{column.Label} - {NormalizeHpsLabel(column.HpsLabel)}"));
            var border = CreateCellBorder(AlternateRowBrush);
            border.Padding = new Thickness(12, 9, 12, 9);
            border.MinHeight = 44;
            border.Child = new TextBlock
            {
                Text = $"{columns[0].ComponentName}:  {labels}",
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = BodyTextBrush,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 18,
                VerticalAlignment = VerticalAlignment.Center
            };
            PlaceCell(border, row, column: 0, rowSpan: 1, columnSpan);
        }

        /// <summary>
        /// A blank label, or the placeholder text "Edit Label in Quick Actions" (matched after
        /// trimming and ignoring case), shows as "No custom label"; any other label is shown
        /// trimmed.
        /// </summary>
        private static string NormalizeHpsLabel(string label)
        {
            return string.IsNullOrWhiteSpace(label) || string.Equals(label.Trim(), "Edit Label in Quick Actions", StringComparison.OrdinalIgnoreCase)
                ? "No custom label"
                : label.Trim();
        }

        /// <summary>
        /// The status legend goes directly into row 2 without a cell border, centred across all
        /// columns.
        /// </summary>
        private void AddLegend(int row, int columnSpan)
        {
            var legend = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            legend.Children.Add(CreateLegendItem(CompleteBrush, "Complete"));
            legend.Children.Add(CreateLegendItem(MissingBrush, "Missing"));
            // Blue stands in as the sample swatch for the term-grade cells, since those use
            // several descriptor colours.
            legend.Children.Add(CreateLegendItem(DescriptorBlueBrush, "Term Grade: descriptor color"));

            Grid.SetRow(legend, row);
            Grid.SetColumn(legend, 0);
            Grid.SetColumnSpan(legend, columnSpan);
            SummaryExportSurface.Children.Add(legend);
        }

        /// <summary>
        /// An 18×18 rounded swatch followed by its label; used by both the status legend and the
        /// term-grade colour legend.
        /// </summary>
        private static FrameworkElement CreateLegendItem(Brush fill, string label)
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(10, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            panel.Children.Add(new Border
            {
                Width = 18,
                Height = 18,
                Margin = new Thickness(0, 0, 7, 0),
                Background = fill,
                BorderBrush = GridLineBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(2)
            });
            panel.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = BodyTextBrush,
                VerticalAlignment = VerticalAlignment.Center
            });
            return panel;
        }

        private void AddSpanningText(string text, int row, int columnSpan, double fontSize, FontWeight fontWeight, Brush foreground)
        {
            var textBlock = new TextBlock
            {
                Text = text,
                FontSize = fontSize,
                FontWeight = fontWeight,
                Foreground = foreground,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center
            };
            Grid.SetRow(textBlock, row);
            Grid.SetColumn(textBlock, 0);
            Grid.SetColumnSpan(textBlock, columnSpan);
            SummaryExportSurface.Children.Add(textBlock);
        }

        /// <summary>
        /// By default a header fills one cell. Text wraps so long component names fit within narrow
        /// spans.
        /// </summary>
        private void AddHeaderCell(string text, int row, int column, int rowSpan = 1, int columnSpan = 1, double fontSize = 11)
        {
            var border = CreateCellBorder(HeaderBrush, HeaderGridLineBrush);
            border.Child = new TextBlock
            {
                Text = text,
                Margin = new Thickness(5, 2, 5, 2),
                FontSize = fontSize,
                FontWeight = FontWeights.Bold,
                Foreground = HeaderTextBrush,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            PlaceCell(border, row, column, rowSpan, columnSpan);
        }

        /// <summary>
        /// Column 1 (names) is upper-cased and semi-bold, with null treated as empty. Other columns
        /// show their text as given. Text cut off by the fixed column width ends in an ellipsis.
        /// </summary>
        private void AddBodyTextCell(string text, int row, int column, TextAlignment alignment, Brush background)
        {
            var border = CreateCellBorder(background);
            border.Child = new TextBlock
            {
                Text = column == 1 ? (text ?? string.Empty).ToUpperInvariant() : text,
                Margin = new Thickness(alignment == TextAlignment.Left ? 10 : 4, 2, 4, 2),
                FontSize = 11,
                FontWeight = column == 1 ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = BodyTextBrush,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = alignment,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            PlaceCell(border, row, column);
        }

        /// <summary>
        /// A colour-only cell with no child; the tooltip is the only text, and it shows on screen
        /// but not in the exported image.
        /// </summary>
        private void AddColorCell(int row, int column, Brush background, string toolTip)
        {
            var border = CreateCellBorder(background);
            border.ToolTip = toolTip;
            PlaceCell(border, row, column);
        }

        /// <summary>
        /// With no border brush given, the white grid line at 0.75 thickness is used.
        /// </summary>
        private static Border CreateCellBorder(Brush background, Brush borderBrush = null)
        {
            return new Border
            {
                Background = background,
                BorderBrush = borderBrush ?? GridLineBrush,
                BorderThickness = new Thickness(0.75)
            };
        }

        /// <summary>
        /// Sets all four Grid attached properties before adding the element, so spans default to a
        /// single cell.
        /// </summary>
        private void PlaceCell(FrameworkElement element, int row, int column, int rowSpan = 1, int columnSpan = 1)
        {
            Grid.SetRow(element, row);
            Grid.SetColumn(element, column);
            Grid.SetRowSpan(element, rowSpan);
            Grid.SetColumnSpan(element, columnSpan);
            SummaryExportSurface.Children.Add(element);
        }

        private void AddRow(double height)
        {
            SummaryExportSurface.RowDefinitions.Add(new RowDefinition { Height = new GridLength(height) });
        }

        private void AddAutoRow()
        {
            SummaryExportSurface.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }

        /// <summary>
        /// Matches the colour name after trimming and upper-casing, so " green " selects the green
        /// brush. Null, empty or any other name falls back to the slate unknown brush.
        /// </summary>
        private static Brush GetDescriptorBrush(string color)
        {
            return (color ?? string.Empty).Trim().ToUpperInvariant() switch
            {
                "GREEN" => DescriptorGreenBrush,
                "RED" => DescriptorRedBrush,
                "BLUE" => DescriptorBlueBrush,
                "ORANGE" => DescriptorOrangeBrush,
                "GOLD" => DescriptorGoldBrush,
                "TEAL" => DescriptorTealBrush,
                "PURPLE" => DescriptorPurpleBrush,
                "MAGENTA" => DescriptorMagentaBrush,
                _ => DescriptorUnknownBrush
            };
        }

        private void OnExportImageClick(object sender, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog
            {
                Title = "Export Lacking Summary",
                Filter = "PNG image (*.png)|*.png",
                DefaultExt = ".png",
                AddExtension = true,
                FileName = $"Lacking_Summary_{SanitizeFileName(summary.ContextLabel)}.png"
            };

            // ShowDialog returns a nullable bool; cancelling or closing the dialog gives anything
            // other than true and ends the export.
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            // Saved so the finally block can put the container back to its on-screen size after it
            // has been resized for rendering.
            var previousWidth = ExportContainer.Width;
            var previousHeight = ExportContainer.Height;
            var exportCompleted = false;

            try
            {
                // The width is computed from the column constants, not measured. Measuring with
                // unlimited height then gives the grid's full natural height, including wrapped
                // legend rows.
                var gridWidth = NumberColumnWidth + NameColumnWidth + (summary.Columns.Count * AssessmentColumnWidth) + TermGradeColumnWidth;
                SummaryExportSurface.Measure(new Size(gridWidth, double.PositiveInfinity));
                var exportWidth = gridWidth + ExportContainer.Padding.Left + ExportContainer.Padding.Right;
                var exportHeight = SummaryExportSurface.DesiredSize.Height + ExportContainer.Padding.Top + ExportContainer.Padding.Bottom;
                ExportContainer.Width = exportWidth;
                ExportContainer.Height = exportHeight;
                // An explicit measure, arrange and update lays the container out at the full
                // export size even if the window shows less, so the render captures the whole
                // table.
                ExportContainer.Measure(new Size(exportWidth, exportHeight));
                ExportContainer.Arrange(new Rect(0, 0, exportWidth, exportHeight));
                ExportContainer.UpdateLayout();

                // At 96 DPI one pixel equals one device-independent unit. Rounding up keeps a
                // fractional edge from being clipped; for example, a width of 940.5 becomes 941
                // pixels.
                var bitmap = new RenderTargetBitmap(
                    (int)Math.Ceiling(exportWidth),
                    (int)Math.Ceiling(exportHeight),
                    96,
                    96,
                    PixelFormats.Pbgra32);
                bitmap.Render(ExportContainer);

                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                // File.Create overwrites an existing file at the chosen path, and the using block
                // closes the stream before the success message is shown.
                using (var stream = File.Create(dialog.FileName))
                {
                    encoder.Save(stream);
                }

                // Set only after the PNG is fully written, so the success message never follows a
                // failed save.
                exportCompleted = true;
            }
            catch (Exception exception)
            {
                // Any failure in layout, rendering or writing ends up here and shows the
                // exception's message; the finally block still restores the container.
                AppMessageBox.Show(
                    $"The Lacking Summary image could not be exported. {exception.Message}",
                    "Image Export Failed",
                    MessageBoxImage.Error);
            }
            finally
            {
                // Restoring the saved width and height and invalidating measure returns the
                // container to its normal layout after the temporary resize.
                ExportContainer.Width = previousWidth;
                ExportContainer.Height = previousHeight;
                ExportContainer.InvalidateMeasure();
            }

            // Checked after finally, so the success message appears only once the container is
            // back to its on-screen size.
            if (exportCompleted)
            {
                AppMessageBox.Show(
                    "Lacking Summary exported as an image successfully.",
                    "Image Exported",
                    MessageBoxImage.Information,
                    dialog.FileName);
            }
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Replaces each character that is not allowed in a file name with '_' and trims the
        /// result, so "Grade 7/Math" becomes "Grade 7_Math". A null or blank result falls back to
        /// "Class_Record".
        /// </summary>
        private static string SanitizeFileName(string value)
        {
            var invalidCharacters = Path.GetInvalidFileNameChars();
            var sanitized = new string((value ?? string.Empty)
                .Select(character => invalidCharacters.Contains(character) ? '_' : character)
                .ToArray())
                .Trim();
            return string.IsNullOrWhiteSpace(sanitized) ? "Class_Record" : sanitized;
        }

        /// <summary>
        /// Parses the hex colour string and freezes the brush, making it read-only so the static
        /// instances can be shared safely.
        /// </summary>
        private static Brush CreateFrozenBrush(string hex)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            return brush;
        }
    }
}
