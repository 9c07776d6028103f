using MelneVex.Identity.Domain.Users;
using MediatR;

namespace MelneVex.Identity.Application.Users.Commands;

/// <summary>
/// Admin command to set a user's password directly.
/// Does not require knowing the current password.
/// </summary>
/// <param name="UserId">The user's unique identifier.</param>
/// <param name="NewPassword">The new password to set.</param>
public sealed record SetUserPasswordCommand(
    Guid UserId,
    string NewPassword
) : IRequest<Unit>;
