/*
 * Plain settable data classes that ClassRankingStoreService serializes as JSON, one file per user:
 * a store holds student rows, and each row has identity and status text, four quarter score lists
 * whose entries may be null, a final value, and a map of flags keyed by string.
 */
using System.Collections.Generic;

namespace CyreDor.Application.Services;

public sealed class ClassRankingStudentStore
{
    public int StudentId { get; set; }
    public bool IsFemale { get; set; }
    public string StudentName { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string StatusQuarter { get; set; } = string.Empty;
    public string Remarks { get; set; } = string.Empty;
    public List<double?> Q1 { get; set; } = [];
    public List<double?> Q2 { get; set; } = [];
    public List<double?> Q3 { get; set; } = [];
    public List<double?> Q4 { get; set; } = [];
    public double Final { get; set; }
    public Dictionary<string, bool> HighlightedCells { get; set; } = [];
}

public sealed class ClassRankingStore
{
    public List<ClassRankingStudentStore> Students { get; set; } = [];
}
