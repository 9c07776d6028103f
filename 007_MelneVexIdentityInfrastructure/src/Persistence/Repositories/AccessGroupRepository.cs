/*
 * Reads and stages changes to access groups through the shared IdentityDbContext; groups are
 * listed by name. The async Add, Update and Delete only change the tracker, so nothing is written
 * until SaveChanges runs on the same context.
 */
using MelneVex.Identity.Application.AccessGroups;
using MelneVex.Identity.Domain.AccessGroups;
using Microsoft.EntityFrameworkCore;

namespace MelneVex.Identity.Infrastructure.Persistence.Repositories;

public class AccessGroupRepository : IAccessGroupRepository
{
    private readonly IdentityDbContext _context;

    public AccessGroupRepository(IdentityDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Groups come back tracked, so changes to a returned group are written by the next SaveChanges
    /// without calling UpdateAsync; null when no row matches.
    /// </summary>
    public async Task<AccessGroup?> GetByIdAsync(AccessGroupId id, CancellationToken cancellationToken = default)
        => await _context.AccessGroups.FirstOrDefaultAsync(g => g.Id == id, cancellationToken);

    public async Task<AccessGroup?> GetByNameAsync(AccessGroupName name, CancellationToken cancellationToken = default)
        => await _context.AccessGroups.FirstOrDefaultAsync(g => g.Name == name, cancellationToken);

    /// <summary>
    /// The order is by the stored name text, because the name conversion maps the value object to
    /// its string column.
    /// </summary>
    public async Task<List<AccessGroup>> ListAsync(CancellationToken cancellationToken = default)
        => await _context.AccessGroups.OrderBy(g => g.Name).ToListAsync(cancellationToken);

    /// <summary>
    /// The unique name index still rejects a duplicate at save time, so a false here does not rule
    /// out an insert made in between.
    /// </summary>
    public async Task<bool> ExistsByNameAsync(AccessGroupName name, CancellationToken cancellationToken = default)
        => await _context.AccessGroups.AnyAsync(g => g.Name == name, cancellationToken);

    public async Task AddAsync(AccessGroup accessGroup, CancellationToken cancellationToken = default)
        => await _context.AccessGroups.AddAsync(accessGroup, cancellationToken);

    public Task UpdateAsync(AccessGroup accessGroup, CancellationToken cancellationToken = default)
    {
        // Update attaches a detached group and marks every column modified, so the whole row,
        // allowed_clients included, is rewritten.
        _context.AccessGroups.Update(accessGroup);
        return Task.CompletedTask;
    }

    public Task DeleteAsync(AccessGroup accessGroup, CancellationToken cancellationToken = default)
    {
        // Remove also attaches a detached group before marking it deleted.
        _context.AccessGroups.Remove(accessGroup);
        return Task.CompletedTask;
    }
}
