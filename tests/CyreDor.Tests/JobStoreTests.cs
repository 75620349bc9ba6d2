/*
 * Checks stores and services that write to the per-user app data folder: class ranking grades,
 * Phil-IRI scores, slideshow music imports and oral recitation results. Each test saves through a
 * service and reads back through the same service or straight from disk. The shared "AppData"
 * collection fixture provides the folder.
 */
using CyreDor.Application.Services;
using CyreDor.Application.ViewModels;
using Xunit;

namespace CyreDor.Tests;

/// <summary>
/// Tests in one xUnit collection run one after another, so the shared app data folder is not
/// written by two of these tests at once.
/// </summary>
[Collection("AppData")]
public sealed class JobStoreTests(AppDataFolder appData)
{
    [Fact]
    public void Class_ranking_grades_come_back_with_blank_cells_kept_apart_from_zero()
    {
        // Q1 holds a graded score, a blank and a real zero, so the round trip must keep null and 0
        // distinct.
        ClassRankingStoreService.SaveForCurrentUser(new ClassRankingStore
        {
            Students = [new() { StudentId = 4, StudentName = "Reyes, Ana", Q1 = [90, null, 0], Final = 91.5, Remarks = "Passed" }]
        });

        var student = Assert.Single(ClassRankingStoreService.LoadForCurrentUser().Students);
        Assert.Equal([90, null, 0], student.Q1);
        Assert.Equal((91.5, "Passed"), (student.Final, student.Remarks));
    }

    [Fact]
    public void Phil_iri_scores_are_capped_marked_against_the_benchmark_and_saved()
    {
        // 9 is over the literal maximum of 7, so the setter stores 7.
        var row = new PhilIriStudentRow(1, "k1", "Reyes, Ana", true, null) { LiteralCorrect = 9 };
        Assert.Equal(7, row.LiteralCorrect);
        Assert.True(row.HasTakenTest);
        row.InferentialCorrect = 6;
        // 7+6 = 13 of 20 counts as below the benchmark.
        Assert.True(row.IsBelowBenchmark);
        // Adding 1 gives 14 of 20, which counts as at or above it.
        row.CriticalCorrect = 1;
        Assert.Equal(("14/20", true), (row.TotalMarkText, row.IsAtOrAboveBenchmark));

        // The saved student has a null critical score, which must not come back as zero.
        PhilIriStoreService.SaveForCurrentUser(new PhilIriStore { Classes = [new() { ClassKey = "7-rose", Students = [new() { StudentKey = "k1", HasTakenTest = true, LiteralCorrect = 7, CriticalCorrect = null }] }] });
        var saved = PhilIriStoreService.LoadForCurrentUser().Classes.Single().Students.Single();
        var reloaded = new PhilIriStudentRow(1, saved.StudentKey, "Reyes, Ana", true, saved);
        // The null critical score stays null but adds nothing to the total, so the total reads
        // 7/20.
        Assert.Equal((7, null, "7/20"), (reloaded.LiteralCorrect, reloaded.CriticalCorrect, reloaded.TotalMarkText));
        Assert.True(File.Exists(Path.Combine(appData.CyreDorFolder, "phil-iri-admin.json")));
    }

    [Fact]
    public void Slideshow_music_keeps_one_imported_track_and_refuses_other_files()
    {
        // The source files sit in the parent of the CyreDor folder, so they are not inside the
        // folder the import writes to. The uppercase ".WAV" extension is still accepted.
        var wav = Path.Combine(appData.CyreDorFolder, "..", "song.WAV");
        var mp3 = Path.ChangeExtension(wav, ".mp3");
        var text = Path.ChangeExtension(wav, ".txt");
        foreach (var file in new[] { wav, mp3, text })
        {
            File.WriteAllText(file, "sound");
        }

        // No track has been imported yet, so there is no path.
        Assert.Null(PointSlideshowMusicService.GetUploadedMusicPath());
        PointSlideshowMusicService.ImportMusicForCurrentUser(wav);
        // A second import replaces the first instead of adding a file.
        var imported = PointSlideshowMusicService.ImportMusicForCurrentUser(mp3);

        Assert.Equal(imported, PointSlideshowMusicService.GetUploadedMusicPath());
        // Only one file is left in the music folder, named after the slot and carrying the
        // source's extension.
        Assert.Equal(["point-slideshow-custom.mp3"], Directory.GetFiles(Path.GetDirectoryName(imported)!).Select(Path.GetFileName));
        // A text file is refused with an exception.
        Assert.Throws<InvalidOperationException>(() => PointSlideshowMusicService.ImportMusicForCurrentUser(text));
    }

    [Fact]
    public void Recitation_results_are_kept_per_class_and_term_and_a_damaged_file_is_not_overwritten()
    {
        var file = Path.Combine(appData.CyreDorFolder, "recitation", "results.json");
        // This store takes an explicit file path, here inside the shared app data folder.
        var store = new OralRecitationResultsStoreService(file);
        store.Save([
            new() { ClassKey = "Rose", TermKey = "Term 2", StudentName = "Ana", IsCorrect = true },
            new() { ClassKey = "Rose", TermKey = "Term 1", StudentName = "Ben" },
            new() { ClassKey = "Lily", TermKey = "Term 2", StudentName = "Cara" }]);

        // " rose " and "term2" match "Rose" and "Term 2", so case, outer spaces and the space
        // inside the term are ignored. Other classes and terms are left out.
        var termTwo = OralRecitationResultsStoreService.GetResultsForClass(store.Load(), " rose ", "term2");
        Assert.Equal(["Ana"], termTwo.Select(result => result.StudentName));
        // Students who have already answered ("Ana " matches "ana") and blank names are dropped,
        // and "ben" is listed once as the first, trimmed spelling "Ben".
        Assert.Equal(["Ben", "Cara"], OralRecitationResultsStoreService.GetEligibleStudents([" Ben", "ana", "Cara", "ben", " "], ["Ana "]));

        // Corrupt the file so that Save cannot read the existing results.
        File.WriteAllText(file, "{ broken");
        // Saving over a file that cannot be read throws, and the file keeps its broken contents.
        Assert.ThrowsAny<Exception>(() => store.Save([]));
        Assert.Equal("{ broken", File.ReadAllText(file));
    }
}
