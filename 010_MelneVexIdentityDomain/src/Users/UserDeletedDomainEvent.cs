using MelneVex.Identity.Domain.Common;

namespace MelneVex.Identity.Domain.Users;

/// <summary>
/// Domain event raised when a user account is deleted.
/// </summary>
/// <param name="UserId">The unique identifier of the deleted user.</param>
/// <param name="Email">The email address of the deleted user.</param>
/// <param name="Username">The username of the deleted user.</param>
public sealed record UserDeletedDomainEvent(
    UserId UserId,
    Email Email,
    string Username) : DomainEvent;
