/*
 * Two read shapes for a permission. PermissionDto carries every field. PermissionListDto drops
 * Description and CreatedAt for list views.
 */
namespace MelneVex.Identity.Application.Permissions.DTOs;

/// <summary>
/// Full details of a permission.
/// </summary>
public sealed record PermissionDto
{
    public Guid Id { get; init; }
    /// <summary>
    /// The non-nullable strings start as empty, so an instance built without them never holds null.
    /// </summary>
    public string Code { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string? Description { get; init; }
    public string? Group { get; init; }
    public bool IsSystem { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
}

/// <summary>
/// Simplified permission for list views.
/// </summary>
public sealed record PermissionListDto
{
    public Guid Id { get; init; }
    public string Code { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string? Group { get; init; }
    public bool IsSystem { get; init; }
}
