/*
 * Checks a remote presentation command name and its optional fields, returning whether the pair is
 * acceptable. PresentationRemoteOptions carries the fields, where null means absent. IsAllowed
 * hands every bingo_ action to IsAllowedBingo; for all other actions it first rejects Bingo
 * fields, then rejects oral fields outside oral_ actions, then applies a per-action rule naming
 * which fields are required, their ranges, and which must stay null. A field that an action does
 * not expect makes it fail, and unknown actions always fail.
 */
namespace CyreDor.Application.Services;

/// <summary>
/// Optional fields that may accompany a remote presentation command.
/// </summary>
public sealed class PresentationRemoteOptions
{
    public int? ClassIndex { get; set; }
    public int? Term { get; set; }

    public int? Minutes { get; set; }

    public int? Seconds { get; set; }

    public bool? Enabled { get; set; }

    public int? BoxNumber { get; set; }

    public string? StudentKey { get; set; }

    public string? QuestionId { get; set; }

    public string? BingoKey { get; set; }

    public int? GroupNumber { get; set; }

    public int? SquareNumber { get; set; }

    public int? Pattern { get; set; }

    public int? LineLength { get; set; }

    public int? Rows { get; set; }

    public int? Columns { get; set; }
}

/// <summary>
/// Decides whether a remote command and its accompanying fields are allowed.
/// </summary>
public static class PresentationRemoteCommands
{
    /// <summary>
    /// The result is true only for a recognised action whose payload matches its rule exactly.
    /// slideCount is used only as the upper bound for goto.
    /// </summary>
    public static bool IsAllowed(
        string action,
        int? slideNumber,
        int slideCount,
        PresentationRemoteOptions? options)
    {
        if (string.IsNullOrEmpty(action))
            return false;

        // A null options object is treated as an empty one, so body-free commands pass without any
        // options.
        var envelope = options ?? new PresentationRemoteOptions();
        // The prefix test is ordinal and case-sensitive, so "Bingo_open" skips this branch and
        // then fails in the default case.
        if (action.StartsWith("bingo_", StringComparison.Ordinal))
            return IsAllowedBingo(action, slideNumber, envelope);

        // Other commands reject Bingo-only payload fields.
        if (envelope.BingoKey is not null ||
            envelope.GroupNumber.HasValue || envelope.SquareNumber.HasValue ||
            envelope.Pattern.HasValue || envelope.LineLength.HasValue ||
            envelope.Rows.HasValue || envelope.Columns.HasValue)
        {
            return false;
        }

        bool noOralFields =
            envelope.BoxNumber is null &&
            envelope.StudentKey is null &&
            envelope.QuestionId is null;
        // slideless means none of the picker, timer or points fields is set. slidelessOpen also
        // requires that no oral field is set.
        bool slideless =
            envelope.ClassIndex is null &&
            envelope.Term is null &&
            envelope.Minutes is null &&
            envelope.Seconds is null &&
            envelope.Enabled is null;
        bool slidelessOpen = slideless && noOralFields;

        // Oral fields are only accepted by oral commands.
        if (!action.StartsWith("oral_", StringComparison.Ordinal) && !noOralFields)
            return false;

        // StudentKey must be 32 hex digits without hyphens ("N" format) and not all zeros. A null
        // or malformed key gives false.
        bool hasIdentity =
            Guid.TryParseExact(envelope.StudentKey, "N", out var studentGuid) &&
            studentGuid != Guid.Empty;
        // QuestionId must contain a non-whitespace character and be at most 128 characters long.
        bool hasQuestion =
            !string.IsNullOrWhiteSpace(envelope.QuestionId) &&
            envelope.QuestionId.Length <= 128;

        bool openPayload;
        switch (action)
        {
            // Presentation and keyboard timer actions are body-free.
            case "previous":
            case "next":
            case "first":
            case "last":
            case "fullscreen":
            case "exit_fullscreen":
            case "end":

            case "picker_pick":
            case "picker_close":

            case "timer_start":
            case "timer_pause":
            case "timer_reset":
            case "timer_music":
            case "timer_alarm":
            case "timer_close":

            case "points_previous":
            case "points_next":
            case "points_play":
            case "points_music":
            case "points_close":
                // Body-free actions need every option to be null and no slide number.
                openPayload = slidelessOpen && !slideNumber.HasValue;
                break;

            case "goto":
                // With slideCount 10, slide numbers 1 through 10 pass, while 0 and 11 fail. If
                // slideCount is 0, no slide number can pass.
                openPayload = slidelessOpen && slideNumber is >= 1 &&
                    slideNumber <= slideCount;
                break;

            // Unlike picker_group_open, this needs only a class index, and Term must be absent.
            case "picker_open":
                openPayload = !slideNumber.HasValue &&
                    envelope.ClassIndex is >= 0 and < 100 &&
                    envelope.Term is null &&
                    envelope.Minutes is null &&
                    envelope.Seconds is null &&
                    envelope.Enabled is null;
                break;
            case "picker_group_open":
            case "points_open":
                openPayload = !slideNumber.HasValue &&
                    envelope.ClassIndex is >= 0 and < 100 &&
                    envelope.Term is >= 1 and <= 3 &&
                    envelope.Minutes is null &&
                    envelope.Seconds is null &&
                    envelope.Enabled is null;
                break;
            case "timer_open":
            case "timer_set":
                // Minutes and seconds are both required and their total must be positive. So 0:00
                // fails, while 0:30 and 1:00 pass. The largest total is 99*60+59 = 5999, so the
                // checked multiplication cannot overflow within these ranges.
                openPayload = !slideNumber.HasValue &&
                    envelope.Minutes is >= 0 and <= 99 &&
                    envelope.Seconds is >= 0 and <= 59 &&
                    (checked(envelope.Minutes.Value * 60 +
                        envelope.Seconds.Value) > 0) &&
                    envelope.ClassIndex is null &&
                    envelope.Term is null &&
                    envelope.Enabled is null;
                break;
            case "points_term":
                openPayload = !slideNumber.HasValue &&
                    envelope.Term is >= 1 and <= 3 &&
                    envelope.ClassIndex is null &&
                    envelope.Minutes is null &&
                    envelope.Seconds is null &&
                    envelope.Enabled is null;
                break;
            case "picker_repeat":
            case "points_show_points":
            case "points_show_tasks":
                // Enabled must be present, with either true or false accepted. All other picker,
                // timer and points fields must be absent.
                openPayload = !slideNumber.HasValue &&
                    envelope.Enabled.HasValue &&
                    envelope.ClassIndex is null &&
                    envelope.Term is null &&
                    envelope.Minutes is null &&
                    envelope.Seconds is null;
                break;
            case "oral_open":
                // Opening an oral session needs a class and a term, like points_open, but it must
                // carry no box, student or question.
                openPayload = !slideNumber.HasValue && noOralFields &&
                    envelope.ClassIndex is >= 0 and < 100 &&
                    envelope.Term is >= 1 and <= 3 &&
                    envelope.Minutes is null &&
                    envelope.Seconds is null &&
                    envelope.Enabled is null;
                break;
            case "oral_pick":
            case "oral_reset_picker":
            case "oral_reset_boxes":
            case "oral_close":
                openPayload = slidelessOpen && !slideNumber.HasValue;
                break;
            case "oral_box":
                // Needs a box from 1 to 10,000 and a valid student key, with no question id.
                openPayload = !slideNumber.HasValue && slideless &&
                    envelope.BoxNumber is >= 1 and <= 10_000 &&
                    hasIdentity && envelope.QuestionId is null;
                break;
            case "oral_reveal":
            case "oral_correct":
            case "oral_wrong":
            case "oral_boxes":
                // These need both a valid student key and a question id, but no box number.
                openPayload = !slideNumber.HasValue && slideless &&
                    envelope.BoxNumber is null &&
                    hasIdentity && hasQuestion;
                break;

            default:
                // Unknown actions are rejected.
                openPayload = false;
                break;
        }

        return openPayload;
    }

    private static bool IsAllowedBingo(
        string action,
        int? slideNumber,
        PresentationRemoteOptions options)
    {
        // No Bingo command accepts a slide number or any timer, Enabled or oral field. If any is
        // present, the command is rejected before the action is even examined.
        bool responseOnly = !slideNumber.HasValue &&
            options.Minutes is null && options.Seconds is null &&
            options.Enabled is null && options.BoxNumber is null &&
            options.StudentKey is null && options.QuestionId is null;
        if (!responseOnly)
            return false;

        // noBoard is true when none of the pattern or board-size fields is set. Only bingo_pattern
        // and bingo_size may set them.
        bool noBoard = options.Pattern is null &&
            options.LineLength is null && options.Rows is null &&
            options.Columns is null;

        // bingo_open starts a new activity for a class and term; every other
        // Bingo command must name the current activity by its key.
        if (action == "bingo_open")
        {
            return options.ClassIndex is >= 0 and < 100 &&
                options.Term is >= 1 and <= 3 &&
                options.BingoKey is null &&
                options.GroupNumber is null &&
                options.SquareNumber is null &&
                noBoard;
        }

        // Every Bingo command except bingo_open must omit ClassIndex and Term. It must also carry
        // a non-empty BingoKey in "N" format.
        bool currentLifecycleValid =
            options.ClassIndex is null && options.Term is null &&
            Guid.TryParseExact(options.BingoKey, "N", out var bingoGuid) &&
            bingoGuid != Guid.Empty;
        if (!currentLifecycleValid)
            return false;

        // Group numbers go up to 10,000. Square numbers go up to 400, which is 20 × 20, the
        // largest board bingo_size allows. bingo_pattern needs a pattern from 0 to 6 and a line
        // length from 3 to 20. bingo_size needs rows and columns from 3 to 20 each. The remaining
        // commands carry only the key, and unknown bingo_ names fail.
        bool lifecycleValid = action switch
        {
            "bingo_group" => options.GroupNumber is >= 1 and <= 10_000 &&
                options.SquareNumber is null && noBoard,
            "bingo_claim" or "bingo_clear" => options.GroupNumber is
                    >= 1 and <= 10_000 &&
                options.SquareNumber is >= 1 and <= 400 &&
                noBoard,
            "bingo_pattern" =>
                options.GroupNumber is null && options.SquareNumber is null &&
                options.Pattern is >= 0 and <= 6 &&
                options.LineLength is >= 3 and <= 20 &&
                options.Rows is null && options.Columns is null,
            "bingo_size" =>
                options.GroupNumber is null && options.SquareNumber is null &&
                options.Pattern is null && options.LineLength is null &&
                options.Rows is >= 3 and <= 20 &&
                options.Columns is >= 3 and <= 20,
            "bingo_reset" or "bingo_close" or "bingo_undo" or "bingo_redo" =>
                options.GroupNumber is null && options.SquareNumber is null &&
                noBoard,
            _ => false
        };
        return lifecycleValid;
    }
}
