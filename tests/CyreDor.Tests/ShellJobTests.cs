/*
 * Drives the shell view model through its Show commands and checks the view model left in
 * CurrentView and the selection flags. Most tests use BuildTeacherShell, which signs a teacher in,
 * writes complete Input Data and stores the given learners first. About and Help build the shell
 * on its own, and the Input Data test signs in without Input Data, so the Input Data popup opens
 * first.
 */
using CyreDor.Application.ViewModels;
using Xunit;

namespace CyreDor.Tests;

/// <summary>
/// The shell's own screens and hubs, built as App builds them: About, Input Data, the Dashboard,
/// the Advisers Hub and Teacher's Portal, Events, Help and Tools.
/// </summary>
public sealed class ShellJobTests : ShellTestBase
{
    [Fact]
    public void About_opens_before_Input_Data_is_complete_and_pages_the_release_history()
    {
        var shell = BuildShell();

        shell.ShowAboutCommand.Execute(null);

        var about = Assert.IsType<AboutViewModel>(shell.CurrentView);
        Assert.True(shell.IsAboutSelected);
        // Only release 1.0.0 is listed and it fits on one page, so the status reads Page 1 of 1
        // and the next-page command cannot execute.
        Assert.Equal(["1.0.0"], about.PagedReleases.Select(release => release.Version));
        Assert.Equal(("Page 1 of 1", false), (about.PageStatusText, about.NextPageCommand.CanExecute(null)));
    }

    [Fact]
    public async Task Input_Data_is_asked_for_first_refuses_typed_MAPEH_and_once_saved_opens_the_screens()
    {
        SignInTeacher();
        var shell = BuildShell();
        Assert.True(shell.IsInputDataPopupOpen);
        // With Input Data incomplete, the Dashboard command is refused with a message box.
        shell.ShowDashboardCommand.Execute(null);
        AssertShown("complete all required Input Data");

        var profile = shell.InputDataPopupViewModel;
        (profile.Region, profile.Division, profile.District, profile.City) = ("NCR", "Manila", "District 1", "Manila");
        (profile.SchoolName, profile.SchoolId, profile.SchoolPrincipalName, profile.SchoolLogoPath) = ("Rizal High School", "301234", "Jose Cruz", "logo.png");
        (profile.SelectedEducationLevel, profile.SelectedTeacherStatus, profile.AdviserSetup.SectionName) = ("Junior High School (Gr. 7-10)", "Adviser", "Rose");
        (profile.AdviserSetup.Subject1Name, profile.AdviserSetup.Subject2Name, profile.AdviserSetup.Subject3Name) = ("Math", "Science", "MAPEH");
        (profile.AdviserSetup.Subject1TeacherName, profile.AdviserSetup.Subject2TeacherName, profile.AdviserSetup.Subject3TeacherName) = ("Ana Reyes", "Ben Cruz", "Cara Lim");
        // Assumes the popup already holds one class record entry.
        var entry = profile.ClassRecordSetup.ClassRecordEntries[0];
        (entry.SubjectName, entry.SectionName) = ("Math", "Rose");

        // With MAPEH typed as a subject, the save is refused with a message pointing to the
        // Integrated Subject button, and the popup stays open.
        await profile.SaveProfileCommand.ExecuteAsync(null);
        AssertShown("Integrated Subject button for MAPEH");
        Assert.True(shell.IsInputDataPopupOpen);
        profile.AdviserSetup.Subject3Name = "English";
        // Once the third subject is renamed to English it passes, so this save completes Input
        // Data and closes the popup.
        await profile.SaveProfileCommand.ExecuteAsync(null);

        Assert.True(shell.IsInputDataComplete);
        Assert.False(shell.IsInputDataPopupOpen);
        // The match includes the space after the colon, so it depends on how the file is
        // formatted.
        Assert.Contains("\"SchoolName\": \"Rizal High School\"", File.ReadAllText(Path.Combine(AppDataFolder, "input-data.json")));
        shell.ShowDashboardCommand.Execute(null);
        Assert.True(shell.IsDashboardSelected);
    }

    [Fact]
    public void Dashboard_counts_the_advisory_learners_greets_by_nickname_and_ranks_the_top_learners_by_final()
    {
        // Class Ranking holds each quarter's grades per subject; the same grade every quarter makes the final.
        static CyreDor.Core.Models.Student Graded(CyreDor.Core.Models.Student learner, double grade)
        {
            (learner.Q1, learner.Q2, learner.Q3, learner.Q4) = ([grade, grade, grade], [grade, grade, grade], [grade, grade, grade], [grade, grade, grade]);
            // Three equal grades every quarter make each quarterly average and the final equal the
            // given grade: Ben's 87s give a final of 87.00.
            return learner;
        }

        var shell = BuildTeacherShell(Graded(Learner("Reyes, Ana", isFemale: true), 85), Graded(Learner("Cruz, Ben"), 87), Graded(Learner("Lim, Cara", isFemale: true), 81), Graded(Learner("Diaz, Dan"), 82));

        shell.ShowDashboardCommand.Execute(null);

        var dashboard = Assert.IsType<DashboardViewModel>(shell.CurrentView);
        // There are four learners in all, and the second and third cards both read 2, matching the
        // two female and two male learners.
        Assert.Equal(("4", "2", "2", "1"), (dashboard.KpiCard1Value, dashboard.KpiCard2Value, dashboard.KpiCard3Value, dashboard.KpiCard4Value));
        // The greeting is taken from the Nickname in the saved Input Data.
        Assert.Equal("Teacher Ana", dashboard.GreetingName);
        Assert.Equal("Top Learners", dashboard.DynamicKpiTitle);
        // Rows are ranked by final, highest first (87, 85, 82, 81), whatever order the learners
        // were stored in.
        Assert.Equal(["Cruz, Ben 87.00", "Reyes, Ana 85.00", "Diaz, Dan 82.00", "Lim, Cara 81.00"], dashboard.KpiStudentRows.Select(row => $"{row.Name} {row.KpiDetail}"));
        // All four finals lie in 81-89, so that slice counts every learner.
        Assert.Equal(4, dashboard.BreakdownSlices.Single(slice => slice.Label == "81-89").Value);
    }

    [Fact]
    public void Advisers_Hub_and_Teachers_Portal_search_their_cards_and_open_the_chosen_screen()
    {
        var shell = BuildTeacherShell();

        shell.ShowAdvisersHubCommand.Execute(null);
        var hub = Assert.IsType<AdvisersHubViewModel>(shell.CurrentView);
        // Surrounding spaces and lower case still find Class Officers, so the search trims the
        // text and ignores case.
        hub.SearchText = " officers ";
        Assert.Equal(["Class Officers"], hub.Cards.Select(card => card.Title));
        hub.SearchText = "premium";
        Assert.Contains(hub.Cards, card => card.Title == "Report Card");
        Assert.All(hub.Cards, card => Assert.True(card.ShowPremiumBadge));
        hub.SearchText = "";
        // Clearing the search restores the full card list, so the Class Checklist card can be
        // found and opened.
        hub.Cards.Single(card => card.Title == "Class Checklist").OpenCommand.Execute(null);
        Assert.True(shell.IsChecklistSelected);

        shell.ShowTeacherPortalCommand.Execute(null);
        var portal = Assert.IsType<TeacherPortalViewModel>(shell.CurrentView);
        portal.Cards.Single(card => card.Title == "Student Entry").OpenCommand.Execute(null);
        Assert.True(shell.IsStudentEntrySelected && shell.IsTeacherPortalSelected);
    }

    [Fact]
    public void Events_refuse_an_untitled_event_and_list_todays_events()
    {
        var shell = BuildTeacherShell();
        shell.ShowEventsCommand.Execute(null);
        var events = Assert.IsType<EventsViewModel>(shell.CurrentView);
        // TodayEvents need not start empty, so only the change in its count is checked.
        var before = events.TodayEvents.Count;

        events.AddEntryCommand.Execute(null);
        // An untitled save is refused: the title error shows and the popup stays open.
        events.SaveNewEventCommand.Execute(null);
        Assert.True(events.HasNewEventTitleError && events.IsAddEventPopupOpen);
        foreach (var title in new[] { "Parent meeting", "Quiz bee" })
        {
            events.AddEntryCommand.Execute(null);
            (events.NewItemTitle, events.NewItemStartDate, events.NewItemEndDate) = (title, DateTime.Today, DateTime.Today);
            events.SaveNewEventCommand.Execute(null);
        }

        Assert.Equal(before + 2, events.TodayEvents.Count);
        Assert.Contains(events.TodayEvents, item => item.Title == "Quiz bee");
        shell.ShowDashboardCommand.Execute(null);
        // The Dashboard lists the event that was saved on the Events screen.
        Assert.Contains(((DashboardViewModel)shell.CurrentView).CurrentEvents, item => item.Title == "Parent meeting");
    }

    [Fact]
    public void Help_has_questions_in_every_category_and_tutorials_in_every_section_filters_them_and_opens_a_questions_tutorial()
    {
        var shell = BuildShell();

        shell.ShowHelpCommand.Execute(null);

        var help = Assert.IsType<HelpViewModel>(shell.CurrentView);
        string[] categories = ["Getting Started", "Account & Premium", "Grades & Class Record", "Attendance", "Advisory Class", "Classroom Tools", "Mobile App & Bluetooth", "Data, Backup & Updates"];
        string[] sections = ["Getting Started", "Advisers Hub", "Teacher's Portal", "Classroom Tools", "Account & Support"];
        Assert.All(categories, category => Assert.Contains(help.FaqCategories, chip => chip.Name == category && chip.Count > 0));
        Assert.All(sections, section => Assert.Contains(help.TutorialSections, chip => chip.Name == section && chip.Count > 0));
        help.SelectFaqCategoryCommand.Execute("Attendance");
        // Filtering by a category shows exactly that category's FAQs, as many as its chip counts.
        Assert.Equal(help.FaqCategories.Single(chip => chip.Name == "Attendance").Count, help.FilteredFaqs.Count(faq => faq.Category == "Attendance"));
        Assert.All(help.FilteredFaqs, faq => Assert.Equal("Attendance", faq.Category));
        // Typing a search resets the category to All, and random then matches a single question.
        help.SearchText = "random";
        var faq = Assert.Single(help.FilteredFaqs);
        Assert.Equal(("How do I pick a learner at random?", "All"), (faq.Question, help.SelectedCategory));
        // Opening that FAQ's related tutorial switches the page to tutorials and selects Open a
        // classroom tool.
        help.OpenRelatedTutorialCommand.Execute(faq);
        Assert.Equal((true, "Open a classroom tool"), (help.ShowTutorials, help.SelectedTutorial?.Title));
    }

    [Fact]
    public async Task Tools_search_by_name_and_offer_the_advisory_learners_to_the_random_picker()
    {
        var shell = BuildTeacherShell(Learner("Reyes, Ana", isFemale: true), Learner("Cruz, Ben"));

        await shell.ShowToolsCommand.ExecuteAsync(null);

        var tools = Assert.IsType<ToolsViewModel>(shell.CurrentView);
        // Tools whose names do not match are hidden: bingo stays and the timer goes.
        tools.SearchText = "bingo";
        Assert.Equal((true, false), (tools.IsBingoVisible, tools.IsTimerVisible));
        // The learners were stored as Reyes then Cruz, but the names come back sorted: Cruz,
        // Reyes.
        Assert.Equal(["Cruz, Ben", "Reyes, Ana"], tools.GetRandomPickerStudentNames());
    }
}
