/*
 * Holds one row of a quarter grade grid as bindable state. The CommunityToolkit source generator
 * turns each private field marked ObservableProperty into a public property with a PascalCase name
 * (number becomes Number, s1Highlighted becomes S1Highlighted), which raises PropertyChanged when
 * set to a different value. The row carries twenty nullable score cells, each with its own
 * highlight flag, four quarter finals and an overall final, text remarks, and per-column status
 * flags. No member here computes or validates anything, so every value, finals included, must be
 * set by the code that fills the row.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CyreDor.Core.Models;

namespace CyreDor.Application.ViewModels;

public partial class QuarterStudentRow : ObservableObject
{
    /// <summary>
    /// Text fields start as empty strings rather than null, so a new row never exposes null text to
    /// a binding.
    /// </summary>
    [ObservableProperty]
    private string number = string.Empty;
    [ObservableProperty]
    private string name = string.Empty;
    /// <summary>
    /// When true this row is a non-student header/section row rather than a student.
    /// </summary>
    [ObservableProperty] private bool isSectionHeader;

    /// <summary>
    /// True when blank highlight flags should be suppressed for this row.
    /// </summary>
    [ObservableProperty] private bool suppressBlankHighlights;
    /// <summary>
    /// Defaults to 0, and this class puts no range on it and never reads it.
    /// </summary>
    [ObservableProperty] private int statusStartQuarterIndex;
    [ObservableProperty] private bool isSelected;

    /// <summary>
    /// The domain <see cref="Student"/> this row was built from.
    /// Null for placeholder/header rows.
    /// </summary>
    [ObservableProperty] private Student? sourceStudent;
    /// <summary>
    /// Null keeps a cell blank, which stays distinct from a score of 0.
    /// </summary>
    [ObservableProperty] private double? s1;
    [ObservableProperty] private double? s2;
    [ObservableProperty] private double? s3;
    [ObservableProperty] private double? s4;
    [ObservableProperty] private double? s5;
    [ObservableProperty] private double? s6;
    [ObservableProperty] private double? s7;
    [ObservableProperty] private double? s8;
    [ObservableProperty] private double? s9;
    [ObservableProperty] private double? s10;
    [ObservableProperty] private double? s11;
    [ObservableProperty] private double? s12;
    [ObservableProperty] private double? s13;
    [ObservableProperty] private double? s14;
    [ObservableProperty] private double? s15;
    [ObservableProperty] private double? s16;
    [ObservableProperty] private double? s17;
    [ObservableProperty] private double? s18;
    [ObservableProperty] private double? s19;
    [ObservableProperty] private double? s20;

    /// <summary>
    /// Each flag is independent of its matching score, so setting S1 does not change S1Highlighted
    /// and callers must keep the pair in step.
    /// </summary>
    [ObservableProperty] private bool s1Highlighted;
    [ObservableProperty] private bool s2Highlighted;
    [ObservableProperty] private bool s3Highlighted;
    [ObservableProperty] private bool s4Highlighted;
    [ObservableProperty] private bool s5Highlighted;
    [ObservableProperty] private bool s6Highlighted;
    [ObservableProperty] private bool s7Highlighted;
    [ObservableProperty] private bool s8Highlighted;
    [ObservableProperty] private bool s9Highlighted;
    [ObservableProperty] private bool s10Highlighted;
    [ObservableProperty] private bool s11Highlighted;
    [ObservableProperty] private bool s12Highlighted;
    [ObservableProperty] private bool s13Highlighted;
    [ObservableProperty] private bool s14Highlighted;
    [ObservableProperty] private bool s15Highlighted;
    [ObservableProperty] private bool s16Highlighted;
    [ObservableProperty] private bool s17Highlighted;
    [ObservableProperty] private bool s18Highlighted;
    [ObservableProperty] private bool s19Highlighted;
    [ObservableProperty] private bool s20Highlighted;

    /// <summary>
    /// Per-column final grade for Q1–Q4.
    /// </summary>
    [ObservableProperty] private double? quarter1Final;
    [ObservableProperty] private double? quarter2Final;
    [ObservableProperty] private double? quarter3Final;
    [ObservableProperty] private double? quarter4Final;
    /// <summary>
    /// Final is not derived from the four quarter finals, so changing any of them leaves Final
    /// unchanged.
    /// </summary>
    [ObservableProperty] private double? final;
    [ObservableProperty] private string remarks = string.Empty;
    [ObservableProperty] private string comment = string.Empty;

    /// <summary>
    /// Per-column status remark applicability.
    /// </summary>
    [ObservableProperty] private bool statusAppliesToQuarter1;
    [ObservableProperty] private bool statusAppliesToQuarter2;
    [ObservableProperty] private bool statusAppliesToQuarter3;
    [ObservableProperty] private bool statusAppliesToQuarter4;
    /// <summary>
    /// Pairs by name with Final, just as the four flags above pair with the quarter finals.
    /// </summary>
    [ObservableProperty] private bool statusAppliesToFinalSummary;
}
