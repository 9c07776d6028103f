using MelneVex.Identity.Domain.Common;
using MelneVex.Identity.Domain.Roles;

namespace MelneVex.Identity.Domain.Users;

/// <summary>
/// Domain event raised when a role is assigned to a user.
/// </summary>
/// <param name="UserId">The unique identifier of the user.</param>
/// <param name="RoleId">The unique identifier of the assigned role.</param>
public sealed record UserRoleAssignedDomainEvent(UserId UserId, RoleId RoleId) : DomainEvent;
