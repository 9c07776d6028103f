/*
 * Storage contract for tenants, found by ID or TenantCode; ExistsByCodeAsync checks a code without
 * loading the tenant, and ListAsync returns every tenant unpaged.
 */
namespace MelneVex.Identity.Domain.Tenants;

public interface ITenantRepository
{
    Task<Tenant?> GetByIdAsync(TenantId id, CancellationToken cancellationToken = default);
    Task<Tenant?> GetByCodeAsync(TenantCode code, CancellationToken cancellationToken = default);
    Task<bool> ExistsByCodeAsync(TenantCode code, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<Tenant>> ListAsync(CancellationToken cancellationToken = default);
    void Add(Tenant tenant);
    void Update(Tenant tenant);
    void Delete(Tenant tenant);
}
