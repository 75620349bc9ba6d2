/*
 * Helpers for the main view model's setup screens: subject and teacher-name slots, sort and
 * delete-subject option lists, the remarks rule editor, quarter colours, clearing student grade
 * data, the edit-student popup and tagging badge colours. The remarks editor shares state with the
 * stored rule lists. LoadRemarksEditorFields copies the quarter or final rules into eight
 * label/min/max text slots and sets how many slots are visible. BuildRemarksRulesFromEditor reads
 * only the visible slots back into sorted rules, or returns null after showing a warning. Grade
 * clearing works on each student's per-quarter grade collections and removes the matching
 * HighlightedCells keys.
 */
using System.Globalization;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using CyreDor.Application.Collections;
using CyreDor.Application.Services;
using CyreDor.Core.Models;

namespace CyreDor.Application.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// Maps a zero-based index to one of twenty teacher-name properties, so index 0 sets
    /// Subject1TeacherName. An index outside 0–19 matches no case and is silently ignored.
    /// </summary>
    private void SetSubjectTeacherName(int subjectIndex, string value)
    {
        switch (subjectIndex)
        {
            case 0: Subject1TeacherName = value; break;
            case 1: Subject2TeacherName = value; break;
            case 2: Subject3TeacherName = value; break;
            case 3: Subject4TeacherName = value; break;
            case 4: Subject5TeacherName = value; break;
            case 5: Subject6TeacherName = value; break;
            case 6: Subject7TeacherName = value; break;
            case 7: Subject8TeacherName = value; break;
            case 8: Subject9TeacherName = value; break;
            case 9: Subject10TeacherName = value; break;
            case 10: Subject11TeacherName = value; break;
            case 11: Subject12TeacherName = value; break;
            case 12: Subject13TeacherName = value; break;
            case 13: Subject14TeacherName = value; break;
            case 14: Subject15TeacherName = value; break;
            case 15: Subject16TeacherName = value; break;
            case 16: Subject17TeacherName = value; break;
            case 17: Subject18TeacherName = value; break;
            case 18: Subject19TeacherName = value; break;
            case 19: Subject20TeacherName = value; break;
        }
    }

    /// <summary>
    /// Null becomes empty and surrounding whitespace is trimmed, giving one form that the other
    /// helpers compare subject names in.
    /// </summary>
    private static string NormalizeSubjectName(string subjectName)
    {
        return (subjectName ?? string.Empty).Trim();
    }

    /// <summary>
    /// Keeps the trimmed name unless it is blank or equals legacyDefaultName ignoring case; either
    /// way defaultName is returned instead. A stored value that differs from the legacy name only
    /// in case or surrounding spaces is therefore replaced by the current default.
    /// </summary>
    private static string NormalizeClassRecordComponentName(string componentName, string defaultName, string legacyDefaultName)
    {
        var normalized = NormalizeSubjectName(componentName);
        if (!string.IsNullOrWhiteSpace(normalized) &&
            !string.Equals(normalized, legacyDefaultName, StringComparison.OrdinalIgnoreCase))
        {
            return normalized;
        }

        return defaultName;
    }

    /// <summary>
    /// When parsing succeeds, the value is rounded to two decimals with midpoints away from zero
    /// and written in invariant culture without trailing zeros: 12.3456 gives "12.35", 20.50 gives
    /// "20.5", 30 gives "30". Unparseable text gives an empty string.
    /// </summary>
    private static string NormalizeClassRecordPercentageText(string percentageText)
    {
        return TryParsePercentageValue(percentageText, out var percentageValue)
            ? Math.Round(percentageValue, 2, MidpointRounding.AwayFromZero).ToString("0.##", CultureInfo.InvariantCulture)
            : string.Empty;
    }

    /// <summary>
    /// Quarter indices 0–4 each get a fixed accent colour; any other index falls back to the
    /// default arm.
    /// </summary>
    private string GetQuarterPrimaryColor() => SelectedQuarterIndex switch
    {
        0 => "#1E6D78",
        1 => "#2A6F97",
        2 => "#6C4DE6",
        3 => "#D97706",
        4 => "#2F855A",
        _ => "#1F5C67"
    };

    /// <summary>
    /// Darker companion to the primary colour, chosen by the same index with its own fallback.
    /// </summary>
    private string GetQuarterSecondaryColor() => SelectedQuarterIndex switch
    {
        0 => "#174E56",
        1 => "#1F5471",
        2 => "#5238B2",
        3 => "#A85912",
        4 => "#236746",
        _ => "#1B444B"
    };

    /// <summary>
    /// The string goes through BrushConverter, so a malformed colour string throws. The cast relies
    /// on a hex colour producing a solid brush.
    /// </summary>
    private static Brush CreateBrush(string hexColor)
    {
        return (SolidColorBrush)new BrushConverter().ConvertFromString(hexColor)!;
    }

    /// <summary>
    /// Subjects come first in slot order, then "Final Grade". Distinct ignores case and keeps the
    /// first spelling, so a subject named "FINAL GRADE" stays and the literal entry is dropped.
    /// </summary>
    private void UpdateSortCriteriaOptions()
    {
        var options = new List<string>();
        options.AddRange(GetConfiguredSubjectNames());
        options.Add("Final Grade");

        // The existing collection is refilled rather than replaced, so anything holding it sees
        // the new items.
        SortCriteriaOptions.Clear();
        foreach (var option in options.Distinct(StringComparer.CurrentCultureIgnoreCase))
        {
            SortCriteriaOptions.Add(option);
        }

        // The fallback to "Final Grade" is not reached in practice, because that entry is always
        // added above and the list is never empty.
        if (!SortCriteriaOptions.Contains(SelectedSortCriterion))
        {
            SelectedSortCriterion = SortCriteriaOptions.FirstOrDefault() ?? "Final Grade";
        }

        // Indexing [0] assumes SortOrderOptions always has at least one entry.
        if (!SortOrderOptions.Contains(SelectedSortOrder))
        {
            SelectedSortOrder = SortOrderOptions[0];
        }
    }

    /// <summary>
    /// The current selection is read before the list is rebuilt. Options are de-duplicated and
    /// sorted alphabetically, ignoring case under the current culture.
    /// </summary>
    private void RefreshDeletableSubjectOptions()
    {
        var existingSelection = NormalizeSubjectName(SelectedSubjectToDelete);
        var options = GetConfiguredSubjectNames()
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(subject => subject, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        DeletableSubjectOptions.Clear();
        foreach (var option in options)
        {
            DeletableSubjectOptions.Add(option);
        }

        // The selection is re-matched using the list's own spelling: a previous "math" becomes
        // "Math" if that is listed. Otherwise the first option is chosen, or an empty string when
        // there are no subjects.
        SelectedSubjectToDelete = options.Contains(existingSelection, StringComparer.CurrentCultureIgnoreCase)
            ? options.First(subject => string.Equals(subject, existingSelection, StringComparison.CurrentCultureIgnoreCase))
            : options.FirstOrDefault() ?? string.Empty;
    }

    private void RefreshSortPreview()
    {
        // The preview is cleared first, so it stays empty when there is no active view or no
        // criterion.
        SortPreviewRows.Clear();
        if (ActiveQuarterView is null || string.IsNullOrWhiteSpace(SelectedSortCriterion))
        {
            return;
        }

        // Any order text other than "Descending" (any case) means ascending.
        var descending = string.Equals(SelectedSortOrder, "Descending", StringComparison.OrdinalIgnoreCase);
        foreach (var row in ActiveQuarterView.GetSortPreview(SelectedSortCriterion, descending))
        {
            SortPreviewRows.Add(row);
        }
    }

    /// <summary>
    /// All four quarter views receive the quarter rule list; only the final view receives the final
    /// rules.
    /// </summary>
    private void ApplyRemarksConfigurationToQuarterViews()
    {
        Q1View.SetRemarksRules(_quarterRemarksRules);
        Q2View.SetRemarksRules(_quarterRemarksRules);
        Q3View.SetRemarksRules(_quarterRemarksRules);
        Q4View.SetRemarksRules(_quarterRemarksRules);
        FinalView.SetRemarksRules(_finalRemarksRules);
    }

    private void ApplyGeneralAverageDisplayOption()
    {
        FinalView.FinalAverageDisplayOption = SelectedGeneralAverageDisplayOption;
    }

    /// <summary>
    /// The edited list is copied into a new list sorted by MinGrade, so the stored order is left
    /// untouched.
    /// </summary>
    private void LoadRemarksEditorFields()
    {
        var rules = (IsEditingFinalRemarks ? _finalRemarksRules : _quarterRemarksRules)
            .OrderBy(rule => rule.MinGrade)
            .ToList();

        // Clamps the visible slot count to 2–8: zero or one rule still shows 2 slots, and 10 rules
        // show 8. Rules past the eighth are not loaded into the editor.
        VisibleRemarksRuleCount = Math.Max(2, Math.Min(8, rules.Count));

        // All eight slots are written. Positions past the rule count get null and are blanked, so
        // stale text from an earlier load does not linger.
        ApplyRemarksRuleToEditor(1, rules.ElementAtOrDefault(0));
        ApplyRemarksRuleToEditor(2, rules.ElementAtOrDefault(1));
        ApplyRemarksRuleToEditor(3, rules.ElementAtOrDefault(2));
        ApplyRemarksRuleToEditor(4, rules.ElementAtOrDefault(3));
        ApplyRemarksRuleToEditor(5, rules.ElementAtOrDefault(4));
        ApplyRemarksRuleToEditor(6, rules.ElementAtOrDefault(5));
        ApplyRemarksRuleToEditor(7, rules.ElementAtOrDefault(6));
        ApplyRemarksRuleToEditor(8, rules.ElementAtOrDefault(7));
    }

    /// <summary>
    /// Only slots 1 to VisibleRemarksRuleCount are read. The first failing slot shows a warning and
    /// returns null, so callers must treat null as nothing to save. Overlapping or gapped ranges
    /// are not rejected here.
    /// </summary>
    private List<RemarksRangeDefinition>? BuildRemarksRulesFromEditor()
    {
        var rules = new List<RemarksRangeDefinition>();

        for (var index = 1; index <= VisibleRemarksRuleCount; index++)
        {
            var (labelText, minGradeText, maxGradeText) = GetRemarksRuleEditorValues(index);
            var label = labelText.Trim();
            // A slot with a label but blank grades passes the first two checks and is then
            // reported as an invalid grade range.
            var gradeRangeIsBlank = string.IsNullOrWhiteSpace(minGradeText) && string.IsNullOrWhiteSpace(maxGradeText);

            // A fully blank visible slot is rejected too; the user must fill it or reduce the
            // visible count.
            if (string.IsNullOrWhiteSpace(label) && gradeRangeIsBlank)
            {
                AppMessageBox.Show(
                    "Please complete or remove every visible remarks field before saving.",
                    "Incomplete Remarks",
                    MessageBoxImage.Warning);
                return null;
            }

            if (string.IsNullOrWhiteSpace(label))
            {
                AppMessageBox.Show(
                    "Please enter a descriptive rating for every visible remarks field.",
                    "Incomplete Remarks",
                    MessageBoxImage.Warning);
                return null;
            }

            if (!TryParseRemarksGrade(minGradeText, out var minGrade) ||
                !TryParseRemarksGrade(maxGradeText, out var maxGrade))
            {
                AppMessageBox.Show(
                    "Please enter whole-number grade ranges from 0 to 100.",
                    "Invalid Grade Range",
                    MessageBoxImage.Warning);
                return null;
            }

            if (minGrade > maxGrade)
            {
                AppMessageBox.Show(
                    "Each descriptive rating must have a valid range where the minimum grade is not higher than the maximum grade.",
                    "Invalid Grade Range",
                    MessageBoxImage.Warning);
                return null;
            }

            rules.Add(new RemarksRangeDefinition
            {
                Label = label,
                MinGrade = minGrade,
                MaxGrade = maxGrade
            });
        }

        // The result is ordered by MinGrade; OrderBy is stable, so rules with equal minimums keep
        // their slot order.
        return rules
            .OrderBy(rule => rule.MinGrade)
            .ToList();
    }

    /// <summary>
    /// Trims the text and parses a whole number in the current culture, accepting only 0–100
    /// inclusive. "85.5" and "101" both fail. On an out-of-range value, grade still holds the
    /// parsed number while false is returned.
    /// </summary>
    private static bool TryParseRemarksGrade(string? text, out int grade)
    {
        if (int.TryParse((text ?? string.Empty).Trim(), out grade))
        {
            return grade >= 0 && grade <= 100;
        }

        grade = 0;
        return false;
    }

    /// <summary>
    /// Refills both rule lists in place with the defaults, keeping the same list objects. It then
    /// blanks all eight editor slots and shows two.
    /// </summary>
    private void ResetRemarksConfiguration()
    {
        _quarterRemarksRules.Clear();
        _quarterRemarksRules.AddRange(CreateDefaultQuarterRemarksRules());

        _finalRemarksRules.Clear();
        _finalRemarksRules.AddRange(CreateDefaultFinalRemarksRules());

        RemarksRule1Label = string.Empty;
        RemarksRule1MinGrade = string.Empty;
        RemarksRule1MaxGrade = string.Empty;
        RemarksRule2Label = string.Empty;
        RemarksRule2MinGrade = string.Empty;
        RemarksRule2MaxGrade = string.Empty;
        RemarksRule3Label = string.Empty;
        RemarksRule3MinGrade = string.Empty;
        RemarksRule3MaxGrade = string.Empty;
        RemarksRule4Label = string.Empty;
        RemarksRule4MinGrade = string.Empty;
        RemarksRule4MaxGrade = string.Empty;
        RemarksRule5Label = string.Empty;
        RemarksRule5MinGrade = string.Empty;
        RemarksRule5MaxGrade = string.Empty;
        RemarksRule6Label = string.Empty;
        RemarksRule6MinGrade = string.Empty;
        RemarksRule6MaxGrade = string.Empty;
        RemarksRule7Label = string.Empty;
        RemarksRule7MinGrade = string.Empty;
        RemarksRule7MaxGrade = string.Empty;
        RemarksRule8Label = string.Empty;
        RemarksRule8MinGrade = string.Empty;
        RemarksRule8MaxGrade = string.Empty;
        VisibleRemarksRuleCount = 2;
    }

    /// <summary>
    /// Restores the default awards rules, empties the editor copy and increments
    /// WithAwardsRulesVersion, so every reset yields a new version value.
    /// </summary>
    private void ResetWithAwardsRules()
    {
        WithAwardsRules.Clear();
        foreach (var rule in CreateDefaultWithAwardsRules())
        {
            WithAwardsRules.Add(rule);
        }

        WithAwardsEditorRules.Clear();
        WithAwardsRulesVersion++;
    }

    /// <summary>
    /// A null rule blanks the slot's three fields. An index outside 1–8 matches no case and changes
    /// nothing.
    /// </summary>
    private void ApplyRemarksRuleToEditor(int index, RemarksRangeDefinition? rule)
    {
        var label = rule?.Label ?? string.Empty;
        var minGrade = rule?.MinGrade.ToString() ?? string.Empty;
        var maxGrade = rule?.MaxGrade.ToString() ?? string.Empty;

        switch (index)
        {
            case 1:
                RemarksRule1Label = label;
                RemarksRule1MinGrade = minGrade;
                RemarksRule1MaxGrade = maxGrade;
                break;
            case 2:
                RemarksRule2Label = label;
                RemarksRule2MinGrade = minGrade;
                RemarksRule2MaxGrade = maxGrade;
                break;
            case 3:
                RemarksRule3Label = label;
                RemarksRule3MinGrade = minGrade;
                RemarksRule3MaxGrade = maxGrade;
                break;
            case 4:
                RemarksRule4Label = label;
                RemarksRule4MinGrade = minGrade;
                RemarksRule4MaxGrade = maxGrade;
                break;
            case 5:
                RemarksRule5Label = label;
                RemarksRule5MinGrade = minGrade;
                RemarksRule5MaxGrade = maxGrade;
                break;
            case 6:
                RemarksRule6Label = label;
                RemarksRule6MinGrade = minGrade;
                RemarksRule6MaxGrade = maxGrade;
                break;
            case 7:
                RemarksRule7Label = label;
                RemarksRule7MinGrade = minGrade;
                RemarksRule7MaxGrade = maxGrade;
                break;
            case 8:
                RemarksRule8Label = label;
                RemarksRule8MinGrade = minGrade;
                RemarksRule8MaxGrade = maxGrade;
                break;
        }
    }

    /// <summary>
    /// Null slot properties read as empty strings. An unknown index yields three empty strings,
    /// which BuildRemarksRulesFromEditor would report as an incomplete slot.
    /// </summary>
    private (string Label, string MinGrade, string MaxGrade) GetRemarksRuleEditorValues(int index)
    {
        return index switch
        {
            1 => (RemarksRule1Label ?? string.Empty, RemarksRule1MinGrade ?? string.Empty, RemarksRule1MaxGrade ?? string.Empty),
            2 => (RemarksRule2Label ?? string.Empty, RemarksRule2MinGrade ?? string.Empty, RemarksRule2MaxGrade ?? string.Empty),
            3 => (RemarksRule3Label ?? string.Empty, RemarksRule3MinGrade ?? string.Empty, RemarksRule3MaxGrade ?? string.Empty),
            4 => (RemarksRule4Label ?? string.Empty, RemarksRule4MinGrade ?? string.Empty, RemarksRule4MaxGrade ?? string.Empty),
            5 => (RemarksRule5Label ?? string.Empty, RemarksRule5MinGrade ?? string.Empty, RemarksRule5MaxGrade ?? string.Empty),
            6 => (RemarksRule6Label ?? string.Empty, RemarksRule6MinGrade ?? string.Empty, RemarksRule6MaxGrade ?? string.Empty),
            7 => (RemarksRule7Label ?? string.Empty, RemarksRule7MinGrade ?? string.Empty, RemarksRule7MaxGrade ?? string.Empty),
            8 => (RemarksRule8Label ?? string.Empty, RemarksRule8MinGrade ?? string.Empty, RemarksRule8MaxGrade ?? string.Empty),
            _ => (string.Empty, string.Empty, string.Empty)
        };
    }

    /// <summary>
    /// Default quarter remarks are 0–74 FAILED and 75–100 PASSED. Each call builds a new list, so
    /// callers may change it freely.
    /// </summary>
    private static List<RemarksRangeDefinition> CreateDefaultQuarterRemarksRules()
    {
        return new List<RemarksRangeDefinition>
        {
            new() { Label = "FAILED", MinGrade = 0, MaxGrade = 74 },
            new() { Label = "PASSED", MinGrade = 75, MaxGrade = 100 }
        };
    }

    /// <summary>
    /// Final-grade defaults use the same 74/75 split, labelled RETAINED and PROMOTED.
    /// </summary>
    private static List<RemarksRangeDefinition> CreateDefaultFinalRemarksRules()
    {
        return new List<RemarksRangeDefinition>
        {
            new() { Label = "RETAINED", MinGrade = 0, MaxGrade = 74 },
            new() { Label = "PROMOTED", MinGrade = 75, MaxGrade = 100 }
        };
    }

    /// <summary>
    /// The twenty names are captured when this is called; normalising and filtering run each time
    /// the result is enumerated. Blank slots are dropped, but duplicates are kept for callers to
    /// handle.
    /// </summary>
    private IEnumerable<string> GetConfiguredSubjectNames()
    {
        return new[]
            {
                Subject1Name, Subject2Name, Subject3Name, Subject4Name, Subject5Name,
                Subject6Name, Subject7Name, Subject8Name, Subject9Name, Subject10Name,
                Subject11Name, Subject12Name, Subject13Name, Subject14Name, Subject15Name,
                Subject16Name, Subject17Name, Subject18Name, Subject19Name, Subject20Name
            }
            .Select(NormalizeSubjectName)
            .Where(subject => !string.IsNullOrWhiteSpace(subject));
    }

    private void ResetSubjectNames()
    {
        // Blanks every slot from 0 to MaximumSubjectCount - 1 through SetSubjectName.
        for (var i = 0; i < MaximumSubjectCount; i++)
        {
            SetSubjectName(i, string.Empty);
        }
    }

    private void ResetIntegratedSubjectInputs()
    {
        IntegratedMainSubjectName = string.Empty;
        // After a reset, a new integrated subject counts toward the final grade unless the user
        // turns that off.
        IntegratedSubjectIsIncludedInFinalGrade = true;
        IntegratedSubSubject1Name = string.Empty;
        IntegratedSubSubject2Name = string.Empty;
        IntegratedSubSubject3Name = string.Empty;
        IntegratedSubSubject4Name = string.Empty;
        IntegratedSubSubject5Name = string.Empty;
        IntegratedSubSubject6Name = string.Empty;
        IntegratedSubSubject7Name = string.Empty;
        IntegratedSubSubject8Name = string.Empty;
    }

    private void ResetUploadedSubjectStates()
    {
        // Each of the five views, including the final view, resets its own uploaded-subject state.
        Q1View.ResetUploadedSubjectState();
        Q2View.ResetUploadedSubjectState();
        Q3View.ResetUploadedSubjectState();
        Q4View.ResetUploadedSubjectState();
        FinalView.ResetUploadedSubjectState();
    }

    private void ResetFactoryResetPrompt()
    {
        // Hides the confirmation prompt and discards any text already typed into it.
        FactoryResetConfirmationText = string.Empty;
        IsFactoryResetConfirmationVisible = false;
    }

    private static void ClearQuarterData(Student student, string quarter)
    {
        // The quarter match is case-sensitive. Any other string selects no grade collection, but
        // highlight keys with that prefix are still removed below.
        var targetCollection = quarter switch
        {
            "Q1" => student.Q1,
            "Q2" => student.Q2,
            "Q3" => student.Q3,
            "Q4" => student.Q4,
            _ => null
        };

        // Clear empties the collection entirely; by contrast, ClearQuarterSubjectValue nulls a
        // single position and keeps the count.
        targetCollection?.Clear();

        var prefix = $"{quarter}_";
        // Keys starting with the quarter plus underscore, such as "Q1_S3" for "Q1", match ignoring
        // case. They are copied into a list first, so HighlightedCells is not changed while its
        // keys are being enumerated.
        var keysToRemove = student.HighlightedCells.Keys
            .Where(key => key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .ToList();

        foreach (var key in keysToRemove)
        {
            student.HighlightedCells.Remove(key);
        }
    }

    private static void ClearAllQuarterData(Student student)
    {
        ClearQuarterData(student, "Q1");
        ClearQuarterData(student, "Q2");
        ClearQuarterData(student, "Q3");
        ClearQuarterData(student, "Q4");
    }

    /// <summary>
    /// Clears the starting quarter and every later one: "Q3" clears Q3 and Q4. "Q1", or any string
    /// the case-sensitive switch doesn't match such as "q2", clears all four quarters.
    /// </summary>
    private static void ClearQuarterDataFrom(Student student, string startingQuarter)
    {
        var startOrder = startingQuarter switch
        {
            "Q1" => 1,
            "Q2" => 2,
            "Q3" => 3,
            "Q4" => 4,
            _ => 1
        };

        if (startOrder <= 1)
        {
            ClearAllQuarterData(student);
            return;
        }

        if (startOrder <= 2)
        {
            ClearQuarterData(student, "Q2");
            ClearQuarterData(student, "Q3");
            ClearQuarterData(student, "Q4");
            return;
        }

        if (startOrder <= 3)
        {
            ClearQuarterData(student, "Q3");
            ClearQuarterData(student, "Q4");
            return;
        }

        ClearQuarterData(student, "Q4");
    }

    /// <summary>
    /// Removes one subject's grade and its highlights from each of the four quarters, leaving the
    /// other subjects intact.
    /// </summary>
    private static void ClearSubjectData(Student student, int subjectIndex)
    {
        ClearQuarterSubjectValue(student.Q1, "Q1", student, subjectIndex);
        ClearQuarterSubjectValue(student.Q2, "Q2", student, subjectIndex);
        ClearQuarterSubjectValue(student.Q3, "Q3", student, subjectIndex);
        ClearQuarterSubjectValue(student.Q4, "Q4", student, subjectIndex);
    }

    private static void ClearQuarterSubjectValue(
        ObservableCollection<double?> grades,
        string quarterPrefix,
        Student student,
        int subjectIndex)
    {
        // The position is nulled rather than removed, so later subjects keep their indices. An
        // index beyond the collection skips the grade but still removes the keys.
        if (subjectIndex >= 0 && subjectIndex < grades.Count)
        {
            grades[subjectIndex] = null;
        }

        // Both key forms are removed: one-based with an S and zero-based without. For index 3 in
        // Q2 these are "Q2_S4" and "Q2_3".
        student.HighlightedCells.Remove($"{quarterPrefix}_S{subjectIndex + 1}");
        student.HighlightedCells.Remove($"{quarterPrefix}_{subjectIndex}");
    }

    private void OpenEditStudentPopupFromSelection()
    {
        if (ActiveQuarterView is null)
        {
            return;
        }

        // Section headers and rows with no source student are skipped; only checked student rows
        // count.
        var selectedStudents = ActiveQuarterView.DisplayedStudents
            .Where(row => !row.IsSectionHeader && row.IsSelected && row.SourceStudent is not null)
            .ToList();

        if (selectedStudents.Count == 0)
        {
            AppMessageBox.Show(
                "Please select at least one student before clicking Done.",
                "No Student Selected",
                MessageBoxImage.Warning);
            return;
        }

        // Criteria come from the configured subjects, so the first subject becomes the default
        // criterion below.
        EditGradeCriteriaOptions.Clear();
        foreach (var subject in GetConfiguredSubjectNames())
        {
            EditGradeCriteriaOptions.Add(subject);
        }

        SelectedEditStudentNames.Clear();
        _selectedEditStudents.Clear();

        foreach (var studentRow in selectedStudents)
        {
            SelectedEditStudentNames.Add(studentRow.Name);
            _selectedEditStudents.Add(studentRow.SourceStudent!);
            // Rows are unchecked as they are captured; the selection now lives in
            // _selectedEditStudents.
            studentRow.IsSelected = false;
        }

        // Name, gender and status are prefilled only when exactly one student is selected. With
        // several selected, the name is blank, gender shows "Male" and neither status flag is set.
        EditStudentName = selectedStudents.Count == 1 ? selectedStudents[0].Name : string.Empty;
        SelectedEditStudentGender = selectedStudents.Count == 1 && (selectedStudents[0].SourceStudent?.IsFemale ?? false)
            ? "Female"
            : "Male";

        SelectedEditGradeCriterion = EditGradeCriteriaOptions.FirstOrDefault() ?? string.Empty;
        EditGradeValue = string.Empty;

        var firstStatus = selectedStudents.Count == 1 ? NormalizeStudentStatus(_selectedEditStudents[0].Status) : string.Empty;
        IsTransferredOutSelected = string.Equals(firstStatus, "TRANSFERRED OUT", StringComparison.OrdinalIgnoreCase);
        IsDroppedOutSelected = string.Equals(firstStatus, "DROPPED OUT", StringComparison.OrdinalIgnoreCase);
        // The popup opens with edit mode off.
        IsEditModeActive = false;

        IsEditStudentPopupOpen = true;
        // CanEditSelectedStudentName is raised explicitly after the selection lists change.
        OnPropertyChanged(nameof(CanEditSelectedStudentName));
    }

    private void ClearEditSelection()
    {
        SelectedEditStudentNames.Clear();
        _selectedEditStudents.Clear();
        // Deselection here covers AdvisoryStudentRows, while OpenEditStudentPopupFromSelection
        // reads the active quarter view's rows.
        foreach (var studentRow in AdvisoryStudentRows)
        {
            studentRow.IsSelected = false;
        }

        EditStudentName = string.Empty;
        SelectedEditStudentGender = StudentGenderOptions[0];
        SelectedEditGradeCriterion = string.Empty;
        EditGradeValue = string.Empty;
        IsTransferredOutSelected = false;
        IsDroppedOutSelected = false;
        OnPropertyChanged(nameof(CanEditSelectedStudentName));
    }

    private string GetRequestedStudentStatus()
    {
        // When both flags are set, transferred out wins. Neither flag gives an empty status.
        if (IsTransferredOutSelected)
        {
            return "TRANSFERRED OUT";
        }

        if (IsDroppedOutSelected)
        {
            return "DROPPED OUT";
        }

        return string.Empty;
    }

    private static string NormalizeStudentStatus(string? status)
    {
        return string.IsNullOrWhiteSpace(status) ? string.Empty : status.Trim();
    }

    private string GetStatusQuarterForSave()
    {
        // Uses the active view's quarter, but falls back to "Q1" when there is no active view or
        // the final view is active.
        return ActiveQuarterView is { IsFinalQuarter: false }
            ? ActiveQuarterView.Quarter
            : "Q1";
    }

    private static string DisplayOrPlaceholder(string? value)
    {
        // Blank values show as "____"; others are trimmed.
        return string.IsNullOrWhiteSpace(value) ? "____" : value.Trim();
    }

    private void PruneTaggingSelectionsForActiveStudents()
    {
        // An early return skips building the name set when there is nothing to prune.
        if (_taggingSelectionsByStudentName.Count == 0)
        {
            return;
        }

        // Current names are trimmed and compared ignoring case, so a selection keyed "ana"
        // survives for a student named "Ana ".
        var activeStudentNames = Students
            .Where(student => !string.IsNullOrWhiteSpace(student.Name))
            .Select(student => student.Name.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var changed = false;
        foreach (var studentName in _taggingSelectionsByStudentName.Keys.ToList())
        {
            if (activeStudentNames.Contains(studentName))
            {
                continue;
            }

            // The keys were copied with ToList, so removing entries inside the loop is allowed.
            _taggingSelectionsByStudentName.Remove(studentName);
            changed = true;
        }

        // The version is bumped only when at least one selection was removed.
        if (changed)
        {
            TaggingSnapshotVersion++;
        }
    }

    private void ShowInvalidClassSetupMessage()
    {
        // The message depends on the mode, since class-record setups and the default setup require
        // different fields.
        AppMessageBox.Show(
            IsClassRecordMode
                ? "Please enter at least one complete class with subject, grade level, and section before saving the setup."
                : "Please enter the grade, section, and at least 3 subject names before saving the setup.",
            "Incomplete Class Setup",
            MessageBoxImage.Warning);
    }

    private static void ShowDuplicateSubjectMessage(IEnumerable<string> duplicateSubjects)
    {
        // Names are joined with commas after a blank line in the warning text.
        var subjects = string.Join(", ", duplicateSubjects);
        AppMessageBox.Show(
            $"Please remove the duplicate subject names before saving the setup.\n\nDuplicate subjects: {subjects}",
            "Duplicate Subjects",
            MessageBoxImage.Warning);
    }

    /// <summary>
    /// Stepping the hue by the golden angle keeps consecutive badges far apart: index 0 gives 0°, 1
    /// gives 137.508°, 2 gives 275.016°, 3 gives 52.524°. Saturation and value are fixed, and the
    /// result is "#RRGGBB" in uppercase hex. Index 0 yields "#D14F4F".
    /// </summary>
    private static string GetDistinctTaggingBadgeColorHex(int index)
    {
        const double goldenAngle = 137.508;
        var hue = (index * goldenAngle) % 360d;
        const double saturation = 0.62d;
        const double value = 0.82d;

        var rgb = HsvToRgb(hue, saturation, value);
        return $"#{rgb.R:X2}{rgb.G:X2}{rgb.B:X2}";
    }

    /// <summary>
    /// Hue is expected in [0, 360) and saturation and value in [0, 1], which keeps each channel
    /// within 0–255. Math.Round uses its default round-half-to-even.
    /// </summary>
    private static Color HsvToRgb(double hue, double saturation, double value)
    {
        var chroma = value * saturation;
        // Secondary is the middle component, taken from the hue's place within its 60° sector. For
        // hue 137.508 with chroma 0.5084 it is about 0.1484. Match is the amount added to all
        // three channels.
        var secondary = chroma * (1d - Math.Abs((hue / 60d) % 2d - 1d));
        var match = value - chroma;

        double red;
        double green;
        double blue;

        if (hue < 60d)
        {
            red = chroma;
            green = secondary;
            blue = 0d;
        }
        else if (hue < 120d)
        {
            red = secondary;
            green = chroma;
            blue = 0d;
        }
        else if (hue < 180d)
        {
            red = 0d;
            green = chroma;
            blue = secondary;
        }
        else if (hue < 240d)
        {
            red = 0d;
            green = secondary;
            blue = chroma;
        }
        else if (hue < 300d)
        {
            red = secondary;
            green = 0d;
            blue = chroma;
        }
        else
        {
            red = chroma;
            green = 0d;
            blue = secondary;
        }

        var r = (byte)Math.Round((red + match) * 255d);
        var g = (byte)Math.Round((green + match) * 255d);
        var b = (byte)Math.Round((blue + match) * 255d);

        return Color.FromRgb(r, g, b);
    }
}
