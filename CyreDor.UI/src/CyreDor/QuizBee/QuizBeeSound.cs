
/*
 * Declares an internal enumeration whose members have no explicit numbers, so each takes its
 * zero-based position, starting with TeamJoined as 0.
 */
namespace CyreDor.QuizBee;

internal enum QuizBeeSound
{
    TeamJoined,
    QuestionStart,
    AnswerLocked,
    Tick,
    FinalTick,
    TimesUp,
    Reveal,
    TileFlip,
    TreasureFound,
    TrapHit,
    EmptySpot,
    TeamSelected,
    MapComplete,
    /// <summary>
    /// BingoClaim1 to BingoClaim5 hold the consecutive values 13 to 17, so inserting or reordering
    /// members above them changes these numbers.
    /// </summary>
    BingoClaim1,
    BingoClaim2,
    BingoClaim3,
    BingoClaim4,
    BingoClaim5,
    BingoUnclaim,
    BingoNewRound,
    BingoLine,
    OralPickTick,
    OralStudentPicked,
    OralQuestionOpen,
    OralAnswerReveal,
    OralCorrect,
    OralWrong,
    OralShuffle,
    WheelTick,
    WheelSpinStart,
    WheelPick,
}
