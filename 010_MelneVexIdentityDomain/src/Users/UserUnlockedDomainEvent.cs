using MelneVex.Identity.Domain.Common;

namespace MelneVex.Identity.Domain.Users;

/// <summary>
/// Domain event raised when a user account is unlocked.
/// </summary>
/// <param name="UserId">The unique identifier of the user.</param>
public sealed record UserUnlockedDomainEvent(UserId UserId) : DomainEvent;
