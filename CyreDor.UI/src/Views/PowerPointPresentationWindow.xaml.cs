/*
 * Keeps a gallery of PowerPoint files copied into an application-data folder and lets the user
 * upload, drop, select, preview, open, delete and present them. Presenting does not show
 * PowerPoint: the deck is opened in PowerPoint through COM automation on a dedicated STA thread,
 * each slide is exported as a PNG into a cache folder, and speaker notes and embedded videos are
 * read straight from the .pptx/.ppsx zip package. Cache folders are named from a hash of the
 * file's path, size and write time, so an edited file gets a fresh cache. Concurrent render
 * requests for the same cache folder share one task guarded by a lock. The current selection is
 * held in uploadedPresentationPath, and preview loads are tagged with a version counter so that
 * only the latest request updates the screen.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Runtime;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
using CyreDor.Application.Services;
using Microsoft.Win32;

namespace CyreDor.UI.Views;

public partial class PowerPointPresentationWindow : Window
{
    /// <summary>
    /// Extensions accepted for upload, drop and gallery listing. The comparer makes ".PPTX" and
    /// ".pptx" match.
    /// </summary>
    private static readonly HashSet<string> AllowedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".ppt",
        ".pptx",
        ".pps",
        ".ppsx"
    };

    /// <summary>
    /// Root for stored decks; the render cache lives in a RenderedCache subfolder below it. The
    /// path is rebuilt on every access and is not cached.
    /// </summary>
    private static string PresentationDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "CyreDor",
        "Presentations");

    /// <summary>
    /// Office automation treats true as -1 and false as 0. These values are passed to PowerPoint's
    /// Open, Visible and DisplayAlerts members.
    /// </summary>
    private const int PowerPointTrue = -1;
    private const int PowerPointFalse = 0;
    /// <summary>
    /// Value assigned to the PowerPoint application's WindowState to minimize its window during
    /// export.
    /// </summary>
    private const int PowerPointWindowMinimized = 2;
    /// <summary>
    /// Name of the file written into each cache folder once an export has completed.
    /// IsRenderCacheCurrent compares its contents with the live stamp of the deck.
    /// </summary>
    private const string RenderCacheStampFileName = ".cyredor-render-cache";

    private readonly List<CyreDor.Application.ViewModels.RandomPickerClassOption> randomPickerClassOptions;
    private readonly string? preferredClassName;
    private readonly Func<string?>? preferredClassNameProvider;
    /// <summary>
    /// In-flight or finished render tasks, keyed by cache folder path and compared
    /// case-insensitively. Only faulted tasks are removed automatically, so a successful result is
    /// reused for the life of the window.
    /// </summary>
    private readonly Dictionary<string, Task<IReadOnlyList<PowerPointSlideContent>>> renderPreparationTasks = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards renderPreparationTasks, which a thread-pool continuation also modifies when a render
    /// fails.
    /// </summary>
    private readonly object renderPreparationLock = new();
    /// <summary>
    /// Full path of the currently chosen deck inside PresentationDirectory, or null. Selection
    /// changes, uploads, double-clicks and deletions all write to it.
    /// </summary>
    private string? uploadedPresentationPath;
    /// <summary>
    /// When true, the Start button stays disabled even if a file is selected; it is set through
    /// SetPresentationBusy.
    /// </summary>
    private bool isPreparingPresentation;
    /// <summary>
    /// Incremented by every preview load and clear. An awaited preview applies its result only if
    /// the counter still matches the value it captured.
    /// </summary>
    private int previewRequestVersion;

    /// <summary>
    /// Any of the three arguments may be null. The class options are copied into a private list, so
    /// later changes to the caller's sequence are not seen here.
    /// </summary>
    public PowerPointPresentationWindow(
        IEnumerable<CyreDor.Application.ViewModels.RandomPickerClassOption>? randomPickerClassOptions = null,
        string? preferredClassName = null,
        Func<string?>? preferredClassNameProvider = null)
    {
        InitializeComponent();
        this.randomPickerClassOptions = randomPickerClassOptions?.ToList() ?? new List<CyreDor.Application.ViewModels.RandomPickerClassOption>();
        this.preferredClassName = preferredClassName;
        this.preferredClassNameProvider = preferredClassNameProvider;
        // Fitting the window to the work area waits until the native window exists; the gallery is
        // filled right away so the list is ready before first display.
        SourceInitialized += OnPowerPointPresentationWindowSourceInitialized;
        RefreshPresentationGallery();
        UpdatePresentationState();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnPowerPointPresentationWindowSourceInitialized(object? sender, EventArgs e)
    {
        FitWindowToWorkArea();
    }

    /// <summary>
    /// Forces the Normal state first, because Left, Top, Width and Height do not take visible
    /// effect while the window is maximized or minimized. The window then covers the work area,
    /// which excludes the taskbar.
    /// </summary>
    private void FitWindowToWorkArea()
    {
        var workArea = SystemParameters.WorkArea;

        WindowState = WindowState.Normal;
        Left = workArea.Left;
        Top = workArea.Top;
        Width = workArea.Width;
        Height = workArea.Height;
    }

    private void OnUploadClick(object sender, RoutedEventArgs e)
    {
        // Single-file picker. The filter lists the same four extensions as AllowedExtensions, and
        // UploadPresentation checks the choice again.
        var dialog = new OpenFileDialog
        {
            Title = "Upload PowerPoint Presentation",
            Filter = "PowerPoint files (*.ppt;*.pptx;*.pps;*.ppsx)|*.ppt;*.pptx;*.pps;*.ppsx",
            Multiselect = false
        };

        if (dialog.ShowDialog(this) == true)
        {
            UploadPresentation(dialog.FileName);
        }
    }

    /// <summary>
    /// Opens the deck in its default shell handler. The path comes from the item the clicked
    /// control is bound to, or from the current selection if the sender has no item. Marking the
    /// event handled stops the click from also reaching the list item.
    /// </summary>
    private void OnOpenPresentationClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;

        // Short-circuit order matters: the fallback shows a "select a file first" message, so it
        // runs only when the sender carries no usable item.
        if (!TryGetPresentationPathFromSender(sender, out var presentationPath) &&
            !TryGetUploadedPresentation(out presentationPath))
        {
            return;
        }

        OpenPresentationFile(presentationPath);
    }

    /// <summary>
    /// Hands the file to the Windows shell via UseShellExecute, so whatever program is registered
    /// for the extension opens it. Any failure, for example no registered handler, is shown as a
    /// warning rather than thrown.
    /// </summary>
    private void OpenPresentationFile(string presentationPath)
    {
        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = presentationPath,
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(presentationPath) ?? string.Empty
            };

            Process.Start(startInfo);
        }
        catch (Exception ex)
        {
            AppMessageBox.Show(
                "CyreDor could not open this PowerPoint file. " + ex.Message,
                "Open PowerPoint Failed",
                MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Deletes a gallery file after the user confirms. The bound PresentationFileItem on the
    /// clicked control identifies the file.
    /// </summary>
    private void OnDeletePresentationClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;

        if (sender is not FrameworkElement { DataContext: PresentationFileItem presentationFile } ||
            string.IsNullOrWhiteSpace(presentationFile.FilePath))
        {
            return;
        }

        if (!AppMessageBox.ShowChoice(
                $"Remove '{presentationFile.DisplayName}' from the PowerPoint gallery? This cannot be undone.",
                "Remove PowerPoint File",
                "Remove",
                "Cancel",
                MessageBoxImage.Warning))
        {
            return;
        }

        try
        {
            // Captured before deletion, because afterwards the selection is cleared only if it
            // pointed at the removed file.
            var wasSelectedPresentation = string.Equals(
                uploadedPresentationPath,
                presentationFile.FilePath,
                StringComparison.OrdinalIgnoreCase);
            // Must run before File.Delete: the cache folder name is derived from the file's size
            // and write time, which can no longer be read once the file is gone.
            DeleteRenderCacheForPresentation(presentationFile.FilePath);

            if (File.Exists(presentationFile.FilePath))
            {
                File.Delete(presentationFile.FilePath);
            }

            if (wasSelectedPresentation)
            {
                uploadedPresentationPath = null;
            }

            // Rebuilding the gallery picks a new selection, which is the newest remaining file if
            // the deleted one was selected.
            RefreshPresentationGallery();
        }
        catch (Exception ex)
        {
            AppMessageBox.Show(
                "CyreDor could not remove this PowerPoint file. " + ex.Message,
                "Remove PowerPoint Failed",
                MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// The Start button only calls the shared launch routine; the selection is already held in
    /// uploadedPresentationPath.
    /// </summary>
    private void OnStartPresentationClick(object sender, RoutedEventArgs e)
    {
        StartSelectedPresentation();
    }

    /// <summary>
    /// A double-click on a gallery row selects that deck and starts it. Double-clicks that land on
    /// a button or scrollbar inside the list are ignored, so in-row actions such as delete keep
    /// their own behavior.
    /// </summary>
    private void OnPresentationGalleryMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (IsPresentationGalleryActionSource(e.OriginalSource))
        {
            return;
        }

        // The original source is usually a text or border element inside the row, so the visual
        // tree is walked up to the ListBoxItem to reach its bound file.
        var listBoxItem = FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject);
        if (listBoxItem?.DataContext is not PresentationFileItem presentationFile ||
            string.IsNullOrWhiteSpace(presentationFile.FilePath) ||
            !File.Exists(presentationFile.FilePath))
        {
            return;
        }

        uploadedPresentationPath = presentationFile.FilePath;
        PresentationGalleryList.SelectedItem = presentationFile;
        UpdatePresentationState();
        e.Handled = true;
        StartSelectedPresentation();
    }

    /// <summary>
    /// Launches the modal standalone presentation window for the selected deck. The window receives
    /// the render task itself, which may still be running, so it can show progress while PowerPoint
    /// exports the slides. The class name is resolved now, and the provider is also passed on for
    /// later lookups.
    /// </summary>
    private void StartSelectedPresentation()
    {
        if (!TryGetUploadedPresentation(out var fullPath))
        {
            return;
        }

        try
        {
            // Returns a cached result at once when a current cache exists; otherwise it starts or
            // joins a background render.
            var preparationTask = GetOrCreateRenderPreparationTask(fullPath);
            var presentationWindow = new PowerPointStandalonePresentationWindow(
                preparationTask,
                Path.GetFileName(fullPath),
                startOnPresentationDisplay: false,
                openCompanionDisplay: true,
                isCompanionDisplay: false,
                randomPickerClassOptions,
                GetPreferredClassName(),
                preferredClassNameProvider)
            {
                Owner = this
            };

            // ShowDialog blocks this window until the presentation window closes; render failures
            // inside the awaited task surface there, not in this catch.
            presentationWindow.ShowDialog();
        }
        catch (Exception ex)
        {
            AppMessageBox.Show(
                "CyreDor could not prepare this standalone presentation. " + ex.Message,
                "Presentation Unavailable",
                MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Sets the Copy cursor only when the drag holds at least one existing file with an allowed
    /// extension; otherwise the drop is refused.
    /// </summary>
    private void OnPresentationDragOver(object sender, DragEventArgs e)
    {
        e.Effects = TryGetDroppedPowerPointPaths(e, out _)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// Each valid dropped file is uploaded in turn. Every upload rebuilds the gallery and selects
    /// its own copy, so the last file in the drop ends up selected. Invalid files were filtered out
    /// earlier and produce no message.
    /// </summary>
    private void OnPresentationDrop(object sender, DragEventArgs e)
    {
        e.Handled = true;

        if (!TryGetDroppedPowerPointPaths(e, out var filePaths))
        {
            return;
        }

        foreach (var filePath in filePaths)
        {
            UploadPresentation(filePath);
        }
    }

    /// <summary>
    /// Dragging the borderless window works from any non-interactive area. Presses on buttons, text
    /// boxes, lists, list items or scrollbars keep their normal behavior.
    /// </summary>
    private void OnWindowDragMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState != MouseButtonState.Pressed || IsInteractiveDragSource(e.OriginalSource))
        {
            return;
        }

        DragMove();
    }

    /// <summary>
    /// Walks from the hit element up through its visual parents. A match on any ancestor counts, so
    /// clicking the text inside a button is treated as the button.
    /// </summary>
    private static bool IsInteractiveDragSource(object source)
    {
        for (DependencyObject? current = source as DependencyObject;
             current is not null;
             current = VisualTreeHelper.GetParent(current))
        {
            if (current is ButtonBase or TextBoxBase or ListBox or ListBoxItem or ScrollBar)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Narrower than IsInteractiveDragSource: list items are not excluded, because the double-click
    /// handler must react to them, but buttons and scrollbars inside a row are.
    /// </summary>
    private static bool IsPresentationGalleryActionSource(object source)
    {
        for (DependencyObject? current = source as DependencyObject;
             current is not null;
             current = VisualTreeHelper.GetParent(current))
        {
            if (current is ButtonBase or ScrollBar)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the nearest visual ancestor of type T, including source itself, or null when none is
    /// found or source is null.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? source) where T : DependencyObject
    {
        for (var current = source; current is not null; current = VisualTreeHelper.GetParent(current))
        {
            if (current is T match)
            {
                return match;
            }
        }

        return null;
    }

    /// <summary>
    /// Copies a deck into PresentationDirectory, leaving the original where it was, and selects the
    /// copy. The stored name is "yyyyMMdd-HHmmss-" plus a sanitized original name;
    /// ToDisplayFileName later strips that prefix.
    /// </summary>
    private void UploadPresentation(string sourceFilePath)
    {
        if (!IsPowerPointFile(sourceFilePath))
        {
            AppMessageBox.Show(
                "Please select a valid PowerPoint file: .ppt, .pptx, .pps, or .ppsx.",
                "Invalid PowerPoint File",
                MessageBoxImage.Warning);
            return;
        }

        try
        {
            Directory.CreateDirectory(PresentationDirectory);

            var originalFileName = Path.GetFileName(sourceFilePath);
            // Uses local time with one-second resolution. Two uploads of the same file name within
            // the same second map to the same stored name, and overwrite: true lets the later copy
            // replace the earlier one.
            var storedFileName = $"{DateTime.Now:yyyyMMdd-HHmmss}-{ToSafeFileName(originalFileName)}";
            var destinationPath = Path.Combine(PresentationDirectory, storedFileName);

            File.Copy(sourceFilePath, destinationPath, overwrite: true);
            uploadedPresentationPath = destinationPath;
            RefreshPresentationGallery(destinationPath);
        }
        catch (Exception ex)
        {
            AppMessageBox.Show(
                "CyreDor could not upload this PowerPoint file. " + ex.Message,
                "PowerPoint Upload Failed",
                MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Reports whether the current selection still exists on disk. Because File.Exists is false for
    /// an empty path, a null selection also ends here. On failure it tells the user and refreshes
    /// the button state, so callers only need to return.
    /// </summary>
    private bool TryGetUploadedPresentation(out string presentationPath)
    {
        presentationPath = uploadedPresentationPath ?? string.Empty;

        if (File.Exists(presentationPath))
        {
            return true;
        }

        AppMessageBox.Show(
            "Please upload or select a PowerPoint file first.",
            "No PowerPoint Selected",
            MessageBoxImage.Information);
        UpdatePresentationState();
        return false;
    }

    /// <summary>
    /// Besides reading the path, this makes the clicked item the current selection as a side
    /// effect, so the gallery highlight follows the Open action.
    /// </summary>
    private bool TryGetPresentationPathFromSender(object sender, out string presentationPath)
    {
        presentationPath = string.Empty;

        if (sender is not FrameworkElement { DataContext: PresentationFileItem presentationFile } ||
            !File.Exists(presentationFile.FilePath))
        {
            return false;
        }

        uploadedPresentationPath = presentationFile.FilePath;
        PresentationGalleryList.SelectedItem = presentationFile;
        UpdatePresentationState();
        presentationPath = presentationFile.FilePath;
        return true;
    }

    /// <summary>
    /// Recomputes the status line, the Start button's enabled state and the details panel. The
    /// file's existence is checked each time, so a file removed outside the app disables Start on
    /// the next call.
    /// </summary>
    private void UpdatePresentationState()
    {
        var hasSelectedFile = !string.IsNullOrWhiteSpace(uploadedPresentationPath) &&
                              File.Exists(uploadedPresentationPath);
        var fileName = hasSelectedFile
            ? ToDisplayFileName(Path.GetFileName(uploadedPresentationPath!) ?? uploadedPresentationPath!)
            : string.Empty;

        SelectedPresentationText.Text = hasSelectedFile
            ? "Selected: " + fileName
            : "No PowerPoint selected yet.";
        StartPresentationButton.IsEnabled = hasSelectedFile && !isPreparingPresentation;
        UpdateSelectedPresentationDetails(PresentationGalleryList.SelectedItem as PresentationFileItem);
    }

    /// <summary>
    /// A cleared selection, for example while ItemsSource is replaced, leaves
    /// uploadedPresentationPath unchanged but still loads a null preview, which clears the preview
    /// area.
    /// </summary>
    private void OnPresentationSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        PresentationFileItem? selectedItem = null;

        if (PresentationGalleryList.SelectedItem is PresentationFileItem presentationFile)
        {
            selectedItem = presentationFile;
            uploadedPresentationPath = presentationFile.FilePath;
        }

        UpdatePresentationState();
        // The preview runs without being awaited; its version check keeps a slower, older load
        // from overwriting a newer one.
        _ = LoadSelectedPresentationPreviewAsync(selectedItem);
    }

    /// <summary>
    /// Reloads the file list from disk and chooses a selection. The order is the given path, then
    /// the existing selection, then the first file in the list, which is the most recently
    /// modified. Setting SelectedItem can raise SelectionChanged, which also starts a preview load;
    /// the version counter keeps only the newest one.
    /// </summary>
    private void RefreshPresentationGallery(string? preferredPath = null)
    {
        var presentationFiles = GetPresentationFiles().ToList();
        PresentationGalleryList.ItemsSource = presentationFiles;

        var fileCount = presentationFiles.Count;
        // Pluralizes the count, for example "1 PowerPoint file saved" but "3 PowerPoint files
        // saved".
        PresentationGalleryCountText.Text = $"{fileCount} PowerPoint file{(fileCount == 1 ? string.Empty : "s")} saved";
        EmptyGalleryText.Visibility = fileCount == 0 ? Visibility.Visible : Visibility.Collapsed;
        PresentationGalleryList.Visibility = fileCount == 0 ? Visibility.Collapsed : Visibility.Visible;

        var pathToSelect = preferredPath ?? uploadedPresentationPath;
        var selection = !string.IsNullOrWhiteSpace(pathToSelect)
            ? presentationFiles.FirstOrDefault(file =>
                string.Equals(file.FilePath, pathToSelect, StringComparison.OrdinalIgnoreCase))
            : null;
        selection ??= presentationFiles.FirstOrDefault();

        PresentationGalleryList.SelectedItem = selection;
        uploadedPresentationPath = selection?.FilePath;
        UpdatePresentationState();
        if (selection is null)
        {
            ClearSelectedPresentationPreview();
        }
        else
        {
            _ = LoadSelectedPresentationPreviewAsync(selection);
        }
    }

    /// <summary>
    /// Lists only the top level of PresentationDirectory, so the RenderedCache subfolder and its
    /// PNGs never appear. The sequence is lazy and sorted newest first by last write time.
    /// </summary>
    private static IEnumerable<PresentationFileItem> GetPresentationFiles()
    {
        if (!Directory.Exists(PresentationDirectory))
        {
            return Enumerable.Empty<PresentationFileItem>();
        }

        return Directory.EnumerateFiles(PresentationDirectory)
            .Where(filePath => AllowedExtensions.Contains(Path.GetExtension(filePath)) && File.Exists(filePath))
            .Select(filePath =>
            {
                var info = new FileInfo(filePath);
                return new PresentationFileItem(
                    info.FullName,
                    ToDisplayFileName(info.Name),
                    $"{info.LastWriteTime:MMM d, yyyy h:mm tt} • {FormatFileSize(info.Length)}",
                    info.LastWriteTime);
            })
            .OrderByDescending(file => file.LastModified);
    }

    /// <summary>
    /// Fills the details panel from the item, or blanks every field when there is no item or its
    /// file is gone. The location falls back to PresentationDirectory if the path has no directory
    /// part.
    /// </summary>
    private void UpdateSelectedPresentationDetails(PresentationFileItem? fileItem)
    {
        if (fileItem is null || !File.Exists(fileItem.FilePath))
        {
            PreviewFileNameText.Text = "No file selected";
            PreviewModifiedText.Text = string.Empty;
            PreviewSizeText.Text = string.Empty;
            PreviewTypeText.Text = string.Empty;
            PreviewLocationText.Text = string.Empty;
            return;
        }

        PreviewFileNameText.Text = fileItem.DisplayName;
        PreviewModifiedText.Text = fileItem.ModifiedText;
        PreviewSizeText.Text = fileItem.SizeText;
        PreviewTypeText.Text = fileItem.TypeText;
        PreviewLocationText.Text = Path.GetDirectoryName(fileItem.FilePath) ?? PresentationDirectory;
    }

    /// <summary>
    /// Incrementing the version here makes any preview still awaiting its render drop its result
    /// instead of refilling the cleared panel.
    /// </summary>
    private void ClearSelectedPresentationPreview()
    {
        previewRequestVersion++;
        SelectedPresentationPreviewImage.Source = null;
        PresentationPreviewStatusText.Text = "Select a PowerPoint file";
        PresentationPreviewStatusText.Visibility = Visibility.Visible;
        PreviewSlideCountText.Text = string.Empty;
        UpdateSelectedPresentationDetails(null);
    }

    /// <summary>
    /// Shows the first exported slide as the gallery preview, rendering the deck if no current
    /// cache exists. Example: selecting deck A takes version 1 and then selecting deck B takes
    /// version 2; when A's render finishes, 1 differs from 2, so A's image is discarded.
    /// </summary>
    private async Task LoadSelectedPresentationPreviewAsync(PresentationFileItem? fileItem)
    {
        var requestVersion = ++previewRequestVersion;

        if (fileItem is null || !File.Exists(fileItem.FilePath))
        {
            ClearSelectedPresentationPreview();
            return;
        }

        UpdateSelectedPresentationDetails(fileItem);
        SelectedPresentationPreviewImage.Source = null;
        PresentationPreviewStatusText.Text = "Preparing preview...";
        PresentationPreviewStatusText.Visibility = Visibility.Visible;
        PreviewSlideCountText.Text = "Preparing...";

        try
        {
            // A missing file between the existence check and this call makes the stamp lookup
            // throw, which lands in the catch below.
            var slides = await GetOrCreateRenderPreparationTask(fileItem.FilePath);
            // Both checks are needed: the version catches newer requests, and the selection check
            // catches a selection change that did not start a new load.
            if (requestVersion != previewRequestVersion || !IsSelectedPresentation(fileItem))
            {
                return;
            }

            PreviewSlideCountText.Text = $"{slides.Count} slide{(slides.Count == 1 ? string.Empty : "s")}";
            var firstSlide = slides.FirstOrDefault();

            // A deck with zero slides, or a cache image deleted from disk, shows a text status
            // instead of an image.
            if (firstSlide is null || !File.Exists(firstSlide.ImagePath))
            {
                PresentationPreviewStatusText.Text = "Preview unavailable";
                return;
            }

            SelectedPresentationPreviewImage.Source = LoadPreviewImage(firstSlide.ImagePath);
            PresentationPreviewStatusText.Visibility = Visibility.Collapsed;
        }
        catch
        {
            if (requestVersion != previewRequestVersion || !IsSelectedPresentation(fileItem))
            {
                return;
            }

            PreviewSlideCountText.Text = "Unavailable";
            PresentationPreviewStatusText.Text = "Preview unavailable";
            PresentationPreviewStatusText.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Compares paths case-insensitively, matching how paths are compared elsewhere in this window.
    /// </summary>
    private bool IsSelectedPresentation(PresentationFileItem fileItem)
    {
        return PresentationGalleryList.SelectedItem is PresentationFileItem selectedItem &&
               string.Equals(selectedItem.FilePath, fileItem.FilePath, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// CacheOption.OnLoad decodes the whole image during EndInit so the PNG file is not kept open,
    /// and Freeze makes the bitmap read-only and usable from any thread.
    /// </summary>
    private static BitmapImage LoadPreviewImage(string imagePath)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.UriSource = new Uri(imagePath, UriKind.Absolute);
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Switches the busy overlay and Start button label together, then recomputes whether Start is
    /// enabled, which stays disabled while busy.
    /// </summary>
    private void SetPresentationBusy(bool isBusy)
    {
        isPreparingPresentation = isBusy;
        SetStartPresentationButtonText(isBusy ? "Preparing..." : "Start Presentation");
        PresentationLoadingOverlay.Visibility = isBusy ? Visibility.Visible : Visibility.Collapsed;
        UpdatePresentationState();
    }

    private void SetStartPresentationButtonText(string text)
    {
        // Replaces the button content with a fresh styled TextBlock each time rather than a plain
        // string, so the bold white text style is applied.
        StartPresentationButton.Content = new TextBlock
        {
            Text = text,
            FontWeight = FontWeights.Black,
            Foreground = Brushes.White
        };
    }

    /// <summary>
    /// A non-blank value from the live provider wins; otherwise the class name given at
    /// construction is used, which may be null.
    /// </summary>
    private string? GetPreferredClassName()
    {
        var currentClassName = preferredClassNameProvider?.Invoke();
        return !string.IsNullOrWhiteSpace(currentClassName) ? currentClassName : preferredClassName;
    }

    /// <summary>
    /// Tries the shell "show" verb first and falls back to running powerpnt.exe with the /S switch.
    /// Returns false only if both launches throw.
    /// </summary>
    private static bool TryStartNativePowerPointSlideShow(string presentationPath)
    {
        return TryStartPowerPointShowVerb(presentationPath) ||
               TryStartPowerPointShowProcess(presentationPath);
    }

    /// <summary>
    /// Asks the shell to run the file's "show" verb. A missing verb or handler throws and is
    /// reported as false.
    /// </summary>
    private static bool TryStartPowerPointShowVerb(string presentationPath)
    {
        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = presentationPath,
                Verb = "show",
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(presentationPath) ?? string.Empty
            };

            Process.Start(startInfo);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Starts the PowerPoint executable by name with the slideshow switch, quoting the path so
    /// spaces survive. It depends on the shell finding powerpnt.exe and returns false if the start
    /// throws.
    /// </summary>
    private static bool TryStartPowerPointShowProcess(string presentationPath)
    {
        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = "powerpnt.exe",
                Arguments = $"/S \"{presentationPath}\"",
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(presentationPath) ?? string.Empty
            };

            Process.Start(startInfo);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Runs the work on a new single-threaded-apartment thread, because PowerPoint's COM automation
    /// expects STA, and exposes the result as a Task. RunContinuationsAsynchronously keeps awaiting
    /// code from running on this export thread. The thread is marked background so it does not keep
    /// the process alive at exit.
    /// </summary>
    private static Task<T> RunOnStaThreadAsync<T>(Func<T> action)
    {
        var completionSource = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);

        var thread = new Thread(() =>
        {
            try
            {
                completionSource.SetResult(action());
            }
            catch (Exception ex)
            {
                completionSource.SetException(ex);
            }
        })
        {
            IsBackground = true,
            Name = "CyreDor PowerPoint Export"
        };

        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();

        return completionSource.Task;
    }

    /// <summary>
    /// Starts or joins a render for an existing file and discards the task, so the deck can be
    /// warming in the background. Blank or missing paths do nothing.
    /// </summary>
    private void QueuePresentationPreparation(string presentationPath)
    {
        if (string.IsNullOrWhiteSpace(presentationPath) || !File.Exists(presentationPath))
        {
            return;
        }

        _ = GetOrCreateRenderPreparationTask(presentationPath);
    }

    /// <summary>
    /// Returns a task for the deck's slides. A current on-disk cache is returned as a completed
    /// task without taking the lock. Otherwise one render task per cache folder is shared, so a
    /// preview and a Start click on the same deck use a single PowerPoint export.
    /// </summary>
    private Task<IReadOnlyList<PowerPointSlideContent>> GetOrCreateRenderPreparationTask(string presentationPath)
    {
        var exportDirectory = GetRenderCacheDirectory(presentationPath);
        if (TryLoadRenderedSlideCache(presentationPath, exportDirectory, out var cachedSlides))
        {
            return Task.FromResult(cachedSlides);
        }

        lock (renderPreparationLock)
        {
            if (renderPreparationTasks.TryGetValue(exportDirectory, out var existingTask))
            {
                return existingTask;
            }

            var renderTask = RunOnStaThreadAsync(() => RenderSlidesForPresentation(presentationPath));
            renderPreparationTasks[exportDirectory] = renderTask;

            // A failed render is dropped from the dictionary so the next request can retry.
            // Reading task.Exception marks the exception as observed, so it is not reported as
            // unobserved. Successful tasks stay cached.
            _ = renderTask.ContinueWith(task =>
            {
                if (task.IsFaulted)
                {
                    _ = task.Exception;
                    lock (renderPreparationLock)
                    {
                        renderPreparationTasks.Remove(exportDirectory);
                    }
                }
            }, TaskScheduler.Default);

            return renderTask;
        }
    }

    /// <summary>
    /// Runs on the STA export thread. It rebuilds the cache from scratch, opens the deck read-only
    /// in a minimized PowerPoint, exports PNGs, writes the stamp, and attaches notes and videos.
    /// The finally block always closes the deck, quits PowerPoint and releases both COM references,
    /// whether export succeeded or threw.
    /// </summary>
    private static IReadOnlyList<PowerPointSlideContent> RenderSlidesForPresentation(string presentationPath)
    {
        var exportDirectory = GetRenderCacheDirectory(presentationPath);
        // Checked again here because another request may have filled the cache after this task was
        // queued.
        if (TryLoadRenderedSlideCache(presentationPath, exportDirectory, out var cachedSlides))
        {
            return cachedSlides;
        }

        // Looks up PowerPoint's COM registration; a null result means PowerPoint is not installed
        // or not registered, and the render fails with a readable message.
        var powerPointType = Type.GetTypeFromProgID("PowerPoint.Application");
        if (powerPointType is null)
        {
            throw new InvalidOperationException("Microsoft PowerPoint is required once to convert the deck into standalone CyreDor slides.");
        }

        // Clears any partial output from an earlier failed run. Because the stamp file is gone
        // after this, an interrupted export is never treated as current.
        ResetRenderCacheDirectory(exportDirectory);

        object? powerPoint = null;
        object? presentation = null;

        try
        {
            powerPoint = Activator.CreateInstance(powerPointType)
                         ?? throw new InvalidOperationException("Microsoft PowerPoint could not be started.");

            presentation = OpenPresentationForExport(powerPoint, presentationPath);
            var slideImages = ExportPresentationAsImages(presentation, exportDirectory);
            // The stamp is written only after every image exists, so IsRenderCacheCurrent stays
            // false for incomplete exports.
            SaveRenderCacheStamp(presentationPath, exportDirectory);
            return BuildSlideContent(presentationPath, exportDirectory, slideImages);
        }
        finally
        {
            try
            {
                dynamic? openPresentation = presentation;
                openPresentation?.Close();
            }
            catch
            {
                // Best effort cleanup only.
            }

            try
            {
                dynamic? application = powerPoint;
                application?.Quit();
            }
            catch
            {
                // Best effort cleanup only.
            }

            ReleaseComObject(presentation);
            ReleaseComObject(powerPoint);
        }
    }

    /// <summary>
    /// Succeeds only when the folder exists, its stamp matches the deck's current stamp, and it
    /// contains at least one PNG. In that case the slide list is rebuilt from disk, and notes and
    /// videos are read again from the package.
    /// </summary>
    private static bool TryLoadRenderedSlideCache(
        string presentationPath,
        string exportDirectory,
        out IReadOnlyList<PowerPointSlideContent> slides)
    {
        slides = Array.Empty<PowerPointSlideContent>();

        if (!Directory.Exists(exportDirectory) || !IsRenderCacheCurrent(presentationPath, exportDirectory))
        {
            return false;
        }

        var slideImages = GetExportedSlideImages(exportDirectory).ToList();
        if (slideImages.Count == 0)
        {
            return false;
        }

        slides = BuildSlideContent(presentationPath, exportDirectory, slideImages);
        return slides.Count > 0;
    }

    /// <summary>
    /// Pairs each image, in order, with the slide number index + 1 and attaches the videos and
    /// notes keyed by that number. Slides with no entry get an empty video array and empty notes.
    /// For example, the third image receives the data found under slide 3.
    /// </summary>
    private static IReadOnlyList<PowerPointSlideContent> BuildSlideContent(
        string presentationPath,
        string exportDirectory,
        IReadOnlyList<string> slideImagePaths)
    {
        var videosBySlide = ExtractSlideVideos(presentationPath, exportDirectory);
        var notesBySlide = ExtractSlideNotes(presentationPath);

        return slideImagePaths
            .Select((imagePath, index) =>
            {
                var slideNumber = index + 1;
                var videos = videosBySlide.TryGetValue(slideNumber, out var slideVideos)
                    ? slideVideos
                    : Array.Empty<PowerPointSlideVideo>();
                var notes = notesBySlide.TryGetValue(slideNumber, out var slideNotes)
                    ? slideNotes
                    : string.Empty;
                return new PowerPointSlideContent(imagePath, videos, notes);
            })
            .ToList();
    }

    /// <summary>
    /// Builds "RenderedCache/&lt;sanitized name&gt;-&lt;first 12 hex chars of SHA-256(stamp)&gt;"
    /// under PresentationDirectory. Any change to the file's size or write time yields a new folder
    /// name; older folders are left on disk.
    /// </summary>
    private static string GetRenderCacheDirectory(string presentationPath)
    {
        var safeFileName = Path.GetFileNameWithoutExtension(ToSafeFileName(Path.GetFileName(presentationPath)));
        var stamp = GetRenderCacheStamp(presentationPath);
        var hash = GetStableHash(stamp);

        return Path.Combine(
            PresentationDirectory,
            "RenderedCache",
            safeFileName + "-" + hash[..12]);
    }

    /// <summary>
    /// The stamp is compared ordinally, so only a byte-exact match counts as current.
    /// </summary>
    private static bool IsRenderCacheCurrent(string presentationPath, string exportDirectory)
    {
        var stampPath = Path.Combine(exportDirectory, RenderCacheStampFileName);
        return File.Exists(stampPath) &&
            string.Equals(File.ReadAllText(stampPath), GetRenderCacheStamp(presentationPath), StringComparison.Ordinal);
    }

    private static void SaveRenderCacheStamp(string presentationPath, string exportDirectory)
    {
        File.WriteAllText(Path.Combine(exportDirectory, RenderCacheStampFileName), GetRenderCacheStamp(presentationPath));
    }

    /// <summary>
    /// Joins the full path, byte length and UTC write-time ticks with "|". Values are formatted
    /// with the invariant culture so the stamp does not change with regional settings. It reads
    /// FileInfo.Length, which throws if the file no longer exists.
    /// </summary>
    private static string GetRenderCacheStamp(string presentationPath)
    {
        var fileInfo = new FileInfo(presentationPath);
        return string.Join(
            "|",
            fileInfo.FullName,
            fileInfo.Length.ToString(CultureInfo.InvariantCulture),
            fileInfo.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Deletes and recreates the cache folder. Before deleting it, the full path must start with
    /// PresentationDirectory, so a recursive delete cannot reach outside the app's folder.
    /// </summary>
    private static void ResetRenderCacheDirectory(string exportDirectory)
    {
        if (Directory.Exists(exportDirectory))
        {
            var cacheRoot = Path.GetFullPath(PresentationDirectory);
            var fullExportDirectory = Path.GetFullPath(exportDirectory);
            if (!fullExportDirectory.StartsWith(cacheRoot, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("CyreDor refused to reset an invalid presentation cache location.");
            }

            Directory.Delete(fullExportDirectory, recursive: true);
        }

        Directory.CreateDirectory(exportDirectory);
    }

    /// <summary>
    /// Forgets any shared render task and deletes the deck's cache folder. Returns early if the
    /// deck file is missing, because the folder name cannot be computed without its stamp. It uses
    /// the same prefix check as ResetRenderCacheDirectory before deleting recursively.
    /// </summary>
    private void DeleteRenderCacheForPresentation(string presentationPath)
    {
        if (!File.Exists(presentationPath))
        {
            return;
        }

        var exportDirectory = GetRenderCacheDirectory(presentationPath);
        lock (renderPreparationLock)
        {
            renderPreparationTasks.Remove(exportDirectory);
        }

        if (!Directory.Exists(exportDirectory))
        {
            return;
        }

        var cacheRoot = Path.GetFullPath(PresentationDirectory);
        var fullExportDirectory = Path.GetFullPath(exportDirectory);
        if (!fullExportDirectory.StartsWith(cacheRoot, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("CyreDor refused to delete an invalid presentation cache location.");
        }

        Directory.Delete(fullExportDirectory, recursive: true);
    }

    /// <summary>
    /// Opens the deck read-only, as an existing file rather than untitled, and first without a
    /// window. If that throws, it opens again with a window and minimizes PowerPoint before and
    /// after, so the window stays out of sight.
    /// </summary>
    private static object OpenPresentationForExport(object powerPoint, string presentationPath)
    {
        ConfigurePowerPointApplication(powerPoint);

        dynamic presentations = GetPresentationsCollection(powerPoint);

        // Open without making PowerPoint visible. The materialized CyreDor window
        // is the only visible presentation surface.
        try
        {
            return presentations.Open(presentationPath, PowerPointTrue, PowerPointFalse, PowerPointFalse);
        }
        catch
        {
            MinimizePowerPointWindow(powerPoint);
            var presentation = presentations.Open(presentationPath, PowerPointTrue, PowerPointFalse, PowerPointTrue);
            MinimizePowerPointWindow(powerPoint);
            return presentation;
        }
    }

    /// <summary>
    /// Exports every slide in one Export call, sized from the slide proportions. It falls back to
    /// exporting slides one by one when that call throws or produces fewer PNGs than there are
    /// slides. A deck with no slides returns an empty list without exporting.
    /// </summary>
    private static IReadOnlyList<string> ExportPresentationAsImages(object presentation, string exportDirectory)
    {
        dynamic deck = presentation;
        var slideCount = (int)deck.Slides.Count;
        if (slideCount <= 0)
        {
            return Array.Empty<string>();
        }

        var (exportWidth, exportHeight) = GetPresentationExportSize(presentation);

        try
        {
            deck.Export(exportDirectory, "PNG", exportWidth, exportHeight);
        }
        catch
        {
            return ExportSlidesIndividually(deck, exportDirectory, slideCount, exportWidth, exportHeight);
        }

        // Take(slideCount) ignores any PNGs beyond the slide count, such as leftovers with
        // unexpected names.
        var exportedPaths = GetExportedSlideImages(exportDirectory).Take(slideCount).ToList();
        return exportedPaths.Count < slideCount
            ? ExportSlidesIndividually(deck, exportDirectory, slideCount, exportWidth, exportHeight)
            : exportedPaths;
    }

    /// <summary>
    /// Exports slides one at a time as slide-001.png, slide-002.png and so on, using PowerPoint's
    /// 1-based slide indexing. The three-digit padding sorts correctly by name, and
    /// GetSlideFileNumber reads back the same numbers. Each slide's COM reference is released right
    /// after its export, even if that export throws.
    /// </summary>
    private static IReadOnlyList<string> ExportSlidesIndividually(
        object presentation,
        string exportDirectory,
        int slideCount,
        int exportWidth,
        int exportHeight)
    {
        dynamic deck = presentation;
        // Images left by a partial whole-deck export are cleared so only these per-slide files remain.
        ResetRenderCacheDirectory(exportDirectory);
        var exportedPaths = new List<string>(slideCount);

        for (var slideIndex = 1; slideIndex <= slideCount; slideIndex++)
        {
            object? slide = null;
            try
            {
                slide = deck.Slides[slideIndex];
                var outputPath = Path.Combine(exportDirectory, $"slide-{slideIndex:000}.png");
                dynamic currentSlide = slide;
                currentSlide.Export(outputPath, "PNG", exportWidth, exportHeight);
                exportedPaths.Add(outputPath);
            }
            finally
            {
                ReleaseComObject(slide);
            }
        }

        return exportedPaths;
    }

    /// <summary>
    /// Reads the slide size in points, forcing each side to at least 1 to avoid dividing by zero,
    /// and scales so the longer edge is 1920 px.
    /// </summary>
    private static (int Width, int Height) GetPresentationExportSize(object presentation)
    {
        dynamic dynamicPresentation = presentation;
        var slideWidth = (double)dynamicPresentation.PageSetup.SlideWidth;
        var slideHeight = (double)dynamicPresentation.PageSetup.SlideHeight;
        slideWidth = Math.Max(1d, slideWidth);
        slideHeight = Math.Max(1d, slideHeight);

        var aspectRatio = slideWidth / slideHeight;

        // Render the longer slide edge at 1920 px and derive the other edge
        // from the presentation's aspect ratio.
        const int targetWidth = 1920;

        // Example: 960x540 points gives a ratio of about 1.778, so the height is round(1920 /
        // 1.778) = 1080, giving 1920x1080. A portrait 540x960 gives ratio 0.5625 and width
        // round(1920 × 0.5625) = 1080, giving 1080x1920.
        if (aspectRatio >= 1)
        {
            var landscapeHeight = Math.Max(1, (int)Math.Round(targetWidth / aspectRatio));
            return (targetWidth, landscapeHeight);
        }

        var portraitWidth = Math.Max(1, (int)Math.Round(targetWidth * aspectRatio));
        return (portraitWidth, targetWidth);
    }

    /// <summary>
    /// Orders PNGs by the number in their file name, then by name to break ties. "Slide10.png"
    /// therefore comes after "Slide9.png", which a plain text sort would not give.
    /// </summary>
    private static IEnumerable<string> GetExportedSlideImages(string exportDirectory)
    {
        return Directory
            .EnumerateFiles(exportDirectory, "*.png")
            .OrderBy(GetSlideFileNumber)
            .ThenBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Concatenates every digit in the base name and parses the result. "slide-003" gives 3, and
    /// "Slide12" gives 12. Names with no digits, or digit runs too long for an int, sort last
    /// through int.MaxValue.
    /// </summary>
    private static int GetSlideFileNumber(string filePath)
    {
        var digits = new string(Path
            .GetFileNameWithoutExtension(filePath)
            .Where(char.IsDigit)
            .ToArray());

        return int.TryParse(digits, out var slideNumber) ? slideNumber : int.MaxValue;
    }

    /// <summary>
    /// Reads embedded or linked video pictures from each slide part of a .pptx/.ppsx zip and
    /// extracts the media files into the cache folder. Older binary formats get an empty map. Any
    /// package or XML error also yields an empty map, so slides still render without videos.
    /// </summary>
    private static Dictionary<int, IReadOnlyList<PowerPointSlideVideo>> ExtractSlideVideos(
        string presentationPath,
        string exportDirectory)
    {
        var extension = Path.GetExtension(presentationPath);
        if (!string.Equals(extension, ".pptx", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(extension, ".ppsx", StringComparison.OrdinalIgnoreCase))
        {
            return new Dictionary<int, IReadOnlyList<PowerPointSlideVideo>>();
        }

        try
        {
            using var archive = ZipFile.OpenRead(presentationPath);
            var (slideWidth, slideHeight) = GetPackageSlideSize(archive);
            // Shared across slides so that media reused on several slides is extracted once and
            // every slide points at the same file.
            var extractedMediaPaths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var videos = new Dictionary<int, IReadOnlyList<PowerPointSlideVideo>>();

            // Matches part names such as "ppt/slides/slide3.xml"; relationship parts live under
            // "_rels" and have a different prefix, so they are excluded.
            foreach (var slideEntry in archive.Entries
                         .Where(entry =>
                             entry.FullName.StartsWith("ppt/slides/slide", StringComparison.OrdinalIgnoreCase) &&
                             entry.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                         .OrderBy(entry => GetPackageSlideNumber(entry.FullName)))
            {
                var slideNumber = GetPackageSlideNumber(slideEntry.FullName);
                if (slideNumber <= 0)
                {
                    continue;
                }

                var slideVideos = ExtractVideosFromSlide(
                    archive,
                    slideEntry,
                    exportDirectory,
                    slideWidth,
                    slideHeight,
                    extractedMediaPaths);

                if (slideVideos.Count > 0)
                {
                    videos[slideNumber] = slideVideos;
                }
            }

            return videos;
        }
        catch
        {
            // Video extraction is an enhancement. If a video cannot be extracted,
            // keep the exported slide images without videos.
            return new Dictionary<int, IReadOnlyList<PowerPointSlideVideo>>();
        }
    }

    /// <summary>
    /// Collects speaker notes per slide number from a .pptx/.ppsx package by following each slide's
    /// relationship to its notes part. Slides without notes, or with only whitespace, are left out.
    /// Any error returns an empty map.
    /// </summary>
    private static Dictionary<int, string> ExtractSlideNotes(string presentationPath)
    {
        var extension = Path.GetExtension(presentationPath);
        if (!string.Equals(extension, ".pptx", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(extension, ".ppsx", StringComparison.OrdinalIgnoreCase))
        {
            return new Dictionary<int, string>();
        }

        try
        {
            using var archive = ZipFile.OpenRead(presentationPath);
            var notes = new Dictionary<int, string>();

            foreach (var slideEntry in archive.Entries
                         .Where(entry =>
                             entry.FullName.StartsWith("ppt/slides/slide", StringComparison.OrdinalIgnoreCase) &&
                             entry.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                         .OrderBy(entry => GetPackageSlideNumber(entry.FullName)))
            {
                var slideNumber = GetPackageSlideNumber(slideEntry.FullName);
                if (slideNumber <= 0)
                {
                    continue;
                }

                var notesSlideName = GetNotesSlideEntryName(archive, slideEntry.FullName);
                if (string.IsNullOrWhiteSpace(notesSlideName))
                {
                    continue;
                }

                var notesEntry = archive.GetEntry(notesSlideName);
                if (notesEntry is null)
                {
                    continue;
                }

                var noteText = ExtractNotesText(notesEntry);
                if (!string.IsNullOrWhiteSpace(noteText))
                {
                    notes[slideNumber] = noteText;
                }
            }

            return notes;
        }
        catch
        {
            return new Dictionary<int, string>();
        }
    }

    /// <summary>
    /// Finds the first relationship whose target mentions a notes slide and resolves it against the
    /// slide's folder. For example, "../notesSlides/notesSlide2.xml" from "ppt/slides/slide2.xml"
    /// becomes "ppt/notesSlides/notesSlide2.xml". Returns null if there is none.
    /// </summary>
    private static string? GetNotesSlideEntryName(ZipArchive archive, string slideEntryName)
    {
        var relationships = GetSlideRelationships(archive, slideEntryName);
        var target = relationships.Values.FirstOrDefault(value =>
            value.Contains("notesSlides/", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("notesSlide", StringComparison.OrdinalIgnoreCase));

        return string.IsNullOrWhiteSpace(target)
            ? null
            : ResolvePackageTarget(slideEntryName, target);
    }

    /// <summary>
    /// Prefers shapes that contain a placeholder of type "body", which is where the notes text
    /// sits, so slide-number and thumbnail placeholders are skipped. If no such shape exists, all
    /// text bodies are used. Paragraphs are trimmed, blank ones dropped, and the rest joined with
    /// the platform newline.
    /// </summary>
    private static string ExtractNotesText(ZipArchiveEntry notesEntry)
    {
        using var stream = notesEntry.Open();
        var document = XDocument.Load(stream);

        var bodyPlaceholders = document.Descendants()
            .Where(element => element.Name.LocalName == "sp" &&
                              element.Descendants().Any(descendant =>
                                  descendant.Name.LocalName == "ph" &&
                                  string.Equals(
                                      descendant.Attribute("type")?.Value,
                                      "body",
                                      StringComparison.OrdinalIgnoreCase)))
            .ToList();

        var textRoot = bodyPlaceholders.Count > 0
            ? bodyPlaceholders
            : document.Descendants()
                .Where(element => element.Name.LocalName == "txBody")
                .ToList();

        var paragraphs = textRoot
            .SelectMany(ExtractParagraphs)
            .Select(paragraph => paragraph.Trim())
            .Where(paragraph => !string.IsNullOrWhiteSpace(paragraph));

        return string.Join(Environment.NewLine, paragraphs);
    }

    /// <summary>
    /// Each "p" descendant becomes one string made of all its "t" run texts joined without
    /// separators. Elements are matched by local name, so namespace prefixes do not matter.
    /// </summary>
    private static IEnumerable<string> ExtractParagraphs(XElement element)
    {
        return element.Descendants()
            .Where(descendant => descendant.Name.LocalName == "p")
            .Select(paragraph => string.Concat(paragraph.Descendants()
                .Where(descendant => descendant.Name.LocalName == "t")
                .Select(text => text.Value)));
    }

    /// <summary>
    /// Returns one video per picture element that refers, through this slide's relationships, to a
    /// media part that exists in the archive. Its position is given as fractions of the slide size.
    /// A slide with no relationship part gets no videos without its XML being read.
    /// </summary>
    private static IReadOnlyList<PowerPointSlideVideo> ExtractVideosFromSlide(
        ZipArchive archive,
        ZipArchiveEntry slideEntry,
        string exportDirectory,
        long slideWidth,
        long slideHeight,
        Dictionary<string, string> extractedMediaPaths)
    {
        var relationships = GetSlideRelationships(archive, slideEntry.FullName);
        if (relationships.Count == 0)
        {
            return Array.Empty<PowerPointSlideVideo>();
        }

        using var stream = slideEntry.Open();
        var document = XDocument.Load(stream);
        var videos = new List<PowerPointSlideVideo>();

        foreach (var picture in document.Descendants().Where(element => element.Name.LocalName == "pic"))
        {
            var relationshipId = GetVideoRelationshipId(picture);
            if (string.IsNullOrWhiteSpace(relationshipId) ||
                !relationships.TryGetValue(relationshipId, out var target))
            {
                continue;
            }

            var mediaEntryName = ResolvePackageTarget(slideEntry.FullName, target);
            var mediaEntry = archive.GetEntry(mediaEntryName);
            if (mediaEntry is null)
            {
                continue;
            }

            // Reuses an earlier extraction of the same media part, keyed by its resolved entry
            // name.
            if (!extractedMediaPaths.TryGetValue(mediaEntryName, out var videoPath))
            {
                videoPath = ExtractMediaEntry(mediaEntry, exportDirectory);
                extractedMediaPaths[mediaEntryName] = videoPath;
            }

            var bounds = GetVideoBounds(picture, slideWidth, slideHeight);
            videos.Add(new PowerPointSlideVideo(videoPath, bounds.Left, bounds.Top, bounds.Width, bounds.Height));
        }

        return videos;
    }

    /// <summary>
    /// Loads "ppt/slides/_rels/&lt;slide file&gt;.rels" and maps relationship Id to Target,
    /// case-insensitively. Entries missing either attribute are skipped. A missing rels part yields
    /// an empty map.
    /// </summary>
    private static Dictionary<string, string> GetSlideRelationships(ZipArchive archive, string slideEntryName)
    {
        var slideFileName = GetPackageFileName(slideEntryName);
        var relationshipsEntryName = $"ppt/slides/_rels/{slideFileName}.rels";
        var relationshipsEntry = archive.GetEntry(relationshipsEntryName);
        if (relationshipsEntry is null)
        {
            return new Dictionary<string, string>();
        }

        using var stream = relationshipsEntry.Open();
        var document = XDocument.Load(stream);

        return document.Descendants()
            .Where(element => element.Name.LocalName == "Relationship")
            .Select(element => new
            {
                Id = element.Attribute("Id")?.Value,
                Target = element.Attribute("Target")?.Value
            })
            .Where(relationship => !string.IsNullOrWhiteSpace(relationship.Id) &&
                                   !string.IsNullOrWhiteSpace(relationship.Target))
            .ToDictionary(
                relationship => relationship.Id!,
                relationship => relationship.Target!,
                StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Takes the first non-empty "embed" or "link" attribute found on any videoFile or media
    /// element inside the picture. These attributes hold relationship ids such as "rId2", which are
    /// looked up in the slide's relationships.
    /// </summary>
    private static string? GetVideoRelationshipId(XElement picture)
    {
        return picture.Descendants()
            .Where(element =>
                element.Name.LocalName is "videoFile" or "media")
            .SelectMany(element => element.Attributes())
            .Where(attribute => attribute.Name.LocalName is "embed" or "link")
            .Select(attribute => attribute.Value)
            .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
    }

    /// <summary>
    /// Converts the picture's offset and extent from package units into 0..1 fractions of the
    /// slide. Example: x = 1219200 on a 12192000-wide slide gives 0.1. Without a transform it falls
    /// back to a centered box inset 10% on each side and 80% in size.
    /// </summary>
    private static (double Left, double Top, double Width, double Height) GetVideoBounds(
        XElement picture,
        long slideWidth,
        long slideHeight)
    {
        var transform = picture.Descendants().FirstOrDefault(element => element.Name.LocalName == "xfrm");
        var offset = transform?.Elements().FirstOrDefault(element => element.Name.LocalName == "off");
        var extent = transform?.Elements().FirstOrDefault(element => element.Name.LocalName == "ext");

        if (offset is null || extent is null)
        {
            return (0.1, 0.1, 0.8, 0.8);
        }

        var left = ReadLongAttribute(offset, "x");
        var top = ReadLongAttribute(offset, "y");
        var width = ReadLongAttribute(extent, "cx");
        var height = ReadLongAttribute(extent, "cy");

        return (
            ClampRatio(left / (double)slideWidth),
            ClampRatio(top / (double)slideHeight),
            ClampRatio(width / (double)slideWidth),
            ClampRatio(height / (double)slideHeight));
    }

    /// <summary>
    /// Reads the slide size from presentation.xml. When the part, the element or a positive value
    /// is missing, it uses 12192000 x 6858000, the widescreen default, so the bounds ratios never
    /// divide by zero.
    /// </summary>
    private static (long Width, long Height) GetPackageSlideSize(ZipArchive archive)
    {
        var presentationEntry = archive.GetEntry("ppt/presentation.xml");
        if (presentationEntry is null)
        {
            return (12192000, 6858000);
        }

        using var stream = presentationEntry.Open();
        var document = XDocument.Load(stream);
        var slideSize = document.Descendants().FirstOrDefault(element => element.Name.LocalName == "sldSz");
        if (slideSize is null)
        {
            return (12192000, 6858000);
        }

        var width = ReadLongAttribute(slideSize, "cx");
        var height = ReadLongAttribute(slideSize, "cy");
        return (width > 0 ? width : 12192000, height > 0 ? height : 6858000);
    }

    /// <summary>
    /// Invariant integer parse of an attribute; a missing or malformed value reads as 0.
    /// </summary>
    private static long ReadLongAttribute(XElement element, string attributeName)
    {
        return long.TryParse(
            element.Attribute(attributeName)?.Value,
            NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out var value)
            ? value
            : 0;
    }

    /// <summary>
    /// Pins the value to the 0..1 range, so shapes hanging off the slide edge become 0 or 1 instead
    /// of going out of range.
    /// </summary>
    private static double ClampRatio(double value)
    {
        return Math.Max(0, Math.Min(1, value));
    }

    /// <summary>
    /// Copies a media part into "videos" under the cache folder as "&lt;sanitized name&gt;-&lt;8
    /// hex chars of SHA-256(entry name)&gt;&lt;extension&gt;". An existing file whose length equals
    /// the entry's uncompressed length is reused; otherwise File.Create overwrites it.
    /// </summary>
    private static string ExtractMediaEntry(ZipArchiveEntry mediaEntry, string exportDirectory)
    {
        var videoDirectory = Path.Combine(exportDirectory, "videos");
        Directory.CreateDirectory(videoDirectory);

        var extension = Path.GetExtension(mediaEntry.FullName);
        var baseName = Path.GetFileNameWithoutExtension(ToSafeFileName(GetPackageFileName(mediaEntry.FullName)));
        var outputPath = Path.Combine(videoDirectory, $"{baseName}-{GetStableHash(mediaEntry.FullName)[..8]}{extension}");

        if (File.Exists(outputPath))
        {
            var existingLength = new FileInfo(outputPath).Length;
            if (existingLength == mediaEntry.Length)
            {
                return outputPath;
            }
        }

        using var source = mediaEntry.Open();
        using var destination = File.Create(outputPath);
        source.CopyTo(destination);
        return outputPath;
    }

    /// <summary>
    /// Parses the number after "slide" in the part's base name, for example
    /// "ppt/slides/slide12.xml" gives 12. Non-numeric suffixes give 0, which callers skip.
    /// </summary>
    private static int GetPackageSlideNumber(string entryName)
    {
        var fileName = Path.GetFileNameWithoutExtension(GetPackageFileName(entryName));
        return fileName.StartsWith("slide", StringComparison.OrdinalIgnoreCase) &&
               int.TryParse(fileName[5..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)
            ? number
            : 0;
    }

    /// <summary>
    /// Returns the last segment after '/', which is the whole string when there is no slash.
    /// </summary>
    private static string GetPackageFileName(string entryName)
    {
        return entryName.Split('/').LastOrDefault() ?? entryName;
    }

    /// <summary>
    /// Resolves a relationship target the way package paths work. A leading "/" is relative to the
    /// package root; anything else is relative to the source part's folder, with "." dropped and
    /// ".." popping one segment. Example: "ppt/slides/slide1.xml" with "../media/media1.mp4"
    /// becomes "ppt/media/media1.mp4".
    /// </summary>
    private static string ResolvePackageTarget(string sourceEntryName, string target)
    {
        var sourceDirectory = string.Join("/", sourceEntryName.Split('/').SkipLast(1));
        var combined = target.StartsWith("/", StringComparison.Ordinal)
            ? target.TrimStart('/')
            : $"{sourceDirectory}/{target}";

        var stack = new Stack<string>();
        foreach (var part in combined.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (part == ".")
            {
                continue;
            }

            if (part == "..")
            {
                if (stack.Count > 0)
                {
                    stack.Pop();
                }

                continue;
            }

            stack.Push(part);
        }

        // The stack enumerates newest-first, so it is reversed to restore root-to-leaf order.
        return string.Join("/", stack.Reverse());
    }

    /// <summary>
    /// Makes the application visible, then minimized, and assigns PowerPointFalse to DisplayAlerts.
    /// Each step ignores its own failure, so a refused property does not stop the export.
    /// </summary>
    private static void ConfigurePowerPointApplication(object powerPoint)
    {
        dynamic application = powerPoint;

        try
        {
            application.Visible = PowerPointTrue;
        }
        catch
        {
            // Best effort only.
        }

        MinimizePowerPointWindow(powerPoint);

        try
        {
            application.DisplayAlerts = PowerPointFalse;
        }
        catch
        {
            // Best effort only.
        }
    }

    private static void MinimizePowerPointWindow(object powerPoint)
    {
        try
        {
            dynamic application = powerPoint;
            application.WindowState = PowerPointWindowMinimized;
        }
        catch
        {
            // Best effort only. If this COM object cannot expose window state,
            // presentation export can still continue hidden.
        }
    }

    /// <summary>
    /// Wraps a failed Presentations lookup in a message asking the user to close stuck PowerPoint
    /// processes; the original error is kept as the inner exception.
    /// </summary>
    private static object GetPresentationsCollection(object powerPoint)
    {
        try
        {
            dynamic application = powerPoint;
            return application.Presentations;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                "Microsoft PowerPoint started but did not respond. Please close any stuck PowerPoint windows or background POWERPNT.EXE process, then try Start Presentation again.",
                ex);
        }
    }

    /// <summary>
    /// Drops the runtime callable wrapper's references to the COM object so PowerPoint can exit.
    /// Null or non-COM values are skipped, and release errors are swallowed.
    /// </summary>
    private static void ReleaseComObject(object? comObject)
    {
        if (comObject is null)
        {
            return;
        }

        try
        {
            if (Marshal.IsComObject(comObject))
            {
                Marshal.FinalReleaseComObject(comObject);
            }
        }
        catch
        {
            // Best effort cleanup only.
        }
    }

    /// <summary>
    /// Extracts the dropped file paths and keeps only existing files with allowed extensions.
    /// Folders fail the File.Exists test and are ignored. Returns false when nothing usable
    /// remains, which is what refuses the drop in DragOver.
    /// </summary>
    private static bool TryGetDroppedPowerPointPaths(DragEventArgs e, out IReadOnlyList<string> filePaths)
    {
        filePaths = Array.Empty<string>();

        if (!e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            return false;
        }

        var droppedFiles = e.Data.GetData(DataFormats.FileDrop) as string[];
        if (droppedFiles is null || droppedFiles.Length == 0)
        {
            return false;
        }

        var validFiles = droppedFiles.Where(IsPowerPointFile).ToList();
        if (validFiles.Count == 0)
        {
            return false;
        }

        filePaths = validFiles;
        return true;
    }

    private static bool IsPowerPointFile(string filePath)
    {
        return File.Exists(filePath) && AllowedExtensions.Contains(Path.GetExtension(filePath));
    }

    /// <summary>
    /// Strips the upload prefix "yyyyMMdd-HHmmss-", detected by dashes at positions 8 and 15 and at
    /// least one character after position 16. Names without that shape are returned unchanged.
    /// </summary>
    private static string ToDisplayFileName(string storedFileName)
    {
        if (storedFileName.Length > 16 && storedFileName[8] == '-' && storedFileName[15] == '-')
        {
            return storedFileName[16..];
        }

        return storedFileName;
    }

    /// <summary>
    /// Uses 1024-based units with at most one decimal: 500 gives "500 B", 1536 gives "1.5 KB", and
    /// 1048576 gives "1 MB".
    /// </summary>
    private static string FormatFileSize(long byteLength)
    {
        const double kilobyte = 1024;
        const double megabyte = kilobyte * 1024;

        if (byteLength >= megabyte)
        {
            return $"{byteLength / megabyte:0.#} MB";
        }

        if (byteLength >= kilobyte)
        {
            return $"{byteLength / kilobyte:0.#} KB";
        }

        return $"{byteLength} B";
    }

    /// <summary>
    /// Replaces each character the file system forbids with '-' and trims leading and trailing
    /// dashes, dots and spaces. For example, "a:b.pptx" becomes "a-b.pptx" on Windows. A name that
    /// becomes empty falls back to "presentation.pptx".
    /// </summary>
    private static string ToSafeFileName(string fileName)
    {
        var invalidChars = Path.GetInvalidFileNameChars();
        var safeChars = fileName.Select(character => invalidChars.Contains(character) ? '-' : character).ToArray();
        var safeName = new string(safeChars).Trim('-', '.', ' ');

        return string.IsNullOrWhiteSpace(safeName)
            ? "presentation.pptx"
            : safeName;
    }

    /// <summary>
    /// Returns the SHA-256 of the UTF-8 bytes as 64 uppercase hex characters. The same input always
    /// gives the same name fragment, unlike string.GetHashCode, which can vary between process
    /// runs.
    /// </summary>
    private static string GetStableHash(string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        var hash = SHA256.HashData(bytes);
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// Gallery row model bound by the list. Details and LastModified are fixed when the list is
    /// built, while SizeText reads the file's length again on each access and is empty once the
    /// file is gone.
    /// </summary>
    private sealed record PresentationFileItem(string FilePath, string DisplayName, string Details, DateTime LastModified)
    {
        public string ModifiedText => LastModified.ToString("MMM d, yyyy h:mm tt", CultureInfo.CurrentCulture);

        public string SizeText => File.Exists(FilePath) ? FormatFileSize(new FileInfo(FilePath).Length) : string.Empty;

        public string TypeText
        {
            get
            {
                // The extension in capitals, for example "PPTX file", or a generic label when the
                // path has no extension.
                var extension = Path.GetExtension(FilePath).TrimStart('.');
                return string.IsNullOrWhiteSpace(extension)
                    ? "PowerPoint file"
                    : extension.ToUpperInvariant() + " file";
            }
        }
    }
}
