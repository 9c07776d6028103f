/*
 * One department in the tree that the departments page builds from the flat query result: the
 * department's own fields plus the child nodes that BuildTree attaches to it.
 */
namespace BradeTro.Web.Pages.Identity.Departments;

/// <summary>
/// A department with its children, as shown by DepartmentTreeNode.
/// </summary>
public sealed class DepartmentNode
{
    public Guid Id { get; init; }
    public string Name { get; init; } = "";
    public Guid? ParentId { get; init; }
    public string? Description { get; init; }
    public bool IsActive { get; init; }
    public string Path { get; init; } = "";
    public List<DepartmentNode> Children { get; } = new();
}
