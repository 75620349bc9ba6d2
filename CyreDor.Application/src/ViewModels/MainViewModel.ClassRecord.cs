/*
 * Holds the class-record logic of the main view model: score exemptions, Excel cell writing,
 * component headers, edit-dialog drafts, rule snapshots and grade lookups. A score exemption is
 * stored as a key in the student's HighlightedCells dictionary, built from a quarter prefix and a
 * column index. The edit dialogs work on separate Edit* properties and editor collections that the
 * Load* methods fill from the live settings. Transmutation rules are checked on restore, then
 * swapped into ClassRecordTransmutationRules, and a version counter is bumped. Every lookup reads
 * percentage text through TryParsePercentageValue and takes the first rule whose inclusive range
 * holds the grade.
 */
using CyreDor.Core.Models;
using System.IO;
using ClosedXML.Excel;

namespace CyreDor.Application.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// A score counts as exempted when its key is present; the stored value is never read. A null
    /// student, a blank prefix or a negative index gives false.
    /// </summary>
    public static bool IsClassRecordScoreExempted(Student student, string quarterPrefix, int absoluteIndex)
    {
        if (student == null || string.IsNullOrWhiteSpace(quarterPrefix) || absoluteIndex < 0)
        {
            return false;
        }

        return student.HighlightedCells.ContainsKey(CreateClassRecordScoreExemptionKey(quarterPrefix, absoluteIndex));
    }

    /// <summary>
    /// Invalid input is ignored. True stores the key, and false removes it, because presence alone
    /// marks an exemption.
    /// </summary>
    public static void SetClassRecordScoreExemption(Student student, string quarterPrefix, int absoluteIndex, bool isExempted)
    {
        if (student == null || string.IsNullOrWhiteSpace(quarterPrefix) || absoluteIndex < 0)
        {
            return;
        }

        var key = CreateClassRecordScoreExemptionKey(quarterPrefix, absoluteIndex);
        if (isExempted)
        {
            student.HighlightedCells[key] = true;
            return;
        }

        student.HighlightedCells.Remove(key);
    }

    /// <summary>
    /// For example, quarter "Q2" and index 5 give "Q2_" plus the ClassRecordExcusedCellKeyPrefix
    /// value plus "_5". The same key is used for both reads and writes, so the two always agree.
    /// </summary>
    private static string CreateClassRecordScoreExemptionKey(string quarterPrefix, int absoluteIndex)
    {
        var normalizedQuarter = NormalizeClassRecordQuarterPrefix(quarterPrefix);
        return $"{normalizedQuarter}_{ClassRecordExcusedCellKeyPrefix}_{absoluteIndex}";
    }

    /// <summary>
    /// Matching is exact and case-sensitive. "q2", "Q5" or an empty string all become "Q1", so
    /// exemptions for such prefixes share Q1 keys.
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
    /// The color name is normalized first. A null or unrecognized name therefore reaches the
    /// default arm, which is the blue color matching "Blue" in NormalizeClassRecordDescriptorColor.
    /// </summary>
    private static XLColor GetClassRecordDescriptorExportColor(string? color)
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
    /// A null value writes an empty string and sets no number format. The optional flags choose
    /// between three formats.
    /// </summary>
    private static void WriteNullableClassRecordValue(
        IXLCell cell,
        double? value,
        int? componentColumnIndex = null,
        bool forceTwoDecimal = false,
        bool forceWholeNumber = false)
    {
        if (!value.HasValue)
        {
            cell.Value = string.Empty;
            return;
        }

        cell.Value = value.Value;
        // Two decimals apply when forced, or when the component column is listed in
        // ClassRecordTwoDecimalExportColumnIndices. Without a column index, only the flag can turn
        // them on.
        var useTwoDecimal = forceTwoDecimal ||
                            (componentColumnIndex.HasValue &&
                             ClassRecordTwoDecimalExportColumnIndices.Contains(componentColumnIndex.Value));

        // forceWholeNumber wins over two decimals. "0.##" drops trailing zeros: 85 shows as "85",
        // 85.5 as "85.5" and 85.456 as "85.46".
        cell.Style.NumberFormat.Format = forceWholeNumber
            ? "0"
            : useTwoDecimal ? "0.00" : "0.##";
    }

    /// <summary>
    /// The component column index is also used as the exemption index. An exempted score is written
    /// as the text "E" whatever its value, and no number format is set.
    /// </summary>
    private static void WriteClassRecordStudentExportValue(
        IXLCell cell,
        Student student,
        string quarterPrefix,
        int componentColumnIndex,
        double? value)
    {
        if (IsClassRecordScoreExempted(student, quarterPrefix, componentColumnIndex))
        {
            cell.Value = "E";
            return;
        }

        WriteNullableClassRecordValue(cell, value, componentColumnIndex);
    }

    /// <summary>
    /// Each character that Path.GetInvalidFileNameChars reports is replaced with '_'. The length
    /// stays the same, so a name made only of invalid characters becomes underscores, not an empty
    /// string.
    /// </summary>
    private static string SanitizeFileName(string fileName)
    {
        var invalidChars = Path.GetInvalidFileNameChars();
        return new string(fileName.Select(ch => invalidChars.Contains(ch) ? '_' : ch).ToArray());
    }

    /// <summary>
    /// Replaces the characters that Excel forbids in sheet names and keeps at most 31 characters,
    /// Excel's limit. The blank check runs after replacement, so "   " falls back to "Class
    /// Record".
    /// </summary>
    private static string SanitizeWorksheetName(string name)
    {
        var cleaned = new string(name.Select(ch => "[]:*?/\\".Contains(ch) ? '_' : ch).ToArray());
        if (string.IsNullOrWhiteSpace(cleaned))
        {
            return "Class Record";
        }

        return cleaned.Length <= 31
            ? cleaned
            : cleaned[..31];
    }

    private static string BuildClassRecordComponentHeader(
        string name,
        string percentageText,
        IReadOnlyList<ClassRecordSubComponent> subComponents)
    {
        // A blank name becomes "COMPONENT". For example, "Written Work" with "30%" gives "WRITTEN
        // WORK (30%)". Percentage text that cannot be parsed leaves the parenthesis off.
        var baseName = string.IsNullOrWhiteSpace(name) ? "COMPONENT" : name.Trim().ToUpperInvariant();
        var header = baseName;
        if (TryParsePercentageValue(percentageText, out var percent))
        {
            header += $" ({percent:0.##}%)";
        }

        if (subComponents.Count == 0)
        {
            return header;
        }

        // Each subcomponent adds a line of its upper-cased name and its trimmed percentage text
        // plus "%". For example, "Quiz" and "10" add the line "QUIZ 10%". This text is not parsed
        // again.
        return header + "\n" + string.Join("\n",
            subComponents.Select(group => $"{group.Name.Trim().ToUpperInvariant()} {group.Percentage.Trim()}%"));
    }

    /// <summary>
    /// Raises change notifications for every derived property that depends on the live component
    /// names and percentages, so that bound headers and totals recompute.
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

    private void NotifyClassRecordAssessmentWeightsChanged()
    {
        OnPropertyChanged(nameof(ClassRecordAssessmentSt1Percentage));
        OnPropertyChanged(nameof(ClassRecordAssessmentSt2Percentage));
        OnPropertyChanged(nameof(ClassRecordAssessmentTePercentage));
        OnPropertyChanged(nameof(EditClassRecordAssessmentWeightsTargetText));
        // The version counter changes on every call. Consumers that watch it can recompute
        // weighted values even when the property texts are unchanged.
        ClassRecordAssessmentWeightsVersion++;
    }

    /// <summary>
    /// Copies the live component settings into the Edit* draft properties. Edits then touch only
    /// the draft until other code copies them back.
    /// </summary>
    private void LoadEditClassRecordComponentDraft()
    {
        EditClassRecordComponent1Name = ClassRecordComponent1Name;
        EditClassRecordComponent2Name = ClassRecordComponent2Name;
        EditClassRecordComponent3Name = ClassRecordComponent3Name;
        EditClassRecordComponent1Percentage = ClassRecordComponent1Percentage;
        EditClassRecordComponent2Percentage = ClassRecordComponent2Percentage;
        EditClassRecordComponent3Percentage = ClassRecordComponent3Percentage;
        // ParentPercentage is set from the draft percentages before each subcomponent editor loads
        // the selected entry's groups.
        EditClassRecordComponent1SubComponents.ParentPercentage = EditClassRecordComponent1Percentage;
        EditClassRecordComponent2SubComponents.ParentPercentage = EditClassRecordComponent2Percentage;
        EditClassRecordComponent3SubComponents.ParentPercentage = EditClassRecordComponent3Percentage;
        EditClassRecordComponent1SubComponents.Load(SelectedClassRecordEntry?.Component1SubComponents);
        EditClassRecordComponent2SubComponents.Load(SelectedClassRecordEntry?.Component2SubComponents);
        EditClassRecordComponent3SubComponents.Load(SelectedClassRecordEntry?.Component3SubComponents);
        // With no selected entry, every subcomponent toggle starts off, and SeedDefaults is then
        // skipped for all three.
        EditClassRecordComponent1SubComponentsEnabled = SelectedClassRecordEntry?.Component1SubComponentsEnabled ?? false;
        EditClassRecordComponent2SubComponentsEnabled = SelectedClassRecordEntry?.Component2SubComponentsEnabled ?? false;
        EditClassRecordComponent3SubComponentsEnabled = SelectedClassRecordEntry?.Component3SubComponentsEnabled ?? false;
        if (EditClassRecordComponent1SubComponentsEnabled)
        {
            EditClassRecordComponent1SubComponents.SeedDefaults();
        }
        if (EditClassRecordComponent2SubComponentsEnabled)
        {
            EditClassRecordComponent2SubComponents.SeedDefaults();
        }
        if (EditClassRecordComponent3SubComponentsEnabled)
        {
            EditClassRecordComponent3SubComponents.SeedDefaults();
        }

        // Rebuilds the target list from scratch on each load. Every configured entry except the
        // selected one becomes a choice, so the entry being edited never targets itself.
        EditClassRecordComponentTargets.Clear();
        foreach (var target in ConfiguredClassRecordEntries.Where(entry => entry != SelectedClassRecordEntry))
        {
            EditClassRecordComponentTargets.Add(new ClassRecordComponentTargetChoice(target));
        }

        OnPropertyChanged(nameof(HasEditClassRecordComponentTargets));
        NotifyEditClassRecordComponentDraftChanged();
    }

    private void LoadEditClassRecordAssessmentWeightDraft()
    {
        EditClassRecordAssessmentSt1Percentage = ClassRecordAssessmentSt1Percentage;
        EditClassRecordAssessmentSt2Percentage = ClassRecordAssessmentSt2Percentage;
        EditClassRecordAssessmentTePercentage = ClassRecordAssessmentTePercentage;
        NotifyEditClassRecordAssessmentWeightDraftChanged();
    }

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
    /// The editor collection gets a Clone() of each live rule, not the live instances, and is
    /// cleared first so repeated loads don't duplicate rows.
    /// </summary>
    private void LoadClassRecordDescriptorEditorRules()
    {
        ClassRecordDescriptorEditorRules.Clear();
        foreach (var rule in ClassRecordDescriptorRules)
        {
            ClassRecordDescriptorEditorRules.Add(rule.Clone());
        }
    }

    private void LoadClassRecordTransmutationEditorRules()
    {
        ClassRecordTransmutationEditorRules.Clear();
        foreach (var rule in ClassRecordTransmutationRules)
        {
            ClassRecordTransmutationEditorRules.Add(rule.Clone());
        }
    }

    /// <summary>
    /// Returns a new list of Clone() results, taken in the current rule order.
    /// </summary>
    public IReadOnlyList<ClassRecordTransmutationRule> CreateClassRecordTransmutationSnapshot()
    {
        return ClassRecordTransmutationRules.Select(rule => rule.Clone()).ToList();
    }

    /// <summary>
    /// Blank labels are skipped, and the kept ones are trimmed. Sorting by class index, then
    /// ordinal quarter text, then column gives a stable order for the same set of labels.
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
    /// Clears the existing labels before restoring, so a null or empty input leaves no labels at
    /// all.
    /// </summary>
    public void RestoreClassRecordHpsLabelSnapshot(IEnumerable<ClassRecordHpsLabelSnapshot>? labels)
    {
        _classRecordHpsHoverLabels.Clear();
        foreach (var snapshot in labels ?? Enumerable.Empty<ClassRecordHpsLabelSnapshot>())
        {
            // The quarter is trimmed and upper-cased, so " q3 " is accepted as "Q3".
            var quarter = (snapshot.QuarterPrefix ?? string.Empty).Trim().ToUpperInvariant();
            var label = (snapshot.Label ?? string.Empty).Trim();
            // A snapshot is skipped when the class index is negative, the quarter is not Q1 to Q4,
            // the column is not an editable HPS column, the label is blank, or the label equals
            // the default label for that column. Only labels that differ from the default are
            // stored.
            if (snapshot.ClassIndex < 0 ||
                quarter is not ("Q1" or "Q2" or "Q3" or "Q4") ||
                !IsClassRecordEditableHpsColumn(snapshot.AbsoluteIndex) ||
                string.IsNullOrWhiteSpace(label) ||
                string.Equals(label, BuildDefaultClassRecordHpsHoverLabel(snapshot.AbsoluteIndex), StringComparison.Ordinal))
            {
                continue;
            }

            // A later snapshot with the same class, quarter and column overwrites an earlier one.
            _classRecordHpsHoverLabels[(snapshot.ClassIndex, quarter, snapshot.AbsoluteIndex)] = label;
        }
    }

    public void RestoreClassRecordTransmutationSnapshot(
        IEnumerable<ClassRecordTransmutationRule>? rules)
    {
        // A rule is kept only when all three texts parse, min >= 0, max <= 100, the transmuted
        // grade is 0 to 100 and min <= max. For example, "60", "64.99", "75" is kept, while "70",
        // "60", "80" is dropped. Kept rules are cloned.
        var validRules = (rules ?? Enumerable.Empty<ClassRecordTransmutationRule>())
            .Where(rule => TryParsePercentageValue(rule.InitialMin, out var initialMin) &&
                           TryParsePercentageValue(rule.InitialMax, out var initialMax) &&
                           TryParsePercentageValue(rule.TransmutedGrade, out var transmutedGrade) &&
                           initialMin >= 0 && initialMax <= 100 && transmutedGrade >= 0 && transmutedGrade <= 100 &&
                           initialMin <= initialMax)
            .Select(rule => rule.Clone())
            .ToList();

        // If no rule survives, or the survivors match the legacy defaults position by position,
        // the current defaults are used instead. Otherwise the top rule is ensured.
        if (validRules.Count == 0 || IsLegacyDefaultClassRecordTransmutationRules(validRules))
        {
            validRules = CreateDefaultClassRecordTransmutationRules()
                .Select(rule => rule.Clone())
                .ToList();
        }
        else
        {
            EnsureMaximumClassRecordTransmutationRule(validRules);
        }

        // The live collection is cleared and refilled in place rather than replaced. The version
        // counter is then incremented.
        ClassRecordTransmutationRules.Clear();
        foreach (var rule in validRules)
        {
            ClassRecordTransmutationRules.Add(rule);
        }
        ClassRecordTransmutationRulesVersion++;
    }

    /// <summary>
    /// Order matters. Both lists must have the same count, and each rule must be equivalent to the
    /// legacy rule at the same position.
    /// </summary>
    private static bool IsLegacyDefaultClassRecordTransmutationRules(IReadOnlyList<ClassRecordTransmutationRule> rules)
    {
        var legacyDefaults = CreateLegacyDefaultClassRecordTransmutationRules();
        if (rules.Count != legacyDefaults.Count)
        {
            return false;
        }

        for (var i = 0; i < rules.Count; i++)
        {
            if (!AreClassRecordTransmutationRulesEquivalent(rules[i], legacyDefaults[i]))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// All six texts must parse, and each pair must differ by less than 0.005. Any unparsable text
    /// makes the rules unequal.
    /// </summary>
    private static bool AreClassRecordTransmutationRulesEquivalent(
        ClassRecordTransmutationRule current,
        ClassRecordTransmutationRule expected)
    {
        return TryParsePercentageValue(current.InitialMin, out var currentMin) &&
               TryParsePercentageValue(current.InitialMax, out var currentMax) &&
               TryParsePercentageValue(current.TransmutedGrade, out var currentTransmuted) &&
               TryParsePercentageValue(expected.InitialMin, out var expectedMin) &&
               TryParsePercentageValue(expected.InitialMax, out var expectedMax) &&
               TryParsePercentageValue(expected.TransmutedGrade, out var expectedTransmuted) &&
               Math.Abs(currentMin - expectedMin) < 0.005 &&
               Math.Abs(currentMax - expectedMax) < 0.005 &&
               Math.Abs(currentTransmuted - expectedTransmuted) < 0.005;
    }

    /// <summary>
    /// If a rule already matches 99.50–100 → 100, its text is rewritten to the canonical strings,
    /// so "99.5" becomes "99.50", and the method stops. Otherwise the top rule is added only when
    /// no rule's max reaches 100 within 0.005. For example, a last rule of "95", "100", "99" adds
    /// nothing.
    /// </summary>
    private static void EnsureMaximumClassRecordTransmutationRule(
        IList<ClassRecordTransmutationRule> rules)
    {
        var maximumRule = CreateMaximumClassRecordTransmutationRule();
        foreach (var rule in rules)
        {
            if (AreClassRecordTransmutationRulesEquivalent(rule, maximumRule))
            {
                rule.InitialMin = maximumRule.InitialMin;
                rule.InitialMax = maximumRule.InitialMax;
                rule.TransmutedGrade = maximumRule.TransmutedGrade;
                return;
            }
        }

        var hasTopReachingRule = rules.Any(rule =>
            TryParsePercentageValue(rule.InitialMax, out var maxGrade) &&
            Math.Abs(maxGrade - 100) < 0.005);
        if (!hasTopReachingRule)
        {
            rules.Add(maximumRule);
        }
    }

    /// <summary>
    /// A new instance is built on each call, so a rule added to a list is never shared with another
    /// list.
    /// </summary>
    private static ClassRecordTransmutationRule CreateMaximumClassRecordTransmutationRule()
    {
        return new ClassRecordTransmutationRule("99.50", "100.00", "100");
    }

    private void LoadWithAwardsEditorRules()
    {
        WithAwardsEditorRules.Clear();
        foreach (var rule in WithAwardsRules)
        {
            WithAwardsEditorRules.Add(rule.Clone());
        }

        PadWithAwardsRules(WithAwardsEditorRules);
    }

    /// <summary>
    /// Pads the list to at least five rows with new empty rules. It never removes rows, so a longer
    /// list keeps its length.
    /// </summary>
    private static void PadWithAwardsRules(System.Collections.ObjectModel.ObservableCollection<AwardDescriptorRule> rules)
    {
        while (rules.Count < 5)
        {
            rules.Add(new AwardDescriptorRule());
        }
    }

    /// <summary>
    /// Rules are checked in list order, and both ends are inclusive. With overlapping ranges, the
    /// earlier rule wins. A grade outside every range, or a rule with unparsable bounds, gives
    /// null. The grade is not clamped.
    /// </summary>
    public ClassRecordDescriptorRule? ResolveClassRecordDescriptorRule(double? grade)
    {
        if (!grade.HasValue)
        {
            return null;
        }

        foreach (var rule in ClassRecordDescriptorRules)
        {
            if (TryParsePercentageValue(rule.MinGrade, out var minGrade) &&
                TryParsePercentageValue(rule.MaxGrade, out var maxGrade) &&
                grade.Value >= minGrade &&
                grade.Value <= maxGrade)
            {
                return rule;
            }
        }

        return null;
    }

    public string ResolveClassRecordDescriptor(double? grade)
    {
        return ResolveClassRecordDescriptorRule(grade)?.DescriptorName ?? string.Empty;
    }

    public string ResolveClassRecordDescriptorColor(double? grade)
    {
        return NormalizeClassRecordDescriptorColor(ResolveClassRecordDescriptorRule(grade)?.TextColor);
    }

    /// <summary>
    /// The initial grade is clamped to 0–100. The first rule whose range holds it supplies the
    /// transmuted grade. Rules with unparsable text are skipped.
    /// </summary>
    public double? ResolveClassRecordTransmutedGrade(double? initialGrade, double? additionalGrade = null)
    {
        if (!initialGrade.HasValue)
        {
            return null;
        }

        var initial = Math.Clamp(initialGrade.Value, 0, 100);
        foreach (var rule in ClassRecordTransmutationRules)
        {
            if (TryParsePercentageValue(rule.InitialMin, out var minGrade) &&
                TryParsePercentageValue(rule.InitialMax, out var maxGrade) &&
                TryParsePercentageValue(rule.TransmutedGrade, out var transmutedGrade) &&
                initial >= minGrade &&
                initial <= maxGrade)
            {
                // The additional grade is added after transmutation, then the sum is clamped and
                // rounded half away from zero. For example, a rule 60–64.99 → 75 with an
                // additional 2 gives 77.
                return Math.Round(Math.Clamp(transmutedGrade + (additionalGrade ?? 0), 0, 100), 0, MidpointRounding.AwayFromZero);
            }
        }

        // When no rule matches, the clamped initial grade plus the additional grade is used
        // instead. For example, 64.995, which falls in the gap between 64.99 and 65, rounds to 65.
        return Math.Round(Math.Clamp(initial + (additionalGrade ?? 0), 0, 100), 0, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Uses the same first-match, inclusive-range search as the descriptor lookup, but over
    /// WithAwardsRules.
    /// </summary>
    public AwardDescriptorRule? ResolveWithAwardRule(double? grade)
    {
        if (!grade.HasValue)
        {
            return null;
        }

        foreach (var rule in WithAwardsRules)
        {
            if (TryParsePercentageValue(rule.MinGrade, out var minGrade) &&
                TryParsePercentageValue(rule.MaxGrade, out var maxGrade) &&
                grade.Value >= minGrade &&
                grade.Value <= maxGrade)
            {
                return rule;
            }
        }

        return null;
    }

    /// <summary>
    /// A fixed 90–100 inclusive check that does not consult WithAwardsRules. A null grade makes
    /// both lifted comparisons false.
    /// </summary>
    public bool IsWithAwardGrade(double? grade)
    {
        return grade >= 90 && grade <= 100;
    }

    public string ResolveWithAwardDescriptor(double? grade)
    {
        return ResolveWithAwardRule(grade)?.DescriptorName ?? string.Empty;
    }

    /// <summary>
    /// Trimmed and matched case-insensitively, so " green " gives "Green". A null, empty or unknown
    /// name gives "Blue".
    /// </summary>
    private static string NormalizeClassRecordDescriptorColor(string? color)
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
    /// A percentage that cannot be parsed adds nothing, so "30", "abc", "40" totals 70.
    /// </summary>
    private double GetClassRecordComponentPercentTotal()
    {
        var total = 0d;
        if (TryParsePercentageValue(ClassRecordComponent1Percentage, out var component1))
        {
            total += component1;
        }

        if (TryParsePercentageValue(ClassRecordComponent2Percentage, out var component2))
        {
            total += component2;
        }

        if (TryParsePercentageValue(ClassRecordComponent3Percentage, out var component3))
        {
            total += component3;
        }

        return total;
    }

    private double GetEditClassRecordComponentPercentTotal()
    {
        var total = 0d;
        if (TryParsePercentageValue(EditClassRecordComponent1Percentage, out var component1))
        {
            total += component1;
        }

        if (TryParsePercentageValue(EditClassRecordComponent2Percentage, out var component2))
        {
            total += component2;
        }

        if (TryParsePercentageValue(EditClassRecordComponent3Percentage, out var component3))
        {
            total += component3;
        }

        return total;
    }

    private double GetEditClassRecordAssessmentWeightTotal()
    {
        var total = 0d;
        if (TryParsePercentageValue(EditClassRecordAssessmentSt1Percentage, out var st1))
        {
            total += st1;
        }

        if (TryParsePercentageValue(EditClassRecordAssessmentSt2Percentage, out var st2))
        {
            total += st2;
        }

        if (TryParsePercentageValue(EditClassRecordAssessmentTePercentage, out var te))
        {
            total += te;
        }

        return total;
    }

    /// <summary>
    /// Falls back to 30/30/40 when any weight fails to parse or the total is not 100 within 0.0001.
    /// For example, 25, 25, 40 totals 90 and gets the fallback.
    /// </summary>
    public IReadOnlyList<double> GetClassRecordAssessmentWeightValues()
    {
        if (!TryGetClassRecordAssessmentWeights(out var st1, out var st2, out var te, out var total) ||
            !(Math.Abs(total - 100) < 0.0001d))
        {
            return new[] { 30d, 30d, 40d };
        }

        return new[] { st1, st2, te };
    }

    /// <summary>
    /// Component indices 0 to 2 are valid. An empty array is returned when there is no selected
    /// entry, the component's toggle is off, the index is out of range, the parent percentage
    /// cannot be parsed, or the groups fail IsValidConfiguration.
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
        if (!enabled || entry == null)
        {
            return Array.Empty<ClassRecordSubComponent>();
        }

        var groups = componentIndex switch
        {
            0 => entry.Component1SubComponents,
            1 => entry.Component2SubComponents,
            2 => entry.Component3SubComponents,
            _ => null
        };
        var percentageText = componentIndex switch
        {
            0 => entry.Component1Percentage,
            1 => entry.Component2Percentage,
            2 => entry.Component3Percentage,
            _ => null
        };
        // The third component passes a minimum of 3 to IsValidConfiguration. The other two pass
        // 10.
        var minimum = componentIndex == 2 ? 3 : 10;
        if (!TryParsePercentageValue(percentageText, out var parentPercent) ||
            !ClassRecordSubComponentWeighting.IsValidConfiguration(groups, minimum, parentPercent))
        {
            return Array.Empty<ClassRecordSubComponent>();
        }

        return groups!;
    }

    /// <summary>
    /// Returns false if any percentage fails to parse, but still reports the total of those that
    /// parsed. An unparsed out value is 0, as double.TryParse sets it on failure.
    /// </summary>
    private bool TryGetClassRecordComponentPercentages(out double component1, out double component2, out double component3, out double total)
    {
        var valid1 = TryParsePercentageValue(ClassRecordComponent1Percentage, out component1);
        var valid2 = TryParsePercentageValue(ClassRecordComponent2Percentage, out component2);
        var valid3 = TryParsePercentageValue(ClassRecordComponent3Percentage, out component3);
        total = (valid1 ? component1 : 0d) + (valid2 ? component2 : 0d) + (valid3 ? component3 : 0d);
        return valid1 && valid2 && valid3;
    }

    private bool TryGetClassRecordAssessmentWeights(out double st1, out double st2, out double te, out double total)
    {
        var valid1 = TryParsePercentageValue(ClassRecordAssessmentSt1Percentage, out st1);
        var valid2 = TryParsePercentageValue(ClassRecordAssessmentSt2Percentage, out st2);
        var valid3 = TryParsePercentageValue(ClassRecordAssessmentTePercentage, out te);
        total = (valid1 ? st1 : 0d) + (valid2 ? st2 : 0d) + (valid3 ? te : 0d);
        return valid1 && valid2 && valid3;
    }

    private bool TryGetEditClassRecordComponentPercentages(out double component1, out double component2, out double component3, out double total)
    {
        var valid1 = TryParsePercentageValue(EditClassRecordComponent1Percentage, out component1);
        var valid2 = TryParsePercentageValue(EditClassRecordComponent2Percentage, out component2);
        var valid3 = TryParsePercentageValue(EditClassRecordComponent3Percentage, out component3);
        total = (valid1 ? component1 : 0d) + (valid2 ? component2 : 0d) + (valid3 ? component3 : 0d);
        return valid1 && valid2 && valid3;
    }

    private bool TryGetEditClassRecordAssessmentWeights(out double st1, out double st2, out double te, out double total)
    {
        var valid1 = TryParsePercentageValue(EditClassRecordAssessmentSt1Percentage, out st1);
        var valid2 = TryParsePercentageValue(EditClassRecordAssessmentSt2Percentage, out st2);
        var valid3 = TryParsePercentageValue(EditClassRecordAssessmentTePercentage, out te);
        total = (valid1 ? st1 : 0d) + (valid2 ? st2 : 0d) + (valid3 ? te : 0d);
        return valid1 && valid2 && valid3;
    }

    /// <summary>
    /// Both bounds use the invariant culture with up to two decimals. For example, 75 and 79.5 give
    /// "75-79.5" in any locale.
    /// </summary>
    private static string FormatGradeRange(double minGrade, double maxGrade)
    {
        return $"{minGrade.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}-{maxGrade.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}";
    }

    /// <summary>
    /// A single trailing "%" is removed before parsing, so " 30 % " reads as 30. Null reads as an
    /// empty string, which fails to parse.
    /// </summary>
    private static bool TryParsePercentageValue(string? text, out double value)
    {
        var trimmed = (text ?? string.Empty).Trim();
        if (trimmed.EndsWith("%", StringComparison.Ordinal))
        {
            trimmed = trimmed[..^1].Trim();
        }

        // The invariant culture is tried first, so "85.5" parses the same in every locale.
        // NumberStyles.Float does not allow thousands separators. So "85,5" fails the invariant
        // parse and succeeds only if the current culture uses a comma as its decimal separator.
        return double.TryParse(trimmed, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value) ||
               double.TryParse(trimmed, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out value);
    }
}
