/*
 * Carries role data out of the application layer in three shapes: a full record with permission
 * ids, a list row with only a permission count, and a details view that adds the assigned users.
 */
namespace MelneVex.Identity.Application.Roles.DTOs;

public sealed record RoleDto
{
    public Guid Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public string? ClientId { get; init; }
    public string? Description { get; init; }
    public bool IsSystem { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    /// <summary>
    /// Starting as an empty list means an unset record never exposes null PermissionIds.
    /// </summary>
    public List<Guid> PermissionIds { get; init; } = new();
}

public sealed record RoleListDto
{
    public Guid Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public string? ClientId { get; init; }
    public string? Description { get; init; }
    public bool IsSystem { get; init; }
    public int PermissionCount { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
}

public sealed record RoleDetailsDto
{
    public Guid Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public string? ClientId { get; init; }
    public string? Description { get; init; }
    public bool IsSystem { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public int PermissionCount { get; init; }
    public int AssignedUserCount { get; init; }
    /// <summary>
    /// Both lists default to empty, so a role with no users carries empty lists rather than null.
    /// GetRoleByIdQueryHandler fills both from one filtered list.
    /// </summary>
    public List<Guid> AssignedUserIds { get; init; } = new();
    public List<RoleAssignedUserDto> AssignedUsers { get; init; } = new();
}
