using MelneVex.Identity.Domain.Common;
using MelneVex.Identity.Domain.Users;

namespace MelneVex.Identity.Domain.Roles;

/// <summary>
/// Raised when a role is assigned to a user.
/// </summary>
public sealed record RoleAssignedToUserDomainEvent(
    RoleId RoleId,
    UserId UserId) : DomainEvent;
