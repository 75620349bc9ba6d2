/*
 * Implements the class-record popup and command handlers of the main view model. It also holds the
 * helpers used to build a gradesheet workbook. The gradesheet helpers average three term grades
 * into a final grade, look up a remark label from the quarter remark rules, write trimmed text and
 * formatted numbers into ClosedXML cells, and pick file names and non-colliding output paths. Most
 * popup commands follow one pattern: refuse when no class entry is configured, load an editor
 * draft or collection, then set the open flag. Closing either reloads the draft or clears the
 * collection. Hover labels for HPS columns are stored per class index, quarter prefix and column,
 * and only labels that differ from the default are kept. Link-code commands persist codes, copy
 * them to the clipboard, or push records to the adviser service under a busy flag.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Application.Services;
using CyreDor.Core.Models;

namespace CyreDor.Application.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private static double? CalculateClassRecordGradesheetFinalGrade(IReadOnlyList<double?> termGrades)
    {
        // Only the first three entries count, and a null among them drops it from the list. So a
        // missing term, or fewer than three terms, leaves the count below three and gives no final
        // grade.
        var validTermGrades = termGrades
            .Take(3)
            .Where(grade => grade.HasValue)
            .Select(grade => grade!.Value)
            .ToList();

        if (validTermGrades.Count != 3)
        {
            return null;
        }

        // For example, terms 85, 90 and 88 average to 87.666…, which is stored as 87.67.
        return Math.Round(validTermGrades.Average(), 2, MidpointRounding.AwayFromZero);
    }

    private string ResolveClassRecordGradesheetRemark(double? finalGrade)
    {
        if (!finalGrade.HasValue)
        {
            return string.Empty;
        }

        // Remark bands are matched on the whole-number grade, rounding halves upward, so 74.5 is
        // tested as 75.
        var roundedGrade = (int)Math.Round(finalGrade.Value, 0, MidpointRounding.AwayFromZero);
        // Rules with blank labels are ignored. Sorting by MinGrade descending means overlapping
        // bands resolve to the highest band that contains the grade. If no band matches, the
        // remark is an empty string.
        return _quarterRemarksRules
            .Where(rule => !string.IsNullOrWhiteSpace(rule.Label))
            .OrderByDescending(rule => rule.MinGrade)
            .FirstOrDefault(rule => roundedGrade >= rule.MinGrade && roundedGrade <= rule.MaxGrade)
            ?.Label
            ?.Trim() ?? string.Empty;
    }

    private static void ClearClassRecordGradesheetStudentRow(IXLWorksheet worksheet, int row)
    {
        // Clears columns 3 through 11 (C to K) of the row. Only contents are cleared, so borders
        // and number formats from the template survive.
        worksheet.Range(worksheet.Cell(row, 3), worksheet.Cell(row, 11)).Clear(XLClearOptions.Contents);
    }

    private static void SetClassRecordGradesheetTextCell(IXLWorksheet worksheet, string cellReference, string value)
    {
        // Resolves the A1-style reference to row and column numbers so both overloads share one
        // write path.
        SetClassRecordGradesheetTextCell(worksheet, worksheet.Cell(cellReference).Address.RowNumber, worksheet.Cell(cellReference).Address.ColumnNumber, value);
    }

    private static void SetClassRecordGradesheetTextCell(IXLWorksheet worksheet, int row, int column, string value)
    {
        var cell = worksheet.Cell(row, column);
        cell.Clear(XLClearOptions.Contents);
        // Null text becomes an empty cell, and any other text is trimmed before it is stored.
        cell.Value = value?.Trim() ?? string.Empty;
    }

    private static void WriteClassRecordGradesheetNumber(IXLCell cell, double? value, bool forceWholeNumber = false)
    {
        cell.Clear(XLClearOptions.Contents);
        if (!value.HasValue)
        {
            // A missing value leaves an empty-string cell rather than a zero, so blank grades stay
            // visibly blank.
            cell.Value = string.Empty;
            return;
        }

        cell.Value = value.Value;
        // "0" shows a whole number, while "0.##" shows up to two decimals without trailing zeros.
        // For example, 87.50 displays as 87.5 and 87.00 as 87.
        cell.Style.NumberFormat.Format = forceWholeNumber ? "0" : "0.##";
    }

    private string BuildClassRecordGradesheetWorkbookFileName(ClassRecordEntry? selectedClass)
    {
        var classLabel = BuildClassRecordExportClassLabel(selectedClass);
        var quarterLabel = GetClassRecordQuarterLabel(SelectedClassRecordQuarterPrefix);
        // The combined name passes through SanitizeFileName, so characters from class or quarter
        // labels that are not allowed in file names are handled there.
        return SanitizeFileName($"Gradesheet_{classLabel}_{quarterLabel}.xlsx");
    }

    private string BuildClassRecordGradesheetGradeLevel(ClassRecordEntry? selectedClass)
    {
        // The selected class's grade level wins. The view model's own GradeLevel is the fallback
        // when no class is selected or its value is blank.
        var gradeLevel = selectedClass?.GradeLevel;
        if (string.IsNullOrWhiteSpace(gradeLevel))
        {
            gradeLevel = GradeLevel;
        }

        return NormalizeGradeLevelText(gradeLevel);
    }

    private string BuildClassRecordGradesheetSection(ClassRecordEntry? selectedClass)
    {
        // Uses the same fallback rule as the grade level. A null section from both sources becomes
        // an empty string.
        var section = selectedClass?.SectionName;
        if (string.IsNullOrWhiteSpace(section))
        {
            section = SectionName;
        }

        return section?.Trim() ?? string.Empty;
    }

    private static string GetUniqueOutputPath(string folderPath, string fileName, ISet<string>? reservedPaths = null)
    {
        var basePath = Path.Combine(folderPath, fileName);
        // reservedPaths lets a caller writing several files in one batch skip paths it has already
        // handed out but not yet created on disk. Matching follows the set's own comparer.
        if (!File.Exists(basePath) && (reservedPaths == null || !reservedPaths.Contains(basePath)))
        {
            return basePath;
        }

        var nameWithoutExtension = Path.GetFileNameWithoutExtension(fileName);
        var extension = Path.GetExtension(fileName);
        // Tries suffixes (2) through (999). For example, "Gradesheet.xlsx" becomes "Gradesheet
        // (2).xlsx" when the plain name is taken.
        for (var counter = 2; counter < 1000; counter++)
        {
            var candidate = Path.Combine(folderPath, $"{nameWithoutExtension} ({counter}){extension}");
            if (!File.Exists(candidate) && (reservedPaths == null || !reservedPaths.Contains(candidate)))
            {
                return candidate;
            }
        }

        // Once every numbered candidate is taken, a second-resolution timestamp suffix is used,
        // and that path is not checked for existence.
        return Path.Combine(folderPath, $"{nameWithoutExtension}_{DateTime.Now:yyyyMMddHHmmss}{extension}");
    }

    private static string EnsureExcelFileExtension(string fileName)
    {
        var normalized = fileName.Trim();
        // The comparison ignores case, so ".XLSX" is kept as it is, while "report" or "report.xls"
        // become "report.xlsx".
        if (!string.Equals(Path.GetExtension(normalized), ".xlsx", StringComparison.OrdinalIgnoreCase))
        {
            return Path.ChangeExtension(normalized, ".xlsx");
        }

        return normalized;
    }

    [RelayCommand]
    private void DownloadActiveQuarterTemplate()
    {
        // Both forwarding commands do nothing when no quarter view is active.
        if (ActiveQuarterView is { } quarterView)
        {
            quarterView.DownloadTemplateCommand.Execute(null);
        }
    }

    [RelayCommand]
    private void ExportActiveQuarterPdf()
    {
        if (ActiveQuarterView is { } quarterView)
        {
            quarterView.ExportPdfCommand.Execute(null);
        }
    }

    [RelayCommand]
    private void OpenSetupPopupIfNeeded()
    {
        if (!IsClassRecordMode)
        {
            return;
        }

        // The flag is set before any work, so only the first call in class-record mode goes on to
        // check the setup. Later calls return at once.
        if (_hasAttemptedAutoOpenSetupPopup)
        {
            return;
        }

        _hasAttemptedAutoOpenSetupPopup = true;
        EnsureVisibleSubjectCountMatchesFilledSubjects();
        // When no class setup exists, the setup popup flag is set to closed.
        if (!HasClassSetup())
        {
            IsSetupPopupOpen = false;
        }
    }

    [RelayCommand]
    private void HideSelectedClassRecordComponent()
    {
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
        // Editing components needs at least one saved class entry, because the draft is loaded
        // from configured entries.
        if (!HasConfiguredClassRecordEntries)
        {
            AppMessageBox.Show(
                "Please save at least one class entry first before editing components.",
                "No Class Available",
                MessageBoxImage.Warning);
            return;
        }

        // The draft is loaded before the flag is set, so the popup opens showing the current
        // component values.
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
                MessageBoxImage.Warning);
            return;
        }

        LoadEditClassRecordAssessmentWeightDraft();
        IsEditAssessmentWeightsPopupOpen = true;
    }

    [RelayCommand]
    private void ToggleClassRecordAdditionalGrade()
    {
        // Hiding the column asks for confirmation first, while showing it again takes effect
        // immediately.
        if (IsClassRecordAdditionalGradeEnabled)
        {
            var proceed = AppMessageBox.ShowChoice(
                "The Additional Grade column will be hidden. Saved additional points will remain included in Term Grade, and you can show the column again anytime.",
                "Hide Additional Grade",
                "Hide",
                "Cancel",
                MessageBoxImage.Warning);

            if (!proceed)
            {
                return;
            }
        }

        IsClassRecordAdditionalGradeEnabled = !IsClassRecordAdditionalGradeEnabled;
    }

    [RelayCommand]
    private void CloseEditComponentPopup()
    {
        IsEditComponentPopupOpen = false;
        // The draft is reloaded right after closing, so edits left in it are replaced rather than
        // carried into the next open.
        LoadEditClassRecordComponentDraft();
    }

    [RelayCommand]
    private void CloseEditAssessmentWeightsPopup()
    {
        IsEditAssessmentWeightsPopupOpen = false;
        // Uses the same close-then-reload order as the component popup, applied to the ST/TE
        // weight draft.
        LoadEditClassRecordAssessmentWeightDraft();
    }

    [RelayCommand]
    private void OpenEditHpsHintPopup()
    {
        LoadClassRecordHpsLabelEditorItems();
        IsEditHpsHintPopupOpen = true;
    }

    [RelayCommand]
    private void SaveHpsHintText()
    {
        foreach (var item in ClassRecordHpsLabelEditorItems)
        {
            // Editor text is trimmed before it is compared or stored, so labels that differ only
            // by surrounding spaces are saved as the same text.
            var labelText = (item.LabelText ?? string.Empty).Trim();
            var defaultLabel = BuildDefaultClassRecordHpsHoverLabel(item.AbsoluteIndex);
            var labelKey = CreateClassRecordHpsHoverLabelKey(item.AbsoluteIndex);

            // A blank label, or one equal to the default (compared case-sensitively), removes the
            // key. The dictionary therefore holds only overrides, and lookups fall back to the
            // default.
            if (string.IsNullOrWhiteSpace(labelText) || string.Equals(labelText, defaultLabel, StringComparison.Ordinal))
            {
                _classRecordHpsHoverLabels.Remove(labelKey);
            }
            else
            {
                _classRecordHpsHoverLabels[labelKey] = labelText;
            }
        }

        IsEditHpsHintPopupOpen = false;
        // The header rows are notified after all labels are written, so hover text updates once
        // with the final set.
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
        RefreshTestResultAnalysisTopRows();
        IsTestResultAnalysisPopupOpen = true;
    }

    [RelayCommand]
    private void CloseTestResultAnalysisPopup()
    {
        IsTestResultAnalysisPopupOpen = false;
    }

    public string GetClassRecordHpsHoverHintText(int absoluteIndex)
    {
        // Columns that are not editable always show the shared default hint, even if a label is
        // stored for them.
        if (!IsClassRecordEditableHpsColumn(absoluteIndex))
        {
            return DefaultClassRecordHpsHoverHintText;
        }

        // A stored label that is only whitespace falls through to the default, and a stored label
        // with content is returned trimmed.
        return _classRecordHpsHoverLabels.TryGetValue(CreateClassRecordHpsHoverLabelKey(absoluteIndex), out var label) && !string.IsNullOrWhiteSpace(label)
            ? label.Trim()
            : BuildDefaultClassRecordHpsHoverLabel(absoluteIndex);
    }

    private void LoadClassRecordHpsLabelEditorItems()
    {
        // Rebuilds the editor list from scratch on every open, listing only editable columns. Each
        // item is prefilled with the current effective hint text.
        ClassRecordHpsLabelEditorItems.Clear();
        for (var absoluteIndex = 0; absoluteIndex < ClassRecordComponentColumnCount; absoluteIndex++)
        {
            if (!IsClassRecordEditableHpsColumn(absoluteIndex))
            {
                continue;
            }

            ClassRecordHpsLabelEditorItems.Add(new ClassRecordHpsLabelEditorItem
            {
                AbsoluteIndex = absoluteIndex,
                ColumnName = BuildClassRecordHpsColumnName(absoluteIndex),
                LabelText = GetClassRecordHpsHoverHintText(absoluteIndex)
            });
        }
    }

    private string BuildClassRecordHpsHoverLabel(int absoluteIndex)
    {
        // Uses the same lookup as GetClassRecordHpsHoverHintText but without the editable-column
        // check, so any column index can return a stored label.
        return _classRecordHpsHoverLabels.TryGetValue(CreateClassRecordHpsHoverLabelKey(absoluteIndex), out var label) && !string.IsNullOrWhiteSpace(label)
            ? label.Trim()
            : BuildDefaultClassRecordHpsHoverLabel(absoluteIndex);
    }

    private (int ClassIndex, string QuarterPrefix, int ColumnIndex) CreateClassRecordHpsHoverLabelKey(int absoluteIndex)
    {
        // The key combines class, normalized quarter and column, so each class and quarter keeps
        // its own labels. A selection index of -1 (nothing selected) maps to class 0.
        return (Math.Max(0, SelectedClassRecordIndex), NormalizeClassRecordQuarterPrefix(SelectedClassRecordQuarterPrefix), absoluteIndex);
    }

    private string BuildDefaultClassRecordHpsHoverLabel(int absoluteIndex)
    {
        // Whatever the column, the value returned is the shared default hint text.
        _ = TryGetClassRecordHpsColumnInfo(absoluteIndex, out _, out _);
        return DefaultClassRecordHpsHoverHintText;
    }

    private string BuildClassRecordHpsColumnName(int absoluteIndex)
    {
        if (!TryGetClassRecordHpsColumnInfo(absoluteIndex, out var componentIndex, out var positionInComponent))
        {
            // Indexes that do not map to any component get a 1-based fallback name. For example,
            // index 4 becomes "Column 5".
            return $"Column {absoluteIndex + 1}";
        }

        return GetClassRecordHpsComponentName(componentIndex) + " - " + GetClassRecordHpsColumnLabel(componentIndex, positionInComponent);
    }

    private string GetClassRecordHpsComponentName(int componentIndex)
    {
        return componentIndex switch
        {
            0 => ClassRecordComponent1Name,
            1 => ClassRecordComponent2Name,
            2 => ClassRecordComponent3Name,
            _ => "Component"
        };
    }

    private static string GetClassRecordHpsColumnLabel(int componentIndex, int positionInComponent)
    {
        // The third component (index 2) takes its column labels from the quarterly assessment
        // label array when the position is in range. Other positions use a 1-based number, so
        // position 0 shows as "1".
        if (componentIndex == 2 && positionInComponent >= 0 && positionInComponent < ClassRecordQuarterlyAssessmentScoreLabels.Length)
        {
            return ClassRecordQuarterlyAssessmentScoreLabels[positionInComponent];
        }

        return (positionInComponent + 1).ToString(CultureInfo.InvariantCulture);
    }

    private static bool IsClassRecordEditableHpsColumn(int absoluteIndex)
    {
        // A column is editable only when it falls within its component's input count and is not
        // excluded. Every in-range position of component 2 is excluded, so only columns of
        // components 0 and 1 can pass.
        return TryGetClassRecordHpsColumnInfo(absoluteIndex, out var componentIndex, out var positionInComponent)
            && positionInComponent >= 0
            && positionInComponent < ClassRecordHpsComponentInputCounts[componentIndex]
            && !IsClassRecordExcludedHpsHoverColumn(componentIndex, positionInComponent);
    }

    private static bool IsClassRecordExcludedHpsHoverColumn(int componentIndex, int positionInComponent)
    {
        return componentIndex == 2 && positionInComponent >= 0 && positionInComponent < ClassRecordHpsComponentInputCounts[componentIndex];
    }

    private static bool TryGetClassRecordHpsColumnInfo(int absoluteIndex, out int componentIndex, out int positionInComponent)
    {
        componentIndex = -1;
        positionInComponent = -1;

        // Indexes outside the component column range are rejected before the walk, and both
        // outputs stay at -1.
        if (absoluteIndex < 0 || absoluteIndex >= ClassRecordComponentColumnCount)
        {
            return false;
        }

        var cursor = 0;
        // Walks cumulative display counts to find which component owns the index. For example, if
        // the first two counts were 3 and 4, index 5 falls in [3, 7) and maps to component 1,
        // position 2.
        for (var index = 0; index < ClassRecordHpsComponentDisplayCounts.Length; index++)
        {
            var count = ClassRecordHpsComponentDisplayCounts[index];
            if (absoluteIndex >= cursor && absoluteIndex < cursor + count)
            {
                componentIndex = index;
                positionInComponent = absoluteIndex - cursor;
                return true;
            }

            cursor += count;
        }

        return false;
    }

    [RelayCommand]
    private void OpenEditDescriptorPopup()
    {
        if (!HasConfiguredClassRecordEntries)
        {
            AppMessageBox.Show(
                "Please save at least one class entry first before editing descriptors.",
                "No Class Available",
                MessageBoxImage.Warning);
            return;
        }

        // The editor rules are loaded before the flag is set, so the popup opens with the current
        // descriptors.
        LoadClassRecordDescriptorEditorRules();
        IsEditDescriptorPopupOpen = true;
    }

    [RelayCommand]
    private void OpenTransmutationTablePopup()
    {
        if (!HasConfiguredClassRecordEntries)
        {
            AppMessageBox.Show(
                "Please save at least one class entry first before editing the transmutation table.",
                "No Class Available",
                MessageBoxImage.Warning);
            return;
        }

        LoadClassRecordTransmutationEditorRules();
        IsTransmutationTablePopupOpen = true;
    }

    [RelayCommand]
    private void GenerateSubjectTeacherRecordLinkCode()
    {
        // The status text and a message box both explain the guard, so the reason stays visible on
        // the page after the box is dismissed.
        if (!HasConfiguredClassRecordEntries)
        {
            SubjectTeacherRecordLinkStatus = "Set up and select a subject teacher class record first.";
            AppMessageBox.Show(
                "Please set up at least one subject teacher class record first.",
                "No Class Record Available",
                MessageBoxImage.Warning);
            return;
        }

        // The visible rows are rebuilt on each run. Only entries that pass
        // IsClassRecordEntryComplete get a code row.
        SubjectTeacherRecordLinkCodeRows.Clear();
        foreach (var classEntry in ConfiguredClassRecordEntries.Where(IsClassRecordEntryComplete))
        {
            var storedRow = EnsureSubjectTeacherRecordCode(classEntry);
            SubjectTeacherRecordLinkCodeRows.Add(new SubjectTeacherRecordLinkCodeRow(storedRow.SubjectName, storedRow.GradeLevel, storedRow.SectionName, storedRow.TeacherName, storedRow.LinkCode, storedRow.UpdatedAt));
        }

        // The store is saved once after the loop, so codes obtained for every entry are persisted
        // together before the display is refreshed.
        SubjectTeacherRecordCodeStoreService.SaveForCurrentUser(_subjectTeacherRecordCodeStore);
        RefreshSubjectTeacherRecordLinkCode();

        SubjectTeacherRecordLinkStatus = $"Generated {SubjectTeacherRecordLinkCodeRows.Count} subject record link code(s).";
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
        // A missing row or an empty code only updates the status, and nothing is copied.
        if (row == null || string.IsNullOrWhiteSpace(row.LinkCode))
        {
            SubjectTeacherRecordLinkStatus = "Select a subject link code to copy.";
            return;
        }

        Clipboard.SetText(row.LinkCode);
        SubjectTeacherRecordLinkStatus = "Copied " + row.SubjectName + " Link Code: " + row.LinkCode;
    }

    [RelayCommand]
    private void CopyAllSubjectTeacherRecordLinkCodes()
    {
        if (SubjectTeacherRecordLinkCodeRows.Count == 0)
        {
            SubjectTeacherRecordLinkStatus = "Generate subject teacher record link codes first.";
            return;
        }

        var builder = new StringBuilder();
        builder.AppendLine("CyreDor Subject Teacher Record Link Codes");
        foreach (var row in SubjectTeacherRecordLinkCodeRows)
        {
            // Each row becomes one "Subject | GradeSection | Code" line under a header line. The
            // final Trim removes the trailing newline before the text is copied.
            builder.Append(row.SubjectName)
                .Append(" | ")
                .Append(row.GradeSection)
                .Append(" | ")
                .Append(row.LinkCode)
                .AppendLine();
        }

        Clipboard.SetText(builder.ToString().Trim());
        SubjectTeacherRecordLinkStatus = $"Copied {SubjectTeacherRecordLinkCodeRows.Count} subject link code(s).";
    }

    [RelayCommand]
    private async Task SyncSubjectTeacherRecordLinksToAdviser()
    {
        // The busy flag makes repeated clicks while a sync is running return without starting a
        // second request.
        if (IsSyncingSubjectTeacherRecordLink)
        {
            return;
        }

        if (!HasConfiguredClassRecordEntries)
        {
            SubjectTeacherRecordLinkStatus = "Set up a subject teacher class record before syncing to Adviser.";
            AppMessageBox.Show(
                "Please set up at least one subject teacher class record first.",
                "No Class Record Available",
                MessageBoxImage.Warning);
            return;
        }

        var syncStatus = ExternalSyncService.GetStatus();
        if (!syncStatus.IsConfigured)
        {
            SubjectTeacherRecordLinkStatus = "Online Adviser sync is not configured on this computer. Use Copy All to share link codes manually.";
            // Raises change notices for the sync-configured flag and tooltip so the view re-reads
            // them after the status check.
            OnPropertyChanged(nameof(IsSubjectTeacherRecordOnlineSyncConfigured));
            OnPropertyChanged(nameof(SubjectTeacherRecordOnlineSyncTooltip));
            return;
        }

        if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
        {
            SubjectTeacherRecordLinkStatus = "No internet connection. Connect to the internet, then sync again.";
            AppMessageBox.Show(
                "CyreDor cannot sync to Adviser because the internet is not available.",
                "Adviser Sync Offline",
                MessageBoxImage.Warning);
            return;
        }

        // The finally block clears the busy flag on every exit from this block, including the
        // early returns and any exception thrown by the sync call.
        try
        {
            IsSyncingSubjectTeacherRecordLink = true;
            SubjectTeacherRecordLinkStatus = "Preparing subject teacher records for online adviser sync...";

            var payload = BuildSubjectTeacherRecordToAdviserPayload();
            // A null payload and an empty payload are treated the same, and neither one reaches
            // the service.
            if (payload == null || payload.Records.Count == 0)
            {
                SubjectTeacherRecordLinkStatus = "No complete subject teacher records are ready to sync.";
                AppMessageBox.Show(
                    "Please complete at least one subject, grade level, and section before syncing to Adviser.",
                    "Nothing to Sync",
                    MessageBoxImage.Warning);
                return;
            }

            SubjectTeacherRecordLinkStatus = $"Syncing {payload.Records.Count} subject record(s) online to Adviser...";
            var result = await ExternalSyncService.SyncSubjectTeacherRecordToAdviserAsync(payload);
            // A failed result shows the service's own message both in the status line and in a
            // warning box.
            if (!result.IsSuccess)
            {
                SubjectTeacherRecordLinkStatus = result.Message;
                AppMessageBox.Show(
                    result.Message,
                    "Adviser Sync Failed",
                    MessageBoxImage.Warning);
                return;
            }

            SubjectTeacherRecordLinkStatus = $"Synced {result.SyncedCount} subject record(s) online to Adviser.";
            AppMessageBox.Show(
                SubjectTeacherRecordLinkStatus,
                "Adviser Sync Complete",
                MessageBoxImage.Information);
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
        // Clearing the editor rules on close means the next open starts from a fresh load.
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
        // Only the editor collection is replaced by the defaults here. Nothing is stored until the
        // table is saved.
        ClassRecordTransmutationEditorRules.Clear();
        foreach (var rule in CreateDefaultClassRecordTransmutationRules())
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
        if (rule == null)
        {
            AddTransmutationEditorRow();
            return;
        }

        // IndexOf returns -1 for a rule not in the list, which gives index 0. The guard then
        // appends the new row at the end instead of inserting it at the top.
        var index = ClassRecordTransmutationEditorRules.IndexOf(rule) + 1;
        if (index <= 0 || index > ClassRecordTransmutationEditorRules.Count)
        {
            ClassRecordTransmutationEditorRules.Add(new ClassRecordTransmutationRule());
            return;
        }

        ClassRecordTransmutationEditorRules.Insert(index, new ClassRecordTransmutationRule());
    }

    [RelayCommand]
    private void DeleteTransmutationEditorRow(ClassRecordTransmutationRule? rule)
    {
        if (rule == null)
        {
            return;
        }

        // At least one row must remain, so deleting the last row shows a notice instead. A rule
        // that is not in the collection is simply not removed.
        if (ClassRecordTransmutationEditorRules.Count <= 1)
        {
            AppMessageBox.Show(
                "Please keep at least one transmutation row.",
                "Transmutation Table",
                MessageBoxImage.Information);
            return;
        }

        ClassRecordTransmutationEditorRules.Remove(rule);
    }

    [RelayCommand]
    private void OpenWithAwardsSetupPopup()
    {
        // Editor rules are loaded on open and cleared on close, following the descriptor popup
        // pattern.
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
