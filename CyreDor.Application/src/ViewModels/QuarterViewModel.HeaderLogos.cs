/*
 * Repositions and resizes picture logos in a class-ranking worksheet header, swaps image files
 * into pictures and into a gradesheet logo placeholder shape, and rewrites cell references after
 * rows are deleted, all by editing Open XML drawing and worksheet elements directly. Horizontal
 * positions are computed in EMUs by summing column widths from the sheet's column definitions, so
 * GetWorksheetColumnWidthEmu underlies every left-edge and anchor-placement calculation.
 * GetClassRankingHeaderLogoTargets yields anchors sorted left to right, and
 * GetMirroredClassRankingRightLogoLeftEmu derives a left edge from one target that
 * ApplyClassRankingHeaderLogoLayout accepts as its optional absoluteLeftEmu. Image replacement
 * adds a new image part to the drawings part and points a blip at that part's relationship id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ClosedXML.Excel;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing.Spreadsheet;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using CyreDor.Core.Interfaces;
using CyreDor.Core.Models;
using Picture = DocumentFormat.OpenXml.Drawing.Spreadsheet.Picture;
using FromMarker = DocumentFormat.OpenXml.Drawing.Spreadsheet.FromMarker;

namespace CyreDor.Application.ViewModels;

public partial class QuarterViewModel : ObservableObject
{
    private static IReadOnlyList<(Picture Picture, OpenXmlCompositeElement Anchor, int StartColumn)> GetClassRankingHeaderLogoTargets(
        WorksheetDrawing worksheetDrawing)
    {
        // Each composite child of the drawing is treated as an anchor; anchors without a Picture
        // or with a missing or unparsable start column are dropped, and the rest are ordered by
        // start column so index 0 is the leftmost logo.
        return worksheetDrawing.ChildElements
            .OfType<OpenXmlCompositeElement>()
            .Select(anchor => (
                Picture: anchor.Elements<Picture>().FirstOrDefault(),
                Anchor: anchor,
                StartColumn: GetDrawingAnchorStartColumn(anchor)))
            .Where(target => target.Picture is not null && target.StartColumn >= 0)
            .Select(target => (target.Picture!, target.Anchor, target.StartColumn))
            .OrderBy(target => target.StartColumn)
            .ToList();
    }

    private static int GetDrawingAnchorStartColumn(OpenXmlCompositeElement anchor)
    {
        // Returns -1 when the from marker or its column text is absent or not an integer, which
        // the target filter uses to exclude the anchor.
        return int.TryParse(anchor.Elements<FromMarker>().FirstOrDefault()?.ColumnId?.Text, out var column)
            ? column
            : -1;
    }

    private static long GetMirroredClassRankingRightLogoLeftEmu(
        Worksheet worksheet,
        (Picture Picture, OpenXmlCompositeElement Anchor, int StartColumn) leftLogoTarget)
    {
        // Result puts the right logo's right edge as far before the average column's left edge as
        // the left logo starts after column A. Example: left logo at 100000, average column at
        // 2000000, size 500000 gives 2000000 - 100000 - 500000 = 1400000, so its right edge lands
        // at 1900000.
        var leftLogoAbsoluteStartEmu = GetDrawingAnchorAbsoluteLeftEmu(worksheet, leftLogoTarget.Anchor);
        var averageColumnLeftEmu = GetWorksheetColumnLeftEmu(worksheet, ClassRankingTemplateAverageColumn);

        // Clamped to 0 so a narrow sheet cannot produce a negative offset.
        return Math.Max(0, averageColumnLeftEmu - leftLogoAbsoluteStartEmu - ClassRankingHeaderLogoSizeEmu);
    }

    private static long GetDrawingAnchorAbsoluteLeftEmu(Worksheet worksheet, OpenXmlCompositeElement anchor)
    {
        var fromMarker = anchor.Elements<FromMarker>().FirstOrDefault();
        if (fromMarker is null)
            return 0;

        // A missing or unparsable column falls back to column 0 rather than failing.
        var column = int.TryParse(fromMarker.ColumnId?.Text, out var anchorColumn)
            ? anchorColumn
            : 0;
        var columnOffset = long.TryParse(
            fromMarker.ColumnOffset?.Text,
            NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out var parsedColumnOffset)
            ? parsedColumnOffset
            : 0;

        // Negative column offsets are ignored, so the result is never left of the anchor column's
        // own edge.
        return GetWorksheetColumnLeftEmu(worksheet, column) + Math.Max(0, columnOffset);
    }

    private static void ApplyClassRankingHeaderLogoLayout(
        Worksheet worksheet,
        (Picture Picture, OpenXmlCompositeElement Anchor, int StartColumn) target,
        long? absoluteLeftEmu = null)
    {
        // Crop removal and stretch fill come first so the bitmap fills the square frame set next;
        // these picture edits also carry into the clone made for a TwoCellAnchor below.
        RemovePictureCrop(target.Picture);
        EnsurePictureStretchFill(target.Picture);
        SetPictureTransformSize(target.Picture, ClassRankingHeaderLogoSizeEmu, ClassRankingHeaderLogoSizeEmu);

        var fromMarker = target.Anchor.Elements<FromMarker>().FirstOrDefault();
        if (fromMarker is null)
            return;

        // Every header logo is pinned to the first row with a fixed top offset, whatever row it
        // was anchored to.
        fromMarker.RowId = new RowId("0");
        fromMarker.RowOffset = new RowOffset(ClassRankingHeaderLogoTopOffsetEmu.ToString(CultureInfo.InvariantCulture));
        if (absoluteLeftEmu.HasValue)
            SetDrawingAnchorHorizontalPosition(worksheet, fromMarker, absoluteLeftEmu.Value);

        // A OneCellAnchor keeps its own extent, so the square size is written there as well as in
        // the picture transform.
        if (target.Anchor is OneCellAnchor oneCellAnchor)
        {
            var extent = oneCellAnchor.Elements<Extent>().FirstOrDefault();
            if (extent is null)
            {
                extent = new Extent();
                // The extent is inserted directly after the from marker, matching the order the
                // anchor schema expects.
                oneCellAnchor.InsertAfter(extent, fromMarker);
            }

            extent.Cx = ClassRankingHeaderLogoSizeEmu;
            extent.Cy = ClassRankingHeaderLogoSizeEmu;
        }
        else if (target.Anchor is TwoCellAnchor)
        {
            // A TwoCellAnchor would stretch the picture between its from and to cells, so it is
            // replaced by a OneCellAnchor with a fixed square extent; after this the target's
            // Anchor and Picture refer to the removed elements, not the new ones.
            var replacementAnchor = new OneCellAnchor(
                (FromMarker)fromMarker.CloneNode(true),
                new Extent
                {
                    Cx = ClassRankingHeaderLogoSizeEmu,
                    Cy = ClassRankingHeaderLogoSizeEmu
                },
                (Picture)target.Picture.CloneNode(true),
                new ClientData());

            target.Anchor.InsertBeforeSelf(replacementAnchor);
            target.Anchor.Remove();
        }
    }

    private static void SetDrawingAnchorHorizontalPosition(Worksheet worksheet, FromMarker fromMarker, long absoluteLeftEmu)
    {
        // Walks columns left to right, subtracting widths until the remaining distance falls
        // inside a column of nonzero width. Example: widths 100 and 200 with absoluteLeftEmu 250
        // leave 150 after column 0, and 150 < 200 stops at column 1 with offset 150.
        var remainingEmu = Math.Max(0, absoluteLeftEmu);
        var column = 0;

        for (; column < ClassRankingTemplateAverageColumn; column++)
        {
            var columnWidthEmu = GetWorksheetColumnWidthEmu(worksheet, column + 1);
            // Zero-width (hidden) columns never stop the walk, so a logo is not anchored to a
            // column that cannot show it.
            if (columnWidthEmu > 0 && remainingEmu < columnWidthEmu)
                break;

            remainingEmu = Math.Max(0, remainingEmu - columnWidthEmu);
        }

        // If the walk reaches ClassRankingTemplateAverageColumn without fitting, the marker uses
        // that column and the leftover distance as its offset.
        fromMarker.ColumnId = new ColumnId(column.ToString(CultureInfo.InvariantCulture));
        fromMarker.ColumnOffset = new ColumnOffset(remainingEmu.ToString(CultureInfo.InvariantCulture));
    }

    private static long GetWorksheetColumnLeftEmu(Worksheet worksheet, int zeroBasedColumnIndex)
    {
        // Sums one-based columns 1 through zeroBasedColumnIndex, which is the left edge of that
        // zero-based column; index 0 or below yields 0.
        var width = 0L;

        for (int column = 1; column <= zeroBasedColumnIndex; column++)
            width += GetWorksheetColumnWidthEmu(worksheet, column);

        return width;
    }

    private static long GetWorksheetColumnWidthEmu(Worksheet worksheet, int oneBasedColumnIndex)
    {
        var columns = worksheet.GetFirstChild<Columns>();
        var column = columns is null ? null : FindWorksheetColumn(columns, oneBasedColumnIndex);

        // Hidden columns contribute no width.
        if (column?.Hidden?.Value == true)
            return 0;

        // Width falls back from the column definition to the sheet default and then to
        // ClassRankingDefaultColumnWidth.
        var widthExcel = column?.Width?.Value
            ?? worksheet.SheetFormatProperties?.DefaultColumnWidth?.Value
            ?? ClassRankingDefaultColumnWidth;

        return ConvertExcelColumnWidthToEmu(widthExcel);
    }

    private static long ConvertExcelColumnWidthToEmu(double width)
    {
        if (width <= 0)
            return 0;

        // Example: width 8.43 gives 256 * 8.43 = 2158.08, plus 18 is 2176.08, divided by 256 is
        // about 8.50, times 7 is about 59.50, truncated to 59 pixels, then multiplied by
        // ExcelEmusPerPixel.
        var pixels = Math.Truncate(((256d * width) + Math.Truncate(18.285714285714285)) / 256d * 7);
        return (long)Math.Max(0, pixels) * ExcelEmusPerPixel;
    }

    private static void RemovePictureCrop(Picture picture)
    {
        // ToList copies the matches first so removing them does not disturb the enumeration.
        var cropRectangles = picture.BlipFill?.Elements<DocumentFormat.OpenXml.Drawing.SourceRectangle>().ToList();
        foreach (var cropRectangle in cropRectangles ?? Enumerable.Empty<DocumentFormat.OpenXml.Drawing.SourceRectangle>())
            cropRectangle.Remove();
    }

    private static void EnsurePictureStretchFill(Picture picture)
    {
        var blipFill = picture.BlipFill;
        if (blipFill is null)
            return;

        var stretch = blipFill.Elements<DocumentFormat.OpenXml.Drawing.Stretch>().FirstOrDefault();
        if (stretch is null)
        {
            // Without a blip fill there is nothing to stretch; an existing stretch only gains a
            // fill rectangle when it lacks one.
            blipFill.Append(new DocumentFormat.OpenXml.Drawing.Stretch(new DocumentFormat.OpenXml.Drawing.FillRectangle()));
            return;
        }

        if (!stretch.Elements<DocumentFormat.OpenXml.Drawing.FillRectangle>().Any())
            stretch.Append(new DocumentFormat.OpenXml.Drawing.FillRectangle());
    }

    private static void SetPictureTransformSize(Picture picture, long widthEmu, long heightEmu)
    {
        // Only an existing transform extent is resized; a picture without one is left unchanged.
        var extents = picture.ShapeProperties?
            .GetFirstChild<DocumentFormat.OpenXml.Drawing.Transform2D>()?
            .GetFirstChild<DocumentFormat.OpenXml.Drawing.Extents>();

        if (extents is null)
            return;

        extents.Cx = widthEmu;
        extents.Cy = heightEmu;
    }

    private static void ReplacePictureImage(DrawingsPart drawingsPart, Picture picture, string imagePath)
    {
        // Any unusable input (blank path, missing file, unsupported extension, no blip) returns
        // silently before a part is added.
        if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
            return;

        if (!TryGetImagePartType(imagePath, out var imagePartType))
            return;

        var blip = picture.BlipFill?.Blip;
        if (blip is null)
            return;

        // The new part is filled before its id is written to the blip so the embed never points at
        // an empty part.
        var imagePart = drawingsPart.AddImagePart(imagePartType);
        using (var stream = File.OpenRead(imagePath))
            imagePart.FeedData(stream);

        blip.Embed = drawingsPart.GetIdOfPart(imagePart);
    }

    private static void ReplaceGradesheetSchoolLogo(WorksheetPart worksheetPart, string schoolLogoPath)
    {
        // All checks run before AddImagePart, so a failed lookup leaves the package without an
        // extra part.
        if (string.IsNullOrWhiteSpace(schoolLogoPath) || !File.Exists(schoolLogoPath))
            return;

        if (!TryGetImagePartType(schoolLogoPath, out var imagePartType))
            return;

        var drawingsPart = worksheetPart.DrawingsPart;
        var worksheetDrawing = drawingsPart?.WorksheetDrawing;
        if (drawingsPart is null || worksheetDrawing is null)
            return;

        var logoPlaceholder = FindGradesheetLogoPlaceholder(worksheetDrawing);
        if (logoPlaceholder is null)
            return;

        var imagePart = drawingsPart.AddImagePart(imagePartType);
        using (var stream = File.OpenRead(schoolLogoPath))
            imagePart.FeedData(stream);

        var relationshipId = drawingsPart.GetIdOfPart(imagePart);
        var logoPicture = CreateGradesheetSchoolLogoPicture(logoPlaceholder, relationshipId);
        // The picture takes the placeholder's place inside the same anchor, keeping its position.
        logoPlaceholder.InsertBeforeSelf(logoPicture);
        logoPlaceholder.Remove();

        // Saves the drawing explicitly so the replaced element tree is written back to the
        // drawings part.
        worksheetDrawing.Save();
    }

    private static Shape? FindGradesheetLogoPlaceholder(WorksheetDrawing worksheetDrawing)
    {
        // Returns the first shape, in anchor order, whose drawing name is exactly "Logo 1" or
        // "Logo"; the comparison is case-sensitive.
        foreach (var anchor in worksheetDrawing.ChildElements.OfType<OpenXmlCompositeElement>())
        {
            var shape = anchor.Elements<Shape>().FirstOrDefault(shape =>
                string.Equals(shape.NonVisualShapeProperties?.NonVisualDrawingProperties?.Name?.Value, "Logo 1", StringComparison.Ordinal)
                || string.Equals(shape.NonVisualShapeProperties?.NonVisualDrawingProperties?.Name?.Value, "Logo", StringComparison.Ordinal));

            if (shape is not null)
                return shape;
        }

        return null;
    }

    private static Picture CreateGradesheetSchoolLogoPicture(Shape placeholder, string relationshipId)
    {
        // Reuses the placeholder's id, falling back to 4, and clones its shape properties so the
        // picture keeps the placeholder's size and geometry; without them a bare rectangle
        // geometry is used.
        var pictureId = placeholder.NonVisualShapeProperties?.NonVisualDrawingProperties?.Id?.Value ?? 4U;
        var placeholderShapeProperties = placeholder.ShapeProperties?.CloneNode(true) as ShapeProperties;
        var shapeProperties = placeholderShapeProperties ?? new ShapeProperties(
            new DocumentFormat.OpenXml.Drawing.PresetGeometry(
                new DocumentFormat.OpenXml.Drawing.AdjustValueList())
            {
                Preset = DocumentFormat.OpenXml.Drawing.ShapeTypeValues.Rectangle
            });

        return new Picture(
            new NonVisualPictureProperties(
                new NonVisualDrawingProperties
                {
                    Id = pictureId,
                    Name = "School Logo"
                },
                new NonVisualPictureDrawingProperties(
                    new DocumentFormat.OpenXml.Drawing.PictureLocks
                    {
                        NoChangeAspect = true
                    })),
            new BlipFill(
                new DocumentFormat.OpenXml.Drawing.Blip
                {
                    Embed = relationshipId,
                    CompressionState = DocumentFormat.OpenXml.Drawing.BlipCompressionValues.Print
                },
                new DocumentFormat.OpenXml.Drawing.Stretch(
                    new DocumentFormat.OpenXml.Drawing.FillRectangle())),
            shapeProperties);
    }

    private static bool TryGetImagePartType(string imagePath, out PartTypeInfo imagePartType)
    {
        // The out value is preset so it is assigned even when false is returned.
        imagePartType = ImagePartType.Png;

        // Extensions are matched case-insensitively, so ".PNG" and ".png" both map to Png;
        // anything else, including no extension, is rejected.
        switch (Path.GetExtension(imagePath).ToLowerInvariant())
        {
            case ".png": imagePartType = ImagePartType.Png; return true;
            case ".jpg":
            case ".jpeg": imagePartType = ImagePartType.Jpeg; return true;
            case ".bmp": imagePartType = ImagePartType.Bmp; return true;
            case ".gif": imagePartType = ImagePartType.Gif; return true;
            default: return false;
        }
    }

    private static string AdjustReferenceListForDeletedRows(string? references, int startRow, int endRow, int rowsDeleted)
    {
        // Splits a space-separated reference list, adjusts each entry and drops entries the
        // adjuster returns as null or blank; null or empty input yields an empty string.
        return string.Join(
            " ",
            (references ?? string.Empty)
                .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(reference => AdjustReferenceForDeletedRows(reference, startRow, endRow, rowsDeleted))
                .Where(reference => !string.IsNullOrWhiteSpace(reference)));
    }

    private static string? AdjustReferenceForDeletedRows(string reference, int startRow, int endRow, int rowsDeleted)
    {
        if (string.IsNullOrWhiteSpace(reference))
            return reference;

        var trimmed = reference.Trim();
        var sheetPrefix = string.Empty;
        var coordinatePart = trimmed;
        // The last '!' separates the sheet prefix, so "'Sheet 1'!A3:B7" keeps "'Sheet 1'!" and
        // adjusts "A3:B7".
        var sheetDelimiter = trimmed.LastIndexOf('!');

        if (sheetDelimiter >= 0)
        {
            sheetPrefix = trimmed[..(sheetDelimiter + 1)];
            coordinatePart = trimmed[(sheetDelimiter + 1)..];
        }

        var colonParts = coordinatePart.Split(':', StringSplitOptions.RemoveEmptyEntries);
        // Anything other than one cell or a two-cell range, or text that does not parse, is
        // returned unchanged and untrimmed.
        if (colonParts.Length == 0 || colonParts.Length > 2)
            return reference;

        if (!TryParseCellReference(colonParts[0], out var firstCell))
            return reference;

        var hasRange = colonParts.Length == 2;
        // A single cell passes its row as both range ends so one row adjustment covers both cases.
        var secondCell = firstCell;
        if (hasRange && !TryParseCellReference(colonParts[1], out secondCell))
            return reference;

        var adjustedRows = AdjustRowRangeForDeletedRows(firstCell.Row, secondCell.Row, startRow, endRow, rowsDeleted);
        // Null from the row adjustment means the reference no longer applies and is dropped by the
        // list method.
        if (adjustedRows is null)
            return null;

        var (firstRow, secondRow) = adjustedRows.Value;
        // Each cell is formatted with its original parsed parts and only its row replaced, and the
        // sheet prefix is put back in front.
        var adjustedFirst = FormatCellReference(firstCell, firstRow);
        if (!hasRange)
            return sheetPrefix + adjustedFirst;

        var adjustedSecond = FormatCellReference(secondCell, secondRow);
        return sheetPrefix + adjustedFirst + ":" + adjustedSecond;
    }
}
