using MelneVex.Identity.Domain.Users;
using MediatR;

namespace MelneVex.Identity.Application.Users.Commands;

/// <summary>
/// Command to change a user's password.
/// </summary>
/// <param name="UserId">The user's unique identifier.</param>
/// <param name="CurrentPassword">The current password.</param>
/// <param name="NewPassword">The new password.</param>
public sealed record ChangePasswordCommand(
    Guid UserId,
    string CurrentPassword,
    string NewPassword
) : IRequest<Unit>;
