/*
 * Keeps a class advisory learner list in step with an external sync service and exports it to a
 * Word template. Any change to the roster, its row collection or four tracked properties of the
 * main view model only marks a sync as pending and bumps a revision counter. A 20-second
 * DispatcherTimer then builds a payload from the named learners and compares its text signature
 * with the last one that synced successfully. The service is called only when that content has
 * changed. SyncToCloudAsync runs the same payload path on demand and reports each outcome as a
 * result. Both paths share the pending, revision and signature fields.
 */
using System.ComponentModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Application.Services;
using CyreDor.Core.Models;
using Microsoft.Win32;

namespace CyreDor.Application.ViewModels;

public sealed class ClassAdvisoryViewModel
{
    private readonly DispatcherTimer externalAutoSyncTimer;
    private static readonly TimeSpan ExternalAutoSyncInterval = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Set by every tracked change. Cleared only when the current content has been synced
    /// successfully or already matches the last synced signature.
    /// </summary>
    private bool externalAutoSyncPending;
    /// <summary>
    /// Stops a later tick from starting a second upload while an awaited one is still running,
    /// because the async void tick handler does not hold the timer back.
    /// </summary>
    private bool externalAutoSyncInProgress;
    /// <summary>
    /// Incremented on every queued change. A sync reads it before awaiting, so any change that
    /// arrives during the upload keeps the pending flag set.
    /// </summary>
    private int externalAutoSyncRevision;
    /// <summary>
    /// Starts empty, and a built signature always contains separators, so the first payload never
    /// matches it and is always sent.
    /// </summary>
    private string lastExternalSyncSignature = string.Empty;

    /// <summary>
    /// Subscriptions are wired before the timer starts, and one sync is queued up front, so the
    /// first tick after 20 seconds tries an initial sync even if nothing changes.
    /// </summary>
    public ClassAdvisoryViewModel(MainViewModel main)
    {
        Main = main;
        ExportOfficialListCommand = new RelayCommand(ExportOfficialList);

        Main.AdvisoryStudentRosterChanged += OnAdvisoryStudentRosterChanged;
        Main.AdvisoryStudentRows.CollectionChanged += (_, _) => QueueAutomaticExternalSync();
        Main.PropertyChanged += OnMainPropertyChanged;

        externalAutoSyncTimer = new DispatcherTimer
        {
            Interval = ExternalAutoSyncInterval
        };
        externalAutoSyncTimer.Tick += OnExternalAutoSyncTimerTick;

        QueueAutomaticExternalSync();
        externalAutoSyncTimer.Start();
    }

    public MainViewModel Main { get; }

    /// <summary>
    /// When this is unset, or returns null, BuildDefaultContext is used for both the export and the
    /// sync payload.
    /// </summary>
    public Func<OfficialListWordExportContext>? WordExportContextProvider { get; set; }
    public IRelayCommand ExportOfficialListCommand { get; }

    private void OnAdvisoryStudentRosterChanged(object? sender, EventArgs e)
    {
        QueueAutomaticExternalSync();
    }

    private void OnMainPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only changes to these four properties queue a sync. All other property notifications are
        // ignored.
        if (e.PropertyName is nameof(MainViewModel.PageSubtitle) or
            nameof(MainViewModel.GradeLevel) or
            nameof(MainViewModel.SectionName) or
            nameof(MainViewModel.StudentListVersion))
        {
            QueueAutomaticExternalSync();
        }
    }

    private void QueueAutomaticExternalSync()
    {
        // Nothing is sent here. A burst of changes collapses into a single attempt at the next
        // tick.
        externalAutoSyncPending = true;
        externalAutoSyncRevision++;
    }

    private async void OnExternalAutoSyncTimerTick(object? sender, EventArgs e)
    {
        await TryRunAutomaticExternalSyncAsync();
    }

    private async System.Threading.Tasks.Task TryRunAutomaticExternalSyncAsync()
    {
        // An early return on any of these checks leaves the pending flag untouched. A sync that
        // was skipped for lack of network, configuration or learners is therefore retried on each
        // later tick.
        if (!externalAutoSyncPending || externalAutoSyncInProgress)
        {
            return;
        }

        if (!NetworkInterface.GetIsNetworkAvailable())
        {
            return;
        }

        if (!ExternalSyncService.GetStatus().IsConfigured)
        {
            return;
        }

        // Null when no row has a name. In that case pending stays set and nothing is sent.
        var payload = TryBuildCurrentExternalSyncPayload();
        if (payload is null)
        {
            return;
        }

        var signature = BuildExternalPayloadSignature(payload);
        // Identical content is not uploaded again. Clearing pending here stops every following
        // tick from rebuilding the same payload.
        if (string.Equals(signature, lastExternalSyncSignature, StringComparison.Ordinal))
        {
            externalAutoSyncPending = false;
            return;
        }

        // Example: the revision is 5 when the upload starts, and two edits during the await raise
        // it to 7. On success, pending stays true because 5 differs from 7, so the next tick sends
        // the newer content. A failed result leaves pending as it was, so the upload is retried.
        var revision = externalAutoSyncRevision;
        externalAutoSyncInProgress = true;
        try
        {
            var result = await ExternalSyncService.SyncAsync(payload);
            if (result.IsSuccess)
            {
                lastExternalSyncSignature = signature;
                externalAutoSyncPending = revision != externalAutoSyncRevision;
            }
        }
        finally
        {
            externalAutoSyncInProgress = false;
        }
    }

    /// <summary>
    /// Manual sync that returns a message instead of failing silently. Unlike the timer path, it
    /// does not consult the in-progress flag and does not compare revisions.
    /// </summary>
    public async System.Threading.Tasks.Task<ExternalSyncResult> SyncToCloudAsync()
    {
        if (!NetworkInterface.GetIsNetworkAvailable())
        {
            return ExternalSyncResult.Fail(
                "No internet connection is available. CyreDor will keep the Official List locally until you sync again.");
        }

        var status = ExternalSyncService.GetStatus();
        if (!status.IsConfigured)
        {
            return ExternalSyncResult.Fail(
                "Official List cloud sync is not configured. Add ExternalSyncEndpointUrl and ExternalSyncSecret to %AppData%\\CyreDor\\activation-config.json.");
        }

        var payload = TryBuildCurrentExternalSyncPayload();
        if (payload is null)
        {
            // An empty roster is reported as a success with zero learners rather than as an error.
            return ExternalSyncResult.Success("No Official List learners to sync.", 0);
        }

        var result = await ExternalSyncService.SyncAsync(payload).ConfigureAwait(false);

        if (result.IsSuccess)
        {
            // Recording the signature and clearing pending keeps the timer from resending the same
            // content right after a manual sync.
            lastExternalSyncSignature = BuildExternalPayloadSignature(payload);
            externalAutoSyncPending = false;
        }

        return result;
    }

    private void ExportOfficialList()
    {
        if (Main.AdvisoryStudentRows.Count == 0)
        {
            AppMessageBox.Show(
                "There are no learners available to export.",
                "Nothing To Export",
                MessageBoxImage.Warning);
            return;
        }

        // A context is resolved once, before the dialog opens, so the suggested file name and the
        // exported content come from the same values.
        var context = WordExportContextProvider?.Invoke() ?? BuildDefaultContext();
        var saveFileDialog = new SaveFileDialog
        {
            Title = "Export Official List",
            Filter = "Word Document (*.docx)|*.docx",
            FileName = BuildFileName(context.GradeSection),
            AddExtension = true,
            DefaultExt = ".docx"
        };

        // ShowDialog returns a nullable bool. Only an explicit true continues, and cancel or close
        // returns without any message.
        if (saveFileDialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // The template is read from a Templates folder under the application base directory,
            // not from the user's chosen location.
            var templatePath = Path.Combine(AppContext.BaseDirectory, "Templates", "Official List.docx");
            if (!File.Exists(templatePath))
            {
                AppMessageBox.Show(
                    "The Official List Word template was not found. Please reinstall CyreDor or restore Templates\\Official List.docx beside the app.",
                    "Template Missing",
                    MessageBoxImage.Warning);
                return;
            }

            // Male and female rows are copied with ToList at this moment, so the export works on a
            // fixed snapshot of both lists.
            OfficialListWordExportService.ExportFromTemplate(
                saveFileDialog.FileName,
                templatePath,
                context,
                Main.AdvisoryMaleStudentRows.ToList(),
                Main.AdvisoryFemaleStudentRows.ToList());
            AppMessageBox.Show(
                "Official List exported successfully to Word.",
                "Export Successful",
                MessageBoxImage.Information,
                saveFileDialog.FileName);
        }
        catch (IOException)
        {
            // The IOException handler comes before the general one, so file-access failures get
            // this specific message while anything else falls through to the generic error.
            AppMessageBox.Show(
                "The Word file is currently open or locked by another app. Please close the document, then try exporting again.",
                "Word File In Use",
                MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            AppMessageBox.Show(
                $"Unable to export the Official List: {ex.Message}",
                "Export Failed",
                MessageBoxImage.Error);
        }
    }

    private OfficialListWordExportContext BuildDefaultContext()
    {
        // Fills the first field from the page subtitle and the third with the text Adviser, and
        // leaves the remaining fields empty.
        return new OfficialListWordExportContext(
            Main.PageSubtitle,
            string.Empty,
            "Adviser",
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty);
    }

    private static string BuildFileName(string gradeSection)
    {
        // Example: " 7/A " is trimmed and becomes "Official List_7/A.docx". The slash is not a
        // valid file name character on Windows, so the loop turns it into "Official
        // List_7-A.docx". A blank value gives "Official List.docx".
        var suffix = string.IsNullOrWhiteSpace(gradeSection)
            ? string.Empty
            : $"_{gradeSection.Trim()}";
        var fileName = $"Official List{suffix}.docx";

        foreach (var invalidCharacter in Path.GetInvalidFileNameChars())
        {
            fileName = fileName.Replace(invalidCharacter, '-');
        }

        return fileName;
    }

    public ExternalOfficialListSyncPayload? BuildBluetoothSyncPayload()
    {
        // Same payload as the cloud sync, including null when no learner has a name.
        return TryBuildCurrentExternalSyncPayload();
    }

    private ExternalOfficialListSyncPayload? TryBuildCurrentExternalSyncPayload()
    {
        // Rows without any name are dropped before counting, so blank rows affect neither the
        // summary totals nor the fallback numbering.
        var students = Main.AdvisoryStudentRows
            .Where(HasStudentName)
            .ToList();

        return students.Count == 0
            ? null
            : BuildExternalSyncPayload(WordExportContextProvider?.Invoke() ?? BuildDefaultContext(), students);
    }

    private static ExternalOfficialListSyncPayload BuildExternalSyncPayload(
        OfficialListWordExportContext context,
        IReadOnlyList<ClassAdvisoryStudentRow> students)
    {
        var account = LoginSecurityService.CurrentUser;
        var registeredUser = RegistrationService.LoadRegisteredUser();
        // The adviser name from the context comes first. After that comes the registered user's
        // name, then the logged-in account's name, and the first one with content is used.
        var teacherName = FirstNonWhiteSpace(
            context.AdviserName,
            BuildTeacherName(
                registeredUser?.FirstName,
                registeredUser?.MiddleInitial,
                registeredUser?.LastName),
            BuildTeacherName(
                account?.FirstName,
                account?.MiddleInitial,
                account?.LastName));

        return new ExternalOfficialListSyncPayload
        {
            Teacher = new ExternalSyncTeacher
            {
                Username = FirstNonWhiteSpace(account?.Username, registeredUser?.Username),
                Email = FirstNonWhiteSpace(account?.EmailAddress, registeredUser?.EmailAddress),
                Name = teacherName
            },
            ClassInfo = new ExternalSyncClassInfo
            {
                GradeSection = context.GradeSection?.Trim() ?? string.Empty,
                SchoolYear = context.SchoolYear?.Trim() ?? string.Empty,
                SchoolName = context.SchoolName?.Trim() ?? string.Empty,
                DivisionName = context.DivisionName?.Trim() ?? string.Empty,
                CityName = context.CityName?.Trim() ?? string.Empty
            },
            Summary = new ExternalSyncSummary
            {
                Total = students.Count,
                Male = students.Count(student => !student.IsFemale),
                Female = students.Count(student => student.IsFemale)
            },
            Students = students
                .Select((student, index) => new ExternalSyncStudent
                {
                    Number = string.IsNullOrWhiteSpace(student.Number)
                        ? (index + 1).ToString()
                        : student.Number.Trim(),
                    LastName = student.LastName.Trim(),
                    FirstName = student.FirstName.Trim(),
                    MiddleInitial = student.MiddleInitial.Trim(),
                    Gender = student.IsFemale ? "Female" : "Male",
                    FullName = BuildStudentDisplayName(student)
                })
                .ToList()
        };
    }

    private static string BuildExternalPayloadSignature(ExternalOfficialListSyncPayload payload)
    {
        // Joins teacher, class and count fields with '|' and each student's fields with ','. A
        // change in any value, in the student order or in the learner count produces a different
        // string.
        var signature = new System.Text.StringBuilder();
        signature.Append(payload.Teacher.Username).Append('|')
            .Append(payload.Teacher.Email).Append('|')
            .Append(payload.Teacher.Name).Append('|')
            .Append(payload.ClassInfo.GradeSection).Append('|')
            .Append(payload.ClassInfo.SchoolYear).Append('|')
            .Append(payload.ClassInfo.SchoolName).Append('|')
            .Append(payload.ClassInfo.DivisionName).Append('|')
            .Append(payload.ClassInfo.CityName).Append('|')
            .Append(payload.Students.Count);

        foreach (var student in payload.Students)
        {
            signature.Append('|')
                .Append(student.Number).Append(',')
                .Append(student.LastName).Append(',')
                .Append(student.FirstName).Append(',')
                .Append(student.MiddleInitial).Append(',')
                .Append(student.Gender).Append(',')
                .Append(student.FullName);
        }

        return signature.ToString();
    }

    private static bool HasStudentName(ClassAdvisoryStudentRow student)
    {
        // A row counts as named if it has a last name, a first name or a name on its source
        // student.
        return !string.IsNullOrWhiteSpace(student.LastName) ||
               !string.IsNullOrWhiteSpace(student.FirstName) ||
               !string.IsNullOrWhiteSpace(student.SourceStudent?.Name);
    }

    private static string BuildStudentDisplayName(ClassAdvisoryStudentRow student)
    {
        // Example: "Cruz", "Ana", "b." gives "Cruz, Ana b.". With a blank last name, the leading
        // ", " is trimmed away, leaving "Ana". With no split name at all, the source student's
        // name is used instead.
        if (!string.IsNullOrWhiteSpace(student.LastName) ||
            !string.IsNullOrWhiteSpace(student.FirstName))
        {
            var middle = string.IsNullOrWhiteSpace(student.MiddleInitial)
                ? string.Empty
                : $" {student.MiddleInitial.Trim().TrimEnd('.')}.";

            return $"{student.LastName.Trim()}, {student.FirstName.Trim()}{middle}".Trim(' ', ',');
        }

        return student.SourceStudent?.Name?.Trim() ?? string.Empty;
    }

    private static string BuildTeacherName(string? firstName, string? middleInitial, string? lastName)
    {
        // Example: "Juan", "d", "Reyes" gives "Juan d. Reyes". If every part is null or blank, the
        // final Trim leaves an empty string.
        var normalizedMiddle = string.IsNullOrWhiteSpace(middleInitial)
            ? string.Empty
            : $" {middleInitial.Trim().TrimEnd('.')}.";
        return $"{firstName?.Trim()}{normalizedMiddle} {lastName?.Trim()}".Trim();
    }

    private static string FirstNonWhiteSpace(params string?[] values)
    {
        // Returns the first value that has content, trimmed. If there is none, it returns an empty
        // string.
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
    }
}
