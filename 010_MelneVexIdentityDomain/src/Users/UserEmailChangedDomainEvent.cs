using MelneVex.Identity.Domain.Common;

namespace MelneVex.Identity.Domain.Users;

/// <summary>
/// Domain event raised when a user's email address is changed.
/// </summary>
/// <param name="UserId">The unique identifier of the user.</param>
/// <param name="OldEmail">The previous email address.</param>
/// <param name="NewEmail">The new email address.</param>
public sealed record UserEmailChangedDomainEvent(UserId UserId, Email OldEmail, Email NewEmail) : DomainEvent;
