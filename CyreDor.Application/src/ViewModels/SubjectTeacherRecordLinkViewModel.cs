/*
 * Lets an adviser link subject teacher class records to an advisory class and keeps those links in
 * a per-user store. The observable list of link rows is filled from the store once at
 * construction, and after each change the whole list is written back through SaveRecords. Adding a
 * link checks the input and then updates a matching row or creates a new one. It then tries to
 * fill that row from the second MainViewModel's local class record, saves, and starts an online
 * pull that it does not await. Class name, class code and learner count are recomputed from the
 * adviser setup on every read. Property-change events from that setup re-raise these values and
 * rebuild the subject choices.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Application.Services;

namespace CyreDor.Application.ViewModels;

public sealed partial class SubjectTeacherRecordLinkViewModel : ObservableObject
{
    /// <summary>
    /// Supplies grade level, section, students and template subjects. All class identity and
    /// subject options are derived from it.
    /// </summary>
    private readonly MainViewModel adviserSetup;
    /// <summary>
    /// Only used to build a subject teacher record for a given link code, which is the "local"
    /// source of linked data.
    /// </summary>
    private readonly MainViewModel subjectTeacherClassRecordSetup;
    /// <summary>
    /// Loaded once per instance. SaveRecords replaces its Records list and writes it out, so it
    /// always mirrors LinkedRecords after a save.
    /// </summary>
    private readonly SubjectTeacherRecordLinkStore store;

    [ObservableProperty]
    private string selectedSubject = string.Empty;

    [ObservableProperty]
    private string teacherName = string.Empty;

    [ObservableProperty]
    private string subjectTeacherLinkCode = string.Empty;

    [ObservableProperty]
    private string notes = string.Empty;

    [ObservableProperty]
    private SubjectTeacherRecordLinkRow? selectedLinkedRecord;

    [ObservableProperty]
    private string helperText = string.Empty;

    public SubjectTeacherRecordLinkViewModel(MainViewModel adviserSetup, MainViewModel subjectTeacherClassRecordSetup)
    {
        this.adviserSetup = adviserSetup;
        this.subjectTeacherClassRecordSetup = subjectTeacherClassRecordSetup;
        // The store must be loaded here, before LoadRecords reads store.Records.
        store = SubjectTeacherRecordLinkStoreService.LoadForCurrentUser();

        // Adds, removes and clears change the count-based properties, so their change
        // notifications are raised on every collection change.
        LinkedRecords.CollectionChanged += (_, _) =>
        {
            RaiseCollectionProperties();
        };

        adviserSetup.PropertyChanged += OnAdviserSetupPropertyChanged;
        // Students are counted on demand, so any roster change only needs to re-raise the identity
        // properties.
        adviserSetup.Students.CollectionChanged += (_, _) => RefreshClassIdentity();

        // LoadRecords runs first so rows stored without a class code get the current code.
        // RefreshSubjectOptions may then set SelectedSubject, which can prefill TeacherName.
        LoadRecords();
        RefreshSubjectOptions();
    }

    public string PageTitle => "Link Subject Teacher Record";
    public string PageSubtitle => "Connect subject teacher class records to your advisory class using one shared advisory class code.";
    public string AdvisoryClassName => BuildAdvisoryClassName();
    public string AdvisoryClassCode => BuildAdvisoryClassCode();
    /// <summary>
    /// Counts only students with a non-blank name. For example, three rows where one name is blank
    /// give 2.
    /// </summary>
    public int LearnerCount => adviserSetup.Students.Count(student => !string.IsNullOrWhiteSpace(student.Name));
    public int LinkedRecordCount => LinkedRecords.Count;
    public string LinkedRecordCountText => $"{LinkedRecordCount} linked subject records";
    public string LearnerCountText => $"{LearnerCount} learners";
    public bool HasLinkedRecords => LinkedRecords.Count > 0;
    public ObservableCollection<string> SubjectOptions { get; } = [];
    public ObservableCollection<SubjectTeacherRecordLinkRow> LinkedRecords { get; } = [];

    /// <summary>
    /// Re-reads subjects and identity, then pulls local records. Helper text is replaced only when
    /// at least one local record was applied.
    /// </summary>
    public void Refresh()
    {
        RefreshSubjectOptions();
        RefreshClassIdentity();
        var localRecordCount = ApplyLocalSubjectTeacherRecords();
        if (localRecordCount > 0)
        {
            HelperText = $"Loaded {localRecordCount} linked subject record(s) from the local Class Record.";
        }
    }

    /// <summary>
    /// Prefills the teacher from the gradesheet template only while TeacherName is blank, so a
    /// typed name survives later subject changes. A subject that is not in the template leaves the
    /// name as it is.
    /// </summary>
    partial void OnSelectedSubjectChanged(string value)
    {
        var templateSubject = adviserSetup.GetGradesheetTemplateSubjects()
            .FirstOrDefault(subject => string.Equals(subject.SubjectName, value, StringComparison.OrdinalIgnoreCase));

        if (templateSubject is not null && string.IsNullOrWhiteSpace(TeacherName))
        {
            TeacherName = templateSubject.SubjectTeacherName;
        }
    }

    [RelayCommand]
    private void AddLink()
    {
        // NormalizeRequiredText title-cases input, so "math 7" becomes "Math 7". The link code is
        // then upper-cased, so " ab12cd " ends as "AB12CD".
        var subject = NormalizeRequiredText(SelectedSubject);
        var teacher = NormalizeRequiredText(TeacherName);
        var linkCode = NormalizeRequiredText(SubjectTeacherLinkCode).ToUpperInvariant();

        if (string.IsNullOrWhiteSpace(subject))
        {
            HelperText = "Select or type the subject name first.";
            return;
        }

        if (string.IsNullOrWhiteSpace(teacher))
        {
            HelperText = "Enter the subject teacher's name first.";
            return;
        }

        if (string.IsNullOrWhiteSpace(linkCode))
        {
            HelperText = "Enter the subject teacher record link code first.";
            return;
        }

        // A row matches on either subject or link code, both case-insensitively. Entering a known
        // code under a new subject therefore rewrites that row instead of adding one, and when
        // several rows match, the first in list order is edited.
        var existing = LinkedRecords.FirstOrDefault(record =>
            string.Equals(record.SubjectName, subject, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(record.LinkCode, linkCode, StringComparison.OrdinalIgnoreCase));

        if (existing is not null)
        {
            existing.SubjectName = subject;
            existing.TeacherName = teacher;
            existing.LinkCode = linkCode;
            existing.AdvisoryClassCode = AdvisoryClassCode;
            existing.LearnerCount = LearnerCount;
            existing.Status = "Waiting for online sync";
            existing.Notes = Notes.Trim();
            existing.LastSyncedAt = DateTime.Now;
            SelectedLinkedRecord = existing;
            HelperText = $"{subject} link updated.";
        }
        else
        {
            // New rows get a 32-character hex Guid as Id and start out waiting for sync until a
            // local or online source confirms them.
            var row = new SubjectTeacherRecordLinkRow
            {
                Id = Guid.NewGuid().ToString("N"),
                SubjectName = subject,
                TeacherName = teacher,
                LinkCode = linkCode,
                AdvisoryClassCode = AdvisoryClassCode,
                LearnerCount = LearnerCount,
                Status = "Waiting for online sync",
                Notes = Notes.Trim(),
                CreatedAt = DateTime.Now,
                LastSyncedAt = DateTime.Now
            };

            LinkedRecords.Add(row);
            SelectedLinkedRecord = row;
            HelperText = $"{subject} is now linked to {AdvisoryClassName}.";
        }

        // SelectedLinkedRecord was just set to the edited or new row. On success that row becomes
        // "Linked locally" and takes its learner count from the local record.
        var localRecordLinked = TryApplyLocalSubjectTeacherRecord(SelectedLinkedRecord);

        // Only the code and notes are cleared, so subject and teacher stay filled in for the next
        // entry.
        SubjectTeacherLinkCode = string.Empty;
        Notes = string.Empty;
        // Saving after the local apply persists the "Linked locally" status. Counts are re-raised
        // because editing an existing row does not change the collection.
        SaveRecords();
        RaiseCollectionProperties();
        if (localRecordLinked)
        {
            HelperText = $"{subject} is now linked from the local Class Record.";
        }

        // Runs without awaiting and with showResult false, so the helper text set above is not
        // overwritten by the pull.
        _ = PullLinkedRecordsAsync(false);
    }

    [RelayCommand]
    private void RemoveSelectedLink()
    {
        if (SelectedLinkedRecord is null)
        {
            HelperText = "Select a linked subject record to remove.";
            return;
        }

        // The subject name is captured before the selection is cleared, because the message still
        // needs it.
        var subject = SelectedLinkedRecord.SubjectName;
        LinkedRecords.Remove(SelectedLinkedRecord);
        SelectedLinkedRecord = null;
        SaveRecords();
        HelperText = $"{subject} link removed.";
    }

    [RelayCommand]
    private void CopyAdvisoryClassCode()
    {
        // Uses the WPF clipboard, which has to be called on the UI thread that runs these
        // commands.
        System.Windows.Clipboard.SetText(AdvisoryClassCode);
        HelperText = $"Copied Advisory Class Code: {AdvisoryClassCode}";
    }

    [RelayCommand]
    private void CopySelectedLink()
    {
        if (SelectedLinkedRecord is null)
        {
            HelperText = "Select a linked subject record to copy.";
            return;
        }

        // The class name is the current one, but the class code comes from the row and can be out
        // of date until RefreshLinks restamps it.
        System.Windows.Clipboard.SetText(
            $"Advisory Class: {AdvisoryClassName}{Environment.NewLine}" +
            $"Advisory Class Code: {SelectedLinkedRecord.AdvisoryClassCode}{Environment.NewLine}" +
            $"Subject: {SelectedLinkedRecord.SubjectName}{Environment.NewLine}" +
            $"Subject Teacher: {SelectedLinkedRecord.TeacherName}{Environment.NewLine}" +
            $"Link Code: {SelectedLinkedRecord.LinkCode}");

        HelperText = $"Copied {SelectedLinkedRecord.SubjectName} link details.";
    }

    [RelayCommand]
    private async Task RefreshLinks()
    {
        RefreshSubjectOptions();

        // Restamps every row with the current class code and learner count, so rows follow grade
        // or section edits before they are saved and pulled.
        foreach (var record in LinkedRecords)
        {
            record.AdvisoryClassCode = AdvisoryClassCode;
            record.LearnerCount = LearnerCount;
        }

        SaveRecords();
        await PullLinkedRecordsAsync(true);
    }

    private async Task PullLinkedRecordsAsync(bool showResult)
    {
        // Link codes are trimmed, upper-cased, stripped of blanks and de-duplicated, so two rows
        // sharing a code send it only once.
        var linkCodes = LinkedRecords
            .Select(record => record.LinkCode.Trim().ToUpperInvariant())
            .Where(code => !string.IsNullOrWhiteSpace(code))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (linkCodes.Count == 0)
        {
            if (showResult)
            {
                HelperText = "Class identity refreshed. Add a subject teacher link code to load records.";
            }

            return;
        }

        // Local records are applied before the online check, so local results still count when
        // sync is unconfigured, fails or throws.
        var localRecordCount = ApplyLocalSubjectTeacherRecords();
        if (!ExternalSyncService.GetStatus().IsConfigured)
        {
            if (showResult)
            {
                HelperText = localRecordCount > 0
                    ? $"Loaded {localRecordCount} linked subject record(s) from the local Class Record."
                    : "Class identity refreshed, but online sync is not configured. Use a link code from this computer or configure ExternalSyncEndpointUrl.";
            }

            return;
        }

        try
        {
            var pullResult = await ExternalSyncService.PullSubjectTeacherRecordsForAdviserAsync(new ExternalSubjectTeacherRecordPullRequest
            {
                AdvisoryClassCode = AdvisoryClassCode,
                LinkCodes = linkCodes
            });

            if (!pullResult.IsSuccess)
            {
                if (showResult)
                {
                    HelperText = localRecordCount > 0
                        ? $"Loaded {localRecordCount} linked subject record(s) locally. Online sync message: {pullResult.Message}"
                        : pullResult.Message;
                }

                return;
            }

            // Pulled records go into the content store before row statuses change, so a row marked
            // "Linked online" already has stored content.
            SubjectTeacherRecordContentStoreService.UpsertForCurrentUser(pullResult.Records);

            var loadedCodes = pullResult.Records
                .Select(record => record.LinkCode.Trim().ToUpperInvariant())
                .Where(code => !string.IsNullOrWhiteSpace(code))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Rows whose code came back become "Linked online". Blank or waiting rows stay
            // waiting, while "Linked locally" and other statuses are kept when the code was not
            // returned.
            foreach (var row in LinkedRecords)
            {
                if (loadedCodes.Contains(row.LinkCode.Trim().ToUpperInvariant()))
                {
                    row.Status = "Linked online";
                    row.LastSyncedAt = DateTime.Now;
                }
                else if (string.IsNullOrWhiteSpace(row.Status) || row.Status.Contains("waiting", StringComparison.OrdinalIgnoreCase))
                {
                    row.Status = "Waiting for online sync";
                }
            }

            SaveRecords();

            if (showResult)
            {
                // The message prefers the online count, then the local count, and finally the
                // no-records text.
                HelperText = pullResult.Records.Count > 0
                    ? $"Loaded {pullResult.Records.Count} linked subject record(s) from online sync."
                    : localRecordCount > 0
                        ? $"Loaded {localRecordCount} linked subject record(s) from the local Class Record."
                        : "Class identity refreshed. No online subject records found for these links yet.";
            }
        }
        catch
        {
            if (showResult)
            {
                HelperText = localRecordCount > 0
                    ? $"Loaded {localRecordCount} linked subject record(s) locally, but online linked records could not be loaded."
                    : "Class identity refreshed, but online linked records could not be loaded.";
            }
        }
    }

    /// <summary>
    /// Tries every row and saves once, and only if at least one row changed.
    /// </summary>
    private int ApplyLocalSubjectTeacherRecords()
    {
        var appliedCount = 0;
        foreach (var record in LinkedRecords)
        {
            if (TryApplyLocalSubjectTeacherRecord(record))
            {
                appliedCount++;
            }
        }

        if (appliedCount > 0)
        {
            SaveRecords();
        }

        return appliedCount;
    }

    private bool TryApplyLocalSubjectTeacherRecord(SubjectTeacherRecordLinkRow? linkedRecord)
    {
        // Returns false, leaving the row untouched, when the row is null, its code is blank, the
        // build fails, or the build yields null.
        if (linkedRecord is null ||
            string.IsNullOrWhiteSpace(linkedRecord.LinkCode) ||
            !subjectTeacherClassRecordSetup.TryBuildSubjectTeacherRecordForLinkCode(linkedRecord.LinkCode, out var localRecord) ||
            localRecord is null)
        {
            return false;
        }

        SubjectTeacherRecordContentStoreService.UpsertForCurrentUser([localRecord]);
        // Keeps the subject name the user entered and falls back to the local record's subject
        // only when that name is blank.
        linkedRecord.SubjectName = FirstNonWhiteSpace(linkedRecord.SubjectName, localRecord.Subject);
        linkedRecord.AdvisoryClassCode = AdvisoryClassCode;
        // The learner count comes from the local record rather than the adviser roster.
        linkedRecord.LearnerCount = localRecord.StudentCount;
        linkedRecord.Status = "Linked locally";
        linkedRecord.LastSyncedAt = DateTime.Now;
        return true;
    }

    private void LoadRecords()
    {
        LinkedRecords.Clear();
        // A null Records list is treated as empty. Missing Id, class code, status and creation
        // time get defaults, while LastSyncedAt is copied as stored.
        foreach (var record in store.Records ?? [])
        {
            LinkedRecords.Add(new SubjectTeacherRecordLinkRow
            {
                Id = string.IsNullOrWhiteSpace(record.Id) ? Guid.NewGuid().ToString("N") : record.Id,
                SubjectName = record.SubjectName,
                TeacherName = record.TeacherName,
                LinkCode = record.LinkCode,
                AdvisoryClassCode = string.IsNullOrWhiteSpace(record.AdvisoryClassCode) ? AdvisoryClassCode : record.AdvisoryClassCode,
                LearnerCount = record.LearnerCount,
                Status = string.IsNullOrWhiteSpace(record.Status) ? "Waiting for online sync" : record.Status,
                Notes = record.Notes,
                CreatedAt = record.CreatedAt == default ? DateTime.Now : record.CreatedAt,
                LastSyncedAt = record.LastSyncedAt
            });
        }

        RaiseCollectionProperties();
    }

    private void SaveRecords()
    {
        // Builds fresh store rows from the view rows and replaces the whole list, then writes the
        // store on every call.
        store.Records = LinkedRecords.Select(record => new SubjectTeacherRecordLinkStoreRow
        {
            Id = record.Id,
            SubjectName = record.SubjectName,
            TeacherName = record.TeacherName,
            LinkCode = record.LinkCode,
            AdvisoryClassCode = record.AdvisoryClassCode,
            LearnerCount = record.LearnerCount,
            Status = record.Status,
            Notes = record.Notes,
            CreatedAt = record.CreatedAt,
            LastSyncedAt = record.LastSyncedAt
        }).ToList();

        SubjectTeacherRecordLinkStoreService.SaveForCurrentUser(store);
    }

    private void RefreshSubjectOptions()
    {
        var previousSubject = SelectedSubject;
        SubjectOptions.Clear();

        // Subjects are trimmed, blanks dropped and case-variants collapsed to the first one seen.
        // They are then sorted case-insensitively in the current culture.
        var subjects = adviserSetup.GetGradesheetTemplateSubjects()
            .Select(subject => subject.SubjectName.Trim())
            .Where(subject => !string.IsNullOrWhiteSpace(subject))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(subject => subject, StringComparer.CurrentCultureIgnoreCase);

        foreach (var subject in subjects)
        {
            SubjectOptions.Add(subject);
        }

        // A previous choice that still exists is restored, because clearing the options does not
        // clear SelectedSubject.
        if (!string.IsNullOrWhiteSpace(previousSubject) &&
            SubjectOptions.Any(subject => string.Equals(subject, previousSubject, StringComparison.OrdinalIgnoreCase)))
        {
            SelectedSubject = previousSubject;
            return;
        }

        // When the previous choice is gone but was typed in (non-blank), it is left as is. Only a
        // blank selection is set to the first option.
        if (SubjectOptions.Count > 0 && string.IsNullOrWhiteSpace(SelectedSubject))
        {
            SelectedSubject = SubjectOptions[0];
        }
    }

    private void OnAdviserSetupPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Grade, section and roster-version changes affect identity only. The return stops them
        // from also rebuilding subjects.
        if (e.PropertyName is nameof(MainViewModel.GradeLevel) or nameof(MainViewModel.SectionName) or nameof(MainViewModel.StudentListVersion))
        {
            RefreshClassIdentity();
            return;
        }

        // Any adviser property whose name contains "Subject", in any case, rebuilds the subject
        // list.
        if (e.PropertyName?.Contains("Subject", StringComparison.OrdinalIgnoreCase) == true)
        {
            RefreshSubjectOptions();
        }
    }

    private void RefreshClassIdentity()
    {
        OnPropertyChanged(nameof(AdvisoryClassName));
        OnPropertyChanged(nameof(AdvisoryClassCode));
        OnPropertyChanged(nameof(LearnerCount));
        OnPropertyChanged(nameof(LearnerCountText));
    }

    private void RaiseCollectionProperties()
    {
        OnPropertyChanged(nameof(LinkedRecordCount));
        OnPropertyChanged(nameof(LinkedRecordCountText));
        OnPropertyChanged(nameof(HasLinkedRecords));
    }

    /// <summary>
    /// With grade "7" and section "Section A" this gives "Grade 7 - Section A". Grade alone gives
    /// "Grade 7", section alone gives the section, and neither gives "Advisory Class".
    /// </summary>
    private string BuildAdvisoryClassName()
    {
        var grade = adviserSetup.GradeLevel?.Trim();
        var section = adviserSetup.SectionName?.Trim();

        if (!string.IsNullOrWhiteSpace(grade) && !string.IsNullOrWhiteSpace(section))
        {
            return $"Grade {grade} - {section}";
        }

        if (!string.IsNullOrWhiteSpace(grade))
        {
            return $"Grade {grade}";
        }

        return string.IsNullOrWhiteSpace(section) ? "Advisory Class" : section;
    }

    /// <summary>
    /// Joins "ADV" with the grade, section and school-year tokens, dropping blank parts. Grade "7"
    /// and section "St. Anne" give "ADV-7-STANNE-" followed by the school year, and a blank grade
    /// and section leave just "ADV-" plus the school year.
    /// </summary>
    private string BuildAdvisoryClassCode()
    {
        var grade = ToCodeToken(adviserSetup.GradeLevel);
        var section = ToCodeToken(adviserSetup.SectionName);
        var schoolYear = GetCurrentSchoolYearToken();
        var parts = new[]
        {
            "ADV",
            grade,
            section,
            schoolYear
        }.Where(part => !string.IsNullOrWhiteSpace(part));

        return string.Join("-", parts);
    }

    /// <summary>
    /// The school year starts in June. From June to December the current year is the start, and
    /// from January to May the previous year is. The token itself contains a hyphen.
    /// </summary>
    private static string GetCurrentSchoolYearToken()
    {
        var today = DateTime.Today;
        var startYear = today.Month >= 6 ? today.Year : today.Year - 1;
        return $"{startYear}-{startYear + 1}";
    }

    /// <summary>
    /// Upper-cases the value and keeps only letters and digits, so "St. Anne" becomes "STANNE".
    /// Null becomes empty.
    /// </summary>
    private static string ToCodeToken(string? value)
    {
        var token = new string((value ?? string.Empty)
            .Trim()
            .ToUpperInvariant()
            .Where(char.IsLetterOrDigit)
            .ToArray());

        return token;
    }

    /// <summary>
    /// Returns the first non-blank value trimmed, or empty if every value is blank.
    /// </summary>
    private static string FirstNonWhiteSpace(params string[] values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Lower-casing first matters because ToTitleCase leaves all-caps words alone. With it, "MAPEH"
    /// becomes "Mapeh" and "ENGLISH 7" becomes "English 7".
    /// </summary>
    private static string NormalizeRequiredText(string value)
    {
        var normalized = (value ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return string.Empty;
        }

        var culture = CultureInfo.CurrentCulture;
        return culture.TextInfo.ToTitleCase(normalized.ToLower(culture));
    }
}
