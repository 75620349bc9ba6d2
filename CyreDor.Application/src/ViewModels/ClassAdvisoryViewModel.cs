/*
 * Keeps a class advisory roster in step with an external cloud service and exports it as a Word
 * Official List. Roster events, row collection changes and some main view model property changes
 * only set a pending flag and bump a revision counter. A 20-second dispatcher timer later builds a
 * payload from the named learners, compares its text signature with the last successful sync, and
 * uploads when it differs. The manual cloud sync and the Bluetooth payload reuse the same payload
 * construction and share the pending flag and last signature with the timer path. Export asks for
 * a target file, finds the template beside the app and passes the male and female rows to the
 * export service.
 */
using CommunityToolkit.Mvvm.Input;
using CyreDor.Application.Services;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;

namespace CyreDor.Application.ViewModels
{
    public sealed class ClassAdvisoryViewModel
    {
        /// <summary>
        /// Changes are batched into ticks, so a burst of edits within one interval leads to at most
        /// one upload attempt on the next tick.
        /// </summary>
        private static readonly TimeSpan ExternalAutoSyncInterval = TimeSpan.FromSeconds(20);
        private readonly System.Windows.Threading.DispatcherTimer externalAutoSyncTimer;
        /// <summary>
        /// Set by every queued change; cleared when the built payload matches the last synced
        /// signature, or after a successful upload that saw no newer revision.
        /// </summary>
        private bool externalAutoSyncPending;
        /// <summary>
        /// Blocks a second automatic upload while an earlier tick is still awaiting SyncAsync,
        /// since the timer keeps firing during the await.
        /// </summary>
        private bool externalAutoSyncInProgress;
        /// <summary>
        /// Counts queued changes so an upload can tell whether edits arrived while it was in
        /// flight; it is only compared for equality.
        /// </summary>
        private int externalAutoSyncRevision;
        /// <summary>
        /// Signature of the last payload the service accepted, written by both the automatic and
        /// the manual sync.
        /// </summary>
        private string lastExternalSyncSignature = string.Empty;

        public ClassAdvisoryViewModel(MainViewModel main)
        {
            Main = main;
            ExportOfficialListCommand = new RelayCommand(ExportOfficialList);
            Main.AdvisoryStudentRosterChanged += OnAdvisoryStudentRosterChanged;
            // Any add, remove or reset queues a sync even if no names changed; the signature check
            // later drops such no-op changes.
            Main.AdvisoryStudentRows.CollectionChanged += (_, _) => QueueAutomaticExternalSync();
            Main.PropertyChanged += OnMainPropertyChanged;

            externalAutoSyncTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = ExternalAutoSyncInterval
            };
            externalAutoSyncTimer.Tick += OnExternalAutoSyncTimerTick;
            // Queues the current roster so the first tick, one interval after construction, can
            // push it without waiting for an edit.
            QueueAutomaticExternalSync();
            externalAutoSyncTimer.Start();
        }

        public MainViewModel Main { get; }

        /// <summary>
        /// Optional hook that supplies the class data used for export and sync.
        /// When null, Official List export falls back to the current Main page values.
        /// </summary>
        public Func<OfficialListWordExportContext>? WordExportContextProvider { get; set; }
        public IRelayCommand ExportOfficialListCommand { get; }

        private void OnAdvisoryStudentRosterChanged(object? sender, EventArgs e)
        {
            QueueAutomaticExternalSync();
        }

        private void OnMainPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Other property notifications are ignored; queuing is cheap because the real work
            // waits for the timer.
            if (e.PropertyName is nameof(MainViewModel.PageSubtitle)
                or nameof(MainViewModel.GradeLevel)
                or nameof(MainViewModel.SectionName)
                or nameof(MainViewModel.StudentListVersion))
            {
                QueueAutomaticExternalSync();
            }
        }

        private void QueueAutomaticExternalSync()
        {
            externalAutoSyncPending = true;
            externalAutoSyncRevision++;
        }

        /// <summary>
        /// An event handler has to be async void; it only forwards to the awaited sync routine.
        /// </summary>
        private async void OnExternalAutoSyncTimerTick(object? sender, EventArgs e)
        {
            await TryRunAutomaticExternalSyncAsync();
        }

        /// <summary>
        /// Checks run in order and each early return except the signature match leaves the pending
        /// flag set, so for example a dropped network is retried every 20 seconds until it returns.
        /// </summary>
        private async Task TryRunAutomaticExternalSyncAsync()
        {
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

            // Null when no row has a name; the flag stays set and the payload is rebuilt on later
            // ticks.
            var payload = TryBuildCurrentExternalSyncPayload();
            if (payload is null)
            {
                return;
            }

            var signature = BuildExternalPayloadSignature(payload);
            // An identical signature means the service already holds exactly this data, so nothing
            // is sent and the pending flag is cleared.
            if (string.Equals(signature, lastExternalSyncSignature, StringComparison.Ordinal))
            {
                externalAutoSyncPending = false;
                return;
            }

            // Snapshot taken before the await, because queued changes keep bumping the field while
            // the upload runs.
            var syncRevision = externalAutoSyncRevision;
            externalAutoSyncInProgress = true;
            try
            {
                var result = await ExternalSyncService.SyncAsync(payload);
                if (result.IsSuccess)
                {
                    lastExternalSyncSignature = signature;
                    // Example: revision 5 is captured, a learner is edited during the upload
                    // making it 6, so pending stays true and the next tick sends the newer roster.
                    // A failed result leaves pending set for a retry.
                    externalAutoSyncPending = syncRevision != externalAutoSyncRevision;
                }
            }
            finally
            {
                externalAutoSyncInProgress = false;
            }
        }

        /// <summary>
        /// Manual sync with the same checks as the timer path, but each stop is returned as a
        /// message for the caller. After ConfigureAwait(false) the field writes may run off the UI
        /// thread.
        /// </summary>
        public async Task<ExternalSyncResult> SyncToCloudAsync()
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
                // An empty roster is reported as a success with a count of zero, not as a failure.
                return ExternalSyncResult.Success("No Official List learners to sync.", 0);
            }

            var result = await ExternalSyncService.SyncAsync(payload).ConfigureAwait(false);
            if (result.IsSuccess)
            {
                lastExternalSyncSignature = BuildExternalPayloadSignature(payload);
                externalAutoSyncPending = false;
            }

            return result;
        }

        private void ExportOfficialList()
        {
            // This counts all rows, including rows without a name that the sync payload would
            // leave out.
            if (Main.AdvisoryStudentRows.Count == 0)
            {
                AppMessageBox.Show("There are no learners available to export.", "Nothing To Export",
                    MessageBoxImage.Warning);
                return;
            }

            // Same context source as the sync payload, so export and sync describe the class the
            // same way.
            var context = WordExportContextProvider?.Invoke() ?? BuildDefaultContext();
            var dialog = new SaveFileDialog
            {
                Title = "Export Official List",
                Filter = "Word Document (*.docx)|*.docx",
                FileName = BuildFileName(context.GradeSection),
                AddExtension = true,
                DefaultExt = ".docx"
            };

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                // Resolved from the app's base directory, so it does not depend on the current
                // working directory; a missing template is only reported after a file has been
                // chosen.
                var templatePath = Path.Combine(AppContext.BaseDirectory, "Templates", "Official List.docx");
                if (!File.Exists(templatePath))
                {
                    AppMessageBox.Show(
                        "The Official List Word template was not found. Please reinstall CyreDor or restore Templates\\Official List.docx beside the app.",
                        "Template Missing", MessageBoxImage.Warning);
                    return;
                }

                // ToList hands the service fixed copies of the male and female rows.
                OfficialListWordExportService.ExportFromTemplate(
                    dialog.FileName,
                    templatePath,
                    context,
                    Main.AdvisoryMaleStudentRows.ToList(),
                    Main.AdvisoryFemaleStudentRows.ToList());

                AppMessageBox.Show("Official List exported successfully to Word.", "Export Successful",
                    MessageBoxImage.Information, dialog.FileName);
            }
            catch (IOException)
            {
                // IOException is treated as a locked file; it has to be caught before the general
                // Exception handler or this message would never appear.
                AppMessageBox.Show(
                    "The Word file is currently open or locked by another app. Please close the document, then try exporting again.",
                    "Word File In Use", MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                AppMessageBox.Show($"Unable to export the Official List: {ex.Message}", "Export Failed",
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Fallback context: only the grade and section come from the page subtitle, so a synced
        /// payload then carries empty school fields, and the teacher name falls back to the
        /// registered or logged-in user.
        /// </summary>
        private OfficialListWordExportContext BuildDefaultContext()
        {
            return new OfficialListWordExportContext(
                gradeSection: Main.PageSubtitle,
                schoolYear: string.Empty,
                scopeLabel: "Adviser",
                adviserName: string.Empty,
                principalName: string.Empty,
                schoolName: string.Empty,
                divisionName: string.Empty,
                cityName: string.Empty);
        }

        /// <summary>
        /// Example: " 7/B " is trimmed to "7/B" and gives "Official List_7-B.docx" once '/' is
        /// replaced as an invalid file name character; a blank value gives "Official List.docx".
        /// </summary>
        private static string BuildFileName(string gradeSection)
        {
            var classSuffix = string.IsNullOrWhiteSpace(gradeSection) ? string.Empty : $"_{gradeSection.Trim()}";
            var fileName = $"Official List{classSuffix}.docx";
            foreach (var invalid in Path.GetInvalidFileNameChars())
            {
                fileName = fileName.Replace(invalid, '-');
            }

            return fileName;
        }

        /// <summary>
        /// Gives the Bluetooth path the same payload as the cloud sync; it returns null when no row
        /// has a name.
        /// </summary>
        public ExternalOfficialListSyncPayload? BuildBluetoothSyncPayload()
        {
            return TryBuildCurrentExternalSyncPayload();
        }

        private ExternalOfficialListSyncPayload? TryBuildCurrentExternalSyncPayload()
        {
            // Rows with no name are dropped before counting, so they count neither in the summary
            // totals nor in the numbering.
            var students = Main.AdvisoryStudentRows
                .Where(HasStudentName)
                .ToList();

            if (students.Count == 0)
            {
                return null;
            }

            var context = WordExportContextProvider?.Invoke() ?? BuildDefaultContext();
            return BuildExternalSyncPayload(context, students);
        }

        /// <summary>
        /// The teacher name prefers the adviser from the context, then the registered user, then
        /// the login account; username and email prefer the login account over the registered user.
        /// </summary>
        private static ExternalOfficialListSyncPayload BuildExternalSyncPayload(
            OfficialListWordExportContext context,
            IReadOnlyList<ClassAdvisoryStudentRow> students)
        {
            var loginAccount = LoginSecurityService.CurrentUser;
            var registeredUser = RegistrationService.LoadRegisteredUser();
            var teacherName = FirstNonWhiteSpace(
                context.AdviserName,
                BuildTeacherName(registeredUser?.FirstName, registeredUser?.MiddleInitial, registeredUser?.LastName),
                BuildTeacherName(loginAccount?.FirstName, loginAccount?.MiddleInitial, loginAccount?.LastName));

            return new ExternalOfficialListSyncPayload
            {
                Teacher = new ExternalSyncTeacher
                {
                    Username = FirstNonWhiteSpace(loginAccount?.Username, registeredUser?.Username),
                    Email = FirstNonWhiteSpace(loginAccount?.EmailAddress, registeredUser?.EmailAddress),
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
                        Number = string.IsNullOrWhiteSpace(student.Number) ? (index + 1).ToString() : student.Number.Trim(),
                        LastName = student.LastName.Trim(),
                        FirstName = student.FirstName.Trim(),
                        MiddleInitial = student.MiddleInitial.Trim(),
                        Gender = student.IsFemale ? "Female" : "Male",
                        FullName = BuildStudentDisplayName(student)
                    })
                    .ToList()
            };
        }

        /// <summary>
        /// Joins teacher, class info, student count and every student field in order, so reordering
        /// learners also changes the signature and triggers an upload.
        /// </summary>
        private static string BuildExternalPayloadSignature(ExternalOfficialListSyncPayload payload)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(payload.Teacher.Username).Append('|')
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
                sb.Append('|')
                    .Append(student.Number).Append(',')
                    .Append(student.LastName).Append(',')
                    .Append(student.FirstName).Append(',')
                    .Append(student.MiddleInitial).Append(',')
                    .Append(student.Gender).Append(',')
                    .Append(student.FullName);
            }

            return sb.ToString();
        }

        private static bool HasStudentName(ClassAdvisoryStudentRow student)
        {
            // A row counts as named if any of the last name, first name or source student name is
            // non-blank.
            return !string.IsNullOrWhiteSpace(student.LastName)
                   || !string.IsNullOrWhiteSpace(student.FirstName)
                   || !string.IsNullOrWhiteSpace(student.SourceStudent?.Name);
        }

        /// <summary>
        /// Example: last name " Last ", first name "First", middle initial "m." gives "Last, First
        /// m."; with only a first name the text ", First" is trimmed of the leading comma and space
        /// to "First". With no last or first name it falls back to the source student's name.
        /// </summary>
        private static string BuildStudentDisplayName(ClassAdvisoryStudentRow student)
        {
            if (!string.IsNullOrWhiteSpace(student.LastName) || !string.IsNullOrWhiteSpace(student.FirstName))
            {
                var middle = string.IsNullOrWhiteSpace(student.MiddleInitial)
                    ? string.Empty
                    : $" {student.MiddleInitial.Trim().TrimEnd('.')}.";
                return $"{student.LastName.Trim()}, {student.FirstName.Trim()}{middle}".Trim(' ', ',');
            }

            return student.SourceStudent?.Name?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// Example: "First", "m", "Last" gives "First m. Last"; all null gives an empty string
        /// after the final trim.
        /// </summary>
        private static string BuildTeacherName(string? firstName, string? middleInitial, string? lastName)
        {
            var middle = string.IsNullOrWhiteSpace(middleInitial)
                ? string.Empty
                : $" {middleInitial.Trim().TrimEnd('.')}.";
            return $"{firstName?.Trim()}{middle} {lastName?.Trim()}".Trim();
        }

        /// <summary>
        /// Returns the first non-blank value, trimmed, or an empty string when every value is null
        /// or whitespace.
        /// </summary>
        private static string FirstNonWhiteSpace(params string?[] values)
        {
            return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
        }
    }
}
