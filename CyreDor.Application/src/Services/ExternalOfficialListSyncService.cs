/*
 * Defines the JSON bodies that the sync code serializes: pushes of advisory class lists, mobile
 * login accounts, class records, subject-teacher records and events, plus pull and acknowledgement
 * requests. Each top-level type starts with the same header of Source, a SyncType string naming
 * the request kind, and SentAtUtc, then adds its own body. Body types are shared:
 * ExternalSyncTeacher, ExternalClassRecordSchoolInfo, ExternalClassRecordSyncSummary and
 * ExternalClassRecordComponent lists appear in several payloads. Apart from the header strings,
 * strings default to empty and lists and nested objects to new instances, so a partly filled
 * object serializes as "", [] and {} rather than null.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyreDor.Application.Services;

/// <summary>
/// Only this payload types SentAtUtc as DateTime; the others use DateTimeOffset. System.Text.Json
/// writes DateTime.UtcNow with a trailing "Z" and a zero-offset DateTimeOffset with "+00:00", so
/// this body's timestamp text differs in form from the rest.
/// </summary>
public sealed class ExternalOfficialListSyncPayload
{
    [JsonPropertyName("source")]
    public string Source { get; set; } = "CyreDor.WPF";

    [JsonPropertyName("syncType")]
    public string SyncType { get; set; } = "official_advisory_class";

    [JsonPropertyName("sentAtUtc")]
    public DateTime SentAtUtc { get; set; } = DateTime.UtcNow;

    [JsonPropertyName("teacher")]
    public ExternalSyncTeacher Teacher { get; set; } = new();

    [JsonPropertyName("classInfo")]
    public ExternalSyncClassInfo ClassInfo { get; set; } = new();

    [JsonPropertyName("summary")]
    public ExternalSyncSummary Summary { get; set; } = new();

    /// <summary>
    /// Holds students for a single advisory class, unlike ExternalClassRecordSyncClass, which nests
    /// students under each of several classes.
    /// </summary>
    [JsonPropertyName("students")]
    public List<ExternalSyncStudent> Students { get; set; } = new();
}

/// <summary>
/// Reused by the official list and both mobile login payloads, so a field added here appears in all
/// three bodies.
/// </summary>
public sealed class ExternalSyncClassInfo
{
    [JsonPropertyName("gradeSection")]
    public string GradeSection { get; set; } = string.Empty;

    [JsonPropertyName("schoolYear")]
    public string SchoolYear { get; set; } = string.Empty;

    [JsonPropertyName("schoolName")]
    public string SchoolName { get; set; } = string.Empty;

    [JsonPropertyName("divisionName")]
    public string DivisionName { get; set; } = string.Empty;

    [JsonPropertyName("cityName")]
    public string CityName { get; set; } = string.Empty;
}

/// <summary>
/// Same header and class block as the parent account payload; only SyncType and the element type of
/// Accounts differ.
/// </summary>
public sealed class ExternalStudentMobileLoginSyncPayload
{
    [JsonPropertyName("source")]
    public string Source { get; set; } = "CyreDor.WPF";

    [JsonPropertyName("syncType")]
    public string SyncType { get; set; } = "student_mobile_login_accounts";

    [JsonPropertyName("sentAtUtc")]
    public DateTimeOffset SentAtUtc { get; set; } = DateTimeOffset.UtcNow;

    [JsonPropertyName("teacher")]
    public ExternalSyncTeacher Teacher { get; set; } = new();

    [JsonPropertyName("classInfo")]
    public ExternalSyncClassInfo ClassInfo { get; set; } = new();

    [JsonPropertyName("accounts")]
    public List<ExternalStudentMobileLoginAccount> Accounts { get; set; } = new();
}

public sealed class ExternalParentMobileLoginSyncPayload
{
    [JsonPropertyName("source")]
    public string Source { get; set; } = "CyreDor.WPF";

    [JsonPropertyName("syncType")]
    public string SyncType { get; set; } = "parent_mobile_login_accounts";

    [JsonPropertyName("sentAtUtc")]
    public DateTimeOffset SentAtUtc { get; set; } = DateTimeOffset.UtcNow;

    [JsonPropertyName("teacher")]
    public ExternalSyncTeacher Teacher { get; set; } = new();

    [JsonPropertyName("classInfo")]
    public ExternalSyncClassInfo ClassInfo { get; set; } = new();

    [JsonPropertyName("accounts")]
    public List<ExternalParentMobileLoginAccount> Accounts { get; set; } = new();
}

/// <summary>
/// Carries many classes in one request, each with its own components and student list, under one
/// school block and one summary.
/// </summary>
public sealed class ExternalClassRecordSyncPayload
{
    [JsonPropertyName("source")]
    public string Source { get; set; } = "CyreDor.WPF";

    [JsonPropertyName("syncType")]
    public string SyncType { get; set; } = "class_record_classes";

    [JsonPropertyName("sentAtUtc")]
    public DateTimeOffset SentAtUtc { get; set; } = DateTimeOffset.UtcNow;

    [JsonPropertyName("teacher")]
    public ExternalSyncTeacher Teacher { get; set; } = new();

    [JsonPropertyName("schoolInfo")]
    public ExternalClassRecordSchoolInfo SchoolInfo { get; set; } = new();

    /// <summary>
    /// Summary counts are plain settable values and are not derived from Classes; whoever fills the
    /// payload must keep ClassCount and TotalStudents consistent with the list, for example 3
    /// classes of 40, 38 and 41 students giving 3 and 119.
    /// </summary>
    [JsonPropertyName("summary")]
    public ExternalClassRecordSyncSummary Summary { get; set; } = new();

    [JsonPropertyName("classes")]
    public List<ExternalClassRecordSyncClass> Classes { get; set; } = new();
}

/// <summary>
/// Unlike the class-level payloads, this one has no class or school block; the school year is sent
/// as a bare top-level string.
/// </summary>
public sealed class ExternalCyreDorEventsPayload
{
    [JsonPropertyName("source")]
    public string Source { get; set; } = "CyreDor.WPF";

    [JsonPropertyName("syncType")]
    public string SyncType { get; set; } = "cyredor_events";

    [JsonPropertyName("sentAtUtc")]
    public DateTimeOffset SentAtUtc { get; set; } = DateTimeOffset.UtcNow;

    [JsonPropertyName("teacher")]
    public ExternalSyncTeacher Teacher { get; set; } = new();

    [JsonPropertyName("schoolYear")]
    public string SchoolYear { get; set; } = string.Empty;

    [JsonPropertyName("events")]
    public List<ExternalCyreDorEvent> Events { get; set; } = new();
}

public sealed class ExternalClassRecordSchoolInfo
{
    [JsonPropertyName("region")]
    public string Region { get; set; } = string.Empty;

    [JsonPropertyName("divisionName")]
    public string DivisionName { get; set; } = string.Empty;

    [JsonPropertyName("schoolName")]
    public string SchoolName { get; set; } = string.Empty;

    [JsonPropertyName("schoolId")]
    public string SchoolId { get; set; } = string.Empty;

    [JsonPropertyName("schoolYear")]
    public string SchoolYear { get; set; } = string.Empty;

    /// <summary>
    /// The logo text is embedded directly as a string property, so whatever is stored here travels
    /// inside every request body that includes this school block.
    /// </summary>
    [JsonPropertyName("divisionLogoDataUri")]
    public string DivisionLogoDataUri { get; set; } = string.Empty;

    [JsonPropertyName("schoolLogoDataUri")]
    public string SchoolLogoDataUri { get; set; } = string.Empty;
}

public sealed class ExternalClassRecordSyncSummary
{
    [JsonPropertyName("classCount")]
    public int ClassCount { get; set; }

    [JsonPropertyName("totalStudents")]
    public int TotalStudents { get; set; }
}

public sealed class ExternalClassRecordSyncClass
{
    /// <summary>
    /// An int, so it serializes as a JSON number and is 0 when never set, which cannot be told
    /// apart from an explicit first index of 0.
    /// </summary>
    [JsonPropertyName("classIndex")]
    public int ClassIndex { get; set; }

    [JsonPropertyName("subject")]
    public string Subject { get; set; } = string.Empty;

    [JsonPropertyName("gradeLevel")]
    public string GradeLevel { get; set; } = string.Empty;

    [JsonPropertyName("section")]
    public string Section { get; set; } = string.Empty;

    [JsonPropertyName("gradeSection")]
    public string GradeSection { get; set; } = string.Empty;

    [JsonPropertyName("displayTitle")]
    public string DisplayTitle { get; set; } = string.Empty;

    [JsonPropertyName("displaySubtitle")]
    public string DisplaySubtitle { get; set; } = string.Empty;

    /// <summary>
    /// StudentCount is not checked against MaleStudents plus FemaleStudents or against
    /// Students.Count; the three are filled independently.
    /// </summary>
    [JsonPropertyName("studentCount")]
    public int StudentCount { get; set; }

    [JsonPropertyName("maleStudents")]
    public int MaleStudents { get; set; }

    [JsonPropertyName("femaleStudents")]
    public int FemaleStudents { get; set; }

    [JsonPropertyName("assignmentCount")]
    public int AssignmentCount { get; set; }

    [JsonPropertyName("components")]
    public List<ExternalClassRecordComponent> Components { get; set; } = new();

    [JsonPropertyName("students")]
    public List<ExternalSyncStudent> Students { get; set; } = new();
}

/// <summary>
/// Mirrors the class-record payload but replaces Classes with Records, whose entries add LinkCode
/// and RecordKey and use a per-student grade row instead of ExternalSyncStudent.
/// </summary>
public sealed class ExternalSubjectTeacherRecordToAdviserSyncPayload
{
    [JsonPropertyName("source")]
    public string Source { get; set; } = "CyreDor.WPF";

    [JsonPropertyName("syncType")]
    public string SyncType { get; set; } = "subject_teacher_record_to_adviser";

    [JsonPropertyName("sentAtUtc")]
    public DateTimeOffset SentAtUtc { get; set; } = DateTimeOffset.UtcNow;

    [JsonPropertyName("teacher")]
    public ExternalSyncTeacher Teacher { get; set; } = new();

    [JsonPropertyName("schoolInfo")]
    public ExternalClassRecordSchoolInfo SchoolInfo { get; set; } = new();

    [JsonPropertyName("summary")]
    public ExternalClassRecordSyncSummary Summary { get; set; } = new();

    [JsonPropertyName("records")]
    public List<ExternalSubjectTeacherRecordToAdviserRecord> Records { get; set; } = new();
}

public sealed class ExternalSubjectTeacherRecordToAdviserRecord
{
    [JsonPropertyName("classIndex")]
    public int ClassIndex { get; set; }

    /// <summary>
    /// Strings such as this travel as given; nothing here trims, validates or requires them to be
    /// non-empty.
    /// </summary>
    [JsonPropertyName("linkCode")]
    public string LinkCode { get; set; } = string.Empty;

    [JsonPropertyName("recordKey")]
    public string RecordKey { get; set; } = string.Empty;

    [JsonPropertyName("subject")]
    public string Subject { get; set; } = string.Empty;

    [JsonPropertyName("gradeLevel")]
    public string GradeLevel { get; set; } = string.Empty;

    [JsonPropertyName("section")]
    public string Section { get; set; } = string.Empty;

    [JsonPropertyName("gradeSection")]
    public string GradeSection { get; set; } = string.Empty;

    [JsonPropertyName("displayTitle")]
    public string DisplayTitle { get; set; } = string.Empty;

    [JsonPropertyName("displaySubtitle")]
    public string DisplaySubtitle { get; set; } = string.Empty;

    [JsonPropertyName("studentCount")]
    public int StudentCount { get; set; }

    [JsonPropertyName("maleStudents")]
    public int MaleStudents { get; set; }

    [JsonPropertyName("femaleStudents")]
    public int FemaleStudents { get; set; }

    [JsonPropertyName("components")]
    public List<ExternalClassRecordComponent> Components { get; set; } = new();

    [JsonPropertyName("students")]
    public List<ExternalSubjectTeacherRecordStudent> Students { get; set; } = new();
}

/// <summary>
/// One grade row per student: identity fields, a final grade with status, per-quarter score lists
/// and remarks.
/// </summary>
public sealed class ExternalSubjectTeacherRecordStudent
{
    /// <summary>
    /// Number is a string, so any leading zeros or prefixes are kept exactly as entered.
    /// </summary>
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

    /// <summary>
    /// A non-nullable double, so a missing grade is sent as 0 rather than null.
    /// </summary>
    [JsonPropertyName("finalGrade")]
    public double FinalGrade { get; set; }

    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;

    [JsonPropertyName("statusQuarter")]
    public string StatusQuarter { get; set; } = string.Empty;

    /// <summary>
    /// Entries are nullable, so an unscored slot is written as JSON null and keeps its position;
    /// [90, null, 85] stays three elements long.
    /// </summary>
    [JsonPropertyName("q1")]
    public List<double?> Q1 { get; set; } = new();

    [JsonPropertyName("q2")]
    public List<double?> Q2 { get; set; } = new();

    [JsonPropertyName("q3")]
    public List<double?> Q3 { get; set; } = new();

    [JsonPropertyName("q4")]
    public List<double?> Q4 { get; set; } = new();

    /// <summary>
    /// The Extra lists are separate from Q1 to Q4 and share no length rule with them in this type.
    /// </summary>
    [JsonPropertyName("q1Extra")]
    public List<double?> Q1Extra { get; set; } = new();

    [JsonPropertyName("q2Extra")]
    public List<double?> Q2Extra { get; set; } = new();

    [JsonPropertyName("q3Extra")]
    public List<double?> Q3Extra { get; set; } = new();

    [JsonPropertyName("q4Extra")]
    public List<double?> Q4Extra { get; set; } = new();

    [JsonPropertyName("remarks")]
    public string Remarks { get; set; } = string.Empty;
}

/// <summary>
/// Unlike the other request types, this one has no teacher block; it is identified only by the
/// advisory class code and the list of link codes.
/// </summary>
public sealed class ExternalSubjectTeacherRecordPullRequest
{
    [JsonPropertyName("source")]
    public string Source { get; set; } = "CyreDor.WPF";

    [JsonPropertyName("syncType")]
    public string SyncType { get; set; } = "subject_teacher_record_link_pull";

    [JsonPropertyName("sentAtUtc")]
    public DateTimeOffset SentAtUtc { get; set; } = DateTimeOffset.UtcNow;

    [JsonPropertyName("advisoryClassCode")]
    public string AdvisoryClassCode { get; set; } = string.Empty;

    /// <summary>
    /// Left empty, the request is still sent with "linkCodes": [] rather than omitting the field.
    /// </summary>
    [JsonPropertyName("linkCodes")]
    public List<string> LinkCodes { get; set; } = new();
}

/// <summary>
/// Sends the teacher plus a list of class descriptors, without student or score data.
/// </summary>
public sealed class ExternalAutomaticCheckerPullRequest
{
    [JsonPropertyName("source")]
    public string Source { get; set; } = "CyreDor.WPF";

    [JsonPropertyName("syncType")]
    public string SyncType { get; set; } = "automatic_checker_results_pull";

    [JsonPropertyName("sentAtUtc")]
    public DateTimeOffset SentAtUtc { get; set; } = DateTimeOffset.UtcNow;

    [JsonPropertyName("teacher")]
    public ExternalSyncTeacher Teacher { get; set; } = new();

    [JsonPropertyName("classes")]
    public List<ExternalAutomaticCheckerClassRequest> Classes { get; set; } = new();
}

/// <summary>
/// Carries only the identifying fields of a class-record class (index, subject, grade level,
/// section, combined grade-section), none of its counts or students.
/// </summary>
public sealed class ExternalAutomaticCheckerClassRequest
{
    [JsonPropertyName("classIndex")]
    public int ClassIndex { get; set; }

    [JsonPropertyName("subject")]
    public string Subject { get; set; } = string.Empty;

    [JsonPropertyName("gradeLevel")]
    public string GradeLevel { get; set; } = string.Empty;

    [JsonPropertyName("section")]
    public string Section { get; set; } = string.Empty;

    [JsonPropertyName("gradeSection")]
    public string GradeSection { get; set; } = string.Empty;
}

/// <summary>
/// Pairs with the pull request through its SyncType naming and sends back only result identifiers.
/// </summary>
public sealed class ExternalAutomaticCheckerAckRequest
{
    [JsonPropertyName("source")]
    public string Source { get; set; } = "CyreDor.WPF";

    [JsonPropertyName("syncType")]
    public string SyncType { get; set; } = "automatic_checker_results_ack";

    [JsonPropertyName("sentAtUtc")]
    public DateTimeOffset SentAtUtc { get; set; } = DateTimeOffset.UtcNow;

    [JsonPropertyName("teacher")]
    public ExternalSyncTeacher Teacher { get; set; } = new();

    /// <summary>
    /// Identifiers are strings and are sent in list order; duplicates are neither removed nor
    /// rejected here.
    /// </summary>
    [JsonPropertyName("resultIds")]
    public List<string> ResultIds { get; set; } = new();
}
