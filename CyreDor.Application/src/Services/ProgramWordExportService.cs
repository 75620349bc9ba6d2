/*
 * Writes a weekly Monday-to-Friday timetable into a Word document, either built from scratch or
 * filled into a copy of a .docx template. The from-scratch path builds a styled landscape table
 * straight from the rows. The template paths copy the template to the target, find paragraphs and
 * tables by their text or position, and replace their text while keeping the template's paragraph
 * and run formatting. They then rebuild the schedule rows by cloning template rows as prototypes.
 * Each row is a time cell followed by five day cells, a merged span of days, or a break cell
 * across the days, or else a single cell across the full width. The template steps run in a fixed
 * order because some of them find tables by index.
 */
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using A = DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using PIC = DocumentFormat.OpenXml.Drawing.Pictures;

namespace CyreDor.Application.Services;

public static class ProgramWordExportService
{
    /// <summary>
    /// Twip widths of the time column and the five day columns. They add up to 2200 + 5 × 2440 =
    /// 14400, which is TableWidth and also the printable width of the landscape page set in
    /// CreateLandscapeSectionProperties.
    /// </summary>
    private static readonly int[] ColumnWidths = [2200, 2440, 2440, 2440, 2440, 2440];
    /// <summary>
    /// These labels are the header text of the generated table and also the substrings
    /// IsScheduleTable looks for in a template's first row. The array's length of six is the column
    /// count used for every full-width and break span.
    /// </summary>
    private static readonly string[] HeaderLabels = ["TIME", "MONDAY", "TUESDAY", "WEDNESDAY", "THURSDAY", "FRIDAY"];
    private const int TableWidth = 14400;
    private const int TimeColumnWidth = 2200;
    /// <summary>
    /// Width of one day column; a merged day cell in the generated table gets span times this
    /// value.
    /// </summary>
    private const int DayColumnWidth = 2440;

    /// <summary>
    /// Builds a new document without a template: a centered title (34 half-points, so 17 pt), a
    /// subtitle (10 pt), the schedule table, and finally the section properties. The section
    /// properties are appended last because the body's final sectPr defines the page for the whole
    /// document. The rows are materialized once so the enumerable is walked only one time.
    /// </summary>
    public static void ExportSchedule(string filePath, string title, string subtitle, IEnumerable<ProgramWordExportRow> rows)
    {
        using var document = WordprocessingDocument.Create(filePath, WordprocessingDocumentType.Document);

        var mainPart = document.AddMainDocumentPart();
        mainPart.Document = new Document();

        var body = new Body();
        body.Append(
            CreateParagraph(title, "12343C", 34, true, JustificationValues.Center, 120),
            CreateParagraph(subtitle, "45646D", 20, false, JustificationValues.Center, 260),
            CreateScheduleTable(rows.ToList()),
            CreateLandscapeSectionProperties());

        mainPart.Document.Append(body);
        mainPart.Document.Save();
    }

    /// <summary>
    /// Fills a copy of the Class Program template, and the order of the steps matters.
    /// WriteTemplateSignatureTables addresses the second and third body tables by index, and
    /// WriteTemplateScheduleTable may fall back to the first table. The school header table is
    /// inserted at position 0, so it has to be added last or it would shift every table index by
    /// one.
    /// </summary>
    public static void ExportScheduleFromTemplate(
        string filePath,
        string templatePath,
        ProgramWordExportContext context,
        IEnumerable<ProgramWordExportRow> rows)
    {
        // Comparing the full paths, ignoring case, stops the copy below from overwriting the
        // template with itself. Two differently spelled relative paths to the same file still
        // compare equal here.
        if (string.Equals(Path.GetFullPath(filePath), Path.GetFullPath(templatePath), StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException("Choose a different save location so the built-in Class Program template is not overwritten.");
        }

        // Any existing file at the target is replaced, and every later edit works on this copy
        // rather than on the template.
        File.Copy(templatePath, filePath, overwrite: true);
        using var document = WordprocessingDocument.Open(filePath, true);

        // A template without a main part or a body is rejected here, before any text is written.
        // The copied file stays at the target.
        var body = document.MainDocumentPart?.Document.Body
            ?? throw new InvalidOperationException("The Class Program template is missing its document body.");

        ApplyTemplatePageMargins(body);
        WriteTemplateHeader(body, context);
        WriteTemplateScheduleTable(body, rows.ToList());
        WriteTemplateSignatureTables(body, context);
        WriteTopSchoolHeader(document.MainDocumentPart!, body, context);
        document.MainDocumentPart!.Document.Save();
    }

    /// <summary>
    /// Fills a copy of the Teacher's Program template. No school header table is inserted; the
    /// template's own first non-schedule table receives the school lines instead. The title and
    /// signature lines are found by their wording, the schedule rows are rebuilt, and the load
    /// summary is emptied.
    /// </summary>
    public static void ExportTeacherScheduleFromTemplate(
        string filePath,
        string templatePath,
        ProgramWordExportContext context,
        IEnumerable<ProgramWordExportRow> rows)
    {
        if (string.Equals(Path.GetFullPath(filePath), Path.GetFullPath(templatePath), StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException("Choose a different save location so the built-in Teacher's Program template is not overwritten.");
        }

        File.Copy(templatePath, filePath, overwrite: true);
        using var document = WordprocessingDocument.Open(filePath, true);

        var body = document.MainDocumentPart?.Document.Body
            ?? throw new InvalidOperationException("The Teacher's Program template is missing its document body.");

        ApplyTemplatePageMargins(body);
        WriteTeacherTemplateTopHeader(body, context);
        WriteTeacherTemplateHeader(body, context);
        WriteTemplateScheduleTable(body, rows.ToList(), "Teacher's Program");
        ClearTeacherTemplateSummaryTable(body);
        document.MainDocumentPart!.Document.Save();
    }

    /// <summary>
    /// Sets only the top and bottom margins of the last body-level section to 360 twips, a quarter
    /// inch. The section and the margin element are added when the template lacks them. Left, right
    /// and any other margin values that are already present are left unchanged.
    /// </summary>
    private static void ApplyTemplatePageMargins(Body body)
    {
        var sectionProperties = body.Elements<SectionProperties>().LastOrDefault();
        if (sectionProperties is null)
        {
            sectionProperties = new SectionProperties();
            body.Append(sectionProperties);
        }

        var pageMargin = sectionProperties.GetFirstChild<PageMargin>();
        if (pageMargin is null)
        {
            pageMargin = new PageMargin();
            sectionProperties.Append(pageMargin);
        }

        pageMargin.Top = 360;
        pageMargin.Bottom = 360;
    }

    /// <summary>
    /// Places a borderless three-cell table with the two logos and the school lines at the very top
    /// of the body. It is followed by an empty spacer paragraph with 120 twips of space after it,
    /// which separates it from the template content.
    /// </summary>
    private static void WriteTopSchoolHeader(
        MainDocumentPart mainPart,
        Body body,
        ProgramWordExportContext context)
    {
        // This runs first so that the new table lands directly above the first paragraph with
        // text, not above blank template lines.
        RemoveLeadingEmptyParagraphs(body);

        var headerTable = CreateTopSchoolHeaderTable(mainPart, context);
        body.InsertAt(headerTable, 0);
        // InsertAfter needs the table to be in the body already, which is why the spacer is added
        // only after InsertAt.
        body.InsertAfter(CreateSpacerParagraph(120), headerTable);
    }

    /// <summary>
    /// Removes body-level paragraphs up to the first one with visible text.
    /// Elements&lt;Paragraph&gt; skips tables, so empty paragraphs after a leading table are
    /// removed too if no text paragraph comes before them. A paragraph that holds only an image
    /// counts as empty. ToList fixes the set of paragraphs before any removal starts.
    /// </summary>
    private static void RemoveLeadingEmptyParagraphs(Body body)
    {
        foreach (var paragraph in body.Elements<Paragraph>()
                     .TakeWhile(paragraph => !HasParagraphText(paragraph))
                     .ToList())
        {
            paragraph.Remove();
        }
    }

    private static bool HasParagraphText(Paragraph paragraph)
        => paragraph.Descendants<Text>().Any(text => !string.IsNullOrWhiteSpace(text.Text));

    /// <summary>
    /// The grid columns, 1600 + 6969 + 1600, sum to the 10169-twip table width, and the fixed
    /// layout keeps Word from resizing them to fit the logos. All borders are off, and cells have
    /// no top or bottom padding and 80 twips on each side.
    /// </summary>
    private static Table CreateTopSchoolHeaderTable(MainDocumentPart mainPart, ProgramWordExportContext context)
    {
        var table = new Table(
            new TableProperties(
                new TableWidth { Type = TableWidthUnitValues.Dxa, Width = 10169.ToString(CultureInfo.InvariantCulture) },
                new TableJustification { Val = TableRowAlignmentValues.Center },
                new TableBorders(
                    new TopBorder { Val = BorderValues.Nil },
                    new LeftBorder { Val = BorderValues.Nil },
                    new BottomBorder { Val = BorderValues.Nil },
                    new RightBorder { Val = BorderValues.Nil },
                    new InsideHorizontalBorder { Val = BorderValues.Nil },
                    new InsideVerticalBorder { Val = BorderValues.Nil }),
                new TableLayout { Type = TableLayoutValues.Fixed },
                new TableCellMarginDefault(
                    new TopMargin { Width = "0", Type = TableWidthUnitValues.Dxa },
                    new TableCellLeftMargin { Width = 80, Type = TableWidthValues.Dxa },
                    new BottomMargin { Width = "0", Type = TableWidthUnitValues.Dxa },
                    new TableCellRightMargin { Width = 80, Type = TableWidthValues.Dxa })),
            new TableGrid(
                new GridColumn { Width = 1600.ToString(CultureInfo.InvariantCulture) },
                new GridColumn { Width = 6969.ToString(CultureInfo.InvariantCulture) },
                new GridColumn { Width = 1600.ToString(CultureInfo.InvariantCulture) }));

        var row = new TableRow();
        // The division logo goes on the left and the school logo on the right. A missing or
        // unusable image still yields an empty cell, so the text stays in the middle column.
        row.Append(CreateLogoCell(mainPart, context.DivisionLogoPath, 1600));
        row.Append(CreateSchoolHeaderTextCell(context, 6969));
        row.Append(CreateLogoCell(mainPart, context.SchoolLogoPath, 1600));

        table.Append(row);
        return table;
    }

    /// <summary>
    /// Each logo cell gets exactly one centered paragraph with zero spacing. When no drawing can be
    /// made, the paragraph holds an empty run, which keeps the cell valid because a Word table cell
    /// must contain a paragraph.
    /// </summary>
    private static TableCell CreateLogoCell(MainDocumentPart mainPart, string? imagePath, int width)
    {
        var cell = CreateHeaderCell(width, JustificationValues.Center);
        var paragraph = new Paragraph(
            new ParagraphProperties(
                new SpacingBetweenLines { Before = "0", After = "0" },
                new Justification { Val = JustificationValues.Center }));
        var drawing = TryCreateLogoDrawing(mainPart, imagePath);

        paragraph.Append(drawing is null ? new Run() : new Run(drawing));
        cell.Append(paragraph);
        return cell;
    }

    /// <summary>
    /// Stacks three centered lines. The first is the division line, which shows underscores when
    /// the division name is blank. The second is the school name in upper case, 12 pt bold, and the
    /// third is the trimmed city, which may be an empty line.
    /// </summary>
    private static TableCell CreateSchoolHeaderTextCell(ProgramWordExportContext context, int width)
    {
        var cell = CreateHeaderCell(width, JustificationValues.Center);
        cell.Append(CreateHeaderTextParagraph("Schools Division of " + FirstNonEmpty(context.DivisionName, "__________"), 20, false));
        cell.Append(CreateHeaderTextParagraph(ToTemplateUpper(context.SchoolName), 24, true));
        cell.Append(CreateHeaderTextParagraph(context.CityName?.Trim() ?? string.Empty, 18, false));
        return cell;
    }

    /// <summary>
    /// Sets the cell's twip width and centers its content vertically. Horizontal alignment comes
    /// from the paragraphs that the callers append.
    /// </summary>
    private static TableCell CreateHeaderCell(int width, JustificationValues justification)
    {
        return new TableCell(
            new TableCellProperties(
                new TableCellWidth { Type = TableWidthUnitValues.Dxa, Width = width.ToString(CultureInfo.InvariantCulture) },
                new TableCellVerticalAlignment { Val = TableVerticalAlignmentValues.Center }));
    }

    /// <summary>
    /// Font sizes are in half-points, so 20 gives 10 pt. Single line spacing (240 with the auto
    /// rule) and zero spacing before and after keep the three header lines close together.
    /// </summary>
    private static Paragraph CreateHeaderTextParagraph(string text, int fontSize, bool isBold)
    {
        var paragraphProperties = new ParagraphProperties(
            new SpacingBetweenLines { Before = "0", After = "0", Line = "240", LineRule = LineSpacingRuleValues.Auto },
            new Justification { Val = JustificationValues.Center });

        var runProperties = new RunProperties(
            new RunFonts { Ascii = "Inter", HighAnsi = "Inter", ComplexScript = "Inter" },
            new FontSize { Val = fontSize.ToString(CultureInfo.InvariantCulture) },
            new FontSizeComplexScript { Val = fontSize.ToString(CultureInfo.InvariantCulture) });

        if (isBold)
        {
            // Bold is inserted right after RunFonts because the run-properties schema puts rFonts
            // before b; appending it would place it after the size elements.
            runProperties.InsertAfter(new Bold(), runProperties.GetFirstChild<RunFonts>());
        }

        return new Paragraph(
            paragraphProperties,
            new Run(
                runProperties,
                new Text(text ?? string.Empty) { Space = SpaceProcessingModeValues.Preserve }));
    }

    private static Paragraph CreateSpacerParagraph(int spacingAfter)
    {
        return new Paragraph(
            new ParagraphProperties(new SpacingBetweenLines
            {
                Before = "0",
                After = spacingAfter.ToString(CultureInfo.InvariantCulture)
            }),
            new Run());
    }

    /// <summary>
    /// Returns null, which leaves the logo cell empty, when the path is blank, the file does not
    /// exist, or the extension is not one GetImagePartType knows. Otherwise the file bytes are
    /// copied into a new image part. The picture is shown at 640080 EMU on each side, which at
    /// 914400 EMU per inch is a 0.7-inch square whatever the image's own proportions.
    /// </summary>
    private static Drawing? TryCreateLogoDrawing(MainDocumentPart mainPart, string? imagePath)
    {
        if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
        {
            return null;
        }

        var imagePartType = GetImagePartType(imagePath);
        if (imagePartType is null)
        {
            return null;
        }

        var imagePart = mainPart.AddImagePart(imagePartType.Value);
        using (var stream = File.OpenRead(imagePath))
        {
            imagePart.FeedData(stream);
        }

        var relationshipId = mainPart.GetIdOfPart(imagePart);
        // The count already includes the part just added, so with no other images in the document
        // the division logo gets id 1 and the school logo id 2. Math.Max keeps the id from being
        // 0.
        var drawingId = (uint)Math.Max(1, mainPart.ImageParts.Count());
        return CreateImageDrawing(relationshipId, 640080, 640080, Path.GetFileName(imagePath), drawingId);
    }

    /// <summary>
    /// The part type depends only on the lower-cased file extension; the file contents are not
    /// inspected. Any extension outside this list gives null.
    /// </summary>
    private static PartTypeInfo? GetImagePartType(string imagePath)
    {
        return Path.GetExtension(imagePath).ToLowerInvariant() switch
        {
            ".png" => ImagePartType.Png,
            ".jpg" or ".jpeg" => ImagePartType.Jpeg,
            ".gif" => ImagePartType.Gif,
            ".bmp" => ImagePartType.Bmp,
            ".tif" or ".tiff" => ImagePartType.Tiff,
            _ => null
        };
    }

    /// <summary>
    /// Builds an inline picture that points to the image part through relationshipId and is shown
    /// at widthEmu × heightEmu, with no effect margin and no wrapping distance. A blank name falls
    /// back to a fixed label, and NoChangeAspect keeps the aspect ratio locked when the picture is
    /// resized in Word.
    /// </summary>
    private static Drawing CreateImageDrawing(string relationshipId, long widthEmu, long heightEmu, string? name, uint drawingId)
    {
        return new Drawing(
            new DW.Inline(
                new DW.Extent { Cx = widthEmu, Cy = heightEmu },
                new DW.EffectExtent
                {
                    LeftEdge = 0L,
                    TopEdge = 0L,
                    RightEdge = 0L,
                    BottomEdge = 0L
                },
                new DW.DocProperties { Id = drawingId, Name = string.IsNullOrWhiteSpace(name) ? "School Header Logo" : name },
                new DW.NonVisualGraphicFrameDrawingProperties(
                    new A.GraphicFrameLocks { NoChangeAspect = true }),
                new A.Graphic(
                    new A.GraphicData(
                        new PIC.Picture(
                            new PIC.NonVisualPictureProperties(
                                new PIC.NonVisualDrawingProperties { Id = 0U, Name = string.IsNullOrWhiteSpace(name) ? "School Header Logo" : name },
                                new PIC.NonVisualPictureDrawingProperties()),
                            new PIC.BlipFill(
                                new A.Blip { Embed = relationshipId },
                                new A.Stretch(new A.FillRectangle())),
                            new PIC.ShapeProperties(
                                new A.Transform2D(
                                    new A.Offset { X = 0L, Y = 0L },
                                    new A.Extents { Cx = widthEmu, Cy = heightEmu }),
                                new A.PresetGeometry(new A.AdjustValueList())
                                {
                                    Preset = A.ShapeTypeValues.Rectangle
                                }))
                        )
                    {
                        // This URI marks the graphic data as a DrawingML picture, so Word reads
                        // the picture element inside it.
                        Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture"
                    })
            )
            {
                DistanceFromTop = 0U,
                DistanceFromBottom = 0U,
                DistanceFromLeft = 0U,
                DistanceFromRight = 0U
            });
    }

    /// <summary>
    /// Overwrites the first three body-level paragraphs that contain visible text, in order. They
    /// receive the title (CLASS PROGRAM by default), the upper-cased grade and section, and the
    /// school year as "SY: ..." or an empty line. Blank lines and paragraphs inside tables are
    /// skipped. When the template has fewer than three such paragraphs, the remaining values are
    /// dropped.
    /// </summary>
    private static void WriteTemplateHeader(Body body, ProgramWordExportContext context)
    {
        var firstParagraphs = body.Elements<Paragraph>()
            .Where(paragraph => paragraph.Descendants<Text>().Any(text => !string.IsNullOrWhiteSpace(text.Text)))
            .Take(3)
            .ToList();

        if (firstParagraphs.Count > 0)
        {
            SetParagraphText(firstParagraphs[0], FirstNonEmpty(context.Title, "CLASS PROGRAM"));
        }

        if (firstParagraphs.Count > 1)
        {
            SetParagraphText(firstParagraphs[1], ToTemplateUpper(context.GradeSection));
        }

        if (firstParagraphs.Count > 2)
        {
            SetParagraphText(firstParagraphs[2], string.IsNullOrWhiteSpace(context.SchoolYear)
                ? string.Empty
                : $"SY: {context.SchoolYear.Trim()}");
        }
    }

    /// <summary>
    /// Writes the division, school and city into the second cell of the first row of the first
    /// table that is not the schedule table. Blank parts are dropped before joining, so without a
    /// division the cell holds only the school and city lines. If all three parts are blank, the
    /// cell keeps its template text. A header table with fewer than two cells in that row is left
    /// alone.
    /// </summary>
    private static void WriteTeacherTemplateTopHeader(
        Body body,
        ProgramWordExportContext context)
    {
        var headerTable = body.Elements<Table>().FirstOrDefault(table => !IsScheduleTable(table));
        var headerCells = headerTable?.Elements<TableRow>().FirstOrDefault()?.Elements<TableCell>().ToList();
        if (headerCells is null || headerCells.Count < 2)
        {
            return;
        }

        // Environment.NewLine is later split by SplitLines, which handles both CRLF and LF, so
        // each part becomes its own line inside the cell.
        var middleHeader = string.Join(
            Environment.NewLine,
            new[]
            {
                string.IsNullOrWhiteSpace(context.DivisionName) ? string.Empty : $"Schools Division of {context.DivisionName.Trim()}",
                ToTemplateUpper(context.SchoolName),
                context.CityName?.Trim() ?? string.Empty
            }.Where(line => !string.IsNullOrWhiteSpace(line)));

        if (!string.IsNullOrWhiteSpace(middleHeader))
        {
            SetCellText(headerCells[1], middleHeader);
        }
    }

    /// <summary>
    /// Finds template lines by their normalized wording rather than by position. The first body
    /// paragraph that mentions both TEACHER and PROGRAM becomes the title, the one starting with
    /// SCHOOL YEAR gets the year, and the one starting with NAME OF TEACHER gets the upper-cased
    /// name followed by tab padding and the Room No label.
    /// </summary>
    private static void WriteTeacherTemplateHeader(
        Body body,
        ProgramWordExportContext context)
    {
        SetFirstParagraphText(body, text => NormalizeTemplateHeader(text).Contains("TEACHER") && NormalizeTemplateHeader(text).Contains("PROGRAM"),
            _ => FirstNonEmpty(context.Title, "TEACHER'S PROGRAM"));

        SetFirstParagraphText(body, text => NormalizeTemplateHeader(text).StartsWith("SCHOOL YEAR", StringComparison.Ordinal),
            _ => string.IsNullOrWhiteSpace(context.SchoolYear) ? "School Year:" : $"School Year: {context.SchoolYear.Trim()}");

        SetFirstParagraphText(body, text => NormalizeTemplateHeader(text).StartsWith("NAME OF TEACHER", StringComparison.Ordinal),
            _ =>
            {
                var teacherName = ToTemplateUpper(context.AdviserName);
                return $"Name of Teacher: {teacherName}\t\t\t\t\t\t  Room No:";
            });

        // This list is collected after the replacements above and includes only paragraphs with
        // visible text. Blank spacer lines between a label and its name line are therefore skipped
        // when stepping to index + 1 and index + 2.
        var paragraphs = body.Elements<Paragraph>().Where(HasParagraphText).ToList();
        // The paragraph after PREPARED BY receives the adviser name, and the one after that
        // receives the role. Positions past the end of the list are skipped.
        var preparedIndex = paragraphs.FindIndex(paragraph => NormalizeTemplateHeader(GetElementText(paragraph)).Contains("PREPARED BY"));
        if (preparedIndex >= 0)
        {
            SetParagraphTextIfExists(paragraphs, preparedIndex + 1, ToTemplateUpper(context.AdviserName));
            SetParagraphTextIfExists(paragraphs, preparedIndex + 2, "Teacher");
        }

        // FindIndex returns the first paragraph whose text contains NOTED anywhere. The next two
        // lines receive the department head and principal names, then their titles, placed side by
        // side by FormatTwoColumnTemplateText.
        var notedIndex = paragraphs.FindIndex(paragraph => NormalizeTemplateHeader(GetElementText(paragraph)).Contains("NOTED"));
        if (notedIndex >= 0)
        {
            SetParagraphTextIfExists(paragraphs, notedIndex + 1, FormatTwoColumnTemplateText(
                ToTemplateUpper(context.DepartmentHeadName),
                ToTemplateUpper(context.PrincipalName)));
            SetParagraphTextIfExists(paragraphs, notedIndex + 2, FormatTwoColumnTemplateText("Department Head", "School Principal"));
        }
    }

    /// <summary>
    /// Empties every cell below the first row of the first body table whose combined text contains
    /// SUMMARY OF LOAD. The heading row keeps its text, and the cleared cells keep their
    /// formatting.
    /// </summary>
    private static void ClearTeacherTemplateSummaryTable(Body body)
    {
        var summaryTable = body.Elements<Table>()
            .FirstOrDefault(table => NormalizeTemplateHeader(GetElementText(table)).Contains("SUMMARY OF LOAD"));
        if (summaryTable is null)
        {
            return;
        }

        foreach (var row in summaryTable.Elements<TableRow>().Skip(1))
        {
            foreach (var cell in row.Elements<TableCell>())
            {
                SetCellText(cell, string.Empty);
            }
        }
    }

    /// <summary>
    /// Rebuilds the schedule's data rows from the template's own rows. The table is found by its
    /// six headings, or else the first body table is used. The header row is kept, all other rows
    /// are removed, and one row per input row is appended. With an empty list only the header
    /// remains.
    /// </summary>
    private static void WriteTemplateScheduleTable(
        Body body,
        IReadOnlyList<ProgramWordExportRow> rows,
        string templateName = "Class Program")
    {
        var scheduleTable = FindScheduleTable(body) ?? body.Elements<Table>().FirstOrDefault()
            ?? throw new InvalidOperationException($"The {templateName} template is missing the schedule table.");

        var scheduleRows = scheduleTable.Elements<TableRow>().ToList();
        if (scheduleRows.Count == 0)
        {
            throw new InvalidOperationException($"The {templateName} template schedule table has no header row.");
        }

        // The prototypes are chosen before the rows are removed. Lesson rows use the first data
        // row with at least six cells, or else the header row itself. Break and full-width rows
        // use the first data row with exactly two cells, or else the lesson prototype. Removed
        // rows can still be cloned because they stay referenced here.
        var normalDataRow = scheduleRows.Skip(1)
            .FirstOrDefault(row => row.Elements<TableCell>().Count() >= HeaderLabels.Length)
            ?? scheduleRows[0];
        var breakDataRow = scheduleRows.Skip(1)
            .FirstOrDefault(row => row.Elements<TableCell>().Count() == 2)
            ?? normalDataRow;

        // ToList takes a snapshot of the rows so that removing them does not disturb the
        // enumeration.
        foreach (var row in scheduleRows.Skip(1).ToList())
        {
            row.Remove();
        }

        foreach (var row in rows)
        {
            scheduleTable.Append(CreateTemplateDataRow(row, normalDataRow, breakDataRow));
        }
    }

    private static Table? FindScheduleTable(Body body)
        => body.Elements<Table>().FirstOrDefault(IsScheduleTable);

    /// <summary>
    /// A table counts as the schedule when its first row has at least six cells and, for each of
    /// the six, cell i's normalized text contains HeaderLabels[i], ignoring case. A cell reading
    /// "TIME / PERIOD" still matches TIME, and extra columns after the sixth are allowed.
    /// </summary>
    private static bool IsScheduleTable(Table table)
    {
        var headerCells = table.Elements<TableRow>().FirstOrDefault()?.Elements<TableCell>().ToList();
        if (headerCells is null || headerCells.Count < HeaderLabels.Length)
        {
            return false;
        }

        for (var i = 0; i < HeaderLabels.Length; i++)
        {
            if (!NormalizeTemplateHeader(GetElementText(headerCells[i])).Contains(HeaderLabels[i], StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Produces one output row by cloning template cells, and hands full-width and break rows to
    /// their own builders. A lesson row falls back to the generated styling of CreateDataRow when
    /// the prototype has fewer than six cells. This can happen when the table came from the
    /// first-table fallback rather than from a header match.
    /// </summary>
    private static TableRow CreateTemplateDataRow(
        ProgramWordExportRow row,
        TableRow normalPrototype,
        TableRow breakPrototype)
    {
        if (row.Kind == ProgramWordExportRowKind.FullWidth)
        {
            return CreateTemplateFullWidthRow(row, normalPrototype, breakPrototype);
        }

        if (row.Kind == ProgramWordExportRowKind.Break)
        {
            return CreateTemplateBreakRow(row, normalPrototype, breakPrototype);
        }

        var prototypeCells = normalPrototype.Elements<TableCell>().ToList();
        if (prototypeCells.Count < HeaderLabels.Length)
        {
            return CreateDataRow(row);
        }

        var newRow = CreateRowWithTemplateProperties(normalPrototype);
        // The time cell is a clone of the first prototype cell and shows the range with AM/PM
        // removed.
        newRow.Append(CloneTemplateCell(prototypeCells[0], FormatTemplateTimeRange(row.TimeRange), 1));

        var dayValues = new[] { row.Monday, row.Tuesday, row.Wednesday, row.Thursday, row.Friday };
        for (var day = 0; day < dayValues.Length;)
        {
            // Day d clones prototype cell d + 1, clamped to the last cell, so each weekday keeps
            // its own template column's formatting.
            var prototypeDataCell = prototypeCells[Math.Min(day + 1, prototypeCells.Count - 1)];
            if (row.Kind == ProgramWordExportRowKind.DayMerge &&
                day == row.DayMergeStart &&
                row.DayMergeSpan > 0)
            {
                // The span is clipped to the days that remain. With DayMergeStart 3 and
                // DayMergeSpan 4, span is min(4, 5 − 3) = 2, covering Thursday and Friday, and the
                // loop jumps to day 5. If DayMergeStart is never reached (negative, or 5 or more),
                // or the span is 0, every day gets its own cell.
                var span = Math.Min(row.DayMergeSpan, dayValues.Length - day);
                newRow.Append(CloneTemplateCell(prototypeDataCell, row.MergedText, span));
                day += span;
                continue;
            }

            // Single day cells go through the subject/teacher splitter, so a two-line value shows
            // the subject with the teacher below it in small upper case.
            newRow.Append(CloneTemplateSubjectCell(prototypeDataCell, dayValues[day], 1));
            day++;
        }

        return newRow;
    }

    /// <summary>
    /// Writes the time into the break prototype's first cell and a clone of its second cell
    /// spanning the five day columns. That second cell holds the merged text, or else the first
    /// non-blank day value. With fewer than two prototype cells, the generated row from
    /// CreateDataRow is used instead.
    /// </summary>
    private static TableRow CreateTemplateBreakRow(
        ProgramWordExportRow row,
        TableRow normalPrototype,
        TableRow breakPrototype)
    {
        var breakCells = breakPrototype.Elements<TableCell>().ToList();
        if (breakCells.Count < 2)
        {
            return CreateDataRow(row);
        }

        var newRow = CreateRowWithTemplateProperties(breakPrototype);
        newRow.Append(CloneTemplateCell(breakCells[0], FormatTemplateTimeRange(row.TimeRange), 1));
        newRow.Append(CloneTemplateCell(
            breakCells[1],
            FirstNonEmpty(row.MergedText, row.Monday, row.Tuesday, row.Wednesday, row.Thursday, row.Friday),
            HeaderLabels.Length - 1));
        return newRow;
    }

    /// <summary>
    /// Writes one cell spanning all six columns. It is cloned from the break prototype's second
    /// cell, or else from the lesson prototype's first cell, and holds the merged text or, when
    /// that is blank, the time range. The row properties always come from the break prototype.
    /// </summary>
    private static TableRow CreateTemplateFullWidthRow(
        ProgramWordExportRow row,
        TableRow normalPrototype,
        TableRow breakPrototype)
    {
        var prototypeCell = breakPrototype.Elements<TableCell>().ToList().ElementAtOrDefault(1)
            ?? normalPrototype.Elements<TableCell>().FirstOrDefault();
        if (prototypeCell is null)
        {
            return CreateDataRow(row);
        }

        var newRow = CreateRowWithTemplateProperties(breakPrototype);
        newRow.Append(CloneTemplateCell(
            prototypeCell,
            FirstNonEmpty(row.MergedText, row.TimeRange),
            HeaderLabels.Length));
        return newRow;
    }

    /// <summary>
    /// Copies only the prototype's row properties, such as height, so the new row starts with no
    /// cells and the callers append them.
    /// </summary>
    private static TableRow CreateRowWithTemplateProperties(TableRow prototype)
    {
        var newRow = new TableRow();
        var rowProperties = prototype.GetFirstChild<TableRowProperties>()?.CloneNode(true);
        if (rowProperties is not null)
        {
            newRow.Append(rowProperties);
        }

        return newRow;
    }

    /// <summary>
    /// A deep clone keeps the prototype's borders, shading and paragraph styling; only the span and
    /// the text are replaced.
    /// </summary>
    private static TableCell CloneTemplateCell(TableCell prototype, string? text, int columnSpan)
    {
        var cell = (TableCell)prototype.CloneNode(true);
        SetCellGridSpan(cell, columnSpan);
        SetCellText(cell, text);
        return cell;
    }

    private static TableCell CloneTemplateSubjectCell(TableCell prototype, string? text, int columnSpan)
    {
        var cell = (TableCell)prototype.CloneNode(true);
        SetCellGridSpan(cell, columnSpan);
        SetSubjectTeacherCellText(cell, text);
        return cell;
    }

    /// <summary>
    /// Makes the cell span columnSpan grid columns. Any GridSpan taken over from the prototype is
    /// removed first, and a span of 1 or less writes none, which Word treats as one column. The new
    /// GridSpan goes directly after TableCellWidth, the order the cell-properties schema uses.
    /// </summary>
    private static void SetCellGridSpan(TableCell cell, int columnSpan)
    {
        var properties = cell.GetFirstChild<TableCellProperties>();
        if (properties is null)
        {
            properties = new TableCellProperties();
            // Cell properties must be the cell's first child, hence PrependChild.
            cell.PrependChild(properties);
        }

        foreach (var gridSpan in properties.Elements<GridSpan>().ToList())
        {
            gridSpan.Remove();
        }

        if (columnSpan <= 1)
        {
            return;
        }

        var span = new GridSpan { Val = columnSpan };
        var cellWidth = properties.Elements<TableCellWidth>().LastOrDefault();
        if (cellWidth is null)
        {
            properties.PrependChild(span);
            return;
        }

        properties.InsertAfter(span, cellWidth);
    }

    /// <summary>
    /// Fills the signature blocks by table position. The second body table gets the adviser name in
    /// row 1 and "Adviser" in row 2. The third gets the department head and principal names side by
    /// side in row 1 and their titles in row 2. These indexes assume the school header table has
    /// not been inserted yet, and missing tables, rows or cells are skipped.
    /// </summary>
    private static void WriteTemplateSignatureTables(Body body, ProgramWordExportContext context)
    {
        var tables = body.Elements<Table>().ToList();
        if (tables.Count > 1)
        {
            SetTableCellText(tables[1], 1, 0, context.AdviserName);
            SetTableCellText(tables[1], 2, 0, "Adviser");
        }

        if (tables.Count > 2)
        {
            SetTableCellText(tables[2], 1, 0, context.DepartmentHeadName);
            SetTableCellText(tables[2], 1, 1, context.PrincipalName);
            SetTableCellText(tables[2], 2, 0, "Department Head");
            SetTableCellText(tables[2], 2, 1, "School Principal");
        }
    }

    /// <summary>
    /// Indexes are zero-based. An index past the end makes ElementAtOrDefault return null, and the
    /// write is skipped without an error.
    /// </summary>
    private static void SetTableCellText(Table table, int rowIndex, int cellIndex, string? text)
    {
        var row = table.Elements<TableRow>().ElementAtOrDefault(rowIndex);
        var cell = row?.Elements<TableCell>().ElementAtOrDefault(cellIndex);
        if (cell is not null)
        {
            SetCellText(cell, text);
        }
    }

    /// <summary>
    /// Appends properties, grid, header row, then one row per input row in the given order, which
    /// is the child order a Word table requires.
    /// </summary>
    private static Table CreateScheduleTable(IReadOnlyList<ProgramWordExportRow> rows)
    {
        var table = new Table();
        table.Append(CreateTableProperties());
        table.Append(CreateTableGrid());
        table.Append(CreateHeaderRow());

        foreach (var row in rows)
        {
            table.Append(CreateDataRow(row));
        }

        return table;
    }

    /// <summary>
    /// The fixed layout makes Word use the twip widths instead of fitting columns to their content.
    /// Borders are single lines of size 6, in eighths of a point (0.75 pt). Cells are padded by 90
    /// twips above and below and 120 twips on each side.
    /// </summary>
    private static TableProperties CreateTableProperties()
    {
        return new TableProperties(
            new TableWidth { Type = TableWidthUnitValues.Dxa, Width = TableWidth.ToString(CultureInfo.InvariantCulture) },
            new TableLayout { Type = TableLayoutValues.Fixed },
            new TableBorders(
                new TopBorder { Val = BorderValues.Single, Size = 6, Color = "B8CBD1" },
                new LeftBorder { Val = BorderValues.Single, Size = 6, Color = "B8CBD1" },
                new BottomBorder { Val = BorderValues.Single, Size = 6, Color = "B8CBD1" },
                new RightBorder { Val = BorderValues.Single, Size = 6, Color = "B8CBD1" },
                new InsideHorizontalBorder { Val = BorderValues.Single, Size = 6, Color = "B8CBD1" },
                new InsideVerticalBorder { Val = BorderValues.Single, Size = 6, Color = "B8CBD1" }),
            new TableCellMarginDefault(
                new TopMargin { Width = "90", Type = TableWidthUnitValues.Dxa },
                new TableCellLeftMargin { Width = 120, Type = TableWidthValues.Dxa },
                new BottomMargin { Width = "90", Type = TableWidthUnitValues.Dxa },
                new TableCellRightMargin { Width = 120, Type = TableWidthValues.Dxa }));
    }

    private static TableGrid CreateTableGrid()
    {
        var grid = new TableGrid();
        foreach (var width in ColumnWidths)
        {
            grid.Append(new GridColumn { Width = width.ToString(CultureInfo.InvariantCulture) });
        }

        return grid;
    }

    /// <summary>
    /// Array.IndexOf gives the column index because all labels are distinct. Header cells are bold
    /// white text on the dark fill, centered.
    /// </summary>
    private static TableRow CreateHeaderRow()
    {
        var row = new TableRow();
        foreach (var label in HeaderLabels)
        {
            var index = Array.IndexOf(HeaderLabels, label);
            row.Append(CreateCell(
                label,
                1,
                ColumnWidths[index],
                "244B55",
                "FFFFFF",
                isBold: true,
                justification: JustificationValues.Center));
        }

        return row;
    }

    /// <summary>
    /// Builds a row in the generated style, used by the no-template export and by the template
    /// fallbacks. A full-width row is one cell spanning all six columns at 14400 twips; every other
    /// kind starts with a 2200-twip time cell.
    /// </summary>
    private static TableRow CreateDataRow(ProgramWordExportRow row)
    {
        var tableRow = new TableRow();

        if (row.Kind == ProgramWordExportRowKind.FullWidth)
        {
            tableRow.Append(CreateCell(FirstNonEmpty(row.MergedText, row.TimeRange), HeaderLabels.Length, TableWidth, "EDF3F6", "12343C", isBold: true));
            return tableRow;
        }

        tableRow.Append(CreateCell(row.TimeRange, 1, TimeColumnWidth, "F7FBFC", "12343C", isBold: true, justification: JustificationValues.Center));

        if (row.Kind == ProgramWordExportRowKind.Break)
        {
            // The break cell spans the five day columns, so its width of 12200 is 5 × 2440.
            tableRow.Append(CreateCell(
                FirstNonEmpty(row.MergedText, row.Monday, row.Tuesday, row.Wednesday, row.Thursday, row.Friday),
                HeaderLabels.Length - 1,
                12200,
                "EAF5F8",
                "12343C",
                isBold: true,
                justification: JustificationValues.Center));
            return tableRow;
        }

        var dayValues = new[] { row.Monday, row.Tuesday, row.Wednesday, row.Thursday, row.Friday };
        for (var day = 0; day < dayValues.Length;)
        {
            if (row.Kind == ProgramWordExportRowKind.DayMerge &&
                day == row.DayMergeStart &&
                row.DayMergeSpan > 0)
            {
                // The span is clipped as in the template path: DayMergeStart 1 with span 9 gives
                // min(9, 4) = 4 cells, Tuesday to Friday, 4 × 2440 = 9760 twips wide.
                var span = Math.Min(row.DayMergeSpan, dayValues.Length - day);
                tableRow.Append(CreateCell(
                    row.MergedText,
                    span,
                    span * DayColumnWidth,
                    "EAF5F8",
                    "12343C",
                    isBold: true,
                    justification: JustificationValues.Center));
                day += span;
                continue;
            }

            // Empty days become non-bold empty cells; filled days are bold.
            tableRow.Append(CreateCell(dayValues[day], 1, DayColumnWidth, "FFFFFF", "12343C", isBold: !string.IsNullOrWhiteSpace(dayValues[day]), justification: JustificationValues.Center));
            day++;
        }

        return tableRow;
    }

    /// <summary>
    /// Font size 19 is in half-points, so cell text is 9.5 pt. Fill and text colour are hex RGB
    /// strings, and the Clear shading pattern shows the fill colour alone. A GridSpan is written
    /// only for spans above 1.
    /// </summary>
    private static TableCell CreateCell(string? text, int columnSpan, int width, string fill, string textColor, bool isBold = false, JustificationValues? justification = null)
    {
        var properties = new TableCellProperties(
            new TableCellWidth { Type = TableWidthUnitValues.Dxa, Width = width.ToString(CultureInfo.InvariantCulture) },
            new Shading { Val = ShadingPatternValues.Clear, Color = "auto", Fill = fill },
            new TableCellVerticalAlignment { Val = TableVerticalAlignmentValues.Center });

        if (columnSpan > 1)
        {
            properties.Append(new GridSpan { Val = columnSpan });
        }

        return new TableCell(
            properties,
            CreateParagraph(text, textColor, 19, isBold, justification ?? JustificationValues.Left, 0));
    }

    /// <summary>
    /// Replaces a paragraph's content with a single run. The paragraph properties are kept, and the
    /// run borrows the first run properties found anywhere in the paragraph, so the new text looks
    /// like the template's first run. The run properties are cloned before every other child (runs,
    /// hyperlinks, bookmarks) is removed.
    /// </summary>
    private static void SetParagraphText(Paragraph paragraph, string text)
    {
        var runProperties = paragraph.Descendants<RunProperties>().FirstOrDefault()?.CloneNode(true);
        foreach (var child in paragraph.ChildElements.Where(child => child is not ParagraphProperties).ToList())
        {
            child.Remove();
        }

        var run = new Run();
        if (runProperties is not null)
        {
            run.Append(runProperties);
        }

        AppendTextWithBreaks(run, text);
        paragraph.Append(run);
    }

    /// <summary>
    /// Clones the first paragraph's paragraph and run properties, removes every paragraph, and
    /// appends one new paragraph holding the text. Children that are not paragraphs, including the
    /// cell properties, stay. Null or empty text still leaves one paragraph with an empty text
    /// element, so the cell remains valid.
    /// </summary>
    private static void SetCellText(TableCell cell, string? text)
    {
        var firstParagraph = cell.Elements<Paragraph>().FirstOrDefault();
        var paragraphProperties = firstParagraph?.ParagraphProperties?.CloneNode(true);
        var runProperties = firstParagraph?.Descendants<RunProperties>().FirstOrDefault()?.CloneNode(true);

        foreach (var paragraph in cell.Elements<Paragraph>().ToList())
        {
            paragraph.Remove();
        }

        var newParagraph = new Paragraph();
        if (paragraphProperties is not null)
        {
            newParagraph.Append(paragraphProperties);
        }

        var run = new Run();
        if (runProperties is not null)
        {
            run.Append(runProperties);
        }

        AppendTextWithBreaks(run, text);
        newParagraph.Append(run);
        cell.Append(newParagraph);
    }

    /// <summary>
    /// A single-line value is written plainly. With more lines, the first is the subject and the
    /// rest are joined with spaces and upper-cased as the teacher line: "Math", "Room 2" and "Lab"
    /// on three lines give Math, a break, then ROOM 2 LAB. The subject run copies the cell's first
    /// run properties, and the teacher run starts from the second set, when present.
    /// </summary>
    private static void SetSubjectTeacherCellText(TableCell cell, string? text)
    {
        var lines = SplitLines(text);
        if (lines.Length <= 1)
        {
            SetCellText(cell, text);
            return;
        }

        var subject = lines[0];
        var teacher = ToTemplateUpper(string.Join(" ", lines.Skip(1)).Trim());
        var paragraphProperties = cell.Elements<Paragraph>().FirstOrDefault()?.ParagraphProperties?.CloneNode(true);
        var templateRunProperties = cell.Descendants<RunProperties>().ToList();
        var runProperties = templateRunProperties
            .FirstOrDefault()?.CloneNode(true);
        var teacherRunProperties = CreateTeacherRunProperties(templateRunProperties
            .Skip(1)
            .FirstOrDefault());

        foreach (var paragraph in cell.Elements<Paragraph>().ToList())
        {
            paragraph.Remove();
        }

        var newParagraph = new Paragraph();
        if (paragraphProperties is not null)
        {
            newParagraph.Append(paragraphProperties);
        }

        newParagraph.Append(CreateTextRun(subject, runProperties));
        // The break sits in a run of its own between the subject and teacher runs, so their two
        // formattings stay separate.
        newParagraph.Append(new Run(new Break()));
        newParagraph.Append(CreateTextRun(teacher, teacherRunProperties));
        cell.Append(newParagraph);
    }

    private static Run CreateTextRun(string? text, OpenXmlElement? runProperties)
    {
        var run = new Run();
        if (runProperties is not null)
        {
            run.Append(runProperties);
        }

        run.Append(new Text(text ?? string.Empty) { Space = SpaceProcessingModeValues.Preserve });
        return run;
    }

    /// <summary>
    /// Clones the prototype, or starts empty, then removes every font and size element and appends
    /// Inter at 14 half-points, which is 7 pt. The teacher line is therefore always small, while
    /// other properties such as bold or colour are kept.
    /// </summary>
    private static RunProperties CreateTeacherRunProperties(RunProperties? prototype)
    {
        var properties = prototype is null
            ? new RunProperties()
            : (RunProperties)prototype.CloneNode(true);

        foreach (var runFonts in properties.Elements<RunFonts>().ToList())
        {
            runFonts.Remove();
        }

        foreach (var fontSize in properties.Elements<FontSize>().ToList())
        {
            fontSize.Remove();
        }

        foreach (var fontSizeComplexScript in properties.Elements<FontSizeComplexScript>().ToList())
        {
            fontSizeComplexScript.Remove();
        }

        properties.Append(new RunFonts { Ascii = "Inter", HighAnsi = "Inter", ComplexScript = "Inter" });
        properties.Append(new FontSize { Val = "14" });
        properties.Append(new FontSizeComplexScript { Val = "14" });
        return properties;
    }

    /// <summary>
    /// Builds the title, subtitle and generated cell paragraphs. Bold goes after RunFonts to keep
    /// the schema order, as in CreateHeaderTextParagraph.
    /// </summary>
    private static Paragraph CreateParagraph(string? text, string color, int fontSize, bool isBold, JustificationValues justification, int spacingAfter)
    {
        var paragraphProperties = new ParagraphProperties(
            new Justification { Val = justification },
            new SpacingBetweenLines { After = spacingAfter.ToString(CultureInfo.InvariantCulture) });

        var runProperties = new RunProperties(
            new RunFonts { Ascii = "Inter", HighAnsi = "Inter" },
            new Color { Val = color },
            new FontSize { Val = fontSize.ToString(CultureInfo.InvariantCulture) });

        if (isBold)
        {
            runProperties.InsertAfter(new Bold(), runProperties.GetFirstChild<RunFonts>());
        }

        var run = new Run(runProperties);
        AppendTextWithBreaks(run, text);

        return new Paragraph(paragraphProperties, run);
    }

    /// <summary>
    /// Writes each line as its own preserved text element with a Break between lines, so "a\nb"
    /// becomes text a, break, text b. Null or empty input yields a single empty text element.
    /// </summary>
    private static void AppendTextWithBreaks(Run run, string? text)
    {
        var lines = SplitLines(text);
        for (var i = 0; i < lines.Length; i++)
        {
            if (i > 0)
            {
                run.Append(new Break());
            }

            run.Append(new Text(lines[i]) { Space = SpaceProcessingModeValues.Preserve });
        }
    }

    /// <summary>
    /// CRLF is folded to LF before splitting; a lone carriage return does not end a line.
    /// </summary>
    private static string[] SplitLines(string? text)
        => (text ?? string.Empty).Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');

    /// <summary>
    /// US Letter in landscape: 15840 × 12240 twips is 11 × 8.5 inches. The half-inch (720-twip)
    /// margins leave 15840 − 2 × 720 = 14400 twips, which is exactly TableWidth.
    /// </summary>
    private static SectionProperties CreateLandscapeSectionProperties()
    {
        return new SectionProperties(
            new PageSize
            {
                Width = 15840U,
                Height = 12240U,
                Orient = PageOrientationValues.Landscape
            },
            new PageMargin
            {
                Top = 720,
                Right = 720U,
                Bottom = 720,
                Left = 720U,
                Header = 360U,
                Footer = 360U,
                Gutter = 0U
            });
    }

    /// <summary>
    /// Searches only body-level paragraphs, so text inside tables is never matched. The first match
    /// gets the factory's result; with no match nothing changes.
    /// </summary>
    private static void SetFirstParagraphText(Body body, Func<string, bool> predicate, Func<string, string> replacementFactory)
    {
        var paragraph = body.Elements<Paragraph>().FirstOrDefault(item => predicate(GetElementText(item)));
        if (paragraph is not null)
        {
            SetParagraphText(paragraph, replacementFactory(GetElementText(paragraph)));
        }
    }

    private static void SetParagraphTextIfExists(IReadOnlyList<Paragraph> paragraphs, int index, string text)
    {
        if (index >= 0 && index < paragraphs.Count)
        {
            SetParagraphText(paragraphs[index], text);
        }
    }

    /// <summary>
    /// Joins all text elements with no separator, so text split over runs such as "NAME OF " and
    /// "TEACHER" is matched as one string.
    /// </summary>
    private static string GetElementText(OpenXmlElement element)
        => string.Concat(element.Descendants<Text>().Select(text => text.Text));

    /// <summary>
    /// Puts six tabs and sixteen spaces between the two trimmed values to line them up under the
    /// template's two columns. TrimEnd removes the padding when the right value is empty, so ("X",
    /// "") gives just X.
    /// </summary>
    private static string FormatTwoColumnTemplateText(string left, string right)
        => $"{left?.Trim() ?? string.Empty}{"\t"}{"\t"}{"\t"}{"\t"}{"\t"}{"\t"}                {right?.Trim() ?? string.Empty}".TrimEnd();

    /// <summary>
    /// Upper-cases with the current culture and turns a curly apostrophe into a straight one, an en
    /// dash into a hyphen, and tabs and line breaks into spaces. "Teacher’s Program" and "TEACHER'S
    /// PROGRAM" therefore compare equal.
    /// </summary>
    private static string NormalizeTemplateHeader(string value)
        => ToTemplateUpper(value)
            .Replace('’', '\'')
            .Replace('–', '-')
            .Replace("\t", " ", StringComparison.Ordinal)
            .Replace("\r", " ", StringComparison.Ordinal)
            .Replace("\n", " ", StringComparison.Ordinal);

    /// <summary>
    /// Returns the first value that is not null or whitespace, trimmed, or else an empty string;
    /// (null, "  ", " Lunch ") gives "Lunch".
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
        => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;

    /// <summary>
    /// Trims and then upper-cases with the current culture's casing rules, so some letters can come
    /// out differently under other cultures; null gives an empty string.
    /// </summary>
    private static string ToTemplateUpper(string? value)
        => CultureInfo.CurrentCulture.TextInfo.ToUpper((value ?? string.Empty).Trim());

    /// <summary>
    /// Strips AM/PM markers and normalizes the separator. "7:30 AM – 8:30 AM" loses both " AM" to
    /// become "7:30 – 8:30", the dash with its spaces becomes " - " for "7:30 - 8:30", and runs of
    /// two or more spaces collapse to one. Blank input gives an empty string.
    /// </summary>
    private static string FormatTemplateTimeRange(string? value)
    {
        var clean = (value ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(clean))
        {
            return string.Empty;
        }

        clean = Regex.Replace(clean, @"\s*(AM|PM)\b", string.Empty, RegexOptions.IgnoreCase);
        clean = Regex.Replace(clean, @"\s*[-–]\s*", " - ");
        return Regex.Replace(clean, @"\s{2,}", " ").Trim();
    }
}
