/*
 * Export builds an in-memory WPF visual tree of a title, a learner count and, for each group of
 * subjects, a heading, a color legend and a learner-by-subject matrix, then lays it out, renders
 * it to a bitmap and saves it as a PNG at the given path. Learners and subjects come from the view
 * models, and each matrix cell is colored by mapping the view model's descriptor color name for
 * that grade to one of the frozen static brushes. The tree is measured twice, first to find its
 * natural height and then at the final height, before it is arranged and rendered. Grade cells
 * carry only color, not text.
 */
using CyreDor.Application.ViewModels;
using CyreDor.Core.Models;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CyreDor.UI.Views;

/// <summary>
/// Renders the advisory learner x subject matrix into a high-resolution PNG.
/// </summary>
internal static class AdvisoryGradeListImageExporter
{
    /// <summary>
    /// Upper bound on subjects per group; the real group size is evened out by the calculation in
    /// Export.
    /// </summary>
    private const int MaximumSubjectsPerGroup = 10;
    private const double SurfaceWidth = 1240;
    /// <summary>
    /// The card is never shorter than this, but grows past it when the content is taller.
    /// </summary>
    private const double MinimumSurfaceHeight = 1754;
    /// <summary>
    /// Applied on every side of the card, which is why the surface width subtracts it twice (1240 -
    /// 88 = 1152).
    /// </summary>
    private const double SurfacePadding = 44;
    private const double NameColumnWidth = 400;
    /// <summary>
    /// Minimum height for learner rows and grade cells; rows grow when a long name wraps.
    /// </summary>
    private const double LearnerRowHeight = 28;

    public static void Export(string path, MainViewModel viewModel, QuarterViewModel activeTerm)
    {
        // A final-quarter selection is rejected before any work, so only a single term can be
        // exported.
        if (activeTerm.IsFinalQuarter)
        {
            throw new ArgumentException("Select a term before exporting.", nameof(activeTerm));
        }

        var subjects = activeTerm.GetClassRankingReportSubjects();
        // Learners with blank names are dropped. Sorting by IsFemale puts false before true, and
        // each part is alphabetized case-insensitively using the current culture.
        var learners = viewModel.Students
            .Where(student => !string.IsNullOrWhiteSpace(student.Name))
            .OrderBy(student => student.IsFemale)
            .ThenBy(student => student.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        // Both lists must be non-empty; this also keeps groupCount above zero, so the division
        // below cannot fail.
        if (subjects.Count == 0 || learners.Count == 0)
        {
            throw new InvalidOperationException("The advisory class has no learners or subjects to export.");
        }

        var surface = new StackPanel
        {
            Width = SurfaceWidth - (SurfacePadding * 2)
        };

        surface.Children.Add(new TextBlock
        {
            Text = viewModel.PageSubtitle,
            FontFamily = App.InterFontFamily,
            FontSize = 36,
            FontWeight = FontWeights.Bold,
            Foreground = Ink,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 4)
        });
        surface.Children.Add(new TextBlock
        {
            Text = $"Advisory Class  |  {learners.Count} learners",
            FontFamily = App.InterFontFamily,
            FontSize = 17,
            Foreground = Muted,
            Margin = new Thickness(0, 0, 0, 14)
        });

        // Balanced grouping: with 23 subjects, groupCount = (23 + 9) / 10 = 3 and subjectsPerSheet
        // = (23 + 2) / 3 = 8, giving groups of 8, 8 and 7 instead of 10, 10 and 3.
        var groupCount = (subjects.Count + MaximumSubjectsPerGroup - 1) / MaximumSubjectsPerGroup;
        var subjectsPerSheet = (subjects.Count + groupCount - 1) / groupCount;

        for (var offset = 0; offset < subjects.Count; offset += subjectsPerSheet)
        {
            var sheetSubjects = subjects.Skip(offset).Take(subjectsPerSheet).ToList();
            // The range is one-based, for example "Subjects 9-16 of 23", and the last group may be
            // shorter.
            surface.Children.Add(new TextBlock
            {
                Text = $"{viewModel.ActiveQuarterLabel}  |  Subjects {offset + 1}-{offset + sheetSubjects.Count} of {subjects.Count}",
                FontFamily = App.InterFontFamily,
                FontSize = 19,
                FontWeight = FontWeights.Bold,
                Foreground = Ink,
                Margin = new Thickness(0, 0, 0, 12)
            });
            // A new legend is built for every group, because one WPF element cannot be added to
            // more than one parent.
            surface.Children.Add(CreateLegend(viewModel));
            surface.Children.Add(CreateMatrix(viewModel, activeTerm, sheetSubjects, learners));
        }

        var card = new Border
        {
            Width = SurfaceWidth,
            MinHeight = MinimumSurfaceHeight,
            Background = Brushes.White,
            Padding = new Thickness(SurfacePadding),
            Child = surface,
            SnapsToDevicePixels = true,
            UseLayoutRounding = true
        };

        // Measuring with infinite height yields the content's natural height. The height is then
        // fixed to at least the minimum, and the card is measured and arranged again, so the tree
        // is laid out without being shown in a window.
        card.Measure(new Size(SurfaceWidth, double.PositiveInfinity));
        var surfaceHeight = Math.Max(MinimumSurfaceHeight, Math.Ceiling(card.DesiredSize.Height));
        card.Height = surfaceHeight;
        card.Measure(new Size(SurfaceWidth, surfaceHeight));
        card.Arrange(new Rect(0, 0, SurfaceWidth, surfaceHeight));
        card.UpdateLayout();

        // The scale is normally 2 but is capped so the pixel height stays at or below 16384. For
        // example, a height of 10000 gives a scale of 1.6384, a 2032 x 16384 bitmap and about 157
        // dpi. Raising the DPI together with the scale lets the 1240-unit layout fill the larger
        // bitmap.
        var renderScale = Math.Min(2, 16384 / surfaceHeight);
        var bitmap = new RenderTargetBitmap(
            (int)Math.Ceiling(SurfaceWidth * renderScale),
            (int)Math.Ceiling(surfaceHeight * renderScale),
            96 * renderScale,
            96 * renderScale,
            PixelFormats.Pbgra32);
        bitmap.Render(card);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        // FileMode.Create replaces an existing file, and the stream is disposed when the method
        // returns.
        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        encoder.Save(stream);
    }

    /// <summary>
    /// Only rules that have both a minimum and a maximum grade appear. Each becomes an equal-width
    /// column, with "No Grade" always last.
    /// </summary>
    private static Grid CreateLegend(MainViewModel viewModel)
    {
        var descriptors = viewModel.ClassRecordDescriptorRules
            .Where(rule => !string.IsNullOrWhiteSpace(rule.MinGrade) && !string.IsNullOrWhiteSpace(rule.MaxGrade))
            .ToList();
        var legend = new Grid
        {
            Height = 42,
            Margin = new Thickness(0, 0, 0, 12)
        };

        foreach (var descriptor in descriptors)
        {
            AddLegendItem(legend, $"{descriptor.MinGrade}-{descriptor.MaxGrade}", GetGradeBrush(descriptor.TextColor));
        }

        AddLegendItem(legend, "No Grade", NoGrade);
        return legend;
    }

    private static void AddLegendItem(Grid legend, string label, Brush color)
    {
        // The index is read before the definition is added, so it points at the new column.
        var column = legend.ColumnDefinitions.Count;
        legend.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var item = new Border
        {
            Background = color,
            BorderBrush = Brushes.White,
            BorderThickness = new Thickness(0.5),
            Child = new TextBlock
            {
                Text = label,
                FontFamily = App.InterFontFamily,
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            }
        };
        Grid.SetColumn(item, column);
        legend.Children.Add(item);
    }

    /// <summary>
    /// Column 0 has a fixed width for names, and every subject gets an equal share of the rest. Row
    /// 0 is the header, and each learner takes the next row. A subject's ColumnIndex identifies its
    /// grade data in the term and is separate from its grid column, which is its position plus one.
    /// </summary>
    private static Grid CreateMatrix(
        MainViewModel viewModel,
        QuarterViewModel activeTerm,
        IReadOnlyList<(int ColumnIndex, string Label)> subjects,
        IReadOnlyList<Student> learners)
    {
        var matrix = new Grid
        {
            Margin = new Thickness(0, 0, 0, 28)
        };

        matrix.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(NameColumnWidth) });
        foreach (var subject in subjects)
        {
            matrix.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }

        matrix.RowDefinitions.Add(new RowDefinition { Height = new GridLength(84) });
        AddHeaderCell(matrix, 0, "Learner");
        for (var index = 0; index < subjects.Count; index++)
        {
            AddHeaderCell(matrix, index + 1, subjects[index].Label);
        }

        for (var rowIndex = 0; rowIndex < learners.Count; rowIndex++)
        {
            var learner = learners[rowIndex];
            // Offset by one for the header row, and also used as the learner's displayed number.
            var row = rowIndex + 1;
            matrix.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto, MinHeight = LearnerRowHeight });

            var nameCell = new Border
            {
                Background = Brushes.White,
                BorderBrush = Brushes.Black,
                BorderThickness = new Thickness(0.5),
                Padding = new Thickness(6, 2, 6, 2),
                Child = new TextBlock
                {
                    Text = $"{row}. {learner.Name.Trim().ToUpperInvariant()}",
                    FontFamily = App.InterFontFamily,
                    FontSize = 14,
                    Foreground = Ink,
                    TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                }
            };
            Grid.SetRow(nameCell, row);
            matrix.Children.Add(nameCell);

            for (var columnIndex = 0; columnIndex < subjects.Count; columnIndex++)
            {
                // A null grade is shown in the NoGrade color. Otherwise, the view model resolves
                // the grade to a descriptor color name, which is then mapped to a brush.
                var average = activeTerm.GetClassRankingTermGrade(learner, subjects[columnIndex].ColumnIndex);
                var background = average is not null
                    ? GetGradeBrush(viewModel.ResolveClassRecordDescriptorColor(average))
                    : NoGrade;

                var cell = new Border
                {
                    Background = background,
                    BorderBrush = Brushes.White,
                    BorderThickness = new Thickness(0.5),
                    MinHeight = LearnerRowHeight
                };
                Grid.SetRow(cell, row);
                Grid.SetColumn(cell, columnIndex + 1);
                matrix.Children.Add(cell);
            }
        }

        return matrix;
    }

    private static void AddHeaderCell(Grid matrix, int column, string label)
    {
        var header = new Border
        {
            Background = HeaderBackground,
            BorderBrush = HeaderLine,
            BorderThickness = new Thickness(0.5),
            Padding = new Thickness(4),
            Child = new TextBlock
            {
                Text = label,
                FontFamily = App.InterFontFamily,
                FontSize = column == 0 ? 16 : 10.5,
                FontWeight = FontWeights.Bold,
                Foreground = Ink,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            }
        };
        Grid.SetColumn(header, column);
        matrix.Children.Add(header);
    }

    /// <summary>
    /// Matching ignores case and surrounding spaces, so " gold " selects Gold. A null or
    /// unrecognized name falls back to Blue.
    /// </summary>
    private static Brush GetGradeBrush(string? color) =>
        color?.Trim().ToUpperInvariant() switch
        {
            "GREEN" => Green,
            "ORANGE" => Orange,
            "GOLD" => Gold,
            "TEAL" => Teal,
            "PURPLE" => Purple,
            "MAGENTA" => Magenta,
            "RED" => Red,
            _ => Blue
        };

    private static Brush CreateBrush(byte red, byte green, byte blue)
    {
        var brush = new SolidColorBrush(Color.FromRgb(red, green, blue));
        // Freezing makes the brush immutable, so the static instances can be shared by every
        // export.
        brush.Freeze();
        return brush;
    }

    private static readonly Brush Ink = CreateBrush(23, 49, 56);
    private static readonly Brush Muted = CreateBrush(88, 114, 122);
    private static readonly Brush HeaderBackground = CreateBrush(233, 243, 245);
    private static readonly Brush HeaderLine = CreateBrush(173, 192, 197);
    private static readonly Brush NoGrade = CreateBrush(55, 65, 81);
    private static readonly Brush Red = CreateBrush(220, 38, 38);
    private static readonly Brush Gold = CreateBrush(202, 138, 4);
    private static readonly Brush Purple = CreateBrush(124, 58, 237);
    private static readonly Brush Blue = CreateBrush(37, 99, 235);
    private static readonly Brush Green = CreateBrush(21, 128, 61);
    private static readonly Brush Orange = CreateBrush(234, 88, 12);
    private static readonly Brush Teal = CreateBrush(13, 148, 136);
    private static readonly Brush Magenta = CreateBrush(219, 39, 119);
}
