/*
 * Every test starts from BuildTeacherShell with the learners it needs. Files are answered through
 * ChooseFile and then opened with ClosedXML. Stored data is checked either in the SQLite database
 * directly or through a second shell from BuildShell, which reads the saved data again like a
 * restart. EnterClassRankingGrade sets the first-quarter Math grade through the edit popup, the
 * same way a user would.
 */
using ClosedXML.Excel;
using CyreDor.Application.ViewModels;
using CyreDor.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using System.Text.Json.Nodes;
using Xunit;

namespace CyreDor.Tests;

/// <summary>
/// Class Ranking's gradesheets, saves and grades and the Class Record's E-Class Record, run from the
/// shell for a teacher whose Input Data is complete (the Math class is the advisory section), each
/// file passing through the file dialog.
/// </summary>
public sealed class ClassRecordJobTests : ShellTestBase
{
    [Fact]
    public async Task Class_Ranking_takes_back_the_grades_written_into_its_downloaded_gradesheet()
    {
        var shell = BuildTeacherShell(Learner("Reyes, Ana", isFemale: true), Learner("Cruz, Ben"));
        shell.ShowStudentsCommand.Execute(null);
        var quarter = Assert.IsType<MainViewModel>(shell.CurrentView).Q1View;
        // The same chosen file answers both the download and the later upload, so the upload reads
        // the edited workbook.
        var file = ChooseFile("gradesheet.xlsx");

        quarter.OpenGradesheetDownloadPopupCommand.Execute(null);
        quarter.SelectedGradesheetDownloadOption = quarter.GradesheetDownloadOptions.Single(option => option.Title == "Math");
        await quarter.DownloadSelectedGradesheetOptionCommand.ExecuteAsync(null);
        using (var workbook = new XLWorkbook(file))
        {
            var sheet = workbook.Worksheets.First();
            foreach (var (name, grade) in new[] { ("Cruz, Ben", 88), ("Reyes, Ana", 91) })
            {
                // Finds each name in column C and writes the grade three cells to its right.
                sheet.Column("C").CellsUsed(cell => cell.GetString() == name).Single().CellRight(3).Value = grade;
            }

            workbook.Save();
        }

        // Math lands in Q1[0]. The learners stay in the order they were added, Reyes before Cruz.
        quarter.UploadSubjectCommand.Execute("0");

        AssertShown("Math uploaded/updated successfully!");
        Assert.Equal(["Reyes, Ana 91", "Cruz, Ben 88"], quarter.Students.Select(learner => $"{learner.Name} {learner.Q1[0]}"));
    }

    [Fact]
    public void E_Class_Record_export_writes_each_learners_transmuted_term_grade()
    {
        var shell = BuildTeacherShell(Learner("Reyes, Ana", isFemale: true), Learner("Cruz, Ben"));
        shell.ShowClassRecordCommand.Execute(null);
        var record = Assert.IsType<MainViewModel>(shell.CurrentView);
        // Weighted scores of 20, 17 and 10 give an initial grade of 47.
        var scores = record.CurrentClassRecordStudents.Single(learner => learner.Name == "Cruz, Ben").Q1;
        (scores[12], scores[25], scores[28], scores[31]) = (20, 17, 40, 10);
        var file = ChooseFile("class-record.xlsx");

        record.ExportClassRecordCommand.Execute(null);

        using var workbook = new XLWorkbook(file);
        var sheet = workbook.Worksheet("TERM1");
        Assert.Equal("Cruz, Ben", sheet.Cell("B12").GetString());
        // Row 12 holds Cruz, Ben. Column AA of that row carries the transmuted grade, 70 for the
        // initial grade of 47.
        Assert.Equal("70", sheet.Cell("AA12").GetString());
    }

    [Fact]
    public async Task Class_Ranking_saves_the_same_learner_twice()
    {
        var shell = BuildTeacherShell(Learner("Reyes, Ana", isFemale: true));
        shell.ShowStudentsCommand.Execute(null);
        var ranking = Assert.IsType<MainViewModel>(shell.CurrentView);
        foreach (var grade in new[] { "85", "90" })
        {
            EnterClassRankingGrade(ranking, grade);
            ranking.SelectedStudent = ranking.Students.Single();
            // Each pass saves the selected learner again, once with 85 and once with 90.
            await ranking.SaveCommand.ExecuteAsync(null);
        }

        // Opens the app's database directly, so the check sees what was stored rather than the
        // view model. Single proves the second save updated the row and added none.
        using var database = new AppDbContext(new DbContextOptionsBuilder<AppDbContext>().UseSqlite(CyreDorDataPaths.DatabaseConnectionString).Options);
        Assert.Equal(90, database.Students.Single().Q1[0]);
    }

    [Fact]
    public void Grades_entered_in_Class_Ranking_survive_a_Student_Entry_edit()
    {
        var shell = BuildTeacherShell(Learner("Reyes, Ana", isFemale: true));
        shell.ShowStudentsCommand.Execute(null);
        EnterClassRankingGrade(Assert.IsType<MainViewModel>(shell.CurrentView), "85");
        shell.ShowStudentEntryCommand.Execute(null);
        var entry = Assert.IsType<StudentEntryViewModel>(shell.CurrentView);
        entry.FemaleStudentRows.Single().IsSelected = true;
        entry.ToggleEditModeCommand.Execute(null);
        entry.ToggleEditModeCommand.Execute(null);
        entry.Main.EditStudentName = "Reyes, Ana B.";
        // The name is changed from Student Entry after the Class Ranking grade was set.
        entry.Main.SaveSelectedStudentChangesCommand.Execute(null);

        var restarted = BuildShell();
        restarted.ShowStudentsCommand.Execute(null);
        // FirstOrDefault gives 0 on an empty Q1, so a lost grade fails the comparison instead of
        // throwing.
        Assert.Equal(85, Assert.IsType<MainViewModel>(restarted.CurrentView).Students.Single().Q1.FirstOrDefault());
    }

    [Fact]
    public async Task A_learner_added_in_Class_Advisory_keeps_her_Class_Ranking_grade_after_Save_of_another_learner_and_a_restart()
    {
        var shell = BuildTeacherShell(Learner("Reyes, Ana", isFemale: true));
        shell.ShowClassAdvisoryCommand.Execute(null);
        var main = Assert.IsType<ClassAdvisoryViewModel>(shell.CurrentView).Main;
        main.OpenClassAdvisoryAddStudentPopupCommand.Execute(null);
        (main.ClassAdvisoryNewLastName, main.ClassAdvisoryNewFirstName, main.ClassAdvisoryNewGender) = ("Santos", "Maria", "Female");
        main.SaveClassAdvisoryNewStudentCommand.Execute(null);
        shell.ShowStudentsCommand.Execute(null);
        EnterClassRankingGrade(main, "90", "Santos, Maria");
        main.SelectedStudent = main.Students.Single(learner => learner.Name == "Reyes, Ana");

        // Saving Reyes must leave the 90 already entered for Santos untouched.
        await main.SaveCommand.ExecuteAsync(null);
        // Neither this later grade edit for Reyes nor the restart may change what is stored for
        // Santos.
        EnterClassRankingGrade(main, "85", "Reyes, Ana");

        var restarted = BuildShell();
        restarted.ShowStudentsCommand.Execute(null);
        var santos = Assert.IsType<MainViewModel>(restarted.CurrentView).Students.Single(learner => learner.Name == "Santos, Maria");
        Assert.Equal(90, santos.Q1[0]);
    }

    [Fact]
    public async Task Learners_uploaded_by_name_and_already_in_the_database_are_listed_once_after_Saves_and_a_restart()
    {
        var shell = BuildTeacherShell(Learner("Reyes, Ana", isFemale: true));
        var inputData = shell.InputDataPopupViewModel;
        var file = ChooseFile("names.xlsx");
        inputData.DownloadStudentNamesTemplateCommand.Execute(null);
        using (var workbook = new XLWorkbook(file))
        {
            var sheet = workbook.Worksheets.First();
            (sheet.Cell("B46").Value, sheet.Cell("C46").Value, sheet.Cell("B47").Value, sheet.Cell("C47").Value) = ("Reyes", "Ana", "Santos", "Maria");
            workbook.Save();
        }

        await inputData.UploadStudentNamesCommand.ExecuteAsync(null);
        shell.ShowStudentsCommand.Execute(null);
        var ranking = Assert.IsType<MainViewModel>(shell.CurrentView);
        ranking.SelectedStudent = ranking.Students.Single(learner => learner.Name == "Santos, Maria");
        await ranking.SaveCommand.ExecuteAsync(null);

        var restarted = BuildShell();
        restarted.ShowStudentsCommand.Execute(null);
        ranking = Assert.IsType<MainViewModel>(restarted.CurrentView);
        ranking.SelectedStudent = ranking.Students.Single(learner => learner.Name == "Santos, Maria");
        await ranking.SaveCommand.ExecuteAsync(null);

        // Two names after the upload, two saves and a restart mean the repeated name was not added
        // a second time.
        Assert.Equal(["Reyes, Ana", "Santos, Maria"], ranking.Students.Select(learner => learner.Name).Order());
    }

    [Fact]
    public void A_rejected_grade_leaves_the_learners_name_as_it_was()
    {
        var shell = BuildTeacherShell(Learner("Reyes, Ana", isFemale: true));
        shell.ShowStudentsCommand.Execute(null);
        var ranking = Assert.IsType<MainViewModel>(shell.CurrentView);
        ranking.IsEditModeActive = true;
        // Rows without a source learner are skipped, so only the learner's own row is selected.
        ranking.Q1View.DisplayedStudents.Single(row => row.SourceStudent is not null).IsSelected = true;
        ranking.ToggleEditModeCommand.Execute(null);
        (ranking.EditStudentName, ranking.SelectedEditGradeCriterion, ranking.EditGradeValue) = ("Reyes, Ana B.", "Math", "abc");

        ranking.SaveSelectedStudentChangesCommand.Execute(null);

        AssertShown("Please enter a valid numeric grade.");
        // The invalid grade rejects the whole edit, so the name change is not kept either.
        Assert.Equal("Reyes, Ana", ranking.Students.Single().Name);
    }

    [Fact]
    public void Checker_results_for_another_class_leave_the_selected_class_highest_possible_score_alone()
    {
        BuildTeacherShell(Learner("Reyes, Ana", isFemale: true));
        var inputDataFile = Path.Combine(AppDataFolder, "input-data.json");
        var inputData = JsonNode.Parse(File.ReadAllText(inputDataFile))!;
        // Adds a Science class to the saved Input Data and builds a new shell, so that shell reads
        // two class records.
        inputData["ClassRecordEntries"]!.AsArray().Add(new JsonObject { ["SubjectName"] = "Science", ["GradeLevel"] = "7", ["SectionName"] = "Rose" });
        File.WriteAllText(inputDataFile, inputData.ToJsonString());
        var shell = BuildShell();
        shell.ShowClassRecordCommand.Execute(null);
        var record = Assert.IsType<MainViewModel>(shell.CurrentView);

        // The Science result carries a highest possible score of 50 for class 1; the Math result,
        // for class 0, carries none.
        var applied = record.ApplyExternalAutomaticCheckerResults([
            new() { ResultId = "science", ClassIndex = 1, StudentNumber = "1", Score = 40, HighestPossibleScore = 50 },
            new() { ResultId = "math", ClassIndex = 0, StudentNumber = "1", Score = 8 }]);

        // Both results are reported as applied, in the order given.
        Assert.Equal(["science", "math"], applied);
        // The highest score from the other class is not copied into the selected class's header.
        Assert.Null(record.Q1HeaderExtra[26]);
    }

    /// <summary>
    /// Turns edit mode on and selects the row of the named learner, compared ignoring case. With no
    /// name, Single requires exactly one learner row. It then opens the editor and saves the grade
    /// as the Math grade.
    /// </summary>
    private static void EnterClassRankingGrade(MainViewModel ranking, string grade, string? name = null)
    {
        ranking.IsEditModeActive = true;
        ranking.Q1View.DisplayedStudents.Single(row => row.SourceStudent is not null && (name is null || string.Equals(row.SourceStudent.Name, name, StringComparison.OrdinalIgnoreCase))).IsSelected = true;
        ranking.ToggleEditModeCommand.Execute(null);
        (ranking.SelectedEditGradeCriterion, ranking.EditGradeValue) = ("Math", grade);
        ranking.SaveSelectedStudentChangesCommand.Execute(null);
    }
}
