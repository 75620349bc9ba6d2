/*
 * Validates a mobile attendance export against the signed-in teacher, the school year, the
 * configured months and the Windows class targets, then builds an updated attendance store without
 * saving it. Prepare picks one target class, matches each mark to exactly one roster learner, and
 * applies the marks to a copy of the saved store returned by the load callback. Per-day statuses
 * are written first; then, for each learner and month that changed, the boolean attendance list
 * and the absent and tardy counts are recomputed. Any failure throws InvalidDataException before a
 * plan is returned.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using CyreDor.Core.Models;

namespace CyreDor.Application.Services;

/// <summary>
/// Imported counts every accepted mark, Updated counts only the days whose stored status actually
/// changed, and Dates counts the distinct date strings in the payload.
/// </summary>
public sealed record MobileAttendanceImportResult(string Username, int ClassIndex, int Imported, int Updated, int Dates);

public sealed record MobileAttendanceTarget(int ClassIndex, string Subject, string GradeLevel, string Section, string ContextToken, IReadOnlyList<Student> Students);

public sealed record MobileAttendanceImportPlan(MobileAttendanceTarget Target, ClassAttendanceStore Store, MobileAttendanceImportResult Result);

public static class MobileAttendanceImportService
{
    public static MobileAttendanceImportPlan Prepare(
        MobileAttendanceExport payload,
        string expectedTeacher,
        string expectedSchoolYear,
        IReadOnlyCollection<string> months,
        IReadOnlyList<MobileAttendanceTarget> targets,
        Func<string, ClassAttendanceStore> load)
    {
        // Only payload version 1 is accepted, and the usernames are compared trimmed and
        // case-insensitively.
        if (payload is null || payload.Version != 1 || string.IsNullOrWhiteSpace(expectedTeacher) || string.IsNullOrWhiteSpace(payload.Username) || payload.Username.Length > 128 ||
            !string.Equals(payload.Username.Trim(), expectedTeacher.Trim(), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Sign in to the same teacher account on both devices.");
        var cls = payload.ClassRecord;
        // SchoolYear may be null or empty, but Records must hold between 1 and 5000 entries.
        if (cls is null || cls.ClassIndex < 0 || !Bounded(cls.Subject, 200) || !Bounded(cls.GradeLevel, 50) || !Bounded(cls.Section, 200) || (cls.SchoolYear?.Length ?? 0) > 50 || payload.Records is null || payload.Records.Count is < 1 or > 5000)
            throw new InvalidDataException("Invalid attendance class or record count. Existing attendance was kept.");
        // The year is checked only when both sides are non-blank, and it is compared through Key,
        // so "SY 24-25" and "sy2425" count as equal.
        if (!string.IsNullOrWhiteSpace(cls.SchoolYear) && !string.IsNullOrWhiteSpace(expectedSchoolYear) && Key(cls.SchoolYear) != Key(expectedSchoolYear)) throw new InvalidDataException("The attendance school year does not match Windows.");
        var boundTargets = targets.Where(target => Key(target.Subject) == Key(cls.Subject) && Grade(target.GradeLevel) == Grade(cls.GradeLevel) && Section(target.Section, target.GradeLevel) == Section(cls.Section, cls.GradeLevel)).ToList();
        // A bound target with the payload's class index wins only if it is the sole one; otherwise
        // a single bound target is used, and zero or several give null.
        var target = boundTargets.Where(candidate => candidate.ClassIndex == cls.ClassIndex).ToList() is [MobileAttendanceTarget exact] ? exact : boundTargets.Count == 1 ? boundTargets[0] : null;
        if (target is null) throw new InvalidDataException("The class was not found or is ambiguous. Refresh the class roster from Windows.");
        var dates = new HashSet<string>(StringComparer.Ordinal);
        var changes = new List<(Student Student, DateOnly Date, string Month, string Status)>();
        // Detects the same learner marked twice on one date, even when the two records spell the
        // name differently.
        var marked = new HashSet<(Student, DateOnly)>();
        foreach (var mark in payload.Records)
        {
            // A Gender of "" means unknown and matches learners of either sex in the roster search
            // below.
            if (mark is null || !Bounded(mark.StudentName, 300) || (mark.StudentNumber?.Length ?? 0) > 32 || mark.Gender is not ("" or "F" or "M") || !DateOnly.TryParseExact(mark.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                throw new InvalidDataException("Invalid attendance learner or date. Existing attendance was kept.");
            // Absent is stored as the empty string, the same value used to pad days that have no
            // mark.
            var status = mark.Status switch
            {
                "present" => "P",
                "absent" => "",
                "late" => "L",
                "excused" => "E",
                _ => null
            };
            if (status is null) throw new InvalidDataException("Unsupported attendance status. Existing attendance was kept.");
            // A mark dated 2024-09-03 becomes "Sep 2024", which must appear in months.
            var month = date.ToString("MMM yyyy", CultureInfo.InvariantCulture);
            if (!months.Contains(month)) throw new InvalidDataException($"{month} is outside the configured attendance school year.");
            var students = target.Students.Where(student => Key(student.Name) == Key(mark.StudentName) && (mark.Gender == "" || student.IsFemale == (mark.Gender == "F"))).ToList();
            if (students.Count != 1) throw new InvalidDataException($"Cannot uniquely match {mark.StudentName} in the Windows class roster. Existing attendance was kept.");
            if (!marked.Add((students[0], date))) throw new InvalidDataException("Duplicate attendance marks were received. Existing attendance was kept.");
            changes.Add((students[0], date, month, status));
            dates.Add(mark.Date);
        }
        // The serialize and deserialize round trip gives a separate copy, so edits below do not
        // reach the object that load returned.
        var store = JsonSerializer.Deserialize<ClassAttendanceStore>(JsonSerializer.Serialize(load(target.ContextToken) ?? throw new InvalidDataException("Saved attendance could not be read.")))
            ?? throw new InvalidDataException("Saved attendance could not be read.");
        if (store.Rows is null || store.Rows.Any(row => row is null) || store.NoClassDaysByMonth is null || store.EnabledSaturdaysByMonth is null) throw new InvalidDataException("Saved attendance is invalid. Existing attendance was kept.");
        var touchedMonths = new HashSet<(ClassAttendanceStudentStore Row, string Month, int Year, int Number)>();
        var updated = 0;
        foreach (var change in changes)
        {
            // Saved rows are matched by sex and normalized name, not by StudentId.
            var matches = store.Rows.Where(row => row.IsFemale == change.Student.IsFemale && Key(row.StudentName) == Key(change.Student.Name)).ToList();
            if (matches.Count > 1) throw new InvalidDataException("Duplicate saved attendance learners were found. Existing attendance was kept.");
            var row = matches.SingleOrDefault();
            if (row is null)
            {
                // A learner with no saved row gets a new one and is appended to the store.
                row = new ClassAttendanceStudentStore { StudentId = change.Student.Id, StudentName = change.Student.Name, IsFemale = change.Student.IsFemale };
                store.Rows.Add(row);
            }
            if (row.AttendanceByMonth is null || row.AttendanceStatusByMonth is null || row.AbsentByMonth is null || row.TardyByMonth is null) throw new InvalidDataException("Saved monthly attendance is invalid. Existing attendance was kept.");
            var day = DateTime.DaysInMonth(change.Date.Year, change.Date.Month);
            // A missing status list is seeded from the boolean list for that month (true becomes
            // "P", false becomes ""), or is left empty when there is none.
            if (!row.AttendanceStatusByMonth.TryGetValue(change.Month, out var statuses)) statuses = row.AttendanceStatusByMonth[change.Month] = row.AttendanceByMonth.TryGetValue(change.Month, out var values) && values is not null ? values.Select(value => value ? "P" : "").ToList() : [];
            if (statuses is null || statuses.Count > day || statuses.Any(value => value is not ("" or "P" or "L" or "E"))) throw new InvalidDataException("Saved monthly attendance is invalid. Existing attendance was kept.");
            while (statuses!.Count < day) statuses.Add("");
            var index = change.Date.Day - 1;
            // The list is stored in the row's dictionary, so writing to it updates the store
            // directly.
            if (statuses[index] != change.Status) updated++;
            statuses[index] = change.Status;
            // Deduplicates the recount below to one pass per row and month.
            touchedMonths.Add((row, change.Month, change.Date.Year, change.Date.Month));
        }
        foreach (var (row, month, year, number) in touchedMonths)
        {
            var statuses = row.AttendanceStatusByMonth![month];
            // Late counts as attended, while excused does not.
            row.AttendanceByMonth![month] = statuses.Select(value => value is "P" or "L").ToList();
            var absent = 0;
            var tardy = 0;
            for (var day = 1; day <= statuses.Count; day++)
            {
                var dayOfWeek = new DateOnly(year, number, day).DayOfWeek;
                // Sundays are always skipped, and a Saturday counts only when it is listed for
                // that month in EnabledSaturdaysByMonth.
                if (dayOfWeek is DayOfWeek.Sunday || (dayOfWeek == DayOfWeek.Saturday && store.EnabledSaturdaysByMonth.GetValueOrDefault(month)?.Contains(day) != true)) continue;
                if (store.NoClassDaysByMonth.GetValueOrDefault(month)?.Contains(day) == true) continue;
                // Both blank and excused days add to the absence count, while a late day adds only
                // to tardy.
                if (statuses[day - 1] is "" or "E") absent++;
                if (statuses[day - 1] == "L") tardy++;
            }
            row.AbsentByMonth![month] = absent;
            row.TardyByMonth![month] = tardy;
        }
        return new MobileAttendanceImportPlan(
            target,
            store,
            new MobileAttendanceImportResult(expectedTeacher.Trim(), target.ClassIndex, changes.Count, updated, dates.Count));
    }
    /// <summary>
    /// Fails on null, empty or whitespace input as well as on input over the length limit.
    /// </summary>
    private static bool Bounded(string value, int maximum) => !string.IsNullOrWhiteSpace(value) && value.Length <= maximum;
    /// <summary>
    /// Decomposes accents, drops the combining marks and anything that is not a letter or digit,
    /// then uppercases, so "José Ñ." becomes "JOSEN".
    /// </summary>
    private static string Key(string value) => new((value ?? "").Normalize(NormalizationForm.FormD).Where(character => CharUnicodeInfo.GetUnicodeCategory(character) != UnicodeCategory.NonSpacingMark && char.IsLetterOrDigit(character)).Select(char.ToUpperInvariant).ToArray());
    /// <summary>
    /// "Grade 7" and "Gr. 7" both reduce to "7"; the longer prefix is tested first.
    /// </summary>
    private static string Grade(string value) => Key(value) is var key && key.StartsWith("GRADE", StringComparison.Ordinal) ? key[5..] : key.StartsWith("GR", StringComparison.Ordinal) ? key[2..] : key;
    /// <summary>
    /// Removes a leading grade from the section, so section "Grade 7 Blue" with grade "Grade 7"
    /// becomes "BLUE".
    /// </summary>
    private static string Section(string value, string grade) => Key(value) is var key && key.StartsWith("GRADE" + Grade(grade), StringComparison.Ordinal) ? key[("GRADE" + Grade(grade)).Length..] : key;
}
