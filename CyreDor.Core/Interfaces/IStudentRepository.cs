/*
 * Asynchronous contract to list, add, update and delete Student records.
 */
using CyreDor.Core.Models;

namespace CyreDor.Core.Interfaces;

public interface IStudentRepository
{
    Task<List<Student>> GetAllAsync();

    Task AddAsync(Student student);

    Task UpdateAsync(Student student);

    Task DeleteAsync(Student student);
}
