/*
 * Reads and stages changes to the department tree through the shared IdentityDbContext. A name is
 * unique among the children of one parent (or among the top-level departments when the parent is
 * null). Nothing is written until SaveChanges runs on the same context.
 */
using MelneVex.Identity.Domain.Departments;
using Microsoft.EntityFrameworkCore;

namespace MelneVex.Identity.Infrastructure.Persistence.Repositories;

public class DepartmentRepository : IDepartmentRepository
{
    private readonly IdentityDbContext _context;

    public DepartmentRepository(IdentityDbContext context)
    {
        _context = context;
    }

    public async Task<Department?> GetByIdAsync(DepartmentId id, CancellationToken cancellationToken = default)
        => await _context.Departments.FirstOrDefaultAsync(d => d.Id == id, cancellationToken);

    public async Task<IReadOnlyList<Department>> ListAsync(CancellationToken cancellationToken = default)
        => await _context.Departments.OrderBy(d => d.Name).ToListAsync(cancellationToken);

    public async Task<IReadOnlyList<Department>> GetChildrenAsync(DepartmentId id, CancellationToken cancellationToken = default)
        => await _context.Departments.Where(d => d.ParentId == id).OrderBy(d => d.Name).ToListAsync(cancellationToken);

    public async Task<bool> ExistsByNameAsync(string name, DepartmentId? parentId, CancellationToken cancellationToken = default)
        => parentId is null
            ? await _context.Departments.AnyAsync(d => d.Name == name && d.ParentId == null, cancellationToken)
            : await _context.Departments.AnyAsync(d => d.Name == name && d.ParentId == parentId, cancellationToken);

    public void Add(Department department) => _context.Departments.Add(department);

    public void Update(Department department) => _context.Departments.Update(department);

    public void Delete(Department department) => _context.Departments.Remove(department);
}
