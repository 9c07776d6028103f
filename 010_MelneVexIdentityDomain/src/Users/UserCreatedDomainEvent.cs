using MelneVex.Identity.Domain.Common;

namespace MelneVex.Identity.Domain.Users;

/// <summary>
/// Domain event raised when a new user account is created.
/// </summary>
/// <param name="UserId">The unique identifier of the created user.</param>
/// <param name="Email">The email address of the created user.</param>
public sealed record UserCreatedDomainEvent(UserId UserId, Email Email) : DomainEvent;
