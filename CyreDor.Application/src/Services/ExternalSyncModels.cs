/*
 * Holds the JSON wire shapes and application-layer outcome records for syncing with an external
 * automatic checker and a subject-teacher record endpoint, bound through System.Text.Json property
 * names. A checker result may carry its per-item list under any of five keys, and
 * NormalizedItemResults merges them into one ordered, de-duplicated list. Each item accepts alias
 * keys whose setters write into a single canonical property, and only when the incoming value is
 * meaningful. The records pair a success flag and message with a payload, built through Success
 * and Fail factories.
 */
using System.Text.Json.Serialization;

namespace CyreDor.Application.Services;

/// <summary>
/// Wire-format result pulled from the external automatic checker.
/// </summary>
public sealed class ExternalAutomaticCheckerResult
{
    [JsonPropertyName("resultId")]
    public string ResultId { get; set; } = string.Empty;

    /// <summary>Class index.</summary>
    [JsonPropertyName("classIndex")]
    public int ClassIndex { get; set; }

    /// <summary>
    /// Column offset within the class block, or null when not supplied.
    /// </summary>
    [JsonPropertyName("targetColumnIndex")]
    public int? TargetColumnIndex { get; set; }

    [JsonPropertyName("subject")]
    public string Subject { get; set; } = string.Empty;

    [JsonPropertyName("gradeLevel")]
    public string GradeLevel { get; set; } = string.Empty;

    [JsonPropertyName("section")]
    public string Section { get; set; } = string.Empty;

    [JsonPropertyName("gradeSection")]
    public string GradeSection { get; set; } = string.Empty;

    /// <summary>
    /// When the payload omits this key, the initializer value "Q1" stays in place, because the
    /// deserializer only assigns keys that are present.
    /// </summary>
    [JsonPropertyName("quarterPrefix")]
    public string QuarterPrefix { get; set; } = "Q1";

    [JsonPropertyName("scoreType")]
    public string ScoreType { get; set; } = "ST1";

    // Item results, accepted under several keys.
    [JsonPropertyName("itemResults")]
    public List<ExternalAutomaticCheckerItemResult> ItemResults { get; set; } = new();

    [JsonPropertyName("itemAnswers")]
    public List<ExternalAutomaticCheckerItemResult> ItemAnswers { get; set; } = new();

    [JsonPropertyName("answers")]
    public List<ExternalAutomaticCheckerItemResult> Answers { get; set; } = new();

    [JsonPropertyName("items")]
    public List<ExternalAutomaticCheckerItemResult> Items { get; set; } = new();

    [JsonPropertyName("answerResults")]
    public List<ExternalAutomaticCheckerItemResult> AnswerResults { get; set; } = new();

    /// <summary>
    /// Nullable so that an absent score stays distinct from a real score of zero.
    /// </summary>
    [JsonPropertyName("score")]
    public double? Score { get; set; }

    [JsonPropertyName("highestPossibleScore")]
    public double? HighestPossibleScore { get; set; }

    /// <summary>
    /// Recomputed on every read. The five lists are joined in declaration order, and items whose
    /// number is zero or negative are dropped. Within each number the last occurrence in that
    /// joined order wins, so an item 3 in answerResults replaces an item 3 in itemResults. The
    /// result is then sorted ascending by number. JsonIgnore keeps it out of the wire format.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<ExternalAutomaticCheckerItemResult> NormalizedItemResults =>
        ItemResults
            .Concat(ItemAnswers)
            .Concat(Answers)
            .Concat(Items)
            .Concat(AnswerResults)
            .Where(item => item.ItemNumber > 0)
            .GroupBy(item => item.ItemNumber)
            .Select(group => group.Last())
            .OrderBy(item => item.ItemNumber)
            .ToList();

    [JsonPropertyName("scannedAtUtc")]
    public DateTimeOffset? ScannedAtUtc { get; set; }

    //Student identity.
    [JsonPropertyName("studentNumber")]
    public string StudentNumber { get; set; } = string.Empty;

    [JsonPropertyName("lastName")]
    public string LastName { get; set; } = string.Empty;

    [JsonPropertyName("firstName")]
    public string FirstName { get; set; } = string.Empty;

    [JsonPropertyName("middleInitial")]
    public string MiddleInitial { get; set; } = string.Empty;

    [JsonPropertyName("fullName")]
    public string FullName { get; set; } = string.Empty;
}

/// <summary>
/// Wire-format item result from the external scanner payload.
/// Alias property names are accepted for the same values.
/// </summary>
public sealed class ExternalAutomaticCheckerItemResult
{
    /// <summary>
    /// This is the canonical item number. It stays 0 when no key supplies a positive value, and
    /// NormalizedItemResults then discards the item.
    /// </summary>
    [JsonPropertyName("itemNumber")]
    public int ItemNumber { get; set; }

    [JsonPropertyName("number")]
    public int Number
    {
        get => ItemNumber;
        // Non-positive values are ignored, so {"itemNumber":5,"number":0} keeps 5. If two aliases
        // are both positive, the key read later in the JSON wins.
        set
        {
            if (value > 0)
            {
                ItemNumber = value;
            }
        }
    }

    [JsonPropertyName("itemNo")]
    public int ItemNo
    {
        // Every alias getter returns ItemNumber, so serializing this object writes the same number
        // under each alias key.
        get => ItemNumber;
        set
        {
            if (value > 0)
            {
                ItemNumber = value;
            }
        }
    }

    [JsonPropertyName("questionNumber")]
    public int QuestionNumber
    {
        get => ItemNumber;
        set
        {
            if (value > 0)
            {
                ItemNumber = value;
            }
        }
    }

    [JsonPropertyName("isCorrect")]
    public bool? IsCorrect { get; set; }

    [JsonPropertyName("correct")]
    public bool? Correct
    {
        get => IsCorrect;
        // Only null is ignored; false is a real value. For {"isCorrect":true,"correct":false} the
        // result is false.
        set
        {
            if (value.HasValue)
            {
                IsCorrect = value;
            }
        }
    }

    [JsonPropertyName("is_correct")]
    public bool? IsCorrectSnakeCase
    {
        // Follows the same rule as Correct: null leaves IsCorrect untouched.
        get => IsCorrect;
        set
        {
            if (value.HasValue)
            {
                IsCorrect = value;
            }
        }
    }

    /// <summary>
    /// This canonical key has a plain setter. An empty "studentAnswer" that appears after
    /// "answer":"B" in the JSON clears the value to empty.
    /// </summary>
    [JsonPropertyName("studentAnswer")]
    public string StudentAnswer { get; set; } = string.Empty;

    [JsonPropertyName("answer")]
    public string Answer
    {
        get => StudentAnswer;
        set
        {
            // Null, empty or whitespace-only input is ignored. For example, "answer":"  " does not
            // overwrite an answer already set by "studentAnswer".
            if (!string.IsNullOrWhiteSpace(value))
            {
                StudentAnswer = value;
            }
        }
    }

    [JsonPropertyName("selectedAnswer")]
    public string SelectedAnswer
    {
        get => StudentAnswer;
        set
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                StudentAnswer = value;
            }
        }
    }

    [JsonPropertyName("correctAnswer")]
    public string CorrectAnswer { get; set; } = string.Empty;

    [JsonPropertyName("keyAnswer")]
    public string KeyAnswer
    {
        get => CorrectAnswer;
        set
        {
            // Uses the same whitespace guard as the student-answer aliases, here writing into
            // CorrectAnswer.
            if (!string.IsNullOrWhiteSpace(value))
            {
                CorrectAnswer = value;
            }
        }
    }

    [JsonPropertyName("expectedAnswer")]
    public string ExpectedAnswer
    {
        get => CorrectAnswer;
        set
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                CorrectAnswer = value;
            }
        }
    }
}

/// <summary>
/// Envelope returned when pulling checker results.
/// </summary>
public sealed class ExternalAutomaticCheckerPullResponse
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to an empty list when the envelope has no "results" key.
    /// </summary>
    [JsonPropertyName("results")]
    public List<ExternalAutomaticCheckerResult> Results { get; set; } = new();
}

/// <summary>
/// Envelope returned when pulling subject-teacher records.
/// </summary>
public sealed class ExternalSubjectTeacherRecordPullResponse
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to an empty list when the envelope has no "records" key.
    /// </summary>
    [JsonPropertyName("records")]
    public List<ExternalSubjectTeacherRecordToAdviserRecord> Records { get; set; } = new();
}

/// <summary>
/// Application-layer result of pulling subject-teacher records from the external endpoint.
/// </summary>
public sealed record ExternalSubjectTeacherRecordPullResult(
    bool IsSuccess,
    string Message,
    IReadOnlyList<ExternalSubjectTeacherRecordToAdviserRecord> Records)
{
    public static ExternalSubjectTeacherRecordPullResult Success(
        string message,
        IReadOnlyList<ExternalSubjectTeacherRecordToAdviserRecord> records) =>
        new(true, message, records);

    /// <summary>
    /// A failure carries an empty array rather than null, so callers can iterate Records without a
    /// null check.
    /// </summary>
    public static ExternalSubjectTeacherRecordPullResult Fail(string message) =>
        new(false, message, Array.Empty<ExternalSubjectTeacherRecordToAdviserRecord>());
}

/// <summary>
/// Application-layer result of pulling scores from the external endpoint.
/// </summary>
public sealed record ExternalAutomaticCheckerPullResult(
    bool IsSuccess,
    string Message,
    IReadOnlyList<ExternalAutomaticCheckerResult> Results)
{
    public static ExternalAutomaticCheckerPullResult Success(
        string message,
        IReadOnlyList<ExternalAutomaticCheckerResult> results) =>
        new(true, message, results);

    /// <summary>
    /// A failure yields an empty Results list, so consumers can iterate it on both outcomes.
    /// </summary>
    public static ExternalAutomaticCheckerPullResult Fail(string message) =>
        new(false, message, Array.Empty<ExternalAutomaticCheckerResult>());
}

/// <summary>
/// Application-layer result of a push-mode sync.
/// </summary>
public sealed record ExternalSyncResult(bool IsSuccess, string Message, int SyncedCount)
{
    public static ExternalSyncResult Success(string message, int syncedCount) =>
        new(IsSuccess: true, Message: message, SyncedCount: syncedCount);

    /// <summary>
    /// A failed sync always reports a SyncedCount of zero.
    /// </summary>
    public static ExternalSyncResult Fail(string message) =>
        new(IsSuccess: false, Message: message, SyncedCount: 0);
}

/// <summary>
/// Sync configuration snapshot for status display.
/// </summary>
public sealed record ExternalSyncStatus(bool HasEndpoint, bool HasSecret, string EndpointUrl)
{
    /// <summary>
    /// True only when both an endpoint and a secret are present. Having just one of them still
    /// counts as unconfigured.
    /// </summary>
    public bool IsConfigured => HasEndpoint && HasSecret;
}

/// <summary>
/// Raw HTTP response envelope from the external sync endpoint.
/// </summary>
public sealed class ExternalSyncResponse
{
    /// <summary>
    /// The wire key "success" binds to IsSuccess here, unlike the pull envelopes, which name the
    /// property Success.
    /// </summary>
    [JsonPropertyName("success")]
    public bool IsSuccess { get; set; }

    [JsonPropertyName("syncedCount")]
    public int SyncedCount { get; set; }

    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;
}
