/*
 * Holds fixed lookup tables for a class-record export and a record carrying school and teacher
 * profile text. The tables split the columns into three blocks and list source indices and target
 * columns, with panel brush keys and three score labels. Several tables are derived from one
 * another, so changing one block's width means updating the related arrays together.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using ClosedXML.Excel;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace CyreDor.Application.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// Three blocks are 13, 13 and 6 columns wide, 32 in all; the start offsets below are their
    /// running sums: 0, 0+13=13, 13+13=26.
    /// </summary>
    private static readonly int[] ClassRecordHpsComponentDisplayCounts = { 13, 13, 6 };
    /// <summary>
    /// Each block's input count is three less than its display width.
    /// </summary>
    private static readonly int[] ClassRecordHpsComponentInputCounts = { 10, 10, 3 };
    private static readonly int[] ClassRecordHpsComponentStartIndices = { 0, 13, 26 };
    /// <summary>
    /// Each index is the last column of its block (start plus width minus one): 0+13-1=12,
    /// 13+13-1=25, 26+6-1=31.
    /// </summary>
    private static readonly int[] ClassRecordWsColumnIndices = { 12, 25, 31 };
    private static readonly int[] ClassRecordTestResultAnalysisColumnIndices = { 26, 27, 28 };
    private static readonly int[] ClassRecordTemplateWrittenSourceIndices = Enumerable.Range(0, 10).ToArray();
    private static readonly int[] ClassRecordTemplateWrittenColumns = { 6, 7, 8, 9, 10 };
    /// <summary>
    /// Indices 13 to 22 are the first ten columns of the second block, matching its input count of
    /// 10.
    /// </summary>
    private static readonly int[] ClassRecordTemplatePerformanceSourceIndices = Enumerable.Range(13, 10).ToArray();
    private static readonly int[] ClassRecordTemplatePerformanceColumns = { 14, 15, 16 };
    /// <summary>
    /// These match the third block's three inputs, which start at 26.
    /// </summary>
    private static readonly int[] ClassRecordTemplateAssessmentSourceIndices = { 26, 27, 28 };
    private static readonly int[] ClassRecordTemplateAssessmentColumns = { 20, 21, 22 };

    private static readonly string[] ClassRecordPanelBrushKeys =
    {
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
    };

    private static readonly string[] ClassRecordQuarterlyAssessmentScoreLabels = { "ST1", "ST2", "TE" };
    /// <summary>
    /// These pair each block's last column with the one before it: 11 and 12, 24 and 25, 30 and 31.
    /// </summary>
    private static readonly int[] ClassRecordTwoDecimalExportColumnIndices = { 11, 12, 24, 25, 30, 31 };

    public sealed record ClassRecordExportProfileContext(
        string Region,
        string Division,
        string SchoolName,
        string SchoolId,
        string SchoolYear,
        string TeacherName)
    {
        /// <summary>
        /// The logo paths are optional init-only settings that default to empty rather than null.
        /// </summary>
        public string SchoolLogoPath { get; init; } = string.Empty;

        public string DivisionLogoPath { get; init; } = string.Empty;
    }
}
