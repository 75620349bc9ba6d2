/*
 * Drives a profile editing view: three upload buttons let the user pick an image file, then reset
 * the crop state and pass the path with a target key to the ProfileViewModel's image preview. The
 * preview can be dragged and zoomed inside an elliptical viewport. Offsets are clamped so a larger
 * image's edge never moves inside the viewport. On confirm, the visible crop is redrawn into a
 * 228x228 PNG under local app data, and that path replaces the view model's preview path before
 * its confirm command runs. Arrow keys move focus between text boxes, combo boxes and date
 * pickers.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CyreDor.Application.ViewModels;
using Microsoft.Win32;

namespace CyreDor.UI.Views;

public partial class ProfileView : UserControl
{
    /// <summary>
    /// The flag is set on left button down and cleared on release; the start point and start
    /// translation let each move compute the offset from the drag origin instead of summing small
    /// deltas.
    /// </summary>
    private bool isDraggingCropPreview;
    private Point cropDragStartPoint;
    private double cropDragStartX;
    private double cropDragStartY;

    public ProfileView()
    {
        InitializeComponent();
    }

    private void OnUploadProfilePictureClick(object sender, RoutedEventArgs e)
    {
        var fileDialog = new OpenFileDialog
        {
            Title = "Select Profile Picture",
            Filter = "Image Files (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp|All Files (*.*)|*.*"
        };

        if (fileDialog.ShowDialog() == true &&
            DataContext is ProfileViewModel viewModel)
        {
            // Resetting first means the new image starts centered at zoom 1 rather than keeping
            // the previous pan and zoom.
            ResetCropPreview();
            viewModel.OpenImagePreview(fileDialog.FileName, "ProfilePicture");
        }
    }

    private void OnUploadSchoolLogoClick(object sender, RoutedEventArgs e)
    {
        var fileDialog = new OpenFileDialog
        {
            Title = "Select School Logo",
            Filter = "Image Files (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp|All Files (*.*)|*.*"
        };

        if (fileDialog.ShowDialog() == true && DataContext is ProfileViewModel viewModel)
        {
            ResetCropPreview();
            viewModel.OpenImagePreview(fileDialog.FileName, "SchoolLogo");
        }
    }

    private void OnUploadDivisionLogoClick(object sender, RoutedEventArgs e)
    {
        var fileDialog = new OpenFileDialog
        {
            Title = "Select Division Logo",
            Filter = "Image Files (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp|All Files (*.*)|*.*"
        };

        if (fileDialog.ShowDialog() == true && DataContext is ProfileViewModel viewModel)
        {
            ResetCropPreview();
            viewModel.OpenImagePreview(fileDialog.FileName, "DivisionLogo");
        }
    }

    private void OnProfileViewPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Only arrow keys are handled; every other key passes through untouched.
        if (e.Key is not (Key.Left or Key.Up or Key.Right or Key.Down))
        {
            return;
        }

        var focusedElement = Keyboard.FocusedElement as System.Windows.DependencyObject;
        // Arrows keep their normal meaning outside input fields and while a combo box list is
        // open, where they change the selection.
        if (focusedElement is null || !IsInputDataField(focusedElement) || IsComboBoxDropDownOpen(focusedElement))
        {
            return;
        }

        // Right and Down move forward in tab order; Left and Up move backward.
        var direction = e.Key is Key.Right or Key.Down
            ? FocusNavigationDirection.Next
            : FocusNavigationDirection.Previous;
        if (focusedElement is System.Windows.UIElement { } element)
        {
            // Handled is true only when focus actually moved, so at the end of the tab order the
            // key still reaches the focused control.
            e.Handled = element.MoveFocus(new TraversalRequest(direction));
        }
    }

    private static bool IsInputDataField(System.Windows.DependencyObject focusedElement)
    {
        return FindAncestorOrSelf<TextBox>(focusedElement) is not null
            || FindAncestorOrSelf<ComboBox>(focusedElement) is not null
            || FindAncestorOrSelf<DatePicker>(focusedElement) is not null;
    }

    private static bool IsComboBoxDropDownOpen(System.Windows.DependencyObject focusedElement)
    {
        return FindAncestorOrSelf<ComboBox>(focusedElement)?.IsDropDownOpen == true;
    }

    /// <summary>
    /// Walks up the visual tree starting at the element itself and returns the first match, or null
    /// at the root, so a text box inside a DatePicker's template still counts as a DatePicker.
    /// </summary>
    private static T? FindAncestorOrSelf<T>(System.Windows.DependencyObject? current)
        where T : System.Windows.DependencyObject
    {
        while (current is not null)
        {
            if (current is T match)
            {
                return match;
            }

            current = System.Windows.Media.VisualTreeHelper.GetParent(current);
        }

        return default;
    }

    private void OnCropPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        isDraggingCropPreview = true;
        cropDragStartPoint = e.GetPosition(CropPreviewViewport);
        cropDragStartX = CropPreviewTranslateTransform.X;
        cropDragStartY = CropPreviewTranslateTransform.Y;
        // Capturing the mouse keeps move and release events coming while the pointer is outside
        // the viewport.
        CropPreviewViewport.CaptureMouse();
    }

    private void OnCropPreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (!isDraggingCropPreview)
        {
            return;
        }

        var point = e.GetPosition(CropPreviewViewport);
        // Example: translation X 10 at press, pointer pressed at 50 and now at 80, so 40 is
        // requested, then clamped.
        SetCropPreviewOffset(
            cropDragStartX + point.X - cropDragStartPoint.X,
            cropDragStartY + point.Y - cropDragStartPoint.Y);
    }

    private void OnCropPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        isDraggingCropPreview = false;
        CropPreviewViewport.ReleaseMouseCapture();
    }

    private void OnCropZoomChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Guards against the handler running before the named transform field is set.
        if (CropPreviewScaleTransform is null)
        {
            return;
        }

        CropPreviewScaleTransform.ScaleX = e.NewValue;
        CropPreviewScaleTransform.ScaleY = e.NewValue;
        // Re-clamps the current offset, because zooming out shrinks the allowed range.
        SetCropPreviewOffset(CropPreviewTranslateTransform.X, CropPreviewTranslateTransform.Y);
    }

    private void OnCropPreviewViewportSizeChanged(object sender, RoutedEventArgs e)
    {
        if (CropPreviewViewport.ActualWidth <= 0 || CropPreviewViewport.ActualHeight <= 0)
        {
            return;
        }

        // The ellipse fills the viewport's bounds, so a square viewport shows a circle; it is
        // rebuilt on each size change.
        CropPreviewViewport.Clip = new System.Windows.Media.EllipseGeometry(
            new Point(CropPreviewViewport.ActualWidth / 2, CropPreviewViewport.ActualHeight / 2),
            CropPreviewViewport.ActualWidth / 2,
            CropPreviewViewport.ActualHeight / 2);
    }

    private void OnResetCropPreviewClick(object sender, RoutedEventArgs e)
    {
        ResetCropPreview();
    }

    private void OnUsePreviewImageClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not ProfileViewModel viewModel)
        {
            return;
        }

        // An empty path means no bitmap or a failed save; the original preview path is then kept,
        // and confirmation still runs.
        var croppedImagePath = SaveCroppedPreviewImage();
        if (!string.IsNullOrWhiteSpace(croppedImagePath))
        {
            viewModel.ImagePreviewPath = croppedImagePath;
        }

        viewModel.ConfirmImagePreviewCommand.Execute(null);
    }

    private void ResetCropPreview()
    {
        if (CropPreviewScaleTransform is null || CropPreviewTranslateTransform is null)
        {
            return;
        }

        CropPreviewScaleTransform.ScaleX = 1;
        CropPreviewScaleTransform.ScaleY = 1;
        SetCropPreviewOffset(0, 0);

        if (CropZoomSlider is not null)
        {
            // The slider is set to 1 to match the scale just applied.
            CropZoomSlider.Value = 1;
        }
    }

    private string SaveCroppedPreviewImage()
    {
        try
        {
            // Forces a layout pass so the values read below are current.
            CropPreviewViewport.UpdateLayout();

            var source = CropPreviewImage.Source as System.Windows.Media.Imaging.BitmapSource;
            if (source is null)
            {
                return string.Empty;
            }

            // The saved size matches the 228 fallback viewport, and the translation is copied
            // unscaled. Example: a base size of 456x228 at zoom 1 and offset 0 paints at X -114,
            // keeping the central square.
            const int outputSize = 228;
            var renderTarget = new System.Windows.Media.Imaging.RenderTargetBitmap(
                outputSize,
                outputSize,
                96,
                96,
                System.Windows.Media.PixelFormats.Pbgra32);

            var scale = CropPreviewScaleTransform.ScaleX;
            var baseImageSize = GetBaseCropImageSize(outputSize, outputSize);
            var scaledWidth = baseImageSize.Width * scale;
            var scaledHeight = baseImageSize.Height * scale;
            var paintX = ((outputSize - scaledWidth) / 2) + CropPreviewTranslateTransform.X;
            var paintY = ((outputSize - scaledHeight) / 2) + CropPreviewTranslateTransform.Y;

            var drawingVisual = new System.Windows.Media.DrawingVisual();
            using (var drawingContext = drawingVisual.RenderOpen())
            {
                // Clipping to the output square drops everything outside it; the saved image is
                // square, not elliptical.
                drawingContext.PushClip(new System.Windows.Media.RectangleGeometry(new Rect(0, 0, outputSize, outputSize)));
                drawingContext.DrawImage(source, new Rect(paintX, paintY, scaledWidth, scaledHeight));
                drawingContext.Pop();
            }

            renderTarget.Render(drawingVisual);

            // The folder is created if missing; the millisecond timestamp gives each save its own
            // file name.
            var outputDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "CyreDor",
                "UploadedImages");
            Directory.CreateDirectory(outputDir);

            var outputPath = Path.Combine(
                outputDir,
                $"cropped_{DateTime.Now:yyyyMMdd_HHmmss_fff}.png");

            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(renderTarget));
            using var output = File.Create(outputPath);
            encoder.Save(output);
            return outputPath;
        }
        catch
        {
            // Any failure in rendering or writing returns an empty path, which makes the caller
            // keep the uncropped image.
            return string.Empty;
        }
    }

    private void SetCropPreviewOffset(double x, double y)
    {
        if (CropPreviewViewport is null || CropPreviewTranslateTransform is null || CropPreviewScaleTransform is null)
        {
            return;
        }

        // Before layout, ActualWidth and ActualHeight are 0, so 228 stands in as the viewport
        // size.
        var viewportWidth = CropPreviewViewport.ActualWidth > 0 ? CropPreviewViewport.ActualWidth : 228;
        var viewportHeight = CropPreviewViewport.ActualHeight > 0 ? CropPreviewViewport.ActualHeight : 228;
        var baseImageSize = GetBaseCropImageSize(viewportWidth, viewportHeight);
        var scaledWidth = baseImageSize.Width * CropPreviewScaleTransform.ScaleX;
        var scaledHeight = baseImageSize.Height * CropPreviewScaleTransform.ScaleY;
        // The limit is half the overflow. Example: a 228 viewport with base width 228 at zoom 2
        // gives 456, so X may move ±114; at zoom 1 it is 0 and no panning is possible.
        var maxOffsetX = Math.Max(0, (scaledWidth - viewportWidth) / 2);
        var maxOffsetY = Math.Max(0, (scaledHeight - viewportHeight) / 2);

        CropPreviewTranslateTransform.X = Math.Clamp(x, -maxOffsetX, maxOffsetX);
        CropPreviewTranslateTransform.Y = Math.Clamp(y, -maxOffsetY, maxOffsetY);
    }

    private System.Windows.Size GetBaseCropImageSize(double viewportWidth, double viewportHeight)
    {
        var source = CropPreviewImage?.Source as System.Windows.Media.Imaging.BitmapSource;
        if (source is null || source.PixelWidth <= 0 || source.PixelHeight <= 0)
        {
            return new System.Windows.Size(viewportWidth, viewportHeight);
        }

        // Taking the larger ratio makes the image cover both viewport dimensions. Example: 800x400
        // into 228x228 gives max(0.285, 0.57) = 0.57, so 456x228. Pixel sizes are used here, not
        // device-independent sizes.
        var coverScale = Math.Max(viewportWidth / source.PixelWidth, viewportHeight / source.PixelHeight);
        return new System.Windows.Size(source.PixelWidth * coverScale, source.PixelHeight * coverScale);
    }
}
