/*
 * Tests the student repository against a real SQLite file in a per-instance temporary folder,
 * opening a fresh AppDbContext for each step. Data written through one context is then read back
 * through another, so the assertions see what reached the database and not what a change tracker
 * still holds. Together the tests cover a full add, update, read and delete round trip, what
 * deleting a student does to its linked rows and account, and the uniqueness of a parent-student
 * link. Dispose releases pooled connections before removing the folder.
 */
using CyreDor.Core.Models;
using CyreDor.Infrastructure.Data;
using CyreDor.Infrastructure.Repositories;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace CyreDor.Tests;

public sealed class StudentRepositoryTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance of the class for each test, so each test gets its own folder
    /// and database file.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("cyredor-db-").FullName;

    /// <summary>
    /// Every context points at the same file. EnsureCreated builds the schema only when the
    /// database does not exist yet, so later contexts reuse the data written by earlier ones.
    /// </summary>
    private AppDbContext CreateContext()
    {
        var options = new DbContextOptionsBuilder<AppDbContext>()
            .UseSqlite($"Data Source={Path.Combine(_folder, "cyredor.db")}")
            .Options;
        var context = new AppDbContext(options);
        context.Database.EnsureCreated();
        return context;
    }

    [Fact]
    public async Task Students_are_added_updated_read_back_and_deleted()
    {
        // Each using block disposes its context before the next one opens, so each read starts
        // from the stored rows.
        using (var context = CreateContext())
        {
            var repository = new StudentRepository(context);
            // Q1 holds a null between two numbers. The final assertion checks that the list comes
            // back in the same order, with the null kept.
            await repository.AddAsync(new Student { Name = "Dela Cruz, Juan", Q1 = new() { 90, null, 85.5 } });
            await repository.AddAsync(new Student { Name = "Santos, Maria", IsFemale = true });
        }

        using (var context = CreateContext())
        {
            var repository = new StudentRepository(context);
            // Maria is loaded by a new context and then updated through it. This checks that an
            // entity read from the database can be saved back with its changed fields.
            var maria = (await repository.GetAllAsync()).Single(student => student.Name == "Santos, Maria");
            maria.Remarks = "Promoted";
            maria.Final = 91;
            await repository.UpdateAsync(maria);
        }

        using (var context = CreateContext())
        {
            var repository = new StudentRepository(context);
            var students = await repository.GetAllAsync();
            Assert.Equal(2, students.Count);
            var maria = students.Single(student => student.IsFemale);
            Assert.Equal("Promoted", maria.Remarks);
            Assert.Equal(91, maria.Final);
            Assert.Equal(new double?[] { 90, null, 85.5 }, students.Single(student => !student.IsFemale).Q1);

            // The male student is deleted here, so only Maria should remain.
            await repository.DeleteAsync(students.Single(student => !student.IsFemale));
            Assert.Equal("Santos, Maria", Assert.Single(await repository.GetAllAsync()).Name);
        }
    }

    [Fact]
    public async Task Deleting_a_student_removes_its_links_and_results_and_keeps_its_account()
    {
        using (var context = CreateContext())
        {
            // The student has a parent link, a quarter result and a learner account that
            // references it. All of them are saved together so the delete below has dependents to
            // deal with.
            var student = new Student { Name = "Reyes, Ana" };
            var parent = new MobileUserAccount { Username = "parent.reyes" };
            var learner = new MobileUserAccount { Username = "ana.reyes", Student = student };
            context.AddRange(student, parent, learner);
            context.Add(new ParentStudentLink { ParentAccount = parent, Student = student });
            context.Add(new StudentQuarterResult { Student = student, Quarter = 1 });
            await context.SaveChangesAsync();
        }

        using (var context = CreateContext())
        {
            var repository = new StudentRepository(context);
            // Assert.Single both checks that exactly one student exists and hands it to
            // DeleteAsync.
            await repository.DeleteAsync(Assert.Single(await repository.GetAllAsync()));
        }

        using (var context = CreateContext())
        {
            Assert.Empty(context.ParentStudentLinks);
            Assert.Empty(context.StudentQuarterResults);
            var learner = context.MobileUserAccounts.Single(account => account.Username == "ana.reyes");
            // The learner account still exists after the delete, and its StudentId is expected to
            // be null instead of pointing at the removed student.
            Assert.Null(learner.StudentId);
        }
    }

    [Fact]
    public async Task A_second_link_for_the_same_parent_and_student_fails_on_save()
    {
        using var context = CreateContext();
        var student = new Student { Name = "Garcia, Leo" };
        var parent = new MobileUserAccount { Username = "parent.garcia" };
        context.AddRange(student, parent);
        context.Add(new ParentStudentLink { ParentAccount = parent, Student = student });
        await context.SaveChangesAsync();

        // The second link uses the raw ids, which SaveChangesAsync filled in above, instead of the
        // tracked navigation objects. The duplicate pair is therefore only rejected by the
        // database on save.
        context.Add(new ParentStudentLink { ParentAccountId = parent.Id, StudentId = student.Id });
        await Assert.ThrowsAsync<DbUpdateException>(() => context.SaveChangesAsync());
    }

    public void Dispose()
    {
        // Pooled SQLite connections can keep the database file open, so they are cleared before
        // the folder and its file are deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, recursive: true);
    }
}
