using MelneVex.Identity.Domain.Common;

namespace MelneVex.Identity.Domain.Users;

/// <summary>
/// Domain event raised when a user's password is changed.
/// </summary>
/// <param name="UserId">The unique identifier of the user.</param>
public sealed record UserPasswordChangedDomainEvent(UserId UserId) : DomainEvent;
