/*
 * Fills a class record gradesheet by copying an Excel template, writing the FINAL GRADES worksheet
 * through ClosedXML, and then reopening the saved file with the Open XML SDK to reposition the
 * header logos. There are two export paths. One computes three term grades for each Student. The
 * other writes precomputed summary rows. Both paths write the same header metadata, split students
 * by IsFemale into a male block and a female block, clear every template row in each block, and
 * hide the unused rows. The ClosedXML workbook must be saved and disposed before the logo pass
 * opens the same file, because that pass edits the package on disk.
 */
using System.IO;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Packaging;
using CyreDor.Core.Models;
using SpreadsheetDrawing = DocumentFormat.OpenXml.Drawing.Spreadsheet;

namespace CyreDor.Application.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Only non-null grades count, so (85, null, 88) averages to 86.5 rather than being dragged
    /// down by a zero. The result is rounded to two places away from zero, and it is null when
    /// every grade is null or none are passed.
    /// </summary>
    private static double? AverageClassRecordGrades(params double?[] grades)
    {
        List<double> validGrades = grades.Where(grade => grade.HasValue).Select(grade => grade!.Value).ToList();
        return validGrades.Count == 0 ? null : Math.Round(validGrades.Average(), 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Students whose display names normalize to the same text get the same key, so the key cannot
    /// tell apart two students with identical names.
    /// </summary>
    private static string GetClassRecordGradesheetStudentMatchKey(Student student)
    {
        return NormalizeExternalSyncMatchText(GetClassRecordStudentDisplayName(student));
    }

    /// <summary>
    /// Builds a header-only entry with no grades. Grade level and section come from the first
    /// subject unless its value is blank, in which case the second subject's value is used.
    /// </summary>
    private static ClassRecordEntry CreateClassRecordGradesheetSummaryEntry(
        string subjectName,
        ClassRecordEntry firstSubject,
        ClassRecordEntry secondSubject)
    {
        return new ClassRecordEntry
        {
            SubjectName = subjectName.Trim(),
            GradeLevel = FirstNonBlank(firstSubject.GradeLevel, secondSubject.GradeLevel),
            SectionName = FirstNonBlank(firstSubject.SectionName, secondSubject.SectionName)
        };
    }

    /// <summary>
    /// Null and whitespace-only values are skipped, and the chosen value is trimmed. Empty input or
    /// all-blank input yields an empty string, never null.
    /// </summary>
    private static string FirstNonBlank(params string[] values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// The copy overwrites any existing file at outputPath, so the export always starts from a
    /// fresh template.
    /// </summary>
    private void ExportClassRecordGradesheetWorkbook(
        string templatePath,
        string outputPath,
        IReadOnlyList<Student> students,
        ClassRecordEntry? selectedClass,
        ClassRecordExportProfileContext profile)
    {
        File.Copy(templatePath, outputPath, true);
        using (var workbook = new ClosedXML.Excel.XLWorkbook(outputPath))
        {
            // The sheet name is matched case-insensitively. A template without that sheet fails
            // here, after the copy has already been written to outputPath.
            var worksheet = workbook.Worksheets.FirstOrDefault(sheet =>
                string.Equals(sheet.Name, ClassRecordGradesheetWorksheetName, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidDataException("The gradesheet template is missing the FINAL GRADES worksheet.");

            WriteClassRecordGradesheetMetadata(worksheet, selectedClass, profile);

            // Both filters keep the input order, so each block lists students in the order the
            // caller supplied.
            List<Student> maleStudents = students.Where(student => !student.IsFemale).ToList();
            List<Student> femaleStudents = students.Where(student => student.IsFemale).ToList();
            // Rows 14 to 63 give the male block 50 slots. Students beyond that count are not
            // written.
            WriteClassRecordGradesheetStudentSection(worksheet, maleStudents, 14, 63);
            WriteClassRecordGradesheetStudentSection(
                worksheet,
                femaleStudents,
                ClassRecordGradesheetFemaleStartRow,
                ClassRecordGradesheetFemaleEndRow);

            workbook.Save();
        }

        // Runs only after the using block has disposed the workbook, so the file on disk already
        // holds the saved cell values.
        ApplyClassRecordGradesheetHeaderLogoLayout(outputPath);
    }

    /// <summary>
    /// Mirrors the per-student export, but every row arrives with its term grades already computed,
    /// for example when merging subjects into a summary class.
    /// </summary>
    private void ExportClassRecordGradesheetSummaryWorkbook(
        string templatePath,
        string outputPath,
        IReadOnlyList<ClassRecordGradesheetSummaryStudentRow> students,
        ClassRecordEntry summaryClass,
        ClassRecordExportProfileContext profile)
    {
        File.Copy(templatePath, outputPath, true);
        using (var workbook = new ClosedXML.Excel.XLWorkbook(outputPath))
        {
            var worksheet = workbook.Worksheets.FirstOrDefault(sheet =>
                string.Equals(sheet.Name, ClassRecordGradesheetWorksheetName, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidDataException("The gradesheet template is missing the FINAL GRADES worksheet.");

            WriteClassRecordGradesheetMetadata(worksheet, summaryClass, profile);

            List<ClassRecordGradesheetSummaryStudentRow> maleStudents = students.Where(student => !student.IsFemale).ToList();
            List<ClassRecordGradesheetSummaryStudentRow> femaleStudents = students.Where(student => student.IsFemale).ToList();
            WriteClassRecordGradesheetSummaryStudentSection(worksheet, maleStudents, 14, 63);
            WriteClassRecordGradesheetSummaryStudentSection(
                worksheet,
                femaleStudents,
                ClassRecordGradesheetFemaleStartRow,
                ClassRecordGradesheetFemaleEndRow);

            workbook.Save();
        }

        ApplyClassRecordGradesheetHeaderLogoLayout(outputPath);
    }

    /// <summary>
    /// Cell addresses are fixed template positions. A null class still writes all nine cells, with
    /// the class-derived cells left empty, which clears any placeholder text in the template.
    /// </summary>
    private void WriteClassRecordGradesheetMetadata(
        ClosedXML.Excel.IXLWorksheet worksheet,
        ClassRecordEntry? selectedClass,
        ClassRecordExportProfileContext profile)
    {
        SetClassRecordGradesheetTextCell(worksheet, "D5", profile.Region);
        SetClassRecordGradesheetTextCell(worksheet, "G5", profile.Division);
        SetClassRecordGradesheetTextCell(worksheet, "J5", profile.SchoolId);
        SetClassRecordGradesheetTextCell(worksheet, "D6", profile.SchoolName);
        SetClassRecordGradesheetTextCell(worksheet, "J6", profile.SchoolYear);
        SetClassRecordGradesheetTextCell(worksheet, "D9", BuildClassRecordGradesheetGradeLevel(selectedClass));
        SetClassRecordGradesheetTextCell(worksheet, "I9", selectedClass?.SubjectName?.Trim() ?? string.Empty);
        SetClassRecordGradesheetTextCell(worksheet, "D10", BuildClassRecordGradesheetSection(selectedClass));
        SetClassRecordGradesheetTextCell(worksheet, "I10", profile.TeacherName);
    }

    /// <summary>
    /// All six profile fields are empty strings, so the metadata cells are cleared rather than left
    /// null.
    /// </summary>
    private static ClassRecordExportProfileContext CreateEmptyClassRecordExportProfileContext()
    {
        return new ClassRecordExportProfileContext(
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty);
    }

    /// <summary>
    /// Works on the raw package because the logo anchors are edited directly in the drawing XML.
    /// The method returns without changes when the workbook part, the drawings part or the drawing
    /// itself is absent.
    /// </summary>
    private static void ApplyClassRecordGradesheetHeaderLogoLayout(string workbookPath)
    {
        using var document = SpreadsheetDocument.Open(workbookPath, true);
        var workbookPart = document.WorkbookPart;
        if (workbookPart is null)
        {
            return;
        }

        var worksheetPart = GetWorksheetPartByName(workbookPart, ClassRecordGradesheetWorksheetName);
        var drawingsPart = worksheetPart.DrawingsPart;
        var drawing = drawingsPart?.WorksheetDrawing;
        if (drawingsPart is null || drawing is null)
        {
            return;
        }

        // Keeps only anchors that hold a picture and have a readable start column, sorted from
        // left to right. Absolute anchors have no from marker, so they read as -1 and drop out
        // here.
        var anchorTargets = drawing.ChildElements
            .OfType<OpenXmlCompositeElement>()
            .Select(anchor => new
            {
                Anchor = anchor,
                Picture = anchor.Elements<SpreadsheetDrawing.Picture>().FirstOrDefault(),
                ColumnIndex = GetClassRecordDrawingAnchorStartColumn(anchor)
            })
            .Where(target => target.Picture is not null && target.ColumnIndex >= 0)
            .OrderBy(target => target.ColumnIndex)
            .ToList();

        if (anchorTargets.Count == 0)
        {
            return;
        }

        // The left logo is the first picture starting in column index 0 to 3, or the leftmost
        // picture otherwise. It is pinned to A1 at 752475 EMU square, which is 79 pixels at 9525
        // EMU per pixel.
        var leftLogo = anchorTargets.FirstOrDefault(target => target.ColumnIndex <= 3) ?? anchorTargets[0];
        ApplyClassRecordGradesheetLogoTarget(
            leftLogo.Picture!,
            leftLogo.Anchor,
            0,
            ClassRecordGradesheetLeftLogoColumnOffsetEmu,
            0,
            ClassRecordGradesheetLeftLogoRowOffsetEmu,
            752475,
            752475);

        // The right logo is the last picture starting at column index 7 or later, or the rightmost
        // picture otherwise. With a single picture, both lookups return the same anchor.
        var rightLogo = anchorTargets.LastOrDefault(target => target.ColumnIndex >= 7)
            ?? anchorTargets[^1];
        // Prevents a lone picture from being moved twice. Without this check, a single logo would
        // end up at the right-hand position instead of the left.
        if (rightLogo.Anchor != leftLogo.Anchor)
        {
            // Column index 9 is zero-based, so the right logo is anchored in column J at row 1.
            ApplyClassRecordGradesheetLogoTarget(
                rightLogo.Picture!,
                rightLogo.Anchor,
                9,
                ClassRecordGradesheetRightLogoColumnOffsetEmu,
                0,
                0,
                ClassRecordGradesheetRightLogoWidthEmu,
                ClassRecordGradesheetRightLogoHeightEmu);
        }

        // Both parts are saved explicitly before the document is disposed, so the anchor edits are
        // written back to the file.
        drawing.Save();
        worksheetPart.Worksheet.Save();
    }

    /// <summary>
    /// Order matters: crop, fill and picture size are changed before the anchor step, because a
    /// two-cell anchor is replaced with a clone of this already edited picture.
    /// </summary>
    private static void ApplyClassRecordGradesheetLogoTarget(
        SpreadsheetDrawing.Picture picture,
        OpenXmlCompositeElement anchor,
        int column,
        long columnOffsetEmu,
        int row,
        long rowOffsetEmu,
        long widthEmu,
        long heightEmu)
    {
        RemoveClassRecordPictureCrop(picture);
        EnsureClassRecordPictureStretchFill(picture);
        SetClassRecordPictureTransformSize(picture, widthEmu, heightEmu);
        SetClassRecordPictureAnchorSize(anchor, picture, column, columnOffsetEmu, row, rowOffsetEmu, widthEmu, heightEmu);
    }

    /// <summary>
    /// Reads the zero-based column of the anchor's from marker. It returns -1 when the marker is
    /// missing or its text is not an integer.
    /// </summary>
    private static int GetClassRecordDrawingAnchorStartColumn(OpenXmlCompositeElement anchor)
    {
        var fromMarker = anchor.Elements<SpreadsheetDrawing.FromMarker>().FirstOrDefault();
        return int.TryParse(fromMarker?.ColumnId?.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var columnId)
            ? columnId
            : -1;
    }

    /// <summary>
    /// Deleting every source rectangle shows the whole image instead of a cropped part. The
    /// elements are copied to a list first so that removing them does not disturb the enumeration.
    /// </summary>
    private static void RemoveClassRecordPictureCrop(SpreadsheetDrawing.Picture picture)
    {
        var sourceRectangles = picture.BlipFill?.Elements<SourceRectangle>().ToList();
        foreach (var sourceRectangle in sourceRectangles ?? [])
        {
            sourceRectangle.Remove();
        }
    }

    /// <summary>
    /// A stretch containing a fill rectangle scales the image to its frame, so the new sizes below
    /// resize the image instead of cropping or tiling it. A picture without a blip fill is left
    /// unchanged.
    /// </summary>
    private static void EnsureClassRecordPictureStretchFill(SpreadsheetDrawing.Picture picture)
    {
        var blipFill = picture.BlipFill;
        if (blipFill is null)
        {
            return;
        }

        var stretch = blipFill.Elements<Stretch>().FirstOrDefault();
        if (stretch is null)
        {
            blipFill.Append(new Stretch(new FillRectangle()));
            return;
        }

        if (!stretch.Elements<FillRectangle>().Any())
        {
            stretch.Append(new FillRectangle());
        }
    }

    /// <summary>
    /// The transform is prepended because it must be the first child of the shape properties. Its
    /// extents set the picture's own size in EMU.
    /// </summary>
    private static void SetClassRecordPictureTransformSize(SpreadsheetDrawing.Picture picture, long widthEmu, long heightEmu)
    {
        var transform = picture.ShapeProperties?.GetFirstChild<Transform2D>();
        if (transform is null)
        {
            transform = new Transform2D();
            picture.ShapeProperties?.PrependChild(transform);
        }

        var extents = transform.GetFirstChild<Extents>();
        if (extents is null)
        {
            extents = new Extents();
            transform.Append(extents);
        }

        extents.Cx = widthEmu;
        extents.Cy = heightEmu;
    }

    /// <summary>
    /// The target is a one-cell anchor: a from marker plus a fixed extent, so the logo keeps its
    /// size whatever the column widths are. Anchors of any other type are left as they are.
    /// </summary>
    private static void SetClassRecordPictureAnchorSize(
        OpenXmlCompositeElement anchor,
        SpreadsheetDrawing.Picture picture,
        int column,
        long columnOffsetEmu,
        int row,
        long rowOffsetEmu,
        long widthEmu,
        long heightEmu)
    {
        var fromMarker = CreateClassRecordGradesheetLogoMarker(
            column,
            columnOffsetEmu,
            row,
            rowOffsetEmu);

        if (anchor is SpreadsheetDrawing.OneCellAnchor oneCellAnchor)
        {
            var existingFrom = oneCellAnchor.Elements<SpreadsheetDrawing.FromMarker>().FirstOrDefault();
            if (existingFrom is null)
            {
                oneCellAnchor.PrependChild(fromMarker);
                existingFrom = fromMarker;
            }
            else
            {
                // Updating the existing marker in place keeps its position among the anchor's
                // children.
                existingFrom.ColumnId = new SpreadsheetDrawing.ColumnId(column.ToString(CultureInfo.InvariantCulture));
                existingFrom.ColumnOffset = new SpreadsheetDrawing.ColumnOffset(columnOffsetEmu.ToString(CultureInfo.InvariantCulture));
                existingFrom.RowId = new SpreadsheetDrawing.RowId(row.ToString(CultureInfo.InvariantCulture));
                existingFrom.RowOffset = new SpreadsheetDrawing.RowOffset(rowOffsetEmu.ToString(CultureInfo.InvariantCulture));
            }

            var extent = oneCellAnchor.Elements<SpreadsheetDrawing.Extent>().FirstOrDefault();
            if (extent is null)
            {
                extent = new SpreadsheetDrawing.Extent();
                // The extent is placed directly after the from marker, which is where it must sit
                // inside a one-cell anchor.
                oneCellAnchor.InsertAfter(extent, existingFrom);
            }

            extent.Cx = widthEmu;
            extent.Cy = heightEmu;
            return;
        }

        if (anchor is SpreadsheetDrawing.TwoCellAnchor)
        {
            // A two-cell anchor stretches with its cell range, so it is rebuilt as a one-cell
            // anchor. The new anchor is inserted at the same position in the drawing, and the old
            // one is then removed.
            var replacement = new SpreadsheetDrawing.OneCellAnchor(
                fromMarker,
                new SpreadsheetDrawing.Extent { Cx = widthEmu, Cy = heightEmu },
                (SpreadsheetDrawing.Picture)picture.CloneNode(true),
                new SpreadsheetDrawing.ClientData());
            anchor.InsertBeforeSelf(replacement);
            anchor.Remove();
        }
    }

    /// <summary>
    /// Marker values are written as invariant-culture integer text.
    /// </summary>
    private static SpreadsheetDrawing.FromMarker CreateClassRecordGradesheetLogoMarker(
        int column,
        long columnOffsetEmu,
        int row,
        long rowOffsetEmu)
    {
        return new SpreadsheetDrawing.FromMarker(
            new SpreadsheetDrawing.ColumnId(column.ToString(CultureInfo.InvariantCulture)),
            new SpreadsheetDrawing.ColumnOffset(columnOffsetEmu.ToString(CultureInfo.InvariantCulture)),
            new SpreadsheetDrawing.RowId(row.ToString(CultureInfo.InvariantCulture)),
            new SpreadsheetDrawing.RowOffset(rowOffsetEmu.ToString(CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// Every row from startRow to endRow is cleared, and only the first rows up to the student
    /// count are filled. For example, range 14 to 63 with 32 students fills rows 14 to 45 and hides
    /// rows 46 to 63.
    /// </summary>
    private void WriteClassRecordGradesheetStudentSection(
        ClosedXML.Excel.IXLWorksheet worksheet,
        IReadOnlyList<Student> students,
        int startRow,
        int endRow)
    {
        int capacity = endRow - startRow + 1;
        int visibleCount = Math.Min(students.Count, capacity);
        for (int offset = 0; offset < capacity; offset++)
        {
            int row = startRow + offset;
            ClearClassRecordGradesheetStudentRow(worksheet, row);
            if (offset >= visibleCount)
            {
                worksheet.Row(row).Hide();
                continue;
            }

            // Unhiding each filled row lets a template row that was hidden still show when a
            // student is written to it.
            worksheet.Row(row).Unhide();

            var student = students[offset];
            WriteClassRecordGradesheetStudentRow(worksheet, row, student);
        }
    }

    private void WriteClassRecordGradesheetStudentRow(
        ClosedXML.Excel.IXLWorksheet worksheet,
        int row,
        Student student)
    {
        // Computes three term grades, for quarter indexes 0 to 2. Each one combines that quarter's
        // values with any applied additional grade for the quarter's prefix.
        var termGrades = Enumerable.Range(0, 3)
            .Select(quarterIndex =>
            {
                string prefix = GetClassRecordQuarterPrefix(quarterIndex);
                var grades = GetClassRecordStudentValuesForQuarter(student, quarterIndex);
                double? additionalGrade = GetAppliedClassRecordAdditionalGrade(student, prefix);
                return CalculateClassRecordFinalGrade(student, prefix, grades, additionalGrade);
            })
            .ToList();

        WriteClassRecordGradesheetGradeRow(
            worksheet,
            row,
            GetClassRecordStudentDisplayName(student),
            termGrades);
    }

    /// <summary>
    /// Uses the same clear, fill and hide layout as the per-student section, but copies each
    /// summary row's name and term grades unchanged.
    /// </summary>
    private void WriteClassRecordGradesheetSummaryStudentSection(
        ClosedXML.Excel.IXLWorksheet worksheet,
        IReadOnlyList<ClassRecordGradesheetSummaryStudentRow> students,
        int startRow,
        int endRow)
    {
        int capacity = endRow - startRow + 1;
        int visibleCount = Math.Min(students.Count, capacity);
        for (int offset = 0; offset < capacity; offset++)
        {
            int row = startRow + offset;
            ClearClassRecordGradesheetStudentRow(worksheet, row);
            if (offset >= visibleCount)
            {
                worksheet.Row(row).Hide();
                continue;
            }

            worksheet.Row(row).Unhide();

            var student = students[offset];
            WriteClassRecordGradesheetGradeRow(
                worksheet,
                row,
                student.StudentName,
                student.TermGrades);
        }
    }

    /// <summary>
    /// The row layout is the name in column C, the term grades from column F onward, the final
    /// grade in I, the descriptor in J and the remark in K. The descriptor and the remark both
    /// derive from the same final grade.
    /// </summary>
    private void WriteClassRecordGradesheetGradeRow(
        ClosedXML.Excel.IXLWorksheet worksheet,
        int row,
        string studentName,
        IReadOnlyList<double?> termGrades)
    {
        var finalGrade = CalculateClassRecordGradesheetFinalGrade(termGrades);
        var loadedFinalDescriptor = ResolveClassRecordDescriptorRule(finalGrade);

        SetClassRecordGradesheetTextCell(worksheet, row, 3, studentName);

        for (int quarterIndex = 0; quarterIndex < termGrades.Count; quarterIndex++)
        {
            // Term grades are written as whole numbers, while the final grade below keeps its
            // decimals.
            WriteClassRecordGradesheetNumber(
                worksheet.Cell(row, 6 + quarterIndex),
                termGrades[quarterIndex],
                forceWholeNumber: true);
        }

        WriteClassRecordGradesheetNumber(worksheet.Cell(row, 9), finalGrade, forceWholeNumber: false);
        SetClassRecordGradesheetTextCell(worksheet, row, 10, loadedFinalDescriptor?.DescriptorName ?? string.Empty);
        // The descriptor cell's font color follows the resolved descriptor, so the color changes
        // together with the descriptor text.
        worksheet.Cell(row, 10).Style.Font.FontColor = GetClassRecordDescriptorExportColor(loadedFinalDescriptor?.TextColor);
        SetClassRecordGradesheetTextCell(worksheet, row, 11, ResolveClassRecordGradesheetRemark(finalGrade));
    }
}
