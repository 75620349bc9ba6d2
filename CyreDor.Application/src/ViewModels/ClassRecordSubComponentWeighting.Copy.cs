/*
 * Validates and scores groups of score columns, where each group owns a run of consecutive columns
 * and a percentage share of a parent weight. IsValidConfiguration checks a group list against a
 * column capacity and parent percentage. CalculatePercentageScore walks the groups in order,
 * locating each group's columns by a running offset from start, and blends the per-group ratios by
 * their percentages. CalculateGroupMetrics totals a single contiguous range. All three read
 * percentages through TryParsePercentage, and the scoring methods skip any column the caller's
 * isIncluded rejects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CyreDor.Application.ViewModels
{
    public static class ClassRecordSubComponentWeighting
    {
        public static bool IsValidConfiguration(
            IReadOnlyList<ClassRecordSubComponent> groups,
            int scoreColumnCapacity,
            double parentPercentage)
        {
            // Rejects an empty list, more groups than available columns, and a parent percentage
            // that is not a finite value from 0 to 100.
            if (groups is null || groups.Count == 0 || groups.Count > scoreColumnCapacity || !double.IsFinite(parentPercentage) || parentPercentage < 0 || parentPercentage > 100)
            {
                return false;
            }

            var totalColumns = 0;
            var totalPercentage = 0d;
            foreach (var group in groups)
            {
                // Each group needs a non-blank name, at least one column, and a parseable
                // percentage between 0 and the parent percentage.
                if (string.IsNullOrWhiteSpace(group.Name) || group.ScoreColumnCount < 1 || !TryParsePercentage(group.Percentage, out var percentage) || !double.IsFinite(percentage) || percentage < 0 || percentage > parentPercentage)
                {
                    return false;
                }

                totalColumns += group.ScoreColumnCount;
                totalPercentage += percentage;
            }

            // The percentages must add up to the parent within 0.0001, so 33.33 + 33.33 + 33.34
            // passes for a parent of 100. Names are trimmed and compared without case, so "Quiz"
            // and " quiz " count as duplicates.
            return totalColumns <= scoreColumnCapacity
                && Math.Abs(totalPercentage - parentPercentage) < 0.0001
                && groups.Select(group => group.Name.Trim()).Distinct(StringComparer.CurrentCultureIgnoreCase).Count() == groups.Count;
        }

        public static double? CalculatePercentageScore(
            IList<double?> scores,
            IList<double?> highestPossibleScores,
            int start,
            IReadOnlyList<ClassRecordSubComponent> groups,
            Func<int, bool> isIncluded)
        {
            var weightedPercentage = 0d;
            var totalPercentage = 0d;
            var hasScores = false;
            var offset = 0;
            foreach (var group in groups)
            {
                var score = 0d;
                var highestPossible = 0d;
                for (var column = 0; column < group.ScoreColumnCount; column++)
                {
                    // Offset is the sum of the earlier groups' column counts, so each group's
                    // columns follow the previous group's columns from start.
                    var index = start + offset + column;
                    if (!isIncluded(index))
                    {
                        continue;
                    }

                    var columnScore = index < scores.Count ? scores[index] : null;
                    var columnHighestPossible = index < highestPossibleScores.Count ? highestPossibleScores[index] : null;
                    if (columnScore.HasValue)
                    {
                        // A score in a column with no positive maximum makes the whole result null
                        // instead of a guessed ratio.
                        if (!columnHighestPossible.HasValue || columnHighestPossible.Value <= 0)
                        {
                            return null;
                        }

                        hasScores = true;
                        score += columnScore.Value;
                    }

                    // A maximum is added even when its column has no score, so a blank score
                    // counts as zero against the group total.
                    if (columnHighestPossible.HasValue && columnHighestPossible.Value > 0)
                    {
                        highestPossible += columnHighestPossible.Value;
                    }
                }

                // A group whose percentage does not parse is left out of both sums. A group with
                // no positive maximum still adds its percentage to the total, which pulls the
                // final result down.
                if (TryParsePercentage(group.Percentage, out var percentage))
                {
                    totalPercentage += percentage;
                    if (highestPossible > 0)
                    {
                        weightedPercentage += score / highestPossible * percentage;
                    }
                }

                offset += group.ScoreColumnCount;
            }

            // For groups of 40% and 60% scoring 8/10 and 15/20, the weighted sum is 0.8·40 +
            // 0.75·60 = 77 over a total of 100, giving 77.
            return hasScores
                ? totalPercentage > 0 ? weightedPercentage / totalPercentage * 100 : 0
                : null;
        }

        public static (double? Rawscores, double? Percentage, double? Weighted) CalculateGroupMetrics(
            IList<double?> scores,
            IList<double?> highestPossibleScores,
            int start,
            int count,
            double weight,
            Func<int, bool> isIncluded,
            bool isHighestPossibleScoreRow = false)
        {
            var score = 0d;
            var highestPossibleScore = 0d;
            var hasScores = false;
            var hasIncompleteScoreRange = false;
            for (var index = 0; index < count; index++)
            {
                var columnIndex = start + index;
                if (!isIncluded(columnIndex))
                {
                    continue;
                }

                var columnScore = columnIndex < scores.Count ? scores[columnIndex] : null;
                var columnHighestPossible = columnIndex < highestPossibleScores.Count ? highestPossibleScores[columnIndex] : null;
                if (columnScore.HasValue)
                {
                    score += columnScore.Value;
                    hasScores = true;
                    // A missing or non-positive maximum does not end the loop here. It only makes
                    // the percentage null, and the raw score is still returned.
                    hasIncompleteScoreRange |= !columnHighestPossible.HasValue || columnHighestPossible.Value <= 0;
                }

                if (columnHighestPossible.HasValue && columnHighestPossible.Value > 0)
                {
                    highestPossibleScore += columnHighestPossible.Value;
                }
            }

            if (!hasScores)
            {
                return (null, null, null);
            }

            // The highest-possible-score row reports 100% whenever any positive maximum exists.
            // For 18 of 20 with weight 30, the percentage is 90 and the weighted value is 27.
            var percentage = isHighestPossibleScoreRow
                ? highestPossibleScore > 0 ? (double?)100 : null
                : hasIncompleteScoreRange || highestPossibleScore <= 0 ? null : score / highestPossibleScore * 100;
            return (score, percentage, percentage.HasValue ? percentage.Value * weight / 100 : null);
        }

        /// <summary>
        /// The current culture is tried first and the invariant culture second, so the same text
        /// can parse under either convention. Null text returns false.
        /// </summary>
        public static bool TryParsePercentage(string? text, out double value) =>
            double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value) ||
            double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }
}
