/*
 * Holds table data for binding: each section fixes its first column header and pre-fills a set
 * number of blank rows, and each row notifies listeners when its label or any of its three text
 * cells changes.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CyreDor.Application.ViewModels;

public sealed class TestResultAnalysisSection
{
    public TestResultAnalysisSection(string firstColumnHeader, int rowCount)
    {
        FirstColumnHeader = firstColumnHeader;
        // A zero or negative rowCount leaves Rows empty.
        for (var i = 0; i < rowCount; i++)
            Rows.Add(new TestResultAnalysisRow());
    }

    public string FirstColumnHeader { get; }

    public ObservableCollection<TestResultAnalysisRow> Rows { get; } = new();
}

public partial class TestResultAnalysisRow : ObservableObject
{
    /// <summary>
    /// The toolkit generates public notifying properties from these fields.
    /// </summary>
    [ObservableProperty]
    private string rowLabel = string.Empty;

    [ObservableProperty]
    private string st1 = string.Empty;

    [ObservableProperty]
    private string st2 = string.Empty;

    [ObservableProperty]
    private string te = string.Empty;
}
