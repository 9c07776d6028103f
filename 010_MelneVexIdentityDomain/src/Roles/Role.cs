/*
 * Models a role as an aggregate that holds a set of permission ids and is optionally scoped to one
 * client. Create and CreateSystemRole both build the role through the private constructor, which
 * lowercases the client id and stamps CreatedAt, but only Create raises a creation event.
 * GrantPermission and RevokePermission bump UpdatedAt and raise one event each only when the set
 * actually changes, so repeated calls are no-ops.
 */
using MelneVex.Identity.Domain.Common;
using MelneVex.Identity.Domain.Permissions;

namespace MelneVex.Identity.Domain.Roles;

/// <summary>
/// Represents a role in the identity system.
/// Roles are the core RBAC mechanism for organizing permissions.
/// </summary>
public class Role : AggregateRoot<RoleId>
{
    public RoleName Name { get; private set; } = null!;

    /// <summary>
    /// OAuth2 client_id that owns this role. NULL = global role shared across all apps.
    /// </summary>
    public string? ClientId { get; private set; }

    public string? Description { get; private set; }
    public bool IsSystem { get; private set; }
    public DateTimeOffset CreatedAt { get; private set; }
    public DateTimeOffset? UpdatedAt { get; private set; }

    private readonly List<PermissionId> _permissionIds = new();
    public IReadOnlyList<PermissionId> PermissionIds => _permissionIds.AsReadOnly();

    /// <summary>
    /// An empty string counts as global, the same as null, and lowercasing in the constructor
    /// leaves it empty.
    /// </summary>
    public bool IsGlobal => string.IsNullOrEmpty(ClientId);
    public bool IsClientScoped => !string.IsNullOrEmpty(ClientId);

    private Role() { } // for EF

    private Role(
        RoleId id,
        RoleName name,
        string? clientId,
        string? description = null,
        bool isSystem = false)
        : base(id)
    {
        Name = name;
        ClientId = clientId?.ToLowerInvariant();
        Description = description;
        IsSystem = isSystem;
        CreatedAt = DateTimeOffset.UtcNow;
    }

    public static Role Create(RoleName name, string? clientId = null, string? description = null)
    {
        var role = new Role(RoleId.New(), name, clientId, description);
        // The event receives clientId as passed in, before the constructor lowercases it, so
        // "Portal" is stored as "portal" but reported as "Portal".
        role.RaiseDomainEvent(new RoleCreatedDomainEvent(role.Id, name, clientId));
        return role;
    }

    public static Role CreateSystemRole(RoleName name, string? clientId = null, string? description = null)
    {
        // System roles are built without raising any creation event.
        return new Role(RoleId.New(), name, clientId, description, isSystem: true);
    }

    public void GrantPermission(PermissionId permissionId)
    {
        // A duplicate grant returns early, so UpdatedAt stays unchanged and no event is raised.
        if (_permissionIds.Contains(permissionId))
            return;

        _permissionIds.Add(permissionId);
        UpdatedAt = DateTimeOffset.UtcNow;
        RaiseDomainEvent(new RolePermissionGrantedDomainEvent(Id, permissionId));
    }

    public void RevokePermission(PermissionId permissionId)
    {
        // Remove returns false when the id is absent, so revoking a missing permission changes
        // nothing.
        if (_permissionIds.Remove(permissionId))
        {
            UpdatedAt = DateTimeOffset.UtcNow;
            RaiseDomainEvent(new RolePermissionRevokedDomainEvent(Id, permissionId));
        }
    }

    public void UpdateDescription(string? description)
    {
        Description = description;
        UpdatedAt = DateTimeOffset.UtcNow;
    }

    public void UpdateName(RoleName name)
    {
        Name = name;
        UpdatedAt = DateTimeOffset.UtcNow;
    }
}
