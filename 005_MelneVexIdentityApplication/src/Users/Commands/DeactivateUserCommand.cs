using MelneVex.Identity.Domain.Users;
using MediatR;

namespace MelneVex.Identity.Application.Users.Commands;

/// <summary>
/// Command to deactivate a user account.
/// </summary>
/// <param name="UserId">The user's unique identifier.</param>
public sealed partial record DeactivateUserCommand(Guid UserId) : IRequest<Unit>;
