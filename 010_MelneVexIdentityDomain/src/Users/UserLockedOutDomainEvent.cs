using MelneVex.Identity.Domain.Common;

namespace MelneVex.Identity.Domain.Users;

/// <summary>
/// Domain event raised when a user account is locked out.
/// </summary>
/// <param name="UserId">The unique identifier of the user.</param>
/// <param name="LockoutEnd">The date and time when the lockout ends.</param>
public sealed record UserLockedOutDomainEvent(UserId UserId, DateTimeOffset LockoutEnd) : DomainEvent;
