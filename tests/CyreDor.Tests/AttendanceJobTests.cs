using System.Reflection;
using ClosedXML.Excel;
using CyreDor.Application.ViewModels;
using CyreDor.Core.Models;
using CyreDor.Infrastructure.Data;
using CyreDor.Infrastructure.Repositories;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace CyreDor.Tests;

[Collection("AppData")]
public sealed class AttendanceJobTests(AppDataFolder appData)
{
    private static string AttendanceSheetTemplate()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(folder.FullName, "003_CyreDorUI")))
        {
            folder = folder.Parent!;
        }

        return Path.Combine(folder.FullName, "003_CyreDorUI", "src", "Templates", "Attendance_Sheet_Template.xlsx");
    }

    [Fact]
    public void Attendance_sheet_export_lists_the_male_and_female_learners_under_their_labels()
    {
        var options = new DbContextOptionsBuilder<AppDbContext>().UseSqlite(CyreDorDataPaths.DatabaseConnectionString).Options;
        var context = new AppDbContext(options);
        context.Database.EnsureCreated();
        var main = new MainViewModel(new StudentRepository(context));
        main.Students.Add(new Student { Name = "Santos, Ben A." });
        main.Students.Add(new Student { Name = "Cruz, Leo" });
        main.Students.Add(new Student { Name = "Reyes, Ana", IsFemale = true });
        var attendance = new ClassAttendanceViewModel(main);
        using var workbook = new XLWorkbook(AttendanceSheetTemplate());
        var sheet = workbook.Worksheet("Attendance");

        typeof(ClassAttendanceViewModel).GetMethod("WriteAttendanceSheetTemplateWorksheet", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(attendance, [sheet]);

        var rows = Enumerable.Range(3, 6).Select(row => string.Join(" ", Enumerable.Range(1, 4).Select(column => sheet.Cell(row, column).GetString())).Trim());
        Assert.Equal(["MALE", "1 SANTOS BEN A.", "2 CRUZ LEO", "FEMALE", "1 REYES ANA", "TEACHER'S SIGNATURE"], rows);
    }
}
