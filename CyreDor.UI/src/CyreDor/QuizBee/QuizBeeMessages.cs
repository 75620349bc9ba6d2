/*
 * Records exchanged between a phone and the game: requests name an action, replies carry a game
 * snapshot.
 */
namespace CyreDor.QuizBee;

internal sealed record QuizBeeRequest(string Action, string? Code = null, int Team = 0,
    int Round = 0, int Choice = -1, string? Name = null);
internal sealed record QuizBeeReply(string? Error, int Round, string? Question, string[]? Choices,
    bool AcceptingAnswers, int? Answer, string? TeamName = null);
