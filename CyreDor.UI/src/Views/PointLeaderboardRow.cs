namespace CyreDor.UI.Views;

/// <summary>
/// One row of the Point System leaderboard: its competition rank, the medal place (1 to 3, or 0
/// for none), and the learner's name, detail and points.
/// </summary>
public sealed record PointLeaderboardRow(int Rank, int Place, string Name, string Detail, int Points)
{
    public bool HasMedal => Place > 0;

    public bool HasDetail => !string.IsNullOrWhiteSpace(Detail);

    public string RankDisplay => Rank.ToString(System.Globalization.CultureInfo.CurrentCulture);
}
