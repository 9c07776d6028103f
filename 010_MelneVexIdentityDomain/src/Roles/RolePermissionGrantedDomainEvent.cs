/*
 * Event naming the role and the permission just granted to it.
 */
using MelneVex.Identity.Domain.Common;
using MelneVex.Identity.Domain.Permissions;

namespace MelneVex.Identity.Domain.Roles;

public sealed record RolePermissionGrantedDomainEvent(
    RoleId RoleId,
    PermissionId PermissionId)
    : DomainEvent;
