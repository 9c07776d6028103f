/*
 * Reads and stages changes to permissions through the shared IdentityDbContext; permissions are
 * listed by group and then by code. Nothing is written until SaveChanges runs on the same context.
 */
using MelneVex.Identity.Domain.Permissions;
using Microsoft.EntityFrameworkCore;

namespace MelneVex.Identity.Infrastructure.Persistence.Repositories;

/// <summary>
/// Add, Update and Delete are synchronous because they only change the tracker's entry state; the
/// rows are written by a later SaveChanges on the same context.
/// </summary>
public class PermissionRepository : IPermissionRepository
{
    private readonly IdentityDbContext _context;

    public PermissionRepository(IdentityDbContext context)
    {
        _context = context;
    }

    public async Task<Permission?> GetByIdAsync(PermissionId id, CancellationToken cancellationToken = default)
        => await _context.Permissions.FirstOrDefaultAsync(p => p.Id == id, cancellationToken);

    /// <summary>
    /// EF compares through the PermissionCode conversion, so this becomes an exact match on the
    /// stored code string.
    /// </summary>
    public async Task<Permission?> GetByCodeAsync(PermissionCode code, CancellationToken cancellationToken = default)
        => await _context.Permissions.FirstOrDefaultAsync(p => p.Code == code, cancellationToken);

    /// <summary>
    /// AnyAsync becomes an existence query, so it answers without loading the permission.
    /// </summary>
    public async Task<bool> ExistsByCodeAsync(PermissionCode code, CancellationToken cancellationToken = default)
        => await _context.Permissions.AnyAsync(p => p.Code == code, cancellationToken);

    /// <summary>
    /// Group and Code are both ordered as their stored strings; Code is sorted within each group.
    /// </summary>
    public async Task<IReadOnlyList<Permission>> ListAsync(CancellationToken cancellationToken = default)
        => await _context.Permissions.OrderBy(p => p.Group).ThenBy(p => p.Code).ToListAsync(cancellationToken);

    /// <summary>
    /// Only permissions whose group equals the argument exactly are returned, sorted by code.
    /// </summary>
    public async Task<IReadOnlyList<Permission>> ListByGroupAsync(string group, CancellationToken cancellationToken = default)
        => await _context.Permissions.Where(p => p.Group == group).OrderBy(p => p.Code).ToListAsync(cancellationToken);

    public async Task<int> CountAsync(CancellationToken cancellationToken = default)
        => await _context.Permissions.CountAsync(cancellationToken);

    public void Add(Permission permission) => _context.Permissions.Add(permission);

    /// <summary>
    /// Update marks every property as modified, so each column is written; an untracked instance
    /// whose id has no row makes SaveChanges throw DbUpdateConcurrencyException.
    /// </summary>
    public void Update(Permission permission) => _context.Permissions.Update(permission);

    /// <summary>
    /// After the save removes the row, its code is free again under the unique code index.
    /// </summary>
    public void Delete(Permission permission) => _context.Permissions.Remove(permission);
}
