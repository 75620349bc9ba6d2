/*
 * Keeps the configured Class Record classes uploaded to an external sync service, and applies
 * results pulled back from that service's automatic checker. Changes to the roster, header rows,
 * selected properties of the main view model, or entry fields set a pending flag and bump a
 * revision counter. A 20-second dispatcher timer acts on that state, then polls for checker
 * results. The upload is skipped when the built payload matches the last uploaded signature. The
 * same payload builder serves manual cloud sync and Bluetooth sync, so all three paths send
 * identical data.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Windows.Threading;
using System.Threading.Tasks;
using CyreDor.Application.Services;

namespace CyreDor.Application.ViewModels;

/// <summary>
/// Owned by one MainViewModel. It subscribes to that model's events in the constructor and keeps
/// all sync state in the fields below, which are read and written from the timer tick and from
/// SyncToCloudAsync.
/// </summary>
public sealed class ClassRecordExternalSyncCoordinator
{
    /// <summary>
    /// Sets the timer period. It is also the base delay for scanner polling, which doubles with
    /// each idle poll.
    /// </summary>
    private static readonly TimeSpan ExternalAutoSyncInterval = TimeSpan.FromSeconds(20);

    private readonly MainViewModel main;
    private readonly DispatcherTimer externalAutoSyncTimer;
    /// <summary>
    /// Result ids already applied to the class record, compared case-insensitively. They are sent
    /// back in acknowledgements so the service stops returning them, and they keep a repeated
    /// result from being applied twice.
    /// </summary>
    private readonly HashSet<string> acknowledgedScannerResultIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set by any relevant change and cleared once an upload succeeds or the payload matches the
    /// last signature. A failed upload leaves it set, so the next tick retries.
    /// </summary>
    private bool externalAutoSyncPending;
    private bool externalAutoSyncInProgress;
    private bool externalScannerPullInProgress;
    /// <summary>
    /// Counts consecutive polls that returned nothing or failed, capped at 4. It sets the
    /// exponential poll delay.
    /// </summary>
    private int idleScannerPullCount;
    /// <summary>
    /// Incremented on every change. A sync captures it before awaiting, so edits made during the
    /// upload keep the pending flag set afterwards.
    /// </summary>
    private int externalAutoSyncRevision;
    private DateTime nextScannerPullUtc = DateTime.MinValue;
    /// <summary>
    /// Starts empty, so the first non-null payload never matches it and is always uploaded.
    /// </summary>
    private string lastExternalSyncSignature = string.Empty;

    public ClassRecordExternalSyncCoordinator(MainViewModel mainViewModel)
    {
        main = mainViewModel;
        main.ClassRecordStudentRosterChanged += OnClassRecordChanged;
        main.ClassRecordHeaderRowsChanged += OnClassRecordChanged;
        main.PropertyChanged += OnMainPropertyChanged;
        main.ClassRecordEntries.CollectionChanged += OnClassRecordEntriesChanged;
        main.ConfiguredClassRecordEntries.CollectionChanged += OnClassRecordEntriesChanged;
        // Only entries already present in ClassRecordEntries are hooked here. Later additions are
        // hooked by OnClassRecordEntriesChanged.
        AttachClassRecordEntries(main.ClassRecordEntries);

        externalAutoSyncTimer = new DispatcherTimer
        {
            Interval = ExternalAutoSyncInterval
        };
        externalAutoSyncTimer.Tick += OnExternalAutoSyncTimerTick;
        // Marks a sync as pending right away. The timer's first tick, 20 seconds after Start,
        // uploads the initial state.
        QueueAutomaticExternalSync();
        externalAutoSyncTimer.Start();
    }

    private void OnClassRecordChanged(object? sender, EventArgs e)
    {
        QueueAutomaticExternalSync();
    }

    private void OnMainPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.SelectedClassRecordIndex)
            || e.PropertyName == nameof(MainViewModel.CurrentClassRecordStudents)
            || e.PropertyName == nameof(MainViewModel.StudentListVersion)
            || e.PropertyName == nameof(MainViewModel.HasConfiguredClassRecordEntries))
        {
            QueueAutomaticExternalSync();
        }
    }

    /// <summary>
    /// Serves both entry collections. Every item in OldItems and NewItems must be a
    /// ClassRecordEntry, or the foreach cast throws.
    /// </summary>
    private void OnClassRecordEntriesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems is not null)
        {
            foreach (ClassRecordEntry oldEntry in e.OldItems)
            {
                oldEntry.PropertyChanged -= OnClassRecordEntryPropertyChanged;
            }
        }

        if (e.NewItems is not null)
        {
            foreach (ClassRecordEntry newEntry in e.NewItems)
            {
                // Removing before adding keeps one subscription per entry, even when an entry is
                // added to both collections or added again.
                newEntry.PropertyChanged -= OnClassRecordEntryPropertyChanged;
                newEntry.PropertyChanged += OnClassRecordEntryPropertyChanged;
            }
        }

        QueueAutomaticExternalSync();
    }

    private void AttachClassRecordEntries(IEnumerable<ClassRecordEntry> entries)
    {
        foreach (ClassRecordEntry entry in entries)
        {
            entry.PropertyChanged -= OnClassRecordEntryPropertyChanged;
            entry.PropertyChanged += OnClassRecordEntryPropertyChanged;
        }
    }

    /// <summary>
    /// Only naming, grade, section and percentage fields mark a sync as pending. Other entry
    /// property changes are ignored.
    /// </summary>
    private void OnClassRecordEntryPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(ClassRecordEntry.SubjectName)
            or nameof(ClassRecordEntry.SectionName)
            or nameof(ClassRecordEntry.GradeLevel)
            or nameof(ClassRecordEntry.Component1Name)
            or nameof(ClassRecordEntry.Component2Name)
            or nameof(ClassRecordEntry.Component3Name)
            or nameof(ClassRecordEntry.Component1Percentage)
            or nameof(ClassRecordEntry.Component2Percentage)
            or nameof(ClassRecordEntry.Component3Percentage)
            or nameof(ClassRecordEntry.AssessmentSt1Percentage)
            or nameof(ClassRecordEntry.AssessmentSt2Percentage)
            or nameof(ClassRecordEntry.AssessmentTePercentage))
        {
            QueueAutomaticExternalSync();
        }
    }

    /// <summary>
    /// Does no network work. It only records that state changed, and the timer decides when to
    /// upload.
    /// </summary>
    private void QueueAutomaticExternalSync()
    {
        externalAutoSyncPending = true;
        externalAutoSyncRevision++;
    }

    /// <summary>
    /// Runs the upload and then the scanner poll, in sequence. Because both are awaited, a slow
    /// upload delays that tick's poll.
    /// </summary>
    private async void OnExternalAutoSyncTimerTick(object? sender, EventArgs e)
    {
        await TryRunAutomaticExternalSyncAsync();
        await TryPullAutomaticCheckerResultsAsync();
    }

    /// <summary>
    /// Any guard that returns early leaves the pending flag untouched, so the check repeats on the
    /// next tick. The one exception is an unchanged signature.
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

        var status = ExternalSyncService.GetStatus();
        if (!status.IsConfigured)
        {
            return;
        }

        var payload = TryBuildCurrentExternalSyncPayload();
        if (payload is null)
        {
            return;
        }

        var signature = BuildExternalPayloadSignature(payload);
        // The payload matches what was last uploaded, so the pending work is cleared without a
        // network call.
        if (string.Equals(signature, lastExternalSyncSignature, StringComparison.Ordinal))
        {
            externalAutoSyncPending = false;
            return;
        }

        var revision = externalAutoSyncRevision;
        externalAutoSyncInProgress = true;

        try
        {
            var result = await ExternalSyncService.SyncClassRecordAsync(payload);
            if (!result.IsSuccess)
            {
                // On failure the signature and pending flag are left unchanged, so the next tick
                // retries the same upload.
                return;
            }

            lastExternalSyncSignature = signature;
            // Example: revision 5 is captured, and two edits during the await raise it to 7.
            // Pending stays true, so those edits go out on the next tick.
            externalAutoSyncPending = revision != externalAutoSyncRevision;
        }
        finally
        {
            externalAutoSyncInProgress = false;
        }
    }

    /// <summary>
    /// Manual upload entry point. It shares the in-progress flag with the automatic sync, so
    /// neither runs while the other is in flight, and it reports each refusal as a failed result
    /// with a message.
    /// </summary>
    public async Task<ExternalSyncResult> SyncToCloudAsync()
    {
        if (externalAutoSyncInProgress)
        {
            return ExternalSyncResult.Fail("Class Record cloud sync is already running. Try again in a moment.");
        }

        if (!NetworkInterface.GetIsNetworkAvailable())
        {
            return ExternalSyncResult.Fail("No internet connection is available. CyreDor will keep the Class Record locally until you sync again.");
        }

        var status = ExternalSyncService.GetStatus();
        if (!status.IsConfigured)
        {
            return ExternalSyncResult.Fail("Class Record cloud sync is not configured. Add ExternalSyncEndpointUrl and ExternalSyncSecret to %AppData%\\CyreDor\\activation-config.json.");
        }

        var payload = TryBuildCurrentExternalSyncPayload();
        if (payload is null)
        {
            // No configured class has a subject. This is reported as success with a count of zero
            // rather than as a failure.
            return ExternalSyncResult.Success("No configured Class Record classes to sync.", 0);
        }

        externalAutoSyncInProgress = true;

        try
        {
            var result = await ExternalSyncService.SyncClassRecordAsync(payload).ConfigureAwait(false);
            if (result.IsSuccess)
            {
                // Recording the signature makes the next automatic tick skip this same payload.
                lastExternalSyncSignature = BuildExternalPayloadSignature(payload);
                externalAutoSyncPending = false;
            }

            return result;
        }
        finally
        {
            externalAutoSyncInProgress = false;
        }
    }

    /// <summary>
    /// Polls at most once per tick, and never before nextScannerPullUtc. The delay grows when polls
    /// come back empty or fail.
    /// </summary>
    private async Task TryPullAutomaticCheckerResultsAsync()
    {
        if (externalScannerPullInProgress || DateTime.UtcNow < nextScannerPullUtc)
        {
            return;
        }

        if (!NetworkInterface.GetIsNetworkAvailable())
        {
            return;
        }

        var status = ExternalSyncService.GetStatus();
        if (!status.IsConfigured)
        {
            return;
        }

        var request = TryBuildAutomaticCheckerPullRequest();
        if (request is null)
        {
            return;
        }

        externalScannerPullInProgress = true;

        try
        {
            var pull = await ExternalSyncService.PullAutomaticCheckerResultsAsync(request);
            idleScannerPullCount = pull.IsSuccess && pull.Results.Count > 0
                ? 0
                : Math.Min(idleScannerPullCount + 1, 4);
            // Delay is 20 × 2^n seconds. n = 0 gives 20 s, 1 gives 40 s, 2 gives 80 s, 3 gives 160
            // s, and the cap of 4 gives 320 s. The actual poll happens on the first tick after
            // that time.
            nextScannerPullUtc = DateTime.UtcNow.AddSeconds(20 * Math.Pow(2, idleScannerPullCount));

            if (!pull.IsSuccess || pull.Results.Count == 0)
            {
                return;
            }

            // Keeps results with a non-blank id that has not been applied yet. Ids are trimmed
            // before lookup, so " ab1 " matches a stored "ab1".
            var displayedResultIds = pull.Results
                .Where(scannerResult => !string.IsNullOrWhiteSpace(scannerResult.ResultId))
                .Where(scannerResult => !acknowledgedScannerResultIds.Contains(scannerResult.ResultId.Trim()))
                .ToList();
            if (displayedResultIds.Count == 0)
            {
                // These results were already displayed on a previous poll, so acknowledge
                // them again to keep them from being returned.
                await ExternalSyncService.AcknowledgeAutomaticCheckerResultsAsync(new ExternalAutomaticCheckerAckRequest
                {
                    Teacher = request.Teacher,
                    ResultIds = pull.Results
                        .Where(scannerResult => !string.IsNullOrWhiteSpace(scannerResult.ResultId))
                        .Select(scannerResult => scannerResult.ResultId.Trim())
                        .Where(acknowledgedScannerResultIds.Contains)
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList()
                });
                return;
            }

            // The main view model returns the ids it actually applied. Only those are added to the
            // acknowledged set, so results it could not place stay unacknowledged and can return
            // on a later poll.
            var displayedResultIdsFromApply = main
                .ApplyExternalAutomaticCheckerResults(displayedResultIds)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Select(id => id.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (displayedResultIdsFromApply.Count == 0)
            {
                return;
            }

            foreach (var resultId in displayedResultIdsFromApply)
            {
                acknowledgedScannerResultIds.Add(resultId);
            }

            // Acknowledges every pulled id now in the set, including ones applied on earlier
            // polls, deduplicated case-insensitively.
            await ExternalSyncService.AcknowledgeAutomaticCheckerResultsAsync(new ExternalAutomaticCheckerAckRequest
            {
                Teacher = request.Teacher,
                ResultIds = pull.Results
                    .Where(scannerResult => !string.IsNullOrWhiteSpace(scannerResult.ResultId))
                    .Select(scannerResult => scannerResult.ResultId.Trim())
                    .Where(acknowledgedScannerResultIds.Contains)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList()
            });
        }
        finally
        {
            externalScannerPullInProgress = false;
        }
    }

    /// <summary>
    /// Bluetooth sync reuses the cloud payload, so both channels carry the same teacher, school,
    /// class and student data. It returns null under the same conditions.
    /// </summary>
    public ExternalClassRecordSyncPayload? BuildBluetoothSyncPayload()
    {
        return TryBuildCurrentExternalSyncPayload();
    }

    /// <summary>
    /// Returns null when no entries are configured or none has a non-blank subject. Callers treat
    /// null as nothing to sync.
    /// </summary>
    private ExternalClassRecordSyncPayload? TryBuildCurrentExternalSyncPayload()
    {
        var configuredEntries = main.ConfiguredClassRecordEntries.ToList();
        if (configuredEntries.Count == 0)
        {
            return null;
        }

        // The profile provider is optional. When it or its result is null, every school field
        // becomes empty and the teacher name falls back to the account's name parts.
        var profile = main.ClassRecordExportProfileContextProvider?.Invoke();
        var currentUser = LoginSecurityService.CurrentUser;
        var registration = RegistrationService.LoadRegisteredUser();
        // The index is the entry's position in the configured list and is taken before
        // blank-subject entries are dropped. Example: for entries A, blank, C, the classes sent
        // carry ClassIndex 0 and 2.
        var classRecords = configuredEntries
            .Select((entry, index) => BuildClassRecordSyncClass(entry, index))
            .Where(syncClass => !string.IsNullOrWhiteSpace(syncClass.Subject))
            .ToList();

        if (classRecords.Count == 0)
        {
            return null;
        }

        return new ExternalClassRecordSyncPayload
        {
            Teacher = new ExternalSyncTeacher
            {
                Username = FirstNonWhiteSpace(currentUser?.Username, registration?.Username),
                Email = FirstNonWhiteSpace(currentUser?.EmailAddress, registration?.EmailAddress),
                Name = FirstNonWhiteSpace(
                    profile?.TeacherName,
                    BuildTeacherName(
                        FirstNonWhiteSpace(registration?.FirstName, currentUser?.FirstName),
                        FirstNonWhiteSpace(registration?.MiddleInitial, currentUser?.MiddleInitial),
                        FirstNonWhiteSpace(registration?.LastName, currentUser?.LastName)))
            },
            SchoolInfo = new ExternalClassRecordSchoolInfo
            {
                Region = profile?.Region?.Trim() ?? string.Empty,
                DivisionName = profile?.Division?.Trim() ?? string.Empty,
                SchoolName = profile?.SchoolName?.Trim() ?? string.Empty,
                SchoolId = profile?.SchoolId?.Trim() ?? string.Empty,
                SchoolYear = profile?.SchoolYear?.Trim() ?? string.Empty,
                DivisionLogoDataUri = BuildImageDataUri(profile?.DivisionLogoPath),
                SchoolLogoDataUri = BuildImageDataUri(profile?.SchoolLogoPath)
            },
            Summary = new ExternalClassRecordSyncSummary
            {
                ClassCount = classRecords.Count,
                TotalStudents = classRecords.Sum(syncClass => syncClass.StudentCount)
            },
            Classes = classRecords
        };
    }

    /// <summary>
    /// Builds the checker poll from the same class identity fields as the upload payload. It
    /// indexes and filters classes the same way, so ClassIndex values line up between pushed and
    /// pulled data.
    /// </summary>
    private ExternalAutomaticCheckerPullRequest? TryBuildAutomaticCheckerPullRequest()
    {
        var configuredEntries = main.ConfiguredClassRecordEntries.ToList();
        if (configuredEntries.Count == 0)
        {
            return null;
        }

        var currentUser = LoginSecurityService.CurrentUser;
        var registration = RegistrationService.LoadRegisteredUser();
        var profile = main.ClassRecordExportProfileContextProvider?.Invoke();
        var classes = configuredEntries
            .Select((entry, index) => new ExternalAutomaticCheckerClassRequest
            {
                ClassIndex = index,
                Subject = entry.SubjectName.Trim(),
                GradeLevel = NormalizeGradeLevel(entry.GradeLevel),
                Section = entry.SectionName.Trim(),
                GradeSection = BuildGradeSection(entry.GradeLevel, entry.SectionName)
            })
            .Where(syncClass => !string.IsNullOrWhiteSpace(syncClass.Subject))
            .ToList();

        if (classes.Count == 0)
        {
            return null;
        }

        return new ExternalAutomaticCheckerPullRequest
        {
            Teacher = new ExternalSyncTeacher
            {
                Username = FirstNonWhiteSpace(currentUser?.Username, registration?.Username),
                Email = FirstNonWhiteSpace(currentUser?.EmailAddress, registration?.EmailAddress),
                Name = FirstNonWhiteSpace(
                    profile?.TeacherName,
                    BuildTeacherName(
                        FirstNonWhiteSpace(registration?.FirstName, currentUser?.FirstName),
                        FirstNonWhiteSpace(registration?.MiddleInitial, currentUser?.MiddleInitial),
                        FirstNonWhiteSpace(registration?.LastName, currentUser?.LastName)))
            },
            Classes = classes
        };
    }

    /// <summary>
    /// Looks up students by the configured-entry index. Rows with no name part are excluded, so
    /// they affect neither the counts nor the numbering.
    /// </summary>
    private ExternalClassRecordSyncClass BuildClassRecordSyncClass(ClassRecordEntry entry, int index)
    {
        var students = main
            .GetClassRecordStudentsForPicker(index)
            .Where(HasStudentName)
            .ToList();
        var components = BuildComponents(entry);

        return new ExternalClassRecordSyncClass
        {
            ClassIndex = index,
            Subject = entry.SubjectName.Trim(),
            GradeLevel = NormalizeGradeLevel(entry.GradeLevel),
            Section = entry.SectionName.Trim(),
            GradeSection = BuildGradeSection(entry.GradeLevel, entry.SectionName),
            DisplayTitle = entry.ClassRecordDisplayTitle,
            DisplaySubtitle = entry.ClassRecordDisplaySubtitle,
            StudentCount = students.Count,
            MaleStudents = students.Count(student => !student.IsFemale),
            FemaleStudents = students.Count(student => student.IsFemale),
            AssignmentCount = components.Count,
            Components = components,
            Students = students
                .Select((student, studentIndex) => BuildStudent(student, studentIndex))
                .ToList()
        };
    }

    /// <summary>
    /// Emits up to three components in slot order. A component with a blank name is dropped even if
    /// it has a percentage, and its percentage text is sent as typed, only trimmed.
    /// </summary>
    private static List<ExternalClassRecordComponent> BuildComponents(ClassRecordEntry entry)
    {
        return new[]
            {
                new ExternalClassRecordComponent { Name = entry.Component1Name.Trim(), Percentage = entry.Component1Percentage.Trim() },
                new ExternalClassRecordComponent { Name = entry.Component2Name.Trim(), Percentage = entry.Component2Percentage.Trim() },
                new ExternalClassRecordComponent { Name = entry.Component3Name.Trim(), Percentage = entry.Component3Percentage.Trim() }
            }
            .Where(component => !string.IsNullOrWhiteSpace(component.Name))
            .ToList();
    }

    private static ExternalSyncStudent BuildStudent(Core.Models.Student student, int index)
    {
        // Number is 1-based and follows the student's position after filtering. Example: the third
        // remaining student gets "3".
        return new ExternalSyncStudent
        {
            Number = (index + 1).ToString(),
            LastName = student.LastName.Trim(),
            FirstName = student.FirstName.Trim(),
            MiddleInitial = student.MiddleInitial.Trim(),
            Gender = student.IsFemale ? "Female" : "Male",
            FullName = BuildStudentDisplayName(student)
        };
    }

    /// <summary>
    /// The signature covers teacher, class identity, counts, components and student rows only.
    /// Changes to school info or logos alter the payload but not the
    /// signature, so after a successful upload such edits alone are not re-sent automatically.
    /// </summary>
    private static string BuildExternalPayloadSignature(ExternalClassRecordSyncPayload payload)
    {
        // Field order and the separators | , # ; are fixed. Reordering classes or students, or
        // renumbering ClassIndex, changes the signature and triggers a re-upload.
        var signature = new StringBuilder();
        signature
            .Append(payload.Teacher.Username).Append('|')
            .Append(payload.Teacher.Email).Append('|')
            .Append(payload.Teacher.Name).Append('|')
            .Append(payload.Classes.Count);

        foreach (var syncClass in payload.Classes)
        {
            signature
                .Append('|')
                .Append(syncClass.ClassIndex).Append(',')
                .Append(syncClass.Subject).Append(',')
                .Append(syncClass.GradeLevel).Append(',')
                .Append(syncClass.Section).Append(',')
                .Append(syncClass.StudentCount).Append(',')
                .Append(syncClass.AssignmentCount);

            foreach (var component in syncClass.Components)
            {
                signature
                    .Append('#')
                    .Append(component.Name).Append(',')
                    .Append(component.Percentage);
            }

            foreach (var student in syncClass.Students)
            {
                signature
                    .Append(';')
                    .Append(student.Number).Append(',')
                    .Append(student.LastName).Append(',')
                    .Append(student.FirstName).Append(',')
                    .Append(student.MiddleInitial).Append(',')
                    .Append(student.Gender).Append(',')
                    .Append(student.FullName);
            }
        }

        return signature.ToString();
    }

    /// <summary>
    /// A student counts as named if any one of Name, LastName or FirstName is non-blank.
    /// </summary>
    private static bool HasStudentName(Core.Models.Student student)
    {
        return !string.IsNullOrWhiteSpace(student.Name) ||
               !string.IsNullOrWhiteSpace(student.LastName) ||
               !string.IsNullOrWhiteSpace(student.FirstName);
    }

    /// <summary>
    /// Prefers "Last, First M." built from the name parts. Example: "Last", "First", "m." gives
    /// "Last, First m.". The trailing trim removes a dangling comma when one part is blank, so only
    /// "Last" gives "Last". Name is used only when both parts are blank.
    /// </summary>
    private static string BuildStudentDisplayName(Core.Models.Student student)
    {
        if (!string.IsNullOrWhiteSpace(student.LastName) ||
            !string.IsNullOrWhiteSpace(student.FirstName))
        {
            var middle = string.IsNullOrWhiteSpace(student.MiddleInitial)
                ? string.Empty
                : " " + student.MiddleInitial.Trim().TrimEnd('.') + ".";
            return $"{student.LastName.Trim()}, {student.FirstName.Trim()}{middle}".Trim(' ', ',');
        }

        return student.Name?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Examples: ("Grade 7", " Rizal ") gives "Grade 7 - Rizal". An empty grade with "Rizal" gives
    /// "Rizal". "7" with an empty section gives "Grade 7". Both empty gives an empty string.
    /// </summary>
    private static string BuildGradeSection(string gradeLevel, string sectionName)
    {
        var normalizedGradeLevel = NormalizeGradeLevel(gradeLevel);
        var normalizedSection = (sectionName ?? string.Empty).Trim();
        var gradeLabel = string.IsNullOrWhiteSpace(normalizedGradeLevel)
            ? string.Empty
            : $"Grade {normalizedGradeLevel}";

        if (string.IsNullOrWhiteSpace(gradeLabel))
        {
            return normalizedSection;
        }

        return string.IsNullOrWhiteSpace(normalizedSection)
            ? gradeLabel
            : $"{gradeLabel} - {normalizedSection}";
    }

    /// <summary>
    /// Removes one leading "Grade" or "Gr." prefix in any casing and collapses inner runs of
    /// spaces. Example: " GRADE  10  A " gives "10 A". Null or blank input gives an empty string.
    /// </summary>
    private static string NormalizeGradeLevel(string gradeLevel)
    {
        var normalized = (gradeLevel ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return string.Empty;
        }

        foreach (var prefix in new[] { "Grade", "GRADE", "grade", "Gr.", "GR.", "gr." })
        {
            if (normalized.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                normalized = normalized[prefix.Length..].Trim();
                break;
            }
        }

        // Split with RemoveEmptyEntries drops the extra spaces, and Join puts single spaces back.
        return string.Join(" ", normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Turns a logo file into an inline data URI. It returns an empty string when the path is blank
    /// or missing, the extension is unrecognized, the file is empty or larger than 2,000,000 bytes,
    /// or reading throws.
    /// </summary>
    private static string BuildImageDataUri(string? imagePath)
    {
        if (string.IsNullOrWhiteSpace(imagePath) || !System.IO.File.Exists(imagePath))
        {
            return string.Empty;
        }

        var mimeType = System.IO.Path.GetExtension(imagePath).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".jpg" => "image/jpeg",
            ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".bmp" => "image/bmp",
            ".webp" => "image/webp",
            _ => string.Empty
        };

        if (string.IsNullOrWhiteSpace(mimeType))
        {
            return string.Empty;
        }

        try
        {
            var bytes = System.IO.File.ReadAllBytes(imagePath);
            if (bytes.Length == 0 || bytes.Length > 2_000_000)
            {
                return string.Empty;
            }

            return $"data:{mimeType};base64,{Convert.ToBase64String(bytes)}";
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Example: ("First", "M.", "Last") gives "First M. Last". The trailing dot is trimmed and then
    /// re-added, so "M" and "M." produce the same result. All-blank input gives an empty string.
    /// </summary>
    private static string BuildTeacherName(string firstName, string middleInitial, string lastName)
    {
        var middle = string.IsNullOrWhiteSpace(middleInitial)
            ? string.Empty
            : " " + middleInitial.Trim().TrimEnd('.') + ".";
        return $"{firstName?.Trim()}{middle} {lastName?.Trim()}".Trim();
    }

    /// <summary>
    /// Returns the first argument that is not null or blank, trimmed, or an empty string when none
    /// qualifies. Argument order therefore sets the precedence.
    /// </summary>
    private static string FirstNonWhiteSpace(params string?[] values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
    }
}
