/*
 * Pairs a directory group name with a role, carrying both the role's Guid and its display name.
 */
namespace MelneVex.Identity.Application.Ldap.Queries;

/// <summary>
/// LDAP group to role mapping.
/// </summary>
public sealed record LdapGroupMappingDto
{
    public Guid Id { get; init; }
    public string LdapGroup { get; init; } = string.Empty;
    public Guid RoleId { get; init; }
    public string RoleName { get; init; } = string.Empty;
}
