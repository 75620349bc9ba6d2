/*
 * Builds a per-item table of how many scanned learners got each test item right, wrong or left
 * blank, and exports that table into an Excel template. The data comes from the result collection
 * on the main view model, filtered to the selected class, term and assessment. Refresh rebuilds
 * the rows whenever the main view model's selection, its result or class collections, or this
 * model's own quarter or assessment changes. Competency text typed into rows is saved in a
 * dictionary before each rebuild and restored afterwards, keyed by class, term and assessment.
 * Export rebuilds the rows, fills the template with ClosedXML and saves it, then edits the saved
 * package as a zip to swap header logos, and finally reopens the file to check two cells.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ClosedXML.Excel;
using Microsoft.Win32;
using CyreDor.Application.Services;
using System.Windows.Media.Imaging;
using System.Xml.Linq;

namespace CyreDor.Application.ViewModels;

public sealed partial class ItemAnalysisViewModel : ObservableObject
{
    private const string ItemAnalysisTemplateFileName = "ItemAnalysis_Template.xlsx";
    /// <summary>
    /// The template holds 50 item rows, rows 13 to 62, with the signature block starting directly
    /// below at row 63; row insertion and deletion are measured against these numbers.
    /// </summary>
    private const int TemplateFirstItemRow = 13;
    private const int TemplateLastItemRow = 62;
    private const int TemplateSignatureStartRow = 63;
    /// <summary>
    /// Item rows span columns A to G; style copying and row clearing use this range.
    /// </summary>
    private const int TemplateFirstColumn = 1;
    private const int TemplateLastColumn = 7;
    /// <summary>
    /// Drawing anchors whose zero-based starting row is below this value are treated as header
    /// logos that can be replaced.
    /// </summary>
    private const int TemplateHeaderLastLogoRow = 7;
    /// <summary>
    /// These namespaces and the relationship type are used to read drawing parts and their .rels
    /// files inside the saved .xlsx package.
    /// </summary>
    private const string ImageRelationshipType = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/image";
    private static readonly XNamespace SpreadsheetDrawingNamespace = "http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing";
    private static readonly XNamespace DrawingNamespace = "http://schemas.openxmlformats.org/drawingml/2006/main";
    private static readonly XNamespace RelationshipNamespace = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private static readonly XNamespace PackageRelationshipsNamespace = "http://schemas.openxmlformats.org/package/2006/relationships";

    [ObservableProperty]
    private ItemAnalysisAssessmentOption? _selectedAssessment;

    [ObservableProperty]
    private string _selectedQuarterPrefix = "Q1";

    [ObservableProperty]
    private int _totalScannedLearners;

    [ObservableProperty]
    private int _totalCorrectAnswers;

    [ObservableProperty]
    private int _totalWrongAnswers;

    [ObservableProperty]
    private int _totalItems;

    [ObservableProperty]
    private string _statusText = "No item-level scanner data yet.";

    /// <summary>
    /// Maps a row key such as "0|Q1|26|ST1|5" (context key plus item number) to the competency text
    /// entered for that item, so edits survive changes of class, term or assessment.
    /// </summary>
    private readonly Dictionary<string, string> competenciesByRowKey = new(StringComparer.Ordinal);
    /// <summary>
    /// Context key of the rows currently shown. It is empty when no assessment exists, which makes
    /// StoreCurrentCompetencies skip saving.
    /// </summary>
    private string currentCompetencyContextKey = string.Empty;

    public ItemAnalysisViewModel(MainViewModel main)
    {
        // Main is assigned first because RefreshAssessmentOptions, and the change handler that
        // setting SelectedAssessment runs, both read it.
        Main = main;
        RefreshAssessmentOptions();
        Main.PropertyChanged += OnMainPropertyChanged;
        Main.ClassRecordItemAnalysisResults.CollectionChanged += OnItemAnalysisResultsChanged;
        Main.ConfiguredClassRecordEntries.CollectionChanged += OnClassOptionsChanged;
        Refresh();
    }

    public MainViewModel Main { get; }
    public ObservableCollection<ItemAnalysisAssessmentOption> AssessmentOptions { get; } = [];
    public ObservableCollection<ItemAnalysisRow> ItemRows { get; } = [];
    public IReadOnlyList<ClassRecordTermOption> TermOptions => Main.ClassRecordTermOptions;

    public string PageSubtitle => "Each item number shows how many students answered correctly and incorrectly.";
    public string PeriodSelectorLabel => Main.AcademicPeriodName;
    public bool HasItemRows => ItemRows.Count > 0;
    /// <summary>
    /// These hints return the strings "Visible" and "Collapsed" instead of Visibility values, and
    /// they swap whenever rows appear or disappear.
    /// </summary>
    public string EmptyStateVisibilityHint => HasItemRows ? "Collapsed" : "Visible";
    public string GridVisibilityHint => HasItemRows ? "Visible" : "Collapsed";
    public string AnalysisCountsText => $"Number of Examinees: {TotalScannedLearners:N0}    Total Test Item: {TotalItems:N0}";
    /// <summary>
    /// A negative or out-of-range selection index gives the fallback label instead of throwing.
    /// </summary>
    public string SelectedClassLabel => Main.SelectedClassRecordIndex >= 0 && Main.SelectedClassRecordIndex < Main.ConfiguredClassRecordEntries.Count
        ? BuildItemAnalysisClassLabel(Main.ConfiguredClassRecordEntries[Main.SelectedClassRecordIndex])
        : "No class selected";
    public string SelectedAnalysisLabel
    {
        get
        {
            // Falls back to the first option when nothing is selected, which matches the
            // assessment Refresh actually uses.
            var selectedAssessmentCode = SelectedAssessment?.Code ?? AssessmentOptions.FirstOrDefault()?.Code;
            var classSummary = $"{SelectedClassLabel} - {GetTermLabel(SelectedQuarterPrefix)}";
            return string.IsNullOrWhiteSpace(selectedAssessmentCode)
                ? classSummary
                : classSummary + ", " + selectedAssessmentCode;
        }
    }

    [RelayCommand]
    public void Refresh()
    {
        // Competency edits live only in the current rows, so they are saved under the previous
        // context key before Clear discards them.
        StoreCurrentCompetencies();
        ItemRows.Clear();

        var assessment = SelectedAssessment ?? AssessmentOptions.FirstOrDefault();
        // A negative index, meaning no selection, is treated as class 0.
        var selectedClassIndex = Math.Max(0, Main.SelectedClassRecordIndex);
        var competencyContextKey = assessment is null
            ? string.Empty
            : BuildCompetencyContextKey(selectedClassIndex, SelectedQuarterPrefix, assessment);
        // The key is updated before any early return; an empty key means the next
        // StoreCurrentCompetencies call saves nothing.
        currentCompetencyContextKey = competencyContextKey;
        if (assessment is null)
        {
            UpdateSummary(Array.Empty<ClassRecordItemAnalysisResult>(), "Choose an assessment to view item analysis.");
            return;
        }

        // Results must match the class and the normalized quarter (so unknown prefixes compare as
        // Q1), and either the assessment's column or its code, ignoring case. Results without
        // items are dropped. Each student keeps only the newest scan; for example, two scans of
        // student #3 leave just the later one. Numbered students come first in ascending order,
        // unnumbered ones (number 0 or less) last, with ties broken by name.
        var results = Main.ClassRecordItemAnalysisResults
            .Where(result => result.ClassIndex == selectedClassIndex)
            .Where(result => string.Equals(NormalizeQuarterPrefix(result.QuarterPrefix), NormalizeQuarterPrefix(SelectedQuarterPrefix), StringComparison.Ordinal))
            .Where(result => result.TargetColumnIndex == assessment.TargetColumnIndex
                          || string.Equals(result.ScoreType, assessment.Code, StringComparison.OrdinalIgnoreCase))
            .Where(result => result.Items.Count > 0)
            .GroupBy(BuildStudentResultKey, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.OrderByDescending(result => result.ScannedAtUtc).First())
            .OrderBy(result => result.StudentNumber <= 0 ? int.MaxValue : result.StudentNumber)
            .ThenBy(result => result.StudentFullName)
            .ToList();

        if (results.Count == 0)
        {
            UpdateSummary(results, $"No item-level scanner data yet for {SelectedClassLabel}, {GetTermLabel(SelectedQuarterPrefix)}, {assessment.Code}.");
            return;
        }

        // The highest item number across all kept results sets how many rows are built. A number
        // no learner answered still gets a row, with every learner counted as blank.
        var maxItemNumber = results
            .SelectMany(result => result.Items)
            .Select(item => item.ItemNumber)
            .DefaultIfEmpty()
            .Max();

        for (var itemNumber = 1; itemNumber <= maxItemNumber; itemNumber++)
        {
            // One entry per kept learner, in the same order; the entry is null when that learner
            // has no record for this item.
            var answersForItem = results
                .Select(result => result.Items.FirstOrDefault(item => item.ItemNumber == itemNumber))
                .ToList();

            var correctCount = answersForItem.Count(answer => answer is { IsCorrect: true });
            var wrongCount = answersForItem.Count(answer => answer is { IsCorrect: false });
            // Blanks are learners with no record for the item. For example, 30 learners with 20
            // correct and 7 wrong gives 3 blanks; Max keeps the result from going below zero.
            var blankCount = Math.Max(0, results.Count - correctCount - wrongCount);

            // The competency is restored from the dictionary under the new context key, so text
            // typed earlier for this class, term and assessment comes back.
            ItemRows.Add(new ItemAnalysisRow(
                itemNumber,
                BuildAnswerKeyText(answersForItem),
                GetStoredCompetency(competencyContextKey, itemNumber),
                correctCount,
                wrongCount,
                blankCount,
                results.Count));
        }

        // UpdateSummary runs only after the rows are filled, because its totals are summed from
        // ItemRows.
        UpdateSummary(results, $"Showing {results.Count} scanned learners for {SelectedClassLabel}, {GetTermLabel(SelectedQuarterPrefix)}, {assessment.Code}.");
    }

    [RelayCommand]
    private void Export()
    {
        // Rows are rebuilt so the export reflects the latest scans, and competency edits are saved
        // before the rebuild so they carry over into the new rows.
        StoreCurrentCompetencies();
        Refresh();

        if (ItemRows.Count == 0)
        {
            AppMessageBox.Show("No item analysis data is available to export. Please scan or load item analysis records first.", "Export Item Analysis", MessageBoxImage.Information);
            return;
        }

        // The template is looked up in a Templates folder beside the running executable.
        var templatePath = GetItemAnalysisTemplatePath();
        if (!File.Exists(templatePath))
        {
            AppMessageBox.Show("The Item Analysis template was not found. Please reinstall CyreDor or restore Templates\\ItemAnalysis_Template.xlsx beside the app.", "Template Missing", MessageBoxImage.Warning);
            return;
        }

        var saveDialog = new SaveFileDialog
        {
            Filter = "Excel Files (*.xlsx)|*.xlsx",
            DefaultExt = ".xlsx",
            FileName = BuildDefaultExportFileName()
        };

        // ShowDialog returns a nullable bool, so both cancel (false) and null end the export.
        if (saveDialog.ShowDialog() != true)
        {
            return;
        }

        // The path is forced to end in .xlsx even if the user typed another extension.
        var outputPath = EnsureExcelFileExtension(saveDialog.FileName);
        try
        {
            // The profile may be null; every header and signature writer accepts null and then
            // leaves the template's own text in place.
            var profile = Main.ClassRecordExportProfileContextProvider?.Invoke();
            using var workbook = new XLWorkbook(templatePath);
            // The template is only read from; SaveAs writes the filled workbook to the chosen
            // path.
            WriteItemAnalysisTemplateWorkbook(workbook, profile);
            workbook.SaveAs(outputPath);
            // Logo replacement edits the saved file as a zip package, so it must run after SaveAs
            // has written that file.
            ApplyTemplateLogos(outputPath, profile);
            // A mismatch throws InvalidDataException, which is not an IOException, so the general
            // handler reports it as an export failure.
            VerifyItemAnalysisTemplateOutput(outputPath);
            AppMessageBox.Show("Item Analysis exported successfully using the template.", "Export Successful", MessageBoxImage.Information, outputPath);
        }
        catch (UnauthorizedAccessException)
        {
            ShowExcelFileInUseMessage();
        }
        catch (IOException)
        {
            ShowExcelFileInUseMessage();
        }
        catch (Exception ex)
        {
            AppMessageBox.Show("Unable to export the Item Analysis workbook.\n\n" + ex.Message, "Export Failed", MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Totals are recomputed from the rows and the learner list. The computed properties are
    /// notified by hand because they have no backing fields that would raise their own change
    /// events.
    /// </summary>
    private void UpdateSummary(IReadOnlyList<ClassRecordItemAnalysisResult> results, string status)
    {
        TotalScannedLearners = results.Count;
        TotalItems = ItemRows.Count;
        TotalCorrectAnswers = ItemRows.Sum(row => row.CorrectCount);
        TotalWrongAnswers = ItemRows.Sum(row => row.WrongCount);
        StatusText = status;
        OnPropertyChanged(nameof(HasItemRows));
        OnPropertyChanged(nameof(EmptyStateVisibilityHint));
        OnPropertyChanged(nameof(GridVisibilityHint));
        OnPropertyChanged(nameof(AnalysisCountsText));
    }

    private void OnMainPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // These main properties change the class, the term list or the period name, which all feed
        // the assessment options, labels and filters.
        if (e.PropertyName == nameof(MainViewModel.SelectedClassRecordIndex)
            || e.PropertyName == nameof(MainViewModel.HasConfiguredClassRecordEntries)
            || e.PropertyName == nameof(MainViewModel.ClassRecordTermOptions)
            || e.PropertyName == nameof(MainViewModel.SelectedQuarterCountOption))
        {
            // The options are rebuilt first because the third option's name contains the period
            // name; the term is corrected next, and Refresh runs last, so it sees the final
            // selection.
            RefreshAssessmentOptions();
            OnPropertyChanged(nameof(PeriodSelectorLabel));
            OnPropertyChanged(nameof(TermOptions));
            OnPropertyChanged(nameof(SelectedClassLabel));
            OnPropertyChanged(nameof(SelectedAnalysisLabel));
            EnsureSelectedQuarterAvailable();
            Refresh();
        }
    }

    private void OnItemAnalysisResultsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        Refresh();
    }

    private void OnClassOptionsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        OnPropertyChanged(nameof(SelectedClassLabel));
        OnPropertyChanged(nameof(SelectedAnalysisLabel));
        Refresh();
    }

    partial void OnSelectedQuarterPrefixChanged(string value)
    {
        OnPropertyChanged(nameof(SelectedAnalysisLabel));
        Refresh();
    }

    partial void OnSelectedAssessmentChanged(ItemAnalysisAssessmentOption? value)
    {
        OnPropertyChanged(nameof(SelectedAnalysisLabel));
        Refresh();
    }

    /// <summary>
    /// When the current prefix is not among the term options, the first option is selected, or "Q1"
    /// if the list is empty. Assigning the property triggers OnSelectedQuarterPrefixChanged, which
    /// refreshes the rows.
    /// </summary>
    private void EnsureSelectedQuarterAvailable()
    {
        if (TermOptions.Any(option => string.Equals(option.Prefix, SelectedQuarterPrefix, StringComparison.Ordinal)))
        {
            return;
        }

        SelectedQuarterPrefix = TermOptions.FirstOrDefault()?.Prefix ?? "Q1";
    }

    /// <summary>
    /// Falls back to the period name plus " 1"; for example, a period named "Quarter" gives
    /// "Quarter 1".
    /// </summary>
    private string GetTermLabel(string prefix)
    {
        return TermOptions.FirstOrDefault(option => string.Equals(option.Prefix, prefix, StringComparison.Ordinal))?.Label
               ?? Main.AcademicPeriodName + " 1";
    }

    /// <summary>
    /// Only the first worksheet is filled. The order matters: the item block is resized before rows
    /// are written, and the signature rows are written last because their position depends on how
    /// many rows were inserted or deleted.
    /// </summary>
    private void WriteItemAnalysisTemplateWorkbook(XLWorkbook workbook, MainViewModel.ClassRecordExportProfileContext? profile)
    {
        var worksheet = workbook.Worksheets.First();
        var selectedClass = Main.SelectedClassRecordEntry;
        var selectedAssessmentCode = SelectedAssessment?.Code ?? AssessmentOptions.FirstOrDefault()?.Code ?? string.Empty;

        WriteTemplateHeader(worksheet, selectedClass, profile, selectedAssessmentCode);
        PrepareTemplateItemRows(worksheet, ItemRows.Count);

        for (var index = 0; index < ItemRows.Count; index++)
        {
            WriteTemplateItemRow(worksheet, TemplateFirstItemRow + index, ItemRows[index]);
        }

        if (ItemRows.Count > 0)
        {
            // Heights are fitted after writing, so wrapped competency text fits in its row.
            worksheet.Rows(TemplateFirstItemRow, TemplateFirstItemRow + ItemRows.Count - 1).AdjustToContents();
        }

        WriteTemplateSignatureRows(worksheet, selectedClass, profile, ItemRows.Count);
    }

    /// <summary>
    /// Cells A3 to G10 are template placeholders. SetText leaves any cell unchanged when the value
    /// is blank, so the template's placeholder text stays there.
    /// </summary>
    private void WriteTemplateHeader(
        IXLWorksheet worksheet,
        ClassRecordEntry? selectedClass,
        MainViewModel.ClassRecordExportProfileContext? profile,
        string assessmentCode)
    {
        SetText(worksheet, "A3", profile?.Region);
        SetText(worksheet, "A4", profile?.Division);
        SetText(worksheet, "A5", profile?.SchoolName);
        if (!string.IsNullOrWhiteSpace(profile?.SchoolId))
        {
            SetText(worksheet, "A6", "SCHOOL ID: " + profile.SchoolId.Trim());
        }
        SetText(worksheet, "B9", BuildTemplateSubjectText(selectedClass));
        SetText(worksheet, "F9", BuildTemplateTermText(assessmentCode));
        SetText(worksheet, "B10", BuildTemplateGradeSectionText(selectedClass));
        SetText(worksheet, "F10", profile?.SchoolYear);
        SetText(worksheet, "G10", ToTemplateUpper(profile?.TeacherName));
        // A11 holds the examinee count and is always written; the column D formulas divide by
        // $A$11.
        worksheet.Cell("A11").Value = TotalScannedLearners;
    }

    /// <summary>
    /// The signature block moves by the difference between the item count and the template's 50
    /// rows. For example, 30 items gives an offset of -20 and a start row of 43, so the teacher
    /// name goes to A45, the department head title to F46, and cells F45, A50 and F50 are emptied.
    /// </summary>
    private void WriteTemplateSignatureRows(
        IXLWorksheet worksheet,
        ClassRecordEntry? selectedClass,
        MainViewModel.ClassRecordExportProfileContext? profile,
        int itemCount)
    {
        const int originalItemCount = TemplateLastItemRow - TemplateFirstItemRow + 1;
        var rowOffset = itemCount - originalItemCount;
        var effectiveSignatureStartRow = TemplateSignatureStartRow + rowOffset;
        SetText(worksheet, $"A{effectiveSignatureStartRow + 2}", ToTemplateUpper(profile?.TeacherName));
        var subjectName = selectedClass?.SubjectName?.Trim();
        // An empty subject gives "Department Head"; otherwise the title-cased subject name is
        // placed before it.
        SetText(worksheet, $"F{effectiveSignatureStartRow + 3}", string.IsNullOrWhiteSpace(subjectName)
            ? "Department Head"
            : TitleCaseFormatter.ToTitleCaseTrimmed(subjectName) + " Department Head");

        ClearTemplateCell(worksheet, $"F{effectiveSignatureStartRow + 2}");
        ClearTemplateCell(worksheet, $"A{effectiveSignatureStartRow + 7}");
        ClearTemplateCell(worksheet, $"F{effectiveSignatureStartRow + 7}");
    }

    /// <summary>
    /// Resizes the item block to the required count. For 55 items, 5 rows are inserted above row 63
    /// (pushing the signature block down), and rows 63 to 67 copy row 62's style. For 30 items,
    /// rows 43 to 62 are deleted. With exactly 50 items nothing changes.
    /// </summary>
    private static void PrepareTemplateItemRows(IXLWorksheet worksheet, int requiredItemRows)
    {
        const int originalItemCount = TemplateLastItemRow - TemplateFirstItemRow + 1;

        if (requiredItemRows > originalItemCount)
        {
            var rowsToInsert = requiredItemRows - originalItemCount;
            worksheet.Row(TemplateSignatureStartRow).InsertRowsAbove(rowsToInsert);

            for (var row = TemplateSignatureStartRow; row < TemplateFirstItemRow + requiredItemRows; row++)
            {
                CopyTemplateItemRowStyle(worksheet, TemplateLastItemRow, row);
            }

            return;
        }

        if (requiredItemRows < originalItemCount)
        {
            var firstDeletedRow = TemplateFirstItemRow + requiredItemRows;
            worksheet.Rows(firstDeletedRow, TemplateLastItemRow).Delete();
        }
    }

    /// <summary>
    /// Copies the height and the row style, plus the individual styles of columns A to G, so
    /// inserted rows look like the template's last item row.
    /// </summary>
    private static void CopyTemplateItemRowStyle(IXLWorksheet worksheet, int sourceRowNumber, int targetRowNumber)
    {
        var sourceRow = worksheet.Row(sourceRowNumber);
        var targetRow = worksheet.Row(targetRowNumber);
        targetRow.Height = sourceRow.Height;
        targetRow.Style = sourceRow.Style;

        for (var column = TemplateFirstColumn; column <= TemplateLastColumn; column++)
        {
            targetRow.Cell(column).Style = sourceRow.Cell(column).Style;
        }
    }

    private static void WriteTemplateItemRow(IXLWorksheet worksheet, int rowNumber, ItemAnalysisRow row)
    {
        // Only contents are cleared, so the template's borders and formats stay; column F is left
        // empty.
        worksheet.Range(rowNumber, TemplateFirstColumn, rowNumber, TemplateLastColumn).Clear(XLClearOptions.Contents);
        worksheet.Cell(rowNumber, 1).Value = row.ItemNumber;
        worksheet.Cell(rowNumber, 2).Value = row.AnswerKeyText;
        worksheet.Cell(rowNumber, 3).Value = row.CorrectCount;
        // Column D is the percentage of examinees who answered correctly. For example, 18 correct
        // out of 24 examinees in A11 gives 75.
        worksheet.Cell(rowNumber, 4).FormulaA1 = $"IF(C{rowNumber}=\"\",\"\",C{rowNumber}/$A$11*100)";
        worksheet.Cell(rowNumber, 5).Value = row.CompetencyText;
        worksheet.Cell(rowNumber, 5).Style.Alignment.WrapText = true;
        // Column G labels the item: 75 and above is "Mastered", 51 to below 75 is "Near Mastery",
        // 0 to below 51 is "Below Mastery". It is left blank when no one answered correctly.
        worksheet.Cell(rowNumber, 7).FormulaA1 = $"IF($C{rowNumber}=0,\"\",IF(D{rowNumber}>=75,\"Mastered\",IF(D{rowNumber}>=51,\"Near Mastery\",IF(D{rowNumber}>=0,\"Below Mastery\"))))";
    }

    /// <summary>
    /// When neither logo file exists, the saved package is not opened at all; otherwise the
    /// template's header images are overwritten in place in the zip.
    /// </summary>
    private static void ApplyTemplateLogos(string workbookPath, MainViewModel.ClassRecordExportProfileContext? profile)
    {
        var divisionLogoPath = GetExistingLogoPath(profile?.DivisionLogoPath);
        var schoolLogoPath = GetExistingLogoPath(profile?.SchoolLogoPath);
        if (divisionLogoPath is null && schoolLogoPath is null)
        {
            return;
        }

        using var archive = ZipFile.Open(workbookPath, ZipArchiveMode.Update);
        // All replacements are collected first and applied afterwards, so no entries are deleted
        // while the drawing parts are still being read.
        var targetLogos = FindTemplateLogoMediaEntries(archive, divisionLogoPath, schoolLogoPath);
        foreach (var targetLogo in targetLogos)
        {
            ReplaceZipEntryBytes(archive, targetLogo.Key, targetLogo.Value);
        }
    }

    /// <summary>
    /// For each drawing part that has image relationships, header anchors are mapped to a logo
    /// file. The blip's embed id is resolved through the part's relationships to a media entry
    /// path. Each logo file is converted to PNG once through the cache. If two anchors point to the
    /// same media entry, the last one wins. An anchor whose side has no logo is skipped, so its
    /// template image stays.
    /// </summary>
    private static Dictionary<string, byte[]> FindTemplateLogoMediaEntries(ZipArchive archive, string? divisionLogoPath, string? schoolLogoPath)
    {
        var logoBytesByEntryPath = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        var imageCache = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        var drawingEntries = archive.Entries
            .Where(entry => entry.FullName.StartsWith("xl/drawings/drawing", StringComparison.OrdinalIgnoreCase)
                            && entry.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
            .ToList();

        foreach (var drawingEntry in drawingEntries)
        {
            var relationships = LoadDrawingRelationships(archive, drawingEntry.FullName);
            if (relationships.Count == 0)
            {
                continue;
            }

            using var stream = drawingEntry.Open();
            var drawing = XDocument.Load(stream);
            foreach (var anchor in drawing.Descendants(SpreadsheetDrawingNamespace + "twoCellAnchor"))
            {
                var logoPath = GetLogoPathForTemplateAnchor(anchor, divisionLogoPath, schoolLogoPath);
                if (logoPath is null)
                {
                    continue;
                }

                var embedId = anchor.Descendants(DrawingNamespace + "blip")
                    .Select(blip => blip.Attribute(RelationshipNamespace + "embed")?.Value)
                    .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
                if (embedId is null || !relationships.TryGetValue(embedId, out var target))
                {
                    continue;
                }

                var mediaEntryPath = ResolvePackageTarget(drawingEntry.FullName, target);
                if (!imageCache.TryGetValue(logoPath, out var logoBytes))
                {
                    logoBytes = LoadImageAsPngBytes(logoPath);
                    imageCache[logoPath] = logoBytes;
                }

                logoBytesByEntryPath[mediaEntryPath] = logoBytes;
            }
        }

        return logoBytesByEntryPath;
    }

    /// <summary>
    /// Returns a map from relationship Id to Target, limited to image relationships with both
    /// attributes present. It is empty when the .rels entry is missing. Duplicate Ids would make
    /// ToDictionary throw, which Export reports as a failure.
    /// </summary>
    private static Dictionary<string, string> LoadDrawingRelationships(ZipArchive archive, string drawingEntryPath)
    {
        var relsPath = GetRelationshipsEntryPath(drawingEntryPath);
        var relsEntry = archive.GetEntry(relsPath);
        if (relsEntry is null)
        {
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }

        using var stream = relsEntry.Open();
        var document = XDocument.Load(stream);
        return document.Root?
            .Elements(PackageRelationshipsNamespace + "Relationship")
            .Where(element => string.Equals(element.Attribute("Type")?.Value, ImageRelationshipType, StringComparison.Ordinal))
            .Select(element => new
            {
                Id = element.Attribute("Id")?.Value,
                Target = element.Attribute("Target")?.Value
            })
            .Where(relationship => !string.IsNullOrWhiteSpace(relationship.Id) && !string.IsNullOrWhiteSpace(relationship.Target))
            .ToDictionary(relationship => relationship.Id!, relationship => relationship.Target!, StringComparer.Ordinal)
            ?? new Dictionary<string, string>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Uses the zero-based start cell of the anchor. Rows 7 and below are not header logos. A start
    /// column above 3 (column E or later) selects the school logo; columns A to D select the
    /// division logo.
    /// </summary>
    private static string? GetLogoPathForTemplateAnchor(XElement anchor, string? divisionLogoPath, string? schoolLogoPath)
    {
        var marker = anchor.Element(SpreadsheetDrawingNamespace + "from");
        if (marker is null || !TryGetDrawingPosition(marker, out var column, out var row))
        {
            return null;
        }

        if (row >= TemplateHeaderLastLogoRow)
        {
            return null;
        }

        return column > 3 ? schoolLogoPath : divisionLogoPath;
    }

    /// <summary>
    /// Both col and row must parse as invariant integers; if either is missing or not a number, the
    /// anchor is ignored.
    /// </summary>
    private static bool TryGetDrawingPosition(XElement marker, out int column, out int row)
    {
        column = 0;
        row = 0;

        return int.TryParse(marker.Element(SpreadsheetDrawingNamespace + "col")?.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out column)
               && int.TryParse(marker.Element(SpreadsheetDrawingNamespace + "row")?.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out row);
    }

    /// <summary>
    /// Relationship parts sit in a _rels folder beside their source, for example
    /// "xl/drawings/drawing1.xml" gives "xl/drawings/_rels/drawing1.xml.rels".
    /// </summary>
    private static string GetRelationshipsEntryPath(string packageEntryPath)
    {
        var slashIndex = packageEntryPath.LastIndexOf('/');
        if (slashIndex < 0)
        {
            return "_rels/" + packageEntryPath + ".rels";
        }

        return packageEntryPath[..slashIndex] + "/_rels/" + packageEntryPath[(slashIndex + 1)..] + ".rels";
    }

    /// <summary>
    /// Resolves a relationship target against the source part's folder. For example, source
    /// "xl/drawings/drawing1.xml" with target "../media/image1.png" combines to xl, drawings, ..,
    /// media, image1.png, which normalizes to "xl/media/image1.png". A leading slash marks a
    /// package-absolute target and is just stripped; a ".." at the root is dropped.
    /// </summary>
    private static string ResolvePackageTarget(string sourceEntryPath, string target)
    {
        target = target.Replace('\\', '/');
        if (target.StartsWith("/", StringComparison.Ordinal))
        {
            return target.TrimStart('/');
        }

        var sourceDirectory = GetPackageDirectory(sourceEntryPath);
        var combinedSegments = (string.IsNullOrWhiteSpace(sourceDirectory)
                ? target
                : sourceDirectory + "/" + target)
            .Split('/', StringSplitOptions.RemoveEmptyEntries);
        var normalizedSegments = new List<string>();

        foreach (var segment in combinedSegments)
        {
            if (segment == ".")
            {
                continue;
            }

            if (segment == "..")
            {
                if (normalizedSegments.Count > 0)
                {
                    normalizedSegments.RemoveAt(normalizedSegments.Count - 1);
                }

                continue;
            }

            normalizedSegments.Add(segment);
        }

        return string.Join("/", normalizedSegments);
    }

    private static string GetPackageDirectory(string packageEntryPath)
    {
        var slashIndex = packageEntryPath.LastIndexOf('/');
        return slashIndex >= 0 ? packageEntryPath[..slashIndex] : string.Empty;
    }

    /// <summary>
    /// Only the first frame is used, and it is re-encoded as PNG whatever the source format. OnLoad
    /// decodes fully before the file stream is disposed.
    /// </summary>
    private static byte[] LoadImageAsPngBytes(string logoPath)
    {
        using var sourceStream = File.OpenRead(logoPath);
        var decoder = BitmapDecoder.Create(sourceStream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        var firstFrame = decoder.Frames.First();
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(firstFrame));
        using var memoryStream = new MemoryStream();
        encoder.Save(memoryStream);
        return memoryStream.ToArray();
    }

    /// <summary>
    /// The entry is deleted and recreated under the same name instead of being overwritten in
    /// place. Targets that no longer exist are skipped.
    /// </summary>
    private static void ReplaceZipEntryBytes(ZipArchive archive, string entryPath, byte[] bytes)
    {
        var existingEntry = archive.GetEntry(entryPath);
        if (existingEntry is null)
        {
            return;
        }

        existingEntry.Delete();
        var entry = archive.CreateEntry(entryPath, CompressionLevel.Optimal);
        using var stream = entry.Open();
        stream.Write(bytes, 0, bytes.Length);
    }

    /// <summary>
    /// Returns the trimmed path only when it is non-blank and the file exists; otherwise null,
    /// which disables that logo.
    /// </summary>
    private static string? GetExistingLogoPath(string? logoPath)
    {
        var path = logoPath?.Trim();
        return !string.IsNullOrWhiteSpace(path) && File.Exists(path) ? path : null;
    }

    /// <summary>
    /// Reopens the final file, after the logo edits, and checks that A11 equals the learner count
    /// and that the first item cell holds 1. A cell that cannot be read as an int throws, and
    /// Export reports that as a failure too.
    /// </summary>
    private void VerifyItemAnalysisTemplateOutput(string outputPath)
    {
        using var workbook = new XLWorkbook(outputPath);
        var worksheet = workbook.Worksheets.First();
        if (worksheet.Cell("A11").GetValue<int>() != TotalScannedLearners)
        {
            throw new InvalidDataException("Export verification failed: the number of examinees was not written correctly.");
        }

        if (worksheet.Cell(TemplateFirstItemRow, TemplateFirstColumn).GetValue<int>() != 1)
        {
            throw new InvalidDataException("Export verification failed: the item rows were not written correctly.");
        }
    }

    /// <summary>
    /// Joins the subject (or "Class" when blank), the grade without its "Grade"/"Gr." prefix, and
    /// the section, skipping empty parts; for example, grade "Grade 7" adds just "7".
    /// </summary>
    private static string BuildItemAnalysisClassLabel(ClassRecordEntry entry)
    {
        var subjectName = TitleCaseFormatter.ToTitleCaseTrimmed(entry.SubjectName);
        var normalizedGradeLevel = NormalizeGradeLevelForDisplay(entry.GradeLevel);
        var sectionName = TitleCaseFormatter.ToTitleCaseTrimmed(entry.SectionName);
        var label = string.IsNullOrWhiteSpace(subjectName) ? "Class" : subjectName;

        if (!string.IsNullOrWhiteSpace(normalizedGradeLevel))
        {
            label += " " + normalizedGradeLevel;
        }

        if (!string.IsNullOrWhiteSpace(sectionName))
        {
            label += " " + sectionName;
        }

        return label;
    }

    private static string NormalizeGradeLevelForDisplay(string? gradeLevel)
    {
        var normalizedGradeLevel = (gradeLevel ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalizedGradeLevel))
        {
            return string.Empty;
        }

        // The comparison ignores case, so every case variant of "Grade" or "Gr." is caught by the
        // first matching entry; "Gr. 10" becomes "10".
        foreach (var prefix in new[] { "Grade", "GRADE", "grade", "Gr.", "GR.", "gr." })
        {
            if (normalizedGradeLevel.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                normalizedGradeLevel = normalizedGradeLevel[prefix.Length..].Trim();
                break;
            }
        }

        // Collapses repeated inner spaces, so "Grade  7  A" ends as "7 A".
        return string.Join(" ", normalizedGradeLevel.Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    private string BuildDefaultExportFileName()
    {
        // " - " is shortened to "-", and invalid file name characters are later replaced with
        // underscores.
        var classSummary = SelectedClassLabel.Replace(" - ", "-");
        var quarterLabel = GetTermLabel(SelectedQuarterPrefix);
        var assessmentCode = SelectedAssessment?.Code ?? AssessmentOptions.FirstOrDefault()?.Code ?? "Assessment";
        return SanitizeFileName($"Item Analysis_{classSummary}_{quarterLabel}-{assessmentCode}.xlsx");
    }

    private string BuildTemplateTermText(string assessmentCode)
    {
        var quarterLabel = GetTermLabel(SelectedQuarterPrefix);
        // For example, a term labelled "Quarter 1" with code ST1 gives "QUARTER 1 - ST1"; without
        // a code, only the upper-cased term.
        return string.IsNullOrWhiteSpace(assessmentCode)
            ? ToTemplateUpper(quarterLabel)
            : ToTemplateUpper(quarterLabel) + " - " + assessmentCode;
    }

    private static string BuildTemplateSubjectText(ClassRecordEntry? selectedClass)
    {
        return selectedClass is null
            ? "SUBJECT"
            : ToTemplateUpper(ClassRecordEntry.BuildSubjectGradeTitle(selectedClass.SubjectName, selectedClass.GradeLevel));
    }

    /// <summary>
    /// Placeholders are used when the class, grade or section is missing, for example "GRADE __"
    /// for a blank grade, and the section is appended after " - " in upper case.
    /// </summary>
    private static string BuildTemplateGradeSectionText(ClassRecordEntry? selectedClass)
    {
        if (selectedClass is null)
        {
            return "GRADE __ - SECTION";
        }

        var gradeLevel = NormalizeGradeLevelForDisplay(selectedClass.GradeLevel);
        var sectionName = TitleCaseFormatter.ToTitleCaseTrimmed(selectedClass.SectionName);
        var gradePart = string.IsNullOrWhiteSpace(gradeLevel) ? "GRADE __" : "GRADE " + gradeLevel;
        return string.IsNullOrWhiteSpace(sectionName)
            ? gradePart
            : gradePart + " - " + ToTemplateUpper(sectionName);
    }

    private static string GetItemAnalysisTemplatePath()
    {
        return Path.Combine(AppContext.BaseDirectory, "Templates", ItemAnalysisTemplateFileName);
    }

    /// <summary>
    /// "report.xls" becomes "report.xlsx" and "report" gains ".xlsx"; a name already ending in
    /// .xlsx in any case is kept.
    /// </summary>
    private static string EnsureExcelFileExtension(string fileName)
    {
        return string.Equals(Path.GetExtension(fileName), ".xlsx", StringComparison.OrdinalIgnoreCase)
            ? fileName
            : Path.ChangeExtension(fileName, ".xlsx");
    }

    /// <summary>
    /// Each invalid character becomes "_"; a name that ends up blank falls back to "Item
    /// Analysis.xlsx".
    /// </summary>
    private static string SanitizeFileName(string fileName)
    {
        var invalidCharacters = Path.GetInvalidFileNameChars();
        var sanitized = new string(fileName.Select(character => invalidCharacters.Contains(character) ? '_' : character).ToArray()).Trim();
        return string.IsNullOrWhiteSpace(sanitized) ? "Item Analysis.xlsx" : sanitized;
    }

    private static string ToTemplateUpper(string? value)
    {
        return (value ?? string.Empty).Trim().ToUpper(CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Blank or null values return early, leaving whatever the template already has in that cell.
    /// </summary>
    private static void SetText(IXLWorksheet worksheet, string cellReference, string? value)
    {
        var text = value?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        worksheet.Cell(cellReference).Value = text;
    }

    private static void ClearTemplateCell(IXLWorksheet worksheet, string cellReference)
    {
        // Clears only the contents, keeping the template's formatting on the cell.
        worksheet.Cell(cellReference).Clear(XLClearOptions.Contents);
    }

    private static void ShowExcelFileInUseMessage()
    {
        AppMessageBox.Show("Unable to save the workbook. Please close the file if it is open in Excel, then try exporting again.", "Export Failed", MessageBoxImage.Warning);
    }

    /// <summary>
    /// Rebuilds the three fixed options; their column indices are matched against each result's
    /// TargetColumnIndex in Refresh. The previous choice is found again by code, with the first
    /// option as fallback. The assignment can trigger OnSelectedAssessmentChanged and so a Refresh.
    /// </summary>
    private void RefreshAssessmentOptions()
    {
        var selectedCode = SelectedAssessment?.Code;
        AssessmentOptions.Clear();
        AssessmentOptions.Add(new ItemAnalysisAssessmentOption("ST1", "Summative Test 1", 26));
        AssessmentOptions.Add(new ItemAnalysisAssessmentOption("ST2", "Summative Test 2", 27));
        AssessmentOptions.Add(new ItemAnalysisAssessmentOption("TE", Main.AcademicPeriodName + " Examination", 28));

        SelectedAssessment = AssessmentOptions.FirstOrDefault(option => string.Equals(option.Code, selectedCode, StringComparison.Ordinal))
                             ?? AssessmentOptions.FirstOrDefault();
    }

    /// <summary>
    /// Students with a positive number are keyed as "#12"; otherwise by trimmed name, which Refresh
    /// groups ignoring case.
    /// </summary>
    private static string BuildStudentResultKey(ClassRecordItemAnalysisResult result)
    {
        return result.StudentNumber > 0 ? $"#{result.StudentNumber}" : result.StudentFullName.Trim();
    }

    /// <summary>
    /// Collects the distinct non-blank correct answers recorded across learners, ignoring case, for
    /// example "B" or "B, C" when records disagree, and "-" when none are recorded.
    /// </summary>
    private static string BuildAnswerKeyText(IEnumerable<ClassRecordItemAnalysisAnswer?> answers)
    {
        var answerKeyValues = answers
            .Select(answer => answer?.CorrectAnswer?.Trim())
            .Where(answer => !string.IsNullOrWhiteSpace(answer))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        return answerKeyValues.Count > 0
            ? string.Join(", ", answerKeyValues!)
            : "-";
    }

    /// <summary>
    /// A blank competency removes any stored text for that item, so clearing a cell also clears
    /// what would be restored later.
    /// </summary>
    private void StoreCurrentCompetencies()
    {
        if (string.IsNullOrWhiteSpace(currentCompetencyContextKey))
        {
            return;
        }

        foreach (var row in ItemRows)
        {
            var rowKey = BuildCompetencyRowKey(currentCompetencyContextKey, row.ItemNumber);
            var competencyText = row.CompetencyText.Trim();
            if (string.IsNullOrWhiteSpace(competencyText))
            {
                competenciesByRowKey.Remove(rowKey);
            }
            else
            {
                competenciesByRowKey[rowKey] = competencyText;
            }
        }
    }

    private string GetStoredCompetency(string competencyContextKey, int itemNumber)
    {
        return string.IsNullOrWhiteSpace(competencyContextKey)
               || !competenciesByRowKey.TryGetValue(BuildCompetencyRowKey(competencyContextKey, itemNumber), out var competency)
            ? string.Empty
            : competency;
    }

    /// <summary>
    /// Combines the class index, the normalized quarter, the column and the code, for example
    /// "0|Q2|27|ST2".
    /// </summary>
    private static string BuildCompetencyContextKey(int selectedClassIndex, string quarterPrefix, ItemAnalysisAssessmentOption assessment)
    {
        return string.Join(
            "|",
            selectedClassIndex.ToString(CultureInfo.InvariantCulture),
            NormalizeQuarterPrefix(quarterPrefix),
            assessment.TargetColumnIndex.ToString(CultureInfo.InvariantCulture),
            assessment.Code);
    }

    private static string BuildCompetencyRowKey(string competencyContextKey, int itemNumber)
    {
        return competencyContextKey + "|" + itemNumber.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Only the exact strings "Q2", "Q3" and "Q4" are kept; anything else, including "q2", maps to
    /// "Q1".
    /// </summary>
    private static string NormalizeQuarterPrefix(string prefix)
    {
        return prefix switch
        {
            "Q2" => "Q2",
            "Q3" => "Q3",
            "Q4" => "Q4",
            _ => "Q1"
        };
    }
}
