/*
 * Decides whether an incoming remote presentation command may be accepted, judging an action name,
 * an optional slide number and a bag of optional parameters against fixed per-action rules.
 * IsAllowed is the entry point: it routes "treasure_" and "bingo_" actions to their own checkers,
 * rejects any parameter that belongs to a family other than the action's own, and then matches the
 * remaining navigation, picker, points, timer and oral actions in a single switch. The class holds
 * no state, so calls need no order. The acknowledgement record carries a command id and status
 * under the JSON names "commandId" and "status".
 */
namespace CyreDor.Application.Services;

/// <summary>
/// Reply to a remote command; the attributes pin the serialized property names to lower camel case
/// regardless of serializer naming policy.
/// </summary>
public sealed record PresentationRemoteAcknowledgement(
    [property: System.Text.Json.Serialization.JsonPropertyName("commandId")]
        System.Guid CommandId,
    [property: System.Text.Json.Serialization.JsonPropertyName("status")]
        string Status);

/// <summary>
/// Every member is nullable, and "not set" is meaningful: the validators require most fields to be
/// null unless the specific action uses them, so a default instance means "no parameters".
/// </summary>
public sealed class PresentationRemoteOptions
{
    public int? ClassIndex { get; set; }
    public int? Term { get; set; }
    public int? Minutes { get; set; }
    public int? Seconds { get; set; }
    public bool? Enabled { get; set; }
    public int? BoxNumber { get; set; }
    public string StudentKey { get; set; }
    public string QuestionId { get; set; }
    public string BingoKey { get; set; }
    public int? GroupNumber { get; set; }
    public int? SquareNumber { get; set; }
    public int? Pattern { get; set; }
    public int? LineLength { get; set; }
    public int? Rows { get; set; }
    public int? Columns { get; set; }
    public string TreasureKey { get; set; }
    public int? TeamNumber { get; set; }
    public int? TileNumber { get; set; }
    /// <summary>
    /// Checked only by the "treasure_values" action, whose counts are passed as 35 and 9 to
    /// TreasureHuntGame.AreValidPointValues; any other action rejects a non-null list.
    /// </summary>
    public System.Collections.Generic.List<int> PlusValues { get; set; }
    public System.Collections.Generic.List<int> MinusValues { get; set; }
}

/// <summary>
/// Pure validation with no side effects, so it can be called before dispatching a command without
/// changing any game state.
/// </summary>
public static class PresentationRemoteCommands
{
    /// <summary>
    /// Returns false for any action not listed; matching is ordinal and case-sensitive, so "Next"
    /// is rejected. slideCount only matters for "goto"; with slideCount 0, no slide number passes,
    /// since it would need to be both at least 1 and at most 0.
    /// </summary>
    public static bool IsAllowed(string action, int? slideNumber, int slideCount,
        PresentationRemoteOptions options)
    {
        if (string.IsNullOrEmpty(action))
        {
            return false;
        }

        // A null options object is treated as all fields unset, so "next" with a null slide and
        // null options is allowed.
        var safetyOptions = options ?? new PresentationRemoteOptions();
        // Treasure routing must come before the treasure-field rejection below, otherwise treasure
        // commands would reject their own parameters.
        if (action.StartsWith("treasure_", System.StringComparison.Ordinal))
        {
            return IsAllowedTreasure(action, slideNumber, safetyOptions);
        }
        // Any treasure parameter on a non-treasure action fails here; IsAllowedBingo relies on
        // this, because it does not itself check the treasure fields.
        if (safetyOptions.TreasureKey != null || safetyOptions.TeamNumber.HasValue
            || safetyOptions.TileNumber.HasValue || safetyOptions.PlusValues != null
            || safetyOptions.MinusValues != null)
        {
            return false;
        }
        // Same pattern for bingo: route first, then refuse bingo parameters for every remaining
        // action.
        if (action.StartsWith("bingo_", System.StringComparison.Ordinal))
        {
            return IsAllowedBingo(action, slideNumber, safetyOptions);
        }
        if (safetyOptions.BingoKey != null || safetyOptions.GroupNumber.HasValue
            || safetyOptions.SquareNumber.HasValue || safetyOptions.Pattern.HasValue
            || safetyOptions.LineLength.HasValue || safetyOptions.Rows.HasValue
            || safetyOptions.Columns.HasValue)
        {
            return false;
        }

        // BoxNumber, StudentKey and QuestionId are the oral-only parameters; noSelection below
        // additionally requires every picker/timer field to be unset.
        var noExtraOptions = !safetyOptions.BoxNumber.HasValue
            && safetyOptions.StudentKey == null
            && safetyOptions.QuestionId == null;
        var hasPickerSelection = safetyOptions.ClassIndex.HasValue
            || safetyOptions.Term.HasValue
            || safetyOptions.Minutes.HasValue
            || safetyOptions.Seconds.HasValue
            || safetyOptions.Enabled.HasValue;
        var noPickerSelection = !hasPickerSelection;
        var noSelection = noPickerSelection && noExtraOptions;
        // Oral parameters on any non-"oral_" action fail early, so the switch arms for navigation,
        // picker, points and timer never need to re-check them.
        if (!action.StartsWith("oral_", System.StringComparison.Ordinal)
            && !noExtraOptions)
        {
            return false;
        }

        // StudentKey must be 32 hex digits with no hyphens ("N" format) and not the all-zero Guid;
        // a missing or malformed key makes this false.
        var hasOralSelection = System.Guid.TryParseExact(
            safetyOptions.StudentKey, "N", out var studentKey)
            && studentKey != System.Guid.Empty;
        // A question id of 1 to 128 characters that is not only whitespace; for example "q7"
        // passes, while "   " or a 129-character id fails.
        var hasValidQuestionId = !string.IsNullOrWhiteSpace(safetyOptions.QuestionId)
            && safetyOptions.QuestionId.Length <= 128;
        // Only "goto" accepts a slide number; every other arm requires it to be null. The timer
        // arms reject a zero duration: Minutes=0 and Seconds=0 gives 0 and fails, while Minutes=1
        // and Seconds=30 gives 90 and passes. The nullable sum cannot be null there, because both
        // range checks already require values. Oral arms that identify a student also forbid
        // unrelated fields; "oral_box" needs a box from 1 to 10000 and no question id.
        return action switch
        {
            "previous" => slideNumber is null && noSelection,
            "next" => slideNumber is null && noSelection,
            "goto" => slideNumber is not null && slideNumber >= 1 && slideNumber <= slideCount
                && noSelection,
            "first" => slideNumber is null && noSelection,
            "last" => slideNumber is null && noSelection,
            "fullscreen" => slideNumber is null && noSelection,
            "exit_fullscreen" => slideNumber is null && noSelection,
            "end" => slideNumber is null && noSelection,
            "picker_open" => slideNumber is null && safetyOptions.ClassIndex is >= 0 and < 100
                && safetyOptions.Term == null && safetyOptions.Minutes == null
                && safetyOptions.Seconds == null && safetyOptions.Enabled == null,
            "picker_group_open" => slideNumber is null && safetyOptions.ClassIndex is >= 0 and < 100
                && safetyOptions.Term is >= 1 and <= 3 && safetyOptions.Minutes == null
                && safetyOptions.Seconds == null && safetyOptions.Enabled == null,
            "picker_repeat" => slideNumber is null && safetyOptions.Enabled.HasValue
                && safetyOptions.ClassIndex == null && safetyOptions.Term == null
                && safetyOptions.Minutes == null && safetyOptions.Seconds == null,
            "picker_pick" => slideNumber is null && noSelection,
            "picker_close" => slideNumber is null && noSelection,
            "points_open" => slideNumber is null && safetyOptions.ClassIndex is >= 0 and < 100
                && safetyOptions.Term is >= 1 and <= 3 && safetyOptions.Minutes == null
                && safetyOptions.Seconds == null && safetyOptions.Enabled == null,
            "points_previous" => slideNumber is null && noSelection,
            "points_next" => slideNumber is null && noSelection,
            "points_play" => slideNumber is null && noSelection,
            "points_music" => slideNumber is null && noSelection,
            "points_show_points" => slideNumber is null && safetyOptions.Enabled.HasValue
                && safetyOptions.ClassIndex == null && safetyOptions.Term == null
                && safetyOptions.Minutes == null && safetyOptions.Seconds == null,
            "points_show_tasks" => slideNumber is null && safetyOptions.Enabled.HasValue
                && safetyOptions.ClassIndex == null && safetyOptions.Term == null
                && safetyOptions.Minutes == null && safetyOptions.Seconds == null,
            "points_term" => slideNumber is null && safetyOptions.Term is >= 1 and <= 3
                && safetyOptions.ClassIndex == null && safetyOptions.Minutes == null
                && safetyOptions.Seconds == null && safetyOptions.Enabled == null,
            "points_close" => slideNumber is null && noSelection,
            "timer_open" => slideNumber is null && safetyOptions.Minutes is >= 0 and <= 99
                && safetyOptions.Seconds is >= 0 and <= 59
                && safetyOptions.Minutes * 60 + safetyOptions.Seconds is > 0
                && safetyOptions.ClassIndex == null && safetyOptions.Term == null
                && safetyOptions.Enabled == null,
            "timer_set" => slideNumber is null && safetyOptions.Minutes is >= 0 and <= 99
                && safetyOptions.Seconds is >= 0 and <= 59
                && safetyOptions.Minutes * 60 + safetyOptions.Seconds is > 0
                && safetyOptions.ClassIndex == null && safetyOptions.Term == null
                && safetyOptions.Enabled == null,
            "timer_start" => slideNumber is null && noSelection,
            "timer_pause" => slideNumber is null && noSelection,
            "timer_reset" => slideNumber is null && noSelection,
            "timer_music" => slideNumber is null && noSelection,
            "timer_alarm" => slideNumber is null && noSelection,
            "timer_close" => slideNumber is null && noSelection,
            "oral_open" => slideNumber is null && noExtraOptions
                && safetyOptions.ClassIndex is >= 0 and < 100
                && safetyOptions.Term is >= 1 and <= 3
                && safetyOptions.Minutes == null && safetyOptions.Seconds == null
                && safetyOptions.Enabled == null,
            "oral_pick" => slideNumber is null && noSelection,
            "oral_box" => slideNumber is null && safetyOptions.BoxNumber is >= 1 and <= 10000
                && hasOralSelection && safetyOptions.ClassIndex == null
                && safetyOptions.Term == null && safetyOptions.Minutes == null
                && safetyOptions.Seconds == null && safetyOptions.Enabled == null
                && safetyOptions.QuestionId == null,
            "oral_reveal" => slideNumber is null && safetyOptions.BoxNumber == null
                && hasOralSelection && hasValidQuestionId
                && safetyOptions.ClassIndex == null && safetyOptions.Term == null
                && safetyOptions.Minutes == null && safetyOptions.Seconds == null
                && safetyOptions.Enabled == null,
            "oral_correct" => slideNumber is null && safetyOptions.BoxNumber == null
                && hasOralSelection && hasValidQuestionId
                && safetyOptions.ClassIndex == null && safetyOptions.Term == null
                && safetyOptions.Minutes == null && safetyOptions.Seconds == null
                && safetyOptions.Enabled == null,
            "oral_wrong" => slideNumber is null && safetyOptions.BoxNumber == null
                && hasOralSelection && hasValidQuestionId
                && safetyOptions.ClassIndex == null && safetyOptions.Term == null
                && safetyOptions.Minutes == null && safetyOptions.Seconds == null
                && safetyOptions.Enabled == null,
            "oral_reset_picker" => slideNumber is null && noSelection,
            "oral_boxes" => slideNumber is null && safetyOptions.BoxNumber == null
                && hasOralSelection && hasValidQuestionId
                && safetyOptions.ClassIndex == null && safetyOptions.Term == null
                && safetyOptions.Minutes == null && safetyOptions.Seconds == null
                && safetyOptions.Enabled == null,
            "oral_reset_boxes" => slideNumber is null && noSelection,
            "oral_close" => slideNumber is null && noSelection,
            _ => false
        };
    }

    /// <summary>
    /// Validates treasure actions; unlike the bingo checker, it rejects the bingo fields itself
    /// because no earlier check does.
    /// </summary>
    private static bool IsAllowedTreasure(string action, int? slideNumber,
        PresentationRemoteOptions o)
    {
        // A slide number or any timer, picker-toggle, oral or bingo parameter makes every treasure
        // command invalid.
        if (slideNumber.HasValue || o.Minutes.HasValue || o.Seconds.HasValue
            || o.Enabled.HasValue || o.BoxNumber.HasValue || o.StudentKey != null
            || o.QuestionId != null || o.BingoKey != null || o.GroupNumber.HasValue
            || o.SquareNumber.HasValue || o.Pattern.HasValue || o.LineLength.HasValue
            || o.Rows.HasValue || o.Columns.HasValue)
        {
            return false;
        }
        // True when neither point-value list is supplied; only "treasure_values" may carry them.
        var noTreasurePayload = o.PlusValues == null && o.MinusValues == null;
        // Opening is the one treasure action without a key: it needs a class index of 0 to 99 and
        // a term of 1 to 3, and must carry no key, team, tile or lists.
        if (action == "treasure_open")
        {
            return o.ClassIndex is >= 0 and < 100
                && o.Term is >= 1 and <= 3
                && o.TreasureKey == null && o.TeamNumber == null && o.TileNumber == null
                && noTreasurePayload;
        }
        // Every other treasure action must name an existing game by a non-empty "N"-format key and
        // must not repeat the class or term used to open it.
        if (o.ClassIndex.HasValue || o.Term.HasValue
            || !System.Guid.TryParseExact(o.TreasureKey, "N", out var key)
            || key == System.Guid.Empty)
        {
            return false;
        }
        // Team numbers span 1 to 10000 and tiles 1 to 55; "treasure_reveal" needs both,
        // "treasure_team" only a team. "treasure_values" hands both lists to
        // TreasureHuntGame.AreValidPointValues, and its result decides this arm.
        return action switch
        {
            "treasure_team" => o.TeamNumber is >= 1 and <= 10000 && o.TileNumber == null
                && noTreasurePayload,
            "treasure_reveal" => o.TeamNumber is >= 1 and <= 10000
                && o.TileNumber is >= 1 and <= 55
                && noTreasurePayload,
            "treasure_values" => o.TeamNumber == null && o.TileNumber == null
                && TreasureHuntGame.AreValidPointValues(o.PlusValues, 35)
                && TreasureHuntGame.AreValidPointValues(o.MinusValues, 9),
            "treasure_undo" => o.TeamNumber == null && o.TileNumber == null
                && noTreasurePayload,
            "treasure_reset" => o.TeamNumber == null && o.TileNumber == null
                && noTreasurePayload,
            "treasure_close" => o.TeamNumber == null && o.TileNumber == null
                && noTreasurePayload,
            _ => false,
        };
    }

    /// <summary>
    /// Validates bingo actions; treasure fields were already refused by IsAllowed before this is
    /// called.
    /// </summary>
    private static bool IsAllowedBingo(string action, int? slideNumber,
        PresentationRemoteOptions o)
    {
        // A slide number or any timer, picker-toggle or oral parameter invalidates every bingo
        // command.
        if (slideNumber.HasValue || o.Minutes.HasValue || o.Seconds.HasValue
            || o.Enabled.HasValue || o.BoxNumber.HasValue || o.StudentKey != null
            || o.QuestionId != null)
        {
            return false;
        }
        // The four board-layout fields may appear only on "bingo_pattern" (Pattern and LineLength)
        // or "bingo_size" (Rows and Columns).
        var noPattern = o.Pattern == null && o.LineLength == null
            && o.Rows == null && o.Columns == null;
        // Opening needs a class index of 0 to 99 and a term of 1 to 3, with no key, group, square
        // or layout fields.
        if (action == "bingo_open")
        {
            return o.ClassIndex is >= 0 and < 100
                && o.Term is >= 1 and <= 3
                && o.BingoKey == null && o.GroupNumber == null && o.SquareNumber == null
                && noPattern;
        }
        // Later bingo actions require a non-empty "N"-format key and forbid class and term,
        // mirroring the treasure rule.
        if (o.ClassIndex.HasValue || o.Term.HasValue
            || !System.Guid.TryParseExact(o.BingoKey, "N", out var key)
            || key == System.Guid.Empty)
        {
            return false;
        }
        // Claim and clear both need a group of 1 to 10000 and a square of 1 to 400. The size arm
        // allows 3 to 20 rows and columns, so 20 by 20 gives at most 400 squares. Pattern accepts
        // 0 to 6, with a line length from 3 to 20.
        return action switch
        {
            "bingo_group" => o.GroupNumber is >= 1 and <= 10000 && o.SquareNumber == null
                && noPattern,
            "bingo_claim" => o.GroupNumber is >= 1 and <= 10000
                && o.SquareNumber is >= 1 and <= 400 && noPattern,
            "bingo_clear" => o.GroupNumber is >= 1 and <= 10000
                && o.SquareNumber is >= 1 and <= 400 && noPattern,
            "bingo_pattern" => o.GroupNumber == null && o.SquareNumber == null
                && o.Pattern is >= 0 and <= 6
                && o.LineLength is >= 3 and <= 20
                && o.Rows == null && o.Columns == null,
            "bingo_size" => o.GroupNumber == null && o.SquareNumber == null
                && o.Pattern == null && o.LineLength == null
                && o.Rows is >= 3 and <= 20 && o.Columns is >= 3 and <= 20,
            "bingo_reset" => o.GroupNumber == null && o.SquareNumber == null
                && noPattern,
            "bingo_close" => o.GroupNumber == null && o.SquareNumber == null
                && noPattern,
            "bingo_undo" => o.GroupNumber == null && o.SquareNumber == null
                && noPattern,
            "bingo_redo" => o.GroupNumber == null && o.SquareNumber == null
                && noPattern,
            _ => false,
        };
    }
}
