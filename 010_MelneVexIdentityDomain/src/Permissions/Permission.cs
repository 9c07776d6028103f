/*
 * Defines a permission aggregate identified by a validated code, with a free-text name,
 * description and group. Create raises a creation event that carries the new id and the code.
 * CreateSystemPermission builds the same object flagged as system, without raising that event.
 */
using MelneVex.Identity.Domain.Common;

namespace MelneVex.Identity.Domain.Permissions;

/// <summary>
/// Represents a fine-grained permission in the system.
/// Permissions are assigned to roles, and users inherit permissions through their roles.
/// </summary>
public class Permission : AggregateRoot<PermissionId>
{
    public PermissionCode Code { get; private set; } = null!;
    public string Name { get; private set; } = null!;
    public string? Description { get; private set; }
    public string? Group { get; private set; }
    public bool IsSystem { get; private set; }
    public DateTimeOffset CreatedAt { get; private set; }

    private Permission() { } // for EF

    private Permission(
        PermissionId id,
        PermissionCode code,
        string name,
        string? description = null,
        string? group = null,
        bool isSystem = false) 
        : base(id)
    {
        // Name, description and group are stored as given; only the code type carries validation.
        Code = code;
        Name = name;
        Description = description;
        Group = group;
        IsSystem = isSystem;
        CreatedAt = DateTimeOffset.UtcNow;
    }

    public static Permission Create(
        PermissionCode code,
        string name,
        string? description = null,
        string? group = null)
    {
        var permission = new Permission(
            PermissionId.New(),
            code,
            name,
            description,
            group,
            isSystem: false);

        permission.RaiseDomainEvent(new PermissionCreatedDomainEvent(permission.Id, code));
        return permission;
    }

    public static Permission CreateSystemPermission(
        PermissionCode code,
        string name,
        string? description = null,
        string? group = null)
    {
        return new Permission(
            PermissionId.New(),
            code,
            name,
            description,
            group,
            isSystem: true);
    }

    /// <summary>
    /// Code and IsSystem stay fixed after creation. Update overwrites the other three fields
    /// wholesale, so passing null clears the description or group, and no timestamp or event
    /// records the change.
    /// </summary>
    public void Update(string name, string? description = null, string? group = null)
    {
        Name = name;
        Description = description;
        Group = group;
    }
}
