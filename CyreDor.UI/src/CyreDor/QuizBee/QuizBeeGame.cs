/*
 * Holds one quiz game's state: teams bound to phone devices, the current question, and running
 * scores. A phone first calls Join to claim a team slot and may then Rename it. The host opens a
 * round with StartQuestion, which validates the input, bumps Round, clears every team's answer and
 * sets an optional deadline from Environment.TickCount64. Teams answer through Submit until
 * CloseQuestion ends the round and adds Points to each team whose answer equals CorrectChoice.
 * Reply packages this state for a phone.
 */
namespace CyreDor.QuizBee;

internal sealed class QuizBeeGame
{
    internal const int MaximumPoints = 100;
    internal const int MinimumTimeLimitSeconds = 5;
    internal const int MaximumTimeLimitSeconds = 600;
    /// <summary>
    /// Tick count in milliseconds at which answers stop; null when the question is untimed or
    /// closed.
    /// </summary>
    private long? deadline;

    internal Team[] Teams { get; }
    internal string Code { get; }
    internal int Round { get; private set; }
    internal string Question { get; private set; }
    internal string[] Choices { get; private set; }
    internal bool IsOpen { get; private set; }
    internal int CorrectChoice { get; private set; }
    internal int Points { get; private set; }
    internal int TimeLimitSeconds { get; private set; }
    // Wall-clock based, so countdown and answer validation cannot drift apart.
    internal TimeSpan? Remaining => IsOpen && deadline is { } d
        ? TimeSpan.FromMilliseconds(Math.Max(0, d - Environment.TickCount64))
        : null;
    /// <summary>
    /// False after CloseQuestion, because closing clears the deadline.
    /// </summary>
    internal bool IsPastDeadline => deadline is { } d && Environment.TickCount64 >= d;

    /// <summary>
    /// Teams start as "Team 1" to "Team n"; a phone renames its team after joining.
    /// </summary>
    internal QuizBeeGame(int teamCount, string code)
    {
        // A teamCount of 3 yields "Team 1", "Team 2" and "Team 3"; zero yields no teams, and a
        // negative count makes Enumerable.Range throw.
        Teams = Enumerable.Range(1, teamCount).Select(number => new Team($"Team {number}")).ToArray();
        Code = code;
        Question = string.Empty;
        Choices = [];
    }

    internal string? Join(QuizBeeRequest request, ulong device)
    {
        if (request.Action != "join" || request.Code != Code ||
            request.Team < 1 || request.Team > Teams.Length)
            return "Check the join code and team number.";
        // Team numbers are 1-based, so team 1 is Teams[0].
        var team = Teams[request.Team - 1];
        // A team that is not Connected but was bound to this same device can be joined again. Any
        // other device is refused, as is a device already bound to another team.
        if (team.Connected || (team.Device is not null && team.Device != device) ||
            Teams.Any(other => other != team && other.Device == device))
            return "That team or phone is already registered for this game.";
        team.Device = device;
        team.Connected = true;
        return null;
    }

    internal bool StartQuestion(string question, string[] choices, int correct) =>
        StartQuestion(question, choices, correct, 1, 0);

    internal bool StartQuestion(string question, string[] choices, int correct, int points, int timeLimitSeconds)
    {
        // Refuses while a question is open, so the host must CloseQuestion first. Nothing changes
        // when this returns false.
        if (IsOpen || !IsValidQuestion(question, choices, correct) || !IsValidScoring(points, timeLimitSeconds)) return false;
        Round++;
        Question = question;
        Choices = choices;
        CorrectChoice = correct;
        Points = points;
        TimeLimitSeconds = timeLimitSeconds;
        // A 30-second limit gives now + 30000 ms; the 1000L keeps the product in long arithmetic.
        deadline = timeLimitSeconds == 0 ? null : Environment.TickCount64 + timeLimitSeconds * 1000L;
        // Clears answers so last round's choices are neither scored again nor treated as locked-in
        // answers.
        foreach (var team in Teams) team.Answer = null;
        IsOpen = true;
        return true;
    }

    internal static bool IsValidQuestion(string question, string[] choices, int correct) =>
        !string.IsNullOrWhiteSpace(question) && question.Length <= 500 && choices?.Length == 4 &&
        choices.All(choice => !string.IsNullOrWhiteSpace(choice) && choice.Length <= 180) && correct is >= 0 and < 4;

    internal static bool IsValidScoring(int points, int timeLimitSeconds) =>
        points is >= 1 and <= MaximumPoints &&
        (timeLimitSeconds == 0 || timeLimitSeconds is >= MinimumTimeLimitSeconds and <= MaximumTimeLimitSeconds);

    internal string? Submit(Team team, QuizBeeRequest request)
    {
        if (request.Action != "answer" || request.Choice is < 0 or > 3 || request.Round != Round)
            return "That answer does not match the current question.";
        // Resending the same choice succeeds even after the deadline or close, so a retried send
        // is not reported as an error.
        if (team.Answer == request.Choice) return null;
        if (IsOpen && IsPastDeadline) return "Time is up for this question.";
        // The first answer is final; a different choice is rejected, as is any answer once the
        // question is closed.
        if (!IsOpen || team.Answer is not null) return "This team cannot change its answer.";
        team.Answer = request.Choice;
        return null;
    }

    // Team names are human content entering a UI and the host; keep them a
    // bounded single line with unique team identities.
    internal string? Rename(Team team, string? name)
    {
        string? trimmed = name?.Trim();
        // "  Owls  " is stored as "Owls"; a name containing a control character such as a newline
        // is rejected.
        if (trimmed is null || trimmed.Length is < 1 or > QuizBeeProtocol.MaximumTeamNameLength || trimmed.Any(char.IsControl))
            return $"Enter a team name of 1 to {QuizBeeProtocol.MaximumTeamNameLength} characters.";
        // "owls" clashes with another team's "Owls", but a team may change the case of its own
        // name.
        if (Teams.Any(other => other != team &&
                               string.Equals(other.Name, trimmed, StringComparison.OrdinalIgnoreCase)))
            return "Another team already uses that name.";
        team.Name = trimmed;
        return null;
    }

    internal void CloseQuestion()
    {
        // Without this guard, a second close would award points again.
        if (!IsOpen) return;
        IsOpen = false;
        deadline = null;
        foreach (var team in Teams)
            if (team.Answer == CorrectChoice) team.Score += Points;
    }

    internal QuizBeeReply Reply(Team? team, string? error = null) => new(error, Round, Question, Choices,
        IsOpen && !IsPastDeadline, team?.Answer, team?.Name);

    internal sealed class Team(string name)
    {
        /// <summary>
        /// Set by Join and never cleared here, so a team stays bound to its first phone.
        /// </summary>
        internal ulong? Device { get; set; }
        internal bool Connected { get; set; }
        internal int? Answer { get; set; }
        internal int Score { get; set; }
        internal string Name { get; set; } = name;
    }
}
