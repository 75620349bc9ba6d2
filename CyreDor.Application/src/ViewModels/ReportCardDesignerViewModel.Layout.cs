/*
 * Builds the designer layouts for the built-in report card and certificate templates, and renders
 * the page images behind them as PNG files. Each Create…Layout method first calls an Ensure…
 * method, which returns the path of a cached PNG and renders it again when the cache is missing,
 * empty or stale. The Create…Layout method then places fixed-position text fields over that image
 * through AddBuiltInTemplateField. Field coordinates are in the same 1559-unit-wide space as the
 * rendered bitmaps, so moving a drawn element means moving the matching field too. The images live
 * under the local application data folder, and the certificate path also depends on the instance's
 * modeOptions.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CyreDor.Application.ViewModels
{
    public sealed partial class ReportCardDesignerViewModel : ObservableObject
    {
        /// <summary>
        /// Builds the two-page report card layout. Fields left at the default page index 0 go on
        /// the front image, and fields passed page index 1 go on the back image. Because of this, Y
        /// values restart near the top for the attendance, remarks and certification blocks.
        /// </summary>
        private ReportCardDesignerLayout CreateBuiltInReportCardTemplateLayout()
        {
            // Returns the front path, then the back path, or throws FileNotFoundException when a
            // source file is missing. A school logo change is picked up here because the front
            // image name and freshness check depend on it.
            var templatePageImagePaths = EnsureBuiltInReportCardTemplateImagePaths(GetCurrentSchoolLogoPath());
            // The empty-string fallback only matters if the list were empty, which the shown
            // Ensure method never returns.
            var frontTemplatePath = templatePageImagePaths.FirstOrDefault() ?? string.Empty;
            var fields = new List<ReportCardDesignerLayoutField>();

            //Header area
            AddBuiltInTemplateField(fields, "Region", 445, 244, 670, 34, 20, false, "Normal", "Center");
            // RenderBuiltInReportCardTemplatePageImage paints white patches on the front page
            // between y 238 and 530. That is the band holding these header fields and the
            // school-year line, so the values print on blank ground.
            AddBuiltInTemplateField(fields, "Division", 445, 284, 670, 34, 20, false, "Normal", "Center");
            AddBuiltInTemplateField(fields, "District", 445, 324, 670, 34, 20, false, "Normal", "Center");
            AddBuiltInTemplateField(fields, "City", 445, 364, 670, 34, 20, false, "Normal", "Center");
            AddBuiltInTemplateField(fields, "SchoolName", 445, 400, 670, 42, 23, true, "All Caps", "Center");
            AddBuiltInTemplateField(fields, ProfileSchoolYearLineTokenKey, 570, 494, 430, 38, 23, false, "Normal", "Center");

            //Learner profile values
            AddBuiltInTemplateField(fields, "LearnerName", 260, 566, 600, 34, 24, true, "All Caps");
            AddBuiltInTemplateField(fields, "Lrn", 260, 616, 430, 34, 23, true, "All Caps");
            AddBuiltInTemplateField(fields, "Age", 998, 566, 150, 34, 24, false);
            AddBuiltInTemplateField(fields, "Gender", 1258, 566, 190, 34, 24, false);
            AddBuiltInTemplateField(fields, "GradeLevel", 998, 616, 132, 34, 24, true);
            AddBuiltInTemplateField(fields, "Section", 1258, 616, 205, 34, 24, true);
            // These signatory fields sit on the front page; the same two tokens are placed again
            // on page 1 in the certification block.
            AddBuiltInTemplateField(fields, "SchoolPrincipal", 275, 946, 420, 40, 22, true, "All Caps");
            AddBuiltInTemplateField(fields, "AdviserName", 1012, 946, 390, 40, 22, true, "All Caps");

            //Learning progress table
            var gradeColumns = new[]
            {
                (X: 620.0, Width: 118.0),
                (X: 744.0, Width: 110.0),
                (X: 858.0, Width: 118.0)
            };
            // Index order must match gradeColumns, so term 1 lands in the column at X 620, term 2
            // at 744 and term 3 at 858.
            string[] gradeTermKeys = [GradesTerm1FinalGradeTokenKey, GradesTerm2FinalGradeTokenKey, GradesTerm3FinalGradeTokenKey];
            // Despite its name, columnIndex counts subject rows, producing token scopes Subject1
            // through Subject10.
            for (var columnIndex = 0; columnIndex < 10; columnIndex++)
            {
                // Rows are 62 units apart: row 0 starts at 1198 and row 9 at 1198 + 558 = 1756.
                var rowY = 1198 + (columnIndex * 62);
                var subjectKey = $"Subject{columnIndex + 1}";
                for (var gradeIndex = 0; gradeIndex < gradeTermKeys.Length; gradeIndex++)
                {
                    // The +6 offset and 48-unit height keep each value inside its 62-unit row.
                    AddBuiltInTemplateField(
                        fields,
                        BuildGradesScopedTokenKey(subjectKey, gradeTermKeys[gradeIndex]),
                        gradeColumns[gradeIndex].X,
                        rowY + 6,
                        gradeColumns[gradeIndex].Width,
                        48,
                        30,
                        true,
                        "Normal",
                        "Center");
                }

                // The final-rating and remarks cells use the same X positions and widths as the
                // general-average row below, so all these columns line up.
                AddBuiltInTemplateField(
                    fields,
                    BuildGradesScopedTokenKey(subjectKey, GradesFinalRatingTokenKey),
                    982,
                    rowY + 6,
                    116,
                    48,
                    30,
                    true,
                    "Normal",
                    "Center");
                AddBuiltInTemplateField(
                    fields,
                    BuildGradesScopedTokenKey(subjectKey, GradesRemarksTokenKey),
                    1106,
                    rowY + 6,
                    334,
                    48,
                    24,
                    true,
                    "Normal",
                    "Center");
            }

            //General average
            var generalAverageY = 1818.0;
            // 1818 equals 1198 + 10 × 62, the first row after the tenth subject.
            AddBuiltInTemplateField(
                fields,
                BuildGradesScopedTokenKey(GradesGeneralAverageKey, GradesFinalRatingTokenKey),
                982,
                generalAverageY + 6,
                116,
                48,
                30,
                true,
                "Normal",
                "Center");
            AddBuiltInTemplateField(
                fields,
                BuildGradesScopedTokenKey(GradesGeneralAverageKey, GradesRemarksTokenKey),
                1106,
                generalAverageY + 6,
                334,
                48,
                24,
                true,
                "Normal",
                "Center");

            //Attendance
            var monthOptions = BuildAttendanceMonthOptions();
            // Months share 1143 units of width; with 10 months each cell is 114.3 wide. Math.Max
            // keeps the division defined when the list is empty, though the loop then adds
            // nothing.
            var attendanceCellWidth = 1143.0 / Math.Max(1, monthOptions.Count);
            for (var monthIndex = 0; monthIndex < monthOptions.Count; monthIndex++)
            {
                // For monthIndex 2 with 10 months, cellX = 311 + 228.6 = 539.6. The field then
                // starts at 567.6 and is 76.3 wide, since each field is inset 28 on the left and
                // ends 10 before the cell edge.
                var cellX = 311 + (monthIndex * attendanceCellWidth);
                var month = monthOptions[monthIndex].Key;
                // School days, days present and days absent rows sit 78 units apart on the back
                // page. Only school days uses a named token constant; the other two keys are
                // literal strings.
                AddBuiltInTemplateField(fields, BuildAttendanceScopedTokenKey(month, AttendanceSchoolDaysTokenKey), cellX + 28, 184, attendanceCellWidth - 38, 50, 24, true, "Normal", "Left", DefaultDynamicTextFontFamilyName, 1);
                AddBuiltInTemplateField(fields, BuildAttendanceScopedTokenKey(month, "AttendanceDaysPresent"), cellX + 28, 262, attendanceCellWidth - 38, 50, 24, true, "Normal", "Left", DefaultDynamicTextFontFamilyName, 1);
                AddBuiltInTemplateField(fields, BuildAttendanceScopedTokenKey(month, "AttendanceDaysAbsent"), cellX + 28, 340, attendanceCellWidth - 38, 50, 24, true, "Normal", "Left", DefaultDynamicTextFontFamilyName, 1);
            }

            //Remarks
            AddBuiltInTemplateField(fields, GradesTerm1CommentTokenKey, 125, 520, 1290, 115, 25, false, "Normal", "Left", DefaultDynamicTextFontFamilyName, 1);
            // The three term comment boxes are 1290 × 115 and stacked 155 apart on the back page.
            AddBuiltInTemplateField(fields, GradesTerm2CommentTokenKey, 125, 675, 1290, 115, 25, false, "Normal", "Left", DefaultDynamicTextFontFamilyName, 1);
            AddBuiltInTemplateField(fields, GradesTerm3CommentTokenKey, 125, 830, 1290, 115, 25, false, "Normal", "Left", DefaultDynamicTextFontFamilyName, 1);

            //Certification signature
            AddBuiltInTemplateField(fields, "AdviserName", 900, 1782, 480, 42, 24, true, "All Caps", TextAlignment.Left.ToString(), DefaultDynamicTextFontFamilyName, 1);
            // Repeats the adviser and principal names on page 1 at left alignment, in addition to
            // their front-page copies.
            AddBuiltInTemplateField(fields, "SchoolPrincipal", 190, 1882, 500, 42, 24, true, "All Caps", TextAlignment.Left.ToString(), DefaultDynamicTextFontFamilyName, 1);

            // TemplatePageCount becomes 2 because the Ensure call yields one path per source or
            // throws. DesignWidth 1559 matches the width every page bitmap is rendered at.
            return new ReportCardDesignerLayout
            {
                TemplateImagePath = frontTemplatePath,
                TemplateSourcePath = frontTemplatePath,
                TemplatePageImagePaths = templatePageImagePaths.ToList(),
                DesignSourceOption = DesignSourceTemplateOption,
                TemplatePageIndex = 0,
                TemplatePageCount = Math.Max(1, templatePageImagePaths.Count),
                DesignZoomScale = 1,
                DesignWidth = 1559,
                DesignHeight = BuiltInTemplateHeight,
                IsEditingLocked = false,
                IsTemplateDesignVisible = true,
                Fields = fields
            };
        }
        /// <summary>
        /// The certificate template is one landscape page with a plain border and two signature
        /// lines, with the learner, school and signatory fields placed over it.
        /// </summary>
        private ReportCardDesignerLayout CreateBuiltInCertificateTemplateLayout()
        {
            // Cached per mode folder; see EnsureBuiltInCertificateTemplateImagePath for when it is
            // re-rendered.
            var templatePath = EnsureBuiltInCertificateTemplateImagePath();
            var fields = new List<ReportCardDesignerLayoutField>();
            AddBuiltInTemplateField(fields, "SchoolName", 180, 150, 1199, 50, 30, true, "All Caps", "Center");
            AddBuiltInTemplateField(fields, ProfileSchoolYearLineTokenKey, 480, 215, 600, 38, 22, false, "Normal", "Center");
            AddBuiltInTemplateField(fields, "LearnerName", 180, 460, 1199, 70, 44, true, "All Caps", "Center");
            // Both signatory fields end at y 872, just above the signature lines drawn at y 878.
            // Their X spans (180–700 and 859–1379) match those lines.
            AddBuiltInTemplateField(fields, "AdviserName", 180, 830, 520, 42, 24, true, "All Caps", "Center");
            AddBuiltInTemplateField(fields, "SchoolPrincipal", 859, 830, 520, 42, 24, true, "All Caps", "Center");

            return new ReportCardDesignerLayout
            {
                TemplateImagePath = templatePath,
                TemplateSourcePath = templatePath,
                TemplatePageImagePaths = [templatePath],
                DesignSourceOption = DesignSourceTemplateOption,
                TemplatePageIndex = 0,
                TemplatePageCount = 1,
                DesignZoomScale = 1,
                DesignWidth = BuiltInCertificateTemplateWidth,
                DesignHeight = BuiltInCertificateTemplateHeight,
                IsEditingLocked = false,
                IsTemplateDesignVisible = true,
                Fields = fields
            };
        }
        /// <summary>
        /// The certificate page is rendered once into the mode's own folder and then reused.
        /// </summary>
        private string EnsureBuiltInCertificateTemplateImagePath()
        {
            // Unlike the report card folder, this path includes modeOptions.AppDataFolderName, so
            // each mode keeps its own certificate image.
            var templateFolderPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "CyreDor",
                modeOptions.AppDataFolderName,
                "BuiltInTemplates");
            Directory.CreateDirectory(templateFolderPath);
            var outputPath = Path.Combine(templateFolderPath, $"{BuiltInCertificateTemplateImageFilePrefix}.png");
            // A zero-length file counts as missing and is rendered again. Any non-empty file is
            // reused as is, so changes to the drawing code below only show up after the cached PNG
            // is removed.
            if (File.Exists(outputPath) && new FileInfo(outputPath).Length > 0)
            {
                return outputPath;
            }

            var drawingVisual = new DrawingVisual();
            using (var context = drawingVisual.RenderOpen())
            {
                var ink = CreateTemplateBrush(LegacyUploadedDesignDefaultForegroundHex);
                var mutedInk = CreateTemplateBrush("#4C6470");
                context.DrawRectangle(Brushes.White, null, new Rect(0, 0, BuiltInCertificateTemplateWidth, BuiltInCertificateTemplateHeight));
                // The border is inset 40 units on every side, so it spans width − 80 by height −
                // 80.
                context.DrawRectangle(null, new Pen(CreateTemplateBrush("#6A7C84"), 6), new Rect(40, 40, BuiltInCertificateTemplateWidth - 80, BuiltInCertificateTemplateHeight - 80));
                var signaturePen = new Pen(ink, 1.5);
                // The labels under these lines are drawn 10 units lower, in 520-wide boxes centred
                // on each line.
                context.DrawLine(signaturePen, new Point(180, 878), new Point(700, 878));
                context.DrawLine(signaturePen, new Point(859, 878), new Point(1379, 878));
                DrawTemplateText(context, "Adviser", new Rect(180, 888, 520, 28), 17, mutedInk, FontWeights.SemiBold, TextAlignment.Center);
                DrawTemplateText(context, "School Principal", new Rect(859, 888, 520, 28), 17, mutedInk, FontWeights.SemiBold, TextAlignment.Center);
            }

            // At 96 DPI one drawing unit equals one pixel, so the PNG has exactly the layout's
            // design dimensions.
            var renderTargetBitmap = new RenderTargetBitmap((int)BuiltInCertificateTemplateWidth, (int)BuiltInCertificateTemplateHeight, 96, 96, PixelFormats.Pbgra32);
            renderTargetBitmap.Render(drawingVisual);

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(renderTargetBitmap));
            // File.Create truncates any existing file, including a zero-length one left from an
            // earlier failed write.
            using var output = File.Create(outputPath);
            encoder.Save(output);
            return outputPath;
        }
        /// <summary>
        /// Adds one field positioned in design units. Its label comes from
        /// GetTokenLabelForFieldKey, and its colour is always #111111. Calls that omit the trailing
        /// arguments get "Normal" case, left alignment, the default font and page 0.
        /// </summary>
        private void AddBuiltInTemplateField(
            ICollection<ReportCardDesignerLayoutField> fields,
            string tokenKey,
            double x,
            double y,
            double width,
            double height,
            double fontSize,
            bool isBold,
            string textCase = "Normal",
            string textAlignmentName = "Left",
            string fontFamilyName = DefaultDynamicTextFontFamilyName,
            int pageIndex = 0)
        {
            fields.Add(new ReportCardDesignerLayoutField
            {
                TokenKey = tokenKey,
                Label = GetTokenLabelForFieldKey(tokenKey),
                TemplatePageIndex = pageIndex,
                X = x,
                Y = y,
                Width = width,
                Height = height,
                FontSize = fontSize,
                FontFamilyName = fontFamilyName,
                ForegroundHex = "#111111",
                IsBold = isBold,
                TextCase = textCase,
                TextAlignmentName = textAlignmentName
            });
        }
        /// <summary>
        /// Returns one image path per source, front then back, in the folder from
        /// GetBuiltInReportCardTemplateFolderPath. Each page is re-rendered only when its output is
        /// missing, older than its source file, or (front only) older than the school logo.
        /// </summary>
        private static IReadOnlyList<string> EnsureBuiltInReportCardTemplateImagePaths(string schoolLogoPath)
        {
            var templateFolderPath = GetBuiltInReportCardTemplateFolderPath();
            Directory.CreateDirectory(templateFolderPath);

            var renderedPagePaths = new List<string>();
            // The order matters: the caller treats index 0 as the front page.
            var uploadedTemplateSources = new[]
            {
                (FileName: BuiltInTemplateFrontSourceFileName, IncludeFrontOutlines: true),
                (FileName: BuiltInTemplateBackSourceFileName, IncludeFrontOutlines: false)
            };

            foreach (var uploadedTemplateSource in uploadedTemplateSources)
            {
                var uploadedTemplatePath = GetBuiltInReportCardTemplateSourcePath(uploadedTemplateSource.FileName);
                // A missing source aborts the whole method, so no partial page list is ever
                // returned.
                if (!File.Exists(uploadedTemplatePath))
                {
                    throw new FileNotFoundException("The built-in report card template file is missing.", uploadedTemplatePath);
                }

                // The front file name carries the logo suffix, so each logo gets its own cached
                // front image; the back has a fixed name.
                var imageFileName = uploadedTemplateSource.IncludeFrontOutlines
                    ? BuildBuiltInTemplateFrontImageFileName(schoolLogoPath)
                    : BuiltInTemplateBackImageFileName;
                var imagePath = Path.Combine(templateFolderPath, imageFileName);
                // Compares UTC write times. Replacing a source file with an older-dated copy will
                // not trigger a re-render, because only outputs older than their source are
                // rebuilt.
                if (!File.Exists(imagePath)
                    || File.GetLastWriteTimeUtc(imagePath) < File.GetLastWriteTimeUtc(uploadedTemplatePath)
                    || (uploadedTemplateSource.IncludeFrontOutlines && IsTemplateOutputOlderThanLogo(imagePath, schoolLogoPath)))
                {
                    // The logo is passed only for the front page; the back receives null.
                    RenderBuiltInReportCardTemplatePageImage(
                        uploadedTemplatePath,
                        imagePath,
                        uploadedTemplateSource.IncludeFrontOutlines ? schoolLogoPath : null);
                }

                renderedPagePaths.Add(imagePath);
            }

            return renderedPagePaths;
        }
        private static string GetBuiltInReportCardTemplateSourcePath(string fileName)
        {
            // Source files are read from Templates/ReportCards under the application's base
            // directory.
            return Path.Combine(AppContext.BaseDirectory, "Templates", "ReportCards", fileName);
        }
        private static string GetBuiltInReportCardTemplateFolderPath()
        {
            // The report card folder has no mode segment, so all modes share these rendered pages.
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "CyreDor",
                "ReportCardDesigner",
                "BuiltInTemplates");
        }
        private static string BuildBuiltInTemplateFrontImageFileName(string schoolLogoPath)
        {
            // The name varies only by the logo suffix; the rest is a fixed string.
            return $"sf9-g4-10-sy-26-27-front-v4-{BuildSchoolLogoCacheSuffix(schoolLogoPath)}.png";
        }
        private static string BuildSchoolLogoCacheSuffix(string schoolLogoPath)
        {
            if (string.IsNullOrWhiteSpace(schoolLogoPath) || !File.Exists(schoolLogoPath))
            {
                return "no-school-logo";
            }

            try
            {
                var info = new FileInfo(schoolLogoPath);
                // Encodes the logo's name, byte length and write-time ticks in hex, then sanitizes
                // and lowercases the result. For example, a 4096-byte file named Crest.png yields
                // "crest-1000-" followed by its ticks in hex. Editing or replacing the logo
                // therefore changes the front file name.
                return SanitizeFileName($"{Path.GetFileNameWithoutExtension(info.Name)}-{info.Length:x}-{info.LastWriteTimeUtc.Ticks:x}").ToLowerInvariant();
            }
            catch
            {
                // Any error reading file info falls back to the same suffix as having no logo.
                return "no-school-logo";
            }
        }
        private static bool IsTemplateOutputOlderThanLogo(string outputPath, string schoolLogoPath)
        {
            // Returns false when there is nothing to compare; a missing output is already caught
            // by the File.Exists check in the caller.
            if (string.IsNullOrWhiteSpace(schoolLogoPath)
                || !File.Exists(schoolLogoPath)
                || !File.Exists(outputPath))
            {
                return false;
            }

            return File.GetLastWriteTimeUtc(outputPath) < File.GetLastWriteTimeUtc(schoolLogoPath);
        }
        /// <summary>
        /// Draws the source image stretched over a white 1559 × BuiltInTemplateHeight page, and on
        /// front pages adds white patches and the school logo. The result is written as a PNG to
        /// outputPath, overwriting any existing file.
        /// </summary>
        private static void RenderBuiltInReportCardTemplatePageImage(
            string sourcePath,
            string outputPath,
            string? schoolLogoPath)
        {
            var uploadedTemplateBitmap = LoadBitmapSource(sourcePath);
            var drawingVisual = new DrawingVisual();
            using (var context = drawingVisual.RenderOpen())
            {
                //Background
                context.DrawRectangle(
                    Brushes.White,
                    null,
                    new Rect(0, 0, 1559, BuiltInTemplateHeight));
                // DrawImage stretches the source to this rectangle, so a source with a different
                // aspect ratio is distorted rather than letterboxed.
                context.DrawImage(
                    uploadedTemplateBitmap,
                    new Rect(0, 0, 1559, BuiltInTemplateHeight));

                // The front page is detected by "Front" in the source file name, not by the
                // includeFrontOutlines flag the caller used.
                if (Path.GetFileName(sourcePath).Contains("Front", StringComparison.OrdinalIgnoreCase))
                {
                    // These three white rectangles blank the header band (y 238–530) where the
                    // layout's header and school-year fields are placed.
                    context.DrawRectangle(Brushes.White, null, new Rect(560, 238, 440, 168));
                    context.DrawRectangle(Brushes.White, null, new Rect(430, 388, 700, 58));
                    context.DrawRectangle(Brushes.White, null, new Rect(620, 488, 340, 42));
                    DrawBuiltInSchoolLogo(context, schoolLogoPath);
                }
            }

            // Same 1559-pixel width at 96 DPI as the layout's DesignWidth.
            var renderTargetBitmap = new RenderTargetBitmap(1559, (int)BuiltInTemplateHeight, 96, 96, PixelFormats.Pbgra32);
            renderTargetBitmap.Render(drawingVisual);

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(renderTargetBitmap));
            using var output = File.Create(outputPath);
            encoder.Save(output);
        }
        /// <summary>
        /// BitmapCacheOption.OnLoad decodes the whole image before the stream is disposed, so the
        /// frame stays usable after this method returns. Freeze makes it read-only and usable from
        /// other threads. Load errors propagate to the caller.
        /// </summary>
        private static BitmapSource LoadBitmapSource(string imagePath)
        {
            using var stream = File.OpenRead(imagePath);
            var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            var frame = decoder.Frames.First();
            frame.Freeze();
            return frame;
        }
        /// <summary>
        /// Returns null for a blank path, a missing file or any load failure instead of throwing.
        /// </summary>
        private static BitmapSource? TryLoadBitmapSource(string? imagePath)
        {
            if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
            {
                return null;
            }

            try
            {
                return LoadBitmapSource(imagePath);
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Draws a white disc with a grey ring at the fixed logo position, so the source image is
        /// hidden there even without a logo. When a logo loads, it is clipped to a circle and the
        /// ring is drawn again on top.
        /// </summary>
        private static void DrawBuiltInSchoolLogo(DrawingContext context, string? schoolLogoPath)
        {
            var logoBounds = new Rect(BuiltInTemplateSchoolLogoX, BuiltInTemplateSchoolLogoY, 246, 246);
            var center = new Point(logoBounds.X + (logoBounds.Width / 2), logoBounds.Y + (logoBounds.Height / 2));
            var outerRadiusX = logoBounds.Width / 2;
            var outerRadiusY = logoBounds.Height / 2;
            var strokePen = new Pen(CreateTemplateBrush("#D4D4D4"), 1.5);
            // The radius is 123 + 4 = 127, slightly larger than the 246-unit logo box, so the disc
            // also covers the edge of the clipped logo.
            context.DrawEllipse(Brushes.White, strokePen, center, outerRadiusX + 4, outerRadiusY + 4);

            var logoBitmap = TryLoadBitmapSource(schoolLogoPath);
            if (logoBitmap == null)
            {
                return;
            }

            var innerBounds = new Rect(logoBounds.X + 0, logoBounds.Y + 0, logoBounds.Width - 0, logoBounds.Height - 0);
            // Clips to the ellipse inscribed in the 246 × 246 box; the Pop call must follow the
            // DrawImage so later drawing is not clipped.
            context.PushClip(new EllipseGeometry(logoBounds));
            context.DrawImage(logoBitmap, GetAspectFitImageRect(logoBitmap, innerBounds));
            context.Pop();
            // Drawing the ring again after the image keeps it visible over the logo's edge.
            context.DrawEllipse(null, strokePen, center, outerRadiusX + 4, outerRadiusY + 4);
        }
        /// <summary>
        /// Scales the image by its pixel size to fit within bounds while keeping its aspect ratio,
        /// then centres it. For a 400 × 200 image in a 246 × 246 box, scale = min(0.615, 1.23) =
        /// 0.615, giving 246 × 123 at a Y offset of 61.5. Zero-size images return bounds unchanged.
        /// </summary>
        private static Rect GetAspectFitImageRect(BitmapSource image, Rect bounds)
        {
            if (image.PixelWidth <= 0 || image.PixelHeight <= 0)
            {
                return bounds;
            }

            var scale = Math.Min(bounds.Width / image.PixelWidth, bounds.Height / image.PixelHeight);
            var width = image.PixelWidth * scale;
            var height = image.PixelHeight * scale;
            return new Rect(
                bounds.X + ((bounds.Width - width) / 2),
                bounds.Y + ((bounds.Height - height) / 2),
                width,
                height);
        }
        /// <summary>
        /// Single-image variant that caches BuiltInTemplateImageFileName in the shared report card
        /// folder. Like the certificate, it is only re-rendered when the file is missing or empty.
        /// </summary>
        private static string EnsureBuiltInReportCardTemplateImagePath()
        {
            var templateFolderPath = GetBuiltInReportCardTemplateFolderPath();
            Directory.CreateDirectory(templateFolderPath);
            var outputPath = Path.Combine(templateFolderPath, BuiltInTemplateImageFileName);
            if (File.Exists(outputPath) && new FileInfo(outputPath).Length > 0)
            {
                return outputPath;
            }

            RenderBuiltInReportCardTemplateImage(outputPath);
            return outputPath;
        }
        /// <summary>
        /// Draws a complete report card page with plain drawing calls rather than from a source
        /// image. It draws the header text, learner box, three tables, certification text and
        /// signature lines, then saves the result as a PNG.
        /// </summary>
        private static void RenderBuiltInReportCardTemplateImage(string outputPath)
        {
            var drawingVisual = new DrawingVisual();
            using (var context = drawingVisual.RenderOpen())
            {
                var ink = CreateTemplateBrush(LegacyUploadedDesignDefaultForegroundHex);
                var mutedInk = CreateTemplateBrush("#4C6470");
                var border = CreateTemplateBrush("#6A7C84");
                var tableLine = CreateTemplateBrush("#C9DCE2");
                var whiteBox = CreateTemplateBrush("#E8F5F7");
                var navy = CreateTemplateBrush("#0E3B47");
                var deepNavy = CreateTemplateBrush("#0B2E66");
                var tablePanel = CreateTemplateBrush("#DFF4F8");
                var pale = CreateTemplateBrush("#F8FCFD");
                var standardBorderPen = new Pen(border, 1.25);
                var lightBorderPen = new Pen(tableLine, 1);

                context.DrawRectangle(Brushes.White, null, new Rect(0, 0, 1559, BuiltInTemplateHeight));
                DrawTemplateCircleLogo(context, new Point(160, 108), "SCHOOL", border);
                DrawTemplateCircleLogo(context, new Point(1440, 108), "DEPED", border);
                DrawTemplateText(context, "Republic of the Philippines", new Rect(0, 26, 1559, 26), 20, mutedInk, FontWeights.SemiBold, TextAlignment.Center);
                DrawTemplateText(context, "Department of Education", new Rect(0, 52, 1559, 26), 19, mutedInk, FontWeights.SemiBold, TextAlignment.Center);
                DrawTemplateText(context, "REPORT CARD", new Rect(0, 110, 1559, 42), 33, ink, FontWeights.Black, TextAlignment.Center);
                DrawTemplateText(context, "Learner's Progress and Achievement", new Rect(0, 150, 1559, 26), 21, mutedInk, FontWeights.SemiBold, TextAlignment.Center);
                DrawTemplateText(context, "School ID:", new Rect(585, 140, 122, 26), 17, ink, FontWeights.Bold, TextAlignment.Left);
                DrawTemplateText(context, "School Year:", new Rect(560, 174, 150, 26), 17, ink, FontWeights.Bold, TextAlignment.Left);
                context.DrawRoundedRectangle(whiteBox, lightBorderPen, new Rect(100, 238, 1400, 112), 14, 14);
                DrawTemplateText(context, "Name of Learner:", new Rect(126, 262, 220, 30), 18, ink, FontWeights.Bold, TextAlignment.Left);
                DrawTemplateText(context, "Grade and Section:", new Rect(126, 306, 220, 30), 18, ink, FontWeights.Bold, TextAlignment.Left);
                DrawTemplateText(context, "Adviser:", new Rect(958, 306, 110, 30), 18, ink, FontWeights.Bold, TextAlignment.Left);

                // The tables are drawn after the header and before the certification text, each
                // with its own positions inside the helper methods.
                DrawLearningProgressTable(context, standardBorderPen, lightBorderPen, tablePanel, pale, navy, ink, mutedInk);
                DrawObservedValuesTable(context, standardBorderPen, lightBorderPen, tablePanel, pale, deepNavy, ink, mutedInk);
                DrawAttendanceTable(context, standardBorderPen, lightBorderPen, tablePanel, pale, navy, ink);

                DrawTemplateText(context, "CERTIFICATION", new Rect(100, 1505, 1400, 30), 22, ink, FontWeights.Black, TextAlignment.Center);
                DrawTemplateText(context, "This certifies that the grades above are based on the learner's current class record and are issued temporarily for reference. This report card preview is generated by CyreDor using the saved school and class data.", new Rect(190, 1542, 1220, 76), 18, ink, FontWeights.Normal, TextAlignment.Center);

                var signaturePen = new Pen(ink, 1.5);
                // On this page the principal's line is on the left and the adviser's on the right,
                // both at y 1814 and 490 units long.
                context.DrawLine(signaturePen, new Point(220, 1814), new Point(710, 1814));
                context.DrawLine(signaturePen, new Point(890, 1814), new Point(1380, 1814));
                DrawTemplateText(context, "School Principal", new Rect(220, 1862, 490, 28), 17, mutedInk, FontWeights.SemiBold, TextAlignment.Center);
                DrawTemplateText(context, "Adviser", new Rect(890, 1862, 490, 28), 17, mutedInk, FontWeights.SemiBold, TextAlignment.Center);
            }

            var renderTargetBitmap = new RenderTargetBitmap(1559, (int)BuiltInTemplateHeight, 96, 96, PixelFormats.Pbgra32);
            renderTargetBitmap.Render(drawingVisual);

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(renderTargetBitmap));
            using var output = File.Create(outputPath);
            encoder.Save(output);
        }
        /// <summary>
        /// The table spans y 380 to 1128: a 76-unit header, then 16 body rows of 42 units (456 +
        /// 672 = 1128), matching the outer rectangle's height of 748.
        /// </summary>
        private static void DrawLearningProgressTable(
            DrawingContext context,
            Pen borderPen,
            Pen lightBorderPen,
            Brush headerFill,
            Brush bodyFill,
            Brush titleFill,
            Brush text,
            Brush muted)
        {
            DrawTemplateTitleBar(context, "REPORT ON LEARNING PROGRESS AND ACHIEVEMENT", new Rect(150, 352, 720, 30), titleFill);
            // Fills the body first so the header cells and row lines drawn afterwards sit on top.
            context.DrawRectangle(bodyFill, borderPen, new Rect(100, 380, 980, 748));
            DrawTemplateCell(context, new Rect(100, 380, 360, 76), headerFill, borderPen);
            DrawTemplateCell(context, new Rect(460, 380, 300, 38), headerFill, borderPen);
            DrawTemplateCell(context, new Rect(760, 380, 150, 76), headerFill, borderPen);
            DrawTemplateCell(context, new Rect(910, 380, 170, 76), headerFill, borderPen);
            DrawTemplateText(context, "Learning Areas", new Rect(108, 380, 344, 76), 18, text, FontWeights.Black, TextAlignment.Center);
            DrawTemplateText(context, "Term", new Rect(460, 380, 300, 38), 18, text, FontWeights.Black, TextAlignment.Center);
            DrawTemplateText(context, "Final Rating", new Rect(770, 380, 130, 76), 17, text, FontWeights.Black, TextAlignment.Center);
            DrawTemplateText(context, "Remarks", new Rect(918, 380, 154, 76), 17, text, FontWeights.Black, TextAlignment.Center);

            // The three term cells are 100 wide each, filling X 460 to 760 under the "Term"
            // header.
            for (var term = 0; term < 3; term++)
            {
                var cell = new Rect(460 + (term * 100), 418, 100, 38);
                DrawTemplateCell(context, cell, Brushes.Transparent, borderPen);
                DrawTemplateText(context, $"{term + 1}", cell, 17, text, FontWeights.Black, TextAlignment.Center);
            }

            var rowTop = 456.0;
            // The vertical dividers at 460, 560, 660, 760 and 910 line up with the header's column
            // edges. Row 15, at y 456 + 630 = 1086, gets the header fill.
            for (var row = 0; row < 16; row++)
            {
                var y = rowTop + (row * 42);
                var fill = row == 15 ? headerFill : Brushes.Transparent;
                context.DrawRectangle(fill, lightBorderPen, new Rect(100, y, 980, 42));
                context.DrawLine(lightBorderPen, new Point(460, y), new Point(460, y + 42));
                context.DrawLine(lightBorderPen, new Point(560, y), new Point(560, y + 42));
                context.DrawLine(lightBorderPen, new Point(660, y), new Point(660, y + 42));
                context.DrawLine(lightBorderPen, new Point(760, y), new Point(760, y + 42));
                context.DrawLine(lightBorderPen, new Point(910, y), new Point(910, y + 42));
            }

            // rowTop + 630 is the top of row 15, so this label sits in the shaded last row.
            DrawTemplateText(context, "General Average", new Rect(112, rowTop + 630, 336, 42), 19, text, FontWeights.Black, TextAlignment.Left);
        }
    }
}
