/*
 * Renders one page of a PDF to an image file through the Windows PDF API and returns that file's
 * path. The page index is clamped into range. The image goes into the folder from
 * GetPdfPreviewFolderPath, under a name from BuildPdfPreviewFileName, and replaces any file with
 * that name.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using CommunityToolkit.Mvvm.ComponentModel;
using Windows.Storage;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using Windows.Data.Pdf;

#pragma warning disable CS1998, CA1416, CA1865, IDE0060

namespace CyreDor.Application.ViewModels
{
    public sealed partial class ReportCardDesignerViewModel : ObservableObject
    {
        private async Task<string?> RenderPdfPreviewAsync(string pdfPath, int pageIndex)
        {
            var file = await StorageFile.GetFileFromPathAsync(pdfPath);
            var document = await PdfDocument.LoadFromFileAsync(file);
            // With zero pages, PageCount - 1 would be -1 and Math.Clamp would throw on min above
            // max, so this check gives a clear message instead.
            if (document.PageCount == 0)
            {
                throw new InvalidOperationException("The selected PDF does not contain any pages.");
            }

            // A request outside the range goes to the nearest page: with 3 pages, -2 becomes 0 and
            // 7 becomes 2.
            int safePageIndex = Math.Clamp(pageIndex, 0, (int)document.PageCount - 1);
            using var page = document.GetPage((uint)safePageIndex);

            string previewFolderPath = GetPdfPreviewFolderPath();
            // The folder must exist before GetFolderFromPathAsync can open it.
            Directory.CreateDirectory(previewFolderPath);
            var previewFolder = await StorageFolder.GetFolderFromPathAsync(previewFolderPath);
            var previewFile = await previewFolder.CreateFileAsync(
                BuildPdfPreviewFileName(pdfPath, safePageIndex),
                CreationCollisionOption.ReplaceExisting);

            using (var stream = await previewFile.OpenAsync(FileAccessMode.ReadWrite))
            {
                // The page renders at twice its size, at least 320 by 420: a 612 by 792 page gives
                // 1224 by 1584.
                const double desiredScale = 2.0;
                var renderOptions = new PdfPageRenderOptions
                {
                    DestinationWidth = (uint)Math.Max(320, Math.Ceiling(page.Size.Width * desiredScale)),
                    DestinationHeight = (uint)Math.Max(420, Math.Ceiling(page.Size.Height * desiredScale))
                };

                await page.RenderToStreamAsync(stream, renderOptions);
            }

            return previewFile.Path;
        }

        /// <summary>
        /// This enum is private, so only this class can use it.
        /// </summary>
        private enum AttendanceCountKind
        {
            Present,
            Absent,
            Tardy
        }
    }
}
