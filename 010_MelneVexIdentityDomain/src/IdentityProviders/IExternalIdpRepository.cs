/*
 * Storage contract for external identity providers, found by ID or name and returning null when
 * absent; GetActiveAsync and GetAllAsync give two listings, and ExistsByNameAsync checks a name
 * without loading the provider.
 */
namespace MelneVex.Identity.Domain.IdentityProviders;

public interface IExternalIdpRepository
{
    Task<ExternalIdp?> GetByIdAsync(ExternalIdpId id, CancellationToken cancellationToken = default);
    Task<ExternalIdp?> GetByNameAsync(string name, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ExternalIdp>> GetAllAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ExternalIdp>> GetActiveAsync(CancellationToken cancellationToken = default);
    Task<bool> ExistsByNameAsync(string name, CancellationToken cancellationToken = default);
    void Add(ExternalIdp idp);
    void Update(ExternalIdp idp);
    void Delete(ExternalIdp idp);
}
