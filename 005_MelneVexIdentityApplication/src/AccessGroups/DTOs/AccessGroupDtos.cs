/*
 * Defines the read shapes returned by the access group queries: a compact list row that carries
 * counts, and a detail record with client ids and member users.
 */
namespace MelneVex.Identity.Application.AccessGroups.DTOs;

/// <summary>
/// Access group list item DTO — carries the allowed client count instead of the client IDs.
/// </summary>
public sealed record AccessGroupListDto
{
    public Guid Id { get; init; }
    /// <summary>
    /// Name starts as an empty string, so it is never null even when left unset.
    /// </summary>
    public string Name { get; init; } = string.Empty;
    public string? Description { get; init; }
    public int AllowedClientCount { get; init; }
    public int AssignedUserCount { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
}

/// <summary>
/// Access group detail DTO with allowed client IDs and assigned users.
/// </summary>
public sealed record AccessGroupDetailsDto
{
    public Guid Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public string? Description { get; init; }
    /// <summary>
    /// Both lists start empty, so a group with no clients or members carries empty lists rather
    /// than nulls.
    /// </summary>
    public List<string> AllowedClients { get; init; } = new();
    public List<AccessGroupUserDto> Users { get; init; } = new();
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset? UpdatedAt { get; init; }
}
