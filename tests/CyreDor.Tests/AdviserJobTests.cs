/*
 * Drives the adviser screens through the shell that ShellTestBase builds with a signed-in teacher,
 * complete input data and a small roster. It then checks both what the view models show and what
 * their stores saved for the signed-in user. Most screens are reached through
 * ShownBehindPremiumOffer, while Student Entry, Class Checklist and Class Program are taken
 * straight from the shell's CurrentView. Failure paths are made real on disk: a folder standing
 * where a file should be, or a file held open without sharing while the shell loads. Messages are
 * checked through AssertShown and the recorded MessageBox.Shown texts.
 */
using CyreDor.Application.Services;
using CyreDor.Application.ViewModels;
using Xunit;

namespace CyreDor.Tests;

/// <summary>
/// The Advisers Hub screens and Student Entry, opened from the shell on the advisory class of a
/// teacher whose Input Data is complete. A free account sees the premium screens behind the
/// premium offer; the tests work on the screen the shell showed there.
/// </summary>
public sealed class AdviserJobTests : ShellTestBase
{
    [Fact]
    public void Class_Profile_pastes_LRN_and_age_as_digits_and_saves_them_with_the_roster()
    {
        var shell = BuildTeacherShell(Learner("Reyes, Ana", isFemale: true), Learner("Cruz, Ben"));
        var profile = ShownBehindPremiumOffer<ClassProfileViewModel>(shell, shell.ShowClassProfileCommand);

        // The pasted text is a tab-and-newline grid placed at row 0, column 0, one line per
        // learner. The dashes in the LRN and the trailing "yrs" are dropped, leaving 123456789012
        // and 12.
        profile.PasteProfileData("1234-5678-9012\t13\n98765\t12 yrs\n", 0, 0);

        Assert.Equal(["Reyes, Ana 123456789012 13", "Cruz, Ben 98765 12"], profile.Rows.Select(row => $"{row.Name} {row.Lrn} {row.Age}"));
        // The LRN is written into input-data.json as a string of digits.
        Assert.Contains("\"Lrn\": \"98765\"", File.ReadAllText(Path.Combine(AppDataFolder, "input-data.json")));
    }

    [Fact]
    public void Student_Entry_refuses_a_learner_without_a_first_name_and_adds_one_of_the_chosen_gender()
    {
        var shell = BuildTeacherShell(Learner("Reyes, Ana", isFemale: true), Learner("Cruz, Ben"));
        shell.ShowStudentEntryCommand.Execute(null);
        var entry = Assert.IsType<StudentEntryViewModel>(shell.CurrentView);

        // With only a last name entered, the save is refused and a message asks for both names.
        entry.OpenAddStudentPopupCommand.Execute(null);
        entry.NewStudentLastName = "Santos";
        entry.SaveNewStudentCommand.Execute(null);
        AssertShown("last name and first name");
        (entry.NewStudentFirstName, entry.NewStudentGender) = ("Dana", entry.Main.StudentGenderOptions.Single(option => option == "Female"));
        entry.SaveNewStudentCommand.Execute(null);

        // A valid learner closes the popup and joins the rows of the chosen gender. Last names
        // show in capitals, in alphabetical order within each list.
        Assert.False(entry.IsAddStudentPopupOpen);
        Assert.Equal(["CRUZ"], entry.MaleStudentRows.Select(row => row.LastName));
        Assert.Equal(["REYES", "SANTOS"], entry.FemaleStudentRows.Select(row => row.LastName));
    }

    [Fact]
    public void Class_Officers_are_chosen_from_the_roster_and_saved()
    {
        var shell = BuildTeacherShell(Learner("Reyes, Ana", isFemale: true), Learner("Cruz, Ben"));
        var officers = ShownBehindPremiumOffer<ClassOfficersViewModel>(shell, shell.ShowClassOfficersCommand);

        // The options list names as "LAST, FIRST" in capitals, in alphabetical order. The
        // empty-named option is filtered out before comparing.
        Assert.Equal(["CRUZ, BEN", "REYES, ANA"], officers.StudentOptions.Select(option => option.Name).Where(name => name.Length > 0));
        officers.ClassOfficerFields[0].OfficerName = "REYES, ANA";
        officers.ClassOfficerFields[1].OfficerName = "CRUZ, BEN";
        officers.SaveChangesCommand.Execute(null);
        AssertShown("Class Officers and HRPTA Officers were saved successfully.");

        var saved = ClassOfficersStoreService.LoadForCurrentUser().ClassOfficers;
        // Each saved officer name is stored under its field's key, so the first two fields' keys
        // read back the names just picked.
        Assert.Equal(["REYES, ANA", "CRUZ, BEN"], officers.ClassOfficerFields.Take(2).Select(field => saved[field.Key]));
    }

    [Fact]
    public void Class_Officers_report_a_failed_save_when_their_file_cannot_be_written()
    {
        var shell = BuildTeacherShell(Learner("Reyes, Ana", isFemale: true), Learner("Cruz, Ben"));
        var officers = ShownBehindPremiumOffer<ClassOfficersViewModel>(shell, shell.ShowClassOfficersCommand);
        // A folder stands where the officer file would go, so the write fails.
        Directory.CreateDirectory(Path.Combine(AppDataFolder, "class-officers-anareyes.json"));

        officers.ClassOfficerFields[0].OfficerName = "REYES, ANA";
        officers.SaveChangesCommand.Execute(null);

        // The failure is reported through SaveStatus, and no shown message mentions a successful
        // save.
        Assert.Equal("Unable to save officer details right now.", officers.SaveStatus);
        Assert.DoesNotContain(System.Windows.MessageBox.Shown, shown => shown.Contains("saved successfully"));
    }

    [Fact]
    public void Individual_Record_steps_through_the_advisory_learners_and_shows_their_subject_ratings()
    {
        var shell = BuildTeacherShell(Learner("Reyes, Ana", isFemale: true), Learner("Cruz, Ben"));
        // The Math teacher's linked record: weighted scores of 20, 17 and 10 give Ben a term rating of 70.
        var scores = new List<double?>(new double?[32]);
        (scores[12], scores[25], scores[28], scores[31]) = (20, 17, 40, 10);
        // The link store maps Math to code MATH7, and the content stored under that same code
        // carries Ben's values. In the 32-entry list only indexes 12, 25, 28 and 31 hold values;
        // the rest stay null.
        SubjectTeacherRecordLinkStoreService.SaveForCurrentUser(new() { Records = [new() { SubjectName = "Math", LinkCode = "MATH7" }] });
        SubjectTeacherRecordContentStoreService.UpsertForCurrentUser([new() { LinkCode = "MATH7", Subject = "Math", Students = [new() { FullName = "Cruz, Ben", Q1 = scores }] }]);
        var record = ShownBehindPremiumOffer<IndividualRecordViewModel>(shell, shell.ShowIndividualRecordCommand);

        // With the first learner selected, the previous-learner command is disabled. One step
        // forward reaches the last of the two learners, which disables the next-learner command.
        record.SelectedStudent = record.StudentOptions[0];
        Assert.False(record.SelectPreviousLearnerCommand.CanExecute(null));
        record.SelectNextLearnerCommand.Execute(null);

        Assert.Equal(2, record.StudentOptions.Count);
        Assert.Equal(record.StudentOptions[1], record.SelectedStudent);
        Assert.Contains("BEN", record.NameLine, StringComparison.OrdinalIgnoreCase);
        Assert.False(record.SelectNextLearnerCommand.CanExecute(null));
        // Only Math has linked content, so Science and English show an empty value.
        Assert.Equal(["Math 70 (Developing)", "Science ", "English "],
            record.FinalRatingSubjectRows.Select(row => $"{row.SubjectName} {row.PeriodValues.Single().Value}"));
    }

    [Fact]
    public void Class_Checklist_refuses_an_unnamed_item_and_saves_each_learners_ticks()
    {
        var shell = BuildTeacherShell(Learner("Reyes, Ana", isFemale: true), Learner("Cruz, Ben"));
        shell.ShowChecklistCommand.Execute(null);
        var checklist = Assert.IsType<ClassChecklistViewModel>(shell.CurrentView);

        // Inserting before an item is named is refused with a message. Each named item then needs
        // the popup reopened.
        checklist.InsertChecklistItemCommand.Execute(null);
        AssertShown("enter the item name");
        foreach (var name in new[] { "Form 137", "Report Card" })
        {
            checklist.OpenInsertItemPopupCommand.Execute(null);
            checklist.NewChecklistItemName = name;
            checklist.InsertChecklistItemCommand.Execute(null);
        }

        var form137 = checklist.ChecklistItems.Single(item => item.Name == "Form 137");
        // Ticks the Form 137 cell of the second learner, found by the item's index in
        // ChecklistItems.
        checklist.Students[1].Cells[checklist.ChecklistItems.IndexOf(form137)].IsChecked = true;

        // The new items are the last two, after the list's existing ones, and Form 137 counts one
        // of the two learners.
        Assert.Equal(["Form 137 1/2", "Report Card 0/2"], checklist.ChecklistItems.TakeLast(2).Select(item => $"{item.Name} {item.CountText}"));
        var saved = ClassChecklistStoreService.LoadForCurrentUser();
        var savedItem = saved.Items.Single(item => item.Name == "Form 137");
        Assert.Contains(saved.Items, item => item.Name == "Report Card");
        // Saved ticks are keyed by item id under the learner's name.
        Assert.True(saved.Students.Single(student => student.StudentName == checklist.Students[1].Name).CheckedByItemId[savedItem.Id]);
    }

    [Fact]
    public void Class_Checklist_factory_reset_clears_every_learners_ticks()
    {
        var shell = BuildTeacherShell(Learner("Reyes, Ana", isFemale: true), Learner("Cruz, Ben"));
        shell.ShowChecklistCommand.Execute(null);
        var checklist = Assert.IsType<ClassChecklistViewModel>(shell.CurrentView);
        // The tick is set while the checklist is shown. The shell then moves to Class Advisory,
        // yet the same checklist instance is the one checked after the reset.
        checklist.Students[1].Cells[0].IsChecked = true;
        shell.ShowClassAdvisoryCommand.Execute(null);

        // What the Settings factory reset raises once the class data is cleared.
        Assert.IsType<ClassAdvisoryViewModel>(shell.CurrentView).Main.FactoryResetCompleted!.Invoke();

        // After the reset only two items remain, none ticked, and the saved store holds no true
        // tick either.
        Assert.Equal(["NSO/ Live Birth 0/2", "Voluntary Contribution 0/2"], checklist.ChecklistItems.Select(item => $"{item.Name} {item.CountText}"));
        Assert.DoesNotContain(checklist.Students, row => row.Cells.Any(cell => cell.IsChecked));
        Assert.DoesNotContain(ClassChecklistStoreService.LoadForCurrentUser().Students, student => student.CheckedByItemId.ContainsValue(true));
    }

    [Fact]
    public void Print_Hub_fills_four_cards_a_page_with_the_learners()
    {
        var shell = BuildTeacherShell(Learner("Reyes, Ana", isFemale: true), Learner("Cruz, Ben"), Learner("Lim, Cara", isFemale: true), Learner("Diaz, Dan"), Learner("Tan, Eva", isFemale: true));
        var printHub = ShownBehindPremiumOffer<PrintHubViewModel>(shell, shell.ShowPrintHubCommand);

        // Five learners fill one page of four cards in roster order, and the fifth moves to the
        // next page.
        Assert.Equal(["Reyes, Ana", "Cruz, Ben", "Lim, Cara", "Diaz, Dan"], printHub.Cards.Select(card => card.StudentName));
        printHub.ShowNextStudentsCommand.Execute(null);

        // The second page is labelled "2 of 2" and starts with Tan, Eva, whose grade rows begin
        // with Math, Science and English.
        Assert.Equal(("2 of 2", "Tan, Eva"), (printHub.StudentPageLabel, printHub.Cards[0].StudentName));
        Assert.Equal(["Math", "Science", "English"], printHub.Cards[0].GradeRows.Select(row => row.SubjectName).Take(3));
    }

    [Fact]
    public async Task Report_Card_Designer_previews_each_learner_with_the_class_subjects()
    {
        var shell = BuildTeacherShell(Learner("Reyes, Ana", isFemale: true), Learner("Cruz, Ben"));
        var designer = ShownBehindPremiumOffer<ReportCardDesignerViewModel>(shell, shell.ShowReportCardDesignerCommand);
        // The template written to the ChooseFile path has one LearnerName field. After upload,
        // that field shows the chosen learner.
        File.WriteAllText(ChooseFile("names.gsrct"), """{ "Fields": [{ "TokenKey": "LearnerName" }] }""");
        await designer.UploadTemplateCommand.ExecuteAsync(null);

        designer.SelectedStudent = designer.AvailableStudents[0];
        // Moving from the first learner to the next selects Cruz, Ben, whose name both the label
        // and the field then show.
        designer.SelectNextStudentCommand.Execute(null);

        Assert.Equal(["Reyes, Ana", "Cruz, Ben"], designer.AvailableStudents.Select(student => student.Name));
        Assert.Equal(("Cruz, Ben", "Cruz, Ben"), (designer.SelectedStudentLabel, designer.Fields.Single().DisplayText));
        Assert.Equal(["Math", "Science", "English"], designer.GradeSubjectOptions.Select(option => option.Label).Take(3));
    }

    [Fact]
    public async Task Report_Card_Designer_counts_absences_from_the_marked_days_and_none_in_unrecorded_months()
    {
        var shell = BuildTeacherShell(Learner("Reyes, Ana", isFemale: true));
        var designer = ShownBehindPremiumOffer<ReportCardDesignerViewModel>(shell, shell.ShowReportCardDesignerCommand);
        // As the Attendance screen saves it: June marked (present on 3 of its 22 school days), the absent count left at 0.
        ClassAttendanceStoreService.SaveForCurrentUser(new ClassAttendanceStore { Rows = [new() { StudentName = "Reyes, Ana", IsFemale = true, AttendanceByMonth = { ["Jun 2026"] = [true, true, true] }, AbsentByMonth = { ["Jun 2026"] = 0 } }] });
        File.WriteAllText(ChooseFile("absent.gsrct"), """{ "Fields": [{ "TokenKey": "AttendanceScoped:Jun 2026|AttendanceDaysAbsent" }, { "TokenKey": "AttendanceScoped:Total|AttendanceDaysAbsent" }] }""");
        await designer.UploadTemplateCommand.ExecuteAsync(null);

        designer.SelectedStudent = designer.AvailableStudents[0];

        // June has 22 school days with 3 marked present, so 22 - 3 = 19 absences, not the stored
        // absent count of 0. The Total scope also gives 19, since no other month is recorded.
        Assert.Equal(["19", "19"], designer.Fields.Select(field => field.DisplayText));
    }

    [Fact]
    public async Task Certificate_Maker_offers_only_the_learners_eligible_for_the_chosen_term()
    {
        var shell = BuildTeacherShell(
            new() { Name = "Cruz, Ben", Q2 = [95, 70, 79] }, new() { Name = "Reyes, Ana", Q2 = [94, 95, 94] }, new() { Name = "Lim, Cara", Q2 = [91, 90, 92] });
        shell.ShowClassAdvisoryCommand.Execute(null);
        var main = Assert.IsType<ClassAdvisoryViewModel>(shell.CurrentView).Main;
        // Two learners are added through the Class Advisory popup, and only Santos gets values
        // below.
        foreach (var (lastName, firstName, gender) in new[] { ("Abad", "Ed", "Male"), ("Santos", "Dana", "Female") })
        {
            main.OpenClassAdvisoryAddStudentPopupCommand.Execute(null);
            (main.ClassAdvisoryNewLastName, main.ClassAdvisoryNewFirstName, main.ClassAdvisoryNewGender) = (lastName, firstName, gender);
            main.SaveClassAdvisoryNewStudentCommand.Execute(null);
        }
        // Learners added through the popup are named "LAST, FIRST" in capitals.
        main.Students.Single(student => student.Name == "SANTOS, DANA").Q2 = [96, 97, 96];
        await shell.ShowToolsCommand.ExecuteAsync(null);
        var designer = Assert.IsType<ToolsViewModel>(shell.CurrentView).GetCertificateDesigner()!;

        designer.Refresh();
        // Before a term is chosen, no learner is offered.
        Assert.Empty(designer.AvailableStudents);
        designer.CertificateTermNumber = 2;

        // For term 2, Ben, whose Q2 values include 70 and 79, and Abad, given none, are left out.
        // The three learners offered all have Q2 values of 90 or more.
        Assert.Equal(["SANTOS, DANA", "Reyes, Ana", "Lim, Cara"], designer.AvailableStudents.Select(student => student.Name));
    }

    [Fact]
    public void Class_Program_adds_a_slot_to_the_saved_schedule_without_dropping_it()
    {
        SignInTeacher();
        WriteCompleteInputData();
        // The Math slot is saved before the shell is built, so the shell loads it.
        ClassProgramStoreService.SaveForCurrentUser(new ClassProgramStore { EditRows = [new() { TimeFrom = "7:00 AM", TimeTo = "8:00 AM", Subject = "Math", IsMonday = true }] });
        var shell = BuildShell();
        shell.ShowClassProgramCommand.Execute(null);
        var program = Assert.IsType<ClassProgramViewModel>(shell.CurrentView);

        program.AddProgramSlotCommand.Execute(null);
        (program.EditRows[^1].Subject, program.EditRows[^1].IsMonday) = ("Science", true);
        program.SaveEditProgramSlotCommand.Execute(null);

        // Saving keeps the loaded Math slot and appends Science.
        Assert.Equal(["Math", "Science"], ClassProgramStoreService.LoadForCurrentUser().EditRows.Select(row => row.Subject));
    }

    [Fact]
    public void Class_Program_does_not_save_over_a_schedule_file_it_could_not_read()
    {
        SignInTeacher();
        WriteCompleteInputData();
        ClassProgramStoreService.SaveForCurrentUser(new ClassProgramStore { EditRows = [new() { TimeFrom = "7:00 AM", TimeTo = "8:00 AM", Subject = "Math", IsMonday = true }] });
        var filePath = Path.Combine(AppDataFolder, "class-program-anareyes.json");
        ShellViewModel shell;
        // The file is held open without sharing while the shell is built, so its read fails. The
        // lock is released before the edit and save.
        using (File.Open(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            shell = BuildShell();
        }

        shell.ShowClassProgramCommand.Execute(null);
        var program = Assert.IsType<ClassProgramViewModel>(shell.CurrentView);
        program.AddProgramSlotCommand.Execute(null);
        (program.EditRows[^1].Subject, program.EditRows[^1].IsMonday) = ("Science", true);
        program.SaveEditProgramSlotCommand.Execute(null);

        AssertShown("could not save it for the next restart");
        // The file still holds only the Math slot, so the schedule that could not be read was not
        // written over.
        Assert.Equal(["Math"], ClassProgramStoreService.LoadForCurrentUser().EditRows.Select(row => row.Subject));
    }

    [Fact]
    public void Behavioral_Tracking_Sheet_needs_a_behaviour_and_saves_the_records()
    {
        var shell = BuildTeacherShell(Learner("Reyes, Ana", isFemale: true), Learner("Cruz, Ben"));
        var sheet = ShownBehindPremiumOffer<BehavioralTrackingSheetViewModel>(shell, shell.ShowBehavioralTrackingSheetCommand);

        (sheet.SelectedStudentName, sheet.SelectedBehavior) = ("REYES, ANA", "");
        sheet.AddRecordCommand.Execute(null);
        // An empty behaviour is refused with helper text.
        Assert.StartsWith("Select a learner and an offensive", sheet.HelperText);
        sheet.SelectedBehavior = "Bullying";
        sheet.AddRecordCommand.Execute(null);
        (sheet.SelectedStudentName, sheet.SelectedBehavior) = ("CRUZ, BEN", "Cutting classes");
        sheet.AddRecordCommand.Execute(null);

        // Learner options are sorted by name, while the saved records keep the order they were
        // added.
        Assert.Equal(["CRUZ, BEN", "REYES, ANA"], sheet.StudentNameOptions);
        Assert.Equal(["REYES, ANA: Bullying", "CRUZ, BEN: Cutting classes"],
            BehavioralTrackingRecordStoreService.LoadForCurrentUser().Records.Select(record => $"{record.StudentName}: {record.Behavior}"));
    }
}
