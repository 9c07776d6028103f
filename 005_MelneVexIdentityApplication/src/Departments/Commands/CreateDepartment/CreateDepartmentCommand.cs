using MelneVex.Identity.Application.Common.Interfaces;

namespace MelneVex.Identity.Application.Departments.Commands.CreateDepartment;

/// <summary>
/// Creates a new hierarchical department. Omit ParentId for a root node.
/// Returns the new department's GUID.
/// </summary>
public sealed record CreateDepartmentCommand(
    string Name,
    Guid? ParentId,
    string? Description) : ICommand<Guid>;
