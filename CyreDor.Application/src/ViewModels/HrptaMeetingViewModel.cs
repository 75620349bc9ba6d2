/*
 * Keeps HRPTA meeting attendance ticks for three terms for each learner, stored per school, school
 * year, grade and section in one per-user JSON file under application data. The constructor loads
 * the whole store, then listens to the main and profile view models so that Refresh rebuilds
 * Learners from main.Students and restores saved ticks. Ticking a row raises OnAttendanceChanged,
 * which replaces the current class's entry and rewrites the file. The refreshing flag keeps
 * rebuilds from saving. The export commands open a panel, check the term and date, and hand a Word
 * template to HrptaAttendanceWordExportService.
 */
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Application.Services;
using Microsoft.Win32;

namespace CyreDor.Application.ViewModels;

public sealed partial class HrptaMeetingViewModel : ObservableObject
{
    /// <summary>
    /// The counts are computed on each read and raise no change events of their own, so
    /// NotifyTermCounts must be called after Learners or a tick changes.
    /// </summary>
    public int Term1Count => Learners.Count(learner => learner.Term1);
    public int Term2Count => Learners.Count(learner => learner.Term2);
    public int Term3Count => Learners.Count(learner => learner.Term3);
    public string Term1Header => $"Term 1 ({Term1Count})";
    public string Term2Header => $"Term 2 ({Term2Count})";
    public string Term3Header => $"Term 3 ({Term3Count})";
    public string PageTitle => "HRPTA Meeting";
    public string PageSubtitle => $"{main.GradeLevel} - {main.SectionName} | School Year {profile.SchoolYear}";
    /// <summary>
    /// If this is unset or returns null, ExportAttendanceSheet stops without a message.
    /// </summary>
    public Func<OfficialListWordExportContext?>? WordExportContextProvider { get; set; }
    private readonly MainViewModel main;
    private readonly ProfileViewModel profile;
    /// <summary>
    /// Keyed by the string that Refresh builds; a missing file or a JSON null leaves this empty.
    /// </summary>
    private Dictionary<string, List<HrptaMeetingLearner>> forms = [];
    private string contextKey = string.Empty;
    private bool refreshing;

    public ObservableCollection<HrptaMeetingLearner> Learners { get; } = [];

    [ObservableProperty]
    private string saveStatus = string.Empty;

    public int[] AttendanceTerms { get; } = { 1, 2, 3 };

    [ObservableProperty]
    private bool isAttendanceExportOpen;

    [ObservableProperty]
    private int attendanceTerm = 1;

    [ObservableProperty]
    private DateTime? meetingDate = DateTime.Today;

    public HrptaMeetingViewModel(MainViewModel main, ProfileViewModel profile)
    {
        this.main = main;
        this.profile = profile;
        try
        {
            if (File.Exists(StorePath)) forms = JsonSerializer.Deserialize<Dictionary<string, List<HrptaMeetingLearner>>>(File.ReadAllText(StorePath)) ?? [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { SaveStatus = "Meeting records could not be loaded."; }
        main.FactoryResetCompleted += Reset;
        // IsBulkUpdatingStudents is watched so that when a bulk update ends, the skipped Refresh
        // runs once.
        main.PropertyChanged += (_, args) => { if (args.PropertyName is "StudentListVersion" or "GradeLevel" or "SectionName" or nameof(MainViewModel.IsBulkUpdatingStudents)) Refresh(); };
        profile.PropertyChanged += (_, args) => { if (args.PropertyName is nameof(ProfileViewModel.SchoolId) or nameof(ProfileViewModel.SchoolYear)) Refresh(); };
    }

    public void Refresh()
    {
        // Rebuilding during a bulk update is skipped, and the flag's later change triggers it.
        if (main.IsBulkUpdatingStudents) return;
        // Values are trimmed and upper-cased, and null becomes empty, so " 123 ", null, "Grade 7",
        // "a" gives ["123","","GRADE 7","A"] and case or spacing variants share one key.
        contextKey = JsonSerializer.Serialize(new[] { profile.SchoolId, profile.SchoolYear, main.GradeLevel, main.SectionName }.Select(value => (value ?? string.Empty).Trim().ToUpperInvariant()));
        // With no saved entry, saved is null and every term starts unticked.
        forms.TryGetValue(contextKey, out var saved);
        refreshing = true;
        try
        {
            // Old rows are unhooked so that discarded objects can no longer trigger saves.
            foreach (var item in Learners) item.PropertyChanged -= OnAttendanceChanged;
            Learners.Clear();
            var number = 1;
            // Blank names are skipped; males come first because false sorts before true, then
            // names ignoring case, numbered from 1 in that order.
            foreach (var student in main.Students.Where(student => !string.IsNullOrWhiteSpace(student.Name)).OrderBy(student => student.IsFemale).ThenBy(student => student.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                // The first match needs a positive id and the same trimmed name; the fallback
                // matches sex and name so ticks survive an id change. If two saved rows tie, the
                // first one wins.
                var old = saved?.FirstOrDefault(row => row.StudentId == student.Id && student.Id > 0 && string.Equals(row.Name.Trim(), student.Name.Trim(), StringComparison.OrdinalIgnoreCase))
                          ?? saved?.FirstOrDefault(row => row.IsFemale == student.IsFemale && string.Equals(row.Name.Trim(), student.Name.Trim(), StringComparison.OrdinalIgnoreCase));
                var row = new HrptaMeetingLearner { Number = number++, StudentId = student.Id, Name = student.Name.Trim(), IsFemale = student.IsFemale, Term1 = old?.Term1 ?? false, Term2 = old?.Term2 ?? false, Term3 = old?.Term3 ?? false };
                row.PropertyChanged += OnAttendanceChanged;
                Learners.Add(row);
            }
        }
        finally { refreshing = false; }
        // The subtitle reads grade, section and year, which may have changed.
        OnPropertyChanged(nameof(PageSubtitle));
        NotifyTermCounts();
    }

    private void Reset()
    {
        // Memory is cleared first, so a failed delete still leaves no records in use, and the next
        // tick rewrites the file.
        forms.Clear();
        try { if (File.Exists(StorePath)) File.Delete(StorePath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { SaveStatus = "Meeting records could not be cleared."; }
        Refresh();
    }

    /// <summary>
    /// A ticked or cleared term is saved at once under the current class key; rebuilding the list
    /// saves nothing.
    /// </summary>
    private void OnAttendanceChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Row subscriptions are made after the terms are set, so this mainly blocks saves while
        // the list is being replaced.
        if (refreshing) return;
        // The entry holds the same row objects as Learners, and the whole dictionary for every
        // class is rewritten on each tick.
        forms[contextKey] = Learners.ToList();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
            File.WriteAllText(StorePath, JsonSerializer.Serialize(forms));
            // A successful save clears any earlier error message.
            SaveStatus = string.Empty;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { SaveStatus = "Meeting records could not be saved."; }
        NotifyTermCounts();
    }

    private void NotifyTermCounts()
    {
        OnPropertyChanged(nameof(Term1Count));
        OnPropertyChanged(nameof(Term2Count));
        OnPropertyChanged(nameof(Term3Count));
        OnPropertyChanged(nameof(Term1Header));
        OnPropertyChanged(nameof(Term2Header));
        OnPropertyChanged(nameof(Term3Header));
    }

    [RelayCommand]
    private void DownloadAttendanceSheet() => IsAttendanceExportOpen = true;

    [RelayCommand]
    private void CancelAttendanceExport() => IsAttendanceExportOpen = false;

    [RelayCommand]
    private void ExportAttendanceSheet()
    {
        // A missing date or a term outside 1 to 3 stops the export with a warning.
        if (MeetingDate is null || AttendanceTerm is < 1 or > 3)
        {
            AppMessageBox.Show("Select a term and meeting date.", "Attendance Sheet", System.Windows.MessageBoxImage.Warning);
            return;
        }

        var context = WordExportContextProvider?.Invoke();
        if (context is null) return;

        var templatePath = Path.Combine(AppContext.BaseDirectory, "Templates", "HRPTA Attendance Sheet.docx");
        if (!File.Exists(templatePath))
        {
            AppMessageBox.Show("The attendance sheet template is missing. Reinstall CyreDor to restore it.", "Template Missing", System.Windows.MessageBoxImage.Warning);
            return;
        }

        var nameBase = $"Term {AttendanceTerm} Attendance_{context.GradeSection}_{MeetingDate:yyyy-MM-dd}.docx";
        // Invalid filename characters, such as the '/' in a GradeSection like "7/A", become '_'.
        nameBase = string.Concat(nameBase.Select(character => Path.GetInvalidFileNameChars().Contains(character) ? '_' : character));
        var dialog = new SaveFileDialog
        {
            Title = "Download Attendance Sheet",
            Filter = "Word Document (*.docx)|*.docx",
            DefaultExt = ".docx",
            AddExtension = true,
            FileName = nameBase
        };

        if (dialog.ShowDialog() != true) return;

        try
        {
            // Rows come from main's advisory lists, copied into new lists.
            HrptaAttendanceWordExportService.ExportFromTemplate(
                dialog.FileName,
                templatePath,
                context,
                AttendanceTerm,
                MeetingDate.Value,
                main.AdvisoryMaleStudentRows.ToList(),
                main.AdvisoryFemaleStudentRows.ToList());
            // The panel closes only on success, so after a failure it stays open for another try.
            IsAttendanceExportOpen = false;
            AppMessageBox.Show("Attendance sheet downloaded successfully.", "Export Successful", System.Windows.MessageBoxImage.Information, dialog.FileName);
        }
        catch (Exception ex)
        {
            AppMessageBox.Show($"Unable to export the attendance sheet: {ex.Message}", "Export Failed", System.Windows.MessageBoxImage.Error);
        }
    }

    private static string StorePath
    {
        get
        {
            // With no logged-in user, the store falls back to the "admin" file.
            var user = LoginSecurityService.CurrentUser?.Username ?? "admin";
            // The trimmed, lower-cased username is hashed with SHA-256 into 64 hex characters, so
            // each user gets a separate, filesystem-safe file name.
            var name = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(user.Trim().ToLowerInvariant())));
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CyreDor", $"hrpta-meeting-{name}.json");
        }
    }
}
