/*
 * Exports the attendance sheet for a teacher with three learners to a chosen workbook, then reads
 * rows 3 to 8 back with ClosedXML to check the male block, the female block and the signature
 * line.
 */
using ClosedXML.Excel;
using CyreDor.Application.ViewModels;
using Xunit;

namespace CyreDor.Tests;

public sealed class AttendanceJobTests : ShellTestBase
{
    [Fact]
    public void Attendance_sheet_export_lists_the_male_and_female_learners_under_their_labels()
    {
        var shell = BuildTeacherShell(Learner("Santos, Ben A."), Learner("Cruz, Leo"), Learner("Reyes, Ana", isFemale: true));
        var attendance = ShownBehindPremiumOffer<ClassAttendanceViewModel>(shell, shell.ShowClassAttendanceCommand);
        var file = ChooseFile("attendance.xlsx");

        attendance.ExportAttendanceSheetCommand.Execute(null);

        using var workbook = new XLWorkbook(file);
        var sheet = workbook.Worksheet("Attendance");
        // Joins columns 1 to 4 of each row with spaces and trims, so a row of 1 and "SANTOS BEN
        // A." reads "1 SANTOS BEN A." Names are upper-cased without commas and stay in the given
        // order.
        var rows = Enumerable.Range(3, 6).Select(row => string.Join(" ", Enumerable.Range(1, 4).Select(column => sheet.Cell(row, column).GetString())).Trim());
        Assert.Equal(["MALE", "1 SANTOS BEN A.", "2 CRUZ LEO", "FEMALE", "1 REYES ANA", "TEACHER'S SIGNATURE"], rows);
    }
}
