/*
 * Provides the popup commands of the main view model and the helpers behind them. The editor
 * popups (components, assessment weights, HPS hints, descriptors, transmutation table and awards)
 * mostly load a draft or an editor collection before raising their open flag, and reset or clear
 * that collection when closed. Subject teacher link codes are generated into a store, then copied
 * to the clipboard or sent through ExternalSyncService. HPS hover labels share one dictionary
 * keyed by class index, quarter prefix and column. The gradesheet helpers compute final grades and
 * remarks, write ClosedXML cells and pick non-colliding output file names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Application.Models;
using CyreDor.Application.Services;
using CyreDor.Core.Models;

namespace CyreDor.Application.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// Only the first three term grades are looked at, and any null among them yields no final
    /// grade. For example, 85, 90 and 88 average to 87.666… and give 87.67, while 85, null, 90
    /// gives null. Entries after the third are ignored.
    /// </summary>
    private static double? CalculateClassRecordGradesheetFinalGrade(IReadOnlyList<double?> termGrades)
    {
        List<double> allTermGrades = [.. termGrades
            .Take(3)
            .Where(grade => grade.HasValue)
            .Select(grade => grade!.Value)];

        // A null term grade was filtered out above, so any count below three means at least one of
        // the first three terms is still ungraded.
        if (allTermGrades.Count != 3)
        {
            return null;
        }

        // AwayFromZero sends exact midpoints upward, so an average of 87.125 becomes 87.13 rather
        // than the banker's-rounding result 87.12.
        return Math.Round(
            allTermGrades.Average(),
            2,
            MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Maps a final grade to a remark label from _quarterRemarksRules. A null grade gives an empty
    /// string. A grade that matches no rule also gives an empty string.
    /// </summary>
    private string ResolveClassRecordGradesheetRemark(double? finalGrade)
    {
        if (!finalGrade.HasValue)
        {
            return string.Empty;
        }

        // Rules are matched against the whole-number grade, so 74.5 is rounded to 75 before the
        // range test.
        int roundedGrade = (int)Math.Round(
            finalGrade.Value,
            0,
            MidpointRounding.AwayFromZero);

        // Rules with blank labels are skipped. Overlapping ranges are resolved by taking the
        // highest MinGrade. For example, 75 with rules 75–79 and 70–75 picks the 75–79 rule.
        RemarksRangeDefinition? remark = _quarterRemarksRules
            .Where(rule => !string.IsNullOrWhiteSpace(rule.Label))
            .OrderByDescending(rule => rule.MinGrade)
            .FirstOrDefault(rule =>
                roundedGrade >= rule.MinGrade &&
                roundedGrade <= rule.MaxGrade);

        return remark?.Label?.Trim() ?? string.Empty;
    }

    private static void ClearClassRecordGradesheetStudentRow(
        IXLWorksheet worksheet,
        int row)
    {
        // Clears values in columns 3 through 11 (C to K) of one student row. Only contents are
        // cleared, so borders and number formats stay in place.
        worksheet.Range(row, 3, row, 11).Clear(XLClearOptions.Contents);
    }

    private static void SetClassRecordGradesheetTextCell(
        IXLWorksheet worksheet,
        string cellReference,
        string value)
    {
        // Turns an A1-style reference into row and column numbers and delegates to the numeric
        // overload.
        SetClassRecordGradesheetTextCell(
            worksheet,
            worksheet.Cell(cellReference).Address.RowNumber,
            worksheet.Cell(cellReference).Address.ColumnNumber,
            value);
    }

    private static void SetClassRecordGradesheetTextCell(
        IXLWorksheet worksheet,
        int row,
        int column,
        string? value)
    {
        IXLCell cell = worksheet.Cell(row, column);
        // Contents are cleared before writing, so the new text replaces any formula or number the
        // template had. A null value is written as an empty string.
        cell.Clear(XLClearOptions.Contents);
        cell.Value = value?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Writes a nullable number into a cell. Null leaves the cell holding an empty string and does
    /// not touch its number format.
    /// </summary>
    private static void WriteClassRecordGradesheetNumber(
        IXLCell cell,
        double? value,
        bool forceWholeNumber = false)
    {
        cell.Clear(XLClearOptions.Contents);

        if (!value.HasValue)
        {
            cell.Value = string.Empty;
            return;
        }

        cell.Value = value.Value;
        // With forceWholeNumber the cell shows no decimals. Otherwise it shows up to two, so
        // 87.666 displays as 87.67.
        cell.Style.NumberFormat.Format = forceWholeNumber
            ? "0"
            : "0.##";
    }

    private string BuildClassRecordGradesheetWorkbookFileName(
        ClassRecordEntry selectedClass)
    {
        // The name combines the class label and the quarter label for the selected quarter prefix.
        // SanitizeFileName is applied to the whole result.
        string classLabel = BuildClassRecordExportClassLabel(selectedClass);
        string quarterLabel = GetClassRecordQuarterLabel(SelectedClassRecordQuarterPrefix);

        return SanitizeFileName(
            $"Gradesheet_{classLabel}_{quarterLabel}.xlsx");
    }

    private string BuildClassRecordGradesheetGradeLevel(
        ClassRecordEntry selectedClass)
    {
        // Falls back to the view model's GradeLevel when the selected class is null or its grade
        // level is blank. The chosen text is then normalized.
        string? gradeLevel = selectedClass?.GradeLevel;
        if (string.IsNullOrWhiteSpace(gradeLevel))
        {
            gradeLevel = GradeLevel;
        }

        return NormalizeGradeLevelText(
            gradeLevel);
    }

    private string BuildClassRecordGradesheetSection(
        ClassRecordEntry selectedClass)
    {
        // Uses the same fallback as the grade level, going to the view model's SectionName. The
        // result is empty when both are null or blank.
        string? section = selectedClass?.SectionName;
        if (string.IsNullOrWhiteSpace(section))
        {
            section = SectionName;
        }

        return section?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Finds a path in folderPath that is neither on disk nor in reservedPaths. Callers writing
    /// several files can pass that set so that paths they have picked but not yet written are
    /// skipped. This method only reads the set; the caller has to add the returned path itself.
    /// </summary>
    private static string GetUniqueOutputPath(
        string folderPath,
        string fileName,
        ISet<string>? reservedPaths = null)
    {
        string primaryPath = Path.Combine(
            folderPath,
            fileName);

        // The unchanged name is tried first, and the set's own comparer decides whether a path
        // counts as reserved.
        if (!File.Exists(primaryPath) &&
            (reservedPaths is null ||
             !reservedPaths.Contains(primaryPath)))
        {
            return primaryPath;
        }

        string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(fileName);
        string extension = Path.GetExtension(fileName);

        // Tries suffixes (2) through (999). For example, "Gradesheet.xlsx" becomes "Gradesheet
        // (2).xlsx" when the plain name is taken.
        for (int index = 2; index < 1000; index++)
        {
            string candidatePath = Path.Combine(
                folderPath,
                $"{fileNameWithoutExtension} ({index}){extension}");

            if (!File.Exists(candidatePath) &&
                (reservedPaths is null ||
                 !reservedPaths.Contains(candidatePath)))
            {
                return candidatePath;
            }
        }

        // Used only when all 998 numbered names are taken. The timestamp name is returned without
        // checking whether it exists.
        return Path.Combine(
            folderPath,
            $"{fileNameWithoutExtension}_{DateTime.Now:yyyyMMddHHmmss}{extension}");
    }

    private static string EnsureExcelFileExtension(string fileName)
    {
        // Trims the name and forces an .xlsx extension. The comparison ignores case, so
        // "Report.XLSX" is kept as it is.
        string trimmedFileName = fileName.Trim();

        if (!string.Equals(
                Path.GetExtension(trimmedFileName),
                ".xlsx",
                StringComparison.OrdinalIgnoreCase))
        {
            // ChangeExtension replaces whatever follows the last dot. "report.xls" becomes
            // "report.xlsx", "report" gains ".xlsx", and "Q1.final" becomes "Q1.xlsx".
            return Path.ChangeExtension(
                trimmedFileName,
                ".xlsx");
        }

        return trimmedFileName;
    }

    // ------------------------------------------------------------
    // TOP QUARTER ACTION METHODS
    // ------------------------------------------------------------

    [RelayCommand]
    private void DownloadActiveQuarterTemplate()
    {
        // Forwards to the active quarter view's own command. Nothing happens when no quarter view
        // is active.
        ActiveQuarterView?.DownloadTemplateCommand.Execute(null);
    }

    [RelayCommand]
    private void ExportActiveQuarterPdf()
    {
        ActiveQuarterView?.ExportPdfCommand.Execute(null);
    }

    // ------------------------------------------------------------
    // SETUP POPUP COMMANDS
    // ------------------------------------------------------------

    [RelayCommand]
    private void OpenSetupPopupIfNeeded()
    {
        // Runs only in class record mode and only once per view model instance.
        if (!IsClassRecordMode)
        {
            return;
        }

        if (_hasAttemptedAutoOpenSetupPopup)
        {
            return;
        }

        // The flag is set before any other work, so later calls return early even if the steps
        // below fail.
        _hasAttemptedAutoOpenSetupPopup = true;

        EnsureVisibleSubjectCountMatchesFilledSubjects();

        // The only popup change made here is closing it when no class setup exists. This method
        // never opens the popup.
        if (!HasClassSetup())
        {
            IsSetupPopupOpen = false;
        }
    }

    // ------------------------------------------------------------
    // EDIT COMPONENT POPUP COMMANDS
    // ------------------------------------------------------------

    [RelayCommand]
    private void HideSelectedClassRecordComponent()
    {
        // Both hide and unhide go through one setter that applies the flag to the selected
        // component.
        SetSelectedClassRecordComponentHidden(true);
    }

    [RelayCommand]
    private void UnhideSelectedClassRecordComponent()
    {
        SetSelectedClassRecordComponentHidden(false);
    }

    [RelayCommand]
    private void OpenEditComponentPopup()
    {
        // The popup needs a saved class entry. Without one, a warning is shown and no draft is
        // loaded.
        if (!HasConfiguredClassRecordEntries)
        {
            AppMessageBox.Show(
                "Please save at least one class entry first before editing components.",
                "No Class Available",
                System.Windows.MessageBoxImage.Warning,
                null);

            return;
        }

        // The draft is loaded before the open flag is raised, so the popup binds to current
        // values.
        LoadEditClassRecordComponentDraft();

        IsEditComponentPopupOpen = true;
    }

    [RelayCommand]
    private void OpenEditAssessmentWeightsPopup()
    {
        if (!HasConfiguredClassRecordEntries)
        {
            AppMessageBox.Show(
                "Please save at least one class entry first before editing ST/TE percentages.",
                "No Class Available",
                System.Windows.MessageBoxImage.Warning,
                null);

            return;
        }

        // Uses the same guard and load-then-open order as the component popup, this time for the
        // ST/TE weight draft.
        LoadEditClassRecordAssessmentWeightDraft();

        IsEditAssessmentWeightsPopupOpen = true;
    }

    [RelayCommand]
    private void ToggleClassRecordAdditionalGrade()
    {
        // Hiding the Additional Grade column asks for confirmation first, and Cancel leaves the
        // setting unchanged. Showing the column again needs no confirmation.
        if (IsClassRecordAdditionalGradeEnabled &&
            !AppMessageBox.ShowChoice(
                "The Additional Grade column will be hidden. Saved additional points will remain included in Term Grade, and you can show the column again anytime.",
                "Hide Additional Grade",
                "Hide",
                "Cancel",
                System.Windows.MessageBoxImage.Warning))
        {
            return;
        }

        IsClassRecordAdditionalGradeEnabled = !IsClassRecordAdditionalGradeEnabled;
    }

    [RelayCommand]
    private void CloseEditComponentPopup()
    {
        IsEditComponentPopupOpen = false;
        // Reloading the draft after closing discards unsaved edits in the bound fields.
        LoadEditClassRecordComponentDraft();
    }

    [RelayCommand]
    private void CloseEditAssessmentWeightsPopup()
    {
        IsEditAssessmentWeightsPopupOpen = false;
        // Reloading here likewise throws away unsaved weight edits.
        LoadEditClassRecordAssessmentWeightDraft();
    }

    [RelayCommand]
    private void OpenEditHpsHintPopup()
    {
        // The editor list is rebuilt on every open, so it follows the currently selected class and
        // quarter.
        LoadClassRecordHpsLabelEditorItems();
        IsEditHpsHintPopupOpen = true;
    }

    [RelayCommand]
    private void SaveHpsHintText()
    {
        // Stores each edited label under a key for the current class and quarter. A label that is
        // blank, or that equals the default after trimming (ordinal, case-sensitive), removes the
        // override instead, so the dictionary only holds real overrides.
        foreach (ClassRecordHpsLabelEditorItem item in ClassRecordHpsLabelEditorItems)
        {
            string editedLabel = (item.LabelText ?? string.Empty).Trim();
            string defaultLabel = BuildDefaultClassRecordHpsHoverLabel(item.AbsoluteIndex);
            (int selectedIndex, string quarterPrefix, int absoluteIndex) hoverLabelKey = CreateClassRecordHpsHoverLabelKey(
                item.AbsoluteIndex);

            if (string.IsNullOrWhiteSpace(editedLabel) ||
                string.Equals(editedLabel, defaultLabel, StringComparison.Ordinal))
            {
                _classRecordHpsHoverLabels.Remove(
                    hoverLabelKey);
            }
            else
            {
                _classRecordHpsHoverLabels[
                    hoverLabelKey] = editedLabel;
            }
        }

        IsEditHpsHintPopupOpen = false;
        // The header rows are notified after the dictionary is updated so that hover hints re-read
        // the new labels.
        NotifyClassRecordHeaderRowsChanged();
    }

    [RelayCommand]
    private void CloseEditHpsHintPopup()
    {
        IsEditHpsHintPopupOpen = false;
    }

    [RelayCommand]
    private void OpenTestResultAnalysisPopup()
    {
        // The top rows are refreshed before the popup opens, so it shows current analysis data.
        RefreshTestResultAnalysisTopRows();
        IsTestResultAnalysisPopupOpen = true;
    }

    [RelayCommand]
    private void CloseTestResultAnalysisPopup()
    {
        IsTestResultAnalysisPopupOpen = false;
    }

    /// <summary>
    /// Columns that are not editable always get the default hint. Editable columns use a trimmed,
    /// non-blank stored label if there is one, and the default otherwise.
    /// </summary>
    public string GetClassRecordHpsHoverHintText(int absoluteIndex)
    {
        if (!IsClassRecordEditableHpsColumn(absoluteIndex))
        {
            return DefaultClassRecordHpsHoverHintText;
        }

        if (_classRecordHpsHoverLabels.TryGetValue(
                CreateClassRecordHpsHoverLabelKey(absoluteIndex),
                out string? label) &&
            !string.IsNullOrWhiteSpace(label))
        {
            return label.Trim();
        }

        return BuildDefaultClassRecordHpsHoverLabel(absoluteIndex);
    }

    private void LoadClassRecordHpsLabelEditorItems()
    {
        // Only editable columns get an editor row, and each row starts with its current hint text.
        ClassRecordHpsLabelEditorItems.Clear();

        for (int absoluteIndex = 0; absoluteIndex < ClassRecordComponentColumnCount; absoluteIndex++)
        {
            if (!IsClassRecordEditableHpsColumn(absoluteIndex))
            {
                continue;
            }

            ClassRecordHpsLabelEditorItems.Add(
                new ClassRecordHpsLabelEditorItem
                {
                    AbsoluteIndex = absoluteIndex,
                    ColumnName = BuildClassRecordHpsColumnName(absoluteIndex),
                    LabelText = GetClassRecordHpsHoverHintText(absoluteIndex)
                });
        }
    }

    /// <summary>
    /// Does the same lookup as GetClassRecordHpsHoverHintText but skips the editable-column check.
    /// </summary>
    private string BuildClassRecordHpsHoverLabel(int absoluteIndex)
    {
        if (_classRecordHpsHoverLabels.TryGetValue(
                CreateClassRecordHpsHoverLabelKey(absoluteIndex),
                out string? label) &&
            !string.IsNullOrWhiteSpace(label))
        {
            return label.Trim();
        }

        return BuildDefaultClassRecordHpsHoverLabel(absoluteIndex);
    }

    private (int selectedIndex, string quarterPrefix, int absoluteIndex) CreateClassRecordHpsHoverLabelKey(
        int absoluteIndex)
    {
        // A negative selected index is clamped to 0, so "no selection" shares keys with the first
        // class. The quarter prefix is normalized so that spelling variants map to one key.
        return (
            Math.Max(0, SelectedClassRecordIndex),
            NormalizeClassRecordQuarterPrefix(SelectedClassRecordQuarterPrefix),
            absoluteIndex);
    }

    private string BuildDefaultClassRecordHpsHoverLabel(int absoluteIndex)
    {
        // The column lookup result is discarded. The method returns
        // DefaultClassRecordHpsHoverHintText for every index.
        _ = TryGetClassRecordHpsColumnInfo(
            absoluteIndex,
            out _,
            out _);

        return DefaultClassRecordHpsHoverHintText;
    }

    private string BuildClassRecordHpsColumnName(int absoluteIndex)
    {
        // An index outside the component columns gets a 1-based fallback name; for example, index
        // 4 gives "Column 5".
        if (!TryGetClassRecordHpsColumnInfo(
                absoluteIndex,
                out int componentIndex,
                out int positionInComponent))
        {
            return $"Column {absoluteIndex + 1}";
        }

        string componentName = GetClassRecordHpsComponentName(componentIndex);
        string columnLabel = GetClassRecordHpsColumnLabel(componentIndex, positionInComponent);

        return $"{componentName} - {columnLabel}";
    }

    /// <summary>
    /// Component indexes 0 to 2 map to the three configurable component names. Any other index
    /// gives "Component".
    /// </summary>
    private string GetClassRecordHpsComponentName(int componentIndex)
        => componentIndex switch
        {
            0 => ClassRecordComponent1Name,
            1 => ClassRecordComponent2Name,
            2 => ClassRecordComponent3Name,
            _ => "Component"
        };

    private static string GetClassRecordHpsColumnLabel(int componentIndex, int positionInComponent)
    {
        // Component 2 takes its labels from ClassRecordQuarterlyAssessmentScoreLabels while the
        // position is in range. All other cases use a 1-based number, so position 0 gives "1".
        if (componentIndex == 2 &&
            positionInComponent >= 0 &&
            positionInComponent < ClassRecordQuarterlyAssessmentScoreLabels.Length)
        {
            return ClassRecordQuarterlyAssessmentScoreLabels[positionInComponent];
        }

        return (positionInComponent + 1).ToString(
            System.Globalization.CultureInfo.InvariantCulture);
    }

    private static bool IsClassRecordEditableHpsColumn(int absoluteIndex)
    {
        // A column is editable only if it maps to a component and its position is below that
        // component's input count, so display columns beyond the input count are left out. Every
        // component-2 position that passes the input-count test is then excluded, so only
        // component indexes 0 and 1 can yield editable columns. ClassRecordHpsComponentInputCounts
        // must have an entry for each display component.
        return TryGetClassRecordHpsColumnInfo(
                   absoluteIndex,
                   out int componentIndex,
                   out int positionInComponent) &&
               positionInComponent >= 0 &&
               positionInComponent < ClassRecordHpsComponentInputCounts[componentIndex] &&
               !IsClassRecordExcludedHpsHoverColumn(
                   componentIndex,
                   positionInComponent);
    }

    private static bool IsClassRecordExcludedHpsHoverColumn(
        int componentIndex,
        int positionInComponent)
    {
        // Returns true exactly for the input positions of component index 2.
        return componentIndex == 2 &&
               positionInComponent >= 0 &&
               positionInComponent < ClassRecordHpsComponentInputCounts[componentIndex];
    }

    private static bool TryGetClassRecordHpsColumnInfo(
        int absoluteIndex,
        out int componentIndex,
        out int positionInComponent)
    {
        // The outputs start at -1, so a failed lookup never leaves stale values.
        componentIndex = -1;
        positionInComponent = -1;

        if (absoluteIndex < 0 || absoluteIndex >= ClassRecordComponentColumnCount)
        {
            return false;
        }

        int startIndexForComponent = 0;

        // Walks the display counts and accumulates start offsets. If the counts were 10, 10 and 2,
        // index 12 would give component 1 at position 2, and index 21 would give component 2 at
        // position 1. An index at or past the sum of the counts returns false.
        for (int index = 0; index < ClassRecordHpsComponentDisplayCounts.Length; index++)
        {
            int columnCount = ClassRecordHpsComponentDisplayCounts[index];
            int endExclusive = startIndexForComponent + columnCount;

            if (absoluteIndex >= startIndexForComponent &&
                absoluteIndex < endExclusive)
            {
                componentIndex = index;
                positionInComponent = absoluteIndex - startIndexForComponent;
                return true;
            }

            startIndexForComponent = endExclusive;
        }

        return false;
    }

    [RelayCommand]
    private void OpenEditDescriptorPopup()
    {
        // Uses the same saved-class guard as the other editors and loads the descriptor rules
        // before opening.
        if (!HasConfiguredClassRecordEntries)
        {
            AppMessageBox.Show(
                "Please save at least one class entry first before editing descriptors.",
                "No Class Available",
                System.Windows.MessageBoxImage.Warning,
                null);

            return;
        }

        LoadClassRecordDescriptorEditorRules();

        IsEditDescriptorPopupOpen = true;
    }

    [RelayCommand]
    private void OpenTransmutationTablePopup()
    {
        // The transmutation editor is filled from the current rules only after the guard passes.
        if (!HasConfiguredClassRecordEntries)
        {
            AppMessageBox.Show(
                "Please save at least one class entry first before editing the transmutation table.",
                "No Class Available",
                System.Windows.MessageBoxImage.Warning,
                null);

            return;
        }

        LoadClassRecordTransmutationEditorRules();

        IsTransmutationTablePopupOpen = true;
    }

    [RelayCommand]
    private void GenerateSubjectTeacherRecordLinkCode()
    {
        if (!HasConfiguredClassRecordEntries)
        {
            // The status text and the message box both report the missing class record.
            SubjectTeacherRecordLinkStatus = "Set up and select a subject teacher class record first.";
            AppMessageBox.Show(
                "Please set up at least one subject teacher class record first.",
                "No Class Record Available",
                System.Windows.MessageBoxImage.Warning,
                null);

            return;
        }

        // Rows are rebuilt from scratch. Only entries that pass IsClassRecordEntryComplete get a
        // link code.
        SubjectTeacherRecordLinkCodeRows.Clear();

        List<ClassRecordEntry> completeClassEntries = [
            .. ConfiguredClassRecordEntries
                .Where(IsClassRecordEntryComplete)
        ];

        foreach (ClassRecordEntry entry in completeClassEntries)
        {
            // EnsureSubjectTeacherRecordCode returns the store row for the entry, and that row
            // supplies every displayed field, including the code and its update time.
            SubjectTeacherRecordCodeStoreRow storeRow = EnsureSubjectTeacherRecordCode(entry);
            SubjectTeacherRecordLinkCodeRows.Add(
                new SubjectTeacherRecordLinkCodeRow(
                    storeRow.SubjectName,
                    storeRow.GradeLevel,
                    storeRow.SectionName,
                    storeRow.TeacherName,
                    storeRow.LinkCode,
                    storeRow.UpdatedAt));
        }

        // The store is saved once, after the loop, so all codes ensured above are written together
        // for the current user. If no entry is complete, the popup still opens and reports zero
        // codes.
        SubjectTeacherRecordCodeStoreService.SaveForCurrentUser(_subjectTeacherRecordCodeStore);
        RefreshSubjectTeacherRecordLinkCode();
        SubjectTeacherRecordLinkStatus =
            $"Generated {SubjectTeacherRecordLinkCodeRows.Count} subject record link code(s).";
        IsSubjectTeacherRecordLinkCodesPopupOpen = true;
    }

    [RelayCommand]
    private void CloseSubjectTeacherRecordLinkCodesPopup()
    {
        IsSubjectTeacherRecordLinkCodesPopupOpen = false;
    }

    [RelayCommand]
    private void CopySubjectTeacherRecordLinkCodeRow(SubjectTeacherRecordLinkCodeRow? row)
    {
        // A null row or a blank code changes only the status text and leaves the clipboard
        // untouched.
        if (row is null || string.IsNullOrWhiteSpace(row.LinkCode))
        {
            SubjectTeacherRecordLinkStatus = "Select a subject link code to copy.";
            return;
        }

        System.Windows.Clipboard.SetText(row.LinkCode);
        SubjectTeacherRecordLinkStatus = $"Copied {row.SubjectName} Link Code: {row.LinkCode}";
    }

    [RelayCommand]
    private void CopyAllSubjectTeacherRecordLinkCodes()
    {
        // Copy All works only on rows produced by the generate command.
        if (SubjectTeacherRecordLinkCodeRows.Count == 0)
        {
            SubjectTeacherRecordLinkStatus = "Generate subject teacher record link codes first.";
            return;
        }

        // Builds a title line, then one "subject | grade-section | code" line per row. Trim drops
        // the final line break before the text goes to the clipboard.
        var builder = new StringBuilder();
        builder.AppendLine("CyreDor Subject Teacher Record Link Codes");

        foreach (SubjectTeacherRecordLinkCodeRow row in SubjectTeacherRecordLinkCodeRows)
        {
            builder.Append(row.SubjectName)
                .Append(" | ")
                .Append(row.GradeSection)
                .Append(" | ")
                .Append(row.LinkCode)
                .AppendLine();
        }

        System.Windows.Clipboard.SetText(builder.ToString().Trim());
        SubjectTeacherRecordLinkStatus =
            $"Copied {SubjectTeacherRecordLinkCodeRows.Count} subject link code(s).";
    }

    [RelayCommand]
    private async Task SyncSubjectTeacherRecordLinksToAdviser()
    {
        // The busy flag keeps a second sync from starting while one is running. The checks before
        // the try block leave the flag untouched.
        if (IsSyncingSubjectTeacherRecordLink)
        {
            return;
        }

        if (!HasConfiguredClassRecordEntries)
        {
            SubjectTeacherRecordLinkStatus =
                "Set up a subject teacher class record before syncing to Adviser.";
            AppMessageBox.Show(
                "Please set up at least one subject teacher class record first.",
                "No Class Record Available",
                System.Windows.MessageBoxImage.Warning,
                null);
            return;
        }

        // When sync is not configured, both dependent properties are re-raised so the bound
        // controls pick up the current configuration state.
        if (!ExternalSyncService.GetStatus().IsConfigured)
        {
            SubjectTeacherRecordLinkStatus =
                "Online Adviser sync is not configured on this computer. Use Copy All to share link codes manually.";
            OnPropertyChanged(nameof(IsSubjectTeacherRecordOnlineSyncConfigured));
            OnPropertyChanged(nameof(SubjectTeacherRecordOnlineSyncTooltip));
            return;
        }

        // GetIsNetworkAvailable only reports that some network interface is up. Reaching the sync
        // service is only confirmed by the call itself.
        if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
        {
            SubjectTeacherRecordLinkStatus =
                "No internet connection. Connect to the internet, then sync again.";
            AppMessageBox.Show(
                "CyreDor cannot sync to Adviser because the internet is not available.",
                "Adviser Sync Offline",
                System.Windows.MessageBoxImage.Warning,
                null);
            return;
        }

        try
        {
            // The flag is set inside the try, so the finally block clears it on every return path
            // and on exceptions. Exceptions from the sync call are not caught here.
            IsSyncingSubjectTeacherRecordLink = true;
            SubjectTeacherRecordLinkStatus = "Preparing subject teacher records for online adviser sync...";

            ExternalSubjectTeacherRecordToAdviserSyncPayload? syncPayload =
                BuildSubjectTeacherRecordToAdviserPayload();

            // A null payload and an empty record list are both treated as nothing ready to sync.
            if (syncPayload is null ||
                syncPayload.Records.Count == 0)
            {
                SubjectTeacherRecordLinkStatus =
                    "No complete subject teacher records are ready to sync.";
                AppMessageBox.Show(
                    "Please complete at least one subject, grade level, and section before syncing to Adviser.",
                    "Nothing to Sync",
                    System.Windows.MessageBoxImage.Warning,
                    null);
                return;
            }

            SubjectTeacherRecordLinkStatus =
                $"Syncing {syncPayload.Records.Count} subject record(s) online to Adviser...";

            ExternalSyncResult result =
                await ExternalSyncService.SyncSubjectTeacherRecordToAdviserAsync(syncPayload);

            // On failure, the service's own message is shown as the status and in the warning.
            if (!result.IsSuccess)
            {
                SubjectTeacherRecordLinkStatus = result.Message;
                AppMessageBox.Show(
                    result.Message,
                    "Adviser Sync Failed",
                    System.Windows.MessageBoxImage.Warning,
                    null);
                return;
            }

            SubjectTeacherRecordLinkStatus =
                $"Synced {result.SyncedCount} subject record(s) online to Adviser.";
            AppMessageBox.Show(
                SubjectTeacherRecordLinkStatus,
                "Adviser Sync Complete",
                System.Windows.MessageBoxImage.Information,
                null);
        }
        finally
        {
            IsSyncingSubjectTeacherRecordLink = false;
        }
    }

    [RelayCommand]
    private void CloseEditDescriptorPopup()
    {
        IsEditDescriptorPopupOpen = false;
        // Clearing the editor rules on close means the next open reloads them through the load
        // step.
        ClassRecordDescriptorEditorRules.Clear();
    }

    [RelayCommand]
    private void CloseTransmutationTablePopup()
    {
        IsTransmutationTablePopupOpen = false;
        ClassRecordTransmutationEditorRules.Clear();
    }

    [RelayCommand]
    private void ResetTransmutationEditorToDefaults()
    {
        // Replaces only the editor collection with the default rules; nothing is saved here.
        ClassRecordTransmutationEditorRules.Clear();

        foreach (ClassRecordTransmutationRule rule in CreateDefaultClassRecordTransmutationRules())
        {
            ClassRecordTransmutationEditorRules.Add(rule);
        }
    }

    [RelayCommand]
    private void AddTransmutationEditorRow()
    {
        ClassRecordTransmutationEditorRules.Add(new ClassRecordTransmutationRule());
    }

    [RelayCommand]
    private void AddTransmutationEditorRowAfter(ClassRecordTransmutationRule? rule)
    {
        // A null rule appends a row. A rule that is not in the list gives IndexOf -1, so
        // insertIndex is 0 and a row is also appended. A rule at index 2 gets the new row at index
        // 3.
        if (rule is null)
        {
            AddTransmutationEditorRow();
            return;
        }

        int insertIndex = ClassRecordTransmutationEditorRules.IndexOf(rule) + 1;
        if (insertIndex <= 0 || insertIndex > ClassRecordTransmutationEditorRules.Count)
        {
            ClassRecordTransmutationEditorRules.Add(new ClassRecordTransmutationRule());
            return;
        }

        ClassRecordTransmutationEditorRules.Insert(
            insertIndex,
            new ClassRecordTransmutationRule());
    }

    [RelayCommand]
    private void DeleteTransmutationEditorRow(ClassRecordTransmutationRule? rule)
    {
        // A null rule is ignored. The last remaining row cannot be deleted, so the table always
        // keeps at least one row.
        if (rule is null)
        {
            return;
        }

        if (ClassRecordTransmutationEditorRules.Count <= 1)
        {
            AppMessageBox.Show(
                "Please keep at least one transmutation row.",
                "Transmutation Table",
                System.Windows.MessageBoxImage.Information,
                null);
            return;
        }

        ClassRecordTransmutationEditorRules.Remove(rule);
    }

    [RelayCommand]
    private void OpenWithAwardsSetupPopup()
    {
        // The awards editor is loaded on open and cleared on close, in the same pattern as the
        // descriptor and transmutation editors.
        LoadWithAwardsEditorRules();
        IsWithAwardsSetupPopupOpen = true;
    }

    [RelayCommand]
    private void CloseWithAwardsSetupPopup()
    {
        IsWithAwardsSetupPopupOpen = false;
        WithAwardsEditorRules.Clear();
    }
}
