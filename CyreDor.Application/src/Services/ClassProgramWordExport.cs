/*
 * Defines two immutable records that carry the data for a Word export of a weekly class program.
 * ProgramWordExportRow holds one time slot: Monday–Friday cell texts, a row kind, merged text and
 * a day-merge start and span. ProgramWordExportContext holds the header and signature details and
 * two logo paths. Each record has an explicit positional-style constructor that copies its
 * arguments into init-only properties, and a matching Deconstruct.
 */
using System.IO.Packaging;
using ClosedXML.Excel;
using Color = DocumentFormat.OpenXml.Wordprocessing.Color;
using SectionProperties = DocumentFormat.OpenXml.Wordprocessing.SectionProperties;
using Table = DocumentFormat.OpenXml.Wordprocessing.Table;
using TableCell = DocumentFormat.OpenXml.Wordprocessing.TableCell;
using TableCellMargin = DocumentFormat.OpenXml.Wordprocessing.TableCellMargin;
using TableCellProperties = DocumentFormat.OpenXml.Wordprocessing.TableCellProperties;
using TableGrid = DocumentFormat.OpenXml.Wordprocessing.TableGrid;
using TableLayoutValues = DocumentFormat.OpenXml.Wordprocessing.TableLayoutValues;
using TableProperties = DocumentFormat.OpenXml.Wordprocessing.TableProperties;
using OxA = DocumentFormat.OpenXml.Drawing;
using OxDw = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using OxPic = DocumentFormat.OpenXml.Drawing.Pictures;
using OxW = DocumentFormat.OpenXml.Wordprocessing;

namespace CyreDor.Application.Services;

/// <summary>
/// Because the record declares its own constructor and no parameterless one, creating a row always
/// needs at least a TimeRange argument. An object initializer or a `with` expression can still
/// adjust properties after that.
/// </summary>
public sealed record ProgramWordExportRow
{
    /// <summary>
    /// The constructor assigns every property, so these initializers never decide a final value;
    /// the defaults that take effect are the constructor's parameter defaults.
    /// </summary>
    public string TimeRange { get; init; } = string.Empty;
    public string Monday { get; init; } = string.Empty;
    public string Tuesday { get; init; } = string.Empty;
    public string Wednesday { get; init; } = string.Empty;
    public string Thursday { get; init; } = string.Empty;
    public string Friday { get; init; } = string.Empty;
    public ProgramWordExportRowKind Kind { get; init; }
    public string MergedText { get; init; } = string.Empty;
    /// <summary>
    /// With no merge arguments, a row gets DayMergeStart -1 and DayMergeSpan 0, both from the
    /// constructor defaults.
    /// </summary>
    public int DayMergeStart { get; init; } = -1;
    public int DayMergeSpan { get; init; }

    /// <summary>
    /// Only TimeRange is required. For example, `new ProgramWordExportRow("7:30-8:30", Monday:
    /// "Math")` leaves the other four days empty, Kind as Normal, and the merge values at -1 and 0.
    /// </summary>
    public ProgramWordExportRow(
        string TimeRange,
        string Monday = "",
        string Tuesday = "",
        string Wednesday = "",
        string Thursday = "",
        string Friday = "",
        ProgramWordExportRowKind Kind = ProgramWordExportRowKind.Normal,
        string MergedText = "",
        int DayMergeStart = -1,
        int DayMergeSpan = 0)
    {
        // The parameters share the properties' names, so `this.` is needed here; without it, each
        // line would assign the parameter to itself and leave the property unset.
        this.TimeRange = TimeRange;
        this.Monday = Monday;
        this.Tuesday = Tuesday;
        this.Wednesday = Wednesday;
        this.Thursday = Thursday;
        this.Friday = Friday;
        this.Kind = Kind;
        this.MergedText = MergedText;
        this.DayMergeStart = DayMergeStart;
        this.DayMergeSpan = DayMergeSpan;
    }

    /// <summary>
    /// Supports `var (time, mon, tue, wed, thu, fri, kind, merged, start, span) = row;`, with the
    /// ten outputs in the same order as the constructor parameters.
    /// </summary>
    public void Deconstruct(
        out string TimeRange,
        out string Monday,
        out string Tuesday,
        out string Wednesday,
        out string Thursday,
        out string Friday,
        out ProgramWordExportRowKind Kind,
        out string MergedText,
        out int DayMergeStart,
        out int DayMergeSpan)
    {
        TimeRange = this.TimeRange;
        Monday = this.Monday;
        Tuesday = this.Tuesday;
        Wednesday = this.Wednesday;
        Thursday = this.Thursday;
        Friday = this.Friday;
        Kind = this.Kind;
        MergedText = this.MergedText;
        DayMergeStart = this.DayMergeStart;
        DayMergeSpan = this.DayMergeSpan;
    }
}

/// <summary>
/// Only the first six values are required; the division, school and city names and both logo paths
/// default to empty strings.
/// </summary>
public sealed record ProgramWordExportContext
{
    public string Title { get; init; } = string.Empty;
    public string GradeSection { get; init; } = string.Empty;
    public string SchoolYear { get; init; } = string.Empty;
    public string AdviserName { get; init; } = string.Empty;
    public string DepartmentHeadName { get; init; } = string.Empty;
    public string PrincipalName { get; init; } = string.Empty;
    public string DivisionName { get; init; } = string.Empty;
    public string SchoolName { get; init; } = string.Empty;
    public string CityName { get; init; } = string.Empty;
    public string DivisionLogoPath { get; init; } = string.Empty;
    public string SchoolLogoPath { get; init; } = string.Empty;

    public ProgramWordExportContext(
        string Title,
        string GradeSection,
        string SchoolYear,
        string AdviserName,
        string DepartmentHeadName,
        string PrincipalName,
        string DivisionName = "",
        string SchoolName = "",
        string CityName = "",
        string DivisionLogoPath = "",
        string SchoolLogoPath = "")
    {
        // As in the row record, `this.` separates each property from the same-named parameter.
        this.Title = Title;
        this.GradeSection = GradeSection;
        this.SchoolYear = SchoolYear;
        this.AdviserName = AdviserName;
        this.DepartmentHeadName = DepartmentHeadName;
        this.PrincipalName = PrincipalName;
        this.DivisionName = DivisionName;
        this.SchoolName = SchoolName;
        this.CityName = CityName;
        this.DivisionLogoPath = DivisionLogoPath;
        this.SchoolLogoPath = SchoolLogoPath;
    }

    /// <summary>
    /// Yields all eleven values in constructor order, so a deconstructed context can be passed
    /// straight back into the constructor.
    /// </summary>
    public void Deconstruct(
        out string Title,
        out string GradeSection,
        out string SchoolYear,
        out string AdviserName,
        out string DepartmentHeadName,
        out string PrincipalName,
        out string DivisionName,
        out string SchoolName,
        out string CityName,
        out string DivisionLogoPath,
        out string SchoolLogoPath)
    {
        Title = this.Title;
        GradeSection = this.GradeSection;
        SchoolYear = this.SchoolYear;
        AdviserName = this.AdviserName;
        DepartmentHeadName = this.DepartmentHeadName;
        PrincipalName = this.PrincipalName;
        DivisionName = this.DivisionName;
        SchoolName = this.SchoolName;
        CityName = this.CityName;
        DivisionLogoPath = this.DivisionLogoPath;
        SchoolLogoPath = this.SchoolLogoPath;
    }
}
