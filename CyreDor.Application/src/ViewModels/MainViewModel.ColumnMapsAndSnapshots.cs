/*
 * Holds fixed column layout tables and immutable records shared by the class record views and
 * exports. Each row is split into three components, whose display widths, input widths and start
 * offsets sit in parallel arrays. The template and export tables name absolute indices in that
 * layout, so changing one width shifts the others.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Drawing.Charts;
using DocumentFormat.OpenXml.Spreadsheet;
using CyreDor.Core.Interfaces;
using CyreDor.Core.Models;

namespace CyreDor.Application.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Indexed by component; each shows more columns than it takes input, e.g. 13 shown against 10
    /// entered for the first.
    /// </summary>
    private static readonly int[] ClassRecordHpsComponentDisplayCounts = [13, 13, 6];
    private static readonly int[] ClassRecordHpsComponentInputCounts = [10, 10, 3];
    /// <summary>
    /// Each start is the running sum of earlier display counts: 0, 0+13=13, 13+13=26, for 32
    /// columns in all.
    /// </summary>
    private static readonly int[] ClassRecordHpsComponentStartIndices = [0, 13, 26];
    /// <summary>
    /// Last column of each component, start plus display count minus one: 0+13−1=12, 13+13−1=25,
    /// 26+6−1=31.
    /// </summary>
    private static readonly int[] ClassRecordWsColumnIndices = [12, 25, 31];
    private static readonly int[] ClassRecordTestResultAnalysisColumnIndices = [26, 27, 28];
    /// <summary>
    /// The first component's 10 input columns, 0 to 9, placed into five template columns.
    /// </summary>
    private static readonly int[] ClassRecordTemplateWrittenSourceIndices = Enumerable.Range(0, 10).ToArray();
    private static readonly int[] ClassRecordTemplateWrittenColumns = [6, 7, 8, 9, 10];
    /// <summary>
    /// The second component's inputs, 13 to 22, placed into three template columns.
    /// </summary>
    private static readonly int[] ClassRecordTemplatePerformanceSourceIndices = Enumerable.Range(13, 10).ToArray();
    private static readonly int[] ClassRecordTemplatePerformanceColumns = [14, 15, 16];
    /// <summary>
    /// The third component's three inputs map one-to-one onto columns 20 to 22.
    /// </summary>
    private static readonly int[] ClassRecordTemplateAssessmentSourceIndices = [26, 27, 28];
    private static readonly int[] ClassRecordTemplateAssessmentColumns = [20, 21, 22];
    private static readonly string[] ClassRecordPanelBrushKeys =
    [
        "ClassRecordPanelBrush1",
        "ClassRecordPanelBrush2",
        "ClassRecordPanelBrush3",
        "ClassRecordPanelBrush4",
        "ClassRecordPanelBrush5",
        "ClassRecordPanelBrush6",
        "ClassRecordPanelBrush7",
        "ClassRecordPanelBrush8",
        "ClassRecordPanelBrush9",
        "ClassRecordPanelBrush10"
    ];
    /// <summary>
    /// One label per third-component input, in the order of the assessment indices.
    /// </summary>
    private static readonly string[] ClassRecordQuarterlyAssessmentScoreLabels = ["ST1", "ST2", "TE"];
    /// <summary>
    /// The two columns ending each component, e.g. 11 and 12 for the first.
    /// </summary>
    private static readonly int[] ClassRecordTwoDecimalExportColumnIndices = [11, 12, 24, 25, 30, 31];

    /// <summary>
    /// The logo paths are empty, not null, unless set by an initializer.
    /// </summary>
    public sealed record ClassRecordExportProfileContext(
        string Region,
        string Division,
        string SchoolName,
        string SchoolId,
        string SchoolYear,
        string TeacherName)
    {
        public string SchoolLogoPath { get; init; } = string.Empty;

        public string DivisionLogoPath { get; init; } = string.Empty;
    }

    public sealed partial record ClassRecordStudentRosterSnapshot(
        int ClassIndex,
        IReadOnlyList<Student> Students,
        IReadOnlyList<double?> Q1HeaderExtra,
        IReadOnlyList<double?> Q2HeaderExtra,
        IReadOnlyList<double?> Q3HeaderExtra,
        IReadOnlyList<double?> Q4HeaderExtra,
        IReadOnlyList<double?> Q1GradedRow,
        IReadOnlyList<double?> Q2GradedRow,
        IReadOnlyList<double?> Q3GradedRow,
        IReadOnlyList<double?> Q4GradedRow,
        IReadOnlyList<double?> Q1MaleGroupRow,
        IReadOnlyList<double?> Q1FemaleGroupRow,
        IReadOnlyList<double?> Q2MaleGroupRow,
        IReadOnlyList<double?> Q2FemaleGroupRow,
        IReadOnlyList<double?> Q3MaleGroupRow,
        IReadOnlyList<double?> Q3FemaleGroupRow,
        IReadOnlyList<double?> Q4MaleGroupRow,
        IReadOnlyList<double?> Q4FemaleGroupRow,
        IReadOnlyList<ClassRecordItemAnalysisResult> ItemAnalyses);

    /// <summary>
    /// One custom HPS hover label, keyed by class tab, quarter prefix and absolute column index.
    /// </summary>
    public sealed record ClassRecordHpsLabelSnapshot(
        int ClassIndex,
        string QuarterPrefix,
        int AbsoluteIndex,
        string Label);
}
