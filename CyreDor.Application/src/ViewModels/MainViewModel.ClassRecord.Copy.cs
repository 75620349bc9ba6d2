/*
 * Handles the class record's grading settings on the main view model. Score exemptions are kept as
 * quarter-scoped keys in each student's HighlightedCells and are written as "E" when a sheet is
 * exported. Live component percentages and assessment weights are copied into Edit drafts for
 * editing, and the Notify methods raise change events for the derived display properties.
 * Descriptor, award and transmutation rules map grades through first-match range lookups. Snapshot
 * methods export and restore transmutation rules and HPS hover labels after checking them. Every
 * percentage read goes through TryParsePercentageValue, which strips a trailing "%" and accepts
 * both invariant and current-culture numbers.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Xml.Linq;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Core.Models;
using CyreDor.Application.Helpers;
using ClosedXML.Excel;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace CyreDor.Application.ViewModels
{
    public partial class MainViewModel
    {
        /// <summary>
        /// Middle part of each exemption key, so quarter Q2 and column 5 give "Q2_CR_EXEMPT_5" in a
        /// student's HighlightedCells.
        /// </summary>
        private const string ClassRecordExcusedCellKeyPrefix = "CR_EXEMPT";
        /// <summary>
        /// Used here as the maximum worksheet name length in SanitizeWorksheetName, which matches
        /// Excel's 31-character limit on sheet names.
        /// </summary>
        private const int ClassRecordLegacyComponentColumnCount = 31;
        /// <summary>
        /// HPS hover labels that differ from the default, keyed by class index, upper-case quarter
        /// and absolute column. RestoreClassRecordHpsLabelSnapshot fills it, and
        /// CreateClassRecordHpsLabelSnapshot reads it back in sorted order.
        /// </summary>
        private readonly Dictionary<(int ClassIndex, string QuarterPrefix, int AbsoluteIndex), string> _classRecordHpsHoverLabels = new();
        /// <summary>
        /// Component column indices whose exported values always show two decimals ("0.00") instead
        /// of the trimmed "0.##" format.
        /// </summary>
        private static readonly int[] ClassRecordTwoDecimalExportColumnIndices = { 13, 14, 15, 16, 22, 23 };

        public bool HasEditClassRecordComponentTargets { get; }
        public ClassRecordEntry SelectedClassRecordEntry { get; }

        public string ClassRecordComponent1Name { get; set; }

        public string ClassRecordComponent2Name { get; set; }

        public string ClassRecordComponent3Name { get; set; }

        public string ClassRecordComponent1Percentage { get; set; }

        public string ClassRecordComponent2Percentage { get; set; }

        public string ClassRecordComponent3Percentage { get; set; }

        public string ClassRecordAssessmentSt1Percentage { get; set; }

        public string ClassRecordAssessmentSt2Percentage { get; set; }

        public string ClassRecordAssessmentTePercentage { get; set; }

        public string ClassRecordComponent1Header { get; }

        public string ClassRecordComponent2Header { get; }

        public string ClassRecordComponent3Header { get; }

        public string ClassRecordComponentPercentageTotalText { get; }

        public bool IsClassRecordComponentPercentageTotalValid { get; }

        public string EditClassRecordComponentsTargetText { get; }

        public string EditClassRecordComponentPercentageTotalText { get; }

        public bool IsEditClassRecordComponentPercentageTotalValid { get; }

        public string EditClassRecordAssessmentWeightsTargetText { get; }

        public string EditClassRecordAssessmentWeightTotalText { get; }

        public bool IsEditClassRecordAssessmentWeightTotalValid { get; }

        public string EditClassRecordComponent1Name { get; set; }

        public string EditClassRecordComponent2Name { get; set; }

        public string EditClassRecordComponent3Name { get; set; }

        public string EditClassRecordComponent1Percentage { get; set; }

        public string EditClassRecordComponent2Percentage { get; set; }

        public string EditClassRecordComponent3Percentage { get; set; }

        public bool EditClassRecordComponent1SubComponentsEnabled { get; set; }

        public bool EditClassRecordComponent2SubComponentsEnabled { get; set; }

        public bool EditClassRecordComponent3SubComponentsEnabled { get; set; }

        public string EditClassRecordAssessmentSt1Percentage { get; set; }

        public string EditClassRecordAssessmentSt2Percentage { get; set; }

        public string EditClassRecordAssessmentTePercentage { get; set; }

        /// <summary>
        /// Incremented after RestoreClassRecordTransmutationSnapshot replaces the rule list, so
        /// bound consumers can tell the rules changed even though the collection instance stays the
        /// same.
        /// </summary>
        public int ClassRecordTransmutationRulesVersion { get; set; }

        /// <summary>
        /// Incremented by NotifyClassRecordAssessmentWeightsChanged each time the live weights are
        /// reported as changed.
        /// </summary>
        public int ClassRecordAssessmentWeightsVersion { get; set; }

        /// <summary>
        /// Returns false for a null student, a blank quarter or a negative column instead of
        /// throwing. Because the prefix is normalized, an unrecognized quarter such as "Q5" reads
        /// the Q1 key.
        /// </summary>
        public static bool IsClassRecordScoreExempted(Student student, string quarterPrefix, int absoluteIndex)
        {
            if (student is null || string.IsNullOrWhiteSpace(quarterPrefix) || absoluteIndex < 0)
                return false;

            return student.HighlightedCells.ContainsKey(CreateClassRecordScoreExemptionKey(quarterPrefix, absoluteIndex));
        }

        /// <summary>
        /// Exempting stores true under the key and clearing removes the key. Only the key's
        /// presence is checked when reading, so the stored bool value itself is never consulted.
        /// Invalid arguments are ignored silently.
        /// </summary>
        public static void SetClassRecordScoreExemption(Student student, string quarterPrefix, int absoluteIndex, bool isExempted)
        {
            if (student is null || string.IsNullOrWhiteSpace(quarterPrefix) || absoluteIndex < 0)
                return;

            var key = CreateClassRecordScoreExemptionKey(quarterPrefix, absoluteIndex);
            if (isExempted)
                student.HighlightedCells[key] = true;
            else
                student.HighlightedCells.Remove(key);
        }

        /// <summary>
        /// Example: quarter "Q3" and column 12 give "Q3_CR_EXEMPT_12". Any other quarter text falls
        /// back to the Q1 form.
        /// </summary>
        private static string CreateClassRecordScoreExemptionKey(string quarterPrefix, int absoluteIndex)
        {
            var normalizedPrefix = NormalizeClassRecordQuarterPrefix(quarterPrefix);
            return $"{normalizedPrefix}_{ClassRecordExcusedCellKeyPrefix}_{absoluteIndex}";
        }

        /// <summary>
        /// Exact, case-sensitive match: "q2" or " Q2" is not recognized and maps to "Q1".
        /// </summary>
        private static string NormalizeClassRecordQuarterPrefix(string quarterPrefix)
        {
            return quarterPrefix switch
            {
                "Q1" => "Q1",
                "Q2" => "Q2",
                "Q3" => "Q3",
                "Q4" => "Q4",
                _ => "Q1"
            };
        }

        /// <summary>
        /// The name is normalized first, so any unknown or empty color exports as the blue
        /// fallback.
        /// </summary>
        private static XLColor GetClassRecordDescriptorExportColor(string color)
        {
            return NormalizeClassRecordDescriptorColor(color) switch
            {
                "Green" => XLColor.FromHtml("#15803D"),
                "Red" => XLColor.FromHtml("#DC2626"),
                "Orange" => XLColor.FromHtml("#EA580C"),
                "Gold" => XLColor.FromHtml("#CA8A04"),
                "Teal" => XLColor.FromHtml("#0D9488"),
                "Purple" => XLColor.FromHtml("#7C3AED"),
                "Magenta" => XLColor.FromHtml("#DB2777"),
                _ => XLColor.FromHtml("#2563EB")
            };
        }

        /// <summary>
        /// Null writes an empty string and leaves the number format alone. For numbers,
        /// forceWholeNumber wins over two decimals, and two decimals apply when forced or when the
        /// column is in the two-decimal list. Example: 85.5 shows as "86" with "0", "85.50" with
        /// "0.00" and "85.5" with "0.##".
        /// </summary>
        private static void WriteNullableClassRecordValue(
            IXLCell cell,
            double? value,
            int? componentColumnIndex = null,
            bool forceTwoDecimal = false,
            bool forceWholeNumber = false)
        {
            if (value == null)
            {
                cell.Value = string.Empty;
            }
            else
            {
                cell.Value = value.Value;
                var useTwoDecimals = forceTwoDecimal
                    || (componentColumnIndex.HasValue
                        && ClassRecordTwoDecimalExportColumnIndices.Contains(componentColumnIndex.Value));
                cell.Style.NumberFormat.Format = forceWholeNumber ? "0" : useTwoDecimals ? "0.00" : "0.##";
            }
        }

        /// <summary>
        /// The component column index also serves as the exemption column, so an exempted cell gets
        /// the text "E" whatever the value is, and the number format is not touched.
        /// </summary>
        private static void WriteClassRecordStudentExportValue(
            IXLCell cell,
            Student student,
            string quarterPrefix,
            int componentColumnIndex,
            double? value)
        {
            // The exemption check comes first so an excused score is never written as a number or
            // a blank.
            if (IsClassRecordScoreExempted(student, quarterPrefix, componentColumnIndex))
            {
                cell.Value = "E";
                return;
            }

            WriteNullableClassRecordValue(cell, value, componentColumnIndex);
        }

        /// <summary>
        /// Each character that is invalid in a file name becomes '_', so the length is unchanged.
        /// Null input is not handled here.
        /// </summary>
        private static string SanitizeFileName(string fileName)
        {
            var invalidChars = Path.GetInvalidFileNameChars();
            return new string(fileName.Select(ch => invalidChars.Contains(ch) ? '_' : ch).ToArray());
        }

        /// <summary>
        /// Replaces the characters Excel forbids in sheet names with '_'. A result that is empty or
        /// whitespace becomes "Class Record", and anything longer than 31 characters keeps only its
        /// first 31.
        /// </summary>
        private static string SanitizeWorksheetName(string name)
        {
            var sanitized = new string(name.Select(ch => "[]:*?/\\".Contains(ch) ? '_' : ch).ToArray());
            if (string.IsNullOrWhiteSpace(sanitized))
                return "Class Record";

            return sanitized.Length <= ClassRecordLegacyComponentColumnCount
                ? sanitized
                : sanitized[..ClassRecordLegacyComponentColumnCount];
        }

        /// <summary>
        /// Example: name " written work " with "30%" and no sub-components gives "WRITTEN WORK
        /// (30%)". An unparseable percentage leaves just the name, and a blank name becomes
        /// "COMPONENT". Each sub-component adds a line of its upper-cased name and its trimmed
        /// percentage text with "%", and that text is not parsed or checked.
        /// </summary>
        private static string BuildClassRecordComponentHeader(
            string name,
            string percentageText,
            IReadOnlyList<ClassRecordSubComponent> subComponents)
        {
            var safeName = string.IsNullOrWhiteSpace(name) ? "COMPONENT" : name.Trim().ToUpperInvariant();
            var header = safeName;
            if (TryParsePercentageValue(percentageText, out var percentage))
                header = $"{safeName} ({percentage:0.##}%)";

            if (subComponents.Count == 0)
                return header;

            return header + "\n" + string.Join("\n", subComponents.Select(group =>
                group.Name.Trim().ToUpperInvariant() + " " + group.Percentage.Trim() + "%"));
        }

        /// <summary>
        /// Raises change events for the headers and totals that depend on the live component names
        /// and percentages, so the bindings re-read them after a settings change.
        /// </summary>
        private void NotifyClassRecordComponentSettingsChanged()
        {
            OnPropertyChanged(nameof(ClassRecordComponent1Header));
            OnPropertyChanged(nameof(ClassRecordComponent2Header));
            OnPropertyChanged(nameof(ClassRecordComponent3Header));
            OnPropertyChanged(nameof(ClassRecordComponentPercentageTotalText));
            OnPropertyChanged(nameof(IsClassRecordComponentPercentageTotalValid));
            OnPropertyChanged(nameof(EditClassRecordComponentsTargetText));
        }

        /// <summary>
        /// Along with the change events, it bumps ClassRecordAssessmentWeightsVersion so consumers
        /// that watch the counter recompute weighted grades.
        /// </summary>
        private void NotifyClassRecordAssessmentWeightsChanged()
        {
            OnPropertyChanged(nameof(ClassRecordAssessmentSt1Percentage));
            OnPropertyChanged(nameof(ClassRecordAssessmentSt2Percentage));
            OnPropertyChanged(nameof(ClassRecordAssessmentTePercentage));
            OnPropertyChanged(nameof(EditClassRecordAssessmentWeightsTargetText));
            ClassRecordAssessmentWeightsVersion++;
        }

        /// <summary>
        /// Copies the live values into the edit draft. ParentPercentage is set on each
        /// sub-component editor before Load, so loading sees the draft parent percentage. With no
        /// selected entry, Load gets null and every sub-component switch is off. SeedDefaults runs
        /// only for enabled components. The copy-target list is rebuilt from every configured entry
        /// except the selected one, compared by reference.
        /// </summary>
        private void LoadEditClassRecordComponentDraft()
        {
            EditClassRecordComponent1Name = ClassRecordComponent1Name;
            EditClassRecordComponent2Name = ClassRecordComponent2Name;
            EditClassRecordComponent3Name = ClassRecordComponent3Name;
            EditClassRecordComponent1Percentage = ClassRecordComponent1Percentage;
            EditClassRecordComponent2Percentage = ClassRecordComponent2Percentage;
            EditClassRecordComponent3Percentage = ClassRecordComponent3Percentage;
            EditClassRecordComponent1SubComponents.ParentPercentage = EditClassRecordComponent1Percentage;
            EditClassRecordComponent2SubComponents.ParentPercentage = EditClassRecordComponent2Percentage;
            EditClassRecordComponent3SubComponents.ParentPercentage = EditClassRecordComponent3Percentage;
            EditClassRecordComponent1SubComponents.Load(SelectedClassRecordEntry?.Component1SubComponents);
            EditClassRecordComponent2SubComponents.Load(SelectedClassRecordEntry?.Component2SubComponents);
            EditClassRecordComponent3SubComponents.Load(SelectedClassRecordEntry?.Component3SubComponents);
            EditClassRecordComponent1SubComponentsEnabled = SelectedClassRecordEntry?.Component1SubComponentsEnabled ?? false;
            EditClassRecordComponent2SubComponentsEnabled = SelectedClassRecordEntry?.Component2SubComponentsEnabled ?? false;
            EditClassRecordComponent3SubComponentsEnabled = SelectedClassRecordEntry?.Component3SubComponentsEnabled ?? false;
            if (EditClassRecordComponent1SubComponentsEnabled)
                EditClassRecordComponent1SubComponents.SeedDefaults();
            if (EditClassRecordComponent2SubComponentsEnabled)
                EditClassRecordComponent2SubComponents.SeedDefaults();
            if (EditClassRecordComponent3SubComponentsEnabled)
                EditClassRecordComponent3SubComponents.SeedDefaults();
            // The targets are cleared before being rebuilt so that reopening the editor does not
            // add duplicate choices.
            EditClassRecordComponentTargets.Clear();
            foreach (var entry in ConfiguredClassRecordEntries.Where(entry => entry != SelectedClassRecordEntry))
                EditClassRecordComponentTargets.Add(new ClassRecordComponentTargetChoice(entry));
            OnPropertyChanged(nameof(HasEditClassRecordComponentTargets));
            NotifyEditClassRecordComponentDraftChanged();
        }

        /// <summary>
        /// Copies the live assessment weights into the draft, then refreshes the draft total and
        /// validity bindings.
        /// </summary>
        private void LoadEditClassRecordAssessmentWeightDraft()
        {
            EditClassRecordAssessmentSt1Percentage = ClassRecordAssessmentSt1Percentage;
            EditClassRecordAssessmentSt2Percentage = ClassRecordAssessmentSt2Percentage;
            EditClassRecordAssessmentTePercentage = ClassRecordAssessmentTePercentage;
            NotifyEditClassRecordAssessmentWeightDraftChanged();
        }

        /// <summary>
        /// Only the draft total and validity are refreshed here. The live headers use
        /// NotifyClassRecordComponentSettingsChanged instead.
        /// </summary>
        private void NotifyEditClassRecordComponentDraftChanged()
        {
            OnPropertyChanged(nameof(EditClassRecordComponentPercentageTotalText));
            OnPropertyChanged(nameof(IsEditClassRecordComponentPercentageTotalValid));
        }

        private void NotifyEditClassRecordAssessmentWeightDraftChanged()
        {
            OnPropertyChanged(nameof(EditClassRecordAssessmentWeightTotalText));
            OnPropertyChanged(nameof(IsEditClassRecordAssessmentWeightTotalValid));
        }

        /// <summary>
        /// The editor collection holds the results of Clone() rather than the live rule objects, so
        /// an edit made in the editor does not change ClassRecordDescriptorRules directly.
        /// </summary>
        private void LoadClassRecordDescriptorEditorRules()
        {
            ClassRecordDescriptorEditorRules.Clear();
            foreach (var rule in ClassRecordDescriptorRules)
                ClassRecordDescriptorEditorRules.Add(rule.Clone());
        }

        /// <summary>
        /// Same pattern as the descriptor editor: the editor gets Clone() copies of each live
        /// transmutation rule.
        /// </summary>
        private void LoadClassRecordTransmutationEditorRules()
        {
            ClassRecordTransmutationEditorRules.Clear();
            foreach (var rule in ClassRecordTransmutationRules)
                ClassRecordTransmutationEditorRules.Add(rule.Clone());
        }

        /// <summary>
        /// Returns a new list of cloned rules, so a caller changing the list does not change
        /// ClassRecordTransmutationRules.
        /// </summary>
        public IReadOnlyList<ClassRecordTransmutationRule> CreateClassRecordTransmutationSnapshot()
        {
            return ClassRecordTransmutationRules.Select(rule => rule.Clone()).ToList();
        }

        /// <summary>
        /// Skips blank labels and trims the rest. It sorts by class index, then quarter by ordinal
        /// order, then column, so the same set of labels always gives the same order.
        /// </summary>
        public IReadOnlyList<ClassRecordHpsLabelSnapshot> CreateClassRecordHpsLabelSnapshot()
        {
            return _classRecordHpsHoverLabels
                .Where(pair => !string.IsNullOrWhiteSpace(pair.Value))
                .OrderBy(pair => pair.Key.ClassIndex)
                .ThenBy(pair => pair.Key.QuarterPrefix, StringComparer.Ordinal)
                .ThenBy(pair => pair.Key.AbsoluteIndex)
                .Select(pair => new ClassRecordHpsLabelSnapshot(
                    pair.Key.ClassIndex,
                    pair.Key.QuarterPrefix,
                    pair.Key.AbsoluteIndex,
                    pair.Value.Trim()))
                .ToList();
        }

        /// <summary>
        /// Replaces all stored labels, and null input just clears them. The quarter is trimmed and
        /// upper-cased, so " q2 " is stored as "Q2". A label is dropped when its class index is
        /// negative, its quarter is not Q1 to Q4, its column is not editable, it is blank, or it
        /// equals the default label for that column.
        /// </summary>
        public void RestoreClassRecordHpsLabelSnapshot(IEnumerable<ClassRecordHpsLabelSnapshot> labels)
        {
            _classRecordHpsHoverLabels.Clear();
            foreach (var snapshot in labels ?? Enumerable.Empty<ClassRecordHpsLabelSnapshot>())
            {
                var quarterPrefix = (snapshot.QuarterPrefix ?? string.Empty).Trim().ToUpperInvariant();
                var label = (snapshot.Label ?? string.Empty).Trim();
                if (snapshot.ClassIndex < 0
                    || quarterPrefix is not ("Q1" or "Q2" or "Q3" or "Q4")
                    || !IsClassRecordEditableHpsColumn(snapshot.AbsoluteIndex)
                    || string.IsNullOrWhiteSpace(label)
                    || string.Equals(label, BuildDefaultClassRecordHpsHoverLabel(snapshot.AbsoluteIndex), StringComparison.Ordinal))
                {
                    continue;
                }

                _classRecordHpsHoverLabels[(snapshot.ClassIndex, quarterPrefix, snapshot.AbsoluteIndex)] = label;
            }
        }

        public void RestoreClassRecordTransmutationSnapshot(IEnumerable<ClassRecordTransmutationRule> rules)
        {
            // A rule is kept only if all three fields parse, min is at least 0, max is at most
            // 100, the transmuted grade is between 0 and 100, and min is not above max, which also
            // keeps min at or below 100. Kept rules are cloned.
            var validRules = (rules ?? Enumerable.Empty<ClassRecordTransmutationRule>())
                .Where(rule => TryParsePercentageValue(rule.InitialMin, out var min)
                    && TryParsePercentageValue(rule.InitialMax, out var max)
                    && TryParsePercentageValue(rule.TransmutedGrade, out var transmuted)
                    && min >= 0
                    && max <= 100
                    && transmuted >= 0
                    && transmuted <= 100
                    && min <= max)
                .Select(rule => rule.Clone())
                .ToList();
            // An empty result or an exact copy of the legacy defaults is replaced with the current
            // defaults. Any other list is kept and given a rule that covers a grade of 100.
            if (validRules.Count == 0 || IsLegacyDefaultClassRecordTransmutationRules(validRules))
                validRules = CreateDefaultClassRecordTransmutationRules()
                    .Select(rule => rule.Clone())
                    .ToList();
            else
                EnsureMaximumClassRecordTransmutationRule(validRules);

            // The existing collection is refilled rather than replaced, so bindings to the same
            // instance still see the new rules.
            ClassRecordTransmutationRules.Clear();
            foreach (var rule in validRules)
                ClassRecordTransmutationRules.Add(rule);

            ClassRecordTransmutationRulesVersion++;
        }

        /// <summary>
        /// Compares position by position, so the legacy rules in a different order are not treated
        /// as the legacy defaults.
        /// </summary>
        private static bool IsLegacyDefaultClassRecordTransmutationRules(IReadOnlyList<ClassRecordTransmutationRule> rules)
        {
            var legacyRules = CreateLegacyDefaultClassRecordTransmutationRules();
            if (rules.Count != legacyRules.Count)
                return false;

            for (var i = 0; i < rules.Count; i++)
            {
                if (!AreClassRecordTransmutationRulesEquivalent(rules[i], legacyRules[i]))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Two rules are equivalent when all six fields parse and each pair differs by less than
        /// 0.005. Example: "99.5" and "99.50" match. Any unparseable field makes the result false.
        /// </summary>
        private static bool AreClassRecordTransmutationRulesEquivalent(
            ClassRecordTransmutationRule current,
            ClassRecordTransmutationRule expected)
        {
            return TryParsePercentageValue(current.InitialMin, out var currentMin)
                && TryParsePercentageValue(current.InitialMax, out var currentMax)
                && TryParsePercentageValue(current.TransmutedGrade, out var currentTransmutedGrade)
                && TryParsePercentageValue(expected.InitialMin, out var expectedMin)
                && TryParsePercentageValue(expected.InitialMax, out var expectedMax)
                && TryParsePercentageValue(expected.TransmutedGrade, out var expectedTransmutedGrade)
                && Math.Abs(currentMin - expectedMin) < 0.005
                && Math.Abs(currentMax - expectedMax) < 0.005
                && Math.Abs(currentTransmutedGrade - expectedTransmutedGrade) < 0.005;
        }

        /// <summary>
        /// If a rule equivalent to 99.50-100.00 → 100 exists, its text is rewritten to that exact
        /// form, for example "99.5","100","100" becomes "99.50","100.00","100", and nothing is
        /// added. Otherwise the maximum rule is appended unless some rule already has a maximum of
        /// 100.
        /// </summary>
        private static void EnsureMaximumClassRecordTransmutationRule(IList<ClassRecordTransmutationRule> rules)
        {
            var maximumRule = CreateMaximumClassRecordTransmutationRule();
            foreach (var rule in rules)
            {
                if (!AreClassRecordTransmutationRulesEquivalent(rule, maximumRule))
                    continue;

                rule.InitialMin = maximumRule.InitialMin;
                rule.InitialMax = maximumRule.InitialMax;
                rule.TransmutedGrade = maximumRule.TransmutedGrade;
                return;
            }

            // Example: a rule of 90-100 → 98 already ends at 100, so no extra rule is added and a
            // grade of 100 keeps that rule's result.
            if (!rules.Any(rule => TryParsePercentageValue(rule.InitialMax, out var max) && Math.Abs(max - 100) < 0.005))
                rules.Add(maximumRule);
        }

        private static ClassRecordTransmutationRule CreateMaximumClassRecordTransmutationRule()
        {
            return new ClassRecordTransmutationRule("99.50", "100.00", "100");
        }

        /// <summary>
        /// The editor always shows at least five rows, and empty AwardDescriptorRule rows are added
        /// to the clones when fewer rules exist.
        /// </summary>
        private void LoadWithAwardsEditorRules()
        {
            WithAwardsEditorRules.Clear();
            foreach (var rule in WithAwardsRules)
                WithAwardsEditorRules.Add(rule.Clone());
            PadWithAwardsRules(WithAwardsEditorRules);
        }

        private static void PadWithAwardsRules(ObservableCollection<AwardDescriptorRule> rules)
        {
            while (rules.Count < 5)
                rules.Add(new AwardDescriptorRule());
        }

        /// <summary>
        /// Returns the first rule in list order whose parsed bounds contain the grade, both ends
        /// inclusive. Rules that do not parse are skipped. A gap between ranges yields null, for
        /// example 89.5 when the rules are 75-89 and 90-100.
        /// </summary>
        public ClassRecordDescriptorRule ResolveClassRecordDescriptorRule(double? grade)
        {
            if (grade == null)
                return null;

            foreach (var rule in ClassRecordDescriptorRules)
            {
                if (TryParsePercentageValue(rule.MinGrade, out var minGrade)
                    && TryParsePercentageValue(rule.MaxGrade, out var maxGrade)
                    && grade.Value >= minGrade
                    && grade.Value <= maxGrade)
                {
                    return rule;
                }
            }

            return null;
        }

        /// <summary>
        /// Gives an empty string when the grade is null or no rule matches.
        /// </summary>
        public string ResolveClassRecordDescriptor(double? grade)
        {
            return ResolveClassRecordDescriptorRule(grade)?.DescriptorName ?? string.Empty;
        }

        /// <summary>
        /// Gives "Blue" when no rule matches, because the normalizer maps null to its fallback.
        /// </summary>
        public string ResolveClassRecordDescriptorColor(double? grade)
        {
            return NormalizeClassRecordDescriptorColor(ResolveClassRecordDescriptorRule(grade)?.TextColor);
        }

        /// <summary>
        /// The grade is clamped to 0..100 and matched against the first rule whose range contains
        /// it. The bonus is added to that rule's transmuted grade, clamped again and rounded half
        /// away from zero. Example: 84.2 with rule 84.00-85.59 → 90 and a bonus of 2 gives 92. With
        /// no matching rule the clamped grade itself is used, so 74.5 gives 75.
        /// </summary>
        public double? ResolveClassRecordTransmutedGrade(double? initialGrade, double? additionalGrade = null)
        {
            if (initialGrade == null)
                return null;

            var normalizedGrade = Math.Clamp(initialGrade.Value, 0, 100);
            foreach (var rule in ClassRecordTransmutationRules)
            {
                if (!TryParsePercentageValue(rule.InitialMin, out var min)
                    || !TryParsePercentageValue(rule.InitialMax, out var max)
                    || !TryParsePercentageValue(rule.TransmutedGrade, out var transmutedGrade)
                    || normalizedGrade < min
                    || normalizedGrade > max)
                {
                    continue;
                }

                return Math.Round(
                    Math.Clamp(transmutedGrade + (additionalGrade ?? 0), 0, 100),
                    0,
                    MidpointRounding.AwayFromZero);
            }

            return Math.Round(
                Math.Clamp(normalizedGrade + (additionalGrade ?? 0), 0, 100),
                0,
                MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Same first-match, inclusive-range lookup as the descriptor rules, but over
        /// WithAwardsRules.
        /// </summary>
        public AwardDescriptorRule ResolveWithAwardRule(double? grade)
        {
            if (grade == null)
                return null;

            foreach (var rule in WithAwardsRules)
            {
                if (TryParsePercentageValue(rule.MinGrade, out var minGrade)
                    && TryParsePercentageValue(rule.MaxGrade, out var maxGrade)
                    && grade.Value >= minGrade
                    && grade.Value <= maxGrade)
                {
                    return rule;
                }
            }

            return null;
        }

        /// <summary>
        /// Uses a fixed 90 to 100 range, inclusive, and does not read WithAwardsRules. Null gives
        /// false.
        /// </summary>
        public bool IsWithAwardGrade(double? grade)
        {
            return grade is >= 90 and <= 100;
        }

        public string ResolveWithAwardDescriptor(double? grade)
        {
            return ResolveWithAwardRule(grade)?.DescriptorName ?? string.Empty;
        }

        /// <summary>
        /// Matching ignores case and surrounding spaces, so " teal " gives "Teal". Null, empty and
        /// unknown names give "Blue".
        /// </summary>
        private static string NormalizeClassRecordDescriptorColor(string color)
        {
            return (color ?? string.Empty).Trim().ToUpperInvariant() switch
            {
                "GREEN" => "Green",
                "RED" => "Red",
                "ORANGE" => "Orange",
                "GOLD" => "Gold",
                "TEAL" => "Teal",
                "PURPLE" => "Purple",
                "MAGENTA" => "Magenta",
                _ => "Blue"
            };
        }

        /// <summary>
        /// Adds only the percentages that parse, so values that do not parse count as zero.
        /// Example: "40", "abc" and "30%" total 70.
        /// </summary>
        private double GetClassRecordComponentPercentTotal()
        {
            var total = 0d;
            if (TryParsePercentageValue(ClassRecordComponent1Percentage, out var component1))
                total += component1;
            if (TryParsePercentageValue(ClassRecordComponent2Percentage, out var component2))
                total += component2;
            if (TryParsePercentageValue(ClassRecordComponent3Percentage, out var component3))
                total += component3;
            return total;
        }

        /// <summary>
        /// Same sum as the live total, but over the edit draft percentages.
        /// </summary>
        private double GetEditClassRecordComponentPercentTotal()
        {
            var total = 0d;
            if (TryParsePercentageValue(EditClassRecordComponent1Percentage, out var component1))
                total += component1;
            if (TryParsePercentageValue(EditClassRecordComponent2Percentage, out var component2))
                total += component2;
            if (TryParsePercentageValue(EditClassRecordComponent3Percentage, out var component3))
                total += component3;
            return total;
        }

        /// <summary>
        /// Adds the draft ST1, ST2 and TE weights, with any value that does not parse counting as
        /// zero.
        /// </summary>
        private double GetEditClassRecordAssessmentWeightTotal()
        {
            var total = 0d;
            if (TryParsePercentageValue(EditClassRecordAssessmentSt1Percentage, out var st1))
                total += st1;
            if (TryParsePercentageValue(EditClassRecordAssessmentSt2Percentage, out var st2))
                total += st2;
            if (TryParsePercentageValue(EditClassRecordAssessmentTePercentage, out var te))
                total += te;
            return total;
        }

        /// <summary>
        /// Uses the configured weights only when all three parse and their total is within 0.0001
        /// of 100. Otherwise it returns 30/30/40, so a weighted grade always has a full set of
        /// weights.
        /// </summary>
        public IReadOnlyList<double> GetClassRecordAssessmentWeightValues()
        {
            return TryGetClassRecordAssessmentWeights(out var st1, out var st2, out var te, out var total)
                   && Math.Abs(total - 100) < 0.0001
                ? new[] { st1, st2, te }
                : new[] { 30d, 30d, 40d };
        }

        /// <summary>
        /// Returns an empty array when there is no selected entry, the component is disabled, the
        /// index is not 0 to 2, the parent percentage does not parse, or the configuration fails
        /// IsValidConfiguration. The configured list is returned only when all these checks pass.
        /// </summary>
        public IReadOnlyList<ClassRecordSubComponent> GetClassRecordSubComponents(int componentIndex)
        {
            var entry = SelectedClassRecordEntry;
            var enabled = componentIndex switch
            {
                0 => entry?.Component1SubComponentsEnabled == true,
                1 => entry?.Component2SubComponentsEnabled == true,
                2 => entry?.Component3SubComponentsEnabled == true,
                _ => false
            };
            if (!enabled || entry is null)
                return Array.Empty<ClassRecordSubComponent>();

            var configured = componentIndex switch
            {
                0 => entry.Component1SubComponents,
                1 => entry.Component2SubComponents,
                2 => entry.Component3SubComponents,
                _ => null
            };
            var parentText = componentIndex switch
            {
                0 => entry.Component1Percentage,
                1 => entry.Component2Percentage,
                2 => entry.Component3Percentage,
                _ => null
            };
            // The third component must have exactly 3 sub-components and the first two must have
            // 10, and this count is passed to the validity check.
            var expectedSubCount = componentIndex == 2 ? 3 : 10;
            return TryParsePercentageValue(parentText, out var parentPercentage)
                   && ClassRecordSubComponentWeighting.IsValidConfiguration(
                       configured,
                       expectedSubCount,
                       parentPercentage)
                ? configured!
                : Array.Empty<ClassRecordSubComponent>();
        }

        /// <summary>
        /// The out values are always assigned and the total adds only the parsed values. The result
        /// is true only when all three parse, so callers can show a partial total while treating
        /// the set as invalid.
        /// </summary>
        private bool TryGetClassRecordComponentPercentages(out double component1, out double component2, out double component3, out double total)
        {
            var valid1 = TryParsePercentageValue(ClassRecordComponent1Percentage, out component1);
            var valid2 = TryParsePercentageValue(ClassRecordComponent2Percentage, out component2);
            var valid3 = TryParsePercentageValue(ClassRecordComponent3Percentage, out component3);
            total = (valid1 ? component1 : 0) + (valid2 ? component2 : 0) + (valid3 ? component3 : 0);
            return valid1 && valid2 && valid3;
        }

        /// <summary>
        /// Same rules as the component version, applied to the live ST1, ST2 and TE weights.
        /// </summary>
        private bool TryGetClassRecordAssessmentWeights(out double st1, out double st2, out double te, out double total)
        {
            var validSt1 = TryParsePercentageValue(ClassRecordAssessmentSt1Percentage, out st1);
            var validSt2 = TryParsePercentageValue(ClassRecordAssessmentSt2Percentage, out st2);
            var validTe = TryParsePercentageValue(ClassRecordAssessmentTePercentage, out te);
            total = (validSt1 ? st1 : 0) + (validSt2 ? st2 : 0) + (validTe ? te : 0);
            return validSt1 && validSt2 && validTe;
        }

        /// <summary>
        /// Same rules, applied to the edit draft component percentages.
        /// </summary>
        private bool TryGetEditClassRecordComponentPercentages(out double component1, out double component2, out double component3, out double total)
        {
            var valid1 = TryParsePercentageValue(EditClassRecordComponent1Percentage, out component1);
            var valid2 = TryParsePercentageValue(EditClassRecordComponent2Percentage, out component2);
            var valid3 = TryParsePercentageValue(EditClassRecordComponent3Percentage, out component3);
            total = (valid1 ? component1 : 0) + (valid2 ? component2 : 0) + (valid3 ? component3 : 0);
            return valid1 && valid2 && valid3;
        }

        /// <summary>
        /// Same rules, applied to the edit draft assessment weights.
        /// </summary>
        private bool TryGetEditClassRecordAssessmentWeights(out double st1, out double st2, out double te, out double total)
        {
            var validSt1 = TryParsePercentageValue(EditClassRecordAssessmentSt1Percentage, out st1);
            var validSt2 = TryParsePercentageValue(EditClassRecordAssessmentSt2Percentage, out st2);
            var validTe = TryParsePercentageValue(EditClassRecordAssessmentTePercentage, out te);
            total = (validSt1 ? st1 : 0) + (validSt2 ? st2 : 0) + (validTe ? te : 0);
            return validSt1 && validSt2 && validTe;
        }

        /// <summary>
        /// Uses the invariant culture and drops trailing zeros. Example: 75 and 89.5 give
        /// "75-89.5".
        /// </summary>
        private static string FormatGradeRange(double minGrade, double maxGrade)
        {
            return minGrade.ToString("0.##", CultureInfo.InvariantCulture) + "-" +
                   maxGrade.ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Null becomes empty and fails. One trailing "%" is removed, so " 30 % " parses as 30. The
        /// invariant culture is tried first and then the current culture, so "12,5" parses as 12.5
        /// only where the comma is the decimal separator, because NumberStyles.Float does not allow
        /// thousands separators.
        /// </summary>
        private static bool TryParsePercentageValue(string? text, out double value)
        {
            var normalized = (text ?? string.Empty).Trim();
            if (normalized.EndsWith("%", StringComparison.Ordinal))
            {
                normalized = normalized[..^1].Trim();
            }

            return double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ||
                   double.TryParse(normalized, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
        }
    }
}
