/*
 * Post-processes an OpenXML gradesheet workbook after rows are deleted and student data is laid
 * out. It shifts every row-based reference on the sheet, then writes a final-grade, descriptor and
 * remark formula into each student row. It also creates the cell styles that lock or unlock those
 * cells and prepares the workbook so Excel recalculates it when opened. Within one formula pass,
 * the four per-row steps share a single style cache, and the stylesheet is saved once after the
 * loop. A separate routine swaps the header logo images in a class-ranking drawing and repositions
 * them.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing.Spreadsheet;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Core.Models;
namespace CyreDor.Application.ViewModels;
public partial class QuarterViewModel : ObservableObject
{
    /// <summary>
    /// Shifts every sheet-level row reference after rows startRow..endRow (rowsDeleted of them)
    /// have been removed. When the adjusted reference comes back empty, merge cells, conditional
    /// formats and data validations are removed. The sheet dimension, autofilters and hyperlinks
    /// instead keep their old reference.
    /// </summary>
    private static void UpdateWorksheetReferencesAfterRowDelete(
        Worksheet worksheet,
        int startRow,
        int endRow,
        int rowsDeleted)
    {
        SheetDimension? sheetDimension = worksheet.GetFirstChild<SheetDimension>();
        if (!string.IsNullOrWhiteSpace(sheetDimension?.Reference?.Value))
        {
            string? adjustedReference = AdjustReferenceForDeletedRows(
                sheetDimension.Reference.Value,
                startRow,
                endRow,
                rowsDeleted);
            if (!string.IsNullOrWhiteSpace(adjustedReference))
            {
                sheetDimension.Reference = adjustedReference;
            }
        }

        foreach (MergeCells mergeCells in worksheet.Elements<MergeCells>())
        {
            // The children are copied to a list so that removing a merge cell does not disturb the
            // enumeration.
            foreach (MergeCell mergeCell in mergeCells.Elements<MergeCell>().ToList())
            {
                string? adjustedReference = AdjustReferenceForDeletedRows(
                    mergeCell.Reference?.Value,
                    startRow,
                    endRow,
                    rowsDeleted);
                if (string.IsNullOrWhiteSpace(adjustedReference))
                {
                    mergeCell.Remove();
                    continue;
                }

                mergeCell.Reference = adjustedReference;
            }

            // The count attribute is recomputed from the remaining children so it stays in step
            // with any removals above.
            mergeCells.Count = (uint)mergeCells.Elements<MergeCell>().Count();
        }

        // The list copy allows whole conditional-formatting blocks to be removed while looping;
        // each block's space-separated range list is adjusted as one string.
        foreach (ConditionalFormatting conditionalFormatting in worksheet.Elements<ConditionalFormatting>().ToList())
        {
            string? adjustedReference = AdjustReferenceListForDeletedRows(
                conditionalFormatting.SequenceOfReferences?.InnerText,
                startRow,
                endRow,
                rowsDeleted);
            if (string.IsNullOrWhiteSpace(adjustedReference))
            {
                conditionalFormatting.Remove();
                continue;
            }

            conditionalFormatting.SequenceOfReferences = new ListValue<StringValue>
            {
                InnerText = adjustedReference,
            };
        }

        foreach (DataValidations dataValidations in worksheet.Elements<DataValidations>())
        {
            foreach (DataValidation dataValidation in dataValidations.Elements<DataValidation>().ToList())
            {
                string? adjustedReference = AdjustReferenceListForDeletedRows(
                    dataValidation.SequenceOfReferences?.InnerText,
                    startRow,
                    endRow,
                    rowsDeleted);
                if (string.IsNullOrWhiteSpace(adjustedReference))
                {
                    dataValidation.Remove();
                    continue;
                }

                dataValidation.SequenceOfReferences = new ListValue<StringValue>
                {
                    InnerText = adjustedReference,
                };
            }

            // The validation count is refreshed after removals, as is done for merge cells.
            dataValidations.Count = (uint)dataValidations.Elements<DataValidation>().Count();
        }

        foreach (AutoFilter autoFilter in worksheet.Elements<AutoFilter>())
        {
            string? adjustedReference = AdjustReferenceForDeletedRows(
                autoFilter.Reference?.Value,
                startRow,
                endRow,
                rowsDeleted);
            if (!string.IsNullOrWhiteSpace(adjustedReference))
            {
                autoFilter.Reference = adjustedReference;
            }
        }

        foreach (Hyperlink hyperlink in worksheet.Descendants<Hyperlink>())
        {
            string? adjustedReference = AdjustReferenceForDeletedRows(
                hyperlink.Reference?.Value,
                startRow,
                endRow,
                rowsDeleted);
            if (!string.IsNullOrWhiteSpace(adjustedReference))
            {
                hyperlink.Reference = adjustedReference;
            }
        }

        // Page breaks are adjusted here directly rather than through the reference helpers,
        // because their Id is a plain row number.
        foreach (Break pageBreak in worksheet.Descendants<Break>().ToList())
        {
            // A break with no Id is treated as row 0, so when startRow is positive it is left
            // untouched. Example with startRow 20, endRow 22 and rowsDeleted 3: a break at row 21
            // is removed, a break at 30 becomes 27, and a break at 10 stays.
            int rowIndex = (int?)pageBreak.Id?.Value ?? 0;
            if (rowIndex >= startRow && rowIndex <= endRow)
            {
                pageBreak.Remove();
                continue;
            }

            if (rowIndex > endRow)
            {
                pageBreak.Id = (uint)(rowIndex - rowsDeleted);
            }
        }

        foreach (CellFormula cellFormula in worksheet.Descendants<CellFormula>())
        {
            // Empty formulas are skipped; every other formula's text is rewritten for the deleted
            // rows.
            if (string.IsNullOrWhiteSpace(cellFormula.Text))
            {
                continue;
            }

            cellFormula.Text = AdjustFormulaForDeletedRows(
                cellFormula.Text,
                startRow,
                endRow,
                rowsDeleted);
        }
    }

    /// <summary>
    /// DPI is normalized first, then the row-break counts are resynced; the break counts must
    /// reflect any breaks removed by a preceding row delete.
    /// </summary>
    private static void NormalizeGradesheetWorksheetForExcel(Worksheet worksheet)
    {
        NormalizePageSetupDpi(worksheet);
        SynchronizeRowBreakCounts(worksheet);
    }

    private static void NormalizePageSetupDpi(Worksheet worksheet)
    {
        PageSetup? pageSetup = worksheet.GetFirstChild<PageSetup>();
        if (pageSetup is null)
        {
            return;
        }

        pageSetup.HorizontalDpi = NormalizePageSetupDpiValue(pageSetup.HorizontalDpi?.Value);
        pageSetup.VerticalDpi = NormalizePageSetupDpiValue(pageSetup.VerticalDpi?.Value);
    }

    private static uint NormalizePageSetupDpiValue(uint? dpi)
    {
        // A missing DPI, or one outside 1..2400, becomes 300. For example, 0 or 4800 becomes 300,
        // while 600 is kept.
        return dpi is >= 1 and <= 2400 ? dpi.GetValueOrDefault() : 300U;
    }

    private static void SynchronizeRowBreakCounts(Worksheet worksheet)
    {
        foreach (RowBreaks rowBreaks in worksheet.Elements<RowBreaks>().ToList())
        {
            List<Break> pageBreaks = rowBreaks.Elements<Break>().ToList();
            // A RowBreaks element left with no breaks is dropped rather than kept with a count of
            // zero.
            if (pageBreaks.Count == 0)
            {
                rowBreaks.Remove();
                continue;
            }

            rowBreaks.Count = (uint)pageBreaks.Count;
            // Count covers all breaks, but ManualBreakCount includes only breaks whose
            // ManualPageBreak flag is true.
            rowBreaks.ManualBreakCount = (uint)pageBreaks.Count(pageBreak => pageBreak.ManualPageBreak?.Value == true);
        }
    }

    private IReadOnlyList<GradesheetRemarkRule> CreateGradesheetRemarkRules()
    {
        // Rules with a blank label or with MinGrade above MaxGrade are discarded. Labels are
        // trimmed, and the survivors are ordered by MinGrade.
        var remarkRules = _remarksRules
            .Where(rule => !string.IsNullOrWhiteSpace(rule.Label) && rule.MinGrade <= rule.MaxGrade)
            .Select(rule => new GradesheetRemarkRule(rule.MinGrade, rule.MaxGrade, rule.Label.Trim()))
            .OrderBy(rule => rule.MinGrade)
            .ToList();
        if (remarkRules.Count > 0)
        {
            return remarkRules;
        }

        // With no usable configured rules, a fixed 75 cutoff is used: final quarters read RETAINED
        // or PROMOTED, and other quarters read FAILED or PASSED.
        return IsFinalQuarter
            ? new[]
            {
                new GradesheetRemarkRule(0, 74, "RETAINED"),
                new GradesheetRemarkRule(75, 100, "PROMOTED"),
            }
            : new[]
            {
                new GradesheetRemarkRule(0, 74, "FAILED"),
                new GradesheetRemarkRule(75, 100, "PASSED"),
            };
    }

    private static void ApplyGradesheetFinalGradeAndDescriptorFormulas(
        WorkbookPart workbookPart,
        Worksheet worksheet,
        int maleRowCount,
        int femaleRowCount,
        IReadOnlyList<GradesheetDescriptorRule> descriptorRules,
        IReadOnlyList<GradesheetRemarkRule> remarkRules)
    {
        // One cache spans all rows and all four steps, so each distinct combination of base style,
        // number format, lock and hide flags adds only one new CellFormat.
        Dictionary<GradesheetStyleKey, uint> styleCache = [];
        foreach (int rowIndex in GetGradesheetStudentRows(maleRowCount, femaleRowCount))
        {
            ApplyGradesheetEditableStudentStyles(workbookPart, worksheet, styleCache, rowIndex);
            ApplyGradesheetFinalGradeFormula(workbookPart, worksheet, styleCache, rowIndex);
            ApplyGradesheetDescriptorFormula(workbookPart, worksheet, styleCache, rowIndex, descriptorRules);
            ApplyGradesheetRemarkFormula(workbookPart, worksheet, styleCache, rowIndex, remarkRules);
        }

        AllowGradesheetPasting(worksheet);
        // The stylesheet is saved once at the end, because GetOrCreateGradesheetStyle only appends
        // formats in memory.
        workbookPart.WorkbookStylesPart?.Stylesheet.Save();
    }

    private static IEnumerable<int> GetGradesheetStudentRows(int maleRowCount, int femaleRowCount)
    {
        // Each block is capped at 50 rows, and negative counts become 0.
        int maleRowsToKeep = Math.Clamp(maleRowCount, 0, 50);
        int femaleRowsToKeep = Math.Clamp(femaleRowCount, 0, 50);

        // Male rows start at row 14. Female rows start two rows after the male start offset, so
        // one row is skipped between the blocks. For example, 30 males occupy rows 14–43, row 44
        // is skipped and females start at 45.
        for (int row = 14; row < 14 + maleRowsToKeep; row++)
        {
            yield return row;
        }

        int femaleStartRowAfterTrim = 15 + maleRowsToKeep;
        for (int row = femaleStartRowAfterTrim; row < femaleStartRowAfterTrim + femaleRowsToKeep; row++)
        {
            yield return row;
        }
    }

    private static void ApplyGradesheetEditableStudentStyles(
        WorkbookPart workbookPart,
        Worksheet worksheet,
        IDictionary<GradesheetStyleKey, uint> styleCache,
        int rowIndex)
    {
        // F:H are writable grade cells.
        ApplyProtectionToCellRange(workbookPart, worksheet, styleCache, rowIndex, 6, 8, null, locked: false, hidden: false);
    }

    private static void ApplyGradesheetFinalGradeFormula(
        WorkbookPart workbookPart,
        Worksheet worksheet,
        IDictionary<GradesheetStyleKey, uint> styleCache,
        int rowIndex)
    {
        // Keep the visible final grade blank until the writable quarterly grades are filled.
        // Once all three are present, show the rounded average with two decimals.
        Cell gradeCell = GetOrCreateCell(worksheet, GetCellReference(9, rowIndex));
        // Example for row 20 with F=88, G=90 and H=91: COUNT is 3, so the cell shows
        // ROUND(89.666…,2) = 89.67. If H20 is empty, COUNT is 2 and the cell shows "".
        gradeCell.CellFormula = new CellFormula($"IF(COUNT(F{rowIndex}:H{rowIndex})<3,\"\",ROUND(AVERAGE(F{rowIndex}:H{rowIndex}),2))");
        // Cached value, type and inline string are cleared so the cell holds only the formula and
        // Excel computes its value.
        gradeCell.CellValue = null;
        gradeCell.DataType = null;
        gradeCell.InlineString = null;

        // Number format 2 is Excel's built-in "0.00", matching the two-decimal rounding in the
        // formula.
        ApplyProtectionToCellRange(
            workbookPart,
            worksheet,
            styleCache,
            rowIndex,
            9,
            9,
            numberFormatId: 2,
            locked: true,
            hidden: true);
    }

    private static void ApplyGradesheetDescriptorFormula(
        WorkbookPart workbookPart,
        Worksheet worksheet,
        IDictionary<GradesheetStyleKey, uint> styleCache,
        int rowIndex,
        IReadOnlyList<GradesheetDescriptorRule> descriptorRules)
    {
        // Column J receives the descriptor chosen from the rounded final grade in column I.
        Cell remarkCell = GetOrCreateCell(worksheet, GetCellReference(10, rowIndex));
        remarkCell.CellFormula = new CellFormula(BuildGradesheetDescriptorFormula(rowIndex, descriptorRules));
        remarkCell.CellValue = null;
        remarkCell.DataType = null;
        remarkCell.InlineString = null;

        ApplyProtectionToCellRange(
            workbookPart,
            worksheet,
            styleCache,
            rowIndex,
            10,
            10,
            numberFormatId: null,
            locked: true,
            hidden: true);
    }

    /// <summary>
    /// Column K gets the remark, using the same pattern as the descriptor: formula set, cached
    /// content cleared, then the style applied.
    /// </summary>
    private static void ApplyGradesheetRemarkFormula(
        WorkbookPart workbookPart,
        Worksheet worksheet,
        IDictionary<GradesheetStyleKey, uint> styleCache,
        int rowIndex,
        IReadOnlyList<GradesheetRemarkRule> remarkRules)
    {
        // Keep the remarks cell locked and hidden.
        Cell remarkCell = GetOrCreateCell(worksheet, GetCellReference(11, rowIndex));
        remarkCell.CellFormula = new CellFormula(BuildGradesheetRemarkFormula(rowIndex, remarkRules));
        remarkCell.CellValue = null;
        remarkCell.DataType = null;
        remarkCell.InlineString = null;

        ApplyProtectionToCellRange(
            workbookPart,
            worksheet,
            styleCache,
            rowIndex,
            11,
            11,
            numberFormatId: null,
            locked: true,
            hidden: true);
    }

    private static void AddGradesheetSignatureRow(
        WorkbookPart workbookPart,
        Worksheet worksheet,
        int rowIndex)
    {
        // This row uses its own style cache, separate from the one used in the student-row pass.
        Dictionary<GradesheetStyleKey, uint> styleCache = [];
        // Columns A through K are cleared before the caption is placed in column C, so no template
        // content remains on the row.
        for (int columnIndex = 1; columnIndex <= 11; columnIndex++)
        {
            ClearCellContent(GetOrCreateCell(worksheet, $"{GetColumnName(columnIndex)}{rowIndex}"));
        }

        SetCellText(worksheet, GetCellReference(3, rowIndex), "Subject Teacher's Signature");
        // The whole A:K span is locked but not hidden.
        ApplyProtectionToCellRange(
            workbookPart,
            worksheet,
            styleCache,
            rowIndex,
            1,
            11,
            numberFormatId: null,
            locked: true,
            hidden: false);
    }

    private static string BuildGradesheetRemarkFormula(int rowIndex, IReadOnlyList<GradesheetRemarkRule> remarkRules)
    {
        string gradeReference = GetCellReference(9, rowIndex);
        string formula = "\"\"";
        // Rules are wrapped from the highest MinGrade down, so each new IF becomes the outer test
        // and the lowest range ends up checked first. With the default rules, 0–74 "FAILED" is
        // tested before 75–100 "PASSED". A grade matching no range falls through to "".
        foreach (GradesheetRemarkRule rule in remarkRules
            .Where(rule => !string.IsNullOrWhiteSpace(rule.Label))
            .OrderByDescending(rule => rule.MinGrade))
        {
            // The grade is rounded to a whole number before comparing. For example, I=74.5 rounds
            // to 75 and falls in the 75–100 rule.
            formula = $"IF(AND(ROUND({gradeReference},0)>={rule.MinGrade},ROUND({gradeReference},0)<={rule.MaxGrade}),\"{EscapeFormulaText(rule.Label)}\",{formula})";
        }

        return $"IF({gradeReference}=\"\",\"\",{formula})";
    }

    private static string BuildGradesheetDescriptorFormula(int rowIndex, IReadOnlyList<GradesheetDescriptorRule> descriptorRules)
    {
        string formula = "\"\"";
        string gradeExpression = $"ROUND({GetCellReference(9, rowIndex)},0)";
        // Rules with no descriptor name are skipped, and nesting follows the same
        // descending-MinGrade wrapping as the remark formula.
        foreach (GradesheetDescriptorRule rule in descriptorRules
            .Where(rule => !string.IsNullOrWhiteSpace(rule.DescriptorName))
            .OrderByDescending(rule => rule.MinGrade))
        {
            // Bounds are written with FormatFormulaNumber so a value such as 89.5 appears as 89.5
            // whatever the current culture. Names are quote-escaped.
            formula = $"IF(AND({gradeExpression}>={FormatFormulaNumber(rule.MinGrade)},{gradeExpression}<={FormatFormulaNumber(rule.MaxGrade)}),\"{EscapeFormulaText(rule.DescriptorName)}\",{formula})";
        }

        return $"IF({GetCellReference(9, rowIndex)}=\"\",\"\",{formula})";
    }

    private static string FormatFormulaNumber(double value)
    {
        // Uses invariant culture with up to eight decimals and no trailing zeros. For example,
        // 90.0 becomes "90" and 89.25 becomes "89.25".
        return value.ToString("0.########", CultureInfo.InvariantCulture);
    }

    private static string EscapeFormulaText(string value)
    {
        // Excel string literals escape a quote by doubling it. For example, He said "ok" becomes
        // He said ""ok"". Null is treated as empty.
        return (value ?? string.Empty).Replace("\"", "\"\"");
    }

    private static void ApplyProtectionToCellRange(
        WorkbookPart workbookPart,
        Worksheet worksheet,
        IDictionary<GradesheetStyleKey, uint> styleCache,
        int rowIndex,
        int startColumnIndex,
        int endColumnIndex,
        uint? numberFormatId,
        bool locked,
        bool hidden)
    {
        for (int columnIndex = startColumnIndex; columnIndex <= endColumnIndex; columnIndex++)
        {
            Cell cell = GetOrCreateCell(worksheet, $"{GetColumnName(columnIndex)}{rowIndex}");
            // The cell's current style serves as the base, so fonts, borders and fills are kept
            // and only the protection and number format change.
            cell.StyleIndex = GetOrCreateGradesheetStyle(workbookPart, styleCache, cell, numberFormatId, locked, hidden);
        }
    }

    private static uint GetOrCreateGradesheetStyle(
        WorkbookPart workbookPart,
        IDictionary<GradesheetStyleKey, uint> styleCache,
        Cell cell,
        uint? numberFormatId,
        bool locked,
        bool hidden)
    {
        // A cell with no style is treated as using format 0.
        uint baseStyleIndex = cell.StyleIndex?.Value ?? 0;
        GradesheetStyleKey key = new(baseStyleIndex, numberFormatId, locked, hidden);
        if (styleCache.TryGetValue(key, out uint existingStyleIndex))
        {
            return existingStyleIndex;
        }

        CellFormats cellFormats = (workbookPart.WorkbookStylesPart
            ?? throw new InvalidOperationException("The CyreDor gradesheet template is missing workbook styles.")).Stylesheet.CellFormats
            ?? throw new InvalidOperationException("The CyreDor gradesheet template is missing cell formats.");
        // The base format is deep-cloned when its index exists. Otherwise a blank CellFormat is
        // used, so an out-of-range style index does not throw.
        CellFormat cellFormat = baseStyleIndex < cellFormats.Count()
            ? (CellFormat)cellFormats.ElementAt((int)baseStyleIndex).CloneNode(deep: true)
            : new CellFormat();

        // The number format is overridden only when one is given; descriptor and remark cells pass
        // null and keep their base format.
        if (numberFormatId.HasValue)
        {
            cellFormat.NumberFormatId = numberFormatId.Value;
            cellFormat.ApplyNumberFormat = true;
        }

        cellFormat.ApplyProtection = true;
        cellFormat.Protection = new Protection
        {
            Locked = locked,
            Hidden = hidden,
        };

        cellFormats.AppendChild(cellFormat);
        // The new format is appended at the end, so its index is the new count minus one. For
        // example, 40 existing formats become 41, giving index 40.
        cellFormats.Count = (uint)cellFormats.Count();

        uint newStyleIndex = cellFormats.Count!.Value - 1;
        // The cache key includes the base index, so two cells that start with different styles get
        // separate derived formats.
        styleCache[key] = newStyleIndex;
        return newStyleIndex;
    }

    private static void AllowGradesheetPasting(Worksheet worksheet)
    {
        // Removes the first SheetProtection element from the worksheet, if there is one.
        worksheet.GetFirstChild<SheetProtection>()?.Remove();
    }

    private static void NormalizeGradesheetWorkbookForExcel(WorkbookPart workbookPart)
    {
        // The calculation chain is dropped before full recalculation is requested; Excel rebuilds
        // the chain when the part is absent.
        RemoveStaleCalculationChain(workbookPart);
        MarkWorkbookForFullRecalculation(workbookPart);
    }

    private static void RemoveStaleCalculationChain(WorkbookPart workbookPart)
    {
        if (workbookPart.CalculationChainPart is not null)
        {
            workbookPart.DeletePart(workbookPart.CalculationChainPart);
        }
    }

    private static void MarkWorkbookForFullRecalculation(WorkbookPart workbookPart)
    {
        CalculationProperties? calculationProperties = workbookPart.Workbook.CalculationProperties;
        if (calculationProperties is null)
        {
            calculationProperties = new CalculationProperties();

            DefinedNames? definedNames = workbookPart.Workbook.DefinedNames;
            if (definedNames is not null)
            {
                // CalculationProperties is placed after DefinedNames, or after Sheets when there
                // are none, to keep the workbook's schema element order.
                workbookPart.Workbook.InsertAfter(calculationProperties, definedNames);
            }
            else
            {
                workbookPart.Workbook.InsertAfter(calculationProperties, workbookPart.Workbook.Sheets);
            }
        }

        // Automatic mode plus forced full calculation on load makes Excel compute every formula
        // whose cached value was cleared above.
        calculationProperties.CalculationMode = CalculateModeValues.Auto;
        calculationProperties.ForceFullCalculation = true;
        calculationProperties.FullCalculationOnLoad = true;
    }

    private static void ReplaceClassRankingHeaderLogos(
        WorksheetPart worksheetPart,
        string divisionLogoPath,
        string? schoolLogoPath)
    {
        // A sheet with no drawing part or no drawing has no logos to replace, so the method
        // returns.
        DrawingsPart? drawingsPart = worksheetPart.DrawingsPart;
        WorksheetDrawing? drawing = drawingsPart?.WorksheetDrawing;
        if (drawingsPart is null || drawing is null)
        {
            return;
        }

        IReadOnlyList<(DocumentFormat.OpenXml.Drawing.Spreadsheet.Picture Picture, OpenXmlCompositeElement Anchor, int WidthEmu)> targets = GetClassRankingHeaderLogoTargets(drawing);
        if (targets.Count == 0)
        {
            return;
        }

        // With one logo target, it receives the school logo. With two or more, the first gets the
        // division logo and the last the school logo, and any in between are left unchanged.
        if (targets.Count == 1)
        {
            ReplacePictureImage(drawingsPart, targets[0].Picture, schoolLogoPath);
            ApplyClassRankingHeaderLogoLayout(worksheetPart.Worksheet, targets[0]);
        }
        else
        {
            // The mirrored left position is read from the first logo before that logo's layout is
            // applied, so it is based on the template's original anchor.
            long mirroredRightLogoLeftEmu = GetMirroredClassRankingRightLogoLeftEmu(worksheetPart.Worksheet, targets[0]);
            ReplacePictureImage(drawingsPart, targets[0].Picture, divisionLogoPath);
            ReplacePictureImage(drawingsPart, targets[^1].Picture, schoolLogoPath);
            ApplyClassRankingHeaderLogoLayout(worksheetPart.Worksheet, targets[0]);
            ApplyClassRankingHeaderLogoLayout(worksheetPart.Worksheet, targets[^1], mirroredRightLogoLeftEmu);
        }

        // The drawing is saved after all images and anchors are updated.
        drawing.Save();
    }
}
