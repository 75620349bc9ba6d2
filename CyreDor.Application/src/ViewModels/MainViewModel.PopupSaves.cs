/*
 * Turns the class-record editing popups' draft input into saved settings. It also builds the
 * default rows and sections that new class records start with. Each save command follows the same
 * path: validate the editor draft, stop with a warning on the first problem, normalize the values
 * into saved form, publish them, then close the popup. Component settings go to the selected entry
 * and can be copied to other configured entries. Descriptor, transmutation and award rules replace
 * shared collections, and a version counter is bumped so views watching those counters can
 * refresh. Editor collections are cleared after a rules save, and the component and ST/TE drafts
 * are reloaded from the saved entry.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Application.Services;
using CyreDor.Core;
using Microsoft.Win32;
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;

namespace CyreDor.Application.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// Validation runs in a fixed order (selected class, complete inputs, 100% total, then each
        /// enabled sub-component editor), and the first failure shows a warning and returns.
        /// Nothing is written to any entry until every check has passed.
        /// </summary>
        [RelayCommand]
        private void SaveClassRecordComponentsAndClose()
        {
            // Captured once into a local so every later step, including the exclusion of the
            // source from the copy targets, works on the same entry.
            ClassRecordEntry? selectedEntry = SelectedClassRecordEntry;
            if (selectedEntry == null)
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

            // Checked only after the completeness check, so the total text shown in the message
            // comes from inputs already known to be filled and numeric.
            if (!IsEditClassRecordComponentPercentageTotalValid)
            {
                AppMessageBox.Show(
                    $"The total component percentage must be exactly 100%. Current total: {EditClassRecordComponentPercentageTotalText}.",
                    "Invalid Component Percentage",
                    MessageBoxImage.Warning);
                return;
            }

            (bool Enabled, ClassRecordSubComponentEditor Editor)[] subComponentEditors =
            {
                (EditClassRecordComponent1SubComponentsEnabled, EditClassRecordComponent1SubComponents),
                (EditClassRecordComponent2SubComponentsEnabled, EditClassRecordComponent2SubComponents),
                (EditClassRecordComponent3SubComponentsEnabled, EditClassRecordComponent3SubComponents)
            };
            // Disabled editors are skipped entirely, so a half-filled editor for a component whose
            // sub-components are switched off does not block saving. The title uses componentIndex
            // + 1, so index 0 is reported as Component 1.
            for (int componentIndex = 0; componentIndex < subComponentEditors.Length; componentIndex++)
            {
                (bool enabled, ClassRecordSubComponentEditor editor) = subComponentEditors[componentIndex];
                if (enabled && !editor.TryValidate(out string subComponentError))
                {
                    AppMessageBox.Show(subComponentError, $"Component {componentIndex + 1} Sub-components", MessageBoxImage.Warning);
                    return;
                }
            }

            // Only ticked choices whose entry is still in ConfiguredClassRecordEntries are kept,
            // and the entry being edited is excluded by reference. Distinct stops an entry listed
            // twice from being overwritten twice or counted twice in the confirmation. Example:
            // three ticks, one of them the selected entry, gives two targets.
            ClassRecordEntry[] setupTargets = EditClassRecordComponentTargets
                .Where(choice => choice.IsSelected && ConfiguredClassRecordEntries.Contains(choice.Entry) && !ReferenceEquals(choice.Entry, selectedEntry))
                .Select(choice => choice.Entry)
                .Distinct()
                .ToArray();
            // The prompt appears only when there are other targets, and its wording switches
            // between "subject" and "subjects" by count. Declining returns before any field is
            // changed, so the selected entry stays untouched as well.
            if (setupTargets.Length > 0 && !AppMessageBox.ShowChoice(
                $"Apply this component setup to {setupTargets.Length} other subject{(setupTargets.Length == 1 ? string.Empty : "s")}? Their component settings will be replaced; existing scores will remain.",
                "Apply to Other Subjects",
                "Apply",
                "Cancel",
                MessageBoxImage.Warning))
            {
                return;
            }

            // The flag is true for the whole time entries are being written. Because it is reset
            // in the finally block, an exception thrown by a setter cannot leave it stuck on.
            _isApplyingClassRecordComponentSettings = true;
            try
            {
                // The last two arguments give the names that NormalizeClassRecordComponentName is
                // called with for this component slot.
                selectedEntry.Component1Name = NormalizeClassRecordComponentName(EditClassRecordComponent1Name, "Written/ Oral Works", "WRITTEN WORKS");
                selectedEntry.Component2Name = NormalizeClassRecordComponentName(EditClassRecordComponent2Name, "Product/ Performance Tasks", "PERFORMANCE TASKS");
                selectedEntry.Component3Name = NormalizeClassRecordComponentName(EditClassRecordComponent3Name, "Summative Tests and Term Examinations", "QUARTERLY ASSESSMENT");
                selectedEntry.Component1Percentage = NormalizeClassRecordPercentageText(EditClassRecordComponent1Percentage);
                selectedEntry.Component2Percentage = NormalizeClassRecordPercentageText(EditClassRecordComponent2Percentage);
                selectedEntry.Component3Percentage = NormalizeClassRecordPercentageText(EditClassRecordComponent3Percentage);
                selectedEntry.Component1SubComponentsEnabled = EditClassRecordComponent1SubComponentsEnabled;
                selectedEntry.Component2SubComponentsEnabled = EditClassRecordComponent2SubComponentsEnabled;
                selectedEntry.Component3SubComponentsEnabled = EditClassRecordComponent3SubComponentsEnabled;
                // A sub-component list is replaced only while its component's flag is on. When the
                // flag is off, the entry keeps whatever groups it already had.
                if (EditClassRecordComponent1SubComponentsEnabled)
                    selectedEntry.Component1SubComponents = EditClassRecordComponent1SubComponents.Groups.Select(group => group.ToDefinition()).ToList();
                if (EditClassRecordComponent2SubComponentsEnabled)
                    selectedEntry.Component2SubComponents = EditClassRecordComponent2SubComponents.Groups.Select(group => group.ToDefinition()).ToList();
                if (EditClassRecordComponent3SubComponentsEnabled)
                    selectedEntry.Component3SubComponents = EditClassRecordComponent3SubComponents.Groups.Select(group => group.ToDefinition()).ToList();

                // Copying runs after the selected entry has been updated, so each target receives
                // the normalized values rather than the raw editor text.
                foreach (ClassRecordEntry target in setupTargets)
                    CopyClassRecordComponentSettings(selectedEntry, target);
            }
            finally
            {
                _isApplyingClassRecordComponentSettings = false;
            }

            // Reloading the draft from the saved entry makes the editor reflect the normalized
            // values. Only after that are change notifications raised, header-row percentages
            // reapplied, and the weights version bumped.
            LoadEditClassRecordComponentDraft();
            NotifyClassRecordComponentSettingsChanged();
            ApplyClassRecordComponentPercentagesToHeaderRows();
            // Incrementing the counter gives observers a changed value to react to, even when the
            // saved percentages equal the previous ones.
            ClassRecordAssessmentWeightsVersion++;
            IsEditComponentPopupOpen = false;
        }

        /// <summary>
        /// Copies the names, percentages, enable flags and sub-component lists from source to
        /// target, and nothing else, so a target's scores are left alone. Every sub-component list
        /// is copied whether or not its flag is on.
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
            // New lists are built from each group's Clone(), so the target never holds the same
            // list object as the source.
            target.Component1SubComponents = source.Component1SubComponents.Select(group => group.Clone()).ToList();
            target.Component2SubComponents = source.Component2SubComponents.Select(group => group.Clone()).ToList();
            target.Component3SubComponents = source.Component3SubComponents.Select(group => group.Clone()).ToList();
        }

        /// <summary>
        /// Follows the same validate, normalize and save sequence as the component save, but for
        /// the three ST/TE percentages, and it only writes to the selected entry.
        /// </summary>
        [RelayCommand]
        private void SaveClassRecordAssessmentWeightsAndClose()
        {
            ClassRecordEntry? entry = SelectedClassRecordEntry;
            if (entry == null)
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

            entry.AssessmentSt1Percentage = NormalizeClassRecordPercentageText(EditClassRecordAssessmentSt1Percentage);
            entry.AssessmentSt2Percentage = NormalizeClassRecordPercentageText(EditClassRecordAssessmentSt2Percentage);
            entry.AssessmentTePercentage = NormalizeClassRecordPercentageText(EditClassRecordAssessmentTePercentage);

            // The draft is reloaded from the entry so it shows the normalized text before change
            // listeners run.
            LoadEditClassRecordAssessmentWeightDraft();
            NotifyClassRecordAssessmentWeightsChanged();
            IsEditAssessmentWeightsPopupOpen = false;
        }

        /// <summary>
        /// Every editor row must have a non-blank name and a parsable minimum and maximum with 0
        /// &lt;= min &lt;= max &lt;= 100. One bad row aborts the save and leaves the existing rules
        /// as they were.
        /// </summary>
        [RelayCommand]
        private void SaveClassRecordDescriptorsAndClose()
        {
            List<ClassRecordDescriptorRule> normalizedRules = new();
            foreach (ClassRecordDescriptorRule draft in ClassRecordDescriptorEditorRules)
            {
                // The name is trimmed and null is treated as empty, so a name made only of spaces
                // is rejected.
                string name = (draft.DescriptorName ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(name) ||
                    !TryParsePercentageValue(draft.MinGrade, out double min) ||
                    !TryParsePercentageValue(draft.MaxGrade, out double max) ||
                    min < 0 || max > 100 || min > max)
                {
                    AppMessageBox.Show(
                        "Please complete every descriptor with a valid name and grade range from 0 to 100.",
                        "Invalid Descriptor Setup",
                        MessageBoxImage.Warning);
                    return;
                }

                // Bounds are stored as invariant text with at most two decimals. For example, 60.5
                // becomes "60.5" and 74.999 becomes "75".
                normalizedRules.Add(new ClassRecordDescriptorRule(
                    min.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
                    max.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
                    name,
                    NormalizeClassRecordDescriptorColor(draft.TextColor)));
            }

            // The saved rules are replaced only after the whole list has passed validation. They
            // are ordered by the minimum parsed back from the stored text, and a value that fails
            // to parse sorts as 0.
            ClassRecordDescriptorRules.Clear();
            foreach (ClassRecordDescriptorRule rule in normalizedRules.OrderBy(rule => TryParsePercentageValue(rule.MinGrade, out double min) ? min : 0))
                ClassRecordDescriptorRules.Add(rule);

            ClassRecordDescriptorRulesVersion++;
            IsEditDescriptorPopupOpen = false;
            ClassRecordDescriptorEditorRules.Clear();
        }

        /// <summary>
        /// Every row must parse, with 0 &lt;= min &lt;= max &lt;= 100 and a transmuted grade
        /// between 0 and 100. The sorted ranges must also not overlap. Any failure aborts the save
        /// without touching the saved table.
        /// </summary>
        [RelayCommand]
        private void SaveTransmutationTableAndClose()
        {
            // The parsed min and max are kept next to each rule so that sorting and overlap checks
            // compare numbers, not the formatted text.
            var normalizedRules = new List<(ClassRecordTransmutationRule Rule, double Min, double Max)>();
            foreach (ClassRecordTransmutationRule draft in ClassRecordTransmutationEditorRules)
            {
                if (!TryParsePercentageValue(draft.InitialMin, out double min) ||
                    !TryParsePercentageValue(draft.InitialMax, out double max) ||
                    !TryParsePercentageValue(draft.TransmutedGrade, out double transmuted) ||
                    min < 0 || max > 100 || transmuted < 0 || transmuted > 100 || min > max)
                {
                    AppMessageBox.Show(
                        "Please complete every transmutation row with valid numeric values from 0 to 100. The initial minimum must not be greater than the initial maximum.",
                        "Invalid Transmutation Table",
                        MessageBoxImage.Warning);
                    return;
                }

                // The transmuted grade is rounded to a whole number with halves going up, so 74.5
                // becomes "75" and 74.4 becomes "74".
                normalizedRules.Add((
                    new ClassRecordTransmutationRule(
                        min.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
                        max.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
                        Math.Round(transmuted, 0, MidpointRounding.AwayFromZero).ToString("0", System.Globalization.CultureInfo.InvariantCulture)),
                    min,
                    max));
            }

            // An empty editor is rejected, so a save always leaves at least one row in the table.
            if (normalizedRules.Count == 0)
            {
                AppMessageBox.Show(
                    "Please keep at least one transmutation row before saving.",
                    "Invalid Transmutation Table",
                    MessageBoxImage.Warning);
                return;
            }

            var sortedRules = normalizedRules.OrderBy(rule => rule.Min).ThenBy(rule => rule.Max).ToList();
            // After sorting by min and then max, each range only needs comparing with the one
            // before it. The comparison uses <= because bounds are inclusive: 60–65 followed by
            // 65–70 is rejected, while 60–64.99 followed by 65–70 is accepted.
            for (int index = 1; index < sortedRules.Count; index++)
            {
                if (sortedRules[index].Min <= sortedRules[index - 1].Max)
                {
                    AppMessageBox.Show(
                        "Please make sure the initial grade ranges do not overlap.",
                        "Overlapping Transmutation Ranges",
                        MessageBoxImage.Warning);
                    return;
                }
            }

            ClassRecordTransmutationRules.Clear();
            // Rows are stored in ascending min order, not in the order they were entered.
            foreach ((ClassRecordTransmutationRule rule, _, _) in sortedRules)
                ClassRecordTransmutationRules.Add(rule);
            ClassRecordTransmutationRulesVersion++;
            IsTransmutationTablePopupOpen = false;
            ClassRecordTransmutationEditorRules.Clear();
            // The event is raised after the rules, version counter and popup state are all
            // updated, so subscribers read the new table.
            ClassRecordHeaderRowsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Works like the transmutation save, with two differences. Rows that are completely blank
        /// are ignored instead of rejected. A missing descriptor is reported only after the ranges
        /// have passed their overlap check.
        /// </summary>
        [RelayCommand]
        private void SaveWithAwardsSetupAndClose()
        {
            var normalizedRules = new List<AwardDescriptorRule>();
            var comparableRanges = new List<(AwardDescriptorRule Rule, double Min, double Max)>();
            foreach (AwardDescriptorRule draft in WithAwardsEditorRules)
            {
                string descriptor = (draft.DescriptorName ?? string.Empty).Trim();
                string minGrade = (draft.MinGrade ?? string.Empty).Trim();
                string maxGrade = (draft.MaxGrade ?? string.Empty).Trim();
                // A row counts as blank only when descriptor, min and max are all empty after
                // trimming. A row with just one of them filled still goes through validation.
                if (string.IsNullOrWhiteSpace(descriptor) && string.IsNullOrWhiteSpace(minGrade) && string.IsNullOrWhiteSpace(maxGrade))
                    continue;

                // The descriptor is not checked here, so a row that has grades but no descriptor
                // gets past this point and is caught by the later descriptor check.
                if (!TryParsePercentageValue(draft.MinGrade, out double min) ||
                    !TryParsePercentageValue(draft.MaxGrade, out double max) ||
                    min < 0 || max > 100 || min > max)
                {
                    AppMessageBox.Show(
                        "Please complete every award with a valid descriptor and grade range from 0 to 100.",
                        "Invalid With Awards Setup",
                        MessageBoxImage.Warning);
                    return;
                }

                var normalized = new AwardDescriptorRule(
                    min.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
                    max.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
                    descriptor);
                normalizedRules.Add(normalized);
                comparableRanges.Add((normalized, min, max));
            }

            if (normalizedRules.Count == 0)
            {
                AppMessageBox.Show(
                    "Please keep at least one award range before saving.",
                    "Invalid With Awards Setup",
                    MessageBoxImage.Warning);
                return;
            }

            var sortedRanges = comparableRanges
                .OrderBy(range => range.Min)
                .ThenBy(range => range.Max)
                .ToList();
            // Adjacent ranges are compared after sorting. The message shows both conflicting
            // ranges through FormatGradeRange, for example 85–90 against 90–95.
            for (int index = 1; index < sortedRanges.Count; index++)
            {
                (AwardDescriptorRule previousRule, double previousMin, double previousMax) = sortedRanges[index - 1];
                (AwardDescriptorRule currentRule, double currentMin, double currentMax) = sortedRanges[index];
                if (currentMin <= previousMax)
                {
                    AppMessageBox.Show(
                        $"Grade range conflict: {FormatGradeRange(previousMin, previousMax)} overlaps with {FormatGradeRange(currentMin, currentMax)}. Ranges are inclusive, so the same grade cannot belong to two awards. Please adjust the Min Grade or Max Grade before saving.",
                        "Overlapping Award Ranges",
                        MessageBoxImage.Warning);
                    return;
                }
            }

            if (normalizedRules.Any(rule => string.IsNullOrWhiteSpace(rule.DescriptorName)))
            {
                AppMessageBox.Show(
                    "Please enter an award descriptor for every completed grade range.",
                    "Invalid With Awards Setup",
                    MessageBoxImage.Warning);
                return;
            }

            // Rules are taken from the sorted ranges, so they are stored in ascending min order.
            List<AwardDescriptorRule> sortedRules = sortedRanges.Select(range => range.Rule).ToList();

            WithAwardsRules.Clear();
            foreach (AwardDescriptorRule rule in sortedRules)
                WithAwardsRules.Add(rule);
            // The padding step runs on the collection after the validated rules have been added.
            PadWithAwardsRules(WithAwardsRules);

            WithAwardsRulesVersion++;
            IsWithAwardsSetupPopupOpen = false;
            WithAwardsEditorRules.Clear();
        }

        /// <summary>
        /// Sets the hidden flag for the component currently selected, then closes the component
        /// popup.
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
        /// The long and the short label of a component both map to the same hidden flag. Any other
        /// value, including null, changes nothing, but the calling command still closes the popup.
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
        /// Creates a row with one null cell per component column, so a new supplement row starts
        /// with every cell empty.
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
        /// Cells in columns that are graded by default start at 1, and all other cells start as
        /// null.
        /// </summary>
        private static List<double?> CreateDefaultClassRecordGradedValues()
        {
            var values = Enumerable.Repeat<double?>(null, ClassRecordComponentColumnCount).ToList();
            for (int absoluteIndex = 0; absoluteIndex < ClassRecordComponentColumnCount; absoluteIndex++)
            {
                if (IsDefaultClassRecordGradedColumn(absoluteIndex))
                    values[absoluteIndex] = 1;
            }

            return values;
        }

        /// <summary>
        /// Columns 0–9 and 13–22 are graded by default. Indexes 10, 11, 12 and anything from 23 up
        /// are not.
        /// </summary>
        private static bool IsDefaultClassRecordGradedColumn(int absoluteIndex)
        {
            return absoluteIndex is (>= 0 and <= 9) or (>= 13 and <= 22);
        }

        /// <summary>
        /// Creates the four analysis sections in display order: the untitled summary,
        /// criterion-referenced, norm-referenced and other info.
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

        private static TestResultAnalysisSection CreateTopTestResultAnalysisSection()
        {
            // The second constructor argument sets how many rows are labelled below. Each builder
            // writes labels only for indexes below its own count: 2, 4, 4 and 3.
            var section = new TestResultAnalysisSection(string.Empty, 2);
            section.Rows[0].RowLabel = "Number of Examinees";
            section.Rows[1].RowLabel = "Highest Possible Score";
            return section;
        }

        private static TestResultAnalysisSection CreateCriterionReferencedAnalysisSection()
        {
            var section = new TestResultAnalysisSection("CRITERION-REFERENCED", 4);
            // Rows 1 and 3 are both labelled "Percentage"; each follows the count row above it.
            section.Rows[0].RowLabel = "Got 75% & above";
            section.Rows[1].RowLabel = "Percentage";
            section.Rows[2].RowLabel = "Got below 75%";
            section.Rows[3].RowLabel = "Percentage";
            return section;
        }

        private static TestResultAnalysisSection CreateNormReferencedAnalysisSection()
        {
            var section = new TestResultAnalysisSection("NORM-REFERENCED", 4);
            section.Rows[0].RowLabel = "Mean";
            section.Rows[1].RowLabel = "Median";
            section.Rows[2].RowLabel = "SD";
            section.Rows[3].RowLabel = "MPS/PL";
            return section;
        }

        private static TestResultAnalysisSection CreateOtherInfoAnalysisSection()
        {
            var section = new TestResultAnalysisSection("OTHER INFO", 3);
            section.Rows[0].RowLabel = "Highest Score";
            section.Rows[1].RowLabel = "Lowest Score";
            section.Rows[2].RowLabel = "Total Score";
            return section;
        }
    }
}
