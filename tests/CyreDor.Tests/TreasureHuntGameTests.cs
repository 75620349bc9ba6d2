/*
 * Tests TreasureHuntGame on its 55-spot map. The tests cover how many treasures, traps and empty
 * spots a new map holds, scoring and undoing reveals, and which point values are accepted. They
 * also check that a game saved as a snapshot restores its scores and undo state for the same team
 * list and is refused for another one. Spot values are read through GetValue: positive numbers are
 * treasures, negative numbers are traps and zero is an empty spot.
 */
using System.IO;
using CyreDor.Application.Services;
using Xunit;

namespace CyreDor.Tests;

public sealed class TreasureHuntGameTests
{
    /// <summary>
    /// Both team lists passed to Restore below are compared against these names.
    /// </summary>
    private static readonly string[] Teams = ["Team A", "Team B"];

    [Fact]
    public void A_new_map_holds_35_treasures_9_traps_and_11_empty_spots()
    {
        // Treasure values 5 and 10 and trap value 3 give 35 + 9 + 11 = 55 spots. The assertions
        // expect 17 of the treasures to be worth 10, and every trap to be stored as -3.
        var game = new TreasureHuntGame(Teams, [5, 10], [3]);
        var values = Enumerable.Range(0, 55).Select(game.GetValue).ToList();

        Assert.Equal(35, values.Count(value => value > 0));
        Assert.Equal(9, values.Count(value => value == -3));
        Assert.Equal(11, values.Count(value => value == 0));
        Assert.Equal(17, values.Count(value => value == 10));
    }

    [Fact]
    public void Reveals_score_for_the_team_and_the_last_one_can_be_undone()
    {
        var game = new TreasureHuntGame(Teams, [7], [2]);
        var treasure = Enumerable.Range(0, 55).First(index => game.GetValue(index) > 0);
        var trap = Enumerable.Range(0, 55).First(index => game.GetValue(index) < 0);

        // The lowercase "team a" is accepted and scores for Team A.
        Assert.True(game.TryReveal(treasure, "team a", out var points));
        Assert.Equal(7, points);
        // A spot that has already been revealed cannot be revealed again by another team.
        Assert.False(game.TryReveal(treasure, "Team B", out _));
        Assert.True(game.TryReveal(trap, "Team A", out _));
        // The treasure gave 7 and the trap with value 2 took 2 away, leaving 5.
        Assert.Equal(5, game.GetScore("Team A"));

        // Undo reverts only the trap. The score goes back to 7, the trap has no owner again, and
        // only the treasure remains revealed.
        Assert.True(game.UndoLastReveal());
        Assert.Equal(7, game.GetScore("Team A"));
        Assert.Null(game.GetOwner(trap));
        Assert.Equal(1, game.RevealedCount);
    }

    /// <summary>
    /// The four cases are: two distinct values including the upper bound 9999 (valid), a repeated
    /// value, a zero, and three values when at most two are allowed.
    /// </summary>
    [Theory]
    [InlineData(new[] { 1, 9999 }, 2, true)]
    [InlineData(new[] { 1, 1 }, 2, false)]
    [InlineData(new[] { 0 }, 2, false)]
    [InlineData(new[] { 1, 2, 3 }, 2, false)]
    public void Point_values_are_one_to_the_maximum_distinct_values_from_1_to_9999(int[] values, int maximumCount, bool expected)
    {
        Assert.Equal(expected, TreasureHuntGame.AreValidPointValues(values, maximumCount));
    }

    [Fact]
    public void A_saved_map_resumes_with_its_scores_and_is_refused_for_other_teams()
    {
        var game = new TreasureHuntGame(Teams, [4], [1]);
        var treasure = Enumerable.Range(0, 55).First(index => game.GetValue(index) > 0);
        game.TryReveal(treasure, "Team B", out _);
        // The snapshot carries its own treasure and trap values along with the reveal made by Team
        // B.
        var snapshot = game.CreateSnapshot("Grade 5 - Rizal", "Term 1", [4], [1]);

        var restored = TreasureHuntGame.Restore(snapshot, Teams);
        Assert.Equal(4, restored.GetScore("Team B"));
        Assert.True(restored.CanUndo);

        // The same snapshot is rejected when the team names do not match the ones it was saved
        // with.
        Assert.Throws<InvalidDataException>(() => TreasureHuntGame.Restore(snapshot, ["Team A", "Team C"]));
    }
}
