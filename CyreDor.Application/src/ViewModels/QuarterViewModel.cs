/*
 * Runs one quarter's gradebook screen. Its commands import student names and grades from .xlsx
 * workbooks and export per-subject gradesheets from a template. Every upload reads the file
 * through an in-memory snapshot and checks the first worksheet's layout. Only then does it replace
 * or update Students, raise StudentsBulkUpdateChanged(true) and (false) around bulk replacement,
 * recompute quarter values and raise SharedDataChanged. Export needs the host to set
 * GradesheetTemplateContextProvider: the popup builds the download options, then the chosen option
 * is written on a worker thread and each output is verified. When Quarter is "Final", each import
 * and export command shows a message and returns.
 */
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Application.Services;
using CyreDor.Core.Models;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Media;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace CyreDor.Application.ViewModels
{
    public partial class QuarterViewModel : ObservableObject
    {
        private const string GradesheetTemplateFileName = "ClassRecord_Gradesheet_Template.xlsx";
        private const string GradesheetTemplateWorksheetName = "FINAL GRADES";
        /// <summary>
        /// Gradesheet layout: males fill rows 14 to 63 under header row 13, females fill rows 65 to
        /// 114 under header row 64. That gives 50 rows per group. Learner data sits in columns 2 to
        /// 11.
        /// </summary>
        private const int GradesheetMaleHeaderRow = 13;
        private const int GradesheetMaleStartRow = 14;
        private const int GradesheetMaleEndRow = 63;
        private const int GradesheetFemaleHeaderRow = 64;
        private const int GradesheetFemaleStartRow = 65;
        private const int GradesheetFemaleEndRow = 114;
        private const int GradesheetLearnerNumberColumn = 2;
        private const int GradesheetLearnerNameColumn = 3;
        private const int GradesheetTerm1Column = 6;
        private const int GradesheetTerm2Column = 7;
        private const int GradesheetTerm3Column = 8;
        private const int GradesheetFinalGradeColumn = 9;
        private const int GradesheetDescriptorColumn = 10;
        private const int GradesheetRemarkColumn = 11;
        private const int GradesheetLastColumn = 11;
        /// <summary>
        /// Class ranking layout: header at row 10, students from row 11. The source template has
        /// subject columns 5 to 13 (nine subjects) with the average in 14. The widened layout runs
        /// subjects 5 to 24 (twenty columns, matching the maximum of 20) with the average in 25.
        /// </summary>
        private const string ClassRankingTemplateFileName = "ClassRanking_Final_Rating_Template.xlsx";
        private const int ClassRankingTemplateHeaderRow = 10;
        private const int ClassRankingTemplateDataStartRow = 11;
        private const int ClassRankingTemplateLastStyledStudentRow = 64;
        private const int ClassRankingTemplateFirstSubjectColumn = 5;
        private const int ClassRankingTemplateSourceLastSubjectColumn = 13;
        private const int ClassRankingTemplateSourceAverageColumn = 14;
        private const int ClassRankingTemplateLastSubjectColumn = 24;
        private const int ClassRankingTemplateAverageColumn = 25;
        private const int ClassRankingTemplateMaximumSubjectCount = 20;
        /// <summary>
        /// Excel measures drawings in EMUs, 9525 per pixel at 96 DPI. So the 650000 logo size is
        /// about 68 pixels and the 60000 top offset about 6 pixels.
        /// </summary>
        private const long ClassRankingHeaderLogoSizeEmu = 650000;
        private const long ClassRankingHeaderLogoTopOffsetEmu = 60000;
        private const long ExcelEmusPerPixel = 9525;
        /// <summary>
        /// 8.43 is Excel's standard column width in characters.
        /// </summary>
        private const double ClassRankingDefaultColumnWidth = 8.43;

        [ObservableProperty]
        private bool isSubjectUploadPopupOpen;

        [ObservableProperty]
        private bool isUploadingNames;

        [ObservableProperty]
        private bool isDownloadingGradesheets;

        [ObservableProperty]
        private bool isGradesheetDownloadPopupOpen;

        /// <summary>
        /// The option DownloadSelectedGradesheetOption exports; it is read once, at the start of
        /// that command.
        /// </summary>
        [ObservableProperty]
        private GradesheetDownloadOption selectedGradesheetDownloadOption;

        [ObservableProperty]
        private bool showSelectionCheckboxes;

        /// <summary>
        /// Set to true only after a grade upload that matched at least one student.
        /// </summary>
        [ObservableProperty]
        private bool hasUploadedGradeData;

        /// <summary>
        /// Host callbacks. Each is invoked with ?. so any may be left null.
        /// StudentsBulkUpdateChanged is called with true before a bulk replacement of Students and
        /// with false in a finally block afterwards.
        /// </summary>
        public Action SharedDataChanged { get; set; }
        public Action StudentNamesUploaded { get; set; }
        public Action<bool> StudentsBulkUpdateChanged { get; set; }
        /// <summary>
        /// When set, UploadNames hands the loaded list to this callback instead of clearing and
        /// refilling Students itself.
        /// </summary>
        public Action<IReadOnlyList<Student>> ReplaceStudentsRequested { get; set; }
        /// <summary>
        /// Called with this view model by both the popup and the download command; a null result or
        /// an empty Subjects list blocks export.
        /// </summary>
        public Func<QuarterViewModel, GradesheetTemplateContext> GradesheetTemplateContextProvider { get; set; }

        /// <summary>
        /// Plain property without change notification; once true, UploadNames refuses any further
        /// name upload.
        /// </summary>
        public bool HasUploadedNames { get; set; }

        /// <summary>
        /// Comparison ignores case, so "final" and "FINAL" also select the computed final view.
        /// </summary>
        public bool IsFinalQuarter => string.Equals(Quarter, "Final", StringComparison.OrdinalIgnoreCase);

        public string AcademicPeriodNameLower => AcademicPeriodName.ToLowerInvariant();

        /// <summary>
        /// With AcademicPeriodName "Term" and AvailableQuarterCount 4 this yields "Term 1 to Term
        /// 4".
        /// </summary>
        public string AcademicPeriodRangeLabel => $"{AcademicPeriodName} 1 to {AcademicPeriodName} {AvailableQuarterCount}";

        public string QuarterHeading => IsFinalQuarter
            ? "Final Gradebook"
            : GetCurrentPeriodLabel() + " Gradebook";

        public string ImportGradesTitle => "Import Grades for " + GetCurrentPeriodLabel();

        public string QuarterDescription => IsFinalQuarter
            ? "Final subject averages are computed automatically from " + AcademicPeriodRangeLabel + "."
            : "Integrated subjects, final averages, and remarks are all reflected in this view.";

        /// <summary>
        /// Uploads clear, refill or mutate the items of this collection; the instance itself is not
        /// swapped by the commands here.
        /// </summary>
        public ObservableCollection<Student> Students { get; set; } = new();
        public ObservableCollection<QuarterStudentRow> DisplayedStudents { get; } = new();
        public ObservableCollection<GradesheetDownloadOption> GradesheetDownloadOptions { get; } = new();

        /// <summary>
        /// Quarter defaults to "Q1"; only a value equal to "Final" (any case) changes command
        /// behaviour here.
        /// </summary>
        public string Quarter { get; set; } = "Q1";
        public int AvailableQuarterCount { get; set; } = 4;

        [ObservableProperty]
        private string academicPeriodName = "Term";

        [ObservableProperty]
        private string finalAverageDisplayOption = "Whole Number";

        [ObservableProperty]
        private string searchText;

        /// <summary>
        /// Twenty subject name slots, the same count as ClassRankingTemplateMaximumSubjectCount.
        /// </summary>
        [ObservableProperty]
        private string subject1Name = string.Empty;

        [ObservableProperty]
        private string subject2Name = string.Empty;

        [ObservableProperty]
        private string subject3Name = string.Empty;

        [ObservableProperty]
        private string subject4Name = string.Empty;

        [ObservableProperty]
        private string subject5Name = string.Empty;

        [ObservableProperty]
        private string subject6Name = string.Empty;

        [ObservableProperty]
        private string subject7Name = string.Empty;

        [ObservableProperty]
        private string subject8Name = string.Empty;

        [ObservableProperty]
        private string subject9Name = string.Empty;

        [ObservableProperty]
        private string subject10Name = string.Empty;

        [ObservableProperty]
        private string subject11Name = string.Empty;

        [ObservableProperty]
        private string subject12Name = string.Empty;

        [ObservableProperty]
        private string subject13Name = string.Empty;

        [ObservableProperty]
        private string subject14Name = string.Empty;

        [ObservableProperty]
        private string subject15Name = string.Empty;

        [ObservableProperty]
        private string subject16Name = string.Empty;

        [ObservableProperty]
        private string subject17Name = string.Empty;

        [ObservableProperty]
        private string subject18Name = string.Empty;

        [ObservableProperty]
        private string subject19Name = string.Empty;

        [ObservableProperty]
        private string subject20Name = string.Empty;

        [ObservableProperty]
        private string remarksFilter;

        [ObservableProperty]
        private string minGrade;

        private readonly List<IntegratedSubjectDefinition> _integratedSubjects = new();
        private readonly HashSet<int> _uploadedSubjectIndexes = new();
        private readonly List<RemarksRangeDefinition> _remarksRules = new();

        /// <summary>
        /// Parameterless, so the view model can be created without arguments; all state starts from
        /// the initializers above.
        /// </summary>
        public QuarterViewModel()
        {
        }

        /// <summary>
        /// Replaces the whole student list with the rows of a quarter sheet, quarter grades
        /// included.
        /// </summary>
        [RelayCommand]
        private void UploadExcel()
        {
            if (IsFinalQuarter)
            {
                ShowFinalQuarterComputedMessage();
                return;
            }

            var dialog = new OpenFileDialog { Filter = "Excel Files (*.xlsx)|*.xlsx" };

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    using (var workbook = OpenWorkbookSnapshot(dialog.FileName))
                    {
                        var worksheet = workbook.Worksheets.First();
                        // The layout is checked before Students is cleared, so a rejected file
                        // leaves the current list untouched.
                        if (!HasExpectedQuarterSheetFormat(worksheet))
                        {
                            ShowInvalidFormatMessage();
                            return;
                        }

                        StudentsBulkUpdateChanged?.Invoke(true);
                        // Clearing and importing sit inside try so that
                        // StudentsBulkUpdateChanged(false) is raised even if the import throws.
                        try
                        {
                            Students.Clear();
                            ImportStudentsFromSheet(worksheet, includeQuarterGrade: true);
                        }
                        finally
                        {
                            StudentsBulkUpdateChanged?.Invoke(false);
                        }

                        // Recomputation and SharedDataChanged run only after the bulk-update
                        // bracket has closed.
                        RefreshActiveQuarterForAll();
                        SharedDataChanged?.Invoke();
                    }
                }
                catch (IOException)
                {
                    ShowExcelFileInUseMessage();
                }
                catch (UnauthorizedAccessException)
                {
                    ShowExcelFileInUseMessage();
                }
            }
        }

        /// <summary>
        /// Alias for opening the download popup, so the same checks apply.
        /// </summary>
        [RelayCommand]
        private void DownloadTemplate()
        {
            OpenGradesheetDownloadPopup();
        }

        /// <summary>
        /// The checks run in a fixed order: Final quarter, export already running, template file
        /// present, then at least one subject from the host context.
        /// </summary>
        [RelayCommand]
        private void OpenGradesheetDownloadPopup()
        {
            if (IsFinalQuarter)
            {
                ShowFinalQuarterComputedMessage();
                return;
            }

            // Ignored while an export is running, so a second popup cannot start overlapping
            // writes.
            if (IsDownloadingGradesheets)
            {
                return;
            }

            if (!File.Exists(GetGradesheetTemplatePath()))
            {
                AppMessageBox.Show(
                    "The CyreDor gradesheet template was not found. Please reinstall CyreDor or restore Templates\\ClassRecord_Gradesheet_Template.xlsx beside the app.",
                    "Template Missing",
                    MessageBoxImage.Warning);
                return;
            }

            var context = GradesheetTemplateContextProvider?.Invoke(this);
            if (context == null || context.Subjects.Count == 0)
            {
                AppMessageBox.Show(
                    "Please add at least one subject in Input Data before downloading gradesheets.",
                    "No Subjects Found",
                    MessageBoxImage.Information);
                return;
            }

            // Options are rebuilt from the fresh context each time the popup opens, so subject
            // changes made meanwhile show up.
            RefreshGradesheetDownloadOptions(context);
            IsGradesheetDownloadPopupOpen = true;
        }

        [RelayCommand]
        private void CloseGradesheetDownloadPopup()
        {
            IsGradesheetDownloadPopupOpen = false;
        }

        /// <summary>
        /// Repeats the popup's checks at download time, since the popup can stay open while the
        /// template file or the subjects change.
        /// </summary>
        [RelayCommand]
        private async Task DownloadSelectedGradesheetOption()
        {
            if (IsFinalQuarter)
            {
                ShowFinalQuarterComputedMessage();
                return;
            }

            if (IsDownloadingGradesheets)
            {
                return;
            }

            // Captured once so a selection change during the awaits below does not switch subjects
            // mid-export.
            var selectedGradesheetOption = SelectedGradesheetDownloadOption;
            if (selectedGradesheetOption == null || selectedGradesheetOption.Subjects.Count == 0)
            {
                AppMessageBox.Show(
                    "Please choose a subject before downloading gradesheets.",
                    "Choose Subject",
                    MessageBoxImage.Information);
                return;
            }

            var templatePath = GetGradesheetTemplatePath();
            if (!File.Exists(templatePath))
            {
                AppMessageBox.Show(
                    "The CyreDor gradesheet template was not found. Please reinstall CyreDor or restore Templates\\ClassRecord_Gradesheet_Template.xlsx beside the app.",
                    "Template Missing",
                    MessageBoxImage.Warning);
                return;
            }

            var context = GradesheetTemplateContextProvider?.Invoke(this);
            if (context == null || context.Subjects.Count == 0)
            {
                AppMessageBox.Show(
                    "Please add at least one subject in Input Data before downloading gradesheets.",
                    "No Subjects Found",
                    MessageBoxImage.Information);
                return;
            }

            // Subjects with blank names are dropped; if none remain, the user gets the same
            // "choose a subject" prompt as for no selection.
            var selectedSubjects = selectedGradesheetOption.Subjects
                .Where(subject => !string.IsNullOrWhiteSpace(subject.SubjectName))
                .ToList();
            if (selectedSubjects.Count == 0)
            {
                AppMessageBox.Show(
                    "Please choose a subject before downloading gradesheets.",
                    "Choose Subject",
                    MessageBoxImage.Information);
                return;
            }

            IReadOnlyList<GradesheetWorkbookTarget> targets;

            // "All subjects" asks for a folder and names one workbook per subject. A single
            // subject asks for one file through a save dialog.
            if (selectedGradesheetOption.IsAllSubjects)
            {
                var folderDialog = new OpenFolderDialog
                {
                    Title = "Choose Folder for Gradesheets",
                    Multiselect = false
                };

                if (folderDialog.ShowDialog() != true)
                {
                    return;
                }

                // Paths already handed out in this batch are passed back in, so two subjects whose
                // names produce the same file name do not share a target. The set ignores case, as
                // Windows file names do.
                var reservedOutputPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                targets = selectedSubjects
                    .Select(subject =>
                    {
                        var outputPath = GetUniqueOutputPath(
                            folderDialog.FolderName,
                            BuildGradesheetWorkbookFileName(subject),
                            reservedOutputPaths);
                        reservedOutputPaths.Add(outputPath);
                        return new GradesheetWorkbookTarget(subject, outputPath);
                    })
                    .ToList();
            }
            else
            {
                // A single-subject option exports only its first remaining subject.
                var subject = selectedSubjects[0];
                var dialog = new SaveFileDialog
                {
                    Title = $"Download {subject.SubjectName} Gradesheet",
                    Filter = "Excel Files (*.xlsx)|*.xlsx",
                    DefaultExt = ".xlsx",
                    AddExtension = true,
                    OverwritePrompt = true,
                    FileName = BuildGradesheetWorkbookFileName(subject)
                };

                if (dialog.ShowDialog() != true)
                {
                    return;
                }

                // The chosen name is passed through EnsureExcelFileExtension before it is used as
                // the output path.
                targets = new[]
                {
                    new GradesheetWorkbookTarget(subject, EnsureExcelFileExtension(dialog.FileName))
                };
            }

            // Quarter values are recomputed before the rows are built, so the export reflects the
            // latest grades.
            RefreshActiveQuarterForAll();
            var studentRows = CreateGradesheetStudentRows();
            // Record copy: only RemarkRules and Subjects change, narrowed to the selected
            // subjects. The host's context object keeps its own values.
            var exportContext = context with
            {
                RemarkRules = CreateGradesheetRemarkRules(),
                Subjects = selectedSubjects
            };

            // Cleared in finally, so the busy flag is reset after success, after a handled failure
            // and after an unhandled one.
            IsDownloadingGradesheets = true;

            try
            {
                // Workbooks are written one after another on a thread-pool thread. If one write
                // throws, the remaining targets are skipped and files already written stay on
                // disk.
                await Task.Run(() =>
                {
                    foreach (var target in targets)
                    {
                        WriteGradesheetTemplateWorkbook(
                            templatePath,
                            target.OutputPath,
                            exportContext,
                            target.Subject,
                            studentRows);
                    }
                });

                // Verification runs after the await, back on the calling context, before the popup
                // closes.
                foreach (var target in targets)
                {
                    VerifyGradesheetOutput(target.OutputPath);
                }

                IsGradesheetDownloadPopupOpen = false;
                // The first target's path is passed with the success message for both the single
                // and the multiple case.
                AppMessageBox.Show(
                    targets.Count == 1
                        ? "Gradesheet saved using the CyreDor Excel template."
                        : $"{targets.Count} gradesheet workbooks saved using the CyreDor Excel template.",
                    "Gradesheets Saved",
                    MessageBoxImage.Information,
                    targets[0].OutputPath);
            }
            catch (UnauthorizedAccessException)
            {
                AppMessageBox.Show(
                    "CyreDor could not write to the selected folder. Please choose a folder where you have permission to save files.",
                    "Export Permission Needed",
                    MessageBoxImage.Warning);
            }
            catch (IOException)
            {
                AppMessageBox.Show(
                    "The Excel file is currently open or locked by another app. Please close the workbook, then try downloading the gradesheets again.",
                    "Excel File In Use",
                    MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                AppMessageBox.Show(
                    $"Unable to save the CyreDor gradesheets.\n\n{ex.Message}",
                    "Export Failed",
                    MessageBoxImage.Error);
            }
            finally
            {
                IsDownloadingGradesheets = false;
            }
        }

        /// <summary>
        /// Matches sheet rows to existing students by normalized name and replaces the current
        /// quarter's grade list of each match with the single uploaded grade.
        /// </summary>
        [RelayCommand]
        private void UploadGrades()
        {
            if (IsFinalQuarter)
            {
                ShowFinalQuarterComputedMessage();
                return;
            }

            var dialog = new OpenFileDialog { Filter = "Excel Files (*.xlsx)|*.xlsx" };
            if (!(dialog.ShowDialog() == true))
                return;

            try
            {
                using (var workbook = OpenWorkbookSnapshot(dialog.FileName))
                {
                    var worksheet = workbook.Worksheets.First();
                    // A false result means the sheet's layout was not recognised; nothing has been
                    // changed at that point.
                    if (!TryGetGradeUploadRows(worksheet, out var uploadedRows))
                    {
                        ShowInvalidFormatMessage();
                        return;
                    }

                    var unmatchedNames = new Collection<string>();
                    var updatedCount = 0;

                    foreach (var uploadedRow in uploadedRows)
                    {
                        // Rows whose name is blank after normalizing are skipped and are not
                        // reported as unmatched.
                        var nameFromExcel = NormalizeName(uploadedRow.Name);
                        if (string.IsNullOrWhiteSpace(nameFromExcel))
                            continue;

                        // Only the first student with an equal normalized name is updated. If the
                        // sheet repeats a name, the later row wins, because the list is cleared
                        // before each add. For example, rows "Cruz, A" 85 then "CRUZ, A" 90 would
                        // leave 90 if both normalize to the same value.
                        var matchingStudent = Students.FirstOrDefault(s =>
                            NormalizeName(s.Name) == nameFromExcel);

                        if (matchingStudent == null)
                        {
                            // Unmatched names are reported as written in the sheet, trimmed, not
                            // in normalized form.
                            unmatchedNames.Add(uploadedRow.Name.Trim());
                            continue;
                        }

                        // A matched student without a grade list for this quarter is skipped
                        // silently and counted neither as updated nor as unmatched.
                        var quarterGrades = GetQuarterGrades(matchingStudent);
                        if (quarterGrades == null)
                            continue;

                        quarterGrades.Clear();
                        quarterGrades.Add(uploadedRow.Grade);

                        updatedCount++;
                    }

                    // With no matches the method returns before any recomputation or flag change.
                    if (updatedCount == 0)
                    {
                        ShowNoMatchesMessage(unmatchedNames);
                        return;
                    }

                    if (unmatchedNames.Count > 0)
                    {
                        ShowPartialMatchMessage(updatedCount, unmatchedNames);
                    }
                    else
                    {
                        SystemSounds.Asterisk.Play();
                        AppMessageBox.Show("Grades uploaded successfully!", "Upload Successful", MessageBoxImage.Information);
                    }

                    RefreshActiveQuarterForAll();
                    // Grades were changed inside existing items, which raises no collection
                    // change, so Students is announced as changed to make bindings re-read it.
                    OnPropertyChanged(nameof(Students));
                    IsSubjectUploadPopupOpen = false;
                    HasUploadedGradeData = true;
                    SharedDataChanged?.Invoke();
                }
            }
            catch (IOException)
            {
                ShowExcelFileInUseMessage();
            }
            catch (UnauthorizedAccessException)
            {
                ShowExcelFileInUseMessage();
            }
        }

        /// <summary>
        /// One-time import of the class list from a names sheet, with a loading indicator kept
        /// visible for a minimum time.
        /// </summary>
        [RelayCommand]
        private async Task UploadNames()
        {
            if (IsFinalQuarter)
            {
                ShowFinalQuarterComputedMessage();
                return;
            }

            if (HasUploadedNames)
            {
                AppMessageBox.Show(
                    "Student names have already been uploaded. Uploading names more than once is not allowed.",
                    "Names Already Uploaded",
                    MessageBoxImage.Warning);
                return;
            }

            var dialog = new OpenFileDialog { Filter = "Excel Files (*.xlsx)|*.xlsx" };
            if (!(dialog.ShowDialog() == true))
                return;

            // The start time is taken right after the file is chosen; the minimum display time is
            // counted from here.
            IsUploadingNames = true;
            var loadingStartedAt = DateTime.UtcNow;
            var uploadCompleted = false;
            try
            {
                // The file is parsed on a worker thread; a null result means the sheet matched no
                // accepted names layout.
                var loadedStudents = await Task.Run(() => LoadStudentsFromFile(dialog.FileName, includeQuarterGrade: false));
                if (loadedStudents == null)
                {
                    ShowInvalidNameUploadFormatMessage();
                    return;
                }

                StudentsBulkUpdateChanged?.Invoke(true);
                try
                {
                    if (ReplaceStudentsRequested != null)
                    {
                        ReplaceStudentsRequested(loadedStudents);
                    }
                    else
                    {
                        Students.Clear();
                        foreach (var student in loadedStudents)
                        {
                            Students.Add(student);
                        }
                    }
                }
                finally
                {
                    StudentsBulkUpdateChanged?.Invoke(false);
                }

                RefreshActiveQuarterForAll();
                // Set only after the list has been replaced, so a failed or rejected upload can be
                // retried.
                HasUploadedNames = true;

                // Raises StudentNamesUploaded at ContextIdle priority, then awaits an empty
                // ApplicationIdle call. That call completes only after higher-priority queued
                // work, including layout and rendering, has run, so the indicator stays until the
                // new list is drawn.
                var dispatcher = System.Windows.Application.Current?.Dispatcher;
                if (dispatcher != null)
                {
                    await dispatcher.InvokeAsync(() => StudentNamesUploaded?.Invoke(), DispatcherPriority.ContextIdle);
                    await dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
                }
                else
                {
                    // Without a WPF Application (no dispatcher) the callback is invoked directly.
                    StudentNamesUploaded?.Invoke();
                }

                await EnsureMinimumLoadingDurationAsync(loadingStartedAt);
                uploadCompleted = true;
            }
            catch (IOException)
            {
                await EnsureMinimumLoadingDurationAsync(loadingStartedAt);
                ShowExcelFileInUseMessage();
                return;
            }
            catch (UnauthorizedAccessException)
            {
                await EnsureMinimumLoadingDurationAsync(loadingStartedAt);
                ShowExcelFileInUseMessage();
                return;
            }
            finally
            {
                IsUploadingNames = false;
            }

            // The success dialog appears after the finally block, so the loading indicator is
            // already hidden behind it.
            if (uploadCompleted)
            {
                AppMessageBox.Show("Student names uploaded successfully!", "Upload Successful", MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Waits out the rest of 1200 ms since the start. For example, started 300 ms ago it waits
        /// 900 ms; started 1500 ms ago the remainder is -300 and it returns at once.
        /// </summary>
        private static async Task EnsureMinimumLoadingDurationAsync(DateTime loadingStartedAtUtc)
        {
            const int MinimumVisibleLoadingMilliseconds = 1200;
            var elapsed = (int)(DateTime.UtcNow - loadingStartedAtUtc).TotalMilliseconds;
            var remaining = MinimumVisibleLoadingMilliseconds - elapsed;
            if (remaining > 0)
            {
                await Task.Delay(remaining);
            }
        }

        /// <summary>
        /// Opens with FileShare.ReadWrite and Delete, so a workbook another program holds open for
        /// writing can still be read. The bytes are copied into memory and the file stream is
        /// closed when the method returns. An exclusive lock still throws IOException, which the
        /// callers catch.
        /// </summary>
        private static XLWorkbook OpenWorkbookSnapshot(string fileName)
        {
            using var sourceStream = new FileStream(
                fileName,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            using var snapshotStream = new MemoryStream();
            sourceStream.CopyTo(snapshotStream);
            // The copy leaves the memory stream at its end; rewinding to 0 lets the workbook read
            // it from the start.
            snapshotStream.Position = 0;

            return new XLWorkbook(snapshotStream);
        }

        private static void ShowExcelFileInUseMessage()
        {
            AppMessageBox.Show(
                "CyreDor could not read the selected Excel file because it is open or locked by another app. Save the workbook in Excel, then close it or try uploading it again.",
                "Excel File In Use",
                MessageBoxImage.Warning);
        }

        /// <summary>
        /// Returns null when the first worksheet fails the layout check, which callers treat as an
        /// invalid format. With includeQuarterGrade true the quarter sheet layout is required.
        /// Otherwise a names layout and its start row are detected. Both paths return the students
        /// sorted alphabetically.
        /// </summary>
        private List<Student> LoadStudentsFromFile(string fileName, bool includeQuarterGrade)
        {
            using var workbook = OpenWorkbookSnapshot(fileName);
            var worksheet = workbook.Worksheets.First();
            if (includeQuarterGrade)
            {
                if (!HasExpectedQuarterSheetFormat(worksheet))
                    return null;

                var loadedStudents = BuildStudentsFromSheet(worksheet, includeQuarterGrade: true);
                return SortStudentsAlphabetically(loadedStudents).ToList();
            }

            if (!TryGetNameUploadFormat(worksheet, out var nameFormat, out var startRow))
                return null;

            var namesOnly = BuildStudentsFromNameUploadSheet(worksheet, nameFormat, startRow);
            return SortStudentsAlphabetically(namesOnly).ToList();
        }
    }
}
