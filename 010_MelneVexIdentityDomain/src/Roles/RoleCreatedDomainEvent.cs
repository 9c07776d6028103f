/*
 * Event carrying a new role's id, name and client id.
 */
using MelneVex.Identity.Domain.Common;

namespace MelneVex.Identity.Domain.Roles;

public sealed record RoleCreatedDomainEvent(RoleId RoleId, RoleName Name, string ClientId)
    : DomainEvent;
