/*
 * Validates and scores grade sub-components. Each group owns a consecutive run of score columns
 * and a percentage weight, and the groups share a parent percentage. Scoring walks the columns
 * from a start index and skips any column the isIncluded callback rejects. A column past the end
 * of either list counts as empty. Both validation and scoring read percentages through
 * TryParsePercentage.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CyreDor.Application.ViewModels;

public static class ClassRecordSubComponentWeighting
{
    /// <summary>
    /// Returns false at the first broken rule. Names are compared after trimming, in the current
    /// culture and ignoring case, so "Quiz" and " quiz " clash.
    /// </summary>
    public static bool IsValidConfiguration(
        IReadOnlyList<ClassRecordSubComponent> groups,
        int scoreColumnCapacity,
        double parentPercentage)
    {
        if (groups == null
            || groups.Count == 0
            || groups.Count > scoreColumnCapacity
            || !double.IsFinite(parentPercentage)
            || parentPercentage < 0
            || parentPercentage > 100)
        {
            return false;
        }

        var usedColumns = 0;
        var percentageTotal = 0d;
        foreach (var group in groups)
        {
            if (string.IsNullOrWhiteSpace(group.Name)
                || group.ScoreColumnCount < 1
                || !TryParsePercentage(group.Percentage, out var percentage)
                || !double.IsFinite(percentage)
                || percentage < 0
                || percentage > parentPercentage)
            {
                return false;
            }

            usedColumns += group.ScoreColumnCount;
            percentageTotal += percentage;
        }

        // For example, a parent of 40 with groups of 25 and 15 passes, but 25 and 14.99 misses by
        // 0.01 and fails.
        return usedColumns <= scoreColumnCapacity
            && Math.Abs(percentageTotal - parentPercentage) < 0.0001
            && groups.Select(group => group.Name.Trim())
                .Distinct(StringComparer.CurrentCultureIgnoreCase).Count() == groups.Count;
    }

    /// <summary>
    /// Divides the sum of each group's earned/possible ratio times its weight by the total weight
    /// of every parsable group. So a group with no possible score still pulls the result down.
    /// Example: weights 30 and 10 with scores 8/10 and 5/5 give (24+10)/40*100 = 85.
    /// </summary>
    public static double? CalculatePercentageScore(
        IList<double?> scores,
        IList<double?> highestPossibleScores,
        int start,
        IReadOnlyList<ClassRecordSubComponent> groups,
        Func<int, bool> isIncluded)
    {
        var numerator = 0d;
        var denominator = 0d;
        var hasScore = false;
        var offset = 0;
        foreach (var group in groups)
        {
            var earnedScore = 0d;
            var possibleScore = 0d;
            for (var local = 0; local < group.ScoreColumnCount; local++)
            {
                var column = start + offset + local;
                if (!isIncluded(column))
                {
                    continue;
                }

                var score = column < scores.Count ? scores[column] : null;
                var highest = column < highestPossibleScores.Count ? highestPossibleScores[column] : null;
                if (score.HasValue)
                {
                    if (!highest.HasValue || highest.Value <= 0)
                    {
                        // A score whose column has no positive maximum makes the whole result
                        // null.
                        return null;
                    }

                    hasScore = true;
                    earnedScore += score.Value;
                }
                if (highest.HasValue && highest.Value > 0)
                {
                    possibleScore += highest.Value;
                }
            }

            if (TryParsePercentage(group.Percentage, out var weight))
            {
                denominator += weight;
                if (possibleScore > 0)
                {
                    numerator += earnedScore / possibleScore * weight;
                }
            }
            offset += group.ScoreColumnCount;
        }

        // Null when no included column was scored, and 0 when scores exist but no weight parsed.
        return hasScore ? (denominator > 0 ? numerator / denominator * 100d : 0d) : null;
    }

    /// <summary>
    /// Example: 18 out of 20 with weight 30 returns (18, 90, 27). On the highest-possible row, the
    /// percentage is 100 whenever there is any positive maximum.
    /// </summary>
    public static (double? Score, double? HighestPossible, double? Weighted) CalculateGroupMetrics(
        IList<double?> scores,
        IList<double?> highestPossibleScores,
        int start,
        int count,
        double weight,
        Func<int, bool> isIncluded,
        bool isHighestPossibleScoreRow = false)
    {
        var earned = 0d;
        var possible = 0d;
        var hasScore = false;
        var hasUnscoredColumn = false;
        for (var local = 0; local < count; local++)
        {
            var column = start + local;
            if (!isIncluded(column))
            {
                continue;
            }

            var score = column < scores.Count ? scores[column] : null;
            var highest = column < highestPossibleScores.Count ? highestPossibleScores[column] : null;
            if (score.HasValue)
            {
                earned += score.Value;
                hasScore = true;
                // A single scored column without a positive maximum nulls this group's percentage
                // and weighted value.
                hasUnscoredColumn |= !highest.HasValue || highest.Value <= 0;
            }
            if (highest.HasValue && highest.Value > 0)
            {
                possible += highest.Value;
            }
        }

        if (!hasScore)
        {
            return (null, null, null);
        }

        double? groupScore = !isHighestPossibleScoreRow
            ? (!hasUnscoredColumn && possible > 0 ? earned / possible * 100d : (double?)null)
            : (possible > 0 ? 100d : (double?)null);
        return (earned, groupScore, groupScore * weight / 100d);
    }

    /// <summary>
    /// Tries the current culture first and then the invariant culture, so "12.5" still parses where
    /// the local decimal separator is a comma.
    /// </summary>
    public static bool TryParsePercentage(string? text, out double value)
    {
        return double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value)
            || double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }
}
