/*
 * Carries one member's identity, name parts and active flag for access group member listings;
 * init-only setters fix values once built.
 */
namespace MelneVex.Identity.Application.AccessGroups.DTOs;

/// <summary>
/// User information for access group member listing.
/// </summary>
public sealed record AccessGroupUserDto
{
    public Guid Id { get; init; }
    public string Email { get; init; } = string.Empty;
    public string? FirstName { get; init; }
    public string? LastName { get; init; }
    public bool IsActive { get; init; }
}
