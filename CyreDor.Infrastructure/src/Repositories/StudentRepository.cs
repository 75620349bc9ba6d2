using Microsoft.EntityFrameworkCore;
using CyreDor.Core.Interfaces;
using CyreDor.Core.Models;
using CyreDor.Infrastructure.Data;

namespace CyreDor.Infrastructure.Repositories;

public class StudentRepository : IStudentRepository
{
    private readonly AppDbContext _context;

    public StudentRepository(AppDbContext context)
    {
        _context = context;
    }

    public async Task<List<Student>> GetAllAsync()
    {
        // AsNoTracking returns detached entities, so later UpdateAsync or DeleteAsync calls attach
        // them again rather than reusing tracked instances.
        return await _context.Students.AsNoTracking().ToListAsync();
    }

    public async Task AddAsync(Student student)
    {
        _context.Students.Add(student);
        await _context.SaveChangesAsync();
    }

    public async Task UpdateAsync(Student student)
    {
        // Update marks every column as modified and issues an UPDATE for the whole row, not just
        // the changed fields. Instances tracked by earlier calls are let go first, so a fresh copy
        // of the same student attaches in their place.
        _context.ChangeTracker.Clear();
        _context.Students.Update(student);
        await _context.SaveChangesAsync();
    }

    public async Task DeleteAsync(Student student)
    {
        // Deleting a student cascades to parent links and quarter results, and nulls StudentId on
        // accounts and notifications.
        _context.ChangeTracker.Clear();
        _context.Students.Remove(student);
        await _context.SaveChangesAsync();
    }
}
