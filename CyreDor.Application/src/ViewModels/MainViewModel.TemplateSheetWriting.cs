/*
 * Fills an OpenXML class record template and then locks it down. It swaps a named placeholder
 * shape for a school logo picture and writes metadata, header labels and weights. It then writes
 * row 10 with per-column values and totals, and the student rows with their scores and computed
 * cells. Protection works by cloning cell formats with new lock and hide flags. A cache keyed by
 * source style and flags, shared across all sheets of one workbook, means each combination is
 * appended to the stylesheet only once.
 */
using System.Collections.ObjectModel;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Windows.Media;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Application.Collections;
using CyreDor.Core.Models;
using Microsoft.Win32;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Drawing.Spreadsheet;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage;
using Windows.Storage.Streams;
using XCell = DocumentFormat.OpenXml.Spreadsheet.Cell;
using XCellFormat = DocumentFormat.OpenXml.Spreadsheet.CellFormat;
using XConditionalFormatting = DocumentFormat.OpenXml.Spreadsheet.ConditionalFormatting;
using XWorksheet = DocumentFormat.OpenXml.Spreadsheet.Worksheet;
using XWorkbook = DocumentFormat.OpenXml.Spreadsheet.Workbook;
using Shape = DocumentFormat.OpenXml.Drawing.Spreadsheet.Shape;
using ShapeProperties = DocumentFormat.OpenXml.Drawing.Spreadsheet.ShapeProperties;
using Picture = DocumentFormat.OpenXml.Drawing.Spreadsheet.Picture;
using NonVisualPictureProperties = DocumentFormat.OpenXml.Drawing.Spreadsheet.NonVisualPictureProperties;
using NonVisualDrawingProperties = DocumentFormat.OpenXml.Drawing.Spreadsheet.NonVisualDrawingProperties;
using NonVisualPictureDrawingProperties = DocumentFormat.OpenXml.Drawing.Spreadsheet.NonVisualPictureDrawingProperties;
using BlipFill = DocumentFormat.OpenXml.Drawing.Spreadsheet.BlipFill;
using Stretch = DocumentFormat.OpenXml.Drawing.Stretch;
using Path = System.IO.Path;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using CyreDor.Application.Services;

namespace CyreDor.Application.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Replaces the drawing shape named "School Logo" with a picture of the given file. The picture
    /// sits in the same anchor and reuses the shape's properties, so the image takes the
    /// placeholder's place and size.
    /// </summary>
    private static void ReplaceClassRecordSummarySchoolLogo(WorksheetPart worksheetPart, string schoolLogoPath)
    {
        // A blank or nonexistent path, or an extension the mapper rejects, leaves the placeholder
        // as it is without raising an error.
        if (string.IsNullOrWhiteSpace(schoolLogoPath) ||
            !File.Exists(schoolLogoPath) ||
            !TryGetClassRecordImagePartType(schoolLogoPath, out var imagePartType))
        {
            return;
        }

        // A worksheet with no drawings has no placeholder to replace.
        var drawingsPart = worksheetPart.DrawingsPart;
        var worksheetDrawing = drawingsPart?.WorksheetDrawing;
        if (drawingsPart is null || worksheetDrawing is null)
        {
            return;
        }

        // Looks inside each top-level anchor element for the first Shape whose non-visual name
        // matches exactly and case-sensitively. A shape named "school logo" would not match.
        var placeholderShape = worksheetDrawing.ChildElements
            .OfType<OpenXmlCompositeElement>()
            .SelectMany(element => element.Descendants<Shape>())
            .FirstOrDefault(shape =>
                string.Equals(shape.NonVisualShapeProperties?.NonVisualDrawingProperties?.Name?.Value, "School Logo", StringComparison.Ordinal));
        if (placeholderShape is null)
        {
            return;
        }

        // The image part belongs to the drawings part, so the relationship id given to the Blip
        // resolves from this drawing's XML.
        var logoPart = drawingsPart.AddImagePart(imagePartType);
        using (var logoStream = File.OpenRead(schoolLogoPath))
        {
            logoPart.FeedData(logoStream);
        }

        var sourceNonVisualProperties = placeholderShape.NonVisualShapeProperties?.NonVisualDrawingProperties;
        // Deep-cloned because the placeholder and its children are removed below, and OpenXML
        // elements that still have a parent cannot be attached elsewhere. A plain rectangle
        // geometry is used when the shape has no properties.
        var sourceShapeProperties = placeholderShape.ShapeProperties?.CloneNode(true) as ShapeProperties;
        sourceShapeProperties ??= new ShapeProperties(new PresetGeometry(new AdjustValueList())
        {
            Preset = ShapeTypeValues.Rectangle
        });

        var picture = new Picture(
            new NonVisualPictureProperties(
                new NonVisualDrawingProperties
                {
                    Id = sourceNonVisualProperties?.Id?.Value ?? 4U,
                    Name = "School Logo"
                },
                new NonVisualPictureDrawingProperties(
                    new PictureLocks
                    {
                        NoChangeAspect = true
                    })),
            new BlipFill(
                new Blip
                {
                    Embed = drawingsPart.GetIdOfPart(logoPart),
                    CompressionState = BlipCompressionValues.Print
                },
                new Stretch(new FillRectangle())),
            sourceShapeProperties);

        // The insert must come before Remove, because once the shape is detached there is no
        // position left to insert relative to.
        placeholderShape.InsertBeforeSelf(picture);
        placeholderShape.Remove();
        // Writes the changed drawing XML back to its part.
        worksheetDrawing.Save();
    }

    /// <summary>
    /// Maps a file extension, compared case-insensitively, to an image part type; for example
    /// "Logo.JPG" gives ".jpg" and then Jpeg. On false the out value is still Png, so callers must
    /// check the return value.
    /// </summary>
    private static bool TryGetClassRecordImagePartType(string imagePath, out PartTypeInfo imagePartType)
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
    /// Walks every sheet in workbook order. On TERM sheets it unlocks the score input cells, then
    /// it locks and hides every formula cell, then it turns on sheet protection. Throws if the
    /// template has no styles part.
    /// </summary>
    private static void ApplyClassRecordFormulaProtection(WorkbookPart workbookPart)
    {
        var workbookStylesPart = workbookPart.WorkbookStylesPart ?? throw new InvalidOperationException("The class record template is missing workbook styles.");
        var styleCache = new Dictionary<(uint SourceStyleIndex, bool Locked, bool Hidden), uint>();

        foreach (var sheet in workbookPart.Workbook.Sheets?.Elements<Sheet>() ?? Enumerable.Empty<Sheet>())
        {
            // Skips sheets with no relationship id and parts that are not worksheets.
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
            if (IsClassRecordTermSheet(sheet.Name?.Value))
            {
                // The unlock runs before the formula pass, so a formula cell in a score column
                // ends up locked. Its unlocked clone index becomes the source for a further locked
                // and hidden clone.
                ApplyClassRecordEditableScoreStyles(workbookPart, worksheet, styleCache);
            }

            foreach (var cell in worksheet.Descendants<XCell>().Where(cell => cell.CellFormula is not null))
            {
                cell.StyleIndex = GetOrCreateClassRecordProtectionStyle(workbookPart, styleCache, cell, locked: true, hidden: true);
            }

            ProtectClassRecordWorksheet(worksheet);
            worksheet.Save();
        }

        // Saved once after all sheets, since the new formats from every sheet accumulate in this
        // one stylesheet.
        workbookStylesPart.Stylesheet.Save();
    }

    /// <summary>
    /// Matches case-insensitively, so "term2" counts while "TERM4" or "Term 1" do not.
    /// </summary>
    private static bool IsClassRecordTermSheet(string? sheetName)
    {
        return string.Equals(sheetName, "TERM1", StringComparison.OrdinalIgnoreCase)
            || string.Equals(sheetName, "TERM2", StringComparison.OrdinalIgnoreCase)
            || string.Equals(sheetName, "TERM3", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Unlocks row 10, the row written by WriteClassRecordTemplateHpsRow. It also unlocks rows 12
    /// through ClassRecordTemplateMaleEndRow and 63 through ClassRecordTemplateFemaleEndRow. Row
    /// 11, which holds the weight labels, stays locked.
    /// </summary>
    private static void ApplyClassRecordEditableScoreStyles(
        WorkbookPart workbookPart,
        XWorksheet worksheet,
        IDictionary<(uint SourceStyleIndex, bool Locked, bool Hidden), uint> styleCache)
    {
        ApplyClassRecordEditableScoreStyles(workbookPart, worksheet, styleCache, row: 10);

        for (var row = 12; row <= ClassRecordTemplateMaleEndRow; row++)
        {
            ApplyClassRecordEditableScoreStyles(workbookPart, worksheet, styleCache, row);
        }

        for (var row = 63; row <= ClassRecordTemplateFemaleEndRow; row++)
        {
            ApplyClassRecordEditableScoreStyles(workbookPart, worksheet, styleCache, row);
        }
    }

    private static void ApplyClassRecordEditableScoreStyles(
        WorkbookPart workbookPart,
        XWorksheet worksheet,
        IDictionary<(uint SourceStyleIndex, bool Locked, bool Hidden), uint> styleCache,
        int row)
    {
        foreach (var column in ClassRecordTemplateWrittenColumns
            .Concat(ClassRecordTemplatePerformanceColumns)
            .Concat(ClassRecordTemplateAssessmentColumns))
        {
            // Cells missing from the template are created so they can carry the unlocked style.
            var cell = GetOrCreateCell(worksheet, row, column);
            cell.StyleIndex = GetOrCreateClassRecordProtectionStyle(workbookPart, styleCache, cell, locked: false, hidden: false);
        }
    }

    /// <summary>
    /// Returns the index of a cell format equal to the cell's current format plus the requested
    /// protection. For example, with 40 formats, the first request for style 5 unlocked appends a
    /// clone and returns 40. Later requests for style 5 unlocked return 40 from the cache.
    /// </summary>
    private static uint GetOrCreateClassRecordProtectionStyle(
        WorkbookPart workbookPart,
        IDictionary<(uint SourceStyleIndex, bool Locked, bool Hidden), uint> styleCache,
        XCell cell,
        bool locked,
        bool hidden)
    {
        // A cell without a StyleIndex uses format 0, the default.
        var sourceStyleIndex = cell.StyleIndex?.Value ?? 0U;
        var cacheKey = (sourceStyleIndex, locked, hidden);
        if (styleCache.TryGetValue(cacheKey, out var cachedStyleIndex))
        {
            return cachedStyleIndex;
        }

        var cellFormats = (workbookPart.WorkbookStylesPart ?? throw new InvalidOperationException("The class record template is missing workbook styles.")).Stylesheet.CellFormats
            ?? throw new InvalidOperationException("The class record template is missing cell formats.");
        // An index beyond the existing formats starts from a blank format instead of throwing.
        var sourceFormat = sourceStyleIndex < cellFormats.Count()
            ? (XCellFormat)cellFormats.ElementAt((int)sourceStyleIndex).CloneNode(true)
            : new XCellFormat();
        sourceFormat.ApplyProtection = true;
        sourceFormat.Protection = new Protection
        {
            Locked = locked,
            Hidden = hidden
        };

        cellFormats.AppendChild(sourceFormat);
        // The Count attribute is rewritten to the real child count, so Count minus one is the
        // index of the format just appended.
        cellFormats.Count = (uint)cellFormats.Count();
        var newStyleIndex = cellFormats.Count!.Value - 1U;
        styleCache[cacheKey] = newStyleIndex;
        return newStyleIndex;
    }

    /// <summary>
    /// Replaces any existing protection element with one that only sets Sheet, so no password
    /// attribute is written.
    /// </summary>
    private static void ProtectClassRecordWorksheet(XWorksheet worksheet)
    {
        worksheet.GetFirstChild<SheetProtection>()?.Remove();
        var protection = new SheetProtection
        {
            Sheet = true
        };

        // Placed right after the cell data, where the worksheet schema orders sheet protection.
        // The element is prepended only when the sheet has no SheetData.
        var sheetData = worksheet.GetFirstChild<SheetData>();
        if (sheetData is not null)
        {
            worksheet.InsertAfter(protection, sheetData);
        }
        else
        {
            worksheet.PrependChild(protection);
        }
    }

    /// <summary>
    /// Uses the provider's context, or an all-empty one when the provider is unset or returns null.
    /// In that case the fixed template cells are written as empty text rather than left with their
    /// template values.
    /// </summary>
    private void WriteClassRecordTemplateMetadata(XWorksheet worksheet, int quarterIndex, string quarterLabel, ClassRecordEntry? selectedClass)
    {
        var context = ClassRecordExportProfileContextProvider?.Invoke()
            ?? new ClassRecordExportProfileContext(string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);

        SetTextCell(worksheet, "G4", context.Region);
        SetTextCell(worksheet, "L4", context.Division);
        SetTextCell(worksheet, "G5", context.SchoolName);
        SetTextCell(worksheet, "S5", context.SchoolId);
        SetTextCell(worksheet, "Z5", context.SchoolYear);
        SetTextCell(worksheet, "A7", GetClassRecordTemplateTermTitle(quarterIndex, quarterLabel));
        SetTextCell(worksheet, "J7", BuildClassRecordTemplateGradeSection(selectedClass));
        SetTextCell(worksheet, "Q7", context.TeacherName);
        SetTextCell(worksheet, "Z7", selectedClass?.SubjectName?.Trim() ?? string.Empty);
    }

    /// <summary>
    /// Component titles go in row 8, score labels in row 9 and weight labels in row 11. Component
    /// percentages go in row 10 as fractions, so 30 becomes 0.3 in M10. If the percentages cannot
    /// be read, those three cells keep their template values.
    /// </summary>
    private void WriteClassRecordTemplateHeaders(XWorksheet worksheet, ClassRecordTemplateExportLayout layout)
    {
        SetTextCell(worksheet, "F8", ClassRecordComponent1Header);
        SetTextCell(worksheet, "N8", ClassRecordComponent2Header);
        SetTextCell(worksheet, "T8", ClassRecordComponent3Header);
        SetTextCell(worksheet, "AA8", ClassRecordFinalGradeHeader);
        WriteClassRecordTemplateScoreHeaderLabels(worksheet, layout);
        WriteClassRecordTemplateAssessmentWeightLabels(worksheet, layout, GetClassRecordAssessmentWeightValues());

        if (TryGetClassRecordComponentPercentages(out var wwPercentage, out var ptPercentage, out var qaPercentage, out _))
        {
            SetNumberCell(worksheet, "M10", wwPercentage / 100d);
            SetNumberCell(worksheet, "S10", ptPercentage / 100d);
            SetNumberCell(worksheet, "Y10", qaPercentage / 100d);
        }
    }

    /// <summary>
    /// Row 11 is cleared across every assessment column first, so template columns the layout does
    /// not use end up blank.
    /// </summary>
    private static void WriteClassRecordTemplateAssessmentWeightLabels(
        XWorksheet worksheet,
        ClassRecordTemplateExportLayout layout,
        IReadOnlyList<double> assessmentWeights)
    {
        foreach (var column in ClassRecordTemplateAssessmentColumns)
        {
            ClearCellValue(GetOrCreateCell(worksheet, 11, column));
        }

        foreach (var column in layout.Assessment.ScoreColumns)
        {
            // A column's position in ClassRecordTemplateAssessmentSourceIndices picks its weight.
            // A source index found second uses assessmentWeights[1], and 25 is written as "25%",
            // while 12.345 becomes "12.35%". Unlisted source indices and positions past the weight
            // count stay blank.
            var sourceIndex = System.Array.IndexOf(ClassRecordTemplateAssessmentSourceIndices, column.SourceIndex);
            if (sourceIndex >= 0 &&
                sourceIndex < assessmentWeights.Count)
            {
                SetTextCell(
                    worksheet,
                    11,
                    column.TargetColumn,
                    assessmentWeights[sourceIndex].ToString("0.##", CultureInfo.InvariantCulture) + "%");
            }
        }
    }

    private static void WriteClassRecordTemplateScoreHeaderLabels(XWorksheet worksheet, ClassRecordTemplateExportLayout layout)
    {
        WriteClassRecordTemplateScoreHeaderLabels(worksheet, layout.Written);
        WriteClassRecordTemplateScoreHeaderLabels(worksheet, layout.Performance);
        WriteClassRecordTemplateScoreHeaderLabels(worksheet, layout.Assessment);
    }

    /// <summary>
    /// Clears every slot the component owns in row 9, then writes only the mapped columns. A label
    /// such as "20" is stored as a number, while "Quiz A" is stored as text.
    /// </summary>
    private static void WriteClassRecordTemplateScoreHeaderLabels(XWorksheet worksheet, ClassRecordTemplateComponentLayout component)
    {
        foreach (var column in component.AllScoreColumns)
        {
            ClearCellValue(GetOrCreateCell(worksheet, 9, column));
        }

        foreach (var column in component.ScoreColumns)
        {
            // The invariant culture with NumberStyles.Float accepts "1.5" but not "1,5", which is
            // written as text.
            if (double.TryParse(column.Label, NumberStyles.Float, CultureInfo.InvariantCulture, out var numericLabel))
            {
                SetNumberCell(worksheet, 9, column.TargetColumn, numericLabel);
            }
            else
            {
                SetTextCell(worksheet, 9, column.TargetColumn, column.Label);
            }
        }
    }

    /// <summary>
    /// Clears row 10's input cells, then writes each component's mapped values followed by its
    /// total and PS cells.
    /// </summary>
    private static void WriteClassRecordTemplateHpsRow(XWorksheet worksheet, ObservableCollection<double?> values, ClassRecordTemplateExportLayout layout)
    {
        ClearClassRecordTemplateInputCells(worksheet, 10);
        WriteClassRecordTemplateMappedValues(worksheet, 10, values, layout.Written.ScoreColumns);
        WriteClassRecordTemplateHpsComputedValues(worksheet, 10, values, layout.Written);
        WriteClassRecordTemplateMappedValues(worksheet, 10, values, layout.Performance.ScoreColumns);
        WriteClassRecordTemplateHpsComputedValues(worksheet, 10, values, layout.Performance);
        WriteClassRecordTemplateMappedValues(worksheet, 10, values, layout.Assessment.ScoreColumns);
        WriteClassRecordTemplateHpsComputedValues(worksheet, 10, values, layout.Assessment);
    }

    /// <summary>
    /// Sums the values at each score column's SourceIndex. ElementAtOrDefault gives null past the
    /// end of the collection, so missing indices are skipped like blanks. For example, 10, null and
    /// 20 give a total of 30 and a PS of 100.
    /// </summary>
    private static void WriteClassRecordTemplateHpsComputedValues(
        XWorksheet worksheet,
        int row,
        ObservableCollection<double?> values,
        ClassRecordTemplateComponentLayout component)
    {
        double total = 0;
        var hasValue = false;
        foreach (var column in component.ScoreColumns)
        {
            var value = values.ElementAtOrDefault(column.SourceIndex);
            if (value.HasValue)
            {
                total += value.Value;
                hasValue = true;
            }
        }

        // With at least one value, PS is 100 when the total is positive and 0 otherwise. With no
        // values at all, both cells are cleared instead of showing 0.
        if (hasValue)
        {
            SetNumberCell(worksheet, row, component.TotalColumn, total);
            SetNumberCell(worksheet, row, component.PsColumn, total > 0 ? 100 : 0);
        }
        else
        {
            ClearCellValue(GetOrCreateCell(worksheet, row, component.TotalColumn));
            ClearCellValue(GetOrCreateCell(worksheet, row, component.PsColumn));
        }
    }

    /// <summary>
    /// Fills a block of rows from startRow to endRow and returns how many students did not fit. For
    /// example, rows 12 to 61 give a capacity of 50, and 53 students leave 50 visible and return 3.
    /// </summary>
    private int WriteClassRecordTemplateStudentSection(
        XWorksheet worksheet,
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
        var rowCapacity = endRow - startRow + 1;
        var visibleCount = Math.Min(students.Count, rowCapacity);

        // Resets every row in the block so no earlier content survives. It also hides rows past
        // the visible count while still numbering them.
        for (var offset = 0; offset < rowCapacity; offset++)
        {
            var rowNumber = startRow + offset;
            SetClassRecordTemplateRowHidden(worksheet, rowNumber, offset >= visibleCount);
            SetNumberCell(worksheet, rowNumber, 1, offset + 1);
            ClearCellValue(GetOrCreateCell(worksheet, rowNumber, 2));
            ClearClassRecordTemplateInputCells(worksheet, rowNumber);
            ClearClassRecordTemplateComputedCells(worksheet, rowNumber, layout);
            ClearCellValue(GetOrCreateCell(worksheet, rowNumber, 27));
        }

        // Only the visible rows receive names, scores and computed values.
        for (var index = 0; index < visibleCount; index++)
        {
            var rowNumber = startRow + index;
            var student = students[index];
            var quarterPrefix = GetClassRecordQuarterPrefix(quarterIndex);

            SetNumberCell(worksheet, rowNumber, 1, index + 1);
            SetTextCell(worksheet, rowNumber, 2, GetClassRecordStudentDisplayName(student));

            // The student's values for this quarter are written through each component's column
            // map. The student and quarter prefix are passed along with them.
            var values = GetClassRecordStudentValuesForQuarter(student, quarterIndex);
            WriteClassRecordTemplateMappedValues(worksheet, rowNumber, values, layout.Written.ScoreColumns, student, quarterPrefix);
            WriteClassRecordTemplateMappedValues(worksheet, rowNumber, values, layout.Performance.ScoreColumns, student, quarterPrefix);
            WriteClassRecordTemplateMappedValues(worksheet, rowNumber, values, layout.Assessment.ScoreColumns, student, quarterPrefix);

            WriteClassRecordTemplateComputedValues(
                worksheet,
                rowNumber,
                values,
                hpsRow,
                gradedRow,
                assessmentWeights,
                componentPercentages,
                student,
                quarterPrefix,
                layout);
            // Column 27 (AA) is the TERM GRADE: the transmuted grade the gradesheet also shows.
            WriteNullableClassRecordTemplateValue(GetOrCreateCell(worksheet, rowNumber, 27), GetClassRecordGradesheetTermGrade(student, quarterIndex));
        }

        return Math.Max(0, students.Count - rowCapacity);
    }

    /// <summary>
    /// Writes total, PS and WS cells for each component in turn. The three calls differ only in
    /// componentIndex, which is 0, 1 and 2, and in the component layout.
    /// </summary>
    private void WriteClassRecordTemplateComputedValues(
        XWorksheet worksheet,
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
            componentIndex: 0,
            component: layout.Written);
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
            componentIndex: 1,
            component: layout.Performance);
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
            componentIndex: 2,
            component: layout.Assessment);
    }

    /// <summary>
    /// Used by the reset loop so hidden and refilled rows carry no stale computed cells.
    /// </summary>
    private static void ClearClassRecordTemplateComputedCells(XWorksheet worksheet, int row, ClassRecordTemplateExportLayout layout)
    {
        ClearClassRecordTemplateComponentComputedCells(worksheet, row, layout.Written);
        ClearClassRecordTemplateComponentComputedCells(worksheet, row, layout.Performance);
        ClearClassRecordTemplateComponentComputedCells(worksheet, row, layout.Assessment);
    }

    /// <summary>
    /// Clears the total, PS and WS cells for one component. GetOrCreateCell means the cells exist
    /// afterwards even where the template had none.
    /// </summary>
    private static void ClearClassRecordTemplateComponentComputedCells(
        XWorksheet worksheet,
        int row,
        ClassRecordTemplateComponentLayout component)
    {
        ClearCellValue(GetOrCreateCell(worksheet, row, component.TotalColumn));
        ClearCellValue(GetOrCreateCell(worksheet, row, component.PsColumn));
        ClearCellValue(GetOrCreateCell(worksheet, row, component.WsColumn));
    }
}
