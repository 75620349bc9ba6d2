/*
 * Keeps the report card designer's selection state consistent and moves its layout and PDF
 * template pages between memory and disk. Four option-change handlers rebuild the selected field's
 * token key from the current token option through BuildTokenSelection, each guarded by the
 * isUpdatingTokenSelection flag and a category check. The lock, visibility and design-source
 * handlers raise notifications for derived properties, refresh command availability and, for the
 * lock and visibility handlers, call SaveLayout unless isApplyingLayout is set. Two nested classes
 * hold a layout snapshot and map fields to and from ReportCardDesignerFieldViewModel, and static
 * helpers count PDF pages and render one page to an image file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using Windows.Data.Pdf;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Documents;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Application.Services;
using UI = System.Windows.Controls;

namespace CyreDor.Application.ViewModels
{
    public sealed partial class ReportCardDesignerViewModel : ObservableObject
    {
        /// <summary>
        /// Runs when the attendance month picker changes and writes the rebuilt token key into the
        /// selected field, so the field follows the chosen month.
        /// </summary>
        partial void OnSelectedAttendanceMonthOptionChanged(ReportCardAttendanceMonthOption? value)
        {
            // Every guard must pass: the isUpdatingTokenSelection flag must be off, a field and
            // token option must be selected, the attendance category must be active and the token
            // must be month-scoped. Otherwise the field's token key is left unchanged.
            if (isUpdatingTokenSelection
                || value is null
                || SelectedField is null
                || SelectedTokenOption is null
                || !IsAttendanceTokenCategorySelected
                || !IsMonthScopedAttendanceToken(SelectedTokenOption.Key))
            {
                return;
            }

            // Item1 of BuildTokenSelection's result is used as the token key; the other parts of
            // the tuple are ignored here.
            var tokenKey = BuildTokenSelection(SelectedTokenOption).Item1;
            // Assigns only when the key differs under ordinal comparison, so re-selecting the same
            // month leaves the field untouched.
            if (!string.Equals(SelectedField.TokenKey, tokenKey, StringComparison.Ordinal))
            {
                SelectedField.TokenKey = tokenKey;
            }
        }

        /// <summary>
        /// Same flow as the month handler, but it applies to the grades category and to tokens
        /// scoped by grade subject.
        /// </summary>
        partial void OnSelectedGradeSubjectOptionChanged(ReportCardGradeSubjectOption? value)
        {
            if (isUpdatingTokenSelection
                || value is null
                || SelectedField is null
                || SelectedTokenOption is null
                || !IsGradesTokenCategorySelected
                || !IsGradeSubjectScopedToken(SelectedTokenOption.Key))
            {
                return;
            }

            var tokenKey = BuildTokenSelection(SelectedTokenOption).Item1;
            if (!string.Equals(SelectedField.TokenKey, tokenKey, StringComparison.Ordinal))
            {
                SelectedField.TokenKey = tokenKey;
            }
        }

        /// <summary>
        /// Same flow for the behaviour term picker; it requires the behaviour category and a
        /// behaviour-scoped token.
        /// </summary>
        partial void OnSelectedBehaviourTermOptionChanged(ReportCardBehaviourTermOption? value)
        {
            if (isUpdatingTokenSelection
                || value is null
                || SelectedField is null
                || SelectedTokenOption is null
                || !IsBehaviourTokenCategorySelected
                || !IsBehaviourScopedToken(SelectedTokenOption.Key))
            {
                return;
            }

            var tokenKey = BuildTokenSelection(SelectedTokenOption).Item1;
            if (!string.Equals(SelectedField.TokenKey, tokenKey, StringComparison.Ordinal))
            {
                SelectedField.TokenKey = tokenKey;
            }
        }

        /// <summary>
        /// Uses the same behaviour category and behaviour-scoped token checks as the term handler,
        /// so changing either the term or the core value rebuilds the same field's key.
        /// </summary>
        partial void OnSelectedBehaviourCoreValueOptionChanged(ReportCardBehaviourCoreValueOption? value)
        {
            if (isUpdatingTokenSelection
                || value is null
                || SelectedField is null
                || SelectedTokenOption is null
                || !IsBehaviourTokenCategorySelected
                || !IsBehaviourScopedToken(SelectedTokenOption.Key))
            {
                return;
            }

            var tokenKey = BuildTokenSelection(SelectedTokenOption).Item1;
            if (!string.Equals(SelectedField.TokenKey, tokenKey, StringComparison.Ordinal))
            {
                SelectedField.TokenKey = tokenKey;
            }
        }

        /// <summary>
        /// Locking or unlocking editing changes several derived flags and which commands are
        /// available, so each of them is refreshed here.
        /// </summary>
        partial void OnIsEditingLockedChanged(bool value)
        {
            OnPropertyChanged(nameof(IsEditingEnabled));
            OnPropertyChanged(nameof(IsFieldEditingAvailable));
            OnPropertyChanged(nameof(HasEditableSelectedField));
            OnPropertyChanged(nameof(EditingLockActionLabel));

            // While locked, the colour menu is closed, the selection is cleared and any half-typed
            // clear-fields confirmation is discarded and hidden.
            if (value)
            {
                IsTextColorMenuOpen = false;
                SelectedField = null;
                ClearFieldsConfirmationText = string.Empty;
                IsClearFieldsConfirmationVisible = false;
            }

            // Each command listed below is re-queried for CanExecute, so the bound buttons enable
            // or disable themselves to match the new lock state.
            UploadDesignCommand.NotifyCanExecuteChanged();
            UploadTemplateCommand.NotifyCanExecuteChanged();
            OpenDesignSourceCommand.NotifyCanExecuteChanged();
            OpenDesignSourceOptionCommand.NotifyCanExecuteChanged();
            AddTextFieldCommand.NotifyCanExecuteChanged();
            ClearFieldsCommand.NotifyCanExecuteChanged();
            ConfirmClearFieldsCommand.NotifyCanExecuteChanged();
            RemoveSelectedFieldCommand.NotifyCanExecuteChanged();
            DuplicateSelectedFieldCommand.NotifyCanExecuteChanged();
            IncreaseSelectedFieldFontSizeCommand.NotifyCanExecuteChanged();
            DecreaseSelectedFieldFontSizeCommand.NotifyCanExecuteChanged();
            SelectTextColorCommand.NotifyCanExecuteChanged();

            // isApplyingLayout is set while a stored layout is being applied, so this check keeps
            // the load itself from starting a save.
            if (!isApplyingLayout)
            {
                SaveLayout();
            }
        }

        /// <summary>
        /// Updates the toggle's label and saves the change unless a layout is being applied.
        /// </summary>
        partial void OnIsTemplateDesignVisibleChanged(bool value)
        {
            OnPropertyChanged(nameof(TemplateDesignVisibilityActionLabel));

            if (!isApplyingLayout)
            {
                SaveLayout();
            }
        }

        /// <summary>
        /// Each keystroke in the confirmation box re-evaluates CanConfirmClearFields and the
        /// confirm command's availability.
        /// </summary>
        partial void OnClearFieldsConfirmationTextChanged(string value)
        {
            OnPropertyChanged(nameof(CanConfirmClearFields));
            ConfirmClearFieldsCommand.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// Switching the design source changes which editing features are available.
        /// </summary>
        partial void OnSelectedDesignSourceOptionChanged(string value)
        {
            OnPropertyChanged(nameof(IsTemplateDesignSourceSelected));
            OnPropertyChanged(nameof(IsUploadDesignSourceSelected));
            OnPropertyChanged(nameof(IsFieldEditingAvailable));
            OnPropertyChanged(nameof(HasEditableSelectedField));
            OnPropertyChanged(nameof(DesignSourceActionLabel));

            // When the template source is chosen, the settings panel and colour menu are closed
            // and the selection is dropped. Unlike the lock handler, this one does not call
            // SaveLayout.
            if (IsTemplateDesignSourceSelected)
            {
                IsSettingsPanelOpen = false;
                IsTextColorMenuOpen = false;
                SelectedField = null;
            }

            AddTextFieldCommand.NotifyCanExecuteChanged();
            ClearFieldsCommand.NotifyCanExecuteChanged();
            ConfirmClearFieldsCommand.NotifyCanExecuteChanged();
            RemoveSelectedFieldCommand.NotifyCanExecuteChanged();
            DuplicateSelectedFieldCommand.NotifyCanExecuteChanged();
            IncreaseSelectedFieldFontSizeCommand.NotifyCanExecuteChanged();
            DecreaseSelectedFieldFontSizeCommand.NotifyCanExecuteChanged();
            SelectTextColorCommand.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// Behaviour core-value rows: key, display label and optional sub-key. Two keys share a
        /// label and differ only in the sub-key; MakaKalikasanA has no sub-key.
        /// </summary>
        private static readonly (string Key, string Label, string? SubKey)[] BehaviourCoreValueRows =
        {
            ("MakaDiyosA", "MakaDiyos", "a"),
            ("MakaDiyosB", "MakaDiyos", "b"),
            ("MakataoA", "Makatao", "a"),
            ("MakataoB", "Makatao", "b"),
            ("MakaKalikasanA", "MakaKalikasan", null),
            ("MakabansaA", "Makabansa", "a"),
            ("MakabansaB", "Makabansa", "b"),
        };

        /// <summary>
        /// Snapshot of the designer state. Its defaults apply to any property that is never set,
        /// for example an 850 by 1100 design at zoom 1.0 with one template page.
        /// </summary>
        private sealed class ReportCardDesignerLayout
        {
            public string TemplateImagePath { get; set; } = string.Empty;
            public string TemplateSourcePath { get; set; } = string.Empty;
            public List<string> TemplatePageImagePaths { get; set; } = new();
            /// <summary>
            /// The default design source is "Upload Design".
            /// </summary>
            public string DesignSourceOption { get; set; } = "Upload Design";
            public string EmbeddedDesignFileName { get; set; } = string.Empty;
            public string EmbeddedDesignBase64 { get; set; } = string.Empty;
            public int TemplatePageIndex { get; set; }
            public int TemplatePageCount { get; set; } = 1;
            public bool IsEditingLocked { get; set; }
            public double DesignZoomScale { get; set; } = 1.0;
            public double DesignWidth { get; set; } = 850;
            public double DesignHeight { get; set; } = 1100;
            public bool IsTemplateDesignVisible { get; set; } = true;
            public List<ReportCardDesignerLayoutField> Fields { get; set; } = new();
        }

        /// <summary>
        /// Per-field snapshot; its defaults give a 220 by 40 bold black box at font size 18.
        /// </summary>
        private sealed class ReportCardDesignerLayoutField
        {
            public string TokenKey { get; set; } = "LearnerName";
            public string Label { get; set; } = "Learner name";
            public int TemplatePageIndex { get; set; }
            public double X { get; set; }
            public double Y { get; set; }
            public double Width { get; set; } = 220;
            public double Height { get; set; } = 40;
            public double FontSize { get; set; } = 18;
            public string FontFamilyName { get; set; } = "Bookman Old Style";
            public string ForegroundHex { get; set; } = "#000000";
            public bool IsBold { get; set; } = true;
            public bool IsItalic { get; set; }
            public string TextCase { get; set; } = "Normal";
            public string TextAlignmentName { get; set; } = "Left";

            /// <summary>
            /// Copies every value as it is, with no normalisation; cleanup happens only in
            /// ToViewModel.
            /// </summary>
            public static ReportCardDesignerLayoutField FromViewModel(ReportCardDesignerFieldViewModel field)
            {
                return new ReportCardDesignerLayoutField
                {
                    TokenKey = field.TokenKey,
                    Label = field.Label,
                    TemplatePageIndex = field.TemplatePageIndex,
                    X = field.X,
                    Y = field.Y,
                    Width = field.Width,
                    Height = field.Height,
                    FontSize = field.FontSize,
                    FontFamilyName = field.FontFamilyName,
                    ForegroundHex = field.ForegroundHex,
                    IsBold = field.IsBold,
                    IsItalic = field.IsItalic,
                    TextCase = field.TextCase,
                    TextAlignmentName = field.TextAlignmentName,
                };
            }

            /// <summary>
            /// Rebuilds a field view model. A blank or whitespace font name falls back to
            /// DefaultDynamicTextFontFamilyName, and text case and alignment pass through the view
            /// model's normalisers, so unexpected stored values are cleaned up when the field is
            /// loaded.
            /// </summary>
            public ReportCardDesignerFieldViewModel ToViewModel()
            {
                return new ReportCardDesignerFieldViewModel
                {
                    TokenKey = TokenKey,
                    Label = Label,
                    TemplatePageIndex = TemplatePageIndex,
                    X = X,
                    Y = Y,
                    Width = Width,
                    Height = Height,
                    FontSize = FontSize,
                    FontFamilyName = string.IsNullOrWhiteSpace(FontFamilyName)
                        ? DefaultDynamicTextFontFamilyName
                        : FontFamilyName,
                    ForegroundHex = ForegroundHex,
                    IsBold = IsBold,
                    IsItalic = IsItalic,
                    TextCase = ReportCardDesignerFieldViewModel.NormalizeTextCase(TextCase),
                    TextAlignmentName = ReportCardDesignerFieldViewModel.NormalizeTextAlignmentName(TextAlignmentName),
                };
            }
        }

        /// <summary>
        /// Loads the PDF through the Windows Storage and PDF APIs just to read its page count.
        /// </summary>
        private static async System.Threading.Tasks.Task<int> GetPdfPageCountAsync(string pdfPath)
        {
            var pdfFile = await StorageFile.GetFileFromPathAsync(pdfPath);
            var pdfDocument = await PdfDocument.LoadFromFileAsync(pdfFile);
            // Never returns less than 1: a PDF reporting 0 pages is counted as 1, while one with 5
            // pages returns 5.
            return Math.Max(1, (int)pdfDocument.PageCount);
        }

        /// <summary>
        /// Renders one page of a PDF into a new image file in the template asset folder and returns
        /// that file's path, or null when the PDF file is missing or has no pages.
        /// </summary>
        private static async System.Threading.Tasks.Task<string?> RenderPdfPageToTemplateAssetAsync(
            string pdfPath,
            int pageIndex)
        {
            if (!File.Exists(pdfPath))
            {
                return null;
            }

            var pdfFile = await StorageFile.GetFileFromPathAsync(pdfPath);
            var pdfDocument = await PdfDocument.LoadFromFileAsync(pdfFile);
            if (pdfDocument.PageCount == 0)
            {
                return null;
            }

            // Clamps the requested index into range: with 3 pages, index 7 becomes 2 and index -1
            // becomes 0.
            var safePageIndex = Math.Max(0, Math.Min(pageIndex, (int)pdfDocument.PageCount - 1));
            using var pdfPage = pdfDocument.GetPage((uint)safePageIndex);
            using var renderStream = new InMemoryRandomAccessStream();

            await pdfPage.RenderToStreamAsync(renderStream);

            var assetFolder = GetTemplateAssetFolder();
            // The name carries a millisecond timestamp and the 1-based page number, so page index
            // 0 ends with "_p1.png" and renders made at different times do not share a name.
            var fileName = $"uploaded_template_{DateTime.Now:yyyyMMdd_HHmmssfff}_p{safePageIndex + 1}.png";
            var assetFile = await assetFolder.CreateFileAsync(
                fileName,
                CreationCollisionOption.ReplaceExisting);

            // Rendering leaves the stream position at its end, so it is rewound before the decoder
            // reads the image from the start.
            renderStream.Seek(0);

            using var outputStream = await assetFile.OpenAsync(FileAccessMode.ReadWrite);

            var decoder = await BitmapDecoder.CreateAsync(renderStream);
            // The transcoding encoder takes its image from the decoder and writes it to the asset
            // file; nothing reaches the file until FlushAsync completes.
            var encoder = await BitmapEncoder.CreateForTranscodingAsync(outputStream, decoder);

            await encoder.FlushAsync();

            return assetFile.Path;
        }

        /// <summary>
        /// Rendered PDF pages are kept under %LocalAppData%\CyreDor\ReportCardDesigner\TemplateAssets.
        /// The folder is created when missing, because the Storage API only opens existing folders.
        /// </summary>
        private static StorageFolder GetTemplateAssetFolder()
        {
            var folderPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "CyreDor",
                "ReportCardDesigner",
                "TemplateAssets");
            Directory.CreateDirectory(folderPath);
            // Waits synchronously on the async lookup, so callers get the folder directly instead
            // of a task.
            return StorageFolder.GetFolderFromPathAsync(folderPath).AsTask().GetAwaiter().GetResult();
        }
    }
}
