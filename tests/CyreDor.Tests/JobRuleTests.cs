/*
 * Checks the pure rules the screens rely on: sub-component weighting, item mastery bands, title
 * casing, premium account matching, point-system group picking, tag column syncing and Phil-IRI
 * reading levels. None of these touches files or the server, so each test builds its inputs inline
 * and checks the returned values.
 */
using CyreDor.Application.Services;
using CyreDor.Application.ViewModels;
using Xunit;

namespace CyreDor.Tests;

public sealed class JobRuleTests
{
    /// <summary>
    /// Column filter that lets every score column count, so no test here has columns skipped.
    /// </summary>
    private static readonly Func<int, bool> AllColumns = _ => true;

    [Fact]
    public void Class_record_sub_components_weigh_their_scores_and_must_share_out_the_parent_weight()
    {
        // Two groups of one column each, whose percentages add up to 100.
        List<ClassRecordSubComponent> groups = [new() { Name = "Quiz", ScoreColumnCount = 1, Percentage = "40" }, new() { Name = "Essay", ScoreColumnCount = 1, Percentage = "60" }];

        // 8/10 is 80% at weight 40, giving 32, and 15/20 is 75% at weight 60, giving 45, so the
        // total is 77, compared to six decimal places.
        Assert.Equal(77, ClassRecordSubComponentWeighting.CalculatePercentageScore([8, 15], [10, 20], 0, groups, AllColumns)!.Value, 6);
        // One missing maximum makes the whole weighted score null rather than a partial sum.
        Assert.Null(ClassRecordSubComponentWeighting.CalculatePercentageScore([8, 15], [10, null], 0, groups, AllColumns));
        // The expected tuple fits a raw total of 20+25 = 45, which is 90% of the 50 possible, and
        // 90% of the weight 30, which is 27.
        Assert.Equal((45d, 90d, 27d), ClassRecordSubComponentWeighting.CalculateGroupMetrics([20, 25], [20, 30], 0, 2, 30, AllColumns));

        // The sub-component percentages must add up to the parent weight: 40+60 matches 100 but
        // not 90.
        Assert.True(ClassRecordSubComponentWeighting.IsValidConfiguration(groups, 2, 100));
        Assert.False(ClassRecordSubComponentWeighting.IsValidConfiguration(groups, 2, 90));
        // " quiz" only differs from "Quiz" by case and a leading space, yet this makes the
        // configuration invalid.
        groups[1].Name = " quiz";
        Assert.False(ClassRecordSubComponentWeighting.IsValidConfiguration(groups, 2, 100));
    }

    [Fact]
    public void Item_mastery_is_75_percent_for_mastered_and_51_for_near_mastery()
    {
        // The cases are 3 of 4 (75%), 2 of 3 (about 67%) and 1 of 2 (50%, just under the 51%
        // mark).
        Assert.Equal("Mastered", new ItemAnalysisRow(1, "A", "", 3, 1, 0, 4).DescriptionText);
        Assert.Equal("Near Mastery", new ItemAnalysisRow(2, "B", "", 2, 1, 0, 3).DescriptionText);
        Assert.Equal("Below Mastery", new ItemAnalysisRow(3, "C", "", 1, 1, 0, 2).DescriptionText);
        // With zero in the last argument the row still reads as Below Mastery and shows "0%".
        Assert.Equal(("Below Mastery", "0%"), (new ItemAnalysisRow(4, "D", "", 0, 0, 5, 0).DescriptionText, new ItemAnalysisRow(4, "D", "", 0, 0, 5, 0).CorrectPercentText));
    }

    [Fact]
    public void School_details_are_title_cased_with_codes_numerals_and_degrees_kept()
    {
        // Outer spaces are trimmed and each word is cased, while "stem" comes back in capitals.
        Assert.Equal("Rizal National High School - STEM", TitleCaseFormatter.ToTitleCaseTrimmed("  rizal NATIONAL high school - stem "));
        // The Roman numeral stays in capitals and "MAED" comes back as "MAEd".
        Assert.Equal("Grade XI, Juan Dela Cruz, MAEd", TitleCaseFormatter.ToTitleCase("grade xi, juan dela cruz, MAED"));
        // Only the first letter of "ma." is kept, in capitals.
        Assert.Equal("M", TitleCaseFormatter.ToInitial("ma."));
    }

    [Fact]
    public void A_premium_licence_marks_the_account_with_the_same_email_or_name()
    {
        // One licence is matched by an email with a leading space and capitals, the other by a
        // name with a middle initial.
        var keys = PremiumAccountMatchService.BuildPremiumIdentityKeys([
            new ActivationLicenseRow { Email = " Ana@Example.com" },
            new ActivationLicenseRow { FirstName = "Juan", LastName = "De la Cruz", MiddleInitial = "P." }]);

        // The email matches once spaces and case are ignored.
        Assert.True(PremiumAccountMatchService.IsPremiumAccount(new OnlineUserAccountRow { Email = "ana@example.com" }, keys));
        // "Dela Cruz" still matches "De la Cruz", with no middle initial given.
        Assert.True(PremiumAccountMatchService.IsPremiumAccount(new OnlineUserAccountRow { FirstName = "JUAN", LastName = "Dela Cruz" }, keys));
        // Neither the email nor the last name matches a licence, so a shared first name is not
        // enough.
        Assert.False(PremiumAccountMatchService.IsPremiumAccount(new OnlineUserAccountRow { Email = "juan@example.com", FirstName = "Juan", LastName = "Cruz" }, keys));
    }

    [Fact]
    public void Point_system_groups_of_a_class_and_term_keep_their_colours_and_each_is_picked_once()
    {
        // " eagles " repeats "Eagles" apart from case and spaces, and "red" is not a hex colour.
        var store = new ClassPointSystemStore
        {
            Classes = [new() { ClassName = "Rose", TermKey = "Term 2", Groups = [
                new() { GroupName = "Eagles", ColorHex = "#ff237ab5" },
                new() { GroupName = " eagles ", ColorHex = "#000000" },
                new() { GroupName = "Hawks", ColorHex = "red" }] }]
        };

        // Class and term are matched ignoring case and outer spaces, and the repeated group is
        // listed once, under its first spelling.
        Assert.Equal(["Eagles", "Hawks"], PresentationGroupPickerService.GetSavedGroupNames(store, " rose", "term 2"));
        Assert.Empty(PresentationGroupPickerService.GetSavedGroupNames(store, "Rose", "Term 1"));
        var colors = PresentationGroupPickerService.GetSavedGroupColors(store, "Rose", "Term 2");
        // The alpha byte of "#ff237ab5" is dropped and the hex is uppercased; "red" comes back as
        // a different hex value. The duplicate's "#000000" does not replace the first entry.
        Assert.Equal(("#237AB5", "#C13C55"), (colors["Eagles"], colors["Hawks"]));

        // A group already picked is left out even when its case differs; with allowRepeat false
        // this leaves "Hawks".
        Assert.Equal(["Hawks"], PresentationGroupPickerService.GetCandidates(["Eagles", "Hawks"], ["eagles"], allowRepeat: false));
        // Once every group has been picked and repeats are off, nothing is left.
        Assert.Empty(PresentationGroupPickerService.GetCandidates(["Eagles", "Hawks"], ["Hawks", "Eagles"], allowRepeat: false));
    }

    [Fact]
    public void Tag_columns_keep_their_ticks_when_columns_are_added_or_removed()
    {
        // The tick on "s1" is set before any column list has been synced, then snapshotted.
        var row = new TaggingRow();
        row["s1"] = true;
        var snapshot = row.SnapshotAdditionalStatuses();

        // Syncing to a longer list keeps the existing tick and adds "s2" unticked.
        row.SyncAdditionalStatuses([new StatusColumnDefinition { ColumnKey = "s1" }, new StatusColumnDefinition { ColumnKey = "s2" }]);
        Assert.Equal((true, false), (row["s1"], row["s2"]));
        // A column that is no longer defined is removed from the row.
        row.SyncAdditionalStatuses([new StatusColumnDefinition { ColumnKey = "s2" }]);
        Assert.DoesNotContain("s1", row.SnapshotAdditionalStatuses().Keys);

        // Restoring brings "s1" back from the snapshot, and the blank column key adds no entry.
        row.RestoreAdditionalStatuses([new StatusColumnDefinition { ColumnKey = "s1" }, new StatusColumnDefinition { ColumnKey = " " }], snapshot);
        Assert.Equal(new Dictionary<string, bool> { ["s1"] = true }, row.SnapshotAdditionalStatuses());
    }

    [Fact]
    public void Phil_iri_reading_levels_split_at_80_and_59_percent_and_count_by_sex()
    {
        // Local helper for a row that has literal and inferential scores but no critical score.
        PhilIriStudentRow Row(bool isFemale, int literal, int inferential) => new(1, "k", "L", isFemale, null) { LiteralCorrect = literal, InferentialCorrect = inferential };
        // The last row has no scores at all, so it has not taken the test.
        List<PhilIriStudentRow> rows = [Row(true, 7, 7), Row(false, 6, 6), Row(true, 6, 5), Row(false, 7, 4), new(5, "k5", "L", true, null)];
        rows[0].CriticalCorrect = 2;

        // Totals out of 20: 7+7+2 = 16 (80%) is Independent, 12 (60%) is Instructional, 11 (55%)
        // is Frustration twice, and the untested row is NotAssessable.
        Assert.Equal([PhilIriReadingLevel.Independent, PhilIriReadingLevel.Instructional, PhilIriReadingLevel.Frustration, PhilIriReadingLevel.Frustration, PhilIriReadingLevel.NotAssessable], rows.Select(row => row.ReadingLevel));
        // Of the two Frustration rows, only 6+5 is female, and the only Instructional row is male,
        // giving (2, 1, 0).
        Assert.Equal((2, 1, 0), (PhilIriStudentRow.CountReadingLevel(rows, PhilIriReadingLevel.Frustration), PhilIriStudentRow.CountReadingLevel(rows, PhilIriReadingLevel.Frustration, isFemale: true), PhilIriStudentRow.CountReadingLevel(rows, PhilIriReadingLevel.Instructional, isFemale: true)));
    }
}
