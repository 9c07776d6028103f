using MelneVex.Identity.Domain.Common;
using MelneVex.Identity.Domain.Roles;

namespace MelneVex.Identity.Domain.Users;

/// <summary>
/// Domain event raised when a role is removed from a user.
/// </summary>
/// <param name="UserId">The unique identifier of the user.</param>
/// <param name="RoleId">The unique identifier of the removed role.</param>
public sealed record UserRoleRemovedDomainEvent(UserId UserId, RoleId RoleId) : DomainEvent;
