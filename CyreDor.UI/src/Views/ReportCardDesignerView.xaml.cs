/*
 * Gives a design canvas where text fields are placed over an uploaded design, then exported as one
 * PDF per learner. Mouse and keyboard handlers move and resize fields through the view model. They
 * share per-gesture state: a drag or resize starts on mouse down or thumb drag start, and a move
 * or delta uses that stored start point. When a drag or resize finishes, and after each arrow-key
 * nudge, the layout is saved through the view model's SaveLayoutCommand. Export picks a folder,
 * creates a new timestamped subfolder, and selects each learner in turn before writing that
 * learner's PDF. Each page gets a white fill, then the template PDF page or design image, then
 * every field drawn as a transparent PNG scaled from DIPs to PDF points.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CyreDor.Application.Services;
using CyreDor.Application.ViewModels;
using CyreDor.Core.Models;
using iText.IO.Image;
using iText.Kernel.Colors;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Canvas;
using iText.Kernel.Pdf.Xobject;
using Microsoft.Win32;
using Path = System.IO.Path;
using Point = System.Windows.Point;

namespace CyreDor.UI.Views;

public partial class ReportCardDesignerView : UserControl
{
    /// <summary>
    /// Fields can never be resized below 40 by 20 DIPs on the canvas.
    /// </summary>
    private const double MinFieldWidth = 40;
    private const double MinFieldHeight = 20;
    /// <summary>
    /// Arrow keys move the selected field by 1 DIP, or by 10 when Shift is held.
    /// </summary>
    private const double KeyboardMoveStep = 1;
    private const double KeyboardMoveFastStep = 10;
    /// <summary>
    /// WPF lays out at 96 DIPs per inch and PDF uses 72 points per inch, so one DIP is 72/96 = 0.75
    /// points.
    /// </summary>
    private const double WpfDpi = 96;
    private const double PdfPointsPerWpfDip = 0.75;
    /// <summary>
    /// Field text is rasterised at three times its layout size so it stays sharp on the PDF page.
    /// </summary>
    private const double ExportFieldBitmapScale = 3;
    /// <summary>
    /// Drag and resize each keep their own target field and start geometry, and the Reset methods
    /// clear them. Starting one gesture clears the other, so at most one is active at a time.
    /// </summary>
    private ReportCardDesignerFieldViewModel? draggedField;
    private ReportCardDesignerFieldViewModel? resizingField;
    private Point dragStartPoint;
    private Point resizeStartPoint;
    private double dragStartX;
    private double dragStartY;
    private double resizeStartX;
    private double resizeStartY;
    private double resizeStartWidth;
    private double resizeStartHeight;
    private bool isDraggingField;
    private bool isResizingField;
    /// <summary>
    /// The tag of the resize thumb being dragged, matched by substring on Left, Right, Top and
    /// Bottom; unknown or missing tags fall back to the bottom-right behaviour.
    /// </summary>
    private string resizeHandle = "BottomRight";

    public ReportCardDesignerView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Null whenever the DataContext is anything other than the designer view model, which is why
    /// every handler checks it first.
    /// </summary>
    private ReportCardDesignerViewModel? ViewModel => DataContext as ReportCardDesignerViewModel;

    // The standalone Close of a mode that runs in its own window (the Certificate Maker).
    private void OnCloseDesignerClick(object sender, RoutedEventArgs e) => Window.GetWindow(this)?.Close();

    private async void OnExportReportCardPdfClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel is null)
        {
            return;
        }

        // Closes the quick-action panel first so it is not left open during the folder dialog and
        // the export.
        ViewModel.IsQuickActionPanelOpen = false;

        if (!ViewModel.HasTemplateImage)
        {
            AppMessageBox.Show(
                $"Upload a {ViewModel.ExportDocumentSingular} design before exporting to PDF.",
                "Nothing To Export",
                MessageBoxImage.Warning);
            return;
        }

        // Refreshes the view model before reading AvailableStudents, so the learner list and
        // fields match current data.
        ViewModel.Refresh();

        // A learner is exported only if at least one of Name, LastName or FirstName has non-blank
        // text; the rest are skipped.
        var learners = ViewModel.AvailableStudents
            .Where(student => !string.IsNullOrWhiteSpace(student.Name)
                || !string.IsNullOrWhiteSpace(student.LastName)
                || !string.IsNullOrWhiteSpace(student.FirstName))
            .ToList();

        if (learners.Count == 0)
        {
            AppMessageBox.Show(
                $"Add learners before exporting {ViewModel.ExportDocumentPlural}.",
                "No Learners Found",
                MessageBoxImage.Warning);
            return;
        }

        // Keeps the current selection so the finally block can restore it after the loop has
        // changed SelectedStudent for every learner.
        var originalStudent = ViewModel.SelectedStudent;
        var destinationDialog = new OpenFolderDialog
        {
            Title = $"Choose Destination for {ViewModel.ExportDocumentSingular} PDFs",
            Multiselect = false,
            InitialDirectory = GetDefaultReportCardExportDestination()
        };

        if (destinationDialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            ViewModel.IsExportingPdf = true;
            ViewModel.ExportStatusText = $"Preparing {learners.Count} {ViewModel.ExportDocumentSingular} PDF{(learners.Count == 1 ? string.Empty : "s")}...";
            // Awaiting an empty callback at Render priority lets the dispatcher process pending
            // render work first, so the status text shows before the long-running steps.
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);

            // Fails early if the folder cannot be created or written to, before any learner's PDF
            // is attempted.
            var exportFolder = CreateReportCardExportFolder(destinationDialog.FolderName, ViewModel.ExportFolderPrefix);
            // Case-insensitive, so two learners whose names differ only in letter case still get
            // distinct files on a case-insensitive file system.
            var reservedFileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            for (var index = 0; index < learners.Count; index++)
            {
                var student = learners[index];
                // Each learner becomes the selected student before that learner's PDF is drawn,
                // and the drawing reads only the view model's current state.
                ViewModel.SelectedStudent = student;

                var fileName = BuildLearnerReportCardFileName(student, reservedFileNames);
                var filePath = Path.Combine(exportFolder, fileName);
                ViewModel.ExportStatusText = $"Exporting {index + 1} of {learners.Count}: {Path.GetFileNameWithoutExtension(fileName)}";
                await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
                // Files are written one at a time. If one fails, the loop stops in a catch block,
                // and files already written stay in the export folder because nothing deletes
                // them.
                await ExportReportCardToPdfAsync(filePath, ViewModel);
            }

            ViewModel.ExportStatusText = "Finishing export...";
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
            // Clears the busy state before the blocking success message, so the overlay is not
            // left showing behind the dialog.
            ViewModel.IsExportingPdf = false;

            AppMessageBox.Show(
                $"Exported {learners.Count} {ViewModel.ExportDocumentSingular} PDF{(learners.Count == 1 ? string.Empty : "s")} to:{Environment.NewLine}{exportFolder}",
                "PDF Exported",
                MessageBoxImage.Information,
                exportFolder);
        }
        catch (UnauthorizedAccessException exception)
        {
            ViewModel.IsExportingPdf = false;
            AppMessageBox.Show(
                $"Unable to export the {ViewModel.ExportDocumentPlural} because CyreDor cannot access the export folder or {ViewModel.ExportDocumentSingular} design file. " + exception.Message,
                "Export to PDF Failed",
                MessageBoxImage.Error);
        }
        catch (Exception exception)
        {
            ViewModel.IsExportingPdf = false;
            AppMessageBox.Show($"Unable to export the {ViewModel.ExportDocumentPlural} to PDF: " + exception.Message,
                "Export to PDF Failed",
                MessageBoxImage.Error);
        }
        finally
        {
            ViewModel.IsExportingPdf = false;
            ViewModel.ExportStatusText = string.Empty;
            // Restores the earlier learner if that learner still exists after the export.
            // Otherwise it picks the first available learner, or null if the list is empty.
            ViewModel.SelectedStudent = originalStudent is not null && ViewModel.AvailableStudents.Contains(originalStudent)
                ? originalStudent
                : ViewModel.AvailableStudents.FirstOrDefault();
            ViewModel.Refresh();
        }
    }

    /// <summary>
    /// Starts a field drag. Presses that come from a resize thumb or from the field toolbar are
    /// ignored, so those controls keep their own behaviour.
    /// </summary>
    private void OnFieldMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (IsResizeThumbSource(e.OriginalSource as DependencyObject) ||
            IsFieldToolbarSource(e.OriginalSource as DependencyObject))
        {
            return;
        }

        if (sender is not FrameworkElement element ||
            element.DataContext is not ReportCardDesignerFieldViewModel field ||
            ViewModel is null ||
            ViewModel.IsEditingLocked)
        {
            return;
        }

        ResetResizeState();
        ViewModel.SelectedField = field;
        // Keyboard focus moves to this view so that arrow-key nudges reach
        // OnReportCardPreviewKeyDown after a click.
        Focus();
        Keyboard.Focus(this);
        draggedField = field;
        dragStartPoint = e.GetPosition(DesignCanvas);
        dragStartX = field.X;
        dragStartY = field.Y;
        isDraggingField = true;
        // Mouse capture keeps the move and button-up events coming to this element even when the
        // pointer leaves it mid-drag.
        element.CaptureMouse();
        e.Handled = true;
    }

    /// <summary>
    /// Runs as a preview event before the thumb handles the press. It cancels any drag and selects
    /// the field, and leaves Handled unset so the thumb still starts its drag.
    /// </summary>
    private void OnFieldResizePreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement element ||
            element.DataContext is not ReportCardDesignerFieldViewModel field ||
            ViewModel is null ||
            ViewModel.IsEditingLocked)
        {
            return;
        }

        ResetDragState();
        ViewModel.SelectedField = field;
    }

    /// <summary>
    /// Records the field's geometry and the pointer position in canvas coordinates. Each delta is
    /// then measured from this fixed start rather than added up step by step.
    /// </summary>
    private void OnFieldResizeDragStarted(object sender, DragStartedEventArgs e)
    {
        if (sender is not FrameworkElement element ||
            element.DataContext is not ReportCardDesignerFieldViewModel field ||
            ViewModel is null ||
            ViewModel.IsEditingLocked)
        {
            return;
        }

        ResetDragState();
        ViewModel.SelectedField = field;
        resizingField = field;
        resizeHandle = element.Tag as string ?? "BottomRight";
        resizeStartPoint = Mouse.GetPosition(DesignCanvas);
        resizeStartX = field.X;
        resizeStartY = field.Y;
        resizeStartWidth = field.Width;
        resizeStartHeight = field.Height;
        isResizingField = true;
        e.Handled = true;
    }

    /// <summary>
    /// Builds the new bounds from the start geometry plus the total pointer movement. A Left or Top
    /// handle moves that edge and keeps the opposite edge fixed; a Right or Bottom handle changes
    /// only the size.
    /// </summary>
    private void OnFieldResizeDragDelta(object sender, DragDeltaEventArgs e)
    {
        if (!isResizingField ||
            resizingField is null ||
            ViewModel?.IsEditingLocked == true)
        {
            return;
        }

        var currentPoint = Mouse.GetPosition(DesignCanvas);
        var pointDelta = currentPoint - resizeStartPoint;
        var totalX = resizeStartX;
        var totalY = resizeStartY;
        var totalWidth = resizeStartWidth;
        var totalHeight = resizeStartHeight;
        // The limit is the canvas size or the field's original far edge, whichever is larger. A
        // field already past the canvas edge is therefore not forced to shrink when a resize
        // starts.
        var viewportWidthLimit = Math.Max(DesignCanvas.ActualWidth, resizeStartX + resizeStartWidth);
        var viewportHeightLimit = Math.Max(DesignCanvas.ActualHeight, resizeStartY + resizeStartHeight);

        if (resizeHandle.Contains("Left", StringComparison.Ordinal))
        {
            var rightEdge = resizeStartX + resizeStartWidth;
            // Example: X=100, Width=80 gives a right edge at 180. Dragging left by 30 gives X=70
            // and Width=110. Dragging right by 60 asks for X=160, which is clamped to 140, so
            // Width stays at the 40 minimum.
            totalX = Math.Clamp(resizeStartX + pointDelta.X, 0, Math.Max(0, rightEdge - MinFieldWidth));
            totalWidth = rightEdge - totalX;
        }
        else if (resizeHandle.Contains("Right", StringComparison.Ordinal))
        {
            // Example: canvas 500 wide, X=450, Width=80 gives a limit of 530 and a maximum width
            // of 80. The field can shrink but cannot grow further.
            var maxWidth = Math.Max(MinFieldWidth, viewportWidthLimit - resizeStartX);
            totalWidth = Math.Clamp(resizeStartWidth + pointDelta.X, MinFieldWidth, maxWidth);
        }

        if (resizeHandle.Contains("Top", StringComparison.Ordinal))
        {
            var bottomEdge = resizeStartY + resizeStartHeight;
            totalY = Math.Clamp(resizeStartY + pointDelta.Y, 0, Math.Max(0, bottomEdge - MinFieldHeight));
            totalHeight = bottomEdge - totalY;
        }
        else if (resizeHandle.Contains("Bottom", StringComparison.Ordinal))
        {
            var maxHeight = Math.Max(MinFieldHeight, viewportHeightLimit - resizeStartY);
            totalHeight = Math.Clamp(resizeStartHeight + pointDelta.Y, MinFieldHeight, maxHeight);
        }

        resizingField.X = totalX;
        resizingField.Y = totalY;
        resizingField.Width = totalWidth;
        resizingField.Height = totalHeight;
        e.Handled = true;
    }

    /// <summary>
    /// Saves only when a resize was active, so a cancelled or ignored thumb drag does not write the
    /// layout.
    /// </summary>
    private void OnFieldResizeDragCompleted(object sender, DragCompletedEventArgs e)
    {
        if (isResizingField)
        {
            ViewModel?.SaveLayoutCommand.Execute(null);
        }

        ResetResizeState();
        e.Handled = true;
    }

    /// <summary>
    /// Without the pressed-button check, a move that arrives after the button was released outside
    /// the app would keep dragging the field.
    /// </summary>
    private void OnFieldMouseMove(object sender, MouseEventArgs e)
    {
        if (!isDraggingField ||
            draggedField is null ||
            ViewModel?.IsEditingLocked == true ||
            e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        var currentPoint = e.GetPosition(DesignCanvas);
        var newX = dragStartX + currentPoint.X - dragStartPoint.X;
        var newY = dragStartY + currentPoint.Y - dragStartPoint.Y;

        // Keeps the whole field inside the canvas as it is currently shown. If the field is wider
        // than the canvas, the upper bound becomes 0 and the field pins to the left edge.
        draggedField.X = Math.Clamp(newX, 0, Math.Max(0, DesignCanvas.ActualWidth - draggedField.Width));
        draggedField.Y = Math.Clamp(newY, 0, Math.Max(0, DesignCanvas.ActualHeight - draggedField.Height));
        e.Handled = true;
    }

    /// <summary>
    /// Capture is released on every button-up, but the layout is saved only if a drag actually
    /// started.
    /// </summary>
    private void OnFieldMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement element)
        {
            element.ReleaseMouseCapture();
        }

        if (isDraggingField)
        {
            ViewModel?.SaveLayoutCommand.Execute(null);
        }

        ResetDragState();
        e.Handled = true;
    }

    private void OnCanvasMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Only a press directly on the canvas background clears the selection. Presses that bubble
        // up from a field have a different original source and are ignored.
        if (!ReferenceEquals(e.OriginalSource, sender) || ViewModel is null)
        {
            return;
        }

        ViewModel.SelectedField = null;
    }

    /// <summary>
    /// The toolbar moves by the thumb's change since the last delta and is clamped on each step, so
    /// it cannot be dragged outside its overlay.
    /// </summary>
    private void OnFieldToolbarMoveDragDelta(object sender, DragDeltaEventArgs e)
    {
        var left = GetCanvasLeft(FloatingFieldToolbar);
        var top = GetCanvasTop(FloatingFieldToolbar);
        SetFieldToolbarPosition(left + e.HorizontalChange, top + e.VerticalChange);
        e.Handled = true;
    }

    private void OnFieldToolbarMoveDragCompleted(object sender, DragCompletedEventArgs e)
    {
        ClampFieldToolbarToViewport();
        e.Handled = true;
    }

    /// <summary>
    /// A smaller overlay can leave the toolbar outside the visible area, so its position is clamped
    /// again whenever the size changes.
    /// </summary>
    private void OnFieldToolbarOverlaySizeChanged(object sender, SizeChangedEventArgs e)
    {
        ClampFieldToolbarToViewport();
    }

    /// <summary>
    /// Arrow keys pressed inside a text box, combo box or the field toolbar are left alone, so they
    /// keep editing or navigating there. Keys other than the four arrows return without setting
    /// Handled.
    /// </summary>
    private void OnReportCardPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (ViewModel?.SelectedField is null ||
            ViewModel.IsEditingLocked ||
            IsKeyboardInputSource(e.OriginalSource as DependencyObject) ||
            IsFieldToolbarSource(e.OriginalSource as DependencyObject))
        {
            return;
        }

        var step = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift ?
            KeyboardMoveFastStep :
            KeyboardMoveStep;

        double deltaX = 0;
        double deltaY = 0;

        switch (e.Key)
        {
            case Key.Left:
                deltaX = -step;
                break;
            case Key.Right:
                deltaX = step;
                break;
            case Key.Up:
                deltaY = -step;
                break;
            case Key.Down:
                deltaY = step;
                break;
            default:
                return;
        }

        MoveSelectedField(deltaX, deltaY);
        e.Handled = true;
    }

    /// <summary>
    /// Bounds use the larger of the canvas's actual size and the design size, so a nudge works even
    /// before the canvas has been laid out. Each nudge saves the layout at once.
    /// </summary>
    private void MoveSelectedField(double deltaX, double deltaY)
    {
        var field = ViewModel?.SelectedField;
        if (field is null || ViewModel!.IsEditingLocked)
        {
            return;
        }

        var viewportWidth = Math.Max(DesignCanvas.ActualWidth, ViewModel.DesignWidth);
        var viewportHeight = Math.Max(DesignCanvas.ActualHeight, ViewModel.DesignHeight);

        var newX = field.X + deltaX;
        var newY = field.Y + deltaY;

        field.X = Math.Clamp(newX, 0, Math.Max(0, viewportWidth - field.Width));
        field.Y = Math.Clamp(newY, 0, Math.Max(0, viewportHeight - field.Height));

        ViewModel.SaveLayoutCommand.Execute(null);
    }

    /// <summary>
    /// Example: overlay 800 wide, toolbar 300 wide gives maxLeft 500. A requested left of 650
    /// becomes 500, and a negative left becomes 0.
    /// </summary>
    private void SetFieldToolbarPosition(double left, double top)
    {
        var maxLeft = Math.Max(0, FieldToolbarOverlay.ActualWidth - FloatingFieldToolbar.ActualWidth);
        var maxTop = Math.Max(0, FieldToolbarOverlay.ActualHeight - FloatingFieldToolbar.ActualHeight);

        Canvas.SetLeft(FloatingFieldToolbar, Math.Clamp(left, 0, maxLeft));
        Canvas.SetTop(FloatingFieldToolbar, Math.Clamp(top, 0, maxTop));
    }

    private void ClampFieldToolbarToViewport()
    {
        SetFieldToolbarPosition(GetCanvasLeft(FloatingFieldToolbar), GetCanvasTop(FloatingFieldToolbar));
    }

    /// <summary>
    /// Canvas.GetLeft returns NaN when no position was set, so NaN is read as 0 to keep the clamp
    /// arithmetic valid.
    /// </summary>
    private static double GetCanvasLeft(UIElement element)
    {
        var left = Canvas.GetLeft(element);
        return double.IsNaN(left) ? 0 : left;
    }

    private static double GetCanvasTop(UIElement element)
    {
        var top = Canvas.GetTop(element);
        return double.IsNaN(top) ? 0 : top;
    }

    private void ResetDragState()
    {
        draggedField = null;
        isDraggingField = false;
    }

    private void ResetResizeState()
    {
        resizingField = null;
        resizeHandle = "BottomRight";
        isResizingField = false;
    }

    /// <summary>
    /// Page size converts design DIPs to points, for example 816 by 1056 DIPs to 612 by 792 points,
    /// with at least 1 point per side. The file is created before the template is read.
    /// </summary>
    private static async Task ExportReportCardToPdfAsync(string filePath, ReportCardDesignerViewModel viewModel)
    {
        var pageSize = new PageSize(
            (float)Math.Max(1, viewModel.DesignWidth * PdfPointsPerWpfDip),
            (float)Math.Max(1, viewModel.DesignHeight * PdfPointsPerWpfDip));

        using var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None);
        using var writer = new PdfWriter(fileStream);
        using var pdf = new PdfDocument(writer);

        // At least one page is written even when the view model reports zero template pages.
        var pageCount = Math.Max(1, viewModel.TemplatePageCount);
        // An imported PDF is used as vector background only when the design is visible and the
        // source path is an existing .pdf file; otherwise pages use design images or stay plain
        // white.
        var useImportedPdfBackground = viewModel.IsTemplateDesignVisible &&
                                      IsPdfTemplate(viewModel.TemplateSourcePath);

        if (useImportedPdfBackground)
        {
            using var templateReader = new PdfReader(viewModel.TemplateSourcePath);
            using var templateDocument = new PdfDocument(templateReader);
            var templatePageCount = templateDocument.GetNumberOfPages();
            if (templatePageCount == 0)
            {
                throw new InvalidOperationException("The report card template PDF does not contain any pages.");
            }

            for (var index = 0; index < pageCount; index++)
            {
                // Output page numbers are capped at the template's page count. With 3 output pages
                // and a 2-page template, the third page reuses template page 2.
                var templatePageNumber = Math.Min(index + 1, templatePageCount);
                var newPage = pdf.AddNewPage(pageSize);
                var canvas = new PdfCanvas(newPage);
                DrawWhitePageBackground(canvas, pageSize);

                // Copies the template page into this document as a form XObject and scales it into
                // the full page rectangle.
                var formXObject = templateDocument.GetPage(templatePageNumber).CopyAsFormXObject(pdf);
                canvas.AddXObjectFittedIntoRectangle(
                    formXObject,
                    new Rectangle(0, 0, pageSize.GetWidth(), pageSize.GetHeight()));

                foreach (var field in viewModel.GetFieldsForTemplatePage(index))
                {
                    DrawExportField(canvas, pageSize, field);
                }
            }

            return;
        }

        for (var pageIndex = 0; pageIndex < pageCount; pageIndex++)
        {
            var page = pdf.AddNewPage(pageSize);
            var canvas = new PdfCanvas(page);
            DrawWhitePageBackground(canvas, pageSize);

            if (viewModel.IsTemplateDesignVisible)
            {
                // Each page asks the view model for its image path. A blank or missing path stops
                // the whole export with an error that names the page number.
                var templateImagePath = await viewModel.GetTemplateImagePathForExportAsync(pageIndex);
                if (string.IsNullOrWhiteSpace(templateImagePath) || !File.Exists(templateImagePath))
                {
                    throw new InvalidOperationException(
                        $"The design image for page {pageIndex + 1} could not be found.");
                }

                var imageData = ImageDataFactory.Create(templateImagePath);
                canvas.AddImageFittedIntoRectangle(
                    imageData,
                    new Rectangle(0, 0, pageSize.GetWidth(), pageSize.GetHeight()),
                    false);
            }

            foreach (var field in viewModel.GetFieldsForTemplatePage(pageIndex))
            {
                DrawExportField(canvas, pageSize, field);
            }
        }
    }

    /// <summary>
    /// Save and restore state keep the white fill colour from carrying over to the template and
    /// field drawing that follow.
    /// </summary>
    private static void DrawWhitePageBackground(PdfCanvas canvas, PageSize pageSize)
    {
        canvas.SaveState();
        canvas.SetFillColor(ColorConstants.WHITE);
        canvas.Rectangle(0, 0, pageSize.GetWidth(), pageSize.GetHeight());
        canvas.Fill();
        canvas.RestoreState();
    }

    /// <summary>
    /// Fields with empty text are skipped. Positions change from the DIP canvas, where Y grows
    /// downwards from the top, to PDF points measured from the bottom-left corner.
    /// </summary>
    private static void DrawExportField(PdfCanvas canvas, PageSize pageSize, ReportCardDesignerFieldViewModel field)
    {
        var displayText = field.DisplayText ?? string.Empty;
        if (string.IsNullOrEmpty(displayText))
        {
            return;
        }

        var left = Math.Max(0, field.X) * PdfPointsPerWpfDip;
        var height = Math.Max(1, field.Height) * PdfPointsPerWpfDip;
        var width = Math.Max(1, field.Width) * PdfPointsPerWpfDip;
        // Example: page height 792, Y=100, Height=40 gives bottom = 792 - 140 × 0.75 = 687.
        var bottom = pageSize.GetHeight() - (Math.Max(0, field.Y) + Math.Max(1, field.Height)) * PdfPointsPerWpfDip;
        var imageData = ImageDataFactory.Create(RenderExportFieldToPngBytes(field));

        canvas.AddImageFittedIntoRectangle(
            imageData,
            new Rectangle(
                (float)left,
                (float)bottom,
                (float)width,
                (float)height),
            false);
    }

    /// <summary>
    /// Builds a detached Grid holding a styled TextBlock, lays it out by hand and renders it to a
    /// PNG. Pbgra32 keeps the background transparent, so the template still shows behind the text.
    /// </summary>
    private static byte[] RenderExportFieldToPngBytes(ReportCardDesignerFieldViewModel field)
    {
        var width = Math.Max(1, field.Width);
        var height = Math.Max(1, field.Height);

        var host = new Grid
        {
            Width = width,
            Height = height,
            Background = Brushes.Transparent
        };

        host.Children.Add(new TextBlock
        {
            Text = field.DisplayText ?? string.Empty,
            Foreground = ResolveExportBrush(field.ForegroundHex),
            FontFamily = new System.Windows.Media.FontFamily(
                string.IsNullOrWhiteSpace(field.FontFamilyName) ? "Inter" : field.FontFamilyName),
            FontSize = Math.Max(1, field.FontSize),
            FontStyle = field.IsItalic ? FontStyles.Italic : FontStyles.Normal,
            FontWeight = field.IsBold ? FontWeights.Bold : FontWeights.Normal,
            Margin = field.TextMargin,
            TextAlignment = field.TextAlignment,
            TextTrimming = field.IsCommentField ? TextTrimming.None : TextTrimming.CharacterEllipsis,
            TextWrapping = field.IsCommentField ? TextWrapping.Wrap : TextWrapping.NoWrap,
            VerticalAlignment = field.IsCommentField ? VerticalAlignment.Top : VerticalAlignment.Center
        });

        // The host is not part of any window, so layout has to be run by hand. Without it the
        // TextBlock would have no size and render nothing.
        host.Measure(new Size(width, height));
        host.Arrange(new Rect(0, 0, width, height));
        host.UpdateLayout();

        // Example: a 120 by 30 DIP field becomes a 360 by 90 pixel bitmap at 288 DPI, so it keeps
        // the same physical size at three times the detail.
        var bitmap = new RenderTargetBitmap(
            (int)Math.Ceiling(width * ExportFieldBitmapScale),
            (int)Math.Ceiling(height * ExportFieldBitmapScale),
            WpfDpi * ExportFieldBitmapScale,
            WpfDpi * ExportFieldBitmapScale,
            PixelFormats.Pbgra32);
        bitmap.Render(host);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));

        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// ConvertFromString throws on text it cannot parse. That error is swallowed, and bad, blank or
    /// non-colour values all fall back to one fixed colour.
    /// </summary>
    private static Brush ResolveExportBrush(string? value)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                var converted = ColorConverter.ConvertFromString(value);
                if (converted is System.Windows.Media.Color color)
                {
                    return new SolidColorBrush(color);
                }
            }
        }
        catch
        {
        }

        return new SolidColorBrush(System.Windows.Media.Color.FromRgb(18, 52, 59));
    }

    private static string CreateReportCardExportFolder(string parentFolder, string folderPrefix)
    {
        if (string.IsNullOrWhiteSpace(parentFolder))
        {
            throw new InvalidOperationException("Choose a destination folder before exporting report cards.");
        }

        return CreateUniqueReportCardExportFolder(parentFolder, folderPrefix);
    }

    /// <summary>
    /// Folder names are the prefix plus a timestamp to the second. If that folder already exists, "
    /// (2)", " (3)" and so on are appended until an unused name is found.
    /// </summary>
    private static string CreateUniqueReportCardExportFolder(string parentFolder, string folderPrefix)
    {
        Directory.CreateDirectory(parentFolder);

        var baseName = $"{folderPrefix} {DateTime.Now:yyyy-MM-dd HH-mm-ss}";
        var exportFolder = Path.Combine(parentFolder, baseName);
        var suffix = 2;
        while (Directory.Exists(exportFolder))
        {
            exportFolder = Path.Combine(parentFolder, $"{baseName} ({suffix})");
            suffix++;
        }

        Directory.CreateDirectory(exportFolder);
        VerifyFolderCanCreateFiles(exportFolder);
        return exportFolder;
    }

    /// <summary>
    /// Tries Documents, then Desktop, each only if the path is non-blank and exists, and otherwise
    /// returns the user profile path.
    /// </summary>
    private static string GetDefaultReportCardExportDestination()
    {
        var documentsFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        if (!string.IsNullOrWhiteSpace(documentsFolder) && Directory.Exists(documentsFolder))
        {
            return documentsFolder;
        }

        var desktopFolder = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        if (!string.IsNullOrWhiteSpace(desktopFolder) && Directory.Exists(desktopFolder))
        {
            return desktopFolder;
        }

        return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    }

    /// <summary>
    /// Writes one byte to a uniquely named temporary file, using CreateNew so no existing file is
    /// touched. Any access error passes to the caller, and the finally block removes the file if it
    /// was created.
    /// </summary>
    private static void VerifyFolderCanCreateFiles(string folderPath)
    {
        var testFile = Path.Combine(folderPath, $".cyredor-write-test-{Guid.NewGuid():N}.tmp");

        try
        {
            using var stream = new FileStream(testFile, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            stream.WriteByte(0);
        }
        finally
        {
            if (File.Exists(testFile))
            {
                File.Delete(testFile);
            }
        }
    }

    /// <summary>
    /// Set.Add returns false for a name already taken in this export, so duplicates become "Doe,
    /// Jane (2).pdf", then "(3)", and so on.
    /// </summary>
    private static string BuildLearnerReportCardFileName(Student learner, ISet<string> reservedFileNames)
    {
        var baseName = SanitizeExportFileName(
            BuildLearnerExportName(learner),
            "Learner");

        var fileName = baseName + ".pdf";
        var suffix = 2;
        while (!reservedFileNames.Add(fileName))
        {
            fileName = $"{baseName} ({suffix}).pdf";
            suffix++;
        }

        return fileName;
    }

    /// <summary>
    /// Prefers "Last, First" from the separate name fields, then whichever of the two is present,
    /// and only then parses the single display name.
    /// </summary>
    private static string BuildLearnerExportName(Student learner)
    {
        var lastName = NormalizeNamePart(learner.LastName);
        var firstName = NormalizeNamePart(learner.FirstName);

        if (!string.IsNullOrWhiteSpace(lastName) && !string.IsNullOrWhiteSpace(firstName))
        {
            return lastName + ", " + firstName;
        }

        if (!string.IsNullOrWhiteSpace(lastName))
        {
            return lastName;
        }

        if (!string.IsNullOrWhiteSpace(firstName))
        {
            return firstName;
        }

        return BuildLearnerExportNameFromDisplayName(learner.Name);
    }

    /// <summary>
    /// "Doe, Jane B." splits on its first comma into "Doe, Jane". "Jane B. Doe" takes its last word
    /// as the surname and also gives "Doe, Jane". A single word is returned unchanged, and blank
    /// input gives "Learner".
    /// </summary>
    private static string BuildLearnerExportNameFromDisplayName(string? value)
    {
        var fullName = NormalizeNamePart(value);
        if (string.IsNullOrWhiteSpace(fullName))
        {
            return "Learner";
        }

        var commaParts = fullName
            .Split(',', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        // A name like "Doe," leaves only one part after empty entries are removed, so it falls
        // through to the space-based parsing.
        if (commaParts.Length == 2)
        {
            var lastName = NormalizeNamePart(commaParts[0]);
            var firstName = RemoveTrailingMiddleInitial(commaParts[1]);
            return string.IsNullOrWhiteSpace(firstName)
                ? lastName
                : lastName + ", " + firstName;
        }

        var namePieces = fullName.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (namePieces.Length < 2)
        {
            return fullName;
        }

        var lastNameFromDisplayName = namePieces[^1];
        var firstNameFromDisplayName = RemoveTrailingMiddleInitial(string.Join(" ", namePieces[..^1]));

        return string.IsNullOrWhiteSpace(firstNameFromDisplayName)
            ? lastNameFromDisplayName
            : lastNameFromDisplayName + ", " + firstNameFromDisplayName;
    }

    /// <summary>
    /// Drops a final single letter, with or without dots, only when at least one other word comes
    /// before it. "Jane B." becomes "Jane", but "B." on its own is kept.
    /// </summary>
    private static string RemoveTrailingMiddleInitial(string? value)
    {
        var parts = NormalizeNamePart(value)
            .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();

        if (parts.Count > 1)
        {
            var lastPart = parts[^1].TrimEnd('.');
            if (lastPart.Length == 1 && lastPart.All(char.IsLetter))
            {
                parts.RemoveAt(parts.Count - 1);
            }
        }

        return string.Join(" ", parts);
    }

    /// <summary>
    /// Collapses runs of spaces, tabs and line breaks into single spaces and trims the ends. Null
    /// becomes an empty string.
    /// </summary>
    private static string NormalizeNamePart(string? value)
    {
        return string.Join(
            " ",
            (value ?? string.Empty).Split([' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries |
                                                                  StringSplitOptions.TrimEntries));
    }

    private static bool IsPdfTemplate(string? value)
    {
        return !string.IsNullOrWhiteSpace(value) &&
               File.Exists(value) &&
               string.Equals(Path.GetExtension(value), ".pdf", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Replaces each character that is not allowed in file names with an underscore, then trims
    /// whitespace and trailing dots. If nothing is left, the fallback is used.
    /// </summary>
    private static string SanitizeExportFileName(string? value, string fallback)
    {
        var invalidChars = Path.GetInvalidFileNameChars();
        var sanitized = new string((value ?? string.Empty)
            .Select(ch => invalidChars.Contains(ch) ? '_' : ch)
            .ToArray()).Trim().TrimEnd('.');

        return string.IsNullOrWhiteSpace(sanitized) ? fallback : sanitized;
    }

    /// <summary>
    /// Walks up the visual tree from the clicked element. Any Thumb ancestor counts, so presses on
    /// resize handles never start a field drag.
    /// </summary>
    private static bool IsResizeThumbSource(DependencyObject? source)
    {
        while (source is not null)
        {
            if (source is Thumb)
            {
                return true;
            }

            source = VisualTreeHelper.GetParent(source);
        }

        return false;
    }

    /// <summary>
    /// A press counts as part of the toolbar when any ancestor has the string tag "FieldToolbar".
    /// </summary>
    private static bool IsFieldToolbarSource(DependencyObject? source)
    {
        while (source is not null)
        {
            if (source is FrameworkElement element && element.Tag as string == "FieldToolbar")
            {
                return true;
            }

            source = VisualTreeHelper.GetParent(source);
        }

        return false;
    }

    private static bool IsKeyboardInputSource(DependencyObject? source)
    {
        while (source is not null)
        {
            if (source is TextBoxBase or ComboBox)
            {
                return true;
            }

            source = VisualTreeHelper.GetParent(source);
        }

        return false;
    }
}
