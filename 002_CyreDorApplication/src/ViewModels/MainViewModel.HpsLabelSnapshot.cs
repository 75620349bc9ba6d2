namespace CyreDor.Application.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// One custom HPS hover label of the Class Record, as saved in input-data.json.
    /// </summary>
    public sealed record ClassRecordHpsLabelSnapshot(int ClassIndex, string QuarterPrefix, int AbsoluteIndex, string Label);
}
