/*
 * Runs each Word export service on a template from the Templates folder in the test output
 * directory and reads back the saved .docx with the Open XML SDK. The assertions check the
 * concatenated body text, so values from adjacent table cells appear run together. Names, sections
 * and advisers show up in upper case, and the adviser's name is expected on the paragraph just
 * above the one reading "Adviser". Each instance writes into its own temporary folder, which
 * Dispose deletes.
 */
using CyreDor.Application.Services;
using CyreDor.Application.ViewModels;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Xunit;

namespace CyreDor.Tests;

/// <summary>
/// Each Word export run on the template shipped in the UI's Templates folder.
/// </summary>
public sealed class WordTemplateExportTests : IDisposable
{
    /// <summary>
    /// The same export context is used for every list-style export. The assertions expect
    /// "2026-2027" to appear as the school year and "Ms. Cruz" to appear as the upper-case adviser.
    /// </summary>
    private static readonly OfficialListWordExportContext Context = new("7 - Rose", "2026-2027", "Ms. Cruz", "Manila", "Rizal HS", "Manila", "", "");
    private readonly string _folder = Directory.CreateTempSubdirectory("cyredor-word-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>
    /// The path is resolved from the test output directory, so the templates must be copied there
    /// when the tests are built.
    /// </summary>
    private static string Template(string name) => Path.Combine(AppContext.BaseDirectory, "Templates", name);

    /// <summary>
    /// The lowercase middle initial "m" is expected back as "M." in the exported lists.
    /// </summary>
    private static ClassAdvisoryStudentRow Learner(string last, string first) => new() { LastName = last, FirstName = first, MiddleInitial = "m" };

    /// <summary>
    /// The document is opened read-only. InnerText joins all text with no separators, which is why
    /// the assertions contain strings such as "SANTOSBENM.".
    /// </summary>
    private static string BodyText(string path)
    {
        using var document = WordprocessingDocument.Open(path, false);
        return document.MainDocumentPart!.Document.Body!.InnerText;
    }

    private static string LineAboveAdviser(string path)
    {
        using var document = WordprocessingDocument.Open(path, false);
        var paragraphs = document.MainDocumentPart!.Document.Body!.Elements<Paragraph>().Select(paragraph => paragraph.InnerText).ToList();
        // This finds the first body paragraph whose entire text is "Adviser" and returns the
        // paragraph before it. If no such paragraph exists, IndexOf returns -1 and the list lookup
        // throws.
        return paragraphs[paragraphs.IndexOf("Adviser") - 1];
    }

    [Fact]
    public void Official_list_fills_the_template_with_the_learners()
    {
        var path = Path.Combine(_folder, "list.docx");

        // Santos goes in the first learner list and Reyes in the second. The HRPTA test below
        // shows that this order is males first, then females.
        OfficialListWordExportService.ExportFromTemplate(path, Template("Official List.docx"), Context, [Learner("Santos", "Ben")], [Learner("Reyes", "Ana")]);

        var text = BodyText(path);
        Assert.Contains("SANTOSBENM.", text);
        Assert.Contains("REYESANAM.", text);
        Assert.Contains("SY: 2026-2027", text);
        Assert.Equal("MS. CRUZ", LineAboveAdviser(path));
    }

    [Fact]
    public void Hrpta_attendance_fills_the_template_with_the_learners()
    {
        var path = Path.Combine(_folder, "hrpta.docx");

        // The term number 2 is expected in the heading as "2ND TERM".
        HrptaAttendanceWordExportService.ExportFromTemplate(path, Template("HRPTA Attendance Sheet.docx"), Context, 2, new DateTime(2026, 3, 5), [Learner("Santos", "Ben")], [Learner("Reyes", "Ana")]);

        var text = BodyText(path);
        Assert.Contains("2ND TERM HRPTA MEETING", text);
        Assert.Contains("MALESANTOSBEN", text);
        Assert.Contains("FEMALEREYESANA", text);
        Assert.Equal("MS. CRUZ", LineAboveAdviser(path));
    }

    [Fact]
    public void Class_officers_fill_the_template()
    {
        var path = Path.Combine(_folder, "officers.docx");

        // The Muse row has an empty name. Only the President line is asserted.
        ClassOfficersWordExportService.ExportFromTemplate(path, Template("Class Officers and HRPTA Officers.docx"), Context, "Class Officers",
            [new("President", "Ana Reyes", true), new("Muse", "", false)]);

        Assert.Contains("President: Ana Reyes", BodyText(path));
    }

    [Fact]
    public void Class_program_fills_the_template_schedule_and_signatures()
    {
        var path = Path.Combine(_folder, "class-program.docx");

        // The time slot "7:00 AM-8:00 AM" is expected in the schedule as "7:00 - 8:00", followed
        // by the five subjects in order.
        ProgramWordExportService.ExportScheduleFromTemplate(path, Template("CLASS PROGRAM.docx"), new("Class Program", "7 - Rose", "2026-2027", "Ms. Cruz", "Mr. Lim", "Dr. Tan"),
            [new ProgramWordExportRow("7:00 AM-8:00 AM", "Math", "Science", "English", "Filipino", "MAPEH")]);

        var text = BodyText(path);
        Assert.Contains("7:00 - 8:00MathScienceEnglishFilipinoMAPEH", text);
        Assert.Contains("Dr. Tan", text);
    }

    [Fact]
    public void Teachers_program_fills_the_template_header_and_signatures()
    {
        var path = Path.Combine(_folder, "teacher-program.docx");

        // The section is empty and the cell text has two lines. The assertions expect the teacher
        // and school names in upper case, and the section on the second line upper-cased right
        // after the subject.
        ProgramWordExportService.ExportTeacherScheduleFromTemplate(path, Template("Teachers Program.docx"), new("Teacher's Program", "", "2026-2027", "Ms. Cruz", "Mr. Lim", "Dr. Tan", SchoolName: "Rizal HS"),
            [new ProgramWordExportRow("7:00-8:00", "Math\n7 - Rose")]);

        var text = BodyText(path);
        Assert.Contains("Name of Teacher: MS. CRUZ", text);
        Assert.Contains("Math7 - ROSE", text);
        Assert.Contains("RIZAL HS", text);
    }
}
