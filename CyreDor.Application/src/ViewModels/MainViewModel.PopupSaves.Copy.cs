/*
 * Commits the class-record popup editors (component setup, ST/TE weights, descriptors,
 * transmutation table and award ranges) into stored settings, and builds default grid rows and
 * test-analysis sections. Each save command first validates the whole draft and stops with a
 * warning at the first problem, before anything stored is touched. Only after every check passes
 * does it write to the selected entry or replace a rules collection. It then bumps a version
 * counter, closes its popup and, for list editors, clears the editor rows. The component save can
 * also copy the committed setup to other selected class tabs, but only after the user confirms.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Application.Services;

namespace CyreDor.Application.ViewModels;

public partial class MainViewModel : ObservableObject
{
    [RelayCommand]
    private void SaveClassRecordComponentsAndClose()
    {
        // The entry is read once into a local, so every write below goes to the same tab even if
        // the selection changes while a confirmation dialog is open.
        var selectedEntry = SelectedClassRecordEntry;
        if (selectedEntry is null)
        {
            AppMessageBox.Show(
                "Please select a class tab before saving component changes.",
                "No Class Selected",
                MessageBoxImage.Warning);
            return;
        }

        if (!AreEditClassRecordComponentInputsComplete())
        {
            AppMessageBox.Show(
                "Please complete Component 1 to Component 3 with names and numeric percentages.",
                "Incomplete Component Setup",
                MessageBoxImage.Warning);
            return;
        }

        if (!IsEditClassRecordComponentPercentageTotalValid)
        {
            AppMessageBox.Show(
                $"The total component percentage must be exactly 100%. Current total: {EditClassRecordComponentPercentageTotalText}.",
                "Invalid Component Percentage",
                MessageBoxImage.Warning);
            return;
        }

        // Every enabled sub-component column must pass its editor's validation.
        (bool enabled, ClassRecordSubComponentEditor groups)[] subComponentEnablements =
        [
            (EditClassRecordComponent1SubComponentsEnabled, EditClassRecordComponent1SubComponents),
            (EditClassRecordComponent2SubComponentsEnabled, EditClassRecordComponent2SubComponents),
            (EditClassRecordComponent3SubComponentsEnabled, EditClassRecordComponent3SubComponents)
        ];
        for (var zoneIndex = 0; zoneIndex < subComponentEnablements.Length; zoneIndex++)
        {
            if (subComponentEnablements[zoneIndex].enabled &&
                !subComponentEnablements[zoneIndex].groups.TryValidate(out var validationError))
            {
                AppMessageBox.Show(
                    validationError!,
                    $"Component {zoneIndex + 1} Sub-components",
                    MessageBoxImage.Warning);
                return;
            }
        }

        // Optionally carry the same component setup (names, percentages,
        // sub-component layouts) over to other configured subjects. Only
        // existing class tabs other than the selected one are targets.
        var applyTargets = EditClassRecordComponentTargets
            .Where(choice => choice.IsSelected
                && ConfiguredClassRecordEntries.Contains(choice.Entry)
                && !ReferenceEquals(choice.Entry, selectedEntry))
            .Select(choice => choice.Entry)
            .Distinct()
            .ToArray();
        if (applyTargets.Length > 0)
        {
            // The count drives the wording: 1 target reads "1 other subject", 3 read "3 other
            // subjects". Cancelling returns before the selected entry is written, so declining the
            // copy also discards this save.
            var copyConfirmed = AppMessageBox.ShowChoice(
                $"Apply this component setup to {applyTargets.Length} other subject{(applyTargets.Length == 1 ? string.Empty : "s")}? Their component settings will be replaced; existing scores will remain.",
                "Apply to Other Subjects",
                "Apply",
                "Cancel",
                MessageBoxImage.Warning);
            if (!copyConfirmed)
            {
                return;
            }
        }

        // The flag is raised only around the entry writes; the finally lowers it even if a setter
        // or copy throws, so it never stays set after this method returns.
        _isApplyingClassRecordComponentSettings = true;
        try
        {
            // Each name goes through NormalizeClassRecordComponentName with two fixed labels
            // alongside the edited text, and each percentage through
            // NormalizeClassRecordPercentageText, so stored values are the normalized forms, not
            // the raw draft.
            selectedEntry.Component1Name = NormalizeClassRecordComponentName(
                EditClassRecordComponent1Name,
                "Written/ Oral Works",
                "WRITTEN WORKS");
            selectedEntry.Component2Name = NormalizeClassRecordComponentName(
                EditClassRecordComponent2Name,
                "Product/ Performance Tasks",
                "PERFORMANCE TASKS");
            selectedEntry.Component3Name = NormalizeClassRecordComponentName(
                EditClassRecordComponent3Name,
                "Summative Tests and Term Examinations",
                "QUARTERLY ASSESSMENT");
            selectedEntry.Component1Percentage = NormalizeClassRecordPercentageText(EditClassRecordComponent1Percentage);
            selectedEntry.Component2Percentage = NormalizeClassRecordPercentageText(EditClassRecordComponent2Percentage);
            selectedEntry.Component3Percentage = NormalizeClassRecordPercentageText(EditClassRecordComponent3Percentage);
            selectedEntry.Component1SubComponentsEnabled = EditClassRecordComponent1SubComponentsEnabled;
            selectedEntry.Component2SubComponentsEnabled = EditClassRecordComponent2SubComponentsEnabled;
            selectedEntry.Component3SubComponentsEnabled = EditClassRecordComponent3SubComponentsEnabled;

            // Enabled sub-component columns take the edited layout; disabled
            // ones keep their stored definition untouched.
            if (EditClassRecordComponent1SubComponentsEnabled)
            {
                // ToDefinition turns each editor group into a stored definition inside a new list,
                // so later edits in the editor do not alter the saved list object.
                selectedEntry.Component1SubComponents = EditClassRecordComponent1SubComponents.Groups
                    .Select(group => group.ToDefinition())
                    .ToList();
            }

            if (EditClassRecordComponent2SubComponentsEnabled)
            {
                selectedEntry.Component2SubComponents = EditClassRecordComponent2SubComponents.Groups
                    .Select(group => group.ToDefinition())
                    .ToList();
            }

            if (EditClassRecordComponent3SubComponentsEnabled)
            {
                selectedEntry.Component3SubComponents = EditClassRecordComponent3SubComponents.Groups
                    .Select(group => group.ToDefinition())
                    .ToList();
            }

            // Copying happens after the selected entry is fully written, because
            // CopyClassRecordComponentSettings reads from that entry; run earlier, targets would
            // get the old setup.
            foreach (var targetEntry in applyTargets)
            {
                CopyClassRecordComponentSettings(selectedEntry, targetEntry);
            }
        }
        finally
        {
            _isApplyingClassRecordComponentSettings = false;
        }

        // These follow-up calls run only on a successful save, after the flag is lowered. Among
        // them, ClassRecordAssessmentWeightsVersion is bumped here too, not only in the ST/TE
        // save.
        LoadEditClassRecordComponentDraft();
        NotifyClassRecordComponentSettingsChanged();
        ApplyClassRecordComponentPercentagesToHeaderRows();
        ClassRecordAssessmentWeightsVersion++;
        IsEditComponentPopupOpen = false;
    }

    /// <summary>
    /// Overwrites every component setting on the target from the source, but never touches scores.
    /// All three sub-component lists are copied whether or not their column is enabled, so a
    /// source's stored layout for a disabled column also replaces the target's. Each group is
    /// passed through Clone into a fresh List, so source and target never share a list instance.
    /// </summary>
    private static void CopyClassRecordComponentSettings(ClassRecordEntry source, ClassRecordEntry target)
    {
        target.Component1Name = source.Component1Name;
        target.Component2Name = source.Component2Name;
        target.Component3Name = source.Component3Name;
        target.Component1Percentage = source.Component1Percentage;
        target.Component2Percentage = source.Component2Percentage;
        target.Component3Percentage = source.Component3Percentage;
        target.Component1SubComponentsEnabled = source.Component1SubComponentsEnabled;
        target.Component2SubComponentsEnabled = source.Component2SubComponentsEnabled;
        target.Component3SubComponentsEnabled = source.Component3SubComponentsEnabled;
        target.Component1SubComponents = source.Component1SubComponents
            .Select(group => group.Clone())
            .ToList();
        target.Component2SubComponents = source.Component2SubComponents
            .Select(group => group.Clone())
            .ToList();
        target.Component3SubComponents = source.Component3SubComponents
            .Select(group => group.Clone())
            .ToList();
    }

    /// <summary>
    /// Same validate-then-write pattern as the component save, for the three ST/TE weights: no tab,
    /// incomplete inputs or a total other than 100% each warn and return before the entry changes.
    /// </summary>
    [RelayCommand]
    private void SaveClassRecordAssessmentWeightsAndClose()
    {
        var selectedEntry = SelectedClassRecordEntry;
        if (selectedEntry is null)
        {
            AppMessageBox.Show(
                "Please select a class tab before saving ST/TE percentages.",
                "No Class Selected",
                MessageBoxImage.Warning);
            return;
        }

        if (!AreEditClassRecordAssessmentWeightInputsComplete())
        {
            AppMessageBox.Show(
                "Please complete ST1, ST2, and TE with numeric percentages.",
                "Incomplete ST/TE Setup",
                MessageBoxImage.Warning);
            return;
        }

        if (!IsEditClassRecordAssessmentWeightTotalValid)
        {
            AppMessageBox.Show(
                $"The total ST/TE percentage must be exactly 100%. Current total: {EditClassRecordAssessmentWeightTotalText}.",
                "Invalid ST/TE Percentage",
                MessageBoxImage.Warning);
            return;
        }

        // Only these three percentages are written, normalized; no copy to other tabs and no flag
        // is involved here.
        selectedEntry.AssessmentSt1Percentage = NormalizeClassRecordPercentageText(EditClassRecordAssessmentSt1Percentage);
        selectedEntry.AssessmentSt2Percentage = NormalizeClassRecordPercentageText(EditClassRecordAssessmentSt2Percentage);
        selectedEntry.AssessmentTePercentage = NormalizeClassRecordPercentageText(EditClassRecordAssessmentTePercentage);

        // Reloads the draft, notifies, then closes the popup, in that order.
        LoadEditClassRecordAssessmentWeightDraft();
        NotifyClassRecordAssessmentWeightsChanged();
        IsEditAssessmentWeightsPopupOpen = false;
    }

    /// <summary>
    /// Each row needs a non-blank trimmed name and parsed grades with 0 &lt;= min &lt;= max &lt;=
    /// 100; one bad row rejects the whole save and leaves ClassRecordDescriptorRules unchanged.
    /// Ranges are not checked against each other here. An empty editor list passes the loop and
    /// saves an empty rule set.
    /// </summary>
    [RelayCommand]
    private void SaveClassRecordDescriptorsAndClose()
    {
        var normalizedRules = new List<ClassRecordDescriptorRule>();
        foreach (var draft in ClassRecordDescriptorEditorRules)
        {
            var name = (draft.DescriptorName ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(name) ||
                !TryParsePercentageValue(draft.MinGrade, out var minGrade) ||
                !TryParsePercentageValue(draft.MaxGrade, out var maxGrade) ||
                minGrade < 0 || maxGrade > 100 || minGrade > maxGrade)
            {
                AppMessageBox.Show(
                    "Please complete every descriptor with a valid name and grade range from 0 to 100.",
                    "Invalid Descriptor Setup",
                    MessageBoxImage.Warning);
                return;
            }

            // Grades are stored as invariant text with up to two decimals: 74.456 becomes "74.46"
            // and 80 becomes "80", so stored strings do not depend on the UI culture.
            normalizedRules.Add(new ClassRecordDescriptorRule(
                minGrade.ToString("0.##", CultureInfo.InvariantCulture),
                maxGrade.ToString("0.##", CultureInfo.InvariantCulture),
                name,
                NormalizeClassRecordDescriptorColor(draft.TextColor)));
        }

        ClassRecordDescriptorRules.Clear();
        // Rules are stored sorted by minimum grade; a MinGrade that fails to parse sorts as 0,
        // ahead of the rest.
        foreach (var rule in normalizedRules.OrderBy(rule => TryParsePercentageValue(rule.MinGrade, out var parsed) ? parsed : 0))
        {
            ClassRecordDescriptorRules.Add(rule);
        }

        ClassRecordDescriptorRulesVersion++;
        IsEditDescriptorPopupOpen = false;
        // The editor rows are cleared only after the committed rules are in place, so a failed
        // save keeps the user's draft for correction.
        ClassRecordDescriptorEditorRules.Clear();
    }

    /// <summary>
    /// Validates each row's initial range and transmuted grade (all 0-100, min &lt;= max), then
    /// requires at least one row and no overlapping ranges, before replacing
    /// ClassRecordTransmutationRules.
    /// </summary>
    [RelayCommand]
    private void SaveTransmutationTableAndClose()
    {
        var parsedRules = new List<(ClassRecordTransmutationRule Rule, double Minimum, double Maximum)>();
        foreach (var draft in ClassRecordTransmutationEditorRules)
        {
            if (!TryParsePercentageValue(draft.InitialMin, out var minimum) ||
                !TryParsePercentageValue(draft.InitialMax, out var maximum) ||
                !TryParsePercentageValue(draft.TransmutedGrade, out var transmutedGrade) ||
                minimum < 0 || maximum > 100 || transmutedGrade < 0 || transmutedGrade > 100 ||
                minimum > maximum)
            {
                AppMessageBox.Show(
                    "Please complete every transmutation row with valid numeric values from 0 to 100. The initial minimum must not be greater than the initial maximum.",
                    "Invalid Transmutation Table",
                    MessageBoxImage.Warning);
                return;
            }

            // The numbers are kept beside the formatted rule so the overlap check compares doubles
            // rather than strings. The transmuted grade is rounded to a whole number with midpoint
            // away from zero, so 74.5 is stored as "75" and 74.4 as "74".
            parsedRules.Add((
                new ClassRecordTransmutationRule(
                    minimum.ToString("0.##", CultureInfo.InvariantCulture),
                    maximum.ToString("0.##", CultureInfo.InvariantCulture),
                    Math.Round(transmutedGrade, 0, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture)),
                minimum,
                maximum));
        }

        if (parsedRules.Count == 0)
        {
            AppMessageBox.Show(
                "Please keep at least one transmutation row before saving.",
                "Invalid Transmutation Table",
                MessageBoxImage.Warning);
            return;
        }

        // After sorting by minimum then maximum, only adjacent pairs need checking. Ranges are
        // inclusive, so 60-74.99 followed by 75-100 passes, but 60-75 followed by 75-100 fails
        // because 75 <= 75.
        var orderedRules = parsedRules.OrderBy(rule => rule.Minimum).ThenBy(rule => rule.Maximum).ToList();
        for (var index = 1; index < orderedRules.Count; index++)
        {
            if (orderedRules[index].Minimum <= orderedRules[index - 1].Maximum)
            {
                AppMessageBox.Show(
                    "Please make sure the initial grade ranges do not overlap.",
                    "Overlapping Transmutation Ranges",
                    MessageBoxImage.Warning);
                return;
            }
        }

        ClassRecordTransmutationRules.Clear();
        foreach (var rule in orderedRules)
        {
            ClassRecordTransmutationRules.Add(rule.Rule);
        }

        ClassRecordTransmutationRulesVersion++;
        IsTransmutationTablePopupOpen = false;
        ClassRecordTransmutationEditorRules.Clear();
        // Raised only after the new table is committed, so handlers see the replaced rules; the
        // null-conditional makes it a no-op with no subscribers.
        ClassRecordHeaderRowsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Builds award ranges from the editor rows with the same rules as descriptors, but fully blank
    /// rows are skipped, at least one range must remain, and ranges may not overlap.
    /// </summary>
    [RelayCommand]
    private void SaveWithAwardsSetupAndClose()
    {
        var normalizedRules = new List<AwardDescriptorRule>();
        var parsedRules = new List<(AwardDescriptorRule Rule, double Minimum, double Maximum)>();
        foreach (var draft in WithAwardsEditorRules)
        {
            var descriptorName = (draft.DescriptorName ?? string.Empty).Trim();
            var minValue = (draft.MinGrade ?? string.Empty).Trim();
            var maxValue = (draft.MaxGrade ?? string.Empty).Trim();
            // A row is ignored only when name, min and max are all blank after trimming; a row
            // with just a name fails parsing below and rejects the save.
            if (string.IsNullOrWhiteSpace(descriptorName) &&
                string.IsNullOrWhiteSpace(minValue) &&
                string.IsNullOrWhiteSpace(maxValue))
            {
                continue;
            }

            // A row with grades but no name passes here; the descriptor check further down catches
            // it with its own message.
            if (!TryParsePercentageValue(draft.MinGrade, out var minGrade) ||
                !TryParsePercentageValue(draft.MaxGrade, out var maxGrade) ||
                minGrade < 0 || maxGrade > 100 || minGrade > maxGrade)
            {
                AppMessageBox.Show(
                    "Please complete every award with a valid descriptor and grade range from 0 to 100.",
                    "Invalid With Awards Setup",
                    MessageBoxImage.Warning);
                return;
            }

            var rule = new AwardDescriptorRule(
                minGrade.ToString("0.##", CultureInfo.InvariantCulture),
                maxGrade.ToString("0.##", CultureInfo.InvariantCulture),
                descriptorName);
            normalizedRules.Add(rule);
            parsedRules.Add((rule, minGrade, maxGrade));
        }

        if (normalizedRules.Count == 0)
        {
            AppMessageBox.Show(
                "Please keep at least one award range before saving.",
                "Invalid With Awards Setup",
                MessageBoxImage.Warning);
            return;
        }

        // Sorting by minimum then maximum puts any overlap between neighbours. For example,
        // 85-89.99 and 90-100 pass, while 85-90 and 90-100 are rejected.
        var orderedRules = parsedRules
            .OrderBy(range => range.Minimum)
            .ThenBy(range => range.Maximum)
            .ToList();
        for (var index = 1; index < orderedRules.Count; index++)
        {
            var previous = orderedRules[index - 1];
            var current = orderedRules[index];

            // Ranges are inclusive at both ends (90-95 and 95-100 each admit
            // a grade of 95), so a shared boundary counts as an overlap.
            if (current.Minimum <= previous.Maximum)
            {
                AppMessageBox.Show(
                    $"Grade range conflict: {FormatGradeRange(previous.Minimum, previous.Maximum)} overlaps with " +
                    $"{FormatGradeRange(current.Minimum, current.Maximum)}. Ranges are inclusive, so the same grade " +
                    "cannot belong to two awards. Please adjust the Min Grade or Max Grade before saving.",
                    "Overlapping Award Ranges",
                    MessageBoxImage.Warning);
                return;
            }
        }

        // This runs after the overlap test, so a row with a range but a blank name is reported
        // only once the ranges themselves are valid.
        if (normalizedRules.Any(rule => string.IsNullOrWhiteSpace(rule.DescriptorName)))
        {
            AppMessageBox.Show(
                "Please enter an award descriptor for every completed grade range.",
                "Invalid With Awards Setup",
                MessageBoxImage.Warning);
            return;
        }

        // Rules are persisted in sorted range order, not editor order.
        var persistedRules = orderedRules.Select(range => range.Rule).ToList();

        WithAwardsRules.Clear();
        foreach (var rule in persistedRules)
        {
            WithAwardsRules.Add(rule);
        }

        // PadWithAwardsRules runs on the collection after the user's ranges are added, so whatever
        // it appends comes after them.
        PadWithAwardsRules(WithAwardsRules);
        WithAwardsRulesVersion++;
        IsWithAwardsSetupPopupOpen = false;
        WithAwardsEditorRules.Clear();
    }

    /// <summary>
    /// Both hide commands close the component popup whether or not the selected label matched a
    /// known component.
    /// </summary>
    [RelayCommand]
    private void HideSelectedClassRecordComponentAndClose()
    {
        SetSelectedClassRecordComponentHidden(true);
        IsEditComponentPopupOpen = false;
    }

    [RelayCommand]
    private void UnhideSelectedClassRecordComponentAndClose()
    {
        SetSelectedClassRecordComponentHidden(false);
        IsEditComponentPopupOpen = false;
    }

    /// <summary>
    /// Each component is recognised by its long or short label, so either naming style toggles the
    /// same flag. Any other value, including null, matches no case and changes nothing.
    /// </summary>
    private void SetSelectedClassRecordComponentHidden(bool hidden)
    {
        switch (SelectedClassRecordComponent)
        {
            case "Written/ Oral Works":
            case "Written Works":
                IsWrittenWorksComponentHidden = hidden;
                break;
            case "Product/ Performance Tasks":
            case "Performance Tasks":
                IsPerformanceTasksComponentHidden = hidden;
                break;
            case "Summative Tests and Term Examinations":
            case "Quarterly Assessment":
                IsQuarterlyAssessmentComponentHidden = hidden;
                break;
        }
    }

    /// <summary>
    /// A row of ClassRecordComponentColumnCount nulls, one per component column.
    /// </summary>
    private static ObservableCollection<double?> CreateClassRecordSupplementRow()
    {
        return new ObservableCollection<double?>(Enumerable.Repeat<double?>(null, ClassRecordComponentColumnCount));
    }

    private static ObservableCollection<double?> CreateClassRecordGradedRow()
    {
        return new ObservableCollection<double?>(CreateDefaultClassRecordGradedValues());
    }

    /// <summary>
    /// Starts with every column null, then sets 1 in the columns that
    /// IsDefaultClassRecordGradedColumn accepts.
    /// </summary>
    private static List<double?> CreateDefaultClassRecordGradedValues()
    {
        var values = Enumerable.Repeat<double?>(null, ClassRecordComponentColumnCount).ToList();
        for (var columnIndex = 0; columnIndex < ClassRecordComponentColumnCount; columnIndex++)
        {
            if (IsDefaultClassRecordGradedColumn(columnIndex))
            {
                values[columnIndex] = 1d;
            }
        }

        return values;
    }

    /// <summary>
    /// Accepts indices 0-9 and 13 through ClassRecordSummaryDescriptorColumn inclusive; 10, 11 and
    /// 12 return false, as do negatives and anything past that column, so those stay null in a
    /// default graded row.
    /// </summary>
    private static bool IsDefaultClassRecordGradedColumn(int absoluteIndex)
    {
        return (absoluteIndex >= 0 && absoluteIndex <= 9) ||
               (absoluteIndex >= 13 && absoluteIndex <= ClassRecordSummaryDescriptorColumn);
    }

    /// <summary>
    /// Sections are returned in a fixed order: the untitled top block, then criterion-referenced,
    /// norm-referenced and other-info.
    /// </summary>
    private static ObservableCollection<TestResultAnalysisSection> CreateDefaultTestResultAnalysisSections()
    {
        return new ObservableCollection<TestResultAnalysisSection>
        {
            CreateTopTestResultAnalysisSection(),
            CreateCriterionReferencedAnalysisSection(),
            CreateNormReferencedAnalysisSection(),
            CreateOtherInfoAnalysisSection()
        };
    }

    /// <summary>
    /// The title is empty and the count is 2; the labels written below use indices 0 and 1, each
    /// below the count passed to the constructor.
    /// </summary>
    private static TestResultAnalysisSection CreateTopTestResultAnalysisSection()
    {
        var section = new TestResultAnalysisSection(string.Empty, 2);
        section.Rows[0].RowLabel = "Number of Examinees";
        section.Rows[1].RowLabel = "Highest Possible Score";
        return section;
    }

    private static TestResultAnalysisSection CreateCriterionReferencedAnalysisSection()
    {
        // The two "Percentage" rows follow their count rows, so one label appears twice and the
        // rows are told apart only by position.
        var section = new TestResultAnalysisSection("CRITERION-REFERENCED", 4);
        section.Rows[0].RowLabel = "Got 75% & above";
        section.Rows[1].RowLabel = "Percentage";
        section.Rows[2].RowLabel = "Got below 75%";
        section.Rows[3].RowLabel = "Percentage";
        return section;
    }

    private static TestResultAnalysisSection CreateNormReferencedAnalysisSection()
    {
        // Four labelled rows, indexed 0-3 to match the count of 4 passed in.
        var section = new TestResultAnalysisSection("NORM-REFERENCED", 4);
        section.Rows[0].RowLabel = "Mean";
        section.Rows[1].RowLabel = "Median";
        section.Rows[2].RowLabel = "SD";
        section.Rows[3].RowLabel = "MPS/PL";
        return section;
    }

    private static TestResultAnalysisSection CreateOtherInfoAnalysisSection()
    {
        // Three labelled rows, matching the count of 3.
        var section = new TestResultAnalysisSection("OTHER INFO", 3);
        section.Rows[0].RowLabel = "Highest Score";
        section.Rows[1].RowLabel = "Lowest Score";
        section.Rows[2].RowLabel = "Total Score";
        return section;
    }
}
