/*
 * Storage contract for roles, found by ID or RoleName; missing roles come back as null, while
 * ExistsByNameAsync and CountAsync answer checks without loading any role.
 */
namespace MelneVex.Identity.Domain.Roles;

public interface IRoleRepository
{
    Task<Role?> GetByIdAsync(RoleId id, CancellationToken cancellationToken = default);
    Task<Role?> GetByNameAsync(RoleName name, CancellationToken cancellationToken = default);
    Task<bool> ExistsByNameAsync(RoleName name, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<Role>> ListAsync(CancellationToken cancellationToken = default);
    Task<int> CountAsync(CancellationToken cancellationToken = default);
    void Add(Role role);
    void Update(Role role);
    void Delete(Role role);
}
