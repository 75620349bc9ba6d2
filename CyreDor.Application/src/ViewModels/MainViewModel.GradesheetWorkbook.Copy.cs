/*
 * Fills a copied Excel gradesheet template with one class's school details and student grades,
 * then adjusts the header logo pictures in the saved file. Each export copies the template over
 * the output path and opens the copy with ClosedXML. It finds the worksheet named by
 * ClassRecordGradesheetWorksheetName and writes the header metadata. Students are split by
 * IsFemale into a male row block and a female row block; each row holds a name, term grades, a
 * final grade, a descriptor and a remark. One export works from Student objects and computes three
 * quarter grades, and the summary export takes rows whose term grades are already computed. The
 * ClosedXML workbook is saved and disposed before a second pass reopens the same file with the
 * Open XML SDK to reposition and resize the logos.
 */
using CyreDor.Application.Collections;
using CyreDor.Application.Services;
using CyreDor.Application.Validation;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Collections.Generic;
using DocumentFormat.OpenXml;
using OpenXmlPackaging = DocumentFormat.OpenXml.Packaging;
using CyreDor.Core.Models;
using CyreDor.Application.ViewModels.Profiles;
using ClosedXML;
using ClosedXML.Excel;

namespace CyreDor.Application.ViewModels;

public partial class MainViewModel
{
        /// <summary>
        /// Null grades are skipped rather than counted as zero, and the mean of the rest is rounded
        /// to two decimals with midpoints going away from zero. For example, (80, null, 91)
        /// averages 80 and 91 to 85.5. If no argument has a value, or none are passed, the result
        /// is null rather than 0.
        /// </summary>
        private static double? AverageClassRecordGrades(params double?[] grades)
        {
            var values = grades
                .Where(grade => grade.HasValue)
                .Select(grade => grade!.Value)
                .ToList();

            if (values.Count == 0)
                return null;

            return Math.Round(values.Average(), 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// The key is the normalized display name, so two students whose display names normalize to
        /// the same text get the same key.
        /// </summary>
        private static string GetClassRecordGradesheetStudentMatchKey(Student student)
        {
            return NormalizeExternalSyncMatchText(GetClassRecordStudentDisplayName(student));
        }

        /// <summary>
        /// Only the subject name (trimmed), grade level and section are filled; every other
        /// property keeps its default. Grade level and section come from the first subject when it
        /// has non-blank text, otherwise from the second.
        /// </summary>
        private static ClassRecordEntry CreateClassRecordGradesheetSummaryEntry(
            string subjectName,
            ClassRecordEntry firstSubject,
            ClassRecordEntry secondSubject)
        {
            var entry = new ClassRecordEntry
            {
                SubjectName = subjectName.Trim(),
                GradeLevel = FirstNonBlank(firstSubject.GradeLevel, secondSubject.GradeLevel),
                SectionName = FirstNonBlank(firstSubject.SectionName, secondSubject.SectionName),
            };

            return entry;
        }

        /// <summary>
        /// Null, empty and whitespace-only values are all skipped, and the chosen value is returned
        /// trimmed. For example, ("  ", " 7 ") gives "7". If nothing qualifies, the result is an
        /// empty string, never null.
        /// </summary>
        private static string FirstNonBlank(params string[] values)
        {
            return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// The template file is never modified, because all edits go to the copy at outputPath, and
        /// any file already at that path is overwritten.
        /// </summary>
        private void ExportClassRecordGradesheetWorkbook(
            string templatePath,
            string outputPath,
            IReadOnlyList<Student> students,
            ClassRecordEntry selectedClass,
            ClassRecordExportProfileContext profile)
        {
            File.Copy(templatePath, outputPath, overwrite: true);

            using (var workbook = new XLWorkbook(outputPath))
            {
                // If the worksheet is missing, this throws after the copy has already been written
                // to outputPath.
                var worksheet = workbook.Worksheets.FirstOrDefault(sheet =>
                    string.Equals(sheet.Name, ClassRecordGradesheetWorksheetName, StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidDataException("The gradesheet template is missing the FINAL GRADES worksheet.");

                WriteClassRecordGradesheetMetadata(worksheet, selectedClass, profile);

                // Both lists keep the input order, and every student lands in exactly one of them.
                var maleStudents = students.Where(student => !student.IsFemale).ToList();
                var femaleStudents = students.Where(student => student.IsFemale).ToList();

                // Male students fill rows 14 through 63, which is 50 rows; students beyond a
                // block's capacity are not written.
                WriteClassRecordGradesheetStudentSection(worksheet, maleStudents, 14, 63);
                WriteClassRecordGradesheetStudentSection(worksheet, femaleStudents, ClassRecordGradesheetFemaleStartRow, ClassRecordGradesheetFemaleEndRow);

                workbook.Save();
            }

            // This must run after the using block, when the ClosedXML workbook has been saved and
            // disposed, because it opens the same file for editing with the Open XML SDK.
            ApplyClassRecordGradesheetHeaderLogoLayout(outputPath);
        }

        /// <summary>
        /// This follows the same path as ExportClassRecordGradesheetWorkbook, but each row's name
        /// and term grades are taken as given instead of being computed from a Student.
        /// </summary>
        private void ExportClassRecordGradesheetSummaryWorkbook(
            string templatePath,
            string outputPath,
            IReadOnlyList<ClassRecordGradesheetSummaryStudentRow> students,
            ClassRecordEntry summaryClass,
            ClassRecordExportProfileContext profile)
        {
            File.Copy(templatePath, outputPath, overwrite: true);

            using (var workbook = new XLWorkbook(outputPath))
            {
                var worksheet = workbook.Worksheets.FirstOrDefault(sheet =>
                    string.Equals(sheet.Name, ClassRecordGradesheetWorksheetName, StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidDataException("The gradesheet template is missing the FINAL GRADES worksheet.");

                WriteClassRecordGradesheetMetadata(worksheet, summaryClass, profile);

                var maleStudents = students.Where(student => !student.IsFemale).ToList();
                var femaleStudents = students.Where(student => student.IsFemale).ToList();

                WriteClassRecordGradesheetSummaryStudentSection(worksheet, maleStudents, 14, 63);
                WriteClassRecordGradesheetSummaryStudentSection(worksheet, femaleStudents, ClassRecordGradesheetFemaleStartRow, ClassRecordGradesheetFemaleEndRow);

                workbook.Save();
            }

            ApplyClassRecordGradesheetHeaderLogoLayout(outputPath);
        }

        /// <summary>
        /// The cell addresses are fixed positions in the template: region, division and school ID
        /// go in row 5, school name and school year in row 6, grade level and subject in row 9, and
        /// section and teacher in row 10. A null class leaves the subject cell empty.
        /// </summary>
        private void WriteClassRecordGradesheetMetadata(
            IXLWorksheet worksheet,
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
        /// All six profile values are empty strings, so metadata cells written from this context
        /// end up blank.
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
        /// The method returns without changes if the package has no workbook part, or if the
        /// gradesheet has no drawing.
        /// </summary>
        private static void ApplyClassRecordGradesheetHeaderLogoLayout(string workbookPath)
        {
            using var document = OpenXmlPackaging.SpreadsheetDocument.Open(workbookPath, true);

            var workbookPart = document.WorkbookPart;
            if (workbookPart is null)
                return;

            var worksheetPart = GetWorksheetPartByName(workbookPart, ClassRecordGradesheetWorksheetName);
            var drawingsPart = worksheetPart.DrawingsPart;
            var drawing = drawingsPart?.WorksheetDrawing;
            if (drawingsPart is null || drawing is null)
                return;

            // Only direct children of the drawing that contain a picture and have a parseable
            // start column are kept, sorted left to right by that column.
            var headerLogoAnchors = drawing.ChildElements
                .OfType<OpenXmlCompositeElement>()
                .Select(anchor => new
                {
                    Anchor = anchor,
                    Picture = anchor.Elements<DocumentFormat.OpenXml.Drawing.Spreadsheet.Picture>().FirstOrDefault(),
                    ColumnIndex = GetClassRecordDrawingAnchorStartColumn(anchor),
                })
                .Where(target => target.Picture is not null && target.ColumnIndex >= 0)
                .OrderBy(target => target.ColumnIndex)
                .ToList();

            if (headerLogoAnchors.Count == 0)
                return;

            // The left logo is the first picture that starts in zero-based column 0 through 3, or
            // the leftmost picture if none does. It is pinned to the top-left cell at 752475 by
            // 752475 EMU, which is 79 by 79 pixels at 9525 EMU per pixel.
            var leftTarget = headerLogoAnchors.FirstOrDefault(target => target.ColumnIndex <= 3) ?? headerLogoAnchors[0];
            ApplyClassRecordGradesheetLogoTarget(
                leftTarget.Picture!,
                leftTarget.Anchor,
                column: 0,
                columnOffsetEmu: ClassRecordGradesheetLeftLogoColumnOffsetEmu,
                row: 0,
                rowOffsetEmu: ClassRecordGradesheetLeftLogoRowOffsetEmu,
                widthEmu: 752475,
                heightEmu: 752475);

            // The right logo is the last picture starting at zero-based column 7 or later, or else
            // the rightmost picture. When that resolves to the same anchor as the left logo, for
            // example when the sheet has a single picture, it is left where the left-logo step
            // placed it. Otherwise it is pinned to zero-based column 9 in the first row.
            var rightTarget = headerLogoAnchors.LastOrDefault(target => target.ColumnIndex >= 7) ?? headerLogoAnchors[^1];
            if (!ReferenceEquals(rightTarget.Anchor, leftTarget.Anchor))
            {
                ApplyClassRecordGradesheetLogoTarget(
                    rightTarget.Picture!,
                    rightTarget.Anchor,
                    column: 9,
                    columnOffsetEmu: ClassRecordGradesheetRightLogoColumnOffsetEmu,
                    row: 0,
                    rowOffsetEmu: 0,
                    widthEmu: ClassRecordGradesheetRightLogoWidthEmu,
                    heightEmu: ClassRecordGradesheetRightLogoHeightEmu);
            }

            // Both parts are saved explicitly, and disposing the document then writes the package
            // back to workbookPath.
            drawing.Save();
            worksheetPart.Worksheet.Save();
        }

        /// <summary>
        /// The order matters here: crop, fill and transform size are changed on the picture before
        /// the anchor step. The two-cell-anchor branch of that step clones the picture, so edits
        /// made later would be lost with the removed original.
        /// </summary>
        private static void ApplyClassRecordGradesheetLogoTarget(
            DocumentFormat.OpenXml.Drawing.Spreadsheet.Picture picture,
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
        /// This returns -1 when the anchor has no from marker or its column text is not an integer;
        /// an absolute anchor, for example, has no from marker. Such anchors are then dropped by
        /// the logo filter.
        /// </summary>
        private static int GetClassRecordDrawingAnchorStartColumn(OpenXmlCompositeElement anchor)
        {
            var startMarker = anchor.Elements<DocumentFormat.OpenXml.Drawing.Spreadsheet.FromMarker>().FirstOrDefault();
            return int.TryParse(startMarker?.ColumnId?.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var column)
                ? column
                : -1;
        }

        /// <summary>
        /// Removing every srcRect element makes the whole image show, uncropped. The list is copied
        /// first so elements can be removed without changing the collection being looped over.
        /// </summary>
        private static void RemoveClassRecordPictureCrop(DocumentFormat.OpenXml.Drawing.Spreadsheet.Picture picture)
        {
            var sourceRectangles = picture.BlipFill?.Elements<DocumentFormat.OpenXml.Drawing.SourceRectangle>().ToList();
            foreach (var sourceRectangle in sourceRectangles ?? Enumerable.Empty<DocumentFormat.OpenXml.Drawing.SourceRectangle>())
                sourceRectangle.Remove();
        }

        /// <summary>
        /// A stretch element holding a fillRect makes the image scale to fill its frame. The method
        /// adds whichever of the two is missing and does nothing if the picture has no blipFill.
        /// </summary>
        private static void EnsureClassRecordPictureStretchFill(DocumentFormat.OpenXml.Drawing.Spreadsheet.Picture picture)
        {
            var blipFill = picture.BlipFill;
            if (blipFill is null)
                return;

            var stretch = blipFill.Elements<DocumentFormat.OpenXml.Drawing.Stretch>().FirstOrDefault();
            if (stretch is null)
            {
                blipFill.Append(new DocumentFormat.OpenXml.Drawing.Stretch(new DocumentFormat.OpenXml.Drawing.FillRectangle()));
                return;
            }

            if (!stretch.Elements<DocumentFormat.OpenXml.Drawing.FillRectangle>().Any())
                stretch.Append(new DocumentFormat.OpenXml.Drawing.FillRectangle());
        }

        /// <summary>
        /// The picture's own xfrm extents are set to the same size as the anchor extent so the
        /// picture and its anchor agree. Missing xfrm or ext elements are created.
        /// </summary>
        private static void SetClassRecordPictureTransformSize(DocumentFormat.OpenXml.Drawing.Spreadsheet.Picture picture, long widthEmu, long heightEmu)
        {
            var transform = picture.ShapeProperties?.GetFirstChild<DocumentFormat.OpenXml.Drawing.Transform2D>();
            if (transform is null)
            {
                transform = new DocumentFormat.OpenXml.Drawing.Transform2D();
                picture.ShapeProperties?.PrependChild(transform);
            }

            var extents = transform.GetFirstChild<DocumentFormat.OpenXml.Drawing.Extents>();
            if (extents is null)
            {
                extents = new DocumentFormat.OpenXml.Drawing.Extents();
                transform.Append(extents);
            }

            extents.Cx = widthEmu;
            extents.Cy = heightEmu;
        }

        /// <summary>
        /// A one-cell anchor is edited in place: its from marker is updated, or the prebuilt marker
        /// is prepended if it has none. A missing extent is inserted right after the from marker to
        /// keep the from, ext, picture order. A two-cell anchor is replaced by a new one-cell
        /// anchor at the same position in the drawing, built from the marker, the extent, a deep
        /// clone of the already-edited picture, and a clientData element. Any other anchor type is
        /// left unchanged.
        /// </summary>
        private static void SetClassRecordPictureAnchorSize(
            OpenXmlCompositeElement anchor,
            DocumentFormat.OpenXml.Drawing.Spreadsheet.Picture picture,
            int column,
            long columnOffsetEmu,
            int row,
            long rowOffsetEmu,
            long widthEmu,
            long heightEmu)
        {
            var marker = CreateClassRecordGradesheetLogoMarker(column, columnOffsetEmu, row, rowOffsetEmu);

            if (anchor is DocumentFormat.OpenXml.Drawing.Spreadsheet.OneCellAnchor oneCellAnchor)
            {
                var fromMarker = oneCellAnchor.Elements<DocumentFormat.OpenXml.Drawing.Spreadsheet.FromMarker>().FirstOrDefault();
                if (fromMarker is null)
                {
                    oneCellAnchor.PrependChild(marker);
                    fromMarker = marker;
                }
                else
                {
                    fromMarker.ColumnId = new DocumentFormat.OpenXml.Drawing.Spreadsheet.ColumnId(column.ToString(CultureInfo.InvariantCulture));
                    fromMarker.ColumnOffset = new DocumentFormat.OpenXml.Drawing.Spreadsheet.ColumnOffset(columnOffsetEmu.ToString(CultureInfo.InvariantCulture));
                    fromMarker.RowId = new DocumentFormat.OpenXml.Drawing.Spreadsheet.RowId(row.ToString(CultureInfo.InvariantCulture));
                    fromMarker.RowOffset = new DocumentFormat.OpenXml.Drawing.Spreadsheet.RowOffset(rowOffsetEmu.ToString(CultureInfo.InvariantCulture));
                }

                var extent = oneCellAnchor.Elements<DocumentFormat.OpenXml.Drawing.Spreadsheet.Extent>().FirstOrDefault();
                if (extent is null)
                {
                    extent = new DocumentFormat.OpenXml.Drawing.Spreadsheet.Extent();
                    oneCellAnchor.InsertAfter(extent, fromMarker);
                }

                extent.Cx = widthEmu;
                extent.Cy = heightEmu;
                return;
            }

            if (anchor is DocumentFormat.OpenXml.Drawing.Spreadsheet.TwoCellAnchor)
            {
                var convertedAnchor = new DocumentFormat.OpenXml.Drawing.Spreadsheet.OneCellAnchor(
                    marker,
                    new DocumentFormat.OpenXml.Drawing.Spreadsheet.Extent
                    {
                        Cx = widthEmu,
                        Cy = heightEmu,
                    },
                    (DocumentFormat.OpenXml.Drawing.Spreadsheet.Picture)picture.CloneNode(true),
                    new DocumentFormat.OpenXml.Drawing.Spreadsheet.ClientData());
                anchor.InsertBeforeSelf(convertedAnchor);
                anchor.Remove();
            }
        }

        /// <summary>
        /// Column and row are zero-based cell indexes and the offsets are in EMU; all four values
        /// are written as invariant-culture integer text.
        /// </summary>
        private static DocumentFormat.OpenXml.Drawing.Spreadsheet.FromMarker CreateClassRecordGradesheetLogoMarker(
            int column,
            long columnOffsetEmu,
            int row,
            long rowOffsetEmu)
        {
            return new DocumentFormat.OpenXml.Drawing.Spreadsheet.FromMarker(
                new DocumentFormat.OpenXml.Drawing.Spreadsheet.ColumnId(column.ToString(CultureInfo.InvariantCulture)),
                new DocumentFormat.OpenXml.Drawing.Spreadsheet.ColumnOffset(columnOffsetEmu.ToString(CultureInfo.InvariantCulture)),
                new DocumentFormat.OpenXml.Drawing.Spreadsheet.RowId(row.ToString(CultureInfo.InvariantCulture)),
                new DocumentFormat.OpenXml.Drawing.Spreadsheet.RowOffset(rowOffsetEmu.ToString(CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Every row in the block is cleared, whether or not a student is written to it, so no
        /// template or leftover content remains. For example, start 14 and end 63 give a capacity
        /// of 50; with 3 students, rows 14 through 16 are unhidden and filled, and rows 17 through
        /// 63 stay empty and hidden.
        /// </summary>
        private void WriteClassRecordGradesheetStudentSection(
            IXLWorksheet worksheet,
            IReadOnlyList<Student> students,
            int startRow,
            int endRow)
        {
            var rowCapacity = endRow - startRow + 1;
            var visibleRowCount = Math.Min(students.Count, rowCapacity);

            for (var index = 0; index < rowCapacity; index++)
            {
                var rowIndex = startRow + index;
                ClearClassRecordGradesheetStudentRow(worksheet, rowIndex);

                var isVisibleRow = index < visibleRowCount;
                if (!isVisibleRow)
                    worksheet.Row(rowIndex).Hide();
                else
                    worksheet.Row(rowIndex).Unhide();

                if (!isVisibleRow)
                    continue;

                WriteClassRecordGradesheetStudentRow(worksheet, rowIndex, students[index]);
            }
        }

        /// <summary>
        /// Three quarters are computed, with indexes 0, 1 and 2. Each quarter's final grade comes
        /// from that quarter's prefix, its score values and its applied additional grade, and the
        /// resulting list of three becomes the row's term grades.
        /// </summary>
        private void WriteClassRecordGradesheetStudentRow(
            IXLWorksheet worksheet,
            int row,
            Student student)
        {
            var quarterFinalGrades = Enumerable.Range(0, 3)
                .Select(quarterIndex =>
                {
                    var quarterPrefix = GetClassRecordQuarterPrefix(quarterIndex);
                    var writtenWorkValues = GetClassRecordStudentValuesForQuarter(student, quarterIndex);
                    var additionalGrade = GetAppliedClassRecordAdditionalGrade(student, quarterPrefix);
                    return CalculateClassRecordFinalGrade(student, quarterPrefix, writtenWorkValues, additionalGrade);
                })
                .ToList();

            WriteClassRecordGradesheetGradeRow(worksheet, row, GetClassRecordStudentDisplayName(student), quarterFinalGrades);
        }

        /// <summary>
        /// The rows are cleared, hidden and unhidden exactly as in
        /// WriteClassRecordGradesheetStudentSection, but each name and its term grades come
        /// straight from the precomputed summary row.
        /// </summary>
        private void WriteClassRecordGradesheetSummaryStudentSection(
            IXLWorksheet worksheet,
            IReadOnlyList<ClassRecordGradesheetSummaryStudentRow> students,
            int startRow,
            int endRow)
        {
            var rowCapacity = endRow - startRow + 1;
            var visibleRowCount = Math.Min(students.Count, rowCapacity);

            for (var index = 0; index < rowCapacity; index++)
            {
                var rowIndex = startRow + index;
                ClearClassRecordGradesheetStudentRow(worksheet, rowIndex);

                var isVisibleRow = index < visibleRowCount;
                if (!isVisibleRow)
                    worksheet.Row(rowIndex).Hide();
                else
                    worksheet.Row(rowIndex).Unhide();

                if (!isVisibleRow)
                    continue;

                WriteClassRecordGradesheetGradeRow(worksheet, rowIndex, students[index].StudentName, students[index].TermGrades);
            }
        }

        /// <summary>
        /// The name goes in column 3 (C), and term grades start at column 6, so three terms fill F,
        /// G and H. The final grade goes in column 9 (I), the descriptor in J and the remark in K.
        /// Term grades and the final grade are written with different values of the last argument.
        /// When no descriptor rule matches, J is left blank and its font color comes from a null
        /// TextColor.
        /// </summary>
        private void WriteClassRecordGradesheetGradeRow(
            IXLWorksheet worksheet,
            int row,
            string studentName,
            IReadOnlyList<double?> termGrades)
        {
            var finalGrade = CalculateClassRecordGradesheetFinalGrade(termGrades);
            var descriptorRule = ResolveClassRecordDescriptorRule(finalGrade);
            SetClassRecordGradesheetTextCell(worksheet, row, 3, studentName);

            for (var index = 0; index < termGrades.Count; index++)
                WriteClassRecordGradesheetNumber(worksheet.Cell(row, 6 + index), termGrades[index], true);

            WriteClassRecordGradesheetNumber(worksheet.Cell(row, 9), finalGrade, false);
            SetClassRecordGradesheetTextCell(worksheet, row, 10, descriptorRule?.DescriptorName ?? string.Empty);
            worksheet.Cell(row, 10).Style.Font.FontColor = GetClassRecordDescriptorExportColor(descriptorRule?.TextColor);
            SetClassRecordGradesheetTextCell(worksheet, row, 11, ResolveClassRecordGradesheetRemark(finalGrade));
        }
}
