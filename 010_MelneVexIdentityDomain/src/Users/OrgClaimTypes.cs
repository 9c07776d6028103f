/*
 * Claim type names for a user's department and group memberships.
 */
namespace MelneVex.Identity.Domain.Users;

/// <summary>
/// Tipos de claims organizacionales del usuario.
/// </summary>
public static class OrgClaimTypes
{
    public const string Department = "department";
    public const string Group = "group";
}
