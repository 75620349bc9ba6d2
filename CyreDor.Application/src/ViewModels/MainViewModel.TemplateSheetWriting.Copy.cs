/*
 * Fills a class record spreadsheet template through the Open XML SDK. It swaps a placeholder
 * drawing shape for a school logo, writes metadata and header labels, writes the row 10 values and
 * their totals, writes student rows, and finally locks the sheets. Student sections run in two
 * passes: every template row is reset first, then the rows that have students are filled, and the
 * students that did not fit are counted. Protection runs last over the whole workbook. It unlocks
 * the score input cells on TERM sheets, then locks and hides formula cells, sharing one style
 * cache so that each distinct base style and flag pair appends only one cell format.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using CyreDor.Application.Collections;
using CyreDor.Application.Services;
using CyreDor.Core.Models;
using ClosedXML.Excel;
using OpenXmlA = DocumentFormat.OpenXml.Drawing;

namespace CyreDor.Application.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Returns without any change when the path is blank, the file is missing, the extension is
    /// unsupported, there is no drawing, or no shape matches. Otherwise it adds the logo as an
    /// image part and builds a Picture from the placeholder's id and geometry. It puts that picture
    /// where the placeholder was and saves the drawing.
    /// </summary>
    private static void ReplaceClassRecordSummarySchoolLogo(WorksheetPart worksheetPart, string schoolLogoPath)
    {
        // Checks the extension before any part is added, so an unsupported file such as ".svg"
        // leaves the package untouched.
        if (string.IsNullOrWhiteSpace(schoolLogoPath) ||
            !File.Exists(schoolLogoPath) ||
            !TryGetClassRecordImagePartType(schoolLogoPath, out var imagePartType))
        {
            return;
        }

        var drawingsPart = worksheetPart.DrawingsPart;
        var worksheetDrawing = drawingsPart?.WorksheetDrawing;
        if (drawingsPart is null || worksheetDrawing is null)
        {
            return;
        }

        // Searches the descendants of every top-level anchor and takes the first shape whose name
        // contains "Picture 1" ignoring case, so a shape named "Picture 12" also matches if it
        // comes first.
        var placeholderPicture = worksheetDrawing.ChildElements
            .OfType<OpenXmlCompositeElement>()
            .SelectMany(element => element.Descendants<DocumentFormat.OpenXml.Drawing.Spreadsheet.Shape>())
            .FirstOrDefault(shape =>
                (shape.NonVisualShapeProperties?.NonVisualDrawingProperties?.Name?.Value ?? string.Empty)
                .Contains("Picture 1", StringComparison.OrdinalIgnoreCase));

        if (placeholderPicture is null)
        {
            return;
        }

        // The image part must exist before the Picture is built, because the Blip's Embed needs
        // the relationship id that GetIdOfPart returns for it.
        var logoPart = drawingsPart.AddImagePart(imagePartType);
        using (var logoStream = File.OpenRead(schoolLogoPath))
        {
            logoPart.FeedData(logoStream);
        }

        var placeholderNonVisualProperties = placeholderPicture.NonVisualShapeProperties?.NonVisualDrawingProperties;
        // Uses a deep clone because the original ShapeProperties still belongs to the placeholder,
        // and an element that already has a parent cannot be attached to the new Picture. Without
        // shape properties it falls back to a plain rectangle preset.
        var placeholderShapeProperties = placeholderPicture.ShapeProperties is { } shapeProperties
            ? (DocumentFormat.OpenXml.Drawing.Spreadsheet.ShapeProperties)shapeProperties.CloneNode(true)
            : new DocumentFormat.OpenXml.Drawing.Spreadsheet.ShapeProperties(
                new DocumentFormat.OpenXml.Drawing.PresetGeometry(new DocumentFormat.OpenXml.Drawing.AdjustValueList())
                {
                    Preset = DocumentFormat.OpenXml.Drawing.ShapeTypeValues.Rectangle
                });

        // Keeps the placeholder's drawing id, with a fallback of 4U when it has none, and locks
        // the aspect ratio. A Stretch with an empty FillRectangle makes the image fill the shape's
        // extents.
        var logoPicture = new DocumentFormat.OpenXml.Drawing.Spreadsheet.Picture(
            new DocumentFormat.OpenXml.Drawing.Spreadsheet.NonVisualPictureProperties(
                new DocumentFormat.OpenXml.Drawing.Spreadsheet.NonVisualDrawingProperties
                {
                    Id = placeholderNonVisualProperties?.Id?.Value ?? 4U,
                    Name = "School Logo"
                },
                new DocumentFormat.OpenXml.Drawing.Spreadsheet.NonVisualPictureDrawingProperties(
                    new DocumentFormat.OpenXml.Drawing.PictureLocks()
                    {
                        NoChangeAspect = true
                    })),
            new DocumentFormat.OpenXml.Drawing.Spreadsheet.BlipFill(
                new DocumentFormat.OpenXml.Drawing.Blip
                {
                    Embed = drawingsPart.GetIdOfPart(logoPart),
                    CompressionState = DocumentFormat.OpenXml.Drawing.BlipCompressionValues.Print
                },
                new DocumentFormat.OpenXml.Drawing.Stretch(new DocumentFormat.OpenXml.Drawing.FillRectangle())),
            placeholderShapeProperties);

        // Inserting before the placeholder and then removing it keeps the logo at the same place
        // among its siblings in the anchor.
        placeholderPicture.InsertBeforeSelf(logoPicture);
        placeholderPicture.Remove();
        worksheetDrawing.Save();
    }

    /// <summary>
    /// Maps the file extension to an image part type, ignoring case: "Logo.JPG" gives ".jpg", which
    /// gives Jpeg. A path with no extension gives an empty string and returns false. The out value
    /// is set to Png first so it is assigned on the false path as well.
    /// </summary>
    private static bool TryGetClassRecordImagePartType(string imagePath, out ImagePartType imagePartType)
    {
        imagePartType = ImagePartType.Png;
        switch (Path.GetExtension(imagePath).ToLowerInvariant())
        {
            case ".png":
                imagePartType = ImagePartType.Png;
                return true;
            case ".jpg":
            case ".jpeg":
                imagePartType = ImagePartType.Jpeg;
                return true;
            case ".bmp":
                imagePartType = ImagePartType.Bmp;
                return true;
            case ".gif":
                imagePartType = ImagePartType.Gif;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Throws when the workbook has no styles part. One style cache is shared across all sheets, so
    /// equal base styles reuse the same appended format. Each worksheet is saved inside the loop,
    /// and the stylesheet is saved once after every sheet is done.
    /// </summary>
    private static void ApplyClassRecordFormulaProtection(WorkbookPart workbookPart)
    {
        var stylesPart = workbookPart.WorkbookStylesPart
            ?? throw new InvalidOperationException("The class record template is missing workbook styles.");
        var styleCache = new Dictionary<(uint StyleIndex, bool Locked, bool Hidden), uint>();
        var sheets = workbookPart.Workbook.Sheets?.Elements<Sheet>() ?? Enumerable.Empty<Sheet>();

        foreach (var sheet in sheets)
        {
            // Skips sheets with a blank relationship id and sheets whose part is not a
            // WorksheetPart.
            var relationshipId = sheet.Id?.Value;
            if (string.IsNullOrWhiteSpace(relationshipId))
            {
                continue;
            }

            if (workbookPart.GetPartById(relationshipId) is not WorksheetPart worksheetPart)
            {
                continue;
            }

            var worksheet = worksheetPart.Worksheet;
            // Unlocking runs before the formula pass. A score cell that also holds a formula then
            // takes the unlocked style as its base and ends up locked and hidden.
            if (IsClassRecordTermSheet(sheet.Name?.Value))
            {
                ApplyClassRecordEditableScoreStyles(workbookPart, worksheet, styleCache);
            }

            // Any cell that has a CellFormula element gets a locked and hidden clone of its
            // current style.
            var formulaCells = worksheet!.Descendants<Cell>()
                .Where(cell => cell.CellFormula != null);
            foreach (var cell in formulaCells)
            {
                cell.StyleIndex = GetOrCreateClassRecordProtectionStyle(
                    workbookPart,
                    styleCache,
                    cell,
                    locked: true,
                    hidden: true);
            }

            ProtectClassRecordWorksheet(worksheet);
            worksheet.Save();
        }

        stylesPart.Stylesheet.Save();
    }

    /// <summary>
    /// Matches only the exact names TERM1, TERM2 and TERM3, ignoring case; null returns false.
    /// </summary>
    private static bool IsClassRecordTermSheet(string? sheetName)
        => string.Equals(sheetName, "TERM1", StringComparison.OrdinalIgnoreCase)
            || string.Equals(sheetName, "TERM2", StringComparison.OrdinalIgnoreCase)
            || string.Equals(sheetName, "TERM3", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Unlocks row 10, the male rows from 12 and the female rows from 63 up to their end constants.
    /// Row 11, which holds the assessment weight labels, stays locked.
    /// </summary>
    private static void ApplyClassRecordEditableScoreStyles(
        WorkbookPart workbookPart,
        Worksheet worksheet,
        IDictionary<(uint StyleIndex, bool Locked, bool Hidden), uint> styleCache)
    {
        ApplyClassRecordEditableScoreStyles(workbookPart, worksheet, styleCache, 10);
        for (var row = 12; row <= ClassRecordTemplateMaleEndRow; row++)
        {
            ApplyClassRecordEditableScoreStyles(workbookPart, worksheet, styleCache, row);
        }

        for (var row = 63; row <= ClassRecordTemplateFemaleEndRow; row++)
        {
            ApplyClassRecordEditableScoreStyles(workbookPart, worksheet, styleCache, row);
        }
    }

    /// <summary>
    /// Covers the written, performance and assessment columns of one row. GetOrCreateCell makes
    /// sure empty cells exist so they can carry the unlocked style.
    /// </summary>
    private static void ApplyClassRecordEditableScoreStyles(
        WorkbookPart workbookPart,
        Worksheet worksheet,
        IDictionary<(uint StyleIndex, bool Locked, bool Hidden), uint> styleCache,
        int row)
    {
        foreach (var column in ClassRecordTemplateWrittenColumns
            .Concat(ClassRecordTemplatePerformanceColumns)
            .Concat(ClassRecordTemplateAssessmentColumns))
        {
            var cell = GetOrCreateCell(worksheet, row, column);
            cell.StyleIndex = GetOrCreateClassRecordProtectionStyle(
                workbookPart,
                styleCache,
                cell,
                locked: false,
                hidden: false);
        }
    }

    /// <summary>
    /// The cache key is the cell's current style index plus both flags. On a miss it clones that
    /// format, or starts from a new CellFormat when the index is past the end, sets the protection
    /// and appends the result. For example, with 40 formats and base 7, the clone becomes index 40
    /// and every later cell with base 7 and the same flags reuses 40.
    /// </summary>
    private static uint GetOrCreateClassRecordProtectionStyle(
        WorkbookPart workbookPart,
        IDictionary<(uint StyleIndex, bool Locked, bool Hidden), uint> styleCache,
        Cell cell,
        bool locked,
        bool hidden)
    {
        // A cell without a StyleIndex counts as style 0.
        var baseStyleIndex = cell.StyleIndex?.Value ?? 0U;
        var styleKey = (baseStyleIndex, locked, hidden);
        if (styleCache.TryGetValue(styleKey, out var existingStyleIndex))
        {
            return existingStyleIndex;
        }

        var stylesheet = (workbookPart.WorkbookStylesPart
            ?? throw new InvalidOperationException("The class record template is missing workbook styles.")).Stylesheet;
        var cellFormats = stylesheet.CellFormats
            ?? throw new InvalidOperationException("The class record template is missing cell formats.");

        var sourceCount = (uint)cellFormats.Elements().Count();
        var sourceFormat = baseStyleIndex < sourceCount
            ? (CellFormat)cellFormats.ElementAt((int)baseStyleIndex).CloneNode(true)
            : new CellFormat();

        sourceFormat.ApplyProtection = true;
        sourceFormat.Protection = new Protection
        {
            Locked = locked,
            Hidden = hidden
        };

        cellFormats.AppendChild(sourceFormat);
        // Count is recomputed from the actual children rather than incremented, so it stays
        // correct even if the template's count attribute was wrong.
        cellFormats.Count = (uint)cellFormats.Elements().Count();

        // The new format was appended last, so its index is Count minus one.
        var styleIndex = cellFormats.Count!.Value - 1;
        styleCache[styleKey] = styleIndex;
        return styleIndex;
    }

    /// <summary>
    /// Removes any existing SheetProtection so only one remains, then adds a new one with Sheet set
    /// and no password. It goes right after SheetData, or first when there is no SheetData.
    /// </summary>
    private static void ProtectClassRecordWorksheet(Worksheet worksheet)
    {
        worksheet.GetFirstChild<SheetProtection>()?.Remove();
        var sheetProtection = new SheetProtection
        {
            Sheet = true
        };

        var sheetData = worksheet.GetFirstChild<SheetData>();
        if (sheetData is not null)
        {
            worksheet.InsertAfter(sheetProtection, sheetData);
            return;
        }

        worksheet.PrependChild(sheetProtection);
    }

    /// <summary>
    /// Uses an all-empty context when no provider is set or the provider returns null, so every
    /// cell below is still written, with empty text where needed.
    /// </summary>
    private void WriteClassRecordTemplateMetadata(
        Worksheet worksheet,
        int quarterIndex,
        string quarterLabel,
        ClassRecordEntry? selectedClass)
    {
        var context = ClassRecordExportProfileContextProvider?.Invoke() ?? new ClassRecordExportProfileContext(
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty);

        SetTextCell(worksheet, "G4", context.Region);
        SetTextCell(worksheet, "L4", context.Division);
        SetTextCell(worksheet, "G5", context.SchoolName);
        SetTextCell(worksheet, "S5", context.SchoolId);
        SetTextCell(worksheet, "Z5", context.SchoolYear);
        SetTextCell(worksheet, "A7", GetClassRecordTemplateTermTitle(quarterIndex, quarterLabel));
        SetTextCell(worksheet, "J7", BuildClassRecordTemplateGradeSection(selectedClass));
        SetTextCell(worksheet, "Q7", context.TeacherName);
        // A missing class or subject name gives an empty cell; otherwise the name is trimmed.
        SetTextCell(worksheet, "Z7", selectedClass?.SubjectName?.Trim() ?? string.Empty);
    }

    /// <summary>
    /// Writes the component headers to row 8, score labels to row 9 and weight labels to row 11.
    /// </summary>
    private void WriteClassRecordTemplateHeaders(
        Worksheet worksheet,
        ClassRecordTemplateExportLayout layout)
    {
        SetTextCell(worksheet, "F8", ClassRecordComponent1Header);
        SetTextCell(worksheet, "N8", ClassRecordComponent2Header);
        SetTextCell(worksheet, "T8", ClassRecordComponent3Header);
        SetTextCell(worksheet, "AA8", ClassRecordFinalGradeHeader);

        WriteClassRecordTemplateScoreHeaderLabels(worksheet, layout);
        WriteClassRecordTemplateAssessmentWeightLabels(worksheet, layout, GetClassRecordAssessmentWeightValues());

        // Stores each percentage as a fraction: 25 becomes 0.25. If the percentages cannot be
        // read, M10, S10 and Y10 keep their template values.
        if (TryGetClassRecordComponentPercentages(out var writtenPercent, out var performancePercent, out var assessmentPercent, out _))
        {
            SetNumberCell(worksheet, "M10", writtenPercent / 100d);
            SetNumberCell(worksheet, "S10", performancePercent / 100d);
            SetNumberCell(worksheet, "Y10", assessmentPercent / 100d);
        }
    }

    /// <summary>
    /// Clears row 11 across every assessment column first, so columns without a mapping end up
    /// blank.
    /// </summary>
    private static void WriteClassRecordTemplateAssessmentWeightLabels(
        Worksheet worksheet,
        ClassRecordTemplateExportLayout layout,
        IReadOnlyList<double> assessmentWeights)
    {
        foreach (var column in ClassRecordTemplateAssessmentColumns)
        {
            ClearCellValue(GetOrCreateCell(worksheet, 11, column));
        }

        foreach (var scoreColumn in layout.Assessment.ScoreColumns)
        {
            // A column's SourceIndex is looked up in ClassRecordTemplateAssessmentSourceIndices,
            // and its position there picks the weight. Columns that are not found, or whose
            // position has no weight, are skipped.
            var sourceIndex = Array.IndexOf(ClassRecordTemplateAssessmentSourceIndices, scoreColumn.SourceIndex);
            if (sourceIndex < 0 || sourceIndex >= assessmentWeights.Count)
            {
                continue;
            }

            // Formats the weight with at most two decimals in the invariant culture: 12.5 gives
            // "12.5%", 20 gives "20%" and 33.333 gives "33.33%".
            SetTextCell(
                worksheet,
                11,
                scoreColumn.TargetColumn,
                assessmentWeights[sourceIndex].ToString("0.##", CultureInfo.InvariantCulture) + "%");
        }
    }

    private static void WriteClassRecordTemplateScoreHeaderLabels(
        Worksheet worksheet,
        ClassRecordTemplateExportLayout layout)
    {
        WriteClassRecordTemplateScoreHeaderLabels(worksheet, layout.Written);
        WriteClassRecordTemplateScoreHeaderLabels(worksheet, layout.Performance);
        WriteClassRecordTemplateScoreHeaderLabels(worksheet, layout.Assessment);
    }

    /// <summary>
    /// Clears row 9 across all of the component's score columns, including unmapped ones, then
    /// writes a label for each mapped column.
    /// </summary>
    private static void WriteClassRecordTemplateScoreHeaderLabels(
        Worksheet worksheet,
        ClassRecordTemplateComponentLayout component)
    {
        foreach (var column in component.AllScoreColumns)
        {
            ClearCellValue(GetOrCreateCell(worksheet, 9, column));
        }

        foreach (var scoreColumn in component.ScoreColumns)
        {
            // A label that parses as an invariant-culture number, such as "1", is stored as a
            // number; anything else, such as "Quiz", is stored as text.
            if (double.TryParse(scoreColumn.Label, NumberStyles.Float, CultureInfo.InvariantCulture, out var numericLabel))
            {
                SetNumberCell(worksheet, 9, scoreColumn.TargetColumn, numericLabel);
                continue;
            }

            SetTextCell(worksheet, 9, scoreColumn.TargetColumn, scoreColumn.Label);
        }
    }

    /// <summary>
    /// Clears row 10 inputs, then for each component writes the mapped values and their totals. No
    /// student or prefix is passed for this row.
    /// </summary>
    private static void WriteClassRecordTemplateHpsRow(
        Worksheet worksheet,
        ObservableCollection<double?> values,
        ClassRecordTemplateExportLayout layout)
    {
        ClearClassRecordTemplateInputCells(worksheet, 10);
        WriteClassRecordTemplateMappedValues(
            worksheet,
            10,
            values,
            layout.Written.ScoreColumns,
            null,
            null);
        WriteClassRecordTemplateHpsComputedValues(worksheet, 10, values, layout.Written);

        WriteClassRecordTemplateMappedValues(
            worksheet,
            10,
            values,
            layout.Performance.ScoreColumns,
            null,
            null);
        WriteClassRecordTemplateHpsComputedValues(worksheet, 10, values, layout.Performance);

        WriteClassRecordTemplateMappedValues(
            worksheet,
            10,
            values,
            layout.Assessment.ScoreColumns,
            null,
            null);
        WriteClassRecordTemplateHpsComputedValues(worksheet, 10, values, layout.Assessment);
    }

    /// <summary>
    /// Adds up the non-null values at each column's SourceIndex; ElementAtOrDefault yields null
    /// past the end of the list. For values 10, null and 20, the total is 30 and PS is 100. A
    /// positive total gives 100 and a zero total gives 0. When all values are null, both cells are
    /// cleared.
    /// </summary>
    private static void WriteClassRecordTemplateHpsComputedValues(
        Worksheet worksheet,
        int row,
        ObservableCollection<double?> values,
        ClassRecordTemplateComponentLayout component)
    {
        var total = 0d;
        var hasTotal = false;
        foreach (var scoreColumn in component.ScoreColumns)
        {
            var value = values.ElementAtOrDefault(scoreColumn.SourceIndex);
            if (!value.HasValue)
            {
                continue;
            }

            total += value.Value;
            hasTotal = true;
        }

        if (hasTotal)
        {
            SetNumberCell(worksheet, row, component.TotalColumn, total);
            SetNumberCell(worksheet, row, component.PsColumn, total > 0d ? 100d : 0d);
            return;
        }

        ClearCellValue(GetOrCreateCell(worksheet, row, component.TotalColumn));
        ClearCellValue(GetOrCreateCell(worksheet, row, component.PsColumn));
    }

    /// <summary>
    /// Returns how many students did not fit. With rows 12 to 61 (50 rows) and 53 students, 50 are
    /// written and 3 is returned.
    /// </summary>
    private int WriteClassRecordTemplateStudentSection(
        Worksheet worksheet,
        IReadOnlyList<Student> students,
        int quarterIndex,
        ClassRecordTemplateExportLayout layout,
        ObservableCollection<double?> hpsRow,
        ObservableCollection<double?> gradedRow,
        IReadOnlyList<double> assessmentWeights,
        IReadOnlyList<double?> componentPercentages,
        int startRow,
        int endRow)
    {
        var templateRowCount = endRow - startRow + 1;
        var exportedCount = Math.Min(students.Count, templateRowCount);

        // The first pass resets every template row: it numbers column 1, clears the name, input
        // and computed cells, and hides the rows past the exported count.
        for (var index = 0; index < templateRowCount; index++)
        {
            var row = startRow + index;
            // Rows that do get a student are explicitly unhidden, so rows the template had hidden
            // still show.
            SetClassRecordTemplateRowHidden(worksheet, row, index >= exportedCount);
            SetNumberCell(worksheet, row, 1, index + 1);
            ClearCellValue(GetOrCreateCell(worksheet, row, 2));
            ClearClassRecordTemplateInputCells(worksheet, row);
            ClearClassRecordTemplateComputedCells(worksheet, row, layout);
        }

        // The second pass fills the rows that have students, in list order, starting at startRow.
        for (var studentIndex = 0; studentIndex < exportedCount; studentIndex++)
        {
            var row = startRow + studentIndex;
            var student = students[studentIndex];
            var quarterPrefix = GetClassRecordQuarterPrefix(quarterIndex);
            SetNumberCell(worksheet, row, 1, studentIndex + 1);
            SetTextCell(worksheet, row, 2, GetClassRecordStudentDisplayName(student));

            // All three components take their inputs from the same per-quarter value list. The
            // student and quarter prefix are passed along with them.
            var values = GetClassRecordStudentValuesForQuarter(student, quarterIndex);
            WriteClassRecordTemplateMappedValues(
                worksheet,
                row,
                values,
                layout.Written.ScoreColumns,
                student,
                quarterPrefix);
            WriteClassRecordTemplateMappedValues(
                worksheet,
                row,
                values,
                layout.Performance.ScoreColumns,
                student,
                quarterPrefix);
            WriteClassRecordTemplateMappedValues(
                worksheet,
                row,
                values,
                layout.Assessment.ScoreColumns,
                student,
                quarterPrefix);

            // Computed cells are written after the three components' inputs for the same row.
            WriteClassRecordTemplateComputedValues(
                worksheet,
                row,
                values,
                hpsRow,
                gradedRow,
                assessmentWeights,
                componentPercentages,
                student,
                quarterPrefix,
                layout);
        }

        return Math.Max(0, students.Count - exportedCount);
    }

    /// <summary>
    /// Calls the per-component writer three times, passing 0, 1 and 2 with the written, performance
    /// and assessment layouts in that order.
    /// </summary>
    private void WriteClassRecordTemplateComputedValues(
        Worksheet worksheet,
        int row,
        ObservableCollection<double?> values,
        ObservableCollection<double?> hpsRow,
        ObservableCollection<double?> gradedRow,
        IReadOnlyList<double> assessmentWeights,
        IReadOnlyList<double?> componentPercentages,
        Student student,
        string quarterPrefix,
        ClassRecordTemplateExportLayout layout)
    {
        WriteClassRecordTemplateComponentComputedValues(
            worksheet,
            row,
            values,
            hpsRow,
            gradedRow,
            assessmentWeights,
            componentPercentages,
            student,
            quarterPrefix,
            0,
            layout.Written);
        WriteClassRecordTemplateComponentComputedValues(
            worksheet,
            row,
            values,
            hpsRow,
            gradedRow,
            assessmentWeights,
            componentPercentages,
            student,
            quarterPrefix,
            1,
            layout.Performance);
        WriteClassRecordTemplateComponentComputedValues(
            worksheet,
            row,
            values,
            hpsRow,
            gradedRow,
            assessmentWeights,
            componentPercentages,
            student,
            quarterPrefix,
            2,
            layout.Assessment);
    }

    /// <summary>
    /// Clears the Total, PS and WS cells of all three components in one row.
    /// </summary>
    private static void ClearClassRecordTemplateComputedCells(
        Worksheet worksheet,
        int row,
        ClassRecordTemplateExportLayout layout)
    {
        ClearClassRecordTemplateComponentComputedCells(worksheet, row, layout.Written);
        ClearClassRecordTemplateComponentComputedCells(worksheet, row, layout.Performance);
        ClearClassRecordTemplateComponentComputedCells(worksheet, row, layout.Assessment);
    }

    private static void ClearClassRecordTemplateComponentComputedCells(
        Worksheet worksheet,
        int row,
        ClassRecordTemplateComponentLayout component)
    {
        ClearCellValue(GetOrCreateCell(worksheet, row, component.TotalColumn));
        ClearCellValue(GetOrCreateCell(worksheet, row, component.PsColumn));
        ClearCellValue(GetOrCreateCell(worksheet, row, component.WsColumn));
    }
}
