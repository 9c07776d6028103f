/*
 * Immutable role summary with its client scope, system flag, creation time and granted permission
 * ids; PermissionIds starts as an empty list, so it can be enumerated without a null check.
 */
namespace MelneVex.Identity.Application.Roles.DTOs;

/// <summary>
/// Role with permission details.
/// </summary>
public sealed record RoleWithPermissionsDto
{
    public Guid Id { get; init; }
    
    public string Name { get; init; } = string.Empty;
    
    public string? ClientId { get; init; }
    
    public string? Description { get; init; }
    
    public bool IsSystem { get; init; }
    
    public List<Guid> PermissionIds { get; init; } = new();
    
    public DateTimeOffset CreatedAt { get; init; }
}
