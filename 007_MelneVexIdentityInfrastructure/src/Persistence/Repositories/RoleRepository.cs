/*
 * Reads and stages changes to roles through the shared IdentityDbContext; roles are listed by
 * name. Nothing is written until SaveChanges runs on the same context.
 */
using MelneVex.Identity.Domain.Roles;
using Microsoft.EntityFrameworkCore;

namespace MelneVex.Identity.Infrastructure.Persistence.Repositories;

/// <summary>
/// A loaded role carries its permission ids, which RoleConfiguration reads from the permission_ids
/// JSON column into the private list.
/// </summary>
public class RoleRepository : IRoleRepository
{
    private readonly IdentityDbContext _context;

    public RoleRepository(IdentityDbContext context)
    {
        _context = context;
    }

    public async Task<Role?> GetByIdAsync(RoleId id, CancellationToken cancellationToken = default)
        => await _context.Roles.FirstOrDefaultAsync(r => r.Id == id, cancellationToken);

    /// <summary>
    /// The roles index on name is not unique, so when several roles share a name this returns any
    /// one of them.
    /// </summary>
    public async Task<Role?> GetByNameAsync(RoleName name, CancellationToken cancellationToken = default)
        => await _context.Roles.FirstOrDefaultAsync(r => r.Name == name, cancellationToken);

    public async Task<bool> ExistsByNameAsync(RoleName name, CancellationToken cancellationToken = default)
        => await _context.Roles.AnyAsync(r => r.Name == name, cancellationToken);

    /// <summary>
    /// RoleName is ordered as its stored string value.
    /// </summary>
    public async Task<IReadOnlyList<Role>> ListAsync(CancellationToken cancellationToken = default)
        => await _context.Roles.OrderBy(r => r.Name).ToListAsync(cancellationToken);

    public async Task<int> CountAsync(CancellationToken cancellationToken = default)
        => await _context.Roles.CountAsync(cancellationToken);

    /// <summary>
    /// On save, the role's private permission id list is written as a JSON array into
    /// permission_ids.
    /// </summary>
    public void Add(Role role) => _context.Roles.Add(role);

    /// <summary>
    /// Update marks all properties modified, so the whole permission_ids array is rewritten, not
    /// only the changed ids.
    /// </summary>
    public void Update(Role role) => _context.Roles.Update(role);

    public void Delete(Role role) => _context.Roles.Remove(role);
}
