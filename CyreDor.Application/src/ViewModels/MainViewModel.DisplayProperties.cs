/*
 * Holds the display-facing side of the main view model. It keeps tagging-status definitions and
 * each student's chosen tags, and it derives labels, brushes and visibility flags for the class
 * record and class ranking screens. UpdateTaggingStatusDefinitions rebuilds the definition list
 * and prunes stored selections to match it. UpdateStudentTaggingSelection stores a student's tags,
 * and GetTaggingStatusesForStudent reads them back. Each successful change bumps
 * TaggingSnapshotVersion. The class record component and weight properties read and write
 * SelectedClassRecordEntry, which falls back to the first configured entry. Period wording
 * (Quarter or Term) and the tab count follow SelectedQuarterCountOption.
 */
using CyreDor.Application.Collections;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows;
using System.Windows.Media;
using System.Xml.Linq;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CyreDor.Core.Models;
using CyreDor.Application.Services;
using ClosedXML.Excel;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Office2010.ExcelAc;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Microsoft.Win32;

namespace CyreDor.Application.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        public event EventHandler? AdvisoryStudentRosterChanged;
        public event EventHandler? ClassRecordStudentRosterChanged;
        public event EventHandler? ClassRecordHeaderRowsChanged;

        public bool IsSwitchingClassRecord { get; private set; }

        /// <summary>
        /// Nullable: callers must check for null before invoking it to get an export profile
        /// context.
        /// </summary>
        public Func<ClassRecordExportProfileContext>? ClassRecordExportProfileContextProvider { get; set; }

        public bool HasEditClassRecordComponentTargets => EditClassRecordComponentTargets.Count > 0;

        /// <summary>
        /// Returns the same list instance that UpdateTaggingStatusDefinitions clears and refills in
        /// place, so a held reference sees later rebuilds.
        /// </summary>
        public IReadOnlyList<TaggingStatusDefinitionInfo> TaggingStatusDefinitions => _taggingStatusDefinitions;

        /// <summary>
        /// Rebuilds the definitions in a fixed order: the enabled built-ins CheckA, CheckB and
        /// CheckC, then each additional definition in input order. It then strips stored student
        /// selections of keys that are no longer defined, bumps the snapshot version and raises a
        /// change for TaggingStatusDefinitions.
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
            // Clearing first means this call alone decides the contents and order of the list;
            // nothing from an earlier call is kept.
            _taggingStatusDefinitions.Clear();

            // A blank or whitespace header falls back to the default text, and any other header is
            // trimmed, so "  Scholar " becomes "Scholar".
            if (includeCheckA)
            {
                _taggingStatusDefinitions.Add(new TaggingStatusDefinitionInfo(
                    "CheckA",
                    string.IsNullOrWhiteSpace(checkAHeader) ? "4Ps Beneficiary" : checkAHeader.Trim(),
                    "#1E6D78"
                ));
            }

            if (includeCheckB)
            {
                _taggingStatusDefinitions.Add(new TaggingStatusDefinitionInfo(
                    "CheckB",
                    string.IsNullOrWhiteSpace(checkBHeader) ? "PWD" : checkBHeader.Trim(),
                    "#7A4EAB"
                ));
            }

            if (includeCheckC)
            {
                _taggingStatusDefinitions.Add(new TaggingStatusDefinitionInfo(
                    "CheckC",
                    string.IsNullOrWhiteSpace(checkCHeader) ? "ARAL" : checkCHeader.Trim(),
                    "#CE7A22"
                ));
            }

            // The index advances only when a definition is actually added, so skipped blank keys
            // use no colour slot. For keys "X", "" and "Y", X gets colour index 0 and Y gets index
            // 1.
            var additionalIndex = 0;
            foreach (var (keyRaw, headerRaw) in additionalDefinitions)
            {
                // A null key is treated as empty, and whitespace-only keys are skipped. Keys are
                // not checked against earlier ones, so a repeated key adds a second definition
                // with the same key.
                var key = (keyRaw ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(key))
                    continue;

                _taggingStatusDefinitions.Add(new TaggingStatusDefinitionInfo(
                    key,
                    string.IsNullOrWhiteSpace(headerRaw) ? "Status" : headerRaw.Trim(),
                    GetDistinctTaggingBadgeColorHex(additionalIndex++)
                ));
            }

            // Matching ignores case, so a stored selection "checka" survives while a definition
            // keyed "CheckA" exists.
            HashSet<string> validKeys = _taggingStatusDefinitions
                .Select(definition => definition.Key)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Empty students are collected and removed after the loop, because removing dictionary
            // entries while enumerating the dictionary throws InvalidOperationException.
            var removableStudentKeys = new List<string>();
            foreach (var pair in _taggingSelectionsByStudentName)
            {
                // This mutates each stored set in place. It is allowed during the loop because
                // only the dictionary is being enumerated, not the set.
                pair.Value.RemoveWhere(key => !validKeys.Contains(key));
                // Dropping students left with no keys keeps the rule that every stored entry has
                // at least one tag, the same rule UpdateStudentTaggingSelection follows.
                if (pair.Value.Count == 0)
                    removableStudentKeys.Add(pair.Key);
            }

            foreach (var studentKey in removableStudentKeys)
                _taggingSelectionsByStudentName.Remove(studentKey);

            // Incremented on every call, even when the rebuilt list and selections end up
            // unchanged.
            TaggingSnapshotVersion++;
            OnPropertyChanged(nameof(TaggingStatusDefinitions));
        }

        /// <summary>
        /// Replaces one student's tag set with the checked keys that exist in the current
        /// definitions. It bumps the snapshot version only when the stored state actually changes.
        /// </summary>
        public void UpdateStudentTaggingSelection(
            string? studentName,
            bool isCheckedA,
            bool isCheckedB,
            bool isCheckedC,
            IDictionary<string, bool>? additionalSelections)
        {
            // Names are trimmed before use as the key, so " Ana " and "Ana" address the same
            // entry. A blank or null name is ignored.
            var normalizedName = (studentName ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalizedName))
                return;

            // Both sets ignore case, so additional keys match definitions regardless of letter
            // case.
            var activeKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var definitionKeys = _taggingStatusDefinitions
                .Select(definition => definition.Key)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // A checked built-in box counts only while that built-in is enabled. If CheckB is
            // disabled in the definitions, isCheckedB has no effect.
            if (isCheckedA && definitionKeys.Contains("CheckA"))
                activeKeys.Add("CheckA");
            if (isCheckedB && definitionKeys.Contains("CheckB"))
                activeKeys.Add("CheckB");
            if (isCheckedC && definitionKeys.Contains("CheckC"))
                activeKeys.Add("CheckC");

            if (additionalSelections is not null)
            {
                foreach (var selection in additionalSelections)
                {
                    // Unchecked entries are skipped. Unchecking works by leaving the key out of
                    // activeKeys, which then replaces the stored set.
                    if (!selection.Value)
                        continue;

                    var key = (selection.Key ?? string.Empty).Trim();
                    // Keys are trimmed and must name a current definition, so unknown or stale
                    // keys are dropped.
                    if (!string.IsNullOrWhiteSpace(key) && definitionKeys.Contains(key))
                        activeKeys.Add(key);
                }
            }

            // An existing entry is left alone when the new set matches. It is removed when the new
            // set is empty and replaced otherwise. Example: stored {CheckA} with new {CheckA}
            // returns without a version bump; new {} removes the student and bumps the version.
            if (_taggingSelectionsByStudentName.TryGetValue(normalizedName, out var existing))
            {
                if (existing.SetEquals(activeKeys))
                    return;

                if (activeKeys.Count == 0)
                    _taggingSelectionsByStudentName.Remove(normalizedName);
                else
                    _taggingSelectionsByStudentName[normalizedName] = activeKeys;

                TaggingSnapshotVersion++;
                return;
            }

            // No earlier entry and nothing checked: nothing is stored and the version stays the
            // same, so empty sets never enter the dictionary.
            if (activeKeys.Count == 0)
                return;

            // The new set object itself is stored. A later UpdateTaggingStatusDefinitions prunes
            // this same instance in place.
            _taggingSelectionsByStudentName[normalizedName] = activeKeys;
            TaggingSnapshotVersion++;
        }

        /// <summary>
        /// Returns a new list in definition order, not selection order. Keys are matched through
        /// the stored set, so only tags that are still defined come back.
        /// </summary>
        public IReadOnlyList<TaggingStatusDefinitionInfo> GetTaggingStatusesForStudent(string? studentName)
        {
            var normalizedName = (studentName ?? string.Empty).Trim();
            // Blank names and students with no entry both yield a shared empty array rather than a
            // new list.
            if (string.IsNullOrWhiteSpace(normalizedName))
                return Array.Empty<TaggingStatusDefinitionInfo>();

            if (!_taggingSelectionsByStudentName.TryGetValue(normalizedName, out var activeKeys) || activeKeys.Count == 0)
                return Array.Empty<TaggingStatusDefinitionInfo>();

            return _taggingStatusDefinitions
                .Where(definition => activeKeys.Contains(definition.Key))
                .ToList();
        }

        /// <summary>
        /// Built from grade, section, period name and active quarter label.
        /// RefreshClassIdentityDisplay raises its change notification.
        /// </summary>
        public string ClassInfoLabel =>
            $"Grade: {DisplayOrPlaceholder(GradeLevel)}   Section: {DisplayOrPlaceholder(SectionName)}   {AcademicPeriodName}: {ActiveQuarterLabel}";

        public string PageSubtitle => $"Grade {DisplayOrPlaceholder(GradeLevel)} - {DisplayOrPlaceholder(SectionName)}";
        /// <summary>
        /// The mode depends only on the page title matching "Class Record", ignoring case. Any
        /// other title, including null, counts as class ranking mode.
        /// </summary>
        public bool IsClassRecordMode => string.Equals(PageTitle, "Class Record", StringComparison.OrdinalIgnoreCase);
        public bool IsClassRankingMode => !IsClassRecordMode;
        public string SetupPopupTitle => IsClassRecordMode ? "Class Record Setup" : "Class Setup";
        /// <summary>
        /// The interpolated {10} renders as "10", the same class cap that CanAddMoreClasses checks.
        /// </summary>
        public string SetupPopupDescription => IsClassRecordMode
            ? $"Add and edit up to {10} classes before working inside the class record tabs."
            : "Set the grade level, section, and subject lineup before working inside the " + AcademicPeriodNameLower + " tabs.";

        public bool IsClassRecordSetupPopupOpen => false;

        /// <summary>
        /// Counts only entries that pass IsClassRecordEntryComplete.
        /// HasConfiguredClassRecordEntries instead checks ConfiguredClassRecordEntries.
        /// </summary>
        public bool HasClassRecordEntries => ClassRecordEntries.Any(entry => IsClassRecordEntryComplete(entry));
        public bool HasConfiguredClassRecordEntries => ConfiguredClassRecordEntries.Any();
        public bool HasSubjectTeacherRecordLinkCode => !string.IsNullOrWhiteSpace(SubjectTeacherRecordLinkCode);

        public bool HasSubjectTeacherRecordLinkCodeRows => SubjectTeacherRecordLinkCodeRows.Count > 0;
        /// <summary>
        /// Queries ExternalSyncService.GetStatus() on every read rather than caching the result.
        /// </summary>
        public bool IsSubjectTeacherRecordOnlineSyncConfigured =>
            ExternalSyncService.GetStatus().IsConfigured;
        public string SubjectTeacherRecordLinkCodeButtonText => "Generate Link Code";
        public string SubjectTeacherRecordOnlineSyncButtonText =>
            IsSyncingSubjectTeacherRecordLink ? "Syncing..." : "Sync to Adviser";
        public string SubjectTeacherRecordOnlineSyncTooltip =>
            IsSubjectTeacherRecordOnlineSyncConfigured
                ? "Sync subject teacher records online to the adviser."
                : "Online Adviser sync is not configured. Use Copy All to share link codes manually.";
        /// <summary>
        /// True when any class record index holds at least one student that passes HasStudentName.
        /// </summary>
        public bool HasAnyClassRecordStudentNames =>
            _classRecordStudentsByIndex.Values.Any(students => students.Any(HasStudentName));
        /// <summary>
        /// Adding stops at 10 entries, matching the number shown in SetupPopupDescription.
        /// </summary>
        public bool CanAddMoreClasses => ClassRecordEntries.Count < 10;
        public Brush SelectedClassRecordPanelBrush => GetClassRecordPanelBrush(SelectedClassRecordIndex);

        public string ClassRecordHeaderContextText
        {
            get
            {
                // Without configured entries the header context is empty; otherwise it reads
                // "class label | quarter label".
                if (!HasConfiguredClassRecordEntries)
                    return string.Empty;

                var classLabel = BuildClassRecordExportClassLabel(SelectedClassRecordEntry);
                var quarterLabel = GetClassRecordQuarterLabel(SelectedClassRecordDisplayQuarterPrefix);
                return $"{classLabel} | {quarterLabel}";
            }
        }

        /// <summary>
        /// "SUMMARY" is compared case-sensitively. Only that exact prefix gets the fixed dark
        /// brush, and every other prefix gets white.
        /// </summary>
        public Brush ClassRecordHeaderContextBrush =>
            string.Equals(SelectedClassRecordDisplayQuarterPrefix, "SUMMARY", StringComparison.Ordinal)
                ? CreateBrush("#172A31")
                : Brushes.White;
        /// <summary>
        /// An index outside the configured range, such as -1 or 5 with three entries, falls back to
        /// the first configured entry, or null when there are none. The component setters below
        /// then edit that first entry.
        /// </summary>
        public ClassRecordEntry? SelectedClassRecordEntry => SelectedClassRecordIndex >= 0 && SelectedClassRecordIndex < ConfiguredClassRecordEntries.Count
            ? ConfiguredClassRecordEntries[SelectedClassRecordIndex]
            : ConfiguredClassRecordEntries.FirstOrDefault();

        public string ClassRecordComponent1Name
        {
            // The stored name and two fallback strings are passed to
            // NormalizeClassRecordComponentName, which produces the displayed name.
            get => NormalizeClassRecordComponentName(
                SelectedClassRecordEntry?.Component1Name,
                "Written/ Oral Works",
                "WRITTEN WORKS");
            // The setter does nothing when no entry exists or the value is identical (ordinal).
            // Otherwise it stores the value, raises the settings notifications, then rewrites
            // header rows. Component names 2 and 3 and the three percentages follow the same
            // steps.
            set
            {
                var entry = SelectedClassRecordEntry;
                if (entry is null || string.Equals(entry.Component1Name, value, StringComparison.Ordinal))
                    return;
                entry.Component1Name = value;
                NotifyClassRecordComponentSettingsChanged();
                ApplyClassRecordComponentPercentagesToHeaderRows();
            }
        }

        public string ClassRecordComponent2Name
        {
            get => NormalizeClassRecordComponentName(
                SelectedClassRecordEntry?.Component2Name,
                "Product/ Performance Tasks",
                "PERFORMANCE TASKS");
            set
            {
                var entry = SelectedClassRecordEntry;
                if (entry is null || string.Equals(entry.Component2Name, value, StringComparison.Ordinal))
                    return;
                entry.Component2Name = value;
                NotifyClassRecordComponentSettingsChanged();
                ApplyClassRecordComponentPercentagesToHeaderRows();
            }
        }

        public string ClassRecordComponent3Name
        {
            get => NormalizeClassRecordComponentName(
                SelectedClassRecordEntry?.Component3Name,
                "Summative Tests and Term Examinations",
                "QUARTERLY ASSESSMENT");
            set
            {
                var entry = SelectedClassRecordEntry;
                if (entry is null || string.Equals(entry.Component3Name, value, StringComparison.Ordinal))
                    return;
                entry.Component3Name = value;
                NotifyClassRecordComponentSettingsChanged();
                ApplyClassRecordComponentPercentagesToHeaderRows();
            }
        }

        public string ClassRecordComponent1Percentage
        {
            // Percentages are kept as strings. Without an entry, the defaults 30, 50 and 20 are
            // returned, and these add to 100.
            get => SelectedClassRecordEntry?.Component1Percentage ?? "30";
            set
            {
                var entry = SelectedClassRecordEntry;
                if (entry is null || string.Equals(entry.Component1Percentage, value, StringComparison.Ordinal))
                    return;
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
                    return;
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
                    return;
                entry.Component3Percentage = value;
                NotifyClassRecordComponentSettingsChanged();
                ApplyClassRecordComponentPercentagesToHeaderRows();
            }
        }

        public string ClassRecordAssessmentSt1Percentage
        {
            // Assessment weights default to 30, 30 and 40 without an entry, which also add to 100.
            get => SelectedClassRecordEntry?.AssessmentSt1Percentage ?? "30";
            // Unlike the component setters, these weight setters only raise
            // NotifyClassRecordAssessmentWeightsChanged and do not rewrite header rows.
            set
            {
                var entry = SelectedClassRecordEntry;
                if (entry is null || string.Equals(entry.AssessmentSt1Percentage, value, StringComparison.Ordinal))
                    return;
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
                    return;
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
                    return;
                entry.AssessmentTePercentage = value;
                NotifyClassRecordAssessmentWeightsChanged();
            }
        }

        /// <summary>
        /// Recomputed on each read from the current name, percentage and the sub-components at
        /// index 0. Headers 2 and 3 use indexes 1 and 2.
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
        /// The "0.##" format drops trailing zeros and keeps at most two decimals: 100 shows "100%",
        /// 99.5 shows "99.5%" and 33.333 shows "33.33%".
        /// </summary>
        public string ClassRecordComponentPercentageTotalText =>
            $"{GetClassRecordComponentPercentTotal():0.##}%";

        public bool IsClassRecordComponentPercentageTotalValid
        {
            get
            {
                var percent1 = 0d;
                var percent2 = 0d;
                var percent3 = 0d;
                var total = 0d;
                // Valid only when the percentages can be read and their total is within 0.0001 of
                // 100. For example, 30+50+20 passes, while 30+50+19.5 = 99.5 fails.
                return TryGetClassRecordComponentPercentages(out percent1, out percent2, out percent3, out total) &&
                       Math.Abs(total - 100d) < 0.0001;
            }
        }

        public bool IsClassRecordGradesheetSummaryOptionSelected =>
            SelectedClassRecordGradesheetExportOption?.IsTwoSubjectSummary ?? false;

        public string EditClassRecordComponentsTargetText
        {
            get
            {
                var entry = SelectedClassRecordEntry;
                return entry is null
                    ? "Edit components for the selected Class Tab."
                    : $"Edit components for {entry.ClassRecordDropdownLabel}.";
            }
        }

        public string EditClassRecordComponentPercentageTotalText =>
            $"{GetEditClassRecordComponentPercentTotal():0.##}%";

        public bool IsEditClassRecordComponentPercentageTotalValid
        {
            get
            {
                var percent1 = 0d;
                var percent2 = 0d;
                var percent3 = 0d;
                var total = 0d;
                // Applies the same 100-percent check to the values in the edit form rather than
                // the saved entry.
                return TryGetEditClassRecordComponentPercentages(out percent1, out percent2, out percent3, out total) &&
                       Math.Abs(total - 100d) < 0.0001;
            }
        }

        public string EditClassRecordAssessmentWeightsTargetText
        {
            get
            {
                var entry = SelectedClassRecordEntry;
                return entry is null
                    ? "Edit ST1, ST2, and TE percentages for the selected Class Tab."
                    : $"Edit ST1, ST2, and TE percentages for {entry.ClassRecordDropdownLabel} only.";
            }
        }

        public string EditClassRecordAssessmentWeightTotalText =>
            $"{GetEditClassRecordAssessmentWeightTotal():0.##}%";

        public bool IsEditClassRecordAssessmentWeightTotalValid
        {
            get
            {
                var st1 = 0d;
                var st2 = 0d;
                var te = 0d;
                var total = 0d;
                // ST1, ST2 and TE must likewise total 100 within 0.0001; 30+30+40 passes.
                return TryGetEditClassRecordAssessmentWeights(out st1, out st2, out te, out total) &&
                       Math.Abs(total - 100d) < 0.0001;
            }
        }

        /// <summary>
        /// Exact, case-sensitive match on the option text. Any other value, including null, means
        /// the four-quarter layout.
        /// </summary>
        public bool IsTrimesterSystem => SelectedQuarterCountOption == "Trimester System";

        public bool ShowQuarter4Tab => !IsTrimesterSystem;

        public int ConfiguredQuarterCount => ShowQuarter4Tab ? 4 : 3;

        public string AcademicPeriodName => IsTrimesterSystem ? "Term" : "Quarter";

        public string AcademicPeriodNameLower => AcademicPeriodName.ToLowerInvariant();

        public string AcademicPeriodPluralNameLower => IsTrimesterSystem ? "terms" : "quarters";

        /// <summary>
        /// Produces "Quarter 1 to Quarter 4" in quarter mode or "Term 1 to Term 3" in trimester
        /// mode.
        /// </summary>
        public string AcademicPeriodRangeLabel => $"{AcademicPeriodName} 1 to {AcademicPeriodName} {ConfiguredQuarterCount}";

        public string ClassRecordTermSelectorLabel => AcademicPeriodName;

        public string ClassRecordTransmutationDescription =>
            $"Edit the initial-grade range and the transmuted {AcademicPeriodNameLower} grade used by the Class Record.";

        public string SettingsDescription =>
            $"Remove a specific subject, clear {AcademicPeriodNameLower} grades, adjust remarks, or manage final grade display.";

        public string DeleteSubjectDescription =>
            $"This removes the subject from Class Setup and clears all of its grades across {AcademicPeriodRangeLabel}.";

        public string EditSelectedStudentsDescription =>
            $"Change a grade in the active {AcademicPeriodNameLower} or update the selected student status.";

        public string Quarter1TabLabel => $"{AcademicPeriodName} 1";
        public string Quarter2TabLabel => $"{AcademicPeriodName} 2";
        public string Quarter3TabLabel => $"{AcademicPeriodName} 3";
        public string Quarter4TabLabel => $"{AcademicPeriodName} 4";

        /// <summary>
        /// A new list is built on every read. The codes Q1 to Q4 stay fixed, while the labels
        /// follow the period name, and Q4 is only added when the fourth tab is shown.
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
                    options.Add(new ClassRecordTermOption("Q4", Quarter4TabLabel));
                }

                return options;
            }
        }
        /// <summary>
        /// Yields "QUARTER GRADE" or "TERM GRADE".
        /// </summary>
        public string ClassRecordFinalGradeHeader => AcademicPeriodName.ToUpperInvariant() + " GRADE";
        public string ClassRecordAdditionalGradeToggleLabel =>
            IsClassRecordAdditionalGradeEnabled ? "Hide Additional Grade" : "Show Additional Grade";
        /// <summary>
        /// SelectedQuarterIndex 4 is the final-grade view throughout these properties; imports show
        /// only below it, and the summary action shows only at it.
        /// </summary>
        public bool ShowImportActions => SelectedQuarterIndex < 4;
        public bool ShowFinalSummaryAction => SelectedQuarterIndex == 4;
        public string QuickActionsDescription => SelectedQuarterIndex == 4
            ? $"Final subject grades are computed automatically from {AcademicPeriodRangeLabel}. You can still export this summary view."
            : $"Import names, open grade uploads, download gradesheets, or export the active {AcademicPeriodNameLower} from this menu.";

        public Brush ActiveQuarterHeaderBrush => CreateBrush(GetQuarterPrimaryColor());
        public Brush ActiveQuarterActionBrush => CreateBrush(GetQuarterSecondaryColor());
        public string EditButtonLabel => "Edit";
        /// <summary>
        /// Sorting is allowed when the active view has uploaded grades. On the final view it is
        /// also allowed when names were uploaded and at least one student has a non-blank name.
        /// </summary>
        public bool CanShowSortButton => ActiveQuarterView is not null &&
                                         (ActiveQuarterView.HasUploadedGradeData ||
                                          (ActiveQuarterView.IsFinalQuarter && HasUploadedNames &&
                                           Students.Any(student => !string.IsNullOrWhiteSpace(student.Name))));
        /// <summary>
        /// The remarks button appears only where sorting is possible and no remarks are configured
        /// yet for the current context.
        /// </summary>
        public bool CanShowEditRemarksButton => CanShowSortButton && !HasConfiguredRemarksForActiveContext;
        public bool CanShowEditButton => HasUploadedNames && Students.Any(student => !string.IsNullOrWhiteSpace(student.Name));
        /// <summary>
        /// Adding a student is blocked on the final view and needs uploaded names with at least one
        /// non-blank student.
        /// </summary>
        public bool CanShowAddStudentButton =>
            SelectedQuarterIndex != 4 &&
            HasUploadedNames &&
            Students.Any(student => !string.IsNullOrWhiteSpace(student.Name));
        public int AdvisoryMaleStudentsCount => Students.Count(student => !student.IsFemale);
        public int AdvisoryFemaleStudentsCount => Students.Count(student => student.IsFemale);
        public string ClassAdvisoryEditButtonLabel => IsClassAdvisoryEditMode ? "Edit" : "Edit Student";
        public bool CanUseClassAdvisorySecondaryActions => !IsClassAdvisoryEditMode;
        /// <summary>
        /// True while any of the four quarter views or the class record is uploading names.
        /// </summary>
        public bool IsUploadingNames => Q1View.IsUploadingNames || Q2View.IsUploadingNames || Q3View.IsUploadingNames || Q4View.IsUploadingNames || IsClassRecordUploadingNames;
        /// <summary>
        /// Renaming needs exactly one selected student; zero or several disable it.
        /// </summary>
        public bool CanEditSelectedStudentName => _selectedEditStudents.Count == 1;
        public bool ShowEditGradeControls => ActiveQuarterView is not null && !ActiveQuarterView.IsFinalQuarter;
        public bool CanClearSelectedQuarterData => ActiveQuarterView is not null && !ActiveQuarterView.IsFinalQuarter;
        public string SelectedQuarterDataLabel =>
            CanClearSelectedQuarterData ? $"Delete {ActiveQuarterLabel} Data" : $"Delete Selected {AcademicPeriodName} Data";
        public string FactoryResetRequiredText => "RESET ALL DATA";
        public bool IsFactoryResetEnabled => CanUseFactoryReset();
        public string FactoryResetToolTip => IsFactoryResetEnabled
            ? "Remove all saved class data and start over."
            : "Premium Account is required to use Factory Reset.";
        /// <summary>
        /// The typed text must equal "RESET ALL DATA" after trimming, with case counted. " RESET
        /// ALL DATA " passes, but "reset all data" fails, and null is read as empty.
        /// </summary>
        public bool CanConfirmFactoryReset =>
            string.Equals((FactoryResetConfirmationText ?? string.Empty).Trim(), FactoryResetRequiredText, StringComparison.Ordinal);
        public Action<string>? ThemeChanged { get; set; }
        public Action? FactoryResetCompleted { get; set; }
        public string SettingsCloseButtonLabel => "Close";
        public bool IsEditingFinalRemarks => SelectedQuarterIndex == 4;
        /// <summary>
        /// The final view uses the final-grade remarks configuration; every other view shares the
        /// quarter configuration.
        /// </summary>
        public bool HasConfiguredRemarksForActiveContext => IsEditingFinalRemarks
            ? HasConfiguredFinalRemarks
            : HasConfiguredQuarterRemarks;
        public string RemarksEditorTitle => IsEditingFinalRemarks
            ? "Edit Final Grade Remarks"
            : $"Edit {AcademicPeriodName} Remarks";
        public string RemarksEditorDescription => IsEditingFinalRemarks
            ? "Set the descriptive ratings and grade ranges used by the Final Grade tab."
            : $"Set the descriptive ratings and grade ranges used by {AcademicPeriodRangeLabel}.";
        public string SettingsRemarksTitle => IsEditingFinalRemarks
            ? "Final Grade Remarks"
            : $"{AcademicPeriodName} Remarks";
        public string SettingsRemarksDescription => IsEditingFinalRemarks
            ? "Final Grade uses its own remarks configuration, separate from the regular " + AcademicPeriodNameLower + " tabs."
            : $"{AcademicPeriodRangeLabel} share the same remarks configuration.";
        /// <summary>
        /// Only rules 3 to 8 have visibility flags, and adding stops at 8 rules.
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
        /// Raises change notifications for the two labels built from grade and section; call it
        /// after either value changes.
        /// </summary>
        public void RefreshClassIdentityDisplay()
        {
            OnPropertyChanged(nameof(ClassInfoLabel));
            OnPropertyChanged(nameof(PageSubtitle));
        }

        /// <summary>
        /// Runs the setup steps one after another with no checks in between, so each step works on
        /// the state the earlier ones left. Deletable subject options are refreshed last, after
        /// class record final grades are linked in.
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
}
