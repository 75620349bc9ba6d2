/*
 * Fills the test result analysis grid with per-column statistics drawn from the class record
 * students of the selected quarter, and builds the default descriptor and transmutation rule sets.
 * RefreshTestResultAnalysisTopRows reads up to four sections by position, computes one value per
 * entry of ClassRecordTestResultAnalysisColumnIndices and writes them into St1, St2 and Te. Every
 * score helper resolves the quarter from SelectedClassRecordQuarterPrefix and reads
 * CurrentClassRecordStudents at call time, so results follow whatever quarter and student list are
 * current. Students without a value in a column are left out of that column's statistics, and the
 * quarter's header-row value is the base for every percentage.
 */
using System.IO.Compression;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DrawingXDocument = System.Xml.Linq.XDocument;
using DrawingXElement = System.Xml.Linq.XElement;
using DrawingXName = System.Xml.Linq.XName;
using DrawingXNamespace = System.Xml.Linq.XNamespace;
using DrawingXText = System.Xml.Linq.XText;
using DocumentFormat.OpenXml.Validation;
using Microsoft.Win32;
using CyreDor.Application.Collections;
using CyreDor.Application.Views;
using CyreDor.Application.Services;
using CyreDor.Core.Models;
using UiColor = System.Windows.Media.Color;
using ZipArchive = System.IO.Compression.ZipArchive;
using ZipArchiveEntry = System.IO.Compression.ZipArchiveEntry;
using ZipArchiveMode = System.IO.Compression.ZipArchiveMode;
using ZipFile = System.IO.Compression.ZipFile;

namespace CyreDor.Application.ViewModels;

public partial class MainViewModel
{
    private void RefreshTestResultAnalysisTopRows()
    {
        var writtenWorksSection = TestResultAnalysisSections.FirstOrDefault();
        // Only the first section and its first two rows are required; without them nothing is
        // written. Later sections and rows are optional because they are read with
        // null-conditional access and checked before writing.
        if (writtenWorksSection == null || writtenWorksSection.Rows.Count < 2)
        {
            return;
        }

        // Rows are matched by position, not by label, so reordering rows in a section changes
        // which statistic lands in which row.
        var totalRow = writtenWorksSection.Rows[0];
        var meanRow = writtenWorksSection.Rows[1];
        var performanceSection = TestResultAnalysisSections.ElementAtOrDefault(1);
        var totalMeetingRow = performanceSection?.Rows.ElementAtOrDefault(0);
        var phpRow = performanceSection?.Rows.ElementAtOrDefault(1);
        var totalNotMeetingRow = performanceSection?.Rows.ElementAtOrDefault(2);
        var hpnmRow = performanceSection?.Rows.ElementAtOrDefault(3);
        var statisticsSection = TestResultAnalysisSections.ElementAtOrDefault(2);
        var meanScoreRow = statisticsSection?.Rows.ElementAtOrDefault(0);
        var medianScoreRow = statisticsSection?.Rows.ElementAtOrDefault(1);
        var standardDeviationScoreRow = statisticsSection?.Rows.ElementAtOrDefault(2);
        var mpsRow = statisticsSection?.Rows.ElementAtOrDefault(3);
        var extremesSection = TestResultAnalysisSections.ElementAtOrDefault(3);
        var highestRow = extremesSection?.Rows.ElementAtOrDefault(0);
        var lowestRow = extremesSection?.Rows.ElementAtOrDefault(1);
        var totalScoreRow = extremesSection?.Rows.ElementAtOrDefault(2);
        // The arrays are read with ElementAtOrDefault below, so if fewer than three column indices
        // exist, missing counts show as "0" and missing header text as an empty string.
        var totalValues = ClassRecordTestResultAnalysisColumnIndices
            .Select(CountClassRecordStudentsWithValue)
            .ToArray();
        var hpcValues = ClassRecordTestResultAnalysisColumnIndices
            .Select(GetClassRecordHpsValueText)
            .ToArray();
        var phpValues = ClassRecordTestResultAnalysisColumnIndices
            .Select(index => CountClassRecordStudentsAtOrAbovePercent(index, 75d))
            .ToArray();
        var hpnmValues = ClassRecordTestResultAnalysisColumnIndices
            .Select(index => CountClassRecordStudentsBelowPercent(index, 75d))
            .ToArray();
        // Three -1 entries pad the list so indices 0 to 2 always exist. A -1 index finds no header
        // value and no scores, so those cells end up empty rather than throwing.
        var scoreColumnIndices = ClassRecordTestResultAnalysisColumnIndices
            .Concat(Enumerable.Repeat(-1, 3))
            .ToArray();

        // St1, St2 and Te take the first, second and third column index in that order; the same
        // order is used for every row below.
        totalRow.St1 = totalValues.ElementAtOrDefault(0).ToString(CultureInfo.InvariantCulture);
        totalRow.St2 = totalValues.ElementAtOrDefault(1).ToString(CultureInfo.InvariantCulture);
        totalRow.Te = totalValues.ElementAtOrDefault(2).ToString(CultureInfo.InvariantCulture);

        // This row receives the header-row value of each column as text, not a computed average.
        meanRow.St1 = hpcValues.ElementAtOrDefault(0) ?? string.Empty;
        meanRow.St2 = hpcValues.ElementAtOrDefault(1) ?? string.Empty;
        meanRow.Te = hpcValues.ElementAtOrDefault(2) ?? string.Empty;

        if (totalMeetingRow != null)
        {
            totalMeetingRow.St1 = phpValues.ElementAtOrDefault(0).ToString(CultureInfo.InvariantCulture);
            totalMeetingRow.St2 = phpValues.ElementAtOrDefault(1).ToString(CultureInfo.InvariantCulture);
            totalMeetingRow.Te = phpValues.ElementAtOrDefault(2).ToString(CultureInfo.InvariantCulture);
        }

        if (phpRow != null)
        {
            // The percentage base is the count of students with a value in that column, not the
            // whole class; for example 3 meeting out of 4 scored gives "75".
            phpRow.St1 = FormatTestResultPercentage(phpValues.ElementAtOrDefault(0), totalValues.ElementAtOrDefault(0));
            phpRow.St2 = FormatTestResultPercentage(phpValues.ElementAtOrDefault(1), totalValues.ElementAtOrDefault(1));
            phpRow.Te = FormatTestResultPercentage(phpValues.ElementAtOrDefault(2), totalValues.ElementAtOrDefault(2));
        }

        if (totalNotMeetingRow != null)
        {
            totalNotMeetingRow.St1 = hpnmValues.ElementAtOrDefault(0).ToString(CultureInfo.InvariantCulture);
            totalNotMeetingRow.St2 = hpnmValues.ElementAtOrDefault(1).ToString(CultureInfo.InvariantCulture);
            totalNotMeetingRow.Te = hpnmValues.ElementAtOrDefault(2).ToString(CultureInfo.InvariantCulture);
        }

        if (hpnmRow != null)
        {
            // Students meeting and not meeting together equal the scored count only when the
            // header value is positive; otherwise both counts are 0.
            hpnmRow.St1 = FormatTestResultPercentage(hpnmValues.ElementAtOrDefault(0), totalValues.ElementAtOrDefault(0));
            hpnmRow.St2 = FormatTestResultPercentage(hpnmValues.ElementAtOrDefault(1), totalValues.ElementAtOrDefault(1));
            hpnmRow.Te = FormatTestResultPercentage(hpnmValues.ElementAtOrDefault(2), totalValues.ElementAtOrDefault(2));
        }

        if (meanScoreRow != null)
        {
            meanScoreRow.St1 = GetClassRecordMeanScoreText(scoreColumnIndices[0]);
            meanScoreRow.St2 = GetClassRecordMeanScoreText(scoreColumnIndices[1]);
            meanScoreRow.Te = GetClassRecordMeanScoreText(scoreColumnIndices[2]);
        }

        if (medianScoreRow != null)
        {
            medianScoreRow.St1 = GetClassRecordMedianScoreText(scoreColumnIndices[0]);
            medianScoreRow.St2 = GetClassRecordMedianScoreText(scoreColumnIndices[1]);
            medianScoreRow.Te = GetClassRecordMedianScoreText(scoreColumnIndices[2]);
        }

        if (standardDeviationScoreRow != null)
        {
            standardDeviationScoreRow.St1 = GetClassRecordStandardDeviationScoreText(scoreColumnIndices[0]);
            standardDeviationScoreRow.St2 = GetClassRecordStandardDeviationScoreText(scoreColumnIndices[1]);
            standardDeviationScoreRow.Te = GetClassRecordStandardDeviationScoreText(scoreColumnIndices[2]);
        }

        if (mpsRow != null)
        {
            mpsRow.St1 = GetClassRecordMpsText(scoreColumnIndices[0]);
            mpsRow.St2 = GetClassRecordMpsText(scoreColumnIndices[1]);
            mpsRow.Te = GetClassRecordMpsText(scoreColumnIndices[2]);
        }

        if (highestRow != null)
        {
            highestRow.St1 = GetClassRecordHighestScoreText(scoreColumnIndices[0]);
            highestRow.St2 = GetClassRecordHighestScoreText(scoreColumnIndices[1]);
            highestRow.Te = GetClassRecordHighestScoreText(scoreColumnIndices[2]);
        }

        if (lowestRow != null)
        {
            lowestRow.St1 = GetClassRecordLowestScoreText(scoreColumnIndices[0]);
            lowestRow.St2 = GetClassRecordLowestScoreText(scoreColumnIndices[1]);
            lowestRow.Te = GetClassRecordLowestScoreText(scoreColumnIndices[2]);
        }

        if (totalScoreRow != null)
        {
            totalScoreRow.St1 = GetClassRecordTotalScoreText(scoreColumnIndices[0]);
            totalScoreRow.St2 = GetClassRecordTotalScoreText(scoreColumnIndices[1]);
            totalScoreRow.Te = GetClassRecordTotalScoreText(scoreColumnIndices[2]);
        }
    }

    /// <summary>
    /// Counts students whose score list for the quarter reaches this index and holds a non-null
    /// value there.
    /// </summary>
    private int CountClassRecordStudentsWithValue(int absoluteIndex)
    {
        var quarterIndex = GetClassRecordQuarterIndex(SelectedClassRecordQuarterPrefix);
        return (CurrentClassRecordStudents ?? Enumerable.Empty<Student>()).Count(student =>
        {
            var scores = GetClassRecordStudentValuesForQuarter(student, quarterIndex);
            // The length check keeps a short score list from throwing on the indexer.
            return scores.Count > absoluteIndex && scores[absoluteIndex] != null;
        });
    }

    private string GetClassRecordHpsValueText(int absoluteIndex)
    {
        // The header row of the quarter holds one value per column; an absent value yields an
        // empty string, and otherwise up to two decimals are shown.
        var hps = GetClassRecordHeaderRowForQuarter(GetClassRecordQuarterIndex(SelectedClassRecordQuarterPrefix)).ElementAtOrDefault(absoluteIndex);
        return !hps.HasValue
            ? string.Empty
            : hps.Value.ToString("0.##", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Compares each score as a percentage of the column's header value; for example 15 of 20 is
    /// 75, which counts at a threshold of 75.
    /// </summary>
    private int CountClassRecordStudentsAtOrAbovePercent(int absoluteIndex, double thresholdPercent)
    {
        var hps = GetClassRecordHpsValue(absoluteIndex);
        // A missing or non-positive header value would make the percentage meaningless or divide
        // by zero, so the count is 0.
        if (!hps.HasValue || hps.Value <= 0d)
        {
            return 0;
        }

        var quarterIndex = GetClassRecordQuarterIndex(SelectedClassRecordQuarterPrefix);
        return (CurrentClassRecordStudents ?? Enumerable.Empty<Student>()).Count(student =>
        {
            var scores = GetClassRecordStudentValuesForQuarter(student, quarterIndex);
            var score = scores.ElementAtOrDefault(absoluteIndex);
            // Students with no score are counted neither here nor in the below-threshold count.
            return score.HasValue && (score.Value / hps.Value * 100d) >= thresholdPercent;
        });
    }

    private int CountClassRecordStudentsBelowPercent(int absoluteIndex, double thresholdPercent)
    {
        var hps = GetClassRecordHpsValue(absoluteIndex);
        if (!hps.HasValue || hps.Value <= 0d)
        {
            return 0;
        }

        var quarterIndex = GetClassRecordQuarterIndex(SelectedClassRecordQuarterPrefix);
        return (CurrentClassRecordStudents ?? Enumerable.Empty<Student>()).Count(student =>
        {
            var scores = GetClassRecordStudentValuesForQuarter(student, quarterIndex);
            var score = scores.ElementAtOrDefault(absoluteIndex);
            // Strictly below the threshold, so this count and the at-or-above count never overlap
            // for the same student.
            return score.HasValue && (score.Value / hps.Value * 100d) < thresholdPercent;
        });
    }

    private double? GetClassRecordHpsValue(int absoluteIndex)
    {
        return GetClassRecordHeaderRowForQuarter(GetClassRecordQuarterIndex(SelectedClassRecordQuarterPrefix)).ElementAtOrDefault(absoluteIndex);
    }

    private string GetClassRecordHighestScoreText(int absoluteIndex)
    {
        // DefaultIfEmpty supplies a single null when no scores exist, and Max over nullable values
        // then returns null, which becomes an empty string.
        var highestScore = GetClassRecordScoresForColumn(absoluteIndex).DefaultIfEmpty().Max();
        return !highestScore.HasValue
            ? string.Empty
            : highestScore.Value.ToString("0.##", CultureInfo.InvariantCulture);
    }

    private string GetClassRecordLowestScoreText(int absoluteIndex)
    {
        var lowestScore = GetClassRecordScoresForColumn(absoluteIndex).DefaultIfEmpty().Min();
        return !lowestScore.HasValue
            ? string.Empty
            : lowestScore.Value.ToString("0.##", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Sums the scores of students who have one; an empty column gives an empty string rather than
    /// "0".
    /// </summary>
    private string GetClassRecordTotalScoreText(int absoluteIndex)
    {
        var scores = GetClassRecordScoresForColumn(absoluteIndex).Select(score => score ?? 0d).ToArray();
        return scores.Length == 0
            ? string.Empty
            : scores.Sum().ToString("0.##", CultureInfo.InvariantCulture);
    }

    private string GetClassRecordMeanScoreText(int absoluteIndex)
    {
        var scores = GetClassRecordScoresForColumn(absoluteIndex).Select(score => score ?? 0d).ToArray();
        return scores.Length == 0
            ? string.Empty
            : scores.Average().ToString("0.##", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Sorts the scores and takes the middle one, or averages the two middle ones for an even
    /// count; for example 5, 7, 9, 10 gives (7 + 9) / 2 = 8.
    /// </summary>
    private string GetClassRecordMedianScoreText(int absoluteIndex)
    {
        var scores = GetClassRecordScoresForColumn(absoluteIndex)
            .Select(score => score ?? 0d)
            .OrderBy(score => score)
            .ToArray();
        if (scores.Length == 0)
        {
            return string.Empty;
        }

        var midpoint = scores.Length / 2;
        var median = scores.Length % 2 == 1
            ? scores[midpoint]
            : (scores[midpoint - 1] + scores[midpoint]) / 2d;
        return median.ToString("0.##", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Sample standard deviation, dividing by n - 1, which is why at least two scores are needed;
    /// for example 8, 10, 12 has mean 10, squared deviations summing to 8, variance 8 / 2 = 4 and
    /// result "2".
    /// </summary>
    private string GetClassRecordStandardDeviationScoreText(int absoluteIndex)
    {
        var scores = GetClassRecordScoresForColumn(absoluteIndex).Select(score => score ?? 0d).ToArray();
        if (scores.Length < 2)
        {
            return string.Empty;
        }

        var mean = scores.Average();
        var variance = scores.Sum(score =>
        {
            var deviation = score - mean;
            return deviation * deviation;
        }) / (scores.Length - 1);
        return Math.Sqrt(variance).ToString("0.##", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Mean score as a percentage of the header value: sum / (count × header) × 100. For example
    /// scores 30 and 40 with a header of 50 give 70 / 100 × 100 = "70".
    /// </summary>
    private string GetClassRecordMpsText(int absoluteIndex)
    {
        var hps = GetClassRecordHpsValue(absoluteIndex);
        if (!hps.HasValue || hps.Value <= 0d)
        {
            return string.Empty;
        }

        var scores = GetClassRecordScoresForColumn(absoluteIndex).Select(score => score ?? 0d).ToArray();
        return scores.Length == 0
            ? string.Empty
            : (scores.Sum() / (scores.Length * hps.Value) * 100d).ToString("0.##", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Shared source for the score statistics: one value per student at this index for the current
    /// quarter, with nulls removed. The sequence is lazy, so each caller enumerates the current
    /// students again.
    /// </summary>
    private IEnumerable<double?> GetClassRecordScoresForColumn(int absoluteIndex)
    {
        var quarterIndex = GetClassRecordQuarterIndex(SelectedClassRecordQuarterPrefix);
        return (CurrentClassRecordStudents ?? Enumerable.Empty<Student>())
            .Select(student => GetClassRecordStudentValuesForQuarter(student, quarterIndex).ElementAtOrDefault(absoluteIndex))
            .Where(score => score != null);
    }

    /// <summary>
    /// A zero or negative denominator returns "0" instead of dividing; otherwise the ratio is shown
    /// as a percentage with up to two decimals, so 2 of 3 gives "66.67".
    /// </summary>
    private static string FormatTestResultPercentage(int numerator, int denominator)
    {
        return denominator <= 0
            ? "0"
            : ((double)numerator / denominator * 100d).ToString("0.##", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Each call returns a new collection, so callers can edit it without touching another copy.
    /// Bounds are kept as strings and the five bands run contiguously from 0 to 100, each with a
    /// label and a colour name.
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
    /// Maps ranges given as strings with two decimals to whole values from 60 to 100, one row per
    /// value, 41 in all. The ranges meet without gaps at two-decimal precision; for example 76.50
    /// falls in 75.90 to 77.07 and maps to 80. Below 70 each step spans about 4.67, and from 70
    /// upward about 1.18.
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
