/*
 * Holds an editable document design, either the built-in template or an uploaded image or PDF,
 * with dynamic text fields placed on it and filled from learner data held by MainViewModel. The
 * constructor builds the token, font, colour and option lists, subscribes to the main view model's
 * learners and property changes, then loads the saved layout and fills each field's text. Commands
 * move between learners and template pages, zoom the design and switch the design source. An
 * upload is stored, counted for pages, rendered to a preview image for the current page and then
 * saved with the layout. ReportCardDesignerModeOptions supplies the titles, messages, dialog text
 * and export naming, so one class serves several document modes.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Application.Services;
using CyreDor.Core.Models;
using Microsoft.Win32;

namespace CyreDor.Application.ViewModels;

/// <summary>
/// View model for creating a reusable report card design and applying it to every learner.
/// </summary>
public sealed partial class ReportCardDesignerViewModel : ObservableObject
{
    /// <summary>
    /// Starting design surface size, used until an uploaded preview image replaces it through
    /// UpdateDesignSizeFromImage.
    /// </summary>
    private const double DefaultDesignWidth = 850;
    private const double DefaultDesignHeight = 1100;
    private const string ProfileTokenCategory = "Profile";
    private const string GradesTokenCategory = "Grades";
    private const string CommentTokenCategory = "Comment";
    private const string AttendanceTokenCategory = "Attendance";
    private const string BehaviourTokenCategory = "Behavior";
    /// <summary>
    /// CanConfirmClearFields requires the typed text to equal this value exactly after trimming,
    /// with case-sensitive comparison.
    /// </summary>
    private const string RequiredClearFieldsConfirmationText = "DELETE";
    private const string AttendanceScopedTokenPrefix = "AttendanceScoped:";
    private const string AttendanceMonthLabelTokenKey = "AttendanceMonthLabel";
    private const string AttendanceSchoolDaysTokenKey = "AttendanceSchoolDays";
    private const string AttendanceTotalMonthKey = "Total";
    private const string GradesScopedTokenPrefix = "GradesScoped:";
    private const string BehaviourScopedTokenPrefix = "BehaviourScoped:";
    private const string GradesGeneralAverageKey = "GeneralAverage";
    private const string GradesTerm1FinalGradeTokenKey = "GradesTerm1FinalGrade";
    private const string GradesTerm2FinalGradeTokenKey = "GradesTerm2FinalGrade";
    private const string GradesTerm3FinalGradeTokenKey = "GradesTerm3FinalGrade";
    private const string GradesFinalRatingTokenKey = "GradesFinalRating";
    private const string GradesRemarksTokenKey = "GradesRemarks";
    private const string GradesTerm1CommentTokenKey = "GradesTerm1Comment";
    private const string GradesTerm2CommentTokenKey = "GradesTerm2Comment";
    private const string GradesTerm3CommentTokenKey = "GradesTerm3Comment";
    private const string GradesTerm4CommentTokenKey = "GradesTerm4Comment";
    private const string GradesFinalCommentTokenKey = "GradesFinalComment";
    private const string ProfileSchoolYearLineTokenKey = "SchoolYearLine";
    private const string BehaviourRatingTokenKey = "BehaviourRating";
    private const string BehaviourTermTokenKey = "BehaviourTerm";
    private const string BehaviourCoreValueTokenKey = "BehaviourCoreValue";
    private const string BehaviourStatementsTokenKey = "BehaviourStatements";
    private const string BehaviourMakaDiyosKey = "MakaDiyos";
    private const string BehaviourMakataoKey = "Makatao";
    private const string BehaviourMakaKalikasanKey = "MakaKalikasan";
    private const string BehaviourMakabansaKey = "Makabansa";
    /// <summary>
    /// These two values are the only entries of DesignSourceOptions, and
    /// IsTemplateDesignSourceSelected compares against the template value ignoring case.
    /// </summary>
    private const string DesignSourceUploadOption = "Upload Design";
    private const string DesignSourceTemplateOption = "Use Template";
    private const string UploadedDesignDefaultForegroundHex = "#000000";
    private const string LegacyUploadedDesignDefaultForegroundHex = "#12343B";
    private const string DefaultDynamicTextFontFamilyName = "Bookman Old Style";
    private const double BuiltInTemplateWidth = 1559;
    private const double BuiltInTemplateHeight = 2290;
    private const string BuiltInTemplateImageFileName = "cyredor-report-card-template-v1.png";
    private const string BuiltInTemplateFrontSourceFileName = "SF9_G4_10_SY_26_27_Front.jpg";
    private const string BuiltInTemplateBackSourceFileName = "SF9_G4_10_SY_26_27_Back.jpg";
    private const string BuiltInTemplateLegacyFrontImageFileName = "sf9-g4-10-sy-26-27-front-v1.png";
    private const string BuiltInTemplateFrontImageFilePrefix = "sf9-g4-10-sy-26-27-front-v4";
    private const string BuiltInTemplateFrontImageFileName = "sf9-g4-10-sy-26-27-front-v4-no-school-logo.png";
    private const string BuiltInTemplateBackImageFileName = "sf9-g4-10-sy-26-27-back-v1.png";
    private const double BuiltInTemplateSchoolLogoX = 1187;
    private const double BuiltInTemplateSchoolLogoY = 132;
    private const double BuiltInTemplateSchoolLogoWidth = 246;
    private const double BuiltInTemplateSchoolLogoHeight = 246;
    private const double BuiltInTemplateSchoolLogoPadding = 0;
    private const double BuiltInCertificateTemplateWidth = 1559;
    private const double BuiltInCertificateTemplateHeight = 1102;
    private const string BuiltInCertificateTemplateImageFilePrefix = "cyredor-certificate-template-v1";

    private readonly ObservableCollection<ReportCardDesignerFieldViewModel> allFields = [];
    /// <summary>
    /// Pre-rendered page images for the current design; an upload empties this list, so page
    /// navigation then depends on the PDF source file instead.
    /// </summary>
    private readonly List<string> templatePageImagePaths = [];
    private readonly MainViewModel mainViewModel;
    private readonly BehavioralTrackingSheetViewModel? behavioralTrackingSheetViewModel;
    private readonly ReportCardDesignerModeOptions modeOptions;
    private readonly Func<int, IReadOnlyList<CertificateEligibleLearner>>? certificateEligibleLearners;
    private ProfileViewModel? profileViewModel;
    private ObservableCollection<Student>? subscribedStudents;
    private ReportCardDesignerLayout? uploadedDesignLayoutBackup;
    private bool isUpdatingTokenSelection;
    private bool isApplyingLayout;

    [ObservableProperty]
    private string templateImagePath = string.Empty;

    [ObservableProperty]
    private string templateSourcePath = string.Empty;

    [ObservableProperty]
    private double designWidth = DefaultDesignWidth;

    [ObservableProperty]
    private double designHeight = DefaultDesignHeight;

    /// <summary>
    /// The zoom commands keep this between 0.5 and 2.5 in steps of 0.1, starting at 1.
    /// </summary>
    [ObservableProperty]
    private double designZoomScale = 1;

    /// <summary>
    /// Zero-based page index; TemplatePageLabel and LayoutStatus show it plus one.
    /// </summary>
    [ObservableProperty]
    private int templatePageIndex;

    [ObservableProperty]
    private int templatePageCount = 1;

    [ObservableProperty]
    private Student? selectedStudent;

    [ObservableProperty]
    private ReportCardTokenOption? selectedTokenOption;

    [ObservableProperty]
    private ReportCardDesignerFieldViewModel? selectedField;

    [ObservableProperty]
    private ReportCardAttendanceMonthOption? selectedAttendanceMonthOption;

    [ObservableProperty]
    private ReportCardGradeSubjectOption? selectedGradeSubjectOption;

    [ObservableProperty]
    private ReportCardBehaviourTermOption? selectedBehaviourTermOption;

    [ObservableProperty]
    private ReportCardBehaviourCoreValueOption? selectedBehaviourCoreValueOption;

    [ObservableProperty]
    private string selectedPeriodOption = "Term 1";

    [ObservableProperty]
    private int certificateTermNumber = 1;

    [ObservableProperty]
    private string selectedTokenCategory = ProfileTokenCategory;

    [ObservableProperty]
    private bool isSettingsPanelOpen;

    [ObservableProperty]
    private bool isQuickActionPanelOpen;

    [ObservableProperty]
    private bool isTemplateDesignVisible = true;

    [ObservableProperty]
    private bool isEditingLocked;

    [ObservableProperty]
    private bool isExportingPdf;

    [ObservableProperty]
    private string exportStatusText = string.Empty;

    [ObservableProperty]
    private bool isClearFieldsConfirmationVisible;

    [ObservableProperty]
    private string clearFieldsConfirmationText = string.Empty;

    /// <summary>
    /// New instances start in upload mode, which is also the only mode where
    /// IsFieldEditingAvailable can be true.
    /// </summary>
    [ObservableProperty]
    private string selectedDesignSourceOption = DesignSourceUploadOption;

    [ObservableProperty]
    private bool isDesignSourceMenuOpen;

    [ObservableProperty]
    private bool isTextColorMenuOpen;

    public ObservableCollection<Student> AvailableStudents { get; } = [];

    public ObservableCollection<string> DesignSourceOptions { get; } =
    [
        DesignSourceUploadOption,
        DesignSourceTemplateOption
    ];

    public ObservableCollection<string> PeriodOptions { get; } = [];

    public IReadOnlyList<int> CertificateTermNumbers { get; } = [1, 2, 3];

    public ObservableCollection<string> FontFamilyOptions { get; } = [];

    public ObservableCollection<string> TextCaseOptions { get; } = ["Normal", "All Caps", "Sentence Case"];

    public ObservableCollection<ReportCardTextColorOption> TextColorOptions { get; } = [];

    public ObservableCollection<string> TokenCategoryOptions { get; } = [];

    public ObservableCollection<ReportCardAttendanceMonthOption> AttendanceMonthOptions { get; } = [];

    public ObservableCollection<ReportCardGradeSubjectOption> GradeSubjectOptions { get; } = [];

    public ObservableCollection<ReportCardBehaviourTermOption> BehaviourTermOptions { get; } = [];

    public ObservableCollection<ReportCardBehaviourCoreValueOption> BehaviourCoreValueOptions { get; } = [];

    public ObservableCollection<ReportCardTokenOption> TokenOptions { get; } = [];

    public ObservableCollection<ReportCardTokenOption> FilteredTokenOptions { get; } = [];

    public ObservableCollection<ReportCardDesignerFieldViewModel> Fields { get; } = [];

    public string PageTitle => modeOptions.PageTitle;

    public string PageSubtitle => modeOptions.PageSubtitle;

    /// <summary>
    /// The source path wins over the preview image path, so an uploaded PDF shows its own name
    /// rather than the rendered page image; with neither set the mode's empty-design message is
    /// shown.
    /// </summary>
    public string TemplateFileName => !string.IsNullOrWhiteSpace(TemplateSourcePath)
        ? Path.GetFileName(TemplateSourcePath)
        : !string.IsNullOrWhiteSpace(TemplateImagePath)
            ? Path.GetFileName(TemplateImagePath)
            : modeOptions.EmptyDesignMessage;

    /// <summary>
    /// The file is checked on every read, so a preview path whose file has been removed counts as
    /// no design, which also disables both zoom commands.
    /// </summary>
    public bool HasTemplateImage => !string.IsNullOrWhiteSpace(TemplateImagePath) && File.Exists(TemplateImagePath);

    public bool HasSelectedField => SelectedField is not null;

    public string SelectedStudentLabel => SelectedStudent?.Name ?? "Preview learner";

    /// <summary>
    /// The count is clamped to at least 1, so index 0 with a count of 0 reads "Page 1 of 1".
    /// </summary>
    public string TemplatePageLabel => $"Page {TemplatePageIndex + 1} of {Math.Max(1, TemplatePageCount)}";

    /// <summary>
    /// The scale is shown as a whole percentage: 1.25 becomes "125%" and 0.5 becomes "50%".
    /// </summary>
    public string DesignZoomLabel => $"{DesignZoomScale * 100d:0}%";

    /// <summary>
    /// Each side is rounded before formatting, so 849.6 by 1100.2 reads "850 x 1100".
    /// </summary>
    public string DesignSizeLabel => $"{Math.Round(DesignWidth):0} x {Math.Round(DesignHeight):0}";

    /// <summary>
    /// The suffix drops only at exactly one field: 1 gives "1 dynamic field on page 1", while 0 or
    /// 3 take "fields".
    /// </summary>
    public string LayoutStatus => !HasTemplateImage
        ? modeOptions.LayoutStatusWithoutDesign
        : $"{Fields.Count} dynamic field{(Fields.Count == 1 ? string.Empty : "s")} on page {TemplatePageIndex + 1}";

    public string ClearFieldsRequiredText => RequiredClearFieldsConfirmationText;

    public string EmptyDesignMessage => modeOptions.EmptyDesignMessage;

    public string ExportDocumentSingular => modeOptions.ExportDocumentSingular;

    public string ExportDocumentPlural => modeOptions.ExportDocumentPlural;

    public string ExportFolderPrefix => modeOptions.ExportFolderPrefix;

    public bool IsBackNavigationVisible => modeOptions.IsBackNavigationVisible;

    public bool IsStandaloneCloseVisible => modeOptions.IsStandaloneCloseVisible;

    public bool HasEditableSelectedField => HasSelectedField && IsFieldEditingAvailable;

    /// <summary>
    /// Trimming lets " DELETE " pass while "delete" fails; a null text trims to null and never
    /// matches, and nothing passes while fields are locked or the template source is selected.
    /// </summary>
    public bool CanConfirmClearFields => IsFieldEditingAvailable &&
        string.Equals(ClearFieldsConfirmationText?.Trim(), RequiredClearFieldsConfirmationText, StringComparison.Ordinal);

    public bool IsAttendanceTokenCategorySelected =>
        string.Equals(SelectedTokenCategory, AttendanceTokenCategory, StringComparison.OrdinalIgnoreCase);

    public bool IsGradesTokenCategorySelected =>
        string.Equals(SelectedTokenCategory, GradesTokenCategory, StringComparison.OrdinalIgnoreCase);

    public bool IsBehaviourTokenCategorySelected =>
        string.Equals(SelectedTokenCategory, BehaviourTokenCategory, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The standard picker is hidden only while the behaviour category is chosen; that category
    /// uses its own term and core value pickers.
    /// </summary>
    public bool IsStandardFieldPickerVisible => !IsBehaviourTokenCategorySelected;

    public bool IsEditingEnabled => !IsEditingLocked;

    public string EditingLockActionLabel => IsEditingLocked ? "Unlock Editing" : "Lock Editing";

    public string TemplateDesignVisibilityActionLabel => IsTemplateDesignVisible ? "Hide Design" : "Show Design";

    public bool IsTemplateDesignSourceSelected =>
        string.Equals(SelectedDesignSourceOption, DesignSourceTemplateOption, StringComparison.OrdinalIgnoreCase);

    public bool IsUploadDesignSourceSelected => !IsTemplateDesignSourceSelected;

    /// <summary>
    /// Choosing the built-in template or locking editing both turn off field editing.
    /// </summary>
    public bool IsFieldEditingAvailable => IsUploadDesignSourceSelected && !IsEditingLocked;

    public string DesignSourceActionLabel => IsTemplateDesignSourceSelected
        ? DesignSourceTemplateOption
        : DesignSourceUploadOption;

    public ReportCardDesignerViewModel(
        MainViewModel mainViewModel,
        BehavioralTrackingSheetViewModel? behavioralTrackingSheetViewModel = null,
        ReportCardDesignerModeOptions? modeOptions = null,
        Func<int, IReadOnlyList<CertificateEligibleLearner>>? certificateEligibleLearners = null)
    {
        this.mainViewModel = mainViewModel;
        this.behavioralTrackingSheetViewModel = behavioralTrackingSheetViewModel;
        // Without explicit options the view model runs in report card mode.
        this.modeOptions = modeOptions ?? ReportCardDesignerModeOptions.ReportCard;
        // Given only to the Certificate Maker: it offers the chosen term's eligible learners alone.
        this.certificateEligibleLearners = certificateEligibleLearners;
        // The option lists are built first, the filtered token list is derived after them, and
        // field text is filled only after LoadLayout has created the saved fields.
        BuildTokenOptions();
        BuildFontFamilyOptions();
        BuildTextColorOptions();
        RefreshAttendanceMonthOptions();
        RefreshGradeSubjectOptions();
        RefreshBehaviourOptions();
        RefreshFilteredTokenOptions();
        // Learner collection changes and main view model property changes both feed back into the
        // learner list and field text.
        SubscribeToStudentsCollection(mainViewModel.Students);
        mainViewModel.PropertyChanged += OnMainViewModelPropertyChanged;
        Fields.CollectionChanged += OnFieldsCollectionChanged;
        RefreshPeriodOptions();
        RefreshAvailableStudents();
        LoadLayout();
        RefreshAllFieldText();
    }

    public void AttachProfile(ProfileViewModel profileViewModel)
    {
        // Attaching the same profile again does nothing, so its handler is never subscribed twice.
        if (ReferenceEquals(this.profileViewModel, profileViewModel))
        {
            return;
        }

        if (this.profileViewModel is not null)
        {
            // The previous profile's handler is detached first so its changes stop updating this
            // designer.
            this.profileViewModel.PropertyChanged -= OnProfileViewModelPropertyChanged;
        }

        this.profileViewModel = profileViewModel;
        this.profileViewModel.PropertyChanged += OnProfileViewModelPropertyChanged;
        RefreshAttendanceMonthOptions();
        // A new profile can change the built-in template, so the design is refreshed and the
        // layout saved before field text is refilled.
        RefreshBuiltInTemplateDesignForCurrentProfile(saveLayout: true);
        RefreshAllFieldText();
    }

    /// <summary>
    /// Re-reads periods, learners, grade subjects and behaviour options; it does not reload the
    /// layout or the attendance months.
    /// </summary>
    public void Refresh()
    {
        RefreshPeriodOptions();
        RefreshAvailableStudents();
        RefreshGradeSubjectOptions();
        RefreshBehaviourOptions();
        RefreshAllFieldText();
    }

    [RelayCommand]
    private void ToggleSettingsPanel()
    {
        IsSettingsPanelOpen = !IsSettingsPanelOpen;
    }

    [RelayCommand]
    private void CloseSettingsPanel()
    {
        IsSettingsPanelOpen = false;
    }

    [RelayCommand(CanExecute = nameof(CanNavigateStudents))]
    private void SelectPreviousStudent()
    {
        MoveSelectedStudent(-1);
    }

    [RelayCommand(CanExecute = nameof(CanNavigateStudents))]
    private void SelectNextStudent()
    {
        MoveSelectedStudent(1);
    }

    private bool CanNavigateStudents()
    {
        // Moving between learners needs at least two of them.
        return AvailableStudents.Count > 1;
    }

    [RelayCommand(CanExecute = nameof(CanNavigateTemplatePages))]
    private Task SelectPreviousTemplatePage()
    {
        return MoveTemplatePageAsync(-1);
    }

    [RelayCommand(CanExecute = nameof(CanNavigateTemplatePages))]
    private Task SelectNextTemplatePage()
    {
        return MoveTemplatePageAsync(1);
    }

    private bool CanNavigateTemplatePages()
    {
        // Because && binds tighter than ||, this reads: more than one page, and either
        // pre-rendered page images exist or the source is a PDF that still exists on disk.
        return TemplatePageCount > 1 && (HasTemplatePageImages() || IsPdfFile(TemplateSourcePath) && File.Exists(TemplateSourcePath));
    }

    [RelayCommand(CanExecute = nameof(CanZoomOutDesign))]
    private void ZoomOutDesign()
    {
        // Rounding to two decimals stops repeated 0.1 steps from drifting, so 0.6 lands on 0.5
        // rather than just below it; the result is then held at 0.5 or above.
        DesignZoomScale = Math.Max(0.5, Math.Round(DesignZoomScale - 0.1, 2));
    }

    private bool CanZoomOutDesign()
    {
        return HasTemplateImage && DesignZoomScale > 0.5;
    }

    [RelayCommand(CanExecute = nameof(CanZoomInDesign))]
    private void ZoomInDesign()
    {
        // Each step adds 0.1 and rounds, so from 1 the scale reaches 2.5 after fifteen steps and
        // stays there.
        DesignZoomScale = Math.Min(2.5, Math.Round(DesignZoomScale + 0.1, 2));
    }

    private bool CanZoomInDesign()
    {
        return HasTemplateImage && DesignZoomScale < 2.5;
    }

    [RelayCommand(CanExecute = nameof(CanEditLayout))]
    private async Task OpenDesignSource()
    {
        // Uses whatever source is currently selected, unlike OpenDesignSourceOption, which passes
        // the option chosen from the menu.
        await OpenDesignSourceAsync(SelectedDesignSourceOption);
    }

    [RelayCommand(CanExecute = nameof(CanOpenDesignSourceOption))]
    private async Task OpenDesignSourceOption(string? option)
    {
        await OpenDesignSourceAsync(option);
    }

    private bool CanOpenDesignSourceOption(string? option) => CanEditLayout();

    private async Task OpenDesignSourceAsync(string? option)
    {
        // An empty option or one not in DesignSourceOptions falls back to the current selection;
        // Contains uses case-sensitive string equality here.
        var requestedOption = !string.IsNullOrWhiteSpace(option) && DesignSourceOptions.Contains(option)
            ? option
            : SelectedDesignSourceOption;
        // The menu closes before any dialog or rendering starts.
        IsDesignSourceMenuOpen = false;

        if (string.Equals(requestedOption, DesignSourceTemplateOption, StringComparison.OrdinalIgnoreCase))
        {
            await ApplyBuiltInTemplate();
            return;
        }

        // Restoring the earlier upload is tried only when switching away from the template; the &&
        // short-circuits, so no restore runs in upload mode, and a failed restore falls through to
        // a new upload.
        var restoredUploadedDesign = IsTemplateDesignSourceSelected &&
                                     await TryRestoreUploadedDesignLayoutAsync();
        if (restoredUploadedDesign)
        {
            SaveLayout();
            return;
        }

        await UploadDesign();
    }

    [RelayCommand(CanExecute = nameof(CanEditLayout))]
    private async Task UploadDesign()
    {
        // The previous choice is kept so that cancelling the dialog puts the selection back.
        var previousDesignSourceOption = SelectedDesignSourceOption;
        SelectedDesignSourceOption = DesignSourceUploadOption;

        var dialog = new OpenFileDialog
        {
            Title = modeOptions.UploadDesignDialogTitle,
            Filter = "Supported design files (*.png;*.jpg;*.jpeg;*.bmp;*.pdf)|*.png;*.jpg;*.jpeg;*.bmp;*.pdf|Image files (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp|PDF files (*.pdf)|*.pdf",
            CheckFileExists = true,
            Multiselect = false
        };

        // ShowDialog returns a nullable bool, and anything but true, including null, is treated as
        // a cancel.
        if (dialog.ShowDialog() != true)
        {
            SelectedDesignSourceOption = previousDesignSourceOption;
            return;
        }

        try
        {
            // Built-in template state is cleared before the new file is stored, so the upload
            // replaces the template design.
            ClearBuiltInTemplateForUploadMode(false);
            var storedDesignPath = StoreUploadedDesignFile(dialog.FileName);
            // Emptying the page image list makes page navigation rely on the stored PDF instead of
            // any template pages.
            SetTemplatePageImagePaths([]);
            TemplateSourcePath = storedDesignPath;
            TemplatePageIndex = 0;
            // Only PDFs can have several pages; an image upload always counts as one page.
            TemplatePageCount = IsPdfFile(storedDesignPath)
                ? await GetPdfPageCountAsync(storedDesignPath)
                : 1;
            DesignZoomScale = 1;
            IsTemplateDesignVisible = true;

            // The first page is rendered to a preview image, and the design size then follows that
            // image's dimensions.
            var previewImagePath = await PrepareDesignImageAsync(storedDesignPath, TemplatePageIndex);
            TemplateImagePath = previewImagePath;
            UpdateDesignSizeFromImage(previewImagePath);

            // Starter fields are added only to an empty layout, so fields already placed survive a
            // design swap.
            if (Fields.Count == 0)
            {
                AddStarterFields();
            }

            // The layout is saved only after every step above has succeeded.
            SaveLayout();
        }
        catch (Exception exception)
        {
            // Any failure while storing, counting or rendering is reported in a warning box with
            // the mode's message prefix, and the upload source stays selected.
            AppMessageBox.Show(modeOptions.UploadDesignFailureMessagePrefix + ": " + exception.Message,
                "Upload Design Failed",
                System.Windows.MessageBoxImage.Warning,
                null);
        }
    }
}
