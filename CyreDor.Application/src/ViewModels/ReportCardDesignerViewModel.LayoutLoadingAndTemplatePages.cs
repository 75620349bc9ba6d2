/*
 * Draws the fixed report card template tables, and loads saved or supplied designer layouts into
 * the view model's template, page and field state. Text and cells go through shared drawing
 * helpers that work on absolute page coordinates. LoadLayout reads the layout file at startup and
 * falls back to defaults on any failure. ApplyTemplateLayoutAsync applies an in-memory layout,
 * including an embedded base64 design, and lets its exceptions reach the caller. Both keep
 * isApplyingLayout set while they assign properties, and both resolve which image backs each page
 * before the fields are rebuilt. Page navigation, export lookups and file storage use the same
 * page-image list, the PDF rendering path and timestamped file names under LocalApplicationData.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CyreDor.Application.Services;
using Microsoft.Win32;

namespace CyreDor.Application.ViewModels;

public sealed partial class ReportCardDesignerViewModel : ObservableObject
{
    /// <summary>
    /// Draws the values table from absolute page coordinates: a 388-wide body that starts at x 1120
    /// and runs 720 high from y 380, with a title bar above it and a two-level header.
    /// </summary>
    private static void DrawObservedValuesTable(
        DrawingContext context,
        Pen borderPen,
        Pen lightBorderPen,
        Brush headerFill,
        Brush bodyFill,
        Brush titleFill,
        Brush text,
        Brush muted)
    {
        const double tableWidth = 388;
        DrawTemplateTitleBar(context, "REPORT ON LEARNER'S OBSERVED VALUES", new Rect(1164, 352, 305, 30), titleFill);
        context.DrawRectangle(bodyFill, borderPen, new Rect(1120, 380, tableWidth, 720));
        DrawTemplateCell(context, new Rect(1120, 380, 130, 76), headerFill, borderPen);
        DrawTemplateCell(context, new Rect(1250, 380, 150, 76), headerFill, borderPen);
        // The "Term" header spans only the top 38 of the 76-high header, so the three term cells
        // can sit under it in the lower half.
        DrawTemplateCell(context, new Rect(1400, 380, 108, 38), headerFill, borderPen);
        DrawTemplateText(context, "Core Values", new Rect(1125, 380, 120, 76), 15, text, FontWeights.Black, TextAlignment.Center);
        DrawTemplateText(context, "Behavior Statements", new Rect(1255, 380, 140, 76), 15, text, FontWeights.Black, TextAlignment.Center);
        DrawTemplateText(context, "Term", new Rect(1400, 380, 108, 38), 15, text, FontWeights.Black, TextAlignment.Center);
        for (int term = 0; term < 3; term++)
        {
            // Each term column is 36 wide, so the three cells start at x 1400, 1436 and 1472 and
            // end at 1508, the table's right edge.
            Rect cell = new(1400 + term * 36, 418, 36, 38);
            DrawTemplateCell(context, cell, Brushes.Transparent, borderPen);
            DrawTemplateText(context, $"{term + 1}", cell, 14, text, FontWeights.Black, TextAlignment.Center);
        }

        var rows = new (string Value, string Description)[]
        {
            ("1. Maka-Diyos", "Expresses belief in spiritual principles and shows respect for others"),
            ("2. Makatao", "Shows honesty, fairness, and respect for social and cultural differences"),
            ("3. Maka-\nKalikasan", "Cares for the environment and uses resources responsibly"),
            ("4. Maka-\nbansa", "Demonstrates pride in being Filipino and fulfills learner responsibilities"),
            ("", "Practices discipline, cooperation, and accountability"),
            ("", "Shows commitment to learning and community participation"),
            ("", "Observes school rules and contributes to a peaceful class")
        };

        // The body rows start where the 76-high header ends (380 + 76 = 456). Seven rows of 92
        // reach 456 + 644 = 1100, which is the bottom of the 720-high body rectangle.
        const double observedFirstRowTop = 456;
        const double bodyRowHeight = 92;
        for (int index = 0; index < rows.Length; index++)
        {
            double y = observedFirstRowTop + index * bodyRowHeight;
            context.DrawRectangle(Brushes.Transparent, lightBorderPen, new Rect(1120, y, tableWidth, bodyRowHeight));
            context.DrawLine(lightBorderPen, new Point(1250, y), new Point(1250, y + bodyRowHeight));
            context.DrawLine(lightBorderPen, new Point(1400, y), new Point(1400, y + bodyRowHeight));
            // These two lines at 1436 and 1472 continue the term column boundaries from the header
            // down through each body row.
            context.DrawLine(lightBorderPen, new Point(1436, y), new Point(1436, y + bodyRowHeight));
            context.DrawLine(lightBorderPen, new Point(1472, y), new Point(1472, y + bodyRowHeight));
            // A value label may contain '\n' to break across two lines inside the 118-wide cell.
            // Rows with an empty label only add a description.
            DrawTemplateText(context, rows[index].Value, new Rect(1126, y + 5, 118, bodyRowHeight - 10), 14, text, FontWeights.SemiBold, TextAlignment.Center);
            DrawTemplateText(context, rows[index].Description, new Rect(1258, y + 6, 134, bodyRowHeight - 12), 11, muted, alignment: TextAlignment.Left);
        }
    }

    /// <summary>
    /// Draws the five-row attendance grid: a label column of about 200 followed by twelve equal
    /// columns that fill the 1190 units from x 310 to the table's right edge at 1500.
    /// </summary>
    private static void DrawAttendanceTable(
        DrawingContext context,
        Pen borderPen,
        Pen lightBorderPen,
        Brush headerFill,
        Brush bodyFill,
        Brush titleFill,
        Brush text)
    {
        const double tableWidth = 1400;
        // 1190 / 12 is about 99.17. The twelfth divider lands at 310 + 11 × 99.17 ≈ 1401, and the
        // last column ends at 1500.
        const double columnWidth = 1190d / 12d;
        const double rowHeight = 44;

        DrawTemplateTitleBar(context, "ATTENDANCE", new Rect(645, 1148, 310, 30), titleFill);
        // The body height of 220 equals five rows of 44, so the row rectangles fill the body
        // exactly.
        context.DrawRectangle(bodyFill, borderPen, new Rect(100, 1178, tableWidth, 220));

        string[] rowLabels =
        {
            "Month",
            "No. of School Days",
            "No. of Days Present",
            "No. of Days Absent",
            "Times Tardy"
        };

        for (int row = 0; row < rowLabels.Length; row++)
        {
            double y = 1178 + row * rowHeight;
            // Only the "Month" row gets the header fill. The other rows are transparent over the
            // body fill.
            context.DrawRectangle(row == 0 ? headerFill : Brushes.Transparent, lightBorderPen, new Rect(100, y, tableWidth, rowHeight));
            DrawTemplateText(context, rowLabels[row], new Rect(110, y, 190, rowHeight), 15, text, FontWeights.Black, TextAlignment.Left);
            for (int column = 0; column < 12; column++)
            {
                double x = 310 + column * columnWidth;
                // One divider is drawn at the left of each month column, which gives twelve lines
                // per row. The right edge comes from the row rectangle.
                context.DrawLine(lightBorderPen, new Point(x, y), new Point(x, y + rowHeight));
            }
        }
    }

    private static void DrawTemplateCell(DrawingContext context, Rect rect, Brush fill, Pen borderPen)
    {
        context.DrawRectangle(fill, borderPen, rect);
    }

    private static void DrawTemplateTitleBar(DrawingContext context, string label, Rect rect, Brush fill)
    {
        // The title bar has no outline (null pen) and corner radii of 6. Its label is always
        // white.
        context.DrawRoundedRectangle(fill, null, rect, 6, 6);
        DrawTemplateText(context, label, rect, 14, Brushes.White, FontWeights.Black, TextAlignment.Center);
    }

    private static void DrawTemplateCircleLogo(DrawingContext context, Point center, string label, Brush border)
    {
        // A new frozen brush is created on every call. The outer and inner rings (radius 52 and
        // 40) use the same border brush at widths 2 and 1.
        Brush logoFill = CreateTemplateBrush("#F4FAFB");
        context.DrawEllipse(logoFill, new Pen(border, 2), center, 52, 52);
        context.DrawEllipse(Brushes.Transparent, new Pen(border, 1), center, 40, 40);
        DrawTemplateText(context, label, new Rect(center.X - 44, center.Y - 10, 88, 20), 13, border, FontWeights.Black, TextAlignment.Center);
    }

    /// <summary>
    /// Lays out Arial text inside the bounds and trims overflow with an ellipsis. It then centres
    /// the laid-out block vertically; alignment only controls the horizontal position.
    /// </summary>
    private static void DrawTemplateText(DrawingContext context, string value, Rect bounds, double fontSize, Brush brush, FontWeight? weight = null, TextAlignment alignment = TextAlignment.Left)
    {
        var text = new FormattedText(
            value,
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Arial"), FontStyles.Normal, weight ?? FontWeights.Normal, FontStretches.Normal),
            fontSize,
            brush,
            1)
        {
            // Width and height are held to at least 1, so an empty or degenerate rectangle still
            // produces a valid FormattedText.
            MaxTextWidth = Math.Max(1, bounds.Width),
            MaxTextHeight = Math.Max(1, bounds.Height),
            TextAlignment = alignment,
            Trimming = TextTrimming.CharacterEllipsis
        };

        // Centres the text vertically. When the text is taller than the bounds, the offset is held
        // to 0 so it starts at the top. For example, a height of 76 with text 17 high gives an
        // offset of 29.5.
        double y = bounds.Top + Math.Max(0, (bounds.Height - text.Height) / 2);
        context.DrawText(text, new Point(bounds.Left, y));
    }

    private static Brush CreateTemplateBrush(string hex)
    {
        // ColorConverter throws on a string it cannot parse. Freezing makes the brush immutable so
        // it can be shared across draws.
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)!);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Restores the saved layout file at startup. A missing file leaves the current state
    /// untouched. An unreadable file, or any exception while applying it, resets all design state
    /// to defaults in the catch block.
    /// </summary>
    private void LoadLayout()
    {
        if (!File.Exists(LayoutFilePath))
        {
            return;
        }

        try
        {
            // Stays true for the whole apply, including the early returns inside try, because only
            // the finally block clears it.
            isApplyingLayout = true;
            var layout = LoadLayoutFile(LayoutFilePath);
            if (layout is null)
            {
                return;
            }
            // Any saved value other than the template option, including null, normalizes to the
            // upload option. The branches below then test the selected mode.
            SelectedDesignSourceOption = NormalizeDesignSourceOption(layout.DesignSourceOption);
            // In upload mode a saved built-in template must not be shown. The saved uploaded
            // layout replaces it; when there is no saved one, the design is cleared and that empty
            // state is written back so the next load starts empty.
            if (IsUploadDesignSourceSelected && IsBuiltInTemplateLayout(layout))
            {
                var backup = GetSavedUploadedDesignLayout();
                if (backup is null)
                {
                    ClearReportCardDesign();
                    SaveLayoutFile(LayoutFilePath, CreateLayoutSnapshot(false));
                    return;
                }

                layout = backup;
                SelectedDesignSourceOption = DesignSourceUploadOption;
            }

            // In template mode a saved built-in layout is replaced by a freshly built one, so the
            // stored copy only decides the mode.
            if (IsTemplateDesignSourceSelected && IsBuiltInTemplateLayout(layout))
            {
                layout = CreateBuiltInTemplateLayout();
            }

            if (IsUploadDesignSourceSelected)
            {
                NormalizeUploadedDesignFieldColors(layout);
            }

            TemplateImagePath = layout.TemplateImagePath ?? string.Empty;
            // An empty source path falls back to the image path, so a single-image design has a
            // source to re-render from.
            TemplateSourcePath = string.IsNullOrWhiteSpace(layout.TemplateSourcePath) ? TemplateImagePath : layout.TemplateSourcePath;
            SetTemplatePageImagePaths(layout.TemplatePageImagePaths);
            // Existing page images set the page count. Otherwise the saved count is used, with a
            // floor of 1, which keeps the clamp range below from going negative.
            TemplatePageCount = templatePageImagePaths.Count > 0 ? templatePageImagePaths.Count : Math.Max(1, layout.TemplatePageCount);
            TemplatePageIndex = Math.Clamp(layout.TemplatePageIndex, 0, TemplatePageCount - 1);
            // When the clamped page has a stored page image on disk, that image replaces the saved
            // TemplateImagePath.
            if (TryGetTemplatePageImagePath(TemplatePageIndex, out string loadedPageImagePath))
            {
                TemplateImagePath = loadedPageImagePath;
            }
            // A zero or negative zoom becomes 1, and the result is held to 0.5–2.5. For example, a
            // saved 3.0 loads as 2.5 and -1 loads as 1.
            DesignZoomScale = Math.Clamp(layout.DesignZoomScale <= 0 ? 1d : layout.DesignZoomScale, 0.5, 2.5);
            DesignWidth = layout.DesignWidth > 0 ? layout.DesignWidth : DefaultDesignWidth;
            DesignHeight = layout.DesignHeight > 0 ? layout.DesignHeight : DefaultDesignHeight;
            IsEditingLocked = layout.IsEditingLocked;
            IsTemplateDesignVisible = layout.IsTemplateDesignVisible;

            // Fields are rebuilt from scratch in saved order, and each field's text is refreshed
            // as soon as it is added.
            ClearFieldCollection();
            foreach (var fieldLayout in layout.Fields)
            {
                var field = fieldLayout.ToViewModel();
                AddField(field);
                RefreshFieldText(field);
            }

            // Nothing is selected when editing is locked or in template mode. Otherwise the first
            // field, or null when there are none, is selected.
            SelectedField = IsEditingLocked || IsTemplateDesignSourceSelected ? null : Fields.FirstOrDefault();
            if (IsUploadDesignSourceSelected && ShouldPersistUploadedDesignLayout(layout))
            {
                // The backup is a clone, so later edits to the live layout do not change what
                // upload mode falls back to.
                uploadedDesignLayoutBackup = CloneLayout(layout);
            }
        }
        catch
        {
            // Failure path: resets everything the try block may have partly assigned. Unlike
            // ClearReportCardDesign, it leaves SelectedField and the confirmation state alone.
            ClearFieldCollection();
            TemplateImagePath = string.Empty;
            TemplateSourcePath = string.Empty;
            SetTemplatePageImagePaths(Array.Empty<string>());
            TemplatePageIndex = 0;
            TemplatePageCount = 1;
            DesignZoomScale = 1d;
            DesignWidth = DefaultDesignWidth;
            DesignHeight = DefaultDesignHeight;
            IsEditingLocked = false;
            IsTemplateDesignVisible = true;
        }
        finally
        {
            isApplyingLayout = false;
        }
    }

    /// <summary>
    /// Applies a layout in memory without catching errors. A bad embedded design or a failed render
    /// propagates to the caller, while the finally block still clears isApplyingLayout.
    /// </summary>
    private async Task ApplyTemplateLayoutAsync(ReportCardDesignerLayout layout)
    {
        isApplyingLayout = true;
        try
        {
            SetTemplatePageImagePaths(layout.TemplatePageImagePaths);
            string embeddedDesignPath = ExtractEmbeddedTemplateDesign(layout);
            // Source precedence: the first page image when all page images exist, then the
            // extracted embedded design, then the saved source path, then the saved image path,
            // and finally an empty string.
            string sourcePath = HasTemplatePageImages()
                ? templatePageImagePaths[0]
                : string.IsNullOrWhiteSpace(embeddedDesignPath)
                    ? string.IsNullOrWhiteSpace(layout.TemplateSourcePath) ? layout.TemplateImagePath ?? string.Empty : layout.TemplateSourcePath
                    : embeddedDesignPath;
            int pageCount = HasTemplatePageImages() ? templatePageImagePaths.Count : Math.Max(1, layout.TemplatePageCount);
            if (!HasTemplatePageImages() && !string.IsNullOrWhiteSpace(sourcePath) && File.Exists(sourcePath))
            {
                // When there are no page images, the count comes from the source file itself: the
                // PDF's page count, or 1 for any other existing file.
                pageCount = IsPdfFile(sourcePath) ? await GetPdfPageCountAsync(sourcePath) : 1;
            }

            int pageIndex = Math.Clamp(layout.TemplatePageIndex, 0, pageCount - 1);
            TemplateSourcePath = sourcePath;
            TemplatePageCount = pageCount;
            TemplatePageIndex = pageIndex;

            // The image for the chosen page is resolved before the size is read from it. A layout
            // with positive stored sizes then overrides that image size below.
            string designImagePath = await ResolveTemplateImagePathAsync(layout, sourcePath, pageIndex);
            TemplateImagePath = designImagePath;
            if (!string.IsNullOrWhiteSpace(designImagePath) && File.Exists(designImagePath))
            {
                UpdateDesignSizeFromImage(designImagePath);
            }

            DesignZoomScale = Math.Clamp(layout.DesignZoomScale <= 0 ? 1d : layout.DesignZoomScale, 0.5, 2.5);
            // Unlike LoadLayout, a missing size keeps the current value, which may just have been
            // set from the image, instead of the default.
            DesignWidth = layout.DesignWidth > 0 ? layout.DesignWidth : DesignWidth;
            DesignHeight = layout.DesignHeight > 0 ? layout.DesignHeight : DesignHeight;
            IsEditingLocked = layout.IsEditingLocked;
            IsTemplateDesignVisible = layout.IsTemplateDesignVisible;

            ClearFieldCollection();
            foreach (var fieldLayout in layout.Fields)
            {
                var field = fieldLayout.ToViewModel();
                AddField(field);
                RefreshFieldText(field);
            }

            SelectedField = IsEditingLocked || IsTemplateDesignSourceSelected ? null : Fields.FirstOrDefault();
        }
        finally
        {
            isApplyingLayout = false;
        }
    }

    /// <summary>
    /// Decodes the layout's base64 design and writes it to a new timestamped file in the template
    /// design folder, returning that path. It returns an empty string when no design is embedded.
    /// </summary>
    private string ExtractEmbeddedTemplateDesign(ReportCardDesignerLayout layout)
    {
        if (string.IsNullOrWhiteSpace(layout.EmbeddedDesignBase64))
        {
            return string.Empty;
        }

        byte[] bytes;
        try
        {
            bytes = Convert.FromBase64String(layout.EmbeddedDesignBase64);
        }
        catch (FormatException exception)
        {
            // A malformed base64 string is rethrown as InvalidOperationException with the mode's
            // message, and the FormatException is kept as the inner exception.
            throw new InvalidOperationException(modeOptions.InvalidEmbeddedDesignMessage, exception);
        }

        if (bytes.Length == 0)
        {
            throw new InvalidOperationException(modeOptions.EmptyEmbeddedDesignMessage);
        }

        string fileName = BuildEmbeddedTemplateDesignFileName(layout);
        string folderPath = GetEmbeddedTemplateDesignFolderPath();
        // CreateDirectory does nothing when the folder already exists. Each call writes a new file
        // because the name carries a millisecond timestamp.
        Directory.CreateDirectory(folderPath);

        string filePath = Path.Combine(folderPath, fileName);
        File.WriteAllBytes(filePath, bytes);
        return filePath;
    }

    private string BuildEmbeddedTemplateDesignFileName(ReportCardDesignerLayout layout)
    {
        // GetFileName removes any directory part of the stored name before invalid characters are
        // replaced.
        string fileName = SanitizeFileName(Path.GetFileName(string.IsNullOrWhiteSpace(layout.EmbeddedDesignFileName)
            ? modeOptions.DefaultSanitizedFileName
            : layout.EmbeddedDesignFileName));
        string extension = Path.GetExtension(fileName);
        // A name without an extension borrows one from the layout's paths. For example, "card"
        // with a source of "x.pdf" becomes "card.pdf" and then "card-<timestamp>.pdf".
        if (string.IsNullOrWhiteSpace(extension))
        {
            extension = InferEmbeddedDesignExtension(layout);
            fileName = Path.GetFileNameWithoutExtension(fileName) + extension;
        }

        string nameWithoutExtension = Path.GetFileNameWithoutExtension(fileName);
        return $"{nameWithoutExtension}-{DateTime.Now:yyyyMMddHHmmssfff}{extension}";
    }

    /// <summary>
    /// Takes the extension from the source path first, then from the image path, and uses ".png"
    /// when neither has one.
    /// </summary>
    private static string InferEmbeddedDesignExtension(ReportCardDesignerLayout layout)
    {
        string sourceExtension = Path.GetExtension(layout.TemplateSourcePath);
        if (!string.IsNullOrWhiteSpace(sourceExtension))
        {
            return sourceExtension;
        }

        string imageExtension = Path.GetExtension(layout.TemplateImagePath);
        return string.IsNullOrWhiteSpace(imageExtension) ? ".png" : imageExtension;
    }

    /// <summary>
    /// Replaces the page list with the non-blank entries, in order. Duplicates are kept, and null
    /// simply leaves the list empty.
    /// </summary>
    private void SetTemplatePageImagePaths(IEnumerable<string>? pageImagePaths)
    {
        templatePageImagePaths.Clear();
        if (pageImagePaths is null)
        {
            return;
        }

        foreach (string pageImagePath in pageImagePaths)
        {
            if (!string.IsNullOrWhiteSpace(pageImagePath))
            {
                templatePageImagePaths.Add(pageImagePath);
            }
        }
    }

    private bool HasTemplatePageImages()
    {
        // True only when the list is non-empty and every entry exists on disk, so one missing page
        // image makes the whole list count as absent.
        return templatePageImagePaths.Count > 0
            && templatePageImagePaths.All(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path));
    }

    /// <summary>
    /// Used when switching to upload mode: it clears the design only if the built-in template is
    /// what is loaded, and it saves only on request.
    /// </summary>
    private void ClearBuiltInTemplateForUploadMode(bool saveLayout)
    {
        if (!IsBuiltInTemplateLoaded())
        {
            return;
        }

        ClearReportCardDesign();
        if (saveLayout)
        {
            SaveLayout();
        }
    }

    private void ClearReportCardDesign()
    {
        // Resets every design property to its default, including the selection and the
        // clear-fields confirmation prompt.
        ClearFieldCollection();
        SetTemplatePageImagePaths(Array.Empty<string>());
        TemplateImagePath = string.Empty;
        TemplateSourcePath = string.Empty;
        TemplatePageIndex = 0;
        TemplatePageCount = 1;
        DesignZoomScale = 1d;
        DesignWidth = DefaultDesignWidth;
        DesignHeight = DefaultDesignHeight;
        IsTemplateDesignVisible = true;
        SelectedField = null;
        ClearFieldsConfirmationText = string.Empty;
        IsClearFieldsConfirmationVisible = false;
    }

    private bool IsBuiltInTemplateLoaded()
    {
        // Any non-empty page image list counts as built-in here, whatever the file names are.
        return templatePageImagePaths.Count > 0
            || IsBuiltInTemplateFilePath(TemplateImagePath)
            || IsBuiltInTemplateFilePath(TemplateSourcePath);
    }

    private static bool IsBuiltInTemplateLayout(ReportCardDesignerLayout layout)
    {
        return (layout.TemplatePageImagePaths?.Any(path => !string.IsNullOrWhiteSpace(path)) ?? false)
            || IsBuiltInTemplateFilePath(layout.TemplateImagePath)
            || IsBuiltInTemplateFilePath(layout.TemplateSourcePath);
    }

    /// <summary>
    /// Compares only the file name, ignoring case, against the known built-in names and two name
    /// prefixes. The first prefix also requires a .png extension. A null path yields a null name,
    /// which matches nothing.
    /// </summary>
    private static bool IsBuiltInTemplateFilePath(string? filePath)
    {
        string fileName = Path.GetFileName(filePath);
        return string.Equals(fileName, BuiltInTemplateImageFileName, StringComparison.OrdinalIgnoreCase)
            || string.Equals(fileName, BuiltInTemplateLegacyFrontImageFileName, StringComparison.OrdinalIgnoreCase)
            || string.Equals(fileName, BuiltInTemplateFrontSourceFileName, StringComparison.OrdinalIgnoreCase)
            || string.Equals(fileName, BuiltInTemplateBackSourceFileName, StringComparison.OrdinalIgnoreCase)
            || string.Equals(fileName, BuiltInTemplateFrontImageFileName, StringComparison.OrdinalIgnoreCase)
            || ((fileName?.StartsWith("sf9-g4-10-sy-26-27-front-v", StringComparison.OrdinalIgnoreCase) ?? false)
                && string.Equals(Path.GetExtension(fileName), ".png", StringComparison.OrdinalIgnoreCase))
            || string.Equals(fileName, BuiltInTemplateBackImageFileName, StringComparison.OrdinalIgnoreCase)
            || (fileName?.StartsWith(BuiltInCertificateTemplateImageFilePrefix, StringComparison.OrdinalIgnoreCase) ?? false);
    }

    private bool TryGetTemplatePageImagePath(int pageIndex, out string pageImagePath)
    {
        pageImagePath = string.Empty;
        // Fails for an index outside the list or for a listed file that is missing on disk, and
        // leaves the output as an empty string.
        if (pageIndex < 0 || pageIndex >= templatePageImagePaths.Count || !File.Exists(templatePageImagePaths[pageIndex]))
        {
            return false;
        }

        pageImagePath = templatePageImagePaths[pageIndex];
        return true;
    }

    private static string NormalizeDesignSourceOption(string? value)
    {
        return string.Equals(value, DesignSourceTemplateOption, StringComparison.OrdinalIgnoreCase)
            ? DesignSourceTemplateOption
            : DesignSourceUploadOption;
    }

    /// <summary>
    /// Chooses the page image in order: the layout's own image for that page if it exists, then the
    /// saved image, then a fresh render of the source, and finally an empty string.
    /// </summary>
    private static async Task<string> ResolveTemplateImagePathAsync(ReportCardDesignerLayout layout, string sourcePath, int pageIndex)
    {
        if (layout.TemplatePageImagePaths is not null
            && pageIndex >= 0
            && pageIndex < layout.TemplatePageImagePaths.Count)
        {
            string pageImagePath = layout.TemplatePageImagePaths[pageIndex];
            if (!string.IsNullOrWhiteSpace(pageImagePath) && File.Exists(pageImagePath))
            {
                return pageImagePath;
            }
        }

        string savedTemplateImagePath = layout.TemplateImagePath ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(savedTemplateImagePath) && File.Exists(savedTemplateImagePath))
        {
            // The saved image is reused for a non-PDF source, or for a PDF only when the requested
            // page is the one it was saved for. Any other PDF page gets re-rendered.
            if (!IsPdfFile(sourcePath) || layout.TemplatePageIndex == pageIndex)
            {
                return savedTemplateImagePath;
            }
        }

        if (!string.IsNullOrWhiteSpace(sourcePath) && File.Exists(sourcePath))
        {
            return await PrepareDesignImageAsync(sourcePath, pageIndex);
        }

        return !string.IsNullOrWhiteSpace(savedTemplateImagePath) && File.Exists(savedTemplateImagePath)
            ? savedTemplateImagePath
            : string.Empty;
    }

    public IReadOnlyList<ReportCardDesignerFieldViewModel> GetFieldsForTemplatePage(int pageIndex)
    {
        // Reads allFields, not Fields, and returns a new list, so later changes to the collection
        // do not affect the caller's copy.
        return allFields
            .Where(field => field.TemplatePageIndex == pageIndex)
            .ToList();
    }

    /// <summary>
    /// Looks up the image for any page without changing the current page. It uses the stored page
    /// image, then renders from the source, and otherwise returns the current image only when it
    /// belongs to the requested page.
    /// </summary>
    public async Task<string> GetTemplateImagePathForExportAsync(int pageIndex)
    {
        if (TryGetTemplatePageImagePath(pageIndex, out string pageImagePath))
        {
            return pageImagePath;
        }

        if (!string.IsNullOrWhiteSpace(TemplateSourcePath) && File.Exists(TemplateSourcePath))
        {
            return await PrepareDesignImageAsync(TemplateSourcePath, pageIndex);
        }

        return TemplatePageIndex == pageIndex ? TemplateImagePath : string.Empty;
    }

    private void UpdateDesignSizeFromImage(string imagePath)
    {
        try
        {
            using FileStream stream = File.OpenRead(imagePath);
            // OnLoad reads the whole frame before the stream is disposed at the end of the using
            // block.
            BitmapFrame? frame = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad)
                .Frames.FirstOrDefault();
            if (frame is null)
            {
                DesignWidth = DefaultDesignWidth;
                DesignHeight = DefaultDesignHeight;
                return;
            }

            // Sizes come from pixel counts with a floor of 320 by 420, so a 200 × 300 image gives
            // a 320 × 420 design. A decode failure falls back to the defaults.
            DesignWidth = Math.Max(320, frame.PixelWidth);
            DesignHeight = Math.Max(420, frame.PixelHeight);
        }
        catch
        {
            DesignWidth = DefaultDesignWidth;
            DesignHeight = DefaultDesignHeight;
        }
    }

    /// <summary>
    /// Non-PDF files are used directly as the design image. PDFs have the requested page rendered
    /// to a template asset.
    /// </summary>
    private static async Task<string> PrepareDesignImageAsync(string designPath, int pageIndex)
    {
        if (!IsPdfFile(designPath))
        {
            return designPath;
        }

        return await RenderPdfPageToTemplateAssetAsync(designPath, pageIndex);
    }

    /// <summary>
    /// Copies the chosen file into the uploaded designs folder under a sanitized, timestamped name
    /// with a lowercased extension, and returns the new path.
    /// </summary>
    private string StoreUploadedDesignFile(string sourcePath)
    {
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            throw new FileNotFoundException(modeOptions.MissingSelectedDesignMessage, sourcePath);
        }

        string folderPath = GetUploadedDesignFolderPath();
        Directory.CreateDirectory(folderPath);

        string baseName = SanitizeFileName(Path.GetFileNameWithoutExtension(sourcePath));
        string extension = Path.GetExtension(sourcePath);
        if (string.IsNullOrWhiteSpace(extension))
        {
            extension = ".design";
        }

        string destinationPath = Path.Combine(folderPath, $"{baseName}-{DateTime.Now:yyyyMMddHHmmssfff}{extension.ToLowerInvariant()}");
        // With overwrite set to false, File.Copy throws if a file with the same timestamped name
        // already exists.
        File.Copy(sourcePath, destinationPath, overwrite: false);
        return destinationPath;
    }

    private static bool IsPdfFile(string filePath)
    {
        return string.Equals(Path.GetExtension(filePath), ".pdf", StringComparison.OrdinalIgnoreCase);
    }

    private async Task MoveTemplatePageAsync(int offset)
    {
        if (!CanNavigateTemplatePages())
        {
            return;
        }

        // Adding the count before taking the modulo lets the move wrap both ways. With 3 pages,
        // moving back from page 0 gives (0 − 1 + 3) % 3 = 2, and moving forward from 2 gives 0.
        // This holds for offsets no larger than the page count.
        int nextPageIndex = (TemplatePageIndex + offset + TemplatePageCount) % TemplatePageCount;
        await SetTemplatePageAsync(nextPageIndex);
    }

    private async Task SetTemplatePageAsync(int pageIndex)
    {
        if (!CanNavigateTemplatePages())
        {
            return;
        }

        try
        {
            // The page index and image change only after the target image is confirmed on disk. A
            // failure leaves the current page as it was and shows a warning instead of throwing.
            int safePageIndex = Math.Clamp(pageIndex, 0, TemplatePageCount - 1);
            string pageImagePath = await GetTemplateImagePathForExportAsync(safePageIndex);
            if (string.IsNullOrWhiteSpace(pageImagePath) || !File.Exists(pageImagePath))
            {
                throw new InvalidOperationException($"The design image for page {safePageIndex + 1} could not be found.");
            }

            TemplatePageIndex = safePageIndex;
            TemplateImagePath = pageImagePath;
            // Page image sets keep the existing design size. A rendered or single source image
            // resizes the design to that page.
            if (!HasTemplatePageImages())
            {
                UpdateDesignSizeFromImage(pageImagePath);
            }
            // Each successful page change is saved, so a reload opens on the same page.
            SaveLayout();
        }
        catch (Exception exception)
        {
            AppMessageBox.Show(
                $"{modeOptions.PageNavigationFailureMessagePrefix}: {exception.Message}",
                "Page Navigation Failed",
                MessageBoxImage.Warning,
                null);
        }
    }

    /// <summary>
    /// Unlike the other folders, this path does not include the mode-specific folder name, so every
    /// mode shares one preview folder.
    /// </summary>
    private static string GetPdfPreviewFolderPath()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CyreDor",
            "ReportCardDesigner",
            "PdfPreviews");
    }

    private string GetUploadedDesignFolderPath()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CyreDor",
            modeOptions.AppDataFolderName,
            "UploadedDesigns");
    }

    private static string BuildPdfPreviewFileName(string pdfPath, int pageIndex)
    {
        string baseName = SanitizeFileName(Path.GetFileNameWithoutExtension(pdfPath));
        // The file's last-write ticks are part of the name, so an edited PDF gets new preview
        // files instead of reusing old renders.
        string version = File.GetLastWriteTimeUtc(pdfPath).Ticks.ToString("x");
        // The page number is one-based and padded to three digits, so pageIndex 0 becomes
        // "page-001".
        return $"{baseName}-{version}-page-{pageIndex + 1:000}.png";
    }

    private string GetEmbeddedTemplateDesignFolderPath()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CyreDor",
            modeOptions.AppDataFolderName,
            "TemplateDesigns");
    }

    private static string SanitizeFileName(string value)
    {
        char[] invalidChars = Path.GetInvalidFileNameChars();
        // Every invalid file-name character becomes '_' and surrounding whitespace is trimmed. A
        // name that ends up empty falls back to "report-card-design".
        string sanitized = new string(value.Select(ch => invalidChars.Contains(ch) ? '_' : ch).ToArray()).Trim();
        return string.IsNullOrWhiteSpace(sanitized) ? "report-card-design" : sanitized;
    }
}
