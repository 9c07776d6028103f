/*
 * Storage contract for permissions, found by ID or by a PermissionCode value object and returning
 * null when absent; ExistsByCodeAsync checks a code without loading it, ListByGroupAsync filters
 * by a plain group string, and CountAsync totals them.
 */
namespace MelneVex.Identity.Domain.Permissions;

public interface IPermissionRepository
{
    Task<Permission?> GetByIdAsync(PermissionId id, CancellationToken cancellationToken = default);
    Task<Permission?> GetByCodeAsync(PermissionCode code, CancellationToken cancellationToken = default);
    Task<bool> ExistsByCodeAsync(PermissionCode code, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<Permission>> ListAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<Permission>> ListByGroupAsync(string group, CancellationToken cancellationToken = default);
    Task<int> CountAsync(CancellationToken cancellationToken = default);
    void Add(Permission permission);
    void Update(Permission permission);
    void Delete(Permission permission);
}
