/*
 * Storage contract for departments, which form a hierarchy: GetChildrenAsync lists those under a
 * given department, and ExistsByNameAsync checks a name together with an optional parent ID.
 */
namespace MelneVex.Identity.Domain.Departments;

public interface IDepartmentRepository
{
    Task<Department?> GetByIdAsync(DepartmentId id, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<Department>> ListAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<Department>> GetChildrenAsync(DepartmentId id, CancellationToken cancellationToken = default);
    Task<bool> ExistsByNameAsync(string name, DepartmentId? parentId, CancellationToken cancellationToken = default);
    void Add(Department department);
    void Update(Department department);
    void Delete(Department department);
}
