/*
 * Provides the designer's commands for saving and uploading template files and for adding,
 * removing, duplicating and styling text fields, and persists the layout as indented JSON. Most
 * editing commands change the fields and then call SaveLayout. SaveLayout snapshots the view model
 * through CreateLayoutSnapshot and writes it to LayoutFilePath. When the design source is the
 * upload option and a design file exists, it also stores a normalized copy as the uploaded-design
 * layout. That copy is cached in uploadedDesignLayoutBackup and is what
 * TryRestoreUploadedDesignLayoutAsync reapplies after the user switches back from the built-in
 * template.
 */
using System.IO;
using System.Text.Json;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Application.Services;
using Microsoft.Win32;

namespace CyreDor.Application.ViewModels;

public sealed partial class ReportCardDesignerViewModel : ObservableObject
{
    /// <summary>
    /// Writes a snapshot with includeDesign set, so the design file's bytes travel inside the JSON
    /// as base64. The suggested name is the sanitized stem of TemplateFileName plus the mode's
    /// suffix and extension. Any failure, including a missing design file, ends in a warning box
    /// instead of an exception.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSaveAsTemplate))]
    private void SaveAsTemplate()
    {
        IsQuickActionPanelOpen = false;

        var saveFileDialog = new SaveFileDialog
        {
            Title = modeOptions.SaveTemplateDialogTitle,
            Filter = modeOptions.SaveTemplateFilter,
            FileName = SanitizeFileName(Path.GetFileNameWithoutExtension(TemplateFileName)) + modeOptions.SaveTemplateFileSuffix + modeOptions.TemplateFileExtension,
            DefaultExt = modeOptions.TemplateFileExtension,
            AddExtension = true,
            OverwritePrompt = true
        };

        // ShowDialog returns a nullable bool, so both false and null count as a cancel and nothing
        // is written.
        if (saveFileDialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // The snapshot, with its embedding, is built before SaveLayoutFile runs, so a missing
            // design file throws before any file is created.
            SaveLayoutFile(saveFileDialog.FileName, CreateLayoutSnapshot(includeDesign: true));
            AppMessageBox.Show(
                modeOptions.TemplateSavedMessage,
                "Template Saved",
                System.Windows.MessageBoxImage.Information,
                saveFileDialog.FileName);
        }
        catch (Exception exception)
        {
            AppMessageBox.Show(
                $"Unable to save the {modeOptions.ExportDocumentSingular} template: {exception.Message}",
                "Save Template Failed",
                System.Windows.MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Saving a template needs a loaded template image; without one, EmbedTemplateDesign would have
    /// nothing to read.
    /// </summary>
    private bool CanSaveAsTemplate()
    {
        return HasTemplateImage;
    }

    /// <summary>
    /// Reads the chosen file as a ReportCardDesignerLayout. A literal JSON null becomes
    /// InvalidTemplateMessage, and malformed JSON throws from the serializer; both land in the same
    /// warning. The command is disabled while editing is locked.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanEditLayout))]
    private async Task UploadTemplate()
    {
        IsQuickActionPanelOpen = false;

        var openFileDialog = new OpenFileDialog
        {
            Title = modeOptions.UploadTemplateDialogTitle,
            Filter = modeOptions.UploadTemplateFilter,
            CheckFileExists = true,
            Multiselect = false
        };

        if (openFileDialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            var json = File.ReadAllText(openFileDialog.FileName);
            var layout = JsonSerializer.Deserialize<ReportCardDesignerLayout>(json)
                ?? throw new InvalidOperationException(modeOptions.InvalidTemplateMessage);

            // The layout is applied before SaveLayout, so a failed apply skips the save and leaves
            // the previously saved layout file untouched.
            await ApplyTemplateLayoutAsync(layout);
            SaveLayout();
            // Applying can succeed without producing a template image; the fields are still saved,
            // but the user gets TemplateDesignMissingMessage instead of the success message.
            if (!HasTemplateImage)
            {
                AppMessageBox.Show(
                    modeOptions.TemplateDesignMissingMessage,
                    "Template Uploaded",
                    System.Windows.MessageBoxImage.Warning);
            }
            else
            {
                AppMessageBox.Show(
                    modeOptions.TemplateUploadedMessage,
                    "Template Uploaded",
                    System.Windows.MessageBoxImage.Information);
            }
        }
        catch (Exception exception)
        {
            AppMessageBox.Show(
                $"Unable to upload the {modeOptions.ExportDocumentSingular} template: {exception.Message}",
                "Upload Template Failed",
                System.Windows.MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Used as the CanExecute check for UploadTemplate; ToggleEditingLock flips the flag it reads.
    /// </summary>
    private bool CanEditLayout()
    {
        return !IsEditingLocked;
    }

    /// <summary>
    /// Returns true only when a saved uploaded layout exists, applies, and yields a template image.
    /// The current design source and a snapshot without the design are captured first, so any
    /// failure can roll the view back to them.
    /// </summary>
    private async Task<bool> TryRestoreUploadedDesignLayoutAsync()
    {
        var previousDesignSourceOption = SelectedDesignSourceOption;
        var previousLayout = CreateLayoutSnapshot(includeDesign: false);

        try
        {
            // The returned layout is a clone, so setting its DesignSourceOption below leaves the
            // cached backup unchanged.
            var uploadedDesignLayout = GetSavedUploadedDesignLayout();
            if (uploadedDesignLayout is null)
            {
                return false;
            }

            uploadedDesignLayout.DesignSourceOption = DesignSourceUploadOption;
            await ApplyTemplateLayoutAsync(uploadedDesignLayout);
            // A saved layout whose design files have gone counts as a failure; throwing here
            // routes control into the rollback below.
            if (!HasTemplateImage)
            {
                throw new InvalidOperationException("The saved uploaded design file could not be found.");
            }

            SelectedDesignSourceOption = DesignSourceUploadOption;
            RefreshVisibleFields();
            return true;
        }
        catch
        {
            // Rollback restores the source option first, then reapplies the captured snapshot; if
            // that also throws, the design is cleared instead.
            SelectedDesignSourceOption = previousDesignSourceOption;

            try
            {
                await ApplyTemplateLayoutAsync(previousLayout);
            }
            catch
            {
                ClearReportCardDesign();
            }

            return false;
        }
    }

    /// <summary>
    /// Switches the designer to the built-in template. When the upload source is active, its
    /// current layout is stored first so TryRestoreUploadedDesignLayoutAsync can bring it back
    /// later. That snapshot must be taken before SelectedDesignSourceOption changes and
    /// ApplyTemplateLayoutAsync replaces the fields.
    /// </summary>
    private async Task ApplyBuiltInTemplate()
    {
        IsQuickActionPanelOpen = false;
        IsSettingsPanelOpen = false;

        try
        {
            var uploadedDesignLayoutToKeep = IsUploadDesignSourceSelected
                ? CreateLayoutSnapshot(includeDesign: false)
                : null;

            if (uploadedDesignLayoutToKeep is not null)
            {
                uploadedDesignLayoutToKeep.DesignSourceOption = DesignSourceUploadOption;
                // SaveUploadedDesignLayout quietly skips the write when no design file for this
                // layout exists on disk.
                SaveUploadedDesignLayout(uploadedDesignLayoutToKeep);
            }

            SelectedDesignSourceOption = DesignSourceTemplateOption;
            await ApplyTemplateLayoutAsync(CreateBuiltInTemplateLayout());
            // With the template source now selected, ShouldPersistUploadedDesignLayout is false,
            // so this save cannot overwrite the stored uploaded layout with built-in fields.
            SaveLayout();
        }
        catch (Exception exception)
        {
            AppMessageBox.Show(
                $"{modeOptions.BuiltInTemplateFailureMessagePrefix}: {exception.Message}",
                "Use Template Failed",
                System.Windows.MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// The mode options decide between the certificate layout and the report card layout.
    /// </summary>
    private ReportCardDesignerLayout CreateBuiltInTemplateLayout()
    {
        return modeOptions.UseCertificateBuiltInTemplate
            ? CreateBuiltInCertificateTemplateLayout()
            : CreateBuiltInReportCardTemplateLayout();
    }

    /// <summary>
    /// Only meaningful when a template image is loaded; flips whether the design is drawn behind
    /// the fields.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanToggleTemplateDesignVisibility))]
    private void ToggleTemplateDesignVisibility()
    {
        IsQuickActionPanelOpen = false;
        IsTemplateDesignVisible = !IsTemplateDesignVisible;
    }

    private bool CanToggleTemplateDesignVisibility()
    {
        return HasTemplateImage;
    }

    /// <summary>
    /// Has no CanExecute, so the lock can always be toggled, including back off.
    /// </summary>
    [RelayCommand]
    private void ToggleEditingLock()
    {
        IsQuickActionPanelOpen = false;
        IsEditingLocked = !IsEditingLocked;
    }

    /// <summary>
    /// Uses the selected token, or the first token when none is selected, and does nothing if the
    /// list is empty. The box starts at 8% of the design size, and each existing field pushes it 18
    /// down so new fields don't stack exactly. Example on a 1000 by 1400 design with 3 fields: X
    /// 80, Y 112+54=166, Width 280, Height 56, FontSize 30.8.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAddTextField))]
    private void AddTextField()
    {
        var token = SelectedTokenOption ?? TokenOptions.FirstOrDefault();
        if (token is null)
        {
            return;
        }

        var (tokenKey, label) = BuildTokenSelection(token);

        var field = new ReportCardDesignerFieldViewModel
        {
            TokenKey = tokenKey,
            Label = label,
            TemplatePageIndex = TemplatePageIndex,
            X = Math.Max(24, DesignWidth * 0.08),
            Y = Math.Max(24, DesignHeight * 0.08) + (Fields.Count * 18),
            Width = Math.Max(180, DesignWidth * 0.28),
            Height = Math.Max(34, DesignHeight * 0.04),
            FontSize = Math.Max(14, DesignHeight * 0.022),
            FontFamilyName = DefaultDynamicTextFontFamilyName,
            ForegroundHex = UploadedDesignDefaultForegroundHex
        };

        AddField(field);
        SelectedField = field;
        // The preview text is filled in before the layout is saved.
        RefreshFieldText(field);
        SaveLayout();
    }

    private bool CanAddTextField()
    {
        return HasTemplateImage && IsFieldEditingAvailable;
    }

    /// <summary>
    /// For a scoped token in the matching category, the base key is combined with the chosen
    /// sub-option key, giving a "Sub-option - Token" label. Each qualifier falls back from the
    /// selection to the first available option to a fixed default. Grades are checked first, then
    /// attendance, then behaviour, and the first match wins. Other tokens keep their plain key and
    /// label.
    /// </summary>
    private (string TokenKey, string Label) BuildTokenSelection(ReportCardTokenOption token)
    {
        if (IsGradesTokenCategorySelected && IsGradeSubjectScopedToken(token.Key))
        {
            var gradeOption = SelectedGradeSubjectOption ?? GradeSubjectOptions.FirstOrDefault() ?? new ReportCardGradeSubjectOption("Subject1", "Subject 1", 0);
            return (
                BuildGradesScopedTokenKey(gradeOption.Key, token.Key),
                $"{gradeOption.Label} - {token.Label}");
        }

        if (IsAttendanceTokenCategorySelected && IsMonthScopedAttendanceToken(token.Key))
        {
            var option = SelectedAttendanceMonthOption ?? AttendanceMonthOptions.FirstOrDefault() ?? new ReportCardAttendanceMonthOption(BuildDefaultAttendanceMonthKey(), BuildDefaultAttendanceMonthLabel());
            return (
                BuildAttendanceScopedTokenKey(option.Key, token.Key),
                $"{option.Label} - {token.Label}");
        }

        if (IsBehaviourTokenCategorySelected && IsBehaviourScopedToken(token.Key))
        {
            var term = SelectedBehaviourTermOption ?? BehaviourTermOptions.FirstOrDefault() ?? new ReportCardBehaviourTermOption("Term1", "Term 1", 0);
            // Behaviour tokens need two qualifiers, a term and a core value, so their label has
            // three parts.
            var coreValue = SelectedBehaviourCoreValueOption ?? BehaviourCoreValueOptions.FirstOrDefault() ?? new ReportCardBehaviourCoreValueOption(BehaviourMakaDiyosKey, "1. Maka-Diyos");

            return (
                BuildBehaviourScopedTokenKey(term.Key, coreValue.Key, token.Key),
                $"{term.Label} - {coreValue.Label} - {token.Label}");
        }

        return (token.Key, token.Label);
    }

    /// <summary>
    /// Rebuilds a display label from a stored key, the reverse of BuildTokenSelection. A scoped key
    /// is parsed into its parts, and each part is relabelled from the current option lists. When a
    /// base key is not found among TokenOptions, its raw key text is shown instead.
    /// </summary>
    private string GetTokenLabelForFieldKey(string? tokenKey)
    {
        if (TryParseGradesScopedTokenKey(tokenKey, out var gradeSubjectKey, out var gradeBaseTokenKey))
        {
            var gradeBaseLabel = TokenOptions
                .FirstOrDefault(option => option.Key == gradeBaseTokenKey)
                ?.Label
                ?? gradeBaseTokenKey;

            return $"{FormatGradeSubjectLabel(gradeSubjectKey)} - {gradeBaseLabel}";
        }

        if (TryParseAttendanceScopedTokenKey(tokenKey, out var monthKey, out var baseTokenKey))
        {
            var label = TokenOptions
                .FirstOrDefault(option => option.Key == baseTokenKey)
                ?.Label
                ?? baseTokenKey;

            return $"{FormatAttendanceMonthLabel(monthKey)} - {label}";
        }

        if (TryParseBehaviourScopedTokenKey(tokenKey, out var termKey, out var coreValueKey, out var behaviourBaseTokenKey))
        {
            var label = TokenOptions
                .FirstOrDefault(option => option.Key == behaviourBaseTokenKey)
                ?.Label
                ?? behaviourBaseTokenKey;

            return $"{FormatBehaviourTermLabel(termKey)} - {FormatBehaviourCoreValueLabel(coreValueKey)} - {label}";
        }

        // The school year line key gets a fixed label and is checked only after the scoped formats
        // fail to parse.
        if (string.Equals(tokenKey, ProfileSchoolYearLineTokenKey, StringComparison.Ordinal))
        {
            return "School year line";
        }

        return TokenOptions
            .FirstOrDefault(option => option.Key == tokenKey)
            ?.Label
            ?? tokenKey;
    }

    /// <summary>
    /// The index is read before removal so that the field that moves into the gap becomes selected.
    /// Example with 4 fields: removing index 1 selects the new index 1; removing index 3 leaves 3
    /// fields, and Clamp(3,0,2) selects the last one.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRemoveSelectedField))]
    private void RemoveSelectedField()
    {
        if (SelectedField is null)
        {
            return;
        }

        var removedIndex = Fields.IndexOf(SelectedField);
        RemoveField(SelectedField);
        SelectedField = Fields.Count == 0 ? null : Fields[Math.Clamp(removedIndex, 0, Fields.Count - 1)];
        SaveLayout();
    }

    private bool CanRemoveSelectedField()
    {
        return SelectedField is not null && IsFieldEditingAvailable;
    }

    [RelayCommand(CanExecute = nameof(CanDuplicateSelectedField))]
    private void DuplicateSelectedField()
    {
        if (SelectedField is null)
        {
            return;
        }

        // The copy moves 28 right and down but is clamped so the box stays inside the design.
        // Example: DesignWidth 1000, Width 280, X 710 gives Min(720, 738) = 720. When the box is
        // wider than the design, the bound is 0 and X becomes 0.
        var duplicate = SelectedField.Clone();
        duplicate.X = Math.Min(Math.Max(0, DesignWidth - duplicate.Width), duplicate.X + 28);
        duplicate.Y = Math.Min(Math.Max(0, DesignHeight - duplicate.Height), duplicate.Y + 28);
        AddField(duplicate);
        SelectedField = duplicate;
        RefreshFieldText(duplicate);
        SaveLayout();
    }

    private bool CanDuplicateSelectedField()
    {
        return SelectedField is not null && IsFieldEditingAvailable;
    }

    [RelayCommand(CanExecute = nameof(CanAdjustSelectedFieldFontSize))]
    private void IncreaseSelectedFieldFontSize()
    {
        if (SelectedField is null)
        {
            return;
        }

        // The size is rounded to a whole number after the step and capped at 200; for example,
        // 30.8 becomes 32.
        SelectedField.FontSize = Math.Min(200d, Math.Round(SelectedField.FontSize + 1d));
    }

    [RelayCommand(CanExecute = nameof(CanAdjustSelectedFieldFontSize))]
    private void DecreaseSelectedFieldFontSize()
    {
        if (SelectedField is null)
        {
            return;
        }

        // The size is rounded after the step and floored at 4; for example, 30.8 becomes 30.
        SelectedField.FontSize = Math.Max(4d, Math.Round(SelectedField.FontSize - 1d));
    }

    private bool CanAdjustSelectedFieldFontSize()
    {
        return SelectedField is not null && IsFieldEditingAvailable;
    }

    /// <summary>
    /// The command parameter is the hex string; a blank parameter is ignored, and the colour menu
    /// closes after a colour is applied.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSelectTextColor))]
    private void SelectTextColor(string? foregroundHex)
    {
        if (SelectedField is null || string.IsNullOrWhiteSpace(foregroundHex))
        {
            return;
        }

        SelectedField.ForegroundHex = foregroundHex;
        IsTextColorMenuOpen = false;
    }

    private bool CanSelectTextColor(string? foregroundHex)
    {
        return SelectedField is not null && IsFieldEditingAvailable && !string.IsNullOrWhiteSpace(foregroundHex);
    }

    /// <summary>
    /// Writes the snapshot, without the embedded design, to LayoutFilePath, then offers the same
    /// snapshot to the uploaded-design store. Errors are shown in a warning box and not rethrown,
    /// so callers carry on afterwards.
    /// </summary>
    [RelayCommand]
    private void SaveLayout()
    {
        try
        {
            var layout = CreateLayoutSnapshot();
            SaveLayoutFile(LayoutFilePath, layout);
            SaveUploadedDesignLayout(layout);
        }
        catch (Exception exception)
        {
            AppMessageBox.Show(
                $"{modeOptions.SaveLayoutFailureMessagePrefix}: {exception.Message}",
                "Save Layout Failed",
                System.Windows.MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Maps allFields, not just Fields, so fields on every page are kept, and copies the page path
    /// list so later changes don't alter the snapshot. In this file, only SaveAsTemplate asks for
    /// the design to be embedded.
    /// </summary>
    private ReportCardDesignerLayout CreateLayoutSnapshot(bool includeDesign = false)
    {
        var layout = new ReportCardDesignerLayout
        {
            TemplateImagePath = TemplateImagePath,
            TemplateSourcePath = TemplateSourcePath,
            TemplatePageImagePaths = templatePageImagePaths.ToList(),
            DesignSourceOption = SelectedDesignSourceOption,
            TemplatePageIndex = TemplatePageIndex,
            TemplatePageCount = TemplatePageCount,
            DesignZoomScale = DesignZoomScale,
            DesignWidth = DesignWidth,
            DesignHeight = DesignHeight,
            IsEditingLocked = IsEditingLocked,
            IsTemplateDesignVisible = IsTemplateDesignVisible,
            Fields = allFields.Select(ReportCardDesignerLayoutField.FromViewModel).ToList()
        };

        if (includeDesign)
        {
            EmbedTemplateDesign(layout);
        }

        return layout;
    }

    /// <summary>
    /// Snapshots the current state without the design and passes it to the overload below.
    /// </summary>
    private void SaveUploadedDesignLayout()
    {
        SaveUploadedDesignLayout(CreateLayoutSnapshot(includeDesign: false));
    }

    /// <summary>
    /// Works on a clone, so forcing the upload source and normalizing colours leave the caller's
    /// layout unchanged. The memory backup is updated before the file write, so it holds the latest
    /// state even if the write throws.
    /// </summary>
    private void SaveUploadedDesignLayout(ReportCardDesignerLayout layout)
    {
        if (!ShouldPersistUploadedDesignLayout(layout))
        {
            return;
        }

        var uploadedDesignLayout = CloneLayout(layout);
        uploadedDesignLayout.DesignSourceOption = DesignSourceUploadOption;
        NormalizeUploadedDesignFieldColors(uploadedDesignLayout);
        uploadedDesignLayoutBackup = CloneLayout(uploadedDesignLayout);
        SaveLayoutFile(UploadedDesignLayoutFilePath, uploadedDesignLayout);
    }

    /// <summary>
    /// All three must hold: the source is the upload option (matched case-insensitively), the
    /// layout is not the built-in template, and at least one of its design paths exists.
    /// </summary>
    private static bool ShouldPersistUploadedDesignLayout(ReportCardDesignerLayout layout)
    {
        return string.Equals(layout.DesignSourceOption, DesignSourceUploadOption, StringComparison.OrdinalIgnoreCase)
            && !IsBuiltInTemplateLayout(layout)
            && HasLayoutDesignFile(layout);
    }

    /// <summary>
    /// Either an existing image path or an existing source path is enough.
    /// </summary>
    private static bool HasLayoutDesignFile(ReportCardDesignerLayout layout)
    {
        return (!string.IsNullOrWhiteSpace(layout.TemplateImagePath) && File.Exists(layout.TemplateImagePath))
            || (!string.IsNullOrWhiteSpace(layout.TemplateSourcePath) && File.Exists(layout.TemplateSourcePath));
    }

    /// <summary>
    /// Uses the memory backup first, as long as its files still exist; otherwise it loads the file,
    /// normalizes it and caches it. Callers always get a clone, so their edits cannot reach the
    /// cache. Malformed JSON throws to the caller.
    /// </summary>
    private ReportCardDesignerLayout? GetSavedUploadedDesignLayout()
    {
        if (uploadedDesignLayoutBackup is not null
            && ShouldPersistUploadedDesignLayout(uploadedDesignLayoutBackup))
        {
            return CloneLayout(uploadedDesignLayoutBackup);
        }

        var layout = LoadLayoutFile(UploadedDesignLayoutFilePath);
        if (layout is null || !ShouldPersistUploadedDesignLayout(layout))
        {
            return null;
        }

        NormalizeUploadedDesignFieldColors(layout);
        uploadedDesignLayoutBackup = CloneLayout(layout);
        return CloneLayout(layout);
    }

    /// <summary>
    /// Fields with a blank colour, or one equal to LegacyUploadedDesignDefaultForegroundHex, get
    /// UploadedDesignDefaultForegroundHex. Built-in layouts are left unchanged, and a null field
    /// list becomes empty.
    /// </summary>
    private static void NormalizeUploadedDesignFieldColors(ReportCardDesignerLayout layout)
    {
        if (IsBuiltInTemplateLayout(layout))
        {
            return;
        }

        layout.Fields ??= [];

        foreach (var field in layout.Fields)
        {
            if (ShouldUseUploadedDesignDefaultForeground(field.ForegroundHex))
            {
                field.ForegroundHex = UploadedDesignDefaultForegroundHex;
            }
        }
    }

    private static bool ShouldUseUploadedDesignDefaultForeground(string? foregroundHex)
    {
        return string.IsNullOrWhiteSpace(foregroundHex)
            || string.Equals(foregroundHex, LegacyUploadedDesignDefaultForegroundHex, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Copies the lists, not just their references, so the clone and the source never share a list;
    /// null lists become empty.
    /// </summary>
    private static ReportCardDesignerLayout CloneLayout(ReportCardDesignerLayout layout)
    {
        return new ReportCardDesignerLayout
        {
            TemplateImagePath = layout.TemplateImagePath,
            TemplateSourcePath = layout.TemplateSourcePath,
            TemplatePageImagePaths = layout.TemplatePageImagePaths?.ToList() ?? [],
            DesignSourceOption = layout.DesignSourceOption,
            EmbeddedDesignFileName = layout.EmbeddedDesignFileName,
            EmbeddedDesignBase64 = layout.EmbeddedDesignBase64,
            TemplatePageIndex = layout.TemplatePageIndex,
            TemplatePageCount = layout.TemplatePageCount,
            DesignZoomScale = layout.DesignZoomScale,
            DesignWidth = layout.DesignWidth,
            DesignHeight = layout.DesignHeight,
            IsEditingLocked = layout.IsEditingLocked,
            IsTemplateDesignVisible = layout.IsTemplateDesignVisible,
            Fields = layout.Fields?.Select(CloneLayoutField).ToList() ?? []
        };
    }

    /// <summary>
    /// Copies each field property one by one; a field property not listed here would be dropped
    /// from every cloned layout.
    /// </summary>
    private static ReportCardDesignerLayoutField CloneLayoutField(ReportCardDesignerLayoutField field)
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
            TextAlignmentName = field.TextAlignmentName
        };
    }

    /// <summary>
    /// Throws when no design file is found, which aborts SaveAsTemplate before anything is written.
    /// Only the sanitized file name and the raw bytes, as base64, are stored.
    /// </summary>
    private void EmbedTemplateDesign(ReportCardDesignerLayout layout)
    {
        var designPath = GetTemplateDesignPathForEmbedding();
        if (string.IsNullOrWhiteSpace(designPath) || !File.Exists(designPath))
        {
            throw new InvalidOperationException(modeOptions.MissingEmbeddedDesignMessage);
        }

        layout.EmbeddedDesignFileName = SanitizeFileName(Path.GetFileName(designPath));
        layout.EmbeddedDesignBase64 = Convert.ToBase64String(File.ReadAllBytes(designPath));
    }

    /// <summary>
    /// Prefers an existing source path over the page image path, and returns an empty string when
    /// neither file exists.
    /// </summary>
    private string GetTemplateDesignPathForEmbedding()
    {
        if (!string.IsNullOrWhiteSpace(TemplateSourcePath) && File.Exists(TemplateSourcePath))
        {
            return TemplateSourcePath;
        }

        if (string.IsNullOrWhiteSpace(TemplateImagePath) || !File.Exists(TemplateImagePath))
        {
            return string.Empty;
        }

        return TemplateImagePath;
    }

    /// <summary>
    /// Creates the parent folder first; a bare file name has no directory part, so that step is
    /// skipped. Any existing file is overwritten.
    /// </summary>
    private static void SaveLayoutFile(string filePath, ReportCardDesignerLayout layout)
    {
        var directory = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var json = JsonSerializer.Serialize(layout, new JsonSerializerOptions
        {
            WriteIndented = true
        });

        File.WriteAllText(filePath, json);
    }

    /// <summary>
    /// A missing file gives null, as does a file holding a literal JSON null; malformed JSON
    /// throws.
    /// </summary>
    private static ReportCardDesignerLayout? LoadLayoutFile(string filePath)
    {
        if (!File.Exists(filePath))
        {
            return null;
        }

        var json = File.ReadAllText(filePath);
        return JsonSerializer.Deserialize<ReportCardDesignerLayout>(json);
    }

    /// <summary>
    /// Only opens the confirmation step with an empty confirmation text; the fields are removed
    /// later in ConfirmClearFields.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanClearFields))]
    private void ClearFields()
    {
        if (Fields.Count == 0)
        {
            return;
        }

        ClearFieldsConfirmationText = string.Empty;
        IsClearFieldsConfirmationVisible = true;
    }

    private bool CanClearFields()
    {
        return Fields.Count > 0 && IsFieldEditingAvailable;
    }

    [RelayCommand]
    private void CancelClearFields()
    {
        ClearFieldsConfirmationText = string.Empty;
        IsClearFieldsConfirmationVisible = false;
    }

    [RelayCommand(CanExecute = nameof(CanConfirmClearFields))]
    private void ConfirmClearFields()
    {
        // The condition is checked again at run time, so invoking the command while it is unmet
        // only shows a warning.
        if (!CanConfirmClearFields)
        {
            AppMessageBox.Show(
                modeOptions.ClearFieldsConfirmationMessage,
                "Confirmation Required",
                System.Windows.MessageBoxImage.Warning);
            return;
        }

        // The loop runs over a copy because RemoveField changes Fields while it is enumerated.
        foreach (var field in Fields.ToList())
        {
            RemoveField(field);
        }

        SelectedField = null;
        ClearFieldsConfirmationText = string.Empty;
        IsClearFieldsConfirmationVisible = false;
        SaveLayout();
    }

    /// <summary>
    /// Places five preset fields by ratios of the design size. Example for LearnerName on a 1000 by
    /// 1400 design: X 160, Y 252, Width 520, Height 63, FontSize 36.4.
    /// </summary>
    private void AddStarterFields()
    {
        AddPresetField("LearnerName", 0.16, 0.18, 0.52, 0.045, 0.026);
        AddPresetField("GradeSection", 0.16, 0.235, 0.34, 0.038, 0.021);
        AddPresetField("SchoolYear", 0.16, 0.282, 0.30, 0.038, 0.019);
        AddPresetField("FinalGrade", 0.72, 0.78, 0.16, 0.052, 0.032);
        AddPresetField("Remarks", 0.58, 0.845, 0.28, 0.04, 0.021);
    }

    /// <summary>
    /// Skips silently when the key is not among TokenOptions. Width, height and font size have
    /// floors of 80, 26 and 12. It neither selects nor saves the field; saving is left to the
    /// caller.
    /// </summary>
    private void AddPresetField(string tokenKey, double xRatio, double yRatio, double widthRatio, double heightRatio, double fontSizeRatio)
    {
        var token = TokenOptions.FirstOrDefault(option => option.Key == tokenKey);
        if (token is null)
        {
            return;
        }

        var field = new ReportCardDesignerFieldViewModel
        {
            TokenKey = token.Key,
            Label = token.Label,
            TemplatePageIndex = TemplatePageIndex,
            X = DesignWidth * xRatio,
            Y = DesignHeight * yRatio,
            Width = Math.Max(80, DesignWidth * widthRatio),
            Height = Math.Max(26, DesignHeight * heightRatio),
            FontSize = Math.Max(12, DesignHeight * fontSizeRatio),
            FontFamilyName = DefaultDynamicTextFontFamilyName,
            ForegroundHex = UploadedDesignDefaultForegroundHex
        };

        AddField(field);
        RefreshFieldText(field);
    }

    private string GetCurrentSchoolLogoPath()
    {
        // Gives an empty string when there is no profile view model or no logo path, and otherwise
        // the path trimmed.
        return profileViewModel?.SchoolLogoPath?.Trim() ?? string.Empty;
    }

    private void RefreshBuiltInTemplateDesignForCurrentProfile(bool saveLayout)
    {
        // The certificate page carries no school logo, so it has nothing to redraw here.
        if (!IsTemplateDesignSourceSelected || !IsBuiltInTemplateLoaded() || modeOptions.UseCertificateBuiltInTemplate)
        {
            return;
        }

        // The page index is captured before the page list and count are replaced, then clamped
        // into the new range. Example: index 3 with a new count of 2 becomes 1. The count is at
        // least 1 even when no images come back.
        var currentPageIndex = TemplatePageIndex;
        var imagePaths = EnsureBuiltInReportCardTemplateImagePaths(GetCurrentSchoolLogoPath());
        SetTemplatePageImagePaths(imagePaths);
        TemplatePageCount = Math.Max(1, imagePaths.Count);
        TemplatePageIndex = Math.Clamp(currentPageIndex, 0, TemplatePageCount - 1);
        TemplateSourcePath = imagePaths.FirstOrDefault() ?? string.Empty;

        // The image and design size change only when the current page resolves to a path.
        if (TryGetTemplatePageImagePath(TemplatePageIndex, out var currentImagePath))
        {
            TemplateImagePath = currentImagePath;
            UpdateDesignSizeFromImage(currentImagePath);
        }

        // The flag lets the caller decide whether this refresh also writes the layout.
        if (saveLayout)
        {
            SaveLayout();
        }
    }
}
