/*
 * Data-access contract for API resources, keyed by a raw Guid and a plain string name rather than
 * typed ids.
 */
using MelneVex.Identity.Domain.ApiResources;

namespace MelneVex.Identity.Application.ApiResources;

public interface IApiResourceRepository
{
    Task<ApiResource?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);
    Task<ApiResource?> GetByNameAsync(string name, CancellationToken cancellationToken = default);
    Task<bool> ExistsByNameAsync(string name, CancellationToken cancellationToken = default);
    /// <summary>
    /// Unlike the access group repository, listing returns a read-only list.
    /// </summary>
    Task<IReadOnlyList<ApiResource>> ListAsync(CancellationToken cancellationToken = default);
    Task AddAsync(ApiResource resource, CancellationToken cancellationToken = default);
    Task UpdateAsync(ApiResource resource, CancellationToken cancellationToken = default);
    Task DeleteAsync(ApiResource resource, CancellationToken cancellationToken = default);
}
