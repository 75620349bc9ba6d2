/*
 * Provides roster and class-record operations for the main view model: sorting students, saving or
 * deleting edits from the edit popup, checking whether class setup can be saved, normalizing class
 * record entries, and building the records a subject teacher sends to an adviser by link code.
 * Saving applies name, gender and status changes to the first selected student only, applies a
 * grade to every selected student, then refreshes quarter views, persists state and raises roster
 * events. Payload building gives each complete configured entry a link code, saves the code store,
 * rebuilds the link-code rows and turns each entry's named students into export records.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Application.Collections;
using CyreDor.Application.Services;
using CyreDor.Core.Models;
using Microsoft.Win32;

namespace CyreDor.Application.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// Rebuilds Students in sorted order in place. OnStudentsCollectionChanged is detached during
    /// the Clear and the Adds so it does not run for these intermediate changes. Because it did not
    /// run, the two button-visibility properties are raised by hand after reattaching.
    /// </summary>
    private void ReorderStudentsAlphabetically()
    {
        // ToList is required here. OrderBy is lazy, so without it the query would first read
        // Students inside the foreach, after Clear, and every student would be lost.
        var orderedStudents = SortStudentsAlphabetically(Students).ToList();

        Students.CollectionChanged -= OnStudentsCollectionChanged;
        Students.Clear();

        foreach (var student in orderedStudents)
        {
            Students.Add(student);
        }

        Students.CollectionChanged += OnStudentsCollectionChanged;
        OnPropertyChanged(nameof(CanShowEditButton));
        OnPropertyChanged(nameof(CanShowAddStudentButton));
    }

    /// <summary>
    /// OrderBy on a bool puts false before true, so all male students come before all female ones.
    /// After that the keys are last name, first name, middle initial and full Name, each compared
    /// case-insensitively in the current culture. Blank name parts fall back to parts split from
    /// Name. Example: a female "Cruz, Ana" sorts after a male "Santos, Ben".
    /// </summary>
    private static IEnumerable<Student> SortStudentsAlphabetically(IEnumerable<Student> students)
    {
        return students
        .OrderBy(student => student.IsFemale)
        .ThenBy(student => GetStudentAlphabeticalLastName(student), StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(student => GetStudentAlphabeticalFirstName(student), StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(student => student.MiddleInitial ?? string.Empty, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(student => student.Name ?? string.Empty, StringComparer.CurrentCultureIgnoreCase);
    }

    private static string GetStudentAlphabeticalLastName(Student student)
    {
        return string.IsNullOrWhiteSpace(student.LastName)
            ? GetLastNameFromDisplayName(student.Name)
            : student.LastName.Trim();
    }

    private static string GetStudentAlphabeticalFirstName(Student student)
    {
        return string.IsNullOrWhiteSpace(student.FirstName)
            ? GetFirstNameFromDisplayName(student.Name)
            : student.FirstName.Trim();
    }

    /// <summary>
    /// Returns the trimmed text before the first comma, or the whole trimmed name when there is no
    /// comma. Example: " Reyes , Jose M. " gives "Reyes", and null gives an empty string.
    /// </summary>
    private static string GetLastNameFromDisplayName(string? name)
    {
        var cleanName = (name ?? string.Empty).Trim();
        var commaIndex = cleanName.IndexOf(',');

        return commaIndex < 0
            ? cleanName
            : cleanName[..commaIndex].Trim();
    }

    /// <summary>
    /// Returns the trimmed text after the first comma. It returns empty when there is no comma or
    /// the comma is the last character. Example: "Reyes, Jose M." gives "Jose M.", so the middle
    /// part stays in this sort key.
    /// </summary>
    private static string GetFirstNameFromDisplayName(string? name)
    {
        var cleanName = (name ?? string.Empty).Trim();
        var commaIndex = cleanName.IndexOf(',');

        return commaIndex < 0 || commaIndex + 1 >= cleanName.Length
            ? string.Empty
            : cleanName[(commaIndex + 1)..].Trim();
    }

    /// <summary>
    /// Acts as the cancel path: closes the popup and clears the selection without changing any
    /// student.
    /// </summary>
    [RelayCommand]
    private void CloseEditStudentPopup()
    {
        IsEditStudentPopupOpen = false;
        ClearEditSelection();
    }

    /// <summary>
    /// Validates the selection, works out which kinds of change were requested, and rejects the
    /// save when none apply. It then parses the grade and applies each change. Name, gender and
    /// status are read from and written to _selectedEditStudents[0] only, and only when
    /// CanEditSelectedStudentName is true.
    /// </summary>
    [RelayCommand]
    private void SaveSelectedStudentChanges()
    {
        if (_selectedEditStudents.Count == 0)
        {
            AppMessageBox.Show(
                "Please select at least one student before editing.",
                "No Student Selected",
                System.Windows.MessageBoxImage.Warning);
            return;
        }

        // A blank name field never counts as a name change. The comparison is case-sensitive in
        // the current culture, so changing "ana" to "Ana" is a change.
        var trimmedName = EditStudentName?.Trim() ?? string.Empty;
        var originalName = CanEditSelectedStudentName ? (_selectedEditStudents[0].Name?.Trim() ?? string.Empty) : string.Empty;
        var hasNameChange = CanEditSelectedStudentName
            && !string.IsNullOrWhiteSpace(trimmedName)
            && !string.Equals(trimmedName, originalName, StringComparison.CurrentCulture);

        // Any SelectedEditStudentGender other than "Female" (matched case-insensitively) means
        // male. The change is judged only against the first selected student.
        var currentIsFemale = _selectedEditStudents[0].IsFemale;
        var hasGenderChange = CanEditSelectedStudentName
            && string.Equals(SelectedEditStudentGender, "Female", StringComparison.OrdinalIgnoreCase) != currentIsFemale;

        // A grade change is assumed whenever a criterion and a value are both entered. It is not
        // compared with any grade already stored.
        var hasGradeChange = ShowEditGradeControls
            && !string.IsNullOrWhiteSpace(SelectedEditGradeCriterion)
            && !string.IsNullOrWhiteSpace(EditGradeValue);

        // Both statuses are normalized before they are compared case-insensitively. The raw
        // requestedStatus, not the normalized key, is what gets stored.
        var requestedStatus = GetRequestedStudentStatus();
        var currentStatus = NormalizeStudentStatus(_selectedEditStudents[0].Status);
        var requestedStatusKey = NormalizeStudentStatus(requestedStatus);
        var hasStatusChange = CanEditSelectedStudentName
            && !string.Equals(currentStatus, requestedStatusKey, StringComparison.OrdinalIgnoreCase);

        if (!hasNameChange && !hasGenderChange && !hasGradeChange && !hasStatusChange)
        {
            AppMessageBox.Show(
                "No changes were made. If you do not want to edit this student, please click Cancel instead.",
                "Nothing To Save",
                System.Windows.MessageBoxImage.Warning);
            return;
        }

        // The grade is parsed with the current culture, so the decimal separator follows the
        // user's locale. It is checked before any student is changed.
        var parsedGrade = 0d;
        if (hasGradeChange && !double.TryParse(EditGradeValue, out parsedGrade))
        {
            AppMessageBox.Show(
                "Please enter a valid numeric grade.",
                "Invalid Grade",
                System.Windows.MessageBoxImage.Warning);
            return;
        }

        if (hasNameChange)
        {
            // Besides storing the trimmed name, it re-splits the name into parts so that sorting
            // and export use the new parts. It then re-sorts the class record list that holds this
            // student.
            _selectedEditStudents[0].Name = trimmedName;
            var parsedName = ParseStudentNameParts(trimmedName);
            _selectedEditStudents[0].LastName = parsedName.LastName;
            _selectedEditStudents[0].FirstName = parsedName.FirstName;
            _selectedEditStudents[0].MiddleInitial = parsedName.MiddleInitial;
            RefreshClassRecordStudentOrderFor(_selectedEditStudents[0]);
        }

        if (hasGenderChange)
        {
            _selectedEditStudents[0].IsFemale = string.Equals(SelectedEditStudentGender, "Female", StringComparison.OrdinalIgnoreCase);
            // Male and female counts are raised by hand because IsFemale is set directly on the
            // student.
            OnPropertyChanged(nameof(AdvisoryMaleStudentsCount));
            OnPropertyChanged(nameof(AdvisoryFemaleStudentsCount));
        }

        if (hasGradeChange)
        {
            // The same parsed grade goes to every selected student under one criterion. When
            // ActiveQuarterView is null, no grade is written, and the TrySetGrade result is not
            // checked.
            foreach (var student in _selectedEditStudents)
            {
                ActiveQuarterView?.TrySetGrade(student, SelectedEditGradeCriterion!, parsedGrade);
            }
        }

        if (hasStatusChange)
        {
            // A non-blank status records the quarter from GetStatusQuarterForSave and clears that
            // student's quarter data from that quarter. A blank status empties StatusQuarter and
            // clears no data.
            var student = _selectedEditStudents[0];
            student.Status = requestedStatus;
            student.StatusQuarter = string.IsNullOrWhiteSpace(requestedStatus) ? string.Empty : GetStatusQuarterForSave();

            if (!string.IsNullOrWhiteSpace(requestedStatus))
            {
                ClearQuarterDataFrom(student, student.StatusQuarter);
            }
        }

        // The same closing sequence runs after any accepted edit: refresh views, persist grade
        // state, close the popup, clear the selection, raise both roster events, then confirm.
        RefreshAllQuarterViews();
        SaveClassRankingGradeState();
        IsEditStudentPopupOpen = false;
        ClearEditSelection();
        AdvisoryStudentRosterChanged?.Invoke(this, EventArgs.Empty);
        ClassRecordStudentRosterChanged?.Invoke(this, EventArgs.Empty);

        AppMessageBox.Show(
            "Selected student records were updated successfully.",
            "Edit Saved",
            System.Windows.MessageBoxImage.Information);
    }

    /// <summary>
    /// Finds the first class record collection that contains the student, re-sorts it with the
    /// roster ordering through ReplaceRange, and stops. Collections that do not hold the student
    /// are left untouched.
    /// </summary>
    private void RefreshClassRecordStudentOrderFor(Student student)
    {
        foreach (var studentCollection in _classRecordStudentsByIndex.Values)
        {
            if (!studentCollection.Contains(student))
            {
                continue;
            }

            studentCollection.ReplaceRange(SortStudentsAlphabetically(studentCollection).ToList());
            break;
        }
    }

    /// <summary>
    /// Asks for confirmation with the selection count, then removes each selected student from
    /// Students.
    /// </summary>
    [RelayCommand]
    private void DeleteSelectedStudents()
    {
        if (_selectedEditStudents.Count == 0)
        {
            AppMessageBox.Show(
                "Please select at least one student before deleting.",
                "No Student Selected",
                System.Windows.MessageBoxImage.Warning);
            return;
        }

        var result = AppMessageBox.ShowChoice(
            $"Delete {_selectedEditStudents.Count} selected student(s) from the class list?",
            "Confirm Delete",
            "Delete",
            "Cancel",
            System.Windows.MessageBoxImage.Warning);

        if (!result)
        {
            return;
        }

        // Iterates over a copy, so the loop is not affected if removing a student changes
        // _selectedEditStudents.
        foreach (var student in _selectedEditStudents.ToList())
        {
            Students.Remove(student);
        }

        // Here state is saved before views are refreshed, and only AdvisoryStudentRosterChanged is
        // raised.
        SaveClassRankingGradeState();
        RefreshAllQuarterViews();
        IsEditStudentPopupOpen = false;
        ClearEditSelection();
        AdvisoryStudentRosterChanged?.Invoke(this, EventArgs.Empty);

        AppMessageBox.Show(
            "Selected student records were deleted successfully.",
            "Students Deleted",
            System.Windows.MessageBoxImage.Information);
    }

    /// <summary>
    /// In class record mode any entry counts as setup. Otherwise grade level, section and the first
    /// subject must all be non-blank.
    /// </summary>
    private bool HasClassSetup()
    {
        return IsClassRecordMode
            ? HasClassRecordEntries
            : !string.IsNullOrWhiteSpace(GradeLevel) && !string.IsNullOrWhiteSpace(SectionName) && !string.IsNullOrWhiteSpace(Subject1Name);
    }

    /// <summary>
    /// Saving advisory setup needs at least three filled subjects, which is stricter than
    /// HasClassSetup, where only Subject1Name is required.
    /// </summary>
    private bool CanSaveClassSetup()
    {
        if (!IsClassRecordMode)
        {
            return !string.IsNullOrWhiteSpace(GradeLevel) && !string.IsNullOrWhiteSpace(SectionName) && GetFilledSubjectCount() >= 3;
        }

        return CanSaveClassRecordSetup();
    }

    /// <summary>
    /// Rows with all three fields blank are ignored. A row with any text must be complete, and at
    /// least one complete row is needed. Example: [complete, blank] gives true, [complete, "Math"
    /// only] gives false, and [blank] gives false. hasPartialEntry becomes true only after a
    /// complete row is seen.
    /// </summary>
    private bool CanSaveClassRecordSetup()
    {
        var hasPartialEntry = false;

        foreach (var entry in ClassRecordEntries)
        {
            var hasText = !string.IsNullOrWhiteSpace(entry.SubjectName)
                || !string.IsNullOrWhiteSpace(entry.GradeLevel)
                || !string.IsNullOrWhiteSpace(entry.SectionName);

            if (!hasText)
            {
                continue;
            }

            if (!IsClassRecordEntryComplete(entry))
            {
                return false;
            }

            hasPartialEntry = true;
        }

        return hasPartialEntry;
    }

    /// <summary>
    /// All three component names must be non-blank and the percentages must pass
    /// TryGetClassRecordComponentPercentages. The parsed values are discarded.
    /// </summary>
    private bool AreClassRecordComponentInputsComplete()
    {
        return !string.IsNullOrWhiteSpace(ClassRecordComponent1Name)
            && !string.IsNullOrWhiteSpace(ClassRecordComponent2Name)
            && !string.IsNullOrWhiteSpace(ClassRecordComponent3Name)
            && TryGetClassRecordComponentPercentages(out _, out _, out _, out _);
    }

    private bool AreEditClassRecordComponentInputsComplete()
    {
        return !string.IsNullOrWhiteSpace(EditClassRecordComponent1Name)
            && !string.IsNullOrWhiteSpace(EditClassRecordComponent2Name)
            && !string.IsNullOrWhiteSpace(EditClassRecordComponent3Name)
            && TryGetEditClassRecordComponentPercentages(out _, out _, out _, out _);
    }

    private bool AreEditClassRecordAssessmentWeightInputsComplete()
    {
        return TryGetEditClassRecordAssessmentWeights(out _, out _, out _, out _);
    }

    private static bool IsClassRecordEntryComplete(ClassRecordEntry entry)
    {
        return !string.IsNullOrWhiteSpace(entry.SubjectName)
            && !string.IsNullOrWhiteSpace(entry.GradeLevel)
            && !string.IsNullOrWhiteSpace(entry.SectionName);
    }

    /// <summary>
    /// Trims every entry, fills blank component names through NormalizeClassRecordComponentName and
    /// fills blank percentages with defaults. Component defaults are 30/50/20 and assessment
    /// defaults are 30/30/40, so each set totals 100. Rows left fully blank are then removed before
    /// header rows are updated and an entry row is ensured.
    /// </summary>
    private void NormalizeClassRecordEntries()
    {
        foreach (var entry in ClassRecordEntries)
        {
            entry.SubjectName = NormalizeSubjectName(entry.SubjectName);
            entry.GradeLevel = (entry.GradeLevel ?? string.Empty).Trim();
            entry.SectionName = (entry.SectionName ?? string.Empty).Trim();
            entry.Component1Name = NormalizeClassRecordComponentName(entry.Component1Name, "Written/ Oral Works", "WRITTEN WORKS");
            entry.Component2Name = NormalizeClassRecordComponentName(entry.Component2Name, "Product/ Performance Tasks", "PERFORMANCE TASKS");
            entry.Component3Name = NormalizeClassRecordComponentName(entry.Component3Name, "Summative Tests and Term Examinations", "QUARTERLY ASSESSMENT");
            entry.Component1Percentage = string.IsNullOrWhiteSpace(entry.Component1Percentage) ? "30" : NormalizeClassRecordPercentageText(entry.Component1Percentage);
            entry.Component2Percentage = string.IsNullOrWhiteSpace(entry.Component2Percentage) ? "50" : NormalizeClassRecordPercentageText(entry.Component2Percentage);
            entry.Component3Percentage = string.IsNullOrWhiteSpace(entry.Component3Percentage) ? "20" : NormalizeClassRecordPercentageText(entry.Component3Percentage);
            entry.AssessmentSt1Percentage = string.IsNullOrWhiteSpace(entry.AssessmentSt1Percentage) ? "30" : NormalizeClassRecordPercentageText(entry.AssessmentSt1Percentage);
            entry.AssessmentSt2Percentage = string.IsNullOrWhiteSpace(entry.AssessmentSt2Percentage) ? "30" : NormalizeClassRecordPercentageText(entry.AssessmentSt2Percentage);
            entry.AssessmentTePercentage = string.IsNullOrWhiteSpace(entry.AssessmentTePercentage) ? "40" : NormalizeClassRecordPercentageText(entry.AssessmentTePercentage);
        }

        // The ToList snapshot means removing entries does not alter the sequence being enumerated.
        foreach (var entry in ClassRecordEntries
            .Where(entry => string.IsNullOrWhiteSpace(entry.SubjectName)
                && string.IsNullOrWhiteSpace(entry.GradeLevel)
                && string.IsNullOrWhiteSpace(entry.SectionName))
            .ToList())
        {
            ClassRecordEntries.Remove(entry);
        }

        ApplyClassRecordComponentPercentagesToHeaderRows();
        EnsureClassRecordEntryRow();
    }

    /// <summary>
    /// ConfiguredClassRecordEntries keeps only complete entries, in their original order. Positions
    /// in this list serve as the class index in later lookups. Student collections are not pruned
    /// while setup is being synced from the profile. The selected index is clamped before
    /// SelectedClassRecordEntry is raised.
    /// </summary>
    private void RefreshConfiguredClassRecordEntries()
    {
        ConfiguredClassRecordEntries.Clear();

        foreach (var entry in ClassRecordEntries.Where(IsClassRecordEntryComplete))
        {
            ConfiguredClassRecordEntries.Add(entry);
        }

        if (!_isSyncingClassRecordSetupFromProfile)
        {
            PruneClassRecordStudentCollections();
        }

        OnPropertyChanged(nameof(HasConfiguredClassRecordEntries));
        OnPropertyChanged(nameof(ClassRecordHeaderContextText));
        EnsureSelectedClassRecordIndexInRange();
        OnPropertyChanged(nameof(SelectedClassRecordEntry));
        SeedAdvisoryClassListIntoEmptyClassRecordTabs();
        RefreshCurrentClassRecordStudents();
        NotifyClassRecordComponentSettingsChanged();
        NotifyClassRecordAssessmentWeightsChanged();
        ApplyClassRecordComponentPercentagesToHeaderRows();
        RefreshSubjectTeacherRecordLinkCode();
    }

    /// <summary>
    /// The index is taken before filtering, so it is the entry's position in
    /// ConfiguredClassRecordEntries. Returns null when no complete entry exists or when no built
    /// record has a link code.
    /// </summary>
    private ExternalSubjectTeacherRecordToAdviserSyncPayload? BuildSubjectTeacherRecordToAdviserPayload()
    {
        var completeEntries = ConfiguredClassRecordEntries
            .Select((entry, index) => new { Entry = entry, Index = index })
            .Where(item => IsClassRecordEntryComplete(item.Entry))
            .Select(item => new
            {
                item.Entry,
                item.Index,
                Code = EnsureSubjectTeacherRecordCode(item.Entry)
            })
            .ToList();

        if (completeEntries.Count == 0)
        {
            return null;
        }

        // Saves the code store only after every entry has passed through
        // EnsureSubjectTeacherRecordCode, then rebuilds the visible link-code rows from those
        // codes.
        SubjectTeacherRecordCodeStoreService.SaveForCurrentUser(_subjectTeacherRecordCodeStore);
        SubjectTeacherRecordLinkCodeRows.Clear();

        foreach (var item in completeEntries)
        {
            SubjectTeacherRecordLinkCodeRows.Add(new SubjectTeacherRecordLinkCodeRow(
                item.Code.SubjectName,
                item.Code.GradeLevel,
                item.Code.SectionName,
                item.Code.TeacherName,
                item.Code.LinkCode,
                item.Code.UpdatedAt));
        }

        // Records with a blank link code are left out of the payload even though their rows were
        // added above.
        var records = completeEntries
            .Select(item => BuildSubjectTeacherRecordToAdviserRecord(item.Entry, item.Index, item.Code))
            .Where(record => !string.IsNullOrWhiteSpace(record.LinkCode))
            .ToList();

        if (records.Count == 0)
        {
            return null;
        }

        // FirstNonWhiteSpace receives its candidates in this order. Username and email try the
        // logged-in account before the registered user. Name parts try the registered user first.
        // The teacher name tries the profile context, then the built name, then the current class
        // record teacher.
        var profileContext = ClassRecordExportProfileContextProvider?.Invoke();
        var currentAccount = LoginSecurityService.CurrentUser;
        var registeredUser = RegistrationService.LoadRegisteredUser();

        return new ExternalSubjectTeacherRecordToAdviserSyncPayload
        {
            Teacher = new ExternalSyncTeacher
            {
                Username = FirstNonWhiteSpace(currentAccount?.Username, registeredUser?.Username),
                Email = FirstNonWhiteSpace(currentAccount?.EmailAddress, registeredUser?.EmailAddress),
                Name = FirstNonWhiteSpace(
                    profileContext?.TeacherName,
                    BuildSubjectTeacherRecordTeacherName(
                        FirstNonWhiteSpace(registeredUser?.FirstName, currentAccount?.FirstName),
                        FirstNonWhiteSpace(registeredUser?.MiddleInitial, currentAccount?.MiddleInitial),
                        FirstNonWhiteSpace(registeredUser?.LastName, currentAccount?.LastName)),
                    GetCurrentClassRecordTeacherName())
            },
            SchoolInfo = new ExternalClassRecordSchoolInfo
            {
                Region = profileContext?.Region?.Trim() ?? string.Empty,
                DivisionName = profileContext?.Division?.Trim() ?? string.Empty,
                SchoolName = profileContext?.SchoolName?.Trim() ?? string.Empty,
                SchoolId = profileContext?.SchoolId?.Trim() ?? string.Empty,
                SchoolYear = profileContext?.SchoolYear?.Trim() ?? string.Empty
            },
            Summary = new ExternalClassRecordSyncSummary
            {
                ClassCount = records.Count,
                TotalStudents = records.Sum(record => record.StudentCount)
            },
            Records = records
        };
    }

    /// <summary>
    /// Normalizes the code by trimming and upper-casing, so " ab12cd " becomes "AB12CD". Returns
    /// false for a blank code, an unknown code, or a code whose record key matches no complete
    /// configured entry. Unlike the payload builder, it does not save the store or touch the
    /// link-code rows.
    /// </summary>
    public bool TryBuildSubjectTeacherRecordForLinkCode(string? linkCode, out ExternalSubjectTeacherRecordToAdviserRecord? record)
    {
        record = null;
        var normalizedLinkCode = (linkCode ?? string.Empty).Trim().ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(normalizedLinkCode))
        {
            return false;
        }

        var codeRow = _subjectTeacherRecordCodeStore.Records.FirstOrDefault(row =>
            string.Equals(row.LinkCode?.Trim(), normalizedLinkCode, StringComparison.OrdinalIgnoreCase));

        if (codeRow is null)
        {
            return false;
        }

        var configuredEntry = ConfiguredClassRecordEntries
            .Select((entry, index) => new { Entry = entry, Index = index })
            .FirstOrDefault(item => IsClassRecordEntryComplete(item.Entry)
                && string.Equals(BuildSubjectTeacherRecordKey(item.Entry), codeRow.RecordKey, StringComparison.OrdinalIgnoreCase));

        if (configuredEntry is null)
        {
            return false;
        }

        record = BuildSubjectTeacherRecordToAdviserRecord(configuredEntry.Entry, configuredEntry.Index, codeRow);
        return !string.IsNullOrWhiteSpace(record.LinkCode);
    }

    /// <summary>
    /// classIndex must be the entry's position in ConfiguredClassRecordEntries, since it selects
    /// the picker students. Only named students are exported. Males are counted as not female, so
    /// MaleStudents plus FemaleStudents equals StudentCount.
    /// </summary>
    private ExternalSubjectTeacherRecordToAdviserRecord BuildSubjectTeacherRecordToAdviserRecord(
        ClassRecordEntry entry,
        int classIndex,
        SubjectTeacherRecordCodeStoreRow codeRow)
    {
        var students = GetClassRecordStudentsForPicker(classIndex)
            .Where(HasStudentName)
            .ToList();
        var components = BuildSubjectTeacherRecordComponents(entry);

        return new ExternalSubjectTeacherRecordToAdviserRecord
        {
            LinkCode = codeRow.LinkCode.Trim().ToUpperInvariant(),
            RecordKey = codeRow.RecordKey.Trim(),
            ClassIndex = classIndex,
            Subject = entry.SubjectName.Trim(),
            GradeLevel = NormalizeSubjectTeacherRecordGradeLevel(entry.GradeLevel),
            Section = entry.SectionName.Trim(),
            GradeSection = BuildSubjectTeacherRecordGradeSection(entry.GradeLevel, entry.SectionName),
            DisplayTitle = entry.ClassRecordDisplayTitle,
            DisplaySubtitle = entry.ClassRecordDisplaySubtitle,
            StudentCount = students.Count,
            MaleStudents = students.Count(student => !student.IsFemale),
            FemaleStudents = students.Count(student => student.IsFemale),
            Components = components,
            Students = students.Select(BuildSubjectTeacherRecordStudent).ToList()
        };
    }

    /// <summary>
    /// Keeps the three components in order and drops any with a blank name. Percentages stay as
    /// trimmed text and are not parsed.
    /// </summary>
    private static List<ExternalClassRecordComponent> BuildSubjectTeacherRecordComponents(ClassRecordEntry entry)
    {
        return new[]
        {
            new ExternalClassRecordComponent { Name = entry.Component1Name.Trim(), Percentage = entry.Component1Percentage.Trim() },
            new ExternalClassRecordComponent { Name = entry.Component2Name.Trim(), Percentage = entry.Component2Percentage.Trim() },
            new ExternalClassRecordComponent { Name = entry.Component3Name.Trim(), Percentage = entry.Component3Percentage.Trim() }
        }.Where(component => !string.IsNullOrWhiteSpace(component.Name)).ToList();
    }

    /// <summary>
    /// Uses the stored name parts and re-parses Name only when both last and first name are blank.
    /// Number is the 1-based index among the exported students, written in invariant culture, so
    /// the third one is "3". The quarter lists are copied with ToList.
    /// </summary>
    private static ExternalSubjectTeacherRecordStudent BuildSubjectTeacherRecordStudent(Student student, int index)
    {
        var lastName = student.LastName.Trim();
        var firstName = student.FirstName.Trim();
        var middleInitial = student.MiddleInitial.Trim();

        if (string.IsNullOrWhiteSpace(lastName) && string.IsNullOrWhiteSpace(firstName))
        {
            var parsedName = ParseStudentNameParts(student.Name);
            lastName = parsedName.LastName;
            firstName = parsedName.FirstName;
            middleInitial = parsedName.MiddleInitial;
        }

        return new ExternalSubjectTeacherRecordStudent
        {
            Number = (index + 1).ToString(CultureInfo.InvariantCulture),
            LastName = lastName,
            FirstName = firstName,
            MiddleInitial = middleInitial,
            Gender = student.IsFemale ? "Female" : "Male",
            FullName = GetClassRecordStudentDisplayName(student),
            Status = student.Status.Trim(),
            StatusQuarter = student.StatusQuarter.Trim(),
            Q1 = student.Q1.ToList(),
            Q2 = student.Q2.ToList(),
            Q3 = student.Q3.ToList(),
            Q4 = student.Q4.ToList(),
            Q1Extra = student.Q1Extra.ToList(),
            Q2Extra = student.Q2Extra.ToList(),
            Q3Extra = student.Q3Extra.ToList(),
            Q4Extra = student.Q4Extra.ToList(),
            FinalGrade = student.Final,
            Remarks = student.Remarks.Trim()
        };
    }

    /// <summary>
    /// A blank normalized grade gives the section alone, and a blank section gives "Grade " plus
    /// the level. When the normalized level is 7 and the section is Rizal, the result is "Grade 7 -
    /// Rizal". Both blank gives an empty string.
    /// </summary>
    private static string BuildSubjectTeacherRecordGradeSection(string gradeLevel, string sectionName)
    {
        var normalizedGradeLevel = NormalizeSubjectTeacherRecordGradeLevel(gradeLevel);
        var normalizedSection = (sectionName ?? string.Empty).Trim();
        var gradeText = string.IsNullOrWhiteSpace(normalizedGradeLevel) ? string.Empty : $"Grade {normalizedGradeLevel}";

        if (string.IsNullOrWhiteSpace(gradeText))
        {
            return normalizedSection;
        }

        return string.IsNullOrWhiteSpace(normalizedSection)
            ? gradeText
            : $"{gradeText} - {normalizedSection}";
    }
}
