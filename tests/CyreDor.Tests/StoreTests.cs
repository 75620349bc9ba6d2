/*
 * Checks the per-user JSON stores against a temporary %AppData% that AppDataFolder sets up once
 * for the whole AppData collection. All tests here therefore share one folder, and the files carry
 * the admin user's name. Besides save-and-load round trips, the tests cover broken files, merging
 * a mobile attendance export into saved attendance, and replacing cached subject records by link
 * code. They also cover Syncy visibility events, final-notice recipients and reconciling cleaner
 * assignments with a changed roster.
 */
using CyreDor.Application.Services;
using CyreDor.Core.Models;
using System.Text.Json;
using Xunit;

namespace CyreDor.Tests;

/// <summary>
/// Points %AppData% (on Linux $HOME/.config) at a fresh folder once for every test that writes
/// per-user files.
/// </summary>
public sealed class AppDataFolder : IDisposable
{
    public AppDataFolder()
    {
        var home = Directory.CreateTempSubdirectory("cyredor-home-").FullName;
        // GetFolderPath gives an empty path for a folder that does not exist yet.
        Directory.CreateDirectory(Path.Combine(home, ".config"));
        Environment.SetEnvironmentVariable("HOME", home);
        // On Unix, .NET takes ApplicationData from XDG_CONFIG_HOME when it is set and from
        // HOME/.config otherwise, so clearing it leaves HOME in control.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        // Only the path is computed here and the folder is not created, which is why a test that
        // writes files directly creates it first.
        CyreDorFolder = Path.Combine(home, ".config", "CyreDor");
    }

    public string CyreDorFolder { get; }

    /// <summary>
    /// Two GetDirectoryName steps go from CyreDor to .config to the temporary home, which is then
    /// deleted with everything under it.
    /// </summary>
    public void Dispose() => Directory.Delete(Path.GetDirectoryName(Path.GetDirectoryName(CyreDorFolder))!, recursive: true);
}

/// <summary>
/// xUnit creates the AppDataFolder once for all classes in this collection and disposes it after
/// the last of them.
/// </summary>
[CollectionDefinition("AppData")]
public sealed class AppDataCollection : ICollectionFixture<AppDataFolder>;

[Collection("AppData")]
public sealed class StoreTests(AppDataFolder appData)
{
    [Fact]
    public void Each_store_reads_back_what_it_saved_in_the_users_file()
    {
        // The checks reach into nested lists, so whole object graphs, not only top-level fields,
        // must survive the JSON round trip.
        TeacherProgramStoreService.SaveForCurrentUser(new TeacherProgramStore { MorningStartTime = "7:00 AM", EditRows = [new() { Subject = "Math", IsMonday = true }] });
        var teacherProgram = TeacherProgramStoreService.LoadForCurrentUser();
        Assert.Equal(("7:00 AM", "Math", true), (teacherProgram.MorningStartTime, teacherProgram.EditRows[0].Subject, teacherProgram.EditRows[0].IsMonday));

        ClassProgramStoreService.SaveForCurrentUser(new ClassProgramStore { Slots = [new() { TimeRange = "7:00-8:00", MondaySubject = "Science" }], EditRows = [new() { Teacher = "Ms. Cruz" }] });
        var classProgram = ClassProgramStoreService.LoadForCurrentUser();
        Assert.Equal(("Science", "Ms. Cruz"), (classProgram.Slots[0].MondaySubject, classProgram.EditRows[0].Teacher));

        ClassAttendanceStoreService.SaveForCurrentUser(new ClassAttendanceStore { SelectedMonth = "Jun 2026", Rows = [new() { StudentName = "Ana", AbsentByMonth = { ["Jun 2026"] = 2 } }] });
        // Passing a context key writes a separate file, so this save leaves the default file
        // written just before untouched.
        ClassAttendanceStoreService.SaveForCurrentUser(new ClassAttendanceStore { SelectedMonth = "Jul 2026" }, "teacher|0|Math|Grade 7|Rose");
        Assert.Equal(2, ClassAttendanceStoreService.LoadForCurrentUser().Rows.Single().AbsentByMonth["Jun 2026"]);
        Assert.Equal("Jul 2026", ClassAttendanceStoreService.LoadForCurrentUser("teacher|0|Math|Grade 7|Rose").SelectedMonth);

        ClassPointSystemStoreService.SaveForCurrentUser(new ClassPointSystemStore { LastSelectedTermKey = "Term 2", Classes = [new() { ClassName = "Rose", Groups = [new() { GroupName = "Group 1", Members = ["Ana"] }] }] });
        var points = ClassPointSystemStoreService.LoadForCurrentUser();
        Assert.Equal(("Term 2", "Ana"), (points.LastSelectedTermKey, points.Classes[0].Groups[0].Members[0]));

        TaskTrackerStoreService.SaveForCurrentUser(new TaskTrackerStore { Classes = [new() { ClassName = "Rose", Terms = [new() { TermKey = "Term 1", Tasks = [new() { Id = "t1", Title = "Essay" }] }] }] });
        Assert.Equal("Essay", TaskTrackerStoreService.LoadForCurrentUser().Classes[0].Terms[0].Tasks[0].Title);

        var pickerFolder = Path.Combine(appData.CyreDorFolder, "picker");
        // This store takes a folder. Saving into a picker subfolder leaves the default location,
        // checked below, with no histories.
        RandomPickerHistoryStoreService.SaveForCurrentUser(new RandomPickerHistoryStore { PresentationTimerSizePercent = 140, Histories = { ["Rose"] = [new() { Number = 1, Name = "Ana" }] } }, pickerFolder);
        var picker = RandomPickerHistoryStoreService.LoadForCurrentUser(pickerFolder);
        Assert.Equal((140, "Ana"), (picker.PresentationTimerSizePercent, picker.Histories["Rose"][0].Name));
        Assert.Empty(RandomPickerHistoryStoreService.LoadForCurrentUser().Histories);

        TaggingStoreService.SaveForCurrentUser(new TaggingStore { IsCheckBColumnVisible = false, Students = [new() { StudentName = "Ana", AdditionalStatuses = { ["s1"] = true } }] });
        var tagging = TaggingStoreService.LoadForCurrentUser();
        Assert.Equal((false, true), (tagging.IsCheckBColumnVisible, tagging.Students[0].AdditionalStatuses["s1"]));

        ClassChecklistStoreService.SaveForCurrentUser(new ClassChecklistStore { Items = [new() { Id = 3, Name = "Form 137" }], Students = [new() { StudentName = "Ana", CheckedByItemId = { [3] = true } }] });
        var checklist = ClassChecklistStoreService.LoadForCurrentUser();
        Assert.Equal(("Form 137", true), (checklist.Items[0].Name, checklist.Students[0].CheckedByItemId[3]));

        ClassOfficersStoreService.SaveForCurrentUser(new ClassOfficersStore { ClassOfficers = { ["president"] = "Ana" } });
        Assert.Equal("Ana", ClassOfficersStoreService.LoadForCurrentUser().ClassOfficers["president"]);
        // After a reset, the store loads with no officers.
        ClassOfficersStoreService.ResetForCurrentUser();
        Assert.Empty(ClassOfficersStoreService.LoadForCurrentUser().ClassOfficers);

        AdvisoryMobileAccountStoreService.SaveForCurrentUser(new AdvisoryMobileAccountStore { Accounts = [new() { StudentKey = "k1", Pin = "1234" }], ParentAccounts = [new() { StudentKey = "k1", ParentName = "Lena" }] });
        var mobile = AdvisoryMobileAccountStoreService.LoadForCurrentUser();
        Assert.Equal(("1234", "Lena"), (mobile.Accounts[0].Pin, mobile.ParentAccounts[0].ParentName));

        SubjectTeacherRecordLinkStoreService.SaveForCurrentUser(new SubjectTeacherRecordLinkStore { Records = [new() { LinkCode = "IR-MATH-1", LastSyncedAt = new DateTime(2026, 6, 1) }] });
        Assert.Equal(new DateTime(2026, 6, 1), SubjectTeacherRecordLinkStoreService.LoadForCurrentUser().Records[0].LastSyncedAt);
        SubjectTeacherRecordCodeStoreService.SaveForCurrentUser(new SubjectTeacherRecordCodeStore { Records = [new() { RecordKey = "r1", LinkCode = "MATH-ABC123" }] });
        Assert.Equal("MATH-ABC123", SubjectTeacherRecordCodeStoreService.LoadForCurrentUser().Records[0].LinkCode);

        BehavioralTrackingRecordStoreService.SaveForCurrentUser(new BehavioralTrackingRecordStore { CustomBehaviors = ["Helps others"], Records = [new() { StudentName = "Ana", Behavior = "Helps others" }] });
        var behavior = BehavioralTrackingRecordStoreService.LoadForCurrentUser();
        Assert.Equal(("Helps others", "Ana"), (behavior.CustomBehaviors[0], behavior.Records[0].StudentName));

        // A message sent again under the same id replaces the earlier copy.
        ContactMailboxStoreService.AddOutboxMessageForCurrentUser(new ContactOutboxMessageStore { Id = "m1", Title = "Draft" });
        ContactMailboxStoreService.AddOutboxMessageForCurrentUser(new ContactOutboxMessageStore { Id = "m1", Title = "Sent" });
        Assert.Equal("Sent", Assert.Single(ContactMailboxStoreService.LoadOutboxForCurrentUser().Messages).Title);

        // This store is used through an instance with Save, Load and Delete rather than through
        // static methods.
        var cleaners = DailyCleanersStoreService.ForCurrentUser();
        cleaners.Save(new DailyCleanersStore { Classes = { ["K"] = new() { Assignments = [new() { Name = "Ana", DayIndex = 2 }] } } });
        Assert.Equal(2, cleaners.Load().Classes["K"].Assignments[0].DayIndex);
        cleaners.Delete();
        // After Delete, Load returns an empty store instead of failing.
        Assert.Empty(cleaners.Load().Classes);

        // With nobody signed in, every store writes the shared "admin" file.
        Assert.True(File.Exists(Path.Combine(appData.CyreDorFolder, "teacher-program-admin.json")));
        // The context key becomes part of the file name: teacher|0|Math|Grade 7|Rose turns into
        // teacher-0-math-grade-7-rose, lower-cased with bars and spaces as hyphens.
        Assert.True(File.Exists(Path.Combine(appData.CyreDorFolder, "class-attendance-admin-teacher-0-math-grade-7-rose.json")));
    }

    [Fact]
    public void Unreadable_files_load_empty_but_are_kept_where_a_save_would_lose_them()
    {
        const string context = "teacher|1|English|Grade 8|Lily";
        Directory.CreateDirectory(appData.CyreDorFolder);
        // It uses the same naming: teacher|1|English|Grade 8|Lily maps to
        // teacher-1-english-grade-8-lily.
        File.WriteAllText(Path.Combine(appData.CyreDorFolder, "class-attendance-admin-teacher-1-english-grade-8-lily.json"), "{ broken");
        File.WriteAllText(Path.Combine(appData.CyreDorFolder, "daily-cleaners-admin.json"), "{ broken");

        // A normal load of the broken attendance file gives an empty store.
        Assert.Empty(ClassAttendanceStoreService.LoadForCurrentUser(context).Rows);
        // The import loader gives null for the same file, unlike the empty store a normal load
        // gives.
        Assert.Null(ClassAttendanceStoreService.LoadForImport(context));
        // The cleaners store throws JsonException on a broken file instead of loading empty.
        Assert.ThrowsAny<JsonException>(() => DailyCleanersStoreService.ForCurrentUser().Load());
    }

    [Fact]
    public void Mobile_attendance_is_merged_into_the_saved_class_and_recounted()
    {
        const string context = "teacher|0|Filipino|Grade 7|Rose";
        var ana = new Student { Id = 5, Name = "Reyes, Ana", IsFemale = true };
        // The saved row carries StudentId 5, the same id as the Ana passed in the target below.
        ClassAttendanceStoreService.SaveForCurrentUser(new ClassAttendanceStore { Rows = [new() { StudentId = 5, StudentName = "Reyes, Ana", IsFemale = true }] }, context);
        var payload = new MobileAttendanceExport
        {
            Version = 1,
            Username = "Admin",
            ClassRecord = new() { Subject = "Filipino", GradeLevel = "Grade 7", Section = "Rose" },
            Records = [new() { StudentName = "reyes ana", Gender = "F", Date = "2026-06-01", Status = "late" }],
        };

        // The export's learner reyes ana differs from Reyes, Ana in case and comma, and its user
        // Admin differs from admin in case. One record still imports, so both are matched loosely.
        var plan = MobileAttendanceImportService.Prepare(payload, "admin", "", ["Jun 2026"],
            [new MobileAttendanceTarget(0, "Filipino", "Grade 7", "Rose", context, [ana])], ClassAttendanceStoreService.LoadForImport!);
        // The plan's Store is saved under the same context that LoadForCurrentUser reads back
        // below.
        ClassAttendanceStoreService.SaveImportedAttendance(plan.Store, context);

        var row = ClassAttendanceStoreService.LoadForCurrentUser(context).Rows.Single();
        // 2026-06-01 is a Monday, the first weekday of June, so its status sits at index 0, and
        // late is stored as L.
        Assert.Equal("L", row.AttendanceStatusByMonth["Jun 2026"][0]);
        // June 2026 has 22 weekdays: the late day counts as present and tardy, the rest as absent.
        Assert.Equal((1, 21), (row.TardyByMonth["Jun 2026"], row.AbsentByMonth["Jun 2026"]));
        Assert.Equal(1, plan.Result.Imported);
    }

    [Fact]
    public void Pulled_subject_records_replace_the_cached_copy_of_their_link_code()
    {
        SubjectTeacherRecordContentStoreService.UpsertForCurrentUser([new ExternalSubjectTeacherRecordToAdviserRecord { LinkCode = "ir-sci-1", Subject = "Science" }]);
        // ir-sci-1 and IR-SCI-1 with a trailing space count as one code, so this upsert replaces
        // the first row instead of adding one.
        SubjectTeacherRecordContentStoreService.UpsertForCurrentUser([new ExternalSubjectTeacherRecordToAdviserRecord { LinkCode = "IR-SCI-1 ", Subject = "Science 7" }]);

        var row = Assert.Single(SubjectTeacherRecordContentStoreService.LoadForCurrentUser().Records);
        // The kept row holds the code trimmed and upper-cased, and its stored JSON reads back with
        // the newer subject.
        Assert.Equal(("IR-SCI-1", "Science 7"), (row.LinkCode, SubjectTeacherRecordContentStoreService.TryReadRecord(row)?.Subject));
        // RecordJson that is not JSON reads as null rather than throwing.
        Assert.Null(SubjectTeacherRecordContentStoreService.TryReadRecord(new SubjectTeacherRecordContentStoreRow { RecordJson = "not json" }));
    }

    [Fact]
    public void Hiding_Syncy_is_saved_and_announced_once()
    {
        var announced = new List<bool>();
        SyncySettingsService.VisibilityChanged += (_, e) => announced.Add(e.IsVisible);

        // With no saved setting, Syncy counts as visible.
        Assert.True(SyncySettingsService.IsVisibleForCurrentUser);
        SyncySettingsService.SetIsVisibleForCurrentUser(false);
        // The repeated false raises no second event, so only a change is announced.
        SyncySettingsService.SetIsVisibleForCurrentUser(false);

        Assert.False(SyncySettingsService.IsVisibleForCurrentUser);
        Assert.Equal([false], announced);
    }
    [Fact]
    public void Final_notices_go_only_to_learners_with_unticked_tasks()
    {
        var store = new TaskTrackerStore
        {
            Classes = [new() { ClassName = "Rose", Terms = [new() {
                TermKey = "Term 1",
                Tasks = [new() { Id = "a", Title = "Essay" }, new() { Id = "b", Title = "Quiz" }],
                Students = [new() { StudentName = "ANA", ChecksByTaskId = { ["a"] = true, ["b"] = true } }, new() { StudentName = "Ben", ChecksByTaskId = { ["a"] = true } }],
            }] }],
        };

        // The class rose, the term term 1 and the roster name Ana differ in case from Rose, Term 1
        // and ANA in the store, yet all of them match.
        var recipients = TaskTrackerFinalNoticeWordExportService.BuildRecipients(store, "rose", ["Ana", "Ben", "Cara"], "term 1");

        // Ana ticked both tasks and gets no notice, and Ben lacks Quiz. Cara has no row, so every
        // task is missing for her. Requirements keep the task order.
        Assert.Equal(["Ben: Quiz", "Cara: Essay, Quiz"], recipients.Select(r => $"{r.StudentName}: {string.Join(", ", r.Requirements)}"));
        // With an empty recipient list, Export throws ArgumentException.
        Assert.Throws<ArgumentException>(() => TaskTrackerFinalNoticeWordExportService.Export(Path.Combine(appData.CyreDorFolder, "notice.docx"), new("School", "7 - Rose", "Math", "Term 1", DateTime.Today, ""), []));
    }

    [Fact]
    public void Cleaner_groups_follow_the_roster_and_saved_attendance_stays_as_taken()
    {
        var record = new DailyCleanersClassRecord { Assignments = [new() { StudentId = 1, Name = "Ana", DayIndex = 0 }, new() { StudentId = 2, Name = "Ben", DayIndex = 0 }] };
        Student[] roster = [new() { Id = 1, Name = "Ana Reyes" }, new() { Id = 3, Name = "Cara" }];

        // Reconcile matches assignments to the roster by StudentId, not by name.
        var rows = DailyCleanersSchedule.Reconcile(record, roster, out var changed);
        DailyCleanersSchedule.Reconcile(record, roster, out var changedAgain);

        // Ana keeps Monday through her id after a rename, Ben left, and Cara starts Not Assigned.
        Assert.Equal(["Ana Reyes:0", "Cara:-1"], rows.Select(row => $"{row.Name}:{row.DayIndex}"));
        // The first call reports changes and the second, on the same record, reports none, so the
        // first wrote its result back into the record.
        Assert.True(changed);
        Assert.False(changedAgain);

        var monday = new DateTime(2026, 6, 1);
        // June 1, 2026 is a Monday. Only Ana has day 0, Cara's -1 keeps her out, and no status has
        // been taken yet.
        var attendance = DailyCleanersSchedule.AttendanceFor(record, rows, monday)!;
        Assert.Equal(("Ana Reyes", "Not recorded"), (attendance.Learners.Single().Name, attendance.Learners[0].Status));
        record.Attendance[DailyCleanersSchedule.DateKey(monday)] = attendance;
        rows[1].DayIndex = 0;
        // Once attendance is saved under the day's key, it is returned as stored, even after Cara
        // is moved to Monday.
        Assert.Same(attendance, DailyCleanersSchedule.AttendanceFor(record, rows, monday));
        // Five days on is Saturday, June 6, for which no attendance is given.
        Assert.Null(DailyCleanersSchedule.AttendanceFor(record, rows, monday.AddDays(5)));
    }
}
