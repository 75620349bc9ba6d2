/*
 * Supports the main window's setup and student-editing screens. It rebuilds option lists (sort
 * criteria, deletable subjects and edit-grade criteria) from the twenty subject slots. It moves
 * remarks grade ranges between eight text editor rows and the stored quarter and final rule lists,
 * which ApplyRemarksConfigurationToQuarterViews hands to the five views. It clears grades and
 * highlight keys from students by quarter or by subject, and copies ticked students into
 * _selectedEditStudents before the edit popup opens. Smaller helpers return status strings,
 * placeholder text and generated badge colors.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Application.Collections;
using CyreDor.Application.Providers;
using CyreDor.Application.Services;
using CyreDor.Core;
using CyreDor.Core.Models;
using Microsoft.Win32;

namespace CyreDor.Application.ViewModels;

/// <summary>
/// Handles the main teacher-facing window, including quarter tabs and grade encoding.
/// </summary>
public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Picks the accent color from SelectedQuarterIndex, where 0 to 3 are the quarters and 4 is the
    /// general average; any other index, such as -1, gets the fallback color.
    /// </summary>
    private string GetQuarterSecondaryColor() =>
        SelectedQuarterIndex switch
        {
            0 => "#174E56", // Quarter 1: teal
            1 => "#1F5471", // Quarter 2: slate blue
            2 => "#5238B2", // Quarter 3: violet
            3 => "#A85912", // Quarter 4: amber
            4 => "#236746", // General Average: forest green
            _ => "#1B444B"
        };

    /// <summary>
    /// Parses a hex string such as "#174E56" with WPF's BrushConverter and casts the result to
    /// SolidColorBrush, so only plain color strings fit here.
    /// </summary>
    private static Brush CreateBrush(string hexColor)
    {
        var converter = new BrushConverter();
        return (SolidColorBrush)converter.ConvertFromString(hexColor)!;
    }

    /// <summary>
    /// Builds the sort list from the subjects followed by a fixed "Final Grade" entry. Distinct
    /// keeps the first occurrence, so if a subject is named "final grade" its spelling stays and
    /// the fixed entry is dropped.
    /// </summary>
    private void UpdateSortCriteriaOptions()
    {
        var options = new List<string>();
        options.AddRange(GetConfiguredSubjectNames());
        options.Add("Final Grade");

        SortCriteriaOptions.Clear();
        foreach (var option in options.Distinct(StringComparer.CurrentCultureIgnoreCase))
        {
            SortCriteriaOptions.Add(option);
        }

        // Contains uses the collection's ordinary case-sensitive equality. The option list always
        // has at least one entry because "Final Grade" is always added, so the first option is
        // used whenever the old criterion is gone.
        if (!SortCriteriaOptions.Contains(SelectedSortCriterion))
        {
            SelectedSortCriterion = SortCriteriaOptions.FirstOrDefault() ?? "Final Grade";
        }

        // Assumes SortOrderOptions holds at least one entry.
        if (!SortOrderOptions.Contains(SelectedSortOrder))
        {
            SelectedSortOrder = SortOrderOptions[0];
        }
    }

    /// <summary>
    /// Captures the current pick before the list is cleared so it can be matched afterwards. A pick
    /// that still exists under any casing is kept but takes the list's spelling; otherwise the
    /// first subject is selected, or empty text when no subject is configured.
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

        SelectedSubjectToDelete = options.Contains(existingSelection, StringComparer.CurrentCultureIgnoreCase)
            ? options.First(subject => string.Equals(subject, existingSelection, StringComparison.CurrentCultureIgnoreCase))
            : options.FirstOrDefault() ?? string.Empty;
    }

    private void RefreshSortPreview()
    {
        // Clearing first means that with no active view or no criterion, the preview ends up empty
        // rather than showing stale rows.
        SortPreviewRows.Clear();

        if (ActiveQuarterView is null || string.IsNullOrWhiteSpace(SelectedSortCriterion))
        {
            return;
        }

        // Any order text other than "Descending", ignoring case, sorts ascending.
        var descending = string.Equals(SelectedSortOrder, "Descending", StringComparison.OrdinalIgnoreCase);
        foreach (var previewRow in ActiveQuarterView.GetSortPreview(SelectedSortCriterion, descending))
        {
            SortPreviewRows.Add(previewRow);
        }
    }

    private void ApplyRemarksConfigurationToQuarterViews()
    {
        // The four quarter views share the quarter rule list, and only the final view gets the
        // final rule list.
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

    private void LoadRemarksEditorFields()
    {
        // IsEditingFinalRemarks decides which stored list is edited; rules are shown lowest range
        // first.
        var sourceRules = (IsEditingFinalRemarks ? _finalRemarksRules : _quarterRemarksRules)
            .OrderBy(rule => rule.MinGrade)
            .ToList();

        // Shows between two and eight rows: with one stored rule the count is 2 and row 2 is
        // blank, and with ten rules only the eight lowest reach the editor.
        VisibleRemarksRuleCount = Math.Max(2, Math.Min(8, sourceRules.Count));
        // ElementAtOrDefault returns null past the end, which blanks the remaining rows.
        ApplyRemarksRuleToEditor(1, sourceRules.ElementAtOrDefault(0));
        ApplyRemarksRuleToEditor(2, sourceRules.ElementAtOrDefault(1));
        ApplyRemarksRuleToEditor(3, sourceRules.ElementAtOrDefault(2));
        ApplyRemarksRuleToEditor(4, sourceRules.ElementAtOrDefault(3));
        ApplyRemarksRuleToEditor(5, sourceRules.ElementAtOrDefault(4));
        ApplyRemarksRuleToEditor(6, sourceRules.ElementAtOrDefault(5));
        ApplyRemarksRuleToEditor(7, sourceRules.ElementAtOrDefault(6));
        ApplyRemarksRuleToEditor(8, sourceRules.ElementAtOrDefault(7));
    }

    /// <summary>
    /// Returns the visible rows as rules sorted by MinGrade, or null after a warning at the first
    /// bad row. Rows past VisibleRemarksRuleCount are ignored even if filled in. Each row is
    /// checked on its own, not against the other rows' ranges.
    /// </summary>
    private List<RemarksRangeDefinition>? BuildRemarksRulesFromEditor()
    {
        var rules = new List<RemarksRangeDefinition>();

        for (var index = 1; index <= VisibleRemarksRuleCount; index++)
        {
            var (labelRaw, minRaw, maxRaw) = GetRemarksRuleEditorValues(index);
            var label = labelRaw.Trim();

            // A fully blank row is caught before the label check, so the user is asked to complete
            // or remove it rather than told only that the label is missing.
            if (string.IsNullOrWhiteSpace(label) && string.IsNullOrWhiteSpace(minRaw) && string.IsNullOrWhiteSpace(maxRaw))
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

            // The check short-circuits: when the minimum fails, the maximum is not parsed. Values
            // such as "80.5" or "101" fail either way.
            if (!TryParseRemarksGrade(minRaw, out var min) || !TryParseRemarksGrade(maxRaw, out var max))
            {
                AppMessageBox.Show(
                    "Please enter whole-number grade ranges from 0 to 100.",
                    "Invalid Grade Range",
                    MessageBoxImage.Warning);
                return null;
            }

            // Equal bounds pass, so a single-grade range such as 90 to 90 is allowed.
            if (min > max)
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
                MinGrade = min,
                MaxGrade = max
            });
        }

        return rules
            .OrderBy(rule => rule.MinGrade)
            .ToList();
    }

    /// <summary>
    /// Treats null as empty text and accepts only whole numbers from 0 to 100 after trimming. An
    /// out-of-range number such as 120 returns false but leaves 120 in grade, while unparsable text
    /// sets grade to 0.
    /// </summary>
    private static bool TryParseRemarksGrade(string? text, out int grade)
    {
        if (!int.TryParse((text ?? string.Empty).Trim(), out grade))
        {
            grade = 0;
            return false;
        }

        return grade is >= 0 and <= 100;
    }

    /// <summary>
    /// Restores both stored lists to the two-range defaults, blanks all eight editor rows and shows
    /// two rows. It only changes this view model's lists and fields.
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
    /// Raising WithAwardsRulesVersion lets anything watching that counter detect that the rules
    /// were replaced and the editor copy was emptied.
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
    /// Writes one rule into editor row 1 to 8 as text. An index outside that range matches no case
    /// and changes nothing.
    /// </summary>
    private void ApplyRemarksRuleToEditor(int index, RemarksRangeDefinition? rule)
    {
        var label = rule?.Label ?? string.Empty;
        // The null-conditional applies to the whole chain, so a null rule yields empty text rather
        // than "0".
        var min = rule?.MinGrade.ToString() ?? string.Empty;
        var max = rule?.MaxGrade.ToString() ?? string.Empty;

        switch (index)
        {
            case 1:
                RemarksRule1Label = label;
                RemarksRule1MinGrade = min;
                RemarksRule1MaxGrade = max;
                break;
            case 2:
                RemarksRule2Label = label;
                RemarksRule2MinGrade = min;
                RemarksRule2MaxGrade = max;
                break;
            case 3:
                RemarksRule3Label = label;
                RemarksRule3MinGrade = min;
                RemarksRule3MaxGrade = max;
                break;
            case 4:
                RemarksRule4Label = label;
                RemarksRule4MinGrade = min;
                RemarksRule4MaxGrade = max;
                break;
            case 5:
                RemarksRule5Label = label;
                RemarksRule5MinGrade = min;
                RemarksRule5MaxGrade = max;
                break;
            case 6:
                RemarksRule6Label = label;
                RemarksRule6MinGrade = min;
                RemarksRule6MaxGrade = max;
                break;
            case 7:
                RemarksRule7Label = label;
                RemarksRule7MinGrade = min;
                RemarksRule7MaxGrade = max;
                break;
            case 8:
                RemarksRule8Label = label;
                RemarksRule8MinGrade = min;
                RemarksRule8MaxGrade = max;
                break;
        }
    }

    /// <summary>
    /// The reading counterpart of ApplyRemarksRuleToEditor. It turns null fields into empty
    /// strings, and any index outside 1 to 8 yields three empty strings, which
    /// BuildRemarksRulesFromEditor treats as a blank row.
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
    /// The default quarter ranges 0–74 and 75–100 meet without a gap, so every whole grade from 0
    /// to 100 gets a label.
    /// </summary>
    private static List<RemarksRangeDefinition> CreateDefaultQuarterRemarksRules() =>
    [
        new RemarksRangeDefinition { Label = "FAILED", MinGrade = 0, MaxGrade = 74 },
        new RemarksRangeDefinition { Label = "PASSED", MinGrade = 75, MaxGrade = 100 }
    ];

    /// <summary>
    /// Uses the same 74/75 split as the quarter defaults, with the final-average labels.
    /// </summary>
    private static List<RemarksRangeDefinition> CreateDefaultFinalRemarksRules() =>
    [
        new RemarksRangeDefinition { Label = "RETAINED", MinGrade = 0, MaxGrade = 74 },
        new RemarksRangeDefinition { Label = "PROMOTED", MinGrade = 75, MaxGrade = 100 }
    ];

    /// <summary>
    /// Returns the non-blank slot names in slot order after NormalizeSubjectName. Duplicates are
    /// kept, so the sort and delete lists apply Distinct themselves. The query is lazy, so the
    /// slots are read when it is enumerated, not when this method is called.
    /// </summary>
    private IEnumerable<string> GetConfiguredSubjectNames()
    {
        return new[]
        {
            Subject1Name,
            Subject2Name,
            Subject3Name,
            Subject4Name,
            Subject5Name,
            Subject6Name,
            Subject7Name,
            Subject8Name,
            Subject9Name,
            Subject10Name,
            Subject11Name,
            Subject12Name,
            Subject13Name,
            Subject14Name,
            Subject15Name,
            Subject16Name,
            Subject17Name,
            Subject18Name,
            Subject19Name,
            Subject20Name
        }
        .Select(NormalizeSubjectName)
        .Where(subject => !string.IsNullOrWhiteSpace(subject));
    }

    private void ResetSubjectNames()
    {
        // Blanks every slot from 0 up to MaximumSubjectCount through SetSubjectName.
        for (var index = 0; index < MaximumSubjectCount; index++)
        {
            SetSubjectName(index, string.Empty);
        }
    }

    /// <summary>
    /// Empties the integrated-subject form and switches inclusion in the final grade back on.
    /// </summary>
    private void ResetIntegratedSubjectInputs()
    {
        IntegratedMainSubjectName = string.Empty;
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

    /// <summary>
    /// Asks each of the five views to drop its uploaded-subject state.
    /// </summary>
    private void ResetUploadedSubjectStates()
    {
        Q1View.ResetUploadedSubjectState();
        Q2View.ResetUploadedSubjectState();
        Q3View.ResetUploadedSubjectState();
        Q4View.ResetUploadedSubjectState();
        FinalView.ResetUploadedSubjectState();
    }

    /// <summary>
    /// Hides the factory-reset confirmation and clears any typed confirmation text.
    /// </summary>
    private void ResetFactoryResetPrompt()
    {
        FactoryResetConfirmationText = string.Empty;
        IsFactoryResetConfirmationVisible = false;
    }

    /// <summary>
    /// Empties one quarter's grade list and removes each highlight key that starts with the quarter
    /// and an underscore, ignoring case; for example "Q2" removes "Q2_S3". An unknown quarter name
    /// clears no grades but still removes keys with its prefix.
    /// </summary>
    private static void ClearQuarterData(Student student, string quarter)
    {
        switch (quarter)
        {
            case "Q1":
                student.Q1.Clear();
                break;
            case "Q2":
                student.Q2.Clear();
                break;
            case "Q3":
                student.Q3.Clear();
                break;
            case "Q4":
                student.Q4.Clear();
                break;
        }

        var prefix = $"{quarter}_";
        // The keys are copied with ToList because removing dictionary entries while enumerating
        // its keys would throw.
        foreach (var key in student.HighlightedCells.Keys.Where(key => key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList())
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
    /// Clears the named quarter and every later one. For example, "Q3" maps to 3, so Q3 and Q4 are
    /// cleared and Q1 and Q2 stay; an unknown name maps to 1 and clears all four.
    /// </summary>
    private static void ClearQuarterDataFrom(Student student, string startingQuarter)
    {
        var startIndex = startingQuarter switch
        {
            "Q1" => 1,
            "Q2" => 2,
            "Q3" => 3,
            "Q4" => 4,
            _ => 1
        };

        if (startIndex <= 1)
        {
            ClearAllQuarterData(student);
            return;
        }

        if (startIndex <= 2)
        {
            ClearQuarterData(student, "Q2");
            ClearQuarterData(student, "Q3");
            ClearQuarterData(student, "Q4");
            return;
        }

        if (startIndex <= 3)
        {
            ClearQuarterData(student, "Q3");
            ClearQuarterData(student, "Q4");
            return;
        }

        ClearQuarterData(student, "Q4");
    }

    /// <summary>
    /// Nulls one subject's grade in all four quarters and removes its highlight keys.
    /// </summary>
    private static void ClearSubjectData(Student student, int subjectIndex)
    {
        ClearQuarterSubjectValue(student.Q1, "Q1", student, subjectIndex);
        ClearQuarterSubjectValue(student.Q2, "Q2", student, subjectIndex);
        ClearQuarterSubjectValue(student.Q3, "Q3", student, subjectIndex);
        ClearQuarterSubjectValue(student.Q4, "Q4", student, subjectIndex);
    }

    /// <summary>
    /// subjectIndex is zero-based. An index outside the grade list leaves the grades alone but
    /// still removes the keys.
    /// </summary>
    private static void ClearQuarterSubjectValue(
        ObservableCollection<double?> grades,
        string quarterPrefix,
        Student student,
        int subjectIndex)
    {
        if (subjectIndex >= 0 && subjectIndex < grades.Count)
        {
            grades[subjectIndex] = null;
        }

        // Removes two key spellings, a one-based "S" form and a plain zero-based form, so index 2
        // in Q1 removes "Q1_S3" and "Q1_2".
        student.HighlightedCells.Remove($"{quarterPrefix}_S{subjectIndex + 1}");
        student.HighlightedCells.Remove($"{quarterPrefix}_{subjectIndex}");
    }

    /// <summary>
    /// Opens the edit popup for rows ticked in the active view, skipping section headers and rows
    /// without a source student. Name, gender and status are prefilled only when exactly one row is
    /// picked. With several rows, the name is blank, gender is Male and no status is ticked.
    /// </summary>
    private void OpenEditStudentPopupFromSelection()
    {
        if (ActiveQuarterView is null)
        {
            return;
        }

        var selectedRows = ActiveQuarterView.DisplayedStudents
            .Where(row => !row.IsSectionHeader && row.IsSelected && row.SourceStudent is not null)
            .ToList();

        if (selectedRows.Count == 0)
        {
            AppMessageBox.Show(
                "Please select at least one student before clicking Done.",
                "No Student Selected",
                MessageBoxImage.Warning);
            return;
        }

        // The criteria are rebuilt on each open so they follow the current subject slots.
        EditGradeCriteriaOptions.Clear();
        foreach (var option in GetConfiguredSubjectNames())
        {
            EditGradeCriteriaOptions.Add(option);
        }

        SelectedEditStudentNames.Clear();
        _selectedEditStudents.Clear();
        // Each row is unticked as its student is copied, so the view's selection is cleared once
        // the popup opens.
        foreach (var row in selectedRows)
        {
            SelectedEditStudentNames.Add(row.Name);
            _selectedEditStudents.Add(row.SourceStudent!);
            row.IsSelected = false;
        }

        EditStudentName = selectedRows.Count == 1 ? selectedRows[0].Name : string.Empty;
        SelectedEditStudentGender = selectedRows.Count == 1 && (selectedRows[0].SourceStudent?.IsFemale ?? false)
            ? "Female"
            : "Male";
        SelectedEditGradeCriterion = EditGradeCriteriaOptions.FirstOrDefault() ?? string.Empty;
        EditGradeValue = string.Empty;
        // The status is trimmed, then compared ignoring case, so " dropped out" still ticks the
        // dropped-out box.
        var currentStatus = selectedRows.Count == 1
            ? NormalizeStudentStatus(_selectedEditStudents[0].Status)
            : string.Empty;
        IsTransferredOutSelected = string.Equals(currentStatus, "TRANSFERRED OUT", StringComparison.OrdinalIgnoreCase);
        IsDroppedOutSelected = string.Equals(currentStatus, "DROPPED OUT", StringComparison.OrdinalIgnoreCase);
        IsEditModeActive = false;
        IsEditStudentPopupOpen = true;
        // Raised explicitly so bindings re-read this property after the selection changed.
        OnPropertyChanged(nameof(CanEditSelectedStudentName));
    }

    /// <summary>
    /// Undoes the popup's selection state and unticks every advisory row. Gender resets to the
    /// first option, so StudentGenderOptions must not be empty.
    /// </summary>
    private void ClearEditSelection()
    {
        SelectedEditStudentNames.Clear();
        _selectedEditStudents.Clear();
        foreach (var row in AdvisoryStudentRows)
        {
            row.IsSelected = false;
        }
        EditStudentName = string.Empty;
        SelectedEditStudentGender = StudentGenderOptions[0];
        SelectedEditGradeCriterion = string.Empty;
        EditGradeValue = string.Empty;
        IsTransferredOutSelected = false;
        IsDroppedOutSelected = false;
        OnPropertyChanged(nameof(CanEditSelectedStudentName));
    }

    /// <summary>
    /// Transferred out wins if both flags are set; empty text means no special status.
    /// </summary>
    private string GetRequestedStudentStatus()
    {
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

    /// <summary>
    /// With the final view active, or no active view, statuses are saved under "Q1".
    /// </summary>
    private string GetStatusQuarterForSave()
    {
        return ActiveQuarterView is { IsFinalQuarter: false } activeQuarter
            ? activeQuarter.Quarter
            : "Q1";
    }

    /// <summary>
    /// Returns trimmed text, so " 7-A " gives "7-A", or four underscores for null or blank input.
    /// </summary>
    private static string DisplayOrPlaceholder(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? "____" : value.Trim();
    }

    /// <summary>
    /// Drops tagging selections whose key matches no current student, comparing trimmed names and
    /// ignoring case.
    /// </summary>
    private void PruneTaggingSelectionsForActiveStudents()
    {
        if (_taggingSelectionsByStudentName.Count == 0)
        {
            return;
        }

        var activeNames = Students
            .Where(student => !string.IsNullOrWhiteSpace(student.Name))
            .Select(student => student.Name.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var removedAnything = false;
        // Keys are copied first because entries are removed inside the loop.
        foreach (var key in _taggingSelectionsByStudentName.Keys.ToList())
        {
            if (!activeNames.Contains(key))
            {
                _taggingSelectionsByStudentName.Remove(key);
                removedAnything = true;
            }
        }

        // The version rises only when an entry was removed, so observers see no change when
        // nothing changed.
        if (removedAnything)
        {
            TaggingSnapshotVersion++;
        }
    }

    /// <summary>
    /// The wording follows IsClassRecordMode and names the fields each kind of setup requires.
    /// </summary>
    private void ShowInvalidClassSetupMessage()
    {
        var message = IsClassRecordMode
            ? "Please enter at least one complete class with subject, grade level, and section before saving the setup."
            : "Please enter the grade, section, and at least 3 subject names before saving the setup.";

        AppMessageBox.Show(
            message,
            "Incomplete Class Setup",
            MessageBoxImage.Warning);
    }

    /// <summary>
    /// Joins the duplicates with commas after a blank line, for example "Math, Science".
    /// </summary>
    private static void ShowDuplicateSubjectMessage(IEnumerable<string> duplicateSubjects)
    {
        var duplicateLabel = string.Join(", ", duplicateSubjects);
        AppMessageBox.Show(
            $"Please remove the duplicate subject names before saving the setup.\n\nDuplicate subjects: {duplicateLabel}",
            "Duplicate Subjects",
            MessageBoxImage.Warning);
    }

    /// <summary>
    /// Turns an index into a badge color by rotating the hue and fixing saturation and value. Index
    /// 1 gives hue 137.508, index 2 gives 275.016, and index 3 gives 412.524 mod 360 = 52.524.
    /// </summary>
    private static string GetDistinctTaggingBadgeColorHex(int index)
    {
        // Spacing the hues by ~137.5 degrees (the golden angle) keeps neighboring
        // indexes far apart on the color wheel.
        const double goldenAngleDegrees = 137.508;
        // For non-negative indexes the remainder keeps the hue in 0 up to 360. A negative index
        // yields a negative hue, which falls into the first branch of HsvToRgb.
        var hue = (index * goldenAngleDegrees) % 360d;

        var color = HsvToRgb(hue, saturation: 0.62, value: 0.82);
        return $"#{color.R:X2}{color.G:X2}{color.B:X2}";
    }

    /// <summary>
    /// Converts HSV to RGB: chroma is value times saturation, the hue picks one of six 60-degree
    /// sectors, and match adds the same amount to every channel. With 0.62 and 0.82, chroma is
    /// 0.5084 and match is 0.3116, so each channel lies between 0.3116 and 0.82, giving bytes 79 to
    /// 209.
    /// </summary>
    private static System.Windows.Media.Color HsvToRgb(double hue, double saturation, double value)
    {
        var chroma = value * saturation;
        var hueSegment = hue / 60d;
        var intermediate = chroma * (1 - Math.Abs(hueSegment % 2 - 1));
        var match = value - chroma;

        double r1, g1, b1;
        if (hue < 60) { r1 = chroma; g1 = intermediate; b1 = 0; }
        else if (hue < 120) { r1 = intermediate; g1 = chroma; b1 = 0; }
        else if (hue < 180) { r1 = 0; g1 = chroma; b1 = intermediate; }
        else if (hue < 240) { r1 = 0; g1 = intermediate; b1 = chroma; }
        else if (hue < 300) { r1 = intermediate; g1 = 0; b1 = chroma; }
        else { r1 = chroma; g1 = 0; b1 = intermediate; }

        // Channels are rounded before the byte cast, so 209.1 becomes 209 and 79.46 becomes 79.
        // Values of at most 1 keep every result within 0 to 255.
        return System.Windows.Media.Color.FromRgb(
            (byte)Math.Round((r1 + match) * 255),
            (byte)Math.Round((g1 + match) * 255),
            (byte)Math.Round((b1 + match) * 255));
    }

}
