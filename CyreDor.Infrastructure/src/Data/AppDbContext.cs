/*
 * Sets up an Entity Framework Core context over a SQLite database, exposing the app's tables and
 * configuring their foreign keys, unique indexes and delete rules. If the caller's options do not
 * already set a provider, the connection string comes from CyreDorDataPaths, and reading it
 * creates the data folder and may copy in an older database file first. Each relationship is
 * configured from the dependent side only, with WithMany and no collection, so child entities
 * navigate to their parent but parents hold no list of children.
 */
using Microsoft.EntityFrameworkCore;
using CyreDor.Core.Models; // Required to see Student.cs

namespace CyreDor.Infrastructure.Data;

public class AppDbContext : DbContext
{
    public AppDbContext(DbContextOptions<AppDbContext> options) : base(options)
    {
    }

    public DbSet<Student> Students { get; set; }
    public DbSet<MobileUserAccount> MobileUserAccounts { get; set; }
    public DbSet<ParentStudentLink> ParentStudentLinks { get; set; }
    public DbSet<Announcement> Announcements { get; set; }
    public DbSet<NotificationEvent> NotificationEvents { get; set; }
    public DbSet<StudentQuarterResult> StudentQuarterResults { get; set; }
    public DbSet<SubjectTeacherRecordSync> SubjectTeacherRecordSyncs { get; set; }

    protected override void OnConfiguring(DbContextOptionsBuilder options)
    {
        // Options passed to the constructor take precedence, and this fallback applies only when
        // nothing has configured a provider beforehand.
        if (!options.IsConfigured)
        {
            options.UseSqlite(CyreDorDataPaths.DatabaseConnectionString);
        }
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);

        // Two accounts cannot share a Username, and saving a duplicate makes SaveChanges throw a
        // DbUpdateException.
        modelBuilder.Entity<MobileUserAccount>()
            .HasIndex(account => account.Username)
            .IsUnique();

        // Deleting a student keeps the account but clears its StudentId, which is why that key has
        // to be nullable.
        modelBuilder.Entity<MobileUserAccount>()
            .HasOne(account => account.Student)
            .WithMany()
            .HasForeignKey(account => account.StudentId)
            .OnDelete(DeleteBehavior.SetNull);

        // Removing either the parent account or the student also removes the links that point to
        // it.
        modelBuilder.Entity<ParentStudentLink>()
            .HasOne(link => link.ParentAccount)
            .WithMany()
            .HasForeignKey(link => link.ParentAccountId)
            .OnDelete(DeleteBehavior.Cascade);

        modelBuilder.Entity<ParentStudentLink>()
            .HasOne(link => link.Student)
            .WithMany()
            .HasForeignKey(link => link.StudentId)
            .OnDelete(DeleteBehavior.Cascade);

        // Only one link can exist for a given parent and student pair, so adding the same pair
        // again fails on save.
        modelBuilder.Entity<ParentStudentLink>()
            .HasIndex(link => new { link.ParentAccountId, link.StudentId })
            .IsUnique();

        modelBuilder.Entity<StudentQuarterResult>()
            .HasOne(result => result.Student)
            .WithMany()
            .HasForeignKey(result => result.StudentId)
            .OnDelete(DeleteBehavior.Cascade);

        // A student can have at most one result row for each quarter.
        modelBuilder.Entity<StudentQuarterResult>()
            .HasIndex(result => new { result.StudentId, result.Quarter })
            .IsUnique();

        modelBuilder.Entity<SubjectTeacherRecordSync>()
            .HasIndex(record => record.LinkCode)
            .IsUnique();

        // A notification outlives the deletion of its account or student, and only the reference
        // is cleared.
        modelBuilder.Entity<NotificationEvent>()
            .HasOne(notification => notification.Account)
            .WithMany()
            .HasForeignKey(notification => notification.AccountId)
            .OnDelete(DeleteBehavior.SetNull);

        modelBuilder.Entity<NotificationEvent>()
            .HasOne(notification => notification.Student)
            .WithMany()
            .HasForeignKey(notification => notification.StudentId)
            .OnDelete(DeleteBehavior.SetNull);
    }
}
