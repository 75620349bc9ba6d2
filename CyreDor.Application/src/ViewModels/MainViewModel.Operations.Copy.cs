/*
 * Manages the student roster and class-record setup. It sorts students by gender and then by name,
 * and applies or deletes the edits chosen in the edit popup. It also checks and normalizes the
 * class-record setup rows and builds the payload that carries a subject teacher's class records to
 * an adviser. Edits flow from the popup properties into the first selected student (grades go to
 * every selected student). After an edit, the quarter views are refreshed, the ranking state is
 * saved and the roster events are raised. Class-record rows are normalized, and only complete ones
 * are copied into ConfiguredClassRecordEntries. A row's position in that collection is the class
 * index that the payload and link-code lookups use to fetch its students.
 */
using System.Globalization;
using System.Windows;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Application.Collections;
using CyreDor.Application.Services;
using CyreDor.Core.Models;

namespace CyreDor.Application.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// Rebuilds Students in sorted order. The sort is materialized with ToList first because
    /// Students is its own source, so a lazy query would see an empty collection after Clear.
    /// </summary>
    private void ReorderStudentsAlphabetically()
    {
        var sortedStudents = SortStudentsAlphabetically(Students).ToList();

        // The handler is detached so that clearing and refilling the collection is not seen by
        // OnStudentsCollectionChanged as removals and additions. It is reattached only after the
        // refill.
        Students.CollectionChanged -= OnStudentsCollectionChanged;
        Students.Clear();
        foreach (var student in sortedStudents)
        {
            Students.Add(student);
        }

        Students.CollectionChanged += OnStudentsCollectionChanged;

        // Raised by hand because the handler was detached while the collection changed.
        OnPropertyChanged(nameof(CanShowEditButton));
        OnPropertyChanged(nameof(CanShowAddStudentButton));
    }

    /// <summary>
    /// Males sort first because false orders before true. Ties are broken by last name, first name,
    /// middle initial and then the full Name, all compared case-insensitively in the current
    /// culture. For example, a male "Santos, Ben" comes before a female "Cruz, Ana" even though C
    /// sorts before S.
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

    /// <summary>
    /// Prefers the stored LastName and falls back to the text before the comma in Name when
    /// LastName is blank.
    /// </summary>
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
    /// For " Dela Cruz , Juan " this returns "Dela Cruz". A name with no comma returns the whole
    /// trimmed text, so such a student sorts by the full name as if it were the last name.
    /// </summary>
    private static string GetLastNameFromDisplayName(string? name)
    {
        var trimmed = (name ?? string.Empty).Trim();
        var commaIndex = trimmed.IndexOf(',');
        return commaIndex >= 0 ? trimmed[..commaIndex].Trim() : trimmed;
    }

    /// <summary>
    /// For "Reyes, Maria" this returns "Maria". For "Reyes," the comma is the last character, so
    /// the result is empty, and a name with no comma also gives an empty string.
    /// </summary>
    private static string GetFirstNameFromDisplayName(string? name)
    {
        var trimmed = (name ?? string.Empty).Trim();
        var commaIndex = trimmed.IndexOf(',');
        return commaIndex >= 0 && commaIndex + 1 < trimmed.Length
            ? trimmed[(commaIndex + 1)..].Trim()
            : string.Empty;
    }

    /// <summary>
    /// Closes the popup without applying anything and drops the current selection.
    /// </summary>
    [RelayCommand]
    private void CloseEditStudentPopup()
    {
        IsEditStudentPopupOpen = false;
        ClearEditSelection();
    }

    /// <summary>
    /// Name, gender and status edits apply only to the first selected student and only when
    /// CanEditSelectedStudentName is true. A grade edit applies to every selected student. All four
    /// changes are detected first, and the save is refused when none is found.
    /// </summary>
    [RelayCommand]
    private void SaveSelectedStudentChanges()
    {
        if (_selectedEditStudents.Count == 0)
        {
            AppMessageBox.Show(
                "Please select at least one student before editing.",
                "No Student Selected",
                MessageBoxImage.Warning);
            return;
        }

        var trimmedEditName = (EditStudentName ?? string.Empty).Trim();
        // When name editing is not allowed, the original name is empty, and hasNameChange is false
        // anyway.
        var originalName = (CanEditSelectedStudentName ? _selectedEditStudents[0].Name : null)?.Trim() ?? string.Empty;
        // The comparison is case-sensitive after trimming, so changing "juan" to "Juan" counts as
        // a change. A blank entry never counts.
        var hasNameChange = CanEditSelectedStudentName
            && !string.IsNullOrWhiteSpace(trimmedEditName)
            && !string.Equals(trimmedEditName, originalName, StringComparison.CurrentCulture);
        // Any gender value other than "Female" (in any case) means male, and that result is
        // compared with the stored IsFemale flag.
        var hasGenderChange = CanEditSelectedStudentName
            && string.Equals(SelectedEditStudentGender, "Female", StringComparison.OrdinalIgnoreCase) != _selectedEditStudents[0].IsFemale;
        // The grade text is only checked for being non-blank here; it is parsed later, when the
        // change is applied.
        var hasGradeChange = ShowEditGradeControls
            && !string.IsNullOrWhiteSpace(SelectedEditGradeCriterion)
            && !string.IsNullOrWhiteSpace(EditGradeValue);
        var requestedStatus = GetRequestedStudentStatus();
        // Both statuses pass through NormalizeStudentStatus and are then compared ignoring case,
        // so differences in spelling form that the normalizer removes do not count as changes.
        var hasStatusChange = CanEditSelectedStudentName
            && !string.Equals(
                NormalizeStudentStatus(_selectedEditStudents[0].Status),
                NormalizeStudentStatus(requestedStatus),
                StringComparison.OrdinalIgnoreCase);

        if (!hasNameChange && !hasGenderChange && !hasGradeChange && !hasStatusChange)
        {
            AppMessageBox.Show(
                "No changes were made. If you do not want to edit this student, please click Cancel instead.",
                "Nothing To Save",
                MessageBoxImage.Warning);
            return;
        }

        // The new name is split into its parts so that the sort keys match it. The student's
        // class-record collection is then re-sorted to keep its alphabetical order.
        if (hasNameChange)
        {
            _selectedEditStudents[0].Name = trimmedEditName;
            var (lastName, firstName, middleInitial) = ParseStudentNameParts(trimmedEditName);
            _selectedEditStudents[0].LastName = lastName;
            _selectedEditStudents[0].FirstName = firstName;
            _selectedEditStudents[0].MiddleInitial = middleInitial;
            RefreshClassRecordStudentOrderFor(_selectedEditStudents[0]);
        }

        if (hasGenderChange)
        {
            _selectedEditStudents[0].IsFemale = string.Equals(SelectedEditStudentGender, "Female", StringComparison.OrdinalIgnoreCase);
            // The advisory gender counts depend on IsFemale, so they are raised again.
            OnPropertyChanged(nameof(AdvisoryMaleStudentsCount));
            OnPropertyChanged(nameof(AdvisoryFemaleStudentsCount));
        }
        if (hasGradeChange)
        {
            // Parses in the current culture. On failure this returns here, before the refresh,
            // save, popup close and roster events below.
            if (!double.TryParse(EditGradeValue, out var parsedGrade))
            {
                AppMessageBox.Show(
                    "Please enter a valid numeric grade.",
                    "Invalid Grade",
                    MessageBoxImage.Warning);
                return;
            }

            foreach (var selectedStudent in _selectedEditStudents)
            {
                // If no quarter view is active, no grade is set and no message is shown.
                ActiveQuarterView?.TrySetGrade(selectedStudent, SelectedEditGradeCriterion, parsedGrade);
            }
        }

        if (hasStatusChange)
        {
            var selectedStudent = _selectedEditStudents[0];
            selectedStudent.Status = requestedStatus;
            // Clearing the status also clears StatusQuarter. Setting a status records the quarter
            // from GetStatusQuarterForSave and passes that quarter to ClearQuarterDataFrom.
            selectedStudent.StatusQuarter = string.IsNullOrWhiteSpace(requestedStatus)
                ? string.Empty
                : GetStatusQuarterForSave();

            if (!string.IsNullOrWhiteSpace(requestedStatus))
            {
                ClearQuarterDataFrom(selectedStudent, selectedStudent.StatusQuarter);
            }
        }

        // Views are refreshed and the ranking state saved before the popup closes. Both roster
        // events are then raised so listeners rebuild from the updated students.
        RefreshAllQuarterViews();
        SaveClassRankingGradeState();
        IsEditStudentPopupOpen = false;
        ClearEditSelection();
        AdvisoryStudentRosterChanged?.Invoke(this, EventArgs.Empty);
        ClassRecordStudentRosterChanged?.Invoke(this, EventArgs.Empty);
        AppMessageBox.Show(
            "Selected student records were updated successfully.",
            "Edit Saved",
            MessageBoxImage.Information);
    }

    /// <summary>
    /// Re-sorts only the first class-record collection that holds the student and then stops, so
    /// other collections holding the same student keep their order. The sorted list is materialized
    /// before ReplaceRange because it is read from the collection being replaced.
    /// </summary>
    private void RefreshClassRecordStudentOrderFor(Student student)
    {
        foreach (var studentCollection in _classRecordStudentsByIndex.Values)
        {
            if (studentCollection.Contains(student))
            {
                studentCollection.ReplaceRange(SortStudentsAlphabetically(studentCollection).ToList());
                return;
            }
        }
    }

    /// <summary>
    /// Removes the selected students from Students only after the user confirms. Unlike the save
    /// path, only AdvisoryStudentRosterChanged is raised here.
    /// </summary>
    [RelayCommand]
    private void DeleteSelectedStudents()
    {
        if (_selectedEditStudents.Count == 0)
        {
            AppMessageBox.Show(
                "Please select at least one student before deleting.",
                "No Student Selected",
                MessageBoxImage.Warning);
            return;
        }

        var confirmed = AppMessageBox.ShowChoice(
            $"Delete {_selectedEditStudents.Count} selected student(s) from the class list?",
            "Confirm Delete",
            "Delete",
            "Cancel",
            MessageBoxImage.Warning);

        if (!confirmed)
        {
            return;
        }

        // Iterates a snapshot of the selection rather than the live list.
        foreach (var student in _selectedEditStudents.ToList())
        {
            Students.Remove(student);
        }

        SaveClassRankingGradeState();
        RefreshAllQuarterViews();
        IsEditStudentPopupOpen = false;
        ClearEditSelection();
        AdvisoryStudentRosterChanged?.Invoke(this, EventArgs.Empty);
        AppMessageBox.Show(
            "Selected student records were deleted successfully.",
            "Students Deleted",
            MessageBoxImage.Information);
    }

    /// <summary>
    /// In class-record mode, setup depends only on HasClassRecordEntries. Otherwise it needs a
    /// grade level, a section and a first subject.
    /// </summary>
    private bool HasClassSetup() => IsClassRecordMode
        ? HasClassRecordEntries
        : !string.IsNullOrWhiteSpace(GradeLevel)
            && !string.IsNullOrWhiteSpace(SectionName)
            && !string.IsNullOrWhiteSpace(Subject1Name);

    /// <summary>
    /// In the non-class-record mode, saving needs at least three filled subjects, which is stricter
    /// than HasClassSetup.
    /// </summary>
    private bool CanSaveClassSetup() => IsClassRecordMode
        ? CanSaveClassRecordSetup()
        : !string.IsNullOrWhiteSpace(GradeLevel)
            && !string.IsNullOrWhiteSpace(SectionName)
            && GetFilledSubjectCount() >= 3;

    /// <summary>
    /// Fully blank rows are ignored, and any partly filled row blocks the save. At least one
    /// complete row is required. For example, rows [complete, blank] give true, [complete, subject
    /// only] give false, and all-blank rows give false.
    /// </summary>
    private bool CanSaveClassRecordSetup()
    {
        var hasCompleteEntry = false;
        foreach (var entry in ClassRecordEntries)
        {
            var hasAnyMeaningfulValue = !string.IsNullOrWhiteSpace(entry.SubjectName)
                || !string.IsNullOrWhiteSpace(entry.GradeLevel)
                || !string.IsNullOrWhiteSpace(entry.SectionName);

            if (!hasAnyMeaningfulValue)
            {
                continue;
            }

            if (!IsClassRecordEntryComplete(entry))
            {
                return false;
            }

            hasCompleteEntry = true;
        }

        return hasCompleteEntry;
    }

    /// <summary>
    /// True when all three component names are filled and the percentages parse through
    /// TryGetClassRecordComponentPercentages. The parsed values are discarded.
    /// </summary>
    private bool AreClassRecordComponentInputsComplete()
        => !string.IsNullOrWhiteSpace(ClassRecordComponent1Name)
            && !string.IsNullOrWhiteSpace(ClassRecordComponent2Name)
            && !string.IsNullOrWhiteSpace(ClassRecordComponent3Name)
            && TryGetClassRecordComponentPercentages(
                    out _,
                    out _,
                    out _,
                    out _);

    private bool AreEditClassRecordComponentInputsComplete()
        => !string.IsNullOrWhiteSpace(EditClassRecordComponent1Name)
            && !string.IsNullOrWhiteSpace(EditClassRecordComponent2Name)
            && !string.IsNullOrWhiteSpace(EditClassRecordComponent3Name)
            && TryGetEditClassRecordComponentPercentages(
                    out _,
                    out _,
                    out _,
                    out _);

    /// <summary>
    /// Only reports whether the edit assessment weights can be read; their values are discarded.
    /// </summary>
    private bool AreEditClassRecordAssessmentWeightInputsComplete()
        => TryGetEditClassRecordAssessmentWeights(
            out _,
            out _,
            out _,
            out _);

    /// <summary>
    /// A row is complete only when subject, grade level and section are all non-blank.
    /// </summary>
    private static bool IsClassRecordEntryComplete(ClassRecordEntry entry)
        => !string.IsNullOrWhiteSpace(entry.SubjectName)
            && !string.IsNullOrWhiteSpace(entry.GradeLevel)
            && !string.IsNullOrWhiteSpace(entry.SectionName);

    /// <summary>
    /// Normalizes every row and then deletes the rows left fully blank. Removal happens after the
    /// trimming, so a row holding only spaces is treated as blank. Blank percentages get the
    /// defaults 30/50/20 for the three components and 30/30/40 for the assessment weights.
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

        // The rows to remove are collected with ToList first, because removing from the collection
        // while enumerating it would throw.
        foreach (var entry in ClassRecordEntries.Where(entry =>
            string.IsNullOrWhiteSpace(entry.SubjectName)
            && string.IsNullOrWhiteSpace(entry.GradeLevel)
            && string.IsNullOrWhiteSpace(entry.SectionName)).ToList())
        {
            ClassRecordEntries.Remove(entry);
        }

        // The header rows are updated after the removal, and EnsureClassRecordEntryRow runs last
        // so it sees the final set of rows.
        ApplyClassRecordComponentPercentagesToHeaderRows();
        EnsureClassRecordEntryRow();
    }

    /// <summary>
    /// Rebuilds ConfiguredClassRecordEntries from the complete rows only. Pruning of the student
    /// collections is skipped while the setup is being synced from the profile. The remaining calls
    /// then update the selection, students, component settings, headers and link code in this
    /// order.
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
        // The selected index is clamped before SelectedClassRecordEntry is raised, so bindings
        // never read an index past the end.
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
    /// Pairs each configured row with its position, which is the class index used to fetch its
    /// students. It ensures each row has a link code and saves the code store. It then rebuilds the
    /// link-code rows and builds one record per row, dropping records with a blank link code.
    /// Returns null when there are no rows or no records.
    /// </summary>
    private ExternalSubjectTeacherRecordToAdviserSyncPayload? BuildSubjectTeacherRecordToAdviserPayload()
    {
        var configuredItems = ConfiguredClassRecordEntries
            .Select((entry, index) => new { Entry = entry, Index = index })
            .Where(item => IsClassRecordEntryComplete(item.Entry))
            .Select(item => new
            {
                item.Entry,
                item.Index,
                Code = EnsureSubjectTeacherRecordCode(item.Entry)
            })
            .ToList();

        if (configuredItems.Count == 0)
        {
            return null;
        }

        // The code store is saved and the link-code rows are rebuilt before the records check, so
        // both change even when null is returned below.
        SubjectTeacherRecordCodeStoreService.SaveForCurrentUser(_subjectTeacherRecordCodeStore);
        SubjectTeacherRecordLinkCodeRows.Clear();
        foreach (var item in configuredItems)
        {
            SubjectTeacherRecordLinkCodeRows.Add(new SubjectTeacherRecordLinkCodeRow(
                item.Code.SubjectName,
                item.Code.GradeLevel,
                item.Code.SectionName,
                item.Code.TeacherName,
                item.Code.LinkCode,
                item.Code.UpdatedAt));
        }

        var records = configuredItems
            .Select(item => BuildSubjectTeacherRecordToAdviserRecord(item.Entry, item.Index, item.Code))
            .Where(record => !string.IsNullOrWhiteSpace(record.LinkCode))
            .ToList();
        if (records.Count == 0)
        {
            return null;
        }

        var exportProfile = ClassRecordExportProfileContextProvider?.Invoke();
        var currentUser = LoginSecurityService.CurrentUser;
        var registeredUser = RegistrationService.LoadRegisteredUser();
        // For username and email the current user is tried before the registered user. For the
        // teacher name, the export profile is tried first, then the registered user's name parts,
        // then the class-record teacher name.
        var payload = new ExternalSubjectTeacherRecordToAdviserSyncPayload
        {
            Teacher = new ExternalSyncTeacher
            {
                Username = FirstNonWhiteSpace(currentUser?.Username, registeredUser?.Username),
                Email = FirstNonWhiteSpace(currentUser?.EmailAddress, registeredUser?.EmailAddress),
                Name = FirstNonWhiteSpace(
                    exportProfile?.TeacherName,
                    BuildSubjectTeacherRecordTeacherName(
                        FirstNonWhiteSpace(registeredUser?.FirstName, currentUser?.FirstName),
                        FirstNonWhiteSpace(registeredUser?.MiddleInitial, currentUser?.MiddleInitial),
                        FirstNonWhiteSpace(registeredUser?.LastName, currentUser?.LastName)),
                    GetCurrentClassRecordTeacherName())
            },
            SchoolInfo = new ExternalClassRecordSchoolInfo
            {
                Region = exportProfile?.Region?.Trim() ?? string.Empty,
                DivisionName = exportProfile?.Division?.Trim() ?? string.Empty,
                SchoolName = exportProfile?.SchoolName?.Trim() ?? string.Empty,
                SchoolId = exportProfile?.SchoolId?.Trim() ?? string.Empty,
                SchoolYear = exportProfile?.SchoolYear?.Trim() ?? string.Empty
            },
            Summary = new ExternalClassRecordSyncSummary
            {
                ClassCount = records.Count,
                TotalStudents = records.Sum(record => record.StudentCount)
            },
            Records = records
        };

        return payload;
    }

    /// <summary>
    /// Normalizes the code by trimming and upper-casing it, so " ab12 " is looked up as "AB12". It
    /// finds the stored code row, then the complete configured row whose record key matches that
    /// row's RecordKey. Returns true only if a record was built with a non-blank link code.
    /// </summary>
    public bool TryBuildSubjectTeacherRecordForLinkCode(string? linkCode, out ExternalSubjectTeacherRecordToAdviserRecord? record)
    {
        record = null;
        var normalizedLinkCode = (linkCode ?? string.Empty).Trim().ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(normalizedLinkCode))
        {
            return false;
        }

        var codeRow = _subjectTeacherRecordCodeStore.Records
            .FirstOrDefault(row => string.Equals(row.LinkCode?.Trim(), normalizedLinkCode, StringComparison.OrdinalIgnoreCase));
        if (codeRow is null)
        {
            return false;
        }

        var match = ConfiguredClassRecordEntries
            .Select((entry, index) => new { Entry = entry, Index = index })
            .FirstOrDefault(item =>
                IsClassRecordEntryComplete(item.Entry) &&
                string.Equals(BuildSubjectTeacherRecordKey(item.Entry), codeRow.RecordKey, StringComparison.OrdinalIgnoreCase));
        if (match is null)
        {
            return false;
        }

        record = BuildSubjectTeacherRecordToAdviserRecord(match.Entry, match.Index, codeRow);
        return !string.IsNullOrWhiteSpace(record.LinkCode);
    }

    /// <summary>
    /// Students come from the picker for this class index, and those without a name are dropped.
    /// The gender counts are therefore taken from the same filtered list as StudentCount.
    /// </summary>
    private ExternalSubjectTeacherRecordToAdviserRecord BuildSubjectTeacherRecordToAdviserRecord(
        ClassRecordEntry entry,
        int classIndex,
        SubjectTeacherRecordCodeStoreRow codeRow)
    {
        var students = GetClassRecordStudentsForPicker(classIndex)
            .Where(HasStudentName)
            .ToList();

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
            Components = BuildSubjectTeacherRecordComponents(entry),
            Students = students
                .Select((student, index) => BuildSubjectTeacherRecordStudent(student, index))
                .ToList()
        };
    }

    /// <summary>
    /// Builds up to three components in their fixed order and drops any whose trimmed name is
    /// blank, so the list can hold zero to three items.
    /// </summary>
    private static List<ExternalClassRecordComponent> BuildSubjectTeacherRecordComponents(ClassRecordEntry entry)
    {
        return new[]
            {
                new ExternalClassRecordComponent
                {
                    Name = entry.Component1Name.Trim(),
                    Percentage = entry.Component1Percentage.Trim()
                },
                new ExternalClassRecordComponent
                {
                    Name = entry.Component2Name.Trim(),
                    Percentage = entry.Component2Percentage.Trim()
                },
                new ExternalClassRecordComponent
                {
                    Name = entry.Component3Name.Trim(),
                    Percentage = entry.Component3Percentage.Trim()
                }
            }
            .Where(component => !string.IsNullOrWhiteSpace(component.Name))
            .ToList();
    }

    /// <summary>
    /// Uses the stored name parts and re-parses Name only when both the last and first names are
    /// blank. Number is the list position plus one in the invariant culture, so index 0 becomes
    /// "1". The ToList calls give the payload new lists rather than the student's own.
    /// </summary>
    private static ExternalSubjectTeacherRecordStudent BuildSubjectTeacherRecordStudent(Student student, int index)
    {
        var lastName = student.LastName.Trim();
        var firstName = student.FirstName.Trim();
        var middleInitial = student.MiddleInitial.Trim();

        if (string.IsNullOrWhiteSpace(lastName) && string.IsNullOrWhiteSpace(firstName))
        {
            var parsed = ParseStudentNameParts(student.Name);
            lastName = parsed.Item1;
            firstName = parsed.Item2;
            middleInitial = parsed.Item3;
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
    /// If the normalized grade level is "7" and the section is " Rizal ", the result is "Grade 7 -
    /// Rizal". A blank grade level returns just the section, and a blank section returns "Grade 7".
    /// </summary>
    private static string BuildSubjectTeacherRecordGradeSection(string? gradeLevel, string? sectionName)
    {
        var normalizedGradeLevel = NormalizeSubjectTeacherRecordGradeLevel(gradeLevel);
        var normalizedSection = (sectionName ?? string.Empty).Trim();
        var gradeText = string.IsNullOrWhiteSpace(normalizedGradeLevel)
            ? string.Empty
            : "Grade " + normalizedGradeLevel;

        if (string.IsNullOrWhiteSpace(gradeText))
        {
            return normalizedSection;
        }

        return string.IsNullOrWhiteSpace(normalizedSection)
            ? gradeText
            : gradeText + " - " + normalizedSection;
    }
}
