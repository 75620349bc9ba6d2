/*
 * Keeps the tagging statuses, the per-student tag selections and the display state behind the
 * class ranking and class record screens. UpdateTaggingStatusDefinitions rebuilds the list of
 * allowed statuses and removes stored student selections that no longer match it.
 * UpdateStudentTaggingSelection keeps only keys present in that list, so definitions must be set
 * before selections are recorded. Both methods increment TaggingSnapshotVersion when the shared
 * state changes. Most other members are computed properties: the class record settings read and
 * write the entry returned by SelectedClassRecordEntry, and the labels follow the quarter or
 * trimester choice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CyreDor.Application.Collections;
using CyreDor.Application.Commands;
using CyreDor.Application.Models;
using CyreDor.Application.Services;
using CyreDor.Application.Views.Dialogs;
using CyreDor.Core.Models;
using ClosedXML.Excel;
using IOPath = System.IO.Path;

namespace CyreDor.Application.ViewModels;

public partial class MainViewModel : ObservableObject
{
    public event EventHandler? AdvisoryStudentRosterChanged;
    public event EventHandler? ClassRecordStudentRosterChanged;
    public event EventHandler? ClassRecordHeaderRowsChanged;
    public Func<ClassRecordExportProfileContext>? ClassRecordExportProfileContextProvider { get; set; }
    public bool HasEditClassRecordComponentTargets => EditClassRecordComponentTargets.Count > 0;

    /// <summary>
    /// Returns the backing list itself rather than a copy, so a caller that keeps this reference
    /// sees it cleared and refilled by later UpdateTaggingStatusDefinitions calls.
    /// </summary>
    public IReadOnlyList<TaggingStatusDefinitionInfo> TaggingStatusDefinitions => _taggingStatusDefinitions;

    /// <summary>
    /// Rebuilds the definitions from scratch: CheckA, CheckB and CheckC come first in that fixed
    /// order, each with a fixed colour, then the extra definitions in input order. For example,
    /// includeCheckA true, includeCheckB false, includeCheckC true and one extra ("X", "") give
    /// CheckA, CheckC and X with header "Status".
    /// </summary>
    public void UpdateTaggingStatusDefinitions(
        bool includeCheckA,
        string? checkAHeader,
        bool includeCheckB,
        string? checkBHeader,
        bool includeCheckC,
        string? checkCHeader,
        IEnumerable<(string Key, string Header)> additionalDefinitions)
    {
        // Clearing first makes a repeated call replace the definitions instead of appending
        // duplicates.
        _taggingStatusDefinitions.Clear();

        if (includeCheckA)
        {
            _taggingStatusDefinitions.Add(new TaggingStatusDefinitionInfo(
                "CheckA",
                string.IsNullOrWhiteSpace(checkAHeader) ? "4Ps Beneficiary" : checkAHeader.Trim(),
                "#1E6D78"));
        }

        if (includeCheckB)
        {
            _taggingStatusDefinitions.Add(new TaggingStatusDefinitionInfo(
                "CheckB",
                string.IsNullOrWhiteSpace(checkBHeader) ? "PWD" : checkBHeader.Trim(),
                "#7A4EAB"));
        }

        if (includeCheckC)
        {
            _taggingStatusDefinitions.Add(new TaggingStatusDefinitionInfo(
                "CheckC",
                string.IsNullOrWhiteSpace(checkCHeader) ? "ARAL" : checkCHeader.Trim(),
                "#CE7A22"));
        }

        // The counter moves only when an extra definition is accepted, so skipped blank keys use
        // no colour: with keys "", "X", "Y", X gets swatch 0 and Y gets swatch 1.
        var swatchIndex = 0;
        // additionalDefinitions must not be null, because foreach over null throws. Repeated keys,
        // including built-in names such as "CheckA", are not filtered and produce extra entries.
        foreach (var (rawKey, rawHeader) in additionalDefinitions)
        {
            var key = (rawKey ?? string.Empty).Trim();
            var header = (rawHeader ?? string.Empty).Trim();
            // Keys are trimmed before this test, so a key made only of spaces is dropped, while a
            // padded key such as " X " is stored as "X".
            if (string.IsNullOrWhiteSpace(key))
            {
                continue;
            }

            _taggingStatusDefinitions.Add(new TaggingStatusDefinitionInfo(
                key,
                string.IsNullOrWhiteSpace(header) ? "Status" : header,
                GetDistinctTaggingBadgeColorHex(swatchIndex++)));
        }

        // Matching ignores case, so a stored selection "checka" survives while CheckA is defined.
        var validKeys = _taggingStatusDefinitions
            .Select(definition => definition.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Emptied names are collected and removed after the loop, because removing dictionary
        // entries while enumerating it throws InvalidOperationException.
        var emptyNames = new List<string>();
        foreach (var kvp in _taggingSelectionsByStudentName)
        {
            // Pruning the HashSet in place is allowed here because only the set changes, not the
            // dictionary being enumerated.
            kvp.Value.RemoveWhere(key => !validKeys.Contains(key));
            if (kvp.Value.Count == 0)
            {
                emptyNames.Add(kvp.Key);
            }
        }

        foreach (var name in emptyNames)
        {
            _taggingSelectionsByStudentName.Remove(name);
        }

        // The version is incremented on every call, even when the definitions come out unchanged.
        TaggingSnapshotVersion++;
        // The property is computed, so its change is raised explicitly here for bindings to read
        // the new list.
        OnPropertyChanged(nameof(TaggingStatusDefinitions));
    }

    /// <summary>
    /// Replaces a student's whole tag set with the flags given here, keeping only keys of current
    /// definitions. TaggingSnapshotVersion changes only when the stored set actually changes.
    /// </summary>
    public void UpdateStudentTaggingSelection(
        string? studentName,
        bool isCheckedA,
        bool isCheckedB,
        bool isCheckedC,
        IDictionary<string, bool>? additionalSelections)
    {
        // Names are trimmed before lookup, so " Ana " and "Ana" refer to the same entry; a blank
        // or null name is ignored.
        var normalizedName = (studentName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalizedName))
        {
            return;
        }

        // The new set ignores case, matching how UpdateTaggingStatusDefinitions compares keys when
        // it prunes.
        var latestSelection = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var validKeys = _taggingStatusDefinitions
            .Select(definition => definition.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // A checked built-in flag is dropped when that check is not currently defined, so it
        // cannot be stored before its definition exists.
        if (isCheckedA && validKeys.Contains("CheckA"))
        {
            latestSelection.Add("CheckA");
        }

        if (isCheckedB && validKeys.Contains("CheckB"))
        {
            latestSelection.Add("CheckB");
        }

        if (isCheckedC && validKeys.Contains("CheckC"))
        {
            latestSelection.Add("CheckC");
        }

        if (additionalSelections is not null)
        {
            foreach (var selection in additionalSelections)
            {
                // Entries with a false value are skipped. Since the result replaces the old set,
                // leaving a key out has the same effect as unchecking it.
                if (!selection.Value)
                {
                    continue;
                }

                var key = (selection.Key ?? string.Empty).Trim();
                if (!string.IsNullOrWhiteSpace(key) && validKeys.Contains(key))
                {
                    latestSelection.Add(key);
                }
            }
        }

        // SetEquals uses the existing set's comparer, so a change in letter case alone is not
        // treated as a change.
        if (_taggingSelectionsByStudentName.TryGetValue(normalizedName, out var existingSelection))
        {
            if (existingSelection.SetEquals(latestSelection))
            {
                return;
            }

            // An empty result removes the student's entry rather than storing an empty set. This
            // matches UpdateTaggingStatusDefinitions, which also drops names whose sets become
            // empty.
            if (latestSelection.Count == 0)
            {
                _taggingSelectionsByStudentName.Remove(normalizedName);
            }
            else
            {
                // A new set instance replaces the old one, so a set obtained earlier is not
                // modified by this update.
                _taggingSelectionsByStudentName[normalizedName] = latestSelection;
            }

            TaggingSnapshotVersion++;
            return;
        }

        // An unknown student with nothing selected creates no entry and leaves the version
        // unchanged.
        if (latestSelection.Count == 0)
        {
            return;
        }

        _taggingSelectionsByStudentName[normalizedName] = latestSelection;
        TaggingSnapshotVersion++;
    }

    /// <summary>
    /// Returns the student's active definitions in definition order, not in the order they were
    /// selected. A blank name, an unknown name or an empty set gives an empty array.
    /// </summary>
    public IReadOnlyList<TaggingStatusDefinitionInfo> GetTaggingStatusesForStudent(string? studentName)
    {
        var normalizedName = (studentName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalizedName))
        {
            return Array.Empty<TaggingStatusDefinitionInfo>();
        }

        if (!_taggingSelectionsByStudentName.TryGetValue(normalizedName, out var activeKeys) || activeKeys.Count == 0)
        {
            return Array.Empty<TaggingStatusDefinitionInfo>();
        }

        // Key matching uses the stored set's comparer, which ignores case for sets created by
        // UpdateStudentTaggingSelection.
        return _taggingStatusDefinitions
            .Where(definition => activeKeys.Contains(definition.Key))
            .ToList();
    }

    /// <summary>
    /// The period word comes from AcademicPeriodName, so this label reads "Term" under the
    /// trimester system and "Quarter" otherwise.
    /// </summary>
    public string ClassInfoLabel => $"Grade: {DisplayOrPlaceholder(GradeLevel)}   Section: {DisplayOrPlaceholder(SectionName)}   {AcademicPeriodName}: {ActiveQuarterLabel}";

    public string PageSubtitle => "Grade " + DisplayOrPlaceholder(GradeLevel) + " - " + DisplayOrPlaceholder(SectionName);

    /// <summary>
    /// The mode is derived from the page title, ignoring case; any other title, including null,
    /// counts as class ranking mode.
    /// </summary>
    public bool IsClassRecordMode => string.Equals(PageTitle, "Class Record", StringComparison.OrdinalIgnoreCase);

    public bool IsClassRankingMode => !IsClassRecordMode;

    public string SetupPopupTitle => IsClassRecordMode ? "Class Record Setup" : "Class Setup";

    /// <summary>
    /// The limit of 10 in this text matches the count checked by CanAddMoreClasses.
    /// </summary>
    public string SetupPopupDescription => IsClassRecordMode
        ? "Add and edit up to 10 classes before working inside the class record tabs."
        : "Set the grade level, section, and subject lineup before working inside the " + AcademicPeriodNameLower + " tabs.";

    /// <summary>
    /// Always false here, so any popup bound to this property stays closed.
    /// </summary>
    public bool IsClassRecordSetupPopupOpen => false;

    /// <summary>
    /// Counts only entries that pass IsClassRecordEntryComplete, while
    /// HasConfiguredClassRecordEntries below reads ConfiguredClassRecordEntries.
    /// </summary>
    public bool HasClassRecordEntries => ClassRecordEntries.Any(entry => IsClassRecordEntryComplete(entry));

    public bool HasConfiguredClassRecordEntries => ConfiguredClassRecordEntries.Any();

    public bool HasSubjectTeacherRecordLinkCode => !string.IsNullOrWhiteSpace(SubjectTeacherRecordLinkCode);

    public bool HasSubjectTeacherRecordLinkCodeRows => SubjectTeacherRecordLinkCodeRows.Count > 0;

    /// <summary>
    /// The sync service status is queried again on each read, not cached.
    /// </summary>
    public bool IsSubjectTeacherRecordOnlineSyncConfigured => ExternalSyncService.GetStatus().IsConfigured;

    public string SubjectTeacherRecordLinkCodeButtonText => "Generate Link Code";

    public string SubjectTeacherRecordOnlineSyncButtonText => IsSyncingSubjectTeacherRecordLink ? "Syncing..." : "Sync to Adviser";

    public string SubjectTeacherRecordOnlineSyncTooltip => IsSubjectTeacherRecordOnlineSyncConfigured
        ? "Sync subject teacher records online to the adviser."
        : "Online Adviser sync is not configured. Use Copy All to share link codes manually.";

    public bool HasAnyClassRecordStudentNames => _classRecordStudentsByIndex.Values
        .Any(students => students.Any(HasStudentName));

    public bool CanAddMoreClasses => ClassRecordEntries.Count < 10;

    public Brush SelectedClassRecordPanelBrush => GetClassRecordPanelBrush(SelectedClassRecordIndex);

    /// <summary>
    /// Returns an empty string until a class is configured; otherwise it gives "class label |
    /// period label" for the selected class and display prefix.
    /// </summary>
    public string ClassRecordHeaderContextText
    {
        get
        {
            if (!HasConfiguredClassRecordEntries)
            {
                return string.Empty;
            }

            var selectedClass = BuildClassRecordExportClassLabel(SelectedClassRecordEntry);
            var selectedQuarter = GetClassRecordQuarterLabel(SelectedClassRecordDisplayQuarterPrefix);
            return selectedClass + " | " + selectedQuarter;
        }
    }

    /// <summary>
    /// The prefix is compared exactly and is case-sensitive: "SUMMARY" gets the dark brush, and any
    /// other value, including "summary", gets white.
    /// </summary>
    public Brush ClassRecordHeaderContextBrush =>
        string.Equals(SelectedClassRecordDisplayQuarterPrefix, "SUMMARY", StringComparison.Ordinal)
            ? CreateBrush("#172A31")
            : Brushes.White;

    /// <summary>
    /// An index that is negative or out of range falls back to the first configured entry, or to
    /// null when none exist. The settings below then act on the first entry rather than failing.
    /// </summary>
    public ClassRecordEntry? SelectedClassRecordEntry =>
        SelectedClassRecordIndex >= 0 && SelectedClassRecordIndex < ConfiguredClassRecordEntries.Count
            ? ConfiguredClassRecordEntries[SelectedClassRecordIndex]
            : ConfiguredClassRecordEntries.FirstOrDefault();

    /// <summary>
    /// Every component setter follows the same pattern: do nothing when no entry exists or the
    /// value is unchanged under ordinal comparison; otherwise write it to the entry, raise the
    /// settings notifications, then push the percentages into the header rows.
    /// </summary>
    public string ClassRecordComponent1Name
    {
        get => NormalizeClassRecordComponentName(SelectedClassRecordEntry?.Component1Name, "Written/ Oral Works", "WRITTEN WORKS");
        set
        {
            var entry = SelectedClassRecordEntry;
            if (entry is null || string.Equals(entry.Component1Name, value, StringComparison.Ordinal))
            {
                return;
            }

            entry.Component1Name = value;
            NotifyClassRecordComponentSettingsChanged();
            ApplyClassRecordComponentPercentagesToHeaderRows();
        }
    }

    public string ClassRecordComponent2Name
    {
        get => NormalizeClassRecordComponentName(SelectedClassRecordEntry?.Component2Name, "Product/ Performance Tasks", "PERFORMANCE TASKS");
        set
        {
            var entry = SelectedClassRecordEntry;
            if (entry is null || string.Equals(entry.Component2Name, value, StringComparison.Ordinal))
            {
                return;
            }

            entry.Component2Name = value;
            NotifyClassRecordComponentSettingsChanged();
            ApplyClassRecordComponentPercentagesToHeaderRows();
        }
    }

    public string ClassRecordComponent3Name
    {
        get => NormalizeClassRecordComponentName(SelectedClassRecordEntry?.Component3Name, "Summative Tests and Term Examinations", "QUARTERLY ASSESSMENT");
        set
        {
            var entry = SelectedClassRecordEntry;
            if (entry is null || string.Equals(entry.Component3Name, value, StringComparison.Ordinal))
            {
                return;
            }

            entry.Component3Name = value;
            NotifyClassRecordComponentSettingsChanged();
            ApplyClassRecordComponentPercentagesToHeaderRows();
        }
    }

    public string ClassRecordComponent1Percentage
    {
        // The defaults of 30, 50 and 20 used when no entry exists add up to 100, so the total
        // check below passes with no class selected.
        get => SelectedClassRecordEntry?.Component1Percentage ?? "30";
        set
        {
            var entry = SelectedClassRecordEntry;
            if (entry is null || string.Equals(entry.Component1Percentage, value, StringComparison.Ordinal))
            {
                return;
            }

            entry.Component1Percentage = value;
            NotifyClassRecordComponentSettingsChanged();
            ApplyClassRecordComponentPercentagesToHeaderRows();
        }
    }

    public string ClassRecordComponent2Percentage
    {
        get => SelectedClassRecordEntry?.Component2Percentage ?? "50";
        set
        {
            var entry = SelectedClassRecordEntry;
            if (entry is null || string.Equals(entry.Component2Percentage, value, StringComparison.Ordinal))
            {
                return;
            }

            entry.Component2Percentage = value;
            NotifyClassRecordComponentSettingsChanged();
            ApplyClassRecordComponentPercentagesToHeaderRows();
        }
    }

    public string ClassRecordComponent3Percentage
    {
        get => SelectedClassRecordEntry?.Component3Percentage ?? "20";
        set
        {
            var entry = SelectedClassRecordEntry;
            if (entry is null || string.Equals(entry.Component3Percentage, value, StringComparison.Ordinal))
            {
                return;
            }

            entry.Component3Percentage = value;
            NotifyClassRecordComponentSettingsChanged();
            ApplyClassRecordComponentPercentagesToHeaderRows();
        }
    }

    /// <summary>
    /// The assessment weight setters only raise their notifications and, unlike the component
    /// setters, do not update the header rows. Their defaults of 30, 30 and 40 also add up to 100.
    /// </summary>
    public string ClassRecordAssessmentSt1Percentage
    {
        get => SelectedClassRecordEntry?.AssessmentSt1Percentage ?? "30";
        set
        {
            var entry = SelectedClassRecordEntry;
            if (entry is null || string.Equals(entry.AssessmentSt1Percentage, value, StringComparison.Ordinal))
            {
                return;
            }

            entry.AssessmentSt1Percentage = value;
            NotifyClassRecordAssessmentWeightsChanged();
        }
    }

    public string ClassRecordAssessmentSt2Percentage
    {
        get => SelectedClassRecordEntry?.AssessmentSt2Percentage ?? "30";
        set
        {
            var entry = SelectedClassRecordEntry;
            if (entry is null || string.Equals(entry.AssessmentSt2Percentage, value, StringComparison.Ordinal))
            {
                return;
            }

            entry.AssessmentSt2Percentage = value;
            NotifyClassRecordAssessmentWeightsChanged();
        }
    }

    public string ClassRecordAssessmentTePercentage
    {
        get => SelectedClassRecordEntry?.AssessmentTePercentage ?? "40";
        set
        {
            var entry = SelectedClassRecordEntry;
            if (entry is null || string.Equals(entry.AssessmentTePercentage, value, StringComparison.Ordinal))
            {
                return;
            }

            entry.AssessmentTePercentage = value;
            NotifyClassRecordAssessmentWeightsChanged();
        }
    }

    /// <summary>
    /// Each header combines a component's name and percentage with its sub-components; indices 0 to
    /// 2 correspond to components 1 to 3.
    /// </summary>
    public string ClassRecordComponent1Header => BuildClassRecordComponentHeader(
        ClassRecordComponent1Name,
        ClassRecordComponent1Percentage,
        GetClassRecordSubComponents(0));

    public string ClassRecordComponent2Header => BuildClassRecordComponentHeader(
        ClassRecordComponent2Name,
        ClassRecordComponent2Percentage,
        GetClassRecordSubComponents(1));

    public string ClassRecordComponent3Header => BuildClassRecordComponentHeader(
        ClassRecordComponent3Name,
        ClassRecordComponent3Percentage,
        GetClassRecordSubComponents(2));

    /// <summary>
    /// The "0.##" format keeps at most two decimals, so a total of 33.333 shows as "33.33%" and 100
    /// shows as "100%".
    /// </summary>
    public string ClassRecordComponentPercentageTotalText => $"{GetClassRecordComponentPercentTotal():0.##}%";

    /// <summary>
    /// Valid only when the percentages parse and their sum is within 0.0001 of 100, as with 30 + 50
    /// + 20. The individual out values are not used.
    /// </summary>
    public bool IsClassRecordComponentPercentageTotalValid
    {
        get
        {
            return TryGetClassRecordComponentPercentages(
                       out var componentOne,
                       out var componentTwo,
                       out var componentThree,
                       out var total)
                   && Math.Abs(total - 100d) < 0.0001;
        }
    }

    /// <summary>
    /// Gives false when no gradesheet export option is selected.
    /// </summary>
    public bool IsClassRecordGradesheetSummaryOptionSelected => SelectedClassRecordGradesheetExportOption?.IsTwoSubjectSummary ?? false;

    public string EditClassRecordComponentsTargetText
    {
        get
        {
            var entry = SelectedClassRecordEntry;
            return entry is null
                ? "Edit components for the selected Class Tab."
                : "Edit components for " + entry.ClassRecordDropdownLabel + ".";
        }
    }

    public string EditClassRecordComponentPercentageTotalText => $"{GetEditClassRecordComponentPercentTotal():0.##}%";

    /// <summary>
    /// Same tolerance rule as the class record total, applied to the values in the edit form
    /// instead of the saved entry.
    /// </summary>
    public bool IsEditClassRecordComponentPercentageTotalValid
    {
        get
        {
            return TryGetEditClassRecordComponentPercentages(
                       out var componentOne,
                       out var componentTwo,
                       out var componentThree,
                       out var total)
                   && Math.Abs(total - 100d) < 0.0001;
        }
    }

    public string EditClassRecordAssessmentWeightsTargetText
    {
        get
        {
            var entry = SelectedClassRecordEntry;
            return entry is null
                ? "Edit ST1, ST2, and TE percentages for the selected Class Tab."
                : "Edit ST1, ST2, and TE percentages for " + entry.ClassRecordDropdownLabel + " only.";
        }
    }

    public string EditClassRecordAssessmentWeightTotalText => $"{GetEditClassRecordAssessmentWeightTotal():0.##}%";

    /// <summary>
    /// The ST1, ST2 and TE weights in the edit form pass only when they parse and sum to 100 within
    /// 0.0001.
    /// </summary>
    public bool IsEditClassRecordAssessmentWeightTotalValid
    {
        get
        {
            return TryGetEditClassRecordAssessmentWeights(
                       out var assessmentSt1,
                       out var assessmentSt2,
                       out var assessmentTe,
                       out var total)
                   && Math.Abs(total - 100d) < 0.0001;
        }
    }

    /// <summary>
    /// Requires an exact, case-sensitive match; any other value, including null, means the quarter
    /// system with four periods.
    /// </summary>
    public bool IsTrimesterSystem => SelectedQuarterCountOption == "Trimester System";

    public bool ShowQuarter4Tab => !IsTrimesterSystem;

    public int ConfiguredQuarterCount => ShowQuarter4Tab ? 4 : 3;

    public string AcademicPeriodName => IsTrimesterSystem ? "Term" : "Quarter";

    public string AcademicPeriodNameLower => AcademicPeriodName.ToLowerInvariant();

    public string AcademicPeriodPluralNameLower => IsTrimesterSystem ? "terms" : "quarters";

    /// <summary>
    /// Gives "Term 1 to Term 3" under the trimester system and "Quarter 1 to Quarter 4" otherwise.
    /// </summary>
    public string AcademicPeriodRangeLabel => AcademicPeriodName + " 1 to " + AcademicPeriodName + " " + ConfiguredQuarterCount;

    public string ClassRecordTermSelectorLabel => AcademicPeriodName;

    public string ClassRecordTransmutationDescription =>
        "Edit the initial-grade range and the transmuted " + AcademicPeriodNameLower + " grade used by the Class Record.";

    public string SettingsDescription =>
        "Remove a specific subject, clear " + AcademicPeriodNameLower + " grades, adjust remarks, or manage final grade display.";

    public string DeleteSubjectDescription =>
        "This removes the subject from Class Setup and clears all of its grades across " + AcademicPeriodRangeLabel + ".";

    public string EditSelectedStudentsDescription =>
        "Change a grade in the active " + AcademicPeriodNameLower + " or update the selected student status.";

    public string Quarter1TabLabel => AcademicPeriodName + " 1";

    public string Quarter2TabLabel => AcademicPeriodName + " 2";

    public string Quarter3TabLabel => AcademicPeriodName + " 3";

    public string Quarter4TabLabel => AcademicPeriodName + " 4";

    /// <summary>
    /// A new list is built on each read; Q4 is added only when four periods are configured.
    /// </summary>
    public IReadOnlyList<ClassRecordTermOption> ClassRecordTermOptions
    {
        get
        {
            var options = new List<ClassRecordTermOption>
            {
                new("Q1", Quarter1TabLabel),
                new("Q2", Quarter2TabLabel),
                new("Q3", Quarter3TabLabel)
            };

            if (ShowQuarter4Tab)
            {
                options.Add(new("Q4", Quarter4TabLabel));
            }

            return options;
        }
    }

    /// <summary>
    /// Gives "TERM GRADE" or "QUARTER GRADE".
    /// </summary>
    public string ClassRecordFinalGradeHeader => AcademicPeriodName.ToUpperInvariant() + " GRADE";

    public string ClassRecordAdditionalGradeToggleLabel => IsClassRecordAdditionalGradeEnabled
        ? "Hide Additional Grade"
        : "Show Additional Grade";

    /// <summary>
    /// SelectedQuarterIndex 4 is treated as the final summary tab in these properties; lower
    /// indices are the period tabs.
    /// </summary>
    public bool ShowImportActions => SelectedQuarterIndex < 4;

    public bool ShowFinalSummaryAction => SelectedQuarterIndex == 4;

    public string QuickActionsDescription => SelectedQuarterIndex == 4
        ? "Final subject grades are computed automatically from " + AcademicPeriodRangeLabel + ". You can still export this summary view."
        : "Import names, open grade uploads, download gradesheets, or export the active " + AcademicPeriodNameLower + " from this menu.";

    public Brush ActiveQuarterHeaderBrush => CreateBrush(GetQuarterPrimaryColor());

    public Brush ActiveQuarterActionBrush => CreateBrush(GetQuarterSecondaryColor());

    public string EditButtonLabel => "Edit";

    /// <summary>
    /// The sort button needs uploaded grades in the active view, or, on the final tab, uploaded
    /// names with at least one non-blank student name.
    /// </summary>
    public bool CanShowSortButton => ActiveQuarterView is not null && (ActiveQuarterView.HasUploadedGradeData
        || (ActiveQuarterView.IsFinalQuarter && HasUploadedNames && Students.Any(static student => !string.IsNullOrWhiteSpace(student.Name))));

    /// <summary>
    /// The remarks button appears only where sorting is possible and no remarks are set for the
    /// current context.
    /// </summary>
    public bool CanShowEditRemarksButton => CanShowSortButton && !HasConfiguredRemarksForActiveContext;

    public bool CanShowEditButton =>
        HasUploadedNames &&
        Students.Any(static student => !string.IsNullOrWhiteSpace(student.Name));

    /// <summary>
    /// Same name rule as the edit button, but hidden on the final summary tab.
    /// </summary>
    public bool CanShowAddStudentButton => SelectedQuarterIndex != 4 &&
        HasUploadedNames &&
        Students.Any(static student => !string.IsNullOrWhiteSpace(student.Name));

    /// <summary>
    /// Any student whose IsFemale is false counts as male, with no check on the name.
    /// </summary>
    public int AdvisoryMaleStudentsCount => Students.Count(static student => !student.IsFemale);

    public int AdvisoryFemaleStudentsCount => Students.Count(static student => student.IsFemale);

    public string ClassAdvisoryEditButtonLabel => IsClassAdvisoryEditMode ? "Edit" : "Edit Student";

    public bool CanUseClassAdvisorySecondaryActions => !IsClassAdvisoryEditMode;

    /// <summary>
    /// True while any of the four period views or the class record is uploading names.
    /// </summary>
    public bool IsUploadingNames =>
        Q1View.IsUploadingNames ||
        Q2View.IsUploadingNames ||
        Q3View.IsUploadingNames ||
        Q4View.IsUploadingNames ||
        IsClassRecordUploadingNames;

    /// <summary>
    /// Editing a name requires exactly one selected student; zero or several selected disable it.
    /// </summary>
    public bool CanEditSelectedStudentName => _selectedEditStudents.Count == 1;

    public bool ShowEditGradeControls => ActiveQuarterView is not null && !ActiveQuarterView.IsFinalQuarter;

    public bool CanClearSelectedQuarterData => ActiveQuarterView is not null && !ActiveQuarterView.IsFinalQuarter;

    /// <summary>
    /// On the final tab, or when no view is active, the generic wording is used because clearing is
    /// disabled.
    /// </summary>
    public string SelectedQuarterDataLabel => CanClearSelectedQuarterData
        ? "Delete " + ActiveQuarterLabel + " Data"
        : "Delete Selected " + AcademicPeriodName + " Data";

    public string FactoryResetRequiredText => "RESET ALL DATA";

    public bool IsFactoryResetEnabled => CanUseFactoryReset();

    public string FactoryResetToolTip => IsFactoryResetEnabled
        ? "Remove all saved class data and start over."
        : "Premium Account is required to use Factory Reset.";

    /// <summary>
    /// The typed text is trimmed and must match exactly with case, so "reset all data" does not
    /// confirm.
    /// </summary>
    public bool CanConfirmFactoryReset => string.Equals(
        (FactoryResetConfirmationText ?? string.Empty).Trim(),
        FactoryResetRequiredText,
        StringComparison.Ordinal);

    public Action<string>? ThemeChanged { get; set; }

    public Action? FactoryResetCompleted { get; set; }

    public string SettingsCloseButtonLabel => "Close";

    public bool IsEditingFinalRemarks => SelectedQuarterIndex == 4;

    public bool HasConfiguredRemarksForActiveContext => IsEditingFinalRemarks ? HasConfiguredFinalRemarks : HasConfiguredQuarterRemarks;

    public string RemarksEditorTitle => IsEditingFinalRemarks ? "Edit Final Grade Remarks" : "Edit " + AcademicPeriodName + " Remarks";

    public string RemarksEditorDescription => IsEditingFinalRemarks
        ? "Set the descriptive ratings and grade ranges used by the Final Grade tab."
        : "Set the descriptive ratings and grade ranges used by " + AcademicPeriodRangeLabel + ".";

    public string SettingsRemarksTitle => IsEditingFinalRemarks ? "Final Grade Remarks" : AcademicPeriodName + " Remarks";

    public string SettingsRemarksDescription => IsEditingFinalRemarks
        ? "Final Grade uses its own remarks configuration, separate from the regular " + AcademicPeriodNameLower + " tabs."
        : AcademicPeriodRangeLabel + " share the same remarks configuration.";

    /// <summary>
    /// Rules 1 and 2 have no flag here; rule n is shown once VisibleRemarksRuleCount reaches n, and
    /// CanAddMoreRemarksRules stops at 8.
    /// </summary>
    public bool RemarksRule3Visible => VisibleRemarksRuleCount >= 3;

    public bool RemarksRule4Visible => VisibleRemarksRuleCount >= 4;

    public bool RemarksRule5Visible => VisibleRemarksRuleCount >= 5;

    public bool RemarksRule6Visible => VisibleRemarksRuleCount >= 6;

    public bool RemarksRule7Visible => VisibleRemarksRuleCount >= 7;

    public bool RemarksRule8Visible => VisibleRemarksRuleCount >= 8;

    public bool CanAddMoreRemarksRules => VisibleRemarksRuleCount < 8;

    public bool ShowFinalGradeDisplaySettings => SelectedQuarterIndex == 4;

    public string GeneralAverageDisplayDescription =>
        "Choose how the General Average column is displayed in the Final Grade tab.";

    /// <summary>
    /// ClassInfoLabel and PageSubtitle are computed, so their changes must be raised explicitly
    /// after grade level or section change. Other period-dependent labels are not raised here.
    /// </summary>
    public void RefreshClassIdentityDisplay()
    {
        OnPropertyChanged(nameof(ClassInfoLabel));
        OnPropertyChanged(nameof(PageSubtitle));
    }

    /// <summary>
    /// Runs the class ranking refresh in a fixed order: matches the visible subject count to the
    /// filled subjects, restores grade state, applies setup to the period views, applies linked
    /// class record final grades, and finally refreshes the options for deletable subjects.
    /// </summary>
    public void SyncClassRankingSetupFromProfile()
    {
        EnsureVisibleSubjectCountMatchesFilledSubjects();
        RestoreClassRankingGradeState();
        ApplyClassSetupToQuarterViews();
        ApplyLinkedClassRecordFinalGradesToClassRanking();
        RefreshDeletableSubjectOptions();
    }

}
