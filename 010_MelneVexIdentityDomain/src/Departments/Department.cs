/*
 * A node of the department tree: a name, an optional parent (null for a top-level department) and
 * a description; a department is active from its creation. Create assigns the id at once, so a child can name its parent before any save.
 */
using MelneVex.Identity.Domain.Common;

namespace MelneVex.Identity.Domain.Departments;

public class Department : AggregateRoot<DepartmentId>
{
    public string Name { get; private set; } = string.Empty;
    public DepartmentId? ParentId { get; private set; }
    public string? Description { get; private set; }
    public bool IsActive { get; private set; } = true;
    public DateTimeOffset CreatedAt { get; private set; }
    public DateTimeOffset? UpdatedAt { get; private set; }

    private Department() { }

    private Department(DepartmentId id, string name, DepartmentId? parentId, string? description) : base(id)
    {
        Name = ValidateName(name);
        ParentId = parentId;
        Description = description;
        CreatedAt = DateTimeOffset.UtcNow;
    }

    public static Department Create(string name, DepartmentId? parentId, string? description) =>
        new(DepartmentId.New(), name, parentId, description);

    public void Update(string name, DepartmentId? parentId, string? description)
    {
        if (parentId is not null && parentId == Id)
            throw new DomainException("DEPARTMENT_SELF_PARENT", "A department cannot be its own parent.");

        Name = ValidateName(name);
        ParentId = parentId;
        Description = description;
        UpdatedAt = DateTimeOffset.UtcNow;
    }

    private static string ValidateName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new DomainException("EMPTY_DEPARTMENT_NAME", "Department name cannot be empty.");

        return name.Trim();
    }
}
