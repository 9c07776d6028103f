/*
 * Reads and stages changes to external sign-in provider records through an injected
 * IdentityDbContext. Queries run at once against the database and return entities tracked by that
 * context. Add, Update and Delete only mark entities in the context's change tracker, so nothing
 * is written until SaveChanges is called on the same context.
 */
using MelneVex.Identity.Domain.IdentityProviders;
using Microsoft.EntityFrameworkCore;

namespace MelneVex.Identity.Infrastructure.Persistence.Repositories;

public class ExternalIdpRepository : IExternalIdpRepository
{
    private readonly IdentityDbContext _context;

    public ExternalIdpRepository(IdentityDbContext context)
    {
        _context = context;
    }

    public async Task<ExternalIdp?> GetByIdAsync(
        ExternalIdpId id,
        CancellationToken cancellationToken = default)
    {
        // Returns null when no record has this id.
        return await _context.ExternalIdps
            .FirstOrDefaultAsync(e => e.Id == id, cancellationToken);
    }

    public async Task<ExternalIdp?> GetByNameAsync(
        string name,
        CancellationToken cancellationToken = default)
    {
        // Equality is translated to SQL, so case sensitivity follows the database collation; if
        // several rows share a name, which one comes back is unspecified.
        return await _context.ExternalIdps
            .FirstOrDefaultAsync(e => e.Name == name, cancellationToken);
    }

    public async Task<IReadOnlyList<ExternalIdp>> GetAllAsync(
        CancellationToken cancellationToken = default)
    {
        // Newest first by CreatedAt; an empty table gives an empty list, not null.
        return await _context.ExternalIdps
            .OrderByDescending(e => e.CreatedAt)
            .ToListAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<ExternalIdp>> GetActiveAsync(
        CancellationToken cancellationToken = default)
    {
        return await _context.ExternalIdps
            .Where(e => e.IsActive)
            .OrderByDescending(e => e.CreatedAt)
            .ToListAsync(cancellationToken);
    }

    public async Task<bool> ExistsByNameAsync(
        string name,
        CancellationToken cancellationToken = default)
    {
        // AnyAsync checks existence without loading an entity.
        return await _context.ExternalIdps
            .AnyAsync(e => e.Name == name, cancellationToken);
    }

    public void Add(ExternalIdp idp)
    {
        _context.ExternalIdps.Add(idp);
    }

    public void Update(ExternalIdp idp)
    {
        // Update marks every property as modified, so a detached entity is written back in full on
        // save.
        _context.ExternalIdps.Update(idp);
    }

    public void Delete(ExternalIdp idp)
    {
        _context.ExternalIdps.Remove(idp);
    }
}
