/*
 * Links one directory group name to one role id. Create and Update both reject a blank group name,
 * and the constructor also rejects null arguments. The group text is stored exactly as given,
 * without trimming and with its original case.
 */
using MelneVex.Identity.Domain.Common;
using MelneVex.Identity.Domain.Roles;

namespace MelneVex.Identity.Domain.Ldap;

/// <summary>
/// Represents a mapping between an LDAP group and an MelneVex role.
/// Used for mapping AD groups to application roles.
/// </summary>
public sealed class LdapGroupMapping : AggregateRoot<LdapGroupMappingId>
{
    private LdapGroupMapping(LdapGroupMappingId id, string ldapGroup, RoleId roleId) : base(id)
    {
        LdapGroup = ldapGroup ?? throw new ArgumentNullException(nameof(ldapGroup));
        // A null role id throws here, during Create, after the group name check has already
        // passed.
        RoleId = roleId ?? throw new ArgumentNullException(nameof(roleId));
        CreatedAt = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// The LDAP/AD group name (e.g., "CN=Admins,OU=Groups,DC=example,DC=com" or just "Admins").
    /// </summary>
    public string LdapGroup { get; private set; }

    /// <summary>
    /// The MelneVex role ID to assign when the LDAP user is in this group.
    /// </summary>
    public RoleId RoleId { get; private set; }

    /// <summary>
    /// When this mapping was created.
    /// </summary>
    public DateTimeOffset CreatedAt { get; private set; }

    /// <summary>
    /// Creates a new LDAP group mapping.
    /// </summary>
    public static LdapGroupMapping Create(string ldapGroup, RoleId roleId)
    {
        if (string.IsNullOrWhiteSpace(ldapGroup))
            throw new ArgumentException("LDAP group name cannot be empty.", nameof(ldapGroup));

        return new LdapGroupMapping(LdapGroupMappingId.New(), ldapGroup, roleId);
    }

    /// <summary>
    /// Updates the mapping.
    /// </summary>
    public void Update(string ldapGroup, RoleId roleId)
    {
        if (string.IsNullOrWhiteSpace(ldapGroup))
            throw new ArgumentException("LDAP group name cannot be empty.", nameof(ldapGroup));

        // Update replaces both values and keeps CreatedAt; neither Create nor Update raises a
        // domain event.
        LdapGroup = ldapGroup;
        RoleId = roleId;
    }
}
