/*
 * Data-access contract for access groups, keyed by the typed AccessGroupId and AccessGroupName.
 */
using MelneVex.Identity.Domain.AccessGroups;

namespace MelneVex.Identity.Application.AccessGroups;

public interface IAccessGroupRepository
{
    /// <summary>
    /// Returns null when no group has this id, and the assign handler turns that null into a
    /// NotFoundException.
    /// </summary>
    Task<AccessGroup?> GetByIdAsync(AccessGroupId id, CancellationToken cancellationToken = default);
    Task<AccessGroup?> GetByNameAsync(AccessGroupName name, CancellationToken cancellationToken = default);
    Task<List<AccessGroup>> ListAsync(CancellationToken cancellationToken = default);
    Task<bool> ExistsByNameAsync(AccessGroupName name, CancellationToken cancellationToken = default);
    Task AddAsync(AccessGroup accessGroup, CancellationToken cancellationToken = default);
    Task UpdateAsync(AccessGroup accessGroup, CancellationToken cancellationToken = default);
    Task DeleteAsync(AccessGroup accessGroup, CancellationToken cancellationToken = default);
}
