using MelneVex.Identity.Domain.Common;
using MelneVex.Identity.Domain.Permissions;

namespace MelneVex.Identity.Domain.Roles;

/// <summary>
/// Raised when a permission is revoked from a role.
/// </summary>
public sealed record RolePermissionRevokedDomainEvent(
    RoleId RoleId,
    PermissionId PermissionId) : DomainEvent;
