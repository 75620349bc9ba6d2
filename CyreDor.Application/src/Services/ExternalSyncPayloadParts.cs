using System.Text.Json.Serialization;

namespace CyreDor.Application.Services;

/// <summary>
/// The teacher who sends a payload. The sync server files every push under this teacher.
/// </summary>
public sealed class ExternalSyncTeacher
{
    [JsonPropertyName("username")]
    public string Username { get; set; } = string.Empty;

    [JsonPropertyName("email")]
    public string Email { get; set; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;
}

/// <summary>
/// Head counts of the advisory class list; the caller keeps them in step with the students sent.
/// </summary>
public sealed class ExternalSyncSummary
{
    [JsonPropertyName("total")]
    public int Total { get; set; }

    [JsonPropertyName("male")]
    public int Male { get; set; }

    [JsonPropertyName("female")]
    public int Female { get; set; }
}

public sealed class ExternalSyncStudent
{
    [JsonPropertyName("number")]
    public string Number { get; set; } = string.Empty;

    [JsonPropertyName("lastName")]
    public string LastName { get; set; } = string.Empty;

    [JsonPropertyName("firstName")]
    public string FirstName { get; set; } = string.Empty;

    [JsonPropertyName("middleInitial")]
    public string MiddleInitial { get; set; } = string.Empty;

    [JsonPropertyName("gender")]
    public string Gender { get; set; } = string.Empty;

    [JsonPropertyName("fullName")]
    public string FullName { get; set; } = string.Empty;
}

/// <summary>
/// A grading component and its weight as typed in the class record, e.g. "Written Works", "30".
/// </summary>
public sealed class ExternalClassRecordComponent
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("percentage")]
    public string Percentage { get; set; } = string.Empty;
}

public sealed class ExternalStudentMobileLoginAccount
{
    [JsonPropertyName("number")]
    public string Number { get; set; } = string.Empty;

    [JsonPropertyName("studentKey")]
    public string StudentKey { get; set; } = string.Empty;

    [JsonPropertyName("studentName")]
    public string StudentName { get; set; } = string.Empty;

    [JsonPropertyName("firstName")]
    public string FirstName { get; set; } = string.Empty;

    [JsonPropertyName("lastName")]
    public string LastName { get; set; } = string.Empty;

    [JsonPropertyName("gender")]
    public string Gender { get; set; } = string.Empty;

    [JsonPropertyName("username")]
    public string Username { get; set; } = string.Empty;

    [JsonPropertyName("password")]
    public string Password { get; set; } = string.Empty;

    [JsonPropertyName("pin")]
    public string Pin { get; set; } = string.Empty;

    /// <summary>
    /// Null when the learner's grades could not be matched; sent as null, not as an empty list.
    /// </summary>
    [JsonPropertyName("grades")]
    public List<ExternalStudentRankingGrade>? Grades { get; set; }
}

public sealed class ExternalParentMobileLoginAccount
{
    [JsonPropertyName("number")]
    public string Number { get; set; } = string.Empty;

    [JsonPropertyName("studentKey")]
    public string StudentKey { get; set; } = string.Empty;

    [JsonPropertyName("studentName")]
    public string StudentName { get; set; } = string.Empty;

    [JsonPropertyName("parentName")]
    public string ParentName { get; set; } = string.Empty;

    [JsonPropertyName("username")]
    public string Username { get; set; } = string.Empty;

    [JsonPropertyName("password")]
    public string Password { get; set; } = string.Empty;

    [JsonPropertyName("pin")]
    public string Pin { get; set; } = string.Empty;
}

/// <summary>
/// One class-ranking grade shown to the learner. Score is null when DisplayScore is empty.
/// </summary>
public sealed class ExternalStudentRankingGrade
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("subject")]
    public string Subject { get; set; } = string.Empty;

    [JsonPropertyName("term")]
    public string Term { get; set; } = string.Empty;

    [JsonPropertyName("kind")]
    public string Kind { get; set; } = string.Empty;

    [JsonPropertyName("score")]
    public double? Score { get; set; }

    [JsonPropertyName("displayScore")]
    public string DisplayScore { get; set; } = string.Empty;

    [JsonPropertyName("remarks")]
    public string Remarks { get; set; } = string.Empty;
}

/// <summary>
/// A school event; dates are "yyyy-MM-dd" text and times are sent as typed.
/// </summary>
public sealed class ExternalCyreDorEvent
{
    [JsonPropertyName("eventId")]
    public string EventId { get; set; } = string.Empty;

    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;

    [JsonPropertyName("eventDate")]
    public string EventDate { get; set; } = string.Empty;

    [JsonPropertyName("endDate")]
    public string EndDate { get; set; } = string.Empty;

    [JsonPropertyName("startAt")]
    public string StartAt { get; set; } = string.Empty;

    [JsonPropertyName("endAt")]
    public string EndAt { get; set; } = string.Empty;

    [JsonPropertyName("location")]
    public string Location { get; set; } = string.Empty;

    [JsonPropertyName("audience")]
    public string Audience { get; set; } = string.Empty;

    [JsonPropertyName("eventType")]
    public string EventType { get; set; } = string.Empty;

    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;
}
