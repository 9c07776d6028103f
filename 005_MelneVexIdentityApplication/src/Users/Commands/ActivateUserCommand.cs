using MelneVex.Identity.Domain.Users;
using MediatR;

namespace MelneVex.Identity.Application.Users.Commands;

/// <summary>
/// Command to activate a user account.
/// Re-enables user access after suspension or deactivation.
/// </summary>
/// <param name="UserId">The user's unique identifier.</param>
public sealed record ActivateUserCommand(Guid UserId) : IRequest<Unit>;
