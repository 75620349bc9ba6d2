using System.IO;
using System.Windows;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Application.Services;
using Microsoft.Win32;

namespace CyreDor.Application.ViewModels;

/// <summary>
/// Reading level of one learner, in the order the level grouping lists them.
/// </summary>
public enum PhilIriReadingLevel
{
    Independent,
    Instructional,
    Frustration,
    NotAssessable
}

public sealed partial class PhilIriStudentRow
{
    /// <summary>
    /// Phil-IRI comprehension levels on the 20-item total: 80% and up (16+) is Independent, 59-79%
    /// (12-15) Instructional, 58% and below (11 or less) Frustration. A learner who has not taken
    /// the test cannot be assessed.
    /// </summary>
    public PhilIriReadingLevel ReadingLevel => !HasTakenTest
        ? PhilIriReadingLevel.NotAssessable
        : (TotalScore * 100) switch
        {
            >= 80 * 20 => PhilIriReadingLevel.Independent,
            >= 59 * 20 => PhilIriReadingLevel.Instructional,
            _ => PhilIriReadingLevel.Frustration
        };

    /// <summary>
    /// Counts the rows at a level; isFemale null counts both sexes.
    /// </summary>
    public static int CountReadingLevel(IEnumerable<PhilIriStudentRow> rows, PhilIriReadingLevel level, bool? isFemale = null)
    {
        return rows.Count(row => row.ReadingLevel == level && (isFemale is null || row.IsFemale == isFemale));
    }
}

public sealed partial class PhilIriViewModel
{
    /// <summary>
    /// Layout values for the view's StackPanels, as names like the visibility hints.
    /// </summary>
    public string ToolbarOrientation => "Vertical";

    public string StatsToolbarOrientation => "Vertical";

    [ObservableProperty]
    private bool isAssessmentDatePickerOpen;

    public string LevelLegendFinal => LevelLegend("Independent", PhilIriReadingLevel.Independent, null);

    public string LevelLegendGritty => LevelLegend("Instructional", PhilIriReadingLevel.Instructional, null);

    public string LevelLegendRevisit => LevelLegend("Frustration", PhilIriReadingLevel.Frustration, null);

    public string LevelLegendNa => LevelLegend("Not assessable", PhilIriReadingLevel.NotAssessable, null);

    public string PhilIriRwMaleIndependentLegend => LevelLegend("Independent", PhilIriReadingLevel.Independent, false);

    public string PhilIriRwMaleInstructionalLegend => LevelLegend("Instructional", PhilIriReadingLevel.Instructional, false);

    public string PhilIriRwMaleFrustrationLegend => LevelLegend("Frustration", PhilIriReadingLevel.Frustration, false);

    public string PhilIriRwFemaleIndependentLegend => LevelLegend("Independent", PhilIriReadingLevel.Independent, true);

    public string PhilIriRwFemaleInstructionalLegend => LevelLegend("Instructional", PhilIriReadingLevel.Instructional, true);

    public string PhilIriRwFemaleFrustrationLegend => LevelLegend("Frustration", PhilIriReadingLevel.Frustration, true);

    private string LevelLegend(string label, PhilIriReadingLevel level, bool? isFemale)
    {
        return $"{label}: {PhilIriStudentRow.CountReadingLevel(StudentRows, level, isFemale)}";
    }

    /// <summary>
    /// Called from RefreshCounts: the legends are computed from the rows like the counts.
    /// </summary>
    private void RefreshLevelLegends()
    {
        OnPropertyChanged(nameof(LevelLegendFinal));
        OnPropertyChanged(nameof(LevelLegendGritty));
        OnPropertyChanged(nameof(LevelLegendRevisit));
        OnPropertyChanged(nameof(LevelLegendNa));
        OnPropertyChanged(nameof(PhilIriRwMaleIndependentLegend));
        OnPropertyChanged(nameof(PhilIriRwMaleInstructionalLegend));
        OnPropertyChanged(nameof(PhilIriRwMaleFrustrationLegend));
        OnPropertyChanged(nameof(PhilIriRwFemaleIndependentLegend));
        OnPropertyChanged(nameof(PhilIriRwFemaleInstructionalLegend));
        OnPropertyChanged(nameof(PhilIriRwFemaleFrustrationLegend));
    }

    [RelayCommand]
    private void ToggleAssessmentDatePicker() => IsAssessmentDatePickerOpen = !IsAssessmentDatePickerOpen;

    [RelayCommand]
    private void SaveSnapshot()
    {
        if (SelectedClass is null)
        {
            StatusText = "Choose a class before saving.";
            return;
        }

        SaveCurrentClass();
        ShowStatus($"Saved Phil-IRI scores for {SelectedClass.DisplayName}.");
    }

    /// <summary>
    /// The view shows StatusText whenever it is raised, so a repeated message (a second save) is
    /// raised again rather than skipped as unchanged.
    /// </summary>
    private void ShowStatus(string message)
    {
        if (StatusText == message)
        {
            OnPropertyChanged(nameof(StatusText));
        }
        else
        {
            StatusText = message;
        }
    }

    /// <summary>
    /// Rows in list order switch to grouping by reading level (number order inside a level); any
    /// other order goes back to list order. Moving rows changes no score, so nothing is saved.
    /// </summary>
    [RelayCommand]
    private void ToggleStudentLevelGrouping()
    {
        var inListOrder = StudentRows.Select(row => row.Number).SequenceEqual(StudentRows.Select(row => row.Number).Order());
        var ordered = inListOrder
            ? StudentRows.OrderBy(row => row.ReadingLevel).ThenBy(row => row.Number).ToList()
            : StudentRows.OrderBy(row => row.Number).ToList();

        for (var index = 0; index < ordered.Count; index++)
        {
            var currentIndex = StudentRows.IndexOf(ordered[index]);
            if (currentIndex != index)
            {
                StudentRows.Move(currentIndex, index);
            }
        }
    }

    /// <summary>
    /// Writes the Form 1A header and the score sheet of the selected class to an Excel workbook.
    /// </summary>
    [RelayCommand]
    private void Export()
    {
        if (SelectedClass is null || StudentRows.Count == 0)
        {
            AppMessageBox.Show("Choose a class with learners before exporting.", "Phil-IRI", MessageBoxImage.Information);
            return;
        }

        var dialog = new SaveFileDialog
        {
            Title = "Export Phil-IRI",
            FileName = string.Join("-", $"CyreDor_Phil-IRI_{SelectedClass.DisplayName}.xlsx".Split(Path.GetInvalidFileNameChars())),
            Filter = "Excel Workbook (*.xlsx)|*.xlsx"
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            using var workbook = new XLWorkbook();
            var worksheet = workbook.Worksheets.Add("Phil-IRI Form 1A");
            worksheet.Cell(1, 1).Value = FormTitle;
            worksheet.Cell(2, 1).Value = FormSubtitle;
            worksheet.Cell(3, 1).Value = DetailsSummaryText;
            worksheet.Cell(4, 1).Value = SetupSummaryText;

            string[] headers = ["No.", "Learner", "Took the test", "Literal (7)", "Inferential (7)", "Critical (6)", "Total", "Below benchmark", "At or above benchmark"];
            for (var column = 0; column < headers.Length; column++)
            {
                worksheet.Cell(6, column + 1).Value = headers[column];
            }

            worksheet.Row(6).Style.Font.Bold = true;

            var rowNumber = 7;
            foreach (var row in StudentRows)
            {
                worksheet.Cell(rowNumber, 1).Value = row.Number;
                worksheet.Cell(rowNumber, 2).Value = row.StudentName;
                worksheet.Cell(rowNumber, 3).Value = row.HasTakenTest ? "Yes" : string.Empty;
                worksheet.Cell(rowNumber, 4).Value = row.LiteralCorrect;
                worksheet.Cell(rowNumber, 5).Value = row.InferentialCorrect;
                worksheet.Cell(rowNumber, 6).Value = row.CriticalCorrect;
                worksheet.Cell(rowNumber, 7).Value = row.TotalMarkText;
                worksheet.Cell(rowNumber, 8).Value = row.BelowBenchmarkMark;
                worksheet.Cell(rowNumber, 9).Value = row.AtOrAboveBenchmarkMark;
                rowNumber++;
            }

            worksheet.Cell(rowNumber + 1, 1).Value = $"Tested: {TestedCountText}";
            worksheet.Cell(rowNumber + 2, 1).Value = $"Below benchmark: {BelowBenchmarkCountText}";
            worksheet.Cell(rowNumber + 3, 1).Value = $"At or above benchmark: {AtOrAboveBenchmarkCountText}";
            worksheet.Cell(rowNumber + 4, 1).Value = BenchmarkNote;
            worksheet.Columns().AdjustToContents();
            workbook.SaveAs(dialog.FileName);

            ShowStatus($"Exported Phil-IRI for {SelectedClass.DisplayName}.");
            AppMessageBox.Show("Phil-IRI exported successfully.", "Export Successful", MessageBoxImage.Information, dialog.FileName);
        }
        catch (Exception ex)
        {
            AppMessageBox.Show("Unable to export Phil-IRI: " + ex.Message, "Export Failed", MessageBoxImage.Error);
        }
    }
}
