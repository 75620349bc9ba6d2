/*
 * Drives BingoGame directly, without a shell, through claims by two groups, pattern completion for
 * three patterns, undo and redo of claims, and saving and restoring a round.
 */
using System.IO;
using CyreDor.Application.Services;
using Xunit;

namespace CyreDor.Tests;

public sealed class BingoGameTests
{
    private static readonly string[] Groups = ["Group 1", "Group 2"];

    [Fact]
    public void A_group_completes_a_horizontal_line_and_claims_can_be_undone_and_redone()
    {
        var game = new BingoGame(3, 4, Groups, BingoPattern.Horizontal, 3);
        foreach (var index in new[] { 4, 5, 6 })
        {
            // The lower-case "group 1" is accepted and recorded under "Group 1", so group names
            // match regardless of case.
            Assert.True(game.ToggleClaim(index, "group 1"));
        }

        // A completed pattern is listed by its cell indices.
        Assert.Equal([[4, 5, 6]], game.GetCompletedPatterns()["Group 1"]);
        Assert.Empty(game.GetCompletedPatterns()["Group 2"]);

        // Undo takes back the last claim, cell 6, which breaks the line.
        Assert.True(game.Undo());
        Assert.Null(game.GetOwner(6));
        Assert.Empty(game.GetCompletedPatterns()["Group 1"]);
        Assert.True(game.Redo());
        Assert.Equal("Group 1", game.GetOwner(6));
        Assert.Equal(3, game.GetClaimedCount("Group 1"));
    }

    [Fact]
    public void A_square_of_another_group_is_refused_and_its_own_square_is_given_back()
    {
        var game = new BingoGame(9, 20, Groups, BingoPattern.Line, 5);
        Assert.True(game.ToggleClaim(0, "Group 1"));

        // The second group cannot take the first group's cell, and an unknown group cannot claim
        // at all.
        Assert.False(game.ToggleClaim(0, "Group 2"));
        Assert.False(game.ToggleClaim(1, "Unknown"));
        Assert.True(game.ToggleClaim(0, "Group 1"));
        Assert.Null(game.GetOwner(0));
        // The cell is already free, so clearing it reports false.
        Assert.False(game.ClearCell(0));
    }

    [Fact]
    public void Four_corners_needs_every_corner()
    {
        var game = new BingoGame(3, 3, Groups, BingoPattern.FourCorners, 3);
        foreach (var index in new[] { 0, 2, 6 })
        {
            game.ToggleClaim(index, "Group 2");
        }

        // Cells 0, 2 and 6 leave the fourth corner, 8, unclaimed.
        Assert.Empty(game.GetCompletedPatterns()["Group 2"]);
        game.ToggleClaim(8, "Group 2");
        Assert.Single(game.GetCompletedPatterns()["Group 2"]);
    }

    [Fact]
    public void A_saved_round_is_restored_for_the_same_groups_and_refused_for_others()
    {
        var game = new BingoGame(9, 20, Groups, BingoPattern.Diagonal, 4);
        game.ToggleClaim(7, "Group 2");
        var snapshot = game.CreateSnapshot();

        var restored = BingoGame.Restore(snapshot, Groups);
        Assert.Equal("Group 2", restored.GetOwner(7));
        Assert.Equal(BingoPattern.Diagonal, restored.Pattern);
        // The restore keeps the owners and the pattern but no undo history.
        Assert.False(restored.CanUndo);

        // Group names that differ from the saved ones make the restore throw.
        Assert.Throws<InvalidDataException>(() => BingoGame.Restore(snapshot, ["Group 1", "Group 3"]));
    }
}
