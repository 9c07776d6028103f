/*
 * Reads and stages changes to tenants through the shared IdentityDbContext; tenants are listed by
 * code. Nothing is written until SaveChanges runs on the same context.
 */
using MelneVex.Identity.Domain.Tenants;
using Microsoft.EntityFrameworkCore;

namespace MelneVex.Identity.Infrastructure.Persistence.Repositories;

public class TenantRepository : ITenantRepository
{
    private readonly IdentityDbContext _context;

    public TenantRepository(IdentityDbContext context)
    {
        _context = context;
    }

    public async Task<Tenant?> GetByIdAsync(TenantId id, CancellationToken cancellationToken = default)
        => await _context.Tenants.FirstOrDefaultAsync(t => t.Id == id, cancellationToken);

    public async Task<Tenant?> GetByCodeAsync(TenantCode code, CancellationToken cancellationToken = default)
        => await _context.Tenants.FirstOrDefaultAsync(t => t.Code == code, cancellationToken);

    public async Task<bool> ExistsByCodeAsync(TenantCode code, CancellationToken cancellationToken = default)
        => await _context.Tenants.AnyAsync(t => t.Code == code, cancellationToken);

    public async Task<IReadOnlyList<Tenant>> ListAsync(CancellationToken cancellationToken = default)
        => await _context.Tenants.OrderBy(t => t.Code).ToListAsync(cancellationToken);

    public void Add(Tenant tenant) => _context.Tenants.Add(tenant);

    public void Update(Tenant tenant) => _context.Tenants.Update(tenant);

    public void Delete(Tenant tenant) => _context.Tenants.Remove(tenant);
}
