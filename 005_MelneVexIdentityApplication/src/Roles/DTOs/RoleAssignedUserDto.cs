/*
 * Carries one user's id, email, names and active flag as an immutable record for role
 * assigned-user lists; the string members start empty rather than null.
 */
namespace MelneVex.Identity.Application.Roles.DTOs;

/// <summary>
/// Lightweight user summary for display in role assigned-users lists.
/// </summary>
public sealed record RoleAssignedUserDto
{
    public Guid Id { get; init; }
    
    public string Email { get; init; } = string.Empty;
    
    public string FirstName { get; init; } = string.Empty;
    
    public string LastName { get; init; } = string.Empty;
    
    public bool IsActive { get; init; }
}
