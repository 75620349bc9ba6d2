/*
 * Fills the test result analysis table from the class record of the quarter picked by
 * SelectedClassRecordQuarterPrefix, and builds the default descriptor and transmutation rule sets.
 * RefreshTestResultAnalysisTopRows is the entry point. For each of up to three column indices it
 * calls the private helpers, which each rebuild the student score list for that column and header
 * value. It then writes the results as invariant-culture text into the St1, St2 and Te cells of
 * fixed rows in the first four sections. The helpers share no cached state, so every call reads
 * the current students and header row again.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyreDor.Core.Models;

namespace CyreDor.Application.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Rows are found by position, not by label: section 0 rows 0–1, section 1 rows 0–3, section 2
    /// rows 0–3 and section 3 rows 0–2. St1, St2 and Te take positions 0, 1 and 2 of
    /// ClassRecordTestResultAnalysisColumnIndices. Reordering sections or rows changes which
    /// statistic lands where.
    /// </summary>
    private void RefreshTestResultAnalysisTopRows()
    {
        var summarySection = TestResultAnalysisSections.FirstOrDefault();
        // The first section must exist with at least two rows, or nothing is written. Later
        // sections and rows are optional; each one is filled only if it is present.
        if (summarySection is null || summarySection.Rows.Count < 2)
        {
            return;
        }

        var totalStudentsRow = summarySection.Rows[0];
        var passedRow = summarySection.Rows[1];
        var middleGradesRow = TestResultAnalysisSections.ElementAtOrDefault(1);
        var studentsWithMeanRow = middleGradesRow?.Rows.ElementAtOrDefault(0);
        var studentsWithHighestRow = middleGradesRow?.Rows.ElementAtOrDefault(1);
        var percentageOfHighestRow = middleGradesRow?.Rows.ElementAtOrDefault(2);
        var rowsBelow75HighestRow = middleGradesRow?.Rows.ElementAtOrDefault(3);
        var itemAnalysisSection = TestResultAnalysisSections.ElementAtOrDefault(2);
        var meanRow = itemAnalysisSection?.Rows.ElementAtOrDefault(0);
        var medianRow = itemAnalysisSection?.Rows.ElementAtOrDefault(1);
        var standardDeviationRow = itemAnalysisSection?.Rows.ElementAtOrDefault(2);
        var mpsRow = itemAnalysisSection?.Rows.ElementAtOrDefault(3);
        var scoreRangeSection = TestResultAnalysisSections.ElementAtOrDefault(3);
        var highestScoreRow = scoreRangeSection?.Rows.ElementAtOrDefault(0);
        var lowestScoreRow = scoreRangeSection?.Rows.ElementAtOrDefault(1);
        var totalScoreRow = scoreRangeSection?.Rows.ElementAtOrDefault(2);

        // Each array keeps the order of the column indices, so position 0 feeds St1, 1 feeds St2
        // and 2 feeds Te. ElementAtOrDefault turns a missing position into 0, or into null for
        // text.
        var passedCounts = ClassRecordTestResultAnalysisColumnIndices
            .Select(CountClassRecordStudentsWithValue)
            .ToArray();
        var hpsValueTexts = ClassRecordTestResultAnalysisColumnIndices
            .Select(GetClassRecordHpsValueText)
            .ToArray();
        var atOrAboveThresholdCounts = ClassRecordTestResultAnalysisColumnIndices
            .Select(index => CountClassRecordStudentsAtOrAbovePercent(index, 75))
            .ToArray();
        var below75Counts = ClassRecordTestResultAnalysisColumnIndices
            .Select(index => CountClassRecordStudentsBelowPercent(index, 75))
            .ToArray();

        // Row 0 of the first section gets the number of students with any entry in the column, not
        // the whole roster.
        totalStudentsRow.St1 = passedCounts.ElementAtOrDefault(0).ToString(CultureInfo.InvariantCulture);
        totalStudentsRow.St2 = passedCounts.ElementAtOrDefault(1).ToString(CultureInfo.InvariantCulture);
        totalStudentsRow.Te = passedCounts.ElementAtOrDefault(2).ToString(CultureInfo.InvariantCulture);

        // Row 1 of the first section gets the header value of the column, formatted with up to two
        // decimals.
        passedRow.St1 = hpsValueTexts.ElementAtOrDefault(0) ?? string.Empty;
        passedRow.St2 = hpsValueTexts.ElementAtOrDefault(1) ?? string.Empty;
        passedRow.Te = hpsValueTexts.ElementAtOrDefault(2) ?? string.Empty;

        // Each count in this section covers only students who have a score; blank cells fall into
        // neither the 75% group nor the below-75% group.
        if (studentsWithMeanRow is not null)
        {
            studentsWithMeanRow.St1 = atOrAboveThresholdCounts.ElementAtOrDefault(0).ToString(CultureInfo.InvariantCulture);
            studentsWithMeanRow.St2 = atOrAboveThresholdCounts.ElementAtOrDefault(1).ToString(CultureInfo.InvariantCulture);
            studentsWithMeanRow.Te = atOrAboveThresholdCounts.ElementAtOrDefault(2).ToString(CultureInfo.InvariantCulture);
        }

        // Percentages use the per-column count of students with a score as the denominator. For
        // example, 6 at or above 75% out of 8 scored gives "75".
        if (studentsWithHighestRow is not null)
        {
            studentsWithHighestRow.St1 = FormatTestResultPercentage(atOrAboveThresholdCounts.ElementAtOrDefault(0), passedCounts.ElementAtOrDefault(0));
            studentsWithHighestRow.St2 = FormatTestResultPercentage(atOrAboveThresholdCounts.ElementAtOrDefault(1), passedCounts.ElementAtOrDefault(1));
            studentsWithHighestRow.Te = FormatTestResultPercentage(atOrAboveThresholdCounts.ElementAtOrDefault(2), passedCounts.ElementAtOrDefault(2));
        }

        if (percentageOfHighestRow is not null)
        {
            percentageOfHighestRow.St1 = below75Counts.ElementAtOrDefault(0).ToString(CultureInfo.InvariantCulture);
            percentageOfHighestRow.St2 = below75Counts.ElementAtOrDefault(1).ToString(CultureInfo.InvariantCulture);
            percentageOfHighestRow.Te = below75Counts.ElementAtOrDefault(2).ToString(CultureInfo.InvariantCulture);
        }

        if (rowsBelow75HighestRow is not null)
        {
            rowsBelow75HighestRow.St1 = FormatTestResultPercentage(below75Counts.ElementAtOrDefault(0), passedCounts.ElementAtOrDefault(0));
            rowsBelow75HighestRow.St2 = FormatTestResultPercentage(below75Counts.ElementAtOrDefault(1), passedCounts.ElementAtOrDefault(1));
            rowsBelow75HighestRow.Te = FormatTestResultPercentage(below75Counts.ElementAtOrDefault(2), passedCounts.ElementAtOrDefault(2));
        }

        // The helpers in this and the following rows take the absolute column index itself rather
        // than a precomputed array.
        if (meanRow is not null)
        {
            meanRow.St1 = GetClassRecordMeanScoreText(ClassRecordTestResultAnalysisColumnIndices.ElementAtOrDefault(0));
            meanRow.St2 = GetClassRecordMeanScoreText(ClassRecordTestResultAnalysisColumnIndices.ElementAtOrDefault(1));
            meanRow.Te = GetClassRecordMeanScoreText(ClassRecordTestResultAnalysisColumnIndices.ElementAtOrDefault(2));
        }

        if (medianRow is not null)
        {
            medianRow.St1 = GetClassRecordMedianScoreText(ClassRecordTestResultAnalysisColumnIndices.ElementAtOrDefault(0));
            medianRow.St2 = GetClassRecordMedianScoreText(ClassRecordTestResultAnalysisColumnIndices.ElementAtOrDefault(1));
            medianRow.Te = GetClassRecordMedianScoreText(ClassRecordTestResultAnalysisColumnIndices.ElementAtOrDefault(2));
        }

        if (standardDeviationRow is not null)
        {
            standardDeviationRow.St1 = GetClassRecordStandardDeviationScoreText(ClassRecordTestResultAnalysisColumnIndices.ElementAtOrDefault(0));
            standardDeviationRow.St2 = GetClassRecordStandardDeviationScoreText(ClassRecordTestResultAnalysisColumnIndices.ElementAtOrDefault(1));
            standardDeviationRow.Te = GetClassRecordStandardDeviationScoreText(ClassRecordTestResultAnalysisColumnIndices.ElementAtOrDefault(2));
        }

        if (mpsRow is not null)
        {
            mpsRow.St1 = GetClassRecordMpsText(ClassRecordTestResultAnalysisColumnIndices.ElementAtOrDefault(0));
            mpsRow.St2 = GetClassRecordMpsText(ClassRecordTestResultAnalysisColumnIndices.ElementAtOrDefault(1));
            mpsRow.Te = GetClassRecordMpsText(ClassRecordTestResultAnalysisColumnIndices.ElementAtOrDefault(2));
        }

        if (highestScoreRow is not null)
        {
            highestScoreRow.St1 = GetClassRecordHighestScoreText(ClassRecordTestResultAnalysisColumnIndices.ElementAtOrDefault(0));
            highestScoreRow.St2 = GetClassRecordHighestScoreText(ClassRecordTestResultAnalysisColumnIndices.ElementAtOrDefault(1));
            highestScoreRow.Te = GetClassRecordHighestScoreText(ClassRecordTestResultAnalysisColumnIndices.ElementAtOrDefault(2));
        }

        if (lowestScoreRow is not null)
        {
            lowestScoreRow.St1 = GetClassRecordLowestScoreText(ClassRecordTestResultAnalysisColumnIndices.ElementAtOrDefault(0));
            lowestScoreRow.St2 = GetClassRecordLowestScoreText(ClassRecordTestResultAnalysisColumnIndices.ElementAtOrDefault(1));
            lowestScoreRow.Te = GetClassRecordLowestScoreText(ClassRecordTestResultAnalysisColumnIndices.ElementAtOrDefault(2));
        }

        if (totalScoreRow is not null)
        {
            totalScoreRow.St1 = GetClassRecordTotalScoreText(ClassRecordTestResultAnalysisColumnIndices.ElementAtOrDefault(0));
            totalScoreRow.St2 = GetClassRecordTotalScoreText(ClassRecordTestResultAnalysisColumnIndices.ElementAtOrDefault(1));
            totalScoreRow.Te = GetClassRecordTotalScoreText(ClassRecordTestResultAnalysisColumnIndices.ElementAtOrDefault(2));
        }
    }

    /// <summary>
    /// Counts students whose quarter value list reaches absoluteIndex and has a value there. A null
    /// student collection counts as zero.
    /// </summary>
    private int CountClassRecordStudentsWithValue(int absoluteIndex)
    {
        var quarterIndex = GetClassRecordQuarterIndex(SelectedClassRecordQuarterPrefix);
        return (CurrentClassRecordStudents ?? Enumerable.Empty<Student>())
            .Count(student =>
            {
                var values = GetClassRecordStudentValuesForQuarter(student, quarterIndex);
                return values.Count > absoluteIndex && values[absoluteIndex].HasValue;
            });
    }

    /// <summary>
    /// Returns the header value of the column as text, or an empty string when the header has no
    /// entry at that index.
    /// </summary>
    private string GetClassRecordHpsValueText(int absoluteIndex)
    {
        var hpsValues = GetClassRecordHeaderRowForQuarter(GetClassRecordQuarterIndex(SelectedClassRecordQuarterPrefix));
        var value = hpsValues.ElementAtOrDefault(absoluteIndex);
        // "0.##" prints at most two decimals and drops trailing zeros, so 7.50 shows as "7.5" and
        // 10 as "10".
        return value.HasValue ? value.Value.ToString("0.##", CultureInfo.InvariantCulture) : string.Empty;
    }

    /// <summary>
    /// Returns 0 when the header value is missing, zero or negative, which also keeps the division
    /// below from using a zero divisor.
    /// </summary>
    private int CountClassRecordStudentsAtOrAbovePercent(int absoluteIndex, double thresholdPercent)
    {
        var hps = GetClassRecordHpsValue(absoluteIndex);
        if (!hps.HasValue || hps.Value <= 0)
        {
            return 0;
        }

        var quarterIndex = GetClassRecordQuarterIndex(SelectedClassRecordQuarterPrefix);
        return (CurrentClassRecordStudents ?? Enumerable.Empty<Student>())
            .Count(student =>
            {
                var value = GetClassRecordStudentValuesForQuarter(student, quarterIndex).ElementAtOrDefault(absoluteIndex);
                // With a header value of 20, a score of 15 gives 75, which meets a threshold of
                // 75. A score of 14.9 gives 74.5, which does not.
                return value.HasValue && value.Value / hps.Value * 100 >= thresholdPercent;
            });
    }

    /// <summary>
    /// Mirrors the at-or-above count with a strict less-than, so together the two count every
    /// scored student exactly once when the header value is positive.
    /// </summary>
    private int CountClassRecordStudentsBelowPercent(int absoluteIndex, double thresholdPercent)
    {
        var hps = GetClassRecordHpsValue(absoluteIndex);
        if (!hps.HasValue || hps.Value <= 0)
        {
            return 0;
        }

        var quarterIndex = GetClassRecordQuarterIndex(SelectedClassRecordQuarterPrefix);
        return (CurrentClassRecordStudents ?? Enumerable.Empty<Student>())
            .Count(student =>
            {
                var value = GetClassRecordStudentValuesForQuarter(student, quarterIndex).ElementAtOrDefault(absoluteIndex);
                return value.HasValue && value.Value / hps.Value * 100 < thresholdPercent;
            });
    }

    /// <summary>
    /// Raw header value for the column in the selected quarter, or null when the header row is
    /// shorter than absoluteIndex.
    /// </summary>
    private double? GetClassRecordHpsValue(int absoluteIndex)
    {
        var hpsValues = GetClassRecordHeaderRowForQuarter(GetClassRecordQuarterIndex(SelectedClassRecordQuarterPrefix));
        return hpsValues.ElementAtOrDefault(absoluteIndex);
    }

    private string GetClassRecordHighestScoreText(int absoluteIndex)
    {
        var scores = GetClassRecordScoresForColumn(absoluteIndex);
        // DefaultIfEmpty adds a single null when there are no scores. The nullable Max then yields
        // null, which becomes an empty string instead of an exception.
        var maxScore = scores.DefaultIfEmpty().Max();
        return maxScore.HasValue ? maxScore.Value.ToString("0.##", CultureInfo.InvariantCulture) : string.Empty;
    }

    private string GetClassRecordLowestScoreText(int absoluteIndex)
    {
        var scores = GetClassRecordScoresForColumn(absoluteIndex);
        var minScore = scores.DefaultIfEmpty().Min();
        return minScore.HasValue ? minScore.Value.ToString("0.##", CultureInfo.InvariantCulture) : string.Empty;
    }

    /// <summary>
    /// The sum covers only students with a value in the column, because
    /// GetClassRecordScoresForColumn already drops blanks. No scores gives an empty string rather
    /// than "0".
    /// </summary>
    private string GetClassRecordTotalScoreText(int absoluteIndex)
    {
        var scores = GetClassRecordScoresForColumn(absoluteIndex)
            .Select(score => score ?? 0)
            .ToArray();
        return scores.Length > 0 ? scores.Sum().ToString("0.##", CultureInfo.InvariantCulture) : string.Empty;
    }

    /// <summary>
    /// Arithmetic mean over filled cells only. For scores 8 and 10 the result is "9".
    /// </summary>
    private string GetClassRecordMeanScoreText(int absoluteIndex)
    {
        var scores = GetClassRecordScoresForColumn(absoluteIndex)
            .Select(score => score ?? 0)
            .ToArray();
        return scores.Length > 0 ? scores.Average().ToString("0.##", CultureInfo.InvariantCulture) : string.Empty;
    }

    /// <summary>
    /// Sorts the scores and takes the middle one. With an even count it averages the two central
    /// values: 5, 7, 8, 10 gives (7 + 8) / 2 = 7.5.
    /// </summary>
    private string GetClassRecordMedianScoreText(int absoluteIndex)
    {
        var scores = GetClassRecordScoresForColumn(absoluteIndex)
            .Select(score => score ?? 0)
            .OrderBy(score => score)
            .ToArray();
        if (scores.Length == 0)
        {
            return string.Empty;
        }

        var middleIndex = scores.Length / 2;
        var median = scores.Length % 2 == 1
            ? scores[middleIndex]
            : (scores[middleIndex - 1] + scores[middleIndex]) / 2d;
        return median.ToString("0.##", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Sample standard deviation, which divides by n − 1. Fewer than two scores returns an empty
    /// string, since the divisor would be zero.
    /// </summary>
    private string GetClassRecordStandardDeviationScoreText(int absoluteIndex)
    {
        var scores = GetClassRecordScoresForColumn(absoluteIndex)
            .Select(score => score ?? 0)
            .ToArray();
        if (scores.Length < 2)
        {
            return string.Empty;
        }

        var mean = scores.Average();
        // For scores 8 and 10 the mean is 9. The squared differences sum to 2, divided by 1 that
        // gives a variance of 2, and the result is "1.41".
        var variance = scores.Sum(score =>
        {
            var diff = score - mean;
            return diff * diff;
        }) / (scores.Length - 1);
        return Math.Sqrt(variance).ToString("0.##", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Mean percentage of the header value, which is empty when the header value is missing or not
    /// positive, or when no student has a score.
    /// </summary>
    private string GetClassRecordMpsText(int absoluteIndex)
    {
        var hps = GetClassRecordHpsValue(absoluteIndex);
        if (!hps.HasValue || hps.Value <= 0)
        {
            return string.Empty;
        }

        var scores = GetClassRecordScoresForColumn(absoluteIndex)
            .Select(score => score ?? 0)
            .ToArray();
        if (scores.Length == 0)
        {
            return string.Empty;
        }

        // Sum divided by count times header value. Scores 8 and 10 with a header value of 10 give
        // 18 / 20 × 100 = "90".
        var mps = scores.Sum() / (scores.Length * hps.Value) * 100;
        return mps.ToString("0.##", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Yields, lazily, each student's value at absoluteIndex for the selected quarter, skipping
    /// students with no value or too short a list. Each caller enumerates it once.
    /// </summary>
    private IEnumerable<double?> GetClassRecordScoresForColumn(int absoluteIndex)
    {
        var quarterIndex = GetClassRecordQuarterIndex(SelectedClassRecordQuarterPrefix);
        return (CurrentClassRecordStudents ?? Enumerable.Empty<Student>())
            .Select(student => GetClassRecordStudentValuesForQuarter(student, quarterIndex).ElementAtOrDefault(absoluteIndex))
            .Where(score => score.HasValue);
    }

    /// <summary>
    /// A non-positive denominator returns "0" rather than dividing. Otherwise 1 of 3 gives "33.33".
    /// </summary>
    private static string FormatTestResultPercentage(int numerator, int denominator)
    {
        if (denominator <= 0)
        {
            return "0";
        }

        return ((double)numerator / denominator * 100).ToString("0.##", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Builds a new collection on each call, so callers can edit it without affecting later
    /// defaults. The five entries cover 0 through 100 in adjacent integer spans, each with a label
    /// and a color name.
    /// </summary>
    private static ObservableCollection<ClassRecordDescriptorRule> CreateDefaultClassRecordDescriptorRules()
    {
        return new ObservableCollection<ClassRecordDescriptorRule>
        {
            new("0", "64", "Emerging", "Red"),
            new("65", "74", "Developing", "Gold"),
            new("75", "79", "Connecting", "Purple"),
            new("80", "89", "Benchmarking", "Blue"),
            new("90", "100", "Advancing", "Green")
        };
    }

    /// <summary>
    /// Builds a new collection on each call. Across its 41 entries the first two strings run in
    /// adjacent spans from 0.00 to 100.00 with no gap at two-decimal precision, and the third
    /// string rises by one from 60 to 100.
    /// </summary>
    private static ObservableCollection<ClassRecordTransmutationRule> CreateDefaultClassRecordTransmutationRules()
    {
        return new ObservableCollection<ClassRecordTransmutationRule>
        {
            new("0.00", "4.67", "60"),
            new("4.68", "9.34", "61"),
            new("9.35", "14.00", "62"),
            new("14.01", "18.67", "63"),
            new("18.68", "23.34", "64"),
            new("23.35", "28.00", "65"),
            new("28.01", "32.67", "66"),
            new("32.68", "37.33", "67"),
            new("37.34", "42.00", "68"),
            new("42.01", "46.66", "69"),
            new("46.67", "51.33", "70"),
            new("51.34", "56.00", "71"),
            new("56.01", "60.66", "72"),
            new("60.67", "65.33", "73"),
            new("65.34", "69.99", "74"),
            new("70.00", "71.17", "75"),
            new("71.18", "72.35", "76"),
            new("72.36", "73.53", "77"),
            new("73.54", "74.71", "78"),
            new("74.72", "75.89", "79"),
            new("75.90", "77.07", "80"),
            new("77.08", "78.25", "81"),
            new("78.26", "79.43", "82"),
            new("79.44", "80.61", "83"),
            new("80.62", "81.79", "84"),
            new("81.80", "82.97", "85"),
            new("82.98", "84.15", "86"),
            new("84.16", "85.33", "87"),
            new("85.34", "86.51", "88"),
            new("86.52", "87.69", "89"),
            new("87.70", "88.87", "90"),
            new("88.88", "90.05", "91"),
            new("90.06", "91.23", "92"),
            new("91.24", "92.41", "93"),
            new("92.42", "93.59", "94"),
            new("93.60", "94.77", "95"),
            new("94.78", "95.95", "96"),
            new("95.96", "97.13", "97"),
            new("97.14", "98.31", "98"),
            new("98.32", "99.49", "99"),
            new("99.50", "100.00", "100")
        };
    }
}
